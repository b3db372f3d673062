using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        private async Task RegieZweitausgaengeLadenAsync()
        {
            if (_obs == null) return;
            _zweitausgaenge.Clear();
            try
            {
                // Steht OBS auf dem fremden Profil, werden die Ausgänge nicht
                // gelesen — ein Treffer gehörte nicht zu dieser Sendung.
                var profil = FremdesProfil;
                // The fallback is the foreign profile itself, so if the profile query throws, the
                // outputs are treated as foreign and not read.
                try { profil = (await _obs.ProfileAsync()).Item1; }
                catch (Exception) { }
                var fremd = string.Equals(profil.Trim(), FremdesProfil,
                    StringComparison.OrdinalIgnoreCase);

                // On the foreign profile the list stays empty, so the box below is cleared and
                // disabled rather than offering outputs of another broadcast.
                var alle = fremd
                    ? new List<Regie.Ausgang>()
                    : await _obs.AusgaengeAsync();
                foreach (var a in alle.Where(Regie.ObsVerbindung.IstZweitausgang))
                    _zweitausgaenge.Add(a);

                // Genau eine Zeile je geändertem Bestand: der Abgleich läuft
                // alle paar Sekunden, die Liste aber nur bei neuen Ausgängen.
                var bericht = string.Join(", ", alle.Select(a =>
                    $"{a.Name} ({(a.Art.Length > 0 ? a.Art : "?")}"
                    + $"{(a.Aktiv ? Sprachen.Sprache.T(", läuft") : string.Empty)})"));
                // On the foreign profile nothing is reported and _ausgaengeGemeldet keeps its old
                // text, so after switching back the same list is reported once again.
                if (!fremd && bericht != _ausgaengeGemeldet)
                {
                    _ausgaengeGemeldet = bericht;
                    RegieMelden(Sprachen.Sprache.T("OBS-Ausgänge: {0}", bericht.Length > 0 ? bericht : Sprachen.Sprache.T("(keine)"))
                        + (_zweitausgaenge.Count == 0
                            ? Sprachen.Sprache.T(" — kein zweiter Ausgang für YouTube (obs-multi-rtmp einrichten).")
                            : ZweitausgangVorschlag() == null
                                ? Sprachen.Sprache.T(" — keiner heisst «YouTube»: unter «Technik» den YouTube-Ausgang wählen.")
                                : string.Empty));
                }
            }
            catch (Exception ex)
            {
                // A failure here is only reported; the box is still refilled from whatever
                // _zweitausgaenge holds, which after Clear is empty or partly filled.
                RegieMelden(Sprachen.Sprache.T("Ausgänge: {0}", ex.Message));
            }

            // The flag makes RegieZweitausgang_Changed ignore the selection events raised by
            // clearing and refilling the box, so a refill never overwrites the saved choice in the
            // settings.
            _zweitausgangWirdGesetzt = true;
            try
            {
                RegieZweitausgangBox.Items.Clear();
                foreach (var a in _zweitausgaenge) RegieZweitausgangBox.Items.Add(a.Name);
                // If no suggestion exists the selection becomes null and nothing is chosen.
                RegieZweitausgangBox.SelectedItem = ZweitausgangVorschlag();
                // With no outputs the box is disabled, so the operator cannot pick a stale name.
                RegieZweitausgangBox.IsEnabled = _zweitausgaenge.Count > 0;
            }
            finally { _zweitausgangWirdGesetzt = false; }
        }

        private void RegieZweitausgang_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Besides refills, a null selection or a non-string item is ignored, so clearing the
            // box never erases the setting.
            if (_zweitausgangWirdGesetzt || RegieZweitausgangBox.SelectedItem is not string name) return;
            _einstellungen.RegieZweitausgang = name;
            // The setting is always kept in memory but only written to disk when the current state
            // allows saving.
            if (_stand.DarfSpeichern) Settings.EinstellungenSpeicher.Speichern(_einstellungen);
        }

        private async void RegieZweitausgang_Click(object sender, RoutedEventArgs e)
        {
            if (_obs == null) return;
            var name = ZweitausgangName;
            if (name == null)
            {
                Melden("OBS meldet keinen Plugin-Ausgang. In OBS obs-multi-rtmp installieren und ein Ziel „YouTube“ anlegen — dann erscheint es hier.");
                return;
            }
            try
            {
                // One button toggles: the output's current state decides whether it is stopped or
                // started.
                if (await _obs.AusgangAktivAsync(name))
                {
                    await _obs.AusgangStoppenAsync(name);
                    RegieMelden(Sprachen.Sprache.T("Zweitausgang „{0}“ gestoppt.", name));
                }
                else
                {
                    await _obs.AusgangStartenAsync(name);
                    RegieMelden(Sprachen.Sprache.T("Zweitausgang „{0}“ gestartet.", name));
                }
                // The state display is refreshed only after a successful toggle; on failure it
                // keeps the old state.
                await RegieStandAsync();
            }
            catch (Exception ex)
            {
                Fehler("Zweitausgang", ex);
            }
        }

        /// <summary>
        /// Prüft den YouTube-Ausgang kurz nach dem Start des Streams, startet ihn
        /// nötigenfalls selbst und meldet, ob er danach läuft.
        /// </summary>
        private async Task ZweitausgangNachStartAsync()
        {
            if (_obs == null) return;
            var name = ZweitausgangName;
            if (name == null)
            {
                RegieMelden("Zweitausgang: OBS meldet keinen Plugin-Ausgang (obs-multi-rtmp einrichten).");
                return;
            }
            try
            {
                // Waits 1.5 s so an output set to start with the stream has had time to come up
                // before it is checked.
                await Task.Delay(1500);
                if (await _obs.AusgangAktivAsync(name))
                {
                    RegieMelden(Sprachen.Sprache.T("Zweitausgang „{0}“ läuft (mit dem Stream gestartet).", name));
                    return;
                }
                // Starting is only attempted when the output is not already running, so a running
                // output is never started twice.
                await _obs.AusgangStartenAsync(name);
                // The second check follows 3 s after the start command; if it still reports not
                // running, the message points to the start-with-stream option of the plugin
                // target.
                await Task.Delay(3000);
                var laeuft = await _obs.AusgangAktivAsync(name);
                RegieMelden(laeuft
                    ? Sprachen.Sprache.T("YouTube-Ausgang „{0}“ gestartet.", name)
                    : Sprachen.Sprache.T("⚠ YouTube-Ausgang „{0}“ läuft nach dem Startbefehl nicht — in obs-multi-rtmp beim Ziel «Sync start» (mit dem Stream starten) einschalten.", name));
            }
            catch (Exception ex)
            {
                RegieMelden(Sprachen.Sprache.T("Zweitausgang: {0}", ex.Message));
            }
        }

        private async void RegieClip_Click(object sender, RoutedEventArgs e)
        {
            await ClipSichernAsync();
        }

        private async void RegiePufferStarten_Click(object sender, RoutedEventArgs e)
        {
            if (_obs == null) return;
            try
            {
                await _obs.WiederholungspufferStartenAsync();
                RegieMelden("Wiederholungspuffer gestartet.");
                await RegieStandAsync();
            }
            catch (Exception ex)
            {
                Fehler("Wiederholungspuffer", ex);
            }
        }

        private async Task SammlungenLesenAsync(Regie.ObsVerbindung obs, System.Threading.CancellationToken ct)
        {
            var (aktiv, liste) = await obs.SzenensammlungenAsync(ct);
            _sammlungAktiv = aktiv;
            _sammlungen.Clear();
            _sammlungen.AddRange(liste);
            SammlungsauswahlFuellen();
        }

        private void SammlungsauswahlFuellen()
        {
            if (OverlaySammlung == null) return;
            var text = OverlaySammlung.Text;
            // Clearing the items can reset the typed text, so the text is saved before and
            // restored after, keeping the operator's entry.
            OverlaySammlung.Items.Clear();
            foreach (var s in _sammlungen) OverlaySammlung.Items.Add(s);
            OverlaySammlung.Text = text;
            SammlungshinweisZeigen();
        }

        /// <summary>
        /// Sagt knapp, was beim Vorbereiten eines Termins mit der Sammlung geschieht.
        /// </summary>
        private void SammlungshinweisZeigen()
        {
            if (SammlungHinweis == null) return;
            var gewuenscht = OverlaySammlung?.Text?.Trim() ?? string.Empty;
            // With neither known collections nor a typed name, the hint is blanked instead of
            // warning about a missing link.
            if (_sammlungen.Count == 0 && gewuenscht.Length == 0)
            {
                SammlungHinweisZeigen(string.Empty, null);
                return;   // ohne Sammlungen gibt es hier nichts zu sagen
            }
            // The last argument is passed as false here; the result decides only the hint text,
            // nothing is switched.
            var auftrag = Einrichtung.Sammlungsplan.Auftrag(gewuenscht, _sammlungAktiv, _sammlungen, false);
            switch (auftrag.Schritt)
            {
                case Einrichtung.Sammlungsschritt.Unverknuepft:
                    SammlungHinweisZeigen("⚠ Keine Szenensammlung verknüpft", auftrag.Grund);
                    break;
                case Einrichtung.Sammlungsschritt.Nichts:
                    SammlungHinweisZeigen(Sprachen.Sprache.T("✓ «{0}» ist offen", auftrag.Sammlung),
                        "Beim Vorbereiten eines Termins ist nichts zu tun.");
                    break;
                case Einrichtung.Sammlungsschritt.Wechseln:
                    SammlungHinweisZeigen("→ «" + auftrag.Sammlung + "»",
                        Sprachen.Sprache.T("Beim Vorbereiten eines Termins wird zu «{0}» gewechselt.", auftrag.Sammlung));
                    break;
                case Einrichtung.Sammlungsschritt.Anlegen:
                    SammlungHinweisZeigen(Sprachen.Sprache.T("⚠ «{0}» fehlt in OBS", auftrag.Sammlung), auftrag.Grund);
                    break;
                default:
                    SammlungHinweisZeigen(auftrag.Grund, null);
                    break;
            }
        }

        /// <summary>
        /// Legt für ein Design ohne eigene Sammlung den naheliegenden Namen in den
        /// Vorschlag — nur Vorschlag, das Speichern entscheidet.
        /// </summary>
        private void SammlungVorschlagen(Overlay.Overlaydesign d)
        {
            // A design that already names its own collection is never overwritten by a suggestion.
            if (OverlaySammlung == null || d.Szenensammlung.Trim().Length > 0) return;
            if (_sammlungen.Count == 0) return;   // OBS nennt noch nichts zum Übernehmen
            var naheliegend = Einrichtung.Sammlungsplan.Naheliegende(d.Name, _sammlungen);
            // An empty result means no collection fits the design name, so the field stays as it
            // is.
            if (naheliegend.Length == 0) return;
            OverlaySammlung.Text = naheliegend;
            Melden(Sprachen.Sprache.T("Vorschlag: «{0}» gehört wohl zu «{1}». Wenn das stimmt, Design speichern.", d.Name, naheliegend));
        }

        /// <summary>
        /// Baut die Szenensammlung aus dem Design. Immer nur ein Bau zur selben
        /// Zeit; ein laufender Abgleich mit OBS wird bis zu 20 s abgewartet.
        /// </summary>
        private async Task<bool> SammlungAufbauenAsync(Overlay.Overlaydesign design, string name,
            bool dazu = false, bool speichern = true)
        {
            // A second build while one runs is refused with a message and returns false, not
            // queued.
            if (_sammlungBautGerade)
            {
                Melden(Sprachen.Sprache.T("Es wird gerade eine Szenensammlung gebaut — «{0}» danach noch einmal.", name));
                return false;
            }
            // The flag is set before the first await, so a click arriving during the wait is
            // already refused; finally clears it even if the build throws.
            _sammlungBautGerade = true;
            try
            {
                // Erst den laufenden Abgleich mit OBS abwarten, höchstens 20 s.
                for (var s = 0; s < 40 && (_designAbgleichLaeuft || _kameraAbgleichLaeuft); s++)
                    await Task.Delay(500);
                // After 40 waits of 500 ms, that is 20 s, the build proceeds anyway with a warning
                // rather than blocking forever.
                if (_designAbgleichLaeuft || _kameraAbgleichLaeuft)
                    RegieMelden(Sprachen.Sprache.T("⚠ Der Abgleich mit OBS läuft seit 20 s — der Bau beginnt trotzdem."));
                return await SammlungBauenAsync(design, name, dazu, speichern);
            }
            finally
            {
                _sammlungBautGerade = false;
            }
        }
    }
}
