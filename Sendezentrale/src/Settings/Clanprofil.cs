using Sendezentrale.Overlay;

namespace Sendezentrale.Settings;

/// Die Angaben des eigenen Clans.
///
/// Eingerichtet ist ein Clan, sobald die Seite einen Zugang hat oder der
/// Discord einen bereiten Bot oder einen Kanal.
public sealed class Clanprofil
{
    /// Der Name des Clans.
    public string Name { get; set; } = string.Empty;

    public string Mitglied { get; set; } = string.Empty;

    /// Die Leitfarbe des Clans.
    public string Farbe { get; set; } = string.Empty;

    /// <summary>
    /// A new profile starts with a shared website.
    /// </summary>
    public Webseite Seite { get; set; } = new() { Gemeinsam = true };
    public Clandiscord Discord { get; set; } = new();

    public bool Eingerichtet => Seite.HatZugang || Discord.BotBereit || Discord.HatKanal;
}

/// Der Discord des Clans: Bot, Server und die Kanäle mit ihren Webhooks.
public sealed class Clandiscord
{
    /// Bereit ist der Bot, sobald Token und Server eingetragen sind.
    public bool BotBereit => BotTokenGeschuetzt.Length > 0 && ServerId.Trim().Length > 0;

    /// Ob wenigstens ein Kanal einen Webhook hat.
    public bool HatKanal =>
        LiveWebhookGeschuetzt.Length > 0 || WochenplanWebhookGeschuetzt.Length > 0 || ErgebnisWebhookGeschuetzt.Length > 0;

    /// Die Einstellungen, mit denen der Bot des Clans angesprochen wird.
    public Einstellungen AlsZugang() => new()
    {
        DiscordBotTokenGeschuetzt = BotTokenGeschuetzt,
        DiscordServerId = ServerId,
    };

    /// <summary>
    /// BotBereit needs a non-empty token and a server id that isn't blank. AlsZugang passes on just
    /// these two, without webhooks.
    /// </summary>
    public string BotTokenGeschuetzt { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;

    /// Die Kanäle und ihre Webhook-Adressen.
    public string KanalLive { get; set; } = string.Empty;
    /// <summary>
    /// HatKanal looks only at the webhook fields, so a channel name without a webhook doesn't
    /// count.
    /// </summary>
    public string LiveWebhookGeschuetzt { get; set; } = string.Empty;
    public string KanalWochenplan { get; set; } = string.Empty;
    public string WochenplanWebhookGeschuetzt { get; set; } = string.Empty;
    public string KanalErgebnis { get; set; } = string.Empty;
    public string ErgebnisWebhookGeschuetzt { get; set; } = string.Empty;

    /// <summary>
    /// Events are on by default, with EventTage at 14.
    /// </summary>
    public bool EventsAn { get; set; } = true;

    public int EventTage { get; set; } = 14;

    public Dictionary<string, string> Events { get; set; } = [];
}

/// Der Tonpegel einer Quelle.
public sealed class Tonpegel
{
    /// Der Pegel in Dezibel.
    public double Dezibel { get; set; }

    public bool Stumm { get; set; }

    public bool ImObs { get; set; }

    public bool Unberuehrt { get; set; }

    public string Quelle { get; set; } = string.Empty;
}
