using System.Net.Http;
using System.Text.Json;

namespace Sendezentrale.App;

/// <summary>
/// Welche Sprachmodelle der Schlüssel nutzen darf: GET /v1beta/models. Zeigt nur
/// GenerateContent-Modelle (https://ai.google.dev/api/models — Felder models[].name,
/// supportedGenerationMethods).
/// </summary>
public static class Geminimodelle
{
    private const string Grundadresse = "https://generativelanguage.googleapis.com/v1beta";
    public const string Standardmodell = "gemini-2.5-flash";

    /// <summary>Bewährte Namen, falls die Liste einmal nicht geholt werden kann.</summary>
    public static readonly IReadOnlyList<string> Vorauswahl = new[]
    {
        Standardmodell, "gemini-2.5-pro", "gemini-2.0-flash",
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<IReadOnlyList<string>> ModelleAsync(string schluessel, CancellationToken abbruch = default)
    {
        // One request with a large page size. Only this first page is read, since no page token is
        // followed.
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, $"{Grundadresse}/models?pageSize=1000");
        // Schlüssel im Kopf, nicht in der Adresse
        anfrage.Headers.Add("x-goog-api-key", schluessel.Trim());
        using HttpResponseMessage antwort = await Http.SendAsync(anfrage, abbruch);
        string inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        // The body is read before the status check so the error message can be included in the
        // exception.
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException($"Fehler {(int)antwort.StatusCode}: {Fehlertext(inhalt)}");
        using JsonDocument json = JsonDocument.Parse(inhalt);
        var namen = new List<string>();
        if (json.RootElement.TryGetProperty("models", out JsonElement modelle))
        {
            foreach (JsonElement modell in modelle.EnumerateArray())
            {
                // Nur echte Sprachmodelle — Bild- und Einbettungsmodelle tragen eigene Methodennamen.
                if (modell.TryGetProperty("supportedGenerationMethods", out JsonElement mg)
                    && !mg.EnumerateArray().Any(m => m.GetString() == "generateContent"))
                    continue;
                string name = modell.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? string.Empty : string.Empty;
                // The API returns "models/<id>". The bare id is kept, matching the form of
                // Standardmodell.
                if (name.StartsWith("models/", StringComparison.Ordinal)) name = name["models/".Length..];
                if (name.Length > 0) namen.Add(name);
            }
        }
        // Case-insensitive ordering for display. Duplicates are not removed.
        namen.Sort(StringComparer.OrdinalIgnoreCase);
        return namen;
    }

    /// <summary>Google antwortet bei Fehlern mit {"error":{"code":400,"message":"…","status":"…"}}.</summary>
    private static string Fehlertext(string inhalt)
    {
        try
        {
            using JsonDocument json = JsonDocument.Parse(inhalt);
            if (json.RootElement.TryGetProperty("error", out JsonElement fehler)
                && fehler.TryGetProperty("message", out JsonElement satz))
                return satz.GetString() ?? inhalt;
        }
        catch (JsonException) { /* kein JSON — die Antwort spricht für sich */ }
        // A body that is not JSON, or has no error.message, is shown raw, cut to 200 characters.
        return inhalt.Length <= 200 ? inhalt : inhalt[..200] + " …";
    }
}
