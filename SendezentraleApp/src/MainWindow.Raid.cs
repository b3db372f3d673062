using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Shorts;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        private void ChatTeamEinhaengen()
        {
            // Attaching only when the chat instance changes keeps one handler per connection;
            // attaching twice would answer every command twice.
            if (_twitchchat == null || _teamChat == _twitchchat)
            {
                return;
            }
            _teamChat = _twitchchat;
            // The handler runs on the chat thread; all state is read and written inside the
            // dispatcher call rather than here.
            _twitchchat.Neu += delegate (Chatnachricht n)
            {
                if (Partner.IstTeambefehl(n.Text))
                {
                    base.Dispatcher.InvokeAsync(async delegate
                    {
                        // The 30-second gap since the last answer is checked on the UI thread, so
                        // a burst of team commands in chat triggers at most one reply per window,
                        // whoever sends it.
                        if (LaufendePartner is Partnerplan laufendePartner && laufendePartner.TeamImChat && DateTime.Now - _teamAntwortAm >= TimeSpan.FromSeconds(30.0))
                        {
                            // The timestamp is set before the await, so commands arriving while
                            // the send is still running are also held back.
                            _teamAntwortAm = DateTime.Now;
                            await TeamImChatAsync(laufendePartner, n.Name);
                        }
                    });
                }
            };
        }

        private async Task TeamImChatAsync(Partnerplan plan, string anlass)
        {
            string text = Partner.Chattext(plan);
            // An empty text means the plan has nothing to post; nothing is sent while logged out
            // of Twitch.
            if (text.Length == 0 || !Twitch.Angemeldet)
            {
                return;
            }
            try
            {
                await Twitch.ChatSendenAsync(text);
                RegieMelden(Sprache.T("Chat ({0}): {1}", anlass, text));
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is TwitchFehler || ex is InvalidOperationException)
            {
                RegieMelden(Sprache.T("«!team» ging nicht: {0} — einmal bei Twitch neu anmelden (⚙ Einstellungen → Leitstand → «Bei Twitch neu anmelden …»).", ex.Message));
            }
        }

        /// <summary>
        /// Asks the local dashboard whether a team race is running with another driver. It returns
        /// true only when "rennen" is true, "ich" is not true and "fahrer" is a non-empty string.
        /// </summary>
        private static async Task<bool> KollegeFaehrtAsync()
        {
            // Both loopback spellings are tried because the endpoint may answer on only one of
            // them; a connection or parse failure moves on to the next address.
            foreach (string adresse in new string[2] { "127.0.0.1", "localhost" })
            {
                try
                {
                    using JsonDocument json = JsonDocument.Parse(await SimdashHttp.GetStringAsync("http://" + adresse + ":8397/block/teamauto"));
                    JsonElement wert = json.RootElement;
                    // A reply that is not a JSON object counts as a definite "no", without trying
                    // the second address.
                    if (wert.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }
                    bool faehrt = wert.TryGetProperty("rennen", out var rennen) && rennen.ValueKind == JsonValueKind.True;
                    bool ichFahr = wert.TryGetProperty("ich", out var ich) && ich.ValueKind == JsonValueKind.True;
                    // A "fahrer" value that is not a string makes GetString throw
                    // InvalidOperationException, which the catch below treats like an unreachable
                    // address.
                    string fahrer = ((!wert.TryGetProperty("fahrer", out var f)) ? string.Empty : (f.GetString() ?? string.Empty));
                    return faehrt && !ichFahr && fahrer.Length > 0;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is InvalidOperationException)
                {
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Cycles the manual override null → true → false → null, so three presses bring it back to
        /// automatic. It returns the label for the new state.
        /// </summary>
        private string PartnerbildUmschalten()
        {
            bool? vonHand = _partnerbildVonHand;
            _partnerbildVonHand = (!vonHand.HasValue ? true : vonHand == true ? false : null);
            vonHand = _partnerbildVonHand;
            return (!vonHand.HasValue) ? Sprache.T("Partnerbild automatisch (SimDash)") : ((vonHand == true) ? Sprache.T("Partnerbild an") : Sprache.T("Partnerbild aus"));
        }

        /// <summary>
        /// Builds the overlay rows: the own channel first (only when a Twitch user is set), then
        /// each partner. "Live" means the channel appeared in the last live lookup. Without a
        /// running partner plan both parts are empty.
        /// </summary>
        private (IReadOnlyList<object> Kanaele, string Bild) GemeinsamOverlay()
        {
            Partnerplan plan = LaufendePartner;
            if (plan == null)
            {
                return (Array.Empty<object>(), string.Empty);
            }
            string kanalname = Twitchchat.Kanalname(_einstellungen.TwitchBenutzer);
            List<object> list = new List<object>();
            if (kanalname.Length > 0)
            {
                list.Add(new { Kanal = kanalname, Live = _streamAktiv, Ich = true, Bild = false });
            }
            foreach (Partnerkanal item in Partner.Kanaele(plan, kanalname))
            {
                list.Add(new
                {
                    Kanal = item.Kanal,
                    Live = _partnerLive.ContainsKey(item.Kanal),
                    Ich = false,
                    Bild = (item.Kanal == _partnerbild)
                });
            }
            // The image channel is returned even when it is not among the listed partners.
            return (list, (_partnerbild));
        }

        /// <summary>
        /// Called when the stream ends. It raids at most once, and only with a partner plan, raid
        /// enabled and a Twitch login.
        /// </summary>
        private async Task RaidAmEndeAsync()
        {
            if (_raidGestartet || !(LaufendePartner is Partnerplan plan) || !plan.Raid || !Twitch.Angemeldet)
            {
                return;
            }
            try
            {
                // The live lookup is stored in the field, so the overlay also sees the fresh
                // state; on failure the old map stays and no raid happens.
                _partnerLive = await Twitch.LiveAsync((from k in Partner.Kanaele(plan, "")
                                                       select k.Kanal));
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is TwitchFehler || ex is InvalidOperationException || ex is JsonException)
            {
                return;
            }
            string kanalname = Twitchchat.Kanalname(_einstellungen.TwitchBenutzer);
            // The own channel name is passed so it is never chosen as the raid target.
            Partnerkanal partnerkanal = Partner.Raidziel(plan, _partnerLive, kanalname);
            if (partnerkanal == null)
            {
                RegieMelden(Sprache.T("Raid: kein Partner mehr live."));
            }
            else if (plan.RaidAutomatisch)
            {
                await RaidStartenAsync(partnerkanal.Kanal);
            }
            else
            {
                // The viewer count falls back to 0 if the target is missing from the map.
                RaidFensterZeigen(partnerkanal.Kanal, _partnerLive.GetValueOrDefault(partnerkanal.Kanal));
            }
        }

        /// <summary>
        /// _raidGestartet is set only after Twitch accepts the raid, so a failed attempt can be
        /// retried. Two calls racing before the first one completes could both send.
        /// </summary>
        private async Task<string> RaidStartenAsync(string kanal)
        {
            if (_raidGestartet)
            {
                return Sprache.T("Raid läuft schon.");
            }
            try
            {
                string text = await Twitch.RaidAsync(kanal);
                // Setting the flag blocks the automatic end-of-stream raid and the dialog button
                // from raiding a second time.
                _raidGestartet = true;
                RegieMelden(text);
                Melden(text);
                return text;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is TwitchFehler || ex is InvalidOperationException || ex is JsonException)
            {
                string meldung = Sprache.T("Raid ging nicht: {0} — einmal bei Twitch neu anmelden (⚙ Einstellungen → Leitstand → «Bei Twitch neu anmelden …»).", ex.Message);
                RegieMelden(meldung);
                Melden(meldung);
                return meldung;
            }
        }

        /// <summary>
        /// Manual raid command. Unlike RaidAmEndeAsync it skips the login and plan.Raid checks. Its
        /// lookup errors reach the caller, and the result goes into a local that does not update
        /// _partnerLive.
        /// </summary>
        private async Task<string> RaidBefehlAsync()
        {
            if (!(LaufendePartner is Partnerplan plan))
            {
                return Sprache.T("Kein Partner in diesem Termin.");
            }
            IReadOnlyDictionary<string, int> live = await Twitch.LiveAsync((from k in Partner.Kanaele(plan, "")
                                                                            select k.Kanal));
            string kanalname = Twitchchat.Kanalname(_einstellungen.TwitchBenutzer);
            Partnerkanal partnerkanal = Partner.Raidziel(plan, live, kanalname);
            return (partnerkanal != null) ? (await RaidStartenAsync(partnerkanal.Kanal)) : Sprache.T("Raid: kein Partner mehr live.");
        }

        /// <summary>
        /// Non-modal dialog that does not steal focus, so it cannot block the main window at stream
        /// end.
        /// </summary>
        private void RaidFensterZeigen(string kanal, int zuschauer)
        {
            Window fenster = new Window
            {
                Title = Sprache.T("Raid"),
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowActivated = false,
                Owner = this,
                Background = (Brush)FindResource("BgBrush")
            };
            StackPanel inhalt = new StackPanel
            {
                Margin = new Thickness(18.0)
            };
            inhalt.Children.Add(new TextBlock
            {
                Text = Sprache.T("Raid zu @{0} · {1} Zuschauer", kanal, zuschauer),
                FontSize = 15.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
                Foreground = (Brush)FindResource("TextBrush")
            });
            StackPanel knoepfe = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            Button starten = new Button
            {
                Content = Sprache.T("Raid starten"),
                Padding = new Thickness(14.0, 5.0, 14.0, 5.0),
                IsDefault = true
            };
            Button beenden = new Button
            {
                Content = Sprache.T("Nur beenden"),
                Padding = new Thickness(14.0, 5.0, 14.0, 5.0),
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                IsCancel = true
            };
            // The window is closed before the raid call, so a second click cannot start another
            // request from this dialog.
            starten.Click += async delegate
            {
                fenster.Close();
                await RaidStartenAsync(kanal);
            };
            beenden.Click += delegate
            {
                fenster.Close();
            };
            knoepfe.Children.Add(starten);
            knoepfe.Children.Add(beenden);
            inhalt.Children.Add(knoepfe);
            fenster.Content = inhalt;
            // After two minutes the dialog closes by itself, meaning no raid. The timer stops on
            // its first tick, so it fires only once.
            DispatcherTimer zeitgeber = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(2.0)
            };
            zeitgeber.Tick += delegate
            {
                zeitgeber.Stop();
                // The check skips Close when the user has already dismissed the window.
                if (fenster.IsVisible)
                {
                    fenster.Close();
                }
            };
            zeitgeber.Start();
            fenster.Show();
        }

        private static string KdArbeitsordner
        {
            get
            {
                return Path.Combine(Ablage.Ordner, "kd-arbeit");
            }
        }

        /// <summary>
        /// Loads a fresh collection from disk on every call; changes only persist through what the
        /// collection itself saves.
        /// </summary>
        private Sendezentrale.Highlights.Beispielsammlung KdSammlung()
        {
            return new Sendezentrale.Highlights.Beispielsammlung(Path.Combine(Ablage.Ordner, "kd-beispiele"))
            {
                Namensvorschlag = _einstellungen.KdSpielername
            }.Laden();
        }

        /// <summary>
        /// Each access creates a new store object over the same folder, so nothing is cached
        /// between callers.
        /// </summary>
        private static Sendezentrale.Highlights.Markenablage KdMarken
        {
            get
            {
                return new Sendezentrale.Highlights.Markenablage(Path.Combine(Ablage.Ordner, "kd-marken"));
            }
        }

        private static Sendezentrale.Highlights.Leseablage KdLesestand
        {
            get
            {
                return new Sendezentrale.Highlights.Leseablage(Path.Combine(Ablage.Ordner, "kd-lesestand"));
            }
        }

        /// <summary>
        /// Built from the current settings on each call; the editor gets the method, so later
        /// settings changes reach it.
        /// </summary>
        private Sendezentrale.Highlights.Highlightplan KdPlan()
        {
            return new Sendezentrale.Highlights.Highlightplan
            {
                SekundenVor = _einstellungen.KdSekundenVor,
                SekundenNach = _einstellungen.KdSekundenNach,
                Takt = _einstellungen.KdTakt
            };
        }

        private string KdName(Sendezentrale.Highlights.Spielwissen wissen)
        {
            return Sendezentrale.Highlights.Beispielsammlung.NameFuer(wissen, _einstellungen.KdSpielername);
        }

        private void KdSeiteEinrichten()
        {
            // The editor keeps its playhead file under the work folder, in "zeiger".
            _kdEditor = new Sendezentrale.App.Zeitstrahleditor(this, KdPlan, Path.Combine(KdArbeitsordner, "zeiger"));
            _kdEditor.Geaendert += KdMarkenSpeichern;
            _kdEditor.BauenGewuenscht += delegate
            {
                KdBauenAsync();
            };
            _kdEditor.Meldung += KdStandZeigen;
            // A round mark set by hand teaches the game's round words from the picture there.
            _kdEditor.RundenmarkeGesetzt += marke => _ = KdRundenbeispielAsync(marke);
            _kdEditor.NachlesenGewuenscht += delegate (IReadOnlyList<Sendezentrale.Highlights.Kampfmoment> marken)
            {
                KdNachlesenAsync(marken);
            };
            // «Gestalten …» of a short opens its text window; «Videos bauen» lays the saved texts on.
            _kdEditor.TexteGewuenscht += KdShortGestalten;
            KdEditorPlatz.Content = _kdEditor.Ansicht;
            KdRundenMitsuchenHaken.IsChecked = _einstellungen.KdRundenMitsuchen;
            // The counters are copied into the editor once here; from then on the event below
            // writes editor changes back to the settings.
            _kdEditor.Zaehler = (_einstellungen.ZaehlerImQuerformat(), _einstellungen.ZaehlerImShort());
            _kdEditor.ZaehlerGeaendert += delegate
            {
                Einstellungen einstellungen = _einstellungen;
                Einstellungen einstellungen2 = _einstellungen;
                var zaehler = _kdEditor.Zaehler;
                bool item = zaehler.Item1;
                bool? kdZaehlerQuer = item;
                item = zaehler.Item2;
                // The landscape value is stored as a nullable bool, the Short value as a plain
                // bool.
                einstellungen.KdZaehlerQuer = kdZaehlerQuer;
                einstellungen2.KdZaehlerShort = item;
                EinstellungenSichern();
            };
            KdAufnahmeListe.ItemsSource = _kdAufnahmen;
            KdClipListe.ItemsSource = _kdClipzeilen;
            KdClipsLaden();
        }

        /// <summary>
        /// The text window of one short of the recording: design by the game, stills and preview
        /// from the recording, texts saved under <see cref="KdShortschluessel"/>.
        /// </summary>
        private void KdShortGestalten(Sendezentrale.Highlights.Bauauftrag auftrag)
        {
            var aufnahme = _kdEditor!.Aufnahme!;
            var spiel = KdTermin(aufnahme)?.Spiel.Trim() ?? string.Empty;
            var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
            var teile = auftrag.Stuecke!.SelectMany(e => e.Teile()).ToList();
            // Without ffmpeg the windows show no pictures; they check Ffmpeg for null themselves.
            var umfeld = new Shortumfeld(ffmpeg!,
                () => Sendezentrale.Highlights.Filmabtastung.EinzelbildAsync(ffmpeg!, aufnahme, teile[0].Anfang,
                    Path.Combine(KdArbeitsordner, "standbild.png")),
                Shortdesign.KameraVorgabe, KdShortwerte(),
                Sendezentrale.Spiele.Spielevorrat.Namen, Planung.Serien.Select(s => s.Name).ToList(), KdArbeitsordner);
            Shorttextfenster.Zeigen(this, auftrag.Titel, Shortdesignablage.Standard,
                KdShortschluessel(aufnahme, auftrag), teile, aufnahme, kennung => KdShortdesign(spiel, kennung), umfeld);
        }

        /// <summary>The key of a short's texts: the recording's name and the short's number, e.g. "abend-s2".</summary>
        private static string KdShortschluessel(string aufnahme, Sendezentrale.Highlights.Bauauftrag auftrag)
        {
            return Path.GetFileNameWithoutExtension(aufnahme) + "-" + auftrag.Wunsch.Kennung;
        }

        /// <summary>The chosen design, or with an empty key the one the game is assigned.</summary>
        private static Shortdesign KdShortdesign(string spiel, string kennung)
        {
            return Shortdesignablage.Fuer(Shortdesignablage.Standard.Laden(), spiel, string.Empty, kennung)!;
        }

        /// <summary>The values put into a short's texts: the channel.</summary>
        private Shortwerte KdShortwerte()
        {
            return new Shortwerte { ["kanal"] = Auftritt.Aus(_einstellungen).Kanal };
        }

        /// <summary>
        /// Refreshes the page only when _kdGestellt is false; the load is started without being
        /// awaited.
        /// </summary>
        private void KdSeiteZeigen()
        {
            if (!_kdGestellt)
            {
                ClipsWiederfinden();
                KdAufnahmenLadenAsync();
                KdClipsLaden();
                if (!_kdLaeuft && (_kdEditor?.Aufnahme.Length ?? 0) == 0)
                {
                    KdStandZeigen("Aufnahme wählen, dann «Feed lesen».");
                }
            }
        }

        /// <summary>
        /// Returns the configured folder plus the one OBS reports. The OBS folder is asked for only
        /// while not yet known, and a failed query leaves it empty, so the next call tries again.
        /// Entries may be empty strings.
        /// </summary>
        private async Task<List<string>> KdAufnahmeordnerAsync()
        {
            if (_kdObsOrdner.Length == 0 && _obs != null)
            {
                try
                {
                    string ordner = await _obs.AufnahmeordnerAsync();
                    _kdObsOrdner = ordner;
                }
                catch (Exception)
                {
                }
            }
            return new List<string> { _einstellungen.ObsAufnahmeordner, _kdObsOrdner };
        }

        private async Task KdAufnahmenLadenAsync()
        {
            if (KdAufnahmeListe == null)
            {
                return;
            }
            List<string> wanted = await KdAufnahmeordnerAsync();
            // At most 60 recent recordings. Files already registered as clips are removed,
            // compared without case.
            List<Sendezentrale.Highlights.Aufnahme> aufnahmen = Sendezentrale.Highlights.Aufnahmeliste.Letzte(wanted, 60).ToList();
            HashSet<string> clips = _clips.Alle.Select((Sendezentrale.Regie.Clip c) => c.Datei).ToHashSet(StringComparer.OrdinalIgnoreCase);
            aufnahmen.RemoveAll((Sendezentrale.Highlights.Aufnahme a) => clips.Contains(a.Datei));
            // Files the user added one by one are kept while they still exist, unless the folder
            // scan already found them. The time comes from the file name, or else the last write
            // time.
            foreach (string einzel in _kdEinzelneAufnahmen.Where(File.Exists))
            {
                if (!aufnahmen.Any((Sendezentrale.Highlights.Aufnahme a) => string.Equals(a.Datei, einzel, StringComparison.OrdinalIgnoreCase)))
                {
                    FileInfo fileInfo = new FileInfo(einzel);
                    aufnahmen.Add(new Sendezentrale.Highlights.Aufnahme(einzel, Sendezentrale.YouTube.Aufnahmezeit.AusDateiname(einzel) ?? fileInfo.LastWriteTime, fileInfo.Length));
                }
            }
            aufnahmen = aufnahmen.OrderByDescending((Sendezentrale.Highlights.Aufnahme a) => a.Zeit).ToList();
            List<Streamtermin> plaene = _datenbank.Streams();
            // The selection is remembered before the list is cleared, so the same file stays
            // selected after the reload.
            string datei = (KdAufnahmeListe.SelectedItem as AufnahmeZeile)?.Aufnahme.Datei ?? _kdEditor?.Aufnahme;
            _kdAufnahmen.Clear();
            foreach (Sendezentrale.Highlights.Aufnahme item in aufnahmen)
            {
                Streamtermin termin = Sendezentrale.Regie.Sendeplan.ZurAufnahme(plaene, item.Zeit);
                _kdAufnahmen.Add(new AufnahmeZeile(item, (termin != null) ? Sendezentrale.Streams.Mehrspiel.SpielZu(termin, item.Zeit).Trim() : string.Empty));
            }
            AufnahmeZeile aufnahmeZeile = _kdAufnahmen.FirstOrDefault((AufnahmeZeile z) => string.Equals(z.Aufnahme.Datei, datei, StringComparison.OrdinalIgnoreCase));
            if (aufnahmeZeile != null)
            {
                KdAufnahmeListe.SelectedItem = aufnahmeZeile;
            }
            // Counts only folders that actually exist, to choose between "no folder known" and "no
            // recordings".
            int vorhanden = wanted.Count((string o) => o.Trim().Length > 0 && Directory.Exists(o.Trim()));
            KdAufnahmenHinweis.Text = ((aufnahmen.Count == 0) ? ((vorhanden == 0) ? "Kein Aufnahmeordner bekannt: ⚙ OBS → «Ordner der Aufzeichnungen» eintragen oder mit OBS verbinden." : "Keine Aufnahmen in den Ordnern.") : Sprache.T((aufnahmen.Count == 1) ? ((vorhanden == 1) ? "{0} Aufnahme aus {1} Ordner" : "{0} Aufnahme aus {1} Ordnern") : ((vorhanden == 1) ? "{0} Aufnahmen aus {1} Ordner" : "{0} Aufnahmen aus {1} Ordnern"), aufnahmen.Count, vorhanden));
        }

        private void KdAufnahmenNeuLesen_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the cached OBS folder makes the reload ask OBS again.
            _kdObsOrdner = string.Empty;
            KdAufnahmenLadenAsync();
        }

        private void KdAufnahmeDatei_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Sprache.T("Aufnahme laden"),
                Filter = Sprache.T("Aufnahmen (*.mkv;*.mp4;*.mov;*.flv;*.ts)|*.mkv;*.mp4;*.mov;*.flv;*.ts|Alle Dateien (*.*)|*.*"),
                CheckFileExists = true,
                InitialDirectory = Dateiordner.Start("aufnahme", _einstellungen.ObsAufnahmeordner, _einstellungen.KdVideoordner)
            };
            if (openFileDialog.ShowDialog(this) == true)
            {
                Dateiordner.Merken("aufnahme", openFileDialog.FileName);
                if (!_kdEinzelneAufnahmen.Contains(openFileDialog.FileName, StringComparer.OrdinalIgnoreCase))
                {
                    _kdEinzelneAufnahmen.Add(openFileDialog.FileName);
                }
                // The continuation runs on a pool thread, so selecting the new file goes back
                // through the dispatcher. This runs after the reload, because the row only exists
                // then.
                KdAufnahmenLadenAsync().ContinueWith(delegate
                {
                    base.Dispatcher.Invoke(delegate
                    {
                        AufnahmeZeile aufnahmeZeile = _kdAufnahmen.FirstOrDefault((AufnahmeZeile z) => string.Equals(z.Aufnahme.Datei, openFileDialog.FileName, StringComparison.OrdinalIgnoreCase));
                        if (aufnahmeZeile != null)
                        {
                            KdAufnahmeListe.SelectedItem = aufnahmeZeile;
                        }
                    });
                });
            }
        }

        private void KdAufnahmeListe_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // While a feed is being read, the list is held on the file being read; picking another
            // row snaps back instead of opening it.
            if (_kdLaeuft && _kdEditor != null && _kdEditor.Aufnahme.Length > 0)
            {
                AufnahmeZeile aufnahmeZeile = _kdAufnahmen.FirstOrDefault((AufnahmeZeile z) => string.Equals(z.Aufnahme.Datei, _kdEditor.Aufnahme, StringComparison.OrdinalIgnoreCase));
                if (aufnahmeZeile != null && KdAufnahmeListe.SelectedItem != aufnahmeZeile)
                {
                    KdAufnahmeListe.SelectedItem = aufnahmeZeile;
                }
            }
            else if (KdAufnahmeListe.SelectedItem is AufnahmeZeile aufnahmeZeile2)
            {
                KdAufnahmeOeffnenAsync(aufnahmeZeile2.Aufnahme.Datei);
            }
        }

        private void KdAufnahmeListe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AufnahmeZeile aufnahmeZeile = KdAufnahmeListe.SelectedItem as AufnahmeZeile;
            if (aufnahmeZeile != null)
            {
                if (!File.Exists(aufnahmeZeile.Aufnahme.Datei))
                {
                    Melden(Sprache.T("Die Datei ist nicht mehr da: {0}", aufnahmeZeile.Aufnahme.Datei));
                    return;
                }
                try
                {
                    // Opens the file with the player the shell associates with it.
                    Process.Start(new ProcessStartInfo(aufnahmeZeile.Aufnahme.Datei)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Fehler(Sprache.T("Abspielen"), ex);
                }
            }
        }
    }
}
