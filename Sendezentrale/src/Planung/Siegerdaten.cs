namespace Sendezentrale.Planung;

/// <summary>Die Daten eines Siegerbildes: der Lauf, die gezeigte Klasse mit ihrem Feld, unser Auto
/// und die Meisterschaft nach dem Lauf.</summary>
public sealed class Siegerdaten
{
    public string Serie { get; init; } = string.Empty;
    public int Lauf { get; init; }
    /// <summary>Die Läufe der Serie, ohne die abgesagten.</summary>
    public int Laeufe { get; init; }
    public string Strecke { get; init; } = string.Empty;
    public DateTime Datum { get; init; }
    public string Spiel { get; init; } = string.Empty;
    /// <summary>Die gezeigte Klasse; leer, wenn das Ergebnis keine kennt.</summary>
    public string Klasse { get; init; } = string.Empty;
    /// <summary>Alle Klassen im Ergebnis.</summary>
    public List<string> Klassen { get; init; } = [];
    /// <summary>Das Feld der gezeigten Klasse, nach Platz.</summary>
    public List<Siegerzeile> Feld { get; init; } = [];
    /// <summary>Unsere Zeile im Feld; null, wenn unser Auto nicht im Ergebnis steht.</summary>
    public Siegerzeile? Wir { get; init; }
    /// <summary>Unsere Fahrer.</summary>
    public List<string> Fahrer { get; init; } = [];
    /// <summary>Kontakte und Strafen aus der Sitzung; null, wenn keine passende da ist.</summary>
    public int? Kontakte { get; init; }
    public int? Strafen { get; init; }
    /// <summary>Die Länge der Strecke in Kilometern; 0, wenn unbekannt.</summary>
    public double StreckeKm { get; init; }
    /// <summary>Der Umriss der Strecke als SVG-Pfad; leer, wenn unbekannt.</summary>
    public string Umriss { get; init; } = string.Empty;
    /// <summary>Der Name der gezeigten Wertungstabelle.</summary>
    public string Meistertabelle { get; init; } = string.Empty;
    public List<Meisterzeile> Meisterschaft { get; init; } = [];

    /// <summary>Gewonnene Plätze vom Start bis ins Ziel (verlorene negativ); 0 ohne Startplatz.</summary>
    public int Gewonnen => Wir is { Start: > 0 } wir ? wir.Start - wir.Platz : 0;

    /// <summary>Unsere gefahrenen Kilometer, auf ganze gerundet; 0, wenn Strecke oder Auto fehlen.</summary>
    public double Km => Wir is null ? 0 : Math.Round(Wir.Runden * StreckeKm);

    /// <summary>Die Zeile mit der schnellsten Runde im Feld; null, wenn keine Zeit da ist.</summary>
    public Siegerzeile? Schnellste => Feld.Where(z => z.Beste > 0).MinBy(z => z.Beste);
}

/// <summary>Eine Zeile des Feldes: Platz in der Klasse, Fahrer, Team, Auto, Runden, beste Runde
/// (Sekunden), Status, Startplatz (0 = unbekannt), Boxenstopps und ob es unser Auto ist.</summary>
public sealed record Siegerzeile(int Platz, string Name, string Team, string Auto, int Runden, double Beste,
    string Status, int Start, int Stopps, bool Wir);

/// <summary>Eine Zeile der Meisterschaft: Rang, Name, Punkte, gewonnene Ränge seit dem Lauf davor
/// (null = neu in der Tabelle) und ob wir es sind.</summary>
public sealed record Meisterzeile(int Rang, string Name, double Punkte, int? Delta, bool Wir);

/// <summary>Eine Vorlage für Siegerbilder: eingebaut oder eine eigene HTML-Datei im
/// Vorlagenordner.</summary>
public sealed class Siegerbildvorlage
{
    public string Kennung { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public Wochenplanformat Format { get; init; } = Wochenplanformat.Quer;
    /// <summary>Der Dateiname der eigenen Vorlage im Vorlagenordner; leer bei den eingebauten.</summary>
    public string Datei { get; init; } = string.Empty;
    /// <summary>Eine Vorlage ohne eigene Datei ist eine des Programms.</summary>
    public bool Eingebaut => Datei.Length == 0;
}

/// <summary>Was für die Siegerbilder gewählt ist: Aussehen, unser Auto, was nach dem Bestätigen
/// eines Ergebnisses geschieht, und welche Vorlagen ausgeschaltet sind.</summary>
public sealed class Siegerbildwahl
{
    /// <summary>Die Akzentfarbe als #RRGGBB; leer = die Vorgabe.</summary>
    public string Akzent { get; set; } = string.Empty;
    /// <summary>Unsere Fahrer fürs Bild, mit &amp; getrennt; leer = aus dem Ergebnis.</summary>
    public string Fahrertext { get; set; } = string.Empty;
    /// <summary>Ein eigenes Hintergrundbild; leer = dunkler Verlauf.</summary>
    public string Hintergrund { get; set; } = string.Empty;
    /// <summary>Welches Auto im Ergebnis unseres ist; leer = von selbst.</summary>
    public string UnserName { get; set; } = string.Empty;
    public bool NachBestaetigen { get; set; }
    public bool AnDiscord { get; set; }
    public bool AnWebseite { get; set; }
    public bool AlsShort { get; set; }
    /// <summary>Die Kennungen der ausgeschalteten Vorlagen; neue Vorlagen sind eingeschaltet.</summary>
    public List<string> Aus { get; set; } = [];

    /// <summary>Ist die Vorlage eingeschaltet?</summary>
    public bool Aktiv(Siegerbildvorlage vorlage) => !Aus.Contains(vorlage.Kennung);
}

/// <summary>Ein gebautes Bild: die Vorlage und der Pfad des Bildes, oder, wenn sie ausgelassen
/// wurde oder scheiterte, null und die Meldung dazu.</summary>
public sealed record Siegerbildergebnis(Siegerbildvorlage Vorlage, string? Pfad, string? Meldung);
