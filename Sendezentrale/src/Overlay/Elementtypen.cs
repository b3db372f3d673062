namespace Sendezentrale.Overlay;

/// <summary>
/// Welche Arten von Elementen es gibt, mit ihrem Anzeigenamen.
/// </summary>
public static class Elementtypen
{
    public const string Spiel = "spiel";
    public const string Kamera = "kamera";
    public const string Bild = "bild";
    public const string Text = "text";
    public const string Rahmen = "rahmen";
    public const string Form = "form";
    public const string Video = "video";
    public const string Logo = "logo";
    public const string Sozial = "sozial";
    public const string Chat = "chat";
    public const string Laufband = "laufband";
    public const string Titelleiste = "titelleiste";
    public const string Paneel = "paneel";
    public const string Countdown = "countdown";
    public const string Werbung = "werbung";
    public const string Streckeninfo = "streckeninfo";
    public const string Fremd = "fremd";
    public const string LikeAbo = "likeabo";
    public const string MitDabei = "mitdabei";

    /// <summary>Die Arten mit ihrem Anzeigenamen.</summary>
    public static readonly (string Typ, string Anzeige)[] Alle =
    [
        (Spiel, "Bildquelle"), (Kamera, "Kamera"), (Titelleiste, "Titelleiste"), (Text, "Text"),
        (Bild, "Bild"), (Rahmen, "Rahmen"), (Form, "Form"), (Video, "Video"), (Logo, "Logo"),
        (Sozial, "Sozial-Zeile"), (Chat, "Chat"), (Laufband, "Laufband"), (Paneel, "Seitenpaneel"),
        (Countdown, "Countdown"), (Werbung, "Werbung"), (Streckeninfo, "Streckeninfo"),
        (Fremd, "Fremdes Overlay"), (LikeAbo, "Like & Abo"), (MitDabei, "Mit dabei"),
    ];

    /// <summary>
    /// Der Anzeigename einer Art. Unbekannte bleiben unverändert stehen.
    /// </summary>
    public static string Text_(string? typ)
        => Alle.FirstOrDefault(t => t.Typ.Equals((typ ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Anzeige
           ?? typ ?? string.Empty;

    /// <summary>
    /// Uses the same trimmed, case-insensitive comparison as Text_.
    /// </summary>
    public static bool Bekannt(string? typ)
        => Alle.Any(t => t.Typ.Equals((typ ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ob die Art eine Datei braucht: Bild, Rahmen, Logo und Video.
    /// </summary>
    public static bool BrauchtDatei(string? typ)
    {
        // These checks trim and lowercase, so " BILD " counts as Bild.
        var t = (typ ?? string.Empty).Trim().ToLowerInvariant();
        return t == Bild || t == Rahmen || t == Logo || t == Video;
    }

    /// <summary>
    /// Ob die Art eine Aufnahmequelle braucht: Bildquelle und Kamera.
    /// </summary>
    public static bool BrauchtQuelle(string? typ)
    {
        var t = (typ ?? string.Empty).Trim().ToLowerInvariant();
        return t == Spiel || t == Kamera;
    }

    /// <summary>
    /// Ob das Element nur auf Ansage erscheint: Werbung und Streckeninfo.
    /// </summary>
    public static bool NurAufAnsage(string? typ)
    {
        var t = (typ ?? string.Empty).Trim().ToLowerInvariant();
        return t == Werbung || t == Streckeninfo;
    }
}
