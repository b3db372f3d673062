using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private void OverlayLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Sprache.T("Logo wählen"),
            Filter = Sprache.T("Bilder (*.png;*.jpg;*.webp;*.svg)|*.png;*.jpg;*.jpeg;*.webp;*.svg|Alle Dateien|*.*"),
            InitialDirectory = Dateiordner.Start("logo", new[] { _einstellungen.LogoOrdner, OrdnerVon(_logoPfad) }),
        };
        if (dialog.ShowDialog(this) == true)
        {
            Dateiordner.Merken("logo", dialog.FileName);
            LogoZeigen(dialog.FileName);
            DesignGeaendert();
        }
    }

    /// <summary>Übernimmt den Port aus dem Eingabefeld (nur oberhalb von 1024) und speichert die Einstellungen, sofern erlaubt.</summary>
    private void OverlayEinstellungenMerken()
    {
        // A port is taken only if it parses and lies between 1025 and 65535. Any other input keeps
        // the previous port without a message.
        if (int.TryParse(OverlayPort.Text.Trim(), out var port) && port > 1024 && port < 65536)
            _einstellungen.OverlayPort = port;
        // Saving is skipped while the state forbids it, but the port is still updated in memory.
        if (_stand.DarfSpeichern)
            EinstellungenSpeicher.Speichern(_einstellungen);
    }

    /// <summary>Das Datenbild, das der Overlay-Server ausliefert — wird vom Server-Thread abgerufen, die Fensterwerte
    /// holt es über den Dispatcher.</summary>
    private Overlaydaten OverlayDaten()
    {
        var jetzt = DateTime.Now;
        Streamtermin termin = null;
        var sozial = string.Empty;
        var modus = "live";
        var szene = string.Empty;
        Overlaydesign design = null;
        // Window fields and WPF elements may only be read on the UI thread. The server thread
        // blocks here until the dispatcher has copied them.
        Dispatcher.Invoke(() =>
        {
            // The active scene counts only while OBS is connected. A scene name left over from an
            // earlier connection is ignored.
            szene = _obs?.Verbunden ?? false ? _aktiveSzene ?? string.Empty : string.Empty;
            termin = RegieGewaehlterTermin;
            design = DesignFuer(termin) ?? OverlayGewaehlt;
            sozial = Sozialzeile.AlsText((DesignFuer(termin) ?? OverlayGewaehlt)?.Sozial);
            var stil = AktuellerStil;
            modus = Overlaymodus.Bestimmen(DesignFuer(termin) ?? OverlayGewaehlt, _obs?.Verbunden ?? false, _aktiveSzene ?? string.Empty, stil);
        });

        var kommende = _datenbank.Streams()
            .Where(t => !t.Vorbei(jetzt) && !t.Abgesagt)
            .OrderBy(t => t.Beginn)
            .ToList();
        // When no appointment is selected, the earliest upcoming one that is not cancelled is
        // used. Past and cancelled appointments never appear.
        termin ??= kommende.FirstOrDefault();
        // "Next" means the first upcoming appointment that starts after the shown one. With no
        // appointment at all, it is simply the first upcoming one.
        var naechster = kommende.FirstOrDefault(t => termin == null || t.Beginn > termin.Beginn);

        Werbeeinblendung werbung = null;
        // Ads appear only for appointments that enable them. They also need a running server and
        // at least one usable motif; otherwise Werbung stays null.
        if (termin?.Werbung ?? false)
        {
            var vorrat = Werbevorrat.Lesen(_einstellungen.WerbebildDatei);
            var plan = Werbeplan.Fuer(design, _einstellungen);
            var stuecke = Werbevorrat.FuerTermin(plan.Ordnen(vorrat), vorrat, termin.WerbebilderListe);
            var server = _overlayServer;
            if (server != null && stuecke.Count > 0)
            {
                // The server is given the images first, and only then are their URLs asked for by
                // index, so index i matches piece i. Pieces without a URL are dropped.
                server.Werbebilder = [.. stuecke.Select(s => s.Bild)];
                var motive = stuecke
                    .Select((s, i) => new { Stueck = s.Ergaenzt(_einstellungen.WerbungTitel, _einstellungen.WerbungText, _einstellungen.WerbungLink), Url = server.WerbebildUrl(i) })
                    .Where(x => x.Url != null)
                    .Select(x => new Werbemotiv(x.Url, x.Stueck.Titel, x.Stueck.Text, x.Stueck.Link))
                    .ToList();
                if (motive.Count > 0)
                    werbung = plan.Einblendung(motive) with
                    {
                        Kennzeichnung = Werbekennzeichnung.Anzeige(_einstellungen.WerbungKennzeichnung),
                        KennzeichnungLage = Werbekennzeichnung.Lage(_einstellungen.WerbungKennzeichnungLage),
                    };
            }
        }

        Streckeneinblendung strecke = null;
        if (termin?.HatStrecke ?? false)
            strecke = new Streckeneinblendung(Rennstrecken.Standard.OderNurName(termin.Strecke), Math.Clamp(_einstellungen.StreckeninfoSekunden, 10, 600));

        var liveSeit = LiveGangMerken(termin?.Kennung, modus, jetzt);
        var daten = new Overlaydaten(termin?.Titel ?? string.Empty, termin?.Spiel ?? string.Empty, termin?.Beginn, sozial,
            naechster == null ? null : Sprache.ZZeit(naechster.Beginn, "ddd dd.MM. HH:mm", "ddd M/d h:mm tt") + " — " + naechster.Titel,
            jetzt, modus)
        {
            Werbung = werbung,
            Strecke = strecke,
            LiveSeit = liveSeit,
            Szene = szene,
            MikroStumm = MikroStumm ?? false,
            Wechsel = _wechselText,
            LikeAbo = _likeAboZaehler,
            MitDabei = GemeinsamOverlay().Item1,
            Partnerbild = GemeinsamOverlay().Item2,
        };
        // Each chat source is limited to 50 entries and the mix is also capped at 50. A source is
        // left out only when the design turns it off explicitly; a missing design keeps both.
        return daten with
        {
            Chat = Chatquellen.Mischen(
                design?.ChatTwitch == false ? null : _twitchchat?.Letzte(50),
                design?.ChatYouTube == false ? null : _youtubechat?.Letzte(50),
                50),
            ChatGemischt = _youtubechat != null && (design?.ChatYouTube ?? true) && (design?.ChatTwitch ?? true),
        };
    }

    /// <summary>Hält den Twitch-Chat auf dem eingestellten Kanal — ohne Kanal wird er beendet.</summary>
    private void ChatSicherstellen()
    {
        // The Twitch user setting comes first; if it gives no channel name, the channel from
        // Auftritt is used.
        var kanal = Twitchchat.Kanalname(_einstellungen.TwitchBenutzer);
        if (kanal.Length == 0)
            kanal = Twitchchat.Kanalname(Auftritt.Aus(_einstellungen).Kanal);
        if (kanal.Length == 0)
        {
            if (_twitchchat != null)
            {
                _twitchchat.Dispose();
                _twitchchat = null;
            }
            return;
        }
        // Reconnecting to the same channel is skipped, so repeated calls do not restart the chat.
        if (_twitchchat != null && _twitchchat.Kanal == kanal) return;
        _twitchchat?.Dispose();
        // Chat messages arrive on another thread and are passed to the UI thread before they reach
        // RegieMelden.
        _twitchchat = new Twitchchat(kanal, m => { Dispatcher.InvokeAsync(() => RegieMelden(m)); });
        _twitchchat.Starten();
    }

    /// <summary>Merkt, seit wann der Termin live ist: «start» setzt zurück, «live» stempelt beim ersten Mal oder
    /// nach einem Start; «frei» und «bild» lassen den Stand unberührt.</summary>
    private DateTime? LiveGangMerken(string terminKennung, string modus, DateTime jetzt)
    {
        // Both the overlay server thread and the UI thread call this, so reading and updating the
        // three live-time fields must stay inside one lock.
        lock (_liveGangSperre)
        {
            // A different appointment, or a switch to none, starts a fresh count. Otherwise the
            // previous show's start time would carry over.
            if (terminKennung != _liveGangTermin)
            {
                _liveGangTermin = terminKennung;
                _liveGangSeit = null;
                _liveGangModusZuvor = string.Empty;
            }
            // These modes report the stored time but change neither the stamp nor the previous
            // mode. A later "live" therefore still sees whatever mode came before them.
            if (modus is "frei" or "bild")
                return _liveGangSeit;
            if (modus == "start")
                _liveGangSeit = null;
            else if (modus == "live" && (!_liveGangSeit.HasValue || _liveGangModusZuvor == "start"))
                _liveGangSeit = jetzt;
            _liveGangModusZuvor = modus;
            return _liveGangSeit;
        }
    }

    /// <summary>Startet den Overlay-Server, falls er nicht schon läuft — false, wenn der Port belegt ist oder der Start scheitert.</summary>
    private bool OverlayServerSicherstellen()
    {
        // A server that is already running is reused unchanged. Port and remote control settings
        // take effect only after the server is stopped and started again.
        if (_overlayServer?.Laeuft ?? false) return true;
        // The port from the input field is stored first, so the check below and the new server use
        // the same port.
        OverlayEinstellungenMerken();
        _portBelegt = PortBelegt(_einstellungen.OverlayPort);
        if (_portBelegt)
        {
            OverlayStand.Text = PortMeldung;
            Melden(PortMeldung);
            return false;
        }
        try
        {
            _overlayServer = new Overlayserver(_einstellungen.OverlayPort, name => _overlayAblage.Finden(name), OverlayDaten);
            _overlayServer.Fehler += m => Dispatcher.InvokeAsync(() => OverlayStand.Text = "Server: " + m);
            // The remote command handler is attached only when remote control is on. Otherwise
            // Befehl is null.
            _overlayServer.Befehl = _einstellungen.FernbedienungAn ? new Func<string, Task<string>>(FernbefehlAsync) : null;
            _overlayServer.Starten();
            ChatSicherstellen();
            OverlayServerZeigen();
            // When OBS is already connected, the browser source is reloaded so it picks up the new
            // server. This runs without waiting for the result.
            if (_obs?.Verbunden ?? false)
                _ = OverlayNachVerbindungAsync();
            return true;
        }
        catch (System.Net.HttpListenerException)
        {
            // If the port is taken between the check and the start, the listener fails. This case
            // is reported like a busy port, and the half-built server is dropped.
            _portBelegt = true;
            _overlayServer = null;
            OverlayStand.Text = PortMeldung;
            Melden(PortMeldung);
            return false;
        }
        catch (Exception ex)
        {
            Fehler("Overlay-Server", ex);
            return false;
        }
    }

    /// <summary>Nach dem Verbinden mit OBS: Server sicherstellen und die Overlay-Browserquelle neu laden.</summary>
    private async Task OverlayNachVerbindungAsync()
    {
        if (_obs == null) return;
        // This may start the server itself. If that fails, the browser source is not reloaded.
        if (!OverlayServerSicherstellen()) return;
        var quelle = AktuellerStil.Overlayquelle.Trim();
        if (quelle.Length == 0) return;
        try
        {
            await _obs.BrowserQuelleNeuLadenAsync(quelle, default);
            RegieMelden(Sprache.T("Overlay-Browserquelle «{0}» in OBS neu geladen ({1}).", new object[] { quelle, _overlayServer.Url }));
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Overlay neu laden: {0}", new object[] { ex.Message }));
        }
    }

    private void OverlayServerZeigen()
    {
        var laeuft = _overlayServer?.Laeuft ?? false;
        OverlayServerKnopf.Content = laeuft ? "Server stoppen" : "Server starten";
        OverlayStand.Text = laeuft
            ? Sprache.T("Server läuft: {0} — Overlay-Adresse je Design: {0}overlay/<name>.html?modus=live", new object[] { _overlayServer.Url })
            : "Server aus. Er startet von selbst bei Vorschau oder „in OBS einhängen“ und läuft, bis die Sendezentrale geschlossen wird.";
    }

    private void OverlayServer_Click(object sender, RoutedEventArgs e)
    {
        if (_overlayServer?.Laeuft ?? false)
        {
            _overlayServer.Stoppen();
            OverlayServerZeigen();
            return;
        }
        OverlayServerSicherstellen();
    }

    private void OverlayTechnik_Click(object sender, RoutedEventArgs e)
    {
        OverlayTechnik.Visibility = OverlayTechnikSchalter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DesignStatusZeigen()
    {
        if (DesignObsStand == null) return;
        DesignObsStand.Text = _standSammlungen.Length > 0 ? _standVerbindung + "\n" + _standSammlungen : _standVerbindung;
    }

    private void OverlayVerbindungZeigen()
    {
        if (DesignObsStand == null) return;
        var verbunden = _obs?.Verbunden ?? false;
        if (!verbunden)
        {
            _standVerbindung = Sprache.T("OBS ist nicht verbunden — «Erstellen» startet es und legt die Sammlung an.");
            DesignStatusZeigen();
        }
        // Collections are checked only when the connection changes from off to on, not on every
        // status refresh.
        if (verbunden && !_obsWarVerbunden)
            DesignSammlungenPruefenAsync();
        _obsWarVerbunden = verbunden;
    }

    /// <summary>Prüft, in welchen Szenen des Stils die Overlay-Quelle liegt, und zeigt den Stand der Verbindung.</summary>
    private async Task OverlayObsStandAsync()
    {
        if (_obs == null || DesignObsStand == null)
        {
            OverlayVerbindungZeigen();
            return;
        }
        try
        {
            var gewaehlt = OverlayGewaehlt;
            // A selected design supplies its own scenes, with the first style as the base. Without
            // a selection, the current style is used.
            var stil = gewaehlt != null ? gewaehlt.MitStil(AlleStile[0]) : AktuellerStil;
            var quelle = stil.Overlayquelle;
            var teile = new List<string>();
            foreach (var (name, szene) in new[] { ("Live", stil.Liveszene), ("Start", stil.Startszene), ("Pause", stil.Pausenszene), ("Ende", stil.Endszene) })
            {
                // Scene slots that are empty are skipped, so they do not count as missing.
                if (szene.Trim().Length == 0) continue;
                var bezeichnung = Sprache.T(name);
                var liegt = await _obs.QuelleLiegtInAsync(szene, quelle, default);
                teile.Add(Sprache.T("{0} «{1}» {2}", new object[] { bezeichnung, szene, liegt ? "✓" : Sprache.T("fehlt") }));
            }
            var modus = Overlaymodus.Bestimmen(OverlayGewaehlt, true, _aktiveSzene ?? string.Empty, stil);
            _standVerbindung = Sprache.T("OBS verbunden{0}. Overlay «{1}» liegt in: {2}. Zeigt gerade: {3} (Szene «{4}»).", new object[]
            {
                _sammlungAktiv.Length > 0 ? Sprache.T(", Sammlung «{0}»", new object[] { _sammlungAktiv }) : string.Empty,
                quelle,
                string.Join(" · ", teile),
                Overlaymodus.Text(modus),
                _aktiveSzene,
            });
            DesignStatusZeigen();
        }
        catch (Exception ex)
        {
            _standVerbindung = Sprache.T("OBS verbunden — Stand nicht lesbar: {0}", new object[] { ex.Message });
            DesignStatusZeigen();
        }
    }

    private void OverlayBeenden()
    {
        _overlayServer?.Stoppen();
    }

    /// <summary>
    /// Half the font size, kept between 6 and 24 on the stage. For example, 30 gives 15 and 60
    /// gives 24.
    /// </summary>
    private static double Buehnenschrift(Overlaydesign d) =>Math.Clamp(d.Schriftgroesse / 2.0, 6, 24);

    private void FremdeZeichnen(Overlaydesign d)
    {
        // An element with an assigned scene is shown by scene name, ignoring case, once a stage
        // scene is set. All other elements are shown by the stage mode.
        var sichtbare = d.Fremdoverlays.Where(f => f.Taugt() && (Fremdelemente.Element(d, f) != null && _buehnenSzene.Length > 0 ? Fremdelemente.Szenen(d, f).Contains(_buehnenSzene, StringComparer.OrdinalIgnoreCase) : f.SichtbarIn(_buehnenModus))).ToList();
        for (var i = 0; i < sichtbare.Count; i++)
        {
            var f = sichtbare[i];
            var akzent = Pinsel(d.Akzent, "#E5231F");
            if (f.Frei)
            {
                // The index is taken from the full list, not from the visible one, because the tag
                // must address the element in d.Fremdoverlays.
                FremdkachelZeichnen(d, f, d.Fremdoverlays.IndexOf(f), akzent);
                DashkaestenZeichnen(d, f);
                continue;
            }

            var (ox, oy, ow, oh) = f.Rahmen();
            // The frame is given in percent of a 960×540 stage. For example, ox = 50 places it at
            // x = 480.
            double pw = 960.0 * ow / 100, ph = 540.0 * oh / 100;
            double px = 960.0 * ox / 100, py = 540.0 * oy / 100;
            // ein nicht freies Element sitzt als Rechteck — nur gestrichelt, damit es nach Platzhalter aussieht
            var rahmen = new Rectangle{Width = Math.Max(10, pw - 10), Height = Math.Max(10, ph - 10), Stroke = akzent, StrokeThickness = 2, StrokeDashArray = new DoubleCollection{4, 3}, RadiusX = 6, RadiusY = 6, Opacity = 0.75, IsHitTestVisible = false};
            Canvas.SetLeft(rahmen, px + 5); Canvas.SetTop(rahmen, py + 5);
            BuehneBausteine.Children.Add(rahmen);
            var zeile = new Border{Background = akzent, CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 2, 5, 2), Opacity = 0.9, IsHitTestVisible = false,
                Child = new TextBlock{Text = Sprache.T("{0} · {1} · Webseite, hier nicht darstellbar", new object[] { f.Name, Modisaetze.Text(f.Modi) }), FontSize = Buehnenschrift(d), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.Black)}};
            // Labels are shifted down by their position in the visible list, so labels of
            // overlapping frames stack instead of covering each other.
            Canvas.SetLeft(zeile, px + 5 + 6); Canvas.SetTop(zeile, py + 5 + 30 + i * (Buehnenschrift(d) + 12));
            BuehneBausteine.Children.Add(zeile);
            DashkaestenZeichnen(d, f);
        }
    }
    /// <summary>Ein freies Element auf der Bühne: gestrichelter Rahmen + Namenszeile, verschieb- und skalierbar wie
    /// die Bausteine (Griff). Liegt in der BuehneBausteine.</summary>
    private void FremdkachelZeichnen(Overlaydesign d, Fremdoverlay f, int index, SolidColorBrush akzent)
    {
        // A negative index means the element is not in the list. Without this check, the tag would
        // point at nothing.
        if (index < 0) return;

        var (ox, oy, ow, oh) = f.Rahmen();
        // Umriss + Namensleiste gehören zusammen in dieselbe Kachel: so wachsen sie gemeinsam, und die Leiste liegt
        // über dem Umriss statt als eigenes kleines Fähnchen darüber oder darunter
        var kachel = new Grid();
        kachel.Children.Add(new Rectangle{Stroke = akzent, StrokeThickness = 2, StrokeDashArray = new DoubleCollection{4, 3}, RadiusX = 4, RadiusY = 4, Fill = new SolidColorBrush(Color.FromArgb(34, akzent.Color.R, akzent.Color.G, akzent.Color.B)), IsHitTestVisible = false});
        kachel.Children.Add(new Border{Background = akzent, CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 1, 5, 1), Opacity = 0.9, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4), IsHitTestVisible = false,
            Child = new TextBlock{Text = $"{f.Name} · {f.Groesse:0} %", FontSize = Math.Min(Buehnenschrift(d), 11), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.Black), TextTrimming = TextTrimming.CharacterEllipsis}});
        kachel.Children.Add(Griff(d));
        var b = new Border{
            Width = Math.Max(12, BuehneX * ow), Height = Math.Max(8, BuehneY * oh),
            Tag = FremdTag + index, Cursor = System.Windows.Input.Cursors.SizeAll,
            Background = System.Windows.Media.Brushes.Transparent,
            Child = kachel,
            ToolTip = f.Name,
        };
        b.MouseLeftButtonDown += Baustein_MouseDown;
        Canvas.SetLeft(b, BuehneX * ox); Canvas.SetTop(b, BuehneY * oy);
        BuehneBausteine.Children.Add(b);
    }
    /// <summary>Eine freie Kachel ist abgelegt: den Rahmen ablesen (Größe mitnehmen, wenn sie per Ziehen am Griff
    /// verstellt wurde), ablegen, speichern und neu zeichnen.</summary>
    private bool FremdAbgelegt(Overlaydesign d, Border kachel, string tag, double? neueBreite = null)
    {
        if (!tag.StartsWith(FremdTag, StringComparison.Ordinal)) return false;
        // A tag whose number does not parse, or is out of range, still counts as handled: only the
        // stage is redrawn and nothing is saved.
        if (int.TryParse(tag.Substring(FremdTag.Length), out var i) && i >= 0 && i < d.Fremdoverlays.Count)
        {
            var f = d.Fremdoverlays[i];
            // eine per Griff gezogene Kachel trägt die Größe mit
            if (neueBreite is { } bnd) f.Groesse = bnd / BuehneX / Math.Max(1, f.AusschnittBreite) * 100;
            f.X = Canvas.GetLeft(kachel) / BuehneX;
            f.Y = Canvas.GetTop(kachel) / BuehneY;
            // Position is clamped before rounding, so the rounded value stems from a valid
            // position.
            f.Begrenzen();
            // auf zwei Nachkommastellen gerundet — zwei Ziehungen, die auf denselben Platz fallen, ergeben dieselbe Lage
            (f.X, f.Y) = (Math.Round(f.X, 2), Math.Round(f.Y, 2));
            OverlayDesignSpeichern(d);
            FremdZeigen(d);
        }
        BuehneZeigen();
        return true;
    }

    /// <summary>Richtet die Bühnenvorschau ein: Vorlagenreihe, Rahmen und Ebenen.</summary>
    private void BuehneEinrichten()
    {
        VorlagenreiheFuellen();
        // A failure while rolling out the frames does not stop the rest of the stage setup.
        try { Overlayserver.RahmenAusrollen(); } catch { }
        EbenenEinrichten();
    }
}
