using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Sendezentrale.Sprachen;
using static Sendezentrale.YouTube.Chatseite;

namespace Sendezentrale.Twitch;

/// <summary>
/// Die EventSub-Verbindung zu Twitch über den Websocket: nach dem Willkommen werden die Abos für
/// die Sitzung angemeldet, danach kommen Mitteilungen, Lebenszeichen und die Aufforderung, neu
/// zu verbinden. Bricht die Verbindung ab, wird nach einer Pause neu verbunden.
/// </summary>
public sealed class EventsubVerbindung : IAsyncDisposable
{
    public const string Standardadresse = "wss://eventsub.wss.twitch.tv/ws";

    /// <summary>Die Pause vor einem neuen Versuch.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);

    /// <summary>So viel Spielraum bekommt das Lebenszeichen über die Frist hinaus, die Twitch nennt.</summary>
    public static readonly TimeSpan Spielraum = TimeSpan.FromSeconds(5);

    private readonly Func<string, CancellationToken, Task> _abonnieren;
    private readonly Uri _adresse;
    private readonly CancellationTokenSource _ende = new();
    private Task? _lauf;

    /// <summary>Ein Ereignis aus dem Kanal; es kommt nicht auf dem Oberflächen-Thread an.</summary>
    public event Action<Twitchereignis>? Ereignis;

    /// <summary>Ein Satz über den Stand der Verbindung, für das Protokoll.</summary>
    public event Action<string>? Zustand;

    /// <param name="abonnieren">Meldet die Abos für eine Sitzungskennung an.</param>
    /// <param name="adresse">Wohin verbunden wird — sonst der EventSub-Websocket von Twitch.</param>
    public EventsubVerbindung(Func<string, CancellationToken, Task> abonnieren, string adresse = Standardadresse)
    {
        _abonnieren = abonnieren;
        _adresse = new Uri(adresse);
    }

    /// <summary>Baut die Verbindung im Hintergrund auf; ein zweiter Aufruf tut nichts.</summary>
    public void Starten()
    {
        if (_lauf is not null || _ende.IsCancellationRequested)
            return;
        _lauf = Task.Run(() => LaufenAsync(_ende.Token));
    }

    public async ValueTask DisposeAsync()
    {
        if (!_ende.IsCancellationRequested)
            _ende.Cancel();
        if (_lauf is { } lauf)
        {
            try { await lauf; }
            catch (Exception) { }
        }
        _ende.Dispose();
    }

    private async Task LaufenAsync(CancellationToken abbruch)
    {
        while (!abbruch.IsCancellationRequested)
        {
            ClientWebSocket? socket = null;
            try
            {
                (socket, var sitzung, var frist) = await VerbindenAsync(_adresse, abbruch);
                await _abonnieren(sitzung, abbruch);
                Zustand?.Invoke(Sprache.T("Twitch-Meldungen verbunden."));
                while (true)
                {
                    using var nachricht = await EmpfangenAsync(socket, frist + Spielraum, abbruch);
                    var kopf = nachricht.RootElement.GetProperty("metadata");
                    var art = Text(kopf, "message_type");
                    if (art == "session_reconnect")
                    {
                        // The new connection is opened before the old one is closed; the
                        // subscriptions move over with the session, so nothing is subscribed again.
                        var neuAdresse = nachricht.RootElement.GetProperty("payload").GetProperty("session").GetProperty("reconnect_url").GetString();
                        var (neu, _, neuFrist) = await VerbindenAsync(new Uri(neuAdresse!), abbruch);
                        await SchliessenAsync(socket);
                        socket.Dispose();
                        socket = neu;
                        frist = neuFrist;
                    }
                    else if (art == "notification")
                    {
                        var zeit = DateTimeOffset.TryParse(Text(kopf, "message_timestamp"), out var z) ? z : DateTimeOffset.Now;
                        var inhalt = nachricht.RootElement.GetProperty("payload");
                        var typ = Text(kopf, "subscription_type") is { Length: > 0 } t ? t : Text(inhalt.GetProperty("subscription"), "type");
                        if (Eventsub.Deuten(typ, inhalt.GetProperty("event"), zeit) is { } ereignis)
                            Ereignis?.Invoke(ereignis);
                    }
                    else if (art == "revocation")
                    {
                        var abo = nachricht.RootElement.GetProperty("payload").GetProperty("subscription");
                        Zustand?.Invoke(Sprache.T("Twitch-Meldungen: Abo «{0}» beendet ({1}).", Text(abo, "type"), Text(abo, "status")));
                    }
                    // Keepalive messages only prove the connection is alive; receiving them resets
                    // the deadline.
                }
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Zustand?.Invoke(Sprache.T("Twitch-Meldungen getrennt — {0}. Neuer Versuch in {1} s.", ex.Message, (int)Pause.TotalSeconds));
            }
            finally
            {
                if (socket is not null)
                {
                    await SchliessenAsync(socket);
                    socket.Dispose();
                }
            }
            try { await Task.Delay(Pause, abbruch); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Verbindet und wartet auf das Willkommen; liefert Sitzungskennung und Frist der Lebenszeichen.</summary>
    private static async Task<(ClientWebSocket Socket, string Sitzung, TimeSpan Frist)> VerbindenAsync(Uri adresse, CancellationToken abbruch)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(adresse, abbruch);
            // Twitch sends the welcome right after the handshake; ten seconds is its own limit.
            using var willkommen = await EmpfangenAsync(socket, TimeSpan.FromSeconds(10) + Spielraum, abbruch);
            if (Text(willkommen.RootElement.GetProperty("metadata"), "message_type") != "session_welcome")
                throw new InvalidOperationException(Sprache.T("Twitch hat die Sitzung nicht begrüsst."));
            var sitzung = willkommen.RootElement.GetProperty("payload").GetProperty("session");
            var frist = sitzung.TryGetProperty("keepalive_timeout_seconds", out var s) && s.ValueKind == JsonValueKind.Number
                ? TimeSpan.FromSeconds(s.GetInt32()) : TimeSpan.FromSeconds(10);
            return (socket, Text(sitzung, "id"), frist);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Eine ganze Nachricht; kommt in der Frist keine, gilt die Verbindung als tot.</summary>
    private static async Task<JsonDocument> EmpfangenAsync(ClientWebSocket socket, TimeSpan frist, CancellationToken abbruch)
    {
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        zeit.CancelAfter(frist);
        using var inhalt = new MemoryStream();
        var puffer = new byte[8192];
        try
        {
            while (true)
            {
                var teil = await socket.ReceiveAsync(puffer, zeit.Token);
                if (teil.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException(Sprache.T("Twitch hat die Verbindung geschlossen ({0} {1})",
                        (int?)socket.CloseStatus, socket.CloseStatusDescription ?? string.Empty));
                inhalt.Write(puffer, 0, teil.Count);
                if (teil.EndOfMessage)
                    break;
            }
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            throw new TimeoutException(Sprache.T("Twitch hat {0} s lang nichts gesendet", (int)frist.TotalSeconds));
        }
        return JsonDocument.Parse(Encoding.UTF8.GetString(inhalt.GetBuffer(), 0, (int)inhalt.Length));
    }

    private static async Task SchliessenAsync(ClientWebSocket socket)
    {
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var kurz = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, kurz.Token);
            }
        }
        catch (Exception)
        {
            // A connection that cannot be closed cleanly is dropped.
        }
    }
}
