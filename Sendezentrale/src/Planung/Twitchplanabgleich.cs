using System.Globalization;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;

namespace Sendezentrale.Planung;

/// Was auf Twitch stehen soll
///
/// Der <b>Plan</b> bildet sich in <b>wiederkehrenden Segmenten</b> ab: je aktivem <b>Wochenplan</b>-Eintrag
/// und je laufender <b>Serie</b> eines. Überschneiden sich Vorkommen, gewinnt das <b>erste</b>, die anderen
/// werden nicht eingetragen; ein Vorkommen, das nicht gespielt wird, wird abgesagt.
///
/// Den Titel bildet <see cref="Titelvorlage" />, ein Stand-Stempel aus Platz und den Feldern verkündet den Zug — ohne den könnte der Abgleich
/// nicht erkennen, dass er schon dort stimmt, und würde es jedes Mal neu tun.
public static class Twitchplanabgleich
{
    /// Woche der Segmente — der Platz im Kalender
    private const int MinutenJeWoche = 7 * 24 * 60;

    // Wie viele Wochen voraus nach dem nächsten Vorkommen gesucht wird
    private const int WochenVoraus = 104;

    /// Kennung eines Wochenplan-Eintrags als Quelle — Wochenplan und sein Eintrag
    public static string QuelleWochenplan(Wochenplan plan, Wocheneintrag eintrag) => "w:" + plan.Kennung + "/" + eintrag.Kennung;

    /// Kennung einer Serie als Quelle
    public static string QuelleSerie(Serie serie) => "s:" + serie.Kennung;

    /// Der Wunschzustand — je Wochenplan-Eintrag und je Serie eine Reihe mit ihrem nächsten Vorkommen.
    public static List<Twitchreihe> Soll(Planungsdaten daten, DateTime jetzt, IEnumerable<Streamtermin>? termine = null) {
        // Only cancellations of planned appointments are considered; an empty or null list cancels
        // nothing.
        List<Streamtermin> abgesagt = (termine ?? []).Where(t => t.Abgesagt && t.Geplant).ToList();
        List<Twitchreihe> soll = [];

        foreach (Wochenplan plan in daten.Wochenplaene.Where(p => p.Aktiv))
            foreach (Wocheneintrag eintrag in plan.Eintraege) {
                // Das nächste Vorkommen, das gilt: der Takt, gestrichene Tage, Pausen
                DateTime? naechstes = NaechstesVorkommen(eintrag, jetzt, t => WochenplanGespielt(daten, plan, eintrag, t, abgesagt));
                if (naechstes == null)
                    continue;
                DateTime start = naechstes.Value;
                soll.Add(new Twitchreihe(
                    QuelleWochenplan(plan, eintrag),
                    (plan.Name.Trim().Length > 0 ? plan.Name.Trim() : "Wochenplan") + " · " + Zuerich.Tag(start.DayOfWeek) + " " + start.ToString("HH:mm", CultureInfo.InvariantCulture),
                    start,
                    Twitchdienst.Segmentdauer(eintrag.DauerMinuten),
                    Twitchdienst.Segmenttitel(Titelvorlage.FuerEintrag(eintrag, start, eintrag.NaechsteFolge)),
                    eintrag.Spiel.Trim()
                ) { Gespielt = t => WochenplanGespielt(daten, plan, eintrag, t, abgesagt) });
            }

        foreach (Serie serie in daten.Serien.Where(s => !s.Abgeschlossen)) {
            // Cancelled runs, runs marked cancelled by an appointment and runs inside a pause that
            // also covers series are dropped before the next run is chosen, so they never become
            // the start or the title.
            List<Serienlauf> laeufe = serie.Laeufe.Where(l => !l.Abgesagt && !LaufAbgesagt(serie, l, abgesagt) && !InPause(daten, l.Beginn, serie: true)).OrderBy(l => l.Beginn).ToList();
            // The running evening still counts until its end, so a run already started but not
            // finished keeps the title and duration.
            Serienlauf? naechstes = laeufe.FirstOrDefault(l => l.Beginn.AddMinutes(Dauer(serie, l)) > jetzt);
            if (naechstes != null) {
                // The Twitch start must lie in the future, so it moves to the first run that has
                // not begun; if none remains, the running one is used.
                Serienlauf ab = laeufe.FirstOrDefault(l => l.Beginn > jetzt) ?? naechstes;
                soll.Add(new Twitchreihe(
                    QuelleSerie(serie),
                    serie.Name.Trim().Length > 0 ? serie.Name.Trim() : "Serie",
                    ab.Beginn,
                    Twitchdienst.Segmentdauer(Dauer(serie, naechstes)),
                    Twitchdienst.Segmenttitel(Titelvorlage.FuerLauf(serie, naechstes)),
                    serie.Spiel.Trim()
                ) { Gespielt = t => laeufe.Any(l => l.Beginn.Date == t.Date) });
            }
        }

        return soll;
    }

    private static int Dauer(Serie serie, Serienlauf lauf) => lauf.DauerMinuten > 0 ? lauf.DauerMinuten : serie.DauerMinuten;

    /// Der nächste gültige Termin nach jetzt; die Markierung entscheidet, welche Tage gespielt werden.
    internal static DateTime? NaechstesVorkommen(Wocheneintrag eintrag, DateTime jetzt, Func<DateTime, bool> gespielt) {
        TimeSpan uhr = Uhrzeit(eintrag.Uhrzeit);
        // DayOfWeek counts Sunday as 0; adding 6 modulo 7 shifts it so Monday is 0 and Sunday is
        // 6, matching the offset from the Monday returned by Zuerich.Montag.
        int tag = ((int)eintrag.Wochentag + 6) % 7;
        DateTime montag = Zuerich.Montag(jetzt);
        // Tries this week and up to WochenVoraus further weeks; a rhythm, a week limit or long
        // pauses can skip many weeks, and if none is played in that range the entry produces no
        // series.
        for (int wochen = 0; wochen <= WochenVoraus; wochen++) {
            DateTime start = montag.AddDays(wochen * 7 + tag) + uhr;
            // The occurrence must lie strictly after jetzt, so an evening starting exactly now
            // counts as past and the following week is tried.
            if (start > jetzt && gespielt(start))
                return start;
        }
        return null;
    }

    /// Die Uhrzeit — leer gilt als 20 Uhr
    internal static TimeSpan Uhrzeit(string text)
        => TimeSpan.TryParseExact((text ?? string.Empty).Trim(), ["hh\\:mm", "h\\:mm"], CultureInfo.InvariantCulture, out TimeSpan zeit) ? zeit : new TimeSpan(20, 0, 0);

    /// Gilt der Plan für den Tag? Vor <i>ab</i> nicht, danach je nach Takt nur jede n-te Woche und höchstens <i>wochen</i> Wochen lang
    public static bool PlanGilt(Wochenplan plan, DateTime tag) {
        if (!plan.Aktiv || tag.Date < plan.Ab.Date)
            return false;
        // Der Montag der Woche — Donnerstag ist nicht schon nächste Woche
        int woche = (Zuerich.Montag(tag) - Zuerich.Montag(plan.Ab)).Days / 7;
        // Wochen of 0 or less means no limit; otherwise weeks 0 to Wochen-1 are valid.
        if (plan.Wochen > 0 && woche >= plan.Wochen)
            return false;
        // A Rhythmus of 0 or below is treated as 1, which avoids modulo by zero and plays every
        // week.
        return woche % Math.Max(plan.Rhythmus, 1) == 0;
    }

    /// Läuft der Eintrag diesen Tag auf Twitch? Nicht, wenn der Plan nicht gilt, eine Pause, ein Serienlauf
    /// oder ein Event ihn aussetzt oder der Termin abgesagt ist
    internal static bool WochenplanGespielt(Planungsdaten daten, Wochenplan plan, Wocheneintrag eintrag, DateTime t, IReadOnlyCollection<Streamtermin> abgesagt) {
        if (!PlanGilt(plan, t) || InPause(daten, t, serie: false))
            return false;
        // Serien, die den Wochenplan aussetzen, an ihren Lauftagen
        if (daten.Serien.Any(s => !s.Abgeschlossen && s.WochenplanAussetzen && s.Laeufe.Any(l => !l.Abgesagt && l.Beginn.Date == t.Date)))
            return false;
        // Events, die die Streams aussetzen
        if (daten.Events.Any(e => e.StreamsAussetzen && e.Beginn is DateTime a && e.LetzterTag is DateTime b && t.Date >= a.Date && t.Date <= b))
            return false;
        // The key has to match the HerkunftKennung stored on a cancelled appointment of origin
        // "wochenplan", so its form plan/entry/yyyy-MM-dd must not change.
        string kennung = plan.Kennung + "/" + eintrag.Kennung + "/" + t.ToString("yyyy-MM-dd");
        return !abgesagt.Any(x => x.Herkunft == "wochenplan" && x.HerkunftKennung == kennung);
    }

    private static bool InPause(Planungsdaten daten, DateTime t, bool serie) => daten.Pausen.Any(p => p.Umfasst(t) && (!serie || p.AuchSerien));

    private static bool LaufAbgesagt(Serie serie, Serienlauf lauf, IReadOnlyCollection<Streamtermin> abgesagt)
        => abgesagt.Any(x => x.Herkunft == "serie" && (x.HerkunftKennung == serie.Kennung + "/" + lauf.Kennung || (lauf.TerminKennung.Length > 0 && x.Kennung == lauf.TerminKennung)));

    /// Wochen-Reihenfolge: am selben Slot das <b>erste</b> in der Liste gewinnt.
    public static List<(Twitchreihe Anderer, Twitchreihe Verlierer)> Ueberschneidungen(IReadOnlyList<Twitchreihe> reihen) {
        List<(Twitchreihe, Twitchreihe)> ueberschneidungen = [];
        // Each series is compared only with earlier ones, and the first clash found is enough, so
        // every later series is reported at most once.
        for (int i = 0; i < reihen.Count; i++)
            for (int j = 0; j < i; j++)
                if (Ueberschneiden(reihen[i].MinuteDerWoche, reihen[i].DauerMinuten, reihen[j].MinuteDerWoche, reihen[j].DauerMinuten)) {
                    ueberschneidungen.Add((reihen[j], reihen[i]));
                    break;
                }
        return ueberschneidungen;
    }

    /// Überschneiden sich zwei Abende auf der Wochenuhr? Der Kalender geht im Kreis, über Sonntag 24:00
    /// hinaus zählen die Minuten von vorn.
    internal static bool Ueberschneiden(int a, int da, int b, int db) {
        // Wraps a signed difference into 0..MinutenJeWoche-1, since C# % keeps the sign of the
        // dividend. Example: a = 10070 (Sunday 23:50), b = 10 (Monday 00:10) gives Rest(b - a) =
        // 20, so a 30-minute evening at a overlaps b across the week boundary.
        static int Rest(int x) => ((x % MinutenJeWoche) + MinutenJeWoche) % MinutenJeWoche;
        // Two spans on the circular week overlap when either start lies inside the other's span,
        // measured forward from that other start; equal starts always overlap because the rest is
        // 0 and a duration is assumed positive.
        return Rest(b - a) < da || Rest(a - b) < db;
    }

    /// Minute der Woche von Montag, 00:00
    internal static int MinuteDerWoche(DateTime t) => ((int)t.DayOfWeek + 6) % 7 * 24 * 60 + t.Hour * 60 + t.Minute;

    /// Gleicht nur den Urlaub auf Twitch ab, ohne die Reihen anzufassen.
    public static async Task<Twitchplanergebnis> UrlaubAbgleichenAsync(Planungsdaten daten, ITwitchplanziel ziel, DateTime jetzt, CancellationToken abbruch = default) {
        Twitchplanergebnis ergebnis = new();
        string vorher = Fingerabdruck(daten);
        try {
            Twitchzeitplanstand stand = await ziel.ZeitplanLesenAsync(abbruch);
            await UrlaubAbgleichenAsync(daten, ziel, jetzt, stand, ergebnis, null, abbruch);
        } catch (OperationCanceledException) { throw; } catch (Exception ex) {
            ergebnis.Fehler.Add(Sprachen.Sprache.T("Urlaub: {0}", ex.Message));
        }
        ergebnis.DatenGeaendert = Fingerabdruck(daten) != vorher;
        return ergebnis;
    }

    /// Die Pause, deren Urlaub auf Twitch stehen soll — die früheste mit Twitch-Urlaub, deren Rückkehr noch aussteht
    public static Pause? UrlaubPause(Planungsdaten daten, DateTime jetzt)
        => daten.Pausen.Where(p => p.TwitchUrlaub && p.Rueckkehr > jetzt).OrderBy(p => p.Von).FirstOrDefault();

    private static async Task UrlaubAbgleichenAsync(Planungsdaten daten, ITwitchplanziel ziel, DateTime jetzt, Twitchzeitplanstand stand, Twitchplanergebnis ergebnis, IProgress<string>? melden, CancellationToken abbruch) {
        try {
            Pause? pause = UrlaubPause(daten, jetzt);
            if (pause != null) {
                DateTime von = pause.Von.Date, bis = pause.Rueckkehr;
                // Steht der Urlaub schon, lässt der Abgleich ihn stehen
                if (stand.Urlaub is not { } gesetzt || Zuerich.Ortszeit(gesetzt.Bis) != bis || (von > jetzt && Zuerich.Ortszeit(gesetzt.Von) != von)) {
                    // A vacation that has already begun starts at the current minute, with seconds
                    // cut off.
                    DateTime anfang = von > jetzt ? von : new DateTime(jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, 0);
                    melden?.Report(Sprachen.Sprache.T("Twitch: Urlaub {0:dd.MM.}–{1:dd.MM.}", von, bis));
                    await ziel.UrlaubSetzenAsync(anfang, bis, abbruch);
                    ergebnis.Urlaub = Sprachen.Sprache.T("gesetzt {0:dd.MM.}–{1:dd.MM.}", von, bis);
                }
                // The pause is recorded even if the vacation was already set, so it can be lifted
                // later once no pause is due.
                daten.TwitchUrlaubPause = pause.Kennung;
            } else if (daten.TwitchUrlaubPause.Length > 0) {
                // The vacation is lifted only if Twitch still shows one; the record is cleared
                // either way.
                if (stand.Urlaub is not null) {
                    melden?.Report(Sprachen.Sprache.T("Twitch: Urlaub aufheben"));
                    await ziel.UrlaubAufhebenAsync(abbruch);
                    ergebnis.Urlaub = Sprachen.Sprache.T("aufgehoben");
                }
                daten.TwitchUrlaubPause = string.Empty;
            }
        } catch (OperationCanceledException) { throw; } catch (Exception ex) {
            ergebnis.Fehler.Add(Sprachen.Sprache.T("Urlaub: {0}", ex.Message));
        }
    }

    /// Plant den Zeitplan nach <paramref name="daten" /> — alle Segmente, die zu einem Plan gehören, werden
    /// angelegt, nachgezogen, abgesagt oder entfernt.
    public static async Task<Twitchplanergebnis> AusfuehrenAsync(Planungsdaten daten, ITwitchplanziel ziel, DateTime jetzt, IEnumerable<Streamtermin>? termine = null, IProgress<string>? melden = null, CancellationToken abbruch = default) {
        Twitchplanergebnis ergebnis = new();
        string vorher = Fingerabdruck(daten);
        Twitchzeitplanstand stand;
        try { stand = await ziel.ZeitplanLesenAsync(abbruch); } catch (OperationCanceledException) { throw; } catch (Exception ex) {
            ergebnis.Fehler.Add(Sprachen.Sprache.T("Zeitplan lesen: {0}", ex.Message));
            return ergebnis;
        }

        // The target state is built before anything is deleted, so the removal step below can
        // compare against it.
        List<Twitchreihe> soll = Soll(daten, jetzt, termine);

        // The vacation is synced before the series, and its errors are collected without stopping
        // the series sync.
        await UrlaubAbgleichenAsync(daten, ziel, jetzt, stand, ergebnis, melden, abbruch);

        // Unsere Segmente, erkannt an ihrem Stamm
        HashSet<string> unsere = daten.TwitchSerien.Where(ts => ts.Kennung.Length > 0).Select(ts => Twitchdienst.Segmentstamm(ts.Kennung)).ToHashSet();

        // Weg, was nicht mehr zum Soll gehört
        foreach (Twitchserie ts in daten.TwitchSerien.Where(ts => soll.All(r => r.Quelle != ts.Quelle)).ToList()) {
            abbruch.ThrowIfCancellationRequested();
            try {
                if (ts.Kennung.Length > 0) {
                    melden?.Report(Sprachen.Sprache.T("Twitch: entferne Reihe {0}", ts.Quelle));
                    await ziel.SegmentLoeschenAsync(ts.Kennung, abbruch);
                    ergebnis.Entfernt++;
                }
                daten.TwitchSerien.Remove(ts);
            } catch (OperationCanceledException) { throw; } catch (Exception ex) { ergebnis.Fehler.Add(Sprachen.Sprache.T("{0} entfernen: {1}", ts.Quelle, ex.Message)); }
        }

        // Fremde wiederkehrende Segmente belegen ihren Platz in der Woche — dort tragen wir nichts ein
        List<(string Anzeige, int Woche, int Dauer)> belegt = [.. stand.Segmente
            .Where(s => s.Wiederkehrend && !unsere.Contains(s.Stamm))
            .GroupBy(s => s.Stamm).Select(g => g.OrderBy(s => s.Beginn).First()).Select(s => (Anzeige: "«" + s.Titel + "»", Woche: MinuteDerWoche(Zuerich.Ortszeit(s.Beginn)), Dauer: Math.Max((int)(s.Ende - s.Beginn).TotalMinutes, 1)))];

        // Reihen, die ihren Platz schon haben, zuerst, danach nach Beginn
        List<Twitchreihe> reihen = soll.OrderBy(r => daten.TwitchSerien.Any(ts => ts.Quelle == r.Quelle && ts.Kennung.Length > 0 && Platz(ts.Stand) == r.Platz) ? 0 : 1).ThenBy(r => r.Start).ToList();
        foreach (Twitchreihe reihe in reihen) {
            abbruch.ThrowIfCancellationRequested();
            try {
                await ReiheAbgleichenAsync(daten, ziel, jetzt, stand, reihe, belegt, ergebnis, melden, abbruch);
            } catch (OperationCanceledException) { throw; } catch (Exception ex) {
                ergebnis.Fehler.Add(reihe.Anzeige + ": " + ex.Message);
                melden?.Report("  " + Sprachen.Sprache.T("Fehler: {0}", ex.Message));
            }
        }

        ergebnis.DatenGeaendert = Fingerabdruck(daten) != vorher;
        return ergebnis;
    }

    private static async Task ReiheAbgleichenAsync(Planungsdaten daten, ITwitchplanziel ziel, DateTime jetzt, Twitchzeitplanstand stand, Twitchreihe reihe, List<(string Anzeige, int Woche, int Dauer)> belegt, Twitchplanergebnis ergebnis, IProgress<string>? melden, CancellationToken abbruch) {
        Twitchserie? eintrag = daten.TwitchSerien.FirstOrDefault(x => x.Quelle == reihe.Quelle);
        if (eintrag == null) {
            eintrag = new Twitchserie { Quelle = reihe.Quelle };
            daten.TwitchSerien.Add(eintrag);
        }

        // Unser Platz frei? Sonst wird die Reihe nicht eingetragen
        (string Anzeige, int, int) beleg = belegt.FirstOrDefault(b => Ueberschneiden(reihe.MinuteDerWoche, reihe.DauerMinuten, b.Item2, b.Item3));
        if (beleg.Anzeige != null) {
            ergebnis.Fehler.Add(Sprachen.Sprache.T("{0} ({1}) überschneidet sich mit {2} — nicht eingetragen", reihe.Anzeige, Zuerich.Kurz(reihe.Start), beleg.Anzeige));
            if (eintrag.Kennung.Length == 0)
                daten.TwitchSerien.Remove(eintrag);
            return;
        }

        // Vorkommen ab jetzt, ältestes zuerst
        List<Twitchsegment> vorkommen = [];
        if (eintrag.Kennung.Length > 0) {
            string stamm = Twitchdienst.Segmentstamm(eintrag.Kennung);
            vorkommen = stand.Segmente.Where(s => s.Stamm == stamm && Zuerich.Ortszeit(s.Ende) > jetzt).OrderBy(s => s.Beginn).ToList();

            // The stored Kennung is moved to the earliest future occurrence of the same stem, so
            // later update and cancel calls address that occurrence.
            if (vorkommen.Count > 0)
                eintrag.Kennung = vorkommen[0].Kennung;
            else {
                // Reicht der gelesene Zeitplan nicht bis zum Beginn, bleibt die Bindung stehen
                if (stand.Vollstaendig || (stand.GelesenBis is { } bis && reihe.Start <= Zuerich.Ortszeit(bis))) {
                    melden?.Report(Sprachen.Sprache.T("Twitch: {0} ist im Zeitplan nicht mehr da — lege neu an", reihe.Anzeige));
                    eintrag.Kennung = string.Empty;
                    eintrag.AbgesagtFuer = null;
                }
            }
        }

        // Hat die Reihe einen neuen Platz, wird das Segment gelöscht und neu angelegt
        if (eintrag.Kennung.Length > 0 && Platz(eintrag.Stand) != reihe.Platz) {
            melden?.Report(Sprachen.Sprache.T("Twitch: {0} hat einen neuen Platz — lösche und lege neu an", reihe.Anzeige));
            await ziel.SegmentLoeschenAsync(eintrag.Kennung, abbruch);
            ergebnis.Entfernt++;
            eintrag.Kennung = string.Empty;
            eintrag.AbgesagtFuer = null;
            vorkommen = [];
        }

        // Stimmt der Stand nicht mehr, wird das Segment in einem Zug nachgezogen
        if (eintrag.Kennung.Length > 0 && eintrag.Stand != reihe.Stand) {
            melden?.Report(Sprachen.Sprache.T("Twitch: ziehe nach {0} → «{1}»", reihe.Anzeige, reihe.Titel));
            if (await ziel.SegmentNachziehenAsync(eintrag.Kennung, reihe.Titel, reihe.DauerMinuten, reihe.Kategorie, abbruch)) {
                eintrag.Stand = reihe.Stand;
                ergebnis.Nachgezogen++;
            } else {
                eintrag.Kennung = string.Empty;
                eintrag.AbgesagtFuer = null;
                vorkommen = [];
            }
        }

        if (eintrag.Kennung.Length == 0) {
            // In der Vergangenheit wird nichts angelegt
            if (reihe.Start <= jetzt) {
                daten.TwitchSerien.Remove(eintrag);
                return;
            }
            melden?.Report(Sprachen.Sprache.T("Twitch: lege an {0} ab {1} «{2}»", reihe.Anzeige, Zuerich.Kurz(reihe.Start), reihe.Titel));
            eintrag.Kennung = await ziel.WiederkehrendAnlegenAsync(reihe.Start, reihe.DauerMinuten, reihe.Titel, reihe.Kategorie, abbruch);
            eintrag.Stand = reihe.Stand;
            eintrag.AbgesagtFuer = null;
            ergebnis.Angelegt++;
            // The new slot is added to belegt so later series in this pass cannot be placed over
            // it.
            belegt.Add((reihe.Anzeige, reihe.MinuteDerWoche, reihe.DauerMinuten));
            return;
        }

        // A series that stays also occupies its slot for the series that follow.
        belegt.Add((reihe.Anzeige, reihe.MinuteDerWoche, reihe.DauerMinuten));

        // Das nächste künftige Vorkommen
        Twitchsegment? naechstes = vorkommen.FirstOrDefault(s => Zuerich.Ortszeit(s.Beginn) > jetzt);
        if (naechstes == null)
            return;
        DateTime start = Zuerich.Ortszeit(naechstes.Beginn);
        DateTime woche = Zuerich.Montag(start);
        // An occurrence that is already cancelled is only recorded, so no second cancel call is
        // made.
        if (naechstes.Abgesagt) { eintrag.AbgesagtFuer = woche; return; }   // schon abgesagt — nicht doppelt
        // AbgesagtFuer remembers the week that was cancelled, so the same week is not cancelled
        // again while Twitch still shows the occurrence as open.
        if (reihe.Gespielt(start) || eintrag.AbgesagtFuer?.Date == woche)
            return; // soll so laufen, oder das Absagen ist geschehen

        melden?.Report(Sprachen.Sprache.T("Twitch: sage ab {0} am {1} (frei)", reihe.Anzeige, Zuerich.Kurz(start)));
        if (await ziel.NaechstesAbsagenAsync(eintrag.Kennung, abbruch)) {
            eintrag.AbgesagtFuer = woche;
            ergebnis.Abgesagt++;
        }
    }

    /// Der Platz des Eintrags — der Stand vermerkt ihn vorne, damit der Abgleich einen Platz-Wechsel
    /// von einer Zeitverstellung am selben Platz unterscheidet
    private static string Platz(string stand) { int zw = stand.IndexOf('|'); return zw < 0 ? stand : stand[..zw]; }

    /// Baut alles ab, was der Abgleich auf Twitch angelegt hat — auf Wunsch auch den Urlaub
    public static async Task<Twitchplanergebnis> AbbauenAsync(Planungsdaten daten, ITwitchplanziel ziel, bool urlaubAuch = true, CancellationToken abbruch = default) {
        Twitchplanergebnis ergebnis = new();
        string vorher = Fingerabdruck(daten);
        foreach (Twitchserie ts in daten.TwitchSerien.ToList()) {
            abbruch.ThrowIfCancellationRequested();
            try {
                if (ts.Kennung.Length > 0) {
                    await ziel.SegmentLoeschenAsync(ts.Kennung, abbruch);
                    ergebnis.Entfernt++;
                }
                daten.TwitchSerien.Remove(ts);
            } catch (OperationCanceledException) { throw; } catch (Exception ex) { ergebnis.Fehler.Add(Sprachen.Sprache.T("{0} entfernen: {1}", ts.Quelle, ex.Message)); }
        }
        // The vacation is lifted only when the tool itself set it, and the record is cleared only
        // after the call succeeds, so a failed call can be retried.
        if (urlaubAuch && daten.TwitchUrlaubPause.Length > 0) {
            try {
                await ziel.UrlaubAufhebenAsync(abbruch);
                daten.TwitchUrlaubPause = string.Empty;
                ergebnis.Urlaub = Sprachen.Sprache.T("aufgehoben");
            } catch (OperationCanceledException) { throw; } catch (Exception ex) { ergebnis.Fehler.Add(Sprachen.Sprache.T("Urlaub: {0}", ex.Message)); }
        }
        ergebnis.DatenGeaendert = Fingerabdruck(daten) != vorher;
        return ergebnis;
    }

    /// <summary>
    /// Covers every field the sync writes, so DatenGeaendert is true only when saved state really
    /// changed.
    /// </summary>
    private static string Fingerabdruck(Planungsdaten d) => d.TwitchUrlaubPause + "#" + string.Join(";", d.TwitchSerien.Select(t => $"{t.Quelle}|{t.Kennung}|{t.Stand}|{t.AbgesagtFuer:yyyy-MM-dd}"));
}
