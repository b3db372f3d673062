/*
 * Shows, in its own non-modal window, what an import from a shared folder changed, grouped in the
 * order given by Importgruppen.Reihenfolge, each group with its own colour. Only one window per
 * record key exists, so a second call only brings the open window to the front. Entries in groups
 * that need review get a checkbox: each change writes Geprueft back to the entry, hands the whole
 * record to the caller's save action and refreshes the count in the footer. An optional callback
 * adds a button on each entry that names an element, step or style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Betrieb;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Was ein Import aus einem gemeinsam genutzten Ordner verändert hat
/// (<see cref="Importprotokoll"/>) — ein eigenes Fenster, kein Blockieren des Hauptfensters.
/// Punkte, die geprüft werden müssen, lassen sich abhaken.
/// </summary>
public static class Importprotokollfenster
{
    /// <summary>
    /// Open windows keyed by the record's Kennung, ignoring case; the Closed handler removes the
    /// entry again.
    /// </summary>
    private static readonly Dictionary<string, Window> Offen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Wie ein Fenster gezeigt wird; ohne Angabe mit <see cref="Window.Show"/>.</summary>
    public static Action<Window> Anzeigen { get; set; } = static f => f.Show();

    /// <summary>
    /// speichern runs after every checkbox change with the whole record; if zeigen is null, no
    /// entry gets a show button.
    /// </summary>
    public static void Zeigen(
        Window besitzer, Importprotokoll p, Action<Importprotokoll> speichern, Action<Importpunkt>? zeigen)
    {
        // Only a window that is still loaded is reused; otherwise a new one is built and
        // overwrites the dictionary entry.
        if (Offen.TryGetValue(p.Kennung, out var offenes) && offenes.IsLoaded)
        {
            offenes.Activate();
            return;
        }

        TextBlock stand = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
        };
        // Collects every checkbox that Zeile creates, so that "Alle als geprüft" can tick them
        // all.
        List<CheckBox> haken = [];

        StackPanel punkte = new() { Margin = new Thickness(0, 0, 4, 0) };

        foreach (string gruppe in Importgruppen.Reihenfolge)
        {
            // Entries whose group does not appear in Reihenfolge are never shown.
            List<Importpunkt> je = [.. p.Punkte.Where(x => x.Gruppe == gruppe)];

            if (je.Count == 0)
                continue;

            // Unknown group keys fall back to the muted colour.
            Brush farbe = gruppe switch
            {
                "angepasst" => Brush("InfoBrush"),
                "pruefen" => Brush("WarnBrush"),
                "fehlt" => Brush("AlertBrush"),
                _ => Brush("MutedBrush"),
            };

            StackPanel liste = new();

            foreach (Importpunkt punkt in je)
                liste.Children.Add(Zeile(punkt));

            // The taken-over files go into an Expander, which is collapsed by default, so a long
            // file list does not push the entries that need review out of view.
            if (gruppe == "uebernommen")
            {
                /*
                 * Jede Datei aus dem Paket mit dem Ort, an dem sie jetzt liegt — einklappbar.
                 */
                punkte.Children.Add(new Expander
                {
                    Header = new TextBlock
                    {
                        Text = $"{Sprache.T(Importgruppen.Text(gruppe))} · {je.Count}",
                        FontWeight = FontWeights.SemiBold,
                        Foreground = farbe,
                    },
                    Content = liste,
                    Margin = new Thickness(0, 12, 0, 0),
                    Foreground = Brush("TextBrush"),
                    ToolTip = "Jede Datei aus dem Paket mit dem Ort, an dem sie jetzt liegt",
                });
                continue;
            }

            punkte.Children.Add(new TextBlock
            {
                Text = $"{Sprache.T(Importgruppen.Text(gruppe))} · {je.Count}",
                FontWeight = FontWeights.SemiBold,
                Foreground = farbe,
                Margin = new Thickness(0, punkte.Children.Count == 0 ? 0 : 12, 0, 4),
            });
            punkte.Children.Add(liste);
        }

        Button alleGeprueft = new()
        {
            Content = "Alle als geprüft",
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 0, 6, 0),
        };
        // Setting IsChecked raises Checked only on boxes that were still clear, so each of those
        // saves the record once and updates the count.
        alleGeprueft.Click += (_, _) =>
        {
            foreach (CheckBox c in haken)
                c.IsChecked = true;
        };

        // IsCancel lets Escape close the window as well.
        Button schliessen = new() { Content = "Schliessen", Padding = new Thickness(12, 3, 12, 3), IsCancel = true };

        DockPanel fuss = new()
        {
            Margin = new Thickness(0, 12, 0, 0),
        };

        StackPanel knoepfe = new() { Orientation = Orientation.Horizontal };

        // The button only appears when the record has something to review.
        if (p.ZuPruefen > 0)
            knoepfe.Children.Add(alleGeprueft);

        knoepfe.Children.Add(schliessen);
        // The buttons are docked right and added before the status text, so the text, as the last
        // child, fills the rest of the footer.
        DockPanel.SetDock(knoepfe, Dock.Right);
        fuss.Children.Add(knoepfe);
        fuss.Children.Add(stand);

        DockPanel koerper = new() { Margin = new Thickness(16) };
        TextBlock wann = new()
        {
            Text = Sprache.T("aus «{0}» · {1:dd.MM.yyyy HH:mm}", p.Paket, p.Zeit),
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
        };

        DockPanel.SetDock(wann, Dock.Top);
        DockPanel.SetDock(fuss, Dock.Bottom);
        koerper.Children.Add(wann);
        koerper.Children.Add(fuss);
        // Added last, the scroll area takes the space left between the top line and the footer;
        // changing the order of these Add calls would change the layout.
        koerper.Children.Add(new ScrollViewer { Content = punkte, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // TrimEnd drops trailing whitespace, for example when p.Ziel is empty.
        Window fenster = new()
        {
            Title = p.Art == "Design"
                ? Sprache.T("Importprotokoll — Design «{0}»", p.Ziel)
                : Sprache.T("Importprotokoll — Stile {0}", p.Ziel).TrimEnd(),
            Owner = besitzer,
            Content = koerper,
            Width = 720,
            Height = 560,
            MinWidth = 520,
            MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = besitzer.Background,
            Foreground = Brush("TextBrush"),
            ShowInTaskbar = false,
        };

        schliessen.Click += (_, _) => fenster.Close();
        fenster.Closed += (_, _) => Offen.Remove(p.Kennung);
        Offen[p.Kennung] = fenster;

        // Example: ZuPruefen 5 and Offen 2 gives "3 von 5 geprüft"; with ZuPruefen 0 the footer
        // reads "Nichts zu prüfen".
        Stand();
        Anzeigen(fenster);

        void Stand() => stand.Text = p.ZuPruefen == 0
            ? Sprache.T("Nichts zu prüfen")
            : Sprache.T("{0} von {1} geprüft", p.ZuPruefen - p.Offen, p.ZuPruefen);

        FrameworkElement Zeile(Importpunkt punkt)
        {
            DockPanel zeile = new()
            {
                Margin = new(0, 2, 0, 2),
                LastChildFill = true,
            };

            // A checkbox only for groups that need review; its start state comes from the stored
            // Geprueft.
            if (Importgruppen.BrauchtPruefung(punkt.Gruppe))
            {
                CheckBox hier = new()
                {
                    IsChecked = punkt.Geprueft,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new(0, 3, 8, 0),
                    ToolTip = "Geprüft",
                };

                hier.Checked += (_, _) =>
                {
                    punkt.Geprueft = true;
                    // Saves after every single toggle, so no separate save step is needed when the
                    // window closes.
                    speichern(p);
                    Stand();
                };
                hier.Unchecked += (_, _) =>
                {
                    punkt.Geprueft = false;
                    speichern(p);
                    Stand();
                };
                haken.Add(hier);
                DockPanel.SetDock(hier, Dock.Left);
                zeile.Children.Add(hier);
            }

            // The button appears only when a callback exists and the entry names an element, a
            // step greater than zero or a style.
            if (zeigen is not null && (punkt.Element.Length > 0 || punkt.Schritt > 0 || punkt.Stil.Length > 0))
            {
                Button knopf = new()
                {
                    Content = "Zeigen",
                    Padding = new Thickness(8, 1, 8, 1),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };

                knopf.Click += (_, _) => zeigen(punkt);
                DockPanel.SetDock(knopf, Dock.Right);
                zeile.Children.Add(knopf);
            }

            StackPanel stapel = new();

            stapel.Children.Add(new TextBlock { Text = punkt.Was, TextWrapping = TextWrapping.Wrap });

            // Example: Vorher "12" and Nachher "14" give "12  →  14"; if only one of them is set,
            // it is shown alone; if both are empty, the grey line is left out.
            string vorher = punkt.Vorher.Length > 0 && punkt.Nachher.Length > 0
                ? punkt.Vorher + "  →  " + punkt.Nachher
                : punkt.Nachher.Length > 0 ? punkt.Nachher : punkt.Vorher;

            if (vorher.Length > 0)
                stapel.Children.Add(new TextBlock
                {
                    Text = vorher,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Foreground = Brush("MutedBrush"),
                    FontFamily = new FontFamily("Consolas, Segoe UI"),
                });

            zeile.Children.Add(stapel);

            return zeile;
        }
    }

    /// <summary>
    /// Looks the brush up in the application resources; FindResource throws if the key is missing.
    /// </summary>
    internal static Brush Brush(string schluessel) => (Brush)Application.Current.FindResource(schluessel);
}
