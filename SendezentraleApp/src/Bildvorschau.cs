/*
 * Reads the image file into memory and, when the given Bearbeitung reports Noetig, first passes
 * the bytes through Rahmenbild.Bearbeiten. It then decodes the result into a frozen BitmapImage,
 * returning null if any step throws.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Sendezentrale.Overlay;

namespace Sendezentrale.App;

/// <summary>Lädt ein Bild für die Vorschau, auf Wunsch bearbeitet und verkleinert,
/// damit Ordner voller Bilder nichts ausbremsen.</summary>
public static class Bildvorschau
{
    public static BitmapImage? Laden(
        string datei, Rahmenbild.Bearbeitung? was, int maxBreite = 0)
    {
        try
        {
            var daten = File.ReadAllBytes(datei);
            if (was is { Noetig: true })
                daten = Rahmenbild.Bearbeiten(daten, was);
            var bild = new BitmapImage();
            bild.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the image no longer depends on
            // the MemoryStream.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.StreamSource = new MemoryStream(daten);
            // Zero or less keeps the full width; any positive value decodes at that width.
            if (maxBreite > 0) bild.DecodePixelWidth = maxBreite;
            bild.EndInit();
            bild.Freeze();
            return bild;
        }
        catch { return null; }
    }
}
