using System.Drawing;
using System.Text.RegularExpressions;
using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

/// <summary>Rendert eine Rennstrecke als Linienkarte. Der Umriss liegt als vereinfachter SVG-Pfad
/// ("M … L … Z") in der Streckenbibliothek vor; je zwei Zahlen des Pfads ergeben einen Scheitelpunkt
/// der Linie. Umgerechnet und eingepasst ergeben diese Scheitelpunkte die gezeichneten Polylinien.</summary>
public static partial class Streckenkarte
{
    /// <summary>Tokenizer für Pfadbefehle und Zahlen (Quellgenerator statt Laufzeit-Regex).</summary>
    [GeneratedRegex(@"([MLZmlz])|(-?\d+(?:\.\d+)?)")]
    private static partial Regex Token();

    /// <summary>Stauchfaktor der Tiefe (SVG-y) in der Schrägansicht.</summary>
    private const float Neigung = 0.58f;

    /// <summary>Anzahl aller Scheitelpunkte über alle Teilpfade.</summary>
    public static int Punktzahl(string umriss) =>
        Pfade(umriss).Sum(p => p.Punkte.Count);

    /// <summary>Alle Teilpfade, in Zeichenreihenfolge: (Punkte, geschlossen). Teilpfade mit weniger
    /// als zwei Punkten werden verworfen.</summary>
    public static List<(List<PointF> Punkte, bool Geschlossen)> Pfade(string umriss)
    {
        var pfade = new List<(List<PointF>, bool)>();
        var aktuell = new List<PointF>();
        var zahlen = new List<float>();
        var geschlossen = false;

        void Abschliessen()
        {
            // This check is the only guarantee that every kept subpath has at least two points,
            // which DrawLines and DrawPolygon need further down.
            if (aktuell.Count >= 2) pfade.Add((aktuell, geschlossen));
            aktuell = new List<PointF>();
            geschlossen = false;
            zahlen.Clear();
        }

        // Only M, L and Z are recognised, in either case, and all coordinates are read as
        // absolute. Any other letter is skipped, and the numbers that follow it still pair up into
        // points of the current subpath.
        foreach (Match m in Token().Matches(umriss ?? string.Empty))
        {
            if (m.Groups[1].Success)
            {
                // An M closes the running subpath as open. Only Z marks it closed, so a subpath
                // without Z is later drawn with DrawLines.
                if (char.ToUpperInvariant(m.Groups[1].Value[0]) == 'M') Abschliessen();
                else if (char.ToUpperInvariant(m.Groups[1].Value[0]) == 'Z')
                {
                    geschlossen = true;
                    Abschliessen();
                }
            }
            else
            {
                zahlen.Add(float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
                // Numbers pair up strictly two by two. An odd trailing number is discarded when
                // the subpath closes, because Abschliessen clears the buffer.
                if (zahlen.Count == 2)
                {
                    aktuell.Add(new PointF(zahlen[0], zahlen[1]));
                    zahlen.Clear();
                }
            }
        }
        Abschliessen();
        return pfade;
    }

    /// <summary>Linienkarte als PNG mit transparentem Hintergrund (mindestens 16×16 Pixel).
    /// Strecken ohne Höhen flach, Strecken mit Höhen pseudo-dreidimensional.</summary>
    public static byte[] Png(Rennstrecke strecke, int breite, int hoehe, System.Drawing.Color akzent)
    {
        // The bitmap is clamped to at least 16×16 so that the stroke widths and margins stay
        // meaningful.
        using var bmp = new System.Drawing.Bitmap(Math.Max(16, breite), Math.Max(16, hoehe),
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.Transparent);
            Zeichnen(g, new System.Drawing.RectangleF(0, 0, bmp.Width, bmp.Height), strecke, akzent);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Zeichnet die Strecke in ein Rechteck – mit Höhen als Pseudo-3D-Band im Akzent,
    /// sonst als flache Linie.</summary>
    public static void Zeichnen(System.Drawing.Graphics g, System.Drawing.RectangleF feld, Rennstrecke strecke,
        System.Drawing.Color akzent)
    {
        var pfade = Pfade(strecke.Umriss);
        // Einpassen calls Min and Max over all points, so it needs at least one point. Returning
        // here makes sure it never sees an empty sequence.
        if (pfade.Count == 0) return;
        if (strecke.HatHoehen)
        {
            DreiD(g, feld, pfade, strecke.Hoehen, akzent);
            return;
        }
        Flach(g, feld, pfade);
    }

    /// <summary>Flache Karte: alle Pfadpunkte gemeinsam in die Kachel eingepasst, zuerst als dunkler
    /// Schatten, dann als weiße Linie über alle Teilstrecken gezeichnet.</summary>
    private static void Flach(System.Drawing.Graphics g, System.Drawing.RectangleF feld,
        List<(List<PointF> Punkte, bool Geschlossen)> pfade)
    {
        var (f, dx, dy) = Einpassen(pfade.SelectMany(p => p.Punkte), feld, 0.06f);
        var striche = Math.Max(2f, feld.Width / 55f);
        using var schatten = new System.Drawing.Pen(
            System.Drawing.Color.FromArgb(150, 0, 0, 0), striche * 2.1f)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var weiss = new System.Drawing.Pen(System.Drawing.Color.White, striche)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // The shadow pass covers all subpaths before the white pass, so no white line lies under
        // the shadow of another subpath.
        foreach (var pen in new[] { schatten, weiss })
        {
            foreach (var (roh, geschlossen) in pfade)
            {
                var punkte = roh.Select(q => new PointF(q.X * f + dx, q.Y * f + dy)).ToArray();
                if (geschlossen) g.DrawPolygon(pen, punkte); else g.DrawLines(pen, punkte);
            }
        }
    }

    /// <summary>
    /// Pseudo-3D: die Tiefe (SVG-y) wird gestaucht, jeder Scheitelpunkt wird um einen Sockel und
    /// seine Höhe über der niedrigsten Höhe angehoben. Zwischen Boden- und Hochlinie entstehen
    /// Wandvierecke, nach Tiefe sortiert gezeichnet; höhere Abschnitte sind deckender im Akzent.
    /// Zuletzt wird die angehobene Strecke als Schatten und weiße Linie gezogen.
    /// </summary>
    private static void DreiD(System.Drawing.Graphics g, System.Drawing.RectangleF feld,
        List<(List<PointF> Punkte, bool Geschlossen)> pfade, List<int> hoehen, System.Drawing.Color akzent)
    {
        const float neigung = Neigung;
        // Min and Max need a non-empty height list. Here the only thing that precedes this is
        // HatHoehen.
        int bodenBand = hoehen.Min();
        int spitzeBand = hoehen.Max();
        int hoehenBreite = Math.Max(1, spitzeBand - bodenBand);
        // Pixel je Höheneinheit: der gesamte Höhenumfang wird auf 80 bis 260 Einheiten gebracht.
        float hochFaktor = Math.Min(260f, Math.Max(80f, hoehenBreite * 2f)) / hoehenBreite;

        // Boden- und Hochpunkte je Scheitelpunkt sowie die Wandvierecke zwischen Nachbarn.
        var slices = new List<(PointF hv, PointF hh, PointF iv, PointF ih, float tiefe, int hoehe, int band)>();
        var kabinette = new List<(PointF[] bild, bool geschlossen)>();
        var alleBild = new List<PointF>();
        var mute = 0;
        foreach (var (roh, geschlossen) in pfade)
        {
            var n = roh.Count;
            var bild = new PointF[n];
            var unten = new PointF[n];
            var hv = new int[n];
            for (var i = 0; i < n; i++)
            {
                // Höhen werden fortlaufend über alle Teilpfade zugeordnet; fehlende gelten als Boden.
                hv[i] = mute + i < hoehen.Count ? hoehen[mute + i] : bodenBand;
                bild[i] = new PointF(roh[i].X, roh[i].Y * neigung);
                // Screen y grows downwards, so subtracting raises the point. The constant 36 is
                // the plinth that even the lowest point is lifted by.
                unten[i] = new PointF(roh[i].X, roh[i].Y * neigung - 36f - (hv[i] - bodenBand) * hochFaktor);
                alleBild.Add(bild[i]);
                alleBild.Add(unten[i]);
            }
            kabinette.Add((bild, geschlossen));
            // The running offset keeps the heights aligned across subpaths. The same counting must
            // be repeated in the final pass, or the lines will leave their walls.
            mute += n;
            // Closed subpaths get an extra wall from the last point back to the first, because j
            // wraps to 0.
            for (var i = 0; i < (geschlossen ? n : n - 1); i++)
            {
                var j = (i + 1) % n;
                slices.Add((bild[i], bild[j], unten[i], unten[j],
                    (bild[i].Y + bild[j].Y) / 2, hv[i], hv[j]));
            }
        }
        // Ground and raised points are fitted together, so the highest walls also stay inside the
        // field.
        var (f, dx, dy) = Einpassen(alleBild, feld, 0.05f);
        PointF Pr(PointF q) => new(q.X * f + dx, q.Y * f + dy);

        // Bodenschatten und Wände
        var striche = Math.Max(2f, feld.Width / 60f);
        using var schatten = new System.Drawing.Pen(System.Drawing.Color.FromArgb(110, 0, 0, 0), striche * 1.6f)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
        foreach (var (kabinettBild, geschlossen) in kabinette)
        {
            var p = kabinettBild.Select(Pr).ToArray();
            if (geschlossen) g.DrawPolygon(schatten, p); else g.DrawLines(schatten, p);
        }
        using var kante = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, akzent.R, akzent.G, akzent.B),
            Math.Max(1f, striche * 0.25f));
        // Walls with a smaller average y lie further back and are drawn first, so nearer walls
        // cover them.
        foreach (var s in slices.OrderBy(s => s.tiefe))
        {
            // Relative Höhe von 0 (niedrigste) bis 1 (höchste) – steuert die Deckkraft der Wand.
            float Tiefe(int hv) => hoehenBreite <= 1 ? 0.5f : (hv - bodenBand) / (float)hoehenBreite;
            var t = (Tiefe(s.hoehe) + Tiefe(s.band)) / 2;
            using var quadPinsel = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb((int)(70 + 90 * t), akzent.R, akzent.G, akzent.B));
            var quad = new[] { Pr(s.hv), Pr(s.hh), Pr(s.ih), Pr(s.iv) };
            g.FillPolygon(quadPinsel, quad);
            // Only the edge from the ground point up to the raised point at i is outlined. The
            // neighbouring wall supplies the other vertical edge.
            g.DrawLine(kante, quad[0], quad[3]);
        }

        // die angehobene Strecke: erst dunkler Schatten, dann weiße Linie.
        using var box = new System.Drawing.Pen(System.Drawing.Color.FromArgb(170, 0, 0, 0), striche * 2f)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var band = new System.Drawing.Pen(System.Drawing.Color.White, striche)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round, StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
        foreach (var pen in new[] { box, band })
        {
            // The offset restarts for each pen, because both passes walk the heights from the
            // beginning.
            mute = 0;
            foreach (var (roh, geschlossen) in pfade)
            {
                var kabinetteUnten = new PointF[roh.Count];
                for (var i = 0; i < roh.Count; i++)
                {
                    int hv = mute + i < hoehen.Count ? hoehen[mute + i] : bodenBand;
                    // This must match the raised point computed during wall building, including
                    // the plinth and the default ground height for missing values.
                    kabinetteUnten[i] = Pr(new PointF(roh[i].X, roh[i].Y * neigung - 36f - (hv - bodenBand) * hochFaktor));
                }
                mute += roh.Count;
                if (geschlossen) g.DrawPolygon(pen, kabinetteUnten); else g.DrawLines(pen, kabinetteUnten);
            }
        }
    }

    /// <summary>Skalierung und Verschiebung, mit denen die Punkte unter Wahrung des
    /// Seitenverhältnisses und mit Rand zentriert in das Feld passen.</summary>
    private static (float f, float dx, float dy) Einpassen(IEnumerable<PointF> punkte,
        System.Drawing.RectangleF feld, float rand)
    {
        var alle = punkte.ToList();
        var minX = alle.Min(p => p.X);
        var maxX = alle.Max(p => p.X);
        var minY = alle.Min(p => p.Y);
        var maxY = alle.Max(p => p.Y);
        var innen = Math.Min(feld.Width, feld.Height) * rand;
        // Math.Max(1, …) prevents division by zero for a path that is a single point or a straight
        // horizontal or vertical line. Example: a 200×100 field with rand 0.06 gives innen = 6,
        // and a span of 400×100 gives f = min(188/400, 88/100) = 0.47.
        var f = Math.Min((feld.Width - 2 * innen) / Math.Max(1, maxX - minX),
            (feld.Height - 2 * innen) / Math.Max(1, maxY - minY));
        // This centres the scaled extent in the field; subtracting minX·f moves the smallest x
        // onto the left edge of that extent.
        float dx = feld.X + (feld.Width - (maxX - minX) * f) / 2 - minX * f;
        float dy = feld.Y + (feld.Height - (maxY - minY) * f) / 2 - minY * f;
        return (f, dx, dy);
    }
}
