/*
 * Builds the WPF dialogs for scoring a series: entering one run's result, showing its championship
 * tables, and managing points templates. Pruefen keeps one Rennergebnis in a local variable that
 * the LMU reader, file import, "+ Fahrer", the reorder buttons and the row editors all feed. Liste
 * rebuilds the row grid from it, Einlesen writes edited text back, and Punkte rescores through
 * Meisterschaft.Lauf per class, so Einlesen must run before rows are read or reordered. Tabellen
 * only displays a given Meisterschaftsstand, and Vorlagen edits the planning's own templates in
 * place and reports whether anything changed.
 */
namespace Sendezentrale.App;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

public static class Wertungsfenster {
    /// <summary>
    /// The form's culture is reused here so that places, laps, times and points are formatted the
    /// same way as in the planning form.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Schweiz = Planformular.Schweiz;

    /// <summary>
    /// The first item of each pair is the status code stored on a result row, and the second is the
    /// label shown in the status combo box.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string Kennung, string Name)> Stati()
        => new (string, string)[] {
            ("ziel", "im Ziel"), ("dnf", "Ausfall"),
            ("dsq", "disqualifiziert"), ("dns", "nicht gestartet"),
        };

    /// <summary>
    /// A time of zero or less means no valid lap and shows a dash. Below one hour the format is
    /// minutes, for example 83.456 → "1:23.456". From 3600 seconds on, hours are added, for example
    /// 3700.5 → "1:01:40.500".
    /// </summary>
    private static string Rundenzeit(double sekunden) {
        if (sekunden <= 0) {
            return "—";
        }
        TimeSpan t = TimeSpan.FromSeconds(sekunden);
        return t.ToString(sekunden >= 3600 ? @"h\:mm\:ss\.fff" : @"m\:ss\.fff", Schweiz);
    }

    /// <summary>Ergebnis eines Laufs erfassen — LMU-Datei, andere Datei oder von
    /// Hand. Liefert <c>null</c> beim Abbrechen.</summary>
    public static Rennergebnis? Pruefen(Window besitzer, Serie serie, Serienlauf lauf,
        Punktevorlage? vorlage, Func<Rennergebnis?>? lmuLesen) {
        // Starts from an empty result when the run has none; otherwise it starts from whatever
        // Planfenster.Klon returns for the stored one. This object is returned only on confirm,
        // and cancel returns null.
        Rennergebnis ergebnis = lauf.Ergebnis is null ? new Rennergebnis()
            : Planfenster.Klon(lauf.Ergebnis);
        Planformular f = new(besitzer,
            Sprache.T("Ergebnis · {0} · {1} {2}", serie.Name,
                Sprache.T(Serienart.Laufname(serie.Art)), lauf.Nr),
            900) { };
        TextBlock stand = new() { Foreground = f.Leise, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6) };
        StackPanel liste = new();
        // Ties each data row to its editors and its points label. The list is emptied and refilled
        // on every Liste call, and Einlesen and Punkte walk it in display order.
        List<(Ergebniszeile Zeile, TextBox Name, TextBox Team, TextBox Klasse,
            ComboBox Status, CheckBox Zaehlt, TextBlock Punkte)> zeilen = [];

        // Rebuilds the status line, the header and one grid row per driver from the current
        // result. Any editor state not yet read by Einlesen is lost here, so callers read first.
        void Liste() {
            stand.Text = ergebnis.Zeilen.Count == 0
                ? "Noch kein Ergebnis." : Sprache.T("{0} Fahrer · Quelle {1}", ergebnis.Zeilen.Count,
                  ergebnis.Quelle == "lmu" ? Sprache.T("LMU-Ergebnisdatei")
                  : ergebnis.Quelle == "rangliste" ? Sprache.T("Rangliste aus der Aufnahme") : Sprache.T("von Hand"))
                + (ergebnis.Datei.Length > 0 ? " · " + Path.GetFileName(ergebnis.Datei) : string.Empty)
                + (ergebnis.SiegerRunden > 0 ? " · " + Sprache.T("Sieger {0} Runden", ergebnis.SiegerRunden) : string.Empty);
            liste.Children.Clear();
            zeilen.Clear();
            Grid kopf = new();
            Spalten(kopf);
            foreach ((string t, int s) in new[] { ("Pl.", 0), ("Name", 1), ("Team", 2), ("Klasse", 3),
                ("Kl.", 4), ("Start", 5), ("Runden", 6), ("Beste Runde", 7), ("Status", 8), ("zählt", 9),
                ("Punkte", 10) }) {
                TextBlock txt = new() { Text = t, Foreground = f.Leise, FontSize = 11 };
                Grid.SetColumn(txt, s);
                kopf.Children.Add(txt);
            }
            liste.Children.Add(kopf);
            // Rows without a place (zero or less) sort last. For example, places 2, 0, 1 display
            // as 1, 2, 0. OrderBy is stable, so Umordnen, which sorts the same way, sees the same
            // order.
            List<Ergebniszeile> sortiert = [.. ergebnis.Zeilen.OrderBy(z => z.Platz <= 0 ? int.MaxValue : z.Platz)];
            for (int i = 0; i < sortiert.Count; i++) {
                // The loop variable is copied so that each row's buttons keep their own display
                // position instead of sharing the final value of i.
                int index = i;
                Ergebniszeile z = sortiert[i];
                Grid reihe = new() { Margin = new Thickness(0, 1, 0, 1) };
                Spalten(reihe);
                StackPanel tasten = new() { Orientation = Orientation.Horizontal };
                tasten.Children.Add(new TextBlock { Text = z.Platz.ToString(Schweiz), Width = 22,
                    Foreground = f.Text, VerticalAlignment = VerticalAlignment.Center });
                Button hoch = new() { Content = "▲", Padding = new Thickness(3, 0, 3, 0), FontSize = 9,
                    ToolTip = "einen Platz nach vorn" };
                Button runter = new() { Content = "▼", Padding = new Thickness(3, 0, 3, 0), FontSize = 9,
                    ToolTip = "einen Platz nach hinten" };
                // Umordnen ignores targets outside the list, so ▲ on the first row and ▼ on the
                // last do nothing.
                hoch.Click += (_, _) => Umordnen(index, index - 1);
                runter.Click += (_, _) => Umordnen(index, index + 1);
                tasten.Children.Add(hoch);
                tasten.Children.Add(runter);
                Grid g = reihe;
                Setzen(g, tasten, 0);
                TextBox name = new() { Text = z.Name };
                Setzen(g, name, 1);
                TextBox team = new() { Text = z.Team };
                Setzen(g, team, 2);
                TextBox klasse = new() { Text = z.Klasse };
                Setzen(g, klasse, 3);
                Setzen(g, new TextBlock { Text = z.KlassePlatz > 0 ? z.KlassePlatz.ToString(Schweiz) : "—", Foreground = f.Leise,
                    VerticalAlignment = VerticalAlignment.Center }, 4);
                Setzen(g, new TextBlock { Text = z.Startplatz > 0 ? z.Startplatz.ToString(Schweiz) : "—", Foreground = f.Leise,
                    VerticalAlignment = VerticalAlignment.Center }, 5);
                Setzen(g, new TextBlock { Text = z.Runden.ToString(Schweiz), Foreground = f.Leise,
                    VerticalAlignment = VerticalAlignment.Center }, 6);
                Setzen(g, new TextBlock { Text = Rundenzeit(z.BesteRunde), Foreground = f.Leise,
                    VerticalAlignment = VerticalAlignment.Center }, 7);
                // The combo box is preselected from the row's stored status code.
                ComboBox status = Planformular.Auswahl(Stati(), z.Status, 120);
                Setzen(g, status, 8);
                // The box is ticked when the row is not excluded. Only the tooltip differs for
                // computer-controlled drivers; they can be switched back on like any other row.
                CheckBox zaehlt = new() { IsChecked = !z.Ausgeschlossen,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = z.Ki ? "Computergegner — zählt nicht (umstellbar)"
                        : "Aus = Gast oder Doppeleintrag, zählt nicht" };
                Setzen(g, zaehlt, 9);
                TextBlock punkte = new() { Foreground = f.Akzent,
                    VerticalAlignment = VerticalAlignment.Center };
                Setzen(g, punkte, 10);
                // Toggling "counts", changing the status or leaving the class box rescores the
                // whole run. Class changes matter because scoring is grouped by class.
                zaehlt.Click += (_, _) => Punkte();
                status.SelectionChanged += (_, _) => Punkte();
                klasse.LostFocus += (_, _) => Punkte();
                liste.Children.Add(g);
                zeilen.Add((z, name, team, klasse, status, zaehlt, punkte));
            }
            // Fills the points column once all rows exist, because Punkte needs the complete
            // zeilen list.
            Punkte();
        }

        // Eleven fixed widths for columns 0–10. They must stay in step with the header indices and
        // the Setzen column numbers used for each row.
        static void Spalten(Grid g) {
            foreach (double breite in new double[] { 70, 170, 150, 80, 34, 40, 50, 90, 128, 44, 70 }) {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(breite) });
            }
        }

        // Copies trimmed name, team and class, the selected status code and the inverted "counts"
        // flag from the editors back into each row. Hidden columns such as laps and best lap are
        // never edited here.
        void Einlesen() {
            foreach ((Ergebniszeile z, TextBox name, TextBox team, TextBox klasse,
                    ComboBox status, CheckBox zaehlt, _) in zeilen) {
                z.Name = name.Text.Trim();
                z.Team = team.Text.Trim();
                z.Klasse = klasse.Text.Trim();
                z.Status = Planformular.Wert(status)!;
                z.Ausgeschlossen = !(zaehlt.IsChecked ?? false);
            }
        }

        // With no template the points column is blanked. Otherwise the result is scored once for
        // each distinct class, compared without case, and the pieces are merged.
        void Punkte() {
            if (vorlage is null) {
                foreach ((_, _, _, _, _, _, TextBlock p) in zeilen) {
                    p.Text = string.Empty;
                }
                return;
            }
            Einlesen();
            // Each row is scored within its own class, as the class tables will count it.
            List<Fahrerlauf> wertung = ergebnis.Zeilen.Select(z => z.Klasse.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(k => Meisterschaft.Lauf(ergebnis, vorlage, lauf.Punktetabelle, k)).ToList();
            foreach ((Ergebniszeile z, _, _, _, _, _, TextBlock p) in zeilen) {
                // Rows are matched to scored entries by name, without case; when names repeat, the
                // first scored entry with that name is used for each of them. A row with no scored
                // entry shows a dash.
                Fahrerlauf? w = wertung.FirstOrDefault(x
                    => string.Equals(x.Name, z.Name, StringComparison.OrdinalIgnoreCase));
                // Points are shown with at most one decimal, followed by " P" for pole and the
                // translated "SR" tag for the fastest lap, for example "25 P".
                p.Text = w is null ? "—"
                    : w.Punkte.ToString("0.#", Schweiz) + (w.Pole ? " P" : string.Empty)
                      + (w.SchnellsteRunde ? " " + Sprache.T("SR") : string.Empty);
            }
        }

        // Reads edits first, then sorts exactly as Liste did so that von and nach refer to the
        // displayed positions. It swaps the two rows, renumbers and redraws.
        void Umordnen(int von, int nach) {
            Einlesen();
            List<Ergebniszeile> sortiert = [.. ergebnis.Zeilen.OrderBy(z => z.Platz <= 0 ? int.MaxValue : z.Platz)];
            if (nach < 0 || nach >= sortiert.Count) {
                return;
            }
            (sortiert[von], sortiert[nach]) = (sortiert[nach], sortiert[von]);
            Nummerieren(sortiert);
            Liste();
        }

        // Overall places become 1…n in list order. GroupBy keeps first-seen order within each
        // class, so class places follow overall order. For example, A (GT3), B (LMP2), C (GT3) get
        // places 1, 2, 3 and class places 1, 1, 2.
        void Nummerieren(List<Ergebniszeile> sortiert) {
            for (int i = 0; i < sortiert.Count; i++) {
                sortiert[i].Platz = i + 1;
            }
            foreach (IGrouping<string, Ergebniszeile> gruppe in sortiert.GroupBy(z => z.Klasse.Trim(),
                         StringComparer.OrdinalIgnoreCase)) {
                int platz = 1;
                foreach (Ergebniszeile z in gruppe) {
                    z.KlassePlatz = platz++;
                }
            }
            // Storing the sorted list makes the row order match the new places for the next sort
            // and for the caller.
            ergebnis.Zeilen = sortiert;
        }

        // Builds the buttons, status line and scrolling list once; later changes only rebuild the
        // list contents through Liste.
        void Neu() {
            WrapPanel knoepfe = new() { Margin = new Thickness(0, 0, 0, 6) };
            // The LMU button appears only when the caller supplies a reader. A null result leaves
            // the current rows untouched and explains why in the hint.
            if (lmuLesen is not null) {
                Button lmu = new() { Content = "Aus LMU lesen", Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Sucht die Ergebnisdatei dieses Abends in «Le Mans Ultimate\\UserData\\Log\\Results»" };
                lmu.Click += (_, _) => {
                    Rennergebnis? v = lmuLesen!();
                    if (v is null) {
                        f.Hinweis.Text = "Keine passende LMU-Ergebnisdatei gefunden (Zeit des Laufs \u00b1 einige Stunden, Strecke). «Datei …» nimmt eine bestimmte.";
                    } else {
                        // Replaces the whole result, including source, file and winner laps, so
                        // any hand edits made before are discarded.
                        ergebnis = v;
                        f.Hinweis.Text = string.Empty;
                        Liste();
                    }
                };
                knoepfe.Children.Add(lmu);
            }
            Button datei = new() { Content = "Datei …", Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Eine LMU-/rFactor-Ergebnisdatei (.xml) wählen" };
            datei.Click += (_, _) => {
                // Opens in the first known LMU results folder when it exists, and otherwise leaves
                // the start folder to the dialog.
                string ordner = Sendezentrale.Planung.LmuErgebnisse.Ordner().FirstOrDefault() ?? string.Empty;
                OpenFileDialog d = new() {
                    Title = Sprache.T("Ergebnisdatei wählen"),
                    Filter = Sprache.T("Ergebnisdatei (*.xml)") + "|*.xml",
                    InitialDirectory = ordner is not null && Directory.Exists(ordner) ? ordner : string.Empty,
                };
                if (d.ShowDialog(f.Fenster) != true) {
                    return;
                }
                // If reading throws, the message is shown and the previous result stays in place,
                // because the assignment is never reached.
                try {
                    ergebnis = Sendezentrale.Planung.LmuErgebnisse.Lesen(d.FileName);
                    f.Hinweis.Text = string.Empty;
                    Liste();
                } catch (Exception ex) {
                    f.Hinweis.Text = Sprache.T("Die Datei liess sich nicht lesen — {0}", ex.Message);
                }
            };
            knoepfe.Children.Add(datei);
            Button fahrer = new() { Content = "+ Fahrer", Margin = new Thickness(0, 0, 8, 0) };
            fahrer.Click += (_, _) => {
                // Reads edits before adding, because Liste rebuilds every editor from the rows.
                Einlesen();
                // The new row is placed after the existing ones and gets the series' first class.
                // For example, "Hypercar, LMP2" gives "Hypercar", and an empty class list gives an
                // empty class.
                ergebnis.Zeilen.Add(new Ergebniszeile {
                    Platz = ergebnis.Zeilen.Count + 1, KlassePlatz = 0,
                    Klasse = serie.Klassen.Split(',')[0].Trim() });
                // The source becomes "hand" only when this row is the first one, so adding a
                // driver to an imported result keeps its original source.
                ergebnis.Quelle = ergebnis.Zeilen.Count == 1 ? "hand" : ergebnis.Quelle;
                Liste();
            };
            knoepfe.Children.Add(fahrer);
            f.Breit(knoepfe);
            f.Breit(stand);
            f.Breit(new ScrollViewer { Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 520 });
        }

        // Neu must place the controls on the form before Liste fills them.
        Neu();
        Liste();
        // The check returns a message text when it fails and null once all checks pass; an
        // unconfirmed form makes the method return null.
        if (!f.Zeigen(() => {
            Einlesen();
            if (ergebnis.Zeilen.Count == 0) {
                return "Noch kein Ergebnis — «Aus LMU lesen», «Datei …» oder «+ Fahrer».";
            }
            // Nameless rows are allowed only when they are excluded from scoring.
            if (ergebnis.Zeilen.Any(z => z.Name.Trim().Length == 0 && !z.Ausgeschlossen)) {
                return "Ein Fahrer ohne Namen zählt — Namen eintragen oder «zählt» abhaken.";
            }
            // Ohne bekannte Siegerrunden gilt die grösste gewertete Rundenzahl.
            if (ergebnis.SiegerRunden <= 0) {
                // For example, counted rows with 42, 41 and 30 laps give 42. DefaultIfEmpty keeps
                // Max from throwing when every row is excluded, and then the value is 0.
                ergebnis.SiegerRunden = ergebnis.Zeilen.Where(z => !z.Ausgeschlossen)
                    .Select(z => z.Runden).DefaultIfEmpty(0).Max();
            }
            ergebnis.Bestaetigt = true;
            return null;
        }, "Bestätigen", null)) {
            return null;
        }
        return ergebnis;
    }

    /// <summary>
    /// Every cell gets a small right gap except StackPanels, which applies to the place-and-arrows
    /// cell.
    /// </summary>
    private static void Setzen(Grid g, UIElement el, int spalte) {
        if (el is FrameworkElement fe && el is not StackPanel) {
            fe.Margin = new Thickness(0, 0, 4, 0);
        }
        Grid.SetColumn(el, spalte);
        g.Children.Add(el);
    }

    /// <summary>Wertungstabellen einer Serie: Fahrer und, falls gewertet, Teams,
    /// Lauf für Lauf.</summary>
    public static void Tabellen(Window besitzer, Serie serie, Meisterschaftsstand stand) {
        Brush leise = (Brush)besitzer.FindResource("MutedBrush");
        Brush text = (Brush)besitzer.FindResource("TextBrush");
        Brush akzent = (Brush)besitzer.FindResource("AccentBrush");
        StackPanel stapel = new() { };
        // One entry per table of the standing, in the same order, so the selected index picks the
        // table. Only the name "Gesamt" is translated.
        ComboBox wahl = new() { ItemsSource = stand.Tabellen.Select(t
            => t.Name == "Gesamt" ? Sprache.T(t.Name) : t.Name).ToList(),
            SelectedIndex = 0, Width = 200, Margin = new Thickness(0, 0, 8, 0) };
        // Rebuilds the view for the chosen table. ElementAtOrDefault yields null when there are no
        // tables or nothing is selected, and the view then stays empty.
        void Neu() {
            stapel.Children.Clear();
            Wertungstabelle? t = stand.Tabellen.ElementAtOrDefault(wahl.SelectedIndex);
            if (t is null) {
                return;
            }
            stapel.Children.Add(Raster(t.Fahrer, false));
            // The team ranking appears only when the series scores teams at all and the table
            // actually has team rows.
            if (serie.Teamwertung != "keine" && t.Teams.Count > 0) {
                stapel.Children.Add(new TextBlock { Text = "TEAM-RANGLISTE",
                    Style = (Style)besitzer.FindResource("TileLabel"),
                    Margin = new Thickness(0, 18, 0, 4) });
                stapel.Children.Add(Raster(t.Teams, true));
            }
        }
        // Column layout: rank, name, second name column, total, one column per run, then wins and
        // podiums. In a team table the two name columns swap, so the team name comes first and its
        // drivers follow.
        Grid Raster(List<Wertungszeile> zeilen, bool team) {
            Grid raster = new();
            List<string> kopf = new() { "#", team ? "Team" : "Fahrer", team ? "Fahrer" : "Team", "Punkte" };
            // Each run header is the first letter of the translated run name followed by the run
            // number.
            kopf.AddRange(stand.Laeufe.Select(l => $"{Sprache.T(Serienart.Laufname(serie.Art))[0]}{l.Nr}"));
            kopf.AddRange(["Siege", "Podien"]);
            // Both name columns are 170 wide, the total 70, and every other column 52.
            for (int c = 0; c < kopf.Count; c++) {
                raster.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = c is 1 or 2 ? new GridLength(170) : new GridLength(c == 3 ? 70 : 52) });
            }
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            void Zelle(int reihe, int spalte, string wert, Brush farbe,
                bool fett = false, string? tip = null) {
                TextBlock b = new() { Text = wert, Foreground = farbe,
                    FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal,
                    Margin = new Thickness(0, 3, 8, 3), ToolTip = tip,
                    TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetRow(b, reihe);
                Grid.SetColumn(b, spalte);
                raster.Children.Add(b);
            }
            for (int c = 0; c < kopf.Count; c++) {
                // Only run columns get a header tooltip, built from the run's start date, its
                // track and, if set, its points table.
                Laufkopf? l = c >= 4 && c < 4 + stand.Laeufe.Count ? stand.Laeufe[c - 4] : null;
                Zelle(0, c, kopf[c], leise, tip: l is null ? null
                    : $"{l.Beginn:dd.MM.yyyy} · {l.Strecke}"
                      + (l.Punktetabelle.Length > 0 ? " · " + l.Punktetabelle : string.Empty));
            }
            for (int k = 0; k < zeilen.Count; k++) {
                Wertungszeile z = zeilen[k];
                raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Zelle(k + 1, 0, z.Rang.ToString(Schweiz), leise);
                // The top three ranks are shown in bold.
                Zelle(k + 1, 1, z.Name, text, fett: z.Rang <= 3);
                Zelle(k + 1, 2, team ? string.Join(", ", z.Fahrer) : z.Team, leise);
                Zelle(k + 1, 3, z.Punkte.ToString("0.#", Schweiz), akzent, fett: true);
                // Bounded by both counts, so a row with more or fewer run cells than the standing
                // has runs never addresses a missing column.
                for (int p = 0; p < z.Laeufe.Count && p < stand.Laeufe.Count; p++) {
                    Laufzelle zelle = z.Laeufe[p];
                    // Missing points show a dash in muted colour, and dropped results are wrapped
                    // in parentheses, for example "(12)".
                    string wert = zelle.Punkte?.ToString("0.#", Schweiz) ?? "—";
                    if (zelle.Gestrichen) {
                        wert = "(" + wert + ")";
                    }
                    Zelle(k + 1, 4 + p, wert,
                        zelle.Punkte is null ? leise : text, false,
                        zelle.Platz is null ? zelle.Status
                            : Sprache.T("Platz {0}", (int)zelle.Platz) + (zelle.Pole ? " · Pole" : string.Empty)
                              + (zelle.SchnellsteRunde ? " · " + Sprache.T("schnellste Runde") : string.Empty)
                              + (zelle.Gestrichen ? " · " + Sprache.T("gestrichen") : string.Empty));
                }
                Zelle(k + 1, 4 + stand.Laeufe.Count, z.Siege.ToString(Schweiz), leise);
                Zelle(k + 1, 5 + stand.Laeufe.Count, z.Podien.ToString(Schweiz), leise);
            }
            // An empty table still gets one placeholder row in the name column, so the header is
            // not left standing alone.
            if (zeilen.Count == 0) {
                raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Zelle(1, 1, "Noch kein bestätigtes Ergebnis.", leise);
            }
            return raster;
        }
        wahl.SelectionChanged += (_, _) => Neu();
        Neu();
        StackPanel kopfzeile = new() {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10),
            Children = {
                wahl,
                new TextBlock { Text = stand.Streichresultate > 0
                        ? Sprache.T("{0} · {1}/{2} gewertet · {3} Streichresultat(e)", stand.Vorlage,
                            stand.Laeufe.Count(l => l.Gewertet), stand.Laeufe.Count, stand.Streichresultate)
                        : Sprache.T("{0} · {1}/{2} gewertet", stand.Vorlage,
                            stand.Laeufe.Count(l => l.Gewertet), stand.Laeufe.Count),
                    Foreground = leise, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0) },
            },
        };
        DockPanel.SetDock(kopfzeile, Dock.Top);
        // The window size is capped at 1200×760 and kept 80 pixels inside the work area.
        Window fenster = new() {
            Title = Sprache.T("Wertung · {0}", serie.Name), Owner = besitzer,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = Math.Min(1200, SystemParameters.WorkArea.Width - 80),
            Height = Math.Min(760, SystemParameters.WorkArea.Height - 80),
            Background = (Brush)besitzer.FindResource("BgBrush"), ShowInTaskbar = false,
            Content = new DockPanel {
                Margin = new Thickness(16),
                Children = {
                    kopfzeile,
                    new ScrollViewer { Content = stapel,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                },
            },
        };
        Dialogzeige.Zeigen(fenster);
    }

    /// <summary>
    /// Writes numbers with up to two decimals in invariant form, joined by dashes. For example, 25,
    /// 18, 12.5 becomes "25-18-12.5", which ListeLesen reads back.
    /// </summary>
    private static string Liste(IEnumerable<double> werte)
        => string.Join("-", werte.Select(w => w.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Splits on dash, comma, semicolon and space, dropping empty pieces. Any piece that does not
    /// parse, or that is negative, makes the whole result null. Empty text gives an empty list
    /// rather than null, so callers that need at least one value must check the count.
    /// </summary>
    private static List<double>? ListeLesen(string? text) {
        string[] teile = (text ?? string.Empty).Split(['-', ',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<double> ergebnis = [];
        foreach (string t in teile) {
            if (!double.TryParse(t.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double w) || w < 0) {
                return null;
            }
            ergebnis.Add(w);
        }
        return ergebnis;
    }

    /// <summary>Punktevorlagen verwalten — mitgelieferte sehen, aber nicht
    /// ändern; «Als eigene kopieren» brennt ihre Zahlen in die Planung.</summary>
    public static bool Vorlagen(Window besitzer, Planungsdaten planung) {
        Brush leise = (Brush)besitzer.FindResource("MutedBrush");
        // Set by every action that changes the planning's templates, and returned so the caller
        // knows whether to save.
        bool geaendert = false;
        Window fenster = new() {
            Title = "Punkte-Vorlagen", Owner = besitzer,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = 980,
            Height = Math.Min(680, SystemParameters.WorkArea.Height - 80),
            Background = (Brush)besitzer.FindResource("BgBrush"), ShowInTaskbar = false,
        };
        ListBox liste = new() { Width = 270, Margin = new Thickness(0, 0, 12, 0),
            ItemTemplate = Feldvorlagen.Text("Name") };
        StackPanel editor = new();
        TextBlock hinweis = new() { Foreground = (Brush)besitzer.FindResource("WarnBrush"),
            TextWrapping = TextWrapping.Wrap };
        // Reloads all templates and selects the one with the given key. When there is no key or no
        // match it selects the first, which rebuilds the editor through the selection handler.
        void Liste(string? waehlen = null) {
            List<Punktevorlage> alle = Punktevorlagen.Alle(planung).ToList();
            liste.ItemsSource = alle;
            liste.SelectedItem = alle.FirstOrDefault(v => v.Kennung == waehlen) ?? alle.FirstOrDefault();
        }
        // Rebuilds the editor for the selected template. For built-in templates every field is
        // read-only and only copying is offered.
        void Neu() {
            editor.Children.Clear();
            hinweis.Text = string.Empty;
            if (liste.SelectedItem is not Punktevorlage v) {
                return;
            }
            bool eigen = !v.Mitgeliefert;
            TextBox name = new() { Text = v.Name, IsReadOnly = !eigen,
                Margin = new Thickness(0, 0, 0, 6) };
            editor.Children.Add(new TextBlock { Text = eigen ? Sprache.T("Eigene Vorlage")
                : Sprache.T("Mitgeliefert · {0}", v.Herkunft), Foreground = leise,
                Margin = new Thickness(0, 0, 0, 6) });
            editor.Children.Add(name);
            // Eine Tabelle je Zeile: links der Name, rechts die Punkte.
            StackPanel tabellen = new();
            List<(TextBox Name, TextBox Punkte)> tabellenFelder = [];
            foreach (Punktetabelle tab in v.Tabellen) {
                TextBox tn = new() { Text = tab.Name, Width = 170, IsReadOnly = !eigen,
                    Margin = new Thickness(0, 0, 8, 0) };
                TextBox tp = new() { Text = Wertungsfenster.Liste(tab.Punkte), Width = 460,
                    IsReadOnly = !eigen, ToolTip = "Punkte je Platz, z. B. 25-18-15-12-10-8-6-4-2-1" };
                StackPanel reihe = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4),
                    Children = { tn, tp } };
                tabellen.Children.Add(reihe);
                tabellenFelder.Add((tn, tp));
            }
            editor.Children.Add(new TextBlock { Text = "TABELLEN", Style = (Style)besitzer.FindResource("TileLabel"),
                Margin = new Thickness(0, 8, 0, 4) });
            editor.Children.Add(tabellen);
            TextBox pole = new() { Text = v.PolePunkte.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture), Width = 60, IsReadOnly = !eigen };
            TextBox quali = new() { Text = Wertungsfenster.Liste(v.QualiPunkte), Width = 120, IsReadOnly = !eigen };
            TextBox sr = new() { Text = v.SchnellsteRundePunkte.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture), Width = 60, IsReadOnly = !eigen };
            TextBox zwischen = new() { Text = Wertungsfenster.Liste(v.ZwischenPunkte), Width = 220, IsReadOnly = !eigen,
                ToolTip = "Zwischenwertung (24 h: nach 6 h und 12 h)" };
            TextBox mindest = new() { Text = v.MindestdistanzProzent.ToString(
                System.Globalization.CultureInfo.InvariantCulture), Width = 50, IsReadOnly = !eigen,
                ToolTip = "Gewertet ab so viel % der Siegerrunden (0 = nur wer im Ziel ist)" };
            TextBox streich = new() { Text = v.Streichresultate.ToString(
                System.Globalization.CultureInfo.InvariantCulture), Width = 50, IsReadOnly = !eigen,
                ToolTip = "So viele schlechteste Ergebnisse werden gestrichen" };
            editor.Children.Add(new TextBlock { Text = "BONUS UND REGELN", Style = (Style)besitzer.FindResource("TileLabel"),
                Margin = new Thickness(0, 10, 0, 4) });
            WrapPanel wert = new();
            foreach ((string n, TextBox w) in new[] { ("Pole", pole), ("Quali", quali),
                    ("Schnellste Runde", sr), ("Zwischenwertung", zwischen),
                    ("Mindestdistanz %", mindest), ("Streichresultate", streich) }) {
                wert.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 14, 6),
                    Children = {
                        new TextBlock { Text = n, Foreground = leise, FontSize = 11 }, w } });
            }
            editor.Children.Add(wert);
            WrapPanel tasten = new() { Margin = new Thickness(0, 10, 0, 0) };
            Button kopie = new() { Content = "Als eigene kopieren", Margin = new Thickness(0, 0, 8, 0) };
            kopie.Click += (_, _) => {
                // Copying works for both kinds of template; the copy joins the own templates and
                // is selected right away.
                Punktevorlage kopia = Punktevorlagen.Kopieren(v);
                planung.EigenePunktevorlagen.Add(kopia);
                geaendert = true;
                Liste(kopia.Kennung);
            };
            tasten.Children.Add(kopie);
            if (eigen) {
                Button neueTabelle = new() { Content = "+ Tabelle", Margin = new Thickness(0, 0, 8, 0) };
                neueTabelle.Click += (_, _) => {
                    // The new table is added to the template directly and counts as a change
                    // before anything is saved; a row for it is then appended to the editor,
                    // leaving the other fields as typed.
                    Punktetabelle zusatz = new() { Name = "Tabelle " + (v.Tabellen.Count + 1),
                        Punkte = [25, 18, 15, 12, 10, 8, 6, 4, 2, 1] };
                    v.Tabellen.Add(zusatz);
                    geaendert = true;
                    TextBox zn = new() { Text = zusatz.Name, Width = 170, IsReadOnly = !eigen,
                        Margin = new Thickness(0, 0, 8, 0) };
                    TextBox zp = new() { Text = Wertungsfenster.Liste(zusatz.Punkte), Width = 460,
                        IsReadOnly = !eigen, ToolTip = "Punkte je Platz, z. B. 25-18-15-12-10-8-6-4-2-1" };
                    tabellen.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 4), Children = { zn, zp } });
                    tabellenFelder.Add((zn, zp));
                };
                Button sichern = new() { Content = "Speichern",
                    Style = (Style)besitzer.FindResource("Hauptknopf"), Margin = new Thickness(0, 0, 8, 0) };
                // Nothing is written to the template until every field has passed its check, so a
                // rejected save leaves its name, tables and rules unchanged.
                sichern.Click += (_, _) => {
                    List<Punktetabelle> tab = [];
                    foreach ((TextBox tn, TextBox tp) in tabellenFelder) {
                        // Table rows whose name and points are both empty are skipped, which is
                        // how a table is removed on save.
                        if (tn.Text.Trim().Length == 0 && tp.Text.Trim().Length == 0) {
                            continue;
                        }
                        List<double>? w = ListeLesen(tp.Text);
                        if (w is null || w.Count == 0) {
                            hinweis.Text = Sprache.T("Tabelle «{0}»: Punkte nicht lesbar.", tn.Text);
                            return;
                        }
                        // Pole and qualifying points are carried over from the existing table with
                        // the same trimmed name, matched exactly. A renamed table gets null for
                        // both.
                        Punktetabelle? alt = v.Tabellen.FirstOrDefault(t => t.Name == tn.Text.Trim());
                        tab.Add(new Punktetabelle { Name = tn.Text.Trim().Length > 0 ? tn.Text.Trim() : "Standard",
                            Punkte = w, PolePunkte = alt?.PolePunkte, QualiPunkte = alt?.QualiPunkte });
                    }
                    if (tab.Count == 0) {
                        hinweis.Text = "Mindestens eine Tabelle.";
                        return;
                    }
                    // All six fields must pass. Commas are turned into dots, so "1,5" reads as
                    // 1.5. Qualifying and intermediate lists may be empty, the minimum distance
                    // must lie between 0 and 100, and drop results must be 0 or more.
                    if (!(double.TryParse(pole.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out double p)
                          && double.TryParse(sr.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out double schnellste)
                          && ListeLesen(quali.Text) is List<double> qua
                          && ListeLesen(zwischen.Text) is List<double> zw
                          && int.TryParse(mindest.Text, out int md) && md is >= 0 and <= 100
                          && int.TryParse(streich.Text, out int str) && str >= 0)) {
                        hinweis.Text = "Bonus/Regeln: nur Zahlen (Mindestdistanz 0–100).";
                        return;
                    }
                    v.Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : "Eigene Vorlage";
                    v.Tabellen = tab;
                    v.PolePunkte = p;
                    v.SchnellsteRundePunkte = schnellste;
                    v.QualiPunkte = qua;
                    v.ZwischenPunkte = zw;
                    v.MindestdistanzProzent = md;
                    v.Streichresultate = str;
                    geaendert = true;
                    // Reloading and reselecting the saved template rebuilds the editor from the
                    // stored values.
                    Liste(v.Kennung);
                };
                Button loeschen = new() { Content = "Löschen", Margin = new Thickness(0, 0, 8, 0) };
                loeschen.Click += (_, _) => {
                    // A template cannot be deleted while any series refers to its key.
                    if (planung.Serien.Any(s => s.Punktevorlage == v.Kennung)) {
                        hinweis.Text = "Eine Serie nutzt diese Vorlage — erst dort eine andere wählen.";
                        return;
                    }
                    planung.EigenePunktevorlagen.Remove(v);
                    geaendert = true;
                    Liste();
                };
                tasten.Children.Add(neueTabelle);
                tasten.Children.Add(sichern);
                tasten.Children.Add(loeschen);
            }
            editor.Children.Add(tasten);
            editor.Children.Add(hinweis);
        }
        liste.SelectionChanged += (_, _) => Neu();
        Button eigene = new() { Content = "+ Eigene Vorlage", Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left };
        eigene.Click += (_, _) => {
            // Each new own template starts with a single "Standard" table scoring 25 down to 1 for
            // the top ten places.
            Punktevorlage neu = new() { Name = "Eigene Vorlage",
                Tabellen = [new Punktetabelle { Name = "Standard",
                    Punkte = [25, 18, 15, 12, 10, 8, 6, 4, 2, 1] }] };
            planung.EigenePunktevorlagen.Add(neu);
            geaendert = true;
            Liste(neu.Kennung);
        };
        DockPanel.SetDock(eigene, Dock.Top);
        // The inner panel, with the add button docked above the template list, forms the left
        // column; the scrolling editor fills the rest.
        fenster.Content = new DockPanel {
            Margin = new Thickness(16),
            Children = {
                new DockPanel { Children = { eigene, liste } },
                new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        // Filling the list selects the first template and so builds the editor before the window
        // is shown.
        Liste();
        Dialogzeige.Zeigen(fenster);
        return geaendert;
    }
}
