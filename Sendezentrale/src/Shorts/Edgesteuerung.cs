/*
 * Starts a headless Edge with a throwaway profile, finds its page target through the port file and
 * the /json/list endpoint, and keeps one WebSocket open to that page. Every command goes through
 * SendenAsync, which tags it with a rising id and parks a completion source in _offen. The
 * background loop EmpfangenAsync matches replies to those ids and also signals the page load
 * event. Callers use StartenAsync first, then LadenAsync before AuswertenAsync or BildAsync, and
 * finally DisposeAsync. When the connection ends, every waiting command fails with the same
 * exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Shorts;

/// <summary>
/// Ein unsichtbares Edge-Fenster fester Größe, gesteuert über das DevTools-Protokoll: Seite laden,
/// Skript darin auswerten, den sichtbaren Bereich als PNG mit durchsichtigem Grund ablichten.
/// Jede Steuerung startet ihr eigenes Edge mit eigenem, danach gelöschtem Profil.
/// </summary>
public sealed class Edgesteuerung : IAsyncDisposable
{
    /// <summary>So lange darf ein Befehl (auch das Starten und Laden) dauern.</summary>
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One client shared by all instances; it only queries the local DevTools list, and this
    /// timeout bounds each single poll request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly Process _prozess;
    private readonly string _profil;
    private readonly ClientWebSocket _leitung;
    private readonly int _breite, _hoehe;
    /// <summary>
    /// Commands still waiting for a reply, keyed by protocol id; SendenAsync removes its entry when
    /// it finishes, whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _offen = new();
    /// <summary>
    /// Lets only one send run on the socket at a time, because ClientWebSocket does not allow
    /// concurrent sends.
    /// </summary>
    private readonly SemaphoreSlim _senden = new(1, 1);
    /// <summary>
    /// Cancelled in DisposeAsync to stop the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _schluss = new();
    private Task _empfang = Task.CompletedTask;
    /// <summary>
    /// Replaced by each LadenAsync call; the receive loop completes or fails whichever source is
    /// current.
    /// </summary>
    private TaskCompletionSource? _geladen;
    /// <summary>
    /// Last id handed out; Interlocked.Increment gives concurrent commands distinct ids, starting
    /// at 1.
    /// </summary>
    private int _nummer;
    private bool _weg;

    private Edgesteuerung(Process prozess, string profil, ClientWebSocket leitung, int breite, int hoehe)
    {
        _prozess = prozess;
        _profil = profil;
        _leitung = leitung;
        _breite = breite;
        _hoehe = hoehe;
    }

    /// <summary>Startet Edge ohne Fenster mit einer Seite von <paramref name="breite"/> × <paramref name="hoehe"/> Pixeln.</summary>
    public static async Task<Edgesteuerung> StartenAsync(int breite, int hoehe, CancellationToken abbruch)
    {
        var edge = Seitenbild.EdgeFinden()
            ?? throw new InvalidOperationException(Sprache.T("Microsoft Edge wurde nicht gefunden."));
        // A random 12-character suffix gives each instance its own profile folder, and Edge writes
        // its DevToolsActivePort file there.
        var profil = Path.Combine(Path.GetTempPath(), "Sendezentrale", "edge-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(profil);

        var start = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true };
        // Port 0 lets Edge choose a free debugging port, which is why SeitenadresseAsync reads the
        // port back from the profile; the window size matches the viewport override sent after
        // connecting.
        foreach (var argument in new[]
                 {
                     "--headless", "--remote-debugging-port=0", "--user-data-dir=" + profil,
                     "--no-first-run", "--no-default-browser-check", "--disable-extensions", "--hide-scrollbars",
                     "--mute-audio", "--allow-file-access-from-files", $"--window-size={breite},{hoehe}", "about:blank",
                 })
            start.ArgumentList.Add(argument);

        // Declared outside the try so the catch can tear down whatever was created before a
        // failure.
        Process? prozess = null;
        ClientWebSocket? leitung = null;
        try
        {
            prozess = Process.Start(start) ?? throw new InvalidOperationException(Sprache.T("Edge liess sich nicht starten."));
            // The 60-second deadline covers only finding the page and connecting; the setup
            // commands below each get their own deadline inside SendenAsync.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            frist.CancelAfter(Frist);
            var adresse = await SeitenadresseAsync(prozess, profil, frist.Token);
            leitung = new ClientWebSocket();
            await leitung.ConnectAsync(new Uri(adresse), frist.Token);

            var steuerung = new Edgesteuerung(prozess, profil, leitung, breite, hoehe);
            // The receive loop must run before the first command, or SendenAsync would wait for a
            // reply that nobody reads.
            steuerung._empfang = Task.Run(steuerung.EmpfangenAsync);
            // Page.enable makes Edge send page events such as Page.loadEventFired, which
            // LadenAsync waits for.
            await steuerung.SendenAsync("Page.enable", null, abbruch);
            await steuerung.SendenAsync("Emulation.setDeviceMetricsOverride",
                new { width = breite, height = hoehe, deviceScaleFactor = 1, mobile = false }, abbruch);
            // A transparent page background lets the screenshots lie over the film as overlays.
            await steuerung.SendenAsync("Emulation.setDefaultBackgroundColorOverride",
                new { color = new { r = 0, g = 0, b = 0, a = 0 } }, abbruch);
            return steuerung;
        }
        catch (Exception e)
        {
            // Socket first, then the process tree, then the profile folder, which can only be
            // deleted once Edge no longer holds its files.
            leitung?.Dispose();
            if (prozess is not null) Beenden(prozess);
            Aufraeumen(profil);
            // A cancellation the caller did not request came from the start deadline, so it is
            // reported as a timeout; the caller's own cancellation is rethrown unchanged.
            if (e is OperationCanceledException && !abbruch.IsCancellationRequested)
                throw new TimeoutException(Sprache.T("Edge hat sich nicht rechtzeitig gemeldet."), e);
            throw;
        }
    }

    /// <summary>Lädt die Seite und wartet, bis sie samt Schriften fertig ist.</summary>
    public async Task LadenAsync(string adresse, CancellationToken abbruch)
    {
        // Created and stored before navigating, so a load event that arrives before Page.navigate
        // returns is not lost; asynchronous continuations keep the awaiting code off the receive
        // loop.
        var geladen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _geladen = geladen;
        var antwort = await SendenAsync("Page.navigate", new { url = adresse }, abbruch);
        // Page.navigate reports a failed load in errorText instead of a protocol error; an empty
        // text counts as success.
        if (antwort.TryGetProperty("errorText", out var fehler) && fehler.GetString() is { Length: > 0 } text)
            throw new InvalidOperationException(Sprache.T("Edge konnte die Seite nicht laden: {0}", text));
        // After 60 seconds without the load event, WaitAsync throws TimeoutException, which is
        // rethrown with a localized message; caller cancellation passes through.
        try { await geladen.Task.WaitAsync(Frist, abbruch); }
        catch (TimeoutException) { throw new TimeoutException(Sprache.T("Edge hat die Seite nicht fertig geladen.")); }
        // Also waits for document.fonts.ready so that later captures use the final fonts; without
        // the Font Loading API the expression is simply true.
        await AuswertenAsync("document.fonts ? document.fonts.ready.then(function () { return true; }) : true", abbruch);
    }

    /// <summary>
    /// Wertet einen Ausdruck in der Seite aus (ein Promise wird abgewartet) und gibt seinen Wert als
    /// JSON zurück; <c>undefined</c> kommt als <c>null</c>. Ein Fehler im Skript wirft.
    /// </summary>
    public async Task<JsonElement> AuswertenAsync(string js, CancellationToken abbruch)
    {
        // returnByValue makes Edge send the value itself as JSON rather than an object handle, and
        // awaitPromise resolves a returned promise first.
        var antwort = await SendenAsync("Runtime.evaluate",
            new { expression = js, returnByValue = true, awaitPromise = true }, abbruch);
        if (antwort.TryGetProperty("exceptionDetails", out var fehler))
        {
            // Prefers the exception's description, falls back to the short text, and finally uses
            // the expression itself.
            var text = fehler.TryGetProperty("exception", out var ausnahme) && ausnahme.TryGetProperty("description", out var beschreibung)
                ? beschreibung.GetString()
                : fehler.TryGetProperty("text", out var t) ? t.GetString() : null;
            throw new InvalidOperationException(Sprache.T("Fehler im Skript der Seite: {0}", text ?? js));
        }
        // A result without a value, as with undefined, yields the shared null element Leer.
        return antwort.TryGetProperty("result", out var ergebnis) && ergebnis.TryGetProperty("value", out var wert)
            ? wert.Clone()
            : Leer;
    }

    /// <summary>Das Bild der ganzen Seite als PNG, in voller Größe.</summary>
    public Task<byte[]> BildAsync(CancellationToken abbruch = default) => BildAsync(1, abbruch);

    /// <summary>Das Bild der ganzen Seite als PNG, um <paramref name="massstab"/> verkleinert oder vergrössert.</summary>
    public async Task<byte[]> BildAsync(double massstab, CancellationToken abbruch = default)
    {
        // The clip always covers the whole viewport from the origin; scale sizes the output, so
        // 0.5 on a 1080 × 1920 page gives a 540 × 960 PNG. Zero, negative, NaN or infinite scales
        // fall back to 1.
        var antwort = await SendenAsync("Page.captureScreenshot", new
        {
            format = "png",
            fromSurface = true,
            captureBeyondViewport = false,
            clip = new { x = 0, y = 0, width = _breite, height = _hoehe, scale = massstab > 0 && double.IsFinite(massstab) ? massstab : 1 },
        }, abbruch);
        return Convert.FromBase64String(antwort.GetProperty("data").GetString() ?? string.Empty);
    }

    /// <summary>Schliesst Edge, wartet auf sein Ende und löscht das Profil.</summary>
    public async ValueTask DisposeAsync()
    {
        // Makes a second call return at once.
        if (_weg) return;
        _weg = true;
        try
        {
            // Browser.close gets three seconds; if it fails or times out, the process is killed
            // further below.
            using var kurz = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await SendenAsync("Browser.close", null, kurz.Token);
        }
        catch (Exception) { /* dann eben hart beenden */ }
        // Stops the receive loop and waits up to three seconds for it; on its way out it fails any
        // commands still pending.
        _schluss.Cancel();
        try { await _empfang.WaitAsync(TimeSpan.FromSeconds(3)); } catch (Exception) { }
        // Disposed only after the loop has ended or the wait gave up, since the loop reads from
        // this socket.
        _leitung.Dispose();
        using (var warten = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            // Gives Edge up to five seconds to exit on its own; Beenden then kills what is left
            // and disposes the Process object.
            try { await _prozess.WaitForExitAsync(warten.Token); }
            catch (OperationCanceledException) { }
        }
        Beenden(_prozess);
        Aufraeumen(_profil);
        _senden.Dispose();
        _schluss.Dispose();
    }

    // ---------- Das Protokoll ----------------------------------------------------------

    private static readonly JsonElement Leer = JsonDocument.Parse("null").RootElement.Clone();

    /// <summary>Ein Befehl an die Seite; liefert das «result» der Antwort oder wirft mit ihrem «error».</summary>
    private async Task<JsonElement> SendenAsync(string methode, object? parameter, CancellationToken abbruch)
    {
        // Once the socket is no longer open, after DisposeAsync or after Edge dropped the
        // connection, every command throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_leitung.State != WebSocketState.Open, this);
        var nummer = Interlocked.Increment(ref _nummer);
        var antwort = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that the receive loop reads right away finds its
        // entry.
        _offen[nummer] = antwort;
        try
        {
            // Commands without parameters leave out params entirely; @params is serialized as
            // "params".
            var text = parameter is null
                ? JsonSerializer.Serialize(new { id = nummer, method = methode })
                : JsonSerializer.Serialize(new { id = nummer, method = methode, @params = parameter });
            // The lock is released even if the send throws or is cancelled.
            await _senden.WaitAsync(abbruch);
            try { await _leitung.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, abbruch); }
            finally { _senden.Release(); }

            JsonElement rueck;
            try { rueck = await antwort.Task.WaitAsync(Frist, abbruch); }
            catch (TimeoutException) { throw new TimeoutException(Sprache.T("Edge antwortet nicht auf {0}.", methode)); }
            // An error reply becomes InvalidOperationException with the protocol message, or with
            // the raw error JSON if there is no message; without error, the result object is
            // returned, or Leer if it is absent.
            if (rueck.TryGetProperty("error", out var fehler))
                throw new InvalidOperationException(Sprache.T("Edge meldet zu {0}: {1}", methode,
                    fehler.TryGetProperty("message", out var meldung) ? meldung.GetString() : fehler.GetRawText()));
            return rueck.TryGetProperty("result", out var ergebnis) ? ergebnis : Leer;
        }
        finally
        {
            // Always removed, so a late reply to a command that timed out or was cancelled is
            // ignored by the receive loop.
            _offen.TryRemove(nummer, out _);
        }
    }

    /// <summary>Liest die Nachrichten von Edge: Antworten gehen an ihren Befehl, das Ende des Ladens an <see cref="LadenAsync"/>.</summary>
    private async Task EmpfangenAsync()
    {
        // Messages larger than 64 KiB arrive in pieces, which collect in nachricht until
        // EndOfMessage; a screenshot can span many pieces.
        var puffer = new byte[64 * 1024];
        using var nachricht = new MemoryStream();
        try
        {
            while (!_schluss.IsCancellationRequested && _leitung.State == WebSocketState.Open)
            {
                var stueck = await _leitung.ReceiveAsync(puffer, _schluss.Token);
                if (stueck.MessageType == WebSocketMessageType.Close) break;
                nachricht.Write(puffer, 0, stueck.Count);
                if (!stueck.EndOfMessage) continue;

                // A message with a numeric id is a reply; everything else is an event, and of
                // those only Page.loadEventFired is used.
                using (var dokument = JsonDocument.Parse(nachricht.ToArray()))
                {
                    var wurzel = dokument.RootElement;
                    if (wurzel.TryGetProperty("id", out var id) && id.TryGetInt32(out var nummer))
                    {
                        // A reply whose id is no longer registered is dropped.
                        if (_offen.TryGetValue(nummer, out var wartend)) wartend.TrySetResult(wurzel.Clone());
                    }
                    else if (wurzel.TryGetProperty("method", out var methode) && methode.GetString() == "Page.loadEventFired")
                    {
                        _geladen?.TrySetResult();
                    }
                }
                // Empties the stream for the next message while keeping its capacity.
                nachricht.SetLength(0);
            }
        }
        catch (Exception) when (_schluss.IsCancellationRequested) { }
        catch (Exception e) when (e is WebSocketException or JsonException or ObjectDisposedException) { }
        // Whatever still waits gets an answer: the connection is gone.
        var weg = new InvalidOperationException(Sprache.T("Edge hat die Verbindung beendet."));
        // Reached after a close message, a socket or JSON error, or shutdown; TrySetException
        // leaves sources that are already complete untouched.
        foreach (var wartend in _offen.Values) wartend.TrySetException(weg);
        _geladen?.TrySetException(weg);
    }

    /// <summary>
    /// Die WebSocket-Adresse der Seite: Edge schreibt seinen Port in «DevToolsActivePort» im Profil,
    /// die Liste unter /json/list nennt die Seite.
    /// </summary>
    private static async Task<string> SeitenadresseAsync(Process prozess, string profil, CancellationToken abbruch)
    {
        var datei = Path.Combine(profil, "DevToolsActivePort");
        // Polls every 100 ms until a page target appears, Edge exits, or the token is cancelled by
        // the caller or the start deadline.
        while (true)
        {
            abbruch.ThrowIfCancellationRequested();
            if (prozess.HasExited)
                throw new InvalidOperationException(Sprache.T("Edge hat sich gleich wieder beendet (Code {0}).", prozess.ExitCode));
            string[] zeilen = [];
            // The file may exist while still being written; an IOException or an unreadable first
            // line just means another round.
            try { if (File.Exists(datei)) zeilen = await File.ReadAllLinesAsync(datei, abbruch); }
            catch (IOException) { /* wird gerade geschrieben */ }
            if (zeilen.Length >= 1 && int.TryParse(zeilen[0].Trim(), out var port) && port > 0)
            {
                try
                {
                    // A refused connection or an error status raises HttpRequestException and is
                    // retried; only a target of type page with a non-empty WebSocket address is
                    // accepted.
                    var liste = await Http.GetStringAsync($"http://127.0.0.1:{port}/json/list", abbruch);
                    using var dokument = JsonDocument.Parse(liste);
                    foreach (var ziel in dokument.RootElement.EnumerateArray())
                        if (ziel.TryGetProperty("type", out var art) && art.GetString() == "page"
                            && ziel.TryGetProperty("webSocketDebuggerUrl", out var ws) && ws.GetString() is { Length: > 0 } adresse)
                            return adresse;
                }
                catch (HttpRequestException) { /* der Port nimmt noch nichts an */ }
            }
            await Task.Delay(100, abbruch);
        }
    }

    private static void Beenden(Process prozess)
    {
        // Kills the whole tree, since Edge runs helper processes; an exited or inaccessible
        // process is ignored.
        try { if (!prozess.HasExited) prozess.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        prozess.Dispose();
    }

    /// <summary>Das Profil weg — Edge kann seine Dateien noch kurz halten, dann bleibt es eben liegen.</summary>
    private static void Aufraeumen(string profil)
    {
        // Up to five tries with 200 ms pauses, about one second in all; if the folder is still
        // locked after that, it stays behind.
        for (var versuch = 0; versuch < 5; versuch++)
        {
            try { if (Directory.Exists(profil)) Directory.Delete(profil, true); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }
}
