using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Keys are stored values, so renaming a constant changes what saved designs match.
/// </summary>
public static class Leisteninhalte
{
    public const string Spiel = "spiel";
    public const string Titel = "titel";
    public const string Uhrzeit = "uhr";
    public const string Sendezeit = "sendezeit";
    public const string Naechster = "naechster";
    public const string Strecke = "strecke";
    public const string Sozial = "sozial";
    public const string Text = "text";
    public const string Leer = "leer";
    public const string Steht = "steht";
    public const string Laeuft = "laeuft";

    public static readonly (string Schluessel, string Anzeige)[] Faecher =
    [
        (Spiel, "Spiel"),
        (Titel, "Titel der Sendung"),
        (Uhrzeit, "Uhrzeit"),
        (Sendezeit, "Sendezeit"),
        (Naechster, "Nächster Stream"),
        (Strecke, "Strecke"),
        (Sozial, "Sozial-Kanäle"),
        (Text, "Eigener Text"),
        (Leer, "—"),
    ];

    public static readonly (string Schluessel, string Anzeige)[] Laufband =
    [
        (Titel, "Titel der Sendung"),
        (Spiel, "Spiel"),
        (Naechster, "Nächster Stream"),
        (Sozial, "Sozial-Kanäle"),
        (Sendezeit, "Sendezeit"),
        (Uhrzeit, "Uhrzeit"),
        (Strecke, "Strecke"),
        (Text, "Eigener Text"),
    ];

    public static readonly IReadOnlyList<string> VorgabeTitelleiste =
        [Spiel, Titel, Uhrzeit];

    public static readonly IReadOnlyList<string> VorgabeLaufband =
        [Titel, Naechster, Sozial];

    public static readonly (string Schluessel, string Anzeige)[] Bewegungen =
    [
        (Laeuft, "Läuft durch"),
        (Steht, "Steht"),
    ];

    public static readonly (string Schluessel, string Anzeige, int Px)[] Tempi =
    [
        ("langsam", "langsam", 60),
        ("normal", "normal", 110),
        ("schnell", "schnell", 180),
    ];

    public static IReadOnlyList<string> TitelleisteVon(Designelement el)
    {
        var roh = el?.Inhalte ?? [];
        // Always yields exactly three slots; each invalid, missing or unknown entry is replaced by
        // the default for that position, e.g. ["titel", "xyz"] gives [titel, uhr, uhr].
        return Enumerable.Range(0, 3)
            .Select(i => i < roh.Count
                         && Faecher.Any(f => f.Schluessel == roh[i])
                ? roh[i]
                : VorgabeTitelleiste[i])
            .ToList();
    }

    public static IReadOnlyList<string> LaufbandVon(Designelement el)
    {
        var roh = el?.Inhalte;
        if (roh == null)
        {
            // Only a missing list means defaults; an empty list is kept as an explicit choice.
            return VorgabeLaufband;
        }

        // Output order follows the Laufband table, not the stored order, and duplicates or unknown
        // keys drop out; an empty stored list stays empty instead of taking the defaults.
        return Laufband.Select(l => l.Schluessel)
            .Where(roh.Contains)
            .ToList();
    }

    public static string BewegungVon(Designelement el)
    {
        // Anything not listed in Bewegungen, including null, falls back to a standing bar.
        return Bewegungen.Any(b => b.Schluessel == el?.Bewegung)
            ? el.Bewegung
            : Steht;
    }

    public static int TempoVon(Designelement el)
    {
        int px = Tempi.FirstOrDefault(t => t.Schluessel == el?.Tempo).Px;
        // An unknown or null Tempo makes FirstOrDefault return the default tuple with Px 0, so any
        // non-positive result falls back to the middle entry, 110 px.
        return px <= 0 ? Tempi[1].Px : px;
    }

    public static string Beispiel(string inhalt, Overlaydesign d, Designelement el)
    {
        // Sample texts for the preview only; an unknown key such as Leer renders as an empty
        // string.
        return inhalt switch
        {
            Spiel => d.Spiel.Trim().Length > 0
                ? d.Spiel.Trim() : Sprache.T("Spiel"),
            Titel => Sprache.T("Titel der Sendung"),
            Uhrzeit => "20:15",
            Sendezeit => "1 h 12 min",
            Naechster => Sprache.T("Nächster Stream: Mi 20:00"),
            Strecke => Sprache.T("Strecke"),
            Sozial => Sprache.T("Sozial-Kanäle"),
            Text => el?.Text.Trim() is { Length: > 0 } t
                ? t : Sprache.T("Eigener Text"),
            _ => string.Empty,
        };
    }
}
