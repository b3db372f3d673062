using System.IO;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sendezentrale.Streams;

/// <summary>Der Überblick über die Rennen: die Akten, aus denen er sich baut, und die Kurzliste, die die Webseite liest.</summary>
public static class Rennergebnisse
{
    /// <summary>Der Dateiname der Kurzliste.</summary>
    public const string Dateiname = "rennen.json";

    /// <summary>Wie viele Rennen je Sim in der Liste stehen.</summary>
    public const int ListeLaenge = 10;

    /// <summary>Der Ablageordner der Rennakten im Anwendungsdaten-Ordner.</summary>
    public static string SimDashOrdner() =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LMUDash", "rennen");

    /// <summary>Alle Akten eines Ordners, in die gemeinsame Form gebracht und bereinigt.</summary>
    public static IReadOnlyList<Simrennen> Lesen(string ordner)
    {
        // A missing folder means no races, not an error.
        if (!Directory.Exists(ordner)) return Array.Empty<Simrennen>();
        var gesehen = new List<Simrennen>();
        foreach (var datei in Directory.EnumerateFiles(ordner, "*.json"))
        {
            string text;
            try { text = File.ReadAllText(datei); }
            catch (IOException) { continue; }            // gerade noch geschrieben — beim nächsten Zyklus
            catch (System.UnauthorizedAccessException) { continue; }
            var r = AusAkte(text);
            if (r != null) gesehen.Add(r);
        }
        return Bereinigen(gesehen);
    }

    /// <summary>Eine Akte in die gemeinsame Form gebracht — <c>null</c>, was zu keiner Zeile reicht.</summary>
    public static Simrennen? AusAkte(string json)
    {
        JsonObject? a;
        // Broken JSON and a root that is not an object both give null.
        try { a = JsonNode.Parse(json) as JsonObject; } catch (JsonException) { return null; }
        if (a == null || Text(a, "Art") != "Rennen") return null;
        var spiel = Text(a, "Spiel");
        var runden = a["Runden"] as JsonArray ?? new JsonArray();
        // A race with fewer than two laps gives no row.
        if (runden.Count < 2) return null;
        var zeiten = runden.Select(r => Zahl(r, "Zeit")).Where(z => z > 0).ToList();
        var fahrer = runden.Select(r => Text(r, "Fahrer")).Where(f => f.Length > 0).Distinct().ToList();
        var km = Zahl(a, "Streckenlaenge");
        // A start that does not parse stays at the default DateTime. A UTC start is turned into
        // local time, so the date in the key and in "datum" is the local day.
        DateTime.TryParse(Text(a, "Beginn"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var beginn);
        if (beginn.Kind == DateTimeKind.Utc) beginn = beginn.ToLocalTime();
        var basis = new Simrennen
        {
            Spiel = spiel,
            Beginn = beginn,
            Strecke = Streckenname(Text(a, "Strecke")),
            Auto = Autoname(Text(a, "Fahrzeug")),
            Klasse = Text(a, "Klasse"),
            Minuten = (int)Math.Round(Zahl(a, "Minuten")),
            Runden = runden.Count,
            Km = km > 0 ? (int)Math.Round(runden.Count * km / 1000.0) : 0,
            Beste = zeiten.Count > 0 ? zeiten.Min() : null,
            Stopps = (a["Stopps"] as JsonArray)?.Count ?? 0,
            Fahrer = fahrer,
        };
        if (spiel == "lmu")
        {
            var quelle = Text(a, "Quelle");
            // A LMU file counts only if it is marked as coming from the result file or names one.
            // That name is the key that merges copies of the same race.
            if (quelle != "ergebnisdatei" && Text(a, "Ergebnisdatei").Length == 0) return null;
            var platz = (int)Zahl(a, "Klassenplatz");
            var feld = (a["Klassenfeld"] as JsonArray ?? new JsonArray()).Select(k =>
            {
                var zeit = Zahl(k, "Beste");
                return new Klassenrang((int)Zahl(k, "Klassenplatz"), Fahrername(Text(k, "Name")), (int)Zahl(k, "Runden"),
                    zeit > 0 ? zeit : null, (k?["Ich"] as JsonValue)?.TryGetValue<bool>(out var ich) == true && ich);
            }).Where(k => k.Platz > 0).OrderBy(k => k.Platz).ToList();
            if (platz <= 0 || feld.Count == 0) return null;
            // Places are cut to whole numbers and zeros are dropped, so the history can be shorter
            // than the lap count.
            var rundeFeld = (a["KlassenplatzJeRunde"] as JsonArray ?? new JsonArray()).Select(p => (int)(p?.GetValue<double>() ?? 0)).Where(p => p > 0).ToList();
            return basis with { Platz = platz, Feld = feld.Count, Start = (int)Zahl(a, "Klassenstart"),
                Verlauf = rundeFeld, Klassenfeld = feld,
                Schluessel = Text(a, "Ergebnisdatei").Length > 0 ? "lmu|" + Text(a, "Ergebnisdatei") : string.Empty };
        }
        if (spiel == "iracing")
        {
            var platz = (int)Zahl(a, "Platz");
            if (platz <= 0) return null;
            // der Wagen gehört zum Schlüssel, damit mehrere Läufe auf derselben Strecke am selben Tag getrennt bleiben
            return basis with { Platz = platz, Start = (int)Zahl(a, "Startplatz"),
                Schluessel = $"iracing|{beginn:yyyy-MM-dd}|{basis.Strecke}|{basis.Auto}" };
        }
        return null;
    }

    /// <summary>Je Schlüssel bleibt ein einziges Rennen — das mit den meisten Runden; nach Beginn geordnet.</summary>
    /// <remarks>Rennen ohne Schlüssel gelten je Eintrag als eigen, sie fallen nie weg.</remarks>
    public static IReadOnlyList<Simrennen> Bereinigen(IEnumerable<Simrennen> rennen) =>
        rennen.GroupBy(r => r.Schluessel.Length > 0 ? r.Schluessel : Guid.NewGuid().ToString())
              .Select(g => g.OrderByDescending(r => r.Runden).First())
              .OrderBy(r => r.Beginn).ToList();

    /// <summary>Die Kurzliste als JSON, wie die Webseite sie liest.</summary>
    /// <remarks>Die Form <c>{"erzeugt": …, "spiele": {"lmu": {"stand": …, "letztes": …, "liste": […]}, …}}</c>; je Sim das
    /// jüngste Rennen zuerst, mit den neun vor ihm.</remarks>
    public static string AlsJson(IReadOnlyList<Simrennen> rennen, DateTime jetzt)
    {
        var spiele = new JsonObject();
        foreach (var spiel in new[] { "lmu", "iracing" })
        {
            var von = rennen.Where(r => r.Spiel == spiel).OrderBy(r => r.Beginn).ToList();
            // A sim without races gets no key under "spiele".
            if (von.Count == 0) continue;
            spiele[spiel] = new JsonObject { ["stand"] = Stand(von), ["letztes"] = Rennen(von[^1], mitKlasse: true),
                ["liste"] = new JsonArray(von.AsEnumerable().Reverse().Take(ListeLaenge).Select(r => (JsonNode?)Rennen(r, mitKlasse: false)).ToArray()) };
        }
        return new JsonObject { ["erzeugt"] = jetzt.ToString("yyyy-MM-ddTHH:mm:ss"), ["spiele"] = spiele }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Gibt es etwas zu melden?</summary>
    public static bool Vorhanden(IReadOnlyList<Simrennen> rennen) =>
        rennen.Count > 0;

    /// <summary>Der Stand über alle Rennen eines Sims — Rennen, Siege, Podien, Schnitt, Kilometer, die Siege, die Form.</summary>
    static JsonObject Stand(List<Simrennen> liste)
    {
        var plaetze = liste.Select(r => r.Platz).ToList();
        return new JsonObject
        {
            ["rennen"] = liste.Count,
            ["siege"] = plaetze.Count(x => x == 1),
            ["podien"] = plaetze.Count(x => x <= 3),
            ["top5"] = plaetze.Count(x => x <= 5),
            ["top10"] = plaetze.Count(x => x <= ListeLaenge),
            ["schnitt"] = Math.Round(plaetze.Average(), 1),
            ["km"] = liste.Sum(r => r.Km),
            ["runden"] = liste.Sum(r => r.Runden),
            ["gewonnen"] = liste.Where(r => r.Start > 0).Sum(r => r.Start - r.Platz),  // gewonnene Plätze vom Start bis ins Ziel
            ["seit"] = liste[0].Beginn.ToString("yyyy-MM-dd"),
            ["siege_liste"] = new JsonArray(liste.Where(r => r.Platz == 1).Reverse().Select(r => (JsonNode?)Kurz(r)).ToArray()),
            ["form"] = new JsonArray(liste.TakeLast(ListeLaenge).Select(r => (JsonNode?)Kurz(r)).ToArray()),
        };
    }

    /// <summary>Die eine Zeile der <c>siege_liste</c>/<c>form</c>-Liste: Datum, Strecke, Auto, Klasse, Platz, Feld.</summary>
    static JsonObject Kurz(Simrennen r) => new()
    {
        ["datum"] = r.Beginn.ToString("yyyy-MM-dd"), ["strecke"] = r.Strecke, ["auto"] = r.Auto,
        ["klasse"] = r.Klasse, ["platz"] = r.Platz, ["feld"] = r.Feld,
    };

    static JsonObject Rennen(Simrennen r, bool mitKlasse)
    {
        var o = Kurz(r);
        o["minuten"] = r.Minuten; o["start"] = r.Start; o["runden"] = r.Runden;
        o["km"] = r.Km; o["beste"] = r.Beste is double b ? Math.Round(b, 3) : null; o["stopps"] = r.Stopps;
        o["fahrer"] = new JsonArray(r.Fahrer.Select(f => (JsonNode?)f).ToArray());
        if (!mitKlasse) return o;                                              // die Liste trägt kein Klassenfeld
        o["verlauf"] = new JsonArray(r.Verlauf.Select(p => (JsonNode?)p).ToArray());
        o["klassenfeld"] = new JsonArray(r.Klassenfeld.Select(k => (JsonNode?)new JsonObject
        {
            ["p"] = k.Platz, ["name"] = k.Name, ["runden"] = k.Runden,
            ["beste"] = k.Beste is double t ? Math.Round(t, 3) : null, ["wir"] = k.Wir,
        }).ToArray());
        return o;
    }

    /// <summary>Der kurze Streckenname — was hinter „ - “ steht, fällt fort.</summary>
    public static string Streckenname(string name)
    {
        name = Regex.Replace(name ?? string.Empty, @"\s+-\s+.*$", string.Empty).Trim();
        // The first pattern in table order wins. For example, "Autodromo Nazionale Monza - GP" is
        // cut to "Autodromo Nazionale Monza" and becomes "Monza".
        foreach (var (muster, kurz) in Streckenkurz)
            if (name.Contains(muster, StringComparison.OrdinalIgnoreCase)) return kurz;
        return name;
    }

    static readonly (string Muster, string Name)[] Streckenkurz =
    [
        ("Monza", "Monza"), ("Sarthe", "Le Mans"), ("Bahrain International", "Bahrain"),
        ("Enzo e Dino", "Imola"), ("Sebring", "Sebring"), ("Barcelona", "Barcelona"),
        ("Circuit of the Americas", "COTA"), ("José Carlos Pace", "Interlagos"),
        ("Jose Carlos Pace", "Interlagos"), ("Silverstone", "Silverstone"), ("Fuji", "Fuji"),
        ("Spa-Francorchamps", "Spa-Francorchamps"), ("Algarve", "Portimão"), ("Portim", "Portimão"),
        ("Lusail", "Lusail"), ("Paul Ricard", "Paul Ricard"), ("Watkins Glen", "Watkins Glen"),
        ("Road Atlanta", "Road Atlanta"), ("Indianapolis", "Indianapolis"),
    ];

    /// <summary>Der Wagenname ohne das angehängte LMGT3.</summary>
    public static string Autoname(string name) => Regex.Replace(name ?? string.Empty, @"\s+LMGT3\b", string.Empty).Trim();

    /// <summary>Der Fahrer ohne die Nummer hinter der Raute am Ende.</summary>
    public static string Fahrername(string name) => Regex.Replace(name ?? string.Empty, @"#\d+$", string.Empty).Trim();

    /// <summary>
    /// A missing field or one of the wrong type gives an empty string or 0.
    /// </summary>
    static string Text(JsonNode n, string feld) => (n?[feld] as JsonValue)?.TryGetValue<string>(out var v) == true ? v! : string.Empty;
    static double Zahl(JsonNode n, string feld) => (n?[feld] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : 0;
}
