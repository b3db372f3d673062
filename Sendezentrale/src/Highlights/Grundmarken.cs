using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

// Die spielübergreifende Grundzählung.
//
// Kill und Tod sind standardmäßig vorhanden, bleiben aber frei
// einzuschalten, umzubenennen oder zu entfernen. Eine fehlende
// Marke ist null.
//
// Ein abgeschalteter Kill bleibt sichtbar, solange er Treffer hat.
public sealed record Grundmarken(
    Ereignisart? Kill,
    Ereignisart? Tod)
{
    // Beide Grundmarken mit ihren Standardnamen und -farben.
    public static Grundmarken Beide { get; } = new(
        new Ereignisart { Kennung = "kill", Name = "Kill", Farbe = KillFarbe },
        new Ereignisart { Kennung = "tod", Name = "Tod", Farbe = TodFarbe });

    public static Grundmarken Keine { get; } = new((Ereignisart?)null, (Ereignisart?)null);

    // Die Standarddarstellung.
    public const string KillFarbe = "#8B7CF6";
    public const string TodFarbe = "#E87676";

    /// <summary>
    /// Only kill and death can be absent. Every other kind always counts as present.
    /// </summary>
    public bool Hat(Momentart art) => art switch
    {
        Momentart.Kill => Kill is not null,
        Momentart.Tod => Tod is not null,
        _ => true,
    };

    // Eine abgeschaltete Grundmarke zählt weiter, sobald sie Treffer hat.
    public bool Zeigen(Momentart art, int anzahl) => Hat(art) || anzahl > 0;

    // Die Mehrzahl: ein eigener Name wird unverändert genommen, sonst
    // das unübersetzte Standardwort.
    public string Mehrzahl(Momentart art) => art switch
    {
        Momentart.Kill => Kill?.Name is { Length: > 0 } kill and not "Kill"
            ? kill : "Kills",
        Momentart.Tod => Tod?.Name is { Length: > 0 } tod and not "Tod"
            ? tod : "Tode",
        _ => string.Empty,
    };

    // Wie `Mehrzahl`, aber für den Zuschauer: ein eigener Name wird
    // direkt angezeigt, nur das Standardwort geht durch `Sprache.Z`.
    public string MehrzahlZuschauer(Momentart art) => art switch
    {
        Momentart.Kill => Kill?.Name is { Length: > 0 } kill and not "Kill"
            ? kill : Sprache.Z("Kills"),
        Momentart.Tod => Tod?.Name is { Length: > 0 } tod and not "Tod"
            ? tod : Sprache.Z("Tode"),
        _ => string.Empty,
    };

    // Wortform für die Mehrzahlanzeige (Bilanz, Zaehlung), in der GUI-Sprache.
    private string MehrzahlAnzeige(Momentart art) => art switch
    {
        Momentart.Kill => Kill?.Name is { Length: > 0 } kill and not "Kill"
            ? kill : Sprache.T("Kills"),
        Momentart.Tod => Tod?.Name is { Length: > 0 } tod and not "Tod"
            ? tod : Sprache.T("Tode"),
        _ => string.Empty,
    };

    // Die Standardnamen "Kill" und "Tod" werden in die GUI-Sprache
    // übertragen. Andere benutzerdefinierte Namen bleiben unverändert.
    public static string Anzeigename(string name)
    {
        // Only the exact, case-sensitive default names are translated. "kill" or " Kill" stays as
        // given.
        if (name is "Kill" or "Tod")
        {
            return Sprache.T(name);
        }

        return name;
    }

    // Eine Anzahl mit der rechten Wortform - immer als „{Zahl} {Wort}".
    // Bei genau einem Treffer steht die Bezeichnung der Taste, ohne
    // Taste das übersetzte Standardwort.
    public string Anzahl(Momentart art, int zahl)
    {
        // Zero also takes the plural, for example "0 Kills". This applies when the marker is on,
        // or when it is off but still has hits.
        if (zahl != 1)
        {
            return zahl + " " + MehrzahlAnzeige(art);
        }

        // Exactly one hit uses the button label, so a custom name appears unchanged. A
        // switched-off marker has no button, so it falls back to the translated default word.
        string singular = "1 ";
        return singular + (
            Knoepfe.Where(k => k.art == art)
                .Select(k => k.Bezeichnung)
                .FirstOrDefault()
            ?? Sprache.T(art == Momentart.Kill ? "Kill" : "Tod"));
    }

    // Die über die GUI umschaltbaren Marken mit ihrer Taste.
    // Bezeichnung ist der Anzeigename im Feld und auf der Taste;
    // leer -> übersetzter Standardname als Fallback.
    public IReadOnlyList<(Momentart art, string Bezeichnung, char taste)> Knoepfe =>
        new (Ereignisart? Marke, Momentart art, char taste)[]
        {
            (Kill, Momentart.Kill, 'K'),
            (Tod, Momentart.Tod, 'T'),
        }
        .Where(k => k.Marke is not null)
        .Select(k => ((k.art,
            k.Marke!.Name.Trim().Length > 0
                ? Anzeigename(k.Marke.Name.Trim())
                : Sprache.T(k.art == Momentart.Kill ? "Kill" : "Tod"), k.taste)))
        .ToList();

    /// <summary>
    /// The key press is matched case-insensitively, so 'k' also finds Kill. The result is null for
    /// unknown keys or switched-off markers.
    /// </summary>
    public Momentart? Taste(char taste) =>
        Knoepfe.Where(k => char.ToUpperInvariant(taste) == k.taste)
            .Select(k => (Momentart?)k.art)
            .FirstOrDefault();

    // Die vollständige Zählung: Kills, Tode und je Ereignis eine Zahl.
    public IReadOnlyList<string> Zaehlung(
        IReadOnlyCollection<Kampfmoment> momente,
        IEnumerable<Ereignisart> arten)
    {
        // The collection is enumerated several times, so it must be a materialised collection
        // rather than a one-shot sequence.
        int kills = momente.Count(m => m.Art == Momentart.Kill);
        int tode = momente.Count(m => m.Art == Momentart.Tod);

        List<string> zahlen = [];
        if (Zeigen(Momentart.Kill, kills))
        {
            zahlen.Add(Anzahl(Momentart.Kill, kills));
        }

        if (Zeigen(Momentart.Tod, tode))
        {
            zahlen.Add(Anzahl(Momentart.Tod, tode));
        }

        // Je Ereignis die Zahl seiner Momente und sein Name.
        zahlen.AddRange(momente
            .Where(m => m.Art == Momentart.Ereignis)
            .GroupBy(m => m.Ereignis)
            .Select(g => $"{g.Count()} {Ereignisart.NameVon(g.First(), arten, this)}"));

        // Kills and deaths come first. After them come the custom events, in order of their first
        // appearance.
        return zahlen;
    }

    // Die Bilanz im Klartext: Kills, Tode und die übrigen Ereignisse
    // zusammengefasst.
    public string Bilanz(IReadOnlyCollection<Kampfmoment> momente)
    {
        int kills = momente.Count(m => m.Art == Momentart.Kill);
        int tode = momente.Count(m => m.Art == Momentart.Tod);
        // This counts every moment that is neither a kill nor a death, not only
        // Momentart.Ereignis.
        int sonst = momente.Count - kills - tode;

        List<string> teile = [];
        if (Zeigen(Momentart.Kill, kills))
        {
            teile.Add(Anzahl(Momentart.Kill, kills));
        }

        if (Zeigen(Momentart.Tod, tode))
        {
            teile.Add(Anzahl(Momentart.Tod, tode));
        }

        // Ohne weitere Teile steht „Ereignis", sonst „weiteres Ereignis".
        if (sonst > 0 || teile.Count == 0)
        {
            // Whether teile is empty is checked before the new part is added. That choice decides
            // between "Ereignis" and "weiteres Ereignis". With no moments at all this yields "0
            // Ereignisse" rather than an empty string.
            teile.Add(sonst == 1
                ? Sprache.T(teile.Count == 0 ? "1 Ereignis" : "1 weiteres Ereignis")
                : Sprache.T(teile.Count == 0 ? "{0} Ereignisse" : "{0} weitere Ereignisse", sonst));
        }

        // Bilanz joins its parts with ", ", while Kurzzaehlung uses " · ".
        return string.Join(", ", teile);
    }

    // Die knappe Zählung mit Kürzeln.
    public string Kurzzaehlung(IReadOnlyCollection<Kampfmoment> momente)
    {
        int kills = momente.Count(m => m.Art == Momentart.Kill);
        int tode = momente.Count(m => m.Art == Momentart.Tod);
        // As in Bilanz, this counts every moment that is neither a kill nor a death.
        int weitere = momente.Count - kills - tode;

        List<string> teile = [];
        if (Zeigen(Momentart.Kill, kills))
        {
            teile.Add(Sprache.T("{0} K", kills));
        }

        if (Zeigen(Momentart.Tod, tode))
        {
            teile.Add(Sprache.T("{0} T", tode));
        }

        if (weitere > 0 || teile.Count == 0)
        {
            // Each other moment counts here. For example, 3 kills and 2 other moments give "3 K ·
            // 2 weitere". An empty collection with both markers off gives "0 Marken".
            teile.Add(teile.Count == 0
                ? (weitere == 1 ? Sprache.T("1 Marke") : Sprache.T("{0} Marken", weitere))
                : Sprache.T("{0} weitere", weitere));
        }

        return string.Join(" · ", teile);
    }
}
