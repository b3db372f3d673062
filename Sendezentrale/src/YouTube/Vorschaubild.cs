using System.Drawing;
using System.Drawing.Imaging;

namespace Sendezentrale.YouTube;

/// <summary>
/// Das Vorschaubild als JPEG, höchstens 1280 × 720 groß; kleinere Bilder bleiben in ihrer Größe.
/// </summary>
public static class Vorschaubild
{
    /// <summary>Eingepasst statt zugeschnitten — das Seitenverhältnis bleibt.</summary>
    public static string AlsJpeg(string quelle, string ziel, int breite = 1280, int hoehe = 720)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ziel) ?? ".");
        using var original = Image.FromFile(quelle);
        // The factor is capped at 1, so images are only shrunk, never enlarged. Example: 1920×1080
        // gives 0.667 and becomes 1280×720.
        double faktor = Math.Min(1.0, Math.Min((double)breite / original.Width, (double)hoehe / original.Height));
        using var klein = new Bitmap(original, (int)Math.Round(original.Width * faktor), (int)Math.Round(original.Height * faktor));
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using var parameter = new EncoderParameters(1);
        parameter.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
        klein.Save(ziel, codec, parameter);
        return ziel;
    }

    /// <summary>Die größte Dateigröße eines Vorschaubilds: 2 MB.</summary>
    public const long Hoechstens = 2_097_152;

    /// <summary>
    /// Ein JPEG oder PNG bis 2 MB wird unverändert zurückgegeben. Alles andere wird auf höchstens
    /// 1280 × 720 verkleinert und als JPEG gespeichert: Qualität 90, je Schritt 10 hinunter bis 50,
    /// bis die Datei unter die Grenze passt. Rückgabe ist die Datei zum Hochladen.
    /// </summary>
    public static string FuerYouTube(string quelle, string zielordner)
    {
        var datei = new FileInfo(quelle);
        // Other formats are always converted, even when small; JPEG and PNG only above 2 MB.
        bool umwandeln = datei.Extension.ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png")
                         || datei.Length > Hoechstens;
        if (!umwandeln) return quelle;

        Directory.CreateDirectory(zielordner);
        string ziel = Path.Combine(zielordner, Path.GetFileNameWithoutExtension(quelle) + "_youtube.jpg");
        using var original = Image.FromFile(quelle);
        // Same fit as AlsJpeg, but with the bounds fixed at 1280×720.
        double faktor = Math.Min(1.0, Math.Min(1280 / (double)original.Width, 720 / (double)original.Height));
        using var klein = new Bitmap(original, (int)Math.Round(original.Width * faktor), (int)Math.Round(original.Height * faktor));
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");

        // Tries 90, 80, 70, 60, 50; if even 50 is too large, that last file is still returned,
        // above the limit.
        for (long qualitaet = 90; qualitaet >= 50; qualitaet -= 10)
        {
            using var parameter = new EncoderParameters(1);
            parameter.Param[0] = new EncoderParameter(Encoder.Quality, qualitaet);
            // Each pass overwrites the same target file, so only the last attempt is kept.
            klein.Save(ziel, codec, parameter);
            if (new FileInfo(ziel).Length <= Hoechstens) break;
        }
        return ziel;
    }
}
