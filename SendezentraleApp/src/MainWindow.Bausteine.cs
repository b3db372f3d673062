using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Sendezentrale.Overlay;
using Sendezentrale.Spiele;
using Sendezentrale.Storage;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Ein Baustein als Kachel auf der Bühne.</summary>
    private Border Bausteinkachel(Overlay.Overlaydesign d, string kennung, string text,
        double breite, double hoehe)
    {
        var akzent = Pinsel(d.Akzent, "#E5231F");
        var sozial = kennung == "sozial";
        var breit = kennung is "ticker" or "titelleiste";
        FrameworkElement inhalt = sozial ? Sozialbaustein(d)
            : breit ? new TextBlock
            {
                Text = LeistenBeispiel(d, kennung is "ticker" ? "laufband" : "titelleiste"),
                Margin = new Thickness(10, 0, 10, 0),
                FontSize = Buehnenschrift(d) * (kennung is "ticker" ? 0.9 : 1),
                Foreground = Pinsel(d.Schrift, "#FFFFFF"),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }
            : new TextBlock
            {
                Text = text,
                Margin = new Thickness(6, 4, 6, 4),
                FontSize = Buehnenschrift(d),
                Foreground = Pinsel(d.Schrift, "#FFFFFF"),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };
        // Only these kinds, and the camera when the background reserves a camera share, get a
        // handle; the Grid lets the handle sit beside the content without clipping.
        var anzeige = kennung is "werbung" or "chat" or "ticker" or "titelleiste"
            || (kennung is "kamera" && d.Hintergrund.KameraProzentFuer(1) > 0);
        UIElement bild = inhalt;
        if (anzeige)
        {
            var raster = new Grid { ClipToBounds = false };
            raster.Children.Add(inhalt);
            raster.Children.Add(Griff(d));
            bild = raster;
        }
        var kachel = new Border
        {
            Width = sozial ? double.NaN : breite,
            Height = sozial ? double.NaN : hoehe,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Tag = kennung,
            Background = Pinsel(d.Grundfarbe, "#1B1D22"),
            BorderBrush = akzent,
            // Der Kameraplatz hell umrandet, die Leisten schlank (Vorgabe),
            // die Kästen mit farbigem Oberstreifen.
            BorderThickness = new Thickness(kennung == "kamera" ? 2 : 0,
                breit ? 0 : 3, 0, 0),
            CornerRadius = new CornerRadius(breit ? 0 : 6),
            Opacity = breit ? 0.85 : 0.96,
            Child = bild,
        };
        kachel.MouseLeftButtonDown += Baustein_MouseDown;
        return kachel;
    }

    // Sozialzeile — je Gruppe die Plattformzeichen in ihrer eigenen Farbe,
    // dahinter der Profilname, zwischen den Gruppen etwas Abstand.

    StackPanel Sozialbaustein(Overlay.Overlaydesign d)
    {
        var schrift = Pinsel(d.Schrift, "#FFFFFF");
        var zeile = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(10, 7, 12, 7), VerticalAlignment = VerticalAlignment.Center };
        var stuecke = Sozialzeile.Gruppieren(_sozial);
        // With no platforms a dimmed hint is shown so the tile still has content and size.
        if (stuecke.Count == 0)
            zeile.Children.Add(new TextBlock { Text = "Sozial-Zeile — noch keine Plattform",
                FontSize = Buehnenschrift(d), Foreground = schrift, Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center });
        foreach (var gruppe in stuecke)
        {
            foreach (var plattform in gruppe.Plattformen)
                zeile.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("F0 " + plattform.Zeichen),
                    Fill = Pinsel(plattform.Farbe, "#FFFFFF"),
                    Width = 17, Height = 17, Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            zeile.Children.Add(new TextBlock
            {
                Text = gruppe.Name, FontSize = Buehnenschrift(d), Foreground = schrift,
                Margin = new Thickness(2, 0, gruppe == stuecke[stuecke.Count - 1] ? 0 : 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return zeile;
    }

    /// <summary>Die zeichnerischen Maße einer Bühnenkachel — aus Breite
    /// und Höhe, sonst aus dem gemessenen Umriss.</summary>
    static (double Breite, double Hoehe) Kachelmass(FrameworkElement kachel)
    {
        // A fixed Width and Height win; the social line has NaN for both, so it falls back to its
        // rendered size, and before its first layout to a measure with unlimited space.
        if (!double.IsNaN(kachel.Width) && !double.IsNaN(kachel.Height))
            return (kachel.Width, kachel.Height);
        if (kachel.ActualWidth > 0 && kachel.ActualHeight > 0)
            return (kachel.ActualWidth, kachel.ActualHeight);
        // Measuring with infinite space yields the natural content size, which is what the social
        // line would take on the stage.
        kachel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return (kachel.DesiredSize.Width, kachel.DesiredSize.Height);
    }

    // Abstand vom Bühnenrand in Prozent — die Titelleiste bündig, Leisten
    // und kleine Kästen drei, alles andere vier.
    static double Buehnenrand(string kennung) => kennung switch
    {
        "titelleiste" => 0,
        "logo" or "chat" or "sozial" or "ticker" or "werbung" or "strecke"
            or "likeabo" or "mitdabei" => 3,
        _ => 4,
    };

    /// <summary>Die Kachel auf ihren Bühnenplatz legen — dieselbe
    /// Rechnung wie am Stream: Rand plus der eigene Versatz.</summary>
    static void KachelStellen(FrameworkElement kachel, Overlay.Lage lage, double rand = 4)
    {
        // Stage coordinates are a fixed 960 by 540 grid, so a percentage maps directly: x = 50 on
        // a 200-wide tile gives 480 minus the offset Versatz returns for that position and width.
        var (x, y) = lage.AlsProzent(rand);
        var (breite, hoehe) = Kachelmass(kachel);
        Canvas.SetLeft(kachel,
            Math.Round(960 * x / 100 - Overlay.Lage.Versatz(x, breite)));
        Canvas.SetTop(kachel,
            Math.Round(540 * y / 100 - Overlay.Lage.Versatz(y, hoehe)));
    }

    void Baustein_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border kachel) return;
        // Doppelklick auf einen Baustein öffnet sein Element zum Bearbeiten.
        if (e.ClickCount == 2 && kachel.Tag is string dg
            && OverlayGewaehlt is { } comboD)
        {
            e.Handled = true;
            if (BuehnenElement(comboD, dg) is { } geoeffnet)
                ElementBearbeiten(comboD, geoeffnet);
            else
                Melden("Dieses fremde Overlay hat noch kein Element — «01 Design» neu wählen, dann legt die Sendezentrale es an.");
            return;
        }
        BuehneBausteine.Focusable = true;
        BuehneBausteine.FocusVisualStyle = null;
        BuehneBausteine.Focus();
        _zieht = kachel;
        _griff = e.GetPosition(kachel);
        _zugStart = e.GetPosition(BuehneBausteine);
        _zugBewegt = false;
        _zugDeckkraft = kachel.Opacity;
        kachel.CaptureMouse();
        kachel.Opacity = 0.75;
        e.Handled = true;
    }

    void Buehne_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Line and resize gestures are checked first and end the move handler, so a tile drag
        // cannot run while one of them is active.
        if (LinieZiehen(e) || FreiGroesseZiehen(e))
            return;
        if (GroesseZiehen(e))
            return;
        if (_zieht is null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(BuehneBausteine);
        if (!_zugBewegt)
        {
            // Wackler beim Anklicken bewegen nichts — erst ab ein paar
            // Skaleneinheiten gilt es als Ziehen.
            if ((p - _zugStart).Length < 3) return;
            _zugBewegt = true;
        }
        // Die Kachel darf höchstens zur Hälfte über den Bühnenrand hinaus.
        var (kw, khh) = Kachelmass(_zieht);
        // Clamping to minus half the width and 960 minus half the width lets at most half of the
        // tile leave the stage on either side, whatever the grab point.
        Canvas.SetLeft(_zieht, Math.Clamp(p.X - _griff.X, -kw / 2, 960 - kw / 2));
        Canvas.SetTop(_zieht, Math.Clamp(p.Y - _griff.Y, -khh / 2, 540 - khh / 2));
        FangAnwenden(_zieht);
        if (OverlayGewaehlt is { } comboZ)
            ZielZeigen(comboZ, _zieht, p);
    }

    void Buehne_MouseUp(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Release goes to the same gesture that took the move, in the same order as in the move
        // handler.
        if (LinieLoslassen() || FreiGroesseLoslassen())
            return;
        if (GroesseLoslassen())
            return;
        if (_zieht is null) return;
        // The drag field is cleared before capture is released, because releasing capture can
        // raise further mouse events that must not see a drag still running.
        var kachel = _zieht;
        _zieht = null;
        FanglinienWeg();
        kachel.ReleaseMouseCapture();
        // Without real movement the tile gets back the opacity it had before the press instead of
        // a fixed value.
        if (!_zugBewegt)
        {
            kachel.Opacity = _zugDeckkraft;
            // Ein einfacher Klick verschiebt nichts; im Elemente-Schritt
            // wählt er das Element in der Liste aus, falls es dort liegt.
            if (_designSchritt == 7
                && kachel.Tag is string gk
                && OverlayGewaehlt is { } comboK
                && BuehnenElement(comboK, gk) is { } kel)
            {
                var zeile = ElementListe.Items.OfType<FrameworkElement>()
                    .FirstOrDefault(z => ReferenceEquals(z.Tag, kel));
                if (zeile is not null && ElementListe.SelectedItem != zeile)
                {
                    ElementListe.SelectedItem = zeile;
                    ElementListe.ScrollIntoView(zeile);
                }
            }
            return;
        }

        KachelAblegen(kachel, e.GetPosition(BuehneBausteine), EinrastenGewuenscht);
    }

    /// <summary>Gezogene Kachel ablegen: ihre neue Lage übernehmen und
    /// das Design sichern.</summary>
    void KachelAblegen(Border kachel, Point p, bool einrasten)
    {
        if (OverlayListe.SelectedItem is not Overlay.Overlaydesign d
            || kachel.Tag is not string kennung)
        {
            kachel.Opacity = 0.96;
            return;
        }
        // Each placement path is tried in turn and the first that handles the tile ends the
        // method; the generic percentage placement below is the last resort.
        if (LayoutAblegen(d, kachel, kennung, p, einrasten)) return;
        // Spielzone und Ebenen, Videos und fremde Bausteine legen sich
        // selbst ab.
        if (kennung is "spielzone" || kennung.StartsWith("ebene:", StringComparison.Ordinal))
        {
            // When a self-placing kind reports it did not place the tile, the stage is redrawn so
            // the tile jumps back to its stored position.
            if (!EbeneAbgelegt(d, kachel, kennung)) BuehneZeigen();
            return;
        }
        if (kennung.StartsWith(VideoTag, StringComparison.Ordinal))
        {
            if (!VideoAbgelegt(d, kachel, kennung)) BuehneZeigen();
            return;
        }
        if (FremdAbgelegt(d, kachel, kennung, null)) return;
        if (kennung.StartsWith(WeiteresTag, StringComparison.Ordinal))
        {
            // Weiteres Element: die Lage kommt aus dem Platz der Kachel.
            if (Overlay.Elementliste.Finden(d.Elemente,
                kennung[WeiteresTag.Length..]) is { } hin)
            {
                var (hb, hh) = Kachelmass(kachel);
                // Left and top edges are turned back into percentages on the 960 by 540 stage,
                // with 4 as the margin, the default also used by KachelStellen.
                hin.Lage = Overlay.Lage.AusZug(Overlay.Lage.AusKante(
                    Canvas.GetLeft(kachel), hb, 960),
                    Overlay.Lage.AusKante(Canvas.GetTop(kachel), hh,
                        540), 0, 4);
                OverlayDesignSpeichern(d);
            }
            BuehneZeigen();
            return;
        }
        kachel.Opacity = 0.96;
        var (wa, wah) = Kachelmass(kachel);
        var l0 = Overlay.Lage.AusKante(
            Canvas.GetLeft(kachel), wa, 960);
        var o0 = Overlay.Lage.AusKante(
            Canvas.GetTop(kachel), wah, 540);
        // Sonst: Lage aus den Kanten zurückrechnen, setzen und die Kachel
        // sauber neu stellen.
        var neu = Overlay.Lage.AusZug(l0, o0, 0, 4);
        // Redrawing the tile from the stored position snaps it onto exactly the place the stream
        // would compute, removing rounding left over from the drag.
        LageSetzen(d, kennung, neu);
        KachelStellen(kachel, neu, 4);
        OverlayDesignSpeichern(d);
    }

    /// <summary>Beim Ziehen mit Strg: die Zone unter dem Zeiger hervorheben und mit einem Strich zeigen, wo das
    /// Element zwischen den anderen einrastet.</summary>
    void ZielZeigen(Overlay.Overlaydesign d, Border kachel, Point p)
    {
        ZielWeg();
        if (!EinrastenGewuenscht || kachel.Tag is not string kennung
            || BuehnenElement(d, kennung) is not { Typ: not "fremd" } el
            || BuehnenLayout(d) is not { } l)
            return;
        double x = p.X / BuehneX, y = p.Y / BuehneY;
        if (Layoutrechner.ZoneBei(l, x, y) is not { } zone || Layoutrechner.Zonenflaeche(l, zone) is not { } flaeche)
            return;
        var akzent = Pinsel(d.Akzent, "#8B7CF6");
        // The target catches no mouse input and lies above the tiles but below the guides.
        var ziel = new Border
        {
            Tag = "zonenziel",
            IsHitTestVisible = false,
            Width = flaeche.Breite * BuehneX,
            Height = flaeche.Hoehe * BuehneY,
            BorderBrush = akzent,
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
        };
        Canvas.SetLeft(ziel, flaeche.X * BuehneX);
        Canvas.SetTop(ziel, flaeche.Y * BuehneY);
        Panel.SetZIndex(ziel, 1400);
        BuehneBausteine.Children.Add(ziel);
        if (Layoutrechner.Einfuegestrich(d, el, l, zone, x, y, BuehnenSzeneOderNull() ?? string.Empty) is not { } strich)
            return;
        // A wide zone lays its parts side by side, so the stroke stands upright there.
        var einfuegen = new Border
        {
            Tag = "zonenziel",
            IsHitTestVisible = false,
            Background = akzent,
            Width = strich.Senkrecht ? 3 : strich.Bereich.Breite * BuehneX,
            Height = strich.Senkrecht ? strich.Bereich.Hoehe * BuehneY : 3,
        };
        Canvas.SetLeft(einfuegen, strich.Senkrecht ? strich.Lage * BuehneX - 1.5 : strich.Bereich.X * BuehneX);
        Canvas.SetTop(einfuegen, strich.Senkrecht ? strich.Bereich.Y * BuehneY : strich.Lage * BuehneY - 1.5);
        Panel.SetZIndex(einfuegen, 1401);
        BuehneBausteine.Children.Add(einfuegen);
    }

    /// <summary>Nimmt das Zonenziel wieder von der Bühne.</summary>
    void ZielWeg()
    {
        foreach (var alt in BuehneBausteine.Children.OfType<Border>()
                     .Where(b => b.Tag is string t && t == "zonenziel").ToList())
            BuehneBausteine.Children.Remove(alt);
    }

    /// <summary>Eine Kachel im Layout der Bühne ablegen: mit Strg rastet sie in die Zone unter dem Zeiger ein,
    /// sonst liegt ein Element mit Platz im Layout danach frei, wo die Kachel steht. Elemente ohne Platz und
    /// ohne Strg folgen weiter ihrer Lage — dann <c>false</c>.</summary>
    bool LayoutAblegen(Overlay.Overlaydesign d, Border kachel, string kennung, Point p, bool einrasten)
    {
        ZielWeg();
        if (BuehnenElement(d, kennung) is not { Typ: not "fremd" } el || BuehnenLayout(d) is not { } l)
            return false;
        string szene = BuehnenSzeneOderNull() ?? string.Empty;
        if (einrasten && Layoutrechner.ZoneBei(l, p.X / BuehneX, p.Y / BuehneY) is { } zone)
        {
            Layoutrechner.EinrastenBei(d, el, l, zone, p.X / BuehneX, p.Y / BuehneY, szene);
            Melden(Sprache.T("«{0}» ist in die Zone «{1}» eingerastet.", Elementname(el), Sprache.T(zone)));
        }
        else if (Layoutrechner.Platz(el, l) is not null)
        {
            var (b, h) = Kachelmass(kachel);
            Layoutrechner.FreiLegen(el, l, new Rechteck(Canvas.GetLeft(kachel) / BuehneX, Canvas.GetTop(kachel) / BuehneY,
                b / BuehneX, h / BuehneY));
        }
        else
        {
            return false;
        }
        ElementGelegt(d, el);
        return true;
    }

    /// <summary>Ein Element liegt neu im Layout: die Spielzone folgt dem Spiel-Element, das Design wird gesichert,
    /// die Bühne neu gezeichnet, und ist das Element gewählt, zeigt sein Platz den neuen Stand.</summary>
    void ElementGelegt(Overlay.Overlaydesign d, Designelement el)
    {
        // The game zone of the design follows the game element.
        if (el.Typ == "spiel")
            Layoutrechner.SpielzoneNachziehen(d);
        OverlayDesignSpeichern(d);
        BuehneZeigen();
        if (ReferenceEquals(ElementAusAuswahl(), el))
            ElementPlatzZeigen(d, el);
    }

    /// <summary>Zieht die gegriffene Trennlinie des Layouts mit; übernommen wird sie beim Loslassen.</summary>
    bool LinieZiehen(MouseEventArgs e)
    {
        if (_linieZug is not { } zug)
            return false;
        // With the button already up the move is still claimed, so the release handler takes over.
        if (e.LeftButton != MouseButtonState.Pressed)
            return true;
        var p = e.GetPosition(BuehneBausteine);
        var bereich = zug.Linie.Bereich;
        var (sb, sh) = Kachelmass(zug.Strich);
        // The line stays inside its region, at least the minimum share away from either side.
        if (zug.Linie.Senkrecht)
        {
            double rand = bereich.Breite * Layoutrechner.Mindestanteil / 100;
            double x = Math.Clamp(p.X / BuehneX, bereich.X + rand, bereich.Rechts - rand);
            Canvas.SetLeft(zug.Strich, x * BuehneX - sb / 2);
        }
        else
        {
            double rand = bereich.Hoehe * Layoutrechner.Mindestanteil / 100;
            double y = Math.Clamp(p.Y / BuehneY, bereich.Y + rand, bereich.Unten - rand);
            Canvas.SetTop(zug.Strich, y * BuehneY - sh / 2);
        }
        return true;
    }

    /// <summary>Die Trennlinie losgelassen: ihre Lage kommt ins Layout — eine Linie des Zonenbaums oder eine
    /// Grenze zwischen den Teilen einer Zone —, das Design wird gesichert und die Bühne neu gezeichnet.</summary>
    bool LinieLoslassen()
    {
        if (_linieZug is not { } zug)
            return false;
        _linieZug = null;
        Mouse.Capture(null);
        if (OverlayGewaehlt is not { } d || BuehnenLayout(d) is not { } l)
            return true;
        var (sb, sh) = Kachelmass(zug.Strich);
        double lage = zug.Linie.Senkrecht
            ? (Canvas.GetLeft(zug.Strich) + sb / 2) / BuehneX
            : (Canvas.GetTop(zug.Strich) + sh / 2) / BuehneY;
        // Tree lines carry no zone; the borders between the parts of a zone carry it.
        if (zug.Linie.Zone.Length > 0)
            Layoutrechner.TeillinieSetzen(d, l, zug.Linie, lage, BuehnenSzeneOderNull() ?? string.Empty);
        else
            Layoutrechner.LinieSetzen(zug.Linie, lage);
        Layoutrechner.SpielzoneNachziehen(d);
        OverlayDesignSpeichern(d);
        BuehneZeigen();
        return true;
    }

    /// <summary>Zieht am Griff eines frei liegenden Elements seine Grösse auf; übernommen wird sie beim Loslassen.</summary>
    bool FreiGroesseZiehen(MouseEventArgs e)
    {
        if (_freiGroesse is not { } zug)
            return false;
        if (e.LeftButton != MouseButtonState.Pressed)
            return true;
        var p = e.GetPosition(BuehneBausteine);
        // The rectangle before the drag is in percent of the canvas; the new size is at least two
        // percent either way and never reaches past the stage.
        zug.Kachel.Width = Math.Clamp(zug.Vorher.Breite * BuehneX + p.X - zug.Start.X, 2 * BuehneX, (100 - zug.Vorher.X) * BuehneX);
        zug.Kachel.Height = Math.Clamp(zug.Vorher.Hoehe * BuehneY + p.Y - zug.Start.Y, 2 * BuehneY, (100 - zug.Vorher.Y) * BuehneY);
        return true;
    }

    /// <summary>Den Griff losgelassen: das Element liegt mit der neuen Grösse frei im Layout.</summary>
    bool FreiGroesseLoslassen()
    {
        if (_freiGroesse is not { } zug)
            return false;
        _freiGroesse = null;
        Mouse.Capture(null);
        if (OverlayGewaehlt is not { } d || zug.Kachel.Tag is not string kennung
            || BuehnenElement(d, kennung) is not { } el || BuehnenLayout(d) is not { } l)
            return true;
        // The element keeps its place; only its size follows the handle.
        var (b, h) = Kachelmass(zug.Kachel);
        Layoutrechner.FreiLegen(el, l, zug.Vorher with { Breite = b / BuehneX, Hoehe = h / BuehneY });
        ElementGelegt(d, el);
        return true;
    }

    void Vorlage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border kachel || kachel.Tag is not string kennung
            || OverlayListe.SelectedItem is not Overlay.Overlaydesign d) return;
        var stil = Overlay.Overlaygalerie.Finden(kennung);
        if (stil is null) return;
        Overlay.Overlaygalerie.Anwenden(d, stil);
        OverlayDesignSpeichern(d);
        OverlayFelderZeigen(d);
        BuehneZeigen();
        Melden(Sprache.T("Vorlage «{0}» übernommen.", Sprache.T(stil.Name)));
    }

    /// <summary>Das Design am Datenträger sichern und im Verlauf
    /// merken.</summary>
    void OverlayDesignSpeichern(Overlay.Overlaydesign d)
    {
        try
        {
            // Ist der Name des gewählten Designs nur im Feld geändert, noch
            // nicht umbenannt, wird unter dem bisherigen Anzeigenamen
            // gesichert.
            if (ReferenceEquals(d, OverlayGewaehlt)
                && _designAnzeigename.Length > 0
                && !string.Equals(Overlay.Overlaydesign.Dateikennung(d.Name),
                    _designDateiname, StringComparison.Ordinal))
            {
                // The name is swapped in only for the save and restored in finally, so a failing
                // save still leaves the edited field text on the design.
                var vorher = d.Name;
                d.Name = _designAnzeigename;
                try { _overlayAblage.Speichern(d); }
                finally { d.Name = vorher; }
                VerlaufMerken(d);
                return;
            }
            _overlayAblage.Speichern(d);
            VerlaufMerken(d);
        }
        catch (Exception x)
        {
            Melden(Sprache.T("Overlay liess sich nicht sichern: {0}", x.Message));
        }
    }

    /// <summary>Umbenennen ist ein eigener Lauf: die neue Datei muss ihren
    /// Namen haben, bevor die alte weggeht — sonst bleibt bei einem
    /// Absturz dazwischen gar keine übrig.</summary>
    void DesignUmbenennenSpeichern(Overlay.Overlaydesign d)
    {
        // The new name is saved and the history entry moved before the old file is deleted, so a
        // failure part-way leaves the design under at least one name; the delete is skipped when
        // the old name was empty or the file identifier did not change.
        var vorher = _designDateiname;
        _designDateiname = Overlay.Overlaydesign.Dateikennung(d.Name);
        _designAnzeigename = d.Name;
        _overlayAblage.Speichern(d);
        _verlauf.Umbenennen(vorher, _designDateiname);
        if (vorher.Length > 0 && !string.Equals(vorher, _designDateiname,
            StringComparison.Ordinal))
        {
            _overlayAblage.Loeschen(new Overlay.Overlaydesign { Name = vorher });
            _overlayAblage.Umbenannt(vorher, d.Name);
        }
    }

    void OverlayFelderZeigen(Overlay.Overlaydesign d)
    {
        FelderAusOverlay(d);
    }

    private static SolidColorBrush Pinsel(string hex, string sonst)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            // Any unreadable colour falls back to the given default; that default itself must
            // always parse.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(sonst));
        }
    }

    /// <summary>
    /// Schräg gestreifter Kachelhintergrund.
    /// </summary>
    private static Brush Streifen()
    {
        var streifen = new System.Windows.Media.GeometryDrawing
        {
            Brush = new SolidColorBrush(Color.FromRgb(0x22, 0x2A, 0x33)),
            Geometry = new RectangleGeometry(new Rect(0, 0, 18, 36)),
        };
        var gruppe = new System.Windows.Media.DrawingGroup();
        gruppe.Children.Add(new System.Windows.Media.GeometryDrawing
        {
            Brush = new SolidColorBrush(Color.FromRgb(0x1A, 0x21, 0x28)),
            Geometry = new RectangleGeometry(new Rect(0, 0, 36, 36)),
        });
        gruppe.Children.Add(streifen);
        var kachel = new DrawingBrush(gruppe)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 36, 36),
            ViewportUnits = BrushMappingMode.Absolute,
            Transform = new RotateTransform(35),
        };
        return kachel;
    }
    static string Liketext(Overlay.Designelement el)
    {
        var t = Overlay.Likeabo.Anzeigetext(el);
        // Only the built-in default text is translated; text the user typed is shown as is.
        return t == "Like & Abo nicht vergessen!" ? Sprache.T(t) : t;
    }

    static string Logoordner => Path.Combine(Ablage.Ordner, "logos");

    /// <summary>
    /// Was dieser Rechner kennt — Schriften, Spiele, Kameras und das
    /// eigene Logo — zum Abgleich beim Einspielen eines Pakets.
    /// </summary>
    private Designpaket.Rechnerlage Rechnerlage()
    {
        var schriften = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var familie in Fonts.SystemFontFamilies)
        {
            schriften.Add(familie.Source);
            foreach (var name in familie.FamilyNames.Values) schriften.Add(name);
        }
        var spiele = Spielevorrat.Alle.Select(s => s.Name.Trim())
            .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new Designpaket.Rechnerlage
        {
            KameraQuelle = _einstellungen.KameraQuelle.Trim(),
            Kameras = _einstellungen.Kameras.Select(k => k.Name.Trim())
                .Where(n => n.Length > 0).ToList(),
            EigenesLogo = _einstellungen.ThumbnailLogo.Trim(),
            SchriftDa = schriften.Count > 0 ? schriften.Contains : null,
            SpielBekannt = spiele.Count > 0 ? spiele.Contains : null,
        };
    }

    /// <summary>
    /// Der eingetragene Ordner für Streaming-Bilder — fehlt er, wird ein
    /// Vorschlag in der Ablage angelegt und in den Einstellungen
    /// eingetragen.
    /// </summary>
    private (string Ordner, bool Neu) StreamingordnerFuerImport()
    {
        var festgelegt = _einstellungen.StreamingOrdner.Trim();
        // A configured folder is created if it is gone and is never replaced by the suggestion.
        if (festgelegt.Length > 0)
        {
            Directory.CreateDirectory(festgelegt);
            return (festgelegt, false);
        }
        var vorschlag = Path.Combine(Ablage.Ordner, "Streaming");
        Directory.CreateDirectory(vorschlag);
        _einstellungen.StreamingOrdner = vorschlag;
        EinstellungenSichern();
        return (vorschlag, true);
    }

    /// <summary>
    /// Das gewählte Design als Paketdatei sichern.
    /// </summary>
    private async void PaketSichern_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } d)
        {
            Melden("Erst ein Design wählen.");
            return;
        }
        // Erst die Felder übernehmen und sichern, dann packen.
        OverlayAusFeldern(d);
        OverlayDesignSpeichern(d);
        var dlg = new SaveFileDialog
        {
            Title = Sprache.T("Design als Paket sichern"),
            Filter = Sprache.T("Design-Paket (*{0})|*{0}", ".sendedesign"),
            FileName = Overlay.Overlaydesign.Dateikennung(d.Name) + ".sendedesign",
        };
        if (dlg.ShowDialog(this) != true) return;
        var datei = dlg.FileName;
        // The package is built from a copy, so edits made while the background task runs do not
        // reach it.
        var stand = d.Kopie(d.Name, d.Spiel);
        Melden(Sprache.T("Paket «{0}» wird geschrieben …", Path.GetFileName(datei)));
        try
        {
            var bericht = await Task.Run(() =>
                Designpaket.Packen(stand, Overlayserver.Rahmenordner, datei));
            Melden(Sprache.T("Paket «{0}» gesichert: {1}", Path.GetFileName(datei), bericht.Klartext));
            foreach (var hinweis in bericht.Hinweise)
                RegieMelden(Sprache.T("Design-Paket: {0}", hinweis));
        }
        catch (Exception ex) { Fehler("Das Paket liess sich nicht schreiben", ex); }
    }

    /// <summary>
    /// Eine Paketdatei als Design einspielen — Rahmen, Logos und
    /// Streaming-Bilder gehen in ihre Ordner.
    /// </summary>
    private async void PaketEinspielen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Sprache.T("Design-Paket einspielen"),
            Filter = Sprache.T("Design-Paket (*{0})|*{0}|Alle Dateien|*.*", ".sendedesign"),
        };
        if (dlg.ShowDialog(this) != true) return;
        var datei = dlg.FileName;
        try
        {
            var (streaming, neu) = StreamingordnerFuerImport();
            var ziele = new Designpaket.Zielordner(
                Overlayserver.Rahmenordner, Logoordner, streaming);
            var rechner = Rechnerlage();
            // Existing design names are passed in so the import can avoid name clashes with them.
            var namen = _overlays.Select(o => o.Name).ToList();
            Melden(Sprache.T("Paket «{0}» wird eingespielt …", Path.GetFileName(datei)));
            var erg = await Task.Run(() => Designpaket.Einspielen(datei, ziele, namen, rechner));
            // A newly created streaming folder is added to the import record so the user sees that
            // the settings changed.
            if (neu)
                erg.Protokoll.Angepasst(Sprache.T("Streaming-Ordner"),
                    Sprache.T("(keiner eingetragen)"),
                    Sprache.T("{0} (angelegt und in den Einstellungen eingetragen)", streaming),
                    "", 0, "");
            // The imported design is saved before the list reloads, so the reload finds it and
            // selects it by name.
            _overlayAblage.Speichern(erg.Design);
            OverlaysLaden(erg.Design.Name);
            ProtokollAblegen(erg.Protokoll, Sprache.T("Design «{0}» eingespielt",
                erg.Design.Name));
        }
        catch (Exception ex) { Fehler("Das Paket liess sich nicht einspielen", ex); }
    }
}
