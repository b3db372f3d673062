namespace Sendezentrale.Einrichtung;

/// <summary>Woran ein Bauschritt baut: an der Szene, am Spiel, an den Tönen, am HUD oder
/// an der Startszene.</summary>
public enum Bauart
{
    Szenenbau,
    Spielbau,
    Tonbau,
    Hudbau,
    Startszenenbau,
}

/// <summary>Ein Schritt des Aufbaus: in welcher Szene, an welcher Quelle, welcher Herkunft,
/// welcher Art und was geschieht.</summary>
public sealed record Bauschritt(string Szene, string Quelle, string Herkunft, Bauart Art, string Was);
