using System.Text.Json.Serialization;

namespace Sendezentrale.Streams;

/// <summary>
/// Ein Stil der Sendung: die Videos für Start, Pause und Ende, die Musik dazu und das Rezept fürs
/// Titelbild. Welcher Stil läuft, wählt der Termin; in welchen Szenen die Videos liegen, sagt das
/// Design — <c>Designhintergrund.MitStil</c> macht daraus einen <see cref="Streamstil"/>.
/// </summary>
public sealed class Stil
{
    /// <summary>Unter diesem Namen steht der Stil an jedem Termin zur Wahl.</summary>
    public string Name { get; set; } = "Normal";

    /// <summary>Der Zusatz zur technischen Kennung; „comic“ ergibt die Quellenmarke „_comic“.</summary>
    public string Quellenkennung { get; set; } = string.Empty;

    /// <summary>
    /// Der Unterstrich der OBS-Quellen dieses Stils — wie bei <see cref="Streamstil.Quellenmarke"/>
    /// bei jedem Lesen aus der Kennung gebildet; eine leere Kennung gibt eine leere Marke.
    /// </summary>
    [JsonIgnore]
    public string Quellenmarke
    {
        get
        {
            var kennung = Quellenkennung.Trim();
            return kennung.Length == 0 ? string.Empty : "_" + kennung.ToLowerInvariant();
        }
    }

    /// <summary>Das Intro, das zum Start läuft.</summary>
    public string Startvideo { get; set; } = string.Empty;

    /// <summary>Das Standbild nach dem Intro (oder statt seiner).</summary>
    public string Startschlussbild { get; set; } = string.Empty;

    /// <summary>Die Schleife während der Pause.</summary>
    public string Pausenvideo { get; set; } = string.Empty;

    /// <summary>Das Outro beim Ende.</summary>
    public string Endvideo { get; set; } = string.Empty;

    /// <summary>Das Standbild nach dem Outro (oder statt seiner).</summary>
    public string Endschlussbild { get; set; } = string.Empty;

    /// <summary>Musik bis zum Start.</summary>
    public string Startmusik { get; set; } = string.Empty;

    /// <summary>Musik während der Pause.</summary>
    public string Pausenmusik { get; set; } = string.Empty;

    /// <summary>Musik bis zum Ende.</summary>
    public string Endmusik { get; set; } = string.Empty;

    /// <summary>Musikpegel in dB.</summary>
    public double Musikpegel { get; set; } = -12.0;

    /// <summary>Die Bildsprache des Titelbilds (Kennung, siehe <see cref="Bildsprachen"/>).</summary>
    public string Bildstil { get; set; } = Bildstile.Poster;

    /// <summary>Die Vorlage hinter jedem Titelbild dieses Stils; leer heißt: keine.</summary>
    public string Referenzbild { get; set; } = string.Empty;

    /// <summary>Zusätzliche Anweisung für das Titelbild.</summary>
    public string Bildanweisung { get; set; } = string.Empty;

    /// <summary>Hat der Stil mindestens eines der drei Videos (Intro, Pause, Outro)?</summary>
    [JsonIgnore]
    public bool HatVideos =>
        Startvideo.Trim().Length > 0 || Pausenvideo.Trim().Length > 0 || Endvideo.Trim().Length > 0;

    /// <summary>Hat der Stil Musik für Start, Pause oder Ende?</summary>
    [JsonIgnore]
    public bool HatMusik =>
        Startmusik.Trim().Length > 0 || Pausenmusik.Trim().Length > 0 || Endmusik.Trim().Length > 0;

    /// <summary>Eine Kopie mit allen Einstellungen — alle Felder sind Texte oder Zahlen.</summary>
    public Stil Kopie() => (Stil)MemberwiseClone();

    /// <summary>Der Name, damit eine Liste den Stil ohne Umweg zeigen kann.</summary>
    public override string ToString() => Name;
}
