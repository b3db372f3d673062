namespace Sendezentrale.Regie;

/// <summary>
/// Ein Befund der Prüfung: Stufe, Titel, die belegende Zeile, die Wirkung, die Schritte zur
/// Abhilfe und das Erwartete.
/// </summary>
public sealed record Befund(
    string Kennung,
    Befundstufe Stufe,
    string Titel,
    string Zeile,
    string Beleg,
    string Wirkung,
    IReadOnlyList<string> Schritte,
    string Erwartet);

/// <summary>
/// Eine Zahl der Auswertung mit Wert, Unterzeile, Ampelfarbe und ihrer Herleitung.
/// </summary>
public sealed record Kennzahl(string Name, string Wert, string Unter, Ampel Farbe, string Herleitung);
