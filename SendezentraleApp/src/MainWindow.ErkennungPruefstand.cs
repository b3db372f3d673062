namespace Sendezentrale.App;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Sendezentrale.Erkennung;
using Sendezentrale.Sprachen;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

public partial class MainWindow
{
    private void ErkEinspielen_Click(object sender, RoutedEventArgs e)
    {
        // Importing needs both a chosen game's knowledge and a collection; without them the merge
        // below has nothing to write into.
        if (_erkWissen is null || _erkSammlung is null) { ErkStand.Text = "Erst links ein Spiel wählen."; return; }

        var dlg = new OpenFileDialog
        {
            Title = Sprache.T("Erkennung einspielen"),
            Filter = Sprache.T("Erkennung (*.erkennung.json)") + "|*.erkennung.json|" + Sprache.T("Alle Dateien (*.*)") + "|*.*",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) != true) return;

        Werkmuster paket;
        try { paket = Werkmusterablage.Laden(dlg.FileName); }
        catch (Exception ex) { ErkStand.Text = Sprache.T("Nicht lesbar: {0}", ex.Message); return; }
        // Laden returns null for a readable file that is not a recognition package, which is
        // reported apart from a read failure.
        if (paket is null) { ErkStand.Text = "Das ist kein Paket der Erkennung."; return; }

        // A package for another game is only merged after an explicit Yes; the game names are
        // compared trimmed and case-insensitively.
        if (!string.Equals(paket.Spiel.Trim(), _erkWissen.Spiel, StringComparison.OrdinalIgnoreCase) &&
            MessageBox.Show(this, Sprache.T("Das Paket ist für «{0}». In «{1}» einspielen?", paket.Spiel, _erkWissen.Spiel),
                Sprache.T("Erkennung"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The merge only adds entries and returns the counts of new events, words and examples;
        // the status line relies on nothing being replaced.
        var (ereignisse, woerter, beispiele) = Werkmusterablage.Einspielen(_erkWissen, paket);

        // If saving fails, the lists are not refreshed and no success is reported.
        if (!ErkSpeichern(_erkWissen)) return;
        ErkEreignisseZeigen();
        ErkKdNachziehen();
        ErkStand.Text = Sprache.T("Eingespielt in «{0}»: {1} Ereignisse, {2} Wörter, {3} Beispiele neu — nichts ersetzt.",
            _erkWissen.Spiel, ereignisse, woerter, beispiele);
        RegieMelden(Sprache.T("Erkennung «{0}»: {1} eingespielt ({2} Ereignisse, {3} Wörter, {4} Beispiele).",
            _erkWissen.Spiel, Path.GetFileName(dlg.FileName), ereignisse, woerter, beispiele));
    }

    /// <summary>Was die Sendezentrale dem Prüfstand gibt (t16): die Sammlung, dazu die
    /// Aufnahme des gestellten Ereignisses mit einem Standbild.</summary>
    public void ErkennungPruefstandLaden(Sendezentrale.Highlights.Beispielsammlung sammlung,
        string spiel, IEnumerable<(Sendezentrale.Highlights.Aufnahme, string)> aufnahmen,
        string aufnahme, double dauer, (int, int) groesse,
        System.Windows.Media.ImageSource bild, Sendezentrale.Highlights.Filmabtastung.Feedzone bereich,
        double sekunde)
    {
        // Marks the state as set from outside before the fields are filled, so the handlers
        // triggered below can tell it apart from a manual load.
        _erkGestellt = true;
        _erkSammlung = sammlung;
        _erkAufnahmen.Clear();
        _erkAufnahmen.AddRange(aufnahmen);
        ErkSpieleFuellen(spiel);
        _erkAufnahme = aufnahme;
        _erkDauer = dauer;
        _erkGroesse = groesse;
        ErkAufnahmeListeZeigen();
        // The mute flag keeps the timeline's change handler from reacting while maximum and
        // position are set; the maximum must come first or the second would be clamped to the old
        // range.
        _erkStumm = true;
        ErkZeitleiste.Maximum = dauer;
        ErkZeitleiste.Value = sekunde;
        _erkStumm = false;
        ErkZeitZeigen();
        ErkStandbild.Source = bild;
        ErkFilmHinweis.Text = string.Empty;
        _erkBereich = bereich;
        ErkBereichZeichnen();
        ErkSpielKnopf.IsEnabled = true;
    }

    /// <summary>Den Weg, das Ereignis, die Abgleich- und die KI-Zeile stellen — so zeigt
    /// jedes Feld, was die Regie erkannt hat.</summary>
    public void ErkennungPruefstandStellen(Kiweg weg, string ereignis,
        string sammelStand = "", string kiStand = "", IEnumerable<Kistelle>? stellen = null)
    {
        (weg == Kiweg.Total ? ErkWegTotal : weg == Kiweg.Gefuehrt ? ErkWegGefuehrt : ErkWegManuell).IsChecked = true;
        // Selects nothing when no event has this identifier.
        ErkEreignisListe.SelectedItem = _erkEreignisse.FirstOrDefault(z => z.Kennung == ereignis);
        // A null list keeps the current spots; an empty one clears them.
        if (stellen != null) { _erkStellen.Clear(); _erkStellen.AddRange(stellen); }
        // Empty status texts leave the existing lines unchanged.
        if (sammelStand.Length > 0) ErkSammelStand.Text = sammelStand;
        if (kiStand.Length > 0) ErkKiStand.Text = kiStand;
        ErkBereichZeichnen();
    }

    /// <summary>Der KI-Stand als Text.</summary>
    public string ErkennungPruefstandKiText(Kilaufstand stand) => ErkKiStandText(stand);

    private List<Sendezentrale.Betrieb.Aenderung> EventbilderBereitstellen(DateTime jetzt)
    {
        // Copies only when the target is missing, differs in size or is older than the original;
        // equal size with a newer target counts as current.
        void Abgleichen(string original, string ziel)
        {
            var o = new FileInfo(original);
            var z = new FileInfo(ziel);
            if (z.Exists && z.Length == o.Length && z.LastWriteTimeUtc >= o.LastWriteTimeUtc)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            File.Copy(original, ziel, true);
            // Stamps the copy with the current time so its write time is at least the original's
            // and the next check skips it.
            File.SetLastWriteTimeUtc(ziel, DateTime.UtcNow);
        }

        var ergebnis = new List<Sendezentrale.Betrieb.Aenderung>();
        var planordner = _planungsablage.Eventbilderordner;
        var historie = Sendezentrale.Streams.Streamplan.HistorieAuswahl(Planung, jetzt);
        var ziele = new List<(Sendezentrale.Planung.Planevent Event, string Datei, string Quelle)>();
        // Past events appear twice, once for their calendar image and once for each of their
        // history images.
        foreach (var e in Sendezentrale.Streams.Streamplan.EventAuswahl(Planung, jetzt).Concat(historie))
            if (Sendezentrale.Planung.Eventbilder.HatKalenderbild(planordner, e))
                ziele.Add((e, Sendezentrale.Planung.Eventbilder.Kalenderbild(planordner, e),
                    Sendezentrale.Streams.Streamplan.Kalenderbildpfad(e)));
        foreach (var e in historie)
            foreach (var (ziel, bild) in Sendezentrale.Streams.Streamplan.Historienbilder(e, planordner))
                ziele.Add((e, Sendezentrale.Planung.Eventbilder.Pfad(planordner, e.Kennung, ziel), bild));

        foreach (var (e, original, quelle) in ziele)
        {
            // Each image is handled on its own, so one failed copy is reported and the rest still
            // go through.
            try
            {
                var relativ = quelle.Replace('/', Path.DirectorySeparatorChar);
                var ordner = Path.Combine(_einstellungen.Streamquellordner(), relativ);
                // The stream folder is always written; the web source copy happens only if that
                // folder already exists.
                Abgleichen(original, ordner);
                if (Directory.Exists(_einstellungen.WebQuelle))
                    Abgleichen(original, Path.Combine(_einstellungen.WebQuelle, relativ));
                ergebnis.Add(new Sendezentrale.Betrieb.Aenderung
                {
                    Pfad = quelle, Voll = ordner, Groesse = new FileInfo(ordner).Length,
                    Art = Sendezentrale.Betrieb.Aenderungsart.Neu,
                    Grund = Sprache.T("Event-Bild {0}", e.Titel)
                });
            }
            catch (Exception ex)
            {
                Melden(Sprache.T("Bild von «{0}» liess sich nicht bereitstellen: {1}", e.Titel, ex.Message));
            }
        }
        return ergebnis;
    }
}
