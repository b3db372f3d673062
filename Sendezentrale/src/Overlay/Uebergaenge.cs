namespace Sendezentrale.Overlay;

/// <summary>
/// Die Uebergaenge der Programmszenen untereinander.
/// </summary>
public static class Uebergaenge
{
    /// <summary>
    /// Die Uebergangsarten als kurze Maschinennamen.
    /// </summary>
    public const string Schnitt = "schnitt";

    /// <summary>
    /// These values are matched after trimming and lowercasing in ObsArt, so stored values may
    /// differ in case.
    /// </summary>
    public const string Blende = "blende";

    public const string Stinger = "stinger";

    /// <summary>Die OBS-Bezeichnung der Art; `null` bei unbekannter Art.</summary>
    public static string? ObsArt(string uebergang) => (uebergang ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Schnitt => "cut_transition",
        Blende => "fade_transition",
        Stinger => "obs_stinger_transition",
        _ => null
    };

    /// <summary>Die Szenen mit Namen und der Rolle `live` oder `frei`.</summary>
    public static IReadOnlyList<Designszene> Umschaltbar(IEnumerable<Designszene> szenen) =>
        szenen.Where(s => s.Name.Trim().Length > 0 && (string.Equals(s.Rolle, Szenenrollen.Live, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Rolle, Szenenrollen.Frei, StringComparison.OrdinalIgnoreCase))).ToList();
}
