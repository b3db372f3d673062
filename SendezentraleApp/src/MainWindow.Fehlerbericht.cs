/*
 * Collects the material for the error-report dialog and lets OBS follow the selected schedule
 * entry. The report dialog gets a callback that assembles the log folders, a system summary, the
 * serialized settings and the chosen design's file. The summary includes the OBS version, read
 * from the newest OBS log. `ObsFolgtTerminAsync` puts the entry's thumbnail into its style's
 * picture scene and switches the style's video sources. `_obsFolgtStand` records the last applied
 * state so unchanged entries are skipped, and `_obsFolgtLaeuft` blocks overlapping runs.
 */
namespace Sendezentrale.App;

using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;

public partial class MainWindow
{
    /// <summary>Fehlerbericht: das Fenster mit Protokollen, Systeminfo, Einstellungen und dem
    /// gewählten Design.</summary>
    private void Fehlerbericht_Click(object sender, RoutedEventArgs e)
    {
        OffeneFelderUebernehmen();
        // The design is captured once, so every call the dialog makes to the callback builds its
        // sources for this same design.
        var design = OverlayGewaehlt;
        new Fehlerberichtfenster(() => Berichtsquellen(design), Eigene, design?.Name ?? string.Empty)
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// Passing an empty path stands for "no design file" when no design is chosen.
    /// </summary>
    private Berichtsquellen Berichtsquellen(Overlaydesign? design)
    {
        return new Berichtsquellen(
            Ablage.Datei("Protokolle"),
            ObsProgramm.Protokollordner,
            Systemtext(design),
            JsonSerializer.Serialize(_einstellungen),
            design is null ? string.Empty : Path.Combine(Overlayablage.Standardordner, design.Dateiname));
    }

    private string Systemtext(Overlaydesign? design)
    {
        var text = new StringBuilder()
            .AppendLine($"Sendezentrale {Eigene}")
            .AppendLine($"Windows: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($".NET: {RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Sprache: {System.Globalization.CultureInfo.CurrentUICulture.Name}")
            .AppendLine($"Oberfläche: {Sprache.Aktuell}")
            .AppendLine();
        // If listing the monitors fails, the exception message goes into the text and the rest of
        // the report is still built.
        try
        {
            foreach (var m in Bildschirme.Alle())
                text.AppendLine($"Monitor {m.Geraet}: {m.Aufloesung}{(m.Haupt ? " (Hauptanzeige)" : string.Empty)}");
        }
        catch (Exception ex) { text.AppendLine("Monitore: " + ex.Message); }
        text.AppendLine()
            .AppendLine($"OBS: {ObsFassung()} · {(ObsProgramm.Laeuft() ? "läuft" : "läuft nicht")} · {(_obs?.Verbunden == true ? "verbunden" : "nicht verbunden")}")
            .AppendLine($"Szenensammlung offen: {(_sammlungAktiv.Length > 0 ? _sammlungAktiv : "—")}")
            .AppendLine($"OBS-Profil: {_qualitaetsstand?.Profilname ?? "—"} · Leinwand {_qualitaetsstand?.Leinwand.ToString() ?? "—"} · {_qualitaetsstand?.Fps ?? 0} Bilder");
        if (design is not null)
            text.AppendLine($"Design: «{design.Name}» · Sammlung «{design.Szenensammlung}» · {design.Elemente.Count} Elemente");
        // A name that is only whitespace is shown as "—"; any other name is printed untrimmed.
        text.AppendLine($"Kamera-Quelle: {(_einstellungen.KameraQuelle.Trim().Length > 0 ? _einstellungen.KameraQuelle : "—")} · Mikrofon: {(_einstellungen.MikrofonQuelle.Trim().Length > 0 ? _einstellungen.MikrofonQuelle : "—")}");
        foreach (var (slot, gewaehlt) in _einstellungen.Kamerageraete)
            text.AppendLine($"Kamera «{slot}»: am Element gewählt «{gewaehlt}»");
        return text.ToString();
    }

    // Die Fassung steht im Protokollkopf: «OBS 33.0.0 (Qt …».
    private static string ObsFassung()
    {
        try
        {
            var ordner = ObsProgramm.Protokollordner;
            if (!Directory.Exists(ordner)) return "kein Protokoll";
            // Picks the most recently written `.txt` file, which is taken to be the current OBS
            // log.
            var datei = Directory.GetFiles(ordner, "*.txt")
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (datei is null) return "kein Protokoll";
            // Sharing `ReadWrite` and `Delete` allows reading a log that OBS still holds open or
            // rotates.
            using var k = new StreamReader(new FileStream(datei, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete));
            // Scans at most 80 lines. The line "OBS 33.0.0 (Qt" yields "33.0.0", and "OBS
            // 30.1.2-rc1 (" yields "30.1.2-rc1", because the suffix runs up to the space.
            for (var zeile = 0; zeile < 80 && k.ReadLine() is { } z; zeile++)
            {
                var hit = System.Text.RegularExpressions.Regex.Match(z, @"OBS (\d+\.\d+\.\d+[^ ]*) \(");
                if (hit.Success) return hit.Groups[1].Value;
            }
            return "unbekannt";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "nicht lesbar"; }
    }

    /// <summary>t29: der gewählte Termin stellt OBS — sein Thumbnail kommt in die Bildszene, sofern
    /// es sie gibt, dazu die Videoquellen seines Stils. Mit «erzwingen» auch bei unverändertem
    /// Stand.</summary>
    private async Task ObsFolgtTerminAsync(bool erzwingen = false)
    {
        // Während Ablauf, Ende, Sendung oder Aufnahme nicht dazwischen funken.
        var obs = _obs;
        // `_obsFolgtLaeuft` stops a second call from starting while an earlier one is still
        // awaiting OBS.
        if (obs?.Verbunden != true || _ablaufLaeuft || _endeLaeuft || _streamAktiv || _aufnahmeSendung || _obsFolgtLaeuft) return;
        if (RegieGewaehlterTermin is not { } termin) return;

        var stil = StilFuer(termin);
        // The file's write time is part of the state, so replacing the image at the same path
        // still triggers an update.
        var bildStand = termin.HatBild ? File.GetLastWriteTimeUtc(termin.Bild).Ticks : 0L;
        // For example, "42|C:\b.png|638…|Standard". Changing the entry, the image, its timestamp
        // or the style name changes the key.
        var stand = $"{termin.Kennung}|{termin.Bild}|{bildStand}|{stil.Name}";
        // Without `erzwingen`, a key identical to the last applied one ends the call here.
        if (!erzwingen && stand == _obsFolgtStand) return;

        _obsFolgtLaeuft = true;
        try
        {
            var ct = CancellationToken.None;
            var gesetzt = new List<string>();
            var bildszene = stil.Bildszene.Trim();
            var quelle = stil.Startbildquelle.Trim();
            // The thumbnail step needs an image, a scene name and a source name that `Gleich` does
            // not treat as equal.
            var bildPrueffrei = termin.HatBild && bildszene.Length > 0 && quelle.Length > 0 && !Gleich(bildszene, quelle);
            if (bildPrueffrei && await obs.SzeneExistiertAsync(bildszene, ct))
            {
                await obs.BildQuelleSetzenAsync(bildszene, quelle, termin.Bild, ct);
                // The source is added to the scene only when it is missing, so repeated runs do
                // not duplicate it.
                if (!await obs.QuelleLiegtInAsync(bildszene, quelle, ct))
                    await obs.QuelleInSzeneLegenAsync(bildszene, quelle, ct);
                // The source is fitted to the canvas size OBS currently reports.
                var (breit, hoch) = await obs.LeinwandAsync(ct);
                await obs.QuelleAufLeinwandAsync(bildszene, quelle, breit, hoch, ct);
                StartbildZeigen(termin.Bild);
                gesetzt.Add(Sprache.T("Thumbnail in «{0}»", bildszene));
            }
            await VideoquellenSchaltenAsync(stil, ct);
            gesetzt.Add(Sprache.T("Videoquellen «{0}»", stil.Name));
            _obsFolgtStand = stand;
            RegieMelden(Sprache.T("OBS folgt dem Termin «{0}»: {1}.",
                termin.Titel, string.Join(", ", gesetzt)));
        }
        catch (Exception ex)
        {
            // The state is stored even on failure, so the same failing state is not retried until
            // something changes or `erzwingen` is set.
            _obsFolgtStand = stand;
            RegieMelden(Sprache.T("OBS folgt dem Termin: {0}", ex.Message));
        }
        finally { _obsFolgtLaeuft = false; }
    }
}
