using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>
/// Der veröffentlichte Plan: welche Termine, Events und Serien nach draussen gehen, die
/// «streams.json», die das Einbett-Element liest, die Pfade der Bilder daneben und die Ankündigung
/// eines Termins. Zeiten stehen als Ortszeit mit Versatz (ISO 8601), Tage als «yyyy-MM-dd».
/// </summary>
public static class Streamplan
{
    /// <summary>Der Name der Plandatei neben dem Einbett-Skript.</summary>
    public const string Dateiname = "streams.json";

    /// <summary>Der Ordner der Vorschaubilder neben der Plandatei.</summary>
    public const string Vorschaubildordner = "vorschaubilder";

    /// <summary>Der Ordner der Eventbilder neben der Plandatei.</summary>
    public const string Eventbildordner = "eventbilder";

    private static readonly JsonSerializerOptions Optionen = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ---------- Auswahl ---------------------------------------------------------------

    /// <summary>Die Termine, die veröffentlicht werden: öffentlich und noch nicht vorbei (abgesagte bleiben als abgesagt stehen), nach Beginn.</summary>
    public static List<Streamtermin> Auswahl(IEnumerable<Streamtermin> termine, DateTime jetzt) =>
        termine.Where(t => t.Oeffentlich && !t.Vorbei(jetzt)).OrderBy(t => t.Beginn).ToList();

    /// <summary>Die Events für die Webseite, die noch nicht vorbei sind, nach Beginn.</summary>
    public static List<Planevent> EventAuswahl(Planungsdaten? planung, DateTime jetzt) =>
        (planung?.Events ?? []).Where(e => e.Webseite && e.Fenster.Count > 0 && Ende(e) >= jetzt)
            .OrderBy(e => Beginn(e)).ToList();

    /// <summary>Die vergangenen Events mit Rückblick für die Webseite, das jüngste zuerst.</summary>
    public static List<Planevent> HistorieAuswahl(Planungsdaten? planung, DateTime jetzt) =>
        (planung?.Events ?? []).Where(e => e.Webseite && e.Historie && e.Fenster.Count > 0 && Ende(e) < jetzt)
            .OrderByDescending(e => Beginn(e)).ToList();

    /// <summary>
    /// Die Serien für die Webseite: jede mit Läufen, ausser sie ist abgeschlossen und hat keinen
    /// Lauf mehr vor sich. Nach dem ersten Lauf.
    /// </summary>
    public static List<Serie> SerienAuswahl(Planungsdaten? planung, DateTime jetzt) =>
        (planung?.Serien ?? []).Where(s => s.Laeufe.Count > 0
                && (!s.Abgeschlossen || s.Laeufe.Any(l => !l.Abgesagt && Laufende(s, l) >= jetzt)))
            .OrderBy(s => s.Laeufe.Min(l => l.Beginn)).ToList();

    // ---------- Zuordnung ------------------------------------------------------------

    /// <summary>Serie und Lauf zu einem Termin — über die Terminkennung am Lauf oder die Herkunft des Termins.</summary>
    public static (Serie Serie, Serienlauf Lauf)? SerieUndLauf(Streamtermin t, Planungsdaten? planung)
    {
        if (planung is null) return null;
        foreach (var serie in planung.Serien)
            foreach (var lauf in serie.Laeufe)
                if (lauf.TerminKennung.Length > 0 && lauf.TerminKennung == t.Kennung)
                    return (serie, lauf);
        return Planungslauf.SerieVon(planung, t);
    }

    /// <summary>Event und Zeitfenster zu einem Termin — über die Terminkennung am Fenster oder die Herkunft.</summary>
    public static (Planevent Event, Zeitfenster Fenster)? EventUndFenster(Streamtermin t, Planungsdaten? planung)
    {
        if (planung is null) return null;
        foreach (var e in planung.Events)
            foreach (var f in e.Fenster)
                if ((f.TerminKennung.Length > 0 && f.TerminKennung == t.Kennung)
                    || (t.Herkunft == Herkuenfte.Event && t.HerkunftKennung == e.Kennung + "/" + f.Kennung))
                    return (e, f);
        return null;
    }

    /// <summary>Das Ende eines Laufs: seine Dauer, sonst die der Serie — wie der Termin, den die Planung daraus macht.</summary>
    public static DateTime Laufende(Serie serie, Serienlauf lauf) =>
        lauf.Beginn.AddMinutes(Math.Max(lauf.DauerMinuten > 0 ? lauf.DauerMinuten : serie.DauerMinuten, 15));

    // ---------- Bilder ---------------------------------------------------------------

    /// <summary>Der Pfad des Vorschaubilds neben der Plandatei (mit «/»).</summary>
    public static string Bildpfad(Streamtermin t) => Vorschaubildordner + "/" + t.Kennung + ".jpg";

    /// <summary>Der Pfad des Kalenderbilds eines Events neben der Plandatei (mit «/»).</summary>
    public static string Kalenderbildpfad(Planevent e) =>
        Eventbildordner + "/" + e.Kennung + "/" + Path.GetFileName(e.Bild ?? string.Empty);

    /// <summary>Die Rückblick-Bilder eines Events, die im Ordner der Eventbilder liegen, mit ihrem Pfad neben der Plandatei.</summary>
    public static IEnumerable<(Eventbild Bild, string Pfad)> Historienbilder(Planevent e, string eventbilderordner) =>
        e.Bilder.Where(b => Eventbilder.Vorhanden(eventbilderordner, e.Kennung, b))
            .Select(b => (b, Eventbildordner + "/" + e.Kennung + "/" + Path.GetFileName(b.Datei)))
            .ToList();

    // ---------- Die Plandatei ----------------------------------------------------------

    /// <summary>
    /// Die «streams.json»: Kanal, Termine, Events, Serien (mit Tabellen), Pausen und Wochenplan, in der
    /// Form, die das Einbett-Element liest. Mit <paramref name="mitHistorie"/> kommen die vergangenen
    /// Events mit Rückblick dazu; Eventbilder nur, wenn <paramref name="eventbilderordner"/> gesetzt ist
    /// und sie dort liegen.
    /// </summary>
    public static string AlsJson(IEnumerable<Streamtermin> termine, DateTime jetzt, Auftritt auftritt,
        Planungsdaten? planung = null, Func<Serie, object?>? tabellen = null, bool mitHistorie = false,
        string? eventbilderordner = null)
    {
        var wurzel = new JsonObject
        {
            ["erzeugt"] = Zeit(jetzt),
            ["kanal"] = auftritt.Kanal,
            ["webseite"] = auftritt.Webseite,
            ["termine"] = Liste(Auswahl(termine, jetzt).Select(t => Termin(t, planung))),
            ["events"] = Liste(EventAuswahl(planung, jetzt).Select(e => Event(e, eventbilderordner))),
            ["serien"] = Liste(SerienAuswahl(planung, jetzt).Select(s => SerieJson(s, tabellen))),
            ["pausen"] = Liste((planung?.Pausen ?? []).Where(p => p.Webseite && p.Bis.Date >= jetzt.Date)
                .OrderBy(p => p.Von).Select(p => new JsonObject
                {
                    ["von"] = Tag(p.Von), ["bis"] = Tag(p.Bis), ["rueckkehr"] = Tag(p.Rueckkehr), ["grund"] = p.Grund.Trim(),
                })),
            ["wochenplan"] = Liste((planung?.Wochenplaene ?? []).Where(w => w.Aktiv)
                .SelectMany(w => w.Eintraege.Where(e => !e.NurAufnahme).Select(e => (Plan: w, Eintrag: e)))
                .OrderBy(x => Wochentag(x.Eintrag.Wochentag)).ThenBy(x => x.Eintrag.Uhrzeit, StringComparer.Ordinal)
                .Select(x => new JsonObject
                {
                    ["wochentag"] = Wochentag(x.Eintrag.Wochentag),
                    ["uhrzeit"] = x.Eintrag.Uhrzeit.Trim(),
                    ["dauer"] = x.Eintrag.DauerMinuten,
                    ["format"] = x.Eintrag.Format.Trim(),
                    ["spiel"] = x.Eintrag.Spiel.Trim(),
                    ["rhythmus"] = Math.Max(x.Plan.Rhythmus, 1),
                })),
        };
        if (mitHistorie)
            wurzel["historie"] = Liste(HistorieAuswahl(planung, jetzt).Select(e =>
            {
                var o = Event(e, eventbilderordner);
                o["rueckblick"] = e.Rueckblick.Trim();
                o["bilder"] = Liste(eventbilderordner is null ? [] : Historienbilder(e, eventbilderordner).Select(b => new JsonObject
                {
                    ["datei"] = b.Pfad, ["text"] = b.Bild.Text.Trim(), ["quelle"] = b.Bild.Quelle.Trim(),
                }));
                o["links"] = Liste(e.Links.Where(l => Kalenderdatei.Link(l.Adresse).Length > 0).Select(l => new JsonObject
                {
                    ["text"] = l.Text.Trim(), ["adresse"] = Kalenderdatei.Link(l.Adresse),
                }));
                return o;
            }));
        return wurzel.ToJsonString(Optionen);
    }

    /// <summary>Steht in der Plandatei ein Termin oder Event, der schon vorbei ist? Eine unlesbare Datei zählt nicht.</summary>
    public static bool EnthaeltVergangenes(string json, DateTime jetzt)
    {
        JsonObject? wurzel;
        try { wurzel = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return false; }
        var grenze = new DateTimeOffset(DateTime.SpecifyKind(jetzt, DateTimeKind.Local));
        foreach (var liste in new[] { "termine", "events" })
            foreach (var eintrag in (wurzel?[liste] as JsonArray) ?? new JsonArray())
                if (((eintrag as JsonObject)?["ende"] as JsonValue)?.TryGetValue<string>(out var ende) == true
                    && DateTimeOffset.TryParse(ende, CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeit)
                    && zeit < grenze)
                    return true;
        return false;
    }

    /// <summary>Schreibt eine Datei der Veröffentlichung (UTF-8 ohne BOM) und legt ihren Ordner an.</summary>
    public static void Schreiben(string inhalt, string pfad)
    {
        var ordner = Path.GetDirectoryName(Path.GetFullPath(pfad));
        if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
        File.WriteAllText(pfad, inhalt, new UTF8Encoding(false));
    }

    // ---------- Ankündigung ------------------------------------------------------------

    /// <summary>
    /// Die Ankündigung eines Termins für Discord, Chat oder einen Beitrag, in der Sprache der Zuschauer:
    /// Zeit und Titel, Spiel und Strecke, wer mit dabei ist, die Beschreibung mit der Webseitenzeile,
    /// der Link und die Hashtags. Was leer ist, fällt weg.
    /// </summary>
    public static string Ankuendigung(Streamtermin t, Auftritt auftritt)
    {
        var zeilen = new List<string>();
        var wann = Sprache.ZZeit(t.Beginn, "dddd, dd.MM. · HH:mm 'Uhr'", "dddd, MMM d · h:mm tt");
        zeilen.Add("📅 " + wann + " — " + (t.Abgesagt ? Sprache.Z("Abgesagt") + ": " : string.Empty) + t.Titel.Trim());
        var spiel = string.Join(" · ", new[] { Mehrspiel.SpieleText(t).Trim(), t.Strecke.Trim() }.Where(s => s.Length > 0));
        if (spiel.Length > 0) zeilen.Add("🎮 " + spiel);
        zeilen.Add(Partner.Ankuendigungszeile(t.MitDabei));
        zeilen.Add(auftritt.MitWebseitenzeile(t.Beschreibung));
        var link = t.Link.Trim().Length > 0 ? t.Link.Trim() : auftritt.Kanal;
        if (link.Length > 0 && !zeilen.Any(z => z.Contains(link, StringComparison.OrdinalIgnoreCase)))
            zeilen.Add("👉 " + link);
        zeilen.Add(string.Join(" ", auftritt.Hashtags));
        return string.Join("\n", zeilen.Where(z => z.Trim().Length > 0));
    }

    // ---------- Bausteine --------------------------------------------------------------

    private static JsonObject Termin(Streamtermin t, Planungsdaten? planung)
    {
        var o = new JsonObject
        {
            ["kennung"] = t.Kennung,
            ["titel"] = t.Titel.Trim(),
            ["spiel"] = Mehrspiel.SpieleText(t).Trim(),
            ["strecke"] = t.Strecke.Trim(),
            ["beginn"] = Zeit(t.Beginn),
            ["ende"] = Zeit(t.Ende),
            ["abgesagt"] = t.Abgesagt,
            ["link"] = Kalenderdatei.Link(t.Link),
        };
        if (t.HatBild) o["bild"] = Bildpfad(t);
        if (SerieUndLauf(t, planung) is { } z)
            o["serie"] = new JsonObject
            {
                ["kennung"] = z.Serie.Kennung,
                ["name"] = z.Serie.Name.Trim(),
                ["nr"] = z.Lauf.Nr,
                ["anzahl"] = z.Serie.Laeufe.Count,
                // The script compares the German run name ("Rennen") and translates it itself.
                ["lauf"] = Serienart.Laufname(z.Serie.Art),
                ["strecke"] = z.Lauf.Strecke.Trim(),
                ["sonderregel"] = z.Lauf.Sonderregel.Trim(),
            };
        return o;
    }

    private static JsonObject Event(Planevent e, string? eventbilderordner)
    {
        var o = new JsonObject
        {
            ["kennung"] = e.Kennung,
            ["titel"] = e.Titel.Trim(),
            ["art"] = e.Art,
            ["artAnzeige"] = Sprache.Z(Eventart.Anzeige(e.Art)),
            ["spiel"] = e.Spiel.Trim(),
            ["beschreibung"] = e.Beschreibung.Trim(),
            ["ort"] = e.Ort.Trim(),
            ["halle"] = e.Halle.Trim(),
            ["stand"] = e.Stand.Trim(),
            ["link"] = Kalenderdatei.Link(e.Link),
            ["beginn"] = Zeit(Beginn(e)),
            ["ende"] = Zeit(Ende(e)),
            ["ganztags"] = e.Fenster.All(f => f.Ganztags),
            ["fenster"] = Liste(e.Fenster.OrderBy(f => f.Beginn).Select(f => new JsonObject
            {
                ["beginn"] = Zeit(Beginn(f)),
                ["ende"] = Zeit(Ende(f)),
                ["ganztags"] = f.Ganztags,
                ["bezeichnung"] = f.Bezeichnung.Trim(),
                ["stream"] = f.Stream,
            })),
        };
        if (eventbilderordner is not null && Eventbilder.HatKalenderbild(eventbilderordner, e))
            o["bild"] = Kalenderbildpfad(e);
        return o;
    }

    private static JsonObject SerieJson(Serie s, Func<Serie, object?>? tabellen)
    {
        var o = new JsonObject
        {
            ["kennung"] = s.Kennung,
            ["name"] = s.Name.Trim(),
            ["art"] = s.Art,
            ["artAnzeige"] = Sprache.Z(Serienart.Anzeige(s.Art)),
            ["lauf"] = Serienart.Laufname(s.Art),
            ["spiel"] = s.Spiel.Trim(),
            ["klassen"] = Liste(s.Klassen.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => JsonValue.Create(k))),
            ["ablauf"] = s.Ablauf.Trim(),
            ["reglement"] = s.Reglement.Trim(),
            ["beschreibung"] = s.Beschreibung.Trim(),
            ["link"] = Kalenderdatei.Link(s.Link),
            ["abgeschlossen"] = s.Abgeschlossen,
            ["abo"] = Kalenderdatei.SerienDateiname(s),
            ["laeufe"] = Liste(s.Laeufe.OrderBy(l => l.Nr).ThenBy(l => l.Beginn).Select(l => new JsonObject
            {
                ["nr"] = l.Nr,
                ["beginn"] = Zeit(l.Beginn),
                ["ende"] = Zeit(Laufende(s, l)),
                ["strecke"] = l.Strecke.Trim(),
                ["ort"] = l.Ort.Trim(),
                ["sonderregel"] = l.Sonderregel.Trim(),
                ["abgesagt"] = l.Abgesagt,
                ["gefahren"] = l.Ergebnis is not null,
            })),
        };
        if (tabellen?.Invoke(s) is { } t)
            o["tabellen"] = JsonSerializer.SerializeToNode(t, t.GetType(), Optionen);
        return o;
    }

    private static JsonArray Liste(IEnumerable<JsonNode?> knoten) => new(knoten.ToArray());

    /// <summary>Der Beginn eines Fensters — ein ganzer Tag beginnt um Mitternacht.</summary>
    private static DateTime Beginn(Zeitfenster f) => f.Ganztags ? f.ErsterTag : f.Beginn;

    /// <summary>Das Ende eines Fensters — ein ganzer Tag endet in seiner letzten Sekunde; ein Ende vor dem Beginn zählt als Beginn.</summary>
    private static DateTime Ende(Zeitfenster f) =>
        f.Ganztags ? f.LetzterTag.AddDays(1).AddSeconds(-1) : (f.Ende < f.Beginn ? f.Beginn : f.Ende);

    private static DateTime Beginn(Planevent e) => e.Fenster.Min(f => Beginn(f));

    private static DateTime Ende(Planevent e) => e.Fenster.Max(f => Ende(f));

    /// <summary>Mo = 1 … So = 7, wie das Element die Woche zählt.</summary>
    private static int Wochentag(DayOfWeek tag) => tag == DayOfWeek.Sunday ? 7 : (int)tag;

    /// <summary>Ortszeit mit Versatz, etwa «2026-10-02T20:00:00+02:00».</summary>
    private static string Zeit(DateTime zeit) =>
        DateTime.SpecifyKind(zeit, DateTimeKind.Local).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    private static string Tag(DateTime tag) => tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
