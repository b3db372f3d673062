namespace Sendezentrale.Regie;

/// <summary>
/// Bringt einen frisch gesicherten Clip aus dem Aufnahmeordner in den Clip-Ordner. OBS schreibt
/// die Datei noch kurz nach der Meldung zu Ende; solange sie offen ist, wird gewartet.
/// </summary>
public static class Clipverschiebung
{
    /// <summary>So oft wird versucht, eine noch offene Datei zu verschieben.</summary>
    public const int Versuche = 20;

    /// <summary>So lange wird zwischen zwei Versuchen gewartet.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(500);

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
    public static async Task<string> VerschiebenAsync(string pfad, string ordner, CancellationToken abbruch = default)
    {
        var zielordner = ordner.Trim();
        Directory.CreateDirectory(zielordner);
        var ziel = FreierName(zielordner, Path.GetFileName(pfad));
        for (var versuch = 1; ; versuch++)
        {
            abbruch.ThrowIfCancellationRequested();
            try
            {
                // Across drives File.Move copies and deletes; a file OBS still holds open fails with
                // an IOException and is tried again.
                File.Move(pfad, ziel);
                return ziel;
            }
            catch (IOException) when (versuch < Versuche && File.Exists(pfad))
            {
                await Task.Delay(Pause, abbruch);
            }
        }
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
