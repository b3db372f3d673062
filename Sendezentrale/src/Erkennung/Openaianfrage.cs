using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Eine KI, die die OpenAI-Schnittstelle spricht (Swisscom myAI, OpenRouter, Ollama, LM Studio …):
/// <c>POST {Grundadresse}/chat/completions</c>, die Bilder als data-URL in der Nachricht, der
/// Schlüssel — falls einer da ist — als Bearer im Kopf. Ein Netzfehler kommt als Antwort ohne
/// Erfolg zurück, nicht als Ausnahme.
/// </summary>
public sealed class Openaianfrage : IKianfrage
{
    /// <summary>Ein gemeinsamer Client für alle Anfragen ohne eigenen Handler; die Frist setzt jede Anfrage selbst.</summary>
    private static readonly HttpClient Geteilt = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _adresse;
    private readonly string _schluessel;
    private readonly HttpClient _http;
    private readonly TimeSpan _frist;

    /// <param name="handler">Der Weg ins Netz; ohne ihn der gemeinsame Client.</param>
    /// <param name="frist">Wie lange eine Anfrage dauern darf; ohne Angabe zwei Minuten.</param>
    public Openaianfrage(string adresse, string schluessel, HttpMessageHandler? handler = null, TimeSpan? frist = null)
    {
        _adresse = Grundadresse(adresse);
        _schluessel = (schluessel ?? string.Empty).Trim();
        _http = handler is null ? Geteilt : new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        _frist = frist ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Die Grundadresse, an die <c>/chat/completions</c> und <c>/models</c> angehängt werden: ohne
    /// Schrägstrich am Ende, ohne mit eingefügten Endpunkt, und ohne Schema mit https (bei
    /// localhost http). Leer bleibt leer.
    /// </summary>
    public static string Grundadresse(string adresse)
    {
        var a = (adresse ?? string.Empty).Trim().TrimEnd('/');
        if (a.Length == 0) return string.Empty;
        foreach (var ende in new[] { "/chat/completions", "/models" })
            if (a.EndsWith(ende, StringComparison.OrdinalIgnoreCase)) a = a[..^ende.Length].TrimEnd('/');
        if (a.Contains("://", StringComparison.Ordinal)) return a;
        var lokal = a.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) || a.StartsWith("127.", StringComparison.Ordinal);
        return (lokal ? "http://" : "https://") + a;
    }

    public async Task<Kiantwort> FragenAsync(string modell, string anweisung, IReadOnlyList<byte[]> bilder, CancellationToken abbruch)
    {
        // Without pictures the message is plain text, which every compatible server understands;
        // pictures follow the instruction in list order, as the prompt numbers them.
        object inhalt = bilder.Count == 0
            ? anweisung
            : new object[] { new { type = "text", text = anweisung } }
                .Concat(bilder.Select(jpg => (object)new
                {
                    type = "image_url",
                    image_url = new { url = "data:image/jpeg;base64," + Convert.ToBase64String(jpg) },
                })).ToList();
        var koerper = JsonSerializer.Serialize(new
        {
            model = modell.Trim(),
            messages = new[] { new { role = "user", content = inhalt } },
            temperature = 0,
        });
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, _adresse + "/chat/completions")
        {
            Content = new StringContent(koerper, Encoding.UTF8, "application/json"),
        };
        var (status, text, warten) = await SendenAsync(anfrage, abbruch);
        return Lesen(status, text, modell, warten);
    }

    /// <summary>Eine Mini-Anfrage ans Modell: stehen Adresse, Schlüssel und Modellname?</summary>
    public Task<Kiantwort> PruefenAsync(string modell, CancellationToken abbruch = default)
        => FragenAsync(modell, "Antworte nur mit: OK", Array.Empty<byte[]>(), abbruch);

    /// <summary>
    /// Die Modelle, die die Adresse nennt (<c>GET /models</c>), in ihrer Reihenfolge. Wirft
    /// <see cref="InvalidOperationException"/> mit dem Grund, wenn keine Liste kommt.
    /// </summary>
    public async Task<List<string>> ModelleAsync(CancellationToken abbruch = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, _adresse + "/models");
        var (status, text, _) = await SendenAsync(anfrage, abbruch);
        if (status is < 200 or >= 300)
            throw new InvalidOperationException(status == 0 ? text : Sprachen.Sprache.T("Antwort {0}: {1}", status, Fehlertext(text)));
        var modelle = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("data", out var daten) && daten.ValueKind == JsonValueKind.Array)
                foreach (var eintrag in daten.EnumerateArray())
                    if (eintrag.ValueKind == JsonValueKind.Object && eintrag.TryGetProperty("id", out var id)
                        && id.ValueKind == JsonValueKind.String && id.GetString() is { Length: > 0 } name
                        && !modelle.Contains(name, StringComparer.OrdinalIgnoreCase))
                        modelle.Add(name);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(Sprachen.Sprache.T("Die Antwort ist keine Modellliste: {0}", Fehlertext(text)));
        }
        return modelle;
    }

    /// <summary>
    /// Schickt die Anfrage mit Schlüssel und Frist. Ein Netzfehler oder eine verstrichene Frist
    /// gibt Status 0 und den Grund als Text; nur der Abbruch des Aufrufers wirft.
    /// </summary>
    private async Task<(int Status, string Text, TimeSpan? Warten)> SendenAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
    {
        if (_adresse.Length == 0)
            return (0, Sprachen.Sprache.T("Keine Adresse für die OpenAI-kompatible KI eingetragen."), null);
        if (_schluessel.Length > 0)
            anfrage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _schluessel);
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        zeit.CancelAfter(_frist);
        try
        {
            using var antwort = await _http.SendAsync(anfrage, zeit.Token);
            var text = await antwort.Content.ReadAsStringAsync(zeit.Token);
            var warten = antwort.Headers.RetryAfter is { } ra
                ? ra.Delta ?? (ra.Date is { } bis ? bis - DateTimeOffset.UtcNow : null)
                : null;
            return ((int)antwort.StatusCode, text, warten);
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            return (0, Sprachen.Sprache.T("Keine Antwort binnen {0} Sekunden.", (int)_frist.TotalSeconds), null);
        }
        catch (HttpRequestException e)
        {
            return (0, e.Message, null);
        }
    }

    /// <summary>
    /// Antwort lesen: der Text der ersten Wahl und die Token aus <c>usage</c>; bei Fehlern der Grund,
    /// beim 429 die Grenze — mit «per day» in der Meldung als Tageslimit.
    /// </summary>
    public static Kiantwort Lesen(int status, string inhalt, string modell = "", TimeSpan? warten = null)
    {
        if (status is >= 200 and < 300)
        {
            string text = string.Empty;
            int ein = 0, aus = 0;
            try
            {
                using var doc = JsonDocument.Parse(inhalt);
                if (doc.RootElement.TryGetProperty("choices", out var wahl) && wahl.ValueKind == JsonValueKind.Array
                    && wahl.GetArrayLength() > 0 && wahl[0].TryGetProperty("message", out var nachricht)
                    && nachricht.TryGetProperty("content", out var teile))
                {
                    // The content is usually a string; some servers send a list of text parts.
                    text = teile.ValueKind == JsonValueKind.String
                        ? teile.GetString() ?? string.Empty
                        : teile.ValueKind == JsonValueKind.Array
                            ? string.Concat(teile.EnumerateArray()
                                .Where(t => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("text", out var x) && x.ValueKind == JsonValueKind.String)
                                .Select(t => t.GetProperty("text").GetString()))
                            : string.Empty;
                }
                if (doc.RootElement.TryGetProperty("usage", out var nutzung) && nutzung.ValueKind == JsonValueKind.Object)
                {
                    ein = Zahl(nutzung, "prompt_tokens");
                    aus = Zahl(nutzung, "completion_tokens");
                }
            }
            catch (JsonException) { /* kein JSON: eine Antwort ohne Text */ }
            return new Kiantwort(status, text, ein, aus);
        }
        if (status == 0) return new Kiantwort(0, string.Empty, 0, 0, inhalt);
        var fehler = Fehlertext(inhalt);
        Kilimit? limit = null;
        if (status == 429)
        {
            var proTag = fehler.Contains("per day", StringComparison.OrdinalIgnoreCase)
                || fehler.Contains("daily", StringComparison.OrdinalIgnoreCase)
                || fehler.Contains("RPD", StringComparison.Ordinal);
            limit = new Kilimit(proTag ? "RequestsPerDay" : "RequestsPerMinute", null, modell.Trim(), warten);
        }
        return new Kiantwort(status, string.Empty, 0, 0, fehler, limit);
    }

    private static int Zahl(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.TryGetInt32(out var z) ? z : 0;

    /// <summary>Die Meldung aus <c>error.message</c> (oder <c>error</c> als Text), sonst höchstens 300 Zeichen der Antwort.</summary>
    private static string Fehlertext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var fehler))
            {
                if (fehler.ValueKind == JsonValueKind.String) return fehler.GetString() ?? inhalt;
                if (fehler.ValueKind == JsonValueKind.Object && fehler.TryGetProperty("message", out var m)
                    && m.ValueKind == JsonValueKind.String)
                    return m.GetString() ?? inhalt;
            }
        }
        catch (JsonException) { }
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }
}
