/*
 * Opens a modal dialog where the user marks a rectangle on a web page screenshot, either by
 * dragging on a 960×540 working plane or by typing canvas pixel values. It returns that rectangle
 * as percentages of the page, rounded to two decimals, or null when the dialog is not confirmed.
 * Everything runs inside Zeigen. Four shared locals, cx, cy, cw and ch, hold the section in
 * working-plane units, and every input path (mouse, text fields, buttons) writes them and then
 * calls Zeichne, which clamps them through Begrenze and redraws frame, handles, dark overlay and
 * fields. The screenshot is loaded from a per-address file on load and only captured anew when
 * none can be shown or the user asks, with a cancellation source so only the latest capture
 * updates the view.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Shapes = System.Windows.Shapes;

namespace Sendezentrale.App;

/// <summary>
/// «Ausschnitt festlegen»: die Seite wird in Edge abgelichtet; darauf zieht man ein
/// Rechteck auf oder trägt es in Punkten der Leinwand ein.
/// Zurückgegeben wird der Ausschnitt in Hundertsteln der Seite (0–100).
/// </summary>
public static class Ausschnittfenster
{
    /// <summary>Arbeitsebene in 16:9, halb so gross wie 1920×1080</summary>
    private const double B = 960, H = 540;

    /// <summary>
    /// Replaceable delegate that shows the finished window and returns its dialog result; Zeigen
    /// only returns a section when this yields true.
    /// </summary>
    public static System.Func<Window, bool?> Anzeigen { get; set; } = f => f.ShowDialog();

    /// <summary>
    /// Converts a working-plane length to canvas points and rounds it to a whole number with
    /// invariant formatting, e.g. v 240 on a side of 960 with 1920 points gives "480".
    /// </summary>
    internal static string any(double v, double seite, int punkte)
        => Math.Round(v / seite * punkte).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a field as an invariant-culture number after trimming; unparsable text, infinity and
    /// NaN all give null, so the caller keeps its previous value.
    /// </summary>
    internal static double? anz(TextBox t)
        => double.TryParse(t.Text.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var x) && double.IsFinite(x) ? x : null;

    public static (double X, double Y, double Breite, double Hoehe)? Zeigen(
        Window besitzer, Fremdoverlay f, int leinwandBreite, int leinwandHoehe)
    {
        // Non-positive canvas sizes fall back to 1920×1080, which also keeps the later divisions
        // by lb and lh away from zero.
        var lb = leinwandBreite > 0 ? leinwandBreite : 1920;
        var lh = leinwandHoehe > 0 ? leinwandHoehe : 1080;
        var muted = (Brush)besitzer.FindResource("MutedBrush");
        var akzent = (Brush)besitzer.FindResource("AccentBrush");

        // Ausschnitt zuerst in der Arbeitsebene festhalten, damit Verschieben unterwegs
        // den gespeicherten Wert nie verändert
        var cx = f.AusschnittX * (B / 100d);
        // Percent to working plane: X 25 becomes 25 × 9.6 = 240, Y 50 becomes 50 × 5.4 = 270.
        var cy = f.AusschnittY * (H / 100d);
        var cw = f.AusschnittBreite * (B / 100d);
        var ch = f.AusschnittHoehe * (H / 100d);
        (double X, double Y, double Breite, double Hoehe)? ergebnis = null;

        var fenster = new Window
        {
            Title = Sprache.T("Ausschnitt — {0}", f.Name.Trim().Length > 0 ? f.Name.Trim() : f.Adresse.Trim()),
            Width = 1010, Height = 720, MinWidth = 640, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = besitzer,
            Background = (Brush)besitzer.FindResource("BgBrush")
        };

        // ─── Arbeitsebene: Blick auf die Leinwand plus Ausschnitt ───
        var flaeche = new Canvas
        {
            Width = B, Height = H, ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(26, 33, 40)),
            Cursor = Cursors.Cross
        };
        // Fill stretches any screenshot over the whole 16:9 plane, so the percentages refer to the
        // page image whatever its pixel size; it is not hit-testable, so clicks reach the canvas.
        var bild = new Image
        {
            Width = B, Height = H,
            Stretch = Stretch.Fill, IsHitTestVisible = false
        };
        flaeche.Children.Add(bild);

        var dunkel = new Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            IsHitTestVisible = false
        };
        flaeche.Children.Add(dunkel);

        // A transparent fill rather than none makes the whole interior hit-testable, so grabbing
        // anywhere inside the frame moves it.
        var rahmen = new Shapes.Rectangle
        {
            Stroke = akzent, StrokeThickness = 2,
            Fill = Brushes.Transparent, Cursor = Cursors.SizeAll
        };
        flaeche.Children.Add(rahmen);

        // Handle order is NW, NE, SW, SE, matching the corner points in Zeichne and the corner
        // codes 0–3 in the mouse handler; they are added after the frame, so they lie above it and
        // get clicks first.
        Shapes.Rectangle[] griffe = new[] { Cursors.SizeNWSE, Cursors.SizeNESW, Cursors.SizeNESW, Cursors.SizeNWSE }
            .Select(c => new Shapes.Rectangle
            {
                Width = 11, Height = 11,
                Fill = Brushes.White, Stroke = akzent, StrokeThickness = 1.5, Cursor = c
            }).ToArray();
        foreach (var g in griffe)
        {
            flaeche.Children.Add(g);
        }

        var warte = new TextBlock { Foreground = muted, FontSize = 14, IsHitTestVisible = false };
        Canvas.SetLeft(warte, 16);
        Canvas.SetTop(warte, 12);
        flaeche.Children.Add(warte);

        // ─── Zahlen ───
        TextBox Feld() => new()
        {
            Width = 62,
            Margin = new Thickness(4, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var fx = Feld();
        var fy = Feld();
        var fb = Feld();
        var fh = Feld();
        var neuesBild = new Button
        {
            Content = "↻ Neues Bild",
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Die Seite noch einmal ablichten"
        };
        var ganz = new Button
        {
            Content = "Ganze Seite",
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0)
        };
        var uebernehmen = new Button
        {
            Content = "Übernehmen",
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 0, 6, 0),
            IsDefault = true
        };
        var abbrechen = new Button
        {
            Content = "Abbrechen",
            Padding = new Thickness(14, 5, 14, 5),
            IsCancel = true
        };
        var stand = new TextBlock
        {
            Foreground = muted, Margin = new Thickness(0, 8, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var zeilen = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Builds the label-and-field row once: X, Y, B and H fields followed by a unit label whose
        // tooltip gives the canvas size.
        void SetzeFeld()
        {
            void Kasten(string beschriftung, TextBox t)
            {
                zeilen.Children.Add(new TextBlock
                {
                    Text = beschriftung,
                    Foreground = muted,
                    VerticalAlignment = VerticalAlignment.Center
                });
                zeilen.Children.Add(t);
            }
            Kasten("X", fx);
            Kasten("Y", fy);
            Kasten("B", fb);
            Kasten("H", fh);
            zeilen.Children.Add(new TextBlock
            {
                Text = "px",
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Sprache.T("Punkte der Leinwand ({0}×{1})", lb, lh)
            });
        }
        SetzeFeld();

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        knoepfe.Children.Add(neuesBild);
        knoepfe.Children.Add(ganz);
        knoepfe.Children.Add(uebernehmen);
        knoepfe.Children.Add(abbrechen);

        var leiste = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        DockPanel.SetDock(zeilen, Dock.Left);
        DockPanel.SetDock(knoepfe, Dock.Right);
        leiste.Children.Add(zeilen);
        leiste.Children.Add(knoepfe);

        var gesamt = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(stand, Dock.Bottom);
        DockPanel.SetDock(leiste, Dock.Bottom);
        gesamt.Children.Add(stand);
        gesamt.Children.Add(leiste);
        // The Viewbox scales the fixed 960×540 canvas to the window, so positions read with
        // GetPosition(flaeche) stay in working-plane units whatever the window size.
        gesamt.Children.Add(new Border
        {
            BorderBrush = (Brush)besitzer.FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new Viewbox { Child = flaeche, Stretch = Stretch.Uniform }
        });
        fenster.Content = gesamt;

        // ─── Zahlen ⇄ Fenster ───
        var feldWirdGesetzt = false;
        // Single redraw step; it clamps first, so everything after works with a section inside the
        // plane that is at least 8 units in each direction.
        void Zeichne()
        {
            Begrenze();
            Canvas.SetLeft(rahmen, cx);
            Canvas.SetTop(rahmen, cy);
            rahmen.Width = cw;
            rahmen.Height = ch;
            // außen dunkel, innen frei: die gerichtete Fläche liegt so auf dem Rest
            var a = ch;
            var s = cw;
            var d = cx;
            var h = cy;
            // Under EvenOdd the area covered by both rectangles is left unfilled, which cuts the
            // section out of the darkened plane.
            dunkel.Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children =
                {
                    new RectangleGeometry(new Rect(0, 0, B, H)),
                    new RectangleGeometry(new Rect(d, h, s, a))
                }
            };
            Span<(double X, double Y)> punkte =
            [
                (d, h), (d + s, h), (d, h + a), (d + s, h + a)
            ];
            for (var i = 0; i < 4; i++)
            {
                // Offset by half the 11-unit handle size, so each handle is centred on its corner.
                Canvas.SetLeft(griffe[i], punkte[i].X - 5.5);
                Canvas.SetTop(griffe[i], punkte[i].Y - 5.5);
            }
            // The flag is up only while the fields are rewritten; AusFeldern returns at once while
            // it is set.
            feldWirdGesetzt = true;
            // Fields always show rounded canvas points, e.g. cw 480 with lb 1920 shows "960".
            fx.Text = any(cx, B, lb);
            fy.Text = any(cy, H, lh);
            fb.Text = any(cw, B, lb);
            fh.Text = any(ch, H, lh);
            feldWirdGesetzt = false;
        }

        // Takes typed values back into the section: each field that parses replaces only its own
        // value, and a field that does not parse keeps the old value, which Zeichne then writes
        // back into it.
        void AusFeldern()
        {
            if (feldWirdGesetzt)
            {
                return;
            }
            // Sizes are read before positions, and Begrenze clamps size before position, so a
            // typed X is limited against the new width: with lb 1920, B 1800 and X 500 give cw 900
            // and cx 250, which Begrenze lowers to 60 so the section ends at 960.
            if (anz(fb) is { } breite)
            {
                cw = breite / lb * B;
            }
            if (anz(fh) is { } hoehe)
            {
                ch = hoehe / lh * H;
            }
            if (anz(fx) is { } x)
            {
                cx = x / lb * B;
            }
            if (anz(fy) is { } y)
            {
                cy = y / lh * H;
            }
            Zeichne();
        }
        fx.LostFocus += (_, _) => AusFeldern();
        fy.LostFocus += (_, _) => AusFeldern();
        fb.LostFocus += (_, _) => AusFeldern();
        fh.LostFocus += (_, _) => AusFeldern();
        // Enter commits the fields at once, and the key is marked handled so it is not processed
        // further.
        void FelderEnter(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AusFeldern();
                e.Handled = true;
            }
        }
        fx.KeyDown += FelderEnter;
        fy.KeyDown += FelderEnter;
        fb.KeyDown += FelderEnter;
        fh.KeyDown += FelderEnter;

        // ─── verschieben / aufziehen ───
        var art = -2;
        // art is the drag mode: −2 none, −1 moving the frame, 0–3 dragging the corner with that
        // handle index, 4 drawing a new section. start and vorher are snapshots taken at the
        // press, and every move is computed from them plus the total mouse offset.
        Point start = default;
        (double CX, double CY, double CW, double CH) vorher = default;
        rahmen.MouseLeftButtonDown += (s, e) => Beginne(s, e, -1);
        for (var i = 0; i < 4; i++)
        {
            // Copies the loop variable so each handler keeps its own corner index.
            var ecke = i;
            griffe[i].MouseLeftButtonDown += (s, e) => Beginne(s, e, ecke);
        }
        // Griffe reichen über den Rahmen hinaus: die Maus an ihr nehmen heißt eine Ecke ziehen
        void Beginne(object _, MouseButtonEventArgs e, int was)
        {
            art = was;
            start = e.GetPosition(flaeche);
            // For a new section an 8×8 box, the minimum size, is placed at the press point before
            // the snapshot, so vorher already holds it.
            if (was == 4)
            {
                // ganz frisch aufgezogen
                cx = start.X;
                cy = start.Y;
                cw = 8;
                ch = 8;
            }
            vorher = (cx, cy, cw, ch);
            // Capturing on the canvas keeps move and release events coming when the pointer leaves
            // the plane or the frame.
            flaeche.CaptureMouse();
            // Marking the press handled stops it from bubbling to the canvas handler, which would
            // otherwise restart it as a new section.
            e.Handled = true;
        }

        // Only presses that no frame or handle has taken start a new section.
        flaeche.MouseLeftButtonDown += (s, e) =>
        {
            if (!e.Handled)
            {
                Beginne(s, e, 4);
            }
        };
        flaeche.MouseMove += (_, e) =>
        {
            // Also stops when the button is up, for instance after a release that never reached
            // the canvas.
            if (art == -2 || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var p = e.GetPosition(flaeche);
            double dx = p.X - start.X, dy = p.Y - start.Y;
            switch (art)
            {
                case -1:
                    // Moving keeps the size; Begrenze pushes the frame back inside if it passes an
                    // edge.
                    cx = vorher.CX + dx;
                    cy = vorher.CY + dy;
                    break;
                case 4:
                    // Press point and current point are normalised, so dragging up or left works
                    // too; sizes under 8 are raised by Begrenze.
                    cx = Math.Min(start.X, p.X);
                    cy = Math.Min(start.Y, p.Y);
                    cw = Math.Abs(dx);
                    ch = Math.Abs(dy);
                    break;
                default:
                {
                    var links = art is 0 or 2;   // 0 NW, 1 NO, 2 SW, 3 SO
                    var oben = art is < 2;       // 0,1 NW/NO
                    // The dragged edges follow the offset but stop 8 units before the opposite
                    // edge, while the other edges stay at their snapshot values.
                    var x0 = links ? Math.Min(vorher.CX + dx, vorher.CX + vorher.CW - 8) : vorher.CX;
                    var y0 = oben ? Math.Min(vorher.CY + dy, vorher.CY + vorher.CH - 8) : vorher.CY;
                    var x1 = links ? vorher.CX + vorher.CW : Math.Max(vorher.CX + vorher.CW + dx, vorher.CX + 8);
                    var y1 = oben ? vorher.CY + vorher.CH : Math.Max(vorher.CY + vorher.CH + dy, vorher.CY + 8);
                    // Clipping to the plane shortens the size instead of shifting the frame:
                    // snapshot (100, 100, 200, 100), handle 0 and dx −150 give x0 −50 and x1 300,
                    // so cx 0 and cw 300 with the right edge unchanged.
                    cx = Math.Max(0, x0);
                    cy = Math.Max(0, y0);
                    cw = Math.Min(B, x1) - Math.Max(0, x0);
                    ch = Math.Min(H, y1) - Math.Max(0, y0);
                    break;
                }
            }
            Zeichne();
        };
        flaeche.MouseLeftButtonUp += (_, _) =>
        {
            // Releasing ends the drag and redraws once more with the final clamped values.
            art = -2;
            flaeche.ReleaseMouseCapture();
            Zeichne();
        };

        // ─── Bild ───
        // je Adresse eigenes Bild, sonst kämen unter mehreren Fremdoverlays alle mit
        // demselben die eine Datei
        var ablage = Seitenbild.Ablage(f.Adresse);
        // Source of the latest capture; each new capture cancels the one before.
        CancellationTokenSource? holen = null;

        void ZeigeBild()
        {
            try
            {
                if (!File.Exists(ablage))
                {
                    bild.Source = null;
                    return;
                }
                // ohne Cache, sonst wird die Datei samt altem Bild gehalten
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(ablage);
                img.EndInit();
                // Freezing makes the bitmap read-only before it is handed to the image.
                img.Freeze();
                bild.Source = img;
                stand.Text = Sprache.T("Bild vom {0} · {1}×{2}",
                    Sprache.Zeit(File.GetLastWriteTime(ablage), "dd.MM. HH:mm", "MM/dd h:mm tt"),
                    img.PixelWidth, img.PixelHeight);
            }
            catch (Exception e)
            {
                bild.Source = null;
                stand.Text = Sprache.T("Das Bild liess sich nicht lesen: {0}", e.Message);
            }
        }

        async Task HoleAsync()
        {
            holen?.Cancel();
            holen = new CancellationTokenSource();
            // The local copy lets this call tell, after the await, whether it is still the latest
            // capture.
            var eigenes = holen;
            neuesBild.IsEnabled = false;
            warte.Text = "Bild wird geholt …";
            stand.Text = Sprache.T("Edge lichtet {0} in {1}×{2} ab …",
                f.Adresse.Trim(), lb, lh);
            try
            {
                var fehler = await Seitenbild.AufnehmenAsync(f.Adresse, lb, lh, ablage, eigenes.Token);
                // A capture superseded or cancelled meanwhile leaves the view to the newer call or
                // the closed window.
                if (eigenes.IsCancellationRequested)
                {
                    return;
                }
                warte.Text = string.Empty;
                // A null result counts as success; any other text is shown as a warning and the
                // image is cleared.
                if (fehler is null)
                {
                    ZeigeBild();
                }
                else
                {
                    bild.Source = null;
                    stand.Text = "⚠ " + fehler;
                }
            }
            finally
            {
                // Only the latest call re-enables the button, so an older cancelled call cannot
                // enable it while a newer capture is still running.
                if (ReferenceEquals(holen, eigenes))
                {
                    neuesBild.IsEnabled = true;
                }
            }
        }

        neuesBild.Click += async (_, _) => await HoleAsync();
        ganz.Click += (_, _) =>
        {
            cx = cy = 0;
            cw = B;
            ch = H;
            Zeichne();
        };
        uebernehmen.Click += (_, _) =>
        {
            // Fields are read once more first, so a value typed but not yet committed by Enter or
            // by leaving the field is included.
            AusFeldern();
            // Working plane back to percent with two decimals, e.g. cx 240 gives 25 and cw 480
            // gives 50.
            ergebnis = (Math.Round(cx / (B / 100d), 2), Math.Round(cy / (H / 100d), 2),
                        Math.Round(cw / (B / 100d), 2), Math.Round(ch / (H / 100d), 2));
            fenster.DialogResult = true;
        };
        // Closing cancels a running capture, so its result no longer touches the window.
        fenster.Closed += (_, _) => holen?.Cancel();
        // On load the section is drawn and the stored screenshot shown; a capture starts only when
        // no image could be shown.
        fenster.Loaded += async (_, _) =>
        {
            Zeichne();
            ZeigeBild();
            if (bild.Source is null)
            {
                await HoleAsync();
            }
        };

        // Abbrechen, closing the window or any result other than true give null; ergebnis is only
        // set by Übernehmen.
        if (Anzeigen(fenster) != true)
        {
            return null;
        }
        return ergebnis;

        // Local function after the return, used by Zeichne. Size is clamped to between 8 and the
        // plane size before the position, so B − cw and H − ch never go negative and the section
        // lies fully inside: cw 1000 becomes 960 and forces cx to 0.
        void Begrenze()
        {
            cw = Math.Clamp(cw, 8, B);
            ch = Math.Clamp(ch, 8, H);
            cx = Math.Clamp(cx, 0, B - cw);
            cy = Math.Clamp(cy, 0, H - ch);
        }
    }
}
