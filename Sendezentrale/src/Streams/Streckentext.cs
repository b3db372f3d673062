using System;
using System.Text.RegularExpressions;

namespace Sendezentrale.Streams;

/// <summary>
/// Aufbereiten und Einsetzen des Strecken-Textes für den Stream.
/// </summary>
public static class Streckentext
{
    /// <summary>
    /// Name, Fakten und Geschichte als ein Block. Die Geschichte steht in einer
    /// eigenen Zeile unter Name und Fakten. Null, wenn die Strecke fehlt oder
    /// keinen Namen hat.
    /// </summary>
    public static string? Block(Rennstrecke? strecke)
    {
        if (strecke is null || strecke.Name.Trim().Length == 0)
        {
            return null;
        }

        var fakten = strecke.Fakten();
        var kopf = fakten.Length > 0 ? strecke.Name.Trim() + " — " + fakten : strecke.Name.Trim();
        var geschichte = strecke.Geschichte.Trim();
        return geschichte.Length > 0 ? kopf + "\n" + geschichte : kopf;
    }

    /// <summary>
    /// Entfernt <paramref name="alt"/> aus dem Text und setzt <paramref name="neu"/> vor den Hinweis auf die Sendung; fehlt der Hinweis, ans Ende.
    /// </summary>
    /// <remarks>
    /// Steht <paramref name="neu"/> schon im Text, bleibt der Text, wie er ist.
    /// </remarks>
    public static string Einsetzen(string text, string alt, string neu)
    {
        // Normalising CRLF first lets an "\n"-separated block match text pasted with Windows line
        // endings. The result always uses "\n".
        var einzeilig = (text ?? string.Empty).Replace("\r\n", "\n");
        if (!string.IsNullOrEmpty(alt)) {
            var index = einzeilig.IndexOf(alt, StringComparison.Ordinal);
            if (index >= 0) {
                // Only the first occurrence of the old block is removed.
                einzeilig = einzeilig.Remove(index, alt.Length);
            }
        }

        // Collapses any run of two or more blank or whitespace-only lines into one blank line, so
        // removing the old block leaves no gap. Trim then drops leading and trailing breaks.
        einzeilig = Regex.Replace(einzeilig, @"\n[ \t]*\n(?:[ \t]*\n)+", "\n\n").Trim();
        // When the new block is already present, the cleaned text is returned without a second
        // copy.
        if (string.IsNullOrEmpty(neu) || einzeilig.Contains(neu, StringComparison.Ordinal)) {
            return einzeilig;
        }

        var hinweis = einzeilig.IndexOf("Ihr wollt mehr? Dann kommt vorbei ", StringComparison.OrdinalIgnoreCase);
        if (hinweis < 0) {
            return einzeilig.Length == 0 ? neu : einzeilig + "\n\n" + neu;
        }

        var vor = einzeilig[..hinweis].TrimEnd();
        // The block and its invitation are separated by exactly one blank line, e.g.
        // "A\n\nneu\n\nIhr wollt mehr?…".
        return (vor.Length > 0 ? vor + "\n\n" : string.Empty) + neu + "\n\n" + einzeilig[hinweis..];
    }
}
