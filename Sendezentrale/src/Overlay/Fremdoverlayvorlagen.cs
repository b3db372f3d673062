namespace Sendezentrale.Overlay;

/// <summary>
/// Vorlagen für verbreitete Fremdoverlays mit ihren üblichen lokalen Adressen:
/// RaceLab (localhost:8080/ui/#/overlays/layout), GoFast (127.0.0.1:5000/preset/IRacing),
/// SimDash (localhost:8397/overlay.html?profil=stream).
/// </summary>
public static class Fremdoverlayvorlagen
{
    /// <summary>Vorlage für RaceLab.</summary>
    public static Fremdoverlay RaceLab() => new()
    {
        Name = "RaceLab",
        Adresse = "http://localhost:8080/ui/#/overlays/layout",
        Modi = Overlaymodi.Live,
    };

    /// <summary>Vorlage für GoFast.</summary>
    public static Fremdoverlay GoFast() => new()
    {
        Name = "GoFast",
        Adresse = "http://127.0.0.1:5000/preset/IRacing",
        Modi = Overlaymodi.Live,
    };

    /// <summary>Vorlage für SimDash.</summary>
    public static Fremdoverlay LmuDash() => new()
    {
        Name = "SimDash",
        Adresse = "http://localhost:8397/overlay.html?profil=stream",
        Modi = Overlaymodi.Live,
    };

    /// <summary>Alle Vorlagen.</summary>
    public static IReadOnlyList<Fremdoverlay> Alle() => [RaceLab(), GoFast(), LmuDash()];
}
