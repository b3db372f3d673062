using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Sendezentrale.Overlay;

/// <summary>
/// Bearbeitet ein Rahmenbild für Bühne und Stream: auf eine Größe gebracht, die Mitte nach dem
/// <see cref="Ausschnitt"/> freigestellt, helle Flächen weggenommen (Weißweg) und in der
/// Farbe getönt.
/// </summary>
public static class Rahmenbild
{
    /// <summary>Größer als so viele Pixel je Seite wird kein Rahmen gerechnet.</summary>
    public const int GroessteSeite = 3840;

    /// <summary>
    /// Was mit einem Rahmen geschieht: <paramref name="Ausschnitt"/> (die freigestellte Mitte),
    /// <paramref name="Farbe"/> und <paramref name="Toenung"/> (0 bis 100), <paramref name="Weissweg"/>
    /// (0 bis 100) und die Größe in Pixeln (0 = die des Bildes).
    /// </summary>
    public sealed record Bearbeitung(Ausschnitt? Ausschnitt, string Farbe, int Toenung, int Weissweg,
        double Breite = 0, double Hoehe = 0)
    {
        /// <summary>Ändert die Bearbeitung überhaupt etwas am Bild?</summary>
        public bool Noetig => Ausschnitt is { Aktiv: true } || Toenung > 0 && Rgb(Farbe) is not null
            || Weissweg > 0 || Breite >= 1 && Hoehe >= 1;

        /// <summary>Dieselbe Bearbeitung für eine Größe in Pixeln (das Seitenverhältnis der Kachel).</summary>
        public Bearbeitung Fuer(double breite, double hoehe) => this with
        {
            Breite = Math.Round(Math.Clamp(double.IsFinite(breite) ? breite : 0, 0, GroessteSeite)),
            Hoehe = Math.Round(Math.Clamp(double.IsFinite(hoehe) ? hoehe : 0, 0, GroessteSeite)),
        };

        /// <summary>
        /// Eine Kennung, die jede Bearbeitung von jeder anderen unterscheidet — für Lager und Cache.
        /// </summary>
        public string Kennung() => Noetig ? "?" + Abfrage() : string.Empty;

        /// <summary>Die Bearbeitung als Abfrage einer Rahmen-Anschrift (ohne „?“).</summary>
        public string Abfrage()
        {
            var teile = new List<string>();
            if (Ausschnitt is { Aktiv: true } a) teile.Add("schnitt=" + a.Kennung());
            if (Toenung > 0 && Rgb(Farbe) is { } f)
                teile.Add($"farbe={f.R:X2}{f.G:X2}{f.B:X2}&toenung={Math.Clamp(Toenung, 0, 100)}");
            if (Weissweg > 0) teile.Add("weiss=" + Math.Clamp(Weissweg, 0, 100));
            if (Breite >= 1 && Hoehe >= 1)
                teile.Add(FormattableString.Invariant($"b={Math.Round(Breite)}&h={Math.Round(Hoehe)}"));
            return string.Join('&', teile);
        }

        /// <summary>Die Bearbeitung aus der Abfrage einer Rahmen-Anschrift; ohne Angaben keine.</summary>
        public static Bearbeitung AusAbfrage(string? abfrage)
        {
            var werte = System.Web.HttpUtility.ParseQueryString(abfrage ?? string.Empty);
            int Ganz(string name, int max) =>
                int.TryParse(werte[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) ? Math.Clamp(z, 0, max) : 0;
            return new Bearbeitung(Ausschnitt.AusKennung(werte["schnitt"]), werte["farbe"] ?? string.Empty,
                Ganz("toenung", 100), Ganz("weiss", 100), Ganz("b", GroessteSeite), Ganz("h", GroessteSeite));
        }

        /// <summary>Die Bearbeitung einer Ebene; ohne eigene Farbe tönt der Akzent des Designs.</summary>
        public static Bearbeitung Fuer(Ebene e, string akzent)
            => new(e.Ausschnitt, e.Farbe.Trim().Length > 0 ? e.Farbe : akzent, e.Toenung, e.Weissweg);

        /// <summary>Die Bearbeitung eines Rahmens um einen Baustein, getönt im Akzent des Designs.</summary>
        public static Bearbeitung Fuer(Bausteinrahmen r, string akzent)
            => new(r.Ausschnitt, akzent, r.Toenung, r.Weissweg);
    }

    /// <summary>Eine Farbe „#RRGGBB“ oder „RRGGBB“; sonst null.</summary>
    private static Color? Rgb(string? farbe)
    {
        var f = (farbe ?? string.Empty).Trim().TrimStart('#');
        return f.Length == 6 && int.TryParse(f, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
            ? Color.FromArgb(n >> 16 & 255, n >> 8 & 255, n & 255)
            : null;
    }

    /// <summary>Lässt sich die Datei als Bild lesen?</summary>
    public static bool Lesbar(string datei)
    {
        try
        {
            using var strom = new MemoryStream(File.ReadAllBytes(datei));
            using var bild = Image.FromStream(strom);
            return bild.Width > 0 && bild.Height > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Das bearbeitete Bild als PNG.</summary>
    public static byte[] Bearbeiten(byte[] png, Bearbeitung was)
    {
        using var strom = new MemoryStream(png);
        using var quelle = Image.FromStream(strom);
        // Ohne verlangte Größe bleibt das Bild, wie es ist — nur ein übergroßes wird verkleinert.
        var faktor = Math.Min(1.0, (double)GroessteSeite / Math.Max(quelle.Width, quelle.Height));
        int breite = was.Breite >= 1 && was.Hoehe >= 1 ? (int)Math.Min(was.Breite, GroessteSeite) : Math.Max(1, (int)Math.Round(quelle.Width * faktor));
        int hoehe = was.Breite >= 1 && was.Hoehe >= 1 ? (int)Math.Min(was.Hoehe, GroessteSeite) : Math.Max(1, (int)Math.Round(quelle.Height * faktor));
        using var bild = new Bitmap(breite, hoehe, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var rand = new ImageAttributes();
            rand.SetWrapMode(WrapMode.TileFlipXY);   // keine halbdurchsichtigen Säume am Bildrand
            g.DrawImage(quelle, new Rectangle(0, 0, breite, hoehe), 0, 0, quelle.Width, quelle.Height, GraphicsUnit.Pixel, rand);
        }

        var flaeche = new Rectangle(0, 0, breite, hoehe);
        var daten = bild.LockBits(flaeche, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var punkte = new byte[daten.Stride * hoehe];
            Marshal.Copy(daten.Scan0, punkte, 0, punkte.Length);
            Punkte(punkte, daten.Stride, breite, hoehe, was);
            Marshal.Copy(punkte, 0, daten.Scan0, punkte.Length);
        }
        finally { bild.UnlockBits(daten); }

        using var aus = new MemoryStream();
        bild.Save(aus, ImageFormat.Png);
        return aus.ToArray();
    }

    /// <summary>Freistellen, Weißweg und Tönung auf den Punkten (BGRA).</summary>
    private static void Punkte(byte[] p, int zeile, int breite, int hoehe, Bearbeitung was)
    {
        // Die freigestellte Mitte: innerhalb der Ränder durchsichtig, über die Kante weich auslaufend.
        var schnitt = was.Ausschnitt is { Aktiv: true } a ? a.Begrenzt() : null;
        double links = 0, rechts = 0, oben = 0, unten = 0, kanteX = 0, kanteY = 0;
        if (schnitt is not null)
        {
            links = breite * schnitt.Links / 100;
            rechts = breite * (100 - schnitt.Rechts) / 100;
            oben = hoehe * schnitt.Oben / 100;
            unten = hoehe * (100 - schnitt.Unten) / 100;
            kanteX = breite * schnitt.Kante / 100;
            kanteY = hoehe * schnitt.Kante / 100;
        }
        // Weißweg: was heller als die Schwelle ist, wird durchsichtig; darunter ein weicher Übergang.
        var weiss = Math.Clamp(was.Weissweg, 0, 100);
        double schwelle = 255 - 1.6 * weiss, uebergang = 24;
        var farbe = was.Toenung > 0 ? Rgb(was.Farbe) : null;
        double toenung = Math.Clamp(was.Toenung, 0, 100) / 100.0;

        for (var y = 0; y < hoehe; y++)
        {
            for (var x = 0; x < breite; x++)
            {
                var i = y * zeile + x * 4;
                double b = p[i], g = p[i + 1], r = p[i + 2], alpha = p[i + 3];
                if (schnitt is not null && x >= links && x < rechts && y >= oben && y < unten)
                {
                    // Abstand zur Schnittkante, gemessen in Kantenbreiten: 0 am Rand, 1 ganz drinnen.
                    var tief = Math.Min(
                        kanteX > 0 ? Math.Min(x - links, rechts - x) / kanteX : 1,
                        kanteY > 0 ? Math.Min(y - oben, unten - y) / kanteY : 1);
                    alpha *= 1 - Math.Clamp(tief, 0, 1);
                }
                if (weiss > 0)
                {
                    var hell = Math.Min(r, Math.Min(g, b));
                    if (hell >= schwelle) alpha = 0;
                    else if (hell > schwelle - uebergang) alpha *= (schwelle - hell) / uebergang;
                }
                if (farbe is { } f)
                {
                    // Getönt wird über die Helligkeit, damit Licht und Schatten bleiben.
                    var licht = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
                    r += (f.R * licht - r) * toenung;
                    g += (f.G * licht - g) * toenung;
                    b += (f.B * licht - b) * toenung;
                }
                p[i] = (byte)Math.Clamp(Math.Round(b), 0, 255);
                p[i + 1] = (byte)Math.Clamp(Math.Round(g), 0, 255);
                p[i + 2] = (byte)Math.Clamp(Math.Round(r), 0, 255);
                p[i + 3] = (byte)Math.Clamp(Math.Round(alpha), 0, 255);
            }
        }
    }
}
