namespace Sendezentrale.Einrichtung;

/// <summary>Ein Fenster eines laufenden Programms.
/// <see cref="Kennung"/> fasst Titel, Klasse und Programm in einer Zeichenkette zusammen;
/// <see cref="Klartext"/> steht in der Anzeige.</summary>
public sealed record Programmfenster(string Titel, string Klasse, string Programm)
{
    /// <summary>Die Kennung in der Form <c>[Titel]:[Klasse]:[Programm]</c>; Rauten und Doppelpunkte
    /// in den Teilen werden umgeschrieben (<see cref="Umgeschrieben"/>).</summary>
    public string Kennung => $"{Umgeschrieben(Titel)}:{Umgeschrieben(Klasse)}:{Umgeschrieben(Programm)}";

    /// <summary>
    /// An empty title means the program runs without an open window.
    /// </summary>
    public string Klartext => Titel.Length > 0
        ? $"{Kanal(Titel)}  ({Programm})"
        : Sprachen.Sprache.T("{0} — läuft, aber ohne offenes Fenster", Programm);

    /// <summary>Schreibt Raute und Doppelpunkt um, damit sie den Trenner der Kennung nicht stören.</summary>
    public static string Umgeschrieben(string wert) => (wert ?? string.Empty)
        .Replace("#", "#22").Replace(":", "#3A");

    /// <summary>
    /// '#' is escaped before ':' so that the '#' inside "#3A" is not escaped again, e.g. "a:b#"
    /// becomes "a#3Ab#22". Undoing runs in reverse order: replacing "#22" first would turn a
    /// literal "#3A", stored as "#223A", into ":".
    /// </summary>
    public static string Zurueckgeschrieben(string wert) => (wert ?? string.Empty)
        .Replace("#3A", ":").Replace("#22", "#");

    /// <summary>Der Fenstertitel bis vor dem ersten « | ».</summary>
    public static string Kanal(string titel)
    {
        string bereinigt = (titel ?? string.Empty).Trim();
        int ende = bereinigt.IndexOf(" | ", StringComparison.Ordinal);
        // For example, "Kanal | Twitch" gives "Kanal". Without " | ", the whole trimmed title is
        // returned.
        return ende > 0 ? bereinigt[..ende].Trim() : bereinigt;
    }

    /// <summary>Baut ein Fenster aus einer <see cref="Kennung"/>; null, wenn sie weniger als drei
    /// Teile hat.</summary>
    public static Programmfenster? AusKennung(string kennung)
    {
        // Escaped parts contain no colon, so extra pieces come only from raw colons. Everything
        // after the second colon is joined back into Programm.
        string[] teile = (kennung ?? string.Empty).Split(':');
        return teile.Length < 3 ? null : new Programmfenster(
            Zurueckgeschrieben(teile[0]), Zurueckgeschrieben(teile[1]),
            Zurueckgeschrieben(string.Join(":", teile[2..])));
    }

    /// <summary>Ist die Kennung von diesem Programm?</summary>
    public static bool GehoertZu(string kennung, string programm)
    {
        var f = AusKennung(kennung);
        // An id with fewer than three parts never matches. The program name is compared without
        // regard to case.
        return f is not null && f.Programm.Equals(programm, StringComparison.OrdinalIgnoreCase);
    }
}
