using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Teilt die Momente auf die Shorts. Ein Short ist zwischen 15 und 180 Sekunden lang; jeder Moment bekommt
/// seine Shortnummer erst am Ende.
/// </summary>
public static class Shortaufteilung
{
    /// <summary>Echter Wert: den Short jeden Momentes von Hand wählen.</summary>
    public const int NichtVerwenden = -1;

    /// <summary>Kürzester Short; der Spiegel nimmt eine Sequenz nicht ein, wenn sie kürzer ist.</summary>
    public const int KuerzestesShort = 15;

    /// <summary>Längster Short.</summary>
    public const int LaengstesShort = 180;

    /// <summary>Die Länge auf den Bereich begrenzen, in dem der Spiegel einen Short einnimmt.</summary>
    public static int Gebaendigt(int sekunden) => Math.Clamp(sekunden, KuerzestesShort, LaengstesShort);

    /// <summary>Die jetzige Länge eines Shortes in Sekunden.</summary>
    public static double Laenge(IEnumerable<Kampfmoment> momente, Highlightplan plan) =>
        Schnittplan.Einheiten(momente, plan).Sum(e => e.Dauer);

    /// <summary>Zeile für Zeile vom Anfang an zuteilen und neu anfangen, sobald ein Short voll wäre.</summary>
    public static List<List<Kampfmoment>> DerReiheNach(IEnumerable<Kampfmoment> momente, Highlightplan plan, int hoechstens)
        => Flach(DerReiheNach(Schnittplan.Einheiten(momente, plan), hoechstens));

    /// <summary>
    /// Die Einheiten der Reihe nach in Shorts fassen; ein neuer Short beginnt, sobald der jetzige die Obergrenze überschritte.
    /// </summary>
    public static List<List<Einheit>> DerReiheNach(IReadOnlyList<Einheit> einheiten, int hoechstens)
    {
        var teile = new List<List<Einheit>>();
        var aktuell = new List<Einheit>();
        var laenge = 0.0;
        foreach (var einheit in einheiten)
        {
            // The 0.001 s tolerance keeps sums of fractional durations that land exactly on the
            // limit from opening a new short by rounding. The first unit of a short is always
            // taken, even when it alone exceeds the limit.
            if (aktuell.Count > 0 && laenge + einheit.Dauer > hoechstens + 0.001)
            {
                teile.Add(aktuell);
                aktuell = new List<Einheit>();
                laenge = 0;
            }
            aktuell.Add(einheit);
            laenge += einheit.Dauer;
        }
        if (aktuell.Count > 0)
            teile.Add(aktuell);
        return teile;
    }

    /// <summary>
    /// Fast wie <see cref="DerReiheNach"/>, nur jede Runde für sich: so beginnt nie ein neuer Short mitten in einer Runde.
    /// </summary>
    public static List<List<Einheit>> JeRunde(IReadOnlyList<Einheit> einheiten, IReadOnlyList<Runde> runden, int hoechstens,
        bool gleichmaessig = false)
    {
        List<List<Einheit>> Teilen(List<Einheit> i) =>
            gleichmaessig ? Gleichmaessig(i, hoechstens) : DerReiheNach(i, hoechstens);
        var teile = new List<List<Einheit>>();
        var aktuell = new List<Einheit>();
        int? rundeAktuell = null;
        foreach (var einheit in einheiten)
        {
            // A unit outside every round counts as round 0, so consecutive such units share one
            // block.
            var runde = runden.FirstOrDefault(r => r.Enthaelt(einheit.Erste.Sekunde))?.Nummer ?? 0;
            // A block is split only where the round number changes between adjacent units, so a
            // round that appears twice non-adjacently forms two blocks.
            if (rundeAktuell is { } alt && runde != alt && aktuell.Count > 0)
            {
                // Erst jede Runde für sich: gleichmaessig würde sonst über den Umbruch hinweg gleichen
                teile.AddRange(Teilen(aktuell));
                aktuell = new List<Einheit>();
            }
            rundeAktuell = runde;
            aktuell.Add(einheit);
        }
        if (aktuell.Count > 0)
            teile.AddRange(Teilen(aktuell));
        return teile;
    }

    /// <summary>Auf wie viele Shorts die Momente kommen, wenn man sie der Reihe nach bis zur Obergrenze füllt.</summary>
    public static int Mindestens(IEnumerable<Kampfmoment> momente, Highlightplan plan, int hoechstens) =>
        DerReiheNach(Schnittplan.Einheiten(momente, plan), hoechstens).Count;

    /// <summary>Die Zeilen so auf die Shorts verteilen, dass keiner überläuft.</summary>
    /// <param name="anzahl">Shorts, die es mindestens geben soll. Ohne Angabe genügt, was die Obergrenze erzwingt.</param>
    public static List<List<Kampfmoment>> Gleichmaessig(IEnumerable<Kampfmoment> momente, Highlightplan plan, int hoechstens,
        int anzahl = 0)
        => Flach(Gleichmaessig(Schnittplan.Einheiten(momente, plan), hoechstens, anzahl));

    /// <summary>Die Einheiten so auf die Shorts verteilen, dass keiner überläuft — zusammenhängend, immer von oben nach unten.</summary>
    public static List<List<Einheit>> Gleichmaessig(IReadOnlyList<Einheit> einheiten, int hoechstens, int anzahl = 0)
    {
        var liste = einheiten.ToList();
        if (liste.Count == 0)
            return new List<List<Einheit>>();
        // Mindestens so viele Shorts, wie die Obergrenze schon erzwingt; darüber hinaus probieren
        var n = Math.Clamp(Math.Max(anzahl, DerReiheNach(liste, hoechstens).Count), 1, liste.Count);
        // Tries shard counts upward from n and takes the first split Verteilen accepts. The loop
        // ends at one unit per short at most, so it terminates even on huge units.
        List<List<Einheit>> Gefunden() { for (; n <= liste.Count; n++) { if (Verteilen(liste, hoechstens, n) is { } t) return t; } return null; }
        // If no count up to one short per unit works, every unit becomes its own short as the last
        // resort.
        return Gefunden() ?? liste.Select(e => new List<Einheit> { e }).ToList();
    }

    private static List<List<Einheit>> Verteilen(List<Einheit> liste, int hoechstens, int n)
    {
        var teile = new List<List<Einheit>>();
        var rest = liste.Sum(e => e.Dauer);
        var pos = 0;
        for (var i = 0; i < n; i++)
        {
            var verbleibend = n - i;
            // Durch so viele Shorts, wie noch übrig sind: immer schön glatt über alle verteilt.
            var ziel = rest / verbleibend;
            var teil = new List<Einheit>();
            var laenge = 0.0;
            while (pos < liste.Count)
            {
                var dauer = liste[pos].Dauer;
                // Nur so viele an einen Short, dass die übrigen noch je einen abbekommen
                if (liste.Count - pos <= verbleibend - 1 && teil.Count > 0)
                    break;
                // Aufhören, wenn die Obergrenze überschritten oder die Wunschlänge mehr als zur Hälfte überschritten wäre
                if (teil.Count > 0 && (laenge + dauer > hoechstens + 0.001 || (verbleibend > 1 && laenge + dauer / 2.0 > ziel)))
                    break;
                teil.Add(liste[pos]);
                laenge += dauer;
                pos++;
            }
            rest -= laenge;
            teile.Add(teil);
        }
        // Units left over after n shorts mean this n is too small, and the caller tries n + 1.
        if (pos < liste.Count)
            return null;   // So viele sind zu wenig
        if (teile.Any(t => t.Count == 0))
            return null;   // Einen Short ohne Inhalt gibt es nicht
        // A short over the limit is rejected only when it holds several units; a single unit
        // longer than the limit is accepted alone.
        var zuLang = teile.Any(t => t.Sum(e => e.Dauer) > hoechstens + 0.001 && t.Count > 1);
        return zuLang ? null : teile;     // Ein Moment, der allein zu lang ist, geht nicht anders als sein eigener Short
    }

    private static List<List<Kampfmoment>> Flach(List<List<Einheit>> teile) =>
        teile.Select(t => t.SelectMany(e => e.Momente).ToList()).ToList();

    /// <summary>Die Momente nach ihrer zugewiesenen Nummer in Shorts aufteilen. Alle ohne Nummer geben keine.</summary>
    public static List<List<Einheit>> Gruppen(IReadOnlyList<Einheit> einheiten, int mindestens = 0)
    {
        var zugeteilt = einheiten.Where(e => e.Erste.ShortNummer > 0).ToList();
        // The group count is the larger of mindestens (at least 1) and the highest assigned
        // number, so empty groups can exist for unused numbers below the maximum.
        var anzahl = Math.Max(Math.Max(1, mindestens), zugeteilt.Count == 0 ? 0 : zugeteilt.Max(e => e.Erste.ShortNummer));
        var gruppen = Enumerable.Range(0, anzahl).Select(_ => new List<Einheit>()).ToList();
        foreach (var einheit in zugeteilt)
            gruppen[einheit.Erste.ShortNummer - 1].Add(einheit);
        return gruppen;
    }

    /// <summary>Den Momenten die Gruppen als Shortnummern zuteilen.</summary>
    public static void Zuteilen(IReadOnlyList<IReadOnlyList<Kampfmoment>> teile)
    {
        for (var s = 0; s < teile.Count; s++)
            foreach (var m in teile[s])
                m.ShortNummer = s + 1;
    }

    /// <summary>
    /// Momente ohne Short dem Short ihres Vorgängers zuteilen, sonst dem ihres Nachfolgers. Ist noch gar keiner
    /// zugeteilt, werden alle der Reihe nach auf die Shorts verteilt.
    /// </summary>
    public static bool Nachziehen(IReadOnlyList<Kampfmoment> momente, Highlightplan plan, int hoechstens)
    {
        var sortiert = momente.OrderBy(m => m.Sekunde).ToList();
        // With no assignments at all, the sequential fill assigns fresh numbers. An empty list
        // reports no change.
        if (sortiert.All(m => m.ShortNummer == 0))
        {
            // Noch nichts zugeteilt: der Reihe nach verteilen
            if (sortiert.Count == 0) return false;
            Zuteilen(DerReiheNach(sortiert, plan, hoechstens));
            return true;
        }
        var geaendert = false;
        for (var i = 0; i < sortiert.Count; i++)
        {
            if (sortiert[i].ShortNummer > 0) continue;
            // An unassigned moment joins the nearest assigned predecessor in time, otherwise the
            // nearest successor. Assignments made earlier in this loop count as predecessors, so
            // runs of unassigned moments all take the same number.
            var davor = sortiert.Take(i).LastOrDefault(m => m.ShortNummer > 0);
            var dahinter = sortiert.Skip(i + 1).FirstOrDefault(m => m.ShortNummer > 0);
            // The 1 is only a fallback; it is unreachable here because at least one moment is
            // assigned.
            sortiert[i].ShortNummer = davor?.ShortNummer ?? dahinter?.ShortNummer ?? 1;
            geaendert = true;
        }
        // Angleichen runs even when nothing was filled in, and either change reports true.
        return Schnittplan.Angleichen(Schnittplan.Einheiten(sortiert, plan)) || geaendert;
    }

    /// <summary>Die Momente nach ihrer zugewiesenen Nummer in Shorts aufteilen. Alle ohne Nummer geben keine.</summary>
    public static List<List<Kampfmoment>> Gruppen(IEnumerable<Kampfmoment> momente, int mindestens = 0)
    {
        // Sorting by second keeps each group in time order regardless of input order.
        var zugeteilt = momente.Where(m => m.ShortNummer > 0).OrderBy(m => m.Sekunde).ToList();
        var anzahl = Math.Max(
            Math.Max(1, mindestens),
            zugeteilt.Count == 0 ? 0 : zugeteilt.Max(m => m.ShortNummer));
        var gruppen = Enumerable.Range(0, anzahl).Select(_ => new List<Kampfmoment>()).ToList();
        foreach (var moment in zugeteilt)
            gruppen[moment.ShortNummer - 1].Add(moment);
        return gruppen;
    }

    /// <summary>
    /// Einen Short aus der Zählung nehmen: seine Momente ohne Nummer, die nachfolgenden rücken auf.
    /// Ohne das Aufrücken blieben danach Lücken in der Zählung.
    /// </summary>
    public static void Herausnehmen(IEnumerable<Kampfmoment> momente, int nummer)
    {
        foreach (var m in momente)
        {
            // The removed short's moments become unassigned (0), and every higher number moves
            // down by one so numbering stays gap-free.
            if (m.ShortNummer == nummer)
                m.ShortNummer = 0;
            else if (m.ShortNummer > nummer)
                m.ShortNummer--;
        }
    }

    /// <summary>Kurze Zusammenfassung zur Auswahl von Highlights.</summary>
    public static string Bilanz(IReadOnlyList<Kampfmoment> momente, Highlightplan plan, int hoechstens,
        IReadOnlyList<Ereignisart> arten = null, Grundmarken grund = null)
    {
        // The plan is bounded first so that lengths and counts use the same values as the actual
        // cut.
        plan = plan.Gebaendigt();
        if (momente.Count == 0)
            return Sprache.T("Keine Marke für ein Short.");
        var kills = momente.Count(m => m.Art == Momentart.Kill);
        var tode = momente.Count(m => m.Art == Momentart.Tod);
        var sonstige = momente.Count - kills - tode;

        var laengen = Schnittplan.Einheiten(momente, plan);
        var gesamt = laengen.Sum(e => e.Dauer);
        var ueberschneidungen = Schnittplan.Ueberschneidungen(laengen);

        // Alle gleich lang → Anzahl mal Länge; verschieden lang → nur die Summe.
        var voneinander = ueberschneidungen > 0
            ? new List<double> { -1, -2 }   // überlappen sich → jeder trägt seine eigene Länge
            : momente.Select(m => Math.Round(m.Dauer(plan))).Distinct().ToList();
        grund ??= Grundmarken.Beide;
        var zeilen = new List<string>();
        if (grund.Zeigen(Momentart.Kill, kills))
            zeilen.Add(Sprache.T("{0} K", kills));
        if (grund.Zeigen(Momentart.Tod, tode))
            zeilen.Add(Sprache.T("{0} T", tode));
        // If neither kills nor deaths are shown, the total of other marks is printed, even when it
        // is 0, so the summary line is never empty.
        if (sonstige > 0 || zeilen.Count == 0)
            zeilen.Add(Sprache.T(zeilen.Count == 0 ? "{0} Marken" : "{0} weitere", sonstige));
        var erste = new List<string> { string.Join(" / ", zeilen) };

        erste.Add(voneinander.Count == 1
            ? $"{momente.Count} × {voneinander[0]:0} s = {gesamt:0} s"
            : Sprache.T("{0} Marken = {1:0} s", momente.Count, gesamt)
              + (ueberschneidungen > 0 ? " " + Sprache.T(ueberschneidungen == 1 ? "({0} Überschneidung)" : "({0} Überschneidungen)", ueberschneidungen) : ""));

        var mindestens = Mindestens(momente, plan, hoechstens);
        erste.Add(voneinander.Count == 1
            ? Sprache.T(mindestens == 1 ? "{0} je Short → {1} Short" : "{0} je Short → {1} Shorts", Math.Max(1, (int)(hoechstens / Math.Max(1.0, voneinander[0]))), mindestens)
            : Sprache.T(mindestens == 1 ? "mindestens {0} Short" : "mindestens {0} Shorts", mindestens));
        return string.Join(" · ", erste);
    }
}
