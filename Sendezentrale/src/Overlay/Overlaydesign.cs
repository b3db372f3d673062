using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Sendezentrale.Einrichtung;
using Sendezentrale.Streams;

namespace Sendezentrale.Overlay;

/// <summary>
/// Overlaydesign: der Stream-Stil (Hintergrund, Texte, Farben), die Szenen und die Bausteine
/// eines Overlays.
/// </summary>
public sealed partial class Overlaydesign
{
    /// <summary>Versionsnummer des Overlaydesign-Modells.</summary>
    public const int AktuelleModellversion = 1;

    /// <summary>
    /// Flag for leaving out the game element; the shown code of this class never reads it.
    /// </summary>
    public bool OhneSpielElement { get; set; }

    /// <summary>
    /// Copied by Kopie; compare with AktuelleModellversion to tell older files.
    /// </summary>
    public int Modellversion { get; set; }

    public string Name { get; set; } = "Standard";

    public string Spiel { get; set; } = string.Empty;

    public string Szenensammlung { get; set; } = string.Empty;

    public Designhintergrund Hintergrund { get; set; } = new();

    public string Akzent { get; set; } = "#E5231F";

    public string Grundfarbe { get; set; } = "#1B1D22";

    public string Schrift { get; set; } = "#FFFFFF";

    /// <summary>Die Anmutung, siehe <see cref="Anmutungen"/>.</summary>
    public string Anmutung { get; set; } = Anmutungen.Flach;

    /// <summary>
    /// Legacy fields marked Altfeld are kept only so old design files still load; the scenes and
    /// elements are what counts now.
    /// </summary>
    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string Rahmen { get; set; } = string.Empty;

    /// <summary>
    /// Layers; HatRahmen looks here for an enabled frame layer with a graphic file.
    /// </summary>
    public List<Ebene> Ebenen { get; set; } = new();

    // =====================================================================
    // Streams: Designszenen sind die GELTENDE Szenenliste.
    // =====================================================================

    public List<Designszene> Szenen { get; set; } = new();
    public List<Designelement> Elemente { get; set; } = new();

    public string Fassung { get; set; } = string.Empty;

    /// <summary>Die Fassung beim Laden der Datei. Flüchtig, wird nicht gespeichert.</summary>
    [JsonIgnore]
    public string FassungBeimLaden { get; set; } = string.Empty;

    /// <summary>Bausteinrahmen je Baustein-Kennung.</summary>
    public Dictionary<string, Bausteinrahmen> Bausteinrahmen { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<Designlayout> Layouts { get; set; } = new();

    /// <summary>Der Rahmen dieses Bausteins, falls einer eingetragen ist und taugt, sonst null.</summary>
    public Bausteinrahmen? RahmenFuer(string baustein)
    {
        // A null or padded key is trimmed before lookup, and the dictionary ignores case, so "
        // Logo" finds the "logo" entry; an entry that fails Taugt counts as no frame at all.
        return Bausteinrahmen.TryGetValue((baustein ?? string.Empty).Trim(), out Bausteinrahmen? rahmen) && rahmen.Taugt()
            ? rahmen
            : null;
    }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool TitelleisteAn { get; set; } = true;

    /// <summary>Wo die Titelleiste sitzt: „oben" oder „unten" (Vorgabe).</summary>
    public string TitelleistePosition { get; set; } = "unten";

    /// <summary>Feste Ecke von Sozial: „unten-links", wenn die Titelleiste oben sitzt, sonst
    /// „oben-links".</summary>
    public string SozialVorgabe() =>
        !string.Equals(TitelleistePosition, "oben", StringComparison.OrdinalIgnoreCase)
            ? "oben-links"
            : "unten-links";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool SozialAn { get; set; } = true;

    /// <summary>
    /// Social entries; Kopie copies each one, so the copy shares no entries with the original.
    /// </summary>
    public List<Sozialeintrag> Sozial { get; set; } = new();

    public List<Fremdoverlay> Fremdoverlays { get; set; } = new();

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string SozialEcke { get; set; } = string.Empty;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string SozialText { get; set; } = string.Empty;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool KameraAn { get; set; } = true;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool PaneelAn { get; set; } = true;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool TickerAn { get; set; } = true;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool LogoAn { get; set; } = true;

    public string LogoDatei { get; set; } = string.Empty;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string LogoEcke { get; set; } = "oben-rechts";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string StartEcke { get; set; } = "unten-rechts";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool CountdownAn { get; set; } = true;

    public string Schriftart { get; set; } = string.Empty;

    /// <summary>
    /// Card sizes use this value, with a floor of 8 (see Kartenmasse).
    /// </summary>
    public int Schriftgroesse { get; set; } = 28;

    public double Deckkraft { get; set; } = 0.92;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string TitelleisteModi { get; set; } = "intro,live,pause";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string LogoModi { get; set; } = "start,intro,live,pause,ende";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string KameraModi { get; set; } = "start,intro,live,pause,ende";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string PaneelModi { get; set; } = "start,intro,live,pause,ende";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string TickerModi { get; set; } = "start,intro,live,pause,ende";

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string SozialModi { get; set; } = "start,intro,live,pause,ende";

    /// <summary>Dateiname des Designs, aus dem Namen abgeleitet.</summary>
    [JsonIgnore]
    public string Dateiname => Dateikennung(Name) + ".json";

    /// <summary>Macht aus einem Namen eine Dateikennung: Zeichen außer Buchstaben und Ziffern werden
    /// zu Bindestrichen, leer ergibt „overlay".</summary>
    public static string Dateikennung(string name)
    {
        // Every character that is not a letter or digit becomes a hyphen, so "Mein Stream!"
        // becomes "Mein-Stream-" before the next step.
        string kennung = new string(name.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        // Runs of hyphens collapse to one and edge hyphens drop, so "Mein-Stream-" becomes
        // "Mein-Stream"; a name of only symbols or spaces ends up empty here.
        kennung = Regex.Replace(kennung, "-+", "-").Trim('-');
        // An empty result falls back to "overlay", so Dateiname is never just ".json"; lowercasing
        // makes names that differ only in case share one file.
        return kennung.Length == 0 ? "overlay" : kennung.ToLowerInvariant();
    }

    /// <summary>Die Kartenbausteine: Kennung und Anzeige.</summary>
    public static readonly (string Kennung, string Anzeige)[] Kartenbausteine =
    [
        ("titelleiste", "Titelleiste"),
        ("logo", "Logo"),
        ("kamera", "Kameraplatz"),
        ("paneel", "Seitenpaneel"),
        ("ticker", "Laufband"),
        ("sozial", "Sozial-Zeile"),
        ("chat", "Chat"),
    ];
}

/// <summary>Anmutungen: die Stimmungsstufen des Stream-Stils, gemerkt als
/// <see cref="Overlaydesign.Anmutung"/>.</summary>
public static class Anmutungen
{
    /// <summary>
    /// Stored lower case; Schrift and Text compare without regard to case, so saved values in other
    /// casing still match.
    /// </summary>
    public const string Flach = "flach";
    public const string Comic = "comic";
    public const string Grunge = "grunge";
    public const string Instrument = "instrument";
    public const string Neon = "neon";
    public const string Kino = "kino";

    /// <summary>Alle Anmutungen mit ihrem Anzeigetext.</summary>
    public static readonly (string Wert, string Anzeige)[] Alle =
    [
        (Flach, "Flach (klare Flächen)"),
        (Comic, "Comic (dicke Konturen, Sprechblase)"),
        (Grunge, "Grunge (rau, gedeckt)"),
        (Instrument, "Instrument (dünne Linien, Ziffern)"),
        (Neon, "Neon (Leuchtkanten, Zeilen)"),
        (Kino, "Kino (Balken oben und unten)"),
    ];

    /// <summary>Die Schrift der Anmutung, falls sie eine eigene trägt, sonst leer.</summary>
    public static string Schrift(string kennung)
    {
        // Only Comic and Grunge carry their own font list; every other mood, and null, returns
        // empty.
        return (kennung ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Comic => "'Bangers','Comic Sans MS'",
            Grunge => "'Oswald','Bahnschrift Condensed','Bahnschrift'",
            _ => string.Empty,
        };
    }

    /// <summary>Klartext zum Wert — „flach" → „Flach (klare Flächen)". Unbekanntes kommt
    /// unverändert zurück.</summary>
    public static string Text(string kennung)
    {
        // With no match, FirstOrDefault gives a default tuple whose Anzeige is null, so the ??
        // returns the input unchanged.
        return Alle.FirstOrDefault(a => string.Equals(a.Wert, kennung, StringComparison.OrdinalIgnoreCase)).Anzeige
            ?? kennung;
    }
}
