namespace Sendezentrale.Streams;

/// <summary>
/// Die Liste der Stile: die mitgelieferten Vorgaben, das Suchen nach Namen und freie Namen für neue.
/// Namen gelten getrimmt und ohne Ansehen von Groß/Klein — am Termin steht nur der Name.
/// </summary>
public static class Stilkatalog
{
    /// <summary>«Normal» und «Comic» — jedes Mal frisch, damit der Aufrufer sie ändern darf.</summary>
    public static List<Stil> Vorgaben() =>
    [
        new Stil { Name = Streamstile.Vorgabe, Quellenkennung = "normal", Bildstil = Bildstile.Poster },
        new Stil { Name = "Comic", Quellenkennung = "comic", Bildstil = Bildstile.Comic },
    ];

    /// <summary>Gibt es einen Stil dieses Namens?</summary>
    public static bool Kennt(IEnumerable<Stil> stile, string? name)
    {
        var gesucht = (name ?? string.Empty).Trim();
        return gesucht.Length > 0 && (stile ?? []).Any(s =>
            string.Equals(s.Name.Trim(), gesucht, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Der Stil zum Namen — ist der Name unbekannt, der erste der Liste (so nimmt ihn die Regie),
    /// bei leerer Liste «Normal» aus den Vorgaben. Nie null.
    /// </summary>
    public static Stil Finden(IEnumerable<Stil> stile, string? name)
    {
        var liste = (stile ?? []).ToList();
        var gesucht = (name ?? string.Empty).Trim();
        return liste.FirstOrDefault(s => string.Equals(s.Name.Trim(), gesucht, StringComparison.OrdinalIgnoreCase))
            ?? liste.FirstOrDefault()
            ?? Vorgaben()[0];
    }

    /// <summary>Der Name selbst, wenn er frei ist — sonst «Name 2», «Name 3», …</summary>
    public static string FreierName(IEnumerable<Stil> stile, string stamm)
    {
        var liste = (stile ?? []).ToList();
        var basis = (stamm ?? string.Empty).Trim();
        if (basis.Length == 0) basis = "Stil";
        var name = basis;
        for (var n = 2; Kennt(liste, name); n++)
            name = basis + " " + n;
        return name;
    }
}
