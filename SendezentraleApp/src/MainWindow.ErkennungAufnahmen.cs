using System.IO;

using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using static Sendezentrale.Highlights.Markenablage;
using Sendezentrale.Sprachen;
using Sendezentrale.Spiele;
using Sendezentrale.YouTube;

using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;

using SWC = System.Windows.Controls;
using WK = System.Windows.Input.Key;
using WMB = System.Windows.MessageBox;
using WMessageBoxButton = System.Windows.MessageBoxButton;
using WMessageBoxImage = System.Windows.MessageBoxImage;
using WMessageBoxResult = System.Windows.MessageBoxResult;
using WR = System.Windows.RoutedEventArgs;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private void ErkEreignisBearbeiten_Click(object sender, WR e)
    {
        if (_erkWissen is null || ErkGewaehlt is not { } ereignis)
        {
            return;
        }
        if (Erkennungsereignisfenster.Bearbeiten(this, _erkWissen.Spiel, ereignis, _erkWissen.Ereignisse) is not { } ergebnis)
        {
            return;
        }
        var neu = ergebnis.Ereignis;
        int index = _erkWissen.Ereignisse.IndexOf(ereignis);
        if (index < 0)
        {
            return;
        }
        var hineinlegen = ergebnis.Hineinlegen.Length > 0 ? Erkennungsumzug.Finden(_erkWissen, ergebnis.Hineinlegen) : null;
        // Stays empty unless events are merged, so the marker loop below does nothing for a plain
        // edit.
        var vordem = new List<Stand>();
        if (hineinlegen is not null)
        {
            var vorschau = Erkennungsumzug.Vorschau(_erkWissen, neu, hineinlegen);
            vordem = ErkMarkenDesSpiels(_erkWissen.Spiel);
            // The preview counts markers on copies so the confirmation can show a number without
            // touching the loaded markers; the real rewrite happens after confirmation on the same
            // list in vordem.
            int vordemGefunden = vordem.Sum(st => Erkennungsumzug.MarkenUmschreiben(ErkMarkenKopie(st), hineinlegen, neu));
            string umzug = Sprache.T(vorschau.Beispiele == 1 ? "{0} Beispiel" : "{0} Beispiele", vorschau.Beispiele)
                + Sprache.T(vorschau.Woerter == 1
                    ? " und {0} Wort ziehen zu «{1}» um, «{2}» verschwindet."
                    : " und {0} Wörter ziehen zu «{1}» um, «{2}» verschwindet.",
                    vorschau.Woerter, Sprache.T(neu.Name), Sprache.T(hineinlegen.Name));
            string marken = vordemGefunden > 0
                ? "\n\n" + Sprache.T(vordemGefunden == 1
                    ? "{0} Marke in ausgewerteten Aufnahmen wird zu «{1}»."
                    : "{0} Marken in ausgewerteten Aufnahmen werden zu «{1}».", vordemGefunden, Sprache.T(neu.Name))
                : string.Empty;
            if (WMB.Show(this, Sprache.T("«{0}» in «{1}» legen?", Sprache.T(hineinlegen.Name), Sprache.T(neu.Name)) + "\n\n" + umzug + marken,
                    Sprache.T("Erkennung — zusammenlegen"), WMessageBoxButton.YesNo, WMessageBoxImage.Question) != WMessageBoxResult.Yes)
            {
                return;
            }
        }
        // The edited event replaces the old one at the same position, so the list order and the
        // selection stay stable.
        _erkWissen.Ereignisse[index] = neu;
        // Examples follow the event's new example kind; matching goes by Kennung, which the edit
        // keeps.
        foreach (var beispiel in _erkWissen.Beispiele.Where(b => b.Ereignis == neu.Kennung))
        {
            beispiel.Art = neu.Beispielart;
        }
        string stand = string.Empty;
        if (hineinlegen is not null)
        {
            var ergebnisZusammenlegung = Erkennungsumzug.Zusammenlegen(_erkWissen, neu, hineinlegen);
            int markenGesamt = 0;
            foreach (var st in vordem)
            {
                // Only markers that actually changed are written back; a recording with zero
                // rewrites is not saved again.
                int umgeschrieben = Erkennungsumzug.MarkenUmschreiben(st, hineinlegen, neu);
                if (umgeschrieben == 0)
                {
                    continue;
                }
                // One recording that cannot be saved is reported and skipped, so the others are
                // still rewritten and the count in the status only includes saved ones.
                try
                {
                    KdMarken.Speichern(st.Aufnahme, st.Dauer, st.Momente, st.MitKi, st.Runden, st.Erkannt, st.Ablesungen);
                    markenGesamt += umgeschrieben;
                }
                catch (System.Exception ex)
                {
                    RegieMelden(Sprache.T("Erkennung: Marken von {0} nicht umgeschrieben — {1}", Path.GetFileName(st.Aufnahme), ex.Message));
                }
            }
            stand = Sprache.T("«{0}» liegt jetzt in «{1}»: {2} Beispiele, {3} Wörter, {4} Marken umgeschrieben.",
                Sprache.T(hineinlegen.Name), Sprache.T(neu.Name), ergebnisZusammenlegung.Beispiele, ergebnisZusammenlegung.Woerter, markenGesamt);
            // If the open editor shows one of the rewritten recordings, its markers are reloaded
            // from disk, so it does not keep the old event and write it back later.
            if (_kdEditor is { Aufnahme.Length: > 0 } ed && vordem.Any(st => string.Equals(st.Aufnahme, ed.Aufnahme, System.StringComparison.OrdinalIgnoreCase)) && KdMarken.Laden(ed.Aufnahme) is { } frisch)
            {
                ed.MomenteErsetzen(frisch.Momente);
            }
        }
        // When saving the knowledge fails, the list and the status are not refreshed; the markers
        // above are already rewritten at that point.
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        ErkEreignisseZeigen();
        // The list is rebuilt, so the selection is restored by Kennung rather than by the old
        // object.
        ErkEreignisListe.SelectedItem = _erkEreignisse.FirstOrDefault(z => z.Kennung == neu.Kennung);
        ErkKdNachziehen();
        if (stand.Length > 0)
        {
            ErkStand.Text = stand;
            RegieMelden(Sprache.T("Erkennung «{0}»: {1}", _erkWissen.Spiel, stand));
        }
    }

    /// <summary>Die Marken der schon ausgewerteten Aufnahmen des Spiels.</summary>
    private List<Stand> ErkMarkenDesSpiels(string spiel)
    {
        // Any failure while reading the markers counts as "no markers", so a merge then rewrites
        // none.
        try
        {
            // A recording belongs to the game when its schedule entry's game name matches;
            // recordings without an entry compare against an empty name.
            return KdMarken.Alle()
                .Where(st => Spielekatalog.NamenPassen(KdTermin(st.Aufnahme)?.Spiel.Trim() ?? string.Empty, spiel))
                .ToList();
        }
        catch (System.Exception)
        {
            return new List<Stand>();
        }
    }

    /// <summary>Eine Kopie der Marken einer Aufnahme — die Vorschau des Zusammenlegens zählt an ihr, ohne die geladenen
    /// Marken anzurühren.</summary>
    private static Stand ErkMarkenKopie(Stand stand)
        => System.Text.Json.JsonSerializer.Deserialize<Stand>(System.Text.Json.JsonSerializer.Serialize(stand))!;

    private void ErkEreignisEntfernen_Click(object sender, WR e)
    {
        if (_erkWissen is null || _erkSammlung is null || ErkGewaehlt is not { } ereignis)
        {
            return;
        }
        // Collected before removal so that the count in the confirmation and in the report stay
        // correct after the list changes.
        var beispiele = _erkWissen.Beispiele.Where(b => b.Ereignis == ereignis.Kennung).ToList();
        bool killOderTod = Erkennungsmodell.IstKillOderTod(ereignis);
        string fuerWas = Sprache.T("«{0}» aus «{1}» entfernen?", Sprache.T(ereignis.Name), _erkWissen.Spiel)
            + (beispiele.Count > 0 ? "\n\n" + Sprache.T("Seine {0} Beispiele gehen mit, samt Bildern.", beispiele.Count) : string.Empty)
            + (ereignis.Rolle is not Ereignisrolle.Moment ? "\n\n" + Sprache.T("«Runden suchen» kennt es danach nicht mehr.") : string.Empty)
            + (killOderTod ? "\n\n" + Sprache.T("Auf der Seite «Analyse» fehlen dann Knopf, Taste und Zusammenstellung dafür; gesetzte Marken bleiben.") : string.Empty);
        if (WMB.Show(this, fuerWas, Sprache.T("Erkennung"), WMessageBoxButton.YesNo, WMessageBoxImage.Question) != WMessageBoxResult.Yes)
        {
            return;
        }
        // Examples are removed before the event so that the collection can still resolve them
        // against the knowledge.
        foreach (var beispiel in beispiele)
        {
            _erkSammlung.Entfernen(_erkWissen, beispiel);
        }
        _erkWissen.Ereignisse.Remove(ereignis);
        // The marker check entry for this Kennung is dropped too; set markers in recordings stay,
        // as the dialog says.
        _erkWissen.Markenpruefungen.Remove(ereignis.Kennung);
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        ErkEreignisseZeigen();
        ErkKdNachziehen();
        RegieMelden(Sprache.T("Erkennung «{0}»: Ereignis «{1}» entfernt ({2} Beispiele).", _erkWissen.Spiel, Sprache.T(ereignis.Name), beispiele.Count));
    }

    /// <summary>Die Reihen mit den frischen Momentarten und Grundmarken — falls die geöffnete Aufnahme zum selben Spiel gehört.</summary>
    private void ErkKdNachziehen()
    {
        if (_erkWissen is null || _kdEditor is null || _kdEditor.Aufnahme.Length == 0)
        {
            return;
        }
        var termin = KdTermin(_kdEditor.Aufnahme);
        // The kinds are only pushed into the editor when its recording is scheduled for the same
        // game; names are trimmed and compared without case.
        if (string.Equals(termin?.Spiel.Trim(), _erkWissen.Spiel, StringComparison.OrdinalIgnoreCase))
        {
            _kdEditor.ArtenSetzen(Erkennungsmodell.Momentarten(_erkWissen), Erkennungsmodell.Grundmarken(_erkWissen));
        }
    }

    private async Task ErkAufnahmenFuellenAsync()
    {
        // Checked again after the await, because the state can change while the folder is being
        // read.
        if (_erkGestellt)
        {
            return;
        }
        List<Aufnahme> aufnahmen;
        try
        {
            var ordner = await KdAufnahmeordnerAsync();
            // Only the newest 60 recordings are listed; files that are already clips are left out.
            const int maximal = 60;
            aufnahmen = Aufnahmeliste.Letzte(ordner, maximal).ToList();
            var clips = _clips.Alle.Select(c => c.Datei).ToHashSet(StringComparer.OrdinalIgnoreCase);
            aufnahmen.RemoveAll(a => clips.Contains(a.Datei));
        }
        catch (System.Exception)
        {
            aufnahmen = new List<Aufnahme>();
        }
        // Hand-picked files are added once each, and only while they still exist; the time comes
        // from the file name, otherwise from the last write time.
        foreach (var einzel in _erkEinzelneAufnahmen.Concat(_kdEinzelneAufnahmen).Where(File.Exists))
        {
            if (!aufnahmen.Any(a => string.Equals(a.Datei, einzel, StringComparison.OrdinalIgnoreCase)))
            {
                var info = new FileInfo(einzel);
                aufnahmen.Add(new Aufnahme(einzel, Aufnahmezeit.AusDateiname(einzel) ?? info.LastWriteTime, info.Length));
            }
        }
        if (_erkGestellt)
        {
            return;
        }
        var termine = _datenbank.Streams();
        _erkAufnahmen.Clear();
        foreach (var a in aufnahmen.OrderByDescending(a => a.Zeit))
        {
            string spielA = Regie.Sendeplan.ZurAufnahme(termine, a.Zeit)?.Spiel.Trim() ?? string.Empty;
            _erkAufnahmen.Add((a, spielA));
        }
        // A wished file that is not in the new list is forgotten, so it cannot be chosen later by
        // surprise.
        if (_erkWunschAufnahme.Length > 0 && !_erkAufnahmen.Any(x => string.Equals(x.Item1.Datei, _erkWunschAufnahme, System.StringComparison.OrdinalIgnoreCase)))
        {
            _erkWunschAufnahme = string.Empty;
        }
        ErkAufnahmeListeZeigen();
        ErkAufnahmeFuerSpielWaehlen();
    }

    /// <summary>Die Aufnahmen zeigen — Aufnahmen zum Spiel vor, nach Zeit.</summary>
    private void ErkAufnahmeListeZeigen()
    {
        // Muted while refilling, so that clearing and setting the selection do not start loading a
        // recording.
        _erkStumm = true;
        ErkAufnahmeWahl.Items.Clear();
        string spiel = _erkWissen?.Spiel ?? string.Empty;
        // Recordings for the current game come first, and within each group the newest come first.
        foreach (var (aufnahme, spielA) in _erkAufnahmen
            .OrderBy(x => string.Equals(x.Item2, spiel, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(x => x.Item1.Zeit))
        {
            ErkAufnahmeWahl.Items.Add(new SWC.ComboBoxItem
            {
                Content = aufnahme.Zeit.ToString("dd.MM. HH:mm") + " · " + (spielA.Length > 0 ? spielA : "—") + " · " + aufnahme.Dateiname,
                Tag = aufnahme.Datei,
            });
        }
        ErkAufnahmeWahl.SelectedItem = ErkAufnahmeWahl.Items.OfType<SWC.ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string?)i.Tag, _erkAufnahme, System.StringComparison.OrdinalIgnoreCase));
        _erkStumm = false;
    }

    /// <summary>Die Aufnahme zum Spiel wählen: eine eben gewählte Datei zuerst, sonst bleibt eine offene Aufnahme des Spiels, sonst die neueste zum Spiel.</summary>
    private void ErkAufnahmeFuerSpielWaehlen()
    {
        if (_erkGestellt)
        {
            return;
        }
        ErkAufnahmeListeZeigen();
        string spiel = _erkWissen?.Spiel ?? string.Empty;
        string? wahl = null;
        if (_erkWunschAufnahme.Length > 0 && _erkAufnahmen.Any(x => string.Equals(x.Item1.Datei, _erkWunschAufnahme, System.StringComparison.OrdinalIgnoreCase)))
        {
            // Eine eben gewählte Datei gewinnt immer.
            wahl = _erkWunschAufnahme;
            _erkWunschAufnahme = string.Empty;
        }
        else if (_erkWunschAufnahme.Length > 0)
        {
            // Die Datei gehört nicht (mehr) zu den gezeigten Aufnahmen: Eine andere zum Spiel wäre
            // ein stiller Tausch.
            return;
        }
        else if (_erkAufnahme.Length > 0 && _erkAufnahmen.Any(x => string.Equals(x.Item1.Datei, _erkAufnahme, System.StringComparison.OrdinalIgnoreCase) && string.Equals(x.Item2, spiel, StringComparison.OrdinalIgnoreCase)))
        {
            // The open recording already belongs to this game, so it is kept instead of jumping to
            // the newest.
            return;
        }
        else
        {
            // Default tuple when none matches: Item1 is null, so wahl stays null and nothing is
            // selected.
            wahl = _erkAufnahmen.FirstOrDefault(x => string.Equals(x.Item2, spiel, StringComparison.OrdinalIgnoreCase)).Item1?.Datei;
        }
        if (wahl is null)
        {
            return;
        }
        var vorhanden = ErkAufnahmeWahl.Items.OfType<SWC.ComboBoxItem>().FirstOrDefault(i => string.Equals((string?)i.Tag, wahl, System.StringComparison.OrdinalIgnoreCase));
        if (vorhanden is not null)
        {
            ErkAufnahmeWahl.SelectedItem = vorhanden;
        }
    }

    private void ErkAufnahmeWahl_SelectionChanged(object sender, SWC.SelectionChangedEventArgs e)
    {
        if (!_erkStumm && ErkAufnahmeWahl.SelectedItem is SWC.ComboBoxItem { Tag: string datei })
        {
            _ = ErkAufnahmeLadenAsync(datei);
        }
    }

    /// <summary>Eine eigene Datei — auch die, die der Aufnahmeordner nicht zeigt.</summary>
    private void ErkAufnahmeDatei_Click(object sender, WR e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Sprache.T("Aufnahme laden"),
            Filter = Sprache.T("Aufnahmen (*.mkv;*.mp4;*.mov;*.flv;*.ts)") + "|*.mkv;*.mp4;*.mov;*.flv;*.ts|" + Sprache.T("Alle Dateien (*.*)") + "|*.*",
            CheckFileExists = true,
            InitialDirectory = Dateiordner.Start("aufnahme", _einstellungen.ObsAufnahmeordner, _einstellungen.KdVideoordner),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        Dateiordner.Merken("aufnahme", dialog.FileName);
        if (!_erkEinzelneAufnahmen.Contains(dialog.FileName, System.StringComparer.OrdinalIgnoreCase))
        {
            _erkEinzelneAufnahmen.Add(dialog.FileName);
        }
        // Merken, was gewählt werden soll: Die Liste wird neu gefüllt und wählt danach diese Datei.
        _erkWunschAufnahme = dialog.FileName;
        _ = ErkAufnahmenFuellenAsync();
    }

    private async Task ErkAufnahmeLadenAsync(string pfad)
    {
        // Choosing the recording that is already open does nothing; without a player nothing can
        // be loaded.
        if (string.Equals(pfad, _erkAufnahme, System.StringComparison.OrdinalIgnoreCase) || _erkSpieler is null)
        {
            return;
        }
        string? ffmpeg = Regie.Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            ErkSammelStand.Text = "ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».";
            return;
        }
        // Playback stops first so that the saved position refers to the old recording, not the new
        // one.
        ErkAnhalten();
        if (_erkStellen.Count > 0)
        {
            _erkStellen.Clear();
            ErkKiStand.Text = "Die gemerkten Stellen gehörten zur vorigen Aufnahme — verworfen.";
        }
        _erkAufnahme = pfad;
        ErkFilmHinweis.Text = "Aufnahme wird gelesen …";

        try
        {
            var (dauer, groesse) = await Highlights.Filmabtastung.KopfAsync(ffmpeg, pfad);
            // Another recording may have been chosen while the header was read; the older result
            // is then thrown away.
            if (!string.Equals(pfad, _erkAufnahme, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _erkDauer = dauer;
            // Without a known size, 1920×1080 is assumed.
            _erkGroesse = groesse ?? (1920, 1080);
        }
        catch (System.Exception ex)
        {
            ErkFilmHinweis.Text = Sprache.T("Nicht lesbar: {0}", ex.Message);
            return;
        }
        _erkStumm = true;
        // At least 1, so the slider stays usable for a duration of zero.
        ErkZeitleiste.Maximum = System.Math.Max(1, _erkDauer);
        ErkZeitleiste.Value = 0;
        _erkStumm = false;
        ErkZeitZeigen();
        ErkSpielKnopf.IsEnabled = false;
        _erkSpieler.Oeffnen(pfad);
        ErkBereichZeichnen();
        await ErkStandbildZeigenAsync(0);
        ErkFilmHinweis.Text = string.Empty;
        ErkSammelStand.Text = $"{Path.GetFileName(pfad)} · {Highlights.Kampfmoment.Zeitstempel(_erkDauer)} · {_erkGroesse.Item1}×{_erkGroesse.Item2}";
    }

    /// <summary>
    /// While playing, the time comes from the player, otherwise from the slider.
    /// </summary>
    private double ErkSekunde => _erkSpieler is { Bereit: true, Spielt: true } s ? s.Sekunde : ErkZeitleiste.Value;

    private void ErkZeitZeigen() => ErkZeit.Text = _erkDauer > 0 ? Highlights.Kampfmoment.Zeitstempel(ErkSekunde) + " / " + Highlights.Kampfmoment.Zeitstempel(_erkDauer) : string.Empty;

    private void ErkSpielen_Click(object sender, WR e) => ErkSpielenUmschalten();

    private void ErkSpielenUmschalten()
    {
        if (_erkSpieler is not { Bereit: true } spieler)
        {
            return;
        }
        if (spieler.Spielt)
        {
            ErkAnhalten();
            return;
        }
        // Playback starts at the slider position, and the still frame is cleared so it does not
        // cover the video.
        spieler.Springen(ErkZeitleiste.Value);
        ErkStandbild.Source = null;
        spieler.Abspielen();
        ErkSpielKnopf.Content = "❚❚";
    }

    private void ErkAnhalten()
    {
        if (_erkSpieler is not { Spielt: true } spieler)
        {
            return;
        }
        // The position is read before stopping; it is clamped to the slider maximum and then shown
        // as a still frame.
        double wo = spieler.Sekunde;
        spieler.Anhalten();
        ErkSpielKnopf.Content = "▶";
        _erkStumm = true;
        ErkZeitleiste.Value = System.Math.Min(ErkZeitleiste.Maximum, wo);
        _erkStumm = false;
        ErkZeitZeigen();
        _ = ErkStandbildZeigenAsync(wo);
    }

    private void ErkLautstaerke_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // The event can fire while the window is being built, before the speaker label exists.
        if (ErkLautsprecher is null)
        {
            return;
        }
        Zeitstrahleditor.GemerkteLautstaerke = e.NewValue;
        if (_erkSpieler is not null)
        {
            // The slider runs from 0 to 100, the player takes 0 to 1, so 50 becomes 0.5.
            _erkSpieler.Lautstaerke = e.NewValue / 100;
        }
        ErkLautsprecherZeigen();
    }

    private void ErkLautsprecherZeigen()
    {
        ErkLautsprecher.Text = ErkLautstaerke.Value > 0 ? "🔊" : "🔇";
        ErkLautstaerke.ToolTip = Sprache.T("Lautstärke {0} %", System.Math.Round(ErkLautstaerke.Value));
    }
}
