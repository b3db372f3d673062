using System.Text.Json;

namespace Sendezentrale.Overlay;

/// <summary>
/// Maße, Schnitte und Lage eines Kamerabilds, wie sie aus einer Transform-Angabe
/// der Szene gelesen werden.
/// </summary>
/// <param name="QuellBreite">Breite des ganzen Quellbilds, auch der weggeschnittenen Ränder.</param>
public sealed record Kameraelement(
    double QuellBreite, double QuellHoehe, double Faktor, int Drehung,
    int SchnittLinks, int SchnittRechts, int SchnittOben, int SchnittUnten,
    bool Spiegeln = false, bool SpiegelnSenkrecht = false)
{
    /// <summary>Lage des Bildes im Bildschirmbild.</summary>
    public Bildlage Bildlage => new(Drehung, Spiegeln, SpiegelnSenkrecht);

    /// <summary>Sichtbare Bildbreite nach Abzug der Schnitte (in Quellpixeln).</summary>
    public double SichtbareBreite => Math.Max(0, QuellBreite - SchnittLinks - SchnittRechts);

    /// <summary>Sichtbare Bildhöhe nach Abzug der Schnitte (in Quellpixeln).</summary>
    public double SichtbareHoehe => Math.Max(0, QuellHoehe - SchnittOben - SchnittUnten);

    /// <summary>
    /// So breit und so hoch, wie das skalierte und gedrehte Bild auf der Leinwand sichtbar ist.
    /// </summary>
    public (double Breite, double Hoehe) UmrissAufLeinwand()
        => Kameraplatz.Umriss(SichtbareBreite * Faktor, SichtbareHoehe * Faktor, Drehung);

    /// <summary>Liest eine Transform-Angabe; <c>null</c>, wenn die Quellmaße fehlen.</summary>
    public static Kameraelement? AusTransform(JsonElement tf)
    {
        // A missing or non-numeric property reads as 0. Callers must treat 0 as "not given".
        double Zahl(JsonElement e, string n)
            => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        // Without a source size, no visible outline can be derived, hence the null.
        double bildBreite = Zahl(tf, "sourceWidth"), bildHoehe = Zahl(tf, "sourceHeight");
        if (bildBreite <= 0 || bildHoehe <= 0)
            return null;

        double skalierungX = Zahl(tf, "scaleX");
        double skalierungY = Zahl(tf, "scaleY");
        // Only scaleX sets the size. Its sign carries the mirroring, and scaleY is used only for
        // vertical mirroring.
        double faktor = Math.Abs(skalierungX);
        // A missing or zero scale counts as 1, so the outline never collapses to zero.
        if (faktor <= 0) faktor = 1;
        return new Kameraelement(
            QuellBreite: bildBreite, QuellHoehe: bildHoehe, Faktor: faktor,
            Drehung: Kameraplatz.Drehung(Zahl(tf, "rotation")),
            SchnittLinks: (int)Zahl(tf, "cropLeft"), SchnittRechts: (int)Zahl(tf, "cropRight"),
            SchnittOben: (int)Zahl(tf, "cropTop"), SchnittUnten: (int)Zahl(tf, "cropBottom"),
            Spiegeln: skalierungX < 0,
            SpiegelnSenkrecht: skalierungY < 0);
    }
}
