using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Werbekennzeichnung — ein Schildchen in der Sendung, damit der Zuschauer weiß, was er da sieht.
/// </summary>
public static class Werbekennzeichnung
{
    /// <summary>Die Vorgabe — und das, was gezeigt wird, wenn kein Text gesetzt ist.</summary>
    public const string Vorgabe = "Werbung";

    /// <summary>Die Erkennungszeichen der Lage.</summary>
    public const string ObenLinks = "oben-links", ObenMitte = "oben-mitte", ObenRechts = "oben-rechts",
                        UntenLinks = "unten-links", UntenMitte = "unten-mitte", UntenRechts = "unten-rechts";

    /// <summary>
    /// Der Schildtext — getrimmt, und leer wird die Vorgabe.
    /// </summary>
    public static string Text(string text)
    {
        var t = (text ?? string.Empty).Trim();
        // Null, empty and blank all give the default text, so there is always something to show.
        return t is { Length: > 0 } ? t : Vorgabe;
    }

    /// <summary>
    /// Der angezeigte Text — die Vorgaben kommen in der Sprache des Zuschauers, selbst getippte bleiben, wie sie sind.
    /// </summary>
    public static string Anzeige(string text)
    {
        var t = Text(text);
        // Only the exact default texts get translated; a user text that just resembles one is
        // shown unchanged, because Contains compares by ordinal.
        if (!Vorgaben.Contains(t)) return t;                                     // eigener Text: unangetastet
        // In English the default "Werbung" becomes "Ad"; every other default goes through
        // Sprache.Z.
        return Sprache.ZuschauerEnglisch && t == Vorgabe ? "Ad" : Sprache.Z(t);  // die Vorgaben kommen in der Sprache des Zuschauers
    }

    /// <summary>Die Lage — eine echte; alles andere ist die vorgegebene.</summary>
    public static string Lage(string lage)
        => Lagen.FirstOrDefault(l => string.Equals(l.Wert, (lage ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))?.Wert
           ?? ObenLinks;

    /// <summary>Die vorgegebenen Schildtexte.</summary>
    public static readonly IReadOnlyList<string> Vorgaben = Array.AsReadOnly(new[] { Vorgabe, "Werbesendung" });

    /// <summary>Die Lagen, die es gibt, mit ihren Bezeichnungen.</summary>
    public static readonly IReadOnlyList<Auswahloption> Lagen = Array.AsReadOnly(new[]
    {
        new Auswahloption(ObenLinks, "Oben links"), new Auswahloption(ObenMitte, "Oben mittig"), new Auswahloption(ObenRechts, "Oben rechts"),
        new Auswahloption(UntenLinks, "Unten links"), new Auswahloption(UntenMitte, "Unten mittig"), new Auswahloption(UntenRechts, "Unten rechts"),
    });

    /// <summary>
    /// Die vorgegebenen Einträge und die eigenen — in Reihenfolge, ohne Dopplung.
    /// </summary>
    public static IReadOnlyList<string> Optionen(IEnumerable<string> eigene)
        => Vorgaben.Concat((eigene ?? Array.Empty<string>()).Select(e => e.Trim()).Where(e => e.Length > 0))
                   .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Merkt sich einen selbst getippten Schildtext in <paramref name="eigene"/> — leer und schon bekannte nicht.</summary>
    public static bool Merken(List<string> eigene, string text)
    {
        var t = (text ?? string.Empty).Trim();
        // The comparison ignores case and includes the defaults, so "werbung" or a known entry is
        // not stored twice.
        if (t.Length == 0 || Optionen(eigene).Contains(t, StringComparer.OrdinalIgnoreCase)) return false;
        eigene.Add(t);
        return true;
    }
}
