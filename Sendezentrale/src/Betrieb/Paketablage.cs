using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Wo Dateien aus einem gezippten Paket <b>sicher</b> zu liegen kommen. Eine vorhandene Datei mit
/// anderem Inhalt bleibt unangetastet; daneben kommt ein neuer Name, und zur&#252;ckgegeben wird,
/// was tats&#228;chlich abgelegt wurde.
/// </summary>
public static class Paketablage
{
    /// <summary>
    /// Ob die Datei denselben Inhalt hat wie der Eintrag (gleiche L&#228;nge und SHA-256).
    /// </summary>
    public static bool GleicherInhalt(string datei, ZipArchiveEntry eintrag)
    {
        var info = new FileInfo(datei);
        if (!info.Exists || info.Length != eintrag.Length)
        {
            return false;
        }
        using var eigen = File.OpenRead(datei);
        using var im = eintrag.Open();
        // Lengths already match here, so only the hashes are compared; both streams are read to
        // the end.
        return SHA256.HashData(eigen).AsSpan().SequenceEqual(SHA256.HashData(im));
    }

    /// <summary>Welche Datei <i>wirklich</i> abgelegt wurde &#8212; relativ zum Zielordner und voll.</summary>
    public sealed record Abgelegt(string Relativ, string Voll, Ausgang Ausgang);

    /// <summary>
    /// Was mit dem Dateinamen geschah: <see cref="Neu"/> (wurde angelegt), <see cref="Vorhanden"/> (lag
    /// da und entspricht dem Paket) oder <see cref="Umbenannt"/> (lag da, hielt aber etwas anderes,
    /// und ein Name daneben hat es aufgefangen).
    /// </summary>
    public enum Ausgang { Neu, Vorhanden, Umbenannt }

    /// <summary>Bereits gepackte Medien werden nur gespeichert, alles andere bestm&#246;glich gepackt.</summary>
    public static CompressionLevel Packstufe(string datei) =>
        Path.GetExtension(datei).ToLowerInvariant() is
            ".mp4" or ".jpg" or ".mp3" or ".mov" or ".mkv" or ".avi" or ".png" or ".gif" or ".ogg"
                or ".webm" or ".jpeg" or ".webp"
            ? CompressionLevel.NoCompression
            : CompressionLevel.Optimal;

    /// <summary>Der volle Pfad im Zielordner &#8212; oder <c>null</c>, wenn der Pfad aus ihm heraus zeigt.</summary>
    public static string? ImOrdner(string zielordner, string relativ)
    {
        // The trailing separator stops "C:\Ziel2" from passing as inside "C:\Ziel".
        var basis = Path.GetFullPath(zielordner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var ziel = Path.GetFullPath(Path.Combine(basis, relativ));
        // The folder itself is rejected too: a path that resolves to exactly the base has no file
        // name.
        return ziel.StartsWith(basis, StringComparison.OrdinalIgnoreCase) && ziel.Length > basis.Length
            ? ziel : null;
    }

    /// <summary>
    /// Macht aus einem Pfad im Paket einen relativen Windows-Pfad: ohne Laufwerk, ohne ung&#252;ltige
    /// Zeichen und ohne <c>.</c> oder <c>..</c>.
    /// </summary>
    public static string Bereinigen(string relativ)
    {
        var wert = (relativ ?? string.Empty).Trim().Replace('/', '\\');
        // Drops a drive prefix like "C:" so an entry cannot name an absolute path.
        if (wert.Length >= 2 && wert[1] == ':')
        {
            wert = wert[2..];
        }
        var ungueltig = Path.GetInvalidFileNameChars();
        // Invalid characters are removed and trailing dots trimmed per part, since Windows drops
        // them; a part like "..." becomes empty and is dropped.
        var teile = wert.Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(teil => new string(teil.Where(c => !ungueltig.Contains(c)).ToArray()).Trim()
                .TrimEnd('.'))
            .Where(teil => teil.Length > 0 && teil != "." && teil != "..")
            .ToList();
        return string.Join('\\', teile);
    }

    /// <summary>
    /// Legt den Eintrag im Zielordner ab. <b>Neu</b>: die Datei wird dort angelegt.
    /// <see cref="Ausgang.Vorhanden"/>: dort liegt schon eine Datei mit demselben Inhalt &#8212; dann
    /// bleibt alles, wie es ist. <see cref="Ausgang.Umbenannt"/>: liegt dort etwas <i>anderes</i>,
    /// bleibt es in Ruhe, und der Eintrag kommt unter <c>name-2.ext</c>, <c>name-3.ext</c> usw.
    /// daneben; liegt dort schon derselbe Inhalt, wird dieser genommen.
    /// </summary>
    public static Abgelegt Ablegen(ZipArchiveEntry eintrag, string zielordner, string? wunschRelativ)
    {
        var relativ = Bereinigen(wunschRelativ ?? string.Empty);
        if (relativ.Length == 0)
        {
            // Falls back to the entry's own file name, without its folders from the package.
            relativ = Bereinigen(eintrag.Name);
        }
        if (relativ.Length == 0)
        {
            throw new InvalidOperationException(
                Sendezentrale.Sprachen.Sprache.T("Die Datei «{0}» im Paket hat keinen brauchbaren Namen.",
                eintrag.FullName));
        }
        // Bereinigen already removes "..", so this is a second guard on the combined path.
        string voll = ImOrdner(zielordner, relativ) ?? throw new InvalidOperationException(
            Sendezentrale.Sprachen.Sprache.T("Die Datei «{0}» im Paket zeigt aus dem Zielordner heraus.",
            eintrag.FullName));
        var elternordner = Path.GetDirectoryName(voll)!;
        Directory.CreateDirectory(elternordner);

        if (!File.Exists(voll))
        {
            // overwrite false: if a file appears in between, this throws instead of replacing it.
            eintrag.ExtractToFile(voll, false);
            return new Abgelegt(relativ, voll, Ausgang.Neu);
        }
        if (GleicherInhalt(voll, eintrag))
        {
            return new Abgelegt(relativ, voll, Ausgang.Vorhanden);
        }
        var stamm = Path.GetFileNameWithoutExtension(voll);
        var endung = Path.GetExtension(voll);
        // Tries name-2 up to name-999; a candidate with the same content is reused instead of
        // adding another copy.
        for (int nr = 2; nr < 1000; nr++)
        {
            var kandidat = Path.Combine(elternordner, $"{stamm}-{nr}{endung}");
            var kandidatRelativ = Path.GetRelativePath(Path.GetFullPath(zielordner), kandidat);
            if (!File.Exists(kandidat))
            {
                eintrag.ExtractToFile(kandidat, false);
                return new Abgelegt(kandidatRelativ, kandidat, Ausgang.Umbenannt);
            }
            if (GleicherInhalt(kandidat, eintrag))
            {
                return new Abgelegt(kandidatRelativ, kandidat, Ausgang.Umbenannt);
            }
        }
        // After 998 taken names, a timestamp name like "logo-20240101120000.png"; this can still
        // throw if that name exists.
        var zeitname = Path.Combine(elternordner, $"{stamm}-{DateTime.Now:yyyyMMddHHmmss}{endung}");
        eintrag.ExtractToFile(zeitname, false);
        return new Abgelegt(Path.GetRelativePath(Path.GetFullPath(zielordner), zeitname), zeitname, Ausgang.Umbenannt);
    }

    /// <summary>Kurz, auf Menschendeutsch &#8212; f&#252;r R&#252;ckmeldung und Fortschrittsmeldung.</summary>
    public static string Groesse(long bytes) =>
        bytes < 1024L * 1024 * 1024
            ? bytes < 1048576L ? $"{Math.Max(1, bytes / 1024)} KB"
                              : $"{bytes / 1024.0 / 1024.0:0.0} MB"
            : $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";
}
