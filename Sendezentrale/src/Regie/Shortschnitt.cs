using System.Text;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.Regie;

/// <summary>
/// Ein Clip als YouTube-Short: ffmpeg finden, auf 9:16 zuschneiden, Titel und Beschreibung.
/// </summary>
public static class Shortschnitt
{
    /// <summary>Breite und Höhe eines Shorts.</summary>
    public const int Breite = 1080;
    public const int Hoehe = 1920;

    /// <summary>So endet der Name eines geschnittenen Shorts — wie ihn die Aufnahmeliste kennt.</summary>
    public const string Endung = "_short";

    /// <summary>
    /// Wo ffmpeg liegt: der eingestellte Pfad, sonst die üblichen Orte (C:\Tools\ffmpeg) und der
    /// Suchpfad. <c>null</c>, wenn es nirgends liegt.
    /// </summary>
    public static string? Finden(string? eingestellt)
    {
        var pfad = (eingestellt ?? string.Empty).Trim().Trim('"');
        if (pfad.Length > 0)
        {
            // A folder is accepted as well; the program is looked for in it and in its bin folder.
            if (File.Exists(pfad)) return pfad;
            if (Directory.Exists(pfad) && Im(pfad) is { } drin) return drin;
        }
        foreach (var ordner in new[] { @"C:\Tools\ffmpeg", @"C:\ffmpeg",
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg") })
            if (Directory.Exists(ordner) && Im(ordner) is { } gefunden)
                return gefunden;
        // An unpacked download keeps its version in the folder name, e.g. C:\Tools\ffmpeg-7.1-essentials_build.
        if (Directory.Exists(@"C:\Tools"))
            foreach (var ordner in Directory.EnumerateDirectories(@"C:\Tools", "ffmpeg*").OrderByDescending(o => o))
                if (Im(ordner) is { } gefunden)
                    return gefunden;
        var suchpfad = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var ordner in suchpfad.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            foreach (var name in Programmnamen)
            {
                var kandidat = Path.Combine(ordner.Trim('"'), name);
                if (File.Exists(kandidat)) return kandidat;
            }
        return null;
    }

    private static string[] Programmnamen => OperatingSystem.IsWindows() ? ["ffmpeg.exe"] : ["ffmpeg", "ffmpeg.exe"];

    private static string? Im(string ordner)
        => new[] { ordner, Path.Combine(ordner, "bin") }
            .SelectMany(o => Programmnamen.Select(n => Path.Combine(o, n)))
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Wohin der Short kommt: neben die Quelle oder in den Ordner, als «Name_short.mp4».
    /// </summary>
    public static string Zieldatei(string quelle, string? ordner)
    {
        var zielordner = ordner is { Length: > 0 } o ? o : Path.GetDirectoryName(Path.GetFullPath(quelle)) ?? string.Empty;
        return Path.Combine(zielordner, Path.GetFileNameWithoutExtension(quelle) + Endung + ".mp4");
    }

    /// <summary>
    /// Schneidet die Quelle auf 9:16 (1080×1920, mittig beschnitten) und höchstens
    /// <paramref name="hoechstens"/> Sekunden. Ist sie länger, bleibt das Ende — im
    /// Wiederholungspuffer steht der Moment am Schluss.
    /// </summary>
    public static async Task SchneidenAsync(string ffmpeg, string quelle, string ziel, int hoechstens, CancellationToken abbruch)
    {
        var dauer = await Filmabtastung.DauerAsync(ffmpeg, quelle, abbruch);
        var laenge = Math.Max(1, hoechstens);
        var anfang = dauer > laenge ? dauer - laenge : 0;
        var zielordner = Path.GetDirectoryName(Path.GetFullPath(ziel));
        if (zielordner is not null) Directory.CreateDirectory(zielordner);
        try
        {
            await Filmabtastung.LaufenAsync(ffmpeg, Argumente(quelle, ziel, anfang, laenge, true), 0, abbruch);
        }
        catch (InvalidOperationException)
        {
            // A clip without a sound track fails with the audio settings; it is cut once more
            // without sound.
            await Filmabtastung.LaufenAsync(ffmpeg, Argumente(quelle, ziel, anfang, laenge, false), 0, abbruch);
        }
        if (!File.Exists(ziel) || new FileInfo(ziel).Length == 0)
            throw new InvalidOperationException(Sprache.T("ffmpeg hat keinen Short geschrieben: {0}", ziel));
    }

    /// <summary>Die ffmpeg-Argumente: auf die Shortgrösse füllen, mittig beschneiden, H.264/AAC.</summary>
    public static string Argumente(string quelle, string ziel, double anfang, double laenge, bool mitTon)
        => "-y -hide_banner -loglevel error "
           + $"-ss {Filmabtastung.Zahl(anfang)} -i \"{quelle}\" -t {Filmabtastung.Zahl(laenge)} "
           + $"-vf \"scale={Breite}:{Hoehe}:force_original_aspect_ratio=increase:flags=lanczos,crop={Breite}:{Hoehe},setsar=1,format=yuv420p\" "
           + "-r 30 -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p "
           + (mitTon ? "-c:a aac -b:a 160k -ar 48000 -ac 2 " : "-an ")
           + $"-movflags +faststart \"{ziel}\"";

    /// <summary>
    /// Der Titel des Shorts: der des Clips, sonst der des Termins, sonst «Clip vom …»; dazu #Shorts,
    /// alles in höchstens 100 Zeichen.
    /// </summary>
    public static string Titel(Clip clip, Streamtermin? termin)
    {
        const string marke = " #Shorts";
        var titel = clip.Titel.Trim().Length > 0 ? clip.Titel.Trim()
            : termin is { } t && t.Titel.Trim().Length > 0 ? t.Titel.Trim()
            : Sprache.Z("Clip vom {0}", clip.Gesichert.ToString("d", Sprache.ZKultur));
        var platz = Uploadvorlage.TitelHoechstens - marke.Length;
        if (titel.Length > platz)
            titel = titel[..(platz - 1)].TrimEnd() + "…";
        return titel + marke;
    }

    /// <summary>
    /// Die Beschreibung: die Notiz, woher der Clip stammt, Spiel, Kanal, Webseite, Slogan und die
    /// Schlagwörter als Hashtags.
    /// </summary>
    public static string Beschreibung(Clip clip, Streamtermin? termin, Auftritt auftritt)
    {
        var b = new StringBuilder();
        if (clip.Notiz.Trim().Length > 0) b.Append(clip.Notiz.Trim()).Append("\n\n");
        var datum = termin?.Beginn ?? clip.Gesichert;
        b.Append(termin is { } t && t.Titel.Trim().Length > 0
            ? Sprache.Z("Aus dem Livestream «{0}» vom {1}.", t.Titel.Trim(), datum.ToString("d", Sprache.ZKultur))
            : Sprache.Z("Aus dem Livestream vom {0}.", datum.ToString("d", Sprache.ZKultur)));
        var spiel = clip.Spiel.Trim().Length > 0 ? clip.Spiel.Trim() : termin?.Spiel.Trim() ?? string.Empty;
        if (spiel.Length > 0) b.Append('\n').Append(Sprache.Z("Spiel: {0}", spiel));
        if (auftritt.Kanal.Length > 0) b.Append("\n\n").Append(Sprache.Z("Live dabei sein: {0}", auftritt.Kanal));
        if (auftritt.Webseitenzeile.Length > 0) b.Append('\n').Append(auftritt.Webseitenzeile);
        if (auftritt.Slogan.Length > 0) b.Append("\n\n").Append(auftritt.Slogan);
        // Keywords become hashtags without spaces, after the fixed #Shorts.
        var marken = new[] { "Shorts" }.Concat(auftritt.Schlagwoerter)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(w => "#" + w);
        b.Append("\n\n").Append(string.Join(" ", marken));
        var text = b.ToString();
        return text.Length <= Uploadvorlage.BeschreibungHoechstens ? text : text[..Uploadvorlage.BeschreibungHoechstens];
    }
}
