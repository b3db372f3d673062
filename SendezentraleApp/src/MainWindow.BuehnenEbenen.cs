using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>Die Spielzone des Designs, wie die Bühne sie zeigt: in die Leinwand gebracht; ohne
    /// Zone oder bei einer, die die ganze Leinwand füllt, null.</summary>
    private static Zone? BuehnenSpielzone(Overlaydesign d) => Sammlungsbau.Spielzone(d);

    /// <summary>Der Name eines Elements in Meldungen: sein Name, sonst Datei, Text oder Art.</summary>
    private static string Elementname(Designelement el) => el.Anzeigename;

    /// <summary>Zeichnet die Spielzone als Randlinie und deckt den Hintergrund ausserhalb mit der
    /// Modellfarbe zu, wenn die Zone das verlangt.</summary>
    private void ZoneZeichnen(Overlaydesign d)
    {
        var zone = BuehnenSpielzone(d);
        if (zone is null)
        {
            // Ohne Spielzone zeigt die Bühne das Overlay ganz.
            BuehneSpiel.Margin = new Thickness(0);
            Buehne.Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1C));
            return;
        }
        // Zone values are percentages; the stage is 960×540, half of a 1920×1080 frame. Example: X
        // = 25 gives 240.
        var x = 960 * zone.X / 100;
        var y = 540 * zone.Y / 100;
        var b = 960 * zone.Breite / 100;
        var h = 540 * zone.Hoehe / 100;
        // Right and bottom margins are clamped at 0 so a zone extending past the edge cannot
        // produce negative margins.
        BuehneSpiel.Margin = new Thickness(x, y, Math.Max(0, 960 - x - b), Math.Max(0, 540 - y - h));
        Buehne.Background = zone.RestFuellen ? Pinsel(d.Grundfarbe, "#1B1D22") : new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1C));

        var rahmen = new Border
        {
            Width = b,
            Height = h,
            Tag = "spielzone",
            Cursor = Cursors.SizeAll,

            // Die Maus greift die Zone auch im Innern, die Vorschau sieht das Tuch darunter.
            Background = Brushes.Transparent,
            BorderBrush = Pinsel(d.Akzent, "#E5231F"),
            BorderThickness = new Thickness(0),
        };
        var innen = new Grid();
        innen.Children.Add(new Rectangle
        {
            Stroke = Pinsel(d.Akzent, "#E5231F"),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 5, 3 },
            RadiusX = 4,
            RadiusY = 4,
            Opacity = 0.8,
            IsHitTestVisible = false,
        });
        innen.Children.Add(new TextBlock
        {
            Text = "Spiel",
            FontSize = 11,
            Foreground = Pinsel(d.Akzent, "#E5231F"),
            Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 5, 0, 0),
            IsHitTestVisible = false,
        });
        innen.Children.Add(Griff(d));
        rahmen.Child = innen;
        rahmen.MouseLeftButtonDown += Baustein_MouseDown;
        Canvas.SetLeft(rahmen, x);
        Canvas.SetTop(rahmen, y);
        BuehneBausteine.Children.Add(rahmen);
    }

    /// <summary>Der Griff am Eck einer Kachel: kein Baustein, nur die Grösse zieht er.</summary>
    private Border Griff(Overlaydesign d)
    {
        var griff = new Border
        {
            Width = 11,
            Height = 11,
            Background = Pinsel(d.Akzent, "#E5231F"),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE,
            Margin = new Thickness(0, 0, -4, -4),
            ToolTip = "Grösse ändern",
        };
        griff.MouseLeftButtonDown += Griff_MouseDown;
        return griff;
    }

    /// <summary>Zeichnet die benutzereigenen Ebenen der gewünschten Seite (vorne oder hinten) auf die Bühne;
    /// mit gewählter Szene nur die Ebenen, die sie enthält.</summary>
    private void EbenenZeichnen(Overlaydesign d, bool vorne)
    {
        var inSzene = EbenenInSzene(d);
        for (var i = 0; i < d.Ebenen.Count; i++)
        {
            var e = d.Ebenen[i];
            // With a scene selected, only the scene's layers that can be drawn pass; otherwise
            // every usable layer visible in the current stage mode passes.
            if (e.Vorne != vorne || (inSzene is not null ? !inSzene.Contains(e.Kennung) || !e.Zeichenbar() : !e.Taugt() || !e.SichtbarIn(_buehnenModus)))
            {
                continue;
            }
            if (Ebenenkachel(d, e, i) is { } kachel)
            {
                BuehneBausteine.Children.Add(kachel);
            }
        }
    }

    /// <summary>Die Kennungen der Ebenen, die die gewählte Szene enthält; ohne Szene null (alle).</summary>
    private System.Collections.Generic.HashSet<string>? EbenenInSzene(Overlaydesign d) =>
        _buehnenSzene.Length <= 0
            ? null
            : new System.Collections.Generic.HashSet<string>(
                BuehnenElemente(d).Where(x => x.IstEbene).Select(x => x.EbenenKennung), StringComparer.Ordinal);

    /// <summary>Die Kachel einer benutzereigenen Ebene: Text, Form oder Bild in ihrer Grösse, an ihrer Lage
    /// (sonst mittig). Eine gesperrte Ebene zeigt keinen Griff und lässt sich nicht greifen; fehlt ihr Bild,
    /// steht eine Warnkachel da.</summary>
    private FrameworkElement? Ebenenkachel(Overlaydesign d, Ebene e, int index)
    {
        var bearbeitung = Rahmenbild.Bearbeitung.Fuer(e, d.Akzent);
        // Full-area frames and tiles without a size keep the default processing; a sized frame is
        // processed at full-frame pixels (1920×1080 scale).
        if (e.IstRahmen && !e.Vollflaechig && e.Breite > 0 && e.Hoehe > 0)
        {
            // Der Rahmen wird für das Seitenverhältnis der Kachel bearbeitet.
            bearbeitung = bearbeitung.Fuer(1920 * e.Breite / 100, 1080 * e.Hoehe / 100);
        }
        var farbe = Pinsel(e.Farbe.Trim().Length > 0 ? e.Farbe : d.Akzent, "#E5231F");
        var gewaehlt = EbeneGewaehlt == e;
        UIElement inhalt;
        double breite, hoehe;
        if (e.Vollflaechig)
        {
            var bild = RahmenbildLaden(e.Datei, bearbeitung);
            if (bild is null)
            {
                return Fehlkachel(e, index, 960, 540, 0, 0);
            }
            // A full-area layer covers the whole stage and has no handle, so it cannot be picked
            // or resized.
            var bg = new Image { Source = bild, Width = 960, Height = 540, Stretch = Stretch.Fill, Opacity = e.Deckkraft, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(e.Spiegeln ? -1 : 1, e.SpiegelnSenkrecht ? -1 : 1) };
            Canvas.SetLeft(bg, 0);
            Canvas.SetTop(bg, 0);
            return bg;
        }
        breite = double.NaN;
        hoehe = double.NaN;
        if (e.IstText)
        {
            // Font sizes are stored at full frame and halved for the half-size stage; the design's
            // default is doubled first so that it ends up unchanged.
            var schrift = (e.Schriftgroesse > 0 ? e.Schriftgroesse : d.Schriftgroesse * 2) / 2d;
            inhalt = new TextBlock { Text = e.Text, FontSize = Math.Clamp(schrift, 4, 120), FontWeight = FontWeights.ExtraBold, Foreground = farbe, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        }
        else if (e.IstForm)
        {
            var form = Formen.Sicher(e.Form);
            breite = (e.Breite > 0 ? e.Breite : form == "kreis" ? 10 : 20) * BuehneX;
            // Without a stored height, a line is 3 high, a circle as high as it is wide, and any
            // other shape 540/12.5 = 43.2.
            hoehe = e.Hoehe > 0 ? e.Hoehe * BuehneY : form == "linie" ? 3 : form == "kreis" ? breite : (540 / 12.5d);
            var pinsel = form == "verlauf" ? (Brush)new LinearGradientBrush(farbe.Color, Colors.Transparent, 0) : farbe;
            Shape figur = form == "kreis"
                ? new Ellipse { Fill = pinsel }
                : new Rectangle { Fill = pinsel, RadiusX = form == "rechteck" ? 3 : 0, RadiusY = form == "rechteck" ? 3 : 0 };
            inhalt = figur;
        }
        else
        {
            var bild = RahmenbildLaden(e.Datei, bearbeitung);
            if (bild is null)
            {
                return Fehlkachel(e, index, 120, 60, 0, 0);
            }
            // An image with zero pixel height falls back to a 16:9 ratio instead of dividing by
            // zero.
            var seite = bild.PixelHeight > 0 ? (double)bild.PixelWidth / bild.PixelHeight : 16d / 9;
            breite = e.Breite > 0 ? e.Breite * BuehneX : Math.Min(960, bild.PixelWidth / 2.0 * (bild.DecodePixelWidth > 0 ? 1 : 1));
            hoehe = e.Hoehe > 0 ? e.Hoehe * BuehneY : breite / seite;
            inhalt = new Image { Source = bild, Stretch = Stretch.Fill };
        }
        var inhaltGrid = new Grid { ClipToBounds = false };
        inhaltGrid.Children.Add(inhalt);
        // A locked layer gets no handle and IsHitTestVisible false, so it can neither be moved nor
        // resized.
        if (!e.Gesperrt)
        {
            inhaltGrid.Children.Add(Griff(d));
        }
        var kachel = new Border { Width = breite, Height = hoehe, Tag = "ebene:" + index, Cursor = e.Gesperrt ? Cursors.Arrow : Cursors.SizeAll, Opacity = e.Deckkraft, Background = Brushes.Transparent, BorderBrush = gewaehlt ? (Brush)FindResource("AccentBrush") : Brushes.Transparent, BorderThickness = new Thickness(1), IsHitTestVisible = !e.Gesperrt, Child = inhaltGrid, RenderTransformOrigin = new Point(0.5, 0.5) };
        var dreh = new TransformGroup();
        dreh.Children.Add(new ScaleTransform(e.Spiegeln ? -1 : 1, e.SpiegelnSenkrecht ? -1 : 1));
        dreh.Children.Add(new RotateTransform(e.Drehung));
        kachel.RenderTransform = dreh;
        kachel.MouseLeftButtonDown += Baustein_MouseDown;
        // A layer without a stored position is centered.
        KachelStellen(kachel, e.Lage ?? new Lage { Anker = "mitte" }, 3);
        return kachel;
    }

    /// <summary>Die Warnkachel mit dem Dateinamen, wenn das Bild nicht im Rahmen-Ordner liegt: vollflächig
    /// an x/y gesetzt, sonst nach der Lage der Ebene.</summary>
    private Border Fehlkachel(Ebene e, int index, double b, double h, double x, double y)
    {
        var kachel = new Border
        {
            Width = b,
            Height = h,
            Tag = "ebene:" + index,
            BorderBrush = (Brush)FindResource("WarnBrush"),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Child = new TextBlock { Text = T("⚠ {0} fehlt im Rahmen-Ordner", e.Dateiname()), FontSize = 10, Foreground = (Brush)FindResource("WarnBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap },
        };
        kachel.MouseLeftButtonDown += Baustein_MouseDown;
        if (e.Vollflaechig)
        {
            Canvas.SetLeft(kachel, x);
            Canvas.SetTop(kachel, y);
        }
        else
        {
            KachelStellen(kachel, e.Lage ?? new Lage { Anker = "mitte" }, 3);
        }
        return kachel;
    }

    /// <summary>Legt das Rahmenbild eines Bausteins über seine Kachel: der Inhalt wird auf die Kachel
    /// beschnitten, das Bild ragt um den Überstand über ihren Rand hinaus und fängt keine Maus.</summary>
    private void MitBausteinrahmen(Border kachel, Overlaydesign d, string kennung)
    {
        var rahmen = d.RahmenFuer(kennung);
        if (rahmen is null)
        {
            return;
        }
        var (b, h) = Rahmenbausteine.Mass(kennung, d);
        // The overhang is held between 0 and 60 percent on each side; at 20 the frame image is 1.4
        // times the element.
        var breite = 1 + 2 * Math.Clamp(rahmen.Ueberstand, 0, 60) / 100;
        var bild = RahmenbildLaden(rahmen.Datei, Rahmenbild.Bearbeitung.Fuer(rahmen, d.Akzent).Fuer(b * breite, h * breite));
        if (bild is null)
        {
            return;
        }
        var (bb, hb) = Kachelmass(kachel);
        var ueber = Math.Clamp(rahmen.Ueberstand, 0, 60) / 100;
        var radius = kachel.CornerRadius.TopLeft;
        // Clipping to the tile's rounded rectangle keeps the content inside, while the frame
        // image, placed with negative margins in an unclipped grid, reaches past the edge.
        kachel.Clip = new RectangleGeometry(new Rect(0, 0, bb, hb), radius, radius);
        var inhalt = kachel.Child;
        // The child is detached first because an element cannot have two parents when it goes into
        // the new grid.
        kachel.Child = null;
        var grid = new Grid { ClipToBounds = false };
        grid.Children.Add(inhalt);
        grid.Children.Add(new Image
        {
            Source = bild,
            Stretch = Stretch.Fill,
            Opacity = rahmen.Deckkraft,
            IsHitTestVisible = false,
            Width = bb * (1 + 2 * ueber),
            Height = hb * (1 + 2 * ueber),
            Margin = new Thickness(-bb * ueber, -hb * ueber, -bb * ueber, -hb * ueber),
        });
        kachel.Child = grid;
    }

    /// <summary>Beginnt am Griff das Ziehen der Grösse seiner Kachel.</summary>
    private void Griff_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border griff)
        {
            return;
        }
        var kachel = FindeKachel(griff);
        if (kachel is null)
        {
            return;
        }
        _groesseKachel = kachel;
        _groesseStart = e.GetPosition(BuehneBausteine);
        _groesseVorher = Kachelmass(kachel);
        griff.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>Den Kachelvorfahren finden — der Griff selbst ist kein Baustein, die Kachel liegt über ihm im Baum.</summary>
    private static Border? FindeKachel(DependencyObject von)
    {
        // Searching starts at the parent: the handle is itself a Border, and the first tagged
        // Border above it is taken as the tile.
        for (var p = VisualTreeHelper.GetParent(von); p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is Border b && b.Tag is string _)
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>Zeigt die gezogene Grösse an der Kachel; übernommen wird sie beim Loslassen der Maus.
    /// Bilder, Texte, Videos, fremde Bausteine und die Kamera halten ihr Seitenverhältnis.</summary>
    private bool GroesseZiehen(MouseEventArgs e)
    {
        if (_groesseKachel is null)
        {
            return false;
        }
        // With the button already up (released outside the window, for example), the move is still
        // claimed as handled but the size is left as it is, so the release handler takes over.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return true;
        }
        var jetzt = e.GetPosition(BuehneBausteine);
        var b = jetzt.X - _groesseStart.X;
        var h = jetzt.Y - _groesseStart.Y;
        // Width stays between 16 and 960, height between 8 and 540, so a tile can never shrink to
        // nothing or grow beyond the stage.
        var breite = Math.Clamp(_groesseVorher.Item1 + b, 16, 960);
        var hoehe = Math.Clamp(_groesseVorher.Item2 + h, 8, 540);
        // Image and text layers keep the height-to-width ratio they had when the drag started;
        // only the horizontal mouse movement counts. Example: 200×100 dragged to width 300 gives
        // height 150.
        if (_groesseKachel.Tag is string t && t.StartsWith("ebene:", StringComparison.Ordinal)
            && OverlayGewaehlt is { } dm && int.TryParse(t["ebene:".Length..], out var i)
            && i >= 0 && i < dm.Ebenen.Count && (dm.Ebenen[i].BrauchtDatei || dm.Ebenen[i].IstText))
        {
            // Math.Max(1, …) keeps a zero starting width from dividing by zero.
            hoehe = _groesseVorher.Item2 * breite / Math.Max(1, _groesseVorher.Item1);
        }
        if (_groesseKachel.Tag is string tv && (tv.StartsWith(VideoTag, StringComparison.Ordinal)
            || tv.StartsWith(FremdTag, StringComparison.Ordinal)))
        {
            hoehe = _groesseVorher.Item2 * breite / Math.Max(1, _groesseVorher.Item1);
        }
        if (_groesseKachel.Tag is string tw && tw == "werbung" && OverlayGewaehlt is { } dw)
        {
            var (wx, wy, wx2, wy2) = dw.WerbungMasse();
            // The stage shows the frame at half scale, so the tile width is doubled before the
            // fixed part of the ad measure is taken off; below 80 the ad width is held at 80.
            var wb = Math.Max(80, breite * 2 - (wx2 - wx));
            hoehe = (wy2 - wy + wy * wb / Math.Max(1, wx)) / 2;
        }
        if (_groesseKachel.Tag is string tk && IstKamerakachel(tk))
        {
            // Keine Verzerrung.
            hoehe = _groesseVorher.Item2 * breite / Math.Max(1, _groesseVorher.Item1);
        }
        _groesseKachel.Width = breite;
        _groesseKachel.Height = hoehe;
        return true;
    }

    /// <summary>Ist die Kachel die Kamera — die eigene oder ein Baustein aus «Weiteres» vom Typ Kamera?</summary>
    private bool IstKamerakachel(string tag)
    {
        if (tag == "kamera")
        {
            return true;
        }
        return tag.StartsWith(WeiteresTag, StringComparison.Ordinal) &&
            OverlayGewaehlt is { } d &&
            Elementliste.Finden(d.Elemente, tag[WeiteresTag.Length..]) is { Typ: "kamera" };
    }

    /// <summary>Die Maus losgelassen: übernimmt die gezogene Grösse der Kachel ins Designmodell — in ein freies
    /// Layoutfeld, die Kamera, den Chat, die Spielzone oder eine Ebene —, speichert und baut die Bühne neu auf.</summary>
    private bool GroesseLoslassen()
    {
        if (_groesseKachel is null)
        {
            return false;
        }
        // The capture and the size state are cleared before any early return, so a missing design
        // or tag never leaves the stage stuck in resize mode with the mouse captured.
        var kachel = _groesseKachel; _groesseKachel = null; Mouse.Capture(null);
        if (OverlayGewaehlt is not { } d || kachel.Tag is not string tag)
        {
            return true;
        }
        var (breite, hoehe) = Kachelmass(kachel);
        // Elements placed by an active layout take their size from the layout: free slots get the
        // new rectangle, filled zones reject it with a message, and the method returns before the
        // per-tag handling below.
        if (BuehnenLayout(d) is { } layout)
        {
            var wirkung = BuehnenElement(d, tag);
            if (wirkung is not null && wirkung.Typ != "fremd")
            {
                var was = Layoutrechner.Platz(wirkung, layout);
                if (was is not null)
                {
                    if (was.IstFrei)
                    {
                        Layoutrechner.FreiLegen(wirkung, layout, new Rechteck(Canvas.GetLeft(kachel) / BuehneX, Canvas.GetTop(kachel) / BuehneY, breite / BuehneX, hoehe / BuehneY));
                        // When the game element moves in the layout, the game zone of the design
                        // is adjusted to match it.
                        if (wirkung.Typ == "spiel")
                        {
                            Layoutrechner.SpielzoneNachziehen(d);
                        }
                        OverlayDesignSpeichern(d);
                    }
                    else
                    {
                        Melden(T("«{0}» füllt die Zone «{1}» — die Grösse ändern die Trennlinien.", Elementname(wirkung), T(was.Zone)));
                    }
                    BuehneZeigen();
                    return true;
                }
            }
        }
        // Video and foreign tiles are handled by their own routines and return early; the foreign
        // routine redraws the stage itself.
        if (VideoGroesseAbgelegt(d, tag, breite, hoehe))
        {
            BuehneZeigen();
            return true;
        }
        if (FremdAbgelegt(d, kachel, tag, breite))
        {
            return true;
        }
        if (tag == "werbung")
        {
            WerbungGroesseAbgelegt(d, breite);
        }
        else if (IstKamerakachel(tag))
        {
            // Doubling converts the stage width back to the full frame width; a result of 0 or
            // less is ignored and nothing changes.
            var prozent = d.Hintergrund.KameraProzentFuer(breite * 2);
            if (prozent > 0)
            {
                d.Hintergrund.KameraProzent = prozent;
                // The flag suppresses the text box's change handler while the value is written,
                // and its previous value is restored even if the write throws.
                var warGesetzt = _hintergrundWirdGesetzt;
                _hintergrundWirdGesetzt = true;
                try { HgKameraProzent.Text = prozent.ToString(CultureInfo.InvariantCulture); }
                finally { _hintergrundWirdGesetzt = warGesetzt; }
                KameraformatZeigen(d);
                Melden(T("Kamera {0} % — so gross legt OBS sie.", prozent));
                foreach (var quelle in Szenenauskunft.Kameraquellen(d, _einstellungen.KameraQuelle))
                {
                    // Every camera source of the scene receives the new size; the calls are
                    // started without being awaited.
                    KamerabildInObsSetzenAsync(d, quelle);
                }
            }
        }
        else
        {
            if (tag == "ticker" || tag == "titelleiste")
            {
                // Breite und Höhe in Prozent des Bildes, die Lage aus den Kanten der Kachel.
                if (BuehnenElement(d, tag) is { } auftritt)
                {
                    auftritt.Breite = Math.Round(breite / BuehneX, 2);
                    auftritt.Hoehe = Math.Round(hoehe / BuehneY, 2);
                    // The position is stored as a pull from the nearest edges at full stage size,
                    // so it follows the size rather than a fixed pixel value.
                    auftritt.Lage = Lage.AusZug(Lage.AusKante(Canvas.GetLeft(kachel), breite, 960), Lage.AusKante(Canvas.GetTop(kachel), hoehe, 540), 0, 4);
                }
            }
            else if (tag == "chat")
            {
                // The chat format is stored in full-frame pixels, held between 160×120 and
                // 1600×1400.
                var format = new Bildformat((int)Math.Round(Math.Clamp(breite * 2, 160, 1600)), (int)Math.Round(Math.Clamp(hoehe * 2, 120, 1400)));
                d.ChatFormat = format.ToString();
                // Unlike the camera branch, the flag is always reset to false afterward instead of
                // restoring an earlier value.
                _overlayWirdGesetzt = true;
                try { OverlayChatFormat.Text = Chatformate.Anzeige(format); }
                finally { _overlayWirdGesetzt = false; }
            }
            else if (tag == "spielzone" && d.Spielzone is { } zoneAlt)
            {
                zoneAlt.Breite = breite / BuehneX;
                zoneAlt.Hoehe = hoehe / BuehneY;
                d.Spielzone = zoneAlt.Begrenzt();
            }
            else if (tag.StartsWith("ebene:", StringComparison.Ordinal) && int.TryParse(tag["ebene:".Length..], out var i)
                && i >= 0 && i < d.Ebenen.Count)
            {
                var e = d.Ebenen[i];
                if (e.IstText)
                {
                    // Bei Text zieht die Grösse die Schrift mit.
                    var faktor = breite / Math.Max(1, _groesseVorher.Item1);
                    var s = e.Schriftgroesse > 0 ? e.Schriftgroesse : d.Schriftgroesse * 2;
                    e.Schriftgroesse = (int)Math.Round(Math.Clamp(s * faktor, 10, 200));
                }
                else
                {
                    // Bildebenen halten ihr Seitenverhältnis: gespeichert wird nur die Breite.
                    e.Breite = breite / BuehneX;
                    // A height of 0 makes layers that need a file take their height from the
                    // image's aspect ratio when drawn.
                    e.Hoehe = e.BrauchtDatei ? 0 : hoehe / BuehneY;
                }
                e.Begrenzen();
                // After the layer is clamped, the change is mirrored into its element in the
                // design model.
                Designmodellumzug.InsElement(d, e);
            }
        }
        OverlayDesignSpeichern(d);
        EbenenZeigen(d);
        BuehneZeigen();
        return true;
    }

    /// <summary>Eine Kachel wurde abgelegt: die Spielzone bekommt ihren neuen Ort, eine Ebene ihre Lage aus
    /// den Kanten der Kachel. Für andere Kacheln gibt sie false zurück.</summary>
    private bool EbeneAbgelegt(Overlaydesign d, Border kachel, string tag)
    {
        var (b, h) = Kachelmass(kachel);
        if (tag == "spielzone" && d.Spielzone is { } zone)
        {
            // Stage pixels are converted back to percentages, and Begrenzt brings the zone back
            // within its allowed range.
            zone.X = Canvas.GetLeft(kachel) / BuehneX;
            zone.Y = Canvas.GetTop(kachel) / BuehneY;
            d.Spielzone = zone.Begrenzt();
            OverlayDesignSpeichern(d);
            EbenenZeigen(d);
            BuehneZeigen();
            return true;
        }
        // A tag that does not parse or an index outside the list returns false, so the caller can
        // treat the tile another way.
        if (!tag.StartsWith("ebene:", StringComparison.Ordinal) || !int.TryParse(tag["ebene:".Length..], out var i)
            || i < 0 || i >= d.Ebenen.Count)
        {
            return false;
        }
        var waagrecht = Lage.AusKante(Canvas.GetLeft(kachel), b, 960);
        var senkrecht = Lage.AusKante(Canvas.GetTop(kachel), h, 540);
        d.Ebenen[i].Lage = Lage.AusZug(waagrecht, senkrecht, 0, 3);
        Designmodellumzug.InsElement(d, d.Ebenen[i]);
        OverlayDesignSpeichern(d);
        EbenenListe.SelectedItem = d.Ebenen[i];
        EbeneFelderZeigen(d.Ebenen[i]);
        BuehneZeigen();
        return true;
    }
}
