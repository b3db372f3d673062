/*
 * Builds the editing dialogs for the stream plan: weekly plans, weekly entries, breaks, events and
 * series, all laid out with Planformular rows. Each dialog method copies its template through a
 * JSON round trip, fills controls from the copy, and passes Planformular.Zeigen a checker that
 * returns an error message, or null after it has written the controls back into the copy. The
 * method returns the edited copy only when Zeigen returns true, and null otherwise, so the
 * caller's object is never changed in place. The event and series dialogs also keep lists of
 * per-row controls that are built, read back and checked together.
 */
namespace Sendezentrale.App;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using static Planformular;

/// <summary>
/// Die Dialoge des Planes — Wochenplan, Eintrag, Pause, Event, Serie. Alle auf <see cref="Planformular"/>.
/// Sie bekommen eine Kopie und geben die geänderte zurück (<c>null</c> = abgebrochen); so bleibt im
/// Speicher nichts stehen, was der Nutzer verwerfen wollte.
/// </summary>
public static class Planfenster
{
    /// <summary>Kopie über JSON — die Datei ist ohnehin das Format der Daten, so stimmt auch, was dort fehlt.</summary>
    public static T Klon<T>(T wert) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(wert))!;

    /// <summary>
    /// The keys are parsed with int.Parse when a plan or series is accepted, so every key must stay
    /// an integer string. Series (frei true) get 1 to 4 weeks plus "0" for free dates; weekly plans
    /// only get 1 or 2.
    /// </summary>
    private static IEnumerable<(string Schluessel, string Text)> Rhythmen(bool frei) => frei
        ? [("1", "jede Woche"), ("2", "alle 2 Wochen"), ("3", "alle 3 Wochen"), ("4", "alle 4 Wochen"), ("0", "freie Daten")]
        : [("1", "jede Woche"), ("2", "jede 2. Woche")];

    /// <summary>
    /// The empty key stands for the default choice. The "strecke" option (picture from the track
    /// map) is offered only when strecke is true, which is the series dialog.
    /// </summary>
    private static IEnumerable<(string Schluessel, string Text)> Bildwahlen(bool strecke) => strecke
        ? [("", "Vorgabe"), ("strecke", "aus der Streckenkarte (ohne KI)"), ("fest", "ein festes Bild"), ("ki", "KI je Termin")]
        : [("", "Vorgabe"), ("fest", "ein festes Bild"), ("ki", "KI je Termin")];

    /// <summary>Feld mit Knopf zum Durchsuchen — für jedes Bild.</summary>
    private static (StackPanel Reihe, TextBox Feld) Bildfeld(Planformular f, string pfad)
    {
        // The text box is the value that is read later; the button only fills it, so a typed path
        // works just as well as a chosen one.
        var feld = Feld(pfad, 320);
        var knopf = new Button
        {
            Content = "…",
            Padding = new Thickness(10, 2, 10, 2),
            ToolTip = "Bild wählen",
        };
        // Opens a file dialog that starts in the folder remembered under "planbild", taking the
        // folder of the current text into account.
        knopf.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Sprache.T("Bild wählen"),
                Filter = $"{Sprache.T("Bilder (*.png;*.jpg;*.webp)")}|*.png;*.jpg;*.jpeg;*.webp|{Sprache.T("Alle Dateien")}|*.*",
                InitialDirectory = Dateiordner.Start("planbild", Dateiordner.OrdnerVon(feld.Text)),
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
            // Cancelling leaves the field as it was.
            if (dlg.ShowDialog(f.Fenster) == true)
            {
                feld.Text = dlg.FileName;
                // Stores the chosen file under the same "planbild" key, so the next picture dialog
                // in any plan form starts in this folder.
                Dateiordner.Merken("planbild", dlg.FileName);
            }
        };
        // Returns the row for layout together with the field, because the caller reads bild.Text
        // when checking and saving.
        return (f.Reihe(feld, knopf), feld);
    }

    /// <summary>Prüft ein Bildfeld — leer ist erlaubt (KI nach Vorgabe oder die Streckenkarte).</summary>
    private static string? BildPruefen(string pfad) => pfad.Trim().Length > 0 && !File.Exists(pfad.Trim())
        ? Sprache.T("Das Bild gibt es nicht: {0}", pfad.Trim())
        : null;

    /// <summary>Ein Wochenplan selbst — Name, ab wann, alle/alle 2 Wochen, für wie lange.</summary>
    public static Wochenplan? Wochenplan(Window besitzer, Wochenplan vorlage)
    {
        // All edits go into the clone. The original reaches the caller again only as the unchanged
        // vorlage when the dialog is cancelled.
        var plan = Klon(vorlage);
        // An empty name on the template is taken to mean a new plan and changes the window title.
        var f = new Planformular(besitzer, vorlage.Name.Length == 0 ? "Neuer Wochenplan" : "Wochenplan", 600);

        var name = Feld(plan.Name);
        var aktiv = Haken("aktiv", plan.Aktiv, "Nur aktive Pläne tragen Termine ein");
        var rhythmus = Auswahl(Rhythmen(false), plan.Rhythmus.ToString(), 160);
        var ab = new Datumswahl(plan.Ab);
        // Wochen 0 means an unlimited plan. Any positive number preselects "custom" (a limited
        // number of weeks).
        var dauer = Auswahl([("0", "unbegrenzt"), ("custom", "für … Wochen")],
                            plan.Wochen > 0 ? "custom" : "0", 140);
        // With no stored limit the field still shows 8 as a suggestion. It stays disabled and is
        // ignored unless "custom" is picked.
        var wochen = Feld(plan.Wochen > 0 ? plan.Wochen.ToString() : "8", 60);
        wochen.IsEnabled = plan.Wochen > 0;
        // Keeps the week field usable only while a limited duration is selected.
        dauer.SelectionChanged += (_, _) => wochen.IsEnabled = Wert(dauer) == "custom";

        f.Zeile("Name", name, "z. B. «Hunt-Woche», «Sommerplan»");
        f.Zeile("", aktiv);
        f.Zeile("Gilt", f.Reihe(rhythmus, f.Leisetext("ab"), ab),
                "Bei «jede 2. Woche» zählt die Woche des Startdatums als erste");
        f.Zeile("Laufzeit", f.Reihe(dauer, wochen, f.Leisetext("Wochen")));

        // The checker runs when the user confirms. Any returned string is shown as the problem,
        // and the plan is only changed after all checks have passed.
        return f.Zeigen(() =>
        {
            if (name.Text.Trim().Length == 0) return "Ein Name fehlt.";
            // Datum parses the text into startTag, and only the date part is kept when it is
            // stored.
            if (!Datum(ab.Text, out var startTag)) return "Das Startdatum ist nicht lesbar — z. B. 05.10.2026.";
            // anzahl stays 0 unless "custom" is chosen, and 0 is stored as Wochen, which means
            // unlimited.
            var anzahl = 0;
            // Only a limited duration is checked, and it must be between 1 and 520 weeks.
            if (Wert(dauer) == "custom" && !Zahl(wochen.Text, out anzahl, 1, 520))
                return "Die Wochen müssen eine Zahl sein.";

            plan.Name = name.Text.Trim();
            plan.Aktiv = aktiv.IsChecked == true;
            // This cannot fail for the listed rhythms, because Rhythmen(false) only offers the
            // keys "1" and "2".
            plan.Rhythmus = int.Parse(Wert(rhythmus));
            plan.Ab = startTag.Date;
            plan.Wochen = anzahl;
            return null;
        }, "Übernehmen", name) ? plan : null;
    }

    /// <summary>Ein Eintrag im Stream-Rhythmus — wann, welcher Stream, welches Design, welcher Stil.</summary>
    public static Wocheneintrag? Eintrag(Window besitzer, Wocheneintrag vorlage, Planvorrat vorrat, bool neu)
    {
        // Edits go into the clone, so a cancelled dialog leaves vorlage untouched.
        var e = Klon(vorlage);
        var f = new Planformular(besitzer, neu ? "Neuer Eintrag im Wochenplan" : "Eintrag im Wochenplan", 600);

        // The weekday list uses the enum's integer value as key, and Wochentag(tag) turns the
        // selection back into the enum when the entry is saved.
        var tag = Auswahl(Wochentage(), ((int)e.Wochentag).ToString(), 140);
        var zeit = Zeitwahl.Neu(e.Uhrzeit, 92);
        var dauer = Feld(e.DauerMinuten.ToString(), 70);
        var format = Feld(e.Format, 240);
        var titel = Feld(e.Titel);
        var spiel = Frei(vorrat.Spiele, e.Spiel, 320);
        // The empty key means the design follows the game. Every other entry uses the design name
        // both as key and as label.
        var design = Auswahl([(string.Empty, "nach dem Spiel"), .. vorrat.Designs.Select(d => (d, d))], e.Design, 320);
        var stil = Auswahl([(string.Empty, "Vorgabe"), .. vorrat.Stile.Select(s => (s, s))], e.Stil, 220);
        // The track suggestions depend on the game. They start with the stored game and are
        // reloaded from the typed game when the game field loses focus.
        var strecke = Frei(vorrat.Strecken(e.Spiel), e.Strecke, 320);
        spiel.LostFocus += (_, _) => strecke.ItemsSource = vorrat.Strecken(spiel.Text ?? string.Empty);
        var beschreibung = Mehrzeilig(e.Beschreibung, 60);
        var playlist = Feld(e.Playlist);
        // A channel choice is only shown when more than one channel exists. Without it,
        // YouTubeKonto keeps its stored value on save.
        var kanal = vorrat.Kanaele.Count > 1
            ? Auswahl([(string.Empty, "Vorgabe-Kanal"), .. vorrat.Kanaele], e.YouTubeKonto, 320)
            : null;
        var nurAufnahme = Haken("nur Aufnahme, kein Stream", e.NurAufnahme);
        var werbung = Haken("Werbefenster im Thumbnail", e.Werbung);
        var auchYouTube = Haken("auch live auf YouTube", e.AuchYouTube);
        auchYouTube.ToolTip = "Twitch + YouTube: START schickt das Bild über den zweiten OBS-Ausgang (z. B. obs-multi-rtmp) auch zu YouTube, die YouTube-Sendung geht von selbst live und mit ENDE wieder aus; der YouTube-Chat kann ins Overlay (Element «Chat»). Twitch erlaubt das gleichzeitige Senden, solange der Twitch-Stream nicht schlechter wird.";
        var zusaetzlich = Haken("Aufnahme zusätzlich hochladen", e.AufnahmeZusaetzlich);
        zusaetzlich.ToolTip = "Aus: Die Live-Aufzeichnung bei YouTube ist das Video. An: Die Aufnahme geht nach ENDE zusätzlich als eigenes Video hoch.";
        // The upload-again option only matters with the YouTube simulcast, so it is hidden while
        // that box is unchecked. Its checked state is still saved.
        void ywSichtbar()
        {
            zusaetzlich.Visibility = auchYouTube.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        auchYouTube.Click += (_, _) => ywSichtbar();
        // Sets the starting visibility from the stored value before the first click.
        ywSichtbar();

        var bildwahl = Auswahl(Bildwahlen(false), e.Bildwahl, 220);
        // The fixed picture field is shown regardless of the picture mode, and an empty path is
        // accepted.
        var (bildReihe, bild) = Bildfeld(f, e.Bild);

        f.Zeile("Wann", f.Reihe(tag, zeit, f.Leisetext("Uhr"), dauer, f.Leisetext("Minuten")));
        f.Zeile("Format", format, "Der Name der Sendung, z. B. «#FREiAB18» — steht auf dem Wochenplan-Bild und ist der Titel, wenn unten keiner steht");
        f.Zeile("Titel", titel, "Leer = das Format. Platzhalter: {Format} {Spiel} {Datum} {n} (fortlaufende Folge, z. B. «Kapitel {n}»)");
        f.Zeile("Spiel", spiel);
        f.Zeile("Design", design);
        f.Zeile("Stil", stil);
        f.Zeile("Strecke", strecke);
        f.Zeile("Beschreibung", beschreibung);
        f.Zeile("Playlist", playlist, "YouTube-Playlist für die Aufzeichnung — leer = keine");
        if (kanal is not null) f.Zeile("YouTube-Kanal", kanal);
        f.Zeile("Thumbnail", bildwahl, "Vorgabe steht in «Wochenpläne» → Eintragen. «Ein festes Bild» = dasselbe Bild für jede Folge.");
        f.Zeile("", bildReihe, "Das feste Bild. Leer = beim ersten Termin einmal erzeugt und dann für alle Folgen genommen.");
        f.Zeile("", f.Reihe(nurAufnahme, werbung));
        f.Zeile("", f.Reihe(auchYouTube, zusaetzlich));

        return f.Zeigen(() =>
        {
            // Zeit parses into a TimeSpan. Unreadable text stops the save with an example of the
            // expected form.
            if (!Zeit(zeit.Text, out var uhr)) return "Die Uhrzeit ist nicht lesbar — z. B. 20:00.";
            // Entries may last 15 to 1380 minutes, shorter than the 1440 allowed for series runs.
            if (!Zahl(dauer.Text, out var minuten, 15, 1380)) return "Die Dauer muss zwischen 15 und 1380 Minuten liegen.";
            // The entry needs some text for its title. Format, title and game are tried in turn,
            // so at least one must be non-empty.
            if (format.Text.Trim().Length == 0 && titel.Text.Trim().Length == 0
                && (spiel.Text ?? string.Empty).Trim().Length == 0)
                return "Format, Titel oder Spiel — eines davon braucht der Termin als Titel.";
            // BildPruefen accepts an empty path and rejects only a non-empty path to a file that
            // does not exist.
            var fehler = BildPruefen(bild.Text);
            if (fehler is not null) return fehler;

            e.Wochentag = Wochentag(tag);
            // Normalises the time to two-digit hours and minutes, so a time read as 9:05 is stored
            // as "09:05".
            e.Uhrzeit = $"{uhr.Hours:00}:{uhr.Minutes:00}";
            e.DauerMinuten = minuten;
            e.Format = format.Text.Trim();
            e.Titel = titel.Text.Trim();
            e.Spiel = (spiel.Text ?? string.Empty).Trim();
            e.Design = Wert(design);
            e.Stil = Wert(stil);
            e.Strecke = (strecke.Text ?? string.Empty).Trim();
            e.Beschreibung = beschreibung.Text.Trim();
            e.Playlist = playlist.Text.Trim();
            // Only written when the channel choice exists (more than one channel). Otherwise the
            // stored value is kept.
            if (kanal is not null) e.YouTubeKonto = Wert(kanal);
            e.NurAufnahme = nurAufnahme.IsChecked == true;
            e.Werbung = werbung.IsChecked == true;
            e.AuchYouTube = auchYouTube.IsChecked == true;
            e.AufnahmeZusaetzlich = zusaetzlich.IsChecked == true;
            e.Bildwahl = Wert(bildwahl);
            e.Bild = bild.Text.Trim();
            return null;
        }, "Übernehmen", format) ? e : null;
    }

    /// <summary>Eine Pause — Zeitraum und Grund.</summary>
    public static Pause? Pause(Window besitzer, Pause vorlage, bool neu)
    {
        // Works on a clone. Von and Bis are both inclusive days of the break.
        var p = Klon(vorlage);
        var f = new Planformular(besitzer, neu ? "Neue Pause" : "Pause", 480);

        var von = new Datumswahl(p.Von);
        // The end picker may not go before the start day, starting from the stored start.
        var bis = new Datumswahl(p.Bis) { Mindestens = p.Von.Date };
        // When the start moves, the end picker's minimum follows. An end that is now earlier is
        // pulled up, for example start 10.08. with end 05.08. makes the end 10.08.
        von.Geaendert += (_, _) =>
        {
            // An unreadable start date changes nothing.
            if (von.Datum is not { } a) return;
            bis.Mindestens = a;
            if (bis.Datum is { } b && b < a) bis.Datum = a;
        };
        var grund = Feld(p.Grund);
        var twitch = Haken("als Urlaub in den Twitch-Zeitplan", p.TwitchUrlaub);
        var webseite = Haken("auf der Webseite zeigen", p.Webseite);
        var serien = Haken("auch Serien aussetzen", p.AuchSerien, "Vorgabe aus: Ein Liga-Rennen fährt man meist trotzdem");

        f.Zeile("Von", f.Reihe(von, f.Leisetext("bis"), bis), "Beide Tage gehören zur Pause. Ein einzelner freier Tag: zweimal dasselbe Datum.");
        f.Zeile("Grund", grund, "z. B. «Sommerpause», «Urlaub» — steht auf der Webseite");
        f.Zeile("", twitch);
        f.Zeile("", webseite);
        f.Zeile("", serien);

        return f.Zeigen(() =>
        {
            if (!Datum(von.Text, out var a)) return "«Von» ist nicht lesbar — z. B. 20.07.2027.";
            if (!Datum(bis.Text, out var b)) return "«Bis» ist nicht lesbar — z. B. 09.08.2027.";
            // Checked again because dates typed as text can bypass the picker's minimum.
            if (b < a) return "«Bis» liegt vor «Von».";
            p.Von = a.Date;
            p.Bis = b.Date;
            p.Grund = grund.Text.Trim();
            p.TwitchUrlaub = twitch.IsChecked == true;
            p.Webseite = webseite.IsChecked == true;
            p.AuchSerien = serien.IsChecked == true;
            return null;
        }, "Übernehmen", von) ? p : null;
    }

    /// <summary>Ein Event — die Zeitfenster in einer Liste, die das Fenster mitwachsen lässt.</summary>
    public static Planevent? Event(Window besitzer, Planevent vorlage, Planvorrat vorrat, bool neu,
        string? bilderordner = null)
    {
        // Time windows are edited directly on the clone's Zeitfenster objects, so vorlage stays
        // untouched unless the result is returned.
        var ev = Klon(vorlage);
        var f = new Planformular(besitzer, neu ? "Neues Event" : "Event", 660);

        // Eventart.Alle supplies the key and label pairs. The stored Art is preselected by key.
        var art = Auswahl(Eventart.Alle, ev.Art, 200);
        var titel = Feld(ev.Titel);
        var ort = Feld(ev.Ort, 200);
        var halle = Feld(ev.Halle, 100);
        var stand = Feld(ev.Stand, 110);
        var link = Feld(ev.Link);
        var beschreibung = Mehrzeilig(ev.Beschreibung, 60);
        var webseite = Haken("Webseite", ev.Webseite);
        var kalender = Haken("Kalender-Abo", ev.Kalender);
        var aussetzen = Haken("Wochenplan-Streams an diesen Tagen aussetzen", ev.StreamsAussetzen);
        var spiel = Frei(vorrat.Spiele, ev.Spiel, 240);
        var design = Auswahl([(string.Empty, "nach dem Spiel"), .. vorrat.Designs.Select(d => (d, d))], ev.Design, 240);

        // fensterListe holds the visible cards and zeilen holds each card's controls. Adding and
        // removing keeps both in step, and only zeilen is read on save.
        var fensterListe = new StackPanel();
        var zeilen = new List<(Zeitfenster Fenster, Datumswahl Beginn, ComboBox A, Datumswahl Ende, ComboBox B,
                               CheckBox Ganztags, TextBox Bezeichnung, CheckBox Stream)>();

        // Ein Zeitfenster als Karte: von · bis · ganztags, darunter Bezeichnung und Stream, rechts der Knopf zum Entfernen.
        void ZeileFuer(Zeitfenster zf)
        {
            var vonTag = new Datumswahl(zf.ErsterTag);
            // A whole-day window shows its last day. A timed window shows its end date, or the
            // start date if the stored end is before the start.
            var bisTag = new Datumswahl(zf.Ganztags ? zf.LetzterTag : (zf.Ende < zf.Beginn ? zf.Beginn : zf.Ende).Date)
            {
                Mindestens = zf.ErsterTag,
            };
            // Whole-day windows have no times of their own, so 10:00 to 18:00 is offered for when
            // the box is unticked.
            var zeitVon = Zeitwahl.Neu(zf.Ganztags ? "10:00" : ZeitText(zf.Beginn), 92);
            var zeitBis = Zeitwahl.Neu(zf.Ganztags ? "18:00" : ZeitText(zf.Ende), 92);
            var ganztags = Haken("ganztags", zf.Ganztags, "Ganze Tage ohne Uhrzeit — im Kalender-Abo als Ganztagstermin");
            var bezeichnung = Feld(zf.Bezeichnung, 360);
            // A stream needs a time, so a whole-day window never starts with the stream box
            // checked.
            var stream = Haken("Stream", zf.Stream && !zf.Ganztags,
                "Aus diesem Fenster wird ein Termin in «02 Plan» (z. B. «Live vom Stand»). Nicht bei «ganztags» — ein Stream braucht eine Uhrzeit.");
            var entfernen = new Button
            {
                Content = "✕",
                Padding = new Thickness(8, 2, 8, 2),
                ToolTip = "Zeitfenster entfernen",
            };

            // Hides the time pickers for whole days, and clears and disables the stream box so it
            // cannot be set on a whole-day window.
            void GanztagsSchalten()
            {
                var ganz = ganztags.IsChecked == true;
                zeitVon.Visibility = zeitBis.Visibility = ganz ? Visibility.Collapsed : Visibility.Visible;
                if (ganz) stream.IsChecked = false;
                stream.IsEnabled = !ganz;
            }
            ganztags.Click += (_, _) => GanztagsSchalten();
            // Applies the stored whole-day state once before any click.
            GanztagsSchalten();

            // Wandert der Beginn, wandert das Ende um dieselben Tage mit.
            var bisher = vonTag.Datum;
            // Moves the end by the same number of days as the start. For example, a start moved
            // from the 3rd to the 5th moves an end on the 4th to the 6th. Then the end is clamped
            // to the start, the minimum is raised, and the new start is remembered for the next
            // change.
            vonTag.Geaendert += (_, _) =>
            {
                if (vonTag.Datum is not { } beginn) return;
                // Only shifts when both the previous start and the end are readable and the day
                // really changed.
                if (bisher is { } alt && bisTag.Datum is { } ende && beginn != alt)
                    bisTag.Datum = ende.AddDays((beginn - alt).Days);
                if (bisTag.Datum is { } neuesEnde && neuesEnde < beginn) bisTag.Datum = beginn;
                bisTag.Mindestens = beginn;
                bisher = beginn;
            };

            var oben = f.Reihe(vonTag, zeitVon, f.Leisetext("–"), bisTag, zeitBis, ganztags);
            ganztags.Margin = new Thickness(12, 0, 0, 0);
            var unten = f.Reihe(bezeichnung, stream);
            unten.Margin = new Thickness(0, 6, 0, 0);
            var inhalt = new StackPanel();
            inhalt.Children.Add(oben);
            inhalt.Children.Add(unten);
            var raster = new Grid();
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            raster.Children.Add(inhalt);
            entfernen.VerticalAlignment = VerticalAlignment.Top;
            entfernen.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(entfernen, 1);
            raster.Children.Add(entfernen);
            var karte = new Border
            {
                Child = raster,
                Background = (System.Windows.Media.Brush)besitzer.FindResource("TileBrush"),
                BorderBrush = (System.Windows.Media.Brush)besitzer.FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)besitzer.FindResource("TileCorner"),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6),
            };
            // The same tuple instance is stored and later removed, so the remove button takes out
            // exactly its own row.
            var eintrag = (zf, vonTag, zeitVon, bisTag, zeitBis, ganztags, bezeichnung, stream);
            zeilen.Add(eintrag);
            // Removing the row drops it from zeilen. Since ev.Fenster is rebuilt from zeilen on
            // save, the window disappears from the event only when the dialog is accepted.
            entfernen.Click += (_, _) =>
            {
                zeilen.Remove(eintrag);
                fensterListe.Children.Remove(karte);
            };
            fensterListe.Children.Add(karte);
        }

        // Builds the cards in start order, so the form lists windows chronologically.
        foreach (var zf in ev.Fenster.OrderBy(z => z.Beginn)) ZeileFuer(zf);

        var plus = new Button { Content = "+ Zeitfenster", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 0) };
        plus.Click += (_, _) =>
        {
            // Standardvorschlag: der Tag des letzten Fensters, am Mittag.
            var zuletzt = zeilen.LastOrDefault();
            // With no rows, LastOrDefault yields a default tuple whose Beginn is null, so today is
            // used. Otherwise the start day of the last added row is used.
            var tag = zuletzt.Beginn?.Datum ?? DateTime.Today;
            // A new window is proposed from 12:00 to 14:00 on that day.
            ZeileFuer(new Zeitfenster { Beginn = tag.AddHours(12), Ende = tag.AddHours(14) });
        };
        var fensterbereich = new StackPanel();
        fensterbereich.Children.Add(fensterListe);
        fensterbereich.Children.Add(plus);

        f.Zeile("Art", art);
        f.Zeile("Titel", titel);
        f.Zeile("Ort", f.Reihe(ort, halle, stand), "Ort · Halle · Stand");
        f.Zeile("Zeitfenster", fensterbereich, "Von · bis (auch über mehrere Tage) · ganztags · Bezeichnung — z. B. «Meet and greet», «Signing Area»");
        f.Zeile("Link", link, "Anmeldung, Ticket oder Infoseite");
        f.Zeile("Beschreibung", beschreibung);
        // The calendar picture and the review section are separate parts that check and take over
        // their own values and must be finished with the dialog result.
        var kalenderbild = new Kalenderbildteil(f, besitzer, ev, bilderordner);
        f.Zeile("Kalenderbild", kalenderbild.Zeile,
            "Wie das Thumbnail eines Streams: im Stream-Kalender der Webseite, in Discord und bei Stream-Fenstern "
            + "ohne eigenes Thumbnail");
        f.Zeile("Ziele", f.Reihe(webseite, kalender));
        f.Zeile("", aussetzen);
        f.Zeile("Stream-Fenster", f.Reihe(spiel, design), "Spiel und Design, falls ein Zeitfenster ein Stream ist");
        var rueckblick = Rueckblickteil.Bauen(f, besitzer, ev, bilderordner);
        // ok is kept because both parts need Abschliessen after the dialog closes, whether it was
        // accepted or cancelled.
        var ok = f.Zeigen(() =>
        {
            if (titel.Text.Trim().Length == 0) return "Ein Titel fehlt.";
            // An event must keep at least one time window, even after all cards were removed.
            if (zeilen.Count == 0) return "Mindestens ein Zeitfenster.";

            var fenster = new List<Zeitfenster>();
            // Each row is validated and written into its own Zeitfenster. The first problem stops
            // the check with a message naming the affected date.
            foreach (var (zf, tvon, zvon, thin, zbis, gz, bez, stream) in zeilen)
            {
                if (tvon.Datum is not { } dvon) return Sprache.T("Datum «{0}» ist nicht lesbar.", tvon.Text);
                if (thin.Datum is not { } dbis) return Sprache.T("Datum «{0}» ist nicht lesbar.", thin.Text);
                // Ends and starts are compared by date here. Times are handled below.
                if (dbis < dvon) return Sprache.T("Das Ende am {0} liegt vor dem Beginn am {1}.", thin.Text, tvon.Text);

                if (gz.IsChecked == true)
                {
                    // GanzeTage turns the inclusive date range into the stored start and end.
                    // Whole-day windows are never streams.
                    var ganz = Zeitfenster.GanzeTage(dvon, dbis);
                    zf.Ganztags = true;
                    zf.Beginn = ganz.Beginn;
                    zf.Ende = ganz.Ende;
                    zf.Stream = false;
                }
                else
                {
                    if (!Zeit(zvon.Text, out var zeitVon) || !Zeit(zbis.Text, out var zeitBis))
                        return Sprache.T("Uhrzeit am {0} ist nicht lesbar.", tvon.Text);
                    // An end time not after the start time on the same end date is taken as the
                    // next day. For example, 22:00 to 02:00 on one date ends at 02:00 the
                    // following day, and equal times give 24 hours.
                    var zeitEnde = dbis + zeitBis;
                    if (zeitEnde <= dvon + zeitVon) zeitEnde = zeitEnde.AddDays(1);
                    zf.Ganztags = false;
                    zf.Beginn = dvon + zeitVon;
                    zf.Ende = zeitEnde;
                    zf.Stream = stream.IsChecked == true;
                }
                zf.Bezeichnung = bez.Text.Trim();
                fenster.Add(zf);
            }

            // The review section is checked before the calendar picture, and only the first
            // message is shown.
            var fehler = rueckblick.Pruefen() ?? kalenderbild.Pruefen();
            if (fehler is not null) return fehler;

            ev.Bild = kalenderbild.Datei;
            rueckblick.Uebernehmen(ev);
            // Only the windows still in zeilen survive, stored sorted by start.
            ev.Fenster = [.. fenster.OrderBy(z => z.Beginn)];
            ev.Art = Wert(art);
            ev.Titel = titel.Text.Trim();
            ev.Ort = ort.Text.Trim();
            ev.Halle = halle.Text.Trim();
            ev.Stand = stand.Text.Trim();
            ev.Link = link.Text.Trim();
            ev.Beschreibung = beschreibung.Text.Trim();
            ev.Webseite = webseite.IsChecked == true;
            ev.Kalender = kalender.IsChecked == true;
            ev.StreamsAussetzen = aussetzen.IsChecked == true;
            ev.Spiel = (spiel.Text ?? string.Empty).Trim();
            ev.Design = Wert(design);
            return null;
        }, "Übernehmen", titel);

        // Runs after the dialog has closed, so each part can keep or discard its own work
        // depending on whether the event was accepted.
        rueckblick.Abschliessen(ok);
        kalenderbild.Abschliessen(ok);
        return ok ? ev : null;
    }

    /// <summary>Eine Serie — der Rhythmus legt die Läufe an, jeder Lauf lässt sich einzeln bearbeiten.</summary>
    public static Serie? Serie(Window besitzer, Serie vorlage, Planvorrat vorrat, bool neu)
    {
        // Runs are edited as objects inside the clone's Laeufe list, so changes reach the caller
        // only when the series is returned.
        var s = Klon(vorlage);
        var f = new Planformular(besitzer, neu ? "Neue Serie" : "Serie", 760);

        var name = Feld(s.Name);
        var art = Auswahl(Serienart.Alle, s.Art, 180);
        var spiel = Frei(vorrat.Spiele, s.Spiel, 260);
        var klassen = Feld(s.Klassen, 200);
        var rhythmus = Auswahl(Rhythmen(true), s.Rhythmus.ToString(), 150);
        var ab = new Datumswahl(s.Ab);
        // Start date and start time come from the same stored Ab value and are combined again on
        // save.
        var zeit = Zeitwahl.Neu(Planformular.ZeitText(s.Ab), 92);
        var dauer = Feld(s.DauerMinuten.ToString(), 60);
        // The run count shows at least the number of existing runs. A new series suggests 8, an
        // existing one without runs suggests 1.
        var anzahl = Feld(Math.Max(s.Laeufe.Count, neu ? 8 : 1).ToString(), 50);
        var ablauf = Feld(s.Ablauf);
        var reglement = Feld(s.Reglement);
        var beschreibung = Mehrzeilig(s.Beschreibung, 50);
        var link = Feld(s.Link);
        var titelvorlage = Feld(s.Titelvorlage);
        var design = Auswahl([(string.Empty, "nach dem Spiel"), .. vorrat.Designs.Select(x => (x, x))], s.Design, 260);
        var stil = Auswahl([(string.Empty, "Vorgabe"), .. vorrat.Stile.Select(x => (x, x))], s.Stil, 180);
        var kanal = vorrat.Kanaele.Count > 1
            ? Auswahl([(string.Empty, "Vorgabe-Kanal"), .. vorrat.Kanaele], s.YouTubeKonto, 260)
            : null;
        var playlist = Feld(s.Playlist, 260);
        // "alle" schedules every run on YouTube at once. "vorlauf" only schedules the next few, as
        // many as the field beside it says.
        var youtube = Auswahl([("alle", "alle Läufe sofort"), ("vorlauf", "nur die nächsten")],
                              s.YouTubeAlleSofort ? "alle" : "vorlauf", 170);
        // Enabled only for "vorlauf", but it is checked as 1 to 60 on save in both modes.
        var vorlauf = Feld(s.YouTubeVorlauf.ToString(), 40);
        vorlauf.IsEnabled = !s.YouTubeAlleSofort;
        youtube.SelectionChanged += (_, _) => vorlauf.IsEnabled = Wert(youtube) == "vorlauf";
        var aussetzen = Haken("Wochenplan am Tag eines Laufs aussetzen", s.WochenplanAussetzen);
        var bildwahl = Auswahl(Bildwahlen(true), s.Bildwahl, 240);
        var (bildReihe, bild) = Bildfeld(f, s.Bild);
        var punkte = Auswahl([(string.Empty, "keine Wertung"), .. vorrat.Punktevorlagen], s.Punktevorlage, 260);
        var team = Auswahl([("summe", "Team: Punkte der Fahrer zusammen"), ("bestes", "Team: nur das beste Auto"),
                            ("keine", "keine Teamwertung")], s.Teamwertung, 260);

        // Die Läufe in einer eigenen Liste, aus der Neuanlage bearbeitbar.
        var laufListe = new StackPanel();
        // laufZeilen pairs each run object with its row controls. It is rebuilt together with
        // laufListe by LaufZeilenBauen.
        var laufZeilen = new List<(Serienlauf Lauf, Datumswahl Beginn, ComboBox T, ComboBox Strecke,
                                   TextBox Sonder, ComboBox Tabelle, CheckBox Abgesagt)>();
        // Rebuilds every row from s.Laeufe in Nr order and discards whatever was typed in the old
        // rows, so callers write the rows back first.
        void LaufZeilenBauen()
        {
            laufListe.Children.Clear();
            laufZeilen.Clear();
            // The table choices depend on the selected points template, which is why changing the
            // template rebuilds the rows.
            var tabellen = vorrat.Punktetabellen(Wert(punkte));
            foreach (var lauf in s.Laeufe.OrderBy(l => l.Nr))
            {
                var nr = new TextBlock { Text = lauf.Nr.ToString(), Width = 24, Foreground = f.Leise, VerticalAlignment = VerticalAlignment.Center };
                var lb = new Datumswahl(lauf.Beginn, 124);
                var zt = Zeitwahl.Neu(Planformular.ZeitText(lauf.Beginn), 86);
                // Track suggestions come from the game currently typed in the form, not the stored
                // one.
                var st = Frei(vorrat.Strecken((spiel.Text ?? string.Empty).Trim()), lauf.Strecke, 180);
                var sr = Feld(lauf.Sonderregel, 150);
                sr.ToolTip = "Sonderregel dieses Laufs, z. B. «Nacht», «Regen ab Runde 10», «Reverse Grid»";
                var tb = Auswahl(tabellen.Select(t => (t, t)), lauf.Punktetabelle, 110);
                tb.ToolTip = "Welche Punktetabelle zählt — z. B. «Le Mans» doppelt";
                // With one table or fewer there is nothing to choose, so the box is disabled.
                tb.IsEnabled = tabellen.Count > 1;
                var ab2 = Haken("abgesagt", lauf.Abgesagt);
                // Shows a tick when the run's result is confirmed. A run with no result shows
                // nothing.
                var bestaetigt = new TextBlock { Text = lauf.Ergebnis?.Bestaetigt == true ? "✓" : string.Empty, Width = 16, Foreground = f.Akzent, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Ergebnis bestätigt" };
                var reihe = f.Reihe(nr, lb, zt, st, sr, tb, ab2, bestaetigt);
                ((FrameworkElement)reihe.Children[1]).Margin = new Thickness(0);
                reihe.Margin = new Thickness(0, 2, 0, 2);
                laufListe.Children.Add(reihe);
                laufZeilen.Add((lauf, lb, zt, st, sr, tb, ab2));
            }
        }

        // Übernimmt, was in den Zeilen der Läufe steht.
        string? LaufDatenUebernehmen()
        {
            // Writes each row straight into its run object and stops at the first unreadable row.
            // Rows before it have already been written.
            foreach (var (lauf, laufBeginn, laufZeit, laufStrecke, laufSonder, laufTabelle, laufAbgesagt) in laufZeilen)
            {
                if (!Datum(laufBeginn.Text, out var laufTag))
                    return Sprache.T("Lauf {0}: Datum ist nicht lesbar.", lauf.Nr);
                if (!Zeit(laufZeit.Text, out var laufUhr))
                    return Sprache.T("Lauf {0}: Uhrzeit ist nicht lesbar.", lauf.Nr);
                // The run start is the chosen day plus the time of day, for example 12.10. plus
                // 20:00.
                lauf.Beginn = laufTag.Date + laufUhr;
                lauf.Strecke = (laufStrecke.Text ?? string.Empty).Trim();
                lauf.Sonderregel = laufSonder.Text.Trim();
                lauf.Punktetabelle = Wert(laufTabelle);
                lauf.Abgesagt = laufAbgesagt.IsChecked == true;
            }
            return null;
        }

        // Übernimmt Start, Uhrzeit, Dauer und Rhythmus der Serie.
        string? SerieZusammenbauen()
        {
            // Writes start, duration and rhythm into the series, because LaeufeAnlegen reads them
            // from the series itself.
            if (!Datum(ab.Text, out var startTag)) return "Das Startdatum ist nicht lesbar — z. B. 06.10.2026.";
            if (!Zeit(zeit.Text, out var startZeit)) return "Die Uhrzeit ist nicht lesbar — z. B. 20:00.";
            // Series runs may last 15 to 1440 minutes.
            if (!Zahl(dauer.Text, out var minuten, 15, 1440)) return "Die Dauer muss zwischen 15 und 1440 Minuten liegen.";
            s.Ab = startTag.Date + startZeit;
            s.DauerMinuten = minuten;
            s.Rhythmus = int.Parse(Wert(rhythmus));
            return null;
        }

        // Writes the rows and series values back first, then rebuilds the runs for the requested
        // count.
        var anlegen = new Button { Content = "Läufe anlegen", ToolTip = "Legt die Anzahl Läufe nach Rhythmus ab dem Startdatum an; bestehende behalten Strecke und Sonderregel, ihre Daten werden neu verteilt" };
        anlegen.Click += (_, _) =>
        {
            // The ?? stops at the first error, so the series values are only written when every
            // run row is readable.
            var fehler = LaufDatenUebernehmen() ?? SerieZusammenbauen();
            if (fehler is not null) { f.Hinweis.Text = fehler; return; }
            if (!Zahl(anzahl.Text, out var n, 1, 60)) { f.Hinweis.Text = "Die Anzahl muss zwischen 1 und 60 liegen."; return; }
            f.Hinweis.Text = string.Empty;
            // Vorhandene Läufe je Platz behalten; bei freien Daten auch ihr Datum.
            var bisher = s.Laeufe.OrderBy(l => l.Nr).ToList();
            s.Laeufe.Clear();
            // Fills s.Laeufe again from the series start and rhythm for n runs.
            Planungslauf.LaeufeAnlegen(s, n);
            // For each position held by both lists, the old run object replaces the new one and
            // keeps its track and special rule. For example, 5 old runs and n = 8 gives 5 kept
            // plus 3 new, while n = 3 drops old runs 4 and 5.
            for (var i = 0; i < s.Laeufe.Count && i < bisher.Count; i++)
            {
                var angelegt = s.Laeufe[i];
                // With rhythm 0 (free dates) a kept run keeps its own date. Otherwise it takes the
                // date the rhythm assigned to its position.
                bisher[i].Beginn = s.Rhythmus <= 0 ? bisher[i].Beginn : angelegt.Beginn;
                s.Laeufe[i] = bisher[i];
            }
            LaufZeilenBauen();
        };
        // Defaults to shifting from run 1 by one week.
        var verschiebenAb = Feld("1", 40);
        var verschiebenTage = Feld("7", 40);
        var verschieben = new Button { Content = "verschieben", ToolTip = "Lauf «ab» und alle folgenden um so viele Tage verschieben (negativ = früher)" };
        verschieben.Click += (_, _) =>
        {
            var fehler = LaufDatenUebernehmen();
            if (fehler is not null) { f.Hinweis.Text = fehler; return; }
            // The start run must be 1 to 60, while the days may be any integer, including negative
            // numbers to move runs earlier.
            if (!Zahl(verschiebenAb.Text, out var abLauf, 1, 60) || !int.TryParse(verschiebenTage.Text.Trim(), out var tage))
            { f.Hinweis.Text = "«ab Lauf» und «Tage» müssen Zahlen sein."; return; }
            f.Hinweis.Text = string.Empty;
            Planungslauf.Verschieben(s, abLauf, tage);
            LaufZeilenBauen();
        };
        // Writes the typed rows back before rebuilding, so the table boxes can offer the new
        // template's tables without losing other edits. Its error message is not shown here.
        punkte.SelectionChanged += (_, _) =>
        {
            LaufDatenUebernehmen();
            LaufZeilenBauen();
        };

        f.Zeile("Name", name, "z. B. «GT3-Liga Saison 1»");
        f.Zeile("Art", f.Reihe(art, f.Leisetext("Spiel"), spiel));
        f.Zeile("Klassen", klassen, "Durch Komma getrennt, z. B. «GT3, Hypercar» — je Klasse eine Tabelle, dazu Gesamt");
        f.Zeile("Rhythmus", f.Reihe(rhythmus, f.Leisetext("ab"), ab, zeit, f.Leisetext("Uhr"), dauer, f.Leisetext("min")));
        f.Zeile("Läufe", f.Reihe(anzahl, anlegen, f.Leisetext("ab Lauf"), verschiebenAb,
                                 f.Leisetext("um"), verschiebenTage, f.Leisetext("Tage"), verschieben));
        // The run rows are given the full width of the form instead of sitting in a labelled row.
        f.Breit(laufListe);
        f.Zeile("Ablauf", ablauf, "z. B. «Training 20 · Quali 15 · Rennen 60»");
        f.Zeile("Reglement", reglement, "z. B. «Pflichtstopp · Schaden 100 %»");
        f.Zeile("Beschreibung", beschreibung);
        f.Zeile("Link", link, "Anmeldung, Discord oder Regelwerk der Serie");
        f.Zeile("Titel", titelvorlage, "Platzhalter: {Serie} {n} {N} {Strecke} {Klasse} {Spiel} {Datum} {Lauf} {Sonderregel}");
        f.Zeile("Design", f.Reihe(design, f.Leisetext("Stil"), stil));
        if (kanal is not null) f.Zeile("YouTube-Kanal", kanal);
        f.Zeile("YouTube", f.Reihe(youtube, vorlauf, f.Leisetext("Läufe"), f.Leisetext("Playlist"), playlist), "Leere Playlist = der Serienname");
        f.Zeile("Thumbnail", f.Reihe(bildwahl, bildReihe));
        f.Zeile("Wertung", f.Reihe(punkte, team), "Punkte-Vorlagen der echten Serien oder eine eigene (⚙ unter «Serien» → «Punkte …»)");
        f.Zeile("", aussetzen);
        // Builds the first run rows once the points selection exists, because the table choices
        // are read from it.
        LaufZeilenBauen();

        return f.Zeigen(() =>
        {
            if (name.Text.Trim().Length == 0) return "Ein Name fehlt.";
            // Series values are written before the runs. Either one's first error stops the save.
            var datenFehler = SerieZusammenbauen() ?? LaufDatenUebernehmen();
            if (datenFehler is not null) return datenFehler;
            // Runs are only created through «Läufe anlegen», so a new series must use it before it
            // can be saved.
            if (s.Laeufe.Count == 0) return "Noch keine Läufe — «Läufe anlegen».";
            // The lead value is required to be 1 to 60 even when "alle" is selected.
            if (!Zahl(vorlauf.Text, out var vor, 1, 60)) return "Der YouTube-Vorlauf muss eine Zahl sein.";
            // Only a non-empty path is checked for an existing file. An empty one leaves the
            // choice to the selected picture mode.
            var fehler = BildPruefen(bild.Text);
            if (fehler is not null) return fehler;

            s.Name = name.Text.Trim();
            s.Art = Wert(art);
            s.Spiel = (spiel.Text ?? string.Empty).Trim();
            s.Klassen = klassen.Text.Trim();
            s.Ablauf = ablauf.Text.Trim();
            s.Reglement = reglement.Text.Trim();
            s.Beschreibung = beschreibung.Text.Trim();
            s.Link = link.Text.Trim();
            s.Titelvorlage = titelvorlage.Text.Trim();
            s.Design = Wert(design);
            s.Stil = Wert(stil);
            if (kanal is not null) s.YouTubeKonto = Wert(kanal);
            s.Playlist = playlist.Text.Trim();
            s.YouTubeAlleSofort = Wert(youtube) == "alle";
            s.YouTubeVorlauf = vor;
            s.WochenplanAussetzen = aussetzen.IsChecked == true;
            s.Bildwahl = Wert(bildwahl);
            s.Bild = bild.Text.Trim();
            s.Punktevorlage = Wert(punkte);
            s.Teamwertung = Wert(team);
            return null;
        }, "Übernehmen", name) ? s : null;
    }
}
