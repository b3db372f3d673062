using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Threading;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.Sprachen;
using Sendezentrale.YouTube;
using Forms = System.Windows.Forms;
using Medien = System.Windows.Media;
namespace Sendezentrale.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Die Playlists, wie sie sich bei YouTube präsentieren — für die Auswahl am Termin.
    /// </summary>
    private async Task<IReadOnlyList<string>> PlaylistsAsync(string kontoKennung)
    {
        var youtube = YouTubeFuerKonto(kontoKennung);
        var konto = youtube.Konto;
        if (konto is null) return [];
        // The cache keeps per account the list and when it was fetched; with nothing cached it
        // starts empty with DateTime.MinValue, which makes the ten-minute check below always
        // fetch.
        var bisher = _youtubePlaylists.TryGetValue(konto.Kennung, out var vorige)
            ? vorige
            : (Array.Empty<string>(), DateTime.MinValue);
        // Without a login the last known list is returned unchanged, and its timestamp is not
        // touched, so the next call after login fetches fresh.
        if (!youtube.Angemeldet) return bisher.Item1;                                // was bekannt ist
        // A list younger than ten minutes is reused; the cache entry is also removed after a video
        // lands in a playlist, forcing a reload.
        if (DateTime.Now - bisher.Item2 < TimeSpan.FromMinutes(10)) return bisher.Item1;
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(8)); // das darf die Anzeige nicht lähmen
            // Task.Run keeps the network call and whatever it does synchronously off the UI
            // thread; the 8-second token limits how long the choice list can hang.
            var namen = (await Task.Run(() => youtube.PlaylistsAsync(frist.Token)))
                .Select(p => p.Titel).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList();
            _youtubePlaylists[konto.Kennung] = (namen, DateTime.Now);
            return namen;
        }
        catch (Exception fehler)
        {
            RegieMelden(Sprache.T("YouTube-Playlists nicht geladen{0}: {1}", KanalZusatz(konto), fehler.Message));
            // On failure or timeout the previous list stays usable, and the cache time is not
            // updated, so the next call retries.
            return bisher.Item1;
        }
    }

    /// <summary>Einmalig (Start): Upload-Auswahl und Fortschrittsanzeige herstellen, offene Aufträge anstossen.</summary>
    private void UploadEinrichten()
    {
        SendungMitAufnahme.IsChecked = _einstellungen.AufnahmeMitSendung;
        _uploads.Aufraeumen();                 // längst hochgeladene, verschwundene Einträge weg
        UploadStandZeigen();
        var offen = _uploads.Offen.Count();
        if (offen > 0)
        {
            RegieMelden(Sprache.T(offen == 1 ? "{0} YouTube-Upload noch offen — geht weiter, sobald YouTube erreichbar ist." : "{0} YouTube-Uploads noch offen — geht weiter, sobald YouTube erreichbar ist.", offen)
                + (_uploads.Offen.Any(a => YouTubeFuerKonto(a.Konto).Angemeldet) ? "" : Sprache.T(" Dafür fehlt die Anmeldung (⚙ Kanäle).")));
            UploadWeiterAsync();               // ohne Anmeldung bleibt der Auftrag liegen und wartet auf sie
        }
    }

    /// <summary>Der Schalter im Regiepult-Kopf: ob die laufende Aufnahme zu dieser Sendung gehört.</summary>
    private void SendungMitAufnahme_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _einstellungen.AufnahmeMitSendung = SendungMitAufnahme.IsChecked == true;
        if (_stand.DarfSpeichern) EinstellungenSpeicher.Speichern(_einstellungen);
    }

    /// <summary>Nach einem Aufnahmestart: die Sendung merken — sie bleibt gemerkt, auch wenn weitergeschaltet wird.</summary>
    private void AufnahmeGestartet()
    {
        _aufnahmeFuer = LaufenderTermin;  // null = ohne Sendung: die Aufnahme wird nicht automatisch hochgeladen
        if (_aufnahmeFuer is null) RegieMelden(Sprache.T("Aufnahme läuft — ohne Sendung: sie wird nicht automatisch hochgeladen."));
    }

    /// <summary>Die laufende Aufnahme gehört jetzt zur Sendung — sie wird nach dem Stop dieser Sendung zugeordnet (Titel, Vorschaubild, Playlist).</summary>
    private void AufnahmeDerSendungZuordnen(Streamtermin t) => _aufnahmeFuer = t;

    Task AufnahmeGestopptAsync(string pfad)
    {
        // Read and clear the remembered show before any await, so a recording started while this
        // one is still being finished does not inherit or lose it.
        var fuer = _aufnahmeFuer;
        // "YouTube was live" counts only for the very show object that was last on air; a
        // different show or no show means the flag does not apply.
        var youtubeLiefMit = _youtubeLiefMit && fuer is not null && ReferenceEquals(fuer, _letzteSendung);
        _aufnahmeFuer = null;
        return AufnahmeGestopptAsync(pfad, fuer, youtubeLiefMit);
    }

    /// <summary>Nach einer Aufnahme: der Weg der neuen Datei.</summary>
    private async Task AufnahmeGestopptAsync(string pfad, Streamtermin? termin, bool youtubeLiefMit)
    {
        RegieMelden(termin is not null
            ? Sprache.T("Aufnahme gestoppt: {0} (Sendung «{1}»)", pfad, termin.Titel)
            : Sprache.T("Aufnahme gestoppt: {0} (ohne Sendung)", pfad));
        try
        {
        var ende = await DateiFertigAsync(pfad);
        // Aufnahme ohne Vormerkung: die zur Aufnahmezeit gestartete Sendung bekommt sie (Titel, Vorschaubild, Playlist)
        if (termin is null && ende is not null
            && Aufnahmezeit.Ermitteln(ende) is { } zeit
            && File.GetLastWriteTime(ende) - zeit >= TimeSpan.FromMinutes(10)
            && Sendeplan.ZurAufnahme(_datenbank.Streams(), zeit, 30, 4) is { GestartetAm: not null } andereSendung)
        {
            termin = andereSendung;
            RegieMelden(Sprache.T("Aufnahme ohne Vormerkung — gehört zur gestarteten Sendung «{0}» (Aufnahmezeit), wird dafür hochgeladen.", andereSendung.Titel));
        }

        switch (Sendeablaufregeln.NachDerAufnahme(
            markiert: termin is not null, _einstellungen.UploadNachStream, youtubeLiefMit,
            aufnahmeZusaetzlich: termin?.AufnahmeZusaetzlich == true))
        {
            case Aufnahmeziel.OhneSendung:
                RegieMelden(Sprache.T("Aufnahme ohne Sendung — nicht hochgeladen, liegt in «04 Danach» → Aufnahmen."));
                break;
            case Aufnahmeziel.UploadAus:
                RegieMelden(Sprache.T("Upload nach dem Stream ist in den Einstellungen aus."));
                break;
            case Aufnahmeziel.Lokal:
                RegieMelden(Sprache.T("Aufnahme bleibt lokal: YouTube war live, die Live-Aufzeichnung ist das Video (am Termin «Aufnahme zusätzlich hochladen» ändert das). Von Hand: «04 Danach» → Aufnahmen."));
                break;
            default:
                // The "ende is null" case is checked here, not before the switch, so that the
                // three non-upload outcomes are still reported even for an unreadable file.
                if (ende is null) // seit 60 s unverändert, aber nicht lesbar
                {
                    RegieMelden(Sprache.T("Die Aufnahme wird seit 60 s nicht mehr geschrieben, ist aber nicht lesbar — Upload von Hand über «Aufnahme hochladen …»."));
                    break;
                }
                var aufnahmezeit = Aufnahmezeit.Ermitteln(ende);
                var konto = YouTubekonten.Fuer(_einstellungen, termin);
                if (!YouTubeDienst(konto).Angemeldet)
                    RegieMelden(konto is null
                        ? Sprache.T("YouTube: nicht angemeldet — der Upload wird trotzdem eingereiht und wartet auf die Anmeldung (⚙ Kanäle).")
                        : Sprache.T("YouTube «{0}»: nicht angemeldet — der Upload wird trotzdem eingereiht und wartet auf die Anmeldung (⚙ Kanäle).", konto.Anzeige));
                // The job is queued even without a login; the queue holds it until the account
                // signs in.
                UploadEinreihen(ende, termin, aufnahmezeit); // reiht ein und stösst den Upload an
                break;
        }
        }
        finally
        {
            if (_obsBeendenNachAufnahme) ObsBeendenAsync();
        }
    }

    // nach dem Ende: die fertige Datei (die mp4, sobald es sie gibt) — null, wenn sie nicht mehr geschrieben wird, aber nicht lesbar ist
    private static async Task<string?> DateiFertigAsync(string pfad)
    {
        var mp4 = Path.ChangeExtension(pfad, ".mp4");
        var wache = new Regie.Dateiwache(DateTime.Now);
        // Polls every 2 s with no upper bound; the loop ends only when Dateiwache reports the file
        // as finished or as gone/unreadable.
        while (true)
        {
            await Task.Delay(2000);
            // Once the .mp4 (e.g. from a remux) exists it is watched instead of the original file,
            // so the upload takes the finished container.
            var ziel = File.Exists(mp4) ? mp4 : pfad;
            var groesse = -1L;
            var frei = false;
            try
            {
                if (File.Exists(ziel))
                {
                    groesse = new FileInfo(ziel).Length;
                    // Opening with read access while allowing other writers is the readability
                    // test; a throw here just means "not free yet", and the size stays -1 if the
                    // file is missing.
                    using var _ = File.Open(ziel, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    frei = true;
                }
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException) { } // wird gerade geschrieben
            var mkv = string.Equals(Path.GetExtension(ziel), ".mkv", StringComparison.OrdinalIgnoreCase);
            var stand = wache.Messen(groesse, frei, mkv, DateTime.Now);
            if (stand == Regie.Dateistand.Fertig) return ziel;             // stabil und lesbar
            if (stand == Regie.Dateistand.Aufgeben) return null;       // mehr als 60 s nicht mehr gewachsen, aber nicht lesbar
        }
    }

    /// <summary>Einen Upload einreihen — das aufgezeichnete Video geht auf YouTube.</summary>
    /// <param name="titel">Bei einem Clip der Titel des Clips — statt des Sendungstitels</param>
    /// <param name="sichtbarkeit">Bei einem Clip die gewählte Sichtbarkeit — sonst die der Einstellungen</param>
    /// <param name="playlist">Bei einem Clip die gewählte Playlist — sonst die der Sendung</param>
    private void UploadEinreihen(string pfad, Streamtermin? termin, DateTime? aufnahmezeit, string? titel = null, string? sichtbarkeit = null, string? playlist = null, string? konto = null)
    {
        // das Konto je Upload: das angegebene, sonst das der Sendung
        var empfaenger = konto is not null and not "" ? YouTubekonten.Finden(_einstellungen, konto) : YouTubekonten.Fuer(_einstellungen, termin);
        // For a multi-game show each recording is dated by its own recording time; otherwise the
        // show's start counts, then the recording time, then now.
        var beginn = termin is not null && Mehrspiel.Ist(termin) && aufnahmezeit is not null
            ? aufnahmezeit.Value // einzelnes Spiel eines Mehrspiel-Termins — am Spielende, nicht an der Startzeit des Termins
            : termin?.Beginn ?? aufnahmezeit ?? DateTime.Now; // ohne Sendung zählt die Aufnahmezeit
        // das Lobby-Startbild (_startbild) gilt nur der gerade gewählten Sendung
        var nimmtLobbyBild = _startbild is not null && File.Exists(_startbild)
            && (termin is null || termin.Kennung == RegieGewaehlterTermin?.Kennung);
        var vorschaubild = termin?.HatBild == true ? termin.Bild
            : nimmtLobbyBild ? _startbild! : string.Empty;
        var auftrag = new Uploadauftrag
        {
            Datei = pfad,
            Titel = titel ?? Uploadvorlage.Titel(termin, beginn),
            Beschreibung = Uploadvorlage.Beschreibung(termin, beginn, Streams.Auftritt.Aus(_einstellungen)),
            Schlagwoerter = [.. Streams.Auftritt.Aus(_einstellungen).Schlagwoerter],
            Sichtbarkeit = sichtbarkeit ?? _einstellungen.UploadSichtbarkeit,
            Vorschaubild = vorschaubild, // das Bild der Sendung, sonst das Startbild
            Playlist = playlist ?? termin?.Playlist.Trim() ?? "",        // Standard der Sendung
            Konto = empfaenger?.Kennung ?? ""             // das Konto, dem diese Aufnahme gehört
        };
        // Hinzufuegen refuses a file that is already queued; then nothing is reported as queued
        // and no upload is started.
        if (!_uploads.Hinzufuegen(auftrag))
        {
            RegieMelden(Sprache.T("YouTube-Upload: „{0}“ steht schon in der Warteschlange — nicht noch einmal eingereiht.", Path.GetFileName(pfad)));
            return;
        }
        RegieMelden(Sprache.T("YouTube-Upload eingereiht{0}: „{1}“ ({2:0.0} GB, {3}, {4}{5}).",
            KanalZusatz(empfaenger), auftrag.Titel,
            new FileInfo(pfad).Length / 1024.0 / 1024 / 1024,
            auftrag.Sichtbarkeit,
            termin is not null ? Sprache.T("Termin vom {0:dd.MM. HH:mm}", termin.Beginn) : Sprache.T("ohne Termin"),
            auftrag.Vorschaubild.Length > 0 ? Sprache.T(", mit Thumbnail als Vorschaubild") : Sprache.T(", ohne Vorschaubild")));
        UploadWeiterAsync();
    }

    /// <summary>Die YouTube-Warteschlange abarbeiten — Aufträge ohne Anmeldung bleiben liegen und warten.</summary>
    private async Task UploadWeiterAsync()
    {
        // A single run works the whole queue; further calls while it runs return at once, and new
        // jobs are picked up by its loop.
        if (_uploadLaeuft) return;
        _uploadLaeuft = true;
        try
        {
            // Each job is tried at most once per run, so a failing job cannot loop forever; it
            // waits for the next run.
            var versucht = new HashSet<string>(); // Kennungen, die in diesem Lauf schon dran waren
            while (_uploads.Naechster(a => YouTubeFuerKonto(a.Konto).Angemeldet, versucht) is { } auftrag)
            {
                versucht.Add(auftrag.Kennung);
                _uploadAktuell = auftrag;
                var abbruch = _uploadAbbruch = new CancellationTokenSource();
                var youtube = YouTubeFuerKonto(auftrag.Konto);
                var uhr = System.Diagnostics.Stopwatch.StartNew();
                // The speed counts only bytes sent in this run: a resumed upload starts at its
                // stored progress, so e.g. 600 MB after 2 min from a 400 MB start gives 200/120 ≈
                // 1.7 MB/s.
                var start = auftrag.Hochgeladen;
                var fortschritt = new Progress<long>(bytes =>
                {
                    // At least 0.5 s avoids dividing by almost zero on the first progress report.
                    var sekunden = Math.Max(uhr.Elapsed.TotalSeconds, 0.5);
                    UploadStandZeigen(auftrag, (bytes - start) / 1024.0 / 1024 / sekunden);
                });
                UploadStandZeigen(auftrag);
                try
                {
                    // The callback lets the upload store its progress along the way, which the
                    // resume after a restart relies on.
                    var id = await youtube.VideoHochladenAsync(auftrag, () => _uploads.Speichern(), fortschritt, abbruch.Token);
                    auftrag.Fehler = ""; // ein früher gescheiterter Versuch ist vorbei
                    _uploads.Speichern();
                    RegieMelden(Sprache.T("YouTube: Video ist oben{0} — https://youtu.be/{1} ({2}).",
                        KanalZusatz(youtube.Konto), id, auftrag.Sichtbarkeit));
                    Melden(Sprache.T("Auf YouTube hochgeladen: {0}", auftrag.Titel));
                    ClipUploadFertig(auftrag, id);
                    // danach in die Playlist; gescheitert: Protokoll, und die übrigen laufen weiter
                    if (auftrag.Playlist.Trim().Length > 0)
                    {
                        try
                        {
                            // Playlist and thumbnail failures are only logged; the video is
                            // already uploaded and the job counts as done.
                            var (titel, neu) = await youtube.InPlaylistAsync(id, auftrag.Playlist, abbruch.Token);
                            RegieMelden(neu
                                ? Sprache.T("YouTube: Video in der Playlist «{0}» — die Playlist ist neu angelegt.", titel)
                                : Sprache.T("YouTube: Video in der Playlist «{0}».", titel));
                            var empfaenger = youtube.Konto;
                            if (empfaenger is not null) _youtubePlaylists.Remove(empfaenger.Kennung); // der nächste Abruf lädt nach
                        }
                        catch (Exception fehlerPlaylist)
                        {
                            RegieMelden(Sprache.T("YouTube-Playlist: {0}", fehlerPlaylist.Message));
                        }
                    }
                    if (auftrag.Vorschaubild.Length > 0 && File.Exists(auftrag.Vorschaubild))
                    {
                        try
                        {
                            var bild = Vorschaubild.FuerYouTube(auftrag.Vorschaubild, Ablage.Datei("vorschaubilder"));
                            await youtube.VorschaubildSetzenAsync(id, bild, abbruch.Token);
                            RegieMelden(Sprache.T("YouTube: Startbild als Vorschaubild gesetzt."));
                        }
                        catch (Exception fehlerThumb)
                        {
                            RegieMelden(Sprache.T("YouTube-Vorschaubild: {0}", fehlerThumb.Message));
                        }
                    }
                }
                catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
                {
                    _uploads.Speichern(); // der Stand zählt — der nächste Start der Sendezentrale setzt hier fort
                    RegieMelden(Sprache.T("Upload angehalten bei {0:P0} — geht beim nächsten Start der Sendezentrale weiter.", auftrag.Anteil));
                    // After a user stop no further job starts in this run.
                    break;
                }
                catch (Exception fehler)
                {
                    auftrag.Fehler = fehler.Message; // Zeile zeigt „Fehler“; der nächste wird versucht
                    _uploads.Speichern();
                    RegieMelden(Sprache.T("YouTube-Upload „{0}“ gescheitert: {1} — bleibt in der Warteschlange, die übrigen laufen weiter.", auftrag.Dateiname, fehler.Message));
                    Melden("YouTube-Upload gescheitert — Einzelheiten im Regie-Protokoll.");
                }
            }
        }
        finally
        {
            // Reset in finally so that a throw anywhere cannot leave the queue blocked or the
            // cancel button live.
            _uploadLaeuft = false;
            _uploadAbbruch = null;
            _uploadAktuell = null;
            UploadStandZeigen();
        }
    }

    /// <summary>Die Upload-Zeile: was geht gerade hoch, wie viel noch offen ist, mit welcher Leistung.</summary>
    private void UploadStandZeigen(Uploadauftrag? auftrag = null, double mbProSek = 0)
    {
        // The status line may not exist yet while the window is still being built.
        if (RegieUploadStand is null) return;
        AufnahmenStandNachziehen();
        if (auftrag is null)
        {
            var offen = _uploads.Offen.Count();
            RegieUploadStand.Text = offen == 0 ? "YouTube-Upload: nichts offen"
                : _uploads.Offen.Any(a => YouTubeFuerKonto(a.Konto).Angemeldet) ? Sprache.T("YouTube-Upload: {0} offen (wartet)", offen)
                : Sprache.T("YouTube-Upload: {0} offen — wartet auf die Anmeldung (⚙ Kanäle)", offen);
            RegieUploadAbbrechen.IsEnabled = false;
            return;
        }
        var gbGesamt = auftrag.Groesse / 1024.0 / 1024 / 1024;
        // Remaining time is shown only above 0.1 MB/s; slower values would give absurd estimates.
        // Example: 2 GB left at 10 MB/s ≈ 205 s ≈ 3 min.
        var resttage = mbProSek > 0.1 ? TimeSpan.FromSeconds((auftrag.Groesse - auftrag.Hochgeladen) / 1024.0 / 1024 / mbProSek) : (TimeSpan?)null;
        RegieUploadStand.Text = Sprache.T("YouTube-Upload „{0}“: {1:P0} von {2:0.0} GB", auftrag.Dateiname, auftrag.Anteil, gbGesamt)
            + (mbProSek > 0.1 ? $" · {mbProSek:0.0} MB/s" : "")
            + (resttage is { } t ? Sprache.T(" · noch etwa {0}", t.TotalMinutes >= 1 ? $"{t.TotalMinutes:0} min" : $"{t.TotalSeconds:0} s") : "");
        RegieUploadAbbrechen.IsEnabled = true;
    }

    /// <summary>Der Upload hört am nächsten Stück auf — geht beim nächsten Start weiter.</summary>
    private void UploadAbbrechen_Click(object sender, System.Windows.RoutedEventArgs e) => _uploadAbbruch?.Cancel();

    /// <summary>Die jüngsten YouTube-Uploads gegen ihre Sendungstermine legen.</summary>
    private async void UploadNachbessern_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!YouTubekonten.IrgendeinerAngemeldet(_einstellungen)) { Melden("Erst bei YouTube anmelden (⚙ Kanäle)."); return; }
        var vorschlaege = Nachbesserung.Planen(_uploads.Alle, _datenbank.Streams(), Streams.Auftritt.Aus(_einstellungen));
        // A suggestion may be both outdated and a duplicate; it then appears in both lists.
        var veraltete = vorschlaege.Where(q => q.Nachziehen).ToList();
        var doppelte = vorschlaege.Where(s => s.Doppelt).ToList();
        if (veraltete.Count == 0 && doppelte.Count == 0)
        {
            Melden(Sprache.T("Die Uploads der letzten {0} Tage passen zu ihren Terminen — nichts nachzubessern.", 30));
            return;
        }
        if (veraltete.Count > 0)
        {
            var meldung = new System.Text.StringBuilder(Sprache.T("Nachziehen — Titel, Beschreibung und Vorschaubild aus dem Termin zur Aufnahmezeit:\n"));
            foreach (var q in veraltete)
            {
                meldung.Append(Sprache.T("\n• youtu.be/{0}: „{1}“\n   → „{2}“ (Termin {3:dd.MM. HH:mm}", q.Auftrag.VideoId,
                    q.Auftrag.Titel, q.Titel, q.Termin.Beginn));
                if (q.BildWeicht) meldung.Append(Sprache.T(", neues Vorschaubild"));
                if (q.PlaylistFehlt) meldung.Append(Sprache.T(", Playlist «{0}»", q.Playlist));
                meldung.Append(')');
            }
            meldung.Append(Sprache.T("\n\nJetzt nachziehen?"));
            if (System.Windows.MessageBox.Show(this, meldung.ToString(), Sprache.T("Letzte Uploads nachbessern"),
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                == System.Windows.MessageBoxResult.Yes)
            {
                foreach (var q in veraltete)
                {
                    var auftrag = q.Auftrag;
                    var youtube = YouTubeFuerKonto(auftrag.Konto);
                    try
                    {
                        // Title and description are set on the job before the call because
                        // VideoAendernAsync takes them from the job; if the call fails they remain
                        // changed in memory but unsaved.
                        auftrag.Titel = q.Titel;
                        auftrag.Beschreibung = q.Beschreibung;
                        await youtube.VideoAendernAsync(auftrag.VideoId, auftrag);
                        RegieMelden(Sprache.T("YouTube: youtu.be/{0} heisst jetzt „{1}“ (Beschreibung nachgezogen).", auftrag.VideoId, auftrag.Titel));
                        if (q.BildWeicht && File.Exists(q.Vorschaubild))
                        {
                            await youtube.VorschaubildSetzenAsync(auftrag.VideoId,
                                Vorschaubild.FuerYouTube(q.Vorschaubild, Ablage.Datei("vorschaubilder")));
                            auftrag.Vorschaubild = q.Vorschaubild;
                            RegieMelden(Sprache.T("YouTube: Vorschaubild nachgezogen."));
                        }
                        if (q.PlaylistFehlt)
                        {
                            var (titel, neu) = await youtube.InPlaylistAsync(auftrag.VideoId, q.Playlist);
                            auftrag.Playlist = q.Playlist;
                            RegieMelden(neu
                                ? Sprache.T("YouTube: in der Playlist «{0}» — die Playlist ist neu angelegt.", titel)
                                : Sprache.T("YouTube: in der Playlist «{0}».", titel));
                        }
                        // Saved per video, so what succeeded before a later error stays stored.
                        _uploads.Speichern();
                    }
                    catch (Exception fehler) { RegieMelden(Sprache.T("YouTube: youtu.be/{0} nicht nachgezogen — {1}", auftrag.VideoId, fehler.Message)); }
                }
            }
        }
        if (doppelte.Count > 0)
        {
            var meldung = new System.Text.StringBuilder(doppelte.Count == 1
                ? Sprache.T("Ein Video ist doppelt oben — dieselbe Aufnahme zweimal hochgeladen:\n")
                : Sprache.T("{0} Videos sind doppelt oben — dieselbe Aufnahme mehrfach hochgeladen:\n", doppelte.Count));
            foreach (var q in doppelte)
                meldung.Append(Sprache.T("\n• youtu.be/{0} — Kopie von youtu.be/{1} ({2})", q.Auftrag.VideoId, q.Original.VideoId, q.Auftrag.Dateiname));
            meldung.Append(Sprache.T("\n\nDiese Kopien bei YouTube ENDGÜLTIG löschen? Das jeweils erste Video bleibt stehen."));
            // The delete prompt defaults to "No" because deletion on YouTube is final.
            if (System.Windows.MessageBox.Show(this, meldung.ToString(), Sprache.T("Doppelte Videos löschen"),
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
                == System.Windows.MessageBoxResult.Yes)
            {
                foreach (var q in doppelte)
                {
                    try
                    {
                        await YouTubeFuerKonto(q.Auftrag.Konto).VideoLoeschenAsync(q.Auftrag.VideoId);
                        // The job is removed from the list only after YouTube confirmed the
                        // deletion.
                        _uploads.Entfernen(q.Auftrag);
                        RegieMelden(Sprache.T("YouTube: Kopie youtu.be/{0} gelöscht.", q.Auftrag.VideoId));
                    }
                    catch (Exception fehler) { RegieMelden(Sprache.T("YouTube: youtu.be/{0} nicht gelöscht — {1}", q.Auftrag.VideoId, fehler.Message)); }
                }
            }
        }
        Melden("Nachbessern fertig — Einzelheiten im Regie-Protokoll.");
    }
}
