using System.Globalization;
using System.Text.Json;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Twitch;

/// <summary>
/// Welche Twitch-Ereignisse über EventSub abonniert werden und wie eine Mitteilung zum
/// <see cref="Twitchereignis"/> wird.
/// </summary>
public static class Eventsub
{
    /// <summary>
    /// Die Abos für den Kanal: was die Einstellungen melden wollen und die Anmeldung lesen darf.
    /// Hype Train und Werbepausen kommen immer, wenn das Recht da ist — sie füllen den Leitstand.
    /// </summary>
    public static List<(string Typ, string Version, Dictionary<string, string> Bedingung)> Abos(
        Einstellungen e, string kanal, string rechte)
    {
        var abos = new List<(string, string, Dictionary<string, string>)>();
        void Dazu(string typ, string version, string schluessel = "broadcaster_user_id")
            => abos.Add((typ, version, new Dictionary<string, string> { [schluessel] = kanal }));

        if (e.MeldungFollower && Leitstand.HatRecht(rechte, "moderator:read:followers"))
            abos.Add(("channel.follow", "2", new Dictionary<string, string>
            {
                ["broadcaster_user_id"] = kanal, ["moderator_user_id"] = kanal,
            }));
        if (e.MeldungAbos && Leitstand.HatRecht(rechte, "channel:read:subscriptions"))
        {
            Dazu("channel.subscribe", "1");
            Dazu("channel.subscription.gift", "1");
        }
        // A raid needs no right of its own.
        if (e.MeldungRaids)
            Dazu("channel.raid", "1", "to_broadcaster_user_id");
        if (e.MeldungBits && Leitstand.HatRecht(rechte, "bits:read"))
            Dazu("channel.cheer", "1");
        if (e.MeldungKanalpunkte && Leitstand.HatRecht(rechte, "channel:read:redemptions"))
            Dazu("channel.channel_points_custom_reward_redemption.add", "1");
        if (Leitstand.HatRecht(rechte, "channel:read:hype_train"))
        {
            Dazu("channel.hype_train.begin", "2");
            Dazu("channel.hype_train.progress", "2");
            Dazu("channel.hype_train.end", "2");
        }
        if (Leitstand.HatRecht(rechte, "channel:read:ads"))
            Dazu("channel.ad_break.begin", "1");
        return abos;
    }

    /// <summary>
    /// Das Ereignis zu einer Mitteilung; <c>null</c> für eine, die nichts meldet (etwa das Abo, das
    /// zu einem verschenkten gehört — das Geschenk kommt schon als eigene Mitteilung).
    /// </summary>
    public static Twitchereignis? Deuten(string typ, JsonElement ereignis, DateTimeOffset gesendet)
    {
        string Text(string name) => ereignis.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() ?? string.Empty : string.Empty;
        int Zahl(string name) => ereignis.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var n) ? n : 0;
        bool Ja(string name) => ereignis.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.True;
        DateTimeOffset Zeit(string name) => DateTimeOffset.TryParse(Text(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var z) ? z : gesendet;
        string Wer() => Ja("is_anonymous") || Text("user_name").Length == 0 ? Sprache.T("Anonym") : Text("user_name");

        switch (typ)
        {
            case "channel.follow":
                return new(Ereignisart.Follower, Text("user_name"), Sprache.T("folgt jetzt"), Zeit("followed_at"));
            case "channel.subscribe":
                if (Ja("is_gift")) return null;
                return new(Ereignisart.Abo, Text("user_name"), Sprache.T("hat abonniert (Stufe {0})", Stufe(Text("tier"))), gesendet);
            case "channel.subscription.gift":
                return new(Ereignisart.Geschenkabo, Wer(), Sprache.T("verschenkt {0} Abos (Stufe {1})", Math.Max(1, Zahl("total")), Stufe(Text("tier"))), gesendet);
            case "channel.raid":
                return new(Ereignisart.Raid, Text("from_broadcaster_user_name"), Sprache.T("raidet mit {0} Zuschauern", Zahl("viewers")), gesendet);
            case "channel.cheer":
                return new(Ereignisart.Bits, Wer(), Sprache.T("{0} Bits", Zahl("bits")), gesendet);
            case "channel.channel_points_custom_reward_redemption.add":
                var belohnung = ereignis.TryGetProperty("reward", out var r) && r.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty;
                return new(Ereignisart.Kanalpunkte, Text("user_name"), Sprache.T("löst «{0}» ein", belohnung), Zeit("redeemed_at"));
            case "channel.hype_train.begin":
            case "channel.hype_train.progress":
                // The second number is the progress towards the next level, in percent.
                var ziel = Zahl("goal");
                var prozent = ziel > 0 ? Math.Clamp(Zahl("progress") * 100 / ziel, 0, 100) : 0;
                return new(Ereignisart.HypeTrain, string.Empty, Sprache.T("Hype Train Stufe {0}", Zahl("level")), gesendet)
                {
                    Hype = (Zahl("level"), prozent),
                };
            case "channel.hype_train.end":
                return new(Ereignisart.HypeTrain, string.Empty, Sprache.T("Hype Train vorbei — Stufe {0}", Zahl("level")), Zeit("ended_at"));
            case "channel.ad_break.begin":
                return new(Ereignisart.Werbung, string.Empty, Sprache.T("Werbepause {0} s", Zahl("duration_seconds")), Zeit("started_at"))
                {
                    WerbungSekunden = Zahl("duration_seconds"),
                };
            default:
                return new(Ereignisart.Sonstiges, string.Empty, typ, gesendet);
        }
    }

    /// <summary>«1000» ist Stufe 1, «2000» Stufe 2, «3000» Stufe 3; Prime zählt als 1.</summary>
    private static int Stufe(string tier) => int.TryParse(tier, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1000 ? n / 1000 : 1;
}
