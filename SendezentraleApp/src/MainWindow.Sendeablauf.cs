using System.Windows;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;


namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Legt die Sammlung eines Designs in OBS ein, bevor sein Overlay hingestellt wird.
    /// Steht da ein leerer Name, bleibt die Sammlung, wie sie ist. Gewechselt wird nur,
    /// wenn der Sammlungsplan es erlaubt; sonst sagt die Regie, warum nicht.
    /// </summary>
    private async Task SammlungFuerDesignAsync(Overlaydesign design, CancellationToken ct)
    {
        if (_obs == null) return;

        string sammlung = design.Szenensammlung.Trim();
        // A name that is empty after trimming leaves the current collection untouched.
        if (sammlung.Length == 0) return;

        try
        {
            var (aktiv, vorhanden) = await _obs.SzenensammlungenAsync(ct);
            var zeit = await _obs.StreamStandAsync(ct);
            // The recording is only asked about when the stream is not active.
            bool streamtlaueft = zeit.Aktiv || (await _obs.AufnahmeStandAsync(ct)).Aktiv;
            var auftrag = Sammlungsplan.Auftrag(design.Szenensammlung, aktiv, vorhanden, streamtlaueft);

            if (auftrag.Schritt == Sammlungsschritt.Wechseln)
            {
                RegieMelden(Sprache.T("Szenensammlung: wechsle zu «{0}».", auftrag.Sammlung));
                await _obs.SammlungWechselnAsync(auftrag.Sammlung, ct);

                // If OBS does not respond within 20 s after the switch, this is reported. The run
                // continues anyway.
                if (!await _obs.BereitAsync(TimeSpan.FromSeconds(20), ct))
                {
                    RegieMelden(Sprache.T("⚠ OBS nimmt nach dem Wechsel zu «{0}» seit 20 s keine Befehle an — es hängt. OBS schliessen und neu starten.",
                        auftrag.Sammlung));
                }

                // There is a short pause after a switch before the overlay is set up in the new
                // collection.
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                return;
            }

            if (auftrag.Schritt == Sammlungsschritt.Anlegen)
                RegieMelden(Sprache.T("Szenensammlung «{0}» gibt es in OBS nicht — es bleibt bei «{1}». Anlegen lässt sie sich in «01 Design».",
                    auftrag.Sammlung, aktiv));
            else if (auftrag.Schritt == Sammlungsschritt.Gesperrt)
                RegieMelden(auftrag.Grund);
        }
        catch (Exception ex)
        {
            // A failed check is only reported. The overlay is set up afterwards anyway.
            RegieMelden(Sprache.T("Szenensammlung liess sich nicht prüfen: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Legt die Browserquelle des Designs in die Liveszene und in die übrigen Overlay-Szenen
    /// des Stils. Ohne Design oder ohne laufenden Overlay-Server wird übersprungen; andere
    /// Fehler meldet die Regie, und der Ablauf geht ohne Overlay weiter.
    /// </summary>
    private async Task OverlayFuerSendungAsync(Streamtermin t, Streamstil stil, CancellationToken ct)
    {
        var design = DesignFuer(t);
        if (design is null)
        {
            RegieMelden(Sprache.T("Overlay: kein Design vorhanden — übersprungen."));
            return;
        }

        if (!OverlayServerSicherstellen())
        {
            RegieMelden(Sprache.T("Overlay: Server läuft nicht — übersprungen."));
            return;
        }

        // Die Sammlung zuerst: szenenspezifische Overlays saehen sonst in der alten
        // Sammlung verschwunden aus.
        await SammlungFuerDesignAsync(design, ct);

        try
        {
            string quelle = stil.Overlayquelle;

            // Die Leinwand sagt aus OBS, wie groß die Szene wirklich ist, und die Quelle
            // bekommt dieselben Maße.
            var (breite, hoehe) = await _obs!.LeinwandAsync(ct);

            // Die Quelle einmal in der Liveszene anlegen — danach wird sie in die übrigen
            // Overlay-Szenen gelegt, wo es sie gibt.
            await _obs.BrowserQuelleSetzenAsync(stil.Liveszene.Trim(), quelle,
                _overlayServer!.OverlayUrl(design), breite, hoehe, ct, false, true);

            foreach (var szene in stil.Overlayszenen())
            {
                // Overlay scenes that do not exist in this collection are skipped. A source that
                // is already in place is not added twice.
                if (!await _obs!.SzeneExistiertAsync(szene, ct)) continue;
                if (await _obs.QuelleLiegtInAsync(szene, quelle, ct)) continue;

                try
                {
                    await _obs.QuelleInSzeneLegenAsync(szene, quelle, ct);
                }
                catch (Regie.ObsFehler ex)
                {
                    // An OBS error in one scene is reported, and the remaining scenes are still
                    // handled.
                    RegieMelden(Sprache.T("Overlay in «{0}»: {1}", szene, ex.Message));
                }
            }

            var geschalten = _overlays.FirstOrDefault(d => d.Name == design.Name);
            // This is only selected in the list when the design name is listed there.
            if (geschalten is not null) OverlayListe.SelectedItem = geschalten;

            RegieMelden(Sprache.T("Overlay «{0}» liegt in OBS ({1}×{2}) und folgt der Regie.",
                design.Name, breite, hoehe));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation from ct ends the whole process. Every other error only drops the
            // overlay.
            throw;
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Overlay: {0} — geht ohne weiter.", ex.Message));
        }
    }

    /// <summary>
    /// Sorgt für das Startbild der Sendung: fehlt ein Thumbnail, wird eins erzeugt; danach kommt
    /// es als Bildquelle in die Startbild-Szene des Stils. Geht dabei etwas schief, beginnt der
    /// Start ohne Bild, und die Startbild-Szene des Stils wird geleert.
    /// </summary>
    private async Task ThumbnailFuerSendungAsync(Streamtermin t, Streamstil stil, CancellationToken ct)
    {
        if (!t.HatBild && ThumbnailMoeglich)
        {
            try
            {
                // WaitAsync only stops the waiting when ct fires. The generation task itself is
                // not given the token.
                t.Bild = await ThumbnailErzeugenAsync(t).WaitAsync(ct);
                _datenbank.StreamSpeichern(t);
                StreamsLaden();
                RegieMelden(Sprache.T("Thumbnail erzeugt: {0}", t.Bild));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("Thumbnail: {0} — Start ohne Bild.", ex.Message));
            }
        }

        // A cancellation is honoured here even when no thumbnail was generated.
        ct.ThrowIfCancellationRequested();

        if (!t.HatBild)
        {
            RegieMelden(Sprache.T("Kein Thumbnail — der Stream beginnt direkt mit der Startszene."));
            return;
        }

        StartbildZeigen(t.Bild);

        string bildszene = stil.Bildszene.Trim();
        string quelle = stil.Startbildquelle.Trim();
        if (bildszene.Length == 0 || quelle.Length == 0)
        {
            RegieMelden(Sprache.T("Keine Startbild-Szene im Design — Thumbnail wird nicht eingeblendet."));
            return;
        }

        // OBS hält eine Szene und eine Quelle gleichen Namens nicht auseinander — die Szene bekommt
        // einen eigenen Namen, und das Design merkt ihn sich.
        if (Gleich(bildszene, quelle))
        {
            // The replacement name is fixed. The style and the image scenes of the design take it,
            // so the next run finds the scene under the new name.
            bildszene = "Thumbnail";
            stil.Bildszene = bildszene;

            var design = DesignFuer(t);
            if (design is not null)
            {
                bool geaendert = false;
                foreach (var szene in design.Szenen.Where(s => s.Rolle == "bild" && Gleich(s.Name, quelle)))
                {
                    szene.Name = bildszene;
                    geaendert = true;
                }

                // The design is only written back when a scene was actually renamed. A failed save
                // is reported and does not stop the start.
                if (geaendert)
                {
                    try
                    {
                        _overlayAblage.Speichern(design);
                    }
                    catch (Exception ex)
                    {
                        RegieMelden(Sprache.T("Design speichern: {0}", ex.Message));
                    }
                }
            }

            RegieMelden(Sprache.T("Startbild-Szene hiess wie die Bildquelle «{0}» — OBS kann das nicht auseinanderhalten; die Szene heisst jetzt «{1}» (im Design eingetragen).",
                quelle, bildszene));
        }

        try
        {
            var obs = await ObsImAblaufAsync(ct, t);
            await obs.SzeneAnlegenAsync(bildszene, ct);

            // Creating the scene can silently fail when a source already holds the name, so the
            // scene's existence is checked again.
            if (!await obs.SzeneExistiertAsync(bildszene, ct))
            {
                RegieMelden(Sprache.T("Startbild: «{0}» ist in OBS keine Szene (gleichnamige Quelle?) — Thumbnail wird nicht eingeblendet. Stil → Startbild-Szene anders nennen.",
                    bildszene));
                // Clearing the image scene makes StreamAnwerfenAsync and AufnahmeAnwerfenAsync
                // start with the start scene instead.
                stil.Bildszene = string.Empty;
                return;
            }

            await obs.BildQuelleSetzenAsync(bildszene, quelle, t.Bild, ct);
            if (!await obs.QuelleLiegtInAsync(bildszene, quelle, ct))
                await obs.QuelleInSzeneLegenAsync(bildszene, quelle, ct);

            var (breite, hoehe) = await obs.LeinwandAsync(ct);
            await obs.QuelleAufLeinwandAsync(bildszene, quelle, breite, hoehe, ct, false);

            // Das Startbild gehört nur in seine eigene Szene, nicht in die Startszene.
            if (stil.Startszene.Trim().Length > 0)
                await obs.QuelleAusSzeneNehmenAsync(stil.Startszene.Trim(), quelle, ct);

            // The clamp keeps the displayed seconds in the range 1 to 60. For example, 0 shows as
            // 1 and 90 shows as 60.
            RegieMelden(Sprache.T("Thumbnail liegt in der Szene «{0}» — {1} s vor der Startszene.",
                bildszene, Math.Clamp(stil.BildSekunden, 1, 60)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            RegieMelden(Sprache.T("Startbild in OBS: {0} — Start ohne Startbild.", ex.Message));
            // The image scene is cleared for the same reason as above: the start goes on without
            // the image.
            stil.Bildszene = string.Empty;
        }
    }

    /// <summary>
    /// Legt den Anfang der Sendung an: erste Szene (Startbild, sonst Startszene), dann den Stream.
    /// Läuft der Stream schon (handgestartet), bleibt er, wie er ist. Kommt der Stream nicht
    /// zustande, wird er wieder gestoppt und der Start schlägt fehl.
    /// Gibt <c>true</c> zurück, wenn das Startbild gezeigt wird und danach die Startszene folgen soll.
    /// </summary>
    private async Task<bool> StreamAnwerfenAsync(Streamtermin t, Streamstil stil, CancellationToken ct)
    {
        var obs = await ObsImAblaufAsync(ct, t);

        bool mitBild = t.HatBild && stil.Bildszene.Trim().Length > 0
                       && await obs.SzeneExistiertAsync(stil.Bildszene, ct);
        string erste = (mitBild ? stil.Bildszene : stil.Startszene).Trim();

        if (erste.Length > 0 && await obs.SzeneExistiertAsync(erste, ct))
        {
            await obs.SzeneSetzenAsync(erste, ct);
            _aktiveSzene = erste;
            RegieMelden(Sprache.T("Szene: {0}", erste));
        }
        else
        {
            // If the first scene could not be set, the start image was not shown either. Returning
            // false keeps the caller from switching to the start scene later.
            mitBild = false;
        }

        var stand = await obs.StreamStandAsync(ct);
        if (stand.Aktiv)
        {
            RegieMelden(Sprache.T("Der Stream läuft schon — der Ablauf geht mit dem laufenden Stream weiter."));
        }
        else
        {
            await obs.StreamStartenAsync(ct);
            // The stream is marked as started by this run before waiting for it to send, so it
            // already counts as such if the wait fails.
            _ausgangImAblauf = true;
            RegieMelden(Sprache.T("Stream-Start an OBS gegeben — warte, bis er sendet …"));

            bool sendet;
            try
            {
                sendet = await StreamSendetAsync(obs, ct);
            }
            catch (Exception)
            {
                try
                {
                    await obs.StreamStoppenAsync();
                    RegieMelden(Sprache.T("Stream wieder gestoppt (Start abgebrochen, bevor er sendete)."));
                }
                catch (Exception) { }
                // The stream is stopped without a token, so the stop still goes out when ct is
                // already cancelled. The original exception is then rethrown, cancellation
                // included.
                throw;
            }

            if (!sendet)
            {
                try
                {
                    await obs.StreamStoppenAsync();
                }
                catch (Exception) { }
                throw new InvalidOperationException(Sprache.T("Der Stream kam nicht zustande — Schlüssel/Server prüfen (OBS → Einstellungen → Stream)."));
            }

            RegieMelden(Sprache.T("Stream gestartet — OBS sendet."));
        }

        _streamAktiv = true;

        // Die Ankündigungen nur, wenn der Stream von hier aus angefangen hat.
        if (!stand.Aktiv)
        {
            // These are not awaited, so the start goes on without waiting for the announcements.
            DiscordLiveAsync(t);
            ClanLiveAsync(t);
        }

        await YouTubeLiveStartenAsync(t);

        if (SendungMitAufnahme.IsChecked == true)
            await AufnahmeSicherstellenAsync(Sprache.T("Aufnahme gestartet (geht nach dem Stream als Video zu YouTube)."), ct);
        AufnahmeDerSendungZuordnen(t);

        try
        {
            if (!await obs.WiederholungspufferAktivAsync(ct))
            {
                // A failure of the buffer does not stop the start. CLIP switches it on later.
                await obs.WiederholungspufferStartenAsync(ct);
                RegieMelden(Sprache.T("Wiederholungspuffer eingeschaltet — CLIP ist ab jetzt sofort möglich."));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            RegieMelden(Sprache.T("Wiederholungspuffer: {0} (CLIP schaltet ihn notfalls ein).", ex.Message));
        }

        YouTubeVorschaubildNebenbei(t);
        // True only when the start image is showing and a start scene exists to switch to
        // afterwards.
        return mitBild && stil.Startszene.Trim().Length > 0;
    }

    /// <summary>
    /// Legt den Anfang einer Nur-Aufnahme-Sendung an: erste Szene, Aufnahme — kein
    /// Stream. Die Aufnahme geht nach der Sendung als Video zu YouTube; lässt sie sich
    /// nicht starten, schlägt der Anfang fehl.
    /// Gibt <c>true</c> zurück, wenn das Startbild gezeigt wird und danach die Startszene folgen soll.
    /// </summary>
    private async Task<bool> AufnahmeAnwerfenAsync(Streamtermin t, Streamstil stil, CancellationToken ct)
    {
        var obs = await ObsImAblaufAsync(ct, t);

        bool mitBild = t.HatBild && stil.Bildszene.Trim().Length > 0
                       && await obs.SzeneExistiertAsync(stil.Bildszene, ct);
        string erste = (mitBild ? stil.Bildszene : stil.Startszene).Trim();

        if (erste.Length > 0 && await obs.SzeneExistiertAsync(erste, ct))
        {
            await obs.SzeneSetzenAsync(erste, ct);
            _aktiveSzene = erste;
            RegieMelden(Sprache.T("Szene: {0}", erste));
        }
        else
        {
            mitBild = false;
        }

        if ((await obs.StreamStandAsync(ct)).Aktiv)
            RegieMelden(Sprache.T("⚠ Der Stream läuft schon — der Termin ist «Nur Aufnahme», der Stream bleibt, wie er ist."));

        _aufnahmeSendung = true;
        // The manual-stop flag is reset for each new recording show, so it does not carry over
        // from the previous one.
        _aufnahmeVonHandGestoppt = false;

        // A recording-only show has nothing without the recording, so a failed start aborts it.
        // This differs from the stream path, where the recording is optional.
        if (!await AufnahmeSicherstellenAsync(Sprache.T("Aufnahme gestartet — sie ist die Sendung (kein Stream) und geht nach ENDE als Video zu YouTube."), ct))
            throw new InvalidOperationException(Sprache.T("Die Aufnahme liess sich nicht starten — ohne sie gibt es bei «Nur Aufnahme» nichts."));
        AufnahmeDerSendungZuordnen(t);

        try
        {
            if (!await obs.WiederholungspufferAktivAsync(ct))
            {
                await obs.WiederholungspufferStartenAsync(ct);
                RegieMelden(Sprache.T("Wiederholungspuffer eingeschaltet — CLIP ist ab jetzt sofort möglich."));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            RegieMelden(Sprache.T("Wiederholungspuffer: {0} (CLIP schaltet ihn notfalls ein).", ex.Message));
        }

        return mitBild && stil.Startszene.Trim().Length > 0;
    }

    /// <summary>
    /// Zählt die Dauer herunter und zeigt jede Sekunde den Text mit der Restzeit.
    /// Abbrechbar wie der Rest.
    /// </summary>
    private async Task CountdownAsync(string text, TimeSpan dauer, CancellationToken ct)
    {
        DateTime ende = DateTime.Now + dauer;
        // The loop reads the remaining time fresh on every pass, so a slow iteration never
        // stretches the total. A cancelled token makes Task.Delay throw
        // OperationCanceledException, which leaves the countdown early. A zero or negative
        // duration skips the loop entirely.
        while (ende - DateTime.Now is { TotalSeconds: > 0 } rest)
        {
            // The display is minutes:seconds. With 75.4 s left, it shows 01:15. Seconds are
            // truncated, so a rest under one second shows 00:00.
            Schritt($"{Sendezentrale.Sprachen.Sprache.T(text)} {(int)rest.TotalMinutes:00}:{rest.Seconds:00}");
            // The last wait is only the fractional rest, so the countdown ends on the deadline.
            // With 2.4 s left, it waits 1 s, then 1 s, then 0.4 s.
            await Task.Delay(rest < TimeSpan.FromSeconds(1) ? rest : TimeSpan.FromSeconds(1), ct);
        }
    }

    /// <summary>
    /// PAUSE schaltet zwischen der Live- und der Pausenszene des aktuellen Stils um.
    /// Während der Start oder das Ende läuft, wird der Druck übergangen.
    /// </summary>
    private async Task PauseUmschaltenAsync()
    {
        if (_obs is null)
        {
            Melden("OBS ist nicht verbunden.");
            return;
        }

        // Während Start oder Ende läuft, zählt PAUSE nicht.
        if (_ablaufLaeuft || _endeLaeuft)
        {
            Melden(_ablaufLaeuft ? "Der Start läuft noch — erst «JETZT LIVE» drücken, dann PAUSE."
                                 : "Gerade läuft das Ende.");
            RegieMelden(Sprache.T(_ablaufLaeuft
                ? "PAUSE ignoriert: der Start-Ablauf läuft noch."
                : "PAUSE ignoriert: das Ende läuft."));
            return;
        }

        try
        {
            var stil = await AktuellerStilAnObsAsync();
            // The pause state comes from the scene last set here, not from a query to OBS.
            bool inPause = Gleich(_aktiveSzene, stil.Pausenszene);
            string ziel = (inPause ? stil.Liveszene : stil.Pausenszene).Trim();

            // Die Szene kann in OBS verschwunden sein — der Stil steht im Katalog, die Szene lebt in OBS.
            if (ziel.Length == 0)
            {
                string nichtDa = inPause
                    ? Sprache.T("PAUSE: die Live-Szene des Stils «{0}» gibt es in OBS nicht — Schritt «01 Design» → 4 Stile prüfen.", stil.Name)
                    : Sprache.T("PAUSE: die Pausen-Szene des Stils «{0}» gibt es in OBS nicht — Schritt «01 Design» → 4 Stile prüfen.", stil.Name);
                Melden(nichtDa);
                RegieMelden(nichtDa);
                Schritt(nichtDa);
                return;
            }

            // Beim Verlassen der Pause blendet die Pausenmusik aus.
            if (inPause)
                await MusikAusblendenAsync(stil, "pause", 3, CancellationToken.None);

            await _obs.SzeneSetzenAsync(ziel);
            _aktiveSzene = ziel;

            // The level is restored only after the switch, so the live scene never starts with the
            // faded level.
            if (inPause)
                await MusikPegelZurueckAsync(stil, "pause");

            RegieMelden(Sprache.T(inPause ? "Weiter — Szene: {0}" : "Pause — Szene: {0}", ziel));
            Schritt(inPause ? "Auf Sendung." : "Pause.");
            RegieKnoepfeZeigen();
        }
        catch (Exception ex)
        {
            Fehler("Pause", ex);
        }
    }

    /// <summary>
    /// CLIP: das Wichtigste der letzten Minuten sichern — der Wiederholungspuffer hat es, danach ist es da.
    /// </summary>
    private async Task ClipSichernAsync()
    {
        if (_obs is null)
        {
            Melden("OBS ist nicht verbunden.");
            return;
        }

        // Presses within 15 s of the last save request are refused. The timestamp is set before
        // the save call, so a failed call still blocks for those 15 s.
        if (DateTime.Now - _clipUnterwegsSeit < TimeSpan.FromSeconds(15))
        {
            Melden("Der letzte Clip wird noch geschrieben — gleich noch einmal drücken.");
            return;
        }

        try
        {
            // OBS sichert nichts, wenn der Puffer nicht läuft.
            if (!await _obs.WiederholungspufferAktivAsync())
            {
                await _obs.WiederholungspufferStartenAsync();
                RegieMelden(Sprache.T("Wiederholungspuffer war aus — eingeschaltet. Der Clip braucht ein paar Sekunden Vorlauf."));
                // The buffer needs some content before it can save anything, so there is a 2 s
                // wait after switching it on.
                await Task.Delay(2000);
            }

            _clipUnterwegsSeit = DateTime.Now;
            await _obs.ClipSichernAsync();
            RegieMelden(Sprache.T("Clip wird gesichert …"));
            Melden("Clip wird gesichert …");
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Clip: {0}", ex.Message));
            Melden(Sprache.T("Clip: {0}", ex.Message));
        }
    }

    private async Task SendungBeendenAsync()
    {
        if (_endeLaeuft)
        {
            // While the end is running, a second press soon after it began counts as a double
            // click and is dropped. A later press cancels the end through the token, which leads
            // into the cancellation branch below.
            if (Sendeablaufregeln.Doppeldruck(_ablaufBeginn, DateTime.Now))
                RegieMelden(Sprache.T("ENDE: zweiter Druck gleich nach dem Beginn — als Doppelklick übergangen."));
            else
                _ablaufAbbruch?.Cancel();
            return;
        }
        if (_ablaufLaeuft)
        {
            Melden("Erst den Start abbrechen.");
            return;
        }
        if (_wiederaufnahmeLaeuft)
        {
            Melden("Der Stream wird gerade wieder aufgenommen — ENDE gleich danach.");
            return;
        }
        if (_obs is null)
        {
            Melden("OBS ist nicht verbunden.");
            return;
        }

        _endeLaeuft = true;
        _ablaufBeginn = DateTime.Now;
        _ablaufAbbruch = new CancellationTokenSource();
        var ct = _ablaufAbbruch.Token;
        RegieKnoepfeZeigen();
        RegieMelden(Sprache.T("=== ENDE ==="));
        // The style is set before any OBS call, so the cancellation branch always has a style,
        // even if the lookup in OBS never completes.
        var stil = AktuellerStil;
        if (_streamAktiv)
            await RaidAmEndeAsync();

        try
        {
            stil = await AktuellerStilAnObsAsync();
            if (stil.Endszene.Trim().Length > 0)
            {
                await _obs.SzeneSetzenAsync(stil.Endszene.Trim(), ct);
                _aktiveSzene = stil.Endszene.Trim();
                RegieMelden(Sprache.T("Szene: {0}", stil.Endszene.Trim()));
                var wort = _aufnahmeSendung && !_streamAktiv
                    ? "Endszene — Aufnahme stoppt in"
                    : "Endszene — Stream stoppt in";
                int endeSek = Math.Clamp(_einstellungen.EndeSekunden, 0, 600);
                // Läuft Endmusik und bleibt genug Zeit, wird sie in den letzten 3 s ausgeblendet.
                bool musik = Musikname(stil, "ende") is not null;
                // The music fades only when end music exists and more than 4 s are left. With 10 s
                // set, the countdown runs 7 s and the fade takes the last 3 s. With 4 s, there is
                // no fade and the full 4 s are counted. With 0 s, the stop is immediate.
                double ausblenden = musik && endeSek > 4 ? 3 : 0;
                await CountdownAsync(wort, TimeSpan.FromSeconds(endeSek - ausblenden), ct);
                if (ausblenden > 0)
                    await MusikAusblendenAsync(stil, "ende", ausblenden, ct);
            }
            else
            {
                var fehlt = _aufnahmeSendung && !_streamAktiv
                    ? Sprache.T("ENDE: keine Endszene für Stil «{0}» in OBS — die Aufnahme stoppt sofort. Schritt «01 Design» → 4 Stile prüfen.", stil.Name)
                    : Sprache.T("ENDE: keine Endszene für Stil «{0}» in OBS — der Stream stoppt sofort. Schritt «01 Design» → 4 Stile prüfen.", stil.Name);
                RegieMelden(fehlt);
                Melden(fehlt);
            }

            await StreamAbschliessenAsync();
            await MusikPegelZurueckAsync(stil, "ende");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            await MusikPegelZurueckAsync(stil, "ende");
            RegieMelden(Sprache.T("Ende abgebrochen — der Stream läuft weiter."));
            // Die Endszene bleibt sonst gewählt — zurück zur Liveszene.
            try
            {
                var obs = await ObsImAblaufAsync(CancellationToken.None, null);
                if (await obs.SzeneExistiertAsync(stil.Liveszene))
                {
                    await obs.SzeneSetzenAsync(stil.Liveszene.Trim());
                    _aktiveSzene = stil.Liveszene.Trim();
                }
            }
            catch (Exception ex) { RegieMelden(Sprache.T("Szene: {0}", ex.Message)); }
            Schritt("Auf Sendung.");
        }
        catch (Exception ex)
        {
            Fehler("Stream beenden", ex);
        }
        finally
        {
            // The flags are reset on every outcome, so ENDE, PAUSE and start work again after
            // success, cancellation or error.
            _endeLaeuft = false;
            _ablaufAbbruch = null;
            RegieKnoepfeZeigen();
            await RegieStandAsync();
        }
    }

    /// <summary>
    /// Beendet den Stream, wartet bis zu 5 s, bis OBS ihn als beendet meldet, und schliesst
    /// danach den Rest ab: Zweitausgang, YouTube-Livestream und Aufnahme.
    /// </summary>
    private async Task StreamAbschliessenAsync(bool obsBeenden = true)
    {
        if (_obs is null) return;
        _abschlussLaeuft = true;

        try
        {
            // 1 — Stream beenden, Aufnahme unberührt.
            if ((await _obs.StreamStandAsync()).Aktiv)
            {
                await _obs.StreamStoppenAsync();
                RegieMelden(Sprache.T("Stream beendet."));
                // Bis zu 5 s warten, bis OBS den Stream als beendet meldet.
                var frist = DateTime.Now.AddSeconds(5);
                // OBS is polled every 500 ms, about ten times at most. After 5 s the process
                // continues even if OBS still reports the stream as active.
                while (DateTime.Now < frist && (await _obs.StreamStandAsync()).Aktiv)
                    await Task.Delay(500);
            }
            // The stream flag is cleared whether or not OBS confirmed the end within the time
            // limit.
            _streamAktiv = false;
            await StreamAbschliessenRestAsync(obsBeenden);
        }
        finally
        {
            _abschlussLaeuft = false;
        }
    }

    private async Task StreamAbschliessenRestAsync(bool obsBeenden)
    {
        if (_obs is null) return;

        // 2 — Zweitausgang beenden, falls einer läuft; er soll mit dem Hauptstream enden.
        var zweit = ZweitausgangName;
        if (zweit != null)
        {
            try
            {
                if (await _obs.AusgangAktivAsync(zweit))
                {
                    await _obs.AusgangStoppenAsync(zweit);
                    RegieMelden(Sprache.T("Zweitausgang „{0}“ gestoppt.", zweit));
                }
            }
            catch (Exception ex) { RegieMelden(Sprache.T("Zweitausgang: {0}", ex.Message)); }
        }

        // 3 — YouTube-Livestream beenden.
        YouTubeLiveBeenden(_sendung);

        // 4 — Steht gleich danach die nächste Sendung an, bleibt OBS offen.
        var danach = Sendezentrale.Regie.Sendeplan.Anschluss(_datenbank.Streams(), _sendung, DateTime.Now);
        if (danach is not null)
            RegieMelden(Sprache.T("Gleich danach: «{0}» — OBS bleibt offen, der Automat startet ihn.", danach.Titel));
        // OBS is closed only if the caller allows it, the setting asks for it, and no follow-up
        // show is due.
        _obsBeendenNachAufnahme = obsBeenden && _einstellungen.ObsNachStreamBeenden && danach is null;

        // 5 — Aufnahme stoppen, falls sie noch läuft.
        if ((await _obs.AufnahmeStandAsync()).Aktiv)
        {
            await _obs.AufnahmeStoppenAsync();
            RegieMelden(Sprache.T(_obsBeendenNachAufnahme
                ? "Aufnahme gestoppt — Upload folgt, sobald die Datei fertig geschrieben ist; danach wird OBS beendet."
                : "Aufnahme gestoppt — Upload folgt, sobald die Datei fertig geschrieben ist."));
        }
        else if (_obsBeendenNachAufnahme)
        {
            // This branch runs only when no recording is running. With a recording, the stop
            // message announces that OBS will be closed after it instead.
            ObsBeendenAsync();
        }

        // The recording flag is read before the reset, so the final message still matches the kind
        // of show that just ended.
        var warAufnahme = _aufnahmeSendung;
        _aufnahmeSendung = false;
        _streamAbgebrochen = false;
        _streamVerbindetNeu = false;
        _sendung = null;
        MehrspielZuruecksetzen();
        GemeinsamZuruecksetzen();
        _fensterwacheFuer = string.Empty;
        _fensterGesetzt.Clear();
        _sendungStil = null;
        Schritt(warAufnahme ? "Aufnahme beendet." : "Stream beendet.");
        Melden(warAufnahme ? "Aufnahme beendet." : "Stream beendet.");
        RegieNaechsterZeigen();
        RegieKnoepfeZeigen();
    }
}
