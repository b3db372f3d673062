namespace Sendezentrale.Overlay;

/// <summary>
/// Eine Darstellungsart des Chats: Kennung, Anzeigename und Beschreibung.
/// </summary>
public sealed record Chatstil(string Kennung, string Anzeige, string Beschreibung);
