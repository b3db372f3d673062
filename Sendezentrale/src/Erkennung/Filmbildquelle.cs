namespace Sendezentrale.Erkennung;

using Sendezentrale.Highlights;

/// <summary>Bilder aus der Aufnahme (TKI-275, TKI-403): jedes Bild wird mit
/// ffmpeg aus der Aufnahmedatei ausgeschnitten.</summary>
public sealed class Filmbildquelle(string ffmpeg, string aufnahme, string arbeitsordner) : IKibildquelle
{
    private string _ffmpeg = ffmpeg;
    private string _aufnahme = aufnahme;
    private string _arbeitsordner = arbeitsordner;

    private int _nummer;

    public async Task<Kibild?> BildAsync(double sekunde, Filmabtastung.Feedzone bereich, int breite,
        CancellationToken abbruch)
    {
        // Rotates through 50 file names, ki-00 to ki-49, so the work folder never holds more than
        // 50 frames; a file is overwritten once 50 newer requests have been made.
        string ziel = Path.Combine(_arbeitsordner, $"ki-{Interlocked.Increment(ref _nummer) % 50:D2}.jpg");
        string datei;
        try
        {
            datei = await Filmabtastung.AusschnittAsync(_ffmpeg, _aufnahme,
                sekunde, bereich, ziel, breite, bereich is not null, abbruch);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        if (datei.Length == 0) return null;
        byte[] inhalt = await File.ReadAllBytesAsync(datei, abbruch);
        (var breit, var hoch) = Groesse(datei);
        return new Kibild(inhalt, breit, hoch);
    }

    public static (int Breite, int Hoehe) Groesse(string datei)
    {
        try
        {
            using var bild = System.Drawing.Image.FromFile(datei);
            return (bild.Width, bild.Height);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }
}
