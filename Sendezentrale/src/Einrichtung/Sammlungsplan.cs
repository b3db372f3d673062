using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Ein Schritt der Einrichtung einer Szenensammlung.
/// </summary>
public sealed record Sammlungsauftrag(Sammlungsschritt Schritt, string Sammlung, string Grund);

/// <summary>
/// Wie der Name einer Szenensammlung gebildet wird und was für die verknüpfte Sammlung zu tun ist.
/// </summary>
public static class Sammlungsplan
{
    /// <summary>
    /// Wie eine Sammlung zu einem Designnamen heissen könnte. Buchstaben und Ziffern bleiben;
    /// Leerzeichen, Bindestrich und Unterstrich werden zum Unterstrich, mehrere nebeneinander
    /// zu einem; der Rest fällt weg.
    /// </summary>
    public static string Vorschlag(string designname)
    {
        StringBuilder ergebnis = new StringBuilder();
        foreach (char zeichen in (designname ?? string.Empty).Trim())
        {
            if (char.IsLetterOrDigit(zeichen))
            {
                ergebnis.Append(zeichen);
            }
            else if (zeichen is ' ' or '-' or '_' &&
                     ergebnis.Length > 0 &&
                     ergebnis[ergebnis.Length - 1] != '_')
            {
                ergebnis.Append('_');
            }
        }

        // Trim removes a trailing underscore left by a closing separator; if nothing usable
        // remains, the fixed fallback name is returned, never an empty string.
        string name = ergebnis.ToString().Trim('_');
        return name.Length > 0 ? name : "Sendezentrale";
    }

    /// <summary>
    /// Was für die verknüpfte Szenensammlung zu tun ist: nichts, wenn sie schon offen ist;
    /// nicht wechseln, solange eine Sendung läuft; anlegen, wenn es sie in OBS noch nicht
    /// gibt; sonst zu ihr wechseln.
    /// </summary>
    public static Sammlungsauftrag Auftrag(string verknuepft, string aktiv, IEnumerable<string> vorhanden, bool sendungLaeuft)
    {
        string ziel = (verknuepft ?? string.Empty).Trim();
        string anliegend = (aktiv ?? string.Empty).Trim();

        if (ziel.Length == 0)
        {
            return new Sammlungsauftrag(Sammlungsschritt.Unverknuepft, string.Empty,
                Sprache.T("Dieses Design ist mit keiner Szenensammlung verknüpft — es wird die gerade offene benutzt."));
        }

        List<string> namen = vorhanden.Select(s => (s ?? string.Empty).Trim())
            .Where(s => s.Length > 0)
            .ToList();
        // Prefers an exact-case match, then falls back to a case-insensitive one, so the returned
        // name keeps the spelling OBS already uses.
        string tragendeSchreibweise = namen.FirstOrDefault(n => n == ziel) ?? namen.FirstOrDefault(n => string.Equals(n, ziel, StringComparison.OrdinalIgnoreCase));

        // Checked before the live-broadcast test, so an already open collection yields Nichts even
        // during a broadcast.
        if (string.Equals(anliegend, ziel, StringComparison.OrdinalIgnoreCase))
        {
            return new Sammlungsauftrag(Sammlungsschritt.Nichts, anliegend,
                Sprache.T("«{0}» ist bereits offen.", anliegend));
        }

        // While live, no switch and no creation is proposed, even when the collection does not
        // exist yet.
        if (sendungLaeuft)
        {
            return new Sammlungsauftrag(Sammlungsschritt.Gesperrt, tragendeSchreibweise ?? ziel,
                Sprache.T("Es läuft eine Sendung — zu «{0}» wird jetzt nicht gewechselt. Das Bild wäre für die Dauer des Wechsels weg.", tragendeSchreibweise ?? ziel));
        }

        if (tragendeSchreibweise is null)
        {
            return new Sammlungsauftrag(Sammlungsschritt.Anlegen, ziel,
                Sprache.T("«{0}» gibt es in OBS noch nicht. Eine neue Sammlung ist leer — Kamera, Mikrofon und Spiel müssen darin neu angelegt werden.", ziel));
        }

        return new Sammlungsauftrag(Sammlungsschritt.Wechseln, tragendeSchreibweise,
            Sprache.T("Wechsle zu «{0}».", tragendeSchreibweise));
    }

    /// <summary>
    /// Die vorhandene Szenensammlung, die zum Designnamen passt: zuerst eine mit gleichem
    /// Kern, sonst die einzige, deren Kern ihn enthält.
    /// </summary>
    public static string Naheliegende(string designname, IEnumerable<string> vorhanden)
    {
        string kern = Kern(designname);
        if (kern.Length == 0)
        {
            return string.Empty;
        }

        List<string> namen = vorhanden.Where(s => s.Trim().Length > 0).ToList();

        // An exact core match wins over containment; with several equal cores the first one in
        // input order is used.
        string gleich = namen.FirstOrDefault(s => Kern(s) == kern);
        if (gleich != null)
        {
            return gleich;
        }

        List<string> enthaelt = namen.Where(s => Kern(s).Contains(kern, StringComparison.Ordinal)).ToList();
        // Containment counts only when it is unambiguous: two candidates whose cores both contain
        // the design core give an empty result.
        return enthaelt.Count == 1 ? enthaelt[0] : string.Empty;
    }

    private static string Kern(string name)
    {
        StringBuilder sb = new StringBuilder();
        // The core is lowercased and keeps only letters and digits, so "SZ_Abend-Show" and
        // "szabendshow" compare equal.
        foreach (char zeichen in (name ?? string.Empty).ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(zeichen))
            {
                sb.Append(zeichen);
            }
        }

        return sb.ToString();
    }
}
