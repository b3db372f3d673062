using System.Globalization;

namespace Sendezentrale.Planung;

// Wertungslogik der Rennserie: Punkte, Pole, Qualifikation, schnellste Runde
// und Zwischenwertungen, alles aus dem Ergebnis des Laufs.
public static class Meisterschaft
{
    public const string GesamtName = "Gesamt";

    // Wertung einer Serie mit der Punktevorlage, die ihr Name in der Planung findet.
    public static Meisterschaftsstand Berechnen(Serie serie, Planungsdaten planung)
    {
        return Berechnen(serie, Punktevorlagen.Finden(serie.Punktevorlage, planung));
    }

    public static Meisterschaftsstand Berechnen(Serie serie, Punktevorlage vorlage)
    {
        // Gewertet wird in der Reihenfolge der Nummern, dann des Beginns.
        // Abgesagte Läufe tragen nicht mit.
        List<Serienlauf> laeufe = serie.Laeufe
            .Where(l => !l.Abgesagt)
            .OrderBy(l => l.Nr)
            .ThenBy(l => l.Beginn)
            .ToList();

        var stand = new Meisterschaftsstand
        {
            Serie = serie.Kennung,
            Name = serie.Name,
            Vorlage = vorlage?.Name ?? string.Empty,
            Teamwertung = serie.Teamwertung,
            Streichresultate = vorlage?.Streichresultate ?? 0,
            Laeufe = laeufe.Select(l => new Laufkopf
            {
                Nr = l.Nr,
                Kennung = l.Kennung,
                Beginn = l.Beginn,
                Strecke = l.Strecke,
                Punktetabelle = vorlage != null
                    ? TabelleFuer(vorlage, l.Punktetabelle)?.Name ?? string.Empty
                    : string.Empty,
                Gewertet = l.Ergebnis?.Bestaetigt == true,
            }).ToList(),
        };
        // Without a template only the run headers are returned, with no tables.
        if (vorlage == null)
        {
            return stand;
        }

        var klassen = Klassenliste(serie, laeufe);
        // Any Teamwertung value other than "keine" enables team tables; only "bestes" switches
        // from summing to the best car.
        bool teams = serie.Teamwertung != "keine";
        bool bestesAuto = serie.Teamwertung == "bestes";

        stand.Tabellen.Add(Tabelle(GesamtName, null, laeufe, vorlage, teams, bestesAuto));
        foreach (var klasse in klassen)
        {
            stand.Tabellen.Add(Tabelle(klasse, klasse, laeufe, vorlage, teams, bestesAuto));
        }
        return stand;
    }

    // Die Punktetabelle eines Laufs nach Name (ohne Groß-/Kleinschreibung),
    // zu einem unbekannten die erste der Vorlage.
    public static Punktetabelle TabelleFuer(Punktevorlage vorlage, string name)
    {
        string gesucht = (name ?? string.Empty).Trim();
        return vorlage.Tabellen.FirstOrDefault(t => gesucht.Length > 0
                && string.Equals(t.Name.Trim(), gesucht, StringComparison.OrdinalIgnoreCase))
            ?? vorlage.Tabellen.FirstOrDefault();
    }

    // Punkte dieses Laufs: Platzierung nach Tabelle, Pole, Qualifikation,
    // schnellste Runde, Zwischenwertungen. Platz leer = nicht gewertet.
    // `klasse` null = die Gesamtwertung vom Gesamtplatz aus. `tabellenname`
    // wählt die Punktetabelle der Vorlage (unbekannt = die erste); ihre
    // Pole- und Qualifikationspunkte gehen denen der Vorlage vor.
    public static List<Fahrerlauf> Lauf(Rennergebnis ergebnis, Punktevorlage vorlage,
        string tabellenname, string klasse)
    {
        var tabelle = TabelleFuer(vorlage, tabellenname);
        bool gesamt = klasse == null;
        string klassenschluessel = Schluessel(klasse);
        var laeufe = ergebnis.Zeilen
            .Select((z, i) => (z, i))
            .Where(x => Schluessel(x.z.Name).Length > 0)        // Zeiten ohne Namen fallen raus.
            .Where(x => gesamt || Schluessel(x.z.Klasse) == klassenschluessel)
            .Where(x => !x.z.Ausgeschlossen && Status(x.z) != "dns")
            .ToList();
        // The lap reference for minimum distance is the most laps driven among the kept rows; only
        // the overall table falls back to the result's winner laps, so a class with no lap counts
        // classifies no dnf rows.
        int rundenLimit = laeufe.Count == 0 ? 0 : laeufe.Max(x => x.z.Runden);
        if (rundenLimit <= 0 && gesamt)
        {
            rundenLimit = ergebnis.SiegerRunden;
        }

        // Ordered by class place in a class table, else by overall place; missing places (0 or
        // less) sort last, then original row order. DistinctBy keeps the first occurrence, so a
        // duplicated name keeps its better-placed row.
        var teilnehmer = laeufe
            .OrderBy(x => gesamt ? Platzwert(x.z.Platz) : Platzwert(x.z.KlassePlatz))
            .ThenBy(x => Platzwert(x.z.Platz))
            .ThenBy(x => x.i)
            .Select(x => x.z)
            .DistinctBy(z => Schluessel(z.Name))                       // doppelter Name: die bessere Wertung.
            .ToList();

        // Die Fahrerzeilen zum Wertungslauf: Schlüssel, Anzeige, Status.
        var fahrerlauf = teilnehmer
            .Select(z => new Fahrerlauf
            {
                Schluessel = Schluessel(z.Name),
                Name = z.Name.Trim(),
                Team = z.Team.Trim(),
                Auto = Schluessel(z.Startnummer).Length > 0 ? "#" + Schluessel(z.Startnummer) : "@" + Schluessel(z.Name),
                Status = Status(z),
            })
            .ToList();

        // Platz und Punkte der Gewerteten; dasselbe Auto (Startnummer) direkt
        // nach dem vorigen Gewerteten mit gleichem Platz teilt sich den Platz.
        int fortlaufend = 0;
        int[] bisher = [];
        for (int i = 0; i < teilnehmer.Count; i++)
        {
            if (!Gewertet(teilnehmer[i], vorlage.MindestdistanzProzent, rundenLimit))
            {
                continue;
            }
            // A row shares the previous place only when it is the same car (a real start number,
            // not the "@name" fallback) with the same finishing value, so two drivers of one car
            // score the same position without moving the next car down. Example: cars #7, #7, #9
            // at places 1, 1, 2 get places 1, 1, 2 and points for P1, P1, P2.
            bool bekannt = bisher.Length > 0
                           && fahrerlauf[bisher[^1]].Auto.StartsWith('#')
                           && fahrerlauf[bisher[^1]].Auto == fahrerlauf[i].Auto
                           && Platzwert(gesamt ? teilnehmer[bisher[^1]].Platz : teilnehmer[bisher[^1]].KlassePlatz)
                              == Platzwert(gesamt ? teilnehmer[i].Platz : teilnehmer[i].KlassePlatz);
            bisher = [.. bisher, i];
            if (!bekannt)
            {
                fortlaufend++;
            }
            fahrerlauf[i].Platz = fortlaufend;
            fahrerlauf[i].Punkte += tabelle != null && fortlaufend <= tabelle.Punkte.Count
                ? tabelle.Punkte[fortlaufend - 1]
                : 0;
        }

        // Bonusfähig ist, wer nicht disqualifiziert ist; Namen aus Quali und
        // Zwischenwertungen werden nur unter ihnen gesucht.
        var bonusfaehig = Enumerable.Range(0, teilnehmer.Count)
            .Where(i => fahrerlauf[i].Status != "dsq")
            .ToList();
        int? Index(string name)
        {
            string nm = Schluessel(name);
            foreach (int i in bonusfaehig)
            {
                if (fahrerlauf[i].Schluessel == nm)
                {
                    return i;
                }
            }
            return null;
        }
        int?[] quali = ergebnis.Quali.Select(Index).ToArray();

        // Pole: der erste Bonusfähige von Startplatz 1, sonst der Erste der
        // Qualifikation.
        int? pole = bonusfaehig
            .Cast<int?>()
            .FirstOrDefault(i => (gesamt ? teilnehmer[i.Value].Startplatz : teilnehmer[i.Value].KlasseStartplatz) == 1);
        // Quali names not found among bonus-eligible drivers are null and skipped, so a
        // disqualified qualifier never takes pole.
        pole ??= quali.FirstOrDefault(q => q != null);
        if (pole != null)
        {
            fahrerlauf[pole.Value].Pole = true;
            fahrerlauf[pole.Value].Punkte += tabelle?.PolePunkte ?? vorlage.PolePunkte;
        }

        // Qualifikationspunkte in der Reihenfolge der Quali, ohne sie nach
        // Startplatz.
        var qualiPunkte = tabelle?.QualiPunkte ?? vorlage.QualiPunkte;
        if (qualiPunkte.Count > 0)
        {
            // With a quali list, its order is used; without one, start positions above zero in
            // ascending order stand in. Distinct keeps a driver from scoring twice when named
            // twice.
            List<int> gewertet = ergebnis.Quali.Count > 0
                ? quali.Where(q => q != null).Select(q => q.Value).ToList()
                : bonusfaehig
                    .Select(i => (i, n: gesamt ? teilnehmer[i].Startplatz : teilnehmer[i].KlasseStartplatz))
                    .Where(x => x.n > 0).OrderBy(x => x.n).Select(x => x.i).ToList();
            gewertet = [.. gewertet.Distinct()];
            for (int i = 0; i < gewertet.Count && i < qualiPunkte.Count; i++)
            {
                fahrerlauf[gewertet[i]].Punkte += qualiPunkte[i];
            }
        }

        // Schnellste Runde unter den Bonusfähigen; bei Gleichstand die vordere Zeile.
        int? schnellste = bonusfaehig
            .Where(i => teilnehmer[i].BesteRunde > 0)
            .OrderBy(i => teilnehmer[i].BesteRunde)
            .ThenBy(i => i)
            .Cast<int?>()
            .FirstOrDefault();
        if (schnellste != null)
        {
            fahrerlauf[schnellste.Value].SchnellsteRunde = true;
            fahrerlauf[schnellste.Value].Punkte += vorlage.SchnellsteRundePunkte;
        }

        // Zwischenwertungen des Ergebnisses; nur Bonusfähige punkten.
        if (vorlage.ZwischenPunkte.Count > 0)
        {
            foreach (var wertung in ergebnis.Zwischenwertungen)
            {
                // Each intermediate classification awards the same ZwischenPunkte scale from the
                // top; unknown or disqualified names are dropped before positions are counted, so
                // the next eligible driver moves up.
                var reihenfolge = wertung.Reihenfolge
                    .Select(Index)
                    .Where(i => i != null).Select(i => i.Value).Distinct().ToList();
                for (int i = 0; i < reihenfolge.Count && i < vorlage.ZwischenPunkte.Count; i++)
                {
                    fahrerlauf[reihenfolge[i]].Punkte += vorlage.ZwischenPunkte[i];
                }
            }
        }

        foreach (var z in fahrerlauf)
        {
            // Disqualification zeroes everything, including place points already added; other
            // totals are rounded to three decimals so fractional scales compare exactly in the
            // standings.
            z.Punkte = z.Status == "dsq" ? 0 : Runden(z.Punkte);
        }
        return fahrerlauf;
    }

    // zählt eine Zeile als gewertet (im Ziel immer, dnf nur ab der
    // Mindestdistanz von siegerRunden, sonst nie)?
    public static bool Gewertet(Ergebniszeile zeile, int mindestdistanzProzent, int siegerRunden)
    {
        switch (Status(zeile))
        {
            case "ziel":
                return true;
            case "dnf":
                // Percent is compared in long arithmetic to avoid overflow. Example: 75 percent of
                // 40 laps needs Runden * 100 >= 3000, so 30 laps count and 29 do not. A limit of 0
                // percent never classifies a dnf.
                return mindestdistanzProzent > 0 && siegerRunden > 0
                    && zeile.Runden * 100L >= (long)mindestdistanzProzent * siegerRunden;
            default:
                return false;
        }
    }

    // Eine Wertungstabelle (gesamt oder einer Klasse): Fahrer und, wenn
    // gewünscht, Teams über alle bestätigten Läufe.
    private static Wertungstabelle Tabelle(string name, string klasse, List<Serienlauf> laeufe,
        Punktevorlage vorlage, bool mitTeams, bool bestesAuto)
    {
        var fahrer = new Dictionary<string, Sammler>();
        var teams = new Dictionary<string, Sammler>();

        for (int i = 0; i < laeufe.Count; i++)
        {
            // Nicht bestätigt = nicht gewertet.
            var ergebnis = laeufe[i].Ergebnis;
            if (ergebnis?.Bestaetigt != true)
            {
                continue;
            }
            // Index i matches the column of this run in every collector, including skipped ones,
            // so cells of unconfirmed runs stay null.
            var wertung = Lauf(ergebnis, vorlage, laeufe[i].Punktetabelle, klasse);

            foreach (var z in wertung)
            {
                var s = Holen(fahrer, z.Schluessel, laeufe.Count);
                s.Name = z.Name;
                if (z.Team.Length > 0)
                {
                    s.Team = z.Team;   // ohne Teamangabe bleibt das bisherige.
                }
                s.Zellen[i] = new Laufzelle
                {
                    Punkte = z.Punkte, Platz = z.Platz, Status = z.Status,
                    Pole = z.Pole, SchnellsteRunde = z.SchnellsteRunde,
                };
            }

            if (!mitTeams)
            {
                continue;
            }
            // Teams aus der Teamangabe im Lauf; gewertet wird die Summe ihrer
            // Fahrer, bei "bestes" das beste Auto.
            foreach (var g in wertung.Where(f => Schluessel(f.Team).Length > 0)
                .GroupBy(f => Schluessel(f.Team)))
            {
                var team = Holen(teams, g.Key, laeufe.Count);
                team.Name = g.First().Team;
                foreach (var f in g)
                {
                    if (!team.Fahrer.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        team.Fahrer.Add(f.Name);
                    }
                }
                // With "bestes", each car's best-scoring row is taken and the team gets the
                // highest of those; otherwise all rows of the team are summed.
                double wert = bestesAuto
                    ? g.GroupBy(f => f.Auto).Max(a => a.Max(f => f.Punkte))
                    : g.Sum(f => f.Punkte);
                team.Zellen[i] = new Laufzelle
                {
                    Punkte = Runden(wert),
                    Platz = g.Where(f => f.Platz > 0).Min(f => f.Platz),
                    Status = g.Any(f => f.Status == "ziel") ? "ziel" : g.First().Status,
                    Pole = g.Any(f => f.Pole),
                    SchnellsteRunde = g.Any(f => f.SchnellsteRunde),
                };
            }
        }

        return new Wertungstabelle
        {
            Name = name,
            Klasse = klasse ?? string.Empty,
            Gesamt = klasse == null,
            Fahrer = Zeilen(fahrer.Values, vorlage.Streichresultate, false),
            Teams = Zeilen(teams.Values, vorlage.Streichresultate, true),
        };
    }

    private static List<Wertungszeile> Zeilen(IEnumerable<Sammler> sammler, int streichresultate, bool team)
    {
        var zeilen = new List<(Wertungszeile zeile, int[] plaetze)>();
        foreach (var s in sammler)
        {
            // Runs a collector never appeared in become empty cells with null points; Streichen
            // ignores those, so only scored runs can be dropped.
            var zellen = s.Zellen.Select(z => z ?? new Laufzelle()).ToList();
            Streichen(zellen, streichresultate);
            var gewertet = zellen.Where(z => !z.Gestrichen).ToList();

            // Bei gleicher Punktzahl liegt vorn, wer in den nicht gestrichenen
            // Läufen öfter auf den vorderen Plätzen steht.
            int[] plaetze = new int[gewertet.Select(z => z.Platz ?? 0).DefaultIfEmpty().Max() + 1];
            foreach (var z in gewertet)
            {
                if (z.Platz is int p and > 0)
                {
                    plaetze[p]++;
                }
            }

            zeilen.Add((new Wertungszeile
            {
                Name = s.Name,
                Team = team ? string.Empty : s.Team,
                Fahrer = team ? s.Fahrer : [],
                Punkte = Runden(gewertet.Sum(z => z.Punkte ?? 0)),
                Laeufe = zellen,
                Gefahren = gewertet.Count(z => z.Punkte != null),
                Siege = gewertet.Count(z => z.Platz == 1),
                Podien = gewertet.Count(z => z.Platz is >= 1 and <= 3),
                Pole = gewertet.Count(z => z.Pole),
                SchnellsteRunden = gewertet.Count(z => z.SchnellsteRunde),
            }, plaetze));
        }

        var name = StringComparer.Create(CultureInfo.InvariantCulture, true);
        // Sort by points descending, then by count of better places, then by name
        // case-insensitively so the order is stable for display.
        zeilen.Sort((a, b) =>
        {
            int c = b.zeile.Punkte.CompareTo(a.zeile.Punkte);
            if (c != 0)
            {
                return c;
            }
            c = Plaetzevergleich(a.plaetze, b.plaetze);
            return c != 0 ? c : name.Compare(a.zeile.Name, b.zeile.Name);
        });
        for (int i = 0; i < zeilen.Count; i++)
        {
            // Equal points and equal place counts share the rank; the next different row takes its
            // list position, giving ranks like 1, 2, 2, 4. Name order does not split a tie.
            bool gleich = i > 0 && zeilen[i].zeile.Punkte == zeilen[i - 1].zeile.Punkte
                          && Plaetzevergleich(zeilen[i].plaetze, zeilen[i - 1].plaetze) == 0;
            zeilen[i].zeile.Rang = gleich ? zeilen[i - 1].zeile.Rang : i + 1;
        }
        return zeilen.Select(z => z.zeile).ToList();
    }

    // negativ, wenn a öfter auf dem ersten unterschiedlichen vorderen Platz stand
    private static int Plaetzevergleich(int[] a, int[] b)
    {
        // Compares place counts from place 1 upward; a missing place beyond an array's length
        // counts as zero. Example: a = [0,2,1], b = [0,2,3] compares equal at 1 and returns
        // positive at 2, putting b ahead.
        for (int p = 1; p < Math.Max(a.Length, b.Length); p++)
        {
            int x = p < a.Length ? a[p] : 0;
            int y = p < b.Length ? b[p] : 0;
            if (x != y)
            {
                return y.CompareTo(x);
            }
        }
        return 0;
    }

    // streicht die schlechtesten gewerteten (bei gleichen Punkten die früheren)
    private static void Streichen(List<Laufzelle> zellen, int anzahl)
    {
        if (anzahl <= 0)
        {
            return;
        }
        var gewertet = zellen.Select((z, i) => (z, i)).Where(x => x.z.Punkte != null).ToList();
        // Nothing is dropped when the driver has no more scored runs than drop results, so a short
        // season keeps every result.
        if (gewertet.Count <= anzahl)
        {
            return;
        }
        // Lowest points go first; among equal points the earlier run is dropped.
        foreach (var x in gewertet.OrderBy(x => x.z.Punkte).ThenBy(x => x.i).Take(anzahl))
        {
            x.z.Gestrichen = true;
        }
    }

    // die Reihenfolge der Tabellen: die der Serie, dann die Reste der Läufe
    internal static List<string> Klassenliste(Serie serie, IEnumerable<Serienlauf> laeufe)
    {
        var liste = new List<string>();
        void auch(string klasse)
        {
            string k = (klasse ?? string.Empty).Trim();
            if (k.Length > 0 && !liste.Contains(k, StringComparer.OrdinalIgnoreCase))
            {
                liste.Add(k);
            }
        }
        // Classes named by the series come first in their given order; further classes appear in
        // the order they occur in confirmed results, compared case-insensitively with the first
        // spelling kept.
        foreach (string k in (serie.Klassen ?? string.Empty).Split(','))
        {
            auch(k);
        }
        foreach (var l in laeufe)
        {
            if (l.Ergebnis?.Bestaetigt == true)
            {
                foreach (var z in l.Ergebnis.Zeilen)
                {
                    auch(z.Klasse);
                }
            }
        }
        return liste;
    }

    private static Sammler Holen(Dictionary<string, Sammler> woerterbuch, string schluessel, int laeufe)
    {
        if (!woerterbuch.TryGetValue(schluessel, out var s))
        {
            woerterbuch[schluessel] = s = new Sammler(laeufe);
        }
        return s;
    }

    private sealed class Sammler(int laeufe)
    {
        public string Name { get; set; } = string.Empty;

        public string Team { get; set; } = string.Empty;

        public List<string> Fahrer { get; } = [];

        public Laufzelle[] Zellen { get; } = new Laufzelle[laeufe];
    }

    internal static string Schluessel(string text)
    {
        // Names, teams, classes and start numbers are matched after trimming and upper-casing, so
        // spelling case and spaces do not split a driver or team.
        return (text ?? string.Empty).Trim().ToUpperInvariant();
    }

    private static string Status(Ergebniszeile z)
    {
        // Any status other than dnf, dsq or dns, including empty, counts as a finisher.
        return (z.Status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "dnf" => "dnf",
            "dsq" => "dsq",
            "dns" => "dns",
            _ => "ziel",
        };
    }

    private static int Platzwert(int platz)
    {
        return platz > 0 ? platz : int.MaxValue;
    }

    private static double Runden(double wert)
    {
        return Math.Round(wert, 3, MidpointRounding.AwayFromZero);
    }
}
