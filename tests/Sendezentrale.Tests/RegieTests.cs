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
        await using var obs = new Obsattrappe("geheim", ["Start", "Live Stream"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, "geheim");
        var ereignisse = new List<string>();
        verbindung.Ereignis += (art, _) => { lock (ereignisse) ereignisse.Add(art); };

        // Wie das Programm: verbinden, auf Bereitschaft warten, dann steuern.
        await verbindung.VerbindenAsync();
        Assert.True(await verbindung.BereitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(verbindung.Verbunden);
        var (programm, szenen) = await verbindung.SzenenAsync();
        Assert.Equal("Start", programm);
        Assert.Equal(["Start", "Live Stream"], szenen.Select(s => s.Name));

        Assert.True(await verbindung.SzeneExistiertAsync("live stream"));
        await verbindung.SzeneSetzenAsync("Live Stream");
        Assert.Equal("Live Stream", (await verbindung.SzenenAsync()).Item1);

        await verbindung.StreamStartenAsync();
        Assert.True((await verbindung.StreamStandAsync()).Aktiv);
        await verbindung.StreamStoppenAsync();
        Assert.False((await verbindung.StreamStandAsync()).Aktiv);
        // Die Ereignisse kommen vor der Antwort auf die Anfrage, die sie auslöste.
        lock (ereignisse)
            Assert.Equal(["CurrentProgramSceneChanged", "StreamStateChanged", "StreamStateChanged", "StreamStateChanged", "StreamStateChanged"], ereignisse);

        // Ein falsches oder fehlendes Kennwort meldet die Verbindung verständlich.
        await using var falsch = new ObsVerbindung(obs.Adresse, "falsch");
        var abgelehnt = await Assert.ThrowsAsync<InvalidOperationException>(() => falsch.VerbindenAsync());
        Assert.Contains("stimmt das Kennwort?", abgelehnt.Message);
        Assert.False(falsch.Verbunden);
        await using var ohne = new ObsVerbindung(obs.Adresse, string.Empty);
        var fehlt = await Assert.ThrowsAsync<InvalidOperationException>(() => ohne.VerbindenAsync());
        Assert.Contains("OBS verlangt ein Kennwort", fehlt.Message);
        Assert.False(ohne.Verbunden);
    }

    [Fact]
    public async Task ObsVerbindung_meldet_Ablehnung_mit_Code_und_das_Ende_von_OBS()
    {
        var obs = new Obsattrappe(szenen: ["Szene"]);
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        var getrennt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        verbindung.Getrennt += grund => getrennt.TrySetResult(grund);
        await verbindung.VerbindenAsync();

        // OBS lehnt ab: der Code aus requestStatus und sein Kommentar.
        var unbekannt = await Assert.ThrowsAsync<ObsFehler>(() => verbindung.SzeneSetzenAsync("Gibt es nicht"));
        Assert.Equal(600, unbekannt.Code);
        Assert.Contains("Gibt es nicht", unbekannt.Message);
        var steht = await Assert.ThrowsAsync<ObsFehler>(() => verbindung.StreamStoppenAsync());
        Assert.Equal(501, steht.Code);
        // Die Leitung bleibt dabei offen.
        Assert.True(verbindung.Verbunden);
        Assert.Equal("Szene", (await verbindung.SzenenAsync()).Item1);

        // OBS wird beendet: die Leitung meldet den Grund und nimmt keine Anfragen mehr an.
        await obs.DisposeAsync();
        var grund = await getrennt.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("OBS hat die Verbindung geschlossen (Code 1001: OBS beendet).", grund);
        Assert.False(verbindung.Verbunden);
        var weg = await Assert.ThrowsAsync<InvalidOperationException>(() => verbindung.StreamStartenAsync());
        Assert.Equal("Die Verbindung zu OBS ist getrennt.", weg.Message);
    }

    [Fact]
    public async Task ObsVerbindung_wartet_nicht_endlos_auf_eine_Antwort()
    {
        // Ein OBS, das die Anmeldung annimmt, Anfragen aber nie beantwortet — und bei «GetVersion» die Leitung schliesst.
        var port = Testumgebung.FreierPort();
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
            await Senden("""{"op":0,"d":{"obsWebSocketVersion":"5.5.4","rpcVersion":1}}""");
            await socket.ReceiveAsync(puffer, default);
            await Senden("""{"op":2,"d":{"negotiatedRpcVersion":1}}""");
            while (true)
            {
                var gelesen = await socket.ReceiveAsync(puffer, default);
                if (gelesen.MessageType == WebSocketMessageType.Close)
                    return;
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
        var zeit = await Assert.ThrowsAsync<TimeoutException>(() => verbindung.AnfragenAsync("GetSceneList", null, TimeSpan.FromMilliseconds(300)));
        Assert.StartsWith("OBS hat auf «GetSceneList» nicht binnen", zeit.Message);
        // Die Bereitschaft gibt nach ihrer Frist auf, statt zu hängen.
        Assert.False(await verbindung.BereitAsync(TimeSpan.FromSeconds(1)));
        Assert.True(Volatile.Read(ref anfragen) >= 2);
        Assert.True(verbindung.Verbunden);

        // Schliesst OBS, scheitert die wartende Anfrage sofort, nicht erst nach ihrer Frist.
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var weg = await Assert.ThrowsAsync<InvalidOperationException>(() => verbindung.AnfragenAsync("GetVersion", null, TimeSpan.FromSeconds(30)));
        Assert.Equal("Die Verbindung zu OBS ist getrennt.", weg.Message);
        Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Equal("OBS hat die Verbindung geschlossen (Code 1011: Kaputt).", await getrennt.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
