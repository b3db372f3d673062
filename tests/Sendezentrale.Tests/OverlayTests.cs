/*
 * Checks the local overlay HTTP server, frame image processing, design storage and checking, the
 * sample designs and model migration. Server tests start an Overlayserver on a free port and give
 * it a design lookup over an Overlayablage and a data delegate. They then query it over HTTP: the
 * design page, processed frame PNGs, daten.json and the regie command path. The Befehl handler of
 * that path can be set or left null after Starten. Frame files go into the shared
 * Overlayserver.Rahmenordner under random names. Pure helpers such as FremderAufruf,
 * Rahmenbild.Bearbeitung.AusAbfrage and Rahmenbild.Bearbeiten are checked through table-driven
 * theories.
 */
using System.Drawing;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;

namespace Sendezentrale.Tests;

/// <summary>Overlayserver, Designprüfung und Beispieldesigns.</summary>
public class OverlayTests
{
    /// <summary>
    /// No proxy, so requests to the local server go straight to it; 20 seconds instead of the
    /// default 100 lets a hung server fail a test sooner.
    /// </summary>
    private static HttpClient Klient() => new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Ein weißes PNG dieser Größe.</summary>
    private static byte[] WeissesPng(int breite, int hoehe)
    {
        using var bild = new Bitmap(breite, hoehe);
        // Clear fills every pixel, since a new Bitmap starts fully transparent.
        using (var g = Graphics.FromImage(bild)) g.Clear(Color.White);
        using var strom = new MemoryStream();
        bild.Save(strom, System.Drawing.Imaging.ImageFormat.Png);
        return strom.ToArray();
    }

    /// <summary>Ein Design mit einer getönten Rahmenebene, gespeichert wie im Programm.</summary>
    private static (Overlayablage Ablage, Overlaydesign Design) DesignMitRahmen(string name, string datei)
    {
        var ablage = new Overlayablage(Testumgebung.NeuerOrdner());
        var d = Overlayvorlagen.Neu();
        d.Name = name;
        // Green at full tint turns the white test PNG pure green, which the first server test
        // reads back.
        d.Ebenen.Add(new Ebene
        {
            Art = "rahmen", Name = "Testrahmen", Datei = datei, Farbe = "#00FF00", Toenung = 100,
            Lage = new Lage { X = 10, Y = 10 }, Breite = 10, Hoehe = 10,
        });
        // Called before saving as the program does, so the stored design has the shape the server
        // expects.
        Designmodellumzug.EbenenAbgleichen(d);
        ablage.Speichern(d);
        return (ablage, d);
    }

    [Fact]
    public async Task Overlayserver_liefert_Seite_Rahmen_und_Daten()
    {
        // Rahmenordner is shared by all tests, so a random six-character suffix keeps file names
        // from clashing.
        var datei = "rahmen-" + Guid.NewGuid().ToString("N")[..6] + ".png";
        File.WriteAllBytes(Path.Combine(Overlayserver.Rahmenordner, datei), WeissesPng(40, 30));
        var (ablage, design) = DesignMitRahmen("Testshow Bühne", datei);
        design.LogoDatei = Path.Combine(Overlayserver.Rahmenordner, datei);
        // Saved again so the lookup sees the LogoDatei set after DesignMitRahmen.
        ablage.Speichern(design);
        var befehle = new List<string>();
        var port = Testumgebung.FreierPort();
        // Finden is null for unknown names; the rejection test expects 404 for that. The Befehl
        // handler runs on server threads, hence the lock.
        await using var server = new Overlayserver(port, name => ablage.Finden(name)!,
            () => new Overlaydaten("Großer Abend", "Testspiel", null, string.Empty, string.Empty, DateTime.Now))
        {
            Befehl = b => { lock (befehle) befehle.Add(b); return Task.FromResult("ok: " + b); },
        };
        server.Starten();
        using var http = Klient();

        // Die Seite, wie OBS sie über die Anschrift des Designs lädt — das «ü» kommt prozentkodiert an, ebenso beim Logo.
        var seite = await http.GetAsync(server.OverlayUrl(design));
        Assert.Equal(HttpStatusCode.OK, seite.StatusCode);
        Assert.Equal("text/html", seite.Content.Headers.ContentType?.MediaType);
        var html = await seite.Content.ReadAsStringAsync();
        Assert.Contains("<title>Testshow Bühne</title>", WebUtility.HtmlDecode(html));
        // The logo address uses the lowered, hyphenated name: "Testshow Bühne" becomes
        // "testshow-bühne.png".
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(server.Url + "logo/testshow-bühne.png")).StatusCode);
        Assert.Contains("\"/daten.json\"", html);

        // Der Rahmen unter der Anschrift, die die Seite nennt: auf die Kachel gebracht und grün getönt.
        var src = WebUtility.HtmlDecode(Regex.Match(html, "src=\"(/rahmen/[^\"]+)\"").Groups[1].Value);
        // The query after the file name carries the processing the server applies.
        Assert.StartsWith("/rahmen/" + datei + "?", src);
        var rahmen = await http.GetAsync(server.Url.TrimEnd('/') + src);
        Assert.Equal(HttpStatusCode.OK, rahmen.StatusCode);
        Assert.Equal("image/png", rahmen.Content.Headers.ContentType?.MediaType);
        using (var bild = new Bitmap(new MemoryStream(await rahmen.Content.ReadAsByteArrayAsync())))
        {
            // Delivered at the tile size of the 10 by 10 layer, not at the 40 by 30 of the source
            // file.
            Assert.Equal((192, 108), (bild.Width, bild.Height));
            var punkt = bild.GetPixel(96, 54);
            // White tinted at 100 percent with #00FF00 gives opaque pure green.
            Assert.Equal((0, 255, 0, 255), ((int)punkt.R, (int)punkt.G, (int)punkt.B, (int)punkt.A));
        }

        // Die Daten, die die Seite jede Sekunde holt.
        var daten = JsonDocument.Parse(await http.GetStringAsync(server.Url + "daten.json")).RootElement;
        Assert.Equal("Großer Abend", daten.GetProperty("titel").GetString());
        Assert.Equal("Testspiel", daten.GetProperty("spiel").GetString());

        // Die Regie: der Befehl geht an den Handler, seine Antwort zurück.
        Assert.Equal("ok: pause", await http.GetStringAsync(server.Url + "regie/pause"));
        Assert.Equal(["pause"], befehle);
    }

    [Fact]
    public async Task Overlayserver_weist_Fremdes_Fehlendes_und_Unbekanntes_ab()
    {
        // The frame file is never written, so its request must end in 404.
        var (ablage, _) = DesignMitRahmen("Abweisung", "gibt-es-nicht.png");
        var port = Testumgebung.FreierPort();
        await using var server = new Overlayserver(port, name => ablage.Finden(name)!,
            () => new Overlaydaten(string.Empty, string.Empty, null, string.Empty, string.Empty, DateTime.Now));
        server.Starten();
        using var http = Klient();
        async Task<HttpStatusCode> Status(string pfad, string? herkunft = null)
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, server.Url + pfad);
            if (herkunft is not null) anfrage.Headers.Add("Origin", herkunft);
            using var antwort = await http.SendAsync(anfrage);
            return antwort.StatusCode;
        }

        // Fernbedienung aus: kein Handler.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Status("regie/pause"));
        var angenommen = new List<string>();
        // Set after Starten, so the server reads the handler per request; "kaputt" throws to test
        // the 500 path.
        server.Befehl = b =>
        {
            if (b == "kaputt") throw new InvalidOperationException("geht nicht");
            angenommen.Add(b);
            return Task.FromResult("ok");
        };
        // Eine fremde Webseite darf die Regie nicht steuern; der Handler sieht davon nichts.
        Assert.Equal(HttpStatusCode.Forbidden, await Status("regie/ende", "https://fremd.example"));
        // The server's own origin on the same port is accepted.
        Assert.Equal(HttpStatusCode.OK, await Status("regie/clip", $"http://127.0.0.1:{port}"));
        Assert.Equal(["clip"], angenommen);
        // Ein Fehler im Handler kommt als 500 zurück.
        Assert.Equal(HttpStatusCode.InternalServerError, await Status("regie/kaputt"));
        // Unbekanntes Design, fehlender Rahmen, unbekannter Pfad.
        Assert.Equal(HttpStatusCode.NotFound, await Status("overlay/kein-solches.html"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("rahmen/gibt-es-nicht.png"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("irgendwas"));
    }

    /// <summary>
    /// The first three origins, which carry no usable web origin, count as own. The server's own
    /// host and port also count as own. Another port or an unparseable value counts as foreign.
    /// Without an origin, site and modus decide: cross-site is foreign unless the mode is cors.
    /// </summary>
    [Theory]
    [InlineData("null", null, null, false)]                      // Seite ohne Herkunft
    [InlineData("file:///C:/deck.html", null, null, false)]
    [InlineData("chrome-extension://abc", null, null, false)]    // Browsererweiterung
    [InlineData("http://localhost:{port}", null, null, false)]   // dieser Server
    [InlineData("http://127.0.0.1:1", null, null, true)]         // anderer Port
    [InlineData("kein uri", null, null, true)]
    [InlineData(null, "cross-site", null, true)]
    [InlineData(null, "cross-site", "cors", false)]
    [InlineData(null, "same-origin", null, false)]
    public void FremderAufruf_unterscheidet_eigene_und_fremde_Herkunft(string? herkunft, string? site, string? modus, bool fremd)
    {
        const int port = 8790;
        // The placeholder is replaced so the own-origin case matches the port passed in.
        Assert.Equal(fremd, Overlayserver.FremderAufruf(herkunft?.Replace("{port}", port.ToString()), site, port, modus));
    }

    /// <summary>
    /// Values are normalised or dropped. A colour needs a tint, and the tint is capped at 100 with
    /// hex upper-cased. Width is capped at 3840 and needs a height. A cut needs five numbers, not
    /// all zero, and 60 becomes 50.
    /// </summary>
    [Theory]
    [InlineData("?farbe=00ff00", "")]                                   // Farbe ohne Tönung ändert nichts
    [InlineData("?farbe=00ff00&toenung=150", "?farbe=00FF00&toenung=100")]
    [InlineData("?farbe=grün&toenung=40", "")]
    [InlineData("?weiss=abc", "")]
    [InlineData("?weiss=30", "?weiss=30")]
    [InlineData("?b=5000&h=10", "?b=3840&h=10")]
    [InlineData("?b=40", "")]                                           // Größe nur mit beiden Seiten
    [InlineData("?schnitt=10,10,60,0,3", "?schnitt=10,10,50,0,3")]
    [InlineData("?schnitt=1,2,3", "")]
    [InlineData("?schnitt=0,0,0,0,3", "")]
    public void Rahmenbearbeitung_liest_die_Abfrage(string abfrage, string kennung)
    {
        var was = Rahmenbild.Bearbeitung.AusAbfrage(abfrage);
        Assert.Equal(kennung, was.Kennung());
        // Processing is needed exactly when the normalised key is non-empty.
        Assert.Equal(kennung.Length > 0, was.Noetig);
        // Was die Abfrage ergibt, ergibt sie wieder: die Seite baut die Anschrift aus Abfrage().
        Assert.Equal(kennung, Rahmenbild.Bearbeitung.AusAbfrage(kennung).Kennung());
    }

    /// <summary>
    /// The source is white on the left half and grey 50,50,50 on the right half.
    /// </summary>
    [Theory]
    [InlineData("?weiss=100", 25, 50, 0, -1, -1, -1)]                  // Weißes wird durchsichtig
    [InlineData("?weiss=100", 75, 50, 255, 50, 50, 50)]                // Dunkles bleibt
    [InlineData("?schnitt=20,20,20,20,0", 50, 50, 0, -1, -1, -1)]      // die Mitte freigestellt
    [InlineData("?schnitt=20,20,20,20,0", 10, 50, 255, 255, 255, 255)] // der Rand bleibt
    [InlineData("?farbe=FF0000&toenung=100", 75, 50, 255, 50, 0, 0)]   // getönt nach der Helligkeit
    public void Rahmenbild_bearbeitet_nach_der_Abfrage(string abfrage, int x, int y, int a, int r, int g, int b)
    {
        using var quelle = new Bitmap(100, 100);
        using (var zeichnen = Graphics.FromImage(quelle))
        {
            zeichnen.Clear(Color.White);
            using var dunkel = new SolidBrush(Color.FromArgb(50, 50, 50));
            zeichnen.FillRectangle(dunkel, 50, 0, 50, 100);
        }
        using var strom = new MemoryStream();
        quelle.Save(strom, System.Drawing.Imaging.ImageFormat.Png);

        // The processed image comes back as PNG bytes at the source size.
        var png = Rahmenbild.Bearbeiten(strom.ToArray(), Rahmenbild.Bearbeitung.AusAbfrage(abfrage));

        using var bild = new Bitmap(new MemoryStream(png));
        Assert.Equal((100, 100), (bild.Width, bild.Height));
        var punkt = bild.GetPixel(x, y);
        Assert.Equal(a, (int)punkt.A);
        // Colour is checked only for visible pixels; the -1 rows are fully transparent.
        if (a > 0) Assert.Equal((r, g, b), ((int)punkt.R, (int)punkt.G, (int)punkt.B));
    }

    [Fact]
    public async Task Overlayserver_rechnet_ausgetauschten_Rahmen_neu_und_liefert_unlesbaren_unbearbeitet()
    {
        var datei = Path.Combine(Overlayserver.Rahmenordner, "tausch-" + Guid.NewGuid().ToString("N")[..6] + ".png");
        File.WriteAllBytes(datei, WeissesPng(40, 30));
        var kaputt = Path.Combine(Overlayserver.Rahmenordner, "kaputt-" + Guid.NewGuid().ToString("N")[..6] + ".png");
        // Five bytes that are no image, to test the unprocessed fallback.
        File.WriteAllBytes(kaputt, [1, 2, 3, 4, 5]);
        var fehler = new List<string>();
        await using var server = new Overlayserver(Testumgebung.FreierPort(), _ => null!,
            () => new Overlaydaten(string.Empty, string.Empty, null, string.Empty, string.Empty, DateTime.Now));
        // Errors come from server threads, so the list is locked.
        server.Fehler += m => { lock (fehler) fehler.Add(m); };
        server.Starten();
        using var http = Klient();
        async Task<(int, int)> Groesse(string name)
        {
            // ?weiss=10 forces processing, so the request goes through the path that renders and
            // keeps results.
            using var bild = new Bitmap(new MemoryStream(await http.GetByteArrayAsync(server.Url + "rahmen/" + name + "?weiss=10")));
            return (bild.Width, bild.Height);
        }

        Assert.Equal((40, 30), await Groesse(Path.GetFileName(datei)));
        // Smaller content plus a write time one minute ahead makes the change visible by
        // timestamp. The second request must return 20 by 10, not the 40 by 30 result from before.
        File.WriteAllBytes(datei, WeissesPng(20, 10));
        File.SetLastWriteTimeUtc(datei, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal((20, 10), await Groesse(Path.GetFileName(datei)));

        // Was sich nicht bearbeiten lässt, kommt wie es ist — und der Fehler wird gemeldet.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await http.GetByteArrayAsync(server.Url + "rahmen/" + Path.GetFileName(kaputt) + "?weiss=10"));
        lock (fehler) Assert.Contains(fehler, m => m.Contains(Path.GetFileName(kaputt)));
    }

    [Fact]
    public void Overlayablage_findet_umbenanntes_Design_unter_alter_Anschrift()
    {
        var ablage = new Overlayablage(Testumgebung.NeuerOrdner());
        var d = Overlayvorlagen.Neu();
        d.Name = "Erster Name";
        ablage.Speichern(d);
        // Umbenennen wie im Programm: alte Datei weg, Notiz, neue Datei.
        foreach (var (alt, neu) in new[] { ("Erster Name", "Zweiter Name"), ("Zweiter Name", "Dritter Name") })
        {
            // Renaming works as in the program: delete the old file, note old to new in the rename
            // notes, then save under the new name.
            ablage.Loeschen(new Overlaydesign { Name = alt });
            ablage.Umbenannt(alt, neu);
            d.Name = neu;
            ablage.Speichern(d);
        }

        // Die Browserquelle in OBS fragt noch unter der ersten Kennung.
        Assert.Equal("Dritter Name", ablage.Finden("erster-name")?.Name);
        Assert.Equal("Dritter Name", ablage.Finden("Zweiter Name")?.Name);
        Assert.Null(ablage.Finden("nie-da"));
        // Ein Kreis in einer von Hand geänderten Notiz endet, statt ewig zu laufen.
        File.AppendAllLines(Path.Combine(ablage.Ordner, "umbenannt.txt"), ["kreis-a\tKreis B", "kreis-b\tKreis A"]);
        Assert.Null(ablage.Finden("Kreis A"));
        Assert.Equal("Dritter Name", ablage.Finden("erster-name")?.Name);
    }

    private static Pruefumfeld Umfeld() =>
        new(new Einstellungen(), string.Empty, n => Overlayserver.RahmenPfad(n)!, File.Exists, _ => null);

    [Fact]
    public void Designpruefung_meldet_kaputtes_Element()
    {
        var d = Overlayvorlagen.Neu();
        d.Name = "Pruefling";
        var szene = d.Szenen[0];
        var video = new Designelement
        {
            Typ = "video", Name = "Clip", Szenen = [szene.Kennung],
            Datei = Path.Combine(Testumgebung.NeuerOrdner(), "weg.mp4"),
        };
        d.Elemente.Add(video);

        var ergebnis = Designpruefung.Pruefen(d, Umfeld());

        Assert.Equal("Pruefling", ergebnis.Design);
        var befund = Assert.Single(ergebnis.Befunde, b => b.Element == video.Kennung);
        // A missing file is reported with the scene it shows in, at the level that asks the user
        // to look.
        Assert.Equal(("Fehlt", Befundstufe.Pruefen, szene.Kennung), (befund.Art, befund.Stufe, befund.Szene));
        Assert.Contains("weg.mp4", befund.Text);
        Assert.True(ergebnis.BrauchtDich);
    }

    [Fact]
    public void Designpruefung_behebt_doppelte_und_szenenlose_Elemente()
    {
        var d = Overlayvorlagen.Neu();
        var szene = d.Szenen[0];
        var chat1 = new Designelement { Typ = "chat", Name = "Chat 1", Szenen = [szene.Kennung] };
        var chat2 = new Designelement { Typ = "chat", Name = "Chat 2", Szenen = [szene.Kennung] };
        // No Szenen but switched on by default, which is the szenenlos case.
        var lose = new Designelement { Typ = "text", Name = "Lose", Text = "hallo" };
        // The template's own chat elements are removed, so only chat1 and chat2 share the scene.
        d.Elemente.RemoveAll(e => e.Typ == "chat");
        d.Elemente.AddRange([chat1, chat2, lose]);
        var einstellungen = new Einstellungen();

        var befunde = Designpruefung.Pruefen(d, Umfeld()).Befunde;

        // Der zweite Chat derselben Szene wird aus ihr genommen, und ohne Szene ist er aus.
        var doppelt = Assert.Single(befunde, b => b.Element == chat2.Kennung);
        Assert.Equal((Befundkorrektur.AusSzeneNehmen, szene.Kennung), (doppelt.Korrektur, doppelt.Szene));
        Assert.DoesNotContain(befunde, b => b.Element == chat1.Kennung);
        Assert.True(Designpruefung.Beheben(d, doppelt, einstellungen));
        Assert.Equal((false, 0), (chat2.An, chat2.Szenen.Count));
        // Beheben returns false when the finding no longer applies, so a second call changes
        // nothing.
        Assert.False(Designpruefung.Beheben(d, doppelt, einstellungen));   // schon behoben
        // Eingeschaltet, aber in keiner Szene: wird ausgeschaltet.
        var ohneSzene = Assert.Single(befunde, b => b.Element == lose.Kennung);
        Assert.Equal(Befundkorrektur.Ausschalten, ohneSzene.Korrektur);
        Assert.True(Designpruefung.Beheben(d, ohneSzene, einstellungen));
        Assert.False(lose.An);
        Assert.DoesNotContain(Designpruefung.Pruefen(d, Umfeld()).Befunde, b => b.Element == chat2.Kennung || b.Element == lose.Kennung);
    }

    [Fact]
    public void Beispieldesigns_legen_Elemente_in_ihre_Zonen()
    {
        // Designs come back in the order of Beispieldesigns.Alle, checked by name.
        var designs = Beispieldesigns.AlleBauen(Testumgebung.NeuerOrdner());

        Assert.Equal(Beispieldesigns.Alle.Select(a => a.Name), designs.Select(d => d.Name));
        var geteilt = 0;
        foreach (var d in designs)
        {
            var live = d.Szenen.First(s => s.Rolle == "live").Kennung;
            var layout = Layoutrechner.LayoutVon(d, live)!;
            Assert.EndsWith("(Live)", layout.Name);
            // Das Spiel füllt die Spielzone des gewählten Layouts.
            var spiel = d.Elemente.First(e => e.Typ == "spiel");
            Assert.Equal(Layoutrechner.Zonenflaeche(layout, "Spiel"), Layoutrechner.RechteckVon(d, spiel, live));
            foreach (var (zone, flaeche) in Layoutrechner.Zonen(layout))
            {
                var teile = Layoutrechner.Teile(d, layout, zone, live)
                    .Select(e => Layoutrechner.RechteckVon(d, e, live)!.Value).ToList();
                if (teile.Count > 1) geteilt++;
                // Jede Einrichtung liegt in ihrer Zone, die Teile überdecken einander nicht und füllen sie ganz.
                foreach (var r in teile)
                    Assert.True(r.X >= flaeche.X - 1e-9 && r.Y >= flaeche.Y - 1e-9 && r.Rechts <= flaeche.Rechts + 1e-9
                        && r.Unten <= flaeche.Unten + 1e-9, $"{d.Name}: {r} liegt nicht in «{zone}» {flaeche}");
                // With every part inside its zone, the part areas must add up to the zone area to
                // six decimals.
                if (teile.Count > 0)
                    Assert.Equal(flaeche.Breite * flaeche.Hoehe, teile.Sum(r => r.Breite * r.Hoehe), 6);
            }
            // Die Ränder liegen auf der Arbeitsfläche.
            foreach (var el in d.Elemente.Where(e => Layoutrechner.InSzene(e, live)))
                if (Layoutrechner.RechteckVon(d, el, live) is { } r)
                    Assert.True(r.X >= 0 && r.Y >= 0 && r.Rechts <= 100 + 1e-9 && r.Unten <= 100 + 1e-9, $"{d.Name}: {el.Anzeigename} {r}");
        }
        // «Spiel + Spalte» teilt die Spalte zwischen Kamera und Chat.
        Assert.True(geteilt > 0);
        // Index 1 depends on the order of Beispieldesigns.Alle.
        var spalte = designs[1];
        var liveSpalte = spalte.Szenen.First(s => s.Rolle == "live").Kennung;
        var kamera = Layoutrechner.RechteckVon(spalte, spalte.Elemente.First(e => e.Typ == "kamera"), liveSpalte)!.Value;
        var chat = Layoutrechner.RechteckVon(spalte, spalte.Elemente.First(e => e.Typ == "chat"), liveSpalte)!.Value;
        // The rectangles are apart along at least one axis, so camera and chat do not overlap.
        Assert.True(kamera.Unten <= chat.Y + 1e-9 || chat.Unten <= kamera.Y + 1e-9 || kamera.Rechts <= chat.X + 1e-9 || chat.Rechts <= kamera.X + 1e-9);
    }

    [Fact]
    public void Altes_Design_behaelt_beim_Umzug_Sozialzeile_und_Ecke()
    {
        // Vor 1.15 stand die Sozialzeile als Text im Design, so wie sie im Stream steht, dazu ihre Ecke.
        var d = Overlayablage.AusJson("""
            {"Name":"Alt","SozialText":"YouTube · Twitch: Anna   ·   Discord: anna#1 · twitch.tv/bob","SozialEcke":"links-mitte"}
            """, null, out _)!;

        // Each entry is split by its separators into kanal:wert keys; a channel list before one
        // colon gives each channel the same handle.
        Assert.Equal(["youtube:Anna", "twitch:Anna", "discord:anna#1", "twitch:twitch.tv/bob"], d.Sozial.Select(Sozialkanaele.Schluessel));
        // The old corner "links-mitte" turns into the anchor "mitte-links".
        Assert.Equal("mitte-links", Elementlage.Element(d, "sozial")?.Lage?.Anker);
    }

    [Fact]
    public void Likeabo_gibt_ein_Emoji_als_einen_Buchstaben_aus()
    {
        // The emoji is a surrogate pair in a C# string.
        var html = Likeabo.Html(new Designelement { Typ = "likeabo", Text = "Abo 👍" }, string.Empty, string.Empty);

        // It comes out as one span with a single numeric entity for the whole code point.
        Assert.Contains("<span class=\"z\">&#128077;</span></span>", html);
        // No replacement character, so the pair was never split into halves.
        Assert.DoesNotContain("\uFFFD", html);
    }
}
