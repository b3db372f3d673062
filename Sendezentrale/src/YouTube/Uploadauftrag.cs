using System.Text.Json.Serialization;
using Sendezentrale.Einrichtung;

namespace Sendezentrale.YouTube;

/// <summary>
/// Ein Upload-Auftrag der Warteschlange: welche Datei mit welchen Angaben zu welchem Kanal geht,
/// dazu der Stand der wiederaufnehmbaren Sitzung — so setzt ein Neustart dort fort, wo er stand.
/// </summary>
public sealed class Uploadauftrag
{
    /// <summary>Die Sichtbarkeiten, die YouTube beim Hochladen kennt — Wert und Anzeige.</summary>
    public static IReadOnlyList<Auswahloption> Sichtbarkeiten { get; } =
    [
        new("public", Sprachen.Sprache.T("Öffentlich")),
        new("unlisted", Sprachen.Sprache.T("Nicht gelistet")),
        new("private", Sprachen.Sprache.T("Privat")),
    ];

    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");

    public string Datei { get; set; } = string.Empty;

    public string Titel { get; set; } = string.Empty;

    public string Beschreibung { get; set; } = string.Empty;

    public List<string> Schlagwoerter { get; set; } = [];

    /// <summary><c>public</c>, <c>unlisted</c> oder <c>private</c>.</summary>
    public string Sichtbarkeit { get; set; } = "public";

    /// <summary>Die Wiedergabeliste, in die das Video danach kommt — leer: keine.</summary>
    public string Playlist { get; set; } = string.Empty;

    /// <summary>Das Bild, das danach als Vorschaubild gesetzt wird — leer: keins.</summary>
    public string Vorschaubild { get; set; } = string.Empty;

    /// <summary>Die Kennung des YouTube-Kontos; leer gilt das Auswahl-Konto.</summary>
    public string Konto { get; set; } = string.Empty;

    /// <summary>Die Adresse der laufenden Upload-Sitzung; leer, solange keine begonnen ist.</summary>
    public string UploadUrl { get; set; } = string.Empty;

    /// <summary>Die Kennung des Videos bei YouTube, sobald der Upload durch ist.</summary>
    public string VideoId { get; set; } = string.Empty;

    /// <summary>Der letzte Fehler; leer, solange keiner aufgetreten ist.</summary>
    public string Fehler { get; set; } = string.Empty;

    public long Groesse { get; set; }

    public long Hochgeladen { get; set; }

    public DateTime Angelegt { get; set; } = DateTime.Now;

    public int Versuche { get; set; }

    /// <summary>Oben ist, was eine Video-Kennung hat.</summary>
    [JsonIgnore]
    public bool Erledigt => VideoId.Length > 0;

    /// <summary>Der hochgeladene Anteil, 0 bis 1; ohne bekannte Grösse 0.</summary>
    [JsonIgnore]
    public double Anteil => Groesse > 0 ? (double)Hochgeladen / Groesse : 0;

    [JsonIgnore]
    public string Dateiname => Path.GetFileName(Datei);
}
