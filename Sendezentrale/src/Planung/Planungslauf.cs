using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Der Planungslauf: aus Plänen Streamtermine, regelmäßig nachziehend.
/// </summary>
/// <remarks>
/// Der Lauf rechnet mit Eintragstag, Uhrzeit und Modus aus den
/// <see cref="Planungsregeln"/>. Bestehende Termine bleiben unangetastet, bis auf
/// Absagen: die kommen mit der Pause und fallen weg mit ihr.
/// </remarks>
public static class Planungslauf
{
    /// <summary>
    /// Die Vorsilben der Schlüssel im Gedächtnis <see cref="Planungsdaten.Vorkommen"/>:
    /// was eingetragen wurde, merkt sich der Lauf unter diesen Schlüsseln und
    /// muss es nicht neu einrechnen.
    /// </summary>
    private const string VorsilbeWoche = "w:", VorsilbeSerie = "s:", VorsilbeEvent = "e:";

    /// <summary>Der Montag der Woche, in der der Tag liegt.</summary>
    public static DateTime Wochenbeginn(DateTime tag) =>
        tag.Date.AddDays(-(((int)tag.DayOfWeek + 6) % 7));

    /// <summary>Uhrzeit aus Text; Unsinn wird zu 20 Uhr.</summary>
    public static TimeSpan Uhrzeit(string text) =>
        TimeSpan.TryParseExact((text ?? string.Empty).Trim(),
                [@"h\:mm", @"hh\:mm", @"h\.mm", @"hh\.mm"],
                System.Globalization.CultureInfo.InvariantCulture, out TimeSpan t)
            && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? t : TimeSpan.FromHours(20);

    /// <summary>
    /// Der letzte Stichtag: der Eintragstag in der laufenden Woche, oder der der
    /// Woche davor, falls der Zeitpunkt noch nicht da ist.
    /// </summary>
    public static DateTime LetzterStichtag(Planungsregeln regeln, DateTime jetzt)
    {
        TimeSpan zeit = Uhrzeit(regeln.EintragUhrzeit);
        // The subtraction counts the days back from today to the most recent weekday matching
        // EintragTag, and adding 7 keeps the modulo non-negative. For example, if today is
        // Wednesday (3) and EintragTag is Sunday (0), then (3 - 0 + 7) % 7 = 3, which gives the
        // Sunday three days ago at the entry time.
        DateTime stichtag = jetzt.Date.AddDays(-(((int)jetzt.DayOfWeek - (int)regeln.EintragTag + 7) % 7))
            + zeit;
        // If today is the entry day but the time has not come yet, the candidate lies in the
        // future, so the previous week's cutoff is used. Being exactly at the entry time counts as
        // reached.
        return stichtag <= jetzt ? stichtag : stichtag.AddDays(-7);
    }

    /// <summary>Der nächste Stichtag.</summary>
    public static DateTime NaechsterStichtag(Planungsregeln regeln, DateTime jetzt) =>
        LetzterStichtag(regeln, jetzt).AddDays(7);

    /// <summary>
    /// Ist eine Eintragung fällig: wochenweise nach einem neuen Stichtag, rollierend
    /// immer.
    /// </summary>
    public static bool Faellig(Planungsregeln regeln, DateTime jetzt)
    {
        // In weekly mode, an entry is due only if the last one happened before the latest cutoff.
        // If there has never been an entry, it is due. Rolling mode is due on every run.
        if (regeln.Eintragmodus != "rollierend" && regeln.ZuletztEingetragen is { } zuletzt)
            return zuletzt < LetzterStichtag(regeln, jetzt);
        return true;
    }

    /// <summary>
    /// Die Grenze, bis zu der Vorkommen eingetragen werden.
    /// </summary>
    /// <remarks>Rollierend läuft sie weiter, wochenweise hängt sie am Stichtag.</remarks>
    public static DateTime Horizont(Planungsregeln regeln, DateTime jetzt) =>
        regeln.Eintragmodus == "rollierend"
            ? jetzt.Date.AddDays(7 * Math.Clamp(regeln.Wochen, 1, 12) + 1)
            : Wochenbeginn(LetzterStichtag(regeln, jetzt))
                .AddDays(7 * (Math.Clamp(regeln.Wochen, 1, 12) + 1));

    /// <summary>Gilt der Plan an dem Tag (Grenzen, Rhythmus)?</summary>
    public static bool GiltAm(Wochenplan plan, DateTime tag)
    {
        if (!plan.Aktiv) return false;
        DateTime ab = plan.Ab.Date;
        // Only dates are compared, so a plan is valid from the start of its Ab day.
        if (tag.Date < ab) return false;
        // Die Wochen zählen vom Montag der Woche des „Gilt ab", auch wenn der
        // Beginn mitten in die Woche fällt; so bleiben die Runden ganze Wochen.
        if (plan.Wochen > 0 && tag.Date >= Wochenbeginn(ab).AddDays(7 * plan.Wochen))
            return false;
        // A Rhythmus of 0 or below is treated like 1, meaning every week.
        if (plan.Rhythmus <= 1) return true;
        // Rounds count whole weeks between Mondays, so a start in mid-week still makes its own
        // week round 0. With Rhythmus 2 and a start on a Wednesday, the week of the start counts,
        // the next week is skipped, and the week after counts again.
        int runden = (Wochenbeginn(tag) - Wochenbeginn(ab)).Days / 7;
        return runden % plan.Rhythmus == 0;
    }

    /// <summary>
    /// Die Vorkommen eines Eintrags in einem Zeitraum, einzeln.
    /// </summary>
    public static IEnumerable<DateTime> Vorkommen(Wochenplan plan, Wocheneintrag eintrag, DateTime von, DateTime bis)
    {
        TimeSpan zeit = Uhrzeit(eintrag.Uhrzeit);
        // The end bound is exclusive, and the time of day of von is dropped before counting.
        for (DateTime tag = von.Date; tag < bis; tag = tag.AddDays(1))
            if (tag.DayOfWeek == eintrag.Wochentag && GiltAm(plan, tag))
                yield return tag + zeit;
    }

    /// <summary>Wegen Pause ausgesetzt: der Grund oder null.</summary>
    public static string? Ausgesetzt(Planungsdaten planung, DateTime beginn, int dauerMinuten)
    {
        // A pause wins over series and events. The first pause that contains the start supplies
        // the reason.
        if (planung.Pausen.FirstOrDefault(p => p.Umfasst(beginn)) is { } pause)
            return pause.Grund.Trim().Length > 0 ? "Pause: " + pause.Grund.Trim() : "Pause";
        // Eine laufende Serie, die den Wochenplan aussetzt, nimmt ihm den ganzen
        // Tag eines nicht abgesagten Laufs.
        foreach (Serie serie in planung.Serien.Where(s => s.WochenplanAussetzen && !s.Abgeschlossen))
            if (serie.Laeufe.Any(l => !l.Abgesagt && l.Beginn.Date == beginn.Date))
                return "Serie: " + serie.Name.Trim();
        // Ebenso ein Event mit Streampause, in einem seiner Fenster.
        foreach (Planevent ev in planung.Events.Where(e => e.StreamsAussetzen))
            if (ev.Fenster.Any(f => f.Umfasst(beginn)))
                return "Event: " + ev.Titel.Trim();
        return null;
    }

    /// <summary>Der Schlüssel eines Vorkommens im Gedächtnis.</summary>
    public static string Schluessel(Wochenplan plan, Wocheneintrag eintrag, DateTime tag) =>
        $"{VorsilbeWoche}{plan.Kennung}/{eintrag.Kennung}/{tag:yyyy-MM-dd}";

    /// <summary>
    /// Die fälligen Vorkommen der Wochenpläne, angelegt oder fortgeschrieben.
    /// </summary>
    public static Planungsergebnis Wochenplaene(Planungsdaten planung,
        IReadOnlyList<Streamtermin> bestehende, DateTime jetzt, DateTime bis)
    {
        var ergebnis = new Planungsergebnis();
        // The set is a copy, and adding to it alone would not persist.
        var bekannt = new HashSet<string>(planung.Vorkommen, StringComparer.Ordinal);

        foreach (Wochenplan plan in planung.Wochenplaene)
            foreach (Wocheneintrag eintrag in plan.Eintraege)
                foreach (DateTime beginn in Vorkommen(plan, eintrag, jetzt.Date, bis))
                {
                    // Occurrences earlier today that have already started are skipped without
                    // being remembered.
                    if (beginn <= jetzt) continue;
                    string schluessel = Schluessel(plan, eintrag, beginn.Date);
                    // A remembered key is never entered again, even if its appointment was deleted
                    // by hand. Only removal from Vorkommen allows a fresh entry.
                    if (bekannt.Contains(schluessel)) continue;
                    // Wegen Pause ausgesetzt: nicht gemerkt, damit ein späterer Lauf
                    // nach dem Ende der Pause nachzieht.
                    if (Ausgesetzt(planung, beginn, eintrag.DauerMinuten) is not null) continue;
                    Streamtermin termin = AusEintrag(plan, eintrag, beginn, planung.Regeln);
                    ergebnis.Neu.Add(termin);
                    bekannt.Add(schluessel);
                    // The key also goes into planung.Vorkommen so that later runs see it. The
                    // local set only speeds up this run and catches repeats within it.
                    planung.Vorkommen.Add(schluessel);
                }

        // Pause unter geplanten Streams: absagen, und die Absage fällt mit der
        // Pause weg.
        foreach (Streamtermin termin in bestehende.Where(
                     t => t.Herkunft == "wochenplan" && !t.VonHand && !t.Vorbei(jetzt)))
        {
            // The cancel flag follows the pause state in both directions, so lifting a pause also
            // lifts the cancellation. Only automatic appointments that have not yet passed are
            // touched.
            bool soll = Ausgesetzt(planung, termin.Beginn, termin.DauerMinuten) is not null;
            if (termin.Abgesagt != soll)
            {
                Streamtermin kopie = termin.Kopie();
                kopie.Abgesagt = soll;
                ergebnis.Geaendert.Add(kopie);
            }
        }

        // Serientermine: die Absage folgt der Absage des Laufs oder einer Pause,
        // die auch Serien betrifft.
        foreach (Streamtermin termin in bestehende.Where(
                     t => t.Herkunft == "serie" && !t.VonHand && !t.Vorbei(jetzt)))
        {
            // An appointment whose series or run can no longer be found is left as it is here.
            if (SerieVon(planung, termin) is not { } treffer)
                continue; // die Serie ist weg, aufräumen ist hier nicht der Wochenplan
            // A series appointment counts as cancelled if its run is cancelled or if a pause that
            // also covers series contains the run's start.
            bool soll = treffer.Lauf.Abgesagt || LaufPausiert(planung, treffer.Lauf);
            if (termin.Abgesagt != soll)
            {
                Streamtermin kopie = termin.Kopie();
                kopie.Abgesagt = soll;
                ergebnis.Geaendert.Add(kopie);
            }
        }

        // Pruning runs after entering, so keys just added for future days are never affected.
        AlteVorkommenVergessen(planung, jetzt);
        return ergebnis;
    }

    /// <summary>Der Streamtermin aus einem Planeintrag.</summary>
    internal static Streamtermin AusEintrag(Wochenplan plan, Wocheneintrag eintrag, DateTime beginn,
        Planungsregeln regeln)
    {
        // The episode number is at least 1. The counter on the entry advances only when its title
        // template contains {n}, so each appointment built that way uses up one number.
        int folge = Math.Max(eintrag.NaechsteFolge, 1);
        string titel = Titelvorlage.FuerEintrag(eintrag, beginn, folge);
        if ((eintrag.Titel ?? string.Empty).Contains("{n}", StringComparison.Ordinal))
            eintrag.NaechsteFolge = folge + 1;
        // An empty rendered title falls back to the plan name, or to "Stream" if that is blank
        // too.
        if (titel.Length == 0)
            titel = plan.Name.Trim().Length > 0 ? plan.Name.Trim() : "Stream";
        // Bildwahl des Eintrags, ohne eigene gilt die der Regeln.
        string wahl = eintrag.Bildwahl.Length > 0 ? eintrag.Bildwahl : regeln.Bildwahl;
        // The duration is never below 15 minutes. A fixed image is taken only if the choice is
        // "fest" and the file exists at the time the appointment is built.
        return new Streamtermin
        {
            Titel = titel,
            Beginn = beginn,
            DauerMinuten = Math.Max(eintrag.DauerMinuten, 15),
            Spiel = eintrag.Spiel.Trim(),
            Beschreibung = eintrag.Beschreibung.Trim(),
            Design = eintrag.Design.Trim(),
            Stil = eintrag.Stil.Trim().Length > 0 ? eintrag.Stil.Trim() : "Normal",
            Strecke = eintrag.Strecke.Trim(),
            Playlist = eintrag.Playlist.Trim(),
            YouTubeKonto = eintrag.YouTubeKonto.Trim(),
            NurAufnahme = eintrag.NurAufnahme,
            Werbung = eintrag.Werbung,
            AuchYouTube = eintrag.AuchYouTube,
            AufnahmeZusaetzlich = eintrag.AufnahmeZusaetzlich,
            Bild = wahl == "fest" && eintrag.Bild.Trim().Length > 0 && File.Exists(eintrag.Bild)
                ? eintrag.Bild : string.Empty,
            Herkunft = "wochenplan",
            HerkunftKennung = $"{plan.Kennung}/{eintrag.Kennung}/{beginn:yyyy-MM-dd}",
        };
    }

    /// <summary>
    /// Änderungen an einem Eintrag: vorhandene Vorkommen nachziehen, nicht mehr
    /// passende entfernen.
    /// </summary>
    public static Planungsergebnis EintragNachziehen(Planungsdaten planung, Wochenplan plan,
        Wocheneintrag eintrag, IReadOnlyList<Streamtermin> bestehende, DateTime jetzt)
    {
        var ergebnis = new Planungsergebnis();
        // The trailing slash keeps plan 1 / entry 2 from matching keys of plan 1 / entry 23 or of
        // plan 12.
        string vorsilbe = plan.Kennung + "/" + eintrag.Kennung + "/";
        foreach (Streamtermin termin in bestehende.Where(t => t.Herkunft == "wochenplan"
                     && !t.VonHand && !t.Vorbei(jetzt) && t.HerkunftKennung.StartsWith(vorsilbe,
                     StringComparison.Ordinal)))
        {
            // Verlegt: liegt nun an anderen Tagen. Weg, und der Schlüssel darf
            // wieder neu eingetragen werden.
            if (termin.Beginn.DayOfWeek != eintrag.Wochentag || !GiltAm(plan, termin.Beginn)
                || !plan.Eintraege.Contains(eintrag))
            {
                // Removing the key lets the next Wochenplaene run enter the occurrence again on
                // its new day.
                ergebnis.Weg.Add(termin);
                planung.Vorkommen.Remove(VorsilbeWoche + termin.HerkunftKennung);
                continue;
            }
            // The date of the existing appointment is kept and only the new time of day is
            // applied.
            var folge = eintrag.NaechsteFolge;
            Streamtermin soll = AusEintrag(plan, eintrag,
                termin.Beginn.Date + Uhrzeit(eintrag.Uhrzeit), planung.Regeln);
            eintrag.NaechsteFolge = folge;
            Streamtermin kopie = termin.Kopie();
            // Mit Folgenzahl im Titel bleibt der vergebene Titel stehen.
            kopie.Titel = (eintrag.Titel ?? string.Empty).Contains("{n}", StringComparison.Ordinal)
                ? termin.Titel : soll.Titel;
            kopie.Beginn = soll.Beginn;
            kopie.DauerMinuten = soll.DauerMinuten;
            kopie.Spiel = soll.Spiel;
            kopie.Beschreibung = soll.Beschreibung;
            kopie.Design = soll.Design;
            kopie.Stil = soll.Stil;
            kopie.Strecke = soll.Strecke;
            kopie.Playlist = soll.Playlist;
            kopie.YouTubeKonto = soll.YouTubeKonto;
            kopie.NurAufnahme = soll.NurAufnahme;
            kopie.Werbung = soll.Werbung;
            kopie.AuchYouTube = soll.AuchYouTube;
            kopie.AufnahmeZusaetzlich = soll.AufnahmeZusaetzlich;
            // ein festes Bild wird übernommen; zurückgewählt wird hier nichts
            if (soll.Bild.Length > 0) kopie.Bild = soll.Bild;
            // Only appointments that actually differ are reported as changed.
            if (!Gleich(termin, kopie)) ergebnis.Geaendert.Add(kopie);
        }
        return ergebnis;
    }

    /// <summary>Ein Plan ist weg: seine nicht von Hand gesetzten Termine sind es auch.</summary>
    public static Planungsergebnis PlanEntfernen(Planungsdaten planung, Wochenplan plan,
        IReadOnlyList<Streamtermin> bestehende, DateTime jetzt)
    {
        var ergebnis = new Planungsergebnis();
        foreach (Streamtermin termin in bestehende.Where(t => t.Herkunft == "wochenplan"
                     && !t.VonHand && !t.Vorbei(jetzt) && t.HerkunftKennung.StartsWith(plan.Kennung + "/",
                     StringComparison.Ordinal)))
        {
            ergebnis.Weg.Add(termin);
            planung.Vorkommen.Remove(VorsilbeWoche + termin.HerkunftKennung);
        }
        return ergebnis;
    }

    /// <summary>Vorkommen, deren Tag weit zurückliegt, fallen aus dem Gedächtnis.</summary>
    internal static void AlteVorkommenVergessen(Planungsdaten planung, DateTime jetzt)
    {
        // Only weekly-plan keys older than 60 days are dropped. A key whose text after the last
        // slash does not parse as yyyy-MM-dd is kept.
        DateTime grenze = jetzt.Date.AddDays(-60);
        planung.Vorkommen.RemoveAll(v => v.StartsWith(VorsilbeWoche, StringComparison.Ordinal)
            && DateTime.TryParseExact(v[(v.LastIndexOf('/') + 1)..], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime tag) && tag < grenze);
    }

    /// <summary>
    /// Läufe anlegen: aus der Anzahl die Reihe, der erste am Starttag, jeder weitere
    /// einen Rhythmus nach dem letzten. Wer die Anzahl verringert, verliert die
    /// letzten Läufe.
    /// </summary>
    public static void LaeufeAnlegen(Serie serie, int anzahl)
    {
        // The run count is always kept between 1 and 60.
        anzahl = Math.Clamp(anzahl, 1, 60);
        // Sorting by Nr makes RemoveRange drop the highest numbers, and it makes LastOrDefault
        // below return the latest run.
        serie.Laeufe.Sort((a, b) => a.Nr.CompareTo(b.Nr));
        if (serie.Laeufe.Count > anzahl)
            serie.Laeufe.RemoveRange(anzahl, serie.Laeufe.Count - anzahl);
        else
            for (int nr = serie.Laeufe.Count + 1; nr <= anzahl; nr++)
            {
                Serienlauf? vorher = serie.Laeufe.LastOrDefault();
                // For the first run there is no predecessor, so the count starts one rhythm before
                // Ab. Adding the rhythm then lands the first run exactly on Ab. With Rhythmus 0 or
                // less, every new run starts on the same day as the one before it.
                DateTime vorige = vorher?.Beginn
                    ?? serie.Ab.AddDays(-7 * Math.Max(serie.Rhythmus, 0));
                DateTime beginn = serie.Rhythmus > 0 ? vorige.AddDays(7 * serie.Rhythmus) : vorige;
                serie.Laeufe.Add(new Serienlauf { Nr = nr, Beginn = beginn });
            }
    }

    /// <summary>Die Läufe ab der Nummer um die angegebene Anzahl von Tagen verschieben.</summary>
    public static void Verschieben(Serie serie, int abNr, int tage)
    {
        // A negative number of days moves the runs earlier. Runs with a lower number stay where
        // they are.
        foreach (Serienlauf lauf in serie.Laeufe.Where(l => l.Nr >= abNr))
            lauf.Beginn = lauf.Beginn.AddDays(tage);
    }

    /// <summary>
    /// Die Beschreibung des Laufs: die der Serie, dazu, was den Lauf betrifft.
    /// </summary>
    public static string Beschreibung(Serie serie, Serienlauf lauf)
    {
        var teile = new List<string>();
        if (serie.Beschreibung.Trim().Length > 0) teile.Add(serie.Beschreibung.Trim());
        if (serie.Klassen.Trim().Length > 0) teile.Add(Sprache.Z("Klasse: {0}", serie.Klassen.Trim()));
        if (serie.Ablauf.Trim().Length > 0) teile.Add(Sprache.Z("Ablauf: {0}", serie.Ablauf.Trim()));
        if (serie.Reglement.Trim().Length > 0) teile.Add(Sprache.Z("Reglement: {0}", serie.Reglement.Trim()));
        if (lauf.Sonderregel.Trim().Length > 0) teile.Add(Sprache.Z("Sonderregel: {0}", lauf.Sonderregel.Trim()));
        if (lauf.Ort.Trim().Length > 0) teile.Add(Sprache.Z("Ort: {0}", lauf.Ort.Trim()));
        // Empty parts are left out, so the result has no blank lines and is empty if every part is
        // blank.
        return string.Join("\n", teile);
    }

    /// <summary>
    /// Die Läufe einer Serie eintragen und bestehende Termine nachziehen.
    /// </summary>
    /// <remarks>
    /// Von Hand gesetzte und vergangene Termine bleiben unangetastet. Ein Lauf in
    /// einer Pause, die auch Serien betrifft, wird abgesagt. Termine der Serie,
    /// deren Lauf es nicht mehr gibt, werden entfernt.
    /// </remarks>
    public static Planungsergebnis SerieEintragen(Planungsdaten planung, Serie serie,
        IReadOnlyList<Streamtermin> bestehende, DateTime jetzt)
    {
        var ergebnis = new Planungsergebnis();
        // ToDictionary requires every appointment Kennung to be unique, because a duplicate
        // throws.
        var vorhanden = bestehende.ToDictionary(t => t.Kennung, StringComparer.Ordinal);
        foreach (Serienlauf lauf in serie.Laeufe.OrderBy(l => l.Nr))
        {
            Streamtermin soll = AusLauf(serie, lauf, planung.Regeln);
            var pausiert = LaufPausiert(planung, lauf);
            if (pausiert)
                soll.Abgesagt = true;
            // Der Platz ist schon bekannt, also nicht erst die Kennung suchen ...
            Streamtermin? vorher;
            // A stored link wins. If it is empty or points to an appointment that no longer
            // exists, the lookup falls back to the origin key.
            Streamtermin? termin = lauf.TerminKennung.Length > 0
                && vorhanden.TryGetValue(lauf.TerminKennung, out vorher)
                ? vorher
                // ... sonst nach der Herkunft suchen.
                : bestehende.FirstOrDefault(b => b.Herkunft == "serie"
                    && b.HerkunftKennung == soll.HerkunftKennung);
            if (termin is null)
            {
                // Abgesagt oder schon vorbei: kein neuer Eintrag.
                if (lauf.Abgesagt || soll.Ende < jetzt) continue;
                ergebnis.Neu.Add(soll);
                lauf.TerminKennung = soll.Kennung;
                planung.Vorkommen.Add(VorsilbeSerie + soll.HerkunftKennung);
                continue;
            }
            // The link is refreshed even for hand-edited or past appointments so that later
            // lookups find them directly.
            lauf.TerminKennung = termin.Kennung;
            if (termin.VonHand || termin.Vorbei(jetzt)) continue;
            Streamtermin kopie = termin.Kopie();
            kopie.Titel = soll.Titel;
            kopie.Beginn = soll.Beginn;
            kopie.DauerMinuten = soll.DauerMinuten;
            kopie.Spiel = soll.Spiel;
            kopie.Beschreibung = soll.Beschreibung;
            kopie.Design = soll.Design;
            kopie.Stil = soll.Stil;
            kopie.Strecke = soll.Strecke;
            kopie.Playlist = soll.Playlist;
            kopie.YouTubeKonto = soll.YouTubeKonto;
            kopie.Link = soll.Link;
            kopie.Abgesagt = soll.Abgesagt;
            // ein festes Bild wird übernommen; zurückgewählt wird nichts
            if (soll.Bild.Length > 0) kopie.Bild = soll.Bild;
            if (!Gleich(termin, kopie))
                ergebnis.Geaendert.Add(kopie);
        }

        // Termine der Serie, deren Lauf nicht mehr in der Reihe steht: weg.
        var laeufe = serie.Laeufe.Select(l => serie.Kennung + "/" + l.Kennung)
            .ToHashSet(StringComparer.Ordinal);
        // Only future, automatic appointments of this series whose run key is gone are removed.
        foreach (Streamtermin termin in bestehende.Where(t => t.Herkunft == "serie"
                     && !t.VonHand && !t.Vorbei(jetzt) && t.HerkunftKennung.StartsWith(serie.Kennung + "/",
                     StringComparison.Ordinal) && !laeufe.Contains(t.HerkunftKennung)))
            ergebnis.Weg.Add(termin);
        return ergebnis;
    }

    /// <summary>Die Serie ist gelöscht: ihre kommenden Termine auch.</summary>
    public static Planungsergebnis SerieEntfernen(Serie serie, IReadOnlyList<Streamtermin> bestehende,
        DateTime jetzt)
    {
        var ergebnis = new Planungsergebnis();
        // Unlike the other removals, this also takes hand-edited appointments, but only future
        // ones.
        ergebnis.Weg.AddRange(bestehende.Where(t => t.Herkunft == "serie" && !t.Vorbei(jetzt)
            && t.HerkunftKennung.StartsWith(serie.Kennung + "/", StringComparison.Ordinal)));
        return ergebnis;
    }

    /// <summary>Der Streamtermin aus einem Lauf.</summary>
    internal static Streamtermin AusLauf(Serie serie, Serienlauf lauf, Planungsregeln regeln)
    {
        string wahl = serie.Bildwahl.Length > 0 ? serie.Bildwahl : regeln.Bildwahl;
        return new Streamtermin
        {
            Titel = Titelvorlage.FuerLauf(serie, lauf),
            Beginn = lauf.Beginn,
            DauerMinuten = Math.Max(lauf.DauerMinuten > 0 ? lauf.DauerMinuten : serie.DauerMinuten, 15),
            Spiel = serie.Spiel.Trim(),
            Beschreibung = Beschreibung(serie, lauf),
            Design = serie.Design.Trim(),
            Stil = serie.Stil.Trim().Length > 0 ? serie.Stil.Trim() : "Normal",
            Strecke = lauf.Strecke.Trim(),
            Playlist = serie.Playlist.Trim().Length > 0 ? serie.Playlist.Trim() : serie.Name.Trim(),
            YouTubeKonto = serie.YouTubeKonto.Trim(),
            Link = string.Empty,
            Abgesagt = lauf.Abgesagt,
            Bild = wahl == "fest" && serie.Bild.Trim().Length > 0 && File.Exists(serie.Bild)
                ? serie.Bild : string.Empty,
            Herkunft = "serie",
            HerkunftKennung = serie.Kennung + "/" + lauf.Kennung,
        };
    }

    /// <summary>Der Lauf fällt in eine Pause, die auch Serien betrifft.</summary>
    public static bool LaufPausiert(Planungsdaten planung, Serienlauf lauf) =>
        planung.Pausen.Any(p => p.AuchSerien && p.Umfasst(lauf.Beginn));

    /// <summary>Die Serie und der Lauf zu einem Termin, falls es einer ist.</summary>
    public static (Serie Serie, Serienlauf Lauf)? SerieVon(Planungsdaten planung, Streamtermin termin)
    {
        if (termin.Herkunft != "serie") return null;
        string[] teile = termin.HerkunftKennung.Split('/');
        // The origin key must have the form series/run. Anything shorter yields no match.
        if (teile.Length < 2) return null;
        Serie? serie = planung.Serien.FirstOrDefault(s => s.Kennung == teile[0]);
        Serienlauf? lauf = serie?.Laeufe.FirstOrDefault(l => l.Kennung == teile[1]);
        return serie is not null && lauf is not null ? (serie, lauf) : null;
    }

    /// <summary>
    /// Die Termine eines Events mit seinen Fenstern abgleichen.
    /// </summary>
    /// <remarks>
    /// Ein Termin je Stream-Fenster, ganztägige legen nichts an; die von Hand gesetzten
    /// werden nicht angerührt. Liegt unter <paramref name="eventbilder"/> ein
    /// Kalenderbild des Events, bekommen neue Termine dieses Bild; bestehende nur,
    /// wenn sie keines haben oder ihres aus dem Ordner des Events stammt.
    /// </remarks>
    /// <returns>Neu, geändert, auszutragend.</returns>
    public static Planungsergebnis EventEintragen(Planungsdaten planung, Planevent ev,
        IReadOnlyList<Streamtermin> bestehende, DateTime jetzt, string? eventbilder = null)
    {
        var ergebnis = new Planungsergebnis();
        string kalender = eventbilder is not null && Eventbilder.HatKalenderbild(eventbilder, ev)
            ? Eventbilder.Kalenderbild(eventbilder, ev)
            : string.Empty;
        // The trailing separator keeps a sibling folder whose name merely starts the same from
        // counting as the event folder.
        string? eventordner = eventbilder is null ? null
            : Path.GetFullPath(Eventbilder.Eventordner(eventbilder, ev.Kennung)) + Path.DirectorySeparatorChar;
        var vorhanden = bestehende.ToDictionary(t => t.Kennung, StringComparer.Ordinal);

        // Leeres Bild oder eines aus dem Ordner des Events darf ersetzt werden.
        bool BildErsetzbar(string bild) =>
            bild.Trim().Length == 0 || eventordner is not null && Path.IsPathFullyQualified(bild)
            && Path.GetFullPath(bild).StartsWith(eventordner, StringComparison.OrdinalIgnoreCase);

        foreach (Zeitfenster fenster in ev.Fenster)
        {
            string herkunft = ev.Kennung + "/" + fenster.Kennung;
            // Der Platz ist schon bekannt, also nicht erst die Kennung suchen ...
            Streamtermin? vorher;
            Streamtermin? termin = fenster.TerminKennung.Length > 0
                && vorhanden.TryGetValue(fenster.TerminKennung, out vorher)
                ? vorher
                // ... sonst nach der Herkunft suchen.
                : bestehende.FirstOrDefault(b => b.Herkunft == "event" && b.HerkunftKennung == herkunft);
            // The link is cleared so that a window switched back to streaming starts with a fresh
            // lookup.
            if (!fenster.Stream || fenster.Ganztags)
            {
                // Kein Stream oder ganztägig: ein kommender Termin fällt weg.
                if (termin is not null && !termin.Vorbei(jetzt)) ergebnis.Weg.Add(termin);
                fenster.TerminKennung = string.Empty;
                continue;
            }
            string titel = Titelvorlage.Einsetzen("{Titel} · {Fenster}", new Dictionary<string, string>
            {
                ["Titel"] = ev.Titel.Trim(),
                ["Fenster"] = fenster.Bezeichnung.Trim(),
            });
            // The duration is the window length in whole minutes, truncated, with a minimum of 15.
            // A 10-minute window becomes 15.
            int dauer = (int)Math.Max((fenster.Ende - fenster.Beginn).TotalMinutes, 15);
            if (termin is null)
            {
                // Windows that have already ended get no new appointment.
                if (fenster.Ende < jetzt) continue;
                Streamtermin neu = new()
                {
                    Titel = titel,
                    Beginn = fenster.Beginn,
                    DauerMinuten = dauer,
                    Spiel = ev.Spiel.Trim(),
                    Beschreibung = EventBeschreibung(ev),
                    Design = ev.Design.Trim(),
                    Stil = ev.Stil.Trim().Length > 0 ? ev.Stil.Trim() : "Normal",
                    Herkunft = "event",
                    HerkunftKennung = herkunft,
                    Bild = kalender,
                };
                ergebnis.Neu.Add(neu);
                fenster.TerminKennung = neu.Kennung;
                planung.Vorkommen.Add(VorsilbeEvent + herkunft);
                continue;
            }
            fenster.TerminKennung = termin.Kennung;
            if (termin.VonHand || termin.Vorbei(jetzt)) continue;
            Streamtermin kopie = termin.Kopie();
            kopie.Titel = titel;
            kopie.Beginn = fenster.Beginn;
            kopie.DauerMinuten = dauer;
            kopie.Spiel = ev.Spiel.Trim();
            kopie.Beschreibung = EventBeschreibung(ev);
            kopie.Design = ev.Design.Trim();
            // An empty event style leaves the appointment's style alone instead of resetting it to
            // "Normal".
            if (ev.Stil.Trim().Length > 0) kopie.Stil = ev.Stil.Trim();
            // Ein fremdes Bild bleibt; ein leeres oder eines aus dem Eventordner
            // folgt dem Kalenderbild.
            if (eventbilder is not null && BildErsetzbar(kopie.Bild))
                kopie.Bild = kalender;
            if (!Gleich(termin, kopie)) ergebnis.Geaendert.Add(kopie);
        }

        // Streamtermine dieses Events, deren Fenster es nicht mehr gibt: weg.
        HashSet<string> fenster2 = ev.Fenster.Select(f => ev.Kennung + "/" + f.Kennung)
            .ToHashSet(StringComparer.Ordinal);
        // Appointments already queued for removal by the window loop are not added a second time.
        ergebnis.Weg.AddRange(bestehende.Where(t => t.Herkunft == "event" && !t.Vorbei(jetzt)
            && t.HerkunftKennung.StartsWith(ev.Kennung + "/", StringComparison.Ordinal)
            && !fenster2.Contains(t.HerkunftKennung)
            && !ergebnis.Weg.Contains(t)));
        return ergebnis;
    }

    /// <summary>Das Event ist weg: seine Streamtermine auch.</summary>
    public static Planungsergebnis EventEntfernen(Planevent ev, IReadOnlyList<Streamtermin> bestehende,
        DateTime jetzt)
    {
        var ergebnis = new Planungsergebnis();
        ergebnis.Weg.AddRange(bestehende.Where(t => t.Herkunft == "event" && !t.Vorbei(jetzt)
            && t.HerkunftKennung.StartsWith(ev.Kennung + "/", StringComparison.Ordinal)));
        return ergebnis;
    }

    /// <summary>Beschreibung eines Eventstreams aus Text, Ort und Link.</summary>
    public static string EventBeschreibung(Planevent ev)
    {
        var teile = new List<string>();
        if (ev.Beschreibung.Trim().Length > 0) teile.Add(ev.Beschreibung.Trim());
        string ort = Ort(ev);
        if (ort.Length > 0) teile.Add(Sprache.Z("Ort: {0}", ort));
        if (ev.Link.Trim().Length > 0) teile.Add(ev.Link.Trim());
        return string.Join("\n", teile);
    }

    /// <summary>Ort, Halle und Stand zusammen für eine Zeile.</summary>
    public static string Ort(Planevent ev) =>
        string.Join(" · ", new[] { ev.Ort, ev.Halle, ev.Stand }.Select(s => s.Trim())
            .Where(s => s.Length > 0));

    /// <summary>
    /// Überschneidungen: je zwei nicht abgesagte, kommende Termine, die einander überlappen.
    /// </summary>
    public static List<(Streamtermin, Streamtermin)> Ueberschneidungen(IEnumerable<Streamtermin> termine,
        DateTime jetzt)
    {
        // Sorting by start lets the inner loop stop at the first appointment that begins after the
        // current one ends.
        List<Streamtermin> aktiv = termine.Where(t => !t.Abgesagt && !t.Vorbei(jetzt))
            .OrderBy(t => t.Beginn).ToList();
        var treffer = new List<(Streamtermin, Streamtermin)>();
        // Each overlapping pair is reported once, with the earlier start first. Touching
        // appointments, where one ends exactly as the next begins, do not count.
        for (int i = 0; i < aktiv.Count; i++)
            for (int j = i + 1; j < aktiv.Count && aktiv[j].Beginn < aktiv[i].Ende; j++)
                treffer.Add((aktiv[i], aktiv[j]));
        return treffer;
    }

    /// <summary>Zwei Streamtermine sollen dasselbe sein?</summary>
    internal static bool Gleich(Streamtermin a, Streamtermin b) =>
        a.Titel == b.Titel && a.Beginn == b.Beginn && a.DauerMinuten == b.DauerMinuten
        && a.Spiel == b.Spiel && a.Beschreibung == b.Beschreibung && a.Design == b.Design
        && a.Stil == b.Stil && a.Strecke == b.Strecke && a.Playlist == b.Playlist
        && a.YouTubeKonto == b.YouTubeKonto && a.Abgesagt == b.Abgesagt && a.Bild == b.Bild
        && a.Link == b.Link && a.NurAufnahme == b.NurAufnahme && a.Werbung == b.Werbung
        && a.AuchYouTube == b.AuchYouTube && a.AufnahmeZusaetzlich == b.AufnahmeZusaetzlich;
}
