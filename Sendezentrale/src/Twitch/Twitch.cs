using System.Net;
using Sendezentrale.Streams;

namespace Sendezentrale.Twitch;

/// <summary>Ein Fehler bei Twitch — mit dem HTTP-Status der Antwort.</summary>
public sealed class TwitchFehler(HttpStatusCode status, string meldung) : Exception(meldung)
{
    /// <summary>
    /// This keeps the HTTP status of the failed response so callers can react to it, not just to
    /// the message.
    /// </summary>
    public HttpStatusCode Status { get; } = status;
}

/// <summary>Ein aufgelöster Twitch-Kanal.</summary>
public sealed record Kanaltreffer(string Login, string Name, string Spiel, bool Live, string Bild);

/// <summary>
/// Twitchs Zeitplan-Block. Vier Antworten (Schalter ⚙ Kanäle «Twitch-Zeitplan»):
/// <list type="bullet">
///   <item><description><b>Automatisch</b> (Voreinstellung „”): nach dem Status des Kanals —
///     Affiliate/Partner oder unbekannt = einzelne Termine, sonst nur die wiederkehrenden Wochentermine;</description></item>
///   <item><description><b>Ja</b>: erzwungen — einzelne Termine (an einem Nicht-Affiliate scheitert
///     der Versuch, die zutreffende Meldung steht im Ergebnis);</description></item>
///   <item><description><b>Nein</b>: nur die wiederkehrenden Wochentermine aus Wochenplan und Serien, keine
///     einzelnen Termine — die Erlaubnis, die ein Nicht-Affiliate hat;</description></item>
///   <item><description><b>Aus</b>: nichts.</description></item>
/// </list>
/// </summary>
public static class Twitchzeitplan
{
    /// <summary>
    /// The empty string is the automatic choice, so a setting that was never filled in behaves as
    /// Automatisch.
    /// </summary>
    public const string Automatisch = "";
    public const string Ja = "ja";
    public const string Nein = "nein";
    public const string Aus = "aus";

    /// <summary>
    /// Trimming and lower-casing let stored values such as " Ja " or "NEIN" match the constants.
    /// Anything unrecognised, including blank, falls to the Automatisch branch.
    /// </summary>
    private static string Wahl(Sendezentrale.Settings.Einstellungen e) => e.TwitchZeitplan.Trim().ToLowerInvariant();

    /// <summary>
    /// A missing channel type counts as affiliate, so automatic mode tries single appointments
    /// rather than dropping them unseen.
    /// </summary>
    private static bool AffiliateOderUnbekannt(Sendezentrale.Settings.Einstellungen e)
        => e.TwitchKanalart is null || e.TwitchKanalart is "affiliate" or "partner";

    /// <summary>Ob einzelne Termine in den Zeitplan gehören (sonst nur die wiederkehrenden Wochentermine).</summary>
    public static bool An(Sendezentrale.Settings.Einstellungen e) => Wahl(e) switch
    {
        Ja => true,
        Nein or Aus => false,
        _ => AffiliateOderUnbekannt(e), // Automatisch
    };

    /// <summary>Ob die wiederkehrenden Wochentermine (der Wochenplan + fremde Serien) in Betracht kommen.</summary>
    public static bool Wiederkehrend(Sendezentrale.Settings.Einstellungen e) => Wahl(e) switch
    {
        Nein => true,
        Ja or Aus => false,
        _ => !AffiliateOderUnbekannt(e), // Automatisch
    };

    /// <summary>
    /// Warum einzelne Termine ausgesiebt werden (sonst „”) — im Ergebnis des Versuchs, damit kein Termin
    /// stillschweigend im Nichts verschwindet.
    /// </summary>
    public static string Warum(Sendezentrale.Settings.Einstellungen e)
    {
        // The reason is empty exactly when single appointments are taken, so a non-empty result
        // always means they were filtered out.
        if (An(e)) return "";
        // Ja never gets here because An is true for it. The default arm covers Automatisch with a
        // channel known not to be affiliate or partner.
        return Wahl(e) switch
        {
            Aus => "Twitch-Zeitplan ist aus (⚙ Kanäle → «Twitch-Zeitplan»).",
            Nein => "Einzelne Termine gehen nicht in den Twitch-Zeitplan (kein Affiliate) — Wochenplan und "
                    + "Serien stehen dort als wiederkehrende Wochentermine.",
            _ => "Einzelne Termine übersprungen — der Kanal ist kein Affiliate; Twitch nimmt ohne Affiliate nur "
                 + "wiederkehrende Wochentermine (Wochenplan, Serien).",
        };
    }

    /// <summary>Die vier Antworten — Kennung + Anzeige.</summary>
    public static IReadOnlyList<Sendezentrale.Einrichtung.Auswahloption> Optionen { get; } =
    [
        new(Automatisch, "Automatisch — nach dem Status des Kanals"),
        new(Ja, "Ja — Affiliate oder Partner: einzelne Termine"),
        new(Nein, "Nein — kein Affiliate: nur wiederkehrende Wochentermine"),
        new(Aus, "Aus — nichts in den Twitch-Zeitplan"),
    ];
}

/// <summary>
/// Ein Segmentwunsch für den Twitch-Zeitplan — Beginn, Dauer, Titel, Spiel und ob der Termin abgesagt ist.
/// </summary>
public sealed record Segmentwunsch(DateTime Beginn, int DauerMinuten, string Titel, string? Spiel, bool Abgesagt)
{
    /// <summary>Twitchs oberer Titelwert — längere Titel werden gekappt.</summary>
    public const int TitelHoechstens = 140;

    /// <summary>Die unterste Dauer in Minuten — kürzere Termine werden angehoben.</summary>
    public const int DauerMindestens = 30;

    /// <summary>Twitchs obere Dauergrenze in Minuten — längere Termine werden geklemmt.</summary>
    public const int DauerHoechstens = 1380;

    /// <summary>Die IANA-Zeitzone der Termine.</summary>
    public const string Zeitzone = "Europe/Zurich";

    /// <summary>Aus einem Termin — der Partner wird im Titel festgehalten, bewusst vor dem Kappen.</summary>
    public static Segmentwunsch Aus(Streamtermin t)
    {
        // A blank title becomes "Stream", so the segment never goes out untitled.
        var titel = t.Titel.Trim();
        if (titel.Length == 0) titel = "Stream";
        // The partner is added before capping, so the 140 limit applies to the combined title
        // rather than the bare one.
        titel = Partner.TitelMit(titel, t.MitDabei, TitelHoechstens);
        // 140 ist Twitchs oberer Titelwert — darüber wird gekappt.
        if (titel.Length > TitelHoechstens) titel = titel[..(TitelHoechstens - 1)].TrimEnd() + "…";
        // Die Dauer wird zwischen 30 und 1380 Minuten geklemmt.
        int dauer = Math.Clamp(t.DauerMinuten, DauerMindestens, DauerHoechstens);
        // Beginn and Abgesagt pass through unchanged. Only title, duration and game are
        // normalised, and the game is only trimmed.
        return new Segmentwunsch(t.Beginn, dauer, titel, t.Spiel.Trim(), t.Abgesagt);
    }

    /// <summary>Beginn als UTC-Stempel.</summary>
    public string BeginnUtc => new DateTimeOffset(Beginn).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
