namespace Sendezentrale.Highlights;

/// <summary>Ein Posten im Zähler-Block: Kennung, Anzeigename, Schriftfarbe,
/// Zahlenart (<see cref="Zaehlwert"/>), ob er im Gesamt gezeigt wird, und ein optionaler
/// Ausgangswert.</summary>
public sealed record Zaehlerposten(string Kennung, string Anzeige, string Farbe,
    Zaehlwert Wert, bool GesamtZeigen = true, string Ausgang = "");
