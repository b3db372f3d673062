// Obsattrappe: ein kleiner Ersatz für OBS Studio, das Wirtsprogramm, das hier nicht läuft.
// Sie öffnet auf 127.0.0.1 und einem freien Port einen Websocket und spricht so viel von
// obs-websocket 5.x, wie ObsVerbindung braucht: Hello (op 0, mit oder ohne Anmeldung), Identify
// (op 1) / Identified (op 2), Reidentify (op 3), Request (op 6) / RequestResponse (op 7) und
// Ereignisse (op 5). Sie führt einen echten Stand — Szenensammlungen mit ihren Szenen, Eingängen
// (Art, Einstellungen, Ton, Filter), Szenenelementen und Szenenübergängen; Programmszene, Profile,
// Ausgänge (Stream, Aufnahme, Wiederholungspuffer, virtuelle Kamera, weitere), Video und
// Aufnahmeordner — und antwortet aus ihm, mit den Fehlercodes von OBS für Unbekanntes. Ein falsches
// Kennwort schliesst sie mit 4009, eine andere Protokollfassung mit 4010, wie OBS. Nur die
// Grundbibliothek und System.Drawing (für Bildschirmfotos).

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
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
    private const int Einstellungsereignisse = 1 << 1, Szenenereignisse = 1 << 2, Eingangsereignisse = 1 << 3,
        Ausgabeereignisse = 1 << 6, Elementereignisse = 1 << 7;

    /// <summary>Eingangsarten ohne Ton: die Tonanfragen lehnt OBS für sie mit 604 ab.</summary>
    private static readonly string[] OhneTon = ["image_source", "monitor_capture", "color_source_v3", "text_gdiplus_v3"];

    /// <summary>Tonanfragen ohne «Get»/«Set»: ihr Feld am Eingang und das Ereignis, wenn es sich ändert.</summary>
    private static readonly Dictionary<string, (string Feld, string? Ereignis)> Tonfelder = new()
    {
        ["InputMute"] = ("inputMuted", "InputMuteStateChanged"),
        ["InputVolume"] = ("inputVolumeDb", "InputVolumeChanged"),
        ["InputAudioBalance"] = ("inputAudioBalance", null),
        ["InputAudioSyncOffset"] = ("inputAudioSyncOffset", null),
        ["InputAudioMonitorType"] = ("monitorType", null),
        ["InputAudioTracks"] = ("inputAudioTracks", null),
    };

    /// <summary>Die Übergänge, die OBS von sich aus hat.</summary>
    private static readonly (string Name, string Art)[] Uebergaenge = [("Schnitt", "cut_transition"), ("Überblende", "fade_transition")];

    private const string Puffer = "Replay Buffer", Kamera = "virtualcam_output";

    /// <summary>Wie OBS ohne Angabe des Clients: alle ausser den hochfrequenten.</summary>
    private const int Grundabo = (1 << 11) - 1;

    private readonly string? _kennwort;
    private readonly TcpListener _lauscher;
    private readonly CancellationTokenSource _lauf = new();
    private readonly Task _annahme;
    private readonly object _sperre = new();
    private readonly List<Sitzung> _sitzungen = new();

    // Der Stand: je Sammlung ihre Szenen (oberste zuerst) und die Programmszene, ihre Eingänge, je
    // Szene die Elemente (unterstes zuerst) und der eigene Übergang einer Szene.
    private readonly Dictionary<string, List<string>> _sammlungen = new();
    private readonly Dictionary<string, string> _programmszenen = new();
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _eingaenge = new();
    private readonly Dictionary<string, Dictionary<string, List<JsonObject>>> _elemente = new();
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _uebergaenge = new();
    private readonly List<string> _profile = ["Unbenannt"];
    private string _sammlung;
    private string _profil = "Unbenannt";
    private readonly Stopwatch _stream = new();
    private readonly Stopwatch _aufnahme = new();
    private readonly Dictionary<string, (string Art, Stopwatch Uhr)> _ausgaenge;
    private readonly JsonObject _video = new()
    {
        ["fpsNumerator"] = 60, ["fpsDenominator"] = 1,
        ["baseWidth"] = 1920, ["baseHeight"] = 1080, ["outputWidth"] = 1920, ["outputHeight"] = 1080,
    };
    private string _aufnahmeordner = Path.GetTempPath();
    private bool _pausiert;
    private int _aufnahmen, _clips, _elementkennung;
    private int _beendet;

    /// <summary>
    /// Startet die Attrappe. Mit <paramref name="kennwort"/> verlangt sie die Anmeldung wie OBS
    /// mit eingeschalteter Authentifizierung; <paramref name="szenen"/> sind die Szenen der ersten
    /// Sammlung «Unbenannt», oberste zuerst (ohne Angabe nur «Szene»); <paramref name="ausgaenge"/>
    /// sind weitere Ausgänge, wie sie ein Plugin (etwa obs-multi-rtmp) anlegt.
    /// </summary>
    public Obsattrappe(string? kennwort = null, IEnumerable<string>? szenen = null, IEnumerable<string>? ausgaenge = null)
    {
        _kennwort = string.IsNullOrEmpty(kennwort) ? null : kennwort;
        _sammlung = "Unbenannt";
        var liste = (szenen ?? ["Szene"]).Where(s => s.Length > 0).Distinct().ToList();
        if (liste.Count == 0)
            liste.Add("Szene");
        _sammlungen[_sammlung] = liste;
        _programmszenen[_sammlung] = liste[0];
        _ausgaenge = new()
        {
            ["simple_stream"] = ("rtmp_output", _stream),
            ["simple_file_output"] = ("ffmpeg_muxer", _aufnahme),
            [Puffer] = ("replay_buffer", new Stopwatch()),
            [Kamera] = ("virtualcam_output", new Stopwatch()),
        };
        foreach (var name in ausgaenge ?? [])
            _ausgaenge[name] = ("rtmp_output", new Stopwatch());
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
        var eingaenge = Bestand(_eingaenge);
        var elemente = Bestand(_elemente);
        var uebergaenge = Bestand(_uebergaenge);
        string? Feld(string name) => daten[name]?.GetValueKind() == JsonValueKind.String ? daten[name]!.GetValue<string>() : null;
        (int, string?, JsonObject?) Fehlt(string name) => (300, $"Your request is missing the `{name}` field.", null);
        (int, string?, JsonObject?) Ok(JsonObject? antwort = null) => (100, null, antwort);
        // A named source that is missing from the request (300) or from the state (600).
        (int, string?, JsonObject?) Unbekannt(string feld) => Feld(feld) is { } name
            ? (600, $"No source was found by the name of `{name}`.", null)
            : Fehlt(feld);
        List<JsonObject> Elemente(string szene) => elemente.TryGetValue(szene, out var liste) ? liste : elemente[szene] = new();

        // A new scene item goes on top, like in OBS.
        JsonObject Hineinlegen(string szene, string quelle)
        {
            var liste = Elemente(szene);
            liste.Add(new JsonObject
            {
                ["sceneItemId"] = ++_elementkennung,
                ["sourceName"] = quelle,
                ["sceneItemEnabled"] = daten["sceneItemEnabled"]?.GetValue<bool>() ?? true,
                ["sceneItemLocked"] = false,
                ["sceneItemTransform"] = new JsonObject
                {
                    ["positionX"] = 0.0, ["positionY"] = 0.0, ["rotation"] = 0.0, ["scaleX"] = 1.0, ["scaleY"] = 1.0,
                    ["alignment"] = 5, ["boundsType"] = "OBS_BOUNDS_NONE", ["boundsAlignment"] = 0,
                    ["boundsWidth"] = 0.0, ["boundsHeight"] = 0.0, ["cropToBounds"] = false,
                    ["cropLeft"] = 0, ["cropTop"] = 0, ["cropRight"] = 0, ["cropBottom"] = 0,
                },
            });
            ereignisse.Add(("SceneItemCreated", Elementereignisse, new JsonObject
            {
                ["sceneName"] = szene, ["sourceName"] = quelle, ["sceneItemId"] = _elementkennung, ["sceneItemIndex"] = liste.Count - 1,
            }));
            return new JsonObject { ["sceneItemId"] = _elementkennung };
        }

        void Herausnehmen(Func<JsonObject, bool> welche)
        {
            foreach (var (szene, liste) in elemente)
                foreach (var element in liste.Where(welche).ToList())
                {
                    liste.Remove(element);
                    ereignisse.Add(("SceneItemRemoved", Elementereignisse, new JsonObject
                    {
                        ["sceneName"] = szene, ["sourceName"] = element["sourceName"]!.DeepClone(), ["sceneItemId"] = element["sceneItemId"]!.DeepClone(),
                    }));
                }
        }

        // The transform with the size of its source: a scene is as large as the canvas, an input
        // as large as its settings say (otherwise 0, like a source without video).
        JsonObject Lage(JsonObject element)
        {
            var lage = (JsonObject)element["sceneItemTransform"]!.DeepClone();
            var (breite, hoehe) = eingaenge.TryGetValue((string)element["sourceName"]!, out var eingang)
                ? (Zahl(eingang["inputSettings"]!["width"]), Zahl(eingang["inputSettings"]!["height"]))
                : (Zahl(_video["baseWidth"]), Zahl(_video["baseHeight"]));
            lage["sourceWidth"] = breite;
            lage["sourceHeight"] = hoehe;
            lage["width"] = breite * Zahl(lage["scaleX"]);
            lage["height"] = hoehe * Zahl(lage["scaleY"]);
            return lage;
        }

        // Settings: with overlay (the default) added to the old ones, otherwise in their place.
        void Einstellen(JsonObject ziel, string feld, JsonObject neu)
        {
            if (daten["overlay"]?.GetValue<bool>() == false)
                ziel[feld] = new JsonObject();
            foreach (var (schluessel, wert) in neu)
                ziel[feld]![schluessel] = wert?.DeepClone();
        }

        // Only the fields the object already has, as OBS reads only the ones it knows.
        void Uebernehmen(JsonObject ziel, JsonObject? neu)
        {
            foreach (var (schluessel, wert) in neu ?? new JsonObject())
                if (ziel.ContainsKey(schluessel))
                    ziel[schluessel] = wert?.DeepClone();
        }

        switch (typ)
        {
            case "GetVersion":
                // OBS also returns the list of available requests, the supported image formats and
                // a platform description here; this stub answers only these four fields.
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
                if (szenen.Contains(name) || eingaenge.ContainsKey(name))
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
                elemente.Remove(name);
                uebergaenge.Remove(name);
                Herausnehmen(e => (string?)e["sourceName"] == name);
                ereignisse.Add(("SceneRemoved", Szenenereignisse, new JsonObject { ["sceneName"] = name, ["isGroup"] = false }));
                if (_programmszenen[_sammlung] == name)
                {
                    _programmszenen[_sammlung] = szenen[0];
                    ereignisse.Add(("CurrentProgramSceneChanged", Szenenereignisse, new JsonObject { ["sceneName"] = szenen[0] }));
                }
                return Ok();
            }

            case "GetStreamStatus":
                return Ok(Ausgangsstand(_stream));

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
                // No file is written in this stub; the path is only built from the folder and the
                // recording counter, whereas OBS writes the recording to disk.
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

            case "GetSceneItemList":
            {
                if (Feld("sceneName") is not { } szene || !szenen.Contains(szene))
                    return Unbekannt("sceneName");
                return Ok(new JsonObject
                {
                    // Bottom item first, with sceneItemIndex 0, as OBS lists them.
                    ["sceneItems"] = new JsonArray(Elemente(szene).Select((element, index) =>
                    {
                        var eintrag = (JsonObject)element.DeepClone();
                        eintrag["sceneItemIndex"] = index;
                        eintrag["sceneItemTransform"] = Lage(element);
                        eintrag["inputKind"] = eingaenge.TryGetValue((string)element["sourceName"]!, out var eingang) ? eingang["inputKind"]!.DeepClone() : null;
                        eintrag["sourceType"] = eingang is null ? "OBS_SOURCE_TYPE_SCENE" : "OBS_SOURCE_TYPE_INPUT";
                        return (JsonNode?)eintrag;
                    }).ToArray()),
                });
            }

            case "CreateSceneItem":
            {
                if (Feld("sceneName") is not { } szene || !szenen.Contains(szene))
                    return Unbekannt("sceneName");
                if (Feld("sourceName") is not { } quelle || !szenen.Contains(quelle) && !eingaenge.ContainsKey(quelle))
                    return Unbekannt("sourceName");
                return Ok(Hineinlegen(szene, quelle));
            }

            case "GetSceneItemTransform" or "SetSceneItemTransform" or "SetSceneItemEnabled" or "SetSceneItemLocked"
                or "SetSceneItemIndex" or "RemoveSceneItem":
            {
                if (Feld("sceneName") is not { } szene || !szenen.Contains(szene))
                    return Unbekannt("sceneName");
                var liste = Elemente(szene);
                var kennung = daten["sceneItemId"]?.GetValue<int>();
                if (liste.FirstOrDefault(e => (int)e["sceneItemId"]! == kennung) is not { } element)
                    return (600, "No scene items were found in the specified scene by that ID.", null);
                switch (typ)
                {
                    case "GetSceneItemTransform":
                        return Ok(new JsonObject { ["sceneItemTransform"] = Lage(element) });
                    case "SetSceneItemTransform":
                        Uebernehmen((JsonObject)element["sceneItemTransform"]!, daten["sceneItemTransform"] as JsonObject);
                        return Ok();
                    case "RemoveSceneItem":
                        Herausnehmen(e => e == element);
                        return Ok();
                    case "SetSceneItemIndex":
                        if (daten["sceneItemIndex"]?.GetValue<int>() is not { } index)
                            return Fehlt("sceneItemIndex");
                        liste.Remove(element);
                        liste.Insert(Math.Clamp(index, 0, liste.Count), element);
                        ereignisse.Add(("SceneItemListReindexed", Elementereignisse, new JsonObject
                        {
                            ["sceneName"] = szene,
                            ["sceneItems"] = new JsonArray(liste.Select((e, i) => (JsonNode?)new JsonObject
                            {
                                ["sceneItemId"] = e["sceneItemId"]!.DeepClone(),
                                ["sceneItemIndex"] = i,
                            }).ToArray()),
                        }));
                        return Ok();
                }
                var feld = typ == "SetSceneItemEnabled" ? "sceneItemEnabled" : "sceneItemLocked";
                if (daten[feld]?.DeepClone() is not { } wert)
                    return Fehlt(feld);
                element[feld] = wert;
                // Only a change of the enabled state is announced; OBS also sends
                // SceneItemLockStateChanged when an item is locked or unlocked.
                if (typ == "SetSceneItemEnabled")
                    ereignisse.Add(("SceneItemEnableStateChanged", Elementereignisse, new JsonObject
                    {
                        ["sceneName"] = szene, ["sceneItemId"] = kennung, ["sceneItemEnabled"] = wert.DeepClone(),
                    }));
                return Ok();
            }

            case "GetInputList":
                return Ok(new JsonObject
                {
                    ["inputs"] = new JsonArray(eingaenge.Select(e => (JsonNode?)new JsonObject
                    {
                        ["inputName"] = e.Key,
                        ["inputKind"] = e.Value["inputKind"]!.DeepClone(),
                    }).ToArray()),
                });

            case "CreateInput":
            {
                if (Feld("sceneName") is not { } szene || !szenen.Contains(szene))
                    return Unbekannt("sceneName");
                if (Feld("inputName") is not { } name)
                    return Fehlt("inputName");
                if (Feld("inputKind") is not { } art)
                    return Fehlt("inputKind");
                if (eingaenge.ContainsKey(name) || szenen.Contains(name))
                    return (601, "A source already exists by that input name.", null);
                var einstellungen = daten["inputSettings"]?.DeepClone() as JsonObject ?? new JsonObject();
                eingaenge[name] = new JsonObject
                {
                    ["inputKind"] = art,
                    ["inputSettings"] = einstellungen,
                    ["inputMuted"] = false,
                    ["inputVolumeDb"] = 0.0,
                    ["inputAudioBalance"] = 0.5,
                    ["inputAudioSyncOffset"] = 0,
                    ["monitorType"] = "OBS_MONITORING_TYPE_NONE",
                    ["inputAudioTracks"] = new JsonObject(Enumerable.Range(1, 6).Select(s => KeyValuePair.Create(s.ToString(), (JsonNode?)true))),
                    ["filters"] = new JsonArray(),
                };
                ereignisse.Add(("InputCreated", Eingangsereignisse, new JsonObject
                {
                    ["inputName"] = name, ["inputKind"] = art, ["inputSettings"] = einstellungen.DeepClone(),
                }));
                return Ok(Hineinlegen(szene, name));
            }

            case "RemoveInput":
            {
                if (Feld("inputName") is not { } name || !eingaenge.Remove(name))
                    return Unbekannt("inputName");
                Herausnehmen(e => (string?)e["sourceName"] == name);
                ereignisse.Add(("InputRemoved", Eingangsereignisse, new JsonObject { ["inputName"] = name }));
                return Ok();
            }

            case "SetInputName":
            {
                if (Feld("inputName") is not { } name || !eingaenge.TryGetValue(name, out var eingang))
                    return Unbekannt("inputName");
                if (Feld("newInputName") is not { } neu)
                    return Fehlt("newInputName");
                if (eingaenge.ContainsKey(neu) || szenen.Contains(neu))
                    return (601, "A source already exists by that new input name.", null);
                eingaenge.Remove(name);
                eingaenge[neu] = eingang;
                foreach (var element in elemente.Values.SelectMany(l => l).Where(e => (string?)e["sourceName"] == name))
                    element["sourceName"] = neu;
                // This stub renames without any event, while OBS announces a rename with
                // InputNameChanged.
                return Ok();
            }

            case "GetInputSettings":
            case "SetInputSettings":
            {
                if (!eingaenge.TryGetValue(Feld("inputName") ?? "", out var eingang))
                    return Unbekannt("inputName");
                if (typ == "GetInputSettings")
                    return Ok(new JsonObject
                    {
                        ["inputSettings"] = eingang["inputSettings"]!.DeepClone(),
                        ["inputKind"] = eingang["inputKind"]!.DeepClone(),
                    });
                if (daten["inputSettings"] is not JsonObject einstellungen)
                    return Fehlt("inputSettings");
                Einstellen(eingang, "inputSettings", einstellungen);
                return Ok();
            }

            case var _ when typ.Length > 3 && typ[..3] is "Get" or "Set" && Tonfelder.TryGetValue(typ[3..], out var ton):
            {
                if (!eingaenge.TryGetValue(Feld("inputName") ?? "", out var eingang))
                    return Unbekannt("inputName");
                if (OhneTon.Contains((string)eingang["inputKind"]!))
                    return (604, "The specified input does not support audio.", null);
                if (typ[0] == 'S')
                {
                    // Only inputVolumeDb is read for a volume change, so a request that gives only
                    // inputVolumeMul gets 300 here; OBS accepts either of the two.
                    if (daten[ton.Feld] is not { } wert)
                        return Fehlt(ton.Feld);
                    // Tracks not named in the request stay as they are.
                    if (wert is JsonObject spuren)
                        Einstellen(eingang, ton.Feld, spuren);
                    else
                        eingang[ton.Feld] = wert.DeepClone();
                }
                var stand = new JsonObject { [ton.Feld] = eingang[ton.Feld]!.DeepClone() };
                if (ton.Feld == "inputVolumeDb")
                    stand["inputVolumeMul"] = Math.Pow(10, Zahl(eingang[ton.Feld]) / 20);
                if (typ[0] == 'G')
                    return Ok(stand);
                // Only mute and volume changes are announced in this stub; OBS also sends events
                // for changes to balance, sync offset, monitor type and tracks.
                if (ton.Ereignis is not null)
                {
                    stand["inputName"] = Feld("inputName");
                    ereignisse.Add((ton.Ereignis, Eingangsereignisse, stand));
                }
                return Ok();
            }

            case "GetSpecialInputs":
                // No global audio devices (desktop audio, mic/aux) are set up here.
                return Ok(new JsonObject
                {
                    ["desktop1"] = null, ["desktop2"] = null, ["mic1"] = null, ["mic2"] = null, ["mic3"] = null, ["mic4"] = null,
                });

            case "GetInputPropertiesListPropertyItems":
            case "PressInputPropertiesButton":
                if (!eingaenge.ContainsKey(Feld("inputName") ?? ""))
                    return Unbekannt("inputName");
                // This machine has no devices to list, and a button changes nothing in the state.
                return Ok(typ == "PressInputPropertiesButton" ? null : new JsonObject { ["propertyItems"] = new JsonArray() });

            case "GetSourceFilterList" or "CreateSourceFilter" or "RemoveSourceFilter" or "SetSourceFilterSettings" or "SetSourceFilterEnabled":
            {
                // Filters are looked up among inputs only, so a scene name gets 600 here, whereas
                // OBS also keeps filters on scenes. Creating, removing or changing a filter also
                // sends none of the filter events that OBS sends.
                if (!eingaenge.TryGetValue(Feld("sourceName") ?? "", out var eingang))
                    return Unbekannt("sourceName");
                var filter = eingang["filters"]!.AsArray();
                if (typ == "GetSourceFilterList")
                    return Ok(new JsonObject
                    {
                        ["filters"] = new JsonArray(filter.Select((f, index) =>
                        {
                            var eintrag = f!.DeepClone();
                            eintrag["filterIndex"] = index;
                            return eintrag;
                        }).ToArray()),
                    });
                if (Feld("filterName") is not { } name)
                    return Fehlt("filterName");
                var vorhanden = filter.FirstOrDefault(f => (string?)f!["filterName"] == name);
                if (typ == "CreateSourceFilter")
                {
                    if (vorhanden is not null)
                        return (601, "A filter already exists by that name.", null);
                    if (Feld("filterKind") is not { } art)
                        return Fehlt("filterKind");
                    filter.Add(new JsonObject
                    {
                        ["filterName"] = name,
                        ["filterKind"] = art,
                        ["filterSettings"] = daten["filterSettings"]?.DeepClone() ?? new JsonObject(),
                        ["filterEnabled"] = true,
                    });
                    return Ok();
                }
                if (vorhanden is null)
                    return (600, $"No filter was found in the source `{Feld("sourceName")}` with the name `{name}`.", null);
                if (typ == "RemoveSourceFilter")
                    filter.Remove(vorhanden);
                else if (typ == "SetSourceFilterSettings" && daten["filterSettings"] is JsonObject einstellungen)
                    Einstellen(vorhanden.AsObject(), "filterSettings", einstellungen);
                else if (daten["filterEnabled"]?.DeepClone() is { } an)
                    vorhanden["filterEnabled"] = an;
                else
                    return Fehlt(typ == "SetSourceFilterSettings" ? "filterSettings" : "filterEnabled");
                return Ok();
            }

            case "GetSourceScreenshot":
            {
                if (Feld("sourceName") is not { } quelle || !szenen.Contains(quelle) && !eingaenge.ContainsKey(quelle))
                    return Unbekannt("sourceName");
                var format = Feld("imageFormat") switch
                {
                    "png" => ImageFormat.Png,
                    "jpg" or "jpeg" => ImageFormat.Jpeg,
                    "bmp" => ImageFormat.Bmp,
                    _ => null,
                };
                if (format is null)
                    return (400, "Your specified image format is invalid or not supported by this system.", null);
                // A plain picture of the requested size (without one, of the canvas).
                using var bild = new Bitmap(daten["imageWidth"]?.GetValue<int>() ?? (int)Zahl(_video["baseWidth"]),
                    daten["imageHeight"]?.GetValue<int>() ?? (int)Zahl(_video["baseHeight"]));
                // The picture is a blank bitmap of the requested size and never shows the source;
                // OBS renders the source into the screenshot.
                using var strom = new MemoryStream();
                bild.Save(strom, format);
                return Ok(new JsonObject { ["imageData"] = $"data:image/{Feld("imageFormat")};base64,{Convert.ToBase64String(strom.ToArray())}" });
            }

            case "GetSceneTransitionList":
                return Ok(new JsonObject
                {
                    ["currentSceneTransitionName"] = Uebergaenge[1].Name,
                    ["currentSceneTransitionKind"] = Uebergaenge[1].Art,
                    ["transitions"] = new JsonArray(Uebergaenge.Select(u => (JsonNode?)new JsonObject
                    {
                        ["transitionName"] = u.Name,
                        ["transitionKind"] = u.Art,
                        ["transitionFixed"] = u.Art == "cut_transition",
                        ["transitionConfigurable"] = false,
                    }).ToArray()),
                });

            case "SetSceneSceneTransitionOverride":
            {
                if (Feld("sceneName") is not { } szene || !szenen.Contains(szene))
                    return Unbekannt("sceneName");
                // Without a transition name the scene loses its own transition.
                if (Feld("transitionName") is not { } name)
                    uebergaenge.Remove(szene);
                else if (Uebergaenge.All(u => u.Name != name))
                    return (600, $"No scene transition was found by the name of `{name}`.", null);
                else
                    uebergaenge[szene] = new JsonObject { ["transitionName"] = name, ["transitionDuration"] = daten["transitionDuration"]?.DeepClone() };
                return Ok();
            }

            case "GetOutputList":
                return Ok(new JsonObject
                {
                    ["outputs"] = new JsonArray(_ausgaenge.Select(a => (JsonNode?)new JsonObject
                    {
                        ["outputName"] = a.Key,
                        ["outputKind"] = a.Value.Art,
                        ["outputWidth"] = _video["outputWidth"]!.DeepClone(),
                        ["outputHeight"] = _video["outputHeight"]!.DeepClone(),
                        ["outputActive"] = a.Value.Uhr.IsRunning,
                    }).ToArray()),
                });

            case "GetOutputStatus":
            case "StartOutput":
            case "StopOutput":
            {
                if (!_ausgaenge.TryGetValue(Feld("outputName") ?? "", out var ausgang))
                    return Feld("outputName") is { } name ? (600, $"No output was found by the name of `{name}`.", null) : Fehlt("outputName");
                if (typ == "StartOutput")
                {
                    if (ausgang.Uhr.IsRunning)
                        return (500, "The output is already running.", null);
                    ausgang.Uhr.Restart();
                }
                if (typ == "StopOutput")
                {
                    if (!ausgang.Uhr.IsRunning)
                        return (501, "The output is not running.", null);
                    ausgang.Uhr.Reset();
                }
                return Ok(typ == "GetOutputStatus" ? Ausgangsstand(ausgang.Uhr) : null);
            }

            // StartVirtualCam is not in this list and falls through to 204, while OBS starts the
            // virtual camera. Starting or stopping these outputs here also sends no state-change
            // event, unlike OBS.
            case "GetReplayBufferStatus" or "StartReplayBuffer" or "StopReplayBuffer" or "GetVirtualCamStatus" or "StopVirtualCam":
            {
                // The replay buffer and the virtual camera are outputs like the others.
                var (code, kommentar, antwort) = Ausfuehren(typ.Replace("ReplayBuffer", "Output").Replace("VirtualCam", "Output"),
                    new JsonObject { ["outputName"] = typ.Contains("ReplayBuffer") ? Puffer : Kamera }, ereignisse);
                return (code, kommentar, antwort is null ? null : new JsonObject { ["outputActive"] = antwort["outputActive"]!.DeepClone() });
            }

            case "SaveReplayBuffer":
                if (!_ausgaenge[Puffer].Uhr.IsRunning)
                    return (501, "The replay buffer is not active.", null);
                // No clip file is written in this stub; the event only names a numbered path in
                // the recording folder, whereas OBS saves the buffer to that file.
                ereignisse.Add(("ReplayBufferSaved", Ausgabeereignisse, new JsonObject
                {
                    ["savedReplayPath"] = Path.Combine(_aufnahmeordner, $"obsattrappe-clip-{++_clips}.mkv"),
                }));
                return Ok();

            case "CreateRecordChapter":
                return _aufnahme.IsRunning || _pausiert ? Ok() : (501, "The record output is not running.", null);

            case "GetRecordDirectory":
                return Ok(new JsonObject { ["recordDirectory"] = _aufnahmeordner });

            case "SetRecordDirectory":
                if (Feld("recordDirectory") is not { } ordner)
                    return Fehlt("recordDirectory");
                _aufnahmeordner = ordner;
                return Ok();

            case "GetVideoSettings":
                return Ok((JsonObject)_video.DeepClone());

            case "SetVideoSettings":
                if (_pausiert || _ausgaenge.Values.Any(a => a.Uhr.IsRunning))
                    return (500, "Video settings cannot be changed while an output is active.", null);
                Uebernehmen(_video, daten);
                return Ok();

            case "":
                return (203, "Your request is missing a `requestType`.", null);

            // Every request type not handled above gets 204, including types that OBS does
            // support.
            default:
                return (204, "Your request type is not valid.", null);
        }
    }

    /// <summary>Der Stand eines Ausgangs, wie GetStreamStatus und GetOutputStatus ihn melden.</summary>
    private static JsonObject Ausgangsstand(Stopwatch uhr) => new()
    {
        ["outputActive"] = uhr.IsRunning,
        ["outputReconnecting"] = false,
        ["outputTimecode"] = Zeitcode(uhr.Elapsed),
        ["outputDuration"] = (long)uhr.Elapsed.TotalMilliseconds,
        ["outputCongestion"] = 0.0,
        // A nominal 6000 kbit/s at 60 frames per second.
        ["outputBytes"] = (long)(uhr.Elapsed.TotalSeconds * 750_000),
        ["outputSkippedFrames"] = 0,
        ["outputTotalFrames"] = (int)(uhr.Elapsed.TotalSeconds * 60),
    };

    /// <summary>Was die aktuelle Sammlung in <paramref name="je"/> führt; beim ersten Mal leer angelegt.</summary>
    private T Bestand<T>(Dictionary<string, T> je) where T : new() =>
        je.TryGetValue(_sammlung, out var bestand) ? bestand : je[_sammlung] = new T();

    /// <summary>Eine Zahl aus dem Stand oder der Anfrage; 0, wenn dort keine steht.</summary>
    private static double Zahl(JsonNode? wert) => wert?.GetValueKind() == JsonValueKind.Number ? wert.Deserialize<double>() : 0;

    private static (string, int, JsonObject?) Ausgabe(string art, bool aktiv, string zustand, string? datei = null)
    {
        var daten = new JsonObject { ["outputActive"] = aktiv, ["outputState"] = zustand };
        if (datei is not null)
            daten["outputPath"] = datei;
        return (art, Ausgabeereignisse, daten);
    }

    private string Aufnahmedatei() => Path.Combine(_aufnahmeordner, $"obsattrappe-aufnahme-{_aufnahmen}.mkv");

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
