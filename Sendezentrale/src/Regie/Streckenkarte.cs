/*
 * Parses an SVG outline into point paths and renders them as a track map into a Graphics field or
 * a PNG. Only M/L/Z commands are read, and every coordinate is treated as absolute. Png makes a
 * transparent bitmap and hands it to Zeichnen, which parses the outline once and then draws either
 * a flat line or, when the track has heights, a tilted 3D view with relief panels. Both drawing
 * routes fit their points into the field through Einpassen. Heights are matched to corners by one
 * running index across all paths in order.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

// Streckenkarte: Umrisspfad in Bild — flach oder als 3D-Sicht mit Höhenrelief.
// Nur SVG-Befehle M/L/Z, absolut gelesen.
public static partial class Streckenkarte
{
    /// <summary>
    /// Squashes Y so the ground plane looks viewed at a slant; a corner at y = 100 lands at 58.
    /// </summary>
    private const float Neigung = 0.58f;
    /// <summary>
    /// Group 1 captures a command letter and group 2 a signed decimal; exponent notation is not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"([MLZmlz])|(-?\d+(?:\.\d+)?)")]
    private static partial Regex Token();

    /// <summary>
    /// Counts only the corners of paths that Pfade keeps, so one-point paths add nothing.
    /// </summary>
    public static int Punktzahl(string umriss)
        => Pfade(umriss).Sum(p => p.ecken.Count);

    /// Pfade (geschlossen ja/nein) aus dem SVG-Umriss — absolut M/L/Z.
    public static List<(List<PointF> ecken, bool geschlossen)> Pfade(string umriss)
    {
        var pfade = new List<(List<PointF>, bool)>();
        var aktuell = new List<PointF>();
        var zahlen = new List<float>();
        bool geschlossen = false;
        // Keeps the current path only if it has at least two points; an unpaired leftover number
        // is dropped.
        void Abschliessen()
        {
            if (aktuell.Count >= 2) pfade.Add((aktuell, geschlossen));
            aktuell = new List<PointF>();
            geschlossen = false;
            zahlen.Clear();
        }
        foreach (Match treffer in Token().Matches(umriss ?? ""))
        {
            if (treffer.Groups[1].Success)
            {
                char befehl = char.ToUpperInvariant(treffer.Groups[1].Value[0]);
                // Any other letter, such as L, needs no handling because numbers pair into points
                // regardless of the command.
                if (befehl == 'M') Abschliessen();
                else if (befehl == 'Z') { geschlossen = true; Abschliessen(); }
                continue;
            }
            zahlen.Add(float.Parse(treffer.Groups[2].Value, CultureInfo.InvariantCulture));
            // Consecutive numbers pair into points, so "M 10 20 L 30 40" gives (10,20) and
            // (30,40).
            if (zahlen.Count == 2) { aktuell.Add(new PointF(zahlen[0], zahlen[1])); zahlen.Clear(); }
        }
        // A trailing path without Z is stored as open.
        Abschliessen();
        return pfade;
    }

    /// Eine PNG-Vorschau der Strecke.
    public static byte[] Png(Rennstrecke strecke, int breite, int hoehe, Color akzent)
    {
        // Sizes below 16 pixels are raised to 16.
        using var bild = new Bitmap(Math.Max(16, breite), Math.Max(16, hoehe), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            Zeichnen(g, new RectangleF(0, 0, bild.Width, bild.Height), strecke, akzent);
        }
        using var ms = new MemoryStream();
        bild.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// Zeichnet die Strecke ins Feld; ohne Höhen als Linie, mit als 3D-Sicht.
    public static void Zeichnen(Graphics g, RectangleF feld, Rennstrecke strecke, Color akzent)
    {
        var pfade = Pfade(strecke.Umriss);
        // An outline with no usable path draws nothing.
        if (pfade.Count == 0) return;
        if (strecke.HatHoehen) DreiD(g, feld, pfade, strecke.Hoehen, akzent);
        else Flach(g, feld, pfade);
    }

    private static void Flach(Graphics g, RectangleF feld, List<(List<PointF> ecken, bool geschlossen)> pfade)
    {
        var (skal, dx, dy) = Einpassen(pfade.SelectMany(p => p.ecken), feld, 0.06f);
        float dicke = Math.Max(2f, feld.Width / 55f);
        using var glanz = new Pen(Color.FromArgb(150, 0, 0, 0), dicke * 2.1f)
            { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var strich = new Pen(Color.White, dicke) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The wide dark pen is drawn first and the thin white one over it, which leaves a dark rim
        // around the line.
        foreach (var stift in new[] { glanz, strich })
            foreach (var (ecken, zu) in pfade)
            {
                var punkte = ecken.Select(p => new PointF(p.X * skal + dx, p.Y * skal + dy)).ToArray();
                if (zu) g.DrawPolygon(stift, punkte);
                else g.DrawLines(stift, punkte);
            }
    }

    /// 3D-Sicht: jede Ecke hebt sich um einen Grundabstand plus (Höhe − tiefster Wert)
    /// mal Faktor; Tafeln von hinten nach vorn zwischen Boden und Linie bilden das Relief.
    private static void DreiD(Graphics g, RectangleF feld, List<(List<PointF> ecken, bool geschlossen)> pfade,
        List<int> hoehen, Color akzent)
    {
        int niedrigste = hoehen.Min(), hoechste = hoehen.Max();
        int bereich = Math.Max(1, hoechste - niedrigste);
        // Lift per height unit is chosen so the total relief spans 80 to 260 units: a range of 10
        // gives 8 per unit, 50 gives 2, and 200 gives 1.3.
        float anheben = Math.Min(260f, Math.Max(80f, bereich * 2f)) / bereich;
        var teile = new List<(PointF a, PointF b, PointF fa, PointF fb, float hori, int ha, int hb)>();
        var pfadPunkte = new List<(PointF[] ecken, bool zu)>();
        var roh = new List<PointF>();
        int zaehler = 0;
        foreach (var (ecken, zu) in pfade)
        {
            int n = ecken.Count;
            var a = new PointF[n];
            var fa = new PointF[n];
            var ha = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Heights are indexed across all paths in sequence; corners beyond the list sit at
                // the lowest height.
                ha[i] = zaehler + i < hoehen.Count ? hoehen[zaehler + i] : niedrigste;
                a[i] = new PointF(ecken[i].X, ecken[i].Y * Neigung);
                // A lifted point rises a base 36 plus its relative height; at lowest + 10 with a
                // lift of 2 it rises 56.
                fa[i] = new PointF(ecken[i].X, ecken[i].Y * Neigung - 36f - (ha[i] - niedrigste) * anheben);
                // Both ground and lifted points go into the fit, so the relief never leaves the
                // field.
                roh.Add(a[i]); roh.Add(fa[i]);
            }
            pfadPunkte.Add((a, zu));
            zaehler += n;
            // Open paths have n − 1 segments; closed paths also join the last corner back to the
            // first via the modulo.
            int zaehle = zu ? n : n - 1;
            for (int i = 0; i < zaehle; i++)
            {
                int j = (i + 1) % n;
                teile.Add((a[i], a[j], fa[i], fa[j], (a[i].Y + a[j].Y) / 2, ha[i], ha[j]));
            }
        }
        var (skal, dx, dy) = Einpassen(roh, feld, 0.05f);
        PointF Setz(PointF p) => new(p.X * skal + dx, p.Y * skal + dy);
        float dicke = Math.Max(2f, feld.Width / 60f);
        using (var schatten = new Pen(Color.FromArgb(110, 0, 0, 0), dicke * 1.6f))
        {
            schatten.LineJoin = LineJoin.Round; schatten.StartCap = LineCap.Round; schatten.EndCap = LineCap.Round;
            foreach (var (punkte, zu) in pfadPunkte)
            {
                var d = punkte.Select(Setz).ToArray();
                if (zu) g.DrawPolygon(schatten, d);
                else g.DrawLines(schatten, d);
            }
        }
        using (var fuehrung = new Pen(Color.FromArgb(120, akzent.R, akzent.G, akzent.B), Math.Max(1f, dicke * 0.25f)))
        foreach (var t in teile.OrderBy(s => s.hori))
        {
            float senkrecht = (t.ha + t.hb) / 2f - niedrigste;
            // The panel's mean relative height becomes a share of the range, giving an alpha
            // between 70 and 160.
            float helligkeit = bereich <= 1 ? 0.5f : senkrecht / bereich;
            using var pinsel = new SolidBrush(Color.FromArgb(70 + (int)(90 * helligkeit), akzent.R, akzent.G, akzent.B));
            // The quad runs along the ground edge and back along the lifted edge.
            var y = new[] { Setz(t.a), Setz(t.b), Setz(t.fb), Setz(t.fa) };
            g.FillPolygon(pinsel, y);
            // Each panel gets a thin upright line from its ground corner to its lifted corner.
            g.DrawLine(fuehrung, y[0], y[3]);
        }
        using var rand = new Pen(Color.FromArgb(170, 0, 0, 0), dicke * 2.0f)
            { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var strich = new Pen(Color.White, dicke) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        foreach (var stift in new[] { rand, strich })
        {
            // The counter restarts for each pen so the heights line up exactly as in the first
            // pass.
            zaehler = 0;
            foreach (var (ecken, zu) in pfade)
            {
                var punkte = new PointF[ecken.Count];
                for (int i = 0; i < ecken.Count; i++)
                {
                    int h = zaehler + i < hoehen.Count ? hoehen[zaehler + i] : niedrigste;
                    // Uses the same lift formula as the panels, so the top line matches their
                    // upper edges.
                    punkte[i] = Setz(new PointF(ecken[i].X, ecken[i].Y * Neigung - 36f - (h - niedrigste) * anheben));
                }
                zaehler += ecken.Count;
                if (zu) g.DrawPolygon(stift, punkte);
                else g.DrawLines(stift, punkte);
            }
        }
    }

    /// Maßstab und Versatz, die die Punkte mit Rand (als Anteil) mittig ins Feld legen.
    private static (float skal, float dx, float dy) Einpassen(IEnumerable<PointF> punkte, RectangleF feld, float rand)
    {
        var liste = punkte.ToList();
        float links = liste.Min(p => p.X), rechts = liste.Max(p => p.X);
        float oben = liste.Min(p => p.Y), unten = liste.Max(p => p.Y);
        // The margin is a share of the shorter side of the field.
        float raender = Math.Min(feld.Width, feld.Height) * rand;
        // Max(1, …) keeps a flat or single-point extent from dividing by zero, and the smaller
        // ratio keeps the aspect.
        float skal = Math.Min((feld.Width - 2 * raender) / Math.Max(1, rechts - links),
                              (feld.Height - 2 * raender) / Math.Max(1, unten - oben));
        // Centers the scaled extent: width 200 with an extent of 100 at scale 1.8 leaves 10 on
        // each side before shifting by the left edge.
        float dx = feld.X + (feld.Width - (rechts - links) * skal) / 2 - links * skal;
        float dy = feld.Y + (feld.Height - (unten - oben) * skal) / 2 - oben * skal;
        return (skal, dx, dy);
    }
}
