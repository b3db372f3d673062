namespace Sendezentrale.Regie;

/// <summary>
/// Bringt einen frisch gesicherten Clip aus dem Aufnahmeordner in den Clip-Ordner.
/// </summary>
public static class Clipverschiebung
{
    /// <summary>
    /// Ob der Clip bleibt, wo er ist: ohne Clip-Ordner, ohne Datei oder wenn er schon darin liegt.
    /// </summary>
    public static bool Bleibt(string pfad, string ordner)
    {
        var ziel = (ordner ?? string.Empty).Trim();
        if (ziel.Length == 0 || !File.Exists(pfad))
            return true;
        var hier = Path.GetDirectoryName(Path.GetFullPath(pfad)) ?? string.Empty;
        return string.Equals(Ohne(hier), Ohne(Path.GetFullPath(ziel)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Verschiebt den Clip in den Ordner und gibt den neuen Pfad zurück. Liegt dort schon eine
    /// Datei dieses Namens, bekommt der Clip eine Nummer angehängt.
    /// </summary>
    public static Task<string> VerschiebenAsync(string pfad, string ordner)
    {
        var zielordner = ordner.Trim();
        Directory.CreateDirectory(zielordner);
        var ziel = FreierName(zielordner, Path.GetFileName(pfad));
        // Across drives File.Move copies and deletes; a file still held open fails with an
        // IOException, and the caller keeps the clip where it is.
        File.Move(pfad, ziel);
        return Task.FromResult(ziel);
    }

    /// <summary>«Name.mkv», sonst «Name (2).mkv», «Name (3).mkv» …</summary>
    private static string FreierName(string ordner, string name)
    {
        var ziel = Path.Combine(ordner, name);
        var stamm = Path.GetFileNameWithoutExtension(name);
        var endung = Path.GetExtension(name);
        for (var n = 2; File.Exists(ziel); n++)
            ziel = Path.Combine(ordner, $"{stamm} ({n}){endung}");
        return ziel;
    }

    private static string Ohne(string ordner) => ordner.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
