/*
 * Exports and imports style packages, shows import logs and jumps from a log entry to the style or
 * design it names, fills path fields through file and folder dialogs, and builds the alternative
 * plan views. For export, copies of all styles and image languages are handed to Stilpaket.Packen
 * on a background task. For import, copied lists go to Stilpaket.PaketEinspielen and then replace
 * the settings. ProtokollAblegen saves the resulting log and echoes every point to RegieMelden. It
 * opens the log window when points need checking, and that window calls back into
 * ImportpunktZeigen. The plan view switch rebuilds the PlanAnsicht grid from the Plan* building
 * blocks further down.
 */
namespace Sendezentrale.App;

using Sendezentrale.Sprachen;

using Sendezentrale.Planung;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Streams;

public partial class MainWindow
{
    /// <summary>
    /// Zum gewaehlten Design das Importprotokoll zeigen.
    /// </summary>
    private void DesignImportprotokoll_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected design. The log is looked up by the design's current
        // Name.
        if (OverlayGewaehlt is not { } ov) { return; }
        var p = Importprotokolle.FuerDesign(ov.Name);
        if (p is not null) { ProtokollZeigen(p); return; }
        Melden(Sprache.T("Zu «{0}» gibt es kein Importprotokoll — das Design wurde hier angelegt, nicht eingespielt.", ov.Name));
    }

    /// <summary>
    /// Beim Auswaehlen mitziehen, ob es zum gewaehlten Design ein Importprotokoll gibt — dann kann es
    /// gezeigt werden.
    /// </summary>
    private void DesignImportprotokollNachziehen()
    {
        // Returns quietly while the menu entry does not exist yet, so this refresh can be called
        // at any time.
        if (DesignImportprotokollEintrag is null) { return; }
        var p = OverlayGewaehlt is { } ov ? Importprotokolle.FuerDesign(ov.Name) : null;
        DesignImportprotokollEintrag.IsEnabled = p is not null;
        // The open count appears only when a log exists and Offen > 0; for example Offen = 3 gives
        // "Importprotokoll (3 offen) …". Every other case gets the plain label, and the entry is
        // disabled when there is no log.
        DesignImportprotokollEintrag.Header = p is null ? "Importprotokoll …"
            : p.Offen > 0 ? Sprache.T("Importprotokoll ({0} offen) …", p.Offen) : "Importprotokoll …";
    }

    /// <summary>
    /// Alle Stile samt Bildsprachen in <b>eine</b> Stil-Paket-Datei sichern.
    /// </summary>
    private async void StilePaketSichern_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the trimmed streaming folder only if one is entered; otherwise
        // InitialDirectory is null and the dialog picks its own start.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Sprache.T("Stile sichern"),
            FileName = "meine.sendestile",
            Filter = Sprache.T("Stil-Paket mit Videos (*{0})|*{0}", ".sendestile"),
            InitialDirectory = _einstellungen.StreamingOrdner.Trim().Length > 0
                ? _einstellungen.StreamingOrdner.Trim() : null!,
        };
        if (dlg.ShowDialog(this) != true) { return; }

        string datei = dlg.FileName;
        // The lists are built here on the UI thread, from Kopie() of each entry, before the
        // background task starts, so Packen never reads AlleStile or AlleBildsprachen itself.
        var stile = AlleStile.Select(s => s.Kopie()).ToList();
        var sprachen = AlleBildsprachen.Select(b => b.Kopie()).ToList();
        string streaming = _einstellungen.StreamingOrdner.Trim();
        Melden(Sprache.T("Stil-Paket «{0}» wird geschrieben …", Path.GetFileName(datei)));
        try
        {
            // Packing runs on the thread pool to keep the window responsive. The streaming folder
            // is captured beforehand, while _einstellungen.Musikordner is read inside the lambda
            // on the pool thread.
            var bericht = await Task.Run(() => Stilpaket.Packen(datei, stile, sprachen, streaming, _einstellungen.Musikordner));
            // The count comes from the list handed in, not from the report.
            Melden(Sprache.T("{0} Stile gesichert: {1}", stile.Count, bericht.Klartext));
            foreach (string h in bericht.Hinweise)
            {
                RegieMelden(Sprache.T("Stil-Paket: {0}", h));
            }
        }
        catch (Exception ex)
        {
            // Any exception from packing lands here, so a failed write is reported through Fehler
            // and never ends the async void handler.
            Fehler("Stile sichern", ex);
        }
    }

    /// <summary>
    /// Ein Stil-Paket einspielen — Stile und Bildsprachen ergaenzen, die mitgebrachten Dateien ablegen
    /// und das Importprotokoll fuehren. Wurde dafuer ein Streaming-Ordner angelegt, steht das im Protokoll.
    /// </summary>
    private async void StilePaketEinspielen_Click(object sender, RoutedEventArgs e)
    {
        // Both package extensions are offered, plus an "all files" fallback.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Sprache.T("Stile einspielen"),
            Filter = Sprache.T("Stil-Paket (*{0};*{1})|*{0};*{1}|Alle Dateien|*.*",
                ".sendestile", ".stile.json"),
            InitialDirectory = _einstellungen.StreamingOrdner.Trim().Length > 0
                ? _einstellungen.StreamingOrdner.Trim() : null!,
        };
        if (dlg.ShowDialog(this) != true) { return; }

        string datei = dlg.FileName;
        try
        {
            // Den Streaming-Ordner vor dem Einspielen klaeren.
            var (streaming, neu) = StreamingordnerFuerImport();
            var stile = AlleStile.Select(s => s.Kopie()).ToList();
            var sprachen = AlleBildsprachen.Select(b => b.Kopie()).ToList();
            Melden(Sprache.T("Stil-Paket «{0}» wird eingespielt …", Path.GetFileName(datei)));
            // The copied lists are handed in and later written back into the settings, so whatever
            // the import leaves in them becomes the new set of styles and image languages.
            var paket = await Task.Run(() => Stilpaket.PaketEinspielen(datei, stile, sprachen, streaming, _einstellungen.Musikordner));

            // Only a newly created streaming folder adds an "adjusted" entry, going from "(none
            // entered)" to the new folder.
            if (neu)
            {
                paket.Protokoll.Angepasst(
                    Sprache.T("Streaming-Ordner"),
                    Sprache.T("(keiner eingetragen)"),
                    Sprache.T("{0} (angelegt und in den Einstellungen eingetragen)", streaming));
            }
            // The settings are replaced only after the import task finished without an exception;
            // on failure the catch below runs and the previous lists stay in place.
            _einstellungen.Stile = stile;
            // Image languages pass through Bildsprachen.Ergaenzen instead of being assigned
            // directly like the styles.
            _einstellungen.Bildsprachen = Bildsprachen.Ergaenzen(sprachen);
            StileSpeichern();
            // Selects the last style, index AlleStile.Count - 1.
            StileZeigen(AlleStile.Count - 1);

            RegieMelden(Sprache.T("Stile eingespielt: {0}", paket.Einspielung.Klartext));
            // The trailing period is trimmed because ProtokollAblegen appends its own " — n
            // Dateien abgelegt" and closing punctuation to this text.
            ProtokollAblegen(paket.Protokoll, paket.Einspielung.Klartext.TrimEnd('.'));
        }
        catch (Exception ex)
        {
            Fehler("Stile einspielen", ex);
        }
    }

    /// <summary>Das Protokoll des letzten eingespielten Stil-Pakets zeigen.</summary>
    private void StileImportprotokoll_Click(object sender, RoutedEventArgs e)
    {
        if (Importprotokolle.LetzteStile() is { } p)
        {
            ProtokollZeigen(p);
        }
        else
        {
            // Shown when Importprotokolle.LetzteStile() returns null.
            Melden("Es wurden hier noch keine Stile eingespielt.");
        }
    }

    /// <summary>
    /// Saves the log, mirrors it into the program log, posts a one-line summary, and opens the log
    /// window if anything is left to check.
    /// </summary>
    private void ProtokollAblegen(Importprotokoll p, string meldung)
    {
        // A failed save is only reported through RegieMelden; the points are still echoed and the
        // summary still shown.
        try
        {
            Importprotokolle.Speichern(p);
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Importprotokoll liess sich nicht speichern: {0}", ex.Message));
        }
        // Jeden Punkt auch ins Programmprotokoll.
        foreach (var punkt in p.Punkte)
        {
            RegieMelden(Sprache.T("Import «{0}» · {1}: {2}", p.Paket, Importgruppen.Text(punkt.Gruppe), punkt.Klartext));
        }
        // Counts points in group "uebernommen" whose Vorher is non-empty. For example, three such
        // points give "… — 3 Dateien abgelegt".
        int geschrieben = p.Punkte.Count(x => x.Gruppe == "uebernommen" && x.Vorher.Length > 0);
        // Singular or plural wording is chosen by the count. Example: geschrieben = 1 and
        // ZuPruefen = 2 give "X — 1 Datei abgelegt, 2 Punkte im Importprotokoll zu prüfen."; with
        // ZuPruefen = 0 the text just ends in ".".
        Melden(Sprache.T(geschrieben == 1 ? "{0} — {1} Datei abgelegt" : "{0} — {1} Dateien abgelegt", meldung, geschrieben)
            + (p.ZuPruefen > 0 ? Sprache.T(p.ZuPruefen == 1 ? ", {0} Punkt im Importprotokoll zu prüfen." : ", {0} Punkte im Importprotokoll zu prüfen.", p.ZuPruefen) : "."));
        // The window opens on its own only when points need checking; otherwise it is reached
        // through the menu entries.
        if (p.ZuPruefen > 0)
        {
            ProtokollZeigen(p);
        }
    }

    private void ProtokollZeigen(Importprotokoll p)
    {
        // The window gets two callbacks. One saves an edited log, showing save errors through
        // Melden instead of throwing. The other navigates to a point, always bound to the log p
        // passed in here.
        Importprotokollfenster.Zeigen(this, p,
            p2 => { try { Importprotokolle.Speichern(p2); } catch (Exception ex) { Melden(Sprache.T("Importprotokoll: {0}", ex.Message)); } },
            punkt => ImportpunktZeigen(p, punkt));
    }

    /// <summary>
    /// Zum Punkt des Importprotokolls wechseln: beim Stil-Paket zum Stil, sonst zum Design samt
    /// Element und Szene.
    /// </summary>
    private void ImportpunktZeigen(Importprotokoll p, Importpunkt punkt)
    {
        // A style package leads to step 2. The style is matched by trimmed, case-insensitive name;
        // without a match the view stays on that step.
        if (p.Art == "Stile")
        {
            SchrittZeigen(2, false);
            int i = AlleStile.FindIndex(s => string.Equals(s.Name.Trim(), punkt.Stil.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                StileZeigen(i);
            }
        }
        else if (_overlays.FirstOrDefault(d => string.Equals(d.Name, p.Ziel, StringComparison.OrdinalIgnoreCase)) is { } ov)
        {
            // A design is matched by its untrimmed name, ignoring case, against p.Ziel.
            SchrittZeigen(3, false);
            // The list selection is set only when a different design is selected.
            if (OverlayGewaehlt != ov)
            {
                OverlayListe.SelectedItem = ov;
            }
            // An element is found by exact, case-sensitive Kennung. The first scene of the design
            // whose Kennung is listed in the element's Szenen, ignoring case, becomes the working
            // scene, and then design step 7 opens.
            if (punkt.Element.Length > 0
                && ov.Elemente.FirstOrDefault(x => x.Kennung == punkt.Element) is { } el)
            {
                if (ov.Szenen.FirstOrDefault(s => el.Szenen.Contains(s.Kennung, StringComparer.OrdinalIgnoreCase)) is { } szene)
                {
                    ArbeitsszeneSetzen(szene);
                }
                DesignSchrittZeigen(7);
                // Rows are found by reference equality of their Tag with the element object, not
                // by name.
                var zeile = ElementListe.Items.OfType<DockPanel>().FirstOrDefault(z => ReferenceEquals(z.Tag, el));
                if (zeile is not null)
                {
                    ElementListe.SelectedItem = zeile;
                    ElementListe.ScrollIntoView(zeile);
                }
            }
            else if (punkt.Schritt > 0)
            {
                // Without an element, the point's own step is shown, but only if it is positive.
                DesignSchrittZeigen(punkt.Schritt);
            }
        }
        else
        {
            // Returns before Activate, so the main window is not brought forward when the design
            // is gone.
            Melden(Sprache.T("Das Design «{0}» gibt es nicht mehr (umbenannt oder gelöscht).", p.Ziel));
            return;
        }
        // Brings the main window forward, since this runs from the log window's callback.
        Activate();
    }

    // ---- Pfadfelder -----------------------------------------------------
    //
    // Jede Pfadzeile bekommt einen "Waehlen"-Knopf. Welcher Ort zu waehlen ist und der Dateityp, steht
    // in Pfadfelder genau EINMAL pro Feld.

    private void Pfad_Waehlen(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the TextBox name, which serves as both the key into Pfadfelder and
        // the name for FindName.
        if (sender is not Button { Tag: string name })
        {
            return;
        }
        if (!Pfadfelder.TryGetValue(name, out var art))
        {
            Melden(Sprache.T("Für «{0}» ist keine Auswahl hinterlegt — das ist ein Fehler im Programm (MainWindow.Pfadfelder.cs).", name));
            return;
        }
        if (FindName(name) is not TextBox zeile)
        {
            Melden(Sprache.T("Das Feld «{0}» gibt es nicht — das ist ein Fehler im Programm.", name));
            return;
        }

        string jetzt = zeile.Text.Trim();
        // Music fields use Musikbasis instead of the trimmed streaming folder. That one base is
        // used both for the start folder and for making the result relative.
        string streamingordner = art.Musik ? _einstellungen.Musikbasis : _einstellungen.StreamingOrdner.Trim();
        string? start = Startordner(jetzt, art, streamingordner);
        string waehlung;
        if (art.Ordner)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Sprache.T(art.Titel) };
            if (start is not null) { dlg.InitialDirectory = start; }
            if (dlg.ShowDialog(this) != true) { return; }
            waehlung = dlg.FolderName;
        }
        else
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = Sprache.T(art.Titel), Filter = Sprache.T(art.Filter) };
            if (start is not null) { dlg.InitialDirectory = start; }
            if (dlg.ShowDialog(this) != true) { return; }
            waehlung = dlg.FileName;
        }
        // Only fields marked RelativZumStreamingordner store a relative path, where Pfadhilfe
        // allows it; all others store the absolute choice.
        zeile.Text = art.RelativZumStreamingordner ? Pfadhilfe.RelativWennMoeglich(waehlung, streamingordner) : waehlung;
    }

    /// <summary>Wo der Auswahl-Dialog losgehen soll: im eingetragenen Ordner, sonst nahe dran.</summary>
    private static string? Startordner(string jetzt, Pfadfeld art, string streamingordner)
    {
        // An empty field skips straight to the fallback at the end.
        if (jetzt.Length > 0)
        {
            // Eine relative Angabe gilt vom Streaming-Ordner aus.
            string voll = Pfadhilfe.Voll(jetzt, streamingordner);
            try
            {
                // A folder field starts in the folder itself if it exists. Otherwise the parent is
                // tried; for a file field ending in …\clips\intro.mp4 that is …\clips.
                if (art.Ordner && Directory.Exists(voll))
                {
                    return voll;
                }
                // GetDirectoryName yields null or empty for a root, which the next check catches.
                string uebergeordnet = Path.GetDirectoryName(voll)!;
                if (!string.IsNullOrEmpty(uebergeordnet) && Directory.Exists(uebergeordnet))
                {
                    return uebergeordnet;
                }
            }
            catch (ArgumentException)
            {
                // ungueltige Zeichen im Feld → ganz von vorne
            }
        }
        // The fallback applies only to relative fields with an existing streaming folder;
        // otherwise null leaves the dialog's default start.
        return art.RelativZumStreamingordner && streamingordner.Length > 0 && Directory.Exists(streamingordner)
            ? streamingordner
            : null;
    }

    // ---- Plan: Ansichten ------------------------------------------------
    //
    // "termine" zeigt die Terminliste, die uebrigen Ansichten werden in PlanAnsicht aufgebaut.

    private void PlanAnsicht_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string ansicht })
        {
            return;
        }
        // The choice is stored before the null check, so a view checked during initialisation is
        // still remembered.
        _planAnsicht = ansicht;
        if (PlanTerminKnoepfe is null || StreamListe is null || PlanAnsicht is null)
        {
            return; // zugegriffen, bevor die Ansicht steht (XAML-Initialisierung)
        }
        // Only "termine" shows the list controls; every other view hides them and shows the
        // PlanAnsicht grid instead.
        bool termine = ansicht == "termine";
        foreach (UIElement normal in new UIElement[] { PlanSpontan, PlanTerminKnoepfe, PlanTerminStand, StreamListe, PlanTerminFuss })
        {
            normal.Visibility = termine ? Visibility.Visible : Visibility.Collapsed;
        }
        PlanAnsicht.Visibility = termine ? Visibility.Collapsed : Visibility.Visible;
        PlanAnsichtAuffrischen();
    }

    /// <summary>
    /// Rebuilds the plan view from scratch each time it is called.
    /// </summary>
    private void PlanAnsichtAuffrischen()
    {
        if (PlanAnsicht is null)
        {
            return;
        }
        // Rows, columns and children are all cleared so every builder starts from an empty grid.
        // "termine" or an unknown key leaves the grid empty.
        PlanAnsicht.Children.Clear();
        PlanAnsicht.RowDefinitions.Clear();
        PlanAnsicht.ColumnDefinitions.Clear();
        UIElement? inhalt = _planAnsicht switch
        {
            "kalender" => KalenderBauen(),
            "wochen" => WochenplaeneBauen(),
            "serien" => SerienBauen(),
            "events" => EventsBauen(),
            "pausen" => PausenBauen(),
            _ => null,
        };
        if (inhalt is not null)
        {
            PlanAnsicht.Children.Add(inhalt);
        }
    }

    // ---- Bausteine der Ansichten ----------------------------------------

    private Brush Pinsel(string schluessel)
        => (Brush)FindResource(schluessel);

    /// <summary>
    /// The right and bottom margin space out buttons placed next to and below each other.
    /// </summary>
    private Button PlanKnopf(string text, Action klick, string? tooltip = null, bool haupt = false)
    {
        var knopf = new Button { Content = text, ToolTip = tooltip, Margin = new Thickness(0, 0, 8, 6) };
        if (haupt)
        {
            knopf.Style = (Style)FindResource("Hauptknopf");
        }
        knopf.Click += (_, _) => klick();
        return knopf;
    }

    /// <summary>
    /// The task is started and not awaited, so the click returns at once.
    /// </summary>
    private Button PlanKnopf(string text, Func<Task> klick, string? tooltip = null, bool haupt = false)
        => PlanKnopf(text, () => { _ = klick(); }, tooltip, haupt);

    private TextBlock PlanText(string text, double groesse = 12, bool leise = false, bool fett = false)
        => new()
        {
            Text = text,
            FontSize = groesse,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Pinsel(leise ? "MutedBrush" : "TextBrush"),
            FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal,
        };

    /// <summary>
    /// Returns a Border in both cases, so callers need not care whether the edge is dashed.
    /// </summary>
    private Border PlanBlock(UIElement inhalt, Brush rand, double dicke = 1, bool gestrichelt = false,
        Action? klick = null, string? tooltip = null)
    {
        var rahmen = new Border
        {
            Child = inhalt,
            BorderBrush = rand,
            BorderThickness = new Thickness(dicke),
            CornerRadius = new CornerRadius(6),
            Background = Pinsel(gestrichelt ? "BgBrush" : "RaisedBrush"),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = tooltip,
        };
        // The inner border loses its thickness and margin. The grid takes over the bottom margin
        // and, if given, the click.
        if (gestrichelt)
        {
            // Ein Border zeichnet keinen gestrichelten Rand — den uebernimmt ein Rechteck darunter.
            var zweiter = new Grid();
            var rechteck = new System.Windows.Shapes.Rectangle
            {
                Stroke = rand,
                StrokeDashArray = [4, 3],
                RadiusX = 6,
                RadiusY = 6,
                StrokeThickness = 1,
            };
            rahmen.BorderThickness = new Thickness(0);
            rahmen.Margin = new Thickness(0);
            zweiter.Children.Add(rechteck);
            zweiter.Children.Add(rahmen);
            zweiter.Margin = new Thickness(0, 0, 0, 4);
            if (klick is not null)
            {
                zweiter.Cursor = System.Windows.Input.Cursors.Hand;
                zweiter.MouseLeftButtonUp += (_, _) => klick();
            }
            return new Border { Child = zweiter };
        }
        if (klick is not null)
        {
            rahmen.Cursor = System.Windows.Input.Cursors.Hand;
            rahmen.MouseLeftButtonUp += (_, _) => klick();
        }
        return rahmen;
    }

    /// <summary>
    /// The title is translated first and then upper-cased with PlanKultur.
    /// </summary>
    private Border PlanKachel(UIElement inhalt, string? titel = null)
    {
        var stapel = new StackPanel();
        if (titel is not null)
        {
            stapel.Children.Add(new TextBlock
            {
                Text = Sprache.T(titel).ToUpper(PlanKultur),
                Style = (Style)FindResource("TileLabel"),
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        stapel.Children.Add(inhalt);
        return new Border { Style = (Style)FindResource("Tile"), Child = stapel, Margin = new Thickness(0, 0, 0, 10) };
    }

    /// <summary>
    /// Eine Zeitangabe fuer den Plan: auf Englisch ueber <see cref="Sprache.Zeit"/>, sonst im deutschen
    /// Format mit <see cref="PlanKultur"/>.
    /// </summary>
    private static string PlanZeit(System.DateTime zeit, string deutsch, string englisch)
        => Sprache.IstEnglisch
            ? Sprache.Zeit(zeit, deutsch, englisch)
            : zeit.ToString(deutsch, PlanKultur);

    /// <summary>
    /// Builds the label for a time window: all-day windows show only the day range, and multi-day
    /// windows show day and time at each end.
    /// </summary>
    private static string Fenstertext(Zeitfenster f)
    {
        string Tag(System.DateTime d) => PlanZeit(d, "ddd dd.MM.", "ddd M/d");
        string zeitraum = f.LetzterTag > f.ErsterTag ? Tag(f.ErsterTag) + " – " + Tag(f.LetzterTag) : Tag(f.ErsterTag);
        if (f.Ganztags)
        {
            return zeitraum + " · " + Sprache.T("ganztags");
        }
        // A one-day window gives "day · 14:00–15:00"; a window running over several days gives
        // "day 14:00 – day 15:00".
        return f.LetzterTag > f.ErsterTag
            ? $"{Tag(f.Beginn)} {f.Beginn:HH:mm} – {Tag(f.Ende)} {f.Ende:HH:mm}"
            : $"{zeitraum} · {f.Beginn:HH:mm}–{f.Ende:HH:mm}";
    }

    /// <summary>
    /// Multiples of 30 from one hour upward show in hours: 90 → "1.5 h" (decimal sign per current
    /// culture) and 120 → "2 h". Other values stay in minutes: 45 → "45 min", 100 → "100 min".
    /// </summary>
    private static string Dauertext(int minuten)
        => minuten >= 60 && minuten % 30 == 0 ? $"{minuten / 60.0:0.#} h" : $"{minuten} min";
}
