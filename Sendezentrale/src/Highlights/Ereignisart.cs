using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Sendezentrale.Highlights;

/// <summary>
/// Eine Ereignisart: Kennung, vom Nutzer gewählte Bezeichnung, Farbe der Marke und die
/// Schlüsselwörter, an denen die Art im Feed erkannt wird. Die Vorgabe für Rennen liefert
/// <see cref="Rennvorlage"/>.
/// </summary>
public sealed class Ereignisart
{
    public string Kennung { get; set; } = "";
    public string Name { get; set; } = "";
    public string Farbe { get; set; } = Farben[0].Farbe;
    public List<string> Schluesselwoerter { get; set; } = new();

    /// <summary>
    /// Ob der Name des Fahrers in der Zeile stehen muss, damit das Wort als diese Art zählt.
    /// Standard ist <b>ja</b>; bei <b>nein</b> genügt das Wort allein.
    /// </summary>
    public bool MitNamen { get; set; } = true;

    /// <summary>
    /// Only an entry with a key, a non-blank name and at least one non-blank keyword is used when
    /// reading the feed; others are skipped rather than matching everything.
    /// </summary>
    [JsonIgnore] public bool Brauchbar => Kennung.Length > 0 && Name.Trim().Length > 0
                                          && Schluesselwoerter.Any(s => s.Trim().Length > 0);

    /// <summary>
    /// Keywords are compared in normalised form, so "off track" becomes "offtrack" and matches
    /// either spelling; words shorter than two characters are dropped so a single letter cannot
    /// trigger a match.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<string> Woerter =>
        Schluesselwoerter.Select(Feeddeutung.Normalisieren).Where(w => w.Length >= 2).Distinct().ToList();

    /// <summary>Kennung einer selbst hinzugefügten Ereignisart aus ihrem Namen.</summary>
    public static string KennungAus(string name)
    {
        var ascii = Feeddeutung.Normalisieren(name.Replace('ä', 'a').Replace('ö', 'o')
                                               .Replace('ü', 'u').Replace('ß', 's'));
        // After the umlauts are folded, only a–z and 0–9 remain, so "Über-Holung!" gives
        // "uberholung".
        ascii = new string(ascii.Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9').ToArray());
        // The keys "kill", "tod", "kills", "tode" and "short" get a "2" appended, so a user-named
        // type can never take one of these keys.
        return ascii is KillKennung or TodKennung or "kills" or "tode" or "short" ? ascii + "2" : ascii;
    }

    /// <summary>Die wählbaren Farben der Ereignismarken; die erste ist die Standardfarbe.</summary>
    public static readonly IReadOnlyList<(string Name, string Farbe)> Farben = new (string, string)[]
    {
        ("Bernstein",  "#F2B84B"), ("Türkis",   "#3FC1C9"), ("Grün",     "#6BCB77"),
        ("Orange",     "#FF8C42"), ("Rosa",     "#F28CB8"), ("Himmelblau", "#5DA9E9"),
        ("Weiss",      "#E6E9EF"), ("Gelb",     "#F5E050"), ("Limette",  "#B5E550"),
        ("Mint",       "#5FE3B0"), ("Petrol",   "#2A9D8F"), ("Blau",     "#4A7BEF"),
        ("Lavendel",   "#B39DDB"), ("Magenta",  "#E056C8"), ("Koralle",  "#FF6F61"),
        ("Lachs",      "#F4A582"), ("Gold",     "#D4A017"), ("Braun",    "#A0724E"),
        ("Oliv",       "#8A9A3B"), ("Grau",     "#9AA3AE"), ("Tiefrot",  "#C0392B"),
    };

    /// <summary>Kennung, die als Kill-Marke gilt (<see cref="Marke"/>).</summary>
    public const string KillKennung = "kill";
    /// <summary>Kennung, die als Tod-Marke gilt (<see cref="Marke"/>).</summary>
    public const string TodKennung = "tod";

    /// <summary>Die Ereignisart zur Kennung — <c>null</c> bei leerer Kennung oder unbekannter Art.</summary>
    public static Ereignisart? Finden(IEnumerable<Ereignisart>? arten, string kennung) =>
        kennung.Length == 0 ? null : arten?.FirstOrDefault(a => a.Kennung == kennung);

    /// <summary>Art und Ereigniskennung der Marke zu einer Kennung.</summary>
    public static (Momentart Art, string Ereignis) Marke(string kennung) => kennung switch
    {
        KillKennung => (Momentart.Kill, ""),
        TodKennung => (Momentart.Tod, ""),
        _ => (Momentart.Ereignis, kennung),
    };

    /// <summary>Der Name einer Sekundenmarke: Kill und Tod aus den <see cref="Grundmarken"/>, sonst der Name der Ereignisart.</summary>
    public static string NameVon(Kampfmoment m, IEnumerable<Ereignisart>? arten = null) => NameVon(m, arten, null);

    /// <summary>
    /// A non-empty base-mark name overrides the translated default; for ordinary events an unknown
    /// key falls back to the key itself, and an empty key to the generic label.
    /// </summary>
    public static string NameVon(Kampfmoment m, IEnumerable<Ereignisart>? arten, Grundmarken? grund) => m.Art switch
    {
        Momentart.Kill => grund?.Kill?.Name is { Length: > 0 } k ? Grundmarken.Anzeigename(k) : Sendezentrale.Sprachen.Sprache.T("Kill"),
        Momentart.Tod => grund?.Tod?.Name is { Length: > 0 } t ? Grundmarken.Anzeigename(t) : Sendezentrale.Sprachen.Sprache.T("Tod"),
        Momentart.Rundenende => Sendezentrale.Sprachen.Sprache.T("Rundenende"),
        Momentart.Rundenbeginn => Sendezentrale.Sprachen.Sprache.T("Rundenbeginn"),
        _ => Finden(arten, m.Ereignis)?.Name
             ?? (m.Ereignis.Length > 0 ? m.Ereignis : Sendezentrale.Sprachen.Sprache.T("Ereignis")),
    };

    /// <summary>Die Farbe einer Sekundenmarke: Kill und Tod aus den <see cref="Grundmarken"/>, sonst die der Ereignisart.</summary>
    public static string FarbeVon(Kampfmoment m, IEnumerable<Ereignisart>? arten) => FarbeVon(m, arten, null);

    /// <summary>
    /// Kill and death use their own fallback colours, not the first palette entry, so they stay
    /// distinct when no base marks are set.
    /// </summary>
    public static string FarbeVon(Kampfmoment m, IEnumerable<Ereignisart>? arten, Grundmarken? grund) => m.Art switch
    {
        Momentart.Kill => grund?.Kill?.Farbe is { Length: > 0 } k ? k : "#8B7CF6",
        Momentart.Tod => grund?.Tod?.Farbe is { Length: > 0 } t ? t : "#E87676",
        Momentart.Rundenende => "#F2B84B",
        Momentart.Rundenbeginn => "#3FB68B",
        _ => Finden(arten, m.Ereignis)?.Farbe ?? Farben[0].Farbe,
    };

    /// <summary>Farbe <c>#RRGGBB</c> als R/G/B — die Standardfarbe, wenn das kein sechsstelliger Farbcode ist.</summary>
    public static (byte R, byte G, byte B) Rgb(string farbe)
    {
        var h = farbe.Trim().TrimStart('#');
        // Only exactly six hex digits are accepted; "#FFF" or "#GG0000" both fall back to the
        // default colour.
        if (h.Length != 6 || !int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var n))
            return Rgb(Farben[0].Farbe);
        // For "#3FC1C9", n is 0x3FC1C9, giving R=0x3F, G=0xC1, B=0xC9.
        return ((byte)((n >> 16) & 0xFF), (byte)((n >> 8) & 0xFF), (byte)(n & 0xFF));
    }

    /// <summary>
    /// Vorlage der Ereignisarten für Rennen: Bezeichnung, Farbe und Schlüsselwörter je Art.
    /// Der Nutzer kann sie übernehmen oder ändern.
    /// </summary>
    public static IReadOnlyList<Ereignisart> Rennvorlage() => new[]
    {
        new Ereignisart { Kennung = "kontakt", Name = "Kontakt", Farbe = "#F2B84B",
            Schluesselwoerter = { "contact", "kontakt", "collision", "kollision" } },
        new Ereignisart { Kennung = "dreher", Name = "Dreher", Farbe = "#3FC1C9",
            Schluesselwoerter = { "spun", "spin", "dreher", "gedreht" } },
        new Ereignisart { Kennung = "abflug", Name = "Abflug", Farbe = "#FF8C42",
            Schluesselwoerter = { "off track", "offtrack", "abflug", "neben der strecke" } },
        new Ereignisart { Kennung = "strafe", Name = "Strafe", Farbe = "#F28CB8",
            Schluesselwoerter = { "penalty", "strafe", "drive through", "stop and go" } },
    };
}
