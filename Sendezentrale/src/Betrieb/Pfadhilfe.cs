using System.IO;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Pfade im Design stehen entweder relativ zu einem Grundordner oder absolut. Diese Hilfe
/// wandelt zwischen beiden Formen.
/// </summary>
public static class Pfadhilfe
{
    /// <summary>
    /// Der Pfad relativ zu <paramref name="grundordner"/>, wenn er darunter liegt, sonst wie er steht.
    /// </summary>
    public static string RelativWennMoeglich(string voll, string grundordner)
    {
        var pfad = (voll ?? string.Empty).Trim();
        var grund = (grundordner ?? string.Empty).Trim();
        if (pfad.Length == 0 || grund.Length == 0)
        {
            return pfad;
        }
        try
        {
            // Throws ArgumentException for invalid paths; then the input is returned unchanged.
            var relativ = Path.GetRelativePath(grund, pfad);
            // A result starting with ".." lies outside, and a rooted result means another drive;
            // both keep the full path.
            return !relativ.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relativ)
                ? relativ : pfad;
        }
        catch (ArgumentException)
        {
            return pfad;
        }
    }

    /// <summary>
    /// Das Gegenst&#252;ck &#8212; ein relativer Wert wird an den Grundordner geh&#228;ngt, ein absoluter
    /// bleibt, wie er ist.
    /// </summary>
    public static string Voll(string wert, string grundordner)
    {
        var pfad = (wert ?? string.Empty).Trim();
        var grund = (grundordner ?? string.Empty).Trim();
        if (pfad.Length == 0)
        {
            return string.Empty;
        }
        try
        {
            // Empty grundordner leaves a relative value relative rather than resolving it against
            // the working folder.
            return Path.IsPathRooted(pfad) || grund.Length == 0
                ? pfad : Path.Combine(grund, pfad);
        }
        catch (ArgumentException)
        {
            return pfad;
        }
    }
}
