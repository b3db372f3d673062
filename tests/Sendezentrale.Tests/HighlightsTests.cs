/*
 * Covers the highlight pipeline end to end. Le Mans Ultimate result XML becomes classifications,
 * incidents, laps and timeline marks; OCR words from table frames become merged race standings;
 * kill-feed words become kill, death and event moments. Those moments feed round detection and cut
 * plans. Testfilm has a real ffmpeg render a short test pattern, so frame grabs, crops, keyframes
 * and K/D cuts run against an actual file. Word positions are laid out on a fixed
 * ten-units-per-character grid, so the column logic can be traced by hand.
 */
using System.Diagnostics;
using Sendezentrale.Highlights;
using Sendezentrale.Planung;

namespace Sendezentrale.Tests;

/// <summary>Ein kurzer Testfilm, den ffmpeg selbst erzeugt (Testbild, ohne Ton).</summary>
internal static class Testfilm
{
    /// <summary>
    /// A fixed ffmpeg path; the film tests need that binary to exist there.
    /// </summary>
    public const string Ffmpeg = "/usr/bin/ffmpeg";

    /// <summary>Legt einen Film mit einem Schlüsselbild je Sekunde an und liefert seinen Pfad.</summary>
    public static string Machen(string ordner, int sekunden = 3, string name = "aufnahme.mp4")
    {
        var ziel = Path.Combine(ordner, name);
        // Builds a lavfi test pattern at 320×240 and 10 fps; -g 10 puts a keyframe every 10
        // frames, which is one per second.
        var info = new ProcessStartInfo(Ffmpeg,
            $"-y -hide_banner -loglevel error -f lavfi -i testsrc=duration={sekunden}:size=320x240:rate=10 -g 10 -pix_fmt yuv420p \"{ziel}\"")
        { RedirectStandardError = true, UseShellExecute = false };
        using var p = Process.Start(info)!;
        // Standard error is read to the end before waiting for exit, so a full pipe cannot block
        // ffmpeg while the test waits on it.
        var fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // On failure, ffmpeg's own error text becomes the assertion message.
        Assert.True(p.ExitCode == 0 && File.Exists(ziel), fehler);
        return ziel;
    }

    /// <summary>Breite und Höhe eines Bildes.</summary>
    public static (int, int) Groesse(string bild)
    {
        // The image is disposed after reading, so the file is not left locked for later steps.
        using var b = System.Drawing.Image.FromFile(bild);
        return (b.Width, b.Height);
    }
}

/// <summary>Highlights: Rennergebnisse, Ranglisten, Filmabtastung, Runden und Marken aus dem Feed.</summary>
public class HighlightsTests
{
    // Ergebnisdateien, wie Le Mans Ultimate sie je Sitzung ablegt: die Quali und das Rennen mit
    // Berichten, Strafen, Streckengrenzen und den Runden jedes Wagens.
    private const long QualiZeit = 1767643200, RennZeit = 1767645000;

    /// <summary>
    /// A qualifying session in which the player (isPlayer 1) took first place.
    /// </summary>
    private const string Qualidatei = """
        <?xml version="1.0" encoding="utf-8"?>
        <rFactorXML version="1.0">
        <RaceResults>
          <TrackVenue>Spa-Francorchamps</TrackVenue>
          <Qualify>
            <DateTime>1767643200</DateTime>
            <Driver><Name>Erik Beispiel</Name><isPlayer>0</isPlayer><Position>2</Position></Driver>
            <Driver><Name>Max Muster</Name><isPlayer>1</isPlayer><Position>1</Position></Driver>
          </Qualify>
        </RaceResults>
        </rFactorXML>
        """;

    /// <summary>
    /// The race starts 1800 seconds after the qualifying. The first two incidents are two reports
    /// of the same contact. The third is weak. The fifth involves only other cars. Two warnings
    /// come 0.4 s apart.
    /// </summary>
    private const string Renndatei = """
        <?xml version="1.0" encoding="utf-8"?>
        <rFactorXML version="1.0">
        <RaceResults>
          <TrackVenue>Spa-Francorchamps</TrackVenue>
          <TrackCourse>Spa WEC</TrackCourse>
          <Race>
            <DateTime>1767645000</DateTime>
            <Stream>
              <Incident et="30.0">Max Muster(12) reported contact (350.5) with another vehicle Erik Beispiel(7)</Incident>
              <Incident et="30.6">Erik Beispiel(7) reported contact (410.0) with another vehicle Max Muster(12)</Incident>
              <Incident et="55.0">Max Muster(12) reported contact (120.0) with another vehicle Erik Beispiel(7)</Incident>
              <Incident et="80.0">Max Muster(12) reported contact (512.3) with Immovable</Incident>
              <Incident et="90.0">Anna Fremd(3) reported contact (900.0) with another vehicle Erik Beispiel(7)</Incident>
              <Penalty et="100.5" Driver="Max Muster" Penalty="Time" Time="5" Reason="Cutting" />
              <TrackLimits et="120.0" Driver="Max Muster">Warning</TrackLimits>
              <TrackLimits et="120.4" Driver="Max Muster">Warning</TrackLimits>
              <TrackLimits et="140.0" Driver="Max Muster">No Further Action</TrackLimits>
            </Stream>
            <Driver>
              <Name>Max Muster</Name><isPlayer>1</isPlayer><Position>2</Position><GridPos>4</GridPos>
              <Laps>3</Laps><FinishStatus>Finished Normally</FinishStatus>
              <Lap num="1" p="4" et="5.0">96.0</Lap>
              <Lap num="2" p="3" et="101.0">95.1</Lap>
              <Lap num="3" p="2" et="196.1">95.4</Lap>
            </Driver>
            <Driver>
              <Name>Erik Beispiel</Name><isPlayer>0</isPlayer><Position>1</Position><GridPos>1</GridPos>
              <Laps>3</Laps><FinishStatus>Finished Normally</FinishStatus>
              <Lap num="1" p="1" et="5.0">94.0</Lap>
              <Lap num="2" p="1" et="99.0">94.5</Lap>
              <Lap num="3" p="1" et="193.5">94.2</Lap>
            </Driver>
          </Race>
        </RaceResults>
        </rFactorXML>
        """;

    /// <summary>Der Dateiname, den LMU einer Sitzung gibt (Ortszeit).</summary>
    private static string Lmuname(long unix, string art) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + $"-12{art}1.xml";

    /// <summary>
    /// The race is written with the player's laps first, although the player finished second.
    /// </summary>
    [Fact]
    public void Lmu_Ergebnisdateien_werden_zu_Wertung_Zwischenfaellen_und_Runden()
    {
        var ordner = Testumgebung.NeuerOrdner();
        File.WriteAllText(Path.Combine(ordner, Lmuname(QualiZeit, "Q")), Qualidatei);
        File.WriteAllText(Path.Combine(ordner, Lmuname(RennZeit, "R")), Renndatei);
        // A non-result XML in the folder must be ignored by the file listing.
        File.WriteAllText(Path.Combine(ordner, "notizen.xml"), "<kein/>");

        // Der Ordner: die beiden Ergebnisdateien, neueste zuerst, mit Art und Strecke aus dem Kopf.
        var dateien = LmuErgebnisse.Dateien(ordner);
        // Newest first: the race precedes the qualifying, and the session kind comes from the
        // element name, not the file name.
        Assert.Equal(new[] { ("rennen", "Spa-Francorchamps"), ("quali", "Spa-Francorchamps") },
            dateien.Select(d => (d.Sitzung, d.Strecke)));

        // Die Wertung eines Serienlaufs: das Rennen, dazu die Startreihenfolge aus der Quali.
        var lauf = new Serienlauf { Beginn = dateien[0].Zeit.AddMinutes(-10), DauerMinuten = 60, Strecke = "Spa" };
        var wertung = LmuErgebnisse.Einlesen(lauf, dateien)!;
        // Ki is true for the driver whose isPlayer is 0.
        Assert.Equal(new[] { ("Erik Beispiel", 1, true), ("Max Muster", 2, false) },
            wertung.Zeilen.Select(z => (z.Name, z.Platz, z.Ki)));
        Assert.Equal((3, "ziel"), (wertung.SiegerRunden, wertung.Zeilen[1].Status));
        Assert.Equal(new[] { "Max Muster" }, wertung.Quali);

        // Die Zwischenfälle und Runden des eigenen Wagens in den Sitzungen einer Aufnahme.
        var beginn = dateien[1].Zeit.AddSeconds(-60);
        // The lower-case name must still match "Max Muster". The three-hour window starting a
        // minute before the qualifying takes in both sessions.
        var sitzungen = Lmuzwischenfaelle.ZurAufnahme(dateien, beginn, 3 * 3600)
            .SelectMany(d => Lmuzwischenfaelle.Lesen(d.Pfad, ["max muster"], Lmuzwischenfaelle.StaerkeVorgabe)).ToList();
        Assert.Equal(new[] { "quali", "rennen" }, sitzungen.Select(s => s.Sitzung));
        var rennen = sitzungen[1];
        // Startplatz comes from GridPos 4, and Gesamtrunden from Laps.
        Assert.Equal(("Max Muster", 4, 3), (rennen.Fahrer, rennen.Startplatz, rennen.Gesamtrunden));
        // Beide Berichte einer Berührung werden eine, mit der höheren Stärke; die leichte fällt
        // weg, eine Berührung zweier anderer ebenso; die doppelte Verwarnung zählt einmal.
        Assert.Equal(new[] { (30.0, "kontakt", 410.0), (80.0, "kontakt", 512.0), (100.5, "strafe", 0.0), (120.0, "abflug", 0.0) },
            rennen.Zwischenfaelle.Select(z => (z.Sitzungszeit, z.Kennung, z.Staerke)));
        // Each Lmurunde carries, in order, the lap number, the elapsed time, the position and the
        // lap time from the Lap element.
        Assert.Equal(new[] { new Lmurunde(1, 5.0, 4, 96.0), new Lmurunde(2, 101.0, 3, 95.1), new Lmurunde(3, 196.1, 2, 95.4) },
            rennen.Runden);

        // Auf der Zeitlinie der Aufnahme: das Rennen beginnt 1860 s nach ihr.
        var marken = Lmuzwischenfaelle.Marken(sitzungen, beginn, 3 * 3600);
        Assert.Equal(new[] { 1890.0, 1940.0, 1960.5, 1980.0 }, marken.Select(m => m.Sekunde));
        Assert.All(marken, m => Assert.True(Lmuzwischenfaelle.IstLmuMarke(m)));
        // A track-limits mark is offered but left unselected.
        Assert.False(marken[^1].Genommen);   // der Abflug wird nicht von vornherein genommen
    }

    /// <summary>Wörter einer gelesenen Zeile: jedes Zeichen 10 Punkte breit, die Felder an ihrer Spalte.</summary>
    private static IEnumerable<Feedwort> Zeile(double y, params (double X, string Text)[] felder)
    {
        // Each field is split into words. Every word is 10 units per character wide and 20 high,
        // and the next word starts one character further on: "Max Muster" at 60 yields "Max" at 60
        // and "Muster" at 100.
        foreach (var (x, text) in felder)
        {
            var links = x;
            foreach (var wort in text.Split(' '))
            {
                yield return new Feedwort(wort, links, y, wort.Length * 10, 20);
                links += (wort.Length + 1) * 10;
            }
        }
    }

    /// <summary>
    /// A header row at y 10, then one row per name 30 units apart, with place, name and time
    /// columns at 10, 60 and 400.
    /// </summary>
    private static IReadOnlyList<Feedwort> Tabelle(params string[] namen) =>
        Zeile(10, (10, "POS"), (60, "DRIVER"), (400, "TIME"))
            .Concat(namen.SelectMany((n, i) => Zeile(40 + i * 30, (10, $"{i + 1}."), (60, n), (400, $"32:1{i}.123"))))
            .ToList();

    [Fact]
    public void Rangliste_aus_gelesenen_Zeilen_mit_Mehrheit_und_doppeltem_Namen()
    {
        // Drei Standbilder der Tabelle; im zweiten ist ein Name verlesen.
        var bilder = new[]
        {
            Tabelle("Erik Beispiel", "Max Muster", "Anna Fremd", "Erik Beispiel"),
            Tabelle("Erik Beispiel", "Max Mu5ter", "Anna Fremd", "Erik Beispiel"),
            Tabelle("Erik Beispiel", "Max Muster", "Anna Fremd", "Erik Beispiel"),
        }.Select(w => Ranglistenleser.Deuten(w, 640)).ToList();

        // Merges the three frames row by row into one entry per place.
        var eintraege = Ranglistenleser.Zusammenfuehren(bilder);

        Assert.Equal(new[] { (1, "Erik Beispiel"), (2, "Max Muster"), (3, "Anna Fremd"), (4, "Erik Beispiel") },
            eintraege.Select(e => (e.Platz, e.Name)));
        // Die Verlesung zählt zur Lesart, die Schreibweise der Mehrheit gewinnt.
        Assert.Equal((3, 3), (eintraege[1].Stimmen, eintraege[1].Bilder));
        Assert.Equal(new[] { "Max Muster", "Max Mu5ter" }, eintraege[1].Lesarten);
        // "Erik Beispiel" appears twice, so both rows are flagged duplicate, and both are the only
        // uncertain ones.
        Assert.Equal(new[] { true, false, false, true }, eintraege.Select(e => e.Doppelt));
        Assert.Equal(new[] { true, false, false, true }, eintraege.Select(e => e.Unsicher));

        // Gegen die bekannten Fahrer gehalten und als Ergebnis übernommen.
        Ranglistenleser.Abgleichen(eintraege, ["Erik Beispiel", "Max Muster", "Anna Fremde"]);
        Assert.Equal(new[] { true, true, false, true }, eintraege.Select(e => e.Bekannt));
        Assert.Equal("Anna Fremde", eintraege[2].Vorschlag);
        var ergebnis = Ranglistenleser.Ergebnis(eintraege, true, "rangliste.png");
        // The result keeps the read names and does not apply suggestions; the second argument
        // marks it as confirmed.
        Assert.Equal(new[] { "Erik Beispiel", "Max Muster", "Anna Fremd", "Erik Beispiel" }, ergebnis.Zeilen.Select(z => z.Name));
        Assert.True(ergebnis.Bestaetigt);
    }

    [Fact]
    public async Task Filmabtastung_schneidet_Bilder_und_KD_Videos_aus_dem_Film()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner);

        var (dauer, groesse) = await Filmabtastung.KopfAsync(Testfilm.Ffmpeg, film);
        // The header read gives the full 3 s and the 320×240 source size.
        Assert.Equal((3.0, (320, 240)), (dauer, groesse));

        // Asking for width 160 keeps the 4:3 aspect, so the frame comes out at 160×120.
        var bild = await Filmabtastung.EinzelbildAsync(Testfilm.Ffmpeg, film, 1, Path.Combine(ordner, "bild.jpg"), breite: 160);
        Assert.Equal((160, 120), Testfilm.Groesse(bild));
        // The zone (0.5, 0.5, 0.5, 0.5) is the lower right quarter, which is 160×120 of the
        // 320×240 film.
        var ecke = await Filmabtastung.AusschnittAsync(Testfilm.Ffmpeg, film, 2, new Filmabtastung.Feedzone(0.5, 0.5, 0.5, 0.5),
            Path.Combine(ordner, "ecke.jpg"));
        Assert.Equal((160, 120), Testfilm.Groesse(ecke));
        var schluessel = await Filmabtastung.SchluesselbilderAsync(Testfilm.Ffmpeg, film, 0, 3,
            (Filmabtastung.Feedzone?)null, Path.Combine(ordner, "schluessel"), 0, CancellationToken.None);
        // With one keyframe per second in a 3 s film, the range from 0 to 3 yields frames at 0, 1
        // and 2.
        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, schluessel.Select(s => s.Sekunde));
        Assert.All(schluessel, s => Assert.True(File.Exists(s.Datei)));

        // Die K/D-Videos neben der Aufnahme: eine ganze Runde, und die Momente mit dem Zähler darüber.
        var videoordner = Highlightschnitt.Videoordner(film, "");
        var ziel = Highlightschnitt.Zieldatei(film, false, "Runde 1", videoordner);
        Assert.Equal(Path.Combine(ordner, "aufnahme_kd_runde1.mp4"), ziel);
        // Cutting from 1 to 2.5 s must give a clip about 1.5 s long; the check allows one decimal
        // of precision.
        var runde = await Highlightschnitt.RundeSchneidenAsync(Testfilm.Ffmpeg, film, 1, 2.5, ziel);
        Assert.Equal(ziel, runde);
        Assert.Equal(1.5, await Filmabtastung.DauerAsync(Testfilm.Ffmpeg, runde), 1);
        List<Kampfmoment> momente = [new() { Sekunde = 0.5, Art = Momentart.Kill }, new() { Sekunde = 2.5, Art = Momentart.Tod }];
        var gemeldet = new List<(int, int)>();
        // A kill at 0.5 s and a death at 2.5 s, each with one second before it, build a portrait
        // short. The callback reports each moment as done out of the total.
        var kurz = await Highlightschnitt.BauenAsync(Testfilm.Ffmpeg, film, momente, new Highlightplan { SekundenVor = 1, SekundenNach = 0 },
            true, Path.Combine(ordner, "arbeit"), Highlightschnitt.Zieldatei(film, true, "", videoordner), (n, alle) => gemeldet.Add((n, alle)),
            CancellationToken.None, zaehler: new Videozaehler { Posten = Videozaehler.KdPosten, Marken = momente });
        Assert.Equal(Path.Combine(ordner, "aufnahme_kd_short.mp4"), kurz);
        // The short is 2.0 s long and rendered at 1080×1920 upright, whatever the source size.
        Assert.Equal((2.0, (1080, 1920)), await Filmabtastung.KopfAsync(Testfilm.Ffmpeg, kurz));
        Assert.Equal(new[] { (1, 2), (2, 2) }, gemeldet);
        Assert.True(Highlightschnitt.IstKdShort(kurz));
    }

    [Fact]
    public void Runden_und_Highlightmarken_aus_den_Feedablesungen()
    {
        // Was die Texterkennung Sekunde für Sekunde im Feed las (Bild 1280×720).
        var ass = new Ereignisart { Kennung = "ass", Name = "Ass", Schluesselwoerter = { "ACE" }, MitNamen = false };
        var leseplan = Leseplan.WieBisher([ass]);
        var feed = new (double Sekunde, Feedwort[] Woerter)[]
        {
            (30, [.. Zeile(100, (900, "MaxMuster [AWP] Gegnerin"))]),
            (32, [.. Zeile(100, (900, "MaxMuster [AWP] Gegnerin"))]),   // steht noch da: derselbe Kill
            (120, [.. Zeile(100, (900, "ACE"))]),
            (300, [.. Zeile(100, (900, "Schurke [M4] MaxMuster"))]),
        };
        var ereignisse = new Feeddeutung.Ereignisse();
        foreach (var (sekunde, woerter) in feed)
            ereignisse.Melden(sekunde, leseplan.Deuten([woerter], 1280, 720, "MaxMuster", null));
        var momente = Leseplan.Zusammenlegen(ereignisse.Momente);
        Assert.Equal(new[] { (30.0, Momentart.Kill, ""), (120.0, Momentart.Ereignis, "ass"), (300.0, Momentart.Tod, "") },
            momente.Select(m => (m.Sekunde, m.Art, m.Ereignis)));
        // The victim's name is kept as the moment's source.
        Assert.Equal("→ Gegnerin", momente[0].Quelle);

        // Die Runden aus den gelesenen Bildtexten, dazu ein Rundenende von Hand.
        var texte = new[] { (0.0, "EINSATZGEBIET DUST Team A"), (200.0, "SIEG"), (250.0, "EINSATZGEBIET NUKE"), (500.0, "NIEDERLAGE") };
        // A map keyword opens a round and SIEG or NIEDERLAGE closes it. The last round opened at
        // 500 has no closing word, so it runs to the 720 s end without map or outcome.
        var erkannt = Rundensuche.Deuten(texte, Rundenwoerter.Vorlage(), 720);
        Assert.Equal(new[] { (0.0, 200.0, "DUST", "Sieg"), (250.0, 500.0, "NUKE", "Niederlage"), (500.0, 720.0, "", "") },
            erkannt.Select(r => (r.Anfang, r.Ende, r.Karte, r.Ausgang)));
        var hand = new Kampfmoment { Sekunde = 650, Art = Momentart.Rundenende, Quelle = Kampfmoment.VonHandQuelle, Ausgang = "Sieg" };
        // The hand-set round end at 650 closes the open third round earlier and gives it the
        // outcome Sieg.
        var runden = Rundenmarken.Zusammenfuehren(momente.Append(hand), erkannt, 720);
        Assert.Equal(new[] { "Runde 1 · DUST · Sieg", "Runde 2 · NUKE · Niederlage", "Runde 3 · Sieg" }, runden.Select(r => r.Titel));
        Assert.Equal((500.0, 650.0, true), (runden[2].Anfang, runden[2].Ende, runden[2].VonHand));
        // Zaehlen gives kills and deaths per round: the kill at 30 s falls in round 1, and the
        // death at 300 s in round 2.
        Assert.Equal(new[] { (1, 0), (0, 1), (0, 0) }, runden.Select(r => r.Zaehlen(momente)));

        // Die Schnitte nach dem Highlightplan: 6 s davor, 3 s danach.
        var plan = new Highlightplan { SekundenVor = 6, SekundenNach = 3 };
        // Each moment becomes a cut from 6 s before to 3 s after it: the kill at 30 s gives 24 to
        // 33.
        var einheiten = Schnittplan.Einheiten(momente, plan);
        Assert.Equal(new[] { (24.0, 33.0), (114.0, 123.0), (294.0, 303.0) }, einheiten.Select(e => (e.Anfang, e.Ende)));
    }

    // ---- Regeln und Fehlerwege ------------------------------------------------

    [Theory]
    [InlineData(0.5, 0.5, 0.5, 0.50005, true)]   // die Rundung darf einen Hauch überstehen
    [InlineData(0.5, 0.5, 0.6, 0.5, false)]
    [InlineData(-0.01, 0, 0.5, 0.5, false)]
    [InlineData(0.2, 0.2, 0.004, 0.5, false)]
    public void Feedzone_gilt_nur_mit_Flaeche_im_Bild(double x, double y, double breite, double hoehe, bool gueltig)
    {
        // The constructor order is x, y, width, height, all as fractions of the frame.
        var zone = new Filmabtastung.Feedzone(x, y, breite, hoehe);
        Assert.Equal(gueltig, zone.Gueltig);
        // Ungültige Bereiche schneiden nichts zu: das Bild bleibt ganz.
        Assert.Equal(gueltig, Ranglistenleser.LesebildArgumente("a.mp4", "b.png", 1, zone).Contains("crop="));
    }

    [Fact]
    public async Task Filmabtastung_Fehlerwege()
    {
        var ordner = Testumgebung.NeuerOrdner();
        var film = Testfilm.Machen(ordner);
        var kein = Path.Combine(ordner, "kein.mp4");
        File.WriteAllText(kein, "kein Film");
        // Culture is thread state shared with other tests, so the old value is restored in
        // finally.
        var alt = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Zahlen gehen mit Punkt an ffmpeg, auch in einer Kultur mit Komma.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-CH");
            // Under a comma-decimal culture the crop string must still use points. Its order is
            // width, height, x, y, matching ffmpeg's crop filter.
            Assert.Equal("crop=iw*0.5:ih*0.25:iw*0.125:ih*0", new Filmabtastung.Feedzone(0.125, 0, 0.5, 0.25).Crop);
        }
        finally { Thread.CurrentThread.CurrentCulture = alt; }

        // Hinter dem Ende kommt kein Bild: leer statt einer Ausnahme, und kein altes Bild bleibt.
        var ziel = Path.Combine(ordner, "bild.jpg");
        // A stale file at the target shows whether a failed grab leaves old content looking like a
        // fresh frame.
        File.WriteAllText(ziel, "alt");
        // Second 10 lies past the 3 s film, so no frame comes out: an empty path, and the stale
        // file is gone.
        Assert.Equal(string.Empty, await Filmabtastung.EinzelbildAsync(Testfilm.Ffmpeg, film, 10, ziel));
        Assert.False(File.Exists(ziel));
        // Kein Film, kein Programm, eine überschrittene Frist: die Gründe kommen als Fehler.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Filmabtastung.KopfAsync(Testfilm.Ffmpeg, kein));
        // A missing ffmpeg binary also surfaces as InvalidOperationException, not as a process
        // start exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Filmabtastung.DauerAsync(Path.Combine(ordner, "ffmpeg-fehlt"), film));
        // -re makes ffmpeg read at real time, so 30 s of input would run for about 30 s unless it
        // is stopped.
        var langsam = "-hide_banner -loglevel error -re -f lavfi -i testsrc=duration=30 -f null -";
        var uhr = Stopwatch.StartNew();
        // With a limit argument of 1 the run must be stopped and reported well inside the 10 s
        // budget checked below.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Filmabtastung.LaufenAsync(Testfilm.Ffmpeg, langsam, 1));
        Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(10));
        using var abbruch = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        // The token cancels after half a second; ThrowsAny also accepts derived exceptions such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Filmabtastung.LaufenAsync(Testfilm.Ffmpeg, langsam, 0, abbruch.Token));
        // Eine Runde aus einem kaputten Film: leer, und keine halbe Datei bleibt liegen.
        var runde = Path.Combine(ordner, "kein_kd.mp4");
        // A cut from a file that is not a film returns an empty path and deletes any partial
        // output.
        Assert.Equal(string.Empty, await Highlightschnitt.RundeSchneidenAsync(Testfilm.Ffmpeg, kein, 0, 2, runde));
        Assert.False(File.Exists(runde));
    }

    [Theory]
    [InlineData("aufnahme_kd.mp4", true, false)]
    [InlineData("aufnahme_kd_r3kills (2)_short.mp4", true, true)]
    [InlineData("aufnahme_short.mp4", false, false)]
    [InlineData("aufnahme_kdx.mp4", false, false)]
    public void KD_Videos_und_Shorts_am_Namen(string datei, bool kd, bool kurz)
    {
        // "_kd" must be a whole name part, so "_kdx" does not count, and a copy suffix such as "
        // (2)" before "_short" is still recognised.
        Assert.Equal((kd, kurz), (Highlightschnitt.IstKdDatei(datei), Highlightschnitt.IstKdShort(datei)));
        // Only files that are neither K/D videos nor shorts count as recordings.
        Assert.Equal(!kd && !datei.Contains("_short"), Aufnahmeliste.IstAufnahme(datei));
    }

    [Fact]
    public void Lmu_Ergebnis_mit_ungewoehnlichem_Inhalt()
    {
        // Mit BOM, ohne DateTime in der Sitzung (der Dateiname hilft aus), mit Fahrerwechsel, mit
        // unvollständigen Runden und Berichten, die nicht zum Muster passen.
        var xml = "\uFEFF" + """
            <?xml version="1.0" encoding="utf-8"?>
            <rFactorXML version="1.0">
            <RaceResults>
              <Stats><Driver><Name>Niemand</Name></Driver></Stats>
              <Practice1></Practice1>
              <Race2>
                <Stream>
                  <Incident>Max Muster(12) reported contact (900.0) with another vehicle Erik(7)</Incident>
                  <Incident et="10.0">Max Muster(12) reported contact (viel) with another vehicle Erik(7)</Incident>
                  <Incident et="11.0">Max Muster meldet etwas</Incident>
                  <Incident et="20.0">Erik(7) reported contact (300.0) with another vehicle Tina Wechsel(12)</Incident>
                  <Incident et="20.5">Tina Wechsel(12) reported contact (250.0) with another vehicle Erik(7)</Incident>
                  <Incident et="21.2">Tina Wechsel(12) reported contact (260.0) with another vehicle Erik(7)</Incident>
                  <Penalty Driver="Tina Wechsel" Penalty="Drive Through" />
                  <Penalty et="40.0" Driver="Tina Wechsel" Penalty="Drive Through" />
                  <TrackLimits et="50.0" Driver="Tina Wechsel"></TrackLimits>
                  <TrackLimits et="60.0" Driver="Tina Wechsel">Penalty</TrackLimits>
                </Stream>
                <Driver>
                  <Name>Max Muster</Name><Swap>Tina Wechsel</Swap><GridPos>x</GridPos>
                  <Lap num="1" et="3.0">--.----</Lap>
                  <Lap p="2" et="90.0">88.0</Lap>
                  <Lap num="2" p="2" et="90.0">88.0</Lap>
                </Driver>
              </Race2>
            </RaceResults>
            </rFactorXML>
            """;
        // The session has no DateTime element, so its start must come from this file name, set to
        // 21:00 today local time.
        var name = DateTime.Now.Date.AddHours(21).ToString("yyyy_MM_dd_HH_mm_ss") + "-5R2.xml";

        // The upper-case name must match "Tina Wechsel", who took over car 12 by swap; 200 is the
        // minimum contact strength.
        var sitzung = Assert.Single(Lmuzwischenfaelle.LesenText(xml, ["TINA WECHSEL"], 200, name));

        // GridPos "x" does not parse, so the start place is 0.
        Assert.Equal(("rennen", DateTime.Now.Date.AddHours(21), "Tina Wechsel", 0), (sitzung.Sitzung, sitzung.Beginn, sitzung.Fahrer, sitzung.Startplatz));
        Assert.Equal(new[] { "Tina Wechsel", "Max Muster" }, sitzung.AlleFahrer);
        // The incident without et, the one with a non-numeric strength and the text that does not
        // match the pattern are dropped. The reports at 20.0 and 20.5 merge into one at 20.0 with
        // strength 300, while 21.2 stays separate. The penalty without et and the empty
        // track-limits entry are also dropped.
        Assert.Equal(new[] { (20.0, "kontakt", 300.0), (21.2, "kontakt", 260.0), (40.0, "strafe", 0.0), (60.0, "abflug", 0.0) },
            sitzung.Zwischenfaelle.Select(z => (z.Sitzungszeit, z.Kennung, z.Staerke)));
        // The "--.----" lap time and the missing position both read as 0. The Lap without num is
        // skipped, and the later Lap num 2 is kept.
        Assert.Equal(new[] { new Lmurunde(1, 3.0, 0, 0), new Lmurunde(2, 90.0, 2, 88.0) }, sitzung.Runden);
        // Kaputtes XML ist ein Fehler, kein leeres Ergebnis.
        Assert.ThrowsAny<System.Xml.XmlException>(() => Lmuzwischenfaelle.LesenText("<RaceResults><Race>", ["x"], 200));
    }

    /// <summary>
    /// Letters OCR often confuses with digits are read as such: "IL." gives 11, while "O.", "Oli"
    /// and "1000" give no place.
    /// </summary>
    [Theory]
    [InlineData("IL.", 11)]
    [InlineData("O.", null)]
    [InlineData("Oli", null)]
    [InlineData("1000", null)]
    public void Ranglistenleser_liest_Platzzahlen(string wort, int? platz) => Assert.Equal(platz, Ranglistenleser.PlatzAus(wort));

    /// <summary>
    /// OCR confusions such as 0 or O for D still map to the status codes, brackets are ignored, and
    /// a plain name gives no status.
    /// </summary>
    [Theory]
    [InlineData("0NF", "dnf")]
    [InlineData("OSQ", "dsq")]
    [InlineData("[DNS]", "dns")]
    [InlineData("Finished", "ziel")]
    [InlineData("Muster", null)]
    public void Ranglistenleser_liest_Wertungsworte(string wort, string? status) => Assert.Equal(status, Ranglistenleser.StatusAus(wort));

    /// <summary>
    /// The header row fixes the columns; the team column repeats values and must not feed the name.
    /// </summary>
    [Fact]
    public void Ranglistenzeile_trennt_Platz_Startnummer_Name_und_Wertung()
    {
        // Platz und Name in einem Wort, Startnummern, eine Teamspalte mit Wiederholungen,
        // Abstände und ein ausgeschriebenes «Did not finish».
        var woerter = Zeile(10, (10, "Pos"), (60, "#"), (120, "Fahrer"), (400, "Team"), (600, "Runden"), (700, "Abstand"))
            .Concat(Zeile(40, (10, "1.Erik Beispiel"), (400, "Rot Racing"), (600, "24"), (700, "Leader")))
            .Concat(Zeile(70, (10, "P2"), (60, "#12"), (120, "Max Muster"), (400, "Rot Racing"), (600, "24"), (700, "+4.512")))
            .Concat(Zeile(100, (10, "3rd"), (60, "#7"), (120, "Anna Fremd"), (400, "Blau GT"), (600, "23"), (700, "+1 Lap")))
            .Concat(Zeile(130, (10, "4"), (60, "#9"), (120, "Tina Wechsel"), (400, "Blau GT"), (600, "10"), (700, "Did not finish")))
            .ToList();

        // 900 is the frame width used for the column layout.
        var zeilen = Ranglistenleser.Deuten(woerter, 900);

        // The place is read from "1.", "P2", "3rd" and "4" alike; "+1 Lap" still counts as
        // finished, while "Did not finish" becomes dnf.
        Assert.Equal(new[]
        {
            (1, "Erik Beispiel", "ziel", ""), (2, "Max Muster", "ziel", "12"),
            (3, "Anna Fremd", "ziel", "7"), (4, "Tina Wechsel", "dnf", "9"),
        }, zeilen.Select(z => (z.Platz, z.Name, z.Status, z.Startnummer)));
        Assert.All(zeilen, z => Assert.True(z.PlatzGelesen));
    }

    [Fact]
    public void Rangliste_ohne_lesbare_Plaetze_wird_an_den_Namen_ausgerichtet()
    {
        // Ohne Platzspalte; im zweiten Bild fehlt eine Zeile, im dritten steht «DNF» dabei.
        IReadOnlyList<Feedwort> Bild(params string[] namen) =>
            namen.SelectMany((n, i) => Zeile(40 + i * 30, (60, n))).ToList();
        var bilder = new[]
        {
            Bild("Erik Beispiel", "Max Muster", "Anna Fremd"),
            Bild("Erik Beispiel", "Anna Fremd"),
            Bild("Erik Beispiel", "Max Muster", "Anna Fremd DNF"),
        }.Select(w => Ranglistenleser.Deuten(w, 640)).ToList();
        // No frame yields a read place, so merging must align rows by name.
        Assert.All(bilder, b => Assert.All(b, z => Assert.False(z.PlatzGelesen)));

        var eintraege = Ranglistenleser.Zusammenfuehren(bilder);

        // Max Muster is seen in only two frames yet keeps place 2. The DNF read in one of three
        // frames for Anna Fremd does not make her status dnf.
        Assert.Equal(new[] { (1, "Erik Beispiel", 3, "ziel"), (2, "Max Muster", 2, "ziel"), (3, "Anna Fremd", 3, "ziel") },
            eintraege.Select(e => (e.Platz, e.Name, e.Bilder, e.Status)));
        // Frames with no rows merge to nothing rather than to empty entries.
        Assert.Empty(Ranglistenleser.Zusammenfuehren([[], []]));
    }

    /// <summary>
    /// A long word tolerates one misread letter but not three. Short words match only in capitals,
    /// and a phrase must keep its word order.
    /// </summary>
    [Theory]
    [InlineData("EINSATZGEBEIT DUST", "EINSATZGEBIET", true)]      // ein Lesefehler im langen Wort
    [InlineData("EINSAZZBEGIET DUST", "EINSATZGEBIET", false)]     // drei sind zu viel
    [InlineData("Sieg der Mannschaft", "SIEG", false)]             // kurze Worte nur in Großbuchstaben
    [InlineData("NÄCHSTE RUNDE", "NÄCHSTE RUNDE", true)]
    [InlineData("RUNDE NÄCHSTE", "NÄCHSTE RUNDE", false)]
    public void Rundensuche_erkennt_Rundenworte(string gelesen, string ausdruck, bool drin) =>
        Assert.Equal(drin, Rundensuche.Drin(Rundensuche.Worte(gelesen), ausdruck));

    [Fact]
    public void Rundenmarken_von_Hand_ohne_Gegenstueck()
    {
        // Only the first recognised round has a read end and an outcome.
        var erkannt = new List<Runde>
        {
            new() { Anfang = 100, Ende = 400, Karte = "DUST", Ausgang = "Sieg", EndeGelesen = true },
            new() { Anfang = 500, Ende = 900, Karte = "NUKE" },
        };
        Kampfmoment Hand(double sekunde, Momentart art) => new() { Sekunde = sekunde, Art = art, Quelle = Kampfmoment.VonHandQuelle };

        // Ein Beginn ohne Ende endet mit der erkannten Runde, in der er liegt; vom Rest davor
        // bleibt nur, was lang genug ist.
        var runden = Rundenmarken.Zusammenfuehren([Hand(300, Momentart.Rundenbeginn)], erkannt, 1000);
        Assert.Equal(new[] { (100.0, 300.0, "DUST", ""), (300.0, 400.0, "DUST", "Sieg"), (500.0, 900.0, "NUKE", "") },
            runden.Select(r => (r.Anfang, r.Ende, r.Karte, r.Ausgang)));
        // A start at 150 leaves only 50 s before it, too short to keep, so just two rounds remain.
        Assert.Equal(2, Rundenmarken.Zusammenfuehren([Hand(150, Momentart.Rundenbeginn)], erkannt, 1000).Count);
        Assert.True(runden[1].VonHand);
        // Rounds are renumbered in time order after merging.
        Assert.Equal(new[] { 1, 2, 3 }, runden.Select(r => r.Nummer));
        // Ein Ende nahe am Anfang ohne Beginn und ohne erkannte Runde davor gibt keine Runde.
        Assert.Empty(Rundenmarken.Handrunden([Hand(120, Momentart.Rundenende)], [], 1000));
        // Weiter weg beginnt sie mit der Aufnahme.
        Assert.Equal((0.0, 400.0), Rundenmarken.Handrunden([Hand(400, Momentart.Rundenende)], [], 1000)
            .Select(r => (r.Anfang, r.Ende)).Single());
    }

    [Fact]
    public void Selbst_benannte_Ereignisart_bleibt_ein_Ereignis()
    {
        // Eine Art, die jemand «Kill» oder «Tod» nennt, gibt Ereignismarken, keine Kill- oder Tod-Marken.
        Assert.Equal((Momentart.Ereignis, "kill2"), Ereignisart.Marke(Ereignisart.KennungAus("Kill")));
        Assert.Equal((Momentart.Ereignis, "tod2"), Ereignisart.Marke(Ereignisart.KennungAus("Tod")));
    }
}
