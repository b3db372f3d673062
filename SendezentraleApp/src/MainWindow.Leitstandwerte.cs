using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Overlay;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Windows.Media.Control;

namespace Sendezentrale.App
{
    using System.Windows.Controls;

    public partial class MainWindow
    {
// ---- Die Leisten anpassen --------------------------------------------------

        /// <summary>
        /// Die Felder der gewaehlten Leiste fuellen: die Faecher der Titelleiste
        /// oder die Inhalte, die Bewegung und das Tempo des Laufbands.
        /// </summary>
        private void LeisteFelderZeigen(Designelement el)
        {
            // This flag makes the change handlers ignore the selections and texts set below, so
            // filling the fields never writes back to the design. The finally resets it even if a
            // lookup throws.
            _leisteWirdGesetzt = true;
            try
            {
                if (el.Typ == "titelleiste")
                {
                    IReadOnlyList<string> faecher = Leisteninhalte.TitelleisteVon(el);
                    // The title bar has three compartments. faecher is indexed up to 2, so
                    // TitelleisteVon must return at least three entries.
                    for (int i = 0; i < 3; i++)
                    {
                        ComboBox box = LeistenFaecher[i];
                        // The choices are added only once. Later calls only move the selection,
                        // which keeps the items and their tags stable.
                        if (box.Items.Count == 0)
                        {
                            foreach ((string kennung, string schild) in Leisteninhalte.Faecher)
                            {
                                box.Items.Add(new ComboBoxItem { Content = Sprache.T(schild), Tag = kennung });
                            }
                        }
                        // If the stored key matches no choice, FirstOrDefault leaves the box with
                        // no selection rather than throwing.
                        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(
                            x => (string?)x.Tag == faecher[i]);
                    }
                    LeisteText.Text = el.Text;
                    LeisteText.IsEnabled = faecher.Contains("text");
                }
                else if (el.Typ == "laufband")
                {
                    IReadOnlyList<string> inhalte = Leisteninhalte.LaufbandVon(el);
                    // The checkboxes are rebuilt on every call. The old boxes go away together
                    // with their handlers, so handlers never pile up.
                    LaufbandInhalte.Children.Clear();
                    foreach ((string kennung, string schild) in Leisteninhalte.Laufband)
                    {
                        // IsChecked is set in the initializer, before Checked and Unchecked are
                        // wired. Building a box therefore never triggers a save.
                        CheckBox box = new()
                        {
                            Content = Sprache.T(schild),
                            Tag = kennung,
                            IsChecked = inhalte.Contains(kennung),
                            Margin = new Thickness(0, 1, 0, 1),
                        };
                        box.Checked += (_, _) => LaufbandInhalteUebernehmen();
                        box.Unchecked += (_, _) => LaufbandInhalteUebernehmen();
                        LaufbandInhalte.Children.Add(box);
                    }
                    LaufbandText.Text = el.Text;
                    LaufbandText.IsEnabled = inhalte.Contains("text");

                    // Motion and speed are filled together on the first call. An empty motion list
                    // means the speed list is empty as well.
                    if (LaufbandBewegung.Items.Count == 0)
                    {
                        foreach ((string kennung, string schild) in Leisteninhalte.Bewegungen)
                        {
                            LaufbandBewegung.Items.Add(new ComboBoxItem { Content = Bewegungstext(kennung, schild), Tag = kennung });
                        }
                        foreach ((string kennung, string schild, _) in Leisteninhalte.Tempi)
                        {
                            LaufbandTempo.Items.Add(new ComboBoxItem { Content = Sprache.T(schild), Tag = kennung });
                        }
                    }
                    string bewegung = Leisteninhalte.BewegungVon(el);
                    // First throws if BewegungVon returns a key that is not among
                    // Leisteninhalte.Bewegungen.
                    LaufbandBewegung.SelectedItem = LaufbandBewegung.Items.OfType<ComboBoxItem>().First(
                        x => (string?)x.Tag == bewegung);
                    // The element stores speed as the third tuple value, while the combo box is
                    // tagged with the first. This maps one to the other. First throws if no tempo
                    // has that value.
                    string tempo = Leisteninhalte.Tempi.First(
                        t => t.Item3 == Leisteninhalte.TempoVon(el)).Item1;
                    LaufbandTempo.SelectedItem = LaufbandTempo.Items.OfType<ComboBoxItem>().First(
                        x => (string?)x.Tag == tempo);
                    // Speed only matters while the band scrolls, so it is locked for a standing
                    // band.
                    LaufbandTempo.IsEnabled = bewegung == "laeuft";
                }
            }
            finally
            {
                _leisteWirdGesetzt = false;
            }
        }

        /// <summary>Der Name einer Bewegung; «steht» heisst auf Englisch «Static».</summary>
        private static string Bewegungstext(string kennung, string text) =>
            kennung == "steht" && Sprache.IstEnglisch ? "Static" : Sprache.T(text);

        /// <summary>Das Fach, das in einem Klappfeld der Titelleiste gewählt ist; ohne Wahl leer,
        /// dann gilt die Vorgabe dieser Stelle.</summary>
        private static string FachAusAuswahl(ComboBox box) =>
            (box.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

        /// <summary>Die Wahl in einem Klappfeld der Leiste — sofort auf die Show.</summary>
        private void Leiste_Geaendert(object sender, SelectionChangedEventArgs e)
        {
            // The guards keep programmatic changes from saving. They also skip the save when no
            // overlay or element is selected.
            if (_leisteWirdGesetzt || _elementWirdGesetzt || OverlayGewaehlt is not { } d
                || ElementAusAuswahl() is not { } el)
            {
                return;
            }
            if (el.Typ == "titelleiste")
            {
                el.Inhalte = LeistenFaecher.Select(FachAusAuswahl).ToList();
            }
            else if (el.Typ == "laufband")
            {
                // With nothing selected, the values fall back to a standing band at normal speed.
                el.Bewegung = (LaufbandBewegung.SelectedItem as ComboBoxItem)?.Tag as string
                    ?? "steht";
                el.Tempo = (LaufbandTempo.SelectedItem as ComboBoxItem)?.Tag as string
                    ?? "normal";
            }
            else
            {
                return;
            }
            ElementSpeichern(d, el);
            // The fields are refilled after saving so that dependent states follow the new choice,
            // such as the text box being enabled only when "text" is chosen. The flag set inside
            // keeps this from calling back into this handler.
            LeisteFelderZeigen(el);
            BuehneZeigen();
        }

        /// <summary>Die angekreuzten Zeilen sind der Inhalt des Bandes.</summary>
        private void LaufbandInhalteUebernehmen()
        {
            if (_leisteWirdGesetzt || _elementWirdGesetzt || OverlayGewaehlt is not { } d
                || ElementAusAuswahl() is not { } el || el.Typ != "laufband")
            {
                return;
            }
            // The order of the content keys follows the order of the checkboxes, which is the
            // order of Leisteninhalte.Laufband, not the order of clicking.
            el.Inhalte = LaufbandInhalte.Children.OfType<CheckBox>().Where(h => h.IsChecked == true)
                .Select(h => (string)h.Tag).ToList();
            ElementSpeichern(d, el);
            LaufbandText.IsEnabled = el.Inhalte.Contains("text");
            BuehneZeigen();
        }

        /// <summary>Den freien Text der Leiste schreiben — mit guter Pause.</summary>
        private void LeisteText_Geaendert(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_leisteWirdGesetzt || _elementWirdGesetzt || OverlayGewaehlt is not { } d
                || ElementAusAuswahl() is not { } el
                || el.Typ is not ("titelleiste" or "laufband")
                || sender is not System.Windows.Controls.TextBox kasten)
            {
                return;
            }
            el.Text = kasten.Text;
            // Typing saves with a delay, so each keystroke does not write the design and redraw
            // the stage.
            ElementSpaeterSpeichern(d, el);
        }

        /// <summary>
        /// Der Streifen in der Arbeitsleiste: die Zeilen, die diese Leiste im
        /// Demo-Stil zeigen wuerde — sie zeigen wirklich, was an Text drinsteht.
        /// </summary>
        private string LeistenBeispiel(Overlaydesign d, string typ)
        {
            Designelement el = SzenenElement(d, typ, null);
            if (typ == "titelleiste")
            {
                return "  " + string.Join("   ·   ",
                    Leisteninhalte.TitelleisteVon(el).Select(k => Leisteninhalte.Beispiel(k, d, el)).Where(t => t.Length > 0));
            }
            // Contents without example text drop out, so no empty separators appear.
            IEnumerable<string> teile = Leisteninhalte.LaufbandVon(el).Select(k => Leisteninhalte.Beispiel(k, d, el)).Where(t => t.Length > 0)!;
            // A leading arrow marks a scrolling band in the sample strip.
            return (Leisteninhalte.BewegungVon(el) == "laeuft" ? "  ◀ " : "  ")
                + string.Join("  ·  ", teile);
        }

// ---- Der Leitstand -----------------------------------------------------------

        /// <summary>Den Takt des Leitstands anwerfen.</summary>
        private void LeitstandEinrichten()
        {
            _leitstandTakt.Tick += (_, _) => LeitstandTakt();
            _leitstandTakt.Start();
        }

        private void LeitstandTakt()
        {
            Einstellungen einst = _einstellungen;

            // Die Sendung gestartet oder zu Ende — der Leitstand kommt mit, und
            // geht wieder, wenn er von selbst aufgegangen ist.
            if (einst.LeitstandBeimSenden && _leitstand is null && !einst.LeitstandAn && _sendung is not null
                 && _obs?.Verbunden == true && Overlaymodus.Bestimmen(DesignFuer(_sendung) ?? OverlayGewaehlt,
                     true, _aktiveSzene ?? string.Empty, AktuellerStil) == "live")
            {
                LeitstandOeffnen(true);
            }
            // Only a window that opened by itself closes when the broadcast ends.
            if (_leitstand is not null && _leitstandVonSelbst && _sendung is null)
            {
                RegieMelden("Leitstand geschlossen (Sendung zu Ende).");
                LeitstandSchliessen();
                EinstellungenStillSichern();
            }

            // The manual switch is applied after the automatic rules. While LeitstandAn is false,
            // this branch closes any open window, including one opened automatically above.
            if (einst.LeitstandAn && _leitstand is null)
            {
                LeitstandOeffnen(false);
            }
            else if (!einst.LeitstandAn && _leitstand is not null)
            {
                LeitstandSchliessen();
            }

            // Die Twitch-Meldungen nur abonnieren, solange der Leitstand auf und
            // ein Konto angemeldet ist.
            EventsubAbgleichen();

            if (_leitstand is not { } fenster)
            {
                return;
            }
            if (fenster.Gesperrt != einst.LeitstandGesperrt)
            {
                fenster.GesperrtSetzen(einst.LeitstandGesperrt);
            }
            if (fenster.Durchklicken != einst.LeitstandDurchklicken)
            {
                fenster.DurchklickenSetzen(einst.LeitstandDurchklicken);
            }
            fenster.KnoepfeZeigen(einst.LeitstandKnoepfe);
            if (fenster.Senkrecht != einst.LeitstandSenkrecht)
            {
                fenster.AusrichtungSetzen(einst.LeitstandSenkrecht);
            }

            // Not awaited. Overlapping runs are kept out by _obsFragt inside.
            ObsWerteAsync();

            // Die Zahlen des Kanals nur im festen Abstand bei Twitch holen.
            if (DateTime.Now - _twitchGefragt >= TwitchAbstand)
            {
                // Not awaited either. EreignisEmpfangen sets _twitchGefragt to MinValue, which
                // forces a fetch on the next tick.
                TwitchWerteAsync();
            }
            fenster.Zeigen(Sendezentrale.Twitch.Leitstand.Anzeigen(einst, LeitstandWerte(), DateTimeOffset.Now));
            fenster.HinweisSetzen(LeitstandHinweis());
        }

        /// <summary>
        /// Die Werte von Twitch, ergaenzt um das, was OBS weiss: Sendebeginn,
        /// Bitrate, verlorene Bilder, Ausgabe, Werbepause und Hype-Stand.
        /// </summary>
        private Leitstandwerte LeitstandWerte()
        {
            Leitstandwerte twitch = _twitchWerte;
            DateTimeOffset? beginn = twitch.Beginn;
            // Without a start time from Twitch, the start is derived from OBS's stream duration.
            // For example, 01:30:00 streamed puts the start 90 minutes before now.
            if (beginn is null && _obsSendet && _obsDauer is { } dauer)
            {
                beginn = DateTimeOffset.Now - dauer;
            }
            return twitch with
            {
                Live = twitch.Live || _obsSendet,
                Beginn = beginn,
                BitrateKbit = _obsSendet ? _bitrate : null,
                VerloreneProzent = _obsSendet ? _verloren : null,
                Ausgabe = _ausgabe,
                WerbungLaeuftBis = _werbungLaeuftBis,
                HypeStufe = _hype?.Item1,
                HypeProzent = _hype?.Item2,
            };
        }

        /// <summary>Der Hinweis unter dem Leitstand: fehlende Anmeldung, fehlende Rechte oder der letzte Fehler.</summary>
        private string LeitstandHinweis()
        {
            if (!Twitch.Angemeldet)
            {
                return "Twitch nicht angemeldet — Zahlen vom Kanal und Meldungen unter ⚙ Kanäle anmelden.";
            }
            IReadOnlyList<string> fehlend = Sendezentrale.Twitch.Leitstand.FehlendeRechte(_einstellungen.TwitchRechte);
            // Missing rights are only reported once the granted rights are known. An empty list
            // means the account has not been checked yet.
            if (_einstellungen.TwitchRechte.Length > 0 && fehlend.Count > 0)
            {
                // At most four names are listed. With six missing, four are shown followed by "
                // …".
                return Sprache.T("Twitch-Rechte fehlen ({0}{1}) — unter ⚙ Kanäle einmal ab- und neu anmelden.",
                    string.Join(", ", fehlend.Take(4)), fehlend.Count > 4 ? " …" : string.Empty);
            }
            return _twitchFehler;
        }

        /// <summary>
        /// Den Stand des Ausgangs bei OBS abfragen: Sendedauer, Bitrate (geglaettet),
        /// verlorene Bilder und alle 30 Sekunden die Ausgabeaufloesung.
        /// </summary>
        private async Task ObsWerteAsync()
        {
            // This skips while a previous query is still running. A dropped connection also clears
            // the live flag, so stale OBS values stop showing.
            if (_obsFragt || _obs?.Verbunden != true)
            {
                if (_obs?.Verbunden != true)
                {
                    _obsSendet = false;
                }
                return;
            }
            _obsFragt = true;
            try
            {
                Ausgangsstand stand = await _obs.StreamStandAsync(CancellationToken.None);
                DateTime jetzt = DateTime.Now;
                _obsSendet = stand.Aktiv;
                // A duration OBS does not report in a parseable form becomes null rather than
                // zero.
                _obsDauer = TimeSpan.TryParse(stand.Zeit, CultureInfo.InvariantCulture, out TimeSpan dauer)
                    ? dauer
                    : null;
                if (stand.Aktiv && _obsVorher is { } vorher
                    && Sendezentrale.Twitch.Leitstand.Bitrate(vorher.Item1, vorher.Item2, stand.Bytes, jetzt) is { } bitrate)
                {
                    // The bitrate is smoothed by halving: 4000 before and 6000 now shows 5000. The
                    // first sample is taken as it is.
                    _bitrate = _bitrate is { } alt ? alt * 0.5 + bitrate * 0.5 : bitrate;
                }
                // The previous sample is dropped when not streaming. The first measurement after a
                // restart therefore never spans the pause.
                _obsVorher = stand.Aktiv ? (stand.Bytes, jetzt) : null;
                if (!stand.Aktiv)
                {
                    _bitrate = null;
                }
                _verloren = Sendezentrale.Twitch.Leitstand.Verloren(stand.VerloreneBilder, stand.Bilder);
                // The output resolution is asked for at most every 30 seconds, since it rarely
                // changes.
                if (jetzt - _ausgabeGefragt > TimeSpan.FromSeconds(30))
                {
                    _ausgabeGefragt = jetzt;
                    JsonElement antwort = await _obs.AnfragenAsync("GetVideoSettings", null, CancellationToken.None);
                    _ausgabe = Ausgabe(antwort);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _obsFragt = false;
            }
        }

        /// <summary>Die Ausgabe als «1080p60» aus den Videoeinstellungen von OBS.</summary>
        private static string? Ausgabe(JsonElement v)
        {
            if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty("outputHeight", out JsonElement hoehe)
                || !hoehe.TryGetInt32(out int zeilen))
            {
                return null;
            }
            // The frame rate is rounded: 60000/1001 gives 59.94, then 60, so "1080p60". A missing
            // or zero denominator leaves it out.
            double bilder = v.TryGetProperty("fpsNumerator", out JsonElement zaehler)
                && v.TryGetProperty("fpsDenominator", out JsonElement nenner)
                && zaehler.TryGetDouble(out double z) && nenner.TryGetDouble(out double n) && n > 0
                ? Math.Round(z / n)
                : 0;
            // Without a usable frame rate, only the height is shown, such as "1080p".
            return bilder > 0 ? $"{zeilen}p{bilder}" : $"{zeilen}p";
        }

        /// <summary>Die Zahlen des Kanals bei Twitch holen; ein Fehler wird als Hinweis gemerkt.</summary>
        private async Task TwitchWerteAsync()
        {
            if (_twitchFragt)
            {
                return;
            }
            Twitchdienst twitch = Twitch;
            if (!twitch.Angemeldet)
            {
                // Logging out clears the channel numbers instead of keeping stale ones.
                _twitchWerte = new Leitstandwerte();
                return;
            }
            _twitchFragt = true;
            // The time is stamped before the request, so a failing request also waits the full
            // interval before retrying.
            _twitchGefragt = DateTime.Now;
            try
            {
                if (_einstellungen.TwitchRechte.Length == 0)
                {
                    // With no rights stored yet, the account is checked first so the rights become
                    // known for the hint.
                    await twitch.KontoPruefenAsync(CancellationToken.None);
                }
                _twitchWerte = await twitch.LeitstandwerteAsync(CancellationToken.None);
                _twitchFehler = string.Empty;
            }
            catch (Exception ex)
            {
                _twitchFehler = "Twitch: " + ex.Message;
            }
            finally
            {
                _twitchFragt = false;
            }
        }

        /// <summary>
        /// Die EventSub-Verbindung aufbauen oder abbauen, je nachdem, ob der Leitstand
        /// offen und ein Konto angemeldet ist; aendern sich die Abos, wird neu verbunden.
        /// </summary>
        private void EventsubAbgleichen()
        {
            // A connection is wanted only while the window is open, an account is signed in and a
            // user id is stored.
            bool gewuenscht = _leitstand is not null && Twitch.Angemeldet && _einstellungen.TwitchBenutzerId.Length > 0;
            // The joined subscription types act as a fingerprint. A change in settings or rights
            // alters it and forces a reconnect.
            string abos = gewuenscht
                ? string.Join("|", Eventsub.Abos(_einstellungen, _einstellungen.TwitchBenutzerId, _einstellungen.TwitchRechte)
                    .Select(a => a.Item1))
                : string.Empty;
            if (_eventsub is not null && (!gewuenscht || abos != _eventsubAbos))
            {
                // The field is cleared before disposal so the old connection cannot be reused.
                // Disposal runs in the background, not awaited.
                EventsubVerbindung alt = _eventsub;
                _eventsub = null;
                _ = alt.DisposeAsync().AsTask();
            }
            if (!gewuenscht || _eventsub is not null)
            {
                return;
            }
            _eventsubAbos = abos;
            // Subscribing reads settings and the Twitch service, so it is marshalled onto the UI
            // thread. The outer Task is unwrapped to await the real work.
            EventsubVerbindung verbindung = new EventsubVerbindung((sitzung, abbruch) =>
                Dispatcher.InvokeAsync(() => EreignisseAbonnierenAsync(sitzung, abbruch)).Task.Unwrap());
            // Events and status lines may arrive off the UI thread. They are posted to the
            // dispatcher before touching fields or controls.
            verbindung.Ereignis += ev => Dispatcher.BeginInvoke(() => EreignisEmpfangen(ev));
            verbindung.Zustand += satz => Dispatcher.BeginInvoke(() => RegieMelden(satz));
            _eventsub = verbindung;
            verbindung.Starten();
        }

        /// <summary>Alle gewuenschten Ereignisse fuer die Sitzung abonnieren; was nicht geht, wird gemeldet.</summary>
        private async Task EreignisseAbonnierenAsync(string sitzung, CancellationToken abbruch)
        {
            Twitchdienst twitch = Twitch;
            // The channel id comes from the service here, while the wish check above uses the
            // stored TwitchBenutzerId.
            string kanal = await twitch.KanalkennungAsync(abbruch);
            List<string> fehlgeschlagen = new();
            foreach ((string typ, string version, Dictionary<string, string> bedingung)
                in Eventsub.Abos(_einstellungen, kanal, _einstellungen.TwitchRechte))
            {
                try
                {
                    await twitch.EreignisAbonnierenAsync(sitzung, typ, version, bedingung, abbruch);
                }
                catch (TwitchFehler fehler)
                {
                    // A refused subscription is collected with its HTTP status and the loop goes
                    // on. Other exception types end the whole subscription run.
                    fehlgeschlagen.Add($"{typ} ({(int)fehler.Status})");
                }
            }
            if (fehlgeschlagen.Count > 0)
            {
                RegieMelden(Sprache.T("Twitch-Meldungen: nicht abonniert — {0}", string.Join(", ", fehlgeschlagen)));
            }
        }

        /// <summary>
        /// Ein Ereignis von Twitch: Werbepause und Hype-Stand merken, Folger bis Raid
        /// melden, und im Leitstand mit Ton zeigen, wenn diese Art gewuenscht ist.
        /// </summary>
        private void EreignisEmpfangen(Twitchereignis ev)
        {
            if (ev.Art == Ereignisart.Werbung)
            {
                // The end of the ad break is the event time plus its length. An event at 20:00:00
                // with 90 seconds ends at 20:01:30.
                _werbungLaeuftBis = ev.Zeit.AddSeconds(ev.WerbungSekunden);
            }
            if (ev.Art == Ereignisart.HypeTrain)
            {
                // Hype progress is always stored, but it is announced only when the level changes
                // or when progress appears or disappears. A zero level counts as "none before".
                bool neueStufe = ev.Hype is { } hype && hype.Item1 != (_hype?.Item1 ?? 0);
                bool ohneStand = ev.Hype is null || _hype is null;
                _hype = ev.Hype;
                if (!neueStufe && !ohneStand)
                {
                    return;
                }
            }
            // This range relies on the enum placing every follower-to-raid kind between Folgen and
            // Raid.
            if (ev.Art is >= Ereignisart.Follower and <= Ereignisart.Raid)
            {
                RegieMelden(ev.Wer + " " + ev.Was);
                // A new follower or raid makes the channel numbers stale, so the next tick fetches
                // them again.
                _twitchGefragt = DateTime.MinValue;
            }
            if (_leitstand is null || !Sendezentrale.Twitch.Leitstand.Gewuenscht(_einstellungen, ev.Art))
            {
                return;
            }
            _leitstand.Melden(ev, _einstellungen.MeldungSekunden);
            MeldungstonSpielen(ev.Art);
        }

        /// <summary>Der Spieler der Meldungstöne, beim ersten Gebrauch angelegt; seine Fehler gehen in die Meldungen.</summary>
        private Meldungsspieler Meldungsspieler
        {
            get
            {
                if (_meldungsspieler is null)
                {
                    _meldungsspieler = new Meldungsspieler();
                    // The error handler is attached once, when the player is created.
                    _meldungsspieler.Fehler += Melden;
                }
                return _meldungsspieler;
            }
        }

        /// <summary>
        /// Den Ton zu einer Meldungsart spielen — am Gerät und in der Lautstärke, die
        /// die Einstellungen nennen; ohne Datei bleibt die Meldung stumm.
        /// </summary>
        private void MeldungstonSpielen(Ereignisart art)
        {
            string? pfad = Sendezentrale.Twitch.Meldungstoene.Datei(_einstellungen, art, null);
            if (pfad is not null)
            {
                Meldungsspieler.Spielen(pfad, _einstellungen.MeldungTonGeraet, _einstellungen.MeldungTonLautstaerke);
            }
        }

        /// <summary>Den für eine Meldungsart gewählten Ton einmal zur Probe spielen.</summary>
        private void MeldungstonProbe(Ereignisart art, string wahl)
        {
            // A running sound is stopped first so samples never overlap.
            Meldungsspieler.Anhalten();
            if (string.Equals(wahl, "aus", StringComparison.OrdinalIgnoreCase))
            {
                Melden("Für diese Meldung ist kein Ton eingestellt.");
                return;
            }
            string? ton = Sendezentrale.Twitch.Meldungstoene.Aufloesen(_einstellungen, art, wahl, null);
            // A choice that cannot be resolved names the folder that was searched.
            if (ton is null)
            {
                Melden(Sprache.T("Ton «{0}» nicht gefunden — im Ordner der Töne ({1}).",
                    wahl, Sendezentrale.Twitch.Meldungstoene.Ordner(_einstellungen, null)));
                return;
            }
            Meldungsspieler.Spielen(ton, _einstellungen.MeldungTonGeraet, _einstellungen.MeldungTonLautstaerke);
        }

        /// <summary>
        /// Eine Probe am Leitstand: ein Folger und ein Raid, mit der Anzeigedauer
        /// und dem Ton aus den Einstellungen.
        /// </summary>
        private void LeitstandProbe()
        {
            if (_leitstand is null)
            {
                Melden("Erst den Leitstand anzeigen.");
                return;
            }
            DateTimeOffset jetzt = DateTimeOffset.Now;
            // Both sample messages use the same display time as real ones.
            _leitstand.Melden(new Twitchereignis(Ereignisart.Follower, Sprache.T("Probe"), Sprache.T("folgt dir jetzt"), jetzt), _einstellungen.MeldungSekunden);
            _leitstand.Melden(new Twitchereignis(Ereignisart.Raid, Sprache.T("Probe"), Sprache.T("raidet mit 12 Zuschauern"), jetzt), _einstellungen.MeldungSekunden);
            // Der Ton dazu, wie bei einer echten Meldung.
            MeldungstonSpielen(Ereignisart.Follower);
            MeldungstonSpielen(Ereignisart.Raid);
        }

        private void LeitstandProbe_Click(object sender, RoutedEventArgs e)
        {
            LeitstandProbe();
        }
    }
}
