/*
 * Fills and reacts to the editor fields for an overlay design's picture source (game, window or
 * monitor capture), pulls a matching source from OBS, builds a hint text, and shows the camera
 * image and device fields. BildquelleZeigen records the open element and calls
 * BildquelleFelderFuellen, which fills name, kind, window list, monitors and visibility, then
 * refreshes the hint. The shared flag _hintergrundWirdGesetzt mutes the change handlers while code
 * sets fields; most fillers save and restore its previous value. SpielquelleAusObsAsync reads OBS
 * inputs and settings to fill name, kind, window, audio and sizes. The camera part guards with
 * _elementWirdGesetzt and starts device loading once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Einrichtung;
using Sendezentrale.Regie;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// For kinds other than "window_capture" the search is delegated with no extra filter. For
    /// window capture every titled program window is listed once, ranked by the Passt result
    /// against the game's core name (descending), then by title.
    /// </summary>
    static IReadOnlyList<Programmfenster> FensterKandidaten(string art, string spiel)
    {
        if (art != "window_capture")
            return Spielfenstersuche.Kandidaten(spiel, null);
        // The grouping key joins program and title with "|", so equal titles in different programs
        // stay separate entries; the first window of each group is kept.
        return [.. Programmfenstersuche.Alle()
            .Where(f => f.Titel.Length > 0)
            .GroupBy(f => f.Programm + "|" + f.Titel, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(f => Spielfenstersuche.Passt(f, Spielfenstersuche.Kern(spiel)))
            .ThenBy(f => f.Titel, StringComparer.CurrentCultureIgnoreCase)];
    }

    void BildquelleZeigen(Overlaydesign d, Designelement el)
    {
        // The element's Kennung is remembered so HgBildschirm_Aufklappen and
        // SpielquelleAusObsAsync can find the element being edited later.
        _bildquelleOffen = el.Kennung;
        BildquelleFelderFuellen(d, el);
    }

    /// <summary>
    /// A null element means the fields come from the design's background settings instead of an
    /// element.
    /// </summary>
    void BildquelleFelderFuellen(Overlaydesign d, Designelement? el)
    {
        if (HgSpielquelle is null) return;
        // The previous flag value is restored in finally, so a nested filler such as
        // BildschirmeZeigen does not clear an outer caller's guard too early.
        bool geladen = _hintergrundWirdGesetzt;
        _hintergrundWirdGesetzt = true;
        try
        {
            Designhintergrund hg = d.Hintergrund;
            // For the background, a blank or whitespace kind falls back to "game_capture".
            string art = el is null
                ? (hg.Spielquellenart.Trim().Length > 0 ? hg.Spielquellenart.Trim() : "game_capture")
                : Bildquellen.Art(el);
            HgSpielquelle.Text = el?.Quelle ?? hg.Spielquelle;
            // FindIndex yields -1 for an unknown kind; Math.Max turns that into 0, selecting the
            // first entry.
            HgSpielart.SelectedIndex = Math.Max(0, Array.FindIndex(Quellarten.Alle,
                a => string.Equals(a.Item1, art, StringComparison.OrdinalIgnoreCase)));
            HgSpielfenster.Text = el is null ? hg.Spielfenster : el.Fenster;
            // For the background, the audio box is only checked when stored and the kind is not
            // monitor capture.
            HgSpielton.IsChecked = el is null ? hg.SpieltonMit && art != "monitor_capture" : Bildquellen.TonMit(el);
            // Monitor capture has no window, so the window candidate search is skipped.
            if (art != "monitor_capture")
                SpielfensterZeigen(FensterKandidaten(art, d.Spiel), HgSpielfenster.Text.Trim(),
                                   el is not null && Bildquellen.VomTermin(el));
            // The monitor list is rebuilt for every kind, even when hidden; HgSpielart_Changed
            // only toggles visibility and does not refill it.
            BildschirmeZeigen(el);
            ArtFelderZeigen(art);
            SpielHinweisZeigen();
        }
        finally { _hintergrundWirdGesetzt = geladen; }
    }

    void ArtFelderZeigen(string art)
    {
        // Monitor fields are shown only for "monitor_capture"; window name, list, text and audio
        // box are shown for every other kind.
        bool bildschirm = art == "monitor_capture";
        HgBildschirmName.Visibility = HgBildschirm.Visibility = bildschirm ? Visibility.Visible : Visibility.Collapsed;
        HgFensterName.Visibility = HgSpielfensterListe.Visibility = HgSpielfenster.Visibility =
            bildschirm ? Visibility.Collapsed : Visibility.Visible;
        HgSpielton.Visibility = bildschirm ? Visibility.Collapsed : Visibility.Visible;
    }

    void BildschirmeZeigen(Designelement? el)
    {
        bool geladen = _hintergrundWirdGesetzt;
        _hintergrundWirdGesetzt = true;
        try
        {
            HgBildschirm.Items.Clear();
            IReadOnlyList<Bildschirme.Monitor> monitore = Bildschirme.Alle();
            // Monitors are listed by Nummer, each tagged with a Bildschirmwahl holding its id and
            // label.
            foreach (Bildschirme.Monitor bs in monitore.OrderBy(m => m.Nummer))
                HgBildschirm.Items.Add(new ComboBoxItem { Content = bs.Text, Tag = new Bildschirmwahl(bs.Kennung, bs.Text) });

            // Stored monitor id of the element; empty for the background case or a null element.
            string gemerkt = el?.Bildschirm.Trim() ?? "";
            // If the stored monitor is not connected, an extra entry marked as not connected is
            // appended so the saved choice stays selectable.
            if (gemerkt.Length > 0
                && !monitore.Any(m => string.Equals(m.Kennung, gemerkt, StringComparison.OrdinalIgnoreCase)))
            {
                string name = el!.Bildschirmname.Trim();
                HgBildschirm.Items.Add(new ComboBoxItem
                {
                    Content = T("{0} · nicht angeschlossen", name.Length > 0 ? name : T("")),
                    Tag = new Bildschirmwahl(gemerkt, name)
                });
            }

            // Picks the stored id if there is one, otherwise the monitor flagged Haupt. Example:
            // no stored id, main monitor listed second, giving index 1.
            int index = HgBildschirm.Items.Cast<ComboBoxItem>().ToList().FindIndex(x =>
                x.Tag is Bildschirmwahl w
                && (gemerkt.Length > 0
                    ? string.Equals(w.Kennung, gemerkt, StringComparison.OrdinalIgnoreCase)
                    : monitore.FirstOrDefault(m => m.Haupt)?.Kennung == w.Kennung));
            // With no match the first item is chosen, or -1 when the list is empty.
            HgBildschirm.SelectedIndex = index >= 0 ? index : HgBildschirm.Items.Count > 0 ? 0 : -1;
        }
        finally { _hintergrundWirdGesetzt = geladen; }
    }

    /// <summary>
    /// Opening the drop-down re-reads the monitors so newly connected ones appear, keeping the
    /// current choice by id.
    /// </summary>
    void HgBildschirm_Aufklappen(object sender, EventArgs e)
    {
        Overlaydesign? d = OverlayGewaehlt;
        if (d is null) return;
        Designelement? el = Elementliste.Finden(d.Elemente, _bildquelleOffen);
        // The choice is captured before the rebuild because Items.Clear discards the selected
        // item.
        Bildschirmwahl? gewaehlt = (HgBildschirm.SelectedItem as ComboBoxItem)?.Tag as Bildschirmwahl;
        BildschirmeZeigen(el);
        if (gewaehlt is null) return;
        int index = HgBildschirm.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(x => x.Tag is Bildschirmwahl w && w.Kennung == gewaehlt.Kennung);
        if (index < 0) return;
        // The flag is set to mute HgSpielart_Changed and others while reselecting, then set to
        // false afterwards.
        _hintergrundWirdGesetzt = true;
        try { HgBildschirm.SelectedIndex = index; }
        finally { _hintergrundWirdGesetzt = false; }
    }

    void HgSpielart_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while fields are being filled, while HgBildschirm does not yet exist, or when no
        // design is selected.
        if (_hintergrundWirdGesetzt || HgBildschirm is null || OverlayGewaehlt is not { } d) return;
        string art = GewaehlteArt;
        ArtFelderZeigen(art);
        bool geladen = _hintergrundWirdGesetzt;
        _hintergrundWirdGesetzt = true;
        try
        {
            // Switching to monitor capture unchecks audio; other kinds reload window candidates,
            // keeping the typed title.
            if (art == "monitor_capture")
                HgSpielton.IsChecked = false;
            else
                SpielfensterZeigen(FensterKandidaten(art, d.Spiel), HgSpielfenster.Text.Trim(), VomTerminGewaehlt);
        }
        finally { _hintergrundWirdGesetzt = geladen; }
        SpielHinweisZeigen();
    }

    async Task SpielquelleAusObsAsync(ObsVerbindung obs, Overlaydesign d, CancellationToken ct)
    {
        if (HgSpielquelle is null) return;
        if (_sammlungBautGerade || ObsVerbindung.SammlungWechseltGerade) return;
        // Skipped while a collection is being built or switched, for monitor capture, for a window
        // taken from the appointment, and when the open picture source is not the main one; a
        // design with no main element passes.
        if (GewaehlteArt == "monitor_capture" || VomTerminGewaehlt) return;
        Designelement? haupt = Bildquellen.Haupt(d);
        if (haupt is not null && !string.Equals(haupt.Kennung, _bildquelleOffen, StringComparison.Ordinal)) return;

        using CancellationTokenSource abbruch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Each input arrives as (name, kind). Only game and window captures have their
            // "window" setting read; a failure for one input leaves its window empty instead of
            // aborting the loop.
            List<(string, string)> quellen = await obs.EingaengeAsync(abbruch.Token);
            var mitFenster = new List<(string, string, string)>();
            foreach ((string, string) q in quellen)
            {
                string quellfenster = "";
                if (string.Equals(q.Item2, "game_capture", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(q.Item2, "window_capture", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        JsonElement quelleinstellungen = await obs.EingangseinstellungenAsync(q.Item1, abbruch.Token);
                        if (quelleinstellungen.TryGetProperty("window", out JsonElement fensterwert))
                            quellfenster = fensterwert.GetString() ?? "";
                    }
                    catch (Exception) { }
                }
                mitFenster.Add((q.Item1, q.Item2, quellfenster));
            }

            string name = HgSpielquelle.Text.Trim();
            string gefunden = Designumzug.Spielquelle(d.Spiel, mitFenster);
            // An empty field takes the found source; a typed name unknown in OBS is replaced by
            // the found one and reported; a typed name that exists in OBS is kept.
            if (name.Length == 0)
                name = gefunden;
            else if (gefunden.Length > 0
                     && !quellen.Any(q => string.Equals(q.Item1, name, StringComparison.OrdinalIgnoreCase)))
            {
                RegieMelden(T("«{0}» gibt es in OBS nicht — «{1}» führt «{2}» im Fenster und wird genommen.",
                              name, gefunden, d.Spiel));
                name = gefunden;
            }
            // Neither typed nor found: the user is told and the fields stay unchanged.
            if (name.Length == 0)
            {
                RegieMelden(T("In OBS ist keine Spielaufnahme zu «{0}» zu finden — die Quelle wird beim Speichern nach dem Spiel benannt und neu gebaut.",
                              d.Spiel));
                return;
            }

            // FirstOrDefault returns a default tuple when no input has this name, so its Item2 is
            // null; hence the nullable type and the check below.
            string? art = quellen.FirstOrDefault(q => string.Equals(q.Item1, name, StringComparison.OrdinalIgnoreCase)).Item2;
            if (HgSpielquelle.Text.Trim() != name)
                HgSpielquelle.Text = name;
            // A kept name that OBS does not know leaves kind and window untouched and only
            // refreshes the hint.
            if (string.IsNullOrEmpty(art))
            {
                SpielHinweisZeigen();
                return;
            }

            HgSpielart.SelectedIndex = Math.Max(0, Array.FindIndex(Quellarten.Alle,
                a => string.Equals(a.Item1, art, StringComparison.OrdinalIgnoreCase)));
            JsonElement einstellungen = await obs.EingangseinstellungenAsync(name, abbruch.Token);
            // The OBS window title only fills an empty window field, so a chosen window is never
            // overwritten.
            if (HgSpielfenster.Text.Trim().Length == 0
                && einstellungen.TryGetProperty("window", out JsonElement fenster)
                && fenster.GetString() is { Length: > 0 } titel)
            {
                HgSpielfenster.Text = titel;
                RegieMelden(T("Aus OBS übernommen: «{0}» ({1}) auf «{2}».", name, T(Quellarten.Text(art)), titel));
            }
            // capture_audio is applied only when OBS stores it as a boolean.
            if (einstellungen.TryGetProperty("capture_audio", out JsonElement ton)
                && ton.ValueKind is JsonValueKind.True or JsonValueKind.False)
                HgSpielton.IsChecked = ton.GetBoolean();

            // Source size and canvas feed the aspect finding in SpielHinweisZeigen; the canvas is
            // stored only when both sides are positive.
            _spielgroesse = await obs.QuellgroesseAsync(name, abbruch.Token);
            (int breite, int hoehe) = await obs.LeinwandAsync(abbruch.Token);
            if (breite > 0 && hoehe > 0)
                _obsLeinwand = new Bildformat(breite, hoehe);
            SpielHinweisZeigen();
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, ends up as a message instead of propagating.
            RegieMelden(T("Spielquelle aus OBS: {0}", ex.Message));
        }
    }

    void SpielHinweisZeigen()
    {
        if (HgSpielHinweis is null) return;
        string quelle = HgSpielquelle.Text.Trim();
        string fenster = HgSpielfenster.Text.Trim();
        // Kind comes from the selected item's Tag, falling back to "game_capture" when nothing is
        // selected.
        string art = (HgSpielart?.SelectedItem as ComboBoxItem)?.Tag as string ?? "game_capture";

        // Cases are checked in order: no name, monitor capture, window from appointment, given
        // window, no window.
        if (quelle.Length == 0)
            HgSpielHinweis.Text = T("Ohne Namen wird diese Bildquelle nicht angelegt.");
        else if (art == "monitor_capture")
            HgSpielHinweis.Text = (HgBildschirm?.SelectedItem as ComboBoxItem)?.Content is string text
                                  && text.EndsWith(T("nicht angeschlossen"), StringComparison.Ordinal)
                ? T("⚠ Dieser Bildschirm ist gerade nicht angeschlossen — OBS nimmt dann seinen ersten.")
                : "";
        else if ((HgSpielfensterListe?.SelectedItem as ComboBoxItem)?.Tag is string tag && tag == VomTerminTag)
            HgSpielHinweis.Text = "";
        else if (fenster.Length > 0)
            HgSpielHinweis.Text = T("«{0}» wird auf «{1}» angelegt, formatfüllend. Findet OBS den Titel später nicht wieder, gilt dasselbe Programm.",
                                    quelle, fenster.Split(':')[0]);
        else
            HgSpielHinweis.Text = T("⚠ «{0}» bekommt KEIN festes Fenster und läuft auf «beliebige Vollbildanwendung» — das liefert in der Praxis oft ein schwarzes Bild. Spiel starten, dann oben unter «Fenster des Spiels» das Fenster wählen.",
                                    quelle);

        // The aspect finding is appended only with a name, a known game size from OBS and a
        // selected design.
        if (quelle.Length == 0 || _spielgroesse is not { } spiel || OverlayGewaehlt is not { } d) return;
        // The OBS canvas is preferred; otherwise the canvas size stored in the design is used.
        Bildformat leinwand = _obsLeinwand ?? new Bildformat(d.Hintergrund.LeinwandBreite, d.Hintergrund.LeinwandHoehe);
        Designelement? haupt = Bildquellen.Haupt(d);
        // The main element's fit mode decides; without one, index 1 of the fill box means filling.
        bool fuellt = haupt is not null
            ? Einpassart.FuelltFeld(d, haupt)
            : HgSpielFuellen is not null && HgSpielFuellen.SelectedIndex == 1;
        // An empty finding appends nothing.
        string befund = Breitbild.Befund(spiel, leinwand, Sammlungsbau.Spielzone(d), fuellt);
        if (befund.Length > 0)
            HgSpielHinweis.Text += Environment.NewLine + befund;
    }

    void HgSpielFuellen_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_hintergrundWirdGesetzt || HgSpielFuellen is null || OverlayGewaehlt is not { } d) return;
        // Index 1 means fill; the choice is saved at once but takes effect only at the next
        // collection build, as the message says.
        d.Hintergrund.SpielFuellen = HgSpielFuellen.SelectedIndex == 1;
        OverlayDesignSpeichern(d);
        SpielHinweisZeigen();
        Melden(d.Hintergrund.SpielFuellen
            ? "Das Spiel füllt seine Zone — was breiter ist, wird links und rechts abgeschnitten. Gilt beim nächsten Aufbau der Sammlung."
            : "Das Spiel wird ganz gezeigt — ist es breiter als die Zone, mit Balken. Gilt beim nächsten Aufbau der Sammlung.");
    }

    void HgSpiel_Changed(object sender, TextChangedEventArgs e)
    {
        if (_hintergrundWirdGesetzt) return;
        SpielHinweisZeigen();
    }

    void SpielGewaehlt_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_overlayWirdGesetzt || _hintergrundWirdGesetzt) return;
        // The game name is only prefilled into an empty source name; a typed name is never
        // overwritten.
        if (HgSpielquelle is null || HgSpielquelle.Text.Trim().Length > 0) return;
        string spiel = GewaehltesSpiel;
        if (spiel.Length == 0) return;
        HgSpielquelle.Text = spiel;
        SpielHinweisZeigen();
        Melden(T("Spielquelle auf «{0}» gesetzt. «Aus OBS» holt die Fensterkennung dazu, sobald das Spiel einmal lief.", spiel));
    }

    void KamerabildFelderZeigen(Overlaydesign d, Designelement el)
    {
        if (KameraDrehungWahl is null) return;
        // Rotation and mirroring come from the element's source or, failing that, the default
        // camera source setting.
        Bildlage bild = Kamerabild.Von(d, Kamerabild.QuelleVon(el, _einstellungen.KameraQuelle),
                                       _einstellungen.KameraQuelle);
        bool geladen = _elementWirdGesetzt;
        _elementWirdGesetzt = true;
        try
        {
            // Tags are compared with the invariant string of the rotation; with no match
            // SelectedItem becomes null.
            KameraDrehungWahl.SelectedItem = KameraDrehungWahl.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == bild.Drehung.ToString(System.Globalization.CultureInfo.InvariantCulture));
            KameraSpiegelnWahl.IsChecked = bild.Spiegeln;
            KameraSpiegelnSenkrechtWahl.IsChecked = bild.SpiegelnSenkrecht;
        }
        finally { _elementWirdGesetzt = geladen; }

        KamerageraetFelderZeigen(el);
    }

    static string KeinKamerageraet => T("— wählen —");

    /// <summary>
    /// Looks the source up in the camera map, then the audio map; empty if neither has it.
    /// </summary>
    string KamerageraetVon(string quelle)
    {
        string k, t;
        return _einstellungen.Kamerageraete.TryGetValue(quelle, out k) ? k
            : _einstellungen.Tongeraete.TryGetValue(quelle, out t) ? t : "";
    }

    void KamerageraetFelderZeigen(Designelement el)
    {
        if (KameraGeraetWahl is null) return;
        string geraet = KamerageraetVon(Kamerabild.QuelleVon(el, _einstellungen.KameraQuelle));
        var alle = new List<string>();
        // With no device a placeholder leads the list; an assigned device missing from the offered
        // list is prepended so it stays visible.
        if (geraet.Length == 0)
            alle.Add(KeinKamerageraet);
        else if (!_kamerageraete.Contains(geraet, StringComparer.OrdinalIgnoreCase))
            alle.Add(geraet);             // wird gerade nicht angeboten
        alle.AddRange(_kamerageraete);
        bool geladen = _elementWirdGesetzt;
        _elementWirdGesetzt = true;
        try
        {
            KameraGeraetWahl.ItemsSource = alle;
            // First cannot miss here, since the assigned device is either offered or was
            // prepended.
            KameraGeraetWahl.SelectedItem = geraet.Length == 0
                ? KeinKamerageraet
                : alle.First(n => n.Equals(geraet, StringComparison.OrdinalIgnoreCase));
            // The warning brush marks a source with no device assigned.
            KameraGeraetWahl.Foreground = (Brush)FindResource(geraet.Length == 0 ? "WarnBrush" : "TextBrush");
        }
        finally { _elementWirdGesetzt = geladen; }

        // The flag is set before the call starts, so device loading begins only once; the call is
        // started without waiting for it.
        if (!_kamerageraeteGeladen)
        {
            _kamerageraeteGeladen = true;
            KamerageraeteLadenAsync(el);
        }
    }
}
