using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

// Leinwand und Ausgabe: auf der Leinwand wird gebaut, die Ausgabe wird gesendet; OBS rechnet beim Senden um.
public sealed record Ausgabeformat(Bildformat Leinwand, Bildformat Ausgabe)
{
    /// <summary>
    /// Record equality on both sizes: any difference, even an upscale, counts as Skaliert.
    /// </summary>
    public Ausgabeart Art => Leinwand == Ausgabe ? Ausgabeart.Nativ : Ausgabeart.Skaliert;

    // Ob die Seitenverhältnisse von Leinwand und Ausgabe merklich auseinanderliegen.
    public bool Verzerrt => Leinwand.Taugt && Ausgabe.Taugt
        && Math.Abs(Leinwand.Verhaeltnis - Ausgabe.Verhaeltnis) > 0.01;

    /// <summary>
    /// Either side larger is enough, e.g. 1920×1200 from a 1920×1080 canvas.
    /// </summary>
    public bool GroesserAlsLeinwand => Ausgabe.Breite > Leinwand.Breite || Ausgabe.Hoehe > Leinwand.Hoehe;

    public string Klartext()
    {
        // Without this check, Verhaeltnistext would print "—" in the ratio warning.
        if (!Leinwand.Taugt || !Ausgabe.Taugt) return Sprache.T("Leinwand oder Ausgabe ist keine brauchbare Auflösung.");
        string zeile = Art == Ausgabeart.Nativ
            ? Sprache.T("Nativ: gebaut und gesendet wird {0} — nichts wird skaliert.", $"{Leinwand}{(Leinwand.Kurzname.Length > 0 ? $" ({Leinwand.Kurzname})" : string.Empty)}")
            : Sprache.T("Gebaut wird auf {0}, gesendet wird {1} — OBS rechnet beim Senden herunter.",
                Leinwand, $"{Ausgabe}{(Ausgabe.Kurzname.Length > 0 ? $" ({Ausgabe.Kurzname})" : string.Empty)}");
        // Both warnings can be added after the same base sentence.
        if (GroesserAlsLeinwand)
            zeile += Sprache.T(" ⚠ Die Ausgabe ist GRÖSSER als die Leinwand: Das bringt kein Bild dazu, schärfer zu werden, kostet aber Rechenzeit und Bandbreite.");
        if (Verzerrt)
            zeile += Sprache.T(" ⚠⚠ Die Seitenverhältnisse passen nicht zueinander ({0} gegen {1}) — OBS beschneidet nicht, es VERZERRT.",
                Verhaeltnistext(Leinwand), Verhaeltnistext(Ausgabe));
        return zeile;
    }

    // Das Seitenverhältnis als Text — der Bruch, durch den größten gemeinsamen Teiler gekürzt (1920x1080 → 16:9).
    // Bleibt eine Seite des Bruchs über 30, wird auf 9 bezogen (3440x1440 → 21.5:9, 5120x1440 → 32:9).
    public static string Verhaeltnistext(Bildformat f)
    {
        if (!f.Taugt) return "—";
        int t = Teiler(f.Breite, f.Hoehe);
        int b = f.Breite / t, h = f.Hoehe / t;
        // 3440×1440 reduces to 43:18; 43 > 30, so it becomes 2.3889·9 → 21.5:9, printed with a dot
        // in every culture.
        if (b > 30 || h > 30) return Math.Round(f.Verhaeltnis * 9, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":9";
        return $"{b}:{h}";
    }
    /// <summary>
    /// Euclid's algorithm; sizes that pass Taugt are positive, so the result is never 0.
    /// </summary>
    private static int Teiler(int a, int b) { while (b != 0) (a, b) = (b, a % b); return a; }

    // Die Ausgabe zu einer Zielhöhe im Seitenverhältnis der Leinwand — Breite und Höhe gerade.
    public static Bildformat PassendZu(Bildformat leinwand, int zielhoehe)
    {
        // An unusable canvas or a target below 8 returns the canvas unchanged instead of failing.
        if (!leinwand.Taugt || zielhoehe < 8) return leinwand;
        // Rounding to the nearest even width: height 720 on 3440×1440 gives 720·2.389/2 = 859.9 →
        // 860·2 = 1720.
        int breite = (int)(Math.Round(zielhoehe * leinwand.Verhaeltnis / 2) * 2);
        // An odd target height is bumped up by one, so 719 becomes 720 while the width was already
        // computed from 719.
        return new Bildformat(breite, zielhoehe % 2 == 0 ? zielhoehe : zielhoehe + 1);
    }

    // Die gängigen 16:9-Auflösungen zur Auswahl.
    public static readonly Bildformat[] Gelaeufige =
    [
        new(3840, 2160), new(2560, 1440), new(1920, 1080), new(1600, 900), new(1280, 720)
    ];
}
