namespace Sendezentrale.Erkennung;

/// <summary>Ein für OpenAI vorbereitetes Modell: Name, Adresse und Modell.</summary>
public sealed record Openaivorlage(string Name, string Adresse, string Modell);
