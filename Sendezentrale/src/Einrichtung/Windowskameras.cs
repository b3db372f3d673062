namespace Sendezentrale.Einrichtung;

using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Settings;

/// <summary>
/// Die Windows-Videogeräte, die als Kamera in Frage kommen, und ihre Übernahme in die
/// unter Einstellungen → Kameras geführten Kameras.
/// </summary>
public static class Windowskameras
{
    /// <summary>
    /// Das Gerät hinter einer geführten Kamera: das eigene Kameragerät der Zeile, sonst das
    /// unter den Tongeräten vermerkte Gerät, sonst leer.
    /// </summary>
    public static string Geraet(Einstellungen e, string quelle)
    {
        // A blank camera-device entry falls through to the audio-device entry rather than ending
        // the search.
        string hauseigen = e.Kamerageraete.TryGetValue(quelle, out string? g) ? g.Trim() : string.Empty;
        if (hauseigen.Length > 0) return hauseigen;
        return e.Tongeraete.TryGetValue(quelle, out string? weg) ? weg.Trim() : string.Empty;
    }

    /// <summary>
    /// Die Geräteliste geordnet: Namen getrimmt, leere und doppelte weg, virtuelle Geräte ans
    /// Ende, sonst alphabetisch.
    /// </summary>
    public static IReadOnlyList<string> Ordnen(IEnumerable<string> windows)
    {
        var preferred = windows.Select(n => (n ?? string.Empty).Trim())
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => Geraetewahl.IstVirtuell(n) ? 1 : 0).ThenBy(n => n, StringComparer.CurrentCultureIgnoreCase);
        return [.. preferred];
    }

    /// <summary>
    /// Übernimmt die angeschlossenen, nicht ausgeblendeten Kameras, die noch nicht geführt
    /// werden, in die Kameras — echte Geräte vor den ersten virtuellen, virtuelle ans Ende.
    /// Liefert die neu übernommenen Namen.
    /// </summary>
    public static IReadOnlyList<string> Uebernehmen(Einstellungen e, IEnumerable<string> windows)
    {
        // Vor dem Prüfen die geführten Kameras nachziehen.
        e.Kamerasnachziehen();
        var neu = new List<string>();
        foreach (string name in Ordnen(windows))
        {
            // Hidden cameras are never added again, even when connected.
            if (e.KamerasAusgeblendet.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            // A device counts as already listed if it matches either a camera's name or the device
            // recorded for that camera.
            if (!e.Kameras.Any(k => string.Equals(k.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Geraet(e, k.Name.Trim()), name, StringComparison.OrdinalIgnoreCase)))
            {
                // By default the camera is appended; a real device goes in just before the first
                // virtual one so real cameras stay ahead.
                int ziel = e.Kameras.Count;
                if (!Geraetewahl.IstVirtuell(name))
                {
                    int erste = e.Kameras.FindIndex(k => Geraetewahl.IstVirtuell(k.Name));
                    if (erste >= 0) ziel = erste;
                }
                e.Kameras.Insert(ziel, new Kamera { Name = name });
                neu.Add(name);
            }
            // Also runs for cameras already listed, so one found by name but without a device
            // entry gets its own name as device.
            if (Geraet(e, name).Length == 0 && e.Kameras.Any(k => string.Equals(k.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                e.Kamerageraete[name] = name;
        }
        // Nach neuen Kameras noch einmal nachziehen.
        if (neu.Count > 0) e.Kamerasnachziehen();
        return neu;
    }

    /// <summary>
    /// Ist diese geführte Kamera angeschlossen? Ja, wenn ihr Name oder ihr Gerät unter den
    /// Windows-Geräten steht.
    /// </summary>
    public static bool Angeschlossen(Einstellungen e, Kamera k, IReadOnlyCollection<string> windows)
    {
        if (windows.Contains(k.Name.Trim(), StringComparer.OrdinalIgnoreCase)) return true;
        string geraet = Geraet(e, k.Name.Trim());
        return geraet.Length > 0 && windows.Contains(geraet, StringComparer.OrdinalIgnoreCase);
    }
}
