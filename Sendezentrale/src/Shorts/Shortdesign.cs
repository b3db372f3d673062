using System.Globalization;
using System.Text.Json.Serialization;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Shorts;

/// <summary>Das Aussehen fertiger Shorts — aus Ebenen oder aus den alten Feldern nachgebildet (<see cref="MitEbenen"/>).</summary>
public sealed class Shortdesign
{
    public string Kennung { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Marken-IDs, die dieses Design auswählen (case-insensitiv).</summary>
    public List<string> Zuordnung { get; set; } = new();

    /// <summary>
    /// Every percent-to-pixel conversion in this class assumes this 1080×1920 frame. Both values
    /// must stay even for yuv420.
    /// </summary>
    public const int Breite = 1080, Hoehe = 1920;

    public bool Standard { get; set; }

    /// <summary>„oben", „unten", „bild" oder „keine" — in Fassung 1 (<see cref="Kamera"/>).</summary>
    public string Kamera { get; set; } = "oben";
    /// <summary>Anteil der Kameraleiste in % (33/50/66) — in Fassung 1 (<see cref="KameraProzent"/>).</summary>
    public int KameraProzent { get; set; } = 33;
    /// <summary>Kameraausschnitt in % des Vollbildes (Fassung 2) — null: die Stelle aus der „Kamera zeigen"-Leiste.</summary>
    public Prozentrechteck? Kameraausschnitt { get; set; }
    /// <summary>Das manuelle Bild-im-Bild-Rechteck — in Fassung 1 (<see cref="Bildlage"/>).</summary>
    public Prozentrechteck Bildlage { get; set; } = new() { X = 58, Y = 14, B = 38, H = 12 };
    /// <summary>Spielausschnitt: „mitte" (Standard), „links", „rechts" oder „hand".</summary>
    public string Spiel { get; set; } = "mitte";
    /// <summary>Spielausschnitt in % des Vollbildes (Fassung 2, nur bei „hand") — null: die Stelle aus der Spiel-„Quelle".</summary>
    public Prozentrechteck? Spielausschnitt { get; set; }
    public string Kopftext { get; set; } = "{kanal}";
    public bool Trennlinie { get; set; } = true;
    public bool Kopfzeile { get; set; }
    /// <summary>Akzentfarbe (#RRGGBB) für Linien, Zähler, Endkarte.</summary>
    public string Akzent { get; set; } = "#8B7CF6";
    public bool Zaehler { get; set; } = true;
    /// <summary>Oberkante der Einspielzone in % der Bildhöhe — 0 ⇒ aus dem Spielstreifen berechnet.</summary>
    public double TextY { get; set; }
    public bool Abspann { get; set; } = true;
    public double AbspannSekunden { get; set; } = 2.5;
    public string AbspannText { get; set; } = string.Empty;
    /// <summary>„logo" — Logo am Anfang des Shorts; sonst „" (aus).</summary>
    public string Anfangsart { get; set; } = string.Empty;
    /// <summary>Teaser-Text eines Kanals zum Abonnieren am Anfang des Shorts; leer: aus.</summary>
    public string Anfangstext { get; set; } = string.Empty;
    /// <summary>Faktor für die Schrift im Einspielbereich.</summary>
    public double Textgroesse { get; set; } = 1.0;

    /// <summary>Die Marken-Regeln dieses Designs.</summary>
    public List<Shortregel> Regeln { get; set; } = new();

    /// <summary>Das mitgelieferte Design.</summary>
    public bool Mitgeliefert { get; set; }

    public Shortdesign Kopie()
    {
        // MemberwiseClone shares reference-typed members, so the lines below replace each list and
        // rectangle with its own copy. A new reference-typed property needs the same treatment
        // here, or copy and original will share it.
        var kopie = (Shortdesign)MemberwiseClone();
        kopie.Zuordnung = Zuordnung.ToList();
        kopie.Kameraausschnitt = Kameraausschnitt?.Kopie();
        kopie.Spielausschnitt = Spielausschnitt?.Kopie();
        kopie.Bildlage = Bildlage.Kopie();
        kopie.Regeln = Regeln.Select(r => r.Kopie()).ToList();
        kopie.Ebenen = Ebenen.Select(e => e.Kopie()).ToList();
        return kopie;
    }

    #region Geometrie

    /// <summary>Kamerahöhe in Pixel — gerade gerundet (yuv420 verlangt gerade Maße).</summary>
    [JsonIgnore]
    public int Kamerahoehe => Kamera is "oben" or "unten"
        ? (int)Math.Round(Hoehe * Anteil / 2.0) * 2
        : 0;

    /// <summary>Anteil der Kameraleiste (33 % → Drittel, sonst 15–60 %).</summary>
    [JsonIgnore]
    public double Anteil => KameraProzent == 33 ? 1.0 / 3.0 : Math.Clamp(KameraProzent, 15, 60) / 100.0;

    /// <summary>Y und Höhe des Spielfeldes im Bild.</summary>
    [JsonIgnore]
    public (int Y, int Hoehe) Spielfeld => Kamera switch
    {
        "oben" => (Kamerahoehe, Hoehe - Kamerahoehe),
        "unten" => (0, Hoehe - Kamerahoehe),
        _ => (0, Hoehe)
    };

    /// <summary>X, Y, Breite und Höhe der Kamera-Leiste im Bild.</summary>
    [JsonIgnore]
    public (int X, int Y, int Breite, int Hoehe) Kamerafeld
    {
        get
        {
            // Matching is case-sensitive. "keine" and any unknown value fall to the default and
            // yield an empty field.
            switch (Kamera)
            {
                case "oben":
                    return (0, 0, Breite, Kamerahoehe);
                case "unten":
                    return (0, Hoehe - Kamerahoehe, Breite, Kamerahoehe);
                case "bild":
                    // Bild-im-Bild-Rahmen: 16:9 innerhalb des 9:16-Vollbilds.
                    var r = Bildlage.Gebaendigt();
                    // Only the width comes from Bildlage; Bildlage.H is not used. Example with the
                    // default B = 38: 1080 × 0.38 = 410.4, rounded to 410.
                    var b = Gerade(Breite * r.B / 100.0);
                    // Height follows the width at 16:9, so 410 × 9/16 = 230.6 gives 230.
                    var h = Gerade(b * 9.0 / 16.0);
                    // The upper bound of Breite - b keeps the whole frame inside the picture. With
                    // X = 58, 626 stays within 0..670.
                    var x = Math.Clamp(Gerade(Breite * r.X / 100.0), 0, Breite - b);
                    var y = Math.Clamp(Gerade(Hoehe * r.Y / 100.0), 0, Hoehe - h);
                    return (x, y, b, h);
                default:
                    return (0, 0, 0, 0);
            }
        }
    }

    /// <summary>Gerade Pixelzahl — yuv420 verlangt gerade Maße.</summary>
    static int Gerade(double v) => (int)Math.Round(v / 2.0) * 2;

    /// <summary>Bild-Filter mit DIESEM Design.</summary>
    public string Bildfilter(Prozentrechteck? altKamera) =>
        MitEbenen(altKamera).Bildfilter();

    /// <summary>Marken-Regel per Namen (case-insensitiv) — null: keine gepflegt.</summary>
    public Shortregel? RegelFuer(string marke) => Regeln.FirstOrDefault(r => r.An && string.Equals(r.Marke, marke, StringComparison.OrdinalIgnoreCase));

    /// <summary>Die eingebauten Marken-Regeln.</summary>
    public static List<Shortregel> Grundregeln(bool rennen) =>
    [
        new() { Marke = "kill", Textart = "kills", An = !rennen },
        new() { Marke = "tod", Textart = "fail", An = !rennen },
        new() { Marke = "kontakt", Textart = "kontakt" },
        new() { Marke = "dreher", Textart = "abflug" },
        new() { Marke = "abflug", Textart = "abflug" },
        new() { Marke = "strafe", Textart = "strafe" },
        new() { Marke = "ziel", Textart = "ziel" },
        new() { Marke = "gelb", Textart = "gelb" },
        new() { Marke = "boxenstopp", Textart = "boxenstopp" },
        new() { Marke = "platz", Textart = "platzwechsel" },
        new() { Marke = "rundenende", Textart = "runde", An = false }
    ];
    #endregion

    #region Ebenen

    /// <summary>0 = alt: aus Kamera-Leiste/Bild-im-Bild/Spielausschnitt/Endkarte vom Band bauen. 2 = Ebenen.</summary>
    public int Fassung { get; set; }

    /// <summary>Die Ebenen dieses Designs (Fassung 2).</summary>
    public List<Shortebene> Ebenen { get; set; } = new();

    /// <summary>Ebene einer Art (null = nicht vorhanden).</summary>
    public Shortebene? Ebene(string art) => Ebenen.FirstOrDefault(e => e.An && e.Art == art);

    /// <summary>Die Standard-Kameraplatznische als Prozent des 9:16-Bildes — für die Kameraebene.</summary>
    public static Prozentrechteck KameraVorgabe
    {
        get
        {
            var b = Kameraplatz.RahmenAnteilBreite * 100;
            var h = 21.85185185185185;
            var (x, y) = Kameraplatz.Auf(Kameraplatz.Vorgabe, 100, 100, b, h);
            return new Prozentrechteck { X = x, Y = y, B = b, H = h };
        }
    }

    /// <summary>Prozentrechteck aus einem Rechteck im 1080×1920-Bild.</summary>
    static Prozentrechteck Px(double x, double y, double b, double h) =>
        new() { X = x * 100.0 / Breite, Y = y * 100.0 / Hoehe, B = b * 100.0 / Breite, H = h * 100.0 / Hoehe };

    /// <summary>Neue Ebene mit Standardmaßen — die Liste unter der Vorschau legt sie an.</summary>
    public static Shortebene NeueEbene(string art, string akzent = "#8B7CF6")
    {
        // The "N" format has no hyphens, so this is the first 8 hex digits of a new GUID.
        var e = new Shortebene { Art = art, Name = Ebenenarten.Name(art), Kennung = Guid.NewGuid().ToString("N")[..8] };
        // Kinds not listed here keep Shortebene's own default Lage.
        switch (art)
        {
            case "spiel":
                e.Lage = new() { X = 0, Y = 0, B = 100, H = 100 }; break;
            case "kamera":
                // A third of the height matches the default camera strip of 640 px.
                e.Lage = new() { X = 0, Y = 0, B = 100, H = 100.0 / 3 };
                e.Quelle = KameraVorgabe;
                break;
            case "textplatz":
                // Der Einspielbereich der Marken-Meldungen — zum Verschieben.
                e.Lage = new() { X = 5, Y = 56, B = 90, H = 12 };
                e.Name = Sprache.T("Marken-Text"); break;
            case "text":
                e.Lage = new() { X = 10, Y = 80, B = 80, H = 6 };
                e.Text = "{kanal}"; break;
            case "bild":
                e.Lage = new() { X = 70, Y = 70, B = 24, H = 12 };
                break;
            case "animation":
                e.Lage = new() { X = 30, Y = 45, B = 40, H = 20 }; break;
            case "zaehler":
                e.Lage = new() { X = 3.7, Y = 2.1, B = 34, H = 8 };
                break;
            case "linie":
                // Die Akzentleiste: schmal (0,16 % ≈ 3 px) in Akzentfarbe.
                e.Lage = new() { X = 0, Y = 33.25333333333334, B = 100, H = 0.16 };
                e.Farbe = akzent; break;
            case "kopfzeile":
                e.Lage = new() { X = 5, Y = 2.5, B = 90, H = 3.2 };
                e.Text = "{kanal}"; break;
            case "abspann":
                e.Lage = new() { X = 5, Y = 35, B = 90, H = 30 };
                e.Textart = "endkarte";
                // The '|' splits the text into parts; Shortwerte.Einsetzen treats it as a part
                // boundary.
                e.Text = "{kanal}|" + Sprache.Z("Folgen für mehr"); break;
        }
        return e;
    }

    /// <summary>Fassung 1 → Ebenenliste des alten Layouts nachbilden (Spiel/Kamera/Linie/Kopfzeile/Zähler/Text/Abspann, aus den alten Feldern) — so lässt sich auch ein altes Design in Ebenen-Sicht bearbeiten.</summary>
    public void EbenenAnlegen(Prozentrechteck? altKamera)
    {
        // This changes the object itself. Once Fassung 2 has layers, nothing is rebuilt, so a
        // second call does nothing.
        if (Fassung >= 2 && Ebenen.Count > 0)
            return;

        var liste = new List<Shortebene>();
        var (sy, sh) = Spielfeld;

        var spiel = NeueEbene("spiel", Akzent);
        // The game layer covers exactly the rows left free by the strip. With "oben" at 33 %, Y =
        // 640 px (33.33 %) and the height is 1280 px (66.67 %).
        spiel.Lage = Px(0, sy, 1080, sh);
        spiel.Ausschnitt = Spiel;
        spiel.Quelle = Spielausschnitt?.Kopie();
        liste.Add(spiel);

        if (Kamera != "keine")
        {
            var (kx, ky, kb, kh) = Kamerafeld;
            var kam = NeueEbene("kamera", Akzent);
            kam.Lage = Px(kx, ky, kb, kh);
            // The design's own rectangle wins, then the one passed in, then the default niche. The
            // copy keeps later edits away from the source rectangle.
            kam.Quelle = (Kameraausschnitt ?? altKamera ?? KameraVorgabe).Kopie();
            // With a top or bottom strip, Trennlinie drives the separate line layer instead of a
            // frame.
            kam.Rahmen = Kamera == "bild" && Trennlinie; // Bild-im-Bild: der Rahmen sitzt auf der Kamera
            kam.Dicke = 9;
            kam.Ecken = 27;
            liste.Add(kam);
        }

        // die Akzentleiste an der Kante der Kameraleiste
        var linie = NeueEbene("linie", Akzent);
        // The `or` belongs to the pattern, so this reads Trennlinie && (Kamera is "oben" or
        // "unten").
        linie.An = Trennlinie && Kamera is "oben" or "unten";
        var leistenOberkante = Kamera == "unten" ? Hoehe - Kamerahoehe : Kamerahoehe > 0 ? Kamerahoehe : 640.0;
        // Starting 3 px above the edge with 0.3125 % (6 px) height centres the band on the strip
        // edge. For "oben" at 33 %: (640 − 3) / 1920 = 33.18 %.
        linie.Lage = new() { X = 0, Y = (leistenOberkante - 3) * 100.0 / Hoehe, B = 100, H = 0.3125 };
        liste.Add(linie);

        var kopf = NeueEbene("kopfzeile", Akzent);
        kopf.An = Kopfzeile;
        kopf.Text = Kopftext;
        liste.Add(kopf);

        var zaehler = NeueEbene("zaehler", Akzent);
        zaehler.An = Zaehler;
        // This puts the counter 1.5 % below a top strip: 33.33 + 1.5 = 34.83 %.
        if (Kamera == "oben") zaehler.Lage.Y = Math.Round(((double)Kamerahoehe * 100.0 / Hoehe) + 1.5, 2);
        liste.Add(zaehler);

        var text = NeueEbene("textplatz", Akzent);
        // Without TextY, the line sits 55 % down the game field. For "oben" at 33 %: 640 + 1280 ×
        // 0.55 = 1344 px, which is 70 %.
        var erste = TextY > 0 ? Math.Clamp(TextY, 5, 95) : (sy + sh * 0.55) * 100.0 / Hoehe;
        // Subtracting half of the 12 % zone centres it on that line. The bound of 88 keeps the
        // zone inside the picture (88 + 12 = 100).
        text.Lage = new() { X = 5, Y = Math.Clamp(erste - 6, 0, 88), B = 90, H = 12 };
        // The factor is stored as a percentage, so 1.0 becomes 100, clamped to the range 40–300.
        text.Groesse = Math.Round(Math.Clamp(Textgroesse, 0.4, 3) * 100);
        liste.Add(text);

        var abspann = NeueEbene("abspann", Akzent);
        abspann.An = Abspann;
        // This uses the same 1–6 s range as Abspanndauer.
        abspann.Sekunden = Math.Clamp(AbspannSekunden, 1, 6);
        // Empty or whitespace-only text keeps the default end-card text.
        if (AbspannText.Trim().Length > 0) abspann.Text = AbspannText;
        liste.Add(abspann);

        Ebenen = liste;
        Fassung = 2;
    }

    /// <summary>Die Ebenenliste für dieses Design: mit gepflegten Ebenen unverändert, sonst mit Fassung 1 nachgebildet.</summary>
    public Shortdesign MitEbenen(Prozentrechteck? altKamera = null)
    {
        // Designs that already have layers are returned as the same instance, not a copy.
        // Otherwise a copy is converted so the original keeps its old Fassung.
        if (Fassung >= 2 && Ebenen.Count > 0) return this;
        var kopie = Kopie();
        kopie.EbenenAnlegen(altKamera);
        return kopie;
    }

    /// <summary>Dauer des Abspanns in Sekunden (0, wenn keiner).</summary>
    [JsonIgnore]
    public double Abspanndauer => Ebene("abspann") is { } e ? Math.Clamp(e.Sekunden, 1, 6) : 0;
    #endregion

    #region Ebenenbild

    /// <summary>Pixel-Rechteck einer Ebene im Bild (gerade gerundet, größe-begrenzt; nach <see cref="Shortebene.LageImBild"/>).</summary>
    public static (int X, int Y, int B, int H) Pixel(Shortebene e)
    {
        var r = e.LageImBild();
        // The minimum of 2 px keeps zero-sized layers valid for the filters.
        var b = Math.Clamp(Gerade(Breite * r.B / 100.0), 2, Breite);
        var h = Math.Clamp(Gerade(Hoehe * r.H / 100.0), 2, Hoehe);
        // Position is clamped after size so the rectangle always stays inside the frame.
        var x = Math.Clamp(Gerade(Breite * r.X / 100.0), 0, Breite - b);
        var y = Math.Clamp(Gerade(Hoehe * r.Y / 100.0), 0, Hoehe - h);
        return (x, y, b, h);
    }

    /// <summary>Der Bild-Filter nach der Ebenenliste — Video-Ebenen (Spiel/Kamera) layern in Listenreihenfolge mit Vollbild-pad+overlay.</summary>
    public string Bildfilter()
    {
        // Only enabled video layers count, in list order. The first one is the base and each later
        // one goes on top.
        var video = Ebenen.Where(e => e.An && e.IstVideo).ToList();
        // With no video layer, the input is scaled and filled black, which keeps the input's
        // timing.
        if (video.Count == 0) return $"[0:v]scale={Breite}:{Hoehe}:flags=lanczos,setsar=1,drawbox=x=0:y=0:w=iw:h=ih:color=black:t=fill[v]";

        var s = new System.Text.StringBuilder();
        // Each layer needs its own copy of the input via split. With a single layer, null only
        // relabels it as [q0].
        s.Append(video.Count == 1 ? "[0:v]null[q0]" : $"[0:v]split={video.Count}{string.Concat(Enumerable.Range(0, video.Count).Select(i => $"[q{i}]"))}");
        for (var i = 0; i < video.Count; i++)
        {
            var (_, _, eb, eh) = Pixel(video[i]);
            s.Append($";[q{i}]{Zug(video[i], eb, eh)}[e{i}]");
        }
        // Basis: pad der ERSTEN Ebene — schwarz hinter allem; die weiteren per overlay darüber
        // (per colorchannelmixer aa abgeschwächt, wenn sie nicht ganz deckend sind).
        var (bx, by, _, _) = Pixel(video[0]);
        // Deckkraft is never applied to the base layer; only layers from the second one on are
        // faded.
        s.Append($";[e0]pad={Breite}:{Hoehe}:{bx}:{by}:color=black[b0]");
        for (var i = 1; i < video.Count; i++)
        {
            var (x, y, _, _) = Pixel(video[i]);
            var quelle = $"e{i}";
            // yuva420p adds the alpha channel that colorchannelmixer scales. For example, 60 gives
            // aa=0.6.
            if (video[i].Deckkraft < 99.5)
            {
                s.Append($";[e{i}]format=yuva420p,colorchannelmixer=aa={Z(Math.Clamp(video[i].Deckkraft, 0, 100) / 100)}[t{i}]");
                quelle = $"t{i}";
            }
            s.Append($";[b{i - 1}][{quelle}]overlay={x}:{y}[b{i}]");
        }
        // Overlaying may leave alpha, so the output goes back to plain yuv420p.
        s.Append($";[b{video.Count - 1}]format=yuv420p,setsar=1[v]");
        return s.ToString();
    }

    /// <summary>Ausgabefilter einer Video-Ebene (auf ihre Pixelgröße zurechtgemacht): kamera-Ebenen und der Hand-Zweig per Quellrechteck zugeschnitten und eingepasst; spiel-Ebenen je Ausschnitt (mitte/links/rechts) per Zuschnitt auf Seitenverhältnis, dann lanczos skaliert; gespiegelte Ebenen per hflip.</summary>
    static string Zug(Shortebene e, int b, int h)
    {
        string z;
        if (e.Art == "kamera" || e.Ausschnitt == "hand")
        {
            var q = (e.Quelle ?? (e.Art == "kamera" ? KameraVorgabe : new Prozentrechteck())).Gebaendigt();
            // The crop uses fractions of the input size. Scaling with "increase" and then cropping
            // to b×h fills the layer exactly without bars, cutting off any overflow.
            z = $"crop=iw*{Z(q.B / 100)}:ih*{Z(q.H / 100)}:iw*{Z(q.X / 100)}:ih*{Z(q.Y / 100)}," +
                $"scale={b}:{h}:force_original_aspect_ratio=increase:flags=lanczos,crop={b}:{h}";
        }
        else
        {
            // Cropping to the layer's aspect before scaling avoids distortion.
            z = Zuschnitt(e.Ausschnitt, (double)b / h) + $",scale={b}:{h}:flags=lanczos";
        }
        if (e.Spiegeln)
            z += ",hflip";
        return z + ",setsar=1";
    }

    /// <summary>Bildmitten-Zuschnitt auf ein Seitenverhältnis: mitte sitzt mittig, links/rechts bündig am Rand (center/left/right).</summary>
    static string Zuschnitt(string ausschnitt, double verhaeltnis)
    {
        var v = Z(verhaeltnis);
        // Commas inside expressions are escaped because a bare comma separates filters. Example
        // for ratio 0.5625 on a 1920×1080 source: width 607.5, height 1080, and "mitte" starts at
        // x = 656.25.
        return $"crop=min(iw\\,ih*{v}):min(ih\\,iw/{v}):{ausschnitt switch { "links" => "0", "rechts" => "iw-min(iw\\,ih*" + v + ")", _ => $"(iw-min(iw\\,ih*{v}))/2" }}:(ih-min(ih\\,iw/{v}))/2";
    }

    /// <summary>Der tatsächlich genutzte Quellbereich einer Ebene in % des Vollbildes — der Ausschnitt auf das Seitenverhältnis der Ebene beschnitten; mitte bleibt mittig, links/rechts bündig am Rand.</summary>
    public static Prozentrechteck Quellbereich(Shortebene e, double seitenverhaeltnis = 16.0 / 9.0)
    {
        var (_, _, b, h) = Pixel(e);
        // This is the layer's aspect in pixels, measured after even rounding and clamping.
        var stabil = (double)b / h;
        var q = e.Art == "kamera" || e.Ausschnitt == "hand"
            ? (e.Quelle ?? (e.Art == "kamera" ? KameraVorgabe : new Prozentrechteck())).Gebaendigt()
            : new Prozentrechteck { X = 0, Y = 0, B = 100, H = 100 };
        // Example: a full-frame game layer of 1080×1280 has an aspect of 0.84375. The 16:9 source
        // at 1.778 is wider, so the width becomes 47.46 %, starting at 26.27 % for "mitte".
        var quelle = q.B / q.H * seitenverhaeltnis;     // Bildform des gewählten Ausschnitts in Bildpunkten
        var x = q.B;
        var y = q.H;
        if (quelle > stabil) x = q.B * stabil / quelle; // Ausschnitt zu breit → beschneiden, Mitte bleibt
        else y = q.H * quelle / stabil;

        // Camera layers, and "hand" for both kinds, are always centred horizontally.
        var x0 = e.Art != "kamera" && e.Ausschnitt == "links" ? q.X
            : e.Art != "kamera" && e.Ausschnitt == "rechts" ? q.X + q.B - x
            : q.X + (q.B - x) / 2;
        return new() { X = x0, Y = q.Y + (q.H - y) / 2, B = x, H = y };
    }

    /// <summary>
    /// The invariant culture keeps a decimal point in filter strings, even under a German locale.
    /// It writes up to five decimals and drops trailing zeros.
    /// </summary>
    static string Z(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
    #endregion
}
