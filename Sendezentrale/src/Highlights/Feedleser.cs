using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using OcrSprache = Windows.Globalization.Language;

namespace Sendezentrale.Highlights;

/// <summary>
/// Ein einzelnes erkanntes Wort mit seinem Bereich im Foto (Pixel).
/// </summary>
public sealed record Feedwort(string Text, double X, double Y, double Breite, double Hoehe)
{
    public double Mitte => X + Breite / 2.0;
    public double MitteY => Y + Hoehe / 2.0;
    public double Rechts => X + Breite;
}

/// <summary>
/// Eine Zeile des Feeds: die Wörter auf gleicher Höhe, von links nach rechts.
/// Aus der Zeile ergibt sich der ungefähre Eintrag.
/// </summary>
public sealed record Feedzeile(IReadOnlyList<Feedwort> Woerter)
{
    /// <summary>Der Eintrag in seiner ungefähren Leserichtung.</summary>
    public string Text => string.Join(" ", Woerter.Select(w => w.Text));

    public double Links => Woerter.Min(w => w.X);
    public double Rechts => Woerter.Max(w => w.Rechts);
    public double Oben => Woerter.Min(w => w.Y);
    public double Unten => Woerter.Max(w => w.Y + w.Hoehe);
    public double Hoehe => Unten - Oben;
}

/// <summary>
/// Liest Wörter mit ihren Koordinaten aus einem Foto — mit der Texterkennung
/// von Windows (Windows.Media.Ocr), ganz ohne weitere Software und offline.
/// Gelesen wird auf dem PC, in dem die App läuft.
/// </summary>
public static class Feedleser
{
    private static OcrEngine? _engine;
    private static bool _gesucht;

    private static OcrEngine? Engine
    {
        get
        {
            // The lookup runs only once. A missing engine is also cached, so Verfuegbar stays
            // false until the process restarts.
            if (_gesucht) return _engine;
            _gesucht = true;
            try
            {
                // The user's profile languages are tried first, then German, then English.
                _engine = OcrEngine.TryCreateFromUserProfileLanguages()
                          ?? OcrEngine.TryCreateFromLanguage(new OcrSprache("de-DE"))
                          ?? OcrEngine.TryCreateFromLanguage(new OcrSprache("en-US"));
            }
            catch (Exception)
            {
                // A failing creation counts the same as no recognizer available.
                _engine = null;
            }
            return _engine;
        }
    }

    /// <summary>True, sobald die Texterkennung von Windows einsatzbereit ist.</summary>
    public static bool Verfuegbar => Engine != null;

    /// <summary>Die Sprache der Erkennung (IETF-Sprachkennung), z. B. de-DE.</summary>
    public static string Sprache => Engine?.RecognizerLanguage.LanguageTag ?? string.Empty;

    /// <summary>
    /// Liest alle Wörter aus einem Foto. Die Koordinaten sind Pixel des Fotos.
    /// </summary>
    public static async Task<IReadOnlyList<Feedwort>> LesenAsync(string datei, CancellationToken abbruch = default)
        => (await LesenMitGroesseAsync(datei, abbruch)).Woerter;

    /// <summary>
    /// Wie <see cref="LesenAsync"/>, liefert aber zusätzlich die Pixel-Breite
    /// und -Höhe des Fotos, in dem die Wörter liegen.
    /// </summary>
    public static async Task<(IReadOnlyList<Feedwort> Woerter, double Breite, double Hoehe)> LesenMitGroesseAsync(
        string datei, CancellationToken abbruch = default)
    {
        var engine = Engine
            ?? throw new InvalidOperationException(Sprachen.Sprache.T(
                "Die Texterkennung von Windows steht nicht zur Verfügung."));

        // Cancellation is checked only here. Decoding and recognition that have started run to the
        // end.
        abbruch.ThrowIfCancellationRequested();
        using var lesen = File.OpenRead(datei);
        using var stream = lesen.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // The bitmap is converted to Bgra8 with premultiplied alpha before it is handed to the
        // recognizer.
        using var bild = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var ergebnis = await engine.RecognizeAsync(bild);

        var liste = new List<Feedwort>();
        foreach (var zeile in ergebnis.Lines)
            foreach (var wort in zeile.Words)
            {
                var rand = wort.BoundingRect;
                // Whitespace-only words are dropped, and the rest are stored trimmed.
                if (wort.Text.Trim().Length > 0)
                    liste.Add(new Feedwort(wort.Text.Trim(), rand.X, rand.Y, rand.Width, rand.Height));
            }
        // The size comes from the decoder in pixels, the same space as the word rectangles.
        return (liste, decoder.PixelWidth, decoder.PixelHeight);
    }

    /// <summary>
    /// Der größte Lücken-Abstand zwischen zwei Wörtern innerhalb eines
    /// Eintrags, in Zeichenbreiten. Abstände bis dahin halten einen Eintrag
    /// zusammen; größere Lücken trennen ihn.
    /// </summary>
    public const double HoechsterWortabstand = 12.0;

    /// <summary>
    /// Fügt Wörter, deren Mittelpunkte auf gleicher Höhe liegen (mit bis zu
    /// 60 % der Wort-Größe an Abweichung), zu Zeilen zusammen — von links
    /// nach rechts, Zeilen von oben nach unten.
    /// </summary>
    public static IReadOnlyList<Feedzeile> Zeilen(IReadOnlyList<Feedwort> woerter)
    {
        var zeilen = new List<List<Feedwort>>();
        // Sorting by vertical centre, then X, lets each word usually join the line just built.
        // Words with equal height arrive left to right.
        foreach (var w in woerter.OrderBy(w => w.MitteY).ThenBy(w => w.X))
        {
            // Every line is tested, but the last match wins, so the most recently started line at
            // that height gets the word.
            var passende = zeilen.LastOrDefault(z =>
            {
                var mittel = z.Average(x => x.MitteY);
                var hoehe = z.Average(x => x.Hoehe);
                // The tolerance is 60 % of the taller height. For a mean line height of 20 and a
                // word of 15, centres may differ by up to 12 px.
                return Math.Abs(w.MitteY - mittel) <= Math.Max(hoehe, w.Hoehe) * 0.6;
            });
            if (passende == null) zeilen.Add([w]);
            else passende.Add(w);
        }
        // Jede Zeile zusätzlich nach Wortabstand in Teilzeilen brechen.
        var liste = new List<Feedzeile>();
        foreach (var zeile in zeilen)
        {
            var links = zeile.OrderBy(w => w.X).ToList();
            // The average word height stands in for a character width, with a floor of 4 px. At
            // height 20, a gap over 240 px (20 × 12) starts a new entry.
            var zeichenbreite = Math.Max(4.0, links.Average(w => w.Hoehe));
            // A line is never empty, because each one starts with one word. Indexing [0] is
            // therefore valid.
            var gruppe = new List<Feedwort> { links[0] };
            for (var i = 1; i < links.Count; i++)
            {
                if (links[i].X - gruppe[^1].Rechts > zeichenbreite * HoechsterWortabstand)
                {
                    liste.Add(new Feedzeile(gruppe));
                    // The new group gets a word on the next line, so no Feedzeile is ever empty.
                    // Min and Max in Feedzeile would throw on an empty list.
                    gruppe = [];
                }
                gruppe.Add(links[i]);
            }
            liste.Add(new Feedzeile(gruppe));
        }
        return liste;
    }
}
