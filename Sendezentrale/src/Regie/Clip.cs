using System.Text.Json.Serialization;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Regie;

/// <summary>
/// Ein gesicherter Clip: eine Datei aus dem Wiederholungspuffer oder ein gebautes K/D-Video,
/// samt Bewertung, Notiz und dem Weg zum Short bei YouTube.
/// </summary>
public sealed class Clip
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Der volle Pfad der Clip-Datei.</summary>
    public string Datei { get; set; } = string.Empty;
    /// <summary>Wann der Clip gesichert wurde.</summary>
    public DateTime Gesichert { get; set; } = DateTime.Now;
    /// <summary>Der Termin, in dessen Sendung der Clip entstand; leer ohne Termin.</summary>
    public string TerminKennung { get; set; } = string.Empty;
    public string Spiel { get; set; } = string.Empty;
    public string Titel { get; set; } = string.Empty;
    public string Notiz { get; set; } = string.Empty;
    /// <summary>0 heisst nicht bewertet, sonst 1 bis 5 Sterne.</summary>
    public int Bewertung { get; set; }
    /// <summary>Die Aufnahme, aus der ein K/D-Video gebaut wurde; leer bei einem Clip aus dem Puffer.</summary>
    public string Aufnahme { get; set; } = string.Empty;
    /// <summary>Zum Schneiden und Hochladen freigegeben.</summary>
    public bool Freigegeben { get; set; }
    /// <summary>Der geschnittene 9:16-Short; leer, solange keiner da ist.</summary>
    public string ShortDatei { get; set; } = string.Empty;
    /// <summary>Die Kennung des Upload-Auftrags, der den Clip hochlädt.</summary>
    public string UploadKennung { get; set; } = string.Empty;
    /// <summary>Die Kennung des Videos bei YouTube, sobald es oben ist.</summary>
    public string VideoId { get; set; } = string.Empty;
    /// <summary>Was beim letzten Freigeben schiefging.</summary>
    public string Fehler { get; set; } = string.Empty;

    [JsonIgnore]
    public string Dateiname => Path.GetFileName(Datei);

    /// <summary>Ein K/D-Video: aus einer Aufnahme gebaut oder nach K/D-Art benannt.</summary>
    [JsonIgnore]
    public bool IstKd => Aufnahme.Length > 0 || Highlightschnitt.IstKdDatei(Datei);

    /// <summary>Der Name der Aufnahme ohne Ordner und Endung.</summary>
    [JsonIgnore]
    public string AufnahmeKurz => Aufnahme.Length > 0 ? Path.GetFileNameWithoutExtension(Aufnahme) : string.Empty;

    /// <summary>Hochkant, wenn ein Short geschnitten ist oder das K/D-Video als Short gebaut wurde.</summary>
    [JsonIgnore]
    public string Format => ShortDatei.Length > 0 || (IstKd && Highlightschnitt.IstKdShort(Datei)) ? "9:16" : "16:9";

    /// <summary>Die Bewertung als Sterne; leer ohne Bewertung.</summary>
    [JsonIgnore]
    public string Sterne => new('★', Math.Clamp(Bewertung, 0, 5));

    /// <summary>Wie weit der Clip ist — von neu bis online.</summary>
    [JsonIgnore]
    public string Stand =>
        VideoId.Length > 0 ? Sprache.T("online")
        : Fehler.Length > 0 ? Sprache.T("Fehler: {0}", Fehler)
        : UploadKennung.Length > 0 ? Sprache.T("in der Warteschlange")
        : ShortDatei.Length > 0 ? Sprache.T("Short geschnitten")
        : Freigegeben ? Sprache.T("freigegeben")
        : Sprache.T("neu");
}
