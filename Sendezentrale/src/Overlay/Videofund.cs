namespace Sendezentrale.Overlay;

/// <summary>
/// Was auf der Festplatte als Video liegt, und wozu es im Design gebraucht wird.
/// </summary>
public sealed record Videofund(string Datei, Videorolle Rolle, string Kennung);
