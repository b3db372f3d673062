using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Regie;

public sealed partial class ObsVerbindung
{
    /// <summary>Die Antwort einer Anfrage ohne responseData: ein leeres Objekt, damit TryGetProperty nicht wirft.</summary>
    private static readonly JsonElement OhneDaten = JsonSerializer.SerializeToElement(new { });

    /// <summary>
    /// Die Anfrage selbst: Request (op 6) mit eigener Kennung senden und auf die gleich
    /// gekennzeichnete RequestResponse (op 7) warten, die der Empfang in <see cref="_offen"/>
    /// einlöst. Liefert responseData; lehnt OBS ab, kommt <see cref="ObsFehler"/> mit dem Code aus
    /// requestStatus.
    /// </summary>
    /// <param name="istWechsel">Die Anfrage IST der Sammlungswechsel — sie wartet nicht auf die eigene Sperre.</param>
    /// <param name="frist">Wie lange auf die Antwort gewartet wird; ohne Angabe <see cref="Anfragefrist"/>.</param>
    /// <param name="rest">Wie lange höchstens auf einen laufenden Wechsel gewartet wird; ohne Angabe <see cref="Wechselfrist"/>.</param>
    public async Task<JsonElement> AnfragenAsync(string typ, object? daten, CancellationToken abbruch, bool istWechsel,
        TimeSpan? frist, TimeSpan? rest)
    {
        // Während eines Sammlungs- oder Profilwechsels nimmt OBS keine Befehle an — erst warten,
        // bis er fertig ist.
        if (!istWechsel && !await WechselAbwartenAsync(rest ?? Wechselfrist, abbruch))
            throw new TimeoutException(Sprache.T("OBS steckt noch im Wechsel der Szenensammlung — «{0}» wartet nicht länger.", typ));
        if (_socket is not { State: WebSocketState.Open } socket)
            throw new InvalidOperationException(Sprache.T(VerbindungGetrennt));
        var kennung = Guid.NewGuid().ToString("N");
        var warten = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _offen[kennung] = warten;
        var zeit = frist ?? Anfragefrist;
        try
        {
            // Endete der Empfang, bevor die Kennung eingetragen war, löst sie niemand mehr ein.
            if (_socket != socket)
                throw new InvalidOperationException(Sprache.T(VerbindungGetrennt));
            await SchreibenAsync(socket, Anfrage(typ, kennung, daten), abbruch);
            return Antwortdaten(typ, await warten.Task.WaitAsync(zeit, abbruch));
        }
        catch (TimeoutException ex)
        {
            throw new TimeoutException(Sprache.T("OBS hat auf «{0}» nicht binnen {1:0} s geantwortet.", typ, zeit.TotalSeconds), ex);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            throw new InvalidOperationException(Sprache.T(VerbindungGetrennt), ex);
        }
        finally
        {
            // A late answer to a timed-out or cancelled request finds no entry and is dropped.
            _offen.TryRemove(kennung, out _);
        }
    }

    /// <summary>Request (op 6); ohne Daten fehlt requestData ganz.</summary>
    internal static string Anfrage(string typ, string kennung, object? daten) =>
        JsonSerializer.Serialize(new
        {
            op = 6,
            d = daten == null
                ? (object)new { requestType = typ, requestId = kennung }
                : new { requestType = typ, requestId = kennung, requestData = daten }
        });

    /// <summary>responseData aus der Antwort (op 7) — oder <see cref="ObsFehler"/>, wenn requestStatus.result falsch ist.</summary>
    internal static JsonElement Antwortdaten(string typ, JsonElement d)
    {
        var status = d.GetProperty("requestStatus");
        if (status.TryGetProperty("result", out var ergebnis) && ergebnis.ValueKind == JsonValueKind.True)
            return d.TryGetProperty("responseData", out var daten) && daten.ValueKind == JsonValueKind.Object
                ? daten.Clone()
                : OhneDaten;
        var code = status.TryGetProperty("code", out var c) && c.TryGetInt32(out var zahl) ? zahl : 0;
        var kommentar = status.TryGetProperty("comment", out var k) ? k.GetString() ?? "" : "";
        throw new ObsFehler(code, kommentar.Trim().Length > 0
            ? kommentar.Trim()
            : Sprache.T("OBS lehnt «{0}» ab (Code {1}).", typ, code));
    }

    /// <summary>Die Tonspuren eines Eingangs: die genannten (1–6) an, die übrigen aus.</summary>
    public Task SpurenAsync(string eingang, IEnumerable<int> spuren, CancellationToken abbruch = default)
    {
        var an = spuren.ToHashSet();
        return AnfragenAsync("SetInputAudioTracks", new
        {
            inputName = eingang,
            inputAudioTracks = Enumerable.Range(1, 6).ToDictionary(s => s.ToString(CultureInfo.InvariantCulture), an.Contains)
        }, abbruch);
    }

    internal sealed partial class ObsGeschlossen
    {
        public ObsGeschlossen(int? code, string? beschreibung) : base(Schliessgrund(code, beschreibung ?? ""))
        {
            Code = code;
            Beschreibung = beschreibung ?? "";
        }
    }
}
