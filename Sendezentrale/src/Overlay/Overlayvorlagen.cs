namespace Sendezentrale.Overlay;

/// <summary>
/// Der feste Grund und die Spielthemen daraus (<see cref="Overlaydesign"/>).
/// </summary>
public static class Overlayvorlagen
{
    /// <summary>
    /// Die festen Spielthemen: Name und Akzentfarbe des Spiels.
    /// </summary>
    public static readonly (string Name, string Akzent)[] Spiele =
    [
        ("Le Mans Ultimate", "#E5231F"),
        ("iRacing", "#1E90FF"),
        ("Hunt: Showdown", "#C9A227"),
        ("Enshrouded", "#3FB56B"),
    ];

    /// <summary>
    /// Der Grund selbst: ein neues Design, das <see cref="Designmodellumzug"/> umzieht, dessen
    /// Layout <see cref="Layoutrechner"/> sicherstellt und dem <see cref="Fremdelemente"/> die
    /// Fremdelemente ergänzt.
    /// </summary>
    public static Overlaydesign Grund()
    {
        var design = new Overlaydesign();
        Designmodellumzug.Umziehen(design);
        Layoutrechner.Sicherstellen(design, 0d);
        Fremdelemente.Sicherstellen(design);
        return design;
    }

    /// <summary>
    /// Der leere Grund: der Grund ohne die Elemente, die weder Ebene sind noch zu einer Szene
    /// gehören.
    /// </summary>
    public static Overlaydesign Neu()
    {
        var design = Grund();
        // Only elements that are layers or belong to at least one scene survive; loose elements
        // are dropped.
        design.Elemente.RemoveAll(e => !e.IstEbene && e.Szenen.Count == 0);
        return design;
    }

    /// <summary>
    /// Der Grund, angepasst auf ein Spiel: eine Kopie unter dem Namen des Spiels, mit dessen
    /// Akzentfarbe, wenn das Spiel bekannt ist.
    /// </summary>
    public static Overlaydesign FuerSpiel(Overlaydesign grund, string spiel)
    {
        // The game name is passed as both arguments, so the copy carries the game's name.
        var design = grund.Kopie(spiel, spiel);
        // For an unknown game FirstOrDefault yields the default tuple, whose Akzent is null; that
        // keeps the accent already on the copy.
        var akzent = Spiele.FirstOrDefault(s => string.Equals(s.Name, spiel, StringComparison.OrdinalIgnoreCase)).Akzent;
        if (!string.IsNullOrEmpty(akzent))
            design.Akzent = akzent;
        return design;
    }
}
