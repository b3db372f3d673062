using System.Text.Json.Serialization;

namespace Sendezentrale.Streams;

/// <summary>Eine Wertung in einer Webtabelle — Zeitwettbewerbe gewinnen den kleineren Wert.</summary>
public sealed record Webtabellenzeile(
    [property: JsonPropertyName("platz")] int Platz,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("team")] string Team,
    [property: JsonPropertyName("punkte")] double Punkte,
    [property: JsonPropertyName("laeufe")] IReadOnlyList<double?>? Laeufe = null);
