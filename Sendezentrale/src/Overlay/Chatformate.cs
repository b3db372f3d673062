using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Maße des Chat-Kastens, wie lange Zeilen stehen bleiben und wie
/// viele es werden dürfen.
/// </summary>
public static class Chatformate
{
    /// <summary>Was einfach so ist: der hohe Kasten, 380 breit.</summary>
    public static readonly Bildformat Vorgabe = new(380, 520);

    /// <summary>Die gängigen Kastengrößen: vier hohe und drei quere.</summary>
    public static readonly IReadOnlyList<(Bildformat Wert, string Hinweis)> Gelaeufige =
    [
        (new Bildformat(320, 420), "hoch, klein"),
        (new Bildformat(380, 520), "hoch"),
        (new Bildformat(420, 720), "hoch, gross"),
        (new Bildformat(480, 960), "hoch, Seite"),
        (new Bildformat(600, 240), "quer, klein"),
        (new Bildformat(720, 300), "quer"),
        (new Bildformat(960, 360), "quer, gross"),
    ];

    /// <summary>
    /// Without a matching entry, the default tuple has a null Hinweis and only the size is shown. A
    /// size not in the list still displays, just without a hint.
    /// </summary>
    public static string Anzeige(Bildformat f)
    {
        var g = Gelaeufige.FirstOrDefault(g => g.Wert == f);
        return g.Hinweis is { Length: > 0 } ? $"{f} ({Sprache.T(g.Hinweis)})" : f.ToString();
    }

    /// <summary>
    /// Unreadable input becomes Vorgabe (380×520) rather than an error, so the stored value is
    /// always a valid size string.
    /// </summary>
    public static string Normieren(string eingabe) =>
        Bildformat.Lesen(eingabe) is { } f ? f.ToString() : Vorgabe.ToString();

    /// <summary>
    /// Nach wie vielen Sekunden eine Zeile ausgeblendet wird. Die Null
    /// heißt nie: dann schieben neue Zeilen die alten hinaus.
    /// </summary>
    public static readonly IReadOnlyList<(int Sekunden, string Beschrieb)> Ausblenden =
    [
        (0, "nie — neue schieben alte hinaus"),
        (15, "nach 15 Sekunden"),
        (30, "nach 30 Sekunden"),
        (60, "nach 1 Minute"),
        (120, "nach 2 Minuten"),
        (300, "nach 5 Minuten"),
    ];

    /// <summary>Wie viele Zeilen der Kasten zeigen darf, als feste Auswahl.</summary>
    public static readonly IReadOnlyList<int> Zeilen = [4, 6, 8, 10, 12, 15, 20];
}
