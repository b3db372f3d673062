/*
 * Builds the plan's week calendar and the bundle of suggestion lists the plan uses. KalenderBauen
 * loads the stored stream appointments that touch the week in _planKalenderWoche and has
 * Planungslauf find overlaps among them. It then lays out seven day columns: pauses first, then
 * appointments and non-stream event windows merged by start time. The navigation buttons only
 * change _planKalenderWoche and call PlanAnsichtAuffrischen, so the whole view is rebuilt rather
 * than patched. Clicking an appointment goes through KalenderTerminOeffnen into the plan list's
 * edit dialog.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Sendezentrale.Betrieb;
using Sendezentrale.Streams;
using Sendezentrale.Sprachen;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Spiele;
using Sendezentrale.Storage;
using Sendezentrale.Settings;
using Sendezentrale.YouTube;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

public partial class MainWindow
{
    // ═══════════════════════════════════════════════════════════════
    // Der Plan als Woche: je Tag die Pausen, die Termine und die
    // Zeitfenster der Events, Überschneidungen hervorgehoben. Ein Termin
    // lässt sich aus dem Kalender heraus bearbeiten.
    //
    // Der Plan-Tab («StreamListe») bleibt daneben: dort stehen alle Termine.
    // Die Woche zeigt, wie sie aufeinandertreffen.
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Was der Plan ohnehin braucht — Vorschläge wie die Zeilen davor,
    /// statt überall vier verschiedene Listen zu pflegen.</summary>
    private Planvorrat PlanVorrat()
    {
        // Die bekannten Spiele und die Spiele aus den gespeicherten Terminen.
        var spiele = Spiele.Spielevorrat.Namen
            .Concat(_datenbank.Streams().Select(t => t.Spiel))
            .Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // YouTube accounts are reduced to (Kennung, Anzeige) pairs.
        var youtube = _einstellungen.YouTubeKonten
            .Select(k => (k.Kennung, k.Anzeige)).ToList();
        // The track list is passed as a function, so it is looked up per game when asked for, not
        // computed for every game up front.
        return new Planvorrat(
            spiele,
            Designs.Select(d => d.Name).ToList(),
            AlleStile.Select(s => s.Name).ToList(),
            youtube,
            spiel => Rennstrecken.Standard.FuerSpiel(spiel).Select(s => s.Name).ToList(),
            PunktevorlagenAuswahl(),
            PunktetabellenNamen);
    }

    private UIElement KalenderBauen()
    {
        // Taken once so that the overlap lower bound and every appointment's status text use the
        // same moment.
        var heute = DateTime.Now;
        var woche = _planKalenderWoche;
        var ende = woche.AddDays(7);
        // A range test rather than a date test: an appointment counts if it starts before the
        // week's end and ends after its start. A stream from Sunday 23:00 before the shown week
        // until Monday 01:00 is included here and in the overlap check.
        var termine = _datenbank.Streams().Where(t => t.Beginn < ende && t.Ende > woche).ToList();
        // For a past week the week start is passed as the second argument, otherwise the current
        // time.
        var ueberschneidungen = Planungslauf.Ueberschneidungen(termine, woche < heute ? woche : heute);
        // Holds the Kennung of both partners of every overlapping pair; it drives the warning
        // border, its width and the tooltip below.
        var doppelt = ueberschneidungen.SelectMany(k => new[] { k.Item1.Kennung, k.Item2.Kennung }).ToHashSet();

        var aussen = new DockPanel();

        var kopf = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        kopf.Children.Add(PlanKnopf("◀", () => { _planKalenderWoche = _planKalenderWoche.AddDays(-7); PlanAnsichtAuffrischen(); }, "Woche davor"));
        // Resets to the week containing today, as computed by Planungslauf.Wochenbeginn.
        kopf.Children.Add(PlanKnopf("Diese Woche", () => { _planKalenderWoche = Planungslauf.Wochenbeginn(DateTime.Today); PlanAnsichtAuffrischen(); }));
        kopf.Children.Add(PlanKnopf("▶", () => { _planKalenderWoche = _planKalenderWoche.AddDays(7); PlanAnsichtAuffrischen(); }, "Woche danach"));
        // ISO 8601 week number, so weeks start on Monday and week 1 is the week containing the
        // year's first Thursday.
        var kw = System.Globalization.ISOWeek.GetWeekOfYear(woche);
        kopf.Children.Add(new TextBlock
        {
            Text = T("KW {0} · {1:dd.MM.} – {2:dd.MM.yyyy}", kw, woche, woche.AddDays(6)),
            FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 16, 6)
        });
        kopf.Children.Add(PlanKnopf("Jetzt eintragen", () => PlanEintragenAsync(true),
            "Trägt die Wochenplan-Termine bis zum eingestellten Horizont ein (sonst geschieht das von selbst)"));
        kopf.Children.Add(PlanKnopf("Wochenplan-Bild", () => WochenplanBildAsync(woche, true),
            "Das Bild dieser Woche für Discord, X und Instagram — in den Ordner aus ⚙ «Externe Quellen»"));
        // Only shown when there are overlaps; a count of 1 uses the singular text.
        if (ueberschneidungen.Count > 0)
            kopf.Children.Add(new TextBlock
            {
                Text = T(ueberschneidungen.Count == 1 ? "⚠ {0} Überschneidung" : "⚠ {0} Überschneidungen", ueberschneidungen.Count),
                Foreground = Pinsel("WarnBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 6)
            });
        DockPanel.SetDock(kopf, Dock.Top);
        aussen.Children.Add(kopf);

        // One row of seven equal-width columns, one per day starting at woche.
        var raster = new UniformGrid { Columns = 7, Rows = 1 };
        for (var i = 0; i < 7; i++)
        {
            var tag = woche.AddDays(i);
            // Columns get a right gap except the last, matching the separator border set further
            // down.
            var spalte = new StackPanel { Margin = new Thickness(0, 0, i < 6 ? 6 : 0, 0) };
            // Plain equality with today's date, so the day is highlighted only when the computed
            // day carries no time of day.
            var heute2 = tag == DateTime.Today;
            spalte.Children.Add(new TextBlock { Text = PlanZeit(tag, "ddd dd.MM.", "ddd M/d"), FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 0, 0, 6), Foreground = Pinsel(heute2 ? "AccentBrush" : "MutedBrush") });

            // Pauses come first in a column and are drawn dashed; without a reason the label is
            // just «Pause».
            foreach (var p in Planung.Pausen.Where(p => p.Umfasst(tag)))
                spalte.Children.Add(PlanBlock(PlanText(
                    (p.Grund.Trim().Length > 0 ? T("Pause · {0}", p.Grund.Trim()) : T("Pause")), 11, true, false),
                    Pinsel("MutedBrush"), 1, true, () => PauseBearbeiten(p),
                    T("{0:dd.MM.} – {1:dd.MM.yyyy} · zurück am {2:dd.MM.}", p.Von, p.Bis, p.Rueckkehr)));

            // Appointments and event windows are collected with their start time so they can be
            // merged into one chronological list.
            var eintraege = new List<(DateTime Zeit, UIElement Element)>();
            // Placement uses the start date only, so an appointment running past midnight appears
            // only on its first day.
            foreach (var termin in termine.Where(t => t.Beginn.Date == tag))
            {
                var block = new StackPanel();
                block.Children.Add(PlanText($"{termin.Beginn:HH:mm} · {Dauertext(termin.DauerMinuten)}", 11, true, false));
                var titel = PlanText(termin.Titel, 12, termin.Abgesagt, !termin.Abgesagt);
                if (termin.Abgesagt) titel.TextDecorations = TextDecorations.Strikethrough;
                block.Children.Add(titel);
                // Known origins get a translated label; any other origin falls back to the game
                // name, and an empty result adds no line.
                var herkunft = termin.Herkunft switch {
                    "serie" => T("Serie"), "wochenplan" => T("Wochenplan"), "event" => T("Event"), _ => termin.Spiel };
                if (herkunft.Trim().Length > 0)
                    block.Children.Add(PlanText(herkunft + (termin.Geplant && termin.VonHand ? " ✎" : string.Empty), 10, true, false));
                // Border priority: overlap, then series, then event, then the default line colour;
                // overlaps and series also get width 2.
                var rand = doppelt.Contains(termin.Kennung) ? Pinsel("WarnBrush")
                    : termin.Herkunft == "serie" ? Pinsel("AccentBrush")
                    : termin.Herkunft == "event" ? Pinsel("InfoBrush") : Pinsel("LineBrush");
                eintraege.Add((termin.Beginn, PlanBlock(block, rand,
                    doppelt.Contains(termin.Kennung) || termin.Herkunft == "serie" ? 2 : 1, gestrichelt: false,
                    () => KalenderTerminOeffnen(termin),
                    doppelt.Contains(termin.Kennung) ? "Überschneidet sich mit einem anderen Termin" : termin.Status(heute))));
            }

            // Die Zeitfenster eines Events, die kein Stream sind (Aufbau/Show/…),
            // gehören in den Tag, an dem sie stattfinden; ihr Block öffnet das
            // Event zum Bearbeiten.
            foreach (var e in Planung.Events)
                foreach (var f in e.Fenster.Where(f => !f.Stream && f.Umfasst(tag)))
                {
                    var eventblock = new StackPanel();
                    eventblock.Children.Add(PlanText(f.Zeittext(tag, false), 11, true, false));
                    eventblock.Children.Add(PlanText(e.Titel, 12, false, true));
                    var ziel = Planungslauf.Ort(e);
                    // Empty parts are dropped before joining, so there is no dangling separator
                    // when the label or place is missing.
                    eventblock.Children.Add(PlanText(string.Join(" · ",
                        new[] { f.Bezeichnung.Trim(), ziel }.Where(s => s.Length > 0)), 10, true, false));
                    eintraege.Add((f.Beginn, PlanBlock(eventblock, Pinsel("InfoBrush"), 1, gestrichelt: false,
                        () => EventBearbeiten(e), T(Eventart.Anzeige(e.Art)))));
                }

            // OrderBy is stable, so at equal start times appointments stay ahead of event windows.
            foreach (var (_, element) in eintraege.OrderBy(x => x.Zeit))
                spalte.Children.Add(element);

            // «frei» appears only when the day has neither entries nor a pause.
            if (eintraege.Count == 0 && !Planung.Pausen.Any(p => p.Umfasst(tag)))
                spalte.Children.Add(PlanText("frei", 11, true, false));

            raster.Children.Add(new Border
            {
                Child = spalte,
                BorderBrush = Pinsel("LineBrush"),
                BorderThickness = new Thickness(0, 0, i < 6 ? 1 : 0, 0),
                Padding = new Thickness(4, 0, 4, 0)
            });
        }

        // As the last child of the DockPanel it takes all space below the header.
        aussen.Children.Add(new ScrollViewer { Content = raster, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return aussen;
    }

    /// <summary>Einen Kalendertermin im Plan aufschlagen und in den
    /// Bearbeiten-Dialog. Vergangene Termine liegen noch nicht in der
    /// Zeilenliste — erst den Filter auf «vergangene anzeigen» stellen.</summary>
    private void KalenderTerminOeffnen(Streamtermin termin)
    {
        // The list rows may hide past appointments, so a miss here is expected for older entries.
        var zeile = _streamzeilen.FirstOrDefault(z => z.Termin.Kennung == termin.Kennung);
        if (zeile == null)
        {
            // The filter must be set before StreamsLaden so the reload includes past appointments.
            StreamVergangene.IsChecked = true;
            StreamsLaden();
            zeile = _streamzeilen.FirstOrDefault(z => z.Termin.Kennung == termin.Kennung);
        }
        // If the appointment is still not in the list, nothing is opened.
        if (zeile == null) return;
        StreamListe.SelectedItem = zeile;
        // The row is selected first, then the list's edit handler is called directly as if its
        // button had been clicked.
        StreamBearbeiten_Click(this, new RoutedEventArgs());
    }
}
