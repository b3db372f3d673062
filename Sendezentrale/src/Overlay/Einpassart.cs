using System;

namespace Sendezentrale.Overlay;

/// <summary>
/// Einpassart eines Elements: Ganz zeigen passt den Umriss ein — Platz bleibt frei —, Zone füllen beschneidet.
/// </summary>
public static class Einpassart
{
    public const string Ganz = "ganz";
    public const string Fuellen = "fuellen";

    public static readonly (string Kennung, string Anzeige)[] Arten =
        [(Ganz, "Ganz zeigen"), (Fuellen, "Zone füllen")];

    /// <summary>Mitte und die vier Ränder — „links" etc. meint <i>woran der sichtbare Ausschnitt haftet</i>, nicht wohin der Rest fällt.</summary>
    public static readonly (string Kennung, string Anzeige)[] Ausschnitte =
        [(Mitte, "Mitte"), (Links, "links"), (Rechts, "rechts"), (Oben, "oben"), (Unten, "unten")];

    public const string Mitte = "mitte";
    public const string Links = "links";
    public const string Rechts = "rechts";
    public const string Oben = "oben";
    public const string Unten = "unten";

    public const int ZoomMindestens = 100;
    public const int ZoomHoechstens = 400;
    /// <summary>
    /// Only these element types take a fit mode.
    /// </summary>
    public static bool Gilt(string typ) => typ is "spiel" or "kamera" or "video";

    /// <summary>Das Element füllt das Feld restlos und schneidet den Rest ab; ohne Einstellung füllen Spiel und Kamera.</summary>
    public static bool FuelltFeld(Overlaydesign d, Designelement el) => el.Einpassen switch
    {
        Fuellen => true,
        Ganz => false,
        _ => el.Typ is "spiel" or "kamera"
    };

    /// <summary>Auf welchem Sollwert innerhalb des Feldes das Element seitlich liegt — <c>(0…1, 0…1)</c>.</summary>
    public static (double X, double Y) Verteilung(Designelement el) => (el.Ausschnittlage ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Links => (0.0, 0.5),
        Rechts => (1.0, 0.5),
        Oben => (0.5, 0.0),
        Unten => (0.5, 1.0),
        _ => (0.5, 0.5)
    };

    /// <summary>Ausrichtung: 0 Mitte, 1 links, 2 rechts, 4 oben, 8 unten.</summary>
    public static int Boundsausrichtung(Designelement el) => (el.Ausschnittlage ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Links => 1,
        Rechts => 2,
        Oben => 4,
        Unten => 8,
        _ => 0
    };

    /// <summary>
    /// Zoom is limited to the camera; other types always report the minimum.
    /// </summary>
    public static bool ZoomGilt(string typ) => typ == "kamera";

    public static int Zoom(Designelement el) =>
        ZoomGilt(el.Typ) ? Math.Clamp(el.Zoom <= 0 ? ZoomMindestens : el.Zoom, ZoomMindestens, ZoomHoechstens) : ZoomMindestens;

    /// <summary>Skalierung und beschnittene Pixel je Seite — eine Quelle für Anzeige und Aufnahme.</summary>
    public static (double Skalierung, double Links, double Oben) Einpassung(double umrissBreite, double umrissHoehe, double feldBreite, double feldHoehe, bool fuellen, double zoom = 1)
    {
        // Any non-positive size returns a neutral result, avoiding division by zero.
        if (umrissBreite <= 0 || umrissHoehe <= 0 || feldBreite <= 0 || feldHoehe <= 0) return (1, 0, 0);
        // Fill takes the larger ratio so the field is covered; whole takes the smaller so the
        // outline fits. Outline 1920×1080 in 400×400: fill 0.370, whole 0.208.
        var basis = fuellen ? Math.Max(feldBreite / umrissBreite, feldHoehe / umrissHoehe) : Math.Min(feldBreite / umrissBreite, feldHoehe / umrissHoehe);
        // Zoom below 1 or non-finite is ignored so zoom never shrinks; the result is bounded to
        // 0.01–20.
        var s = Math.Clamp(basis * Math.Max(1, double.IsFinite(zoom) ? zoom : 1), 0.01, 20);
        // Crop is the overflow in source pixels, both sides together: 1920 × 0.370 − 400 = 311 px,
        // /0.370 ≈ 840 source px.
        return (s, Math.Max(0, umrissBreite * s - feldBreite) / s, Math.Max(0, umrissHoehe * s - feldHoehe) / s);
    }

    /// <summary>Die Einpassart, die für das Element gilt — <see cref="Fuellen"/> oder <see cref="Ganz"/>, auch ohne eigene Einstellung.</summary>
    public static string GemerkterWert(Overlaydesign d, Designelement el) => FuelltFeld(d, el) ? Fuellen : Ganz;

    /// <summary>Merkt die Einpassart am Element; beim Spiel füllt der Hintergrund mit.</summary>
    public static void Merken(Overlaydesign d, Designelement el, string? art)
    {
        // Only the two listed kinds are stored; anything else leaves the element as it is.
        if (art is not (Ganz or Fuellen)) return;
        el.Einpassen = art;
        if (el.Typ == "spiel") d.Hintergrund.SpielFuellen = art == Fuellen;
    }

    /// <summary>Merkt den Zoom am Element, begrenzt auf <see cref="ZoomMindestens"/> bis <see cref="ZoomHoechstens"/>.</summary>
    public static void ZoomMerken(Designelement el, int zoom) => el.Zoom = Math.Clamp(zoom, ZoomMindestens, ZoomHoechstens);

    /// <summary>Merkt die Ausschnittlage am Element; die Mitte steht als leerer Text.</summary>
    public static void AusschnittMerken(Designelement el, string? lage) =>
        el.Ausschnittlage = lage is null || lage == Mitte ? string.Empty : lage;

    public static string Text(Overlaydesign d, Designelement el)
    {
        // Zooming crops even in whole mode, so the crop anchor is shown whenever either applies.
        var geschnitten = FuelltFeld(d, el) || Zoom(el) > ZoomMindestens;
        var text = FuelltFeld(d, el) ? Sendezentrale.Sprachen.Sprache.T("füllt") : Sendezentrale.Sprachen.Sprache.T("ganz gezeigt");
        if (Zoom(el) > ZoomMindestens) text += Sendezentrale.Sprachen.Sprache.T(", Zoom {0} %", Zoom(el));
        // Centre (0) is not mentioned; only an edge anchor adds text.
        if (geschnitten && Boundsausrichtung(el) != 0) text += Sendezentrale.Sprachen.Sprache.T(", Ausschnitt {0}", Sendezentrale.Sprachen.Sprache.T((el.Ausschnittlage ?? string.Empty).Trim().ToLowerInvariant()));
        return text;
    }
}
