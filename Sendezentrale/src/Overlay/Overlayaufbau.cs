namespace Sendezentrale.Overlay;

/// <summary>
/// Bildausschnitt: was oben, unten, links und rechts abgeschnitten wird, in
/// Hundertstel der Bildmaße, dazu eine weiche Kante.
/// </summary>
public sealed class Ausschnitt
{
    /// <summary>
    /// Top trim in hundredths of the image height; Begrenzt limits it to 0–50, so opposite sides
    /// together can remove the whole image.
    /// </summary>
    public double Oben { get; set; }

    public double Unten { get; set; }

    public double Links { get; set; }

    public double Rechts { get; set; }

    /// <summary>
    /// Kante, in der der Ausschnitt weich ausläuft. Hundertstel der Bildmaße;
    /// 0 ergibt einen scharfen Schnitt.
    /// </summary>
    public double Kante { get; set; } = 3;

    /// <summary>Schneidet der Ausschnitt überhaupt etwas ab?</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Aktiv => Oben > 0 || Unten > 0 || Links > 0 || Rechts > 0;

    /// <summary>Die Maße begrenzt auf 0 bis 50, die Kante auf 0 bis 25, auf zwei Stellen gerundet.</summary>
    public Ausschnitt Begrenzt() => new()
    {
        Oben = Zahl(Oben, 0, 50), Unten = Zahl(Unten, 0, 50),
        Links = Zahl(Links, 0, 50), Rechts = Zahl(Rechts, 0, 50),
        Kante = Zahl(Kante, 0, 25),
    };

    /// <summary>
    /// Das begrenzte Maß als Kennung „oben,unten,links,rechts,kante".
    /// </summary>
    public string Kennung()
    {
        var cap = Begrenzt();
        // Invariant culture keeps the decimal point, so the comma stays a clean separator.
        // Example: 10, 10, 8.5, 8, 3 gives "10,10,8.5,8,3".
        return string.Join(',', new[] { cap.Oben, cap.Unten, cap.Links, cap.Rechts, cap.Kante }
            .Select(z => z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Das Maß aus einer Kennung „oben,unten,links,rechts,kante"; ohne genau fünf lesbare Zahlen <c>null</c>.</summary>
    public static Ausschnitt? AusKennung(string? kennung)
    {
        // A null or empty identifier splits into one part and is rejected by the count check.
        var teile = (kennung ?? string.Empty).Split(',');
        if (teile.Length != 5)
        {
            return null;
        }
        var werte = new double[5];
        for (var i = 0; i < 5; i++)
        {
            if (!double.TryParse(teile[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out werte[i]))
            {
                return null;
            }
        }
        // Parsed values go through the same limits as Begrenzt, so out-of-range identifiers are
        // clamped rather than rejected.
        return new Ausschnitt
        {
            Oben = werte[0], Unten = werte[1], Links = werte[2], Rechts = werte[3], Kante = werte[4],
        }.Begrenzt();
    }

    /// <summary>Eine Kopie des Ausschnitts.</summary>
    public Ausschnitt Kopie() => (Ausschnitt)MemberwiseClone();

    /// <summary>
    /// The standard crop: 10 top and bottom, 8 left and right, edge 3.
    /// </summary>
    public static Ausschnitt Vorgabe() => new()
    {
        Oben = 10,
        Unten = 10,
        Links = 8,
        Rechts = 8,
        Kante = 3,
    };

    /// <summary>
    /// Der großzügigere Ausschnitt für Bausteine, mit etwas weicherer Kante.
    /// </summary>
    public static Ausschnitt FuerBaustein() => new()
    {
        Oben = 16,
        Unten = 16,
        Links = 12,
        Rechts = 12,
        Kante = 4,
    };

    internal static double Zahl(double wert, double min, double max)
    {
        // NaN or infinity falls back to the lower bound instead of passing through Clamp.
        if (double.IsNaN(wert) || double.IsInfinity(wert))
        {
            return min;
        }
        // Example: Zahl(73.456, 0, 50) gives 50; Zahl(12.345, 0, 50) gives 12.35 or 12.34
        // depending on binary representation and the default rounding to even.
        return Math.Round(Math.Clamp(wert, min, max), 2);
    }
}

/// <summary>
/// Die Arten einer Ebene: <c>rahmen</c> ist die Vorlage selbst (eine Bilddatei),
/// <c>bild</c> ein Bildbaustein, <c>text</c> eine Beschriftung, <c>form</c> eine
/// gezeichnete Form.
/// </summary>
public static class Ebenenarten
{
    /// <summary>
    /// These identifiers are stored as the Art value; matching ignores case and surrounding spaces.
    /// </summary>
    public const string Rahmen = "rahmen";
    public const string Bild = "bild";
    public const string Text = "text";
    public const string Form = "form";

    /// <summary>Die Arten der Reihe nach und ihr Name.</summary>
    public static readonly (string Kennung, string Beschriftung)[] Alle =
    [
        (Rahmen, "Rahmen"),
        (Bild, "Bild"),
        (Text, "Text"),
        (Form, "Form"),
    ];

    /// <summary>Die Beschriftung zu einer Art; unbekannt ⇒ die Kennung selbst.</summary>
    public static string Beschriftung(string? kennung) => Alle.FirstOrDefault(a =>
        a.Kennung.Equals((kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Beschriftung
        ?? kennung ?? string.Empty;

    /// <summary>Ist diese Art bekannt?</summary>
    public static bool Bekannt(string? kennung) => Alle.Any(a =>
        a.Kennung.Equals((kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Die Formen einer <c>form</c>-Ebene — Rechteck, Linie, Kreis, Verlauf — mit
/// ihrer Anzeige. Eine unbekannte Form wird zum Rechteck (<see cref="Sicher"/>).
/// </summary>
public static class Formen
{
    public const string Rechteck = "rechteck";
    public const string Linie = "linie";
    public const string Kreis = "kreis";
    public const string Verlauf = "verlauf";

    /// <summary>
    /// Order defines the display order; Sicher accepts only these identifiers.
    /// </summary>
    public static readonly (string Kennung, string Beschriftung)[] Alle =
    [
        (Rechteck, "Rechteck"),
        (Linie, "Linie"),
        (Kreis, "Kreis"),
        (Verlauf, "Verlauf (Akzent → durchsichtig)"),
    ];

    /// <summary>Die bekannte Form in Kleinschreibung — unbekannt/leer ⇒ <see cref="Rechteck"/>.</summary>
    public static string Sicher(string? kennung) => Alle.Any(a =>
        a.Kennung.Equals((kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        ? kennung!.Trim().ToLowerInvariant() : Rechteck;
}

/// <summary>
/// Eine Ebene im Aufbau eines Overlays: <b>Kennung</b>, <b>Art</b>
/// (Rahmen/Bild/Text/Form), <b>Lage</b> (leer ⇒ voller Rahmen), <b>Größe</b>,
/// <b>Drehung</b>, <b>Deckkraft</b>, Spiegelung und die Zustände, in denen sie
/// sichtbar ist, dazu je Art, was sie braucht.
/// </summary>
public sealed class Ebene
{
    /// <summary>Die stabile Kennung der Ebene.</summary>
    public string Kennung { get; set; } = string.Empty;

    /// <summary>Die Art der Ebene — siehe <see cref="Ebenenarten"/>.</summary>
    public string Art { get; set; } = Ebenenarten.Rahmen;

    /// <summary>Der Name der Ebene für die Liste; leer ⇒ abgeleitet (<see cref="Anzeigename"/>).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Ist die Ebene eingeschaltet?</summary>
    public bool An { get; set; } = true;

    /// <summary>Die Bilddatei (<c>rahmen</c>/<c>bild</c>).</summary>
    public string Datei { get; set; } = string.Empty;

    /// <summary>Der Beschriftungstext (<c>text</c>).</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Die Form (<c>form</c>) — eine von <see cref="Formen"/>.</summary>
    public string Form { get; set; } = Formen.Rechteck;

    /// <summary>
    /// Die Lage im Bild; leer ⇒ voller Rahmen.
    /// </summary>
    public Lage? Lage { get; set; }

    /// <summary>Die Breite in Hundertstel der Bildbreite (0 bis 100).</summary>
    public double Breite { get; set; }

    /// <summary>Die Höhe in Hundertstel der Bildhöhe (0 bis 100).</summary>
    public double Hoehe { get; set; }

    /// <summary>Die Drehung in Grad (0 bis unter 360).</summary>
    public double Drehung { get; set; }

    /// <summary><c>true</c> ⇒ waagerecht gespiegelt.</summary>
    public bool Spiegeln { get; set; }

    /// <summary><c>true</c> ⇒ senkrecht gespiegelt.</summary>
    public bool SpiegelnSenkrecht { get; set; }
    /// <summary>Deckkraft der Ebene, <c>0.05</c> bis <c>1.00</c>.</summary>
    public double Deckkraft { get; set; } = 1.0;

    /// <summary>Die Farbe der Ebene.</summary>
    public string Farbe { get; set; } = string.Empty;

    /// <summary>Die Schriftgröße einer Text-Ebene; 0 ⇒ Vorgabe, sonst 10 bis 200.</summary>
    public int Schriftgroesse { get; set; }

    /// <summary>Der Bildausschnitt der Ebene.</summary>
    public Ausschnitt? Ausschnitt { get; set; }

    /// <summary>Tönung, 0 bis 100.</summary>
    public int Toenung { get; set; }

    /// <summary>Weißweg, 0 bis 100.</summary>
    public int Weissweg { get; set; }

    /// <summary>Liegt die Ebene vorne?</summary>
    public bool Vorne { get; set; }

    /// <summary>Ist die Ebene gegen Bearbeiten gesperrt?</summary>
    public bool Gesperrt { get; set; }

    /// <summary>
    /// Die Zustände der Ebene — die Kennungen der Overlaymodi mit Komma
    /// getrennt (Vorgabe alle).
    /// </summary>
    public string Modi { get; set; } = "start,intro,live,pause,ende";

    /// <summary>Die bekannten Zustände aus <see cref="Modi"/>, ohne Doppelte.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Zustaende() =>
        (Modi ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).Distinct().Where(Overlaymodi.Bekannt).ToList();

    /// <summary>Sichtbar in diesem Zustand?</summary>
    public bool SichtbarIn(string modus) => Zustaende().Contains((modus ?? string.Empty).Trim().ToLowerInvariant());

    /// <summary>
    /// Ein Rahmen ohne Lage und ohne eigene Breite — er füllt das ganze Bild.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Vollflaechig => IstRahmen && Lage is null && Breite <= 0;

    /// <summary>Eine Rahmen-Ebene.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IstRahmen => string.Equals(Art, Ebenenarten.Rahmen, StringComparison.OrdinalIgnoreCase);

    /// <summary>Eine Bild-Ebene.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IstBild => string.Equals(Art, Ebenenarten.Bild, StringComparison.OrdinalIgnoreCase);

    /// <summary>Eine Text-Ebene.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IstText => string.Equals(Art, Ebenenarten.Text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Eine Form-Ebene.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IstForm => string.Equals(Art, Ebenenarten.Form, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Braucht die Ebene eine Bilddatei (<c>rahmen</c>/<c>bild</c>)?
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool BrauchtDatei => IstRahmen || IstBild;

    /// <summary>
    /// Taugt die Ebene: in mindestens einem Zustand sichtbar und zeichenbar.
    /// </summary>
    public bool Taugt() => Zustaende().Count > 0 && Zeichenbar();

    /// <summary>
    /// Lässt sich die Ebene zeichnen: eingeschaltet, bekannte Art, und je nach Art
    /// mit Datei oder Text.
    /// </summary>
    public bool Zeichenbar()
    {
        // A layer that is switched off or has an unknown kind is never drawn, regardless of its
        // contents.
        if (!An || !Ebenenarten.Bekannt(Art))
        {
            return false;
        }
        if (BrauchtDatei)
        {
            return Dateiname().Length > 0;
        }
        // Shapes need neither file nor text; text layers need non-blank text.
        return !IstText || Text.Trim().Length > 0;
    }

    /// <summary>Der Dateiname der Bilddatei ohne Pfad.</summary>
    public string Dateiname() => System.IO.Path.GetFileName((Datei ?? string.Empty).Trim());

    /// <summary>
    /// Der Titel der Ebene in der Liste (<see cref="Anzeigename"/>).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Titel => Anzeigename();

    /// <summary>Die Art als übersetzter Name (<see cref="Ebenenarten.Beschriftung"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Artname => Sprachen.Sprache.T(Ebenenarten.Beschriftung(Art));

    /// <summary>
    /// Der angezeigte Name: der eigene Name, sonst der Dateiname ohne Endung, sonst
    /// der (gekürzte) Text, sonst die Form, sonst die Art.
    /// </summary>
    public string Anzeigename()
    {
        if (Name.Trim().Length > 0)
        {
            return Name.Trim();
        }
        if (BrauchtDatei && Dateiname().Length > 0)
        {
            return System.IO.Path.GetFileNameWithoutExtension(Dateiname());
        }
        if (IstText && Text.Trim().Length > 0)
        {
            // Text longer than 24 characters is cut to 24 plus an ellipsis.
            return Text.Trim().Length <= 24 ? Text.Trim() : Text.Trim()[..24] + "…";
        }
        if (IstForm)
        {
            // An unknown shape is shown as a rectangle, matching Sicher.
            return Formen.Alle.FirstOrDefault(f => f.Kennung == Formen.Sicher(Form)).Beschriftung ?? "Form";
        }
        return Ebenenarten.Beschriftung(Art);
    }

    /// <summary>
    /// Eine Kopie der Ebene mit allen Werten.
    /// </summary>
    public Ebene Kopie() => new()
    {
        Kennung = Kennung, Art = Art, Name = Name, An = An,
        Datei = Datei, Text = Text, Form = Form,
        Lage = Lage?.Kopie(), Breite = Breite, Hoehe = Hoehe, Drehung = Drehung,
        Deckkraft = Deckkraft, Spiegeln = Spiegeln, SpiegelnSenkrecht = SpiegelnSenkrecht, Farbe = Farbe,
        Schriftgroesse = Schriftgroesse, Ausschnitt = Ausschnitt?.Kopie(),
        Toenung = Toenung, Weissweg = Weissweg, Modi = Modi, Vorne = Vorne, Gesperrt = Gesperrt,
    };

    /// <summary>
    /// Eine Rahmen-Ebene über das ganze Bild mit dieser Datei, sichtbar in allen Zuständen.
    /// </summary>
    public static Ebene Vollrahmen(string datei, Ausschnitt? ausschnitt = null) => new()
    {
        Art = Ebenenarten.Rahmen,
        Datei = System.IO.Path.GetFileName((datei ?? string.Empty).Trim()),
        Ausschnitt = ausschnitt,
        Modi = "start,intro,live,pause,ende",
    };

    /// <summary>
    /// Zieht alle Werte in ihre gültigen Bereiche; eine unbekannte Art wird zum Bild.
    /// </summary>
    public void Begrenzen()
    {
        Breite = Ausschnitt.Zahl(Breite, 0, 100);
        Hoehe = Ausschnitt.Zahl(Hoehe, 0, 100);
        // Rotation wraps into 0 to below 360, negative values included: −90 becomes 270, 725
        // becomes 5. Rounded to one decimal.
        Drehung = double.IsNaN(Drehung) || double.IsInfinity(Drehung)
            ? 0 : Math.Round(((Drehung % 360) + 360) % 360, 1);
        // Opacity never drops below 0.05, so a layer cannot become fully invisible through this
        // value; NaN or infinity resets it to fully opaque.
        Deckkraft = double.IsNaN(Deckkraft) || double.IsInfinity(Deckkraft)
            ? 1 : Math.Round(Math.Clamp(Deckkraft, 0.05, 1), 2);
        Toenung = Math.Clamp(Toenung, 0, 100);
        Weissweg = Math.Clamp(Weissweg, 0, 100);
        // Zero or negative keeps "use default" (0); other values are clamped, so 5 becomes 10.
        Schriftgroesse = Schriftgroesse <= 0 ? 0 : Math.Clamp(Schriftgroesse, 10, 200);
        Ausschnitt = Ausschnitt?.Begrenzt();
        // An unknown kind becomes an image layer, not a frame, so it never counts as full-surface.
        if (!Ebenenarten.Bekannt(Art))
        {
            Art = Ebenenarten.Bild;
        }
        // Normalises the shape to a known lower-case identifier for every kind, not only for shape
        // layers.
        Form = Formen.Sicher(Form);
    }
}

/// <summary>
/// Ein Bausteinrahmen: Bilddatei, Überstand, Deckkraft (0,05 bis 1,00),
/// Ausschnitt sowie Tönung und Weißweg (je 0 bis 100).
/// </summary>
public sealed class Bausteinrahmen
{
    /// <summary>Die Bilddatei des Rahmens.</summary>
    public string Datei { get; set; } = string.Empty;

    /// <summary>
    /// Der Überstand des Rahmens, 0 bis 60.
    /// </summary>
    public double Ueberstand { get; set; }

    /// <summary>Deckkraft, 0,05 bis 1,00.</summary>
    public double Deckkraft { get; set; } = 1.0;

    /// <summary>Der Bildausschnitt des Rahmens.</summary>
    public Ausschnitt? Ausschnitt { get; set; }

    /// <summary>Tönung, 0 bis 100.</summary>
    public int Toenung { get; set; }

    /// <summary>Weißweg, 0 bis 100.</summary>
    public int Weissweg { get; set; }

    /// <summary>
    /// Der Dateiname der Bilddatei ohne Pfad.
    /// </summary>
    public string Dateiname() => System.IO.Path.GetFileName((Datei ?? string.Empty).Trim());

    /// <summary>
    /// Taugt der Rahmen: er hat eine Datei.
    /// </summary>
    public bool Taugt() => Dateiname().Length > 0;

    /// <summary>
    /// Eine Kopie des Rahmens mit allen Werten.
    /// </summary>
    public Bausteinrahmen Kopie() => new()
    {
        Datei = Datei, Ueberstand = Ueberstand, Deckkraft = Deckkraft,
        Ausschnitt = Ausschnitt?.Kopie(),
        Toenung = Toenung, Weissweg = Weissweg,
    };

    /// <summary>Zieht alle Werte in ihre gültigen Bereiche.</summary>
    public void Begrenzen()
    {
        // Overhang shares the NaN handling and two-decimal rounding of the crop values, with its
        // own upper bound of 60.
        Ueberstand = Ausschnitt.Zahl(Ueberstand, 0, 60);
        // Same opacity rule as for layers: 0.05 to 1, invalid numbers become 1.
        Deckkraft = double.IsNaN(Deckkraft) || double.IsInfinity(Deckkraft)
            ? 1 : Math.Round(Math.Clamp(Deckkraft, 0.05, 1), 2);
        Toenung = Math.Clamp(Toenung, 0, 100);
        Weissweg = Math.Clamp(Weissweg, 0, 100);
        Ausschnitt = Ausschnitt?.Begrenzt();
    }
}
