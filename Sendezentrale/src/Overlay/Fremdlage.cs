using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>Eine Auswahl für die Lage eines Fremdoverlays.</summary>
/// <param name="Frei">Ob Ausschnitt und Lage frei gewählt sind.</param>
/// <param name="Text">Der Anzeigetext.</param>
public sealed record Fremdlage(bool Frei, string Text)
{
    /// <summary>
    /// Built anew on every access, so the texts follow the language currently set.
    /// </summary>
    public static IReadOnlyList<Fremdlage> Alle =>
    [
        new(false, Sprache.T("ganze Fläche")),
        new(true, Sprache.IstEnglisch ? "Crop" : "Ausschnitt"),
    ];
}
