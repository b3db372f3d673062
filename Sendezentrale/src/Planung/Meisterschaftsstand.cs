namespace Sendezentrale.Planung;

/// <summary>Ein aufbereiteter Stand einer Meisterschaft: die Laeufe in Reihenfolge, die
/// Tabellen, fertig fuer die Anzeige.</summary>
public sealed class Meisterschaftsstand
{
    public string Serie { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Teamwertung { get; set; } = "summe";
    public int Streichresultate { get; set; }
    public string Vorlage { get; set; } = string.Empty;
    /// <summary>
    /// Order matters: index i here is the run that every Wertungszeile.Laeufe[i] refers to.
    /// Reordering one list without the other misaligns the grid.
    /// </summary>
    public System.Collections.Generic.List<Laufkopf> Laeufe { get; set; } = new();
    public System.Collections.Generic.List<Wertungstabelle> Tabellen { get; set; } = new();
}

/// <summary>Einer der Laeufe einer Meisterschaft, so wie sie heissen und wo sie stattfinden.</summary>
public sealed class Laufkopf
{
    /// <summary>Die laufende Nummer in der Rennserie.</summary>
    public int Nr { get; set; }
    public string Kennung { get; set; } = string.Empty;
    public string Strecke { get; set; } = string.Empty;
    public string Punktetabelle { get; set; } = string.Empty;
    public System.DateTime Beginn { get; set; }
    public bool Gewertet { get; set; }
}

/// <summary>Eine Wertungstabelle: Fahrer oder Teams.</summary>
public sealed class Wertungstabelle
{
    public string Name { get; set; } = string.Empty;
    public string Klasse { get; set; } = string.Empty;
    public System.Collections.Generic.List<Wertungszeile> Fahrer { get; set; } = new();
    public System.Collections.Generic.List<Wertungszeile> Teams { get; set; } = new();
    public bool Gesamt { get; set; }
}

/// <summary>Eine Zeile einer Tabelle. <see cref="Laeufe"/> läuft parallel zu den Läufen der übergeordneten Meisterschaft.</summary>
public sealed class Wertungszeile
{
    public int Rang { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Zu welchem Team ein Fahrer gehört, sonst leer.</summary>
    public string Team { get; set; } = string.Empty;
    /// <summary>
    /// Used by team rows to list their drivers. Driver rows use Team instead.
    /// </summary>
    public System.Collections.Generic.List<string> Fahrer { get; set; } = new();
    public double Punkte { get; set; }
    public int Gefahren { get; set; }
    public int Siege { get; set; }
    public int Podien { get; set; }
    public int Pole { get; set; }
    public int SchnellsteRunden { get; set; }
    /// <summary>
    /// Same length and order as the parent's Laeufe list. A row's result for run i sits at index i.
    /// </summary>
    public System.Collections.Generic.List<Laufzelle> Laeufe { get; set; } = new();
}

/// <summary>Eine Zelle im Zeilenraster: das Ergebnis einer Zeile in einem Lauf der Meisterschaft.</summary>
public sealed class Laufzelle
{
    /// <summary>
    /// Null when the row has no entry for that run, as distinct from zero points.
    /// </summary>
    public double? Punkte { get; set; }
    /// <summary>
    /// Null when there is no classified position for this run.
    /// </summary>
    public int? Platz { get; set; }
    /// <summary>
    /// Marks a cell whose result is flagged as gestrichen. Points stay stored in the cell.
    /// </summary>
    public bool Gestrichen { get; set; }
    public bool Pole { get; set; }
    public bool SchnellsteRunde { get; set; }
    public string Status { get; set; } = string.Empty;
}
