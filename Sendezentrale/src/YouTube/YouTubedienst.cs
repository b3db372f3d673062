using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.YouTube;

/// <summary>
/// Die YouTube-Anbindung: Anmeldung über OAuth (Geräte-Anmeldung), dazu Sendungen, Streams,
/// Playlists, Regale, Vorschaubilder und Uploads über die YouTube-Schnittstelle.
/// </summary>
public sealed class YouTubedienst : IGeraeteanmeldung, IZeitplanziel
{
    public const string Anmeldeadresse = "https://oauth2.googleapis.com";
    public const string Api = "https://www.googleapis.com/youtube/v3";
    public const string Rechte = "https://www.googleapis.com/auth/youtube";
    public const string Zugriffblockiert = "Google hat die Anmeldung abgelehnt (access_denied). Stand dort «Zugriff blockiert … wird gerade getestet»: In der Google Cloud Console unter «OAuth-Zustimmungsbildschirm» → «Zielgruppe» die App veröffentlichen («In Produktion») — oder dieses Google-Konto als Testnutzer eintragen (bei einem Markenkonto geht nur «In Produktion»). Danach neu anmelden; bei «App nicht überprüft»: «Erweitert» → «Weiter zu Sendezentrale».";

    /// <summary>YouTube lässt auf der Kanalseite höchstens so viele Regale zu.</summary>
    public const int RegaleHoechstens = 10;
    public const string RegaleVoll = "Die Kanalseite hat schon 10 Regale — mehr lässt YouTube nicht zu. In YouTube Studio → Anpassung → Layout eines entfernen, dann nochmals.";

    /// <summary>
    /// Deleting a broadcast counts as done, so callers never need a separate cancel step.
    /// </summary>
    public bool KannAbsagen => false;

    public string Kennung(Streamtermin t) => t.YouTubeKennung;

    /// <summary>Merkt sich die Kennung und, wenn der Termin noch keinem Kanal zugeordnet ist, den gewählten Kanal dazu.</summary>
    public void Kennung(Streamtermin t, string wert)
    {
        t.YouTubeKennung = wert;
        // The channel is filled in only on a non-empty key and only when the appointment has none
        // yet, so a later call with the selected channel never moves an appointment to another
        // channel.
        if (wert.Length > 0 && t.YouTubeKonto.Trim().Length == 0 && Konto is { } konto)
            t.YouTubeKonto = konto.Kennung;
    }

    /// <summary>Woher die Einstellungen kommen — bei jedem Zugriff frisch geholt.</summary>
    private readonly Func<Einstellungen> _quelle;
    private readonly Action<Einstellungen>? _speichern;
    private readonly HttpClient _http;

    /// <summary>
    /// One shared client for ordinary calls; 40 seconds covers the JSON calls and the thumbnail
    /// post, which is capped at 2 MB below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };
    /// <summary>
    /// Separate client with ten minutes because one upload request may carry gigabytes; sharing the
    /// 40-second client would abort large uploads.
    /// </summary>
    private static readonly HttpClient Uploadclient = new() { Timeout = TimeSpan.FromMinutes(10) };

    public YouTubedienst(Einstellungen einstellungen, Action<Einstellungen>? speichern = null, YouTubekonto? konto = null)
        : this(() => einstellungen, speichern, konto, null) { }

    public YouTubedienst(Func<Einstellungen> einstellungen, Action<Einstellungen>? speichern = null, YouTubekonto? konto = null)
        : this(einstellungen, speichern, konto, null) { }

    /// <summary>
    /// The optional HttpClient replaces the shared one, so calls can be served without the network;
    /// the public constructors always pass null.
    /// </summary>
    internal YouTubedienst(Func<Einstellungen> einstellungen, Action<Einstellungen>? speichern, YouTubekonto? konto, HttpClient? http)
    {
        _quelle = einstellungen;
        _speichern = speichern;
        // Only the key of the chosen channel is kept, not the object, so Konto always reads the
        // current entry from freshly fetched settings.
        _gewaehlt = konto?.Kennung ?? string.Empty;
        _http = http ?? Http;
    }

    /// <summary>
    /// Settings are fetched on every access, so changes made elsewhere (new client ID, channel
    /// disconnected) count at once and never go stale here.
    /// </summary>
    private Einstellungen Stand => _quelle();
    private void Sichern() => _speichern?.Invoke(Stand);

    private string ClientId => Stand.YouTubeClientId.Trim();
    private string Geheimnis => EinstellungenSpeicher.Lesen(Stand.YouTubeGeheimnisGeschuetzt);
    private string Zugang => EinstellungenSpeicher.Lesen(Konto?.ZugangGeschuetzt ?? string.Empty);
    private string Erneuerung => EinstellungenSpeicher.Lesen(Konto?.ErneuerungGeschuetzt ?? string.Empty);

    public bool Angemeldet => ClientId.Length > 0 && (Konto?.Angemeldet ?? false);

    /// <summary>
    /// Der Kanal, um den es geht — während der Anmeldung der gerade angemeldete, sonst der gewählte
    /// oder, wenn keiner gewählt ist, die Vorgabe.
    /// </summary>
    public YouTubekonto? Konto
    {
        // During sign-in _konto holds the fresh tokens, so ApiAsync reaches the new channel before
        // it is entered in the settings. Afterwards an empty choice gives the default; a chosen
        // key no longer present gives null, which callers treat as "not signed in".
        get => _konto ?? (_gewaehlt.Length == 0 ? YouTubekonten.Vorgabe(Stand)
            : Stand.YouTubeKonten.FirstOrDefault(k => k.Kennung == _gewaehlt));
    }

    private string _gewaehlt;
    private YouTubekonto? _konto;

    /// <summary>Der Name mit dem Kanal dazu («YouTube «Hauptkanal»»), und nur «YouTube», solange nur ein Kanal da ist.</summary>
    public string Name =>
        YouTubekonten.Mehrere(Stand) && Konto is { } konto ? $"YouTube «{konto.Anzeige}»" : "YouTube";

    // --- Anmeldung (OAuth-Geräte-Ablauf) ---

    /// <summary>Fragt bei Google, welche Adresse und welchen Code man dort eintragen soll.</summary>
    public async Task<Geraetecode> AnmeldungStartenAsync(CancellationToken abbruch = default)
    {
        if (ClientId.Length == 0)
            throw new InvalidOperationException(Sprache.T("Keine YouTube-Client-ID eingetragen (Einstellungen → YouTube)."));
        if (Geheimnis.Length == 0)
            throw new InvalidOperationException(
                Sprache.T("Kein Client-Geheimnis eingetragen (Einstellungen → YouTube)."));

        // The device code is requested without the client secret; the secret is checked above only
        // so setup stops before the user types a code that could never be redeemed.
        using var antwort = await _http.PostAsync($"{Anmeldeadresse}/device/code",
            Formular(("client_id", ClientId), ("scope", Rechte)), abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);

        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(
                Sprache.T("Google antwortet {0}: {1}", (int)antwort.StatusCode, Fehlertext(inhalt)));

        return GeraetecodeLesen(inhalt);
    }

    /// <summary>
    /// Wartet, bis der Code bei Google bestätigt ist, und trägt den angemeldeten Kanal ein.
    /// </summary>
    /// <returns>Der Kanalname.</returns>
    public async Task<string> AnmeldungAbschliessenAsync(Geraetecode code, CancellationToken abbruch = default)
    {
        var (bestaetigt, inhalt) = await ZugangAbwartenAsync(_http, $"{Anmeldeadresse}/token", code, () =>
                Formular(("client_id", ClientId), ("client_secret", Geheimnis),
                    ("device_code", code.DeviceCode), ("grant_type", "urn:ietf:params:oauth:grant-type:device_code")),
                Fehlertext, abbruch)
            ?? throw new TimeoutException(
                Sprache.T("Der Code ist abgelaufen, ohne dass er bei Google eingegeben wurde. Bitte neu anmelden."));

        if (bestaetigt)
        {
            var (zugang, erneuerung) = TokenLesen(inhalt);
            // The tokens are kept temporarily in _konto so ApiAsync can ask for the channel of
            // exactly this sign-in before anything reaches the settings.
            _konto = new YouTubekonto
            {
                ZugangGeschuetzt = EinstellungenSpeicher.Schuetzen(zugang),
                ErneuerungGeschuetzt = EinstellungenSpeicher.Schuetzen(erneuerung),
            };
            // Den Kanal zur frischen Anmeldung holen — ohne Kanal wird nichts eingetragen.
            string kanalId, titel;
            // On any failure _konto is cleared again; otherwise Konto would keep returning the
            // half-finished sign-in instead of the chosen channel.
            try { (kanalId, titel) = KanalLesen(await ApiAsync(HttpMethod.Get, $"{Api}/channels?part=snippet&mine=true", null, abbruch)); }
            catch { _konto = null; throw; }
            if (kanalId.Length == 0) { _konto = null; throw new InvalidOperationException(Sprache.T("Dieses Google-Konto hat keinen YouTube-Kanal.")); }
            // Only when a channel exists is it entered and selected; after that _konto is
            // dropped and the stored entry counts.
            _gewaehlt = YouTubekonten.Eintragen(Stand, kanalId, titel, _konto.ZugangGeschuetzt, _konto.ErneuerungGeschuetzt).Kennung;
            _konto = null;
            Sichern();
            return titel;
        }

        var fehler = Fehlertext(inhalt);
        // access_denied usually comes from an app still in testing; the long text explains the
        // way out in the console.
        if (fehler.Contains("access_denied", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Sprache.T(Zugriffblockiert));

        throw new InvalidOperationException(Sprache.T("Google lehnt ab: {0}", fehler));
    }

    /// <summary>
    /// Fragt im Takt des Geräte-Codes nach dem Zugang, bis der Code bestätigt ist (Google wie Twitch):
    /// liefert die Antwort und ob sie den Zugang trägt, oder null, wenn der Code abgelaufen ist.
    /// </summary>
    internal static async Task<(bool Bestaetigt, string Inhalt)?> ZugangAbwartenAsync(HttpClient http, string adresse,
        Geraetecode code, Func<FormUrlEncodedContent> formular, Func<string, string> fehlertext, CancellationToken abbruch)
    {
        // The code's validity is measured from here, not from issue at Google, so the loop may
        // stop a little after the code has really expired; Google then returns an error and the
        // loop ends with the matching message.
        var ende = DateTime.UtcNow.AddSeconds(code.GueltigSekunden);
        // At least one second between polls, even if Google sends an interval of 0, so the loop
        // never hammers the token endpoint.
        var pause = TimeSpan.FromSeconds(Math.Max(code.IntervalSekunden, 1));

        while (DateTime.UtcNow < ende)
        {
            // The wait comes before the first poll because the user cannot have confirmed the code
            // straight after it is shown.
            await Task.Delay(pause, abbruch);

            using var antwort = await http.PostAsync(adresse, formular(), abbruch);
            var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);

            if (antwort.IsSuccessStatusCode)
                return (true, inhalt);

            var fehler = fehlertext(inhalt);
            // "authorization_pending" means the user has not confirmed yet: keep polling at the
            // same rate.
            if (fehler.Contains("authorization_pending", StringComparison.OrdinalIgnoreCase))
                continue;
            if (fehler.Contains("slow_down", StringComparison.OrdinalIgnoreCase))
            {
                // On "slow_down" the interval grows by five seconds for good, e.g. 5 s becomes 10
                // s, then 15 s on a second hint.
                pause += TimeSpan.FromSeconds(5);
                continue;
            }
            return (false, inhalt);
        }

        return null;
    }

    /// <summary>Trennt den gewählten Kanal.</summary>
    public void Abmelden()
    {
        // Disconnects the channel currently in effect, which may be the default when none was
        // chosen.
        var konto = Konto;
        if (konto is not null) YouTubekonten.Trennen(Stand, konto);
        _konto = null;
        Sichern();
    }

    /// <summary>
    /// Fragt den Kanal der Anmeldung ab und merkt sich Name und Kennung.
    /// </summary>
    public async Task<string> KontoPruefenAsync(CancellationToken abbruch = default)
    {
        if (!Angemeldet)
            throw new InvalidOperationException(Sprache.T("Bei YouTube ist niemand angemeldet."));

        // Asks with the token of the current channel; if that is refused, ApiAsync renews it once.
        var (kanalId, kanal) = KanalLesen(await ApiAsync(HttpMethod.Get,
            $"{Api}/channels?part=snippet&mine=true", null, abbruch));
        if (kanalId.Length == 0)
            throw new InvalidOperationException(Sprache.T("Dieses Google-Konto hat keinen YouTube-Kanal."));
        // The channel may have been removed in the settings during the await, so Konto is read
        // again only afterwards.
        var konto = Konto
            ?? throw new InvalidOperationException(Sprache.T("Der YouTube-Kanal ist inzwischen getrennt."));
        konto.Kanal = kanal;
        // An existing channel ID is never overwritten; only the display name follows the latest
        // state.
        if (konto.KanalId.Length == 0) konto.KanalId = kanalId;
        Sichern();
        return kanal;
    }

    /// <summary>
    /// Die Playlists des Kanals, Seite um Seite (höchstens 20 Seiten).
    /// </summary>
    public async Task<IReadOnlyList<(string Kennung, string Titel)>> PlaylistsAsync(
        CancellationToken abbruch = default)
    {
        var alle = new List<(string Kennung, string Titel)>();
        var seite = string.Empty;
        // Cap of 20 pages of 50, i.e. at most 1000 playlists, so a faulty page token cannot cause
        // an endless loop.
        for (var seiten = 0; seiten < 20; seiten++)
        {
            var (ds, naechste) = PlaylistsLesen(await ApiAsync(HttpMethod.Get,
                $"{Api}/playlists?part=snippet&mine=true&maxResults=50"
                + (seite.Length > 0 ? $"&pageToken={Uri.EscapeDataString(seite)}" : string.Empty),
                null, abbruch));
            alle.AddRange(ds);
            if (naechste.Length == 0) break;
            seite = naechste;
        }
        return alle;
    }

    /// <summary>Legt eine öffentliche Playlist an.</summary>
    /// <returns>Die Kennung der neuen Playlist.</returns>
    public async Task<string> PlaylistAnlegenAsync(string titel, CancellationToken abbruch = default)
    {
        var kennung = KennungLesen(await ApiAsync(HttpMethod.Post,
            $"{Api}/playlists?part=snippet,status",
            Playlistkoerper(titel), abbruch));
        if (kennung.Length == 0)
            throw new InvalidOperationException(
                Sprache.T("YouTube hat die Playlist angelegt, aber keine Kennung zurückgegeben."));
        return kennung;
    }

    /// <summary>Hängt das Video an die Playlist zum Titel — die wird bei Bedarf angelegt, und ein schon enthaltenes Video kommt nicht doppelt hinein.</summary>
    /// <returns>Der Name der Playlist und ob sie jetzt erst angelegt wurde.</returns>
    public async Task<(string Name, bool Neu)> InPlaylistAsync(string videoKennung, string titel,
        CancellationToken abbruch = default)
    {
        var (kennung, name, neu) = await PlaylistFindenOderAnlegenAsync(titel, abbruch);

        // A playlist created just now is empty, so the lookup is skipped; otherwise it prevents
        // the same video being added twice on each run.
        if (neu || !await SchonInPlaylistAsync(kennung, videoKennung, abbruch))
            await ApiAsync(HttpMethod.Post, $"{Api}/playlistItems?part=snippet",
                Playlisteintragkoerper(kennung, videoKennung), abbruch);
        return (name, neu);
    }

    /// <summary>
    /// Die Playlist zum Titel (ohne Rücksicht auf Gross- und Kleinschreibung) — wenn es die nicht
    /// gibt, wird sie angelegt.
    /// </summary>
    /// <returns>Kennung, Titel und ob sie jetzt erst angelegt wurde.</returns>
    private async Task<(string Kennung, string Name, bool Neu)> PlaylistFindenOderAnlegenAsync(
        string titel, CancellationToken abbruch)
    {
        // Surrounding spaces are ignored both when matching and in the name of a new playlist.
        var gesucht = titel.Trim();
        if (gesucht.Length == 0)
            throw new ArgumentException(Sprache.T("Die Playlist braucht einen Namen."), nameof(titel));

        var playlist = (await PlaylistsAsync(abbruch)).FirstOrDefault(
            p => string.Equals(p.Titel.Trim(), gesucht, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null key, so the pattern catches both "not found" and an empty
        // key.
        if (playlist.Kennung is { Length: > 0 })
            return (playlist.Kennung, playlist.Titel, false);
        return (await PlaylistAnlegenAsync(gesucht, abbruch), gesucht, true);
    }

    /// <summary>Steht die Datei schon in der Playlist? Sonst hängt jeder Lauf sie nochmal an.</summary>
    public async Task<bool> SchonInPlaylistAsync(string playlistKennung, string videoKennung,
        CancellationToken abbruch = default)
    {
        try
        {
            var json = await ApiAsync(HttpMethod.Get,
                $"{Api}/playlistItems?part=id&maxResults=1&playlistId={Uri.EscapeDataString(playlistKennung)}"
                + $"&videoId={Uri.EscapeDataString(videoKennung)}", null, abbruch);
            return EintraegeVorhanden(json);
        }
        catch (YouTubeFehler f) when (f.Status == HttpStatusCode.NotFound) { return false; }
    }

    /// <summary>
    /// Das Regal zur Playlist — gibt es schon eins, bleibt es bei dessen Kennung. Sonst wird zuerst
    /// die Playlist gesucht (<see cref="PlaylistFindenOderAnlegenAsync"/>), und erst dann das Regal angelegt.
    /// </summary>
    /// <returns>Die Regalkennung und ob sie jetzt erst angelegt wurde.</returns>
    public async Task<(string Kennung, bool Neu)> RegalAnlegenAsync(string playlistName, CancellationToken abbruch = default)
    {
        // The playlist is found or created first, so the shelf always points to an existing
        // playlist, even if the shelf is refused afterwards.
        var (playlist, _, _) = await PlaylistFindenOderAnlegenAsync(playlistName, abbruch);

        var vorhanden = RegaleLesen(await ApiAsync(HttpMethod.Get,
            $"{Api}/channelSections?part=snippet,contentDetails&mine=true", null, abbruch));
        // Only single-playlist shelves containing this playlist count as existing; shelves of
        // other types holding it do not stop a new one.
        if (vorhanden.FirstOrDefault(r => r.Typ == "singlePlaylist" && r.Playlists.Contains(playlist)) is { Kennung.Length: > 0 } bestehend)
            return (bestehend.Kennung, false);
        // At 10 shelves the request is refused here, before the API is called, with a message that
        // says what to do.
        if (vorhanden.Count >= RegaleHoechstens)
            throw new InvalidOperationException(Sprache.T(RegaleVoll));

        string json;
        try
        {
            json = await ApiAsync(HttpMethod.Post, $"{Api}/channelSections?part=snippet,contentDetails",
                Regalkoerper(playlist), abbruch);
        }
        catch (YouTubeFehler f) when ((f.Status == HttpStatusCode.BadRequest || f.Status == HttpStatusCode.Forbidden)
            && (f.Message.Contains("limit", StringComparison.OrdinalIgnoreCase)
                || f.Message.Contains("maximum", StringComparison.OrdinalIgnoreCase)
                || f.Message.Contains("exceed", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(Sprache.T(RegaleVoll), f);
        }
        var kennung = KennungLesen(json);
        if (kennung.Length == 0)
            throw new InvalidOperationException(
                Sprache.T("YouTube hat das Regal angelegt, aber keine Kennung zurückgegeben."));
        return (kennung, true);
    }

    /// <summary>
    /// Titel, Beschreibung und Metadaten eines hochgeladenen Videos ändern (ohne Datei).
    /// </summary>
    public async Task VideoAendernAsync(string kennung, Uploadauftrag auftrag, CancellationToken abbruch = default)
        => await ApiAsync(HttpMethod.Put, $"{Api}/videos?part=snippet",
            Uploadprotokoll.Metadaten(auftrag, kennung), abbruch);

    /// <summary>Ein Video löschen; ein schon verschwundenes gilt als gelöscht.</summary>
    public async Task VideoLoeschenAsync(string kennung, CancellationToken abbruch = default)
    {
        try
        {
            await ApiAsync(HttpMethod.Delete, $"{Api}/videos?id={Uri.EscapeDataString(kennung)}", null, abbruch);
        }
        catch (YouTubeFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            // Schon weg — das war das Ziel.
        }
    }

    # region Aufrufe

    /// <summary>Welche Teile der Sendung mitgeschickt werden — die Live-Einstellungen nur bei einer Live-Sendung.</summary>
    private static string Teile(Streamtermin t)
        => t.LiveAufYouTube ? "snippet,status,contentDetails" : "snippet,status";

    /// <summary>
    /// Legt die Sendung am Kanal an — mit Titel, Beschreibung, Beginn und Ende, öffentlich.
    /// </summary>
    /// <returns>Die Kennung der neuen Sendung.</returns>
    public async Task<string> AnlegenAsync(Streamtermin t, CancellationToken abbruch)
    {
        var json = await ApiAsync(HttpMethod.Post,
            $"{Api}/liveBroadcasts?part={Teile(t)}",
            Sendungskoerper(Sendungswunsch.Aus(t, Auftritt.Aus(Stand)), null, t.LiveAufYouTube), abbruch);
        var kennung = KennungLesen(json);
        if (kennung.Length == 0)
            throw new InvalidOperationException(Sprache.T("YouTube hat die Sendung angelegt, aber keine Kennung zurückgegeben."));
        return kennung;
    }

    /// <summary>Die Sendung ändern; <c>false</c>, wenn es die Sendung am Kanal nicht mehr gibt.</summary>
    public async Task<bool> AendernAsync(string kennung, Streamtermin t, CancellationToken abbruch)
    {
        try
        {
            await ApiAsync(HttpMethod.Put, $"{Api}/liveBroadcasts?part={Teile(t)}",
                Sendungskoerper(Sendungswunsch.Aus(t, Auftritt.Aus(Stand)), kennung, t.LiveAufYouTube), abbruch);
            return true;
        }
        catch (YouTubeFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    /// <summary>Die Sendung löschen, solange sie noch nicht läuft. Fertig (<c>true</c>) ist, was weg ist.</summary>
    public async Task<bool> LoeschenAsync(string kennung, CancellationToken abbruch)
    {
        string zustand;
        try
        {
            // The state is read before deleting so a running or finished broadcast is never
            // removed.
            zustand = ZustandLesen(await ApiAsync(HttpMethod.Get,
                $"{Api}/liveBroadcasts?part=status&id={Uri.EscapeDataString(kennung)}", null, abbruch));
        }
        catch (YouTubeFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            return true; // von Hand gelöscht — am Kanal gibt es nichts mehr abzuräumen
        }
        // An empty state means the ID returned no entry: the broadcast is already gone, so the job
        // counts as done.
        if (zustand.Length == 0)
            return true;
        // false tells the caller that something is left on the channel but may no longer be
        // touched.
        if (!DarfGeloeschtWerden(zustand))
            return false; // die Sendung läuft schon oder ist vorbei
        try
        {
            await ApiAsync(HttpMethod.Delete,
                $"{Api}/liveBroadcasts?id={Uri.EscapeDataString(kennung)}", null, abbruch);
        }
        catch (YouTubeFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            // Inzwischen verschwunden — das war das Ziel.
        }
        return true;
    }

    #endregion

    // --- Sendung einzeln: Anbinden, Umschalten und Beobachten ---

    /// <summary>
    /// Bindet die Sendung an den ersten Live-Stream des Kanals.
    /// </summary>
    /// <returns>Den Stream-Schlüssel des Live-Streams.</returns>
    public async Task<string> SendungAnbindenAsync(string kennung, CancellationToken abbruch = default)
    {
        // Only the first of at most ten streams is used; a channel with several streams is always
        // bound to the one the API returns first.
        var (stream, schluessel) = StreamLesen(await ApiAsync(HttpMethod.Get,
            $"{Api}/liveStreams?part=id,cdn,snippet&mine=true&maxResults=10", null, abbruch));
        if (stream.Length == 0)
            throw new InvalidOperationException(Sprache.T(
                "Der Kanal hat noch keinen Stream-Schlüssel — einmal in YouTube Studio „Livestream starten“ öffnen, dann gibt es ihn."));

        await ApiAsync(HttpMethod.Post,
            $"{Api}/liveBroadcasts/bind?id={Uri.EscapeDataString(kennung)}&part=id&streamId={Uri.EscapeDataString(stream)}",
            null, abbruch);
        return schluessel;
    }

    /// <summary>Was YouTube zur Sendung weiss — Zustand, angebundener Stream, Chat.</summary>
    public async Task<Sendungsstand> SendungsstandAsync(string kennung, CancellationToken abbruch = default)
        => SendungsstandLesen(await ApiAsync(HttpMethod.Get,
            $"{Api}/liveBroadcasts?part=snippet,status,contentDetails&id={Uri.EscapeDataString(kennung)}", null, abbruch));

    /// <summary>Am Kanal angelegte Live-Streams — Name und ob sie gerade ein Signal bekommen.</summary>
    public async Task<List<Kanalstream>> KanalstreamsAsync(CancellationToken abbruch = default)
        => StreamsLesen(await ApiAsync(HttpMethod.Get,
            $"{Api}/liveStreams?part=id,snippet,status&mine=true&maxResults=10", null, abbruch));

    public async Task StreamBindenAsync(string kennung, string streamId, CancellationToken abbruch = default)
        => await ApiAsync(HttpMethod.Post,
            $"{Api}/liveBroadcasts/bind?id={Uri.EscapeDataString(kennung)}&part=id&streamId={Uri.EscapeDataString(streamId)}",
            null, abbruch);

    /// <summary>Die Sendung in einen anderen Zustand überführen — etwa «testing», «live», «complete».</summary>
    public async Task UmschaltenAsync(string kennung, string zustand,
        CancellationToken abbruch = default)
        => await ApiAsync(HttpMethod.Post,
            $"{Api}/liveBroadcasts/transition?broadcastStatus={Uri.EscapeDataString(zustand)}&id={Uri.EscapeDataString(kennung)}&part=status",
            null, abbruch);

    /// <summary>Die nächste Seite des Chats; eine leere ist der erste Abruf.</summary>
    public async Task<Chatseite> ChatseiteAsync(string chatKennung, string seite, CancellationToken abbruch = default)
    {
        var adresse = $"{Api}/liveChat/messages?liveChatId={Uri.EscapeDataString(chatKennung)}"
            + "&part=snippet,authorDetails&maxResults=200"
            + (seite.Length > 0 ? $"&pageToken={Uri.EscapeDataString(seite)}" : string.Empty);
        return Chatseite.Lesen(await ApiAsync(HttpMethod.Get, adresse, null, abbruch));
    }

    public async Task VorschaubildSetzenAsync(string kennung, string datei, CancellationToken abbruch = default)
    {
        if (!Angemeldet)
            throw new InvalidOperationException(Sprache.T("Bei YouTube ist niemand angemeldet."));
        // The whole image is read into memory; this is fine because anything over 2 MB is refused
        // directly afterwards.
        var daten = await File.ReadAllBytesAsync(datei, abbruch);
        // YouTube weist grössere Bilder ab — lieber hier die verständliche Meldung, als ein 413 später.
        if (daten.Length > 2 * 1024 * 1024)
            throw new InvalidOperationException(
                Sprache.T("Das Vorschaubild ist grösser als 2 MB — YouTube nimmt es so nicht an."));

        // Every extension other than .jpg/.jpeg is sent as PNG, so a GIF or WebP would go out with
        // the wrong type.
        var typ = datei.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                  || datei.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? "image/jpeg" : "image/png";

        // Ein abgelaufener Zugang wird einmal erneuert — wie bei ApiAsync.
        for (var versuch = 0;; versuch++)
        {
            // The request is built anew on each attempt because an HttpRequestMessage cannot be
            // sent twice, and the renewed token must go in the header.
            using var anfrage = new HttpRequestMessage(HttpMethod.Post,
                $"https://www.googleapis.com/upload/youtube/v3/thumbnails/set?videoId={Uri.EscapeDataString(kennung)}&uploadType=media");
            // Zugang is read anew on each attempt, so the second attempt carries the token just
            // renewed.
            anfrage.Headers.TryAddWithoutValidation("Authorization", $"Bearer {Zugang}");
            anfrage.Content = new ByteArrayContent(daten);
            anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue(typ);

            using var antwort = await _http.SendAsync(anfrage, abbruch);
            var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
            if (antwort.IsSuccessStatusCode)
                return;
            // Renewed only once and only if a refresh token exists; a second 401 ends as
            // YouTubeFehler.
            if (antwort.StatusCode == HttpStatusCode.Unauthorized && versuch == 0 && Erneuerung.Length > 0)
            {
                await ErneuernAsync(abbruch);
                continue;
            }
            throw new YouTubeFehler(antwort.StatusCode, Fehlertext(inhalt));
        }
    }

    /// <summary>Der erste Live-Stream des Kanals: Kennung und Stream-Schlüssel.</summary>
    internal static (string Kennung, string Schluessel) StreamLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return (string.Empty, string.Empty);
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            var kennung = Text(eintrag, "id");
            // Without cdn.ingestionInfo the stream still counts as found, but the key stays empty.
            var schluessel = eintrag.TryGetProperty("cdn", out var cdn) && cdn.TryGetProperty("ingestionInfo", out var info)
                ? Text(info, "streamName") : string.Empty;
            return (kennung, schluessel);
        }
        return (string.Empty, string.Empty);
    }

    /// <summary>Nur eine Sendung, die noch nicht läuft, darf gelöscht werden.</summary>
    internal static bool DarfGeloeschtWerden(string lifeCycleStatus)
        => lifeCycleStatus is "created" or "ready";

    /// <summary>
    /// Lädt die fertige Aufnahme als Video hoch. Die Datei wird gestreamt, nicht ganz im Speicher
    /// gehalten — Aufnahmen sind Gigabyte gross. Mit FileShare.ReadWrite bleibt auch eine Datei
    /// lesbar, in die noch geschrieben wird.
    /// </summary>
    /// <returns>Die Kennung der hochgeladenen Datei.</returns>
    public async Task<string> VideoHochladenAsync(Uploadauftrag auftrag,
        Action? sichern = null, IProgress<long>? fortschritt = null, CancellationToken abbruch = default)
    {
        if (!Angemeldet)
            throw new InvalidOperationException(Sprache.T("Bei YouTube ist niemand angemeldet (Einstellungen → YouTube)."));
        if (!File.Exists(auftrag.Datei))
            throw new FileNotFoundException(Sprache.T("Die Aufnahme ist nicht mehr da: {0}", auftrag.Datei));

        // FileShare.ReadWrite lets the file be read while the recorder still has it open for
        // writing; the 1 MB buffer and useAsync suit the long, sequential read.
        await using var daten = new FileStream(auftrag.Datei, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 1024 * 1024, useAsync: true);

        return await Uploadprotokoll.HochladenAsync(Uploadclient, auftrag, daten,
            async erneuern =>
            {
                if (erneuern) await ErneuernAsync(abbruch);
                return Zugang;
            }, sichern, fortschritt, abbruch);
    }

    private async Task<string> ApiAsync(HttpMethod methode, string adresse, string? koerper, CancellationToken abbruch)
    {
        // Even with only a refresh token the call goes ahead: the first 401 then renews the token.
        if (ClientId.Length == 0 || Konto is not { } konto || (konto.ZugangGeschuetzt.Length == 0 && konto.ErneuerungGeschuetzt.Length == 0))
            throw new InvalidOperationException(Sprache.T("Bei YouTube ist niemand angemeldet (⚙ Kanäle)."));

        // Ein abgelaufener Zugang wird einmal mit der Erneuerung neu geholt und der Aufruf ein zweites
        // Mal versucht.
        for (int versuch = 0;; versuch++)
        {
            // A new message per attempt, since sent requests cannot be reused and the header must
            // carry the renewed token.
            using var anfrage = new HttpRequestMessage(methode, adresse);
            anfrage.Headers.TryAddWithoutValidation("Authorization", $"Bearer {Zugang}");
            if (koerper is not null)
                anfrage.Content = new StringContent(koerper, Encoding.UTF8, "application/json");

            using var antwort = await _http.SendAsync(anfrage, abbruch);
            var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);

            if (antwort.IsSuccessStatusCode)
                return inhalt;

            // A single retry after renewal; every other error code, and a second 401, goes out as
            // YouTubeFehler with Google's message.
            if (antwort.StatusCode == HttpStatusCode.Unauthorized && versuch == 0 && Erneuerung.Length > 0)
            {
                await ErneuernAsync(abbruch);
                continue;
            }

            throw new YouTubeFehler(antwort.StatusCode, Fehlertext(inhalt));
        }
    }

    /// <summary>
    /// Den Zugang mit der Erneuerung neu holen. Lehnt Google die Erneuerung ab
    /// (<see cref="ErneuerungAbgelehnt"/>), wird die Anmeldung verworfen; ist Google nur gestört, bleibt sie.
    /// </summary>
    private async Task ErneuernAsync(CancellationToken abbruch)
    {
        // The refresh token in effect at sending time is noted so a refusal later clears only this
        // state and not one stored in the meantime by a parallel renewal or sign-in.
        var gesendet = Konto?.ErneuerungGeschuetzt ?? string.Empty;
        using var antwort = await _http.PostAsync($"{Anmeldeadresse}/token",
            Formular(("client_id", ClientId), ("client_secret", Geheimnis),
                ("grant_type", "refresh_token"), ("refresh_token", Erneuerung)), abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);

        if (!antwort.IsSuccessStatusCode)
        {
            // Only a real refusal clears the sign-in; 5xx and similar failures leave the tokens in
            // place and throw HttpRequestException, so the next attempt can still renew.
            if (!ErneuerungAbgelehnt(antwort.StatusCode, inhalt))
                throw new HttpRequestException(Sprache.T(
                    "Google ist beim Erneuern der YouTube-Anmeldung gerade gestört ({0}) — die Anmeldung bleibt, es wird später wieder versucht. ({1})",
                    (int)antwort.StatusCode, Fehlertext(inhalt)), null, antwort.StatusCode);
            // Nur verwerfen, wenn inzwischen keine neuere Erneuerung abgelegt wurde.
            var konto = Konto;
            if (konto is not null && konto.ErneuerungGeschuetzt == gesendet)
            {
                konto.ZugangGeschuetzt = string.Empty;
                konto.ErneuerungGeschuetzt = string.Empty;
                Sichern();
            }
            // Konto is read again here so the message names the channel still known after
            // clearing.
            throw new InvalidOperationException(Konto is { } abgelehnt
                ? Sprache.T("Die YouTube-Anmeldung von «{0}» ist abgelaufen — bitte unter ⚙ Kanäle neu anmelden. ({1})", abgelehnt.Anzeige, Fehlertext(inhalt))
                : Sprache.T("Die YouTube-Anmeldung ist abgelaufen — bitte unter ⚙ Kanäle neu anmelden. ({0})", Fehlertext(inhalt)));
        }

        SchluesselAblegen(inhalt);
    }

    /// <summary>Google weist eine alte Erneuerung mit «invalid_grant» oder mit 400/401 ab.</summary>
    internal static bool ErneuerungAbgelehnt(HttpStatusCode status, string inhalt)
        => Fehlertext(inhalt).Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
           || status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized;

    /// <summary>Ein neuer Zugang aus der Antwort auf den Erneuerungsauftrag.</summary>
    private void SchluesselAblegen(string tokenantwort)
    {
        var konto = Konto;
        // If the channel was disconnected during the request, the new token is dropped and not
        // stored anywhere.
        if (konto is null) return;
        var (zugang, erneuerung) = TokenLesen(tokenantwort);
        konto.ZugangGeschuetzt = EinstellungenSpeicher.Schuetzen(zugang);
        // Google usually sends no new refresh token on renewal; then the old one must stay, or the
        // next renewal would fail.
        if (erneuerung.Length > 0)
            konto.ErneuerungGeschuetzt = EinstellungenSpeicher.Schuetzen(erneuerung);
        Sichern();
    }

    #region Lesen aus den Aufrufen

    internal static FormUrlEncodedContent Formular(params (string Feld, string Wert)[] felder)
        => new(felder.Select(f => new KeyValuePair<string, string>(f.Feld, f.Wert)));

    private static string Text(JsonElement element, string feld)
        => element.TryGetProperty(feld, out var wert) ? wert.GetString() ?? string.Empty : string.Empty;

    internal static Geraetecode GeraetecodeLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        // GetProperty throws KeyNotFoundException when device_code or user_code is missing; only
        // the other fields have defaults.
        var geraetecode = wurzel.GetProperty("device_code").GetString() ?? string.Empty;
        var nutzercode = wurzel.GetProperty("user_code").GetString() ?? string.Empty;
        var adresse = wurzel.TryGetProperty("verification_url", out var url)
            ? url.GetString() ?? "https://www.google.com/device"
            : "https://www.google.com/device";
        // Defaults when Google leaves fields out: poll every 5 seconds, code valid for 1800
        // seconds (30 minutes).
        return new Geraetecode(geraetecode, nutzercode, adresse,
            wurzel.TryGetProperty("interval", out var intervall) ? intervall.GetInt32() : 5,
            wurzel.TryGetProperty("expires_in", out var gueltig) ? gueltig.GetInt32() : 1800);
    }

    internal static (string Zugang, string Erneuerung) TokenLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        // access_token is required and throws if missing; refresh_token is optional and empty when
        // missing.
        var zugang = wurzel.GetProperty("access_token").GetString() ?? string.Empty;
        return (zugang, Text(wurzel, "refresh_token"));
    }

    internal static (string Kennung, string Titel) KanalLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return (string.Empty, string.Empty);
        // Only the first entry is read; with mine=true one account gives at most one channel.
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            var kennung = Text(eintrag, "id");
            var titel = eintrag.TryGetProperty("snippet", out var snippet) ? Text(snippet, "title") : string.Empty;
            return (kennung, titel);
        }
        return (string.Empty, string.Empty);
    }

    internal static string KennungLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        return Text(dokument.RootElement, "id");
    }

    internal static string ZustandLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return string.Empty;
        foreach (var eintrag in eintraege.EnumerateArray())
            return eintrag.TryGetProperty("status", out var status) ? Text(status, "lifeCycleStatus") : string.Empty;
        return string.Empty;
    }

    internal static string Sendungskoerper(Sendungswunsch w, string? kennung, bool live = false)
    {
        using var puffer = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(puffer))
        {
            schreiber.WriteStartObject();
            // The ID goes into the body only for a change; when creating, it is left out.
            if (kennung is { Length: > 0 })
                schreiber.WriteString("id", kennung);
            schreiber.WriteStartObject("snippet");
            schreiber.WriteString("title", w.Titel);
            schreiber.WriteString("description", w.Beschreibung);
            schreiber.WriteString("scheduledStartTime", w.BeginnUtc);
            schreiber.WriteString("scheduledEndTime", w.EndeUtc);
            schreiber.WriteEndObject();
            schreiber.WriteStartObject("status");
            // Always public and not made for kids; what the appointment wants is not taken into
            // account here.
            schreiber.WriteString("privacyStatus", "public");
            schreiber.WriteBoolean("selfDeclaredMadeForKids", false);
            schreiber.WriteEndObject();
            if (live)
            {
                schreiber.WriteStartObject("contentDetails");
                // Auto start and stop let the broadcast follow the incoming signal with no
                // transition call; the monitor stream is off.
                schreiber.WriteBoolean("enableAutoStart", true);
                schreiber.WriteBoolean("enableAutoStop", true);
                schreiber.WriteStartObject("monitorStream");
                schreiber.WriteBoolean("enableMonitorStream", false);
                schreiber.WriteEndObject();
                schreiber.WriteEndObject();
            }
            schreiber.WriteEndObject();
        }
        // The writer is disposed in the inner using before the buffer is read, so it flushes
        // everything into the MemoryStream first.
        return Encoding.UTF8.GetString(puffer.ToArray());
    }

    internal static Sendungsstand SendungsstandLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return Sendungsstand.Keiner;
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            var zustand = eintrag.TryGetProperty("status", out var status) ? Text(status, "lifeCycleStatus") : string.Empty;
            var stream = eintrag.TryGetProperty("contentDetails", out var details) ? Text(details, "boundStreamId") : string.Empty;
            var chat = eintrag.TryGetProperty("snippet", out var snippet) ? Text(snippet, "liveChatId") : string.Empty;
            return new Sendungsstand(zustand, stream, chat);
        }
        return Sendungsstand.Keiner;
    }

    internal static List<Kanalstream> StreamsLesen(string json)
    {
        var streams = new List<Kanalstream>();
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return streams;
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            var kennung = Text(eintrag, "id");
            // Streams without an ID are skipped, because they could be neither bound nor shown.
            if (kennung.Length == 0) continue;
            var titel = eintrag.TryGetProperty("snippet", out var snippet) ? Text(snippet, "title") : string.Empty;
            // With no status, default gives an Undefined element, so the ValueKind checks below
            // guard every access.
            var status = eintrag.TryGetProperty("status", out var s) ? s : default;
            var zustand = status.ValueKind == JsonValueKind.Object ? Text(status, "streamStatus") : string.Empty;
            var gesundheit = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("healthStatus", out var health)
                ? Text(health, "status") : string.Empty;
            streams.Add(new Kanalstream(kennung, titel, zustand, gesundheit));
        }
        return streams;
    }

    internal static (List<(string Kennung, string Titel)> Playlists, string Naechste) PlaylistsLesen(string json)
    {
        var playlists = new List<(string Kennung, string Titel)>();
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        if (wurzel.TryGetProperty("items", out var eintraege) && eintraege.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in eintraege.EnumerateArray())
            {
                var kennung = Text(eintrag, "id");
                var titel = eintrag.TryGetProperty("snippet", out var snippet) ? Text(snippet, "title") : string.Empty;
                if (kennung.Length > 0)
                    playlists.Add((kennung, titel));
            }
        }
        // An empty nextPageToken means the last page; PlaylistsAsync stops there.
        return (playlists, Text(wurzel, "nextPageToken"));
    }

    internal static string Playlistkoerper(string titel)
    {
        using var puffer = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(puffer))
        {
            schreiber.WriteStartObject();
            schreiber.WriteStartObject("snippet");
            schreiber.WriteString("title", titel);
            schreiber.WriteEndObject();
            schreiber.WriteStartObject("status");
            schreiber.WriteString("privacyStatus", "public");
            schreiber.WriteEndObject();
            schreiber.WriteEndObject();
        }
        return Encoding.UTF8.GetString(puffer.ToArray());
    }

    internal static string Playlisteintragkoerper(string playlistKennung, string videoKennung)
    {
        using var puffer = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(puffer))
        {
            schreiber.WriteStartObject();
            schreiber.WriteStartObject("snippet");
            schreiber.WriteString("playlistId", playlistKennung);
            schreiber.WriteStartObject("resourceId");
            schreiber.WriteString("kind", "youtube#video");
            schreiber.WriteString("videoId", videoKennung);
            schreiber.WriteEndObject();
            schreiber.WriteEndObject();
            schreiber.WriteEndObject();
        }
        return Encoding.UTF8.GetString(puffer.ToArray());
    }

    internal static bool EintraegeVorhanden(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        return dokument.RootElement.TryGetProperty("items", out var eintraege)
               && eintraege.ValueKind == JsonValueKind.Array && eintraege.GetArrayLength() > 0;
    }

    internal static List<(string Kennung, string Typ, List<string> Playlists)> RegaleLesen(string json)
    {
        var regale = new List<(string Kennung, string Typ, List<string> Playlists)>();
        using var dokument = JsonDocument.Parse(json);
        if (!dokument.RootElement.TryGetProperty("items", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array)
            return regale;
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            var kennung = Text(eintrag, "id");
            var typ = eintrag.TryGetProperty("snippet", out var snippet) ? Text(snippet, "type") : string.Empty;
            var playlists = new List<string>();
            if (eintrag.TryGetProperty("contentDetails", out var details) && details.TryGetProperty("playlists", out var liste)
                && liste.ValueKind == JsonValueKind.Array)
                playlists.AddRange(liste.EnumerateArray().Select(x => x.GetString() ?? string.Empty).Where(x => x.Length > 0));
            // Shelves with no ID or type are still kept, so that the count checked against the
            // limit of ten stays complete.
            regale.Add((kennung, typ, playlists));
        }
        return regale;
    }

    internal static string Regalkoerper(string playlistKennung)
    {
        using var puffer = new MemoryStream();
        using (var schreiber = new Utf8JsonWriter(puffer))
        {
            schreiber.WriteStartObject();
            schreiber.WriteStartObject("snippet");
            schreiber.WriteString("type", "singlePlaylist");
            schreiber.WriteEndObject();
            schreiber.WriteStartObject("contentDetails");
            schreiber.WriteStartArray("playlists");
            schreiber.WriteStringValue(playlistKennung);
            schreiber.WriteEndArray();
            schreiber.WriteEndObject();
            schreiber.WriteEndObject();
        }
        return Encoding.UTF8.GetString(puffer.ToArray());
    }

    /// <summary>Die Fehlermeldung aus einer Google-Antwort, sonst die Antwort selbst (gekürzt auf 300 Zeichen).</summary>
    internal static string Fehlertext(string inhalt)
    {
        try
        {
            // Not every answer is JSON (proxy pages, empty bodies); then the raw text is used.
            using var dokument = JsonDocument.Parse(inhalt);
            if (dokument.RootElement.TryGetProperty("error", out var fehler))
            {
                // OAuth errors put "error" as a string such as "authorization_pending"; API errors
                // put an object with "message". Both shapes are handled.
                if (fehler.ValueKind == JsonValueKind.String)
                    return fehler.GetString() ?? inhalt;
                if (fehler.ValueKind == JsonValueKind.Object && fehler.TryGetProperty("message", out var meldung))
                    return meldung.GetString() ?? inhalt;
            }
        }
        catch (JsonException)
        {
        }
        // Raw answers are cut to 300 characters, e.g. a 5,000-character HTML error page shows only
        // its start in the message.
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }

    #endregion
}
