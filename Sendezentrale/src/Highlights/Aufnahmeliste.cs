using System.Linq;
using System.Text.RegularExpressions;
using Sendezentrale.YouTube;
using static Sendezentrale.Highlights.Highlightschnitt;

namespace Sendezentrale.Highlights;

/// <summary>Was vom Film noch übrig ist und wie schwer es ist.</summary>
public sealed record Aufnahme(string Datei, DateTime Zeit, long Groesse)
{
    /// <summary>
    /// Only the name with its extension, without the folder.
    /// </summary>
    public string Dateiname => Path.GetFileName(Datei);
    /// <summary>
    /// Uses binary units with one decimal in the current culture. For example, 1 610 612 736 bytes
    /// gives "1.5", or "1,5" under German settings.
    /// </summary>
    public string Gigabyte => (Groesse / 1024.0 / 1024 / 1024).ToString("0.0");
}

/// <summary>
/// Welche Dateien in den Aufnahmeordnern Aufnahmen sind, und die letzten davon.
/// </summary>
public static class Aufnahmeliste
{
    /// <summary>Diese Endungen zählen als Film.</summary>
    public static readonly IReadOnlyList<string> Endungen = [".mkv", ".mp4", ".mov", ".flv", ".ts"];

    /// <summary>So lange bleibt ein Film unangetastet, sonst reißt die Aufnahme ein.</summary>
    public static readonly TimeSpan Ruhe = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Matches only at the end of the name without its extension, ignoring case. "Rennen_SHORT.mp4"
    /// is a short; "Rennen_short_2.mp4" is not.
    /// </summary>
    private static readonly Regex Shortmuster = new(@"_short$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Ob die Datei eine Aufnahme ist — ein Film, weder K/D-Video noch Short.</summary>
    public static bool IstAufnahme(string pfad)
    {
        // The extension is lowercased first, so ".MKV" counts as a film.
        if (!Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant())) return false;
        if (IstKdDatei(pfad)) return false;
        return !Shortmuster.IsMatch(Path.GetFileNameWithoutExtension(pfad));
    }

    /// <summary>
    /// Die zuletzt geschriebenen Aufnahmen aus mehreren Ordnern, neueste zuerst.
    /// </summary>
    public static IReadOnlyList<Aufnahme> Letzte(
        IEnumerable<string> ordner, int hoechstens = 40, DateTime? jetzt = null)
    {
        // Files written within the last 30 seconds are skipped because they may still be
        // recording. With jetzt = 12:00:30, only files last written at or before 12:00:00 count.
        // Passing jetzt makes the cut-off testable.
        var grenze = (jetzt ?? DateTime.Now) - Ruhe;
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var liste = new List<Aufnahme>();
        // Folder names are trimmed, blank entries are dropped, and duplicates are removed ignoring
        // case. The HashSet below still catches the same folder reached under a different
        // spelling.
        foreach (var ordnername in ordner.Select(x => x.Trim()).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(ordnername)) continue;
            IReadOnlyList<FileInfo> dateien;
            // The listing is read once into a list, because it is walked twice. A folder that
            // fails to list is skipped entirely rather than aborting the whole result.
            try { dateien = new DirectoryInfo(ordnername).EnumerateFiles().ToList(); }
            catch (Exception) { continue; } // ein Ordner, den die Freigabe verwehrt
            // Holds base names of finished, non-empty MP4s only, under the same 30-second and size
            // rules. An MKV is then dropped only when its MP4 twin is complete; an MP4 still being
            // written does not hide the MKV.
            var mkvs = new HashSet<string>(dateien
                .Where(d => d.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) && d.Length > 0
                            && d.LastWriteTime <= grenze)
                .Select(d => Path.GetFileNameWithoutExtension(d.Name)), StringComparer.OrdinalIgnoreCase);
            foreach (var datei in dateien)
            {
                // Empty files and files still inside the quiet period are skipped, as are K/D
                // videos and shorts.
                if (!IstAufnahme(datei.FullName) || datei.Length == 0 || datei.LastWriteTime > grenze) continue;
                if (datei.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                    && mkvs.Contains(Path.GetFileNameWithoutExtension(datei.Name))) continue; // zu dieser MKV gibt es schon die MP4
                if (!gesehen.Add(datei.FullName)) continue; // derselbe Ordner doppelt notiert
                // The time in the file name is preferred, because copying a file changes its write
                // time. The write time is the fallback when the name carries no time.
                liste.Add(new Aufnahme(datei.FullName,
                    Aufnahmezeit.AusDateiname(datei.FullName) ?? datei.LastWriteTime, datei.Length));
            }
        }
        // Sorting happens across all folders together, newest first. Math.Max keeps at least one
        // entry even for hoechstens of 0 or less.
        return liste.OrderByDescending(a => a.Zeit).Take(Math.Max(1, hoechstens)).ToList();
    }

    /// <summary>
    /// Shortcut for a single folder. jetzt stays at the current time.
    /// </summary>
    public static IReadOnlyList<Aufnahme> Letzte(string ordner, int hoechstens = 40)
        => Letzte([ordner], hoechstens);
}
