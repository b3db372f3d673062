using Sendezentrale.Spiele;

namespace Sendezentrale.Spiele;

/// <summary>
/// Der Spielestand der laufenden Sendung. <see cref="Geaendert"/> meldet, dass er neu ist.
/// </summary>
public static class Spielevorrat
{
    private static readonly object Schloss = new();
    private static List<Spiel> _spiele = [];
    private static string[] _bestaetigt = [];

    public static event Action? Geaendert;

    public static IReadOnlyList<Spiel> Alle
    {
        // Returns a copy, so callers never see a later swap or change the stored list.
        get { lock (Schloss) return _spiele.ToList(); }
    }

    public static IReadOnlyList<string> Namen
    {
        get { lock (Schloss) return _spiele.Select(s => s.Name).ToList(); }
    }

    public static DateTime? Gesucht { get; private set; }

    /// <summary>
    /// Holt die Spiele neu aus dem Katalog und merkt sie sich.
    /// </summary>
    public static IReadOnlyList<Spiel> Erneuern(IEnumerable<string>? bestaetigt = null)
    {
        // A null argument keeps the last confirmed list, so callers may refresh without passing it
        // again.
        if (bestaetigt != null) _bestaetigt = bestaetigt.ToArray();
        // The catalog is read outside the lock; only the swap of the list and the comparison hold
        // it.
        var neu = Spielekatalog.Alle(null, _bestaetigt);
        bool anders;
        lock (Schloss)
        {
            // Only the names in their order count, compared ordinally: a reordered list or a case
            // change fires Geaendert, while other field changes do not.
            anders = !_spiele.Select(s => s.Name).SequenceEqual(neu.Select(s => s.Name), StringComparer.Ordinal);
            _spiele = neu;
        }
        Gesucht = DateTime.Now;
        // The event is raised after the lock is released, so a handler can read Alle or Namen
        // without blocking.
        if (anders) Geaendert?.Invoke();
        return neu;
    }

    public static void Vergessen()
    {
        lock (Schloss) _spiele = [];
        _bestaetigt = [];
        Gesucht = null;
    }
}
