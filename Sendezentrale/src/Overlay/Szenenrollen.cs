namespace Sendezentrale.Overlay;

/// <summary>
/// Die Rollen der Szenen einer Sendung: die Rolle bestimmt das Verhalten einer Szene.
/// </summary>
public static class Szenenrollen
{
    public const string Bild = "bild";
    public const string Start = "start";
    public const string Intro = "intro";
    public const string Live = "live";
    public const string Pause = "pause";
    public const string Ende = "ende";
    public const string Frei = "frei";

    /// <summary>
    /// Order here is the order used for listing and for FehlendeRollen; Text returns the second
    /// element as the display label, so these labels are what the user sees before translation.
    /// </summary>
    public static readonly (string Rolle, string Bezeichnung)[] Alle =
    [
        (Bild, "Thumbnail"),
        (Start, "Startbild"),
        (Intro, "Intro"),
        (Live, "Live"),
        (Pause, "Pause"),
        (Ende, "Ende"),
        (Frei, "Frei")
    ];

    /// <summary>
    /// Match ignores case and surrounding whitespace; null counts as empty and is never known.
    /// </summary>
    public static bool Bekannt(string rolle) => Alle.Any(r =>
        r.Rolle.Equals((rolle ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For an unknown role FirstOrDefault yields a default tuple with a null label, so the raw
    /// input is returned unchanged, or empty for null.
    /// </summary>
    public static string Text(string rolle) => Alle.FirstOrDefault(r =>
            r.Rolle.Equals((rolle ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Bezeichnung
        ?? rolle ?? string.Empty;

    /// <summary>
    /// Die Modus-Ansage einer Szene: Startbild-, Intro-, Live-, Pause- und Ende-Szenen sagen ihren
    /// Modus an; `bild` und `frei` ruehren den Modus nicht an.
    /// </summary>
    public static string? Modus(string rolle) => (rolle ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Start => Start,
        Intro => Intro,
        Live => Live,
        Pause => Pause,
        Ende => Ende,
        _ => null
    };
}
