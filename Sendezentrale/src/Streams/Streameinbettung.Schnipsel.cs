using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Sendezentrale.Streams;

/// <summary>
/// Die Streams-Einbettung: ein Skript samt Webkomponent-Element
/// `<sendezentrale-streams>`, das den Sendeplan in eine fremde Seite einbindet.
/// </summary>
public static partial class Streameinbettung
{
    /// <summary>
    /// Ermittelt den Veröffentlichungsweg aus den Einstellungen. Eine unbekannte
    /// Angabe fällt auf Webspace zurück, wenn ein Webserver eingetragen ist,
    /// sonst auf den Baukasten.
    /// </summary>
    public static string Weg(Sendezentrale.Settings.Einstellungen e)
    {
        // Null and surrounding whitespace count as an unknown route, so they fall through to the
        // web server check below.
        var gewaehlt = (e.WebWeg ?? string.Empty).Trim().ToLowerInvariant();
        if (gewaehlt == WegWebspace || gewaehlt == WegBaukasten) return gewaehlt;
        // A blank web server means there is nowhere to upload files, so the Baukasten is used
        // instead.
        return string.IsNullOrWhiteSpace(e.WebServer) ? WegBaukasten : WegWebspace;
    }

    /// <summary>
    /// Lässt nur Farbwerte der Form <c>#RGB</c> oder <c>#RRGGBB</c> zu und gibt sie
    /// in Großbuchstaben zurück; jeder andere Wert ergibt <c>null</c>.
    /// </summary>
    public static string? Farbe(string? wert)
    {
        var sauber = (wert ?? string.Empty).Trim();
        // The regex is anchored at both ends, so "#FFF " (after trimming) or "#FFFF" gives null;
        // only lengths 3 and 6 pass.
        if (!Regex.IsMatch(sauber, @"^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$")) return null;
        return sauber.ToUpperInvariant();
    }

    /// <summary>
    /// Adresse des iCalendar-Plans einer Twitch-Nummer.
    /// </summary>
    public static string TwitchKalender(string broadcasterId)
        => "https://api.twitch.tv/helix/schedule/icalendar?broadcaster_id=" +
           Uri.EscapeDataString((broadcasterId ?? string.Empty).Trim());

    /// <summary>
    /// Prüft, ob die Angabe eine Twitch-Nummer aus 1 bis 20 Ziffern ist.
    /// </summary>
    public static bool IstTwitchKennung(string? id)
        => !string.IsNullOrWhiteSpace(id) && Regex.IsMatch(id.Trim(), @"^[0-9]{1,20}$");

    /// <summary>
    /// Die Abo-Adresse für den Kalender: im Baukasten der Twitch-Kalender (sofern
    /// eine gültige Nummer vorliegt), sonst die ICS-Datei unter der Basisadresse.
    /// Ohne verwertbare Angabe leer.
    /// </summary>
    public static string Aboadresse(string weg, string? webAdresse, string? twitchId)
        => weg == WegBaukasten
            ? (IstTwitchKennung(twitchId) ? TwitchKalender(twitchId!) : string.Empty)
            : (Basis(webAdresse) is var b && b != "/" ? b + "streams.ics" : string.Empty);

    /// <summary>
    /// Feste Skriptadresse für den Baukasten, mit der Skriptfassung als Versionsangabe.
    /// </summary>
    public static string Produktadresse
        => "https://sendezentrale-kalender.example/sendezentrale/kalender/streams-kalender.js?v=" + Skriptfassung;

    /// <summary>
    /// Der Schnipsel für eine Webspace-Veröffentlichung mit der Vorgabeauswahl
    /// und der angegebenen Anzahl.
    /// </summary>
    public static string Schnipsel(string basis, int anzahl = 3)
        => Schnipsel(WegWebspace, basis, string.Empty, Streameinbettung.Wahl.Vorgabe with { Anzahl = anzahl }, "");

    /// <summary>
    /// Der Schnipsel: ein <c>defer</c>-Skript und das Element mit den Attributen der
    /// Auswahl. Attribute, die der Vorgabe entsprechen, entfallen; die Anzahl steht immer da.
    /// Im Baukasten kommen die feste Skriptadresse sowie die Attribute <c>twitch</c>
    /// und – bei einer http(s)-Adresse – <c>kanal</c> hinzu.
    /// </summary>
    public static string Schnipsel(string weg, string basis, string twitchId, Streameinbettung.Wahl wahl, string kanal = "")
    {
        var skript = weg == WegBaukasten ? Produktadresse : Basis(basis) + Dateiname;
        var attribute = new StringBuilder();
        if (wahl.AnsichtSicher != AnsichtPlan) attribute.Append($" ansicht=\"{wahl.AnsichtSicher}\"");
        // The count is always written, even when it matches the default, so the element never
        // falls back to a count the script chooses for itself.
        attribute.Append($" anzahl=\"{wahl.AnzahlSicher}\"");
        if (wahl.DesignSicher != Karten) attribute.Append($" design=\"{wahl.DesignSicher}\"");
        if (wahl.ModusSicher != Auto) attribute.Append($" modus=\"{wahl.ModusSicher}\"");
        if (wahl.AkzentSicher.Length > 0) attribute.Append($" akzent=\"{wahl.AkzentSicher}\"");

        if (weg == WegBaukasten)
        {
            // The twitch attribute is always present in the Baukasten route; an id that fails the
            // 1–20 digit check is written as an empty value instead of being dropped.
            attribute.Append($" twitch=\"{(IstTwitchKennung(twitchId) ? twitchId.Trim() : string.Empty)}\"");
            var kanalSauber = (kanal ?? string.Empty).Trim();
            // Only absolute http or https addresses are accepted as kanal, and the value is
            // HTML-encoded because it goes into an attribute unchanged.
            if (Regex.IsMatch(kanalSauber, @"^https?://", RegexOptions.IgnoreCase))
                attribute.Append($" kanal=\"{WebUtility.HtmlEncode(kanalSauber)}\"");
        }
        // The script address is HTML-encoded because it may carry a query string; for example
        // "?v=" followed by the script version contains characters that belong in an attribute
        // only when encoded.
        return $"<script src=\"{WebUtility.HtmlEncode(skript)}\" defer>" +
               $"</script>\n<{Element}{attribute}></{Element}>";
    }

    /// <summary>
    /// Macht JSON für die Einbettung in ein Skript sicher: <c>&lt;/</c> wird
    /// maskiert, ebenso die Zeilen- und Absatztrennzeichen U+2028/U+2029.
    /// </summary>
    private static string Skriptsicher(string json)
        => json.Replace("</", "<\\/", StringComparison.Ordinal)
               .Replace("\u2028", "\\u2028", StringComparison.Ordinal)
               .Replace("\u2029", "\\u2029", StringComparison.Ordinal);

    /// <summary>
    /// Normalisiert die Basisadresse: leer ergibt <c>/</c>, ohne Schema und ohne
    /// führenden Schrägstrich wird <c>https://</c> vorangestellt, und das Ergebnis
    /// endet immer mit einem Schrägstrich.
    /// </summary>
    public static string Basis(string? basis)
    {
        var b = (basis ?? string.Empty).Trim();
        // An empty base yields "/", which Aboadresse treats as no usable address.
        if (b.Length == 0) return "/";
        if (!b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !b.StartsWith('/')) b = "https://" + b;
        return b.EndsWith('/') ? b : b + "/";
    }

    /// <summary>Baut die Einbettung ohne Planungsdaten.</summary>
    public static string Bauen(IEnumerable<Streamtermin> termine, DateTime jetzt, string basis, Auftritt auftritt)
        => Bauen(termine, jetzt, basis, auftritt, null, null);

    /// <summary>Baut die Einbettung aus den Plandaten von <see cref="Streamplan.AlsJson"/>.</summary>
    public static string Bauen(IEnumerable<Streamtermin> termine, DateTime jetzt, string basis,
        Auftritt auftritt, Planung.Planungsdaten? planung, Func<Planung.Serie, object?>? tabellen = null)
        => BauenAusDaten(Streamplan.AlsJson(termine, jetzt, auftritt, planung, tabellen, false, null), basis);
}
