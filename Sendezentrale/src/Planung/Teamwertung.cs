namespace Sendezentrale.Planung;

/// <summary>
/// Die Werte der Teamwertung.
/// </summary>
public static class Teamwertung
{
    /// <summary>
    /// BestesAuto stores "bestes", so the constant name and stored text differ.
    /// </summary>
    public const string Summe = "summe";
    public const string BestesAuto = "bestes";
    public const string Keine = "keine";
}
