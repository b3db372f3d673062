using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        private void FensterwacheEinrichten()
        {
            _fensterwacheTakt.Tick += async (_, _) =>
            {
                // Each tick is skipped while no broadcast is set or while the end, the wrap-up or
                // a multi-game switch is running, so the watch never competes with those steps for
                // the captures.
                if (_sendung is not { } termin || _endeLaeuft || _abschlussLaeuft || _mehrspielWechselLaeuft)
                    return;
                await FensterVomTerminAsync(termin, CancellationToken.None);
            };
            _fensterwacheTakt.Start();
        }

        /// <summary>Das laufende Spiel: bei mehreren Spielen das des aktuellen Abschnitts, sonst das Spiel des Termins.</summary>
        private string LaufendesSpiel(Streamtermin t)
            => Mehrspiel.Ist(t) ? Mehrspiel.Abschnitte(t)[Math.Clamp(_mehrspielNr, 0, Mehrspiel.Abschnitte(t).Count - 1)].Spiel : t.Spiel;

        /// <summary>Die Fensterwache: die Bildquellen des Designs, die ein Fenster zeigen, auf das Fenster des laufenden Spiels
        /// einstellen. Ein Wechsel von Termin, Design oder Spiel gibt alle Merker frei.</summary>
        private async Task FensterVomTerminAsync(Streamtermin t, CancellationToken ct)
        {
            // The running flag keeps ticks from overlapping: a tick that arrives while the
            // previous pass still awaits OBS returns at once.
            if (_fensterwacheLaeuft || _obs is not { Verbunden: true } obs || DesignFuer(t) is not { } d)
                return;
            var spiel = LaufendesSpiel(t).Trim();
            // Broadcast id, design name and trimmed game together form the key; when any of them
            // changes, all remembered assignments are dropped and every capture is checked again.
            var kennungen = $"{t.Kennung}|{d.Name}|{spiel}";
            if (kennungen != _fensterwacheFuer) { _fensterwacheFuer = kennungen; _fensterGesetzt.Clear(); }
            _fensterwacheLaeuft = true;
            try
            {
                // Window matching runs off the UI thread; without a game no window is matched.
                var fenster = await Task.Run(() => Bildquellen.FensterVomTermin(d, spiel)
                    .Select(b => (e: b.Quelle, kennung: b.Quelle.Quelle.Trim(), fenster: b.Fenster)).ToList(), ct);
                foreach (var bindung in fenster)
                {
                    if (bindung.fenster is null)
                    {
                        // An empty string marks "reported as missing", so the waiting message
                        // appears once per capture until a window is found or the key changes.
                        if (_fensterGesetzt.TryAdd(bindung.kennung, string.Empty))
                        {
                            var ohne = spiel.Length == 0
                                ? Sprache.T("«{0}»: Der Termin hat kein Spiel — die Bildquelle bleibt ohne Fenster.", bindung.kennung)
                                : Sprache.T("«{0}» wartet auf {1} — das Fenster wird eingestellt, sobald es läuft.", bindung.kennung, spiel);
                            RegieMelden(ohne); Melden(ohne);
                        }
                    }
                    else if (!_fensterGesetzt.TryGetValue(bindung.kennung, out var letzte) || !string.Equals(letzte, bindung.fenster.Kennung, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            await obs.FensterSetzenAsync(bindung.kennung, Bildquellen.Art(bindung.e), bindung.fenster.Kennung, ct);
                            _fensterGesetzt[bindung.kennung] = bindung.fenster.Kennung;
                            RegieMelden(Sprache.T("«{0}»: Fenster vom Termin — «{1}» ({2}).", bindung.kennung, bindung.fenster.Titel, bindung.fenster.Programm));
                            Melden(Sprache.T("«{0}» zeigt jetzt {1}.", bindung.kennung, spiel));
                        }
                        catch (ObsFehler fehler)
                        {
                            RegieMelden(Sprache.T("«{0}»: Fenster einstellen ging nicht — {1}", bindung.kennung, fehler.Message));
                            // A failure is recorded as if it had been set, so the same window is
                            // not retried every second; a different window or a new key tries
                            // again.
                            _fensterGesetzt[bindung.kennung] = bindung.fenster.Kennung; // nicht im Sekundentakt neu versuchen
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception fehler) { RegieMelden(Sprache.T("Fenster vom Termin: {0}", fehler.Message)); }
            finally { _fensterwacheLaeuft = false; }
        }

        /// <summary>Den Bildschirm des Elements in OBS einstellen — aus den Bildschirmen, die die Quelle anbietet: steht er dort
        /// schon, bleibt alles; kennt OBS ihn nicht, nimmt OBS seinen ersten Bildschirm, und die Regie sagt es.</summary>
        private async Task BildschirmInObsAbgleichenAsync(ObsVerbindung obs, Designelement el, string quelle, CancellationToken ct)
        {
            try
            {
                var angebot = await obs.GeraeteAsync(quelle, "monitor_id", ct);
                // If the source offers no monitors there is nothing to compare or choose from.
                if (angebot.Count == 0) return;
                // A monitor already offered under the element's id, compared trimmed and without
                // case, is left as it is.
                if (el.Bildschirm.Trim().Length > 0 && angebot.Any(a => string.Equals(a.Kennung, el.Bildschirm.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return;
                var wert = Bildquellen.BildschirmInObs(el, angebot.Select(a => (a.Name, a.Kennung)));
                if (wert is null)
                {
                    // Only an element that named a monitor gets the warning; an empty choice
                    // silently leaves OBS with its first monitor.
                    if (el.Bildschirm.Trim().Length > 0)
                        RegieMelden(Sprache.T("⚠ «{0}»: «{1}» kennt OBS nicht — OBS nimmt seinen ersten Bildschirm. Am Element neu wählen.", quelle, el.Bildschirmname));
                    return;
                }
                await obs.BildschirmSetzenAsync(quelle, wert, ct);
                // The chosen value comes from the offer, so First finds it there.
                RegieMelden(Sprache.T("«{0}»: {1} — in OBS «{2}».", quelle, el.Bildschirmname, angebot.First(a => a.Kennung == wert).Name));
            }
            catch (ObsFehler fehler) { RegieMelden(Sprache.T("«{0}»: Bildschirm in OBS — {1}", quelle, fehler.Message)); }
        }
    }
}
