using Drawing = System.Drawing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Zeigt die Damit-alles-läuft-Liste — jedes Mal neu, samt dem Hinweis, was als Nächstes zu tun ist.
    /// </summary>
    private void PruefListeZeigen()
    {
        // Called before the window has built its controls the fields are still null, so nothing is
        // drawn yet.
        if (PruefObs is null) return;                              // vor der Oberfläche
        var programm = ObsProgramm.Finden(_einstellungen.ObsPfad);
        bool obsDa = programm is not null && File.Exists(programm);
        var obsLaeuft = ObsProgramm.Laeuft();
        var verbunden = _obs?.Verbunden == true;
        var szenenDa = verbunden && _szenen.Count > 0;
        var serverAn = _overlayServer?.Laeuft == true;
        // The remote control counts as on only while the overlay server runs, so a switched-on
        // setting with the server down is shown as waiting, not as ready.
        var fernbedienungAn = serverAn && _einstellungen.FernbedienungAn;

        Haken(PruefObs, obsDa, obsLaeuft ? "OBS gefunden, läuft" : obsDa ? "OBS gefunden" : "OBS nicht gefunden");
        Haken(PruefWebsocket, verbunden, verbunden ? "Websocket verbunden" : "Websocket nicht verbunden");
        Haken(PruefSzenen, szenenDa, szenenDa ? Sprache.T("{0} Szenen in OBS", _szenen.Count) : "Szenen unbekannt");
        Haken(PruefServer, serverAn, serverAn ? Sprache.T("Overlay-Server läuft (Port {0})", _einstellungen.OverlayPort) : "Overlay-Server aus");
        Haken(PruefFernbedienung, fernbedienungAn,
            fernbedienungAn ? "Fernbedienung an" : _einstellungen.FernbedienungAn ? "Fernbedienung wartet auf den Server" : "Fernbedienung aus");
        var guete = Bildguetehaken();
        Haken(PruefGuete, guete.Ok, guete.Text);
        // Only the first design that reports doubled audio is used; any later ones surface once
        // that one is fixed and the list is shown again.
        var doppelt = Designs.Select(d => Tonweg.Doppelt(_einstellungen, d)).FirstOrDefault(b => b is not null);
        Haken(PruefTon, doppelt is null, doppelt ?? "Ton ohne Doppel");
        // The hint names only the first problem that applies, in this order: doubled audio, low
        // picture quality (only when OBS was found), missing OBS, no websocket, server off.
        // Reordering the branches changes which single fix the user is shown.
        PruefHinweis.Text = doppelt is not null
            ? Sprache.T("{0} — «Ton des Rechners» trägt ihn noch einmal. {1}", doppelt, Tonweg.Rat(doppelt))
            : !guete.Ok && obsDa
                ? Sprache.T("Die Aufnahme geht mit zu wenig Bits raus — im fertigen YouTube-Video zerfällt das Bild bei Bewegung in Blöcke. ⚙ Einstellungen → Bild und Ton → Qualität: «Vorschläge einsetzen», dann «In OBS übernehmen».")
                : !obsDa
                    ? "OBS Studio ist nicht am erwarteten Ort. ⚙ Einstellungen → OBS → «Wo OBS liegt» eintragen — oder OBS von obsproject.com installieren."
                    : !verbunden
                        ? "OBS ist da, aber nicht verbunden. In «03 Senden» «OBS starten und verbinden» drücken — läuft OBS nicht, wird es gestartet."
                        : !serverAn
                            ? _portBelegt ? PortMeldung : "Der Overlay-Server ist aus — er startet von selbst mit «01 Design»; den Port gibt es unter ⚙ Einstellungen → Overlay."
                            : "Alles bereit. Ein Termin in «02 Plan», dann START in «03 Senden».";
    }

    private static void Haken(TextBlock feld, bool gut, string text)
    {
        // The text goes through translation here, so callers pass untranslated text or already
        // formatted text that Sprache.T passes through.
        feld.Text = (gut ? "✓ " : "— ") + Sprache.T(text);
        feld.Foreground = (System.Windows.Media.Brush)feld.FindResource(gut ? "TextBrush" : "MutedBrush");
    }

    /// <summary>Der Hinweis auf einen belegten Port.</summary>
    private string PortMeldung =>
        Sprache.T("Port {0} belegt — läuft die Shop-Verwaltung noch? Dort die Regie schliessen oder unter ⚙ Einstellungen → Overlay einen anderen Port wählen.", _einstellungen.OverlayPort);

    /// <summary>Prüft, ob der Overlay-Port gerade belegt ist.</summary>
    private void PortPruefen() { _portBelegt = PortBelegt(_einstellungen.OverlayPort); }

    /// <summary>
    /// Ob der Port belegt ist: zuerst ein eigener <see cref="HttpListener"/> auf dem Port, danach ein kurzer
    /// Verbindungsversuch auf <see cref="IPAddress.Loopback"/>.
    /// </summary>
    private static bool PortBelegt(int port)
    {
        // First probe: if our own HttpListener cannot bind the prefix, something else holds the
        // port and it counts as taken. Any other exception is ignored here and the check falls
        // through to the TCP probe.
        try { using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } }; listener.Start(); listener.Stop(); }
        catch (HttpListenerException) { return true; }
        catch (Exception) { /* andere Hindernisse kommen erst beim Start hervor */ }
        // Second probe: something may listen on the loopback port without going through HTTP.sys.
        // A connect that completes within 300 ms means the port is in use; a timeout or a refused
        // connection counts as free.
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var zeit = client.BeginConnect(System.Net.IPAddress.Loopback, port, null, null);
            // The wait is bounded so the check cannot stall the UI thread for long. A listener
            // that answers later than 300 ms is treated as absent.
            if (!zeit.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(300))) return false;
            client.EndConnect(zeit);
            return true;
        }
        catch (Exception) { return false; }              // nichts erreichbar — der Port gilt als frei
    }

    // ── Sicherung ────────────────────────────────────────────────────────────

    private void SicherungAnlegen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var datei = Betrieb.Sicherung.Anlegen();
            SicherungAnzeigen();
            Melden(Sprache.T("Sicherung angelegt: {0}", datei));
        }
        catch (Exception ex) { Fehler("Die Sicherung konnte nicht angelegt werden", ex); }
    }

    private void SicherungEinspielen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Einspielfenster.Zeigen(this) is not { } ergebnis) return;
            SicherungAnzeigen();
            List<string> meldungen =
            [
                Sprache.T("Zurückgeholt: {0}", string.Join(", ",
                    new[] { Teile.Einstellungen, Teile.Termine, Teile.Overlays, Teile.Listen, Teile.Rahmen, Teile.Beispiele }
                        .Where(t => ergebnis.Zurueckgeholt.HasFlag(t)).Select(t => Sprache.T(Betrieb.Wiederherstellung.Text(t))))),
                string.Empty,
                Sprache.T("Der Stand von vorher liegt in: {0}", ergebnis.SicherungVorher ?? "—"),
            ];
            if (ergebnis.Hinweise.Count > 0) { meldungen.Add(string.Empty); meldungen.AddRange(ergebnis.Hinweise); }
            // Empty lines serve only as spacing in the report and are left out of the log.
            foreach (var z in meldungen.Where(z => z.Length > 0)) RegieMelden(Sprache.T("Einspielen: {0}", z));
            Berichtfenster.Zeigen("Aus der Sicherung zurückgeholt",
                ergebnis.NeustartNoetig ? "Damit alles gilt, muss die Sendezentrale neu starten. Sie wird jetzt beendet — bitte danach wieder starten." : "Fertig.",
                meldungen, this);
            // Beenden nur, wenn ein Neustart nötig ist.
            if (!ergebnis.NeustartNoetig) return;
            // Set before Close so OnClosing quits for real instead of hiding to the tray.
            _wirklichBeenden = true;
            Close();
        }
        catch (Exception ex) { Fehler("Die Sicherung konnte nicht eingespielt werden", ex); }
    }

    private void SicherungOrdner_Click(object sender, RoutedEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Betrieb.Sicherung.Ordner) { UseShellExecute = true }); }
        catch (Exception ex) { Fehler("Der Sicherungsordner liess sich nicht öffnen", ex); }
    }

    private void Datenordner_Click(object sender, RoutedEventArgs e)
    {
        // Angelegt wird der Ordner dabei auch, damit der Explorer nicht vor einem fehlenden Verzeichnis steht.
        try
        {
            Directory.CreateDirectory(Ablage.Ordner);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Ablage.Ordner) { UseShellExecute = true });
        }
        catch (Exception ex) { Fehler("Der Datenordner liess sich nicht öffnen", ex); }
    }

    private void SicherungAnzeigen()
    {
        var vorhanden = Betrieb.Sicherung.Vorhandene();
        // Vorhandene is taken to be sorted newest first, as index 0 is shown as the latest backup.
        var letzte = vorhanden.Count > 0 ? Sprache.T("zuletzt {0:dd.MM.yyyy HH:mm}", vorhanden[0].Erstellt) : Sprache.T("noch keine");
        SicherungStand.Text = Sprache.T("Ordner: {0} — {1} Sicherungen, {2}.", Betrieb.Sicherung.Ordner, vorhanden.Count, letzte);
    }

    /// <summary>Einmal am Tag beim Start eine Sicherung anlegen.</summary>
    private void SicherungBeimStart()
    {
        // A failed backup is swallowed so startup continues; the status line is refreshed either
        // way.
        try { if (!Betrieb.Sicherung.HeuteSchonGesichert()) Betrieb.Sicherung.Anlegen(); }
        catch (Exception) { /* die Sicherung darf den Start nicht aufhalten */ }
        SicherungAnzeigen();
    }

    private void Fehler(string was, Exception ex)
    {
        var ziel = Sprache.T(was);
        Melden(ziel + ": " + ex.Message);
        MessageBox.Show(this, ex.Message, ziel, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void SymbolEinrichten()
    {
        // Das Programmsymbol aus den Ressourcen — fehlt es, das Standardsymbol.
        try
        {
            var res = Application.GetResourceStream(new Uri("sendezentrale.ico", UriKind.Relative));
            _symbol.Icon = res is null ? Drawing.SystemIcons.Application : new Drawing.Icon(res.Stream);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UriFormatException or InvalidOperationException)
        {
            _symbol.Icon = Drawing.SystemIcons.Application;
        }
        _symbol.Text = "Sendezentrale";
        _symbol.Visible = true;
        _symbol.DoubleClick += (_, _) => Hervorholen();

        var menue = new System.Windows.Forms.ContextMenuStrip();
        menue.Items.Add(Sprache.T("Öffnen"), null, (_, _) => Hervorholen());
        menue.Items.Add(Sprache.T("Abgelaufenes aufräumen"), null, async (_, _) => await StreamsAufraeumenAsync());
        menue.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menue.Items.Add(Sprache.T("Beenden"), null, (_, _) => { _wirklichBeenden = true; Application.Current.Shutdown(); });
        _symbol.ContextMenuStrip = menue;
    }

    private void Hervorholen()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Abgelaufenes einmal nach dem Start und danach alle dreissig Minuten aufräumen.</summary>
    private void TaktEinrichten()
    {
        _takt.Interval = TimeSpan.FromMinutes(30);
        _takt.Tick += async (_, _) => await StreamsAufraeumenAsync();
        _takt.Start();
        // The first cleanup runs at background priority, after startup work, instead of waiting
        // thirty minutes for the first tick.
        Dispatcher.InvokeAsync(async () => await StreamsAufraeumenAsync(), DispatcherPriority.Background);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        OffeneFelderUebernehmen();
        ElementJetztSpeichern();
        // Eine noch ausstehende Design-Speicherung jetzt nachholen.
        if (_designSpeicherTakt.IsEnabled)
        {
            _designSpeicherTakt.Stop();
            // The pending save is only written if the selected overlay still matches the file name
            // that was scheduled, so a switch of design in the meantime does not overwrite another
            // file.
            if (OverlayGewaehlt is { } aktiv
                && string.Equals(Overlaydesign.Dateikennung(aktiv.Name), _designDateiname, StringComparison.Ordinal))
                OverlayDesignSpeichern(aktiv);
        }
        // Everything open is saved before this branch, so hiding to the tray loses nothing.
        // Teardown below runs only on a real exit or when hiding is switched off.
        if (!_wirklichBeenden && _einstellungen.InDenHintergrund)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        ChatboxBeenden();
        MikroanzeigeBeenden();
        LeitstandBeenden();
        OverlayBeenden();
        _takt.Stop();
        // Hiding the tray icon before disposing it removes it at once; otherwise it lingers until
        // the pointer passes over it.
        _symbol.Visible = false;    // sonst bleibt es bis zum Mauszeiger darüber stehen
        _symbol.Dispose();
        base.OnClosing(e);
        // Shutdown is forced because the tray icon and timers would otherwise keep the process
        // alive after the window closes.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Each access creates a new service over the current settings, so changes to the settings
    /// apply the next time it is used.
    /// </summary>
    private Twitchdienst Twitch => new(_einstellungen, EinstellungenSpeicher.Speichern);

    private YouTubedienst YouTube => YouTubeDienst(null);

    /// <summary>Die Ziele für den Zeitplan — jedes mit dem Filter, welche Termine zu ihm gehören.</summary>
    private List<(IZeitplanziel, Func<Streamtermin, bool>)> Zeitplanziele()
    {
        var ziele = new List<(IZeitplanziel, Func<Streamtermin, bool>)>();
        if (Twitch.Angemeldet && Twitchzeitplan.An(_einstellungen))
            ziele.Add((Twitch, _ => true));
        // ToList takes a snapshot, since signing in or out may change the account list during the
        // loop.
        foreach (var konto in _einstellungen.YouTubeKonten.ToList())
        {
            var dienst = YouTubeDienst(konto);
            if (!dienst.Angemeldet) continue;
            ziele.Add((new SerienYouTubeziel(dienst, () => Planung, _einstellungen.WebAdresse),
                t => YouTubekonten.GehoertZu(_einstellungen, t, konto) && Youtubeplan.GehoertAufYouTube(t, Planung, DateTime.Now)));
        }
        if (DiscordEventsBereit)
            ziele.Add((Discord, _ => true));
        var clan = ClanDiscord;
        // The time is taken once, so every event is judged against the same moment.
        var jetzt = DateTime.Now;
        if (clan.Angemeldet)
            ziele.Add((clan, t => clan.Gehoert(t, jetzt)));
        return ziele;
    }

    private void TwitchKontoZeigen()
    {
        YouTubeKontenZeigen();
        // Resetting to MinValue makes the next warning check run again, so warnings match the new
        // sign-in state.
        _warnungenGeprueft = DateTime.MinValue;
    }

    private string Kontostand(string plattform)
    {
        if (plattform == "youtube")
        {
            var vorgabe = Sendezentrale.YouTube.YouTubekonten.Vorgabe(_einstellungen);
            var konten = _einstellungen.YouTubeKonten.Select(k => k.Anzeige
                + (Sendezentrale.YouTube.YouTubekonten.Mehrere(_einstellungen) && ReferenceEquals(k, vorgabe) ? " " + Sprache.T("(Vorgabe)") : string.Empty)
                + (k.Angemeldet ? string.Empty : " — " + Sprache.T("abgelaufen"))).ToList();
            return konten.Count == 0 ? string.Empty : Sprache.T("verbunden: {0}", string.Join(", ", konten));
        }
        // Twitch counts as connected when a protected refresh token is stored; the user name is
        // added only when it is known.
        return string.IsNullOrEmpty(_einstellungen.TwitchErneuerungGeschuetzt) ? string.Empty
            : _einstellungen.TwitchBenutzer.Length > 0 ? Sprache.T("verbunden als {0}", _einstellungen.TwitchBenutzer) : Sprache.T("verbunden");
    }

    private void KanalhilfeZeigen(Window besitzer, string plattform)
    {
        var fenster = new Kanalhilfe(_einstellungen, plattform,
            async (f, p) => p == "youtube" ? await YouTubeAnmeldenAsync(f, felderUebernehmen: false) : await TwitchAnmeldenAsync(f, felderUebernehmen: false),
            Kontostand,
            () =>
            {
                // den Anlauf sichern, dann die Oberfläche nachziehen
                if (_stand.DarfSpeichern) EinstellungenSpeicher.Speichern(_einstellungen);
                KanalfelderNachziehen();
            },
            KanalVonVorne)
        { Owner = besitzer };
        fenster.ShowDialog();
        TwitchKontoZeigen();
        // The fields are refreshed after the dialog as well, because a plain close skips the
        // callback.
        KanalfelderNachziehen();    // auch unter «Schliessen»
    }

    private void Kanalhilfe_Click(object sender, RoutedEventArgs e) => KanalhilfeZeigen(this, "twitch");

    private async void YouTubeAnmelden_Click(object sender, RoutedEventArgs e)
    {
        try { await YouTubeAnmeldenAsync(this); }
        catch (Exception ex) { TwitchKontoZeigen(); Fehler("Die Anmeldung bei YouTube ging schief", ex); }
    }

    private async Task<string?> YouTubeAnmeldenAsync(Window besitzer, bool felderUebernehmen = true)
    {
        if (felderUebernehmen) OffeneFelderUebernehmen();   // nur der Hauptknopf — die Anmeldung des ersten Anlaufs übernimmt mit
        var clientId = _einstellungen.YouTubeClientId.Trim();
        if (clientId.Length == 0 || _einstellungen.YouTubeGeheimnisGeschuetzt.Length == 0)
        {
            Melden("Erst Client-ID und Client-Geheimnis des Google-OAuth-Clients eintragen.");
            return null;
        }
        // When the settings were unreadable at startup, saving is locked, and signing in would
        // lose the token, so it is refused before any request.
        if (!_stand.DarfSpeichern)
        {
            Melden("Die Einstellungen sind gesperrt (beim Start nicht lesbar) — die Anmeldung könnte nicht gespeichert werden.");
            return null;
        }
        _einstellungen.YouTubeClientId = clientId;
        // The trimmed client ID is saved before sign-in starts so the service reads the same
        // value.
        EinstellungenSpeicher.Speichern(_einstellungen);
        Melden("Hole den Anmeldecode von Google …");
        // Comparing the account count before and after tells a newly added channel from a renewed
        // one.
        var vorher = _einstellungen.YouTubeKonten.Count;
        var kanal = await Anmeldefenster.AnmeldenAsync(besitzer, YouTube, "Google", "YouTube-Konto verwalten");
        TwitchKontoZeigen();
        KanalfelderNachziehen();
        StreamsLaden();   // das Konto hat vielleicht schon Sendungen
        Melden(kanal is null ? "Anmeldung abgebrochen."
            : _einstellungen.YouTubeKonten.Count > vorher ? Sprache.T("YouTube-Kanal «{0}» verbunden.", kanal)
            : Sprache.T("YouTube-Kanal «{0}» neu angemeldet.", kanal));
        if (kanal is not null)
        {
            StartwarnungenPruefenAsync(true);
        }
        // The playlist cache is cleared on every attempt, because the account set may have
        // changed.
        _youtubePlaylists.Clear();
        // Uploads waiting for a valid sign-in are resumed only after a successful sign-in.
        if (kanal is not null && _uploads.Offen.Any())
        {
            var wartend = _uploads.Offen.Count();
            RegieMelden(Sprache.T(wartend == 1
                ? "YouTube: «{0}» angemeldet — {1} wartender Upload, es geht weiter."
                : "YouTube: «{0}» angemeldet — {1} wartende Uploads, es geht weiter.", kanal, wartend));
            UploadWeiterAsync();
        }
        return kanal;
    }

    private async void TwitchAnmelden_Click(object sender, RoutedEventArgs e)
    {
        try { await TwitchAnmeldenAsync(this); }
        catch (Exception ex) { TwitchKontoZeigen(); Fehler("Die Anmeldung bei Twitch ging schief", ex); }
    }

    private async Task<string?> TwitchAnmeldenAsync(Window besitzer, bool felderUebernehmen = true)
    {
        if (felderUebernehmen) OffeneFelderUebernehmen();   // nur der Hauptknopf — die Anmeldung des ersten Anlaufs übernimmt mit
        var clientId = _einstellungen.TwitchClientId.Trim();
        if (clientId.Length == 0)
        {
            Melden("Erst die Client-ID der Twitch-App eintragen.");
            return null;
        }
        if (!_stand.DarfSpeichern)
        {
            Melden("Die Einstellungen sind gesperrt (beim Start nicht lesbar) — die Anmeldung könnte nicht gespeichert werden.");
            return null;
        }
        _einstellungen.TwitchClientId = clientId;
        EinstellungenSpeicher.Speichern(_einstellungen);
        Melden("Hole den Anmeldecode von Twitch …");
        var benutzer = await Anmeldefenster.AnmeldenAsync(besitzer, Twitch, "Twitch", "Zeitplan verwalten");
        TwitchKontoZeigen();
        KanalfelderNachziehen();
        StreamsLaden();   // der Zeitplan steht vielleicht schon
        Melden(benutzer is null ? "Anmeldung abgebrochen." : Sprache.T("Bei Twitch angemeldet als {0}.", benutzer));
        if (benutzer is not null)
        {
            StartwarnungenPruefenAsync(true);
        }
        return benutzer;
    }

    private void TwitchAbmelden_Click(object sender, RoutedEventArgs e)
    {
        // Only the sign-in is removed; events already on the schedule stay there.
        Twitch.Abmelden();
        TwitchKontoZeigen();
        Melden("Von Twitch abgemeldet. Die Termine bleiben im Zeitplan stehen, nur ändern lassen sie sich von hier aus nicht mehr.");
    }

    private async void ZeitplaeneAbgleichen_Click(object sender, RoutedEventArgs e) => await ZeitplaeneAbgleichenAsync();
}
