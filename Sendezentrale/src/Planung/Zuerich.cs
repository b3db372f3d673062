using System.Globalization;

namespace Sendezentrale.Planung;

/// <summary>Die Ortszeit der Planung (Zürich): Wochentage, der Montag einer Woche und Zeitpunkte
/// aus anderen Zeitzonen, etwa die von Twitch.</summary>
public static class Zuerich
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Zurich");

    private static readonly string[] Tage = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];

    /// <summary>Der Wochentag kurz: «Mo», «Di», …</summary>
    public static string Tag(DayOfWeek tag) => Tage[(int)tag];

    /// <summary>Der Montag, 00:00, der Woche des Zeitpunkts.</summary>
    public static DateTime Montag(DateTime zeitpunkt) => Planungslauf.Wochenbeginn(zeitpunkt);

    /// <summary>Ein Zeitpunkt als Zürcher Ortszeit.</summary>
    public static DateTime Ortszeit(DateTimeOffset zeitpunkt) => TimeZoneInfo.ConvertTime(zeitpunkt, Zone).DateTime;

    /// <summary>Kurz für Meldungen: «Mo 05.03. 19:30».</summary>
    public static string Kurz(DateTime zeitpunkt) =>
        Tag(zeitpunkt.DayOfWeek) + " " + zeitpunkt.ToString("dd.MM. HH:mm", CultureInfo.InvariantCulture);
}
