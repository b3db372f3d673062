using System.Linq;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>Was ein Planlauf gemeldet hat: die neuen Termine, die nachgezogenen und die entfernten.</summary>
public sealed class Planungsergebnis
{
    /// <summary>
    /// True as soon as any of the three lists has an entry.
    /// </summary>
    public bool Etwas => Neu.Count + Geaendert.Count + Weg.Count > 0;

    public System.Collections.Generic.List<Streamtermin> Neu { get; } = new();
    public System.Collections.Generic.List<Streamtermin> Geaendert { get; } = new();
    public System.Collections.Generic.List<Streamtermin> Weg { get; } = new();

    /// <summary>
    /// Zero counts are dropped from the list. For example, 1 new, 0 changed and 2 removed gives
    /// "Plan: 1 Termin eingetragen, 2 entfernt."
    /// </summary>
    public string Text => Etwas
        ? Sprache.T("Plan: {0}.", string.Join(", ",
            new[]
            {
                Neu.Count > 0 ? Sprache.T(Neu.Count == 1 ? "{0} Termin eingetragen" : "{0} Termine eingetragen", Neu.Count) : null,
                Geaendert.Count > 0 ? Sprache.T("{0} nachgezogen", Geaendert.Count) : null,
                Weg.Count > 0 ? Sprache.T("{0} entfernt", Weg.Count) : null,
            }.Where(t => t != null)))
        : Sprache.T("Plan: nichts einzutragen.");
}
