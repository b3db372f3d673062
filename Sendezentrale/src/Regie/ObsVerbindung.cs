using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Regie;

/// <summary>
/// Die eine Leitung der Sendezentrale zu OBS (obs-websocket 5.x) — Szenen, Quellen, Filter,
/// Ton, Ausgaben und Aufnahme.
///
/// <para>
/// obs-websocket ist schlichtes JSON über einen Websocket — .NET bringt beides mit, und der
/// Handschlag (Sha-Nachweis mit Salz und Herausforderung) steht genau so in der Form 5.x.
/// Stimmt die Protokollfassung nicht (rpcVersion 1 ist Pflicht), weist OBS den Handschlag mit 4010 ab.
/// </para>
///
/// <para>
/// Ereignisse meldet die Verbindung ohne <see cref="System.Threading.SynchronizationContext"/>
/// direkt aus dem Empfang — Aufrufer auf der Anzeigefläche wechseln selbst in ihren Faden.
/// </para>
/// </summary>
public sealed partial class ObsVerbindung : System.IAsyncDisposable
{
    /// <summary>EventSubscription.All — alle Ereignisse ohne die hochfrequenten.</summary>
    private const int Ereignisse = 511;

    private readonly string _adresse;
    private readonly string _kennwort;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _lauf;
    private Task? _empfang;

    /// <summary>EventSubscription.InputVolumeMeters (1 &lt;&lt; 16) — Eingangspegel alle 50 ms.</summary>
    private const int PegelEreignisse = 1 << 16;

    private bool _pegelAbonniert;

    /// <summary>
    /// Die Verbindung, deren Abbau die App selbst verlangt hat — beim Ende des Empfangs
    /// nicht als Verbindungsverlust melden.
    /// </summary>
    private ClientWebSocket? _freiwilligGetrennt;

    private const string VerbindungGetrennt = "Die Verbindung zu OBS ist getrennt.";

    public const string Deckkraftfilter = "Deckkraft (Sendezentrale)";
    public const string Rauschgate = "noise_gate_filter";
    public const string Rauschunterdrueckung = "noise_suppress_filter_v2";
    public const string RauschVerfahren = "rnnoise";

    private static TaskCompletionSource? _wechsel;
    private static TaskCompletionSource? _changed;
    private static int _eigeneWechsel;
    private TaskCompletionSource? _gehoerteSperre;
    private static int _hoerer;

    /// <summary>Meldung, wenn die Leitung ohne eigenes Zutun wegbricht — der Aufrufer räumt auf und schlägt vor, neu zu verbinden.</summary>
    public event Action<string>? Getrennt;

    /// <summary>
    /// Spitzenpegel je Eingang (Name, 0–1) — nur zwischen <see cref="PegelAbonnierenAsync"/>s EIN und AUS.
    /// </summary>
    public event Action<string, double>? Pegel;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _offen = new();
    private readonly SemaphoreSlim _senden = new(1, 1);

    public static readonly TimeSpan Anfragefrist = TimeSpan.FromSeconds(15);

    public static readonly IReadOnlyList<Mikrofonfilter> Mikrofonfilterliste =
    [
        new Mikrofonfilter(Rauschgate, "Rausch-Gate", new
        {
            close_threshold = -32.0,
            open_threshold = -29.0,
            attack_time = 25,
            hold_time = 200,
            release_time = 150
        }),
        new Mikrofonfilter(Rauschunterdrueckung, "Rauschunterdrückung", new { method = RauschVerfahren })
    ];

    private static readonly object WechselSperre = new();
    internal static TimeSpan FremdeSperreHoechstens = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan Wechselfrist = TimeSpan.FromSeconds(60);

    /// <summary>
    /// obs-websocket-Version nach der Anmeldung (z. B. "5.5.4"); leer vor
    /// <see cref="VerbindenAsync"/> oder nach Fehlversuch.
    /// </summary>
    public string ObsVersion { get; private set; } = "";

    public ObsVerbindung(string adresse, string kennwort)
    {
        _adresse = adresse.Trim().Length == 0 ? "ws://127.0.0.1:4455" : adresse.Trim();
        _kennwort = kennwort;
    }

    /// <summary>Ereignis von OBS (z. B. CurrentProgramSceneChanged) mit seinen Daten.</summary>
    public event Action<string, JsonElement>? Ereignis;

    /// <summary>
    /// Pegelmessung ein- oder ausschalten — stünde <see cref="PegelEreignisse"/> schon bei der
    /// Anmeldung (<see cref="Identify"/>), sendeten auch Verbindungen, die niemand liest, alle
    /// 50 ms einen Rahmen.
    /// </summary>
    public async Task PegelAbonnierenAsync(bool an, CancellationToken abbruch = default)
    {
        // Nothing is sent if the state is unchanged or there is no socket. The flag is set before
        // the send, so a failed send leaves it on the new value.
        if (_pegelAbonniert == an || _socket is not { } socket)
            return;
        _pegelAbonniert = an;
        await SchreibenAsync(socket, JsonSerializer.Serialize(new
        {
            op = 3,
            d = new { eventSubscriptions = Ereignisse | (an ? PegelEreignisse : 0) }
        }), abbruch);
    }

    /// <summary>
    /// Lauteste Eingangsspitze von OBS (inputLevelsMul: je Kanal [Nennwert, Mittelwert,
    /// Spitze], freie Kanäle = []) als 0–1.
    /// </summary>
    internal static double Spitze(JsonElement eingang)
    {
        if (!eingang.TryGetProperty("inputLevelsMul", out var mul) || mul.ValueKind != JsonValueKind.Array)
            return 0;
        var laut = 0d;
        foreach (var kanal in mul.EnumerateArray())
        {
            if (kanal.ValueKind != JsonValueKind.Array)
                continue;
            var teile = kanal.GetArrayLength();
            // Each channel is [magnitude, average, peak]. The peak is used; if it is missing, the
            // average. Example: [[0.2,0.1,0.4],[0.3,0.2,0.6],[]] gives 0.6, and the empty channel
            // is skipped.
            if (teile >= 3 && kanal[2].ValueKind == JsonValueKind.Number)
                laut = System.Math.Max(laut, kanal[2].GetDouble());
            else if (teile >= 2 && kanal[1].ValueKind == JsonValueKind.Number)
                laut = System.Math.Max(laut, kanal[1].GetDouble());
        }
        return laut;
    }

    public bool Verbunden => _socket?.State == WebSocketState.Open;

    /// <summary>Verbinden und anmelden; verlangt OBS kein Kennwort, geht Identify ohne authentication raus.</summary>
    public async Task VerbindenAsync(CancellationToken abbruch = default)
    {
        // Before each new login the old connection is closed quietly. The meter subscription
        // starts off again, because Identify sends only Ereignisse.
        await TrennenAsync();
        _pegelAbonniert = false;
        var socket = new ClientWebSocket();
        // The keep-alive lets the socket notice a dead line by itself, even when OBS sends no
        // events for a long time.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // One 8 s timeout covers both the connect and the Hello/Identified exchange. The linked
        // token keeps a cancel from the caller apart from this timeout.
        zeit.CancelAfter(TimeSpan.FromSeconds(8));

        // Antwortet der Port und spricht dann jemand anderes als obs-websocket, muss
        // der Versuch nach der Frist zurückkommen — abwickeln statt hängen.
        try
        {
            await socket.ConnectAsync(new Uri(_adresse), zeit.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or UriFormatException || ex is OperationCanceledException && !abbruch.IsCancellationRequested)
        {
            socket.Dispose();
            throw new InvalidOperationException(
                Sprache.T("OBS antwortet nicht unter {0}. Läuft OBS, und ist unter Werkzeuge → WebSocket-Servereinstellungen der Server eingeschaltet?", _adresse), ex);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        try
        {
            var hallo = await LesenAsync(socket, zeit.Token);
            if (hallo.GetProperty("op").GetInt32() != 0)
                throw new InvalidOperationException(Sprache.T("OBS hat sich nicht wie erwartet gemeldet."));
            var d = hallo.GetProperty("d");
            // ObsVersion is set before the login. If the login fails, the value from Hello stays
            // as it is.
            ObsVersion = d.TryGetProperty("obsWebSocketVersion", out var v) ? v.GetString() ?? "" : "";

            string? anmeldung = null;
            // Hello contains authentication only when OBS requires a password. Without it,
            // Identify is sent with no proof.
            if (d.TryGetProperty("authentication", out var auth))
            {
                if (_kennwort.Length == 0)
                    throw new InvalidOperationException(Sprache.T("OBS verlangt ein Kennwort — bitte in den Einstellungen unter OBS eintragen."));
                anmeldung = Anmeldeantwort(_kennwort, auth.GetProperty("salt").GetString() ?? "",
                    auth.GetProperty("challenge").GetString() ?? "");
            }

            await SchreibenAsync(socket, Identify(anmeldung), zeit.Token);
            var identified = await LesenAsync(socket, zeit.Token);
            // op 2 is Identified. Any other reply to Identify counts as a refused login.
            if (identified.GetProperty("op").GetInt32() != 2)
                throw new InvalidOperationException(Sprache.T("OBS hat die Anmeldung abgelehnt — stimmt das Kennwort? (Einstellungen → OBS)"));
        }
        // OBS schliesst den Rahmen selbst (z. B. 4009 falsches Kennwort, 4010): dann den
        // GRUND melden — die rohe Ausnahme nennt nicht, was zu tun ist.
        catch (ObsGeschlossen ende)
        {
            socket.Dispose();
            throw new InvalidOperationException(Schliessgrund(ende.Code, ende.Beschreibung), ende);
        }
        catch (OperationCanceledException ende) when (!abbruch.IsCancellationRequested)
        {
            socket.Dispose();
            throw new TimeoutException(
                Sprache.T("OBS meldet sich unter {0} nicht binnen 8 s an (Hello/Identified fehlt).", _adresse), ende);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException)
        {
            socket.Dispose();
            throw new InvalidOperationException(Sprache.T("Die Verbindung zu OBS ist bei der Anmeldung abgebrochen: {0}", ex.Message), ex);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // The socket is kept and the receive loop started only after a successful login. Reading
        // Hello and Identified before that happens here and not in the receive loop.
        var lauf = new CancellationTokenSource();
        _socket = socket;
        _lauf = lauf;
        // Task.Run starts the receive loop on the thread pool. Events therefore arrive on
        // thread-pool threads and not in the caller's context.
        _empfang = Task.Run(() => EmpfangenAsync(socket, lauf));
    }

    /// <summary>Verständlicher Text zum Schliesscode von OBS.</summary>
    internal static string Schliessgrund(int? code, string beschreibung) => code switch
    {
        null => Sprache.T("OBS hat die Verbindung geschlossen."),
        4009 => Sprache.T("OBS hat die Anmeldung abgelehnt — stimmt das Kennwort? (Einstellungen → OBS)"),
        4010 => Sprache.T("OBS spricht eine andere Protokollfassung (obs-websocket lehnt rpcVersion 1 ab) — OBS bzw. obs-websocket auf Stand bringen."),
        _ when (beschreibung ?? "").Trim().Length > 0 => Sprache.T("OBS hat die Verbindung geschlossen (Code {0}: {1}).", code, beschreibung.Trim()),
        _ => Sprache.T("OBS hat die Verbindung geschlossen (Code {0}).", code)
    };

    /// <summary>
    /// Trennt still (ohne <see cref="Getrennt"/>) und räumt die offenen Anfragen.
    /// </summary>
    public async Task TrennenAsync()
    {
        // The fields are cleared first, so Verbunden reports false at once and the receive loop
        // does not report this end as a lost connection.
        var socket = _socket;
        _socket = null;
        var lauf = Interlocked.Exchange(ref _lauf, null);
        var empfang = Interlocked.Exchange(ref _empfang, null);
        if (socket is not null)
        {
            // Marks this socket as closed by the app before closing, so the receive loop that ends
            // next stays silent.
            _freiwilligGetrennt = socket;
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    // Antwortet OBS nicht auf den Schliessrahmen, hinge der Abbau sonst — darum
                    // eine Frist von 2 s.
                    using (var kurz = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    {
                        // The send lock also guards the close frame. A ClientWebSocket allows only
                        // one send at a time, so a request being sent must finish first.
                        await _senden.WaitAsync(kurz.Token);
                        try
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Ende", kurz.Token);
                        }
                        finally
                        {
                            _senden.Release();
                        }
                    }
                }
                if (empfang is not null)
                    await Task.WhenAny(empfang, Task.Delay(TimeSpan.FromSeconds(2)));
            }
            catch (Exception) { }
        }
        try
        {
            lauf?.Cancel();
        }
        catch (ObjectDisposedException) { }
        if (socket is not null)
        {
            try { socket.Abort(); } catch { }
            socket.Dispose();
        }
        OffeneAbbrechen();
        // This connection releases its part of a switch lock it has seen. Otherwise a switch
        // started outside the app would stay locked until the 90 s timer runs out.
        SperreDerVerbindungFreigeben();
    }

    private void OffeneAbbrechen()
    {
        // TryRemove makes sure each waiter is failed only once, even when the receive loop does
        // the same at the same time.
        foreach (var schluessel in _offen.Keys)
            if (_offen.TryRemove(schluessel, out var warten))
                warten.TrySetException(new InvalidOperationException(Sprache.T(VerbindungGetrennt)));
    }

    public async ValueTask DisposeAsync() => await TrennenAsync();

    /// <summary>
    /// Wartet, bis OBS auf Anfragen antwortet — je Anfrage bis <see cref="Anfragefrist"/>,
    /// in der Summe bis <paramref name="hoechstens"/>. Antwortet OBS innerhalb der Frist
    /// nicht, ist es nicht bereit.
    /// </summary>
    public async Task<bool> BereitAsync(
        TimeSpan hoechstens, CancellationToken abbruch = default)
    {
        // The total deadline ends every try; rest is the time left.
        var ende = DateTime.UtcNow + hoechstens;
        while (true)
        {
            var rest = ende - DateTime.UtcNow;
            if (rest < TimeSpan.Zero)
                rest = TimeSpan.Zero;
            // Während eines Sammlungswechsels meldet OBS NotReady (207) — dann kurz warten und
            // erneut fragen, bis die Frist um ist.
            var nichtBereit = false;
            try
            {
                // Each try gets at most Anfragefrist, at least 1 s, and otherwise the time left.
                // Example: 4 s left gives 4 s; 0.3 s left gives 1 s.
                var versuch = rest < Anfragefrist
                    ? (rest < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : rest)
                    : Anfragefrist;
                await AnfragenAsync("GetSceneList", null, abbruch, false, versuch, rest);
                return true;
            }
            catch (ObsFehler fehler) when (fehler.Code == 207)
            {
                nichtBereit = true;
            }
            catch (TimeoutException)
            {
                // A timeout with time still left goes straight on to the next try, without the 500
                // ms pause.
                if (DateTime.UtcNow >= ende)
                    return false;
            }
            if (nichtBereit)
            {
                if (DateTime.UtcNow >= ende)
                    return false;
                var warten = ende - DateTime.UtcNow;
                // The pause is at most 500 ms and never goes past the deadline.
                await Task.Delay(warten < TimeSpan.FromMilliseconds(500)
                    ? warten
                    : TimeSpan.FromMilliseconds(500), abbruch);
            }
        }
    }

    /// <summary>Anfrage an OBS; wartet auf die gleich gekennzeichnete Antwort.</summary>
    public Task<JsonElement> AnfragenAsync(string typ, object? daten = null, CancellationToken abbruch = default) =>
        AnfragenAsync(typ, daten, abbruch, false, null, null);

    /// <summary>Wie <see cref="AnfragenAsync(string, object?, CancellationToken)"/>, mit eigener Frist.</summary>
    public Task<JsonElement> AnfragenAsync(string typ, object? daten, TimeSpan frist, CancellationToken abbruch = default) =>
        AnfragenAsync(typ, daten, abbruch, false, frist, null);

    public async Task<JsonElement> EingangseinstellungenAsync(string name, CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetInputSettings", new { inputName = name }, abbruch);
        return antwort.GetProperty("inputSettings").Clone();
    }

    public async Task<string> EingangsartAsync(string name, CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetInputSettings", new { inputName = name }, abbruch);
        return antwort.TryGetProperty("inputKind", out var art) ? art.GetString() ?? "" : "";
    }

    // ---- Quellen einer Szene ------------------------------------------

    /// <summary>
    /// Eingang anlegen; gibt es ihn schon (601), werden die Einstellungen übernommen und er
    /// wird in die Szene gelegt, falls er dort fehlt.
    /// </summary>
    public async Task EingangAnlegenAsync(string szene, string name, string art, object? einstellungen,
        CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("CreateInput", new
            {
                sceneName = szene,
                inputName = name,
                inputKind = art,
                inputSettings = einstellungen ?? new { },
                sceneItemEnabled = true
            }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 601)
        {
            // Only when settings are given are they written into the existing input; otherwise it
            // stays as it is.
            if (einstellungen != null)
                await AnfragenAsync("SetInputSettings", new { inputName = name, inputSettings = einstellungen }, abbruch);
            // Nur anreichen, wenn die Quelle NICHT schon in der Szene liegt — sonst legt OBS
            // eine zweite Fassung mit derselben Benennung an.
            if (!await QuelleLiegtInAsync(szene, name, abbruch))
                await AnfragenAsync("CreateSceneItem",
                    new { sceneName = szene, sourceName = name, sceneItemEnabled = true }, abbruch);
        }
    }

    /// <summary>
    /// Lage (sceneItemTransform) einer Quelle in der Szene lesen — <see langword="null"/>,
    /// wenn die Quelle fehlt oder OBS ablehnt.
    /// </summary>
    public async Task<JsonElement?> QuellenlageAsync(string szene, string quelle, CancellationToken abbruch = default)
    {
        // Names are compared ignoring case. The first match in the list wins, and the list starts
        // with the top source.
        var treffer = (await QuellenAsync(szene, abbruch))
            .FirstOrDefault(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase));
        if (treffer is null)
            return null;
        try
        {
            var antwort = await AnfragenAsync("GetSceneItemTransform",
                new { sceneName = szene, sceneItemId = treffer.Kennung }, abbruch);
            return antwort.TryGetProperty("sceneItemTransform", out var lage) ? lage.Clone() : null;
        }
        catch (ObsFehler)
        {
            return null; // Quelle unbekannt — keine Lage
        }
    }

    /// <summary>Eine zuvor gelesene Lage wieder auf die Quelle legen.</summary>
    public async Task QuelleLegenAsync(string szene, string quelle, JsonElement lage, CancellationToken abbruch = default)
    {
        var treffer = (await QuellenAsync(szene, abbruch))
            .FirstOrDefault(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase));
        if (treffer is null)
            return;
        await AnfragenAsync("SetSceneItemTransform", new
        {
            sceneName = szene,
            sceneItemId = treffer.Kennung,
            sceneItemTransform = new
            {
                positionX = Kommazahl(lage, "positionX", 0),
                positionY = Kommazahl(lage, "positionY", 0),
                scaleX = Kommazahl(lage, "scaleX", 1),
                scaleY = Kommazahl(lage, "scaleY", 1),
                rotation = Kommazahl(lage, "rotation", 0),
                alignment = (int)Kommazahl(lage, "alignment", 5),
                boundsType = lage.TryGetProperty("boundsType", out var art) ? art.GetString() ?? "OBS_BOUNDS_NONE" : "OBS_BOUNDS_NONE",
                boundsAlignment = (int)Kommazahl(lage, "boundsAlignment", 0),
                boundsWidth = Math.Max(1, Kommazahl(lage, "boundsWidth", 1)),
                boundsHeight = Math.Max(1, Kommazahl(lage, "boundsHeight", 1)),
                cropLeft = (int)Kommazahl(lage, "cropLeft", 0),
                cropTop = (int)Kommazahl(lage, "cropTop", 0),
                cropRight = (int)Kommazahl(lage, "cropRight", 0),
                cropBottom = (int)Kommazahl(lage, "cropBottom", 0)
            }
        }, abbruch);
    }

    /// <summary>
    /// Quelle skalieren und platzieren: in ein Feld eingepasst, an einen Platz gelegt oder
    /// rechts oben an den Rand — mit Drehung, Spiegelung und Beschnitt.
    /// </summary>
    public async Task QuelleSkalierenAsync(string szene, string quelle, double faktor, Lage? platz = null,
        CancellationToken abbruch = default, int drehung = 0, (int, int, int, int)? schnitt = default,
        bool spiegeln = false, bool spiegelnSenkrecht = false, (double, double, double, double)? feld = default,
        bool fuellen = true, (double, double)? verteilung = default, double zoom = 1)
    {
        var treffer = (await QuellenAsync(szene, abbruch))
            .FirstOrDefault(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase));
        if (treffer is null)
            return;
        // If GetVideoSettings fails, LeinwandAsync gives 1920×1080, so the layout below always has
        // a canvas size.
        var (breite, hoehe) = await LeinwandAsync(abbruch);
        double eigenBreite = 0, eigenHoehe = 0;
        var lage = await QuellenlageAsync(szene, quelle, abbruch);
        if (lage is { } gelesen)
        {
            if (gelesen.TryGetProperty("sourceWidth", out var breitenElement)
                && breitenElement.ValueKind == JsonValueKind.Number)
                eigenBreite = breitenElement.GetDouble();
            if (gelesen.TryGetProperty("sourceHeight", out var hoehenElement)
                && hoehenElement.ValueKind == JsonValueKind.Number)
                eigenHoehe = hoehenElement.GetDouble();
        }
        // Frisch angelegte Quellen melden ihre Eigenmaße erst nach einem Augenblick —
        // bis zu drei Sekunden nachfragen.
        for (var versuch = 0; versuch < 6 && (eigenBreite <= 0 || eigenHoehe <= 0); versuch++)
        {
            await Task.Delay(500, abbruch);
            lage = await QuellenlageAsync(szene, quelle, abbruch);
            if (lage is not { } neu)
                break;
            if (neu.TryGetProperty("sourceWidth", out var breitenElement)
                && breitenElement.ValueKind == JsonValueKind.Number)
                eigenBreite = breitenElement.GetDouble();
            if (neu.TryGetProperty("sourceHeight", out var hoehenElement)
                && hoehenElement.ValueKind == JsonValueKind.Number)
                eigenHoehe = hoehenElement.GetDouble();
        }
        // Last fallback: the resolution from the input settings, used only if both values are
        // positive.
        if (eigenBreite <= 0 || eigenHoehe <= 0)
        {
            var (aufloesungBreite, aufloesungHoehe) = await QuellenaufloesungAsync(quelle, abbruch);
            if (aufloesungBreite > 0 && aufloesungHoehe > 0)
            {
                eigenBreite = aufloesungBreite;
                eigenHoehe = aufloesungHoehe;
            }
        }
        double skala;
        // A factor of 0, a negative one or NaN means "pick the frame size". If no frame factor can
        // be found, the scale is 1.
        if (!(faktor > 0))
        {
            var rahmenFaktor = Kameraplatz.FaktorFuerRahmen(breite, eigenBreite);
            // The scale is always between 0.05 and 4, both when derived and when given.
            skala = rahmenFaktor > 0 ? Math.Clamp(rahmenFaktor, 0.05, 4) : 1;
        }
        else
        {
            skala = Math.Clamp(faktor, 0.05, 4);
        }
        var (links, rechts, oben, unten) = schnitt ?? (0, 0, 0, 0);
        if (feld is { } ziel && eigenBreite > 0 && eigenHoehe > 0)
        {
            var (umrissBreite, umrissHoehe) = Kameraplatz.Umriss(
                Math.Max(1, eigenBreite - links - rechts), Math.Max(1, eigenHoehe - oben - unten), drehung);
            // The cropped size turned by the rotation is fitted into the field. Any overhang is
            // cut off in the original orientation of the source.
            var (einpassSkala, ueberBreite, ueberHoehe) = Einpassart.Einpassung(umrissBreite, umrissHoehe, ziel.Item3, ziel.Item4, fuellen, zoom);
            skala = einpassSkala;
            if (ueberBreite > 0 || ueberHoehe > 0)
            {
                // Der Überstand wird abgeschnitten — bei 90°/270° liegen Breite und Höhe vertauscht.
                var quer = Kameraplatz.Drehung(drehung) is 90 or 270;
                var (waagerecht, senkrecht) = quer ? (ueberHoehe, ueberBreite) : (ueberBreite, ueberHoehe);
                var (anteilX, anteilY) = verteilung ?? (0.5, 0.5);
                // Floor on one side and Ceiling on the other make the pixels cut add up to at
                // least the overhang. Example: 15 px at 0.5 gives 7 left, 8 right.
                links += (int)Math.Floor(waagerecht * anteilX);
                rechts += (int)Math.Ceiling(waagerecht * (1 - anteilX));
                oben += (int)Math.Floor(senkrecht * anteilY);
                unten += (int)Math.Ceiling(senkrecht * (1 - anteilY));
            }
        }
        // A crop larger than the source gives 0 and not a negative image size.
        var bildBreite = Math.Max(0, eigenBreite - links - rechts) * skala;
        var bildHoehe = Math.Max(0, eigenHoehe - oben - unten) * skala;
        var (aussenBreite, aussenHoehe) = Kameraplatz.Umriss(bildBreite, bildHoehe, drehung);
        double x, y;
        if (feld is { } rahmen && eigenBreite > 0 && eigenHoehe > 0)
        {
            // Inside a field the image is centred. Example: field 0,0,1920,1080 and outer size
            // 1600×1080 give x = 160, y = 0.
            x = rahmen.Item1 + (rahmen.Item3 - aussenBreite) / 2;
            y = rahmen.Item2 + (rahmen.Item4 - aussenHoehe) / 2;
        }
        else if (platz != null && eigenBreite > 0 && eigenHoehe > 0)
        {
            (x, y) = Kameraplatz.Auf(platz, breite, hoehe, aussenBreite, aussenHoehe);
        }
        else
        {
            // Without a field or a position, the image goes to the top right with a 1 % margin, 2
            // % from the top. Without a known size it goes to the margin at the top left.
            var rand = Math.Round(breite * 0.01);
            x = eigenBreite > 0 ? breite - rand - aussenBreite : rand;
            y = eigenHoehe > 0 ? rand * 2 : rand;
        }
        // Position and mirroring work on the position of the top-left corner, and that point moves
        // when the image turns or flips. Negative values were cut to 0 before.
        var (positionX, positionY) = Kameraplatz.MitDrehung(Math.Max(0, x), Math.Max(0, y), bildBreite, bildHoehe, drehung);
        (positionX, positionY) = Kameraplatz.MitSpiegelung(positionX, positionY, bildBreite, bildHoehe, drehung, spiegeln, spiegelnSenkrecht);
        await AnfragenAsync("SetSceneItemTransform", new
        {
            sceneName = szene,
            sceneItemId = treffer.Kennung,
            sceneItemTransform = new
            {
                positionX,
                positionY,
                alignment = 5,
                scaleX = spiegeln ? -skala : skala,
                scaleY = spiegelnSenkrecht ? -skala : skala,
                rotation = Kameraplatz.Drehung(drehung),
                cropLeft = links,
                cropRight = rechts,
                cropTop = oben,
                cropBottom = unten,
                boundsType = "OBS_BOUNDS_NONE"
            }
        }, abbruch);
    }

    // ---- Filter -------------------------------------------------------

    public async Task<IReadOnlyList<Quellfilter>> FilterAsync(string quelle, CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetSourceFilterList", new { sourceName = quelle }, abbruch);
            if (!antwort.TryGetProperty("filters", out var filter))
                return Array.Empty<Quellfilter>();
            return filter.EnumerateArray()
                .Select(f => new Quellfilter(
                    f.TryGetProperty("filterName", out var name) ? name.GetString() ?? "" : "",
                    f.TryGetProperty("filterKind", out var art) ? art.GetString() ?? "" : "",
                    f.TryGetProperty("filterSettings", out var einstellungen) ? einstellungen.Clone() : default,
                    !f.TryGetProperty("filterEnabled", out var an) || an.ValueKind != JsonValueKind.False))
                .Where(f => f.Name.Length > 0 && f.Art.Length > 0)
                .ToList();
        }
        catch (ObsFehler)
        {
            return Array.Empty<Quellfilter>();
        }
    }

    /// <summary>Deckkraft über einen eigenen Farbfilter; volle Deckkraft entfernt den Filter.</summary>
    public async Task DeckkraftSetzenAsync(string quelle, double deckkraft, CancellationToken abbruch = default)
    {
        var vorhanden = (await FilterAsync(quelle, abbruch)).Any(f => f.Name == Deckkraftfilter);
        // From 0.995 up the opacity counts as full. The filter is then removed instead of being
        // set to 1.
        if (deckkraft >= 0.995)
        {
            if (vorhanden)
                await AnfragenAsync("RemoveSourceFilter", new { sourceName = quelle, filterName = Deckkraftfilter }, abbruch);
            return;
        }
        // The opacity is kept between 0.05 and 1 and rounded to two places. Example: 0.333 gives
        // 0.33, and 0 gives 0.05.
        var einstellungen = new { opacity = Math.Round(Math.Clamp(deckkraft, 0.05, 1), 2) };
        if (vorhanden)
            await AnfragenAsync("SetSourceFilterSettings",
                new { sourceName = quelle, filterName = Deckkraftfilter, filterSettings = einstellungen, overlay = true }, abbruch);
        else
            await AnfragenAsync("CreateSourceFilter",
                new { sourceName = quelle, filterName = Deckkraftfilter, filterKind = "color_filter_v2", filterSettings = einstellungen }, abbruch);
    }

    /// <summary>Filter anlegen; <see langword="false"/>, wenn es ihn schon gibt.</summary>
    public async Task<bool> FilterAnlegenAsync(string quelle, string name, string art, object? einstellungen,
        CancellationToken abbruch = default, bool an = true)
    {
        try
        {
            await AnfragenAsync("CreateSourceFilter", new
            {
                sourceName = quelle,
                filterName = name,
                filterKind = art,
                filterSettings = einstellungen ?? new { }
            }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 601)
        {
            return false;
        }
        // Switched off only after creating it. A filter that already exists (601) is left in the
        // state it is in.
        if (!an)
            await AnfragenAsync("SetSourceFilterEnabled", new { sourceName = quelle, filterName = name, filterEnabled = false }, abbruch);
        return true;
    }

    public Task<bool> FilterAnlegenAsync(string quelle, Quellfilter filter, CancellationToken abbruch = default) =>
        FilterAnlegenAsync(quelle, filter.Name, filter.Art,
            filter.Einstellungen.ValueKind == JsonValueKind.Undefined ? null : filter.Einstellungen, abbruch, filter.An);

    /// <summary>Filterart ohne Fassungsendung („noise_suppress_filter_v2" → „noise_suppress_filter").</summary>
    internal static string ArtOhneFassung(string? art)
    {
        var text = (art ?? "").Trim();
        // Only a trailing _v plus digits is removed. Example: "color_filter_v2" gives
        // "color_filter", and "v2_x" stays as it is.
        var treffer = Regex.Match(text, @"^(.*)_v\d+$", RegexOptions.IgnoreCase);
        return treffer.Success ? treffer.Groups[1].Value : text;
    }

    internal static bool GleicheFilterart(string eine, string andere) =>
        string.Equals(ArtOhneFassung(eine), ArtOhneFassung(andere), StringComparison.OrdinalIgnoreCase);

    // ---- Geräte -------------------------------------------------------

    public Task<IReadOnlyList<Tongeraet>> TongeraeteAsync(string quelle, CancellationToken abbruch = default) =>
        GeraeteAsync(quelle, "device_id", abbruch);

    public async Task<IReadOnlyList<Tongeraet>> GeraeteAsync(string quelle, string eigenschaft, CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetInputPropertiesListPropertyItems",
                new { inputName = quelle, propertyName = eigenschaft }, abbruch);
            if (!antwort.TryGetProperty("propertyItems", out var eintraege))
                return Array.Empty<Tongeraet>();
            return eintraege.EnumerateArray()
                .Select(e => new Tongeraet(
                    e.TryGetProperty("itemName", out var name) ? name.GetString() ?? "" : "",
                    e.TryGetProperty("itemValue", out var wert) ? wert.GetString() ?? "" : ""))
                .Where(g => g.Kennung.Length > 0)
                .ToList();
        }
        catch (ObsFehler)
        {
            return Array.Empty<Tongeraet>();
        }
    }

    public async Task<Geraetebefund> TongeraetSicherstellenAsync(string quelle, string? gemerkterName = null,
        CancellationToken abbruch = default, string? gewaehlt = null)
    {
        // An empty finding (no reason) means there was nothing to do, for example when the source
        // has no devices.
        var leer = new Geraetebefund("", "", true, "");
        var geraete = await TongeraeteAsync(quelle, abbruch);
        if (geraete.Count == 0)
            return leer;
        var jetzt = "";
        try
        {
            var einstellungen = await EingangseinstellungenAsync(quelle, abbruch);
            if (einstellungen.TryGetProperty("device_id", out var kennung))
                jetzt = kennung.GetString() ?? "";
        }
        catch (ObsFehler)
        {
            return leer;
        }
        var befund = Geraetewahl.Waehlen(geraete, jetzt, quelle, gemerkterName, gewaehlt);
        // Without a reason the choice kept the current device, so nothing is written.
        if (befund.Grund.Length == 0)
            return befund;
        try
        {
            await AnfragenAsync("SetInputSettings",
                new { inputName = quelle, inputSettings = new { device_id = befund.Kennung } }, abbruch);
        }
        catch (ObsFehler fehler)
        {
            return befund with { Grund = befund.Grund + Sprache.T(" (Setzen misslang: {0})", fehler.Message) };
        }
        return befund;
    }

    public async Task<Geraetebefund> KamerageraetWaehlenAsync(string quelle, string? gemerkterName = null,
        CancellationToken abbruch = default, string? gewaehlt = null)
    {
        var geraete = await GeraeteAsync(quelle, "video_device_id", abbruch);
        var jetzt = "";
        try
        {
            var einstellungen = await EingangseinstellungenAsync(quelle, abbruch);
            if (einstellungen.TryGetProperty("video_device_id", out var kennung))
                jetzt = kennung.GetString() ?? "";
        }
        catch (ObsFehler) { }
        // Kameras, die schon andere Aufnahmequellen belegen, nicht noch einmal wählen.
        var andere = new List<string>();
        // Devices in use by other inputs are gathered only if the current device is missing or not
        // among the ones offered; a valid choice stays without this cost.
        if (jetzt.Length == 0 || geraete.All(g => !g.Kennung.Equals(jetzt, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                foreach (var (name, art) in await EingaengeAsync(abbruch))
                {
                    if (!art.Equals("dshow_input", StringComparison.OrdinalIgnoreCase)
                        || name.Equals(quelle, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var einstellungen = await EingangseinstellungenAsync(name, abbruch);
                    var kennung = einstellungen.TryGetProperty("video_device_id", out var wert) ? wert.GetString() ?? "" : "";
                    var belegt = geraete.FirstOrDefault(g => g.Kennung.Equals(kennung, StringComparison.OrdinalIgnoreCase));
                    if (belegt is not null)
                        andere.Add(belegt.Name);
                }
            }
            catch (ObsFehler) { }
        }
        var befund = Geraetewahl.KameraWaehlen(geraete, jetzt, quelle, gemerkterName, gewaehlt, andere);
        // Nothing is written if there is no reason or no device ID.
        if (befund.Grund.Length == 0 || befund.Kennung.Length == 0)
            return befund;
        await AnfragenAsync("SetInputSettings",
            new { inputName = quelle, inputSettings = new { video_device_id = befund.Kennung } }, abbruch);
        return befund;
    }

    /// <summary>
    /// Eigene Kameraauflösung setzen, falls noch keine gesetzt ist (oder <paramref name="erzwingen"/>);
    /// gibt die gesetzte Auflösung zurück, "" wenn nichts zu tun war, "?" wenn die Kamera keine nennt.
    /// </summary>
    public async Task<string> KameraaufloesungSicherstellenAsync(string quelle, Bildformat? wunsch,
        CancellationToken abbruch = default, bool erzwingen = false)
    {
        if (!erzwingen)
        {
            try
            {
                var einstellungen = await EingangseinstellungenAsync(quelle, abbruch);
                // res_type 1 with a non-empty resolution counts as already set by hand, and that
                // choice is kept.
                if (einstellungen.TryGetProperty("res_type", out var art) && art.ValueKind == JsonValueKind.Number
                    && art.GetInt32() == 1
                    && einstellungen.TryGetProperty("resolution", out var aufloesung)
                    && (aufloesung.GetString() ?? "").Length > 0)
                    return "";
            }
            catch (ObsFehler)
            {
                return "";
            }
        }
        var formate = (await GeraeteAsync(quelle, "resolution", abbruch))
            .Select(g => Bildformat.Lesen(g.Kennung))
            .Where(f => f.HasValue && f.GetValueOrDefault().Taugt)
            .Select(f => f!.Value)
            .Distinct()
            .ToList();
        if (formate.Count == 0)
            return "?";
        var wahl = Geraetewahl.Kameraaufloesung(formate, wunsch);
        await AnfragenAsync("SetInputSettings", new
        {
            inputName = quelle,
            inputSettings = new { res_type = 1, resolution = $"{wahl.Breite}x{wahl.Hoehe}" }
        }, abbruch);
        return $"{wahl.Breite}×{wahl.Hoehe}";
    }

    /// <summary>Rausch-Gate und Rauschunterdrückung anlegen, wo sie fehlen; gibt die neu angelegten zurück.</summary>
    public async Task<IReadOnlyList<string>> MikrofonfilterSicherstellenAsync(string mikrofon, CancellationToken abbruch = default)
    {
        var vorhanden = await FilterAsync(mikrofon, abbruch);
        var neu = new List<string>();
        foreach (var f in Mikrofonfilterliste)
        {
            // The check uses the kind without its version suffix, so an existing older version of
            // a filter also counts as present.
            if (vorhanden.Any(v => GleicheFilterart(v.Art, f.Art)))
                continue;
            if (await FilterAnlegenAsync(mikrofon, f.Name, f.Art, f.Einstellungen, abbruch, true))
                neu.Add(f.Name);
        }
        return neu;
    }

    /// <summary>Programmton eines Fensters (Anwendungsaufnahme) als Quelle anlegen oder setzen.</summary>
    public async Task ProgrammtonQuelleSetzenAsync(string szene, string quelle, string fenster, CancellationToken abbruch = default)
    {
        object einstellungen = fenster.Trim().Length > 0
            ? new { window = fenster.Trim(), priority = 2 }
            : new { priority = 2 };
        await EingangAnlegenAsync(szene, quelle, "wasapi_process_output_capture", einstellungen, abbruch);
    }

    /// <summary>Auflösung aus den Eingangseinstellungen; (0, 0), wenn keine zu lesen ist.</summary>
    public async Task<(double, double)> QuellenaufloesungAsync(string quelle, CancellationToken abbruch = default)
    {
        try
        {
            var einstellungen = await EingangseinstellungenAsync(quelle, abbruch);
            foreach (var schluessel in new[] { "resolution", "last_resolution" })
            {
                if (einstellungen.TryGetProperty(schluessel, out var wert) && wert.ValueKind == JsonValueKind.String
                    && Quellenaufloesung(wert.GetString()) is { } aufloesung)
                    return aufloesung;
            }
            if (einstellungen.TryGetProperty("width", out var breite) && breite.ValueKind == JsonValueKind.Number
                && einstellungen.TryGetProperty("height", out var hoehe) && hoehe.ValueKind == JsonValueKind.Number)
                return (breite.GetDouble(), hoehe.GetDouble());
        }
        catch (ObsFehler) { }
        return (0, 0);
    }

    public Task QuelleEntsperrenAsync(string szene, string quelle, CancellationToken abbruch = default) =>
        QuelleSperrenAsync(szene, quelle, false, abbruch);

    public async Task QuelleSperrenAsync(string szene, string quelle, bool gesperrt, CancellationToken abbruch = default)
    {
        var treffer = (await QuellenAsync(szene, abbruch))
            .FirstOrDefault(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase));
        if (treffer is null)
            return;
        try
        {
            await AnfragenAsync("SetSceneItemLocked",
                new { sceneName = szene, sceneItemId = treffer.Kennung, sceneItemLocked = gesperrt }, abbruch);
        }
        catch (ObsFehler) { }
    }

    // ---- Szenensammlungen und Profile --------------------------------

    public async Task<(string, List<string>)> SzenensammlungenAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetSceneCollectionList", null, abbruch);
        var aktuell = antwort.TryGetProperty("currentSceneCollectionName", out var name) ? name.GetString() ?? "" : "";
        var sammlungen = antwort.TryGetProperty("sceneCollections", out var liste)
            ? liste.EnumerateArray().Select(e => e.GetString() ?? "").Where(n => n.Length > 0).ToList()
            : new List<string>();
        return (aktuell, sammlungen);
    }

    public async Task SammlungWechselnAsync(string name, CancellationToken abbruch = default)
    {
        var (aktuell, vorhanden) = await SzenensammlungenAsync(abbruch);
        var ziel = SchreibweiseInObs(name, vorhanden);
        // If the name as OBS writes it is already the current collection, there is no switch. This
        // avoids locking and waiting for nothing.
        if (string.Equals(aktuell.Trim(), ziel, StringComparison.OrdinalIgnoreCase))
            return;
        await WechselnUndAbwartenAsync("SetCurrentSceneCollection", ziel, abbruch);
    }

    /// <summary>Der Name so geschrieben, wie OBS ihn führt — erst genau, dann ohne Groß-/Kleinschreibung.</summary>
    public static string SchreibweiseInObs(string? name, IEnumerable<string> vorhanden)
    {
        var gesucht = (name ?? "").Trim();
        var namen = vorhanden.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToList();
        // An exact match first, then one ignoring case. If neither is found, the trimmed input is
        // used as it is.
        return namen.FirstOrDefault(s => string.Equals(s, gesucht, StringComparison.Ordinal))
            ?? namen.FirstOrDefault(s => string.Equals(s, gesucht, StringComparison.OrdinalIgnoreCase))
            ?? gesucht;
    }

    public static bool SammlungWechseltGerade
    {
        get
        {
            lock (WechselSperre)
                return _wechsel != null;
        }
    }

    /// <summary>
    /// OBS meldet einen beginnenden Wechsel. Stößt ihn niemand aus der App an, gibt sich die
    /// Sperre nach <see cref="FremdeSperreHoechstens"/> selbst frei.
    /// </summary>
    internal static TaskCompletionSource WechselBeginnt()
    {
        TaskCompletionSource wechsel;
        bool neu, fremd;
        lock (WechselSperre)
        {
            // The timer is started only for a new lock. A second "Changing" during the same switch
            // reuses the existing TaskCompletionSource and starts no second timer.
            neu = _wechsel == null;
            // RunContinuationsAsynchronously keeps waiting tasks from running inside TrySetResult.
            // That call happens on the receive thread, which would otherwise be blocked by them.
            _wechsel ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _changed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wechsel = _wechsel;
            // The switch counts as foreign only if the app has no switch of its own running. Only
            // foreign switches get the 90 s safety release, because OBS might never send
            // "Changed".
            fremd = _eigeneWechsel == 0;
        }
        if (neu && fremd)
            Task.Delay(FremdeSperreHoechstens).ContinueWith(_ => FremdeSperreFreigeben(wechsel), TaskScheduler.Default);
        return wechsel;
    }

    internal static void FremdeSperreFreigeben(TaskCompletionSource? gehoert)
    {
        if (gehoert is null)
            return;
        lock (WechselSperre)
        {
            // The lock is released only if it is still the same one and no switch started by the
            // app is running. Otherwise this call does nothing.
            if (_eigeneWechsel > 0 || _wechsel != gehoert)
                return;
        }
        WechselFertig();
    }

    private void SperreDerVerbindungFreigeben()
    {
        // Exchange makes each connection give up its part of the lock only once, even when both
        // TrennenAsync and the end of the receive loop call this.
        var gehoert = Interlocked.Exchange(ref _gehoerteSperre, null);
        if (gehoert is null)
            return;
        lock (WechselSperre)
        {
            if (_wechsel != gehoert)
                return;
            // _hoerer counts the connections that have seen the current "Changing". The lock is
            // released only when the last of them goes away. WechselFertig resets the counter to
            // 0.
            if (--_hoerer > 0)
                return;
        }
        FremdeSperreFreigeben(gehoert);
    }

    private void SperreGehoert(TaskCompletionSource wechsel)
    {
        lock (WechselSperre)
        {
            // The same connection hearing the same switch twice (collection and profile
            // "Changing") is counted only once.
            if (_gehoerteSperre == wechsel)
                return;
            _gehoerteSperre = wechsel;
            _hoerer++;
        }
    }

    internal static void WechselFertig()
    {
        TaskCompletionSource? wechsel, changed;
        lock (WechselSperre)
        {
            // Fields are read and cleared under the lock, but TrySetResult runs outside it.
            // Continuations then never run while WechselSperre is held.
            wechsel = _wechsel;
            changed = _changed;
            _wechsel = null;
            _changed = null;
            _hoerer = 0;
        }
        // _changed is completed before _wechsel, so a WechselnUndAbwartenAsync waiting on
        // "Changed" is released before or together with general waiters.
        changed?.TrySetResult();
        wechsel?.TrySetResult();
    }

    internal static void WechselGemeldet()
    {
        bool eigene;
        lock (WechselSperre)
        {
            // Wakes a WechselnUndAbwartenAsync waiting for "Changed". A switch started outside the
            // app is then released after 1.5 s, because OBS does not answer reliably right away.
            _changed?.TrySetResult();
            eigene = _eigeneWechsel > 0;
        }
        if (!eigene)
        {
            Task.Delay(TimeSpan.FromMilliseconds(1500)).ContinueWith(_ =>
            {
                lock (WechselSperre)
                {
                    if (_eigeneWechsel > 0)
                        return;
                }
                WechselFertig();
            });
        }
    }

    internal static Wechselart Wechselereignis(string art) => art switch
    {
        "CurrentSceneCollectionChanging" => Wechselart.SammlungBeginnt,
        "CurrentSceneCollectionChanged" => Wechselart.SammlungFertig,
        "CurrentProfileChanging" => Wechselart.ProfilBeginnt,
        "CurrentProfileChanged" => Wechselart.ProfilFertig,
        _ => Wechselart.Keins
    };

    internal static void ProfilwechselGemeldet()
    {
        lock (WechselSperre)
        {
            // A profile switch started by the app has no "Changed" wait of its own, so the release
            // is left to the running switch.
            if (_eigeneWechsel > 0)
                return;
        }
        Task.Delay(TimeSpan.FromMilliseconds(1500)).ContinueWith(_ =>
        {
            lock (WechselSperre)
            {
                if (_eigeneWechsel > 0)
                    return;
            }
            WechselFertig();
        });
    }

    /// <summary>Wartet, bis ein laufender Sammlungs- oder Profilwechsel fertig ist; <see langword="false"/> nach Ablauf der Frist.</summary>
    public static async Task<bool> WechselAbwartenAsync(TimeSpan hoechstens, CancellationToken abbruch = default)
    {
        Task? laufend;
        lock (WechselSperre)
            laufend = _wechsel?.Task;
        if (laufend is null)
            return true;
        return await AbwartenAsync(laufend, hoechstens, abbruch);
    }

    internal static async Task<bool> AbwartenAsync(Task aufgabe, TimeSpan hoechstens, CancellationToken abbruch)
    {
        // An already finished task counts as done even when the token is cancelled or the time is
        // zero.
        if (aufgabe.IsCompleted)
            return true;
        abbruch.ThrowIfCancellationRequested();
        // Zero or negative time returns false without waiting. WaitAsync would throw right away
        // for this.
        if (hoechstens <= TimeSpan.Zero)
            return false;
        try
        {
            await aufgabe.WaitAsync(hoechstens, abbruch);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sammlungswechsel anstoßen und abwarten, bis OBS ihn als fertig meldet — während des
    /// Wechsels halten andere Anfragen an.
    /// </summary>
    private async Task WechselnUndAbwartenAsync(string anfrage, string name, CancellationToken abbruch)
    {
        name = (name ?? "").Trim();
        // Waits up to 45 s for any switch already running before starting this one. The result is
        // ignored, so after that time the switch goes ahead anyway.
        await WechselAbwartenAsync(TimeSpan.FromSeconds(45), abbruch);
        Task changed;
        lock (WechselSperre)
        {
            // _eigeneWechsel counts switches the app itself started. While it is above zero,
            // neither the 90 s timer, the 1.5 s delay after "Changed", nor the end of the
            // connection may release the lock. Only the last finally block here releases it.
            _eigeneWechsel++;
            _wechsel ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // _changed is always replaced here, never reused with ??=. This way the wait only ends
            // on a "Changed" event that comes after this request.
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            changed = _changed.Task;
        }
        try
        {
            try
            {
                // The true flag marks this request as the switch itself. It must not wait for the
                // lock it just took, or it would wait for its own switch.
                await AnfragenAsync(anfrage, new { sceneCollectionName = name }, abbruch, true, Wechselfrist, null);
            }
            catch (TimeoutException ex)
            {
                // A timeout on the reply does not mean the switch failed. If "Changed" still
                // arrives within 45 s, the message asks the user to try again; otherwise it
                // reports that OBS hangs.
                throw new TimeoutException(await AbwartenAsync(changed, TimeSpan.FromSeconds(45), abbruch)
                    ? Sprache.T("OBS hat den Wechsel zu «{0}» erst nach über {1:0} s abgeschlossen und auf die Anfrage nicht geantwortet — bitte den Vorgang wiederholen.", name, Wechselfrist.TotalSeconds)
                    : Sprache.T("OBS hängt im Wechsel zu «{0}» (keine Antwort nach {1:0} s, kein «fertig» nach weiteren 45 s). OBS schliessen und neu starten.", name, Wechselfrist.TotalSeconds), ex);
            }
            if (!await AbwartenAsync(changed, TimeSpan.FromSeconds(45), abbruch))
                throw new TimeoutException(Sprache.T("OBS meldet den Wechsel zu «{0}» nach 45 s nicht als fertig — es hängt. OBS schliessen und neu starten.", name));
            // After "Changed", OBS still needs a moment before it answers requests normally, so
            // the lock is kept 1.5 s longer.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), abbruch);
        }
        finally
        {
            bool letzter;
            lock (WechselSperre)
                letzter = --_eigeneWechsel == 0;
            if (letzter)
                WechselFertig();
        }
    }

    public Task SammlungAnlegenAsync(string name, CancellationToken abbruch = default) =>
        WechselnUndAbwartenAsync("CreateSceneCollection", name, abbruch);

    public async Task<(string, List<string>)> ProfileAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetProfileList", null, abbruch);
        var aktuell = antwort.TryGetProperty("currentProfileName", out var name) ? name.GetString() ?? "" : "";
        var profile = antwort.TryGetProperty("profiles", out var liste) && liste.ValueKind == JsonValueKind.Array
            ? liste.EnumerateArray().Select(e => e.GetString() ?? "").Where(n => n.Length > 0).ToList()
            : new List<string>();
        return (aktuell, profile);
    }

    public Task ProfilWechselnAsync(string name, CancellationToken abbruch = default) =>
        AnfragenAsync("SetCurrentProfile", new { profileName = name }, abbruch);

    // ---- Szenen -------------------------------------------------------

    /// <summary>Programmszene und alle Szenen, oberste zuerst.</summary>
    public async Task<(string, List<Szene>)> SzenenAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetSceneList", null, abbruch);
        var aktuell = antwort.TryGetProperty("currentProgramSceneName", out var name) ? name.GetString() ?? "" : "";
        // Sorted by sceneIndex from high to low, so the top scene in OBS comes first.
        var szenen = antwort.GetProperty("scenes").EnumerateArray()
            .Select(s => new Szene(
                s.GetProperty("sceneName").GetString() ?? "",
                s.TryGetProperty("sceneIndex", out var index) ? index.GetInt32() : 0))
            .OrderByDescending(s => s.Reihe)
            .ToList();
        return (aktuell, szenen);
    }

    public Task SzeneSetzenAsync(string name, CancellationToken abbruch = default) =>
        AnfragenAsync("SetCurrentProgramScene", new { sceneName = name }, abbruch);

    /// <summary>
    /// Übergang für eine Szene festlegen; <paramref name="obsArt"/> = <see langword="null"/>
    /// entfernt ihn. <see langword="false"/>, wenn OBS keinen Übergang dieser Art kennt.
    /// </summary>
    public async Task<bool> SzenenuebergangSetzenAsync(string szene, string? obsArt, int millisekunden, CancellationToken abbruch = default)
    {
        if (obsArt == null)
        {
            await AnfragenAsync("SetSceneSceneTransitionOverride",
                new { sceneName = szene, transitionName = (string?)null, transitionDuration = (int?)null }, abbruch);
            return true;
        }
        var antwort = await AnfragenAsync("GetSceneTransitionList", null, abbruch);
        string? uebergang = null;
        if (antwort.TryGetProperty("transitions", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in liste.EnumerateArray())
            {
                if (eintrag.TryGetProperty("transitionKind", out var art) && art.GetString() == obsArt
                    && eintrag.TryGetProperty("transitionName", out var name))
                {
                    uebergang = name.GetString();
                    break;
                }
            }
        }
        if (uebergang == null)
            return false;
        await AnfragenAsync("SetSceneSceneTransitionOverride", new
        {
            sceneName = szene,
            transitionName = uebergang,
            transitionDuration = millisekunden <= 0 ? (int?)null : millisekunden
        }, abbruch);
        return true;
    }

    /// <summary>Quellen einer Szene, oberste zuerst.</summary>
    public async Task<List<Quelle>> QuellenAsync(string szene, CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetSceneItemList", new { sceneName = szene }, abbruch);
        return antwort.GetProperty("sceneItems").EnumerateArray()
            .Select(q => new Quelle(
                q.GetProperty("sceneItemId").GetInt32(),
                q.GetProperty("sourceName").GetString() ?? "",
                q.TryGetProperty("inputKind", out var art) && art.ValueKind == JsonValueKind.String
                    ? art.GetString() ?? ""
                    : "Gruppe/Szene",
                q.GetProperty("sceneItemEnabled").GetBoolean()))
            .Reverse()
            .ToList();
    }

    public Task QuelleSichtbarAsync(string szene, int kennung, bool sichtbar, CancellationToken abbruch = default) =>
        AnfragenAsync("SetSceneItemEnabled", new { sceneName = szene, sceneItemId = kennung, sceneItemEnabled = sichtbar }, abbruch);

    public async Task<bool> QuelleLiegtInAsync(string szene, string quelle, CancellationToken abbruch = default)
    {
        try
        {
            return (await QuellenAsync(szene, abbruch))
                .Any(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase));
        }
        catch (ObsFehler)
        {
            return false;
        }
    }

    public Task QuelleInSzeneLegenAsync(string szene, string quelle, CancellationToken abbruch = default) =>
        AnfragenAsync("CreateSceneItem", new { sceneName = szene, sourceName = quelle, sceneItemEnabled = true }, abbruch);

    /// <summary>Eingang entfernen; fehlt er schon, ist das kein Fehler.</summary>
    public async Task EingangEntfernenAsync(string name, CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("RemoveInput", new { inputName = name }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 600) { }
    }

    public Task QuelleUmbenennenAsync(string alt, string neu, CancellationToken abbruch = default) =>
        AnfragenAsync("SetInputName", new { inputName = alt, newInputName = neu }, abbruch);

    /// <summary>Alle Eingänge als (Name, Art).</summary>
    public async Task<List<(string, string)>> EingaengeAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetInputList", null, abbruch);
        var eingaenge = new List<(string, string)>();
        foreach (var eingang in antwort.GetProperty("inputs").EnumerateArray())
            eingaenge.Add((
                eingang.GetProperty("inputName").GetString() ?? "",
                eingang.TryGetProperty("inputKind", out var art) ? art.GetString() ?? "" : ""));
        return eingaenge;
    }

    // ---- Medien, Bilder, Spiele, Browser -------------------------------

    private static object Medieneinstellungen(string datei, bool schleife) => new
    {
        local_file = datei,
        is_local_file = true,
        looping = schleife,
        restart_on_activate = true,
        close_when_inactive = true,
        clear_on_media_end = !schleife,
        hw_decode = true,
        speed_percent = 100
    };

    public Task MedienQuelleAnlegenAsync(string szene, string name, string datei, bool schleife, CancellationToken abbruch = default) =>
        AnfragenAsync("CreateInput", new
        {
            sceneName = szene,
            inputName = name,
            inputKind = "ffmpeg_source",
            inputSettings = Medieneinstellungen(datei, schleife),
            sceneItemEnabled = true
        }, abbruch);

    public Task MedienQuelleSetzenAsync(string name, string datei, bool schleife, CancellationToken abbruch = default) =>
        AnfragenAsync("SetInputSettings",
            new { inputName = name, inputSettings = Medieneinstellungen(datei, schleife), overlay = false }, abbruch);

    /// <summary>Videoelement als Medienquelle anlegen oder setzen, mit Ton, Pegel und Deckkraft.</summary>
    public async Task VideoQuelleSetzenAsync(string szene, string name, Designelement element, CancellationToken abbruch = default)
    {
        var einstellungen = new
        {
            local_file = element.Datei.Trim(),
            is_local_file = true,
            looping = element.Schleife,
            restart_on_activate = element.VonVorn,
            close_when_inactive = element.VonVorn,
            clear_on_media_end = !element.Schleife && !element.AmEndeHalten,
            hw_decode = true,
            speed_percent = 100
        };
        if ((await EingaengeAsync(abbruch)).Any(e => string.Equals(e.Item1, name, StringComparison.Ordinal)))
        {
            await AnfragenAsync("SetInputSettings", new { inputName = name, inputSettings = einstellungen, overlay = false }, abbruch);
            if (!await QuelleLiegtInAsync(szene, name, abbruch))
                await QuelleInSzeneLegenAsync(szene, name, abbruch);
        }
        else
        {
            await AnfragenAsync("CreateInput", new
            {
                sceneName = szene,
                inputName = name,
                inputKind = "ffmpeg_source",
                inputSettings = einstellungen,
                sceneItemEnabled = true
            }, abbruch);
        }
        await StummAsync(name, !element.TonAn, abbruch);
        await PegelAsync(name, Videoelemente.Dezibel(element.Lautstaerke), abbruch);
        await DeckkraftSetzenAsync(name, element.Deckkraft, abbruch);
    }

    public Task BildQuelleAnlegenAsync(string szene, string name, string datei, CancellationToken abbruch = default) =>
        AnfragenAsync("CreateInput", new
        {
            sceneName = szene,
            inputName = name,
            inputKind = "image_source",
            inputSettings = new { file = datei },
            sceneItemEnabled = true
        }, abbruch);

    public Task QuelleIndexAsync(string szene, int kennung, int index, CancellationToken abbruch = default) =>
        AnfragenAsync("SetSceneItemIndex", new { sceneName = szene, sceneItemId = kennung, sceneItemIndex = index }, abbruch);

    /// <summary>Alle Vorkommen einer Quelle in der Szene auf die angegebene Stelle legen.</summary>
    public async Task QuelleReihenfolgeAsync(string szene, string quelle, int index, CancellationToken abbruch = default)
    {
        var quellen = await QuellenAsync(szene, abbruch);
        // Here the name must match exactly, unlike the other lookups that ignore case.
        foreach (var q in quellen.Where(q => string.Equals(q.Name, quelle, StringComparison.Ordinal)))
            await AnfragenAsync("SetSceneItemIndex", new { sceneName = szene, sceneItemId = q.Kennung, sceneItemIndex = index }, abbruch);
    }

    // ---- Vorhandene Szenen: anlegen, entfernen ------------------------

    /// <summary>Anlegen; schon vorhanden ist kein Schaden.</summary>
    public async Task SzeneAnlegenAsync(string name, CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("CreateScene", new { sceneName = name }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 601) { }
    }

    /// <summary>Eine Szene entfernen — nicht vorhanden ist kein Schaden.</summary>
    public async Task SzeneEntfernenAsync(string name, CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("RemoveScene", new { sceneName = name }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 600) { }
    }

    /// <summary>
    /// Bildschirm-, Fenster- oder Spielaufnahme anlegen oder setzen und auf die Leinwand legen.
    /// </summary>
    public async Task SpielQuelleSetzenAsync(string szene, string quelle, string art, string fenster, bool tonMit,
        int breite, int hoehe, CancellationToken abbruch = default, bool fuellen = false, string bildschirm = "")
    {
        var mitFenster = fenster.Trim().Length > 0;
        object einstellungen;
        switch (art)
        {
            case "monitor_capture":
                einstellungen = bildschirm.Trim().Length > 0
                    ? new { monitor_id = bildschirm.Trim() }
                    : new { };
                break;
            case "window_capture":
                einstellungen = mitFenster
                    ? new { window = fenster.Trim(), priority = 2, capture_audio = tonMit }
                    : new { capture_audio = tonMit };
                break;
            default:
                einstellungen = mitFenster
                    ? new { capture_mode = "window", window = fenster.Trim(), priority = 2, capture_audio = tonMit }
                    : new { capture_mode = "any_fullscreen", capture_audio = tonMit };
                break;
        }
        try
        {
            await AnfragenAsync("CreateInput", new
            {
                sceneName = szene,
                inputName = quelle,
                inputKind = art,
                inputSettings = einstellungen,
                sceneItemEnabled = true
            }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 601)
        {
            await AnfragenAsync("SetInputSettings", new { inputName = quelle, inputSettings = einstellungen }, abbruch);
            if (!await QuelleLiegtInAsync(szene, quelle, abbruch))
                await AnfragenAsync("CreateSceneItem",
                    new { sceneName = szene, sourceName = quelle, sceneItemEnabled = true }, abbruch);
        }
        await QuelleAufLeinwandAsync(szene, quelle, breite, hoehe, abbruch, fuellen);
    }

    public Task FensterSetzenAsync(string quelle, string art, string fenster, CancellationToken abbruch = default)
    {
        object einstellungen = art == "window_capture"
            ? new { window = fenster.Trim(), priority = 2 }
            : new { capture_mode = "window", window = fenster.Trim(), priority = 2 };
        return AnfragenAsync("SetInputSettings", new { inputName = quelle, inputSettings = einstellungen, overlay = true }, abbruch);
    }

    public Task BildschirmSetzenAsync(string quelle, string bildschirm, CancellationToken abbruch = default) =>
        AnfragenAsync("SetInputSettings",
            new { inputName = quelle, inputSettings = new { monitor_id = bildschirm.Trim() }, overlay = true }, abbruch);

    /// <summary>Eigengröße einer Quelle aus der ersten Szene, in der sie liegt und eine brauchbare Größe meldet.</summary>
    public async Task<Bildformat?> QuellgroesseAsync(string quelle, CancellationToken abbruch = default)
    {
        var szenen = (await SzenenAsync(abbruch)).Item2;
        foreach (var szene in szenen)
        {
            if (await QuellenlageAsync(szene.Name, quelle, abbruch) is not { } lage)
                continue;
            var breite = lage.TryGetProperty("sourceWidth", out var b) && b.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(b.GetDouble())
                : 0;
            var hoehe = lage.TryGetProperty("sourceHeight", out var h) && h.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(h.GetDouble())
                : 0;
            var format = new Bildformat(breite, hoehe);
            if (format.Taugt)
                return format;
        }
        return null;
    }

    public async Task QuelleAusSzeneNehmenAsync(string szene, string quelle, CancellationToken abbruch = default)
    {
        List<Quelle> quellen;
        try
        {
            quellen = await QuellenAsync(szene, abbruch);
        }
        catch (ObsFehler)
        {
            return;
        }
        foreach (var q in quellen.Where(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await AnfragenAsync("RemoveSceneItem", new { sceneName = szene, sceneItemId = q.Kennung }, abbruch);
            }
            catch (ObsFehler fehler) when (fehler.Code == 600) { }
        }
    }

    internal static double Kommazahl(JsonElement e, string name, double sonst) =>
        e.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number ? wert.GetDouble() : sonst;

    /// <summary>
    /// Auflösung aus einer Zeichenkette wie „1920x1080"; nicht lesbar gibt <see langword="null"/>.
    /// </summary>
    internal static (double Breite, double Hoehe)? Quellenaufloesung(string? wert)
    {
        // Splits on x, X or *; only whole positive numbers count. Example: "1280x720" gives (1280,
        // 720), and "1280x720x2" gives null.
        var teile = (wert ?? "").Split('x', 'X', '*');
        if (teile.Length != 2 || !double.TryParse(teile[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var breite)
            || !double.TryParse(teile[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hoehe)
            || breite <= 0 || hoehe <= 0)
            return null;
        return (breite, hoehe);
    }

    /// <summary>
    /// Quelle in ein Rechteck der Leinwand einpassen — <paramref name="fuellen"/> füllt das
    /// Rechteck und schneidet über den Rand Ragendes ab, sonst passt die Quelle ganz hinein.
    /// <paramref name="ausrichtung"/> gilt nur beim Füllen.
    /// </summary>
    public async Task QuelleInRechteckAsync(string szene, string quelle,
        double x, double y, double breite, double hoehe, CancellationToken abbruch = default,
        bool fuellen = false, int ausrichtung = 0)
    {
        var quellen = await QuellenAsync(szene, abbruch);
        foreach (var q in quellen.Where(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase)))
        {
            await AnfragenAsync("SetSceneItemTransform", new
            {
                sceneName = szene,
                sceneItemId = q.Kennung,
                sceneItemTransform = new
                {
                    positionX = Math.Max(0, x),
                    positionY = Math.Max(0, y),
                    alignment = 5,
                    boundsType = fuellen ? "OBS_BOUNDS_SCALE_OUTER" : "OBS_BOUNDS_SCALE_INNER",
                    boundsAlignment = fuellen ? ausrichtung : 0,
                    boundsWidth = Math.Max(1, breite),
                    boundsHeight = Math.Max(1, hoehe),
                    cropToBounds = fuellen
                }
            }, abbruch);
        }
    }

    /// <summary>Quelle auf die ganze Leinwand legen.</summary>
    public async Task QuelleAufLeinwandAsync(string szene, string quelle, int breite, int hoehe,
        CancellationToken abbruch = default, bool fuellen = false)
    {
        var quellen = await QuellenAsync(szene, abbruch);
        foreach (var q in quellen.Where(q => string.Equals(q.Name, quelle, StringComparison.OrdinalIgnoreCase)))
        {
            await AnfragenAsync("SetSceneItemTransform", new
            {
                sceneName = szene,
                sceneItemId = q.Kennung,
                sceneItemTransform = new
                {
                    positionX = 0.0,
                    positionY = 0.0,
                    alignment = 5,
                    boundsType = fuellen ? "OBS_BOUNDS_SCALE_OUTER" : "OBS_BOUNDS_SCALE_INNER",
                    boundsAlignment = 0,
                    boundsWidth = (double)breite,
                    boundsHeight = (double)hoehe,
                    cropToBounds = fuellen
                }
            }, abbruch);
        }
    }

    /// <summary>
    /// Datei einer Bildquelle setzen; gibt es die Quelle nicht (600), wird sie in der Szene angelegt.
    /// </summary>
    public async Task BildQuelleSetzenAsync(string szene, string quelle, string datei, CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("SetInputSettings", new { inputName = quelle, inputSettings = new { file = datei } }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 600)
        {
            await AnfragenAsync("CreateInput", new
            {
                sceneName = szene,
                inputName = quelle,
                inputKind = "image_source",
                inputSettings = new { file = datei },
                sceneItemEnabled = true
            }, abbruch);
        }
    }

    public async Task BrowserQuelleNeuLadenAsync(string quelle, CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("PressInputPropertiesButton", new { inputName = quelle, propertyName = "refreshnocache" }, abbruch);
        }
        catch (ObsFehler) { }
    }

    // ---- Ton ----------------------------------------------------------

    public async Task<List<Tonquelle>> TonquellenAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetInputList", null, abbruch);
        var liste = new List<Tonquelle>();
        foreach (var eingang in antwort.GetProperty("inputs").EnumerateArray())
        {
            var name = eingang.GetProperty("inputName").GetString() ?? "";
            try
            {
                // An input without audio makes GetInputMute fail; it is then left out and the rest
                // of the list goes on.
                var stumm = await AnfragenAsync("GetInputMute", new { inputName = name }, abbruch);
                var pegel = await AnfragenAsync("GetInputVolume", new { inputName = name }, abbruch);
                liste.Add(new Tonquelle(name, stumm.GetProperty("inputMuted").GetBoolean(),
                    pegel.TryGetProperty("inputVolumeDb", out var db) ? db.GetDouble() : 0));
            }
            catch (ObsFehler) { }
        }
        return liste;
    }

    // ---- Video --------------------------------------------------------

    public async Task<Ausgabeformat> AusgabeformatAsync(CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetVideoSettings", null, abbruch);
            var (breite, hoehe) = Leinwand(antwort);
            var ausgabeBreite = Zahl(antwort, "outputWidth", breite);
            var ausgabeHoehe = Zahl(antwort, "outputHeight", hoehe);
            return new Ausgabeformat(new Bildformat(breite, hoehe), new Bildformat(ausgabeBreite, ausgabeHoehe));
        }
        catch (ObsFehler)
        {
            // If OBS refuses, 1920×1080 is given as both canvas and output.
            return new Ausgabeformat(new Bildformat(1920, 1080), new Bildformat(1920, 1080));
        }
    }

    private static int Zahl(JsonElement e, string name, int sonst)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var wert)
            || wert.ValueKind != JsonValueKind.Number || !wert.TryGetInt32(out var zahl) || zahl <= 0)
            return sonst;
        return zahl;
    }

    /// <summary>Leinwand- und Ausgabeauflösung setzen; gibt "" oder den Grund der Ablehnung zurück.</summary>
    public async Task<string> AusgabeformatSetzenAsync(Ausgabeformat format, CancellationToken abbruch = default)
    {
        if (!format.Leinwand.Taugt || !format.Ausgabe.Taugt)
            return Sprache.T("Leinwand oder Ausgabe ist keine brauchbare Auflösung (8 bis 16384 Bildpunkte).");
        // Refused before the request while a stream or recording is running, so the reason is
        // clear without an OBS error code.
        if ((await StreamStandAsync(abbruch)).Aktiv)
            return Sprache.T("Es läuft eine Sendung — OBS ändert die Auflösung dabei nicht.");
        if ((await AufnahmeStandAsync(abbruch)).Aktiv)
            return Sprache.T("Es läuft eine Aufnahme — OBS ändert die Auflösung dabei nicht.");
        try
        {
            await AnfragenAsync("SetVideoSettings", new
            {
                baseWidth = format.Leinwand.Breite,
                baseHeight = format.Leinwand.Hoehe,
                outputWidth = format.Ausgabe.Breite,
                outputHeight = format.Ausgabe.Hoehe
            }, abbruch);
            return "";
        }
        catch (ObsFehler fehler)
        {
            return Sprache.T("OBS hat abgelehnt ({0}): {1}", fehler.Code, fehler.Message);
        }
    }

    public Task StummAsync(string eingang, bool stumm, CancellationToken abbruch = default) =>
        AnfragenAsync("SetInputMute", new { inputName = eingang, inputMuted = stumm }, abbruch);

    public async Task<bool> IstStummAsync(string eingang, CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetInputMute", new { inputName = eingang }, abbruch);
        return antwort.GetProperty("inputMuted").GetBoolean();
    }

    public Task PegelAsync(string eingang, double dezibel, CancellationToken abbruch = default) =>
        AnfragenAsync("SetInputVolume", new { inputName = eingang, inputVolumeDb = Pegelwert(dezibel) }, abbruch);

    /// <summary>Dezibel für OBS (−100 … +26); −60 dB und leiser gilt als stumm (−100).</summary>
    internal static double Pegelwert(double dezibel)
    {
        // NaN and anything at −60 dB or below count as silent (−100). Example: −75 gives −100, and
        // 40 gives 26.
        if (!double.IsNaN(dezibel) && !(dezibel <= -60))
            return Math.Clamp(dezibel, -100, 26);
        return -100;
    }

    public async Task<(int, int)> LeinwandAsync(CancellationToken abbruch = default)
    {
        try
        {
            return Leinwand(await AnfragenAsync("GetVideoSettings", null, abbruch));
        }
        catch (ObsFehler)
        {
            return (1920, 1080);
        }
    }

    /// <summary>Leinwandgröße aus GetVideoSettings; unplausible Werte ergeben 1920×1080.</summary>
    public static (int, int) Leinwand(JsonElement antwort)
    {
        // Only 640×360 up to 7680×4320 count as plausible; anything else gives 1920×1080.
        if (antwort.ValueKind == JsonValueKind.Object
            && antwort.TryGetProperty("baseWidth", out var b) && antwort.TryGetProperty("baseHeight", out var h)
            && b.TryGetInt32(out var breite) && h.TryGetInt32(out var hoehe)
            && breite >= 640 && hoehe >= 360 && breite <= 7680 && hoehe <= 4320)
            return (breite, hoehe);
        return (1920, 1080);
    }

    public async Task BrowserQuelleSetzenAsync(string szene, string quelle, string url, int breite, int hoehe,
        CancellationToken abbruch = default, bool tonUeberObs = false, bool aufLeinwand = true)
    {
        var einstellungen = new Dictionary<string, object>
        {
            ["url"] = url,
            ["is_local_file"] = false,
            ["local_file"] = "",
            ["width"] = breite,
            ["height"] = hoehe,
            ["css"] = "",
            ["shutdown"] = false,
            ["restart_when_active"] = false
        };
        // reroute_audio is set only on request; otherwise the existing value of the source stays
        // as it is.
        if (tonUeberObs)
            einstellungen["reroute_audio"] = true;
        try
        {
            await AnfragenAsync("SetInputSettings", new { inputName = quelle, inputSettings = einstellungen }, abbruch);
            if (!await QuelleLiegtInAsync(szene, quelle, abbruch))
                await AnfragenAsync("CreateSceneItem",
                    new { sceneName = szene, sourceName = quelle, sceneItemEnabled = true }, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code == 600)
        {
            await AnfragenAsync("CreateInput", new
            {
                sceneName = szene,
                inputName = quelle,
                inputKind = "browser_source",
                inputSettings = einstellungen,
                sceneItemEnabled = true
            }, abbruch);
        }
        if (aufLeinwand)
            await QuelleAufLeinwandAsync(szene, quelle, breite, hoehe, abbruch, false);
        await BrowserQuelleNeuLadenAsync(quelle, abbruch);
    }

    // ---- Ausgaben -----------------------------------------------------

    public async Task<Ausgangsstand> StreamStandAsync(CancellationToken abbruch = default) =>
        Stand(await AnfragenAsync("GetStreamStatus", null, abbruch));

    public async Task<Ausgangsstand> AufnahmeStandAsync(CancellationToken abbruch = default) =>
        Stand(await AnfragenAsync("GetRecordStatus", null, abbruch));

    public async Task<bool> WiederholungspufferAktivAsync(CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetReplayBufferStatus", null, abbruch);
            return antwort.GetProperty("outputActive").GetBoolean();
        }
        catch (ObsFehler)
        {
            return false;
        }
    }

    public Task StreamStartenAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("StartStream", null, abbruch);

    public async Task<List<Ausgang>> AusgaengeAsync(CancellationToken abbruch = default) =>
        Ausgaenge(await AnfragenAsync("GetOutputList", null, abbruch));

    public static List<Ausgang> Ausgaenge(JsonElement d)
    {
        var liste = new List<Ausgang>();
        if (!d.TryGetProperty("outputs", out var ausgaenge) || ausgaenge.ValueKind != JsonValueKind.Array)
            return liste;
        foreach (var ausgang in ausgaenge.EnumerateArray())
        {
            var name = ausgang.TryGetProperty("outputName", out var n) ? n.GetString() ?? "" : "";
            var art = ausgang.TryGetProperty("outputKind", out var k) ? k.GetString() ?? "" : "";
            var aktiv = ausgang.TryGetProperty("outputActive", out var a) && a.ValueKind == JsonValueKind.True;
            if (name.Length > 0)
                liste.Add(new Ausgang(name, art, aktiv));
        }
        return liste;
    }

    /// <summary>Ein zusätzlicher Ausgang (z. B. eines Plugins) — nicht Stream/Aufnahme, virtuelle Kamera oder Wiederholungspuffer.</summary>
    public static bool IstZweitausgang(Ausgang ausgang)
    {
        var name = ausgang.Name;
        // Names beginning with simple_ and adv_ count as the built-in stream and recording
        // outputs.
        if (name.StartsWith("simple_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("adv_", StringComparison.OrdinalIgnoreCase))
            return false;
        if (name.Contains("virtualcam", StringComparison.OrdinalIgnoreCase) || name.Contains("replay", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public async Task<bool> AusgangAktivAsync(string name, CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetOutputStatus", new { outputName = name }, abbruch);
            return antwort.GetProperty("outputActive").GetBoolean();
        }
        catch (ObsFehler)
        {
            return false;
        }
    }

    public async Task<Ausgangsstand> AusgangStandAsync(string name, CancellationToken abbruch = default)
    {
        try
        {
            return Stand(await AnfragenAsync("GetOutputStatus", new { outputName = name }, abbruch));
        }
        catch (ObsFehler)
        {
            return new Ausgangsstand(false, "", 0, 0, 0, 0);
        }
    }

    public Task AusgangStartenAsync(string name, CancellationToken abbruch = default) =>
        AnfragenAsync("StartOutput", new { outputName = name }, abbruch);

    public Task AusgangStoppenAsync(string name, CancellationToken abbruch = default) =>
        AnfragenAsync("StopOutput", new { outputName = name }, abbruch);

    public Task StreamStoppenAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("StopStream", null, abbruch);

    public Task AufnahmeStartenAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("StartRecord", null, abbruch);

    public Task AufnahmeStoppenAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("StopRecord", null, abbruch);

    public Task KapitelSetzenAsync(string name, CancellationToken abbruch = default) =>
        AnfragenAsync("CreateRecordChapter", new { chapterName = name }, abbruch);

    public Task WiederholungspufferStartenAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("StartReplayBuffer", null, abbruch);

    /// <summary>Wiederholungspuffer stoppen; läuft er nicht oder ist er nicht eingerichtet, ist das kein Fehler.</summary>
    public async Task WiederholungspufferStoppenAsync(CancellationToken abbruch = default)
    {
        try
        {
            await AnfragenAsync("StopReplayBuffer", null, abbruch);
        }
        catch (ObsFehler fehler) when (fehler.Code is 501 or 604) { }
    }

    public async Task VirtuelleKameraStoppenAsync(CancellationToken abbruch = default)
    {
        try
        {
            var antwort = await AnfragenAsync("GetVirtualCamStatus", null, abbruch);
            if (antwort.TryGetProperty("outputActive", out var aktiv) && aktiv.GetBoolean())
                await AnfragenAsync("StopVirtualCam", null, abbruch);
        }
        catch (ObsFehler) { }
    }

    public Task ClipSichernAsync(CancellationToken abbruch = default) =>
        AnfragenAsync("SaveReplayBuffer", null, abbruch);

    public async Task<string> AufnahmeordnerAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfragenAsync("GetRecordDirectory", null, abbruch);
        return antwort.TryGetProperty("recordDirectory", out var ordner) ? ordner.GetString() ?? "" : "";
    }

    public Task AufnahmeordnerSetzenAsync(string ordner, CancellationToken abbruch = default) =>
        AnfragenAsync("SetRecordDirectory", new { recordDirectory = ordner }, abbruch);

    public async Task<bool> SzeneExistiertAsync(string name, CancellationToken abbruch = default) =>
        (await SzenenAsync(abbruch)).Item2
            .Any(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Vorschaubild der Programmszene als JPEG (GetSourceScreenshot); leer, wenn OBS keines liefert.
    /// </summary>
    public async Task<byte[]> VorschauAsync(int breite = 640, int hoehe = 360, CancellationToken abbruch = default)
    {
        var programm = await AnfragenAsync("GetCurrentProgramScene", null, abbruch);
        var szene = programm.TryGetProperty("sceneName", out var name) ? name.GetString() : null;
        if (string.IsNullOrEmpty(szene))
            return Array.Empty<byte>();
        var bild = await AnfragenAsync("GetSourceScreenshot", new
        {
            sourceName = szene,
            imageFormat = "jpg",
            imageWidth = breite,
            imageHeight = hoehe,
            imageCompressionQuality = 70
        }, abbruch);
        return BildAusDatenUrl(bild.TryGetProperty("imageData", out var daten) ? daten.GetString() : null);
    }

    internal static byte[] BildAusDatenUrl(string? datenUrl)
    {
        if (string.IsNullOrEmpty(datenUrl))
            return Array.Empty<byte>();
        var komma = datenUrl.IndexOf(',');
        // The text before the first comma is the data-URL header; without a comma the whole text
        // is read as base64.
        var base64 = komma >= 0 ? datenUrl.Substring(komma + 1) : datenUrl;
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    internal static Ausgangsstand Stand(JsonElement d)
    {
        var zeit = d.TryGetProperty("outputTimecode", out var t) ? t.GetString() ?? "00:00:00" : "00:00:00";
        return new Ausgangsstand(
            d.TryGetProperty("outputActive", out var aktiv) && aktiv.GetBoolean(),
            zeit.Substring(0, Math.Min(8, zeit.Length)),
            d.TryGetProperty("outputBytes", out var bytes) ? bytes.GetInt64() : 0,
            d.TryGetProperty("outputSkippedFrames", out var ausgelassen) ? ausgelassen.GetInt32() : 0,
            d.TryGetProperty("outputTotalFrames", out var gesamt) ? gesamt.GetInt32() : 0,
            d.TryGetProperty("outputCongestion", out var stau) ? stau.GetDouble() : 0)
        {
            VerbindetNeu = d.TryGetProperty("outputReconnecting", out var neu) && neu.ValueKind == JsonValueKind.True,
            Pausiert = d.TryGetProperty("outputPaused", out var pause) && pause.ValueKind == JsonValueKind.True
        };
    }

    // ---- Protokoll ----------------------------------------------------

    /// <summary>Anmeldenachweis nach obs-websocket 5.x: base64(sha256(base64(sha256(Kennwort + Salz)) + Herausforderung)).</summary>
    internal static string Anmeldeantwort(string kennwort, string salz, string herausforderung)
    {
        // Example order: first the key from password plus salt, then its base64 text plus the
        // challenge, hashed again.
        var geheimnis = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(kennwort + salz)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(geheimnis + herausforderung)));
    }

    internal static string Identify(string? anmeldeantwort) =>
        JsonSerializer.Serialize(new
        {
            op = 1,
            d = anmeldeantwort == null
                ? (object)new { rpcVersion = 1, eventSubscriptions = Ereignisse }
                : new { rpcVersion = 1, authentication = anmeldeantwort, eventSubscriptions = Ereignisse }
        });

    internal void Verarbeiten(JsonElement nachricht)
    {
        var op = nachricht.GetProperty("op").GetInt32();
        var d = nachricht.GetProperty("d");
        // op 7 is RequestResponse. An unknown or already removed requestId, for example after a
        // timeout, is dropped.
        if (op == 7)
        {
            var id = d.GetProperty("requestId").GetString() ?? "";
            if (_offen.TryRemove(id, out var warten))
                warten.TrySetResult(d.Clone());
            return;
        }
        if (op != 5)
            return;
        var art = d.GetProperty("eventType").GetString() ?? "";
        // Meter events go only to Pegel and not to Ereignis; this spares every general receiver a
        // frame every 50 ms.
        if (art == "InputVolumeMeters")
        {
            if (Pegel != null && d.TryGetProperty("eventData", out var pegeldaten) && pegeldaten.TryGetProperty("inputs", out var eingaenge))
            {
                foreach (var eingang in eingaenge.EnumerateArray())
                {
                    var name = eingang.TryGetProperty("inputName", out var n) ? n.GetString() ?? "" : "";
                    var spitze = Spitze(eingang);
                    AnAlleMelden(Pegel, h => h(name, spitze));
                }
            }
            return;
        }
        // The switch lock is updated before the event is passed on, so receivers already see the
        // new state of SammlungWechseltGerade.
        switch (Wechselereignis(art))
        {
            case Wechselart.SammlungBeginnt:
            case Wechselart.ProfilBeginnt:
                SperreGehoert(WechselBeginnt());
                break;
            case Wechselart.SammlungFertig:
                WechselGemeldet();
                break;
            case Wechselart.ProfilFertig:
                ProfilwechselGemeldet();
                break;
        }
        var daten = d.TryGetProperty("eventData", out var ereignisdaten) ? ereignisdaten.Clone() : default;
        AnAlleMelden(Ereignis, h => h(art, daten));
    }

    /// <summary>Jeden Empfänger einzeln aufrufen — ein werfender Empfänger hält die anderen nicht auf.</summary>
    private static void AnAlleMelden<T>(T? ereignis, Action<T> aufruf) where T : Delegate
    {
        if (ereignis is null)
            return;
        foreach (var empfaenger in ereignis.GetInvocationList())
        {
            try
            {
                aufruf((T)empfaenger);
            }
            catch (Exception) { }
        }
    }

    private async Task EmpfangenAsync(ClientWebSocket socket, CancellationTokenSource lauf)
    {
        var abbruch = lauf.Token;
        var grund = Sprache.T("Verbindung beendet.");
        var abgebrochen = false;
        try
        {
            // Messages are handled one after another on this one loop; a slow receiver holds up
            // all the replies behind it.
            while (!abbruch.IsCancellationRequested && socket.State == WebSocketState.Open)
                Verarbeiten(await LesenAsync(socket, abbruch));
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
        {
            abgebrochen = true;
        }
        catch (ObsGeschlossen ende)
        {
            grund = Schliessgrund(ende.Code, ende.Beschreibung);
        }
        catch (Exception ex)
        {
            grund = Sprache.T("OBS hat die Verbindung beendet: {0}", ex.Message);
        }
        // A socket is reported as lost only if this loop ended without cancellation, the app did
        // not ask to close it, and it is still the current socket. A receive loop of an older
        // socket that was already replaced or closed by TrennenAsync ends silently.
        var still = abgebrochen || _freiwilligGetrennt == socket || _socket != socket;
        if (_socket == socket)
            _socket = null;
        Interlocked.CompareExchange(ref _lauf, null, lauf);
        try { socket.Abort(); } catch (Exception) { }
        socket.Dispose();
        lauf.Dispose();
        // Pending requests are failed only when no new socket has taken over. A VerbindenAsync
        // that has already installed a fresh socket keeps its own waiting requests.
        if (_socket == null)
            OffeneAbbrechen();
        SperreDerVerbindungFreigeben();
        // If the OBS process is gone, no "Changed" event will ever arrive. A lock held by a switch
        // that OBS started is then released at once instead of after the timer, but a switch the
        // app started itself keeps its own counter and releases the lock in its finally block.
        if (!ObsProgramm.Laeuft())
        {
            bool eigene;
            lock (WechselSperre)
                eigene = _eigeneWechsel > 0;
            if (!eigene)
                WechselFertig();
        }
        if (!still)
            AnAlleMelden(Getrennt, h => h(grund));
    }

    private async Task<JsonElement> LesenAsync(ClientWebSocket socket, CancellationToken abbruch)
    {
        var puffer = new byte[65536];
        using var speicher = new MemoryStream();
        WebSocketReceiveResult ergebnis;
        do
        {
            // A message can come in several frames; they are gathered until EndOfMessage.
            ergebnis = await socket.ReceiveAsync(new ArraySegment<byte>(puffer), abbruch);
            if (ergebnis.MessageType == WebSocketMessageType.Close)
            {
                int? code = socket.CloseStatus is { } status ? (int)status : null;
                var beschreibung = socket.CloseStatusDescription;
                // Answers the close frame from OBS, so the connection ends properly. The 1 s limit
                // keeps the loop from hanging if sending is blocked.
                if (socket.State == WebSocketState.CloseReceived)
                {
                    try
                    {
                        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                        await _senden.WaitAsync(zeit.Token);
                        try
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", zeit.Token);
                        }
                        finally
                        {
                            _senden.Release();
                        }
                    }
                    catch (Exception) { }
                }
                throw new ObsGeschlossen(code, beschreibung);
            }
            speicher.Write(puffer, 0, ergebnis.Count);
        } while (!ergebnis.EndOfMessage);
        using var dokument = JsonDocument.Parse(speicher.ToArray());
        // Clone, because the JsonDocument is disposed when the method ends.
        return dokument.RootElement.Clone();
    }

    private async Task SchreibenAsync(ClientWebSocket socket, string text, CancellationToken abbruch)
    {
        // Only one SendAsync may run at a time on a ClientWebSocket; the semaphore keeps
        // concurrent requests in line.
        await _senden.WaitAsync(abbruch);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, abbruch);
        }
        finally
        {
            _senden.Release();
        }
    }

    public sealed record Quellfilter(string Name, string Art, JsonElement Einstellungen, bool An);

    public sealed record Mikrofonfilter(string Art, string Name, object Einstellungen);

    /// <summary>OBS hat den Websocket geschlossen — mit Schliesscode und Beschreibung.</summary>
    internal sealed partial class ObsGeschlossen : IOException
    {
        public int? Code { get; }
        public string Beschreibung { get; }
    }

    internal enum Wechselart
    {
        Keins = 0,
        SammlungBeginnt = 1,
        SammlungFertig = 2,
        ProfilBeginnt = 3,
        ProfilFertig = 4,
    }
}
