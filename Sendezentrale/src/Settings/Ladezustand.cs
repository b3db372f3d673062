namespace Sendezentrale.Settings;

/// <summary>
/// Der Zustand, in dem die Einstellungen gelesen wurden.
/// </summary>
public enum Ladezustand
{
    /// <summary>
    /// Neu is zero, so an unset Ladezustand defaults to Neu.
    /// </summary>
    Neu,
    Gelesen,
    AusSicherung,
    Unlesbar
}
