using Sendezentrale.Highlights;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Shorts;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using MsgBox = System.Windows.MessageBox;
using WpfKey = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Color = System.Windows.Media.Color;
using Ereignisart = Sendezentrale.Highlights.Ereignisart;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private async Task KdNachlesenAsync(IReadOnlyList<Kampfmoment> marken)
    {
        // Does nothing while a run is active, so the single cancellation source and the busy state
        // never belong to two runs at once.
        if (_kdEditor is null || _kdLaeuft || _kdEditor.Aufnahme.Length == 0)
            return;
        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».");
            return;
        }
        if (!Feedleser.Verfuegbar)
        {
            KdStandZeigen("Texterkennung von Windows fehlt — Windows-Einstellungen → Sprache → " +
                          "Sprachoptionen → Texterkennung (OCR) hinzufügen, dann neu starten.");
            return;
        }
        var aufnahme = _kdEditor.Aufnahme;
        var plan = KdPlan().Gebaendigt();
        var termin = KdTermin(aufnahme);
        var spiel = termin?.Spiel.Trim() ?? string.Empty;
        var wissen = spiel.Length > 0 ? KdSammlung().Anlegen(spiel) : null;
        var arten = wissen is null ? new List<Ereignisart>() : KdSuchArten(wissen);
        var wen = KdLeseplan(wissen);
        plan.Spielername = KdName(wissen);
        // A missing player name only stops the run when the reading plan cannot work without one.
        if (plan.Spielername.Length == 0 && !wen.OhneNamenMoeglich)
        {
            KdStandZeigen(spiel.Length > 0
                ? Sprachen.Sprache.T("Für {0} ist kein Name gesetzt — 06 Erkennung.", spiel)
                : "Kein Name gesetzt — 06 Erkennung.");
            return;
        }

        // Only the time ranges around the given marks are reread; marks outside them keep their
        // current values.
        var bereiche = Feedsuche.Bereiche(marken.Select(m => m.Sekunde), _kdEditor.Dauer);
        var arbeitsordner = Path.Combine(KdArbeitsordner, Path.GetFileNameWithoutExtension(aufnahme));
        _kdAbbruch = new CancellationTokenSource();
        var abbruch = _kdAbbruch.Token;
        try
        {
            KdLaeuft(true);
            var fortschritt = new Progress<(int Fertig, int Alle)>(f => KdStandZeigen(
                $"{f.Fertig}/{f.Alle}."));
            var ergebnis = await Feedsuche.NachlesenAsync(
                ffmpeg, aufnahme, plan.Spielername, wissen?.Feedzone, bereiche, arbeitsordner,
                fortschritt, abbruch, arten, wen);
            var neu = ergebnis.Momente;
            var bilanz = string.Empty;
            if (ergebnis.Ablesungen.Count > 0)
            {
                // Each reread range replaces the earlier readings inside it; the tolerance is half
                // a frame step, so a Takt of 2 gives 0.25 s, and a Takt of zero or below counts as
                // 1.
                _kdAblesungen = Ablesung.Ersetzen(_kdAblesungen, bereiche, ergebnis.Ablesungen,
                    0.5 / Math.Max(1, plan.Takt));
                bilanz = Ablesung.Bilanz(ergebnis.Ablesungen,
                    art => wissen?.Ereignisse.FirstOrDefault(e => e.Kennung == art)?.Zaehlername ?? art);
            }
            // Swaps the marks inside the ranges for the new ones and returns how many were there
            // before, which the status line reports as "vorher".
            var ersetzt = _kdEditor.BereicheErsetzen(bereiche, neu);
            KdMarkenSpeichern();
            KdFortschrittVerstecken();
            var wo = string.Join(", ", bereiche.Select(b =>
                Kampfmoment.Zeitstempel(b.Item1) + "–" + Kampfmoment.Zeitstempel(b.Item2)));
            var fuege = bilanz.Length > 0 ? " · " + bilanz : string.Empty;
            KdStandZeigen(Sprachen.Sprache.T(
                neu.Count == 1
                    ? "Genau nachgelesen: vorher {0}, jetzt {1} Marke ({2}){3}."
                    : "Genau nachgelesen: vorher {0}, jetzt {1} Marken ({2}){3}.",
                ersetzt, neu.Count, wo, fuege));
            RegieMelden(Sprachen.Sprache.T(
                "K/D genau nachgelesen ({0} s): {1} — vorher {2}, jetzt {3} Marken{4}.",
                0.5, wo, ersetzt, neu.Count, fuege));
        }
        catch (OperationCanceledException)
        {
            KdStandZeigen("Angehalten.");
        }
        catch (Exception ex)
        {
            KdStandZeigen("Nachlesen fehlgeschlagen.");
            Fehler(Sprachen.Sprache.T("K/D nachlesen"), ex);
        }
        finally
        {
            KdLaeuft(false);
            KdFortschrittVerstecken();
            _kdAbbruch?.Dispose();
            _kdAbbruch = null;
        }
    }

    /// <summary>
    /// Der Ordner, in den die K/D-Videos kommen; er wird angelegt, falls er fehlt.
    /// </summary>
    private string KdVideoordner(string aufnahme)
    {
        var ordner = Highlightschnitt.Videoordner(aufnahme, _einstellungen.KdVideoordner);
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    /// <summary>
    /// Builds one video per job in the current selection, records each finished file as a clip and
    /// clears the working folder afterwards.
    /// </summary>
    private async Task KdBauenAsync()
    {
        if (_kdEditor is null || _kdLaeuft)
            return;
        var wahl = _kdEditor.Wahl();
        if (wahl is null)
            return;
        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».");
            return;
        }
        var aufnahme = _kdEditor.Aufnahme;
        var dauer = _kdEditor.Dauer;
        var plan = _kdEditor.Plan();
        var termin = KdTermin(aufnahme);
        var spiel = termin?.Spiel.Trim() ?? string.Empty;
        var arten = KdArten(spiel);
        var genommen = wahl.Momente;
        var zielordner = KdVideoordner(aufnahme);
        var arbeitsordner = Path.Combine(KdArbeitsordner, Path.GetFileNameWithoutExtension(aufnahme));
        _kdAbbruch = new CancellationTokenSource();
        var abbruch = _kdAbbruch.Token;
        try
        {
            KdLaeuft(true);
            // Was Erkennung zutage gefördert hat, bleibt da: der Plan neben der Aufnahme.
            KdMarkenSpeichern();
            var grund = KdGrund(spiel);
            var zaehler = KdZaehler(spiel);
            var schnipselGesamt = Bauauftrag.Schnipsel(wahl.Auftraege);
            var erledigt = 0;
            // The progress bar counts snippets across all jobs, not videos, so several videos
            // share one continuous bar.
            KdFortschrittZeigen(0, schnipselGesamt, false, Sprachen.Sprache.T("Schnipsel"));
            var gebaut = new List<(Bauauftrag Auftrag, string Datei)>();
            var misslungen = new List<string>();
            foreach (var auftrag in wahl.Auftraege)
            {
                abbruch.ThrowIfCancellationRequested();
                // Snapshot of the count before this job, so the progress callback adds the job's
                // own snippet number to it instead of to a value that moves.
                var angefangen = erledigt;
                var ziel = Highlightschnitt.Zieldatei(
                    aufnahme, auftrag.Hochkant, auftrag.Wunsch.Kennung, zielordner);
                KdStandZeigen(Sprachen.Sprache.T("Baut «{0}» …", auftrag.Titel));
                // A whole round is cut directly; every other job is assembled from single moments
                // on a worker thread, with progress sent back through the Dispatcher.
                var datei = auftrag.Ganz is { } rund
                    ? await Highlightschnitt.RundeSchneidenAsync(
                        ffmpeg, aufnahme, rund.Item1, rund.Item2, ziel, abbruch)
                    : await Task.Run(
                        () => Highlightschnitt.BauenAsync(
                            ffmpeg, aufnahme, auftrag.Momente, plan, auftrag.Hochkant,
                            arbeitsordner, ziel,
                            (wievielter, alle) => Dispatcher.Invoke(() =>
                            {
                                KdStandZeigen(Sprachen.Sprache.T(
                                    "«{0}»: Schnipsel {1} von {2} · Video {3} von {4}",
                                    auftrag.Titel, wievielter, alle,
                                    gebaut.Count + misslungen.Count + 1, wahl.Auftraege.Count));
                                KdFortschrittZeigen(angefangen + wievielter, schnipselGesamt, false,
                                    Sprachen.Sprache.T("Schnipsel"));
                            }),
                            abbruch,
                            arten, auftrag.Stuecke,
                            zaehler.Fuer(auftrag.Hochkant, wahl.ZaehlerQuer, wahl.ZaehlerShort)),
                        abbruch);
                // A short whose texts were saved in its text window gets them laid on, with the
                // design's end card; without saved texts it stays the plain cut.
                if (datei.Length > 0 && Shortdesignablage.Standard.TexteLaden(KdShortschluessel(aufnahme, auftrag)) is { } texte)
                {
                    var gestaltung = new Shortgestaltung
                    {
                        Design = texte.Eigenes ?? KdShortdesign(spiel, texte.Design),
                        Kamera = Shortdesign.KameraVorgabe, Texte = texte.Texte, Werte = KdShortwerte()
                    };
                    var gelegt = Path.Combine(arbeitsordner, "gelegt.mp4");
                    if (await Shortebenenbau.LegenAsync(ffmpeg, datei, await Filmabtastung.DauerAsync(ffmpeg, datei, abbruch),
                            gestaltung, arbeitsordner, gelegt, null, abbruch))
                        File.Move(gelegt, datei, true);
                }
                // Ein Video, das nicht zustande kommt, verdirbt die anderen nicht.
                erledigt = angefangen + auftrag.Momente.Count;
                KdFortschrittZeigen(erledigt, schnipselGesamt, false, Sprachen.Sprache.T("Schnipsel"));
                // An empty file path means the video was not made; its title goes to the list of
                // failures and the remaining jobs carry on.
                if (datei.Length > 0)
                    gebaut.Add((auftrag, datei));
                else
                    misslungen.Add(auftrag.Titel);
            }
            Regie.Clip? zuletzt = null;
            // Clips are recorded only after every job has run; the last one recorded becomes the
            // selection in the list.
            foreach (var (auftrag, datei) in gebaut)
            {
                zuletzt = _clips.Aufnehmen(datei, termin?.Kennung ?? string.Empty, spiel,
                    KdClipTitel(auftrag, termin, spiel, grund), aufnahme);
            }
            KdClipsLaden(zuletzt?.Kennung);
            // Keeps the folder of the first built video, or the recording's folder when nothing
            // was built.
            _kdLetzterOrdner = Path.GetDirectoryName(gebaut.Count > 0 ? gebaut[0].Datei : aufnahme)
                ?? string.Empty;
            KdAufraeumen(arbeitsordner);
            KdFortschrittVerstecken();
            var bilanz = KdBilanz(genommen, grund);
            KdStandZeigen(Sprachen.Sprache.T(gebaut.Count == 1 ? "Fertig: {0} Video · {1}." : "Fertig: {0} Videos · {1}.", gebaut.Count, bilanz)
                          + (misslungen.Count > 0
                              ? Sprachen.Sprache.T(" Nicht entstanden: {0}", string.Join(", ", misslungen))
                              : string.Empty));
            Melden(Sprachen.Sprache.T(gebaut.Count == 1 ? "K/D fertig — {0} Video, {1}." : "K/D fertig — {0} Videos, {1}.", gebaut.Count, bilanz));
            foreach (var (auftrag, datei) in gebaut)
            {
                RegieMelden(Sprachen.Sprache.T(
                    "K/D gebaut: {0} ({1}, {2} Momente).",
                    Path.GetFileName(datei), auftrag.Titel,
                    auftrag.Momente.Count));
            }
        }
        catch (OperationCanceledException)
        {
            KdStandZeigen("Angehalten.");
            Melden("K/D angehalten.");
        }
        catch (Exception ex)
        {
            KdStandZeigen("Fehlgeschlagen.");
            Fehler(Sprachen.Sprache.T("Analyse"), ex);
        }
        finally
        {
            KdLaeuft(false);
            _kdAbbruch?.Dispose();
            _kdAbbruch = null;
        }
    }

    // MARK: - K/D-Videos fertig machen

    /// <summary>Die gewählte Zeile als Clip, falls eine gewählt ist.</summary>
    private Regie.Clip? GewaehlterKdClip =>
        KdClipListe.SelectedItem is KdClipZeile zeile ? zeile.Clip : null;

    /// <summary>Erneuert die Liste der K/D-Videos; die gemerkte Wahl bleibt eine Wahl.</summary>
    private void KdClipsLaden(string? waehlen = null)
    {
        if (KdClipListe is null)
            return;
        var gewaehlt = waehlen ?? GewaehlterKdClip?.Kennung;
        _kdClipzeilen.Clear();
        // Only K/D clips are listed, newest saved first.
        foreach (var clip in _clips.Alle.Where(c => c.IstKd).OrderByDescending(c => c.Gesichert))
            _kdClipzeilen.Add(new KdClipZeile(clip));
        KdClipListe.SelectedItem = _kdClipzeilen.FirstOrDefault(z => z.Clip.Kennung == gewaehlt)
                                   ?? _kdClipzeilen.FirstOrDefault();
        KdClipStand.Text = _kdClipzeilen.Count == 0 ? string.Empty
            : Sprachen.Sprache.T(_kdClipzeilen.Count == 1 ? "{0} Video" : "{0} Videos", _kdClipzeilen.Count);
    }

    private void KdClipListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var clip = GewaehlterKdClip;
        // Upload is only offered for a clip that is neither online nor already queued.
        KdClipYoutubeKnopf.IsEnabled = clip is not null
                                       && clip.VideoId.Length == 0 && clip.UploadKennung.Length == 0;
        if (KdClipTitelFeld is not null)
        {
            KdClipTitelFeld.Text = clip?.Titel ?? string.Empty;
            KdClipTitelFeld.IsEnabled = clip is not null;
        }
    }

    private void KdClipTitelUebernehmen_Click(object sender, RoutedEventArgs e)
        => KdClipTitelUebernehmen();

    private void KdClipTitel_KeyDown(object sender, WpfKeyEventArgs e)
    {
        if (e.Key != WpfKey.Enter)
            return;
        KdClipTitelUebernehmen();
        e.Handled = true;
    }

    /// <summary>
    /// Der frei getippte Titel für das gewählte Video wird gemerkt. Er geht mit YouTube, im Ordner
    /// und unter der Liste vor dem Dateinamen; leer heißt wieder Dateiname.
    /// </summary>
    private void KdClipTitelUebernehmen()
    {
        var clip = GewaehlterKdClip;
        if (clip is null)
        {
            Melden("Erst ein Video wählen.");
            return;
        }
        var titel = KdClipTitelFeld.Text.Trim();
        // An unchanged title causes no save or reload.
        if (titel == clip.Titel)
            return;
        clip.Titel = titel;
        _clips.Speichern();
        KdClipsLaden(clip.Kennung);
        Melden(titel.Length > 0 ? Sprachen.Sprache.T("Titel gespeichert: {0}", titel) : "Titel gelöscht — es gilt der Dateiname.");
    }

    private void KdClipAbspielen_Click(object sender, RoutedEventArgs e)
    {
        var clip = GewaehlterKdClip;
        if (clip is null)
        {
            Melden("Erst ein Video wählen.");
            return;
        }
        if (!File.Exists(clip.Datei))
        {
            Melden(Sprachen.Sprache.T("Die Datei ist nicht mehr da: {0}", clip.Datei));
            return;
        }
        try
        {
            // Shell execute opens the file with the default player Windows has registered for it.
            Process.Start(new ProcessStartInfo(clip.Datei) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Fehler(Sprachen.Sprache.T("Abspielen"), ex);
        }
    }

    /// <summary>
    /// Reiht das gewählte K/D-Video nach Rückfrage in die YouTube-Warteschlange ein — normal oder
    /// als Short, je nachdem wie es geschnitten ist. Der Termin füllt Titel und Beschreibung,
    /// sofern das Video keinen eigenen Titel hat.
    /// </summary>
    private void KdClipYoutube_Click(object sender, RoutedEventArgs e)
    {
        var clip = GewaehlterKdClip;
        if (clip is null)
        {
            Melden("Erst ein Video wählen.");
            return;
        }
        if (!File.Exists(clip.Datei))
        {
            Melden(Sprachen.Sprache.T("Die Datei ist nicht mehr da: {0}", clip.Datei));
            return;
        }
        // The checks run in this order: file exists, not yet online, not yet queued; only after
        // that is a job built.
        if (clip.VideoId.Length > 0)
        {
            Melden(Sprachen.Sprache.T("Das Video ist schon oben: {0}",
                "https://youtu.be/" + clip.VideoId));
            return;
        }
        if (clip.UploadKennung.Length > 0)
        {
            Melden("Das Video steht schon in der Warteschlange.");
            return;
        }
            var termin = _datenbank.Streams()
            .FirstOrDefault(t => t.Kennung == clip.TerminKennung);
        // Whether the file counts as a Short is taken from the file itself, and that decides which
        // of the two job shapes is built.
        var kursSchnitt = Highlightschnitt.IstKdShort(clip.Datei);
        var auftritt = Auftritt.Aus(_einstellungen);
        // The time used for title and description comes from the stream entry, then from the
        // recording or clip file, and finally from when the clip was saved.
        var aufnahmezeit = termin?.Beginn ?? Aufnahmezeit.Ermitteln(
            clip.Aufnahme.Length > 0 ? clip.Aufnahme : clip.Datei) ?? clip.Gesichert;
        var konto = YouTubekonten.Fuer(_einstellungen, termin);
        var auftrag = kursSchnitt
            ? new Uploadauftrag
            {
                Datei = clip.Datei,
                Titel = Shortschnitt.Titel(clip, termin),
                Beschreibung = Shortschnitt.Beschreibung(clip, termin, auftritt),
                Schlagwoerter = auftritt.Schlagwoerter.ToList(),
                Sichtbarkeit = _einstellungen.UploadSichtbarkeit,
                Konto = konto?.Kennung ?? string.Empty,
            }
            : new Uploadauftrag
            {
                Datei = clip.Datei,
                Titel = clip.Titel.Trim().Length > 0
                    ? (clip.Titel.Trim().Length > 100 ? clip.Titel.Trim().Substring(0, 100) : clip.Titel.Trim())
                    : Uploadvorlage.Titel(termin, aufnahmezeit),
                Beschreibung = (clip.Notiz.Trim().Length > 0 ? clip.Notiz.Trim() + "\n\n" : string.Empty)
                               + Uploadvorlage.Beschreibung(termin, aufnahmezeit, auftritt),
                Schlagwoerter = auftritt.Schlagwoerter.ToList(),
                Sichtbarkeit = _einstellungen.UploadSichtbarkeit,
                Vorschaubild = termin?.HatBild == true ? termin.Bild : string.Empty,
                Playlist = termin?.Playlist.Trim() ?? string.Empty,
                Konto = konto?.Kennung ?? string.Empty,
            };
        var ja = MsgBox.Show(this,
            clip.Dateiname + "\n\n" +
            Sprachen.Sprache.T(kursSchnitt ? "Als Short: «{0}»\n" : "Als Video: «{0}»\n", auftrag.Titel) +
            (termin is not null
                ? Sprachen.Sprache.T("Termin: «{0}» vom {1:dd.MM.yyyy HH:mm}\n", termin.Titel, termin.Beginn)
                : Sprachen.Sprache.T("Kein Termin — Beschreibung ohne Sendung.\n")) +
            (string.IsNullOrEmpty(auftrag.Playlist) ? string.Empty : Sprachen.Sprache.T("Playlist: «{0}»\n", auftrag.Playlist)) +
            (YouTubekonten.Mehrere(_einstellungen) && konto is not null
                ? Sprachen.Sprache.T("Kanal: «{0}»\n", konto.Anzeige)
                : string.Empty) +
            Sprachen.Sprache.T("Sichtbarkeit: {0}", auftrag.Sichtbarkeit) +
            (YouTubeDienst(konto).Angemeldet ? string.Empty
                : Sprachen.Sprache.T("\n\nBei YouTube ist dafür niemand angemeldet — der Auftrag wartet, bis die Anmeldung steht (⚙ Kanäle).")) +
            Sprachen.Sprache.T("\n\nHochladen?"),
            Sprachen.Sprache.T("K/D — zu YouTube"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ja != MessageBoxResult.Yes)
            return;
        // A refused add means this file is already queued, and then the clip stays unchanged.
        if (!_uploads.Hinzufuegen(auftrag))
        {
            Melden("Diese Datei steht schon in der Warteschlange.");
            return;
        }
        // The clip is marked only after the queue has accepted the job, so the upload id on the
        // clip always belongs to a job that exists.
        clip.Freigegeben = true;
        clip.Fehler = string.Empty;
        clip.UploadKennung = auftrag.Kennung;
        if (kursSchnitt)
            clip.ShortDatei = clip.Datei;
        _clips.Speichern();
        KdClipsLaden(clip.Kennung);
        RegieMelden(Sprachen.Sprache.T(
            kursSchnitt ? "K/D Short eingereiht: „{0}“ ({1})." : "K/D Video eingereiht: „{0}“ ({1}).",
            auftrag.Titel, auftrag.Sichtbarkeit));
        Melden(Sprachen.Sprache.T("Eingereiht: {0}", auftrag.Titel));
        // Starts the queue without waiting; the click handler returns right away.
        UploadWeiterAsync();
    }

    private void KdClipLoeschen_Click(object sender, RoutedEventArgs e)
    {
        var clip = GewaehlterKdClip;
        if (clip is null)
        {
            Melden("Erst ein Video wählen.");
            return;
        }
        // The list is reloaded only when the delete went through.
        if (ClipLoeschen(clip))
            KdClipsLaden();
    }

    /// <summary>
    /// Der Titel eines K/D-Videos: vorn die Sendung (sonst das Spiel), dahinter, was das Video
    /// zeigt.
    /// </summary>
    private static string KdClipTitel(Bauauftrag auftrag, Streamtermin? termin, string spiel,
        Grundmarken? grund = null)
    {
        var sendung = termin?.Titel.Trim();
        // Der Titel der Sendung hat Vorrang; das Spiel ist nur Ersatz.
        var grundName = sendung is { Length: > 0 } ? sendung
            : spiel.Trim().Length > 0 ? spiel.Trim()
            : Sprachen.Sprache.Z("Sendung");
        var marken = grund ?? Grundmarken.Beide;
        // The focus part reads "nur" with the plural for a kill-only or death-only wish; for a
        // single event it uses the first part of the wish name without "Nur "; otherwise it is
        // plain "K/D".
        var fokus = auftrag.Wunsch.NurArt is { } nur && (nur == Momentart.Kill || nur == Momentart.Tod)
            ? Sprachen.Sprache.Z("nur {0}", marken.MehrzahlZuschauer(nur))
            : auftrag.Wunsch.NurEreignis.Length > 0
                ? Sprachen.Sprache.Z("nur {0}", auftrag.Wunsch.Name.Split(" · ")[0].Replace("Nur ", string.Empty))
                : "K/D";
        var runde = Runde.ZuschauerTitel(auftrag.Wunsch.RundenTitel);
        // A whole round gets only the name and the round title.
        if (auftrag.Ganz is not null)
            return grundName + " — " + runde;
        var phrase = auftrag.Wunsch.Runde > 0 ? " · " + runde : string.Empty;
        // A split Short gets a numbered title such as "Name — K/D 2/5 (Short)" and ignores the
        // focus and the round.
        if (auftrag.Wunsch.Teil > 0)
            return $"{grundName} — K/D {auftrag.Wunsch.Teil}/{auftrag.Wunsch.Teile} (Short)";
        return grundName + " — " + fokus + phrase + (auftrag.Hochkant ? " (Short)" : string.Empty);
    }

    internal static string KdBilanz(IReadOnlyCollection<Kampfmoment> momente, Grundmarken grund) => grund.Bilanz(momente);

    /// <summary>
    /// Der Arbeitsordner mit den Einzelschnipseln fällt weg, sobald die Videos gebaut sind; was
    /// sich nicht löschen lässt, bleibt stehen.
    /// </summary>
    private static void KdAufraeumen(string arbeitsordner)
    {
        try
        {
            // Folders that cannot be deleted are left in place; cleanup failing never stops a
            // finished build.
            if (Directory.Exists(arbeitsordner))
                Directory.Delete(arbeitsordner, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Hilfe_Click(object sender, System.Windows.RoutedEventArgs e) { Hilfefenster.Zeigen(this, _aktuellerSchritt); }

    private void Fenster_PreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        // Design keys are checked first and take the key press before F1 is looked at.
        if (DesignTaste(e))
        {
            e.Handled = true;
            return;
        }
        if (e.Key != WpfKey.F1)
            return;
        Hilfefenster.Zeigen(this, _aktuellerSchritt);
        e.Handled = true;
    }

    /// <summary>Die Auswahl der Quellarten für das Spiel im Hintergrund.</summary>
    private void HintergrundEinrichten()
    {
        HgSpielart.Items.Clear();
        foreach (var (Kennung, Bezeichnung) in Quellarten.Alle)
            HgSpielart.Items.Add(new ComboBoxItem { Content = Bezeichnung, Tag = Kennung });
        // The first source type is preselected so the box is never empty after setup.
        HgSpielart.SelectedIndex = 0;
    }

    /// <summary>Füllt die Hintergrundfelder aus dem Design.</summary>
    private void HintergrundAusDesign(Overlaydesign d)
    {
        // Does nothing while the fields do not exist yet.
        if (HgStartbildquelle == null)
            return;
        // The flag marks these field changes as coming from the design, and the finally block
        // clears it even if filling fails.
        _hintergrundWirdGesetzt = true;
        try
        {
            var h = d.Hintergrund;
            HgStartbildquelle.Text = h.Startbildquelle;
            HgOverlayquelle.Text = h.Overlayquelle;
            _bildquelleOffen = Bildquellen.Haupt(d)?.Kennung;
            HgSpielFuellen.SelectedIndex = h.SpielFuellen ? 1 : 0;
            HgDiscordquelle.Text = h.Discordquelle;
            HgDiscordfenster.Text = h.Discordfenster;
            DiscordkanaeleZeigen(Programmfenstersuche.Discordfenster(null), h.Discordfenster.Trim());
            // A camera percent of zero or less leaves the field empty instead of showing 0.
            HgKameraProzent.Text = h.KameraProzent > 0 ? h.KameraProzent.ToString() : string.Empty;
            BildquelleFelderFuellen(d, Elementliste.Finden(d.Elemente, _bildquelleOffen));
            DiscordHinweisZeigen();
            KameraformatZeigen(d);
        }
        finally { _hintergrundWirdGesetzt = false; }
    }
}
