using System.Diagnostics;
using System.IO;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sendezentrale.Betrieb;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using MessageBox = System.Windows.MessageBox;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    // --- Betrieb: Plan, Pausen, Discord --------------------------------------

    /// <summary>Die Liste der Pausen, mit einem Knopf für eine neue davor.</summary>
    private UIElement PausenBauen()
    {
        var aussen = new DockPanel();
        var oben = new WrapPanel();
        oben.Children.Add(PlanKnopf("+ Pause", PauseNeu, null, true));
        DockPanel.SetDock(oben, Dock.Top);
        aussen.Children.Add(oben);

        var liste = new StackPanel();
        var heute = DateTime.Today;
        // Breaks still running or ahead come first (false sorts before true), and past ones go to
        // the end; within each group they are ordered by start date.
        foreach (var pause in Planung.Pausen.OrderBy(p => p.Bis < heute).ThenBy(p => p.Von))
        {
            // Local copy of the loop variable for the click handlers below.
            var start = pause;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(PlanText((start.Einmalig ? PlanZeit(start.Von, "ddd dd.MM.yyyy", "ddd M/d/yyyy")
                    : $"{start.Von:dd.MM.yyyy} – {start.Bis:dd.MM.yyyy}")
                + (start.Grund.Trim().Length > 0 ? " · " + start.Grund.Trim() : string.Empty),
                groesse: 13, leise: start.Bis < heute, fett: true));
            text.Children.Add(PlanText(string.Join(" · ",
                new[] { Sprache.T("zurück am {0}", PlanZeit(start.Rueckkehr, "ddd dd.MM.", "ddd M/d")),
                        start.TwitchUrlaub ? Sprache.T("Twitch-Urlaub") : null,
                        start.Webseite ? Sprache.T("Webseite") : null,
                        start.AuchSerien ? Sprache.T("auch Serien") : null }
                    .Where(t => t != null)), groesse: 11));
            grid.Children.Add(text);
            var loeschen = new Button { Content = "Löschen", VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(10, 2, 10, 2) };
            // Handled stops the click from also reaching the block's own click, which would open
            // the editor.
            loeschen.Click += (_, e) => { e.Handled = true; _ = PauseLoeschenAsync(start); };
            Grid.SetColumn(loeschen, 1);
            grid.Children.Add(loeschen);
            liste.Children.Add(PlanBlock(grid, Pinsel("MutedBrush"), 1, true, () => PauseBearbeiten(start)));
        }
        if (Planung.Pausen.Count == 0)
            liste.Children.Add(PlanText("Keine Pause geplant.", groesse: 13));
        aussen.Children.Add(new ScrollViewer { Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return aussen;
    }

    private void PauseNeu()
    {
        var pause = Planfenster.Pause(this, new Pause
        {
            Von = DateTime.Today.AddDays(7),
            Bis = DateTime.Today.AddDays(13)
        }, true);
        if (pause is null) return;
        Planung.Pausen.Add(pause);
        _ = PauseAnwendenAsync();
    }

    private void PauseBearbeiten(Pause pause)
    {
        var neu = Planfenster.Pause(this, pause, false);
        if (neu is null) return;
        // The edited break replaces the original in place; if the original has been removed
        // meanwhile, the edit is dropped.
        var index = Planung.Pausen.IndexOf(pause);
        if (index < 0) return;
        Planung.Pausen[index] = neu;
        _ = PauseAnwendenAsync();
    }

    private async Task PauseLoeschenAsync(Pause pause)
    {
        Planung.Pausen.Remove(pause);
        await PauseAnwendenAsync();
        // After deleting, the weekly plans are entered again, so slots that the break had
        // suspended can be filled once more.
        await PlanEintragenNachAenderungAsync();
    }

    private async Task PauseAnwendenAsync()
    {
        PlanungSpeichern();
        await PlanAussetzenAbgleichenAsync();
        PlanAnsichtAuffrischen();
        PlanGeaendert();
    }

    /// <summary>
    /// Only a value starting with '#' is taken as the accent colour; anything else falls back to
    /// the default colour.
    /// </summary>
    private string PlanAkzent => _einstellungen.EinbettAkzent.Trim().StartsWith('#') ? _einstellungen.EinbettAkzent.Trim() : "#8B7CF6";

    /// <summary>Falls eingestellt: fertigt am eingestellten Tag ab 10 Uhr das Bild für die nächste Woche an,
    /// sofern sie noch keins hat und etwas auf ihr liegt.</summary>
    private async Task WochenplanBildFaelligAsync(DateTime jetzt)
    {
        // Runs only on the set weekday from 10:00 on; the check against WochenbildFuer below keeps
        // it to once per week.
        if (!_einstellungen.WochenplanBildAn || jetzt.DayOfWeek != _einstellungen.WochenplanBildTag || jetzt.Hour < 10)
            return;
        // The target week is the one after the week containing the current time, for example
        // Monday of next week when the plan is run during this week.
        var kommende = Planungslauf.Wochenbeginn(jetzt).AddDays(7);
        if (Planung.Regeln.WochenbildFuer == kommende) return;

        var termine = _datenbank.Streams().Where(t => t.Beginn >= kommende && t.Beginn < kommende.AddDays(7) && !t.Abgesagt).ToList();
        // A break counts if it overlaps the week at all: it ends on or after the week's start and
        // begins before the week's end.
        var ergebnisse = Planung.Pausen.Where(p => p.Bis >= kommende && p.Von < kommende.AddDays(7)).ToList();
        // Weeks with no streams and no break get no image, and they also stay unmarked, so a later
        // entry that week still triggers one.
        if (termine.Count == 0 && ergebnisse.Count == 0) return;

        // The week is marked as done and saved before the image is built, so a later tick on the
        // same day does not start it again, even if building the image fails.
        Planung.Regeln.WochenbildFuer = kommende;
        PlanungSpeichern();
        await WochenplanBildAsync(kommende, false);
    }

    private async Task WochenplanBildAsync(DateTime woche, bool vonHand)
    {
        try
        {
            Melden(Sprache.T("Wochenplan-Bild für {0} entsteht …", Wochenplanbild.Wochenname(woche)));
            var termine = _datenbank.Streams().Where(t => !t.Abgesagt).ToList();
            var auftritt = Auftritt.Aus(_einstellungen);
            var arbeit = Path.Combine(Path.GetTempPath(), "Sendezentrale", "wochenplan-bilder");
            var ergebnis = await Wochenplanbild.ErzeugenAsync(woche, termine, Planung.Events, Planung.Pausen, auftritt, arbeit, PlanAkzent, Planung.Serien);
            if (ergebnis.Pfade.Count == 0)
            {
                Melden(Sprache.T("Wochenplan-Bild: {0}", ergebnis.Fehler.Count > 0 ? string.Join(" · ", ergebnis.Fehler) : Sprache.T("kein Bild entstanden (Edge nicht gefunden?)")));
                return;
            }

            // Neben dem Bild der Text dazu — je Kanal im eigenen Ordner.
            var orte = Externeziele.Ablegen(ergebnis, _einstellungen);
            var ordner = Externeziele.Ordner(_einstellungen);
            File.WriteAllText(Path.Combine(Externeziele.Zielordner(_einstellungen, "X"), Path.GetFileNameWithoutExtension(Wochenplanbild.Dateiname(woche, Wochenplanformat.Quer))
                + ".txt"), Externeziele.TextX(woche, termine, auftritt, Planung.Events, Planung.Pausen, Planung.Serien));
            File.WriteAllText(Path.Combine(Externeziele.Zielordner(_einstellungen, "Instagram"), Path.GetFileNameWithoutExtension(Wochenplanbild.Dateiname(woche, Wochenplanformat.Beitrag))
                + ".txt"), Externeziele.TextInstagram(woche, termine, auftritt, Planung.Events, Planung.Pausen, Planung.Serien));
            RegieMelden(Sprache.T("Wochenplan-Bild {0}: {1} Dateien in {2}", Wochenplanbild.Wochenname(woche), orte.Count, ordner));

            var gemeinsam = Settings.EinstellungenSpeicher.Lesen(_einstellungen.DiscordWebhookGeschuetzt);
            var kanalsaetze = _einstellungen.DiscordKanalsaetze.Where(s => s.WochenplanKanal != "aus" && s.WochenplanWebhookGeschuetzt.Length > 0).ToList();
            var gepostet = false;
            // Shared webhook plus landscape image, or at least one channel set, is needed. A
            // manual run asks first; an automatic run follows the DiscordAutomatisch setting.
            if ((gemeinsam.Length > 0 && ergebnis.Quer is not null || kanalsaetze.Count > 0) && (vonHand
                ? MessageBox.Show(this, Sprache.T("Das Bild für {0} auch in Discord posten?", Wochenplanbild.Wochenname(woche)), "Discord", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                : _einstellungen.DiscordAutomatisch))
            {
                // Erst der gemeinsame Webhook, dann je Kanalsatz der eigene — dort nur die Termine und Events,
                // die zu ihm passen.
                if (gemeinsam.Length > 0 && ergebnis.Quer is { } gemeinsamesBild)
                {
                    var ergebnisP = await Externeziele.DiscordSendenAsync(gemeinsam, Externeziele.TextDiscord(woche, termine, auftritt, Planung.Events, Planung.Pausen, Planung.Serien), gemeinsamesBild);
                    gepostet |= ergebnisP.Gut;
                    RegieMelden(Sprache.T("Discord (allgemein): {0}", ergebnisP.Meldung));
                }
                foreach (var satz in kanalsaetze)
                {
                    var seine = termine.Where(t => satz.Passt(t.Spiel)).ToList();
                    var seineEvents = Planung.Events.Where(e => satz.Passt(e.Spiel)).ToList();
                    var arbeitP = Path.Combine(arbeit, satz.Kennung);
                    // Each channel set gets its own image built from only its matching streams and
                    // events, in its own subfolder so the files do not overwrite each other.
                    var bilderP = await Wochenplanbild.ErzeugenAsync(woche, seine, seineEvents, Planung.Pausen, auftritt, arbeitP, PlanAkzent, Planung.Serien);
                    if (bilderP.Quer is not { } querP)
                    {
                        RegieMelden(Sprache.T("Discord ({0}): kein Bild — {1}", satz.Name, string.Join(" · ", bilderP.Fehler)));
                        continue;
                    }
                    var ergebnisP = await Externeziele.DiscordSendenAsync(Settings.EinstellungenSpeicher.Lesen(satz.WochenplanWebhookGeschuetzt), Externeziele.TextDiscord(woche, seine, auftritt, seineEvents, Planung.Pausen, Planung.Serien), querP);
                    gepostet |= ergebnisP.Gut;
                    RegieMelden("Discord (" + satz.Name + "): " + ergebnisP.Meldung);
                }
            }

            // Der Clan bekommt den Wochenplan an seinem eigenen Webhook, nur mit den Terminen, die zu seiner Seite passen.
            if (Clan.Discord.WochenplanWebhookGeschuetzt.Length > 0 && (vonHand || _einstellungen.DiscordAutomatisch))
            {
                var seine = termine.Where(t => Clandiscordziel.Passt(Clan.Seite, t)).ToList();
                // If the clan page shows only a selection and leaves out events, no events are
                // sent to the clan.
                var seineEvents = Clan.Seite.NurAuswahl && !Clan.Seite.Events ? [] : Planung.Events.ToList();
                if ((await Wochenplanbild.ErzeugenAsync(woche, seine, seineEvents, Planung.Pausen, auftritt, Path.Combine(arbeit, "clan"), PlanAkzent, Planung.Serien)).Quer is { } bild)
                    gepostet |= await ClanPostenAsync(Clan.Discord.WochenplanWebhookGeschuetzt, Externeziele.TextDiscord(woche, seine, auftritt, seineEvents, Planung.Pausen, Planung.Serien), bild, Sprache.T("Wochenplan")) == Sprache.T("Discord: gepostet.");
            }

            Melden(gepostet ? Sprache.T("Wochenplan-Bild {0} liegt in «{1}» und steht in Discord.", Wochenplanbild.Wochenname(woche), ordner) : Sprache.T("Wochenplan-Bild {0} liegt in «{1}».", Wochenplanbild.Wochenname(woche), ordner));
            if (vonHand)
            {
                try { Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true }); }
                catch (Exception) { /* der Ordner ist da; die Meldung sagt es ohnehin */ }
            }
        }
        catch (Exception ex) { Melden(Sprache.T("Wochenplan-Bild: {0}", ex.Message)); }
    }

    /// <summary>Das Bild zur Serie, mit dem Bannerbild und der Akzentfarbe; es landet im Ordner «Startbilder» der Ablage.</summary>
    private Task<string?> SerienbildErzeugenAsync(Serie serie, Serienlauf lauf, Streamtermin termin)
    {
        // Read on the UI thread before Task.Run, so the background work does not touch window
        // state.
        var logo = ThumbnailLogoPfad;
        var akzent = PlanAkzent;
        // Der Schreibzugriff gehört auf einen Hintergrundfaden, nicht auf den der Bedienoberfläche.
        return Task.Run(() =>
        {
            var ordner = Path.Combine(Ablage.Ordner, "Startbilder");
            Directory.CreateDirectory(ordner);
            return Serienbild.Erzeugen(serie, lauf, ordner, Rennstrecken.Standard, logo, akzent);
        });
    }

    /// <summary>
    /// Loaded lazily on first access and cached from then on.
    /// </summary>
    private Planungsdaten Planung => _planungsdaten ??= _planungsablage.Laden();

    private string NachziehHinweis => $" {Sprache.T("{0} ziehen {1} nach.",
        Discord.Angemeldet || _einstellungen.DiscordMeldungWebhookGeschuetzt.Length > 0
            ? Sprache.T("Webseite, Twitch, YouTube und Discord") : Sprache.T("Webseite, Twitch und YouTube"),
        ((Func<string>)(() => { int s = Math.Max(1, _einstellungen.PlanVerzoegerungSekunden); return s == 60 ? Sprache.T("in einer Minute") : s % 60 == 0 ? Sprache.T("in {0} Minuten", s / 60) : Sprache.T("in {0} Sekunden", s); }))())}";

    private void PlanungEinrichten()
    {
        _planTakt.Tick += async (_, _) => await PlanTaktAsync();
        _planTakt.Start();
        _planNachziehTakt.Tick += async (_, _) => await PlanNachziehenAsync();
        // The first run is queued at Background priority, so it starts after the window has
        // finished loading instead of during its setup.
        _ = Dispatcher.InvokeAsync(async () => { PlanStandZeigen(); await PlanTaktAsync(); }, DispatcherPriority.Background);
    }

    private void PlanungSpeichern()
    {
        try { _planungsablage.Speichern(Planung); }
        catch (Exception ex) { Melden(Sprache.T("Plan nicht gespeichert — {0}", ex.Message)); }
    }

    /// <summary>Der regelmäßige Durchlauf: der Plan, sobald er fällig ist, danach die Zusatzaufgaben.</summary>
    private async Task PlanTaktAsync()
    {
        // Re-entry guard: the timer tick handler is async, so a slow run could overlap the next
        // tick; a tick that finds a run in progress simply does nothing. The flag is reset in
        // finally so an exception cannot leave the timer blocked for good.
        if (_planTaktLaeuft) return;
        _planTaktLaeuft = true;
        try
        {
            var jetzt = DateTime.Now;
            if (Planung.Wochenplaene.Any(w => w.Aktiv) && Planungslauf.Faellig(Planung.Regeln, jetzt))
                await PlanEintragenAsync(vonHand: false);
            await PlanTaktZusatzAsync(jetzt);
        }
        catch (Exception ex) { Melden(Sprache.T("Plan: {0}", ex.Message)); }
        finally { _planTaktLaeuft = false; }
    }

    /// <summary>Trägt die Wochenpläne ein und zieht danach die Ansichten nach; «vonHand» meldet auch „nichts zu ändern".</summary>
    private async Task PlanEintragenAsync(bool vonHand)
    {
        var jetzt = DateTime.Now;
        var bis = Planungslauf.Horizont(Planung.Regeln, jetzt);
        var ergebnis = Planungslauf.Wochenplaene(Planung, _datenbank.Streams(), jetzt, bis);
        // The run time is set before the result is applied, so the next Faellig check counts from
        // this run even if applying it fails.
        Planung.Regeln.ZuletztEingetragen = jetzt;
        // Automatic runs only report when something changed; a manual run always reports, even
        // "nothing to change".
        await PlanAnwendenAsync(ergebnis, melden: vonHand || ergebnis.Etwas);
    }

    private async Task PlanAussetzenAbgleichenAsync()
    {
        var jetzt = DateTime.Now;
        // The horizon is today's date, so this call only takes the changed breaks into account for
        // entries that already exist and plans nothing ahead.
        await PlanAnwendenAsync(Planungslauf.Wochenplaene(Planung, _datenbank.Streams(), jetzt, jetzt.Date), melden: false);
    }

    private async Task PlanAnwendenAsync(Planungsergebnis ergebnis, bool melden = true)
    {
        // Stored in the local database before the deletions; each deleted entry is also removed
        // from the outside services, one after another.
        foreach (var termin in ergebnis.Neu.Concat(ergebnis.Geaendert))
            _datenbank.StreamSpeichern(termin);
        foreach (var termin in ergebnis.Weg)
        {
            _datenbank.StreamLoeschen(termin.Kennung);
            await AusZeitplaenenEntfernenAsync(termin);
        }

        PlanungSpeichern();
        if (ergebnis.Etwas)
        {
            StreamsLaden();
            RegieTermineLaden();
        }
        PlanAnsichtAuffrischen();
        PlanStandZeigen();
        if (melden)
            Melden(ergebnis.Text + (ergebnis.Etwas && _einstellungen.PlanAutomatik ? NachziehHinweis : string.Empty));
        // Die Vorschaubilder nachziehen — nach der Meldung, die Erzeugung kann dauern.
        foreach (var termin in ergebnis.Neu)
            ThumbnailSicherstellenAsync(termin);
        // Only real changes start the delayed catch-up, so routine timer runs do not republish
        // unchanged plans.
        if (ergebnis.Etwas)
            PlanGeaendert();
    }

    /// <summary>Zeigt den Stand und stößt, falls eingestellt, verzögert das Nachziehen an.</summary>
    private void PlanGeaendert()
    {
        PlanStandZeigen();
        if (!_einstellungen.PlanAutomatik) return;
        // Stopping before setting the interval and restarting turns repeated changes into a
        // debounce: each change pushes the catch-up back by the full delay, so a burst of edits
        // leads to a single publish.
        _planNachziehTakt.Stop();
        // The delay is kept between 5 and 600 seconds; a setting of 0 gives 5 seconds, and 3600
        // gives 10 minutes.
        _planNachziehTakt.Interval = TimeSpan.FromSeconds(Math.Clamp(_einstellungen.PlanVerzoegerungSekunden, 5, 600));
        _planNachziehTakt.Start();
    }

    private async Task PlanNachziehenAsync()
    {
        // The catch-up timer is one-shot: it is stopped first so it does not fire again while this
        // run is still awaiting.
        _planNachziehTakt.Stop();
        // If a catch-up is already running, the request is not dropped but re-armed through
        // PlanGeaendert, so changes made meanwhile are published by a later run once this one has
        // finished.
        if (_planZiehtNach) { PlanGeaendert(); return; }   // ein zweiter Lauf zieht den aufgelaufenen Rest mit
        _planZiehtNach = true;
        try
        {
            Melden("Plan: Webseite, Twitch und YouTube werden nachgezogen …");
            var web = await StreamsVeroeffentlichenAsync(false);
            await ZeitplaeneAbgleichenAsync();
            await PlanDraussenZusatzAsync();
            Melden(web ? Sprache.T("Plan nachgezogen — Webseite, Twitch und YouTube sind auf Stand.")
                : Sprache.T("Plan nachgezogen — Twitch und YouTube auf Stand; die Webseite nicht (siehe Protokoll)."));
        }
        catch (Exception ex) { Melden(Sprache.T("Plan nachziehen: {0}", ex.Message)); }
        finally { _planZiehtNach = false; PlanStandZeigen(); }
    }
}
