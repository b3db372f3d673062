namespace Sendezentrale.Overlay;

/// <summary>Die bekannten OBS-Quellarten der Bildquelle.</summary>
public static class Quellarten
{
    public const string Spiel = "game_capture";
    public const string Fenster = "window_capture";
    public const string Bildschirm = "monitor_capture";
    /// <summary>WASAPI-Aufnahme eines Programm-Prozesses.</summary>
    public const string Programmton = "wasapi_process_output_capture";

    /// <summary>
    /// Programmton is left out of this list because it is an audio source and not a kind of image
    /// source.
    /// </summary>
    public static readonly (string Kennung, string Anzeige)[] Alle =
    {
        (Spiel, "Spielaufnahme"),
        (Fenster, "Fensteraufnahme"),
        (Bildschirm, "Bildschirm"),
    };

    /// <summary>
    /// Der Anzeigename einer Quellart; unbekannte gelten als Spielaufnahme.
    /// </summary>
    public static string Text(string kennung)
        => Alle.FirstOrDefault(a => string.Equals(a.Kennung, kennung, StringComparison.OrdinalIgnoreCase)).Anzeige ?? "Spielaufnahme";
}
