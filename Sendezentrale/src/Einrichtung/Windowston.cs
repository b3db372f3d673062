namespace Sendezentrale.Einrichtung;

using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Settings;

/// <summary>
/// Die Windows-Audioeingänge, die man als Mikrofon oder Rechnerton wählen kann, samt den Quellen
/// «<see cref="Mikrofonquelle"/>» und «<see cref="Rechnertonquelle"/>», die zu einem gewählten Gerät gehören.
/// </summary>
public static class Windowston
{
    /// <summary>Der Name, unter dem das Mikrofon in der Tonliste geführt wird.</summary>
    public const string Mikrofonquelle = "Mikrofon";

    /// <summary>Der Name, unter dem der Rechnerton geführt wird.</summary>
    public const string Rechnertonquelle = "Rechnerton";

    /// <summary>
    /// Die Windows-Audio-Eingänge geordnet: getrimmt, ohne leere und doppelte, alphabetisch.
    /// </summary>
    public static IReadOnlyList<string> Ordnen(IEnumerable<string> windows) => [.. windows
        .Select(n => (n ?? string.Empty).Trim()).Where(n => n.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Die Quelle eines austauschbaren Eingangs — Mikrofon bei <paramref name="mikrofon"/>, sonst der
    /// Rechnerton.
    /// </summary>
    public static string Quelle(Einstellungen e, bool mikrofon) => (mikrofon ? e.MikrofonQuelle : e.DesktoptonQuelle).Trim();

    /// <summary>
    /// Das eigens gewählte Gerät eines Eingangs — Mikrofon bei <paramref name="mikrofon"/>, sonst der
    /// Rechnerton.
    /// </summary>
    public static string Geraet(Einstellungen e, bool mikrofon) => (mikrofon ? e.MikrofonGeraet : e.DesktoptonGeraet).Trim();

    /// <summary>
    /// Die Quelle der Tonliste einem Gerät zuordnen: das Gerät des Mikrofons oder des
    /// Rechnertons, sonst keins.
    /// </summary>
    public static string Gewaehlt(Einstellungen e, string quelle)
    {
        string q = (quelle ?? string.Empty).Trim();
        if (q.Length == 0) return string.Empty;
        // The microphone is checked first, so if both inputs share a source name, the microphone's
        // device wins.
        if (string.Equals(q, Quelle(e, true), StringComparison.OrdinalIgnoreCase)) return Geraet(e, true);
        if (string.Equals(q, Quelle(e, false), StringComparison.OrdinalIgnoreCase)) return Geraet(e, false);
        return string.Empty;
    }

    /// <summary>
    /// Das angezeigte Gerät: das eigene Gerät, sonst das zur Quelle vermerkte Windows-Gerät
    /// (<see cref="Einstellungen.Tongeraete"/>); ohne das leer.
    /// </summary>
    public static string Angezeigt(Einstellungen e, bool mikrofon)
    {
        string geraet = Geraet(e, mikrofon);
        if (geraet.Length > 0) return geraet;
        string quelle = Quelle(e, mikrofon);
        // Tongeraete is only consulted when the source is set; a blank source shows no device.
        return quelle.Length > 0 && e.Tongeraete.TryGetValue(quelle, out string? weg) ? (weg ?? string.Empty).Trim() : string.Empty;
    }

    /// <summary>
    /// Die Auswahl der Gerätewahl: «keins» bzw. «wie in OBS eingestellt», das Windows-Standardgerät,
    /// das angezeigte Gerät, wenn es nicht angeschlossen ist, und die angeschlossenen Geräte.
    /// </summary>
    public static IReadOnlyList<Auswahloption> Optionen(Einstellungen e, bool mikrofon, IEnumerable<string> windows)
    {
        IReadOnlyList<string> geraete = Ordnen(windows);
        var options = new List<Auswahloption>
        {
            new(string.Empty, Quelle(e, mikrofon).Length == 0 ? "keins" : "wie in OBS eingestellt"),
            new("default", "Windows-Standardgerät"),
        };
        string current = Angezeigt(e, mikrofon);
        // "default" is already offered as its own entry, so it is never repeated as a disconnected
        // device.
        if (current.Length > 0 && !current.Equals("default", StringComparison.OrdinalIgnoreCase)
            && !geraete.Contains(current, StringComparer.OrdinalIgnoreCase))
            options.Add(new(current, Sprachen.Sprache.T("{0} (nicht angeschlossen)", current)));
        options.AddRange(geraete.Select(g => new Auswahloption(g, g)));
        return options;
    }

    /// <summary>
    /// Die Wahl eines Geräts: mit Gerät und ohne Quelle bekommt der Eingang seine Standardquelle;
    /// ohne Gerät wird die Standardquelle wieder geleert. Gibt die Quelle zurück, die von nun an gilt.
    /// </summary>
    public static string Waehlen(Einstellungen e, bool mikrofon, string geraet)
    {
        string wanted = (geraet ?? string.Empty).Trim();
        string rolle = mikrofon ? Mikrofonquelle : Rechnertonquelle;
        string quelle = Quelle(e, mikrofon);
        if (wanted.Length == 0)
        {
            // Clearing the device empties the source only if it is still the default name; a
            // source set by hand stays.
            if (string.Equals(quelle, rolle, StringComparison.OrdinalIgnoreCase)) quelle = string.Empty;
        }
        else if (quelle.Length == 0)
        {
            // A device with no source gets the default name "Mikrofon" or "Rechnerton"; an
            // existing source is kept.
            quelle = rolle;
        }
        if (mikrofon)
        {
            e.MikrofonGeraet = wanted;
            e.MikrofonQuelle = quelle;
        }
        else
        {
            e.DesktoptonGeraet = wanted;
            e.DesktoptonQuelle = quelle;
        }
        return quelle;
    }

    /// <summary>
    /// Die Vorgabe beim Einrichten: ist für das Mikrofon noch weder Quelle noch Gerät gewählt und
    /// gibt es genau ein Mikrofon, wird es gewählt und zurückgegeben; sonst <c>null</c>.
    /// </summary>
    public static string? Vorschlagen(Einstellungen e, IEnumerable<string> mikrofone)
    {
        // Only suggests on a fresh setup; any chosen source or device stops the suggestion.
        if (Quelle(e, true).Length > 0 || Geraet(e, true).Length > 0) return null;
        IReadOnlyList<string> einzige = Ordnen(mikrofone);
        // Zero or several microphones after trimming and removing duplicates give no suggestion.
        if (einzige.Count != 1) return null;
        Waehlen(e, true, einzige[0]);
        return einzige[0];
    }

    /// <summary>Der Kurzname des gewählten Eingangs — das angezeigte Gerät, sonst die Quelle; <c>default</c> heißt «Windows-Standardgerät».</summary>
    public static string Kurz(Einstellungen e, bool mikrofon)
    {
        string geraet = Angezeigt(e, mikrofon);
        if (geraet.Equals("default", StringComparison.OrdinalIgnoreCase)) return Sprachen.Sprache.T("Windows-Standardgerät");
        return geraet.Length > 0 ? geraet : Quelle(e, mikrofon);
    }
}
