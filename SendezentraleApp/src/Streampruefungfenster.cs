/*
 * Shows the result of a stream check in a WPF window. At the top are the recording's name, a row
 * of metric tiles and, optionally, a row comparing this stream with the previous one. Below is
 * either a "no errors" notice or a two-column list and detail view of the findings. The
 * constructor builds the whole layout once. Selecting a finding in the left list calls
 * DetailZeigen, which rebuilds the right column from that finding and the ticked steps held in the
 * Pruefnotiz. Ticking a step changes its look and reports finding, step index and new state
 * through the haken callback. The window never writes to the note itself. The report button turns
 * result and note into plain text through Alsext and passes it to fehlerbericht.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

using Sendezentrale.Regie;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Das Ergebnis der Stream-Prüfung: oben die Fakten in Zahlen, darunter zwei
/// Spalten — links die Befunde der Reihe nach, rechts der gewählte Befund mit
/// seinen Schritten, einzeln abzuhaken.
///
/// Das Fenster sagt nur, was im Protokoll steht und was daraus folgt; es
/// stellt nichts richtig.
/// </summary>
public sealed class Streampruefungfenster : Window
{
    /// <summary>
    /// Source of all findings; DetailZeigen looks up Befunde by the list's selected index, so this
    /// list and _liste must keep the same order.
    /// </summary>
    private readonly Pruefergebnis _ergebnis;
    /// <summary>
    /// Only read here: Haken maps a finding's Kennung to the zero-based indices of its ticked
    /// steps, used both for the detail view and for the text export.
    /// </summary>
    private readonly Pruefnotiz _notiz;
    /// <summary>
    /// Called on every tick or untick with the finding, the zero-based step index and the new
    /// state; whatever persists the state lives behind this callback.
    /// </summary>
    private readonly Action<Befund, int, bool> _haken;
    /// <summary>
    /// Holds one row per finding, added in the order of _ergebnis.Befunde, so item position equals
    /// finding index.
    /// </summary>
    private readonly ListBox _liste = new() { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
    /// <summary>
    /// The right column; emptied and refilled from scratch on every selection change.
    /// </summary>
    private readonly StackPanel _detail = new() { Margin = new Thickness(20, 14, 20, 14) };

    /// <summary>
    /// obsprotokoll may be null; fehlerbericht receives the whole result as text when its button is
    /// clicked.
    /// </summary>
    public Streampruefungfenster(Pruefergebnis ergebnis, Pruefnotiz notiz,
                                 IReadOnlyList<Vergleichszeile> vergleich,
                                 Action<Befund, int, bool> haken,
                                 string? obsprotokoll, Action<string> fehlerbericht)
    {
        _ergebnis = ergebnis;
        _notiz = notiz;
        _haken = haken;

        Title = Sprache.T("Stream-Prüfung");
        // MinWidth 860 leaves room for the fixed 320-pixel findings column plus a usable detail
        // column.
        Width = 1180; Height = 820; MinWidth = 860; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Pinsel("BgBrush");

        var rahmen = new DockPanel();

        // Header docked to the top; the DockPanel lays out children in insertion order, so top,
        // then metrics, then bottom bar, then the content that fills what is left.
        var kopf = new Border
        {
            Background = Pinsel("TileBrush"), BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 14, 20, 14)
        };
        var kopfInhalt = new StackPanel();
        kopfInhalt.Children.Add(new TextBlock
        {
            Text = $"{Sprache.T("Stream-Prüfung")} · {System.IO.Path.GetFileName(ergebnis.Aufnahme)}",
            Style = (Style)FindResource("Ueberschrift"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The subtitle line appears only when Kopf has text, so an empty Kopf leaves no blank gap.
        if (ergebnis.Kopf.Length > 0)
        {
            kopfInhalt.Children.Add(new TextBlock
            {
                Text = ergebnis.Kopf, Foreground = Pinsel("MutedBrush"), Margin = new Thickness(0, 2, 0, 0)
            });
        }
        kopf.Child = kopfInhalt;
        DockPanel.SetDock(kopf, Dock.Top);
        rahmen.Children.Add(kopf);

        var zahlen = new StackPanel { Margin = new Thickness(20, 12, 20, 4) };

        // Die Fakten auf einer Zeile.
        if (ergebnis.Kennzahlen.Count > 0)
        {
            // One row with as many equal columns as metrics: with four metrics each tile gets a
            // quarter of the width.
            var reihe = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = ergebnis.Kennzahlen.Count, Rows = 1
            };
            foreach (var k in ergebnis.Kennzahlen)
            {
                reihe.Children.Add(Kachel(k));
            }
            zahlen.Children.Add(reihe);
        }

        // Der Vergleich mit dem vorigen Stream — nur wenn es einen gibt.
        if (vergleich.Count > 0)
        {
            zahlen.Children.Add(new TextBlock
            {
                Text = Sprache.T("GEGENÜBER DEM VORIGEN STREAM"),
                Style = (Style)FindResource("TileLabel"),
                Margin = new Thickness(0, 10, 0, 4)
            });
            // Same equal-width layout for the comparison, one column per comparison entry.
            var zeile = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = vergleich.Count, Rows = 1
            };
            foreach (var v in vergleich)
            {
                zeile.Children.Add(Vergleichskachel(v));
            }
            zahlen.Children.Add(zeile);
        }

        DockPanel.SetDock(zahlen, Dock.Top);
        rahmen.Children.Add(zahlen);

        var unten = new Border
        {
            Background = Pinsel("TileBrush"), BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(20, 10, 20, 10)
        };
        var unteren = new DockPanel();
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal };
        // Existence is checked once while the window is built; if the file disappears later,
        // Oeffnen swallows the failure.
        if (obsprotokoll is not null && File.Exists(obsprotokoll))
        {
            knoepfe.Children.Add(Knopf(Sprache.T("OBS-Protokoll öffnen"),
                () => Oeffnen(obsprotokoll), false));
        }
        // Alsext runs at click time, so the exported text shows the ticks the note holds at that
        // moment.
        knoepfe.Children.Add(Knopf(Sprache.T("In den Fehlerbericht"),
            () => fehlerbericht(Alsext()), false));
        // IsCancel lets the Escape key close the window through this button.
        var zu = Knopf(Sprache.T("Schliessen"), Close, haupt: true);
        zu.IsCancel = true;
        knoepfe.Children.Add(zu);
        // Buttons dock right and are added before the text, so the "Grundlage" text gets the
        // remaining width and is trimmed with an ellipsis.
        DockPanel.SetDock(knoepfe, Dock.Right);
        unteren.Children.Add(knoepfe);
        // Lists the sources the check used. With Obsdatei "a.log" and PlatteMinGb set, the result
        // is "OBS-Protokoll «a.log» · Regie-Protokoll · OBS-Ampel". The Regie-Protokoll entry is
        // added unconditionally.
        var grundlage = new List<string>();
        if (ergebnis.Obsdatei.Length > 0) grundlage.Add(Sprache.T("OBS-Protokoll «{0}»", ergebnis.Obsdatei));
        grundlage.Add(Sprache.T("Regie-Protokoll"));
        if (notiz.PlatteMinGb is not null) grundlage.Add(Sprache.T("OBS-Ampel"));
        unteren.Children.Add(new TextBlock
        {
            Text = Sprache.T("Grundlage: {0}", string.Join(" · ", grundlage)),
            Foreground = Pinsel("MutedBrush"), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        unten.Child = unteren;
        DockPanel.SetDock(unten, Dock.Bottom);
        rahmen.Children.Add(unten);

        // Added last to the DockPanel, so it takes the space between the metrics and the bottom
        // bar.
        var inhalt = new Border
        {
            Margin = new Thickness(20, 8, 20, 12),
            Background = Pinsel("TileBrush"),
            BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };

        // Without findings no list is built and DetailZeigen is never wired up; the content area
        // shows a centred green notice instead.
        if (ergebnis.Befunde.Count == 0)
        {
            // Ein eigener Zustand, keine Leerstelle: «nichts gefunden» ist das
            // Beste, was die Pruefung sagen kann.
            var bestanden = new StackPanel
            {
                Margin = new Thickness(24),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            bestanden.Children.Add(new TextBlock
            {
                Text = "● " + Sprache.T("Keine Fehler gefunden"),
                Foreground = Gruen, FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The extra line explains that the passed result rests on the Regie protocol alone.
            if (ergebnis.OhneObsprotokoll)
            {
                bestanden.Children.Add(new TextBlock
                {
                    Text = Sprache.T("Das OBS-Protokoll dieser Aufnahme ist nicht mehr da — geprüft wurde nur das Regie-Protokoll."),
                    Foreground = Pinsel("MutedBrush"), Margin = new Thickness(0, 8, 0, 0),
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                });
            }
            inhalt.Child = bestanden;
        }
        else
        {
            var spalten = new Grid();
            // Fixed 320-pixel findings column; the star column gives all remaining width to the
            // detail.
            spalten.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            spalten.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var linieLinks = new Border
            {
                Child = _liste, BorderBrush = Pinsel("LineBrush"),
                BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 8, 0, 8)
            };
            spalten.Children.Add(linieLinks);

            var scrollRechts = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _detail
            };
            Grid.SetColumn(scrollRechts, 1);
            spalten.Children.Add(scrollRechts);

            foreach (var b in ergebnis.Befunde)
            {
                _liste.Items.Add(Listenzeile(b));
            }
            // The handler is attached before SelectedIndex is set to 0, so that initial selection
            // raises SelectionChanged and the first finding's detail is shown at once.
            _liste.SelectionChanged += (_, _) => DetailZeigen();
            _liste.SelectedIndex = 0;

            inhalt.Child = spalten;
        }
        rahmen.Children.Add(inhalt);

        Content = rahmen;
    }

    /// <summary>
    /// Looks the brush up in application resources; FindResource throws if the key is missing.
    /// </summary>
    private static Brush Pinsel(string name) => (Brush)Application.Current.FindResource(name);

    /// <summary>
    /// One shared brush, used for green metric values, improvements, ticked steps and the
    /// expected-result line.
    /// </summary>
    private static readonly Brush Gruen = new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84));

    /// <summary>
    /// Any Ampel value other than Rot, Gelb or Gruen falls back to the muted brush.
    /// </summary>
    private static Brush Farbpinsel(Ampel farbe) => farbe switch
    {
        Ampel.Rot => Pinsel("AlertBrush"),
        Ampel.Gelb => Pinsel("WarnBrush"),
        Ampel.Gruen => Gruen,
        _ => Pinsel("MutedBrush")
    };

    /// <summary>
    /// Only Warnung and Fehler get a colour; every other level shows a muted dot.
    /// </summary>
    private static Brush Stufenpinsel(Befundstufe s) => s switch
    {
        Befundstufe.Warnung => Pinsel("WarnBrush"),
        Befundstufe.Fehler => Pinsel("AlertBrush"),
        _ => Pinsel("MutedBrush")
    };

    /// <summary>
    /// A 9-pixel dot with an 8-pixel right margin, 17 pixels in all, which Listenzeile uses to
    /// indent its second line.
    /// </summary>
    private static Ellipse Punkt(Brush farbe) => new()
    {
        Width = 9, Height = 9, Fill = farbe, Margin = new Thickness(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Every button gets an 8-pixel left margin, which spaces them in the horizontal row; haupt
    /// switches to the "Hauptknopf" style.
    /// </summary>
    private static Button Knopf(string text, Action klick, bool haupt)
    {
        var k = new Button
        {
            Content = text,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(14, 5, 14, 5)
        };
        if (haupt) k.Style = (Style)Application.Current.FindResource("Hauptknopf");
        k.Click += (_, _) => klick();
        return k;
    }

    /// <summary>
    /// Builds one metric tile: name with an ⓘ marker, the value coloured by its Ampel, and an
    /// optional sub-line. The derivation text is the tooltip of the whole tile.
    /// </summary>
    private static Border Kachel(Kennzahl k)
    {
        var innen = new StackPanel();

        var kopf = new DockPanel();
        var hinweis = new TextBlock
        {
            Text = "ⓘ", Foreground = Pinsel("MutedBrush"), FontSize = 11
        };
        DockPanel.SetDock(hinweis, Dock.Right);
        kopf.Children.Add(hinweis);
        kopf.Children.Add(new TextBlock
        {
            Text = k.Name, Foreground = Pinsel("MutedBrush"),
            FontSize = 11, FontWeight = FontWeights.SemiBold
        });
        innen.Children.Add(kopf);

        innen.Children.Add(new TextBlock
        {
            Text = k.Wert, Foreground = Farbpinsel(k.Farbe),
            FontSize = 22, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // The sub-line is omitted when Unter is empty.
        if (k.Unter.Length > 0)
        {
            innen.Children.Add(new TextBlock
            {
                Text = k.Unter, Foreground = Pinsel("MutedBrush"), FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        var rand = new Border
        {
            Child = innen,
            ToolTip = k.Herleitung,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(12, 9, 12, 9),
            Background = Pinsel("RaisedBrush"),
            BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        return rand;
    }

    /// <summary>
    /// Eine Vergleichskachel — «800 → 900  besser», also die zwei Zahlen
    /// nebeneinander und wohin es sich bewegte.
    /// </summary>
    private static Border Vergleichskachel(Vergleichszeile v)
    {
        var innen = new StackPanel();
        innen.Children.Add(new TextBlock
        {
            Text = v.Name, Foreground = Pinsel("MutedBrush"), FontSize = 11
        });
        var zeile = new TextBlock { FontSize = 15 };
        zeile.Inlines.Add(new Run($"{v.Vorher} → {v.Jetzt}  ")
        {
            FontWeight = FontWeights.SemiBold
        });
        // The sign of Richtung, set by the caller, decides the wording. Below zero gives green
        // "besser", above zero red "schlechter", zero a muted "gleich". So 800 → 900 with Richtung
        // -1 reads "besser".
        zeile.Inlines.Add(new Run(v.Richtung < 0 ? Sprache.T("besser")
                                : v.Richtung > 0 ? Sprache.T("schlechter")
                                : Sprache.T("gleich"))
        {
            Foreground = v.Richtung < 0 ? Gruen : v.Richtung > 0 ? Pinsel("AlertBrush") : Pinsel("MutedBrush"),
            FontSize = 12
        });
        innen.Children.Add(zeile);
        return new Border
        {
            Child = innen,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(10, 7, 10, 7),
            Background = Pinsel("RaisedBrush"),
            BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
    }

    /// <summary>
    /// List row for one finding: a level dot and title, then the optional Zeile text. The Zeile
    /// text is indented 17 pixels so it starts under the title, past the dot and its margin.
    /// </summary>
    private static FrameworkElement Listenzeile(Befund b)
    {
        var innen = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
        var kopf = new StackPanel { Orientation = Orientation.Horizontal };
        kopf.Children.Add(Punkt(Stufenpinsel(b.Stufe)));
        kopf.Children.Add(new TextBlock
        {
            Text = b.Titel, FontWeight = FontWeights.SemiBold,
            Foreground = Pinsel("TextBrush")
        });
        innen.Children.Add(kopf);
        if (b.Zeile.Length > 0)
        {
            innen.Children.Add(new TextBlock
            {
                Text = b.Zeile, Foreground = Pinsel("MutedBrush"), FontSize = 12,
                Margin = new Thickness(17, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            });
        }
        return innen;
    }

    /// <summary>
    /// Clearing first removes the previous finding's rows; the range check also covers index -1
    /// when the selection is cleared.
    /// </summary>
    private void DetailZeigen()
    {
        _detail.Children.Clear();
        if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _ergebnis.Befunde.Count)
        {
            return;
        }
        // Relies on list rows and Befunde sharing the same order.
        var b = _ergebnis.Befunde[_liste.SelectedIndex];

        var titel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6)
        };
        titel.Children.Add(Punkt(Stufenpinsel(b.Stufe)));
        titel.Children.Add(new TextBlock
        {
            Text = b.Titel, FontSize = 18,
            FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush")
        });
        _detail.Children.Add(titel);

        _detail.Children.Add(new TextBlock
        {
            Text = b.Beleg, Foreground = Pinsel("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12), FontSize = 12.5
        });

        // Die Folge steht als eigene Zeile, nicht in den Schritten: die Schritte
        // sind, was zu tun ist, und das Haken an ihnen heisst «erledigt» — eine
        // Feststellung wird nicht erledigt wie ein Handgriff.
        var wirkung = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xB0, 0x20)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xB0, 0x20)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 14),
            Child = new TextBlock
            {
                Text = Sprache.T("Was es bewirkt: {0}", b.Wirkung),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Pinsel("TextBrush")
            }
        };
        _detail.Children.Add(wirkung);

        // Den Stand zu diesem Befund einmal vor der Schleife holen.
        var gehakt = _notiz.Haken.TryGetValue(b.Kennung, out var noetig)
            ? noetig : [];

        // If the note has no entry for this finding, gehakt is empty and every step starts
        // unticked.
        for (var i = 0; i < b.Schritte.Count; i++)
        {
            // A per-iteration copy: the handlers below capture nummer. Capturing i would leave all
            // of them with the final value, b.Schritte.Count.
            var nummer = i;
            var an = gehakt.Contains(nummer);

            var zeile = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var kreis = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var ziffer = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold, FontSize = 12
            };
            kreis.Child = ziffer;

            // Captures this row's circle and digit. A ticked step shows ✓ on dark green; an
            // unticked one shows its one-based number, so index 0 shows "1".
            void Aussehen(bool istGehakt)
            {
                kreis.Background = istGehakt ? new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x2B)) : Pinsel("RaisedBrush");
                ziffer.Text = istGehakt ? "✓" : (nummer + 1).ToString();
                ziffer.Foreground = istGehakt ? Gruen : Pinsel("TextBrush");
            }
            Aussehen(an);

            var text = new TextBlock
            {
                Text = b.Schritte[i], TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 12, 0)
            };

            // IsChecked is set here, before the handlers are attached, so restoring a stored tick
            // does not call _haken again.
            var hakbox = new CheckBox
            {
                Content = Sprache.T("erledigt"),
                IsChecked = an,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = Pinsel("MutedBrush")
            };
            text.Foreground = an ? Pinsel("MutedBrush") : Pinsel("TextBrush");
            // Each change updates the look and reports at once. On reselecting a finding,
            // DetailZeigen rereads _notiz.Haken, so the redrawn state is whatever the callback
            // left there.
            hakbox.Checked += (_, _) => { Aussehen(true); text.Foreground = Pinsel("MutedBrush"); _haken(b, nummer, true); };
            hakbox.Unchecked += (_, _) => { Aussehen(false); text.Foreground = Pinsel("TextBrush"); _haken(b, nummer, false); };

            Grid.SetColumn(text, 1);
            Grid.SetColumn(hakbox, 2);
            zeile.Children.Add(kreis);
            zeile.Children.Add(text);
            zeile.Children.Add(hakbox);

            _detail.Children.Add(new Border
            {
                Child = zeile,
                BorderBrush = Pinsel("LineBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 9, 0, 9)
            });
        }
        // The expected outcome follows the steps, in green, as the line to check against once they
        // are done.
        _detail.Children.Add(new TextBlock
        {
            Text = b.Erwartet, Foreground = Gruen,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0), FontSize = 12.5
        });
    }

    /// <summary>
    /// Builds the plain-text report. Title and Kopf come first, one line per metric, then one block
    /// per finding. In each block, ticked steps show ✓ instead of their number. With steps "A" and
    /// "B" and index 1 ticked, the lines are "  1. A" and "  ✓. B".
    /// </summary>
    private string Alsext()
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine(Sprache.T("Stream-Prüfung") + " · " + System.IO.Path.GetFileName(_ergebnis.Aufnahme));
        b.AppendLine(_ergebnis.Kopf);
        foreach (var k in _ergebnis.Kennzahlen) b.AppendLine($"{k.Name}: {k.Wert} ({k.Unter})");
        foreach (var befund in _ergebnis.Befunde)
        {
            b.AppendLine();
            // The level's enum name itself goes through Sprache.T, e.g. "Warnung" or "Fehler", in
            // square brackets.
            b.AppendLine($"[{Sprache.T(befund.Stufe.ToString())}] {befund.Titel} — {befund.Zeile}");
            b.AppendLine(befund.Beleg);
            var gehakt = _notiz.Haken.TryGetValue(befund.Kennung, out var noetig) ? noetig : [];
            for (var i = 0; i < befund.Schritte.Count; i++)
            {
                b.AppendLine($"  {(gehakt.Contains(i) ? "✓" : (i + 1).ToString())}. {befund.Schritte[i]}");
            }
        }
        return b.ToString();
    }

    /// <summary>Oeffnet in der vom System vorgesehenen Anwendung.</summary>
    private static void Oeffnen(string datei)
    {
        // UseShellExecute makes the system open the path with the application registered for its
        // file type; any exception is caught and nothing is shown.
        try
        {
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Lässt sich die Datei nicht öffnen, bleibt es still.
        }
    }
}
