using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

/// <summary>
/// Das Thumbnail eines Termins aus dem Rohbild: bildfüllend 1280 × 720, oben links das Logo, oben
/// rechts die Streckenkarte, unten ein dunkles Textband mit Titel, Strecke und Webseite, rechts
/// darin die Werbung — so, wie die Prompts von <see cref="Startbild"/> den Platz freihalten.
/// </summary>
public static class Thumbnailbild
{
    public const int Breite = 1280;
    public const int Hoehe = 720;

    /// <summary>Der Rand zu den Bildkanten.</summary>
    private const float Rand = 36;

    /// <summary>
    /// Die drei Zeilen des Textbands: der Titel (ohne Titel das Spiel), die Strecke und die
    /// Webseite aus der Einladungszeile der Beschreibung; was der Termin nicht hat, bleibt leer.
    /// </summary>
    public static (string Oben, string Streckenzeile, string Websitezeile) Texte(Streamtermin t)
    {
        var oben = t.Titel.Trim().Length > 0 ? t.Titel.Trim()
            : t.Spiel.Trim().Length > 0 ? t.Spiel.Trim()
            : "Livestream";
        var strecke = t.HatStrecke ? t.Strecke.Trim() : string.Empty;
        // «Ihr wollt mehr? Dann kommt vorbei www.beispiel.ch» gives «www.beispiel.ch».
        var webseite = (t.Beschreibung ?? string.Empty).Split('\n')
            .Select(z => z.Trim())
            .Where(z => z.StartsWith(Auftritt.Einladung, StringComparison.OrdinalIgnoreCase))
            .Select(z => z[Auftritt.Einladung.Length..].Trim())
            .FirstOrDefault(z => z.Length > 0) ?? string.Empty;
        return (oben, strecke, webseite);
    }

    /// <summary>
    /// Logo, Werbung, Streckenkarte und Textzeilen auf das Rohbild setzen und als PNG nach
    /// <paramref name="ziel"/> schreiben; liefert <paramref name="ziel"/>. Fehlt eine Logo- oder
    /// Werbedatei, bleibt ihr Platz frei.
    /// </summary>
    public static string Komponieren(string roh, string? logo, string? werbung, string oben, string streckenzeile,
        string websitezeile, string ziel, string akzent, Rennstrecke? strecke)
    {
        var farbe = ColorTranslator.FromHtml(akzent);
        using var bild = new Bitmap(Breite, Hoehe, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.Clear(Color.Black);
            using (var rohbild = Image.FromFile(roh))
                g.DrawImage(rohbild, Fuellend(rohbild.Size));

            // The band covers the lower 28 %, the calm part the prompts ask for; a 6 px accent
            // line marks its top edge.
            var band = new RectangleF(0, Hoehe * 0.72f, Breite, Hoehe * 0.28f);
            using (var dunkel = new SolidBrush(Color.FromArgb(205, 12, 12, 14)))
                g.FillRectangle(dunkel, band);
            using (var linie = new SolidBrush(farbe))
                g.FillRectangle(linie, band.X, band.Y, band.Width, 6);

            var textRechts = Breite - Rand;
            if (werbung is { Length: > 0 } && File.Exists(werbung))
            {
                using var anzeige = Image.FromFile(werbung);
                var feld = Eingepasst(anzeige.Size, new RectangleF(Breite * 0.68f, band.Y + 20, Breite * 0.32f - Rand, band.Height - 40), rechtsbuendig: true);
                g.DrawImage(anzeige, feld);
                textRechts = feld.X - 28;
            }
            if (logo is { Length: > 0 } && File.Exists(logo))
            {
                using var marke = Image.FromFile(logo);
                g.DrawImage(marke, Eingepasst(marke.Size, new RectangleF(Rand, Rand, Breite * 0.2f, Hoehe * 0.2f), rechtsbuendig: false));
            }
            // The prompts keep the top-right corner empty for the real track map.
            if (strecke is { HatUmriss: true })
                Streckenkarte.Zeichnen(g, new RectangleF(Breite * 0.7f - Rand, Rand, Breite * 0.3f, Hoehe * 0.36f), strecke, farbe);

            var familie = Schrift();
            var breite = textRechts - Rand;
            var y = band.Y + 22;
            y += Zeile(g, familie, oben, 58, FontStyle.Bold, Color.White, Rand, y, breite) + 4;
            if (streckenzeile.Trim().Length > 0)
                y += Zeile(g, familie, streckenzeile.Trim(), 34, FontStyle.Bold, farbe, Rand, y, breite) + 4;
            if (websitezeile.Trim().Length > 0)
                Zeile(g, familie, websitezeile.Trim(), 26, FontStyle.Regular, Color.FromArgb(220, 235, 235, 235), Rand, y, breite);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel)) ?? ".");
        bild.Save(ziel, ImageFormat.Png);
        return ziel;
    }

    /// <summary>Das Rohbild deckt die ganze Fläche, mittig beschnitten (ein 1024 × 1024 verliert oben und unten).</summary>
    private static RectangleF Fuellend(Size quelle)
    {
        var skal = Math.Max((float)Breite / Math.Max(1, quelle.Width), (float)Hoehe / Math.Max(1, quelle.Height));
        float b = quelle.Width * skal, h = quelle.Height * skal;
        return new RectangleF((Breite - b) / 2, (Hoehe - h) / 2, b, h);
    }

    /// <summary>Ins Feld eingepasst, Seitenverhältnis bleibt; oben und links oder rechts angelegt.</summary>
    private static RectangleF Eingepasst(Size quelle, RectangleF feld, bool rechtsbuendig)
    {
        var skal = Math.Min(feld.Width / Math.Max(1, quelle.Width), feld.Height / Math.Max(1, quelle.Height));
        float b = quelle.Width * skal, h = quelle.Height * skal;
        return new RectangleF(rechtsbuendig ? feld.Right - b : feld.X, feld.Y, b, h);
    }

    /// <summary>Segoe UI, wo es sie gibt; sonst die serifenlose Grundschrift des Systems.</summary>
    private static FontFamily Schrift()
    {
        try
        {
            return new FontFamily("Segoe UI");
        }
        catch (ArgumentException)
        {
            return FontFamily.GenericSansSerif;
        }
    }

    /// <summary>
    /// Eine Zeile in der Breite: die Schrift wird bis auf 60 % verkleinert, bis der Text passt,
    /// was dann noch übersteht, endet mit «…». Liefert die Zeilenhöhe.
    /// </summary>
    private static float Zeile(Graphics g, FontFamily familie, string text, float groesse, FontStyle stil, Color farbe,
        float x, float y, float breite)
    {
        if (!familie.IsStyleAvailable(stil))
            stil = FontStyle.Regular;
        using var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
        var pixel = groesse;
        var schrift = new Font(familie, pixel, stil, GraphicsUnit.Pixel);
        while (pixel > groesse * 0.6f && g.MeasureString(text, schrift, PointF.Empty, format).Width > breite)
        {
            schrift.Dispose();
            pixel -= 2;
            schrift = new Font(familie, pixel, stil, GraphicsUnit.Pixel);
        }
        using (schrift)
        {
            var hoehe = schrift.GetHeight(g);
            using var schatten = new SolidBrush(Color.FromArgb(160, 0, 0, 0));
            using var pinsel = new SolidBrush(farbe);
            g.DrawString(text, schrift, schatten, new RectangleF(x + 2, y + 2, breite, hoehe), format);
            g.DrawString(text, schrift, pinsel, new RectangleF(x, y, breite, hoehe), format);
            return hoehe;
        }
    }
}
