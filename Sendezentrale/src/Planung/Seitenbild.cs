using System.Security.Cryptography;
using System.Text;

namespace Sendezentrale.Planung;

/// <summary>
/// Ein Bildschirmfoto einer Seite: Edge lädt sie ohne Fenster (headless) in der verlangten Grösse
/// und legt sie als PNG ab.
/// </summary>
public static class Seitenbild
{
    /// <summary>Der volle Pfad der msedge.exe: zuerst die üblichen Orte unter Windows, dann der
    /// Suchpfad (<c>msedge</c> oder <c>msedge.exe</c>); sonst null.</summary>
    public static string? EdgeFinden()
    {
        var orte = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        };
        // A folder this system does not have comes back empty and is skipped.
        foreach (string ort in orte.Where(o => o.Length > 0))
        {
            string edge = Path.Combine(ort, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(edge)) return edge;
        }

        foreach (string ordner in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            foreach (string name in new[] { "msedge", "msedge.exe" })
            {
                string edge = Path.Combine(ordner.Trim('"'), name);
                if (File.Exists(edge)) return Path.GetFullPath(edge);
            }
        return null;
    }

    /// <summary>Die Befehlszeile für Edge: die Seite in <paramref name="breite"/> ×
    /// <paramref name="hoehe"/> laden und als PNG nach <paramref name="ziel"/> ablichten. Das
    /// Profil liegt im <paramref name="arbeitsordner"/>, so bleibt ein offenes Edge unberührt.</summary>
    public static string Argumente(string adresse, int breite, int hoehe, string ziel, string arbeitsordner) =>
        "--headless=new --disable-gpu --hide-scrollbars --mute-audio --no-first-run --no-default-browser-check " +
        "--force-device-scale-factor=1 " +
        $"--user-data-dir=\"{arbeitsordner}\" --window-size={breite},{hoehe} --screenshot=\"{ziel}\" \"{adresse}\"";

    /// <summary>Wo das Bild einer Adresse liegt: je Adresse eine eigene Datei.</summary>
    public static string Ablage(string adresse)
    {
        string kennung = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((adresse ?? string.Empty).Trim())))[..16];
        return Path.Combine(Path.GetTempPath(), "Sendezentrale", "seitenbild", kennung + ".png");
    }

    /// <summary>
    /// Lichtet die Seite unter <paramref name="adresse"/> ab. Gibt <c>null</c> bei Erfolg, sonst
    /// den Fehlertext. Edge hat dafür 40 Sekunden.
    /// </summary>
    public static async Task<string?> AufnehmenAsync(
        string adresse, int breite, int hoehe, string ziel, CancellationToken abbruch = default)
    {
        if (!Uri.TryCreate((adresse ?? string.Empty).Trim(), UriKind.Absolute, out Uri? seite))
            return "Die Adresse ist unvollständig.";

        return await Wochenplanbild.AblichtenAsync(seite, "edge-seitenbild", breite, hoehe, ziel, abbruch);
    }
}
