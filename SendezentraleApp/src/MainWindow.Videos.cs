/*
 * Lets the user pick a recording file and queue it for a YouTube upload after a confirmation
 * summary. Builds the scene-variant pickers for the chosen appointment and, when the changed role
 * is currently on air, switches OBS to the new variant. Also edits video-element settings and
 * draws video and game tiles on the 960×540 stage, writing drags and resizes back to the design.
 * Choices live in _variantenwahl, and the guard flags _variantenWerdenGesetzt and
 * _elementWirdGesetzt keep programmatic field updates from being saved as user edits. Still frames
 * are fetched in the background and cached in _standbilder, with _standbildLaeuft marking fetches
 * that are still running.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private void UploadDatei_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the OBS subfolder of the user's Videos folder if that folder exists,
        // otherwise in Videos itself.
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        string obsOrdner = Path.Combine(videos, "OBS");
        var dialog = new OpenFileDialog
        {
            Title = Sprache.T("Aufnahme für YouTube wählen"),
            Filter = Sprache.T("Videos (*.mp4;*.mkv;*.mov)|*.mp4;*.mkv;*.mov|Alle Dateien|*.*"),
            InitialDirectory = Directory.Exists(obsOrdner) ? obsOrdner : videos,
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // aborts.
        if (dialog.ShowDialog(this) != true) return;

        string datei = dialog.FileName;
        DateTime? aufnahme = Aufnahmezeit.Ermitteln(datei);
        // An appointment is looked up only when a recording time could be found; without one the
        // summary falls back to the generic title.
        Streamtermin? termin = aufnahme is DateTime zeit
            ? Sendeplan.ZurAufnahme(_datenbank.Streams(), zeit, 30, 4)
            : null;
        // An earlier upload of the same file only adds a warning to the summary; it does not block
        // queueing.
        Uploadauftrag? schon = _uploads.SchonHochgeladen(datei);

        var text = new StringBuilder();
        text.Append(Path.GetFileName(datei));
        if (aufnahme is DateTime am)
            text.Append(Sprache.T(" — Aufnahme vom {0:dd.MM.yyyy HH:mm}", am));
        text.Append("\n\n");
        if (termin is not null)
        {
            text.Append(Sprache.T("Termin: «{0}» vom {1:dd.MM.yyyy HH:mm}", termin.Titel, termin.Beginn));
            // The game name is appended only if it is non-blank after trimming.
            if (termin.Spiel.Trim().Length > 0)
                text.Append(" · ").Append(termin.Spiel.Trim());
            text.Append(Sprache.T("\nTitel: {0}", Uploadvorlage.Titel(termin, termin.Beginn)));
            text.Append(Sprache.T("\nVorschaubild: {0}", termin.HatBild ? Sprache.T("das Thumbnail des Termins") : Sprache.T("keins")));
            text.Append(Sprache.T("\nPlaylist: {0}", termin.HatPlaylist ? "«" + termin.Playlist.Trim() + "»" : Sprache.T("keine")));
        }
        else
        {
            // With no matching appointment the title is built from a null appointment and the
            // recording time, or the current time when that is unknown.
            text.Append(Sprache.T("Kein Termin passt zur Aufnahmezeit — der Titel wird «{0}», ohne Vorschaubild.",
                Uploadvorlage.Titel((Streamtermin?)null, aufnahme ?? DateTime.Now)));
        }
        text.Append(Sprache.T("\nSichtbarkeit: {0}", _einstellungen.UploadSichtbarkeit));
        YouTubekonto? konto = YouTubekonten.Fuer(_einstellungen, termin);
        // The channel line appears only when several accounts are configured and one was chosen
        // for this appointment.
        if (YouTubekonten.Mehrere(_einstellungen) && konto is not null)
            text.Append(Sprache.T("\nKanal: «{0}»", konto.Anzeige));
        if (schon is not null)
            text.Append(Sprache.T("\n\n⚠ Diese Datei ging am {0:dd.MM.yyyy HH:mm} schon hoch: https://youtu.be/{1}", schon.Angelegt, schon.VideoId));
        // Not being signed in does not stop queueing; the message only says the job will wait.
        if (!YouTubeDienst(konto).Angemeldet)
            text.Append(Sprache.T("\n\nBei YouTube ist dafür niemand angemeldet — der Auftrag wartet, bis die Anmeldung steht (⚙ Kanäle)."));
        text.Append(Sprache.T("\n\nSo einreihen?"));

        // Only an explicit Yes queues the upload.
        if (MessageBox.Show(this, text.ToString(), Sprache.T("Aufnahme hochladen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        UploadEinreihen(datei, termin, aufnahme, null, null, null, null);
    }

    /// <summary>Je Szenenrolle mit mindestens zwei Varianten ein Auswahlfeld für den gewählten Termin.</summary>
    private void VariantenZeigen()
    {
        // Returns without doing anything while the row panel is still null.
        if (RegieVariantenreihe is null) return;
        // Clearing first makes each call rebuild the rows instead of appending to them.
        RegieVariantenreihe.Children.Clear();
        Overlaydesign? design = DesignFuer(RegieGewaehlterTermin);
        if (design is null)
        {
            RegieVarianten.Visibility = Visibility.Collapsed;
            return;
        }
        // While this flag is set, Variante_Geaendert ignores selection events; the finally block
        // resets it even if building a row throws.
        _variantenWerdenGesetzt = true;
        try
        {
            foreach (var (rolle, text) in Szenenrollen.Alle)
            {
                // The "frei" role gets no picker.
                if (rolle == "frei") continue;
                var varianten = Szenenliste.Varianten(design.Szenen, rolle);
                // A role with fewer than two variants offers nothing to choose, so it gets no row.
                if (varianten.Count < 2) continue;

                // The role is stored in Tag so the handler can tell which role a combo box belongs
                // to.
                var auswahl = new ComboBox
                {
                    ItemsSource = varianten.Select(s => s.Name).ToList(),
                    SelectedItem = VarianteFuer(design, rolle),
                    MinWidth = 190,
                    Margin = new Thickness(0, 0, 10, 6),
                    Tag = rolle,
                    ToolTip = Sprache.T("Welche «{0}»-Szene dieser Abend fährt", Sprache.T(text)),
                };
                auswahl.SelectionChanged += Variante_Geaendert;
                var zeile = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 14, 0),
                };
                zeile.Children.Add(new TextBlock
                {
                    Text = text,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 6),
                    Foreground = (Brush)FindResource("MutedBrush"),
                    FontSize = 12,
                });
                zeile.Children.Add(auswahl);
                RegieVariantenreihe.Children.Add(zeile);
            }
        }
        finally
        {
            _variantenWerdenGesetzt = false;
        }
        // The section is shown only when at least one row was added.
        RegieVarianten.Visibility = RegieVariantenreihe.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The stored choice is used only while the design still has a variant of that name for the
    /// role (case-insensitive). Otherwise the role's default applies: a stored "Live B" in a design
    /// that only has "Live A" falls back to FuerRolle.
    /// </summary>
    private string VarianteFuer(Overlaydesign design, string rolle)
    {
        if (_variantenwahl.TryGetValue(rolle, out string? gewaehlt)
            && Szenenliste.Varianten(design.Szenen, rolle)
                .Any(s => string.Equals(s.Name, gewaehlt, StringComparison.OrdinalIgnoreCase)))
            return gewaehlt;
        return Szenenauskunft.FuerRolle(design, rolle);
    }

    private async void Variante_Geaendert(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while VariantenZeigen is building the rows.
        if (_variantenWerdenGesetzt) return;
        if (sender is not ComboBox auswahl || auswahl.Tag is not string rolle || auswahl.SelectedItem is not string name)
            return;

        // The choice is stored before any OBS check, so it is kept even without a connection and
        // is applied later by VariantenAnwenden.
        _variantenwahl[rolle] = name;
        RegieMelden(Sprache.T("{0}: «{1}».", Sprache.T(Szenenrollen.Text(rolle)), name));
        Overlaydesign? design = DesignFuer(RegieGewaehlterTermin);
        if (design is null) return;
        // OBS is switched only when the scene now on air belongs to the role that changed;
        // otherwise the choice just waits.
        if (!string.Equals(Szenenauskunft.RolleVon(design, _aktiveSzene), rolle, StringComparison.OrdinalIgnoreCase))
            return;
        // Covers both a missing OBS object and a lost connection.
        if (_obs?.Verbunden != true) return;
        try
        {
            await _obs.SzeneSetzenAsync(name, default);
            // _aktiveSzene is updated only after a successful switch; on an exception it keeps the
            // old scene and the error is reported.
            _aktiveSzene = name;
            RegieMelden(Sprache.T("Szene: {0}", name));
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Umschalten auf «{0}»: {1}", name, ex.Message));
        }
    }

    /// <summary>
    /// Modifies the given style in place and returns it; with no stored choices it is returned
    /// untouched.
    /// </summary>
    private Streamstil VariantenAnwenden(Overlaydesign design, Streamstil stil)
    {
        if (_variantenwahl.Count == 0) return stil;
        // The image scene is overwritten only when the design has more than one image variant.
        if (Szenenliste.Varianten(design.Szenen, "bild").Count > 1)
            stil.Bildszene = VarianteFuer(design, "bild");
        stil.Startszene = VarianteFuer(design, "start");
        stil.Introszene = VarianteFuer(design, "intro");
        stil.Liveszene = VarianteFuer(design, "live");
        stil.Pausenszene = VarianteFuer(design, "pause");
        stil.Endszene = VarianteFuer(design, "ende");
        // The intro length comes from the intro scene whose trimmed name matches the chosen intro,
        // if that length is positive; otherwise the style keeps its own value.
        Designszene? intro = design.Szenen.FirstOrDefault(s =>
            s.Rolle == "intro" && string.Equals(s.Name.Trim(), stil.Introszene, StringComparison.OrdinalIgnoreCase));
        if (intro is not null && intro.Sekunden > 0)
            stil.IntroSekunden = intro.Sekunden;
        return stil;
    }

    private void VideoFelderZeigen(Designelement el)
    {
        // The previous flag value is restored in the finally block rather than cleared, so a
        // caller that already set the flag keeps it set.
        bool vorher = _elementWirdGesetzt;
        _elementWirdGesetzt = true;
        try
        {
            // Index mapping: playback 1 = loop, scene change 0 = restart, end 1 = hold, sound 0 =
            // on. Video_Geaendert must read the indexes back the same way.
            VideoWiedergabe.SelectedIndex = el.Schleife ? 1 : 0;
            VideoSzenenwechsel.SelectedIndex = el.VonVorn ? 0 : 1;
            VideoAmEnde.SelectedIndex = el.AmEndeHalten ? 1 : 0;
            VideoTon.SelectedIndex = el.TonAn ? 0 : 1;
            // Clamped to 0–100, so a stored 130 shows as 100.
            VideoLautstaerke.Value = Math.Clamp(el.Lautstaerke, 0, 100);
            VideoLautstaerkeText.Text = $"{Math.Clamp(el.Lautstaerke, 0, 100)} %";

            // The target list is rebuilt each time: "stay" (empty tag), "previous" ("vorige"),
            // then every named non-image scene with its Kennung as tag.
            VideoZiel.Items.Clear();
            VideoZiel.Items.Add(new ComboBoxItem { Content = "— bleiben", Tag = string.Empty });
            VideoZiel.Items.Add(new ComboBoxItem { Content = "Vorige Szene", Tag = "vorige" });
            Overlaydesign? design = OverlayGewaehlt;
            if (design is not null)
                foreach (Designszene szene in design.Szenen.Where(s => s.Rolle != "bild" && s.Name.Trim().Length > 0))
                    VideoZiel.Items.Add(new ComboBoxItem { Content = szene.Name.Trim(), Tag = szene.Kennung });
            // An unknown or empty target selects the first entry, "stay".
            VideoZiel.SelectedItem = VideoZiel.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(x => (string)x.Tag == el.ZielSzene.Trim())
                ?? VideoZiel.Items[0];
        }
        finally
        {
            _elementWirdGesetzt = vorher;
        }
        // Set outside the guarded block: end behaviour and target are disabled while looping, and
        // volume is disabled while sound is off.
        VideoAmEnde.IsEnabled = !el.Schleife;
        VideoZiel.IsEnabled = !el.Schleife;
        VideoLautstaerke.IsEnabled = el.TonAn;
    }

    private void Video_Geaendert(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the fields are being filled programmatically, or while the combo boxes do
        // not exist yet.
        if (_elementWirdGesetzt || VideoWiedergabe is null) return;
        Overlaydesign? design = OverlayGewaehlt;
        if (design is null) return;
        Designelement? el = ElementAusAuswahl();
        if (el is null || el.Typ != "video") return;

        el.Schleife = VideoWiedergabe.SelectedIndex == 1;
        el.VonVorn = VideoSzenenwechsel.SelectedIndex != 1;
        el.AmEndeHalten = VideoAmEnde.SelectedIndex == 1;
        el.TonAn = VideoTon.SelectedIndex != 1;
        // With nothing selected the target becomes empty, which is the "stay" entry.
        el.ZielSzene = (VideoZiel.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        ElementSpeichern(design, el);
        // Redisplaying updates the enabled states to match the new loop and sound settings.
        VideoFelderZeigen(el);
    }

    private void VideoLautstaerke_Geaendert(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (VideoLautstaerkeText is null) return;
        // The label is updated before the guard, so it follows the slider even during programmatic
        // changes; 47.6 shows as "48 %".
        VideoLautstaerkeText.Text = $"{Math.Round(e.NewValue):0} %";
        if (_elementWirdGesetzt) return;
        Overlaydesign? design = OverlayGewaehlt;
        if (design is null) return;
        Designelement? el = ElementAusAuswahl();
        if (el is null || el.Typ != "video") return;

        el.Lautstaerke = (int)Math.Round(e.NewValue);
        ElementSpeichern(design, el);
    }

    private void VideosZeichnen(Overlaydesign d)
    {
        Designelement? haupt = Bildquellen.Haupt(d);
        // Draws every video element and every game element except the one Bildquellen.Haupt
        // returns; that element is excluded by identity, not by equality.
        foreach (Designelement el in BuehnenElemente(d).Where(x => x.Typ == "video" || (x.Typ == "spiel" && !ReferenceEquals(x, haupt))))
            BuehneBausteine.Children.Add(Videokachel(d, el));
    }

    private Border Videokachel(Overlaydesign d, Designelement el)
    {
        // The position and size are computed for a 960×540 stage.
        var (links, oben, breite, hoehe) = Videoelemente.Rechteck(el, 960, 540);
        SolidColorBrush akzent = Pinsel(d.Akzent, "#E5231F");
        bool istSpiel = el.Typ == "spiel";
        // A still frame is requested only for videos with a path; it is null until the background
        // fetch has finished.
        Standbild? standbild = !istSpiel && el.Datei.Trim().Length > 0 ? Videostandbild(el.Datei.Trim()) : null;
        // Marks a video whose non-empty path does not exist on disk.
        bool fehlt = !istSpiel && el.Datei.Trim().Length > 0 && !File.Exists(el.Datei.Trim());

        var flaeche = new Grid { ClipToBounds = true };
        if (standbild?.Bild is BitmapImage bild)
            flaeche.Children.Add(new Image { Source = bild, Stretch = Stretch.Uniform, IsHitTestVisible = false });

        var mitte = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // Shows a warning icon for a missing file, a square for a game and a play symbol
        // otherwise.
        mitte.Children.Add(new TextBlock
        {
            Text = fehlt ? "⚠" : istSpiel ? "▣" : "▶",
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = fehlt ? (Brush)FindResource("WarnBrush") : Brushes.White,
            Opacity = 0.9,
        });

        string beschriftung;
        if (istSpiel)
            beschriftung = Bildquellen.Beschreibung(el);
        else if (el.Datei.Trim().Length == 0)
            beschriftung = "Video — keine Datei";
        else if (fehlt)
            beschriftung = Sprache.T("{0} fehlt", el.Dateiname());
        else if (standbild?.Dauer is TimeSpan dauer)
            beschriftung = $"{el.Dateiname()} · {(int)dauer.TotalMinutes}:{dauer.Seconds:00}";
        else
            beschriftung = el.Dateiname();

        mitte.Children.Add(new TextBlock
        {
            Text = beschriftung,
            FontSize = 11,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(40, breite - 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            Padding = new Thickness(4, 1, 4, 1),
        });
        flaeche.Children.Add(mitte);
        // Only unlocked tiles get a resize handle.
        if (!el.Gesperrt)
            flaeche.Children.Add(Griff(d));

        var kachel = new Border
        {
            Width = breite,
            Height = hoehe,
            Tag = VideoTag + el.Kennung,
            Cursor = el.Gesperrt ? Cursors.Arrow : Cursors.SizeAll,
            Background = new SolidColorBrush(Color.FromRgb(14, 16, 20)),
            BorderBrush = akzent,
            BorderThickness = new Thickness(1.5),
            Child = flaeche,
            IsHitTestVisible = !el.Gesperrt,
            Opacity = Math.Clamp(el.Deckkraft, 0.05, 1),
        };
        kachel.MouseLeftButtonDown += Baustein_MouseDown;
        // Positions are rounded to whole units.
        Canvas.SetLeft(kachel, Math.Round(links));
        Canvas.SetTop(kachel, Math.Round(oben));
        return kachel;
    }

    private Designelement? VideoZurKachel(Overlaydesign d, string tag)
    {
        // Tags without the video prefix return null, so the callers report false.
        if (!tag.StartsWith(VideoTag, StringComparison.Ordinal)) return null;
        return Elementliste.Finden(d.Elemente, tag.Substring(VideoTag.Length));
    }

    private bool VideoAbgelegt(Overlaydesign d, Border kachel, string tag)
    {
        Designelement? el = VideoZurKachel(d, tag);
        if (el is null) return false;
        var (breite, hoehe) = Kachelmass(kachel);
        // The tile's left and top edges, measured against the 960×540 stage, are converted into
        // the element's Lage.
        el.Lage = Lage.AusZug(
            Lage.AusKante(Canvas.GetLeft(kachel), breite, 960),
            Lage.AusKante(Canvas.GetTop(kachel), hoehe, 540),
            0, 3);
        // The order is save, refresh the fields, then redraw the stage so the tile is placed from
        // the stored Lage.
        ElementSpeichern(d, el);
        ElementFelderZeigen();
        BuehneZeigen();
        return true;
    }

    private bool VideoGroesseAbgelegt(Overlaydesign d, string tag, double b, double h)
    {
        Designelement? el = VideoZurKachel(d, tag);
        if (el is null) return false;
        // The width is scaled by BuehneX, clamped to 2–100 and rounded to two decimals.
        el.Breite = Math.Round(Math.Clamp(b / BuehneX, 2, 100), 2);
        // A height of 0 stays 0 instead of taking the dragged height.
        el.Hoehe = el.Hoehe > 0 ? Math.Round(Math.Clamp(h / BuehneY, 2, 100), 2) : 0;
        ElementSpeichern(d, el);
        ElementFelderZeigen();
        return true;
    }

    /// <summary>Standbild und Dauer einer Videodatei. Beim ersten Aufruf wird es im Hintergrund
    /// geholt und die Bühne danach neu gezeichnet; bis dahin gibt es keins.</summary>
    private Standbild? Videostandbild(string datei)
    {
        // A missing file returns null and nothing is cached.
        if (!File.Exists(datei)) return null;
        // The key includes the last write time, so replacing the file gives a new key and a fresh
        // frame.
        string schluessel = $"{datei}|{File.GetLastWriteTimeUtc(datei).Ticks}";
        if (_standbilder.TryGetValue(schluessel, out Standbild? vorhanden)) return vorhanden;
        // HashSet.Add returns false when a fetch for this key is already running.
        if (!_standbildLaeuft.Add(schluessel)) return null;

        string? ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            // Without ffmpeg an empty result is cached, so the lookup is not repeated for this
            // key.
            _standbilder[schluessel] = new Standbild(null, null);
            return _standbilder[schluessel];
        }
        // The fetch runs without being awaited; any exception becomes an empty result, so failures
        // are cached too.
        _ = Task.Run(async () =>
        {
            Standbild ergebnis;
            try { ergebnis = await StandbildHolenAsync(ffmpeg, datei, schluessel); }
            catch { ergebnis = new Standbild(null, null); }
            // Caching, clearing the running mark and redrawing happen on the UI thread. The redraw
            // calls back into this method, which then finds the frame in the cache.
            await Dispatcher.InvokeAsync(() =>
            {
                _standbilder[schluessel] = ergebnis;
                _standbildLaeuft.Remove(schluessel);
                BuehneZeigen();
            });
        });
        // The first call always returns null; the frame appears after the redraw.
        return null;
    }
}
