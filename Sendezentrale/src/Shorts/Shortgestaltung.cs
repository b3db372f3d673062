using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Sendezentrale.Overlay;



namespace Sendezentrale.Shorts;

/// <summary>Eingesetzte Textwerte je Platzhalter-Name (case-insensitiv).</summary>
public sealed class Shortwerte : Dictionary<string, string>
{
    /// <summary>
    /// Only letters between braces count as a placeholder. Text like "{kanal2}" stays literal in
    /// both Fehlt and Einsetzen; unknown names are replaced with an empty string.
    /// </summary>
    static readonly Regex Platzhalter = new(@"\{([a-z]+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keys compare case-insensitively, so "{Kanal}" and "{kanal}" read the same value. Calling Add
    /// with a second spelling of the same key throws.
    /// </summary>
    public Shortwerte() : base(StringComparer.OrdinalIgnoreCase) { }

    /// <summary>Ob einer der benutzten Platzhalter keinen oder einen leeren Wert hat.</summary>
    public bool Fehlt(string? text) =>
        Platzhalter.Matches(text ?? string.Empty).Any(m => !TryGetValue(m.Groups[1].Value, out var v) || v.Trim().Length == 0);

    /// <summary>Werte eingesetzt; leere Platzhalterstellen und offene Trennpunkte entfernt.</summary>
    public string Einsetzen(string? text) => Regex.Replace(Regex.Replace(
        Platzhalter.Replace(text ?? string.Empty, m => TryGetValue(m.Groups[1].Value, out var v) ? v : string.Empty),
        @"\s*·\s*(?=\||$)", string.Empty), @"(?<=^|\|)\s*·\s*", string.Empty).Trim();
}

/// <summary>Ein Texteinsatz und sein Design-Name.</summary>
public sealed class Shorttexte
{
    public string Design { get; set; } = string.Empty;
    public Shortdesign? Eigenes { get; set; }
    public List<Shorttext> Texte { get; set; } = new();
}

/// <summary>Die Gestaltung einer Folge: Design, Kamerarechteck, Texte, Werte.</summary>
public sealed class Shortgestaltung
{
    /// <summary>Das Design dieser Folge.</summary>
    public required Shortdesign Design { get; init; }
    /// <summary>Das Kamerarechteck dieser Folge (null: aus der Standardnische).</summary>
    public Prozentrechteck? Kamera { get; init; }
    /// <summary>Die Texte dieser Folge.</summary>
    public List<Shorttext> Texte { get; init; } = new();
    /// <summary>Marken-Regeln anwenden?</summary>
    public bool Regeln { get; init; } = true;
    /// <summary>Die eingesetzten Werte.</summary>
    public Shortwerte Werte { get; init; } = new Shortwerte();

    /// <summary>Bild-Filter dieser Folge (<see cref="Shortdesign.Bildfilter(Prozentrechteck?)"/>).</summary>
    public string Bildfilter => Design.Bildfilter(Kamera);
}
