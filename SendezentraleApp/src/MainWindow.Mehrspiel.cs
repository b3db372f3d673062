using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Sendezentrale.Overlay;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// Freier Sendezustand: nach Ablauf (Designszene) wieder in die Zielszene schalten.
    private void FreiZurueckPlanen(Designszene s, string? zurueck)
    {
        // Stops any earlier return timer first, so only one pending return can exist and an older
        // one can never fire after a newer scene was chosen.
        _freiZurueck?.Stop();
        _freiZurueck = null;
        // Without a target name or with zero or negative seconds nothing is planned; the timer
        // stays null.
        if (zurueck is null || s.Sekunden <= 0) return;
        var name = s.Name.Trim();
        // Lookup order: the named scene with role "live", then the remembered "live" variant by
        // name, then the first scene with role "live". If none exists, no timer is set.
        var ziel = Liveszenen().FirstOrDefault(
                       x => Gleich(x.Name.Trim(), zurueck) && string.Equals(x.Rolle, "live", StringComparison.OrdinalIgnoreCase))
                   ?? Liveszenen().FirstOrDefault(x => Gleich(x.Name.Trim(), _variantenwahl.GetValueOrDefault("live") ?? string.Empty))
                   ?? Liveszenen().FirstOrDefault(x => string.Equals(x.Rolle, "live", StringComparison.OrdinalIgnoreCase));
        if (ziel is null) return;
        _freiZurueck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(s.Sekunden) };
        // The tick stops the timer before awaiting, so a slow scene switch cannot be triggered
        // twice by a second tick.
        _freiZurueck.Tick += async (_, _) =>
        {
            _freiZurueck?.Stop();
            // Switches back only if the timed scene is still active; if the operator switched
            // elsewhere meanwhile, the tick does nothing.
            if (Gleich(_aktiveSzene, name))
                await LiveszeneSchaltenAsync(ziel);
        };
        _freiZurueck.Start();
    }

    /// live, live/weiter, live/naechste, live/Nummer, live/Name
    private async Task<string> LiveBefehlAsync(string rest)
    {
        var szenen = Liveszenen();
        if (szenen.Count == 0) return Sendezentrale.Sprachen.Sprache.T("Keine Live-Szenen zum Umschalten (nur während der Sendung, ab zwei Szenen).");
        switch (rest)
        {
            case "":
            case "weiter":
            case "naechste":
                var varianten = szenen.Where(s => string.Equals(s.Rolle, "live", StringComparison.OrdinalIgnoreCase)).ToList();
                if (varianten.Count == 0) return Sendezentrale.Sprachen.Sprache.T("Keine Live-Varianten.");
                // FindIndex gives -1 when the active scene is not a live variant, so (-1 + 1) %
                // Count picks the first variant. With 3 variants and index 2, the next is (2 + 1)
                // % 3 = 0, wrapping to the start.
                var aktuell = varianten.FindIndex(s => Gleich(s.Name.Trim(), _aktiveSzene));
                return await LiveszeneSchaltenAsync(varianten[(aktuell + 1) % varianten.Count]);
        }
        // Numbers are 1-based over all live scenes, not only the "live" variants: with 4 scenes,
        // "live/4" picks szenen[3], and "live/0" or "live/5" fall through to the name lookup.
        if (int.TryParse(rest, out var nr) && nr >= 1 && nr <= szenen.Count)
            return await LiveszeneSchaltenAsync(szenen[nr - 1]);
        var nach = szenen.FirstOrDefault(s => Gleich(s.Name.Trim(), rest));
        if (nach is not null) return await LiveszeneSchaltenAsync(nach);
        return Sendezentrale.Sprachen.Sprache.T("Unbekannt: live/{0} (live/weiter, live/<Nummer>, live/<Name>)", rest);
    }

    // === Lizenz ===

    private void LizenzEinrichten()
    {
        // The event can fire off the UI thread, so the display is refreshed through the
        // dispatcher.
        _lizenz.Geaendert += () => Dispatcher.InvokeAsync(LizenzZeigen);
        LizenzZeigen();
    }
    private void LizenzZeigen()
    {
        // Guard for calls before the XAML elements exist.
        if (LizenzStand is null) return;
        var gueltig = _lizenz.Gueltig;
        LizenzStand.Text = _lizenz.Standtext;
        LizenzStand.Foreground = (Brush)FindResource(gueltig ? "AccentBrush" : "TextBrush");
        LizenzErklaerung.Visibility = Visibility.Collapsed;
        LizenzStand.ToolTip = gueltig
            ? "Die Sendezentrale ist freigeschaltet — die Datei liegt im Datenordner und bleibt bei Updates erhalten."
            : Sendezentrale.Sprachen.Sprache.T("Ohne Lizenz geht die Sendezentrale nicht auf Sendung und legt keine Szenensammlung in OBS an. Alles andere kannst du in Ruhe ausprobieren.") + " " + Sendezentrale.Sprachen.Sprache.T("49 CHF einmalig — keine Cloud, kein Abo.");
        LizenzKaufenKnopf.Visibility = gueltig ? Visibility.Collapsed : Visibility.Visible;
        LizenzEntfernenKnopf.Visibility = gueltig ? Visibility.Visible : Visibility.Collapsed;
        if (RegieLizenzHinweis is not null)
            RegieLizenzHinweis.Visibility = gueltig ? Visibility.Collapsed : Visibility.Visible;
        if (RegieStartKnopf is not null)
        {
            RegieStartKnopf.Content = gueltig ? "▶ START" : "▶ START — Lizenz fehlt";
            RegieStartKnopf.Opacity = gueltig ? 1 : 0.55;
            RegieStartKnopf.ToolTip = gueltig ? null
                : "Ohne Lizenz geht die Sendezentrale nicht auf Sendung. Ein Druck führt zu ⚙ Einstellungen → Lizenz.";
        }
    }

    /// Prüft die Lizenz: ohne gültige Lizenz wird die Funktion nicht ausgeführt, sondern gemeldet. Liefert dann false.
    private bool LizenzErlaubt(string was, bool leise = false)
    {
        // Returns true without any message when licensed; every gated action must check this
        // result and stop on false.
        if (_lizenz.Gueltig) return true;
        var text = Lizenzierung.Lizenz.Sperrmeldung(was);
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Keine Lizenz: {0} ausgelassen.", Sendezentrale.Sprachen.Sprache.T(was)));
        Melden(Sendezentrale.Sprachen.Sprache.T("{0} braucht eine Lizenz — ⚙ Einstellungen → Lizenz.", Sendezentrale.Sprachen.Sprache.T(was)));
        // Quiet mode only reports to the log and status line, for calls where a dialog would
        // interrupt, e.g. automated steps.
        if (!leise)
        {
            MessageBox.Show(this, text, Sendezentrale.Sprachen.Sprache.T("Lizenz"), MessageBoxButton.OK, MessageBoxImage.Information);
            SchrittZeigen(0, false);
        }
        return false;
    }

    private void LizenzEinlesen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Sendezentrale.Sprachen.Sprache.T("Lizenzdatei einlesen"),
            Filter = Sendezentrale.Sprachen.Sprache.T("Lizenzdatei (*.lizenz)|*.lizenz|Alle Dateien|*.*"),
            CheckFileExists = true,
            InitialDirectory = Dateiordner.Start("lizenz", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        };
        if (dialog.ShowDialog(this) != true) return;
        var result = _lizenz.Uebernehmen(dialog.FileName);
        // On failure the previous licence stays in force when it was valid; the message text
        // reflects that through _lizenz.Gueltig.
        if (result == Licensing.LicenseResult.Valid)
        {
            Melden(Sendezentrale.Sprachen.Sprache.T("Lizenz übernommen — {0}", Sendezentrale.Sprachen.Sprache.T(_lizenz.Standtext)));
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("Lizenz eingelesen: {0}", Sendezentrale.Sprachen.Sprache.T(_lizenz.Standtext)));
        }
        else
        {
            var text = Sendezentrale.Sprachen.Sprache.T(Licensing.LicenseVerifier.Describe(result));
            Melden(Sendezentrale.Sprachen.Sprache.T("Lizenz nicht übernommen: {0}", text));
            MessageBox.Show(this, text + "\n\n" + Sendezentrale.Sprachen.Sprache.T(_lizenz.Gueltig ? "Die Datei wurde nicht übernommen; die bisherige Lizenz gilt weiter." : "Die Datei wurde nicht übernommen.")
                          + "\n\n" + Sendezentrale.Sprachen.Sprache.T("Die richtige Datei heisst «….lizenz» und kam nach dem Kauf per E-Mail. Bei Fragen: die Bestellnummer aus der E-Mail nennen."),
                Sendezentrale.Sprachen.Sprache.T("Lizenz"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LizenzEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Sendezentrale.Sprachen.Sprache.T("Die Lizenz von diesem Rechner entfernen?\n\nDanach geht die Sendezentrale hier nicht mehr auf Sendung, bis die Datei wieder eingelesen wird. Die Datei selbst behältst du — sie ist deine Lizenz."),
                Sendezentrale.Sprachen.Sprache.T("Lizenz entfernen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _lizenz.Entfernen();
        Melden("Lizenz entfernt.");
    }

    private void LizenzKaufen_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is required so the address opens in the default browser instead of being
        // started as an executable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Kaufadresse) { UseShellExecute = true }); }
        catch (Exception ex) { Fehler("Kaufseite öffnen", ex); }
    }

    /// Im Takt prüfen, ob das nächste Spiel ansteht (Auto: gemeinsame Sammlung umstellen; von Hand: aufs
    /// «Nächstes Spiel» erinnern). Nichts tun, wenn mitten im Ablauf.
    private void MehrspielEinrichten()
    {
        _mehrspielTakt.Tick += async (_, _) => await MehrspielTaktAsync();
        _mehrspielTakt.Start();
    }

    /// Das Design eines Abschnitts: dessen Spiel kann ein anderes sein als der Termin-Titel (Vorspann, Liste).
    private static Streamtermin Abschnittstermin(Streamtermin t, int nr)
    {
        // The index is clamped into 0..Count-1, so a number past the end yields the last section:
        // with 3 sections, nr 5 gives index 2. An empty section list would make the upper bound -1
        // and fail.
        var a = Mehrspiel.Abschnitte(t)[Math.Clamp(nr, 0, Mehrspiel.Abschnitte(t).Count - 1)];
        // Works on a copy so the stored appointment keeps its own game and design; only the copy
        // carries the section's values.
        var x = t.Kopie();
        x.Spiel = a.Spiel;
        x.Design = a.Design;
        return x;
    }
    private Overlaydesign? AbschnittDesign(Streamtermin t, int nr) => Designzuordnung.Finden(Abschnittstermin(t, nr), Designs);

    /// Vor der Sendung: die Gemeinsamen Sammlungen der Spiele anlegen (automatischer Wechsel). Schlägt das fehl,
    /// fällt die Regie auf manuelles Wechseln (06/08) zurück.
    private async Task MehrspielVorbereitenAsync(Streamtermin t, CancellationToken ct)
    {
        MehrspielZuruecksetzen();
        if (!Mehrspiel.Ist(t)) return;
        // Change times are cleared and saved before every run, so the evaluation afterwards covers
        // only this broadcast.
        t.Mehrspiel.Wechselzeiten.Clear();   // Wechselauswertung je Durchlauf
        _datenbank.StreamSpeichern(t);
        var abschn = Mehrspiel.Abschnitte(t);
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Mehrere Spiele: {0} — Wechsel {1}, weiter {2}, Aufnahme {3}.",
            Mehrspiel.SpieleText(t), t.Mehrspiel.Wechsel == "auto" ? Sendezentrale.Sprachen.Sprache.T("automatisch (gemeinsame Sammlung)") : Sendezentrale.Sprachen.Sprache.T("von Hand (Erinnerung)"),
            t.Mehrspiel.Weiter == "knopf" ? Sendezentrale.Sprachen.Sprache.T("auf Knopfdruck") : Sendezentrale.Sprachen.Sprache.T("sobald das Spiel läuft"),
            t.Mehrspiel.AufnahmeDurchgehend ? Sendezentrale.Sprachen.Sprache.T("durchgehend mit Kapiteln") : Sendezentrale.Sprachen.Sprache.T("getrennt je Spiel")));
        // Manual mode builds nothing here; the reminders come from the periodic tick.
        if (t.Mehrspiel.Wechsel != "auto") return;           // von Hand: die Erinnerung im Takt
        var designs = abschn.Select(a => AbschnittDesign(t, a.Nummer)).ToList();
        // A single section without a design stops the shared collection; all sections then switch
        // by hand.
        if (designs.Any(d => d is null))
        {
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Gemeinsame Sammlung: Zu einem Spiel fehlt das Design — es wird von Hand gewechselt (Sammlung wechseln)."));
            return;
        }
        var name = Mehrspieldesigns.Sammlung(designs!, "SZ_");
        var kopien = new List<Overlaydesign>();
        // Each copy gets its index and the list built so far, so later copies can take the earlier
        // ones into account.
        foreach (var (d, i) in designs!.Select((d, i) => (d, i)))
            kopien.Add(Mehrspieldesigns.Kopie(d!, i, name, kopien));
        Schritt("Gemeinsame Sammlung bauen …");
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("=== Gemeinsame Sammlung «{0}» für {1} ===", name, Mehrspiel.SpieleText(t)));
        // Only the first copy is built with false; the following ones are added with true. The
        // loop stops at the first failure.
        var ok = await SammlungAufbauenAsync(kopien[0], name, false);
        for (var i = 1; ok && i < kopien.Count; i++)
            ok = await SammlungAufbauenAsync(kopien[i], name, true);
        if (!ok)
        {
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Die gemeinsame Sammlung liess sich nicht bauen — es wird von Hand gewechselt (Sammlung wechseln)."));
            return;
        }
        // Copies are stored only after every build succeeded; otherwise _mehrspielKopien stays
        // null and the tick falls back to reminders.
        _mehrspielKopien = kopien;
        _mehrspielDesign = kopien[0];
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Gemeinsame Sammlung steht: {0}.", string.Join(" · ", kopien.Select(k => k.Name))));
    }

    private void MehrspielZuruecksetzen()
    {
        _mehrspielNr = 0;
        _mehrspielKopien = null;
        _mehrspielDesign = null;
        _wechselText = string.Empty;
        _mehrspielWechselLaeuft = false;
        _mehrspielWartet = false;
        _mehrspielErinnert.Clear();
        MehrspielKnopfZeigen();
    }

    private async Task MehrspielTaktAsync()
    {
        var t = _sendung;
        // Does nothing while a run, ending, wrap-up or change is in progress, so a change can
        // never overlap those steps.
        if (t is null || !Mehrspiel.Ist(t) || _ablaufLaeuft || _endeLaeuft || _abschlussLaeuft || _mehrspielWechselLaeuft)
        {
            MehrspielKnopfZeigen();
            return;
        }
        var abschn = Mehrspiel.Abschnitte(t);
        // Pause vor dem Weiter: beim Wechsel (Erkennung) wird erkannt ODER mit «Weiter» gegangen
        if (_mehrspielWartet)
        {
            if (t.Mehrspiel.Weiter == "erkennung" && SpielLaeuft(abschn[_mehrspielNr].Spiel))
                await MehrspielWeiterAsync("das Spiel läuft");
            return;
        }
        // After the last section there is nothing to switch to or remind of.
        if (_mehrspielNr + 1 >= abschn.Count) return;        // letzter Abschnitt
        var naechster = abschn[_mehrspielNr + 1];
        var jetzt = DateTime.Now;
        if (t.Mehrspiel.Wechsel == "auto" && _mehrspielKopien is not null)
        {
            if (jetzt >= naechster.Beginn) await MehrspielWechselnAsync(naechster.Nummer, "zur geplanten Zeit");
            return;
        }
        // Von Hand: erinnern
        if (jetzt >= naechster.Beginn.AddMinutes(-5) && _mehrspielErinnert.Add($"{naechster.Nummer}:5"))
            Melden(Sendezentrale.Sprachen.Sprache.T("In 5 Minuten: {0} — «Nächstes Spiel» in 03 Senden (oder Stream Deck «Weiter»).", naechster.Spiel));
        if (jetzt >= naechster.Beginn && _mehrspielErinnert.Add($"{naechster.Nummer}:0"))
        {
            Melden(Sendezentrale.Sprachen.Sprache.T("Zeit für {0} — «Nächstes Spiel» drücken.", naechster.Spiel));
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("Erinnerung: Zeit für {0} ({1:HH:mm}).", naechster.Spiel, naechster.Beginn));
        }
        MehrspielKnopfZeigen();
    }

    private static bool SpielLaeuft(string spiel)
    {
        // Uses the cached game list and refreshes it only when it is empty.
        var treffer = (Spiele.Spielevorrat.Alle.Count > 0 ? Spiele.Spielevorrat.Alle : Spiele.Spielevorrat.Erneuern()).Where(s => Spiele.Spielekatalog.NamenPassen(s.Name, spiel)).ToList();
        return treffer.Count > 0 && Spiele.Spielekatalog.Laufendes(treffer) is not null;
    }

    /// «Nächstes Spiel»-Knopf: zum folgenden Spiel wechseln (beim Wechsel auto vorzeitig) oder die Pause beenden.
    private async Task MehrspielKnopfAsync()
    {
        var t = _sendung;
        if (t is null || !Mehrspiel.Ist(t)) { Melden("Dieser Termin hat nur ein Spiel."); return; }
        if (_mehrspielWechselLaeuft) { Melden("Der Wechsel läuft gerade."); return; }
        // While paused after a change, the button ends the pause instead of jumping another
        // section ahead.
        if (_mehrspielWartet) { await MehrspielWeiterAsync("von Hand"); return; }
        var abschn = Mehrspiel.Abschnitte(t);
        if (_mehrspielNr + 1 >= abschn.Count) { Melden("Das war das letzte Spiel dieses Termins."); return; }
        await MehrspielWechselnAsync(_mehrspielNr + 1, "von Hand");
    }

    /// Wechsel zu Abschnitt <paramref name="nr"/>: Design schalten (Sammlung), Twitch umstellen, Protokoll je Wechsel
    /// schreiben, danach (falls eingestellt) pausieren bis zum «Weiter».
    private async Task MehrspielWechselnAsync(int nr, string grund)
    {
        // Without a broadcast, OBS connection or current style, nothing happens and no flag is
        // set.
        if (_sendung is not { } t || _obs is null || _sendungStil is not { } altStil) return;
        var abschn = Mehrspiel.Abschnitte(t);
        var ziel = abschn[nr];
        // Set before the first await; the tick and the button check it so no second change starts,
        // and finally always clears it.
        _mehrspielWechselLaeuft = true;
        MehrspielKnopfZeigen();
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("=== Wechsel zu {0} ({1}) ===", ziel.Spiel, Sendezentrale.Sprachen.Sprache.T(grund)));
        var aufnahmeGestoppt = false;
        try
        {
            _wechselText = Sendezentrale.Sprachen.Sprache.Z("Gleich geht's weiter mit {0}", new object[] { ziel.Spiel });
            if (altStil.Pausenszene.Trim().Length > 0)
                await _obs.SzeneSetzenAsync(altStil.Pausenszene.Trim());
            Schritt(Sendezentrale.Sprachen.Sprache.T("Wechsel-Pause — gleich {0} …", ziel.Spiel));
            var durchgehend = t.Mehrspiel.AufnahmeDurchgehend;
            // Teil abschliessen (OBS schreibt ihn) — bis zu 10 s warten, bis die Aufnahme steht
            var aufnahmeLief = (await _obs.AufnahmeStandAsync()).Aktiv;
            if (!durchgehend && aufnahmeLief)
            {
                try
                {
                    await _obs.AufnahmeStoppenAsync();
                    aufnahmeGestoppt = true;
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Aufnahme von {0} geschlossen.", abschn[_mehrspielNr].Spiel));
                    var frist = DateTime.Now.AddSeconds(10);
                    // Polls every 500 ms for up to 10 s until OBS has closed the old file;
                    // afterwards the new one starts anyway, with a warning.
                    while (DateTime.Now < frist && (await _obs.AufnahmeStandAsync()).Aktiv)
                        await Task.Delay(500);
                    if ((await _obs.AufnahmeStandAsync()).Aktiv)
                        RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Die alte Aufnahme steht nach 10 s noch nicht — die neue startet trotzdem."));
                }
                catch (Exception ex) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("Aufnahme schliessen: {0}", ex.Message)); }
            }
            // Design + Szenen: die fertigen Kopien (Sammlung) oder von Hand (Sammlung wechseln)
            Streamstil neuStil;
            // Guards against a number past the prepared copies; then the manual path is taken.
            if (_mehrspielKopien is { } kopien && nr < kopien.Count)
            {
                _mehrspielDesign = kopien[nr];
                neuStil = StilFuer(t);
            }
            else
            {
                // Pause before the manual switch so the pause scene is already showing when the
                // collection changes.
                await Task.Delay(TimeSpan.FromSeconds(3));
                _mehrspielDesign = AbschnittDesign(t, nr);
                neuStil = StilFuer(t);
                if (_mehrspielDesign?.Szenensammlung.Trim().Length > 0)
                {
                    // Mitte der Sendung: die Sammlung direkt wechseln (kurze Schwarzblende).
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Szenensammlung: wechsle mitten in der Sendung zu «{0}» (kurze Schwarzblende).", _mehrspielDesign.Szenensammlung));
                    // The 2 s wait gives OBS time to load the new collection before styles and
                    // sources are applied.
                    try { await _obs.SammlungWechselnAsync(_mehrspielDesign.Szenensammlung.Trim()); await Task.Delay(TimeSpan.FromSeconds(2)); }
                    catch (Exception ex) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Sammlung wechseln: {0}", ex.Message)); }
                }
                neuStil = await StilAnObsAsync(neuStil);
                try { if (_mehrspielDesign is not null) await VideoquellenBauenAsync(_mehrspielDesign, CancellationToken.None, neuStil.Name); }
                catch (Exception ex) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("Videoquellen: {0}", ex.Message)); }
                await VideoquellenSchaltenAsync(neuStil, CancellationToken.None);
                await OverlayFuerSendungAsync(t, neuStil, CancellationToken.None);
            }
            // Section number and style update even when partial steps failed, so the next change
            // continues from here.
            _mehrspielNr = nr;
            _sendungStil = neuStil;
            t.Mehrspiel.Wechselzeiten.Add(DateTime.Now);   // Wechselauswertung nach der Sendung
            _datenbank.StreamSpeichern(t);
            // Pausenszene bis zum Weiter
            if (neuStil.Pausenszene.Trim().Length > 0)
                await _obs.SzeneSetzenAsync(neuStil.Pausenszene.Trim());
            // Twitch umstellen + Markierung (nur bei Auftritt; bei Reine Aufnahme kein Twitch)
            try
            {
                var twitch = Twitch;
                if (twitch.Angemeldet && !t.NurAufnahme)
                {
                    // Runs off the UI thread with the section's copy, so the category follows the
                    // section's game, not the appointment title.
                    await Task.Run(() => twitch.SendungVorbereitenAsync(Abschnittstermin(t, nr)));
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Twitch: Kategorie «{0}».", ziel.Spiel));
                    try { await twitch.MarkerSetzenAsync(ziel.Spiel); }
                    catch { /* Markierung ist freiwillig */ }
                }
            }
            catch (Exception ex) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("Twitch umstellen: {0}", ex.Message)); }
            // Neue Datei (geteilte Aufnahme) — Kapitel, wenn eine Aufnahme durchlaeuft
            if (!durchgehend && aufnahmeLief)
            {
                // A short wait between stopping and starting so OBS writes a separate new file.
                await Task.Delay(TimeSpan.FromSeconds(1));
                aufnahmeGestoppt = false;
                try
                {
                    await _obs.AufnahmeStartenAsync();
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Aufnahme von {0} gestartet.", ziel.Spiel));
                }
                catch (Exception ex) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Neue Aufnahme: {0}", ex.Message)); }
            }
            else if (durchgehend && aufnahmeLief)
            {
                try
                {
                    await _obs.KapitelSetzenAsync(ziel.Spiel);
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Kapitel «{0}» in der Aufnahme.", ziel.Spiel));
                }
                catch (Exception ex)
                {
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Kapitel in OBS nicht möglich ({0}) — es steht trotzdem in der YouTube-Beschreibung.", ex.Message));
                }
            }
            // Pausing is set only after a complete change; an exception skips it and the broadcast
            // stays unpaused.
            _mehrspielWartet = true;
            Melden(t.Mehrspiel.Weiter == "knopf"
                ? Sendezentrale.Sprachen.Sprache.T("Wechsel-Pause — weiter mit «Weiter», sobald {0} bereit ist.", ziel.Spiel)
                : Sendezentrale.Sprachen.Sprache.T("Wechsel-Pause — geht weiter, sobald {0} läuft (oder «Weiter»).", ziel.Spiel));
        }
        catch (Exception ex)
        {
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Wechsel: {0}", ex.Message));
            if (aufnahmeGestoppt)
            {
                try
                {
                    await _obs.AufnahmeStartenAsync();
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Aufnahme von {0} gestartet.", ziel.Spiel));
                }
                catch (Exception ex2) { RegieMelden(Sendezentrale.Sprachen.Sprache.T("⚠ Neue Aufnahme: {0}", ex2.Message)); }
            }
        }
        finally
        {
            _mehrspielWechselLaeuft = false;
            MehrspielKnopfZeigen();
        }
    }
}
