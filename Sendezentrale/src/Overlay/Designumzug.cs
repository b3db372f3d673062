using System.IO;
using System.Text.Json;
using Sendezentrale.Settings;

namespace Sendezentrale.Overlay;

/// <summary>
/// Der Designumzug: uebernimmt die alten globalen Einstellungen ins Design.
/// </summary>
public static class Designumzug
{
    /// <summary>Noetig, solange Startbild- oder Overlayquelle im Design leer sind.</summary>
    public static bool Noetig(Overlaydesign d) =>
        d.Hintergrund.Startbildquelle.Trim().Length == 0 || d.Hintergrund.Overlayquelle.Trim().Length == 0;

    /// <summary>
    /// Zieht die globalen Werte ins Design: bei leerem Szenenstapel die Start-, Live-, Pausen- und
    /// Endszene und die Bildszene des ersten Streamstils, dazu Startbild- und Overlayquelle.
    /// Liefert einen Bericht der uebernommenen Werte.
    /// </summary>
    public static IReadOnlyList<string> Umziehen(Overlaydesign d, Einstellungen e)
    {
        var bericht = new List<string>();
        var h = d.Hintergrund;
        // Scene names are only migrated into an empty stack so that an existing design's scenes
        // are not overwritten.
        var leer = d.Szenen.Count == 0;
        if (leer)
        {
            h.Startszene = Uebernehmen(h.Startszene, "Stream startet bald", e.RegieStartszene, "Startszene", bericht);
            h.Liveszene = Uebernehmen(h.Liveszene, "Live Stream", e.RegieLiveszene, "Liveszene", bericht);
            h.Pausenszene = Uebernehmen(h.Pausenszene, "Kurze Pause", e.OverlayPausenszene, "Pausenszene", bericht);
            h.Endszene = Uebernehmen(h.Endszene, "Danke", e.OverlayEndszene, "Endszene", bericht);
        }
        // Blank global source names fall back to "Startbild" and "Overlay", so a source is
        // migrated even without old settings.
        var aufnahmeX = e.RegieStartbildQuelle.Trim().Length > 0 ? e.RegieStartbildQuelle.Trim() : "Startbild";
        var streamseitex = e.OverlayQuelle.Trim().Length > 0 ? e.OverlayQuelle.Trim() : "Overlay";
        // The default passed here is empty, so only an empty current value is replaced; any
        // non-empty source stays.
        h.Startbildquelle = Uebernehmen(h.Startbildquelle, string.Empty, aufnahmeX, "Startbildquelle", bericht);
        h.Overlayquelle = Uebernehmen(h.Overlayquelle, string.Empty, streamseitex, "Overlayquelle", bericht);
        var stile = e.Streamstile;
        // Only the first stream style contributes the thumbnail scene and its duration, and only
        // when none is set yet.
        if (leer && stile.Count > 0 && h.Bildszene.Trim().Length == 0)
        {
            h.Bildszene = stile[0].Bildszene;
            h.BildSekunden = stile[0].BildSekunden;
            bericht.Add($"Bildszene «{h.Bildszene}» übernommen.");
        }
        return bericht;
    }

    /// <summary>Die Aufnahmequelle zum Spiel der Sendung.</summary>
    public static string Spielquelle(string spiel, IEnumerable<(string Name, string Art)> quellen) =>
        Spielquelle(spiel, quellen.Select(q => (q.Name, q.Art, string.Empty)));

    /// <summary>
    /// Die Aufnahmequelle zum Spiel der Sendung unter den Spiel- und Fensteraufnahmen: zuerst ein
    /// gleicher Name, dann ein einziges Geraet, dessen Aufnahme den Namen enthaelt, dann eine einzige
    /// Quelle, deren Name den gesuchten enthaelt oder in ihm steckt; sonst leer.
    /// </summary>
    public static string Spielquelle(string spiel, IEnumerable<(string Name, string Art, string Aufnahme)> quellen)
    {
        var gesucht = Vereinfacht(spiel);
        if (gesucht.Length == 0) return string.Empty;
        // Only game and window captures are considered; other source kinds never match.
        var kandidaten = quellen.Where(q => string.Equals(q.Art, "game_capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(q.Art, "window_capture", StringComparison.OrdinalIgnoreCase)).ToList();
        var gleich = kandidaten.FirstOrDefault(q => Vereinfacht(q.Name) == gesucht);
        // A default tuple has a null Name, so this also rejects the no-match case.
        if (gleich.Name is { Length: > 0 }) return gleich.Name;
        // zweiter Durchgang: ein Geraet, dessen Aufnahme den gesuchten Namen traegt
        var erfasst = kandidaten.Where(q => q.Aufnahme.Length > 0 && Vereinfacht(q.Aufnahme).Contains(gesucht, StringComparison.Ordinal)).ToList();
        // Zero or several matches fall through to the next pass instead of guessing.
        if (erfasst.Count == 1) return erfasst[0].Name;
        // Names shorter than three letters or digits are skipped so that short names do not match
        // by substring; again, only a unique match is returned.
        var enthaelt = kandidaten.Where(q => Vereinfacht(q.Name).Length >= 3 && (gesucht.Contains(Vereinfacht(q.Name), StringComparison.Ordinal)
            || Vereinfacht(q.Name).Contains(gesucht, StringComparison.Ordinal))).ToList();
        return enthaelt.Count == 1 ? enthaelt[0].Name : string.Empty;
    }

    /// <summary>
    /// Keeps only letters and digits in lowercase, e.g. "Half-Life 2" becomes "halflife2".
    /// </summary>
    private static string Vereinfacht(string? s) => new string((s ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    internal static string Uebernehmen(string? jetzt, string vorgabe, string? global, string was, List<string> bericht)
    {
        var j = (jetzt ?? string.Empty).Trim();
        var g = (global ?? string.Empty).Trim();
        // The global value wins only if the current value is empty or equals the default, the
        // global value is not blank, and it differs. Otherwise the current value is kept, or the
        // default if it is empty, and nothing is reported.
        if (!(j.Length == 0 || string.Equals(j, vorgabe, StringComparison.Ordinal)) || g.Length == 0 || string.Equals(g, j, StringComparison.Ordinal)) return j.Length > 0 ? j : vorgabe;
        bericht.Add(was + ": «" + g + "»");
        return g;
    }
}
