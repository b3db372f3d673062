using System.Collections.Generic;

namespace Sendezentrale.Overlay;

/// <summary>
/// Wie Werbung gezeigt wird. Als festgeschriebene Worte, nicht als das,
/// was im Bearbeitungsfeld steht: nachgeschlagen wird, was in den
/// Einstellungen liegt, ein übersetzter Begriff wäre nicht wiederzufinden.
/// </summary>
public static class Werbearten
{
    /// <summary>
    /// These stored words must stay as they are, because settings are looked up by them and not by
    /// the translated label.
    /// </summary>
    public const string Takt = "takt";
    public const string Durchlauf = "durchlauf";
    public const string Dauernd = "dauernd";

    /// <summary>Sortiert, wie sie auf dem Auswahlfeld stehen; der Wert ist, was eine Vorlage schreibt.</summary>
    public static readonly IReadOnlyList<(string Wert, string Bezeichnung)> Alle =
    [
        (Takt, "Takt"),
        (Durchlauf, "Durchlauf"),
        (Dauernd, "Dauernd"),
    ];

    /// <summary>
    /// Null, blank or unknown values fall back to Takt. Case and surrounding spaces are ignored.
    /// </summary>
    public static string Normieren(string? wert) => (wert ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Durchlauf => Durchlauf,
        Dauernd => Dauernd,
        _ => Takt,
    };
}
