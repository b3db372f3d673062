using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Das Bild eines Serienlaufs ohne KI: das Bannerbild der Serie (sonst ein dunkler Verlauf in der
/// Akzentfarbe), darauf Logo, Streckenkarte, Titel des Laufs, Strecke mit ihren Fakten und das
/// Datum — gesetzt wie ein Thumbnail (<see cref="Thumbnailbild"/>).
/// </summary>
public static class Serienbild
{
    private static readonly Regex Hexfarbe = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// Erzeugt das Bild im <paramref name="ordner"/> und liefert seinen Pfad — null, wenn es nichts
    /// zu zeigen gibt (kein Bannerbild und keine Strecke mit Umriss).
    /// </summary>
    public static string? Erzeugen(Serie serie, Serienlauf lauf, string ordner, Rennstrecken katalog, string? logo, string? akzent)
    {
        var strecke = lauf.Strecke.Trim().Length > 0 ? katalog.Finden(lauf.Strecke) : null;
        var banner = serie.Bild.Trim();
        var mitBanner = banner.Length > 0 && File.Exists(banner);
        if (!mitBanner && strecke is not { HatUmriss: true }) return null;

        var farbe = akzent is not null && Hexfarbe.IsMatch(akzent.Trim()) ? akzent.Trim() : Wochenplanbild.Vorgabeakzent;
        Directory.CreateDirectory(ordner);
        var stamm = $"serie-{serie.Kennung[..Math.Min(8, serie.Kennung.Length)]}-{lauf.Nr}";
        string? grund = null;
        try
        {
            if (!mitBanner)
            {
                grund = Path.Combine(ordner, stamm + "-grund.png");
                Verlauf(grund, ColorTranslator.FromHtml(farbe));
            }
            var streckenzeile = strecke is null ? lauf.Strecke.Trim()
                : strecke.Fakten() is { Length: > 0 } fakten ? strecke.Name + " · " + fakten : strecke.Name;
            return Thumbnailbild.Komponieren(grund ?? banner, logo, null, Titelvorlage.FuerLauf(serie, lauf),
                streckenzeile, Sprache.Z("{0:dd.MM.yyyy · HH:mm}", lauf.Beginn), Path.Combine(ordner, stamm + ".png"),
                farbe, strecke);
        }
        finally
        {
            // The background is only a step on the way; the finished picture holds it.
            if (grund is not null && File.Exists(grund)) File.Delete(grund);
        }
    }

    /// <summary>Ein dunkler Verlauf, unten rechts in die Akzentfarbe getönt.</summary>
    private static void Verlauf(string ziel, Color akzent)
    {
        using var bild = new Bitmap(Thumbnailbild.Breite, Thumbnailbild.Hoehe, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            var flaeche = new Rectangle(0, 0, bild.Width, bild.Height);
            var getoent = Color.FromArgb(255, akzent.R / 4 + 8, akzent.G / 4 + 8, akzent.B / 4 + 10);
            using var pinsel = new LinearGradientBrush(flaeche, Color.FromArgb(255, 8, 9, 13), getoent, 35f);
            g.FillRectangle(pinsel, flaeche);
        }
        bild.Save(ziel, ImageFormat.Png);
    }
}
