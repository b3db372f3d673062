using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Die Server: Sendetermine als geplante Events und die Ankündigung per Webhook in einem Kanal,
/// beides über die <b>Bot-Schnittstelle</b> mit Bot-Token.
/// <br/>
/// Die Server-ID steht in <see cref="Einstellungen.DiscordServerId"/>. Eingeladen wird der Bot mit
/// den Rechten, die er braucht (<see cref="Einladung"/>): Events, Kanäle und Webhooks.
/// <br/>
/// Quellen: https://discord.com/developers/docs/resources/guild-scheduled-event ·
/// https://discord.com/developers/docs/resources/webhook
/// </summary>
public sealed class Discordserver : IZeitplanziel
{
    public const string Api = "https://discord.com/api/v10";
    public const long Rechte = 17_601_312_850_960;
    public const string Webhookname = "Sendezentrale";
    /// <summary>
    /// One client for all instances, reused across calls. Sixty seconds per request, each retry
    /// counted separately.
    /// </summary>
    static readonly HttpClient Gemeinsam = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The zone is looked up once at type load. If it is unknown there, the whole type fails to
    /// initialise.
    /// </summary>
    static readonly TimeZoneInfo Zuerich = TimeZoneInfo.FindSystemTimeZoneById("Europe/Zurich");

    /// <summary>Ein Textkanal des Servers — für die Ankündigung gibt man einen, statt eine Webhook-Adresse zu tippen.</summary>
    public sealed record Kanal(string Id, string Name, string Kategorie, int Position)
    {
        /// <summary>
        /// Two blanks around the dot separate name and category in the display.
        /// </summary>
        public string Anzeige => Kategorie.Length > 0 ? $"#{Name}  ·  {Kategorie}" : $"#{Name}";
    }

    private readonly Einstellungen einstellungen;
    private readonly HttpClient? eigenerClient;

    /// <summary>Bot-Gegenstelle auf einem Server. Ohne eigenes <paramref name="http"/> reist sie über das gemeinsame (testbar).</summary>
    public Discordserver(Einstellungen einstellungen, HttpClient? http = null)
    {
        this.einstellungen = einstellungen;
        eigenerClient = http;
    }

    /// <summary>
    /// Die Text- und Ankündigungskanäle des Servers, geordnet wie in der Kanalleiste.
    /// </summary>
    public async Task<List<Kanal>> KanaeleAsync(CancellationToken abbruch = default)
    {
        var (status, antwort) = await SendenAsync(HttpMethod.Get, $"/guilds/{Server}/channels", null, abbruch);
        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status, antwort));
        }
        return KanaeleLesen(antwort);
    }

    /// <summary>
    /// Name und Reihenfolge, wie die Kanalleiste sie zeigt: was außerhalb einer Kategorie steht, zu
    /// oberst, sonst nach der Reihenfolge der Kategorie, darin nach Position. Nur Text- und
    /// Ankündigungskanäle.
    /// </summary>
    internal static List<Kanal> KanaeleLesen(string json)
    {
        using JsonDocument inhalt = JsonDocument.Parse(json);
        // Every entry must carry "id", or GetProperty throws. Missing "type" becomes -1 and the
        // entry is dropped. Missing name, parent or position become empty or 0.
        var alle = inhalt.RootElement.EnumerateArray().Select(e => (
            Id: e.GetProperty("id").GetString() ?? string.Empty,
            Art: e.TryGetProperty("type", out var a) ? a.GetInt32() : -1,
            Name: e.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
            Parent: e.TryGetProperty("parent_id", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? string.Empty : string.Empty,
            Position: e.TryGetProperty("position", out var pos) && pos.TryGetInt32(out int wert) ? wert : 0)).ToList();
        // Kategorie ist der Kanal selbst (Art 4) — seine Reihenfolge und seinen Namen trägt er
        var kategorien = alle.Where(k => k.Art == 4).ToDictionary(k => k.Id, k => (k.Name, Reihenfolge: k.Position));
        // Uncategorised channels get order -1, so they sort above every category. The category's
        // order is looked up by its name, so two categories with the same name both take the order
        // of the first one found.
        return alle.Where(k => k.Art is 0 or 5).Select(k => new Kanal(k.Id, k.Name,
                kategorien.TryGetValue(k.Parent, out var k2) ? k2.Name : string.Empty,
                k.Position))
            .OrderBy(k => kategorien.Values.Where(v => v.Name == k.Kategorie).Select(v => v.Reihenfolge).DefaultIfEmpty(-1).First())
            .ThenBy(k => k.Position).ToList();
    }

    /// <summary>
    /// Einen Textkanal auf dem Server anlegen; zurück kommt er ohne Kategorie.
    /// </summary>
    public async Task<Kanal> KanalAnlegenAsync(string name, CancellationToken abbruch = default)
    {
        using MemoryStream puffer = new();
        using (var w = new Utf8JsonWriter(puffer))
        {
            w.WriteStartObject();
            // Surrounding blanks and leading '#' are removed, so " #news" becomes "news".
            w.WriteString("name", name.Trim().TrimStart('#'));
            w.WriteNumber("type", 0); // Textkanal
            w.WriteEndObject();
        }
        var (status, antwort) = await SendenAsync(HttpMethod.Post, $"/guilds/{Server}/channels", Encoding.UTF8.GetString(puffer.ToArray()), abbruch);
        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status, antwort));
        }
        using JsonDocument inhalt = JsonDocument.Parse(antwort);
        string id = inhalt.RootElement.GetProperty("id").GetString() ?? string.Empty;
        // If the answer lacks a name, the requested name is kept.
        string n = inhalt.RootElement.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? name : name;
        // A new channel is reported without category and with position 0, whatever the server put
        // it under.
        return new Kanal(id, n, string.Empty, 0);
    }

    /// <summary>
    /// Die Adresse eines Webhooks im gewählten Kanal: die des Webhooks namens <see cref="Webhookname"/>,
    /// wo er schon in diesem Kanal hängt, sonst wird er angelegt.
    /// </summary>
    public async Task<string> WebhookFuerKanalAsync(string kanalId, CancellationToken abbruch = default)
    {
        var (status, antwort) = await SendenAsync(HttpMethod.Get, $"/channels/{kanalId}/webhooks", null, abbruch);
        // The list is only searched on a successful answer. A reused webhook means repeated calls
        // do not pile up new webhooks in the channel.
        if (status is >= 200 and < 300 && WebhookAusListe(antwort) is { } vorhanden)
        {
            return vorhanden;
        }
        // A failed list request is reported rather than falling through to creation.
        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status, antwort));
        }
        // This name must stay equal to Webhookname, or WebhookAusListe never finds the created
        // webhook again and every call creates another.
        var (status2, antwort2) = await SendenAsync(HttpMethod.Post, $"/channels/{kanalId}/webhooks", "{\"name\":\"Sendezentrale\"}", abbruch);
        if (status2 is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status2, antwort2));
        }
        using JsonDocument neu = JsonDocument.Parse(antwort2);
        return Webhookadresse(neu.RootElement)
            ?? throw new InvalidOperationException(Sprache.T("Discord hat den Webhook ohne Adresse zurückgegeben."));
    }

    /// <summary>Die Sendezentralen-Adresse in einer Webhook-Liste — exakt der Name, nicht ihre Abarten.</summary>
    internal static string? WebhookAusListe(string json)
    {
        using JsonDocument inhalt = JsonDocument.Parse(json);
        foreach (JsonElement w in inhalt.RootElement.EnumerateArray())
        {
            if (w.TryGetProperty("name", out var nameEl) && nameEl.GetString() == Webhookname)
            {
                string? hier = Webhookadresse(w);
                if (hier is not null)
                {
                    return hier;
                }
            }
        }
        return null;
    }

    static string? Webhookadresse(JsonElement w)
    {
        // A non-empty "url" is taken as is. Otherwise the address is built from id and token.
        if (w.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String && u.GetString() is { Length: > 0 } direkt)
        {
            return direkt;
        }
        // Entries without a string token give null, so WebhookAusListe skips them and keeps
        // searching.
        return w.TryGetProperty("id", out var i) && w.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
            ? $"https://discord.com/api/webhooks/{i.GetString()}/{t.GetString()}"
            : null;
    }

    /// <summary>
    /// An injected client takes precedence, so tests can answer without a network.
    /// </summary>
    HttpClient Client => eigenerClient ?? Gemeinsam;
    string Token => EinstellungenSpeicher.Lesen(einstellungen.DiscordBotTokenGeschuetzt);
    string Server => einstellungen.DiscordServerId.Trim();

    public string Name => "Discord";

    /// <summary>Bot-Token und eine Server-ID sind da.</summary>
    public bool Angemeldet => einstellungen.DiscordBotTokenGeschuetzt.Length > 0 && Server.Length > 0;

    public bool KannAbsagen => true;

    public string Kennung(Streamtermin t) => t.DiscordKennung;
    public void Kennung(Streamtermin t, string wert) => t.DiscordKennung = wert;

    /// <summary>Der Link, mit dem man den Bot auf einen Server einlädt — mit den Rechten aus <see cref="Rechte"/>.</summary>
    public static string Einladung(string anwendungsId) => $"https://discord.com/oauth2/authorize?client_id={Uri.EscapeDataString(anwendungsId.Trim())}&scope=bot&permissions={Rechte}";

    /// <summary>
    /// Den Termin auf dem Server anlegen; zurück kommt die Event-Id.
    /// </summary>
    public Task<string> AnlegenAsync(Streamtermin t, CancellationToken abbruch)
        => AnlegenAsync(Discordwunsch.Aus(t, Auftritt.Aus(einstellungen)), abbruch);

    public Task<bool> AendernAsync(string kennung, Streamtermin t, CancellationToken abbruch)
        => AendernAsync(kennung, Discordwunsch.Aus(t, Auftritt.Aus(einstellungen)), abbruch);

    /// <summary>Ein Event anlegen — zurück kommt die Event-Id.</summary>
    public async Task<string> AnlegenAsync(Discordwunsch wunsch, CancellationToken abbruch = default)
    {
        // The picture is sent only on creation. Changes go out without it.
        var (status, antwort) = await SendenAsync(HttpMethod.Post, $"/guilds/{Server}/scheduled-events", Koerper(wunsch.Gekuerzt(), mitBild: true, status: null), abbruch);
        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status, antwort));
        }
        using JsonDocument inhalt = JsonDocument.Parse(antwort);
        return inhalt.RootElement.GetProperty("id").GetString() ?? string.Empty;
    }

    /// <summary>
    /// Ein bestehendes Event aktualisieren. <c>false</c>: Discord kennt es nicht mehr (404) oder hat
    /// die Änderung abgelehnt (400) und es ist gelöscht — der Aufrufer legt es dann neu an.
    /// </summary>
    public async Task<bool> AendernAsync(string kennung, Discordwunsch wunsch, CancellationToken abbruch = default)
    {
        var w = wunsch.Gekuerzt();
        // «status» nur mitschicken, wenn der Termin abgesagt ist: 4 heißt abgesagt
        var (status, antwort) = await SendenAsync(HttpMethod.Patch, $"/guilds/{Server}/scheduled-events/{kennung}",
            Koerper(w, mitBild: false, status: w.Abgesagt ? 4 : null), abbruch);
        if (status is >= 200 and < 300)
        {
            return true;
        }
        // 404 means the event is gone. The caller creates it anew.
        if (status == 404)
        {
            return false;
        }
        // A rejected cancellation is not deleted. It falls through to the exception, so a
        // cancelled event is never silently recreated.
        if (status == 400 && !w.Abgesagt)
        {
            // Abgelehnte Änderung: das Event löschen, damit es neu angelegt werden kann
            await LoeschenAsync(kennung, abbruch);
            return false;
        }
        throw new InvalidOperationException(Fehlertext(status, antwort));
    }

    /// <summary>Das Event löschen. Ein schon gelöschtes (404) gilt nicht als Fehler.</summary>
    public async Task<bool> LoeschenAsync(string kennung, CancellationToken abbruch)
    {
        // An empty or blank id means the event was never created, so there is nothing to delete.
        if (kennung.Trim().Length == 0)
        {
            return true;
        }
        var (status, antwort) = await SendenAsync(HttpMethod.Delete, $"/guilds/{Server}/scheduled-events/{kennung}", null, abbruch);
        // 404 counts as already deleted, so deleting twice is harmless.
        if (status is >= 200 and < 300 or 404)
        {
            return true;
        }
        throw new InvalidOperationException(Fehlertext(status, antwort));
    }

    /// <summary>Prüft Bot-Token und Server. Gibt den <b>Servernamen</b> zurück.</summary>
    public async Task<string> PruefenAsync(CancellationToken abbruch = default)
    {
        var (status, antwort) = await SendenAsync(HttpMethod.Get, $"/guilds/{Server}", null, abbruch);
        if (status is < 200 or >= 300)
        {
            throw new InvalidOperationException(Fehlertext(status, antwort));
        }
        using JsonDocument inhalt = JsonDocument.Parse(antwort);
        // Without a name in the answer, the server id stands in as the display.
        return inhalt.RootElement.TryGetProperty("name", out var name) ? name.GetString() ?? Server : Server;
    }

    /// <summary>
    /// Der JSON-Körper eines Events — ein externes Event (Stream-Link) nur für Servermitglieder.
    /// Das Titelbild kommt nur mit, wenn <c>mitBild</c> gesetzt ist.
    /// </summary>
    internal static string Koerper(Discordwunsch w, bool mitBild, int? status)
    {
        using var stream = new MemoryStream();
        using (var k = new Utf8JsonWriter(stream))
        {
            k.WriteStartObject();
            k.WriteString("name", w.Name);
            k.WriteString("description", w.Beschreibung);
            k.WriteString("scheduled_start_time", Utc(w.Beginn));
            k.WriteString("scheduled_end_time", Utc(w.Ende));
            k.WriteNumber("privacy_level", 2); // nur Server-Teilnehmer
            k.WriteNumber("entity_type", 3);   // extern (Stream-Link)
            k.WriteStartObject("entity_metadata");
            k.WriteString("location", w.Ort);
            k.WriteEndObject();
            if (status is { } s)
            {
                k.WriteNumber("status", s);
            }
            // The image is added only when a path is set, the file exists and it could be
            // converted. Otherwise the event goes without a picture.
            if (mitBild && w.Bildpfad is { Length: > 0 } bild && File.Exists(bild) && Titelbild(bild) is { } daten)
            {
                k.WriteString("image", daten);
            }
            k.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Die Ortszeit in UTC — die API will UTC, und der Termin ist Schweizer Zeit.
    /// </summary>
    internal static string Utc(DateTime ortszeit) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(ortszeit, DateTimeKind.Unspecified), Zuerich).ToString("yyyy-MM-ddTHH:mm:ss'Z'");

    /// <summary>
    /// Titelbild als data-URI, auf höchstens 1280 Pixel Breite verkleinert und als JPEG gespeichert.
    /// </summary>
    internal static string? Titelbild(string pfad)
    {
        try
        {
            using Image quelle = Image.FromFile(pfad);
            // Images narrower than 1280 keep their size and are never enlarged.
            int breite = Math.Min(1280, quelle.Width);
            // The height keeps the aspect ratio. Example: 1920×1080 gives breite 1280 and hoehe
            // round(1080 × 0.6667) = 720.
            int hoehe = (int)Math.Round(quelle.Height * (breite / (double)quelle.Width));
            using Bitmap flach = new(breite, hoehe);
            using (Graphics g = Graphics.FromImage(flach))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(quelle, 0, 0, breite, hoehe);
            }
            using MemoryStream jpeg = new();
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parameter = new System.Drawing.Imaging.EncoderParameters(1);
            parameter.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
            flach.Save(jpeg, codec, parameter);
            return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg.ToArray());
        }
        catch (Exception)
        {
            // Any failure, unreadable file or missing JPEG encoder alike, drops only the picture,
            // not the event.
            return null; // kein lesbares Bild — das Event geht ohne
        }
    }

    async Task<(int Status, string Antwort)> SendenAsync(HttpMethod art, string pfad, string? json, CancellationToken abbruch)
    {
        // At most three attempts. A third 429 is returned to the caller like any other status.
        for (int versuch = 1; ; versuch++)
        {
            using HttpRequestMessage anfrage = new(art, Api + pfad);
            // The token is read from the settings on every attempt, so a newly entered token
            // applies at once.
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bot", Token);
            // Discord verlangt einen Bot-User-Agent
            anfrage.Headers.UserAgent.ParseAdd("DiscordBot (https://bot-info.example, 1.0)");
            if (json is not null)
            {
                anfrage.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            using HttpResponseMessage antwort = await Client.SendAsync(anfrage, abbruch);
            // The body is read before the status check, because the wait time of a 429 sits in it.
            string text = await antwort.Content.ReadAsStringAsync(abbruch);
            if (antwort.StatusCode == HttpStatusCode.TooManyRequests && versuch < 3)
            {
                // The wait is held between 0.5 and 30 seconds. A missing or unreadable
                // "retry_after" means 2 seconds.
                double warten = Math.Clamp(Wartezeit(text), 0.5, 30);
                await Task.Delay(TimeSpan.FromSeconds(warten), abbruch);
                continue;
            }
            return ((int)antwort.StatusCode, text);
        }
    }

    static double Wartezeit(string json)
    {
        try
        {
            using JsonDocument inhalt = JsonDocument.Parse(json);
            // "retry_after" is read in seconds, fractions allowed.
            return inhalt.RootElement.TryGetProperty("retry_after", out var r) && r.TryGetDouble(out double wert) ? wert : 2;
        }
        catch (JsonException)
        {
            return 2;
        }
    }

    /// <summary>Eine lesbare Meldung zu einer Fehlerantwort von Discord.</summary>
    internal static string Fehlertext(int status, string antwort)
    {
        switch (status)
        {
            case 401:
                return Sprache.T("Discord: Das Bot-Token stimmt nicht (⚙ Discord → «Bot-Token» neu eintragen).");
            case 403:
                return Sprache.T("Discord: Der Bot darf das nicht — ist er auf dem Server und hat er die Rechte aus der Einladung (Events, Kanäle, Webhooks)? Im Dialog «Discord verbinden» den Bot neu einladen.");
            case 404:
                return Sprache.T("Discord: Server nicht gefunden — stimmt die Server-ID, und ist der Bot eingeladen?");
            // Only a 400 whose body mentions "maximum" is read as the event limit. Other 400s get
            // the generic text.
            case 400 when antwort.Contains("maximum", StringComparison.OrdinalIgnoreCase):
                return Sprache.T("Discord: Der Server hat schon 100 geplante Events — mehr lässt Discord nicht zu.");
        }
        // Other answers are cut to 200 characters plus "…", so a large error page does not flood
        // the message.
        return Sprache.T("Discord antwortet {0}: {1}", status, antwort.Length > 200 ? antwort.Substring(0, 200) + "…" : antwort);
    }
}
