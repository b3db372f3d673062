using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

/// <summary>
/// Regie, Schritt 4 — OBS: steuern, YouTube starten, ausladen.
/// </summary>
public partial class MainWindow
{
    /// <summary>Aufnahmeordner ans Format des Termins — einmal je Ordner.</summary>
    private async Task ObsAufnahmeordnerAnwendenAsync()
    {
        var ordner = _einstellungen.ObsAufnahmeordner.Trim();
        if (ordner.Length == 0 || _obs is not { Verbunden: true } obs)
            return;
        // Same folder as last applied, ignoring case, means nothing is done. This gives one OBS
        // round trip per folder.
        if (string.Equals(ordner, _obsOrdnerGesetzt, StringComparison.OrdinalIgnoreCase))
            return;
        // Fremdes OBS-Profil → nichts schalten, auch nicht Ordner
        try
        {
            // If the profile query fails, the folder is not touched either. Leaving it unchanged
            // is preferred over writing into an unknown profile.
            if (string.Equals((await obs.ProfileAsync()).Item1.Trim(), FremdesProfil, StringComparison.OrdinalIgnoreCase))
                return;
        }
        catch (Exception) { return; }
        // Marked as set before the awaits below, so a second call arriving meanwhile returns early
        // at the equality check. The catch clears it so a later call retries.
        _obsOrdnerGesetzt = ordner;
        try
        {
            Directory.CreateDirectory(ordner);
            var bisher = await obs.AufnahmeordnerAsync();
            // An empty folder reported by OBS is compared as the current directory. Comparing full
            // paths case-insensitively means "C:\a" and "c:\a\." count as equal and are not set
            // again.
            if (string.Equals(Path.GetFullPath(bisher.Trim().Length > 0 ? bisher : "."),
                Path.GetFullPath(ordner), StringComparison.OrdinalIgnoreCase))
                return;
            await obs.AufnahmeordnerSetzenAsync(ordner);
            // Clearing this makes other code that uses the remembered folder read it again after
            // the change.
            _kdObsOrdner = string.Empty;
            RegieMelden(Sprache.T("OBS nimmt jetzt hier auf: {0} (vorher {1}).", ordner, bisher));
            Melden(Sprache.T("OBS-Aufnahmeordner eingestellt: {0}", ordner));
        }
        catch (Exception ex)
        {
            _obsOrdnerGesetzt = string.Empty;   // nächster Versuch
            RegieMelden(Sprache.T("Den Aufnahmeordner liess OBS nicht setzen (braucht OBS 30 oder neuer): {0}", ex.Message));
            Melden("OBS-Aufnahmeordner nicht gesetzt — Einzelheiten im Regie-Protokoll.");
        }
    }

    // --- Verbindung ---

    private async Task<bool> RegieVerbindenKernAsync(bool leise)
    {
        // The field is cleared before disposing so that events raised by the old connection during
        // disposal fail the reference checks below.
        if (_obs is { } alt)
        {
            _obs = null;
            await alt.DisposeAsync();
        }
        var neu = new Regie.ObsVerbindung(
            _einstellungen.ObsAdresse,
            EinstellungenSpeicher.Lesen(_einstellungen.ObsKennwortGeschuetzt));
        neu.Ereignis += (art, daten) => Dispatcher.InvokeAsync(() =>
        {
            // Events are handled only while this connection is still the current one. Callbacks
            // queued from a replaced or failed connection are dropped.
            if (ReferenceEquals(_obs, neu))
                ObsEreignis(art, daten);
        });
        neu.Getrennt += grund => Dispatcher.InvokeAsync(async () =>
        {
            if (ReferenceEquals(_obs, neu))
                await RegieTrennenAsync(grund);
        });
        try
        {
            RegieVerbindungZeigen("verbinde …");
            _obsNichtBereit = false;
            await neu.VerbindenAsync();
            // A connection can be open while OBS still refuses requests. Only after 30 s without
            // readiness is it treated as a failure.
            if (!await neu.BereitAsync(TimeSpan.FromSeconds(30)))   // Version ist da, RequestStatus fehlt („not ready")
            {
                _obsNichtBereit = true;
                throw new InvalidOperationException(Sprache.T("OBS ist verbunden, nimmt aber seit 30 s keine Befehle an («not ready») — es hängt."));
            }
            // Assigned only once ready. Until then the event handlers above ignore everything this
            // connection raises.
            _obs = neu;
            _letzterVerbindungsfehler = string.Empty;
            if (_sendung?.NurAufnahme == true)
                _aufnahmeSendung = true;
            RegieVerbindungZeigen(Sprache.T("verbunden (obs-websocket {0})", neu.ObsVersion));
            RegieMelden("Mit OBS verbunden.");
            await RegieAllesLadenAsync();
            _regieTakt.Start();
            _vorschauTakt.Start();
            if (_sendung is null && !_ablaufLaeuft)
                await OverlayNachVerbindungAsync();
            await ObsFolgtTerminAsync(true);
            // OBS may have restarted with its own folder, so the remembered folder is cleared to
            // force it to be applied again.
            _obsOrdnerGesetzt = string.Empty;   // nach Neustart erneut setzen
            await ObsAufnahmeordnerAnwendenAsync();
            var warnung = Regie.Obsprotokoll.Warnung();
            if (warnung is not null)
            {
                RegieMelden(warnung);
                Melden("OBS: Browser-Komponente nicht gestartet — Overlay bleibt schwarz. Einzelheiten im Regie-Protokoll.");
            }
            return true;
        }
        catch (Exception ex)
        {
            // Timers are stopped only if this connection had already become current. A failure
            // before assignment leaves an earlier state untouched.
            if (ReferenceEquals(_obs, neu))
            {
                _obs = null;
                _regieTakt.Stop();
                _vorschauTakt.Stop();
            }
            await neu.DisposeAsync();
            RegieVerbindungZeigen("nicht verbunden");
            if (leise)
            {
                // Dieselbe Meldung erscheint je Zehn-Minuten-Fenster höchstens einmal.
                if (ex.Message != _letzterVerbindungsfehler ||
                    DateTime.Now - _letzterVerbindungsfehlerZeit > TimeSpan.FromMinutes(10))
                    RegieMelden("OBS: " + ex.Message);
                _letzterVerbindungsfehler = ex.Message;
                _letzterVerbindungsfehlerZeit = DateTime.Now;
            }
            else
            {
                Fehler("OBS", ex);
            }
            return false;
        }
    }

    private async Task RegieTrennenAsync(string grund)
    {
        _regieTakt.Stop();
        _vorschauTakt.Stop();
        // Copied and cleared before the await, so handlers and timers running during disposal
        // already see no connection.
        var alt = _obs;
        _obs = null;
        _streamAktiv = false;
        _aufnahmeSendung = false;
        if (alt is not null)
            await alt.DisposeAsync();
        _szenen.Clear();
        _quellen.Clear();
        _tonquellen.Clear();
        RegieVorschau.Source = null;
        RegieVorschauStand.Text = string.Empty;
        RegieVerbindungZeigen("nicht verbunden");
        RegieMelden(grund);
    }

    /// <summary>
    /// Alles neu lesen — beim Verbinden und auf Knopfdruck.
    /// </summary>
    private async Task RegieAllesLadenAsync()
    {
        if (_obs is null)
            return;
        await RegieSzenenLadenAsync();
        await RegieTonLadenAsync();
        await RegieZweitausgaengeLadenAsync();
        await RegieStandAsync();
    }

    private async Task RegieSzenenLadenAsync()
    {
        if (_obs is null)
            return;
        var (aktiv, szenen) = await _obs.SzenenAsync();
        _aktiveSzene = aktiv;
        ProgrammSzeneMerken(aktiv);
        _szenen.Clear();
        foreach (var szene in szenen)
            _szenen.Add(new SzeneZeile(szene, szene.Name == aktiv));
        SzenenListe.SelectedItem = _szenen.FirstOrDefault(z => z.Name == aktiv);
        await RegieQuellenLadenAsync();
        await OverlayObsStandAsync();
        RegieKnoepfeZeigen();
    }

    private async Task RegieQuellenLadenAsync()
    {
        if (_obs is null || _aktiveSzene.Length == 0)
            return;
        var quellen = await _obs.QuellenAsync(_aktiveSzene);
        _quellen.Clear();
        foreach (var quelle in quellen)
            _quellen.Add(new QuelleZeile(quelle));
        QuellenTitel.Text = Sprache.T("Quellen in „{0}“", _aktiveSzene);
    }

    private async Task RegieTonLadenAsync()
    {
        if (_obs is null)
            return;
        var ton = await _obs.TonquellenAsync();
        _tonquellen.Clear();
        foreach (var ziel in ton)
            _tonquellen.Add(new TonZeile(ziel));
        MikroAusTonquellen(ton);
    }

    /// <summary>
    /// Aufnahme starten, falls sie nicht läuft — bei der YouTube-Sendung Pflicht (Upload = Aufnahme).
    /// Läuft sie schon (OBS-Code 500), ist das kein Fehler.
    /// </summary>
    private async Task<bool> AufnahmeSicherstellenAsync(string meldung, CancellationToken ct = default)
    {
        if (_obs is null)
            return false;
        if ((await _obs.AufnahmeStandAsync(ct)).Aktiv)
            return true;
        var jetzt = DateTime.Now;
        // A start command sent less than 15 s ago counts as success, because OBS reports the
        // recording as active only seconds later. Without this check the status timer would send a
        // second start command.
        if (jetzt - _aufnahmeStartBefehl < TimeSpan.FromSeconds(15))
            return true;   // der Befehl läuft — bis OBS melden kann, vergehen Sekunden; nichts doppelt
        // After a failed start, further attempts wait 60 s. This plus the 15 s window above means
        // at most one start command per minute while OBS keeps refusing.
        if (jetzt - _aufnahmeFehlerZeit < TimeSpan.FromSeconds(60))
            return false;  // kurz nach einer Ablehnung: nicht jede Minute neu versuchen
        // This is stamped before the await so that a status pass arriving during the call sees the
        // 15 s window and does not start a second time.
        _aufnahmeStartBefehl = jetzt;
        try
        {
            await _obs.AufnahmeStartenAsync(ct);
            RegieMelden(meldung);
            _aufnahmeFehlerZeit = DateTime.MinValue;
            return true;
        }
        catch (Regie.ObsFehler e) when (e.Code == 500)
        {
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _aufnahmeFehlerZeit = jetzt;
            // The start stamp is cleared so the 15 s grace no longer hides the failure. Only the
            // 60 s back-off throttles the next try.
            _aufnahmeStartBefehl = DateTime.MinValue;
            // Only the first failure per broadcast is reported. The flag is reset once neither
            // stream nor record-only broadcast is active.
            if (!_aufnahmeNachstartGemeldet)
            {
                _aufnahmeNachstartGemeldet = true;
                RegieMelden(Sprache.T("Aufnahme lässt sich nicht starten: {0} — OBS → Einstellungen → Ausgabe prüfen. Ohne Aufnahme gibt es kein YouTube-Video! (Die Regie versucht es jede Minute erneut.)", ex.Message));
                Melden("⚠ Aufnahme lässt sich nicht starten — ohne Aufnahme kein YouTube-Video!");
            }
            return false;
        }
    }

    /// <summary>Sendestand und sichtbare Szenen prüfen (beim Start der Sendung).</summary>
    private async Task RegieStandAsync()
    {
        // Calls from the timer and from buttons can overlap. This flag lets only one status pass
        // talk to OBS at a time.
        if (_obs is null || _standUnterwegs)
            return;
        _standUnterwegs = true;
        try
        {
            var stream = await _obs.StreamStandAsync();
            var aufnahme = await _obs.AufnahmeStandAsync();
            var puffer = await _obs.WiederholungspufferAktivAsync();
            var zweitName = ZweitausgangName;
            var zweitAktiv = zweitName is not null && await _obs.AusgangAktivAsync(zweitName);
            _streamAktiv = stream.Aktiv;
            if (stream.Aktiv)
                _streamAbgebrochen = false;
            var verbindetNeu = stream.Aktiv && stream.VerbindetNeu;
            // This reports only the change between "reconnecting" and "connected", not every
            // status pass.
            if (verbindetNeu != _streamVerbindetNeu)   // nur Meldung bei Wechsel
            {
                _streamVerbindetNeu = verbindetNeu;
                if (_sendung is not null)
                    RegieMelden(verbindetNeu ? "⚠ Stream: Verbindung zum Server weg — OBS verbindet neu …" : "Stream: wieder verbunden.");
            }
            // läuft die Aufnahme schon, gehört sie zur laufenden Sendung
            if (aufnahme.Aktiv && _aufnahmeFuer is null && _sendung is { } laufendesFuer
                && !_endeLaeuft && !_abschlussLaeuft)
                _aufnahmeFuer = laufendesFuer;

            // The recording is restarted only for a live stream or a record-only broadcast, never
            // during ending, scheduled run, finishing or a multi-game switch, and never after a
            // manual stop.
            if ((stream.Aktiv || _aufnahmeSendung)
                && !aufnahme.Aktiv && (SendungMitAufnahme.IsChecked == true || _aufnahmeSendung)
                && !_endeLaeuft && !_ablaufLaeuft && !_abschlussLaeuft
                && !_aufnahmeVonHandGestoppt && !_mehrspielWechselLaeuft
                && await AufnahmeSicherstellenAsync(_aufnahmeSendung
                    ? "Aufnahme lief nicht — nachgestartet (sie ist die Sendung)."
                    : "Aufnahme lief nicht — nachgestartet (Pflicht für den YouTube-Upload)."))
                aufnahme = await _obs.AufnahmeStandAsync();
            // With no stream and no record-only broadcast, the failure notice, the back-off and
            // the manual stop are all reset for the next broadcast.
            if (!stream.Aktiv && !_aufnahmeSendung)
            {
                _aufnahmeNachstartGemeldet = false;
                _aufnahmeFehlerZeit = DateTime.MinValue;
                _aufnahmeVonHandGestoppt = false;   // die nächste Sendung nimmt wieder auf
            }

            // Knöpfe zeigen, was der Klick tun wird
            RegieStreamKnopf.Content = stream.Aktiv
                ? "Stream beenden"
                : "Stream starten";
            RegieZweitausgangKnopf.Content = zweitAktiv
                ? "YouTube-Ausgang stoppen"
                : "YouTube-Ausgang starten";
            RegieAufnahmeKnopf.Content = aufnahme.Aktiv
                ? "Aufnahme stoppen"
                : "Aufnahme starten";
            RegieClipKnopf.IsEnabled = puffer;

            RegieLive.Text = stream.Aktiv
                ? Sprache.T("● LIVE seit {0}   {1:N0} MB gesendet", stream.Zeit, stream.Bytes / 1024.0 / 1024.0)
                    + (verbindetNeu ? Sprache.T("   ⚠ verbindet neu") : string.Empty)
                    + (stream.VerloreneBilder > 0 ? Sprache.T("   ⚠ {0} Bilder verloren", stream.VerloreneBilder) : string.Empty)
                    + (stream.Stau > 0.2 ? Sprache.T("   ⚠ Leitung stockt") : string.Empty)
                : _aufnahmeSendung
                    ? "● NUR AUFNAHME — kein Stream"
                : _sendung is not null && _streamAbgebrochen
                    ? "⚠ Stream abgebrochen"
                : "nicht auf Sendung";
            await ZieleZeigenAsync(stream, zweitName);
            // True when YouTube is wanted and the broadcast does not record additionally. The
            // local recording is then not the video.
            var freigesaegt = _youtubeGewollt && _sendung is { AufnahmeZusaetzlich: false };

            RegieAufnahme.Text = (aufnahme.Aktiv
                ? Sprache.T("● Aufnahme läuft seit {0}", aufnahme.Zeit) + (freigesaegt
                    ? Sprache.T(" (bleibt lokal — das Video ist die YouTube-Live-Aufzeichnung)")
                    : Sprache.T(" (wird das YouTube-Video)"))
                : _aufnahmeSendung ? Sprache.T("⚠ AUFNAHME AUS — sie ist die Sendung!")
                : stream.Aktiv
                    ? (freigesaegt
                        ? Sprache.T("Aufnahme aus")
                    : Sprache.T("⚠ AUFNAHME AUS — kein YouTube-Video!"))
                : SendungMitAufnahme.IsChecked == true
                    ? Sprache.T("Aufnahme startet mit dem Stream (Pflicht fürs YouTube-Video)")
                    : Sprache.T("⚠ Aufnahme abgewählt — kein YouTube-Video («mit Aufnahme» am Termin)"))
                + (puffer ? Sprache.T("   ·   Wiederholungspuffer bereit") : Sprache.T("   ·   Wiederholungspuffer aus (CLIP schaltet ihn ein)"));
        }
        catch (Exception ex)
        {
            RegieLive.Text = Sprache.T("Stand nicht abrufbar: {0}", ex.Message);
        }
        finally
        {
            _standUnterwegs = false;
        }
        RegieKnoepfeZeigen();
    }

    // --- Vorschau ---

    /// <summary>
    /// Die Programm-Vorschau holen, solange sie sichtbar und eingeschaltet ist.
    /// </summary>
    private async Task RegieVorschauHolenAsync()
    {
        if (_obs is null || _vorschauUnterwegs || RegieVorschauAn.IsChecked != true || !RegieVorschau.IsVisible)
            return;
        // While OBS is being rebuilt, preview requests would only be aborted.
        if (ObsBautGerade)
            return;   // Neubau läuft — die Bilder würden nur abbrechen
        _vorschauUnterwegs = true;
        try
        {
            var bild = await _obs.VorschauAsync(640, 360);
            // The connection may have gone away during the await. An empty image keeps the last
            // preview.
            if (bild.Length == 0 || _obs is null)
                return;
            using var speicher = new MemoryStream(bild);
            var vorladen = new System.Windows.Media.Imaging.BitmapImage();
            vorladen.BeginInit();
            // OnLoad decodes at once, so the stream can be disposed when the method ends. Freeze
            // lets the image be used across threads.
            vorladen.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            vorladen.StreamSource = speicher;
            vorladen.EndInit();
            vorladen.Freeze();
            RegieVorschau.Source = vorladen;
            RegieVorschauStand.Text = string.Empty;
        }
        catch (Exception ex)
        {
            RegieVorschauStand.Text = Sprache.T("Vorschau nicht abrufbar: {0}", ex.Message);
        }
        finally
        {
            _vorschauUnterwegs = false;
        }
    }

    private void RegieVorschau_Umschalten(object sender, RoutedEventArgs e)
    {
        // A checkbox event can fire during window construction, before this element exists.
        if (RegieVorschauStand is null)   // beim Öffnen des Fensters noch nicht gebaut
            return;
        RegieVorschauStand.Text = RegieVorschauAn.IsChecked == true ? string.Empty : "angehalten";
    }

    // --- Knöpfe ---

    private async void SzenenListe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_obs is null || SzenenListe.SelectedItem is not SzeneZeile zeile)
            return;
        try
        {
            await _obs.SzeneSetzenAsync(zeile.Name);
            RegieMelden(Sprache.T("Szene: {0}", zeile.Name));
        }
        catch (Exception ex)
        {
            Fehler("Szene wechseln", ex);
        }
    }

    private void SzeneSchalten_Click(object sender, RoutedEventArgs e)
        => SzenenListe_MouseDoubleClick(sender, null!);

    private async void QuelleSichtbar_Click(object sender, RoutedEventArgs e)
    {
        if (_obs is null || sender is not System.Windows.Controls.CheckBox box || box.DataContext is not QuelleZeile zeile)
            return;
        try
        {
            await _obs.QuelleSichtbarAsync(_aktiveSzene, zeile.Quelle.Kennung, box.IsChecked == true);
        }
        catch (Exception ex)
        {
            Fehler("Quelle ein-/ausblenden", ex);
        }
    }

    private async void TonStumm_Click(object sender, RoutedEventArgs e)
    {
        if (_obs is null || TonListe.SelectedItem is not TonZeile zeile)
            return;
        try
        {
            // The toggle uses the mute state last loaded, which may lag behind OBS.
            await _obs.StummAsync(zeile.Name, !zeile.Ton.Stumm);
        }
        catch (Exception ex)
        {
            Fehler("Stummschalten", ex);
        }
    }

    private async void RegieNeuLaden_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RegieAllesLadenAsync();
            RegieTermineLaden();   // derselbe Schritt 4
        }
        catch (Exception ex)
        {
            Fehler("OBS neu lesen", ex);
        }
    }

    // --- Schritt 4: Sendung vorbereiten ---

    private async void SendungVorbereiten_Click(object sender, RoutedEventArgs e)
    {
        if (RegieGewaehlterTermin is not { } t)
        {
            Melden("Erst einen Termin wählen (Schritt «02 Plan»).");
            return;
        }
        var ergebnis = await SendungVorbereitenAsync(t);
        foreach (var zeile in ergebnis)
            RegieMelden(zeile);
        Melden(string.Join("  ", ergebnis));
        StreamsLaden();
    }

    /// <summary>
    /// Die Sendung bei Twitch und YouTube vorbereiten: Titel und Kategorie des Kanals auf den Termin
    /// stellen; geht er auch live auf YouTube, dort die Sendung anlegen oder nachziehen und an den
    /// Stream binden — ihr Schlüssel steht danach in der Regie. Je Ziel eine Zeile für die Meldung.
    /// </summary>
    private async Task<List<string>> SendungVorbereitenAsync(Streamtermin t)
    {
        var zeilen = new List<string>();
        if (t.NurAufnahme)
        {
            zeilen.Add(Sprache.T("«{0}» ist nur eine Aufnahme — bei Twitch und YouTube gibt es nichts vorzubereiten.", t.Titel));
            return zeilen;
        }
        var twitch = Twitch;
        if (twitch.Angemeldet)
        {
            try
            {
                zeilen.Add(await Task.Run(() => twitch.SendungVorbereitenAsync(t)));
            }
            catch (Exception ex)
            {
                zeilen.Add(Sprache.T("Twitch: {0}", ex.Message));
            }
        }
        else
        {
            zeilen.Add(Sprache.T("Twitch: nicht angemeldet (⚙ Kanäle)."));
        }
        if (!t.LiveAufYouTube)
            return zeilen;
        var youtube = YouTubeFuerTermin(t);
        if (!youtube.Angemeldet)
        {
            zeilen.Add(Sprache.T("YouTube: niemand angemeldet (⚙ Kanäle)."));
            return zeilen;
        }
        try
        {
            // A broadcast that no longer exists on the channel is created anew, like a missing one.
            var neu = t.YouTubeKennung.Length == 0 || !await youtube.AendernAsync(t.YouTubeKennung, t, CancellationToken.None);
            if (neu)
            {
                t.YouTubeKennung = await youtube.AnlegenAsync(t, CancellationToken.None);
                _datenbank.StreamSpeichern(t);
            }
            RegieYouTubeSchluessel.Text = await youtube.SendungAnbindenAsync(t.YouTubeKennung);
            zeilen.Add(neu
                ? Sprache.T("YouTube: Sendung angelegt und an den Stream gebunden — der Schlüssel steht in der Regie.")
                : Sprache.T("YouTube: Sendung nachgezogen und an den Stream gebunden — der Schlüssel steht in der Regie."));
        }
        catch (Exception ex)
        {
            zeilen.Add(Sprache.T("YouTube: {0}", ex.Message));
        }
        return zeilen;
    }

    /// <summary>Zuschauer-Vorschaubild an die YouTube-Sendung senden.</summary>
    private async Task YouTubeVorschaubildSetzenAsync(YouTubedienst konto, string kennung, string bild)
    {
        string datei;
        try { datei = YouTube_Vorschaubild(bild); }
        catch (Exception ex)
        {
            // This runs on a worker thread, so UI logging goes through the dispatcher.
            Dispatcher.Invoke(() => RegieMelden(Sprache.T("Vorschaubild konnte nicht vorbereitet werden: {0}", ex.Message)));
            return;
        }
        try
        {
            await konto.VorschaubildSetzenAsync(kennung, datei);
            Dispatcher.Invoke(() => RegieMelden(Sprache.T("Vorschaubild an YouTube gesendet: {0}", bild)));
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() =>
            {
                RegieMelden(Sprache.T("YouTube-Vorschaubild: {0}", ex.Message));
                Melden("YouTube-Vorschaubild fehlgeschlagen — Einzelheiten im Regie-Protokoll.");
            });
        }
    }

    /// <summary>Wie <see cref="YouTubeVorschaubildSetzenAsync"/>, aber im Hintergrund.</summary>
    private void YouTubeVorschaubildNebenbei(Streamtermin t)
    {
        var konto = YouTubeFuerTermin(t);
        if (!t.HatBild || t.YouTubeKennung.Length == 0 || !konto.Angemeldet)
            return;
        // The values are copied before the task starts, so later edits to the appointment do not
        // change what is sent.
        var kennung = t.YouTubeKennung;
        var bild = t.Bild;
        _ = Task.Run(() => YouTubeVorschaubildSetzenAsync(konto, kennung, bild));
    }

    private static string YouTube_Vorschaubild(string bild)
        => Vorschaubild.FuerYouTube(bild, Ablage.Datei("vorschaubilder"));

    private static string Startbildordner => Path.Combine(Ablage.Ordner, "Startbilder");

    /// <summary>Thumbnail für den gewählten Termin bei Gemini erzeugen und am Termin speichern.</summary>
    private async void StartbildErzeugen_Click(object sender, RoutedEventArgs e)
    {
        if (RegieGewaehlterTermin is not { } t)
        {
            Melden("Erst einen Termin wählen.");
            return;
        }
        if (!ThumbnailMoeglich)
        {
            Melden("Für das Thumbnail braucht es den Gemini-Schlüssel (Einstellungen → KI, Anbieter Gemini).");
            return;
        }
        try
        {
            Melden("Erzeuge das Thumbnail bei Gemini …");
            var pfad = await ThumbnailErzeugenAsync(t);
            t.Bild = pfad;
            _datenbank.StreamSpeichern(t);
            StreamsLaden();
            RegieTermineLaden();   // derselbe Schritt 4
            RegieMelden(Sprache.T("Thumbnail gespeichert: {0}", pfad));
            Melden("Thumbnail erzeugt. Gefällt es nicht: noch einmal erzeugen.");
        }
        catch (Exception ex) { Fehler("Thumbnail", ex); }
    }

    /// <summary>Startbild merken und in der Vorschau zeigen.</summary>
    private void StartbildZeigen(string datei)
    {
        _startbild = datei;
        try
        {
            // OnLoad + Freeze: die Datei bleibt nicht gesperrt
            var vorschau = new System.Windows.Media.Imaging.BitmapImage();
            vorschau.BeginInit();
            vorschau.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            vorschau.UriSource = new Uri(datei);
            vorschau.EndInit();
            vorschau.Freeze();
            StartbildVorschau.Source = vorschau;
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Vorschau: {0}", ex.Message));
        }
    }

    private void StartbildOrdner_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Startbildordner);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Startbildordner) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Fehler("Ordner öffnen", ex);
        }
    }

    private void RegieSchluesselKopieren_Click(object sender, RoutedEventArgs e)
    {
        if (RegieYouTubeSchluessel.Text.Length == 0)
        {
            Melden("Noch kein Schlüssel — erst „Sendung vorbereiten“.");
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(RegieYouTubeSchluessel.Text);
            Melden("YouTube-Stream-Schlüssel in der Zwischenablage.");
        }
        catch (Exception ex)
        {
            Fehler("Zwischenablage", ex);
        }
    }

    // --- Schritt 4: starten und ausladen ---

    private async void RegieStream_Click(object sender, RoutedEventArgs e)
    {
        if (_obs is null)
            return;
        try
        {
            if ((await _obs.StreamStandAsync()).Aktiv)
            {
                if (System.Windows.MessageBox.Show(this,
                        Sprache.T("Den Stream sofort beenden — ohne Endszene und Countdown?"),
                        Sprache.T("Stream beenden"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                await StreamAbschliessenAsync(false);
            }
            else
            {
                await _obs.StreamStartenAsync();
                RegieMelden("Stream gestartet (roh, ohne Ablauf).");
            }
            await RegieStandAsync();
        }
        catch (Exception ex)
        {
            Fehler("Stream", ex);
        }
    }

    private async void RegieAufnahme_Click(object sender, RoutedEventArgs e)
    {
        if (_obs is null)
            return;
        try
        {
            var stand = await _obs.AufnahmeStandAsync();
            if (stand.Aktiv)
            {
                // A manual stop blocks the automatic restart in the status pass until no stream is
                // active.
                _aufnahmeVonHandGestoppt = true;   // kein Nachstart bis zum nächsten Stream
                await _obs.AufnahmeStoppenAsync();
            }
            else
            {
                _aufnahmeVonHandGestoppt = false;
                await _obs.AufnahmeStartenAsync();
            }
            RegieMelden(stand.Aktiv ? "Aufnahme von Hand gestoppt — kein Nachstart bis zum nächsten Stream." : "Aufnahme gestartet.");
            await RegieStandAsync();
        }
        catch (Exception ex)
        {
            Fehler("Aufnahme", ex);
        }
    }

    private string? ZweitausgangName
    {
        get
        {
            // An explicit selection wins. An empty selection falls back to the suggestion, which
            // may be null when no output fits.
            if (RegieZweitausgangBox.SelectedItem is string gewaehlt && gewaehlt.Length > 0)
                return gewaehlt;
            return ZweitausgangVorschlag();
        }
    }

    /// <summary>Der gemerkte Ausgang, sofern es ihn gibt — sonst der erste mit „youtube“ im Namen.</summary>
    private string? ZweitausgangVorschlag()
    {
        var gemerkt = _einstellungen.RegieZweitausgang.Trim();
        // The remembered name is used only if that output still exists. Otherwise the first output
        // whose name contains "youtube", ignoring case, is used.
        if (gemerkt.Length > 0 && _zweitausgaenge.Any(a => a.Name == gemerkt))
            return gemerkt;
        return _zweitausgaenge.FirstOrDefault(a => a.Name.Contains("youtube", StringComparison.OrdinalIgnoreCase))?.Name;
    }
}
