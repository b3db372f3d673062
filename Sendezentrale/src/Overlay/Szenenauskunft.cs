namespace Sendezentrale.Overlay;

/// <summary>
/// Auskunft aus dem Design: welche Szenen es gibt, welcher Rolle sie dienen, welche Kamera
/// wo liegt und wo das Spielfeld steht.
/// </summary>
/// <remarks>
/// Die Steuerung fragt hier statt sich eigene Namenslisten zurechtzulegen; sonst wohnen die
/// Namen an zwei Stellen, und wer eine Szene im Design umbenennt, findet sie in der Mischung
/// nicht mehr.
/// </remarks>
public static class Szenenauskunft
{
    /// <summary>Alle im Design genutzten Szenennamen.</summary>
    public static IReadOnlyList<string> Namen(Overlaydesign d) =>
        d.Szenen.Select(s => s.Name.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Die eine Szene für eine Rolle, leer, wenn es sie nicht gibt.</summary>
    public static string FuerRolle(Overlaydesign d, string rolle) =>
        Szenenliste.Gueltige(d.Szenen, rolle)?.Name.Trim() ?? string.Empty;

    /// <summary>Alle Szenen einer Rolle; bei Livekamera also die Blenden dieser Kamera (siehe <see cref="Szenenliste.Varianten"/>).</summary>
    public static IReadOnlyList<string> AlleFuerRolle(Overlaydesign d, string rolle)
        => [.. Szenenliste.Varianten(d.Szenen, rolle).Select(s => s.Name.Trim()).Where(s => s.Length > 0)];

    /// <summary>Die Rolle einer Szene anhand ihres Namens, <see langword="null"/>, wenn es sie nicht gibt.</summary>
    public static string? RolleVon(Overlaydesign d, string szene)
    {
        var n = (szene ?? string.Empty).Trim();
        if (n.Length == 0) return null;
        // The match ignores case and surrounding spaces, and the first scene whose trimmed name
        // matches wins when several do.
        var hit = d.Szenen.FirstOrDefault(x => string.Equals(x.Name.Trim(), n, StringComparison.OrdinalIgnoreCase));
        return hit?.Rolle;
    }

    /// <summary>Wie <see cref="FuerRolle"/>; wenn es die nicht gibt, gilt der Ersatz.</summary>
    public static string FuerRolleOder(Overlaydesign d, string rolle, string ersatz)
    {
        var gefunden = FuerRolle(d, rolle);
        // An empty result counts as missing, so a scene whose name is only spaces also falls back
        // to the replacement.
        return gefunden.Length > 0 ? gefunden : ersatz;
    }

    /// <summary>
    /// Alle Kameras, die im Design vorkommen, mit ihrer Quelle.
    /// </summary>
    /// <param name="d">Das Design.</param>
    /// <param name="ausDenEinstellungen">Quelle, die gilt, wenn im Design keine steht.</param>
    public static IReadOnlyList<string> Kameraquellen(Overlaydesign d, string ausDenEinstellungen)
    {
        // Only switched-on camera elements with a non-blank source count; duplicates that differ
        // only in case collapse to the first spelling seen.
        var liste = d.Elemente.Where(e => e.Typ == "kamera" && e.An && e.Quelle.Trim().Length > 0)
                              .Select(e => e.Quelle.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The settings source is used only when the design names no camera source at all, not
        // merged with the design's sources.
        if (liste.Count > 0) return liste;
        var alt = (ausDenEinstellungen ?? string.Empty).Trim();
        // With no design source and a blank settings source the list is empty, so Kameras then
        // yields no entries.
        return alt.Length > 0 ? [alt] : [];
    }

    /// <summary>Alle Szenennamen, in denen ein eingeschaltetes, passendes Element sitzt.</summary>
    private static List<string> SzenenMit(Overlaydesign d, Func<Designelement, bool> passt)
    {
        // The set holds scene identifiers, not names, and compares them ignoring case.
        var kennungen = d.Elemente.Where(e => e.An && passt(e))
                                  .SelectMany(e => e.Szenen).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Die Bildschirmszene nur als Kennung auf einem Element gilt überall und zählt deshalb
        // nicht als eigene Aussage; sonst taucht der Schirm in jeder Liste auf.
        return [.. d.Szenen.Where(s => s.Rolle != "bild" && kennungen.Contains(s.Kennung) && s.Name.Trim().Length > 0)
                           .Select(s => s.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Alle Spielfeld-Szenen, für die Liste unter den Schaltflächen. Ohne Design kommt der gespeicherte Name.</summary>
    public static IReadOnlyList<string> Spielszenen(Overlaydesign d, string liveErsatz)
    {
        // As soon as any field element exists, even a switched-off one, the live scenes are no
        // longer consulted, and the result may then be empty.
        if (d.Elemente.Any(e => e.Typ == "spiel"))
            return SzenenMit(d, e => e.Typ == "spiel");
        var live = AlleFuerRolle(d, "live");
        // With neither field elements nor live scenes the stored name is returned as is, untrimmed
        // and possibly empty.
        return live.Count > 0 ? live : [liveErsatz];
    }

    /// <summary>Alle Szenen, in denen ein Element sitzt.</summary>
    public static IReadOnlyList<string> SzenenVon(Overlaydesign d, Designelement el)
        => SzenenMit(d, e => ReferenceEquals(e, el));

    /// <summary>Ob ein Kamera-Element von derselben Quelle ist wie die der Mischung.</summary>
    /// <remarks>Liegt eine Kamera in mehreren Szenen, haben alle dieselbe Quelle, also spielt keine Rolle, welche Szene gerade erzeugt wird.</remarks>
    internal static bool Passt(Designelement e, string quelle, string ausDenEinstellungen)
    {
        if (e.Typ != "kamera") return false;
        var q = e.Quelle.Trim();
        // A camera without its own source stands for the settings source, so it matches that
        // source just as an explicit entry would.
        return string.Equals(q.Length > 0 ? q : (ausDenEinstellungen ?? string.Empty).Trim(), quelle.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Alle Kombinationen aus Szene und Kamera, die es im Design gibt — also je Kamera die
    /// Blenden, in denen sie erscheint. Liegt eine Kamera in keiner Szene, gilt die Ersatzszene.
    /// </summary>
    /// <remarks>
    /// Liegt dieselbe Kamera in mehreren Szenen, gibt es für jede einen eigenen Eintrag.
    /// </remarks>
    public static IReadOnlyList<(string Szene, string Quelle)> Kameras(
        Overlaydesign d, string ausDenEinstellungen, string liveErsatz)
    {
        var quellen = Kameraquellen(d, ausDenEinstellungen);
        var liste = new List<(string Szene, string Quelle)>();
        foreach (var q in quellen)
        {
            // The source comes from Kameraquellen, so an element with a blank source matches it
            // only when the settings source is used.
            var szenen = SzenenMit(d, e => Passt(e, q, ausDenEinstellungen));
            // A camera that appears in no scene is still listed once, under the fallback scene.
            var ohneKennung = szenen.Count > 0 ? szenen : [liveErsatz];
            liste.AddRange(ohneKennung.Select(s => (s, q)));
        }
        return liste;
    }

    /// <summary>Ob die Kamera in einer Szene vorkommt — für die Ersetzungsmeldung an die Mischung.</summary>
    public static bool KameraIn(Overlaydesign d, string szene, string quelle, string ausDenEinstellungen)
        => SzenenMit(d, e => Passt(e, quelle, ausDenEinstellungen)).Contains(szene.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Kennung einer Szene anhand ihres Namens (leer, wenn es sie nicht gibt).</summary>
    public static string? Kennung(Overlaydesign d, string szene)
        => d.Szenen.FirstOrDefault(x => string.Equals(x.Name.Trim(), szene.Trim(), StringComparison.OrdinalIgnoreCase))?.Kennung;

    /// <summary>Das Element der Kameraanzeige in einer Szene und sein Rechteck.</summary>
    public static (Designelement Element, Rechteck Feld)? KameraFeld(Overlaydesign d, string szene, string quelle, string ausDenEinstellungen)
    {
        var kennung = Kennung(d, szene);
        if (kennung is null) return null;
        // Elements are tried in design order; one with no computable rectangle is skipped in
        // favour of the next match.
        foreach (var e in d.Elemente.Where(e => e.An && e.InSzene(kennung) && Passt(e, quelle, ausDenEinstellungen)))
            if (Layoutrechner.RechteckVon(d, e, kennung) is { } feld) return (e, feld);
        return null;
    }

    /// <summary>Das Spielfelds-Element einer Szene, sonst irgendeines (für Größe und Lage).</summary>
    public static Designelement? SpielElement(Overlaydesign d, string szene)
    {
        var kennung = Kennung(d, szene);
        // The fallback may return a switched-off field element or one from another scene; it
        // serves only for size and position.
        return d.Elemente.FirstOrDefault(e => e.Typ == "spiel" && e.An && kennung is not null && e.InSzene(kennung))
               ?? d.Elemente.FirstOrDefault(e => e.Typ == "spiel");
    }

    /// <summary>Die Lage der Kameraanzeige in einer Szene — die der Live-Anzeige bzw. die der Vorgabe.</summary>
    public static Lage? KameraLage(Overlaydesign d, string szene, string quelle, string ausDenEinstellungen)
    {
        var s = d.Szenen.FirstOrDefault(x => string.Equals(x.Name.Trim(), szene.Trim(), StringComparison.OrdinalIgnoreCase));
        var el = s is null ? null
            : d.Elemente.FirstOrDefault(e => e.An && e.InSzene(s.Kennung) && Passt(e, quelle, ausDenEinstellungen) && e.Lage is not null);
        // A scene name that is unknown, or a camera without its own position, falls back to the
        // default position for cameras.
        return el?.Lage ?? Elementlage.Von(d, "kamera");
    }
}
