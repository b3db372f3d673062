using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Planung;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using WinForms = System.Windows.Forms;
using Wpf = System.Windows;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sucht für einen geplanten Termin ein Bild (Wochenplan-Eintrag oder
    /// Serie), erzeugt es bei Bedarf einmal, merkt es dort und setzt es am
    /// Termin. Liefert false, wenn für den Termin kein Bild vorgesehen ist.
    /// </summary>
    private async Task<bool> BildFuerTerminAsync(Streamtermin t)
    {
        if (!t.Geplant) return false;

        Func<string>? get = null;
        Action<string>? set = null;
        Func<Task<string?>>? serie = null;
        string art;
        if (t.Herkunft == "wochenplan")
        {
            string[] teile = t.HerkunftKennung.Split('/');
            Wochenplan? wp = Planung.Wochenplaene.FirstOrDefault(w => w.Kennung == teile[0]);
            // A source id without a "/" part never matches an entry, so the appointment gets no
            // picture.
            Wocheneintrag? eintrag = wp?.Eintraege.FirstOrDefault(e => teile.Length > 1 && e.Kennung == teile[1]);
            if (eintrag is null) return false;
            art = eintrag.Bildwahl.Length > 0 ? eintrag.Bildwahl : Planung.Regeln.Bildwahl;
            get = () => eintrag.Bild;
            set = pfad => eintrag.Bild = pfad;
        }
        else
        {
        (Serie, Serienlauf)? s = Planungslauf.SerieVon(Planung, t);
        if (s is null) return false;

        // Order of choice: the series' own setting, then "strecke" if the run has a non-blank
        // route, then the global rule.
        art = s.Value.Item1.Bildwahl.Length > 0 ? s.Value.Item1.Bildwahl
            : s.Value.Item2.Strecke.Trim().Length > 0 ? "strecke" : Planung.Regeln.Bildwahl;

        get = () => s.Value.Item1.Bild;
        set = pfad => s.Value.Item1.Bild = pfad;
        serie = () => s.Value.Item1.Rezept.Trim().Length > 0
            ? JimengClient.BildErzeugenNachRezeptAsync(s.Value.Item1.Rezept)
            : SerienbildErzeugenAsync(s.Value.Item1, s.Value.Item2, t);
        }
        // Appointments set to "ki" are left alone here and report false, like those without any
        // picture source.
        if (art == "ki") return false;

        string? pfadNeu = null;
        // A series picture is only tried for "strecke"; a failure is reported and falls through to
        // the stored preview or a new generation.
        if (art == "strecke" && serie is not null)
        {
            try { pfadNeu = await serie(); }
            catch (Exception ex) { Melden(Sprache.T("Serienbild für «{0}»: {1}", t.Titel, ex.Message)); }
        }

        if (pfadNeu is null)
        {
            string vorschau = get?.Invoke() ?? string.Empty;
            // A stored path is reused only if the file still exists; otherwise a new picture is
            // generated and replaces it.
            if (vorschau.Trim().Length > 0 && File.Exists(vorschau))
                pfadNeu = vorschau;
        }

        if (pfadNeu is null && ThumbnailMoeglich)
        {
            Melden(Sprache.T("Bild für «{0}» wird einmal erzeugt — es gilt dann für alle Folgen …", t.Titel));
            try
            {
                pfadNeu = await ThumbnailErzeugenAsync(t);
                // The generated path is stored on the weekly entry or series before saving, so
                // later episodes reuse it instead of generating again.
                set?.Invoke(pfadNeu);
                PlanungSpeichern();
            }
            catch (Exception ex)
            {
                Melden(Sprache.T("Bild für «{0}»: {1}", t.Titel, ex.Message));
                // A failed generation still returns true: a picture was intended for this
                // appointment, so callers should not treat it as having none.
                return true;
            }
        }

        if (pfadNeu is null) return true;

        // The freshly stored copy of the appointment is preferred over the passed object, so a
        // picture already set there is never overwritten; only when no stored match exists is the
        // passed object itself updated.
        Streamtermin ziel = _datenbank.Streams().FirstOrDefault(x => x.Kennung == t.Kennung) ?? t;
        if (ziel.HatBild) return true;
        ziel.Bild = pfadNeu;
        _datenbank.StreamSpeichern(ziel);
        StreamsLaden();
        RegieTermineLaden();
        return true;
    }

    /// <summary>
    /// Verarbeitet ein Ereignis aus OBS (Szenen, Quellen, Profil,
    /// Stream, Aufnahme, Clips).
    /// </summary>
    private async void ObsEreignis(string art, JsonElement daten)
    {
        try
        {
            switch (art)
            {
                case "CurrentProgramSceneChanged":
                {
                    _aktiveSzene = daten.GetProperty("sceneName").GetString() ?? string.Empty;
                    ProgrammSzeneMerken(_aktiveSzene);
                    // Each row is replaced rather than changed so the list shows the new active
                    // flag; iterating over a copy keeps the replacement from disturbing the loop.
                    foreach (SzeneZeile zeile in _szenen.ToList())
                    {
                        int index = _szenen.IndexOf(zeile);
                        _szenen[index] = new SzeneZeile(zeile.Szene, zeile.Name == _aktiveSzene);
                    }
                    SzenenListe.SelectedItem = _szenen.FirstOrDefault(z => z.Name == _aktiveSzene);
                    await RegieQuellenLadenAsync();
                    await OverlayObsStandAsync();
                    RegieKnoepfeZeigen();
                    break;
                }
                case "SceneListChanged":
                case "SceneItemCreated":
                case "SceneItemRemoved":
                case "SceneItemListReindexed":
                {
                    // While OBS is still building, reloads are only flagged and left to the timer,
                    // so a burst of events causes one reload instead of many.
                    if (ObsBautGerade)
                    {
                        _nachladenSzenen = true;
                        if (!_nachladenTakt.IsEnabled)
                            _nachladenTakt.Start();
                        break;
                    }
                    await RegieSzenenLadenAsync();
                    break;
                }
                case "SceneItemEnableStateChanged":
                case "InputMuteStateChanged":
                case "InputVolumeChanged":
                case "InputCreated":
                case "InputRemoved":
                {
                    // Source changes always go through the timer; starting it only when stopped
                    // keeps pending reloads from being postponed again by each new event.
                    _nachladenQuellen = true;
                    if (!_nachladenTakt.IsEnabled)
                        _nachladenTakt.Start();
                    break;
                }
                case "CurrentProfileChanged":
                case "CurrentSceneCollectionChanged":
                {
                    RegieMelden(art == "CurrentProfileChanged"
                        ? daten.TryGetProperty("profileName", out JsonElement profil)
                            ? Sprache.T("OBS: Profil gewechselt zu «{0}».", profil.GetString())
                            : Sprache.T("OBS: Profil gewechselt.")
                        : daten.TryGetProperty("sceneCollectionName", out JsonElement sammlung)
                            ? Sprache.T("OBS: Szenensammlung gewechselt zu «{0}».", sammlung.GetString())
                            : Sprache.T("OBS: Szenensammlung gewechselt."));
                    // Stop then Start restarts the quiet period, so repeated switches reload once
                    // after the last one.
                    _sammlungRuheTakt.Stop();
                    _sammlungRuheTakt.Start();
                    break;
                }
                case "MediaInputPlaybackEnded":
                {
                    if (daten.TryGetProperty("inputName", out JsonElement eingabe))
                    {
                        string? name = eingabe.GetString();
                        if (name is not null && name.Length > 0)
                            await VideoZuEndeAsync(name);
                    }
                    break;
                }
                case "StreamStateChanged":
                {
                    string? zustand = daten.TryGetProperty("outputState", out JsonElement ausgabe) ? ausgabe.GetString() : null;
                    if (zustand == "OBS_WEBSOCKET_OUTPUT_STOPPED")
                    {
                        Streamtermin? sendung = _sendung;
                        // A stop counts as a broken stream only during a live broadcast that is
                        // not recording-only and not being ended on purpose; the flag keeps the
                        // warning from being shown twice.
                        if (sendung is not null && !sendung.NurAufnahme && !_abschlussLaeuft && !_endeLaeuft && !_ablaufLaeuft && !_streamAbgebrochen)
                        {
                            _streamAbgebrochen = true;
                            RegieMelden("⚠ Stream abgebrochen — OBS hat den Stream beendet. START nimmt ihn wieder auf (ohne Vorspann), ENDE beendet die Sendung.");
                            Melden("⚠ Stream abgebrochen — START nimmt ihn wieder auf.");
                        }
                    }
                    await RegieStandAsync();
                    break;
                }
                case "RecordStateChanged":
                {
                    string? zustand = daten.TryGetProperty("outputState", out JsonElement ausgabe) ? ausgabe.GetString() : null;
                    if (zustand == "OBS_WEBSOCKET_OUTPUT_STARTED")
                        AufnahmeGestartet();
                    if (zustand == "OBS_WEBSOCKET_OUTPUT_STOPPED" && daten.TryGetProperty("outputPath", out JsonElement pfadWert) && pfadWert.ValueKind == JsonValueKind.String)
                    {
                        string? pfad = pfadWert.GetString();
                        if (pfad is not null && pfad.Length > 0)
                            AufnahmeGestopptAsync(pfad);
                    }
                    await RegieStandAsync();
                    break;
                }
                case "ReplayBufferSaved":
                {
                    string? pfad = daten.TryGetProperty("savedReplayPath", out JsonElement gesichert) ? gesichert.GetString() : null;
                    // Resetting this time marks that no clip is being saved any more.
                    _clipUnterwegsSeit = DateTime.MinValue;
                    RegieMelden(Sprache.T("Clip gesichert: {0}", pfad ?? Sprache.T("(Pfad unbekannt)")));
                    if (pfad is not null && pfad.Length > 0)
                        ClipInOrdnerUndAufnehmenAsync(pfad);
                    Melden("Clip gesichert — bewerten und freigeben im Schritt «04 Danach».");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so any error is reported here; otherwise it would be lost
            // or bring down the app.
            RegieMelden(Sprache.T("Ereignis {0}: {1}", art, ex.Message));
        }
    }

    /// <summary>
    /// Entfernt einen Termin aus den Zeitplänen von Twitch, YouTube und
    /// Discord, soweit dort angemeldet.
    /// </summary>
    private async Task AusZeitplaenenEntfernenAsync(Streamtermin termin)
    {
        IZeitplanziel[] ziele = [Twitch, YouTubeFuerTermin(termin), Discord];
        // Only targets holding an entry for this appointment are asked; a target not signed in is
        // skipped without a message.
        foreach (IZeitplanziel ziel in ziele.Where(z => z.Kennung(termin).Length > 0))
        {
            if (!ziel.Angemeldet) continue;
            try
            {
                await Task.Run(() => ziel.LoeschenAsync(ziel.Kennung(termin), default));
            }
            catch (Exception ex)
            {
                // A failure at one target is reported and the others are still tried.
                RegieMelden(Sprache.T("Plan: «{0}» bei {1} nicht entfernt — {2}", termin.Titel, ziel.Name, ex.Message));
            }
        }
    }

    public static async Task<List<string>> AufnahmegeraeteListeAsync()
    {
        // Kameras über Windows, dazu die DirectShow-Kameras.
        List<string> liste = [];
        Windows.Devices.Enumeration.DeviceInformationCollection geraete
            = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
        // Devices seen both by Windows and by DirectShow appear twice, since the two lists are
        // joined without removing duplicates.
        liste.AddRange(geraete.Select(g => g.Name));
        liste.AddRange(DirectShowKameras());
        return liste;
    }

    /// <summary>
    /// Setzt für die kommenden Termine das Vorschaubild bei YouTube.
    /// </summary>
    private async Task YouTubeVorschaubilderSetzenAsync(IEnumerable<Streamtermin> termine, DateTime jetzt)
    {
        // Only appointments with a picture and a start after the given time are sent; past ones
        // are skipped.
        foreach (Streamtermin t in termine.Where(x => x.HatBild && x.Beginn > jetzt))
        {
            var youtube = YouTubeFuerTermin(t);
            if (!youtube.Angemeldet) continue;
            try
            {
                // The picture is first prepared into the "vorschaubilder" storage location and
                // that prepared file is uploaded.
                string bild = Sendezentrale.YouTube.Vorschaubild.FuerYouTube(t.Bild, Sendezentrale.Storage.Ablage.Datei("vorschaubilder"));
                await Task.Run(() => youtube.VorschaubildSetzenAsync(youtube.Kennung(t), bild));
                RegieMelden(Sprache.T("YouTube: Vorschaubild für «{0}» gesetzt.", t.Titel));
            }
            catch (Exception ex)
            {
                RegieMelden(Sprache.T("YouTube-Vorschaubild «{0}»: {1}", t.Titel, ex.Message));
            }
        }
    }
}
