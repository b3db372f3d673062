namespace Sendezentrale.Highlights;

/// <summary>
/// Ist ein gemerkter Moment sein eigenes Doppel – derselbe Vorgang, den die Aufnahme kurz darauf noch einmal
/// hergibt?
/// </summary>
public static class Doppelpruefung
{
    /// <summary>Wie weit ein gemerkter Moment liegen darf, damit er als dieselbe Stelle gilt.</summary>
    public const double Fenster = 20;

    /// <summary>
    /// Der Name des Gegners aus der Quelle: was hinter einem führenden <c>→ </c> oder <c>← </c> steht.
    /// Ein Ereignis trägt seinen Namen als Quelle, und der zählt selbst.
    /// </summary>
    public static string Gegner(Kampfmoment m)
    {
        // The prefix is two characters, the arrow and a space, so [2..] cuts off exactly that.
        if (m.Quelle.StartsWith("→ ", StringComparison.Ordinal) || m.Quelle.StartsWith("← ", StringComparison.Ordinal))
            return m.Quelle[2..].Trim();
        return m.Art == Momentart.Ereignis ? m.Quelle : string.Empty;
    }

    /// <summary>
    /// Ob zwei Zeichenketten sicher dasselbe meinen: gleich, einander als Anfang enthaltend, mit einem
    /// langen gemeinsamen Stück oder mit kleinem Abstand.
    /// </summary>
    public static bool Sicher(string a, string b, bool namen = true)
    {
        if (a.Length == 0 || b.Length == 0)
            return false;
        if (a == b)
            return true;
        if (!namen)
            return Feeddeutung.Abstand(a, b) <= (int)Math.Floor(Math.Max(a.Length, b.Length) * 0.2);

        var k = Math.Min(a.Length, b.Length);
        if (k >= 3 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal)))
            return true;
        if (GemeinsamesStueck(a, b) >= 5)
            return true;
        // Strings of 3 or more characters always allow at least one edit. For example, "abc"
        // against "abd" is accepted.
        var erlaubt = Math.Max(k >= 3 ? 1 : 0, (int)Math.Floor(Math.Max(a.Length, b.Length) * 0.2));
        return Feeddeutung.Abstand(a, b) <= erlaubt;
    }

    /// <summary>
    /// Ob zwei Zeichenketten möglicherweise dasselbe meinen – großzügiger als <see cref="Sicher"/>.
    /// </summary>
    public static bool Moeglich(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
            return false;
        if (Sicher(a, b))
            return true;
        // Looser than Sicher: the same first three characters, a common run of 4, or edit distance
        // up to 40% rounded up, which is 4 for 10 characters.
        return (a.Length >= 3 && b.Length >= 3 && string.CompareOrdinal(a, 0, b, 0, 3) == 0)
            || GemeinsamesStueck(a, b) >= 4
            || Feeddeutung.Abstand(a, b) <= (int)Math.Ceiling(Math.Max(a.Length, b.Length) * 0.4);
    }

    /// <summary>
    /// Die Länge des längsten gemeinsamen Stücks zweier Zeichenketten.
    /// </summary>
    public static int GemeinsamesStueck(string a, string b)
    {
        var laengste = 0;
        // Longest common substring by dynamic programming, keeping only the previous row, so
        // memory grows with b.Length and time with a.Length × b.Length.
        var zeile = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            var neu = new int[b.Length + 1];
            for (var j = 1; j <= b.Length; j++)
            {
                if (a[i - 1] == b[j - 1])
                {
                    neu[j] = zeile[j - 1] + 1;
                    laengste = Math.Max(laengste, neu[j]);
                }
            }

            zeile = neu;
        }

        return laengste;
    }

    /// <summary>
    /// Genommene Momente, die ein Doppel eines früheren sein dürften, jeweils mit diesem früheren Moment.
    /// </summary>
    public static Dictionary<Kampfmoment, Kampfmoment> Verdacht(IEnumerable<Kampfmoment> momente)
    {
        // Only taken moments count, in time order, so the backward scan can stop once the gap
        // exceeds Fenster.
        var feldweis = momente.Where(m => m.Genommen).OrderBy(m => m.Sekunde).ToList();
        var ergebnis = new Dictionary<Kampfmoment, Kampfmoment>();
        for (var i = 1; i < feldweis.Count; i++)
        {
            var ziel = feldweis[i];
            // Events are never flagged as duplicates themselves, though an earlier moment of
            // another kind is still compared.
            if (ziel.KeinDoppel || ziel.Art == Momentart.Ereignis)
                continue;
            var ziegelt = Feeddeutung.Normalisieren(Gegner(ziel));
            if (ziegelt.Length == 0)
                continue;
            for (var j = i - 1; j >= 0 && ziel.Sekunde - feldweis[j].Sekunde <= Fenster; j--)
            {
                var frueher = feldweis[j];
                if (frueher.Art != ziel.Art || frueher.Ereignis != ziel.Ereignis
                    || !Moeglich(Feeddeutung.Normalisieren(Gegner(frueher)), ziegelt))
                    continue;
                // The closest earlier match wins, and each moment maps to just one predecessor.
                ergebnis[ziel] = frueher;
                break;
            }
        }

        return ergebnis;
    }
}
