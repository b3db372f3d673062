namespace Sendezentrale.Overlay;

/// <summary>Ein Modus mit Kennung und Anzeigetext (siehe <see cref="Overlaymodi"/>).</summary>
public sealed record Modisatz(string Kennung, string Text);
