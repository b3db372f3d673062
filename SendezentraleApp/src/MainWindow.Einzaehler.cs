using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Sendezentrale.Regie;
using Sendezentrale.Einrichtung;
using Sendezentrale.Lizenzierung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private void EinstellungenSichern()
    {
        // Ein Stand, der nicht sauber geladen wurde, wird nicht überschrieben.
        if (!_stand.DarfSpeichern) return;
        try { EinstellungenSpeicher.Speichern(_einstellungen); }
        catch (Exception ex) { Melden(Sprache.T("Die Einstellungen liessen sich nicht sichern: {0}", ex.Message)); }
        // Runs without waiting; its result and errors are not observed here.
        _ = ObsAufnahmeordnerAnwendenAsync();
        // Nur wenn Clips wiedergefunden wurden und die Liste schon geladen ist, wird neu geladen.
        if (ClipsWiederfinden() > 0)
        {
            // Lists that were never loaded are not loaded here; that happens when they are first
            // shown.
            if (ClipListe?.ItemsSource is not null)
            {
                ClipsLaden(null);
                KdClipsLaden(null);
            }
        }
        // Die alte Einstellungsseite wird mitgezogen.
        try { EinstellungenAnzeigen(); }
        catch (Exception ex) { Melden(Sprache.T("Die alte Einstellungsseite liess sich nicht nachziehen: {0}", ex.Message)); }
    }

    private void StandNachziehen()
    {
        // Das aktuelle Gebiet merken — die Liste entsteht neu.
        Sachgebiet jetztGebiet = _gebiet;
        // The tiles are rebuilt because their content depends on the current settings.
        GebietListe.Items.Clear();
        foreach (Sachgebiet sg in Enum.GetValues<Sachgebiet>()) GebietListe.Items.Add(Gebietskachel(sg));
        // Den richtigen Eintrag wieder markieren (Tag ist das Sachgebiet).
        foreach (ListBoxItem item in GebietListe.Items.OfType<ListBoxItem>())
            if (item.Tag is Sachgebiet sg && sg == jetztGebiet) { GebietListe.SelectedItem = item; break; }
        // Runs after the selection is restored, so the flow matches the selected area.
        AblaufZeigen();
    }

    // ---- OBS: Quellen aus Sicht von OBS holen ----
    // Nicht selber raten, sondern fragen — und dabei zugleich die Verbindung prüfen.
    private async void QuellenHolen_Click(object sender, RoutedEventArgs e)
    {
        // On failure the message is shown and nothing is read.
        if (!await ObsBereitAsync("die Quellen aus OBS zu holen"))
        {
            QuellenText.Text = "OBS ist nicht bereit."; return;
        }
        Obsbefund befund = Obserkennung.Erkennen();
        QuellenText.Text = "Frage OBS …";
        try
        {
            // The password is only passed when OBS requires one; otherwise an empty string is
            // sent.
            await using ObsVerbindung obs = new ObsVerbindung(befund.Adresse, befund.KennwortNoetig ? befund.Kennwort : "");
            using CancellationTokenSource abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await obs.VerbindenAsync(abbruch.Token);
            // The list is only cleared once the connection stands; if connecting fails the
            // previous sources stay.
            _obsQuellen.Clear();
            _obsQuellen.AddRange(await obs.EingaengeAsync(abbruch.Token));
        }
        catch (Exception ex) { QuellenText.Text = Sprache.T("OBS antwortet nicht: {0}", ex.Message); return; }

        // Nur Mikrofon und Desktopton werden übernommen — und nur in leere Felder, wenn die Zuordnung eindeutig ist.
        List<string> uebernommen = new List<string>();
        foreach (var (kennung, rolle) in new[]
        {
            ("MikrofonQuelle", Sendezentrale.Einrichtung.Quellenrolle.Mikrofon),
            ("DesktoptonQuelle", Sendezentrale.Einrichtung.Quellenrolle.Desktopton),
        })
        {
            Einstellungspunkt feld = Konfigurationsplan.Alle.First(p => p.Kennung == kennung);
            Listenwerte(kennung, Quellenrollen.MitRolle(_obsQuellen, rolle));
            // A filled field is never overwritten; the selection list is still refreshed first.
            if (feld.Gefuellt(_einstellungen)) continue;
            string namen = Quellenrollen.Eindeutige(_obsQuellen, rolle);
            // An empty string means no source or more than one for this role.
            if (namen.Length == 0) continue;     // Keiner oder mehrere: nicht raten.
            feld.Setzen(_einstellungen, namen);
            uebernommen.Add(Sprache.T(feld.Titel) + ": " + namen);
        }
        // Saved only when something was taken over, so merely reading sources does not write the
        // settings.
        if (uebernommen.Count > 0) { EinstellungenSichern(); }
        FelderZeigen();
        StandNachziehen();

        Melden(uebernommen.Count > 0
            ? Sprache.T("Aus OBS übernommen — {0}", string.Join(", ", uebernommen))
            : Sprache.T("{0} Quellen gelesen. Nichts eindeutig zuzuordnen — bitte selbst auswählen.", _obsQuellen.Count));
    }

    /// <summary>
    /// Was in OBS vorhanden ist, getrennt nach Rolle — und ausdrücklich ohne Spiel- und Programmtonquellen,
    /// weil die je nach Spiel und Durchlauf eine andere sind. (01 Design)
    /// </summary>
    private void QuellenstandZeigen()
    {
        IReadOnlyDictionary<Sendezentrale.Einrichtung.Quellenrolle, IReadOnlyList<string>> nachRolle = Sendezentrale.Einrichtung.Quellenrollen.Uebersicht(_obsQuellen);
        List<string> zeile = new List<string>();
        foreach (Sendezentrale.Einrichtung.Quellenrolle rolle in new[]
        {
            Sendezentrale.Einrichtung.Quellenrolle.Kamera, Sendezentrale.Einrichtung.Quellenrolle.Mikrofon, Sendezentrale.Einrichtung.Quellenrolle.Desktopton,
            Sendezentrale.Einrichtung.Quellenrolle.Medien, Sendezentrale.Einrichtung.Quellenrolle.Browser,
        })
        {
            // The indexer assumes Uebersicht returns an entry for each of these roles, even an
            // empty one.
            int menge = nachRolle[rolle].Count;
            if (menge > 0) zeile.Add($"{menge}× {Sprache.T(Sendezentrale.Einrichtung.Quellenrollen.Name(rolle))}");
        }
        QuellenText.Text = zeile.Count == 0
            ? Sprache.T("{0} Quellen in OBS, aber nichts davon ist Kamera, Mikrofon oder Ton.", _obsQuellen.Count)
            : Sprache.T("In OBS gefunden: {0}.", string.Join(" · ", zeile));
        // The tooltip is not translated, unlike the text above it.
        QuellenText.ToolTip = "Spielquellen und Programmton stehen hier nicht — die gehören zum jeweiligen Spiel (01 Design).";
    }

    // ---- Einrichtungsassistent ----
    private void Assistent_Click(object sender, RoutedEventArgs e)
    {
        Einrichtungsassistent assistent = new Einrichtungsassistent(_einstellungen, () => _stand.DarfSpeichern, _lizenz.Gueltig, KanalhilfeZeigen) { Owner = this };
        assistent.ShowDialog();
        if (assistent.StileOeffnen) Schrittknopf2.IsChecked = true;
        // Die Ersteinrichtung gilt als angeboten, sobald der Assistent einmal offen war.
        if (!_einstellungen.ErsteinrichtungAngeboten)
        {
            // Set before saving, so the assistant is marked as offered even if it changed nothing.
            _einstellungen.ErsteinrichtungAngeboten = true;
            EinstellungenSichern();
            if (SchrittStart.Visibility == Visibility.Visible) StartseiteAnzeigen();
        }
        // Fields and status are only redrawn when the assistant reports a change.
        if (!assistent.EtwasGeaendert) return;
        FelderZeigen();
        StandNachziehen();
        Melden("Einrichtung durchgegangen.");
    }
    
    // ---- OBS ----
    private void ObsBefundZeigen()
    {
        Obsbefund befund = Obserkennung.Erkennen();
        ObsBefundText.Text = befund.Bereit
            ? Sprache.T(befund.KennwortNoetig ? "OBS gefunden, die Fernsteuerung läuft auf Port {0} mit Kennwort." : "OBS gefunden, die Fernsteuerung läuft auf Port {0} ohne Kennwort.", befund.Port)
                + " " + Sprache.T(Obserkennung.Laeuft() ? "OBS läuft gerade." : "OBS ist gerade nicht gestartet.")
            : Sprache.T(befund.Rat);
        ObsBefundText.Foreground = (Brush)FindResource(befund.Bereit ? "TextBrush" : "WarnBrush");
        ObsUebernehmen.IsEnabled = befund.Bereit;
    }

    // Die Fernsteuerung neu fragen — wer OBS gerade öffnet oder die Fernsteuerung einschaltet, muss
    // nicht das Programm neu starten.
    private void ObsSuchen_Click(object sender, RoutedEventArgs e)
    {
        ObsBefundZeigen();
        Melden("OBS neu geprüft.");
    }

    // Den Befund aus OBS übernehmen. Nichts wird geraten: ohne Befund steht nur, was zu tun ist.
    private void ObsUebernehmen_Click(object sender, RoutedEventArgs e)
    {
        Obsbefund befund = Obserkennung.Erkennen();
        // Nothing is written without a ready finding; only the advice is shown.
        if (!befund.Bereit) { Melden(befund.Rat); return; }
        _einstellungen.ObsAdresse = befund.Adresse;
        // A stored password is kept when OBS reports none or an empty one.
        if (befund.KennwortNoetig && befund.Kennwort.Length > 0)
            _einstellungen.ObsKennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(befund.Kennwort);
        // The program path is only taken when OBS was actually found on this machine.
        if (befund.Gefunden) _einstellungen.ObsPfad = befund.Programm;
        EinstellungenSichern();
        FelderZeigen();
        StandNachziehen();
        Melden(Sprache.T("Aus OBS übernommen: {0}", befund.Adresse)
            + (befund.KennwortNoetig ? Sprache.T(", Kennwort") : "")
            + (befund.Gefunden ? Sprache.T(", Programmpfad") : "") + ".");
    }

    // ---- Einzähler ----
    // Zeigt alle Schritte bis auf den letzten, je eine Sekunde lang.
    private async Task EinzaehlerAsync(CancellationToken ct)
    {
        if (!_einstellungen.EinzaehlerAn) return;
        IReadOnlyList<string> schritte = Sendezentrale.Betrieb.Einzaehler.Schritte(Sendezentrale.Betrieb.Einzaehler.Sekunden(_einstellungen.EinzaehlerSekunden));
        try
        {
            EinzaehlerOeffnen();
            if (_einzaehler is null) return;
            // The last step is left out here; EinzaehlerAufSendung shows the final text instead.
            // With a single step nothing is shown and no second passes.
            foreach (string z in schritte.Take(schritte.Count - 1))
            {
                _einzaehler.Schritt(z);
                RegieMelden(Sprache.T("Einzähler: {0}", z));
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
        }
        catch (OperationCanceledException) { EinzaehlerSchliessen(); throw; }
        catch (Exception ex) { RegieMelden(Sprache.T("Einzähler: {0}", ex.Message)); EinzaehlerSchliessen(); }
    }

    /// <summary>AUF SENDUNG zeigen, dann ausklingen — so wie am Ende des Laufs.</summary>
    private void EinzaehlerAufSendung()
    {
        if (_einzaehler is null) return;
        _einzaehler.Schritt("AUF SENDUNG");
        // The window is held locally and the field cleared at once, so a new count-in can open
        // while this one fades; the timer closes only this window, never a later one.
        Einzaehlerfenster fenster = _einzaehler;
        _einzaehler = null;
        DispatcherTimer takt = new DispatcherTimer { Interval = Sendezentrale.Betrieb.Einzaehler.Nachklang };
        takt.Tick += (_, _) => { takt.Stop(); fenster.Ausblenden(); };
        takt.Start();
    }

    // Die Probe lässt den Einzähler einmal ablaufen, zeigt AUF SENDUNG und blendet ihn wieder aus —
    // damit sieht man, ob Position und Größe passen.
    private async Task EinzaehlerProbeAsync()
    {
        // While a count-in is open, a second test run is ignored.
        if (_einzaehler is not null) return;            // Gerade läuft schon einer.
        try
        {
            // No token, so the test cannot be cancelled and always runs to its end.
            await EinzaehlerAsync(CancellationToken.None);
            EinzaehlerAufSendung();
        }
        catch (Exception ex) { Melden(Sprache.T("Einzähler: {0}", ex.Message)); }
    }

    /// <summary>Den Einzähler an seinen Ort legen und zeigen. Der Lauf schaltet ihn später nur und schließt ihn.</summary>
    private void EinzaehlerOeffnen()
    {
        EinzaehlerSchliessen();                         // Steht schon einer — das Alte gehört nicht darunter.
        Einzaehlerfenster fenster = new Einzaehlerfenster(EinzaehlerPlatz(), verschiebbar: false);
        // Schließt der Nutzer ihn von Hand, wird er vergessen.
        fenster.Closed += (_, _) => { if (ReferenceEquals(_einzaehler, fenster)) _einzaehler = null; };
        _einzaehler = fenster;
        try { fenster.Show(); }
        catch (Exception ex) { _einzaehler = null; RegieMelden(Sprache.T("Einzähler: {0}", ex.Message)); }
    }

    /// <summary>Der ganze Einzähler in einem Rechteck: ohne eigene Lage nach Ort und Größe aus den
    /// Einstellungen, sonst die eigene Lage, auf die Fläche gebracht.</summary>
    private Sendezentrale.Betrieb.Einzaehler.Platz EinzaehlerPlatz()
    {
        Rect flaeche = Einzaehlerflaeche();
        // Without its own position, place and size come from the settings relative to the area;
        // otherwise the saved position is clamped onto the area.
        if (!_einstellungen.EinzaehlerEigeneLage)        // Vor der Platzierung: Ort und Größe im Ausschnitt.
            return Sendezentrale.Betrieb.Einzaehler.Lage(
                _einstellungen.EinzaehlerOrt, _einstellungen.EinzaehlerGroesse,
                flaeche.Left, flaeche.Top, flaeche.Width, flaeche.Height);
        // Die platzierte Lage wird auf den Ausschnitt gebracht.
        return Sendezentrale.Betrieb.Einzaehler.AufFlaeche(
            Sendezentrale.Betrieb.Einzaehler.EigeneLage(
                _einstellungen.EinzaehlerLinks, _einstellungen.EinzaehlerOben,
                _einstellungen.EinzaehlerGroesse),
            flaeche.Left, flaeche.Top, flaeche.Width, flaeche.Height);
    }

    /// Wo der Einzähler zuletzt stand — sichtbar, statt nur gespeichert.
    private void EinzaehlerStandZeigen()
    {
        // The text block can still be null if this runs before the page is built.
        if (EinzaehlerStand is null) return;
        EinzaehlerStand.Text = _einstellungen.EinzaehlerEigeneLage
            ? Sprache.T("Steht bei {0:0} / {1:0}.", _einstellungen.EinzaehlerLinks, _einstellungen.EinzaehlerOben)
            : "Noch nicht platziert — er sucht sich den Bildschirm selbst.";
    }

    // ---- Einzählerplatzierung: vorführen, ziehen, übernehmen ----
    private async void EinzaehlerProbe_Click(object sender, RoutedEventArgs e) =>
        await EinzaehlerProbeAsync();

    private void EinzaehlerPlatzieren_Click(object sender, RoutedEventArgs e)
    {
        // An open count-in is closed so it does not float under the placement window.
        EinzaehlerSchliessen();                 // Der laufende darf nicht darunter schweben.
        if (_einzaehlerPlatzierung is not null)
        {
            // Activate on a window that is already closed throws; the reference is then dropped
            // and a new window is created.
            try { _einzaehlerPlatzierung.Activate(); }
            catch (InvalidOperationException) { _einzaehlerPlatzierung = null; }
            if (_einzaehlerPlatzierung is not null) return;
        }
        // Sitzt einer gerade schon dort, wird er nur nach vorne geholt — kein zweiter schwebt darunter.
        Einzaehlerfenster fenster = new Einzaehlerfenster(EinzaehlerPlatz(), verschiebbar: true);
        _einzaehlerPlatzierung = fenster;
        // Same reference check as for the count-in, so a closed older placement window cannot
        // clear a newer one.
        fenster.Closed += (_, _) => { if (ReferenceEquals(_einzaehlerPlatzierung, fenster)) _einzaehlerPlatzierung = null; };
        // The placement window shows the first step so its size matches the real count-in.
        fenster.Schritt(Sendezentrale.Betrieb.Einzaehler.Schritte(
            Sendezentrale.Betrieb.Einzaehler.Sekunden(_einstellungen.EinzaehlerSekunden)).First());   // der erste Schritt, mit dem er erscheint
        // Each move is written to the settings at once but only saved when Fertig fires.
        fenster.LageGeaendert += (links, oben) =>
        { _einstellungen.EinzaehlerEigeneLage = true; _einstellungen.EinzaehlerLinks = links; _einstellungen.EinzaehlerOben = oben; };
        fenster.Fertig += () =>
        {
            _einstellungen.EinzaehlerEigeneLage = true;
            _einstellungen.EinzaehlerLinks = fenster.Left;
            _einstellungen.EinzaehlerOben = fenster.Top;
            EinstellungenSichern();
            RegieMelden(Sprache.T("Einzähler platziert: {0:0} / {1:0}.", fenster.Left, fenster.Top));
            EinzaehlerStandZeigen();
            Melden("Einzähler steht jetzt dort.");
            // The window may already be closing; that exception is ignored.
            try { fenster.Close(); } catch (InvalidOperationException) { }
        };
        try { fenster.Show(); fenster.Activate(); }
        catch (Exception ex) { Melden(Sprache.T("Einzähler: {0}", ex.Message)); }
    }

    /// <summary>
    /// Der Ausschnitt, auf dem der Einzähler steht — der Bildschirm, der im Einzähler-Reiter „Bildschirm“
    /// steht, nicht immer der, auf dem das Programm liegt.
    /// </summary>
    private Rect Einzaehlerflaeche()
    {
        Rect arbeitsflaeche = SystemParameters.WorkArea;
        // Any value other than "spiel", compared without case, means the main screen's working
        // area.
        if (!string.Equals(_einstellungen.EinzaehlerBildschirm, "spiel", StringComparison.OrdinalIgnoreCase)) return arbeitsflaeche;  // Sonst der Hauptbildschirm.
        // „Spiel" ist der Bildschirm, auf dem die Mitte der Chatbox liegt — offen oder zuletzt gespeichert.
        Point mitte = _chatbox is not null && _chatbox.IsVisible
            ? new Point(_chatbox.Left + _chatbox.Width / 2, _chatbox.Top + _chatbox.Height / 2)
            : new Point(_einstellungen.ChatboxLinks + _einstellungen.ChatboxBreite / 2,
                        _einstellungen.ChatboxOben + _einstellungen.ChatboxHoehe / 2);
        // Both coordinates at or below zero are read as "never placed"; a chatbox really lying
        // there also falls back to the main screen.
        if (mitte.X <= 0 && mitte.Y <= 0) return arbeitsflaeche;   // Noch keine Chatbox-Lage: der Hauptbildschirm.
        try
        {
            PresentationSource? quelle = PresentationSource.FromVisual(this);
            // Chatbox coordinates are WPF units; Screen.FromPoint needs device pixels. At 150 %
            // scaling a centre of 1000/400 becomes 1500/600, and the working area is scaled back
            // the same way. Without a presentation source the identity matrix is used.
            Matrix nachAchse = quelle?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            Matrix zurueck = quelle?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            Point buchstaben = nachAchse.Transform(mitte);
            System.Windows.Forms.Screen bildschirm = System.Windows.Forms.Screen.FromPoint(
                new System.Drawing.Point((int)buchstaben.X, (int)buchstaben.Y));
            Point oben = zurueck.Transform(new Point(bildschirm.WorkingArea.Left, bildschirm.WorkingArea.Top));
            Point unten = zurueck.Transform(new Point(bildschirm.WorkingArea.Right, bildschirm.WorkingArea.Bottom));
            return new Rect(oben, unten);
        }
        catch (Exception ex) { RegieMelden(Sprache.T("Einzähler: Bildschirm nicht bestimmbar — {0}", ex.Message)); return arbeitsflaeche; }
    }

    /// <summary>Fenster des Einzählers weg — er erscheint erst wieder, wenn er gebraucht wird.</summary>
    private void EinzaehlerSchliessen()
    {
        // The field is cleared before Close so the Closed handler from EinzaehlerOeffnen finds no
        // matching reference, and so a Close that throws still leaves no stale window behind.
        Einzaehlerfenster? fenster = _einzaehler;
        _einzaehler = null;
        try { fenster?.Close(); }
        catch (InvalidOperationException) { }
    }
}
