using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Sendezentrale.Einrichtung;
using Sendezentrale.Highlights;
using Sendezentrale.Regie;
using Sendezentrale.Twitch;
using Ereignisart = Sendezentrale.Twitch.Ereignisart;

namespace Sendezentrale.Tests;

/// <summary>Clips und Shorts, das Protokoll von OBS und die Twitch-Meldungen über EventSub.</summary>
public class ClipsTests
{
    [Fact]
    public async Task Clip_wird_in_den_Clipordner_gelegt_gespeichert_und_wiedergefunden()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var aufnahmen = Directory.CreateDirectory(Path.Combine(ordner, "Aufnahmen")).FullName;
        var clipordner = Path.Combine(ordner, "Clips");
        var liste = Path.Combine(ordner, "clips.json");
        var replay = Path.Combine(aufnahmen, "Replay 2026-01-05 20-11-03.mkv");
        File.WriteAllBytes(replay, [1, 2, 3]);

        // Frisch gesichert: in den Clip-Ordner und in die Liste.
        Assert.False(Clipverschiebung.Bleibt(replay, clipordner));
        var datei = await Clipverschiebung.VerschiebenAsync(replay, clipordner);
        Assert.Equal(Path.Combine(clipordner, "Replay 2026-01-05 20-11-03.mkv"), datei);
        var clip = new Clipablage(liste).Aufnehmen(datei, "termin-1", "Testspiel", "", "");
        Assert.Equal(new DateTime(2026, 1, 5, 20, 11, 3), clip.Gesichert);
        Assert.Equal(("16:9", false, "neu"), (clip.Format, clip.IstKd, clip.Stand));

        // Nach einem Neustart steht er wieder da — derselbe Clip, kein zweiter.
        var ablage = new Clipablage(liste);
        Assert.Same(ablage.Alle.Single(), ablage.Aufnehmen(datei, "termin-2", "Anderes", "Titel", ""));
        var wieder = ablage.Alle.Single();
        Assert.Equal((clip.Kennung, "termin-1", "Testspiel", "Titel"), (wieder.Kennung, wieder.TerminKennung, wieder.Spiel, wieder.Titel));

        // Verschoben: in den bekannten Ordnern wiedergefunden und gemerkt.
        var archiv = Directory.CreateDirectory(Path.Combine(ordner, "Archiv")).FullName;
        File.Move(datei, Path.Combine(archiv, Path.GetFileName(datei)));
        Assert.Equal(1, ablage.Wiederfinden(["", Path.Combine(ordner, "fehlt"), aufnahmen, archiv]));
        Assert.Equal(Path.Combine(archiv, Path.GetFileName(datei)), new Clipablage(liste).Alle.Single().Datei);

        ablage.Entfernen(ablage.Alle.Single());
        Assert.Empty(new Clipablage(liste).Alle);
    }

    [Fact]
    public async Task Short_wird_hochkant_aus_dem_Ende_des_Clips_geschnitten()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner, 4, "Replay 2026-01-05 20-11-03.mp4");
        var clip = new Clip { Datei = film, Titel = "Der Moment" };

        var ffmpeg = Shortschnitt.Finden(Testfilm.Ffmpeg)!;
        var ziel = Shortschnitt.Zieldatei(clip.Datei, null);
        await Shortschnitt.SchneidenAsync(ffmpeg, clip.Datei, ziel, 2, CancellationToken.None);

        Assert.Equal(Path.Combine(ordner, "Replay 2026-01-05 20-11-03_short.mp4"), ziel);
        var (dauer, groesse) = await Filmabtastung.KopfAsync(ffmpeg, ziel);
        Assert.Equal((2.0, (1080, 1920)), (Math.Round(dauer, 1), groesse));
        Assert.False(Aufnahmeliste.IstAufnahme(ziel));
        Assert.Equal("Der Moment #Shorts", Shortschnitt.Titel(clip, null));
    }

    // Ein Protokoll, wie OBS es schreibt: Kodierer beim Start, Videoeinstellungen, ein Stream
    // und eine Aufnahme mit dem Kodierer des Streams.
    private const string Obsprotokoll = """
        20:00:01.100: Available Encoders:
        20:00:01.100:   Video Encoders:
        20:00:01.100: 	- ffmpeg_svt_av1 (SVT-AV1)
        20:00:01.100: 	- obs_x264 (x264)
        20:00:01.100: 	- ffmpeg_nvenc (NVIDIA NVENC H.264 (FFmpeg))
        20:00:01.100: 	- jim_nvenc (NVIDIA NVENC H.264)
        20:00:01.100: 	- jim_hevc_nvenc (NVIDIA NVENC HEVC)
        20:00:01.100:   Audio Encoders:
        20:00:01.100: 	- ffmpeg_aac (FFmpeg AAC)
        20:00:01.200: ---------------------------------
        20:00:01.200: video settings reset:
        20:00:01.200: 	base resolution:   2560x1440
        20:00:01.200: 	output resolution: 1920x1080
        20:00:01.200: 	downscale filter:  Bicubic
        20:00:01.200: 	fps:               60000/1001
        20:00:01.200: 	format:            NV12
        20:05:00.000: ==== Streaming Start ===============================================
        20:05:00.010: [jim-nvenc: 'simple_video_stream'] settings:
        20:05:00.010: 	codec:        H264
        20:05:00.010: 	rate_control: CBR
        20:05:00.010: 	bitrate:      6000
        20:05:00.010: 	keyint:       120
        20:05:00.010: 	width:        1920
        20:05:00.010: 	height:       1080
        20:05:00.020: [FFmpeg aac encoder: 'simple_aac'] bitrate: 160, channels: 2, channels mask: 3
        20:06:00.000: ==== Recording Start ===============================================
        20:30:00.000: Output 'simple_stream': Number of lagged frames due to rendering lag/stalls: 1621 (1.5%)
        20:30:00.100: Video stopped, number of skipped frames due to encoding lag: 12/89000 (0.0%)
        20:30:00.200: ==== Streaming Stop ================================================
        """;

    [Fact]
    public void Obsprotokoll_mit_Lauf_wird_gefunden_und_gelesen()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var mitLauf = Path.Combine(ordner, "2026-01-05 20-00-00.txt");
        File.WriteAllText(mitLauf, Obsprotokoll.Replace("\n", "\r\n"));
        File.SetLastWriteTimeUtc(mitLauf, DateTime.UtcNow.AddHours(-2));
        var ohneLauf = Path.Combine(ordner, "2026-01-06 18-00-00.txt");
        File.WriteAllText(ohneLauf, "18:00:00.000: OBS 31.0.0 (64-bit, windows)\n18:00:01.000: Video Encoders:\n18:00:01.000: \t- obs_x264 (x264)\n");

        var datei = Obsbericht.NeuestesMitLauf(12, ordner);
        Assert.Equal(mitLauf, datei);

        var bericht = Obsbericht.Lesen(datei!);
        Assert.Equal((new Bildformat(2560, 1440), new Bildformat(1920, 1080), 60), (bericht.Leinwand, bericht.Ausgabe, bericht.Fps));
        Assert.Equal(new Kodiererlauf(new Bildformat(1920, 1080), Videocodec.H264, "CBR", 6000, 0, "jim-nvenc"), bericht.Stream);
        // Die Aufnahme lief mit dem Kodierer des Streams, samt Ton.
        Assert.Equal(bericht.Stream, bericht.Aufnahme);
        Assert.Equal((160, 160), (bericht.StreamTonbitrate, bericht.AufnahmeTonbitrate));
        Assert.Equal((1.5, 0.0, true), (bericht.VerloreneProzent, bericht.UebersprungeneProzent, bericht.Leistungsproblem));

        // Die angebotenen Kodierer: die Grafikkarte vor dem Prozessor.
        var kodierer = Obsbericht.Kodierer(datei!);
        Assert.Equal(5, kodierer.Count);
        Assert.Equal("jim_nvenc", Obsbericht.KodiererFuer(kodierer, Videocodec.H264));
        Assert.Equal("jim_hevc_nvenc", Obsbericht.KodiererFuer(kodierer, Videocodec.Hevc));
    }

    /// <summary>Ein freier Port auf 127.0.0.1.</summary>
    private static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Ein Websocket-Gegenüber wie der EventSub-Dienst, auf 127.0.0.1.</summary>
    private sealed class Eventsubdienst : IAsyncDisposable
    {
        private readonly HttpListener _horcher = new();
        public string Adresse { get; }

        public Eventsubdienst()
        {
            var port = FreierPort();
            _horcher.Prefixes.Add($"http://127.0.0.1:{port}/");
            _horcher.Start();
            Adresse = $"ws://127.0.0.1:{port}/ws";
        }

        /// <summary>Nimmt die nächste Verbindung an.</summary>
        public async Task<WebSocket> AnnehmenAsync()
        {
            var kontext = await _horcher.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(15));
            return (await kontext.AcceptWebSocketAsync(null)).WebSocket;
        }

        public static Task SendenAsync(WebSocket socket, string json) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        public static string Willkommen(string sitzung) =>
            """{"metadata":{"message_id":"w-1","message_type":"session_welcome","message_timestamp":"2026-01-05T20:00:00Z"},"payload":{"session":{"id":"""
            + $"\"{sitzung}\"" + ""","status":"connected","keepalive_timeout_seconds":10,"reconnect_url":null}}}""";

        public static string Mitteilung(string kennung, string typ, string ereignis) =>
            $$$"""{"metadata":{"message_id":"{{{kennung}}}","message_type":"notification","message_timestamp":"2026-01-05T20:01:00Z","subscription_type":"{{{typ}}}","subscription_version":"1"},"payload":{"subscription":{"id":"abo-1","type":"{{{typ}}}","version":"1","status":"enabled"},"event":{{{ereignis}}}}}""";

        public ValueTask DisposeAsync()
        {
            _horcher.Close();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Eine Verbindung, die ihre Ereignisse, Sitzungen und Zustände mitschreibt.</summary>
    private static (EventsubVerbindung Verbindung, ConcurrentQueue<Twitchereignis> Ereignisse, ConcurrentQueue<string> Sitzungen,
        ConcurrentQueue<string> Zustaende) Verbinden(string adresse)
    {
        var ereignisse = new ConcurrentQueue<Twitchereignis>();
        var sitzungen = new ConcurrentQueue<string>();
        var zustaende = new ConcurrentQueue<string>();
        var verbindung = new EventsubVerbindung((sitzung, _) => { sitzungen.Enqueue(sitzung); return Task.CompletedTask; }, adresse);
        verbindung.Ereignis += ereignisse.Enqueue;
        verbindung.Zustand += zustaende.Enqueue;
        return (verbindung, ereignisse, sitzungen, zustaende);
    }

    private static async Task WartenBis(Func<bool> bedingung)
    {
        for (var i = 0; i < 300 && !bedingung(); i++)
            await Task.Delay(50);
        Assert.True(bedingung(), "Zeit abgelaufen");
    }

    [Fact]
    public async Task Eventsub_meldet_nach_dem_Willkommen_die_Mitteilungen()
    {
        await using var dienst = new Eventsubdienst();
        var (verbindung, ereignisse, sitzungen, zustaende) = Verbinden(dienst.Adresse);
        await using (verbindung)
        {
            verbindung.Starten();
            var socket = await dienst.AnnehmenAsync();
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Willkommen("sitzung-1"));
            await WartenBis(() => !zustaende.IsEmpty);
            Assert.Equal(new[] { "sitzung-1" }, sitzungen);

            var raid = """{"from_broadcaster_user_name":"Gastkanal","to_broadcaster_user_id":"42","viewers":17}""";
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-1", "channel.raid", raid));
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-1", "channel.raid", raid));   // doppelt gesandt
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-2", "channel.subscribe",
                """{"user_name":"Beschenkt","tier":"1000","is_gift":true}"""));   // kommt als Geschenk
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-3", "channel.subscription.gift",
                """{"user_name":"Gönnerin","total":5,"tier":"2000","is_anonymous":false}"""));
            await WartenBis(() => ereignisse.Count >= 2);
            await Task.Delay(200);

            Assert.Equal(new[] { (Ereignisart.Raid, "Gastkanal"), (Ereignisart.Geschenkabo, "Gönnerin") },
                ereignisse.Select(e => (e.Art, e.Wer)));
            Assert.Equal(new DateTimeOffset(2026, 1, 5, 20, 1, 0, TimeSpan.Zero), ereignisse.First().Zeit);
            Assert.Contains("17", ereignisse.First().Was);
            Assert.Contains("5", ereignisse.Last().Was);
        }
    }
}
