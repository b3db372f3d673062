using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Sendezentrale.Einrichtung;
using Sendezentrale.Highlights;
using Sendezentrale.Planung;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private async Task QualitaetSchreibenAsync()
    {
        Obsqualitaetsstand? stand = _qualitaetsstand;
        if (stand is null)
        {
            QualitaetStand.Text = "Es ist kein OBS-Profil da, in das sich etwas schreiben liesse.";
            return;
        }
        (IReadOnlyList<string> ordner, IReadOnlyList<string> fehlen) = Obsprofil.Benutzte(
            stand.Ordner, _einstellungen.YouTubeKonten.Select(k => k.ObsProfil));
        // Profiles that can't be read drop out here, so only readable ones get written; the
        // profile that is already loaded is reused instead of being read a second time.
        var ziele = ordner
            .Select(o => o == stand.Ordner ? stand : Obsprofil.Lesen(o))
            .OfType<Obsqualitaetsstand>()
            .ToList();
        Bildformat leinwand = Leinwand;

        Bildformat? neu = Bildformat.Lesen(Wahl.Leinwand);
        // Only a valid new canvas counts. Each target whose canvas differs from it is listed, and
        // the user has to confirm, because changing the canvas moves every source in every scene
        // collection.
        var andereLeinwand = neu is { Taugt: true }
            ? ziele.Where(z => z.Leinwand != neu.Value).ToList()
            : [];
        if (andereLeinwand.Count > 0 && MessageBox.Show(this,
                Sprache.T("Die Leinwand wechselt auf {0}: {1}.\n\nDie Lage aller Quellen in allen Szenensammlungen verschiebt sich dabei.",
                          leinwand, string.Join(", ", andereLeinwand.Select(z => Sprache.T("«{0}» (bisher {1})", z.Profilname, z.Leinwand)))),
                Sprache.T("Leinwand ändern"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            // Cancelling leaves every profile alone, including ones whose canvas already matched.
            // Nothing is partly written.
            QualitaetStand.Text = Sprache.T("Nichts geschrieben — die Leinwand bleibt {0}.", stand.Leinwand);
            return;
        }

        (bool nachher, bool geoeffnet) = await ObsGeschlossenAsync("die Qualität in das OBS-Profil zu schreiben");
        // OBS must not be running while its profile files change. If it can't be closed, nothing
        // is written.
        if (!nachher)
        {
            QualitaetStand.Text = "OBS ist nicht beendet — nichts geschrieben.";
            return;
        }

        var geschrieben = new List<string>();
        var scheitert = new List<string>();
        var verlegt = new List<string>();
        foreach (Obsqualitaetsstand ziel in ziele)
        {
            try
            {
                // A folder counts as another machine's profile when it differs from the loaded
                // one, ignoring case. It gets the stream values for its own streaming target, and
                // that mismatch is only reported here, not prevented.
                bool fremdePlatte = !string.Equals(ziel.Ordner, stand.Ordner, StringComparison.OrdinalIgnoreCase);
                if (fremdePlatte && Obsuebernahme.Streamziel(ziel.Ordner) is { } auftrag
                    && Einrichtung.Qualitaetsplan.Weg(auftrag) != Wahl.Sendeweg)
                {
                    verlegt.Add(Sprache.T("«{0}» sendet zu {1}", ziel.Profilname, auftrag));
                }
                // The backup is taken before writing, and its path is logged for each profile so a
                // bad write can be rolled back.
                string sicherung = Obsprofil.Sichern(ziel.Ordner);
                IReadOnlyList<string> vermerk = Obsprofil.Uebernehmen(ziel.Ordner, Wahl, ziel.Leinwand, _einstellungen.ObsAufnahmeordner, true, c => Obsbericht.KodiererFuer(_qualitaetsKodierer, c), fremdePlatte);
                string spiel = ziele.Count > 1 ? Sprache.T("Qualität «{0}»:", ziel.Profilname) + " " : Sprache.T("Qualität:") + " ";
                foreach (string zeile in vermerk)
                    RegieMelden(spiel + zeile);
                RegieMelden(spiel + Sprache.T("das vorherige Profil liegt unter {0}", sicherung));
                geschrieben.Add(ziel.Profilname);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                RegieMelden(Sprache.T("⚠ Qualität «{0}»: nicht geschrieben — {1}", ziel.Profilname, e.Message));
                scheitert.Add("«" + ziel.Profilname + "»: " + e.Message);
            }
        }
        foreach (string p in fehlen)
            RegieMelden(Sprache.T("⚠ Qualität: Das OBS-Profil «{0}» eines Kanals gibt es in OBS nicht — nicht geschrieben.", p));

        // One profile written successfully is enough to save the choice and restart OBS. If all of
        // them failed, OBS stays closed and only the errors are shown.
        if (geschrieben.Count > 0)
        {
            Wahl.Festgelegt = true;
            _einstellungen.QualitaetUebernommen = true;
            QualitaetMerken();
            string benannt = string.Join(", ", geschrieben.Select(n => "«" + n + "»"));
            Melden(Sprache.T(geschrieben.Count == 1
                ? "Qualität in das OBS-Profil {0} geschrieben."
                : "Qualität in die OBS-Profile {0} geschrieben.", benannt));
            QualitaetZeigen();
            QualitaetStand.Text = Sprache.T("In {0} geschrieben: Leinwand {1} · Stream {2} · Aufnahme {3}. Sicherung im Profilordner.",
                                            benannt, leinwand, Wahl.Stream.Kurz(leinwand), Wahl.Aufnahme.Kurz(leinwand))
                                  + (verlegt.Count > 0 ? " " + Sprache.T("{0} — dort mit den Stream-Werten dafür.", string.Join(", ", verlegt)) : string.Empty)
                                  + (scheitert.Count > 0 ? " " + Sprache.T("⚠ Nicht geschrieben: {0}", string.Join("; ", scheitert)) : string.Empty);
            ObsWiederStarten(geoeffnet);
        }
        else
        {
            QualitaetStand.Text = Sprache.T("Das OBS-Profil liess sich nicht schreiben: {0}", string.Join("; ", scheitert));
        }
    }

    public event Action<Rennergebnis, Serie, Serienlauf>? RanglisteGelesen;

    private async void KdRangliste_Click(object sender, RoutedEventArgs e)
    {
        // Holding Ctrl forces a new area to be picked, even when one is already stored.
        try { await RanglisteLesenAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Control)); }
        catch (Exception x) { KdStandZeigen("Rangliste fehlgeschlagen."); Fehler("Rangliste", x); }
    }

    /// <summary>
    /// Liest die Tabelle der gewählten Aufnahme an der Marke.
    /// Der Bereich bleibt, bis ihn jemand neu wählt (<paramref name="neuerBereich"/>).
    /// </summary>
    private async Task RanglisteLesenAsync(bool neuerBereich)
    {
        if (_kdEditor is null || _kdEditor.Aufnahme.Length == 0)
        {
            KdStandZeigen("Erst eine Aufnahme aus der Liste wählen.");
            return;
        }
        // A second read is ignored while one is running. The editor check comes first so the user
        // still gets a hint.
        if (_kdLaeuft) return;
        string? ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».");
            return;
        }
        if (!Feedleser.Verfuegbar)
        {
            KdStandZeigen("Texterkennung von Windows fehlt — Windows-Einstellungen → Sprache → Sprachoptionen → Texterkennung (OCR) hinzufügen, dann neu starten.");
            return;
        }

        _kdEditor.Anhalten();
        string aufnahme = _kdEditor.Aufnahme;
        // The position is rounded to hundredths, so the frame grab, the log and the recording time
        // all use the same second.
        double sekunde = Math.Round(_kdEditor.Zeigerstellung, 2);
        Streamtermin? termin = KdTermin(aufnahme);
        string spiel = termin?.Spiel.Trim() ?? string.Empty;
        string arbeit = Path.Combine(KdArbeitsordner, "rangliste");

        // The loop only repeats when the review dialog asks for a new area. Every other path
        // returns.
        for (; ; )
        {
            Beispielsammlung? sammlung = null;
            Spielwissen? wissen = null;
            if (spiel.Length > 0)
            {
                try
                {
                    sammlung = KdSammlung();
                    wissen = sammlung.Anlegen(spiel);
                }
                catch (Exception) { /* ohne Spielwissen gilt der Bereich ohne Spiel */ }
            }

            // The stored area belongs to the game. Without a game, it only lives in memory for
            // this session.
            var zone = wissen?.Ranglistenzone ?? _rangZoneOhneSpiel;
            if (zone is null || neuerBereich)
            {
                KdStandZeigen(Sprache.T("Holt das Bild bei {0} …", Kampfmoment.Zeitstempel(sekunde)));
                string bild;
                try { bild = await Filmabtastung.AusschnittAsync(ffmpeg,
                        aufnahme, sekunde, null, Path.Combine(arbeit, "ganz.jpg")); }
                catch (Exception xfs) { KdStandZeigen(Sprache.T("Kein Bild an dieser Stelle: {0}", xfs.Message)); return; }
                if (Rundenbeispielfenster.BildLaden(bild) is not BitmapSource image)
                { KdStandZeigen("An dieser Stelle kam kein Bild."); return; }
                var neu = Ranglistenfenster.BereichWaehlen(this, image, zone,
                    Sprache.T("Rangliste — Bereich") + (spiel.Length > 0 ? " · " + spiel : string.Empty));
                if (neu is null) { KdStandZeigen("Rangliste: kein Bereich gewählt."); return; }
                zone = neu;
                // A new area is saved with the game when there is one, and otherwise kept in the
                // no-game slot. A failed save is logged but the reading still goes ahead.
                if (wissen is not null && sammlung is not null)
                {
                    wissen.Ranglistenzone = zone;
                    try { sammlung.Speichern(wissen); }
                    catch (Exception e) { RegieMelden(Sprache.T("Rangliste «{0}»: Bereich nicht gespeichert — {1}", spiel, e.Message)); }
                }
                else _rangZoneOhneSpiel = zone;
                RegieMelden(Sprache.T("Rangliste «{0}»: Bereich {1:0.00}/{2:0.00}, {3:0.00}×{4:0.00} des Bildes.",
                    spiel.Length > 0 ? spiel : Sprache.T("ohne Spiel"), zone.X, zone.Y, zone.Breite, zone.Hoehe));
            }
            // The flag is reset so that a following pass reuses the area just chosen, unless the
            // review dialog asks for a new one again.
            neuerBereich = false;

            // The buttons stay enabled while the frame is grabbed above, so another run may have
            // started meanwhile; it keeps the shared token source.
            if (_kdLaeuft) return;
            // This token lets the user cancel the read. It is disposed and cleared in finally, so
            // the next run starts with a fresh one.
            _kdAbbruch = new CancellationTokenSource();
            Ranglistenlesung lesung;
            try
            {
                KdLaeuft(true);
                KdStandZeigen(Sprache.T("Liest die Rangliste bei {0} …", Kampfmoment.Zeitstempel(sekunde)));
                // The 3 is passed straight to the reader along with the chosen area.
                lesung = await Ranglistenleser.LesenAsync(ffmpeg,
                    aufnahme, sekunde, zone, arbeit, 3, null, _kdAbbruch.Token);
            }
            catch (OperationCanceledException) { KdStandZeigen("Rangliste: unterbrochen."); return; }
            catch (Exception xl) { KdStandZeigen("Rangliste nicht gelesen."); Fehler("Rangliste", xl); return; }
            finally
            {
                KdLaeuft(false);
                _kdAbbruch?.Dispose();
                _kdAbbruch = null;
            }
            RegieMelden(Sprache.T("Rangliste gelesen: {0} Plätze aus {1} von {2} Bildern bei {3} in {4}, {5} unsicher.",
                lesung.Eintraege.Count, lesung.Gelesen, lesung.Bilder, Kampfmoment.Zeitstempel(sekunde),
                Path.GetFileName(aufnahme), lesung.Eintraege.Count(e => e.Unsicher)));
            KdStandZeigen(Sprache.T("Rangliste: {0} Plätze gelesen — prüfen.", lesung.Eintraege.Count));

            Planungsdaten planung = Planung;
            // The recording's start time plus the marker offset gives the moment on screen, for
            // example a 19:00:00 start plus 125.5 s gives 19:02:05.5. If the start is unknown this
            // stays null, and the pre-selection can only use the appointment's ID.
            DateTime? aufnahmezeit = Aufnahmezeit.Ermitteln(aufnahme)?.AddSeconds(sekunde);
            var laeufe = Ranglistenziel.Laeufe(planung, aufnahmezeit, DateTime.Now);
            var voreingestellt = Ranglistenziel.Vorauswahl(laeufe, aufnahmezeit, termin?.Kennung ?? string.Empty);
            string datei = Path.GetFileName(aufnahme) + " @ " + Kampfmoment.Zeitstempel(sekunde);
            var antwort = Ranglistenfenster.Pruefen(this, lesung, laeufe, voreingestellt, l => Ranglistenleser.BekannteNamen(planung, l?.Serie, spiel), datei);
            if (antwort is null) { KdStandZeigen("Rangliste verworfen."); return; }
            if (antwort.BereichNeu) { neuerBereich = true; continue; }
            if (antwort.Ergebnis is Rennergebnis ergebnis) RanglisteUebernehmen(ergebnis, antwort.Lauf?.Lauf.Kennung);
            return;
        }
    }

    /// <summary>
    /// With no run ID given, the user always has to pick a run.
    /// </summary>
    public bool RanglisteUebernehmen(Rennergebnis ergebnis) => RanglisteUebernehmen(ergebnis, null);

    public bool RanglisteUebernehmen(Rennergebnis ergebnis, string? laufKennung)
    {
        Planungsdaten planung = Planung;
        // An unknown or empty ID falls back to asking the user, the same as having no ID at all.
        Laufwahl? lauf = laufKennung is { Length: > 0 }
            ? planung.Serien.SelectMany(s => s.Laeufe.Select(l => new Laufwahl(s, l))).FirstOrDefault(w => w.Lauf.Kennung == laufKennung)
            : null;
        if (lauf is null)
        {
            var laeufe = Ranglistenziel.Laeufe(planung, null, DateTime.Now);
            if (laeufe.Count == 0) { KdStandZeigen("Rangliste nicht übernommen — in «02 Plan» steht noch keine Serie mit Läufen."); return false; }
            lauf = Ranglistenfenster.LaufWaehlen(this, laeufe, null);
            if (lauf is null) { KdStandZeigen("Rangliste nicht übernommen."); return false; }
        }
        // A confirmed result from a different reading is only replaced after the user agrees.
        // Passing the same instance again skips the question.
        if (lauf.Lauf.Ergebnis is { Bestaetigt: true } had && !ReferenceEquals(had, ergebnis)
            && MessageBox.Show(this,
                Sprache.T("{0} hat schon ein bestätigtes Ergebnis ({1} Fahrer, {2:dd.MM. HH:mm}). Ersetzen?",
                    lauf.Kurz, had.Zeilen.Count, had.Eingelesen),
                Sprache.T("Rangliste"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            KdStandZeigen(Sprache.T("Rangliste nicht übernommen — {0} behält sein Ergebnis.", lauf.Kurz));
            return false;
        }
        // The result is set before saving, so if saving fails it stays set in memory while the
        // method returns false.
        lauf.Lauf.Ergebnis = ergebnis;
        try { _planungsablage.Speichern(planung); }
        catch (Exception e) { Fehler("Rangliste speichern", e); return false; }
        PlanAnsichtAuffrischen();
        PlanGeaendert();
        string meldung = Sprache.T("Rangliste übernommen: {0} Fahrer → {1}", ergebnis.Zeilen.Count, lauf.Kurz);
        KdStandZeigen(meldung);
        RegieMelden(meldung + (ergebnis.Datei.Length > 0 ? " (" + ergebnis.Datei + ")" : string.Empty) + ".");
        // Listeners and the posts are only notified after a successful save, so they never see a
        // result that wasn't stored.
        RanglisteGelesen?.Invoke(ergebnis, lauf.Serie, lauf.Lauf);
        DiscordErgebnisAsync(lauf.Serie, lauf.Lauf);
        ClanErgebnisAsync(lauf.Serie, lauf.Lauf);
        return true;
    }

    /// <summary>
    /// While OBS or this tool is rebuilding a scene collection, reloading waits, because the lists
    /// would come back half-built.
    /// </summary>
    private bool ObsBautGerade => _sammlungBautGerade || ObsVerbindung.SammlungWechseltGerade;

    private void RegieEinrichten()
    {
        SzenenListe.ItemsSource = _szenen;
        QuellenListe.ItemsSource = _quellen;
        TonListe.ItemsSource = _tonquellen;
        RegieTermin.ItemsSource = _regieTermine;
        _regieTakt.Tick += async (_, _) =>
        {
            await RegieStandAsync();
            await ObsFolgtTerminAsync(false);
        };
        _vorschauTakt.Tick += async (_, _) => await RegieVorschauHolenAsync();
        _nachladenTakt.Tick += async (_, _) =>
        {
            // Each reload timer stops itself first and restarts only while a rebuild is running,
            // so it acts as a delay that polls until things are quiet.
            _nachladenTakt.Stop();
            if ((!_nachladenQuellen && !_nachladenSzenen) || _obs is null) return;
            if (ObsBautGerade) { _nachladenTakt.Start(); return; }
            bool szenen = _nachladenSzenen;
            // The flags are cleared before the awaits, so a change that arrives during loading
            // sets them again and triggers another reload. A scene reload covers the sources as
            // well.
            _nachladenQuellen = _nachladenSzenen = false;
            try
            {
                if (szenen) await RegieSzenenLadenAsync();
                else await RegieQuellenLadenAsync();
                await RegieTonLadenAsync();
            }
            catch (Exception e) { RegieMelden(Sprache.T("Quellen/Ton nachladen: {0}", e.Message)); }
        };
        _sammlungRuheTakt.Tick += async (_, _) =>
        {
            _sammlungRuheTakt.Stop();
            if (_obs is null) return;
            if (ObsBautGerade) { _sammlungRuheTakt.Start(); return; }
            try { await RegieAllesLadenAsync(); }
            catch (Exception e) { RegieMelden(Sprache.T("Nach dem Wechsel in OBS neu laden: {0}", e.Message)); }
        };
        EinblendungenEinrichten();
        RegieTermineLaden();
        RegieVerbindungZeigen("nicht verbunden");
    }

    private void RegieTermineLaden()
    {
        DateTime jetzt = DateTime.Now;
        // The previous choice is kept by ID, and a running broadcast wins. If that appointment is
        // gone, the list falls back to the earliest one coming up.
        string? gewaehlt = (RegieTermin.SelectedItem as TerminWahl)?.Termin.Kennung ?? _sendung?.Kennung;
        _regieTermine.Clear();
        foreach (Streamtermin termin in _datenbank.Streams().Where(t => !t.Vorbei(jetzt) && !t.Abgesagt).OrderBy(t => t.Beginn))
            _regieTermine.Add(new TerminWahl(termin));
        RegieTermin.SelectedItem = _regieTermine.FirstOrDefault(w => w.Termin.Kennung == gewaehlt) ?? _regieTermine.FirstOrDefault();
        RegieTerminZeigen();
        VariantenZeigen();
    }

    /// <summary>
    /// A running broadcast always wins over whatever appointment is chosen in the list.
    /// </summary>
    private Streamtermin? RegieGewaehlterTermin => _sendung ?? (RegieTermin.SelectedItem as TerminWahl)?.Termin;

    private void RegieTermin_Changed(object sender, SelectionChangedEventArgs e)
    {
        _variantenwahl.Clear();
        RegieTerminZeigen();
        RegieNeuAnsetzenZeigen();
        VariantenZeigen();
        _ = ObsFolgtTerminAsync(false);
    }

    private void RegieTerminZeigen()
    {
        // This can be called before the controls exist.
        if (StartbildVorschau is null)
            return;
        Streamtermin? termin = RegieGewaehlterTermin;
        _startbild = termin?.HatBild == true ? termin.Bild : null;
        if (_startbild is not null)
            StartbildZeigen(_startbild);
        else
            StartbildVorschau.Source = null;
        RegieKnoepfeZeigen();
    }

    private void RegieVerbindungZeigen(string text)
    {
        RegieStand.Text = text;
        bool verbunden = _obs?.Verbunden ?? false;
        RegieVerbindenKnopf.Content = verbunden ? "Trennen" : "Mit OBS verbinden";
        RegieBedienung.IsEnabled = verbunden;
        OverlayVerbindungZeigen();
        RegieKnoepfeZeigen();
        PruefListeZeigen();
    }

    private void RegieMelden(string zeile)
    {
        if (RegieProtokoll is null)
            return;
        // The line is translated here, so callers may pass either raw or already translated text.
        string eintrag = $"{DateTime.Now:HH:mm:ss}  {Sprache.T(zeile)}{Environment.NewLine}";
        RegieProtokoll.AppendText(eintrag);
        RegieProtokoll.ScrollToEnd();
        // The daily file's name comes from the current date. Logging never throws, and a failed
        // write only loses the line on disk.
        try
        {
            string ordner = Ablage.Datei("Protokolle");
            Directory.CreateDirectory(ordner);
            File.AppendAllText(Path.Combine(ordner, $"regie-{DateTime.Now:yyyy-MM-dd}.txt"), eintrag);
        }
        catch (Exception)
        {
        }
    }

    private async void RegieVerbinden_Click(object sender, RoutedEventArgs e)
    {
        if (_obs?.Verbunden == true)
            await RegieTrennenAsync("Getrennt.");
        else
            await RegieVerbindenAsync();
    }

    private async Task<bool> RegieVerbindenAsync(bool leise = false)
    {
        if (_obs?.Verbunden == true)
            return true;
        // A second connect attempt during a running one returns false straight away instead of
        // opening another connection. The flag is always reset in finally.
        if (_verbindetGerade)
            return false;
        _verbindetGerade = true;
        try
        {
            return await RegieVerbindenKernAsync(leise);
        }
        finally
        {
            _verbindetGerade = false;
        }
    }
}
