using System;

namespace Sendezentrale.Overlay;

/// <summary>
/// Wohin eine Kachel auf der Bühne soll: eine der neun Ecken als Wort,
/// etwa „oben-links“, „mitte“ oder „unten-rechts“, oder ohne Ecke ein
/// Versatz in Prozent der Breite und Höhe.
/// </summary>
public sealed class Lage
{
    private string _anker = string.Empty;

    public string Anker
    {
        get => _anker;
        // Both spellings of the side middles map to the Anker9 form, so "links-mitte" matches the
        // list. Only trimming is done here; case is kept, which is why AusEcke lowercases first.
        set => _anker = (value ?? string.Empty).Trim() switch
        {
            "links-mitte" => "mitte-links",
            "rechts-mitte" => "mitte-rechts",
            var a => a,
        };
    }

    /// <summary>Prozent der Breite — wirkt nur ohne Ecke.</summary>
    public double X { get; set; }

    /// <summary>Prozent der Höhe — wirkt nur ohne Ecke.</summary>
    public double Y { get; set; }

    /// <summary>Die Lagen auf der Leinwand: drei mal drei.</summary>
    public static readonly string[] Anker9 =
        ["oben-links", "oben-mitte", "oben-rechts",
         "mitte-links", "mitte", "mitte-rechts",
         "unten-links", "unten-mitte", "unten-rechts"];

    /// <summary>Der Wert losgelöst vom Vorgänger geben.</summary>
    public Lage Kopie() => new() { Anker = Anker, X = X, Y = Y };

    /// <summary>
    /// Die Ecke als Lage: leer oder ein unbekanntes Wort wird „unten-rechts“.
    /// </summary>
    public static Lage AusEcke(string ecke)
    {
        var e = (ecke ?? string.Empty).Trim().ToLowerInvariant();
        if (e.Length == 0) e = "unten-rechts";
        e = new Lage { Anker = e }.Anker;
        return new Lage { Anker = Anker9.Contains(e) ? e : "unten-rechts" };
    }

    /// <summary>
    /// Der Versatz unter der Ecke, in Prozenten: die Ecke liegt einen
    /// Randabstand vom Rand, die Mitte in der Mitte.
    /// </summary>
    public (double X, double Y) AlsProzent(double rand = 3.0)
    {
        // An empty anchor means a free position, and only then do X and Y count.
        if (Anker.Length == 0) return (X, Y);
        // With rand 3, "oben-links" gives (3, 3), "unten-mitte" gives (50, 97) and "mitte-rechts"
        // gives (97, 50).
        double x = Anker.EndsWith("links", StringComparison.Ordinal) ? rand : Anker.EndsWith("rechts", StringComparison.Ordinal) ? 100 - rand : 50;
        double y = Anker.StartsWith("oben", StringComparison.Ordinal) ? rand : Anker.StartsWith("unten", StringComparison.Ordinal) ? 100 - rand : 50;
        if (Anker == "mitte") { x = 50; y = 50; }
        return (x, y);
    }

    /// <summary>
    /// Der Versatz für die Kante einer Kachel: 0, die ganze Größe oder die
    /// Hälfte, je nachdem, in welchem Drittel der Bühne die Prozentangabe liegt.
    /// </summary>
    public static double Versatz(double prozent, double groesse)
    {
        // The stage is read in thirds: up to 33 aligns the left or top edge, from 67 the right or
        // bottom edge, and in between the tile's centre.
        if (prozent <= 33) return 0;
        if (prozent >= 67) return groesse;
        return groesse / 2.0;
    }

    /// <summary>
    /// Die Prozentangabe zu einer Kachelkante, die über den Versatz wieder
    /// auf dieselbe Kante führt.
    /// </summary>
    public static double AusKante(double kante, double groesse, double buehne)
    {
        // A stage of zero or less would divide by zero, so the centre is returned.
        if (buehne <= 0) return 50;
        // Each edge alignment is tried in turn, and the first one whose percentage falls into its
        // own third wins. Example: kante 100, groesse 200, buehne 1000 gives p = 10 with c = 0,
        // and Versatz(10, 200) = 0, so 10 is returned.
        foreach (var c in new[] { 0, groesse, groesse / 2.0 })
        {
            var p = (kante + c) / buehne * 100.0;
            if (Math.Abs(Versatz(p, groesse) - c) < 0.0001) return p;  // selbes Maß, gleich gelesen
        }
        // No alignment matched its own third, so the centre-aligned percentage is used.
        return (kante + groesse / 2.0) / buehne * 100.0;  // irgendwo zwischen den dreien
    }

    /// <summary>
    /// Eine gezogene Stelle, die nah genug an einer Ecke liegt, rastet in die
    /// Ecke ein; sonst bleibt sie als Prozentangabe stehen.
    /// </summary>
    public static Lage AusZug(double x, double y, double naehe = 7.0, double rand = 3.0)
    {
        // NaN or infinite drag positions are treated as the centre, since Clamp would keep NaN.
        if (double.IsNaN(x) || double.IsInfinity(x)) x = 50;
        if (double.IsNaN(y) || double.IsInfinity(y)) y = 50;
        x = Math.Clamp(x, 0.0, 100.0);
        y = Math.Clamp(y, 0.0, 100.0);
        // Corners are at least 47 points apart with the defaults, so with naehe 7 at most one can
        // match. A larger naehe lets list order decide. Example: (95, 96) snaps to "unten-rechts"
        // at (97, 97).
        foreach (var ecke in Anker9)
        {
            var e = new Lage { Anker = ecke }.AlsProzent(rand);
            if (Math.Abs(e.X - x) <= naehe && Math.Abs(e.Y - y) <= naehe)
                return new Lage { Anker = ecke };
        }
        // Free positions are rounded to two decimals.
        return new Lage { X = Math.Round(x, 2), Y = Math.Round(y, 2) };
    }
}
