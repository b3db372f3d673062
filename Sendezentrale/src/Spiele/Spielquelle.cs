namespace Sendezentrale.Spiele;

/// <summary>
/// Woher ein Spiel-Eintrag kommt: aus dem eigenen Eintrag oder aus einer
/// Bibliothek.
/// </summary>
public enum Spielquelle
{
    /// <summary>
    /// Eigen is zero, so an unset Spielquelle defaults to the own entry.
    /// </summary>
    Eigen,
    Steam,
    Epic,
    Gog,
    Battlenet,
    Windows,
}
