namespace Sendezentrale.Einrichtung;

/// <summary>Ein Schritt des Aufbaus: in welcher Szene, an welcher Quelle, welcher Herkunft,
/// welcher Art und was geschieht.</summary>
public sealed record Bauschritt(string Szene, string Quelle, string Herkunft, Bauart Art, string Was);
