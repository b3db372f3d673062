namespace Sendezentrale.Overlay;

/// <summary>
/// Overlaymodi – in welchem Abschnitt der Sendung ein Fremdoverlay zu sehen ist.
/// </summary>
public static class Overlaymodi
{
    /// <summary>Vor dem Beginn der Sendung.</summary>
    public const string Start = "start";

    /// <summary>Die Einleitung.</summary>
    public const string Intro = "intro";

    /// <summary>Die laufende Sendung.</summary>
    public const string Live = "live";

    /// <summary>Die Pause.</summary>
    public const string Pause = "pause";

    /// <summary>Der Abschluss.</summary>
    public const string Ende = "ende";

    /// <summary>
    /// Matches trimmed and case-insensitive; null counts as empty and is never known.
    /// </summary>
    public static bool Bekannt(string? modus) => Alle.Any(m => m.Kennung.Equals((modus ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown id returns itself as its text, and null returns an empty string.
    /// </summary>
    public static string Text(string? kennung)
    => Alle.FirstOrDefault(m => m.Kennung.Equals((kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Text ?? kennung ?? string.Empty;

    /// <summary>Alle Modi mit Kennung und Anzeigetext.</summary>
    public static readonly (string Kennung, string Text)[] Alle =
    [
        (Start, "Stream startet bald"),
        (Intro, "Intro"),
        (Live, "Live"),
        (Pause, "Pause"),
        (Ende, "Danke"),
    ];
}
