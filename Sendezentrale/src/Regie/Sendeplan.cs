using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

/// <summary>Welcher geplante Stream gehört zu einem gerade laufenden Programmfenster?</summary>
public static class Sendeplan
{
    /// <summary>Wie viele Minuten nach dem Beginn ein Termin noch als fällig gilt.</summary>
    public const int NachfristMinuten = 15;
    /// <summary>Der Termin, der an den eben beendeten Stream <paramref name="vorher"/> anschließt: nicht abgesagt, nicht gestartet,
    /// nicht vorbei, nicht spontan, und sein Beginn liegt höchstens zehn Minuten vom Ende des vorherigen entfernt — der früheste
    /// davon. Ohne <paramref name="vorher"/> gibt es keinen Anschluss.</summary>
    public static Streamtermin? Anschluss(IEnumerable<Streamtermin> termine, Streamtermin? vorher, System.DateTime jetzt)
    {
        // The stream itself is excluded. The gap is checked both ways, so a follow-on may start up
        // to ten minutes before or after the previous one ends.
        if (vorher is null) return null;
        return termine
            .Where(t => t.Kennung != vorher.Kennung && !t.Abgesagt && t.GestartetAm is null && !t.Vorbei(jetzt) && t.Herkunft != "spontan"
                     && System.Math.Abs((t.Beginn - vorher.Ende).TotalMinutes) <= 10)
            .OrderBy(t => t.Beginn)
            .FirstOrDefault();
    }

    /// <summary>
    /// This is the earliest-beginning appointment inside the window. For example, a 20:00 start
    /// with a 5-minute lead and a 15-minute grace is due from 19:55 to 20:15, both ends included. A
    /// negative grace counts as zero.
    /// </summary>
    public static Streamtermin? Faellig(IEnumerable<Streamtermin> termine, System.DateTime jetzt,
        System.TimeSpan vorlauf, int nachfristMinuten = NachfristMinuten)
    {
        // The lead time is clamped to between zero and two hours, the same as for Startzeit.
        vorlauf = Begrenzt(vorlauf);
        var nachfrist = System.TimeSpan.FromMinutes(System.Math.Max(nachfristMinuten, 0));
        // «spontan» wird nie automatisch gestartet.
        return termine
            .Where(t => !t.Abgesagt && t.GestartetAm is null && t.Herkunft != "spontan"
                        && t.Beginn - vorlauf <= jetzt && jetzt <= t.Beginn + nachfrist)
            .OrderBy(t => t.Beginn)
            .FirstOrDefault();
    }

    /// <summary>
    /// Unlike the automatic checks, this one does not exclude «spontan», so spontaneous
    /// appointments still show as next.
    /// </summary>
    public static Streamtermin? Naechster(IEnumerable<Streamtermin> termine, System.DateTime jetzt)
        => termine.Where(t => !t.Abgesagt && t.GestartetAm is null && !t.Vorbei(jetzt)).OrderBy(t => t.Beginn).FirstOrDefault();

    /// <summary>Der zur Aufnahmezeit passende Termin: von <paramref name="vorlaufMinuten"/> vor dem Beginn bis
    /// <paramref name="nachlaufStunden"/> nach dem Ende; bei mehreren der mit dem nächstgelegenen Beginn.</summary>
    public static Streamtermin? ZurAufnahme(IEnumerable<Streamtermin> termine, System.DateTime aufnahmezeit,
        int vorlaufMinuten = 30, int nachlaufStunden = 4)
        => termine.Where(t => !t.Abgesagt && t.Beginn.AddMinutes(-System.Math.Max(vorlaufMinuten, 0)) <= aufnahmezeit
                              && aufnahmezeit <= t.Ende.AddHours(System.Math.Max(nachlaufStunden, 0)))
                  .OrderBy(t => (t.Beginn - aufnahmezeit).Duration()).FirstOrDefault();

    /// <summary>OBS-Vorbereitung fällig: nicht abgesagt, nicht spontan, noch nicht gestartet,
    /// innerhalb der konfigurierten Vorbereitungszeit vor dem Start.</summary>
    public static Streamtermin? ObsVorbereiten(IEnumerable<Streamtermin> termine, System.DateTime jetzt,
        System.TimeSpan vorlauf, System.TimeSpan obsVorlauf)
    {
        // The preparation window ends exclusively at the start time, so preparation stops as soon
        // as the start is due.
        if (obsVorlauf <= System.TimeSpan.Zero) return null; // Funktion aus
        return termine
            .Where(t => !t.Abgesagt && t.GestartetAm is null && t.Herkunft != "spontan"
                        && Startzeit(t, vorlauf) - Begrenzt(obsVorlauf) <= jetzt && jetzt < Startzeit(t, vorlauf))
            .OrderBy(t => t.Beginn)
            .FirstOrDefault();
    }

    /// <summary>Nächster kommender Stream, der noch nicht läuft.</summary>
    public static Streamtermin? Bevorstehend(IEnumerable<Streamtermin> termine, System.DateTime jetzt,
        System.TimeSpan vorlauf, System.TimeSpan fenster, int nachfristMinuten = NachfristMinuten)
        => termine.Where(t => !t.Abgesagt && t.GestartetAm is null
                              && Startzeit(t, vorlauf) - fenster <= jetzt && jetzt <= Startzeit(t, vorlauf).AddMinutes(System.Math.Max(nachfristMinuten, 0)))
                  .OrderBy(t => t.Beginn).FirstOrDefault();

    /// <summary>Tatsächlich geplante Startzeit für einen Termin.</summary>
    public static System.DateTime Startzeit(Streamtermin t, System.TimeSpan vorlauf) => t.Beginn - Begrenzt(vorlauf);
    /// <summary>
    /// This clamps to between 0 and 2 hours. For example, a 3-hour lead becomes 2 hours and a
    /// negative one becomes 0.
    /// </summary>
    private static System.TimeSpan Begrenzt(System.TimeSpan vorlauf)
        => vorlauf < System.TimeSpan.Zero ? System.TimeSpan.Zero
         : vorlauf > System.TimeSpan.FromHours(2) ? System.TimeSpan.FromHours(2) : vorlauf;

    /// <summary>Laufzeile: was steht bevor. <paramref name="automatikAn"/>: startet die Automatik sie selbst, oder
    /// muss der Start von Hand kommen?</summary>
    public static string Ankuendigung(Streamtermin? naechster, System.DateTime jetzt, System.TimeSpan vorlauf, bool automatikAn)
    {
        if (naechster is null) return Sendezentrale.Sprachen.Sprache.T("Kein Stream geplant — unter «02 Plan» einen Termin anlegen.");
        var zeit = Startzeit(naechster, vorlauf);
        // Seconds appear only when the start time is not on a full minute.
        string uhrzeit = zeit.Second == 0 ? $"{zeit:HH:mm}" : $"{zeit:HH:mm:ss}";
        var rest = zeit - jetzt;
        // Under an hour, minutes round up with a minimum of 1. For example, 30 s left shows "in 1
        // min" and 90 s shows "in 2 min". Zero or less shows "now".
        string wann = rest.TotalSeconds <= 0 ? Sendezentrale.Sprachen.Sprache.T("jetzt")
            : rest.TotalHours >= 24 ? Sendezentrale.Sprachen.Sprache.Zeit(zeit, "ddd dd.MM.", "ddd MM/dd") + " " + uhrzeit
            : rest.TotalHours >= 1 ? Sendezentrale.Sprachen.Sprache.T("{0} (in {1} h {2:00} min)", uhrzeit, (int)rest.TotalHours, rest.Minutes)
            : Sendezentrale.Sprachen.Sprache.T("{0} (in {1} min)", uhrzeit, System.Math.Max((int)System.Math.Ceiling(rest.TotalMinutes), 1));
        // In manual mode the text shows the appointment's beginning, not the lead-adjusted start
        // time.
        if (!automatikAn)
            return Sendezentrale.Sprachen.Sprache.T("«{0}» ist für {1} geplant. Automatik ist aus — START drückt den Knopf.",
                naechster.Titel, Sendezentrale.Sprachen.Sprache.Zeit(naechster.Beginn, "ddd dd.MM. HH:mm", "ddd MM/dd HH:mm"));
        return Sendezentrale.Sprachen.Sprache.T("«{0}» startet automatisch um {1} — {2} vor dem Beginn {3:HH:mm}.", naechster.Titel, wann,
            Sendezentrale.Einrichtung.Dauerformat.Kurz(Begrenzt(vorlauf)), naechster.Beginn);
    }
}
