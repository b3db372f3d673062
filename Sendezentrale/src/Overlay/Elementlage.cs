using System.Globalization;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Elementlage – Position und Größe eines Designelements.
///
/// Ein Element besitzt <see cref="Designelement.Lage"/>. Fehlt sie, gilt die
/// <b>Vorgabe seines Typs</b>.
/// </summary>
public static class Elementlage
{
    /// <summary>Höhe der Titelleiste in Prozent der Bildhöhe (76 von 1080 Pixel).</summary>
    public const double TitelleisteHoehe = 76.0 / 1080 * 100;

    /// <summary>Höhe des Laufbands in Prozent der Bildhöhe (44 von 1080 Pixel).</summary>
    public const double LaufbandHoehe = 44.0 / 1080 * 100;

    /// <summary>CSS der Position: der Versatz richtet den Ankerpunkt nach der Lage im Bild aus.</summary>
    public static string Stellung(Lage lage, double rand = 3)
    {
        // Offsets of the same `rand` are used for every anchor, so corners keep an equal margin
        // from both edges.
        var (x, y) = lage.AlsProzent(rand);
        // Shifts the element so its matching edge sits on the point. For example, x=10 keeps the
        // left edge at 10%, x=50 centres it, and x=97 puts the right edge at 97%.
        string Versatz(double wert) => wert <= 33 ? "0" : wert >= 67 ? "-100%" : "-50%";
        return $"left:{Zahl(x)}%;top:{Zahl(y)}%;right:auto;bottom:auto;transform:translate({Versatz(x)},{Versatz(y)});";
    }

    /// <summary>
    /// Invariant culture always writes a dot, which CSS requires. "0.##" keeps at most two
    /// decimals, so 7.037 becomes "7.04".
    /// </summary>
    private static string Zahl(double wert) => wert.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Die Lage des Elements – seine eigene, und sonst die Vorgabe seines Typs.</summary>
    public static Lage Von(Overlaydesign d, string typ, string? name = null)
        => Element(d, typ, name)?.Lage ?? Vorgabe(d, typ, name);

    /// <summary>Stellt ein Element neu; die Startkarte nimmt ihren Countdown mit.</summary>
    public static void Setzen(Overlaydesign d, string typ, string name, Lage lage)
    {
        var el = Element(d, typ, name);
        // With no matching element nothing is stored, but a start card still moves the countdown
        // below.
        if (el is not null)
        {
            el.Lage = lage.Kopie();
        }

        // Der Countdown steht mit dem Text der Startkarte an derselben Stelle.
        if (typ == "text" && name == "Startkarte")
        {
            // Takes the first countdown of any name.
            var countdown = Element(d, "countdown");
            if (countdown is not null)
            {
                countdown.Lage = lage.Kopie();
            }
        }
    }

    /// <summary>Das erste Element des Typs (und, wenn angegeben, des Namens).</summary>
    public static Designelement? Element(Overlaydesign d, string typ, string? name = null)
        => d.Elemente.FirstOrDefault(e => string.Equals(e.Typ, typ, StringComparison.OrdinalIgnoreCase)
                && (name is null || string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Die Vorgabe eines Typs.</summary>
    public static Lage Vorgabe(Overlaydesign d, string typ, string? name = null) => typ.ToLowerInvariant() switch
    {
        "logo" => new Lage { Anker = "oben-rechts" },
        "sozial" => Lage.AusEcke(d.SozialVorgabe()),
        "kamera" => new Lage { X = 4, Y = 74 },
        "paneel" => new Lage { Anker = "oben-rechts" },
        "chat" => new Lage { Anker = "unten-rechts" },
        "werbung" => new Lage { Anker = "unten-links" },
        "countdown" => new Lage { Anker = "unten-rechts" },
        "likeabo" => new Lage { Anker = "unten-mitte" },
        "mitdabei" => new Lage { Anker = "oben-links" },
        "streckeninfo" => new Lage { Anker = "unten-links" },
        "laufband" => new Lage { X = 0, Y = 100 },
        "titelleiste" => TitelleisteVorgabe(d),
        "text" when name is  "Pausentext" or "Abschiedstext" => new Lage { Anker = "mitte" },
        "text" => new Lage { Anker = "unten-rechts" },
        _ => new Lage { Anker = "mitte" },
    };

    /// <summary>Breite und Höhe des Laufbands in Prozent; ohne eigene Maße volle Breite und Standardhöhe.</summary>
    public static (double Breite, double Hoehe) Laufbandmass(Designelement? el)
        => (el is { Breite: > 0 } ? el.Breite : 100, el is { Hoehe: > 0 } ? el.Hoehe : LaufbandHoehe);

    /// <summary>Die Lage des Laufbands: seine eigene, sonst unten links – über einer unten stehenden Titelleiste.</summary>
    public static Lage LaufbandLage(Designelement? el, bool titelleisteUnten, double? leistenhoehe = null)
    {
        var lage = el?.Lage?.Kopie() ?? new Lage
        {
            X = 0,
            Y = titelleisteUnten ? 100 - (leistenhoehe ?? TitelleisteHoehe) : 100,
        };
        return lage;
    }

    /// <summary>Ob die eingeschaltete Titelleiste (in der Szene) am unteren Bildrand steht.</summary>
    public static bool TitelleisteUnten(Overlaydesign d, string? szene)
    {
        // Without a scene the first switched-on bar counts; with a scene it must also be listed in
        // that scene.
        var el = string.IsNullOrEmpty(szene)
            ? d.Elemente.FirstOrDefault(e => e is { An: true } && e.Typ == "titelleiste")
            : d.Elemente.FirstOrDefault(e => e.Typ == "titelleiste" && e.An && e.Szenen.Contains(szene, StringComparer.OrdinalIgnoreCase));
        if (el is null)
        {
            return false;
        }

        // A computed rectangle for the scene takes precedence over the bar's own position and the
        // design setting.
        if (!string.IsNullOrEmpty(szene) && Layoutrechner.RechteckVon(d, el, szene) is { } r)
        {
            // A bottom edge within half a percent of the frame still counts as bottom, allowing
            // for rounding.
            return r.Y + r.Hoehe >= 99.5;
        }

        if (TitelleisteEigeneLage(el) is { } eigene)
        {
            // Margin 0, so only the bare anchor point decides.
            return eigene.AlsProzent(0).Y >= 99.5;
        }

        // Ohne Rechteck und eigene Lage entscheidet die Einstellung des Designs.
        return !string.Equals(d.TitelleistePosition, "oben", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Eine Lage unten links, 20 Pixel vom linken Rand und über der Titelleiste.</summary>
    public static Lage UntenLinksWieImStream(Overlaydesign d)
        => new()
        {
            X = Math.Round(20d / 1200 * 100, 3),
            Y = Math.Round(100 - (string.Equals(d.TitelleistePosition, "oben", StringComparison.OrdinalIgnoreCase) ? 32d : 110) / 1080 * 100, 3),
        };

    /// <summary>Die eigene Lage der Titelleiste; eine mittige Lage ohne eigene Breite zählt nicht.</summary>
    public static Lage? TitelleisteEigeneLage(Designelement? el)
    {
        if (el?.Lage is not { } lage)
        {
            return null;
        }

        // A centred bar without its own width is treated like the default, so the design setting
        // decides its place.
        return el.Breite <= 0 && (lage.Anker.Equals("oben-mitte", StringComparison.OrdinalIgnoreCase) || lage.Anker.Equals("unten-mitte", StringComparison.OrdinalIgnoreCase))
            ? null
            : lage;
    }

    /// <summary>
    /// Any setting other than "oben", including an empty one, puts the bar at the bottom.
    /// </summary>
    public static Lage TitelleisteVorgabe(Overlaydesign d)
        => new() { X = 0, Y = string.Equals(d.TitelleistePosition, "oben", StringComparison.OrdinalIgnoreCase) ? 0 : 100 };

    /// <summary>Die Lage der Titelleiste: ihre eigene, sonst die Vorgabe des Designs.</summary>
    public static Lage TitelleisteLage(Overlaydesign d, Designelement? el)
        => TitelleisteEigeneLage(el)?.Kopie() ?? TitelleisteVorgabe(d);

    /// <summary>Breite und Höhe der Titelleiste in Prozent; ohne eigene Höhe aus der Schriftgröße des Designs.</summary>
    public static (double Breite, double Hoehe) Titelleistemass(Designelement? el, Overlaydesign? d = null)
        => (el is { Breite: > 0 } ? el.Breite : 100, el is { Hoehe: > 0 } ? el.Hoehe : d is null ? TitelleisteHoehe : TitelleistePixel(d) / 1080 * 100);

    /// <summary>Die Höhe der Titelleiste in Pixel, abhängig von der Schriftgröße.</summary>
    public static double TitelleistePixel(Overlaydesign d)
        => Math.Max(76d, Math.Round(Math.Clamp(d.Schriftgroesse, 14, 72) * 1.25 + 28));

    /// <summary>Die Höhe der eingeschalteten Titelleiste (in der Szene) in Prozent.</summary>
    public static double TitelleisteHoeheIn(Overlaydesign d, string? szene)
        => Titelleistemass(string.IsNullOrEmpty(szene)
            ? d.Elemente.FirstOrDefault(e => e.An && e.Typ == "titelleiste")
            : d.Elemente.FirstOrDefault(e => e.An && e.Typ == "titelleiste" && e.Szenen.Contains(szene, StringComparer.OrdinalIgnoreCase)), d).Hoehe;

    /// <summary>Ob der Typ auch ohne eigene Lage als gesetzt gilt.</summary>
    internal static bool GesetztOhneLage(string typ, string? name) => typ.ToLowerInvariant() switch
    {
        "werbung" or "chat" => false,
        "text" => name is not "Startkarte",
        _ => true,
    };

    /// <summary>Die gesetzte Lage – oder die Vorgabe, wenn der Typ auch ohne Lage als gesetzt gilt.</summary>
    public static Lage? Gesetzt(Overlaydesign d, string typ, string? name = null)
    {
        // The element's own position wins. Only when it has none does the type decide between the
        // default and null.
        var lage = Element(d, typ, name)?.Lage;
        if (lage is null)
        {
            // Ads, chat and the start card's text appear only with their own position; pause and
            // farewell texts fall back to the centre.
            if (!GesetztOhneLage(typ, name))
            {
                return null;
            }

            lage = Vorgabe(d, typ, name);
        }

        return lage;
    }

    /// <summary>Die Elemente der gültigen Szene, deren Rolle zum Modus gehört.</summary>
    public static IReadOnlyList<Designelement> InModus(Overlaydesign d, string modus)
    {
        // The mode is trimmed and lower-cased before matching. The first role whose mode fits is
        // used.
        var rolle = Szenenrollen.Alle.FirstOrDefault(r => Szenenrollen.Modus(r.Rolle) == (modus ?? string.Empty).Trim().ToLowerInvariant()).Rolle;
        if (rolle is null)
        {
            // An unknown or empty mode yields no elements instead of failing.
            return [];
        }

        return Szenenliste.Gueltige(d.Szenen, rolle) is { } s
            ? Elementliste.InSzene(d.Elemente, s.Kennung)
            : [];
    }

    /// <summary>Ob das Element eingeschaltet ist und in der Szene des Modus steht.</summary>
    public static bool SichtbarIn(Overlaydesign d, string typ, string modus, string? name = null)
    {
        var el = Element(d, typ, name);
        if (el is not { An: true })
        {
            return false;
        }

        var szene = Szenenrollen.Alle.FirstOrDefault(r => Szenenrollen.Modus(r.Rolle) == (modus ?? string.Empty).Trim().ToLowerInvariant()).Rolle;
        // False when no role fits the mode or the role has no valid scene.
        return szene is not null && (Szenenliste.Gueltige(d.Szenen, szene) is { } s && el.InSzene(s.Kennung));
    }
}
