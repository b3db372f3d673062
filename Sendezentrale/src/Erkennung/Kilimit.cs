namespace Sendezentrale.Erkennung;

/// <summary>
/// Reads one quota from a rate-limit reply; Wert is null when the reply names no usable number,
/// Warten when it gives no retry delay.
/// </summary>
public sealed record Kilimit(string QuotaId, int? Wert, string Modell, TimeSpan? Warten)
{
    public bool ProTag => QuotaId.Contains("PerDay", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for text that is not JSON, lacks error.details as an array, or holds neither a
    /// quota nor a retry delay.
    /// </summary>
    public static Kilimit? Aus429(string antwort)
    {
        try
        {
            using var dokument = System.Text.Json.JsonDocument.Parse(antwort);
            if (!dokument.RootElement.TryGetProperty("error", out var fehler) ||
                !fehler.TryGetProperty("details", out var einzelheiten) ||
                einzelheiten.ValueKind != System.Text.Json.JsonValueKind.Array) return null;

            TimeSpan? warten = null;
            var quoten = new List<Kilimit>();
            foreach (var glied in einzelheiten.EnumerateArray())
            {
                var art = glied.TryGetProperty("@type", out var tifwert) ? tifwert.GetString() ?? string.Empty : string.Empty;
                // The delay comes as seconds with an "s" suffix, e.g. "37.5s" gives 37.5 seconds;
                // invariant culture keeps the dot as decimal mark.
                if (art.EndsWith("RetryInfo", StringComparison.Ordinal) && glied.TryGetProperty("retryDelay", out var verzug))
                {
                    var wert = verzug.GetString();
                    if (wert != null && double.TryParse(wert.TrimEnd('s'),
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sekunden))
                        warten = TimeSpan.FromSeconds(sekunden);
                }
                if (art.EndsWith("QuotaFailure", StringComparison.Ordinal) && glied.TryGetProperty("violations", out var verstösse) &&
                    verstösse.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var verstoss in verstösse.EnumerateArray())
                    {
                        var id = verstoss.TryGetProperty("quotaId", out var kennung) ? kennung.GetString() ?? string.Empty : string.Empty;
                        int? wert = null;
                        if (verstoss.TryGetProperty("quotaValue", out var zahl))
                        {
                            // The quota number may arrive as a JSON number or as a string; values
                            // beyond int range stay null.
                            if (zahl.ValueKind == System.Text.Json.JsonValueKind.Number && zahl.TryGetInt32(out var nr)) wert = nr;
                            else if (zahl.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(zahl.GetString(),
                                         System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var text)) wert = text;
                        }
                        var modell = verstoss.TryGetProperty("quotaDimensions", out var mass) && mass.TryGetProperty("model", out var tim)
                            ? tim.GetString() ?? string.Empty : string.Empty;
                        // Violations without a quota id are dropped, so they can never become the
                        // counting quota.
                        if (id.Length > 0) quoten.Add(new Kilimit(id, wert, modell, null));
                    }
            }
            // Die tägliche Zahl ist die, die der Plan benennt; minutenweise und tokenweise Quoten erschöpfen sich anders.
            var zaehlt = quoten.FirstOrDefault(l => l.ProTag) ?? quoten.FirstOrDefault();
            // With no quota at all but a delay, an entry with empty id still carries the wait
            // time.
            return zaehlt is not null ? zaehlt with { Warten = warten } : warten.HasValue ? new Kilimit(string.Empty, null, string.Empty, warten) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
