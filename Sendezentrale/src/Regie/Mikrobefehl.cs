namespace Sendezentrale.Regie;

/// <summary>
/// Befehle für das Mikrofon.
/// </summary>
public enum Mikrobefehl
{
    /// <summary>Mikro umschalten.</summary>
    Umschalten,
    /// <summary>Mikro stumm schalten.</summary>
    Stumm,
    /// <summary>Mikro einschalten.</summary>
    An,
}
