using System.Text.Json.Serialization;

namespace Sendezentrale.Highlights;

/// <summary>
/// Ein von der Entdeckung ausgewiesener Zeitpunkt in der Aufnahme.
/// </summary>
public sealed class Kampfmoment
{
    public string Bild { get; set; } = string.Empty;
    public double Sekunde { get; set; }
    public Momentart Art { get; set; }
    public bool Genommen { get; set; } = true;

    public string Quelle { get; set; } = string.Empty;
    public const string VonHandQuelle = "von Hand";

    public string Ereignis { get; set; } = string.Empty;
    public string Ausgang { get; set; } = string.Empty;
    public string Karte { get; set; } = string.Empty;

    public int Sicherheit { get; set; }
    public string Signal { get; set; } = string.Empty;
    public double? Von { get; set; }
    public double? Bis { get; set; }

    [JsonIgnore]
    public bool VonHand => Quelle == VonHandQuelle;

    public int ShortNummer { get; set; }

    public bool Getrennt { get; set; }

    public bool KeinDoppel { get; set; }

    [JsonIgnore]
    public bool Rundengrenze => Art is Momentart.Rundenende or Momentart.Rundenbeginn;

    [JsonIgnore]
    public bool ImVideo => Genommen && Art is not Momentart.Rundenbeginn;

    /// <summary>
    /// Manual Von takes precedence over Sekunde minus the clamped SekundenVor. The start is never
    /// below 0, so a moment at second 4 with 6 before starts at 0.
    /// </summary>
    public double Anfang(Highlightplan plan) => Math.Max(0, Von ?? Sekunde - plan.Gebaendigt().SekundenVor);
    /// <summary>
    /// The clip always lasts at least one second past Anfang, even if Bis lies before it. At
    /// Sekunde 100 with the defaults, the clip runs from 94 to 103.
    /// </summary>
    public double Ende(Highlightplan plan) => Math.Max(Anfang(plan) + 1, Bis ?? Sekunde + plan.Gebaendigt().SekundenNach);
    public double Dauer(Highlightplan plan) => Ende(plan) - Anfang(plan);

    public string Zeit => Zeitstempel(Sekunde);

    public static string Zeitstempel(double sekunde)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, sekunde));
        // Uses h:mm:ss from one hour upward and m:ss below that. For example, 3725 seconds gives
        // "1:02:05" and 65 seconds gives "1:05".
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}";
    }

    public override string ToString() => $"{Zeit} {Ereignisart.NameVon(this)} ({Sicherheit} %)";
}
