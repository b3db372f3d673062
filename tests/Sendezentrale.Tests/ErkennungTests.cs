/*
 * Tests the AI detection path. Antwortgeber is a message handler that hands out answers chosen by
 * the test and records every request with its body, so calls to an OpenAI-compatible endpoint can
 * be checked without a network. The tests cover how Kiwahl picks a provider, how Openaianfrage
 * turns answers, limits and failures into a Kiantwort, and how Kilauf walks through a film. Along
 * the way Kilauf stores finds, pauses on limits, retries server errors and stops on target, cap or
 * cancellation. They also check how Kiauftrag.Funde reads loose model output, and how Kikontingent
 * counts requests per day and keeps a learned daily limit across saves.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Settings;

namespace Sendezentrale.Tests;

/// <summary>Ein Weg ins Netz, der nur die Antworten des Tests gibt und jede Anfrage mitschreibt.</summary>
internal sealed class Antwortgeber : HttpMessageHandler
{
    /// <summary>
    /// Gets the zero-based index of the request and the request's cancellation token, and returns
    /// the answer for it.
    /// </summary>
    private readonly Func<int, CancellationToken, Task<HttpResponseMessage>> _antworten;

    /// <param name="antworten">Die Antwort auf die n-te Anfrage (ab 0).</param>
    public Antwortgeber(Func<int, CancellationToken, Task<HttpResponseMessage>> antworten) => _antworten = antworten;

    /// <summary>Die Antworten der Reihe nach.</summary>
    public Antwortgeber(params HttpResponseMessage[] reihe) : this((n, _) => Task.FromResult(reihe[n])) { }

    /// <summary>
    /// Each entry pairs the request with its body already read as text, so a test can parse the
    /// body after the call has finished.
    /// </summary>
    public List<(HttpRequestMessage Anfrage, string Koerper)> Anfragen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
    {
        // A request without content is stored with an empty body.
        var koerper = anfrage.Content is null ? string.Empty : await anfrage.Content.ReadAsStringAsync(abbruch);
        Anfragen.Add((anfrage, koerper));
        // The request is recorded before its answer is produced, so the index passed on is the
        // count minus one; with the array constructor, more requests than given answers would run
        // past the array.
        return await _antworten(Anfragen.Count - 1, abbruch);
    }

    /// <summary>
    /// Serialises any object as UTF-8 JSON with the given status.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, object inhalt) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(inhalt), Encoding.UTF8, "application/json") };

    /// <summary>Eine Antwort der OpenAI-Schnittstelle mit dem Text des Modells.</summary>
    public static HttpResponseMessage Antwort(string text, int ein = 1200, int aus = 40) =>
        Json(HttpStatusCode.OK, new
        {
            choices = new[] { new { message = new { role = "assistant", content = text } } },
            usage = new { prompt_tokens = ein, completion_tokens = aus },
        });

    /// <summary>
    /// Shapes an error body as error.message, which the request code reads as the error text.
    /// </summary>
    public static HttpResponseMessage Fehler(HttpStatusCode status, string meldung) =>
        Json(status, new { error = new { message = meldung } });
}

/// <summary>Erkennung: der KI-Lauf über die OpenAI-Schnittstelle, ihre Antworten und Grenzen.</summary>
public class ErkennungTests
{
    /// <summary>
    /// Builds the state of one wanted event with the role Moment; only its key, name and name side
    /// vary between tests, all other fields are fixed.
    /// </summary>
    private static Ereignisstand Gesucht(string kennung, string name, Namensseite seite) =>
        new(new Erkennungsereignis { Kennung = kennung, Name = name, Rolle = Ereignisrolle.Moment, Namensseite = seite },
            0, 0, 3, [], [], Trefferbild.Leer, Erkennungsstand.ZuWenig, true, null);

    [Fact]
    public async Task Kilauf_fragt_die_OpenAI_Schnittstelle_und_haelt_am_Tageslimit_an()
    {
        var ordner = Testumgebung.NeuerOrdner();
        // Writes a short test film into the folder for the frame source to read.
        var film = Testfilm.Machen(ordner);
        // Die erste Anfrage findet einen Kill, die zweite stösst ans Tageslimit.
        var netz = new Antwortgeber(
            Antwortgeber.Antwort("""Hier: {"funde":[{"ereignis":"Kill","bereich":[0.1,0.2,0.3,0.1],"text":"MaxMuster ▸ Gegner","sicherheit":90}]}"""),
            Antwortgeber.Fehler(HttpStatusCode.TooManyRequests, "Rate limit reached for requests per day (RPD): limit 2"));
        var e = new Einstellungen { KiPrimaer = "openai", OpenAiAdresse = "127.0.0.1:9/v1/", OpenAiModell = "sehmodell" };
        // The key is kept only in protected form; the reader passed to Fuer turns exactly that
        // value into "sk-test".
        Assert.True(Kiwahl.SchluesselSetzen(e, "verschluesselt"));
        var dienst = Kiwahl.Fuer(e, Kiaufgabe.Bildanalyse, s => s == "verschluesselt" ? "sk-test" : string.Empty, netz)!;
        // This address is rated as local in cost.
        Assert.Equal(("openai", "sehmodell", Kikosten.Lokal), (dienst.Kennung, dienst.Analysemodell, dienst.Kosten));

        var stand = new Kilaufstand
        {
            Weg = Kiweg.Total, Aufnahme = film, Dauer = 3, Abstand = 1, Videobreite = 320, Videohoehe = 240,
            Anbieter = dienst.Kennung, Modell = dienst.Analysemodell, Kosten = dienst.Kosten,
        };
        var kontingent = new Kikontingent();
        var konto = Kiwahl.Kontingentname(stand.Anbieter, stand.Modell);
        var plan = Kiplan.Rechnen(new Kiwunsch
        {
            Weg = Kiweg.Total, Dauer = stand.Dauer, Abstand = stand.Abstand, Videobreite = 320, Videohoehe = 240,
            Modell = stand.Modell, Anbieter = stand.Anbieter, Kosten = dienst.Kosten,
        });
        // The cap is the requests already made plus the planned ones: 3 seconds at 1-second
        // spacing gives 3 requests.
        stand.AnfragenHoechstens = stand.Anfragen + plan.Anfragen;
        Assert.Equal(3, plan.Anfragen);

        var gefunden = new Dictionary<string, int>();
        var funde = new List<Kifund>();
        var gesichert = 0;
        // Frames come from ffmpeg into the "ki" folder. The callbacks supply the current counts
        // per event, store a find (reporting success only when an image came with it) and count
        // each saving of the state.
        var ende = await new Kilauf(dienst.Anfrage, new Filmbildquelle(Testfilm.Ffmpeg, film, Path.Combine(ordner, "ki")), kontingent)
            .LaufenAsync(stand, "Testspiel", "MaxMuster", 3,
                [Gesucht("kill", "Kill", Namensseite.Links), Gesucht("tod", "Tod", Namensseite.Rechts)],
                () => gefunden,
                (fund, bild) =>
                {
                    funde.Add(fund);
                    gefunden[fund.Ereignis] = gefunden.GetValueOrDefault(fund.Ereignis) + 1;
                    return Task.FromResult(bild is not null);
                },
                _ => gesichert++, CancellationToken.None);

        Assert.Equal(Kilaufende.Tageslimit, ende);
        // Am Tageslimit wird nicht weiter gefragt; die abgewiesene Stelle bleibt für «Weiter».
        Assert.Equal(2, netz.Anfragen.Count);
        Assert.True(stand.Offen);
        // Only the answered request counts as made, the refusal counts once, and the next second
        // is 1, the refused spot.
        Assert.Equal((1, 1, 1, 1.0), (stand.Anfragen, stand.Abgewiesen, stand.Funde, stand.NaechsteSekunde));
        // The token counts come from the single answered request alone.
        Assert.Equal((1200L, 40L), (stand.Eingabetoken, stand.Ausgabetoken));
        // The daily refusal is recorded with its quota id but without a limit value.
        Assert.Equal(((int?)null, 1, 1, "RequestsPerDay"), kontingent.Heute(konto, DateTime.UtcNow));
        var fund = Assert.Single(funde);
        // The model's "Kill" is matched to the event key "kill", with its area and certainty taken
        // from the reply.
        Assert.Equal((0.0, "kill", new Filmabtastung.Feedzone(0.1, 0.2, 0.3, 0.1), 90), (fund.Sekunde, fund.Ereignis, fund.Bereich, fund.Sicherheit));
        Assert.True(gesichert >= 2);

        // Die Anfrage: an die Grundadresse, mit dem Schlüssel, dem Modell und dem Bild.
        var (anfrage, koerper) = netz.Anfragen[0];
        // The normalised base address gets chat/completions appended, and the key goes in a bearer
        // header.
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", anfrage.RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", anfrage.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(koerper);
        Assert.Equal("sehmodell", json.RootElement.GetProperty("model").GetString());
        // With an image, the message content is a list: a text part naming the event keys, then
        // the frame as a JPEG data URL.
        var teile = json.RootElement.GetProperty("messages")[0].GetProperty("content");
        Assert.Contains("\"kill\"", teile[0].GetProperty("text").GetString());
        Assert.StartsWith("data:image/jpeg;base64,/9j/", teile[1].GetProperty("image_url").GetProperty("url").GetString());
    }

    // ---- Regeln und Fehlerwege ------------------------------------------------

    [Theory]
    [InlineData("https://code.myai.swisscom.ch/v1/", "https://code.myai.swisscom.ch/v1")]
    [InlineData("localhost:11434/v1/chat/completions", "http://localhost:11434/v1")]
    [InlineData("openrouter.ai/api/v1", "https://openrouter.ai/api/v1")]
    [InlineData("  ", "")]
    public void Openaianfrage_Grundadresse(string eingabe, string adresse) => Assert.Equal(adresse, Openaianfrage.Grundadresse(eingabe));

    [Fact]
    public void Kiwahl_gibt_das_Malen_Gemini_und_den_Text_der_vorgezogenen_KI()
    {
        var e = new Einstellungen
        {
            KiPrimaer = "openai", OpenAiAdresse = "127.0.0.1:9/v1/", OpenAiModell = "textmodell", KiSchluesselGeschuetzt = "gemini-verschluesselt",
        };
        // Only the protected Gemini key reads as a key; the OpenAI key reads empty.
        static string Lesen(string s) => s == "gemini-verschluesselt" ? "gemini-schluessel" : string.Empty;

        // Bilder malt nur Gemini — mit seinem Schlüssel, als Ersatz für die vorgezogene KI.
        var malen = Kiwahl.Fuer(e, Kiaufgabe.Bilderzeugung, Lesen)!;
        // Image generation goes to Gemini with its own key, flagged as a substitute because OpenAI
        // is the preferred provider.
        Assert.Equal(("gemini", "gemini-schluessel", true), (malen.Kennung, malen.Schluessel, malen.Ersatz));
        var text = Kiwahl.Fuer(e, Kiaufgabe.Text, Lesen)!;
        // Text work stays with the preferred provider and its text model, not flagged as a
        // substitute.
        Assert.Equal(("openai", "textmodell", false), (text.Kennung, text.Textmodell, text.Ersatz));
    }

    [Fact]
    public async Task Openaianfrage_meldet_Abweisung_Grenzen_Netzfehler_und_Frist()
    {
        // Sends the prompt "Hallo" to model "m" with an empty key, no images, and an optional time
        // limit and token.
        static Task<Kiantwort> Fragen(HttpMessageHandler netz, string adresse = "http://127.0.0.1:9/v1", TimeSpan? frist = null,
            CancellationToken abbruch = default) =>
            new Openaianfrage(adresse, "", netz, frist).FragenAsync("m", "Hallo", [], abbruch);

        // Ohne Schlüssel geht kein Kopf mit; ein Text ohne JSON ist eine Antwort ohne Text.
        var netz = new Antwortgeber(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") });
        var leer = await Fragen(netz);
        // A successful status with a non-JSON body is still a good answer, only with empty text.
        Assert.Equal((true, ""), (leer.Gut, leer.Text));
        Assert.Null(netz.Anfragen[0].Anfrage.Headers.Authorization);
        // Without images the message content is a plain string rather than a list of parts.
        Assert.Equal("Hallo", JsonDocument.Parse(netz.Anfragen[0].Koerper).RootElement.GetProperty("messages")[0].GetProperty("content").GetString());

        var abgewiesen = await Fragen(new Antwortgeber(Antwortgeber.Fehler(HttpStatusCode.Unauthorized, "Invalid API key")));
        // An authorisation refusal is not good, keeps its status and the server's message, and
        // carries no limit.
        Assert.Equal((false, 401, "Invalid API key", (Kilimit?)null), (abgewiesen.Gut, abgewiesen.Status, abgewiesen.Fehler, abgewiesen.Limit));

        var sperre = Antwortgeber.Fehler(HttpStatusCode.TooManyRequests, "Rate limit reached for requests per minute");
        sperre.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
        var minute = await Fragen(new Antwortgeber(sperre));
        // A per-minute refusal takes its wait from the Retry-After header and is not a daily
        // limit.
        Assert.Equal((true, false, TimeSpan.FromSeconds(7)), (minute.Abgewiesen, minute.Limit!.ProTag, minute.Limit.Warten));
        var tag = await Fragen(new Antwortgeber(Antwortgeber.Fehler(HttpStatusCode.TooManyRequests, "You exceeded your daily quota")));
        // A refusal mentioning a daily quota is marked as a daily limit even without a header.
        Assert.True(tag.Limit!.ProTag);

        // Netzfehler und verstrichene Frist kommen als Antwort ohne Status, nicht als Ausnahme.
        var netzfehler = await Fragen(new Antwortgeber((_, _) => throw new HttpRequestException("Verbindung abgelehnt")));
        // A transport exception becomes status 0 with the exception's message.
        Assert.Equal((0, "Verbindung abgelehnt"), (netzfehler.Status, netzfehler.Fehler));
        var haengt = new Antwortgeber(async (_, abbruch) =>
        {
            // Never answers and only ends when its token is cancelled, so the time limit or the
            // caller's token decides the outcome.
            await Task.Delay(Timeout.Infinite, abbruch);
            return new HttpResponseMessage(HttpStatusCode.OK);
        });
        var frist = await Fragen(haengt, frist: TimeSpan.FromSeconds(1));
        Assert.Equal(0, frist.Status);
        // The one-second limit ends the wait as status 0, and the message names the limit.
        Assert.Contains("1", frist.Fehler);
        // Bricht der Aufrufer ab, gilt der Abbruch.
        using var abbruch = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // Unlike the time limit, a cancellation by the caller is thrown rather than turned into an
        // answer.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Fragen(haengt, abbruch: abbruch.Token));
        // Ohne Adresse wird nichts gesendet.
        var ohne = new Antwortgeber(Antwortgeber.Antwort("nie"));
        // A blank address gives status 0 without any request being sent.
        Assert.Equal(0, (await Fragen(ohne, adresse: " ")).Status);
        Assert.Empty(ohne.Anfragen);

        // Die Modellliste: Namen einmal, in ihrer Reihenfolge; eine Abweisung mit ihrem Grund.
        var liste = new Openaianfrage("http://127.0.0.1:9/v1", "", new Antwortgeber(Antwortgeber.Json(HttpStatusCode.OK,
            new { data = new object[] { new { id = "b" }, new { id = "a" }, new { id = "B" }, new { name = "ohne" } } })));
        // "B" is dropped as a repeat of "b", so duplicates are compared ignoring case; the entry
        // without an id is skipped, and first-seen order is kept.
        Assert.Equal(new[] { "b", "a" }, await liste.ModelleAsync());
        var nein = new Openaianfrage("http://127.0.0.1:9/v1", "", new Antwortgeber(Antwortgeber.Fehler(HttpStatusCode.Forbidden, "kein Zugang")));
        // A refused model list throws, with the server's message in the exception text.
        Assert.Contains("kein Zugang", (await Assert.ThrowsAsync<InvalidOperationException>(() => nein.ModelleAsync())).Message);
    }

    /// <summary>Bilder ohne ffmpeg: jede Stelle liefert dasselbe kleine Bild.</summary>
    private sealed class Festbild : IKibildquelle
    {
        /// <summary>
        /// Returns the same tiny 4×4 image for any second, area and width, so runs need no ffmpeg.
        /// </summary>
        public Task<Kibild> BildAsync(double sekunde, Filmabtastung.Feedzone bereich, int breite, CancellationToken abbruch) =>
            Task.FromResult(new Kibild([0xFF, 0xD8, 0xFF], 4, 4));
    }

    /// <summary>
    /// A run over the given seconds at 1-second spacing, allowed up to 10 requests.
    /// </summary>
    private static Kilaufstand Stand(double dauer) => new()
    {
        Weg = Kiweg.Total, Dauer = dauer, Abstand = 1, Anbieter = "openai", Modell = "m", AnfragenHoechstens = 10,
    };

    [Fact]
    public async Task Kilauf_wartet_bei_kurzer_Sperre_und_Serverfehlern_und_haelt_bei_Anfragefehlern()
    {
        var sperre = Antwortgeber.Fehler(HttpStatusCode.TooManyRequests, "requests per minute");
        sperre.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90));
        // Answers in order: a per-minute refusal asking for 90 s, a service-unavailable error, an
        // empty success, and a bad-request error.
        var netz = new Antwortgeber(sperre, Antwortgeber.Fehler(HttpStatusCode.ServiceUnavailable, "überlastet"),
            Antwortgeber.Antwort("""{"funde":[]}"""), Antwortgeber.Fehler(HttpStatusCode.BadRequest, "Modell unbekannt"));
        var gewartet = new List<TimeSpan>();
        var kontingent = new Kikontingent();
        var lauf = new Kilauf(new Openaianfrage("http://127.0.0.1:9/v1", "", netz), new Festbild(), kontingent,
            (zeit, _) => { gewartet.Add(zeit); return Task.CompletedTask; });
        var stand = Stand(3);

        var ende = await lauf.LaufenAsync(stand, "Spiel", "Ich", 3, [Gesucht("kill", "Kill", Namensseite.Links)],
            () => new Dictionary<string, int>(), (_, _) => Task.FromResult(true), _ => { }, CancellationToken.None);

        // Trace: the refusal pauses 60 s and retries; the 503 pauses 4 s and retries; the success
        // finishes second 0; second 1 gets the 400 and the run ends with Fehler after 4 requests.
        Assert.Equal(Kilaufende.Fehler, ende);
        // Die Pause der Sperre höchstens eine Minute, dann verdoppelt; der Anfragefehler wird nicht wiederholt.
        Assert.Equal(new[] { TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(4) }, gewartet);
        Assert.Equal(4, netz.Anfragen.Count);
        // Only the answered request counts as made, and the run stays open at second 1, where the
        // error struck.
        Assert.Equal((1, 1, 1.0, true), (stand.Anfragen, stand.Abgewiesen, stand.NaechsteSekunde, stand.Offen));
        // The server's message for the request error is kept for display.
        Assert.Equal("Modell unbekannt", lauf.Fehlermeldung);
        // The quota counts one made and one refused request under the key "openai:m".
        Assert.Equal((1, 1), (kontingent.Heute("openai:m", DateTime.UtcNow).Gestellt, kontingent.Heute("openai:m", DateTime.UtcNow).Abgewiesen));

        // Ein Server, der nur Fehler liefert, bekommt höchstens vier Versuche.
        var kaputt = new Antwortgeber((_, _) => Task.FromResult(Antwortgeber.Fehler(HttpStatusCode.InternalServerError, "kaputt")));
        var zweiter = Stand(3);
        // No quota is passed and the wait does nothing; each 500 is retried until the attempt
        // limit.
        Assert.Equal(Kilaufende.Fehler, await new Kilauf(new Openaianfrage("http://127.0.0.1:9/v1", "", kaputt), new Festbild(), null,
                (_, _) => Task.CompletedTask)
            .LaufenAsync(zweiter, "Spiel", "Ich", 3, [Gesucht("kill", "Kill", Namensseite.Links)],
                () => new Dictionary<string, int>(), (_, _) => Task.FromResult(true), _ => { }, CancellationToken.None));
        // Exactly Kilauf.Versuche requests are made, and the run does not move past second 0.
        Assert.Equal((Kilauf.Versuche, 0.0), (kaputt.Anfragen.Count, zweiter.NaechsteSekunde));
    }

    [Fact]
    public async Task Kilauf_hoert_am_Ziel_an_der_Obergrenze_und_beim_Abbruch_auf()
    {
        // Every answer reports one kill at certainty 95.
        var netz = new Antwortgeber((_, _) => Task.FromResult(Antwortgeber.Antwort("""{"funde":[{"ereignis":"kill","sicherheit":95}]}""")));
        var zaehler = new Dictionary<string, int>();
        // The target is 2 finds; zaehler is shared across runs, read for the current counts and
        // raised by the store callback.
        Task<Kilaufende> Laufen(Kilaufstand stand, CancellationToken abbruch = default) =>
            new Kilauf(new Openaianfrage("http://127.0.0.1:9/v1", "", netz), new Festbild())
                .LaufenAsync(stand, "Spiel", "Ich", 2, [Gesucht("kill", "Kill", Namensseite.Links)], () => zaehler,
                    (f, _) => { zaehler[f.Ereignis] = zaehler.GetValueOrDefault(f.Ereignis) + 1; return Task.FromResult(true); },
                    _ => { }, abbruch);

        // Zwei Funde erreichen das Ziel: die KI hört von selbst auf.
        var stand = Stand(100);
        Assert.Equal(Kilaufende.ZielErreicht, await Laufen(stand));
        // Two requests reach the target of two finds, and the run is closed.
        Assert.Equal((2, 2, false), (netz.Anfragen.Count, stand.Funde, stand.Offen));

        // Die bestätigte Obergrenze an Anfragen.
        zaehler.Clear();
        var knapp = Stand(100);
        knapp.AnfragenHoechstens = 1;
        Assert.Equal(Kilaufende.Durch, await Laufen(knapp));
        // The count was cleared, so the target is not reached; the cap allows one more request,
        // making 3 in total, and the run ends as Durch at second 1.
        Assert.Equal((3, 1.0), (netz.Anfragen.Count, knapp.NaechsteSekunde));

        // Abgebrochen: gesichert und offen, an derselben Stelle.
        using var abbruch = new CancellationTokenSource();
        abbruch.Cancel();
        var halt = Stand(100);
        Assert.Equal(Kilaufende.Angehalten, await Laufen(halt, abbruch.Token));
        // A token already cancelled sends nothing: the run stays open at second 0.
        Assert.Equal((3, 0.0, true), (netz.Anfragen.Count, halt.NaechsteSekunde, halt.Offen));
    }

    [Fact]
    public void Kiauftrag_liest_nur_erlaubte_und_sichere_Funde()
    {
        // Finds name a frame by number: 1, 2 and 3 stand for these seconds; the crop is the
        // lower-right quarter of the picture.
        var sekunden = new[] { 10.0, 11.0, 12.0 };
        var erlaubt = new[] { "kill", "tod" };
        var ausschnitt = new Filmabtastung.Feedzone(0.5, 0.5, 0.5, 0.5);

        // Text without JSON, or JSON cut off, yields no finds.
        Assert.Empty(Kiauftrag.Funde("Leider nichts zu sehen.", sekunden, null, erlaubt));
        Assert.Empty(Kiauftrag.Funde("{\"funde\":[{\"ereignis\":\"kill\"", sekunden, null, erlaubt));
        // Fenced JSON is accepted as well.
        var funde = Kiauftrag.Funde("""
            ```json
            {"funde":[
              {"bild":2,"ereignis":" KILL ","bereich":[0,0,0.5,0.5],"text":"A ▸ B","sicherheit":0.8},
              {"bild":3,"event":"tod","bereich":[100,200,300,100],"confidence":"75"},
              {"bild":1,"ereignis":"kill","sicherheit":59},
              {"bild":4,"ereignis":"kill"},
              {"bild":1,"ereignis":"sieg"},
              "Unsinn"
            ]}
            ```
            """, sekunden, ausschnitt, erlaubt);
        // Trace: frame 2 gives second 11. " KILL " is trimmed and case-folded. Area 0,0,0.5,0.5
        // inside the crop becomes 0.5+0×0.5=0.5 and 0.5×0.5=0.25. Certainty 0.8 becomes 80. For
        // the second find, "event" and string "confidence" are read. Values above 1 are taken per
        // thousand, so 100→0.1 gives 0.5+0.1×0.5=0.55 and 300→0.3 gives 0.15. Certainty 59 is
        // dropped, frame 4 lies outside the three seconds, "sieg" is not allowed, and the bare
        // string is skipped.
        Assert.Equal(new[]
        {
            new Kifund(11, "kill", new Filmabtastung.Feedzone(0.5, 0.5, 0.25, 0.25), "A ▸ B", 80),
            new Kifund(12, "tod", new Filmabtastung.Feedzone(0.55, 0.6, 0.15, 0.05), "", 75),
        }, funde);
        // Als Liste ohne Hülle, ohne Bereich: der Ausschnitt selbst.
        Assert.Equal(ausschnitt, Assert.Single(Kiauftrag.Funde("""[{"ereignis":"kill"}]""", sekunden, ausschnitt, erlaubt)).Bereich);
    }

    [Fact]
    public void Kikontingent_beginnt_jeden_Rechnungstag_neu_und_behaelt_das_Tageslimit()
    {
        var datei = Path.Combine(Testumgebung.NeuerOrdner(), "ki-kontingent.json");
        var abend = new DateTime(2026, 1, 5, 7, 30, 0, DateTimeKind.Utc);   // 23:30 in Kalifornien
        var kontingent = Kikontingent.Laden(datei);
        // The "models/" prefix is dropped, so this request is counted under "gemini-x".
        kontingent.Gestellt("models/gemini-x", abend);
        // From the quota failure the daily entry supplies the limit value 20, not the per-minute
        // 15.
        kontingent.Abgewiesen("gemini-x", abend, Geminianfrage.Lesen(429, """
            {"error":{"code":429,"message":"Quota exceeded","details":[
              {"@type":"type.googleapis.com/google.rpc.QuotaFailure","violations":[
                {"quotaId":"GenerateRequestsPerMinutePerProjectPerModel","quotaValue":"15"},
                {"quotaId":"GenerateRequestsPerDayPerProjectPerModel-FreeTier","quotaValue":"20"}]},
              {"@type":"type.googleapis.com/google.rpc.RetryInfo","retryDelay":"37s"}]}}
            """).Limit);
        // Model names are matched ignoring case.
        Assert.Equal((20, 1, 1), (kontingent.Heute("GEMINI-X", abend).Wert, kontingent.Heute("gemini-x", abend).Gestellt,
            kontingent.Heute("gemini-x", abend).Abgewiesen));
        // The next count reset after this moment falls at 08:00 UTC.
        Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0, DateTimeKind.Utc), Kikontingent.NaechsterNeubeginn(abend));
        kontingent.Speichern(datei);

        // Nach Mitternacht in Kalifornien: die Zähler von vorn, die Grenze bleibt.
        var geladen = Kikontingent.Laden(datei);
        // Thirty-one minutes later lies past the reset: the counts start from zero, while the
        // learned limit of 20 survives saving and loading.
        Assert.Equal(((int?)20, 0, 0), Take3(geladen.Heute("Gemini-X", abend.AddMinutes(31))));
        // Eine kaputte Datei gibt einen leeren Stand.
        File.WriteAllText(datei, "{ kaputt");
        // An unreadable file gives a state with no models instead of an exception.
        Assert.Empty(Kikontingent.Laden(datei).Modelle);
    }

    /// <summary>
    /// Drops the quota id so only value and counts are compared.
    /// </summary>
    private static (int?, int, int) Take3((int? Wert, int Gestellt, int Abgewiesen, string QuotaId) h) => (h.Wert, h.Gestellt, h.Abgewiesen);
}
