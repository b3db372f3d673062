namespace Sendezentrale.Regie;

/// <summary>
/// Die Anzeigefarbe des Pegels.
/// </summary>
public enum Pegelfarbe
{
    /// <summary>
    /// Gruen is zero and therefore the default colour of an unset field.
    /// </summary>
    Gruen,
    Gelb,
    Rot,
}
