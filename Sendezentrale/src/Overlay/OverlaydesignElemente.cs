using System.Text.Json.Serialization;
using Sendezentrale.Einrichtung;


namespace Sendezentrale.Overlay;

/// <summary>
/// Baustein-Baukasten: welche Bausteine in welchen Szenen stehen, die Kartentexte in den Elementen
/// (<see cref="KartenInElementeSpiegeln"/>, <see cref="IstKarte"/>), die Kartenmaße sowie die
/// Chat- und Werbungsfelder.
/// </summary>
public sealed partial class Overlaydesign
{
    /// <summary>Ist irgendein Element dieses Bausteins an?</summary>
    public bool BausteinAn(string kennung)
    {
        return Bausteinelemente(kennung).Any(e => e.An);
    }

    /// <summary>Die Modi, in denen dieser Baustein zu sehen ist: je Szenenrolle, deren gültige Szene
    /// ein eingeschaltetes Element des Bausteins enthält, in der Reihenfolge der Overlaymodi.</summary>
    public IReadOnlyList<string> BausteinZustaende(string kennung)
    {
        // Only enabled elements count; if none is on, the building block is visible in no mode.
        List<Designelement> Einzeln = Bausteinelemente(kennung).Where(q => q.An).ToList();
        if (Einzeln.Count == 0)
        {
            return Array.Empty<string>();
        }

        List<string> Zustaende = new();
        // Several roles can map to the same mode; the first role whose valid scene holds the block
        // fills that mode, and later roles for it are skipped.
        foreach ((string Rolle, string Anzeige) Zaehlt in Szenenrollen.Alle)
        {
            string Wert = Zaehlt.Rolle;
            string? Modus2 = Szenenrollen.Modus(Wert);
            if (Modus2 is null || Zustaende.Contains(Modus2))
            {
                continue;
            }

            Designszene? Szene = Szenenliste.Gueltige(Szenen, Wert);
            if (Szene is not null && Einzeln.Any(E => E.InSzene(Szene.Kennung)))
            {
                Zustaende.Add(Modus2);
            }
        }

        // The result is put back into the order of Overlaymodi.Alle, whatever the order of the
        // roles.
        return Overlaymodi.Alle.Select(Z => Z.Item1).Where(Modus => Zustaende.Contains(Modus)).ToList();
    }

    /// <summary>Der Elementtyp zu einer Baustein-Kennung, leer bei Unbekanntem.</summary>
    public static string Bausteintyp(string kennung)
    {
        // Only "ticker" maps to a different type name, "laufband"; unknown ids give empty, which
        // makes Bausteinelemente return nothing.
        return (kennung ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "titelleiste" => "titelleiste",
            "logo" => "logo",
            "kamera" => "kamera",
            "paneel" => "paneel",
            "ticker" => "laufband",
            "sozial" => "sozial",
            "chat" => "chat",
            _ => string.Empty,
        };
    }

    private IEnumerable<Designelement> Bausteinelemente(string kennung)
    {
        string Typ = Bausteintyp(kennung);
        return Typ.Length == 0
            ? Array.Empty<Designelement>()
            : Elemente.Where(X => string.Equals(X.Typ, Typ, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Schreibt die Kartentexte (Start, Pause, Abschied) in die passenden Textelemente und
    /// die Logodatei in die Logo-Elemente.</summary>
    public void KartenInElementeSpiegeln()
    {
        // Layer elements are skipped, so a layer with a card's name keeps its text.
        foreach (Designelement element in Elemente.Where(e => !e.IstEbene))
        {
            if (element.Typ == "text")
            {
                // Text elements with any other name keep their text; the name match is exact and
                // case-sensitive.
                element.Text = element.Name switch
                {
                    "Startkarte" => StartText,
                    "Pausentext" => PausenText,
                    "Abschiedstext" => EndText,
                    _ => element.Text,
                };
            }
            else if (element.Typ == "logo")
            {
                // Every non-layer logo element gets the design's logo file, even when it is empty.
                element.Datei = LogoDatei;
            }
        }
    }

    /// <summary>Ist das Element eine der Karten (Startkarte, Pausentext, Abschiedstext)?</summary>
    public static bool IstKarte(Designelement el)
    {
        // Matches the same three names that KartenInElementeSpiegeln fills.
        return el.Typ == "text" && !el.IstEbene && el.Name is "Startkarte" or "Pausentext" or "Abschiedstext";
    }

    /// <summary>Steht ein eingeschalteter Countdown in mindestens einer Szene?</summary>
    public bool CountdownSichtbar() => Elemente.Any(e => e.Typ == "countdown" && e.An && e.Szenen.Count > 0);

    /// <summary>Steht ein eingeschalteter Abschiedstext in mindestens einer Szene?</summary>
    public bool EndkarteSichtbar()
    {
        // An element that is on but in no scene does not count as visible.
        return Elemente.Any(e =>
            e.Typ == "text" && !e.IstEbene && e.Name == "Abschiedstext" && e.An && e.Szenen.Count > 0);
    }

    public bool BausteinSichtbarIn(string kennung, string modus)
    {
        // The mode is trimmed and lowercased before matching, so " Live" matches "live".
        return BausteinZustaende(kennung).Contains((modus ?? string.Empty).Trim().ToLowerInvariant());
    }

    /// <summary>Breite und Höhe einer Karte, abhängig von Textlänge und Schriftgröße.</summary>
    public (double Breite, double Hoehe) Kartenmasse(string text)
    {
        // Twice the font size, at least 16; at the default 28 this is 56.
        double schwelle = Math.Max(8, Schriftgroesse) * 2.0;
        int zeichen = (text ?? string.Empty).Trim().Length;
        // With 56 and 10 characters: 144 + 10·56·0.52 = 435.2; the width always stays between 260
        // and 900.
        double breite = Math.Clamp(144.0 + (zeichen * schwelle * 0.52), 260, 900);
        // At the default font size the height is 96 + 56·1.25 = 166; text length does not affect
        // it.
        double hoehe = 96.0 + (schwelle * 1.25);
        return (breite, hoehe);
    }

    /// <summary>Breite und Höhe des Chats aus dem Chatformat.</summary>
    public (int Breite, int Hoehe) ChatMasse()
    {
        // An unreadable format falls back to the default chat format; the result is then kept
        // within 160–1600 wide and 120–1400 high.
        Bildformat format = Bildformat.Lesen(ChatFormat) ?? Chatformate.Vorgabe;
        return (Math.Clamp(format.Breite, 160, 1600), Math.Clamp(format.Hoehe, 120, 1400));
    }

    // =====================================================================
    // Werbung
    // =====================================================================

    public string? WerbungFolge { get; set; }

    public string? WerbungArt { get; set; }

    public int? WerbungAlleMinuten { get; set; }

    public int? WerbungSekunden { get; set; }

    public int? WerbungErstesMal { get; set; }

    /// <summary>Maße der Werbung: Bildbreite und -höhe sowie die Gesamtmaße je Aufbau.</summary>
    public (int Breite, int Hoehe, int GesamtBreite, int GesamtHoehe) WerbungMasse()
    {
        // An unreadable format falls back to the default ad format; the image side is clamped to
        // 80–1600.
        Bildformat format = Bildformat.Lesen(WerbungFormat) ?? Werbeformate.Vorgabe;
        int breite = Math.Clamp(format.Breite, 80, 1600);
        int hoehe = Math.Clamp(format.Hoehe, 80, 1600);
        // Extra size per layout: "unten" adds 46 wide and 158 high, "bild" adds 28 and 38, and
        // every other layout adds 396 wide and 28 high.
        return Werbeaufbau.Normieren(WerbungAufbau) switch
        {
            "unten" => (breite, hoehe, breite + 46, hoehe + 28 + 130),
            "bild" => (breite, hoehe, breite + 28, hoehe + 16 + 22),
            _ => (breite, hoehe, breite + 396, hoehe + 28),
        };
    }

    /// <summary>Ist der Kameraplatz-Baustein an?</summary>
    [JsonIgnore]
    public bool KameraImBild => BausteinAn("kamera");

    // =====================================================================
    // Chat
    // =====================================================================

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool ChatAn { get; set; } = true;

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public string ChatModi { get; set; } = string.Empty;

    /// <summary>
    /// Stored as text; ChatMasse parses it and falls back to the default format when parsing fails.
    /// </summary>
    public string ChatFormat { get; set; } = Chatformate.Vorgabe.ToString();

    public int ChatSekunden { get; set; } = 60;

    public int ChatZeilen { get; set; } = 8;

    public string ChatStil { get; set; } = "karten";

    public bool ChatTwitch { get; set; } = true;

    public bool ChatYouTube { get; set; } = true;

    public bool ChatZeichen { get; set; } = true;

    public bool ChatSuperChat { get; set; } = true;

    public string WerbungFormat { get; set; } = Werbeformate.Vorgabe.ToString();

    /// <summary>
    /// Normalised by Werbeaufbau.Normieren in WerbungMasse; any value other than "unten" or "bild"
    /// gets the wide side layout.
    /// </summary>
    public string WerbungAufbau { get; set; } = "rechts";

    public List<string> WerbungReihe { get; set; } = new();

    public List<string> WerbungOhne { get; set; } = new();
}
