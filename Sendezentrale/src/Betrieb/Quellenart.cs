namespace Sendezentrale.Betrieb;

/// <summary>
/// Welcher Discord gemeint ist, wenn Kanäle verbunden oder eine Probe gesendet wird: der eigene
/// oder der des Clans.
/// </summary>
public enum Quellenart
{
    /// <summary>Der eigene Discord — Bot, Server und Kanäle aus den Einstellungen.</summary>
    Discord,

    /// <summary>Der Discord des Clans (<c>Clanprofil.Discord</c>).</summary>
    ClanDiscord,
}
