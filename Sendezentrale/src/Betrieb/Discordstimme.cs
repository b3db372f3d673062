using System.Buffers.Binary;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Hört die Stummschaltung von Discord MIT — über Discords eigenen RPC-Kanal
/// (lokale Named-Pipe + OAuth-Anmeldung).
///
/// Die Anmeldung einmalig: Discord fragt «Zugriff erlauben?». Den
/// Erneuerungs-Schlüssel merkt sich der Aufrufer (<see cref="NeuerSchluessel"/>).
/// </summary>
public sealed class Discordstimme : IAsyncDisposable
{
    /// <summary>Die Bereiche, die Discord bei der Anmeldung anzeigt — so scoped
    /// ist der Zugriff in Discord aufzuheben («rpc», «rpc.voice.read»).</summary>
    public static readonly string[] Scopes = ["rpc", "rpc.voice.read"];

    private readonly string _anwendungsId;
    private readonly string _geheimnis;
    private readonly HttpClient _http;
    private NamedPipeClientStream? _pipe;
    // Feste Weiterleitungs-Adresse — der Tausch des Codes gegen den Schlüssel
    // muss genau diesen Wert nennen, sonst lehnt Discord mit «Invalid OAuth2
    // redirect_uri» ab. Bei einer Discord-App muss die Adresse dort als
    // «http://localhost» eingetragen sein.
    public const string Weiterleitung = "http://localhost";
    private bool _angemeldet;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _offen = new();
    private readonly SemaphoreSlim _schreiben = new(1, 1);
    private CancellationTokenSource? _lesen;
    private TaskCompletionSource<JsonElement>? _bereit;

    public Discordstimme(string anwendungsId, string clientSecret, HttpClient http)
    {
        _anwendungsId = anwendungsId;
        _geheimnis = clientSecret;
        _http = http;
    }

    /// <summary>Jede Zustandsänderung von Mikro und Ton: (stumm, taub).</summary>
    public event Action<bool, bool>? Stand;
    public event Action<string>? Meldung;
    /// <summary>Der frische Schlüssel — speichert der Aufrufer selbst.</summary>
    public event Action<string>? NeuerSchluessel;

    /// <summary>Discords Mikro-Schalter; null bis zur ersten Meldung.</summary>
    public bool? Stumm { get; private set; }
    /// <summary>Lautsprecher taub (dann immer auch stumm).</summary>
    public bool Taub { get; private set; }
    /// <summary>Ist die Brücke tatsächlich live an Discord gehängt?</summary>
    public bool Verbunden => _pipe?.IsConnected == true && _angemeldet;

    public const string WeiterleitungFehlt = "Discord will eine Weiterleitungs-Adresse: unter discord.com/developers/applications → deine App → «OAuth2» → «Weiterleitungen» → «Redirect hinzufügen»: «http://localhost» eintragen, «Änderungen speichern», dann noch einmal «Stumm-Anzeige verbinden».";

    private sealed record Schluessel(string Zugang, string Erneuerung);

    /// <summary>Verbindet und meldet sich am RPC an. <paramref name="erneuerung"/> ist ein
    /// gemerkter Schlüssel (kehrt der neue über <see cref="NeuerSchluessel"/> zurück);
    /// fehlt er (oder ist er abgelaufen), erscheint Discords Freigabe-Dialog.
    /// <paramref name="nachfragenErlaubt"/>=false meldet sich nur mit gemerktem
    /// Schlüssel an — der Autostart plagt niemanden mit Dialogen. Bei «false» ist
    /// das Rückgabe-Kennzeichen still «keine Verbindung», es erscheint also kein Dialog.</summary>
    public async Task<bool> StartenAsync(string? erneuerung, bool nachfragenErlaubt, CancellationToken abbruch = default)
    {
        if (_anwendungsId.Trim().Length == 0)
        {
            Meldung?.Invoke("Discord-Stimme: keine Anwendungs-ID (⚙ Discord).");
            return false;
        }
        _pipe = await PipeOeffnenAsync(abbruch);
        if (_pipe is null)
        {
            Meldung?.Invoke("Discord-Stimme: Discord läuft nicht (keine Pipe discord-ipc-0…9).");
            return false;
        }
        _lesen = new CancellationTokenSource();
        // Started without await on purpose: the read loop runs for the whole connection and
        // completes the waiters that the commands below await.
        LesenAsync(_pipe, _lesen.Token);

        // The READY waiter must exist before the handshake is written, otherwise a fast READY
        // reply would find no waiter and be dropped.
        _bereit = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var bereit = _bereit.Task;
        await SchreibenAsync(0, JsonSerializer.Serialize(new { v = 1, client_id = _anwendungsId.Trim() }), abbruch);
        await MitFrist(bereit, TimeSpan.FromSeconds(10), abbruch);

        string? zugang = null;
        // A failed refresh is not fatal; the code falls back to the consent dialog, or returns
        // false when no dialog is allowed.
        if (erneuerung is not null && erneuerung.Trim().Length > 0)
        {
            try
            {
                (zugang, _) = await SchluesselHolenAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = erneuerung.Trim(),
                }, abbruch);
            }
            catch (Exception e)
            {
                Meldung?.Invoke("Discord-Stimme: gemerkter Schlüssel abgelaufen — " + e.Message);
            }
        }
        if (zugang is null)
        {
            if (!nachfragenErlaubt)
            {
                Meldung?.Invoke("Discord-Stimme: noch nicht verbunden — ⚙ Mikro-Anzeige → «Stumm-Anzeige verbinden».");
                return false;
            }
            if (_geheimnis.Trim().Length == 0)
            {
                Meldung?.Invoke("Discord-Stimme: das Client-Secret der App fehlt (⚙ Discord).");
                return false;
            }
            Meldung?.Invoke("Discord fragt jetzt «Zugriff erlauben?» — bitte in Discord bestätigen.");
            JsonElement antwort;
            try
            {
                // The two-minute limit leaves the user time to answer the consent dialog in
                // Discord.
                antwort = await BefehlAsync("AUTHORIZE", new { client_id = _anwendungsId.Trim(), scopes = Scopes }, null, TimeSpan.FromMinutes(2), abbruch);
            }
            catch (InvalidOperationException e) when (e.Message.Contains("redirect_uri", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(WeiterleitungFehlt, e);
            }
            var code = antwort.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            if (code.Length == 0)
                throw new InvalidOperationException("Discord gab keinen Code zurück.");
            (zugang, _) = await SchluesselHolenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
            }, abbruch);
        }
        // This is reached only with a token, because every branch above either sets zugang or
        // returns or throws.
        await BefehlAsync("AUTHENTICATE", new { access_token = zugang! }, null, TimeSpan.FromSeconds(10), abbruch);
        // This is set before the voice commands, since Verbunden depends on it and the read loop
        // clears it when the pipe ends.
        _angemeldet = true;
        var zustand = await BefehlAsync("GET_VOICE_SETTINGS", new { }, null, TimeSpan.FromSeconds(10), abbruch);
        Uebernehmen(zustand);
        // The subscription comes after the initial read, so later changes arrive as
        // VOICE_SETTINGS_UPDATE dispatches.
        await BefehlAsync("SUBSCRIBE", new { }, "VOICE_SETTINGS_UPDATE", TimeSpan.FromSeconds(10), abbruch);
        Meldung?.Invoke("Discord-Stimme verbunden — " + (Taub ? "taub" : Stumm == true ? "stumm" : "Mikro an") + ".");
        return true;
    }

    private async Task<Schluessel> SchluesselHolenAsync(Dictionary<string, string> felder, CancellationToken abbruch)
    {
        felder["client_id"] = _anwendungsId.Trim();
        felder["client_secret"] = _geheimnis.Trim();
        var (ok, status, kop) = await PostenAsync(felder, abbruch);

        // Verlangt Discord beim Tausch eine Weiterleitungs-Adresse,
        // dann den Versuch mit der festen Adresse wiederholen.
        if (!ok && kop.Contains("redirect_uri", StringComparison.OrdinalIgnoreCase)
            && felder["grant_type"] == "authorization_code")
        {
            felder["redirect_uri"] = Weiterleitung;
            (ok, status, kop) = await PostenAsync(felder, abbruch);
            if (!ok)
                throw new InvalidOperationException($"{WeiterleitungFehlt} ({status}: {Kurz(kop)})");
        }
        if (!ok)
            throw new InvalidOperationException($"Discord lehnt den Schlüssel ab ({status}): {Kurz(kop)}");

        var (zugang, erneuerung) = SchluesselLesen(kop);
        // Discord can issue a new refresh token on every exchange, so the caller must store each
        // one it receives.
        if (erneuerung.Length > 0) NeuerSchluessel?.Invoke(erneuerung);
        return new Schluessel(zugang, erneuerung);
    }

    private async Task<(bool Ok, int Status, string Kopf)> PostenAsync(Dictionary<string, string> felder, CancellationToken abbruch)
    {
        using var antwort = await _http.PostAsync("https://discord.com/api/oauth2/token", new FormUrlEncodedContent(felder), abbruch);
        return (antwort.IsSuccessStatusCode, (int)antwort.StatusCode, await antwort.Content.ReadAsStringAsync(abbruch));
    }

    /// <summary>Brot und Butter der Anmeldung: den Schlüssel aus Discords Antwort lesen.</summary>
    internal static (string Zugang, string Erneuerung) SchluesselLesen(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var letzter = doc.RootElement;
        var zugang = letzter.TryGetProperty("access_token", out var a) ? a.GetString() ?? "" : "";
        var erneuerung = letzter.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? "" : "";
        return (zugang, erneuerung);
    }

    /// <summary>
    /// Limits error bodies in messages to 200 characters plus an ellipsis.
    /// </summary>
    private static string Kurz(string s) => s.Length <= 200 ? s : s[..200] + "…";

    /// <summary>Lese einen Stimm-Zustand — mute/deaf fehlen bei manchen Befehlen.</summary>
    internal static (bool? Stumm, bool Taub) StimmeLesen(JsonElement daten)
    {
        bool? stumm = daten.TryGetProperty("mute", out var m) &&
                      m.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? m.GetBoolean() : null;
        // Anything other than a literal true, including a missing field, counts as not deaf.
        bool taub = daten.TryGetProperty("deaf", out var d) && d.ValueKind == JsonValueKind.True;
        return (stumm, taub);
    }

    private void Uebernehmen(JsonElement daten)
    {
        var (stumm, taub) = StimmeLesen(daten);
        // Some replies carry neither mute nor deaf; they are skipped so that no false unmuted
        // state is reported.
        if (stumm is null && !taub) return;   // ohne Zustand
        // A missing mute keeps the last known value, and Stand reports false until a first mute
        // value has ever arrived.
        Stumm = stumm ?? Stumm;
        Taub = taub;
        Stand?.Invoke(Stumm ?? false, Taub);
    }

    // ────────────────────────────── Pipe ────────────────────────────── //

    private static async Task<NamedPipeClientStream?> PipeOeffnenAsync(CancellationToken abbruch)
    {
        // Tries discord-ipc-0 to discord-ipc-9 in order, waiting 300 ms each, and takes the first
        // one that answers.
        for (int i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(300, abbruch);
                return pipe;
            }
            catch when (!abbruch.IsCancellationRequested)
            {
                await pipe.DisposeAsync();
            }
        }
        return null;
    }

    internal static byte[] Rahmen(int opcode, string json)
    {
        var inhalt = Encoding.UTF8.GetBytes(json);
        // The frame is an 8-byte header (opcode, then payload length, both Int32 little-endian)
        // followed by UTF-8 JSON, so a 5-byte body gives 13 bytes.
        var rahmen = new byte[8 + inhalt.Length];
        BinaryPrimitives.WriteInt32LittleEndian(rahmen.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(rahmen.AsSpan(4, 4), inhalt.Length);
        inhalt.CopyTo(rahmen, 8);
        return rahmen;
    }

    private async Task SchreibenAsync(int opcode, string json, CancellationToken abbruch)
    {
        var pipe = _pipe ?? throw new InvalidOperationException("Nicht mit Discord verbunden.");
        // Commands and PONG replies come from different tasks; the semaphore keeps their frames
        // from interleaving on the pipe.
        await _schreiben.WaitAsync(abbruch);
        try
        {
            await pipe.WriteAsync(Rahmen(opcode, json), abbruch);
            await pipe.FlushAsync(abbruch);
        }
        finally { _schreiben.Release(); }
    }

    private async Task<JsonElement> BefehlAsync(string befehl, object args, string? evt, TimeSpan frist, CancellationToken abbruch)
    {
        var nonce = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the read
        // loop, which would stall reading further frames.
        var warten = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the frame is written, so a reply that arrives before the
        // write returns still finds its nonce.
        _offen[nonce] = warten;
        var json = evt is null
            ? JsonSerializer.Serialize(new { cmd = befehl, args, nonce })
            : JsonSerializer.Serialize(new { cmd = befehl, args, evt, nonce });
        await SchreibenAsync(1, json, abbruch);
        return await MitFrist(warten.Task, frist, abbruch);
    }

    private static async Task<T> MitFrist<T>(Task<T> aufgabe, TimeSpan frist, CancellationToken abbruch)
    {
        // On timeout the waiter stays in _offen until the connection ends; a late reply then
        // completes a task that nobody awaits any more.
        if (await Task.WhenAny(aufgabe, Task.Delay(frist, abbruch)) != aufgabe)
            throw new TimeoutException("Discord antwortet nicht.");
        return await aufgabe;
    }

    private async Task LesenAsync(NamedPipeClientStream pipe, CancellationToken abbruch)
    {
        var kopf = new byte[8];
        try
        {
            while (!abbruch.IsCancellationRequested && pipe.IsConnected)
            {
                await pipe.ReadExactlyAsync(kopf, abbruch);
                var opcode = BinaryPrimitives.ReadInt32LittleEndian(kopf.AsSpan(0, 4));
                // Caps a payload at 1 MiB (1 << 20 = 1048576 bytes); a negative length becomes 0,
                // so a bad header cannot trigger a huge or invalid allocation.
                var laenge = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(kopf.AsSpan(4, 4)), 0, 1 << 20);
                var nutzlast = new byte[laenge];
                await pipe.ReadExactlyAsync(nutzlast, abbruch);
                // PING must be answered with PONG (opcode 4) carrying the same payload, or the
                // client drops the connection.
                if (opcode == 3)   // PING
                {
                    await SchreibenAsync(4, Encoding.UTF8.GetString(nutzlast), abbruch);
                    continue;
                }
                if (opcode == 2) break;   // CLOSE
                Verarbeiten(Encoding.UTF8.GetString(nutzlast));
            }
        }
        catch when (!abbruch.IsCancellationRequested) { /* Pipe weg */ }
        // Every exit from the loop, including CLOSE, cancellation and a broken pipe, fails all
        // pending commands so that no caller waits for its full timeout.
        _angemeldet = false;
        foreach (var offen in _offen.Values)
            offen.TrySetException(new InvalidOperationException("Discord hat die Verbindung beendet."));
        _offen.Clear();
        // A deliberate shutdown through DisposeAsync cancels the token, so the state is kept and
        // no "connection ended" message is raised.
        if (!abbruch.IsCancellationRequested)
        {
            Stumm = null; Taub = false;
            Meldung?.Invoke("Discord-Stimme: Verbindung beendet.");
        }
    }

    internal void Verarbeiten(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var befehl = root.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
        var evt = root.TryGetProperty("evt", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        // Clone is needed because the data element must outlive the JsonDocument, which is
        // disposed when this method returns.
        var daten = root.TryGetProperty("data", out var d) ? d.Clone() : default;
        var nonce = root.TryGetProperty("nonce", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";

        if (befehl == "DISPATCH")
        {
            if (evt == "READY") _bereit?.TrySetResult(daten);
            else if (evt == "VOICE_SETTINGS_UPDATE") Uebernehmen(daten);
            return;
        }
        // Replies are matched only by nonce; one with an unknown or already timed-out nonce is
        // ignored.
        if (nonce.Length > 0 && _offen.TryRemove(nonce, out var warten))
        {
            if (evt == "ERROR")
            {
                // ERROR replies become exceptions carrying Discord's message, which lets
                // StartenAsync detect a redirect_uri problem by text.
                var art = daten.ValueKind == JsonValueKind.Object && daten.TryGetProperty("message", out var m) ? m.GetString() : "unbekannt";
                var code = daten.ValueKind == JsonValueKind.Object && daten.TryGetProperty("code", out var k) ? k.ToString() : "?";
                warten.TrySetException(new InvalidOperationException($"Discord lehnt {befehl} ab ({code}): {art}"));
            }
            else warten.TrySetResult(daten);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before disposing lets the read loop exit quietly instead of reporting a lost
        // connection.
        _lesen?.Cancel();
        if (_pipe is not null) await _pipe.DisposeAsync();
        _pipe = null;
        _angemeldet = false;
    }
}
