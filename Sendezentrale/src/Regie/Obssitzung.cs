namespace Sendezentrale.Regie;

/// <summary>Ein Zähler-Wert einer Sitzung: Teil, Ganzes, Anteil und die Zeile, aus der er stammt.</summary>
public sealed record Zaehlung(long Teil, long Ganz, double Prozent, string Zeile);

/// <summary>Ein Videokodierer einer Sitzung — der Name sagt seine Rolle.</summary>
public sealed record Kodiererinfo(string Name, string Art, int Breite, int Hoehe)
{
    /// <summary>H.264, H.265 oder AV1.</summary>
    public string Format =>
        Art.Contains("av1", StringComparison.OrdinalIgnoreCase) ? "AV1"
        : Art.Contains("265", StringComparison.OrdinalIgnoreCase)
            || Art.Contains("hevc", StringComparison.OrdinalIgnoreCase) ? "H.265" : "H.264";

    /// <summary>Stream, Aufnahme, Hochkant oder Twitch-Spur.</summary>
    public string Rolle =>
        Name.Contains("multitrack", StringComparison.OrdinalIgnoreCase) ? "Twitch-Spur"
        : Name.Contains("vertical", StringComparison.OrdinalIgnoreCase) ? "Hochkant"
        : Name.Contains("record", StringComparison.OrdinalIgnoreCase) ? "Aufnahme" : "Stream";
}

/// <summary>
/// Was das Prüfprogramm aus der Aufnahme einer OBS-Sitzung gelesen hat.
/// </summary>
public sealed class Obssitzung
{
    /// <summary>Die Aufnahme der Sitzung (@13.10).</summary>
    public string Datei { get; init; } = string.Empty;

    public bool OhneAdmin { get; set; }

    /// <summary>
    /// The times stay null until set, so a missing start or stop is not a real time.
    /// </summary>
    public DateTime? StreamStart { get; set; }
    public DateTime? StreamStopp { get; set; }
    public DateTime? AufnahmeStart { get; set; }
    public DateTime? AufnahmeStopp { get; set; }

    /// <summary>Die OBS-Fassung aus der ersten Zeile des Reports (@13.11).</summary>
    public string Fassung { get; set; } = string.Empty;

    /// <summary>Die Grafikkarte der Sitzung (@13.18).</summary>
    public string Grafikkarte { get; set; } = string.Empty;

    /// <summary>Die Verbindung ins Heimnetz: Leitung oder Wlan, als die Sitzung sie kennt (@13.19).</summary>
    public string Leitung { get; set; } = string.Empty;

    // Kodierer- und Grafikkarten-Zähler (@13.15), Netzzähler (@13.16)
    public Zaehlung? Kodierer { get; set; }
    /// <summary>
    /// These counters stay null until set, so a counter that was never read differs from one read
    /// as zero.
    /// </summary>
    public Zaehlung? Grafik { get; set; }
    public Zaehlung? Netz { get; set; }

    public int Neuverbindungen { get; set; }
    public int Tonpuffer { get; set; }
    public bool Wlan { get; set; }

    /// <summary>Die Spiellücke (@13.12).</summary>
    public double SpielLuecke { get; set; }

    /// <summary>
    /// The only store of encoder entries; Kodiererliste, Mehrspur and AufnahmeEigenerKodierer read
    /// it live. Rolle tests "multitrack", then "vertical", then "record", so a name with both
    /// "multitrack" and "record" counts as a Twitch track, and one with none as Stream. Format
    /// likewise falls back to H.264 for any type naming neither AV1 nor 265/HEVC.
    /// </summary>
    public List<Kodiererinfo> Videokodierer { get; } = new();

    /// <summary>Die gelesenen Kodierer in der Reihenfolge ihrer Zeilen (@13.17).</summary>
    public IReadOnlyList<Kodiererinfo> Kodiererliste => Videokodierer;

    /// <summary>Die Nebenspuren zur Twitch-Mehrspur (@13.14).</summary>
    public int Mehrspur => Videokodierer.Count(k => k.Rolle == "Twitch-Spur");

    /// <summary>Ob die Sitzung einen eigenen Kodierer für die Aufnahme hat (@13.16).</summary>
    public bool AufnahmeEigenerKodierer => Videokodierer.Any(k => k.Rolle == "Aufnahme");

    /// <summary>Die Hochkant-Angabe der Sitzung; steht sie im Report nicht, keine (@13.13).</summary>
    public string? Hochkant { get; set; }

    // Die Spielquelle (@13.23) und der Spielname der Sitzung.
    public string SpielQuelle { get; set; } = string.Empty;
    public string Spielname { get; set; } = string.Empty;
}
