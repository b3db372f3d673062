using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>Plan-Serien-Bereich: Serienliste links, die gewählte Serie rechts — ihre Läufe mit
    /// Ergebnis, Nachziehen in den Plan und Bearbeiten/Wertung/Kanalseite.</summary>
    private UIElement SerienBauen()
    {
        Grid haupt = new() { ColumnDefinitions = {
            new ColumnDefinition { Width = new GridLength(250) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        DockPanel links = new() { Margin = new Thickness(0, 0, 10, 0) };
        WrapPanel kopf = new(); kopf.Children.Add(PlanKnopf("+ Serie", SerieNeu, null, true));
        kopf.Children.Add(PlanKnopf("Punkte …", PunktevorlagenBearbeiten, "Punkte-Vorlagen: WEC, ELMS, DTM, GTWC … und eigene"));
        DockPanel.SetDock(kopf, Dock.Top); links.Children.Add(kopf);
        StackPanel serienListe = new();
        // The remembered selection falls back to the first series in list order (not the sorted
        // display order) when it no longer matches any series, e.g. after deletion; with no series
        // at all it stays as is and the right side shows the empty hint.
        if (Planung.Serien.Count > 0 && Planung.Serien.All(s => s.Kennung != _planSerienWahl))
            _planSerienWahl = Planung.Serien[0].Kennung;
        // Open series come before closed ones (false sorts before true); within each group a
        // series sorts by its earliest run, or by its start date while it has no runs yet.
        foreach (Serie s in Planung.Serien.OrderBy(s => s.Abgeschlossen).ThenBy(s => s.Laeufe.Count > 0 ? s.Laeufe.Min(l => l.Beginn) : s.Ab))
        {
            bool gewaehlt = s.Kennung == _planSerienWahl;
            StackPanel zelle = new(); zelle.Children.Add(PlanText(s.Name, 12, s.Abgeschlossen));
            // A run counts as driven once its result is confirmed or its start time has passed, so
            // a confirmed result for a future run also counts.
            int gefahren = s.Laeufe.Count(l => l.Ergebnis?.Bestaetigt == true || l.Beginn < DateTime.Now);
            zelle.Children.Add(PlanText($"{Sprache.T(Serienart.Anzeige(s.Art))} · {gefahren}/{s.Laeufe.Count} · {s.Spiel}", 10, true, false));
            serienListe.Children.Add(PlanBlock(zelle, Pinsel(gewaehlt ? "AccentBrush" : "LineBrush"), gewaehlt ? 2 : 1, false, () => { _planSerienWahl = s.Kennung; PlanAnsichtAuffrischen(); }));
        }
        links.Children.Add(new ScrollViewer { Content = serienListe, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        haupt.Children.Add(links);
        DockPanel rechts = new(); Grid.SetColumn(rechts, 1); haupt.Children.Add(rechts);
        Serie? gewaehlteSerie = Planung.Serien.FirstOrDefault(s => s.Kennung == _planSerienWahl);
        if (gewaehlteSerie is null)
        {
            rechts.Children.Add(PlanText("Noch keine Serie — z. B. eine Liga mit 8 Rennen alle 2 Wochen.", 13, true, false));
            return haupt;
        }
        StackPanel kopfSerie = new(); kopfSerie.Margin = new Thickness(0, 0, 0, 8);
        kopfSerie.Children.Add(new TextBlock { Text = gewaehlteSerie.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush") });
        // Empty or whitespace-only parts are dropped so the header shows no doubled separators; a
        // rhythm of zero or below means free dates.
        kopfSerie.Children.Add(PlanText(string.Join(" · ", new[] { Sprache.T(Serienart.Anzeige(gewaehlteSerie.Art)), gewaehlteSerie.Spiel, gewaehlteSerie.Klassen,
            gewaehlteSerie.Rhythmus <= 0 ? Sprache.T("freie Daten") : gewaehlteSerie.Rhythmus == 1 ? Sprache.T("jede Woche") : Sprache.T("alle {0} Wochen", gewaehlteSerie.Rhythmus),
            gewaehlteSerie.Ablauf, gewaehlteSerie.Reglement }.Where(t => t.Trim().Length > 0)), 11, true, false));
        WrapPanel kopfZeile = new() { Margin = new Thickness(0, 6, 0, 0) };
        // As soon as any single run carries a schedule entry, the button switches to "Nachziehen"
        // and loses its emphasis.
        bool nachgezogen = gewaehlteSerie.Laeufe.Any(l => l.TerminKennung.Length > 0);
        kopfZeile.Children.Add(PlanKnopf(nachgezogen ? "Nachziehen" : "Alle eintragen", () => SerieEintragenAsync(gewaehlteSerie),
            "Alle Läufe als Termine in «02 Plan» — auf einmal, unabhängig vom Wochenplan", !nachgezogen));
        kopfZeile.Children.Add(PlanKnopf("Bearbeiten …", () => SerieBearbeiten(gewaehlteSerie), null));
        kopfZeile.Children.Add(PlanKnopf("Wertung …", () => WertungZeigen(gewaehlteSerie), "Tabellen je Klasse und gesamt, Fahrer und Team"));
        kopfZeile.Children.Add(PlanKnopf("Kanalseite …", () => SerienRegalAsync(gewaehlteSerie), "Die Playlist der Serie als Regal auf die YouTube-Kanalseite"));
        kopfZeile.Children.Add(PlanKnopf(gewaehlteSerie.Abgeschlossen ? "Wieder öffnen" : "Abschliessen",
            () => { gewaehlteSerie.Abgeschlossen = !gewaehlteSerie.Abgeschlossen; PlanungSpeichern(); PlanAnsichtAuffrischen(); }));
        kopfZeile.Children.Add(PlanKnopf("Löschen …", () => SerieLoeschen(gewaehlteSerie)));
        kopfSerie.Children.Add(kopfZeile);
        DockPanel.SetDock(kopfSerie, Dock.Top); rechts.Children.Add(kopfSerie);
        StackPanel laeufe = new();
        // Built once per redraw so each run's status is a dictionary lookup; ToDictionary throws
        // if two streams share a key.
        Dictionary<string, Streamtermin> planTermine = _datenbank.Streams().ToDictionary(t => t.Kennung);
        foreach (Serienlauf l in gewaehlteSerie.Laeufe.OrderBy(l => l.Nr))
        {
            Grid zeile = new() { Margin = new Thickness(0, 0, 0, 2) };
            foreach (double b in new double[] { 34, 150, 190, 180, 110, 110 }) zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(b) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            void Feld(int spalte, string inhalt, bool fett) { TextBlock f = PlanText(inhalt, 11); f.FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal; Grid.SetColumn(f, spalte); zeile.Children.Add(f); }
            // Only the first character of the translated run name is used as a prefix, e.g. "R3";
            // this needs a non-empty translation.
            Feld(0, $"{Sprache.T(Serienart.Laufname(gewaehlteSerie.Art))[0]}{l.Nr}", fett: true);
            Feld(1, PlanZeit(l.Beginn, "ddd dd.MM.yy HH:mm", "ddd M/d/yy h:mm tt"), false);
            Feld(2, l.Strecke.Trim().Length > 0 ? l.Strecke : "—", false);
            Feld(3, l.Sonderregel.Trim().Length > 0 ? l.Sonderregel : "—", true);
            // Order matters: cancelled wins; then a linked entry that still exists decides by its
            // own end; a dangling or missing link falls back to the run's start time.
            string status = l.Abgesagt ? "abgesagt"
                : l.TerminKennung.Length > 0 && planTermine.TryGetValue(l.TerminKennung, out Streamtermin? planTermin) ? planTermin.Vorbei(DateTime.Now) ? "gefahren" : "im Plan"
                : l.Beginn < DateTime.Now ? "gefahren" : "nicht eingetragen";
            Feld(4, status, true);
            Feld(5, l.Ergebnis is null ? "—" : l.Ergebnis.Bestaetigt ? Sprache.T("✓ {0} Fahrer", l.Ergebnis.Zeilen.Count) : "zu prüfen", false);
            System.Windows.Controls.Button ergebnis = new() { Content = "Ergebnis …", Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ToolTip = "Ergebnis einlesen (LMU-Ergebnisdatei), prüfen und bestätigen" };
            // The lambda captures this iteration's run, so each button opens the result for its
            // own row.
            ergebnis.Click += (_, _) => ErgebnisBearbeitenAsync(gewaehlteSerie, l);
            Grid.SetColumn(ergebnis, 6); zeile.Children.Add(ergebnis);
            laeufe.Children.Add(new Border { Child = zeile, BorderBrush = Pinsel("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) });
        }
        rechts.Children.Add(new ScrollViewer { Content = laeufe, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return haupt;
    }

    /// <summary>Neue Serie: ab nächster Woche um 20 Uhr mit 8 Läufen vorbefüllt, nach dem Dialog
    /// gespeichert und gewählt.</summary>
    private void SerieNeu()
    {
        // Starts at 20:00 a week from today; the empty image choice is passed in explicitly.
        Serie neu = new() { Ab = DateTime.Today.AddDays(7).AddHours(20), Bildwahl = "" };
        Planungslauf.LaeufeAnlegen(neu, 8);
        // A null return means the dialog was cancelled; nothing is added or saved then.
        Serie? serie = Planfenster.Serie(this, neu, PlanVorrat(), neu: true);
        if (serie is null) return;
        Planung.Serien.Add(serie); _planSerienWahl = serie.Kennung;
        PlanungSpeichern(); PlanAnsichtAuffrischen();
        Melden(Sprache.T("Serie «{0}» mit {1} Läufen angelegt — «Alle eintragen» bringt sie in den Plan.", serie.Name, serie.Laeufe.Count));
    }

    private async void SerieBearbeiten(Serie serie)
    {
        Serie? geaendert = Planfenster.Serie(this, serie, PlanVorrat(), neu: false);
        if (geaendert is null) return;
        // The edited copy replaces the old instance at its position; this relies on the original
        // still being in the list.
        Planung.Serien[Planung.Serien.IndexOf(serie)] = geaendert; PlanungSpeichern();
        // Series that were already placed are re-placed right away so their entries follow the
        // edits; unplaced series are only redrawn.
        if (geaendert.Laeufe.Any(l => l.TerminKennung.Length > 0)) await SerieEintragenAsync(geaendert);
        else PlanAnsichtAuffrischen();
    }

    /// <summary>Eine Serie von Hand in den Plan reichen und danach abgleichen.</summary>
    private async Task SerieEintragenAsync(Serie serie)
    {
        // The plan is computed against the current streams and time before anything is applied.
        Planungsergebnis ergebnis = Sendezentrale.Planung.Planungslauf.SerieEintragen(Planung, serie, _datenbank.Streams(), DateTime.Now);
        await PlanAnwendenAsync(ergebnis, melden: true);
        await PlanAussetzenAbgleichenAsync();
    }

    private async void SerieLoeschen(Serie serie)
    {
        // The removal plan is computed before asking so the dialog can state how many upcoming
        // entries will disappear, including those on Twitch and YouTube.
        Planungsergebnis ergebnis = Sendezentrale.Planung.Planungslauf.SerieEntfernen(serie, _datenbank.Streams(), DateTime.Now);
        if (System.Windows.MessageBox.Show(this, ergebnis.Weg.Count > 0
                ? Sprache.T("Serie «{0}» löschen — mit allen Ergebnissen?\n\nDie {1} kommenden Termine daraus werden auch entfernt — auch bei Twitch und YouTube.", serie.Name, ergebnis.Weg.Count)
                : Sprache.T("Serie «{0}» löschen — mit allen Ergebnissen?", serie.Name), Sprache.T("Serie löschen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Only taken out of the list after confirmation; applying the plan afterwards removes the
        // linked entries.
        Planung.Serien.Remove(serie);
        await PlanAnwendenAsync(ergebnis, melden: true);
        await PlanAussetzenAbgleichenAsync();
    }

    /// <summary>Events-Bereich: die Events als Liste mit Ort, Zeitfenstern und Stream — ein Klick
    /// öffnet das Bearbeiten.</summary>
    private System.Windows.UIElement EventsBauen()
    {
        System.Windows.Controls.DockPanel links = new();
        WrapPanel kopf = new(); kopf.Children.Add(PlanKnopf("+ Event", EventNeu, null, true));
        DockPanel.SetDock(kopf, Dock.Top); links.Children.Add(kopf);
        StackPanel liste = new();
        DateTime jetzt = DateTime.Now;
        // Events that have already ended go to the bottom; an event without an end never counts as
        // past.
        foreach (Planevent ev in Planung.Events.OrderBy(e => e.Ende is { } en && en < jetzt).ThenBy(e => e.Beginn))
        {
            Grid zeile = new();
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            StackPanel zelle = new();
            zelle.Children.Add(PlanText(Sprache.T(Eventart.Anzeige(ev.Art)) + " · " + ev.Titel, 13, ev.Ende is not null && ev.Ende < jetzt));
            string ort = Planungslauf.Ort(ev);
            if (ort.Length > 0) zelle.Children.Add(PlanText(ort, 11, true, false));
            foreach (Zeitfenster f in ev.Fenster.OrderBy(f => f.Beginn))
                zelle.Children.Add(PlanText(Fenstertext(f) + (f.Bezeichnung.Trim().Length > 0 ? " · " + f.Bezeichnung.Trim() : "") + (f.Stream ? " · " + Sprache.T("Stream") : ""), 11, true, false));
            zeile.Children.Add(zelle);
            System.Windows.Controls.Button loeschen = new() { Content = "Löschen …", VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                        Padding = new System.Windows.Thickness(10, 2, 10, 2) };
            // Marking the click handled keeps it from also reaching the surrounding block, which
            // would open the edit dialog.
            loeschen.Click += (_, args) => { args.Handled = true; EventLoeschen(ev); };
            Grid.SetColumn(loeschen, 1); zeile.Children.Add(loeschen);
            liste.Children.Add(PlanBlock(zeile, Pinsel("InfoBrush"), 1, false, () => EventBearbeiten(ev)));
        }
        // The hint is added after the loop, so it only appears when the list above stayed empty.
        if (Planung.Events.Count == 0) liste.Children.Add(PlanText("Noch kein Event — z. B. ein Messebesuch mit Halle, Stand und Zeitfenstern.", 13, true, false));
        links.Children.Add(new ScrollViewer { Content = liste, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        return links;
    }

    private void EventNeu()
    {
        DateTime am = DateTime.Today.AddDays(7);
        // A new event gets one default slot from 12:00 to 14:00 a week from today.
        Planevent? neu = Planfenster.Event(this, new Planevent { Fenster = [new Zeitfenster { Beginn = am.AddHours(12), Ende = am.AddHours(14) }] },
                                            PlanVorrat(), neu: true, _planungsablage.Eventbilderordner);
        if (neu is null) return;
        Planung.Events.Add(neu);
        // Fire-and-forget: the dialog has already closed, and applying runs on without blocking
        // the click handler.
        _ = EventAnwendenAsync(neu);
    }

    private void EventBearbeiten(Planevent ev)
    {
        Planevent? geaendert = Planfenster.Event(this, ev, PlanVorrat(), neu: false, _planungsablage.Eventbilderordner);
        if (geaendert is null) return;
        int i = Planung.Events.IndexOf(ev);
        // If the event vanished from the list while the dialog was open, the edit is dropped.
        if (i < 0) return;
        Planung.Events[i] = geaendert;
        _ = EventAnwendenAsync(geaendert);
    }

    /// <summary>Ein Event in den Plan reichen, abgleichen und die Planänderung melden.</summary>
    private async Task EventAnwendenAsync(Planevent ev)
    {
        await PlanAnwendenAsync(Sendezentrale.Planung.Planungslauf.EventEintragen(Planung, ev, _datenbank.Streams(), DateTime.Now, _planungsablage.Eventbilderordner), melden: true);
        // The order is place, then reconcile, then notify the plan change, so listeners see the
        // reconciled state.
        await PlanAussetzenAbgleichenAsync();
        PlanGeaendert();
    }

    private async void EventLoeschen(Planevent ev)
    {
        // As with series, the removal plan is computed first so the confirmation can name the
        // number of stream entries affected.
        Planungsergebnis ergebnis = Sendezentrale.Planung.Planungslauf.EventEntfernen(ev, _datenbank.Streams(), DateTime.Now);
        if (System.Windows.MessageBox.Show(this, ergebnis.Weg.Count > 0
                ? Sprache.T("Event «{0}» löschen?\n\nSeine {1} Stream-Termine werden auch entfernt — auch bei Twitch und YouTube.", ev.Titel, ergebnis.Weg.Count)
                : Sprache.T("Event «{0}» löschen?", ev.Titel), Sprache.T("Event löschen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Planung.Events.Remove(ev);
        await PlanAnwendenAsync(ergebnis, melden: true);
        await PlanAussetzenAbgleichenAsync();
        PlanGeaendert();
    }
}
