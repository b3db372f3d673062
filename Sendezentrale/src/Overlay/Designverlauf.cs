namespace Sendezentrale.Overlay;

/// <summary>
/// Der Verlauf des Designbearbeiters: jede Aenderung eines Designs merkt sich den Stand davor,
/// damit man zurueck und wieder vor gehen kann. Eine neue Aenderung loescht die Schritte nach vorn.
/// Aufeinander folgende Eingriffe derselben Gruppe kurz hintereinander zaehlen als ein Schritt.
/// </summary>
public sealed class Designverlauf
{
    /// <summary>
    /// At most this many undo steps are kept per design; the oldest is dropped first.
    /// </summary>
    public const int Tiefe = 50;
    public static readonly TimeSpan Zusammenfassen = TimeSpan.FromSeconds(1.5);

    private sealed class Spur
    {
        public string? Stand;
        public string? Gruppe;
        public DateTime Zuletzt;
        public readonly LinkedList<string> Zurueck = new();
        public readonly Stack<string> Vor = new();
    }

    private readonly Func<DateTime> _uhr;
    /// <summary>
    /// Design names are matched ignoring case, consistent with Umbenennen.
    /// </summary>
    private readonly Dictionary<string, Spur> _spuren = new(StringComparer.OrdinalIgnoreCase);

    public Designverlauf(Func<DateTime>? uhr = null) => _uhr = uhr ?? (() => DateTime.UtcNow);

    private Spur SpurVon(string design) => _spuren.TryGetValue(design, out var s) ? s : _spuren[design] = new Spur();

    /// <summary>Setzt den Stand eines Designs ohne Verlaufseintrag (etwa nach Laden oder Speichern).</summary>
    public void Kennen(string design, string stand)
    {
        var s = SpurVon(design);
        s.Stand = stand;
        s.Gruppe = null;
    }

    /// <summary>
    /// Merkt einen neuen Stand; liefert true, wenn dabei ein neuer Verlaufsschritt entstanden ist.
    /// Eingriffe derselben Gruppe kurz hintereinander werden zusammengefasst.
    /// </summary>
    public bool Merken(string design, string stand, string? gruppe = null)
    {
        var s = SpurVon(design);
        // The first stand seen only sets the baseline; there is nothing to undo to.
        if (s.Stand is null) { s.Stand = stand; return false; }
        if (s.Stand == stand) return false;
        var jetzt = _uhr();
        // Merging needs a non-null group equal to the last one, at most 1.5 s since the previous
        // change, and an existing undo step to fold into. A null group never merges.
        var zusammen = gruppe is not null && gruppe == s.Gruppe && jetzt - s.Zuletzt <= Zusammenfassen && s.Zurueck.Count > 0;
        if (!zusammen)
        {
            s.Zurueck.AddLast(s.Stand);
            if (s.Zurueck.Count > Tiefe) s.Zurueck.RemoveFirst();
        }
        // Any new change, merged or not, discards the redo steps.
        s.Vor.Clear();
        s.Stand = stand;
        s.Gruppe = gruppe;
        s.Zuletzt = jetzt;
        return !zusammen;
    }

    public bool KannZurueck(string design) => _spuren.TryGetValue(design, out var s) && s.Zurueck.Count > 0;
    public bool KannVor(string design) => _spuren.TryGetValue(design, out var s) && s.Vor.Count > 0;

    /// <summary>Eine Stufe zurueck: der Stand, der ins Design zu legen ist, oder null wenn keiner da ist.</summary>
    public string? Zurueck(string design)
    {
        // Clearing the group after stepping back keeps the next edit from merging into the
        // restored step.
        if (!_spuren.TryGetValue(design, out var s) || s.Zurueck.Last is not { } ziel || s.Stand is null) return null;
        s.Zurueck.RemoveLast();
        s.Vor.Push(s.Stand);
        s.Stand = ziel.Value;
        s.Gruppe = null;
        return s.Stand;
    }

    /// <summary>Eine Stufe vor, oder null wenn keine da ist.</summary>
    public string? Vor(string design)
    {
        if (!_spuren.TryGetValue(design, out var s) || s.Vor.Count == 0 || s.Stand is null) return null;
        // Redo goes through AddLast without the depth check, so this path can briefly exceed Tiefe
        // until the next Merken.
        s.Zurueck.AddLast(s.Stand);
        s.Stand = s.Vor.Pop();
        s.Gruppe = null;
        return s.Stand;
    }

    /// <summary>Uebertraegt den Verlauf auf den neuen Designnamen.</summary>
    public void Umbenennen(string alt, string neu)
    {
        // Renaming to the same name in different case is a no-op, since the dictionary already
        // matches it. An existing history under the new name is replaced.
        if (!string.Equals(alt, neu, StringComparison.OrdinalIgnoreCase) && _spuren.Remove(alt, out var s)) _spuren[neu] = s;
    }

    public void Vergessen(string design) => _spuren.Remove(design);
}
