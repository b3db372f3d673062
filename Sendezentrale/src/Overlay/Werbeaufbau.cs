using System.Collections.Generic;

namespace Sendezentrale.Overlay;

/// <summary>
/// Wie ein Werbemotiv sich zeigt: Bild mit Text rechts, Bild mit Text
/// unten oder nur das Bild.
/// </summary>
public static class Werbeaufbau
{
    /// <summary>
    /// These lowercase words are what gets stored and compared. Changing one orphans settings
    /// already saved with the old word.
    /// </summary>
    public const string Rechts = "rechts";
    public const string Unten = "unten";
    public const string Bild = "bild";

    /// <summary>So hoch ist das Feld mit Text unter dem Bild.</summary>
    public const int TextHoeheUnten = 130;

    /// <summary>Die Höhe des Kennungsbalkens, wenn die Kennung unten an der Bildkante liegt.</summary>
    public const int KennungHoehe = 22;

    /// <summary>Die Arten des Aufbaus, in der Reihenfolge der Liste.</summary>
    public static readonly IReadOnlyList<(string Wert, string Bezeichnung)> Alle =
    [
        (Rechts, "Bild + Text rechts"),
        (Unten, "Bild + Text unten"),
        (Bild, "nur Bild"),
    ];

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, blank or unknown values become Rechts, so
    /// callers always get one of the three constants.
    /// </summary>
    public static string Normieren(string? wert) => (wert ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Unten => Unten,
        Bild => Bild,
        _ => Rechts,
    };
}
