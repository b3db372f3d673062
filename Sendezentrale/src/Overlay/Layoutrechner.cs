using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>Rechnet aus einem Layout die einzelnen Flächen aus und hilft beim Ziehen.</summary>
public static class Layoutrechner
{
    /// <summary>Keine Seite einer Teilung soll kleiner als dieser Anteil werden.</summary>
    public const double Mindestanteil = 8;

    /// <summary>Hinter diesem Wert steht kein Element mehr: Eine Zelle mit dieser Reihe liegt ganz hinten.</summary>
    public const int HintenAn = 1000;

    /// <summary>Alle Flächen des Layouts als Liste von (Zone, Rechteck), vom Baum abgeleitet.</summary>
    public static List<(string Zone, Rechteck Rechteck)> Zonen(Designlayout l)
    {
        var liste = new List<(string, Rechteck)>();
        Gehen(l.Baum, Rechteck.Voll, liste, null);
        // Floating zones with blank names are skipped. They come after the tree zones, which
        // ZoneBei relies on to put them on top.
        foreach (var s in l.Schwebend.Where(s => s.Zone.Trim().Length > 0))
            liste.Add((s.Zone, s.Rechteck));
        return liste;
    }

    public static Rechteck? Zonenflaeche(Designlayout l, string zone)
    {
        // The first name match wins, case-insensitive, so a tree zone shadows a floating zone with
        // the same name.
        foreach (var (name, rechteck) in Zonen(l))
            if (name.Equals(zone, System.StringComparison.OrdinalIgnoreCase)) return rechteck;
        return null;
    }

    /// <summary>Alle Teilungslinien mit dem Bereich, in dem sie sich verschieben.</summary>
    public static List<Layoutlinie> Linien(Designlayout l)
    {
        var liste = new List<Layoutlinie>();
        Gehen(l.Baum, Rechteck.Voll, null, liste);
        return liste;
    }

    static void Gehen(Layoutknoten k, Rechteck r, List<(string, Rechteck)>? zonen, List<Layoutlinie>? linien)
    {
        if (k.IstZone)
        {
            zonen?.Add((k.Zone, r));
            return;
        }
        // Stored shares are clamped to 8..92 percent, so no split side disappears even if the data
        // is out of range.
        double anteil = System.Math.Clamp(k.Anteil, Mindestanteil, 100 - Mindestanteil) / 100;
        if (k.Teilung == "senkrecht")
        {
            double a = r.Breite * anteil;
            // Tree lines carry their node and no zone. Zone boundary lines instead carry null with
            // a zone name, and LinieSetzen ignores those.
            linien?.Add(new Layoutlinie(k, string.Empty, 0, true, r, r.X + a));
            Gehen(k.A, r with { Breite = a }, zonen, linien);
            Gehen(k.B, r with { X = r.X + a, Breite = r.Breite - a }, zonen, linien);
        }
        else
        {
            double a = r.Hoehe * anteil;
            linien?.Add(new Layoutlinie(k, string.Empty, 0, false, r, r.Y + a));
            Gehen(k.A, r with { Hoehe = a }, zonen, linien);
            Gehen(k.B, r with { Y = r.Y + a, Hoehe = r.Hoehe - a }, zonen, linien);
        }
    }

    /// <summary>Zu welcher Zone gehört der Punkt?</summary>
    public static string? ZoneBei(Designlayout l, double x, double y)
    {
        // Schwebende Zonen stehen hinten in der Liste und liegen oben, also von hinten suchen.
        var zonen = Zonen(l);
        for (int i = zonen.Count - 1; i >= 0; i--)
            if (zonen[i].Rechteck.Enthaelt(x, y)) return zonen[i].Zone;
        return null;
    }

    /// <summary>
    /// Zieht eine Linie an die Stelle: der Anteil des Knotens folgt der Lage,
    /// begrenzt durch den Mindestanteil.
    /// </summary>
    public static void LinieSetzen(Layoutlinie linie, double lage)
    {
        var k = linie.Knoten;
        if (k == null) return;
        // The 0.01 floor avoids dividing by zero for a region of zero size.
        double anteil = linie.Senkrecht
            ? (lage - linie.Bereich.X) / System.Math.Max(0.01, linie.Bereich.Breite) * 100
            : (lage - linie.Bereich.Y) / System.Math.Max(0.01, linie.Bereich.Hoehe) * 100;
        k.Anteil = System.Math.Round(System.Math.Clamp(anteil, Mindestanteil, 100 - Mindestanteil), 2);
    }

    // ---------- Layout zur Szene ----------

    /// <summary>Welches Layout verwendet eine Szene? Unbekannt oder ohne Angabe das erste.</summary>
    public static Designlayout? LayoutVon(Overlaydesign d, string? szene)
    {
        if (d.Layouts.Count == 0) return null;
        // A missing scene id is matched as an empty string. If no scene matches or its layout is
        // unknown, the first layout is used.
        var s = d.Szenen.FirstOrDefault(x => x.Kennung.Equals(szene ?? string.Empty,
            System.StringComparison.OrdinalIgnoreCase));
        if (s != null)
        {
            var l = d.Layouts.FirstOrDefault(l => l.Kennung == s.Layout);
            if (l != null) return l;
        }
        return d.Layouts[0];
    }

    /// <summary>Die Szenen, die ein Layout nutzen.</summary>
    public static List<Designszene> SzenenVon(Overlaydesign d, Designlayout l) =>
        d.Szenen.Where(s => ReferenceEquals(LayoutVon(d, s.Kennung), l)).ToList();

    /// <summary>Der Platz eines Elements in diesem Layout, oder null ohne einen eigenen.</summary>
    public static Elementplatz? Platz(Designelement el, Designlayout? l)
    {
        if (l == null || el.Plaetze == null) return null;
        return el.Plaetze.TryGetValue(l.Kennung, out var p) ? p : null;
    }

    /// <summary>Ist das Element in der gewählten Szene an?</summary>
    public static bool InSzene(Designelement el, string szene) =>
        el.An && el.Szenen.Contains(szene, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Wo eine Einrichtung zu sehen ist: ihr Rand in der gewählten Szene.</summary>
    public static Rechteck? RechteckVon(Overlaydesign d, Designelement el, string szene)
    {
        var l = LayoutVon(d, szene);
        var p = Platz(el, l);
        if (p == null) return null;
        if (p.IstFrei) return p.Rechteck;

        var flaeche = Zonenflaeche(l!, p.Zone);
        if (flaeche == null) return null;

        // Die Einrichtungen einer Zone teilen sich ihre Fläche neben- oder untereinander.
        var ebenen = Teile(d, l!, p.Zone, szene);
        int i = ebenen.IndexOf(el);
        // An element that is placed but hidden in this scene is not among the parts and gets the
        // whole zone area.
        return i < 0 ? flaeche : TeilRechteck(l!, p.Zone, flaeche.Value, ebenen.Count, i);
    }

    /// <summary>Die Einrichtungen einer Zone in dieser Szene, in ihrer Reihenfolge.</summary>
    public static List<Designelement> Teile(Overlaydesign d, Designlayout l, string zone, string szene) =>
        d.Elemente.Where(e =>
        {
            var p = Platz(e, l);
            return p != null && !p.IstFrei && p.Zone.Equals(zone, System.StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(szene) || InSzene(e, szene));
        }).OrderBy(e => Platz(e, l)!.Reihe).ToList();

    /// <summary>
    /// Die Stelle, an die ein Element entweder eingerastet oder vor einer anderen Einrichtung
    /// eingefügt würde. Einfügestrich und Einrasten teilen sich diese Rechnung.
    /// </summary>
    static (Designelement? Bei, double Am) Einfuegestelle(
        Overlaydesign d, Designelement el, Designlayout l, string zone,
        double x, double y, string szene, bool schonDrin, Rechteck flaeche)
    {
        bool quer = Quer(flaeche);
        double zeiger = quer ? x : y;
        var andere = schonDrin
            ? Teile(d, l, zone, szene)
            : Teile(d, l, zone, szene).Where(e => !ReferenceEquals(e, el)).ToList();
        double davor = quer ? flaeche.X : flaeche.Y;
        for (int i = 0; i < andere.Count; i++)
        {
            // This only triggers when schonDrin is true, because then the element's own slot is
            // still part of the tiling. Skipping it leaves that slot out of the comparison, so
            // hovering over its own position falls through to the next part.
            if (ReferenceEquals(andere[i], el)) continue;
            var kachel = TeilRechteck(l, zone, flaeche, andere.Count, i);
            double anfang = quer ? kachel.X : kachel.Y;
            double ende = quer ? kachel.X + kachel.Breite : kachel.Y + kachel.Hoehe;
            // The pointer picks a part once it is before that part's middle. Example: a part
            // spanning 20..40 takes pointers below 30, and the insertion goes at 20.
            if (zeiger < (anfang + ende) / 2) return (andere[i], anfang);
            davor = ende;
        }
        // Past every midpoint, the insertion goes at the end of the last part that was checked, or
        // at the zone's start if no part was checked.
        return (null, davor);
    }

    /// <summary>Der Einfügestrich beim Ziehen: wo ein an diese Stelle gezogenes Element hinkäme.</summary>
    public static Layoutlinie? Einfuegestrich(
        Overlaydesign d, Designelement el, Designlayout l, string zone,
        double x, double y, string szene)
    {
        var flaeche = Zonenflaeche(l, zone);
        if (flaeche == null) return null;
        var p = Platz(el, l);
        bool schonDrin = p != null && !p.IstFrei && p.Zone.Equals(zone, System.StringComparison.OrdinalIgnoreCase);

        var liegen = Teile(d, l, zone, szene);
        // With no other part in the zone there is nothing to insert between, so no line is drawn.
        if (!liegen.Any(e => !ReferenceEquals(e, el))) return null;

        var (_, am) = Einfuegestelle(d, el, l, zone, x, y, szene, schonDrin, flaeche.Value);
        return new Layoutlinie(null, zone, -1, Quer(flaeche.Value), flaeche.Value, am);
    }

    /// <summary>
    /// Rastet ein Element nach dem Zeiger ein: zwischen der Einrichtung, an die er zeigt, und
    /// der davor, sonst hinter die letzte. Gibt zurück, ob sich etwas geändert hat.
    /// </summary>
    public static bool EinrastenBei(
        Overlaydesign d, Designelement el, Designlayout l, string zone,
        double x, double y, string szene)
    {
        var p = Platz(el, l);
        bool schonDrin = p != null && !p.IstFrei && p.Zone.Equals(zone, System.StringComparison.OrdinalIgnoreCase);
        var altReihen = Teile(d, l, zone, null);
        var vorher = l.Teilungen.TryGetValue(zone, out var g) ? g.ToList() : null;
        var flaeche = Zonenflaeche(l, zone);
        if (flaeche == null) return false;

        // Only the target element matters here. The pointer position in the answer is for the
        // insertion line, not for the order.
        var (vor, _) = Einfuegestelle(d, el, l, zone, x, y, szene, schonDrin, flaeche.Value);

        // The visible parts are taken before Einrasten. Einrasten gives a newcomer the row
        // HintenAn, so it would count as the last visible part itself.
        var liegen = Teile(d, l, zone, szene);
        if (!schonDrin) Einrasten(el, l, zone);
        // The new order is taken across all scenes (null scene), so parts hidden in this scene
        // keep their relative rows. Writing back 0..n-1 keeps the rows dense.
        var neu = Teile(d, l, zone, null);
        neu.Remove(el);
        int ziel;
        if (vor != null)
        {
            ziel = neu.IndexOf(vor);
        }
        else
        {
            var letzter = liegen.LastOrDefault(e => !ReferenceEquals(e, el));
            // Without a target, the element goes right after the last part visible in this scene,
            // not after hidden ones. With no visible part it goes to the very end.
            ziel = letzter != null ? neu.IndexOf(letzter) + 1 : neu.Count;
        }
        neu.Insert(System.Math.Clamp(ziel, 0, neu.Count), el);
        for (int i = 0; i < neu.Count; i++) Platz(neu[i], l)!.Reihe = i;
        // Bleibt das Element in seiner Zone, behält sie ihre Teilung.
        if (schonDrin && vorher != null) l.Teilungen[zone] = vorher;
        // A newcomer always counts as a change; a move within the zone counts only if the order
        // actually differs.
        return !schonDrin || !altReihen.SequenceEqual(neu);
    }

    /// <summary>
    /// The zone counts as wide at an aspect of 16:9 or wider; its parts are then placed side by
    /// side, otherwise stacked. Example: 50x100 is tall, 60x30 is wide.
    /// </summary>
    public static bool Quer(Rechteck flaeche) => flaeche.Breite * 16 >= flaeche.Hoehe * 9;

    /// <summary>Die innen liegenden Grenzen einer Teilung in Prozent, von oben nach unten.</summary>
    public static List<double> Grenzen(Designlayout l, string zone, int anzahl)
    {
        if (anzahl <= 1) return new List<double>();
        // Saved boundaries are used only while their count matches the number of parts. Otherwise
        // they fall back to an even split, e.g. 3 parts give 33.33 and 66.67.
        if (l.Teilungen.TryGetValue(zone, out var g) && g.Count == anzahl - 1) return g.ToList();
        return Enumerable.Range(1, anzahl - 1).Select(i => System.Math.Round(100.0 * i / anzahl, 2)).ToList();
    }

    /// <summary>Der Ausschnitt der i-ten Einrichtung einer aufgeteilten Zone.</summary>
    public static Rechteck TeilRechteck(Designlayout l, string zone, Rechteck flaeche, int anzahl, int i)
    {
        if (anzahl <= 1) return flaeche;
        var g = Grenzen(l, zone, anzahl);
        // Part i spans from boundary i-1 to boundary i. The first part starts at 0 and the last
        // part ends at 100.
        double von = i == 0 ? 0 : g[i - 1], bis = i >= g.Count ? 100 : g[i];
        return Quer(flaeche)
            ? flaeche with { X = flaeche.X + flaeche.Breite * von / 100, Breite = flaeche.Breite * (bis - von) / 100 }
            : flaeche with { Y = flaeche.Y + flaeche.Hoehe * von / 100, Hoehe = flaeche.Hoehe * (bis - von) / 100 };
    }

    /// <summary>Die Grenzlinien aller aufgeteilten Zonen zum Ziehen im Editor.</summary>
    public static List<Layoutlinie> Teillinien(Overlaydesign d, Designlayout l, string szene)
    {
        var ergebnis = new List<Layoutlinie>();
        foreach (var (zone, flaeche) in Zonen(l))
        {
            int anzahl = Teile(d, l, zone, szene).Count;
            if (anzahl < 2) continue;
            bool quer = Quer(flaeche);
            var grenzen = Grenzen(l, zone, anzahl);
            for (int i = 0; i < grenzen.Count; i++)
                ergebnis.Add(new Layoutlinie(null, zone, i, quer, flaeche,
                    quer ? flaeche.X + flaeche.Breite * grenzen[i] / 100 : flaeche.Y + flaeche.Hoehe * grenzen[i] / 100));
        }
        return ergebnis;
    }

    /// <summary>Verschiebt eine Grenze, dauerhaft im Layout, zwischen ihren Nachbarn.</summary>
    public static void TeillinieSetzen(Overlaydesign d, Designlayout l, Layoutlinie linie, double lage, string szene)
    {
        int anzahl = Teile(d, l, linie.Zone, szene).Count;
        if (anzahl < 2) return;
        var grenzen = Grenzen(l, linie.Zone, anzahl);
        double anteil = linie.Senkrecht
            ? (lage - linie.Bereich.X) / System.Math.Max(0.01, linie.Bereich.Breite) * 100
            : (lage - linie.Bereich.Y) / System.Math.Max(0.01, linie.Bereich.Hoehe) * 100;
        // A boundary stays at least Mindestanteil away from each of its neighbours, or from 0 and
        // 100 at the ends.
        double minimum = (linie.Index == 0 ? 0 : grenzen[linie.Index - 1]) + Mindestanteil;
        double hoechstens = (linie.Index + 1 < grenzen.Count ? grenzen[linie.Index + 1] : 100) - Mindestanteil;
        // If the neighbours are closer together than twice Mindestanteil, the upper limit is
        // raised to the minimum, so Clamp never sees min above max.
        grenzen[linie.Index] = System.Math.Round(System.Math.Clamp(anteil, minimum, System.Math.Max(minimum, hoechstens)), 2);
        // The whole list is stored, which also makes even default boundaries permanent once a line
        // is dragged.
        l.Teilungen[linie.Zone] = grenzen;
    }

    /// <summary>Legt ein Element hinter die bisherigen Einrichtungen einer Zone.</summary>
    public static void Einrasten(Designelement el, Designlayout l, string zone)
    {
        string? alt = Platz(el, l)?.Zone;
        // An element that stays in the same zone keeps its row; otherwise it goes behind
        // everything.
        int reihe = Platz(el, l) is { IstFrei: false } altPlatz
                    && altPlatz.Zone.Equals(zone, System.StringComparison.OrdinalIgnoreCase)
            ? altPlatz.Reihe
            : Layoutrechner.HintenAn;
        el.Plaetze ??= new Dictionary<string, Elementplatz>(System.StringComparer.OrdinalIgnoreCase);
        el.Plaetze[l.Kennung] = new Elementplatz { Zone = zone, Reihe = reihe };
        // Removing the split lets the changed number of parts fall back to an even division, in
        // both the new zone and the old one.
        l.Teilungen.Remove(zone);
        if (!string.IsNullOrWhiteSpace(alt)) l.Teilungen.Remove(alt!);
    }

    /// <summary>Lässt ein Element eine Zone verlassen und zieht es an diese Stelle.</summary>
    public static void FreiLegen(Designelement el, Designlayout l, Rechteck r)
    {
        var alt = Platz(el, l)?.Zone;
        var b = Begrenzt(r);
        el.Plaetze ??= new Dictionary<string, Elementplatz>(System.StringComparer.OrdinalIgnoreCase);
        // Building a fresh place without a zone name makes it a free place, clamped into the
        // working area.
        el.Plaetze[l.Kennung] = new Elementplatz { X = b.X, Y = b.Y, Breite = b.Breite, Hoehe = b.Hoehe };
        if (!string.IsNullOrWhiteSpace(alt)) l.Teilungen.Remove(alt!);
    }

    /// <summary>Löst ein Element aus diesem Layout.</summary>
    public static void Loesen(Designelement el, Designlayout l)
    {
        if (el.Plaetze == null || !el.Plaetze.Remove(l.Kennung, out var alt)) return;
        // Eine freie Einrichtung begrenzt keine Zone.
        if (!alt.IstFrei) l.Teilungen.Remove(alt.Zone);
    }

    /// <summary>Eine Fläche innerhalb der Arbeitsfläche, mit einer Mindestgröße von zwei Prozent.</summary>
    public static Rechteck Begrenzt(Rechteck r)
    {
        // The size is clamped first, so the position can be limited to keep the whole rectangle
        // inside 0..100.
        double breite = Zahl(r.Breite, 2, 100), hoehe = Zahl(r.Hoehe, 2, 100);
        return new Rechteck(Zahl(r.X, 0, 100 - breite), Zahl(r.Y, 0, 100 - hoehe), breite, hoehe);
    }

    /// <summary>Eine unbrauchbare Zahl wird zur kleinsten, endliche Werte klammert man.</summary>
    static double Zahl(double v, double min, double max) =>
        double.IsFinite(v) ? System.Math.Clamp(v, min, max) : min;

    // ---------- Spiel und Spielzone ----------

    /// <summary>
    /// Der Rand des ersten Spiel-Elements einer Szene, sonst des ersten überhaupt;
    /// null, wenn es fehlt oder die ganze Fläche füllt.
    /// </summary>
    public static Rechteck? Spielrechteck(Overlaydesign d, string szene)
    {
        var el = d.Elemente.FirstOrDefault(e => e.Typ == "spiel" && (string.IsNullOrEmpty(szene) || InSzene(e, szene)))
            ?? d.Elemente.FirstOrDefault(e => e.Typ == "spiel");
        if (el != null && RechteckVon(d, el, szene) is Rechteck r
            && !(r.X <= 0.01 && r.Y <= 0.01 && r.Breite >= 99.99 && r.Hoehe >= 99.99)) return r;
        return null;
    }

    /// <summary>Zieht die Spielzone dem ersten Layout nach.</summary>
    public static void SpielzoneNachziehen(Overlaydesign d)
    {
        if (d.Layouts.Count == 0) return;
        var l = d.Layouts[0];
        bool fuellen = l.RestFuellen;
        // Die erste Szene dieses Layouts, in der ein Spiel-Element an ist.
        var szene = SzenenVon(d, l).Select(s => s.Kennung)
            .FirstOrDefault(k => d.Elemente.Any(e => e.Typ == "spiel" && InSzene(e, k)));
        d.Spielzone = Spielrechteck(d, szene ?? string.Empty)?.AlsZone(fuellen);
    }

    /// <summary>
    /// Wechselt ein Layout seine Vorlage: Baum, schwebende Zonen und Teilungen kommen aus
    /// einer Kopie der Vorlage. Elemente, deren Zone es nicht mehr gibt, werden gelöst und
    /// neu vorgeschlagen.
    /// </summary>
    public static void VorlageAnwenden(Overlaydesign d, Designlayout l, Designlayout vorlage)
    {
        var neu = vorlage.Kopie(false);
        l.Baum = neu.Baum;
        l.Schwebend = neu.Schwebend;
        l.Teilungen = neu.Teilungen;
        // The original template name is passed along, so a copy of a copy still names its root
        // template.
        l.Vorlage = vorlage.Vorlage.Length > 0 ? vorlage.Vorlage : vorlage.Name;
        l.RestFuellen = vorlage.RestFuellen;
        var zonenDa = Zonen(l).Select(z => z.Zone).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        foreach (var el in d.Elemente)
        {
            var p = Platz(el, l);
            if (p != null && !p.IstFrei && !zonenDa.Contains(p.Zone)) Loesen(el, l);
        }
        // Vorschlagen only places elements with no place, which includes the ones just released.
        Vorschlagen(d, l);
        SpielzoneNachziehen(d);
    }

    /// <summary>
    /// Ordnet jedem Element den ersten Zonenplatz zu, der zu seiner Art passt: Spiel im
    /// Spiel, Webcams in Spalte, Ecke oder Band links, Paneele rechts.
    /// </summary>
    public static void Vorschlagen(Overlaydesign d, Designlayout l)
    {
        var zonen = Zonen(l).Select(z => z.Zone).ToList();
        string? Zoneaus(params string[] namen) =>
            namen.FirstOrDefault(n => zonen.Contains(n, System.StringComparer.OrdinalIgnoreCase));
        foreach (var el in d.Elemente.Where(e => !e.IstEbene && Platz(e, l) == null))
        {
            string? zone = el.Typ switch
            {
                "spiel" => Zoneaus("Spiel"),
                "kamera" => Zoneaus("Spalte", "Ecke", "Band links", "Unten links"),
                "paneel" => Zoneaus("Band rechts", "Unten rechts"),
                _ => null
            };
            // Von jeder Art rastet nur ein Element ein; weitere stellt man von Hand.
            if (zone != null && !d.Elemente.Any(x => x.Typ == el.Typ
                && !ReferenceEquals(x, el) && Platz(x, l) != null)) Einrasten(el, l, zone);
        }
    }

    /// <summary>Macht aus bestehenden Werten ein lauffähiges Layout.</summary>
    public static bool Sicherstellen(Overlaydesign d, double spielformat = 0)
    {
        bool geaendert = false;

        // Ohne Layout wird erst eines gebaut.
        if (d.Layouts.Count == 0)
        {
            string theme = Layoutvorlagen.Passend(d);
            var l = theme.Length > 0 && theme != "bild-in-bild"
                ? Layoutvorlagen.Neu(theme, Spielformat(d, spielformat))
                : AusZone(d.Spielzone);
            // For this template, the top split follows the height of the existing game zone.
            if (theme == "breitbild-oben" && d.Spielzone is Zone z) l.Baum.Anteil = z.Begrenzt().Hoehe;
            // Passt die Spielzone der Vorlage nicht zur bestehenden, entsteht das Layout aus der Zone.
            if (!Gleich(Zonenflaeche(l, "Spiel"), d.Spielzone)) l = AusZone(d.Spielzone);
            l.Name = "Alle Szenen";
            l.RestFuellen = d.Spielzone?.RestFuellen ?? true;
            d.Layouts.Add(l);
            // Das Spiel-Element rastet gleich ein.
            var spiel = d.Elemente.FirstOrDefault(e => e.Typ == "spiel");
            if (spiel != null && Zonenflaeche(l, "Spiel") != null) Einrasten(spiel, l, "Spiel");
            geaendert = true;
        }

        foreach (var s in d.Szenen.Where(s => s.Layout.Length > 0
            && d.Layouts.All(l => l.Kennung != s.Layout)))
        {
            s.Layout = string.Empty;
            geaendert = true;
        }

        // Auch Plätze zu Layouts, die es nicht mehr gibt, sind Staub.
        var layouts = d.Layouts.Select(l => l.Kennung).ToHashSet();
        // Keys are copied to a list before removal so the dictionary is not changed while it is
        // being enumerated.
        foreach (var el in d.Elemente.Where(e => e.Plaetze?.Count > 0))
            foreach (var k in el.Plaetze!.Keys.Where(k => !layouts.Contains(k)).ToList())
            { el.Plaetze.Remove(k); geaendert = true; }
        return geaendert;
    }

    /// <summary>Liegt das Rechteck bis auf einen halben Prozentpunkt auf der Zone?</summary>
    static bool Gleich(Rechteck? r, Zone? z)
    {
        // Ohne Zone oder bei Vollbild gilt die ganze Fläche.
        var fl = z == null || z.IstVollbild ? Rechteck.Voll
            : new Rechteck(z.Begrenzt().X, z.Begrenzt().Y, z.Begrenzt().Breite, z.Begrenzt().Hoehe);
        return r is Rechteck a && System.Math.Abs(a.X - fl.X) < 0.5 && System.Math.Abs(a.Y - fl.Y) < 0.5
            && System.Math.Abs(a.Breite - fl.Breite) < 0.5 && System.Math.Abs(a.Hoehe - fl.Hoehe) < 0.5;
    }

    /// <summary>Das gemessene Spielformat, ohne Messung 0.</summary>
    static double Spielformat(Overlaydesign d, double gemessen) => gemessen > 0 ? gemessen : 0;

    static Designlayout AusZone(Zone? zone)
    {
        if (zone == null || zone.IstVollbild) return Layoutvorlagen.Neu("vollbild");
        var rand = zone.Begrenzt();
        return new Designlayout
        {
            Vorlage = string.Empty,
            Baum = Layoutknoten.Blatt("Fläche"),
            Schwebend = new List<Schwebezone>
            {
                new Schwebezone { Zone = "Spiel", X = rand.X, Y = rand.Y,
                    Breite = rand.Breite, Hoehe = rand.Hoehe }
            }
        };
    }
}
