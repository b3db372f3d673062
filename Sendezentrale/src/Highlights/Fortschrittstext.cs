using System.Globalization;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Die Zeile unter dem Fortschrittsbalken: wie weit, wie viel Prozent und wie lange noch.
/// </summary>
public static class Fortschrittstext
{
    /// <summary>Erst ab diesem Anteil wird die Restzeit geschätzt; davor schwankt sie zu sehr.</summary>
    public const double SchaetzenAb = 0.02;

    /// <summary>Und erst nach so vielen Sekunden Laufzeit.</summary>
    public const double SchaetzenNachSekunden = 3;

    /// <summary>
    /// «12:34 / 1:02:00 · 20 % · noch etwa 4 min» für Zeiten (<paramref name="zeit"/>), sonst
    /// «5 / 20 Schnipsel · 25 % · …». Die Restzeit ergibt sich aus der bisherigen Dauer.
    /// </summary>
    public static string Bauen(double wieWeit, double gesamt, bool zeit, string einheit, TimeSpan vergangen)
    {
        if (gesamt <= 0)
            return string.Empty;
        var anteil = Math.Clamp(wieWeit / gesamt, 0, 1);
        var teile = new List<string>();
        if (zeit)
        {
            teile.Add(Kampfmoment.Zeitstempel(Math.Clamp(wieWeit, 0, gesamt)) + " / " + Kampfmoment.Zeitstempel(gesamt));
            // With times the unit is a note of its own, such as "12 Ereignisse".
            if (einheit.Trim().Length > 0) teile.Add(einheit.Trim());
        }
        else
        {
            var stand = Zahl(Math.Clamp(wieWeit, 0, gesamt)) + " / " + Zahl(gesamt);
            teile.Add(einheit.Trim().Length > 0 ? stand + " " + einheit.Trim() : stand);
        }
        teile.Add(((int)Math.Floor(anteil * 100)).ToString(CultureInfo.InvariantCulture) + " %");
        if (anteil >= SchaetzenAb && anteil < 1 && vergangen.TotalSeconds >= SchaetzenNachSekunden)
            teile.Add(Rest(TimeSpan.FromSeconds(vergangen.TotalSeconds / anteil * (1 - anteil))));
        return string.Join(" · ", teile);
    }

    /// <summary>Die Restzeit grob: Sekunden unter einer Minute, dann Minuten, ab einer Stunde Stunden und Minuten.</summary>
    private static string Rest(TimeSpan rest)
        => rest.TotalSeconds < 60 ? Sprache.T("noch wenige Sekunden")
            : rest.TotalMinutes < 60 ? Sprache.T("noch etwa {0} min", (int)Math.Ceiling(rest.TotalMinutes))
            : Sprache.T("noch etwa {0} h {1} min", (int)rest.TotalHours, rest.Minutes);

    private static string Zahl(double wert)
        => Math.Round(wert, 1).ToString("0.#", CultureInfo.InvariantCulture);
}
