using System.Globalization;
using System.Text.RegularExpressions;
using Sendezentrale.Regie;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Was ein Protokoll von OBS über den letzten Lauf sagt: Leinwand und Bildrate, womit Stream und
/// Aufnahme kodiert wurden, die Tonbitraten und wie viele Bilder verloren gingen. Dazu die
/// Kodierer, die OBS beim Start angeboten hat.
/// </summary>
public sealed partial class Obsbericht
{
    /// <summary>Ab so viel Prozent verlorener oder übersprungener Bilder gilt die Leistung als knapp.</summary>
    public const double Leistungsgrenze = 1.0;

    public string Datei { get; init; } = string.Empty;
    /// <summary>Die Leinwand (base resolution); <c>null</c>, wenn das Protokoll keine nennt.</summary>
    public Bildformat? Leinwand { get; init; }
    /// <summary>Die Ausgabegrösse (output resolution).</summary>
    public Bildformat? Ausgabe { get; init; }
    public int Fps { get; init; }
    public Kodiererlauf? Stream { get; init; }
    public Kodiererlauf? Aufnahme { get; init; }
    /// <summary>Tonbitrate des Streams in kbit/s; 0, wenn keine im Protokoll steht.</summary>
    public int StreamTonbitrate { get; init; }
    public int AufnahmeTonbitrate { get; init; }
    /// <summary>Der höchste Anteil der beim Zeichnen verlorenen Bilder (rendering lag), in Prozent.</summary>
    public double VerloreneProzent { get; init; }
    /// <summary>Der höchste Anteil der beim Kodieren übersprungenen Bilder (encoding lag), in Prozent.</summary>
    public double UebersprungeneProzent { get; init; }

    public bool Leistungsproblem => VerloreneProzent >= Leistungsgrenze || UebersprungeneProzent >= Leistungsgrenze;

    [GeneratedRegex(@"^\d{1,2}:\d{2}:\d{2}\.\d{3}:\s?")]
    private static partial Regex Zeitstempel();

    [GeneratedRegex(@"^\[(?<art>[^\]]*?):\s*'(?<name>[^']*)'\]\s*settings:\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Kodiererkopf();

    [GeneratedRegex(@"^\[(?<art>[^\]]*?aac[^\]]*?):\s*'(?<name>[^']*)'\]\s*bitrate:\s*(?<wert>\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex Tonzeile();

    [GeneratedRegex(@"^(?<schluessel>[A-Za-z_ \-]+?):\s*(?<wert>.*)$")]
    private static partial Regex Eintrag();

    [GeneratedRegex(@"^-\s*(?<kennung>\S+)\s*\((?<name>.*)\)\s*$")]
    private static partial Regex Kodiererzeile();

    [GeneratedRegex(@"lagged frames due to rendering lag/stalls:\s*\d+\s*\((?<p>[\d.]+)%\)", RegexOptions.IgnoreCase)]
    private static partial Regex Verloren();

    [GeneratedRegex(@"skipped frames due to encoding lag:\s*\d+/\d+\s*\((?<p>[\d.]+)%\)", RegexOptions.IgnoreCase)]
    private static partial Regex Uebersprungen();

    /// <summary>Ob das Protokoll einen Stream oder eine Aufnahme enthält.</summary>
    public static bool HatLauf(string text)
        => text.Contains("==== Streaming Start", StringComparison.Ordinal)
           || text.Contains("==== Recording Start", StringComparison.Ordinal);

    /// <summary>
    /// Das neueste der letzten <paramref name="hoechstens"/> Protokolle, in dem ein Stream oder eine
    /// Aufnahme lief; <c>null</c>, wenn keines eins hat.
    /// </summary>
    public static string? NeuestesMitLauf(int hoechstens, string? ordner = null)
    {
        var ziel = ordner ?? Obsprotokoll.Standardordner;
        if (!Directory.Exists(ziel))
            return null;
        foreach (var datei in new DirectoryInfo(ziel).GetFiles("*.txt")
                     .OrderByDescending(f => f.LastWriteTimeUtc).Take(Math.Max(1, hoechstens)))
        {
            try
            {
                if (HatLauf(Text(datei.FullName)))
                    return datei.FullName;
            }
            catch (IOException)
            {
                // A log that cannot be read is passed over.
            }
        }
        return null;
    }

    /// <summary>Liest den Bericht aus einem Protokoll.</summary>
    public static Obsbericht Lesen(string datei) => Deuten(Text(datei), datei);

    /// <summary>Die Videokodierer, die OBS beim Start angeboten hat: Kennung und Name.</summary>
    public static IReadOnlyList<(string Kennung, string Name)> Kodierer(string datei) => KodiererDeuten(Text(datei));

    /// <summary>
    /// Der beste angebotene Kodierer für einen Codec — Grafikkarte vor Prozessor, Textur vor
    /// Speicher; <c>null</c>, wenn keiner den Codec kann.
    /// </summary>
    public static string? KodiererFuer(IReadOnlyList<(string Kennung, string Name)> kodierer, Videocodec codec)
        => kodierer.Where(k => CodecVon(k.Kennung + " " + k.Name) == codec)
            .OrderBy(k => Rang(k.Kennung))
            .Select(k => k.Kennung)
            .FirstOrDefault();

    /// <summary>Die Zeilen ohne den Zeitstempel, den OBS jeder Zeile voranstellt.</summary>
    private static IEnumerable<string> Zeilen(string text)
        => text.Split('\n').Select(z => Zeitstempel().Replace(z.TrimEnd('\r'), string.Empty));

    public static IReadOnlyList<(string Kennung, string Name)> KodiererDeuten(string text)
    {
        var liste = new List<(string, string)>();
        var drin = false;
        foreach (var zeile in Zeilen(text))
        {
            var z = zeile.Trim();
            // The list follows "Video Encoders:" and ends with the audio encoders or the first line
            // that is no list entry.
            if (z.Equals("Video Encoders:", StringComparison.OrdinalIgnoreCase)) { drin = true; continue; }
            if (!drin) continue;
            if (Kodiererzeile().Match(z) is { Success: true } m)
                liste.Add((m.Groups["kennung"].Value, m.Groups["name"].Value.Trim()));
            else
                drin = false;
        }
        return liste.DistinctBy(k => k.Item1).ToList();
    }

    public static Obsbericht Deuten(string text, string datei = "")
    {
        Bildformat? leinwand = null, ausgabe = null;
        int fps = 0, tonStream = 0, tonAufnahme = 0;
        double verloren = 0, uebersprungen = 0;
        Kodiererlauf? stream = null, aufnahme = null;
        bool aufnahmeLief = false, aufnahmeEigen = false;

        string? kopfArt = null, kopfName = null;
        var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        void KopfAbschliessen()
        {
            if (kopfArt is null) return;
            var lauf = Lauf(kopfArt, kopfName ?? string.Empty, werte, ausgabe ?? leinwand);
            if (IstAufnahme(kopfName ?? string.Empty))
            {
                aufnahme = lauf;
                aufnahmeEigen = true;
            }
            else
                stream = lauf;
            kopfArt = kopfName = null;
            werte.Clear();
        }

        foreach (var zeile in Zeilen(text))
        {
            // Settings blocks are indented under their head line; the first line without
            // indentation closes the block.
            if (kopfArt is not null && zeile.Length > 0 && char.IsWhiteSpace(zeile[0]))
            {
                if (Eintrag().Match(zeile.Trim()) is { Success: true } e)
                    werte[Schluessel(e.Groups["schluessel"].Value)] = e.Groups["wert"].Value.Trim();
                continue;
            }
            KopfAbschliessen();
            var z = zeile.Trim();
            if (Kodiererkopf().Match(z) is { Success: true } kopf)
            {
                kopfArt = kopf.Groups["art"].Value;
                kopfName = kopf.Groups["name"].Value;
            }
            else if (Tonzeile().Match(z) is { Success: true } ton)
            {
                var wert = int.Parse(ton.Groups["wert"].Value, CultureInfo.InvariantCulture);
                if (IstAufnahme(ton.Groups["name"].Value)) tonAufnahme = wert;
                else tonStream = wert;
            }
            else if (z.StartsWith("base resolution:", StringComparison.OrdinalIgnoreCase))
                leinwand = Bildformat.Lesen(Nach(z));
            else if (z.StartsWith("output resolution:", StringComparison.OrdinalIgnoreCase))
                ausgabe = Bildformat.Lesen(Nach(z));
            else if (z.StartsWith("fps:", StringComparison.OrdinalIgnoreCase))
                fps = Bildrate(Nach(z));
            else if (z.Contains("==== Recording Start", StringComparison.Ordinal))
                aufnahmeLief = true;
            else if (Verloren().Match(z) is { Success: true } v)
                verloren = Math.Max(verloren, Prozent(v.Groups["p"].Value));
            else if (Uebersprungen().Match(z) is { Success: true } u)
                uebersprungen = Math.Max(uebersprungen, Prozent(u.Groups["p"].Value));
        }
        KopfAbschliessen();

        // A recording that uses the stream encoder ("same as stream") logs no settings of its own;
        // it then ran with the stream's values, sound included.
        if (aufnahmeLief && !aufnahmeEigen && stream is not null)
            aufnahme = stream;
        if (aufnahme is not null && tonAufnahme == 0)
            tonAufnahme = tonStream;

        return new Obsbericht
        {
            Datei = datei, Leinwand = leinwand, Ausgabe = ausgabe, Fps = fps,
            Stream = stream, Aufnahme = aufnahme,
            StreamTonbitrate = stream is null ? 0 : tonStream, AufnahmeTonbitrate = aufnahme is null ? 0 : tonAufnahme,
            VerloreneProzent = verloren, UebersprungeneProzent = uebersprungen,
        };
    }

    /// <summary>Ein Kodiererlauf aus einem Einstellungsblock; fehlt die Grösse, gilt die Ausgabe.</summary>
    private static Kodiererlauf Lauf(string art, string name, IReadOnlyDictionary<string, string> werte, Bildformat? ausgabe)
    {
        string Wert(params string[] schluessel)
            => schluessel.Select(s => werte.TryGetValue(s, out var w) ? w : null).FirstOrDefault(w => w is { Length: > 0 }) ?? string.Empty;
        int Zahl(params string[] schluessel)
            => int.TryParse(new string(Wert(schluessel).TakeWhile(char.IsDigit).ToArray()), NumberStyles.None,
                CultureInfo.InvariantCulture, out var n) ? n : 0;

        var breite = Zahl("width");
        var hoehe = Zahl("height");
        var groesse = breite > 0 && hoehe > 0 ? new Bildformat(breite, hoehe) : ausgabe ?? default;
        // The codec line wins; without one the encoder's own name tells it (x264 is H.264).
        var codecText = Wert("codec");
        var codec = CodecVon(codecText.Length > 0 ? codecText : art + " " + name);
        var steuerung = Wert("rate_control").ToUpperInvariant();
        // x264 has no CQP; its CRF counts as the constant quality value.
        var cqp = Zahl("cqp", "cq", "qp", "icq", "crf");
        // "[x264 encoder: …]" names the encoder "x264".
        var kodierer = art.Trim();
        if (kodierer.EndsWith(" encoder", StringComparison.OrdinalIgnoreCase))
            kodierer = kodierer[..^" encoder".Length].Trim();
        return new Kodiererlauf(groesse, codec, steuerung, Zahl("bitrate", "target_bitrate", "max_bitrate"), cqp, kodierer);
    }

    /// <summary>Die Schlüssel der Kodierer gleich geschrieben: «rate control», «Rate Control» und «rate_control» sind eins.</summary>
    private static string Schluessel(string s) => s.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');

    /// <summary>Ausgänge der Aufnahme heissen in OBS nach ihr («…recording…», «…_rec…»).</summary>
    private static bool IstAufnahme(string name) => name.Contains("rec", StringComparison.OrdinalIgnoreCase);

    private static Videocodec CodecVon(string text)
    {
        var t = text.ToLowerInvariant();
        if (t.Contains("av1")) return Videocodec.Av1;
        if (t.Contains("hevc") || t.Contains("265")) return Videocodec.Hevc;
        return Videocodec.H264;
    }

    /// <summary>Grafikkarte mit Textur zuerst, dann andere Grafikkarten-Kodierer, zuletzt Prozessor und Rückfälle.</summary>
    private static int Rang(string kennung)
    {
        var k = kennung.ToLowerInvariant();
        var hardware = k.Contains("nvenc") || k.Contains("amf") || k.Contains("qsv") || k.Contains("videotoolbox") || k.Contains("vaapi");
        if (!hardware) return 3;
        if (k.StartsWith("ffmpeg_", StringComparison.Ordinal)) return 2;
        return k.Contains("tex") ? 0 : 1;
    }

    private static string Nach(string zeile) => zeile[(zeile.IndexOf(':') + 1)..].Trim();

    /// <summary>«60/1» oder «30000/1001» als ganze Bilder je Sekunde.</summary>
    private static int Bildrate(string text)
    {
        var teile = text.Split('/', StringSplitOptions.TrimEntries);
        if (!double.TryParse(teile[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var zaehler)) return 0;
        var nenner = teile.Length > 1 && double.TryParse(teile[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
        return (int)Math.Round(zaehler / nenner);
    }

    private static double Prozent(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;

    /// <summary>Liest das Protokoll, auch während OBS noch hineinschreibt.</summary>
    private static string Text(string datei)
    {
        using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var leser = new StreamReader(strom);
        return leser.ReadToEnd();
    }
}
