using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;
using static Sendezentrale.YouTube.Chatseite;

namespace Sendezentrale.Twitch;

/// <summary>
/// Die Twitch-Anbindung: Anmeldung über OAuth (Geräte-Anmeldung), dazu Zeitplan, Kanal, Werbung,
/// Marker, Clips, Chat, Raid, Stream Together und die Zahlen des Leitstands über die Helix-Schnittstelle.
/// </summary>
public sealed class Twitchdienst : IGeraeteanmeldung, IZeitplanziel, ITwitchplanziel
{
    public const string Anmeldeadresse = "https://id.twitch.tv/oauth2";
    public const string Api = "https://api.twitch.tv/helix";
    /// <summary>Um so viele Sekunden schiebt Twitch die nächste Werbepause je Aufschub hinaus (fünf Minuten).</summary>
    public const int WerbungVerschiebenSekunden = 300;

    /// <summary>Die Zeitzone, in der die Termine bei Twitch stehen.</summary>
    public const string Zeitzone = Segmentwunsch.Zeitzone;

    public const string NurAffiliates = "Twitch lässt diesen Kanal keine einzelnen Termine in den Zeitplan eintragen — das dürfen nur Affiliates und Partner. Die Termine stehen weiter auf YouTube und auf der Webseite; ist der Kanal Affiliate, trägt «Twitch + YouTube abgleichen» sie nach.";

    /// <summary>
    /// Die Rechte der Anmeldung: Zeitplan und Kanal, dazu alles, was der Leitstand braucht.
    /// </summary>
    private static readonly string Rechte = string.Join(" ",
        new[] { "channel:manage:schedule", "channel:manage:broadcast" }.Concat(Leitstand.Rechte.Select(r => r.Recht)));

    /// <summary>Höchstens so viele Seiten des Zeitplans werden gelesen (je 25 Segmente).</summary>
    private const int ZeitplanSeiten = 10;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Einstellungen _stand;
    private readonly Action<Einstellungen>? _speichern;
    private readonly HttpClient _http;

    public Twitchdienst(Einstellungen einstellungen, Action<Einstellungen>? speichern)
        : this(einstellungen, speichern, null) { }

    /// <summary>
    /// The optional HttpClient replaces the shared one, so calls can be served without the network;
    /// the public constructor always passes null.
    /// </summary>
    internal Twitchdienst(Einstellungen einstellungen, Action<Einstellungen>? speichern, HttpClient? http)
    {
        _stand = einstellungen;
        _speichern = speichern;
        _http = http ?? Http;
    }

    private Einstellungen Stand => _stand;
    private void Sichern() => _speichern?.Invoke(Stand);

    private string ClientId => Stand.TwitchClientId.Trim();
    private string Zugang => EinstellungenSpeicher.Lesen(Stand.TwitchZugangGeschuetzt);
    private string Erneuerung => EinstellungenSpeicher.Lesen(Stand.TwitchErneuerungGeschuetzt);

    public string Name => "Twitch";

    /// <summary>Angemeldet ist, wer eine Client-ID und eine Erneuerung hinterlegt hat.</summary>
    public bool Angemeldet => ClientId.Length > 0 && Stand.TwitchErneuerungGeschuetzt.Length > 0;

    /// <summary>Twitch sagt einen Termin ab, statt ihn zu löschen.</summary>
    public bool KannAbsagen => true;

    public string Kennung(Streamtermin t) => t.TwitchKennung;

    public void Kennung(Streamtermin t, string wert) => t.TwitchKennung = wert;

    // --- Anmeldung (OAuth-Geräte-Ablauf) ---

    /// <summary>Fragt bei Twitch, welche Adresse und welchen Code man dort eintragen soll.</summary>
    public async Task<Geraetecode> AnmeldungStartenAsync(CancellationToken abbruch = default)
    {
        if (ClientId.Length == 0)
            throw new InvalidOperationException(Sprache.T("Keine Twitch-Client-ID eingetragen (⚙ Kanäle)."));

        using var antwort = await _http.PostAsync($"{Anmeldeadresse}/device",
            YouTubedienst.Formular(("client_id", ClientId), ("scopes", Rechte)), abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(Sprache.T("Twitch antwortet {0}: {1}", (int)antwort.StatusCode, Fehlertext(inhalt)));
        return GeraetecodeLesen(inhalt);
    }

    /// <summary>
    /// Wartet, bis der Code bei Twitch bestätigt ist, legt den Zugang ab und liest das Konto.
    /// </summary>
    /// <returns>Der Benutzername.</returns>
    public async Task<string> AnmeldungAbschliessenAsync(Geraetecode code, CancellationToken abbruch = default)
    {
        var (bestaetigt, inhalt) = await YouTubedienst.ZugangAbwartenAsync(_http, $"{Anmeldeadresse}/token", code, () =>
                YouTubedienst.Formular(("client_id", ClientId), ("scopes", Rechte), ("device_code", code.DeviceCode),
                    ("grant_type", "urn:ietf:params:oauth:grant-type:device_code")), Fehlertext, abbruch)
            ?? throw new TimeoutException(
                Sprache.T("Der Code ist abgelaufen, ohne dass er bei Twitch eingegeben wurde. Bitte neu anmelden."));
        if (!bestaetigt)
            throw new InvalidOperationException(Sprache.T("Twitch lehnt ab: {0}", Fehlertext(inhalt)));

        var (zugang, erneuerung) = TokenLesen(inhalt);
        Stand.TwitchZugangGeschuetzt = EinstellungenSpeicher.Schuetzen(zugang);
        Stand.TwitchErneuerungGeschuetzt = EinstellungenSpeicher.Schuetzen(erneuerung);
        // The rights of the new sign-in are not known until the account is read.
        Stand.TwitchRechte = string.Empty;
        Sichern();
        return await KontoPruefenAsync(abbruch);
    }

    /// <summary>Vergisst die Anmeldung; Name und Kennung des Kanals bleiben stehen.</summary>
    public void Abmelden()
    {
        Stand.TwitchZugangGeschuetzt = string.Empty;
        Stand.TwitchErneuerungGeschuetzt = string.Empty;
        Stand.TwitchRechte = string.Empty;
        Sichern();
    }

    /// <summary>
    /// Prüft die Anmeldung bei Twitch und merkt sich Benutzer, Kennung, Rechte und die Art des Kanals.
    /// </summary>
    /// <returns>Der Benutzername.</returns>
    public async Task<string> KontoPruefenAsync(CancellationToken abbruch = default)
    {
        var (login, kennung, rechte) = PruefungLesen(
            await SendenAsync(HttpMethod.Get, $"{Anmeldeadresse}/validate", null, "OAuth", abbruch));
        if (kennung.Length == 0)
            throw new InvalidOperationException(Sprache.T("Die Twitch-Anmeldung gehört zu keinem Benutzer."));
        string art;
        using (var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get, $"/users?id={Uri.EscapeDataString(kennung)}", null, abbruch)))
            art = Daten(dokument).Select(b => Text(b, "broadcaster_type")).FirstOrDefault() ?? string.Empty;

        Stand.TwitchBenutzer = login;
        Stand.TwitchBenutzerId = kennung;
        Stand.TwitchRechte = rechte;
        Stand.TwitchKanalart = art;
        Sichern();
        return login;
    }

    /// <summary>Die Kennung des eigenen Kanals — gemerkt, sonst beim Prüfen der Anmeldung gelesen.</summary>
    public async Task<string> KanalkennungAsync(CancellationToken abbruch = default)
    {
        if (Stand.TwitchBenutzerId.Length == 0)
            await KontoPruefenAsync(abbruch);
        return Stand.TwitchBenutzerId;
    }

    // --- Kanal und Sendung ---

    /// <summary>Titel und Kategorie des Kanals auf den Termin stellen.</summary>
    /// <returns>Was gesetzt wurde.</returns>
    public async Task<string> SendungVorbereitenAsync(Streamtermin t, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        var wunsch = Segmentwunsch.Aus(t);
        var felder = new Dictionary<string, object> { ["title"] = wunsch.Titel };
        var spiel = wunsch.Spiel ?? string.Empty;
        var kategorie = await KategorieAsync(spiel, abbruch);
        if (kategorie is not null) felder["game_id"] = kategorie;
        await ApiAsync(HttpMethod.Patch, $"/channels?broadcaster_id={ich}", JsonSerializer.Serialize(felder), abbruch);
        return spiel.Length == 0 || kategorie is not null
            ? Sprache.T("Twitch: Titel «{0}», Kategorie «{1}».", wunsch.Titel, spiel)
            : Sprache.T("Twitch: Titel «{0}» — die Kategorie «{1}» kennt Twitch nicht.", wunsch.Titel, spiel);
    }

    /// <summary>Die Kennung der Kategorie zum Namen — genau, sonst der erste Treffer der Suche; leer: keine.</summary>
    private async Task<string?> KategorieAsync(string name, CancellationToken abbruch)
    {
        name = name.Trim();
        if (name.Length == 0) return null;
        foreach (var adresse in new[] { $"/games?name={Uri.EscapeDataString(name)}", $"/search/categories?first=1&query={Uri.EscapeDataString(name)}" })
        {
            using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get, adresse, null, abbruch));
            var kennung = Daten(dokument).Select(d => Text(d, "id")).FirstOrDefault(k => k.Length > 0);
            if (kennung is not null) return kennung;
        }
        return null;
    }

    /// <summary>Ein Marker in der laufenden Sendung.</summary>
    /// <returns>Die Stelle in der Sendung, etwa «1:23:05».</returns>
    public async Task<string> MarkerSetzenAsync(string beschreibung, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        // Twitch takes at most 140 characters.
        var text = beschreibung.Length <= 140 ? beschreibung : beschreibung[..140];
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, "/streams/markers",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["user_id"] = ich, ["description"] = text }), abbruch));
        var stelle = Daten(dokument).Select(d => Zahl(d, "position_seconds")).FirstOrDefault() ?? 0;
        return Leitstand.Dauer(TimeSpan.FromSeconds(stelle));
    }

    /// <summary>Ein Clip der letzten Sekunden.</summary>
    /// <returns>Die Adresse des Clips.</returns>
    public async Task<string> ClipErstellenAsync(CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, $"/clips?broadcaster_id={ich}", null, abbruch));
        var kennung = Daten(dokument).Select(d => Text(d, "id")).FirstOrDefault(k => k.Length > 0)
            ?? throw new InvalidOperationException(Sprache.T("Twitch hat den Clip angelegt, aber keine Kennung zurückgegeben."));
        return "https://clips.twitch.tv/" + kennung;
    }

    /// <summary>Startet eine Werbepause von höchstens 180 Sekunden.</summary>
    public async Task<string> WerbungStartenAsync(int sekunden, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, "/channels/commercial",
            JsonSerializer.Serialize(new Dictionary<string, object> { ["broadcaster_id"] = ich, ["length"] = Math.Clamp(sekunden, 1, 180) }), abbruch));
        var daten = Daten(dokument).FirstOrDefault();
        var meldung = Text(daten, "message");
        return meldung.Length > 0 ? meldung : Sprache.T("Werbung läuft ({0} Sek.).", Zahl(daten, "length") ?? sekunden);
    }

    /// <summary>Schiebt die nächste Werbepause hinaus.</summary>
    /// <returns>Wann die nächste Werbung kommt und wie oft noch geschoben werden kann.</returns>
    public async Task<Leitstandwerte> WerbungVerschiebenAsync(CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, $"/channels/ads/schedule/snooze?broadcaster_id={ich}", null, abbruch));
        var daten = Daten(dokument).FirstOrDefault();
        // Ads can only be snoozed while live.
        return new Leitstandwerte { Live = true, NaechsteWerbung = Zeit(daten, "next_ad_at"), Verschiebbar = Zahl(daten, "snooze_count") };
    }

    /// <summary>
    /// Die Zahlen des Kanals für den Leitstand. Was die Anmeldung nicht darf oder Twitch nicht
    /// beantwortet, bleibt leer; nur der Stand der Sendung muss gelingen.
    /// </summary>
    public async Task<Leitstandwerte> LeitstandwerteAsync(CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        var rechte = Stand.TwitchRechte;

        Leitstandwerte werte;
        using (var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get, $"/streams?user_id={ich}", null, abbruch)))
        {
            var sendung = Daten(dokument).FirstOrDefault();
            werte = sendung.ValueKind == JsonValueKind.Object
                ? new Leitstandwerte { Live = true, Beginn = Zeit(sendung, "started_at"), Zuschauer = Zahl(sendung, "viewer_count") }
                : new Leitstandwerte { Live = false };
        }

        // Ein Teil, den Twitch ablehnt, bleibt leer — die übrigen Kacheln zeigen trotzdem.
        async Task<Leitstandwerte> Teil(string recht, string adresse, Func<JsonDocument, Leitstandwerte> lesen)
        {
            if (!Leitstand.HatRecht(rechte, recht)) return werte;
            try
            {
                using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get, adresse, null, abbruch));
                return lesen(dokument);
            }
            catch (TwitchFehler) { return werte; }
        }

        werte = await Teil("moderator:read:followers", $"/channels/followers?first=1&broadcaster_id={ich}",
            d => werte with { Follower = Zahl(d.RootElement, "total") });
        werte = await Teil("channel:read:subscriptions", $"/subscriptions?first=1&broadcaster_id={ich}",
            d => werte with { Abos = Zahl(d.RootElement, "total"), AboPunkte = Zahl(d.RootElement, "points") });
        werte = await Teil("channel:read:ads", $"/channels/ads?broadcaster_id={ich}", d =>
        {
            var w = Daten(d).FirstOrDefault();
            return werte with { NaechsteWerbung = Zeit(w, "next_ad_at"), VorrollFreiSekunden = Zahl(w, "preroll_free_time"), Verschiebbar = Zahl(w, "snooze_count") };
        });
        werte = await Teil("moderator:read:chatters", $"/chat/chatters?first=1&broadcaster_id={ich}&moderator_id={ich}",
            d => werte with { Chatter = Zahl(d.RootElement, "total") });
        werte = await Teil("channel:read:goals", $"/goals?broadcaster_id={ich}", d =>
        {
            var ziel = Daten(d).FirstOrDefault();
            if (ziel.ValueKind != JsonValueKind.Object) return werte;
            var titel = Text(ziel, "description");
            return werte with
            {
                ZielTitel = titel.Length > 0 ? titel : Text(ziel, "type"),
                ZielStand = Zahl(ziel, "current_amount"),
                ZielZiel = Zahl(ziel, "target_amount"),
            };
        });
        return werte;
    }

    /// <summary>Meldet ein Ereignis für die EventSub-Sitzung an.</summary>
    public async Task EreignisAbonnierenAsync(string sitzung, string typ, string version,
        Dictionary<string, string> bedingung, CancellationToken abbruch = default)
        => await ApiAsync(HttpMethod.Post, "/eventsub/subscriptions", JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["type"] = typ,
            ["version"] = version,
            ["condition"] = bedingung,
            ["transport"] = new Dictionary<string, string> { ["method"] = "websocket", ["session_id"] = sitzung },
        }), abbruch);

    // --- Andere Kanäle ---

    /// <summary>Welche der Kanäle gerade live sind — Kanal und Zuschauerzahl.</summary>
    public async Task<IReadOnlyDictionary<string, int>> LiveAsync(IEnumerable<string> kanaele, CancellationToken abbruch = default)
    {
        var live = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var logins = Logins(kanaele);
        if (logins.Count == 0) return live;
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get,
            "/streams?first=100&" + string.Join("&", logins.Select(l => "user_login=" + Uri.EscapeDataString(l))), null, abbruch));
        foreach (var sendung in Daten(dokument))
            if (Text(sendung, "user_login") is { Length: > 0 } login)
                live[login] = Zahl(sendung, "viewer_count") ?? 0;
        return live;
    }

    /// <summary>Die Kanäle, die Twitch zum Suchtext findet.</summary>
    public async Task<IReadOnlyList<Kanaltreffer>> KanaeleSuchenAsync(string suche, int anzahl, CancellationToken abbruch = default)
    {
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get,
            $"/search/channels?first={Math.Clamp(anzahl, 1, 100)}&query={Uri.EscapeDataString(suche.Trim())}", null, abbruch));
        return Daten(dokument).Select(k => new Kanaltreffer(Text(k, "broadcaster_login"), Text(k, "display_name"),
            Text(k, "game_name"), k.TryGetProperty("is_live", out var an) && an.ValueKind == JsonValueKind.True,
            Text(k, "thumbnail_url"))).ToList();
    }

    /// <summary>Startet einen Raid zum Kanal.</summary>
    public async Task<string> RaidAsync(string kanal, CancellationToken abbruch = default)
    {
        var login = Partner.Login(kanal);
        var ziel = (await KennungenAsync([login], abbruch)).GetValueOrDefault(login)
            ?? throw new InvalidOperationException(Sprache.T("Twitch kennt den Kanal «{0}» nicht.", kanal));
        var ich = await KanalkennungAsync(abbruch);
        await ApiAsync(HttpMethod.Post, $"/raids?from_broadcaster_id={ich}&to_broadcaster_id={ziel}", null, abbruch);
        return Sprache.T("Raid zu {0} läuft — Twitch schickt die Zuschauer nach dem Countdown hinüber.", login);
    }

    /// <summary>Eine Nachricht in den eigenen Chat.</summary>
    public async Task ChatSendenAsync(string text, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, "/chat/messages",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["broadcaster_id"] = ich, ["sender_id"] = ich, ["message"] = text }), abbruch));
        var antwort = Daten(dokument).FirstOrDefault();
        if (antwort.ValueKind == JsonValueKind.Object && antwort.TryGetProperty("is_sent", out var gesendet) && gesendet.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(Sprache.T("Twitch hat die Nachricht nicht angenommen: {0}",
                antwort.TryGetProperty("drop_reason", out var grund) ? Text(grund, "message") : string.Empty));
    }

    /// <summary>Lädt die Kanäle in die Stream-Together-Sitzung ein; ohne Sitzung wird eine begonnen.</summary>
    /// <returns>Die eingeladenen Kanäle.</returns>
    public async Task<IReadOnlyList<string>> StreamTogetherEinladenAsync(IEnumerable<string> kanaele, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        var gaeste = (await KennungenAsync(Logins(kanaele), abbruch)).Where(g => g.Value != ich).ToList();
        if (gaeste.Count == 0) return [];

        string sitzung;
        using (var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get, $"/guest_star/session?broadcaster_id={ich}&moderator_id={ich}", null, abbruch)))
            sitzung = Daten(dokument).Select(s => Text(s, "id")).FirstOrDefault(s => s.Length > 0) ?? string.Empty;
        if (sitzung.Length == 0)
        {
            using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Post, $"/guest_star/session?broadcaster_id={ich}", null, abbruch));
            sitzung = Daten(dokument).Select(s => Text(s, "id")).FirstOrDefault(s => s.Length > 0)
                ?? throw new InvalidOperationException(Sprache.T("Twitch hat keine Stream-Together-Sitzung begonnen."));
        }

        var eingeladen = new List<string>();
        foreach (var (login, kennung) in gaeste)
        {
            await ApiAsync(HttpMethod.Post, $"/guest_star/invites?broadcaster_id={ich}&moderator_id={ich}"
                + $"&session_id={Uri.EscapeDataString(sitzung)}&guest_id={kennung}", null, abbruch);
            eingeladen.Add(login);
        }
        return eingeladen;
    }

    /// <summary>Die gültigen Kanalnamen, jeder einmal, höchstens hundert.</summary>
    private static List<string> Logins(IEnumerable<string> kanaele)
        => kanaele.Select(k => Partner.Login(k)).Where(l => l.Length > 0).Distinct().Take(100).ToList();

    /// <summary>Die Benutzerkennungen zu Kanalnamen; unbekannte fehlen.</summary>
    private async Task<Dictionary<string, string>> KennungenAsync(IReadOnlyCollection<string> logins, CancellationToken abbruch)
    {
        var kennungen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gueltig = logins.Where(l => l.Length > 0).ToList();
        if (gueltig.Count == 0) return kennungen;
        using var dokument = JsonDocument.Parse(await ApiAsync(HttpMethod.Get,
            "/users?" + string.Join("&", gueltig.Select(l => "login=" + Uri.EscapeDataString(l))), null, abbruch));
        foreach (var benutzer in Daten(dokument))
            kennungen[Text(benutzer, "login")] = Text(benutzer, "id");
        return kennungen;
    }

    // --- Einzelne Termine (IZeitplanziel) ---

    /// <summary>Legt den Termin als einzelnes Segment an; nur Affiliates und Partner dürfen das.</summary>
    public async Task<string> AnlegenAsync(Streamtermin t, CancellationToken abbruch)
    {
        var wunsch = Segmentwunsch.Aus(t);
        try
        {
            return await SegmentAnlegenAsync(wunsch.Beginn, wunsch.DauerMinuten, wunsch.Titel, wunsch.Spiel ?? string.Empty, false, abbruch);
        }
        catch (TwitchFehler f) when (f.Status is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
            && (f.Message.Contains("affiliate", StringComparison.OrdinalIgnoreCase) || f.Message.Contains("partner", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(Sprache.T(NurAffiliates), f);
        }
    }

    /// <summary>Das Segment auf den Termin stellen, abgesagt oder nicht; <c>false</c>, wenn es das Segment nicht mehr gibt.</summary>
    public async Task<bool> AendernAsync(string kennung, Streamtermin t, CancellationToken abbruch)
    {
        var wunsch = Segmentwunsch.Aus(t);
        var felder = new Dictionary<string, object>
        {
            ["start_time"] = wunsch.BeginnUtc,
            ["duration"] = wunsch.DauerMinuten.ToString(CultureInfo.InvariantCulture),
            ["title"] = wunsch.Titel,
            ["timezone"] = Zeitzone,
            ["is_canceled"] = wunsch.Abgesagt,
        };
        return await SegmentAendernAsync(kennung, felder, wunsch.Spiel ?? string.Empty, abbruch);
    }

    /// <summary>Das Segment entfernen; ein schon verschwundenes gilt als entfernt.</summary>
    public async Task<bool> LoeschenAsync(string kennung, CancellationToken abbruch)
    {
        await SegmentLoeschenAsync(kennung, abbruch);
        return true;
    }

    // --- Wiederkehrende Segmente und Urlaub (ITwitchplanziel) ---

    /// <summary>Liest den Zeitplan ab jetzt, Seite um Seite (höchstens zehn).</summary>
    public async Task<Twitchzeitplanstand> ZeitplanLesenAsync(CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        var segmente = new List<Twitchsegment>();
        Twitchurlaub? urlaub = null;
        var weiter = string.Empty;
        for (var seite = 0; seite < ZeitplanSeiten; seite++)
        {
            string json;
            try
            {
                json = await ApiAsync(HttpMethod.Get, $"/schedule?first=25&broadcaster_id={ich}"
                    + (weiter.Length > 0 ? "&after=" + Uri.EscapeDataString(weiter) : string.Empty), null, abbruch);
            }
            // Ohne ein einziges Segment antwortet Twitch mit 404 — der Zeitplan ist leer.
            catch (TwitchFehler f) when (f.Status == HttpStatusCode.NotFound && seite == 0) { return Twitchzeitplanstand.Leer; }
            var (teil, ferien, naechste) = ZeitplanLesen(json);
            segmente.AddRange(teil);
            urlaub ??= ferien;
            if (naechste.Length == 0 || teil.Count == 0)
                return new Twitchzeitplanstand(segmente, urlaub, true, null);
            weiter = naechste;
        }
        return new Twitchzeitplanstand(segmente, urlaub, false, segmente.Count > 0 ? segmente.Max(s => s.Beginn) : null);
    }

    public async Task<string> WiederkehrendAnlegenAsync(DateTime start, int dauerMinuten, string titel, string kategorieName, CancellationToken abbruch = default)
        => await SegmentAnlegenAsync(start, dauerMinuten, titel, kategorieName, true, abbruch);

    public async Task<bool> SegmentNachziehenAsync(string kennung, string titel, int dauerMinuten, string kategorieName, CancellationToken abbruch = default)
        => await SegmentAendernAsync(kennung, new Dictionary<string, object>
        {
            ["title"] = Segmenttitel(titel),
            ["duration"] = Segmentdauer(dauerMinuten).ToString(CultureInfo.InvariantCulture),
        }, kategorieName, abbruch);

    /// <summary>Sagt das nächste Vorkommen ab — Twitch sagt bei wiederkehrenden Segmenten immer das nächste ab.</summary>
    public async Task<bool> NaechstesAbsagenAsync(string kennung, CancellationToken abbruch = default)
        => await SegmentAendernAsync(kennung, new Dictionary<string, object> { ["is_canceled"] = true }, string.Empty, abbruch);

    /// <summary>Entfernt das Segment — bei einem wiederkehrenden alle Vorkommen; ein schon verschwundenes gilt als entfernt.</summary>
    public async Task SegmentLoeschenAsync(string kennung, CancellationToken abbruch)
    {
        var ich = await KanalkennungAsync(abbruch);
        try
        {
            await ApiAsync(HttpMethod.Delete, $"/schedule/segment?broadcaster_id={ich}&id={Uri.EscapeDataString(kennung)}", null, abbruch);
        }
        catch (TwitchFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            // Schon weg — das war das Ziel.
        }
    }

    public async Task UrlaubSetzenAsync(DateTime von, DateTime bis, CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        await ApiAsync(HttpMethod.Patch, $"/schedule/settings?broadcaster_id={ich}&is_vacation_enabled=true"
            + $"&vacation_start_time={Uri.EscapeDataString(Utc(von))}&vacation_end_time={Uri.EscapeDataString(Utc(bis))}"
            + $"&timezone={Uri.EscapeDataString(Zeitzone)}", null, abbruch);
    }

    public async Task UrlaubAufhebenAsync(CancellationToken abbruch = default)
    {
        var ich = await KanalkennungAsync(abbruch);
        await ApiAsync(HttpMethod.Patch, $"/schedule/settings?broadcaster_id={ich}&is_vacation_enabled=false", null, abbruch);
    }

    private async Task<string> SegmentAnlegenAsync(DateTime start, int dauerMinuten, string titel, string kategorieName, bool wiederkehrend, CancellationToken abbruch)
    {
        var ich = await KanalkennungAsync(abbruch);
        var felder = new Dictionary<string, object>
        {
            ["start_time"] = Utc(start),
            ["timezone"] = Zeitzone,
            ["is_recurring"] = wiederkehrend,
            ["duration"] = Segmentdauer(dauerMinuten).ToString(CultureInfo.InvariantCulture),
            ["title"] = Segmenttitel(titel),
        };
        if (await KategorieAsync(kategorieName, abbruch) is { } kategorie) felder["category_id"] = kategorie;
        var (segmente, _, _) = ZeitplanLesen(await ApiAsync(HttpMethod.Post, $"/schedule/segment?broadcaster_id={ich}",
            JsonSerializer.Serialize(felder), abbruch));
        return segmente.Select(s => s.Kennung).FirstOrDefault(k => k.Length > 0)
            ?? throw new InvalidOperationException(Sprache.T("Twitch hat das Segment angelegt, aber keine Kennung zurückgegeben."));
    }

    /// <summary>Ändert ein Segment; <c>false</c>, wenn es das Segment nicht mehr gibt.</summary>
    private async Task<bool> SegmentAendernAsync(string kennung, Dictionary<string, object> felder, string kategorieName, CancellationToken abbruch)
    {
        var ich = await KanalkennungAsync(abbruch);
        if (await KategorieAsync(kategorieName, abbruch) is { } kategorie) felder["category_id"] = kategorie;
        try
        {
            await ApiAsync(HttpMethod.Patch, $"/schedule/segment?broadcaster_id={ich}&id={Uri.EscapeDataString(kennung)}",
                JsonSerializer.Serialize(felder), abbruch);
            return true;
        }
        catch (TwitchFehler f) when (f.Status == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    // --- Segmente: Dauer, Titel, Stamm ---

    /// <summary>Die Dauer, die Twitch annimmt: zwischen 30 und 1380 Minuten.</summary>
    public static int Segmentdauer(int minuten)
        => Math.Clamp(minuten, Segmentwunsch.DauerMindestens, Segmentwunsch.DauerHoechstens);

    /// <summary>Der Titel, den Twitch annimmt: nie leer, höchstens 140 Zeichen.</summary>
    public static string Segmenttitel(string titel)
    {
        var x = (titel ?? string.Empty).Trim();
        if (x.Length == 0) x = "Stream";
        return x.Length <= Segmentwunsch.TitelHoechstens ? x : x[..(Segmentwunsch.TitelHoechstens - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Der Stamm einer Segmentkennung. Twitch gibt jedem Vorkommen eines wiederkehrenden Segments eine
    /// eigene Kennung — Base64 von <c>{"segmentID":…,"isoYear":…,"isoWeek":…}</c>; der Stamm ist die
    /// <c>segmentID</c>, allen Vorkommen gemein. Lässt sich die Kennung nicht so lesen, ist sie selbst der Stamm.
    /// </summary>
    public static string Segmentstamm(string kennung)
    {
        var roh = (kennung ?? string.Empty).Trim();
        var gepolstert = roh.PadRight(roh.Length + (4 - roh.Length % 4) % 4, '=');
        var puffer = new byte[gepolstert.Length];
        if (Convert.TryFromBase64String(gepolstert, puffer, out var laenge))
        {
            try
            {
                using var dokument = JsonDocument.Parse(puffer.AsMemory(0, laenge));
                if (dokument.RootElement.ValueKind == JsonValueKind.Object && Text(dokument.RootElement, "segmentID") is { Length: > 0 } stamm)
                    return stamm;
            }
            catch (JsonException) { }
        }
        return roh;
    }

    // --- Aufrufe ---

    private Task<string> ApiAsync(HttpMethod methode, string pfad, string? koerper, CancellationToken abbruch)
        => SendenAsync(methode, Api + pfad, koerper, "Bearer", abbruch);

    private async Task<string> SendenAsync(HttpMethod methode, string adresse, string? koerper, string art, CancellationToken abbruch)
    {
        if (!Angemeldet)
            throw new InvalidOperationException(Sprache.T("Bei Twitch ist niemand angemeldet (⚙ Kanäle)."));

        // Ein abgelaufener Zugang wird einmal mit der Erneuerung neu geholt und der Aufruf ein zweites Mal versucht.
        for (var versuch = 0;; versuch++)
        {
            using var anfrage = new HttpRequestMessage(methode, adresse);
            anfrage.Headers.TryAddWithoutValidation("Authorization", $"{art} {Zugang}");
            anfrage.Headers.TryAddWithoutValidation("Client-Id", ClientId);
            if (koerper is not null)
                anfrage.Content = new StringContent(koerper, Encoding.UTF8, "application/json");

            using var antwort = await _http.SendAsync(anfrage, abbruch);
            var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
            if (antwort.IsSuccessStatusCode)
                return inhalt;
            if (antwort.StatusCode == HttpStatusCode.Unauthorized && versuch == 0)
            {
                await ErneuernAsync(abbruch);
                continue;
            }
            throw new TwitchFehler(antwort.StatusCode, Fehlertext(inhalt));
        }
    }

    /// <summary>
    /// Den Zugang mit der Erneuerung neu holen. Weist Twitch die Erneuerung ab, wird die Anmeldung
    /// verworfen; ist Twitch nur gestört, bleibt sie.
    /// </summary>
    private async Task ErneuernAsync(CancellationToken abbruch)
    {
        var gesendet = Stand.TwitchErneuerungGeschuetzt;
        using var antwort = await _http.PostAsync($"{Anmeldeadresse}/token",
            YouTubedienst.Formular(("client_id", ClientId), ("grant_type", "refresh_token"), ("refresh_token", Erneuerung)), abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);

        if (!antwort.IsSuccessStatusCode)
        {
            if (antwort.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized))
                throw new HttpRequestException(Sprache.T(
                    "Twitch ist beim Erneuern der Anmeldung gerade gestört ({0}) — die Anmeldung bleibt, es wird später wieder versucht. ({1})",
                    (int)antwort.StatusCode, Fehlertext(inhalt)), null, antwort.StatusCode);
            // Nur verwerfen, wenn inzwischen keine neuere Erneuerung abgelegt wurde.
            if (Stand.TwitchErneuerungGeschuetzt == gesendet)
                Abmelden();
            throw new InvalidOperationException(Sprache.T(
                "Die Twitch-Anmeldung ist abgelaufen — bitte unter ⚙ Kanäle neu anmelden. ({0})", Fehlertext(inhalt)));
        }

        var (zugang, erneuerung) = TokenLesen(inhalt);
        Stand.TwitchZugangGeschuetzt = EinstellungenSpeicher.Schuetzen(zugang);
        // Twitch gibt bei jeder Erneuerung eine neue Erneuerung aus; die alte gilt dann nicht mehr.
        if (erneuerung.Length > 0)
            Stand.TwitchErneuerungGeschuetzt = EinstellungenSpeicher.Schuetzen(erneuerung);
        Sichern();
    }

    #region Lesen aus den Aufrufen

    /// <summary>Eine Zahl — Twitch schickt manche als Text.</summary>
    private static int? Zahl(JsonElement element, string feld)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(feld, out var wert)) return null;
        if (wert.ValueKind == JsonValueKind.Number && wert.TryGetInt32(out var zahl)) return zahl;
        return wert.ValueKind == JsonValueKind.String && int.TryParse(wert.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out zahl) ? zahl : null;
    }

    /// <summary>Ein Zeitpunkt — als Unix-Sekunden (0 heisst keiner) oder als RFC-3339-Text.</summary>
    private static DateTimeOffset? Zeit(JsonElement element, string feld)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(feld, out var wert)) return null;
        var text = wert.ValueKind switch
        {
            JsonValueKind.Number => wert.GetRawText(),
            JsonValueKind.String => wert.GetString() ?? string.Empty,
            _ => string.Empty,
        };
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sekunden))
            return sekunden > 0 ? DateTimeOffset.FromUnixTimeSeconds(sekunden) : null;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var zeit) ? zeit : null;
    }

    /// <summary>Die Einträge unter <c>data</c>.</summary>
    private static IEnumerable<JsonElement> Daten(JsonDocument dokument)
        => dokument.RootElement.ValueKind == JsonValueKind.Object && dokument.RootElement.TryGetProperty("data", out var daten)
           && daten.ValueKind == JsonValueKind.Array ? daten.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>Beginn als UTC-Stempel, wie Twitch ihn will.</summary>
    private static string Utc(DateTime zeit) => new DateTimeOffset(zeit).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    internal static Geraetecode GeraetecodeLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        var adresse = Text(wurzel, "verification_uri");
        return new Geraetecode(wurzel.GetProperty("device_code").GetString() ?? string.Empty,
            wurzel.GetProperty("user_code").GetString() ?? string.Empty,
            adresse.Length > 0 ? adresse : "https://www.twitch.tv/activate",
            Zahl(wurzel, "interval") ?? 5, Zahl(wurzel, "expires_in") ?? 1800);
    }

    internal static (string Zugang, string Erneuerung) TokenLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        return (wurzel.GetProperty("access_token").GetString() ?? string.Empty, Text(wurzel, "refresh_token"));
    }

    /// <summary>Benutzer, Kennung und Rechte (mit Leerzeichen getrennt) aus der Prüfung des Zugangs.</summary>
    internal static (string Login, string Kennung, string Rechte) PruefungLesen(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        var rechte = wurzel.TryGetProperty("scopes", out var liste) && liste.ValueKind == JsonValueKind.Array
            ? string.Join(" ", liste.EnumerateArray().Select(r => r.GetString()).Where(r => !string.IsNullOrEmpty(r)))
            : string.Empty;
        return (Text(wurzel, "login"), Text(wurzel, "user_id"), rechte);
    }

    /// <summary>Segmente, Urlaub und die Marke der nächsten Seite aus einer Zeitplan-Antwort.</summary>
    internal static (List<Twitchsegment> Segmente, Twitchurlaub? Urlaub, string Naechste) ZeitplanLesen(string json)
    {
        var segmente = new List<Twitchsegment>();
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        var naechste = wurzel.TryGetProperty("pagination", out var seiten) ? Text(seiten, "cursor") : string.Empty;
        if (!wurzel.TryGetProperty("data", out var daten) || daten.ValueKind != JsonValueKind.Object)
            return (segmente, null, naechste);
        if (daten.TryGetProperty("segments", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in liste.EnumerateArray())
            {
                if (Zeit(s, "start_time") is not { } beginn) continue;
                var kategorie = s.TryGetProperty("category", out var k) ? Text(k, "name") : string.Empty;
                segmente.Add(new Twitchsegment(Text(s, "id"), beginn, Zeit(s, "end_time") ?? beginn, Text(s, "title"),
                    s.TryGetProperty("is_recurring", out var w) && w.ValueKind == JsonValueKind.True,
                    Text(s, "canceled_until").Length > 0, kategorie));
            }
        }
        Twitchurlaub? urlaub = daten.TryGetProperty("vacation", out var ferien) && Zeit(ferien, "start_time") is { } von && Zeit(ferien, "end_time") is { } bis
            ? new Twitchurlaub(von, bis) : null;
        return (segmente, urlaub, naechste);
    }

    /// <summary>Die Fehlermeldung aus einer Twitch-Antwort, sonst die Antwort selbst (gekürzt auf 300 Zeichen).</summary>
    internal static string Fehlertext(string inhalt)
    {
        try
        {
            using var dokument = JsonDocument.Parse(inhalt);
            if (Text(dokument.RootElement, "message") is { Length: > 0 } meldung) return meldung;
            if (Text(dokument.RootElement, "error") is { Length: > 0 } fehler) return fehler;
        }
        catch (JsonException)
        {
        }
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }

    #endregion
}
