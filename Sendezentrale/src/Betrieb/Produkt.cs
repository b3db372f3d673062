namespace Sendezentrale.Betrieb;

/// <summary>
/// Die Webadressen der Sendezentrale. <b>Nur hier</b>, damit eine &#196;nderung nicht in jeder
/// Seite n&#246;tig ist.
/// </summary>
public static class Produkt
{
    /// <summary>Die Produktseite.</summary>
    public const string Seite = "https://hersteller.example/sendezentrale/";

    /// <summary>Die Videoseite zur Sendezentrale.</summary>
    public static string Videoseite => VideoBasis + "#sendezentrale";

    /// <summary>Ein einzelnes Video auf der Videoseite.</summary>
    public static string Video(string datei) => VideoBasis + "#sendezentrale-" + datei;

    /// <summary>Die Kaufseite.</summary>
    public const string Kaufseite = "https://hersteller.example/sendezentrale/#kauf";

    /// <summary>Das Kalenderskript.</summary>
    public const string Kalenderskript = "https://hersteller.example/sendezentrale/kalender/streams-kalender.js";

    /// <summary>Die Datei, aus der die neueste Fassung gelesen wird.</summary>
    public const string VersionUrl = "https://hersteller.example/sendezentrale/version.json";

    /// <summary>
    /// Read on every access, so switching language switches the video links without a restart.
    /// </summary>
    static string VideoBasis => Sendezentrale.Sprachen.Sprache.IstEnglisch
        ? "https://hersteller.example/en/videos/"
        : "https://hersteller.example/videos/";
}
