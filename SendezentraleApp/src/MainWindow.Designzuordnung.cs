/*
 * Derives the names a design should carry from the chosen game and compares them with what the
 * design has now. It can apply those names and checks and creates the OBS scene collections the
 * designs need. DesignSpielFolgenZeigen previews name, collection and game source.
 * DesignSpielUebernehmen_Click applies them through SpielAnwenden, renames schedule references,
 * saves, reloads and starts a collection check. DesignSammlungenPruefenAsync stores its findings
 * in _sammlungsbefunde and its text in _standSammlungen, and DesignSammlungAnlegen_Click creates
 * collections from those findings.
 */
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Sprachen;
using Regie = Sendezentrale.Regie;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private void DesignSpielZeigen()
    {
        if (OverlaySpiel is null) return;
        DesignSpielFolgenZeigen();
    }

    /// <summary>Sagt vorher, welche Namen das gewählte Spiel fordert — und stellt sie heraus, wenn das Design
    /// schon so heißt; was nicht stimmt, steht mit dem jetzigen Namen dahinter.</summary>
    private void DesignSpielFolgenZeigen()
    {
        if (DesignSpielFolgen is null) return;
        var d = OverlayGewaehlt;
        if (d is null) { DesignSpielFolgen.Text = "Kein Design gewählt."; return; }
        var spiel = GewaehltesSpiel;
        // An empty game means "all games": no names are derived and the window comes from the
        // schedule.
        if (spiel.Length == 0) { DesignSpielFolgen.Text = "Alle Spiele · Fenster vom Termin"; return; }
        // The selected design is left out, so only the other designs' names are passed to
        // Ableiten.
        var a = Sendezentrale.Overlay.Designzuordnung.Ableiten(spiel,
                    _overlays.Where(o => o != d).Select(o => o.Name), Sammlungsvorsilbe);
        // Each line gets a ✓ when the current value equals the derived one (ordinal, trimmed for
        // collection and source). Otherwise it shows the current value, or "(noch keine)" when
        // that is blank.
        DesignSpielFolgen.Text = string.Join("\n", new List<string>
        {
            Sprache.T("Name des Designs: {0}", a.Name)
                + (string.Equals(d.Name, a.Name, StringComparison.Ordinal) ? "  ✓" : Sprache.T("  (jetzt: {0})", d.Name)),
            Sprache.T("Szenensammlung in OBS: {0}", a.Szenensammlung)
                + (string.Equals(d.Szenensammlung.Trim(), a.Szenensammlung, StringComparison.Ordinal) ? "  ✓"
                    : d.Szenensammlung.Trim().Length > 0 ? Sprache.T("  (jetzt: {0})", d.Szenensammlung)
                    : Sprache.T("  (noch keine)")),
            Sprache.T("Spielquelle in OBS: {0}", a.Spielquelle)
                + (string.Equals(d.Hintergrund.Spielquelle.Trim(), a.Spielquelle, StringComparison.Ordinal) ? "  ✓"
                    : d.Hintergrund.Spielquelle.Trim().Length > 0 ? Sprache.T("  (jetzt: {0})", d.Hintergrund.Spielquelle)
                    : Sprache.T("  (noch keine)"))
        });
    }

    /// <summary>Die gültige Vorsilbe der Spielsammlungen — die untere Stufe von Design und Spiel.</summary>
    private string Sammlungsvorsilbe => _einstellungen.Videoquellenvorsilbe.Trim().Length > 0
        ? _einstellungen.Videoquellenvorsilbe.Trim() : "SZ_";

    private void DesignSpielUebernehmen_Click(object _, RoutedEventArgs _x)
    {
        var d = OverlayGewaehlt;
        if (d is null) return;
        var spiel = GewaehltesSpiel;
        if (spiel.Length == 0)
        {
            Melden("«Alle Spiele» hat nichts zu übernehmen — die Bildquelle holt das Fenster beim Sendestart vom Termin.");
            return;
        }
        // Name and collection are saved before SpielAnwenden changes the design, because both are
        // needed for the rename and the warning below.
        var vorher = d.Name;
        var alteSammlung = d.Szenensammlung.Trim();
        var was = Sendezentrale.Overlay.Designzuordnung.SpielAnwenden(d, spiel, _overlays, Sammlungsvorsilbe);
        // An empty change list means nothing differed; the preview is still refreshed.
        if (was.Count == 0) { Melden("Spiel übernommen — es stand schon alles so."); DesignSpielFolgenZeigen(); return; }
        // Schedule entries are moved from the old name to the new one, and their count is added to
        // the report only when above zero.
        var terminzahl = DesignVerweiseUmbenennen(vorher, d.Name);
        if (terminzahl > 0) was = was.Concat([Sprache.T("{0} Termin(e) zeigen jetzt auf «{1}».", terminzahl, d.Name)]).ToArray();
        // Example: "SZ_A" becomes "SZ_B". The message warns that "SZ_A" stays in OBS, since only a
        // non-empty old name that differs is reported.
        if (alteSammlung.Length > 0 && !string.Equals(alteSammlung, d.Szenensammlung.Trim(), StringComparison.Ordinal))
            was = was.Concat([Sprache.T("⚠ Die bisherige Sammlung «{0}» bleibt in OBS stehen — umbenennen kann die Fernsteuerung nicht. Die neue wird beim Anlegen gebaut; die alte kannst du in OBS löschen.", alteSammlung)]).ToArray();
        OverlayFelderZeigen(d);
        DesignUmbenennenSpeichern(d);
        // The list is reloaded with the new name, so the renamed design stays selected.
        OverlaysLaden(d.Name);
        DesignSpielZeigen();
        // The collection check is started without awaiting, so the dialog below opens while it
        // runs.
        _ = DesignSammlungenPruefenAsync();
        MessageBox.Show(this, Sprache.T("Übernommen:\n\n• {0}", string.Join("\n• ", was)),
            Sprache.T("Spiel"), MessageBoxButton.OK, MessageBoxImage.Information);
        Melden(Sprache.T("Design «{0}»: aus dem Spiel gesetzt.", d.Name));
    }

    private void DesignSpielLaeuft_Click(object _, RoutedEventArgs _x)
    {
        // The cached game list is used; it is refreshed only when it is empty.
        var liste = Sendezentrale.Spiele.Spielevorrat.Alle.Count > 0
            ? Sendezentrale.Spiele.Spielevorrat.Alle
            : Sendezentrale.Spiele.Spielevorrat.Erneuern();
        var spiel = Sendezentrale.Spiele.Spielekatalog.Laufendes(liste);
        if (spiel is null)
        {
            MessageBox.Show(this, Sprache.T("Gerade läuft keines der gefundenen Spiele. Unter «Technik» lässt sich die Liste neu suchen."),
                Sprache.T("Was läuft gerade?"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only the text field is set; nothing is applied until DesignSpielUebernehmen_Click.
        OverlaySpiel.Text = spiel.Name;
        DesignSpielFolgenZeigen();
    }

    /// <summary>Jedes Design braucht eine eigene Szenensammlung in OBS.</summary>
    private async void DesignSammlungPruefen_Click(object _, RoutedEventArgs _x)
    {
        if (!await ObsBereitAsync("die Szenensammlungen in OBS nachzusehen")) return;
        await DesignSammlungenPruefenAsync();
    }

    /// <summary>Nachsehen: welche Sammlung die Designs brauchen und welche OBS kennt.</summary>
    private async Task DesignSammlungenPruefenAsync()
    {
        if (DesignObsStand is null) return;
        // If OBS is not connected or reading fails, the check still runs against an empty list
        // with erreichbar false.
        var inObs = new List<string>();
        var erreichbar = false;
        try
        {
            if (_obs is { Verbunden: true } obsNachsehen)
            {
                // The second tuple element holds the collection names OBS reports.
                var s = await obsNachsehen.SzenensammlungenAsync();
                inObs = s.Item2;
                erreichbar = true;
            }
        }
        catch (Exception ex) { RegieMelden(Sprache.T("Szenensammlungen lesen: {0}", ex.Message)); }
        _sammlungsbefunde = Sendezentrale.Einrichtung.Sammlungspflicht.Pruefen(_overlays, inObs, Sammlungsvorsilbe);
        var zeilen = new List<string> { Sendezentrale.Einrichtung.Sammlungspflicht.Uebersicht(_sammlungsbefunde, erreichbar) };
        // A summary line comes first, then each open finding as a warning line.
        zeilen.AddRange(_sammlungsbefunde.Where(b => b.Offen).Select(b => "  ⚠ " + b.Klartext));
        _standSammlungen = string.Join("\n", zeilen);
        DesignStatusZeigen();
        // Creating is offered only when OBS answered and at least one finding is open.
        DesignSammlungAnlegen.IsEnabled = erreichbar && _sammlungsbefunde.Any(b => b.Offen);
    }

    private async void DesignSammlungAnlegen_Click(object _, RoutedEventArgs _x)
    {
        if (!LizenzErlaubt("Die Szenensammlung in OBS anlegen")) return;
        if (!await ObsBereitAsync("die fehlenden Szenensammlungen anzulegen")) return;
        // The findings are refreshed right before creating, so the list reflects what OBS has now.
        await DesignSammlungenPruefenAsync();
        // Shared collections (Doppelt) are left out of creating: one design would empty the other.
        var fehlend = _sammlungsbefunde.Where(b => b.Offen && b.Lage != Sendezentrale.Einrichtung.Sammlungspflicht.Lage.Doppelt).ToList();
        if (fehlend.Count == 0) { Melden("Jedes Design hat seine Szenensammlung in OBS — es fehlt keine."); return; }
        if (MessageBox.Show(this, Sprache.T("Für {0} Design(s) fehlt die Szenensammlung in OBS:\n\n• {1}\n\nSie werden angelegt und vollständig gebaut. OBS wechselt dabei die Szenenwelt.\n\nJetzt anlegen?", fehlend.Count,
                string.Join("\n• ", fehlend.Select(b => b.Design.Name + " → " + b.Sammlung))),
                Sprache.T("Szenensammlungen anlegen"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        foreach (var b in fehlend)
        {
            // The design's stored collection name is set to the required one and saved before
            // building, so design and OBS agree.
            if (b.Design.Szenensammlung.Trim() != b.Sammlung) { b.Design.Szenensammlung = b.Sammlung; OverlayDesignSpeichern(b.Design); }
            try
            {
                Melden(Sprache.T("Szenensammlung «{0}» für «{1}» …", b.Sammlung, b.Design.Name));
                // Each build has its own try, so one failure is reported and the rest are still
                // built.
                await SammlungAufbauenAsync(b.Design, b.Sammlung, dazu: false, speichern: false);
            }
            catch (Exception ex) { RegieMelden("«" + b.Design.Name + "»: " + ex.Message); }
        }
        // A final check updates the status text and the enabled state of the create button.
        await DesignSammlungenPruefenAsync();
        Melden("Szenensammlungen nachgezogen.");
    }
}
