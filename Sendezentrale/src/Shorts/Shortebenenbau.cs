using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Encodings.Web;
using System.Text.Json;
using Sendezentrale.Highlights;

namespace Sendezentrale.Shorts;

/// <summary>Was mit den Ebenen und dem Bild zu geschehen hat, das der zweite Gang herstellt.</summary>
public static class Shortebenenbau
{
    /// <summary>
    /// Frames per second for all frame arithmetic and the filter fps. The "-r 30" in Argumente is
    /// written out separately and must agree.
    /// </summary>
    public const int Bilder = 30;

    /// <summary>
    /// Die Textebenen, wie sie laufen: nur die im Zeitraum, mit eingesetzten Werten
    /// und ihrem Ende auf den Zeitraum begrenzt.
    /// </summary>
    public static List<Shorttext> Endtexte(Shortgestaltung g, double laenge)
        => g.Texte
            .Where(t => !t.Weg && t.Bis > t.Von && t.Von < laenge)
            .Select(t =>
            {
                // The result is a copy, so the texts in g are never changed.
                var a = t.Kopie();
                a.Text = g.Werte.Einsetzen(t.Text);
                // Von < laenge already holds, so after clamping Bis is still greater than Von.
                a.Bis = Math.Min(t.Bis, laenge);
                return a;
            })
            .ToList();

    /// <summary>Die Länge des Abspanns in Sekunden; 0, wenn keine Endkarte läuft.</summary>
    public static double Abspanndauer(Shortdesign d) => d.MitEbenen().Abspanndauer;

    /// <summary>
    /// Rounds to milliseconds, keeping the plan's numbers short.
    /// </summary>
    private static double R(double v) => Math.Round(v, 3);

    /// <summary>
    /// Die Adresse einer Datei als Datei-Adresse für die Seite. Nicht vorhanden → leer.
    /// </summary>
    private static string Adresse(string datei)
        => string.IsNullOrWhiteSpace(datei) || !File.Exists(datei) ? string.Empty : new Uri(Path.GetFullPath(datei)).AbsoluteUri;

    /// <summary>
    /// Die festen Grafiken der eingeschalteten Ebenen: Rahmen, Linien, Kopfzeilen,
    /// Texte und Bilder, jeweils mit ihrer Lage im Bild.
    /// </summary>
    private static List<object> Feste(Shortdesign d, Shortwerte werte)
    {
        var o = new List<object>();
        foreach (var e in d.Ebenen.Where(e => e.An))
        {
            var r = e.LageImBild();
            var farbe = e.FarbeOder(d.Akzent);
            // A layer whose kind matches no arm, whose substituted text is empty, or whose image
            // file is missing yields null and is skipped.
            object? gr = e.Art switch
            {
                "spiel" or "kamera" when e.Rahmen => new { art = "rahmen", x = R(r.X), y = R(r.Y), b = R(r.B), h = R(r.H),
                    farbe, dicke = e.Dicke, ecken = e.Ecken, deckkraft = e.Deckkraft },
                "linie" => new { art = "linie", x = R(r.X), y = R(r.Y), b = R(r.B), h = R(r.H),
                    farbe, dicke = e.Dicke, ecken = e.Ecken, deckkraft = e.Deckkraft },
                "kopfzeile" when werte.Einsetzen(e.Text).Length > 0 => new { art = "kopfzeile", x = R(r.X), y = R(r.Y), b = R(r.B), h = R(r.H),
                    farbe, text = werte.Einsetzen(e.Text), groesse = e.Groesse / 100d, deckkraft = e.Deckkraft },
                "text" when werte.Einsetzen(e.Text).Length > 0 => new { art = "text", x = R(r.X), y = R(r.Y), b = R(r.B), h = R(r.H),
                    farbe, text = werte.Einsetzen(e.Text), textart = e.Textart, schrift = e.Schrift, fett = e.Fett,
                    groesse = e.Groesse / 100d, deckkraft = e.Deckkraft },
                "bild" when Adresse(e.Datei).Length > 0 => new { art = "bild", x = R(r.X), y = R(r.Y), b = R(r.B), h = R(r.H),
                    datei = Adresse(e.Datei), deckkraft = e.Deckkraft, ecken = e.Ecken },
                _ => null,
            };
            if (gr is not null) o.Add(gr);
        }
        return o;
    }

    /// <summary>Der Plan als JSON — für die Seite.</summary>
    public static string PlanJson(Shortgestaltung g, double laenge)
    {
        var d = g.Design.MitEbenen(g.Kamera);
        var eb = d.Ebene("textplatz");
        // Without a "textplatz" layer, texts get the width 90.
        double platzB = eb == null ? 90 : R(eb.LageImBild().B);
        var texte = Endtexte(g, laenge);
        var json = texte.Select(t => (object)new
        {
            von = R(t.Von),
            bis = R(t.Bis),
            art = t.Art,
            text = t.Text,
            ein = t.Ein,
            bet = t.Bet,
            x = t.X,
            y = t.Y,
            groesse = t.Groesse,
            b = platzB,
            abspann = false,
        }).ToList();
        foreach (var e in d.Ebenen.Where(e => e.An && e.Art == "animation" && e.Aufkleber.Trim().Length > 0))
        {
            var rechteck = e.LageImBild();
            var zeiten = e.Wann switch
            {
                "immer" => new[] { (0d, laenge) }.ToList(),
                "marken" => texte.Where(t => !t.IstAufkleber).Select(t => (t.Von, Math.Min(laenge, t.Von + 1.8))).ToList(),
                _ => new[] { (0.2, Math.Min(laenge, 2.7)) }.ToList(),
            };
            // Spans that are empty or reversed are dropped. With laenge 0.1, the default (0.2,
            // 0.1) disappears.
            foreach (var (von, bis) in zeiten.Where(z => z.Item2 > z.Item1))
                json.Add(new
                {
                    von = R(von),
                    bis = R(bis),
                    art = "kl:" + e.Aufkleber,
                    text = "",
                    ein = "",
                    bet = "",
                    x = R(e.MitteX),
                    y = R(e.MitteY),
                    groesse = e.Groesse / 100d,
                    b = R(rechteck.B),
                    abspann = false,
                });
        }
        // Die Endkarte läuft über den Abspann, im Anschluss an die Sendung.
        var abspanndauer = d.Abspanndauer;
        if (abspanndauer > 0)
        {
            var abspann = d.Ebene("abspann");
            if (abspann is not null)
            {
                var art = abspann.Textart.Trim().Length > 0 ? abspann.Textart : "endkarte";
                // If the layer text is blank, the catalogue suggestion for the text kind is used,
                // and "{kanal}" is the last fallback.
                var text = abspann.Text.Trim().Length > 0
                    ? abspann.Text
                    : Shortkatalog.Mitgeliefert.Textart(art)?.VorschlagJetzt ?? "{kanal}";
                var platz = abspann.LageImBild();
                json.Add(new
                {
                    von = R(laenge),
                    bis = R(laenge + abspanndauer),
                    art,
                    text = g.Werte.Einsetzen(text),
                    ein = "",
                    bet = "",
                    x = R(abspann.MitteX),
                    y = R(abspann.MitteY),
                    groesse = abspann.Groesse / 100d,
                    b = R(platz.B),
                    abspann = true,
                    dunkel = abspann.Abdunkeln,
                });
            }
        }
        // The relaxed encoder leaves < and > unescaped, so a text can produce "</". Seite
        // neutralises that before the plan goes into the script block.
        JsonSerializerOptions optionenPlan = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        return JsonSerializer.Serialize(new
        {
            akzent = d.Akzent,
            fest = Feste(d, g.Werte),
            texte = json,
        }, optionenPlan);
    }

    /// <summary>
    /// Die Seite: Stil, Katalog und Plan in die Vorlage gelegt. Ein „&lt;/" im Plan
    /// wird entschärft, damit er den Skriptblock nicht beendet.
    /// </summary>
    public static string Seite(string planJson) => Shortkatalog.Seite
        .Replace("/*STIL*/", Shortkatalog.Stil, StringComparison.Ordinal)
        .Replace("/*KATALOG*/", Shortkatalog.AlsJson, StringComparison.Ordinal)
        .Replace("/*PLAN*/", planJson.Replace("</", "<\\/", StringComparison.Ordinal), StringComparison.Ordinal);

    /// <summary>
    /// Ob der Schnitt-Zweig überhaupt etwas zu zeichnen hat: Texte, einen Abspann,
    /// feste Grafiken oder eine Animation.
    /// </summary>
    public static bool Noetig(Shortgestaltung g, double laenge)
    {
        var d = g.Design.MitEbenen(g.Kamera);
        return Endtexte(g, laenge).Count > 0 || d.Abspanndauer > 0 || Feste(d, g.Werte).Count > 0
            || d.Ebenen.Any(e => e.An && e.Art == "animation");
    }

    /// <summary>
    /// Die Bilder, die ein Durchlauf braucht: für jeden Zeitabschnitt jedes Bild,
    /// das er berührt, nach außen gerundet — lieber ein Bild zu viel als eins zu wenig.
    /// </summary>
    public static bool[] Aktiv(IReadOnlyList<(double Von, double Bis)> zeiten, int bilder)
    {
        var bildBeschlagen = new bool[bilder];
        foreach (var (von, bis) in zeiten)
        {
            // Frames are rounded outward and clamped to 0..bilder-1, so times before the start or
            // past the end are dropped rather than overflowing. For example, 0.2 to 2.7 s marks
            // frames 6 through 81. An empty list marks nothing.
            int anfang = Math.Max(0, (int)Math.Floor(von * Bilder)), ende = Math.Min(bilder - 1, (int)Math.Ceiling(bis * Bilder));
            for (var bild = anfang; bild <= ende; bild++) bildBeschlagen[bild] = true;
        }
        return bildBeschlagen;
    }

    /// <summary>
    /// Alle Bilder ablichten: die festen Grafiken einmal, dann je Bild die dann
    /// ablaufenden. Bilder ohne Grafik sind Kopien eines leeren Bildes.
    /// Gibt zurück, ob es feste Grafiken gibt, und die Zeit je gezeichnetem Bild.
    /// </summary>
    public static async Task<(bool Fest, double MsJeBild)> FotografierenAsync(Shortgestaltung g, double laenge,
        string ordner, Action<int, int>? melden = null, CancellationToken abbruch = default)
    {
        Directory.CreateDirectory(ordner);
        // Frames left over from a longer earlier run would otherwise continue the gapless
        // ebene-%05d sequence that ffmpeg reads, and would lengthen the overlay.
        foreach (var alt in Directory.GetFiles(ordner, "ebene-*.png")) File.Delete(alt);
        var planJson = PlanJson(g, laenge);
        var seite = Path.Combine(ordner, "ebene.html");
        await File.WriteAllTextAsync(seite, Seite(planJson), abbruch);
        var laufzeit = laenge + Abspanndauer(g.Design);
        // For example, 20.5 s plus a 3 s end card gives ceiling(23.5 × 30) = 705 frames.
        int bilder = (int)Math.Ceiling(laufzeit * Bilder);

        // Das leere Bild als Vorlage für die Bilder ohne Ebene — einmal je Lauf geschrieben.
        var leer = Path.Combine(ordner, "leer.png");
        await File.WriteAllBytesAsync(leer, LeeresBild(), abbruch);

        // The page size equals the film size and the empty frame, since both overlays sit at 0:0.
        await using var edge = await Edgesteuerung.StartenAsync(1080, 1920, abbruch);
        await edge.LadenAsync(new Uri(seite).AbsoluteUri, abbruch);
        var festeDatei = Path.Combine(ordner, "fest.png");
        // A stale fest.png from an earlier run is removed, so it does not remain when this run has
        // no fixed graphics.
        if (File.Exists(festeDatei)) File.Delete(festeDatei);
        // Only a JSON true produces fest.png. Any other result means there are no fixed graphics.
        var fest = (await edge.AuswertenAsync("window.feste()", abbruch)).ValueKind == JsonValueKind.True;
        if (fest) { await File.WriteAllBytesAsync(festeDatei, await edge.BildAsync(abbruch), abbruch); }
        // Die Zeitabschnitte, in denen eine Grafik läuft.
        var zeiten = new List<(double Von, double Bis)>();
        foreach (var zeit in (await edge.AuswertenAsync("window.zeiten()", abbruch)).EnumerateArray()) zeiten.Add((zeit[0].GetDouble(), zeit[1].GetDouble()));
        bool[] aktiv = Aktiv(zeiten, bilder);

        // gesamt counts frames inside a time span. Frames on which the page shows nothing are not
        // drawn, so gezeigt can stay below gesamt; the final report still sends gesamt, gesamt.
        int gesamt = aktiv.Count(a => a);
        var stoppuhr = Stopwatch.StartNew();
        int gezeigt = 0;
        for (int bild = 0; bild < bilder; bild++)
        {
            abbruch.ThrowIfCancellationRequested();
            // The D5 name must stay in step with the %05d pattern in Argumente.
            var ziel = Path.Combine(ordner, $"ebene-{bild:D5}.png");
            // Ein Bild außerhalb der Zeitabschnitte, oder eines, auf dem die Seite nichts zeigt, bleibt leer.
            var zeigen = aktiv[bild];
            if (zeigen)
                zeigen = (await edge.AuswertenAsync("window.zeigen(" + (bild / (double)Bilder).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")", abbruch)).GetInt32() > 0;
            if (zeigen)
            {
                await File.WriteAllBytesAsync(ziel, await edge.BildAsync(abbruch), abbruch);
                if (++gezeigt % 10 == 0) melden?.Invoke(gezeigt, gesamt);
            }
            else File.Copy(leer, ziel, true);
        }
        melden?.Invoke(gesamt, gesamt);
        // The average covers drawn frames only, and is 0 when none was drawn.
        return (fest, gezeigt > 0 ? stoppuhr.Elapsed.TotalMilliseconds / gezeigt : 0);
    }

    /// <summary>Ein leeres, durchsichtiges Bild in der Größe des Films.</summary>
    public static byte[] LeeresBild()
    {
        using var leer = new Bitmap(1080, 1920, PixelFormat.Format32bppArgb);
        using var ms = new MemoryStream();
        leer.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>
    /// Die ffmpeg-Argumente: die Schnitt-Datei als Bild- und Tonquelle, die festen
    /// Grafiken und die Ebenen-Bilder darüber; Bild und Ton werden um den Abspann verlängert.
    /// </summary>
    public static string Argumente(string schnitt, string ordner, bool fest, double laenge, double abspann, string ziel)
    {
        var abgeschnittenAuf = laenge + abspann;
        var eingaenge =
            $"-i \"{schnitt}\" " +
            (fest ? $"-loop 1 -framerate {Bilder} -i \"{Path.Combine(ordner, "fest.png")}\" " : string.Empty) +
            $"-framerate {Bilder} -i \"{Path.Combine(ordner, "ebene-%05d.png")}\" ";

        // Die Ebenen-Bilder sind der zweite oder, mit festen Grafiken, der dritte Eingang.
        int standort = fest ? 2 : 1;
        // The last clip frame is cloned for abspann + 0.5 s. With laenge 20 and abspann 3, that is
        // 3.5 s of padding, and -t then cuts at 23 s, so neither picture nor sound runs short.
        var bild = $"[0:v]fps={Bilder},tpad=stop_mode=clone:stop_duration={Filmabtastung.Zahl(abspann + 0.5)}[b]";
        string hinter = "b";
        // The fixed graphics are enabled only while t < laenge, so they vanish during the end
        // card. The comma is escaped because a bare comma separates filters in the graph.
        if (fest) { bild += $";[{hinter}][1:v]overlay=0:0:enable='lt(t\\,{Filmabtastung.Zahl(laenge)})'[f]"; hinter = "f"; }
        // With eof_action=pass, the base picture continues once the frame sequence ends.
        bild += $";[{hinter}][{standort}:v]overlay=0:0:eof_action=pass,format=yuv420p[v]"
            + $";[0:a]apad=pad_dur={Filmabtastung.Zahl(abspann + 0.5)}[a]";

        return "-y -hide_banner -loglevel error " + eingaenge
            + $"-filter_complex \"{bild}\" "
            + "-map \"[v]\" -map \"[a]\" "
            + $"-t {Filmabtastung.Zahl(abgeschnittenAuf)} "
            + "-r 30 -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p "
            + "-c:a aac -b:a 160k -ar 48000 -ac 2 -movflags +faststart "
            + $"\"{ziel}\"";
    }

    /// <summary>
    /// Dieselben Argumente ohne Ton — der Rückfall, wenn der Lauf mit Ton scheitert.
    /// </summary>
    public static string ArgumenteOhneTon(string schnitt, string ordner, bool fest, double laenge, double abspann, string ziel)
        => Argumente(schnitt, ordner, fest, laenge, abspann, ziel)
            .Replace($";[0:a]apad=pad_dur={Filmabtastung.Zahl(abspann + 0.5)}[a]", string.Empty, StringComparison.Ordinal)
            .Replace(" -map \"[a]\"", string.Empty, StringComparison.Ordinal)
            .Replace("-c:a aac -b:a 160k -ar 48000 -ac 2 ", "-an ", StringComparison.Ordinal);

    /// <summary>
    /// Der zweite Gang über einer schon geschnittenen Datei: die Ebenen-Bilder ablichten
    /// und mit der Datei verrechnen. <paramref name="melden"/> bekommt
    /// (<c>gezeichnet</c>, <c>gesamt</c>). Gibt <em>wahr</em> zurück, wenn eine Datei
    /// entstanden ist.
    /// </summary>
    public static async Task<bool> LegenAsync(string ffmpeg, string schnitt, double laenge, Shortgestaltung g,
        string arbeitsordner, string ziel, Action<int, int>? melden = null, CancellationToken abbruch = default)
    {
        // Nothing is drawn or written when no layer has content, and the caller gets false.
        if (!Noetig(g, laenge)) return false;
        var ordner = Path.Combine(arbeitsordner, "ebene");
        var (fest, msJeBild) = await FotografierenAsync(g, laenge, ordner, melden, abbruch);
        var abspann = Abspanndauer(g.Design);
        try
        {
            // Only InvalidOperationException triggers the silent retry. A failure of the retry, or
            // any other exception, reaches the caller.
            await Filmabtastung.LaufenAsync(ffmpeg, Argumente(schnitt, ordner, fest, laenge, abspann, ziel), 0, abbruch);
        }
        catch (InvalidOperationException)
        {
            // Einmal ohne Ton nochmals versuchen.
            await Filmabtastung.LaufenAsync(ffmpeg, ArgumenteOhneTon(schnitt, ordner, fest, laenge, abspann, ziel), 0, abbruch);
        }
        // Success means the target file exists and is not empty.
        return File.Exists(ziel) && new FileInfo(ziel).Length > 0;
    }
}
