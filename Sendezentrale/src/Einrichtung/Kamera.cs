using System.Collections.Generic;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Eine Kamera mit dem Namen, unter dem man sie auswählt, und ihrem Videoformat.
/// </summary>
public sealed class Kamera
{
    public string Name { get; set; } = string.Empty;

    /// <summary>0 heißt: nicht eingestellt. Getrennt nach Breite und Höhe.</summary>
    public int Breite { get; set; }

    public int Hoehe { get; set; }

    /// <summary>
    /// Both sides must be positive. If only one is set, there is no format.
    /// </summary>
    public Bildformat? Format => Breite > 0 && Hoehe > 0 ? new Bildformat(Breite, Hoehe) : null;

    /// <summary>
    /// Square or unset sizes count as landscape, so (0, 0) gives false.
    /// </summary>
    public bool Hochkant => Hoehe > Breite;

    public string Formattext
    {
        get
        {
            return Format is { } f ? $"{f.Breite}×{f.Hoehe}" : string.Empty;
        }
    }

    public void FormatSetzen(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Breite = 0;
            Hoehe = 0;
            return;
        }

        // × ist das, was der Listenkasten anbietet; man darf es aber auch als kleines x eintragen.
        if (Bildformat.Lesen(text.Replace('×', 'x')) is not { } f)
        {
            // Text that cannot be read leaves the current width and height unchanged, while empty
            // text clears them.
            return;
        }

        Breite = f.Breite;
        Hoehe = f.Hoehe;
    }

    /// <summary>
    /// Auflösungen mit den üblichen Seitenverhältnissen, erst quer, dann hoch.
    /// </summary>
    public static IReadOnlyList<Auswahloption> Formate => Bauen();

    /// <summary>
    /// This builds a new list and new translated labels on every read of Formate.
    /// </summary>
    private static IReadOnlyList<Auswahloption> Bauen()
    {
        (int b, int h, string art)[] quer =
        [
            (3840, 2160, "4K"),
            (2560, 1440, "1440p"),
            (1920, 1080, "1080p"),
            (1280, 720, "720p"),
            (1024, 768, "4:3"),
            (960, 540, "540p"),
            (640, 480, "4:3, klein"),
        ];
        var liste = new List<Auswahloption>();
        foreach ((int b, int h, string art) in quer)
        {
            // The value uses a plain x, as FormatSetzen accepts, and only the label shows ×.
            liste.Add(new Auswahloption($"{b}x{h}", Sprache.T("{0}×{1} (quer, {2})", b, h, Sprache.T(art))));
        }
        foreach ((int b, int h, string art) in quer)
        {
            // Portrait reuses the landscape table with the sides swapped, so 1920×1080 becomes the
            // value "1080x1920".
            liste.Add(new Auswahloption($"{h}x{b}", Sprache.T("{0}×{1} (hoch, {2})", h, b, Sprache.T(art))));
        }
        return liste;
    }
}
