namespace Sendezentrale.Overlay;

/// <summary>
/// Die Modisätze eines Designelements – in welchen Szenen des Sendeablaufs
/// (start, intro, live, pause, ende) es erscheint.
/// </summary>
public static class Modisaetze
{
    public const string NurLive = "live";
    public const string LiveUndPause = "live,pause";
    public const string Immer = "start,intro,live,pause,ende";

    /// <summary>Der Modisatz ohne die Szene "Intro": die Szenen "Start", "Pause" und "Ende" gibt es in älteren Abläufen.</summary>
    public const string ImmerAlt = "start,live,pause,ende";

    /// <summary>
    /// Ergänzt einen Modisatz um die Szene "Intro": Enthält er start, live, pause und
    /// ende, aber nicht intro, wird er zu <see cref="Immer"/>; jeder andere Modisatz
    /// bleibt unverändert.
    /// </summary>
    public static string MitIntro(string modi)
    {
        // Entries are trimmed and lower-cased before comparison, so " Live , PAUSE" and
        // "live,pause" count as the same set. Null is treated as empty.
        var s = (modi ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).ToHashSet();
        // NurLive is the single scene "live". Any set that already has intro, or lacks one of the
        // four scenes, is returned as given, with null returned as an empty string.
        if (s.Contains("intro") || !s.Contains("start") || !s.Contains(NurLive) || !s.Contains("pause") || !s.Contains("ende"))
            return modi ?? string.Empty;
        return Immer;
    }

    /// <summary>
    /// A new array is built on each access, so the display texts are translated at read time.
    /// </summary>
    public static IReadOnlyList<Modisatz> Alle => new Modisatz[]
    {
        new(NurLive, Sprachen.Sprache.T("nur live")),
        new(LiveUndPause, Sprachen.Sprache.T("live und Pause")),
        new(Immer, Sprachen.Sprache.T("immer"))
    };

    /// <summary>
    /// Ordnet einen Modisatz einem der vordefinierten zu: ab vier Szenen "immer",
    /// mit Pause "live und Pause", sonst "nur live".
    /// </summary>
    public static string Passend(string modi)
    {
        // This uses the same normalisation as MitIntro, so case, blanks and duplicate entries do
        // not change the count.
        var s = (modi ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).ToHashSet();
        // Only the number of distinct scenes counts here, not which ones they are. For example,
        // "start,live,pause,ende" gives Immer.
        if (s.Count >= 4) return Immer;
        // An empty or null set ends here and maps to NurLive.
        if (!s.Contains("pause")) return NurLive;
        return LiveUndPause;
    }

    /// <summary>Anzeigetext einer Modisatz-Kennung.</summary>
    public static string Text(string kennung)
        => Alle.FirstOrDefault(s => s.Kennung.Equals(Passend(kennung), StringComparison.OrdinalIgnoreCase))?.Text
           ?? Sprachen.Sprache.T("nur live");
}
