namespace Sendezentrale.Twitch;

/// <summary>Ein Textstück einer Chatmeldung: der Text, bei einem Emote mit dessen Namen.</summary>
public sealed record Chatteil(string Text, string? Emote = null);
