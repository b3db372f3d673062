using Sendezentrale.App;
using System.IO;
using System.Net.Http;
using System.Windows;
using Sendezentrale.Einrichtung;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

public partial class MainWindow
{
    #region Anzeige und Knöpfe

    /// <summary>
    /// Oben in der Anzeige steht, was der Automat gerade tut — Wochenplan voraus
    /// (nachziehend oder auf den gewählten Stichtag) und die nächste Pause.
    /// </summary>
    private void PlanStandZeigen()
    {
        var jetzt = DateTime.Now;
        var teile = new List<string>
        {
            _einstellungen.PlanAutomatik
                ? _planNachziehTakt.IsEnabled ? T("Automatik: Webseite, Twitch und YouTube ziehen gleich nach") : T("Automatik an")
                : T("Automatik aus — «Auf die Webseite stellen» und «Twitch + YouTube abgleichen» von Hand"),
        };

        // The schedule hint appears only when at least one weekly plan is active.
        if (Planung.Wochenplaene.Any(w => w.Aktiv))
        {
            // "rollierend" keeps the given number of weeks filled. Any other mode shows the next
            // cutoff date.
            teile.Add(Planung.Regeln.Eintragmodus == "rollierend"
                ? T(Planung.Regeln.Wochen == 1 ? "Wochenplan: immer {0} Woche voraus" : "Wochenplan: immer {0} Wochen voraus", Planung.Regeln.Wochen)
                : T("nächstes Eintragen {0}", Sprache.Zeit(Sendezentrale.Planung.Planungslauf.NaechsterStichtag(Planung.Regeln, jetzt), "ddd dd.MM. HH:mm", "ddd M/d h:mm tt")));
        }

        // Die nächste Pause des noch nicht erledigten Zeitraums — auch, wenn noch
        // keine angefangen hat. So steht die ganze Bandbreite vorn in der Anzeige,
        // statt erst sichtbar zu werden, wenn sie schon im Gang ist.
        var naechste = Planung.Pausen.FirstOrDefault(p => p.Bis.Date >= jetzt.Date);
        if (naechste is not null)
        {
            // The next pause is "Pause bis" (until) when today falls inside it, otherwise "Pause
            // ab" (from).
            teile.Add(naechste.Umfasst(jetzt)
                ? T("Pause bis {0:dd.MM.}", naechste.Bis)
                : T("Pause ab {0:dd.MM.}", naechste.Von));
        }

        StreamStand.Text = string.Join(" · ", teile);
    }

    #endregion

    #region Live-Abgleich

    /// <summary>
    /// Ein geplanter Termin verschwindet im Streamplan. Gehört er zu einem Serienlauf,
    /// wird der Lauf abgesagt; gehört er zu einem Event-Zeitfenster, wird dort der
    /// Stream abgewählt.
    /// </summary>
    private void PlanTerminGeloescht(Streamtermin termin)
    {
        // Appointments not created by the planner are left alone. Only planned ones link back to a
        // series run or an event window.
        if (!termin.Geplant)
        {
            return;
        }

        // Only a run the series still lists is cancelled here; its appointment ID is cleared so
        // later syncs do not look for the deleted appointment. The match yields the run as the
        // second element of the tuple.
        if (Sendezentrale.Planung.Planungslauf.SerieVon(Planung, termin) is (_, var abgehaengt))
        {
            abgehaengt.Abgesagt = true;
            abgehaengt.TerminKennung = string.Empty;
        }
        else if (termin.Herkunft == "event")
        {
            // The origin ID has the form "plan/window". With no slash, teile has one entry, and
            // the Length check on the next lines keeps teile[1] from being read.
            var teile = termin.HerkunftKennung.Split('/');
            var plan = Planung.Events.FirstOrDefault(e => e.Kennung == teile[0]);
            var fenster = plan?.Fenster.FirstOrDefault(f => teile.Length > 1 && f.Kennung == teile[1]);
            if (fenster is not null)
            {
                fenster.Stream = false;
                fenster.TerminKennung = string.Empty;
            }
        }

        // Saved in every planned case, even when no series run or event window matched.
        PlanungSpeichern();
    }

    #endregion

    #region Twitch-Zeitplan

    /// <summary>
    /// Was der Plan-Takt zusätzlich erledigt: den Twitch-Zeitplan stündlich angleichen,
    /// fällige Wochenplan-Bilder und alle 15 Minuten die Suche nach Rennergebnissen.
    /// </summary>
    private async Task PlanTaktZusatzAsync(DateTime jetzt)
    {
        // Stündlich neu angleichen — aber nur, wenn es etwas zu planen gibt.
        if (jetzt - _planTwitchZuletzt >= TimeSpan.FromHours(1))
        {
            // When nothing is planned, the sync is skipped. _planTwitchZuletzt stays unchanged, so
            // this check runs again on every tick.
            if (Planung.Wochenplaene.Count > 0 || Planung.Serien.Count > 0 || Planung.Pausen.Count > 0)
            {
                await PlanTwitchAsync();
            }
        }

        await WochenplanBildFaelligAsync(jetzt);

        // Ergebnisse der LMU-Sessions — rund alle 15 Minuten genügt.
        if (jetzt - _planErgebnisseZuletzt >= TimeSpan.FromMinutes(15))
        {
            // The timestamp is set before the search, so a failing search does not repeat on every
            // tick either.
            _planErgebnisseZuletzt = jetzt;
            ErgebnisseSuchen(jetzt);
        }
    }

    /// <summary>
    /// Twitch-Zeitplan, Discord-Eventfenster und Discord-Meldungen nacheinander abgleichen.
    /// </summary>
    private async Task PlanDraussenZusatzAsync()
    {
        await PlanTwitchAsync();
        await DiscordEventfensterAsync();
        await DiscordMeldungenAsync();
    }

    /// <summary>
    /// Gleicht den Twitch-Zeitplan mit der Planung ab — wiederkehrend, nur den Urlaub
    /// oder baut einen früheren Stand ab, je nach Einstellung.
    /// </summary>
    private async Task PlanTwitchAsync()
    {
        // The timestamp is set before the login check. A logged-out Twitch account is therefore
        // also retried only after the hourly interval, not on every tick.
        _planTwitchZuletzt = DateTime.Now;
        var twitch = Twitch;
        if (!twitch.Angemeldet)
        {
            return;
        }

        try
        {
            Twitchplanergebnis? ergebnis = null;
            if (Twitchzeitplan.Wiederkehrend(_einstellungen))
            {
                ergebnis = await Twitchplanabgleich.AusfuehrenAsync(
                    Planung, twitch, DateTime.Now, _datenbank.Streams(),
                    new Progress<string>(z => RegieMelden(
                        z.StartsWith("Twitch:", StringComparison.Ordinal) ? z : "Twitch: " + z)));
            }
            else if (Twitchzeitplan.An(_einstellungen))
            {
                // Wiederkehrende Serien aus einem früheren Stand zuerst abbauen, dann nur den Urlaub abgleichen.
                if (Planung.TwitchSerien.Count > 0)
                {
                    // Old recurring segments are removed first, so the vacation sync below works
                    // on a schedule without them. urlaubAuch is false here because the schedule
                    // itself stays on.
                    await Twitchplanabgleich.AbbauenAsync(Planung, twitch, urlaubAuch: false);
                }

                ergebnis = await Twitchplanabgleich.UrlaubAbgleichenAsync(Planung, twitch, DateTime.Now);
            }
            else if (Planung.TwitchSerien.Count > 0 || Planung.TwitchUrlaubPause.Length > 0)
            {
                // Der Zeitplan ist aus, aber die Anwendung hält noch einen Stand von einem früheren
                // Twitch-Plan — den baut sie ab.
                ergebnis = await Twitchplanabgleich.AbbauenAsync(Planung, twitch, urlaubAuch: true);
            }

            // null means none of the three modes applied, so there is nothing to save or report.
            if (ergebnis is null)
            {
                return;
            }

            if (ergebnis.DatenGeaendert)
            {
                PlanungSpeichern();
            }

            if (ergebnis.Text.Length > 0)
            {
                RegieMelden(T("Twitch-Zeitplan: {0}", ergebnis.Text));
            }
        }
        catch (Exception ex)
        {
            // Every failure, including network errors, only ends up as a control-room message. The
            // next attempt comes after the hourly interval at the earliest.
            RegieMelden(T("Twitch-Zeitplan: {0}", ex.Message));
        }
    }

    #endregion

    #region Punktevorlagen

    /// <summary>Alle Punktevorlagen als Kennung und Name.</summary>
    private IReadOnlyList<(string Kennung, string Name)> PunktevorlagenAuswahl()
    {
        return Punktevorlagen.Alle(Planung)
            .Select(v => (v.Kennung, v.Name))
            .ToList();
    }

    private IReadOnlyList<string> PunktetabellenNamen(string kennung)
    {
        var vorlage = Punktevorlagen.Finden(kennung, Planung);
        return vorlage is null ? [] : vorlage.Tabellen.Select(t => t.Name).ToList();
    }

    private void PunktevorlagenBearbeiten()
    {
        if (!Wertungsfenster.Vorlagen(this, Planung))
        {
            return;
        }

        PlanungSpeichern();
        PlanGeaendert();
    }

    /// <summary>Die Wertungstabellen der Serie für die Webseite — erst, wenn ein Lauf ein bestätigtes Ergebnis hat; bis dahin null.</summary>
    private object? WebTabellen(Serie serie)
    {
        // Without a points template or a confirmed run, the website gets no tables (null), not
        // empty ones.
        if (serie.Punktevorlage.Length == 0 || !serie.Laeufe.Any(l => l.Ergebnis?.Bestaetigt is true))
        {
            return null;
        }

        Sendezentrale.Streams.Webtabelle Tabelle(Wertungstabelle t) => new(
            t.Name,
            t.Fahrer.Select(z => Webzeile(z, false)).ToList(),
            t.Teams.Select(z => Webzeile(z, true)).ToList());

        var stand = Meisterschaft.Berechnen(serie, Planung);
        // The overall table is passed separately. All other tables go into the list, so it never
        // appears twice.
        var gesamt = stand.Tabellen.FirstOrDefault(t => t.Gesamt);

        return new Sendezentrale.Streams.Webtabellen(
            stand.Tabellen.Where(t => !t.Gesamt).Select(Tabelle).ToList(),
            gesamt is null ? null : Tabelle(gesamt));
    }

    private void WertungZeigen(Serie serie)
    {
        Wertungsfenster.Tabellen(this, serie, Meisterschaft.Berechnen(serie, Planung));
    }

    /// <summary>Eine LMU-Serie gleicht die Ergebnisse automatisch ab.</summary>
    private static bool IstLmu(Serie serie) => Sendezentrale.Streams.Rennstrecken.Simulation(serie.Spiel) is { } s
        && s.Contains("lmu", StringComparison.OrdinalIgnoreCase)
        || serie.Spiel.Contains("Le Mans Ultimate", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sucht ein LMU-Rennergebnis zu einem Serienlauf; Laufdaten und Dauer der Serie werden mitgegeben.</summary>
    private Rennergebnis? LmuFuer(Serie serie, Serienlauf lauf)
    {
        var dateien = LmuErgebnisse.Ordner()
            .SelectMany(LmuErgebnisse.Dateien)
            .ToList();

        // A run duration of 0 or less means: use the series duration.
        var dauer = lauf.DauerMinuten > 0 ? lauf.DauerMinuten : serie.DauerMinuten;
        return LmuErgebnisse.Einlesen(lauf, dateien, dauer);
    }

    /// <summary>Öffnet das Ergebnis eines Laufs zum Prüfen — gelesen oder von Hand eingegeben.</summary>
    private Task ErgebnisBearbeitenAsync(Serie serie, Serienlauf lauf)
    {
        var vorlage = Punktevorlagen.Finden(serie.Punktevorlage, Planung);

        // Bei LMU-Serien liest das Fenster das Ergebnis aus den Dateien der Simulation.
        Func<Rennergebnis?>? lesen = IstLmu(serie) ? () => LmuFuer(serie, lauf) : null;

        // Liegt noch kein Ergebnis vor, wird es gelesen, ehe das Fenster aufgeht.
        if (lauf.Ergebnis is null && lesen is not null)
        {
            try
            {
                // An exception here still lets the window open, with no result. An automatic
                // result that is found is stored unconfirmed.
                lauf.Ergebnis = lesen();
            }
            catch (Exception ex)
            {
                Melden(T("LMU-Ergebnis: {0}", ex.Message));
            }
        }

        var ergebnis = Wertungsfenster.Pruefen(this, serie, lauf, vorlage, lesen);

        if (ergebnis is null)
        {
            // Dialog cancelled: a result read just now was only kept in memory. It is saved so it
            // is not read again next time.
            if (lauf.Ergebnis is { Bestaetigt: false })
            {
                PlanungSpeichern();
            }

            PlanAnsichtAuffrischen();
            return Task.CompletedTask;
        }

        lauf.Ergebnis = ergebnis;
        PlanungSpeichern();
        // Discarded on purpose. The Discord and clan messages run in the background and do not
        // hold up the dialog; errors in them do not reach this method.
        _ = DiscordErgebnisAsync(serie, lauf);
        _ = ClanErgebnisAsync(serie, lauf);
        PlanAnsichtAuffrischen();
        Melden(T("Ergebnis bestätigt: {0} · {1} {2} · {3} Fahrer gewertet.",
            serie.Name, T(Serienart.Laufname(serie.Art)), lauf.Nr,
            ergebnis.Zeilen.Count(z => !z.Ausgeschlossen)));
        PlanGeaendert();
        return Task.CompletedTask;
    }

    /// <summary>
    /// LMU-Ergebnisse zu den laufenden Serien — sucht für beendete Läufe der letzten
    /// vierzehn Tage ohne Ergebnis nach passenden Sessions. Die Suche geschieht ohne
    /// Nachfrage; geprüft und bestätigt wird von Hand.
    /// </summary>
    private void ErgebnisseSuchen(DateTime jetzt)
    {
        var gefunden = false;
        foreach (var serie in Planung.Serien.Where(s => !s.Abgeschlossen && IstLmu(s)))
        {
            // Runs that have not ended yet are skipped (start plus duration must be in the past),
            // and so are runs that started more than 14 days ago. Example: start at 20:00 with 90
            // minutes counts only from 21:30.
            foreach (var lauf in serie.Laeufe.Where(l => l.Ergebnis is null && !l.Abgesagt
                         && l.Beginn.AddMinutes(l.DauerMinuten > 0 ? l.DauerMinuten : serie.DauerMinuten) < jetzt
                         && l.Beginn > jetzt.AddDays(-14)))
            {
                try
                {
                    var ergebnis = LmuFuer(serie, lauf);
                    if (ergebnis is null)
                    {
                        // No matching session yet. The run is searched again in the next 15-minute
                        // pass.
                        continue;
                    }

                    // Nur vorgemerkt — bestätigt wird von Hand.
                    lauf.Ergebnis = ergebnis;
                    gefunden = true;
                    RegieMelden(T("Ergebnis gefunden: {0} · {1} {2} — in «02 Plan → Serien» prüfen und bestätigen.",
                        serie.Name, T(Serienart.Laufname(serie.Art)), lauf.Nr));
                }
                catch (Exception ex)
                {
                    RegieMelden(T("LMU-Ergebnis {0} {1}: {2}", serie.Name, lauf.Nr, ex.Message));
                }
            }
        }

        // Saved and refreshed only when at least one result was noted, so empty passes do not
        // write the planning file.
        if (!gefunden)
        {
            return;
        }

        PlanungSpeichern();
        PlanAnsichtAuffrischen();
        Melden("Neues Rennergebnis zum Prüfen — «02 Plan → Serien».");
    }

    /// <summary>
    /// Die Playlist zur Serie als Regal auf die YouTube-Kanalseite — nach Rückfrage.
    /// </summary>
    private async Task SerienRegalAsync(Serie serie)
    {
        var konto = _einstellungen.YouTubeKonten.FirstOrDefault(k => k.Kennung == serie.YouTubeKonto);
        var youtube = YouTubeDienst(konto);
        if (!youtube.Angemeldet)
        {
            Melden("Bei YouTube ist niemand angemeldet — ⚙ Einstellungen → Kanäle.");
            return;
        }

        // The playlist name takes precedence; an empty or whitespace-only name falls back to the
        // series name.
        var name = serie.Playlist.Trim().Length > 0 ? serie.Playlist.Trim() : serie.Name.Trim();

        if (MessageBox.Show(
                this,
                T("Die Playlist «{0}» als Regal auf die YouTube-Kanalseite setzen?", name),
                T("Kanalseite"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var (_, vorhanden) = await youtube.RegalAnlegenAsync(name);
            Melden(vorhanden
                ? T("Regal «{0}» steht auf der Kanalseite.", name)
                : T("Das Regal «{0}» stand schon auf der Kanalseite.", name));
        }
        catch (Exception ex)
        {
            Fehler("Regal auf der Kanalseite", ex);
        }
    }

    #endregion

    #region Qualität

    /// <summary>Die eingestellte Qualität.</summary>
    private Qualitaetswahl Wahl => _einstellungen.Qualitaet;

    private Bildformat Leinwand =>
        Bildformat.Lesen(Wahl.Leinwand) is { Taugt: true } gesetzt ? gesetzt
        : _qualitaetsstand is { Leinwand.Taugt: true } ? _qualitaetsstand.Leinwand
        : new Bildformat(1920, 1080);

    /// <summary>
    /// With no profile or a frame rate of 0, 60 is used.
    /// </summary>
    private int Bildrate => _qualitaetsstand is not null && _qualitaetsstand.Fps > 0 ? _qualitaetsstand.Fps : 60;

    /// <summary>
    /// Liest das aktuelle OBS-Profil und den neuesten Bericht und füllt die Qualitätsfelder.
    /// </summary>
    private void QualitaetZeigen()
    {
        try
        {
            var profil = Obsprofil.AktuellerProfilordner();
            _qualitaetsstand = profil is not null ? Obsprofil.Lesen(profil) : null;

            // 12 is passed to the report search unchanged.
            var bericht = Obsbericht.NeuestesMitLauf(12);
            _qualitaetsbefund = bericht is not null ? Einrichtung.Obsbericht.Lesen(bericht) : null;
            _qualitaetsKodierer = bericht is not null ? Obsbericht.Kodierer(bericht) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            QualitaetStand.Text = T("Die OBS-Einstellungen liessen sich nicht lesen: {0}", ex.Message);
            return;
        }

        // The columns are built only once, on the first successful read.
        if (_qfelder.Count == 0)
        {
            QualitaetSpaltenBauen();
        }

        // Solange niemand die Qualität selbst festgelegt hat, folgt sie den OBS-Einstellungen.
        if (!Wahl.Festgelegt && _qualitaetsstand is not null)
        {
            // Service order: the stream target from the OBS folder, then the saved quality service
            // if it is a known target, otherwise Twitch.
            var dienst = Einrichtung.Obsuebernahme.Streamziel(_qualitaetsstand.Ordner)
                ?? Einrichtung.Qualitaetsplan.Ziele.FirstOrDefault(z => z.Equals(_einstellungen.BildgueteDienst, StringComparison.OrdinalIgnoreCase))
                ?? "Twitch";
            var vorschlag = Einrichtung.Qualitaetsplan.AusObs(_qualitaetsstand, dienst);
            // AusObs setzt die Festlegung; der automatische Vorschlag bleibt ohne.
            vorschlag.Festgelegt = false;
            _einstellungen.Qualitaet = vorschlag;
        }

        QualitaetFelderFuellen();
        QualitaetStandZeigen();
    }

    #endregion
}
