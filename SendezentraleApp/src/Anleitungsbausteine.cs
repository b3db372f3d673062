using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Die festen Bausteine einer Anleitung: eine nummerierte <b>Schrittzeile</b> und ein <b>Schritt</b>
/// mit seinen Textteilen, Adressen und Kopierfeldern.
/// </summary>
public static class Anleitungsbausteine
{
    /// <summary>Eine nummerierte Zeile: runder Zaehler links, der Inhalt rechts.</summary>
    public static Grid Schrittzeile(string nummer, UIElement inhalt)
    {
        Grid zeile = new() { Margin = new Thickness(0, 0, 0, 12) };
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Border zaehler = new()
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Pinsel("RaisedBrush"),
            BorderBrush = Pinsel("AccentBrush"), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = nummer, FontSize = 12,
                Foreground = Pinsel("AccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        zeile.Children.Add(zaehler);

        Grid.SetColumn(inhalt, 1);
        zeile.Children.Add(inhalt);
        return zeile;
    }

    /// <summary>
    /// Der <b>Rumpf</b> eines Schrittes: die Teile in ihrer Folge, und unmittelbar aufeinander folgende
    /// Kopierfelder in einer gemeinsamen Zeile.
    /// </summary>
    /// <param name="schritt">Der Schritt mit seinen Teilen.</param>
    /// <param name="melden">Meldet Erfolg und Fehlschlaege der Kopieren-Knoepfe und Adressen.</param>
    public static StackPanel Schrittinhalt(Anleitungsschritt schritt, Action<string, bool> melden)
    {
        StackPanel rumpf = new();

        // Aufeinander folgende Kopierfelder sammeln sich in einer gemeinsamen Zeile; was dazwischen
        // steht, schliesst sie ab. Ist ein Absatz schon offen, rueckt der Teil mit einem Leerzeichen ab.
        TextBlock absatz = null;
        WrapPanel kopierkaestchen = null;

        foreach (Anleitungsteil teil in schritt.Teile)
        {
            if (teil.Art == Teilart.Kopieren)
            {
                // The panel is created lazily on the first field of a run, so a step with no copy
                // fields adds no empty WrapPanel to the body.
                if (kopierkaestchen is null)
                {
                    kopierkaestchen = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
                    rumpf.Children.Add(kopierkaestchen);
                }
                kopierkaestchen.Children.Add(Kopierkaestchen(teil.Text, teil.Wert, melden));
                // Clearing the paragraph here means text after a field never joins the paragraph
                // that stood before the field.
                absatz = null;           // der Text nach einem Feld faengt einen frischen Absatz an
                continue;
            }

            // Ein Textteil schliesst die Zeile der Kopierfelder ab.
            kopierkaestchen = null;
            // Only a second text part in the same paragraph gets a separating space, so a
            // paragraph never starts with a blank.
            if (absatz is null) { absatz = Absatz(); rumpf.Children.Add(absatz); }
            else                absatz.Inlines.Add(new Run(" "));

            switch (teil.Art)
            {
                case Teilart.Link:
                    {
                        // `Text` traegt den Anzeigetext, `Wert` die Adresse.
                        Hyperlink link = new(new Run(Sprache.T(teil.Text) + " ↗"))
                        { NavigateUri = new Uri(teil.Wert), Foreground = Pinsel("AccentBrush"), ToolTip = teil.Wert };
                        // Without this handler a Hyperlink in a TextBlock outside a navigation
                        // host would not open anything; opening goes through Oeffnen so failures
                        // become messages.
                        link.RequestNavigate += (_, e) => Oeffnen(e.Uri.OriginalString, melden);
                        absatz.Inlines.Add(link);
                        break;
                    }
                // Every part kind other than Kopieren and Link lands here, and its text is shown
                // as is, without translation.
                default:   // Normaltext
                    absatz.Inlines.Add(new Run(teil.Text));
                    break;
            }
        }

        return rumpf;
    }

    /// <summary>Ein Textabsatz im Anleitungsstil.</summary>
    public static TextBlock Absatz(string text = null) => new()
    {
        Text = text ?? string.Empty, TextWrapping = TextWrapping.Wrap,
        Foreground = Pinsel("TextBrush"), LineHeight = 20, Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// Ein Kopierfeld der Anleitung: Beschriftung, der Wert in Mono — zum Markieren — und ein
    /// Knopf, der ihn in die Zwischenablage legt, mit Rueckmeldung.
    /// </summary>
    public static Border Kopierkaestchen(string beschriftung, string wert, Action<string, bool> melden)
    {
        StackPanel zeile = new() { Orientation = Orientation.Horizontal };
        zeile.Children.Add(new TextBlock
        {
            Text = beschriftung, Foreground = Pinsel("MutedBrush"), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        // A read-only TextBox instead of a TextBlock lets the user select and copy the value by
        // hand as well.
        zeile.Children.Add(new TextBox
        {
            Text = wert, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, FontFamily = new FontFamily("Consolas"),
            FontSize = 13, Foreground = Pinsel("TextBrush"), VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0), TextWrapping = TextWrapping.Wrap, MaxWidth = 620
        });
        Button kopieren = new()
        {
            Content = "Kopieren", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0), FontSize = 11
        };
        kopieren.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText can throw when another program holds the clipboard open, so
                // the failure is reported through melden with the error flag.
                Clipboard.SetText(wert);
                melden(Sprache.T("«{0}» kopiert: {1}", Sprache.T(beschriftung), wert), false);
            }
            catch (Exception ex) { melden(Sprache.T("Zwischenablage: {0}", ex.Message), true); }
        };
        zeile.Children.Add(kopieren);

        return new Border
        {
            Background = Pinsel("RaisedBrush"), BorderBrush = Pinsel("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 4, 4), Margin = new Thickness(0, 0, 8, 6),
            Child = zeile
        };
    }

    /// <summary>Oeffnet eine Adresse im Browser — Fehler landen als Meldung, nicht als Absturz.</summary>
    public static void Oeffnen(string adresse, Action<string, bool> melden)
    {
        try
        {
            // UseShellExecute must be true so the address goes to the default handler; without it
            // Process.Start would treat the address as an executable.
            Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
            melden(Sprache.T("Geöffnet: {0}", adresse), false);
        }
        catch (Exception ex)
        {
            melden(Sprache.T("Liess sich nicht öffnen: {0} — Adresse: {1}", ex.Message, adresse), true);
        }
    }

    /// <summary>Ein Pinsel aus den Ressourcen des eigenen Programms, nicht des Hosts.</summary>
    public static Brush Pinsel(string name) => (Brush)Application.Current.FindResource(name);

    /// <summary>Ein Stil aus den Ressourcen des eigenen Programms, nicht des Hosts.</summary>
    public static Style Stil(string name) => (Style)Application.Current.FindResource(name);
}
