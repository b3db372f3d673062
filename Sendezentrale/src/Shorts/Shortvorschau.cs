using System.Globalization;
using Sendezentrale.Highlights;

namespace Sendezentrale.Shorts;

/// Die Vorschau eines Moments: das Standbild dieser Sekunde darunter, feste
/// Ebene und Texte der Gestaltung darüber, zu einem Bild zusammengesetzt.
public sealed class Shortvorschau(string ffmpeg, string ordner) : IAsyncDisposable
{
    /// Der Ordner für Standbilder und Vorschauen.
    public string Ordner { get; } = ordner;

    /// Das Standbild eines Videos an einer Sekunde; ein schon gezogenes wird
    /// wiederverwendet.
    public async Task<string?> StandbildAsync(string video, double sekunde, CancellationToken abbruch = default)
    {
        if (!File.Exists(video)) return null;
        Directory.CreateDirectory(Ordner);
        // The name keeps the second to a tenth: 12.34 s becomes stand-123.png, so nearby seconds
        // share one still.
        var ziel = Path.Combine(Ordner, $"stand-{Math.Round(sekunde * 10):0}.png");
        if (File.Exists(ziel)) return ziel;
        // It tries the asked second first, then the start of the video. Only
        // InvalidOperationException moves on to the next try. The result is null when neither
        // gives a non-empty file.
        foreach (var zeitpunkt in new[] { sekunde, 0 })
        {
            try
            {
                await Filmabtastung.LaufenAsync(_ffmpeg,
                    $"-y -hide_banner -loglevel error -ss {Filmabtastung.Zahl(Math.Max(0, zeitpunkt))} -i \"{video}\" " +
                    $"-frames:v 1 \"{ziel}\"", 0, abbruch);
                if (File.Exists(ziel) && new FileInfo(ziel).Length > 0) return ziel;
            }
            catch (InvalidOperationException) { /* eine Sekunde hinter dem Ende: hilft der nächste Zeitpunkt */ }
        }
        return null;
    }

    /// Die Sekunde in der Aufnahme, die an der Stelle t des Schnitts läuft;
    /// hinter dem Ende das Ende des letzten Teils.
    public static double InDerAufnahme(IReadOnlyList<(Kampfmoment Moment, double Von, double Bis)> teile, double t)
    {
        // E.g. with parts 10–13 and 20–25 and t = 4, the first part covers 0–3, so the result is
        // 20 + 1 = 21. t = 8 or later gives 25, and no parts give 0.
        var zaehler = 0.0;
        foreach (var (_, von, bis) in teile)
        {
            var dauer = Math.Max(0, bis - von);
            if (t < zaehler + dauer) return von + (t - zaehler);
            zaehler += dauer;
        }
        return teile.Count > 0 ? teile[teile.Count - 1].Bis : 0;
    }

    /// Das fertige Vorschaubild zu einer Gestaltung an der Stelle t.
    public async Task<string> BauenAsync(
        string? standbild, Shortgestaltung g, double t, double laenge,
        CancellationToken abbruch = default)
    {
        // Only one build runs at a time, because the window and the page and layer files are
        // shared.
        await _einzeln.WaitAsync(abbruch);
        try
        {
            Directory.CreateDirectory(Ordner);

            // Das Programm stellt die Ebene selbst nach demselben Plan dar, den
            // es rendert — hier steht deshalb nichts mehr fest, was beim Rendern
            // anders stünde.
            var seite = Path.Combine(Ordner, "vorschau.html");
            await File.WriteAllTextAsync(seite, Shortebenenbau.Seite(Shortebenenbau.PlanJson(g, laenge)), abbruch);
            _edge ??= await Edgesteuerung.StartenAsync(1080, 1920, abbruch);
            // Eine frische Adresse zwingt die Seite zu einem neuen Abruf, statt
            // eine zwischengespeicherte Fassung zu zeigen.
            var edge = _edge;
            var adresse = new Uri(seite).AbsoluteUri;
            const string trenner = "?";
            var frisch = Environment.TickCount64;
            await edge.LadenAsync(
                $"{adresse}{trenner}{frisch.ToString(CultureInfo.InvariantCulture)}", abbruch);

            // Feste Ebene und Textebene getrennt — ffmpeg legt sie erst am Ende
            // über das Standbild.
            var fest = Path.Combine(Ordner, "vorschau-fest.png");
            var text = Path.Combine(Ordner, "vorschau-text.png");
            var leer = Shortebenenbau.LeeresBild();
            // Im Abspann bleibt die feste Ebene leer.
            var mitFest = !(t >= laenge && Shortebenenbau.Abspanndauer(g.Design) > 0);
            // Otherwise the fixed layer is captured only when window.feste() returns JSON true.
            // Any other result writes the empty picture.
            if (mitFest)
                mitFest = (await _edge.AuswertenAsync("window.feste()", abbruch)).ValueKind
                    == System.Text.Json.JsonValueKind.True;
            if (mitFest)
            {
                byte[] bild = await _edge.BildAsync(abbruch);
                await File.WriteAllBytesAsync(fest, bild, abbruch);
            }
            else
            {
                await File.WriteAllBytesAsync(fest, leer, abbruch);
            }

            var json = await _edge.AuswertenAsync(
                "window.zeigen(" + t.ToString(CultureInfo.InvariantCulture) + ")", abbruch);
            // window.zeigen must return a number. Zero means nothing is visible at t, and the
            // empty picture is used without a capture.
            var inhalt = json.GetInt32();
            byte[] textbild = inhalt > 0 ? await _edge.BildAsync(abbruch) : leer;
            await File.WriteAllBytesAsync(text, textbild, abbruch);

            var ziel = Path.Combine(Ordner, $"vorschau-{Guid.NewGuid():N}.png");
            // Earlier results are deleted, so a path this method returned holds only until the
            // next build. The two layer files match the pattern and are excluded by name.
            foreach (var altes in Directory.GetFiles(Ordner, "vorschau-*.png")
                                          .Where(a => a != fest && a != text))
            {
                try { File.Delete(altes); }
                catch (IOException) { /* noch in Gebrauch — der nächste Bauvorgang räumt weiter */ }
            }

            // Without a usable still, a grey 1920×1080 grid serves as the background.
            var grund = standbild is not null && File.Exists(standbild)
                ? $"-i \"{standbild}\""
                : "-f lavfi -i \"color=c=0x2A323C:s=1920x1080,drawgrid=w=160:h=90:t=1:c=0x3A444F\"";
            // Bildfilter must end in the label [v]. Inputs are 0 background, 1 fixed layer and 2
            // text layer, and the result is scaled to 540×960.
            var zusammen =
                $"-y -hide_banner -loglevel error {grund} -i \"{fest}\" -i \"{text}\" " +
                $"-filter_complex \"{g.Bildfilter};[v][1:v]overlay=0:0[f];[f][2:v]overlay=0:0,scale=540:960:flags=lanczos[aus]\" " +
                $"-map \"[aus]\" -frames:v 1 \"{ziel}\"";
            await Filmabtastung.LaufenAsync(_ffmpeg, zusammen, 0, abbruch);
            return ziel;
        }
        finally
        {
            _einzeln.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_edge is not null) await _edge.DisposeAsync();
        _edge = null;
    }

    private readonly string _ffmpeg = ffmpeg;
    private Edgesteuerung? _edge;
    private readonly SemaphoreSlim _einzeln = new(1, 1);
}
