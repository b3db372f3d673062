/*
 * Rebuilds OBS scene collections for designs, saves the design check as a text report, and handles
 * the LMU Dash layouts behind the start-up design check. DesignpruefungErstellenAsync is guarded
 * by _designpruefungLaeuft and disables both start buttons while it builds each collection in
 * turn. Afterwards it reruns and shows the check. DashpruefungBeimStart opens the check box at
 * start only when a SimDash finding exists. StartDesignGesehen_Click records the current Dash
 * state and program version, so the same state is not shown again.
 */
using System.Windows;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private async Task DesignpruefungErstellenAsync(
        IReadOnlyList<Sendezentrale.Overlay.Designergebnis> welche, bool immerFragen = false)
    {
        // The method does nothing while a run is active, with an empty list, or when the licence
        // refuses the action.
        if (_designpruefungLaeuft || welche.Count == 0 || !LizenzErlaubt("Die Szenensammlung in OBS anlegen")) return;
        // A single collection is rebuilt without asking unless immerFragen is set. Two or more
        // always need an OK, and Cancel or closing the dialog aborts.
        if ((welche.Count > 1 || immerFragen)
            && MessageBox.Show(this, Sprache.T("{0} Szenensammlungen neu bauen?", welche.Count) + "\n\n• "
                       + string.Join("\n• ", welche.Select(r => r.Design + " → " + r.Sammlung)) + "\n\n"
                       + Sprache.T("OBS wechselt dabei die Sammlungen. Nicht während einer Sendung."),
                   Sprache.T("Neu erstellen"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The flag is set only after confirmation. The finally below resets it and re-enables the
        // buttons, also when the method returns early or throws.
        _designpruefungLaeuft = true;
        StartDesignAlleErstellen.IsEnabled = StartDesignliste.IsEnabled = false;
        try
        {
            // Pending element edits are saved first so the collections are built from the current
            // state.
            ElementJetztSpeichern();
            if (!await ObsBereitAsync("die Szenensammlungen neu zu bauen")) return;
            foreach (var r in welche)
            {
                // Results are matched to designs by name; a result whose design no longer exists
                // is skipped without a message.
                var d = _overlays.FirstOrDefault(b => b.Name == r.Design);
                // Each design has its own try, so one failing build is reported and the loop goes
                // on with the next.
                if (d is not null) try
                {
                    Melden(Sprache.T("Szenensammlung «{0}» für «{1}» …", r.Sammlung, d.Name));
                    // The target name comes from Sollsammlung for the design and prefix, not from
                    // the result's Sammlung field.
                    await SammlungAufbauenAsync(d, Sendezentrale.Einrichtung.Sammlungspflicht.Sollsammlung(d, Sammlungsvorsilbe), dazu: false, speichern: false);
                }
                catch (Exception ex) { RegieMelden("«" + d.Name + "»: " + ex.Message); }
            }
            // After all builds, OBS is switched to match the schedule, with erzwingen forcing it.
            await ObsFolgtTerminAsync(erzwingen: true);
        }
        catch (Exception ex) { Fehler("Sammlungen neu erstellen", ex); }
        finally
        {
            _designpruefungLaeuft = false;
            StartDesignAlleErstellen.IsEnabled = StartDesignliste.IsEnabled = true;
            DesignpruefungLaufen();
            DesignpruefungZeigen();
        }
    }

    private void StartDesignBericht_Click(object _, RoutedEventArgs _x)
    {
        // The suggested name carries the program version and today's date, for example
        // Designpruefung_<version>_2024-05-01.txt.
        var s = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Designpruefung_{Eigene}_{DateTime.Now:yyyy-MM-dd}.txt",
            Filter = "Text (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool; only true (saved) continues.
        if (s.ShowDialog(this) != true) return;
        try
        {
            System.IO.File.WriteAllText(s.FileName, Sendezentrale.Overlay.Designpruefung.Bericht(_designpruefung, Eigene));
            Melden(Sprache.T("Bericht gespeichert: {0}", s.FileName));
        }
        catch (Exception ex) { Melden(Sprache.T("Bericht nicht gespeichert: {0}", ex.Message)); }
    }

    /// <summary>Das zuletzt von LMU Dash abgelegte Layout dieses Rechners, oder null.</summary>
    private static string? DashlayoutLesen(string adresse)
    {
        // With OhneGeraete set, no layout is read at all.
        if (OhneGeraete) return null;
        var profil = Sendezentrale.Overlay.LmuDashLayout.Profil(adresse);
        if (profil is null) return null;
        try
        {
            // The file read is %AppData%\LMUDash\layout-<profil>.json; a missing file yields null.
            var datei = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LMUDash", "layout-" + profil + ".json");
            return System.IO.File.Exists(datei) ? System.IO.File.ReadAllText(datei) : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
    }

    private void DashpruefungBeimStart()
    {
        // Nothing happens while the check box is already open, on first start, or during a
        // rebuild.
        if (StartDesignkasten.Visibility == Visibility.Visible || Erststart || _designpruefungLaeuft) return;
        // The check runs only if some design has a foreign overlay whose address is an LMU Dash
        // one.
        if (!_overlays.Any(d => d.Fremdoverlays.Any(f => Sendezentrale.Overlay.LmuDashLayout.IstLmuDash(f.Adresse)))) return;
        DesignpruefungLaufen();
        // Other findings do not open the box at start; only a "SimDash" finding does.
        if (!_designpruefung.Any(r => r.Befunde.Any(b => b.Art == "SimDash"))) return;
        _designpruefungNachUpdate = false;
        DesignpruefungZeigen();
    }

    /// <summary>Verstanden, nichts ändern — und sich merken, dass dieser Stand angesehen wurde.</summary>
    private void StartDesignGesehen_Click(object _, RoutedEventArgs _x)
    {
        // The box is hidden first, so a failed save below does not keep it open.
        StartDesignkasten.Visibility = Visibility.Collapsed;
        foreach (var d in _overlays) try
        {
            // DashlayoutLesen is passed as the reader. The design is saved only when
            // DashstandUebernehmen returns true.
            if (Overlay.Designpruefung.DashstandUebernehmen(d, DashlayoutLesen, false)) OverlayDesignSpeichern(d);
        }
        catch (Exception ex) { Melden(Sprache.T("SimDash-Stand nicht gemerkt: {0}", ex.Message)); }
        Overlay.Overlayablage.Programmfassung = Eigene;
        // Settings are written only when the stored version differs from the running one.
        if (string.Equals(_einstellungen.DesignpruefungFassung, Eigene, StringComparison.Ordinal)) return;
        _einstellungen.DesignpruefungFassung = Eigene;
        EinstellungenSichern();
    }
}
