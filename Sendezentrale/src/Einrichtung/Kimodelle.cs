namespace Sendezentrale.Einrichtung;

/// <summary>
/// Die Gemini-Modelle, die zur Auswahl stehen, und ihre Vorgaben.
/// </summary>
public static class Kimodelle
{
    /// <summary>Vorgabe für das Textmodell.</summary>
    public const string Text = "gemini-2.5-flash";

    /// <summary>Vorgabe für das Bildmodell.</summary>
    public const string Bild = "gemini-2.5-flash-image";

    /// <summary>
    /// Kennzeichen im Modellnamen, das ein Bildmodell tragen muss.
    /// </summary>
    public const string Bildkennzeichen = "image";

    /// <summary>Die wählbaren Textmodelle.</summary>
    public static readonly IReadOnlyList<Auswahloption> Textmodelle =
    [
        new("gemini-2.5-flash", "gemini-2.5-flash"),
        new("gemini-2.5-pro",   "gemini-2.5-pro"),
        new("gemini-2.0-flash", "gemini-2.0-flash"),
    ];

    /// <summary>Die wählbaren Bildmodelle.</summary>
    public static readonly IReadOnlyList<Auswahloption> Bildmodelle =
    [
        new(Bild, Bild),
    ];

    /// <summary>
    /// Each Wert is the draft count as text; the Anzeige carries the singular or plural wording.
    /// </summary>
    public static readonly IReadOnlyList<Auswahloption> Entwuerfe =
    [
        new("1", "1 Entwurf"),
        new("2", "2 Entwürfe"),
        new("3", "3 Entwürfe"),
    ];
}
