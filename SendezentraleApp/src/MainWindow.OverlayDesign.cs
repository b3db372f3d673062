using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;


namespace Sendezentrale.App;

/// <summary>Das Overlay-Design: Beispieldesigns, Anlegen, Kopieren und Löschen, fremde Overlays und die Sozial-Zeile.</summary>
public partial class MainWindow
{
    /// <summary>Die Beispieldesigns einmalig anlegen — je Layout eines.</summary>
    private void BeispieldesignsAnlegen()
    {
        int angelegt = 0;
        foreach ((string kennung, string name) in Beispieldesigns.Alle)
        {
            if (_einstellungen.BeispieldesignsAngelegt.Contains(kennung, StringComparer.OrdinalIgnoreCase))
                continue;
            // The ID is recorded before the name check, so a sample whose name already exists
            // counts as done and is never offered again, even if the user later deletes or renames
            // their own design.
            _einstellungen.BeispieldesignsAngelegt.Add(kennung);
            if (_overlays.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                _overlayAblage.Speichern(BeispieldesignBauen(kennung));
                angelegt++;
            }
            catch (Exception ex) { Melden(Sprache.T("«{0}» nicht angelegt: {1}", name, ex.Message)); }
        }

        // Saved even when nothing was created, because the IDs recorded above (skipped or failed
        // ones included) must persist or the loop would run again at the next start.
        EinstellungenSichern();
        if (angelegt == 0)
            return;
        OverlaysLaden(OverlayGewaehlt?.Name);
        Melden(Sprache.T(angelegt == 1
            ? "{0} Sendezentrale-Design in der Designliste — je Layout eines, zum Anschauen und Abwandeln."
            : "{0} Sendezentrale-Designs in der Designliste — je Layout eines, zum Anschauen und Abwandeln.", angelegt));
    }

    /// <summary>Allen Terminen, denen das Design unter dem alten Namen zugeordnet war, den neuen geben.</summary>
    /// <returns>Wie viele Termin(e) umgestellt wurden.</returns>
    private int DesignVerweiseUmbenennen(string alt, string neu)
    {
        (List<Streamtermin> geaendert, bool planungGeaendert) = Designzuordnung.VerweiseUmbenennen(_datenbank.Streams(), Planung, alt, neu);
        foreach (Streamtermin termin in geaendert)
            _datenbank.StreamSpeichern(termin);
        if (planungGeaendert)
            PlanungSpeichern();
        return geaendert.Count;
    }

    /// <summary>Einmalig ersetzen: «Standard» weicht dem Vollbild-Beispieldesign, mit sichtbar angekündigtem Wechsel.</summary>
    private void StandardAbloesen()
    {
        // Runs at most once: the flag is set before the delete, so a failure in the try block is
        // reported but not retried.
        if (_einstellungen.StandardAbgeloest || !_stand.DarfSpeichern)
            return;
        string alt = Overlayvorlagen.Grund().Name, ersatz = Beispieldesigns.Alle.First(a => a.Layout == "vollbild").Name;
        // Ersatz ohne Anlegen? Dann bleibt «Standard» eben stehen.
        if (_overlays.FirstOrDefault(o => string.Equals(o.Name, ersatz, StringComparison.OrdinalIgnoreCase)) is null)
            return;
        // Only a «Standard» with no game is treated as superfluous; one the user tied to a game
        // stays and is never deleted here.
        Overlaydesign? ueberfluessig = _overlays.FirstOrDefault(o => string.Equals(o.Name, alt, StringComparison.OrdinalIgnoreCase) && o.Spiel.Trim().Length == 0);
        // Entfernt wird «Standard» nur, wenn es gesichert ist.
        if (ueberfluessig is not null && (_designSicherung is not { } paket0 || !File.Exists(Path.Combine(paket0, ueberfluessig.Dateiname))))
            return;
        // The flag is set even when no «Standard» exists (ueberfluessig is null), so the
        // replacement is marked done without deleting anything.
        _einstellungen.StandardAbgeloest = true;
        EinstellungenSichern();
        if (ueberfluessig is null)
            return;
        try
        {
            // References are moved to the replacement before the file is deleted, so no
            // appointment or schedule points to a missing design.
            int zugewiesene = DesignVerweiseUmbenennen(ueberfluessig.Name, ersatz);
            _overlayAblage.Loeschen(ueberfluessig);
            _verlauf.Vergessen(Overlaydesign.Dateikennung(ueberfluessig.Name));
            Overlaydesign? eingestellt = OverlayGewaehlt;
            // The previous selection is kept unless it was the deleted design; then the
            // replacement is selected.
            OverlaysLaden(eingestellt is not null && eingestellt != ueberfluessig ? eingestellt.Name : ersatz);
            Melden(Sprache.T("Das alte Design «{0}» ist entfernt — «{1}» löst es ab",
                ueberfluessig.Name, ersatz) + (zugewiesene > 0 ? Sprache.T("; {0} Termin(e) zeigen jetzt darauf.", zugewiesene) : ".")
                + (_designSicherung is { } paket ? Sprache.T(" Gesichert in {0}.", paket) : string.Empty));
        }
        catch (Exception ex) { Melden(Sprache.T("«{0}» nicht entfernt: {1}", ueberfluessig.Name, ex.Message)); }
    }

    /// <summary>Ein neues Design aus der Vorlage anlegen.</summary>
    private void OverlayNeu_Click(object sender, RoutedEventArgs e)
    {
        Overlaydesign neu = Overlayvorlagen.Neu();
        // The fallback name counts designs, so with three existing it becomes "Standard 4"; if that
        // name is taken as well, FreierName picks the next free numbered one.
        neu.Name = FreierName(_overlays.Any(o => o.Name == neu.Name) ? $"Standard {_overlays.Count + 1}" : neu.Name);
        // Die Sozial-Zeile des offenen Designs als Vorlage übernehmen — sonst müsste man sie bei jedem neuen Design neu eintragen.
        neu.Sozial = _sozial.Where(s => s.Name.Trim().Length > 0).Select(s => s.Kopie()).ToList();
        _overlayAblage.Speichern(neu);
        OverlaysLaden(neu.Name);
        DesignSchrittZeigen(1);
    }

    /// <summary>Eine Kopie des gerade offenen Designs anlegen.</summary>
    private void OverlayKopieren_Click(object sender, RoutedEventArgs e)
    {
        Overlaydesign? quelle = OverlayGewaehlt;
        if (quelle is null)
            return;
        // OverlayAusFeldern copies the current, possibly unsaved, field values, so the copy
        // matches what is on screen rather than what is stored.
        Overlaydesign kopie = OverlayAusFeldern(quelle.Kopie(quelle.Name, quelle.Spiel));
        kopie.Name = FreierName(kopie.Name);
        // Kein Spiel in der Kopie: sonst lägen zwei Designs auf demselben Spiel, und die Reihenfolge entschiede, welches gilt.
        // Die Kopie ist zum Abwandeln, das Spiel trägt man bewusst ein.
        kopie.Spiel = string.Empty;
        _overlayAblage.Speichern(kopie);
        OverlaysLaden(kopie.Name);
        Melden(Sprache.T("„{0}“ angelegt. Trag rechts unter «Spiel» ein, für welches Spiel die Kopie gelten soll — dann nimmt die Regie sie beim Senden von selbst.", kopie.Name));
    }

    /// <summary>Zu einem Wunschnamen den ersten freien Namen bauen.</summary>
    private string FreierName(string wunsch)
    {
        // An empty or whitespace-only wish falls back to "Design"; the result is trimmed.
        string kern = wunsch.Trim().Length > 0 ? wunsch.Trim() : "Design";
        // Compared by file name, since the design is stored under it.
        bool frei(string name) => _overlays.All(o => Overlaydesign.Dateikennung(o.Name) != Overlaydesign.Dateikennung(name));
        if (frei(kern))
            return kern;
        // Tries "Name 2" to "Name 999" case-insensitively, e.g. with "Rennen" and "Rennen 2" taken
        // the result is "Rennen 3".
        for (int i = 2; i < 1000; i++)
        {
            string versuch = $"{kern} {i}";
            if (frei(versuch))
                return versuch;
        }
        // After 998 taken numbers the time of day is used, e.g. "Design 142530"; this is not
        // checked for uniqueness.
        return $"{kern} {DateTime.Now:HHmmss}";
    }

    /// <summary>Die Fremd-Overlays des gewählten Designs in die Liste holen.</summary>
    private void FremdZeigen(Overlaydesign d)
    {
        if (FremdListe is null)
            return;
        // The list works on copies, so edits stay in _fremd until DesignGeaendert writes them back
        // into the design.
        if (FremdListe.ItemsSource is null) FremdListe.ItemsSource = _fremd;
        _fremd.Clear();
        foreach (Fremdoverlay f in d.Fremdoverlays)
            _fremd.Add(f.Kopie());
        FremdHinweisZeigen();
    }

    /// <summary>Der Hinweis über den fremden Overlays — was mitläuft und was ohne brauchbare Adresse draußen bleibt.</summary>
    private void FremdHinweisZeigen()
    {
        if (FremdHinweis is null)
            return;
        // "tot" holds entries that are switched on but have an unusable address; entries that are
        // off are listed in neither group.
        List<Fremdoverlay> laufen = [.. _fremd.Where(f => f.Taugt())], tot = [.. _fremd.Where(f => f.An && !Fremdoverlay.AdresseTaugt(f.Adresse))];
        string satz = laufen.Count switch
        {
            0 => "Kein fremdes Overlay läuft mit.",
            1 => Sprache.T("«{0}» läuft mit ({1}).", laufen[0].Name, Modisaetze.Text(laufen[0].Modi)),
            _ => Sprache.T("{0} Overlays laufen mit: {1}", laufen.Count, string.Join(", ", laufen.Select(f => f.Name + " (" + Modisaetze.Text(f.Modi) + ")")))
        };
        if (tot.Count > 0)
            satz += Sprache.T("  ⚠ Ohne brauchbare http-Adresse bleibt draussen: {0}.", string.Join(", ", tot.Select(f => f.Name.Trim().Length > 0 ? f.Name : Sprache.T("(ohne Namen)"))));
        FremdHinweis.Text = satz;
    }

    /// <summary>Ein Fremd-Overlay in die Liste legen — aus einer Vorlage oder leer.</summary>
    private void FremdDazuLegen(Fremdoverlay neu)
    {
        // The duplicate check is case-insensitive on the trimmed address; entries with an empty
        // address never count as duplicates.
        if (_fremd.Any(f => string.Equals(f.Adresse.Trim(), neu.Adresse.Trim(), StringComparison.OrdinalIgnoreCase) && neu.Adresse.Trim().Length > 0))
        { Melden(Sprache.T("«{0}» steht schon in der Liste.", neu.Name)); return; }
        _fremd.Add(neu);
        FremdHinweisZeigen();
        BuehneZeigen();
    }

    private void FremdRaceLab_Click(object sender, RoutedEventArgs e)
        => FremdDazuLegen(Fremdoverlayvorlagen.RaceLab());

    private void FremdGoFast_Click(object sender, RoutedEventArgs e)
        => FremdDazuLegen(Fremdoverlayvorlagen.GoFast());

    /// <summary>
    /// The new entry starts switched off because its address has no port yet and cannot work until
    /// completed.
    /// </summary>
    private void FremdDazu_Click(object sender, RoutedEventArgs e)
        => FremdDazuLegen(new Fremdoverlay { Name = "Overlay " + (_fremd.Count + 1), Adresse = "http://localhost:", An = false });

    private void FremdWeg_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Fremdoverlay f })
            _fremd.Remove(f);
        FremdHinweisZeigen();
        BuehneZeigen();
    }

    /// <summary>Jede Änderung an einer Fremd-Zeile speichern — wie alle anderen Felder.</summary>
    private void Fremd_Changed(object sender, RoutedEventArgs e)
    {
        FremdHinweisZeigen();
        DesignGeaendert();
        BuehneZeigen();
    }

    /// <summary>Die Listenzeile eines Fremd-Overlays neu bauen, damit sie ihre Lage neu anzeigt.</summary>
    private void FremdZeileNeu(Fremdoverlay f)
    {
        // Deferred via the dispatcher so the list is not changed while the ComboBox that raised
        // the event is still handling it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            int pos = _fremd.IndexOf(f);
            if (pos < 0) return;
            // Remove and reinsert at the same position make the ItemsControl rebuild the row
            // template so it shows the new layout.
            _fremd.RemoveAt(pos);
            _fremd.Insert(pos, f);
        }));
    }

    /// <summary>Die Lage einer Fremd-Zeile wechseln: frei ausgeschnitten oder ganze Fläche.</summary>
    private void FremdLage_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Die Zeile hängt als Tag an der ComboBox.
        if (sender is not ComboBox { Tag: Fremdoverlay f, SelectedItem: Fremdlage lage } || lage.Frei == f.Frei)
            return;
        // The cutout dialog opens on its own only when the stored cutout is at least 100 by 100;
        // it is deferred until the selection change has finished.
        if (lage.Frei)
        { f.Frei = true; if (f.AusschnittBreite >= 100 && f.AusschnittHoehe >= 100) Dispatcher.BeginInvoke(new Action(() => FremdAusschnittWaehlen(f))); }
        else
            f.GanzeFlaeche();
        FremdZeileNeu(f);
        Fremd_Changed(sender, e);
    }

    /// <summary>Eine eingetippte Größe übernehmen — auch mit Prozentzeichen.</summary>
    private void FremdGroesse_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: Fremdoverlay f } t)
            return;
        // The current culture is tried first, then the invariant one, so both "12,5" and "12.5"
        // are accepted; "%" is dropped, e.g. "80%" becomes 80.
        if (!double.TryParse(t.Text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
            && !double.TryParse(t.Text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        { t.Text = f.Groesse.ToString("0"); return; }
        // A change of less than half a unit is ignored, since the field shows whole numbers and
        // would display the same value.
        if (Math.Abs(v - f.Groesse) < 0.5)
            return;
        f.Groesse = v;
        // Begrenzen may change the typed value, so the field is rewritten from f.Groesse
        // afterwards.
        f.Begrenzen();
        t.Text = f.Groesse.ToString("0");
        Fremd_Changed(sender, e);
    }

    /// <summary>Den freigestellten Seitenausschnitt wählen.</summary>
    private void FremdAusschnitt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Fremdoverlay f })
            FremdAusschnittWaehlen(f);
    }

    private void FremdAusschnittWaehlen(Fremdoverlay f)
    {
        if (!Fremdoverlay.AdresseTaugt(f.Adresse))
        { Melden("Erst eine brauchbare Adresse eintragen."); return; }
        // Die Leinwand des gewählten Designs.
        Designhintergrund? leinwand = OverlayGewaehlt?.Hintergrund;
        // Without a selected design the canvas size is passed as 0 by 0; a cancelled dialog
        // changes nothing.
        if (Ausschnittfenster.Zeigen(this, f, leinwand?.LeinwandBreite ?? 0, leinwand?.LeinwandHoehe ?? 0) is not { } a)
            return;
        f.Frei = true;
        f.AusschnittSetzen(a.X, a.Y, a.Breite, a.Hoehe);
        FremdZeileNeu(f);
        Fremd_Changed(this, new RoutedEventArgs());
        Melden(Sprache.T("«{0}»: Ausschnitt übernommen — auf der Bühne an seinen Platz ziehen.", f.Name));
    }

    /// <summary>Noch einmal dieselbe Adresse — mit anderem Ausschnitt.</summary>
    private void FremdKopie_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Fremdoverlay vorbild })
            return;
        Fremdoverlay kopie = vorbild.Kopie();
        // The suffix is always " 2", so copying the same entry twice gives two rows with the same
        // name.
        kopie.Name = vorbild.Name.Trim() + " 2";
        kopie.Frei = true;
        // Inserted directly after the original so the pair stays together in the list.
        _fremd.Insert(_fremd.IndexOf(vorbild) + 1, kopie);
        Fremd_Changed(sender, e);
        // Die Kopie ist eine frei ausgeschnittene Stelle — gleich wählen.
        FremdAusschnittWaehlen(kopie);
    }

    /// <summary>Alle gelisteten Adressen einmal abfragen: antwortet sie, und lässt sich die Seite einbetten?</summary>
    private async void FremdPruefen_Click(object sender, RoutedEventArgs e)
    {
        List<Fremdoverlay> offen = [.. _fremd.Where(f => Fremdoverlay.AdresseTaugt(f.Adresse))];
        if (offen.Count == 0)
        { Melden("Keine brauchbare Adresse in der Liste."); return; }
        Melden(Sprache.T("Prüfe {0} Adresse(n) …", offen.Count));
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(6) };
        List<string> zeilen = [];
        foreach (Fremdoverlay f in offen)
        {
            string name = f.Name.Trim().Length > 0 ? f.Name.Trim() : f.Adresse.Trim();
            try
            {
                using HttpResponseMessage antwort = await http.GetAsync(f.Adresse.Trim(), HttpCompletionOption.ResponseHeadersRead);
                string verbot = string.Empty;
                // X-Frame-Options takes precedence; CSP counts only when it contains
                // frame-ancestors, whatever its value.
                if (antwort.Headers.TryGetValues("X-Frame-Options", out IEnumerable<string>? xfo))
                    verbot = "X-Frame-Options: " + string.Join(" ", xfo);
                else if (antwort.Headers.TryGetValues("Content-Security-Policy", out IEnumerable<string>? csp)
                    && string.Join(" ", csp).Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase))
                    verbot = Sprache.T("CSP frame-ancestors gesetzt");
                // Any status code counts as an answer; a 404 still gets ✓ if no embed-blocking
                // header is present.
                zeilen.Add(verbot.Length > 0
                    ? Sprache.T("⚠ {0}: antwortet ({1}), verbietet aber das Einbetten — {2}. Dieses Overlay muss in OBS eine eigene Browserquelle bleiben.", name, (int)antwort.StatusCode, verbot)
                    : Sprache.T("✓ {0}: antwortet ({1}) und lässt sich einbetten.", name, (int)antwort.StatusCode));
            }
            catch (Exception ex)
            { zeilen.Add(Sprache.T("✗ {0}: keine Antwort — {1}. Läuft das Programm gerade?", name, ex.Message.Split('(')[0].Trim())); }
        }
        RegieMelden(Sprache.T("Fremde Overlays geprüft:"));
        foreach (string z in zeilen)
            RegieMelden("   " + z);
        MessageBox.Show(this, string.Join("\n\n", zeilen), Sprache.T("Weitere Overlays — erreichbar?"), MessageBoxButton.OK, MessageBoxImage.Information);
        // The summary depends on the ✗ and ⚠ marks at the start of each line, so they must stay
        // the first character of the texts.
        Melden(zeilen.Any(z => z.StartsWith('✗') || z.StartsWith('⚠')) ? "Nicht alle Overlays sind bereit — Einzelheiten stehen im Protokoll." : "Alle Overlays antworten und lassen sich einbetten.");
    }

    /// <summary>Die Sozial-Zeile des gewählten Designs in die Liste holen.</summary>
    private void SozialZeigen(Overlaydesign d)
    {
        if (SozialListe.ItemsSource is null)
            SozialListe.ItemsSource = _sozial;
        _sozial.Clear();
        foreach (Sozialeintrag s in d.Sozial)
            _sozial.Add(s.Kopie());
        SozialVorschauZeigen();
    }

    /// <summary>Der Vorblick darunter: genau der Text, der im Stream steht.</summary>
    private void SozialVorschauZeigen()
    {
        if (SozialVorschau is null)
            return;
        string zeile = Sozialzeile.AlsText(_sozial);
        SozialVorschau.Text = zeile.Length > 0 ? Sprache.T("Im Stream: {0}", zeile) : "Noch keine Plattform eingetragen.";
    }

    /// <summary>Eine neue Zeile einfügen — die erste Plattform, die noch fehlt, mit dem Namen der letzten Zeile.</summary>
    private void SozialDazu_Click(object sender, RoutedEventArgs e)
    {
        string name = _sozial.LastOrDefault()?.Name ?? string.Empty;
        HashSet<string> genommen = _sozial.Select(s => s.Plattform).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With every platform already taken, the first platform is added again.
        Sozialplattform plattform = Sozialplattformen.Alle.FirstOrDefault(p => !genommen.Contains(p.Kennung)) ?? Sozialplattformen.Alle[0];
        _sozial.Add(new Sozialeintrag { Plattform = plattform.Kennung, Name = name });
        SozialVorschauZeigen();
        BuehneZeigen();
    }

    private void SozialWeg_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Sozialeintrag eintrag })
            _sozial.Remove(eintrag);
        SozialVorschauZeigen();
        BuehneZeigen();
    }

    /// <summary>Jede Änderung an einer Zeile speichern — wie bei den Farben und Ziffern.</summary>
    private void Sozial_Changed(object sender, RoutedEventArgs e)
    {
        SozialVorschauZeigen();
        DesignGeaendert();
        BuehneZeigen();
    }

    /// <summary>Die eigene Ecke der Sozial-Zeile anzeigen — 0 heißt: wie der Untertitel.</summary>
    private void SozialEckeZeigen(Overlaydesign d)
    {
        if (OverlaySozialEcke is null)
            return;
        string anker = Elementlage.Element(d, "sozial", null)?.Lage?.Anker.Trim() ?? string.Empty;
        // Index 0 means no own corner; a list entry is index+1. An unknown anchor yields 0 via
        // IndexOf = -1.
        int idx = anker.Length == 0 ? 0 : Array.IndexOf(Lage.Anker9, anker.ToLowerInvariant()) + 1;
        OverlaySozialEcke.SelectedIndex = idx > 0 ? idx : 0;
    }

    private void SozialEcke_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the design is being loaded into the fields, otherwise loading would save
        // the design again.
        if (_overlayWirdGesetzt || OverlayGewaehlt is not { } d)
            return;
        int idx = OverlaySozialEcke.SelectedIndex;
        // The index is checked against Anker9 so a combo box with extra entries cannot go out of
        // range.
        string anker = idx > 0 && idx <= Lage.Anker9.Length ? Lage.Anker9[idx - 1] : string.Empty;  // 0 = wie der Untertitel, keine eigene Ecke
        if (Elementlage.Element(d, "sozial", null) is { } el)
            el.Lage = anker.Length > 0 ? new Lage { Anker = anker } : null;
        OverlayDesignSpeichern(d);
        BuehneZeigen();
    }

    private void OverlayLoeschen_Click(object sender, RoutedEventArgs e)
    {
        Overlaydesign? d = OverlayGewaehlt;
        if (d is null)
            return;
        string name = _designAnzeigename.Length > 0 ? _designAnzeigename : d.Name;
        if (MessageBox.Show(this, Sprache.T("Overlay „{0}“ löschen?", name), Sprache.T("Overlay"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Timers and open editor state are stopped before deleting so no pending save writes the
        // deleted design back.
        _elementTakt?.Stop();
        _elementOffen = null;
        _feldOffen = null;
        _designSpeicherTakt.Stop();
        // Deleted by name, using the display name when set, via a new object with only the name
        // filled in.
        _overlayAblage.Loeschen(new Overlaydesign { Name = name });
        _verlauf.Vergessen(Overlaydesign.Dateikennung(name));
        OverlaysLaden(null);
    }

    /// <summary>Den Dateinamen des Logos anzeigen, den vollen Pfad im Tooltip.</summary>
    private void LogoZeigen(string pfad)
    {
        _logoPfad = (pfad ?? string.Empty).Trim();
        OverlayLogo.Text = Path.GetFileName(_logoPfad);
        OverlayLogo.ToolTip = _logoPfad.Length > 0 ? _logoPfad : "Kein Logo — «…» wählt eine Datei";
    }

    private void OverlayLogoWeg_Click(object sender, RoutedEventArgs e)
    {
        LogoZeigen(string.Empty);
        DesignGeaendert();
    }
}
