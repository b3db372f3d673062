using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using static Sendezentrale.Highlights.Filmabtastung;

namespace Sendezentrale.Highlights;

/// <summary>
/// Schneidet die K/D-Videos: aus den gewählten Momenten die Blöcke des <see cref="Schnittplan"/>,
/// quer (1920×1080) oder hochkant (1080×1920), darüber der Zähler, aneinandergehängt zu einer
/// Datei. Die Dateien tragen «_kd» im Namen, Shorts enden auf «_short».
/// </summary>
public static partial class Highlightschnitt
{
    /// <summary>Eine Zeile im Zähler: Name, Stand, Schriftfarbe, ob abgelesen, und die Gesamtzahl (0: keine).</summary>
    public sealed record Zaehlerzeile(string Name, int Wert, string Farbe, bool Abgelesen, int Gesamt)
    {
        /// <summary>So steht die Zeile im Video, etwa «Kills 3» oder «Runde 7/24».</summary>
        public string Text => (Name.Trim() + " " + (Gesamt > 0
            ? $"{Wert.ToString(CultureInfo.InvariantCulture)}/{Gesamt.ToString(CultureInfo.InvariantCulture)}"
            : Wert.ToString(CultureInfo.InvariantCulture))).Trim();
    }

    /// <summary>Lage des Zählers im Bild in Prozent und seine Größe in Prozent, wie die Zählerebene eines Shorts sie vorgibt.</summary>
    public static readonly (double X, double Y, double Groesse) Zaehlerlage = (3.7, 2.1, 100);

    /// <summary>Ob die Datei ein gebautes K/D-Video ist (auch ein K/D-Short).</summary>
    public static bool IstKdDatei(string pfad) => Kdmuster().IsMatch(Path.GetFileNameWithoutExtension(pfad));

    /// <summary>Ob die Datei ein K/D-Short ist, also hochkant gebaut.</summary>
    public static bool IstKdShort(string pfad) => Kdmuster().Match(Path.GetFileNameWithoutExtension(pfad)) is
        { Success: true } treffer && treffer.Groups["short"].Success;

    /// <summary>Wohin die K/D-Videos einer Aufnahme kommen: der eingestellte Ordner, sonst der Ordner der Aufnahme.</summary>
    public static string Videoordner(string aufnahme, string einstellung) =>
        einstellung.Trim().Length > 0 ? einstellung.Trim() : Path.GetDirectoryName(Path.GetFullPath(aufnahme)) ?? string.Empty;

    /// <summary>
    /// Der Name des neuen Videos im Ordner: Aufnahme, «_kd», die Kennung des Wunsches und bei
    /// einem Short «_short»; ein schon vorhandener Name bekommt eine Nummer.
    /// </summary>
    public static string Zieldatei(string aufnahme, bool hochkant, string kennung, string ordner)
    {
        var stamm = Path.GetFileNameWithoutExtension(aufnahme);
        var zusatz = new string((kennung ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        var vorn = stamm + "_kd" + (zusatz.Length > 0 ? "_" + zusatz : string.Empty);
        var hinten = (hochkant ? "_short" : string.Empty) + ".mp4";
        var ziel = Path.Combine(ordner, vorn + hinten);
        for (var n = 2; File.Exists(ziel); n++)
            ziel = Path.Combine(ordner, $"{vorn} ({n}){hinten}");
        return ziel;
    }

    /// <summary>
    /// Die Momente für einen Short: die Blöcke der Reihe nach, solange sie zusammen höchstens
    /// <paramref name="grenze"/> Sekunden dauern. Passt schon der erste nicht, bleibt die Liste leer.
    /// </summary>
    public static IReadOnlyList<Kampfmoment> FuersShort(IReadOnlyList<Kampfmoment> gewaehlt, Highlightplan plan, int grenze)
    {
        var genommen = new List<Kampfmoment>();
        var laenge = 0.0;
        foreach (var einheit in Schnittplan.Einheiten(gewaehlt, plan))
        {
            if (laenge + einheit.Dauer > grenze + 0.001) break;
            genommen.AddRange(einheit.Momente);
            laenge += einheit.Dauer;
        }
        return genommen;
    }

    /// <summary>Eine ganze Runde von <paramref name="von"/> bis <paramref name="bis"/> als Video; leer, wenn es nicht entsteht.</summary>
    public static async Task<string> RundeSchneidenAsync(string ffmpeg, string aufnahme, double von, double bis, string ziel,
        CancellationToken abbruch = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
        try
        {
            await LaufenAsync(ffmpeg, $"-y -hide_banner -nostdin -loglevel error -ss {Zahl(Math.Max(0, von))} -i \"{aufnahme}\" "
                + $"-t {Zahl(Math.Max(1, bis - von))} -map 0:v:0 -map 0:a:0? {Kodierung} \"{ziel}\"", 0, abbruch);
        }
        catch (InvalidOperationException)
        {
            Wegwerfen(ziel);
            return string.Empty;
        }
        return Fertig(ziel);
    }

    /// <summary>
    /// Baut ein Video aus den Momenten: je Block (<paramref name="stuecke"/>, sonst aus dem
    /// <see cref="Schnittplan"/>) ein Schnipsel im Arbeitsordner, mit dem Zählerstand darüber,
    /// dann alle hintereinander. <paramref name="melden"/> erhält nach jedem Block die Zahl der
    /// fertigen Momente und aller Momente. Leer, wenn das Video nicht entsteht.
    /// </summary>
    public static async Task<string> BauenAsync(string ffmpeg, string aufnahme, IReadOnlyList<Kampfmoment> momente,
        Highlightplan plan, bool hochkant, string arbeitsordner, string ziel, Action<int, int>? melden,
        CancellationToken abbruch, IReadOnlyList<Ereignisart>? arten = null, IReadOnlyList<Einheit>? stuecke = null,
        Videozaehler? zaehler = null)
    {
        var einheiten = stuecke is { Count: > 0 } ? stuecke.OrderBy(e => e.Anfang).ToList() : Schnittplan.Einheiten(momente, plan);
        if (einheiten.Count == 0) return string.Empty;
        Directory.CreateDirectory(arbeitsordner);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
        var (breite, hoehe) = hochkant ? (1080, 1920) : (1920, 1080);
        var bild = hochkant
            ? $"crop='min(iw,ih*9/16)':ih,scale={breite}:{hoehe},setsar=1"
            : $"scale={breite}:{hoehe}:force_original_aspect_ratio=decrease,pad={breite}:{hoehe}:(ow-iw)/2:(oh-ih)/2,setsar=1";
        var ganz = einheiten.SelectMany(e => e.Momente).ToList();
        var bisher = new List<Kampfmoment>();
        var alle = ganz.Count;
        var fertig = 0;
        var teile = new List<string>();
        try
        {
            for (var i = 0; i < einheiten.Count; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                var einheit = einheiten[i];
                var teil = Path.Combine(arbeitsordner, $"teil-{i:D3}.mp4");
                var eingaben = new System.Text.StringBuilder();
                var graph = new System.Text.StringBuilder($"[0:v]{bild}[b0]");
                var staende = zaehler is null ? new List<(double Ab, IReadOnlyList<Zaehlerzeile> Zeilen)>() : Staende(zaehler, einheit, bisher, ganz);
                for (var k = 0; k < staende.Count; k++)
                {
                    var png = Path.Combine(arbeitsordner, $"zaehler-{i:D3}-{k:D2}.png");
                    await File.WriteAllBytesAsync(png, Zaehlerbild(staende[k].Zeilen, breite, hoehe), abbruch);
                    eingaben.Append($" -i \"{png}\"");
                    var bis = k + 1 < staende.Count ? Zahl(staende[k + 1].Ab) : Zahl(einheit.Dauer + 1);
                    graph.Append($";[b{k}][{k + 1}:v]overlay=0:0:enable='gte(t,{Zahl(staende[k].Ab)})*lt(t,{bis})'[b{k + 1}]");
                }
                await LaufenAsync(ffmpeg, $"-y -hide_banner -nostdin -loglevel error -ss {Zahl(einheit.Anfang)} -i \"{aufnahme}\"{eingaben} "
                    + $"-filter_complex \"{graph}\" -map \"[b{staende.Count}]\" -map 0:a:0? -t {Zahl(einheit.Dauer)} {Kodierung} \"{teil}\"",
                    0, abbruch);
                teile.Add(teil);
                bisher.AddRange(einheit.Momente);
                fertig += einheit.Momente.Count;
                melden?.Invoke(fertig, alle);
            }
            var liste = Path.Combine(arbeitsordner, "teile.txt");
            // The parts sit next to the list, so their bare names are enough for ffmpeg.
            await File.WriteAllLinesAsync(liste, teile.Select(t => $"file '{Path.GetFileName(t)}'"), abbruch);
            await LaufenAsync(ffmpeg, $"-y -hide_banner -nostdin -loglevel error -f concat -safe 0 -i \"{liste}\" -c copy -movflags +faststart \"{ziel}\"",
                0, abbruch);
        }
        catch (InvalidOperationException)
        {
            Wegwerfen(ziel);
            return string.Empty;
        }
        return Fertig(ziel);
    }

    /// <summary>
    /// Der Zähler als durchsichtiges PNG in Bildgröße: die Zeilen untereinander auf dunklem Grund,
    /// jede in ihrer Farbe, an der Lage (Prozent des Bildes, Größe in Prozent; ohne Lage
    /// <see cref="Zaehlerlage"/>).
    /// </summary>
    public static byte[] Zaehlerbild(IReadOnlyList<Zaehlerzeile> zeilen, int breite, int hoehe,
        (double X, double Y, double Groesse)? lage = null)
    {
        var (x, y, groesse) = lage ?? Zaehlerlage;
        using var bild = new Bitmap(Math.Max(16, breite), Math.Max(16, hoehe), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var texte = zeilen.Select(z => z.Text).Where(t => t.Length > 0).ToList();
            if (texte.Count > 0)
            {
                // The font follows the shorter side, so a short and a landscape video get the same
                // look; Groesse scales it in percent.
                var punkte = (float)(Math.Min(bild.Width, bild.Height) * 0.04 * Math.Clamp(groesse, 20, 400) / 100);
                using var schrift = new Font(FontFamily.GenericSansSerif, Math.Max(6, punkte), FontStyle.Bold, GraphicsUnit.Pixel);
                var rand = punkte * 0.4f;
                var masse = texte.Select(t => g.MeasureString(t, schrift)).ToList();
                var kasten = new RectangleF((float)(bild.Width * Math.Clamp(x, 0, 100) / 100), (float)(bild.Height * Math.Clamp(y, 0, 100) / 100),
                    masse.Max(m => m.Width) + 2 * rand, masse.Sum(m => m.Height) + 2 * rand);
                using (var grund = new SolidBrush(Color.FromArgb(150, 12, 14, 20)))
                    g.FillRectangle(grund, kasten);
                var oben = kasten.Y + rand;
                var i = 0;
                foreach (var zeile in zeilen.Where(z => z.Text.Length > 0))
                {
                    var (r, gr, b) = Ereignisart.Rgb(zeile.Farbe);
                    using var schatten = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
                    using var farbe = new SolidBrush(Color.FromArgb(r, gr, b));
                    g.DrawString(zeile.Text, schrift, schatten, kasten.X + rand + 2, oben + 2);
                    g.DrawString(zeile.Text, schrift, farbe, kasten.X + rand, oben);
                    oben += masse[i++].Height;
                }
            }
        }
        using var ms = new MemoryStream();
        bild.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Kodierung der Schnipsel: alle gleich, damit sie sich ohne neues Kodieren aneinanderhängen lassen.</summary>
    private const string Kodierung = "-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -c:a aac -b:a 160k -ar 48000 -ac 2 -movflags +faststart";

    /// <summary>
    /// Die Zählerstände eines Blocks: ab dem Anfang und ab jeder Stelle im Block, an der sich etwas
    /// ändern kann (Moment, Marke, Ablesung, Rundengrenze); gleiche Stände hintereinander zählen
    /// einmal. Ab ist die Sekunde im Schnipsel.
    /// </summary>
    private static List<(double Ab, IReadOnlyList<Zaehlerzeile> Zeilen)> Staende(Videozaehler zaehler, Einheit einheit,
        IReadOnlyList<Kampfmoment> bisher, IReadOnlyCollection<Kampfmoment> ganz)
    {
        var stellen = einheit.Momente.Select(m => m.Sekunde)
            .Concat(zaehler.Marken.Select(m => m.Sekunde))
            .Concat(zaehler.Bereinigt.Select(a => a.Sekunde))
            .Concat(zaehler.Runden.SelectMany(r => new[] { r.Anfang, r.Ende }))
            .Where(s => s > einheit.Anfang && s < einheit.Ende)
            .Prepend(einheit.Anfang).Distinct().OrderBy(s => s);
        var staende = new List<(double, IReadOnlyList<Zaehlerzeile>)>();
        string? vorher = null;
        foreach (var s in stellen)
        {
            // Moments of the block count from their own second on, earlier blocks count whole.
            var gezeigt = bisher.Concat(einheit.Momente.Where(m => m.Sekunde <= s + 1e-6)).ToList();
            var zeilen = zaehler.Stand(s, gezeigt, ganz);
            var text = string.Join("\n", zeilen.Select(z => z.Text + z.Farbe));
            if (text == vorher) continue;
            vorher = text;
            staende.Add((Math.Round(s - einheit.Anfang, 3), zeilen));
        }
        return staende;
    }

    /// <summary>Das fertige Video, oder leer, wenn keine Datei mit Inhalt entstand.</summary>
    private static string Fertig(string ziel) => File.Exists(ziel) && new FileInfo(ziel).Length > 0 ? ziel : string.Empty;

    /// <summary>Eine halb geschriebene Datei entfernen; gelingt es nicht, bleibt sie liegen.</summary>
    private static void Wegwerfen(string ziel)
    {
        try { File.Delete(ziel); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>«…_kd», dahinter wahlweise «_kennung», « (n)» und «_short»; ein blosses «_short» ist die Short-Marke, keine Kennung.</summary>
    [GeneratedRegex(@"_kd(?:_[a-z0-9]+)??(?: \(\d+\))?(?<short>_short)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Kdmuster();
}
