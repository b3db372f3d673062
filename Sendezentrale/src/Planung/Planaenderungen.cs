using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Was an einem Planentwurf gegenueber dem Planstand neu ist.
/// </summary>
/// <param name="Neu">Termine, die der Entwurf neu bringt.</param>
/// <param name="Verschoben">Termine, die bekannt sind, aber zu einer anderen Zeit angesetzt sind.</param>
/// <param name="Abgesagt">Termine, die der Entwurf absagt.</param>
/// <param name="WiederAngesetzt">Termine, die der Entwurf wieder ansetzt.</param>
/// <param name="NeueEvents">Events, die der Entwurf neu bringt.</param>
/// <param name="NeuePausen">Pausen, die der Entwurf neu bringt.</param>
public sealed record Planaenderungen(
    IReadOnlyList<Streamtermin> Neu,
    IReadOnlyList<Streamtermin> Verschoben,
    IReadOnlyList<Streamtermin> Abgesagt,
    IReadOnlyList<Streamtermin> WiederAngesetzt,
    IReadOnlyList<Planevent> NeueEvents,
    IReadOnlyList<Pause> NeuePausen)
{
    /// <summary>Ob der Entwurf ueberhaupt etwas aendert.</summary>
    public bool Etwas => Neu.Count + Verschoben.Count + Abgesagt.Count + WiederAngesetzt.Count
        + NeueEvents.Count + NeuePausen.Count > 0;
}
