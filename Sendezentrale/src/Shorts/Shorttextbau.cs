/*
 * Builds the automatic text overlays of a short from its cut parts and the rules of its design,
 * and merges them with the texts already saved. AusMarken walks the parts in order, carrying
 * forward where each part starts on the clip timeline and how many kills came before. It places
 * each text on that timeline, then shortens overlapping ones. Zusammenfuehren combines that output
 * with the stored list, keeping user texts and removals.
 */
namespace Sendezentrale.Shorts;

using System.Globalization;
using System.Linq;
using Sendezentrale.Highlights;

public static class Shorttextbau
{
    /// <summary>
    /// The four fixed kinds map to fixed keys; any other kind uses its Ereignis text trimmed and
    /// lowercased, so " Ace " becomes ace. AusMarken uses this key to look up the matching rule.
    /// </summary>
    public static string Markenkennung(Kampfmoment m) => m.Art switch
    {
        Momentart.Kill => "kill",
        Momentart.Tod => "tod",
        Momentart.Rundenende => "rundenende",
        Momentart.Rundenbeginn => "rundenbeginn",
        _ => m.Ereignis.Trim().ToLowerInvariant(),
    };

    /// Wo die Texte des Clips stehen, als Anteil an der Tafel.
    public static double TextY(Shortdesign d) =>
        d.MitEbenen(null).Ebene("textplatz") is { } e ? Math.Round(e.MitteY, 2) : 56;

    /// <summary>
    /// Without a textplatz layer, the defaults are X 50 and Y 56; with one, its centre is rounded
    /// to two decimals.
    /// </summary>
    public static double TextX(Shortdesign d) =>
        d.MitEbenen(null).Ebene("textplatz") is { } e ? Math.Round(e.MitteX, 2) : 50;

    /// <summary>
    /// The layer size is clamped to 30 to 400 and turned into a factor, so 250 gives 2.5 and 10
    /// gives 0.3. Without the layer the factor is 1.
    /// </summary>
    public static double TextGroesse(Shortdesign d) =>
        d.MitEbenen(null).Ebene("textplatz") is { } e
            ? Math.Clamp(e.Groesse, 30, 400) / 100.0
            : 1;

    /// Die Textfelder der Regeln an jeder ihrer Marken.
    public static List<Shorttext> AusMarken(
        Shortdesign d, IReadOnlyList<(Kampfmoment Moment, double Von, double Bis)> teile, Shortwerte werte)
    {
        var katalog = Shortkatalog.Mitgeliefert;
        var ergebnis = new List<Shorttext>();
        // This is the clip length, the sum of all part durations, where a part with Bis before Von
        // counts as zero.
        var laenge = teile.Sum(t => Math.Max(0, t.Bis - t.Von));
        var y = TextY(d);
        var x = TextX(d);
        var groesse = TextGroesse(d);
        var ort = d.MitEbenen(null).Ebene("textplatz");

        // The opening text runs from 0.3 to 2.6 seconds, or to the clip end if the clip is
        // shorter. It is dropped when werte.Fehlt returns true for it.
        if (d.Anfangsart.Length > 0)
        {
            var textart = katalog.Textart(d.Anfangsart);
            if (textart is not null)
            {
                var text = d.Anfangstext.Trim().Length > 0 ? d.Anfangstext : textart.VorschlagJetzt;
                if (!werte.Fehlt(text))
                    ergebnis.Add(new Shorttext
                    {
                        Art = textart.Kennung, Text = text, Von = 0.3,
                        Bis = Math.Min(laenge, 2.6),
                        X = x, Y = y, Groesse = groesse, Auto = true,
                    });
            }
        }

        // davor is where the current part starts on the clip timeline, and zaehler is the number
        // of kills seen so far.
        var schon = new HashSet<Kampfmoment>();
        var zaehler = 0;
        var davor = 0.0;
        foreach (var (moment, von, bis) in teile)
        {
            var dauer = Math.Max(0, bis - von);
            // Ein Moment, der in mehreren Teilen steckt, wird nur einmal gezählt
            // und bekommt nur einmal einen Text.
            if (!schon.Add(moment)) { davor += dauer; continue; }
            // The count goes up before the text is built, so the third kill shows kills as 3.
            if (moment.Art == Momentart.Kill) zaehler++;

            var regel = d.RegelFuer(Markenkennung(moment));
            if (regel is not null)
            {
                var textart = katalog.Textart(regel.Textart);
                if (textart is not null)
                {
                    // Die Werte des Clips, dazu die Zahl der Kills bis zu dieser Marke.
                    var wert = new Shortwerte();
                    // The values are copied for each moment so the kills entry never reaches the
                    // caller's werte.
                    foreach (var (k, v) in werte) wert[k] = v;
                    wert["kills"] = zaehler.ToString(CultureInfo.InvariantCulture);
                    var text = regel.Text.Trim().Length > 0 ? regel.Text : textart.VorschlagJetzt;
                    if (!wert.Fehlt(text))
                    {
                        // Example: earlier parts total 4 s, this part runs from 10 to 15, and the
                        // moment is at 12.5. The text starts at 4 + 2.5 = 6.5. A Vorlauf of 1
                        // moves it to 5.5. A Dauer of 0.5 is raised to 0.8, so it ends at 6.3,
                        // capped at the clip length.
                        var beginn = davor + Math.Clamp(moment.Sekunde - von, 0, dauer);
                        var an = Math.Max(0, beginn - Math.Max(0, regel.Vorlauf));
                        ergebnis.Add(new Shorttext
                        {
                            Art = textart.Kennung, Text = wert.Einsetzen(text),
                            Von = Math.Round(an, 2),
                            Bis = Math.Round(Math.Min(laenge, an + Math.Max(0.8, regel.Dauer)), 2),
                            X = x, Y = y, Groesse = groesse,
                            Ein = ort?.Ein ?? string.Empty, Bet = ort?.Bet ?? string.Empty, Auto = true,
                        });
                    }
                }
            }
            davor += dauer;
        }

        // Zwei Texte sollen nicht ineinanderlaufen.
        ergebnis.Sort((a, b) => a.Von.CompareTo(b.Von));
        // After sorting by start, each text is cut back to the next one's start but keeps at least
        // 0.8 s. With a text at 1.0 to 3.0: if the next starts at 2.0, it now ends at 2.0; if the
        // next starts at 1.2, it ends at 1.8 and still overlaps.
        for (var i = 0; i + 1 < ergebnis.Count; i++)
            if (ergebnis[i].Bis > ergebnis[i + 1].Von)
                ergebnis[i].Bis = Math.Max(ergebnis[i].Von + 0.8, ergebnis[i + 1].Von);

        // This drops texts that end at or before their start, for example one that begins after
        // the clip has ended.
        return ergebnis.Where(t => t.Bis > t.Von).ToList();
    }

    /// Gespeicherte Texte mit dem, was sich automatisch ergibt: was der Nutzer
    /// selbst eingetragen hat, bleibt, und was er entfernt hat, kommt nicht wieder.
    public static List<Shorttext> Zusammenfuehren(
        IReadOnlyList<Shorttext> gespeichert, IReadOnlyList<Shorttext> automatisch)
    {
        // Texts the user entered (Auto false) are always kept, as copies.
        var eigen = gespeichert.Where(t => !t.Auto).Select(t => t.Kopie()).ToList();
        // Removed automatic texts stay in the list as markers, so a rebuild does not bring them
        // back.
        var weg = gespeichert.Where(t => t.Auto && t.Weg).ToList();
        // A fresh automatic text is left out if a removed one has the same Art and starts within
        // 0.6 s of it. Saved automatic texts that were not removed are dropped and replaced by the
        // fresh ones.
        var liste = eigen
            .Concat(weg.Select(t => t.Kopie()))
            .Concat(automatisch
                .Where(a => !weg.Any(w => w.Art == a.Art && Math.Abs(w.Von - a.Von) < 0.6))
                .Select(a => a.Kopie()))
            .OrderBy(t => t.Von)
            .ToList();
        return liste;
    }
}
