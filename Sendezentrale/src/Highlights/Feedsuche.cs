using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

using Feedzone = Filmabtastung.Feedzone;

/// <summary>
/// Liest den Feed einer Aufnahme: Bild um Bild im Takt des Plans, in den Bereichen des Leseplans
/// oder — solange die Feedzone unbekannt ist — im ganzen Bild, bis die Zone aus den gefundenen
/// Zeilen gelernt ist. Daraus werden Momente und abgelesene Zähler. Das Nachlesen liest nur kurze
/// Bereiche um Marken, dafür dichter.
/// </summary>
public static class Feedsuche
{
    /// <summary>Breite, auf die jedes Bild vor dem Zuschneiden gebracht wird; die Texterkennung von
    /// Windows nimmt keine Seite über 2600 Bildpunkte.</summary>
    public const int Lesebreite = 2560;

    /// <summary>So viele Sekunden werden am Stück gelesen; danach wird der Stand gesichert.</summary>
    public const double Block = 300;

    /// <summary>So viele Sekunden vor und nach einer Marke liest das Nachlesen.</summary>
    public const double Rand = 10;

    /// <summary>Im Abstand von so vielen Sekunden liest das Nachlesen.</summary>
    public const double Nachlesetakt = 0.5;

    /// <summary>So viele gefundene Zeilen braucht es, bevor die Feedzone daraus gelernt wird.</summary>
    public const int Zonenzeilen = 3;

    /// <summary>Wie weit das Lesen ist: Stelle, Länge, gefundene Momente und gelesene Bilder.</summary>
    public sealed record Fortschritt(double Sekunde, double Dauer, int Kills, int Tode, int Momente, int Bilder, bool MitZone);

    /// <summary>
    /// Was das Lesen ergab. <see cref="Takt"/> ist der Abstand der gelesenen Bilder in Sekunden.
    /// </summary>
    public sealed record Ergebnis(
        IReadOnlyList<Kampfmoment> Momente, IReadOnlyList<Ablesung> Ablesungen,
        Feedzone? Zone, bool ZoneNeu, int Bilder, int Fehler, double Takt, double Dauer);

    /// <summary>
    /// Die Bereiche um die Sekunden, die nachgelesen werden: je <see cref="Rand"/> Sekunden davor
    /// und danach, in der Aufnahme, Überlappende zusammengelegt.
    /// </summary>
    public static IReadOnlyList<(double Anfang, double Ende)> Bereiche(IEnumerable<double> sekunden, double dauer)
    {
        var liste = new List<(double Anfang, double Ende)>();
        foreach (var s in sekunden.OrderBy(s => s))
        {
            var anfang = Math.Round(Math.Max(0, s - Rand), 2);
            // Without a known length the end is not clamped.
            var ende = Math.Round(dauer > 0 ? Math.Min(dauer, s + Rand) : s + Rand, 2);
            if (ende < anfang) continue;
            // Sorted by second, so a range that starts inside the previous one only stretches it.
            if (liste.Count > 0 && anfang <= liste[^1].Ende)
                liste[^1] = (liste[^1].Anfang, Math.Max(liste[^1].Ende, ende));
            else
                liste.Add((anfang, ende));
        }
        return liste;
    }

    /// <summary>
    /// Liest die ganze Aufnahme (oder den Abschnitt des Plans) im Takt des Plans. Mit
    /// <paramref name="weiter"/> geht es dort weiter, wo ein früherer Lauf stand;
    /// <paramref name="sichern"/> bekommt nach jedem Block den Stand.
    /// </summary>
    public static async Task<Ergebnis> SuchenAsync(
        string ffmpeg, string aufnahme, string spielername, Highlightplan plan, Feedzone? zone,
        string arbeitsordner, IProgress<Fortschritt>? fortschritt, CancellationToken abbruch,
        IReadOnlyList<Ereignisart>? arten = null, Leseablage.Stand? weiter = null,
        Action<Leseablage.Stand>? sichern = null, Leseplan? leseplan = null)
    {
        if (!Feedleser.Verfuegbar)
            throw new InvalidOperationException(Sprache.T("Die Texterkennung von Windows steht nicht zur Verfügung."));
        var p = plan.Gebaendigt();
        var wen = leseplan ?? Leseplan.WieBisher(arten ?? []);
        var dauer = await Filmabtastung.DauerAsync(ffmpeg, aufnahme, abbruch);
        var ende = p.BisSekunde > 0 ? Math.Min(dauer, p.BisSekunde) : dauer;
        var ordner = Path.Combine(arbeitsordner, "feed");

        // A saved state brings its zone, its moments and its readings along; reading resumes at
        // its end.
        var zoneJetzt = weiter?.Zone is { Gueltig: true } gemerkt ? gemerkt : zone is { Gueltig: true } ? zone : null;
        var zoneNeu = weiter?.ZoneNeu ?? false;
        var vorher = weiter?.Momente.ToList() ?? new List<Kampfmoment>();
        var ablesungen = weiter?.Ablesungen.ToList() ?? new List<Ablesung>();
        var ereignisse = new Feeddeutung.Ereignisse();
        var zeilen = new List<Feedzeile>();
        int bilder = 0, fehler = 0;
        var start = Math.Max(p.VonSekunde, weiter?.Bis ?? 0);

        Fortschritt Stand(double sekunde)
        {
            var alle = vorher.Concat(ereignisse.Momente).ToList();
            return new Fortschritt(sekunde, dauer, alle.Count(m => m.Art == Momentart.Kill),
                alle.Count(m => m.Art == Momentart.Tod), alle.Count, bilder, zoneJetzt is not null);
        }

        while (start < ende)
        {
            abbruch.ThrowIfCancellationRequested();
            var laenge = Math.Min(Block, ende - start);
            // The zone is fixed for a whole block; one learned inside a block applies from the next.
            var bereiche = zoneJetzt is { } z ? wen.Lesebereiche(z) : Array.Empty<Feedzone>();
            var stellen = await BilderAsync(ffmpeg, aufnahme, start, laenge, p.Takt, bereiche, ordner, abbruch);
            foreach (var (sekunde, dateien) in stellen)
            {
                abbruch.ThrowIfCancellationRequested();
                if (await StelleLesenAsync(wen, dateien, bereiche, sekunde, spielername, zoneJetzt, ereignisse, ablesungen, abbruch) is not (var funde, var breite, var hoehe))
                    fehler++;
                else
                {
                    // Without a zone the lines that held a find show where the feed sits; from
                    // enough of them the zone is learned.
                    if (zoneJetzt is null)
                    {
                        zeilen.AddRange(funde.Select(f => f.Zeile));
                        if (zeilen.Count >= Zonenzeilen && Feeddeutung.Zone(zeilen, breite, hoehe, Zonenzeilen) is { } gelernt)
                        {
                            zoneJetzt = gelernt;
                            zoneNeu = true;
                        }
                    }
                    bilder++;
                }
                fortschritt?.Report(Stand(sekunde));
            }
            start += laenge;
            fortschritt?.Report(Stand(start));
            sichern?.Invoke(new Leseablage.Stand
            {
                Bis = start, Dauer = dauer, Zone = zoneJetzt, ZoneNeu = zoneNeu,
                Momente = vorher.Concat(ereignisse.Momente).ToList(), Ablesungen = ablesungen.ToList(),
            });
        }
        Aufraeumen(ordner);
        var momente = Leseplan.Zusammenlegen(vorher.Concat(ereignisse.Momente));
        return new Ergebnis(momente, ablesungen, zoneJetzt, zoneNeu, bilder, fehler, p.Takt, dauer);
    }

    /// <summary>
    /// Liest die Bereiche dicht nach (alle <see cref="Nachlesetakt"/> Sekunden) und liefert, was
    /// darin steht. <paramref name="fortschritt"/> bekommt die Nummer der Stelle und ihre Anzahl.
    /// </summary>
    public static async Task<Ergebnis> NachlesenAsync(
        string ffmpeg, string aufnahme, string spielername, Feedzone? zone,
        IReadOnlyList<(double Anfang, double Ende)> bereiche, string arbeitsordner,
        IProgress<(int Fertig, int Alle)>? fortschritt, CancellationToken abbruch,
        IReadOnlyList<Ereignisart>? arten = null, Leseplan? leseplan = null)
    {
        if (!Feedleser.Verfuegbar)
            throw new InvalidOperationException(Sprache.T("Die Texterkennung von Windows steht nicht zur Verfügung."));
        var wen = leseplan ?? Leseplan.WieBisher(arten ?? []);
        var gueltig = zone is { Gueltig: true } ? zone : null;
        var lesebereiche = gueltig is not null ? wen.Lesebereiche(gueltig) : Array.Empty<Feedzone>();
        var ordner = Path.Combine(arbeitsordner, "nachlesen");
        var alle = bereiche.Sum(b => Stellen(b.Ende - b.Anfang, Nachlesetakt));
        var momente = new List<Kampfmoment>();
        var ablesungen = new List<Ablesung>();
        int nummer = 0, bilder = 0, fehler = 0;
        foreach (var (anfang, ende) in bereiche)
        {
            abbruch.ThrowIfCancellationRequested();
            // Each range counts its moments on its own, so a feed line in two ranges is found in
            // both.
            var ereignisse = new Feeddeutung.Ereignisse();
            var stellen = await BilderAsync(ffmpeg, aufnahme, anfang, Math.Max(Nachlesetakt, ende - anfang),
                Nachlesetakt, lesebereiche, ordner, abbruch);
            foreach (var (sekunde, dateien) in stellen)
            {
                abbruch.ThrowIfCancellationRequested();
                fortschritt?.Report((Math.Min(++nummer, alle), alle));
                if (sekunde > ende + 1e-6)
                    foreach (var datei in dateien) Loeschen(datei);
                else if (await StelleLesenAsync(wen, dateien, lesebereiche, sekunde, spielername, gueltig, ereignisse, ablesungen, abbruch) is null)
                    fehler++;
                else
                    bilder++;
            }
            momente.AddRange(ereignisse.Momente);
        }
        Aufraeumen(ordner);
        var dauer = bereiche.Count > 0 ? bereiche.Max(b => b.Ende) : 0;
        return new Ergebnis(Leseplan.Zusammenlegen(momente), ablesungen, gueltig, false, bilder, fehler, Nachlesetakt, dauer);
    }

    /// <summary>Wie viele Bilder ein Abschnitt im Takt hat — das erste am Anfang mitgezählt.</summary>
    private static int Stellen(double laenge, double takt) => Math.Max(1, (int)Math.Floor(laenge / takt + 1e-6) + 1);

    /// <summary>
    /// Zieht die Bilder eines Abschnitts im Takt heraus, je Bereich ein Lauf von ffmpeg; ohne
    /// Bereiche das ganze Bild. Liefert je Stelle die Sekunde und die Dateien in der Reihenfolge
    /// der Bereiche.
    /// </summary>
    private static async Task<List<(double Sekunde, IReadOnlyList<string> Dateien)>> BilderAsync(
        string ffmpeg, string aufnahme, double start, double laenge, double takt,
        IReadOnlyList<Feedzone> bereiche, string ordner, CancellationToken abbruch)
    {
        Aufraeumen(ordner);
        Directory.CreateDirectory(ordner);
        var zuschnitte = bereiche.Count > 0 ? bereiche.Select(b => (Feedzone?)b).ToList() : [null];
        for (var i = 0; i < zuschnitte.Count; i++)
            await Filmabtastung.LaufenAsync(ffmpeg, Argumente(aufnahme, start, laenge, takt, zuschnitte[i],
                Path.Combine(ordner, $"b{i}-%05d.jpg")), 0, abbruch);
        var stellen = new List<(double, IReadOnlyList<string>)>();
        for (var n = 1; ; n++)
        {
            var dateien = Enumerable.Range(0, zuschnitte.Count)
                .Select(i => Path.Combine(ordner, $"b{i}-{n:00000}.jpg")).ToList();
            // A frame counts only when every region yielded it, so the regions of one frame stay
            // together.
            if (!dateien.All(File.Exists))
            {
                foreach (var rest in dateien.Where(File.Exists)) Loeschen(rest);
                break;
            }
            stellen.Add((Math.Round(start + (n - 1) * takt, 2), dateien));
        }
        return stellen;
    }

    /// <summary>
    /// Die Argumente für einen Abschnitt: ein Bild je Takt, auf die Lesebreite gebracht und auf
    /// den Bereich zugeschnitten.
    /// </summary>
    public static string Argumente(string aufnahme, double start, double laenge, double takt, Feedzone? bereich, string muster)
    {
        var filter = $"fps={Filmabtastung.Zahl(1 / takt)},scale={Lesebreite}:-2:flags=lanczos";
        if (bereich is { } b)
            filter += $",crop=trunc(iw*{Filmabtastung.Zahl(b.Breite)}/2)*2:trunc(ih*{Filmabtastung.Zahl(b.Hoehe)}/2)*2"
                      + $":trunc(iw*{Filmabtastung.Zahl(b.X)}):trunc(ih*{Filmabtastung.Zahl(b.Y)})";
        return "-y -hide_banner -loglevel error "
               + $"-ss {Filmabtastung.Zahl(Math.Max(0, start))} -i \"{aufnahme}\" -t {Filmabtastung.Zahl(laenge)} "
               + $"-vf \"{filter}\" -q:v 2 \"{muster}\"";
    }

    /// <summary>
    /// Liest eine Stelle, meldet ihre Funde und hängt ihre Ablesungen an; danach sind ihre Dateien
    /// weg. Liefert die Funde und die Grösse des Bildes, bei einem unlesbaren Bild null.
    /// </summary>
    private static async Task<(IReadOnlyList<Feedfund> Funde, double Breite, double Hoehe)?> StelleLesenAsync(
        Leseplan wen, IReadOnlyList<string> dateien, IReadOnlyList<Feedzone> bereiche, double sekunde, string spielername,
        Feedzone? zone, Feeddeutung.Ereignisse ereignisse, List<Ablesung> ablesungen, CancellationToken abbruch)
    {
        try
        {
            var (gelesen, breite, hoehe) = await LesenAsync(dateien, bereiche, abbruch);
            var funde = wen.Deuten(gelesen, breite, hoehe, spielername, zone);
            ereignisse.Melden(sekunde, funde);
            foreach (var (kennung, wert, gesamt) in wen.Ablesen(gelesen, breite, hoehe))
                Ablesung.Anhaengen(ablesungen, kennung, sekunde, wert, gesamt);
            return (funde, breite, hoehe);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Ein unlesbares Bild kostet nur dieses Bild, nicht die Suche.
            return null;
        }
        finally
        {
            foreach (var datei in dateien) Loeschen(datei);
        }
    }

    /// <summary>
    /// Liest die Dateien einer Stelle und hebt die Wörter der Bereiche auf das ganze Bild; dazu
    /// Breite und Höhe des ganzen Bildes.
    /// </summary>
    private static async Task<(IReadOnlyList<IReadOnlyList<Feedwort>> Gelesen, double Breite, double Hoehe)> LesenAsync(
        IReadOnlyList<string> dateien, IReadOnlyList<Feedzone> bereiche, CancellationToken abbruch)
    {
        var gelesen = new List<IReadOnlyList<Feedwort>>();
        double breite = 0, hoehe = 0;
        for (var i = 0; i < dateien.Count; i++)
        {
            var (woerter, b, h) = await Feedleser.LesenMitGroesseAsync(dateien[i], abbruch);
            var (ganz, gb, gh) = Leseplan.AufsGanzeBild(woerter, b, h, i < bereiche.Count ? bereiche[i] : null);
            gelesen.Add(ganz);
            breite = gb;
            hoehe = gh;
        }
        return (gelesen, breite, hoehe);
    }

    private static void Loeschen(string datei)
    {
        try { File.Delete(datei); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void Aufraeumen(string ordner)
    {
        try { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
