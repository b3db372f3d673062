using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Erkennung;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    // ==================================================================
    // Regie — OBS fernsteuern und Sendungen starten
    // ==================================================================

    private async void RegieNeuAnsetzen_Click(object sender, RoutedEventArgs e)
    {
        var termin = RegieGewaehlterTermin;
        if (termin == null)
        {
            Melden("Kein Termin gewählt.");
            return;
        }
        await NeuAnsetzenAsync(termin);
    }

    /// <summary>Der Knopf erscheint nur, wenn keine Sendung läuft und der Termin
    /// schon gestartet, gescheitert oder verstrichen ist.</summary>
    private void RegieNeuAnsetzenZeigen()
    {
        // The button may not exist yet while the window is still being built.
        if (RegieNeuAnsetzenKnopf == null)
        {
            return;
        }
        var termin = RegieGewaehlterTermin;
        // The button appears only with a show selected and nothing on air. The show must also have
        // started already, be the one the automation failed on, or have a start in the past.
        var zeigen = termin != null && _sendung == null && !_ablaufLaeuft
            && (termin.GestartetAm.HasValue || termin.Kennung == _automatikGescheitert || termin.Beginn < DateTime.Now);
        RegieNeuAnsetzenKnopf.Visibility = zeigen ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task NeuAnsetzenAsync(Streamtermin vorlage)
    {
        // Rescheduling while on air would clear schedule entries and uploads of the running show.
        if (_sendung != null || _ablaufLaeuft)
        {
            Melden("Gerade läuft eine Sendung — erst ENDE, dann neu ansetzen.");
            return;
        }
        // Re-reads the show from the database so the latest stored state is used. It falls back to
        // the passed object if no stored entry has the same Kennung.
        var termin = _datenbank.Streams().FirstOrDefault(t => t.Kennung == vorlage.Kennung) ?? vorlage;
        var jetzt = DateTime.Now;
        var aufnahmen = Neuansetzung.Aufnahmen(_uploads.Alle, termin, jetzt);
        var offen = aufnahmen.Where(a => !a.Erledigt).ToList();
        var oben = aufnahmen.Where(a => a.Erledigt).ToList();
        // One entry per pending recording, joined by commas. It uses the recording time as HH:mm,
        // or the file name if no time can be found, plus the size when it is above zero, e.g.
        // "20:15 (size), 21:40".
        var offenText = offen.Count == 0 ? string.Empty : string.Join(", ", offen.Select(a =>
        {
            var zeit = Aufnahmezeit.Ermitteln(a.Datei);
            var text = zeit.HasValue ? zeit.Value.ToString("HH:mm") : a.Dateiname;
            return text + (a.Groesse > 0L ? " (" + Paketablage.Groesse(a.Groesse) + ")" : string.Empty);
        }));
        var wahl = Neuansetzenfenster.Zeigen(this, termin, Neuansetzung.VorschlagBeginn(termin, jetzt), offenText,
            oben.Select(a => $"youtu.be/{a.VideoId} — {a.Titel} ({a.Sichtbarkeit})").ToList(), _einstellungen.AutostartAn);
        if (wahl == null)
        {
            return;
        }
        if (wahl.Oben == Aufnahmewahl.ObenLoeschen)
        {
            var liste = string.Join("\n", oben.Select(a => "• youtu.be/" + a.VideoId + " — " + a.Titel));
            if (MessageBox.Show(this, Sprache.T("Diese Videos bei YouTube ENDGÜLTIG löschen?\n\n{0}", liste),
                    Sprache.T("Neu ansetzen"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                // Declining the confirmation downgrades the choice to keep. The deletion loop
                // further down then never runs for these videos.
                wahl = wahl with { Oben = Aufnahmewahl.ObenLassen };
            }
        }
        RegieMelden(Sprache.T("=== NEU ANSETZEN «{0}»: {1:dd.MM. HH:mm} → {2:dd.MM. HH:mm} ===", termin.Titel, termin.Beginn, wahl.Beginn));

        // Alte Einträge bei den Diensten abräumen.
        IZeitplanziel[] ziele = { Twitch, YouTubeFuerTermin(termin), Discord };
        // Each service gets the same treatment: skip if there is no stored identifier, then
        // delete, then forget the identifier.
        foreach (var ziel in ziele)
        {
            var kennung = ziel.Kennung(termin);
            if (kennung.Length == 0)
            {
                continue;
            }
            if (!ziel.Angemeldet)
            {
                RegieMelden(Sprache.T("Neu ansetzen: bei {0} ist niemand angemeldet — der alte Eintrag bleibt dort stehen.", ziel.Name));
                continue;
            }
            try
            {
                // Runs on the thread pool so the window stays responsive during the network call.
                var geloescht = await Task.Run(() => ziel.LoeschenAsync(kennung, CancellationToken.None));
                RegieMelden(geloescht
                    ? Sprache.T("Neu ansetzen: {0} — alter Eintrag gelöscht.", ziel.Name)
                    : Sprache.T("Neu ansetzen: {0} — der alte Eintrag ist schon eine Aufzeichnung und bleibt.", ziel.Name));
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("Neu ansetzen: {0} — alter Eintrag nicht gelöscht: {1}", ziel.Name, ex.Message));
            }
            // The stored identifier is cleared after a deletion, after the "already a recording"
            // answer and after an exception. It is never cleared when nobody is logged in, because
            // that path continues earlier.
            ziel.Kennung(termin, string.Empty);
        }

        if (wahl.Offen == Aufnahmewahl.NichtHochladen && offen.Count > 0)
        {
            var aktuell = _uploadAktuell;
            // If the upload currently running belongs to the discarded recordings, it is cancelled
            // first. The loop then waits up to 50 × 200 ms = 10 s for it to stop before the jobs
            // are removed.
            if (aktuell != null && offen.Contains(aktuell))
            {
                _uploadAbbruch?.Cancel();
                for (var versuch = 0; versuch < 50 && _uploadLaeuft; versuch++)
                {
                    await Task.Delay(200);
                }
            }
            foreach (var auftrag in offen)
            {
                _uploads.Entfernen(auftrag);
                RegieMelden(Sprache.T("Neu ansetzen: Aufnahme «{0}» wird nicht hochgeladen (aus der Warteschlange genommen, die Datei bleibt).", auftrag.Dateiname));
            }
            // Restarts the queue without awaiting it, so the next remaining upload can begin while
            // rescheduling goes on.
            _ = UploadWeiterAsync();
        }

        if (wahl.Oben == Aufnahmewahl.ObenLoeschen)
        {
            foreach (var auftrag in oben)
            {
                try
                {
                    await YouTubeFuerKonto(auftrag.Konto).VideoLoeschenAsync(auftrag.VideoId, default);
                    // A job leaves the list only after YouTube confirmed the deletion. A failed
                    // deletion keeps the job and only logs the error.
                    _uploads.Entfernen(auftrag);
                    RegieMelden(Sprache.T("Neu ansetzen: youtu.be/{0} bei YouTube gelöscht.", auftrag.VideoId));
                }
                catch (Exception ex)
                {
                    RegieMelden(Sprache.T("Neu ansetzen: youtu.be/{0} nicht gelöscht — {1}", auftrag.VideoId, ex.Message));
                }
            }
        }

        Neuansetzung.Zuruecksetzen(termin, wahl.Beginn);
        // Only a planned show is flagged as set by hand.
        if (termin.Geplant)
        {
            termin.VonHand = true;
        }
        _datenbank.StreamSpeichern(termin);
        // With automation chosen, the failure marker is cleared only if it points at this show; a
        // marker for another show stays. Without automation, this show becomes the marker, which
        // also keeps the reschedule button visible.
        _automatikGescheitert = wahl.Automatik
            ? (_automatikGescheitert == termin.Kennung ? string.Empty : _automatikGescheitert)
            : termin.Kennung;
        RegieMelden(Sprache.T(!_einstellungen.AutostartAn
            ? "Neu ansetzen: Termin auf {0:dd.MM. HH:mm} gesetzt."
            : wahl.Automatik
                ? "Neu ansetzen: Termin auf {0:dd.MM. HH:mm} gesetzt — die Automatik startet ihn."
                : "Neu ansetzen: Termin auf {0:dd.MM. HH:mm} gesetzt — START von Hand.", termin.Beginn));
        StreamsLaden();
        RegieTermineLaden();
        // Schedule entries are synced only if the new start is still plannable. Otherwise START
        // creates the broadcast itself.
        if (Neuansetzung.Planbar(termin, DateTime.Now))
        {
            await ZeitplaeneAbgleichenAsync();
        }
        else
        {
            RegieMelden(Sprache.T("Neu ansetzen: Beginn ist jetzt — kein Zeitplan-Eintrag, der START legt die Sendung an."));
        }
        // A failure to publish the website is logged and does not undo the rescheduling done so
        // far.
        try
        {
            await StreamsVeroeffentlichenAsync(false);
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Neu ansetzen: Webseite — {0}", ex.Message));
        }
        RegieNeuAnsetzenZeigen();
        Melden(Sprache.T("«{0}» neu angesetzt auf {1:dd.MM. HH:mm} — Einzelheiten im Regie-Protokoll.", termin.Titel, termin.Beginn));
    }

    /// <summary>Sorgt dafür, dass OBS läuft und an der Fernsteuerung antwortet;
    /// startet es bei Bedarf.</summary>
    private async Task<bool> ObsBereitAsync(string wofuer)
    {
        var befund = Obserkennung.Erkennen(null);
        if (!befund.Bereit)
        {
            MessageBox.Show(this, befund.Rat, "OBS", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // A connection alone is not enough; a request must also succeed.
        var bereit = _obs?.Verbunden ?? false;
        if (bereit)
        {
            bereit = await ObsAntwortetAsync();
        }
        if (bereit)
        {
            return true;
        }
        // OBS is (re)started only if it is not running or is shutting down. A running OBS that
        // does not answer is just waited for.
        if (!ObsProgramm.Laeuft() || ObsProgramm.FaehrtHerunter())
        {
            var pfad = ObsProgramm.Finden(_einstellungen.ObsPfad);
            if (pfad == null)
            {
                MessageBox.Show(this, Sprache.T("OBS läuft nicht, und obs64.exe wurde nicht gefunden — um {0}, muss OBS laufen.\n\nDen Pfad trägst du unter ⚙ Einstellungen → OBS ein («Wo OBS liegt»).", Sprache.T(wofuer)),
                    Sprache.T("OBS starten"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            Melden(Sprache.T("OBS wird gestartet, um {0} …", Sprache.T(wofuer)));
            if (!await ObsProgramm.StartenAsync(pfad, TimeSpan.FromSeconds(2), null))
            {
                MessageBox.Show(this, Sprache.T("OBS liess sich nicht starten: {0}", pfad),
                    Sprache.T("OBS starten"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            RegieMelden(Sprache.T("OBS gestartet: {0}", pfad));
        }
        // Polls every 2 s until StartGeduld has passed. Each round reconnects and then checks with
        // a real request.
        var ende = DateTime.Now + StartGeduld;
        while (DateTime.Now < ende)
        {
            bereit = await RegieVerbindenAsync(true);
            if (bereit)
            {
                bereit = await ObsAntwortetAsync();
            }
            if (bereit)
            {
                return true;
            }
            Melden(Sprache.T("Warte auf OBS … {0:00} s", (ende - DateTime.Now).TotalSeconds));
            await Task.Delay(2000);
        }
        MessageBox.Show(this, Sprache.T("OBS antwortet nicht an der Fernsteuerung.\n\nIn OBS: Werkzeuge → WebSocket-Servereinstellungen → «WebSocket-Server aktivieren». Danach unter ⚙ Einstellungen → OBS auf «OBS suchen» drücken."),
            Sprache.T("OBS antwortet nicht"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task<bool> ObsAntwortetAsync()
    {
        if (_obs == null)
        {
            return false;
        }
        try
        {
            // Five seconds without an answer counts as not answering.
            using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _obs.SzenensammlungenAsync(abbruch.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>OBS ist verbunden, lehnt Anfragen aber mit Code 207 ab.</summary>
    private async Task<bool> ObsTaubAsync()
    {
        if (_obs?.Verbunden != true)
        {
            return false;
        }
        try
        {
            using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _obs.SzenensammlungenAsync(abbruch.Token);
            return false;
        }
        catch (ObsFehler f) when (f.Code == 207)
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Beendet OBS nach Rückfrage; liefert, ob OBS jetzt zu ist und ob es vorher lief.</summary>
    private async Task<(bool, bool)> ObsGeschlossenAsync(string wofuer)
    {
        // If OBS was not running, it counts as closed and there is nothing to restart later.
        var liefVorher = ObsProgramm.Laeuft();
        if (!liefVorher)
        {
            return (true, false);
        }
        // The result has three states: true blocks closing, false lets prompts be confirmed
        // automatically, and null leaves any prompts for the user.
        var aktiv = await ObsAusgaengeAktivAsync();
        if (aktiv == true)
        {
            MessageBox.Show(this, Sprache.T("In OBS läuft gerade eine Sendung oder eine Aufnahme. Um {0}, müsste OBS beendet werden — das schnitte den laufenden Betrieb ab.\n\nErst die Sendung beenden, dann noch einmal drücken.", Sprache.T(wofuer)),
                Sprache.T("OBS läuft auf Sendung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, liefVorher);
        }
        if (MessageBox.Show(this, Sprache.T("Um {0}, muss OBS beendet werden — es schriebe seinen alten Stand sonst beim Beenden zurück.\n\nSoll die Sendezentrale OBS jetzt schliessen?", Sprache.T(wofuer)),
                Sprache.T("OBS beenden?"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return (false, liefVorher);
        }
        // Disconnecting first keeps the remote-control link from failing while the process goes
        // away.
        if (_obs != null)
        {
            await RegieTrennenAsync("Getrennt — OBS wird beendet.");
        }
        Melden("OBS wird beendet …");
        // The helper that answers OBS's exit prompts is started before the shutdown, so it is
        // already waiting when a prompt appears. It runs only when the outputs are known to be
        // idle, and it is awaited after the shutdown.
        var nachfrage = aktiv == false
            ? ObsDialog.BestaetigenAsync(EndeGeduld, default)
            : Task.FromResult(0);
        if (!aktiv.HasValue)
        {
            RegieMelden("OBS-Ausgänge nicht abfragbar — Nachfragen von OBS beim Beenden bleiben für dich stehen.");
        }
        await ObsProgramm.BeendenAsync(EndeGeduld, default);
        var gedrueckt = await nachfrage;
        // Gives the process up to 10 s more, checked every 500 ms, to actually exit.
        var bis = DateTime.Now.AddSeconds(10);
        while (ObsProgramm.Laeuft() && DateTime.Now < bis)
        {
            await Task.Delay(500);
        }
        if (ObsProgramm.Laeuft())
        {
            MessageBox.Show(this, Sprache.T("OBS läuft noch — vermutlich steht eine Nachfrage offen.\n\nBitte OBS von Hand beenden und noch einmal drücken. Dauerhaft abschalten lässt sich die Nachfrage in OBS unter Einstellungen → Allgemein → «Bestätigungsdialog beim Beenden anzeigen»."),
                Sprache.T("OBS beenden"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, liefVorher);
        }
        RegieMelden(gedrueckt > 0 ? Sprache.T("OBS beendet. ({0} Nachfrage(n) beantwortet.)", gedrueckt) : "OBS beendet.");
        await Task.Delay(1500);
        return (true, liefVorher);
    }

    private async void ObsWiederStarten(bool liefVorher)
    {
        // Offers a restart only if OBS was open before it was closed.
        if (!liefVorher)
        {
            return;
        }
        if (MessageBox.Show(this, Sprache.T("OBS war vorher offen. Soll es wieder gestartet werden?\n\nDer neue Stand gilt ab diesem Start."),
                Sprache.T("OBS wieder starten?"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }
        var pfad = ObsProgramm.Finden(_einstellungen.ObsPfad);
        if (pfad == null)
        {
            Melden("OBS wurde nicht gefunden — Pfad unter ⚙ Einstellungen → OBS.");
            return;
        }
        try
        {
            if (await ObsProgramm.StartenAsync(pfad, TimeSpan.FromSeconds(2), null))
            {
                Melden("OBS wird gestartet — der neue Stand gilt ab jetzt.");
                return;
            }
            Melden(Sprache.T("OBS liess sich nicht starten: {0}", pfad));
        }
        catch (Exception ex)
        {
            Melden(Sprache.T("OBS starten: {0}", ex.Message));
        }
    }

    // ==================================================================
    // OpenAI-kompatible KI
    // ==================================================================

    private Openaianfrage OpenAiAnfrage()
    {
        return new Openaianfrage(_einstellungen.OpenAiAdresse, Kiwahl.OpenAiSchluessel(_einstellungen, null), null, null);
    }

    private string MitSchluesselhinweis(string meldung)
    {
        var hinweis = Kiwahl.Schluesselhinweis(_einstellungen);
        // Without a hint the message is returned unchanged.
        if (hinweis == null || hinweis.Length <= 0)
        {
            return meldung;
        }
        return meldung + " — " + hinweis;
    }

    private Button OpenAiSchluesselEntfernenKnopf()
    {
        var knopf = new Button
        {
            Content = "Schlüssel entfernen",
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = _einstellungen.OpenAiSchluesselGeschuetzt.Length > 0,
            ToolTip = "Löscht den gespeicherten Schlüssel der OpenAI-kompatiblen KI in der Sendezentrale. Beim Anbieter bleibt er bestehen.",
        };
        knopf.Click += (_, _) =>
        {
            Kiwahl.SchluesselEntfernen(_einstellungen);
            EinstellungenSichern();
            FelderZeigen();
            StandNachziehen();
            Melden(Sprache.T("Schlüssel der OpenAI-kompatiblen KI entfernt."));
        };
        return knopf;
    }

    private FrameworkElement OpenAiVorlagenzeile()
    {
        var zeile = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var vorlage in Kiwahl.Vorlagen)
        {
            var knopf = new Button
            {
                Content = vorlage.Name,
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = vorlage.Modell.Length > 0
                    ? Sprache.T("Trägt die Adresse {0} und das Modell {1} ein.", vorlage.Adresse, vorlage.Modell)
                    : Sprache.T("Trägt die Adresse {0} ein und holt die Modelle, die dort laufen.", vorlage.Adresse),
            };
            knopf.Click += async (_, _) => await OpenAiVorlageAsync(vorlage);
            zeile.Children.Add(knopf);
            // Only presets whose address contains this host get a help button next to them.
            if (vorlage.Adresse.Contains("myai.swisscom", StringComparison.OrdinalIgnoreCase))
            {
                var hilfe = new Button
                {
                    Content = "?",
                    MinWidth = 34,
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 14, 6),
                    ToolTip = "Anleitung: Schlüssel bei Swisscom myAI erstellen",
                };
                hilfe.Click += (_, _) => AnleitungZeigen("myai");
                zeile.Children.Add(hilfe);
            }
        }
        var pruefen = new Button
        {
            Content = "Verbindung prüfen",
            Margin = new Thickness(8, 0, 0, 6),
            ToolTip = "Schickt eine Mini-Anfrage an Adresse und Modell; das Ergebnis steht in der Standzeile.",
        };
        pruefen.Click += async (_, _) => await OpenAiPruefenAsync();
        zeile.Children.Add(pruefen);
        return zeile;
    }

    private FrameworkElement OpenAiMitModellabruf(FrameworkElement feld)
    {
        var leiste = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        var abrufen = new Button
        {
            Content = "Modelle abrufen",
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Fragt die Adresse, welche Modelle sie für deinen Schlüssel anbietet (GET /models), und füllt damit die Auswahl.",
        };
        abrufen.Click += async (_, _) => await OpenAiModelleAsync(false);
        // The button must be docked before the field is added, so the field fills the remaining
        // space.
        DockPanel.SetDock(abrufen, Dock.Right);
        leiste.Children.Add(abrufen);
        leiste.Children.Add(feld);
        return leiste;
    }

    private async Task OpenAiVorlageAsync(Openaivorlage vorlage)
    {
        // Fields still open for editing are taken over first, so the preset only overwrites
        // address and model.
        OffeneFelderUebernehmen();
        _einstellungen.OpenAiAdresse = vorlage.Adresse;
        // A preset without a model keeps the current model.
        if (vorlage.Modell.Length > 0)
        {
            _einstellungen.OpenAiModell = vorlage.Modell;
        }
        EinstellungenSichern();
        FelderZeigen();
        StandNachziehen();
        if (vorlage.Modell.Length > 0)
        {
            Melden(MitSchluesselhinweis(Sprache.T("Vorlage «{0}» eingetragen: {1} · Modell {2}. Schlüssel einfügen, dann «Verbindung prüfen».", vorlage.Name, vorlage.Adresse, vorlage.Modell)));
            return;
        }
        Melden(Sprache.T("Vorlage «{0}» eingetragen: {1} — hole die Modelle …", vorlage.Name, vorlage.Adresse));
        // Presets without a model fetch the model list from the new address right away.
        await OpenAiModelleAsync(true);
    }
}
