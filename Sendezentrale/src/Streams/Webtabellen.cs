using System.Text.Json.Serialization;

namespace Sendezentrale.Streams;

/// <summary>
/// Eingebettete Schlusstabelle von JSON-Webtabellen: Klassen-Tabellen (z. B. Fahrer/Teams) und
/// bereits zusammengerechnete Gesamtteile — alles zuletzt gewonnen, geschrieben vom Skin.
/// </summary>
public sealed record Webtabellen(
    [property: JsonPropertyName("klassen")] IReadOnlyList<Webtabelle> Klassen,
    [property: JsonPropertyName("gesamt")] Webtabelle Gesamt);
