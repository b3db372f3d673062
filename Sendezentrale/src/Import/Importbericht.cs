using System;
using System.Collections.Generic;

namespace Sendezentrale.Import;

/// <summary>
/// Die Bilanz einer Übernahme: was übernommen wurde und was zu beachten ist — eine Zeile je Punkt.
/// </summary>
public sealed class Importbericht
{
    private readonly List<string> _zeilen = new();
    public IReadOnlyList<string> Zeilen => _zeilen;

    /// <summary>Ob tatsächlich etwas übernommen wurde.</summary>
    public bool EtwasUebernommen { get; private set; }

    /// <summary>
    /// Die Zahl der übernommenen Termine.
    /// </summary>
    public int Termine { get; internal set; }

    /// <summary>
    /// Only Uebernommen sets EtwasUebernommen; a report of hints alone counts as nothing taken
    /// over.
    /// </summary>
    internal void Uebernommen(string text) { EtwasUebernommen = true; _zeilen.Add(text); }
    internal void Hinweis(string text) => _zeilen.Add(text);

    /// <summary>
    /// Lines in the order they were added, one per point, joined with the platform's line break.
    /// </summary>
    public string Text => string.Join(Environment.NewLine, _zeilen);
    public override string ToString() => Text;
}
