using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;

namespace Sendezentrale.Twitch;

/// <summary>
/// Die Meldungs-Töne der Sendung: was zu der wahrgenommenen Ereignisart <em>erklingt</em> (vorgegebene Wort- und
/// Klangausgabe oder eine Datei).</summary>
public static class Meldungstoene
{
    /// <summary>Die beiden vorgegebenen Ausgabearten neben einem Ton.</summary>
    public const string Wort = "wort";
    public const string Klang = "klang";

    public const string Aus = "aus";
    public const string Maennlich = "maennlich";
    public const string Weiblich = "weiblich";

    /// <summary>Die Dateiendungen, die als Ton zur Auswahl stehen.</summary>
    public static readonly string[] Endungen = { ".wav", ".mp3", ".m4a", ".aac", ".wma", ".flac" };

    /// <summary>Die Ereignisarten, die eine Meldung kennen.</summary>
    public static readonly Ereignisart[] Arten =
    {
        Ereignisart.Follower, Ereignisart.Abo, Ereignisart.Geschenkabo, Ereignisart.Raid,
        Ereignisart.Bits, Ereignisart.Kanalpunkte, Ereignisart.HypeTrain, Ereignisart.Werbung,
    };

    /// <summary>Der Vorgabeordner der mitgelieferten Töne, neben dem Programm.</summary>
    public static string Vorgabeordner => Path.Combine(AppContext.BaseDirectory, "Toene");

    /// <summary>Der Dateiname zu einer Ereignisart.</summary>
    public static string Dateiname(Ereignisart art) => art.ToString().ToLowerInvariant();

    /// <summary>Der Einstellungsname zu einer Ereignisart.</summary>
    public static string Kennung(Ereignisart art) => "MeldungTon" + art;

    /// <summary>Die hinterlegte Ausgabe zu einer Ereignisart.</summary>
    public static string Wahl(Einstellungen e, Ereignisart art) => art switch
    {
        Ereignisart.Follower => e.MeldungTonFollower,
        Ereignisart.Abo => e.MeldungTonAbo,
        Ereignisart.Geschenkabo => e.MeldungTonGeschenkabo,
        Ereignisart.Raid => e.MeldungTonRaid,
        Ereignisart.Bits => e.MeldungTonBits,
        Ereignisart.Kanalpunkte => e.MeldungTonKanalpunkte,
        Ereignisart.HypeTrain => e.MeldungTonHypeTrain,
        Ereignisart.Werbung => e.MeldungTonWerbung,
        _ => Aus,
    };

    /// <summary>Der Ordner, aus dem Töne gewählt werden: ein vorhandener hinterlegter Ordner, sonst der mitgelieferte.</summary>
    public static string Ordner(Einstellungen e, string? vorgabe = null)
    {
        string eigen = (e.MeldungTonOrdner ?? string.Empty).Trim();
        // The folder's existence is checked on every call. If a stored folder is removed later,
        // this quietly falls back without changing the setting.
        return eigen.Length > 0 && Directory.Exists(eigen) ? eigen : vorgabe ?? Vorgabeordner;
    }

    /// <summary>Der gewählte Ton zu einer Ereignisart - <c>null</c>: aus oder nicht vorhanden.</summary>
    public static string? Datei(Einstellungen e, Ereignisart art, string? vorgabe = null)
    {
        // The master switch overrides every per-event choice. When it is off, no event gets a
        // sound.
        if (!e.MeldungTon)
        {
            return null;
        }

        return Aufloesen(e, art, Wahl(e, art), vorgabe);
    }

    /// <summary>Ein Ton zur Wahl: das Wort in der gewählten Stimme (<c>Woerter</c>), der Klang (<c>Klaenge</c>) oder eine Datei, im Ordner oder mit vollem Pfad.</summary>
    public static string? Aufloesen(Einstellungen e, Ereignisart art, string? wahl, string? vorgabe = null)
    {
        wahl = (wahl ?? string.Empty).Trim();
        // An empty, whitespace-only or "aus" choice, in any letter case, means silence. No folder
        // is touched in that case.
        if (wahl.Length == 0 || wahl.Equals(Aus, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string ordner = Ordner(e, vorgabe);
        // This stays the shipped or given folder, whatever the settings name. The built-in sounds
        // can still be found when the chosen folder lacks them.
        string fest = vorgabe ?? Vorgabeordner;
        if (wahl.Equals(Wort, StringComparison.OrdinalIgnoreCase) || wahl.Equals(Klang, StringComparison.OrdinalIgnoreCase))
        {
            // For example, Wort with a female voice for Follower looks for
            // Woerter\weiblich\follower.wav, first in the chosen folder and then in the fixed one.
            string wo = wahl.Equals(Wort, StringComparison.OrdinalIgnoreCase) ? Path.Combine("Woerter", Stimme(e)) : "Klaenge";
            string datei = Dateiname(art) + ".wav";
            // der gewählte Ordner gewinnt - der mitgelieferte springt ein, wo die Datei dort fehlt
            return new[] { Path.Combine(ordner, wo, datei), Path.Combine(fest, wo, datei) }.FirstOrDefault(File.Exists);
        }

        // A rooted path is used as it stands, and anything else is read relative to the active
        // folder. Only a file that exists is returned, so a missing file plays nothing.
        string pfad = Path.IsPathRooted(wahl) ? wahl : Path.Combine(ordner, wahl);
        return File.Exists(pfad) ? pfad : null;
    }

    /// <summary>Die gewählte Stimme der Ausgabe: männlich oder weiblich.</summary>
    public static string Stimme(Einstellungen e) =>
        string.Equals(e.MeldungStimme, Weiblich, StringComparison.OrdinalIgnoreCase) ? Weiblich : Maennlich;

    /// <summary>Die Stimmen für die Auswahl.</summary>
    public static IReadOnlyList<Auswahloption> StimmenOptionen { get; } =
    [
        new(Maennlich, "Männlich"),
        new(Weiblich, "Weiblich"),
    ];

    /// <summary>Die Ausgabearten für die Auswahl: das Wort in der gewählten Stimme, der Klang, aus, die Töne des Ordners und <paramref name="aktuell"/>, falls nicht dabei.</summary>
    public static IReadOnlyList<Auswahloption> Optionen(Einstellungen e, string aktuell = "", string? vorgabe = null)
    {
        // Only the label carries the umlaut. The stored value stays the Maennlich constant, so
        // lookups under Woerter keep working.
        string art = Stimme(e) == Weiblich ? Weiblich : "männlich";
        var liste = new List<Auswahloption>
        {
            new(Wort, "Wort (" + art + ")"),
            new(Klang, "Klang"),
            new(Aus, "Aus"),
        };
        string ordner = Ordner(e, vorgabe);
        try
        {
            // Extensions match regardless of letter case, so ".WAV" is listed too. Names are
            // sorted for display in the current culture.
            liste.AddRange(Directory.EnumerateFiles(ordner).Where(d => Endungen.Contains(Path.GetExtension(d), StringComparer.OrdinalIgnoreCase))
                .Select(Path.GetFileName).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new Auswahloption(n!, n!)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // ohne Auflistung bleiben die Festen und Aus; die gewählte Datei kommt unten hinzu
        }

        aktuell = (aktuell ?? string.Empty).Trim();
        // A stored choice that is not in the list, such as a deleted file or a full path, is still
        // added. This keeps the current selection shown, marked "(fehlt)".
        if (aktuell.Length > 0 && !liste.Any(o => string.Equals(o.Wert, aktuell, StringComparison.OrdinalIgnoreCase)))
        {
            liste.Add(new Auswahloption(aktuell, Path.GetFileName(aktuell) + " (fehlt)"));
        }

        return liste;
    }

    /// <summary>Die Lautstärken in Zehnerschritten für die Auswahl, von 100 % abwärts.</summary>
    public static IReadOnlyList<Auswahloption> LautstaerkeOptionen { get; } =
        [.. Enumerable.Range(1, 10).Reverse().Select(i => new Auswahloption((i * 10).ToString(), $"{i * 10} %"))];

    /// <summary>Der Geräte-Vorgabewert: das Standardgerät von Windows.</summary>
    public static IReadOnlyList<Auswahloption> GeraeteVorgabe { get; } =
        [new(string.Empty, "Windows-Standard")];
}
