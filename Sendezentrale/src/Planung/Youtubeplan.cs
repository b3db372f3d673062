using System.Globalization;
using System.Text;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// YouTube-Planung: zu welchem Serienlauf gehört ein Termin, und wie
/// klingt die ausführliche Beschreibung unter dem YouTube-Lauf.
/// </summary>
public static class Youtubeplan
{
    /// <summary>
    /// YouTubes Obergrenze für die Videobeschreibung: 5.000 Zeichen.
    /// </summary>
    public const int BeschreibungHoechstens = 5000;

    /// <summary>
    /// Welcher Serienlauf gehört zum Termin? Weg 1: die Kennung "Serie/Lauf" aus der
    /// Herkunft. Weg 2: der am Lauf vermerkte Termin (TerminKennung).
    /// </summary>
    public static (Serie Serie, Serienlauf Lauf)? LaufZuTermin(Streamtermin termin, Planungsdaten daten)
    {
        // Only terms that come from a series can belong to a run; every other origin yields null
        // at once.
        if (termin.Herkunft != "serie")
        {
            return null;
        }

        var teile = termin.HerkunftKennung.Split('/');
        // The "Serie/Lauf" ID is tried first; with fewer than two parts, or when either ID is not
        // found, the search falls through to the stored term ID.
        if (teile.Length >= 2)
        {
            var serie = daten.Serien.FirstOrDefault(s => s.Kennung == teile[0]);
            var lauf = serie?.Laeufe.FirstOrDefault(l => l.Kennung == teile[1]);
            if (serie != null && lauf != null)
            {
                return (serie, lauf);
            }
        }

        foreach (var serie in daten.Serien)
        {
            // An empty TerminKennung never matches, so runs without a stored term cannot claim a
            // term whose own ID is empty.
            var lauf = serie.Laeufe.FirstOrDefault(l => l.TerminKennung.Length > 0
                && l.TerminKennung == termin.Kennung);
            if (lauf != null)
            {
                return (serie, lauf);
            }
        }

        return null;
    }

    /// <summary>
    /// Gehört der Termin schon ins YouTube-Verzeichnis? Termine mit YouTube-Kennung,
    /// bereits begonnene und solche ohne Serienlauf immer. Serienläufe nur, wenn die
    /// Serie alle sofort zeigt oder der Lauf unter den nächsten anstehenden liegt.
    /// </summary>
    public static bool GehoertAufYouTube(Streamtermin termin, Planungsdaten daten, DateTime jetzt)
    {
        // Terms that already have a YouTube ID or have started are always kept, whatever the lead
        // setting says.
        if (termin.YouTubeKennung.Length > 0 || termin.Beginn <= jetzt)
        {
            return true;
        }

        var zulauf = LaufZuTermin(termin, daten);
        if (zulauf == null)
        {
            // A series term whose run is no longer found is kept rather than hidden.
            return true;
        }

        var (serie, lauf) = zulauf.Value;

        // „Alle Termine sofort": jeder Lauf einer solchen Serie ist da.
        if (serie.YouTubeAlleSofort)
        {
            return true;
        }

        // Die nächsten anstehenden Läufe der Serie (Abgesagte zählen nicht zum Vorlauf).
        var anstehend = serie.Laeufe
            .Where(l => !l.Abgesagt
                && l.Beginn.AddMinutes(l.DauerMinuten > 0 ? l.DauerMinuten : serie.DauerMinuten) > jetzt)
            .OrderBy(l => l.Beginn)
            .Take(Math.Max(serie.YouTubeVorlauf, 1));

        // Runs are compared by ID, because the lead list is built from serie.Laeufe and need not
        // be the same instance as lauf.
        return anstehend.Any(l => l.Kennung == lauf.Kennung);
    }

    /// <summary>
    /// Die ausführliche Beschreibung: Kopf des Laufs, Beschreibung, Regeln,
    /// Saisonkalender, Links.
    /// </summary>
    public static string SerienBeschreibung(Serie serie, Serienlauf lauf, string webAdresse)
    {
        var art = Sprache.Z(Serienart.Laufname(serie.Art));
        var laufNummer = lauf.Nr;

        // Saison-Reihenfolge = die Nummer des Laufs, bei gleicher Nummer der Beginn.
        var saison = serie.Laeufe
            .OrderBy(l => l.Nr > 0 ? l.Nr : int.MaxValue)
            .ThenBy(l => l.Beginn)
            .ToList();

        var kopf = new StringBuilder();
        // Count is all runs, including cancelled ones, so "3/10" counts against the whole season.
        kopf.Append(serie.Name.Trim()).Append(" · ").Append(art).Append(' ')
            .Append(laufNummer).Append('/').Append(serie.Laeufe.Count);
        if (lauf.Strecke.Trim().Length > 0)
        {
            kopf.Append(" · ").Append(lauf.Strecke.Trim());
        }

        kopf.Append('\n').Append(Datum(lauf.Beginn, mitZeit: true));
        if (serie.Spiel.Trim().Length > 0)
        {
            kopf.Append(" · ").Append(serie.Spiel.Trim());
        }

        if (serie.Klassen.Trim().Length > 0)
        {
            kopf.Append(" · ").Append(serie.Klassen.Trim());
        }

        // Regeln: Ablauf, Reglement, die Sonderregel dieses Laufs.
        var regeln = new List<string>();
        if (serie.Ablauf.Trim().Length > 0)
        {
            regeln.Add(Sprache.Z("Ablauf: {0}", serie.Ablauf.Trim()));
        }

        if (serie.Reglement.Trim().Length > 0)
        {
            regeln.Add(Sprache.Z("Reglement: {0}", serie.Reglement.Trim()));
        }

        if (lauf.Sonderregel.Trim().Length > 0)
        {
            regeln.Add(Sprache.Z("Sonderregel {0} {1}: {2}", art, laufNummer, lauf.Sonderregel.Trim()));
        }

        // Saisonkalender mit allen Nummern: der aktuelle Lauf markiert.
        var kalender = new StringBuilder(Sprache.Z("Saisonkalender"));
        foreach (var einLauf in saison)
        {
            // The current run is matched by ID and marked with ▶; every other run gets •.
            kalender.Append('\n').Append(einLauf.Kennung == lauf.Kennung ? "▶ " : "• ")
                .Append(art).Append(' ').Append(einLauf.Nr).Append(" · ")
                .Append(Datum(einLauf.Beginn, mitZeit: false));
            if (einLauf.Strecke.Trim().Length > 0)
            {
                kalender.Append(" · ").Append(einLauf.Strecke.Trim());
            }

            // The location is left out when it repeats the track name.
            if (einLauf.Ort.Trim().Length > 0 && einLauf.Ort.Trim() != einLauf.Strecke.Trim())
            {
                kalender.Append(" · ").Append(einLauf.Ort.Trim());
            }

            if (einLauf.Sonderregel.Trim().Length > 0)
            {
                kalender.Append(" (").Append(einLauf.Sonderregel.Trim()).Append(')');
            }

            if (einLauf.Abgesagt)
            {
                kalender.Append(" — ").Append(Sprache.Z("abgesagt"));
            }
        }

        var links = new List<string>();
        if (serie.Link.Trim().Length > 0)
        {
            links.Add(Sprache.Z("Infos & Anmeldung: {0}", serie.Link.Trim()));
        }

        if (webAdresse.Trim().Length > 0)
        {
            links.Add(Sprache.Z("Streamplan & Tabelle: {0}", webAdresse.Trim()));
        }

        // Die Beschreibung der Serie wird zuerst gekürzt, wenn das Ganze zu lang ist —
        // Kopf, Regeln, Kalender und Links bleiben vollständig.
        string Zusammen(string beschreibung) => string.Join("\n\n",
            new[] { kopf.ToString(), beschreibung, string.Join("\n", regeln), kalender.ToString(), string.Join("\n", links) }
                .Where(t => t.Length > 0));

        var leit = serie.Beschreibung.Trim();
        var roh = Zusammen(leit);
        // Only the series description is shortened; when it is empty, the final hard cut below is
        // the only limit.
        if (roh.Length > BeschreibungHoechstens && leit.Length > 0)
        {
            var zuViel = roh.Length - BeschreibungHoechstens;
            // The extra character makes room for the ellipsis. Example: with a total of 5,120 and
            // a description of 400, 121 characters are cut, 279 stay, and "…" makes it 280. If the
            // overflow reaches the whole description, it is dropped and its blank-line separator
            // goes with it.
            leit = zuViel + 1 >= leit.Length ? string.Empty : leit[..(leit.Length - zuViel - 1)].TrimEnd() + "…";
            roh = Zusammen(leit);
        }

        // As a fallback, the whole text is cut to 4,999 characters plus "…", so the result never
        // exceeds 5,000 characters.
        return roh.Length <= BeschreibungHoechstens ? roh : roh[..(BeschreibungHoechstens - 1)] + "…";
    }

    /// <summary>Datum nach Schweizer Art, 24h, mit Wochentag; beim englischen
    /// Zuschauer Monat zuerst, 12 h.</summary>
    private static string Datum(DateTime t, bool mitZeit)
    {
        if (!Sprache.ZuschauerEnglisch)
        {
            // The weekday comes from Zuerich.Tag, not from the culture format, and it is followed
            // by a de-CH date such as "05.03.2026 19:30".
            return Zuerich.Tag(t.DayOfWeek) + " " + t.ToString(mitZeit ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Schweiz);
        }

        return t.ToString(mitZeit ? "ddd MMM d, yyyy h:mm tt" : "ddd MMM d, yyyy",
            System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    }

    private static readonly System.Globalization.CultureInfo Schweiz = System.Globalization.CultureInfo.GetCultureInfo("de-CH");
}
