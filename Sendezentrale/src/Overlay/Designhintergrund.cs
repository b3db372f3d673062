using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sendezentrale.Settings;
using Sendezentrale.Streams;

namespace Sendezentrale.Overlay;

/// <summary>Die Hintergründe eines Designs — nur die Tonspur-Besonderheiten und der Spielstand; Szenen und Elemente trägt das Design selbst.</summary>
public sealed class Designhintergrund
{
    /// <summary>Die TeamCoach-Quelle: eine Internetseite wie sonst der Player.</summary>
    public const string TeamCoachquelle = "TeamCoach";

    /// <summary>Die TeamCoach-Seite auf dem eigenen Rechner.</summary>
    public const string TeamCoachAdresse = "http://localhost:8397/stimme.html";

    public bool SpielFuellen { get; set; } = false;

    // Null = die Vorgabe aus den Einstellungen (Haus); ein eigener Wert schlägt sie
    public bool? DiscordTon { get; set; }
    /// <summary>
    /// A per-design value wins; null falls through to the house setting, so false here can mute
    /// Discord even when the settings enable it.
    /// </summary>
    public bool DiscordAn(Einstellungen e) => DiscordTon ?? e.DiscordTonImStream;
    public bool? TeamCoachTon { get; set; }
    public bool TeamCoachAn(Einstellungen e) => TeamCoachTon ?? e.TeamCoachTonImStream;
    [JsonIgnore]
    public string DiscordquelleWirksam => Discordquelle.Trim().Length > 0
        ? Discordquelle.Trim()
        : "Discord";

    // Die Kamera als Prozent einer 1920-Breite
    public int KameraProzent { get; set; }

    // Die gemessene Kameragröße in Pixeln
    public int KameraBreite { get; set; }
    public int KameraHoehe { get; set; }

    // Die Drehung der Kamera
    public int KameraDrehung { get; set; } = 0;

    // Was vom Kamerabild abgeschnitten wird
    public int KameraSchnittLinks { get; set; } = 0;
    public int KameraSchnittRechts { get; set; } = 0;
    public int KameraSchnittOben { get; set; } = 0;
    public int KameraSchnittUnten { get; set; } = 0;

    /// <summary>Was von der Kamera nach dem Schnitt stehen bleibt.</summary>
    [JsonIgnore]
    public (double breit, double hoch) KameraSichtbar => (
        Math.Max(0, KameraBreite - KameraSchnittLinks - KameraSchnittRechts),
        Math.Max(0, KameraHoehe - KameraSchnittOben - KameraSchnittUnten));

    /// <summary>Ob die Kamera nach Schnitt und Drehung hochkant steht.</summary>
    public bool KameraHochkant
    {
        get
        {
            var (breit, hoch) = KameraSichtbar;
            var (b, h) = Kameraplatz.Umriss(breit, hoch, KameraDrehung);
            // A zero-width outline never counts as upright, even when its height is positive.
            return b > 0 && h > b;
        }
    }
    public int LeinwandBreite { get; set; }
    public int LeinwandHoehe { get; set; }
    public bool KameramassTaugt => KameraBreite >= KameraMindestmass
        && KameraHoehe >= KameraMindestmass;

    /// <summary>
    /// KameramassTaugt and Kamerarahmen both use this 16-pixel floor.
    /// </summary>
    public const int KameraMindestmass = 16;

    /// <summary>Die Zahl die der Platz hergibt — Breite über den Bildausschnitt hin zur 1920-Breite des Zeichners, auf ganze Prozent.</summary>
    public int KameraProzentFuer(double rahmenBreite)
    {
        // Zero means "no usable number", both for a too-small measured camera and for an unknown
        // canvas or empty frame.
        if (!KameramassTaugt || LeinwandBreite <= 0 || rahmenBreite <= 0) return 0;
        // Der Schnittausschnitt bestimmt die Breite, das Kippen das Mass — Zahl und Rahmen rechnen dieselbe Grundfläche
        var (breit, hoch) = KameraSichtbar;
        var kipp = Kameraplatz.Umriss(breit, hoch, KameraDrehung).Breite;
        // A crop that eats the whole width leaves zero, and dividing by it would give infinity, so
        // 0 is returned instead.
        if (kipp <= 0) return 0;
        // Worked example: a 1280-wide canvas makes 1920/1280 = 1.5 draw pixels per canvas pixel; a
        // 640-wide camera in a 480-wide frame gives 480 / (640 × 1.5) × 100 = 50. The result is
        // clamped to 1–400 before rounding, so a tiny or huge frame never yields 0 or a runaway
        // percentage.
        return (int)Math.Round(Math.Clamp(rahmenBreite / (kipp * (1920.0 / LeinwandBreite)) * 100, 1, 400));
    }

    /// <summary>Der Kamerarahmen in Zeichenpixeln — nach der Kamerazahl, sonst eine Tafel mit 420 an der längeren Seite.</summary>
    public (double breit, double hoch) Kamerarahmen()
    {
        var (breit, hoch) = KameraSichtbar;
        var (plusB, plusH) = Kameraplatz.Umriss(breit, hoch, KameraDrehung);
        // The check uses the rotated outline after cropping, so an over-cropped camera falls back
        // to a fixed 16:9-like tablet even if the measured size passes KameramassTaugt.
        if (plusB < KameraMindestmass || plusH < KameraMindestmass)
            return (420, 236);
        if (KameraProzent > 0 && LeinwandBreite > 0)
        {
            // Same scale as KameraProzentFuer, run the other way: with a 1280 canvas and 50
            // percent the factor is 1.5 × 0.5 = 0.75, so a 640×360 camera draws as 480×270.
            var faktor = 1920.0 / LeinwandBreite * KameraProzent / 100;
            var b = Math.Round(plusB * faktor);
            var h = Math.Round(plusH * faktor);
            // Below 8 pixels on a side the scaled frame is dropped in favour of the 420 tablet.
            if (b >= 8 && h >= 8) return (b, h);
        }
        // The longer side gets 420 and the other keeps the aspect ratio: 360×640 gives 236×420.
        return plusH > plusB ? (Math.Round(420.0 * plusB / plusH), 420) : (420, Math.Round(420.0 * plusH / plusB));
    }

    [JsonIgnore]
    public string StartbildquelleWirksam =>
        Startbildquelle.Trim().Length > 0 ? Startbildquelle.Trim() : "Startbild";

    [JsonIgnore]
    public string OverlayquelleWirksam =>
        Overlayquelle.Trim().Length > 0 ? Overlayquelle.Trim() : "Overlay";

    /// <summary>Ein Streamstil aus dem Stil, mit dem Designnamen und den wirksamen Quellen für Startbild und Overlay.</summary>
    public Streamstil MitStil(Stil s, string designname) => new()
    {
        Name = s.Name, Quellenkennung = s.Quellenkennung, Overlaydesign = designname,
        Startvideo = s.Startvideo, Startschlussbild = s.Startschlussbild,
        Pausenvideo = s.Pausenvideo, Endvideo = s.Endvideo, Endschlussbild = s.Endschlussbild,
        Startmusik = s.Startmusik, Pausenmusik = s.Pausenmusik, Endmusik = s.Endmusik, Musikpegel = s.Musikpegel,
        Bildstil = s.Bildstil, Referenzbild = s.Referenzbild, Bildanweisung = s.Bildanweisung,
        Startbildquelle = StartbildquelleWirksam, Overlayquelle = OverlayquelleWirksam
    };

    public List<Stil> Stile { get; set; } = new();

    /// <summary>Kopie mit eigener Stil-Liste.</summary>
    public Designhintergrund Kopie()
    {
        // MemberwiseClone shares reference members, so the style list is rebuilt to keep edits on
        // the copy from reaching the original.
        var kopie = (Designhintergrund)MemberwiseClone();
        kopie.Stile = Stile.Select(s => s.Kopie()).ToList();
        return kopie;
    }

    /// <summary>
    /// These fields stay serialisable only so old design files can be read and migrated; their
    /// defaults fill in for files that lack them.
    /// </summary>
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Bildszene { get; set; } = "Thumbnail";

    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public int BildSekunden { get; set; } = 5;
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Startszene { get; set; } = "Stream startet bald";
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Introszene { get; set; } = string.Empty;
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public int IntroSekunden { get; set; } = 15;
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Liveszene { get; set; } = "Live Stream";
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Pausenszene { get; set; } = "Kurze Pause";
    [Altfeld, Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")] public string Endszene { get; set; } = "Danke";

    public string Spielquellenart { get; set; } = "game_capture";
    public string Spielfenster { get; set; } = string.Empty;
    public bool SpieltonMit { get; set; } = true;
    public string Spielquelle { get; set; } = string.Empty;
    public string Discordquelle { get; set; } = string.Empty;
    public string Discordfenster { get; set; } = string.Empty;
    public string Startbildquelle { get; set; } = string.Empty;
    public string Overlayquelle { get; set; } = string.Empty;
}
