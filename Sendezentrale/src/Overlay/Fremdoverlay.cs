using System.Text.Json.Serialization;

namespace Sendezentrale.Overlay;

/// <summary>
/// Ein Fremdoverlay: eine fremde Webseite, die ins eigene Overlay eingebettet wird,
/// auf Wunsch mit Ausschnitt, Lage und Größe.
/// </summary>
public sealed class Fremdoverlay
{
    /// <summary>Kurze Kennung, mit der das Designelement auf den Fremdoverlay verweist.</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>Anzeigename.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Die Adresse der eingebetteten Seite.</summary>
    public string Adresse { get; set; } = string.Empty;

    public string Dashstand { get; set; } = string.Empty;

    /// <summary>Ob der Fremdoverlay eingeschaltet ist.</summary>
    public bool An { get; set; } = true;

    /// <summary>Die Modi, in denen er zu sehen ist, durch Kommas getrennt.</summary>
    public string Modi { get; set; } = Overlaymodi.Live;

    /// <summary>Ob Ausschnitt und Lage frei gewählt sind; sonst füllt er die ganze Fläche.</summary>
    public bool Frei { get; set; }

    /// <summary>Linke Kante in Prozent des Bildes.</summary>
    public double X { get; set; }

    /// <summary>Obere Kante in Prozent des Bildes.</summary>
    public double Y { get; set; }

    /// <summary>Breite in Prozent des Bildes.</summary>
    public double Breite { get; set; } = 100;

    /// <summary>Höhe in Prozent des Bildes.</summary>
    public double Hoehe { get; set; } = 100;

    /// <summary>Linke Kante des Ausschnitts in Prozent der Seite.</summary>
    public double AusschnittX { get; set; }

    /// <summary>Obere Kante des Ausschnitts in Prozent der Seite.</summary>
    public double AusschnittY { get; set; }

    /// <summary>Breite des Ausschnitts in Prozent der Seite.</summary>
    public double AusschnittBreite { get; set; } = 100;

    /// <summary>Höhe des Ausschnitts in Prozent der Seite.</summary>
    public double AusschnittHoehe { get; set; } = 100;

    /// <summary>
    /// Die Vergrößerung des Ausschnitts in Prozent (10 bis 400); setzt <see cref="Breite"/> und <see cref="Hoehe"/>.
    /// </summary>
    [JsonIgnore]
    public double Groesse
    {
        // Zoom is width relative to the cut. Breite 50 with AusschnittBreite 25 gives 200. Max(1)
        // keeps a zero cut from dividing by zero.
        get => Math.Round(Breite / Math.Max(1, AusschnittBreite) * 100);
        set
        {
            // A non-finite value counts as 100%, and the result is kept between 10% and 400%.
            // Example: 150 with a cut of 40 gives Breite 60. Because of the 100% cap a large zoom
            // can distort the aspect ratio.
            var wert = Math.Clamp(double.IsFinite(value) ? value : 100, 10, 400) / 100;
            Breite = Math.Round(Math.Clamp(AusschnittBreite * wert, 1, 100), 2);
            Hoehe = Math.Round(Math.Clamp(AusschnittHoehe * wert, 1, 100), 2);
        }
    }

    /// <summary>Stellt den Fremdoverlay auf die ganze Fläche ohne Ausschnitt zurück.</summary>
    public void GanzeFlaeche()
    {
        Frei = false;
        var lage = 100d;
        var hoehe = 100d;
        X = 0;
        Y = 0;
        Breite = lage;
        Hoehe = hoehe;
        hoehe = 100d;
        lage = 100d;
        AusschnittX = 0;
        AusschnittY = 0;
        AusschnittBreite = hoehe;
        AusschnittHoehe = lage;
    }

    /// <summary>Setzt den Ausschnitt und behält dabei die Vergrößerung bei.</summary>
    public void AusschnittSetzen(double x, double y, double breite, double hoehe)
    {
        // Read before the cut changes, so the same zoom is applied to the new cut.
        var groesse = Groesse;
        AusschnittBreite = Math.Round(Math.Clamp(breite, 1, 100), 2);
        AusschnittHoehe = Math.Round(Math.Clamp(hoehe, 1, 100), 2);
        // Keeps the cut inside the page: a width of 30 allows X at most 70.
        AusschnittX = Math.Round(Math.Clamp(x, 0, 100 - AusschnittBreite), 2);
        AusschnittY = Math.Round(Math.Clamp(y, 0, 100 - AusschnittHoehe), 2);
        Groesse = groesse;
        Begrenzen();
    }

    /// <summary>Hält alle Werte im gültigen Bereich; ungültige Zahlen werden ersetzt.</summary>
    public void Begrenzen()
    {
        static double Sauber(double v, double sonst) =>
            double.IsFinite(v) ? v : sonst;

        // Sizes are clamped before positions, because each position's upper bound is 100 minus its
        // size.
        AusschnittBreite = Math.Clamp(Sauber(AusschnittBreite, 100), 1, 100);
        AusschnittHoehe = Math.Clamp(Sauber(AusschnittHoehe, 100), 1, 100);
        AusschnittX = Math.Clamp(Sauber(AusschnittX, 0), 0, 100 - AusschnittBreite);
        AusschnittY = Math.Clamp(Sauber(AusschnittY, 0), 0, 100 - AusschnittHoehe);
        Breite = Math.Clamp(Sauber(Breite, 100), 1, 100);
        Hoehe = Math.Clamp(Sauber(Hoehe, 100), 1, 100);
        X = Math.Clamp(Sauber(X, 0), 0, 100 - Breite);
        Y = Math.Clamp(Sauber(Y, 0), 0, 100 - Hoehe);
    }

    /// <summary>Der Rahmen im Bild in Prozent (<c>x, y, breite, höhe</c>).
    /// <br/>Ohne freie Lage die ganze Fläche.</summary>
    public (double X, double Y, double Breite, double Hoehe) Rahmen()
    {
        // Without free placement the stored frame values are ignored.
        if (!Frei)
        {
            return (0, 0, 100, 100);
        }

        // Begrenzt wird eine Kopie, damit die gespeicherten Werte unberührt bleiben.
        var kopie = Kopie();
        kopie.Begrenzen();
        return (kopie.X, kopie.Y, kopie.Breite, kopie.Hoehe);
    }

    /// <summary>Die bekannten Modi aus <see cref="Modi"/>, klein geschrieben und ohne Doppelte.</summary>
    public IReadOnlyList<string> Zustaende()
        => (Modi ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).Where(Overlaymodi.Bekannt).Distinct().ToList();

    /// <summary>Ob der Fremdoverlay im Modus zu sehen ist.</summary>
    public bool SichtbarIn(string modus) => Zustaende().Contains((modus ?? string.Empty).Trim().ToLowerInvariant());

    /// <summary>Ob die Adresse eine absolute http- oder https-Adresse ohne Leer- und Sonderzeichen ist.</summary>
    public static bool AdresseTaugt(string adresse)
    {
        var text = (adresse ?? string.Empty).Trim();
        // Empty input and input longer than 2000 characters are refused before parsing.
        if (text.Length == 0 || text.Length > 2000)
        {
            return false;
        }

        // Quotes, angle brackets and whitespace are refused even where a URI parser would accept
        // them.
        if (text.IndexOfAny(['"', '\'', '<', '>', ' ', '\n', '\r', '\t']) >= 0)
        {
            return false;
        }

        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>Ob der Fremdoverlay eingeschaltet ist, eine taugliche Adresse und mindestens einen Modus hat.</summary>
    public bool Taugt() => An && AdresseTaugt(Adresse) && Zustaende().Count > 0;

    /// <summary>Eine flache Kopie.</summary>
    public Fremdoverlay Kopie() => (Fremdoverlay)MemberwiseClone();
}
