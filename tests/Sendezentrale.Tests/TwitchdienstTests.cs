/*
 * Drives the Twitch service against an in-process HttpMessageHandler that mimics the token
 * endpoints and the Helix calls the service makes. The handler keeps schedule segments in memory
 * and logs every request. Each test builds logged-in settings with protected tokens and hands
 * them, with a save callback, to the service. It then runs the weekly plan sync, the
 * single-appointment sync, paged schedule reads, token refresh or EventSub subscriptions, and
 * checks both the results and what reached the handler. The static helpers for segment duration,
 * title and stem are tested on their own.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;

namespace Sendezentrale.Tests;

/// <summary>Der Twitch-Dienst gegen eine Gegenstelle im Prozess, die wie Helix und die Anmeldung von Twitch antwortet.</summary>
public class TwitchdienstTests
{
    /// <summary>
    /// Broadcaster id the handler reports in schedule and validation answers; settings built by
    /// Angemeldet use it as the user id.
    /// </summary>
    private const string Kanal = "141981764";
    /// <summary>
    /// Reference day from which the plans and the expected segment starts are counted.
    /// </summary>
    private static readonly DateTime Montag = new(2026, 3, 2);

    /// <summary>
    /// Twitch im Prozess: die Anmeldung (<c>id.twitch.tv/oauth2</c>) und die Helix-Aufrufe, die der Dienst braucht,
    /// mit einem Zeitplan aus Segmenten. Jedes Vorkommen eines Segments trägt seine eigene Kennung —
    /// Base64 von <c>{"segmentID":…,"isoYear":…,"isoWeek":…}</c>, wie bei Twitch.
    /// </summary>
    private sealed class Twitchattrappe : HttpMessageHandler
    {
        /// <summary>
        /// One schedule series; a recurring one has two occurrences, and cancellations are kept per
        /// ISO week.
        /// </summary>
        public sealed class Segment
        {
            /// <summary>
            /// Random stem shared by all occurrence ids of this segment.
            /// </summary>
            public string Stamm { get; } = Guid.NewGuid().ToString();
            public DateTimeOffset Beginn { get; set; }
            public int Minuten { get; set; }
            public string Titel { get; set; } = string.Empty;
            public string Kategorie { get; set; } = string.Empty;
            public bool Wiederkehrend { get; set; } = true;
            /// <summary>
            /// ISO week numbers whose occurrence is reported as cancelled.
            /// </summary>
            public HashSet<int> AbgesagtInWoche { get; } = [];

            /// <summary>Die Vorkommen: ein wiederkehrendes in dieser und der nächsten Woche.</summary>
            public IEnumerable<DateTimeOffset> Vorkommen => Wiederkehrend ? [Beginn, Beginn.AddDays(7)] : [Beginn];
        }

        public List<Segment> Segmente { get; } = [];
        /// <summary>
        /// Every request in arrival order, with method, URL without query, Authorization header and
        /// body, so tests can count writes and inspect the bearer tokens sent.
        /// </summary>
        public List<(HttpMethod Methode, string Adresse, string Anmeldung, string Koerper)> Anfragen { get; } = [];
        /// <summary>Der Zugang, den Twitch gerade annimmt.</summary>
        public string Zugang { get; set; } = "zugang";
        /// <summary>Die Antwort auf eine Erneuerung: <c>null</c> gibt einen neuen Zugang aus, sonst dieser Fehler.</summary>
        public HttpStatusCode? Erneuerung { get; set; }
        /// <summary>
        /// Type plus serialised condition of each EventSub subscription, used to answer duplicates
        /// with 409.
        /// </summary>
        private readonly HashSet<string> _abos = [];

        /// <summary>
        /// ISO week of the UTC instant; occurrence ids and the cancellation lookup both rely on it.
        /// </summary>
        public static int Woche(DateTimeOffset t) => ISOWeek.GetWeekOfYear(t.UtcDateTime);

        public static string Kennung(Segment s, DateTimeOffset vorkommen) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { segmentID = s.Stamm, isoYear = ISOWeek.GetYear(vorkommen.UtcDateTime), isoWeek = Woche(vorkommen) })));

        /// <summary>
        /// Reverses Kennung: bad base64, bad JSON or an unknown stem gives null, which the handlers
        /// turn into 404.
        /// </summary>
        private (Segment Segment, int Woche)? Finden(string? kennung)
        {
            try
            {
                var json = JsonNode.Parse(Convert.FromBase64String(kennung ?? string.Empty))!;
                var segment = Segmente.FirstOrDefault(s => s.Stamm == (string?)json["segmentID"]);
                return segment is null ? null : (segment, (int)json["isoWeek"]!);
            }
            catch (Exception f) when (f is FormatException or JsonException) { return null; }
        }

        /// <summary>
        /// Helix timestamps: UTC with a Z suffix, formatted with the invariant culture.
        /// </summary>
        private static string Zeit(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// One occurrence in Helix shape; canceled_until is set only for a cancelled week, and a
        /// category only when the segment has one, always named Rennspiel.
        /// </summary>
        private object Vorkommen(Segment s, DateTimeOffset beginn) => new
        {
            id = Kennung(s, beginn),
            start_time = Zeit(beginn),
            end_time = Zeit(beginn.AddMinutes(s.Minuten)),
            title = s.Titel,
            canceled_until = s.AbgesagtInWoche.Contains(Woche(beginn)) ? Zeit(beginn.AddMinutes(s.Minuten)) : null,
            category = s.Kategorie.Length > 0 ? new { id = s.Kategorie, name = "Rennspiel" } : null,
            is_recurring = s.Wiederkehrend,
        };

        /// <summary>
        /// Helix schedule envelope; a cursor is included only when another page follows.
        /// </summary>
        private static object Zeitplan(IEnumerable<object> segmente, string? weiter = null) => new
        {
            data = new { segments = segmente, broadcaster_id = Kanal, broadcaster_name = "Kanal", broadcaster_login = "kanal", vacation = (object?)null },
            pagination = weiter is null ? new { } : (object)new { cursor = weiter },
        };

        private static HttpResponseMessage Antwort(HttpStatusCode status, object? inhalt = null) => new(status)
        {
            Content = new StringContent(inhalt is null ? string.Empty : JsonSerializer.Serialize(inhalt), Encoding.UTF8, "application/json"),
        };

        private static HttpResponseMessage Fehler(HttpStatusCode status, string meldung) =>
            Antwort(status, new { error = status.ToString(), status = (int)status, message = meldung });

        /// <summary>
        /// Logs the request and answers the token endpoints without Helix credentials. Every other
        /// call needs the current bearer token and the client id, and is then dispatched on method
        /// and path.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
        {
            var koerper = anfrage.Content is null ? string.Empty : await anfrage.Content.ReadAsStringAsync(abbruch);
            var anmeldung = anfrage.Headers.TryGetValues("Authorization", out var werte) ? werte.Single() : string.Empty;
            var adresse = anfrage.RequestUri!;
            Anfragen.Add((anfrage.Method, adresse.GetLeftPart(UriPartial.Path), anmeldung, koerper));
            var frage = HttpUtility.ParseQueryString(adresse.Query);

            switch (adresse.Host, adresse.AbsolutePath)
            {
                case ("id.twitch.tv", "/oauth2/token"):
                    var formular = HttpUtility.ParseQueryString(koerper);
                    // A refresh needs the refresh_token grant and the client id klient.
                    if (formular["grant_type"] != "refresh_token" || formular["client_id"] != "klient") return Fehler(HttpStatusCode.BadRequest, "missing client id");
                    // A set Erneuerung simulates failure; with BadRequest it carries the message
                    // the service is expected to pass on.
                    if (Erneuerung is { } status) return Fehler(status, status == HttpStatusCode.BadRequest ? "Invalid refresh token" : "upstream");
                    // After a successful refresh only the new token is accepted.
                    Zugang = "neu";
                    return Antwort(HttpStatusCode.OK, new { access_token = "neu", refresh_token = "neu-erneuerung", scope = new[] { "channel:manage:schedule" }, token_type = "bearer" });
                case ("id.twitch.tv", "/oauth2/validate"):
                    // Validation expects the OAuth scheme rather than Bearer, and it reports the
                    // scopes, the login and the user id.
                    return anmeldung != "OAuth " + Zugang ? Fehler(HttpStatusCode.Unauthorized, "invalid access token")
                        : Antwort(HttpStatusCode.OK, new { client_id = "klient", login = "kanal", scopes = new[] { "channel:manage:schedule", "moderator:read:followers" }, user_id = Kanal, expires_in = 5000 });
            }

            // Any Helix call with an outdated token or a wrong client id gets 401; the refresh
            // test depends on this rejection.
            if (anmeldung != "Bearer " + Zugang || !anfrage.Headers.TryGetValues("Client-Id", out var klient) || klient.Single() != "klient")
                return Fehler(HttpStatusCode.Unauthorized, "Invalid OAuth token");

            switch (anfrage.Method.Method, adresse.AbsolutePath)
            {
                case ("GET", "/helix/users"):
                    return Antwort(HttpStatusCode.OK, new { data = new[] { new { id = Kanal, login = "kanal", display_name = "Kanal", broadcaster_type = "affiliate" } } });
                case ("GET", "/helix/games"):
                    // Only the name Rennspiel resolves to a game id, and that id ends up as the
                    // segment's category.
                    return Antwort(HttpStatusCode.OK, new { data = frage["name"] == "Rennspiel" ? new[] { new { id = "33214", name = "Rennspiel" } } : [] });
                case ("GET", "/helix/search/categories"):
                    return Antwort(HttpStatusCode.OK, new { data = Array.Empty<object>() });
                case ("GET", "/helix/schedule"):
                {
                    // Ohne ein einziges Segment antwortet Twitch mit 404; sonst Seite um Seite, mit der Marke der nächsten.
                    if (Segmente.Count == 0) return Fehler(HttpStatusCode.NotFound, "segments were either not found or do not exist");
                    // All occurrences of all segments in start order; the cursor is just an offset
                    // into this list, and first is the page size.
                    var alle = Segmente.SelectMany(s => s.Vorkommen.Select(v => (s, v))).OrderBy(x => x.v).ToList();
                    int ab = int.Parse(frage["after"] ?? "0", CultureInfo.InvariantCulture), seite = int.Parse(frage["first"] ?? "20", CultureInfo.InvariantCulture);
                    // Example: 30 occurrences read 25 at a time give a first page with cursor 25,
                    // then a page of 5 without a cursor.
                    return Antwort(HttpStatusCode.OK, Zeitplan(alle.Skip(ab).Take(seite).Select(x => Vorkommen(x.s, x.v)),
                        ab + seite < alle.Count ? (ab + seite).ToString(CultureInfo.InvariantCulture) : null));
                }
                case ("POST", "/helix/schedule/segment"):
                {
                    var felder = JsonNode.Parse(koerper)!;
                    // The fields are read before the time zone check, and the segment is stored
                    // only after that check passes.
                    var neu = new Segment
                    {
                        Beginn = DateTimeOffset.Parse((string)felder["start_time"]!, CultureInfo.InvariantCulture),
                        Minuten = int.Parse((string)felder["duration"]!, CultureInfo.InvariantCulture),
                        Titel = (string)felder["title"]!,
                        Kategorie = (string?)felder["category_id"] ?? string.Empty,
                        Wiederkehrend = (bool)felder["is_recurring"]!,
                    };
                    // A request in any other time zone is refused with 400.
                    if ((string?)felder["timezone"] != "Europe/Zurich") return Fehler(HttpStatusCode.BadRequest, "timezone");
                    Segmente.Add(neu);
                    // The answer describes the first occurrence of the new segment, including its
                    // id.
                    return Antwort(HttpStatusCode.OK, Zeitplan([Vorkommen(neu, neu.Beginn)]));
                }
                case ("PATCH", "/helix/schedule/segment"):
                {
                    // The id selects both the segment and a week. Title, duration and category
                    // changes apply to the whole series, while a cancellation applies only to that
                    // week.
                    if (Finden(frage["id"]) is not (Segment segment, int woche)) return Fehler(HttpStatusCode.NotFound, "segment not found");
                    var felder = JsonNode.Parse(koerper)!;
                    if ((string?)felder["title"] is { } titel) segment.Titel = titel;
                    if ((string?)felder["duration"] is { } dauer) segment.Minuten = int.Parse(dauer, CultureInfo.InvariantCulture);
                    if ((string?)felder["category_id"] is { } kategorie) segment.Kategorie = kategorie;
                    if (felder["is_canceled"] is { } abgesagt && (bool)abgesagt) segment.AbgesagtInWoche.Add(woche);
                    return Antwort(HttpStatusCode.OK, Zeitplan([Vorkommen(segment, segment.Beginn)]));
                }
                case ("DELETE", "/helix/schedule/segment"):
                    // Deleting by any occurrence id removes the whole series.
                    if (Finden(frage["id"]) is not (Segment weg, _)) return Fehler(HttpStatusCode.NotFound, "segment not found");
                    Segmente.Remove(weg);
                    return Antwort(HttpStatusCode.NoContent);
                case ("POST", "/helix/eventsub/subscriptions"):
                {
                    var abo = JsonNode.Parse(koerper)!;
                    // The same type and condition as an earlier subscription count as a duplicate.
                    if (!_abos.Add((string)abo["type"]! + abo["condition"]!.ToJsonString()))
                        return Fehler(HttpStatusCode.Conflict, "subscription already exists");
                    // Accepted answer in EventSub shape, echoing the type, version, condition and
                    // transport.
                    return Antwort(HttpStatusCode.Accepted, new
                    {
                        data = new[] { new { id = Guid.NewGuid().ToString(), status = "enabled", type = (string)abo["type"]!, version = (string)abo["version"]!,
                            condition = abo["condition"], created_at = "2026-03-02T12:00:00Z", transport = abo["transport"], cost = 0 } },
                        total = _abos.Count, total_cost = 0, max_total_cost = 10,
                    });
                }
                // Unknown paths answer 404.
                default:
                    return Fehler(HttpStatusCode.NotFound, "not found");
            }
        }
    }

    /// <summary>Ein angemeldeter Dienst an der Gegenstelle, wie das Programm ihn aus seinen Einstellungen baut.</summary>
    private static (Einstellungen E, Twitchdienst Dienst, List<Einstellungen> Gesichert) Angemeldet(Twitchattrappe twitch, string kanal = Kanal)
    {
        // Tokens are stored protected, as the settings keep them; the user id is preset unless a
        // test passes an empty one.
        var e = new Einstellungen
        {
            TwitchClientId = "klient", TwitchBenutzerId = kanal,
            TwitchZugangGeschuetzt = EinstellungenSpeicher.Schuetzen("zugang"),
            TwitchErneuerungGeschuetzt = EinstellungenSpeicher.Schuetzen("erneuerung"),
        };
        // Every time the service saves the settings, they land in this list.
        var gesichert = new List<Einstellungen>();
        // The HttpClient sends every request through the handler, so no network is involved.
        return (e, new Twitchdienst(e, gesichert.Add, new HttpClient(twitch)), gesichert);
    }

    // ─── Zeitplan nach dem Plan ───

    [Fact]
    public async Task Abgleich_legt_an_zieht_nach_sagt_ab_und_entfernt_nach_dem_Plan()
    {
        // Weekly sync against a schedule holding a foreign series and an orphaned series of our
        // own; three runs check creating, patching, cancelling and removing, and that a settled
        // state writes nothing.
        var twitch = new Twitchattrappe();
        var (_, dienst, _) = Angemeldet(twitch);
        var jetzt = Montag.AddHours(12);
        // Tuesday 19:30 for 90 minutes with the game Rennspiel, and Friday 20:00 for 60 minutes.
        var dienstag = new Wocheneintrag { Wochentag = DayOfWeek.Tuesday, Uhrzeit = "19:30", DauerMinuten = 90, Titel = "Rennabend", Spiel = "Rennspiel" };
        var freitag = new Wocheneintrag { Wochentag = DayOfWeek.Friday, Uhrzeit = "20:00", DauerMinuten = 60, Titel = "Bauabend" };
        // The plan began a week before the reference day, so both entries apply to this week.
        var plan = new Wochenplan { Name = "Woche", Ab = Montag.AddDays(-7), Eintraege = [dienstag, freitag] };
        // Auf Twitch: eine fremde Reihe am Freitag um 20 Uhr Zürcher Zeit und eine eigene, deren Eintrag es nicht mehr gibt.
        var fremd = new Twitchattrappe.Segment { Beginn = new DateTimeOffset(2026, 3, 6, 19, 0, 0, TimeSpan.Zero), Minuten = 120, Titel = "Fremde Sendung" };
        // A series from an earlier sync whose stored source key matches no entry of any plan.
        var alt = new Twitchattrappe.Segment { Beginn = new DateTimeOffset(2026, 3, 4, 10, 0, 0, TimeSpan.Zero), Minuten = 60, Titel = "Alt" };
        twitch.Segmente.AddRange([fremd, alt]);
        // The stored series points at the old segment's occurrence id under a source that no plan
        // entry produces, so the sync removes it.
        var daten = new Planungsdaten
        {
            Wochenplaene = [plan],
            TwitchSerien = [new Twitchserie { Quelle = "w:weg/weg", Kennung = Twitchattrappe.Kennung(alt, alt.Beginn), Stand = "3480|60|Alt|" }],
        };

        // Wie das Programm: der Plan, der Dienst als Ziel, die Termine.
        var erstes = await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, []);

        // Die alte Reihe ist weg, der Dienstag neu angelegt, der Freitag weicht der fremden Reihe.
        Assert.Equal((1, 0, 0, 1, true), (erstes.Angelegt, erstes.Nachgezogen, erstes.Abgesagt, erstes.Entfernt, erstes.DatenGeaendert));
        // The Friday entry falls inside the foreign 120-minute segment, so it is reported as an
        // error instead of being created.
        Assert.Contains("überschneidet sich mit «Fremde Sendung»", Assert.Single(erstes.Fehler));
        Assert.DoesNotContain(alt, twitch.Segmente);
        var neu = Assert.Single(twitch.Segmente, s => s != fremd);
        // The new segment starts on Tuesday at 19:30, lasts 90 minutes, carries the game id from
        // the games lookup and recurs.
        Assert.Equal((new DateTimeOffset(Montag.AddDays(1).AddHours(19).AddMinutes(30)), 90, "Rennabend", "33214", true),
            (neu.Beginn, neu.Minuten, neu.Titel, neu.Kategorie, neu.Wiederkehrend));
        var reihe = Assert.Single(daten.TwitchSerien);
        // The source key is w:, the plan key, a slash and the entry key; the stored id is an
        // occurrence id whose stem is that of the new segment.
        Assert.Equal(("w:" + plan.Kennung + "/" + dienstag.Kennung, neu.Stamm), (reihe.Quelle, Twitchdienst.Segmentstamm(reihe.Kennung)));

        // Der Abend heisst anders und dauert länger, und der nächste Dienstag fällt aus.
        dienstag.Titel = "Rennabend XL";
        dienstag.DauerMinuten = 120;
        // Dropping Friday removes nothing, because it never got a series.
        plan.Eintraege.Remove(freitag);
        // A cancelled appointment from this plan entry, keyed by plan, entry and day, cancels that
        // day's occurrence.
        Streamtermin[] termine = [new() { Herkunft = "wochenplan", HerkunftKennung = plan.Kennung + "/" + dienstag.Kennung + "/2026-03-03", Abgesagt = true }];
        var zweites = await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, termine);

        // The changed title and duration are patched onto the existing series rather than creating
        // a new one.
        Assert.Equal((0, 1, 1, 0), (zweites.Angelegt, zweites.Nachgezogen, zweites.Abgesagt, zweites.Entfernt));
        Assert.Empty(zweites.Fehler);
        Assert.Equal(("Rennabend XL", 120), (neu.Titel, neu.Minuten));
        // Only the week of the first occurrence is cancelled, and the following week stays.
        Assert.Equal([Twitchattrappe.Woche(neu.Beginn)], neu.AbgesagtInWoche);

        // Steht alles, schreibt ein weiterer Lauf nichts.
        var geschrieben = twitch.Anfragen.Count(a => a.Methode != HttpMethod.Get);
        // Writes are counted as non-GET requests before and after the third run.
        var drittes = await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, termine);
        Assert.Equal("Twitch (wöchentlich): nichts zu tun.", drittes.Text);
        Assert.False(drittes.DatenGeaendert);
        Assert.Equal(geschrieben, twitch.Anfragen.Count(a => a.Methode != HttpMethod.Get));
    }

    /// <summary>
    /// A changed weekday replaces the series, and a series deleted by hand on Twitch is created
    /// again.
    /// </summary>
    [Fact]
    public async Task Abgleich_legt_neu_an_wenn_der_Platz_wechselt_oder_das_Segment_fehlt()
    {
        var twitch = new Twitchattrappe();
        var (_, dienst, _) = Angemeldet(twitch);
        var jetzt = Montag.AddHours(12);
        var eintrag = new Wocheneintrag { Wochentag = DayOfWeek.Tuesday, Uhrzeit = "19:30", Titel = "Abend" };
        // A plan starting on the reference day with a single Tuesday entry and no game.
        var daten = new Planungsdaten { Wochenplaene = [new Wochenplan { Ab = Montag, Eintraege = [eintrag] }] };
        await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, []);
        Assert.Single(twitch.Segmente);

        // Ein anderer Wochentag: ein wiederkehrendes Segment lässt sich nicht verschieben — das alte geht, ein neues kommt.
        eintrag.Wochentag = DayOfWeek.Wednesday;
        // Moving from Tuesday to Wednesday counts as one series created and one removed.
        var verlegt = await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, []);
        Assert.Equal((1, 1), (verlegt.Angelegt, verlegt.Entfernt));
        Assert.Equal(new DateTimeOffset(Montag.AddDays(2).AddHours(19).AddMinutes(30)), Assert.Single(twitch.Segmente).Beginn);

        // Auf Twitch von Hand gelöscht: der nächste Lauf legt es wieder an.
        twitch.Segmente.Clear();
        // With no segments left, the stored series matches nothing, so a new one is created and
        // nothing is removed.
        var wieder = await Twitchplanabgleich.AusfuehrenAsync(daten, dienst, jetzt, []);
        Assert.Equal((1, 0), (wieder.Angelegt, wieder.Entfernt));
        Assert.Equal("Abend", Assert.Single(twitch.Segmente).Titel);
    }

    /// <summary>
    /// One-off sync of appointments: the stream gets a non-recurring segment, and the
    /// recording-only appointment is skipped.
    /// </summary>
    [Fact]
    public async Task Terminabgleich_traegt_den_Stream_ein_aber_keine_reine_Aufnahme()
    {
        var twitch = new Twitchattrappe();
        var (_, dienst, _) = Angemeldet(twitch);
        Streamtermin[] termine =
        [
            new() { Titel = "Rennabend", Beginn = Montag.AddDays(1).AddHours(20), DauerMinuten = 90 },
            new() { Titel = "Nur für mich", Beginn = Montag.AddDays(2).AddHours(20), NurAufnahme = true },
        ];
        var gespeichert = new List<Streamtermin>();

        // Wie das Programm: die Termine, Twitch als Ziel, jede Änderung gleich gespeichert.
        var ergebnis = await Zeitplanabgleich.AusfuehrenAsync(termine, Montag.AddHours(12), dienst,
            t => { gespeichert.Add(t); return Task.CompletedTask; });

        // One segment created and no errors; the save callback ran only for the appointment that
        // got a segment.
        Assert.Equal((1, 0), (ergebnis.Angelegt, ergebnis.Fehler.Count));
        var segment = Assert.Single(twitch.Segmente);
        Assert.Equal(("Rennabend", false), (segment.Titel, segment.Wiederkehrend));
        Assert.Equal([termine[0]], gespeichert);
        // The recording-only appointment keeps an empty Twitch id.
        Assert.Equal(string.Empty, termine[1].TwitchKennung);
    }

    /// <summary>
    /// Paged reading stops after ten pages and reports how far it got.
    /// </summary>
    [Fact]
    public async Task Zeitplan_wird_seitenweise_gelesen_hoechstens_zehn_Seiten()
    {
        var twitch = new Twitchattrappe();
        var (_, dienst, _) = Angemeldet(twitch);
        var beginn = new DateTimeOffset(2026, 3, 2, 18, 0, 0, TimeSpan.Zero);
        // Series i starts 30 minutes after series i-1 and lasts 30 minutes.
        Twitchattrappe.Segment Reihe(int i) => new() { Beginn = beginn.AddMinutes(30 * i), Minuten = 30, Titel = "R" + i };

        // 15 Reihen zu je zwei Vorkommen: zwei Seiten zu 25, dann ist der Zeitplan ganz gelesen.
        twitch.Segmente.AddRange(Enumerable.Range(0, 15).Select(Reihe));
        // 15 recurring series give 30 occurrences, read as pages of 25 and 5, so the read is
        // complete and GelesenBis stays null.
        var ganz = await dienst.ZeitplanLesenAsync();
        Assert.Equal((30, true, null), (ganz.Segmente.Count, ganz.Vollstaendig, ganz.GelesenBis));
        // Occurrences arrive sorted by start.
        Assert.Equal(twitch.Segmente.SelectMany(s => s.Vorkommen).Order(), ganz.Segmente.Select(s => s.Beginn));

        // Mehr als zehn Seiten: gelesen wird bis zur zehnten, der Stand sagt, bis wohin.
        twitch.Segmente.AddRange(Enumerable.Range(15, 111).Select(Reihe));
        // 126 series give 252 occurrences, and ten pages of 25 cover 250, so two stay unread.
        var teil = await dienst.ZeitplanLesenAsync();
        Assert.Equal((250, false), (teil.Segmente.Count, teil.Vollstaendig));
        // GelesenBis is the start of the last occurrence read.
        Assert.Equal(teil.Segmente[^1].Beginn, teil.GelesenBis);
    }

    // ─── Regeln der Segmente ───

    [Fact]
    public void Segmentdauer_und_Segmenttitel_bleiben_in_Twitchs_Grenzen()
    {
        // Durations above 1380 minutes are capped to 1380.
        Assert.Equal(1380, Twitchdienst.Segmentdauer(1381));
        Assert.Equal("Rennabend", Twitchdienst.Segmenttitel("  Rennabend \n"));
        Assert.Equal("Stream", Twitchdienst.Segmenttitel("   "));
        Assert.Equal("Stream", Twitchdienst.Segmenttitel(null!));
        // A 200-character title is cut at the last space before 140 characters and marked with an
        // ellipsis, giving 139 characters, while exactly 140 characters pass unchanged.
        var lang = Twitchdienst.Segmenttitel(new string('a', 138) + " b" + new string('c', 60));
        Assert.Equal(new string('a', 138) + "…", lang);
        Assert.Equal(new string('x', 140), Twitchdienst.Segmenttitel(new string('x', 140)));
    }

    /// <summary>
    /// The stem is read from an occurrence id even with surrounding spaces and without padding;
    /// inputs that cannot be read that way come back unchanged, and null gives an empty string.
    /// </summary>
    [Theory]
    // Die Kennung eines Vorkommens aus Twitchs Beschreibung, ohne Polster.
    [InlineData(" eyJzZWdtZW50SUQiOiJlNGFjYzcyNC0zNzFmLTQwMmMtODFjYS0yM2FkYTc5NzU5ZDQiLCJpc29ZZWFyIjoyMDIxLCJpc29XZWVrIjoyNn0 ", "e4acc724-371f-402c-81ca-23ada79759d4")]
    // Was sich nicht so lesen lässt, ist selbst der Stamm.
    [InlineData("e4acc724-371f-402c-81ca-23ada79759d4", "e4acc724-371f-402c-81ca-23ada79759d4")]
    [InlineData("eyJpc29XZWVrIjoyNn0=", "eyJpc29XZWVrIjoyNn0=")]
    [InlineData("WzFd", "WzFd")]
    [InlineData("abcd", "abcd")]
    [InlineData(null, "")]
    public void Segmentstamm_ist_allen_Vorkommen_gemein(string? kennung, string stamm) =>
        Assert.Equal(stamm, Twitchdienst.Segmentstamm(kennung!));

    // ─── Anmeldung ───

    [Fact]
    public async Task Erneuerung_holt_neuen_Zugang_eine_Stoerung_laesst_eine_Ablehnung_verwirft_die_Anmeldung()
    {
        // The handler accepts a different token than the stored one, so the first Helix call is
        // rejected, and the refresh first fails with 503.
        var twitch = new Twitchattrappe { Zugang = "anderer", Erneuerung = HttpStatusCode.ServiceUnavailable };
        var (e, dienst, gesichert) = Angemeldet(twitch);

        // Ist Twitch beim Erneuern gestört, bleibt die Anmeldung.
        await Assert.ThrowsAsync<HttpRequestException>(() => dienst.ZeitplanLesenAsync());
        // A server failure during the refresh throws but keeps the login and the stored token.
        Assert.True(dienst.Angemeldet);
        Assert.Equal("zugang", EinstellungenSpeicher.Lesen(e.TwitchZugangGeschuetzt));

        // Gelingt sie, gilt der neue Zugang samt neuer Erneuerung, und der Aufruf geht ein zweites Mal.
        twitch.Erneuerung = null;
        // With the refresh working, the call is repeated with the new token; the empty schedule
        // answers 404, and the service returns the empty state for it.
        Assert.Same(Twitchzeitplanstand.Leer, await dienst.ZeitplanLesenAsync());
        Assert.Equal(("neu", "neu-erneuerung"), (EinstellungenSpeicher.Lesen(e.TwitchZugangGeschuetzt), EinstellungenSpeicher.Lesen(e.TwitchErneuerungGeschuetzt)));
        // The last two Helix requests are the rejected attempt with the old token and the repeat
        // with the new one.
        Assert.Equal(["Bearer zugang", "Bearer neu"], twitch.Anfragen.Where(a => a.Adresse.Contains("/helix/")).TakeLast(2).Select(a => a.Anmeldung));

        // Nimmt Twitch den Zugang nicht mehr und weist die Erneuerung ab, ist die Anmeldung verworfen.
        twitch.Zugang = "anderer";
        twitch.Erneuerung = HttpStatusCode.BadRequest;
        gesichert.Clear();
        // A rejected refresh throws with the message from Twitch and sends the refresh token
        // stored by the previous refresh.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.ZeitplanLesenAsync());
        Assert.Contains("Invalid refresh token", fehler.Message);
        Assert.Contains("refresh_token=neu-erneuerung", twitch.Anfragen.Last(a => a.Adresse.EndsWith("/oauth2/token")).Koerper);
        Assert.False(dienst.Angemeldet);
        // Die Anmeldung ist verworfen und gesichert; der Kanal bleibt stehen.
        Assert.Equal((string.Empty, string.Empty, Kanal), (e.TwitchZugangGeschuetzt, e.TwitchErneuerungGeschuetzt, e.TwitchBenutzerId));
        // The cleared settings were saved through the callback.
        Assert.Same(e, gesichert.Last());
        // Danach geht kein Aufruf mehr hinaus.
        var anzahl = twitch.Anfragen.Count;
        // Once logged out, the service throws before sending anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.ZeitplanLesenAsync());
        Assert.Equal(anzahl, twitch.Anfragen.Count);
    }

    // ─── EventSub ───

    [Fact]
    public async Task Ereignisabo_traegt_die_Sitzung_der_Verbindung()
    {
        var twitch = new Twitchattrappe();
        // No user id is preset, so the channel id has to come from validating the token.
        var (e, dienst, _) = Angemeldet(twitch, kanal: string.Empty);
        // Session id of the websocket connection; it is only passed through into each
        // subscription's transport.
        const string sitzung = "AQoQexAWVYKSTIu4ec_2VAxyuhAB";

        // Wie das Programm: die Kennung des Kanals (aus der Prüfung der Anmeldung), dann jedes gewünschte Ereignis.
        var kanal = await dienst.KanalkennungAsync();
        // The subscriptions are derived from the settings, the channel id and the granted rights.
        var abos = Eventsub.Abos(e, kanal, e.TwitchRechte);
        foreach (var (typ, version, bedingung) in abos)
            await dienst.EreignisAbonnierenAsync(sitzung, typ, version, bedingung);

        // Fetching the channel id also stored the login and the broadcaster type in the settings.
        Assert.Equal((Kanal, "kanal", "affiliate"), (kanal, e.TwitchBenutzer, e.TwitchKanalart));
        var gesendet = twitch.Anfragen.Where(a => a.Adresse.EndsWith("/eventsub/subscriptions")).Select(a => JsonNode.Parse(a.Koerper)!).ToList();
        // Exactly two subscriptions are requested: follows in version 2 and raids in version 1.
        Assert.Equal([("channel.follow", "2"), ("channel.raid", "1")], gesendet.Select(g => ((string)g["type"]!, (string)g["version"]!)));
        Assert.All(gesendet, g => Assert.Equal(("websocket", sitzung), ((string)g["transport"]!["method"]!, (string)g["transport"]!["session_id"]!)));
        // Follow names the channel as both broadcaster and moderator, while raid names it as the
        // receiving broadcaster.
        Assert.Equal((kanal, kanal), ((string)gesendet[0]["condition"]!["broadcaster_user_id"]!, (string)gesendet[0]["condition"]!["moderator_user_id"]!));
        Assert.Equal(kanal, (string)gesendet[1]["condition"]!["to_broadcaster_user_id"]!);

        // Ein Abo, das es schon gibt, lehnt Twitch ab; der Status kommt mit, wie das Programm ihn meldet.
        var doppelt = await Assert.ThrowsAsync<TwitchFehler>(() => dienst.EreignisAbonnierenAsync(sitzung, abos[0].Typ, abos[0].Version, abos[0].Bedingung));
        // TwitchFehler carries the 409 status and the message from the answer body.
        Assert.Equal((HttpStatusCode.Conflict, "subscription already exists"), (doppelt.Status, doppelt.Message));
    }
}
