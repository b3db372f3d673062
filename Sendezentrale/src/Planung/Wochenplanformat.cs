namespace Sendezentrale.Planung;

/// <summary>
/// Die drei Formate des Wochenplans.
/// </summary>
public enum Wochenplanformat
{
    /// <summary>Querformat.</summary>
    Quer,
    /// <summary>Beitragsformat.</summary>
    Beitrag,
    /// <summary>Storyformat.</summary>
    Story
}
