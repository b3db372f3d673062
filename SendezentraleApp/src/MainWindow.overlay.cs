/*
 * Builds and refreshes the overlay stage in the main window, and also makes the gallery's template
 * tiles and imports images as frame layers. BuehneZeigen is the central redraw. It clears the
 * stage canvas and draws zones, videos and layers. It then adds one tile for each building block
 * that is visible, sized from the design's own measures, and finally adds layout lines and a
 * route-map placeholder before restacking the tiles. Visibility, size and position all depend on
 * `_buehnenSzene`: with a scene open, that scene's fields are used; without one, the valid scene
 * of the role that matches `_buehnenModus` decides visibility. Block keys are turned into element
 * type and name by PasstZuKennung and BausteinElement, so a new key must be added to both.
 * Positions are read through LageVon and written through LageSetzen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Overlay;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Die Kachel einer Vorlage: Farbstreifen, Name und Anmutung.</summary>
    private Border Vorlagenkachel(Overlaygalerie.Vorlage v)
    {
        // A colour preview 26 points high: the design's base colour fills it and its accent colour
        // forms a 3-point top edge.
        var seite = new Border
        {
            Height = 26, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 6),
            Background = Pinsel(v.Design.Grundfarbe, "#1B1D22"),
            BorderBrush = Pinsel(v.Design.Akzent, "#E5231F"),
            BorderThickness = new Thickness(0, 3, 0, 0)
        };
        var titel = new TextBlock
        {
            Text = v.Name, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var inhalt = new StackPanel();
        inhalt.Children.Add(seite);
        inhalt.Children.Add(titel);
        // The third line says whether the template has a frame file, based on whether Rahmendatei
        // is non-empty. The look text is cut to its first word and translated before it is
        // inserted into the format, so a look text of several words shows only its first word.
        inhalt.Children.Add(new TextBlock
        {
            Text = Sendezentrale.Sprachen.Sprache.T(v.Rahmendatei.Length > 0
                ? "{0}\nmit Rahmen" : "{0}\nohne Rahmen",
                Sendezentrale.Sprachen.Sprache.T(Overlay.Anmutungen.Text(v.Design.Anmutung).Split(' ')[0])),
            FontSize = 10, Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap
        });

        // The clickable tile keeps the template's name in Tag and its purpose text as its tooltip;
        // every tile is wired to the same click handler.
        var block = new Border
        {
            Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand,
            Background = (System.Windows.Media.Brush)FindResource("TileBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Child = inhalt, ToolTip = v.Wofuer, Tag = v.Name
        };
        block.MouseLeftButtonUp += Vorlage_Click;
        return block;
    }

    private void RahmenLaden_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The dialog opens in the folder remembered under the key "rahmen", with the frame store
        // as the second argument, and it allows several images at once.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Sendezentrale.Sprachen.Sprache.T("Bild für eine Ebene wählen — Rahmen, Sticker, Ornament"),
            Filter = Sendezentrale.Sprachen.Sprache.T(Bildfilter),
            Multiselect = true,
            InitialDirectory = Dateiordner.Start("rahmen", Overlayserver.Ablageordner)
        };
        if (dlg.ShowDialog(this) != true)
            return;
        // Only the folder of FileName, the first chosen file, is remembered, and only after the
        // dialog was confirmed.
        Dateiordner.Merken("rahmen", dlg.FileName);

        var ziel = Overlayserver.Ablageordner;
        var uebernommen = new System.Collections.Generic.List<string>();
        // Each file is handled on its own: a failure is reported through Fehler and the loop goes
        // on with the next file.
        foreach (var quelle in dlg.FileNames)
        {
            try
            {
                // An unreadable image is reported and skipped, so it never becomes a layer.
                if (!Rahmenbild.Lesbar(quelle))
                {
                    Melden(Sendezentrale.Sprachen.Sprache.T("«{0}» ist kein lesbares Bild.",
                        System.IO.Path.GetFileName(quelle)));
                    continue;
                }
                // A file that already lies in the frame store is used under its own name without
                // being copied, so picking from the store does not create "-2" copies.
                if (Overlayserver.InRahmenordner(quelle))
                {
                    uebernommen.Add(System.IO.Path.GetFileName(quelle));   // schon da — nicht doppelt ablegen
                    continue;
                }
                // Freiername chooses a name that is not yet taken in the store, so the copy does
                // not collide with an existing frame.
                var name = Freiername(ziel, System.IO.Path.GetFileName(quelle));
                System.IO.File.Copy(quelle, System.IO.Path.Combine(ziel, name));
                uebernommen.Add(name);
            }
            catch (System.Exception ex)
            {
                Fehler(Sendezentrale.Sprachen.Sprache.T("«{0}» liess sich nicht übernehmen", System.IO.Path.GetFileName(quelle)), ex);
            }
        }
        // If nothing was taken over, no layer is added and no summary is shown; the errors were
        // already reported one by one.
        if (uebernommen.Count == 0)
            return;

        // Als Ebene ins gewaehlte Overlay — und gleich sichtbar und auswaehlbar.
        var d = OverlayGewaehlt;
        // With no overlay selected, the copied files stay in the store and only the summary
        // message appears.
        if (d is not null)
        {
            Ebene? letzte = null;
            // Each image becomes one full-frame layer, in the order they were selected; `letzte`
            // ends as the last one, which is then selected.
            foreach (var rahmen in uebernommen)
            {
                letzte = Ebene.Vollrahmen(rahmen, null);   // Rahmen liegt ueber dem ganzen Bild, Mitte durchsichtig
                d.Ebenen.Add(letzte);
            }
            // The design is saved and the layer list refilled before the new layer is selected, so
            // the list already contains the item that SelectedItem is set to.
            OverlayDesignSpeichern(d);
            EbenenZeigen(d);
            if (letzte is not null)
            {
                EbenenListe.SelectedItem = letzte;
                EbeneFelderZeigen(letzte);
            }
            BuehneZeigen();
            DesignStandZeigen();
        }
        // One image gets a message naming it plus a hint about cut-outs; several get a count and a
        // comma-separated list of names.
        Melden(uebernommen.Count == 1
            ? Sendezentrale.Sprachen.Sprache.T("«{0}» übernommen und als Ebene angelegt. Hat das Bild keine durchsichtige Mitte: rechts «Ausschnitt» anhaken.", uebernommen[0])
            : Sendezentrale.Sprachen.Sprache.T("{0} Bilder übernommen und als Ebenen angelegt: {1}.", uebernommen.Count, string.Join(", ", uebernommen)));
    }

    /// <summary>
    /// Returns the wished name if it is free, otherwise the first free "stem-i" for i from 2 to
    /// 999. Example: with "rahmen.png" and "rahmen-2.png" present, it returns "rahmen-3.png". If
    /// all of those are taken, it falls back to a suffix built from the current time as HHmmss.
    /// </summary>
    private static string Freiername(string ordner, string wunsch)
    {
        if (!System.IO.File.Exists(System.IO.Path.Combine(ordner, wunsch)))
            return wunsch;
        var stamm = System.IO.Path.GetFileNameWithoutExtension(wunsch);
        var endung = System.IO.Path.GetExtension(wunsch);
        for (var i = 2; i < 1000; i++)
        {
            var name = $"{stamm}-{i}{endung}";
            if (!System.IO.File.Exists(System.IO.Path.Combine(ordner, name)))
                return name;
        }
        return $"{stamm}-{System.DateTime.Now:HHmmss}{endung}";
    }

    /// <summary>
    /// Die Karten stapeln sich in der Reihenfolge ihrer Elemente, nicht in einer
    /// festen. Auch nach einem Umsortieren.
    /// </summary>
    private void BuehneStapeln(Overlaydesign d)
    {
        // Only tiles with a string Tag and a z-index below 40 are restacked; the layout lines
        // (1400) and other higher layers keep their place. Stapelplatz returns 0 to 39, so
        // restacked tiles stay below 40 and can be restacked again.
        foreach (var k in BuehneBausteine.Children.OfType<System.Windows.FrameworkElement>())
        {
            // Nur der Grundstapel (unter 40) folgt der Reihenfolge.
            if (k.Tag is string && System.Windows.Controls.Panel.GetZIndex(k) < 40)
                System.Windows.Controls.Panel.SetZIndex(k, Stapelplatz(d, k));
        }
    }

    /// <summary>
    /// Der Stapelplatz einer Kachel — aus der Reihenfolge der Elemente.
    /// </summary>
    private int Stapelplatz(Overlaydesign d, System.Windows.FrameworkElement kachel)
    {
        // Video and foreign-source tiles always sit at the bottom, at 0.
        if (kachel.Tag is string s && (s.StartsWith(VideoTag, System.StringComparison.Ordinal)
                                         || s.StartsWith(FremdTag, System.StringComparison.Ordinal)))
            return 0;

        var tag = kachel.Tag as string;
        if (tag is null)
            return 0;
        var element = BuehnenElement(d, tag);
        if (element is null)
            return 0;
        // The place is the element's index in d.Elemente plus one, capped at 39. Example: index 0
        // gives 1, index 50 gives 39, and an element that is not in the list gives 0.
        var reihe = d.Elemente.IndexOf(element);
        return reihe < 0 ? 0 : System.Math.Min(39, 1 + reihe);
    }

    /// <summary>Der Knopf oeffnet sein Kontextmenue unter sich.</summary>
    private void RahmenMenue_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Acts only for a Button that has a context menu attached.
        if (sender is not System.Windows.Controls.Button schalter || schalter.ContextMenu is null)
            return;
        // Setting the button as PlacementTarget with Bottom placement opens the menu under the
        // button rather than at the mouse pointer.
        schalter.ContextMenu.PlacementTarget = schalter;
        schalter.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        schalter.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Der Ordner der Rahmen — die Bilder lassen sich also auch von Hand ablegen.
    /// </summary>
    private void RahmenOrdner_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the folder path in the file browser; a failure
            // is reported through Fehler instead of being thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Overlayserver.Ablageordner) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            Fehler("Der Rahmen-Ordner liess sich nicht öffnen", ex);
        }
    }

    /// <summary>
    /// Die Bühne zeigt Bildfüller, Sozialleisten und Markenkarten an denselben Stellen
    /// wie der Stream — verschiebst du sie hier, liegen sie im Fernsehen genau dort.
    /// </summary>
    private void BuehneZeigen()
    {
        // Returns while the stage canvas does not exist yet, so a call made before it is built
        // does nothing.
        if (BuehneBausteine is null)
            return;
        var d = OverlayListe.SelectedItem as Overlaydesign;
        // Every call throws away all stage children and rebuilds them from the design, so nothing
        // drawn earlier survives a redraw.
        BuehneBausteine.Children.Clear();
        if (d is null)
        {
            BuehneRahmen.Source = null;
            return;
        }

        BuehneSpiel.Fill = Streifen();
        // EbenenAbgleichen reports whether it changed the design, and the design is saved only in
        // that case.
        if (Designmodellumzug.EbenenAbgleichen(d))
            OverlayDesignSpeichern(d);

        // An image scene without overlay shows only a plain dark stage, with no frame, tiles or
        // layers.
        var bildSzene = SzeneOhneOverlay(d);
        if (bildSzene)
        {
            BuehneSpiel.Margin = new Thickness(0);
            Buehne.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x12, 0x16, 0x1C));
            BuehneRahmen.Source = null;
            return;
        }

        ZoneZeichnen(d);
        BuehneRahmen.Source = null;
        VideosZeichnen(d);
        EbenenZeichnen(d, false);
        if (!bildSzene)
            FremdeZeichnen(d);

        // Each kind of block starts from its default size. Several kinds replace that size with
        // the design's own measures, mostly halved; for example, a 1280×720 camera frame becomes a
        // 640×360 tile.
        foreach (var art in Bausteine)
        {
            if (!BausteinSichtbar(d, art.Kennung))
                continue;
            // Ticker and title bar are scaled with BuehneX and BuehneY instead of being halved,
            // and the open scene's field is preferred over the design-wide element.
            var (w, h) = (art.Breite, art.Hoehe);
            string inhalt = art.Text;
            // Auf der Bühne genau die Tafel, die im Fernsehen steht.
            if (art.Kennung == "kamera")
            {
                var (rb, rh) = d.Hintergrund.Kamerarahmen();
                (w, h) = (rb / 2.0, rh / 2.0);   // die Tafel im Fernsehen, an der gezogen wird
            }
            if (art.Kennung == "werbung")
            {
                var (_, _, wb, wh) = d.WerbungMasse();
                (w, h) = (wb / 2.0, wh / 2.0);
            }
            if (art.Kennung == "chat")
            {
                var (cb, ch) = d.ChatMasse();
                (w, h) = (cb / 2.0, ch / 2.0);
            }
            if (art.Kennung == "ticker")
            {
                // Auf der Bühne so breit und hoch wie im Fernsehen — mit der
                // Szene aus dem Baukasten darf auch die Größe je Szene sein.
                var (ex, ey) = Overlay.Elementlage.Laufbandmass(SzenenElement(d, "laufband", null) ?? Overlay.Elementlage.Element(d, "laufband", null));
                (w, h) = (ex * BuehneX, ey * BuehneY);
            }
            if (art.Kennung == "titelleiste")
            {
                // Auf der Bühne so lang und so hoch, wie sie im Fernsehen stehen
                // wird.
                var (ex, ey) = Overlay.Elementlage.Titelleistemass(SzenenElement(d, "titelleiste", null) ?? Overlay.Elementlage.Element(d, "titelleiste", null), d);
                (w, h) = (ex * BuehneX, ey * BuehneY);
            }
            // Pause and end cards take their size from their text, and trimmed non-empty text
            // replaces the default tile text.
            if (art.Kennung is "pausenkarte" or "endkarte")
            {
                // Karten wechseln ihre Maße mit dem Text — die Buehne zeigt sie
                // genau so.
                string text = art.Kennung == "pausenkarte" ? d.PausenText : d.EndText;
                var (kb, kh) = d.Kartenmasse(text);
                (w, h) = (kb / 2.0, kh / 2.0);
                if (text.Trim().Length > 0)
                    inhalt = text.Trim();
            }
            // The like/subscribe tile gets a thumbs-up prefix only when at least one symbol is
            // set; a missing Like is treated as empty settings.
            if (art.Kennung == "likeabo")
            {
                // Bühne wie Fernsehen.
                var element = SzenenElement(d, "likeabo", null) ?? Overlay.Elementlage.Element(d, "likeabo", null);   // Baukasten-Felder
                if (element is not null)
                {
                    var (lb, lh) = Overlay.Likeabo.Masse(element);
                    (w, h) = (lb / 2.0, lh / 2.0);
                    inhalt = (Overlay.Likeabo.SymboleVon(element.Like ?? new Overlay.Likeangaben()).Count > 0 ? "👍 " : string.Empty) + Liketext(element);
                }
            }
            // The opacity is 0.96 times the scene field's Deckkraft, so 0.5 gives 0.48; without a
            // scene field the tile keeps the opacity it was built with.
            Border block = Bausteinkachel(d, art.Kennung, inhalt, w, h);
            MitBausteinrahmen(block, d, art.Kennung);
            // Die Deckkraft legt das Feld der geöffneten Szene fest, sofern sie es kennt.
            var (elTyp, elName) = BausteinElement(art.Kennung);
            var szenenElement = SzenenElement(d, elTyp, elName);
            if (szenenElement is not null)
                block.Opacity = 0.96 * szenenElement.Deckkraft;
            BuehneBausteine.Children.Add(block);
            // The tile is positioned only after it is added to the canvas, at the position found
            // by LageVon and with the margin for its kind.
            KachelStellen(block, LageVon(d, art.Kennung), Buehnenrand(art.Kennung));

            // Weitere Vorkommen von Kamera und Logo auf der Bühne mitmalen.
            if (art.Kennung is "kamera" or "logo")
            foreach (
                var weiteres in BuehnenElemente(d)
                    .Where(x => !x.IstEbene && x.Typ == elTyp)
                    .Skip(1))
            {
                // The first field of each camera or logo type is the main tile, so Skip(1) draws
                // only the extra ones. Each copy is tagged WeiteresTag plus its key and gets its
                // own opacity, and it uses its own Lage or else the main tile's position.
                var kopie = Bausteinkachel(d, art.Kennung, inhalt, w, h);
                kopie.Tag = WeiteresTag + weiteres.Kennung;
                kopie.Opacity = 0.96 * weiteres.Deckkraft;
                MitBausteinrahmen(kopie, d, art.Kennung);
                BuehneBausteine.Children.Add(kopie);
                KachelStellen(kopie, weiteres.Lage ?? LageVon(d, art.Kennung), Buehnenrand(art.Kennung));
            }
        }
        // These steps run after all tiles exist so that BuehneStapeln sees every tile. The layout
        // lines and the route card are added before the restacking, but it leaves them alone.
        EbenenZeichnen(d, true);
        LayoutZeichnen(d);
        StreckenkarteZeichnen(d);
        BuehneStapeln(d);
        AuswahlHervorheben();
    }

    /// <summary>
    /// Die Trennlinien des Layouts der Bühnenszene: die Teilungen des Zonenbaums und die Grenzen
    /// der aufgeteilten Zonen. Jede Linie lässt sich ziehen — ein Druck darauf legt sie mit
    /// ihrem Strich in <c>_linieZug</c>.
    /// </summary>
    private void LayoutZeichnen(Overlaydesign d)
    {
        // Without a layout for the stage there are no lines to draw.
        if (BuehnenLayout(d) is not { } layout)
            return;
        var akzent = Pinsel(d.Akzent, "#8B7CF6");
        // The lines combine the divisions of the layout tree with the borders of the zones that
        // the open scene splits.
        var linien = Layoutrechner.Linien(layout)
            .Concat(Layoutrechner.Teillinien(d, layout, _buehnenSzene));
        foreach (var linie in linien)
        {
            // A 7-point strip so the mouse can catch it; the visible line is its middle.
            var strich = new Border
            {
                Tag = linie,
                Width = linie.Senkrecht ? 7 : linie.Bereich.Breite * BuehneX,
                Height = linie.Senkrecht ? linie.Bereich.Hoehe * BuehneY : 7,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = linie.Senkrecht ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS,
                ToolTip = linie.Knoten is null
                    ? Sprachen.Sprache.T("Grenze in «{0}» — ziehen teilt die Zone anders auf", Sprachen.Sprache.T(linie.Zone))
                    : "Trennlinie — ziehen ändert die Grösse der Zonen",
                Child = new Border
                {
                    Background = akzent, Opacity = 0.7, IsHitTestVisible = false,
                    Width = linie.Senkrecht ? 1.5 : double.NaN,
                    Height = linie.Senkrecht ? double.NaN : 1.5,
                },
            };
            // The 7-point strip is shifted by 3.5 so the visible line sits exactly on Lage.
            // Example: a vertical line at Lage 480 with BuehneX 0.5 gets a left edge of 236.5.
            Canvas.SetLeft(strich, linie.Senkrecht ? linie.Lage * BuehneX - 3.5 : linie.Bereich.X * BuehneX);
            Canvas.SetTop(strich, linie.Senkrecht ? linie.Bereich.Y * BuehneY : linie.Lage * BuehneY - 3.5);
            // 1400 keeps the lines above the tiles and below the guides (1500).
            Panel.SetZIndex(strich, 1400);
            // A press stores the line and its strip in `_linieZug` and captures the mouse, so the
            // drag goes on outside the narrow strip; marking the event handled keeps the press
            // from reaching the tiles underneath.
            strich.MouseLeftButtonDown += (_, e) =>
            {
                _linieZug = (linie, strich);
                strich.CaptureMouse();
                e.Handled = true;
            };
            BuehneBausteine.Children.Add(strich);
        }
    }

    /// <summary>
    /// Der Platzhalter der Streckenkarte neben der Kachel der Streckeninfo,
    /// damit man die Lage auf der Bühne sieht.
    /// </summary>
    private void StreckenkarteZeichnen(Sendezentrale.Overlay.Overlaydesign d)
    {
        // The placeholder belongs to the route-info tile tagged "strecke"; if there is no such
        // tile, nothing is drawn.
        var kachel = BuehneBausteine.Children.OfType<Border>()
            .FirstOrDefault(b => b.Tag is string t && t == "strecke");
        if (kachel is null)
            return;
        var (bw, bh) = Kachelmass(kachel);
        var links = Canvas.GetLeft(kachel);
        var oben = Canvas.GetTop(kachel);
        // A tile without a position cannot anchor the card, so nothing is drawn.
        if (double.IsNaN(links) || double.IsNaN(oben))
            return;

        // Unter die Kachel — liegt sie in der unteren Hälfte der Bühne, darüber.
        double karteOben = oben + bh / 2 > 270 ? oben - 180 - 8 : oben + bh + 8;

        // The card is not hit-testable, so it never takes clicks meant for the tiles. Its top is
        // chosen first: if the tile's middle lies below 270, the card goes 188 above it (180 high
        // plus an 8 gap), otherwise 8 below it. Example: top 400 and height 40 give a middle of
        // 420, so the card top is 212.
        var karteKachel = new System.Windows.Controls.Grid
        {
            Width = 230, Height = 180,
            IsHitTestVisible = false, Tag = "streckenkarte",
            ToolTip = "Streckenkarte — bei Terminen mit Strecke"
        };
        karteKachel.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Stroke = Pinsel(d.Akzent, "#8B7CF6"), StrokeThickness = 1,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }, RadiusX = 6, RadiusY = 6,
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 0x12, 0x16, 0x1C))
        });
        karteKachel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Streckenkarte", Foreground = Pinsel(d.Akzent, "#8B7CF6"),
            FontSize = Buehnenschrift(d) * 0.8, Opacity = 0.80,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        // Clamping to 0–730 and 0–360 keeps the 230×180 card inside a 960 by 540 area.
        Canvas.SetLeft(karteKachel, System.Math.Clamp(links, 0, 730));
        Canvas.SetTop(karteKachel, System.Math.Clamp(karteOben, 0, 360));
        BuehneBausteine.Children.Add(karteKachel);
    }

    /// <summary>Ist die geöffnete Szene eine Bild-Szene ohne Overlay?</summary>
    private bool SzeneOhneOverlay(Overlay.Overlaydesign d)
        => _buehnenSzene.Length > 0
            && d.Szenen.FirstOrDefault(s => s.Kennung == _buehnenSzene) is { Rolle: "bild" };

    /// <summary>Die Felder der geöffneten Szene — ohne Szene keine.</summary>
    private System.Collections.Generic.IReadOnlyList<Overlay.Designelement> BuehnenElemente(Overlay.Overlaydesign d)
        => _buehnenSzene.Length > 0
            ? Overlay.Elementliste.InSzene(d.Elemente, _buehnenSzene)
            : System.Array.Empty<Overlay.Designelement>();

    /// <summary>
    /// With a scene open, a block is visible when any field of that scene matches its key. Without
    /// a scene, the first role whose mode equals `_buehnenModus` picks its valid scene, and that
    /// scene's fields decide visibility.
    /// </summary>
    private bool BausteinSichtbar(Overlay.Overlaydesign d, string kennung)
    {
        // Mit Szene: der Stein ist da, wo ein Feld des passenden Typs liegt.
        if (_buehnenSzene.Length > 0)
            return BuehnenElemente(d).Any(e => PasstZuKennung(e, kennung));

        // Ohne Szene: die gültige Szene der Rolle, die zum Bühnenmodus passt.
        var rolle = Overlay.Szenenrollen.Alle.FirstOrDefault(r => Overlay.Szenenrollen.Modus(r.Rolle) == _buehnenModus).Rolle;
        // No matching role, or no valid scene for it, means the block is hidden.
        if (rolle is not null)
        {
            var szene = Overlay.Szenenliste.Gueltige(d.Szenen, rolle);
            if (szene is not null)
                return Overlay.Elementliste.InSzene(d.Elemente, szene.Kennung).Any(e => PasstZuKennung(e, kennung));
        }
        return false;
    }

    /// <summary>Passt ein Element zur Kennung einer Bühnenkachel?</summary>
    private static bool PasstZuKennung(Overlay.Designelement e, string kennung) => kennung switch
    {
        "startkarte" => e.Typ == "text" && e.Name == "Startkarte",
        "pausenkarte" => e.Typ == "text" && e.Name == "Pausentext",
        "endkarte" => e.Typ == "text" && e.Name == "Abschiedstext",
        "sozial" => e.Typ == "sozial",
        "logo" => e.Typ == "logo",
        "kamera" => e.Typ == "kamera",
        "paneel" => e.Typ == "paneel",
        "chat" => e.Typ == "chat",
        "werbung" => e.Typ == "werbung",
        "titelleiste" => e.Typ == "titelleiste",
        "ticker" => e.Typ == "laufband",
        "likeabo" => e.Typ == "likeabo",
        "mitdabei" => e.Typ == "mitdabei",
        "strecke" => e.Typ == "streckeninfo",
        _ => false
    };

    /// <summary>Aus dem Baustein-Kennungswort Element-Typ und Element-Name.</summary>
    private static (string typ, string? name) BausteinElement(string kennung)
        => kennung switch
        {
            "startkarte" => ("text", "Startkarte"),
            "pausenkarte" => ("text", "Pausentext"),
            "endkarte" => ("text", "Abschiedstext"),
            "sozial" => ("sozial", null),
            "logo" => ("logo", null),
            "kamera" => ("kamera", null),
            "werbung" => ("werbung", null),
            "chat" => ("chat", null),
            "ticker" => ("laufband", null),
            "titelleiste" => ("titelleiste", null),
            "likeabo" => ("likeabo", null),
            "mitdabei" => ("mitdabei", null),
            "strecke" => ("streckeninfo", null),
            _ => ("paneel", null)
        };

    /// <summary>
    /// The position is decided in order: the title bar has its own rule; advert and route info fall
    /// back to bottom-left when neither the scene field nor the design element has a Lage; a scene
    /// field with its own Lage comes next; the ticker is placed relative to the title bar; anything
    /// else uses Elementlage.Von. An unknown key is treated as "paneel".
    /// </summary>
    private Lage? LageVon(Overlaydesign d, string kennung)
    {
        var (typ, name) = BausteinElement(kennung);
        // Der Titelbalken hat seine eigene Lage (oben/unten).
        if (kennung == "titelleiste")
            return Overlay.Elementlage.TitelleisteLage(d, SzenenElement(d, typ, name) ?? Overlay.Elementlage.Element(d, typ));
        // Werbung und Streckeninfo ohne eigene Lage: unten links wie im Stream.
        if (kennung is "werbung" or "strecke"
            && SzenenElementMitLage(d, typ, name) is null
            && Overlay.Elementlage.Element(d, typ, name)?.Lage is null)
            return Overlay.Elementlage.UntenLinksWieImStream(d);
        // Only a scene field that has its own Lage wins here; a field without one falls through to
        // the rules below.
        var feld = SzenenElementMitLage(d, typ, name);
        if (feld?.Lage is not null)
            return feld.Lage;

        // Der Ticker richtet sich nach dem Titelbalken, wenn der unten liegt.
        if (kennung == "ticker")
            return Overlay.Elementlage.LaufbandLage(
                Overlay.Elementlage.Element(d, "laufband"),
                _buehnenSzene.Length > 0
                    ? Overlay.Elementlage.TitelleisteUnten(d, _buehnenSzene)
                    : BausteinSichtbar(d, "titelleiste") && !string.Equals(d.TitelleistePosition, "oben", System.StringComparison.OrdinalIgnoreCase),
                Overlay.Elementlage.TitelleisteHoeheIn(d, _buehnenSzene.Length > 0 ? _buehnenSzene : null));
        return Overlay.Elementlage.Von(d, typ, name);
    }

    /// <summary>
    /// Writes a dragged position back to the design.
    /// </summary>
    private void LageSetzen(Overlay.Overlaydesign d, string kennung, Overlay.Lage lage)
    {
        var (typ, name) = BausteinElement(kennung);
        // Mit Szene genau dieses Element.
        var mitSzene = SzenenElement(d, typ, name);
        // When the open scene has a field of its own, separate from the design-wide element, it
        // gets a copy of the Lage so the two never share one object. Otherwise the position is set
        // on the design-wide element.
        if (mitSzene is not null && !ReferenceEquals(mitSzene, Overlay.Elementlage.Element(d, typ, name)))
            // Das Feld der Szene bekommt eine Kopie der Lage.
            mitSzene.Lage = lage.Kopie();
        else
            Overlay.Elementlage.Setzen(d, typ, name, lage);
    }

    /// <summary>Das Feld eines Typs (und Namens) in der geöffneten Szene.</summary>
    private Overlay.Designelement? SzenenElement(Overlay.Overlaydesign d, string typ, string? name)
        => BuehnenElemente(d).FirstOrDefault(e => !e.IstEbene
            && string.Equals(e.Typ, typ, System.StringComparison.OrdinalIgnoreCase)
            && (name is null || string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Returns the scene field only when it has its own Lage; otherwise it returns null, so callers
    /// can fall back to the design-wide position.
    /// </summary>
    private Overlay.Designelement? SzenenElementMitLage(Overlay.Overlaydesign d, string typ, string? name)
    {
        var element = SzenenElement(d, typ, name);
        return element?.Lage is null ? null : element;
    }
}
