using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Die Szenensammlungsdateien von OBS aus dem eingerichteten OBS-Ordner: ihre Szenen mit den
/// Namen ihrer Quellen und die uebrigen Quellen.
/// </summary>
public static class Obssammlungsdatei
{
    /// <summary>Wo OBS die Sammlungsdateien ordentlich ablegt.</summary>
    public static string Standardordner => Path.Combine(
        Obsprofil.Wurzel, "basic", "scenes");

    /// <summary>Der Sammlungsordner aus dem Programm: der tragbare liegt neben ihm, nicht unter
    /// AppData.</summary>
    public static string Ordner(string programm)
    {
        if (string.IsNullOrWhiteSpace(programm))
        {
            return Standardordner;
        }

        try
        {
            // Three levels up from the program file is the installation root, e.g.
            // C:\OBS\bin\64bit\obs64.exe gives C:\OBS.
            var wurzel = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(
                Path.GetFullPath(programm.Trim()))));
            // The path is too short to go three levels up, e.g. a program directly in a drive
            // root.
            if (string.IsNullOrEmpty(wurzel))
            {
                return Standardordner;
            }
            var tragbar = Path.Combine(wurzel, "config", "obs-studio", "basic", "scenes");
            // Any one of these files in the root counts as portable mode.
            var merkmale = new[] { "portable_mode.txt", "obs_portable_mode.txt", "portable_mode", "obs_portable_mode" };
            return merkmale.Any(m => File.Exists(Path.Combine(wurzel, m))) ? tragbar : Standardordner;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            return Standardordner;
        }
    }

    /// <summary>
    /// Das Programm, in dem OBS gerade laeuft: sein Programmpfad. Laeuft keins, das auf dem
    /// Rechner gefundene.
    /// </summary>
    public static string? ErkanntesProgramm()
    {
        try
        {
            foreach (var prozess in Process.GetProcessesByName("obs64"))
            {
                // Every process is disposed, including those whose path cannot be read.
                using (prozess)
                {
                    try
                    {
                        var pfad = prozess.MainModule?.FileName;
                        if (pfad is { Length: > 0 })
                        {
                            return pfad;
                        }
                    }
                    catch (Exception e) when (e is System.ComponentModel.Win32Exception
                        or InvalidOperationException)
                    {
                        // nicht ermittelbar: naechster Prozess
                    }
                }
            }
        }
        catch (InvalidOperationException)
        {
        }
        return Obserkennung.ProgrammFinden();
    }

    /// <summary>Die Szenensammlung zum Namen; null, wenn es sie nicht gibt.</summary>
    public static Obssammlung? Lesen(string name, string? ordner = null)
    {
        // The detected program may be null; Ordner then gives the user folder.
        ordner ??= Ordner(ErkanntesProgramm());
        if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(ordner))
        {
            return null;
        }
        foreach (var datei in Directory.EnumerateFiles(ordner, "*.json"))
        {
            try
            {
                var sammlung = AusJson(File.ReadAllText(datei));
                // The first file in enumeration order whose name matches, trimmed and ignoring
                // case, wins.
                if (sammlung is not null && string.Equals(
                        sammlung.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return sammlung;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or JsonException)
            {
                // eine nicht lesbare Sammlung kann andere nicht hindern
            }
        }
        return null;
    }

    /// <summary>
    /// Versucht JSON als OBS-Sammlung zu lesen; null, wenn es keine ist. Szenen sammeln die Namen
    /// ihrer Quellen; eine Gruppe steht dort mit ihren eigenen Quellen direkt hinter ihrem Namen.
    /// </summary>
    public static Obssammlung? AusJson(string json)
    {
        // Invalid JSON throws JsonException here; Lesen catches it per file.
        using var dok = JsonDocument.Parse(json);
        var wurzel = dok.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object
            || !wurzel.TryGetProperty("name", out var name)
            || name.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        if (!wurzel.TryGetProperty("sources", out var quelle) || quelle.ValueKind != JsonValueKind.Array)
        {
            // A collection without a sources array still counts as a collection, with no scenes
            // and no sources.
            return new Obssammlung(name.GetString()!, new Dictionary<string, IReadOnlyList<string>>(),
                Array.Empty<(string, string)>());
        }

        // Keys ignore case, so scene or group names that differ only in case count as one.
        var szenen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var gruppen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var quellen = new List<(string Name, string Kennung)>();
        var eintraege = quelle.EnumerateArray().ToList();
        if (wurzel.TryGetProperty("groups", out var gruppenliste) && gruppenliste.ValueKind == JsonValueKind.Array)
        {
            // Groups are appended after the sources so the same loop sorts both. A later entry
            // with the same name overwrites an earlier one.
            eintraege.AddRange(gruppenliste.EnumerateArray());
        }
        foreach (var eintrag in eintraege)
        {
            // Entries without a name are skipped below.
            var eintragsname = eintrag.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
            var kennung = eintrag.TryGetProperty("id", out var k) ? k.GetString() ?? string.Empty : string.Empty;
            if (eintragsname.Length == 0)
            {
                continue;
            }
            if (kennung is "scene" or "group")
            {
                (kennung == "scene" ? szenen : gruppen)[eintragsname] = Elemente(eintrag);
            }
            else
            {
                quellen.Add((eintragsname, kennung));
            }
        }

        // Each group name in a scene is followed by that group's own items. Scene [A, G, B] with
        // group G = [x, y] becomes [A, G, x, y, B]. Only one level is expanded; a group listed
        // inside a group stays a plain name.
        return new Obssammlung(
            name.GetString()!,
            szenen.ToDictionary(
                kv => kv.Key,
                kv => (IReadOnlyList<string>)kv.Value.SelectMany(x =>
                    gruppen.TryGetValue(x, out var elemente) ? elemente.Prepend(x) : [x]).ToList(),
                StringComparer.OrdinalIgnoreCase),
            quellen);
    }

    // Die Namen der Quellen einer Szene oder Gruppe, in der Reihenfolge der Liste.
    private static List<string> Elemente(JsonElement quelle)
    {
        var namen = new List<string>();
        if (quelle.TryGetProperty("settings", out var einstellungen)
            && einstellungen.TryGetProperty("items", out var elemente)
            && elemente.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in elemente.EnumerateArray())
            {
                if (element.TryGetProperty("name", out var name)
                    && name.GetString() is { Length: > 0 } wert)
                {
                    namen.Add(wert);
                }
            }
        }
        return namen;
    }
}
