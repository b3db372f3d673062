namespace Sendezentrale.Twitch;

/// <summary>
/// Die Arten von Twitch-Ereignissen.
/// </summary>
public enum Ereignisart
{
    /// <summary>
    /// Sonstiges comes last, so adding members before it changes its integer value.
    /// </summary>
    Follower,
    Abo,
    Geschenkabo,
    Raid,
    Bits,
    Kanalpunkte,
    HypeTrain,
    Werbung,
    Sonstiges,
}
