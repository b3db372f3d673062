/*
 * Tests for the upload queue and the upload protocol. Two tests build queues on a JSON file in a
 * fresh folder and reopen that file with new Uploadwarteschlange instances to check what survives
 * a restart: added jobs, progress, completion, selection order and cleanup. A third test drives
 * Uploadprotocol.HochladenAsync against a handler that always answers 401. It checks that
 * credentials are renewed and that retrying waits instead of looping.
 */
using System.Text.Json;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.Tests;

/// <summary>Die Upload-Warteschlange.</summary>
public class YouTubeTests
{
    /// <summary>
    /// Shared channel data; its link, website and closing line reappear verbatim in the description
    /// asserted further down.
    /// </summary>
    private static readonly Auftritt Kanal = new("https://www.twitch.tv/testkanal", "https://example.org", "Bis bald!", ["rennen"]);

    /// <summary>Eine Aufnahme, die hochgeladen werden soll.</summary>
    private static string Aufnahme(string ordner, string name)
    {
        // Writes 4096 zero bytes so the recording really exists on disk; the same size is used as
        // Groesse in the progress check.
        var datei = Path.Combine(ordner, name);
        File.WriteAllBytes(datei, new byte[4096]);
        return datei;
    }

    [Fact]
    public void Uploadwarteschlange_reiht_ein_speichert_und_liest_zurueck()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var datei = Path.Combine(ordner, "uploads.json");
        var video = Aufnahme(ordner, "Rennabend.mp4");
        var termin = new Streamtermin { Titel = "  Rennabend in Spa ", Spiel = "Rennspiel", Beginn = new DateTime(2026, 3, 3, 20, 0, 0), Playlist = "Liga" };
        var schlange = new Uploadwarteschlange(datei);

        // Wie das Programm den Auftrag zur Aufnahme anlegt.
        var auftrag = new Uploadauftrag
        {
            Datei = video,
            Titel = Uploadvorlage.Titel(termin, termin.Beginn),
            Beschreibung = Uploadvorlage.Beschreibung(termin, termin.Beginn, Kanal),
            Schlagwoerter = [.. Kanal.Schlagwoerter],
            Sichtbarkeit = Uploadauftrag.Sichtbarkeiten[1].Wert,
            Playlist = termin.Playlist.Trim(),
            Konto = "konto-1",
        };
        // The second add passes the path upper-cased and must be refused, so duplicate detection
        // ignores letter case.
        Assert.True(schlange.Hinzufuegen(auftrag));
        // Dieselbe Datei, anders geschrieben, wird nicht zweimal eingereiht.
        Assert.False(schlange.Hinzufuegen(new Uploadauftrag { Datei = video.ToUpperInvariant() }));

        // A new instance reading the same file sees the job, so adding already saved it; the
        // stored title has lost its surrounding spaces.
        var gelesen = new Uploadwarteschlange(datei).Alle.Single();
        Assert.Equal(auftrag.Kennung, gelesen.Kennung);
        Assert.Equal("Rennabend in Spa", gelesen.Titel);
        Assert.Equal("Aufzeichnung des Livestreams vom Dienstag, 03. März 2026.\nIhr wollt mehr? Dann kommt vorbei https://example.org"
            + "\n\nSpiel: Rennspiel\n\nLive dabei sein: https://www.twitch.tv/testkanal\nWebseite: https://example.org\n\nBis bald!", gelesen.Beschreibung);
        // Sichtbarkeiten[1] is stored as its value "unlisted", not as a label.
        Assert.Equal((video, "unlisted", "Liga", "konto-1"), (gelesen.Datei, gelesen.Sichtbarkeit, gelesen.Playlist, gelesen.Konto));
        Assert.Equal(["rennen"], gelesen.Schlagwoerter);
        Assert.False(gelesen.Erledigt);

        // Der Stand der Sitzung übersteht einen Neustart; hochgeladen ist der Auftrag erledigt.
        var neu = new Uploadwarteschlange(datei);
        // An always-true readiness check and an empty set make the only open job the next one.
        var naechster = neu.Naechster(_ => true, new HashSet<string>())!;
        naechster.UploadUrl = "https://upload.example/sitzung";
        naechster.Groesse = 4096;
        naechster.Hochgeladen = 1024;
        neu.Speichern();
        var weiter = new Uploadwarteschlange(datei);
        // Anteil is Hochgeladen divided by Groesse: 1024 / 4096 = 0.25, and the session URL
        // survives a reload.
        Assert.Equal(("https://upload.example/sitzung", 0.25), (weiter.Alle[0].UploadUrl, weiter.Alle[0].Anteil));
        weiter.Alle[0].VideoId = "abc123";
        weiter.Speichern();
        var fertig = new Uploadwarteschlange(datei);
        // Setting only VideoId is enough to mark the job done and drop it from Offen.
        Assert.Empty(fertig.Offen);
        Assert.Equal("abc123", fertig.SchonHochgeladen(video)?.VideoId);
        // Erledigt is derived and never written to the file.
        Assert.DoesNotContain("Erledigt", File.ReadAllText(datei));
    }

    [Fact]
    public void Uploadwarteschlange_waehlt_raeumt_auf_und_uebersteht_Kaputtes()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var datei = Path.Combine(ordner, "uploads.json");
        // Unparseable JSON yields an empty queue rather than an exception.
        File.WriteAllText(datei, "[{ kaputt");
        var schlange = new Uploadwarteschlange(datei);
        Assert.Empty(schlange.Alle);

        var gescheitert = new Uploadauftrag { Datei = Aufnahme(ordner, "a.mp4"), Fehler = "Kontingent erschöpft" };
        var anderesKonto = new Uploadauftrag { Datei = Aufnahme(ordner, "b.mp4"), Konto = "zweites" };
        var frisch = new Uploadauftrag { Datei = Aufnahme(ordner, "c.mp4") };
        // Done and 31 days old: the only job cleanup is expected to remove.
        var altFertig = new Uploadauftrag { Datei = Aufnahme(ordner, "d.mp4"), VideoId = "x", Angelegt = DateTime.Now.AddDays(-31) };
        // Old but never uploaded, so cleanup must keep it however old it is.
        var altOffen = new Uploadauftrag { Datei = Aufnahme(ordner, "e.mp4"), Angelegt = DateTime.Now.AddDays(-90) };
        foreach (var a in new[] { gescheitert, anderesKonto, frisch, altFertig, altOffen })
            Assert.True(schlange.Hinzufuegen(a));
        // Die kaputte Datei ist überschrieben.
        Assert.Equal(5, JsonDocument.Parse(File.ReadAllText(datei)).RootElement.GetArrayLength());

        // Zuerst, was noch nicht scheiterte; nur, was bereit ist und in diesem Lauf noch nicht dran war.
        bool Bereit(Uploadauftrag a) => a.Konto.Length == 0;
        // Jobs without Fehler come first, in insertion order; gescheitert is offered only once
        // both of those are in the already-tried set, then nothing remains.
        Assert.Same(frisch, schlange.Naechster(Bereit, new HashSet<string>()));
        Assert.Same(altOffen, schlange.Naechster(Bereit, new HashSet<string> { frisch.Kennung }));
        Assert.Same(gescheitert, schlange.Naechster(Bereit, new HashSet<string> { frisch.Kennung, altOffen.Kennung }));
        Assert.Null(schlange.Naechster(Bereit, new HashSet<string> { frisch.Kennung, altOffen.Kennung, gescheitert.Kennung }));

        // Aufräumen nimmt nur, was längst erledigt ist.
        schlange.Aufraeumen();
        // Order is preserved and only altFertig is gone.
        Assert.Equal([gescheitert, anderesKonto, frisch, altOffen], schlange.Alle);
        schlange.Entfernen(anderesKonto);
        // Removal is persisted, as a fresh reload shows three jobs.
        Assert.Equal(3, new Uploadwarteschlange(datei).Alle.Count);
    }

    /// <summary>Weist jede Anfrage mit 401 ab und zählt sie.</summary>
    private sealed class Abweiser : HttpMessageHandler
    {
        public int Anfragen;

        /// <summary>
        /// Fails loudly after 50 requests, which only happens if retries run without a pause.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch) =>
            ++Anfragen > 50 ? throw new InvalidOperationException("Ohne Pause wiederholt.")
                : Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
    }

    [Fact]
    public async Task Upload_wartet_nach_abgewiesenem_Zugang()
    {
        var abweiser = new Abweiser();
        using var http = new HttpClient(abweiser);
        var auftrag = new Uploadauftrag { UploadUrl = "https://upload.example/sitzung" };
        var erneuert = 0;
        // The two-second cancellation is what ends the upload, during its waiting pause.
        using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        // The callback counts only calls asking for a renewed token and always hands back the same
        // value.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Uploadprotokoll.HochladenAsync(http, auftrag,
            new MemoryStream(new byte[4096]), neu => { if (neu) erneuert++; return Task.FromResult("zugang"); }, null, null, abbruch.Token));

        // Beide Male erneuert: nach dem ersten gleich wieder gefragt, nach dem zweiten ein Versuch mit Pause.
        Assert.Equal((2, 2, 1), (abweiser.Anfragen, erneuert, auftrag.Versuche));
    }
}
