using Sendezentrale.Settings;
using Sendezentrale.Twitch;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Entfernt die Zugangsdaten eines anderen Anbieters, bevor eine Anbindung
/// neu eingerichtet wird.
/// </summary>
public static class Kanaltrennung
{
    /// <summary>
    /// Vergisst die eingetragenen YouTube-Kanäle und gibt ihre Anzahl zurück.
    /// </summary>
    public static int YouTube(Einstellungen e)
    {
        // The count is taken before Clear, so the caller learns how many channels were dropped; an
        // empty list returns zero.
        int anzahl = e.YouTubeKonten.Count;
        e.YouTubeKonten.Clear();

        e.YouTubeVorgabe = string.Empty;
        e.YouTubeZugangGeschuetzt = string.Empty;
        e.YouTubeErneuerungGeschuetzt = string.Empty;

        e.YouTubeKanal = string.Empty;
        e.YouTubeKanalId = string.Empty;

        e.YouTubeClientId = string.Empty;
        e.YouTubeGeheimnisGeschuetzt = string.Empty;
        // The secret is recorded as deliberately cleared, so an empty value here is marked as
        // intended rather than merely unset.
        e.BewusstGeleert.Add(nameof(Einstellungen.YouTubeGeheimnisGeschuetzt));

        return anzahl;
    }

    /// <summary>
    /// Meldet die gespeicherte Twitch-Sitzung ab und vergisst die eingetragene
    /// Client-ID.
    /// </summary>
    public static void Twitch(Einstellungen e)
    {
        // Signing out goes through the Twitch service before the client ID is blanked.
        new Twitchdienst(e, null).Abmelden();
        e.TwitchClientId = string.Empty;
    }
}
