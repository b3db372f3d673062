using System.Text.Json.Serialization;

namespace Sendezentrale.Shorts;

/// <summary>Welche Ebenenarten es gibt — die feste Grammatik der Lage.</summary>
public static class Ebenenarten
{
    public const string Spiel = "spiel";
    public const string Kamera = "kamera";
    public const string Textplatz = "textplatz";
    public const string Text = "text";
    public const string Bild = "bild";
    public const string Animation = "animation";
    public const string Zaehler = "zaehler";
    public const string Linie = "linie";
    public const string Kopfzeile = "kopfzeile";
    public const string Abspann = "abspann";

    /// <summary>
    /// Name returns an unknown kind unchanged instead of failing.
    /// </summary>
    public static readonly string[] Alle =
    [
        Spiel, Kamera, Textplatz, Text, Bild, Animation, Zaehler, Linie, Kopfzeile, Abspann,
    ];

    /// <summary>Der Name, unter dem die Art in der Ebenenliste steht.</summary>
    public static string Name(string art) => art switch
    {
        Spiel => Sprachen.Sprache.T("Spielbild"),
        Kamera => Sprachen.Sprache.T("Kamera"),
        Textplatz => Sprachen.Sprache.T("Text-Platz"),
        Text => Sprachen.Sprache.T("Fester Text"),
        Bild => Sprachen.Sprache.T("Bild / Logo"),
        Animation => Sprachen.Sprache.T("Animation"),
        Zaehler => Sprachen.Sprache.T("Zähler"),
        Linie => Sprachen.Sprache.T("Trennlinie / Rahmen"),
        Kopfzeile => Sprachen.Sprache.T("Kopfzeile"),
        Abspann => Sprachen.Sprache.T("Abspann"),
        _ => art,
    };

    /// <summary>Bildquellen — die Ausschnittwahl gilt nur fuer sie.</summary>
    public static bool IstVideo(string art) => art is Spiel or Kamera;

    /// <summary>Was es nur einmal geben kann.</summary>
    public static bool Einmalig(string art) =>
        art is Textplatz or Zaehler or Abspann or Kopfzeile;
}

/// <summary>Wann eine Animation laeuft.</summary>
public static class Animationszeiten
{
    public const string Anfang = "anfang";
    public const string Marken = "marken";
    public const string Immer = "immer";

    public static readonly string[] Alle = [Anfang, Marken, Immer];

    /// <summary>
    /// Every value other than Marken and Immer, including unknown ones, is shown as the start.
    /// </summary>
    public static string Name(string w) => w switch
    {
        Marken => Sprachen.Sprache.T("bei jeder Marke"),
        Immer => Sprachen.Sprache.T("das ganze Short"),
        _ => Sprachen.Sprache.T("am Anfang"),
    };
}

/// <summary>
/// Eine einzelne Ebene des Designs, je nach Art. Die Lage ist in Prozent
/// des Bildes angegeben.
/// </summary>
public sealed class Shortebene
{
    public bool Gesperrt { get; set; }

    public string Kennung { get; set; } = string.Empty;
    public string Art { get; set; } = Ebenenarten.Text;

    /// <summary>Frei waehlbar; ohne wird die Ebenenart als Name gezeigt.</summary>
    public string Name { get; set; } = string.Empty;

    public bool An { get; set; } = true;
    /// <summary>
    /// By default the layer is a strip 90 wide and 10 high, centred horizontally with its top at 45
    /// percent.
    /// </summary>
    public Prozentrechteck Lage { get; set; } = new() { X = 5, Y = 45, B = 90, H = 10 };

    /// <summary>Welcher Ausschnitt des Bildes gezeigt wird.</summary>
    public string Ausschnitt { get; set; } = "mitte";

    /// <summary>Der Ausschnitt aus der Quelle, falls gesetzt.</summary>
    public Prozentrechteck? Quelle { get; set; }

    public bool Spiegeln { get; set; }

    public bool Rahmen { get; set; }

    public double Ecken { get; set; }

    /// <summary>Ohne eigene Farbe gilt die Akzentfarbe des Designs.</summary>
    public string Farbe { get; set; } = string.Empty;

    public double Dicke { get; set; } = 6;

    /// <summary>Deckung 0–100 Prozent.</summary>
    public double Deckkraft { get; set; } = 100;

    public string Text { get; set; } = string.Empty;
    public string Textart { get; set; } = string.Empty;
    public string Schrift { get; set; } = string.Empty;
    public bool Fett { get; set; } = true;

    /// <summary>Schriftgroesse in Prozent.</summary>
    public double Groesse { get; set; } = 100;

    /// <summary>Das Erscheinen des Textes.</summary>
    public string Ein { get; set; } = string.Empty;

    /// <summary>Das Verschwinden des Textes.</summary>
    public string Bet { get; set; } = string.Empty;

    public string Datei { get; set; } = string.Empty;

    /// <summary>Hinter dem Text wird das Bild abgedunkelt, damit der Text lesbar bleibt.</summary>
    public bool Abdunkeln { get; set; } = true;

    /// <summary>Der Aufkleber einer grafischen Animation.</summary>
    public string Aufkleber { get; set; } = "funken";

    public string Wann { get; set; } = Animationszeiten.Marken;
    public double Sekunden { get; set; } = 2.5;

    /// <summary>
    /// This is derived from Art and is not stored in the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IstVideo => Ebenenarten.IstVideo(Art);

    /// <summary>Die eigene Farbe, wenn sie ein gueltiger Hexwert ist, sonst die Akzentfarbe.</summary>
    public string FarbeOder(string akzent) =>
        System.Text.RegularExpressions.Regex.IsMatch(Farbe ?? string.Empty, "^#[0-9A-Fa-f]{6}$") ? Farbe! : akzent;

    /// <summary>Die Lage, auf das Bild beschraenkt.</summary>
    public Prozentrechteck LageImBild()
    {
        // Width and height are kept within 1–100, and a line may be as thin as 0.1. X and Y are
        // then clamped so the box stays inside the frame: X 95 with width 20 becomes X 80.
        var b = Math.Clamp(Lage.B, 1, 100);
        var h = Math.Clamp(Lage.H, Art == Ebenenarten.Linie ? 0.1 : 1, 100);
        return new Prozentrechteck { B = b, H = h, X = Math.Clamp(Lage.X, 0, 100 - b), Y = Math.Clamp(Lage.Y, 0, 100 - h) };
    }

    /// <summary>
    /// The centre is taken from the clamped position, not from the raw Lage.
    /// </summary>
    [JsonIgnore] public double MitteX { get { var l = LageImBild(); return l.X + l.B / 2; } }
    [JsonIgnore] public double MitteY { get { var l = LageImBild(); return l.Y + l.H / 2; } }

    public Shortebene Kopie()
    {
        // MemberwiseClone copies only references. Lage and Quelle are copied separately so that
        // editing the copy leaves the original untouched.
        var k = (Shortebene)MemberwiseClone();
        k.Lage = Lage.Kopie();
        k.Quelle = Quelle?.Kopie();
        return k;
    }
}
