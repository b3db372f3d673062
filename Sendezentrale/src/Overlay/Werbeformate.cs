using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Einrichtung;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Bildmaße, die die Werbung hat: eine Vorgabe und eine Auswahl
/// gängiger Formate. Was eingetragen wird, wird auf ein gültiges Maß
/// gebracht.
/// </summary>
public static class Werbeformate
{
    /// <summary>Was einfach so ist: der Kasten des Twitch-Panels.</summary>
    public static readonly Bildformat Vorgabe = new(320, 300);

    /// <summary>
    /// Die gängigen Formate zur Auswahl: quer, quadratisch und hoch, jeweils
    /// mit einem Hinweis für die Anzeige.
    /// </summary>
    public static readonly IReadOnlyList<(Bildformat Wert, string Hinweis)> Gelaeufige =
    [
        (new Bildformat(320, 300), "quer, Twitch-Panel"),
        (new Bildformat(640, 600), "quer, Twitch-Panel gross"),
        (new Bildformat(400, 300), "quer 4:3"),
        (new Bildformat(320, 180), "quer 16:9"),
        (new Bildformat(480, 270), "quer 16:9"),
        (new Bildformat(640, 360), "quer 16:9 gross"),
        (new Bildformat(300, 300), "quadratisch"),
        (new Bildformat(400, 400), "quadratisch gross"),
        (new Bildformat(300, 400), "hoch 3:4"),
        (new Bildformat(180, 320), "hoch 9:16"),
        (new Bildformat(270, 480), "hoch 9:16"),
        (new Bildformat(360, 640), "hoch 9:16 gross"),
    ];

    /// <summary>
    /// When no listed format matches, FirstOrDefault returns a default tuple whose Hinweis is null,
    /// so the pattern fails and only the bare size is shown. Hints are translated at display time,
    /// not stored translated.
    /// </summary>
    public static string Anzeige(Bildformat f)
    {
        var g = Gelaeufige.FirstOrDefault(g => g.Wert == f);
        return g.Hinweis is { Length: > 0 } ? $"{f} ({Sprachen.Sprache.T(g.Hinweis)})" : f.ToString();
    }

    /// <summary>
    /// Input that Bildformat.Lesen cannot read falls back to Vorgabe (320×300). Either way the
    /// result is the canonical string form, so stored values always parse again.
    /// </summary>
    public static string Normieren(string eingabe) =>
        Bildformat.Lesen(eingabe) is { } f ? f.ToString() : Vorgabe.ToString();
}
