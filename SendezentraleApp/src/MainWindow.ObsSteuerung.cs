using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Fährt OBS nach dem Ende-Knopf herunter (nachdem die Aufnahme
    /// vollständig ist — sonst riskiert man, die MKV zu beschädigen).</summary>
    private async Task ObsBeendenAsync()
    {
        // Einmal pro Aufnahme; nur wenn es für diese Aufnahme verlangt ist.
        if (!_obsBeendenNachAufnahme) return;
        // The flag is cleared before the first await, so a second call during the shutdown returns
        // at once and the shutdown runs only once per recording.
        _obsBeendenNachAufnahme = false;
        // Stays true for the whole shutdown; the finally block resets it even when an exception is
        // thrown.
        _obsWirdBeendet = true;
        try
        {
            // Waiting three seconds first gives the end of the recording time to settle before the
            // outputs are touched.
            await Task.Delay(3000);
            // Erst Wiederholungspuffer und virtuelle Kamera in OBS stoppen.
            bool? ausgaengeAktiv = null;
            if (_obs is not null)
            {
                // A failure to stop the replay buffer or virtual camera is only reported; the loop
                // below still decides whether outputs are running.
                try
                {
                    await _obs.WiederholungspufferStoppenAsync();
                    await _obs.VirtuelleKameraStoppenAsync();
                }
                catch (Exception ex)
                {
                    RegieMelden(Sprache.T("Ausgänge stoppen: {0}", ex.Message));
                }

                // Bis zu 45 Sekunden warten, bis Stream, Aufnahme und
                // Wiederholungspuffer wirklich beendet sind, bevor OBS fällt.
                var bis = DateTime.Now.AddSeconds(45);
                while (DateTime.Now < bis)
                {
                    bool aktiv;
                    try
                    {
                        // The checks short-circuit: the next output is only queried while the
                        // previous one reports idle, so at most three queries run per second.
                        aktiv = (await _obs.StreamStandAsync()).Aktiv;
                        if (!aktiv) aktiv = (await _obs.AufnahmeStandAsync()).Aktiv;
                        if (!aktiv) aktiv = await _obs.WiederholungspufferAktivAsync();
                    }
                    catch (Exception) { break; }          // OBS antwortet nicht mehr
                    ausgaengeAktiv = aktiv;
                    if (!aktiv) break;
                    // The seconds shown count down from about 45; the cast truncates, so 44.7 s
                    // shows as 44.
                    Schritt(Sprache.T(
                        "Warte, bis OBS alle Ausgänge beendet hat … {0:00} s",
                        (int)(bis - DateTime.Now).TotalSeconds));
                    await Task.Delay(1000);
                }
                // The remote connection is closed before the process is ended, whether or not the
                // outputs have stopped.
                await RegieTrennenAsync(Sprache.T("Getrennt — OBS wird beendet."));
            }
            else ausgaengeAktiv = await ObsAusgaengeAktivAsync();

            // Only a confirmed false means every output has stopped; true (still running) and null
            // (no answer, loop timed out, or OBS broke off) both leave the OBS dialogs for the
            // operator.
            if (ausgaengeAktiv != false)
                RegieMelden(ausgaengeAktiv == true
                    ? Sprache.T("OBS beenden: es läuft noch ein Ausgang — Nachfragen von OBS bleiben für dich stehen.")
                    : Sprache.T("OBS beenden: keine Auskunft über die Ausgänge — Nachfragen von OBS bleiben für dich stehen."));

            // Nachfragen von OBS werden nur beantwortet, wenn sicher kein Ausgang mehr läuft.
            var nachfrage = ausgaengeAktiv == false
                ? ObsDialog.BestaetigenAsync(TimeSpan.FromSeconds(60))
                : Task.FromResult(0);
            // Closing and answering the dialogs run side by side: the confirmation task is started
            // before the wait for the close, so a dialog that blocks the close can be answered
            // while the close is pending. When nothing may be confirmed, the task yields 0 at
            // once.
            var weg = await ObsProgramm.BeendenAsync(TimeSpan.FromSeconds(60));
            var bestaetigt = await nachfrage;
            RegieMelden(weg
                ? bestaetigt > 0
                    ? Sprache.T("OBS beendet. ({0} Nachfrage(n) mit OK/Ja beantwortet — abschaltbar in OBS → Einstellungen → Allgemein → «Bestätigungsdialog beim Beenden anzeigen».)", bestaetigt)
                    : Sprache.T("OBS beendet.")
                : Sprache.T("OBS lässt sich nicht schliessen (Nachfrage offen?) — bleibt stehen. OBS → Einstellungen → Allgemein → «Bestätigungsdialog beim Beenden anzeigen» ausschalten."));
            Schritt(weg ? "Bereit." : "OBS läuft noch — bitte von Hand schliessen.");
        }
        catch (Exception ex) { RegieMelden(Sprache.T("OBS beenden: {0}", ex.Message)); }
        finally { _obsWirdBeendet = false; }
    }

    /// <summary>Läuft in OBS noch Stream, Aufnahme oder Wiederholungspuffer? Ohne eigene Verbindung
    /// wird kurz eine aufgemacht; null, wenn OBS keine Auskunft gibt.</summary>
    private async Task<bool?> ObsAusgaengeAktivAsync()
    {
        try
        {
            using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            if (_obs is { Verbunden: true } verbunden)
                return await AktivAsync(verbunden, abbruch.Token);
            var befund = Sendezentrale.Einrichtung.Obserkennung.Erkennen(null);
            if (!befund.Bereit || !Sendezentrale.Einrichtung.Obserkennung.Laeuft())
                return null;
            await using var obs = new ObsVerbindung(befund.Adresse, befund.KennwortNoetig ? befund.Kennwort : string.Empty);
            await obs.VerbindenAsync(abbruch.Token);
            return await AktivAsync(obs, abbruch.Token);
        }
        catch (Exception) { return null; }   // OBS antwortet nicht

        static async Task<bool> AktivAsync(ObsVerbindung obs, CancellationToken abbruch) =>
            (await obs.StreamStandAsync(abbruch)).Aktiv
            || (await obs.AufnahmeStandAsync(abbruch)).Aktiv
            || await obs.WiederholungspufferAktivAsync(abbruch);
    }

    /// <summary>Befehle von aussen. Das Stream Deck (oder ein Makro) ruft
    /// start, pause, clip, twitchclip, marker, werbung-verschieben, ende,
    /// stand.json usw. auf.</summary>
    private Task<string> FernbefehlAsync(string befehl)
        => Dispatcher.InvokeAsync(async () =>
        {
            // Spontansendung auflegen:
            //   /spontan/1
            //   /spontan/Stammtisch
            if (befehl.Equals("spontan", StringComparison.OrdinalIgnoreCase) ||
                befehl.StartsWith("spontan/", StringComparison.OrdinalIgnoreCase))
            {
                // Both "spontan" and "spontan/" give an empty number; everything after the slash
                // is passed on unchanged, not trimmed or unescaped.
                var nummer = befehl.Length > "spontan/".Length ? befehl[("spontan/".Length)..] : string.Empty;
                return SpontanFernbefehl(nummer);
            }

            // /szene/<name> — schaltet die Szene in OBS.
            if (befehl.StartsWith("szene/", StringComparison.OrdinalIgnoreCase))
            {
                // A name made only of spaces trims to empty and is rejected before OBS is asked.
                var szene = befehl["szene/".Length..].Trim();
                if (szene.Length == 0)
                    return "Kein Szenenname angegeben";
                if (_obs?.Verbunden != true)
                    return "OBS nicht verbunden";
                try
                {
                    await _obs.SzeneSetzenAsync(szene);
                    RegieMelden(Sprache.T("Fernbedienung: Szene «{0}» geschaltet.", szene));
                    return szene;
                }
                catch (Exception ex)
                {
                    return "Szene «" + szene + "»: " + ex.Message;
                }
            }

            // /live/weiter        — im Mehrspiel-Termin zum nächsten Spiel
            // /live/<nummer>
            if (befehl.StartsWith("live/", StringComparison.OrdinalIgnoreCase) ||
                befehl.Equals("live", StringComparison.OrdinalIgnoreCase))
            {
                string wort;
                // Five is the length of "live/", so "live" and "live/" both mean "weiter".
                // Otherwise the rest is URL-decoded, so "live/2" gives "2" and "live/%20" falls
                // back to "weiter".
                if (befehl.Length <= 5)
                    wort = "weiter";
                else
                {
                    var roh = Uri.UnescapeDataString(befehl[5..]).Trim().ToLowerInvariant();
                    wort = roh.Length > 0 ? roh : "weiter";
                }
                return await LiveBefehlAsync(wort);
            }
            // Die Mikrobefehle (mikro, mikro/aus, mikro/an).
            if (Mikrostand.Befehl(befehl) is { } mikrobefehl)
                return await MikroBefehlAsync(mikrobefehl);

            // Commands that carry a parameter are handled above; from here on only exact names
            // count, in any case.
            switch (befehl.ToLowerInvariant())
            {
                case "weiter":
                case "naechstes":
                    if (_sendung is not { } laufend || !Mehrspiel.Ist(laufend))
                        return "Nur bei einem Termin mit mehreren Spielen";
                    // Not awaited; the reply comes from the waiting flag as it stands when the
                    // call first yields.
                    MehrspielKnopfAsync();
                    return _mehrspielWartet ? "Weiter" : "Wechsel läuft";

                case "start":
                    if (_ablaufLaeuft) return StartAbbrechen() ? "Start abgebrochen" : "Start läuft";
                    // The start runs even without a valid licence; only the reply text differs.
                    if (!_lizenz.Gueltig)
                    {
                        StartBefehlAsync();
                        return "Keine Lizenz — siehe Einstellungen";
                    }
                    StartBefehlAsync();
                    return "Start läuft";

                case "pause":
                    if (_obs is null)
                        return "OBS nicht verbunden";
                    return Nebenher("pause", PauseUmschaltenAsync);

                case "likeabo":
                    LikeAboJetzt();
                    return "Like & Abo";

                case "clip":
                    // Von OBS, nicht von Twitch.
                    if (_obs is null)
                        return "OBS nicht verbunden";
                    return Nebenher("clip", ClipSichernAsync);

                case "marker":
                    return Nebenher("marker", MarkerSetzenAsync);

                case "twitchclip":
                    return Nebenher("twitchclip", TwitchClipAsync);

                case "werbung-verschieben":
                    return Nebenher("werbung-verschieben", WerbungVerschiebenAsync);

                case "ende":
                    {
                        // Läuft das Ende schon, bricht ein zweiter Druck es ab —
                        // ausser es ist nur ein Doppeldruck.
                        var erneut = _endeLaeuft && !Sendeablaufregeln.Doppeldruck(_ablaufBeginn, DateTime.Now);
                        SendungBeendenAsync();
                        return erneut ? "Ende abgebrochen" : "Ende läuft";
                    }

                case "stand":
                    return RegieGrossStand.Text + " · " + RegieAblauf.Text;

                case "stand.json":
                    return StandAlsJson();

                case "szenen.json":
                    if (_obs?.Verbunden != true) return "[]";
                    try
                    {
                        var (_, sz) = await _obs.SzenenAsync();
                        // Only the scene names go out, as a JSON array of strings. On any failure
                        // the answer is still valid JSON.
                        return JsonSerializer.Serialize(sz.Select(s => s.Name));
                    }
                    catch (Exception) { return "[]"; }

                case "partnerbild":
                    return PartnerbildUmschalten();

                case "raid":
                    return await RaidBefehlAsync();

                default:
                    return "Unbekannter Befehl: " + befehl
                        + " (start, pause, clip, twitchclip, marker, werbung-verschieben, ende, mikro, mikro/aus, mikro/an, stand, stand.json, szene/<name>, spontan/<nummer>, partnerbild, raid, live/weiter, live/<nummer>)";
            }
        }).Task.Unwrap();

    /// <summary>Ein Fernbefehl, der auf OBS warten muss: er läuft nebenher, die
    /// Antwort kommt sofort — ein zweiter Druck, während er noch läuft, wird
    /// übergangen („läuft noch").</summary>
    private string Nebenher(string befehl, Func<Task> ausfuehren)
    {
        var jetzt = DateTime.Now;
        // The running check comes before the double-press check, so a still-running command always
        // answers "läuft noch" and writes a message.
        if (_fernbefehleLaufen.ContainsKey(befehl))
        {
            RegieMelden(Sprache.T("Fernbedienung: «{0}» läuft noch — der zweite Druck wird übergangen.", befehl));
            return "läuft noch";
        }
        // Doppeldruck: ein zweiter Klick kurz danach zählt nicht.
        if (_fernbefehlZuletzt.TryGetValue(befehl, out var zuletzt) && Sendeablaufregeln.Doppeldruck(zuletzt, jetzt))
            return "läuft";
        // Both the start time and the last-press time are set before the work is queued; removing
        // the entry in finally allows the next press only once the work has ended, even after an
        // error.
        _fernbefehleLaufen[befehl] = jetzt;
        _fernbefehlZuletzt[befehl] = jetzt;
        // Queued on the dispatcher and not awaited, so the remote caller gets its answer right
        // away.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try { await ausfuehren(); }
            catch (Exception ex) { RegieMelden(Sprache.T("Fernbedienung «{0}»: {1}", befehl, ex.Message)); }
            finally { _fernbefehleLaufen.Remove(befehl); }
        });
        return "läuft";
    }

    /// <summary>Der Stand als JSON für das Stream Deck (Modul Sendezentrale):
    /// Tasten- und Rahmenfarben kommen von hier, so muss im Stream Deck nichts
    /// je Termin eingestellt werden.</summary>
    private string StandAlsJson()
    {
        var t = RegieGewaehlterTermin;
        var live = _obs?.Verbunden ?? false;
        // Text values go through JsonText; booleans are written literally. "mikro" is null unless
        // OBS is connected and the mute state is known.
        return "{\"stand\":" + JsonText(RegieGrossStand.Text)
            + ",\"ablauf\":" + JsonText(RegieAblauf.Text)
            + ",\"szene\":" + JsonText(live ? _aktiveSzene : "")
            + ",\"termin\":" + JsonText(t?.Titel ?? "")
            + ",\"beginn\":" + JsonText(t is not null ? t.Beginn.ToString("HH:mm") : "")
            + ",\"pause\":" + JsonText(RegiePauseKnopf.Content?.ToString() ?? "")
            + ",\"obs\":" + (live ? "true" : "false")
            + ",\"sendung\":" + (_streamAktiv || _aufnahmeSendung ? "true" : "false")
            + ",\"mikro\":" + (live && MikroStumm is { } stumm
                ? $"{{\"quelle\":{JsonText(Mikroquelle)},\"stumm\":{(stumm ? "true" : "false")}}}"
                : "null")
            + "}";
    }

    /// <summary>Der Haken «Live auf Twitch + YouTube» folgt dem gewählten Termin.</summary>
    private void YouTubeHakenNachTermin(Streamtermin? t, bool aufSendung)
    {
        // The checkbox is locked during a broadcast and for recording-only appointments.
        SendungMitZweitausgang.IsEnabled = !aufSendung && t?.NurAufnahme != true;
        // The checkbox is only reset when the appointment changes. While on air, or when the same
        // appointment is chosen again, the operator's choice stands.
        if (aufSendung || t?.Kennung == _hakenTermin) return;   // nicht überschreiben
        _hakenTermin = t?.Kennung;
        SendungMitZweitausgang.IsChecked = t?.LiveAufYouTube ?? false;
    }

    /// <summary>Startet den zweiten OBS-Ausgang mit und kümmert sich um den
    /// YouTube-Livestream desselben Termins.</summary>
    private async Task YouTubeLiveStartenAsync(Streamtermin t)
    {
        // Every new start begins with a clean YouTube state, so flags from an earlier round cannot
        // mark this one as incomplete or live.
        _youtubeLiefMit = false;
        _youtubeUnvollstaendig = false;
        _youtubeWarAktiv = false;
        _youtubeWegSeit = null;
        _youtubeSendungLive = false;
        _youtubeVersuche = 0;
        // Gewollt, wenn der Haken steht und der Termin nicht nur aufnimmt.
        _youtubeGewollt = SendungMitZweitausgang.IsChecked == true && !t.NurAufnahme;
        if (!_youtubeGewollt) return;

        if (ZweitausgangName is null)
        {
            _youtubeGewollt = false;
            RegieMelden("YouTube: kein zweiter Ausgang (obs-multi-rtmp) — keine Live-Sendung; die Aufnahme wird danach hochgeladen.");
            return;
        }

        RegieMelden("YouTube: «Live auf Twitch + YouTube» — der YouTube-Ausgang startet mit.");
        await ZweitausgangNachStartAsync();
        // The first automatic restart of the second output is held off for 15 s after the start.
        _youtubeNaechsterVersuch = DateTime.Now.AddSeconds(15);
        YouTubeWacheStarten(t);
    }

    /// <summary>Die Umschalt-Schleife (bis zur Live-Sendung, danach der Chat) —
    /// abzubrechen beim Ende der Sendung und beim Start einer neuen Runde.</summary>
    private void YouTubeWacheStarten(Streamtermin t)
    {
        // Cancelling the previous token first ensures that only one watch loop runs at a time.
        _youtubeWache?.Cancel();
        _youtubeWache = new CancellationTokenSource();
        _ = YouTubeLiveSchaltenAsync(t, _youtubeWache.Token);
    }

    /// <summary>Wartet, bis die Sendung wirklich auf «live» steht (bzw. bis sie es
    /// schon war), schaltet sie andernfalls selbst um — und startet dann den Chat.</summary>
    private async Task YouTubeLiveSchaltenAsync(Streamtermin t, CancellationToken ct)
    {
        var yt = YouTubeFuerTermin(t);
        if (!yt.Angemeldet)
        {
            RegieMelden("⚠ YouTube: niemand angemeldet (⚙ Kanäle) — das Bild geht hinaus, die Sendung schaltet aber nicht.");
            return;
        }
        if (t.YouTubeKennung.Length == 0)
        {
            RegieMelden("⚠ YouTube: keine YouTube-Sendung zum Termin — «Sendung vorbereiten» lief nicht durch.");
            return;
        }
        var kennung = t.YouTubeKennung;

        // YouTube braucht einige Sekunden, bis es den eingehenden Stream als
        // aktiv meldet — erst das, dann ist das Bild zugeordnet.
        var bis = DateTime.Now.AddMinutes(2);
        DateTime? bildSeit = null;
        bool umgeschaltet = false;
        try
        {
            while (DateTime.Now < bis)
            {
                // The delay comes before the first query and ends the loop on cancellation; with a
                // 5 s step, two minutes give about 24 rounds.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                try
                {
                    var stand = await yt.SendungsstandAsync(kennung, ct);
                    // Breaking out here skips the switch; whether the broadcast is live is checked
                    // once more after the loop.
                    if (stand.Live) break;                          // ist schon live (kommt vor)
                    if (stand.Vorbei)
                    {
                        RegieMelden("⚠ YouTube: die Sendung ist schon abgeschlossen — für einen neuen Versuch «Neu ansetzen …».");
                        return;
                    }

                    // Kommt das Bild über einen anderen Stream an, die Sendung daran binden.
                    var kanaele = await yt.KanalstreamsAsync(ct);
                    var aktiv = kanaele.FirstOrDefault(s => s.Aktiv);
                    if (aktiv is null) continue;                    // das Bild kommt noch nicht an
                    // If the first active channel stream is not the one bound to the broadcast, it
                    // is rebound. The 10 s settling time then starts over from the rebind.
                    if (aktiv.Kennung != stand.StreamId)
                    {
                        await yt.StreamBindenAsync(kennung, aktiv.Kennung, ct);
                        RegieMelden(Sprache.T("YouTube: das Bild kommt über «{0}» an — die Sendung ist jetzt daran gebunden.",
                            aktiv.Name.Length > 0 ? aktiv.Name : aktiv.Kennung));
                        bildSeit = DateTime.Now;           // Wartezeit neu beginnen
                        continue;
                    }

                    // Dem Bild Zeit geben, sich zu setzen, dann auf «live».
                    bildSeit ??= DateTime.Now;
                    // The broadcast is switched to live only once, after the picture has arrived
                    // for at least 10 s, e.g. first seen at 0 s and switched in the round at 10–15
                    // s.
                    if (!umgeschaltet && (DateTime.Now - bildSeit.Value) >= TimeSpan.FromSeconds(10))
                    {
                        umgeschaltet = true;
                        await yt.UmschaltenAsync(kennung, "live", ct);
                        RegieMelden("YouTube: Bild steht — Sendung auf «live» geschaltet.");
                    }
                }
                catch (YouTubeFehler ex) { RegieMelden("YouTube: " + ex.Message); }
                catch (HttpRequestException ex) { RegieMelden("YouTube: " + ex.Message); }
            }

            // This check also runs after a break caused by an already-live stand, and once the two
            // minutes are up.
            var nachher = await yt.SendungsstandAsync(kennung, ct);
            if (!nachher.Live)
            {
                RegieMelden("⚠ YouTube: die Sendung ist nach 2 Minuten nicht live — kommt Bild an? (YouTube Studio → Livestream). «neu verbinden» versucht es noch einmal.");
                return;
            }
            _youtubeSendungLive = true;
            // The recording only counts as complete if the output did not drop for more than 30 s
            // in the meantime.
            _youtubeLiefMit = !_youtubeUnvollstaendig;
            RegieMelden("YouTube: Sendung ist live.");
            YouTubeChatStarten(t, yt);
        }
        catch (OperationCanceledException) { /* Sendungsende oder neue Runde */ }
        catch (Exception ex) { RegieMelden("YouTube: " + ex.Message); }
    }

    /// <summary>Startet den Abruf des YouTube-Chats der Sendung; jede Nachricht
    /// geht in die Regie-Meldungen.</summary>
    private void YouTubeChatStarten(Streamtermin t, YouTubedienst yt)
    {
        var design = DesignFuer(t);
        if (design is not null && !design.ChatYouTube) return;           // abgeschaltet
        // A chat that is already running for the same broadcast is kept, so a second start does
        // not poll twice.
        if (_youtubechat is not null && _youtubechat.Sendung == t.YouTubeKennung) return;
        _youtubechat?.Dispose();
        _youtubechat = new YouTubechat(yt, t.YouTubeKennung, nachricht =>
            _ = Dispatcher.InvokeAsync(() => RegieMelden(nachricht)));
        _youtubechat.Starten();
    }

    /// <summary>Die YouTube-Livesendung zuklappen und — wenn sie vollständig
    /// mitlief — in die Playlist legen.</summary>
    private void YouTubeLiveBeenden(Streamtermin? t)
    {
        _youtubeWache?.Cancel();
        _youtubeWache = null;
        // The wish is read before it is reset, because the closing step below depends on it.
        var gewollt = _youtubeGewollt;
        _youtubeGewollt = false;
        _youtubeSendungLive = false;
        if (_youtubechat is { } chat)
        {
            RegieMelden(Sprache.T("YouTube-Chat: beendet ({0} Abrufe bei der YouTube-API).", chat.Abrufe));
            chat.Dispose();
            _youtubechat = null;
        }
        if (!gewollt || t == null || t.YouTubeKennung.Length == 0) return;
        var yt = YouTubeFuerTermin(t);
        var kennung = t.YouTubeKennung;
        // Nur eine vollständig mitgelaufene Sendung kommt in die Playlist.
        var offen = _youtubeLiefMit;
        _ = Task.Run(async () =>
        {
            try
            {
                // ein bisschen durchlaufen lassen, bevor die Sendung geschlossen wird
                await Task.Delay(TimeSpan.FromSeconds(20));
                var stand = await yt.SendungsstandAsync(kennung);
                // Only a broadcast that is still live is set to complete; an ended one is just
                // reported.
                if (stand.Live) await yt.UmschaltenAsync(kennung, "complete");
                await Dispatcher.InvokeAsync(() => RegieMelden(stand.Live ? "YouTube: Sendung abgeschlossen." : "YouTube: Sendung ist beendet."));
                if (offen && t.HatPlaylist)
                {
                    var (name, neu) = await yt.InPlaylistAsync(kennung, t.Playlist);
                    await Dispatcher.InvokeAsync(() => RegieMelden(neu
                        ? Sprache.T("YouTube: Live-Aufzeichnung in die Playlist «{0}» (neu angelegt).", name)
                        : Sprache.T("YouTube: Live-Aufzeichnung in die Playlist «{0}».", name)));
                }
            }
            catch (Exception ex)
            {
                // Copied into a local variable for the dispatcher lambda.
                var meldung = ex;
                await Dispatcher.InvokeAsync(() => RegieMelden(Sprache.T("YouTube abschliessen: {0}", meldung.Message)));
            }
        });
    }

    /// <summary>Knopf «neu verbinden»: startet den zweiten OBS-Ausgang von Hand
    /// neu, wenn OBS ihn nicht selbst wieder aufnimmt.</summary>
    private async void ZielYouTubeNeu_Click(object sender, RoutedEventArgs e)
    {
        if (_obs is null || _sendung is not { } t) return;
        var name = ZweitausgangName;
        if (name is null)
        {
            Melden("OBS meldet keinen zweiten Ausgang — obs-multi-rtmp einrichten (Technik anzeigen).");
            return;
        }
        _youtubeGewollt = true;
        // A manual reconnect resets the attempt counter, so automatic restarts are allowed again.
        _youtubeVersuche = 0;
        ZielYouTubeNeu.Visibility = Visibility.Collapsed;
        try
        {
            // The output is only started when OBS does not report it as running already.
            if (!await _obs.AusgangAktivAsync(name)) await _obs.AusgangStartenAsync(name);
            RegieMelden(Sprache.T("YouTube: Ausgang «{0}» neu gestartet (von Hand).", name));
            _youtubeNaechsterVersuch = DateTime.Now.AddSeconds(15);
            if (!_youtubeSendungLive)
            {
                // Noch nicht live: die Wache erneut starten.
                YouTubeWacheStarten(t);
            }
        }
        catch (Exception ex) { RegieMelden(Sprache.T("YouTube neu verbinden: {0}", ex.Message)); }
        await RegieStandAsync();
    }

    /// <summary>
    /// Refreshes the destination display. Bitrates come from the byte difference since the last
    /// measurement; a missing second output counts as 0 bytes.
    /// </summary>
    private async Task ZieleZeigenAsync(Ausgangsstand stream, string? zweitName)
    {
        var jetzt = DateTime.Now;
        // Der zweite Ausgang: die Bytes reisen für die Rate mit, mehr wird dort
        // nicht gebraucht; ohne zweiten Ausgang 0.
        Ausgangsstand zweit;
        if (zweitName is not null && _obs is not null)
            zweit = await _obs.AusgangStandAsync(zweitName);
        else
            zweit = new Ausgangsstand(false, string.Empty, 0L, 0, 0, 0);
        var (verstrichen, voriger, vorigerZweit) = _zielMessung;
        double sek = (jetzt - verstrichen).TotalSeconds;
        var bitrate = BitrateText(stream.Bytes, voriger, sek);
        var bitrateZweit = BitrateText(zweit.Bytes, vorigerZweit, sek);
        // The current state is stored as the baseline for the next measurement.
        _zielMessung = (jetzt, stream.Bytes, zweit.Bytes);

        // Counts as on air only outside the start, end and wrap-up phases; a stopped stream is
        // shown as cut off only then.
        var sendung = _sendung is { NurAufnahme: false } && !_ablaufLaeuft && !_endeLaeuft && !_abschlussLaeuft;
        // Punkt UND Text: grün heisst live, gelb verbindet neu, rot ist
        // abgebrochen, grau ist aus.
        Punkt(ZielTwitchPunkt, stream.Aktiv ? _streamVerbindetNeu ? "WarnBrush" : "OkBrush" : sendung ? "AlertBrush" : null);
        ZielTwitchText.Text = stream.Aktiv
            ? (_streamVerbindetNeu ? Sprache.T("⚠ verbindet neu · ") : "live · ") + stream.Zeit + bitrate
                + (stream.VerloreneBilder > 0 ? Sprache.T(" · ⚠ {0} Bilder verloren", stream.VerloreneBilder) : "")
            : _aufnahmeSendung ? "nur Aufnahme"
            : sendung ? "⚠ Stream abgebrochen"
            : "aus";

        // YouTube: nur sichtbar, wenn gewollt oder der Haken steht.
        var youtube = _youtubeGewollt || SendungMitZweitausgang.IsChecked == true;
        ZielYouTube.Visibility = youtube ? Visibility.Visible : Visibility.Collapsed;
        if (!youtube) return;
        if (zweit.Aktiv)
        {
            // Der Ausgang läuft: Versuche und Ausfallzeit zurücksetzen.
            _youtubeVersuche = 0;
            _youtubeWegSeit = null;
            if (_youtubeSendungLive) _youtubeWarAktiv = true;
            // Bild geht raus — wenn YouTube die Sendung schon gemeldet hat.
            var sendungLive = _youtubeSendungLive && !_youtubeUnvollstaendig;
            Punkt(ZielYouTubePunkt, sendungLive ? "OkBrush" : "WarnBrush");
            ZielYouTubeText.Text = (
                _youtubeSendungLive
                    ? _youtubeUnvollstaendig ? Sprache.T("live · Aufzeichnung unvollständig") : "live"
                    : Sprache.T("Bild geht raus · Sendung wartet")
            ) + " · " + zweit.Zeit + bitrateZweit;
            ZielYouTubeNeu.Visibility = Visibility.Collapsed;
            return;
        }

        // Kein Grund, den Ausgang zurückzuholen: nicht gewollt, Stream aus,
        // Ende läuft oder kein zweiter Ausgang.
        if (!_youtubeGewollt || !stream.Aktiv || _endeLaeuft || _abschlussLaeuft || zweitName is null)
        {
            _youtubeWegSeit = null;
            Punkt(ZielYouTubePunkt, null);
            ZielYouTubeText.Text = zweitName is null ? "kein zweiter Ausgang in OBS" : "startet mit dem Stream";
            ZielYouTubeNeu.Visibility = Visibility.Collapsed;
            return;
        }

        // Weg, obwohl es sein sollte: erst warten, dann von sich aus wieder verbinden.
        _youtubeWegSeit ??= jetzt;
        // The recording is only marked incomplete if the output had already been active while
        // live, and only once: after more than 30 s without output.
        if (_youtubeWarAktiv && !_youtubeUnvollstaendig && jetzt - _youtubeWegSeit.Value > TimeSpan.FromSeconds(30))
        {
            _youtubeUnvollstaendig = true;
            _youtubeLiefMit = false;
            RegieMelden("⚠ YouTube: der Ausgang ist seit über 30 s weg — die YouTube-Aufzeichnung ist unvollständig; die Aufnahme wird nach ENDE trotzdem hochgeladen.");
        }
        if (_youtubeVersuche < 3)
        {
            Punkt(ZielYouTubePunkt, "WarnBrush");
            if (jetzt >= _youtubeNaechsterVersuch && zweitName is not null && _obs is not null)
            {
                _youtubeVersuche++;
                // After the first try (15 s after the start), further tries follow every 10 s, at
                // most three in all, e.g. at 15, 25 and 35 s.
                _youtubeNaechsterVersuch = jetzt.AddSeconds(10);
                try
                {
                    await _obs.AusgangStartenAsync(zweitName);
                    RegieMelden(Sprache.T("YouTube: Ausgang «{0}» war weg — neu gestartet ({1}/{2}).", zweitName, _youtubeVersuche, 3));
                }
                catch (Exception ex) { RegieMelden(Sprache.T("YouTube: Neustart {0}/{1} — {2}", _youtubeVersuche, 3, ex.Message)); }
            }
            // Shows "1/3" even before the first attempt.
            ZielYouTubeText.Text = Sprache.T("Verbindung weg · Versuch {0}/{1} …", Math.Max(1, _youtubeVersuche), 3);
            ZielYouTubeNeu.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Nach drei Versuchen bleibt nur der Knopf «neu verbinden».
            Punkt(ZielYouTubePunkt, "AlertBrush");
            ZielYouTubeText.Text = "weg — OBS nimmt den Ausgang nicht wieder an";
            ZielYouTubeNeu.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Setzt die Farbe eines Zielpunkts: «OkBrush» ist der Live-Pinsel,
    /// ohne Pinsel oder passende Ressource wird er grau.</summary>
    private void Punkt(System.Windows.Shapes.Ellipse punkt, string? pinsel)
        => punkt.Fill = pinsel == "OkBrush"
            ? LaeuftPinsel
            : (pinsel is not null ? TryFindResource(pinsel) as System.Windows.Media.Brush : null)
                ?? (System.Windows.Media.Brush)FindResource("MutedBrush");
}
