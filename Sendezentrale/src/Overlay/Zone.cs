using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Sendezentrale.Overlay;

/// <summary>
/// Eine Zone des Layouts — rechteckig, in Prozent der Leinwand.
/// </summary>
public sealed class Zone
{
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>Breite und Höhe in Prozent der Leinwand.</summary>
    public double Breite { get; set; } = 100;

    public double Hoehe { get; set; } = 100;

    public bool RestFuellen { get; set; } = true;

    /// <summary>Ganze Fläche der Leinwand.</summary>
    [JsonIgnore] public bool IstVollbild => X <= 0 && Y <= 0 && Breite >= 100 && Hoehe >= 100;

    /// <summary>Auf dem Leinwandbereich begrenzt: Lage innerhalb, Mindestbreite.</summary>
    public Zone Begrenzt()
    {
        // Width and height are clamped first because the position limits depend on them: with
        // Breite 120 the width becomes 100 and X is forced to 0.
        var b = Ausschnitt.Zahl(Breite, 10, 100);
        var h = Ausschnitt.Zahl(Hoehe, 10, 100);
        // X may range only up to 100 minus the width, so the zone never leaves the canvas; at
        // Breite 30, X 90 becomes 70.
        var x = Ausschnitt.Zahl(X, 0, 100 - b);
        var y = Ausschnitt.Zahl(Y, 0, 100 - h);

        // A new zone is returned; the original keeps its unclamped values.
        return new Zone { X = x, Y = y, Breite = b, Hoehe = h, RestFuellen = RestFuellen };
    }

    /// <summary>Rechteck auf der Leinwand, in Pixeln.</summary>
    public (double X, double Y, double Breite, double Hoehe) AufLeinwand(double leinwandBreite, double leinwandHoehe)
    {
        // Pixels are computed from the clamped zone, each value rounded on its own: at 1920 wide,
        // X 12.5 % gives 240.
        var z = Begrenzt();
        return (Math.Round(leinwandBreite * z.X / 100), Math.Round(leinwandHoehe * z.Y / 100),
            Math.Round(leinwandBreite * z.Breite / 100), Math.Round(leinwandHoehe * z.Hoehe / 100));
    }

    /// <summary>
    /// Shallow copy is enough here since all members are value types.
    /// </summary>
    public Zone Kopie() => (Zone)MemberwiseClone();

    /// <summary>
    /// Invariant culture keeps the decimal point the same regardless of UI language.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{X:0.#} / {Y:0.#} · {Breite:0.#} × {Hoehe:0.#} %");
}
