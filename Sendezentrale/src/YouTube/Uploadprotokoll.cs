using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Sendezentrale.YouTube;

/// <summary>
/// Das Hochladen einer Videodatei über die wiederaufnehmbare Sitzung der Datenschnittstelle:
/// ein Aufruf nennt die Adresse, die Ziele, der folgende überträgt die Datei stückweise. Gehen
/// Verbindung oder ein Brocken unter den Händen fort, wird von der letzten bestätigten Stelle an
/// weitergemacht — nicht von vorn.
/// </summary>
public static class Uploadprotokoll
{
    public const string Adresse =
        "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status";

    /// <summary>16 MiB je Brocken, ein Vielfaches der von der Schnittstelle verlangten 256 KiB.</summary>
    public const int Block = 16 * 1024 * 1024;

    /// <summary>Die Kategorienkennung „Gaming“.</summary>
    public const string Kategorie = "20";

    /// <summary>
    /// Die Metadaten als JSON: der Titel höchstens hundert Zeichen, die Schlagwörter ergänzt und
    /// ohne Doppelte. Ohne Kennung, also beim Erstellen, kommen Sichtbarkeit und Kinderangabe hinzu.
    /// </summary>
    public static string Metadaten(Uploadauftrag a, string? kennung = null)
    {
        using var speicher = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(speicher))
        {
            schreiber.WriteStartObject();
            if (kennung is { Length: > 0 }) schreiber.WriteString("id", kennung);
            schreiber.WriteStartObject("snippet");
            // The length is counted in UTF-16 code units, not in visible characters.
            schreiber.WriteString("title", a.Titel.Length <= 100 ? a.Titel : a.Titel[..100]);
            schreiber.WriteString("description", a.Beschreibung);
            schreiber.WriteString("categoryId", Kategorie);
            schreiber.WriteStartArray("tags");
            // The caller's tags come first, so when the fixed tags differ only in case, the
            // caller's spelling is the one kept.
            foreach (var wort in a.Schlagwoerter.Concat(["Livestream", "Gaming"]).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                schreiber.WriteStringValue(wort);
            }
            schreiber.WriteEndArray();
            schreiber.WriteString("defaultLanguage", Sprachen.Sprache.ZuschauerEnglisch ? "en" : "de");
            schreiber.WriteEndObject();
            if (kennung is null or "")
            {
                schreiber.WriteStartObject("status");
                schreiber.WriteString(
                    "privacyStatus", a.Sichtbarkeit is "public" or "unlisted" or "private"
                        ? a.Sichtbarkeit : "public");
                schreiber.WriteBoolean("selfDeclaredMadeForKids", false);
                schreiber.WriteEndObject();
            }
            schreiber.WriteEndObject();
        }
        // The writer is disposed first so that it flushes everything into the memory stream before
        // it is read.
        return Encoding.UTF8.GetString(speicher.ToArray());
    }

    /// <summary>Die nächste zu sendende Stelle aus der Bestätigung der Schnittstelle.</summary>
    public static long NaechstePosition(HttpResponseMessage antwort)
    {
        if (!antwort.Headers.TryGetValues("Range", out var reste)) return 0;
        var bereich = reste.FirstOrDefault() ?? string.Empty;
        var schnitt = bereich.LastIndexOf('-');
        // The Range header reports the last byte received, e.g. "bytes=0-16777215" gives 16777216
        // as the next position. A missing or unreadable header means nothing is confirmed, so the
        // upload restarts at 0.
        return schnitt < 0 || !long.TryParse(bereich[(schnitt + 1)..], out var letzte)
            ? 0 : letzte + 1;
    }

    /// <summary>Die gemeldete Kennung aus dem Abschlusstext.</summary>
    public static string VideoIdLesen(string json)
    {
        try
        {
            using var dokument = JsonDocument.Parse(json);
            // A body that is not valid JSON, or has no id, yields an empty string instead of an
            // exception.
            return dokument.RootElement.TryGetProperty("id", out var kennung)
                ? (kennung.GetString() ?? string.Empty) : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Einen Satz hochladen; bei einem Abbruch je Versuch von der letzten bestätigten Stelle
    /// an — bis zu acht Versuche, dann ein Hinweis. Ein abgelaufener Zugangsschlüssel wird
    /// erneuert; eine verfallene Sitzung wird neu begonnen.
    /// </summary>
    public static async Task<string> HochladenAsync(HttpClient http, Uploadauftrag a,
        Stream daten, Func<bool, Task<string>> zugang, Action? sichern,
        IProgress<long>? fortschritt, CancellationToken abbruch)
    {
        // The size comes from the stream's length, and later Seek calls require a seekable stream
        // whose length does not change.
        a.Groesse = daten.Length;
        var token = await zugang(false);
        var versuch = 0;
        for (; ; versuch++)
        {
            try
            {
                if (a.UploadUrl.Length == 0)
                {
                    using var start = new HttpRequestMessage(HttpMethod.Post, Adresse);
                    start.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    start.Headers.TryAddWithoutValidation("X-Upload-Content-Length",
                        a.Groesse.ToString());
                    start.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "video/*");
                    start.Content = new StringContent(Metadaten(a), Encoding.UTF8, "application/json");
                    using var antwort = await http.SendAsync(start, abbruch);
                    // A refresh without waiting happens only on the very first attempt. A later
                    // 401 here counts as an ordinary failure.
                    if (antwort.StatusCode == System.Net.HttpStatusCode.Unauthorized && versuch == 0)
                    { token = await zugang(true); continue; }
                    if (!antwort.IsSuccessStatusCode)
                    {
                        var status = antwort.StatusCode;
                        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
                        throw new YouTubeFehler(status, inhalt);
                    }
                    a.UploadUrl = antwort.Headers.Location?.ToString()
                        ?? throw new InvalidOperationException("YouTube hat keine Upload-Adresse geliefert.");
                    // A new session has received nothing yet, so progress is reset and saved
                    // together with the new URL.
                    a.Hochgeladen = 0;
                    sichern?.Invoke();
                }
                else
                {
                    using var anfrage = new HttpRequestMessage(HttpMethod.Put, a.UploadUrl);
                    anfrage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    anfrage.Content = new System.Net.Http.ByteArrayContent(System.Array.Empty<byte>());
                    anfrage.Content.Headers.ContentLength = 0;
                    anfrage.Content.Headers.TryAddWithoutValidation(
                        "Content-Range", $"bytes */{a.Groesse}");
                    using var nachfassen = await http.SendAsync(anfrage, abbruch);
                    if (nachfassen.StatusCode == System.Net.HttpStatusCode.PermanentRedirect)
                    {
                        a.Hochgeladen = NaechstePosition(nachfassen);
                    }
                    else if (nachfassen.IsSuccessStatusCode)
                    {
                        a.VideoId = VideoIdLesen(await nachfassen.Content.ReadAsStringAsync(abbruch));
                        break;
                    }
                    else if (nachfassen.StatusCode is System.Net.HttpStatusCode.NotFound
                                                   or System.Net.HttpStatusCode.Gone)
                    {
                        // The session URL is no longer valid, so clearing it makes the next pass
                        // open a new session and upload from zero.
                        a.UploadUrl = string.Empty;
                        continue;
                    }
                    else if (nachfassen.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        token = await zugang(true);
                        if (versuch == 0) continue;
                        throw new HttpRequestException("Der Zugang wurde abgelehnt.", null, nachfassen.StatusCode);
                    }
                    else
                    {
                        var wert = nachfassen.StatusCode;
                        var wort = await nachfassen.Content.ReadAsStringAsync(abbruch);
                        throw new YouTubeFehler(wert, wort);
                    }
                }
                daten.Seek(a.Hochgeladen, SeekOrigin.Begin);
                var puffer = new byte[Block];
                while (a.Hochgeladen < a.Groesse)
                {
                    abbruch.ThrowIfCancellationRequested();
                    // The cast cannot overflow because the value is at most Block.
                    var laenge = (int)Math.Min(Block, a.Groesse - a.Hochgeladen);
                    var gelesen = 0;
                    while (gelesen < laenge)
                    {
                        var teil = await daten.ReadAsync(puffer.AsMemory(gelesen, laenge - gelesen), abbruch);
                        if (teil == 0) break;
                        gelesen += teil;
                    }
                    // A short read still sends what was read. Only reading nothing at all, while
                    // bytes are still expected, counts as a truncated file.
                    if (gelesen == 0) throw new IOException("Die Datei ist kürzer als gemeldet.");
                    using var stueck = new HttpRequestMessage(HttpMethod.Put, a.UploadUrl);
                    stueck.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    stueck.Content = new ByteArrayContent(puffer, 0, gelesen);
                    stueck.Content.Headers.ContentType = new MediaTypeHeaderValue("video/*");
                    stueck.Content.Headers.ContentLength = gelesen;
                    stueck.Content.Headers.TryAddWithoutValidation("Content-Range",
                        $"bytes {a.Hochgeladen}-{a.Hochgeladen + gelesen - 1}/{a.Groesse}");
                    using var antwort = await http.SendAsync(stueck, abbruch);
                    if (antwort.StatusCode == System.Net.HttpStatusCode.PermanentRedirect)
                    {
                        a.Hochgeladen = NaechstePosition(antwort);
                        // The server may confirm fewer bytes than were sent. Seeking back to the
                        // confirmed position resends the unconfirmed rest in the next piece
                        // instead of skipping it.
                        daten.Seek(a.Hochgeladen, SeekOrigin.Begin);
                        sichern?.Invoke();
                        fortschritt?.Report(a.Hochgeladen);
                        continue;
                    }
                    if (antwort.IsSuccessStatusCode)
                    {
                        a.Hochgeladen = a.Groesse;
                        a.VideoId = VideoIdLesen(await antwort.Content.ReadAsStringAsync(abbruch));
                        a.Fehler = string.Empty;
                        sichern?.Invoke();
                        fortschritt?.Report(a.Hochgeladen);
                        return a.VideoId;
                    }
                    if (antwort.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    { token = await zugang(true); break; }
                    // On a 5xx error the position is uncertain. Leaving the loop lets the next
                    // attempt ask for the confirmed position before sending again.
                    if ((int)antwort.StatusCode >= 500) break; // beim nächsten Versuch Fortschritt fragen
                    var wert2 = antwort.StatusCode;
                    var wort2 = await antwort.Content.ReadAsStringAsync(abbruch);
                    throw new YouTubeFehler(wert2, wort2);
                }
                // Reached after a 401 or 5xx break. If every byte was sent but no id came back,
                // this skips the delay so the next pass asks for the status. Every continue still
                // counts as an attempt.
                if (a.Hochgeladen >= a.Groesse && a.VideoId.Length == 0) continue;
            }
            catch (HttpRequestException ex) when (versuch < 8) { a.Fehler = ex.Message; }
            catch (TaskCanceledException) when (!abbruch.IsCancellationRequested && versuch < 8)
            { a.Fehler = "Zeitüberschreitung"; }
            // Attempts are numbered 0 to 8. From 8 on, the catch filters no longer apply, so
            // exceptions propagate and any pass that reaches this point throws.
            if (versuch >= 8)
                throw new InvalidOperationException("Der Upload bricht immer wieder ab — " + a.Fehler);
            a.Versuche++;
            sichern?.Invoke();
            // The wait grows by 5 seconds per attempt and is capped at 60, e.g. attempt 0 waits 5
            // s and attempt 11 would wait 60 s.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 5 * (versuch + 1))), abbruch);
        }
        return a.VideoId;
    }

}
