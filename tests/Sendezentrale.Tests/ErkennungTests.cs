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
    private readonly Func<int, CancellationToken, Task<HttpResponseMessage>> _antworten;

    /// <param name="antworten">Die Antwort auf die n-te Anfrage (ab 0).</param>
    public Antwortgeber(Func<int, CancellationToken, Task<HttpResponseMessage>> antworten) => _antworten = antworten;

    /// <summary>Die Antworten der Reihe nach.</summary>
    public Antwortgeber(params HttpResponseMessage[] reihe) : this((n, _) => Task.FromResult(reihe[n])) { }

    public List<(HttpRequestMessage Anfrage, string Koerper)> Anfragen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
    {
        var koerper = anfrage.Content is null ? string.Empty : await anfrage.Content.ReadAsStringAsync(abbruch);
        Anfragen.Add((anfrage, koerper));
        return await _antworten(Anfragen.Count - 1, abbruch);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, object inhalt) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(inhalt), Encoding.UTF8, "application/json") };

    /// <summary>Eine Antwort der OpenAI-Schnittstelle mit dem Text des Modells.</summary>
    public static HttpResponseMessage Antwort(string text, int ein = 1200, int aus = 40) =>
        Json(HttpStatusCode.OK, new
        {
            choices = new[] { new { message = new { role = "assistant", content = text } } },
            usage = new { prompt_tokens = ein, completion_tokens = aus },
        });

    public static HttpResponseMessage Fehler(HttpStatusCode status, string meldung) =>
        Json(status, new { error = new { message = meldung } });
}

/// <summary>Erkennung: der KI-Lauf über die OpenAI-Schnittstelle, ihre Antworten und Grenzen.</summary>
public class ErkennungTests
{
    private static Ereignisstand Gesucht(string kennung, string name, Namensseite seite) =>
        new(new Erkennungsereignis { Kennung = kennung, Name = name, Rolle = Ereignisrolle.Moment, Namensseite = seite },
            0, 0, 3, [], [], Trefferbild.Leer, Erkennungsstand.ZuWenig, true, null);

    [Fact]
    public async Task Kilauf_fragt_die_OpenAI_Schnittstelle_und_haelt_am_Tageslimit_an()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner);
        // Die erste Anfrage findet einen Kill, die zweite stösst ans Tageslimit.
        var netz = new Antwortgeber(
            Antwortgeber.Antwort("""Hier: {"funde":[{"ereignis":"Kill","bereich":[0.1,0.2,0.3,0.1],"text":"MaxMuster ▸ Gegner","sicherheit":90}]}"""),
            Antwortgeber.Fehler(HttpStatusCode.TooManyRequests, "Rate limit reached for requests per day (RPD): limit 2"));
        var e = new Einstellungen { KiPrimaer = "openai", OpenAiAdresse = "127.0.0.1:9/v1/", OpenAiModell = "sehmodell" };
        Assert.True(Kiwahl.SchluesselSetzen(e, "verschluesselt"));
        var dienst = Kiwahl.Fuer(e, Kiaufgabe.Analyse, s => s == "verschluesselt" ? "sk-test" : string.Empty, netz)!;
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
        stand.AnfragenHoechstens = stand.Anfragen + plan.Anfragen;
        Assert.Equal(3, plan.Anfragen);

        var gefunden = new Dictionary<string, int>();
        var funde = new List<Kifund>();
        var gesichert = 0;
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
        Assert.Equal((1, 1, 1, 1.0), (stand.Anfragen, stand.Abgewiesen, stand.Funde, stand.NaechsteSekunde));
        Assert.Equal((1200L, 40L), (stand.Eingabetoken, stand.Ausgabetoken));
        Assert.Equal(((int?)null, 1, 1, "RequestsPerDay"), kontingent.Heute(konto, DateTime.UtcNow));
        var fund = Assert.Single(funde);
        Assert.Equal((0.0, "kill", new Filmabtastung.Feedzone(0.1, 0.2, 0.3, 0.1), 90), (fund.Sekunde, fund.Ereignis, fund.Bereich, fund.Sicherheit));
        Assert.True(gesichert >= 2);

        // Die Anfrage: an die Grundadresse, mit dem Schlüssel, dem Modell und dem Bild.
        var (anfrage, koerper) = netz.Anfragen[0];
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", anfrage.RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", anfrage.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(koerper);
        Assert.Equal("sehmodell", json.RootElement.GetProperty("model").GetString());
        var teile = json.RootElement.GetProperty("messages")[0].GetProperty("content");
        Assert.Contains("\"kill\"", teile[0].GetProperty("text").GetString());
        Assert.StartsWith("data:image/jpeg;base64,/9j/", teile[1].GetProperty("image_url").GetProperty("url").GetString());
    }
}
