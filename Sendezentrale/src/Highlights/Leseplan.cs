namespace Sendezentrale.Highlights;

using Feedzone = Sendezentrale.Highlights.Filmabtastung.Feedzone;

/// <summary>
/// Der Leseplan fuer einen Kampf: welche Momente gesucht sind und — wo ein Feld
/// eigene Bereiche hat — wo im Bild.
/// <code>
///   LINKS  — Kennung fuer die linke Namensmarke
///   RECHTS — Kennung fuer die rechte Namensmarke
/// </code>
/// </summary>
public sealed class Leseplan
{
    public const string Namenszeichen = "name";

    public string Links { get; init; } = string.Empty;
    public string Rechts { get; init; } = string.Empty;
    public IReadOnlyList<Suchfeld> Felder { get; init; } = [];

    /// <summary>Fester Leseplan wie bisher: Links auf Kills, Rechts auf Tode, alle
    /// brauchbaren Arten im ganzen Bild.</summary>
    public static Leseplan WieBisher(IReadOnlyList<Ereignisart> arten)
        => new()
        {
            Links = "kill",
            Rechts = "tod",
            Felder = (arten ?? [])
                     .Where(a => a.Brauchbar)
                     .Select(a => new Suchfeld(a, [], false))
                     .ToList(),
        };

    /// <summary>Felder, aus denen Werte abgelesen werden.</summary>
    public IReadOnlyList<Ablesefeld> Ablesefelder { get; init; } = [];

    /// <summary>
    /// Side identifiers come first, duplicates with field identifiers are removed before the names
    /// are looked up.
    /// </summary>
    public IReadOnlyList<string> Namen(Func<string, string> nameVon)
        => new[] { Links, Rechts }
            .Where(k => k.Length > 0)
            .Concat(Felder.Select(f => f.Art.Kennung))
            .Distinct()
            .Select(nameVon)
            .ToList();

    /// <summary>Die Bereiche, die gelesen werden. Bei einem Namensfeed oder einem Feld
    /// ohne eigene Bereiche wird ZUSAETZLICH das ganze Bild gelesen; sich ueberlappende
    /// Bereiche werden vereint.</summary>
    public IReadOnlyList<Feedzone> Lesebereiche(Feedzone zone)
    {
        if (zone is null || !zone.Gueltig) return Array.Empty<Feedzone>();
        List<Feedzone> bereiche = [];
        // The whole picture is read whenever names are wanted or any field has no regions of its
        // own, in addition to the field regions.
        if (Namensfeed || Felder.Any(f => f.Bereiche.Count == 0)) bereiche.Add(zone);
        bereiche.AddRange(Felder.SelectMany(f => f.Bereiche).Where(b => b.Gueltig));
        bereiche.AddRange(Ablesefelder.SelectMany(f => f.Bereiche).Where(b => b.Gueltig));
        // If nothing usable was collected, the whole picture is read as a fallback, so the result
        // is empty only for an invalid zone.
        if (bereiche.Count == 0) bereiche.Add(zone);
        return Vereinen(bereiche).Select(r => r).ToList();
    }

    /// <summary>
    /// Zwei Kaesten, die einander ueberlappen, werden durch den sie umschliessenden
    /// ersetzt, bis keine mehr ueberlappen. Sich nur beruehrende werden nicht verschmolzen.
    /// </summary>
    public static IReadOnlyList<Feedzone> Vereinen(IEnumerable<Feedzone> rechtecke)
    {
        var liste = rechtecke.ToList();
        bool geaendert = true;
        while (geaendert)
        {
            geaendert = false;
            // After each merge the scan restarts from the front, because the grown box may now
            // overlap boxes that were checked earlier.
            for (int i = 0; i < liste.Count && !geaendert; i++)
                for (int j = i + 1; j < liste.Count; j++)
                    if (Ueberlappen(liste[i], liste[j]))
                    {
                        liste[i] = Umschliessend(liste[i], liste[j]);
                        liste.RemoveAt(j);
                        geaendert = true;
                        break;
                    }
        }
        return liste;
    }

    /// <summary>
    /// Strict comparisons: boxes that only share an edge do not count as overlapping, matching the
    /// contract of Vereinen.
    /// </summary>
    public static bool Ueberlappen(Feedzone a, Feedzone b)
        => a.X < b.X + b.Breite && b.X < a.X + a.Breite
        && a.Y < b.Y + b.Hoehe && b.Y < a.Y + a.Hoehe;

    public static Feedzone Umschliessend(Feedzone a, Feedzone b)
    {
        double links = Math.Min(a.X, b.X), oben = Math.Min(a.Y, b.Y);
        double rechts = Math.Max(a.X + a.Breite, b.X + b.Breite);
        double unten = Math.Max(a.Y + a.Hoehe, b.Y + b.Hoehe);
        // Rounded to four places; example: 0.1 + 0.2 yields 0.3 instead of 0.30000000000000004.
        return new Feedzone(Math.Round(links, 4), Math.Round(oben, 4),
                            Math.Round(rechts - links, 4), Math.Round(unten - oben, 4));
    }

    public bool Namensfeed => Links.Length > 0 || Rechts.Length > 0;

    /// <summary>Ob auch ohne Namen gelesen werden kann.</summary>
    public bool OhneNamenMoeglich
        => Felder.Any(f => f.Art.Brauchbar && !f.Art.MitNamen) || Ablesefelder.Count > 0;

    /// <summary>Die Arten aller Suchfelder in ihrer Reihenfolge.</summary>
    public IReadOnlyList<Ereignisart> Arten => Felder.Select(f => f.Art).ToList();

    /// <summary>Liegt der Punkt im Rechteck? Die Raender zaehlen mit.</summary>
    public static bool Drin(Feedzone b, double x, double y)
        => x >= b.X && x <= b.X + b.Breite
        && y >= b.Y && y <= b.Y + b.Hoehe;

    /// <summary>
    /// Worte mit Koordinaten im gelesenen Ausschnitt auf das ganze Bild heben; Breite
    /// und Hoehe werden dabei auf das ganze Bild skaliert. Ohne gueltigen Bereich
    /// bleibt alles, wie es ist.
    /// </summary>
    public static (IReadOnlyList<Feedwort> woerter, double breite, double hoehe) AufsGanzeBild(
        IReadOnlyList<Feedwort> woerter, double ausschnittBreite, double ausschnittHoehe, Feedzone? bereich)
    {
        if (bereich is null || !bereich.Gueltig) return (woerter, ausschnittBreite, ausschnittHoehe);
        // f and g are the scale from region to full picture; example: a 200-pixel-wide crop of a
        // region 0.5 wide gives f = 400, and a region starting at X = 0.25 shifts words by 100.
        double f = ausschnittBreite / bereich.Breite, g = ausschnittHoehe / bereich.Hoehe;
        double dx = bereich.X * f, dy = bereich.Y * g;
        return (woerter.Select(w => w with { X = w.X + dx, Y = w.Y + dy }).ToList(), f, g);
    }

    /// <summary>Was die angelesenen Bereiche tragen: ein Fund je Zeile mit Deutung.</summary>
    public IReadOnlyList<Feedfund> Deuten(IReadOnlyList<IReadOnlyList<Feedwort>> gelesen,
        double breite, double hoehe, string spielername, Feedzone? zone)
    {
        List<Feedfund> funde = [];
        if (breite <= 0 || hoehe <= 0) return funde;
        foreach (var wortliste in gelesen)
            foreach (var zeile in Feedleser.Zeilen(wortliste))
            {
                // Line centres are normalised to 0..1 so they can be compared with the relative
                // regions.
                double x = (zeile.Links + zeile.Rechts) / 2 / breite;
                double y = (zeile.Oben + zeile.Unten) / 2 / hoehe;
                var fund = Deuten(zeile, x, y, spielername, zone);
                if (fund is not null) funde.Add(fund);
            }
        return funde;
    }

    public Feedfund? Deuten(Feedzeile zeile, double x, double y, string spielername, Feedzone? zone)
    {
        // Without a valid zone every line counts as inside the feed.
        bool imFeed = zone is null || !zone.Gueltig || Drin(zone, x, y);
        bool ImBereich(Suchfeld f) => f.Bereiche.Count > 0
            ? f.Bereiche.Any(b => Drin(b, x, y)) : imFeed;
        // Zuerst die Felder, die nicht erst nach dem Namen gesucht werden.
        var fund = Feeddeutung.Deuten(zeile, spielername, Felder.Where(f => !f.NachDemNamen && ImBereich(f)).Select(f => f.Art).ToList(), imFeed && Namensfeed);
        // Fields not searched after the name are tried first; a name hit is only possible inside
        // the feed and when the plan has a name feed.
        if (fund is not null && (fund.Art == Momentart.Kill || fund.Art == Momentart.Tod))
        {
            // Ein Namensmoment: die Kennung kommt aus dem Plan. Ist dort keine gesetzt,
            // zaehlt der Fund nicht.
            string k = fund.Art == Momentart.Kill ? Links : Rechts;
            // A name hit on a side with no identifier is dropped and the late fields get a chance
            // instead.
            if (k.Length == 0)
            {
                fund = null;
            }
            else
            {
                var (art, ereignis) = Ereignisart.Marke(k);
                return fund with { Art = art, Ereignis = ereignis, Signal = Namenszeichen };
            }
        }

        if (fund is null)
        {
            // Dann die Felder, die erst nach dem Namen gesucht werden.
            var spaet = Felder.Where(f => f.NachDemNamen && ImBereich(f)).Select(f => f.Art).ToList();
            if (spaet.Count == 0) return null;
            fund = Feeddeutung.Deuten(zeile, spielername, spaet, false);
            if (fund is null) return null;
        }
        // Das Signal nennt den Bereich des Feldes, in dem die Zeile liegt.
        var feld = Felder.First(f => f.Art.Kennung == fund.Ereignis);
        // The signal is "w" plus the index of the first region containing the line centre, or "wz"
        // when the field has no matching region.
        int nr = feld.Bereiche.Select((b, i) => (b, i)).Where(p => Drin(p.b, x, y))
                             .Select(p => p.i).DefaultIfEmpty(-1).First();
        var (momentart, falls) = Ereignisart.Marke(fund.Ereignis);

        return fund with { Art = momentart, Ereignis = falls, Signal = nr >= 0 ? $"w{nr}" : "wz" };
    }

    /// <summary>Was die Ablesefelder tragen: je Feld der erste gelesene Wert.</summary>
    public IReadOnlyList<(string Kennung, int Wert, int Reihenfolge)> Ablesen(
        IReadOnlyList<IReadOnlyList<Feedwort>> gelesen, double breite, double hoehe)
    {
        List<(string, int, int)> funde = [];
        if (Ablesefelder.Count == 0 || breite <= 0 || hoehe <= 0) return funde;
        var zeilen = gelesen.SelectMany(Feedleser.Zeilen).ToList();
        foreach (var feld in Ablesefelder)
        {
            var im = zeilen.Where(z => feld.Bereiche.Any(b =>
                    Drin(b, (z.Links + z.Rechts) / 2 / breite, (z.Oben + z.Unten) / 2 / hoehe)))
                .OrderBy(z => z.Oben).ThenBy(z => z.Links).ToList();
            if (im.Count == 0) continue;

            // Erst hinter einem der Schildworte, sonst in den Zeilen darunter oder daneben.
            (int, int)? no = null;
            if (feld.Woerter.Count > 0)
                foreach (var z in im)
                {
                    if (Zahlenleser.Hinter(z.Text, feld.Woerter) is not { } hinter) continue;
                    no = Zahlenleser.Lesen(hinter);
                    // Without a number right after the label word, lines from slightly above to
                    // 2.5 line heights below, and up to four line heights right of the label, are
                    // searched.
                    no ??= im.Where(u => u.Oben >= z.Unten - z.Hoehe * 0.3
                                && u.Oben <= z.Unten + z.Hoehe * 2.5
                                && u.Rechts >= z.Links && u.Links <= z.Rechts + z.Hoehe * 4)
                            .Select(u => Zahlenleser.Lesen(u.Text)).FirstOrDefault(w => w.HasValue);
                    if (no.HasValue) break;
                }
            // Sonst irgendeine Zahl im Feld, bevorzugt eine mit zweitem Teil groesser null.
            no ??= im.Select(z => Zahlenleser.Lesen(z.Text)).FirstOrDefault(w => w is { Item2: > 0 })
                    ?? im.Select(z => Zahlenleser.Lesen(z.Text)).FirstOrDefault(w => w.HasValue);
            if (no is { } wert)
                funde.Add((feld.Kennung, wert.Item1, wert.Item2));
        }
        return funde;
    }

    /// <summary>
    /// Gleiche Momente aus verschiedenen Feldern, die hoechstens <paramref name="fenster"/>
    /// Sekunden auseinander liegen, zu einem zusammenlegen. Von Hand gesetzte Momente und
    /// solche ohne Signal bleiben, wie sie sind.
    /// </summary>
    public static List<Kampfmoment> Zusammenlegen(IEnumerable<Kampfmoment> momente, double fenster = 20)
    {
        var alle = momente.OrderBy(m => m.Sekunde).ToList();
        var weg = new HashSet<Kampfmoment>();
        // Die Signale je Moment: zwei Momente mit gemeinsamem Signal werden nicht vereint.
        var zeichen = new Dictionary<Kampfmoment, HashSet<string>>();
        // Signals are collected per moment lazily; a merged moment carries all absorbed signals,
        // so two hits from the same region or feld are never joined, even through a third.
        HashSet<string> Zeichen(Kampfmoment m) => zeichen.TryGetValue(m, out var z) ? z : zeichen[m] = [m.Signal];
        foreach (var m in alle)
        {
            var aktuell = m;
            // The loop keeps absorbing the nearest matching neighbour into the surviving moment
            // until none is left within the window, so a chain of hits can collapse into one.
            while (!weg.Contains(aktuell) && aktuell.Signal.Length > 0 && !aktuell.VonHand
                   && alle.Where(p => !ReferenceEquals(p, aktuell) && !weg.Contains(p)
                        && p.Signal.Length > 0
                        && !p.VonHand
                        && p.Art == aktuell.Art && p.Ereignis == aktuell.Ereignis
                        && Math.Abs(p.Sekunde - aktuell.Sekunde) <= fenster
                        && !Zeichen(aktuell).Overlaps(Zeichen(p)))
                        .OrderBy(p => Math.Abs(p.Sekunde - aktuell.Sekunde))
                        .FirstOrDefault() is { } nachbar)
            {
                // When a name hit meets a field hit, the name hit survives, so its "name" signal
                // and its kind are kept; otherwise the earlier-sorted moment stays.
                var bleibt = nachbar.Signal == Namenszeichen && aktuell.Signal != Namenszeichen ? nachbar : aktuell;
                var traegt = ReferenceEquals(bleibt, aktuell) ? nachbar : aktuell;
                // The survivor takes the earliest second and the highest certainty of the pair, so
                // merging never moves a moment later or lowers its certainty.
                bleibt.Sekunde = Math.Min(bleibt.Sekunde, traegt.Sekunde);
                bleibt.Sicherheit = Math.Max(bleibt.Sicherheit, traegt.Sicherheit);
                Zeichen(bleibt).UnionWith(Zeichen(traegt));
                weg.Add(traegt);
                // Die Kette geht vom verbliebenen Moment weiter.
                aktuell = bleibt;
            }
        }
        return alle.Where(m => !weg.Contains(m)).ToList();
    }
}
