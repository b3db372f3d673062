namespace Sendezentrale.Settings;

/// <summary>Was beim Lesen der Einstellungen herauskam.</summary>
/// <param name="Einstellungen">Die Einstellungen — bei einer unlesbaren Datei die Vorgaben.</param>
/// <param name="Zustand">Woher sie kommen.</param>
/// <param name="Meldung">Eine Zeile für den Benutzer; leer, wenn es nichts zu sagen gibt.</param>
public sealed record Ladeergebnis(Einstellungen Einstellungen, Ladezustand Zustand, string Meldung)
{
    /// <summary>
    /// Whether saving is allowed: never after an unreadable file, so the defaults shown then
    /// cannot replace it.
    /// </summary>
    public bool DarfSpeichern => Zustand != Ladezustand.Unlesbar;
}
