using System.Text.Json.Nodes;

namespace Sendezentrale.Overlay;

/// <summary>
/// Passt die Kamerafelder eines Designs an das Seitenverhältnis der Hauptkamera an.
/// </summary>
public static class Kamerafeld
{
    /// <summary>Prozentmaß, ab dem eine Berichtigung Sinn hat; Rundungsrest bleibt unberührt.</summary>
    public const double Schwelle = 0.3;

    /// <summary>
    /// Setzt die Kameraschnitte des Hintergrunds zurück und bringt die freien Plätze der
    /// Kamerafelder auf das Seitenverhältnis des gedrehten Kamerabilds, mittig um den
    /// bisherigen Platz und innerhalb der Leinwand. Felder mit eigener Einpassart oder
    /// einem Zoom über hundert bleiben unberührt.
    /// Rückgabe ist <c>true</c>, wenn (auch nur) eine Änderung fällig war;
    /// die Aufrufstelle entscheidet über das Zurückspeichern.
    /// </summary>
    public static bool AnBildAnpassen(Overlaydesign d, string ausDenEinstellungen)
    {
        var bg = d.Hintergrund;
        string haupt = (ausDenEinstellungen ?? string.Empty).Trim();
        if (haupt.Length == 0)
            return false;

        // Only active elements that belong to the main camera and have at least one placement are
        // adjusted.
        var kamerafelder = d.Elemente
            .Where(e => e.An && Szenenauskunft.Passt(e, haupt, haupt) && e.Plaetze is { Count: > 0 })
            .ToList();
        if (kamerafelder.Count == 0)
            return false;

        bool aenderung = false;

        // Background crops are cleared even if no placement changes afterwards. This alone makes
        // the return value true.
        if (bg.KameraSchnittLinks != 0 || bg.KameraSchnittRechts != 0
            || bg.KameraSchnittOben != 0 || bg.KameraSchnittUnten != 0)
        {
            bg.KameraSchnittOben = bg.KameraSchnittUnten = 0;
            bg.KameraSchnittRechts = bg.KameraSchnittLinks = 0;
            aenderung = true;
        }

        // Without usable camera dimensions no aspect ratio can be formed, so only the crop reset
        // is reported.
        if (!bg.KameramassTaugt)
            return aenderung;

        // A missing canvas size falls back to 1920×1080, so the ratio in percent stays defined.
        double lBreite = bg.LeinwandBreite > 0 ? bg.LeinwandBreite : 1920d;
        double lHoehe = bg.LeinwandHoehe > 0 ? bg.LeinwandHoehe : 1080d;
        double kBreit = bg.KameraBreite, kHoch = bg.KameraHoehe;
        foreach (var element in kamerafelder)
        {
            // Fields with their own fit mode, or zoomed beyond 100, keep their designed layout.
            if (Einpassart.FuelltFeld(d, element) || Einpassart.Zoom(element) > 100) // gestaltete Weise und vergrößertes Bild belassen
                continue;
            // With a 90° or 270° rotation, width and height swap, so a 1920×1080 camera is fitted
            // as 9:16.
            var (eBreit, eHoch) = Kameraplatz.Umriss(kBreit, kHoch, Kamerabild.Von(d, haupt, haupt).Drehung);
            if (eBreit <= 0 || eHoch <= 0)
                continue;
            foreach (var platz in element.Plaetze.Values.Where(p => p.IstFrei))
            {
                var r = platz.Rechteck;
                // Height is kept and width is derived from it in canvas percent. For example, on
                // 1920×1080 with height 30 and a 16:9 camera: 30 × 1080/1920 × 16/9 = 30. Rotated
                // to 9:16, the width is about 9.49.
                double neuB = r.Hoehe * lHoehe / lBreite * eBreit / eHoch;
                double neuH = r.Hoehe;
                // If the width exceeds the full canvas, it is capped at 100 and the height is
                // scaled by the same factor to keep the ratio. For example, a width of 150 gives a
                // height × 2/3.
                if (neuB > 100)
                {
                    neuH *= 100 / neuB;
                    neuB = 100;
                }
                // Differences below Schwelle in both dimensions are rounding residue and are left
                // alone, so repeated runs do not keep reporting changes.
                if (Math.Abs(neuB - r.Breite) < Schwelle && Math.Abs(neuH - r.Hoehe) < Schwelle)
                    continue;
                // The new rectangle is centred on the old one and then kept inside the canvas by
                // Layoutrechner.Begrenzt.
                var ersatz = Layoutrechner.Begrenzt(new Rechteck(
                    r.X + (r.Breite - neuB) / 2, r.Y + (r.Hoehe - neuH) / 2, neuB, neuH));
                // Values are stored to two decimals, which is coarser than Schwelle, so a later
                // run finds no change.
                platz.X = Math.Round(ersatz.X, 2);
                platz.Y = Math.Round(ersatz.Y, 2);
                platz.Breite = Math.Round(ersatz.Breite, 2);
                platz.Hoehe = Math.Round(ersatz.Hoehe, 2);
                aenderung = true;
            }
        }
        return aenderung;
    }
}
