using System.Text.RegularExpressions;

namespace Sendezentrale.YouTube;

/// <summary>
/// Wann eine Aufnahme begonnen hat. Die Zeit steht in fast jedem Aufnahmenamen
/// (z. B. „2024-05-01 19-30-00“); fehlt sie, gilt die Erstellungszeit der Datei.
/// </summary>
public static class Aufnahmezeit
{
    /// <summary>
    /// The lookarounds reject a match inside a longer digit run; date and time may be split by
    /// space, underscore or T, the time parts by dash, dot or colon.
    /// </summary>
    private static readonly Regex Muster = new(
        @"(?<!\d)(\d{4})-(\d{2})-(\d{2})[ _T](\d{2})[-.:](\d{2})[-.:](\d{2})(?!\d)",
        RegexOptions.Compiled);

    /// <summary>Die im Dateinamen ausgewiesene Zeit — und damit die der Sendung.</summary>
    public static DateTime? AusDateiname(string pfad)
    {
        var treffer = Muster.Match(Path.GetFileNameWithoutExtension(pfad));
        if (!treffer.Success) return null;
        var z = treffer.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The pattern checks only digit counts, so a month 13 or a 31 February lands here and
        // yields null instead of throwing.
        try { return new DateTime(z[0], z[1], z[2], z[3], z[4], z[5]); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Wann sie begann. Der Dateiname zuerst; sonst die Erstellungszeit der Datei, falls es sie gibt.
    /// </summary>
    public static DateTime? Ermitteln(string pfad)
    {
        // A time parsed from the name always wins over the file system time.
        if (AusDateiname(pfad) is { } genau) return genau;
        try { return File.Exists(pfad) ? File.GetCreationTime(pfad) : null; }
        catch { return null; }
    }
}
