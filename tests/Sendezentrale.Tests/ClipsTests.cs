/*
 * Runs the clip pipeline against real files in a new folder from Testumgebung.NeuerOrdner. A
 * replay is moved into the clip folder, recorded in a Clipablage backed by a JSON list, cut into a
 * portrait short with ffmpeg, and OBS logs are read into an Obsbericht. The second half drives
 * EventsubVerbindung against Eventsubdienst, a local HttpListener websocket server that sends
 * hand-built JSON frames. Verbinden routes the connection's callbacks into concurrent queues, and
 * the test thread polls them through WartenBis. Each test makes its own folder or port, so no test
 * depends on another.
 */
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
    /// <summary>
    /// Follows one replay from move to removal. Each new Clipablage over the same clips.json checks
    /// that the previous step was saved to disk.
    /// </summary>
    [Fact]
    public async Task Clip_wird_in_den_Clipordner_gelegt_gespeichert_und_wiedergefunden()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var aufnahmen = Directory.CreateDirectory(Path.Combine(ordner, "Aufnahmen")).FullName;
        var clipordner = Path.Combine(ordner, "Clips");
        var liste = Path.Combine(ordner, "clips.json");
        // The name has the replay pattern, and Aufnehmen takes Gesichert from its time stamp:
        // 20-11-03 becomes 20:11:03.
        var replay = Path.Combine(aufnahmen, "Replay 2026-01-05 20-11-03.mkv");
        File.WriteAllBytes(replay, [1, 2, 3]);

        // Frisch gesichert: in den Clip-Ordner und in die Liste.
        Assert.False(Clipverschiebung.Bleibt(replay, clipordner));
        // clipordner is never created here, so VerschiebenAsync has to cope with a missing target
        // folder; the name is free there, so it stays unchanged.
        var datei = await Clipverschiebung.VerschiebenAsync(replay, clipordner);
        Assert.Equal(Path.Combine(clipordner, "Replay 2026-01-05 20-11-03.mkv"), datei);
        // New clips start with Format 16:9, IstKd false and Stand neu; the title and the last
        // argument are empty here.
        var clip = new Clipablage(liste).Aufnehmen(datei, "termin-1", "Testspiel", "", "");
        Assert.Equal(new DateTime(2026, 1, 5, 20, 11, 3), clip.Gesichert);
        Assert.Equal(("16:9", false, "neu"), (clip.Format, clip.IstKd, clip.Stand));

        // Nach einem Neustart steht er wieder da — derselbe Clip, kein zweiter.
        var ablage = new Clipablage(liste);
        // A second Aufnehmen for the same file returns the stored instance instead of adding one.
        // It keeps the first TerminKennung and Spiel but fills in the Titel that was still empty,
        // as the next assertion shows.
        Assert.Same(ablage.Alle.Single(), ablage.Aufnehmen(datei, "termin-2", "Anderes", "Titel", ""));
        var wieder = ablage.Alle.Single();
        Assert.Equal((clip.Kennung, "termin-1", "Testspiel", "Titel"), (wieder.Kennung, wieder.TerminKennung, wieder.Spiel, wieder.Titel));

        // Verschoben: in den bekannten Ordnern wiedergefunden und gemerkt.
        var archiv = Directory.CreateDirectory(Path.Combine(ordner, "Archiv")).FullName;
        // The file is moved outside the ablage, so the stored Datei now points at a path that no
        // longer exists.
        File.Move(datei, Path.Combine(archiv, Path.GetFileName(datei)));
        // Wiederfinden skips the empty entry and the missing folder, finds the file by name in
        // archiv, and returns how many clips it relocated: 1.
        Assert.Equal(1, ablage.Wiederfinden(["", Path.Combine(ordner, "fehlt"), aufnahmen, archiv]));
        // A fresh Clipablage reads the new path, so Wiederfinden also wrote the list.
        Assert.Equal(Path.Combine(archiv, Path.GetFileName(datei)), new Clipablage(liste).Alle.Single().Datei);

        // Entfernen also writes the list, so a reload finds no clips.
        ablage.Entfernen(ablage.Alle.Single());
        Assert.Empty(new Clipablage(liste).Alle);
    }

    /// <summary>
    /// Cuts a short from a generated film and probes the result with ffmpeg rather than trusting
    /// the file name.
    /// </summary>
    [Fact]
    public async Task Short_wird_hochkant_aus_dem_Ende_des_Clips_geschnitten()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner, 4, "Replay 2026-01-05 20-11-03.mp4");
        var clip = new Clip { Datei = film, Titel = "Der Moment" };

        // Finden resolves the ffmpeg path held by Testfilm; the null-forgiving operator reflects
        // that the test expects it to be found.
        var ffmpeg = Shortschnitt.Finden(Testfilm.Ffmpeg)!;
        // With no termin given, Zieldatei puts the short next to its source, adds _short to the
        // name and uses .mp4.
        var ziel = Shortschnitt.Zieldatei(clip.Datei, null);
        // Asks for a two-second piece; the probe below rounds its duration to one decimal and
        // expects 2.0.
        await Shortschnitt.SchneidenAsync(ffmpeg, clip.Datei, ziel, 2, CancellationToken.None);

        Assert.Equal(Path.Combine(ordner, "Replay 2026-01-05 20-11-03_short.mp4"), ziel);
        // KopfAsync returns the duration and the frame size, width first, so 1080 by 1920 is
        // portrait.
        var (dauer, groesse) = await Filmabtastung.KopfAsync(ffmpeg, ziel);
        Assert.Equal((2.0, (1080, 1920)), (Math.Round(dauer, 1), groesse));
        // IstAufnahme rejects the _short name, so a finished short is never taken for a recording.
        Assert.False(Aufnahmeliste.IstAufnahme(ziel));
        // Titel appends a space and #Shorts to the clip's own title.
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
        // The sample is written with CRLF line ends, so the parser must handle them.
        File.WriteAllText(mitLauf, Obsprotokoll.Replace("\n", "\r\n"));
        // The older log must still fall inside the limit of 12 passed to NeuestesMitLauf.
        File.SetLastWriteTimeUtc(mitLauf, DateTime.UtcNow.AddHours(-2));
        var ohneLauf = Path.Combine(ordner, "2026-01-06 18-00-00.txt");
        // This newer log only lists encoders and has no start marker, so NeuestesMitLauf passes
        // over it even though it is more recent.
        File.WriteAllText(ohneLauf, "18:00:00.000: OBS 31.0.0 (64-bit, windows)\n18:00:01.000: Video Encoders:\n18:00:01.000: \t- obs_x264 (x264)\n");

        var datei = Obsbericht.NeuestesMitLauf(12, ordner);
        Assert.Equal(mitLauf, datei);

        var bericht = Obsbericht.Lesen(datei!);
        Assert.Equal((new Bildformat(2560, 1440), new Bildformat(1920, 1080), 60), (bericht.Leinwand, bericht.Ausgabe, bericht.Fps));
        // The stream run comes from the settings block after Streaming Start: size from width and
        // height, codec, rate control, bitrate 6000, 0 for the missing cqp, and the tag from the
        // bracket.
        Assert.Equal(new Kodiererlauf(new Bildformat(1920, 1080), Videocodec.H264, "CBR", 6000, 0, "jim-nvenc"), bericht.Stream);
        // Die Aufnahme lief mit dem Kodierer des Streams, samt Ton.
        Assert.Equal(bericht.Stream, bericht.Aufnahme);
        // The recording has no aac line of its own, so it takes the stream's 160.
        Assert.Equal((160, 160), (bericht.StreamTonbitrate, bericht.AufnahmeTonbitrate));
        // The 1.5 comes from the lagged-frames line and the 0.0 from the skipped-frames line. Here
        // 1.5 percent sets Leistungsproblem, while 0.2 percent in a later test does not.
        Assert.Equal((1.5, 0.0, true), (bericht.VerloreneProzent, bericht.UebersprungeneProzent, bericht.Leistungsproblem));

        // Die angebotenen Kodierer: die Grafikkarte vor dem Prozessor.
        var kodierer = Obsbericht.Kodierer(datei!);
        // Five entries: four video encoders and the aac audio encoder; the section headers are not
        // counted.
        Assert.Equal(5, kodierer.Count);
        // For H.264, KodiererFuer picks jim_nvenc, even though obs_x264 and ffmpeg_nvenc come
        // before it in the list.
        Assert.Equal("jim_nvenc", Obsbericht.KodiererFuer(kodierer, Videocodec.H264));
        // HEVC maps to jim_hevc_nvenc; the SVT-AV1 entry matches neither codec.
        Assert.Equal("jim_hevc_nvenc", Obsbericht.KodiererFuer(kodierer, Videocodec.Hevc));
    }

    /// <summary>Ein Websocket-Gegenüber wie der EventSub-Dienst, auf 127.0.0.1.</summary>
    private sealed class Eventsubdienst : IAsyncDisposable
    {
        /// <summary>
        /// The listener serves plain HTTP; each websocket upgrade is accepted per request in
        /// AnnehmenAsync.
        /// </summary>
        private readonly HttpListener _horcher = new();
        public string Adresse { get; }

        public Eventsubdienst()
        {
            // A fresh port per instance keeps the two EventSub tests apart.
            var port = Testumgebung.FreierPort();
            _horcher.Prefixes.Add($"http://127.0.0.1:{port}/");
            _horcher.Start();
            // The prefix covers the whole root, so the /ws path and a query such as ?neu in the
            // reconnect test reach the same listener.
            Adresse = $"ws://127.0.0.1:{port}/ws";
        }

        /// <summary>Nimmt die nächste Verbindung an.</summary>
        public async Task<WebSocket> AnnehmenAsync()
        {
            // The 15-second limit makes a connection that never arrives fail the test instead of
            // hanging it.
            var kontext = await _horcher.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(15));
            // Passing null accepts the upgrade without a subprotocol.
            return (await kontext.AcceptWebSocketAsync(null)).WebSocket;
        }

        /// <summary>
        /// Each JSON string is sent as one complete text frame.
        /// </summary>
        public static Task SendenAsync(WebSocket socket, string json) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// Builds a session_welcome frame with a fixed keepalive and no reconnect URL; only the
        /// session id varies.
        /// </summary>
        public static string Willkommen(string sitzung) =>
            """{"metadata":{"message_id":"w-1","message_type":"session_welcome","message_timestamp":"2026-01-05T20:00:00Z"},"payload":{"session":{"id":"""
            + $"\"{sitzung}\"" + ""","status":"connected","keepalive_timeout_seconds":10,"reconnect_url":null}}}""";

        /// <summary>
        /// Builds a notification frame. typ appears both as subscription_type in the metadata and
        /// as the subscription's type. ereignis is inserted raw as the event object, so it must be
        /// valid JSON.
        /// </summary>
        public static string Mitteilung(string kennung, string typ, string ereignis) =>
            $$$"""{"metadata":{"message_id":"{{{kennung}}}","message_type":"notification","message_timestamp":"2026-01-05T20:01:00Z","subscription_type":"{{{typ}}}","subscription_version":"1"},"payload":{"subscription":{"id":"abo-1","type":"{{{typ}}}","version":"1","status":"enabled"},"event":{{{ereignis}}}}}""";

        public ValueTask DisposeAsync()
        {
            // Only the listener is closed here; sockets already handed out are left to the
            // connection under test.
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
        // The first argument is called once per welcomed session. The reconnect test counts these
        // calls to show that a reconnect does not repeat them.
        var verbindung = new EventsubVerbindung((sitzung, _) => { sitzungen.Enqueue(sitzung); return Task.CompletedTask; }, adresse);
        // Concurrent queues are used because these events may be raised away from the test thread.
        verbindung.Ereignis += ereignisse.Enqueue;
        verbindung.Zustand += zustaende.Enqueue;
        return (verbindung, ereignisse, sitzungen, zustaende);
    }

    private static async Task WartenBis(Func<bool> bedingung)
    {
        // Polls every 50 ms up to 300 times, about 15 seconds, then checks once more so that a
        // timeout fails with Zeit abgelaufen.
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
            // Starten only begins connecting; the server side must accept before any frame can be
            // sent.
            verbindung.Starten();
            var socket = await dienst.AnnehmenAsync();
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Willkommen("sitzung-1"));
            // The first Zustand follows the welcome, and by then the session callback has already
            // run.
            await WartenBis(() => !zustaende.IsEmpty);
            Assert.Equal(new[] { "sitzung-1" }, sitzungen);

            var raid = """{"from_broadcaster_user_name":"Gastkanal","to_broadcaster_user_id":"42","viewers":17}""";
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-1", "channel.raid", raid));
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-2", "channel.subscribe",
                """{"user_name":"Beschenkt","tier":"1000","is_gift":true}"""));   // kommt als Geschenk
            await Eventsubdienst.SendenAsync(socket, Eventsubdienst.Mitteilung("m-3", "channel.subscription.gift",
                """{"user_name":"Gönnerin","total":5,"tier":"2000","is_anonymous":false}"""));
            await WartenBis(() => ereignisse.Count >= 2);
            // The extra pause lets a stray third event arrive, so the exact sequence check below
            // also proves that the gift-flagged subscribe was dropped.
            await Task.Delay(200);

            Assert.Equal(new[] { (Ereignisart.Raid, "Gastkanal"), (Ereignisart.Geschenkabo, "Gönnerin") },
                ereignisse.Select(e => (e.Art, e.Wer)));
            // Zeit is taken from the metadata's message_timestamp.
            Assert.Equal(new DateTimeOffset(2026, 1, 5, 20, 1, 0, TimeSpan.Zero), ereignisse.First().Zeit);
            // Was holds the viewer count for a raid and the gift total for a gift subscription.
            Assert.Contains("17", ereignisse.First().Was);
            Assert.Contains("5", ereignisse.Last().Was);
        }
    }

    // ---- Regeln und Fehlerwege ------------------------------------------------

    [Fact]
    public async Task Clipordner_nimmt_nur_fertige_Wiederholungen_auf()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var liste = Path.Combine(ordner, "clips.json");
        // A broken list file is not fatal: the ablage starts empty instead of throwing.
        File.WriteAllText(liste, "[{ kaputt");
        var ablage = new Clipablage(liste);
        Assert.Empty(ablage.Alle);

        var aufnahmen = Directory.CreateDirectory(Path.Combine(ordner, "Aufnahmen")).FullName;
        string Datei(string name, int bytes = 3, bool alt = true)
        {
            var pfad = Path.Combine(aufnahmen, name);
            File.WriteAllBytes(pfad, new byte[bytes]);
            // A write time five minutes back marks a finished file; a current one marks a file OBS
            // may still be writing.
            if (alt) File.SetLastWriteTime(pfad, DateTime.Now.AddMinutes(-5));
            return pfad;
        }
        var fertig = Datei("Replay 2026-01-05 20-11-03.mkv");
        Datei("Replay 2026-01-05 20-12-00.mkv", alt: false);      // OBS schreibt noch
        Datei("Replay 2026-01-05 20-13-00.mkv", bytes: 0);        // leer
        Datei("Replay 2026-01-05 20-14-00.txt");
        Datei("Replay 2026-01-05 20-15-00_kd.mp4");
        Datei("Replay 2026-01-05 20-16-00_short.mp4");
        Datei("2026-01-05 20-00-00.mkv");                         // die Aufnahme selbst

        // Only the first file qualifies. The others are too new, empty, not a video, named with
        // _kd or _short, or lack the Replay prefix.
        Assert.Equal(1, ablage.OrdnerDurchsuchen(aufnahmen, "termin-1", "Testspiel"));
        // A second scan finds the file already listed and adds nothing.
        Assert.Equal(0, ablage.OrdnerDurchsuchen(aufnahmen, "termin-1", "Testspiel"));
        // A missing folder returns 0 instead of throwing.
        Assert.Equal(0, ablage.OrdnerDurchsuchen(Path.Combine(ordner, "fehlt"), "", ""));
        // The clip stays where it was found, and its time comes from the name.
        var clip = Assert.Single(new Clipablage(liste).Alle);
        Assert.Equal((fertig, "termin-1", "Testspiel", new DateTime(2026, 1, 5, 20, 11, 3)),
            (clip.Datei, clip.TerminKennung, clip.Spiel, clip.Gesichert));

        // Verschieben: ein schon belegter Name bekommt eine Nummer; was schon dort liegt, bleibt.
        var clipordner = Directory.CreateDirectory(Path.Combine(ordner, "Clips")).FullName;
        // An older file with the same name already lies in the clip folder and must not be
        // overwritten.
        File.WriteAllText(Path.Combine(clipordner, Path.GetFileName(fertig)), "älter");
        var neu = await Clipverschiebung.VerschiebenAsync(fertig, clipordner);
        // VerschiebenAsync takes the first free name by adding (2) before the extension.
        Assert.Equal(Path.Combine(clipordner, "Replay 2026-01-05 20-11-03 (2).mkv"), neu);
        // A trailing separator counts as the same folder, and a file already inside it stays.
        Assert.True(Clipverschiebung.Bleibt(neu, clipordner + Path.DirectorySeparatorChar));
        // A blank clip-folder setting also leaves the file where it is.
        Assert.True(Clipverschiebung.Bleibt(neu, " "));
        // A source that no longer exists also gives true, so no move is attempted.
        Assert.True(Clipverschiebung.Bleibt(fertig, clipordner));   // nicht mehr da
    }

    [Fact]
    public async Task Shortschnitt_Fehlerwege_und_Titel()
    {
        var ordner = Testumgebung.NeuerOrdner();
        // ffmpeg im Ordner oder in dessen bin; ein falscher Pfad fällt auf den Suchpfad zurück.
        var bin = Directory.CreateDirectory(Path.Combine(ordner, "werkzeug", "bin")).FullName;
        // An empty file named ffmpeg is accepted, so Finden checks that the file is present, not
        // that it works.
        File.WriteAllText(Path.Combine(bin, "ffmpeg"), "");
        // Given the tool folder, Finden also looks in its bin subfolder.
        Assert.Equal(Path.Combine(bin, "ffmpeg"), Shortschnitt.Finden(Path.Combine(ordner, "werkzeug")));
        // Surrounding quotes are stripped before the lookup.
        Assert.Equal(Testfilm.Ffmpeg, Shortschnitt.Finden("\"" + Testfilm.Ffmpeg + "\""));
        // The test expects the fallback for a folder without ffmpeg to equal Testfilm.Ffmpeg.
        Assert.Equal(Testfilm.Ffmpeg, Shortschnitt.Finden(Path.Combine(ordner, "fehlt")));

        // Ohne Quelle kein Short, und keine Datei bleibt zurück.
        var ziel = Path.Combine(ordner, "weg_short.mp4");
        // A missing source makes SchneidenAsync throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Shortschnitt.SchneidenAsync(Testfilm.Ffmpeg, Path.Combine(ordner, "weg.mp4"), ziel, 60, CancellationToken.None));
        Assert.False(File.Exists(ziel));

        // Der Titel: höchstens 100 Zeichen samt #Shorts; ohne Titel der des Termins, sonst das Datum.
        var lang = Shortschnitt.Titel(new Clip { Titel = new string('x', 120) }, null);
        // Worked case: the 120 x's are cut so that the text is exactly 100 characters: 91 x's, the
        // ellipsis, then the 8 characters of space plus #Shorts.
        Assert.Equal(100, lang.Length);
        Assert.EndsWith("x… #Shorts", lang);
        // With no clip title, the termin's title is used with its spaces trimmed.
        Assert.Equal("Finale #Shorts", Shortschnitt.Titel(new Clip(), new Streams.Streamtermin { Titel = " Finale " }));
        // With neither title, the date from Gesichert goes into the title; only the year is
        // checked.
        Assert.Contains("2026", Shortschnitt.Titel(new Clip { Gesichert = new DateTime(2026, 1, 5) }, null));
    }

    [Fact]
    public void Obsprotokoll_mit_eigener_Aufnahmekodierung_und_ohne_Lauf()
    {
        var text = """
            21:00:00.000: ==== Recording Start ===============================================
            21:00:00.010: [x264 encoder: 'simple_video_recording'] preset: veryfast
            21:00:00.010: [x264 encoder: 'simple_video_recording'] settings:
            21:00:00.010: 	rate_control: CRF
            21:00:00.010: 	bitrate:      0
            21:00:00.010: 	buffer size:  0
            21:00:00.010: 	crf:          18
            21:00:00.010: 	width:        2560
            21:00:00.010: 	height:       1440
            21:00:00.020: [FFmpeg aac encoder: 'simple_aac_recording'] bitrate: 320, channels: 2
            21:00:00.030: [jim-hevc-nvenc: 'advanced_video_stream'] settings:
            21:00:00.030: 	rate_control: CQP
            21:00:00.030: 	cqp:          23
            21:00:00.040: Output 'simple_stream': Number of lagged frames due to rendering lag/stalls: 3 (0.2%)
            """;
        // Deuten parses a string directly, so no file is needed.
        var bericht = Obsbericht.Deuten(text);
        // The recording has its own x264 block after Recording Start: 2560x1440, CRF 18, bitrate
        // 0. The codec is H.264 although no codec line appears, and the tag becomes x264 rather
        // than the whole bracket text.
        Assert.Equal(new Kodiererlauf(new Bildformat(2560, 1440), Videocodec.H264, "CRF", 0, 18, "x264"), bericht.Aufnahme);
        // The stream block has no width or height, so Groesse stays at its default. With no codec
        // line, the codec is HEVC, matching the hevc in its tag.
        Assert.Equal((Videocodec.Hevc, "CQP", 23, default(Bildformat)), (bericht.Stream!.Codec, bericht.Stream.Ratensteuerung,
            bericht.Stream.Cqp, bericht.Stream.Groesse));
        // No aac line belongs to the stream, so its audio bitrate is 0 and the recording's is 320;
        // 0.2 percent lag does not set Leistungsproblem.
        Assert.Equal((0, 320, false), (bericht.StreamTonbitrate, bericht.AufnahmeTonbitrate, bericht.Leistungsproblem));

        // Ein Protokoll ohne Lauf sagt nichts, und ein Ordner ohne solches gibt keines.
        var leer = Obsbericht.Deuten("10:00:00.000: OBS 31.0.0\n10:00:01.000: ==== Shutting down ==================================================");
        // A log with no run leaves every field null or 0.
        Assert.Equal(((Bildformat?)null, (Kodiererlauf?)null, (Kodiererlauf?)null, 0), (leer.Leinwand, leer.Stream, leer.Aufnahme, leer.Fps));
        var ordner = Testumgebung.NeuerOrdner();
        File.WriteAllText(Path.Combine(ordner, "2026-01-05 10-00-00.txt"), "10:00:00.000: OBS 31.0.0");
        // NeuestesMitLauf returns null when no log in the folder has a run.
        Assert.Null(Obsbericht.NeuestesMitLauf(12, ordner));
        // A missing folder also gives null rather than an exception.
        Assert.Null(Obsbericht.NeuestesMitLauf(12, Path.Combine(ordner, "fehlt")));
    }

    [Fact]
    public async Task Eventsub_verbindet_neu_ohne_neue_Abos_und_nach_einem_Fehlstart()
    {
        await using var dienst = new Eventsubdienst();
        var (verbindung, ereignisse, sitzungen, zustaende) = Verbinden(dienst.Adresse);
        await using (verbindung)
        {
            verbindung.Starten();
            // Der erste Versuch wird nicht begrüsst: getrennt, nach einer Pause neu.
            var erster = await dienst.AnnehmenAsync();
            // A notification sent before any welcome is not accepted. The connection drops it and
            // later dials again, which the second accept catches.
            await Eventsubdienst.SendenAsync(erster, Eventsubdienst.Mitteilung("m-0", "channel.raid", "{}"));
            var zweiter = await dienst.AnnehmenAsync();
            // The failed first attempt has produced exactly one Zustand so far.
            Assert.Single(zustaende);
            await Eventsubdienst.SendenAsync(zweiter, Eventsubdienst.Willkommen("sitzung-1"));
            await WartenBis(() => zustaende.Count == 2);

            // Die Aufforderung, neu zu verbinden: die Abos ziehen mit der Sitzung um.
            await Eventsubdienst.SendenAsync(zweiter, $$$"""
                {"metadata":{"message_id":"r-1","message_type":"session_reconnect","message_timestamp":"2026-01-05T20:02:00Z"},
                 "payload":{"session":{"id":"sitzung-1","status":"reconnecting","reconnect_url":"{{{dienst.Adresse}}}?neu"} } }
                """);
            // The reconnect_url points back to this listener with ?neu, and the new socket is
            // welcomed with the same session id.
            var dritter = await dienst.AnnehmenAsync();
            await Eventsubdienst.SendenAsync(dritter, Eventsubdienst.Willkommen("sitzung-1"));
            // For an ad break, duration_seconds becomes WerbungSekunden and started_at becomes
            // Zeit instead of the message time.
            await Eventsubdienst.SendenAsync(dritter, Eventsubdienst.Mitteilung("m-1", "channel.ad_break.begin",
                """{"duration_seconds":90,"started_at":"2026-01-05T20:03:00Z","is_automatic":true}"""));
            // A revocation gives no event, only a Zustand naming the revoked subscription type.
            await Eventsubdienst.SendenAsync(dritter, """
                {"metadata":{"message_id":"v-1","message_type":"revocation","message_timestamp":"2026-01-05T20:04:00Z"},
                 "payload":{"subscription":{"id":"abo-2","type":"channel.cheer","status":"authorization_revoked","version":"1"}}}
                """);
            // After the reconnect, only one more Zustand arrives, and below the last one names
            // channel.cheer.
            await WartenBis(() => zustaende.Count == 3);

            var werbung = Assert.Single(ereignisse);
            Assert.Equal((Ereignisart.Werbung, 90, new DateTimeOffset(2026, 1, 5, 20, 3, 0, TimeSpan.Zero)),
                (werbung.Art, werbung.WerbungSekunden, werbung.Zeit));
            // The session callback ran once in all, so a welcome after session_reconnect with the
            // same id does not set up subscriptions again.
            Assert.Equal(new[] { "sitzung-1" }, sitzungen);
            Assert.Contains("channel.cheer", zustaende.Last());
            // Die alte Verbindung wird geschlossen.
            var rest = await zweiter.ReceiveAsync(new byte[100], CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(WebSocketMessageType.Close, rest.MessageType);
        }
    }
}
