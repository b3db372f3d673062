using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Tastet eine Aufnahme mit ffmpeg ab: Länge und Bildgröße, einzelne Bilder, Ausschnitte und die
/// Schlüsselbilder eines Abschnitts. Das ffmpeg-Programm nennt der Aufrufer.
/// </summary>
public static partial class Filmabtastung
{
    /// <summary>Breite, auf die ein Merkmalbild höchstens verkleinert wird.</summary>
    public const int Merkmalbreite = 1280;

    /// <summary>Ein Bereich im Bild, in Anteilen von Breite und Höhe (0–1, vier Stellen).</summary>
    public sealed record Feedzone(double X, double Y, double Breite, double Hoehe)
    {
        /// <summary>Hat eine Fläche und liegt im Bild; die Rundung auf vier Stellen darf einen Hauch überstehen.</summary>
        [JsonIgnore]
        public bool Gueltig => Breite >= 0.005 && Hoehe >= 0.005 && X >= 0 && Y >= 0
            && X + Breite <= 1.0001 && Y + Hoehe <= 1.0001;

        /// <summary>Der ffmpeg-Filter, der den Bereich ausschneidet.</summary>
        [JsonIgnore]
        public string Crop => $"crop=iw*{Zahl(Breite)}:ih*{Zahl(Hoehe)}:iw*{Zahl(X)}:ih*{Zahl(Y)}";
    }

    /// <summary>Eine Zahl für ffmpeg: Punkt als Dezimalzeichen, ohne Tausendertrennung.</summary>
    public static string Zahl(double wert) => wert.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Führt ffmpeg mit den Argumenten aus; wirft <see cref="InvalidOperationException"/> mit dem
    /// Ende der Fehlerausgabe, wenn es scheitert oder länger als <paramref name="frist"/> Sekunden
    /// braucht (0: ohne Frist).
    /// </summary>
    public static async Task LaufenAsync(string ffmpeg, string argumente, int frist = 0, CancellationToken abbruch = default)
    {
        var (code, fehler) = await AusfuehrenAsync(ffmpeg, argumente, frist, abbruch);
        if (code != 0) throw new InvalidOperationException("ffmpeg: " + Kurz(fehler, code));
    }

    /// <summary>Länge in Sekunden und Bildgröße der Aufnahme, aus dem Kopf gelesen; ohne Videospur ist die Größe null.</summary>
    public static async Task<(double Dauer, (int Breite, int Hoehe)? Groesse)> KopfAsync(string ffmpeg, string pfad,
        CancellationToken abbruch = default)
    {
        // ffmpeg without an output only prints the header and ends with an error code, so the code
        // is not looked at; a file without a readable duration fails.
        var (code, kopf) = await AusfuehrenAsync(ffmpeg, $"-hide_banner -nostdin -i \"{pfad}\"", 60, abbruch);
        var dauer = Dauermuster().Match(kopf);
        if (!dauer.Success)
            throw new InvalidOperationException(Sprache.T("Die Länge der Aufnahme ist nicht lesbar: {0}", Kurz(kopf, code)));
        var sekunden = int.Parse(dauer.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
            + int.Parse(dauer.Groups[2].Value, CultureInfo.InvariantCulture) * 60
            + double.Parse(dauer.Groups[3].Value, CultureInfo.InvariantCulture);
        var bild = Bildmuster().Match(kopf);
        (int, int)? groesse = bild.Success
            ? (int.Parse(bild.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(bild.Groups[2].Value, CultureInfo.InvariantCulture))
            : null;
        return (sekunden, groesse);
    }

    /// <summary>Länge der Aufnahme in Sekunden.</summary>
    public static async Task<double> DauerAsync(string ffmpeg, string aufnahme, CancellationToken abbruch = default)
        => (await KopfAsync(ffmpeg, aufnahme, abbruch)).Dauer;

    /// <summary>
    /// Das ganze Bild an der Sekunde, mit <paramref name="breite"/> &gt; 0 auf diese Breite gebracht.
    /// Leer, wenn dort kein Bild mehr kommt (hinter dem Ende).
    /// </summary>
    public static Task<string> EinzelbildAsync(string ffmpeg, string aufnahme, double sekunde, string ziel,
        CancellationToken abbruch = default, int breite = 0)
        => BildAsync(ffmpeg, aufnahme, sekunde, ziel, breite > 0 ? $"scale={breite}:-2" : string.Empty, abbruch);

    /// <summary>
    /// Das Bild an der Sekunde, auf den Bereich zugeschnitten (ohne gültigen Bereich ganz). Mit
    /// <paramref name="breite"/> &gt; 0 wird verkleinert, nie vergrößert: mit
    /// <paramref name="zuschneiden"/> auf höchstens diese Länge der längsten Kante, sonst auf höchstens
    /// diese Breite. Leer, wenn dort kein Bild kommt.
    /// </summary>
    public static Task<string> AusschnittAsync(string ffmpeg, string aufnahme, double sekunde, Feedzone? bereich,
        string ziel, int breite = 0, bool zuschneiden = false, CancellationToken abbruch = default)
    {
        var filter = new List<string>();
        if (bereich is { Gueltig: true }) filter.Add(bereich.Crop);
        if (breite > 0)
            filter.Add(zuschneiden
                ? $"scale=w='min(iw,{breite})':h='min(ih,{breite})':force_original_aspect_ratio=decrease"
                : $"scale='min(iw,{breite})':-2");
        return BildAsync(ffmpeg, aufnahme, sekunde, ziel, string.Join(",", filter), abbruch);
    }

    /// <summary>Das Bild eines Beispiels: das ganze Bild an der Sekunde, höchstens <see cref="Merkmalbreite"/> breit.</summary>
    public static Task<string> MerkmalbildAsync(string ffmpeg, string aufnahme, double sekunde, string ziel,
        CancellationToken abbruch = default)
        => BildAsync(ffmpeg, aufnahme, sekunde, ziel, $"scale='min(iw,{Merkmalbreite})':-2", abbruch);

    /// <summary>
    /// Die Schlüsselbilder von <paramref name="start"/> an, <paramref name="laenge"/> Sekunden lang:
    /// je Bild seine Sekunde in der Aufnahme und ein Ausschnitt je Bereich (ohne Bereiche das ganze
    /// Bild). <paramref name="hoechstens"/> &gt; 0 begrenzt die Zahl der Bilder, <paramref name="breite"/>
    /// &gt; 0 bringt jeden Ausschnitt auf diese Breite. Die Dateien liegen im Ordner und werden beim
    /// nächsten Aufruf ersetzt.
    /// </summary>
    public static async Task<List<(double Sekunde, IReadOnlyList<string> Dateien)>> SchluesselbilderAsync(
        string ffmpeg, string aufnahme, double start, double laenge, IReadOnlyList<Feedzone> bereiche,
        string ordner, int hoechstens, CancellationToken abbruch, int breite = 0)
    {
        Directory.CreateDirectory(ordner);
        foreach (var alt in Directory.EnumerateFiles(ordner, "schluessel-*.jpg"))
            try { File.Delete(alt); } catch (IOException) { }
        var zonen = bereiche.Where(b => b.Gueltig).ToList();
        var teile = Math.Max(1, zonen.Count);
        // One decode feeds every region: showinfo reports the time of each key frame, split hands
        // the same frame to one crop and one numbered file series per region.
        var graph = new System.Text.StringBuilder($"[0:v]showinfo,split={teile}");
        for (var k = 0; k < teile; k++) graph.Append($"[v{k}]");
        var ausgaben = new System.Text.StringBuilder();
        for (var k = 0; k < teile; k++)
        {
            var filter = new List<string>();
            if (k < zonen.Count) filter.Add(zonen[k].Crop);
            if (breite > 0) filter.Add($"scale={breite}:-2");
            graph.Append($";[v{k}]{(filter.Count > 0 ? string.Join(",", filter) : "null")}[o{k}]");
            ausgaben.Append($" -map \"[o{k}]\" -fps_mode passthrough{(hoechstens > 0 ? $" -frames:v {hoechstens}" : string.Empty)}"
                + $" -q:v 2 \"{Path.Combine(ordner, $"schluessel-%05d-{k}.jpg")}\"");
        }
        var argumente = $"-y -hide_banner -nostdin -nostats -loglevel info -skip_frame nokey -ss {Zahl(Math.Max(0, start))} "
            + $"-t {Zahl(Math.Max(0, laenge))} -i \"{aufnahme}\" -filter_complex \"{graph}\"{ausgaben}";
        var (code, protokoll) = await AusfuehrenAsync(ffmpeg, argumente, 0, abbruch);
        if (code != 0) throw new InvalidOperationException("ffmpeg: " + Kurz(protokoll, code));

        var bilder = new List<(double, IReadOnlyList<string>)>();
        var nummer = 0;
        foreach (Match zeile in Zeitmuster().Matches(protokoll))
        {
            nummer++;
            // The times are relative to the seek point, so the start is added back.
            var sekunde = Math.Round(Math.Max(0, start) + double.Parse(zeile.Groups[1].Value, CultureInfo.InvariantCulture), 3);
            var dateien = Enumerable.Range(0, teile)
                .Select(k => Path.Combine(ordner, $"schluessel-{nummer:D5}-{k}.jpg"))
                .Where(File.Exists).ToList();
            if (dateien.Count == teile) bilder.Add((sekunde, dateien));
        }
        return bilder;
    }

    /// <summary>Wie oben mit einem Bereich (null: das ganze Bild); je Schlüsselbild eine Datei.</summary>
    public static async Task<List<(double Sekunde, string Datei)>> SchluesselbilderAsync(
        string ffmpeg, string aufnahme, double start, double laenge, Feedzone? bereich,
        string ordner, int hoechstens, CancellationToken abbruch, int breite = 0)
        => (await SchluesselbilderAsync(ffmpeg, aufnahme, start, laenge,
                bereich is { Gueltig: true } ? new[] { bereich } : Array.Empty<Feedzone>(), ordner, hoechstens, abbruch, breite))
            .Select(b => (b.Sekunde, b.Dateien[0])).ToList();

    /// <summary>Ein Bild an der Sekunde mit dem Bildfilter; leer, wenn ffmpeg keins schreibt.</summary>
    private static async Task<string> BildAsync(string ffmpeg, string aufnahme, double sekunde, string ziel, string filter,
        CancellationToken abbruch)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
        // An old file is removed first, so a run that writes nothing cannot pass off the old picture.
        try { File.Delete(ziel); } catch (IOException) { }
        await LaufenAsync(ffmpeg, $"-y -hide_banner -nostdin -loglevel error -ss {Zahl(Math.Max(0, sekunde))} -i \"{aufnahme}\" "
            + $"-frames:v 1 {(filter.Length > 0 ? $"-vf \"{filter}\" " : string.Empty)}-q:v 2 \"{ziel}\"", 0, abbruch);
        return File.Exists(ziel) && new FileInfo(ziel).Length > 0 ? ziel : string.Empty;
    }

    /// <summary>Startet ffmpeg, liest beide Ausgaben und liefert Rückgabewert und Fehlerausgabe.</summary>
    private static async Task<(int Code, string Fehler)> AusfuehrenAsync(string ffmpeg, string argumente, int frist,
        CancellationToken abbruch)
    {
        var info = new ProcessStartInfo(ffmpeg, argumente)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true,
        };
        Process prozess;
        try
        {
            prozess = Process.Start(info) ?? throw new InvalidOperationException(Sprache.T("ffmpeg liess sich nicht starten."));
        }
        catch (Win32Exception e)
        {
            throw new InvalidOperationException(Sprache.T("ffmpeg liess sich nicht starten: {0}", e.Message), e);
        }
        using (prozess)
        {
            prozess.StandardInput.Close();
            // Both pipes are drained at the same time so ffmpeg cannot stall on a full buffer.
            var fehler = prozess.StandardError.ReadToEndAsync(CancellationToken.None);
            _ = prozess.StandardOutput.ReadToEndAsync(CancellationToken.None);
            using var warten = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            if (frist > 0) warten.CancelAfter(TimeSpan.FromSeconds(frist));
            try
            {
                await prozess.WaitForExitAsync(warten.Token);
            }
            catch (OperationCanceledException)
            {
                try { prozess.Kill(true); }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
                abbruch.ThrowIfCancellationRequested();
                throw new InvalidOperationException(Sprache.T("ffmpeg brauchte länger als {0} Sekunden.", frist));
            }
            return (prozess.ExitCode, await fehler);
        }
    }

    /// <summary>Die letzten Zeichen der Fehlerausgabe (dort steht der Grund), sonst der Rückgabewert.</summary>
    private static string Kurz(string fehler, int code)
    {
        var f = fehler.Trim();
        return f.Length > 0 ? (f.Length > 300 ? f[^300..] : f) : Sprache.T("Rückgabe {0}", code);
    }

    [GeneratedRegex(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)")]
    private static partial Regex Dauermuster();

    /// <summary>Die Größe der ersten Videospur, etwa «Video: h264 …, 1920x1080 [SAR 1:1 …]».</summary>
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: .*?\b(\d{2,5})x(\d{2,5})\b")]
    private static partial Regex Bildmuster();

    /// <summary>Je Schlüsselbild eine Zeile von showinfo mit seiner Zeit.</summary>
    [GeneratedRegex(@"Parsed_showinfo.*?\bn:\s*\d+\s+pts:\s*-?\d+\s+pts_time:\s*(-?[\d.]+)")]
    private static partial Regex Zeitmuster();
}
