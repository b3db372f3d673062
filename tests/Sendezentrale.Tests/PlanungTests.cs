/*
 * Tests for the planning features: weekly schedule images, winner images, championship scoring,
 * the Twitch schedule reconciliation and the files published to websites. All times derive from
 * one fixed Monday, so each expected value is a small offset from it, and the Zeile and Lauf
 * helpers build confirmed race results one week apart. The image tests need a browser:
 * EdgeBereitstellen puts the msedge under stubs/edge ahead of the process-wide PATH, and
 * BildPruefen checks size and colour variety of the PNGs. Another test empties PATH to see every
 * format report the missing browser, then restores it. The remaining tests call the planning
 * functions directly and compare titles, times, points, ranks and generated JSON or calendar text.
 */
using System.Drawing;
using System.Text.Json;
using Sendezentrale.Betrieb;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Streams;

namespace Sendezentrale.Tests;

/// <summary>Wochenplan- und Siegerbild, Meisterschaft, der Twitch-Plan und der Plan für die Webseiten.</summary>
public class PlanungTests
{
    /// <summary>Montag der Testwoche.</summary>
    private static readonly DateTime Montag = new(2026, 3, 2);

    /// <summary>
    /// The channel name «testkanal» must appear on the rendered weekly page; the empty string and
    /// list leave the remaining parts of Auftritt empty.
    /// </summary>
    private static readonly Auftritt Kanal = new("https://www.twitch.tv/testkanal", "https://example.org", string.Empty, []);

    /// <summary>Legt die Edge-Attrappe (stubs/edge, Chromium) vor den Suchpfad.</summary>
    internal static void EdgeBereitstellen()
    {
        // Walks up from the test output folder until a folder holds the solution file; the browser
        // lives under stubs/edge beside it.
        var ordner = new DirectoryInfo(AppContext.BaseDirectory);
        while (ordner is not null && !File.Exists(Path.Combine(ordner.FullName, "Sendezentrale.sln")))
            ordner = ordner.Parent;
        Assert.True(ordner is not null, "Der Ordner mit Sendezentrale.sln liegt nicht über " + AppContext.BaseDirectory);
        var edge = Path.Combine(ordner!.FullName, "stubs", "edge");
        var pfad = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Prepending only when missing keeps PATH from growing on every call, since several tests
        // share the same process environment.
        if (!pfad.Split(Path.PathSeparator).Contains(edge))
            Environment.SetEnvironmentVariable("PATH", edge + Path.PathSeparator + pfad);
        // Confirms that the lookup resolves to the msedge under stubs/edge and not to any other
        // browser on the machine.
        Assert.Equal(Path.Combine(edge, "msedge"), Seitenbild.EdgeFinden());
    }

    /// <summary>Ein PNG in dieser Grösse, das mehr als eine Fläche zeigt.</summary>
    private static void BildPruefen(string datei, (int Breite, int Hoehe) masse)
    {
        // Dimensions are checked first; then every seventh pixel in both directions is sampled.
        using var bild = new Bitmap(datei);
        Assert.Equal(masse, (bild.Width, bild.Height));
        var farben = new HashSet<int>();
        for (var x = 0; x < bild.Width; x += 7)
            for (var y = 0; y < bild.Height; y += 7)
                farben.Add(bild.GetPixel(x, y).ToArgb());
        // More than 20 distinct ARGB values rule out an empty or single-colour render.
        Assert.True(farben.Count > 20, $"{Path.GetFileName(datei)} zeigt nur {farben.Count} Farben.");
    }

    /// <summary>Eine Zeile eines Rennergebnisses.</summary>
    private static Ergebniszeile Zeile(int platz, string name, string team = "", int runden = 20, double beste = 90,
        string status = "ziel", int start = 0, string nummer = "", string klasse = "") => new()
    {
        Platz = platz, Name = name, Team = team, Runden = runden, BesteRunde = beste, Status = status,
        Startplatz = start, Startnummer = nummer, Klasse = klasse,
    };

    /// <summary>
    /// Run n starts at 20:00 exactly n weeks after the test Monday and carries a confirmed result,
    /// so Lauf(1) and Lauf(2) are a week apart and both count in championship tables.
    /// </summary>
    private static Serienlauf Lauf(int nr, params Ergebniszeile[] zeilen) => new()
    {
        Nr = nr, Beginn = Montag.AddDays(7 * nr).AddHours(20), DauerMinuten = 120, Strecke = "Monza",
        Ergebnis = new Rennergebnis { Bestaetigt = true, Zeilen = [.. zeilen] },
    };

    /// <summary>
    /// Renders the week in all three formats through the browser under stubs/edge.
    /// </summary>
    [Fact]
    public async Task Wochenplanbild_zeichnet_die_Woche_in_drei_Formaten()
    {
        EdgeBereitstellen();
        var termine = new List<Streamtermin>
        {
            new() { Titel = "Rennabend", Spiel = "Rennspiel", Strecke = "Spa", Beginn = Montag.AddDays(1).AddHours(20) },
            new() { Titel = "Nur für mich", Beginn = Montag.AddDays(2).AddHours(20), NurAufnahme = true },
        };
        var events = new List<Planevent> { new() { Titel = "Messe", Ort = "Zürich" } };
        events[0].Fenster.Add(new Zeitfenster { Beginn = Montag.AddDays(4).AddHours(10), Ende = Montag.AddDays(5).AddHours(18) });
        // The Sunday pause is a single day with Von equal to Bis.
        var pausen = new List<Pause> { new() { Von = Montag.AddDays(6), Bis = Montag.AddDays(6), Grund = "Urlaub" } };
        var ziel = Testumgebung.NeuerOrdner();

        // Thursday is passed in, yet the file name below carries that week's Monday, so the week
        // is taken from its start.
        var bilder = await Wochenplanbild.ErzeugenAsync(Montag.AddDays(3), termine, events, pausen, Kanal, ziel, "#3366cc");

        Assert.Empty(bilder.Fehler);
        Assert.True(bilder.Vollstaendig);
        Assert.Equal(Path.Combine(ziel, "wochenplan-2026-03-02-quer.png"), bilder.Quer);
        BildPruefen(bilder.Quer!, Wochenplanbild.Masse(Wochenplanformat.Quer));
        BildPruefen(bilder.Beitrag!, Wochenplanbild.Masse(Wochenplanformat.Beitrag));
        BildPruefen(bilder.Story!, Wochenplanbild.Masse(Wochenplanformat.Story));
        // Gezeichnet wird die Seite: die öffentlichen Termine, das Event, die Pause, der Kanal.
        var seite = Wochenplanbild.Html(Montag, termine, events, pausen, Kanal, Wochenplanformat.Quer, "#3366cc");
        Assert.Contains("Rennabend", seite);
        // NurAufnahme keeps a term off the public image.
        Assert.DoesNotContain("Nur für mich", seite);
        Assert.Contains("Messe", seite);
        Assert.Contains("Urlaub", seite);
        Assert.Contains("testkanal", seite);
        // The accent colour appears in upper case although it was passed in lower case.
        Assert.Contains("#3366CC", seite);
    }

    /// <summary>
    /// Tage clips terms, events and pauses to the seven days of the week that contains the given
    /// date.
    /// </summary>
    [Fact]
    public void Wochenplanbild_nimmt_nur_die_Tage_der_Woche()
    {
        var termine = new List<Streamtermin>
        {
            new() { Titel = "Sonntag davor", Beginn = Montag.AddMinutes(-1) },
            new() { Titel = "Früh", Beginn = Montag.AddHours(6) },
            new() { Titel = "Abgesagt", Beginn = Montag.AddHours(20), Abgesagt = true },
            new() { Titel = "Forza in Monza", Spiel = "Forza", Strecke = "Monza", Beginn = Montag.AddDays(6).AddHours(23) },
            new() { Titel = "Montag danach", Beginn = Montag.AddDays(7) },
        };
        // Ein Event, das vor der Woche beginnt, zählt ab Montag; ein ganztägiges jeden Tag um 0 Uhr.
        var messe = new Planevent { Titel = "Messe" };
        messe.Fenster.Add(new Zeitfenster { Beginn = Montag.AddDays(-2).AddHours(9), Ende = Montag.AddDays(1).AddHours(17) });
        var pause = new Pause { Von = Montag.AddDays(3), Bis = Montag.AddDays(20) };

        // Saturday is passed; the result still runs from Monday to Sunday.
        var tage = Wochenplanbild.Tage(Montag.AddDays(5), termine, [messe], [pause]);

        // The term one minute before Monday and the one on the following Monday both fall outside
        // these seven days.
        Assert.Equal(Enumerable.Range(0, 7).Select(i => Montag.AddDays(i)), tage.Select(t => t.Datum));
        // The event started on the Saturday before, so on Monday it sits at midnight and sorts
        // ahead of «Früh» at 6:00; the cancelled 20:00 term is left out.
        Assert.Equal(["Messe", "Früh"], tage[0].Punkte.Select(p => p.Titel));
        Assert.Equal(["Messe"], tage[1].Punkte.Select(p => p.Titel));
        // Wednesday has nothing and counts as free; from Thursday on, the pause object itself is
        // attached to the day, compared by reference.
        Assert.True(tage[2].Frei);
        Assert.Same(pause, tage[3].Pause);
        // Spiel und Strecke stehen schon im Titel: kein Zusatz.
        Assert.Equal(("Forza in Monza", ""), (tage[6].Punkte.Single().Titel, tage[6].Punkte.Single().Zusatz));
    }

    [Fact]
    public async Task Siegerbild_zeichnet_Podium_und_Meisterschaft()
    {
        EdgeBereitstellen();
        // Two confirmed runs scored by the F1 template; the own car wins run two from fourth on
        // the grid.
        var serie = new Serie { Name = "Abendliga", Spiel = "Rennspiel", Punktevorlage = Punktevorlagen.F1 };
        serie.Laeufe.Add(Lauf(1, Zeile(1, "Anna", start: 2), Zeile(2, "Ben", start: 1), Zeile(3, "Wir Selbst", start: 3)));
        serie.Laeufe.Add(Lauf(2, Zeile(1, "Wir Selbst", start: 4, beste: 88), Zeile(2, "Anna", start: 1), Zeile(3, "Ben", start: 2),
            Zeile(4, "Cleo", start: 3)));
        var planung = new Planungsdaten { Serien = [serie] };

        // Wie das Fenster: Daten des Laufs sammeln, dann die eingeschalteten Vorlagen bauen.
        var daten = Siegerbild.Sammeln(serie, serie.Laeufe[1], planung, ["wir selbst"]);
        // Gewonnen is 3, matching start 4 minus place 1.
        Assert.Equal(("Wir Selbst", 1, 3), (daten.Wir?.Name, daten.Wir?.Platz, daten.Gewonnen));
        // Die Wertung nach diesem Lauf, mit dem Sprung gegenüber dem Lauf davor.
        Assert.Equal([("Anna", 0), ("Wir Selbst", 1), ("Ben", -1), ("Cleo", (int?)null)],
            daten.Meisterschaft.Select(z => (z.Name, z.Delta)));
        Assert.Equal([false, true, false, false], daten.Meisterschaft.Select(z => z.Wir));
        var vorlagen = Siegerbild.Eingebaute.Where(v => v.Kennung is Siegerbild.Podium or Siegerbild.Meisterschaftsbild or Siegerbild.Story).ToList();
        // The run's own folder name is appended to a fresh folder so the output paths can be
        // predicted.
        var ziel = Path.Combine(Testumgebung.NeuerOrdner(), Siegerbild.Laufordner(daten));

        var ergebnisse = await Siegerbild.BauenAsync(daten, vorlagen, new Siegerbildwahl(), Testumgebung.NeuerOrdner(), ziel);

        Assert.All(ergebnisse, e => Assert.Null(e.Meldung));
        // Files are numbered from 1 in the order of the chosen templates and named through
        // Dateiname.
        Assert.Equal(vorlagen.Select((v, i) => Path.Combine(ziel, $"{i + 1} {Siegerbild.Dateiname(v.Name)}.png")), ergebnisse.Select(e => e.Pfad));
        BildPruefen(ergebnisse[0].Pfad!, Wochenplanbild.Masse(Wochenplanformat.Quer));
        BildPruefen(ergebnisse[1].Pfad!, Wochenplanbild.Masse(Wochenplanformat.Quer));
        // Podium and championship use the landscape size, the story template the tall story size.
        BildPruefen(ergebnisse[2].Pfad!, Wochenplanbild.Masse(Wochenplanformat.Story));
    }

    [Fact]
    public async Task Bilder_lassen_aus_was_fehlt()
    {
        // Ohne Edge entsteht kein Wochenplanbild; jedes Format sagt, warum.
        var pfad = Environment.GetEnvironmentVariable("PATH");
        // PATH points only at an empty folder, so no browser can be found; it is restored in
        // finally because the variable is process-wide and the image tests depend on it.
        Environment.SetEnvironmentVariable("PATH", Testumgebung.NeuerOrdner());
        try
        {
            var termine = new List<Streamtermin> { new() { Titel = "Abend", Beginn = Montag.AddHours(20) } };
            var ohne = await Wochenplanbild.ErzeugenAsync(Montag, termine, [], [], Kanal, Testumgebung.NeuerOrdner());
            // No paths at all, and one message per format in the order landscape, post, story.
            Assert.Empty(ohne.Pfade);
            Assert.Equal(["Quer: Microsoft Edge wurde nicht gefunden.", "Beitrag: Microsoft Edge wurde nicht gefunden.",
                "Story: Microsoft Edge wurde nicht gefunden."], ohne.Fehler);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", pfad);
        }

        // Ohne Wertung und ohne unser Auto im Ergebnis: die Vorlagen, die sie brauchen, bleiben weg, mit Grund.
        var serie = new Serie { Name = "Freies Fahren" };
        serie.Laeufe.Add(Lauf(1, Zeile(1, "Anna"), Zeile(2, "Ben")));
        // No name in the result matches «Niemand», so Wir stays null.
        var daten = Siegerbild.Sammeln(serie, serie.Laeufe[0], new Planungsdaten(), ["Niemand"]);
        Assert.Null(daten.Wir);
        var eigene = new Siegerbildvorlage { Kennung = "eigen", Name = "Eigen", Datei = "fehlt.html" };
        // One template needs the own car, one needs a scoring template the series lacks, and the
        // custom one names an HTML file that does not exist.
        var vorlagen = Siegerbild.Eingebaute.Where(v => v.Kennung is Siegerbild.MeinRennen or Siegerbild.Meisterschaftsbild).Append(eigene);

        var ergebnisse = await Siegerbild.BauenAsync(daten, vorlagen, new Siegerbildwahl(), Testumgebung.NeuerOrdner(), Testumgebung.NeuerOrdner());

        // Each skipped template reports its reason in the order given, and none of them produces a
        // file.
        Assert.Equal(["Unser Auto steht nicht im Ergebnis.", "Die Serie hat keine Wertung.", "Die Datei der Vorlage fehlt."],
            ergebnisse.Select(e => e.Meldung));
        Assert.All(ergebnisse, e => Assert.Null(e.Pfad));
    }

    [Fact]
    public void Meisterschaft_berechnet_die_Tabelle()
    {
        // The series lists only GT3 as a class and uses a custom points template that is looked up
        // by Kennung in the planning data.
        var serie = new Serie { Name = "Abendliga", Punktevorlage = "eigen", Klassen = "GT3" };
        serie.Laeufe.Add(Lauf(1, Zeile(1, "Anna", "Rot", start: 2, beste: 91, klasse: "GT3"),
            Zeile(2, "Ben", "Blau", start: 1, beste: 90, klasse: "GT3"),
            Zeile(3, "Cleo", "Rot", klasse: "LMP2")));
        serie.Laeufe.Add(Lauf(2, Zeile(1, "Ben", "Blau", beste: 92, klasse: "GT3"), Zeile(2, "Anna", "Rot", beste: 91, klasse: "GT3")));
        var offen = Lauf(3, Zeile(1, "Cleo", "Rot"));
        // The third run is unconfirmed and must not be scored.
        offen.Ergebnis.Bestaetigt = false;
        serie.Laeufe.Add(offen);
        var planung = new Planungsdaten { Serien = [serie] };
        planung.EigenePunktevorlagen.Add(new Punktevorlage
        {
            Kennung = "eigen", Name = "Eigene", PolePunkte = 1, SchnellsteRundePunkte = 2,
            Tabellen = [new Punktetabelle { Punkte = [10, 6, 4] }],
        });

        var stand = Meisterschaft.Berechnen(serie, planung);

        Assert.Equal("Eigene", stand.Vorlage);
        Assert.Equal([true, true, false], stand.Laeufe.Select(l => l.Gewertet));
        // LMP2 still gets its own table although Klassen lists only GT3.
        Assert.Equal(["Gesamt", "GT3", "LMP2"], stand.Tabellen.Select(t => t.Name));
        var gesamt = stand.Tabellen[0];
        // Ben: 6 + Pole 1 + schnellste Runde 2, dann 10; Anna: 10, dann 6 + schnellste Runde 2; Cleo: 4.
        Assert.Equal([("Ben", 19.0, 1), ("Anna", 18.0, 2), ("Cleo", 4.0, 3)], gesamt.Fahrer.Select(z => (z.Name, z.Punkte, z.Rang)));
        // Ben's pole comes from start position 1 in run one; his one win and two podiums come from
        // places 2 and 1.
        Assert.Equal((1, 2, 1, 1), (gesamt.Fahrer[0].Siege, gesamt.Fahrer[0].Podien, gesamt.Fahrer[0].Pole, gesamt.Fahrer[0].SchnellsteRunden));
        // Cleo has no row in run two, so that run holds no points rather than zero.
        Assert.Null(gesamt.Fahrer[2].Laeufe[1].Punkte);
        // Team points add up the members: Rot is Anna 18 plus Cleo 4 = 22, Blau is Ben's 19.
        Assert.Equal([("Rot", 22.0), ("Blau", 19.0)], gesamt.Teams.Select(t => (t.Name, t.Punkte)));
        Assert.Equal(["Anna", "Cleo"], gesamt.Teams[0].Fahrer);
        // In der Klasse wird für sich gewertet: Cleo gewinnt LMP2 mit der schnellsten Runde der Klasse.
        Assert.Equal([("Cleo", 12.0)], stand.Tabellen[2].Fahrer.Select(z => (z.Name, z.Punkte)));
    }

    [Fact]
    public void Meisterschaft_wertet_nach_Regeln()
    {
        // A 75 % minimum distance, one dropped result and a five-place points table.
        var vorlage = new Punktevorlage
        {
            Name = "Regeln", MindestdistanzProzent = 75, Streichresultate = 1,
            Tabellen = [new Punktetabelle { Punkte = [10, 8, 6, 4, 2] }],
        };
        // Ein Auto mit zwei Fahrern teilt den Platz; dnf zählt erst ab 75 % der Runden; dsq hat weder Platz noch Punkte.
        var ergebnis = new Rennergebnis
        {
            Bestaetigt = true,
            Zeilen =
            [
                Zeile(1, "Anna", nummer: "7", runden: 40), Zeile(1, "Ada", nummer: "7", runden: 40),
                Zeile(2, "Ben", nummer: "9", runden: 40, status: "dsq"),
                Zeile(3, "Cleo", nummer: "3", runden: 30, status: "dnf"),
                Zeile(4, "Dora", nummer: "4", runden: 29, status: "dnf"),
                Zeile(5, "Emil", nummer: "5", status: "dns"),
                Zeile(6, " ", nummer: "6"),
            ],
        };
        var lauf = Meisterschaft.Lauf(ergebnis, vorlage, string.Empty, null!);
        // Keys are the upper-cased names. Cleo's 30 of 40 laps reach exactly 75 %, and with Ben
        // disqualified she moves up to place 2 behind the shared first place, worth 8. Dora's 29
        // laps are 72.5 %, below the limit. The dns row and the blank name are dropped entirely.
        Assert.Equal([("ANNA", 1, 10.0), ("ADA", 1, 10.0), ("BEN", null, 0.0), ("CLEO", 2, 8.0), ("DORA", null, 0.0)],
            lauf.Select(f => (f.Schluessel, f.Platz, f.Punkte)));

        // Streichresultat: das schlechteste von drei Rennen fällt weg, bei gleichen Punkten das frühere;
        // Gleichstand bei Punkten und Plätzen teilt den Rang.
        var serie = new Serie { Teamwertung = "keine" };
        serie.Laeufe.Add(Lauf(1, Zeile(1, "Anna"), Zeile(2, "Ben")));
        serie.Laeufe.Add(Lauf(2, Zeile(1, "Ben"), Zeile(2, "Anna")));
        serie.Laeufe.Add(Lauf(3, Zeile(2, "Anna"), Zeile(1, "Cleo"), Zeile(3, "Ben")));
        // With 10, 8 and 6 points, Anna scores 10, 8, 8 and drops the earlier 8 from run two,
        // while Ben scores 8, 10, 6 and drops the 6 from run three. Both end on 18 and share rank
        // 1, so Cleo's single 10 ranks third.
        var tabelle = Meisterschaft.Berechnen(serie, vorlage).Tabellen.Single();
        // Teamwertung «keine» leaves the team table empty.
        Assert.Empty(tabelle.Teams);
        Assert.Equal([("Anna", 18.0, 1), ("Ben", 18.0, 1), ("Cleo", 10.0, 3)], tabelle.Fahrer.Select(z => (z.Name, z.Punkte, z.Rang)));
        Assert.Equal([false, true, false], tabelle.Fahrer[0].Laeufe.Select(z => z.Gestrichen));
        Assert.Equal([false, false, true], tabelle.Fahrer[1].Laeufe.Select(z => z.Gestrichen));
    }

    [Fact]
    public void Wochenplan_zaehlt_die_Folge_beim_Nachziehen_nicht_weiter()
    {
        var jetzt = Montag.AddHours(12);
        // {n} in the title becomes the running episode number of this entry.
        var eintrag = new Wocheneintrag { Wochentag = DayOfWeek.Tuesday, Titel = "Folge {n}" };
        var plan = new Wochenplan { Ab = Montag, Eintraege = [eintrag] };
        var planung = new Planungsdaten { Wochenplaene = [plan] };

        // Generates terms up to one week ahead, which yields only this Tuesday as «Folge 1».
        var erster = Planungslauf.Wochenplaene(planung, [], jetzt, Montag.AddDays(7)).Neu;
        // Eine neue Uhrzeit: der eingetragene Termin zieht nach und behält seinen Titel.
        eintrag.Uhrzeit = "21:00";
        // Pulling the new time onto the existing term yields that same term changed, with its
        // number kept.
        var nachgezogen = Planungslauf.EintragNachziehen(planung, plan, eintrag, erster, jetzt).Geaendert.Single();
        // Passing the adjusted term as existing lets the second run skip this week and number the
        // next Tuesday 2, not 3.
        var zweiter = Planungslauf.Wochenplaene(planung, [nachgezogen], jetzt, Montag.AddDays(14)).Neu;

        Assert.Equal(["Folge 1", "Folge 1", "Folge 2"], erster.Concat([nachgezogen]).Concat(zweiter).Select(t => t.Titel));
    }

    [Fact]
    public void Twitchplanabgleich_stellt_den_Plan_als_Reihen_auf()
    {
        var jetzt = Montag.AddDays(2).AddHours(12); // Mittwoch Mittag
        var plan = new Wochenplan { Name = "Woche", Ab = Montag.AddDays(-7), Rhythmus = 1 };
        // {Format} and {Spiel} are filled from the entry's own fields.
        var dienstag = new Wocheneintrag { Wochentag = DayOfWeek.Tuesday, Uhrzeit = "19:30", DauerMinuten = 90, Titel = "{Format} mit {Spiel}", Format = "Rennabend", Spiel = "Rennspiel" };
        var freitag = new Wocheneintrag { Wochentag = DayOfWeek.Friday, Uhrzeit = "20:00", DauerMinuten = 20, Format = "Kurz" };
        plan.Eintraege.AddRange([dienstag, freitag]);
        // The series gives a default length of 120 minutes, since its runs set none.
        var serie = new Serie { Name = "Abendliga", Spiel = "Rennspiel", DauerMinuten = 120 };
        serie.Laeufe.Add(new Serienlauf { Nr = 1, Beginn = Montag.AddDays(1).AddHours(20), Strecke = "Spa" });
        serie.Laeufe.Add(new Serienlauf { Nr = 2, Beginn = Montag.AddDays(4).AddHours(20).AddMinutes(15), Strecke = "Monza" });
        var daten = new Planungsdaten { Wochenplaene = [plan], Serien = [serie] };

        var soll = Twitchplanabgleich.Soll(daten, jetzt);

        // Dienstag ist vorbei: nächste Woche. Freitag setzt wegen des Serienlaufs aus: auch nächste Woche.
        Assert.Equal([
            ("w:" + plan.Kennung + "/" + dienstag.Kennung, "Woche · Di 19:30", Montag.AddDays(8).AddHours(19).AddMinutes(30), 90, "Rennabend mit Rennspiel", "Rennspiel"),
            ("w:" + plan.Kennung + "/" + freitag.Kennung, "Woche · Fr 20:00", Montag.AddDays(11).AddHours(20), 30, "Kurz", ""),
            ("s:" + serie.Kennung, "Abendliga", Montag.AddDays(4).AddHours(20).AddMinutes(15), 120, "Abendliga · R2/2 · Monza", "Rennspiel"),
        ], soll.Select(r => (r.Quelle, r.Anzeige, r.Start, r.DauerMinuten, r.Titel, r.Kategorie)));
        // The Friday entry's 20 minutes appear as 30 both in the row and in this Stand string,
        // which also carries the title and the empty category. The series row shows run 2 of 2 at
        // Monza because run one on Tuesday is already past.
        Assert.Equal("6960|30|Kurz|", soll[1].Stand);
        // Freitag 20:00–20:30 und der Lauf ab 20:15 überschneiden sich in der Woche: die Serie weicht.
        Assert.Equal([(soll[1], soll[2])], Twitchplanabgleich.Ueberschneidungen(soll));
        Assert.False(soll[0].Gespielt(Montag.AddDays(4)));
    }

    [Fact]
    public void Twitchplanabgleich_haelt_Takt_Pausen_und_Absagen_ein()
    {
        var plan = new Wochenplan { Ab = Montag, Rhythmus = 2, Wochen = 4 };
        // Thursdays from one week before Ab up to week 5: the plan runs every second week from Ab
        // and ends after four weeks, so only weeks 0 and 2 are valid.
        Assert.Equal([false, true, false, true, false, false],
            new[] { -7, 0, 7, 14, 21, 28 }.Select(t => Twitchplanabgleich.PlanGilt(plan, Montag.AddDays(t + 3))));

        // The unreadable time ends up as 20:00, as the expected start below shows, and the entry
        // without a title yields «Stream».
        var eintrag = new Wocheneintrag { Wochentag = DayOfWeek.Monday, Uhrzeit = "kaputt" };
        plan = new Wochenplan { Ab = Montag, Eintraege = [eintrag] };
        // The cancelled term is matched through plan, entry and the following Monday in its
        // HerkunftKennung.
        var abgesagt = new Streamtermin { Herkunft = "wochenplan", HerkunftKennung = plan.Kennung + "/" + eintrag.Kennung + "/2026-03-09", Abgesagt = true };
        var daten = new Planungsdaten { Wochenplaene = [plan], Pausen = [new Pause { Von = Montag.AddDays(14), Bis = Montag.AddDays(20) }] };

        // Jetzt genau Montag 20:00: zählt als vorbei; der 9. ist abgesagt, der 16. in der Pause.
        var reihe = Twitchplanabgleich.Soll(daten, Montag.AddHours(20), [abgesagt]).Single();
        Assert.Equal(Montag.AddDays(21).AddHours(20), reihe.Start);
        Assert.Equal("Stream", reihe.Titel);

        // Über Sonntag Mitternacht hinaus überschneidet es sich mit Montag früh.
        var spaet = new Twitchreihe("a", "A", Montag.AddDays(6).AddHours(23).AddMinutes(50), 30, "A", "");
        var frueh = new Twitchreihe("b", "B", Montag.AddMinutes(10), 30, "B", "");
        Assert.Single(Twitchplanabgleich.Ueberschneidungen([spaet, frueh]));
    }

    [Fact]
    public void Webverteilung_baut_die_Dateien_der_Webseiten()
    {
        var jetzt = Montag.AddHours(12);
        var serie = new Serie { Name = "Abendliga", Spiel = "Rennspiel" };
        var lauf = new Serienlauf { Nr = 1, Beginn = Montag.AddDays(1).AddHours(20), Strecke = "Spa" };
        serie.Laeufe.Add(lauf);
        // The series-run term carries this picture, which the filtered plan must reference under a
        // path named after the term.
        var bild = Path.Combine(Testumgebung.NeuerOrdner(), "bild.jpg");
        File.WriteAllBytes(bild, [1, 2, 3]);
        var termine = new List<Streamtermin>
        {
            new() { Titel = "Liga R1", Beginn = lauf.Beginn, Herkunft = "serie", HerkunftKennung = serie.Kennung + "/" + lauf.Kennung, Bild = bild },
            new() { Titel = "Bauen", Spiel = "Baukasten", Beginn = Montag.AddDays(2).AddHours(18) },
            new() { Titel = "Gestern", Spiel = "Rennspiel", Beginn = Montag.AddDays(-1) },
        };
        var messe = new Planevent { Titel = "Messe" };
        messe.Fenster.Add(new Zeitfenster { Beginn = Montag.AddDays(3).AddHours(10), Ende = Montag.AddDays(3).AddHours(18) });
        var planung = new Planungsdaten { Serien = [serie], Events = [messe] };
        // AlsJson runs at Monday noon; «Gestern» lies before that and does not reach the plan, as
        // Ada's count of two terms later shows.
        var json = Streamplan.AlsJson(termine, jetzt, Kanal, planung);

        // Eine Seite nur mit der Serie, ohne Events: sie bekommt ihren Teil und die Bilder dazu.
        var seite = new Webseite { Gemeinsam = true, NurAuswahl = true, Serien = [serie.Kennung], Events = false, Mitglied = "Max Müller" };
        // NurAuswahl with one series keeps only that series' term, and Events off empties the
        // event list.
        var gefiltert = Webverteilung.Filtern(json, seite);
        var plan = JsonDocument.Parse(gefiltert).RootElement;
        Assert.Equal(["Liga R1"], plan.GetProperty("termine").EnumerateArray().Select(t => t.GetProperty("titel").GetString()));
        Assert.Equal(0, plan.GetProperty("events").GetArrayLength());
        // The picture is published under the term's Kennung with the source file's extension.
        Assert.Equal(["vorschaubilder/" + termine[0].Kennung + ".jpg"], Webverteilung.Bildpfade(gefiltert));

        // Auf einer gemeinsamen Seite legt jeder Streamer seine Datei ab; die Wurzel entsteht aus allen.
        var kennung = Webverteilung.Mitgliedkennung(seite.Mitglied);
        // The member name becomes lower case, ü becomes ue and the space becomes a hyphen.
        Assert.Equal(("max-mueller", "plan/max-mueller.json"), (kennung, Webverteilung.Dateipfad(kennung)));
        var eigene = Webverteilung.Mitgliedsdatei(gefiltert, new Webverteilung.Mitglied(kennung, "Max Müller",
            Webverteilung.Farbe(kennung, seite.Farbe), Kanal.Kanal, "1.2.3") { Zeit = new DateTimeOffset(jetzt) });
        // An older file for the same member with no terms, so the merge meets the same Kennung
        // twice.
        var aelter = Webverteilung.Mitgliedsdatei("{\"termine\":[]}", new Webverteilung.Mitglied(kennung, "Max Müller", "#000000", "", "1.0.0")
            { Zeit = new DateTimeOffset(jetzt.AddDays(-1)) });
        var andere = Webverteilung.Mitgliedsdatei(json, new Webverteilung.Mitglied("ada", "Ada", "#17BEBB", "", "1.2.3"));
        // The text «kein json» is among the inputs and must not break the merge.
        var wurzel = Webverteilung.Zusammenfuehren([aelter, eigene, andere, "kein json"], new DateTimeOffset(jetzt));

        // Ada comes first although her file was passed last, and max-mueller appears only once,
        // with one term.
        Assert.Equal([("ada", 2), ("max-mueller", 1)], Webverteilung.Mitglieder(wurzel).Select(m => (m.Kennung, m.Termine)));
        var zusammen = JsonDocument.Parse(wurzel).RootElement;
        // Terms of all members are merged by start time and tagged with the member under wer; the
        // same term appears once per member who brings it.
        Assert.Equal([("Liga R1", "ada"), ("Liga R1", "max-mueller"), ("Bauen", "ada")], zusammen.GetProperty("termine").EnumerateArray()
            .Select(t => (t.GetProperty("titel").GetString(), t.GetProperty("wer").GetProperty("kennung").GetString())));
        // The fingerprint does not depend on the order of the member files.
        Assert.Equal(Webverteilung.Fingerabdruck([eigene, andere]), Webverteilung.Fingerabdruck([andere, eigene]));
        var kalender = Webverteilung.Kalender(wurzel, "Clan", new DateTimeOffset(jetzt));
        // The calendar uses CRLF line ends; SUMMARY prefixes the member name, and UID joins the
        // term Kennung with the member Kennung.
        Assert.Contains("\r\nSUMMARY:Max Müller: Liga R1\r\n", kalender);
        Assert.Contains("\r\nUID:" + termine[0].Kennung + "-max-mueller@sendezentrale\r\n", kalender);
        // Drei Termine und das Event, das nur Ada mitbringt.
        Assert.Equal(5, kalender.Split("BEGIN:VEVENT").Length);
        Assert.Contains("\r\nSUMMARY:Ada: Messe\r\n", kalender);

        // Was hochginge: Unverändertes nicht; fehlt der Zugang, scheitert es vor jeder Verbindung.
        var web = new Webhochladen(new Einstellungen());
        var meldungen = new List<string>();
        var datei = new Aenderung { Pfad = "streams.json", Voll = bild, Groesse = 3, Art = Aenderungsart.Unveraendert };
        // With only unchanged files nothing is sent, the result is 0 and one notice goes to the
        // reporter.
        Assert.Equal(0, web.Hochladen([datei], new SynchronerMelder(meldungen)));
        Assert.Equal(["Nichts zu tun — oben ist alles auf dem Stand von hier."], meldungen);
        Assert.Empty(web.Einstufen([]));
        // A new file makes an upload necessary, so the missing server is reported as an exception.
        var ohneServer = Assert.Throws<InvalidOperationException>(() => web.Hochladen([new Aenderung { Pfad = "streams.json", Voll = bild, Art = Aenderungsart.Neu }]));
        Assert.Equal("Kein Server eingetragen (Einstellungen → Webspace).", ohneServer.Message);
        // Surrounding spaces, the scheme, everything up to the last @, the path and a trailing dot
        // are stripped.
        Assert.Equal("host.example", Webhochladen.Rechnername(" sftp://ich@web@host.example./www/plan "));
    }

    /// <summary>Meldet sofort, ohne Umweg über den Synchronisationskontext.</summary>
    private sealed class SynchronerMelder(List<string> zeilen) : IProgress<string>
    {
        /// <summary>
        /// Progress&lt;T&gt; would post to the captured synchronization context, so a message could
        /// arrive after the assertion; adding directly makes each message visible as soon as Report
        /// returns.
        /// </summary>
        public void Report(string value) => zeilen.Add(value);
    }
}
