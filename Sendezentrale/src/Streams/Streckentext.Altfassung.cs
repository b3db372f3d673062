/*
 * Formats a track as one text block (name, optional facts, then history) and swaps one such block
 * for another inside a longer text. The new block goes just before the position
 * Auftritt.EinladungFinden returns, or at the end if it returns a negative index.
 */
using System.Text.RegularExpressions;

namespace Sendezentrale.Streams;

public static class Streckentext
{
    public static string Block(Rennstrecke strecke)
    {
        // A null track or a blank name gives null, not an empty string.
        if (strecke == null || strecke.Name.Trim().Length == 0)
        {
            return null;
        }
        string fakten = strecke.Fakten();
        string kopf = fakten.Length > 0 ? strecke.Name.Trim() + " — " + fakten : strecke.Name.Trim();
        string geschichte = strecke.Geschichte.Trim();
        if (geschichte.Length <= 0)
        {
            return kopf;
        }
        return kopf + "\n" + geschichte;
    }

    public static string Einsetzen(string text, string alt, string neu)
    {
        string ergebnis = (text ?? string.Empty).Replace("\r\n", "\n");
        if (!string.IsNullOrEmpty(alt))
        {
            int stelle = ergebnis.IndexOf(alt, System.StringComparison.Ordinal);
            if (stelle >= 0)
            {
                ergebnis = ergebnis.Remove(stelle, alt.Length);
            }
        }
        // Collapses two or more blank lines, even ones holding spaces or tabs, into one: "a\n\n
        // \n\nb" becomes "a\n\nb".
        ergebnis = Regex.Replace(ergebnis, "\\n[ \\t]*\\n(?:[ \\t]*\\n)+", "\n\n").Trim();
        // An empty new block, or one already in the text, adds nothing, so it is never inserted
        // twice.
        if (string.IsNullOrEmpty(neu) || ergebnis.Contains(neu, System.StringComparison.Ordinal))
        {
            return ergebnis;
        }
        int einladung = Auftritt.EinladungFinden(ergebnis);
        if (einladung < 0)
        {
            if (ergebnis.Length != 0)
            {
                return ergebnis + "\n\n" + neu;
            }
            return neu;
        }
        // Text before the invitation loses its trailing whitespace, so exactly one blank line
        // separates it from the new block.
        string davor = ergebnis.Substring(0, einladung).TrimEnd();
        return (davor.Length > 0 ? davor + "\n\n" : string.Empty) + neu + "\n\n" + ergebnis.Substring(einladung);
    }
}
