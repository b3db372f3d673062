/*
 * Builds a WPF dialog for one round marker, with the marker's image on the left and one row per
 * suggested word on the right. Each row has a check box and a combo box for the word's assignment.
 * BildLaden turns an image file into a frozen bitmap, or returns null when it cannot. Bauen
 * assembles the window and returns it together with a closure that reads the controls later. The
 * caller shows the window and then calls Ergebnis to collect the checked words with their chosen
 * assignment and the image flag.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sendezentrale.Highlights;

namespace Sendezentrale.App;

/// <summary>
/// Nachfrage zu gelesenen Runden-Ausdrücken: das Fenster öffnet sich über einer Rundenmarke,
/// zeigt das Bild dazu und die gelesenen Wörter mit vorgeschlagener Zuordnung
/// (Rundenbeginn, Sieg, Niederlage, Rundenende), jede einzeln umstellbar und abwählbar.
/// </summary>
public static class Rundenbeispielfenster
{
    /// <summary>
    /// This order sets the order of the combo box entries, and the index lookup in Bauen depends on
    /// it. Each entry's Tag carries the enum value that the result closure reads back.
    /// </summary>
    private static readonly (Rundenzeichen Wert, string Text)[] Zuordnungen =
    [
        (Rundenzeichen.Rundenbeginn, "Rundenbeginn"),
        (Rundenzeichen.Sieg, "Sieg"),
        (Rundenzeichen.Niederlage, "Niederlage"),
        (Rundenzeichen.Rundenende, "Rundenende"),
    ];

    /// <summary>Was das Fenster geliefert hat; BildMerken heißt: das Bild der Marke als Beispiel der Runde ablegen.</summary>
    public sealed record Wahl(IReadOnlyList<Rundenvorschlag> Angehakt, bool BildMerken);

    /// <summary>Der gebaute Dialog mit der Bergung des Ergebnisses.</summary>
    public sealed record Aufbau(Window Fenster, Func<Wahl> Ergebnis);

    /// <summary>Das Rundenbild als Bild zur Anzeige; was nicht lesbar ist: keins.</summary>
    public static ImageSource? BildLaden(string datei)
    {
        // Any exception while loading or decoding becomes null, so the dialog shows an empty black
        // frame instead of failing.
        try
        {
            if (!File.Exists(datei))
            {
                return null;
            }

            var bild = new BitmapImage();
            bild.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // IgnoreImageCache makes a file rewritten under the same path load fresh, and Freeze
            // makes the bitmap immutable and usable from other threads.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // A relative path makes the Uri constructor throw, and the catch then returns null.
            bild.UriSource = new Uri(datei);
            bild.EndInit();
            bild.Freeze();
            return bild;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Baut das Fenster zu einer Rundenmarke: Bild, die Wörter mit vorgeschlagener Zuordnung
    /// und Anhaken (alles einzeln umstellbar und abwählbar). Ergebnis: die angehakten Wörter
    /// mit der von Hand gewählten Zuordnung, plus ob das Bild als Beispiel gemerkt werden soll.
    /// </summary>
    public static Aufbau Bauen(Window besitzer, string spiel, Kampfmoment marke,
        ImageSource? bild, IReadOnlyList<Rundenvorschlag> vorschlaege)
    {
        // FindResource throws if a key is missing, so the owner window must provide MutedBrush,
        // TextBrush, BgBrush and Hauptknopf.
        var gemutet = (Brush)besitzer.FindResource("MutedBrush");
        var text = (Brush)besitzer.FindResource("TextBrush");
        // Every marker kind other than Rundenbeginn is titled as Rundenende.
        var art = marke.Art == Momentart.Rundenbeginn ? Sprachen.Sprache.T("Rundenbeginn") : Sprachen.Sprache.T("Rundenende");
        // 576 by 324 is a 16:9 frame, and Stretch.Uniform keeps the image's aspect ratio inside
        // it. The tooltip formats 2.0 with {1:0}, so it shows "2".
        var bildRahmen = new Border
        {
            Background = System.Windows.Media.Brushes.Black,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Width = 576,
            Height = 324,
            Child = new System.Windows.Controls.Image { Source = bild, Stretch = System.Windows.Media.Stretch.Uniform },
            ToolTip = Sprachen.Sprache.T("Das Bild bei {0} — gelesen wurde auch {1:0} Sekunden davor und danach", marke.Zeit, 2.0),
        };

        // Keeps each row's controls paired with its original suggestion, so the result closure can
        // read them after the window has closed.
        var zeilen = new List<(CheckBox Haken, ComboBox Zuordnung, Rundenvorschlag Wort)>();
        var liste = new StackPanel();
        foreach (var v in vorschlaege)
        {
            var wahl = new ComboBox
            {
                Width = 130, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Wozu der Ausdruck gehört",
            };
            foreach (var (wert2, text2) in Zuordnungen)
            {
                wahl.Items.Add(new ComboBoxItem { Content = Sprachen.Sprache.T(text2), Tag = wert2 });
            }
            // If the suggested assignment is not in the table, FindIndex returns -1 and nothing is
            // selected. The result then falls back to the word's original assignment.
            wahl.SelectedIndex = Array.FindIndex(Zuordnungen, z => z.Wert == v.Zuordnung);

            var haken = new CheckBox
            {
                Content = new TextBlock { Text = v.Text, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = v.Bekannt ? gemutet : text },
                IsChecked = v.Angehakt, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = v.Bekannt ? Sprachen.Sprache.T("«{0}» ist schon bekannt", v.Text) : v.Text,
            };
            var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The combo box is docked right and added first, so the check box, as the last child,
            // fills the remaining width and its text trims with an ellipsis.
            DockPanel.SetDock(wahl, Dock.Right);
            zeile.Children.Add(wahl);
            zeile.Children.Add(haken);
            liste.Children.Add(zeile);
            zeilen.Add((haken, wahl, v));
        }

        // With no suggestions, only this hint is shown, and the result's list comes back empty.
        if (vorschlaege.Count == 0)
        {
            liste.Children.Add(new TextBlock { Text = "Keine Wörter gelesen", Foreground = gemutet, Margin = new Thickness(0, 4, 0, 0) });
        }

        // The height matches the image frame. Horizontal scrolling is off so that long words are
        // trimmed instead of widening the list.
        var rechts = new ScrollViewer
        {
            Content = liste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Height = 324, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(0, 0, 6, 0),
        };

        var oben = new DockPanel { Margin = new Thickness(18, 16, 18, 10) };
        DockPanel.SetDock(bildRahmen, Dock.Left);
        oben.Children.Add(bildRahmen);
        oben.Children.Add(rechts);

        var bildMerken = new CheckBox
        {
            Content = "Bild als Beispiel merken", IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Sprachen.Sprache.T("Legt das Bild bei den gelernten Beispielen von «{0}» ab (kd-beispiele) — gesammelt für eine spätere Erkennung am Bild", spiel),
        };

        // The width is fixed, while the height follows the content.
        var fenster = new Window
        {
            Title = Sprachen.Sprache.T("K/D — {0} bei {1} · {2}", art, marke.Zeit, spiel),
            Owner = besitzer,
            Width = 1040,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)besitzer.FindResource("BgBrush"),
            Foreground = text,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };

        var uebernehmen = new Button { Content = "Übernehmen", Padding = new Thickness(14, 4, 14, 4), IsDefault = true, Style = (Style)besitzer.FindResource("Hauptknopf"), ToolTip = Sprachen.Sprache.T("Die angehakten Ausdrücke kommen zu den Rundenwörtern von «{0}» (wie unter «Runden …») — was schon dort steht, nicht doppelt", spiel) };
        // IsCancel closes the window on this button or on Esc with DialogResult false. The result
        // closure does not check DialogResult, so telling Übernehmen from Nur Marke is left to the
        // caller.
        var nichts = new Button { Content = "Nur Marke", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), IsCancel = true, ToolTip = "Die Marke bleibt, gelernt wird nichts" };
        // Setting DialogResult closes the window, but this only works when it was opened with
        // ShowDialog.
        uebernehmen.Click += (_, _) => { fenster.DialogResult = true; };

        var rechtsUnten = new DockPanel { Margin = new Thickness(18, 4, 18, 16) };
        var knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        knoepfe.Children.Add(uebernehmen);
        knoepfe.Children.Add(nichts);
        DockPanel.SetDock(knoepfe, Dock.Right);
        rechtsUnten.Children.Add(knoepfe);
        rechtsUnten.Children.Add(bildMerken);

        var inhalt = new StackPanel();
        inhalt.Children.Add(oben);
        inhalt.Children.Add(rechtsUnten);
        fenster.Content = inhalt;

        // IsChecked is bool?, and comparing it with true treats an indeterminate state as
        // unchecked. Example: "GG" proposed as Sieg, left checked and switched to Rundenende,
        // comes back as a copy made with "with", carrying Zuordnung Rundenende and Angehakt true.
        // Unchecked rows are left out.
        return new Aufbau(fenster, () => new Wahl(
            zeilen.Where(z => z.Haken.IsChecked == true).Select(z => z.Wort with
            {
                Zuordnung = z.Zuordnung.SelectedItem is ComboBoxItem { Tag: Rundenzeichen wert } ? wert : z.Wort.Zuordnung,
                Angehakt = true,
            }).ToList(),
            bildMerken.IsChecked == true));
    }
}
