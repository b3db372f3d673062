using Sendezentrale.Sprachen;

namespace Sendezentrale.Shorts;

/// <summary>
/// Welchen Teil des Spielbilds eine Spiel-Ebene zeigt: mittig, links oder rechts bündig auf ihr
/// Seitenverhältnis beschnitten, oder ein von Hand aufgezogener Ausschnitt.
/// </summary>
public static class Spielausschnitte
{
    public const string Mitte = "mitte";
    public const string Links = "links";
    public const string Rechts = "rechts";
    public const string Hand = "hand";

    /// <summary>Die Werte, in der Reihenfolge der Auswahl.</summary>
    public static IReadOnlyList<string> Alle { get; } = [Mitte, Links, Rechts, Hand];

    /// <summary>Wie ein Wert in der Auswahl heisst; unbekannte bleiben, wie sie sind.</summary>
    public static string Name(string wert) => wert switch
    {
        Mitte => Sprache.T("mittig"),
        Links => Sprache.T("links bündig"),
        Rechts => Sprache.T("rechts bündig"),
        Hand => Sprache.T("von Hand"),
        _ => wert,
    };
}
