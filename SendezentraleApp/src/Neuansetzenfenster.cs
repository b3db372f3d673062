/*
 * Two modal WPF dialogs are built entirely in code, and each returns null when nothing is taken
 * over. Namensfenster asks for one line of text and returns it trimmed. Neuansetzenfenster lays
 * out a two-column grid row by row through its local Zeile helper. Rows for the open recording,
 * the YouTube uploads and the automatic start appear only when the caller supplies them.
 * Confirming checks the typed start, stores a Wahl in a captured local and closes the window, and
 * that Wahl is returned only if Dialogzeige.Zeigen reports true. Colours come from application
 * resources via Farben.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Regie;
using Sendezentrale.Streams;
using static System.Windows.GridLength;

namespace Sendezentrale.App
{
    /// <summary>Frägt nach einem Namen. <c>null</c> heisst: nicht übernommen.</summary>
    public static class Namensfenster
    {
        /// <summary>
        /// The result is the trimmed input only when the dialog was confirmed and something is left
        /// after trimming, so "  Abend " becomes "Abend", while "   " gives null even after
        /// Übernehmen.
        /// </summary>
        public static string? Fragen(Window besitzer, string titel, string satz, string vorgabe)
        {
            var feld = new TextBox { Text = vorgabe, MinWidth = 320, Margin = new(0, 8, 0, 12) };
            var ok = new Button { Content = "Übernehmen", IsDefault = true, Padding = new(14, 4, 14, 4), Margin = new(0, 0, 6, 0) };
            var weg = new Button { Content = "Abbrechen", IsCancel = true, Padding = new(14, 4, 14, 4) };
            var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            knoepfe.Children.Add(ok);
            knoepfe.Children.Add(weg);
            var inhalt = new StackPanel { Margin = new(16) };
            inhalt.Children.Add(new TextBlock { Text = satz, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 });
            inhalt.Children.Add(feld);
            inhalt.Children.Add(knoepfe);

            var fenster = new Window
            {
                Title = titel,
                Owner = besitzer,
                Content = inhalt,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = besitzer.Background,
                Foreground = besitzer.Foreground,
            };
            // Setting DialogResult closes the modal window and makes ShowDialog return true; the
            // IsCancel button closes it with false without needing a handler.
            ok.Click += (_, _) => { fenster.DialogResult = true; };
            // Focus and selection wait for Loaded so the field can actually take focus; selecting
            // everything lets typing replace the default at once.
            fenster.Loaded += (_, _) =>
            {
                feld.Focus();
                feld.SelectAll();
            };
            return fenster.ShowDialog() == true && feld.Text.Trim() is { Length: > 0 } t ? t : null;
        }
    }

    /// <summary>
    /// Fragt, wann ein Termin <em>erneut</em> beginnen soll, statt ihn zu verschieben.
    /// </summary>
    public static class Neuansetzenfenster
    {
        /// <summary>
        /// One format serves the suggested value, the quick buttons, the parsing and the error
        /// example, always with the invariant culture, so changing it here keeps all four
        /// consistent.
        /// </summary>
        const string Format = "dd.MM.yyyy HH:mm";

        /// <summary>Was im Fenster gewählt wurde.</summary>
        /// <param name="Beginn">Der neue Beginn.</param>
        /// <param name="Offen">Was mit der offenen Aufnahme geschieht, oder <c>null</c>, wenn es keine gab.</param>
        /// <param name="Oben">Was mit der Aufnahme auf YouTube geschieht, oder <c>null</c>, wenn es keine gab.</param>
        /// <param name="Automatik">Soll zum neuen Beginn von selbst gestartet werden?</param>
        public sealed record Wahl(
            DateTime Beginn,
            Aufnahmewahl? Offen,
            Aufnahmewahl? Oben,
            bool Automatik);

        /// <summary>
        /// An empty offen hides the recording row, an empty oben hides the YouTube row, and
        /// automatikMoeglich false hides the checkbox, so Automatik comes back false.
        /// </summary>
        public static Wahl? Zeigen(Window besitzer, Streamtermin t, DateTime vorschlag,
            string offen, IReadOnlyList<string> oben, bool automatikMoeglich)
        {
            var raster = new Grid { Margin = new(16) };
            raster.ColumnDefinitions.Add(new() { Width = Auto });
            raster.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

            // Eine Zeile im Raster, Beschriftung links, Steuerelement rechts.
            void Zeile(string beschriftung, UIElement inhalt, string? tipp = null)
            {
                // Each call appends a new row, so rows appear in call order, and its index is the
                // count minus one after adding.
                raster.RowDefinitions.Add(new() { Height = Auto });
                int z = raster.RowDefinitions.Count - 1;
                var label = new TextBlock
                {
                    Text = beschriftung,
                    Foreground = Farben("MutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(0, 6, 14, 6),
                    ToolTip = tipp,
                };
                // The label stays in the default column 0 and the control goes to column 1.
                Grid.SetRow(label, z); Grid.SetRow(inhalt, z); Grid.SetColumn(inhalt, 1);
                raster.Children.Add(label); raster.Children.Add(inhalt);
            }

            // For example, a start on 27.09. at 20:15 that was started at 20:17 as recording only
            // reads "27.09. 20:15 · gestartet 20:17 (nur Aufnahme)"; an unstarted one ends in "·
            // nicht gestartet".
            string bisher = $"{t.Beginn:dd.MM. HH:mm}" + (t.GestartetAm is { } g
                ? $" · gestartet {g:HH:mm}" + (t.NurAufnahme ? " (nur Aufnahme)" : string.Empty)
                : " · nicht gestartet");
            Zeile("Bisher", new TextBlock { Text = bisher, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

            var feld = new TextBox
            {
                Text = vorschlag.ToString(Format, CultureInfo.InvariantCulture),
                Width = 150,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Tag und Uhrzeit, z. B. 27.09.2026 20:15",
            };
            var knoepfe = new StackPanel { Orientation = Orientation.Horizontal };
            knoepfe.Children.Add(feld);
            // An offset of 0 means the current time; the others are passed on with 5 to
            // Neuansetzung.Aufrunden.
            foreach (var (beschriftung, minuten) in new[] { ("jetzt", 0), ("+5 min", 5), ("+15 min", 15) })
            {
                var k = new Button
                {
                    Content = beschriftung,
                    Padding = new(10, 2, 10, 2),
                    Margin = new(6, 0, 0, 0),
                };
                k.Click += (_, _) =>
                {
                    // «jetzt» auf die volle Minute, sonst aufgerundet.
                    var jetzt = minuten == 0
                        ? DateTime.Now
                        : Neuansetzung.Aufrunden(DateTime.Now.AddMinutes(minuten), 5);
                    // Rebuilding without seconds cuts "jetzt" to the full minute, so 20:12:40
                    // becomes 20:12; that value still passes the two-minute check for a while.
                    if (minuten == 0) jetzt = new(jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, 0);
                    feld.Text = jetzt.ToString(Format, CultureInfo.InvariantCulture);
                };
                knoepfe.Children.Add(k);
            }
            Zeile("Neuer Beginn", knoepfe);

            // A null box means its row was never shown, and the matching Wahl field then stays
            // null.
            ComboBox? offenWahl = null, obenWahl = null;
            if (offen.Length > 0)
            {
                Zeile("Aufnahme " + offen, offenWahl = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left },
                    "Die Aufnahme des ersten Versuchs wartet noch auf den Upload");
                // The order of the items matters: the confirm handler reads index 1 as Hochladen,
                // so reordering would swap the meaning. Index 0 is the default.
                offenWahl.Items.Add("nicht hochladen");
                offenWahl.Items.Add("trotzdem hochladen");
                offenWahl.SelectedIndex = 0;
            }
            if (oben.Count > 0)
            {
                // The tooltip lists every entry of oben on its own line.
                Zeile("Schon auf YouTube", obenWahl = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left },
                    string.Join("\n", oben));
                obenWahl.Items.Add("auf YouTube lassen");
                obenWahl.Items.Add("auf YouTube löschen …");
                obenWahl.SelectedIndex = 0;
            }
            CheckBox? automatik = null;
            if (automatikMoeglich)
            {
                Zeile("Automatik", automatik = new CheckBox { Content = "START zum neuen Beginn von selbst", IsChecked = true,
                    VerticalAlignment = VerticalAlignment.Center });
            }

            // The error line spans both columns and stays collapsed until a check fails.
            var fehler = new TextBlock { Foreground = Farben("AlertBrush"), TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            // These fixed rows are added after all optional rows, so the error line and the
            // buttons always sit at the bottom.
            raster.RowDefinitions.Add(new() { Height = Auto });
            Grid.SetRow(fehler, raster.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(fehler, 2);
            raster.Children.Add(fehler);

            // IsDefault makes Enter run the same checks as a click.
            var acht = new Button { Content = "Neu ansetzen", IsDefault = true, Padding = new(14, 4, 14, 4), Margin = new(0, 0, 6, 0),
                ToolTip = "① Twitch: alten Zeitplan-Eintrag löschen, neuen anlegen\n"
                        + "② YouTube: geplante Sendung löschen, neue anlegen, Thumbnail setzen\n"
                        + "③ Termin: «gestartet» zurücksetzen — Titel, Thumbnail, Design und Stil bleiben\n"
                        + "④ Webseite: Streamliste neu hochladen\n"
                        + "Jeder Schritt steht danach im Regie-Protokoll." };
            var weg = new Button { Content = "Abbrechen", IsCancel = true, Padding = new(14, 4, 14, 4) };
            var zeilenE = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 14, 0, 0) };
            zeilenE.Children.Add(acht);
            zeilenE.Children.Add(weg);
            raster.RowDefinitions.Add(new() { Height = Auto });
            Grid.SetRow(zeilenE, raster.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(zeilenE, 2);
            raster.Children.Add(zeilenE);

            // The foreground comes from the TextBrush resource, whereas Namensfenster copies the
            // owner's foreground.
            var fenster = new Window
            {
                Title = $"Neu ansetzen — «{t.Titel}»",
                Owner = besitzer,
                Content = raster,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 520,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = besitzer.Background,
                Foreground = Farben("TextBrush"),
                ShowInTaskbar = false,
            };

            // Only a successful confirm sets this, so cancelling or closing leaves it null.
            Wahl? ergebnis = null;
            acht.Click += (_, _) =>
            {
                // Die Zeit kann seit dem Fenster ein paar Sekunden weiter geworden sein, aber nicht
                // so viele, dass «in der Vergangenheit» noch das Richtige wäre.
                if (!DateTime.TryParseExact(feld.Text.Trim(), Format, CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out var beginn))
                {
                    fehler.Text = "Beginn als Tag und Uhrzeit, z. B. " + DateTime.Now.ToString(Format, CultureInfo.InvariantCulture);
                    fehler.Visibility = Visibility.Visible;
                    return;
                }
                // There are two minutes of tolerance: at 20:15:30 the cutoff is 20:13:30, so 20:14
                // passes and 20:13 is rejected.
                if (beginn < DateTime.Now.AddMinutes(-2))
                {
                    fehler.Text = "Der neue Beginn liegt in der Vergangenheit.";
                    fehler.Visibility = Visibility.Visible;
                    return;
                }
                // Index 1 picks the action, and any other index, including -1, picks the
                // non-action; Automatik is true only when the checkbox exists and is checked.
                ergebnis = new Wahl(beginn,
                    offenWahl is null ? null : offenWahl.SelectedIndex == 1 ? Aufnahmewahl.Hochladen : Aufnahmewahl.NichtHochladen,
                    obenWahl is null ? null : obenWahl.SelectedIndex == 1 ? Aufnahmewahl.ObenLoeschen : Aufnahmewahl.ObenLassen,
                    automatik?.IsChecked == true);
                // The window closes only after ergebnis is set, so a true dialog result always
                // comes with a Wahl.
                fenster.DialogResult = true;
            };
            // Any edit hides the error again until the next confirm.
            feld.TextChanged += (_, _) => fehler.Visibility = Visibility.Collapsed;

            // The Wahl is returned only when the dialog result is true and ergebnis was set;
            // otherwise the result is null.
            return Dialogzeige.Zeigen(fenster) == true && ergebnis is { } w ? w : null;
        }

        /// <summary>Schlüssel aus dem Design; damit gehen auch neue Farben auf einen Griff.</summary>
        internal static Brush Farben(string schluessel)
            => (Brush)Application.Current.FindResource(schluessel);
    }
}
