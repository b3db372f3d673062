/*
 * Exercises ObsVerbindung, a client for the OBS WebSocket protocol, against Obsattrappe, which
 * serves a local endpoint with a given password, scenes and outputs. Every test opens the
 * connection with VerbindenAsync before any request. It then sends requests and checks the
 * returned values together with the events or disconnect reasons the connection raises. The
 * failure cases cover three situations: a rejected request that carries a status code, a server
 * that ends the session, and a hand-built HttpListener server that authenticates but never
 * answers. That last server proves that deadlines and closed sockets end waiting requests instead
 * of leaving them hanging.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Sendezentrale.Attrappen;
using Sendezentrale.Regie;

namespace Sendezentrale.Tests;

/// <summary>Die Leitung zu OBS, gegen die OBS-Attrappe.</summary>
public class RegieTests
{
    [Fact]
    public async Task ObsVerbindung_schaltet_Szene_und_startet_und_stoppt_den_Stream()
    {
        // Obsattrappe demands the password "geheim", and the test expects the first listed scene,
        // "Start", as the program scene.
        await using var obs = new Obsattrappe("geheim", ["Start", "Live Stream"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, "geheim");
        var ereignisse = new List<string>();
        // The handler is called by the connection, possibly off the test thread, so the list is
        // locked both here and where it is asserted.
        verbindung.Ereignis += (art, _) => { lock (ereignisse) ereignisse.Add(art); };

        // Wie das Programm: verbinden, auf Bereitschaft warten, dann steuern.
        await verbindung.VerbindenAsync();
        // BereitAsync reports readiness as a bool and returns false once its deadline passes, as
        // the last test shows; ten seconds is ample here.
        Assert.True(await verbindung.BereitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(verbindung.Verbunden);
        var (programm, szenen) = await verbindung.SzenenAsync();
        Assert.Equal("Start", programm);
        Assert.Equal(["Start", "Live Stream"], szenen.Select(s => s.Name));

        // The lower-case "live stream" still finds "Live Stream", so the existence check ignores
        // case; SzeneSetzenAsync then gets the exact name.
        Assert.True(await verbindung.SzeneExistiertAsync("live stream"));
        await verbindung.SzeneSetzenAsync("Live Stream");
        Assert.Equal("Live Stream", (await verbindung.SzenenAsync()).Item1);

        // Start and stop each yield two StreamStateChanged events in the list asserted below, so
        // four follow the single scene change.
        await verbindung.StreamStartenAsync();
        Assert.True((await verbindung.StreamStandAsync()).Aktiv);
        await verbindung.StreamStoppenAsync();
        Assert.False((await verbindung.StreamStandAsync()).Aktiv);
        // Die Ereignisse kommen vor der Antwort auf die Anfrage, die sie auslöste.
        lock (ereignisse)
            Assert.Equal(["CurrentProgramSceneChanged", "StreamStateChanged", "StreamStateChanged", "StreamStateChanged", "StreamStateChanged"], ereignisse);

        // Ein falsches oder fehlendes Kennwort meldet die Verbindung verständlich.
        await using var falsch = new ObsVerbindung(obs.Adresse, "falsch");
        // A wrong password surfaces as InvalidOperationException with a hint at the password, and
        // the connection stays not connected.
        var abgelehnt = await Assert.ThrowsAsync<InvalidOperationException>(() => falsch.VerbindenAsync());
        Assert.Contains("stimmt das Kennwort?", abgelehnt.Message);
        Assert.False(falsch.Verbunden);
        // An empty password against a server that demands one gets its own message, distinct from
        // the wrong-password case.
        await using var ohne = new ObsVerbindung(obs.Adresse, string.Empty);
        var fehlt = await Assert.ThrowsAsync<InvalidOperationException>(() => ohne.VerbindenAsync());
        Assert.Contains("OBS verlangt ein Kennwort", fehlt.Message);
        Assert.False(ohne.Verbunden);
    }

    [Fact]
    public async Task ObsVerbindung_meldet_Ablehnung_mit_Code_und_das_Ende_von_OBS()
    {
        // No password is configured, matching the empty one below. There is no await using because
        // the test disposes the server itself midway to end the session.
        var obs = new Obsattrappe(szenen: ["Szene"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Getrennt.
        var getrennt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        verbindung.Getrennt += grund => getrennt.TrySetResult(grund);
        await verbindung.VerbindenAsync();

        // OBS lehnt ab: der Code aus requestStatus und sein Kommentar.
        var unbekannt = await Assert.ThrowsAsync<ObsFehler>(() => verbindung.SzeneSetzenAsync("Gibt es nicht"));
        // ObsFehler.Code carries the code from requestStatus; the test expects 600 for an unknown
        // scene and 501 for stopping a stream that is not running.
        Assert.Equal(600, unbekannt.Code);
        Assert.Contains("Gibt es nicht", unbekannt.Message);
        var steht = await Assert.ThrowsAsync<ObsFehler>(() => verbindung.StreamStoppenAsync());
        Assert.Equal(501, steht.Code);
        // Die Leitung bleibt dabei offen.
        Assert.True(verbindung.Verbunden);
        // A rejected request leaves the session usable: the next request still gets its answer.
        Assert.Equal("Szene", (await verbindung.SzenenAsync()).Item1);

        // OBS wird beendet: die Leitung meldet den Grund und nimmt keine Anfragen mehr an.
        await obs.DisposeAsync();
        // Getrennt fires once the server closes, and its text includes the close code and the
        // reason the server sent.
        var grund = await getrennt.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("OBS hat die Verbindung geschlossen (Code 1001: OBS beendet).", grund);
        Assert.False(verbindung.Verbunden);
        // After the disconnect, requests fail at once with a fixed message instead of being sent.
        var weg = await Assert.ThrowsAsync<InvalidOperationException>(() => verbindung.StreamStartenAsync());
        Assert.Equal("Die Verbindung zu OBS ist getrennt.", weg.Message);
    }

    [Fact]
    public async Task ObsVerbindung_legt_Quellen_an_listet_und_verschiebt_sie()
    {
        await using var obs = new Obsattrappe(szenen: ["Live", "Pause"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        await verbindung.VerbindenAsync();

        // Creates a browser input with URL and size in "Live"; EingaengeAsync below confirms its
        // kind as browser_source.
        await verbindung.BrowserQuelleSetzenAsync("Live", "Overlay", "about:blank", 1920, 1080);
        await verbindung.BildQuelleAnlegenAsync("Live", "Logo", "logo.png");
        // Gibt es den Eingang schon, kommt er nur in die Szene, in der er fehlt.
        await verbindung.EingangAnlegenAsync("Pause", "Logo", "image_source", null);
        // The second call for the same scene adds nothing, so "Pause" ends with a single Logo
        // item.
        await verbindung.EingangAnlegenAsync("Pause", "Logo", "image_source", null);
        // EingaengeAsync lists each input once as a (name, kind) pair in creation order, however
        // many scenes use it.
        Assert.Equal([("Overlay", "browser_source"), ("Logo", "image_source")], await verbindung.EingaengeAsync());
        // The later-added Logo is expected first in "Live", ahead of Overlay.
        Assert.Equal(["Logo", "Overlay"], (await verbindung.QuellenAsync("Live")).Select(q => q.Name));
        Assert.Equal(["Logo"], (await verbindung.QuellenAsync("Pause")).Select(q => q.Name));

        // Moving Overlay to index 1 swaps the two items, as the next assertion shows.
        await verbindung.QuelleReihenfolgeAsync("Live", "Overlay", 1);
        Assert.Equal(["Overlay", "Logo"], (await verbindung.QuellenAsync("Live")).Select(q => q.Name));
        await verbindung.QuelleInRechteckAsync("Live", "Logo", 100, 50, 320, 180);
        // QuellenlageAsync returns a nullable JsonElement; the ! and .Value assume Logo exists in
        // the scene.
        var lage = (await verbindung.QuellenlageAsync("Live", "Logo"))!.Value;
        // After QuelleInRechteckAsync with (100, 50, 320, 180), the transform's positionX,
        // positionY and boundsWidth must equal 100, 50 and 320.
        Assert.Equal((100, 50, 320), (lage.GetProperty("positionX").GetDouble(), lage.GetProperty("positionY").GetDouble(), lage.GetProperty("boundsWidth").GetDouble()));
    }

    [Fact]
    public async Task ObsVerbindung_schaltet_eine_Quelle_stumm_und_liest_es_zurueck()
    {
        await using var obs = new Obsattrappe(szenen: ["Live"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        await verbindung.VerbindenAsync();
        // wasapi_input_capture is an audio input kind, so it appears in TonquellenAsync below,
        // while the image source does not.
        await verbindung.EingangAnlegenAsync("Live", "Mikrofon", "wasapi_input_capture", null);
        await verbindung.BildQuelleAnlegenAsync("Live", "Logo", "logo.png");

        Assert.False(await verbindung.IstStummAsync("Mikrofon"));
        await verbindung.StummAsync("Mikrofon", true);
        Assert.True(await verbindung.IstStummAsync("Mikrofon"));
        // Ein Bild hat keinen Ton und fehlt darum unter den Tonquellen.
        Assert.Equal([new Tonquelle("Mikrofon", true, 0)], await verbindung.TonquellenAsync());
    }

    [Fact]
    public async Task ObsVerbindung_sichert_einen_Clip_aus_dem_Wiederholungspuffer()
    {
        await using var obs = new Obsattrappe();
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        var gesichert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The saved path only arrives as a ReplayBufferSaved event, so the handler is attached
        // before connecting.
        verbindung.Ereignis += (art, daten) =>
        {
            if (art == "ReplayBufferSaved")
                gesichert.TrySetResult(daten.GetProperty("savedReplayPath").GetString()!);
        };
        await verbindung.VerbindenAsync();
        var ordner = Testumgebung.NeuerOrdner();
        // The recording folder is set so the clip's directory can be compared with it afterwards.
        await verbindung.AufnahmeordnerSetzenAsync(ordner);

        // Ohne laufenden Puffer gibt es keinen Clip.
        Assert.False(await verbindung.WiederholungspufferAktivAsync());
        // Saving a clip while the buffer is off is rejected with code 501.
        Assert.Equal(501, (await Assert.ThrowsAsync<ObsFehler>(() => verbindung.ClipSichernAsync())).Code);
        await verbindung.WiederholungspufferStartenAsync();
        Assert.True(await verbindung.WiederholungspufferAktivAsync());
        await verbindung.ClipSichernAsync();
        // The bounded wait makes a missing ReplayBufferSaved event fail the test after ten seconds
        // instead of hanging it.
        Assert.Equal(ordner, Path.GetDirectoryName(await gesichert.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        // Stoppen ist auch beim zweiten Mal kein Fehler.
        await verbindung.WiederholungspufferStoppenAsync();
        await verbindung.WiederholungspufferStoppenAsync();
        Assert.False(await verbindung.WiederholungspufferAktivAsync());
    }

    [Fact]
    public async Task ObsVerbindung_startet_und_stoppt_den_zweiten_Ausgang()
    {
        await using var obs = new Obsattrappe(ausgaenge: ["YouTube"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        await verbindung.VerbindenAsync();

        // IstZweitausgang is the filter for the extra output, and Assert.Single requires exactly
        // one match among all outputs.
        var zweit = Assert.Single(await verbindung.AusgaengeAsync(), ObsVerbindung.IstZweitausgang);
        // The output is reported with its name and kind, and it starts inactive.
        Assert.Equal(new Ausgang("YouTube", "rtmp_output", false), zweit);
        await verbindung.AusgangStartenAsync(zweit.Name);
        Assert.True(await verbindung.AusgangAktivAsync(zweit.Name));
        Assert.True((await verbindung.AusgangStandAsync(zweit.Name)).Aktiv);
        await verbindung.AusgangStoppenAsync(zweit.Name);
        Assert.False(await verbindung.AusgangAktivAsync(zweit.Name));
        // Ein unbekannter Ausgang läuft nicht.
        Assert.False(await verbindung.AusgangAktivAsync("Gibt es nicht"));
    }

    [Fact]
    public async Task ObsVerbindung_wartet_nicht_endlos_auf_eine_Antwort()
    {
        // Ein OBS, das die Anmeldung annimmt, Anfragen aber nie beantwortet — und bei «GetVersion» die Leitung schliesst.
        var port = Testumgebung.FreierPort();
        // A bare HttpListener replaces Obsattrappe here, so the server can accept the handshake
        // but ignore every request.
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var anfragen = 0;
        _ = Task.Run(async () =>
        {
            var kontext = await server.GetContextAsync();
            using var socket = (await kontext.AcceptWebSocketAsync(null)).WebSocket;
            async Task Senden(string text) =>
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
            var puffer = new byte[4096];
            // The Hello (op 0) carries no authentication block. The server reads the single
            // Identify reply and confirms it with Identified (op 2), after which the client counts
            // as connected.
            await Senden("""{"op":0,"d":{"obsWebSocketVersion":"5.5.4","rpcVersion":1}}""");
            await socket.ReceiveAsync(puffer, default);
            await Senden("""{"op":2,"d":{"negotiatedRpcVersion":1}}""");
            // Every later message counts as a request and is never answered. A GetVersion request
            // instead makes the server close with status 1011 and reason "Kaputt".
            while (true)
            {
                var gelesen = await socket.ReceiveAsync(puffer, default);
                if (gelesen.MessageType == WebSocketMessageType.Close)
                    return;
                // Interlocked because this background task writes the counter while the test reads
                // it with Volatile.Read.
                Interlocked.Increment(ref anfragen);
                if (Encoding.UTF8.GetString(puffer, 0, gelesen.Count).Contains("\"GetVersion\""))
                {
                    await socket.CloseOutputAsync((WebSocketCloseStatus)1011, "Kaputt", default);
                    return;
                }
            }
        });

        await using var verbindung = new ObsVerbindung($"ws://127.0.0.1:{port}", string.Empty);
        var getrennt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        verbindung.Getrennt += grund => getrennt.TrySetResult(grund);
        await verbindung.VerbindenAsync();
        // AnfragenAsync with an explicit 300 ms deadline throws TimeoutException naming the
        // request that went unanswered.
        var zeit = await Assert.ThrowsAsync<TimeoutException>(() => verbindung.AnfragenAsync("GetSceneList", null, TimeSpan.FromMilliseconds(300)));
        Assert.StartsWith("OBS hat auf «GetSceneList» nicht binnen", zeit.Message);
        // Die Bereitschaft gibt nach ihrer Frist auf, statt zu hängen.
        Assert.False(await verbindung.BereitAsync(TimeSpan.FromSeconds(1)));
        // BereitAsync itself sends at least one request; together with GetSceneList, that makes
        // the server count two or more.
        Assert.True(Volatile.Read(ref anfragen) >= 2);
        // Timeouts alone leave the connection open.
        Assert.True(verbindung.Verbunden);

        // Schliesst OBS, scheitert die wartende Anfrage sofort, nicht erst nach ihrer Frist.
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var weg = await Assert.ThrowsAsync<InvalidOperationException>(() => verbindung.AnfragenAsync("GetVersion", null, TimeSpan.FromSeconds(30)));
        Assert.Equal("Die Verbindung zu OBS ist getrennt.", weg.Message);
        Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(10));
        // The reason text combines the server's close status 1011 with its description.
        Assert.Equal("OBS hat die Verbindung geschlossen (Code 1011: Kaputt).", await getrennt.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
