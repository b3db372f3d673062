using System.Text.Json.Serialization;

namespace Sendezentrale.Einrichtung;

/// <summary>Der Bauplan einer Live-Sammlung: die Bausteine, aus denen sie besteht, und was heute darin fehlt.
/// Reine Beschreibung — ein Bauplan baut nichts, er sagt nur, worauf gewartet wird</summary>
public sealed record Bauplan(
    string Sammlung,
    IReadOnlyList<string> Szenen,
    IReadOnlyList<Bauschritt> Schritte,
    int Videos,
    IReadOnlyList<string> Fehlend)
{
    /// Die Vorlagen, auf die sich die Bausteine des Bauplans stützen — die Herkunft jedes abgeschauten Bausteins, ohne
    /// Doppelte (Groß-/Kleinschreibung egal). Leitet sich aus den Bauschritten ab und wird nicht mitgesichert
    [JsonIgnore]
    public IReadOnlyList<string> Vorlagen =>
        Schritte.Where(s => s.Art == Bauart.Abschauen && s.Herkunft.Length > 0)
            .Select(s => s.Herkunft).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
