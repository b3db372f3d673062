namespace Sendezentrale.Regie;

/// <summary>
/// Die Farbe einer Lampe, nach Schwere geordnet: der grössere Wert ist der schlimmere, so nimmt
/// <see cref="Obsampel.Gesamt"/> den grössten.
/// </summary>
public enum Ampel
{
    /// <summary>Nichts läuft, nichts zu melden.</summary>
    Aus,
    Gruen,
    Gelb,
    Rot,
}
