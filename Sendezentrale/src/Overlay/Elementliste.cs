namespace Sendezentrale.Overlay;

/// <summary>
/// Abfragen und Änderungen an der Elementliste eines Designs.
/// </summary>
public static class Elementliste
{
    /// <summary>
    /// Die Elemente, die in genau dieser Szene zu sehen sind, in ihrer
    /// Zeichenreihenfolge.
    /// </summary>
    public static IReadOnlyList<Designelement> InSzene(IEnumerable<Designelement> elemente, string? szene)
        => elemente.Where(e => e.InSzene(szene)).ToList();

    public static Designelement? Finden(IEnumerable<Designelement> elemente, string? kennung)
    {
        // Null, empty or whitespace-only keys never match any element.
        if (kennung is null || kennung.Trim().Length == 0) return null;
        var k = kennung;
        return elemente.FirstOrDefault(e => string.Equals(e.Kennung, k.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Schritte relativ zur Position; geklemmt, nie außerhalb.</summary>
    /// <param name="sichtbar">
    /// Wenn gesetzt, zählen nur Einträge als Schritt, für die es wahr ist; das
    /// Element landet hinter (oder vor) dem letzten so gezählten Eintrag.
    /// </param>
    public static void Verschieben(List<Designelement> elemente, Designelement element, int schritte, Func<Designelement, bool>? sichtbar = null)
    {
        var pos = elemente.IndexOf(element);
        if (pos < 0 || schritte == 0) return;
        if (sichtbar is not null)
        {
            // Only visible entries use up steps; hidden ones are passed over, so the element ends
            // up beside the last visible entry it reached.
            var zeichen = Math.Sign(schritte);
            var anker = element;
            for (var n = pos + zeichen; n >= 0 && n < elemente.Count && Math.Abs(schritte) > 0; n += zeichen)
            {
                if (!sichtbar(elemente[n])) continue;
                anker = elemente[n];
                schritte -= zeichen;
            }
            // If no visible entry lies in that direction, the list stays unchanged.
            if (ReferenceEquals(anker, element)) return;          // keine sichtbare Stelle weit genug
            elemente.RemoveAt(pos);
            // The anchor's index is looked up after the removal, because the removal shifts every
            // later index by one.
            var stelle = elemente.IndexOf(anker);
            elemente.Insert(zeichen > 0 ? stelle + 1 : stelle, element);
            return;
        }
        // Without a filter, the target is clamped to the list range; for example, position 1 moved
        // by -5 becomes 0.
        var ziel = Math.Clamp(pos + schritte, 0, elemente.Count - 1);
        if (ziel == pos) return;
        elemente.RemoveAt(pos);
        elemente.Insert(ziel, element);
    }

    /// <summary>Die Elemente, die <i>ausschließlich</i> in diesem Szene zu sehen sind.</summary>
    public static IReadOnlyList<Designelement> NurIn(IEnumerable<Designelement> elemente, string szene)
        => elemente.Where(x => x.Szenen.Count > 0
                               && x.Szenen.All(k => string.Equals(k, szene, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// Nimmt eine Szene aus dem Design und räumt auf, was nur in ihr zu sehen
    /// war.
    /// </summary>
    public static IReadOnlyList<Designelement> SzeneEntfernen(Overlaydesign d, Designszene s)
    {
        var entfallen = NurIn(d.Elemente, s.Kennung);
        // The affected elements are collected before the scene is removed, so that the list is
        // based on the old assignments.
        d.Szenen.Remove(s);
        foreach (var el in entfallen)
        {
            if (el.IstEbene) d.Ebenen.RemoveAll(x => x.Kennung == el.EbenenKennung);
            d.Elemente.Remove(el);
        }
        if (entfallen.Any(x => x.IstEbene)) Designmodellumzug.EbenenAbgleichen(d);
        // Andere Elemente können noch auf die gestrichene Szene verweisen.
        Aufraeumen(d.Elemente, d.Szenen);
        return entfallen;
    }

    /// <summary>
    /// Verschiebt das Element um <paramref name="schritt"/> Prozent nach rechts
    /// und unten — Lage des Elements und seine freien Plätze gemeinsam, jeweils
    /// am Rand begrenzt.
    /// </summary>
    public static void Versetzen(Designelement kopie, double schritt = 3.0)
    {
        if (kopie.Lage is { } l)
        {
            (double x, double y) = l.AlsProzent();
            // The position is set as percentages clamped to 0..100; for example, 98.5 plus 3 gives
            // 100.
            kopie.Lage = new Lage { X = Math.Round(Math.Clamp(x + schritt, 0, 100), 2), Y = Math.Round(Math.Clamp(y + schritt, 0, 100), 2) };
        }
        if (kopie.Plaetze is null) return;
        foreach (var platz in kopie.Plaetze.Values.Where(p => p.IstFrei))
        {
            // Free places are kept inside the frame: with a width of 40, X stays at 60 or less.
            platz.X = Math.Round(Math.Clamp(platz.X + schritt, 0, Math.Max(0, 100 - platz.Breite)), 2);
            platz.Y = Math.Round(Math.Clamp(platz.Y + schritt, 0, Math.Max(0, 100 - platz.Hoehe)), 2);
        }
    }

    /// <summary>
    /// Räumt ein, was zu nichts mehr führt: Szenenzuordnungen, „hängt an"-
    /// Verweise auf fehlende Elemente und Zielszenen, die es nicht gibt. Gibt
    /// die Zahl der entfernten Einträge zurück.
    /// </summary>
    public static int Aufraeumen(List<Designelement> elemente, IEnumerable<Designszene> szenen)
    {
        // Both sets are built before the loop, so clearing a reference inside the loop does not
        // change what later elements are checked against.
        var bekannte = szenen.Select(s => s.Kennung).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var vorhanden = elemente.Select(e => e.Kennung).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entfernt = 0;
        foreach (var e in elemente)
        {
            var vorher = e.Szenen.Count;
            // Also removes duplicate scene keys that differ only in case; each removed entry
            // counts toward the result.
            e.Szenen = e.Szenen.Where(bekannte.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            entfernt += vorher - e.Szenen.Count;
            if (e.HaengtAn.Trim().Length > 0 && !vorhanden.Contains(e.HaengtAn.Trim()))
            {
                e.HaengtAn = string.Empty;
                entfernt++;
            }
            // Wie "hängt an": eine Zielszene, die ins Leere führt, geht fort.
            var ziel = e.ZielSzene.Trim();
            // VorigeSzene is a fixed value meaning the previous scene, so it stays even though no
            // scene has that key.
            if (ziel.Length > 0 && ziel != Designelement.VorigeSzene && !bekannte.Contains(ziel))
            {
                e.ZielSzene = string.Empty;
                entfernt++;
            }
        }
        return entfernt;
    }
}
