using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Streams;
namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Grabs one frame 0.5 s into the file as a 480-pixel-wide PNG and reads the clip length from
    /// the FFmpeg log. The image is null when no frame was written, and the length is null when the
    /// log has no readable duration.
    /// </summary>
    static async Task<Standbild> StandbildHolenAsync(string ffmpeg, string datei, string schluessel)
    {
        // Die erste Sekunde ist fast immer schwarz — bei 0,5 s zeigt sich das Bild schon.
        string ordner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sendezentrale-videobilder");
        System.IO.Directory.CreateDirectory(ordner);
        // The file name is the first 16 hex characters of the SHA-1 of the key, so the same key
        // always maps to the same PNG, and "-y" overwrites it on the next run.
        string name = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(schluessel))).Substring(0, 16) + ".png";
        string ziel = System.IO.Path.Combine(ordner, name);
        var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // Placing "-ss" before "-i" makes FFmpeg seek in the input rather than decode up to the
        // position. "scale=480:-2" keeps the aspect ratio and rounds the height to an even number.
        foreach (string argument in new[] { "-y", "-hide_banner", "-ss", "0.5", "-i", datei, "-frames:v", "1", "-vf", "scale=480:-2", ziel })
            psi.ArgumentList.Add(argument);
        using var prozess = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg liess sich nicht starten.");
        // Both streams are drained while the process runs. Otherwise a full pipe buffer could
        // block FFmpeg before it exits.
        Task<string> meldung = prozess.StandardError.ReadToEndAsync();
        _ = prozess.StandardOutput.ReadToEndAsync();
        using (var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            // After 20 seconds the process is killed, and the method goes on with whatever has
            // been written so far.
            try { await prozess.WaitForExitAsync(zeit.Token); }
            catch (OperationCanceledException) { try { prozess.Kill(); } catch { } }
        }
        TimeSpan? dauer = null;
        string ausgabe = await meldung;
        // FFmpeg writes "Duration: hh:mm:ss.ff" to stderr. The offset 10 is the length of
        // "Duration: ", and at most 11 characters are parsed, for example "00:03:12.48". Math.Min
        // keeps Substring inside a log that ends early.
        int i = ausgabe.IndexOf("Duration: ", StringComparison.Ordinal);
        if (i >= 0 && TimeSpan.TryParse(ausgabe.Substring(i + 10, Math.Min(11, ausgabe.Length - i - 10)), CultureInfo.InvariantCulture, out var d)) dauer = d;
        BitmapImage? bild = null;
        if (File.Exists(ziel))
        {
            bild = new BitmapImage();
            // Ohne CacheOption=OnLoad hält BitmapImage die Datei offen: der Neubau kann sie dann nicht
            // mehr ersetzen.
            bild.BeginInit();
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.UriSource = new Uri(ziel);
            bild.EndInit();
            // Freeze makes the bitmap usable from threads other than the one that loaded it.
            bild.Freeze();
        }
        return new Standbild(bild, dauer);
    }

    /// <summary>
    /// An empty or whitespace-only setting falls back to "SZ_", so generated source names always
    /// carry a prefix.
    /// </summary>
    private string Quellenvorsilbe => _einstellungen.Videoquellenvorsilbe.Trim().Length > 0 ? _einstellungen.Videoquellenvorsilbe.Trim() : "SZ_";

    /// <summary>
    /// A relative name is resolved under the streaming folder. An empty name yields an empty path,
    /// which File.Exists later rejects.
    /// </summary>
    private string Streamingdatei(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return string.Empty;
        return Path.IsPathRooted(name) ? name : Path.Combine(_einstellungen.StreamingOrdner.Trim(), name);
    }

    /// <summary>
    /// Creates or updates the image, video and music sources of every style, or only of the styles
    /// matching nurStil, and returns how many sources were touched. The method returns 0 with no
    /// OBS connection.
    /// </summary>
    private async Task<int> VideoquellenBauenAsync(Overlaydesign design, CancellationToken ct, string? nurStil = null)
    {
        if (_obs == null) return 0;
        var (breite, hoehe) = await _obs.LeinwandAsync(ct);
        var eingaenge = await _obs.EingaengeAsync(ct);
        var obsSzenen = (await _obs.SzenenAsync(ct)).Item2;
        var szenen = new HashSet<string>(obsSzenen.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        int angefasst = 0;
        // The set of design sources is refreshed first because SzeneOrdnenAsync below sorts
        // against it.
        _designquellen = Sammlungsbau.Designquellen(Sammlungsbau.Planen(string.Empty, _einstellungen, design, eingaenge), design);
        var alle = AlleStile;
        var stile = (nurStil ?? string.Empty).Trim().Length > 0 ? alle.Where(s => StilPasst(s, nurStil!)).ToList() : alle;
        foreach (var stil in stile)
        {
            string marke = stil.Quellenmarke;
            if (marke.Length == 0)
            {
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("Stil «{0}»: keine Videoquellen-Kennung — Quellen werden nicht gebaut.", stil.Name));
                continue;
            }
            // The start scene gets the intro video together with the start end image, while the
            // intro scene gets the same video without an image. Only the pause video loops.
            var plan = new List<(string, string, string, bool, string)>();
            VideoquelleVormerken(plan, design, "start", "intro", stil.Startvideo, false, stil.Startschlussbild);
            VideoquelleVormerken(plan, design, "intro", "intro", stil.Startvideo, false, string.Empty);
            VideoquelleVormerken(plan, design, "pause", "pause", stil.Pausenvideo, true, string.Empty);
            VideoquelleVormerken(plan, design, "ende", "outro", stil.Endvideo, false, stil.Endschlussbild);
            foreach (var (szeneRoh, rolle, videoRoh, schleife, bildRoh) in plan)
            {
                string szene = szeneRoh.Trim();
                if (szene.Length == 0) continue;
                if (!szenen.Contains(szene))
                {
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Stil «{0}»: Szene «{1}» gibt es in OBS nicht — Quellen dafür übersprungen.", stil.Name, szene));
                    continue;
                }
                // The image is laid at index 0 and the video at index 1 when an image exists, so
                // the video ends up above the image.
                if (bildRoh.Trim().Length > 0
                    && await QuelleSicherstellenAsync(szene, Quellenvorsilbe + rolle + "_bild" + marke, Streamingdatei(bildRoh), null, 0, breite, hoehe, eingaenge, ct))
                    angefasst++;
                if (videoRoh.Trim().Length > 0
                    && await QuelleSicherstellenAsync(szene, Quellenvorsilbe + rolle + marke, Streamingdatei(videoRoh), schleife, bildRoh.Trim().Length > 0 ? 1 : 0, breite, hoehe, eingaenge, ct))
                    angefasst++;
                // Sorting happens once per scene after both sources are in place, so it sees the
                // final set.
                await SzeneOrdnenAsync(szene, ct);
            }
            angefasst += await MusikquellenBauenAsync(design, stil, szenen, breite, hoehe, eingaenge, ct);
        }
        return angefasst;
    }

    /// <summary>Ob der Stil der gesuchte ist: gleicher Name, Gross- und Kleinschreibung egal.</summary>
    private static bool StilPasst(Stil s, string name)
        => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merkt eine Videoquelle (Szene, Rolle, Video, Schleife, Schlussbild) für jede Szene des
    /// Designs mit der Szenenrolle vor; eine Rolle ohne Szene merkt nichts vor.
    /// </summary>
    private static void VideoquelleVormerken(List<(string, string, string, bool, string)> plan, Overlaydesign design,
        string szenenrolle, string rolle, string video, bool schleife, string bild)
    {
        foreach (string szene in Szenenauskunft.AlleFuerRolle(design, szenenrolle))
            plan.Add((szene, rolle, video, schleife, bild));
    }

    /// <summary>
    /// A music file is laid into every scene whose role matches. "start" music covers both the
    /// "bild" and "start" roles, and Distinct keeps a scene from being handled twice.
    /// </summary>
    private async Task<int> MusikquellenBauenAsync(Overlaydesign design, Stil stil, HashSet<string> szenen, int breite, int hoehe, List<(string, string)> eingaenge, CancellationToken ct)
    {
        int angefasst = 0;
        string marke = stil.Quellenmarke;
        var musik = new (string, string, string[])[]
        {
            ("start", stil.Startmusik, new[] { "bild", "start" }),
            ("pause", stil.Pausenmusik, new[] { "pause" }),
            ("ende", stil.Endmusik, new[] { "ende" }),
        };
        foreach (var (rolle, datei, szenenrollen) in musik)
        {
            if (datei.Trim().Length == 0) continue;
            string name = Tonweg.Musikquelle(Quellenvorsilbe, rolle, marke);
            bool gelegt = false;
            var zielszenen = szenenrollen
                .SelectMany(r => Szenenauskunft.AlleFuerRolle(design, r))
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string szene in zielszenen)
            {
                if (!szenen.Contains(szene))
                {
                    RegieMelden(Sendezentrale.Sprachen.Sprache.T("Stil «{0}»: Szene «{1}» gibt es in OBS nicht — Musik dafür übersprungen.", stil.Name, szene));
                }
                else if (await QuelleSicherstellenAsync(szene, name, Musikdatei(datei), true, 0, breite, hoehe, eingaenge, ct))
                {
                    angefasst++;
                    gelegt = true;
                }
            }
            // Tracks and level are only set when the source was actually laid into at least one
            // scene.
            if (!gelegt) continue;
            try
            {
                await _obs!.SpurenAsync(name, Tonweg.Spuren(name, _einstellungen, design, _einstellungen.Qualitaet.SpurenJeQuelle), ct);
                await _obs.PegelAsync(name, stil.Musikpegel, ct);
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("Musik {0}: {1:0} dB, Spuren {2}.", name, stil.Musikpegel,
                    string.Join("+", Tonweg.Spuren(name, _einstellungen, design, _einstellungen.Qualitaet.SpurenJeQuelle))));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("Musik {0}: Spuren/Pegel nicht gesetzt — {1}", name, ex.Message));
            }
        }
        return angefasst;
    }

    /// <summary>
    /// Skips all OBS calls when the order already matches. Otherwise it assigns indices starting
    /// with the last wanted source at 0, so the first entry of the wanted list ends up on top.
    /// </summary>
    private async Task SzeneOrdnenAsync(string szene, CancellationToken ct, IReadOnlySet<string>? designquellen = null)
    {
        if (_obs == null) return;
        var quellen = await _obs.QuellenAsync(szene, ct);
        // Precedence for the design sources: the argument, then the cached set from the last
        // build, then the set derived from the open collection.
        designquellen ??= _designquellen ?? DesignquellenDerOffenenSammlung();
        var gewuenscht = Sammlungsbau.Ordnen<Quelle>(quellen, q => q.Name, q => q.Art, Quellenvorsilbe, designquellen);
        if (gewuenscht.Select(q => q.Kennung).SequenceEqual(quellen.Select(q => q.Kennung))) return;
        for (int i = 0; i < gewuenscht.Count; i++)
            await _obs.QuelleIndexAsync(szene, gewuenscht[gewuenscht.Count - 1 - i].Kennung, i, ct);
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Szene «{0}»: Reihenfolge gesetzt — Overlay oben, dann Design, dann Video, dann Bild, Altes unten ({1}).",
            szene, string.Join(" › ", gewuenscht.Select(q => q.Name))));
    }

    /// <summary>
    /// Uses the broadcast's design or the one whose scene collection is open. Without either, it
    /// returns an empty set, and no source then counts as a design source.
    /// </summary>
    private IReadOnlySet<string> DesignquellenDerOffenenSammlung()
    {
        var design = DesignFuer(_sendung) ?? Designs.FirstOrDefault(d =>
            d.Szenensammlung.Trim().Length > 0 && string.Equals(d.Szenensammlung.Trim(), _sammlungAktiv, StringComparison.OrdinalIgnoreCase));
        if (design != null)
            return Sammlungsbau.Designquellen(Sammlungsbau.Planen(string.Empty, _einstellungen, design, Array.Empty<(string, string)>()), design);
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private async Task<bool> QuelleSicherstellenAsync(string szene, string name, string datei, bool? schleife, int index, int breite, int hoehe, List<(string, string)> eingaenge, CancellationToken ct)
    {
        if (!File.Exists(datei))
        {
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("Quelle {0}: Datei fehlt — {1}", name, datei));
            return false;
        }
        // A name match ignoring case but differing in case or kind is removed and recreated, since
        // OBS would otherwise keep the old name or kind. The list is copied with ToList because
        // entries are removed during the loop.
        foreach (var (alt, art) in eingaenge.Where(e => string.Equals(e.Item1, name, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // A non-null schleife means a media source, and null means an image source.
            string sollArt = schleife.HasValue ? "ffmpeg_source" : "image_source";
            if (!string.Equals(alt, name, StringComparison.Ordinal) || !string.Equals(art, sollArt, StringComparison.Ordinal))
            {
                await _obs!.EingangEntfernenAsync(alt, ct);
                eingaenge.Remove((alt, art));
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("Quelle «{0}» ({1}) entfernt — wird als «{2}» neu angelegt.", alt, art, name));
            }
        }
        bool vorhanden = eingaenge.Any(e => string.Equals(e.Item1, name, StringComparison.Ordinal));
        if (vorhanden)
        {
            if (schleife.HasValue) await _obs!.MedienQuelleSetzenAsync(name, datei, schleife.Value, ct);
            else await _obs!.BildQuelleSetzenAsync(szene, name, datei, ct);
            if (!await _obs.QuelleLiegtInAsync(szene, name, ct))
                await _obs.QuelleInSzeneLegenAsync(szene, name, ct);
        }
        else
        {
            if (schleife.HasValue) await _obs!.MedienQuelleAnlegenAsync(szene, name, datei, schleife.Value, ct);
            else await _obs!.BildQuelleAnlegenAsync(szene, name, datei, ct);
            // The shared list is updated so later calls in the same build see the new input and do
            // not create it twice.
            eingaenge.Add((name, schleife.HasValue ? "ffmpeg_source" : "image_source"));
        }
        await _obs.QuelleAufLeinwandAsync(szene, name, breite, hoehe, ct, false);
        await _obs.QuelleReihenfolgeAsync(szene, name, index, ct);
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Szene «{0}»: {1} → {2}{3}{4}.", szene, name, Path.GetFileName(datei),
            schleife == true ? Sendezentrale.Sprachen.Sprache.T(" (Schleife)") : string.Empty,
            vorhanden ? Sendezentrale.Sprachen.Sprache.T(" nachgezogen") : Sendezentrale.Sprachen.Sprache.T(" angelegt")));
        return true;
    }

    /// <summary>
    /// Keeps only the last distinct program scene as the previous one. Empty names and repeats are
    /// ignored, so the previous scene is never the current one.
    /// </summary>
    private void ProgrammSzeneMerken(string neu)
    {
        if (neu.Length == 0 || string.Equals(neu, _programmSzene, StringComparison.Ordinal)) return;
        _programmSzeneVorher = _programmSzene;
        _programmSzene = neu;
    }

    /// <summary>
    /// Switches away after a non-looping video with a target scene ends, but only if the current
    /// scene is one of the element's scenes.
    /// </summary>
    private async Task VideoZuEndeAsync(string quelle)
    {
        if (_obs?.Verbunden != true || quelle.Trim().Length == 0) return;
        var design = DesignFuer(_sendung ?? RegieGewaehlterTermin) ?? OverlayGewaehlt;
        if (design == null) return;
        var element = Videoelemente.ZurQuelle(design, quelle);
        if (element == null || element.Schleife || element.ZielSzene.Trim().Length == 0) return;
        var aktiv = design.Szenen.FirstOrDefault(s => string.Equals(s.Name.Trim(), _aktiveSzene, StringComparison.OrdinalIgnoreCase));
        if (aktiv == null || !element.Szenen.Contains(aktiv.Kennung, StringComparer.OrdinalIgnoreCase)) return;
        // While an insert is running in the active scene, "previous" refers to the scene saved
        // with the insert rather than the last program scene.
        string vorher = _einblendungLaeuft is { } einblendung && Gleich(_aktiveSzene, einblendung.Item1.Name.Trim())
            ? einblendung.Item2
            : _programmSzeneVorher;
        string? ziel = Videoelemente.Zielname(design, element, vorher);
        // A target equal to the current scene needs no switch. Only a missing target is reported.
        if (ziel == null || string.Equals(ziel, _aktiveSzene, StringComparison.OrdinalIgnoreCase))
        {
            if (ziel == null)
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("«{0}» ist zu Ende — die Ziel-Szene gibt es im Design nicht mehr, es bleibt bei «{1}».", quelle, _aktiveSzene));
            return;
        }
        try
        {
            // The default token is used, so these calls cannot be cancelled.
            if (!await _obs.SzeneExistiertAsync(ziel, default))
            {
                RegieMelden(Sendezentrale.Sprachen.Sprache.T("«{0}» ist zu Ende — die Ziel-Szene «{1}» gibt es in OBS nicht («Erstellen» in «01 Design» legt sie an).", quelle, ziel));
                return;
            }
            await _obs.SzeneSetzenAsync(ziel, default);
            _aktiveSzene = ziel;
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("«{0}» ist zu Ende — Szene: {1}.", quelle, ziel));
        }
        catch (Exception ex)
        {
            RegieMelden(Sendezentrale.Sprachen.Sprache.T("Nach «{0}» auf «{1}» schalten: {2}", quelle, ziel, ex.Message));
        }
    }

    /// <summary>
    /// Clamped to 0 to 3600 seconds.
    /// </summary>
    private TimeSpan ObsVorlauf => TimeSpan.FromSeconds(Math.Clamp(_einstellungen.ObsVorlaufSekunden, 0, 3600));

    private async Task ObsVorbereitenAsync(Streamtermin t)
    {
        // Runs only when no preparation, no running sequence and no broadcast is active.
        if (_vorbereitungLaeuft || _ablaufLaeuft || _sendung != null) return;
        _vorbereitungLaeuft = true;
        var start = Sendeplan.Startzeit(t, Vorlauf);
        var kartenprobleme = new List<string>();
        RegieMelden(Sendezentrale.Sprachen.Sprache.T("=== VORBEREITUNG «{0}» — auf Sendung um {1:HH:mm:ss} ===", t.Titel, start));
        Schritt(Sendezentrale.Sprachen.Sprache.T("Vorbereitung für «{0}»: OBS starten und prüfen …", t.Titel));
        // The whole check gets three minutes. Only a cancellation from this timeout is reported as
        // "no answer"; other exceptions are collected as problems.
        using var abbruch = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var schluss = abbruch.Token;
        try
        {
            string soll = DesignFuer(t)?.Szenensammlung.Trim() ?? string.Empty;
            await ObsSicherstellenAsync(schluss, soll);
            await ObsProfilFuerTerminAsync(t, schluss);
            var design = DesignFuer(t);
            if (design != null)
            {
                await SammlungFuerDesignAsync(design, schluss);
                if (soll.Length == 0)
                {
                    kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("das Design «{0}» hat keine Szenensammlung — in «01 Design» erstellen",
                        design.Name));
                }
                else if (_obs != null)
                {
                    var offen = await _obs.SzenensammlungenAsync(schluss);
                    if (string.Equals(offen.Item1, soll, StringComparison.OrdinalIgnoreCase))
                        RegieMelden(Sendezentrale.Sprachen.Sprache.T("Szenensammlung «{0}» ist offen.", soll));
                    else
                        kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("OBS steht auf der Sammlung «{0}» statt «{1}»",
                            offen.Item1, soll));
                }
            }
            else
            {
                kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("kein Design zu «{0}» — das Overlay fehlt", t.Spiel));
            }

            var stil = StilFuer(t);
            var obsStil = await StilAnObsAsync(stil, schluss);
            if (obsStil.Liveszene.Trim().Length == 0)
                kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("die Live-Szene «{0}» fehlt in OBS", stil.Liveszene.Trim()));
            if (stil.Startszene.Trim().Length > 0 && obsStil.Startszene.Trim().Length == 0)
                kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("die Startszene «{0}» fehlt in OBS", stil.Startszene.Trim()));

            // Der Overlay-Server muss vor der Sendung stehen, sonst fehlt jede Schrift in OBS.
            if (!OverlayServerSicherstellen())
                kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("der Overlay-Server läuft nicht"));
        }
        catch (OperationCanceledException) when (schluss.IsCancellationRequested)
        {
            kartenprobleme.Add(Sendezentrale.Sprachen.Sprache.T("OBS hat in drei Minuten nicht geantwortet"));
        }
        catch (Exception ex)
        {
            kartenprobleme.Add(ex.Message);
        }
        finally { _vorbereitungLaeuft = false; RegieKnoepfeZeigen(); }

        var meldung = kartenprobleme.Count == 0
            ? Sendezentrale.Sprachen.Sprache.T("OBS ist bereit für «{0}» — auf Sendung um {1:HH:mm:ss}.", t.Titel, start)
            : Sendezentrale.Sprachen.Sprache.T("⚠ Vorbereitung «{0}»: {1}. Auf Sendung um {2:HH:mm:ss} — bis dahin beheben.", t.Titel, string.Join(" · ", kartenprobleme), start);
        RegieMelden(meldung);
        Schritt(meldung);
        Melden(meldung);
        Hinweisen(meldung, kartenprobleme.Count > 0);
    }

    private void Hinweisen(string text, bool warnung = false)
    {
        if (!_einstellungen.Benachrichtigen) return;
        // The balloon text is cut to 237 characters plus an ellipsis, 238 in all. Tray errors are
        // ignored so a notification cannot break the caller.
        try { _symbol.ShowBalloonTip(15000, "Sendezentrale", text.Length > 240 ? text[..237] + "…" : text, warnung ? ToolTipIcon.Warning : ToolTipIcon.Info); }
        catch (Exception) { }
    }
}
