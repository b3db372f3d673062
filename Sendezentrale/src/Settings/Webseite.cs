namespace Sendezentrale.Settings;

/// <summary>
/// Eine weitere Webseite, auf die der Sendeplan per SFTP geht — eine eigene oder eine gemeinsame
/// Seite mehrerer Streamer (etwa die des Clans).
/// </summary>
public sealed class Webseite
{
    /// <summary>Die feste Kennung dieses Eintrags (auch der Name seines Arbeitsordners).</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Der Name, unter dem der Eintrag in der Liste steht.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Geht der Plan auf diese Seite?</summary>
    public bool An { get; set; } = true;

    /// <summary>Eine gemeinsame Seite: jeder Streamer legt seinen Plan ab, die Seite zeigt alle zusammen.</summary>
    public bool Gemeinsam { get; set; }

    /// <summary>Der eigene Name auf einer gemeinsamen Seite; leer heißt: der Twitch-Name.</summary>
    public string Mitglied { get; set; } = string.Empty;

    /// <summary>Die eigene Farbe auf einer gemeinsamen Seite (<c>#RRGGBB</c>); leer heißt: eine aus dem Namen.</summary>
    public string Farbe { get; set; } = string.Empty;

    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string Benutzer { get; set; } = string.Empty;
    public string KennwortGeschuetzt { get; set; } = string.Empty;
    public string Zielordner { get; set; } = "/";

    /// <summary>Die Adresse der Seite im Netz.</summary>
    public string Adresse { get; set; } = string.Empty;

    /// <summary>Nur eine Auswahl: die <see cref="Spiele"/>, <see cref="Serien"/> und, mit <see cref="Events"/>, die Events.</summary>
    public bool NurAuswahl { get; set; }
    public List<string> Spiele { get; set; } = [];

    /// <summary>Die Kennungen der gewählten Serien.</summary>
    public List<string> Serien { get; set; } = [];
    public bool Events { get; set; } = true;

    /// <summary>
    /// Server, Benutzer and a stored password are all needed; the password is not checked here.
    /// </summary>
    public bool HatZugang => Server.Trim().Length > 0 && Benutzer.Trim().Length > 0 && KennwortGeschuetzt.Length > 0;

    /// <summary>Einstellungen mit dem SFTP-Zugang dieser Seite — so lädt <c>Webhochladen</c> auf sie.</summary>
    public Einstellungen AlsZugang() => new()
    {
        WebServer = Server,
        WebPort = Port,
        WebBenutzer = Benutzer,
        WebKennwortGeschuetzt = KennwortGeschuetzt,
        WebZielordner = Zielordner,
        WebAdresse = Adresse,
    };
}
