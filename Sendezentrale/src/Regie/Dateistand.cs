namespace Sendezentrale.Regie;

/// <summary>
/// Der Stand beim Warten auf die Aufnahmedatei.
/// </summary>
public enum Dateistand
{
    /// <summary>
    /// Warten is the default zero value of an uninitialised Dateistand field.
    /// </summary>
    Warten,
    Fertig,
    Aufgeben
}
