/*
 * Runs the control-room side of a broadcast against OBS. It resumes a broken stream and keeps OBS
 * reachable: during a broadcast it only reconnects, otherwise it starts OBS and restarts it if it
 * hangs. It also checks the OBS browser component, switches each style's video sources, maps style
 * scenes to the scenes OBS reports, and redraws the control buttons. The methods share the `_obs`
 * connection and the flags `_streamAktiv`, `_streamAbgebrochen`, `_wiederaufnahmeLaeuft`,
 * `_ablaufLaeuft`, `_endeLaeuft` and `_aktiveSzene`. `RegieKnoepfeZeigen` reads these flags, so it
 * is called again after each change.
 */
using System.Windows;
using Sendezentrale.Einrichtung;
using Sendezentrale.Regie;

namespace Sendezentrale.App;

public partial class MainWindow
{
    // ---------- der Stream wird wieder aufgenommen (Abbruch repariert) ----------

    // Stream nach einem Abbruch wieder starten, die Liveszene des Stils schalten und ggf. die Aufnahme sicherstellen.
    private async Task StreamWiederAufnehmenAsync(Sendezentrale.Streams.Streamtermin t)
    {
        // Re-entry guard: the flag is set below before the first await, so a second click during a
        // running resume only gets this message.
        if (_wiederaufnahmeLaeuft)
        {
            Melden("Der Stream wird gerade wieder aufgenommen.");
            return;
        }
        _wiederaufnahmeLaeuft = true;
        // With `_wiederaufnahmeLaeuft` now true, the start button reads "↻ STREAM …" and is
        // disabled until the finally block redraws it.
        RegieKnoepfeZeigen();
        RegieMelden(Sprachen.Sprache.T("=== STREAM WIEDER AUFNEHMEN «{0}» ===", t.Titel));
        try
        {
            Schritt("Stream wieder aufnehmen …");
            // No cancellation token, so nothing interrupts the resume. Because the stream flags
            // mark a running broadcast, `ObsImAblaufAsync` only waits for a reconnect and never
            // restarts OBS here.
            var obs = await ObsImAblaufAsync(System.Threading.CancellationToken.None, t);
            // If OBS already reports the stream active, the flags are corrected and the method
            // leaves early; the finally block still clears the guard and refreshes the display.
            if ((await obs.StreamStandAsync()).Aktiv)
            {   // läuft schon — nichts doppelt starten
                _streamAktiv = true;
                _streamAbgebrochen = false;
                RegieMelden(Sprachen.Sprache.T("Der Stream läuft — nichts wieder aufzunehmen."));
                Melden("Der Stream läuft.");
                return;
            }
            await obs.StreamStartenAsync();
            RegieMelden(Sprachen.Sprache.T("Stream gestartet (Wiederaufnahme)."));
            // If OBS does not report the stream active within 30 s, a stop is attempted and any
            // error from it is swallowed. The thrown exception is then reported by the catch
            // below.
            if (!await StreamSendetAsync(obs, System.Threading.CancellationToken.None))
            {
                try { await obs.StreamStoppenAsync(); } catch { /* ignorieren */ }
                throw new InvalidOperationException(Sprachen.Sprache.T("Der Stream kam nicht zustande — Schlüssel/Server prüfen."));
            }
            _streamAktiv = true;
            _streamAbgebrochen = false;
            // Prefers the style fixed for the running broadcast and falls back to the style of the
            // date passed in.
            var stil = _sendungStil ?? StilFuer(t);
            // The scene is switched only if the style names one and OBS has it; otherwise
            // `_aktiveSzene` keeps its old value, and that value is what the message below
            // reports.
            if (stil.Liveszene.Trim().Length > 0 && await obs.SzeneExistiertAsync(stil.Liveszene.Trim()))
            {
                await obs.SzeneSetzenAsync(stil.Liveszene.Trim());
                _aktiveSzene = stil.Liveszene.Trim();
            }
            // `IsChecked` is a nullable bool, so an indeterminate checkbox counts as unchecked.
            if (SendungMitAufnahme.IsChecked == true)
                await AufnahmeSicherstellenAsync(Sprachen.Sprache.T("Aufnahme gestartet (Wiederaufnahme des Streams)."));
            RegieMelden(Sprachen.Sprache.T("Stream wieder aufgenommen — Szene: {0}", _aktiveSzene));
            Schritt("Auf Sendung.");
            Melden("Stream wieder aufgenommen.");
        }
        catch (Exception ex)
        {
            RegieMelden(Sprachen.Sprache.T("Wiederaufnahme gescheitert: {0}", ex.Message));
            Schritt("Wiederaufnahme gescheitert — siehe Protokoll.");
            Melden(Sprachen.Sprache.T("Wiederaufnahme gescheitert: {0}", ex.Message));
        }
        finally
        {
            // Runs on success, early return and error alike, so the guard can never stay set and
            // block further resumes.
            _wiederaufnahmeLaeuft = false;
            await RegieStandAsync();
            RegieKnoepfeZeigen();
        }
    }

    // Wartet, bis OBS den Stream als aktiv meldet; false nach 30 s.
    private async Task<bool> StreamSendetAsync(ObsVerbindung obs, System.Threading.CancellationToken ct)
    {
        // Polling is bounded by a 30 s deadline, with one check per second.
        var bis = DateTime.Now.AddSeconds(30);
        while (true)
        {
            // The status is checked before the deadline, so one last check still happens after the
            // 30 s have passed.
            if ((await obs.StreamStandAsync(ct)).Aktiv) return true;
            if (DateTime.Now >= bis) return false;
            // The countdown is formatted with two digits, e.g. 12.3 s remaining shows "12".
            Schritt(Sprachen.Sprache.T("Warte, bis der Stream sendet … {0:00} s", (bis - DateTime.Now).TotalSeconds));
            await Task.Delay(1000, ct);
        }
    }

    // Die bestehende Verbindung, wenn sie steht; während einer Sendung nur neu verbinden (bis 30 s),
    // sonst OBS sicherstellen (notfalls starten).
    private async Task<ObsVerbindung> ObsImAblaufAsync(System.Threading.CancellationToken ct,
                                                       Sendezentrale.Streams.Streamtermin? t = null)
    {
        var vorhanden = _obs;
        // The existing connection is reused only while it reports itself connected; a stale object
        // falls through to reconnecting.
        if (vorhanden is not null && vorhanden.Verbunden) return vorhanden;
        RegieMelden(Sprachen.Sprache.T("OBS-Verbindung war weg — verbinde neu …"));
        // Während einer Sendung OBS niemals neu starten — nur auf das Wiederverbinden warten.
        if (_sendungGestartet || _sendung is not null || _streamAktiv || _aufnahmeSendung || _ausgangImAblauf)
        {
            // Any of these five flags counts as a running broadcast. In that case reconnection is
            // tried every 2 s for up to 30 s, and OBS is never started or restarted, so stream and
            // recording stay untouched.
            var bis = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < bis)
            {
                // The pattern reads `_obs` after `RegieVerbindenAsync`, because that call replaces
                // the connection.
                if (await RegieVerbindenAsync(leise: true) && _obs is { Verbunden: true } wieder)
                    return wieder;
                await Task.Delay(2000, ct);
            }
            throw new InvalidOperationException(Sprachen.Sprache.T(
                "Die Verbindung zu OBS kam nicht wieder — OBS läuft weiter (Stream/Aufnahme unberührt); " +
                "in OBS nachsehen."));
        }
        // Outside a broadcast, OBS may be started with the scene collection of the date's design;
        // without a design the collection is null.
        await ObsSicherstellenAsync(ct, DesignFuer(t ?? LaufenderTermin)?.Szenensammlung.Trim());
        // `ObsSicherstellenAsync` can return without leaving a connection in `_obs`, so this still
        // has to be checked.
        return _obs ?? throw new InvalidOperationException(
            Sprachen.Sprache.T("Die Verbindung zu OBS ist weg und kam nicht wieder."));
    }

    private void Schritt(string text)    // nur auf dem UI-Faden
    {
        // Does nothing while the control does not exist yet, so progress text from early code
        // paths is simply dropped.
        if (RegieAblauf is null) return;
        RegieAblauf.Text = text;
    }

    // Start-/Pause-Knopf, Großansicht und Termingruppe nach dem Stand.
    private void RegieKnoepfeZeigen()
    {
        if (RegieStartKnopf is null) return;                       // Regie-Reiter noch nicht aufgebaut
        RegieNeuAnsetzenZeigen();
        var verbunden = _obs?.Verbunden ?? false;
        var stil = AktuellerStil; // der Stil des Termins
        // `Gleich` is false for an empty active scene. A style without a pause or end scene
        // therefore never counts as being in that scene.
        var pausenszene = verbunden && Gleich(_aktiveSzene, stil.Pausenszene);
        var endszene = verbunden && Gleich(_aktiveSzene, stil.Endszene);
        var live = _streamAktiv || _aufnahmeSendung;
        // YouTube-Felder des angepinnten Termins: gesperrt, solange er streamt oder sein Ablauf läuft
        // (während seiner Sendung wird nichts am YouTube-Termin geändert).
        YouTubeHakenNachTermin(RegieGewaehlterTermin, live || _ablaufLaeuft || _endeLaeuft);
        // A stream counts as broken only for a broadcast that is not recording-only, flagged as
        // broken, with OBS connected, no active stream, and no start or end sequence running. Only
        // then does the start button offer to resume.
        var abgebrochen = _sendung is { NurAufnahme: false } && _streamAbgebrochen && verbunden
                          && !_streamAktiv && !_ablaufLaeuft && !_endeLaeuft;
        // The order sets priority: a running start sequence wins, then resume, live stream,
        // recording, broken stream, and finally plain start.
        RegieStartKnopf.Content = _ablaufLaeuft
            ? (_sendungGestartet ? "⏩ JETZT LIVE" : "✕ ABBRECHEN")
            : _wiederaufnahmeLaeuft ? "↻ STREAM …"
            : _streamAktiv ? "● AUF SENDUNG"
            : _aufnahmeSendung ? "● AUFNAHME"
            : abgebrochen ? "↻ STREAM WIEDER" : "▶ START";
        // During a start sequence the button stays usable to abort or go live at once; otherwise
        // it works only when nothing is live and no end sequence or resume is running.
        RegieStartKnopf.IsEnabled = _ablaufLaeuft || (!live && !_endeLaeuft && !_wiederaufnahmeLaeuft);
        RegiePauseKnopf.Content   = pausenszene ? "▶ WEITER" : "⏸ PAUSE";
        RegiePauseKnopf.IsEnabled = verbunden && !_ablaufLaeuft && !_endeLaeuft;
        RegieClipGrossKnopf.IsEnabled = verbunden && !_ablaufLaeuft;
        RegieEndeKnopf.Content    = _endeLaeuft ? "✕ ABBRECHEN" : "■ ENDE";
        RegieEndeKnopf.IsEnabled  = verbunden && !_ablaufLaeuft && !_wiederaufnahmeLaeuft;
        MikroKnopfZeigen();
        RegieVerbindenGross.Visibility = verbunden ? Visibility.Collapsed : Visibility.Visible;
        // The label depends on whether an OBS process is already running, i.e. whether connecting
        // alone is enough.
        RegieVerbindenGross.Content = ObsProgramm.Laeuft()
            ? "Mit OBS verbinden" : "OBS starten und verbinden";
        // The first matching case wins, e.g. connected, no sequence, stream live and the pause
        // scene active shows "⏸ PAUSE".
        RegieGrossStand.Text = !verbunden ? "OBS nicht verbunden"
            : _ablaufLaeuft ? "START LÄUFT"
            : _endeLaeuft ? "ENDE LÄUFT"
            : _streamAktiv && _streamVerbindetNeu && _sendung is not null ? "⚠ VERBINDET NEU"
            : live ? (pausenszene ? "⏸ PAUSE" : endszene ? "■ ENDSZENE" : (_streamAktiv ? "● LIVE" : "● AUFNAHME"))
            : abgebrochen ? "⚠ STREAM ABGEBROCHEN"
            : "Bereit";
        var termin = RegieGewaehlterTermin;
        // The conditional spans the whole concatenation, so without a date only "kein Termin" is
        // shown; the scene part is added only while connected.
        RegieSendungText.Text = termin is null
            ? "kein Termin" : (termin.NurAufnahme ? Sprachen.Sprache.T("NUR AUFNAHME") + "  ·  " : "")
              + Sprachen.Sprache.T("Stil {0}", stil.Name) + "  ·  "
              + Sprachen.Sprache.T("Spiel {0}", termin.Spiel.Length > 0 ? termin.Spiel : "–")
              + (termin.HatStrecke ? "  ·  " + Sprachen.Sprache.T("Strecke {0}", termin.Strecke.Trim()) : "")
              + "  ·  " + Sprachen.Sprache.T("Thumbnail {0}", termin.HatBild ? "✓" : Sprachen.Sprache.T("fehlt"))
              + (verbunden ? "  ·  " + Sprachen.Sprache.T("Szene «{0}»", _aktiveSzene) : "");
    }

    /// <summary>
    /// Both names are trimmed and compared case-insensitively. " Pause " and "pause" match, but an
    /// empty first name never matches anything, not even another empty one.
    /// </summary>
    private static bool Gleich(string a, string b)
        => a.Trim().Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // Meldet OBS «CEF failed to initialize», bleiben alle Browserquellen schwarz: von Hand gestartet ein Fehler,
    // im automatischen Start wird OBS einmal neu gestartet.
    private async Task BrowserkomponentePruefenAsync(Sendezentrale.Streams.Streamtermin t,
                                                     bool automatisch, CancellationToken ct)
    {
        // Does nothing unless the OBS log check reports the browser component as broken.
        if (!ObsBrowserKaputt()) return;
        var meldung = Sprachen.Sprache.T("Overlay fehlt — OBS neu starten (OBS meldet «CEF failed to initialize»: " +
                                         "die Browser-Komponente lief nicht an, alle Browserquellen bleiben schwarz).");
        // When started by hand, the problem is only reported as an error; the one restart happens
        // only in the automatic start.
        if (!automatisch)
            throw new InvalidOperationException(meldung);
        RegieMelden(Sprachen.Sprache.T(
            "⚠ OBS meldet «CEF failed to initialize» — das Overlay bliebe schwarz. OBS wird einmal neu gestartet."));
        Schritt("OBS wird neu gestartet (Browser-Komponente) …");
        // Disconnects before quitting OBS, so the connection is not left pointing at a closing
        // process.
        await RegieTrennenAsync(Sprachen.Sprache.T("Getrennt — OBS wird neu gestartet (Browser-Komponente)."));
        // OBS gets 30 s to quit normally; if that fails, hanging processes are ended and each one
        // reported is logged.
        if (!await ObsProgramm.BeendenAsync(TimeSpan.FromSeconds(30), ct))
            foreach (var h in await ObsProgramm.HaengendeBeendenAsync(ct, TimeSpan.FromSeconds(10)))
                RegieMelden(Sprachen.Sprache.T(
                    "OBS von {0:HH:mm} hing beim Beenden (Prozess {1}) — beendet.", h.Gestartet, h.Id));
        // If OBS still runs, for example because a dialog in OBS is waiting for an answer, the
        // method gives up instead of starting a second instance.
        if (ObsProgramm.Laeuft())
            throw new InvalidOperationException(Sprachen.Sprache.T(
                "OBS liess sich für den Neustart nicht schliessen (Nachfrage offen?) — {0}", meldung));
        // Short pause between quitting and restarting OBS.
        await Task.Delay(1500, ct);
        await ObsSicherstellenAsync(ct, DesignFuer(t)?.Szenensammlung.Trim());
        // There is only one restart; if the component is still broken afterwards, the method
        // throws.
        if (ObsBrowserKaputt())
            throw new InvalidOperationException(Sprachen.Sprache.T("Auch nach dem Neustart: {0}", meldung));
        RegieMelden(Sprachen.Sprache.T("OBS neu gestartet — die Browser-Komponente läuft."));
    }

    private static bool ObsBrowserKaputt()
        => Obsprotokoll.BrowserKaputt(null);

    // OBS erreichbar machen: verbinden, sonst starten (gleich mit der Szenensammlung) und bis 90 s auf den
    // WebSocket warten; hängt OBS («not ready»), wird es einmal geschlossen und neu gestartet.
    private async Task ObsSicherstellenAsync(CancellationToken ct, string? sammlung = null)
    {
        // Fast path: an existing connection that also answers a request.
        if (_obs is { Verbunden: true } && await ObsAntwortetAsync()) return;
        // Next, a silent connect to an OBS that may already be running; only if that fails is the
        // program path needed.
        if (await RegieVerbindenAsync(leise: true) && await ObsAntwortetAsync()) return;
        var pfad = ObsProgramm.Finden(_einstellungen.ObsPfad)
                   ?? throw new InvalidOperationException(Sprachen.Sprache.T(
                       "OBS antwortet nicht, und obs64.exe wurde nicht gefunden — Pfad in den Einstellungen (OBS) eintragen."));
        // Hanging OBS processes are ended and logged before a new start.
        foreach (var h in await ObsProgramm.HaengendeBeendenAsync(ct))
            RegieMelden(Sprachen.Sprache.T(
                "OBS von {0:HH:mm} hing seit {1} beim Beenden (Prozess {2}) — beendet; es hatte seine Einstellungen da schon gespeichert.",
                h.Gestartet, h.Herunterfahren, h.Id));
        // A true result is logged as a start, naming the collection only if it is set and exists;
        // false is logged as OBS already running with the WebSocket not yet answering. Both cases
        // then go on to the wait loop.
        if (await ObsProgramm.StartenAsync(pfad, TimeSpan.FromSeconds(2), sammlung))
            RegieMelden(sammlung is { Length: > 0 }
                        && ObsProgramm.SammlungVorhanden(sammlung) ? Sprachen.Sprache.T("OBS gestartet: {0} — gleich mit der Sammlung «{1}»", pfad, sammlung)
                : Sprachen.Sprache.T("OBS gestartet: {0}", pfad));
        else
            RegieMelden(Sprachen.Sprache.T("OBS läuft, aber der WebSocket antwortet noch nicht — warte …"));
        // Waits up to 90 s, trying to connect every 3 s.
        var bis = DateTime.Now.AddSeconds(90);
        DateTime? stecktSeit = null;
        var neuGestartet = false;
        while (DateTime.Now < bis)
        {
            await Task.Delay(3000, ct);
            Schritt(Sprachen.Sprache.T("Warte auf OBS … {0:00} s", (bis - DateTime.Now).Seconds));
            if (await RegieVerbindenAsync(leise: true) && await ObsAntwortetAsync()) return;
            // «not ready» — OBS hängt (z. B. in einem Wechsel der Szenensammlung): nach 30 s einmal selbst
            // schliessen, neu starten und hier weitermachen — OBS speichert seine Einstellungen beim Beenden.
            if (neuGestartet || !(_obsNichtBereit || await ObsTaubAsync()))
                stecktSeit = null;
            else
            {
                // Records when the stuck state was first seen; the branch above resets it whenever
                // OBS is not stuck or has already been restarted.
                stecktSeit ??= DateTime.Now;
                // `_obsNichtBereit` triggers the restart at once; a failure reported only by
                // `ObsTaubAsync` must last 30 s. E.g. first seen at 0 s, the restart happens at
                // the first poll after 30 s.
                if (!_obsNichtBereit && DateTime.Now - stecktSeit < TimeSpan.FromSeconds(30)) continue;
                // Allows only one restart per call; after it, the stuck check is skipped and only
                // connecting is retried.
                neuGestartet = true;
                RegieMelden(Sprachen.Sprache.T(
                    "OBS nimmt seit 30 s keine Befehle an («not ready») — es hängt, meist in einem Wechsel der Szenensammlung. " +
                    "OBS wird geschlossen und neu gestartet."));
                await RegieTrennenAsync(Sprachen.Sprache.T("Getrennt — OBS hängt, wird neu gestartet."));
                if (!await ObsProgramm.BeendenAsync(TimeSpan.FromSeconds(30), ct))
                    foreach (var h in await ObsProgramm.HaengendeBeendenAsync(ct, TimeSpan.FromSeconds(10)))
                        RegieMelden(Sprachen.Sprache.T(
                            "OBS von {0:HH:mm} hing beim Beenden (Prozess {1}) — beendet.", h.Gestartet, h.Id));
                // If OBS cannot be closed, the method throws rather than starting a second
                // instance.
                if (ObsProgramm.Laeuft())
                    throw new InvalidOperationException(Sprachen.Sprache.T(
                        "OBS hängt und liess sich nicht schliessen (Nachfrage offen?) — OBS von Hand beenden, dann START."));
                await ObsProgramm.StartenAsync(pfad, TimeSpan.FromSeconds(2), sammlung);
                RegieMelden(Sprachen.Sprache.T("OBS neu gestartet: {0}", pfad));
                // The restarted OBS gets a fresh 90 s window.
                bis = DateTime.Now.AddSeconds(90);
            }
        }
        throw new InvalidOperationException(Sprachen.Sprache.T(
            "OBS antwortet nach 90 Sekunden nicht am WebSocket — Werkzeuge → WebSocket-Servereinstellungen prüfen."));
    }

    // ---------- Quellen der Szenen: Video dem Stil ----------

    // In jeder Szene des Stils: die Videoquellen mit der Quellenmarke des Stils («live» …) an, die mit der Marke
    // eines anderen Stils aus — sonst lägen mehrere Videos aufeinander.
    private async Task VideoquellenSchaltenAsync(Sendezentrale.Streams.Streamstil stil,
                                                      CancellationToken ct)
    {
        // No mark for this style, or no connection, means nothing is switched.
        var marke = stil.Quellenmarke;
        if (marke.Length == 0 || _obs is null) return;
        // Collects the marks of all other styles; these identify the sources to hide.
        var fremde = AlleStile.Select(s => s.Quellenmarke)
                               .Where(m => m.Length > 0
                                           && !string.Equals(m, marke, StringComparison.OrdinalIgnoreCase))
                               .Distinct().ToList();
        // The six role scenes of the style, trimmed, empty ones dropped, duplicates removed
        // case-insensitively, so each scene is handled once.
        string[] szenen = [.. new[] { stil.Bildszene, stil.Startszene, stil.Introszene, stil.Liveszene, stil.Pausenszene, stil.Endszene }
            .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];
        foreach (var szene in szenen)
        {
            List<Quelle> quellen;
            try
            {
                quellen = await _obs.QuellenAsync(szene, ct);
                // A source belongs to the style if its name contains the mark, case-insensitively;
                // with mark "live", "Kamera LIVE" counts.
                var eigene = quellen.Where(q => q.Name.Contains(marke, StringComparison.OrdinalIgnoreCase)).ToList();
                // A source containing both this style's mark and a foreign mark counts as this
                // style's own, so it is never hidden here.
                var andere = quellen.Where(q => !eigene.Contains(q)
                    && fremde.Any(f => q.Name.Contains(f, StringComparison.OrdinalIgnoreCase))).ToList();
                // Musik unter den fremden Quellen: aus, danach nicht wieder angefasst
                var fremdeMusik = andere.Where(q => Tonweg.IstMusik(q.Name, _einstellungen)).ToList();
                foreach (var q in fremdeMusik.Where(q => q.Sichtbar))
                    await _obs.QuelleSichtbarAsync(szene, q.Kennung, false, ct);
                // Foreign music is hidden and then removed from the foreign list, so the steps
                // below never show it again.
                andere = andere.Except(fremdeMusik).ToList();
                // Without an own source, the foreign videos are made visible so the scene is not
                // left blank, the problem is reported, and ordering is skipped.
                if (eigene.Count == 0)
                {
                    if (andere.Count > 0)
                    {
                        foreach (var q in andere.Where(q => !q.Sichtbar))
                            await _obs.QuelleSichtbarAsync(szene, q.Kennung, true, ct);
                        RegieMelden(Sprachen.Sprache.T("Szene «{0}»: kein Video mit «{1}» im Namen — es bleibt beim vorhandenen ({2}). Für den Stil «{3}» eine Quelle «…{1}» in OBS anlegen.", szene, marke, string.Join(", ", andere.Select(q => q.Name)), stil.Name));
                    }
                    continue;
                }
                foreach (var q in eigene.Where(q => !q.Sichtbar))
                    await _obs.QuelleSichtbarAsync(szene, q.Kennung, true, ct);
                foreach (var q in andere.Where(q => q.Sichtbar))
                    await _obs.QuelleSichtbarAsync(szene, q.Kennung, false, ct);
            RegieMelden(andere.Count > 0
                    ? Sprachen.Sprache.T("Szene «{0}»: {1} an, {2} aus.", szene, string.Join(", ", eigene.Select(q => q.Name)), string.Join(", ", andere.Select(q => q.Name)))
                    : Sprachen.Sprache.T("Szene «{0}»: {1} an.", szene, string.Join(", ", eigene.Select(q => q.Name))));
                // The scene is ordered only after its sources were switched.
                await SzeneOrdnenAsync(szene, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // An error in one scene is logged and the loop moves on to the next; cancellation
                // is rethrown above only if this token requested it.
                RegieMelden(Sprachen.Sprache.T("Videoquellen in «{0}»: {1}", szene, ex.Message));
            }
        }
    }

    // Kopie des Stils mit den Szenen, wie OBS sie kennt.
    private async Task<Sendezentrale.Streams.Streamstil> StilAnObsAsync(Sendezentrale.Streams.Streamstil stil, CancellationToken ct = default)
    {
        // Requires `_obs` to be set: scene names are read from the second part of the
        // `SzenenAsync` result into a case-insensitive set.
        var szenen = new HashSet<string>((await _obs.SzenenAsync(ct)).Item2.Select(s => s.Name),
                                         StringComparer.OrdinalIgnoreCase);
        // Only the five role scenes are replaced below; `Bildszene` stays as `Kopie` returned it.
        var k = stil.Kopie();
        k.Startszene   = Bekannt("Start",   stil.Startszene);
        k.Introszene   = Bekannt("Intro",   stil.Introszene);
        k.Liveszene    = Bekannt("Live",    stil.Liveszene);
        k.Pausenszene  = Bekannt("Pause",   stil.Pausenszene);
        k.Endszene     = Bekannt("Ende",    stil.Endszene);
        return k;

        // Die Szene der Rolle, wenn OBS sie kennt; sonst gemeldet und leer.
        string Bekannt(string was, string wunsch) => SzenePruefen(was, wunsch, szenen, stil.Name);
    }

    /// <summary>
    /// During a broadcast the fixed style is returned unchanged, without checking it against OBS;
    /// otherwise the selected date's style is mapped.
    /// </summary>
    private async Task<Sendezentrale.Streams.Streamstil> AktuellerStilAnObsAsync()
        => _sendungStil ?? await StilAnObsAsync(StilFuer(RegieGewaehlterTermin));
}
