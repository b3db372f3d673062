namespace Sendezentrale.Overlay;

/// <summary>
/// Zu welchem Schritt des Design-Ablaufs ein Punkt im Importprotokoll gehört
/// (<see cref="Sendezentrale.Betrieb.Importpunkt.Schritt"/>); „Zeigen“ springt dorthin.
/// </summary>
public static class Importbereich
{
    /// <summary>Kein Schritt.</summary>
    public const int Keiner = 0;

    /// <summary>Spiel, Name und Sammlung.</summary>
    public const int Allgemein = 1;

    /// <summary>Anmutung, Schrift und Logo.</summary>
    public const int Aussehen = 2;

    /// <summary>Sozial-Kanäle und fremde Overlays.</summary>
    public const int Verbindungen = 4;

    /// <summary>Bildquellen, Spiel- und Discord-Fenster.</summary>
    public const int Fenster = 5;

    /// <summary>Die Elemente der Szenen.</summary>
    public const int Elemente = 7;
}
