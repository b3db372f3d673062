using System.Linq;
using System.Text.Json.Serialization;

namespace Sendezentrale.Planung;

/// <summary>Eine Punktetabelle für Serienrennen.</summary>
public sealed class Punktetabelle
{
    public string Name { get; set; } = "Standard";
    public List<double> Punkte { get; set; } = new();
    public double? PolePunkte { get; set; }
    public List<double>? QualiPunkte { get; set; }
}

/// <summary>Eine Punktevorlage: Punktetabelle(n) und Wertungsregeln.</summary>
public sealed class Punktevorlage
{
    /// <summary>
    /// Not serialised: copies saved to file always load as own templates, and Alle sets the flag to
    /// false for them again.
    /// </summary>
    [JsonIgnore]
    public bool Mitgeliefert { get; set; }

    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Herkunft { get; set; } = string.Empty;
    public List<Punktetabelle> Tabellen { get; set; } = new();
    public List<double> QualiPunkte { get; set; } = new();
    public double PolePunkte { get; set; }
    public double SchnellsteRundePunkte { get; set; }
    public List<double> ZwischenPunkte { get; set; } = new();
    public int MindestdistanzProzent { get; set; }

    public int Streichresultate { get; set; }
}

/// <summary>Die mitgelieferten Punktevorlagen und der Umgang mit eigenen Kopien.</summary>
public static class Punktevorlagen
{
    public const string Wec = "wec";
    public const string Elms = "elms";
    public const string LeMansCup = "lemanscup";
    public const string GtwcEndurance = "gtwc-endurance";
    public const string GtwcSprint = "gtwc-sprint";
    public const string Dtm = "dtm";
    public const string AdacGtMasters = "adac-gt-masters";
    public const string PorscheSupercup = "porsche-supercup";
    public const string F1 = "f1";

    /// <summary>
    /// These arrays are shared by several built-in templates; Tabelle copies them into a new list,
    /// so edits to one table do not reach the others.
    /// </summary>
    private static readonly double[] Standard25 = { 25, 18, 15, 12, 10, 8, 6, 4, 2, 1 };
    private static readonly double[] Langstrecke38 = { 38, 27, 23, 18, 15, 12, 9, 6, 3, 2 };
    private static readonly double[] Dtm15 = { 25, 20, 16, 13, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 };

    /// <summary>Die im Programm mitgelieferten Vorlagen — in die Datei kommen sie nur als Kopie.</summary>
    public static IReadOnlyList<Punktevorlage> Mitgeliefert { get; } = new[]
    {
        Vorlage(Wec, "WEC", "WEC 2026",
            new[]
            {
                Tabelle("Standard", Standard25),
                Tabelle("8–10 h / 1812 km", Langstrecke38),
                Tabelle("Le Mans", new double[] { 50, 36, 30, 24, 20, 16, 12, 8, 4, 2 })
            },
            pole: 1),
        Vorlage(Elms, "ELMS", "ELMS 2026", new[] { Tabelle("Standard", Standard25) }, pole: 1),
        Vorlage(LeMansCup, "Le Mans Cup", "Le Mans Cup 2026",
            new[] { Tabelle("Standard", Standard25), Tabelle("Le Mans", Langstrecke38) }, pole: 1),
        Vorlage(GtwcEndurance, "GTWC Europe Endurance", "GT World Challenge Europe Endurance 2026",
            new[]
            {
                Tabelle("3 h", Standard25),
                Tabelle("1000 km", new double[] { 33, 24, 19, 15, 12, 9, 6, 4, 2, 1 }),
                new Punktetabelle
                {
                    Name = "Spa 24 h", Punkte = Standard25.ToList(), PolePunkte = 0,
                    QualiPunkte = new List<double> { 3, 2, 1 }
                }
            },
            pole: 1, zwischen: new double[] { 12, 9, 7, 6, 5, 4, 3, 2, 1, 0 }, mindestdistanz: 75),
        Vorlage(GtwcSprint, "GTWC Europe Sprint", "GT World Challenge Europe Sprint 2026",
            new[] { Tabelle("Standard", new double[] { 16.5, 12, 9.5, 7.5, 6, 4, 3, 2, 1, 0.5 }) },
            pole: 1),
        Vorlage(Dtm, "DTM", "DTM 2026", new[] { Tabelle("Standard", Dtm15) }, quali: new double[] { 3, 2, 1 }),
        Vorlage(AdacGtMasters, "ADAC GT Masters", "ADAC GT Masters 2026", new[] { Tabelle("Standard", Dtm15) },
            quali: new double[] { 3, 2, 1 }, mindestdistanz: 75),
        Vorlage(PorscheSupercup, "Porsche Supercup", "Porsche Supercup 2026",
            new[]
            {
                Tabelle("Standard", new double[] { 25, 20, 17, 14, 12, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 })
            }),
        Vorlage(F1, "F1", "Formel 1 2026",
            new[]
            {
                Tabelle("Standard", Standard25),
                Tabelle("Sprint", new double[] { 8, 7, 6, 5, 4, 3, 2, 1 })
            })
    };

    /// <summary>Alle Vorlagen: erst die mitgelieferten, dann die eigenen Kopien.</summary>
    public static IReadOnlyList<Punktevorlage> Alle(Planungsdaten? planung)
    {
        // Built-in templates come first, so on a Kennung clash Finden returns the built-in one
        // rather than the own copy.
        var Liste = new List<Punktevorlage>(Mitgeliefert);
        // A null planung or list simply yields only the built-in templates; null entries are
        // skipped.
        foreach (Punktevorlage Eigene in planung?.EigenePunktevorlagen ?? new List<Punktevorlage>())
        {
            if (Eigene != null)
            {
                // The flag is not saved, so it is reset here for every own template.
                Eigene.Mitgeliefert = false;
                Liste.Add(Eigene);
            }
        }

        return Liste;
    }

    /// <summary>Die Vorlage zur Kennung — null, wenn die Kennung leer ist oder nicht mehr existiert.</summary>
    public static Punktevorlage? Finden(string? kennung, Planungsdaten? planung)
    {
        // Whitespace around the Kennung is ignored and the match is case-insensitive; empty or
        // blank input gives null without searching.
        string Wahl = (kennung ?? string.Empty).Trim();
        if (Wahl.Length == 0)
        {
            return null;
        }

        // Null when no template has that Kennung, e.g. after an own copy was deleted.
        return Alle(planung).FirstOrDefault(v => string.Equals(v.Kennung, Wahl, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Vorlagenkopie unter eigener Kennung.</summary>
    public static Punktevorlage Kopieren(Punktevorlage vorlage)
    {
        // Copies every list so the new template shares no list with its source; the new Kennung
        // keeps it from clashing with the built-in one.
        return new Punktevorlage
        {
            Kennung = Guid.NewGuid().ToString("N"),
            Name = vorlage.Name + " (eigen)",
            Herkunft = vorlage.Herkunft,
            Tabellen = vorlage.Tabellen
                .Select(t => new Punktetabelle
                {
                    Name = t.Name, Punkte = t.Punkte.ToList(), PolePunkte = t.PolePunkte,
                    QualiPunkte = t.QualiPunkte == null ? null : t.QualiPunkte.ToList()
                }).ToList(),
            PolePunkte = vorlage.PolePunkte,
            QualiPunkte = vorlage.QualiPunkte.ToList(),
            SchnellsteRundePunkte = vorlage.SchnellsteRundePunkte,
            ZwischenPunkte = vorlage.ZwischenPunkte.ToList(),
            MindestdistanzProzent = vorlage.MindestdistanzProzent,
            Streichresultate = vorlage.Streichresultate,
            Mitgeliefert = false
        };
    }

    /// <summary>
    /// Copies the array into a new list, so the shared arrays above are never handed out.
    /// </summary>
    private static Punktetabelle Tabelle(string name, double[] punkte)
    {
        return new Punktetabelle { Name = name, Punkte = punkte.ToList() };
    }

    /// <summary>
    /// Missing quali or zwischen become empty lists, so built-in templates never carry null lists.
    /// </summary>
    private static Punktevorlage Vorlage(string kennung, string name, string herkunft, Punktetabelle[] tabellen,
        double pole = 0, double[]? quali = null, int mindestdistanz = 0, double[]? zwischen = null)
    {
        return new Punktevorlage
        {
            Kennung = kennung, Name = name, Herkunft = herkunft, Tabellen = tabellen.ToList(),
            PolePunkte = pole, QualiPunkte = (quali ?? Array.Empty<double>()).ToList(),
            ZwischenPunkte = (zwischen ?? Array.Empty<double>()).ToList(),
            MindestdistanzProzent = mindestdistanz, Mitgeliefert = true
        };
    }
}
