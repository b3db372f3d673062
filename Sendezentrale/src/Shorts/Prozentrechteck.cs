namespace Sendezentrale.Shorts;

/// <summary>
/// Ein Rechteck in Prozent des Bildes: linke obere Ecke (X, Y), Breite B und Höhe H, jeweils 0–100.
/// </summary>
public sealed class Prozentrechteck
{
    public double X { get; set; }
    public double Y { get; set; }
    public double B { get; set; } = 100;
    public double H { get; set; } = 100;

    /// <summary>Eine eigene Kopie — alle Felder sind Zahlen.</summary>
    public Prozentrechteck Kopie() => (Prozentrechteck)MemberwiseClone();

    /// <summary>
    /// Eine Kopie, die ganz im Bild liegt: Breite und Höhe zwischen 1 und 100, die Ecke so, dass das
    /// Rechteck nicht hinausragt — X 95 bei Breite 20 wird X 80.
    /// </summary>
    public Prozentrechteck Gebaendigt()
    {
        var b = Math.Clamp(double.IsFinite(B) ? B : 100, 1, 100);
        var h = Math.Clamp(double.IsFinite(H) ? H : 100, 1, 100);
        return new Prozentrechteck
        {
            B = b,
            H = h,
            X = Math.Clamp(double.IsFinite(X) ? X : 0, 0, 100 - b),
            Y = Math.Clamp(double.IsFinite(Y) ? Y : 0, 0, 100 - h),
        };
    }
}
