using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace Sendezentrale.Planung;

/// <summary>
/// Eventbilder für die E-Reihe nach den Richtlinien Kapitel 8.
/// Ablage der Ausgangsbilder im gepflegten Verzeichnis „Eventbilder“ neben der
/// Planungsdatei (Richtlinien 8.3); in der Planungszeile steht nur der Dateiname
/// (Richtlinien 8.2). Die Bilder müssen in Selleno vorliegen (Richtlinien 8.4),
/// darum werden hochgeladene Bilder hier auf eine für Selleno passende Kantenlänge
/// verkleinert. Der langen Seite liegende Fotos richtet der EXIF-Eintrag vorher auf
/// (Richtlinien 8.5). Tabelle, Einzanzeige und der Kalender des Splitscreens zeigen
/// die Eventbilder an (Richtlinien 8.1).
/// </summary>
public static class Eventbilder
{
    /// <summary>Ordner der Eventbilder neben der Planungsdatei (Richtlinien 8.3).</summary>
    public const string Ordnername = "Eventbilder";

    /// <summary>
    /// Kantenlänge der langen Seite, auf die ein hochgeladenes Bild verkleinert wird.
    /// Selleno braucht die Eventbilder in einem für seine Darstellung passenden Format
    /// (Richtlinien 8.4). 1920 Pixel sind für die folgende Ausgabe ausreichend und halten
    /// die Bilddateien klein.
    /// </summary>
    public const int LangeSeite = 1920;

    /// <summary>JPEG-Qualität der verkleinerten Eventbilder.</summary>
    public const long Qualitaet = 85;

    /// <summary>
    /// EXIF-Feld der Bildausrichtung (Eigenschaftsnummer 0x0112). <see cref="Image"/>
    /// wertet es nicht aus, deshalb wird die Drehung beim Schreiben eingebacken.
    /// </summary>
    private const int ExifAusrichtung = 274;

    /// <summary>
    /// Fläche des Splitscreens, in die ein Kalenderbild eingepasst wird.
    /// </summary>
    public const int KalenderBreite = 1280;
    public const int KalenderHoehe = 720;

    /// <summary>
    /// Dateiname des Kalenderbildes aus dem Splitscreen-Kalender (Einstellungen.SplitscreenKalender);
    /// am Ablageziel hängt FreierName eine Zählung an, wenn zum Event schon ein andres so
    /// heißt.
    /// </summary>
    public const string Kalendername = "kalenderbild";

    /// <summary>Ordner der Eventbilder zu einer Planungsdatei.</summary>
    public static string Ordner(string planungsdatei) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(planungsdatei)) ?? ".", Ordnername);

    /// <summary>
    /// Ordner der Eventbilder zu einem Event: je Event ein eigener Unterordner; die
    /// Kennung wird dafür selleno-sicher gemacht (Richtlinien 8.2).
    /// Auch der Kalender des Splitscreens liegt hier (Einstellungen.SplitscreenKalender).
    /// </summary>
    public static string Eventordner(string wurzel, string eventkennung) =>
        Path.Combine(wurzel, Sicher(eventkennung));

    /// <summary>
    /// Vollständiger Pfad eines Eventbildes: Eventordner plus Dateiname. Die
    /// Planungszeile enthält nur den Dateinamen, die Ablage liegt im Eventordner (8.2–8.3).
    /// </summary>
    public static string Pfad(string wurzel, string eventkennung, Eventbild bild) =>
        Path.Combine(Eventordner(wurzel, eventkennung), Path.GetFileName(bild.Datei ?? string.Empty));

    /// <summary>Ist das Eventbild im Ordner der Eventbilder vorhanden?</summary>
    public static bool Vorhanden(string wurzel, string eventkennung, Eventbild bild) =>
        !string.IsNullOrWhiteSpace(bild.Datei) && File.Exists(Pfad(wurzel, eventkennung, bild));

    /// <summary>
    /// Zielmaße für die Verkleinerung: die längere Seite wird höchstens
    /// <paramref name="lang"/> Pixel lang, das Seitenverhältnis bleibt. Bilder, deren
    /// längere Seite schon darunter liegt, behalten ihre Maße.
    /// </summary>
    public static (int Breite, int Hoehe) Zielgroesse(int breite, int hoehe, int lang = LangeSeite)
    {
        // For zero or negative sizes, scaling is skipped and each dimension is raised to at least
        // 1.
        if (breite <= 0 || hoehe <= 0) return (Math.Max(breite, 1), Math.Max(hoehe, 1));
        // The factor is capped at 1.0, so smaller images are never enlarged. Example: 4000×3000
        // with 1920 gives 0.48 and 1920×1440.
        double faktor = Math.Min(1.0, (double)lang / Math.Max(breite, hoehe));
        // Rounding can make an extreme strip 0 pixels thin; Max keeps it at 1, since a Bitmap
        // needs positive dimensions.
        return (Math.Max(1, (int)Math.Round(breite * faktor)), Math.Max(1, (int)Math.Round(hoehe * faktor)));
    }

    /// <summary>
    /// Legt ein hochgeladenes Bild im Eventordner ab: die Kantenlänge liegt bei höchstens
    /// <see cref="LangeSeite"/> Pixeln, die EXIF-Rotation ist eingebacken, gespeichert wird
    /// als JPEG, und der Name ist dateisystem- und selleno-sicher. Gibt den Dateinamen
    /// zurück. Wirft, wenn das Format nicht lesbar ist — der Aufrufer meldet das.
    /// </summary>
    public static string Ablegen(string quelle, string eventordner, string? name = null)
    {
        Directory.CreateDirectory(eventordner);
        // The name is reserved before writing; on failure no name is returned and the caller gets
        // the exception.
        string datei = FreierName(eventordner, name ?? Path.GetFileNameWithoutExtension(quelle));
        var ziel = Path.Combine(eventordner, datei);
        try
        {
            Verkleinern(quelle, ziel);
        }
        catch
        {
            // Eine angefangene Datei würde das Verzeichnis sonst verstopfen.
            try { if (File.Exists(ziel)) File.Delete(ziel); } catch (IOException) { }
            // The original exception is rethrown unchanged; only IOException during cleanup is
            // swallowed, so other cleanup errors would replace it.
            throw;
        }
        return datei;
    }

    // ------------------------------------------------ Kalenderbild des Splitscreens

    /// <summary>
    /// Pfad des Kalenderbildes eines Events (Einstellungen.SplitscreenKalender) im
    /// Eventordner; leer, wenn das Event kein Kalenderbild hat.
    /// </summary>
    public static string Kalenderbild(string wurzel, Planevent e)
    {
        if (string.IsNullOrWhiteSpace(e.Bild)) return string.Empty;
        // e.Bild holds only a file name; any directory part is dropped in Pfad through
        // GetFileName.
        return Pfad(wurzel, e.Kennung, new Eventbild { Datei = e.Bild });
    }

    /// <summary>Ist das Kalenderbild im Eventordner vorhanden (Datei existiert)?</summary>
    public static bool HatKalenderbild(string wurzel, Planevent e)
    {
        var pfad = Kalenderbild(wurzel, e);
        return pfad.Length > 0 && File.Exists(pfad);
    }

    /// <summary>
    /// Passt Breite und Höhe unter Wahrung des Seitenverhältnisses in eine Fläche ein;
    /// skaliert nur herunter, nie hinauf.
    /// </summary>
    public static (int Breite, int Hoehe) Einpassen(int breite, int hoehe,
        int maxBreite = KalenderBreite, int maxHoehe = KalenderHoehe)
    {
        if (breite <= 0 || hoehe <= 0) return (Math.Max(breite, 1), Math.Max(hoehe, 1));
        // The tighter of the two ratios wins, so both sides fit. Example: 1920×1440 gives
        // min(0.667, 0.5) = 0.5 and 960×720.
        double faktor = Math.Min(1.0, Math.Min((double)maxBreite / breite, (double)maxHoehe / hoehe));
        return (Math.Max(1, (int)Math.Round(breite * faktor)), Math.Max(1, (int)Math.Round(hoehe * faktor)));
    }

    /// <summary>
    /// Legt ein Kalenderbild für den Splitscreen im Eventordner ab: EXIF-Rotation eingebacken,
    /// in die Fläche <see cref="KalenderBreite"/> × <see cref="KalenderHoehe"/> eingepasst
    /// (Einstellungen.SplitscreenKalender) und als JPEG gespeichert. Gibt den freien
    /// Dateinamen zurück (<c>FreierName</c>).
    /// </summary>
    public static string KalenderbildAblegen(string quelle, string eventordner, string? name = null)
    {
        Directory.CreateDirectory(eventordner);
        // The default name "kalenderbild" is passed through Sicher like any other wish, and gets a
        // count if it is already taken.
        string datei = FreierName(eventordner, name ?? Kalendername);
        var ziel = Path.Combine(eventordner, datei);
        try
        {
            // Same quality as uploads, but the Einpassen limit applies to the 1280×720 area, not
            // the long side.
            Schreiben(quelle, ziel, (b, h) => Einpassen(b, h), Qualitaet);
        }
        catch
        {
            // Eine angefangene Datei würde das Verzeichnis sonst verstopfen.
            try { if (File.Exists(ziel)) File.Delete(ziel); } catch (IOException) { }
            throw;
        }
        return datei;
    }

    /// <summary>
    /// Verkleinert ein Bild auf die <see cref="LangeSeite"/> (Seitenverhältnis bleibt),
    /// backt die EXIF-Rotation ein und schreibt es als JPEG. Gibt die neuen Maße zurück.
    /// </summary>
    public static (int Breite, int Hoehe) Verkleinern(string quelle, string ziel, int lang = LangeSeite, long qualitaet = Qualitaet) =>
        Schreiben(quelle, ziel, (b, h) => Zielgroesse(b, h, lang), qualitaet);

    /// <summary>
    /// Shared by both storage paths: only the size rule differs. Steps run in a fixed order: open,
    /// rotate from EXIF, compute target size from the rotated dimensions, redraw, encode. Measuring
    /// before rotating would swap width and height for portrait photos shot with orientation 6 or
    /// 8.
    /// </summary>
    private static (int Breite, int Hoehe) Schreiben(string quelle, string ziel,
        Func<int, int, (int Breite, int Hoehe)> groesse, long qualitaet)
    {
        // Der Strom muss offen bleiben, solange das Bild benutzt wird.
        using var strom = new FileStream(quelle, FileMode.Open, FileAccess.Read, FileShare.Read);
        // validateImageData makes unreadable or unsupported formats throw here, before any target
        // file is written; the caller's catch then removes the reserved name's file if one
        // appeared.
        using var bild = Image.FromStream(strom, useEmbeddedColorManagement: true, validateImageData: true);

        // Orientation must be read before any drawing; Image itself ignores the tag.
        var drehung = Drehung(Ausrichtung(bild));
        // RotateFlip changes Width and Height in place, so the size callback below sees the
        // upright dimensions. Example: a 4000×3000 frame tagged 6 becomes 3000×4000 and is scaled
        // to 1440×1920.
        if (drehung != RotateFlipType.RotateNoneFlipNone) bild.RotateFlip(drehung);

        var (breite, hoehe) = groesse(bild.Width, bild.Height);

        // Drawing into a fresh 24-bit bitmap drops alpha and all source metadata, including the
        // orientation tag, so the saved JPEG is not rotated a second time by viewers.
        using var rand = new Bitmap(breite, hoehe, PixelFormat.Format24bppRgb);
        // Einheitliche Bildschirmauflösung für das Eventbild.
        rand.SetResolution(96, 96);
        using (var grafik = Graphics.FromImage(rand))
        {
            // Must come before DrawImage: transparent areas would otherwise turn black when
            // written as 24-bit JPEG.
            grafik.Clear(Color.White);                         // transparente PNG-Ränder
            grafik.CompositingQuality = CompositingQuality.HighQuality;
            grafik.InterpolationMode = InterpolationMode.HighQualityBicubic;
            grafik.SmoothingMode = SmoothingMode.HighQuality;
            grafik.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var attribute = new ImageAttributes();
            // TileFlipXY mirrors edge pixels during bicubic sampling, so the outermost row and
            // column do not blend with a dark border.
            attribute.SetWrapMode(WrapMode.TileFlipXY);        // keine Ränder um Kanten
            grafik.DrawImage(bild, new Rectangle(0, 0, breite, hoehe),
                0, 0, bild.Width, bild.Height, GraphicsUnit.Pixel, attribute);
        }

        // The target directory is created again here because Verkleinern can also be called
        // directly with any target path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel)) ?? ".");
        // First throws if the platform offers no JPEG encoder; that exception propagates to the
        // caller like a read error.
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using var parameter = new EncoderParameters(1);
        // Quality is clamped to 1–100, so an out-of-range argument still yields a valid encoder
        // parameter.
        parameter.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Math.Clamp(qualitaet, 1, 100));
        rand.Save(ziel, jpeg, parameter);
        return (breite, hoehe);
    }

    /// <summary>
    /// EXIF-Ausrichtung des Bildes (Tag 274); fehlt der Eintrag oder ist er
    /// nicht auslesbar, gilt die Standardlage (1) — „keine Drehung“.
    /// </summary>
    public static int Ausrichtung(Image bild)
    {
        // Checking the ID list first avoids GetPropertyItem throwing for images that carry no
        // orientation entry.
        if (!bild.PropertyIdList.Contains(ExifAusrichtung)) return 1;
        try
        {
            var wert = bild.GetPropertyItem(ExifAusrichtung)?.Value;
            // EXIF stores orientation as a 16-bit value; the byte order is taken as the
            // platform's, which matches the usual little-endian data. Any value outside 2–8 later
            // maps to no rotation.
            if (wert is { Length: >= 2 }) return BitConverter.ToUInt16(wert, 0);
            if (wert is { Length: 1 }) return wert[0];
            return 1;
        }
        catch (ArgumentException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Ausrichtungswert EXIF → Gdiplus-Drehung, die das Bild in Anzeigelage bringt.
    /// </summary>
    public static RotateFlipType Drehung(int ausrichtung) => ausrichtung switch
    {
        2 => RotateFlipType.RotateNoneFlipX,
        3 => RotateFlipType.Rotate180FlipNone,
        4 => RotateFlipType.Rotate180FlipX,
        5 => RotateFlipType.Rotate90FlipX,
        6 => RotateFlipType.Rotate90FlipNone,
        7 => RotateFlipType.Rotate270FlipX,
        8 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
    };

    /// <summary>Dateiendungen der wählbaren Bildformate.</summary>
    public static readonly string[] Endungen =
        [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic"];

    /// <summary>
    /// Freier Dateiname im Eventordner: Wunsch, falls frei — sonst "Wunsch-2", "Wunsch-3", …
    /// </summary>
    public static string FreierName(string ordner, string wunsch)
    {
        var basis = Sicher(wunsch);
        var name = basis + ".jpg";
        // Counting starts at 2, so the sequence is name.jpg, name-2.jpg, name-3.jpg. Checking and
        // writing are separate steps, so two simultaneous uploads with the same wish can pick the
        // same name.
        for (int n = 2; File.Exists(Path.Combine(ordner, name)); n++)
            name = basis + "-" + n.ToString(CultureInfo.InvariantCulture) + ".jpg";
        return name;
    }

    /// <summary>
    /// Macht einen Text für Datei- und Ordnernamen selleno-sicher: Umlaut zu a/o/u plus e,
    /// <c>ß</c> zu <c>ss</c>, sonst bleiben nur a-z, 0-9, <c>_</c> und <c>-</c>; eine Folge
    /// anderer Zeichen wird zu einem Bindestrich, Bindestriche am Anfang und Ende entfallen,
    /// höchstens 60 Zeichen, leer nimmt <c>bild</c>.
    /// </summary>
    private static string Sicher(string text)
    {
        var auspraegung = new StringBuilder();
        // Lowercasing happens before the switch, so Ä, Ö and Ü also reach the umlaut cases.
        foreach (var zeichen in (text ?? string.Empty).Trim().ToLowerInvariant())
        {
            switch (zeichen)
            {
                case 'a' or 'b' or 'c' or 'd' or 'e' or 'f' or 'g' or 'h' or 'i' or 'j' or 'k'
                    or 'l' or 'm' or 'n' or 'o' or 'p' or 'q' or 'r' or 's' or 't' or 'u' or 'v'
                    or 'w' or 'x' or 'y' or 'z' or '0' or '1' or '2' or '3' or '4' or '5' or '6'
                    or '7' or '8' or '9' or '_' or '-':
                    auspraegung.Append(zeichen);
                    break;
                case 'ä': auspraegung.Append("ae"); break;
                case 'ö': auspraegung.Append("oe"); break;
                case 'ü': auspraegung.Append("ue"); break;
                case 'ß': auspraegung.Append("ss"); break;
                default:
                    // A run of disallowed characters becomes one hyphen; at the start nothing is
                    // appended. Example: "Finale: Köln!" gives "finale-koeln-", and the trailing
                    // hyphen is removed below.
                    if (auspraegung.Length > 0 && auspraegung[^1] != '-') auspraegung.Append('-');
                    break;
            }
        }
        // Hyphens typed by the user at either end are removed too, not only those produced by
        // replacement.
        var raw = auspraegung.ToString().Trim('-');
        // Cutting to 60 may end on a hyphen, so it is trimmed again; the result can be shorter
        // than 60.
        if (raw.Length > 60) raw = raw[..60].Trim('-');
        // Input that is empty, whitespace, or made only of disallowed characters falls back to
        // "bild", so a folder or file name is never empty.
        return raw.Length > 0 ? raw : "bild";
    }
}
