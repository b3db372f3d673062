using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Prüft, ob jedes Design eine Szenensammlung hat, die es in OBS gibt und die
/// kein anderes Design mit ihm teilt.
/// </summary>
public static class Sammlungspflicht
{
    /// <summary>
    /// Ein Befund für jedes Design. Nehmen zwei Designs denselben Sammlungsnamen, wird
    /// das gemeldet: beim Anlegen wird die Sammlung geleert und neu gebaut, das eine
    /// Design löschte also das andere.
    /// </summary>
    public static IReadOnlyList<Befund> Pruefen(
        IReadOnlyList<Overlaydesign> designs,
        IReadOnlyCollection<string> inObs,
        string vorsilbe = "SZ_")
    {
        // One finding per design, in input order; every design gets exactly one, so an empty
        // design list yields an empty result.
        List<Befund> vornahme = new List<Befund>();
        // First pass counts how many designs resolve to each collection name, case-insensitively,
        // so "Abend" and "ABEND" count as shared.
        Dictionary<string, int> wieOft = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (Overlaydesign design in designs)
        {
            string ziel = Sollsammlung(design, vorsilbe);
            // Designs with no derivable name are left out of the count, so several nameless
            // designs are never reported as sharing.
            if (ziel.Length > 0)
            {
                wieOft[ziel] = wieOft.TryGetValue(ziel, out int n) ? n + 1 : 1;
            }
        }

        foreach (Overlaydesign design in designs)
        {
            string sammlung = Sollsammlung(design, vorsilbe);
            if (sammlung.Length == 0)
            {
                vornahme.Add(new Befund(design, Lage.Fehlt, string.Empty,
                    Sprache.T("«{0}» hat keinen Namen, aus dem sich eine Sammlung ableiten liesse.", design.Name)));
                continue;
            }

            // The shared-name check runs before the missing and not-in-OBS checks, so a shared
            // collection is reported as Doppelt even when it is also unlinked or absent from OBS.
            if (wieOft.TryGetValue(sammlung, out int anzahl) && anzahl > 1)
            {
                vornahme.Add(new Befund(design, Lage.Doppelt, sammlung,
                    Sprache.T("«{0}» teilt sich die Sammlung «{1}» mit einem anderen Design. Beim Anlegen wird die Sammlung geleert und neu gebaut — das eine Design löschte also das andere.", design.Name, sammlung)));
                continue;
            }

            // Reached only when the name is derived from the design name, so the finding carries
            // the suggested collection name.
            if (design.Szenensammlung.Trim().Length == 0)
            {
                vornahme.Add(new Befund(design, Lage.Fehlt, sammlung,
                    Sprache.T("«{0}» ist mit keiner Szenensammlung verknüpft. Vorschlag: «{1}».", design.Name, sammlung)));
                continue;
            }

            // An empty OBS list skips this check, so with no known collections every linked design
            // reports Steht.
            if (inObs.Count > 0 && !inObs.Contains(sammlung, StringComparer.OrdinalIgnoreCase))
            {
                vornahme.Add(new Befund(design, Lage.NichtInObs, sammlung,
                    Sprache.T("Die Sammlung «{0}» von «{1}» gibt es in OBS nicht.", sammlung, design.Name)));
                continue;
            }

            vornahme.Add(new Befund(design, Lage.Steht, sammlung,
                $"«{design.Name}» → «{sammlung}»."));
        }

        return vornahme;
    }

    /// <summary>
    /// Wie die Sammlung eines Designs heisst: die eingetragene, sonst eine aus dem
    /// Designnamen abgeleitete.
    /// </summary>
    public static string Sollsammlung(Overlaydesign design, string vorsilbe = "SZ_") =>
        design.Szenensammlung.Trim().Length > 0
            ? design.Szenensammlung.Trim()
            : design.Name.Trim().Length > 0
                ? Designzuordnung.Sammlungsname(design.Name, vorsilbe)
                : string.Empty;

    /// <summary>Die Zusammenfassung der Befunde.</summary>
    public static string Uebersicht(IReadOnlyList<Befund> befunde, bool obsErreichbar)
    {
        if (befunde.Count == 0)
        {
            return Sprache.T("Noch kein Design angelegt.");
        }

        int offen = befunde.Count(b => b.Offen);

        // Without a connection the open count is not shown, since findings that rest on the OBS
        // list cannot be confirmed.
        if (!obsErreichbar)
        {
            return Sprache.T("{0} Design(s). OBS ist nicht verbunden — ob die Szenensammlungen wirklich dort stehen, lässt sich erst danach sagen.", befunde.Count);
        }

        if (offen > 0)
        {
            // Example: 5 findings with 2 open gives "3 von 5" followed by the two open design
            // names.
            return Sprache.T("{0} von {1} Designs haben ihre Szenensammlung. Offen: {2}", befunde.Count - offen, befunde.Count,
                string.Join(" · ", befunde.Where(b => b.Offen).Select(b => b.Design.Name)));
        }

        return Sprache.T("Alle {0} Designs haben ihre Szenensammlung in OBS.", befunde.Count);
    }

    /// <summary>Ein Befund aus der Prüfung.</summary>
    public sealed record Befund(Overlaydesign Design, Lage Lage, string Sammlung, string Klartext)
    {
        /// <summary>Ob für das Design noch etwas zu tun ist.</summary>
        public bool Offen => Lage != Lage.Steht;
    }

    /// <summary>Wo ein Design mit seiner Sammlung steht.</summary>
    public enum Lage
    {
        /// <summary>Sammlung eingetragen und in OBS vorhanden.</summary>
        Steht,

        /// <summary>Keine Sammlung eingetragen.</summary>
        Fehlt,

        /// <summary>Sammlung eingetragen, aber in OBS unbekannt.</summary>
        NichtInObs,

        /// <summary>Die Sammlung steht in mehreren Designs.</summary>
        Doppelt,
    }
}
