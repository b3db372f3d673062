namespace Sendezentrale.Erkennung;

/// <summary>
/// Decides when a run may stop: every event must have been found at least the target number of
/// times.
/// </summary>
public static class Stoppregel
{
    /// <summary>Die offenen Ereignisse: die, deren Zahl unterhalb der Mindestzahl liegt.</summary>
    public static IReadOnlyList<string> Offen(IEnumerable<string> ereignisse,
        IReadOnlyDictionary<string, int> zaehler, int ziel) =>
        ereignisse.Where(e => zaehler.GetValueOrDefault(e) < ziel).ToList();

    /// <summary>Ob jedes Ereignis die Mindestzahl erreicht hat.</summary>
    public static bool Erreicht(IEnumerable<string> ereignisse,
        IReadOnlyDictionary<string, int> zaehler, int ziel) => Offen(ereignisse, zaehler, ziel).Count == 0;
}
