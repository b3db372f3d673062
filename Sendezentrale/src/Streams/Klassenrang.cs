namespace Sendezentrale.Streams;

/// <summary>Eine Zeile des Klassenklassements eines simulierten Rennens.</summary>
public sealed record Klassenrang(int Platz, string Name, int Runden, double? Beste, bool Wir);
