namespace Sendezentrale.Highlights;

/// <summary>
/// Eine Zeile der Rangliste aus einem Standbild: Platz, Name, Status, Startnummer, ob der Platz
/// dastand (sonst nach der Reihenfolge vergeben) und die Oberkante der Zeile im Bild.
/// </summary>
public sealed record Ranglistenzeile(int Platz, string Name, string Status, string Startnummer, bool PlatzGelesen, double Oben);

/// <summary>Ein Platz der zusammengeführten Rangliste, mit den Stimmen der Standbilder und dem Abgleich.</summary>
public sealed class Ranglisteneintrag
{
    public int Platz { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "ziel";
    public string Startnummer { get; set; } = string.Empty;

    /// <summary>Wie viele Standbilder den gewählten Namen lasen.</summary>
    public int Stimmen { get; set; }

    /// <summary>Wie viele Standbilder zu diesem Platz etwas lasen.</summary>
    public int Bilder { get; set; }

    /// <summary>Alle verschiedenen Lesarten des Namens.</summary>
    public List<string> Lesarten { get; set; } = [];

    /// <summary>Der Name steht genau so unter den bekannten Fahrern.</summary>
    public bool Bekannt { get; set; }

    /// <summary>Der nächste bekannte Name, wenn der gelesene nicht bekannt ist; sonst leer.</summary>
    public string Vorschlag { get; set; } = string.Empty;

    /// <summary>Derselbe Name steht auch auf einem anderen Platz.</summary>
    public bool Doppelt { get; set; }

    /// <summary>Zu prüfen: doppelt, oder der Name hat keine Mehrheit der Standbilder.</summary>
    public bool Unsicher => Doppelt || (Bilder > 1 && Stimmen * 2 <= Bilder);
}

/// <summary>Das Ergebnis einer Ablesung: die Einträge, wie viele Standbilder gefragt und gelesen wurden, und das erste davon.</summary>
public sealed record Ranglistenlesung(IReadOnlyList<Ranglisteneintrag> Eintraege, int Bilder, int Gelesen, string ErstesBild);

/// <summary>Wie eine Rangliste gelesen wird: auf Wunsch nur Namen innerhalb einer Spalte (Anteile der Bildbreite).</summary>
public sealed class Ranglistenoptionen
{
    public bool MitSpalte { get; set; }
    public double SpalteVon { get; set; }
    public double SpalteBis { get; set; } = 1;

    /// <summary>Ohne Spalte: jeder Name im Bild zählt.</summary>
    public static Ranglistenoptionen Vorgabe => new();
}
