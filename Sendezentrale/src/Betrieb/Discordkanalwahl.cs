using Sendezentrale.Settings;
using Sendezentrale.Spiele;

namespace Sendezentrale.Betrieb;

#nullable enable

/// <summary>Wahl des Discord-Webhooks je Sorte: der erste Kanalsatz, der das Spiel trifft, sonst die
/// Vorgabe aus den Einstellungen.</summary>
public static class Discordkanalwahl
{
    /// <summary>Der erste Eintrag von <see cref="Einstellungen.DiscordKanalsaetze"/>, der dieses Spiel trifft,
    /// sonst <c>null</c>.</summary>
    public static Discordkanalsatz? Satz(Einstellungen e, string spiel) =>
        e.DiscordKanalsaetze.FirstOrDefault(s => s.Passt(spiel));

    /// <summary>Kanal und geschützter Webhook des Zwecks.</summary>
    public static (string Kanal, string Geschuetzt) Feld(Discordkanalsatz s, Discordzweck zweck) => zweck switch
    {
        Discordzweck.Meldung => (s.MeldungKanal, s.MeldungWebhookGeschuetzt),
        Discordzweck.Live => (s.LiveKanal, s.LiveWebhookGeschuetzt),
        Discordzweck.Ergebnis => (s.ErgebnisKanal, s.ErgebnisWebhookGeschuetzt),
        _ => (s.WochenplanKanal, s.WochenplanWebhookGeschuetzt),
    };

    /// <summary>
    /// Any purpose not listed, including unknown enum values, writes to the weekly-plan fields,
    /// matching the fallback in Feld and Vorgabe.
    /// </summary>
    public static void Setzen(Discordkanalsatz s, Discordzweck zweck, string kanal, string webhookGeschuetzt)
    {
        switch (zweck)
        {
            case Discordzweck.Meldung:
                s.MeldungKanal = kanal;
                s.MeldungWebhookGeschuetzt = webhookGeschuetzt;
                break;
            case Discordzweck.Live:
                s.LiveKanal = kanal;
                s.LiveWebhookGeschuetzt = webhookGeschuetzt;
                break;
            case Discordzweck.Ergebnis:
                s.ErgebnisKanal = kanal;
                s.ErgebnisWebhookGeschuetzt = webhookGeschuetzt;
                break;
            default:
                s.WochenplanKanal = kanal;
                s.WochenplanWebhookGeschuetzt = webhookGeschuetzt;
                break;
        }
    }

    /// <summary>Der Vorgabewebhook des Zwecks aus den Einstellungen
    /// (<see cref="Einstellungen.DiscordMeldungWebhookGeschuetzt"/> usw.).</summary>
    public static string Vorgabe(Einstellungen e, Discordzweck zweck) => zweck switch
    {
        Discordzweck.Meldung => e.DiscordMeldungWebhookGeschuetzt,
        Discordzweck.Live => e.DiscordLiveWebhookGeschuetzt,
        Discordzweck.Ergebnis => e.DiscordErgebnisWebhookGeschuetzt,
        _ => e.DiscordWebhookGeschuetzt,
    };

    /// <summary>Der Webhook, der für diesen Zweck und dieses Spiel zu nutzen ist: der geschützte Webhook
    /// des passenden Kanalsatzes, leer, wenn der Satz auf die Sorte verzichtet, sonst die
    /// Vorgabe.</summary>
    public static string Webhook(Einstellungen e, Discordzweck zweck, string spiel)
    {
        var satz = Satz(e, spiel);
        if (satz is null)
        {
            return Vorgabe(e, zweck);
        }
        var (kanal, geschuetzt) = Feld(satz, zweck);
        // The opt-out is checked on the channel, not the webhook, so "aus" wins even when a
        // protected webhook is stored.
        if (kanal == Discordkanalsatz.Aus)
        {
            return string.Empty;    // dieser Satz verzichtet auf die Sorte für dieses Spiel
        }
        // An empty webhook in a matching set falls back to the default for the same purpose rather
        // than suppressing output.
        return geschuetzt.Length > 0 ? geschuetzt : Vorgabe(e, zweck);
    }
}
