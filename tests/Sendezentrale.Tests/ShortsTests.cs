/*
 * Covers Shortdesign, the layout of a vertical 1080×1920 short made of layers (Ebenen) with text
 * rules per event mark. It also covers Shortdesignablage, which stores designs and per-short text
 * sets as JSON files in a folder. The tests run from building and saving a design, through
 * reloading it, to rendering a real clip with Shortebenenbau via ffmpeg and comparing pixels.
 * Other tests cover converting layerless designs through MitEbenen, tolerant loading of broken
 * files, choosing a design by key, series, game and default flag, and merging saved with
 * rule-generated texts.
 */
using Sendezentrale.Highlights;
using Sendezentrale.Shorts;

namespace Sendezentrale.Tests;

/// <summary>Shortdesigns: Ebenen, Regeln, Texte und ihre Ablage.</summary>
public class ShortsTests
{
    /// <summary>
    /// Each test uses a Shortdesigns subfolder inside its own fresh folder, so loading never sees
    /// another test's files.
    /// </summary>
    private static Shortdesignablage NeueAblage(string ordner) => new(Path.Combine(ordner, "Shortdesigns"));

    [Fact]
    public void Shortdesign_mit_Texten_und_Regeln_wird_gelegt_und_gespeichert()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var ablage = NeueAblage(ordner);
        // Beim ersten Laden kommen die mitgelieferten Designs in den Ordner.
        var vorlagen = ablage.Laden();
        // A missing folder is seeded with exactly the shipped templates, in the order Vorlagen
        // returns them.
        Assert.Equal(Shortdesignablage.Vorlagen().Select(v => v.Kennung), vorlagen.Select(v => v.Kennung));

        // Ein eigenes Design nach dem Vorbild «Kamera ⅓ oben», mit eigener Regel.
        var d = vorlagen.First(v => v.Kennung == "rennen-drittel-oben").Kopie();
        d.Kennung = string.Empty;
        d.Name = "Mein Rennen";
        d.Mitgeliefert = false;
        d.Standard = false;
        d.Zuordnung = ["spiel:Rennspiel"];
        var regel = d.Regeln.First(r => r.Marke == "kontakt");
        regel.Text = "Autsch {fahrer}";
        regel.Dauer = 3;

        // Gelegt: Kamera oben ein Drittel (640 px), das Spiel darunter, die Akzentlinie an der Kante.
        Assert.Equal((0, 0, 1080, 640), Shortdesign.Pixel(d.Ebene("kamera")!));
        Assert.Equal((0, 640, 1080, 1280), Shortdesign.Pixel(d.Ebene("spiel")!));
        var (_, ly, lb, lh) = Shortdesign.Pixel(d.Ebene("linie")!);
        // The accent line must straddle y = 640, starting above the seam and ending below it.
        Assert.True(lb == 1080 && ly < 640 && ly + lh > 640, $"Linie {ly}+{lh}");
        // The ffmpeg filter pads the game image to 1080×1920 with black at y = 640, then overlays
        // layer e1 at the origin.
        Assert.Contains("pad=1080:1920:0:640:color=black[b0]", d.Bildfilter());
        Assert.Contains("[b0][e1]overlay=0:0[b1]", d.Bildfilter());
        // TextX and TextY are expected to give 50 and 70 for this design, the same X and Y as the
        // automatic text below.
        Assert.Equal((50, 70), (Shorttextbau.TextX(d), Shorttextbau.TextY(d)));

        ablage.Speichern(d);
        // Speichern derives the new key from the name: "mein-rennen-" followed by a suffix.
        Assert.StartsWith("mein-rennen-", d.Kennung);
        var texte = new List<Shorttext>
        {
            new() { Art = "kontakt", Text = "Autsch Max", Von = 1.5, Bis = 4.5, X = 50, Y = 70, Auto = true },
            new() { Art = "titel", Text = "Letzte Runde", Von = 0, Bis = 2, Groesse = 1.4 },
        };
        // The texts are stored under the short's own key and refer to their design only by its
        // key.
        ablage.TexteSpeichern("rennspiel-folge-1", new Shorttexte { Design = d.Kennung, Texte = texte });

        // Eine frische Ablage liest alles wieder: die mitgelieferten zuerst, dann die eigenen.
        var neu = NeueAblage(ordner);
        var designs = neu.Laden();
        // Five shipped templates plus the own design make six, with the own design loaded last.
        Assert.Equal(6, designs.Count);
        var gelesen = designs[^1];
        // Fassung 2 is the layered format, the same value MitEbenen produces in the theory below.
        Assert.Equal((d.Kennung, "Mein Rennen", 2), (gelesen.Kennung, gelesen.Name, gelesen.Fassung));
        Assert.Equal(d.Ebenen.Select(e => (e.Art, e.An, Shortdesign.Pixel(e))), gelesen.Ebenen.Select(e => (e.Art, e.An, Shortdesign.Pixel(e))));
        // RegelFuer matches the mark regardless of case.
        Assert.Equal(("Autsch {fahrer}", 3.0), (gelesen.RegelFuer("KONTAKT")!.Text, gelesen.RegelFuer("kontakt")!.Dauer));
        Assert.Null(gelesen.RegelFuer("kill"));   // im Rennen aus
        // Fuer picks this design for the game "rennspiel" through its "spiel:Rennspiel" mapping,
        // again ignoring case.
        Assert.Same(gelesen, Shortdesignablage.Fuer(designs, "rennspiel"));
        var album = neu.TexteLaden("rennspiel-folge-1")!;
        Assert.Equal(d.Kennung, album.Design);
        Assert.Equal(texte.Select(t => (t.Art, t.Text, t.Von, t.Bis, t.Groesse, t.Auto)),
            album.Texte.Select(t => (t.Art, t.Text, t.Von, t.Bis, t.Groesse, t.Auto)));
    }

    [Fact]
    public async Task Short_mit_gespeicherten_Texten_bekommt_sie_und_die_Endkarte()
    {
        // Rendering needs the setup from PlanungTests.EdgeBereitstellen and a film from
        // Testfilm.Machen, with ffmpeg at Testfilm.Ffmpeg.
        PlanungTests.EdgeBereitstellen();
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner);
        var arbeit = Path.Combine(ordner, "arbeit");
        // Der Short, wie «Videos bauen» ihn schneidet: eine Marke, eine Sekunde.
        var schnitt = await Highlightschnitt.BauenAsync(Testfilm.Ffmpeg, film, [new Kampfmoment { Sekunde = 1.5, Art = Momentart.Kill }],
            new Highlightplan { SekundenVor = 1, SekundenNach = 0 }, true, arbeit, Path.Combine(ordner, "short.mp4"), null, CancellationToken.None);
        // Im Textfenster gespeichert, unter dem Schlüssel dieses Shorts.
        var ablage = NeueAblage(ordner);
        ablage.TexteSpeichern("aufnahme-s1", new Shorttexte
        {
            Design = "nur-spiel",
            Texte = [new() { Art = "schlagzeile", Text = "Volltreffer", Von = 0.1, Bis = 0.9, X = 50, Y = 50, Groesse = 2 }],
        });

        var texte = ablage.TexteLaden("aufnahme-s1")!;
        var g = new Shortgestaltung
        {
            Design = texte.Eigenes ?? Shortdesignablage.Fuer(ablage.Laden(), "", "", texte.Design)!,
            Kamera = Shortdesign.KameraVorgabe, Texte = texte.Texte,
        };
        var laenge = await Filmabtastung.DauerAsync(Testfilm.Ffmpeg, schnitt);
        var gelegt = Path.Combine(arbeit, "gelegt.mp4");
        // LegenAsync reports success as true and writes the layered short to gelegt.
        Assert.True(await Shortebenenbau.LegenAsync(Testfilm.Ffmpeg, schnitt, laenge, g, arbeit, gelegt));

        // Länger um die Endkarte, und der Text steht im Bild.
        Assert.Equal((laenge + 2.5, (1080, 1920)), await Filmabtastung.KopfAsync(Testfilm.Ffmpeg, gelegt));
        // Frames at 0.5 s fall inside the headline's 0.1 to 0.9 s window and are taken from both
        // the plain cut and the layered result.
        var ohne = await Filmabtastung.EinzelbildAsync(Testfilm.Ffmpeg, schnitt, 0.5, Path.Combine(ordner, "ohne.png"));
        var mit = await Filmabtastung.EinzelbildAsync(Testfilm.Ffmpeg, gelegt, 0.5, Path.Combine(ordner, "mit.png"));
        using (var a = new System.Drawing.Bitmap(ohne))
        using (var b = new System.Drawing.Bitmap(mit))
        {
            var anders = 0;
            // Every fourth pixel in both directions is compared. A point counts as changed when
            // the summed RGB difference exceeds 120, and more than 500 changed points show the
            // text was drawn.
            for (var x = 0; x < a.Width; x += 4)
                for (var y = 0; y < a.Height; y += 4)
                {
                    var (p, q) = (a.GetPixel(x, y), b.GetPixel(x, y));
                    if (Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B) > 120) anders++;
                }
            Assert.True(anders > 500, $"Nur {anders} Punkte anders.");
        }
    }

    /// <summary>
    /// Each row gives the old camera mode and percent, then the expected game rectangle and camera
    /// rectangle, with −1s when there is no camera. For 90 %, the cap gives 60 % of 1920 = 1152,
    /// leaving 768 for the game.
    /// </summary>
    [Theory]
    [InlineData("oben", 33, 0, 640, 1080, 1280, 0, 0, 1080, 640)]
    [InlineData("oben", 90, 0, 1152, 1080, 768, 0, 0, 1080, 1152)]     // höchstens 60 %
    [InlineData("bild", 33, 0, 0, 1080, 1920, 626, 268, 410, 230)]     // 16:9 aus der Bildlage
    [InlineData("keine", 33, 0, 0, 1080, 1920, -1, -1, -1, -1)]
    public void Alte_Designs_werden_zu_Ebenen(string kamera, int prozent,
        int sx, int sy, int sb, int sh, int kx, int ky, int kb, int kh)
    {
        var alt = new Shortdesign { Kamera = kamera, KameraProzent = prozent };

        // MitEbenen returns a new design and leaves the old one at Fassung 0. On an already
        // layered design it returns the same instance.
        var d = alt.MitEbenen();

        Assert.Equal(0, alt.Fassung);   // das alte bleibt, wie es war
        Assert.Equal(2, d.Fassung);
        Assert.Equal((sx, sy, sb, sh), Shortdesign.Pixel(d.Ebene("spiel")!));
        Assert.Equal((kx, ky, kb, kh), d.Ebene("kamera") is { } k ? Shortdesign.Pixel(k) : (-1, -1, -1, -1));
        // Only the top and bottom camera modes get an accent line.
        Assert.Equal(kamera is "oben" or "unten", d.Ebene("linie") is not null);
        Assert.Same(d, d.MitEbenen());
    }

    [Fact]
    public void Shortdesignablage_ueberspringt_Kaputtes_und_baut_Altes_um()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var ablage = NeueAblage(ordner);
        Directory.CreateDirectory(ablage.Ordner);
        File.WriteAllText(Path.Combine(ablage.Ordner, "kaputt.json"), "{ das ist kein json");
        // Broken JSON and a design without kennung are both skipped instead of failing the load.
        File.WriteAllText(Path.Combine(ablage.Ordner, "ohne-kennung.json"), "{\"name\":\"Ohne\"}");
        File.WriteAllText(Path.Combine(ablage.Ordner, "alt.json"),
            "{\"kennung\":\"alt\",\"name\":\"Alt\",\"kamera\":\"unten\",\"kameraProzent\":25,\"zaehler\":false}");

        var designs = ablage.Laden();

        // Der Ordner war da: keine Vorlagen, nur das alte Design, jetzt in Ebenen.
        var alt = Assert.Single(designs);
        // 25 % of 1920 is 480, so the bottom camera spans y 1440 to 1920. The upgraded design is
        // also written back to its file.
        Assert.Equal((2, (0, 1440, 1080, 480)), (alt.Fassung, Shortdesign.Pixel(alt.Ebene("kamera")!)));
        // "zaehler": false in the old file yields no counter layer.
        Assert.Null(alt.Ebene("zaehler"));
        Assert.Contains("\"fassung\": 2", File.ReadAllText(Path.Combine(ablage.Ordner, "alt.json")));
        // Unbekannte Texte gibt es nicht; Mitgeliefertes wird nicht gelöscht.
        Assert.Null(ablage.TexteLaden("nie-gesehen"));
        var vorlage = Shortdesignablage.Vorlagen()[0];
        // After saving a template and then deleting it, two designs remain, so Loeschen leaves
        // shipped designs in place.
        ablage.Speichern(vorlage);
        ablage.Loeschen(vorlage);
        Assert.Equal(2, ablage.Laden().Count);
    }

    [Fact]
    public void Shortdesign_wird_nach_Wahl_Serie_Spiel_und_Standard_gewaehlt()
    {
        var a = new Shortdesign { Kennung = "a" };
        var spiel = new Shortdesign { Kennung = "spiel", Zuordnung = ["spiel:Rennspiel"] };
        var serie = new Shortdesign { Kennung = "serie", Zuordnung = ["SERIE:Cup"] };
        var standard = new Shortdesign { Kennung = "standard", Standard = true };
        var designs = new List<Shortdesign> { a, spiel, serie, standard };

        // An existing explicit key wins. An unknown key falls through to series, then game, then
        // the Standard-flagged design, with names trimmed and case ignored.
        Assert.Same(a, Shortdesignablage.Fuer(designs, "Rennspiel", "Cup", "a"));
        Assert.Same(serie, Shortdesignablage.Fuer(designs, "Rennspiel", " cup ", "gibt-es-nicht"));
        Assert.Same(spiel, Shortdesignablage.Fuer(designs, " rennspiel ", "Andere"));
        // A series of only spaces matches nothing, so the Standard design is taken.
        Assert.Same(standard, Shortdesignablage.Fuer(designs, "Anderes", "  "));
        // Without a match or a Standard design, the first design is taken; an empty list gives
        // null.
        Assert.Same(a, Shortdesignablage.Fuer([a, spiel], "Anderes"));
        Assert.Null(Shortdesignablage.Fuer([], "Rennspiel"));
    }

    [Fact]
    public void Texte_aus_Regeln_weichen_eigenen_und_bleiben_weggenommen()
    {
        var gespeichert = new List<Shorttext>
        {
            new() { Art = "titel", Text = "Eigener", Von = 5 },
            new() { Art = "kontakt", Text = "Weg damit", Von = 2.0, Auto = true, Weg = true },
            new() { Art = "ziel", Text = "Alt", Von = 8, Auto = true },
        };
        var automatisch = new List<Shorttext>
        {
            new() { Art = "kontakt", Text = "Wieder da?", Von = 2.4, Auto = true },
            new() { Art = "kontakt", Text = "Später", Von = 3.0, Auto = true },
            new() { Art = "ziel", Text = "Neu", Von = 8, Auto = true },
        };

        // Own texts stay. A removed automatic text stays removed and suppresses the new one at 2.4
        // near its 2.0. Later automatic texts are added, and an old automatic text is replaced by
        // the new one at the same time. The result is sorted by Von.
        var liste = Shorttextbau.Zusammenfuehren(gespeichert, automatisch);

        Assert.Equal(["Weg damit", "Später", "Eigener", "Neu"], liste.Select(t => t.Text));
        Assert.NotSame(gespeichert[0], liste[2]);   // Kopien
    }
}
