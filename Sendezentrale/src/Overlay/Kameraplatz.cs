namespace Sendezentrale.Overlay;

/// <summary>
/// Platz eines Kamerabilds auf der Leinwand und Hilfen für Drehung und Spiegelung
/// in ganzen Vielfachen von 90 Grad.
/// </summary>
public static class Kameraplatz
{
    /// <summary>Vorgabelage des Kamerabilds in Prozent der Leinwand.</summary>
    public static Lage Vorgabe => new() { X = 4, Y = 74 };

    /// <summary>
    /// Pixelposition eines Quellbilds für eine Lage; das Bild wird innerhalb der
    /// Leinwand gehalten.
    /// </summary>
    public static (double X, double Y) Auf(
        Lage lage, double leinwandBreite, double leinwandHoehe, double quelleBreite, double quelleHoehe)
    {
        // The position is read as percentages of the canvas.
        var (xp, yp) = lage.AlsProzent(4);
        // The anchor depends on the third the position falls in. At x 4% on 1920 wide, the image
        // starts at 77 px. At 80% it ends at 1536 px. In the middle third it is centred.
        double x = leinwandBreite * xp / 100 - quelleBreite * Anteil(xp);
        double y = leinwandHoehe * yp / 100 - quelleHoehe * Anteil(yp);
        // Max(0, …) keeps the clamp range valid when the source is larger than the canvas. The
        // image is then pinned to 0.
        x = Math.Clamp(x, 0, Math.Max(0, leinwandBreite - quelleBreite));
        y = Math.Clamp(y, 0, Math.Max(0, leinwandHoehe - quelleHoehe));
        return (Math.Round(x), Math.Round(y));
    }

    /// <summary>Wie viel des Bildes links (0), mitten (0,5) oder rechts (1) der Lage hängt, je nach Prozentlage.</summary>
    internal static double Anteil(double prozent) => prozent <= 33 ? 0 : prozent >= 67 ? 1 : 0.5;

    /// <summary>Anteil der Leinwandbreite, den ein Rahmen einnimmt.</summary>
    public static double RahmenAnteilBreite => 0.21875;

    /// <summary>
    /// Faktor, mit dem ein Bild der Breite <paramref name="eigenBreite"/> den Rahmenanteil
    /// der Leinwand ausfüllt; 0 ohne gültige Breite.
    /// </summary>
    public static double FaktorFuerRahmen(double leinwandBreite, double eigenBreite)
        => eigenBreite <= 0 ? 0 : leinwandBreite * RahmenAnteilBreite / eigenBreite;

    /// <summary>Sichtbarer Umriss des gedrehten Bildes.</summary>
    public static (double Breite, double Hoehe) Umriss(double breite, double hoehe, int drehung)
        => Drehung(drehung) is 90 or 270 ? (hoehe, breite) : (breite, hoehe);

    /// <summary>Position des Bildursprungs nach der Drehung.</summary>
    public static (double X, double Y) MitDrehung(double x, double y, double breite, double hoehe, int drehung)
        => Drehung(drehung) switch
        {
            90 => (x + hoehe, y),
            180 => (x + breite, y + hoehe),
            270 => (x, y + breite),
            _ => (x, y)
        };

    /// <summary>
    /// Position des Bildursprungs nach waagrechter und/oder senkrechter Spiegelung;
    /// die Verschiebung hängt von der Drehung ab.
    /// </summary>
    public static (double X, double Y) MitSpiegelung(
        double x, double y, double breite, double hoehe, int drehung, bool waagrecht, bool senkrecht)
    {
        // These are the offsets of the origin for a horizontal flip (wb, wh) and a vertical flip
        // (hb, hh). The axes swap and change sign with the rotation, so each rotation needs its
        // own pair.
        var (wb, wh, hb, hh) = Drehung(drehung) switch
        {
            90 => (0d, breite, -hoehe, 0d),
            180 => (-breite, 0d, 0d, -hoehe),
            270 => (0d, -breite, hoehe, 0d),
            _ => (breite, 0d, 0d, hoehe)
        };
        // Both flips can apply together, and their offsets add up.
        if (waagrecht) { x += wb; y += wh; }
        if (senkrecht) { x += hb; y += hh; }
        return (x, y);
    }

    /// <summary>Drehung als ganzes Vielfaches von 90 Grad, im Bereich 0–359.</summary>
    public static int Drehung(double grad)
    {
        // Math.Round uses banker's rounding, so 45° gives 0 and 135° gives 180. Negative input is
        // wrapped, so −90 gives 270. 450 gives 90.
        int ganz = ((int)Math.Round(grad / 90) * 90) % 360;
        return ganz < 0 ? ganz + 360 : ganz;
    }
}
