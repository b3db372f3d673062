using System.Globalization;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>Ein wählbarer Lauf: Serienlauf plus Kopf seiner Serie.</summary>
public sealed record Laufwahl(Serie Serie, Serienlauf Lauf)
{
    /// <summary>
    /// Short label of series name and run number; unlike Anzeige it has no fallback when the name
    /// is blank.
    /// </summary>
    public string Kurz => $"{Serie.Name.Trim()} R{Lauf.Nr}";

    public string Anzeige
    {
        get
        {
            // Name falls back to the translated series kind when blank; the run count comes from
            // the series, so "3/8" counts cancelled runs too.
            List<string> teile = [
                Serie.Name.Trim().Length > 0 ? Serie.Name.Trim() : Sprache.T(Serienart.Anzeige(Serie.Art)),
                $"{Sprache.T(Serienart.Laufname(Serie.Art))} {Lauf.Nr}/{Serie.Laeufe.Count}",
                Lauf.Beginn.ToString(Sprache.IstEnglisch ? "MM/dd h:mm tt" : "dd.MM. HH:mm",
                    CultureInfo.InvariantCulture)];
            // Track and result state are appended only when present, so the label has three to
            // five parts.
            if (Lauf.Strecke.Trim().Length > 0)
            {
                teile.Add(Lauf.Strecke.Trim());
            }
            if (Lauf.Ergebnis is { } e)
            {
                teile.Add(Sprache.T(e.Bestaetigt ? "✓ Ergebnis": "Entwurf"));
            }
            return string.Join(" · ", teile);
        }
    }

    public override string ToString() => Anzeige;
}

/// <summary>Der Lauf, unter dem eine Sitzung steht.</summary>
public static class Ranglistenziel
{
    public static readonly TimeSpan Vorlauf = TimeSpan.FromMinutes(30), Nachlauf = TimeSpan.FromHours(3);

    /// <summary>Alle nicht abgesagten Läufe der Planung, offene vor bestätigten, dann der zeitnächste.</summary>
    public static IReadOnlyList<Laufwahl> Laeufe(Planungsdaten planung, DateTime? zeitpunkt, DateTime jetzt)
    {
        DateTime bezug = zeitpunkt ?? jetzt;
        // Unconfirmed runs sort first, then by minutes from the session time or now; both keys
        // keep a tie's order from Serien.
        return [.. planung.Serien
            .SelectMany(s => s.Laeufe.Where(l => !l.Abgesagt).Select(l => new Laufwahl(s, l)))
            .OrderBy(w => w.Lauf.Ergebnis?.Bestaetigt == true ? 1 : 0)
            .ThenBy(w => Math.Abs((w.Lauf.Beginn - bezug).TotalMinutes))];
    }

    /// <summary>Der Lauf, unter dem eine Sitzung stehen wird: ein an ihm vorbestimmter Termin folgt
    /// der Kennung, sonst derjenige, in dessen Fenster die Zeit fällt (30 Minuten vor Beginn bis
    /// drei Stunden nach seinem Ende), der zeitnächste zuerst.</summary>
    public static Laufwahl? Vorauswahl(IReadOnlyList<Laufwahl> laeufe, DateTime? zeitpunkt,
        string terminKennung = "")
    {
        // A matching appointment ID wins over any time window, even for a run whose window misses
        // the session time.
        if (terminKennung.Trim().Length > 0
            && laeufe.FirstOrDefault(w => w.Lauf.TerminKennung == terminKennung.Trim()) is { } vorbestimmt)
        {
            return vorbestimmt;
        }
        if (zeitpunkt is not { } z)
        {
            return null;
        }
        // Window for a run starting 18:00 lasting 90 minutes: 17:30 to 22:30, bounds inclusive.
        return laeufe.Where(w => z >= w.Lauf.Beginn - Vorlauf && z <= w.Lauf.Beginn + Dauer(w) + Nachlauf)
                .OrderBy(w => Math.Abs((w.Lauf.Beginn - z).TotalMinutes))
                .FirstOrDefault();
    }

    /// <summary>
    /// A run's own duration wins when positive; otherwise the series duration, with negatives
    /// clamped to zero.
    /// </summary>
    private static TimeSpan Dauer(Laufwahl w) => TimeSpan.FromMinutes(
        w.Lauf.DauerMinuten > 0 ? w.Lauf.DauerMinuten : Math.Max(0, w.Serie.DauerMinuten));
}
