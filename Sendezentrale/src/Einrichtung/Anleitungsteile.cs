using System.Collections.Generic;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>Was ein Anleitungsstück ist: Text, Link oder ein Wert zum Kopieren.</summary>
public enum Teilart { Text, Link, Kopieren }

/// <summary>
/// Wert stays empty for text parts. It holds the link address or the text to copy.
/// </summary>
public sealed record Anleitungsteil(Teilart Art, string Text, string Wert = "")
{
    /// <summary>
    /// Only the shown text goes through Sprache.T. Addresses and copy values are kept exactly as
    /// given.
    /// </summary>
    public static Anleitungsteil T(string text) => new(Teilart.Text, Sprache.T(text));
    public static Anleitungsteil L(string text, string adresse) => new(Teilart.Link, Sprache.T(text), adresse);
    public static Anleitungsteil K(string beschriftung, string wert) => new(Teilart.Kopieren, Sprache.T(beschriftung), wert);
}

/// <summary>Ein Schritt der Anleitung: seine Teile und was hinter ihm steht.</summary>
public sealed record Anleitungsschritt(
    IReadOnlyList<Anleitungsteil> Teile,
    Schrittanhang Anhang = Schrittanhang.Nichts);

/// <summary>Ein Abschnitt der Anleitung: eine Kopfzeile und ihre Schritte.</summary>
public sealed record Anleitungsabschnitt(string Titel, IReadOnlyList<Anleitungsschritt> Schritte);
