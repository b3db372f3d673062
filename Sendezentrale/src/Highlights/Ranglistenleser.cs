using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Sendezentrale.Planung;

namespace Sendezentrale.Highlights;

/// <summary>
/// Liest eine Rangliste (Platzierung → Fahrer) aus einem Standbild.
///
/// Gelesen wird eine Reihe von Standbildern aus dem Renn-Feed. Sie werden zusammengeführt,
/// und je Platz entscheidet die Mehrheit der Ablesungen.
/// </summary>
public static class Ranglistenleser
{
    /// <summary>Aus wievielen Standbildern vom Renn-Feed die Rangliste gemeinsam abgestimmt wird.</summary>
    public const int Bildzahl = 3;

    /// <summary>
    /// Von dieser Lücke — als Vielfaches der Zeichengröße — an gilt ein neues Feld.
    /// </summary>
    public const double Spaltenluecke = 1.8;

    /// <summary>Reihen aus den am Schriftfuß ausgerichteten Wörtern, von oben nach unten, links nach rechts.</summary>
    public static IReadOnlyList<Feedzeile> Reihen(IReadOnlyList<Feedwort> woerter)
    {
        var zeilen = new List<List<Feedwort>>();

        foreach (var w in woerter
            .Where(w => w.Text.Trim().Length > 0)
            .OrderBy(w => w.MitteY)
            .ThenBy(w => w.X))
        {
            // Only the last matching row is taken, and words arrive sorted by vertical centre, so
            // a word joins the most recent line within 0.55 of the larger height.
            var zeile = zeilen.LastOrDefault(z =>
                Math.Abs(w.MitteY - z.Average(x => x.MitteY)) <= Math.Max(z.Average(x => x.Hoehe), w.Hoehe) * 0.55);

            if (zeile is null)
                zeilen.Add([w]);
            else
                zeile.Add(w);
        }

        return zeilen
            .Select(r => new Feedzeile([.. r.OrderBy(w => w.X)]))
            .OrderBy(z => z.Oben)
            .ToList();
    }

    /// <summary>
    /// Aus den Reihen die Rangliste — in jedem der Standbilder, die vom Renn-Feed gelesen
    /// werden, einzeln.
    /// </summary>
    ///
    /// <param name="bildbreite">Breite des gelesenen Standbildes in Rasterpunkten. Daran hängt
    /// die Namensspalte.</param>
    public static IReadOnlyList<Ranglistenzeile> Deuten(
        IReadOnlyList<Feedwort> woerter,
        double bildbreite = 0,
        Ranglistenoptionen? optionen = null)
    {
        optionen ??= Ranglistenoptionen.Vorgabe;
        if (woerter.Count == 0) return [];

        var normal = Median(woerter.Select(w => w.Hoehe));
        var gelesen = new List<Gelesen>();

        foreach (var reihe in Reihen(woerter))
        {
            var z = Zerlegen(reihe);
            // The column bounds are fractions of the image width; with width 0 nothing is
            // filtered.
            if (optionen.MitSpalte && bildbreite > 0)
            {
                var von = optionen.SpalteVon * bildbreite;
                var bis = optionen.SpalteBis * bildbreite;
                // Removes name candidates only; place, status and number already taken from the
                // same row stay.
                z.Laeufe.RemoveAll(l => l.Mitte < von || l.Mitte > bis);
            }
            if (z.Laeufe.Count == 0) continue;
            // Die Kopfreihe: kein Platz, kein Status und nur Spaltenköpfe.
            if (z.Platz is null && z.Status.Length == 0 && z.Laeufe.All(l => IstKopf(l.Text)))
                continue;

            gelesen.Add(z);
        }

        if (gelesen.Count == 0) return [];

        // Die Namensspalte wählen und Zeilen ohne Namen verwerfen.
        NamensspalteWaehlen(gelesen, Math.Max(4, normal) * 2.0);
        gelesen.RemoveAll(z => z.Name is null);

        var plaetze = PlaetzeVergeben(gelesen.Select(z => z.Platz).ToList(), out var gelesener);

        return gelesen.Select((z, i) => new Ranglistenzeile(
            plaetze[i],
            z.Name!.Text,
            z.Status.Length > 0 ? z.Status : "ziel",
            z.Startnummer,
            gelesener,
            z.Oben)).ToList();
    }

    /// <summary>
    /// Zerlegt eine Feedzeile in Platz, Status, Startnummer und die Läufe, die als Name in
    /// Frage kommen.
    /// </summary>
    private static Gelesen Zerlegen(Feedzeile zeile)
    {
        var z = new Gelesen { Oben = zeile.Oben };
        var woerter = zeile.Woerter.SelectMany(Aufteilen).ToList();
        var normal = Math.Max(4, Median(woerter.Select(w => w.Hoehe)));

        var lauf = new List<Feedwort>();
        void Schliessen()
        {
            if (lauf.Count == 0) return;
            z.Laeufe.Add(new Namenslauf(
                string.Join(" ", lauf.Select(w => w.Text)), lauf[0].X, lauf[^1].Rechts));
            lauf = [];
        }

        var platzFrei = true;
        for (var i = 0; i < woerter.Count; i++)
        {
            var w = woerter[i];
            var t = Saeubern(w.Text);
            if (t.Length == 0)
                continue;
            // Ohne ein Buchstaben- oder Ziffernzeichen ist es kein Wort: der Strich, das
            // Komma hinter dem Namen.
            if (!t.Any(char.IsLetterOrDigit))
                continue;

            // Only the first word with a letter or digit may be the place; a number later in the
            // row is never taken as one.
            if (platzFrei)
            {
                platzFrei = false;
                var p = PlatzAus(t);
                if (p is int platz)
                {
                    z.Platz = platz;
                    continue;
                }
            }

            // »Did not finish« / »Did not start« / »Did not qualify« ausgeschrieben.
            if (i + 2 < woerter.Count
                && t.Equals("did", StringComparison.OrdinalIgnoreCase)
                && Saeubern(woerter[i + 1].Text).Equals("not", StringComparison.OrdinalIgnoreCase))
            {
                var ende = Saeubern(woerter[i + 2].Text).ToLowerInvariant();
                if (ende is "finish" or "start" or "qualify")
                {
                    // »Did not start« and »did not qualify« both map to »dns«.
                    z.Status = ende == "finish" ? "dnf" : "dns";
                    Schliessen();
                    // Skips »not« and the final word so they don't become a name.
                    i += 2;
                    continue;
                }
            }

            var status = StatusAus(t);
            if (status is not null)
            {
                // Ein Wertungswort überschreibt keinen schon bekannten Grund.
                if (status != "ziel" || z.Status.Length == 0)
                    z.Status = status;
                Schliessen();
                continue;
            }
            var starter = Startnummerform.Match(t);
            if (starter.Success)
            {
                z.Startnummer = starter.Groups[1].Value;
                Schliessen();
                continue;
            }
            // Zeit, Abstand, Runden, Punkte: kein Namensteil.
            if (IstZahlwerk(t))
            {
                Schliessen();
                continue;
            }

            // Eine Namensspalte endet, wo die Lücke zum nächsten Wort zu groß wird.
            if (lauf.Count > 0 && w.X - lauf[^1].Rechts > normal * Spaltenluecke)
                Schliessen();

            lauf.Add(w with { Text = t });
        }
        Schliessen();
        return z;
    }

    /// <summary>
    /// Welche Spalte der Zeilen ist der Fahrername?
    ///
    /// Die Läufe werden nach ihrer linken Kante zu Spalten gruppiert. Es gewinnt die Spalte
    /// mit den meisten verschiedenen Namen, dann mit den meisten Zeilen, dann die am
    /// weitesten links.
    /// </summary>
    private static void NamensspalteWaehlen(List<Gelesen> zeilen, double toleranz)
    {
        var felder = zeilen
            .SelectMany(z => z.Laeufe.Select(l => (z, l)))
            .OrderBy(x => x.l.Links)
            .ToList();

        var stimmen = new List<List<(Gelesen z, Namenslauf l)>>();
        foreach (var x in felder)
        {
            var gruppe = stimmen.LastOrDefault();
            // Fields are sorted by left edge and compared with the running average of the last
            // group, so a slowly drifting column can chain into one wide group.
            if (gruppe is not null && x.l.Links - gruppe.Average(y => y.l.Links) <= toleranz)
                gruppe.Add(x);
            else
                stimmen.Add([x]);
        }
        // Counting distinct reading forms prefers the name column over columns with repeated
        // values such as a team or class.
        var gewinnt = stimmen
            .OrderByDescending(g => g.Select(x => Lesegestalt(x.l.Text)).Distinct().Count())
            .ThenByDescending(g => g.Select(x => x.z).Distinct().Count())
            .ThenBy(g => g.Min(x => x.l.Links))
            .First();
        var links = gewinnt.Min(x => x.l.Links);
        var rechts = gewinnt.Max(x => x.l.Rechts);

        foreach (var z in zeilen)
        {
            var stimme = gewinnt
                .Where(x => ReferenceEquals(x.z, z))
                .Select(x => x.l)
                .OrderBy(x => x.Links)
                .FirstOrDefault();
            // Rows without a field in the winning column take the field overlapping that column's
            // span most, else their leftmost field; only rows with no fields stay nameless.
            stimme ??= z.Laeufe.Select(l => new { Feld = l, Ueberlappung = Math.Min(l.Rechts, rechts) - Math.Max(l.Links, links) })
                .Where(x => x.Ueberlappung > 0)
                .OrderByDescending(x => x.Ueberlappung)
                .Select(x => x.Feld)
                .FirstOrDefault() ?? z.Laeufe.FirstOrDefault();
            z.Name = stimme;
        }
    }

    /// <summary>
    /// Die Plätze, wie das Bild sie nennt, wenn die gelesenen Zahlen streng steigen;
    /// fehlende werden aus den Nachbarn ergänzt. Sonst die durchgezählte Ordnung.
    /// <paramref name="gilt"/> ist nur wahr, wenn jeder Platz gelesen wurde.
    /// </summary>
    private static int[] PlaetzeVergeben(IReadOnlyList<int?> gelesen, out bool gilt)
    {
        var plaetze = new int[gelesen.Count];

        var gegeben = gelesen.Where(p => p.HasValue).Select(p => p!.Value).ToList();
        // Only the read places must rise strictly; missing ones are checked in the loop below.
        gilt = gegeben.Count > 0
            && gegeben.Zip(gegeben.Skip(1), (a, b) => b > a).All(x => x);

        if (gilt)
        {
            var erste = gelesen.Select((platz, i) => (platz, i)).First(x => x.platz.HasValue);
            var anfang = erste.platz!.Value - erste.i;
            var zuletzt = 0;
            for (var i = 0; i < gelesen.Count; i++)
            {
                // Before the first read place, numbers count back from it (first read 3 at index 2
                // gives 1, 2); after it, gaps fill as previous + 1, so a later read number below
                // that breaks strict rise.
                plaetze[i] = gelesen[i] ?? (i < erste.i ? anfang + i : zuletzt + 1);
                // A place below 1 (first read 1 at index 1 would give 0) or a non-rising one
                // abandons the read numbers and falls back to 1..n.
                if (plaetze[i] <= zuletzt || plaetze[i] < 1) { gilt = false; break; }
                zuletzt = plaetze[i];
            }
        }

        if (!gilt)
            for (var i = 0; i < plaetze.Length; i++) plaetze[i] = i + 1;
        // Set after the fallback so the flag reports both rising and complete; a table with one
        // missing place still gets the filled numbers but reports false.
        gilt = gilt && gelesen.All(p => p.HasValue);
        return plaetze;
    }

    private static string Saeubern(string text) =>
        text.Trim().Trim('|', '·', '•', ',', ';', '"', '“', '”', '„', '«', '»', '(', ')').Trim();

    /// <summary>
    /// Platzziffer und Name, die im gelesenen Text in einem Wort stehen (»2.Name«, »1)Name«),
    /// werden in zwei Wörter getrennt; die Breite wird nach dem Anteil der Zeichen geteilt.
    /// </summary>
    private static IEnumerable<Feedwort> Aufteilen(Feedwort w)
    {
        var m = Regex.Match(w.Text.Trim(), @"^(P?\d{1,3}[.)])(\p{L}.*)$");
        if (!m.Success) { yield return w; yield break; }
        // Width is split by character share: for »12.Name« (7 chars) the place takes 3/7 of the
        // width.
        var anteil = (double)m.Groups[1].Length / w.Text.Trim().Length;
        yield return new Feedwort(m.Groups[1].Value, w.X, w.Y, w.Breite * anteil, w.Hoehe);
        yield return new Feedwort(m.Groups[2].Value, w.X + w.Breite * anteil, w.Y, w.Breite * (1 - anteil), w.Hoehe);
    }

    /// <summary>Die Platzzahl eines Wortes, oder nichts, wenn es keine ist.</summary>
    public static int? PlatzAus(string wort)
    {
        var u = Saeubern(wort).ToUpperInvariant();
        var m = Platzform.Match(u);
        if (!m.Success) return null;

        var ziffern = m.Groups[1].Value;
        // Ohne echte Ziffer gilt es nur mit folgendem Punkt oder Klammer als Platz.
        var bildhaft = ziffern.Any(char.IsDigit);
        // Letter-only matches like »O« or »IL« count only with a trailing dot or parenthesis, so
        // short names aren't read as places.
        if (!bildhaft && !u.EndsWith('.') && !u.EndsWith(')'))
            return null;
        // Ein führendes P ohne Ziffer ist ein Name.
        if (!bildhaft && u.StartsWith('P'))
            return null;

        // Letters are mapped to digits only after the guards above, and only inside the captured
        // group.
        var ziffer = ziffern.Replace('O', '0').Replace('I', '1').Replace('L', '1').Replace('|', '1');
        if (!int.TryParse(ziffer, NumberStyles.None, CultureInfo.InvariantCulture, out var platz)
            || platz is < 1 or > 999)
            return null;
        return platz;
    }

    /// <summary>
    /// Der Status aus einem Wort: »dnf«, »dsq«, »dns«, »ziel« oder nichts. Eine als O
    /// gelesene erste Stelle von »DNF«/»DSQ« wird zu D.
    /// </summary>
    public static string? StatusAus(string wort)
    {
        var t = Saeubern(wort).Trim('.', ':', '[', ']').ToUpperInvariant();
        if (t.Length == 0) return null;
        // Digits are folded to letters before the O-to-D repair, so »0NF« and »DN5« both read as
        // »dnf«/»dns«.
        var gelesen = t.Replace('0', 'O').Replace('5', 'S');
        // The condition means first letter O and second N or S, as pattern »is 'N' or 'S'« binds
        // to gelesen[1].
        if (gelesen.Length == 3 && gelesen[0] == 'O'
            && gelesen[1] is 'N' or 'S')
            gelesen = "D" + gelesen[1..];
        return gelesen switch
        {
            "DNF" or "RET" or "RETIRED" or "AUSFALL" or "AUSGEFALLEN" or "AUFGEGEBEN"
                or "AUSGESCHIEDEN" or "DISCONNECTED" or "DISC" or "DC" => "dnf",
            "DSQ" or "DISQUALIFIED" or "DISQ" or "DQ" or "DISQUALIFIZIERT" or "DISQUALIFIKATION" => "dsq",
            "DNQ" or "DNS" or "DNP" => "dns",
            "RUNNING" or "ZIEL" or "FINISHED" or "FINISH" => "ziel",
            _ => null,
        };
    }

    /// <summary>
    /// Ein Wort, das kein Namensteil ist: Strich, Zeit, Abstand, Runden, Prozent.
    /// </summary>
    public static bool IstZahlwerk(string wort)
    {
        var t = Saeubern(wort);
        if (t.Length == 0) return true;
        if (Zeitwoerter.Contains(t)) return true;
        if (Striche.IsMatch(t)) return true;
        // »+2L« oder »43 Runden«: Abstand in Runden.
        if (Rundenabstand.IsMatch(t)) return true;
        // Letter-to-digit folding applies only to words that already hold a digit, so a word like
        // »Oil« stays a name.
        var zahlwort = t.Any(char.IsDigit) ? t.Replace('O', '0').Replace('o', '0').Replace('l', '1').Replace('I', '1') : t;
        return Zeitform.IsMatch(zahlwort)
            || (zahlwort.EndsWith('%') && zahlwort.Length > 1 && Zeitform.IsMatch(zahlwort[..^1]));
    }

    /// <summary>Ob ein Lauf nur aus Spaltenköpfen besteht.</summary>
    private static bool IstKopf(string lauf) =>
        lauf.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => Kopfwoerter.Contains(Saeubern(w)));

    /// <summary>Spaltenköpfe in den gelesenen Sprachen.</summary>
    private static readonly HashSet<string> Kopfwoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "POS", "POS.", "P", "PL", "PL.", "PLATZ", "POSITION", "RANG",
        "NR", "NR.", "NO", "NO.", "#", "DRIVER", "DRIVERS", "FAHRER", "NAME", "TEAM",
        "CAR", "CAR#", "AUTO", "FAHRZEUG", "CLASS", "KLASSE", "CLS",
        "LAPS", "LAP", "RUNDEN", "RUNDE",
        "TIME", "ZEIT", "TOTAL", "GESAMT", "GAP", "ABSTAND", "INTERVAL", "INT",
        "BEST", "BESTE", "BESTZEIT", "FASTEST", "LAST", "LETZTE",
        "PTS", "PUNKTE", "POINTS",
        "INC", "INCS", "INC.", "PIT", "PITS", "STOPS",
        "STATUS", "DELTA", "DIFF",
        "RESULTS", "RESULT", "ERGEBNIS", "ERGEBNISSE", "RACE", "RENNEN",
        "QUALIFYING", "QUALI", "PRACTICE", "TRAINING", "SESSION",
        "STANDINGS", "CLASSIFICATION", "WERTUNG", "OVERALL",
        "IRATING", "SR", "LICENSE", "LIZENZ", "START", "GRID",
        "LED", "AVG", "AVERAGE", "BEHIND", "NUMBER", "NUMMER", "TRACK", "STRECKE",
        "FINAL", "ENDSTAND", "RUNDENZEIT", "LAPTIME", "LAP TIME",
    };

    private static readonly Regex Platzform = new(@"^(?:P|POS\.?)?([0-9OIL|]{1,3})(?:\.|\)|:|ST|ND|RD|TH|°|º)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Startnummerform = new(@"^[#№]\s?(\d{1,4})$", RegexOptions.Compiled);
    /// <summary>
    /// Die Zeitform: Ziffern mit Punkten, Kommas, Doppelpunkten und Apostrophen, mindestens
    /// eine Ziffer, wahlweise Vorzeichen und ein »s« am Ende.
    /// </summary>
    private static readonly Regex Zeitform = new(@"^[+\-−]?[\d.,:']*\d[\d.,:']*s?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Rundenabstand = new(@"^[+\-]?\d+\s?(?:L|LP|LAP|LAPS|RD|RDE|RUNDE|RUNDEN)\.?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Striche = new(@"^[\-−–—:.,']+$", RegexOptions.Compiled);
    private static readonly HashSet<string> Zeitwoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "L", "LP", "LAP", "LAPS", "RD", "RD.", "RDE", "RUNDE", "RUNDEN",
        "LEADER", "FÜHRUNG", "FUEHRUNG", "INTERVAL", "SEK", "SEK.", "SEC", "PTS", "PKT", "PKT.",
    };

    /// <summary>Zusammenhängende Wörter einer Zeile mit ihren linken und rechten Kanten.</summary>
    private sealed record Namenslauf(string Text, double Links, double Rechts)
    {
        public double Mitte => (Links + Rechts) / 2;
    }

    /// <summary>Eine Zeile, so weit gelesen.</summary>
    private sealed class Gelesen
    {
        public int? Platz { get; set; }
        public double Oben { get; init; }
        public Namenslauf? Name { get; set; }
        public List<Namenslauf> Laeufe { get; } = [];
        public string Status { get; set; } = "";
        public string Startnummer { get; set; } = "";
    }

    // MARK: Zusammenfuehren

    /// <summary>
    /// Aus mehreren Ablesungen dieselbe Rangliste; je Platz entscheidet die Mehrheit.
    /// </summary>
    public static IReadOnlyList<Ranglisteneintrag> Zusammenfuehren(
        IReadOnlyList<IReadOnlyList<Ranglistenzeile>> bilder)
    {
        var lesungen = bilder.Where(b => b.Count > 0).ToList();
        if (lesungen.Count == 0) return [];

        var plaetze = new SortedDictionary<int, List<Ranglistenzeile>>();
        void Dazu(int platz, Ranglistenzeile zeile)
        {
            if (!plaetze.TryGetValue(platz, out var liste)) plaetze[platz] = liste = [];
            liste.Add(zeile);
        }

        // Only when every reading numbered every row is the printed place trusted; each image then
        // counts once per place via First(), so a duplicated place in one image cannot vote twice.
        if (lesungen.All(b => b.All(z => z.PlatzGelesen)))
            // Alle Plätze gelesen: jede Zeile an ihren genannten Platz, je Bild einmal.
            foreach (var z in lesungen.SelectMany(b => b.GroupBy(y => y.Platz).Select(g => g.First())))
                Dazu(z.Platz, z);
        else
        // Sonst die Ablesung mit den meisten Zeilen als Bezug, die anderen am Namen
        // daran ausgerichtet.
        {
            // On equal row counts OrderByDescending is stable, so the earliest image with the most
            // rows becomes the reference.
            var bezug = lesungen.OrderByDescending(b => b.Count).First();
            // The reference's places become 1..n by row order; its read place numbers are ignored
            // in this branch.
            for (var i = 0; i < bezug.Count; i++) Dazu(i + 1, bezug[i]);
            foreach (var andere in lesungen.Where(b => !ReferenceEquals(b, bezug)))
                foreach (var (i, j) in Ausrichten(bezug, andere))
                    Dazu(i + 1, andere[j]);
        }

        var eintraege = plaetze.Select(kv => Abstimmen(kv.Key, kv.Value)).ToList();

        // Derselbe Name auf mehreren Plätzen wird markiert.
        foreach (var doppelt in eintraege
            .GroupBy(e => Lesegestalt(e.Name))
            .Where(g => g.Key.Length > 0 && g.Count() > 1))
            foreach (var e in doppelt) e.Doppelt = true;

        return eintraege;
    }

    /// <summary>
    /// Ordnet die Zeilen einer anderen Ablesung denen des Bezugs zu: über die längste
    /// gemeinsame Folge ähnlicher Namen, dazwischen gleich lange Lücken Zeile für Zeile.
    /// </summary>
    private static List<(int, int)> Ausrichten(IReadOnlyList<Ranglistenzeile> bezug, IReadOnlyList<Ranglistenzeile> andere)
    {
        var n = bezug.Count;
        var m = andere.Count;
        var laenge = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                laenge[i, j] = Aehnlich(bezug[i].Name, andere[j].Name)
                    ? laenge[i + 1, j + 1] + 1
                    : Math.Max(laenge[i + 1, j], laenge[i, j + 1]);

        var treffer = new List<(int, int)>();
        int a = 0, b = 0;
        while (a < n && b < m)
        {
            // Walks the LCS table forward and takes a match only where it lies on an optimal path;
            // on a tie, the else branch drops a reference row before a row from the other reading.
            if (Aehnlich(bezug[a].Name, andere[b].Name) && laenge[a, b] == laenge[a + 1, b + 1] + 1)
            {
                treffer.Add((a, b));
                a++;
                b++;
            }
            else if (laenge[a + 1, b] >= laenge[a, b + 1])
                a++;
            else
                b++;
        }

        var paare = new List<(int, int)>();
        int vorI = -1, vorJ = -1;
        // The sentinel (n, m) closes the final gap so trailing rows are paired the same way; it is
        // never added itself.
        foreach (var (i, j) in treffer.Append((n, m)))
        {
            // Unmatched rows between two matches are paired one by one only when both gaps are
            // equally long; with gaps of, say, 2 and 3 rows, all of them stay unpaired.
            if (i - vorI == j - vorJ)
                for (var k = 1; k < i - vorI; k++)
                    paare.Add((vorI + k, vorJ + k));
            if (i < n)
                paare.Add((i, j));
            vorI = i;
            vorJ = j;
        }
        return paare;
    }

    private static Ranglisteneintrag Abstimmen(int platz, IReadOnlyList<Ranglistenzeile> zeilen)
    {
        var stimmen = new List<List<string>>();
        foreach (var name in zeilen.Select(z => z.Name))
        {
            // Names join the first group whose first reading is similar, not the best-matching
            // group, so the order of readings decides borderline cases; a group never re-centres
            // on later members.
            var gruppe = stimmen.FirstOrDefault(g => Aehnlich(g[0], name));
            if (gruppe is null) stimmen.Add([name]); else gruppe.Add(name);
        }

        var gewinnt = stimmen.OrderByDescending(g => g.Count).First();
        // Within the winning group the most frequent exact spelling wins; on a tie, GroupBy keeps
        // first-seen order, so the earliest reading's spelling is used.
        var gewaehlt = gewinnt.GroupBy(n => n, StringComparer.Ordinal).OrderByDescending(g => g.Count()).First().Key;

        // Status is voted over all rows for the place, not only the winning name group, so a
        // minority name can still tip the status.
        var status = zeilen.GroupBy(z => z.Status).OrderByDescending(g => g.Count()).First().Key;
        var startnummer = zeilen
            .Where(z => z.Startnummer.Length > 0).GroupBy(z => z.Startnummer)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "";

        return new Ranglisteneintrag
        {
            Platz = platz, Name = gewaehlt, Status = status, Startnummer = startnummer,
            Stimmen = gewinnt.Count, Bilder = zeilen.Count,
            Lesarten = zeilen.Select(z => z.Name).Distinct(StringComparer.Ordinal).ToList(),
        };
    }

    // MARK: Abgleichen

    /// <summary>
    /// Gegen bekannte Fahrernamen gehalten: ein genau getroffener gilt als bekannt, sonst
    /// wird der nächste vorgeschlagen, sofern kein anderer Eintrag ihn schon trägt.
    /// </summary>
    public static void Abgleichen(IReadOnlyList<Ranglisteneintrag> eintraege, IEnumerable<string> bekannte)
    {
        var namen = bekannte.Select(b => b.Trim()).Where(b => b.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var e in eintraege)
        {
            // Exact, case-sensitive match: a name that differs only in case is not known, but may
            // get its cased spelling as a suggestion.
            e.Bekannt = namen.Contains(e.Name.Trim(), StringComparer.Ordinal);
            e.Vorschlag = string.Empty;
            if (e.Bekannt) continue;

            var vorschlag = Aehnlichster(e.Name, namen);
            // A suggestion already carried as a name by another entry is withheld, to avoid
            // duplicate drivers.
            if (vorschlag is not null && !eintraege.Any(
                    other => !ReferenceEquals(other, e)
                    && string.Equals(other.Name.Trim(), vorschlag, StringComparison.OrdinalIgnoreCase)))
                e.Vorschlag = vorschlag;
        }
    }

    /// <summary>Ob zwei Lesarten im erlaubten Abstand zueinander liegen.</summary>
    private static bool Aehnlich(string a, string b)
    {
        var la = Lesegestalt(a);
        var lb = Lesegestalt(b);
        // The distance is measured on reading forms, and the allowance is set by the longer form;
        // names of 3 letters or fewer must match exactly.
        return Abstand(a, b) <= Erlaubt(Math.Max(la.Length, lb.Length));
    }

    /// <summary>Der nächste bekannte Name, nur wenn er eindeutig näher steht als der zweite.</summary>
    public static string? Aehnlichster(string name, IEnumerable<string> bekannte)
    {
        var treffer = bekannte.Where(b => b.Trim().Length > 0)
            .Select(b => (name: b.Trim(), abstand: Abstand(name, b)))
            .Where(x => x.abstand <= Erlaubt(Math.Max(Lesegestalt(name).Length, Lesegestalt(x.name).Length)))
            .OrderBy(x => x.abstand)
            .ToList();
        if (treffer.Count == 0) return null;
        // Two different known names at the same best distance give no suggestion; equal ones
        // differing only by case do not block.
        if (treffer.Count > 1 && treffer[1].abstand == treffer[0].abstand
            && !string.Equals(treffer[1].name, treffer[0].name, StringComparison.OrdinalIgnoreCase))
            return null;
        // A known name equal to the input only differs in case here, since exact hits are settled
        // in Abgleichen; that case still yields a suggestion.
        return string.Equals(treffer[0].name, name.Trim(), StringComparison.Ordinal) ? null : treffer[0].name;
    }
    /// <summary>Wie viele Abweichungen ein Namen von der Länge noch erlaubt — vorsichtig bei kurzen, großzügiger bei langen.</summary>
    public static int Erlaubt(int laenge) => laenge switch { <= 3 => 0, <= 6 => 1, <= 12 => 2, _ => laenge / 6 };

    /// <summary>Levenshtein-Abstand auf die Lesegestalt.</summary>
    public static int Abstand(string a, string b)
    {
        var x = Lesegestalt(a).Select(v => (int)v).ToArray();
        var y = Lesegestalt(b).Select(v => (int)v).ToArray();
        if (x.Length == 0) return y.Length;
        if (y.Length == 0) return x.Length;

        var dicht = new int[y.Length + 1];
        var lueckig = new int[y.Length + 1];
        for (var j = 0; j <= y.Length; j++) dicht[j] = j;

        for (var i = 1; i <= x.Length; i++)
        {
            lueckig[0] = i;
            for (var j = 1; j <= y.Length; j++)
                lueckig[j] = Math.Min(Math.Min(lueckig[j - 1] + 1, dicht[j] + 1),
                    dicht[j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1));
            (dicht, lueckig) = (lueckig, dicht);
        }
        return dicht[y.Length];
    }

    /// <summary>
    /// Die Lesegestalt eines Namens: klein, ohne Akzente, Leerraum und Trennzeichen, und
    /// leicht verwechselbare Zeichen auf eine Form gebracht.
    /// </summary>
    public static string Lesegestalt(string name)
    {
        var faltbar = name.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var gestalt = new StringBuilder(faltbar.Length);
        foreach (var c in faltbar)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsWhiteSpace(c))
                continue;

            gestalt.Append(c switch
            {
                '0' or 'o' => 'o',
                '!' or '1' or 'l' or 'i' or '|' => 'l',
                '5' or 's' => 's',
                '8' or 'b' => 'b',
                '-' or '.' or '_' or '·' or '\0' => '\0',
                _ => c,
            });
        }
        // »rn« to »m« and »vv« to »w« run after lowercasing and merging, so »Hörn« and »Hom«
        // compare equal.
        return gestalt.ToString().Replace("\0", "").Replace("rn", "m").Replace("vv", "w");
    }

    /// <summary>
    /// Die bekannten Namen zu einer Serie: aus den bestätigten Ergebnissen ihrer Läufe und
    /// der Läufe anderer Serien desselben Spiels, die neuesten zuerst.
    /// </summary>
    public static IReadOnlyList<string> BekannteNamen(
        Planungsdaten planung, Serie? serie, string spiel = "")
    {
        var spielname = (serie?.Spiel ?? spiel).Trim();
        var serien = new List<Serie>();
        if (serie is not null) serien.Add(serie);
        if (spielname.Length > 0)
            serien.AddRange(planung.Serien.Where(s => !ReferenceEquals(s, serie)
                && string.Equals(s.Spiel.Trim(), spielname, StringComparison.OrdinalIgnoreCase)));

        // Series come first in list order, the given series first; within each, newest runs come
        // first, and Distinct keeps the first spelling.
        return serien.SelectMany(s => s.Laeufe.OrderByDescending(l => l.Beginn))
            .Where(l => l.Ergebnis is { Bestaetigt: true })
            .SelectMany(l => l.Ergebnis!.Zeilen.Where(z => !z.Ausgeschlossen).Select(z => z.Name.Trim()))
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // MARK: Ergebnis

    /// <summary>Die Rangliste als Rennergebnis.</summary>
    public static Rennergebnis Ergebnis(IEnumerable<Ranglisteneintrag> eintraege, bool bestaetigt, string herkunft = "", DateTime? jetzt = null) =>
        new()
        {
            Quelle = "rangliste", Datei = herkunft, Eingelesen = jetzt ?? DateTime.Now, Bestaetigt = bestaetigt,
            Zeilen = eintraege.Where(e => e.Name.Trim().Length > 0)
                .Select((e, i) => new Ergebniszeile
                    { Platz = i + 1, Name = e.Name.Trim(), Status = e.Status.Length > 0 ? e.Status : "ziel", Startnummer = e.Startnummer })
                .ToList(),
        };

    // MARK: Lesen

    /// <summary>
    /// Die Zeitpunkte der Standbilder: die gewählte Sekunde, dann abwechselnd davor und
    /// danach im gegebenen Abstand; vor null wird nichts gelesen.
    /// </summary>
    public static IReadOnlyList<double> Sekunden(double sekunde, int bilder = 3, double abstand = 1)
    {
        var sekunden = new List<double> { Math.Max(0, sekunde) };
        // For 3 images at second 5 with spacing 1: 5, 4, 6. Near zero the earlier times are
        // skipped and later ones fill in: at 0 gives 0, 1, 2.
        for (var schritt = 1; sekunden.Count < Math.Max(1, bilder); schritt++)
        {
            if (sekunde - schritt * abstand >= 0)
                sekunden.Add(sekunde - schritt * abstand);
            // Checked again so an odd count doesn't overshoot after adding the earlier time.
            if (sekunden.Count < bilder)
                sekunden.Add(sekunde + schritt * abstand);
        }
        return sekunden;
    }

    /// <summary>ffmpeg-Argumente für ein Bild zur Ablesung.</summary>
    public static string LesebildArgumente(string quelle, string ziel, double sekunde, Filmabtastung.Feedzone bereich)
    {
        var filter = new List<string>();
        if (bereich is not null && bereich.Gueltig)
            filter.Add(bereich.Crop);
        // Kleine Bilder werden für die Texterkennung verdoppelt.
        filter.Add("scale='if(lt(ih,900),iw*2,iw)':-2:flags=lanczos");
        return "-y -hide_banner -loglevel error "
            + $"-ss {Filmabtastung.Zahl(Math.Max(0, sekunde))} -i \"{quelle}\" -frames:v 1 -vf \"{string.Join(",", filter)}\" \"{ziel}\"";
    }

    /// <summary>
    /// Liest eine Rangliste: für jeden Zeitpunkt ein Standbild ausschneiden, den Text
    /// erkennen, deuten und alle Ablesungen zusammenführen.
    /// </summary>
    public static async Task<Ranglistenlesung> LesenAsync(
        string ffmpeg, string aufnahme, double sekunde, Filmabtastung.Feedzone bereich,
        string arbeitsordner, int bilder = 3, Ranglistenoptionen? optionen = null,
        CancellationToken abbruch = default)
    {
        Directory.CreateDirectory(arbeitsordner);

        var gelesen = new List<IReadOnlyList<Ranglistenzeile>>();
        var erstes = "";
        var sekunden = Sekunden(sekunde, bilder, 1);

        for (var i = 0; i < sekunden.Count; i++)
        {
            abbruch.ThrowIfCancellationRequested();
            var ziel = Path.Combine(arbeitsordner, $"rangliste-{i}.png");
            try
            {
                // The old image is removed first so a failed ffmpeg run can't leave a stale frame
                // to be read.
                if (File.Exists(ziel)) File.Delete(ziel);
            }
            catch (IOException) { }
            // Ein einzelnes Bild darf fehlen; die übrigen werden dennoch gelesen.
            try { await Filmabtastung.LaufenAsync(ffmpeg, LesebildArgumente(aufnahme, ziel, sekunden[i], bereich), 0, abbruch); }
            catch (InvalidOperationException) { continue; }
            // A run that raises nothing but writes no file is also skipped.
            if (!File.Exists(ziel)) continue;
            if (erstes.Length == 0) erstes = ziel;
            var (woerter, bildbreite, _) = await Feedleser.LesenMitGroesseAsync(ziel, abbruch);
            gelesen.Add(Deuten(woerter, bildbreite, optionen));
        }
        // Reports how many times were asked for and how many were read, so a caller can see
        // skipped images.
        return new(Zusammenfuehren(gelesen), sekunden.Count, gelesen.Count, erstes);
    }

    // MARK: allgemein

    private static double Median(IEnumerable<double> werte)
    {
        var s = werte.OrderBy(w => w).ToList();
        return s.Count == 0 ? 0 : s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }
}
