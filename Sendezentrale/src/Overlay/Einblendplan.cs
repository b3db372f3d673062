using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Welche Szene als nächste fällig ist und nach wie vielen Sekunden. Die Wiederholung nach „alle X Minuten" hängt an der Laufzeit.
/// </summary>
public sealed class Einblendplan
{
    private readonly List<Designszene> _szenen;
    /// <summary>
    /// Maps scene id to the live second it is next due; infinity marks a scene that will not come
    /// again.
    /// </summary>
    private readonly Dictionary<string, double> _faellig = new(StringComparer.Ordinal);

    public Einblendplan(IEnumerable<Designszene> szenen)
    {
        // Only scheduled scenes are kept; the list is copied so later changes to the source do not
        // affect the plan.
        _szenen = [.. szenen.Where(s => s.Eingeplant)];
        // Negative delays are treated as due at the start. Duplicate ids share one due time, the
        // last one wins.
        foreach (var s in _szenen) _faellig[s.Kennung] = Math.Max(0, s.NachSekunden);
    }

    public bool Leer => _szenen.Count == 0;

    /// <summary>Die Szene, deren Zeit ist — die fälligste. null, wenn keine.</summary>
    public Designszene? Faellig(double liveSekunden) => _szenen.Where(s => _faellig[s.Kennung] <= liveSekunden).OrderBy(s => _faellig[s.Kennung]).FirstOrDefault();

    /// <summary>Eine Szene ist beendet (oder geschlossen): die nächste Wiederholung nach „alle X Minuten" ist fällig, sofern eingestellt.</summary>
    public void Erledigt(Designszene szene, double liveSekunden)
    {
        // Scenes not in the plan are ignored rather than added.
        if (!_faellig.ContainsKey(szene.Kennung)) return;
        // Repeat is timed from when the scene ended, not from its previous due time: ended at 600
        // s with 5 minutes gives 900 s.
        _faellig[szene.Kennung] = szene.AlleMinuten > 0 ? liveSekunden + szene.AlleMinuten * 60d : double.PositiveInfinity;
    }

    /// <summary>Die nächste Szene, die überhaupt kommt, und wie weit weg sie ist.</summary>
    public (Designszene Szene, double InSekunden)? Naechste(double liveSekunden)
    {
        // Scenes already done without repeat are skipped; an overdue scene reports 0 seconds away.
        var s = _szenen.Where(x => !double.IsPositiveInfinity(_faellig[x.Kennung])).OrderBy(x => _faellig[x.Kennung]).FirstOrDefault();
        return s == null ? null : (s, Math.Max(0, _faellig[s.Kennung] - liveSekunden));
    }
}
