/*
 * Shows a modal dialog for restoring a backup and returns the restore result, or null when nothing
 * was restored. The left list holds the backups found in the backup folder. Selecting one reads
 * its contents through Wiederherstellung.Ansehen and fills the header, the summary line and the
 * part checkboxes. The selected backup in gewaehlt and the checkbox map haken are shared by the
 * event handlers, and Pruefe keeps the restore button in step with both. After the user confirms,
 * Wiederherstellung.Zurueckholen runs, its result is kept in ergebnis, and the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Sprachen;
using Media = System.Windows.Media;

namespace Sendezentrale.App;

/// <summary>Einspielen einer Sicherung: die vorhandenen Sicherungen
/// auflisten, Inhalt und Umfang zeigen, dann genau die Teile
/// zurückholen, die gebraucht werden.</summary>
public static class Einspielfenster
{
    /// <summary>
    /// Blocks until the dialog closes. The caller gets a non-null result only when Zurueckholen
    /// returned without throwing.
    /// </summary>
    public static Wiederherstellung.Ergebnis? Zeigen(Window besitzer)
    {
        var muted = (Media.Brush)besitzer.FindResource("MutedBrush");
        var text = (Media.Brush)besitzer.FindResource("TextBrush");
        var stand = Sicherung.Vorhandene().ToList();
        var fenster = new Window
        {
            Title = "Sicherung einspielen",
            Width = 900,
            Height = 560,
            MinWidth = 720,
            MinHeight = 440,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = besitzer,
            Background = (Media.Brush)besitzer.FindResource("BgBrush")
        };
        // The window object already exists, but it is never shown when there are no backups. The
        // user only sees the message box and gets null back.
        if (stand.Count == 0)
        {
            MessageBox.Show(besitzer,
                Sprache.T("Im Sicherungsordner liegt keine Sicherung.\n\n{0}\n\n«Sicherung jetzt anlegen» legt die erste an; danach geschieht das einmal am Tag von selbst.",
                    Sicherung.Ordner),
                Sprache.T("Nichts einzuspielen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        Wiederherstellung.Ergebnis? ergebnis = null;
        Sicherungsinhalt? gewaehlt = null;
        var haken = new Dictionary<Teile, CheckBox>();
        var liste = new ListBox { Width = 300, Margin = new Thickness(0, 0, 16, 0) };
        // Each list entry carries its Sicherungsstand in Tag, which the selection handler reads
        // back. The size is shown in mebibytes, so 5242880 bytes displays as "5.0 MB".
        foreach (var s in stand)
            liste.Items.Add(new ListBoxItem
            {
                Content = $"{Sprache.Zeit(s.Erstellt, "ddd dd.MM.yyyy  HH:mm", "ddd MM/dd/yyyy  h:mm tt")}     {s.Groesse / 1048576.0:0.0} MB",
                Tag = s
            });
        var inhaltKopf = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2), Foreground = text };
        var inhaltZeile = new TextBlock { Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

        // The array decides which parts are offered for restoring. Each part gets one checkbox,
        // keyed by its flag value in haken.
        foreach (var teil in new[] { Teile.Einstellungen, Teile.Termine, Teile.Overlays, Teile.Listen, Teile.Rahmen, Teile.Beispiele })
        {
            var haken2 = new CheckBox
            {
                Content = Sprache.T(Wiederherstellung.Text(teil)),
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = text
            };
            haken[teil] = haken2;
        }
        var hakenPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var h in haken.Values) hakenPanel.Children.Add(h);

        var warnung = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (Media.Brush)besitzer.FindResource("AccentBrush"),
            Visibility = Visibility.Collapsed
        };
        var tipp = new TextBlock
        {
            Text = Sprache.T("Vor dem Einspielen wird der jetzige Stand automatisch gesichert — ein Fehlgriff lässt sich damit zurücknehmen. Danach muss die Sendezentrale neu starten."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = muted,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var einspielen = new Button { Content = "Einspielen", Style = (Style)besitzer.FindResource("Hauptknopf"), Padding = new Thickness(18, 8, 18, 8), IsEnabled = false };
        var abbruch = new Button { Content = "Abbrechen", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(8, 0, 0, 0) };

        // Restoring is allowed only when a backup has been read successfully and at least one
        // checkbox is both ticked and enabled. A disabled box that is still ticked does not count.
        void Pruefe()
        {
            einspielen.IsEnabled = gewaehlt != null &&
                haken.Any(h => h.Value.IsChecked == true && h.Value.IsEnabled);
        }
        foreach (var h in haken.Values) { h.Checked += (_, _) => Pruefe(); h.Unchecked += (_, _) => Pruefe(); }

        liste.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes that leave no item selected or whose item does not carry a
            // Sicherungsstand.
            if (liste.SelectedItem is not ListBoxItem { Tag: Sicherungsstand s }) return;
            // If the backup cannot be read, the selection is cleared and the exception text is
            // shown in its place. Every checkbox is disabled and unticked, so the restore button
            // stays off.
            try { gewaehlt = Wiederherstellung.Ansehen(s.Datei); }
            catch (Exception ex)
            {
                gewaehlt = null;
                inhaltKopf.Text = "Diese Sicherung lässt sich nicht lesen";
                inhaltZeile.Text = ex.Message;
                foreach (var h in haken.Values) { h.IsEnabled = false; h.IsChecked = false; }
                Pruefe();
                return;
            }
            inhaltKopf.Text = Sprache.T("Sicherung vom {0}",
                Sprache.Zeit(gewaehlt.Erstellt, "dddd, dd. MMMM yyyy, HH:mm", "dddd, MMMM d, yyyy, h:mm tt"));
            // A negative appointment count leaves the appointment part out of the summary line.
            // The overlay count and the file count are always shown.
            inhaltZeile.Text = (gewaehlt.Termine >= 0 ? Sprache.T("{0} Termine", gewaehlt.Termine) + " · " : "")
                + Sprache.T("{0} Overlay-Designs · {1} Dateien", gewaehlt.Overlays, gewaehlt.Dateien.Count);
            foreach (var (teil, box) in haken)
            {
                // A part is offered only if its flag is set in the backup's Enthalten value.
                // Missing parts are unticked and labelled as absent. Present parts get their plain
                // label back, which undoes the label from an earlier selection.
                box.IsEnabled = gewaehlt.Enthalten.HasFlag(teil);
                if (!box.IsEnabled)
                {
                    box.IsChecked = false;
                    box.Content = Sprache.T(Wiederherstellung.Text(teil)) + "  " +
                        Sprache.T("(nicht in dieser Sicherung)");
                }
                else
                {
                    box.Content = Sprache.T(Wiederherstellung.Text(teil));
                }
            }
            // FremdesKonto is nullable. Only an explicit true shows the warning, while false or
            // null hides it and clears its text.
            warnung.Visibility = gewaehlt.FremdesKonto == true ? Visibility.Visible : Visibility.Collapsed;
            warnung.Text = gewaehlt.FremdesKonto == true
                ? Sprache.T("⚠ Diese Sicherung stammt von einem anderen Windows-Konto. Die Kennwörter darin sind an das Konto gebunden, unter dem sie gesichert wurden, und lassen sich hier nicht lesen. Twitch, YouTube, OBS und SFTP müssten danach neu angemeldet werden.")
                : string.Empty;
            Pruefe();
        };

        einspielen.Click += (_, _) =>
        {
            if (gewaehlt == null) return;
            // Combines the ticked, enabled parts into one flags value. For example, ticking
            // Termine and Overlays gives Nichts | Termine | Overlays.
            Teile was = haken.Where(h => h.Value.IsChecked == true && h.Value.IsEnabled)
                .Aggregate(Teile.Nichts, (f, h) => f | h.Key);
            if (was == Teile.Nichts) return;
            // Builds the bullet list for the confirmation prompt in the same order as the
            // checkboxes.
            var aufPlatz = string.Join("\n  · ", haken.Where(h => was.HasFlag(h.Key)).Select(h => Sprache.T(Wiederherstellung.Text(h.Key))));
            if (MessageBox.Show(fenster,
                    Sprache.T("Aus der Sicherung vom {0:dd.MM.yyyy HH:mm} zurückholen:\n\n  · {1}\n\nDer jetzige Stand wird vorher gesichert. Danach startet die Sendezentrale neu.",
                        gewaehlt.Erstellt, aufPlatz),
                    Sprache.T("Wirklich einspielen?"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // Setting DialogResult closes the modal window, so ergebnis must be assigned
                // first. If Zurueckholen throws, the dialog stays open with the same selection and
                // ergebnis stays null.
                ergebnis = Wiederherstellung.Zurueckholen(gewaehlt.Datei, was);
                fenster.DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(fenster,
                    Sprache.T("Es wurde nichts eingespielt:\n\n{0}", ex.Message),
                    Sprache.T("Einspielen abgebrochen"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        // Closes the dialog without touching ergebnis, so the caller receives null.
        abbruch.Click += (_, _) => fenster.DialogResult = false;

        var rechts = new StackPanel();
        rechts.Children.Add(inhaltKopf);
        rechts.Children.Add(inhaltZeile);
        rechts.Children.Add(new TextBlock { Text = "ZURÜCKHOLEN", Style = (Style)besitzer.FindResource("TileLabel") });
        rechts.Children.Add(hakenPanel);
        rechts.Children.Add(warnung);
        rechts.Children.Add(tipp);
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        knoepfe.Children.Add(einspielen);
        knoepfe.Children.Add(abbruch);
        rechts.Children.Add(knoepfe);

        var inhalt = new DockPanel { Margin = new Thickness(20) };
        var kopf = new TextBlock { Text = "Sicherung einspielen", Style = (Style)besitzer.FindResource("Ueberschrift"), Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(kopf, Dock.Top);
        inhalt.Children.Add(kopf);
        var vonOrdner = new TextBlock { Text = Sprache.T("Aus {0}", Sicherung.Ordner), Foreground = muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(vonOrdner, Dock.Top);
        inhalt.Children.Add(vonOrdner);
        DockPanel.SetDock(liste, Dock.Left);
        inhalt.Children.Add(liste);
        inhalt.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rechts });

        fenster.Content = inhalt;
        // Selecting the first entry before ShowDialog raises SelectionChanged. The first backup is
        // therefore already read and shown when the window opens. The list is known to be
        // non-empty at this point.
        liste.SelectedIndex = 0;
        fenster.ShowDialog();
        // Returned only after the modal loop ends. It is null for cancel, for closing the window,
        // or for a restore that failed.
        return ergebnis;
    }
}
