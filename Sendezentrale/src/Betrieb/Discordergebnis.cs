namespace Sendezentrale.Betrieb;

/// <summary>Ein Ergebnis: ob es gut ging, der Status und die Meldung.</summary>
public sealed record Discordergebnis(bool Gut, int Status, string Meldung);
