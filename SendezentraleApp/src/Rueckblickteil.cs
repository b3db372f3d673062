/*
 * Builds and manages the retrospective section of an event form: whether the event stays in the
 * history, a report text, pictures with caption and source, and web links. The constructor copies
 * the event's existing pictures and links into editable rows, and Bauen places them into the form.
 * Pictures added during editing are shrunk and copied into the event's folder in the background,
 * each row keeping its running task. The expected order is Bauen, then Pruefen before Uebernehmen
 * writes the rows back into the event, and finally Abschliessen to delete copied files that the
 * event does not keep.
 */
namespace Sendezentrale.App;

using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

/// <summary>Rückblick nach einem Event — Bericht, Bilder mit Unterschrift und Quelle, Weblinks.</summary>
internal sealed class Rueckblickteil
{
    private readonly Planformular _f;
    private readonly Window _besitzer;
    /// <summary>
    /// Null when no picture folder is known; then adding pictures is disabled and no files are ever
    /// written or deleted.
    /// </summary>
    private readonly string? _ordner;
    private readonly CheckBox _historie;
    private readonly TextBox _bericht;
    private readonly StackPanel _bilderliste = new();
    /// <summary>
    /// The rows in screen order; Uebernehmen writes the pictures to the event in this order.
    /// </summary>
    private readonly List<Bildzeile> _bilder = [];
    /// <summary>
    /// Rows removed by the user, kept so that Abschliessen can still find and delete the files that
    /// were copied for them.
    /// </summary>
    private readonly List<Bildzeile> _weg = [];
    private readonly StackPanel _linkliste = new();
    private readonly List<(TextBox Text, TextBox Adresse, StackPanel Reihe)> _links = [];

    /// <summary>
    /// One picture row. Neu marks a picture copied during this editing session, as only such files
    /// may be deleted again. Arbeit is the background copy, or null for pictures the event already
    /// had.
    /// </summary>
    private sealed class Bildzeile
    {
        public required Eventbild Bild { get; init; }

        public bool Neu { get; init; }

        public Task? Arbeit { get; set; }

        public required TextBox Text { get; init; }

        public required TextBox Quelle { get; init; }

        public required Border Karte { get; init; }

        public required Border Vorschau { get; init; }
    }

    private Rueckblickteil(Planformular f, Window besitzer, Planevent ev, string? bilderordner)
    {
        _f = f;
        _besitzer = besitzer;
        // The event's own folder inside the picture folder, keyed by the event's Kennung.
        _ordner = bilderordner is null ? null : Eventbilder.Eventordner(bilderordner, ev.Kennung);

        _historie = Planformular.Haken("In der Event-Historie behalten", ev.Historie,
            "Nach dem Ende bleibt das Event mit Bericht, Bildern und Links in der Event-Historie deiner Webseite — nur mit «Webseite»");
        _bericht = Planformular.Mehrzeilig(ev.Rueckblick, 120);
        _bericht.ToolTip = "Bericht nach dem Event — Absätze durch eine Leerzeile trennen";
        foreach (Eventbild bild in ev.Bilder ?? [])
            if (bild is not null && !string.IsNullOrWhiteSpace(bild.Datei))
            {
                // Works on a copy, so the event stays unchanged until Uebernehmen; a missing
                // caption or source becomes an empty string.
                Eventbild kopie = new() { Datei = bild.Datei, Text = bild.Text ?? string.Empty, Quelle = bild.Quelle ?? string.Empty };
                BildHinzu(kopie,
                    neu: false, vorschau: _ordner is null ? null : Eventbilder.Pfad(bilderordner!, ev.Kennung, kopie));
            }
        foreach (Eventlink link in ev.Links ?? [])
            if (link is not null)
                LinkHinzu(link.Text, link.Adresse);
    }

    /// <summary>Rückblick-Felder für ein vergangenes Event.</summary>
    public static Rueckblickteil Bauen(Planformular f, Window besitzer, Planevent ev, string? bilderordner)
    {
        Rueckblickteil teil = new(f, besitzer, ev, bilderordner);

        StackPanel bildreihen = new();
        bildreihen.Children.Add(teil._bilderliste);
        // The button is disabled without a folder, and BilderWaehlen checks the same condition
        // again.
        Button bildHinzu = new()
        {
            Content = "+ Bilder …",
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Bilder hinzufügen — sie werden auf höchstens 1920 Bildpunkte verkleinert und beim Event abgelegt",
            IsEnabled = teil._ordner is not null,
        };
        bildHinzu.Click += (_, _) => teil.BilderWaehlen();
        bildreihen.Children.Add(bildHinzu);

        StackPanel linkreihen = new();
        linkreihen.Children.Add(teil._linkliste);
        Button linkHinzu = new() { Content = "+ Link", HorizontalAlignment = HorizontalAlignment.Left };
        linkHinzu.Click += (_, _) => teil.LinkHinzu(string.Empty, string.Empty, fokus: true);
        linkreihen.Children.Add(linkHinzu);

        f.Abschnitt("Rückblick");
        f.Zeile(string.Empty, teil._historie, null);
        f.Zeile("Bericht", teil._bericht, "Bericht nach dem Event — Absätze durch eine Leerzeile trennen");
        f.Zeile("Bilder", bildreihen, "Bilder mit Unterschrift und Quelle (wer es gemacht hat) — in dieser Reihenfolge auf der Webseite");
        f.Zeile("Weblinks", linkreihen, "Text · Adresse — z. B. Video, Galerie, Bericht des Veranstalters");
        return teil;
    }

    // ---- Bilder ----

    private void BilderWaehlen()
    {
        if (_ordner is null) return;
        // Each known file ending gets a leading "*", and the endings are joined with ";" into one
        // dialog pattern.
        string filter = string.Join(";", Eventbilder.Endungen.Select(e => "*" + e));
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = Sprachen.Sprache.T("Bilder hinzufügen"),
            Filter = $"{Sprachen.Sprache.T("Bilder")} ({filter})|{filter}|{Sprachen.Sprache.T("Alle Dateien")}|*.*",
            Multiselect = true,
            InitialDirectory = Dateiordner.Start("eventbild"),
        };
        if (dialog.ShowDialog(_f.Fenster) != true) return;
        // Only the folder of the first chosen file is remembered as the next starting folder.
        Dateiordner.Merken("eventbild", dialog.FileNames[0]);
        string ordner = _ordner;
        // New rows take their source from the last existing row, so a whole batch by one
        // photographer needs the source typed only once.
        string vorausfuell = _bilder.LastOrDefault()?.Quelle.Text.Trim() ?? string.Empty;
        foreach (string datei in dialog.FileNames)
        {
            Eventbild bild = new() { Quelle = vorausfuell };
            // The row shows at once with a "…" placeholder and an empty Datei, which Uebernehmen
            // skips until the copy has finished.
            Bildzeile zeile = BildHinzu(bild, neu: true, vorschau: null);
            // The task is kept in the row so that Pruefen can refuse to accept the form while it
            // still runs.
            zeile.Arbeit = AblegenAsync(zeile, datei, ordner);
        }
    }

    /// <summary>Verkleinert im Hintergrund — die Oberfläche bleibt frei, bis die Zeilen fertig sind.</summary>
    private async Task AblegenAsync(Bildzeile zeile, string datei, string ordner)
    {
        try
        {
            // The resizing runs on a pool thread; the code after await touches the row's controls,
            // so it relies on resuming on the UI thread.
            string abgelegt = await Task.Run(() => Ablegen(datei, ordner));
            zeile.Bild.Datei = abgelegt;
            // The user removed the row while it was being copied, so the new file is deleted right
            // away instead of showing a preview.
            if (!_bilder.Contains(zeile))
            {
                Loeschen(Path.Combine(ordner, abgelegt));
                return;
            }
            // If the copied file cannot be read back, the row gets the plain row background
            // instead of a thumbnail.
            zeile.Vorschau.Background = Vorschaubild(Path.Combine(ordner, abgelegt), 224) is { } minibild
                ? new ImageBrush(minibild) { Stretch = Stretch.UniformToFill } : Zeilengrund;
            zeile.Vorschau.Child = null;
            zeile.Vorschau.ToolTip = abgelegt;
        }
        catch (Exception e)
        {
            // A failed copy removes the row; Datei is still empty at this point, so Abschliessen
            // will not look for a file for it.
            Entfernen(zeile);
            _f.Hinweis.Text = Sprachen.Sprache.T("Das Bild «{0}» liess sich nicht übernehmen: {1}", Path.GetFileName(datei), e.Message);
        }
    }

    /// <summary>Legt das Bild verkleinert unter neuem Namen im Eventordner ab.</summary>
    internal static string Ablegen(string datei, string ordner) => Ablegen(datei, q => Eventbilder.Ablegen(q, ordner, Path.GetFileNameWithoutExtension(datei)));

    /// <summary>
    /// Kann der Schreiber das Format nicht lesen, wird das Bild eingelesen, nach seiner EXIF-Lage gedreht,
    /// als PNG in eine temporäre Datei geschrieben und diese noch einmal übergeben.
    /// </summary>
    internal static string Ablegen(string datei, Func<string, string> schreiben)
    {
        try
        {
            // First attempt: give the original file straight to the writer.
            return schreiben(datei);
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or ExternalException)
        {
            // A GUID in the name keeps parallel copies from writing to the same temporary file.
            string temp = Path.Combine(Path.GetTempPath(), $"sendezentrale-eventbild-{Guid.NewGuid():N}.png");
            try
            {
                BitmapSource gedreht;
                using (FileStream quelle = File.OpenRead(datei))
                {
                    // OnLoad decodes the pixels at once, so the frame stays usable after the file
                    // stream is closed; only the first frame is used.
                    BitmapFrame bild = BitmapDecoder.Create(quelle, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
                    gedreht = Gedreht(bild, Ausrichtung(bild));
                }
                PngBitmapEncoder png = new();
                png.Frames.Add(BitmapFrame.Create(gedreht));
                using (FileStream ziel = File.Create(temp))
                    png.Save(ziel);
                // The rotated PNG is given to the same writer, which stores its own copy, so the
                // temporary file is not needed afterwards.
                return schreiben(temp);
            }
            catch (Exception)
            {
                // Any failure of the fallback is reported as one error, with the writer's first
                // exception as the inner exception.
                throw new InvalidOperationException(Sprache.T("Das Bildformat kennt Windows hier nicht."), e);
            }
            finally
            {
                // Runs on success and on failure alike; Loeschen does nothing when the file was
                // never created.
                Loeschen(temp);
            }
        }
    }

    private Bildzeile BildHinzu(Eventbild bild, bool neu, string? vorschau)
    {
        Brush leise = (Brush)_besitzer.FindResource("MutedBrush");
        // The thumbnail is only loaded when a path is given; the placeholder then shows "…" for a
        // copy still running and "?" for a file that could not be read.
        BitmapSource? miniatur = vorschau is null ? null : Vorschaubild(vorschau, 224);
        Border vorschaubild = new()
        {
            Width = 112, Height = 63,
            CornerRadius = (CornerRadius)_besitzer.FindResource("SmallCorner"),
            Background = miniatur is not null ? new ImageBrush(miniatur) { Stretch = Stretch.UniformToFill } : Zeilengrund,
            ToolTip = bild.Datei.Length > 0 ? bild.Datei : null,
            VerticalAlignment = VerticalAlignment.Top,
            Child = miniatur is not null ? null : new TextBlock
            { Text = vorschau is null ? "…" : "?", Foreground = leise, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        TextBox text = Planformular.Feld(bild.Text, 330);
        text.ToolTip = "Bildunterschrift";
        TextBox quelle = Planformular.Feld(bild.Quelle, 330);
        quelle.ToolTip = "Quelle — wer das Bild gemacht hat (optional)";
        Grid felder = new() { Margin = new Thickness(10, 0, 0, 0) };
        felder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        felder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        felder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        felder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Setzen(int reihe, string beschriftung, TextBox feld)
        {
            TextBlock etikett = new()
            {
                Text = beschriftung, Foreground = leise, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), ToolTip = feld.ToolTip
            };
            feld.Margin = new Thickness(0, reihe == 0 ? 0 : 4, 0, 0);
            Grid.SetRow(etikett, reihe);
            Grid.SetRow(feld, reihe);
            Grid.SetColumn(feld, 1);
            felder.Children.Add(etikett);
            felder.Children.Add(feld);
        }
        // Both labels are empty, so the Auto label column takes no width and the fields fill the
        // row; the tooltips tell caption and source apart.
        Setzen(0, "", text);
        Setzen(1, "", quelle);

        Button hoch = Kleinknopf("▲", "Bild nach vorn");
        Button runter = Kleinknopf("▼", "Bild nach hinten");
        Button weg = Kleinknopf("✕", "Bild entfernen");
        StackPanel knoepfe = new()
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 0, 0)
        };
        knoepfe.Children.Add(hoch);
        knoepfe.Children.Add(runter);
        knoepfe.Children.Add(weg);

        Grid reihe = new();
        reihe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        reihe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        reihe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        reihe.Children.Add(vorschaubild);
        Grid.SetColumn(felder, 1);
        reihe.Children.Add(felder);
        Grid.SetColumn(knoepfe, 2);
        reihe.Children.Add(knoepfe);
        Border karte = new()
        {
            Child = reihe,
            Background = (Brush)_besitzer.FindResource("TileBrush"),
            BorderBrush = (Brush)_besitzer.FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)_besitzer.FindResource("TileCorner"),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
        };

        // The button handlers capture the row object rather than its index, so they still act on
        // the right row after the rows are reordered.
        Bildzeile zeile = new() { Bild = bild, Neu = neu, Text = text, Quelle = quelle, Karte = karte, Vorschau = vorschaubild };
        hoch.Click += (_, _) => Verschieben(zeile, -1);
        runter.Click += (_, _) => Verschieben(zeile, 1);
        weg.Click += (_, _) => Entfernen(zeile);
        _bilder.Add(zeile);
        _bilderliste.Children.Add(karte);
        return zeile;
    }

    private Brush Zeilengrund => (Brush)_besitzer.FindResource("RaisedBrush");

    private static Button Kleinknopf(string zeichen, string tooltip) =>
        new() { Content = zeichen, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0), ToolTip = tooltip };

    private void Verschieben(Bildzeile zeile, int richtung)
    {
        int von = _bilder.IndexOf(zeile);
        int nach = von + richtung;
        // Moving the first row up gives nach = -1 and moving the last row down gives nach = Count,
        // so both do nothing; an unknown row gives von = -1.
        if (von < 0 || nach < 0 || nach >= _bilder.Count) return;
        (_bilder[von], _bilder[nach]) = (_bilder[nach], _bilder[von]);
        // The panel is refilled from the list, so the screen order always follows _bilder.
        _bilderliste.Children.Clear();
        foreach (Bildzeile z in _bilder)
            _bilderliste.Children.Add(z.Karte);
    }

    private void Entfernen(Bildzeile zeile)
    {
        // A row that is already gone is ignored, so it can never land in _weg twice.
        if (!_bilder.Remove(zeile)) return;
        _bilderliste.Children.Remove(zeile.Karte);
        _weg.Add(zeile);
    }

    // ---- Weblinks ----

    private void LinkHinzu(string? text, string? adresse, bool fokus = false)
    {
        TextBox textfeld = Planformular.Feld(text ?? string.Empty, 180);
        textfeld.ToolTip = "Text des Links";
        TextBox adressfeld = Planformular.Feld(adresse ?? string.Empty, 300);
        adressfeld.ToolTip = "Adresse (https://…)";
        Button weg = new() { Content = "✕", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Link entfernen" };
        StackPanel reihe = _f.Reihe(textfeld, adressfeld, weg);
        reihe.Margin = new Thickness(0, 0, 0, 6);
        (TextBox, TextBox, StackPanel) eintrag = (textfeld, adressfeld, reihe);
        // The entry is a value tuple of control references, so Remove finds exactly this row.
        weg.Click += (_, _) =>
        {
            _links.Remove(eintrag);
            _linkliste.Children.Remove(reihe);
        };
        _links.Add(eintrag);
        _linkliste.Children.Add(reihe);
        if (fokus)
            textfeld.Dispatcher.BeginInvoke(() => textfeld.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Eine Adresse ohne Schema (und ohne «mailto:») bekommt «https://» vorangestellt.</summary>
    internal static string Adresse(string eingabe)
    {
        string a = (eingabe ?? string.Empty).Trim();
        return a.Length == 0 || a.Contains("://", StringComparison.Ordinal) || a.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            ? a
            : "https://" + a;
    }

    // ---- Übernehmen und Abschliessen ----

    /// <summary>Fehlermeldung, oder null.</summary>
    public string? Pruefen()
    {
        // Checks only tasks that are still running; a failed copy has already removed its own row.
        if (_bilder.Any(z => z.Arbeit is { IsCompleted: false }))
            return Sprache.T("Die Bilder werden noch verkleinert — gleich noch einmal.");
        foreach ((TextBox text, TextBox adresse, _) in _links)
            if (adresse.Text.Trim().Length == 0 && text.Text.Trim().Length > 0)
                return Sprache.T("Beim Link «{0}» fehlt die Adresse.", text.Text.Trim());
        return null;
    }

    public void Uebernehmen(Planevent ev)
    {
        // The check box can hold null; only a checked box keeps the event in the history.
        ev.Historie = _historie.IsChecked == true;
        ev.Rueckblick = _bericht.Text.Trim();
        // Rows whose copy has not produced a file yet (empty Datei) are left out; captions and
        // sources are trimmed.
        ev.Bilder = _bilder.Where(z => z.Bild.Datei.Length > 0)
            .Select(z => new Eventbild { Datei = z.Bild.Datei, Text = z.Text.Text.Trim(), Quelle = z.Quelle.Text.Trim() }).ToList();
        // Links without an address are dropped, and the remaining addresses are completed by
        // Adresse.
        ev.Links = _links.Where(l => l.Adresse.Text.Trim().Length > 0)
            .Select(l => new Eventlink { Text = l.Text.Text.Trim(), Adresse = Adresse(l.Adresse.Text) }).ToList();
    }

    /// <summary>Vom Bearbeitungsdurchgang liegengebliebene Bilder wegräumen — nach dem Übernehmen sind es die wieder abgewählten, sonst alle.</summary>
    public void Abschliessen(bool uebernommen)
    {
        if (_ordner is null) return;
        // After accepting, only new pictures the user removed are deleted; after cancelling, every
        // new picture is deleted, kept or not. Pictures the event already had are never deleted.
        foreach (Bildzeile zeile in (uebernommen ? _weg : _bilder.Concat(_weg)).Where(z => z.Neu && z.Bild.Datei.Length > 0))
            Loeschen(Path.Combine(_ordner, Path.GetFileName(zeile.Bild.Datei)));
    }

    /// <summary>
    /// Deleting is best effort: a missing file is skipped, and I/O or access errors are swallowed.
    /// </summary>
    internal static void Loeschen(string datei)
    {
        try
        {
            if (File.Exists(datei)) File.Delete(datei);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ---- Vorschaubilder ----

    /// <summary>EXIF-Lage des Bildes, 1 wenn es keine angibt.</summary>
    private static int Ausrichtung(BitmapFrame frame)
    {
        try
        {
            // The orientation is expected as a ushort; a missing tag or a value of any other type
            // counts as 1, the upright position.
            return frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("System.Photo.Orientation")
                && meta.GetQuery("System.Photo.Orientation") is ushort lage ? lage : 1;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException or COMException)
        {
            return 1;
        }
    }

    /// <summary>Dreht und spiegelt das Bild nach der EXIF-Lage.</summary>
    private static BitmapSource Gedreht(BitmapSource bild, int ausrichtung)
    {
        (int drehung, bool spiegel) = ausrichtung switch
        {
            2 => (0, true),
            3 => (180, false),
            4 => (180, true),
            5 => (90, true),
            6 => (90, false),
            7 => (270, true),
            8 => (270, false),
            _ => (0, false),
        };
        // Orientation 1, and every value outside 2 to 8, needs no transform, so the source image
        // is returned unchanged.
        if (drehung == 0 && !spiegel) return bild;
        TransformGroup verwandeln = new();
        if (drehung != 0) verwandeln.Children.Add(new RotateTransform(drehung));
        // The rotation is added before the mirroring: orientation 5 rotates by 90 degrees and then
        // flips horizontally.
        if (spiegel) verwandeln.Children.Add(new ScaleTransform(-1, 1));
        return new TransformedBitmap(bild, verwandeln);
    }

    /// <summary>Kleines, nach der EXIF-Lage gedrehtes Vorschaubild — oder null, wenn die Datei fehlt oder sich nicht lesen lässt.</summary>
    internal static BitmapSource? Vorschaubild(string datei, int breite = 224)
    {
        try
        {
            if (!File.Exists(datei)) return null;
            BitmapImage bild = new();
            bild.BeginInit();
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is set, so the picture is decoded at 224 pixels wide and the height
            // follows its aspect ratio.
            bild.DecodePixelWidth = breite;
            bild.UriSource = new Uri(datei);
            bild.EndInit();
            // Freezing makes the bitmap read-only, so it can be handed to other threads.
            bild.Freeze();
            int lage;
            using (FileStream quelle = File.OpenRead(datei))
                lage = Ausrichtung(BitmapFrame.Create(quelle, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None));
            // The rotation is applied after decoding, so the 224 refers to the stored width: with
            // orientation 6 the finished thumbnail is 224 pixels high.
            BitmapSource gedreht = Gedreht(bild, lage);
            if (gedreht.CanFreeze && !gedreht.IsFrozen)
                gedreht.Freeze();
            return gedreht;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException
                                    or ArgumentException or UnauthorizedAccessException or COMException or FileFormatException)
        {
            return null;
        }
    }
}
