using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Die Zeilen der Tonregie: welche Quellen zusammenkommen — was OBS gerade kennt plus was die
/// Designs brauchen.
/// </summary>
public static class Tonpegelzeilen
{
    /// <summary>
    /// Die Tonquellen, die die Designs brauchen, mit ihrer Art und den Designs, die sie nutzen.
    /// </summary>
    public static IReadOnlyList<(string Quelle, string Woher)> Designquellen(IEnumerable<Overlaydesign> designs)
    {
        var liste = new List<(string Quelle, string Art, List<string> Designs)>();
        void Dazu(string quelle, string art, string design)
        {
            var name = (quelle ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return;
            }
            // Names are merged case-insensitively; the spelling and kind of the first occurrence
            // are kept.
            var i = liste.FindIndex(x => string.Equals(x.Quelle, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                liste.Add((name, art, [design]));
            }
            else if (!liste[i].Designs.Contains(design))
            {
                liste[i].Designs.Add(design);
            }
        }
        foreach (var d in designs)
        {
            // Discord counts unless explicitly switched off (null counts as on), TeamCoach only
            // when explicitly on.
            if (d.Hintergrund.DiscordTon != false)
            {
                Dazu(d.Hintergrund.DiscordquelleWirksam, "Discord", d.Name);
            }
            if (d.Hintergrund.TeamCoachTon == true)
            {
                Dazu("TeamCoach", "TeamCoach", d.Name);
            }
            foreach (var spiel in Tonweg.Spielquellen(d))
            {
                Dazu(spiel, Sprache.T("Spiel"), d.Name);
            }
        }
        // The second value is "kind · design, design"; Gruppe relies on it starting with
        // "Discord".
        return [.. liste.Select(x => (x.Quelle, x.Art + " · " + string.Join(", ", x.Designs)))];
    }

    /// <summary>
    /// Die Quellen aus OBS mit den gemerkten Pegeln zusammenführen; unberührte Zeilen übernehmen den
    /// Stand aus OBS.
    /// </summary>
    public static List<Tonpegel> Zusammenfuehren(
        IEnumerable<Tonpegel> bisher, IEnumerable<Tonquelle> ausObs, IEnumerable<Overlaydesign> designs)
    {
        var liste = bisher.ToList();
        foreach (var p in liste)
        {
            // Everything is first marked as absent from OBS; only sources OBS reports again get
            // ImObs back.
            p.ImObs = false;
        }
        var neu = new List<Tonpegel>();
        foreach (var t in ausObs)
        {
            // New sources from OBS take the OBS level clamped to -60…0 dB.
            var eintrag = Finden(liste, t.Name) ?? new Tonpegel
            {
                Quelle = t.Name,
                Dezibel = Math.Clamp(t.Dezibel, -60d, 0),
                Stumm = t.Stumm,
            };
            // Untouched rows follow OBS; rows the user changed keep their remembered level and
            // mute state.
            if (eintrag.Unberuehrt)
            {
                eintrag.Dezibel = Math.Clamp(t.Dezibel, -60d, 0);
                eintrag.Stumm = t.Stumm;
            }
            eintrag.ImObs = true;
            neu.Add(eintrag);
        }
        // Design sources OBS does not know are added afterwards, reusing remembered rows so their
        // levels survive.
        Ergaenzen(neu, designs, liste);
        // Remembered rows neither in OBS nor needed by a design are dropped.
        return neu;
    }

    // ---------------------------------------------------------------- Gruppen

    /// <summary>
    /// Die Gruppen der Tonregie, in dieser Reihenfolge: Geräte, Discord, Spiele, Overlay, Stil-Videos,
    /// Musik, Weitere, Nicht mehr verwendet.
    /// </summary>
    public enum Tongruppe
    {
        /// <summary>
        /// The order of the members is the display order and Offen compares against it, so do not
        /// reorder.
        /// </summary>
        Geraete,
        Discord,
        Spiele,
        Overlay,
        Stilvideos,
        Musik,
        Weitere,
        Alt,
    }

    public static string Titel(Tongruppe g) => g switch
    {
        Tongruppe.Geraete => Sprache.T("Geräte"),
        Tongruppe.Discord => "Discord",
        Tongruppe.Spiele => Sprache.T("Spiele"),
        Tongruppe.Overlay => "Overlay",
        Tongruppe.Stilvideos => Sprache.T("Stil-Videos"),
        Tongruppe.Musik => Sprache.T("Musik"),
        Tongruppe.Weitere => Sprache.T("Weitere aus OBS"),
        _ => Sprache.T("Nicht mehr verwendet"),
    };

    /// <summary>
    /// Geräte, Discord und Spiele sind aufgeklappt.
    /// </summary>
    public static bool Offen(Tongruppe g) => g <= Tongruppe.Spiele;

    public static Tongruppe Gruppe(Tonpegel p, Einstellungen e, IEnumerable<Overlaydesign> designs)
    {
        var name = p.Quelle.Trim();
        var gerade = designs.ToList();
        // Devices take precedence over every design match.
        if (new[] { e.MikrofonQuelle, e.DesktoptonQuelle, e.KameraQuelle }
            .Concat(e.Kameras.Select(k => k.Name)).Any(g => Gleich(g, name)))
        {
            return Tongruppe.Geraete;
        }
        // Die erste passende Designquelle entscheidet.
        foreach (var (quelle, woher) in Designquellen(gerade))
        {
            // A design source also matches its name with " (Audio)" appended.
            if (Gleich(quelle, name) || Gleich(quelle + " (Audio)", name))
            {
                return woher.StartsWith("Discord", StringComparison.Ordinal) ? Tongruppe.Discord : Tongruppe.Spiele;
            }
        }
        if (gerade.Any(d => Gleich(d.Hintergrund.OverlayquelleWirksam, name)))
        {
            return Tongruppe.Overlay;
        }
        if (Tonweg.IstMusik(name, e))
        {
            return Tongruppe.Musik;
        }
        if (name.StartsWith(Tonweg.Vorsilbe(e), StringComparison.OrdinalIgnoreCase))
        {
            return Tongruppe.Stilvideos;
        }
        // Sources matching nothing else land in Weitere while OBS reports them, otherwise in Alt.
        return p.ImObs ? Tongruppe.Weitere : Tongruppe.Alt;
    }

    /// <summary>
    /// Die Zeilen nach Gruppe geordnet zusammenfassen.
    /// </summary>
    public static List<(Tongruppe Gruppe, List<Tonpegel> Zeilen)> Gruppieren(
        IEnumerable<Tonpegel> zeilen, Einstellungen e, IEnumerable<Overlaydesign> designs)
    {
        var g = designs.ToList();
        // Sorted by the enum value, so groups appear in declaration order.
        return zeilen.GroupBy(p => Gruppe(p, e, g)).OrderBy(x => x.Key)
            .Select(x => (x.Key, x.ToList())).ToList();
    }

    static bool Gleich(string? a, string b)
    {
        var n = (a ?? string.Empty).Trim();
        // An empty or blank configured name never matches, even an empty source name.
        return n.Length > 0 && string.Equals(n, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Für jede Kamera eine Zeile anlegen, falls sie fehlt. Virtuelle Geräte kommen nicht dazu.
    /// </summary>
    public static bool KamerasErgaenzen(List<Tonpegel> liste, Einstellungen e)
    {
        var geaendert = false;
        foreach (var name in e.Kameras.Select(k => k.Name.Trim())
            .Where(n => n.Length > 0 && !Geraetewahl.IstVirtuell(n)))
        {
            if (Finden(liste, name) is null)
            {
                // Camera rows start at 0 dB and count as untouched, so the next merge takes the
                // OBS state.
                liste.Add(new Tonpegel { Quelle = name, Dezibel = 0, Unberuehrt = true });
                geaendert = true;
            }
        }
        return geaendert;
    }

    public static bool Ergaenzen(List<Tonpegel> liste, IEnumerable<Overlaydesign> designs,
        IEnumerable<Tonpegel>? gemerkt = null)
    {
        var geaendert = false;
        foreach (var (name, _) in Designquellen(designs))
        {
            if (Finden(liste, name) is null)
            {
                liste.Add((gemerkt is null ? null : Finden(gemerkt, name)) ??
                    new Tonpegel { Quelle = name, Dezibel = 0 });
                geaendert = true;
            }
        }
        return geaendert;
    }

    /// <summary>
    /// Compares trimmed names without regard to case; the first match wins.
    /// </summary>
    static Tonpegel? Finden(IEnumerable<Tonpegel> liste, string quelle) =>
        liste.FirstOrDefault(p => string.Equals(p.Quelle.Trim(), quelle.Trim(), StringComparison.OrdinalIgnoreCase));
}
