/*
 * Handles the start side of a broadcast: copying audio settings between OBS inputs, placing and
 * configuring cameras in scenes, the schedule timer that connects to OBS and starts shows
 * automatically, and the start sequence itself. SendungEinrichten wires two timers. Each regular
 * tick reconnects to OBS if needed. It then prepares OBS once per upcoming termin, or starts a due
 * termin through SendungAblaufAsync. If nothing is due, it arms a one-shot timer for a start that
 * falls between ticks. The fields _ablaufLaeuft, _endeLaeuft, _sendung, _ablaufAbbruch and
 * _automatikGescheitert are shared by the click handlers, the tick and the start sequence, and
 * decide which of them may act. AblaufBeendenAsync is the common exit of every start, whether it
 * succeeded, was cancelled or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>
    /// Reads five audio properties of one input with five sequential requests; any failure or
    /// cancellation propagates and nothing is returned. A property that is missing or has an
    /// unexpected JSON kind becomes null, so the template records only what OBS actually reported.
    /// </summary>
    private static async Task<Tonvorlage> TonvorlageLesenAsync(ObsVerbindung obs, string quelle, CancellationToken ct)
    {
        // Returns null for an absent property instead of throwing, so a short reply only empties
        // that one field.
        static JsonElement? Wert(JsonElement a, string feld) => a.TryGetProperty(feld, out var v) ? v : null;

        var versatz = Wert(await obs.AnfragenAsync("GetInputAudioSyncOffset", new { inputName = quelle }, ct), "inputAudioSyncOffset");
        var mithoeren = Wert(await obs.AnfragenAsync("GetInputAudioMonitorType", new { inputName = quelle }, ct), "monitorType");
        var balance = Wert(await obs.AnfragenAsync("GetInputAudioBalance", new { inputName = quelle }, ct), "inputAudioBalance");
        var lautstaerke = Wert(await obs.AnfragenAsync("GetInputVolume", new { inputName = quelle }, ct), "inputVolumeDb");
        var stumm = Wert(await obs.AnfragenAsync("GetInputMute", new { inputName = quelle }, ct), "inputMuted");
        // TryGetInt64 rejects fractional numbers, so an offset of 12.5 becomes null rather than
        // 12.
        return new Tonvorlage(
            versatz is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var ms) ? ms : null,
            mithoeren is { ValueKind: JsonValueKind.String } m ? m.GetString() : null,
            balance is { ValueKind: JsonValueKind.Number } b && b.TryGetDouble(out var bal) ? bal : null,
            lautstaerke is { ValueKind: JsonValueKind.Number } vol && vol.TryGetDouble(out var db) ? db : null,
            stumm is { ValueKind: JsonValueKind.True or JsonValueKind.False } s ? s.GetBoolean() : null);
    }

    /// <summary>Übernimmt die «Tonvorlage» in diesen OBS. Versatz, Mithören und Balance nur, wenn sie vom
    /// Standard abweichen; Pegel und Stumm nur, wenn für den Eingang kein eigener Tonpegel eingestellt ist.</summary>
    private async Task TonvorlageSetzenAsync(ObsVerbindung obs, string quelle, Tonvorlage ton, CancellationToken ct)
    {
        // Collects one readable part per setting that was actually sent; the summary message is
        // produced only if at least one part exists.
        var teile = new List<string>();
        // Zero counts as the default and is skipped, e.g. 150 is sent and reported as "Versatz 150
        // ms", while 0 sends nothing.
        if (ton.VersatzMs is { } ms && ms != 0)
        {
            await obs.AnfragenAsync("SetInputAudioSyncOffset", new { inputName = quelle, inputAudioSyncOffset = ms }, ct);
            teile.Add(Sprache.T("Versatz {0} ms", ms));
        }
        // Null, empty and NONE send nothing; every other monitor type is sent, and any type other
        // than MONITOR_ONLY is labelled as monitor-and-output.
        if (ton.Mithoeren is { Length: > 0 } mh && mh != "OBS_MONITORING_TYPE_NONE")
        {
            await obs.AnfragenAsync("SetInputAudioMonitorType", new { inputName = quelle, monitorType = mh }, ct);
            teile.Add(mh == "OBS_MONITORING_TYPE_MONITOR_ONLY"
                ? Sprache.T("nur mithören") : Sprache.T("mithören und ausgeben"));
        }
        // 0.5 is centre; values within 0.001 of it are skipped (0.5004 skipped, 0.30 sent), and
        // the sent value is clamped to 0..1.
        if (ton.Balance is { } bal && Math.Abs(bal - 0.5) > 0.001)
        {
            await obs.AnfragenAsync("SetInputAudioBalance", new { inputName = quelle, inputAudioBalance = Math.Clamp(bal, 0, 1) }, ct);
            teile.Add($"Balance {bal:0.00}");
        }
        // If any configured Tonpegel entry matches this input under Tonweg.Gleich, volume and mute
        // are left alone so that entry keeps control.
        var pegelAufrufen = !_einstellungen.Tonpegel.Any(t => Tonweg.Gleich(t.Quelle, quelle));
        if (pegelAufrufen)
        {
            // 0 dB is unity and is skipped within ±0.01; other values are clamped to −100..26 dB,
            // e.g. −120 is sent as −100.
            if (ton.LautstaerkeDb is { } db && Math.Abs(db) > 0.01)
            {
                await obs.AnfragenAsync("SetInputVolume", new { inputName = quelle, inputVolumeDb = Math.Clamp(db, -100, 26) }, ct);
                teile.Add($"{db:0.0} dB");
            }
            // Only muting is carried over; false or null never unmutes the input.
            if (ton.Stumm == true)
            {
                await obs.AnfragenAsync("SetInputMute", new { inputName = quelle, inputMuted = true }, ct);
                teile.Add(Sprache.T("stumm"));
            }
        }
        // Example result: «Mic»: Ton übernommen — Versatz 150 ms, Balance 0.30.
        if (teile.Count > 0)
            RegieMelden(Sprache.T("«{0}»: Ton übernommen — {1}.", quelle, string.Join(", ", teile)));
    }

    /// <summary>Grund, warum ein Neubau dieser Szenensammlung gerade stören würde — oder <c>null</c>.</summary>
    private string? NeubauGefaehrdetSendung(string sammlung)
    {
        // A running show blocks a rebuild of any collection, not only the one it uses.
        if (_sendung is { } laufend)
            return Sprache.T("Die Sendung «{0}» läuft.", laufend.Titel);
        // Without a termin starting soon there is nothing to disturb.
        if (TerminVorDerTuer() is not { } bald)
            return null;
        var designDesBald = DesignFuer(bald);
        // Names are compared trimmed and case-insensitively; a termin without a design is compared
        // as an empty name.
        if (!string.Equals(designDesBald?.Szenensammlung.Trim() ?? string.Empty, sammlung.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        return Sprache.T("«{0}» geht um {1:HH:mm} auf Sendung und braucht «{2}».",
            bald.Titel, Sendeplan.Startzeit(bald, Vorlauf), designDesBald!.Szenensammlung.Trim());
    }

    /// <summary>Der Termin, der bald beginnt (mindestens 15 Minuten Vorschau) — oder <c>null</c>.</summary>
    private Streamtermin? TerminVorDerTuer()
    {
        try
        {
            // The look-ahead is the larger of ObsVorlauf and 15 minutes: 10 minutes gives 15, and
            // 30 minutes gives 30.
            var vorschau = ObsVorlauf > TimeSpan.FromMinutes(15) ? ObsVorlauf : TimeSpan.FromMinutes(15);
            return Sendeplan.Bevorstehend(_datenbank.Streams(), DateTime.Now, Vorlauf, vorschau, 15);
        }
        catch (Exception)
        {
            // Any failure while reading the schedule counts as "no termin", so callers such as
            // NeubauGefaehrdetSendung then report no conflict.
            return null;
        }
    }

    /// <summary>
    /// After a switch, waits up to 20 s for OBS to accept commands again and throws a user-facing
    /// message if it does not. It then pauses one more second; ct cancels both the wait and the
    /// pause.
    /// </summary>
    private static async Task NachWechselBereitAsync(ObsVerbindung obs, string name, CancellationToken ct)
    {
        if (!await obs.BereitAsync(TimeSpan.FromSeconds(20), ct))
            throw new InvalidOperationException(Sprache.T("OBS steckt nach dem Wechsel zu «{0}» fest (nimmt seit 20 s keine Befehle an). OBS schliessen und neu starten, dann noch einmal.", name));
        await Task.Delay(TimeSpan.FromSeconds(1), ct);
    }

    /// <summary>
    /// Places one camera source in one scene. If the design defines a field for this camera in that
    /// scene, the source is fitted into that field's rectangle on the canvas. Otherwise it is
    /// scaled by a percentage, and cropping is applied only to the main camera. Returns the
    /// computed placement and image settings so callers can reuse them.
    /// </summary>
    private async Task<(Lage, Bildlage)> KameraLegenAsync(ObsVerbindung obs, Overlaydesign design, string szene, string quelle, CancellationToken ct)
    {
        var hintergrund = design.Hintergrund;
        var bild = Kamerabild.Von(design, quelle, _einstellungen.KameraQuelle);
        var platz = Szenenauskunft.KameraLage(design, szene, quelle, _einstellungen.KameraQuelle);
        (int, int, int, int)? schnitt = Kamerabild.IstHauptkamera(quelle, _einstellungen.KameraQuelle)
            ? (hintergrund.KameraSchnittLinks, hintergrund.KameraSchnittRechts, hintergrund.KameraSchnittOben, hintergrund.KameraSchnittUnten)
            : null;
        // Field path: scale factor 0 and no crop, because the rectangle, fit mode, distribution
        // and zoom determine the size instead.
        if (Szenenauskunft.KameraFeld(design, szene, quelle, _einstellungen.KameraQuelle) is { } feld)
        {
            // The canvas size is queried on every call, so the field is converted to pixels for
            // the canvas OBS currently uses.
            var (breite, hoehe) = await obs.LeinwandAsync(ct);
            var rahmen = feld.Item2.AufLeinwand(breite, hoehe);
            // Zoom is stored in percent, so 150 is passed as 1.5.
            await obs.QuelleSkalierenAsync(szene, quelle, 0d, platz, ct, bild.Drehung, null, bild.Spiegeln, bild.SpiegelnSenkrecht,
                rahmen, Einpassart.FuelltFeld(design, feld.Item1), Einpassart.Verteilung(feld.Item1), Einpassart.Zoom(feld.Item1) / 100d);
            return (platz, bild);
        }
        // Fallback path: e.g. KameraProzent 40 gives a factor of 0.4, with fill set to true and a
        // zoom of 1.
        await obs.QuelleSkalierenAsync(szene, quelle, hintergrund.KameraProzent / 100d, platz, ct, bild.Drehung, schnitt, bild.Spiegeln, bild.SpiegelnSenkrecht,
            null, true, null, 1d);
        return (platz, bild);
    }

    /// <summary>
    /// Lets OBS pick the device for a camera source, then sets its resolution. Returns true when
    /// something in OBS changed: a device was reselected (both a reason and an id are present) or a
    /// resolution was reported as set.
    /// </summary>
    private async Task<bool> KamerageraetEinrichtenAsync(ObsVerbindung obs, Overlaydesign design, string quelle, CancellationToken ct)
    {
        // The remembered device name for the source is kept in the Tongeraete dictionary;
        // TryGetValue leaves null when there is no entry.
        _einstellungen.Tongeraete.TryGetValue(quelle, out var gemerkt);
        _einstellungen.Kamerageraete.TryGetValue(quelle, out var kennungGemerkt);
        var befund = await obs.KamerageraetWaehlenAsync(quelle, gemerkt, ct, kennungGemerkt);
        var geaendert = befund.Grund.Length > 0 && befund.Kennung.Length > 0;
        if (befund.Grund.Length > 0)
            RegieMelden(befund.Grund);
        // Stores the found name only when the match is unique and differs case-insensitively from
        // the remembered one; the settings are saved to disk right away.
        if (befund.Eindeutig && befund.Name.Length > 0 && !string.Equals(gemerkt, befund.Name, StringComparison.OrdinalIgnoreCase))
        {
            _einstellungen.Tongeraete[quelle] = befund.Name;
            EinstellungenSpeicher.Speichern(_einstellungen);
        }
        // Without a device id there is no device to set a resolution on, so the method stops here.
        if (befund.Kennung.Length == 0)
            return geaendert;

        var hintergrund = design.Hintergrund;
        // The desired format comes from an explicit Kameras entry matched by trimmed,
        // case-insensitive name. If there is none, the main camera uses the background's camera
        // size when KameramassTaugt. Otherwise no format is requested.
        Bildformat? wunsch = _einstellungen.Kameras
            .FirstOrDefault(k => string.Equals(k.Name.Trim(), quelle.Trim(), StringComparison.OrdinalIgnoreCase))?.Format;
        if (wunsch == null && Kamerabild.IstHauptkamera(quelle, _einstellungen.KameraQuelle) && hintergrund.KameramassTaugt)
            wunsch = new Bildformat(hintergrund.KameraBreite, hintergrund.KameraHoehe);

        // "?" means OBS lists no resolutions for this camera; an empty string leaves nothing to
        // report; any other text is the resolution that was set.
        var aufloesung = await obs.KameraaufloesungSicherstellenAsync(quelle, wunsch, ct, false);
        if (aufloesung == "?")
        {
            RegieMelden(Sprache.T("⚠ «{0}»: OBS nennt keine Auflösungen dieser Kamera — in OBS bei «Eigenschaften» «Auflösung/FPS-Typ: Benutzerdefiniert» und die Auflösung wählen{1}.",
                quelle, wunsch is { } w ? $" ({w.Breite}×{w.Hoehe})" : string.Empty));
        }
        else if (aufloesung.Length > 0)
        {
            var meldung = Sprache.T("«{0}»: Auflösung {1} eingestellt", quelle, aufloesung);
            // Compares the result with the wish written as width×height: with a wish of 1920×1080
            // and a result of 1280×720, the message adds that the camera does not offer 1920×1080.
            RegieMelden(meldung + (wunsch is { } m && aufloesung != $"{m.Breite}×{m.Hoehe}"
                ? Sprache.T(" ({0}×{1} bietet die Kamera nicht an).", m.Breite, m.Hoehe)
                : "."));
            geaendert = true;
        }
        return geaendert;
    }

    /// <summary>
    /// Applies the design's rotation and mirroring for a camera to every scene of the open
    /// collection that contains the source. It uses the given connection or falls back to _obs. If
    /// the design belongs to a collection that is not open, it only reports that the setting
    /// applies at the next build.
    /// </summary>
    private async Task KamerabildInObsSetzenAsync(Overlaydesign design, string quelle, ObsVerbindung? verbindung = null)
    {
        var obs = verbindung ?? _obs;
        // Returns silently when there is no connection or the source name is blank.
        if (obs == null || !obs.Verbunden || quelle.Trim().Length == 0)
            return;
        if (design.Szenensammlung.Trim().Length == 0
            || !string.Equals(design.Szenensammlung.Trim(), _sammlungAktiv, StringComparison.OrdinalIgnoreCase))
        {
            RegieMelden(Sprache.T("«{0}»: {1} — gilt beim nächsten Aufbau", quelle, Kamerabild.Von(design, quelle, _einstellungen.KameraQuelle).Text)
                + (design.Szenensammlung.Trim().Length > 0
                    ? Sprache.T(" von «{0}» (in OBS ist «{1}» offen).", design.Szenensammlung.Trim(), _sammlungAktiv)
                    : "."));
            return;
        }
        try
        {
            // Item2 of the reply is the scene list; the default token means these requests cannot
            // be cancelled.
            var szenen = (await obs.SzenenAsync(default)).Item2;
            var gesetzt = 0;
            foreach (var szene in szenen)
            {
                // Each scene is checked separately, e.g. a camera found in three scenes is placed
                // three times and the message reports 3.
                if (await obs.QuelleLiegtInAsync(szene.Name, quelle, default))
                {
                    await KameraLegenAsync(obs, design, szene.Name, quelle, CancellationToken.None);
                    gesetzt++;
                }
            }
            var bild = Kamerabild.Von(design, quelle, _einstellungen.KameraQuelle);
            RegieMelden(gesetzt > 0
                ? Sprache.T("«{0}»: {1} — in {2} Szene(n) in OBS gesetzt.", quelle, bild.Text, gesetzt)
                : Sprache.T("«{0}»: {1} — liegt in der offenen Sammlung in keiner Szene, gilt beim nächsten Aufbau.", quelle, bild.Text));
        }
        catch (Exception ex)
        {
            // Any error ends the loop and is only reported; scenes already placed stay as they
            // are.
            RegieMelden(Sprache.T("Kamera «{0}» in OBS drehen/spiegeln: {1}", quelle, ex.Message));
        }
    }

    /// <summary>
    /// The show on air; otherwise the termin whose start sequence is running; otherwise null.
    /// </summary>
    private Streamtermin? LaufenderTermin => _sendung ?? (_ablaufLaeuft ? _ablaufTermin : null);

    /// <summary>
    /// While on air, the style fixed at start is used; otherwise the style is derived from the
    /// termin selected in the Regie view.
    /// </summary>
    private Streamstil? AktuellerStil => _sendungStil ?? StilFuer(RegieGewaehlterTermin);

    /// <summary>
    /// Wires the schedule timers and the other panels. Every call adds another Tick handler, so
    /// this must run only once.
    /// </summary>
    private void SendungEinrichten()
    {
        RegieAutostart.IsChecked = _einstellungen.AutostartAn;
        _sendeplanTakt.Tick += async (_, _) => await SendeplanTickAsync();
        _sendeplanTakt.Start();
        // One-shot timer: it stops itself and then runs a normal tick; GenauWecken arms it with
        // the exact delay.
        _startGenau.Tick += async (_, _) =>
        {
            _startGenau.Stop();
            await SendeplanTickAsync();
        };
        OverlayServerSicherstellen();
        RegieNaechsterZeigen();
        RegieKnoepfeZeigen();
        ChatboxEinrichten();
        MikroanzeigeEinrichten();
        MehrspielEinrichten();
        GemeinsamEinrichten();
        LiveszenenEinrichten();
        FensterwacheEinrichten();
        LeitstandEinrichten();
        Schritt("Bereit.");
        // The first connection attempt is queued at background priority, so it runs after the
        // window has finished its current work.
        Dispatcher.InvokeAsync(async () => await ObsVonSelbstVerbindenAsync(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Connects quietly when OBS is running but not connected. It skips this while a start runs or
    /// OBS is being shut down. The hint about an unresponsive WebSocket is shown once, until a
    /// successful connection clears the flag.
    /// </summary>
    private async Task ObsVonSelbstVerbindenAsync()
    {
        if (_obs?.Verbunden == true || _ablaufLaeuft || _obsWirdBeendet || !ObsProgramm.Laeuft())
            return;
        if (await RegieVerbindenAsync(true))
        {
            _verbindungsfehlerGemeldet = false;
            return;
        }
        if (!_verbindungsfehlerGemeldet)
        {
            _verbindungsfehlerGemeldet = true;
            Schritt("OBS läuft, antwortet aber nicht am WebSocket — Werkzeuge → WebSocket-Servereinstellungen, Kennwort in den Einstellungen.");
        }
    }

    /// <summary>
    /// Runs on every regular tick and on the one-shot tick. Display, overlay server and connection
    /// are always refreshed. Automatic actions only happen when autostart is on and no start, end,
    /// show or preparation is running.
    /// </summary>
    private async Task SendeplanTickAsync()
    {
        RegieNaechsterZeigen();
        OverlayServerSicherstellen();
        await ObsVonSelbstVerbindenAsync();
        if (!_einstellungen.AutostartAn || _ablaufLaeuft || _endeLaeuft || _sendung != null)
            return;
        if (_vorbereitungLaeuft)
            return;
        // Once no build is running, the "waiting for build" notice may appear again for the next
        // build.
        if (!_sammlungBautGerade)
            _sammlungsbauGemeldet = false;
        try
        {
            var vorzubereiten = Sendeplan.ObsVorbereiten(_datenbank.Streams(), DateTime.Now, Vorlauf, ObsVorlauf);
            // _obsVorbereitetFuer ensures each termin is prepared only once; after preparing, the
            // tick returns, so the start itself waits for a later tick.
            if (vorzubereiten != null && vorzubereiten.Kennung != _obsVorbereitetFuer)
            {
                // The termin is not yet recorded as prepared here, so the next tick tries again.
                if (AutomatWartetAufSammlungsbau(vorzubereiten))
                    return;
                _obsVorbereitetFuer = vorzubereiten.Kennung;
                await ObsVorbereitenAsync(vorzubereiten);
                return;
            }
        }
        catch (Exception ex)
        {
            // A preparation error is only reported; the tick continues with the check for a due
            // termin.
            RegieMelden(Sprache.T("Vorbereitung: {0}", ex.Message));
        }
        Streamtermin? faellig;
        try
        {
            var termine = _datenbank.Streams();
            // A due termin comes first. If none is due and a previous show has a start time,
            // Sendeplan.Anschluss may supply a follow-on termin.
            faellig = Sendeplan.Faellig(termine, DateTime.Now, Vorlauf, 15)
                ?? (_letzteSendung is { GestartetAm: not null } letzte
                    ? Sendeplan.Anschluss(termine, letzte, DateTime.Now)
                    : null);
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Sendeplan: {0}", ex.Message));
            return;
        }
        if (faellig == null)
        {
            // Nothing is due, so the one-shot timer is armed if the next start falls before the
            // next regular tick.
            GenauWecken();
            return;
        }
        // A termin whose automatic start failed stays skipped on later ticks as long as
        // _automatikGescheitert holds its id.
        if (faellig.Kennung == _automatikGescheitert)
            return;
        if (AutomatWartetAufSammlungsbau(faellig))
            return;
        RegieMelden(Sprache.T("Automatik: «{0}» ist fällig ({1} vor {2:HH:mm}) — Start.", faellig.Titel, Dauerformat.Kurz(Vorlauf), faellig.Beginn));
        // Automatic start: no dialogs and no countdown.
        await SendungAblaufAsync(faellig, true, null);
    }

    /// <summary>
    /// Returns true while a scene collection is being built, unless _sammlungFragt is set. The
    /// notice is shown only once per build through _sammlungsbauGemeldet.
    /// </summary>
    private bool AutomatWartetAufSammlungsbau(Streamtermin t)
    {
        if (!_sammlungBautGerade || _sammlungFragt)
            return false;
        if (!_sammlungsbauGemeldet)
        {
            _sammlungsbauGemeldet = true;
            RegieMelden(Sprache.T("Automatik: «{0}» ist dran, aber gerade wird eine Szenensammlung gebaut — es geht weiter, sobald der Bau fertig ist.", t.Titel));
        }
        return true;
    }

    /// <summary>
    /// Negative setting values are clamped, e.g. −30 seconds gives a lead time of zero.
    /// </summary>
    private TimeSpan Vorlauf => TimeSpan.FromSeconds(Math.Max(_einstellungen.AutostartSekunden, 0));

    /// <summary>Liegt der nächste Start vor dem nächsten Takt, wird genau zu ihm geweckt.</summary>
    private void GenauWecken()
    {
        // Any earlier arming is cancelled first, so at most one precise wake-up is pending.
        _startGenau.Stop();
        Streamtermin? naechster;
        try
        {
            naechster = Sendeplan.Naechster(_datenbank.Streams(), DateTime.Now);
        }
        catch
        {
            return;
        }
        if (naechster == null)
            return;
        var bisStart = Sendeplan.Startzeit(naechster, Vorlauf) - DateTime.Now;
        // Arms only for a future start that comes before the regular tick: with a 60 s tick, a
        // start in 25 s is armed and a start in 90 s is left to the ticks.
        if (bisStart <= TimeSpan.Zero || bisStart > _sendeplanTakt.Interval)
            return;
        // The 200 ms margin makes the tick land just after the start time, so the due check
        // already sees the termin as due.
        _startGenau.Interval = bisStart + TimeSpan.FromMilliseconds(200);
        _startGenau.Start();
    }

    private void RegieNaechsterZeigen()
    {
        // Does nothing while the text control is null.
        if (RegieNaechster == null)
            return;
        try
        {
            var jetzt = DateTime.Now;
            // On air, the start time falls back to now if GestartetAm is not set.
            RegieNaechster.Text = _sendung != null
                ? Sprache.T("Auf Sendung: «{0}» seit {1:HH:mm} — geplant bis {2:HH:mm}.", _sendung.Titel, _sendung.GestartetAm ?? jetzt, _sendung.Ende)
                : Sendeplan.Ankuendigung(Sendeplan.Naechster(_datenbank.Streams(), jetzt), jetzt, Vorlauf, _einstellungen.AutostartAn);
        }
        catch (Exception ex)
        {
            RegieNaechster.Text = Sprache.T("Sendeplan: {0}", ex.Message);
        }
    }

    private void RegieAutostart_Click(object sender, RoutedEventArgs e)
    {
        _einstellungen.AutostartAn = RegieAutostart.IsChecked == true;
        // Saved only when _stand.DarfSpeichern; otherwise the change stays in memory.
        if (_stand.DarfSpeichern)
            EinstellungenSpeicher.Speichern(_einstellungen);
        RegieNaechsterZeigen();
    }

    private void RegieTechnik_Click(object sender, RoutedEventArgs e)
    {
        RegieTechnik.Visibility = RegieTechnikSchalter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The Regie START and the SendungStarten button run the same command.
    /// </summary>
    private async void RegieStart_Click(object sender, RoutedEventArgs e)
    {
        await StartBefehlAsync();
    }

    private async void SendungStarten_Click(object sender, RoutedEventArgs e)
    {
        await StartBefehlAsync();
    }

    private async void RegiePause_Click(object sender, RoutedEventArgs e)
    {
        await PauseUmschaltenAsync();
    }

    private async void RegieVerbindenGross_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a start sequence runs, which has its own connection handling.
        if (_ablaufLaeuft)
            return;
        // The button stays disabled until the finally block, so repeated clicks cannot start
        // several connection attempts.
        RegieVerbindenGross.IsEnabled = false;
        try
        {
            Schritt(ObsProgramm.Laeuft() ? "Verbinde mit OBS …" : "OBS wird gestartet …");
            await ObsSicherstellenAsync(CancellationToken.None, null);
            Schritt("Bereit.");
        }
        catch (Exception ex)
        {
            Schritt(ex.Message);
            RegieMelden(Sprache.T("OBS: {0}", ex.Message));
        }
        finally
        {
            RegieVerbindenGross.IsEnabled = true;
            RegieKnoepfeZeigen();
        }
    }

    private async void RegieClipGross_Click(object sender, RoutedEventArgs e)
    {
        await ClipSichernAsync();
    }

    private async void RegieEnde_Click(object sender, RoutedEventArgs e)
    {
        await SendungBeendenAsync();
    }

    /// <summary>
    /// The single START command changes meaning with the state. During a start it aborts, or
    /// ignores a double click. During the end it refuses. If a show is on air but its stream
    /// dropped, it resumes the stream. Otherwise it checks the licence and starts a termin.
    /// </summary>
    private async Task StartBefehlAsync()
    {
        if (_ablaufLaeuft)
        {
            StartAbbrechen();
            return;
        }
        if (_endeLaeuft)
        {
            Melden("Gerade läuft das Ende — erst abbrechen.");
            return;
        }
        var laufend = _sendung;
        // Resuming applies only to streamed shows whose stream is inactive and marked as aborted,
        // and it needs a live connection to see OBS's real state.
        if (laufend != null && !laufend.NurAufnahme && !_streamAktiv && _streamAbgebrochen)
        {
            if (_obs?.Verbunden != true)
            {
                Melden("Erst wieder mit OBS verbinden — dann zeigt sich, ob der Stream noch läuft.");
                return;
            }
            await StreamWiederAufnehmenAsync(laufend);
            return;
        }
        if (!LizenzErlaubt("Auf Sendung gehen", false))
            return;
        // The termin selected in the Regie view wins; otherwise the next one in the schedule is
        // used.
        var termin = RegieGewaehlterTermin ?? Sendeplan.Naechster(_datenbank.Streams(), DateTime.Now);
        if (termin == null)
        {
            Melden("Kein Termin — in Schritt «02 Plan» einen anlegen.");
            return;
        }
        await SendungAblaufAsync(termin, false, null);
    }

    /// <summary>Bricht den laufenden Aufbau ab — außer der Druck kam gleich nach dem Beginn (Doppelklick).</summary>
    private bool StartAbbrechen()
    {
        // A press too soon after _ablaufBeginn, as judged by Sendeablaufregeln.Doppeldruck, is
        // ignored and returns false.
        if (Sendeablaufregeln.Doppeldruck(_ablaufBeginn, DateTime.Now))
        {
            RegieMelden(Sprache.T("START: zweiter Druck gleich nach dem Beginn — als Doppelklick übergangen."));
            return false;
        }
        // Before going on air this token aborts the start; after going on air it belongs to the
        // lead-in, so cancelling it skips to the live scene.
        _ablaufAbbruch?.Cancel();
        return true;
    }

    /// <summary>
    /// Der Start einer Sendung — START, der Automat und die Spontan-Knöpfe gehen hier hinein: OBS bereit
    /// machen, Profil, Overlay, Videoquellen und Startbild legen, Twitch und YouTube vorbereiten, dann den
    /// Stream (bei «Nur Aufnahme» die Aufnahme) anwerfen und Startbild → Startszene → Intro → Liveszene
    /// zeigen. Bis gesendet wird, bricht ein zweiter START alles ab; danach heisst er «JETZT LIVE» und
    /// springt gleich in die Liveszene. <paramref name="automatisch"/>: vom Automaten — kein Dialog, und
    /// ein gescheiterter Termin wird nicht noch einmal versucht. <paramref name="zaehler"/>: so lange wird
    /// vor dem Start heruntergezählt.
    /// </summary>
    private async Task SendungAblaufAsync(Streamtermin t, bool automatisch, TimeSpan? zaehler)
    {
        if (_ablaufLaeuft || _endeLaeuft)
        {
            Melden("Gerade läuft schon ein Start oder das Ende.");
            return;
        }
        if (_sendung != null)
        {
            Melden(Sprache.T("Es läuft schon eine Sendung («{0}») — erst ENDE.", _sendung.Titel));
            return;
        }
        // Der Automat kommt ohne eigene Prüfung hierher: ohne Lizenz geht keine Sendung hinaus.
        if (!LizenzErlaubt("Auf Sendung gehen", automatisch))
        {
            // Marking the termin as failed stops every later tick from retrying it.
            if (automatisch)
                _automatikGescheitert = t.Kennung;
            return;
        }
        // All start state is set before the first await, so a tick or click arriving during the
        // sequence already sees a running start.
        _ablaufLaeuft = true;
        _ablaufTermin = t;
        _sendungGestartet = false;
        _ausgangImAblauf = false;
        _ablaufBeginn = DateTime.Now;
        _ablaufAbbruch = new CancellationTokenSource();
        var ct = _ablaufAbbruch.Token;
        RegieKnoepfeZeigen();
        RegieMelden(Sprache.T("=== START «{0}» ===", t.Titel));
        var stil = StilFuer(t);
        // mitBild comes from starting the output and decides whether the start-image countdown
        // runs. angeworfen marks the point after which the output may already be live.
        var mitBild = false;
        var angeworfen = false;
        try
        {
            try
            {
                if (zaehler is { } frist && frist > TimeSpan.Zero)
                    await CountdownAsync("Start in", frist, ct);
                Schritt("OBS wird bereit gemacht …");
                // Passes the design's trimmed collection name, or null when the termin has no
                // design.
                await ObsSicherstellenAsync(ct, DesignFuer(t)?.Szenensammlung.Trim());
                await BrowserkomponentePruefenAsync(t, automatisch, ct);
                await ObsProfilFuerTerminAsync(t, ct);
                await MehrspielVorbereitenAsync(t, ct);
                // The style returned by StilAnObsAsync replaces the locally derived one and is
                // used for every later step.
                stil = await StilAnObsAsync(StilFuer(t), ct);
                // In der gemeinsamen Sammlung mehrerer Spiele liegen die Overlays schon in ihren Szenen.
                if (_mehrspielKopien is null)
                    await OverlayFuerSendungAsync(t, stil, ct);
                await VideoquellenSchaltenAsync(stil, ct);
                await ThumbnailFuerSendungAsync(t, stil, ct);
                // Platform preparation runs only for streams; each returned line is reported.
                if (!t.NurAufnahme)
                    foreach (var zeile in await SendungVorbereitenAsync(t))
                        RegieMelden(zeile);
                // Last check before the output starts, so a cancel here still counts as "nothing
                // sent".
                ct.ThrowIfCancellationRequested();
                await EinzaehlerAsync(ct);
                Schritt(t.NurAufnahme ? "Die Aufnahme startet …" : "Der Stream startet …");
                // Set before the call, so an exception from inside the call reaches the filtered
                // catch below.
                angeworfen = true;
                mitBild = t.NurAufnahme
                    ? await AufnahmeAnwerfenAsync(t, stil, ct)
                    : await StreamAnwerfenAsync(t, stil, ct);
            }
            catch (Exception ex) when (angeworfen)
            {
                // Läuft der Ausgang schon, hält ein Fehler danach — oder ein zweiter START — die Sendung
                // nicht mehr auf; sonst gilt der Start als abgebrochen oder gescheitert.
                bool laeuft;
                // Checks whether the output really runs: for recording-only shows OBS is asked for
                // its recording state, otherwise the _streamAktiv flag is used. Any error during
                // the check counts as not running.
                try
                {
                    laeuft = t.NurAufnahme
                        ? _obs is { Verbunden: true } obs && (await obs.AufnahmeStandAsync()).Aktiv
                        : _streamAktiv;
                }
                catch (Exception)
                {
                    laeuft = false;
                }
                // Not running: the error goes on to the outer handlers as an abort or failure.
                // Running: the error is swallowed and the show continues, silently when it was a
                // cancellation.
                if (!laeuft)
                {
                    _aufnahmeSendung = false;
                    throw;
                }
                if (ex is not OperationCanceledException)
                    RegieMelden(Sprache.T("Start: {0} — die Sendung läuft trotzdem.", ex.Message));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation through this start's own token counts as a user abort; other
            // cancellation exceptions fall through to the failure branch.
            EinzaehlerSchliessen();
            MehrspielZuruecksetzen();
            RegieMelden(Sprache.T("Start abgebrochen — es wurde nichts gesendet."));
            Schritt("Start abgebrochen.");
            Melden("Start abgebrochen.");
            await AblaufBeendenAsync();
            return;
        }
        catch (Exception ex)
        {
            EinzaehlerSchliessen();
            MehrspielZuruecksetzen();
            var meldung = Sprache.T("Start «{0}» gescheitert: {1}", t.Titel, ex.Message);
            RegieMelden(meldung);
            Schritt(meldung);
            // Automatic starts get a notice and are not retried. Manual starts get the error
            // dialog from Fehler.
            if (automatisch)
            {
                // Ein gescheiterter Automatikstart wird nicht bei jedem Takt wiederholt — «Neu ansetzen …» holt ihn zurück.
                _automatikGescheitert = t.Kennung;
                Melden(meldung);
                Hinweisen(meldung, true);
            }
            else
            {
                Fehler("Start", ex);
            }
            await AblaufBeendenAsync();
            return;
        }

        // Ab hier wird gesendet.
        _sendungGestartet = true;
        // Once _sendung is set, ticks and START treat the show as on air. _letzteSendung feeds
        // Sendeplan.Anschluss, and GestartetAm is stored in the database.
        _sendung = t;
        _sendungStil = stil;
        _letzteSendung = t;
        t.GestartetAm = DateTime.Now;
        _datenbank.StreamSpeichern(t);
        EinzaehlerAufSendung();
        // Ein neuer Abbruch für den Vorlauf: ein zweiter START heisst jetzt «JETZT LIVE».
        _ablaufAbbruch = new CancellationTokenSource();
        var weiter = _ablaufAbbruch.Token;
        RegieKnoepfeZeigen();
        try
        {
            // The start image stays for BildSekunden, clamped to 1..60, e.g. 0 gives 1 s and 90
            // gives 60 s.
            if (mitBild)
            {
                await CountdownAsync("Startbild — dann die Startszene in",
                    TimeSpan.FromSeconds(Math.Clamp(stil.BildSekunden, 1, 60)), weiter);
                await AblaufSzeneAsync(t, stil.Startszene, weiter);
            }
            // Die Startszene steht bis zum Beginn des Termins, höchstens so lange wie der Vorlauf.
            var bisLive = t.Beginn - DateTime.Now;
            // Example: a termin beginning in 4 minutes with a 2-minute Vorlauf counts down 2
            // minutes; if the beginning has already passed, there is no countdown.
            if (stil.Startszene.Trim().Length > 0 && bisLive > TimeSpan.Zero)
                await CountdownAsync("Startszene — live in", bisLive < Vorlauf ? bisLive : Vorlauf, weiter);
            await MusikAusblendenAsync(stil, "start", 3, weiter);
            // The intro countdown runs only when the intro scene exists in OBS, and lasts
            // IntroSekunden clamped to 1..120.
            if (await AblaufSzeneAsync(t, stil.Introszene, weiter))
                await CountdownAsync("Intro — live in", TimeSpan.FromSeconds(Math.Clamp(stil.IntroSekunden, 1, 120)), weiter);
        }
        catch (OperationCanceledException) when (weiter.IsCancellationRequested)
        {
            // A START during the lead-in cancels the lead-in token; like any other lead-in error,
            // it goes straight to the live scene.
            RegieMelden(Sprache.T("JETZT LIVE — der Vorlauf ist übersprungen."));
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Vorlauf: {0} — es geht gleich live.", ex.Message));
        }

        try
        {
            // The live scene is set with no token, so it cannot be skipped or cancelled; a missing
            // scene only triggers a warning.
            if (!await AblaufSzeneAsync(t, stil.Liveszene, CancellationToken.None))
                RegieMelden(Sprache.T("⚠ Die Live-Szene des Stils «{0}» gibt es in OBS nicht — Schritt «01 Design» → 4 Stile prüfen.", stil.Name));
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Szene: {0}", ex.Message));
        }
        // The music level is restored after the start phase, even when the lead-in was skipped or
        // failed.
        await MusikPegelZurueckAsync(stil, "start");
        var fertig = t.NurAufnahme
            ? Sprache.T("«{0}» läuft — nur Aufnahme.", t.Titel)
            : Sprache.T("«{0}» ist auf Sendung.", t.Titel);
        RegieMelden(fertig);
        Schritt(t.NurAufnahme ? "Aufnahme läuft." : "Auf Sendung.");
        Melden(fertig);
        StreamsLaden();
        RegieTermineLaden();
        // The successful path ends through the same exit as the abort and failure paths.
        await AblaufBeendenAsync();
    }

    /// <summary>Schaltet im Start auf eine Szene, wenn es sie in OBS gibt; <c>false</c> ohne Szene.</summary>
    private async Task<bool> AblaufSzeneAsync(Streamtermin t, string szene, CancellationToken ct)
    {
        // A blank scene name returns false without contacting OBS.
        szene = szene.Trim();
        if (szene.Length == 0)
            return false;
        var obs = await ObsImAblaufAsync(ct, t);
        if (!await obs.SzeneExistiertAsync(szene, ct))
            return false;
        await obs.SzeneSetzenAsync(szene, ct);
        // Records the scene that was switched to in _aktiveSzene.
        _aktiveSzene = szene;
        RegieMelden(Sprache.T("Szene: {0}", szene));
        return true;
    }

    /// <summary>Der Start ist vorbei — ob gesendet, abgebrochen oder gescheitert: die Knöpfe gelten wieder.</summary>
    private async Task AblaufBeendenAsync()
    {
        // Clears the start flags and drops the token source, so START no longer treats a finished
        // start as cancellable; then buttons, the next-show text and the Regie status are
        // refreshed.
        _ablaufLaeuft = false;
        _ausgangImAblauf = false;
        _ablaufAbbruch = null;
        RegieKnoepfeZeigen();
        RegieNaechsterZeigen();
        await RegieStandAsync();
    }
}
