/*
 * Holds one simulated race's results as an immutable record whose strings and lists default to
 * empty values rather than null.
 */
namespace Sendezentrale.Streams;

/// <summary>Ein simuliertes Rennen mit seinen Ergebnissen.</summary>
public sealed record Simrennen
{
    public string Spiel { get; init; } = string.Empty;
    public DateTime Beginn { get; init; }
    public string Strecke { get; init; } = string.Empty;
    public string Auto { get; init; } = string.Empty;
    public string Klasse { get; init; } = string.Empty;
    public int Minuten { get; init; }
    public int Platz { get; init; }
    public int Feld { get; init; }
    public int Start { get; init; }
    public int Runden { get; init; }
    public int Km { get; init; }
    /// <summary>
    /// Nullable, so a race without a best value carries null instead of a placeholder number.
    /// </summary>
    public double? Beste { get; init; }
    public int Stopps { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in separate lists make
    /// records unequal.
    /// </summary>
    public IReadOnlyList<string> Fahrer { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> Verlauf { get; init; } = Array.Empty<int>();
    public IReadOnlyList<Klassenrang> Klassenfeld { get; init; } = Array.Empty<Klassenrang>();

    /// <summary>
    /// Only this assembly can set or read this property, yet it still counts in record equality.
    /// </summary>
    internal string Schluessel { get; init; } = string.Empty;
}
