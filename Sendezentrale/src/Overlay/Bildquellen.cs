using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Spiel-Bildquellen eines <see cref="Overlaydesign"/>: welche es gibt, welche die
/// Hauptquelle ist und wie der Hintergrund ihr folgt.
/// </summary>
public static class Bildquellen
{
    /// <summary>Alle Spiel-Bildquellen, in Design-Reihenfolge.</summary>
    public static IReadOnlyList<Designelement> Alle(Overlaydesign d)
    {
        var liste = new List<Designelement>();
        liste.AddRange(d.Elemente.Where(e => e.Typ == "spiel"));
        return liste;
    }

    /// <summary>
    /// Die HAUPT-Bildquelle: die zur Hintergrund-Spielquelle gehörende — sonst die zuerst
    /// angelegte.
    /// </summary>
    public static Designelement Haupt(Overlaydesign d)
    {
        var name = d.Hintergrund.Spielquelle.Trim();
        var alle = Alle(d);
        return (name.Length > 0 ? alle.FirstOrDefault(e => Gleich(e.Quelle, name)) : null) ?? alle.FirstOrDefault();
    }

    /// <summary>Die Spiel-Bildquelle mit diesem Namen, sonst null.</summary>
    public static Designelement? ZurQuelle(Overlaydesign d, string? quelle)
    {
        var q = quelle?.Trim() ?? "";
        return q.Length > 0 ? Alle(d).FirstOrDefault(e => Gleich(e.Quelle, q)) : null;
    }

    /// <summary>Die Art einer Quelle — Voreinstellung: Spielaufnahme.</summary>
    public static string Art(Designelement e) => e.Aufnahmeart.Trim().Length > 0 ? e.Aufnahmeart.Trim() : "game_capture";

    /// <summary>
    /// Das Fenster kommt vom Termin, wenn die Quelle so eingestellt ist. Ein Monitor ist kein Fenster.
    /// </summary>
    public static bool VomTermin(Designelement e) => e.FensterVomTermin && Art(e) != "monitor_capture";

    /// <summary>
    /// Holt alle Spiel-Bildquellen auf den Stand: Quellen ohne eigene Art bekommen eine
    /// (die Hauptquelle die Angaben des Hintergrunds), Quellen ohne Namen einen freien Namen.
    /// True, wenn etwas geändert wurde.
    /// </summary>
    public static bool Nachziehen(Overlaydesign d)
    {
        var hintergrund = d.Hintergrund;
        var geaendert = false;
        var haupt = Haupt(d);
        foreach (var e in Alle(d).Where(e => e.Aufnahmeart.Trim().Length == 0))
        {
            if (e == haupt)
            {
                e.Aufnahmeart = hintergrund.Spielquellenart.Trim().Length > 0 ? hintergrund.Spielquellenart.Trim() : "game_capture";
                e.Fenster = hintergrund.Spielfenster.Trim();
                e.TonMit = hintergrund.SpieltonMit;
                if (hintergrund.Spielquelle.Trim().Length > 0) e.Quelle = hintergrund.Spielquelle.Trim();
                e.FensterVomTermin = d.Spiel.Trim().Length == 0 && e.Fenster.Length == 0 && e.Aufnahmeart != "monitor_capture";
            }
            else
            {
                e.Aufnahmeart = "game_capture";
                if (e.Quelle.Trim().Length == 0 || (haupt != null && Gleich(e.Quelle, haupt.Quelle))) e.Quelle = FreierName(d, e);
                e.TonMit = false;
            }
            geaendert = true;
        }
        foreach (var e in Alle(d).Where(e => e.Quelle.Trim().Length == 0))
        {
            e.Quelle = e != haupt ? FreierName(d, e)
                : d.Spiel.Trim().Length > 0 ? d.Spiel.Trim() : Quellarten.Text(Art(e));
            geaendert = true;
        }
        if (HintergrundAngleichen(d)) geaendert = true;
        return geaendert;
    }

    /// <summary>
    /// Der Hintergrund folgt seiner Haupt-Bildquelle: Name, Art, Fenster und Ton werden
    /// übernommen. True, wenn etwas geändert wurde.
    /// </summary>
    public static bool HintergrundAngleichen(Overlaydesign d)
    {
        var haupt = Haupt(d);
        if (haupt == null) return false;
        var h = d.Hintergrund;
        var vorher = (h.Spielquelle, h.Spielquellenart, h.Spielfenster, h.SpieltonMit);
        if (haupt.Quelle.Trim().Length > 0) h.Spielquelle = haupt.Quelle.Trim();
        h.Spielquellenart = Art(haupt);
        h.Spielfenster = Art(haupt) == "monitor_capture" || VomTermin(haupt) ? string.Empty : haupt.Fenster.Trim();
        h.SpieltonMit = TonMit(haupt);
        return vorher != (h.Spielquelle, h.Spielquellenart, h.Spielfenster, h.SpieltonMit);
    }

    /// <summary>Ob die Quelle ihren Ton mitbringt — ein Monitor nie.</summary>
    public static bool TonMit(Designelement e) => e.TonMit && Art(e) != "monitor_capture";

    /// <summary>
    /// Ein freier Name für eine neue Quelle; die neue Quelle bringt keinen Ton mit.
    /// </summary>
    public static string NeuerName(Overlaydesign d, Designelement fuer)
    {
        fuer.TonMit = false;
        return FreierName(d, fuer);
    }

    /// <summary>«Bildquelle 2», «… 3», nicht belegt.</summary>
    private static string FreierName(Overlaydesign d, Designelement fuer)
    {
        var belegt = d.Elemente.Where(e => !ReferenceEquals(e, fuer)).Select(e => e.Quelle.Trim())
            .Where(n => n.Length > 0).Append(d.Hintergrund.Spielquelle.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 2;
        while (belegt.Contains($"Bildquelle {n}")) n++;
        return $"Bildquelle {n}";
    }

    /// <summary>Ob eine andere Spiel-Bildquelle denselben Namen trägt.</summary>
    public static bool NameDoppelt(Overlaydesign d, Designelement e)
        => e.Quelle.Trim().Length > 0 && Alle(d).Any(x => !ReferenceEquals(x, e) && Gleich(x.Quelle, e.Quelle));

    /// <summary>Die knappe Zusammenfassung einer Quelle auf ihrer Liste — Art und Fenster bzw. Bildschirm.</summary>
    public static string Beschreibung(Designelement e) => Art(e) switch
    {
        "monitor_capture" => e.Bildschirmname.Trim().Length > 0 ? e.Bildschirmname.Trim()
            : e.Bildschirm.Trim().Length > 0 ? Sendezentrale.Sprachen.Sprache.T("")
            : Sendezentrale.Sprachen.Sprache.T("Bildschirm (Hauptanzeige)"),
        _ when VomTermin(e) => Art(e) == "window_capture" ? Sendezentrale.Sprachen.Sprache.T("Fenster vom Termin")
            : Sendezentrale.Sprachen.Sprache.T("Spiel vom Termin"),
        "window_capture" => e.Fenster.Trim().Length > 0
            ? Sendezentrale.Sprachen.Sprache.T("Fenster «{0}»", e.Fenster.Split(':')[0]) : Sendezentrale.Sprachen.Sprache.T("Fenster (keins gewählt)"),
        _ => e.Fenster.Trim().Length > 0 ? Sendezentrale.Sprachen.Sprache.T("Spiel «{0}»", e.Fenster.Split(':')[0])
            : Sendezentrale.Sprachen.Sprache.T("Spiel (kein Fenster)"),
    };

    /// <summary>Die sprechende Schirmangabe — Nummer, Auflösung, Hauptanzeige.</summary>
    public static string Bildschirmtext(int nummer, int breite, int hoehe, bool haupt)
        => Sendezentrale.Sprachen.Sprache.T("Bildschirm {0} · {1}×{2}", nummer > 0 ? nummer : 1, breite, hoehe)
           + (haupt ? Sendezentrale.Sprachen.Sprache.T(" · Hauptanzeige") : string.Empty);

    /// <summary>
    /// Der Bildschirm im Angebot von OBS: zuerst über die festgehaltene Schirmkennung, sonst
    /// über die Auflösung in der Schirmangabe; bei mehreren Treffern entscheidet die Hauptanzeige.
    /// Null: kein Treffer.
    /// </summary>
    public static string? BildschirmInObs(Designelement e, IEnumerable<(string Name, string Schirm)> angebot)
    {
        var liste = angebot.ToList();
        if (e.Bildschirm.Trim().Length > 0)
        {
            var per = liste.FirstOrDefault(a => Gleich(a.Schirm, e.Bildschirm));
            if (!string.IsNullOrEmpty(per.Schirm)) return per.Schirm;
        }
        var teile = e.Bildschirmname.Split('·', StringSplitOptions.TrimEntries);
        if (teile.Length < 2) return null;
        var aufloesung = teile[1].Replace('×', 'x');
        var treffer = liste.Where(a => a.Name.Contains(aufloesung, StringComparison.OrdinalIgnoreCase)).ToList();
        if (treffer.Count == 1) return treffer[0].Schirm;
        var haupt = e.Bildschirmname.Contains("Hauptanzeige", StringComparison.Ordinal);
        return treffer.FirstOrDefault(a => a.Name.Contains("Primary", StringComparison.OrdinalIgnoreCase) == haupt).Schirm;
    }

    /// <summary>
    /// Die eingeschalteten, termin-gebundenen Spiel-Bildquellen des Designs, je mit dem
    /// laufenden Fenster, das am besten zum Spiel passt (sonst null).
    /// </summary>
    public static IReadOnlyList<(Designelement Quelle, Sendezentrale.Einrichtung.Programmfenster? Fenster)> FensterVomTermin(
        Overlaydesign d, string spiel, IEnumerable<Sendezentrale.Einrichtung.Programmfenster>? laufend = null)
    {
        var gebunden = Alle(d).Where(e => e.An && VomTermin(e) && e.Quelle.Trim().Length > 0).ToList();
        if (gebunden.Count == 0) return Array.Empty<(Designelement, Sendezentrale.Einrichtung.Programmfenster?)>();
        var fenster = laufend?.ToList();
        var treffer = (spiel ?? "").Trim().Length == 0 ? null : Sendezentrale.Einrichtung.Spielfenstersuche.Bestes(spiel, fenster);
        var ergebnis = new List<(Designelement, Sendezentrale.Einrichtung.Programmfenster?)>();
        ergebnis.AddRange(gebunden.Select(e => (e, treffer)));
        return ergebnis;
    }

    private static bool Gleich(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
