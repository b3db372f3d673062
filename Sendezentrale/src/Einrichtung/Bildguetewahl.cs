using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Welcher Videocodec für ein Bild? Wählbar ist nur, was angeboten wird; ohne Angebot gilt H.264.
/// </summary>
public static class Bildguetewahl
{
    /// <summary>Liest eine Kennung ("av1", "hevc"/"h265", sonst H.264) als Codec.</summary>
    public static Videocodec AusKennung(string kennung) =>
        kennung.Trim().ToLowerInvariant() switch
        {
            "av1" => Videocodec.Av1,
            "hevc" or "h265" => Videocodec.Hevc,
            _ => Videocodec.H264,
        };

    /// <summary>
    /// Any codec other than Hevc and Av1 maps to "h264", so this covers exactly the three cases.
    /// </summary>
    public static string Kennung(Videocodec codec) => codec switch
    {
        Videocodec.Hevc => "hevc",
        Videocodec.Av1 => "av1",
        _ => "h264",
    };

    /// <summary>
    /// Unknown or empty text counts as invalid here, whereas AusKennung would still read it as
    /// H.264.
    /// </summary>
    public static bool Gueltig(string kennung) =>
        kennung.Trim().ToLowerInvariant() is "av1" or "hevc" or "h265" or "h264";

    /// <summary>
    /// Reihenfolge: gemerkte Kennung → Protokoll → Sitzung; der erste unterstützte Kandidat
    /// gewinnt, sonst der erste angebotene Codec.
    /// </summary>
    public static Videocodec Waehlen(
        string? gemerkt,
        Videocodec? ausProtokoll,
        Videocodec? sitzung,
        IReadOnlyList<Videocodec> angeboten)
    {
        // An empty offer is treated as H.264 only, so the final fallback never indexes an empty
        // list.
        IReadOnlyList<Videocodec> unterstuetzt = angeboten.Count > 0 ? angeboten : new[] { Videocodec.H264 };
        // A saved entry is checked before it is read, so an unknown string drops out instead of
        // becoming H.264 by default.
        Videocodec?[] kandidaten = { Gueltig(gemerkt ?? "") ? AusKennung(gemerkt!) : null, ausProtokoll, sitzung };
        foreach (Videocodec? k in kandidaten)
        {
            // A candidate the device does not offer is skipped, even when it was saved.
            if (k is { } codec && unterstuetzt.Contains(codec))
            {
                return codec;
            }
        }

        return unterstuetzt[0];
    }
}
