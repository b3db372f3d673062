/*
 * Builds a modal help window for one setup topic from Anleitungsbausteine pieces. A DockPanel
 * stacks a title at the top and a footer with a close button and a status line at the bottom, and
 * it lets a scrolling column fill the rest. The column holds an optional meaning card and numbered
 * steps, and some steps carry a screenshot. Melden is passed to the step content and to image
 * clicks, and it reports their messages in the footer status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WMedia = System.Windows.Media;

namespace Sendezentrale.App;

/// <summary>
/// Modaler Hilfedialog zu einem Thema der Einrichtung: was es bedeutet, nummerierte Schritte
/// und, wo vorhanden, Bildschirmfotos.
/// </summary>
public sealed class Hilfedialog : Window
{
    /// <summary>
    /// Status line in the footer; created first in the constructor because the step content and
    /// image callbacks write to it through Melden.
    /// </summary>
    private readonly TextBlock _standzeile;

    public Hilfedialog(Einrichtung.Hilfethema thema)
    {
        _standzeile = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Title = thema.Titel;
        Width = 760; Height = 700; MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Anleitungsbausteine.Pinsel("BgBrush");

        var wurzel = new DockPanel();
        var titel = new TextBlock
        {
            Text = thema.Titel, Style = Anleitungsbausteine.Stil("Titel"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        DockPanel.SetDock(titel, Dock.Top);
        wurzel.Children.Add(titel);

        // Schaltzeile ganz unten — immer am Rand, unabhängig von der Inhaltslänge.
        var fuss = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // IsCancel lets Escape close the dialog, and IsDefault lets Enter trigger the same click.
        var fertig = new Button
        {
            Content = "Schliessen",
            MinWidth = 120,
            IsCancel = true,
            IsDefault = true,
        };
        fertig.Click += (_, _) => Close();
        DockPanel.SetDock(fertig, Dock.Right);
        fuss.Children.Add(fertig);
        _standzeile.Style = Anleitungsbausteine.Stil("Klein");
        // Added after the right-docked button, so it takes the remaining footer width to the left
        // of it.
        fuss.Children.Add(_standzeile);
        // Footer is docked before the scroller is added, so the footer stays at the window edge
        // and only the content scrolls.
        DockPanel.SetDock(fuss, Dock.Bottom);
        wurzel.Children.Add(fuss);

        var inhalt = new StackPanel();
        // The meaning card is omitted entirely when the topic has no paragraphs.
        if (thema.Bedeutung.Count > 0)
        {
            var bedeutungskarte = new StackPanel();
            bedeutungskarte.Children.Add(new TextBlock
            {
                Text = "WAS DAS BEDEUTET", Style = Anleitungsbausteine.Stil("TileLabel"),
            });
            foreach (string p in thema.Bedeutung)
            {
                TextBlock absatz = Anleitungsbausteine.Absatz(p);
                absatz.Margin = new Thickness(0, 4, 0, 6);
                bedeutungskarte.Children.Add(absatz);
            }
            inhalt.Children.Add(new Border
            {
                Background = Anleitungsbausteine.Pinsel("TileBrush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 8),
                Margin = new Thickness(0, 0, 0, 16),
                Child = bedeutungskarte,
            });
        }
        inhalt.Children.Add(new TextBlock
        {
            Text = "SO GEHT'S", Style = Anleitungsbausteine.Stil("TileLabel"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        // Step numbers shown are 1-based: the first step in the list is labelled "1".
        for (int n = 0; n < thema.Schritte.Count; n++)
        {
            StackPanel zeile = Anleitungsbausteine.Schrittinhalt(thema.Schritte[n], Melden);
            // Only these two attachment kinds map to screenshots, with the given maximum widths;
            // every other value adds nothing.
            FrameworkElement? anhang = thema.Schritte[n].Anhang switch
            {
                Einrichtung.Schrittanhang.MyaiProfilmenue
                    => Bild("marke\\myai\\myai_1_profilmenue.png", 280),
                Einrichtung.Schrittanhang.MyaiApiKeys
                    => Bild("marke\\myai\\myai_2_api_keys.png", 560),
                _ => null,
            };
            // A missing image file returns null here, so the step is shown as text only.
            if (anhang != null) zeile.Children.Add(anhang);
            inhalt.Children.Add(Anleitungsbausteine.Schrittzeile((n + 1).ToString(), zeile));
        }
        var blaetter = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = inhalt,
        };
        // Added last, so as the final DockPanel child it fills the space between title and footer.
        wurzel.Children.Add(blaetter);

        Content = new Border { Padding = new Thickness(24), Child = wurzel };
    }

    /// <summary>Schrittbild aus dem Anwendungsordner; fehlt die Datei, entfällt es.</summary>
    private FrameworkElement? Bild(string relativ, double breite)
    {
        // Resolved against the application's base directory, not the current working directory.
        string datei = Path.Combine(AppContext.BaseDirectory, relativ);
        if (!File.Exists(datei)) return null;
        // The full path is kept, so a click opens the same file at full size.
        var bild = new Image
        {
            Source = new WMedia.Imaging.BitmapImage(new Uri(datei)),
            Stretch = WMedia.Stretch.Uniform,
            MaxWidth = breite,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            ToolTip = "Klicken: in voller Grösse",
        };
        // Klick öffnet das Bild in voller Grösse
        bild.MouseLeftButtonUp += (_, _) => Anleitungsbausteine.Oeffnen(datei, Melden);
        var rahmen = new Border
        {
            BorderBrush = Anleitungsbausteine.Pinsel("LineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 4),
            Child = bild,
        };
        return rahmen;
    }

    /// <summary>
    /// Warnings switch the text to the warning brush; other messages use the muted brush.
    /// </summary>
    private void Melden(string text, bool warnung)
    {
        _standzeile.Text = text;
        _standzeile.Foreground = Anleitungsbausteine.Pinsel(warnung ? "WarnBrush" : "MutedBrush");
    }
}
