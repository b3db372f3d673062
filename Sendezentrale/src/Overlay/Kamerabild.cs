using System.Text.Json;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Lage des Kamerabilds je Kameraquelle in einem Overlaydesign.
/// </summary>
public static class Kamerabild
{
    /// <summary>
    /// Der Quellname eines Kameraelements: die Quelle im Element, wenn dort eine steht,
    /// sonst die in den Einstellungen angegebene.
    /// </summary>
    public static string QuelleVon(Designelement e, string ausDenEinstellungen)
        => e.Quelle.Trim().Length > 0 ? e.Quelle.Trim() : (ausDenEinstellungen ?? string.Empty).Trim();

    /// <summary>Ist die gemeinte Quelle die in den Einstellungen angegebene Kamera?</summary>
    public static bool IstHauptkamera(string quelle, string ausDenEinstellungen)
        => string.Equals(quelle.Trim(), (ausDenEinstellungen ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lage eines Kamerabilds im Design: die Lage des ersten passenden Elements, das
    /// eine Drehung oder Spiegelung trägt; sonst für die Hauptkamera die Drehung des
    /// Hintergrunds, für andere Quellen die Grundstellung.
    /// </summary>
    public static Bildlage Von(
        Overlaydesign d, string quelle, string ausDenEinstellungen)
    {
        // Only elements that Szenenauskunft.Passt assigns to this source are considered, and they
        // are taken in design order.
        var eigenes = d.Elemente
            .Where(e => Szenenauskunft.Passt(e, quelle, ausDenEinstellungen)).ToList();
        // The first element with any rotation or mirroring wins. Elements in the neutral position
        // are skipped rather than treated as the answer.
        var traegt = eigenes.FirstOrDefault(e =>
            e.KameraDrehung != 0 || e.KameraSpiegeln || e.KameraSpiegelnSenkrecht);
        if (traegt != null)
            return new Bildlage(Kameraplatz.Drehung(traegt.KameraDrehung),
                traegt.KameraSpiegeln, traegt.KameraSpiegelnSenkrecht);
        // Only the main camera falls back to the background rotation. Mirroring is never taken
        // from the background. Other sources get default, which is 0° and unmirrored.
        return IstHauptkamera(quelle, ausDenEinstellungen)
            ? new Bildlage(Kameraplatz.Drehung(d.Hintergrund.KameraDrehung), false, false)
            : default;
    }

    /// <summary>Hat das Overlay für diese Kamera eigene Elemente mit Drehung oder Spiegelung?</summary>
    public static bool HatEigene(Overlaydesign d, string quelle, string ausDenEinstellungen)
        => d.Elemente.Any(e => Szenenauskunft.Passt(e, quelle, ausDenEinstellungen)
                               && (e.KameraDrehung != 0 || e.KameraSpiegeln || e.KameraSpiegelnSenkrecht));

    /// <summary>
    /// Setzt die Lage auf alle Elemente dieser Kamera und bei der Hauptkamera auch die
    /// Drehung des Hintergrunds. Liefert die Zahl der geänderten Elemente.
    /// </summary>
    public static int Setzen(Overlaydesign d, string quelle, string ausDenEinstellungen,
        Bildlage lage)
    {
        // The rotation is normalised once to a multiple of 90 in the range 0–359, so elements and
        // background store the same value.
        int Drehung = Kameraplatz.Drehung(lage.Drehung);
        int geaenderte = 0;
        // Every matching element is overwritten, including ones whose position was already
        // neutral. The count therefore covers all matches, not only real changes.
        foreach (var e in d.Elemente
                     .Where(e => Szenenauskunft.Passt(e, quelle, ausDenEinstellungen)))
        {
            e.KameraDrehung = Drehung;
            e.KameraSpiegeln = lage.Spiegeln;
            e.KameraSpiegelnSenkrecht = lage.SpiegelnSenkrecht;
            geaenderte++;
        }
        // Only the rotation is mirrored onto the background, because it has no mirroring fields
        // here.
        if (IstHauptkamera(quelle, ausDenEinstellungen))
            d.Hintergrund.KameraDrehung = Drehung;
        return geaenderte;
    }
}
