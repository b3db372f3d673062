using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Sendezentrale.Storage;

namespace Sendezentrale.App;

/// <summary>
/// Merkt sich je Zweck den Ordner, der zuletzt für einen Klick aufs Datei-Symbol gewählt wurde — so öffnet sich der
/// Ordner-Dialog beim nächsten Mal dort statt am Anfang der Festplatte.
/// </summary>
internal static class Dateiordner
{
    /// <summary>
    /// Loaded on first use and then kept. Later changes to the file by other processes are not
    /// seen.
    /// </summary>
    static Dictionary<string, string>? _gemerkt;

    static string Datei => Path.Combine(Ablage.Ordner, "dateiordner.json");

    /// <summary>
    /// Einstieg für den Ordner-Dialog: erst die festen Ordner, dann der je Zweck gemerkte.
    /// </summary>
    public static string? Start(string zweck, params string?[] feste)
    {
        // The fixed folders are tried in the order given. The first existing one wins, even over a
        // remembered folder.
        foreach (var fest in feste)
            if (Vorhanden(fest) is { } ordner) return ordner;
        // A remembered folder that no longer exists yields null rather than a stale path.
        lock (Sperre) return Vorhanden(Gemerkt().GetValueOrDefault(zweck));
    }

    public static void Merken(string zweck, string? datei)
    {
        // Only rooted paths whose folder exists are remembered. Relative or empty input is
        // ignored.
        var ordner = OrdnerVon(datei);
        if (ordner is null) return;
        lock (Sperre)
        {
            var gemerkt = Gemerkt();
            // The comparison ignores case, so the same folder in different case causes no rewrite.
            if (gemerkt.TryGetValue(zweck, out var bisher) && string.Equals(bisher, ordner, StringComparison.OrdinalIgnoreCase))
                return;
            // The in-memory value is updated even if writing the file fails. It then lasts only
            // for this session.
            gemerkt[zweck] = ordner;
            try { File.WriteAllText(Datei, JsonSerializer.Serialize(gemerkt, new JsonSerializerOptions { WriteIndented = true })); }
            catch { /* Merkhilfe fällt bei Störung einfach aus */ }
        }
    }

    /// <summary>
    /// Der vorhandene Ordner von einem kompletten Dateipfad, sonst null.
    /// </summary>
    public static string? OrdnerVon(string? pfad)
    {
        pfad = (pfad ?? string.Empty).Trim();
        // Relative paths are rejected because their folder would depend on the working directory.
        if (pfad.Length == 0 || !Path.IsPathRooted(pfad)) return null;
        // GetDirectoryName can throw on malformed paths. Such input counts as "no folder".
        try { return Vorhanden(Path.GetDirectoryName(pfad)); }
        catch { return null; }
    }

    static string? Vorhanden(string? ordner)
    {
        ordner = (ordner ?? string.Empty).Trim();
        return ordner.Length > 0 && Directory.Exists(ordner) ? ordner : null;
    }

    /// <summary>Einmal aus der Datei gelesen; die Zwecke werden ohne Rücksicht auf Groß- und Kleinschreibung verglichen.</summary>
    static Dictionary<string, string> Gemerkt() =>
        _gemerkt ??= (new Func<Dictionary<string, string>>(() =>
        {
            // A missing, unreadable or invalid file, or JSON null, gives an empty list instead of
            // an error.
            try
            {
                return File.Exists(Datei)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Datei)) ?? new()
                    : new();
            }
            catch { return new(); }
        })()) is var alle ? new Dictionary<string, string>(alle, StringComparer.OrdinalIgnoreCase) : new() ;

    /// <summary>
    /// Guards the lazy load and the write-back in Merken. Start also reads under this lock.
    /// </summary>
    static readonly object Sperre = new();
}
