using System.Text.Json;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Was der KI-Anbieter an Rede- und Bildanfragen je Modell zugesteht und was bisher
/// abgerechnet wurde, damit der Lauf weiss, wann weitermachen noch Sinn hat.
/// </summary>
public sealed class Kikontingent
{
    /// <summary>Wo die verbleibende Zahl der Anfragen abzulesen ist, von Hand, weil der Anbieter sie nicht auskünftet.</summary>
    public const string Limitseite = "https://aistudio.google.com/rate-limit";

    /// <summary>Namensform der Datei je Lauf, neben den übrigen Ständen.</summary>
    public const string Dateiname = "ki-kontingent.json";

    /// <summary>
    /// Pazifikzeit, nach der der Rechnungstag auf null läuft: gesucht unter dem Windows-Namen
    /// und unter dem amtlichen Namen; fehlen beide, gilt fest UTC-8.
    /// </summary>
    private static TimeZoneInfo? _pazifik;

    /// <summary>
    /// Looked up once and then kept for every later call.
    /// </summary>
    public static TimeZoneInfo Pazifik => _pazifik ??= Zone();

    private static TimeZoneInfo Zone()
    {
        // The Windows name is tried first, then the IANA name, so both kinds of system find the
        // zone.
        foreach (var kennung in new[] { "Pacific Standard Time", "America/Los_Angeles" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(kennung); }
            catch (Exception fehl) when (fehl is TimeZoneNotFoundException or InvalidTimeZoneException) { continue; }
        }
        // This fallback has no daylight saving, so in summer the day boundary is an hour off from
        // real Pacific time.
        return TimeZoneInfo.CreateCustomTimeZone("UTC-8", TimeSpan.FromHours(-8), "UTC-8", "UTC-8");
    }

    /// <summary>
    /// Schlüssel des Rechnungstages für die gegebene Modellkennung: bei OpenAI der örtliche
    /// Kalendertag, bei jedem anderen Anbieter der Tag in Pazifikzeit.
    /// </summary>
    public static string Tag(string modell, DateTime utc) =>
        modell.StartsWith(OpenAiVorsilbe, StringComparison.OrdinalIgnoreCase)
            ? DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime()
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : Tag(utc);

    /// <summary>Schlüssel des Rechnungstages, nach dem der Anbieter den Vorrat neu stellt.</summary>
    public static string Tag(DateTime utc) => TimeZoneInfo
        .ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Pazifik)
        .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Beginn des nächsten Rechnungstages in UTC, für die Frage, wann eine gewartete Zahl neu stehen soll.</summary>
    public static DateTime NaechsterNeubeginn(DateTime utc)
    {
        var ort = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Pazifik);
        // The local midnight is converted back through the zone, e.g. 2:00 UTC in winter is 18:00
        // the day before in Pacific time, giving 8:00 UTC of that day.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(ort.Date.AddDays(1), DateTimeKind.Unspecified), Pazifik);
    }

    /// <summary>Voranstellung, mit der ein aufgelöster Modellname unter dem Rechnungsort des OpenAI-Anbieters geführt wird.</summary>
    public const string OpenAiVorsilbe = "openai:";

    /// <summary>
    /// Keys compare without case; loading rebuilds the dictionary because the deserializer does not
    /// keep this comparer.
    /// </summary>
    public Dictionary<string, Modellstand> Modelle { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public sealed class Modellstand
    {
        public int? ProTag { get; set; }
        public DateTime? Gemeldet { get; set; }
        public int Gestellt { get; set; }
        public int Abgewiesen { get; set; }
        public string QuotaId { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
    }

    /// <summary>
    /// Counts one sent request against today's counter of the model, resetting it first if the day
    /// has changed.
    /// </summary>
    public void Gestellt(string modell, DateTime utc)
    {
        var stand = Stand(modell, utc);
        stand.Gestellt++;
    }

    /// <summary>
    /// Only a daily quota updates the limit; minute or token quotas count as a refusal but leave
    /// ProTag alone.
    /// </summary>
    public void Abgewiesen(string modell, DateTime utc, Kilimit? limit)
    {
        var stand = Stand(modell, utc);
        stand.Abgewiesen++;
        if (limit is { ProTag: true })
        {
            stand.QuotaId = limit.QuotaId;
            // A missing or non-positive number keeps the limit reported earlier.
            if (limit.Wert is > 0) stand.ProTag = limit.Wert;
            stand.Gemeldet = utc;
        }
    }

    /// <summary>Was für heute gilt: die Obergrenze (leer, solange keine gemeldet ist), die gestellten und abgewiesenen Anfragen und die Kennung der Quote.</summary>
    public (int? Wert, int Gestellt, int Abgewiesen, string QuotaId) Heute(string modell, DateTime utc)
    {
        var stand = Stand(modell, utc);
        return (stand.ProTag, stand.Gestellt, stand.Abgewiesen, stand.QuotaId);
    }

    /// <summary>
    /// Creates the model entry on first use and zeroes both counters when the billing day changes;
    /// ProTag and QuotaId survive the reset.
    /// </summary>
    private Modellstand Stand(string modell, DateTime utc)
    {
        var schlüssel = Name(modell);
        if (!Modelle.TryGetValue(schlüssel, out var stand))
            Modelle[schlüssel] = stand = new Modellstand();
        // The stripped name is passed on, so an "openai:" prefix still selects the local calendar
        // day.
        var heute = Tag(schlüssel, utc);
        if (stand.Tag != heute)
        {
            stand.Tag = heute;
            stand.Gestellt = 0;
            stand.Abgewiesen = 0;
        }
        return stand;
    }

    /// <summary>Schlüssel ohne die Vorsilbe „models/“, damit beide Namensformen gleich zählen.</summary>
    private static string Name(string modell)
    {
        var ort = modell.Trim();
        return ort.StartsWith("models/", StringComparison.OrdinalIgnoreCase) ? ort["models/".Length..] : ort;
    }

    private static readonly JsonSerializerOptions Form = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty state instead of an exception.
    /// </summary>
    public static Kikontingent Laden(string datei)
    {
        try
        {
            if (File.Exists(datei))
            {
                var geladen = JsonSerializer.Deserialize<Kikontingent>(File.ReadAllText(datei));
                if (geladen is not null)
                {
                    geladen.Modelle = new Dictionary<string, Modellstand>(geladen.Modelle, StringComparer.OrdinalIgnoreCase);
                    return geladen;
                }
            }
        }
        catch (Exception fehl) when (fehl is JsonException or IOException) { }
        return new Kikontingent();
    }

    public void Speichern(string datei)
    {
        // Creates the folder first so the first save of a run does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
        File.WriteAllText(datei, JsonSerializer.Serialize(this, Form));
    }
}
