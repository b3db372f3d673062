/*
 * The K/D part of the main window reads a selected recording's on-screen feed with ffmpeg and the
 * Windows text recognition to find moments, can then search the same recording for rounds, and
 * lets a hand-set round marker teach round words for the game. Kd_Click and KdRundenSuchen_Click
 * share the busy flag _kdLaeuft, the cancellation source _kdAbbruch and the editor _kdEditor that
 * receives results, and each resets the first two in its finally block. Reading progress is stored
 * per recording under the keys "feed" and "runden", so an interrupted pass resumes where it
 * stopped. KdUnterbrochenMelden puts a saved feed state back into the editor, and
 * KdKnoepfeBeschriften relabels both buttons from the saved states. KdRundenLesenAsync serves both
 * the combined run and the rounds-only run.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

// K/D: eine Aufnahme nach Momenten im Feed und nach Runden durchsuchen.
public partial class MainWindow
{
    // K/D: die Aufnahme im Feed nach Momenten durchsuchen, auf Wunsch danach
    // auch nach Runden.
    private async void Kd_Click(object? sender, RoutedEventArgs e)
    {
        // Without an editor or with an empty recording path there is nothing to read, so the run
        // stops before ffmpeg is looked up.
        if (_kdEditor is null || _kdEditor.Aufnahme.Length == 0)
        {
            Melden("Erst eine Aufnahme aus der Liste wählen.");
            return;
        }

        // A null result means ffmpeg was not found, and the run ends before any busy state or
        // token source is created.
        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null) { KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt» (dort «Herunterladen ↗») oder nach C:\\Tools\\ffmpeg legen."); return; }
        var aufnahme = _kdEditor.Aufnahme;
        var aufnahmeDauer = _kdEditor.Dauer;
        // The game name comes from the schedule entry matched to this recording. Without a match
        // it is an empty string, and no game knowledge is used.
        var termin = KdTermin(aufnahme);
        var spiel = termin?.Spiel.Trim() ?? string.Empty;
        // A run already in progress makes this click return here, before _kdAbbruch is replaced,
        // so the running pass keeps its own token source.
        if (_kdLaeuft) return;
        _kdAbbruch = new CancellationTokenSource();
        var abbruch = _kdAbbruch.Token;
        try
        {
            KdLaeuft(true);
            var sammlung = KdSammlung();
            // The working folder is named after the recording's file name without its extension,
            // and it is emptied first so images from an earlier attempt are not read again.
            var arbeit = Path.Combine(KdArbeitsordner, Path.GetFileNameWithoutExtension(aufnahme));
            // Arbeitsbilder abgebrochener Versuche räumen.
            KdAufraeumen(arbeit);
            // A knowledge entry is only created or fetched when a game is known. With feedWissen
            // null, the search gets no learned zone and an empty list of event kinds.
            var feedWissen = spiel.Length > 0 ? sammlung.Anlegen(spiel) : null;
            List<Ereignisart> artenWissen = feedWissen is null ? new List<Ereignisart>() : KdSuchArten(feedWissen);
            var leseplan = KdLeseplan(feedWissen);
            var plan = KdPlan().Gebaendigt();
            plan.Spielername = KdName(feedWissen);
            // Without a player name the run only continues if the reading plan can work without
            // names.
            if (plan.Spielername.Length == 0 && !leseplan.OhneNamenMoeglich)
            {
                KdStandZeigen(spiel.Length > 0
                    ? Sprache.T("Für {0} ist kein Name gesetzt — 06 Erkennung.", spiel)
                    : "Zu dieser Aufnahme passt kein Termin mit Spiel, und es ist kein Name gesetzt — 06 Erkennung.");
                // Returns inside try still pass through finally, so the busy flag and token source
                // are reset here as well.
                return;
            }
            if (!Feedleser.Verfuegbar)
            {
                KdStandZeigen("Texterkennung von Windows fehlt — Windows-Einstellungen → Sprache → Sprachoptionen → Texterkennung (OCR) hinzufügen, dann neu starten.");
                return;
            }
            // Takt is matched to a preset by its invariant-culture string. If no preset's Wert
            // matches, the generic "every {0} seconds" text is shown instead.
            var takt = Highlightplan.Takte.FirstOrDefault(o => o.Wert == plan.Takt.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Anzeige;
            var taktText = takt is not null ? Sprache.T(takt) : Sprache.T("alle {0} Sekunden", plan.Takt);
            var namen = leseplan.Namen(Sprache.T);
            // Only the number of reading areas is used, for the singular or plural wording in the
            // log line below.
            var bereiche = leseplan.Lesebereiche(feedWissen?.Feedzone).Count;
            RegieMelden(Sprache.T("K/D liest {0} ({1}): Spiel {2}, Name «{3}», Ereignisse {4}, Takt {5}, {6}.",
                Path.GetFileName(aufnahme),
                Kampfmoment.Zeitstempel(aufnahmeDauer),
                spiel.Length > 0 ? spiel : Sprache.T("unbekannt"),
                plan.Spielername.Length > 0 ? plan.Spielername : "—",
                namen.Count > 0 ? string.Join(", ", namen) : Sprache.T("keine"),
                taktText,
                feedWissen?.Feedzone is not null
                    ? Sprache.T(bereiche == 1 ? "Ausschnitt bekannt ({0} Bereich je Bild)" : "Ausschnitt bekannt ({0} Bereiche je Bild)", bereiche)
                    : Sprache.T("Ausschnitt wird gelernt")));
            var mitKillTod = feedWissen is null
                || leseplan.Namensfeed
                || KdGrund(spiel) is { } grund && (grund.Kill is not null || grund.Tod is not null);
            // The Progress instance is created on the UI thread, so its callback runs there and
            // may update the status text and the progress bar.
            var fortschritt = new Progress<Feedsuche.Fortschritt>(f =>
            {
                KdStandZeigen(Sprache.T("Liest den Feed … {0} von {1} — {2} Ereignisse", f.Sekunde, f.Dauer, f.Momente));
                KdFortschrittZeigen(f.Sekunde, f.Dauer, true, Sprache.T("{0} Ereignisse", f.Momente));
            });
            // Ein unterbrochener Lauf liest ab seinem gemerkten Stand weiter.
            var frueher = KdLesestand.Laden(aufnahme, "feed");
            if (frueher is not null)
                KdStandZeigen(Sprache.T("Liest weiter ab {0} — {1} Marken bis dahin …",
                    Kampfmoment.Zeitstempel(frueher.Bis), frueher.Momente.Count));
            // The search receives the saved state to resume from and a callback that stores each
            // newer state under "feed". A null zone lets it find the feed area on its own.
            var ergebnis = await Feedsuche.SuchenAsync(ffmpeg, aufnahme, plan.Spielername, plan, feedWissen?.Feedzone, arbeit,
                fortschritt, abbruch, artenWissen, frueher, s => KdLesestand.Speichern(aufnahme, "feed", s), leseplan);
            // This line is reached only after the search completes. On cancellation or an
            // exception it is skipped, and the saved state stays for «Weiterlesen».
            KdLesestand.Loeschen(aufnahme, "feed"); // gelesen — der angefangene Versuch ist nicht mehr nötig
            // A newly found zone is stored only when a game entry exists. Without a game it serves
            // this run only.
            if (ergebnis.ZoneNeu && feedWissen is not null && ergebnis.Zone is not null)
            {
                feedWissen.Feedzone = ergebnis.Zone;
                sammlung.Speichern(feedWissen);
                RegieMelden(Sprache.T("K/D «{0}»: Feed-Zone gelernt ({1:0.00}/{2:0.00}, {3:0.00}×{4:0.00} des Bildes).",
                    spiel, ergebnis.Zone.X, ergebnis.Zone.Y, ergebnis.Zone.Breite, ergebnis.Zone.Hoehe));
            }
            // A result Takt of 0 means key frames were read instead of a fixed interval, and the
            // log line names them that way.
            RegieMelden(Sprache.T("K/D Feed gelesen: {0} Momente aus {1} Bildern in {2} ({3}{4}).",
                ergebnis.Momente.Count, ergebnis.Bilder, Path.GetFileName(aufnahme),
                ergebnis.Takt == 0
                    ? Sprache.T("Schlüsselbilder")
                    : Sprache.T("Takt {0} s", ergebnis.Takt),
                ergebnis.Fehler > 0 ? Sprache.T(", {0} Bilder unlesbar", ergebnis.Fehler) : string.Empty));
            // The readings are kept in a field for KdMarkenSpeichern. A null list becomes an empty
            // one.
            _kdAblesungen = ergebnis.Ablesungen?.ToList() ?? new List<Ablesung>();
            var bilanz = Ablesung.Bilanz(_kdAblesungen, Sprache.T);
            if (bilanz.Length > 0)
                RegieMelden(Sprache.T("K/D abgelesen: {0}.", bilanz));
            // With no moments, existing readings are still saved. Without readings, the hint
            // depends on whether only an already-known zone was read, which points to resetting
            // the feed area.
            if (ergebnis.Momente.Count == 0)
            {
                if (bilanz.Length > 0)
                {
                    KdMarkenSpeichern();
                    KdStandZeigen(Sprache.T("Keine Marken — abgelesen: {0}.", bilanz));
                    return;
                }
                KdStandZeigen(feedWissen?.Feedzone is not null && !ergebnis.ZoneNeu
                    ? "Nichts gefunden — gelesen wurde nur der bekannte Ausschnitt. Steht der Feed woanders: 06 Erkennung → «Feed vergessen»."
                    : Sprache.T("Nichts gefunden — steht «{0}» genau so im Feed (06 Erkennung)? Sonst Takt Intensiv, oder Marken von Hand setzen.",
                        plan.Spielername.Length > 0 ? plan.Spielername : "—"));
                return;
            }
            KdFortschrittVerstecken();
            // The working folder is only cleared once moments were found. On the two empty-result
            // returns above the images remain until the next run clears them at its start.
            KdAufraeumen(arbeit);
            // If the measured duration differs from the editor's by more than a second, the editor
            // is reloaded with it first, keeping its moments and rounds. For example, 600.0
            // against 602.5 gives 2.5 > 1.0, so it reloads.
            if (Math.Abs(ergebnis.Dauer - aufnahmeDauer) > 1.0 && ergebnis.Dauer > 0)
                _kdEditor.Laden(aufnahme, ergebnis.Dauer, _kdEditor.Momente,
                    KdArten(spiel), _kdEditor.ErkannteRunden, KdGrund(spiel));
            _kdEditor.MomenteErsetzen(ergebnis.Momente);
            KdStandZeigen(Sprache.T("{0} Momente gefunden ({1}) — Ausschnitte setzen, dann «Videos bauen».",
                ergebnis.Momente.Count, KdBilanz(ergebnis.Momente, KdGrund(spiel))));
            Melden(Sprache.T("K/D: {0} Momente in {1}.", ergebnis.Momente.Count, Path.GetFileName(aufnahme)));
            // Auf Wunsch in einem Arbeitsgang: Marken, danach die Runden — zwei
            // Durchgänge durch den Feed.
            if (KdRundenMitsuchenHaken.IsChecked == true)
            {
                var gefunden = Sprache.T("{0} Momente", ergebnis.Momente.Count);
                if (feedWissen is not null)
                {
                    var w = KdRundenwoerter(feedWissen);
                    if (w is not null && w.Brauchbar)
                    {
                        var runden = await KdRundenLesenAsync(ffmpeg, aufnahme, w, arbeit, abbruch);
                        KdStandZeigen(gefunden + " · " + KdRundenStand(runden));
                        // Returning here skips the message about missing round words below.
                        return;
                    }
                }
                KdStandZeigen(Sprache.T("{0} · Runden: für «{1}» kennt der Rundenbeginn noch keine Wörter («Erkennung …»).", gefunden, spiel));
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation ends up here from either pass, and the saved states are shown instead
            // of an error.
            KdUnterbrochenMelden(aufnahme);
        }
        catch (Exception ex)
        {
            KdStandZeigen("Fehlgeschlagen.");
            Fehler(Sprache.T("Analyse"), ex);
        }
        finally
        {
            KdLaeuft(false);
            _kdAbbruch?.Dispose();
            _kdAbbruch = null;
        }
    }

    // Ein abgebrochener Durchgang ist kein Scheitern: sein Zwischenstand
    // steht im Fenster und ist gemerkt — «Weiterlesen» macht dort weiter.
    private void KdUnterbrochenMelden(string aufnahme)
    {
        // Both saved states are loaded. The feed state is only written into the editor if it still
        // shows the same recording, compared case-insensitively, because the selection may have
        // changed during the run.
        var feed = KdLesestand.Laden(aufnahme, "feed");
        var runden = KdLesestand.Laden(aufnahme, "runden");
        if (feed is not null && _kdEditor is not null
            && string.Equals(_kdEditor.Aufnahme, aufnahme, StringComparison.OrdinalIgnoreCase))
        {
            _kdAblesungen = feed.Ablesungen;
            _kdEditor.MomenteErsetzen(feed.Momente);
            KdMarkenSpeichern();
        }
        // The status lists whichever states exist. With neither, it just says the run was
        // interrupted.
        var teile = new List<string>();
        if (feed is not null)
            teile.Add(Sprache.T("Feed bis {0} gelesen ({1} Marken)",
                Kampfmoment.Zeitstempel(feed.Bis), feed.Momente.Count));
        if (runden is not null)
            teile.Add(Sprache.T("Runden bis {0}", Kampfmoment.Zeitstempel(runden.Bis)));
        KdStandZeigen(teile.Count == 0
            ? "Unterbrochen."
            : Sprache.T("Unterbrochen — {0}. «Weiterlesen» setzt dort fort.", string.Join(", ", teile)));
        Melden("K/D unterbrochen.");
        // Relabels the buttons so they offer to resume from the saved position.
        KdKnoepfeBeschriften();
    }

    // Die Knöpfe zeigen, ob ein gemerkter Lesestand weitergelesen wird.
    private void KdKnoepfeBeschriften()
    {
        // Returns early if the button or the editor is not there yet.
        if (KdKnopf is null || _kdEditor is null) return;
        var aufnahme = _kdEditor.Aufnahme;
        // An empty recording path means no state is looked up, so both buttons show their start
        // labels.
        var feed = aufnahme.Length > 0 ? KdLesestand.Laden(aufnahme, "feed") : null;
        var runden = aufnahme.Length > 0 ? KdLesestand.Laden(aufnahme, "runden") : null;
        KdKnopf.Content = feed is null
            ? "Feed lesen"
            : Sprache.T("Weiterlesen ab {0}", Kampfmoment.Zeitstempel(feed.Bis));
        KdRundenKnopf.Content = runden is null
            ? "Runden suchen"
            : Sprache.T("Runden weiter ab {0}", Kampfmoment.Zeitstempel(runden.Bis));
    }

    // «Runden suchen»: nur die Runden lesen, ohne die Highlightsuche laufen zu lassen.
    private async void KdRundenSuchen_Click(object? sender, RoutedEventArgs e)
    {
        if (_kdEditor is null || _kdEditor.Aufnahme.Length == 0)
        {
            Melden("Erst eine Aufnahme aus der Liste wählen.");
            return;
        }
        // Unlike Kd_Click, the busy check here comes before the ffmpeg lookup.
        if (_kdLaeuft) return;
        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null) { KdStandZeigen("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt»."); return; }
        if (!Feedleser.Verfuegbar)
        {
            KdStandZeigen("Texterkennung von Windows fehlt — Windows-Einstellungen → Sprache → Sprachoptionen → Texterkennung (OCR) hinzufügen, dann neu starten.");
            return;
        }
        var aufnahme = _kdEditor.Aufnahme;
        var termin = KdTermin(aufnahme);
        var spiel = termin?.Spiel.Trim() ?? string.Empty;
        // Round words belong to a game, so without a game there is nothing to search for.
        if (spiel.Length == 0)
        {
            KdStandZeigen("Zu dieser Aufnahme passt kein Termin mit Spiel — die Rundenwörter gehören zum Spiel.");
            return;
        }
        // Fuer only looks up existing knowledge, unlike Anlegen in Kd_Click, so this path creates
        // no new game entry. A null result ends with the message below.
        var wissen = KdSammlung().Fuer(spiel);
        var woerter = wissen is null ? null : KdRundenwoerter(wissen);
        if (woerter is null || !woerter.Brauchbar)
        {
            KdStandZeigen(Sprache.T("Für «{0}» kennt der Rundenbeginn noch keine Wörter — «Erkennung …».", spiel));
            return;
        }
        var arbeit = Path.Combine(KdArbeitsordner, Path.GetFileNameWithoutExtension(aufnahme));
        // Same pattern as in Kd_Click: a new token source per run, which finally disposes and
        // clears. The finally block here also hides the progress bar.
        _kdAbbruch = new CancellationTokenSource();
        try
        {
            KdLaeuft(true);
            KdStandZeigen(KdRundenStand(await KdRundenLesenAsync(ffmpeg, aufnahme, woerter, arbeit, _kdAbbruch.Token)));
        }
        catch (OperationCanceledException)
        {
            KdUnterbrochenMelden(aufnahme);
        }
        catch (Exception ex)
        {
            KdStandZeigen("Runden suchen fehlgeschlagen.");
            Fehler(Sprache.T("K/D Runden"), ex);
        }
        finally
        {
            KdLaeuft(false);
            KdFortschrittVerstecken();
            _kdAbbruch?.Dispose();
            _kdAbbruch = null;
        }
    }

    // Liest die Runden der Aufnahme; ein gemerkter Stand wird weitergeführt.
    private async Task<List<Runde>> KdRundenLesenAsync(string ffmpeg, string aufnahme,
        Rundenwoerter woerter, string arbeit, CancellationToken abbruch)
    {
        // The progress values are seconds, shown as timestamps. The empty label leaves the bar
        // without an extra text.
        var fortschritt = new Progress<(double Sekunde, double Dauer)>(f =>
        {
            KdStandZeigen(Sprache.T("Sucht die Runden … {0} von {1}",
                Kampfmoment.Zeitstempel(f.Sekunde), Kampfmoment.Zeitstempel(f.Dauer)));
            KdFortschrittZeigen(f.Sekunde, f.Dauer, true, "");
        });
        // A saved "runden" state makes the search resume, and the callback stores newer states
        // under the same key.
        var fruher = KdLesestand.Laden(aufnahme, "runden");
        var runden = await Rundensuche.SuchenAsync(ffmpeg, aufnahme, woerter, arbeit, fortschritt,
            abbruch, fruher, s => KdLesestand.Speichern(aufnahme, "runden", s));
        // The saved state is deleted only after a completed search. A cancellation skips this
        // line, and the rounds then reach the editor through neither this method nor
        // KdUnterbrochenMelden.
        KdLesestand.Loeschen(aufnahme, "runden");
        // The rounds go to the editor and are saved with the markers before the log line lists
        // each one as title and start–end, joined by " · ".
        _kdEditor?.RundenSetzen(runden);
        KdMarkenSpeichern();
        KdFortschrittVerstecken();
        RegieMelden(Sprache.T("K/D Runden in {0}: ", Path.GetFileName(aufnahme))
            + (runden.Count == 0 ? Sprache.T("keine.")
                : string.Join(" · ", runden.Select(r => $"{r.Titel} {Kampfmoment.Zeitstempel(r.Anfang)}–{Kampfmoment.Zeitstempel(r.Ende)}"))));
        return runden;
    }

    /// <summary>
    /// With no rounds, the status hints that the words may not match the screen. Otherwise the
    /// count comes first, for example "2 Runden: ", then each round's number, its map (or "?" when
    /// empty) and its start.
    /// </summary>
    private static string KdRundenStand(IReadOnlyList<Runde> runden) => runden.Count == 0
        ? Sprache.T("Keine Runde gefunden — stehen die Wörter so auf dem Bildschirm? «Erkennung …»")
        : Sprache.T(runden.Count == 1 ? "{0} Runde: " : "{0} Runden: ", runden.Count)
          + string.Join(" · ", runden.Select(r => $"{r.Nummer} {(r.Karte.Length > 0 ? r.Karte : "?")} {Kampfmoment.Zeitstempel(r.Anfang)}"));

    private void KdRundenMitsuchen_Click(object? sender, RoutedEventArgs e)
    {
        // The checkbox state is saved immediately, so the choice is kept for later runs.
        _einstellungen.KdRundenMitsuchen = KdRundenMitsuchenHaken.IsChecked == true;
        EinstellungenSichern();
    }

    // Eine Rundenbeginn- oder -endemarke von Hand: das Bild an der Stelle lesen
    // und die angehakten Zeilen als Rundenwörter des Spiels lernen.
    private async Task KdRundenbeispielAsync(Kampfmoment marke)
    {
        // The marker itself is already set. A busy run or a missing recording only means nothing
        // is learned, and the method returns silently.
        if (_kdEditor is null || _kdLaeuft || _kdEditor.Aufnahme.Length == 0)
            return;
        var aufnahme = _kdEditor.Aufnahme;
        var name = Sprache.T("{0} bei {1}", marke.Art == Momentart.Rundenbeginn ? Sprache.T("Rundenbeginn") : Sprache.T("Rundenende"), marke.Zeit);
        var termin = KdTermin(aufnahme);
        var spiel = termin?.Spiel.Trim() ?? string.Empty;
        if (spiel.Length == 0)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt — ohne Termin mit Spiel gibt es keine Rundenwörter zu lernen.", name));
            return;
        }
        // Each early exit says the marker is set and only explains why nothing could be learned
        // from the image.
        var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
        if (ffmpeg is null)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt — zum Lesen des Bildes fehlt ffmpeg (⚙ Nach der Sendung).", name));
            return;
        }
        if (!Feedleser.Verfuegbar)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt — die Texterkennung von Windows fehlt.", name));
            return;
        }
        List<Rundenmarkenbild> bilder;
        try
        {
            KdStandZeigen(Sprache.T("{0} — liest das Bild …", name));
            // The images around the marker's second are read into a shared "rundenmarke" folder
            // inside the working area.
            bilder = await Rundenlesen.LesenAsync(ffmpeg, aufnahme, marke.Sekunde,
                _kdEditor.Dauer, Path.Combine(KdArbeitsordner, "rundenmarke"));
        }
        catch (Exception ex)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt — das Bild liess sich nicht lesen: {1}", name, ex.Message));
            return;
        }
        // After the await, the editor may show another recording or the marker may be deleted.
        // Either case drops the result without a message.
        if (!string.Equals(_kdEditor.Aufnahme, aufnahme, StringComparison.OrdinalIgnoreCase)
            || !_kdEditor.Momente.Contains(marke))
            return; // inzwischen eine andere Aufnahme oder die Marke ist weg
        if (bilder.Count == 0)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt — an dieser Stelle kam kein Bild.", name));
            return;
        }

        Beispielsammlung sammlung;
        try
        {
            // If loading the collection fails, the error is reported and nothing is learned.
            sammlung = KdSammlung();
        }
        catch (Exception ex)
        {
            Fehler(Sprache.T("Analyse"), ex);
            return;
        }
        var wissen = sammlung.Anlegen(spiel);
        // Suggestions are built from the text lines of all images, the marker's kind and the
        // game's current round words.
        var vorschlaege = Rundenlesen.Vorschlaege(bilder.SelectMany(bild => bild.Zeilen), marke.Art, KdRundenwoerter(wissen));
        var v = Rundenbeispielfenster.Bauen(this, spiel, marke, Rundenbeispielfenster.BildLaden(bilder[0].Datei), vorschlaege);
        // Closing the dialog without confirming leaves only the marker set.
        if (v.Fenster.ShowDialog() != true)
        {
            KdStandZeigen(Sprache.T("{0} gesetzt.", name));
            return;
        }
        var wahl = v.Ergebnis();
        // Uebernehmen returns how many expressions were new. That number picks the singular or
        // plural status text below.
        var neu = Erkennungsmodell.Uebernehmen(wissen, wahl.Angehakt);
        var bildText = string.Empty;
        try
        {
            sammlung.Speichern(wissen);
            // A null result from RundenbildMerkenAsync is reported as the image having been there
            // already.
            if (wahl.BildMerken)
                bildText = await sammlung.RundenbildMerkenAsync(ffmpeg, aufnahme, spiel, marke.Art, marke.Sekunde) is null
                    ? Sprache.T(" · das Bild lag schon da")
                    : Sprache.T(" · Bild gemerkt");
        }
        catch (Exception ex)
        {
            Fehler(Sprache.T("Analyse"), ex);
            return;
        }
        // A round end takes its outcome from the checked lines if one is found. A round start
        // takes its map name from the first image's text and the begin words just learned.
        if (marke.Art == Momentart.Rundenende)
        {
            var ausgang = Rundenlesen.Ausgang(wahl.Angehakt);
            if (!string.IsNullOrEmpty(ausgang)) marke.Ausgang = ausgang;
        }
        if (marke.Art == Momentart.Rundenbeginn)
        {
            var karte = Rundensuche.Kartenname(bilder[0].Text, KdRundenwoerter(wissen).Beginn);
            if (karte is not null) marke.Karte = karte;
        }
        // The rounds are only recalculated if the marker is still in the editor.
        if (_kdEditor.Momente.Contains(marke))
            _kdEditor.RundenNeuBerechnen();
        // Each checked line appears in the log with the kind it was assigned, for example "text →
        // Rundenbeginn".
        var abgehakt = string.Join(", ", wahl.Angehakt.Select(x => $"{x.Text} → {Sprache.T(x.Zuordnung.ToString())}"));
        KdStandZeigen(Sprache.T(neu == 1
            ? "{0} · {1} Ausdruck für «{2}» gelernt{3}."
            : "{0} · {1} Ausdrücke für «{2}» gelernt{3}.", name, neu, spiel, bildText));
        RegieMelden(Sprache.T("K/D «{0}»: {1} von Hand — Rundenwörter {2} ({3} neu){4}.",
            spiel, name, abgehakt.Length > 0 ? abgehakt : Sprache.T("keine"), neu, bildText));
    }
}
