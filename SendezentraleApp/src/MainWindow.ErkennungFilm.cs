using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Das Ereignisse-Reiter der Erkennung-Seite: Beispiele für ein Ereignis sammeln.
/// Der Mann fährt die Stelle im Film an, zieht bei Bedarf einen Bereich auf und nimmt sie (M) —
/// ein Bild plus die Text-Zeilen, die dort stehen.</summary>
public partial class MainWindow
{
    private void ErkSpringen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var delta))
        {
            ErkSetzen(ErkSekunde + delta);
        }
    }

    private void ErkSetzen(double sekunde)
    {
        // Without a known duration there is no valid range for the slider yet, so the jump is
        // dropped rather than clamped to zero.
        if (_erkDauer <= 0)
        {
            return;
        }
        // Am letzten Zehntel aufhören: DORT schneidet ffmpeg den Ausschnitt noch aus dem Film.
        var ziel = Math.Clamp(sekunde, 0, Math.Max(0, _erkDauer - 0.1));
        // Setting Value raises ValueChanged synchronously. The flag makes that handler return at
        // once, so ErkGesprungen runs once and not twice.
        _erkStumm = true; // Einen von HIER kommenden Sprung nicht für einen Zug des Reglers halten.
        ErkZeitleiste.Value = ziel;
        _erkStumm = false;
        ErkGesprungen(ziel);
    }

    private void ErkZeitleiste_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_erkStumm)
        {
            return;
        }

        ErkGesprungen(e.NewValue);
    }

    private void ErkGesprungen(double sekunde)
    {
        ErkZeitZeigen();
        var spieler = _erkSpieler;
        if (spieler is { Bereit: true })
        {
            spieler.Springen(sekunde);
            if (spieler.Spielt)
            {
                return; // Das Bild läuft ja schon.
            }
        }

        // Angehalten: das Bild an dieser Stelle nachreichen. Das Wischen über die Zeitleiste eilt
        // deshalb voraus — «_erkStandbildNummer» lässt jeden überholten Ausschnitt verfallen.
        _ = ErkStandbildZeigenAsync(sekunde);
    }

    private int _erkStandbildNummer;

    private async Task ErkStandbildZeigenAsync(double sekunde)
    {
        if (_erkAufnahme.Length == 0 || _erkGestellt)
        {
            return;
        }

        // Every call claims a new number. Only the call still holding the latest number after the
        // pause and after the extraction may show its frame.
        var nummer = ++_erkStandbildNummer;
        await Task.Delay(120); // Beim Wischen nur das zuletzt gewünschte Bild holen.
        if (nummer != _erkStandbildNummer)
        {
            return;
        }

        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            return;
        }

        try
        {
            // Vier Dateien im Wechsel: das angezeigte Bild wird nicht überschrieben, während es lädt.
            var datei = await Filmabtastung.EinzelbildAsync(ffmpeg, _erkAufnahme, sekunde,
                Path.Combine(ErkArbeitsordner, $"stand-{nummer % 4}.jpg"), default, 1280);
            // Recheck after the extraction: a newer request may have superseded this one, or
            // playback may have started meanwhile. In either case the late frame must not replace
            // the current picture.
            if (nummer != _erkStandbildNummer || datei.Length == 0 || _erkSpieler is { Spielt: true })
            {
                return;
            }

            ErkStandbild.Source = ErkBildLaden(datei, 1280);
            _erkStandbildSekunde = sekunde;
        }
        catch (Exception)
        {
        }
    }

    private static BitmapImage? ErkBildLaden(string datei, int breite)
    {
        try
        {
            var bild = new BitmapImage();
            bild.BeginInit();
            // OnLoad together with IgnoreImageCache reads the file fresh every time. Without them,
            // a reused stand-*.jpg name could show an old cached frame.
            bild.CacheOption = BitmapCacheOption.OnLoad; // Die Datei nicht offen halten.
            bild.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bild.UriSource = new Uri(datei);
            bild.DecodePixelWidth = breite;
            bild.EndInit();
            // Freezing makes the bitmap usable across threads and cheaper to render.
            bild.Freeze();
            return bild;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---- Der Bereich: ein Rahmen über dem Film ----

    /// <summary>Wo der Film in der Fläche liegt — das Seitenverhältnis lässt Ränder oben/unten oder links/rechts.</summary>
    private Rect ErkFilmRechteck()
    {
        var breite = ErkFilmFlaeche.ActualWidth;
        var hoehe = ErkFilmFlaeche.ActualHeight;
        if (breite <= 0 || hoehe <= 0)
        {
            return Rect.Empty;
        }

        // Without a known frame size, 16:9 is assumed. Example: a 1000×400 area with a 1920×1080
        // film gives 711.1 wide, centred with about 144.4 on each side.
        var verhaeltnis = _erkGroesse.Item2 > 0 ? (double)_erkGroesse.Item1 / _erkGroesse.Item2 : 16.0 / 9.0;
        if (breite / hoehe > verhaeltnis)
        {
            var filmBreite = hoehe * verhaeltnis;
            return new Rect((breite - filmBreite) / 2, 0, filmBreite, hoehe);
        }

        var filmHoehe = breite / verhaeltnis;
        return new Rect(0, (hoehe - filmHoehe) / 2, breite, filmHoehe);
    }

    private void ErkFilm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With no recording, drawing is still allowed once a still image has been set.
        if (_erkAufnahme.Length == 0 && !_erkGestellt)
        {
            return;
        }

        var film = ErkFilmRechteck();
        if (film.IsEmpty)
        {
            return;
        }

        ErkAnhalten();
        var punkt = e.GetPosition(ErkFilmFlaeche);
        // The start is clamped into the film rectangle so that a drag beginning in the letterbox
        // margin still yields fractions within 0..1.
        _erkZiehStart = new Point(Math.Clamp(punkt.X, film.Left, film.Right), Math.Clamp(punkt.Y, film.Top, film.Bottom));
        ErkFilmFlaeche.CaptureMouse();
        ErkFilmFlaeche.Focus();
        e.Handled = true;
    }

    private void ErkFilm_MouseMove(object sender, MouseEventArgs e)
    {
        if (_erkZiehStart is not { } start)
        {
            return;
        }

        var film = ErkFilmRechteck();
        var punkt = e.GetPosition(ErkFilmFlaeche);
        var ende = new Point(Math.Clamp(punkt.X, film.Left, film.Right), Math.Clamp(punkt.Y, film.Top, film.Bottom));
        ErkRahmenSetzen(new Rect(start, ende));
    }

    private void ErkFilm_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_erkZiehStart is not { } start)
        {
            return;
        }

        _erkZiehStart = null;
        ErkFilmFlaeche.ReleaseMouseCapture();
        var film = ErkFilmRechteck();
        var punkt = e.GetPosition(ErkFilmFlaeche);
        var ende = new Point(Math.Clamp(punkt.X, film.Left, film.Right), Math.Clamp(punkt.Y, film.Top, film.Bottom));
        var rahmen = new Rect(start, ende);
        // Below 8×6 screen points the drag counts as a click, so an accidental small press never
        // replaces a drawn area.
        if (rahmen.Width < 8 || rahmen.Height < 6)
        {
            // Nur ein Klick: der alte Bereich bleibt.
            ErkBereichZeichnen();
            return;
        }

        // The zone is stored as fractions of the film (0..1, four decimals), not as screen points.
        // It therefore still fits after the surface is resized or the frame size changes.
        var zone = new Filmabtastung.Feedzone(
            Math.Round((rahmen.X - film.X) / film.Width, 4),
            Math.Round((rahmen.Y - film.Y) / film.Height, 4),
            Math.Round(rahmen.Width / film.Width, 4),
            Math.Round(rahmen.Height / film.Height, 4));
        // An invalid zone drops the old area as well. Only a click below the size limits keeps it.
        _erkBereich = zone.Gueltig ? zone : null;
        ErkBereichZeichnen();
        if (_erkBereich is { } bereich)
        {
            ErkSammelStand.Text = Sprache.T("Bereich {0:0}×{1:0} Bildpunkte — «Als Beispiel» (M) nimmt ihn.",
                bereich.Breite * _erkGroesse.Item1, bereich.Hoehe * _erkGroesse.Item2);
        }
    }

    private void ErkFilm_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ErkBereichZeichnen();
    }

    private void ErkBereichWeg_Click(object sender, RoutedEventArgs e)
    {
        _erkBereich = null;
        ErkBereichZeichnen();
        ErkSammelStand.Text = "Kein Bereich — es gilt das ganze Bild.";
    }

    private void ErkBereichZeichnen()
    {
        var bereich = _erkBereich;
        if (bereich is null)
        {
            ErkBereichRahmen.Visibility = Visibility.Collapsed;
            return;
        }

        var film = ErkFilmRechteck();
        if (film.IsEmpty)
        {
            return;
        }

        ErkRahmenSetzen(new Rect(film.X + bereich.X * film.Width, film.Y + bereich.Y * film.Height,
            bereich.Breite * film.Width, bereich.Hoehe * film.Height));
    }

    private void ErkRahmenSetzen(Rect rahmen)
    {
        Canvas.SetLeft(ErkBereichRahmen, rahmen.X);
        Canvas.SetTop(ErkBereichRahmen, rahmen.Y);
        // At least one point wide and high, so a zero-size drag keeps the frame visible.
        ErkBereichRahmen.Width = Math.Max(1, rahmen.Width);
        ErkBereichRahmen.Height = Math.Max(1, rahmen.Height);
        ErkBereichRahmen.Visibility = Visibility.Visible;
    }

    // ---- Tasten: M nimmt die Stelle, S merkt sie, Leertaste spielt/hält ----

    private void Erk_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In Eingabefeldern tippt man Text, keine Kürzel.
        if (Keyboard.FocusedElement is TextBox or ComboBox { IsEditable: true } or PasswordBox)
        {
            return;
        }

        // Shift is allowed, so M, S and Space also work with Caps-style shifted presses. Ctrl or
        // Alt combinations are left to other handlers.
        if (Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.M:
                _ = ErkBeispielNehmenAsync();
                e.Handled = true;
                break;
            case Key.S:
                // S only marks a position when guided mode is on. Otherwise the key is left
                // unhandled.
                if (ErkWegGefuehrt.IsChecked == true)
                {
                    ErkStelleMerken();
                    e.Handled = true;
                }
                break;
            case Key.Space:
                // Auf Knöpfen und Listen gehört die Leertaste ihnen.
                if (Keyboard.FocusedElement is not (ButtonBase or ListViewItem or ListBoxItem))
                {
                    ErkSpielenUmschalten();
                    e.Handled = true;
                }
                break;
        }
    }

    private void ErkBeispiel_Click(object sender, RoutedEventArgs e)
    {
        _ = ErkBeispielNehmenAsync();
    }

    private async Task ErkBeispielNehmenAsync()
    {
        // One capture at a time: M pressed again while ffmpeg is still running returns without
        // starting a second build.
        if (_erkBeschaeftigt)
        {
            return;
        }

        if (_erkWissen is null || _erkSammlung is null)
        {
            ErkSammelStand.Text = "Erst links ein Spiel wählen.";
            return;
        }

        var ereignis = ErkGewaehlt;
        if (ereignis is null)
        {
            ErkSammelStand.Text = "Erst oben ein Ereignis wählen.";
            return;
        }

        if (_erkAufnahme.Length == 0 || !File.Exists(_erkAufnahme))
        {
            ErkSammelStand.Text = "Erst eine Aufnahme wählen.";
            return;
        }

        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            ErkSammelStand.Text = "ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».";
            return;
        }

        ErkAnhalten();
        // Rounded to hundredths, so the second that is stored, compared and extracted stays the
        // same throughout.
        var sekunde = Math.Round(ErkSekunde, 2);
        var aufnahmeName = Path.GetFileName(_erkAufnahme);
        // The duplicate check runs before anything is extracted. It looks for an example of the
        // same event in the same recording within 12 seconds of this position, so no file is
        // written for a rejected duplicate.
        var nahe = Beispielsammlung.Naechstes(_erkWissen, ereignis.Kennung, aufnahmeName, sekunde, 12);
        if (nahe is not null)
        {
            ErkSammelStand.Text = Sprache.T("Bei {0} liegt schon ein Beispiel von «{1}» — Doppelte zählen nicht.",
                Kampfmoment.Zeitstempel(nahe.Sekunde), Sprache.T(ereignis.Name));
            return;
        }

        // Set only after all early checks, so a rejected attempt never leaves the flag stuck. The
        // finally block clears it on every later path.
        _erkBeschaeftigt = true;
        try
        {
            ErkSammelStand.Text = Sprache.T("Nimmt «{0}» bei {1} …", Sprache.T(ereignis.Name), Kampfmoment.Zeitstempel(sekunde));
            var beispiel = await ErkBeispielBauenAsync(ffmpeg, _erkWissen, ereignis, _erkAufnahme, sekunde, _erkBereich,
                Beispielquelle.Manuell, true);
            if (beispiel is null)
            {
                ErkSammelStand.Text = "An dieser Stelle kam kein Bild.";
                return;
            }

            // Aufnehmen can still refuse a duplicate, for example one added while this build was
            // awaiting. The image files already written stay in the game folder.
            if (!_erkSammlung.Aufnehmen(_erkWissen, beispiel))
            {
                ErkSammelStand.Text = "Dort liegt schon ein Beispiel.";
                return;
            }

            // If saving fails, the tiles and the status are left as they were; ErkSpeichern
            // handles its own message.
            if (!ErkSpeichern(_erkWissen))
            {
                return;
            }

            ErkEreignisseZeigen();
            var gesammelt = Erkennungsmodell.Bestaetigte(_erkWissen, ereignis.Kennung).Count;
            var text = beispiel.Text;
            ErkSammelStand.Text = Sprache.T("{0}: {1} von {2} gesammelt · ", Sprache.T(ereignis.Name), gesammelt, Erkennungsziel.Gebaendigt(_erkWissen.Ziel))
                + (text.Length > 0 ? Sprache.T("gelesen: «{0}»", text.Length > 70 ? text.Substring(0, 70) + "…" : text)
                    : Feedleser.Verfuegbar ? Sprache.T("kein Text gelesen — Bereich grösser ziehen?")
                    : Sprache.T("ohne Text (Texterkennung von Windows fehlt)"));
        }
        catch (Exception ausfall)
        {
            ErkSammelStand.Text = Sprache.T("Nicht genommen: {0}", ausfall.Message);
        }
        finally
        {
            _erkBeschaeftigt = false;
        }
    }

    /// <summary>Legt das Bild der Stelle im Spielordner ab und liest den Bereich (oder das ganze Bild).
    /// Ein Bereich bleibt als eigener Ausschnitt liegen; ohne ihn wird nur zum Lesen ausgeschnitten.</summary>
    private async Task<Beispiel?> ErkBeispielBauenAsync(string ffmpeg, Spielwissen wissen, Erkennungsereignis ereignis, string aufnahme,
        double sekunde, Filmabtastung.Feedzone? bereich, Beispielquelle quelle, bool bestaetigt, CancellationToken abbruch = default)
    {
        var ordner = _erkSammlung.Spielordner(wissen);
        Directory.CreateDirectory(ordner);
        var zeit = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The file name includes the event, the source, the wall-clock time to the second and the
        // whole second of the film. Two captures of the same event within one clock second would
        // share a name.
        var basis = $"{ereignis.Kennung}-{(quelle == Beispielquelle.Manuell ? "hand" : "ki")}-{zeit}-{(int)sekunde}";

        // With an area, the cut-out is kept next to the example. Without one, the whole frame goes
        // to a single scratch file that each capture overwrites, and the example records no
        // cut-out.
        var lesebild = bereich is not null
            ? await Filmabtastung.AusschnittAsync(ffmpeg, aufnahme, sekunde, bereich, Path.Combine(ordner, basis + "-bereich.jpg"), 0, false, abbruch)
            : await Filmabtastung.AusschnittAsync(ffmpeg, aufnahme, sekunde, null, Path.Combine(ErkArbeitsordner, "lesen.jpg"), 0, false, abbruch);
        var datei = await Filmabtastung.MerkmalbildAsync(ffmpeg, aufnahme, sekunde, Path.Combine(ordner, basis + ".jpg"), abbruch);
        // Only a missing feature image makes the example fail. An empty reading image just leaves
        // the lines empty.
        if (datei.Length == 0)
        {
            return null;
        }

        var zeilen = new List<string>();
        if (lesebild.Length > 0 && Feedleser.Verfuegbar)
        {
            try
            {
                // Lines are sorted top to bottom, so the text reads in screen order. A reading
                // error leaves the example with no lines instead of failing it.
                zeilen = Feedleser.Zeilen(await Feedleser.LesenAsync(lesebild, abbruch))
                    .OrderBy(z => z.Oben)
                    .Select(z => z.Text)
                    .ToList();
            }
            catch (Exception)
            {
            }
        }

        return new Beispiel
        {
            Art = ereignis.Beispielart,
            Ereignis = ereignis.Kennung,
            Datei = Path.GetFileName(datei),
            Ausschnitt = bereich is not null && lesebild.Length > 0 ? Path.GetFileName(lesebild) : string.Empty,
            Bereich = bereich,
            Zeilen = zeilen,
            Aufnahme = Path.GetFileName(aufnahme),
            Sekunde = sekunde,
            Quelle = quelle,
            Bestaetigt = bestaetigt,
        };
    }

    // ---- Die Galerie der gesammelten Beispiele ----

    private void ErkGalerieZeigen()
    {
        ErkGalerie.Children.Clear();
        if (_erkWissen is null || _erkSammlung is null || ErkGewaehlt is not { } ereignis)
        {
            ErkGalerieTitel.Text = "BEISPIELE";
            return;
        }

        var beispiele = Beispielsammlung.Von(_erkWissen, ereignis.Kennung);
        var bestaetigt = beispiele.Count(b => b.Bestaetigt);
        ErkGalerieTitel.Text = Sprache.T("BEISPIELE · {0} · {1} von {2}", Sprache.T(ereignis.Name).ToUpperInvariant(), bestaetigt, Erkennungsziel.Gebaendigt(_erkWissen.Ziel))
            + (beispiele.Count > bestaetigt ? Sprache.T(" · {0} VORSCHLÄGE", beispiele.Count - bestaetigt) : string.Empty);
        var ordner = _erkSammlung.Spielordner(_erkWissen);
        foreach (var beispiel in beispiele)
        {
            ErkGalerie.Children.Add(ErkKachel(beispiel, ordner));
        }
    }

    private FrameworkElement ErkKachel(Beispiel b, string ordner)
    {
        var grau = (Brush)FindResource("MutedBrush");
        var inhalt = new StackPanel();

        // Der Ausschnitt zeigt, was gelesen wurde — deshalb vor dem ganzen Bild.
        var bilddatei = new[] { b.Ausschnitt, b.Datei }
            .Where(d => d.Length > 0)
            .Select(d => Path.Combine(ordner, d))
            .FirstOrDefault(File.Exists);
        if (bilddatei is not null && ErkBildLaden(bilddatei, 320) is { } bild)
        {
            inhalt.Children.Add(new Image { Source = bild, Height = 70, Stretch = Stretch.Uniform, Cursor = Cursors.Hand });
        }
        else
        {
            inhalt.Children.Add(new TextBlock
            {
                Text = b.Text.Length > 0 ? b.Text : "(ohne Bild)",
                Height = 70,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = grau,
            });
        }

        var herkunft = b.Quelle switch
        {
            Beispielquelle.Manuell => Sprache.T("von Hand"),
            Beispielquelle.KiGefuehrt => Sprache.T("KI geführt"),
            Beispielquelle.KiTotal => Sprache.T("KI total"),
            Beispielquelle.Eingespielt => Sprache.T("eingespielt"),
            _ => Sprache.T("früher"),
        };
        inhalt.Children.Add(new TextBlock
        {
            Text = Kampfmoment.Zeitstempel(b.Sekunde) + " · " + herkunft,
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0),
        });

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        if (!b.Bestaetigt)
        {
            var ja = new Button
            {
                Content = "✓",
                Padding = new Thickness(8, 0, 8, 0),
                ToolTip = "Stimmt — als Beispiel übernehmen",
            };
            ja.Click += (_, _) => ErkVorschlagBestaetigen(b);
            knoepfe.Children.Add(ja);
        }

        var weg = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(b.Bestaetigt ? 0 : 4, 0, 0, 0),
            ToolTip = b.Bestaetigt ? "Dieses Beispiel entfernen (fragt vorher)" : "Stimmt nicht — Vorschlag verwerfen",
        };
        weg.Click += (_, _) => ErkBeispielWeg(b);
        knoepfe.Children.Add(weg);
        inhalt.Children.Add(knoepfe);

        var bereich = b.Bereich;
        var hinweis = string.Concat(
            $"{b.Aufnahme} · {Kampfmoment.Zeitstempel(b.Sekunde)} · {herkunft}",
            "\n",
            b.Text.Length > 0 ? Sprache.T("Gelesen: «{0}»", b.Text) : Sprache.T("Kein Text gelesen"),
            b.KiText.Length > 0 ? "\n" + Sprache.T("Die KI las: «{0}» ({1} %)", b.KiText, b.Sicherheit) : string.Empty,
            "\n",
            bereich is not null
                ? Sprache.T("Bereich {0:0.00}/{1:0.00}, {2:0.00}×{3:0.00} des Bildes", bereich.X, bereich.Y, bereich.Breite, bereich.Hoehe)
                : Sprache.T("Ganzes Bild"),
            "\n",
            Sprache.T("Klick aufs Bild: dorthin springen"));

        var kachel = new Border
        {
            Width = 150,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2),
            BorderBrush = b.Bestaetigt ? ErkGruen : ErkGelb,
            Background = (Brush)FindResource("RaisedBrush"),
            Child = inhalt,
            ToolTip = hinweis,
        };
        // The first child is the image or its placeholder text, always added first, so clicking
        // the picture jumps to the example.
        inhalt.Children[0].MouseLeftButtonUp += (_, _) => ErkZuBeispiel(b);
        return kachel;
    }

    /// <summary>
    /// Recordings are matched only by file name, ignoring case, since examples store only the name
    /// and not the folder.
    /// </summary>
    private void ErkZuBeispiel(Beispiel b)
    {
        if (!string.Equals(Path.GetFileName(_erkAufnahme), b.Aufnahme, StringComparison.OrdinalIgnoreCase))
        {
            // Andere Aufnahme: erst laden, dann springen.
            var pfad = _erkAufnahmen
                .Select(x => x.Item1.Datei)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), b.Aufnahme, StringComparison.OrdinalIgnoreCase));
            if (pfad is null)
            {
                ErkSammelStand.Text = Sprache.T("Die Aufnahme «{0}» ist nicht in der Liste — «Datei …».", b.Aufnahme);
                return;
            }

            // The wish is recorded before the selection is triggered, so the loading code can pick
            // this recording.
            _erkWunschAufnahme = pfad;
            ErkAufnahmeFuerSpielWaehlen();
            _ = ErkNachLadenSpringenAsync(pfad, b);
            return;
        }

        ErkSetzen(b.Sekunde);
        if (b.Bereich is not null)
        {
            _erkBereich = b.Bereich;
            ErkBereichZeichnen();
        }
    }

    private async Task ErkNachLadenSpringenAsync(string pfad, Beispiel b)
    {
        // Höchstens fünf Sekunden warten, bis die Aufnahme geladen ist und ihre Dauer kennt.
        for (var i = 0; i < 50 && (!string.Equals(_erkAufnahme, pfad, StringComparison.OrdinalIgnoreCase) || !(_erkDauer > 0)); i++)
        {
            await Task.Delay(100);
        }

        ErkSetzen(b.Sekunde);
        if (b.Bereich is not null)
        {
            _erkBereich = b.Bereich;
            ErkBereichZeichnen();
        }
    }

    private void ErkVorschlagBestaetigen(Beispiel b)
    {
        if (_erkWissen is null)
        {
            return;
        }

        // The flag is set on the example object before saving. If the save fails it stays set in
        // memory while the tiles are not redrawn.
        b.Bestaetigt = true;
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }

        ErkEreignisseZeigen();
    }

    private void ErkBeispielWeg(Beispiel b)
    {
        if (_erkWissen is null || _erkSammlung is null)
        {
            return;
        }

        // Ein bestätigtes Beispiel geht nur nach Rückfrage; ein Vorschlag sofort.
        if (b.Bestaetigt && MessageBox.Show(this,
                Sprache.T("Das Beispiel bei {0} ({1}) entfernen? Das Bild geht mit.", Kampfmoment.Zeitstempel(b.Sekunde), b.Aufnahme),
                Sprache.T("Erkennung"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _erkSammlung.Entfernen(_erkWissen, b);
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }

        ErkEreignisseZeigen();
    }
}
