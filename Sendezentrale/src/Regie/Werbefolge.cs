namespace Sendezentrale.Regie;

/// <summary>
/// Die Reihenfolge, in der Werbung abgespielt wird.
/// </summary>
public enum Werbefolge
{
    /// <summary>Der Reihe nach.</summary>
    Reihe,
    /// <summary>Zufallsfolge.</summary>
    Zufall,
    /// <summary>Freie Folge.</summary>
    Frei,
}
