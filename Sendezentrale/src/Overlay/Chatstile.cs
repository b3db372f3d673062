using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Wie der Chat dargestellt wird: die wählbaren Stile und die CSS-Regeln je Stil.
/// </summary>
public static class Chatstile
{
    /// <summary>
    /// Style keys are lowercase so that Normieren, which trims and lowercases its input, can match
    /// them exactly.
    /// </summary>
    public const string Karten = "karten", Zeilen = "zeilen", Blasen = "blasen", Spalte = "spalte",
        Comic = "comic";

    /// <summary>
    /// The fallback for any unknown, empty or null key; it must be one of the keys in Alle or
    /// Finden would throw.
    /// </summary>
    public const string Vorgabe = Karten;

    public static IReadOnlyList<Chatstil> Alle { get; } =
    [
        new(Karten, "Karten", "Ein Kasten je Nachricht mit Akzentbalken links. Ruhig und auf " +
            "jedem Untergrund lesbar."),
        new(Zeilen, "Klare Zeilen", "Kein Kasten, nur Text mit kräftiger Kontur. Nimmt am wenigsten " +
            "Bild weg."),
        new(Blasen, "Sprechblasen", "Name über der Blase, Blase nur so breit wie der Text — wie ein " +
            "Messenger."),
        new(Spalte, "Namensspalte", "Namen rechtsbündig in einer festen Spalte, Trennlinie in der " +
            "Akzentfarbe."),
        new(Comic, "Comic", "Fette Schrift mit dicker Kontur, Name als Akzent-Schild. Am " +
            "auffälligsten."),
    ];

    /// <summary>
    /// Built anew on every read so the texts follow the current language of Sprache.T.
    /// </summary>
    public static IReadOnlyList<Auswahloption> Optionen =>
        Alle.Select(s => new Auswahloption(s.Kennung, Sprache.T(s.Anzeige) + " — " + Sprache.T(s.Beschreibung))).ToList();

    /// <summary>
    /// Returns a valid style key for any input: " Blasen " becomes "blasen", while null, empty or
    /// unknown input becomes Vorgabe.
    /// </summary>
    public static string Normieren(string? kennung)
    {
        var k = (kennung ?? string.Empty).Trim().ToLowerInvariant();
        return Alle.Any(s => s.Kennung == k) ? k : Vorgabe;
    }

    /// <summary>
    /// Never throws, because Normieren only ever yields a key contained in Alle.
    /// </summary>
    public static Chatstil Finden(string? kennung)
        => Alle.First(s => s.Kennung == Normieren(kennung));

    public static string Anzeige(string? kennung)
        => Finden(kennung).Anzeige;

    /// <summary>
    /// Die CSS-Regeln des Chats im gewählten Stil.
    /// </summary>
    public static string Css(string? kennung, string akzent, string grund, string schrift)
    {
        // The base rules come first, so a style block can override them through the cascade, as
        // Spalte does by hiding .abz.
        var s = new System.Text.StringBuilder();
        s.Append(".chat .cn{overflow-wrap:anywhere;transition:opacity 1s;color:").Append(schrift).Append('}');
        s.Append(".chat .cn.weg{opacity:0}");
        s.Append(".chat .abz{opacity:.85;margin-right:4px;font-size:.85em}");
        s.Append(".chat img.e{height:1.5em;vertical-align:middle;margin:0 1px}");

        // An unknown key falls to the default branch, which draws the Karten style like Vorgabe.
        switch (Normieren(kennung))
        {
            case Zeilen:
                s.Append(".chat .cliste{gap:3px}");
                s.Append(".chat .cn{padding:1px 6px;line-height:1.35;font-weight:600;")
                    .Append("text-shadow:0 0 4px #000,0 0 4px #000,0 2px 3px rgba(0,0,0,.95),1px 0 2px #000,-1px 0 2px #000}");
                s.Append(".chat .kopfzeile{display:inline}");
                s.Append(".chat .name{font-weight:800;margin-right:6px}");
                s.Append(".chat .text{display:inline}");
                break;
            case Blasen:
                s.Append(".chat .cliste{gap:9px}");
                s.Append(".chat .cn{display:flex;flex-direction:column;align-items:flex-start}");
                s.Append(".chat .kopfzeile{display:block;font-size:.78em;margin:0 0 2px 12px;text-shadow:0 1px 3px rgba(0,0,0,.9)}");
                s.Append(".chat .name{font-weight:700;letter-spacing:.02em}");
                // The bubble background goes on .text rather than .cn, so the bubble is only as
                // wide as the text.
                s.Append(".chat .text{display:inline-block;max-width:100%;background:").Append(grund)
                    .Append(";border-radius:16px 16px 16px 5px;padding:7px 14px;line-height:1.3;")
                    .Append("box-shadow:0 2px 10px rgba(0,0,0,.45)}");
                break;
            case Spalte:
                s.Append(".chat .cliste{gap:7px}");
                // A fixed 116px name column; long names are cut with an ellipsis in .kopfzeile
                // instead of widening it.
                s.Append(".chat .cn{display:grid;grid-template-columns:116px 1fr;align-items:baseline;")
                    .Append("column-gap:12px;line-height:1.3}");
                s.Append(".chat .kopfzeile{text-align:right;font-size:.86em;padding-right:12px;")
                    .Append("border-right:2px solid ").Append(akzent)
                    .Append(";white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 1px 3px rgba(0,0,0,.9)}");
                s.Append(".chat .name{font-weight:700}");
                s.Append(".chat .abz{display:none}");
                s.Append(".chat .text{text-shadow:0 0 4px #000,0 1px 3px rgba(0,0,0,.95)}");
                break;
            case Comic:
                s.Append(".chat .cliste{gap:8px}");
                s.Append(".chat .cn{line-height:1.25;font-weight:800;font-size:1.02em;-webkit-text-stroke:3.5px #0B0B0D;")
                    .Append("paint-order:stroke fill;letter-spacing:.01em;padding:0 4px}");
                s.Append(".chat .kopfzeile{display:inline}");
                // The !important and the zeroed text stroke keep the name badge readable over the
                // heavy stroke set on .cn.
                s.Append(".chat .name{display:inline-block;background:").Append(akzent)
                    .Append(";color:#fff !important;-webkit-text-stroke:0;text-transform:uppercase;font-size:.72em;font-weight:800;")
                    .Append("letter-spacing:.06em;padding:1px 8px;border-radius:5px;margin-right:7px;")
                    .Append("transform:translateY(-2px);box-shadow:0 2px 0 rgba(0,0,0,.55)}");
                s.Append(".chat .abz{-webkit-text-stroke:2px #0B0B0D}");
                s.Append(".chat .text{display:inline}");
                break;
            default:
                s.Append(".chat .cliste{gap:6px}");
                s.Append(".chat .cn{background:").Append(grund).Append(";border-left:4px solid ").Append(akzent)
                    .Append(";border-radius:8px;padding:6px 12px;line-height:1.3}");
                s.Append(".chat .kopfzeile{display:inline}");
                s.Append(".chat .name{font-weight:700;margin-right:6px}");
                s.Append(".chat .text{display:inline}");
                break;
        }
        return s.ToString();
    }
}
