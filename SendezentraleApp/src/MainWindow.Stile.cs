/*
 * Backs the styles page, the Stream Deck page and the lookup of design and style for each
 * appointment in the main window. The style handlers all work on the live list returned by
 * AlleStile, change it through Stilverwaltung or Videovorschlag, then write it back with
 * StileSpeichern, redraw it with StileZeigen and report the result through Melden. The Stream Deck
 * part finds the plugin folder shipped with the program and copies it into the Elgato plugin
 * folder under the user's application data. If the Stream Deck process is running, it is stopped
 * before the copy and started again afterwards. StilFuer combines the appointment's style with the
 * design chosen by DesignFuer.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Termin = Sendezentrale.Streams.Streamtermin;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    #region Seite: Stile

    private void StilNeu_Click(object sender, RoutedEventArgs e)
    {
        // AlleStile returns the list held in the settings, not a copy, so Anlegen adds to the
        // settings directly and StileSpeichern only has to persist them.
        var alle = AlleStile;
        var name = Namensfenster.Fragen(this, "Neuer Stil",
            "Wie soll der Stil heissen? Unter diesem Namen steht er an jedem Termin zur Wahl.",
            Stilkatalog.FreierName(alle, "Stil"));
        if (name is null)
            return;

        // The key is the name in lower case with every space removed, so "Mein Stil" becomes
        // "meinstil".
        var kennung = name.ToLowerInvariant().Replace(" ", string.Empty);
        // A null result means the name is already taken; in that case nothing is saved and the
        // list is left unchanged.
        if (Stilverwaltung.Anlegen(alle, name, kennung) is null)
        {
            Melden(Sprache.T("«{0}» gibt es schon.", name));
            return;
        }

        StileSpeichern();
        // Selects the last row of the list.
        StileZeigen(alle.Count - 1);
        Melden(Sprache.T("Stil «{0}» angelegt. Jetzt die Videos zuordnen — «Videos suchen» holt sie aus dem Streaming-Ordner.", name));
    }

    private void StilVerdoppeln_Click(object sender, RoutedEventArgs e)
    {
        var quell = StilGewaehlt;
        if (quell is null)
        {
            Melden("Erst einen Stil wählen.");
            return;
        }

        var alle = AlleStile;
        // A null copy ends the handler silently, with nothing saved and no message.
        var kopie = Stilverwaltung.Verdoppeln(alle, quell.Name);
        if (kopie is null)
            return;

        StileSpeichern();
        StileZeigen(alle.Count - 1);
        Melden(Sprache.T("«{0}» ist eine Kopie von «{1}» — samt Videos und Bildsprache.",
            kopie.Name, quell.Name));
    }

    private void StilUmbenennen_Click(object sender, RoutedEventArgs e)
    {
        var stil = StilGewaehlt;
        if (stil is null)
        {
            Melden("Erst einen Stil wählen.");
            return;
        }

        // Counts the appointments that refer to the style only to build the dialog text; this
        // count does not change anything.
        var termine = Stilverwaltung.TermineAn(_datenbank.Streams(), stil.Name);
        var neu = Namensfenster.Fragen(this, "Stil umbenennen",
            Sprache.T("Neuer Name für «{0}».", stil.Name)
                + (termine.Count > 0
                    ? "\n\n" + Sprache.T("{0} kommende Termine nennen ihn — sie werden mitgezogen.", termine.Count)
                    : string.Empty),
            stil.Name);
        if (neu is null)
            return;

        // The selected row is read before the change so the same row can be selected again after
        // the list is redrawn.
        var zeile = StilListe.SelectedIndex;
        var alle = AlleStile;
        var geaendert = Stilverwaltung.Umbenennen(alle, _datenbank.Streams(), stil.Name, neu);
        if (!string.Equals(stil.Name, neu, StringComparison.Ordinal))
        {
            // Den eigenen Namen zu behalten ist kein Treffer —
            // nur einer obendrauf sagt, dass es den noch einmal gibt.
            Melden(Sprache.T("«{0}» gibt es schon — Namen bleiben eindeutig, sonst wäre am Termin nicht zu sehen, welcher gemeint ist.", neu));
            return;
        }

        // Every appointment returned by Umbenennen is written back to the database one at a time.
        foreach (var termin in geaendert)
        {
            _datenbank.StreamSpeichern(termin);
        }

        StileSpeichern();
        StileZeigen(zeile);
        // The stream list is reloaded so the renamed style shows up on the appointments as well.
        StreamsLaden();
        Melden(geaendert.Count > 0
            ? Sprache.T("Umbenannt in «{0}» — {1} Termine wurden mitgezogen.", neu, geaendert.Count)
            : Sprache.T("Umbenannt in «{0}».", neu));
    }

    private void StilEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var stil = StilGewaehlt;
        if (stil is null)
        {
            Melden("Erst einen Stil wählen.");
            return;
        }

        var alle = AlleStile;
        // With one style or fewer the removal is refused, so the list never becomes empty through
        // this handler.
        if (alle.Count <= 1)
        {
            Melden("Der letzte Stil bleibt — ohne ihn gibt es keine Intro-, Pausen- und Outro-Videos und kein Rezept fürs Thumbnail.");
            return;
        }

        var termine = Stilverwaltung.TermineAn(_datenbank.Streams(), stil.Name);
        // The warning names the first style in the list that is not the one being removed.
        if (MessageBox.Show(this, Sprache.T("Stil „{0}“ entfernen?", stil.Name)
                + (termine.Count > 0
                    ? "\n\n" + Sprache.T("{0} kommende Termine nennen ihn — sie liefen danach mit «{1}».",
                        termine.Count, alle.First(x => !ReferenceEquals(x, stil)).Name)
                    : string.Empty),
                Sprache.T("Stil entfernen"), MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        var zeile = StilListe.SelectedIndex;
        if (!Stilverwaltung.Entfernen(alle, stil.Name))
            return;

        StileSpeichern();
        // Selects the row above the removed one. For example, removing row 3 selects row 2, and
        // removing row 0, or removing with no row selected (index -1), selects row 0.
        StileZeigen(Math.Max(0, zeile - 1));
        Melden(Sprache.T("Stil «{0}» entfernt.", stil.Name));
    }

    private void StilVideosVorschlagen_Click(object sender, RoutedEventArgs e)
    {
        var ordner = _einstellungen.StreamingOrdner.Trim();
        // The folder path is trimmed first, so a path of only spaces counts as not set.
        if (ordner.Length == 0 || !Directory.Exists(ordner))
        {
            Melden("Kein Streaming-Ordner hinterlegt oder es gibt ihn nicht (⚙ Einstellungen → Ablauf der Sendung).");
            return;
        }

        // The count is taken before the suggestion so that newly created styles can be counted
        // afterwards.
        var anzahl = AlleStile.Count;
        // Both the source key and the display name of every style are passed in as words to look
        // for in the file names.
        var gefunden = Videovorschlag.Lesen(ordner, AlleStile.SelectMany(s => new[] { s.Quellenkennung, s.Name }));
        if (gefunden.Count == 0)
        {
            Melden(Sprache.T("In «{0}» liegt nichts, dessen Name eine Rolle verrät (intro, pause, outro, schlussbild).", ordner));
            return;
        }

        var (stile, meldungen) = Videovorschlag.Vorschlagen(gefunden, AlleStile);
        // No messages means nothing was filled in, so the settings stay as they are.
        if (meldungen.Count == 0)
        {
            Melden(Sprache.T("{0} Dateien gefunden — aber alle Felder sind schon gefüllt. Es wurde nichts geändert.",
                gefunden.Count));
            return;
        }

        var zeile = StilListe.SelectedIndex;
        // The suggestion returns a complete list of styles, which replaces the list in the
        // settings as a whole.
        _einstellungen.Stile = stile.ToList();
        StileSpeichern();
        StileZeigen(zeile);

        foreach (var meldung in meldungen)
            RegieMelden(Sprache.T("Videovorschlag: {0}", meldung));
        // For example, 3 styles before and 5 after gives 2, and the summary then starts with "2
        // neue Stile angelegt".
        var neu = stile.Count - anzahl;
        Melden(Sprache.T("{0} Einträge aus {1} Dateien — {2}Einzelheiten im Protokoll.",
            meldungen.Count, gefunden.Count,
            neu > 0 ? Sprache.T("{0} neue Stile angelegt, ", neu) : string.Empty));
    }

    // Die Videoquellen der Stile in die Szenen eines Designs legen. Dafür muss die Regie mit OBS
    // verbunden sein.
    private async void StilInObs_Click(object sender, RoutedEventArgs e)
    {
        if (_obs?.Verbunden != true)
        {
            Melden("Dafür muss die Regie mit OBS verbunden sein — «03 Senden» → «Mit OBS verbinden» (oder «OBS starten und verbinden»).");
            return;
        }

        // Uses the design selected on the overlay page; if none is selected, it falls back to the
        // first design.
        var design = OverlayGewaehlt ?? Designs.FirstOrDefault();
        if (design is null)
        {
            Melden("Es gibt kein Design — ohne seine Szenen weiss niemand, wohin die Videos gehören.");
            return;
        }

        try
        {
            // The returned number counts the sources created or updated; zero produces the
            // "nothing to do" message.
            var angelegt = await VideoquellenBauenAsync(design, CancellationToken.None);
            Melden(angelegt > 0
                ? Sprache.T("{0} Quellen in den Szenen von «{1}» angelegt oder nachgezogen — alle {2} Stile.",
                    angelegt, design.Name, AlleStile.Count)
                : Sprache.T("Nichts zu tun: In «{0}» liegen die Videoquellen aller Stile bereits.", design.Name));
        }
        catch (Exception ex)
        {
            Melden(Sprache.T("In OBS anlegen: {0}", ex.Message));
        }
    }

    // Die Stile prüfen. In OBS wird nur nachgesehen, wenn gerade verbunden.
    private async void StilPruefen_Click(object sender, RoutedEventArgs e)
    {
        await StilePruefenAsync();
    }

    /// <summary>
    /// Fills the findings list on the page and shows a text instead when there are no findings.
    /// </summary>
    private async Task StilePruefenAsync()
    {
        // Without the findings control there is nowhere to show results, so the check does not run
        // at all.
        if (StilBefunde is null)
            return;

        // Bis zu 10 Sekunden für die Frage an OBS.
        List<string> quellen = null;
        // quellen stays null when OBS is not connected or the query fails. The check then runs
        // without OBS, and the empty-state text says that the sources were not checked there.
        if (_obs?.Verbunden == true)
        {
            try
            {
                using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Only the first item of each input tuple is kept and passed to the check as a
                // list of names.
                quellen = (await _obs.EingaengeAsync(abbruch.Token)).Select(q => q.Item1).ToList();
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("Stile prüfen (OBS): {0}", ex.Message));
            }
        }

        // File.Exists is passed in as the test for whether a file is present; the second-to-last
        // argument is null.
        var befunde = Stilverwaltung.Pruefen(AlleStile, _datenbank.Streams(),
            _einstellungen.StreamingOrdner, File.Exists, quellen,
            null, _einstellungen.Musikordner);

        StilBefunde.ItemsSource = befunde;
        StilBefundeLeer.Visibility = befunde.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        StilBefundeLeer.Text = Sprache.T("Alles in Ordnung — Dateien da, Kennungen gesetzt, kein Termin zeigt ins Leere.")
                               + (quellen is null ? " " + Sprache.T("(Ohne OBS-Verbindung ungeprüft: ob es die Quellen dort wirklich gibt.)") : string.Empty);

        // Any finding that is not a warning counts as a hint. For example, 5 findings with 2
        // warnings are reported as 2 warnings and 3 hints.
        var warnungen = befunde.Count(b => b.Stufe == Stilstufe.Warnung);
        Melden(befunde.Count == 0
            ? "Stile geprüft: nichts zu beanstanden."
            : Sprache.T("Stile geprüft: {0} Warnung(en), {1} Hinweis(e).", warnungen, befunde.Count - warnungen));
    }

    #endregion

    #region Seite: Stream Deck

    // Der Plugin-Ordner liegt neben dem Programm oder in einem Ordner darüber.
    private static string PluginQuelle()
    {
        // Looks first in a streamdeck folder next to the executable.
        var nebenan = Path.Combine(AppContext.BaseDirectory, "streamdeck", Pluginordner);
        if (Directory.Exists(nebenan))
            return nebenan;

        // Then walks from the program folder up through every parent to the drive root and returns
        // the first match. The first pass repeats the check above. If nothing is found anywhere,
        // the result is null.
        for (var ordner = new DirectoryInfo(AppContext.BaseDirectory); ordner is not null; ordner = ordner.Parent)
        {
            var kandidat = Path.Combine(ordner.FullName, "streamdeck", Pluginordner);
            if (Directory.Exists(kandidat))
                return kandidat;
        }

        return null;
    }

    private void StreamdeckStandZeigen()
    {
        // The plugin counts as installed if its folder exists under Elgato\StreamDeck\Plugins in
        // the user's roaming application data.
        var installiert = Directory.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Elgato", "StreamDeck", "Plugins", Pluginordner));
        var laeuft = StreamdeckProzess() is not null;
        var stand = installiert
            ? laeuft
                ? Sprache.T("Plugin installiert · Stream Deck läuft.")
                : Sprache.T("Plugin installiert · Stream Deck läuft gerade nicht.")
            : Sprache.T("Plugin noch nicht installiert.");

        // The status text goes into whichever of the two labels exist, so it appears on both
        // pages.
        if (StreamdeckStand is not null)
            StreamdeckStand.Text = stand;
        if (StreamdeckStandBetrieb is not null)
            StreamdeckStandBetrieb.Text = stand;
    }

    private async void StreamdeckPlugin_Click(object sender, RoutedEventArgs e)
    {
        var quelle = PluginQuelle();
        if (quelle is null)
        {
            MessageBox.Show(this,
                Sprache.T("Der Plugin-Ordner liegt nicht neben dem Programm. Er kommt mit dem Setup — nach einem Update ist er wieder da."),
                Sprache.T("Stream-Deck-Plugin"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var ziel = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Elgato", "StreamDeck", "Plugins", Pluginordner);
        var schonDa = Directory.Exists(ziel);
        // Whether the process is running is read once here; it decides the dialog text, the
        // shutdown step and the later restart.
        var laeuft = StreamdeckProzess() is not null;

        if (MessageBox.Show(this,
                (schonDa ? Sprache.T("Das Plugin ist schon installiert. Soll es überschrieben werden?\n\n") : string.Empty)
                + Sprache.T("Kopiert wird nach:\n{0}\n\n", ziel)
                + (laeuft
                    ? Sprache.T("Das Stream Deck läuft gerade. Die Sendezentrale beendet es, spielt das Plugin ein und startet es wieder — anders liest es ein neues Plugin nicht ein.")
                    : Sprache.T("Das Stream Deck läuft gerade nicht — beim nächsten Start sind die Tasten da.")),
                Sprache.T("Stream-Deck-Plugin installieren"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        try
        {
            string programm = null;
            if (laeuft)
            {
                // The program path is read while the process is still running, because the path
                // can be read from the running process only before it is stopped.
                programm = StreamdeckPfad();
                Melden("Stream Deck wird beendet …");
                if (!await StreamdeckBeendenAsync())
                {
                    MessageBox.Show(this,
                        Sprache.T("Das Stream Deck liess sich nicht beenden. Bitte von Hand schliessen (Symbol neben der Uhr → Beenden) und noch einmal drücken."),
                        Sprache.T("Stream-Deck-Plugin"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            Directory.CreateDirectory(ziel);
            var kopiert = 0;
            // Copies the whole folder tree recursively, keeping relative paths and overwriting
            // existing files. kopiert counts the copied files.
            foreach (var datei in Directory.EnumerateFiles(quelle, "*", SearchOption.AllDirectories))
            {
                var relativ = Path.GetRelativePath(quelle, datei);
                var nach = Path.Combine(ziel, relativ);
                Directory.CreateDirectory(Path.GetDirectoryName(nach));
                File.Copy(datei, nach, true);
                kopiert++;
            }

            // Without a manifest.json in the target folder, the handler stops with a warning and
            // skips the restart.
            if (!File.Exists(Path.Combine(ziel, "manifest.json")))
            {
                MessageBox.Show(this,
                    Sprache.T("Das Kopieren ging durch, aber im Zielordner liegt keine manifest.json:\n\n{0}", ziel),
                    Sprache.T("Stream-Deck-Plugin"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var neuGestartet = false;
            // A restart is tried only if a program path was found earlier, which happens only when
            // Stream Deck was running.
            if (programm is not null && File.Exists(programm))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(programm) { UseShellExecute = true });
                    neuGestartet = true;
                }
                catch (Exception ex)
                {
                    RegieMelden(Sprache.T("Stream Deck starten: {0}", ex.Message));
                }
            }

            // The closing dialog combines three parts: whether Stream Deck was restarted, how to
            // find the keys, and whether the remote control setting is still off.
            var fernbedienungAus = !_einstellungen.FernbedienungAn;
            StreamdeckStandZeigen();
            Melden(Sprache.T("Stream-Deck-Plugin installiert ({0} Dateien).", kopiert));
            MessageBox.Show(this,
                Sprache.T("Installiert: {0} Dateien nach\n{1}\n\n", kopiert, ziel)
                + (neuGestartet
                    ? Sprache.T("Das Stream Deck wurde wieder gestartet — es braucht ein paar Sekunden, bis es oben ist.")
                    : laeuft
                        ? Sprache.T("⚠ Das Stream Deck liess sich nicht wieder starten — bitte von Hand öffnen.")
                        : Sprache.T("Beim nächsten Start des Stream Decks sind die Tasten da."))
                + Sprache.T("\n\nSie stehen dann unter «Sendezentrale»: START, PAUSE, CLIP, ENDE, Szene und Anzeige. Bei «Szene» trägst du in den Einstellungen der Taste den Namen der OBS-Szene ein.\n\n")
                + (fernbedienungAus
                    ? Sprache.T("⚠ Die Fernbedienung ist noch aus — ohne sie nimmt die Sendezentrale keine Tastendrücke an. Sie steht als Haken auf der Seite «Technik» und als Feld unter ⚙ Einstellungen → Betrieb.")
                    : Sprache.T("Die Fernbedienung ist an — es kann losgehen.")),
                Sprache.T("Stream-Deck-Plugin"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Fehler("Das Plugin liess sich nicht installieren", ex);
        }
    }

    private static Process StreamdeckProzess()
    {
        // Looks the process up by the name "StreamDeck" and returns the first match, or null if
        // none is running.
        return Process.GetProcessesByName("StreamDeck").FirstOrDefault();
    }

    private static string StreamdeckPfad()
    {
        try
        {
            // Reading MainModule can throw, for example when access is denied; the catch then
            // falls through to the default location.
            var laufend = StreamdeckProzess()?.MainModule?.FileName;
            if (!string.IsNullOrEmpty(laufend))
                return laufend;
        }
        catch (Exception)
        {
            // dann eben der übliche Installationsort
        }

        // Falls back to Elgato\StreamDeck\StreamDeck.exe under Program Files, and returns null if
        // that file does not exist there either.
        var pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Elgato", "StreamDeck", "StreamDeck.exe");
        return File.Exists(pfad) ? pfad : null;
    }

    private static async Task<bool> StreamdeckBeendenAsync()
    {
        foreach (var prozess in Process.GetProcessesByName("StreamDeck"))
        {
            try
            {
                // First asks each process to close its main window; if that request cannot be
                // sent, the process itself is killed, without its child processes.
                if (!prozess.CloseMainWindow())
                    prozess.Kill(false);
            }
            catch (Exception)
            {
                // schon weg oder kein Zugriff — das Warten unten entscheidet
            }
        }

        // Checks every 500 ms for up to 15 seconds. Once no process is left, it waits another 1.5
        // seconds before reporting success. If a process is still there when time runs out, the
        // result is false.
        var bis = DateTime.Now.AddSeconds(15);
        while (DateTime.Now < bis)
        {
            if (StreamdeckProzess() is null)
            {
                await Task.Delay(1500);
                return true;
            }

            await Task.Delay(500);
        }

        return false;
    }

    #endregion

    #region Designs und Stile der Termine

    private IReadOnlyList<Overlaydesign> Designs
    {
        get
        {
            // If no designs are loaded in memory, they are read from storage on every access to
            // this property.
            if (_overlays.Count <= 0)
                return _overlayAblage.Laden(_einstellungen);
            return _overlays;
        }
    }

    private Sendezentrale.Overlay.Overlaydesign DesignFuer(Sendezentrale.Streams.Streamtermin termin)
    {
        var gewaehlt = _mehrspielDesign;
        // The multi-game design is used only for the appointment whose key matches the current
        // broadcast; every other appointment goes through the normal assignment.
        if (gewaehlt is not null && termin is not null && _sendung is not null && _sendung.Kennung == termin.Kennung)
            return gewaehlt;

        return Sendezentrale.Overlay.Designzuordnung.Finden(termin, Designs);
    }

    // Jedem Termin sein Design eintragen und die geänderten speichern.
    private void DesignsAnDieTermineSchreiben()
    {
        // The list is copied so that Umziehen can change its entries, which are then saved.
        var termine = _datenbank.Streams().ToList();
        if (termine.Count == 0)
            return;

        var umgezogen = Sendezentrale.Overlay.Designzuordnung.Umziehen(termine, Designs);
        // If nothing changed, nothing is written. Otherwise every appointment in the list is
        // saved, not only the changed ones.
        if (umgezogen == 0)
            return;

        foreach (var termin in termine)
        {
            _datenbank.StreamSpeichern(termin);
        }

        Melden(Sendezentrale.Sprachen.Sprache.T("{0} Termin(e) haben ihr Design eingetragen bekommen.",
            umgezogen));
    }

    // Der Stil des Termins, angewandt auf sein Design.
    private Streamstil StilFuer(Termin t)
    {
        // Without a design, the style is applied to the base template and the design name is
        // cleared to an empty string.
        Streamstil OhneDesign(Stil stil)
        {
            var grund = Overlayvorlagen.Grund().MitStil(stil);
            grund.Overlaydesign = string.Empty;
            return grund;
        }

        // t may be null, in which case Finden receives a null style name and DesignFuer receives a
        // null appointment.
        var stil = Stilkatalog.Finden(AlleStile, t?.Stil);
        var design = DesignFuer(t);
        if (design is null)
            return OhneDesign(stil); // kein Design: der Stil steht auf der Grundvorlage

        return VariantenAnwenden(design, design.MitStil(stil));
    }

    private List<Stil> AlleStile
    {
        get
        {
            // Runs the migration when one is needed and fills in the default styles when the list
            // is empty, so callers never get an empty list back.
            if (Stilumzug.Noetig(_einstellungen.Stile))
                StileUmziehen();
            if (_einstellungen.Stile.Count == 0)
                _einstellungen.Stile = Stilkatalog.Vorgaben();
            return _einstellungen.Stile;
        }
    }

    /// <summary>
    /// Thumbnails are possible only with Gemini as the AI provider and a non-empty key read back
    /// from the protected setting.
    /// </summary>
    private bool ThumbnailMoeglich => _einstellungen.KiAnbieter == Kianbieter.Gemini
        && EinstellungenSpeicher.Lesen(_einstellungen.KiSchluesselGeschuetzt).Length > 0;

    /// <summary>
    /// Returns null when thumbnails are not possible, so callers can treat a missing generator as
    /// "no thumbnail".
    /// </summary>
    private Func<Termin, Task<string>> ThumbnailErzeuger =>
        ThumbnailMoeglich ? ThumbnailErzeugenAsync : null;

    #endregion
}
