namespace Sendezentrale.Regie;

/// <summary>
/// Wie schwer ein Befund der Stream-Prüfung wiegt: ein <see cref="Fehler"/> ist eine Abweichung,
/// alles darunter zählt als Hinweis (<see cref="Pruefergebnis.Hinweise"/>).
/// </summary>
public enum Befundstufe
{
    /// <summary>Auffällig, aber keine Abweichung.</summary>
    Warnung,

    /// <summary>Eine Abweichung.</summary>
    Fehler,
}
