/*
 * Measures how well each event's recognition works, in two ways. LeaveOneOut retrains the learned
 * words without each confirmed example in turn and checks whether that example is still found; it
 * also collects confirmed examples of other, incompatible events that the full word set matches.
 * MitMarken runs every evaluated event over hand-placed marks read from recordings and counts
 * hits, misses and false alarms per event key. Both rely on Erkennt, which tries a feed event's
 * name lines first and otherwise matches words inside the event's own word regions or the whole
 * image. Stellen turns hand-set moments into the positions to check.
 */
using Sendezentrale.Highlights;

namespace Sendezentrale.Erkennung;

// Prüft die Erkennung auf zwei Wegen: gegen die eigenen bestätigten Beispiele (Leave-one-out)
// und gegen die von Hand gesetzten Marken.
public static class Trefferpruefung
{
    // Leave-one-out: jedes bestätigte Beispiel wird der Vorlage entzogen, die übrigen
    // Wortbeispiele lernen die Wörter. Getroffen, wenn die Erkennung das entzogene Beispiel
    // damit wiederfindet. Bestätigte Beispiele anderer, nicht verträglicher Ereignisse, die
    // mit dem vollen Wortstand erkannt werden, zählen als fremde Treffer.
    public static Trefferbild LeaveOneOut(
        Spielwissen wissen, Erkennungsereignis ereignis, string spielername,
        IReadOnlyList<string> zusatz, IReadOnlyList<string> namen)
    {
        // Only confirmed examples of this event that have at least one line are tested, and their
        // count becomes the total in the result; with none, the result is 0 of 0 with empty lists.
        List<Beispiel> alle = wissen.Beispiele
            .Where(b => b.Ereignis == ereignis.Kennung && b.Bestaetigt && b.Zeilen.Count > 0)
            .ToList();
        // The held-out example is removed from this list, so an example that is not among the word
        // feeds is still tested against words learned from all feeds.
        List<Beispiel> wortfeeds = Erkennungsmodell.Wortbeispiele(alle, ereignis, spielername);
        int geprueft = 0;
        List<string> verfehlt = [];
        foreach (Beispiel s in alle)
        {
            // Hand words and the extra words stay fixed; only the learned part changes per round.
            // Exclusion is by reference, so another example with identical lines still stays in
            // training.
            IReadOnlyList<string> wortstand = Ereignisstand.Vereint(ereignis.Handwoerter,
                Wortlernen.Lernen(wortfeeds.Where(b => !ReferenceEquals(b, s))
                    .Select<Beispiel, IReadOnlyList<string>>(b => b.Zeilen).ToList(), namen), zusatz);
            if (Erkenner.Erkennt(ereignis, wortstand, s.Zeilen, spielername))
                geprueft++;
            else
                verfehlt.Add(Titel(s));
        }
        // Built once from all word feeds, matching the word set live recognition would use; it is
        // used only for the foreign check below.
        IReadOnlyList<string> liveWoerter = Ereignisstand.Vereint(ereignis.Handwoerter,
            Wortlernen.Lernen(wortfeeds.Select<Beispiel, IReadOnlyList<string>>(b => b.Zeilen).ToList(), namen), zusatz);
        List<string> fremd = [];
        foreach (Beispiel s in wissen.Beispiele)
        {
            // Skips unconfirmed and empty examples, examples with no event key, and examples of
            // this event itself.
            if (!s.Bestaetigt || s.Zeilen.Count == 0 || s.Ereignis.Length == 0 || s.Ereignis == ereignis.Kennung)
                continue;
            Erkennungsereignis? anderer = Erkennungsumzug.Finden(wissen, s.Ereignis);
            // A compatible event's text may legitimately match, so such matches are not counted as
            // foreign.
            if (Erkenner.Vertraeglich(ereignis, anderer)) continue;
            if (Erkenner.Erkennt(ereignis, liveWoerter, s.Zeilen, spielername))
            {
                // Falls back to the raw key when that event cannot be found.
                fremd.Add((anderer?.Name ?? s.Ereignis) + " · " + Titel(s));
            }
        }
        // For example, 10 tested examples of which 8 are found again give a total of 10, 8 hits
        // and two titles in the miss list.
        return new Trefferbild(alle.Count, geprueft, verfehlt, fremd);
    }

    // Die Marken prüfen: jede gelesene Stelle gegen die Erkennung jedes Ereignisses — die
    // Stelle des eigenen Ereignisses soll treffen, die eines anderen, nicht verträglichen nicht.
    public static Dictionary<string, Markenpruefung> MitMarken(
        Spielwissen wissen, string spielername, IReadOnlyList<GeleseneStelle> stellen, Werkmuster? werk = null,
        IEnumerable<string>? namen = null)
    {
        // One entry per evaluated event, keyed ordinally by its key; a later event with the same
        // key replaces the earlier entry.
        Dictionary<string, Markenpruefung> bilder = new(StringComparer.Ordinal);
        foreach (Ereignisstand stand in Erkennungsmodell.Auswerten(wissen, spielername, werk, namen))
        {
            Erkennungsereignis ereignis = stand.Ereignis;
            Markenpruefung bild = new();
            foreach (GeleseneStelle s in stellen)
            {
                // Evaluated before checking which event owns the mark, because both branches below
                // need the result.
                bool hit = Erkennt(stand, s, spielername, wissen.Feedzone);
                // Only marks of this event count toward the checked total; a mark of another event
                // is recorded only when it is wrongly hit and that event is not compatible.
                if (s.Stelle.Ereignis == ereignis.Kennung)
                {
                    bild.Geprueft++;
                    if (hit)
                        bild.Treffer++;
                    else
                        bild.Verfehlt.Add(Sprachen.Sprache.T("Marke {0}", s.Stelle.Titel));
                }
                else if (hit && !Erkenner.Vertraeglich(ereignis, Erkennungsumzug.Finden(wissen, s.Stelle.Ereignis)))
                {
                    bild.Fehlalarme.Add(Sprachen.Sprache.T("Marke {0} · {1}",
                        Erkennungsumzug.Finden(wissen, s.Stelle.Ereignis)?.Name ?? s.Stelle.Ereignis,
                        s.Stelle.Titel));
                }
            }
            bilder[ereignis.Kennung] = bild;
        }
        return bilder;
    }

    // Erkennt ein Ereignis diese Stelle: ein Feed-Ereignis zuerst am Namen im Feedbereich,
    // sonst an seinen Wörtern in den eigenen Wortbereichen (oder im ganzen Bild).
    public static bool Erkennt(Ereignisstand stand, GeleseneStelle s, string spielername, Sendezentrale.Highlights.Filmabtastung.Feedzone feedzone)
    {
        Erkennungsereignis ereignis = stand.Ereignis;
        // For a feed event a name match in the feed zone is enough; when it fails, word matching
        // below still runs.
        if (ereignis.Feed)
        {
            IReadOnlyList<string> namenszeilen = Erkennungsmodell.ZeilenIm(s.Zeilen, feedzone, s.Breite, s.Hoehe);
            if (Erkenner.ErkenntAmNamen(ereignis, namenszeilen, spielername))
                return true;
        }
        // Explicit word regions win; otherwise the single region is used, except for feed events
        // or when no region is set, where the list stays empty.
        IReadOnlyList<Sendezentrale.Highlights.Filmabtastung.Feedzone> eigene = stand.Wortbereiche.Count > 0
            ? stand.Wortbereiche
            : ereignis.Feed || stand.Bereich is null ? [] : [stand.Bereich];
        // An empty region list reads lines from the whole image; with several regions their lines
        // are merged and duplicates dropped.
        IReadOnlyList<string> wortzeilen = eigene.Count == 0
            ? Erkennungsmodell.ZeilenIm(s.Zeilen, null, s.Breite, s.Hoehe)
            : eigene.SelectMany(b => Erkennungsmodell.ZeilenIm(s.Zeilen, b, s.Breite, s.Hoehe)).Distinct().ToList();
        return Erkenner.ErkenntAnWoertern(ereignis, stand.AlleWoerter, wortzeilen, spielername);
    }

    // Die Stellen, die die Prüfung am Aufnahmebild abliest: was von Hand gesetzt worden ist,
    // unter der Kennung seines Ereignisses.
    public static IEnumerable<Pruefstelle> Stellen(Sendezentrale.Highlights.Markenablage.Stand stand)
    {
        // Only moments set by hand become check positions.
        foreach (Kampfmoment m in stand.Momente.Where(m => m.VonHand))
        {
            // A moment for which no event key is derived is skipped entirely, including its
            // outcome.
            string kennung = Ereigniskennung.Von(m);
            if (kennung.Length == 0) continue;
            yield return new Pruefstelle(stand.Aufnahme, m.Sekunde, kennung);
            // Ein Rundenende wird zusätzlich an seinem Ausgang geprüft.
            if (m.Art == Momentart.Rundenende && m.Ausgang.Length > 0)
                yield return new Pruefstelle(stand.Aufnahme, m.Sekunde,
                    m.Ausgang == "Sieg" ? "sieg" : m.Ausgang == "Niederlage" ? "niederlage" : m.Ausgang.ToLowerInvariant());
        }
    }

    /// <summary>
    /// Labels an example by its recording and the timestamp of its second, for the miss and foreign
    /// lists.
    /// </summary>
    private static string Titel(Beispiel b) => b.Aufnahme + " " + Kampfmoment.Zeitstempel(b.Sekunde);
}
