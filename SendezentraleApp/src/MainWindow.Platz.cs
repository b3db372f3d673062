/*
 * Builds the place section of the element panel for the selected design element in the stage
 * layout. It shows where the element lies (by its own position, free, or in a zone, with the
 * rectangle in pixels) together with buttons to detach it, lay it free where its tile sits, or
 * spread the game element over the whole canvas; for types that can be fitted it adds the fit
 * mode, the crop anchor and the zoom. Every button changes the layout through Layoutrechner and
 * then calls DesignaendernMitKorrektur, which saves, redraws the stage and rebuilds this panel.
 * Pixeltext turns relative rectangles into canvas pixels, and Feldgitter with Zeile lays out the
 * name and field rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Der Platz des gewählten Elements im Layout der Bühne: aus der Zone lösen oder frei ablegen, Vollbild für
/// das Spiel, dazu Einpassen mit Ausschnitt und Zoom.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the panel from scratch each time; it stays empty with no element, with an element
    /// on a full-area layer, for the types "fremd" and "countdown", and when the stage has no
    /// layout.
    /// </summary>
    private void ElementPlatzZeigen(Overlaydesign d, Designelement? el)
    {
        if (ElementTeilPlatz is null)
        {
            return;
        }
        ElementTeilPlatz.Children.Clear();
        if (el is not null && (!el.IstEbene || d.Ebenen.FirstOrDefault(e => e.Kennung == el.EbenenKennung) is not { Vollflaechig: true }))
        {
            var typ = el.Typ;
            if (typ is "fremd" or "countdown")
            {
                return;
            }
            var l = BuehnenLayout(d);
            if (l is null)
            {
                return;
            }
            var g = Feldgitter();

            // Raised for the whole build and reset in finally, so an exception while building
            // cannot leave it set.
            _platzWirdGesetzt = true;
            try
            {
                // A null place means the element is not part of the layout, so the position choice
                // is shown instead.
                var platz = Layoutrechner.Platz(el, l);
                ElementLageName.Visibility = ElementLagewahl.Visibility = platz is null ? Visibility.Visible : Visibility.Collapsed;
                var rechteckStart = Layoutrechner.RechteckVon(d, el, BuehnenSzeneOderNull());
                // The text reads "nach Lage", "frei · …" or "Zone «…» · …"; the pixel part stays
                // empty when no rectangle could be worked out.
                var nachZone = platz is null
                    ? "nach Lage"
                    : platz.IstFrei
                        ? Sprache.T("frei · {0}", rechteckStart is { } rs ? Pixeltext(rs) : string.Empty)
                        : Sprache.T("Zone «{0}» · {1}", Sprache.T(platz.Zone), rechteckStart is { } r ? Pixeltext(r) : string.Empty);

                var platzfeld = new DockPanel();
                if (platz is not null)
                {
                    var inZone = !platz.IstFrei;
                    var lösen = new Button
                    {
                        Content = inZone ? "Lösen" : "Aus dem Layout",
                        Padding = new Thickness(8, 1, 8, 1), FontSize = 12,
                        Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = inZone
                            ? "Aus der Zone lösen — es bleibt, wo es ist, und lässt sich frei schieben (Strg beim Loslassen = wieder einrasten)"
                            : Sprache.T("Nicht mehr im Layout «{0}» — dann liegt es wieder nach seiner Lage", l.Name)
                    };
                    // Detaching keeps the element in the layout, free at its current rectangle, so
                    // it does not jump; without a known rectangle it is only detached.
                    lösen.Click += (_, _) => {
                        if (inZone)
                        {
                            // Out of the zone it stays where it is now and lies free.
                            if (rechteckStart is { } jetzt) Layoutrechner.FreiLegen(el, l, jetzt); else Layoutrechner.Loesen(el, l);
                        }
                        else
                        {
                            // A free element is taken out of the layout entirely and then lies by
                            // its own position again.
                            Layoutrechner.Loesen(el, l);
                        }
                        DesignaendernMitKorrektur(Sprache.T("Platz geändert"), l.Name);
                    };
                    DockPanel.SetDock(lösen, Dock.Right);
                    platzfeld.Children.Add(lösen);
                }
                else
                {
                    var frei = new Button
                    {
                        Content = "Frei",
                        Padding = new Thickness(8, 1, 8, 1), FontSize = 12,
                        Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = "Frei ins Layout legen, wo es jetzt liegt (Strg beim Loslassen = in eine Zone einrasten)"
                    };
                    frei.Click += (_, _) => {
                        // Free where its tile lies on the stage now; a hidden element has no tile to measure.
                        if (BuehneBausteine?.Children.OfType<Border>().FirstOrDefault(b => b.Tag is string s && ReferenceEquals(BuehnenElement(d, s), el)) is not { } kachel
                            || double.IsNaN(Canvas.GetLeft(kachel)) || double.IsNaN(Canvas.GetTop(kachel)))
                        {
                            Melden(Sprache.T("«{0}» ist auf der Bühne nicht zu sehen — erst in eine Szene nehmen, die es zeigt.", el.Anzeigename));
                            return;
                        }
                        // Tile left, top and size are divided by BuehneX and BuehneY to get layout
                        // units: a tile at left 240 with BuehneX 4 gives X 60.
                        var (breite, hoehe) = Kachelmass(kachel);
                        Layoutrechner.FreiLegen(el, l, new Rechteck(Canvas.GetLeft(kachel) / BuehneX, Canvas.GetTop(kachel) / BuehneY, breite / BuehneX, hoehe / BuehneY));
                        DesignaendernMitKorrektur(Sprache.T("Platz geändert"), l.Name);
                    };
                    DockPanel.SetDock(frei, Dock.Right);
                    platzfeld.Children.Add(frei);
                }
                if (el.Typ == "spiel")
                {
                    // Counts as full canvas with a small tolerance: X and Y at most 0.01, width
                    // and height at least 99.99; the button is then disabled.
                    var istVollbild = rechteckStart is { } vb && vb.X <= .01 && vb.Y <= .01 && vb.Breite >= 99.99 && vb.Hoehe >= 99.99;
                    var vollflaechig = new Button
                    {
                        Content = "Vollbild",
                        Padding = new Thickness(8, 1, 8, 1), FontSize = 12,
                        Margin = new Thickness(6, 0, 0, 0),
                        IsEnabled = !istVollbild,
                        ToolTip = Sprache.T("Über die ganze Leinwand legen — frei im Layout, «Einpassen» gilt weiter")
                    };
                    vollflaechig.Click += (_, _) => {
                        // Full screen lays the game element free over the whole canvas, leaving
                        // its fit setting as it is.
                        Layoutrechner.FreiLegen(el, l, Rechteck.Voll);
                        DesignaendernMitKorrektur(Sprache.T("Bild geändert"), l.Name);
                    };
                    DockPanel.SetDock(vollflaechig, Dock.Right);
                    platzfeld.Children.Add(vollflaechig);
                }
                // Added last, so the text fills what the right-docked buttons leave over; buttons
                // added first sit furthest right.
                platzfeld.Children.Add(new TextBlock
                {
                    Text = nachZone, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource(platz is null ? "MutedBrush" : "TextBrush"),
                    ToolTip = Sprache.T("Layout «{0}» · {1}", l.Name, platz is null ? Sprache.T("Liegt nach seiner Lage — auf der Bühne mit Strg in eine Zone ziehen, um es einzurasten") : Sprache.T("Ziehen legt frei ab · Strg beim Loslassen = in die Zone einrasten"))
                });
                Zeile(g, "Platz", platzfeld);
                ZahlenfelderZeile(d, el, l, g);

                // Fit mode, crop and zoom are built only for element types that Einpassart
                // accepts.
                if (Einpassart.Gilt(el.Typ))
                {
                    var art = new ComboBox { ToolTip = "Ganz zeigen: nichts geht verloren, bei anderem Format Balken. Zone füllen: keine Balken, die Ränder fallen weg." };
                    foreach (var (wert, name) in Einpassart.Arten)
                    {
                        art.Items.Add(new ComboBoxItem { Content = name, Tag = wert });
                    }
                    art.SelectedItem = art.Items.Cast<ComboBoxItem>().First(i => Equals(i.Tag, Einpassart.GemerkterWert(d, el)));
                    var ausschnitt = new ComboBox { Width = 96, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Beim Füllen: welcher Teil des Bildes stehen bleibt" };
                    foreach (var (wert, name) in Einpassart.Ausschnitte)
                    {
                        ausschnitt.Items.Add(new ComboBoxItem { Content = name, Tag = wert });
                    }
                    // The stored anchor is trimmed and lower-cased, empty falls back to "mitte",
                    // and an unknown value selects the first entry.
                    var lage = el.Ausschnittlage.Trim().Length > 0 ? el.Ausschnittlage.Trim().ToLowerInvariant() : "mitte";
                    ausschnitt.SelectedItem = ausschnitt.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, lage)) ?? ausschnitt.Items[0];
                    // The zoom box exists only for types with zoom; its text is written in
                    // invariant culture.
                    TextBox? zoom = Einpassart.ZoomGilt(el.Typ)
                        ? new TextBox
                        {
                            Width = 52, Margin = new Thickness(6, 0, 0, 0),
                            Text = Einpassart.Zoom(el).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            TextAlignment = TextAlignment.Right,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            ToolTip = "Zoom in Prozent: 100 = so gross, wie «Ganz zeigen» oder «Zone füllen» es ergibt; darüber wird das Bild vergrössert und der Rand abgeschnitten (bis 400)."
                        }
                        : null;
                    // The crop box is hidden where there is nothing to cut away.
                    ausschnitt.Visibility = AusschnittBedienbar(d, el) ? Visibility.Visible : Visibility.Collapsed;
                    // Changes are only stored and saved when option events are not muted.
                    ausschnitt.SelectionChanged += (_, _) => { if (!_optionenStumm) { Einpassart.AusschnittMerken(el, (string?)(ausschnitt.SelectedItem as ComboBoxItem)?.Tag); OverlayDesignSpeichern(d); } };
                    if (zoom is not null)
                    {
                        // Zoom is stored on losing focus or on Enter; text that is not an integer
                        // is ignored and the old value stays; Enter also clears keyboard focus.
                        zoom.LostFocus += (_, _) => { if (int.TryParse(zoom.Text, out var z)) { Einpassart.ZoomMerken(el, z); OverlayDesignSpeichern(d); } };
                        zoom.KeyDown += (_, k) => { if (k.Key == Key.Return) { if (int.TryParse(zoom.Text, out var z)) { Einpassart.ZoomMerken(el, z); OverlayDesignSpeichern(d); } Keyboard.ClearFocus(); } };
                    }

                    // A new fit mode changes where cropping applies, so the panel is rebuilt after
                    // storing it.
                    art.SelectionChanged += (_, _) => { if (!_optionenStumm) { Einpassart.Merken(d, el, (string?)(art.SelectedItem as ComboBoxItem)?.Tag); OverlayDesignSpeichern(d); AusschnittBedienbarMachen(); } };

                    // Right-docked from the edge inward: crop box, "%", zoom box, "Zoom" label;
                    // the fit box fills the rest.
                    var ausschnittzeile = new DockPanel();
                    DockPanel.SetDock(ausschnitt, Dock.Right);
                    ausschnittzeile.Children.Add(ausschnitt);

                    if (zoom is not null)
                    {
                        var prozent = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0), Style = (Style)FindResource("Feldname") };
                        var zoomname = new TextBlock { Text = "Zoom", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("Feldname") };
                        DockPanel.SetDock(prozent, Dock.Right);
                        DockPanel.SetDock(zoom, Dock.Right);
                        DockPanel.SetDock(zoomname, Dock.Right);
                        ausschnittzeile.Children.Add(prozent);
                        ausschnittzeile.Children.Add(zoom);
                        ausschnittzeile.Children.Add(zoomname);
                    }
                    ausschnittzeile.Children.Add(art);
                    Zeile(g, "Einpassen", ausschnittzeile);
                }
                ElementTeilPlatz.Children.Add(g);
            }
            finally
            {
                _platzWirdGesetzt = false;
            }
        }
    }

    /// <summary>Ein geänderter Platz gilt: die Spielzone folgt dem Spiel-Element, das Design wird gesichert, Bühne
    /// und Platzfeld zeigen den neuen Stand.</summary>
    private void DesignaendernMitKorrektur(string was, string layout)
    {
        if (OverlayGewaehlt is not { } d)
        {
            return;
        }
        var el = ElementAusAuswahl();
        // Only a moved game element moves the game zone.
        if (el is { Typ: "spiel" })
            Layoutrechner.SpielzoneNachziehen(d);
        // The zone is pulled along before saving, so the saved design already holds it; then stage
        // and panel show the saved state.
        OverlayDesignSpeichern(d);
        BuehneZeigen();
        ElementPlatzZeigen(d, el);
        Melden(Sprache.T("{0} — Layout «{1}».", was, layout));
    }

    /// <summary>Der Ausschnitt wirkt nur, wenn das Bild sein Feld füllt oder vergrössert ist — sonst bleibt nichts
    /// abzuschneiden.</summary>
    private static bool AusschnittBedienbar(Overlaydesign d, Designelement el)
        => Einpassart.FuelltFeld(d, el) || Einpassart.Zoom(el) > 100;

    /// <summary>Nach einer anderen Einpassart das Platzfeld neu zeigen — der Ausschnitt erscheint, wo er jetzt wirkt.</summary>
    private void AusschnittBedienbarMachen()
    {
        // Rebuilt after the choice box has finished its own selection event.
        Dispatcher.BeginInvoke(() =>
        {
            // The selection is read again when the deferred call runs, because it may have changed
            // in the meantime.
            if (OverlayGewaehlt is { } d && ElementAusAuswahl() is { } el)
            {
                ElementPlatzZeigen(d, el);
            }
        });
    }

    /// <summary>Ein Rechteck der Leinwand in Bildpunkten: Lage und Grösse, wie OBS sie legt.</summary>
    private string Pixeltext(Rechteck r)
    {
        // The canvas OBS reported wins; without it the design's canvas, and without that 1920×1080.
        var (breite, hoehe) = _obsLeinwand is { } obs ? (obs.Breite, obs.Hoehe)
            : OverlayGewaehlt?.Hintergrund is { LeinwandBreite: > 0, LeinwandHoehe: > 0 } h ? (h.LeinwandBreite, h.LeinwandHoehe)
            : (1920, 1080);
        // Converts the relative rectangle to pixels of the chosen canvas and rounds to whole
        // pixels, e.g. "0 / 0 · 1920 × 1080 px" for the full canvas.
        var (x, y, b, hh) = r.AufLeinwand(breite, hoehe);
        return $"{x:0} / {y:0} · {b:0} × {hh:0} px";
    }

    /// <summary>Das Gitter des Feldbereichs: Name links, Feld rechts — die Namensspalte teilt ihre Breite über
    /// `SharedSizeGroup`.</summary>
    private static Grid Feldgitter()
    {
        var g = new Grid();
        // The name column sizes automatically and shares its width in the group "Feld", so names
        // line up across grids under a shared size scope.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Feld" });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // An 8 px gap, then the field takes all remaining width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return g;
    }

    /// <summary>Eine Zeile des Platz-Gitters: der Name links, das Feld rechts.</summary>
    private void Zeile(Grid g, string name, UIElement feld)
    {
        // Each call appends one auto-height row; its index is the row count before adding.
        var r = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var feldname = new TextBlock
        {
            Text = name, Style = (Style)FindResource("Feldname"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(feldname, r);
        g.Children.Add(feldname);
        // The field gets the same 6 px top margin as its name and keeps its other margins.
        if (feld is FrameworkElement fe)
            fe.Margin = new Thickness(fe.Margin.Left, 6, fe.Margin.Right, fe.Margin.Bottom);
        Grid.SetRow(feld, r);
        Grid.SetColumn(feld, 2);
        g.Children.Add(feld);
    }

    /// <summary>
    /// A frozen brush cannot change any more and can be used from any thread.
    /// </summary>
    private static Brush Eingefroren(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

}
