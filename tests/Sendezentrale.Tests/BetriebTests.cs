using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Sendezentrale.Betrieb;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Storage;
using Sendezentrale.Streams;

namespace Sendezentrale.Tests;

/// <summary>Sicherung, Fehlerbericht, Discord, Clan-Seite, Aktualisierung, Einzähler und Autostart.</summary>
public class BetriebTests
{
    /// <summary>Eine Gegenstelle im Prozess: merkt sich jede Anfrage samt Körper und antwortet nach <c>antwort</c>.</summary>
    private sealed class Gegenstelle(Func<HttpRequestMessage, HttpResponseMessage> antwort) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Anfrage, string Koerper)> Anfragen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
        {
            var koerper = anfrage.Content is null ? string.Empty : await anfrage.Content.ReadAsStringAsync(abbruch);
            Anfragen.Add((anfrage, koerper));
            return antwort(anfrage);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static Streamtermin Termin(string titel, DateTime beginn, string spiel = "Assetto Corsa") => new()
    {
        Titel = titel, Beginn = beginn, DauerMinuten = 90, Spiel = spiel, Link = "https://www.twitch.tv/kanal",
    };

    // ─── Sicherung ───

    [Fact]
    public void Sicherung_wird_angelegt_angesehen_und_zurueckgeholt()
    {
        var stand = EinstellungenSpeicher.LadenAusfuehrlich().Einstellungen;
        stand.ObsPfad = @"C:\Gesichert\obs64.exe";
        EinstellungenSpeicher.Speichern(stand);
        var datenbank = new Datenbank();
        var termin = Termin("Gesicherter Abend", new DateTime(2030, 5, 6, 20, 0, 0));
        datenbank.StreamSpeichern(termin);
        Directory.CreateDirectory(Ablage.Datei("Overlays"));
        File.WriteAllText(Path.Combine(Ablage.Datei("Overlays"), "Abend.json"), "{}");
        var gesperrt = Path.Combine(Ablage.Datei("Overlays"), "Gesperrt.json");
        File.WriteAllText(gesperrt, "{}");

        var sicherungen = Testumgebung.NeuerOrdner();
        string datei;
        // Eine Datei, die ein anderer gerade ganz für sich hat, bleibt draussen — auch kein leerer Eintrag.
        using (new FileStream(gesperrt, FileMode.Open, FileAccess.Read, FileShare.None))
            datei = Sicherung.Anlegen(sicherungen);
        Assert.Equal(datei, Assert.Single(Sicherung.Vorhandene(sicherungen)).Datei);
        using (var zip = ZipFile.OpenRead(datei)) Assert.Null(zip.GetEntry("Overlays/Gesperrt.json"));

        var inhalt = Wiederherstellung.Ansehen(datei);
        Assert.True(inhalt.Enthalten.HasFlag(Teile.Einstellungen | Teile.Termine | Teile.Overlays));
        Assert.Equal(datenbank.Streams().Count, inhalt.Termine);
        Assert.False(inhalt.FremdesKonto);

        // Zurückgeholt in einen leeren Datenordner, wie auf einem neuen Rechner.
        var neu = Testumgebung.NeuerOrdner();
        var ergebnis = Wiederherstellung.Zurueckholen(datei, Teile.Einstellungen | Teile.Termine | Teile.Overlays, neu, sicherungen);
        Assert.Equal(Teile.Einstellungen | Teile.Termine | Teile.Overlays, ergebnis.Zurueckgeholt);
        Assert.True(ergebnis.NeustartNoetig);
        Assert.True(File.Exists(ergebnis.SicherungVorher));
        Assert.True(File.Exists(Path.Combine(neu, "Overlays", "Abend.json")));
        Assert.Equal(@"C:\Gesichert\obs64.exe",
            new Einstellungsablage(Path.Combine(neu, "einstellungen.json")).LadenAusfuehrlich().Einstellungen.ObsPfad);

        // Die Datenbank wartet auf den nächsten Start.
        Assert.False(File.Exists(Path.Combine(neu, Datenbank.Dateiname)));
        Assert.True(Wiederherstellung.BeimStartUebernehmen(neu));
        Assert.Contains(new Datenbank(Path.Combine(neu, Datenbank.Dateiname)).Streams(), t => t.Kennung == termin.Kennung);
        Assert.False(Wiederherstellung.BeimStartUebernehmen(neu));
    }

    [Fact]
    public void Wiederherstellung_schuetzt_Vorhandenes_und_bleibt_im_Ordner()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var datei = Path.Combine(ordner, "fremd.zip");
        using (var zip = ZipFile.Open(datei, ZipArchiveMode.Create))
        {
            void Eintrag(string name, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
            Eintrag("sicherung.json", "{\"Konto\":\"ANDERER-PC\\\\jemand\"}");
            Eintrag("rahmen/gold.png", "aus der Sicherung");
            Eintrag("kd-beispiele/spiel/a.png", "beispiel");
            Eintrag("kd-beispiele/../../ausbruch.txt", "draussen");
        }
        var inhalt = Wiederherstellung.Ansehen(datei);
        Assert.True(inhalt.FremdesKonto);
        Assert.Equal(-1, inhalt.Termine);
        Assert.Equal(Teile.Rahmen | Teile.Beispiele, inhalt.Enthalten);

        var ziel = Testumgebung.NeuerOrdner();
        var nichts = Wiederherstellung.Zurueckholen(datei, Teile.Nichts, ziel, ordner);
        Assert.Null(nichts.SicherungVorher);
        Assert.Empty(Directory.EnumerateFileSystemEntries(ziel));

        Directory.CreateDirectory(Path.Combine(ziel, "rahmen"));
        File.WriteAllText(Path.Combine(ziel, "rahmen", "gold.png"), "eigener");
        var ergebnis = Wiederherstellung.Zurueckholen(datei, Teile.Alles, ziel, ordner);
        Assert.Equal(Teile.Beispiele, ergebnis.Zurueckgeholt);
        Assert.Equal("eigener", File.ReadAllText(Path.Combine(ziel, "rahmen", "gold.png")));
        Assert.True(File.Exists(Path.Combine(ziel, "kd-beispiele", "spiel", "a.png")));
        Assert.False(File.Exists(Path.Combine(ziel, "ausbruch.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(ziel)!, "ausbruch.txt")));
        Assert.Contains(ergebnis.Hinweise, h => h.Contains("anderen Windows-Konto"));
    }

    // ─── Fehlerbericht ───

    [Fact]
    public void Fehlerbericht_packt_Protokolle_und_Einstellungen_ohne_Geheimnisse()
    {
        var protokolle = Testumgebung.NeuerOrdner();
        for (var i = 1; i <= 4; i++)
        {
            var p = Path.Combine(protokolle, $"regie-2025-03-0{i}.txt");
            File.WriteAllText(p, "Zeile " + i);
            File.SetLastWriteTimeUtc(p, new DateTime(2025, 3, i, 12, 0, 0, DateTimeKind.Utc));
        }
        var einstellungen = """{ "ObsPfad": "obs.exe", "ObsKennwortGeschuetzt": "abc", "DiscordBotTokenGeschuetzt": "", "Webseiten": [ { "Name": "Clan", "KennwortGeschuetzt": "xyz" } ] }""";
        var quellen = new Berichtsquellen(protokolle, Path.Combine(protokolle, "fehlt"), "Windows 11, 32 GB", einstellungen, string.Empty);
        var zip = Path.Combine(Ablage.Datei("Fehlerberichte"), Fehlerbericht.Dateiname(new DateTime(2025, 3, 4, 18, 30, 0)));

        var inhalt = Fehlerbericht.Bauen(zip, new Berichtswahl { Beschreibung = "OBS friert beim Start ein", Design = true },
            quellen, new DateTime(2025, 3, 4, 18, 30, 0));

        Assert.Equal(["sendezentrale/regie-2025-03-04.txt", "sendezentrale/regie-2025-03-03.txt", "sendezentrale/regie-2025-03-02.txt",
            "system.txt", "einstellungen.json"], inhalt);
        using var archiv = ZipFile.OpenRead(zip);
        string Lesen(string name) { using var r = new StreamReader(archiv.GetEntry(name)!.Open()); return r.ReadToEnd(); }
        var json = JsonDocument.Parse(Lesen("einstellungen.json")).RootElement;
        Assert.Equal("obs.exe", json.GetProperty("ObsPfad").GetString());
        Assert.Equal(Fehlerbericht.Entfernt, json.GetProperty("ObsKennwortGeschuetzt").GetString());
        Assert.Equal("", json.GetProperty("DiscordBotTokenGeschuetzt").GetString());
        Assert.Equal(Fehlerbericht.Entfernt, json.GetProperty("Webseiten")[0].GetProperty("KennwortGeschuetzt").GetString());
        var liesmich = Lesen("LIESMICH.txt");
        Assert.Contains("OBS friert beim Start ein", liesmich);
        Assert.Contains("OBS-Protokolle: keine gefunden", liesmich);
        Assert.Contains("Design: keins gewählt", liesmich);
    }

    [Theory]
    [InlineData("ApiKey", true)]
    [InlineData("Monkey", false)]
    public void Fehlerbericht_erkennt_Geheimes_am_Namen(string feld, bool geheim) =>
        Assert.Equal(geheim, Fehlerbericht.IstGeheim(feld));

    // ─── Wochenplan an Discord (Externeziele) ───

    [Fact]
    public async Task Wochenplan_geht_als_Text_und_Bild_an_den_Discord_Webhook()
    {
        var woche = new DateTime(2025, 6, 2);
        var termine = new[] { Termin("Abendrunde", new DateTime(2025, 6, 3, 20, 0, 0)), Termin("Abgesagt", new DateTime(2025, 6, 4, 20, 0, 0)) };
        termine[1].Abgesagt = true;
        var auftritt = new Auftritt("https://www.twitch.tv/kanal", "https://kanal.example", "", ["Sim Racing"]);
        var text = Externeziele.TextDiscord(woche, termine, auftritt);
        Assert.StartsWith("📅 **Streamplan · Woche", text);
        Assert.Contains("03.06. · 20:00 · Abendrunde (Assetto Corsa)", text);
        Assert.DoesNotContain("Abgesagt", text);
        Assert.EndsWith("🌐 https://kanal.example", text);

        var bild = Path.Combine(Testumgebung.NeuerOrdner(), "wochenplan.png");
        File.WriteAllBytes(bild, [0x89, 0x50, 0x4E, 0x47]);
        var versuche = 0;
        var discord = new Gegenstelle(_ => ++versuche == 1
            ? Json(HttpStatusCode.TooManyRequests, "{\"retry_after\": 0.1}")
            : new HttpResponseMessage(HttpStatusCode.NoContent));
        var webhook = "https://discord.com/api/webhooks/123456789/abcdefghijklmnop";

        var ergebnis = await Externeziele.DiscordSendenAsync(webhook, text, bild, new HttpClient(discord), absender: "Discord-Kanal");

        Assert.True(ergebnis.Gut);
        Assert.Equal(2, discord.Anfragen.Count);
        var (anfrage, koerper) = discord.Anfragen[1];
        Assert.Equal((HttpMethod.Post, webhook), (anfrage.Method, anfrage.RequestUri!.ToString()));
        Assert.Contains("payload_json", koerper);
        Assert.Contains("wochenplan.png", koerper);
        Assert.Contains("\"username\":\"d1scord-Kanal\"", koerper);
        Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", koerper);
    }

    [Fact]
    public void Wochenplan_fuer_X_bleibt_unter_280_Zeichen()
    {
        var woche = new DateTime(2025, 6, 2);
        var termine = Enumerable.Range(0, 14).Select(i => Termin("Ein recht langer Titel für den Abend Nummer " + i, woche.AddDays(i / 2).AddHours(14 + i % 2 * 6))).ToList();
        var auftritt = new Auftritt("https://www.twitch.tv/kanal", "", "", ["Sim Racing", "Assetto Corsa", "Liga"]);

        var text = Externeziele.TextX(woche, termine, auftritt);

        Assert.True(text.Length <= Externeziele.XHoechstlaenge, text.Length.ToString());
        Assert.StartsWith("Streamplan 02.–08.06.", text);
        Assert.Matches(@"\+\d+ weitere\nhttps://www\.twitch\.tv/kanal", text);
        Assert.Equal(Externeziele.Discord, Externeziele.ZieleFuer("plan.png")[0]);
        Assert.Equal([Externeziele.Instagram], Externeziele.ZieleFuer("Plan-Story.PNG"));
    }

    [Fact]
    public async Task Discord_Webhook_weist_fremde_Adressen_ab_und_meldet_Fehler()
    {
        var discord = new Gegenstelle(_ => Json(HttpStatusCode.NotFound, "{\"message\": \"Unknown Webhook\"}"));
        var http = new HttpClient(discord);
        foreach (var fremd in new[] { "http://discord.com/api/webhooks/123456789/abcdefghijklmnop", "https://discord.example/api/webhooks/123456789/abcdefghijklmnop",
                     "https://discord.com/api/webhooks/12/abcdefghijklmnop", "https://discord.com/api/channels/123456789/abcdefghijklmnop" })
            Assert.False((await Externeziele.DiscordSendenAsync(fremd, "x", "", http)).Gut);
        Assert.Empty(discord.Anfragen);

        var ergebnis = await Externeziele.DiscordSendenAsync("https://discord.com/api/v10/webhooks/123456789/abcdefghijklmnop", "x", "", http);
        Assert.Equal((false, 404), (ergebnis.Gut, ergebnis.Status));
        Assert.Contains("Unknown Webhook", ergebnis.Meldung);
    }

    // ─── Discord-Server (Bot) ───

    [Fact]
    public async Task Discordserver_legt_Event_an_und_richtet_den_Kanal_ein()
    {
        var einstellungen = new Einstellungen
        {
            DiscordBotTokenGeschuetzt = EinstellungenSpeicher.Schuetzen("bot-token-1"),
            DiscordServerId = " 4242 ",
        };
        var discord = new Gegenstelle(a => (a.Method.Method, a.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/api/v10/guilds/4242/scheduled-events") => Json(HttpStatusCode.OK, "{\"id\":\"777\"}"),
            ("PATCH", "/api/v10/guilds/4242/scheduled-events/777") => Json(HttpStatusCode.NotFound, "{}"),
            ("GET", "/api/v10/guilds/4242/channels") => Json(HttpStatusCode.OK, """
                [ {"id":"1","type":4,"name":"Streams","position":1},
                  {"id":"2","type":0,"name":"ankuendigungen","parent_id":"1","position":2},
                  {"id":"3","type":2,"name":"Sprachkanal","position":0},
                  {"id":"4","type":0,"name":"regeln","position":5},
                  {"id":"5","type":5,"name":"news","parent_id":"1","position":0} ]
                """),
            ("GET", "/api/v10/channels/2/webhooks") => Json(HttpStatusCode.OK, "[{\"name\":\"Anderer\",\"id\":\"9\",\"token\":\"t\"}]"),
            ("POST", "/api/v10/channels/2/webhooks") => Json(HttpStatusCode.OK, "{\"id\":\"88\",\"token\":\"tok-abcdefghij\"}"),
            ("POST", "/api/v10/guilds/4242/channels") => Json(HttpStatusCode.Created, "{\"id\":\"6\",\"name\":\"clan-news\"}"),
            ("GET", "/api/v10/guilds/4242") => Json(HttpStatusCode.OK, "{\"id\":\"4242\",\"name\":\"Clan-Server\"}"),
            _ => Json(HttpStatusCode.BadRequest, "{}"),
        });
        var server = new Discordserver(einstellungen, new HttpClient(discord));
        Assert.True(server.Angemeldet);

        var termin = Termin("Abendrunde", new DateTime(2025, 7, 1, 20, 0, 0));
        Assert.Equal("777", await server.AnlegenAsync(termin, CancellationToken.None));
        var (anfrage, koerper) = discord.Anfragen[0];
        Assert.Equal("Bot bot-token-1", anfrage.Headers.Authorization?.ToString());
        var ev = JsonDocument.Parse(koerper).RootElement;
        Assert.Equal("Abendrunde", ev.GetProperty("name").GetString());
        Assert.Equal("2025-07-01T18:00:00Z", ev.GetProperty("scheduled_start_time").GetString());
        Assert.Equal("2025-07-01T19:30:00Z", ev.GetProperty("scheduled_end_time").GetString());
        Assert.Equal("https://www.twitch.tv/kanal", ev.GetProperty("entity_metadata").GetProperty("location").GetString());
        Assert.Contains("🎮 Assetto Corsa", ev.GetProperty("description").GetString());
        // Kennt Discord das Event nicht mehr, legt der Aufrufer es neu an.
        Assert.False(await server.AendernAsync("777", termin, CancellationToken.None));

        var kanaele = await server.KanaeleAsync();
        Assert.Equal(["regeln", "news", "ankuendigungen"], kanaele.Select(k => k.Name));
        Assert.Equal("#news  ·  Streams", kanaele[1].Anzeige);
        Assert.Equal("https://discord.com/api/webhooks/88/tok-abcdefghij", await server.WebhookFuerKanalAsync("2"));
        Assert.Equal("{\"name\":\"Sendezentrale\"}", discord.Anfragen[^1].Koerper);
        Assert.Equal(new Discordserver.Kanal("6", "clan-news", "", 0), await server.KanalAnlegenAsync(" #clan-news"));
        Assert.Equal("{\"name\":\"clan-news\",\"type\":0}", discord.Anfragen[^1].Koerper);
        Assert.Equal("Clan-Server", await server.PruefenAsync());
    }

    [Fact]
    public async Task Discordserver_wartet_bei_429_und_meldet_Fehler_lesbar()
    {
        var einstellungen = new Einstellungen { DiscordBotTokenGeschuetzt = EinstellungenSpeicher.Schuetzen("alt"), DiscordServerId = "4242" };
        var antworten = new Queue<HttpResponseMessage>([
            Json(HttpStatusCode.TooManyRequests, "{\"retry_after\": 0.01}"), Json(HttpStatusCode.OK, "{\"name\":\"Clan-Server\"}"),
            Json(HttpStatusCode.Unauthorized, "{}"),
            Json(HttpStatusCode.BadRequest, "{\"message\":\"Maximum number of scheduled events reached\"}"),
            Json(HttpStatusCode.NotFound, "{}")]);
        var discord = new Gegenstelle(_ => antworten.Dequeue());
        var server = new Discordserver(einstellungen, new HttpClient(discord));

        Assert.Equal("Clan-Server", await server.PruefenAsync());
        Assert.Equal(2, discord.Anfragen.Count);
        var falsch = await Assert.ThrowsAsync<InvalidOperationException>(() => server.KanaeleAsync());
        Assert.Contains("Bot-Token stimmt nicht", falsch.Message);
        var voll = await Assert.ThrowsAsync<InvalidOperationException>(() => server.AnlegenAsync(Termin("x", DateTime.Today), CancellationToken.None));
        Assert.Contains("100 geplante Events", voll.Message);
        // Ein schon gelöschtes Event gilt als gelöscht; eine leere Kennung fragt gar nicht erst.
        Assert.True(await server.LoeschenAsync("777", CancellationToken.None));
        Assert.True(await server.LoeschenAsync(" ", CancellationToken.None));
        Assert.Equal(5, discord.Anfragen.Count);
    }

    // ─── Planänderungen an Discord ───

    [Fact]
    public void Discordmeldungen_melden_Planaenderungen_je_Kanal()
    {
        var jetzt = new DateTime(2025, 6, 1, 12, 0, 0);
        var planung = new Planungsdaten();
        var rennen = Termin("Liga-Abend", new DateTime(2025, 6, 3, 20, 0, 0));
        var shooter = Termin("Squad-Nacht", new DateTime(2025, 6, 4, 21, 0, 0), "Call of Duty");
        // Der erste Lauf meldet nichts — er richtet nur den Stand ein.
        Assert.False(Discordmeldungen.Vergleichen(planung, [rennen], jetzt).Etwas);

        rennen.Beginn = rennen.Beginn.AddHours(1);
        var aenderungen = Discordmeldungen.Vergleichen(planung, [rennen, shooter], jetzt);
        Assert.Equal([shooter], aenderungen.Neu);
        Assert.Equal([rennen], aenderungen.Verschoben);

        var einstellungen = new Einstellungen { DiscordMeldungWebhookGeschuetzt = "vorgabe" };
        einstellungen.DiscordKanalsaetze.Add(new Discordkanalsatz { Spiele = ["Assetto Corsa Competizione"], MeldungKanal = "1", MeldungWebhookGeschuetzt = "rennen" });
        einstellungen.DiscordKanalsaetze.Add(new Discordkanalsatz { Spiele = ["Call of Duty"], MeldungKanal = Discordkanalsatz.Aus });
        var teile = Discordmeldungen.Aufteilen(aenderungen,
            spiel => Discordkanalwahl.Webhook(einstellungen, Discordzweck.Meldung, spiel), ["vorgabe", "rennen"]);

        // «Assetto Corsa» trifft den Satz «Assetto Corsa Competizione» als ganzes Wort; der Shooter-Satz verzichtet.
        var teil = Assert.Single(teile);
        Assert.Equal("rennen", teil.Key);
        var meldung = Discordmeldungen.Meldung(teil.Value, new Auftritt("https://www.twitch.tv/kanal", "", "", []));
        Assert.StartsWith("**🔁 Verschoben**", meldung);
        Assert.Contains("03.06. 21:00 — Liga-Abend (Assetto Corsa)", meldung);
        Assert.DoesNotContain("Squad-Nacht", meldung);
        Assert.EndsWith("https://www.twitch.tv/kanal", meldung);
    }

    [Fact]
    public void Discordmeldungen_Absage_und_Wiederansetzung_und_Wochenplan_still()
    {
        var jetzt = new DateTime(2025, 6, 1, 12, 0, 0);
        var planung = new Planungsdaten();
        var termin = Termin("Liga-Abend", new DateTime(2025, 6, 3, 20, 0, 0));
        var woechentlich = Termin("Montagsrunde", new DateTime(2025, 6, 2, 20, 0, 0));
        woechentlich.Herkunft = "wochenplan";
        Discordmeldungen.Vergleichen(planung, [termin], jetzt);

        termin.Abgesagt = true;
        var a = Discordmeldungen.Vergleichen(planung, [termin, woechentlich], jetzt);
        Assert.Equal([termin], a.Abgesagt);
        Assert.Empty(a.Neu);
        termin.Abgesagt = false;
        Assert.Equal([termin], Discordmeldungen.Vergleichen(planung, [termin, woechentlich], jetzt).WiederAngesetzt);
        Assert.False(Discordmeldungen.Vergleichen(planung, [termin, woechentlich], jetzt).Etwas);
    }

    [Fact]
    public void Discordkanalwahl_nimmt_Satz_Verzicht_oder_Vorgabe()
    {
        var e = new Einstellungen { DiscordLiveWebhookGeschuetzt = "live-vorgabe" };
        e.DiscordKanalsaetze.Add(new Discordkanalsatz { Spiele = ["iRacing"], LiveKanal = "5", LiveWebhookGeschuetzt = "iracing-live" });
        e.DiscordKanalsaetze.Add(new Discordkanalsatz { Spiele = ["Portal"], LiveKanal = Discordkanalsatz.Aus, LiveWebhookGeschuetzt = "portal-live" });
        e.DiscordKanalsaetze.Add(new Discordkanalsatz { Spiele = ["Minecraft"], LiveKanal = "7" });

        Assert.Equal("iracing-live", Discordkanalwahl.Webhook(e, Discordzweck.Live, "IRACING"));
        Assert.Equal("", Discordkanalwahl.Webhook(e, Discordzweck.Live, "Portal"));
        Assert.Equal("", Discordkanalwahl.Webhook(e, Discordzweck.Live, "Portal 2"));
        Assert.Equal("live-vorgabe", Discordkanalwahl.Webhook(e, Discordzweck.Live, "Portalwelt"));
        Assert.Equal("live-vorgabe", Discordkanalwahl.Webhook(e, Discordzweck.Live, "Minecraft"));
        Assert.Equal("live-vorgabe", Discordkanalwahl.Webhook(e, Discordzweck.Live, "Tetris"));
    }

    // ─── Clan ───

    /// <summary>Der Webspace im Speicher: Pfad → Text.</summary>
    private sealed class Webspace : IWebablage
    {
        public Dictionary<string, string> Dateien { get; } = [];
        public List<string> Hochgeladen { get; } = [];
        public Action<string>? NachHochladen { get; set; }

        public void Hochladen(IReadOnlyList<Aenderung> dateien)
        {
            foreach (var d in dateien)
            {
                Dateien[d.Pfad] = File.ReadAllText(d.Voll);
                Hochgeladen.Add(d.Pfad);
                NachHochladen?.Invoke(d.Pfad);
            }
        }

        public List<string> TexteLesen(string unterordner, string endung) =>
            Dateien.Where(d => d.Key.StartsWith(unterordner + "/") && d.Key.EndsWith(endung)).Select(d => d.Value).ToList();
    }

    private static Aenderung Datei(string pfad, string text)
    {
        var voll = Path.Combine(Testumgebung.NeuerOrdner(), Path.GetFileName(pfad));
        File.WriteAllText(voll, text);
        return new Aenderung { Pfad = pfad, Voll = voll };
    }

    private static string Plan(string name, string titel) =>
        Webverteilung.Mitgliedsdatei($$"""{ "termine": [ { "titel": "{{titel}}", "beginn": "2030-01-01T20:00:00+01:00", "ende": "2030-01-01T22:00:00+01:00" } ] }""",
            new Webverteilung.Mitglied(Webverteilung.Mitgliedkennung(name), name, "#E4572E", "https://www.twitch.tv/" + name, "1.0.0"));

    [Fact]
    public void Clanveroeffentlichung_nimmt_den_Plan_eines_anderen_Clanmitglieds_auf()
    {
        var webspace = new Webspace();
        webspace.Dateien[Webverteilung.Dateipfad("alt")] = Plan("Alt", "Altes Rennen");
        // Während der ersten Runde lädt ein anderes Mitglied hoch.
        webspace.NachHochladen = pfad =>
        {
            if (pfad != "daten.json" || webspace.Dateien.ContainsKey(Webverteilung.Dateipfad("bea"))) return;
            webspace.Dateien[Webverteilung.Dateipfad("bea")] = Plan("Bea", "Beas Nacht");
        };
        var pausen = new List<int>();
        var eigener = Webverteilung.Mitgliedkennung("Kai");

        var wurzel = Clanveroeffentlichung.Veroeffentlichen(webspace, [Datei(Webverteilung.Dateipfad(eigener), Plan("Kai", "Kais Abend"))],
            text => [Datei("daten.json", text)], pausen.Add);

        Assert.Equal([1], pausen);
        Assert.Equal(2, webspace.Hochgeladen.Count(p => p == "daten.json"));
        Assert.Equal(wurzel, webspace.Dateien["daten.json"]);
        Assert.Equal(["Alt", "Bea", "Kai"], Webverteilung.Mitglieder(wurzel).Select(m => m.Name));
        Assert.Contains("Beas Nacht", wurzel);
    }

    [Fact]
    public void Clandiscordziel_nimmt_nur_die_Auswahl_der_Clanseite()
    {
        var clan = new Clanprofil { Discord = { BotTokenGeschuetzt = "x", ServerId = "1", EventTage = 7 } };
        clan.Seite.NurAuswahl = true;
        clan.Seite.Spiele = ["Assetto Corsa"];
        var ziel = new Clandiscordziel(clan, Auftritt.Leer, "Kai");
        var jetzt = new DateTime(2025, 6, 1);
        Assert.True(ziel.Angemeldet);

        var rennen = Termin("Liga", jetzt.AddDays(3));
        var spaet = Termin("Später", jetzt.AddDays(9));
        var anderes = Termin("Squad", jetzt.AddDays(2), "Call of Duty");
        var aufnahme = Termin("Nur Aufnahme", jetzt.AddDays(1));
        aufnahme.NurAufnahme = true;
        Assert.Equal([true, false, false, false], new[] { rennen, spaet, anderes, aufnahme }.Select(t => ziel.Gehoert(t, jetzt)));

        ziel.Kennung(rennen, "ev-1");
        Assert.Equal("ev-1", clan.Discord.Events[rennen.Kennung]);
        ziel.Kennung(rennen, "");
        Assert.Empty(clan.Discord.Events);
        clan.Discord.EventsAn = false;
        Assert.False(ziel.Angemeldet);
    }

    // ─── Aktualisierung ───

    [Fact]
    public async Task Aktualisierung_liest_die_Versionsantwort()
    {
        var port = Testumgebung.FreierPort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var antwort = "\uFEFF{ \"version\": \"2.4.0-amd64\", \"setup\": \"http://unsicher.example/setup.exe\", \"sha256\": \"AB\" }";
        var dienst = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                var daten = Encoding.UTF8.GetBytes(antwort);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(daten);
                ctx.Response.Close();
            }
        });
        var adresse = $"http://127.0.0.1:{port}/version.json";

        var neu = await Aktualisierung.PruefenAsync(adresse, "https://sendezentrale.example/", "2.3.9");
        Assert.NotNull(neu);
        Assert.Equal(("2.4.0-amd64", "https://sendezentrale.example/", null), (neu.Version, neu.Seite, neu.Setup));
        Assert.False(neu.SelbstAktualisierbar);
        // Dieselbe Fassung mit anderem Anhang ist nicht neuer.
        Assert.Null(await Aktualisierung.PruefenAsync(adresse, "https://sendezentrale.example/", "2.4.0-arm64"));
        await dienst;
        // Niemand antwortet: kein Absturz, nur nichts Neues.
        listener.Stop();
        Assert.Null(await Aktualisierung.PruefenAsync(adresse, "https://sendezentrale.example/", "1.0.0"));
    }

    [Theory]
    [InlineData("-1.0", "2.0", false)]
    [InlineData("1.0", "kaputt", false)]
    public void Aktualisierung_vergleicht_Versionen(string aktuell, string neu, bool neuer) =>
        Assert.Equal(neuer, Aktualisierung.IstNeuer(aktuell, neu));

    // ─── Einzähler ───

    [Fact]
    public void Einzaehler_zaehlt_ein_und_steht_auf_dem_Bildschirm()
    {
        Assert.Equal(["3", "2", "1", Einzaehler.Sendewort], Einzaehler.Schritte(Einzaehler.Sekunden(7)));
        Assert.Equal(["5", "4", "3", "2", "1", "AUF SENDUNG"], Einzaehler.Schritte(Einzaehler.Sekunden(5)));

        Assert.Equal(new Einzaehler.Platz(780, 108, 360), Einzaehler.Lage("oben", "gross", 0, 0, 1920, 1080));
        Assert.Equal(new Einzaehler.Platz(50, 0, 200), Einzaehler.Lage(" Unten ", "GROSS", 0, 0, 300, 200));
        Assert.Equal(260, Einzaehler.Lage("irgendwo", "riesig", 0, 0, 1920, 1080).Kante);

        // Ein Platz auf einem Bildschirm, den es nicht mehr gibt, rückt in die Mitte der Fläche.
        var alt = Einzaehler.EigeneLage(2500, 100, "mittel");
        Assert.Equal(alt, Einzaehler.AufFlaeche(alt, 1920, 0, 1920, 1080));
        Assert.Equal(new Einzaehler.Platz(830, 410, 260), Einzaehler.AufFlaeche(alt, 0, 0, 1920, 1080));
    }

    // ─── Autostart ───

    [Fact]
    public void Autostart_nimmt_das_eingerichtete_Programm_und_keinen_Bauordner()
    {
        // Mit Schrägstrichen, damit der Dateiname auch hier unter Linux abgetrennt wird.
        Assert.True(Autostart.DarfEintragen("C:/Program Files/Sendezentrale/Sendezentrale.exe"));
        Assert.False(Autostart.DarfEintragen("C:/Projekte/SendezentraleApp/bin/Release/net10.0-windows10.0.19041.0/Sendezentrale.exe"));
    }
}
