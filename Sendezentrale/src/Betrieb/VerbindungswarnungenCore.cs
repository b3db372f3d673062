using Sendezentrale.Sprachen;

namespace Sendezentrale.Betrieb;

/// <summary>Der Zustand eines Dienstes: eingerichtet, angemeldet, und ein etwaiger Fehler.</summary>
public sealed record Dienststand(
    string Name,
    bool Konfiguriert,
    bool Angemeldet,
    string? Fehler = null);

/// <summary>
/// Was der Zustand eines Dienstes für den Start heißt.
/// </summary>
/// <param name="Dienst">Der, an dem es liegt — <c>Twitch</c> oder <c>YouTube</c>.</param>
/// <param name="Text">Ein Satz, der das Problem benennt.</param>
/// <param name="Rat">Der nächste Griff dazu.</param>
public sealed record Startwarnung(
    string Dienst,
    string Text,
    string Rat);

/// <summary>
/// Macht aus dem Zustand der eingerichteten Dienste Warnungen für den Start.
/// </summary>
public static class Verbindungswarnungen
{
    public const string Twitch = "Twitch";
    public const string YouTube = "YouTube";

    /// <summary>
    /// Zu eingerichteten Diensten, die nicht nutzbar sind, eine Zeile — weil
    /// niemand angemeldet ist oder die Anmeldung nicht mehr gilt.
    /// <para>
    /// Bewusst nur eingerichtete: ein Dienst, der gar nicht eingerichtet ist,
    /// ergibt keine Warnung.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Startwarnung> Fuer(params Dienststand[] dienste)
        => (dienste ?? Array.Empty<Dienststand>()).Select(Warnung).OfType<Startwarnung>().ToList();

    private static Startwarnung? Warnung(Dienststand d)
    {
        // Null entries and services that are not configured produce no warning.
        if (d is null || !d.Konfiguriert)
            return null;
        // A missing login is reported before any error text, so a service with both only warns
        // about the login.
        if (!d.Angemeldet)
            return new Startwarnung(d.Name,
                Sprache.T("{0} ist eingerichtet, aber es ist niemand angemeldet.", d.Name),
                d.Name == YouTube
                    ? Sprache.T("⚙ Einstellungen → Kanäle: bei {0} anmelden. Ohne Anmeldung bleibt der Zeitplan leer und die Aufnahme wartet mit dem Upload.", d.Name)
                    : Sprache.T("⚙ Einstellungen → Kanäle: bei {0} anmelden. Ohne Anmeldung bleibt der Zeitplan leer.", d.Name));
        // Whitespace-only error text is treated as no error.
        if (!string.IsNullOrWhiteSpace(d.Fehler))
            return new Startwarnung(d.Name,
                Sprache.T("Die Anmeldung bei {0} gilt nicht mehr: {1}", d.Name, Kurz(d.Fehler!)),
                Rat(d.Name));
        return null;
    }

    private static string Rat(string dienst) => dienst == YouTube
        ? Sprache.T("⚙ Einstellungen → Kanäle: bei YouTube neu anmelden. Verfällt die Anmeldung immer wieder nach etwa einer Woche, steht der Google-OAuth-Client noch auf «Testing» — in der Google-Cloud-Konsole auf «In Produktion» stellen.")
        : Sprache.T("⚙ Einstellungen → Kanäle: bei {0} neu anmelden.", dienst);

    /// <summary>
    /// Den Grund auf eine Zeile gekürzt: Zeilenumbrüche und doppelte
    /// Leerzeichen fallen weg, ein zu langer Text endet mit «…».
    /// </summary>
    public static string Kurz(string fehler, int hoechstens = 120)
    {
        var einzeln = (fehler ?? string.Empty).ReplaceLineEndings(" ").Trim();
        // Repeats until no double space remains, so runs of any length collapse to one.
        while (einzeln.Contains("  ", StringComparison.Ordinal))
            einzeln = einzeln.Replace("  ", " ", StringComparison.Ordinal);
        if (einzeln.Length == 0)
            return Sprache.T("unbekannter Grund");
        return einzeln.Length <= hoechstens
            ? einzeln
            : einzeln[..(hoechstens - 1)].TrimEnd() + "…";
    }
}
