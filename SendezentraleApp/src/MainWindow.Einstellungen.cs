/*
 * Publishes the stream schedule, keeps it current and handles the settings controls of the main
 * window. Publishing builds a JSON file, an embed script and calendar files, including one per
 * series, from one point in time. It writes them to a working folder, and also to a web folder if
 * that folder exists, then uploads them on a background task. Cleanup removes expired appointments
 * per schedule target and can trigger a new publish. Saving replaces _einstellungen and _stand
 * with freshly loaded objects, and YouTube services read the settings through a delegate so they
 * always see the current object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using NAudio.Wave;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using YouTubedienst = Sendezentrale.YouTube.YouTubedienst;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>
    /// Veröffentlicht «streams.json» auf der eigenen Webseite. Still beim Baukasten-Weg — dort holt die Webseite
    /// die Termine selbst aus dem Twitch-Zeitplan. Gibt true zurück, wenn es wirklich hochgeladen wurde. Wird es
    /// von Hand ausgelöst, meldet es jeden Schritt; im Takt bleibt es leise.
    /// </summary>
    private async Task<bool> EigeneWebseiteVeroeffentlichenAsync(bool vonHand)
    {
        // In the "baukasten" route nothing is written or uploaded and the method returns false.
        // The hint appears only for manual runs, and only when no entry in Webseiten is switched
        // on.
        if (Streameinbettung.Weg(_einstellungen) == "baukasten")
        {
            if (vonHand && !_einstellungen.Webseiten.Any(s => s.An))
                Melden("Baukasten-Weg: Deine Webseite holt die Termine selbst aus dem Twitch-Zeitplan — «Twitch + YouTube abgleichen» genügt. (⚙ Eigene Webseite)");
            return false;
        }

        // One timestamp serves every file, so JSON, script and calendars select the same
        // appointments even if one expires while they are being built.
        var jetzt = DateTime.Now;
        var termine = _datenbank.Streams();
        var auftritt = Auftritt.Aus(_einstellungen);
        var json = Streamplan.AlsJson(termine, jetzt, auftritt, Planung, WebTabellen, true,
            _planungsablage.Eventbilderordner);
        // anzahl counts only what Streamplan.Auswahl picks for this moment, not the whole database
        // list; this number appears in every message.
        var anzahl = Streamplan.Auswahl(termine, jetzt).Count;

        // Zuerst die Arbeitskopie, dann die Webkopie — gleich nach demselben Muster, für alle drei Dateien.
        var lokal = Path.Combine(_einstellungen.Streamquellordner(), "streams.json");
        // The web path is built even when WebQuelle does not exist; it is only written when the
        // directory exists and is later tested with File.Exists.
        var web = Path.Combine(_einstellungen.WebQuelle, "streams.json");
        var code = Streameinbettung.Bauen(termine, jetzt, _einstellungen.WebAdresse,
            Auftritt.Aus(_einstellungen), Planung, WebTabellen);
        var lokalCode = Path.Combine(_einstellungen.Streamquellordner(), "streams-einbetten.js");
        var webCode = Path.Combine(_einstellungen.WebQuelle, "streams-einbetten.js");
        var ics = Kalenderdatei.Bauen(termine, jetzt, Auftritt.Aus(_einstellungen), Planung);
        var lokalIcs = Path.Combine(_einstellungen.Streamquellordner(), "streams.ics");
        var webIcs = Path.Combine(_einstellungen.WebQuelle, "streams.ics");
        // Each chosen series becomes a pair of file name and calendar contents, built once and
        // reused for both folders and the upload list.
        var serienKalender = Streamplan.SerienAuswahl(Planung, jetzt)
            .Select(s => (name: Kalenderdatei.SerienDateiname(s),
                          inhalt: Kalenderdatei.FuerSerie(s, termine, jetzt, auftritt)))
            .ToList();
        // The working copies are written before the web copies, so a failing web write leaves the
        // working folder already updated. Any exception here returns false before the upload
        // starts.
        try
        {
            Streamplan.Schreiben(json, lokal);
            Streamplan.Schreiben(code, lokalCode);
            Streamplan.Schreiben(ics, lokalIcs);
            foreach (var s in serienKalender)
                Streamplan.Schreiben(s.inhalt, Path.Combine(_einstellungen.Streamquellordner(), s.name));
            // The web folder is optional; without it only the working folder gets the files.
            if (Directory.Exists(_einstellungen.WebQuelle))
            {
                Streamplan.Schreiben(json, web);
                Streamplan.Schreiben(code, webCode);
                Streamplan.Schreiben(ics, webIcs);
                foreach (var s in serienKalender)
                    Streamplan.Schreiben(s.inhalt, Path.Combine(_einstellungen.WebQuelle, s.name));
            }
        }
        catch (Exception e)
        {
            // Von Hand ist das eine echte Fehlermeldung; im Takt nur eine Zeile.
            if (vonHand)
                Fehler("Die streams.json liess sich nicht schreiben", e);
            else
                Melden(Sprache.T("Aufräumen: streams.json liess sich nicht schreiben — {0}", e.Message));
            return false;
        }

        if (vonHand)
            Melden(Sprache.T("streams.json geschrieben ({0} Termine). Lade hoch …", anzahl));

        // Hochgeladen wird die Webkopie, wenn es sie gibt, sonst die Arbeitskopie.
        var quelle = File.Exists(web) ? web : lokal;
        // For each file the web copy is preferred when present; it can only exist here because it
        // was just written from the same content.
        var quelleCode = File.Exists(webCode) ? webCode : lokalCode;
        var quelleIcs = File.Exists(webIcs) ? webIcs : lokalIcs;
        // Every entry is marked as new, so the transport uploads it; Groesse is the current length
        // of the chosen file.
        var aenderungen = new List<Aenderung>
        {
            new() { Pfad = "streams.ics", Voll = quelleIcs, Groesse = new FileInfo(quelleIcs).Length,
                    Art = Aenderungsart.Neu, Grund = "Kalender zum Abonnieren" },
            new() { Pfad = "streams.json", Voll = quelle, Groesse = new FileInfo(quelle).Length,
                    Art = Aenderungsart.Neu, Grund = "Stream-Termine" },
            new() { Pfad = "streams-einbetten.js", Voll = quelleCode, Groesse = new FileInfo(quelleCode).Length,
                    Art = Aenderungsart.Neu, Grund = "Termine zum Einbinden" },
        };
        // Die Kalender der Serien.
        foreach (var s in serienKalender)
        {
            // Series calendars follow the same rule: the web folder copy if present, otherwise the
            // working folder copy.
            var quelleSerie = File.Exists(Path.Combine(_einstellungen.WebQuelle, s.name))
                ? Path.Combine(_einstellungen.WebQuelle, s.name)
                : Path.Combine(_einstellungen.Streamquellordner(), s.name);
            aenderungen.Add(new Aenderung { Pfad = s.name, Voll = quelleSerie, Groesse = new FileInfo(quelleSerie).Length,
                    Art = Aenderungsart.Neu, Grund = "Kalender einer Serie" });
        }
        // Die Vorschaubilder der ausgewählten Termine.
        aenderungen.AddRange(ThumbnailsBereitstellen(Streamplan.Auswahl(termine, jetzt)));
        // Die Eventbilder; die stuft der Transport selbst ein.
        var eventbilder = EventbilderBereitstellen(jetzt);
        // Fortschritt ins Protokoll.
        var fortschritt = new Progress<string>(WebProtokollieren);
        try
        {
            // The transport runs off the window's thread so the window stays responsive. The
            // Progress object was created before this, so each line it reports is posted back to
            // the thread that created it before WebProtokollieren runs.
            await Task.Run(() =>
            {
                var transport = new Webhochladen(_einstellungen);
                // Event images are classified by the transport and appended after the fixed list,
                // so one sequence is uploaded.
                transport.Hochladen(aenderungen.Concat(transport.Einstufen(eventbilder)), fortschritt);
            });
            // StreamsLaden runs after success and after failure, so the list shown matches the
            // database after every upload attempt.
            StreamsLaden();
            // The manual message names the trimmed WebAdresse, or the generic "der Webseite" when
            // it is blank. The timed run reports how many appointments remain.
            Melden(vonHand
                ? Sprache.T("Auf der Webseite: {0} Termine stehen jetzt auf {1}.", anzahl,
                    _einstellungen.WebAdresse.Trim().Length == 0
                        ? Sprache.T("der Webseite")
                        : _einstellungen.WebAdresse.Trim())
                : Sprache.T("Aufgeräumt: Abgelaufene Termine von der Webseite genommen, {0} bleiben.", anzahl));
            // True only when the upload finished without an exception.
            return true;
        }
        catch (Exception e)
        {
            StreamsLaden();
            // At this point the files are already on disk, so the manual message points only at
            // the upload access settings.
            if (vonHand)
                Fehler("Die Datei ist geschrieben, aber das Hochladen ging schief — Zugang in den Einstellungen unter Webseite prüfen", e);
            else
                Melden(Sprache.T("Aufräumen: streams.json geschrieben, Hochladen ging schief — {0}", e.Message));
            return false;
        }
    }

    /// <summary>Eine Zeile des Web-Hochladens fürs Protokoll.</summary>
    private void WebProtokollieren(string zeile)
    {
        // Each progress line goes through Sprache.T with a placeholder, so a translation can place
        // the prefix differently.
        RegieMelden(Sprache.T("Webseite: {0}", zeile));
    }

    /// <summary>
    /// Räumt die abgelaufenen Termine bei den Zeitplanzielen weg und veröffentlicht die streams.json neu, wenn
    /// darin noch Vergangenes steht. Läuft nie doppelt.
    /// </summary>
    private async Task StreamsAufraeumenAsync()
    {
        // The flag is checked and set before the first await, so a second call that arrives while
        // the first is awaiting returns at once. The finally block clears it even after an
        // exception.
        if (_raeumtAuf)
            return;

        _raeumtAuf = true;
        try
        {
            var jetzt = DateTime.Now;
            var termine = _datenbank.Streams();

            // Jedes Ziel räumt nur seine eigenen Termine weg.
            foreach (var (ziel, gehoert) in Zeitplanziele())
            {
                // Each target gets only the appointments its predicate accepts. A target is
                // skipped when none of them is past and has a non-empty Kennung for that target,
                // so no background work starts for it.
                var eigene = termine.Where(gehoert).ToList();
                if (!eigene.Any(t => t.Vorbei(jetzt) && ziel.Kennung(t).Length > 0))
                    continue;

                // The save callback writes each changed appointment straight into the database and
                // reports completion synchronously.
                var robust = await Task.Run(() => Zeitplanabgleich.AufraeumenAsync(eigene, jetzt, ziel,
                    t => { _datenbank.StreamSpeichern(t); return Task.CompletedTask; }));
                StreamsLaden();
                // Without errors the removed count is shown; otherwise the result's own text is
                // shown.
                Melden(robust.Fehler.Count == 0
                    ? Sprache.T("Aufgeräumt: {0} abgelaufene Termine bei {1} entfernt.", robust.Entfernt, ziel.Name)
                    : Sprache.T("Aufräumen: {0}", robust.Text));
            }

            // Und die Datei selbst: steht darin noch ein abgelaufener Termin, wird sie neu veröffentlicht.
            var datei = Path.Combine(_einstellungen.Streamquellordner(), "streams.json");
            // The file is checked on its own: even when no target removed anything, a file that
            // still lists a past appointment leads to StreamsVeroeffentlichenAsync being called
            // with false.
            if (File.Exists(datei) && Streamplan.EnthaeltVergangenes(File.ReadAllText(datei), jetzt))
                await StreamsVeroeffentlichenAsync(false);
        }
        catch (Exception e)
        {
            // An exception from any target ends the whole run with one message, so later targets
            // wait for the next run.
            Melden(Sprache.T("Aufräumen der Streams fehlgeschlagen: {0}", e.Message));
        }
        finally
        {
            _raeumtAuf = false;
        }
    }

    /// <summary>
    /// Copies the saved values into the general settings fields; RegieAutostart may be null, so it
    /// is checked first.
    /// </summary>
    private void EinstellungenAnzeigen()
    {
        FeldEndeSekunden.Text = _einstellungen.EndeSekunden.ToString();
        FeldObsBeenden.IsChecked = _einstellungen.ObsNachStreamBeenden;
        FeldFernbedienung.IsChecked = _einstellungen.FernbedienungAn;
        if (RegieAutostart is not null)
            RegieAutostart.IsChecked = _einstellungen.AutostartAn;
        TwitchKontoZeigen();
    }

    /// <summary>
    /// Zeigt, ob ein Kennwort gespeichert ist — ohne den Wert preiszugeben. Lässt man das Feld leer, bleibt das
    /// gespeicherte Kennwort unangetastet.
    /// </summary>
    private static void Platzhalter(PasswordBox feld, string gespeichert)
    {
        // Belegt is a fixed placeholder shown instead of the real password; an empty stored value
        // leaves the box empty.
        feld.Password = gespeichert.Length > 0 ? Belegt : string.Empty;
    }

    /// <summary>
    /// Was ins Feld getippt wurde — oder null, wenn das Feld den Platzhalter zeigt. So lässt sich ein gespeichertes
    /// Kennwort neu schreiben, ohne dass es je angezeigt werden müsste.
    /// </summary>
    private static string? Neueingabe(PasswordBox feld)
    {
        // Returns null both for an empty box and for the unchanged placeholder, so callers keep
        // the stored password in both cases. Typing exactly the placeholder text also counts as
        // unchanged.
        return feld.Password.Length > 0 && feld.Password != Belegt ? feld.Password : null;
    }

    private void EinstellungenSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // DarfSpeichern is false when the settings could not be read at start. Saving then could
        // overwrite the stored passwords, so the method stops before changing anything.
        if (!_stand.DarfSpeichern)
        {
            MessageBox.Show(this, Sprache.T("Die Einstellungen konnten beim Start nicht gelesen werden. Zum Schutz der hinterlegten Kennwörter wird nichts gespeichert.\n\nBitte das Programm neu starten. Bleibt die Meldung, liegt im Datenordner eine Kopie der unlesbaren Datei — daneben steht die Sicherung einstellungen.json.bak."), Sprache.T("Speichern gesperrt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Autostart is applied from MitWindowsStarten before the form fields below are read.
        Autostart.Setzen(_einstellungen.MitWindowsStarten);
        // Non-numeric or negative input keeps the old value, and larger values are capped. For
        // example, "900" stores 600, while "-5" or "abc" leaves EndeSekunden as it was.
        if (int.TryParse(FeldEndeSekunden.Text, out var sek) && sek >= 0)
            _einstellungen.EndeSekunden = Math.Min(sek, 600);
        _einstellungen.ObsNachStreamBeenden = FeldObsBeenden.IsChecked == true;
        _einstellungen.FernbedienungAn = FeldFernbedienung.IsChecked == true;
        // The overlay server's command handler is attached or removed at once, so turning the
        // remote control on or off takes effect without a restart.
        if (_overlayServer is not null)
            _overlayServer.Befehl = _einstellungen.FernbedienungAn ? FernbefehlAsync : null;
        EinstellungenSpeicher.Speichern(_einstellungen);
        // Neu laden, was gespeichert ist; ist dabei die YouTube-Anmeldung umgezogen, wird das gleich festgeschrieben.
        _stand = EinstellungenSpeicher.LadenAusfuehrlich();
        _einstellungen = _stand.Einstellungen;
        if (_einstellungen.YouTubeUmgezogen && _stand.DarfSpeichern)
            EinstellungenSpeicher.Speichern(_einstellungen);
        // Assigns accounts to unassigned appointments and uploads using the freshly loaded
        // settings.
        YouTubeZuordnungFestschreiben();

        // Die abhängigen Anzeigen nachziehen.
        EinstellungenAnzeigen();
        // Camera and audio level views are redrawn only while that area is shown.
        if (_gebiet == Sachgebiet.BildUndTon)
        {
            KamerasZeigen();
            TonpegelZeigen();
        }
        // The dependent views are refreshed in turn after the reload.
        RegieKnoepfeZeigen();
        PruefListeZeigen();
        var autostart = _einstellungen.MitWindowsStarten
            ? Sprache.T("Startet mit Windows und liegt neben der Uhr.")
            : Sprache.T("Der Automat läuft, solange das Programm offen ist.");
        Melden(Sprache.T("Gespeichert. {0} Kennwörter liegen verschlüsselt, an dein Windows-Konto gebunden.", autostart));
        // Die Warnungen beim nächsten Mal neu prüfen.
        _warnungenGeprueft = DateTime.MinValue;
    }

    // ── KI ───────────────────────────────────────────────────────────────
    private async void KiModelle_Click(object sender, RoutedEventArgs e)
    {
        // Listing models is only supported for Gemini; other providers get a note and nothing is
        // fetched.
        if (_einstellungen.KiAnbieter != Kianbieter.Gemini)
        {
            Melden("Modelle abrufen geht nur für Gemini.");
            return;
        }

        // The stored protected key is read, not the form field, so an unsaved key counts as
        // missing.
        var schluessel = EinstellungenSpeicher.Lesen(_einstellungen.KiSchluesselGeschuetzt);
        if (schluessel.Trim().Length == 0)
        {
            Melden("Zuerst den Schlüssel eintragen und speichern — ohne ihn lässt sich nichts abrufen.");
            return;
        }

        try
        {
            // Any exception from the request lands in the catch below and is reported as an error.
            var modelle = await Geminimodelle.ModelleAsync(schluessel);
            if (modelle.Count == 0)
            {
                Melden("Der Abruf hat kein Modell zurückgegeben.");
                return;
            }
            // Bilder-Modelle gehören in das Startbild-Feld, der Rest in den KI-Zugang. So landet im Text-Feld
            // kein Bild-Modell und für Bilder kein Text-Modell.
            var bild = modelle.Where(m => m.Contains("image", StringComparison.OrdinalIgnoreCase)).ToList();
            // The split is a case-insensitive "image" substring test, so every model lands in
            // exactly one list. For example, a name containing "Image" goes to the StartbildModell
            // field.
            var text = modelle.Where(m => !m.Contains("image", StringComparison.OrdinalIgnoreCase)).ToList();
            Listenwerte("KiModell", text);
            Listenwerte("StartbildModell", bild);
            Melden(Sprache.T("{0} Modelle abgerufen: {1} für Text, {2} für Bilder. Die Auswahlfelder unter «KI-Zugang» zeigen sie jetzt.", modelle.Count, text.Count, bild.Count));
        }
        catch (Exception ex)
        {
            Fehler("Die Modelle liessen sich nicht abrufen", ex);
        }
    }

    private void Listenwerte(string kennung, IReadOnlyList<string> werte)
    {
        // Does nothing when the list is empty, when no field with that key is registered in
        // _felder, or when the field is not a ComboBox.
        if (werte.Count == 0 || !_felder.TryGetValue(kennung, out var feld) || feld is not ComboBox liste)
            return;
        // The current text is kept and put back after the items change, so a model name already
        // entered stays in the box.
        var eingabe = liste.Text;
        liste.ItemsSource = werte.ToList();
        liste.Text = eingabe;
    }

    // ── Webserver ────────────────────────────────────────────────────────
    private async void WebPruefen_Click(object sender, RoutedEventArgs e)
    {
        Melden("Prüfe die Verbindung zum Webspace …");
        // The connection test runs off the window's thread; its result is shown and also written
        // to the upload log.
        var meldung = await Task.Run(() => new Webhochladen(_einstellungen).ZugangPruefen());
        Melden(meldung);
        WebProtokollieren(meldung);
    }

    // ── YouTube ──────────────────────────────────────────────────────────
    /// <summary>
    /// Der YouTube-Zugang eines Kontos. Die Einstellungen holt er stets frisch; eine geänderte Anmeldung
    /// speichert er über <see cref="YouTubeSichern"/>.
    /// </summary>
    private YouTubedienst YouTubeDienst(YouTubekonto konto)
    {
        // The settings are passed as a delegate, not a value, so the service reads whatever
        // _einstellungen holds at each call, even after a save has replaced it.
        return new YouTubedienst(
            () => _einstellungen,
            YouTubeSichern,
            konto);
    }

    /// <summary>
    /// Die geänderte Anmeldung festschreiben — nur, wenn Speichern erlaubt ist und die Einstellungen noch die
    /// gerade geladenen sind.
    /// </summary>
    private void YouTubeSichern(Einstellungen e)
    {
        // Skips saving when startup loading failed, or when the given object is no longer the
        // current one. After a reload, changes to an old object are dropped instead of overwriting
        // newer settings.
        if (!_stand.DarfSpeichern || !ReferenceEquals(e, _einstellungen))
            return;
        EinstellungenSpeicher.Speichern(e);
    }

    /// <summary>Der YouTube-Zugang des Kontos, dem der Termin gehört.</summary>
    private YouTubedienst YouTubeFuerTermin(Streamtermin t) => YouTubeDienst(YouTubekonten.Fuer(_einstellungen, t));

    /// <summary>Der YouTube-Zugang des Kontos zur Kennung — leer ist die Vorgabe.</summary>
    private YouTubedienst YouTubeFuerKonto(string kennung) => YouTubeDienst(YouTubekonten.Finden(_einstellungen, kennung));

    /// <summary>
    /// Schreibt fest, welchem Konto die Termine und die Uploadaufträge gehören, die noch keinem zugeordnet sind.
    /// </summary>
    private void YouTubeZuordnungFestschreiben()
    {
        try
        {
            // For appointments, Festschreiben returns the changed ones and each is saved. For
            // uploads it returns a count, and the list is saved only when at least one changed.
            foreach (var t in YouTubekonten.Festschreiben(_einstellungen, _datenbank.Streams()))
                _datenbank.StreamSpeichern(t);
            if (YouTubekonten.Festschreiben(_einstellungen, _uploads.Alle) > 0)
                _uploads.Speichern();
        }
        catch (Exception)
        {
            // Beim nächsten Speichern wird es erneut versucht.
        }
    }

    /// <summary>Der Zusatz hinter «Live auf ...», wenn YouTube mehrere Kanaele hat — sonst nichts.</summary>
    private string KanalZusatz(YouTubekonto konto)
    {
        // Empty unless more than one YouTube channel exists and an account is given. For example,
        // with two channels and Anzeige "X" it yields a leading space plus the translated text
        // with "X".
        return !YouTubekonten.Mehrere(_einstellungen) || konto is null
            ? string.Empty : " " + Sprache.T("auf «{0}»", konto.Anzeige);
    }

    /// <summary>
    /// Zeichnet die Konten: eine Zeile für Twitch, je YouTube-Kanal eine eigene mit Stand, OBS-Profil beim Start
    /// und Knöpfen, darunter eine zum Verbinden eines weiteren Kanals.
    /// </summary>
    private void YouTubeKontenZeigen()
    {
        // The grid may not exist yet; then nothing is drawn.
        if (KontenRaster is null)
            return;

        // The grid is rebuilt from scratch on every call, which is why the button handlers simply
        // call this method again after changing accounts.
        KontenRaster.Children.Clear();
        KontenRaster.RowDefinitions.Clear();
        KontenRaster.ColumnDefinitions.Clear();
        // Six columns: three fixed widths of 80, 175 and 135, an auto column for the OBS profile,
        // a star column that takes the remaining width, and an auto column for the buttons.
        foreach (var breite in new double[] { 80, 175, 135, -1, 0, -2 })
            KontenRaster.ColumnDefinitions.Add(new ColumnDefinition
                { Width = breite > 0 ? new GridLength(breite) : breite == -1 ? GridLength.Auto : breite == -2 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });

        var konten = _einstellungen.YouTubeKonten;
        var vorgabe = YouTubekonten.Vorgabe(_einstellungen);
        var profile = Obsprofil.Profilnamen();
        var reihe = 0;
        // Zeile appends an auto-height row and points reihe at it; Als places an element in the
        // current row. Each element must therefore follow the Zeile call for its row.
        void Zeile()
        {
            KontenRaster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            reihe = KontenRaster.RowDefinitions.Count - 1;
        }
        void Als(UIElement inhalt, int spalte)
        {
            Grid.SetRow(inhalt, reihe);
            Grid.SetColumn(inhalt, spalte);
            KontenRaster.Children.Add(inhalt);
        }

        // Kopfzeile.
        Zeile();
        Als(Kopf("KONTO"), 1);
        Als(Kopf("STAND"), 2);
        Als(Kopf("OBS-PROFIL BEIM START"), 3);

        // Twitch — ein Zugang.
        var twitchAn = _einstellungen.TwitchErneuerungGeschuetzt.Length > 0;
        Zeile();
        Als(Plattform("TWITCH"), 0);
        Als(Kontoname(twitchAn ? _einstellungen.TwitchBenutzer.Length > 0 ? _einstellungen.TwitchBenutzer : "angemeldet" : "—", null), 1);
        Als(Stand(twitchAn ? "verbunden" : "nicht angemeldet", !twitchAn), 2);
        var twitchKnoepfe = Knoepfe();
        var twitch = new Button { Content = twitchAn ? "Neu anmelden …" : "Bei Twitch anmelden …", ToolTip = "Anmeldung bei Twitch per Code" };
        twitch.Click += TwitchAnmelden_Click;
        twitchKnoepfe.Children.Add(twitch);
        if (twitchAn)
        {
            var trennen = new Button
            {
                Content = "Abmelden",
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = "Löscht nur die Anmeldung in der Sendezentrale",
            };
            trennen.Click += TwitchAbmelden_Click;
            twitchKnoepfe.Children.Add(trennen);
        }
        Als(twitchKnoepfe, 5);

        Zeile();
        // A separator spanning all six columns sits between the Twitch row and the YouTube rows.
        var trennlinie = new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, 4, 0, 4) };
        Grid.SetColumnSpan(trennlinie, 6);
        Als(trennlinie, 0);

        for (var h = 0; h < konten.Count; h++)
        {
            var konto = konten[h];
            // The default account is found by reference; its "Vorgabe" label appears only when
            // several channels exist.
            var ist = ReferenceEquals(konto, vorgabe);
            var mehrere = konten.Count > 1;

            Zeile();
            // Only the first channel row shows the platform label, so the channels read as one
            // group.
            if (h == 0) Als(Plattform("YOUTUBE"), 0);
            Als(Kontoname(konto.Anzeige, ist && mehrere ? "Vorgabe" : null,
                konto.KanalId.Length > 0 ? Sprache.T("Kanal-Kennung {0}", konto.KanalId) : null), 1);
            Als(Stand(konto.Angemeldet ? "verbunden" : "Anmeldung abgelaufen", !konto.Angemeldet), 2);
            Als(Profilwahl(konto, profile), 3);

            // Diese Knöpfe gehen auf genau diesen Kanal.
            var knoepfe = Knoepfe();
            // The default button appears only with several channels and is disabled on the channel
            // that already is the default.
            if (mehrere)
            {
                var vorgeben = new Button { Content = "Als Vorgabe", IsEnabled = !ist, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Termine, Uploads und Shorts ohne eigene Kanalwahl gehen auf diesen Kanal" };
                vorgeben.Click += (_, _) =>
                {
                    // Items without an account are pinned while the old default is still in
                    // effect, before the default changes. Then the settings are saved and the grid
                    // is redrawn.
                    YouTubeZuordnungFestschreiben();
                    YouTubekonten.AlsVorgabe(_einstellungen, konto);
                    EinstellungenSpeicher.Speichern(_einstellungen);
                    YouTubeKontenZeigen();
                };
                knoepfe.Children.Add(vorgeben);
            }
            var neu = new Button { Content = "Neu anmelden …", Margin = new Thickness(0, 0, 6, 0), ToolTip = "Die Anmeldung dieses Kanals erneuern — bei Google denselben Kanal wählen" };
            // Renewing a login uses the same handler as connecting a new channel.
            neu.Click += YouTubeAnmelden_Click;
            knoepfe.Children.Add(neu);
            var trennen = new Button { Content = "Trennen", ToolTip = "Löscht nur die Anmeldung in der Sendezentrale — auf YouTube bleibt alles stehen" };
            trennen.Click += (_, _) =>
            {
                // Any answer other than Yes cancels; otherwise the channel is removed and the grid
                // is redrawn.
                if (MessageBox.Show(this,
                        Sprache.T("Soll die Anmeldung für «{0}» gelöscht werden?\n\nAuf YouTube bleibt alles stehen — Videos, Playlisten, Einstellungen. Nur die Sendezentrale vergisst die Anmeldung und das Profilgerät; zum Wiederverbinden öffnet sich Google.\n\nWeg sind dann die Streams, für die ausschließlich dieser Kanal verbunden war.",
                            konto.Anzeige),
                        Sprache.T("YouTube-Anmeldung trennen?"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                YouTubeKontoTrennen(konto);
                YouTubeKontenZeigen();
            };
            knoepfe.Children.Add(trennen);
            Als(knoepfe, 5);
        }

        // The last row holds a placeholder when no channel exists, plus the button that connects a
        // channel, placed in the button column.
        Zeile();
        if (konten.Count == 0)
        {
            Als(Plattform("YOUTUBE"), 0);
            Als(Kontoname("—", null), 1);
            Als(Stand("nicht angemeldet", true), 2);
        }
        var neu2 = new Button
        {
            Content = konten.Count == 0 ? "Bei YouTube anmelden …" : "Weiteren Kanal verbinden …",
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = "Meldet einen YouTube-Kanal an. Gehören zum Google-Konto mehrere Kanäle, fragt Google, welchen. Ist der Kanal schon verbunden, bekommt er nur die neue Anmeldung."
        };
        neu2.Click += YouTubeAnmelden_Click;
        Als(neu2, 5);

        // After the grid is rebuilt, the recording channel choices are refilled so they match the
        // current channel list.
        AufnahmeKanaeleFuellen();
    }

    /// <summary>
    /// Platform labels use the TileLabel style and are centred vertically in their row.
    /// </summary>
    private TextBlock Plattform(string name) => new() { Text = name, Style = (Style)FindResource("TileLabel"), VerticalAlignment = VerticalAlignment.Center };
}
