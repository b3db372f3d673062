/*
 * Exercises the setup side of the program. It builds a scene-collection plan from an overlay
 * design plus the sources of an existing OBS collection file, reads collection files and OBS
 * profiles, writes a quality choice back into a profile, and checks which settings the
 * configuration plan still reports as missing. Each test works in a fresh folder from
 * Testumgebung.NeuerOrdner and writes the files OBS itself would keep there. It then calls the
 * reading, planning and writing methods and compares their results. Sammlungsjson is shared by the
 * first two tests, and Profil builds the basic.ini used by the profile tests.
 */
using System.Text.Json.Nodes;
using Sendezentrale.Attrappen;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;

namespace Sendezentrale.Tests;

/// <summary>Szenensammlung, OBS-Profil und Konfigurationsplan.</summary>
public class EinrichtungTests
{
    /// <summary>Eine Sammlungsdatei, wie OBS sie ablegt: Szenen mit ihren Elementen, Quellen, Gruppen.</summary>
    private const string Sammlungsjson = """
        {"name":"Abend","sources":[
          {"name":"Live Stream","id":"scene","settings":{"items":[{"name":"Mikrofon"},{"name":"Ton"}]}},
          {"name":"Mikrofon","id":"wasapi_input_capture","settings":{}},
          {"name":"Musik","id":"ffmpeg_source","settings":{}}],
         "groups":[{"name":"Ton","id":"group","settings":{"items":[{"name":"Musik"}]}}]}
        """;

    /// <summary>
    /// Only "Mikrofon" also appears in Sammlungsjson; "Kamera" and "Rechnerton" do not, so the plan
    /// must reuse one device and create two.
    /// </summary>
    private static Einstellungen Geraete() =>
        new() { KameraQuelle = "Kamera", MikrofonQuelle = "Mikrofon", DesktoptonQuelle = "Rechnerton" };

    [Fact]
    public async Task Sammlungsbau_baut_die_Szenensammlung_eines_Designs()
    {
        var einstellungen = Geraete();
        // The design is saved and loaded again so the plan gets the design as the program would
        // see it; Laden must yield exactly one design here, or Single throws.
        var ablage = new Overlayablage(Testumgebung.NeuerOrdner());
        var entwurf = Overlayvorlagen.Neu();
        entwurf.Name = "Abend";
        entwurf.Spiel = "Rennspiel";
        entwurf.Hintergrund.Spielquelle = "Spiel";
        entwurf.Hintergrund.Spielfenster = "Rennspiel.exe:Rennspiel";
        ablage.Speichern(entwurf);
        var design = ablage.Laden(einstellungen).Single();
        // Die jetzige Sammlung, wie OBS sie in ihrer Datei führt.
        var ordner = Testumgebung.NeuerOrdner();
        File.WriteAllText(Path.Combine(ordner, "Abend.json"), Sammlungsjson);
        // The lookup name has a trailing space and lower case, yet finds the collection named
        // "Abend": the non-null result shows the match ignores case and surrounding blanks.
        var jetzige = Obssammlungsdatei.Lesen("abend ", ordner)!;

        // Only the collection's source list (name and kind pairs) goes into the plan, not its
        // scenes.
        var plan = Sammlungsbau.Planen("Abend", einstellungen, design, jetzige.Quellen);

        Assert.Equal(["Thumbnail", "Stream startet bald", "Live Stream", "Kurze Pause", "Danke"], plan.Szenen);
        // Flattens one scene's steps to "source:kind" so both the set of steps and their order are
        // compared.
        string[] Schritte(string szene) => plan.Schritte.Where(s => s.Szene == szene).Select(s => s.Quelle + ":" + s.Art).ToArray();
        // Spiel und Ton nur live; das vorhandene Mikrofon wird abgeschaut, das Fehlende neu angelegt.
        Assert.Equal(["Spiel:Spiel", "Kamera:Geraet", "Mikrofon:Abschauen", "Rechnerton:Geraet", "Discord:Programmton", "Overlay:Overlay"],
            Schritte("Live Stream"));
        Assert.Equal(["Startbild:Bild"], Schritte("Thumbnail"));
        Assert.Equal(["Kamera:Geraet", "Overlay:Overlay"], Schritte("Kurze Pause"));
        // Vorlagen holds just the one source taken over from the existing collection.
        Assert.Equal(["Mikrofon"], plan.Vorlagen);
        // A newly created desktop-audio device is recorded with its OBS kind as Herkunft.
        Assert.Contains(plan.Schritte, s => s.Quelle == "Rechnerton" && s.Herkunft == "wasapi_output_capture");
        Assert.Contains("Spielaufnahme auf «Rennspiel.exe»", plan.Schritte.First(s => s.Art == Bauart.Spiel).Was);
        // The only gap reported is the missing style, since the settings here define none.
        Assert.Equal(["Es gibt keinen Stil — ohne ihn gibt es keine Intro-, Pausen- und Outro-Videos (Seite «Stile»)."], plan.Fehlend);

        // In OBS wie das Programm: Sammlung anlegen, die Szenen des Plans, die eigene Szene von OBS weg.
        await using var obs = new Obsattrappe();
        // The password is empty; the Obsattrappe accepts the connection without one.
        await using var verbindung = new ObsVerbindung(obs.Adresse, string.Empty);
        await verbindung.VerbindenAsync();
        await verbindung.SammlungAnlegenAsync(plan.Sammlung);
        foreach (var szene in plan.Szenen)
            await verbindung.SzeneAnlegenAsync(szene);
        // OBS's own default scene is removed only after the plan's scenes exist.
        await verbindung.SzeneEntfernenAsync(Sammlungsbau.ObsEigeneSzene);
        Assert.Equal("Abend", obs.Sammlung);
        // The Obsattrappe lists scenes newest first, so the expected order is the plan's order
        // reversed.
        Assert.Equal(plan.Szenen.Reverse(), obs.Szenen);
    }

    [Fact]
    public void Obssammlungsdatei_liest_Gruppen_und_uebergeht_Fremdes()
    {
        var ordner = Testumgebung.NeuerOrdner();
        // Four files whose names never match the sought collection: broken JSON, an array root,
        // another name, and the wanted one; Lesen must pass over the first three without failing
        // and match on the "name" field inside the file.
        File.WriteAllText(Path.Combine(ordner, "a-kaputt.json"), "{ \"name\": \"Abend\", ");
        File.WriteAllText(Path.Combine(ordner, "b-keine.json"), "[1, 2]");
        File.WriteAllText(Path.Combine(ordner, "c-andere.json"), "{\"name\":\"Morgen\"}");
        File.WriteAllText(Path.Combine(ordner, "d-abend.json"), Sammlungsjson);

        var sammlung = Obssammlungsdatei.Lesen("ABEND", ordner)!;
        Assert.Equal("Abend", sammlung.Name);
        // Die Gruppe steht mit ihren Elementen direkt hinter ihrem Namen.
        Assert.Equal(["Mikrofon", "Ton", "Musik"], sammlung.Szenen["live stream"]);
        // Quellen keeps only plain sources with their kind ids; the scene and the group are left
        // out.
        Assert.Equal([("Mikrofon", "wasapi_input_capture"), ("Musik", "ffmpeg_source")], sammlung.Quellen);
        // Eine Sammlung ohne Quellen ist leer, aber da; Fehlendes gibt null.
        Assert.Empty(Obssammlungsdatei.Lesen("Morgen", ordner)!.Szenen);
        // A name with no file, or a folder that does not exist, gives null instead of an
        // exception.
        Assert.Null(Obssammlungsdatei.Lesen("Mittag", ordner));
        Assert.Null(Obssammlungsdatei.Lesen("Abend", Path.Combine(ordner, "fehlt")));

        // Ein tragbares OBS führt seine Sammlungen neben dem Programm.
        var wurzel = Testumgebung.NeuerOrdner();
        var programm = Path.Combine(wurzel, "bin", "64bit", "obs64.exe");
        // Without the marker file, the standard folder is returned even though the program lies
        // elsewhere.
        Assert.Equal(Obssammlungsdatei.Standardordner, Obssammlungsdatei.Ordner(programm));
        File.WriteAllText(Path.Combine(wurzel, "portable_mode.txt"), string.Empty);
        // The marker sits two levels above bin/64bit, at the install root, and moves the
        // collection folder under that root.
        Assert.Equal(Path.Combine(wurzel, "config", "obs-studio", "basic", "scenes"), Obssammlungsdatei.Ordner(programm));
    }

    /// <summary>Ein Profilordner mit basic.ini, wie OBS ihn im Modus «Einfach» anlegt.</summary>
    private static string Profil(string video = "FPSType=2\nFPSNum=60\nFPSDen=1")
    {
        // Writes a profile with a 2560×1440 canvas, 1920×1080 output, simple output mode at 6000
        // kbit/s and RecQuality=Stream; the default video lines give 60 fps as the fraction 60/1.
        var ordner = Testumgebung.NeuerOrdner();
        File.WriteAllText(Path.Combine(ordner, "basic.ini"),
            "[General]\nName=Sendung\n\n[Video]\nBaseCX=2560\nBaseCY=1440\nOutputCX=1920\nOutputCY=1080\n" + video +
            "\n\n[Output]\nMode=Simple\n\n[SimpleOutput]\nVBitrate=6000\nStreamEncoder=x264\nRecQuality=Stream\n");
        return ordner;
    }

    [Fact]
    public void Obsprofil_nimmt_die_Qualitaet_auf()
    {
        var ordner = Profil();
        var stand = Obsprofil.Lesen(ordner)!;
        Assert.False(stand.Erweitert);
        // The recording bitrate reads as 6000 because RecQuality=Stream makes recording share the
        // stream's VBitrate.
        Assert.Equal((new Bildformat(2560, 1440), 60, 6000, 6000), (stand.Leinwand, stand.Fps, stand.StreamBitrate, stand.AufnahmeBitrate));

        // Wie das Programm: Vorschlag zur Leinwand, sichern, schreiben.
        var wahl = Qualitaetsplan.Vorschlag(stand.Leinwand, stand.Fps, Qualitaetsplan.Twitch, Videocodec.Hevc);
        // With the choice's canvas set to the current canvas, the written output width becomes
        // 2560 as asserted below, so nothing is scaled.
        wahl.Leinwand = Qualitaetsplan.Text(stand.Leinwand);
        // The backup is taken before writing; its basic.ini still shows the simple mode
        // afterwards.
        var sicherung = Obsprofil.Sichern(ordner);
        var aufnahmen = Path.Combine(Testumgebung.NeuerOrdner(), "Aufnahmen");
        var vermerk = Obsprofil.Uebernehmen(ordner, wahl, stand.Leinwand, aufnahmen, true, null, false);

        // Writing a choice switches the profile to advanced output mode and notes that in the
        // returned lines.
        Assert.Contains(vermerk, z => z.StartsWith("Ausgabemodus auf «Erweitert»"));
        Assert.Contains("Mode=Simple", File.ReadAllText(Path.Combine(sicherung, "basic.ini")));
        // Was geschrieben ist, liest sich als die Wahl zurück.
        var neu = Obsprofil.Lesen(ordner)!;
        Assert.True(neu.Erweitert);
        // Reading back the written profile gives no differences from the choice.
        Assert.Empty(Qualitaetsplan.Abweichende(wahl, stand.Leinwand, neu));
        Assert.Equal(Obsprofil.Kodiererkennung(Videocodec.Hevc), neu.AufnahmeKodierer);
        var ini = File.ReadAllText(Path.Combine(ordner, "basic.ini"));
        Assert.Contains("Name=Sendung", ini);
        // The recordings path is written with forward slashes.
        Assert.Contains("RecFilePath=" + aufnahmen.Replace('\\', '/'), ini);
        Assert.Contains("OutputCX=2560", ini);
        var kodierer = JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "streamEncoder.json")))!;
        // The stream encoder file gets the chosen bitrate and the "high" profile, while the
        // recording encoder file carries no bitrate key.
        Assert.Equal(wahl.Stream.Bitrate, (int)kodierer["bitrate"]!);
        Assert.Equal("high", (string?)kodierer["profile"]);
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "recordEncoder.json")))!["bitrate"]);
    }

    /// <summary>
    /// Fractional type divides FPSNum by FPSDen (60000/1001 ≈ 59.94 gives 60), a zero denominator
    /// gives 0, integer type reads FPSInt, common type reads FPSCommon (29.97 gives 29), and an
    /// unreadable or missing value falls back to 30.
    /// </summary>
    [Theory]
    [InlineData("FPSType=2\nFPSNum=60000\nFPSDen=1001", 60)]
    [InlineData("FPSType=2\nFPSNum=30\nFPSDen=0", 0)]
    [InlineData("FPSType=1\nFPSInt=48", 48)]
    [InlineData("FPSType=0\nFPSCommon=29.97", 29)]
    [InlineData("FPSCommon=ungerade", 30)]
    [InlineData("", 30)]
    public void Obsprofil_liest_die_Bildrate(string video, int fps) =>
        Assert.Equal(fps, Obsprofil.Lesen(Profil(video))!.Fps);

    [Fact]
    public void Obsprofil_schreibt_nach_Regeln()
    {
        // Ohne basic.ini ist es kein Profil.
        Assert.Throws<FileNotFoundException>(() =>
            Obsprofil.Uebernehmen(Testumgebung.NeuerOrdner(), new Qualitaetswahl(), new Bildformat(1920, 1080), null, false));

        // Sendet das Profil zu YouTube, bekommt der Stream die Werte dafür, nicht die gewählten für Twitch.
        var ordner = Profil();
        // The profile's service file names YouTube, which makes Uebernehmen write YouTube values
        // for the stream.
        File.WriteAllText(Path.Combine(ordner, "service.json"), """{"settings":{"service":"YouTube - RTMPS","server":"rtmps://a.rtmp.youtube.com/live2"}}""");
        var leinwand = new Bildformat(1920, 1080);
        var wahl = Qualitaetsplan.Vorschlag(leinwand, 60, Qualitaetsplan.Twitch, Videocodec.H264);
        // Eine Bitrate von 0 schreibt den Vorschlag, nicht 0; CQP nimmt die Bitrate aus der Datei.
        wahl.Aufnahme = new Ausgabewahl { Codec = "h264", Steuerung = "CBR", Bitrate = 0 };
        File.WriteAllText(Path.Combine(ordner, "recordEncoder.json"), """{"cqp":18,"eigenes":"bleibt"}""");
        var vermerk = Obsprofil.Uebernehmen(ordner, wahl, leinwand, null, false);

        // The expected stream values are those StreamFuer derives for YouTube Live from the
        // Twitch-based choice at this canvas and 60 fps.
        var youtube = Qualitaetsplan.StreamFuer(Sendeweg.YouTubeLive, wahl.Stream, leinwand, 60);
        Assert.Contains(vermerk, z => z.StartsWith("Dieses Profil sendet zu YouTube Live"));
        var strom = JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "streamEncoder.json")))!;
        Assert.Equal(youtube.Bitrate, (int)strom["bitrate"]!);
        var aufnahme = JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "recordEncoder.json")))!;
        var vorschlag = Sendequalitaet.BitrateVorschlag(Sendeweg.Aufnahme, leinwand, 60, Videocodec.H264);
        // The zero bitrate is replaced by the recording proposal for this canvas, frame rate and
        // codec; cqp is removed, the unrelated key survives, and a warning line reports the
        // missing bitrate.
        Assert.Equal(vorschlag, (int)aufnahme["bitrate"]!);
        Assert.Null(aufnahme["cqp"]);
        Assert.Equal("bleibt", (string?)aufnahme["eigenes"]);
        Assert.Contains(vermerk, z => z.StartsWith("⚠ Aufnahme: keine Bitrate festgelegt"));
        // Leinwand gleich Ausgabe: nichts skaliert.
        var neu = Obsprofil.Lesen(ordner)!;
        // Canvas and output are both 1920×1080 and no separate stream output size is set.
        Assert.Equal((leinwand, leinwand, (Bildformat?)null), (neu.Leinwand, neu.Ausgabe, neu.StreamAusgabe));
    }

    [Fact]
    public void Konfigurationsplan_sagt_was_noch_fehlt()
    {
        // A blank address counts as missing, as does port 0.
        var einstellungen = new Einstellungen { ObsAdresse = " ", OverlayPort = 0 };
        Assert.False(Konfigurationsplan.Bereit(einstellungen));
        var fehlend = Konfigurationsplan.Uebersicht(einstellungen).Where(s => !s.Vollstaendig)
            .SelectMany(s => s.Fehlend.Select(p => s.Gebiet + ":" + p.Kennung)).ToList();
        // Gaps are listed by area, then by setting key.
        Assert.Equal(["Obs:ObsAdresse", "Overlay:OverlayPort"], fehlend);
        var obs = Konfigurationsplan.Stand(Sachgebiet.Obs, einstellungen);
        // The OBS area is only partly filled while its address is blank.
        Assert.True(obs.Gefuellt < obs.Gesamt);

        einstellungen.ObsAdresse = "ws://127.0.0.1:4455";
        // One missing area is enough to keep Bereit false.
        Assert.False(Konfigurationsplan.Bereit(einstellungen));
        einstellungen.OverlayPort = 8790;
        Assert.True(Konfigurationsplan.Bereit(einstellungen));
        // Was nur freiwillig ist, fehlt nie — zählt aber als nicht gefüllt.
        Assert.Equal(obs.Gefuellt + 1, Konfigurationsplan.Stand(Sachgebiet.Obs, einstellungen).Gefuellt);
    }
}
