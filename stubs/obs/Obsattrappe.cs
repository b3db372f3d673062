// Obsattrappe: ein kleiner Ersatz für OBS Studio, das Wirtsprogramm, das hier nicht läuft.
// Sie öffnet auf 127.0.0.1 und einem freien Port einen Websocket und spricht so viel von
// obs-websocket 5.x, wie ObsVerbindung braucht: Hello (op 0, mit oder ohne Anmeldung), Identify
// (op 1) / Identified (op 2), Reidentify (op 3), Request (op 6) / RequestResponse (op 7) und
// Ereignisse (op 5). Sie führt einen echten Stand — Szenensammlungen mit ihren Szenen,
// Programmszene, Profile, Stream und Aufnahme — und antwortet aus ihm. Ein falsches Kennwort
// schliesst sie mit 4009, eine andere Protokollfassung mit 4010, wie OBS. Nur die Grundbibliothek.

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sendezentrale.Attrappen;

/// <summary>Ein OBS zum Anfassen: Websocket-Server nach obs-websocket 5.x mit eigenem Stand.</summary>
public sealed class Obsattrappe : IAsyncDisposable
{
    /// <summary>Ereignisgruppen (EventSubscription) der Ereignisse, die die Attrappe meldet.</summary>
    private const int Einstellungsereignisse = 1 << 1, Szenenereignisse = 1 << 2, Ausgabeereignisse = 1 << 6;

    /// <summary>Wie OBS ohne Angabe des Clients: alle ausser den hochfrequenten.</summary>
    private const int Grundabo = (1 << 11) - 1;

    private readonly string? _kennwort;
    private readonly TcpListener _lauscher;
    private readonly CancellationTokenSource _lauf = new();
    private readonly Task _annahme;
    private readonly object _sperre = new();
    private readonly List<Sitzung> _sitzungen = new();

    // Der Stand: je Sammlung ihre Szenen (oberste zuerst) und die Programmszene.
    private readonly Dictionary<string, List<string>> _sammlungen = new();
    private readonly Dictionary<string, string> _programmszenen = new();
    private readonly List<string> _profile = ["Unbenannt"];
    private string _sammlung;
    private string _profil = "Unbenannt";
    private readonly Stopwatch _stream = new();
    private readonly Stopwatch _aufnahme = new();
    private bool _pausiert;
    private int _aufnahmen;
    private int _beendet;

    /// <summary>
    /// Startet die Attrappe. Mit <paramref name="kennwort"/> verlangt sie die Anmeldung wie OBS
    /// mit eingeschalteter Authentifizierung; <paramref name="szenen"/> sind die Szenen der ersten
    /// Sammlung «Unbenannt», oberste zuerst (ohne Angabe nur «Szene»).
    /// </summary>
    public Obsattrappe(string? kennwort = null, IEnumerable<string>? szenen = null)
    {
        _kennwort = string.IsNullOrEmpty(kennwort) ? null : kennwort;
        _sammlung = "Unbenannt";
        var liste = (szenen ?? ["Szene"]).Where(s => s.Length > 0).Distinct().ToList();
        if (liste.Count == 0)
            liste.Add("Szene");
        _sammlungen[_sammlung] = liste;
        _programmszenen[_sammlung] = liste[0];
        _lauscher = new TcpListener(IPAddress.Loopback, 0);
        _lauscher.Start();
        Port = ((IPEndPoint)_lauscher.LocalEndpoint).Port;
        _annahme = Task.Run(AnnehmenAsync);
    }

    /// <summary>Der freie Port, auf dem die Attrappe lauscht.</summary>
    public int Port { get; }

    /// <summary>Die Adresse für ObsVerbindung.</summary>
    public string Adresse => $"ws://127.0.0.1:{Port}";

    /// <summary>Die Szenen der aktuellen Sammlung, oberste zuerst.</summary>
    public IReadOnlyList<string> Szenen { get { lock (_sperre) return _sammlungen[_sammlung].ToList(); } }

    /// <summary>Die aktuelle Szenensammlung.</summary>
    public string Sammlung { get { lock (_sperre) return _sammlung; } }

    private async Task AnnehmenAsync()
    {
        var abbruch = _lauf.Token;
        while (!abbruch.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _lauscher.AcceptTcpClientAsync(abbruch);
            }
            catch (Exception) when (abbruch.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            _ = Task.Run(() => BedienenAsync(client, abbruch));
        }
    }

    private async Task BedienenAsync(TcpClient client, CancellationToken abbruch)
    {
        using var _ = client;
        var strom = client.GetStream();
        WebSocket socket;
        try
        {
            socket = await HandschlagAsync(strom, abbruch) ?? throw new IOException("Kein Websocket-Handschlag.");
        }
        catch (Exception)
        {
            return;
        }
        var sitzung = new Sitzung(socket);
        lock (_sperre)
            _sitzungen.Add(sitzung);
        try
        {
            await SitzungAsync(sitzung, abbruch);
        }
        catch (Exception)
        {
            // The client went away or sent something unreadable: the session just ends.
        }
        finally
        {
            lock (_sperre)
                _sitzungen.Remove(sitzung);
            socket.Dispose();
        }
    }

    /// <summary>Der HTTP-Upgrade nach RFC 6455; null, wenn die Anfrage kein Websocket will.</summary>
    private static async Task<WebSocket?> HandschlagAsync(NetworkStream strom, CancellationToken abbruch)
    {
        var kopf = new List<byte>();
        var ein = new byte[1];
        while (kopf.Count < 16384)
        {
            if (await strom.ReadAsync(ein, abbruch) == 0)
                return null;
            kopf.Add(ein[0]);
            if (kopf.Count >= 4 && kopf[^4] == '\r' && kopf[^3] == '\n' && kopf[^2] == '\r' && kopf[^1] == '\n')
                break;
        }
        var felder = Encoding.ASCII.GetString(kopf.ToArray()).Split("\r\n")
            .Skip(1)
            .Select(z => z.Split(':', 2))
            .Where(t => t.Length == 2)
            .GroupBy(t => t[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        if (!felder.TryGetValue("Sec-WebSocket-Key", out var schluessel))
        {
            await strom.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"), abbruch);
            return null;
        }
        var annahme = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(schluessel + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var antwort = new StringBuilder()
            .Append("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n")
            .Append("Sec-WebSocket-Accept: ").Append(annahme).Append("\r\n");
        // Only JSON is spoken; a client asking for obswebsocket.json gets it confirmed.
        if (felder.TryGetValue("Sec-WebSocket-Protocol", out var protokolle)
            && protokolle.Split(',').Any(p => p.Trim() == "obswebsocket.json"))
            antwort.Append("Sec-WebSocket-Protocol: obswebsocket.json\r\n");
        antwort.Append("\r\n");
        await strom.WriteAsync(Encoding.ASCII.GetBytes(antwort.ToString()), abbruch);
        return WebSocket.CreateFromStream(strom, new WebSocketCreationOptions
        {
            IsServer = true,
            KeepAliveInterval = TimeSpan.FromSeconds(30),
        });
    }

    private async Task SitzungAsync(Sitzung sitzung, CancellationToken abbruch)
    {
        string? salz = null, herausforderung = null;
        var hallo = new JsonObject
        {
            ["obsWebSocketVersion"] = "5.5.4",
            ["rpcVersion"] = 1,
        };
        if (_kennwort is not null)
        {
            salz = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            herausforderung = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            hallo["authentication"] = new JsonObject { ["challenge"] = herausforderung, ["salt"] = salz };
        }
        await sitzung.SendenAsync(0, hallo, abbruch);

        while (sitzung.Socket.State == WebSocketState.Open)
        {
            var text = await sitzung.LesenAsync(abbruch);
            if (text is null)
                return;
            JsonNode? nachricht;
            try
            {
                nachricht = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                await SchliessenAsync(sitzung, 4002, "Unable to decode the message.", abbruch);
                return;
            }
            var op = nachricht?["op"]?.GetValue<int>() ?? -1;
            var d = nachricht?["d"] as JsonObject ?? new JsonObject();
            switch (op)
            {
                case 1 when sitzung.Angemeldet:
                    await SchliessenAsync(sitzung, 4008, "You are already identified with the obs-websocket server.", abbruch);
                    return;
                case 1:
                    if ((d["rpcVersion"]?.GetValue<int>() ?? 0) != 1)
                    {
                        await SchliessenAsync(sitzung, 4010, "Your requested RPC version is not supported by this server.", abbruch);
                        return;
                    }
                    if (_kennwort is not null
                        && (d["authentication"]?.GetValue<string>() is not { } nachweis
                            || nachweis != Nachweis(_kennwort, salz!, herausforderung!)))
                    {
                        await SchliessenAsync(sitzung, 4009, "Authentication failed.", abbruch);
                        return;
                    }
                    sitzung.Abo = d["eventSubscriptions"]?.GetValue<int>() ?? Grundabo;
                    sitzung.Angemeldet = true;
                    await sitzung.SendenAsync(2, new JsonObject { ["negotiatedRpcVersion"] = 1 }, abbruch);
                    break;
                case 3 when sitzung.Angemeldet:
                    sitzung.Abo = d["eventSubscriptions"]?.GetValue<int>() ?? sitzung.Abo;
                    await sitzung.SendenAsync(2, new JsonObject { ["negotiatedRpcVersion"] = 1 }, abbruch);
                    break;
                case 6 when sitzung.Angemeldet:
                    await BeantwortenAsync(sitzung, d, abbruch);
                    break;
                case 0 or 2 or 5 or 7:
                    await SchliessenAsync(sitzung, 4006, "The specified op was invalid or missing.", abbruch);
                    return;
                default:
                    await SchliessenAsync(sitzung, 4007, "The session is not identified.", abbruch);
                    return;
            }
        }
    }

    /// <summary>base64(sha256(base64(sha256(Kennwort + Salz)) + Herausforderung)).</summary>
    private static string Nachweis(string kennwort, string salz, string herausforderung)
    {
        var geheimnis = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(kennwort + salz)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(geheimnis + herausforderung)));
    }

    private static async Task SchliessenAsync(Sitzung sitzung, int code, string grund, CancellationToken abbruch)
    {
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        frist.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await sitzung.SperreAsync(frist.Token, () => sitzung.Socket.CloseAsync((WebSocketCloseStatus)code, grund, frist.Token));
        }
        catch (Exception) { }
    }

    private async Task BeantwortenAsync(Sitzung sitzung, JsonObject d, CancellationToken abbruch)
    {
        var typ = d["requestType"]?.GetValue<string>() ?? "";
        var kennung = d["requestId"]?.GetValue<string>() ?? "";
        var daten = d["requestData"] as JsonObject ?? new JsonObject();
        var ereignisse = new List<(string Art, int Gruppe, JsonObject? Daten)>();
        int code;
        string? kommentar = null;
        JsonObject? antwort = null;
        lock (_sperre)
            (code, kommentar, antwort) = Ausfuehren(typ, daten, ereignisse);
        // Events first, as OBS fires them while it handles the request; then the answer.
        foreach (var (art, gruppe, ereignisdaten) in ereignisse)
            await MeldenAsync(art, gruppe, ereignisdaten, abbruch);
        var status = new JsonObject { ["result"] = code == 100, ["code"] = code };
        if (kommentar is not null)
            status["comment"] = kommentar;
        var nachricht = new JsonObject
        {
            ["requestType"] = typ,
            ["requestId"] = kennung,
            ["requestStatus"] = status,
        };
        if (antwort is not null)
            nachricht["responseData"] = antwort;
        await sitzung.SendenAsync(7, nachricht, abbruch);
    }

    /// <summary>Eine Anfrage auf dem Stand ausführen (unter der Sperre): Code 100 heisst Erfolg.</summary>
    private (int Code, string? Kommentar, JsonObject? Antwort) Ausfuehren(string typ, JsonObject daten,
        List<(string Art, int Gruppe, JsonObject? Daten)> ereignisse)
    {
        var szenen = _sammlungen[_sammlung];
        string? Feld(string name) => daten[name]?.GetValueKind() == JsonValueKind.String ? daten[name]!.GetValue<string>() : null;
        (int, string?, JsonObject?) Fehlt(string name) => (300, $"Your request is missing the `{name}` field.", null);
        (int, string?, JsonObject?) Ok(JsonObject? antwort = null) => (100, null, antwort);

        switch (typ)
        {
            case "GetVersion":
                return Ok(new JsonObject
                {
                    ["obsVersion"] = "31.0.0",
                    ["obsWebSocketVersion"] = "5.5.4",
                    ["rpcVersion"] = 1,
                    ["platform"] = "attrappe",
                });

            case "GetSceneList":
                return Ok(new JsonObject
                {
                    ["currentProgramSceneName"] = _programmszenen[_sammlung],
                    ["currentPreviewSceneName"] = null,
                    // OBS counts sceneIndex from the bottom, so the top scene has the highest index.
                    ["scenes"] = new JsonArray(szenen.Select((s, i) => (JsonNode)new JsonObject
                    {
                        ["sceneIndex"] = szenen.Count - 1 - i,
                        ["sceneName"] = s,
                    }).Reverse().ToArray()),
                });

            case "GetCurrentProgramScene":
                return Ok(new JsonObject
                {
                    ["sceneName"] = _programmszenen[_sammlung],
                    ["currentProgramSceneName"] = _programmszenen[_sammlung],
                });

            case "SetCurrentProgramScene":
            {
                if (Feld("sceneName") is not { } name)
                    return Fehlt("sceneName");
                if (!szenen.Contains(name))
                    return (600, $"No source was found by the name of `{name}`.", null);
                if (_programmszenen[_sammlung] != name)
                {
                    _programmszenen[_sammlung] = name;
                    ereignisse.Add(("CurrentProgramSceneChanged", Szenenereignisse, new JsonObject { ["sceneName"] = name }));
                }
                return Ok();
            }

            case "CreateScene":
            {
                if (Feld("sceneName") is not { } name)
                    return Fehlt("sceneName");
                if (szenen.Contains(name))
                    return (601, $"A source already exists by that scene name.", null);
                szenen.Insert(0, name);
                ereignisse.Add(("SceneCreated", Szenenereignisse, new JsonObject { ["sceneName"] = name, ["isGroup"] = false }));
                ereignisse.Add(("SceneListChanged", Szenenereignisse, null));
                return Ok();
            }

            case "RemoveScene":
            {
                if (Feld("sceneName") is not { } name)
                    return Fehlt("sceneName");
                if (!szenen.Contains(name))
                    return (600, $"No source was found by the name of `{name}`.", null);
                if (szenen.Count == 1)
                    return (703, "The last scene cannot be removed.", null);
                szenen.Remove(name);
                ereignisse.Add(("SceneRemoved", Szenenereignisse, new JsonObject { ["sceneName"] = name, ["isGroup"] = false }));
                if (_programmszenen[_sammlung] == name)
                {
                    _programmszenen[_sammlung] = szenen[0];
                    ereignisse.Add(("CurrentProgramSceneChanged", Szenenereignisse, new JsonObject { ["sceneName"] = szenen[0] }));
                }
                return Ok();
            }

            case "GetStreamStatus":
                return Ok(new JsonObject
                {
                    ["outputActive"] = _stream.IsRunning,
                    ["outputReconnecting"] = false,
                    ["outputTimecode"] = Zeitcode(_stream.Elapsed),
                    ["outputDuration"] = (long)_stream.Elapsed.TotalMilliseconds,
                    ["outputCongestion"] = 0.0,
                    // A nominal 6000 kbit/s at 60 frames per second.
                    ["outputBytes"] = (long)(_stream.Elapsed.TotalSeconds * 750_000),
                    ["outputSkippedFrames"] = 0,
                    ["outputTotalFrames"] = (int)(_stream.Elapsed.TotalSeconds * 60),
                });

            case "StartStream":
                if (_stream.IsRunning)
                    return (500, "The stream output is already running.", null);
                _stream.Restart();
                ereignisse.Add(Ausgabe("StreamStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STARTING"));
                ereignisse.Add(Ausgabe("StreamStateChanged", true, "OBS_WEBSOCKET_OUTPUT_STARTED"));
                return Ok();

            case "StopStream":
                if (!_stream.IsRunning)
                    return (501, "The stream output is not running.", null);
                _stream.Reset();
                ereignisse.Add(Ausgabe("StreamStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STOPPING"));
                ereignisse.Add(Ausgabe("StreamStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STOPPED"));
                return Ok();

            case "ToggleStream":
            {
                var (code, kommentar, _) = Ausfuehren(_stream.IsRunning ? "StopStream" : "StartStream", daten, ereignisse);
                return (code, kommentar, new JsonObject { ["outputActive"] = _stream.IsRunning });
            }

            case "GetRecordStatus":
                return Ok(new JsonObject
                {
                    ["outputActive"] = _aufnahme.IsRunning || _pausiert,
                    ["outputPaused"] = _pausiert,
                    ["outputTimecode"] = Zeitcode(_aufnahme.Elapsed),
                    ["outputDuration"] = (long)_aufnahme.Elapsed.TotalMilliseconds,
                    ["outputBytes"] = (long)(_aufnahme.Elapsed.TotalSeconds * 750_000),
                });

            case "StartRecord":
                if (_aufnahme.IsRunning || _pausiert)
                    return (500, "The record output is already running.", null);
                _aufnahme.Restart();
                _aufnahmen++;
                ereignisse.Add(Ausgabe("RecordStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STARTING"));
                ereignisse.Add(Ausgabe("RecordStateChanged", true, "OBS_WEBSOCKET_OUTPUT_STARTED", Aufnahmedatei()));
                return Ok();

            case "StopRecord":
            {
                if (!_aufnahme.IsRunning && !_pausiert)
                    return (501, "The record output is not running.", null);
                _aufnahme.Reset();
                _pausiert = false;
                var datei = Aufnahmedatei();
                ereignisse.Add(Ausgabe("RecordStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STOPPING"));
                ereignisse.Add(Ausgabe("RecordStateChanged", false, "OBS_WEBSOCKET_OUTPUT_STOPPED", datei));
                return Ok(new JsonObject { ["outputPath"] = datei });
            }

            case "PauseRecord":
                if (!_aufnahme.IsRunning && !_pausiert)
                    return (501, "The record output is not running.", null);
                if (_pausiert)
                    return (502, "The record output is already paused.", null);
                _aufnahme.Stop();
                _pausiert = true;
                ereignisse.Add(Ausgabe("RecordStateChanged", true, "OBS_WEBSOCKET_OUTPUT_PAUSED"));
                return Ok();

            case "ResumeRecord":
                if (!_pausiert)
                    return (503, "The record output is not paused.", null);
                _aufnahme.Start();
                _pausiert = false;
                ereignisse.Add(Ausgabe("RecordStateChanged", true, "OBS_WEBSOCKET_OUTPUT_RESUMED"));
                return Ok();

            case "GetSceneCollectionList":
                return Ok(new JsonObject
                {
                    ["currentSceneCollectionName"] = _sammlung,
                    ["sceneCollections"] = new JsonArray(_sammlungen.Keys.Select(k => (JsonNode?)k).ToArray()),
                });

            case "SetCurrentSceneCollection":
            case "CreateSceneCollection":
            {
                if (Feld("sceneCollectionName") is not { } name)
                    return Fehlt("sceneCollectionName");
                var anlegen = typ == "CreateSceneCollection";
                if (anlegen && _sammlungen.ContainsKey(name))
                    return (601, "A scene collection already exists by that name.", null);
                if (!anlegen && !_sammlungen.ContainsKey(name))
                    return (600, "No scene collection was found by that name.", null);
                // Like OBS: announced, switched, and reported finished before the answer comes.
                ereignisse.Add(("CurrentSceneCollectionChanging", Einstellungsereignisse, new JsonObject { ["sceneCollectionName"] = _sammlung }));
                if (anlegen)
                {
                    _sammlungen[name] = ["Szene"];
                    _programmszenen[name] = "Szene";
                }
                _sammlung = name;
                ereignisse.Add(("CurrentSceneCollectionChanged", Einstellungsereignisse, new JsonObject { ["sceneCollectionName"] = name }));
                return Ok();
            }

            case "GetProfileList":
                return Ok(new JsonObject
                {
                    ["currentProfileName"] = _profil,
                    ["profiles"] = new JsonArray(_profile.Select(p => (JsonNode?)p).ToArray()),
                });

            case "SetCurrentProfile":
            {
                if (Feld("profileName") is not { } name)
                    return Fehlt("profileName");
                if (!_profile.Contains(name))
                    return (600, "No profile was found by that name.", null);
                if (name != _profil)
                {
                    ereignisse.Add(("CurrentProfileChanging", Einstellungsereignisse, new JsonObject { ["profileName"] = _profil }));
                    _profil = name;
                    ereignisse.Add(("CurrentProfileChanged", Einstellungsereignisse, new JsonObject { ["profileName"] = name }));
                }
                return Ok();
            }

            case "":
                return (203, "Your request is missing a `requestType`.", null);

            default:
                return (204, "Your request type is not valid.", null);
        }
    }

    private static (string, int, JsonObject?) Ausgabe(string art, bool aktiv, string zustand, string? datei = null)
    {
        var daten = new JsonObject { ["outputActive"] = aktiv, ["outputState"] = zustand };
        if (datei is not null)
            daten["outputPath"] = datei;
        return (art, Ausgabeereignisse, daten);
    }

    private string Aufnahmedatei() => Path.Combine(Path.GetTempPath(), $"obsattrappe-aufnahme-{_aufnahmen}.mkv");

    /// <summary>«HH:MM:SS.mmm» wie obs-websocket.</summary>
    private static string Zeitcode(TimeSpan t) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";

    /// <summary>Ein Ereignis (op 5) an jeden angemeldeten Client, der seine Gruppe abonniert hat.</summary>
    private async Task MeldenAsync(string art, int gruppe, JsonObject? daten, CancellationToken abbruch)
    {
        List<Sitzung> empfaenger;
        lock (_sperre)
            empfaenger = _sitzungen.Where(s => s.Angemeldet && (s.Abo & gruppe) != 0).ToList();
        foreach (var sitzung in empfaenger)
        {
            var d = new JsonObject { ["eventType"] = art, ["eventIntent"] = gruppe };
            if (daten is not null)
                d["eventData"] = daten.DeepClone();
            try
            {
                await sitzung.SendenAsync(5, d, abbruch);
            }
            catch (Exception) { }
        }
    }

    /// <summary>Beendet die Attrappe wie ein geschlossenes OBS: jeder Client bekommt 1001.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _beendet, 1) == 1)
            return;
        List<Sitzung> offen;
        lock (_sperre)
            offen = _sitzungen.ToList();
        foreach (var sitzung in offen)
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                await sitzung.SperreAsync(frist.Token, () =>
                    sitzung.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "OBS beendet", frist.Token));
            }
            catch (Exception) { }
        }
        _lauf.Cancel();
        _lauscher.Stop();
        try
        {
            await _annahme;
        }
        catch (Exception) { }
        _lauf.Dispose();
    }

    /// <summary>Ein verbundener Client: sein Websocket, ob er angemeldet ist und was er abonniert.</summary>
    private sealed class Sitzung(WebSocket socket)
    {
        private readonly SemaphoreSlim _senden = new(1, 1);

        public WebSocket Socket { get; } = socket;
        public volatile bool Angemeldet;
        public volatile int Abo;

        /// <summary>Nur ein Senden zugleich je Websocket.</summary>
        public async Task SperreAsync(CancellationToken abbruch, Func<Task> tun)
        {
            await _senden.WaitAsync(abbruch);
            try
            {
                await tun();
            }
            finally
            {
                _senden.Release();
            }
        }

        public Task SendenAsync(int op, JsonObject d, CancellationToken abbruch)
        {
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString());
            return SperreAsync(abbruch, () => Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, abbruch));
        }

        /// <summary>Die nächste Textnachricht; null, wenn der Client schliesst.</summary>
        public async Task<string?> LesenAsync(CancellationToken abbruch)
        {
            var puffer = new byte[16384];
            using var speicher = new MemoryStream();
            ValueWebSocketReceiveResult ergebnis;
            do
            {
                ergebnis = await Socket.ReceiveAsync(puffer.AsMemory(), abbruch);
                if (ergebnis.MessageType == WebSocketMessageType.Close)
                {
                    if (Socket.State == WebSocketState.CloseReceived)
                        await SperreAsync(abbruch, () => Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", abbruch));
                    return null;
                }
                speicher.Write(puffer, 0, ergebnis.Count);
            } while (!ergebnis.EndOfMessage);
            return Encoding.UTF8.GetString(speicher.ToArray());
        }
    }
}
