using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sendezentrale.Storage;

namespace Sendezentrale.Regie;

/// <summary>
/// Bilder nach einem Rezept von Jimeng (Volcengine, «visual»-Schnittstelle, Aufruf
/// <c>CVProcess</c>): das Rezept geht als Auftrag hin, das Bild kommt als Base64 zurück und wird im
/// Ordner «Startbilder» der Ablage gespeichert.
/// </summary>
/// <remarks>
/// Der Zugang ist ein Schlüsselpaar (Access Key ID, Secret Access Key); jede Anfrage wird damit
/// nach dem Volcengine-Verfahren (HMAC-SHA256) signiert.
/// </remarks>
public static class JimengClient
{
    private const string Adresse = "https://visual.volcengineapi.com";
    private const string Abfrage = "Action=CVProcess&Version=2022-08-31";
    private const string Region = "cn-north-1";
    private const string Dienst = "cv";
    private const string Inhaltstyp = "application/json";

    /// <summary>Das Modell: Jimeng-Allgemein 2.1, Text zu Bild.</summary>
    public const string Modell = "jimeng_high_aes_general_v21_L";

    /// <summary>Die Access Key ID; ohne Angabe aus der Umgebungsvariable <c>VOLC_ACCESSKEY</c>.</summary>
    public static string Schluessel { get; set; } = Environment.GetEnvironmentVariable("VOLC_ACCESSKEY") ?? string.Empty;

    /// <summary>Der Secret Access Key; ohne Angabe aus der Umgebungsvariable <c>VOLC_SECRETKEY</c>.</summary>
    public static string Geheimnis { get; set; } = Environment.GetEnvironmentVariable("VOLC_SECRETKEY") ?? string.Empty;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Erzeugt ein Bild im Querformat (16:9, hochgerechnet) nach dem Rezept und liefert den Pfad der
    /// Datei in «Startbilder» der Ablage.
    /// </summary>
    public static async Task<string> BildErzeugenNachRezeptAsync(string rezept, CancellationToken abbruch = default)
    {
        if (rezept.Trim().Length == 0)
            throw new ArgumentException(Sprachen.Sprache.T("Das Rezept ist leer."), nameof(rezept));
        if (Schluessel.Trim().Length == 0 || Geheimnis.Trim().Length == 0)
            throw new InvalidOperationException(Sprachen.Sprache.T("Kein Jimeng-Zugang hinterlegt (VOLC_ACCESSKEY und VOLC_SECRETKEY)."));

        var koerper = JsonSerializer.Serialize(new
        {
            req_key = Modell, prompt = rezept.Trim(), width = 512, height = 288, use_sr = true, return_url = false,
        });
        using var anfrage = Signiert(koerper, DateTime.UtcNow);
        using var antwort = await Http.SendAsync(anfrage, abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        var bild = BildAusAntwort(inhalt)
            ?? throw new InvalidOperationException($"Jimeng antwortet {(int)antwort.StatusCode}: {Fehlertext(inhalt)}");

        var ordner = Path.Combine(Ablage.Ordner, "Startbilder");
        Directory.CreateDirectory(ordner);
        // PNG and JPEG are told apart by their first bytes.
        var endung = bild.Length > 1 && bild[0] == 0xFF && bild[1] == 0xD8 ? ".jpg" : ".png";
        var datei = Path.Combine(ordner, $"jimeng-{DateTime.Now:yyyyMMdd-HHmmss}{endung}");
        await File.WriteAllBytesAsync(datei, bild, abbruch);
        return datei;
    }

    /// <summary>
    /// Die signierte Anfrage: Kopfzeilen content-type, host, x-content-sha256 und x-date, Bereich
    /// <c>Tag/Region/Dienst/request</c>, Schlüssel über HMAC-SHA256 aus Tag, Region, Dienst und «request».
    /// </summary>
    internal static HttpRequestMessage Signiert(string koerper, DateTime jetztUtc)
    {
        var zeit = jetztUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var tag = zeit[..8];
        var host = new Uri(Adresse).Host;
        var inhaltHash = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(koerper)));
        const string signiert = "content-type;host;x-content-sha256;x-date";
        var kopf = $"content-type:{Inhaltstyp}\nhost:{host}\nx-content-sha256:{inhaltHash}\nx-date:{zeit}\n";
        var kanonisch = $"POST\n/\n{Abfrage}\n{kopf}\n{signiert}\n{inhaltHash}";
        var bereich = $"{tag}/{Region}/{Dienst}/request";
        var zuSignieren = $"HMAC-SHA256\n{zeit}\n{bereich}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(kanonisch)))}";

        var k = Hmac(Encoding.UTF8.GetBytes(Geheimnis.Trim()), tag);
        k = Hmac(k, Region);
        k = Hmac(k, Dienst);
        k = Hmac(k, "request");
        var signatur = Hex(Hmac(k, zuSignieren));

        var anfrage = new HttpRequestMessage(HttpMethod.Post, Adresse + "/?" + Abfrage)
        {
            Content = new StringContent(koerper, Encoding.UTF8),
        };
        // Without a charset, so the header sent is the one signed.
        anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue(Inhaltstyp);
        anfrage.Headers.Add("X-Date", zeit);
        anfrage.Headers.Add("X-Content-Sha256", inhaltHash);
        anfrage.Headers.TryAddWithoutValidation("Authorization",
            $"HMAC-SHA256 Credential={Schluessel.Trim()}/{bereich}, SignedHeaders={signiert}, Signature={signatur}");
        return anfrage;
    }

    /// <summary>Das erste Bild einer erfolgreichen Antwort (code 10000); sonst null.</summary>
    internal static byte[]? BildAusAntwort(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var wurzel = doc.RootElement;
            if (!wurzel.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.Number || code.GetInt32() != 10000)
                return null;
            if (wurzel.TryGetProperty("data", out var daten) && daten.TryGetProperty("binary_data_base64", out var bilder)
                && bilder.ValueKind == JsonValueKind.Array)
                foreach (var b in bilder.EnumerateArray())
                    if (b.GetString() is { Length: > 0 } base64)
                        return Convert.FromBase64String(base64);
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Die Meldung des Dienstes («message» oder die des Zugangs), sonst der Anfang der Antwort.</summary>
    private static string Fehlertext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            var wurzel = doc.RootElement;
            if (wurzel.TryGetProperty("ResponseMetadata", out var meta) && meta.TryGetProperty("Error", out var fehler)
                && fehler.TryGetProperty("Message", out var text))
                return text.GetString() ?? inhalt;
            if (wurzel.TryGetProperty("message", out var meldung))
                return meldung.GetString() ?? inhalt;
        }
        catch (JsonException) { }
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }

    private static byte[] Hmac(byte[] schluessel, string text) => HMACSHA256.HashData(schluessel, Encoding.UTF8.GetBytes(text));

    private static string Hex(byte[] daten) => Convert.ToHexString(daten).ToLowerInvariant();
}
