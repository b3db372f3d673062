using System.Text.Json.Serialization;

namespace Sendezentrale.Settings;

/// <summary>Das Profil des Clans.</summary>
public sealed class Clanprofil
{
    public string Name { get; set; } = string.Empty;
    public string Mitglied { get; set; } = string.Empty;
    public string Farbe { get; set; } = string.Empty;
    /// <summary>
    /// The site of a fresh profile starts as shared.
    /// </summary>
    public Webseite Seite { get; set; } = new() { Gemeinsam = true };
    public Clandiscord Discord { get; set; } = new();

    /// <summary>Ist für Seite oder Discord schon etwas eingerichtet?</summary>
    public bool Eingerichtet => Seite.HatZugang || Discord.BotBereit || Discord.HatKanal;
}

/// <summary>
/// Der Discord des Clans: Kanäle, Webhooks, Bot und Events.
/// </summary>
public sealed class Clandiscord
{
    public string BotTokenGeschuetzt { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;

    public string KanalLive { get; set; } = string.Empty;
    public string LiveWebhookGeschuetzt { get; set; } = string.Empty;
    public string KanalWochenplan { get; set; } = string.Empty;
    public string WochenplanWebhookGeschuetzt { get; set; } = string.Empty;
    public string KanalErgebnis { get; set; } = string.Empty;
    public string ErgebnisWebhookGeschuetzt { get; set; } = string.Empty;

    public bool EventsAn { get; set; } = true;
    /// <summary>
    /// Default horizon of 14 days.
    /// </summary>
    public int EventTage { get; set; } = 14;
    public Dictionary<string, string> Events { get; set; } = [];

    /// <summary>
    /// The server id is trimmed, but the token is not: a token of spaces counts as present.
    /// </summary>
    public bool BotBereit => BotTokenGeschuetzt.Length > 0 && ServerId.Trim().Length > 0;
    /// <summary>
    /// One webhook among the three is enough.
    /// </summary>
    public bool HatKanal => LiveWebhookGeschuetzt.Length > 0 || WochenplanWebhookGeschuetzt.Length > 0
                            || ErgebnisWebhookGeschuetzt.Length > 0;

    /// <summary>Einstellungen mit dem Bot-Zugang dieses Discords.</summary>
    public Einstellungen AlsZugang() => new() { DiscordBotTokenGeschuetzt = BotTokenGeschuetzt, DiscordServerId = ServerId };
}

public sealed class Tonpegel
{
    public string Quelle { get; set; } = string.Empty;
    public double Dezibel { get; set; }
    public bool Stumm { get; set; }
    public bool ImObs { get; set; }
    public bool Unberuehrt { get; set; }
}
