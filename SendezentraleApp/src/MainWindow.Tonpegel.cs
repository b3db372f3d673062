using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;

namespace Sendezentrale.App;

public partial class MainWindow
{
    UIElement Tonzeile(Tonpegel pegel)
    {
        Grid zeile = new() { Margin = new Thickness(8, 0, 8, 6) };
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(182) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Looks up which design brought this source, matching the trimmed name without regard to
        // case; null means no design claims it.
        string? herkunft = Tonpegelzeilen.Designquellen(Designs)
            .FirstOrDefault(x => string.Equals(x.Item1, pegel.Quelle.Trim(), StringComparison.OrdinalIgnoreCase)).Item2;

        TextBlock name = new()
        {
            Text = pegel.Quelle,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = herkunft is null ? pegel.Quelle : pegel.Quelle + " — " + herkunft,
        };
        if (herkunft is not null)
        {
            name.Inlines.Add(new LineBreak());
            name.Inlines.Add(new Run(herkunft)
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            });
        }
        Grid.SetColumn(name, 0);

        Slider regler = new()
        {
            Minimum = -60,
            Maximum = 0,
            Value = Math.Clamp(pegel.Dezibel, -60, 0),
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(regler, 1);

        TextBlock wert = new()
        {
            Text = Dezibeltext(pegel.Dezibel),
            Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 96,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(wert, 2);

        CheckBox stumm = new()
        {
            Content = "stumm",
            IsChecked = pegel.Stumm,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        Grid.SetColumn(stumm, 3);

        regler.ValueChanged += (_, e) =>
        {
            // Set while the list is filled from code; without this check, setting slider and box
            // would count as user changes and be sent to OBS.
            if (_tonWirdGesetzt) return;
            // Snap is 1 dB, so rounding to one decimal only removes floating noise.
            pegel.Dezibel = Math.Round(e.NewValue, 1);
            wert.Text = Dezibeltext(pegel.Dezibel);
            TonGeaendert([pegel]);
            KoepfeNachziehen();
        };
        stumm.Checked += (_, _) =>
        {
            if (_tonWirdGesetzt) return;
            pegel.Stumm = true;
            TonGeaendert([pegel]);
            KoepfeNachziehen();
        };
        stumm.Unchecked += (_, _) =>
        {
            if (_tonWirdGesetzt) return;
            pegel.Stumm = false;
            TonGeaendert([pegel]);
            KoepfeNachziehen();
        };

        // Keeps the controls per level so they can be updated later without rebuilding the row.
        _tonzeilen[pegel] = (regler, wert, stumm);
        zeile.Children.Add(name);
        zeile.Children.Add(regler);
        zeile.Children.Add(wert);
        zeile.Children.Add(stumm);
        return zeile;
    }

    /// <summary>
    /// At -60 dB or below the row reads as off instead of a number.
    /// </summary>
    static string Dezibeltext(double db) => db <= -60 ? Sprache.T("aus") : $"{db:0.0} dB";

    void TonpegelMerken() => _einstellungen.Tonpegel = _tonpegel.ToList();

    async void TonpegelHolen_Click(object sender, RoutedEventArgs e)
    {
        if (!await ObsBereitAsync(Sprache.T("die Tonquellen aus OBS zu holen")))
        {
            TonpegelStand.Text = "OBS ist nicht bereit.";
            return;
        }
        try
        {
            TonpegelStand.Text = "Frage OBS …";
            var (quellen, hinweise) = await TonquellenAusObsAsync();
            if (quellen is null)
            {
                TonpegelStand.Text = "OBS antwortet nicht.";
                return;
            }
            // Merges the current list with what OBS reports; entries of other designs stay, so the
            // list can be longer than the OBS result.
            List<Tonpegel> zusammen = Tonpegelzeilen.Zusammenfuehren(_tonpegel, quellen, Designs);
            _tonpegel.Clear();
            _tonpegel.AddRange(zusammen);
            // Stores the merged list in the settings in memory; it is written to disk only by
            // saving.
            TonpegelMerken();
            TonlisteBauen();
            // Counts those kept entries that OBS did not report.
            int fremde = _tonpegel.Count - quellen.Count;
            TonpegelStand.Text = Sprache.T("{0} Tonquelle(n) aus OBS gelesen", quellen.Count)
                + (fremde > 0 ? Sprache.T(", dazu {0} Discord-/Spielquelle(n) anderer Designs", fremde) : string.Empty)
                + Sprache.T(". «Einstellungen speichern» behält sie.")
                + (hinweise.Count > 0 ? " " + string.Join(" · ", hinweise) + "." : string.Empty);
            foreach (string hinweis in hinweise)
                RegieMelden(hinweis);
        }
        catch (Exception ex)
        {
            TonpegelStand.Text = Sprache.T("Tonquellen lesen: {0}", ex.Message);
        }
    }

    void TonGeaendert(IEnumerable<Tonpegel> welche)
    {
        foreach (Tonpegel pegel in welche)
        {
            // Marks the level as set by hand, so TonwegSetzenAsync later writes it to OBS.
            pegel.Unberuehrt = false;
            _tonOffen.Add(pegel);
        }
        TonpegelMerken();
        // The timer is built once and reused; Stop then Start below restarts the 300 ms wait on
        // every change, so a dragged slider sends only after it rests.
        if (_tonTakt is null)
        {
            _tonTakt = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _tonTakt.Tick += async (_, _) =>
            {
                _tonTakt.Stop();
                await TonSofortInObsAsync();
            };
        }
        _tonTakt.Stop();
        _tonTakt.Start();
    }

    /// <summary>
    /// Runs when the 300 ms pause after the last slider or mute change ends. Settings are saved
    /// first, even if nothing is pending or OBS is absent.
    /// </summary>
    async Task TonSofortInObsAsync()
    {
        EinstellungenSichern();
        if (_tonOffen.Count == 0) return;
        // A send is still running: restart the timer so the new changes go out after it rather
        // than interleaving with it.
        if (_tonSendet)
        {
            _tonTakt?.Start();
            return;
        }
        ObsVerbindung? obs = _obs;
        if (obs is null || !obs.Verbunden)
        {
            // Pending changes are dropped here, not kept; the saved levels still hold them for the
            // next scene build.
            _tonOffen.Clear();
            TonpegelStand.Text = "OBS läuft nicht — die Pegel gelten beim nächsten Aufbau der Szenen.";
            return;
        }
        Overlaydesign? design = Designs.FirstOrDefault(d => d.Szenensammlung.Trim().Length > 0
            && string.Equals(d.Szenensammlung.Trim(), _sammlungAktiv, StringComparison.OrdinalIgnoreCase));
        // Null when no design owns the active scene collection; then no computer-audio source is
        // forced mute.
        string? rechnertonStumm = design is null ? null : Tonweg.RechnertonStummen(_einstellungen, design);
        List<(string Quelle, double Dezibel, bool Stumm)> offen = _tonOffen
            .Where(p => p.Quelle.Trim().Length > 0)
            .Select(p => (p.Quelle, p.Dezibel, Tonweg.StummWirksam(p, rechnertonStumm)))
            .ToList();
        // The queue is cleared before the first await, so changes made during the send start a
        // fresh queue and a fresh timer.
        _tonOffen.Clear();
        _tonSendet = true;
        int gesetzt = 0;
        try
        {
            using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(10));
            foreach (var (quelle, dezibel, stumm) in offen)
            {
                try
                {
                    await obs.PegelAsync(quelle, dezibel, abbruch.Token);
                    await obs.StummAsync(quelle, stumm, abbruch.Token);
                    gesetzt++;
                }
                catch (ObsFehler) { }
            }
            if (gesetzt > 0)
                TonpegelStand.Text = Sprache.T("In OBS gesetzt ({0}).", gesetzt);
        }
        catch (Exception ex)
        {
            TonpegelStand.Text = Sprache.T("Pegel in OBS: {0}", ex.Message);
        }
        finally
        {
            _tonSendet = false;
        }
    }

    async Task<(List<Tonquelle>? Quellen, IReadOnlyList<string> Hinweise)> TonquellenAusObsAsync()
    {
        using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(15));
        // Uses the open connection if there is one; otherwise opens a short-lived one that is
        // disposed on return.
        if (_obs?.Verbunden ?? false)
        {
            List<Tonquelle> quellen = await _obs.TonquellenAsync(abbruch.Token);
            IReadOnlyList<string> hinweise = await GlobaleTongeraeteAsync(_obs, abbruch.Token);
            return (quellen, hinweise);
        }
        Obsbefund befund = Obserkennung.Erkennen(null);
        // Null sources tell the caller OBS is not reachable, distinct from an empty list.
        if (!befund.Bereit || !Obserkennung.Laeuft())
            return (null, Array.Empty<string>());
        await using ObsVerbindung obs = new(befund.Adresse, befund.KennwortNoetig ? befund.Kennwort : string.Empty);
        await obs.VerbindenAsync(abbruch.Token);
        List<Tonquelle> gelesen = await obs.TonquellenAsync(abbruch.Token);
        IReadOnlyList<string> geraete = await GlobaleTongeraeteAsync(obs, abbruch.Token);
        return (gelesen, geraete);
    }

    async Task<int> TonpegelInObsSetzenAsync()
    {
        // Nothing stored means nothing to send; -1 below means OBS could not be reached, unlike 0.
        if (_einstellungen.Tonpegel.Count == 0) return 0;
        using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(20));
        if (_obs?.Verbunden ?? false)
            return await TonwegNachSammlungAsync(_obs, abbruch.Token);
        Obsbefund befund = Obserkennung.Erkennen(null);
        if (!befund.Bereit || !Obserkennung.Laeuft())
            return -1;
        await using ObsVerbindung obs = new(befund.Adresse, befund.KennwortNoetig ? befund.Kennwort : string.Empty);
        await obs.VerbindenAsync(abbruch.Token);
        return await TonwegNachSammlungAsync(obs, abbruch.Token);
    }

    async Task<int> TonwegSetzenAsync(ObsVerbindung obs, Overlaydesign? design, CancellationToken abbruch)
    {
        string? stumm = design is null ? null : Tonweg.RechnertonStummen(_einstellungen, design);
        int wieviele = 0;
        // Untouched levels are skipped so OBS keeps its own values for sources never changed here.
        foreach (Tonpegel pegel in _einstellungen.Tonpegel.Where(p => p.Quelle.Trim().Length > 0 && !p.Unberuehrt))
        {
            bool istStumm = Tonweg.StummWirksam(pegel, stumm);
            try
            {
                await obs.PegelAsync(pegel.Quelle, pegel.Dezibel, abbruch);
                await obs.StummAsync(pegel.Quelle, istStumm, abbruch);
                RegieMelden((istStumm
                        ? Sprache.T("Ton «{0}»: stumm, {1:0.0} dB gesetzt", pegel.Quelle, pegel.Dezibel)
                        : Sprache.T("Ton «{0}»: {1:0.0} dB gesetzt", pegel.Quelle, pegel.Dezibel))
                    + (istStumm && !pegel.Stumm
                        ? Sprache.T(" — Spiel und Discord haben eigene Quellen, sonst stünden sie doppelt im Ton.")
                        : "."));
                wieviele++;
            }
            catch (ObsFehler) { }
        }
        // The computer-audio source is muted even when it has no saved level of its own.
        if (stumm is not null && !_einstellungen.Tonpegel.Any(p => string.Equals(p.Quelle.Trim(), stumm, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await obs.StummAsync(stumm, true, abbruch);
                RegieMelden(Sprache.T("Ton «{0}»: stumm — Spiel und Discord haben eigene Quellen, sonst stünden sie doppelt im Ton.", stumm));
            }
            catch (ObsFehler) { }
        }
        // Per-source tracks need a design; without one, tracks are only completed where one is
        // missing.
        bool jeQuelle = design is not null && _einstellungen.Qualitaet.SpurenJeQuelle;
        try
        {
            foreach (Tonquelle quelle in await obs.TonquellenAsync(abbruch))
            {
                try
                {
                    if (jeQuelle)
                    {
                        await obs.SpurenAsync(quelle.Name, Tonweg.Spuren(quelle.Name, _einstellungen, design!, true), abbruch);
                        continue;
                    }
                    JsonElement antwort = await obs.AnfragenAsync("GetInputAudioTracks", new { inputName = quelle.Name }, abbruch);
                    IReadOnlyDictionary<string, bool>? ergaenzt = Tonweg.SpurenErgaenzt(Spurenbelegung(antwort));
                    // Null means the source already sits on the needed tracks; nothing is sent or
                    // reported.
                    if (ergaenzt is null) continue;
                    await obs.AnfragenAsync("SetInputAudioTracks", new { inputName = quelle.Name, inputAudioTracks = ergaenzt }, abbruch);
                    RegieMelden(Sprache.T("Ton «{0}»: auf Spur {1} (Stream) und {2} (Aufnahme) ergänzt — sonst fehlte er in einer der beiden.", quelle.Name, 1, 2));
                }
                catch (ObsFehler) { }
            }
            if (jeQuelle)
                RegieMelden(Sprache.T("Tonspuren gesetzt: 1 Stream, 2 Aufnahme, 3 Mikrofon, 4 Spiel, 5 Discord."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegieMelden(Sprache.T("Die Tonspuren liessen sich nicht setzen: {0}", ex.Message));
        }
        foreach (string hinweis in await GlobaleTongeraeteAsync(obs, abbruch))
            RegieMelden(hinweis);
        return wieviele;
    }

    static Dictionary<string, bool> Spurenbelegung(JsonElement antwort)
    {
        Dictionary<string, bool> spuren = new();
        if (antwort.ValueKind != JsonValueKind.Object
            || !antwort.TryGetProperty("inputAudioTracks", out JsonElement belegung)
            || belegung.ValueKind != JsonValueKind.Object)
            return spuren;
        foreach (JsonProperty spur in belegung.EnumerateObject())
            spuren[spur.Name] = spur.Value.ValueKind == JsonValueKind.True;
        return spuren;
    }

    async Task<IReadOnlyList<string>> GlobaleTongeraeteAsync(ObsVerbindung obs, CancellationToken abbruch)
    {
        try
        {
            JsonElement besondere = await obs.AnfragenAsync("GetSpecialInputs", null, abbruch);
            List<Tonweg.GlobalesTongeraet> geraete = new();
            // These are the fixed global device slots OBS reports; a slot that is absent, not a
            // string or empty is skipped.
            foreach (string art in new[] { "desktop1", "desktop2", "mic1", "mic2", "mic3", "mic4" })
            {
                if (!besondere.TryGetProperty(art, out JsonElement eintrag) || eintrag.ValueKind != JsonValueKind.String)
                    continue;
                string? name = eintrag.GetString();
                if (name is not { Length: > 0 })
                    continue;
                try
                {
                    geraete.Add(new Tonweg.GlobalesTongeraet(art, name, await obs.IstStummAsync(name, abbruch)));
                }
                catch (ObsFehler) { }
            }
            return Tonweg.GlobaleGeraete(geraete, _einstellungen);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<string>();
        }
    }

    static string Eigene
    {
        get
        {
            // Without a readable entry version the app reports 0.0.0, so any published version
            // counts as newer.
            Version v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    void UpdateNachsehen()
    {
        Versionszeile.Text = Sprache.T("Fassung {0}", Eigene);
        OrdnerTip.Text = Sprache.T("Angemeldet als: {0}\nDatenordner: {1}\nProgramm: {2}\n\nLäuft die App unter einem anderen Konto (etwa als Administrator gestartet), sieht sie in dessen Datenordner nach — dann fehlen Einstellungen und Termine, obwohl beide unversehrt an ihrem Platz liegen.",
            Environment.UserName, Ablage.Ordner, AppContext.BaseDirectory);
        UpdateZeigen();
        // Fire and forget: the window opens without waiting for the network.
        _ = UpdateImNetzPruefenAsync();
    }

    async Task UpdateImNetzPruefenAsync()
    {
        Neuerung? neu = await Aktualisierung.PruefenAsync("https://sendezentrale.example/version.json", "https://sendezentrale.example/", Eigene, default);
        // Redraws only when the result is a different object than the one already shown.
        if (ReferenceEquals(_neuerung, neu)) return;
        _neuerung = neu;
        UpdateZeigen();
    }

    void UpdateZeigen()
    {
        Versionszeile.Text = Sprache.T("Fassung {0}", Eigene);
        if (_neuerung is { } neu)
        {
            Versionszeile.Text += " · " + Sprache.T("neu verfügbar: {0}", neu.Version);
            UpdateKnopf.Content = Sprache.T(neu.SelbstAktualisierbar ? "Jetzt aktualisieren" : "Zur Webseite");
            UpdateKnopf.Visibility = Visibility.Visible;
            return;
        }
        UpdateKnopf.Visibility = Visibility.Collapsed;
    }

    async void UpdatePruefen_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while an install runs, since a new check would replace the pending update
        // object.
        if (_updateLaeuft) return;
        UpdatePruefenKnopf.IsEnabled = false;
        try
        {
            Melden(Sprache.T("Suche nach einer neueren Fassung …"));
            _neuerung = await Aktualisierung.PruefenAsync("https://sendezentrale.example/version.json", "https://sendezentrale.example/", Eigene, default);
            UpdateZeigen();
            if (_neuerung is { } neu)
            {
                Melden(neu.SelbstAktualisierbar
                    ? Sprache.T("Fassung {0} ist da — «Jetzt aktualisieren» lädt sie, prüft die Prüfsumme und spielt sie ein.", neu.Version)
                    : Sprache.T("Fassung {0} ist da — «Zur Webseite» öffnet die Produktseite mit dem Download.", neu.Version));
                return;
            }
            Melden(Sprache.T("Fassung {0} ist die neueste — nichts zu tun. (Geprüft: {1})", Eigene, "https://sendezentrale.example/"));
        }
        finally
        {
            UpdatePruefenKnopf.IsEnabled = true;
        }
    }

    async void UpdateInstallieren_Click(object sender, RoutedEventArgs e)
    {
        if (_updateLaeuft) return;
        if (_neuerung is not { } neu) return;
        // An install quits the app, so it is refused while K/D runs or while a broadcast,
        // recording or run sequence is active.
        if (_kdAbbruch is not null)
        {
            Melden(Sprache.T("Gerade läuft K/D — erst fertig machen oder anhalten, dann aktualisieren."));
            return;
        }
        // Updates that cannot install themselves only open the product page.
        if (!neu.SelbstAktualisierbar)
        {
            Aktualisierung.SeiteOeffnen(neu.Seite);
            return;
        }
        if (_streamAktiv || _aufnahmeSendung || _ablaufLaeuft)
        {
            Melden(Sprache.T("Gerade läuft eine Sendung — das Update wartet, bis sie vorbei ist."));
            return;
        }
        if (MessageBox.Show(this,
                Sprache.T("Fassung {0} laden und einspielen?\n\nDie Datei wird von der Produktseite geladen und gegen die veröffentlichte Prüfsumme geprüft. Dann beendet sich die Sendezentrale, das Setup läuft ohne Fragen durch, und die Sendezentrale startet wieder. Deine Daten und deine Lizenz liegen im Datenordner und bleiben unangetastet.", neu.Version),
                Sprache.T("Jetzt aktualisieren"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _updateLaeuft = true;
        UpdateKnopf.IsEnabled = false;
        UpdatePruefenKnopf.IsEnabled = false;
        try
        {
            // A negative progress value means the total size is unknown, so no percentage is
            // shown.
            Progress<double> fortschritt = new(p => Melden(p < 0
                ? Sprache.T("Update wird geladen …")
                : Sprache.T("Update wird geladen … {0:0} %", p * 100)));
            string datei = await Aktualisierung.HolenAsync(neu, fortschritt, default);
            Melden(Sprache.T("Prüfsumme stimmt — Setup wird gestartet, die Sendezentrale beendet sich gleich."));
            RegieMelden($"Update auf {neu.Version}: geladen und geprüft, Setup läuft still ({datei}).");
            // The setup is started before closing; the flag lets Close really quit instead of
            // being held back.
            Aktualisierung.Einspielen(datei);
            _wirklichBeenden = true;
            Close();
        }
        catch (Exception ex)
        {
            Fehler("Update", ex);
            // On failure both buttons come back so the user can try again; the flag is reset in
            // finally either way.
            UpdateKnopf.IsEnabled = true;
            UpdatePruefenKnopf.IsEnabled = true;
        }
        finally
        {
            _updateLaeuft = false;
        }
    }
}
