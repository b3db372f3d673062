using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies the background fields from the form into the design. It does nothing until the form
    /// controls exist, which is checked through HgStartbildquelle.
    /// </summary>
    private void HintergrundInDesign(Overlaydesign d)
    {
        if (HgStartbildquelle is null)
            return;
        var h = d.Hintergrund;
        h.Startbildquelle = HgStartbildquelle.Text.Trim();
        h.Overlayquelle = HgOverlayquelle.Text.Trim();
        var art = (HgSpielart.SelectedItem as ComboBoxItem)?.Tag as string ?? "game_capture";
        // When the element open in the picture-source editor is a game element, the game settings
        // go onto that element. The flat background fields are written only when the design has no
        // picture sources at all.
        var el = Elementliste.Finden(d.Elemente, _bildquelleOffen);
        if (el?.Typ == "spiel")
        {
            // An empty source field keeps the element's existing source name instead of clearing
            // it.
            if (HgSpielquelle.Text.Trim().Length > 0)
                el.Quelle = HgSpielquelle.Text.Trim();
            el.Aufnahmeart = art;
            // Eine Bildschirmaufnahme kennt kein Fenster
            el.FensterVomTermin = art != "monitor_capture" && VomTerminGewaehlt;
            el.Fenster = HgSpielfenster.Text.Trim();
            // Game audio is never taken along with a monitor capture.
            el.TonMit = art != "monitor_capture" && HgSpielton.IsChecked == true;
            if (HgBildschirm.SelectedItem is ComboBoxItem schirm && schirm.Tag is Bildschirmwahl wahl)
            {
                el.Bildschirm = wahl.Kennung;
                el.Bildschirmname = wahl.Text;
            }
            Bildquellen.HintergrundAngleichen(d);
        }
        else if (Bildquellen.Alle(d).Count == 0)
        {
            h.Spielquelle = HgSpielquelle.Text.Trim();
            h.Spielquellenart = art;
            h.Spielfenster = HgSpielfenster.Text.Trim();
            h.SpieltonMit = art != "monitor_capture" && HgSpielton.IsChecked == true;
        }
        h.SpielFuellen = HgSpielFuellen.SelectedIndex == 1;
        h.Discordquelle = HgDiscordquelle.Text.Trim();
        h.Discordfenster = HgDiscordfenster.Text.Trim();
        // The camera percentage is clamped to 0–400. Text that is not a number gives 0, which
        // means "no percentage".
        h.KameraProzent = int.TryParse(HgKameraProzent.Text.Trim(), out var pr) ? Math.Clamp(pr, 0, 400) : 0;
    }
    private void DesignMitKi_Click(object sender, RoutedEventArgs e)
    {
        var design = OverlayGewaehlt;
        if (design is null)
        {
            Melden("Erst ein Design wählen.");
            return;
        }
        // Without a configured AI for the design workshop there is only a message. The start-image
        // key may be empty, so a missing start-image AI does not block the workshop.
        var ki = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Text);
        if (ki is null)
        {
            Melden(Kiwahl.Fehlt(Kiaufgabe.Text));
            return;
        }
        string startbildSchluessel = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Bilderzeugung)?.Schluessel ?? string.Empty;
        // The form fields are written into the design first, so the workshop sees any edits not
        // saved yet.
        OverlayAusFeldern(design);
        var ganz = Designwerkstattfenster.Zeigen(
            this,
            design,
            startbildSchluessel,
            _einstellungen.KiModell,
            _einstellungen.StartbildModell,
            Overlayserver.Ablageordner,
            RegieMelden,
            _einstellungen.KiVarianten,
            ki,
            Kiwahl.Ersatzhinweis(_einstellungen, ki, Kiaufgabe.Text));
        // Null means the workshop was closed without a result, and the design is then left as it
        // was.
        if (ganz is null)
            return;
        _overlayAblage.Speichern(design);
        FelderAusOverlay(design);
        BuehneZeigen();
        Melden(Sprache.T("Design «{0}» von der KI entworfen — Vorschau rechts, «Design speichern» macht es endgültig.", design.Name));
    }

    /// <summary>
    /// Reads the camera format from OBS into the design and shows it. The whole run is skipped
    /// while a scene collection is being built or switched, because inputs queried then would
    /// belong to a half-built collection.
    /// </summary>
    private async Task KameraformatAusObsAsync(
        ObsVerbindung obs,
        Overlaydesign d,
        System.Threading.CancellationToken ct
    )
    {
        if (_sammlungBautGerade || ObsVerbindung.SammlungWechseltGerade)
            return;
        string kamera = _einstellungen.KameraQuelle.Trim();
        if (kamera.Length == 0)
        {
            if (HgKameraformat is not null)
            {
                HgKameraformat.Text = "⚠ Keine Kameraquelle hinterlegt";
                HgKameraformat.ToolTip = "⚙ Einstellungen → Bild und Ton → Kamera";
            }
            return;
        }
        var eingerichtet = new List<string>();
        var quellen = Szenenauskunft.Kameraquellen(d, kamera).ToList();
        // Live OBS inputs are added only when the design's scene collection is the active one;
        // otherwise the inputs listed by OBS belong to another collection. Names are compared
        // without regard to case.
        if (
            d.Szenensammlung.Trim().Length > 0
            && string.Equals(
                d.Szenensammlung.Trim(),
                _sammlungAktiv,
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            try
            {
                quellen.AddRange(
                    (await obs.EingaengeAsync(ct))
                        .Where(e =>
                            e.Item2.Equals("dshow_input", StringComparison.OrdinalIgnoreCase)
                        )
                        .Select(e => e.Item1)
                );
            }
            catch (ObsFehler) { }
        }
        // Duplicates are dropped case-insensitively, and sources already known in the camera
        // device settings come first, so they are set up before unknown ones.
        quellen = quellen
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(q => _einstellungen.Kamerageraete.ContainsKey(q) ? 0 : 1)
            .ToList();
        foreach (string kamm in quellen)
        {
            // A scene-collection build can start during the awaits in this loop, so the flag is
            // checked again on every pass.
            if (_sammlungBautGerade)
                return;
            try
            {
                if (
                    !string.Equals(
                        await obs.EingangsartAsync(kamm, ct),
                        "dshow_input",
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    continue;
                if (await KamerageraetEinrichtenAsync(obs, d, kamm, ct))
                    eingerichtet.Add(kamm);
            }
            catch (ObsFehler ex) when (ex.Code == 600)
            {
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("Gerät von «{0}» prüfen: {1}", kamm, ex.Message));
            }
        }

        // Waits at most 8 × 500 ms (about 4 s) for OBS to report a size for the main camera, and
        // only when at least one device was just set up, since a freshly configured device may not
        // deliver frames at once.
        int versuch = 0;
        while (
            eingerichtet.Count > 0
            && versuch++ < 8
            && !(await obs.QuellgroesseAsync(kamera, ct)).HasValue
        )
            await Task.Delay(500, ct);
        // The camera image is set only after the format has been taken over, so the placement uses
        // the size just read.
        string? bericht = await KameraAusObsUebernehmenAsync(obs, d, kamera, ct);
        foreach (string kam in eingerichtet)
            await KamerabildInObsSetzenAsync(d, kam, obs);
        // A freshly created camera field is placed once even when no device was set up. The flag
        // is cleared first so this happens only once, and the main camera is skipped if it was
        // already placed in the loop above.
        if (_kamerafeldNeu)
        {
            _kamerafeldNeu = false;
            if (!eingerichtet.Contains(kamera, StringComparer.OrdinalIgnoreCase))
                await KamerabildInObsSetzenAsync(d, kamera, obs);
        }
        // A null report means OBS gave no picture for the camera. An empty report means nothing
        // changed, and then the stage is redrawn and saved only if a device was set up.
        if (bericht is null)
        {
            if (HgKameraformat is not null)
            {
                HgKameraformat.Text = Sprache.T("⚠ «{0}» liefert kein Bild", kamera);
                HgKameraformat.ToolTip = "Läuft die Kamera gerade? Der Rahmen bleibt quer (16:9).";
            }
            return;
        }
        KameraformatZeigen(d);
        if (bericht.Length == 0 && eingerichtet.Count == 0)
            return;
        BuehneZeigen();
        OverlayDesignSpeichern(d);
        if (bericht.Length > 0)
            RegieMelden(bericht);
    }

    /// <summary>
    /// Takes the camera size that OBS reports into the design's background and fits the main
    /// camera's fields to its aspect ratio. Null when OBS gives no picture for the camera, empty
    /// when everything already matched, otherwise the line for the Regie log. Saving is left to
    /// the caller.
    /// </summary>
    private async Task<string?> KameraAusObsUebernehmenAsync(ObsVerbindung obs, Overlaydesign d, string kamera, CancellationToken ct)
    {
        if (await obs.QuellgroesseAsync(kamera, ct) is not { } format)
            return null;
        var h = d.Hintergrund;
        bool neu = h.KameraBreite != format.Breite || h.KameraHoehe != format.Hoehe;
        h.KameraBreite = format.Breite;
        h.KameraHoehe = format.Hoehe;
        bool angepasst = Kamerafeld.AnBildAnpassen(d, _einstellungen.KameraQuelle);
        if (!neu && !angepasst)
            return string.Empty;
        return Sprache.T("Kamera «{0}»: {1}×{2} aus OBS übernommen", kamera, format.Breite, format.Hoehe)
            + (angepasst ? Sprache.T(" — die Kamerafelder folgen dem Format.") : ".");
    }

    private void KameraformatZeigen(Overlaydesign d)
    {
        if (HgKameraformat is null)
            return;
        var h = d.Hintergrund;
        if (h.KameraBreite <= 0 || h.KameraHoehe <= 0)
        {
            Zeigen("Format unbekannt", "Solange das Kameraformat unbekannt ist, bleibt der Rahmen quer (16:9).");
            return;
        }
        // A size that is not usable, which OBS reports before the first frame, is not treated as a
        // resolution.
        if (!h.KameramassTaugt)
        {
            Zeigen(
                Sprache.T("⚠ OBS meldet {0}×{1} — noch kein Bild", h.KameraBreite, h.KameraHoehe),
                "Das ist keine Auflösung, sondern «noch nichts da». Der Rahmen bleibt so lange quer (16:9). Schalte die Kamera in OBS einmal ein, dann holt die Sendezentrale die echte Grösse.");
            return;
        }
        var (rahmenBreite, rahmenHoehe) = h.Kamerarahmen();
        string lage = h.KameraHochkant ? Sprache.T("hochkant") : Sprache.T("quer");
        var (sichtBreite, sichtHoehe) = h.KameraSichtbar;
        var (umrissBreite, umrissHoehe) = Kameraplatz.Umriss(sichtBreite, sichtHoehe, h.KameraDrehung);
        bool beschnitten = h.KameraSchnittLinks + h.KameraSchnittRechts + h.KameraSchnittOben + h.KameraSchnittUnten > 0;
        string format = $"{h.KameraBreite}×{h.KameraHoehe} {lage}"
            + (beschnitten ? Sprache.T(" · beschnitten {0:0}×{1:0}", sichtBreite, sichtHoehe) : string.Empty)
            + (h.KameraDrehung != 0 ? $" · {h.KameraDrehung}°" : string.Empty);
        // The size is the outline after crop and rotation, scaled by the percentage. For example,
        // an outline of 1080×1920 at 50 % shows as 540×960.
        if (h.KameraProzent > 0 && h.LeinwandBreite > 0)
        {
            Zeigen(
                $"{format} → {Math.Round(umrissBreite * h.KameraProzent / 100d):0}×{Math.Round(umrissHoehe * h.KameraProzent / 100d):0}",
                Sprache.T("{0} % auf der Leinwand {1}×{2}. Der Rahmen auf der Bühne hat genau diese Grösse.", h.KameraProzent, h.LeinwandBreite, h.LeinwandHoehe));
            return;
        }
        if (h.KameraProzent > 0)
        {
            Zeigen($"{format} · {h.KameraProzent} %", "Die Leinwand ist noch nicht aus OBS gelesen — bis dahin zeigt der Rahmen das Vorgabemass.");
            return;
        }
        Zeigen(
            Sprache.T("{0} → Rahmen {1:0}×{2:0}", format, rahmenBreite, rahmenHoehe),
            "Ohne Prozentwert wird die Kamera in OBS so gross wie der Rahmen im Entwurf.");

        void Zeigen(string text, string erklaerung)
        {
            HgKameraformat.Text = text;
            HgKameraformat.ToolTip = erklaerung;
        }
    }

    private void DiscordkanaeleZeigen(IReadOnlyList<Programmfenster> fenster, string kennung)
    {
        if (HgDiscordkanal is null)
            return;
        // The previous flag value is restored instead of false, so nested calls do not turn change
        // handling back on too early.
        bool vorher = _hintergrundWirdGesetzt;
        _hintergrundWirdGesetzt = true;
        try
        {
            HgDiscordkanal.Items.Clear();
            foreach (var f in fenster)
                HgDiscordkanal.Items.Add(new ComboBoxItem { Content = f.Klartext, Tag = f.Kennung });
            // A saved window that is not running now is kept as a first entry marked as saved, so
            // the stored choice is not lost.
            if (kennung.Length > 0 && !fenster.Any(f => f.Kennung.Equals(kennung, StringComparison.OrdinalIgnoreCase)))
            {
                var gespeichert = Programmfenster.AusKennung(kennung);
                HgDiscordkanal.Items.Insert(0, new ComboBoxItem
                {
                    Content = Sprache.T("{0}  (gespeichert)", gespeichert is null ? kennung : Programmfenster.Kanal(gespeichert.Titel)),
                    Tag = kennung,
                });
            }
            // Selects the entry whose tag matches the id. If none matches, the index is -1 and
            // nothing is selected.
            HgDiscordkanal.SelectedIndex = HgDiscordkanal.Items.Cast<ComboBoxItem>()
                .Select((x, i) => (x, i))
                .Where(p => string.Equals(p.x.Tag as string, kennung, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.i)
                .DefaultIfEmpty(-1)
                .First();
        }
        finally
        {
            _hintergrundWirdGesetzt = vorher;
        }
    }

    private async Task DiscordAbgleichAsync(ObsVerbindung obs, CancellationToken ct)
    {
        if (OverlayGewaehlt is null || HgDiscordfenster is null)
            return;
        var fenster = Programmfenstersuche.Discordfenster(null);
        string kennung = HgDiscordfenster.Text.Trim();
        // With no stored window, the first Discord window found is taken.
        if (fenster.Count > 0 && kennung.Length == 0)
            kennung = fenster[0].Kennung;
        DiscordkanaeleZeigen(fenster, kennung);
        HgDiscordfenster.Text = kennung;
        string ausObs = string.Empty;
        if (obs is not null)
        {
            try
            {
                foreach (var eingang in await obs.EingaengeAsync(ct))
                {
                    // Only application-audio inputs whose "window" setting belongs to Discord.exe
                    // count. The first match wins.
                    if (!string.Equals(eingang.Item2, "wasapi_process_output_capture", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var werte = await obs.EingangseinstellungenAsync(eingang.Item1, ct);
                    string fensterwert = werte.TryGetProperty("window", out var w) ? w.GetString() ?? string.Empty : string.Empty;
                    if (!Programmfenster.GehoertZu(fensterwert, "Discord.exe"))
                        continue;
                    ausObs = eingang.Item1;
                    // The OBS window value is taken only when the form has none yet, so a choice
                    // made by the user is never overwritten.
                    if (HgDiscordfenster.Text.Trim().Length == 0 && fensterwert.Length > 0)
                    {
                        HgDiscordfenster.Text = fensterwert;
                        DiscordkanaeleZeigen(fenster, fensterwert);
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("Discord-Quelle aus OBS: {0}", ex.Message));
            }
        }
        // The source name is filled only when empty: the name of the matching OBS input if one was
        // found, otherwise "Discord".
        if (HgDiscordquelle.Text.Trim().Length == 0)
            HgDiscordquelle.Text = ausObs.Length > 0 ? ausObs : "Discord";
        DiscordHinweisZeigen();
    }

    private void HgDiscordkanal_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_hintergrundWirdGesetzt)
            return;
        if (HgDiscordkanal.SelectedItem is not ComboBoxItem { Tag: string kennung })
            return;
        HgDiscordfenster.Text = kennung;
        DiscordHinweisZeigen();
    }

    private void HgDiscord_Changed(object sender, TextChangedEventArgs e)
    {
        if (_hintergrundWirdGesetzt)
            return;
        DiscordHinweisZeigen();
    }

    private void DiscordHinweisZeigen()
    {
        if (HgDiscordHinweis is null)
            return;
        string quelle = HgDiscordquelle.Text.Trim();
        string kanal = Programmfenster.Kanal(Programmfenster.AusKennung(HgDiscordfenster.Text.Trim())?.Titel);
        HgDiscordHinweis.Text = quelle.Length == 0
            ? "Ohne Quelle bleibt der Discord-Ton draussen — die Mitspieler sind im Stream nicht zu hören."
            : kanal.Length == 0
                ? Sprache.T("«{0}» wird als Anwendungsaudio angelegt und nimmt den Ton von Discord.exe.", quelle)
                : Sprache.T("«{0}» wird auf «{1}» angelegt. ⚠ Das ist NUR, was Discord gerade anzeigt: OBS nimmt den Ton des ganzen Programms auf, nicht den eines Sprachkanals. Wechselst du den Kanal, läuft der Ton weiter. Zwei Kanäle getrennt gehen nur mit zwei Discord-Ausgaben (App + PTB).", quelle, kanal);
    }

    private void SpielfensterZeigen(IReadOnlyList<Programmfenster> fenster, string kennung, bool vomTermin = false)
    {
        if (HgSpielfensterListe is null)
            return;
        bool vorher = _hintergrundWirdGesetzt;
        _hintergrundWirdGesetzt = true;
        try
        {
            HgSpielfensterListe.Items.Clear();
            // "Vom Termin" is always item 0, which is why a saved window that is not running is
            // inserted at index 1.
            HgSpielfensterListe.Items.Add(new ComboBoxItem
            {
                Content = "Vom Termin",
                Tag = VomTerminTag,
                ToolTip = "Beim Sendestart das Fenster des Spiels, das im Termin steht — läuft es noch nicht, wartet die Sendezentrale darauf",
            });
            // In scheduled-window mode item 0 is selected and no saved entry is added. The early
            // return still restores the flag through the finally block.
            if (vomTermin)
            {
                HgSpielfensterListe.SelectedIndex = 0;
                foreach (var f in fenster)
                    HgSpielfensterListe.Items.Add(new ComboBoxItem { Content = f.Titel + "  (" + f.Programm + ")", Tag = f.Kennung });
                return;
            }
            foreach (var f in fenster)
                HgSpielfensterListe.Items.Add(new ComboBoxItem { Content = f.Titel + "  (" + f.Programm + ")", Tag = f.Kennung });
            if (kennung.Length > 0 && !fenster.Any(f => f.Kennung.Equals(kennung, StringComparison.OrdinalIgnoreCase)))
            {
                var gespeichert = Programmfenster.AusKennung(kennung);
                HgSpielfensterListe.Items.Insert(1, new ComboBoxItem
                {
                    Content = Sprache.T("{0}  (gespeichert, läuft gerade nicht)", gespeichert is null ? kennung : gespeichert.Titel),
                    Tag = kennung,
                });
            }
            HgSpielfensterListe.SelectedIndex = HgSpielfensterListe.Items.Cast<ComboBoxItem>()
                .Select((x, i) => (x, i))
                .Where(p => string.Equals(p.x.Tag as string, kennung, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.i)
                .DefaultIfEmpty(-1)
                .First();
        }
        finally
        {
            _hintergrundWirdGesetzt = vorher;
        }
    }

    private void SpielfensterAbgleich()
    {
        var design = OverlayGewaehlt;
        if (design is null || HgSpielfenster is null)
            return;
        string art = GewaehlteArt;
        // A monitor capture has no window, so there is no window list to fill.
        if (art == "monitor_capture")
            return;
        var kandidaten = FensterKandidaten(art, design.Spiel);
        string kennung = HgSpielfenster.Text.Trim();
        bool vomTermin = VomTerminGewaehlt;
        // A best-guess window is filled in only when neither the scheduled window nor a stored
        // window is set.
        if (!vomTermin && kennung.Length == 0)
        {
            var bestes = Spielfenstersuche.Bestes(design.Spiel, kandidaten);
            if (bestes is not null)
            {
                kennung = bestes.Kennung;
                HgSpielfenster.Text = kennung;
            }
        }
        SpielfensterZeigen(kandidaten, kennung, vomTermin);
        SpielHinweisZeigen();
    }

    private void HgSpielfensterListe_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_hintergrundWirdGesetzt)
            return;
        if (HgSpielfensterListe.SelectedItem is not ComboBoxItem { Tag: string kennung })
            return;
        // The scheduled-window choice is stored as an empty window id. The choice itself is read
        // back from the list selection through VomTerminGewaehlt.
        HgSpielfenster.Text = kennung == VomTerminTag ? string.Empty : kennung;
        SpielHinweisZeigen();
    }

    private string GewaehlteArt =>
        (HgSpielart.SelectedItem as ComboBoxItem)?.Tag as string ?? "game_capture";

    private bool VomTerminGewaehlt =>
        (HgSpielfensterListe.SelectedItem as ComboBoxItem)?.Tag as string == VomTerminTag;
}
