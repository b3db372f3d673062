/*
 * Builds race images for one series run and turns them into PNG, JPEG and short-video files.
 * Sammeln reduces the run's result rows to the shown class and finds our row. It also works out
 * the championship standings with and without this run. The resulting Siegerdaten goes to Werte
 * and Fuellen, which replace every {{name}} placeholder of an HTML template with mostly
 * HTML-encoded text. BauenAsync writes each filled page to a temp folder and has Wochenplanbild
 * shoot it to PNG, skipping templates whose data is missing. AlsJpg, ShortBauenAsync (an ffmpeg
 * process), ShortTitel and ShortBeschreibung then work from the finished images and the same
 * Siegerdaten.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>Bilder zum Rennen: das Podium, die Ergebnisliste, unser Rennen und die Meisterschaft —
/// je eine flache HTML-Seite, über den Browser zum PNG geschossen.
///
/// Die Vorlagen sind normale HTML-Seiten mit Platzhaltern der Form {{name}}; eigene liegen als Datei in einem Ordner,
/// die eingebauten Vorlagen liegen im Programm. Je Vorlage ein
/// Bild; daraus ein kurzes Video (ffmpeg).</summary>
public static class Siegerbild
{
    /// <summary>Die Kennungen der eingebauten Vorlagen.</summary>
    public const string Podium = "podium", Ergebnisliste = "ergebnis", MeinRennen = "mein-rennen",
                        Meisterschaftsbild = "meisterschaft", Story = "story";

    /// <summary>Die Länge des kurzen Videos in Sekunden.</summary>
    public const int ShortSekunden = 8;

    /// <summary>Die eingebauten Vorlagen.</summary>
    public static IReadOnlyList<Siegerbildvorlage> Eingebaute =>
    [
        new Siegerbildvorlage { Kennung = Podium, Name = Sprache.T("Podium"), Format = Wochenplanformat.Quer },
        new Siegerbildvorlage { Kennung = Ergebnisliste, Name = Sprache.T("Ergebnisliste"), Format = Wochenplanformat.Quer },
        new Siegerbildvorlage { Kennung = MeinRennen, Name = Sprache.T("Mein Rennen"), Format = Wochenplanformat.Quer },
        new Siegerbildvorlage { Kennung = Meisterschaftsbild, Name = Sprache.T("Meisterschaft"), Format = Wochenplanformat.Quer },
        new Siegerbildvorlage { Kennung = Story, Name = Sprache.T("Story 9:16"), Format = Wochenplanformat.Story },
    ];

    /// <summary>
    /// Matches {{name}} with optional whitespace inside the braces; names may hold letters, digits,
    /// underscore and dot, in any case, so "{{ P1.Name }}" captures "P1.Name". Anything with other
    /// characters, such as a hyphen, stays in the page literally.
    /// </summary>
    private static readonly Regex Feldmuster = new(@"\{\{\s*([a-z0-9_.]+)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Die Platzhalter, die in jeder Vorlage stehen können.</summary>
    public static IReadOnlyList<(string Feld, string Bedeutung)> Platzhalter() =>
    [
        ("{{serie}} {{lauf}} {{laeufe}}", Sprache.T("Serie, Nummer des Laufs, Läufe der Serie")),
        ("{{strecke}} {{datum}} {{spiel}} {{klasse}}", Sprache.T("Strecke, Datum, Spiel, gezeigte Klasse")),
        ("{{feld}}", Sprache.T("Autos in der Klasse")),
        ("{{p1.name}} {{p1.runden}} {{p1.beste}} {{p1.auto}} … {{p3.…}}", Sprache.T("Die ersten drei der Klasse")),
        ("{{wir.platz}} {{wir.start}} {{wir.gewonnen}} {{wir.plaetze}}", Sprache.T("Unser Platz, Startplatz, gewonnene Plätze (Zahl und Text)")),
        ("{{wir.fahrer}} {{wir.fahrer_zeilen}} {{wir.auto}} {{wir.name}}", Sprache.T("Unsere Fahrer (mit & oder je Zeile), Auto, Name im Ergebnis")),
        ("{{wir.runden}} {{wir.km}} {{wir.beste}} {{wir.stopps}} {{wir.kontakte}} {{wir.strafen}}", Sprache.T("Runden, Kilometer, beste Runde, Boxenstopps, Kontakte, Strafen")),
        ("{{block.ergebnis}} {{block.meisterschaft}} {{block.wir}}", Sprache.T("Fertige Zeilen: Ergebnisliste, Meisterschaft, unsere Zeile")),
        ("{{strecke_svg}}", Sprache.T("Streckenumriss (oder Zielflagge)")),
        ("{{akzent}} {{hintergrund}} {{breite}} {{hoehe}}", Sprache.T("Akzentfarbe, Hintergrund (CSS), Bildgrösse")),
        ("{{json}}", Sprache.T("Alle Daten als JavaScript (window.SIEGER)")),
    ];

    /// <summary>Braucht die Vorlage unser Auto? Dann taugt sie nur zu einem Lauf, in dem es ins Ergebnis einfloss.</summary>
    public static bool BrauchtWir(string quelle) => quelle.Contains("{{wir.", StringComparison.Ordinal);

    /// <summary>Braucht die Vorlage die Meisterschaft? Die gibt es nur, wo die Serie eine Wertung hat.</summary>
    public static bool BrauchtMeisterschaft(string quelle) => quelle.Contains("{{block.meisterschaft}}", StringComparison.Ordinal);

    /// <summary>Die Daten eines Bildes aus einem Serienlauf. Zeigt wird die Wertung der <paramref name="klasse"/>; ohne
    /// die die, in der unser Auto gefahren ist, sonst die erste der Serie.
    /// <paramref name="unserName"/> ist der zuletzt gemeldete Fahrername der Ausstrahlung; <paramref name="rennsitzung"/> hält
    /// Auto, Team und alle Fahrer fest. Das genügt, auch wenn das Rennergebnis die Namen nicht in der erhofften
    /// Schreibweise enthält.</summary>
    public static Siegerdaten Sammeln(Serie serie, Serienlauf lauf, Planungsdaten planung,
        IReadOnlyList<string> eigeneNamen, string? unserName = null, string? klasse = null,
        Lmusitzung? rennsitzung = null)
    {
        // Drops rows without a name and "dns" rows, keeps the first row per trimmed name
        // (case-insensitive), and orders by overall place with unplaced rows (place 0 or less)
        // last. Because LINQ ordering is stable, unplaced rows keep their original order.
        var alle = (lauf.Ergebnis ?? new Rennergebnis()).Zeilen
            .Where(z => z.Name.Trim().Length > 0 && z.Status != "dns")
            .GroupBy(z => z.Name.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(z => z.Platz > 0 ? z.Platz : int.MaxValue).ToList();
        // Our row is found before the class is chosen, because the class falls back to the one our
        // car drove in.
        var wirZeile = UnsereZeile(alle, eigeneNamen, unserName, rennsitzung);

        // Distinct non-empty class names in order of first appearance, compared
        // case-insensitively.
        var klassen = alle.Select(z => z.Klasse.Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Class choice: the requested class first, then our row's class, then the first entry of
        // the series' comma-separated class list that occurs in the result, else the first class
        // in the result. Example: series classes "GT3, LMP2" with only LMP2 and GT4 in the result
        // gives "LMP2". With no class in the result the choice stays empty.
        var gezeigt = (klasse ?? string.Empty).Trim();
        if (gezeigt.Length == 0) gezeigt = wirZeile?.Klasse.Trim() ?? string.Empty;
        if (gezeigt.Length == 0 && klassen.Count > 0)
            gezeigt = serie.Klassen.Split(',').Select(k => k.Trim()).FirstOrDefault(k => klassen.Contains(k, StringComparer.OrdinalIgnoreCase)) ?? klassen[0];
        // Class places are used only when the result really has more than one class; with a single
        // class the overall places already fit.
        var nurKlasse = gezeigt.Length > 0 && klassen.Count > 1;
        // A row is kept if no class was chosen, if its class matches, or if there is at most one
        // class. The rows are then renumbered 1..n, so Siegerzeile.Platz is the position in the
        // shown field, not the raw place. The start uses the class start if known. Otherwise it is
        // 0 in a class view and the overall start when there is one class. Wir is set by reference
        // against the row found earlier.
        var feld = alle.Where(z => gezeigt.Length == 0 || string.Equals(z.Klasse.Trim(), gezeigt, StringComparison.OrdinalIgnoreCase) || klassen.Count <= 1)
            .OrderBy(z => nurKlasse && z.KlassePlatz > 0 ? z.KlassePlatz : z.Platz > 0 ? z.Platz : int.MaxValue).ToList()
            .Select((z, i) => new Siegerzeile(i + 1, z.Name.Trim(), z.Team.Trim(), Rennergebnisse.Autoname(z.Fahrzeug),
                z.Runden, z.BesteRunde, z.Status, z.KlasseStartplatz > 0 ? z.KlasseStartplatz : nurKlasse ? 0 : z.Startplatz, z.Boxenstopps, z == wirZeile))
            .ToList();
        // Empty when our car drove in a class other than the one shown, since only the shown field
        // is searched.
        var wir = feld.FirstOrDefault(z => z.Wir);
        var fahrer = new List<string>();
        if (wir != null)
        {
            // All session drivers are taken only if the session's list contains our result name;
            // otherwise just the name from the result is used.
            if (rennsitzung?.AlleFahrer is { Count: > 0 } && rennsitzung.AlleFahrer.Contains(wir.Name, StringComparer.OrdinalIgnoreCase))
                fahrer.AddRange(rennsitzung.AlleFahrer);
            else
                fahrer.Add(wir.Name);
        }
        // Without a matching track, the km stay 0 and the outline stays empty, which later shows
        // the flag instead of an SVG.
        var strecke = Rennstrecken.Standard.Finden(lauf.Strecke);
        // Championship rows are marked as ours by any of our drivers or any of our own names.
        var (meisterTabelle, meisterschaft) = Meisterstand(serie, lauf, planung, gezeigt, fahrer.Concat(eigeneNamen).ToList());
        // Contacts and penalties are counted only when the session's drivers include our result
        // name; otherwise they stay null and render as "–".
        var fahrerSitzung = wir != null && rennsitzung != null && rennsitzung.AlleFahrer.Contains(wir.Name, StringComparer.OrdinalIgnoreCase);
        return new Siegerdaten
        {
            Serie = serie.Name.Trim(), Lauf = lauf.Nr,
            Laeufe = serie.Laeufe.Count(l => !l.Abgesagt),
            Strecke = lauf.Strecke.Trim().Length > 0 ? Rennergebnisse.Streckenname(lauf.Strecke.Trim()) : string.Empty,
            Datum = lauf.Beginn, Spiel = serie.Spiel.Trim(), Klasse = gezeigt, Feld = feld, Wir = wir, Fahrer = fahrer,
            Kontakte = fahrerSitzung ? rennsitzung!.Zwischenfaelle.Count(z => z.Kennung == "kontakt") : null,
            Strafen = fahrerSitzung ? rennsitzung!.Zwischenfaelle.Count(z => z.Kennung == "strafe") : null,
            StreckeKm = strecke?.Laenge ?? 0, Umriss = strecke?.Umriss ?? string.Empty,
            Meistertabelle = meisterTabelle, Meisterschaft = meisterschaft, Klassen = klassen,
        };
    }

    /// <summary>
    /// Tries in this order and returns the first hit: the last reported driver name, any own name,
    /// any driver of the race session, and finally a team name containing an own name of at least
    /// four characters. Each step scans the place-sorted list, so the best-placed match wins.
    /// </summary>
    private static Ergebniszeile? UnsereZeile(List<Ergebniszeile> alle, IReadOnlyList<string> eigeneNamen, string? unserName = null, Lmusitzung? rennsitzung = null)
    {
        // Own names are trimmed, and blank ones are dropped before any comparison.
        var namen = eigeneNamen.Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        if (!string.IsNullOrWhiteSpace(unserName))
        {
            var gemeldet = alle.FirstOrDefault(z => Nameingleich(z.Name, unserName));
            if (gemeldet != null) return gemeldet;
        }
        var betierter = alle.FirstOrDefault(z => namen.Any(n => Nameingleich(z.Name, n)));
        if (betierter != null) return betierter;
        if (rennsitzung?.AlleFahrer is { Count: > 0 } fahrer)
        {
            var genannt = alle.FirstOrDefault(z => fahrer.Any(f => Nameingleich(z.Name, f)));
            if (genannt != null) return genannt;
        }
        // The length limit keeps very short own names from matching many team names by substring.
        return alle.FirstOrDefault(z => namen.Any(n => n.Length >= 4 && z.Team.Contains(n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Equal after trimming both sides, ignoring case by ordinal comparison.
    /// </summary>
    internal static bool Nameingleich(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the table name and the rows for the shown class, or an empty name and no rows when
    /// the series has no points template or the table has no entries. Standings are computed twice,
    /// including and excluding this run, to get each entry's change in rank.
    /// </summary>
    private static (string Tabelle, List<Meisterzeile> Zeilen) Meisterstand(Serie serie, Serienlauf lauf, Planungsdaten planung, string klasse, IReadOnlyList<string> unsere)
    {
        var vorlage = Punktevorlagen.Finden(serie.Punktevorlage, planung);
        if (vorlage == null) return (string.Empty, []);
        // Bis keeps runs by their number, so "up to this run" means all runs with a number not
        // above lauf.Nr.
        var stand = Meisterschaft.Berechnen(Bis(serie, lauf.Nr, true), vorlage);
        var vorStand = Meisterschaft.Berechnen(Bis(serie, lauf.Nr, false), vorlage);
        // Prefers the table of the shown class and falls back to the overall table; with no class
        // shown, only the overall table qualifies.
        Wertungstabelle? Wertung(Meisterschaftsstand s) => s.Tabellen.FirstOrDefault(t => klasse.Length > 0 && string.Equals(t.Klasse, klasse, StringComparison.OrdinalIgnoreCase))
            ?? s.Tabellen.FirstOrDefault(t => t.Gesamt);
        var heute = Wertung(stand);
        if (heute == null || heute.Fahrer.Count == 0) return (string.Empty, []);
        var vorige = Wertung(vorStand)?.Fahrer ?? [];
        // An empty previous table means this is the first scored run, so every entry gets 0 rather
        // than being shown as new.
        var ersterLauf = vorige.Count == 0;
        var zeilen = heute.Fahrer.Select(z =>
        {
            var frueher = vorige.FirstOrDefault(v => string.Equals(v.Name, z.Name, StringComparison.OrdinalIgnoreCase));
            // Positive means the entry moved up. From rank 5 before to rank 3 now gives 5 − 3 =
            // +2. An entry absent from the previous table gets null, which Meisterblock shows as
            // "neu".
            var delta = ersterLauf ? 0 : frueher == null ? (int?)null : frueher.Rang - z.Rang;
            // An entry counts as ours when its name equals one of the names, or when its driver
            // list contains one, both case-insensitive.
            var wir = unsere.Any(n => n.Trim().Length > 0 && (string.Equals(z.Name, n.Trim(), StringComparison.OrdinalIgnoreCase)
                || z.Fahrer.Contains(n.Trim(), StringComparer.OrdinalIgnoreCase)));
            return new Meisterzeile(z.Rang, z.Name, z.Punkte, delta, wir);
        }).ToList();
        return (heute.Name, zeilen);
    }

    /// <summary>
    /// Copy of the series whose runs are limited to number ≤ nr (mit) or &lt; nr, so the
    /// championship can be computed for the state before or after a run.
    /// </summary>
    private static Serie Bis(Serie serie, int nr, bool mit) => new()
    {
        Kennung = serie.Kennung, Name = serie.Name, Art = serie.Art, Spiel = serie.Spiel, Klassen = serie.Klassen,
        Punktevorlage = serie.Punktevorlage, Teamwertung = serie.Teamwertung, Laeufe = serie.Laeufe.Where(l => mit ? l.Nr <= nr : l.Nr < nr).ToList(),
    };

    /// <summary>Eine Vorlage mit den Daten füllen; unbekannte Platzhalter bleiben leer.</summary>
    public static string Fuellen(string quelle, Siegerdaten d, Siegerbildwahl wahl, Wochenplanformat format)
    {
        // Every placeholder value is built up front, even those the template does not use.
        var w = Werte(d, wahl, format);
        // Keys are looked up in lower case; unknown placeholders become empty. Regex.Replace makes
        // a single pass, so placeholder-like text inside inserted values is not expanded again.
        return Feldmuster.Replace(quelle, m => w.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var v) ? v : string.Empty);
    }

    /// <summary>Alle Werte als Platzhalter (schon HTML-sicher eingesetzt, wo das sinnvoll ist).</summary>
    public static Dictionary<string, string> Werte(Siegerdaten d, Siegerbildwahl wahl, Wochenplanformat format)
    {
        // Image width and height come from the format and go into the page's CSS sizes.
        var (breite, hoehe) = Wochenplanbild.Masse(format);
        // An empty or malformed accent colour falls back to the default.
        var akzent = Farbe(wahl.Akzent) ?? "#8B7CF6";
        // Plain text values go through H. The blocks, the SVG, the background and the JSON are
        // markup or CSS already and are inserted as they are.
        var w = new Dictionary<string, string>
        {
            ["serie"] = H(d.Serie), ["lauf"] = d.Lauf.ToString(CultureInfo.InvariantCulture),
            ["laeufe"] = d.Laeufe.ToString(CultureInfo.InvariantCulture), ["strecke"] = H(d.Strecke),
            ["datum"] = H(Datum(d.Datum)), ["spiel"] = H(d.Spiel), ["klasse"] = H(d.Klasse),
            ["feld"] = d.Feld.Count.ToString(CultureInfo.InvariantCulture), ["akzent"] = akzent,
            ["hintergrund"] = Hintergrund(wahl.Hintergrund), ["breite"] = breite.ToString(CultureInfo.InvariantCulture),
            ["hoehe"] = hoehe.ToString(CultureInfo.InvariantCulture), ["strecke_svg"] = StreckeSvg(d.Umriss),
            ["block.ergebnis"] = Ergebnisblock(d), ["block.meisterschaft"] = Meisterblock(d), ["block.wir"] = Wirblock(d),
            ["json"] = Json(d),
        };
        // Podium fields p1..p3 come from the first three shown rows. With fewer rows the fields
        // are empty, and p{i}.leer becomes "leer", the class the built-in CSS uses to hide that
        // pillar.
        for (var i = 1; i <= 3; i++)
        {
            var z = d.Feld.ElementAtOrDefault(i - 1);
            w[$"p{i}.name"] = H(z?.Name ?? string.Empty);
            w[$"p{i}.team"] = H(z?.Team ?? string.Empty);
            w[$"p{i}.auto"] = H(z?.Auto ?? string.Empty);
            w[$"p{i}.runden"] = z == null ? string.Empty : Sprache.Z("{0} Runden", z.Runden);
            w[$"p{i}.beste"] = z == null ? string.Empty : Rundenzeit(z.Beste);
            w[$"p{i}.leer"] = z == null ? "leer" : string.Empty;
        }
        var wir = d.Wir;
        w["wir.platz"] = wir?.Platz.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // A start place of 0 or less means unknown, so the start and the gained places show "–"
        // and the places text stays empty.
        w["wir.start"] = wir == null || wir.Start <= 0 ? "–" : wir.Start.ToString(CultureInfo.InvariantCulture);
        w["wir.gewonnen"] = wir == null || wir.Start <= 0 ? "–" : Vorzeichen(d.Gewonnen);
        w["wir.plaetze"] = wir == null || wir.Start <= 0 ? string.Empty : H(Plaetze(d.Gewonnen));
        // Used as a CSS class name: "plus", "minus", or no class for zero.
        w["wir.plus"] = d.Gewonnen > 0 ? "plus" : d.Gewonnen < 0 ? "minus" : string.Empty;
        // A non-empty driver text overrides the collected drivers. It is split at '&', with parts
        // trimmed and empty ones dropped, so "A &  & B" gives two drivers.
        var fahrer = wahl.Fahrertext.Trim().Length > 0 ? wahl.Fahrertext.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() : d.Fahrer;
        w["wir.fahrer"] = H(string.Join(" & ", fahrer));
        // Each name is encoded on its own before the raw <br> markup joins them.
        w["wir.fahrer_zeilen"] = string.Join("<br>", fahrer.Select(H));
        w["wir.name"] = H(wir?.Name ?? string.Empty);
        w["wir.auto"] = H(wir?.Auto ?? string.Empty);
        w["wir.runden"] = wir?.Runden.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Zero or fewer km show as a dash.
        w["wir.km"] = d.Km <= 0 ? "–" : d.Km.ToString(CultureInfo.InvariantCulture);
        w["wir.beste"] = wir == null ? string.Empty : Rundenzeit(wir.Beste);
        w["wir.stopps"] = wir?.Stopps.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Null means the counts could not be tied to our car, as opposed to 0 counted events.
        w["wir.kontakte"] = d.Kontakte?.ToString(CultureInfo.InvariantCulture) ?? "–";
        w["wir.strafen"] = d.Strafen?.ToString(CultureInfo.InvariantCulture) ?? "–";
        return w;
    }

    /// <summary>
    /// Shows the first ten shown rows and marks the fastest lap, compared by reference with
    /// d.Schnellste. If our row is below tenth, a "…" row and our row follow.
    /// </summary>
    private static string Ergebnisblock(Siegerdaten d)
    {
        var schnellste = d.Schnellste;
        var zeilen = d.Feld.Take(10).ToList();
        var s = new StringBuilder();
        foreach (var z in zeilen) s.Append(Listenzeile(z, z == schnellste));
        // Stehen wir hinter der Zehn, kommen wir unten dazu.
        if (d.Wir is { Platz: > 10 } wir) { s.Append("<div class=\"zl leer\">…</div>"); s.Append(Listenzeile(wir, wir == schnellste)); }
        return s.ToString();
    }

    /// <summary>
    /// The laps column shows the lap count only for finishers ("ziel"); any other status shows its
    /// short code instead.
    /// </summary>
    private static string Listenzeile(Siegerzeile z, bool schnellste) =>
        $"<div class=\"zl{(z.Wir ? " wir" : string.Empty)}\"><span class=\"p\">{z.Platz}</span><span class=\"n\">{H(z.Name)}</span>" +
        $"<span class=\"r\">{(z.Status == "ziel" ? z.Runden.ToString(CultureInfo.InvariantCulture) : H(Statuskurz(z.Status)))}</span>" +
        $"<span class=\"b{(schnellste ? " fl" : string.Empty)}\">{Rundenzeit(z.Beste)}</span></div>";

    /// <summary>
    /// Shows the first ten entries. If our entry is not among them, the ninth is replaced so that
    /// our entry becomes the tenth row; only the first entry marked as ours is considered.
    /// </summary>
    private static string Meisterblock(Siegerdaten d)
    {
        if (d.Meisterschaft.Count == 0) return string.Empty;
        var zeilen = d.Meisterschaft.Take(10).ToList();
        var wir = d.Meisterschaft.FirstOrDefault(z => z.Wir);
        if (wir != null && !zeilen.Contains(wir)) { zeilen = zeilen.Take(9).ToList(); zeilen.Add(wir); }
        var s = new StringBuilder();
        foreach (var z in zeilen)
        {
            // Change to CSS class and text: +2 gives "auf" and "▲2", −3 gives "ab" and "▼3", null
            // gives "neu", and 0 gives no class and "–".
            var (klasse, text) = z.Delta is > 0 ? ("auf", "▲" + z.Delta) : z.Delta is < 0 ? ("ab", "▼" + (-z.Delta)) : (z.Delta == null ? ("neu", Sprache.Z("neu")) : ("", "–"));
            // Points use "0.#", so 12.0 shows as "12" and 12.5 as "12.5".
            s.Append($"<div class=\"zl{(z.Wir ? " wir" : string.Empty)}\"><span class=\"p\">{z.Rang}</span><span class=\"n\">{H(z.Name)}</span>" +
                $"<span class=\"d {klasse}\">{text}</span><span class=\"pk\">{z.Punkte.ToString("0.#", CultureInfo.InvariantCulture)}</span></div>");
        }
        return s.ToString();
    }

    /// <summary>
    /// Example of the result: "Wir: P4 / 20 · Start P9 · +5 Plätze · A &amp; B". It is empty when
    /// our car is not in the shown field, and the start parts appear only with a known start.
    /// </summary>
    private static string Wirblock(Siegerdaten d)
    {
        if (d.Wir is not { } wir) return string.Empty;
        var t = new List<string> { $"<b>{H(Sprache.Z("Wir:"))}</b> P{wir.Platz} / {d.Feld.Count}" };
        if (wir.Start > 0)
        {
            t.Add(H(Sprache.Z("Start P{0}", wir.Start)));
            // Zero gained places still get the "plus" class here, unlike wir.plus in Werte.
            t.Add($"<span class=\"{(d.Gewonnen >= 0 ? "plus" : "minus")}\">{H(Plaetze(d.Gewonnen))}</span>");
        }
        if (d.Fahrer.Count > 0) t.Add(H(string.Join(" & ", d.Fahrer)));
        return string.Join(" · ", t);
    }

    /// <summary>
    /// Exposes the same data to template scripts as window.SIEGER; names and field set are fixed by
    /// this anonymous object.
    /// </summary>
    private static string Json(Siegerdaten d)
    {
        var obj = new
        {
            serie = d.Serie, lauf = d.Lauf, laeufe = d.Laeufe, strecke = d.Strecke, datum = d.Datum.ToString("yyyy-MM-dd"),
            spiel = d.Spiel, klasse = d.Klasse, fahrer = d.Fahrer, kontakte = d.Kontakte, strafen = d.Strafen, km = d.Km,
            feld = d.Feld.Select(z => new { platz = z.Platz, name = z.Name, team = z.Team, auto = z.Auto, runden = z.Runden, beste = z.Beste, status = z.Status, start = z.Start, stopps = z.Stopps, wir = z.Wir }),
            meisterschaft = d.Meisterschaft.Select(z => new { rang = z.Rang, name = z.Name, punkte = z.Punkte, delta = z.Delta, wir = z.Wir }),
        };
        // JavaScriptEncoder.Default escapes HTML-sensitive characters such as <, > and &, so the
        // JSON can sit inside a script element.
        return "<script>window.SIEGER=" + JsonSerializer.Serialize(obj, new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default }) + ";</script>";
    }

    /// <summary>
    /// Null input is encoded as an empty string.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>Minuten:Sekunden fürs Bild.</summary>
    public static string Rundenzeit(double sekunden)
    {
        // No time (0 or less) shows a dash. Otherwise 95.4 s gives min = 1 and a remainder of
        // 35.4, shown as "1:35.400".
        if (sekunden <= 0) return "–";
        var min = (int)(sekunden / 60);
        return $"{min}:{(sekunden - min * 60).ToString("00.000", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Uses a typographic minus for losses and "±0" for no change.
    /// </summary>
    private static string Vorzeichen(int n) => n > 0 ? "+" + n : n < 0 ? "−" + -n : "±0";
    /// <summary>
    /// Chooses the singular wording only for exactly one place gained or lost.
    /// </summary>
    private static string Plaetze(int n) => Math.Abs(n) == 1 ? Sprache.Z("{0} Platz", Vorzeichen(n)) : Sprache.Z("{0} Plätze", Vorzeichen(n));
    private static string Statuskurz(string status) => status switch { "dnf" => "DNF", "dsq" => "DSQ", "dns" => "DNS", _ => status.ToUpperInvariant() };
    /// <summary>
    /// An unset date gives an empty string. The English audience gets "MMM d, yyyy" in the viewer
    /// culture, and everyone else gets dd.MM.yyyy.
    /// </summary>
    private static string Datum(DateTime d) => d == default ? string.Empty : Sprache.ZuschauerEnglisch ? d.ToString("MMM d, yyyy", Sprache.ZKultur) : d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Die Akzentfarbe normiert (#RRGGBB), sonst null.</summary>
    public static string? Farbe(string? f)
    {
        // Accepts only '#' followed by exactly six hex digits: "#8b7cf6" gives "#8B7CF6", while
        // "#FFF" or "8B7CF6" give null.
        var s = (f ?? string.Empty).Trim();
        return Regex.IsMatch(s, "^#[0-9a-fA-F]{6}$") ? s.ToUpperInvariant() : null;
    }

    private static string Hintergrund(string bild)
    {
        // An empty path or a missing file falls back to the built-in dark gradient.
        if (bild.Trim().Length == 0 || !File.Exists(bild))
            return "radial-gradient(ellipse at 70% 20%,#1E2140 0%,#0D1018 55%,#07090D 100%)";
        // The file becomes an absolute file URI; single quotes are escaped as %27 because the URL
        // sits inside url('…'). A dark overlay gradient is layered above the image.
        var url = new Uri(Path.GetFullPath(bild)).AbsoluteUri.Replace("'", "%27");
        return $"linear-gradient(rgba(7,9,13,.55),rgba(7,9,13,.88)),url('{url}') center/cover no-repeat,#07090D";
    }

    /// <summary>
    /// The outline is drawn in a 0..1000 viewBox scaled to its box. Its stroke width comes from the
    /// --strich variable each template sets (default 8), and an empty outline shows the chequered
    /// flag div instead.
    /// </summary>
    private static string StreckeSvg(string umriss) => umriss.Length == 0
        ? "<div class=\"flagge\"></div>"
        : $"<svg viewBox=\"0 0 1000 1000\" style=\"width:100%;height:100%\"><path d=\"{H(umriss)}\" fill=\"none\" stroke=\"currentColor\" style=\"stroke-width:var(--strich,8)\" stroke-linejoin=\"round\"/></svg>";

    // ===================================================== Vorlagen

    /// <summary>Der Quelltext einer eingebauten Vorlage.</summary>
    public static string? Quelle(string kennung) => kennung switch
    {
        Podium => Seite("v-podium", Wochenplanformat.Quer, Kopf(Sprache.Z("PODIUM") + " {{klasse}}") + @"<div class=""trk"" style=""--strich:6;opacity:.18"">{{strecke_svg}}</div>
<div class=""podest"">
  <div class=""saeule silber {{p2.leer}}""><div class=""pz"">2</div><div class=""pn"">{{p2.name}}</div><div class=""pr"">{{p2.runden}}</div></div>
  <div class=""saeule gold {{p1.leer}}""><div class=""pz"">1</div><div class=""pn"">{{p1.name}}</div><div class=""pr"">{{p1.runden}}</div></div>
  <div class=""saeule bronze {{p3.leer}}""><div class=""pz"">3</div><div class=""pn"">{{p3.name}}</div><div class=""pr"">{{p3.runden}}</div></div>
</div>
<div class=""fuss"">{{block.wir}}</div>"),
        Ergebnisliste => Seite("v-liste", Wochenplanformat.Quer,
            Kopf(Sprache.Z("ERGEBNIS") + " {{klasse}}")
            + $@"<div class=""trk rechts"" style=""--strich:8;opacity:.25"">{{{{strecke_svg}}}}</div>
<div class=""tabelle""><div class=""zl th""><span class=""p"">P</span><span class=""n"">{H(Sprache.Z("Fahrer"))}</span><span class=""r"">{H(Sprache.Z("Runden"))}</span><span class=""b"">{H(Sprache.Z("Beste"))}</span></div>{{{{block.ergebnis}}}}</div>"),
        MeinRennen => Seite("v-recap", Wochenplanformat.Quer,
            Kopf(Sprache.Z("MEIN RENNEN"))
            + $@"<div class=""trk gross"" style=""--strich:10;opacity:.12;color:#fff"">{{{{strecke_svg}}}}</div>
<div class=""gross-p""><span>P{{{{wir.platz}}}}</span><small>/ {{{{feld}}}}</small></div>
<div class=""kacheln"">
  <div class=""k""><b>P{{{{wir.start}}}} → P{{{{wir.platz}}}}</b><i>{H(Sprache.Z("Start → Ziel"))} · <span class=""{{{{wir.plus}}}}"">{{{{wir.gewonnen}}}}</span></i></div>
  <div class=""k""><b>{{{{wir.runden}}}}</b><i>{H(Sprache.Z("Runden"))} · {{{{wir.km}}}} km</i></div>
  <div class=""k""><b>{{{{wir.beste}}}}</b><i>{H(Sprache.Z("Beste Runde"))}</i></div>
  <div class=""k""><b>{{{{wir.stopps}}}}</b><i>{H(Sprache.Z("Boxenstopps"))}</i></div>
  <div class=""k""><b>{{{{wir.kontakte}}}} · {{{{wir.strafen}}}}</b><i>{H(Sprache.Z("Kontakte · Strafen"))}</i></div>
  <div class=""k""><b>{{{{wir.auto}}}}</b><i>{{{{wir.fahrer}}}}</i></div>
</div>"),
        Meisterschaftsbild => Seite("v-meister", Wochenplanformat.Quer,
            Kopf(Sprache.Z("MEISTERSCHAFT") + " · " + Sprache.Z("NACH LAUF {0}/{1}", "{{lauf}}", "{{laeufe}}"))
            + "<div class=\"tabelle mt\">{{block.meisterschaft}}</div>"),
        Story => Seite("v-story", Wochenplanformat.Story, $@"<div class=""trk story"" style=""--strich:9;opacity:.35"">{{{{strecke_svg}}}}</div>
<div class=""s-kopf"">{{{{strecke}}}}</div>
<div class=""s-datum"">{{{{datum}}}} · {{{{klasse}}}} · {{{{serie}}}}</div>
<div class=""s-sieger""><span>{H(Sprache.Z("SIEGER"))}</span><b>{{{{p1.name}}}}</b></div>
<div class=""s-p"">P{{{{wir.platz}}}}<small>/{{{{feld}}}}</small></div>
<div class=""s-wir"">{{{{wir.fahrer_zeilen}}}}</div>
<div class=""s-zeile z1"">{H(Sprache.Z("Start"))} P{{{{wir.start}}}} · <span class=""{{{{wir.plus}}}}"">{{{{wir.plaetze}}}}</span> · {{{{wir.runden}}}} {H(Sprache.Z("Runden"))}</div>
<div class=""s-zeile z2"">{H(Sprache.Z("Beste"))} {{{{wir.beste}}}} · {{{{wir.stopps}}}} {H(Sprache.Z("Stopps"))}</div>"),
        _ => null,
    };

    /// <summary>
    /// In these interpolated verbatim strings doubled braces stand for one, so {{{{serie}}}} ends
    /// up as the placeholder {{serie}} in the page.
    /// </summary>
    private static string Kopf(string titel) => $@"<div class=""kopf""><span class=""marke"">{{{{serie}}}} · {H(Sprache.Z("LAUF"))} {{{{lauf}}}}</span><span class=""datum"">{{{{datum}}}} · {{{{strecke}}}} · {{{{spiel}}}}</span></div>"
        + $@"<div class=""titel"">{titel}</div>";

    /// <summary>
    /// Wraps a template body in a full page with the base style. The art class selects
    /// template-specific rules, and the json placeholder sits after the image div so the data
    /// script loads last.
    /// </summary>
    private static string Seite(string art, Wochenplanformat format, string inhalt) => $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8"">
<!-- Siegerbild der Sendezentrale. Platzhalter siehe Hilfe «Siegerbilder»; der Platzhalter json liefert alle Daten als window.SIEGER. -->
<style>
{Grundstil}
</style></head>
<body><div class=""bild {art}"">
{inhalt}
</div>{{{{json}}}}</body></html>";

    /// <summary>
    /// Inserted without interpolation, so its {{akzent}}, {{breite}}, {{hoehe}} and {{hintergrund}}
    /// stay placeholders that Fuellen fills. The page, the body and .bild all take the image size
    /// so that nothing outside the image is rendered.
    /// </summary>
    private const string Grundstil = @":root{--akzent:{{akzent}}}
*{box-sizing:border-box;margin:0;padding:0}
html,body{width:{{breite}}px;height:{{hoehe}}px;overflow:hidden;background:#07090D}
.bild{position:relative;width:{{breite}}px;height:{{hoehe}}px;overflow:hidden;font-family:""Segoe UI Variable Display"",""Segoe UI"",Arial,sans-serif;color:#fff;background:{{hintergrund}}}
.trk{position:absolute;width:900px;height:900px;left:510px;top:120px;color:var(--akzent)}
.trk.rechts{left:1150px;top:150px;width:820px;height:820px}
.trk.gross{left:900px;top:60px;width:1100px;height:1100px}
.trk.story{left:90px;top:300px;width:900px;height:860px}
.flagge{width:100%;height:100%;background:repeating-conic-gradient(#fff 0 25%,transparent 0 50%) 0 0/120px 120px;transform:rotate(-14deg) skewX(-8deg);-webkit-mask-image:radial-gradient(ellipse at 60% 50%,#000 10%,transparent 70%);mask-image:radial-gradient(ellipse at 60% 50%,#000 10%,transparent 70%)}
.kopf{position:absolute;left:90px;top:70px;right:90px;display:flex;justify-content:space-between;gap:40px;font-size:30px;letter-spacing:.12em;color:#A9B1C2;text-transform:uppercase;white-space:nowrap}
.kopf .marke{color:var(--akzent);font-weight:700;overflow:hidden;text-overflow:ellipsis}
.titel{position:absolute;left:90px;top:120px;right:90px;font-size:96px;font-weight:800;letter-spacing:.02em;text-transform:uppercase;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.fuss{position:absolute;left:90px;right:90px;bottom:70px;font-size:40px;color:#C9D1DC;border-top:2px solid #2A3142;padding-top:26px}
.fuss:empty{display:none}
.plus{color:#5BD68A;font-weight:700}.minus{color:#F07178;font-weight:700}
.podest{position:absolute;left:330px;right:330px;bottom:200px;display:flex;align-items:flex-end;gap:30px}
.saeule{flex:1;background:linear-gradient(#1B2133,#121624);border-radius:14px 14px 0 0;display:flex;flex-direction:column;align-items:center;padding:30px 16px 0}
.saeule.gold{height:400px;border-top:6px solid #F2C14E}.saeule.gold .pz{color:#F2C14E}
.saeule.silber{height:300px;border-top:6px solid #C9D1DC}.saeule.silber .pz{color:#C9D1DC}
.saeule.bronze{height:240px;border-top:6px solid #D08B4F}.saeule.bronze .pz{color:#D08B4F}
.saeule.leer{visibility:hidden}
.pz{font-size:110px;font-weight:900;line-height:1}
.pn{font-size:44px;font-weight:700;margin-top:14px;text-align:center;line-height:1.1}
.pr{font-size:28px;color:#8A94A6;margin-top:6px}
.tabelle{position:absolute;left:90px;top:270px;width:1040px;font-size:34px}
.tabelle.mt{width:1300px}
.zl{display:flex;align-items:center;height:56px;border-bottom:1px solid #1F2534;padding:0 18px}
.zl.th{color:#8A94A6;font-size:26px;letter-spacing:.1em;height:44px;text-transform:uppercase}
.zl.leer{color:#55607A;justify-content:center;height:34px;border:0}
.zl.wir{background:color-mix(in srgb,var(--akzent) 22%,transparent);border-left:8px solid var(--akzent);padding-left:10px;font-weight:700}
.zl .p{width:80px;font-weight:800;color:#A9B1C2}
.zl .n{flex:1;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.zl .r{width:150px;text-align:right;color:#A9B1C2}
.zl .b{width:230px;text-align:right;font-variant-numeric:tabular-nums}
.zl .b.fl{color:#C77DFF;font-weight:800}
.zl .d{width:120px;text-align:center;font-size:28px;color:#8A94A6}
.zl .d.auf{color:#5BD68A}.zl .d.ab{color:#F07178}.zl .d.neu{color:#F2C14E}
.zl .pk{width:140px;text-align:right;font-weight:800;font-size:40px}
.gross-p{position:absolute;left:90px;top:250px;font-size:300px;font-weight:900;line-height:1;letter-spacing:-.02em}
.gross-p small{font-size:90px;color:#8A94A6;margin-left:14px;font-weight:700}
.kacheln{position:absolute;left:90px;right:90px;bottom:80px;display:grid;grid-template-columns:repeat(3,1fr);gap:22px}
.k{background:rgba(20,24,36,.85);border:1px solid #2A3142;border-radius:14px;padding:22px 28px;min-width:0}
.k b{display:block;font-size:52px;font-weight:800;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.k i{display:block;font-style:normal;font-size:28px;color:#8A94A6;margin-top:4px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.s-kopf{position:absolute;left:90px;right:90px;top:140px;font-size:96px;font-weight:900;text-transform:uppercase;line-height:1.05}
.s-datum{position:absolute;left:90px;right:90px;top:270px;font-size:36px;color:#A9B1C2;letter-spacing:.06em}
.s-sieger{position:absolute;left:90px;right:90px;top:1180px;border-top:3px solid #F2C14E;padding-top:24px}
.s-sieger span{display:block;color:#F2C14E;font-size:34px;letter-spacing:.15em;font-weight:700}
.s-sieger b{font-size:70px}
.s-p{position:absolute;left:90px;top:1380px;font-size:220px;font-weight:900;line-height:1}
.s-p small{font-size:80px;color:#8A94A6}
.s-wir{position:absolute;left:600px;right:90px;top:1420px;font-size:40px;color:#C9D1DC;line-height:1.35}
.s-zeile{position:absolute;left:90px;right:90px;font-size:44px;color:#C9D1DC}
.s-zeile.z1{top:1660px}.s-zeile.z2{top:1740px}";

    /// <summary>Der Quelltext einer Vorlage gleich welcher Art.</summary>
    public static string? QuelleVon(Siegerbildvorlage v, string ordner) => v.Eingebaut
        ? Quelle(v.Kennung) : File.Exists(Path.Combine(ordner, v.Datei)) ? File.ReadAllText(Path.Combine(ordner, v.Datei)) : null;

    /// <summary>Alle gewählten Bilder eines Laufs; Ziel ist der Ordner des Laufs. Eine Vorlage, die unser Auto braucht,
    /// das im Lauf nicht im Ergebnis steht, wird ausgelassen — statt leerer Kästchen.</summary>
    public static async Task<List<Siegerbildergebnis>> BauenAsync(Siegerdaten d,
        IEnumerable<Siegerbildvorlage> vorlagen, Siegerbildwahl wahl, string vorlagenordner, string zielordner,
        CancellationToken abbruch = default)
    {
        // Pages are written to one shared temp folder and named by template id, so each build
        // overwrites the page from the previous one.
        var liste = new List<Siegerbildergebnis>();
        var arbeit = Path.Combine(Path.GetTempPath(), "Sendezentrale", "siegerbild");
        Directory.CreateDirectory(arbeit);
        Directory.CreateDirectory(zielordner);
        // Counts every template, skipped ones too, so file numbers follow template order and may
        // have gaps.
        var nr = 0;
        foreach (var v in vorlagen)
        {
            // Cancellation is checked before each template; a template already being shot is left
            // to the token passed on.
            abbruch.ThrowIfCancellationRequested();
            nr++;
            var quelle = QuelleVon(v, vorlagenordner);
            // Skipped templates still get an entry with no path and a message, so the result list
            // has one entry per template.
            if (quelle == null)
            {
                liste.Add(new Siegerbildergebnis(v, null, Sprache.T("Die Datei der Vorlage fehlt.")));
                continue;
            }
            // Templates needing our car or the championship are skipped when that data is missing,
            // instead of rendering empty fields.
            if (d.Wir == null && BrauchtWir(quelle))
            {
                liste.Add(new Siegerbildergebnis(v, null, Sprache.T("Unser Auto steht nicht im Ergebnis.")));
                continue;
            }
            if (d.Meisterschaft.Count == 0 && BrauchtMeisterschaft(quelle))
            {
                liste.Add(new Siegerbildergebnis(v, null, Sprache.T("Die Serie hat keine Wertung.")));
                continue;
            }
            var seite = Path.Combine(arbeit, v.Kennung + ".html");
            // Written as UTF-8, which matches the charset declared in the built-in pages.
            await File.WriteAllTextAsync(seite, Fuellen(quelle, d, wahl, v.Format), Encoding.UTF8, abbruch);
            // Example name: "3 Mein Rennen.png"; Dateiname removes characters not allowed in file
            // names.
            var ziel = Path.Combine(zielordner, $"{nr} {Dateiname(v.Name)}.png");
            var (breite, hoehe) = Wochenplanbild.Masse(v.Format);
            // A null return means the PNG was written; anything else is the error text stored for
            // that template.
            var fehler = await Wochenplanbild.AblichtenAsync(seite, breite, hoehe, ziel, abbruch);
            liste.Add(fehler == null ? new Siegerbildergebnis(v, ziel, null) : new Siegerbildergebnis(v, null, fehler));
        }
        return liste;
    }

    /// <summary>Das PNG als JPEG ablegen.
    /// Ein JPEG hat keine Transparenz, deshalb wird ein dunkler Grund darunter gemalt.
    /// Gibt true, wenn gerade eine Datei entstanden ist, false, wenn die JPEG schon da und neuer ist als das PNG.</summary>
    public static bool AlsJpg(string png, string jpg)
    {
        // Returns without work when the JPEG exists and is not older than the PNG.
        if (File.Exists(jpg) && File.GetLastWriteTimeUtc(jpg) >= File.GetLastWriteTimeUtc(png)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(jpg))!);
        using var bild = new Bitmap(png);
        // A 24-bit target has no alpha channel; clearing it first with the pages' dark background
        // colour keeps transparent PNG areas dark.
        using var nachBild = new Bitmap(bild.Width, bild.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(nachBild))
        {
            g.Clear(Color.FromArgb(7, 9, 13));
            g.DrawImage(bild, 0, 0, bild.Width, bild.Height);
        }
        // Throws if the system offers no JPEG encoder.
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parameter = new EncoderParameters(1);
        parameter.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
        // Saved under a temporary name and then moved over the target, so an existing JPEG is
        // replaced only once the new one is complete.
        var zwischen = jpg + ".neu";
        nachBild.Save(zwischen, encoder, parameter);
        File.Move(zwischen, jpg, overwrite: true);
        return true;
    }

    /// <summary>Das Bild als kurzes Video (1080 × 1920): sanftes Hineinzoomen, mit stiller Tonspur.
    /// Die Argumente als Text, damit ein Test sie prüfen kann.</summary>
    public static string ShortArgumente(string bild, string ziel, int sekunden = 8)
    {
        // Length is clamped to 3..60 seconds at 30 fps, so the default 8 s gives 240 frames.
        var s = Math.Clamp(sekunden, 3, 60);
        var frames = s * 30;
        // The image is first upscaled to 2160×3840 so that zoompan's centred crop keeps detail at
        // the 1080×1920 output. Zoom grows by 0.0002 per frame up to 1.05, so 240 frames reach
        // about 1.048. A silent stereo 48 kHz track is added, and -t with -shortest ends both
        // streams at the set length.
        return
            "-y -hide_banner -loglevel error " +
            $"-i \"{bild}\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 " +
            $"-vf \"scale=2160:3840:flags=lanczos,zoompan=z='min(zoom+0.0002,1.05)':d={frames}:x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)':" +
            $"s=1080x1920:fps=30,format=yuv420p\" " +
            $"-t {s} -c:v libx264 -preset veryfast -crf 18 " +
            "-c:a aac -b:a 128k -shortest -movflags +faststart " +
            "\"" + ziel + "\"";
    }

    /// <summary>Das Video bauen; wirft mit den ersten Zeichen des ffmpeg-Fehlers.</summary>
    public static async Task ShortBauenAsync(string ffmpeg, string bild, string ziel,
        CancellationToken abbruch = default)
    {
        // The source image must exist before ffmpeg is started.
        if (!File.Exists(bild)) throw new FileNotFoundException(Sprache.T("Das Story-Bild fehlt."), bild);
        // Removes an old target, so the existence check after the run proves a new file. A file
        // that cannot be deleted is ignored here.
        try { File.Delete(ziel); } catch (IOException) { }
        var info = new ProcessStartInfo(ffmpeg, ShortArgumente(bild, ziel)) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true };
        using var prozess = Process.Start(info) ?? throw new InvalidOperationException(Sprache.T("ffmpeg liess sich nicht starten."));
        // Both output streams are read while waiting, so a full pipe cannot stall ffmpeg before it
        // exits.
        var fehler = prozess.StandardError.ReadToEndAsync(abbruch);
        _ = prozess.StandardOutput.ReadToEndAsync(abbruch);
        await prozess.WaitForExitAsync(abbruch);
        // Treats a run as failed when ffmpeg returns non-zero or when no video file exists
        // afterwards.
        if (prozess.ExitCode != 0 || !File.Exists(ziel))
        {
            var f = (await fehler).Trim();
            // The message carries at most the first 300 characters of ffmpeg's error output, or
            // the exit code when there is none.
            throw new InvalidOperationException("ffmpeg: " + (f.Length > 0 ? (f.Length > 300 ? f[..300] : f) : Sprache.T("Rückgabe {0}", prozess.ExitCode)));
        }
    }

    // ===================================================== Texte

    /// <summary>Ein Dateiname aus der Überschrift (ohne Ungültiges).</summary>
    public static string Dateiname(string name)
    {
        // Invalid characters become '_'. Surrounding spaces and trailing dots are removed, an
        // empty result becomes "Bild", and longer names are cut to 90 characters and trimmed
        // again.
        var ungueltig = Path.GetInvalidFileNameChars();
        var s = new string((name ?? string.Empty).Select(c => ungueltig.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length == 0 ? "Bild" : (s.Length <= 90 ? s : s[..90].Trim());
    }

    /// <summary>Für YouTube Shorts: Überschrift aus Serie, Lauf, Strecke und unserem Platz, mit #Shorts
    /// (höchstens hundert Zeichen).</summary>
    public static string ShortTitel(Siegerdaten d, string laufname)
    {
        // An empty run label leaves just the number, and empty parts are left out of the join.
        var teile = new List<string> { d.Serie, $"{laufname} {d.Lauf}".Trim() };
        if (d.Strecke.Length > 0) teile.Add(d.Strecke);
        var t = string.Join(" · ", teile.Where(x => x.Length > 0));
        // Appends our place in the shown field, e.g. " — P4/20".
        if (d.Wir != null) t += $" — P{d.Wir.Platz}/{d.Feld.Count}";
        const string schluss = " #Shorts";
        // The " #Shorts" suffix has 8 characters, so the text may have 92. Longer text is cut to
        // 91 characters plus "…", giving at most 100 in total.
        if (t.Length > 100 - schluss.Length) t = t[..(100 - schluss.Length - 1)].TrimEnd() + "…";
        return t + schluss;
    }

    /// <summary>Die YouTube-Beschreibung aus den Rennergebnissen und dem Auftritt.</summary>
    public static string ShortBeschreibung(Siegerdaten d, string laufname, Auftritt auftritt)
    {
        var zeilen = new List<string>();
        // First line: series, run, track, date and game, leaving out the empty ones.
        zeilen.Add("🏁 " + string.Join(" · ", new[] { d.Serie, $"{laufname} {d.Lauf}".Trim(), d.Strecke, Datum(d.Datum), d.Spiel }.Where(t => t.Length > 0)));
        // The winner is the first shown row. With no class, the doubled space left in the text is
        // collapsed.
        if (d.Feld.FirstOrDefault() is { } sie) zeilen.Add(Sprache.Z("🏆 Sieger {0}: {1}", d.Klasse, sie.Name).Replace("  ", " "));
        if (d.Wir is { } wir)
        {
            var wirText = $"P{wir.Platz}/{d.Feld.Count}";
            if (wir.Start > 0) wirText += " · " + Sprache.Z("Start P{0}", wir.Start) + " · " + Plaetze(d.Gewonnen);
            if (d.Fahrer.Count > 0) wirText += " · " + string.Join(" & ", d.Fahrer);
            zeilen.Add(wirText);
        }
        if (auftritt.Webseitenzeile.Length > 0) zeilen.Add(auftritt.Webseitenzeile);
        if (auftritt.Kanal.Length > 0) zeilen.Add(Sprache.Z("Live dabei sein: {0}", auftritt.Kanal));
        // The fixed tags come first, and the template's hashtags follow with case-insensitive
        // duplicates removed.
        zeilen.Add(string.Join(' ', new[] { "#Shorts", "#SimRacing" }.Concat(auftritt.Hashtags).Distinct(StringComparer.OrdinalIgnoreCase)));
        // Blank lines separate the parts of the description.
        return string.Join("\n\n", zeilen);
    }

    /// <summary>Der Unterordner eines Laufs: Datum, Serie, Lauf und Strecke.</summary>
    public static string Laufordner(Siegerdaten d) =>
        Dateiname($"{d.Datum:yyyy-MM-dd} {d.Serie} – {Sprache.T("Lauf")} {d.Lauf} {d.Strecke}".Trim());
}
