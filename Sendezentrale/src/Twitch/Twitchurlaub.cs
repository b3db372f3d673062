namespace Sendezentrale.Twitch;

/// <summary>
/// Ein Urlaub im Zeitplan, von »Von« bis »Bis«.
/// </summary>
public sealed record Twitchurlaub(DateTimeOffset Von, DateTimeOffset Bis);
