using System.Text.Json.Serialization;

namespace Sendezentrale.Streams;

/// <summary>Eine fertige Tabelle (Klasse oder Gesamtteil) des Formats „JSON-Webtabelle“.</summary>
public sealed record Webtabelle(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("fahrer")] IReadOnlyList<Webtabellenzeile> Fahrer,
    [property: JsonPropertyName("teams")] IReadOnlyList<Webtabellenzeile> Teams);
