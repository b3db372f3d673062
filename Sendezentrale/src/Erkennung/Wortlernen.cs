using Sendezentrale.Highlights;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Lernt aus Beispielrunden die Worte, die in den meisten davon wiederkehren – ohne Worte mit
/// Ziffern, ohne zu kurze Worte und ohne Teile der Kämpfernamen.
/// </summary>
public static class Wortlernen
{
    /// <summary>Hoechstens so viele Worte einer Runde.</summary>
    public const int Hoechstens = 4;

    /// <summary>
    /// In welchem Anteil der Beispiele ein Wort vorkommen muss – nicht in jedem, aber in
    /// wenigstens zwei.
    /// </summary>
    public const double Anteil = 0.6;

    /// <summary>Mindestzahl an Buchstaben eines Wortes.</summary>
    public const int Mindestbuchstaben = 4;

    /// <summary>
    /// Leitet aus Beispielen und Namen die Worte ab. <paramref name="texte"/> ist jedes Beispiel als
    /// die Zeilen seiner Runde; <paramref name="namen"/> sind die Kämpfernamen, die als Worte
    /// gesperrt werden. Ein leeres Ergebnis heißt: nichts, worauf sich achten ließe.
    /// </summary>
    public static IReadOnlyList<string> Lernen(
        IReadOnlyList<IReadOnlyList<string>> texte,
        IEnumerable<string>? namen = null)
    {
        // With fewer than two examples no word could meet the two-round minimum below, so nothing
        // is learned.
        if (texte.Count < 2)
        {
            return [];
        }

        var gesperrt = Namensteile(namen ?? []);

        // normalisiert je Wort: In wie vielen Beispielen kommt es vor, und in welchen Schreibweisen
        // wie oft
        var faelle = new Dictionary<string, (int rundenTreffer, Dictionary<string, int> formen)>(StringComparer.Ordinal);
        foreach (var zeilen in texte)
        {
            // Counts each normalized word at most once per example, so a word repeated within one
            // round does not inflate its round count.
            var gesehenInDieserRunde = new HashSet<string>(StringComparer.Ordinal);
            foreach (var wort in zeilen.SelectMany(Rundensuche.Worte))
            {
                // Words with digits are skipped, since scores, times and counts change from round
                // to round.
                if (wort.Any(char.IsDigit))
                {
                    continue;
                }

                if (wort.Count(char.IsLetter) < Mindestbuchstaben)
                {
                    continue;
                }

                var normal = Feeddeutung.Normalisieren(wort);
                // Name parts are checked before the per-round set is updated, so a blocked word
                // never takes a place in it.
                if (Gesperrt(normal, gesperrt) || !gesehenInDieserRunde.Add(normal))
                {
                    continue;
                }

                (int rundenTreffer, Dictionary<string, int> formen) fall = faelle.TryGetValue(normal, out var bisher) ? bisher : (0, new Dictionary<string, int>(StringComparer.Ordinal));
                // The raw spelling is tallied separately so the most common written form can be
                // returned, not the normalized one.
                fall.formen[wort] = fall.formen.GetValueOrDefault(wort) + 1;
                // The tuple is written back because it is a value type; the form dictionary is
                // shared, only the round count needs storing.
                faelle[normal] = (fall.Item1 + 1, fall.formen);
            }
        }

        // At least two rounds are always required, even where 60 % would round lower: with 3
        // examples, ceiling of 1.8 gives 2; with 10 examples it gives 6.
        var noetig = Math.Max(2, (int)Math.Ceiling(texte.Count * Anteil));
        // Ties are broken by longer word, then ordinal text, so the same examples always give the
        // same list.
        return faelle
            .Where(z => z.Value.rundenTreffer >= noetig)
            .OrderByDescending(z => z.Value.rundenTreffer)
            .ThenByDescending(z => z.Key.Length)
            .ThenBy(z => z.Key, StringComparer.Ordinal)
            .Take(Hoechstens)
            .Select(z => z.Value.formen
                .OrderByDescending(f => f.Value)
                .ThenByDescending(f => f.Key.Count(char.IsUpper)) // im Zweifel mit Großbuchstaben
                .First().Key)
            .ToList();
    }

    /// <summary>
    /// Die Namensteile als normalisierte Worte – der ganze Name, der Name ohne Kürzel, was in
    /// eckigen Klammern steht, und die einzelnen Teile ab drei Zeichen.
    /// </summary>
    public static IReadOnlyList<string> Namensteile(IEnumerable<string> namen)
    {
        var teile = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in namen.Where(n => n.Trim().Length > 0))
        {
            teile.Add(Feeddeutung.Normalisieren(name));
            teile.Add(Feeddeutung.Normalisieren(Feeddeutung.OhneKuerzel(name)));

            // Walks every bracketed part in turn, so a name with two tags yields both contents.
            for (var v = name; ;)
            {
                var ab = v.IndexOf('[');
                if (ab < 0)
                {
                    break;
                }

                var bis = v.IndexOf(']', ab);
                // An opening bracket without a closing one ends the walk; the rest of the name is
                // still split below.
                if (bis <= 0)
                {
                    break;
                }

                teile.Add(Feeddeutung.Normalisieren(v[(ab + 1)..bis]));
                // Continues after the closing bracket so the next pair is found.
                v = v[(bis + 1)..];
            }

            foreach (var teil in name.Split([' ', '\t', '[', ']', '_', '-', '.'],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                var normal = Feeddeutung.Normalisieren(teil);
                // Parts shorter than three characters are skipped here, since short fragments
                // would block too many ordinary words.
                if (normal is { Length: >= 3 })
                {
                    teile.Add(normal);
                }
            }
        }

        // Single characters are dropped even from whole names or bracket contents, as they would
        // block almost everything through equality.
        teile.RemoveWhere(t => t.Length < 2);
        return teile.ToList();
    }

    /// <summary>
    /// Ob ein Wort als Bezeichnung einer Runde nichts taugt: es gleicht einem Namensteil, enthält
    /// einen längeren, steckt in ihm oder weicht nur wenig von ihm ab.
    /// </summary>
    public static bool Gesperrt(string wortNormalisiert, IReadOnlyList<string> namensteile)
    {
        // An empty word is never blocked; otherwise it would be contained in every part.
        if (wortNormalisiert.Length == 0)
        {
            return false;
        }

        foreach (var teil in namensteile)
        {
            if (wortNormalisiert == teil)
            {
                return true;
            }

            // Containment only counts for parts of four or more characters, and the word must have
            // at least three to count as contained in a part.
            if (teil.Length >= 4 &&
                (wortNormalisiert.Contains(teil, StringComparison.Ordinal) ||
                 (teil.Contains(wortNormalisiert, StringComparison.Ordinal) && wortNormalisiert.Length >= 3)))
            {
                return true;
            }

            // fast gleich lang und nur wenig verschieden – wohl derselbe Name, verlesen
            if (teil.Length >= 5 && Math.Abs(teil.Length - wortNormalisiert.Length) <= 1 &&
                Feeddeutung.Abstand(wortNormalisiert, teil) <= (int)Math.Floor(teil.Length * 0.2))
            {
                return true;
            }
        }

        return false;
    }
}
