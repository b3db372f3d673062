using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Sendezentrale.Erkennung;

/// <summary>Eine Antwort: Text, Token, Fehler — und beim Abweisen die offene Grenze dazu.</summary>
public sealed record Kiantwort(int Status, string Text, int Eingabetoken, int Ausgabetoken,
    string Fehler = "", Kilimit? Limit = null)
{
    public bool Gut => Status is >= 200 and < 300;
    public bool Abgewiesen => Status == 429;
}

/// <summary>
/// Die Generative Language API. Der Schluessel reist im Kopf, die Antwort ist JSON nach Vertrag
/// — kein Freitext, den man zerpfluecken muesste.
/// </summary>
public sealed class Geminianfrage : IKianfrage
{
    private const string Grundadresse = "https://generativelanguage.googleapis.com/v1beta";
    private string schluessel;
    /// <summary>
    /// A single shared client serves every instance. Its two-minute timeout covers requests that
    /// carry several images.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public Geminianfrage(string schluessel) => this.schluessel = schluessel;

    public async Task<Kiantwort> FragenAsync(string modell, string anweisung, IReadOnlyList<byte[]> bilder, CancellationToken abbruch)
    {
        // If the key is empty or only whitespace, no request is sent. A 401 answer is built
        // locally instead.
        if (schluessel.Trim().Length == 0)
        {
            return new Kiantwort(401, string.Empty, 0, 0,
                Sprachen.Sprache.T("Kein Gemini-Schlüssel hinterlegt (⚙ Einstellungen → KI-Zugang)."));
        }
        // A leading "models/" is removed, ignoring case, because the address already supplies
        // "models/". This avoids a doubled path segment.
        var name = modell.Trim().StartsWith("models/", StringComparison.OrdinalIgnoreCase)
            ? modell.Trim()["models/".Length..] : modell.Trim();

        // Manche Modelle lassen das Denken nicht abschalten: dann ohne den Block nochmal.
        var antwort = await SendenAsync(name, Koerper(anweisung, bilder), abbruch);
        // Only a 400 whose message mentions "thinking" triggers a second request, and only one
        // retry is made. Any other failure is returned unchanged.
        if (antwort.Status == 400 && antwort.Fehler.Contains("thinking", StringComparison.OrdinalIgnoreCase))
            antwort = await SendenAsync(name, Koerper(anweisung, bilder, ohneDenken: false), abbruch);
        return antwort;
    }

    private async Task<Kiantwort> SendenAsync(string modell, string koerper, CancellationToken abbruch)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, $"{Grundadresse}/models/{modell}:generateContent");
        // The key goes in a request header, not the query string, and is trimmed the same way as
        // in the check above.
        anfrage.Headers.Add("x-goog-api-key", schluessel.Trim());
        anfrage.Content = new StringContent(koerper, Encoding.UTF8, "application/json");
        using var antwort = await Http.SendAsync(anfrage, abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        return Lesen((int)antwort.StatusCode, inhalt);
    }

    /// <summary>Anfragekoerper: die Anweisung vorn, danach die Bilder; die Antwort als JSON, hoechstens
    /// 256 Token. Solange <paramref name="ohneDenken"/> gilt, ist das Denken abgeschaltet.</summary>
    public static string Koerper(string anweisung, IReadOnlyList<byte[]> bilder, bool ohneDenken = true)
    {
        var teile = new List<object> { new { text = anweisung } };
        // Images follow the instruction in list order, each as base64 JPEG inline data. For guided
        // requests, their order is the image numbering the prompt refers to.
        teile.AddRange(bilder.Select(jpg => (object)new { inline_data = new { mime_type = "image/jpeg", data = Convert.ToBase64String(jpg) } }));
        // Temperature 0 and a JSON mime type keep replies repeatable and machine-readable. The
        // 256-token cap limits cost per request.
        var generation = ohneDenken
            ? new { temperature = 0, response_mime_type = "application/json", maxOutputTokens = 256, thinkingConfig = new { thinkingBudget = 0 } }
            : (object)new { temperature = 0, response_mime_type = "application/json", maxOutputTokens = 256 };
        return JsonSerializer.Serialize(new { contents = new[] { new { parts = teile } }, generationConfig = generation });
    }

    /// <summary>Antwort lesen: Text und Token aus <c>usageMetadata</c>; bei Fehlern der Grund und beim
    /// 429 die Grenze samt Nachricht.</summary>
    public static Kiantwort Lesen(int status, string inhalt)
    {
        if (status is >= 200 and < 300)
        {
            int ein = 0, aus = 0;
            try
            {
                using var doc = JsonDocument.Parse(inhalt);
                if (doc.RootElement.TryGetProperty("usageMetadata", out var nutzung))
                {
                    // Missing or non-Int32 counts are read as 0 by Zahl.
                    ein = Zahl(nutzung, "promptTokenCount");
                    // Denk-Token zaehlt mit: gedachte Tokens kosten gleich, auch wenn sie nicht im Text stehen.
                    aus = Zahl(nutzung, "candidatesTokenCount") + Zahl(nutzung, "thoughtsTokenCount");
                }
            }
            catch (JsonException) { /* Tokenzahlen fehlen: die Antwort zaehlt trotzdem */ }
            return new Kiantwort(status, Antworttext(inhalt), ein, aus);
        }
        // Non-success replies carry no text and no tokens. Only a 429 also parses the limit
        // information.
        return new Kiantwort(status, string.Empty, 0, 0, Fehlertext(inhalt),
            status == 429 ? Kilimit.Aus429(inhalt) : null);
    }

    /// <summary>Aus der Antwort der Text des ersten Kandidaten — in der Reihenfolge der Teile.</summary>
    internal static string Antworttext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            // A reply with no candidates comes back as an empty string, not an error. The caller
            // then finds no findings.
            if (!doc.RootElement.TryGetProperty("candidates", out var kandidaten) || kandidaten.GetArrayLength() == 0)
                return string.Empty;   // blockiert (Sicherheitsfilter) oder leer: eine Antwort ohne Kandidat.
            var kandidat = kandidaten[0];
            if (!kandidat.TryGetProperty("content", out var inhaltsteil) || !inhaltsteil.TryGetProperty("parts", out var teile))
                return string.Empty;
            var ausgabe = new StringBuilder();
            // Text parts are joined in order without separators. Parts that are not strings are
            // skipped.
            foreach (var teil in teile.EnumerateArray())
                if (teil.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                    ausgabe.Append(text.GetString());
            return ausgabe.ToString();
        }
        catch (JsonException) { return string.Empty; }
    }

    private static int Zahl(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.TryGetInt32(out var z) ? z : 0;

    /// <summary>Fehlertext aus der Antwort — die Meldung, sonst hoechstens 300 Zeichen des Bodys.</summary>
    private static string Fehlertext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            if (doc.RootElement.TryGetProperty("error", out var fehler) && fehler.TryGetProperty("message", out var m))
                return m.GetString() ?? inhalt;
        }
        catch (JsonException) { }
        // Example: a 1000-character non-JSON body is cut to its first 300 characters.
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }
}
