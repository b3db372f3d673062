namespace Sendezentrale.Einrichtung;

/// <summary>Was der Bereichsschutz prüft oder anrät: Enhanced Broadcasting, Backtrack, die
/// Bildrate im Spiel und den Start als Administrator.</summary>
public enum Schonpunkt
{
    EnhancedBroadcasting,
    Backtrack,
    Bildrate,
    Administrator,
}

/// <summary>Wie es um einen Punkt steht: gut, nur ein Hinweis, oder schlecht.</summary>
public enum Schonstand
{
    Gut,
    Hinweis,
    Schlecht,
}

/// <summary>
/// Eine Zeile des Bereichsschutzes: der Punkt, sein Stand, der Titel und der Text der Zeile.
/// </summary>
public sealed record Schonzeile(Schonpunkt Punkt, Schonstand Stand, string Titel, string Zeile);

/// <summary>
/// Die Profile und Mehrspurprofile, ob Vertical da ist, ob Backtrack an ist, und die
/// Grafikkarte.
/// </summary>
public sealed record Obsschonstand(
    IReadOnlyList<string> Profile,
    IReadOnlyList<string> MehrspurProfile,
    bool VerticalDa,
    bool BacktrackAn,
    string Grafikkarte);
