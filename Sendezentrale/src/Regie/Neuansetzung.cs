using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.Regie;

/// <summary>
/// Was die Neuansetzung vom abgelaufenen Termin übernimmt — rein, ohne die Regiedatei zu berühren.
/// </summary>
public static class Neuansetzung
{
    /// <summary>So weit vor dem Start darf eine Aufnahme beginnen und gehört doch zur Sendung.</summary>
    public static readonly TimeSpan Vorlauf = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Der Beginn des neuen Termins. Der bisherige Beginn, solange die Sendung nicht gestartet
    /// ist und er noch mehr als zwei Minuten entfernt liegt, sonst in fünf Minuten,
    /// aufgerundet auf volle fünf Minuten.
    /// </summary>
    public static DateTime VorschlagBeginn(Streamtermin t, DateTime jetzt)
        => !t.GestartetAm.HasValue && t.Beginn > jetzt.AddMinutes(2) ? t.Beginn : Aufrunden(jetzt.AddMinutes(5), 5);

    /// <summary>Voll auf die Minute, dann hoch auf ein Vielfaches von <paramref name="minuten"/>.</summary>
    public static DateTime Aufrunden(DateTime zeit, int minuten)
    {
        // Seconds and ticks are cut off, and Kind is kept so local and UTC times stay as they
        // were.
        var voll = new DateTime(zeit.Year, zeit.Month, zeit.Day, zeit.Hour, zeit.Minute, 0, zeit.Kind);
        // Any leftover second pushes up to the next full minute. 10:02:30 becomes 10:03 and then
        // 10:05, while 10:05:00 stays as it is.
        if (voll < zeit) voll = voll.AddMinutes(1);
        // This works on the minute of the hour, and AddMinutes carries past the hour, so 10:58
        // becomes 11:00. A minuten of zero throws DivideByZeroException.
        int rest = voll.Minute % minuten;
        return rest == 0 ? voll : voll.AddMinutes(minuten - rest);
    }

    /// <summary>
    /// Die Aufnahmen, die zur gestarteten Sendung gehören — alles, was ab kurz vor dem
    /// Start bis jetzt angefangen hat.
    /// </summary>
    public static IReadOnlyList<Uploadauftrag> Aufnahmen(IEnumerable<Uploadauftrag> alle, Streamtermin t, DateTime jetzt)
    {
        // A show that never started owns no recordings.
        if (t.GestartetAm is not { } start) return Array.Empty<Uploadauftrag>();
        // Files with no readable time are skipped. Both ends are inclusive: a start at 20:00 takes
        // everything from 19:58 to now.
        return alle.Where(a => Aufnahmezeit.Ermitteln(a.Datei) is { } z && z >= start - Vorlauf && z <= jetzt).ToList();
    }

    /// <summary>Der neue Termin — noch nichts gestartet, wieder scharf.</summary>
    public static void Zuruecksetzen(Streamtermin t, DateTime neuerBeginn)
    {
        t.Beginn = neuerBeginn;
        // Clearing the start makes VorschlagBeginn and Aufnahmen treat the term as not started
        // again.
        t.GestartetAm = null;
        // A cancelled term comes back armed.
        t.Abgesagt = false;
    }

    /// <summary>Ob der neue Termin noch planbar ist — also in der Zukunft liegt. Getrennt von
    /// der Ausführung, damit es sich ohne Host prüfen lässt.</summary>
    public static bool Planbar(Streamtermin t, DateTime jetzt) => t.Beginn > jetzt.AddMinutes(1);
}
