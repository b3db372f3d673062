using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using Sendezentrale.Erkennung;
using Sendezentrale.Settings;
using Sendezentrale.Storage;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;
using Sendezentrale.Regie;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>Die Aufnahme im Prüfstand öffnen: Länge messen (ffmpeg), gespeicherte Marken laden.</summary>
    private async Task KdAufnahmeOeffnenAsync(string pfad)
    {
        if (_kdEditor is null || _kdLaeuft) return;
        if (string.Equals(pfad, _kdEditor.Aufnahme, StringComparison.OrdinalIgnoreCase)) return;

        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        // An empty string rather than null is stored when ffmpeg is not found.
        _kdEditor.Ffmpeg = ffmpeg ?? string.Empty;
        // A stored length is reused; ffmpeg is only needed to measure when no saved state exists
        // or the stored length is zero or negative.
        var stand = KdMarken.Laden(pfad);
        var dauer = stand?.Dauer ?? 0;
        if (dauer <= 0)
        {
            if (ffmpeg is null)
            {
                // On failure the editor is cleared so it does not keep showing the markers of the
                // previously opened recording.
                _kdEditor.Leeren();
                KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».");
                return;
            }
            KdStandZeigen("Länge der Aufnahme wird gemessen …");
            try
            {
                // The measurement runs off the UI thread while the user may pick another
                // recording, which is why the selection is checked again after the await.
                dauer = await Task.Run(() => Filmabtastung.DauerAsync(ffmpeg, pfad));
            }
            catch (Exception fehler)
            {
                _kdEditor.Leeren();
                KdStandZeigen(Sprache.T("Länge nicht lesbar: {0}", fehler.Message));
                return;
            }
        }
        // Zu spät — eine andere Aufnahme ist inzwischen gewählt worden.
        if ((KdAufnahmeListe.SelectedItem as AufnahmeZeile)?.Aufnahme.Datei is { } gewaehlt
         && !string.Equals(gewaehlt, pfad, StringComparison.OrdinalIgnoreCase)) return;

        // Readings are replaced before the editor loads, so saving later writes this recording's
        // readings and not the previous one's.
        _kdAblesungen = stand?.Ablesungen ?? new();
        _kdEditor.ShortVorgabe = _einstellungen.KdShortSekunden;
        var spiel = KdTermin(pfad)?.Spiel ?? string.Empty;
        _kdEditor.Laden(pfad, dauer, stand?.Momente ?? new(), KdArten(spiel), stand?.ErkannteRunden, KdGrund(spiel));
        KdKnoepfeBeschriften();
        KdStandZeigen(stand is null || stand.Momente.Count == 0
            ? "Keine Marken — «Feed lesen», oder von Hand setzen."
            : Sprache.T("{0} Marken geladen.", stand.Momente.Count));
    }

    private void KdMarkenSpeichern()
    {
        // Nothing is saved while no recording is loaded, because an empty path would not identify
        // a marker file.
        if (_kdEditor is null || _kdEditor.Aufnahme.Length == 0) return;
        try
        {
            KdMarken.Speichern(_kdEditor.Aufnahme, _kdEditor.Dauer, _kdEditor.Momente, false,
                _kdEditor.Runden, _kdEditor.ErkannteRunden, _kdAblesungen);
        }
        catch (Exception fehler)
        {
            // A failed save is reported but not rethrown, so the editor keeps its markers in
            // memory.
            Melden(Sprache.T("Marken nicht gespeichert: {0}", fehler.Message));
        }
    }

    /// <summary>Marken und Runden zur gewählten Aufnahme löschen.</summary>
    private void KdMarkenLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_kdEditor is null || _kdEditor.Aufnahme.Length == 0 || _kdLaeuft) return;
        // Confirmation is only asked when markers exist; with none, the stored rounds and reading
        // progress are deleted without a prompt.
        if (_kdEditor.Momente.Count > 0
            && MessageBox.Show(this,
                Sprache.T("Alle {0} Marken und die Runden von «{1}» löschen? Ein unterbrochenes Lesen fängt dann von vorn an.", _kdEditor.Momente.Count,
                    Path.GetFileName(_kdEditor.Aufnahme)),
                Sprache.T("Analyse"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Path and length are captured before deletion, because the editor is reloaded from these
        // values afterwards.
        var aufnahme = _kdEditor.Aufnahme;
        var dauer = _kdEditor.Dauer;
        KdMarken.Loeschen(aufnahme);
        // The saved reading progress for both passes is deleted too, so a later «Feed lesen»
        // starts from the beginning instead of resuming.
        KdLesestand.Loeschen(aufnahme, "feed");
        KdLesestand.Loeschen(aufnahme, "runden");
        _kdAblesungen = new();
        var spiel = KdTermin(aufnahme)?.Spiel ?? string.Empty;
        _kdEditor.Laden(aufnahme, dauer, System.Array.Empty<Sendezentrale.Highlights.Kampfmoment>(), KdArten(spiel), null, KdGrund(spiel));
        KdKnoepfeBeschriften();
        KdStandZeigen("Marken, Runden und Zwischenstände gelöscht — «Feed lesen» fängt von vorn an.");
    }

    /// <summary>Für die Bildschirmprüfung — Aufnahmen, Marken und Videos vorgeben.</summary>
    public void KdPruefstandLaden(IEnumerable<Aufnahme> aufnahmen, string aufnahme, double dauer,
        IEnumerable<Kampfmoment> marken, IEnumerable<Clip> clips,
        IReadOnlyList<Ereignisart> arten = null, IEnumerable<Runde> runden = null, Grundmarken grund = null, string spiel = "Hunt: Showdown")
    {
        // Flags the workbench as filled with supplied test data.
        _kdGestellt = true;
        _kdAufnahmen.Clear();
        foreach (var a in aufnahmen) _kdAufnahmen.Add(new AufnahmeZeile(a, spiel));
        if (_kdAufnahmen.Count > 0)
        {
            // The running flag is set around the selection so the selection handler, which returns
            // early while it is set, does not open the recording itself.
            _kdLaeuft = true;
            KdAufnahmeListe.SelectedIndex = 0;
            _kdLaeuft = false;
        }
        // The folder count in this hint is always 2 here.
        KdAufnahmenHinweis.Text = Sprache.T("{0} Aufnahmen aus {1} Ordnern", _kdAufnahmen.Count, 2);

        if (_kdEditor is not null)
        {
            _kdEditor.Ffmpeg = string.Empty;
            _kdEditor.Laden(aufnahme, dauer, marken, arten, runden, grund);
        }
        _kdClipzeilen.Clear();
        foreach (var c in clips) _kdClipzeilen.Add(new KdClipZeile(c));
        if (_kdClipzeilen.Count > 0) KdClipListe.SelectedIndex = 0;
        KdClipStand.Text = Sprache.T("{0} Videos", _kdClipzeilen.Count);
        // The markers are enumerated a second time here; Laden has already consumed them once.
        KdStandZeigen(Sprache.T("{0} Momente gefunden — Ausschnitte setzen, dann «Videos bauen».", marken.Count()));
    }

    /// <summary>Für die Bildschirmprüfung — die Kurzvideoansicht aufklappen.</summary>
    public void KdPruefstandShorts() => _kdEditor?.AnsichtWaehlen(true);

    /// <summary>Für die Bildschirmprüfung — die Zeitstrahlansicht zeigen.</summary>
    public void KdPruefstandZeitstrahl() => _kdEditor?.AnsichtWaehlen(false);

    /// <summary>Für die Bildschirmprüfung — der Zeitstrahleditor.</summary>
    public Zeitstrahleditor KdPruefstandEditor => _kdEditor;

    private void KdStandZeigen(string text)
    {
        if (KdStand is not null) KdStand.Text = text;
    }

    private void KdLaeuft(bool laeuft)
    {
        _kdLaeuft = laeuft;
        if (KdKnopf is not null) KdKnopf.IsEnabled = !laeuft;
        if (KdRundenKnopf is not null) KdRundenKnopf.IsEnabled = !laeuft;
        if (KdRanglisteKnopf is not null) KdRanglisteKnopf.IsEnabled = !laeuft;
        if (KdAbbrechenKnopf is not null) KdAbbrechenKnopf.IsEnabled = laeuft;
        // The list ignores clicks while a run is active, so the recording cannot change underneath
        // it.
        if (KdAufnahmeListe is not null) KdAufnahmeListe.IsHitTestVisible = !laeuft;
        _kdEditor?.Sperren(laeuft);
        if (!laeuft)
        {
            KdFortschrittVerstecken();
            KdKnoepfeBeschriften();
        }
    }

    /// <summary>Den Fortschrittsbalken unter den Knöpfen zeigen.</summary>
    private void KdFortschrittZeigen(double erreicht, double gesamt, bool zeit = false, string einheit = "")
    {
        if (KdFortschritt is null) return;
        // A zero or negative total cannot give a fraction, so the bar is hidden instead.
        if (gesamt <= 0) { KdFortschrittVerstecken(); return; }
        var anteil = Math.Clamp(erreicht / gesamt, 0.0, 1.0);
        // Neu sichtbar oder zurückgesetzt: die Uhr beginnt jetzt.
        if (KdFortschrittKasten!.Visibility != Visibility.Visible || anteil < _kdFortschrittAnteil - 0.001) _kdFortschrittSeit = DateTime.Now;
        _kdFortschrittAnteil = anteil;
        KdFortschrittKasten!.Visibility = Visibility.Visible;
        KdFortschritt.Maximum = gesamt;
        KdFortschritt.Value = Math.Clamp(erreicht, 0, gesamt);
        // The elapsed time since the start is passed so the text can show a time estimate.
        KdFortschrittText!.Text = Fortschrittstext.Bauen(erreicht, gesamt, zeit, einheit, DateTime.Now - _kdFortschrittSeit);
    }

    private void KdFortschrittVerstecken()
    {
        if (KdFortschritt is null) return;
        KdFortschrittKasten!.Visibility = Visibility.Collapsed;
        KdFortschritt.Value = 0;
        KdFortschrittText!.Text = string.Empty;
        // Resetting the fraction makes the next display start its clock fresh.
        _kdFortschrittAnteil = 0;
    }

    private void KdAbbrechen_Click(object sender, RoutedEventArgs e)
    {
        _kdAbbruch?.Cancel();
        KdStandZeigen("Wird unterbrochen …");
    }

    private void KdOrdner_Click(object sender, RoutedEventArgs e)
    {
        // Erst der Ordner des gewählten Videos, dann der zuletzt gewählte, sonst der Videoordner der Aufnahme.
        var ziel = GewaehlterKdClip is { } clip && File.Exists(clip.Datei)
            ? Path.GetDirectoryName(clip.Datei) ?? string.Empty
            : _kdLetzterOrdner.Length > 0 && Directory.Exists(_kdLetzterOrdner)
                ? _kdLetzterOrdner
                : _kdEditor?.Aufnahme.Length > 0
                    ? Highlightschnitt.Videoordner(_kdEditor.Aufnahme, _einstellungen.KdVideoordner)
                    : _einstellungen.KdVideoordner.Trim();
        // An empty or missing folder means nothing has been built there yet.
        if (ziel.Length == 0 || !Directory.Exists(ziel))
        {
            Melden("Noch kein K/D-Video gebaut.");
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the folder in the file browser; the path alone
            // is not an executable.
            Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true });
        }
        catch (Exception fehler)
        {
            Fehler(Sprache.T("Ordner öffnen"), fehler);
        }
    }

    /// <summary>Der Termin zur Aufnahme — nach ihrer Aufnahmezeit; bei mehreren Spielen mit dem Spiel zu dieser Zeit.</summary>
    private Streamtermin KdTermin(string aufnahme)
    {
        if (Aufnahmezeit.Ermitteln(aufnahme) is not { } zeit) return null;
        // The recording time is matched against the stream schedule using the window values 30 and
        // 4.
        var termin = Sendezentrale.Regie.Sendeplan.ZurAufnahme(_datenbank.Streams(), zeit, 30, 4);
        if (termin is null) return null;
        if (!Mehrspiel.Ist(termin)) return termin;
        // The entry is copied before the game is set, so the stored schedule entry keeps its own
        // game.
        var kopie = termin.Kopie();
        kopie.Spiel = Mehrspiel.SpielZu(termin, zeit);
        return kopie;
    }

    /// <summary>Die Momentarten, die das Spiel kennt.</summary>
    private IReadOnlyList<Ereignisart> KdArten(string spiel)
    {
        if (spiel.Trim().Length == 0) return Array.Empty<Ereignisart>();
        try
        {
            var wissen = KdSammlung().Fuer(spiel.Trim());
            // Unknown games give an empty list; any error also gives an empty list, so loading
            // never fails because of game knowledge.
            return wissen is null ? new List<Ereignisart>() : Erkennungsmodell.Momentarten(wissen);
        }
        catch (Exception) { return Array.Empty<Ereignisart>(); }
    }

    /// <summary>Die Grundmarken des Spiels — ohne Spielwissen beide.</summary>
    private Grundmarken KdGrund(string spiel)
    {
        // Without a game, or when lookup fails, both base markers are offered.
        if (spiel.Trim().Length == 0) return Grundmarken.Beide;
        try
        {
            var wissen = KdSammlung().Fuer(spiel.Trim());
            return wissen is null ? Grundmarken.Beide : Erkennungsmodell.Grundmarken(wissen);
        }
        catch (Exception) { return Grundmarken.Beide; }
    }

    /// <summary>Was der Zähler im Video für dieses Spiel zählt.</summary>
    private Sendezentrale.Highlights.Videozaehler KdZaehler(string spiel)
    {
        // Defaults are used when there is no game, no knowledge for it or the lookup throws.
        var posten = Videozaehler.KdPosten;
        var weise = Zaehlweise.Runde;
        if (spiel.Trim().Length > 0)
            try
            {
                var wissen = KdSammlung().Fuer(spiel.Trim());
                if (wissen is not null)
                {
                    posten = Erkennungsmodell.Zaehlerposten(wissen);
                    weise = wissen.Zaehlweise;
                }
            }
            catch (Exception) { }
        return new Videozaehler
        {
            Posten = posten,
            Weise = weise,
            Marken = _kdEditor?.Momente.ToList() ?? new(),
            Runden = _kdEditor?.Runden.ToList() ?? new(),
            Ablesungen = _kdAblesungen.ToList(),
        };
    }

    private Leseplan KdLeseplan(Spielwissen wissen) =>
        wissen is null
            ? Leseplan.WieBisher(Array.Empty<Ereignisart>())
            : Erkennungsmodell.Leseplan(wissen, wissen.Name, Werkmusterablage.Fuer(wissen.Spiel), ErkNamen);

    /// <summary>Die eigenen Namen — Spielername, Twitch-Benutzer und die Namen aus dem Spielwissen.</summary>
    private IReadOnlyList<string> ErkNamen
    {
        get
        {
            // Settings and knowledge names are trimmed, blanks removed and duplicates dropped
            // ignoring case.
            var namen = new List<string> { _einstellungen.KdSpielername, _einstellungen.TwitchBenutzer };
            // An existing collection is preferred; errors while reading the knowledge leave just
            // the two settings names.
            try { namen.AddRange((_erkSammlung ?? KdSammlung()).Alle.Select(w => w.Name)); }
            catch (Exception) { }
            return namen.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Die Ereignisarten, nach denen im Spiel gesucht wird.</summary>
    private List<Ereignisart> KdSuchArten(Spielwissen wissen) =>
        Erkennungsmodell.Ereignisarten(wissen, wissen.Name, Werkmusterablage.Fuer(wissen.Spiel), ErkNamen);

    /// <summary>Die Rundenwörter des Spiels.</summary>
    private Rundenwoerter KdRundenwoerter(Spielwissen wissen) =>
        Erkennungsmodell.Rundenwoerter(wissen, wissen.Name, Werkmusterablage.Fuer(wissen.Spiel), ErkNamen);

    /// <summary>Zur Erkennung springen — mit dem Spiel der gewählten Aufnahme.</summary>
    private void KdErkennung_Click(object sender, RoutedEventArgs e)
    {
        var aufnahme = _kdEditor?.Aufnahme ?? string.Empty;
        var spiel = aufnahme.Length > 0 ? KdTermin(aufnahme)?.Spiel.Trim() ?? string.Empty : string.Empty;
        if (aufnahme.Length > 0 && spiel.Length == 0)
            KdStandZeigen("Zu dieser Aufnahme passt kein Termin mit Spiel — in «06 Erkennung» das Spiel links wählen.");
        // The editor is stopped before switching views.
        _kdEditor?.Anhalten();
        ErkennungOeffnen(spiel, aufnahme);
    }
}
