/*
 * Tests the chat reader and the dashboard helpers. The reader turns raw IRC lines into chat
 * messages, raises an event for each one and keeps a bounded backlog that moderation lines prune.
 * The dashboard helpers turn measured values into tiles with traffic-light states according to the
 * selected level. The chat tests feed lines straight into Verarbeiten without any connection, and
 * the dashboard tests build Einstellungen and Leitstandwerte by hand.
 */
using Sendezentrale.Settings;
using Sendezentrale.Twitch;

namespace Sendezentrale.Tests;

/// <summary>Der Twitch-Chat aus IRC-Zeilen und die Werte des Leitstands.</summary>
public class TwitchTests
{
    // ─── Chat ───

    [Fact]
    public void Chat_liest_Nachrichten_aus_IRC_Zeilen()
    {
        // The channel name is taken from a full channel URL, lower-cased and stripped of path and
        // query.
        using var chat = new Twitchchat("https://www.twitch.tv/Kanal/videos?x=1");
        Assert.Equal("kanal", chat.Kanal);
        var neu = new List<Chatnachricht>();
        chat.Neu += neu.Add;

        // Tag values use IRC escaping, so \s becomes a space and \: a semicolon. The emote ranges
        // 6-10 and 18-22 count code points, which is why the second Kappa starts at 18 although
        // the emoji before it takes two UTF-16 units.
        chat.Verarbeiten("@badge-info=;badges=moderator/1,subscriber/12;color=#1E90FF;display-name=Kai\\sder\\:Erste;emotes=25:6-10,18-22;"
            + "id=abc-1;login=kai;tmi-sent-ts=1717430400000 :kai!kai@kai.tmi.twitch.tv PRIVMSG #kanal :Hallo Kappa und 🙂 Kappa");
        // A CTCP ACTION line without tags loses its wrapping control characters and the ACTION
        // word, and the display name falls back to the login from the prefix.
        chat.Verarbeiten(":bea!bea@bea.tmi.twitch.tv PRIVMSG #kanal :\u0001ACTION winkt: hallo\u0001");
        // A server numeric reply is not a chat message and raises nothing.
        chat.Verarbeiten(":tmi.twitch.tv 001 justinfan123 :Welcome, GLHF!");

        Assert.Equal(2, neu.Count);
        var kai = neu[0];
        Assert.Equal(("abc-1", "kai", "Kai der;Erste", "#1E90FF"), (kai.Kennung, kai.Benutzer, kai.Name, kai.Farbe));
        Assert.Equal(["moderator", "subscriber"], kai.Abzeichen);
        // The millisecond timestamp tag is converted to local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1717430400000).LocalDateTime, kai.Zeit);
        Assert.Equal([new Chatteil("Hallo "), new Chatteil("Kappa", "25"), new Chatteil(" und 🙂 "), new Chatteil("Kappa", "25")], kai.Teile);
        Assert.Equal("Hallo Kappa und 🙂 Kappa", kai.Text);
        Assert.Equal(("bea", "bea", "winkt: hallo"), (neu[1].Benutzer, neu[1].Name, neu[1].Text));
        Assert.Equal(Chatquellen.Twitch, neu[1].Quelle);

        // Gelöschte Nachrichten verschwinden: eine einzelne, dann alle eines Benutzers.
        chat.Verarbeiten("@login=kai;target-msg-id=abc-1 :tmi.twitch.tv CLEARMSG #kanal :Hallo Kappa");
        // CLEARMSG removes one message by its id, while CLEARCHAT with a user name removes all of
        // that user's messages.
        Assert.Equal(["bea"], chat.Letzte(10).Select(n => n.Benutzer));
        chat.Verarbeiten(":tmi.twitch.tv CLEARCHAT #kanal :bea");
        Assert.Empty(chat.Letzte(10));
    }

    /// <summary>
    /// Emote ranges that overlap an earlier one, run past the text or cannot be parsed are ignored
    /// and leave that text plain; empty text yields a single empty part.
    /// </summary>
    [Theory]
    [InlineData("Kappa", "0:0-4", "[Kappa|0]")]
    [InlineData("a Kappa", "0:2-6,1:4-5", "[a ][Kappa|0]")]
    [InlineData("Hi", "0:0-9", "[Hi]")]
    [InlineData("Hi", "kaputt/:1-1/7:x-1", "[Hi]")]
    [InlineData("", "", "[]")]
    public void Chat_zerlegt_Emotes_auch_bei_seltsamen_Stellen(string text, string emotes, string erwartet) =>
        Assert.Equal(erwartet, string.Concat(Twitchchat.Teile(text, emotes).Select(t => "[" + t.Text + (t.Emote is null ? "" : "|" + t.Emote) + "]")));

    [Fact]
    public void Chat_haelt_hoechstens_den_Vorrat_und_uebergeht_Kaputtes()
    {
        using var chat = new Twitchchat("#Kanal");
        // This sends five more messages than the backlog holds, so the oldest five drop out; since
        // the last kept message is number Vorrat+4, the assertion below means Vorrat is 100.
        for (var i = 0; i < Twitchchat.Vorrat + 5; i++)
            chat.Verarbeiten($"@id=n{i};login=kai :kai!kai@x PRIVMSG #kanal :Nachricht {i}");
        // Lines with only tags, only a prefix or nothing at all are skipped without throwing.
        chat.Verarbeiten("@nur-tags");
        chat.Verarbeiten(":nur-praefix");
        chat.Verarbeiten("");
        var letzte = chat.Letzte(1000);
        Assert.Equal(Twitchchat.Vorrat, letzte.Count);
        Assert.Equal(("Nachricht 5", "Nachricht 104"), (letzte[0].Text, letzte[^1].Text));
        // A negative count yields an empty list rather than an error.
        Assert.Empty(chat.Letzte(-3));
        // Only PRIVMSG lines become messages.
        Assert.Null(Twitchchat.Nachricht("@id=1 :kai!kai@x NOTICE #kanal :Hallo"));
    }

    // ─── Leitstand ───

    [Fact]
    public void Leitstand_rechnet_die_Kacheln_aus_den_Werten()
    {
        // Applying a preset level sets the tile switches so that detecting the level gives the
        // same level back.
        var e = new Einstellungen { LeitstandStufe = Leitstand.Normal };
        Leitstand.StufeAnwenden(e);
        Assert.Equal(Leitstand.Normal, Leitstand.StufeErkennen(e));

        var jetzt = new DateTimeOffset(2025, 6, 3, 21, 0, 0, TimeSpan.FromHours(2));
        var messung = new DateTime(2025, 6, 3, 21, 0, 0);
        // Two counter readings 2 seconds apart differing by 1,250,000, which the tile below shows
        // as 5.0 Mbit/s.
        var werte = new Leitstandwerte
        {
            Live = true, Beginn = jetzt - new TimeSpan(1, 2, 3), Zuschauer = 87, Follower = 512, Abos = 12, AboPunkte = 20,
            NaechsteWerbung = jetzt.AddSeconds(90), Verschiebbar = 2,
            BitrateKbit = Leitstand.Bitrate(1_000_000, messung, 2_250_000, messung.AddSeconds(2)),
        };

        // Expected: a session of 1:02:03 derived from the start time, and an ad countdown of 1:30
        // from 90 seconds, yellow, with the remaining postponements as a note; tiles come in this
        // fixed order.
        var kacheln = Leitstand.Anzeigen(e, werte, jetzt);

        Assert.Equal(
        [
            new Leitstand.Anzeige("LeitstandSitzung", "1:02:03", "Sitzung"),
            new Leitstand.Anzeige("LeitstandZuschauer", "87", "Zuschauer"),
            new Leitstand.Anzeige("LeitstandBitrate", "5.0 Mbit/s", "Bitrate"),
            new Leitstand.Anzeige("LeitstandFollower", "512", "Follower"),
            new Leitstand.Anzeige("LeitstandAbos", "12", "Abonnenten"),
            new Leitstand.Anzeige("LeitstandWerbung", "1:30", "bis Werbung", Leitstand.Ampel.Gelb, "2× verschiebbar"),
        ], kacheln);
    }

    [Fact]
    public void Leitstand_warnt_nach_seinen_Schwellen()
    {
        var e = new Einstellungen { LeitstandStufe = Leitstand.Erweitert };
        Leitstand.StufeAnwenden(e);
        var jetzt = DateTimeOffset.Now;
        // Local helper that picks one tile by its key; it fails if the level does not show that
        // tile.
        Leitstand.Anzeige Kachel(Leitstandwerte w, string kennung) => Leitstand.Anzeigen(e, w, jetzt).Single(k => k.Kennung == kennung);

        // Bitrate thresholds: just under 2500 is yellow, near zero is red, and offline shows no
        // warning at all.
        Assert.Equal(Leitstand.Ampel.Gelb, Kachel(new() { Live = true, BitrateKbit = 2499 }, "LeitstandBitrate").Ampel);
        Assert.Equal(Leitstand.Ampel.Rot, Kachel(new() { Live = true, BitrateKbit = 0.5 }, "LeitstandBitrate").Ampel);
        Assert.Equal(Leitstand.Ampel.Ruhig, Kachel(new() { Live = false, BitrateKbit = 0 }, "LeitstandBitrate").Ampel);
        // Losing 5 of 100 frames is red; with no frames at all the value is a dash.
        Assert.Equal(Leitstand.Ampel.Rot, Kachel(new() { VerloreneProzent = Leitstand.Verloren(5, 100) }, "LeitstandFrames").Ampel);
        Assert.Equal("—", Kachel(new() { VerloreneProzent = Leitstand.Verloren(0, 0) }, "LeitstandFrames").Wert);
        // Eine laufende Werbung geht vor der nächsten; eine fällige zählt auf 0:00, nicht darunter.
        var werbung = Kachel(new() { WerbungLaeuftBis = jetzt.AddSeconds(45), NaechsteWerbung = jetzt.AddMinutes(30) }, "LeitstandWerbung");
        Assert.Equal(("0:45", "Werbung läuft", Leitstand.Ampel.Rot), (werbung.Wert, werbung.Titel, werbung.Ampel));
        var faellig = Kachel(new() { NaechsteWerbung = jetzt.AddMinutes(-1) }, "LeitstandWerbung");
        Assert.Equal(("0:00", Leitstand.Ampel.Rot), (faellig.Wert, faellig.Ampel));

        // Ein Zähler, der neu anfängt, oder zu kurzer Abstand ergibt keine Bitrate.
        var t = DateTime.Now;
        // A counter that goes backwards, or readings only 0.2 seconds apart, give no bitrate.
        Assert.Null(Leitstand.Bitrate(5000, t, 100, t.AddSeconds(2)));
        Assert.Null(Leitstand.Bitrate(0, t, 5000, t.AddSeconds(0.2)));

        // Eine abweichende Kachel macht die Auswahl zur eigenen, und «eigen» rührt nichts an.
        e.LeitstandChatter = false;
        // Switching one tile off makes the detected level Eigen, and applying Eigen leaves the
        // switches as they are.
        Assert.Equal(Leitstand.Eigen, Leitstand.StufeErkennen(e));
        e.LeitstandStufe = Leitstand.Eigen;
        Leitstand.StufeAnwenden(e);
        Assert.False(e.LeitstandChatter);
    }

    [Fact]
    public void Leitstand_nennt_die_fehlenden_Rechte()
    {
        // Scopes match case-insensitively and across repeated spaces; each granted scope removes
        // one right from the missing list, and a null scope string counts as none granted.
        var fehlend = Leitstand.FehlendeRechte("bits:read  CLIPS:EDIT moderator:read:followers");
        Assert.DoesNotContain("Bits", fehlend);
        Assert.DoesNotContain("Clips", fehlend);
        Assert.DoesNotContain("Follower", fehlend);
        Assert.Equal(Leitstand.Rechte.Length - 3, fehlend.Count);
        Assert.Equal(Leitstand.Rechte.Length, Leitstand.FehlendeRechte(null!).Count);
    }
}
