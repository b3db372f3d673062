using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sendezentrale.Settings;
using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Der Sendeplan (<c>streams.json</c>) für weitere Webseiten: auf die Auswahl einer Seite gefiltert,
/// und für eine gemeinsame Seite je Streamer als eigene Datei unter <c>plan/</c> abgelegt, aus der
/// die Wurzel mit allen zusammen entsteht. Termine, Events, Serien und Wochenplan tragen dort «wer».
/// </summary>
public static class Webverteilung
{
    /// <summary>Der Ordner der Streamer-Dateien auf einer gemeinsamen Seite.</summary>
    public const string Planordner = "plan";

    /// <summary>Die Listen eines Plans, die auf einer gemeinsamen Seite je Streamer zusammenkommen.</summary>
    private static readonly string[] Listen = ["termine", "events", "serien", "wochenplan"];

    /// <summary>Die Farben für Streamer ohne eigene — eine je Kennung, immer dieselbe.</summary>
    private static readonly string[] Farben =
        ["#E4572E", "#17BEBB", "#FFC914", "#76B041", "#8B7CF6", "#F25F8B", "#2E86DE", "#FF8C42"];

    private static readonly JsonSerializerOptions Optionen = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Ein Streamer auf einer gemeinsamen Seite.</summary>
    /// <param name="Kennung">Seine Kennung (<see cref="Mitgliedkennung"/>), auch der Name seiner Datei.</param>
    /// <param name="Farbe">Seine Farbe als <c>#RRGGBB</c>.</param>
    /// <param name="Kanal">Die Adresse seines Kanals.</param>
    /// <param name="Version">Die Fassung der Sendezentrale, mit der er zuletzt veröffentlicht hat.</param>
    public sealed record Mitglied(string Kennung, string Name, string Farbe, string Kanal, string Version)
    {
        /// <summary>Wann er zuletzt veröffentlicht hat; <c>null</c>, wenn unbekannt.</summary>
        public DateTimeOffset? Zeit { get; init; }

        /// <summary>Wie viele seiner Termine auf der Seite stehen.</summary>
        public int Termine { get; init; }
    }

    // ─── Auswahl ───

    /// <summary>
    /// Der Plan, wie ihn diese Seite bekommt: ohne <see cref="Webseite.NurAuswahl"/> unverändert,
    /// sonst nur die gewählten Serien und Spiele, und Events nur mit <see cref="Webseite.Events"/>.
    /// </summary>
    public static string Filtern(string json, Webseite seite)
    {
        if (!seite.NurAuswahl || Objekt(json) is not { } plan) return json;
        Behalten(plan, "termine", t => seite.Serien.Contains(Text(t["serie"]?["kennung"])) || SpielPasst(seite, Text(t["spiel"])));
        Behalten(plan, "events", _ => seite.Events);
        Behalten(plan, "serien", s => seite.Serien.Contains(Text(s["kennung"])));
        Behalten(plan, "wochenplan", w => SpielPasst(seite, Text(w["spiel"])));
        return plan.ToJsonString(Optionen);
    }

    /// <summary>Games match case-insensitively as substrings, as in <see cref="Clandiscordziel.Passt"/>.</summary>
    private static bool SpielPasst(Webseite seite, string spiel) =>
        spiel.Length > 0 && seite.Spiele.Any(s => s.Trim().Length > 0 && spiel.Contains(s.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Bilder, auf die der Plan verweist (relative Pfade, keine Adressen).</summary>
    public static IReadOnlyList<string> Bildpfade(string json)
    {
        var pfade = new List<string>();
        void Sammeln(JsonNode? knoten, string? name)
        {
            switch (knoten)
            {
                case JsonObject o:
                    foreach (var (feld, wert) in o) Sammeln(wert, feld);
                    break;
                case JsonArray a:
                    foreach (var wert in a) Sammeln(wert, name == "bilder" ? "bild" : null);
                    break;
                case JsonValue v when name is "bild" or "datei" && v.TryGetValue(out string? pfad):
                    pfad = pfad.Trim();
                    if (pfad.Length > 0 && !pfad.Contains("://", StringComparison.Ordinal) && !pfade.Contains(pfad, StringComparer.OrdinalIgnoreCase))
                        pfade.Add(pfad);
                    break;
            }
        }
        Sammeln(Objekt(json), null);
        return pfade;
    }

    /// <summary>Der Pfad eines Bilds im Ordner eines Streamers auf einer gemeinsamen Seite.</summary>
    public static string Bildpfad(string kennung, string pfad) =>
        Planordner + "/" + kennung + "/" + pfad.Replace('\\', '/').TrimStart('/');

    // ─── Streamer ───

    /// <summary>
    /// Die Kennung eines Streamers aus seinem Namen: klein, nur Buchstaben, Ziffern und Striche —
    /// «Max Müller» wird «max-mueller».
    /// </summary>
    public static string Mitgliedkennung(string name)
    {
        var s = new StringBuilder();
        foreach (var z in (name ?? string.Empty).Trim().ToLowerInvariant())
        {
            var teil = z switch { 'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'ß' => "ss", _ => char.IsAsciiLetterOrDigit(z) ? z.ToString() : "-" };
            if (teil == "-" && (s.Length == 0 || s[^1] == '-')) continue;
            s.Append(teil);
        }
        var kennung = s.ToString().TrimEnd('-');
        return kennung.Length > 0 ? kennung : "mitglied";
    }

    /// <summary>Die Farbe eines Streamers: die eingetragene, sonst eine feste aus seiner Kennung.</summary>
    public static string Farbe(string kennung, string? farbe)
    {
        if (Streameinbettung.Farbe(farbe) is { } eigene) return eigene;
        // A fixed hash (not string.GetHashCode, which changes per process), so the colour stays.
        var summe = 0;
        foreach (var z in kennung ?? string.Empty) summe = (summe * 31 + z) % 100_003;
        return Farben[summe % Farben.Length];
    }

    /// <summary>Der Pfad der Datei eines Streamers auf einer gemeinsamen Seite.</summary>
    public static string Dateipfad(string kennung) => Planordner + "/" + kennung + ".json";

    /// <summary>Die Datei eines Streamers: sein (gefilterter) Plan, dazu wer er ist und wann er veröffentlicht hat.</summary>
    public static string Mitgliedsdatei(string json, Mitglied mitglied)
    {
        var plan = Objekt(json) ?? new JsonObject();
        plan["mitglied"] = new JsonObject
        {
            ["kennung"] = mitglied.Kennung,
            ["name"] = mitglied.Name,
            ["farbe"] = mitglied.Farbe,
            ["kanal"] = mitglied.Kanal,
            ["version"] = mitglied.Version,
            ["zeit"] = (mitglied.Zeit ?? DateTimeOffset.Now).ToString("o", CultureInfo.InvariantCulture),
        };
        return plan.ToJsonString(Optionen);
    }

    /// <summary>Die Streamer, die in einem zusammengeführten Plan stehen.</summary>
    public static IReadOnlyList<Mitglied> Mitglieder(string? json)
    {
        if (Objekt(json)?["mitglieder"] is not JsonArray liste) return [];
        return liste.OfType<JsonObject>().Select(m => new Mitglied(Text(m["kennung"]), Text(m["name"]), Text(m["farbe"]),
                Text(m["kanal"]), Text(m["version"]))
            {
                Zeit = Zeitpunkt(m["zeit"]),
                Termine = m["termine"] is JsonValue n && n.TryGetValue(out int zahl) ? zahl : 0,
            })
            .ToList();
    }

    // ─── Zusammenführen ───

    /// <summary>
    /// Die Wurzel einer gemeinsamen Seite aus den Dateien ihrer Streamer: alle Termine, Events,
    /// Serien und Wochenpläne, jeder Eintrag mit «wer»; was vor <paramref name="jetzt"/> zu Ende ging,
    /// bleibt weg. Liegt ein Streamer zweimal vor, gilt seine jüngere Datei; unlesbare Dateien fallen weg.
    /// </summary>
    public static string Zusammenfuehren(IReadOnlyList<string> plaene, DateTimeOffset jetzt)
    {
        var dateien = plaene.Select(Objekt)
            .OfType<JsonObject>()
            .Where(p => p["mitglied"] is JsonObject m && Text(m["kennung"]).Length > 0)
            .GroupBy(p => Text(p["mitglied"]!["kennung"]), StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(p => Zeitpunkt(p["mitglied"]!["zeit"]) ?? DateTimeOffset.MinValue).First())
            .OrderBy(p => Text(p["mitglied"]!["name"]), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var wurzel = new JsonObject { ["stand"] = jetzt.ToString("o", CultureInfo.InvariantCulture) };
        var mitglieder = new JsonArray();
        var listen = Listen.ToDictionary(l => l, _ => new List<JsonObject>());
        foreach (var datei in dateien)
        {
            var m = (JsonObject)datei["mitglied"]!;
            var wer = new JsonObject { ["kennung"] = Text(m["kennung"]), ["name"] = Text(m["name"]), ["farbe"] = Text(m["farbe"]) };
            var termine = 0;
            foreach (var name in Listen)
            {
                if (datei[name] is not JsonArray liste) continue;
                foreach (var eintrag in liste.OfType<JsonObject>())
                {
                    // Only entries with an end are judged; an entry without one (a series, a weekly slot) stays.
                    if (Zeitpunkt(eintrag["ende"]) is { } ende && ende < jetzt) continue;
                    var kopie = (JsonObject)eintrag.DeepClone();
                    kopie["wer"] = wer.DeepClone();
                    listen[name].Add(kopie);
                    if (name == "termine") termine++;
                }
            }
            var eintragM = (JsonObject)m.DeepClone();
            eintragM["termine"] = termine;
            mitglieder.Add(eintragM);
        }
        wurzel["mitglieder"] = mitglieder;
        foreach (var name in Listen)
            wurzel[name] = new JsonArray(listen[name]
                .OrderBy(e => Zeitpunkt(e["beginn"]) ?? DateTimeOffset.MaxValue)
                .Select(e => (JsonNode)e).ToArray());
        return wurzel.ToJsonString(Optionen);
    }

    /// <summary>
    /// Ein Fingerabdruck der gelesenen Dateien — gleich, wenn dieselben Texte vorliegen, in welcher
    /// Reihenfolge auch immer.
    /// </summary>
    public static string Fingerabdruck(IReadOnlyList<string> plaene)
    {
        var text = string.Join("\n\u0000", plaene.OrderBy(p => p, StringComparer.Ordinal));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    // ─── Kalender ───

    /// <summary>
    /// Der Plan als iCalendar-Datei (wie <see cref="Kalenderdatei"/>): die Termine und Events, die
    /// nach <paramref name="jetzt"/> enden; auf einer gemeinsamen Seite mit dem Namen des Streamers davor.
    /// </summary>
    public static string Kalender(string json, string name, DateTimeOffset jetzt)
    {
        var plan = Objekt(json) ?? new JsonObject();
        var sb = new StringBuilder();
        void Zeile(string inhalt) => sb.Append(Kalenderdatei.Falten(inhalt)).Append("\r\n");
        static string Utc(DateTimeOffset z) => z.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        Kalenderdatei.Kopf(Zeile, name.Trim().Length > 0 ? name.Trim() : "Streams");
        foreach (var (liste, endung) in new[] { ("termine", "@sendezentrale"), ("events", "-event@sendezentrale") })
        {
            if (plan[liste] is not JsonArray eintraege) continue;
            foreach (var e in eintraege.OfType<JsonObject>())
            {
                if (Zeitpunkt(e["beginn"]) is not { } beginn) continue;
                var ende = Zeitpunkt(e["ende"]) ?? beginn;
                if (ende < jetzt) continue;
                var abgesagt = e["abgesagt"] is JsonValue a && a.TryGetValue(out bool ja) && ja;
                var wer = Text(e["wer"]?["name"]);
                var titel = (wer.Length > 0 ? wer + ": " : string.Empty) + Text(e["titel"]);
                Kalenderdatei.Eintrag(Zeile, new Kalenderdatei.Kalendereintrag(
                    Text(e["kennung"]) + (Text(e["wer"]?["kennung"]) is { Length: > 0 } k ? "-" + k : string.Empty) + endung,
                    Utc(jetzt), Utc(beginn), Utc(ende < beginn ? beginn : ende), titel, string.Empty,
                    Text(e["spiel"]), Text(e["ort"]), Text(e["link"]), abgesagt));
            }
        }
        Zeile("END:VCALENDAR");
        return sb.ToString();
    }

    // ─── JSON ───

    /// <summary>Der Text als JSON-Objekt; <c>null</c>, wenn er keines ist.</summary>
    private static JsonObject? Objekt(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json.TrimStart('\uFEFF')) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static void Behalten(JsonObject plan, string liste, Func<JsonObject, bool> passt)
    {
        if (plan[liste] is not JsonArray eintraege) return;
        plan[liste] = new JsonArray(eintraege.OfType<JsonObject>().Where(passt).Select(e => e.DeepClone()).ToArray());
    }

    /// <summary>Ein Textwert; alles andere (fehlt, Zahl, Objekt) ergibt einen leeren Text.</summary>
    private static string Text(JsonNode? knoten) =>
        knoten is JsonValue v && v.TryGetValue(out string? text) ? text.Trim() : string.Empty;

    private static DateTimeOffset? Zeitpunkt(JsonNode? knoten) =>
        DateTimeOffset.TryParse(Text(knoten), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var zeit) ? zeit : null;
}
