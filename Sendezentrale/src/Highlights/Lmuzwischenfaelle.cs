using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Liest gespeicherte LMU-Sitzungsergebnisse und macht daraus Marken für die Zwischenfälle
/// des eigenen Wagens: Berührungen mit anderen Wagen oder der Mauer, Strafen und Vermerke
/// zur Streckengrenze, dazu Ablesungen von Runde und Platz.
/// </summary>
public static partial class Lmuzwischenfaelle
{
    /// <summary>Vorsilbe der Quelle, an der LMU-Marken zu erkennen sind.</summary>
    public const string Quellzeichen = "LMU · ";

    /// <summary>
    /// Vorgabe für die Mindeststärke einer Berührung; leichtere Kontakte werden übergangen.
    /// </summary>
    public const int StaerkeVorgabe = 200;

    /// <summary>
    /// Time window in seconds within which two reports count as the same event. It is used for
    /// merging contacts and for dropping repeated track-limit entries.
    /// </summary>
    private const double Gleichzeitig = 1d;

    /// <summary>Ob die Marke aus den LMU-Ergebnissen stammt.</summary>
    public static bool IstLmuMarke(Kampfmoment m)
        => m.Quelle.StartsWith(Quellzeichen, StringComparison.Ordinal);

    // ─── LMU-JSON: Ergebnisdateien wählen und einlesen ───────────────────────

    /// <summary>
    /// Ergebnisdateien, die in den Aufnahmezeitraum fallen: geschrieben vor dem Ende der
    /// Aufnahme, und die Sitzung (laut Dateiname, sonst laut Dateizeit) nach ihrem Beginn.
    /// </summary>
    public static List<Ergebnisdatei> ZurAufnahme(IEnumerable<Ergebnisdatei> dateien, DateTime aufnahmeBeginn, double dauerSekunden)
    {
        // A negative duration counts as zero, so the end equals the recording start.
        var ende = aufnahmeBeginn.AddSeconds(Math.Max(0, dauerSekunden));
        return dateien
            .Where(d => d.Zeit < ende)
            .Where(d =>
            {
                // The session start comes from the file name if that parses, else from the file
                // time. It must lie strictly after the recording start, while the file must be
                // written before its end.
                var sitzung = LmuErgebnisse.Dateiname(Path.GetFileName(d.Pfad))?.Zeit ?? d.Zeit;
                return sitzung > aufnahmeBeginn;
            })
            .OrderBy(d => d.Zeit)
            .ToList();
    }

    /// <summary>
    /// Liest eine Ergebnisdatei und liefert je Sitzung die Zwischenfälle und Runden des Wagens,
    /// in dem einer der gesuchten Namen fährt.
    /// </summary>
    public static List<Lmusitzung> Lesen(string pfad, IReadOnlyList<string> namen, int mindestStaerke)
        => LesenText(File.ReadAllText(pfad), namen, mindestStaerke, pfad);

    /// <summary>
    /// Liest den Ergebnistext. Der Sitzungsbeginn kommt aus dem DateTime der Sitzung, sonst aus
    /// dem DateTime der Ergebnisse, sonst aus dem Dateinamen; Sitzungen ohne Beginn entfallen.
    /// </summary>
    public static List<Lmusitzung> LesenText(string xml, IReadOnlyList<string> namen, int mindestStaerke, string datei = "")
    {
        var doc = LmuErgebnisse.Laden(xml);
        // The results may sit under a RaceResults element or directly at the root.
        var wurzel = doc.Root?.Element("RaceResults") ?? doc.Root;
        var ausgabe = new List<Lmusitzung>();
        if (wurzel is null) return ausgabe;

        // Only child elements that contain drivers are treated as sessions.
        foreach (var auto in wurzel.Elements().Where(e => e.Elements("Driver").Any()))
        {
            var art = Sitzungsart(auto.Name.LocalName);
            if (art.Length == 0) continue;
            var beginn = Unixzeit((string?)auto.Element("DateTime"))
                ?? Unixzeit((string?)wurzel.Element("DateTime"))
                ?? LmuErgebnisse.Dateiname(Path.GetFileName(datei))?.Zeit;
            if (beginn is null) continue;

            // The first driver of the car with any matching name or swap name is taken. The
            // session is still added with empty lists if none matches.
            var ichAuto = auto.Elements("Driver")
                .FirstOrDefault(d => Fahrernamen(d).Any(n => namen.Contains(n, StringComparer.OrdinalIgnoreCase)));
            // First cannot throw here, because the same predicate just matched this driver.
            var finfo = ichAuto is null ? string.Empty : Fahrernamen(ichAuto)
                .First(n => namen.Contains(n, StringComparer.OrdinalIgnoreCase));
            var rennen = art == "rennen";
            ausgabe.Add(new Lmusitzung
            {
                Datei = datei,
                Sitzung = art,
                Beginn = beginn.Value,
                Fahrer = finfo,
                AlleFahrer = ichAuto is null ? new() : Fahrernamen(ichAuto),
                Zwischenfaelle = ichAuto is null ? new() : Zwischenfaelle(auto.Element("Stream"), Fahrernamen(ichAuto), mindestStaerke),
                Runden = ichAuto is null ? new() : Runden(ichAuto),
                Startplatz = rennen && ichAuto is not null
                             && int.TryParse((string?)ichAuto.Element("GridPos"), NumberStyles.Integer,
                                             CultureInfo.InvariantCulture, out var startplatz)
                    ? startplatz : 0,
                Gesamtrunden = rennen
                    ? auto.Elements("Driver").Select(d => d.Elements("Lap").Count()).DefaultIfEmpty(0).Max()
                    : 0,
            });
        }
        return ausgabe;
    }

    /// <summary>
    /// Swap entries come before Name, so a matching swap name is reported ahead of the main name.
    /// Blank names are dropped, and duplicates differing only in case keep the first spelling.
    /// </summary>
    private static List<string> Fahrernamen(XElement auto)
        => auto.Elements("Swap").Select(s => s.Value.Trim())
            .Append(((string?)auto.Element("Name") ?? string.Empty).Trim())
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Laps missing "num" or "et" are dropped. A missing position becomes 0, and unreadable element
    /// text becomes 0 seconds.
    /// </summary>
    private static List<Lmurunde> Runden(XElement auto)
        => auto.Elements("Lap")
            .Select(l => (Runde: Zahl(l, "num"), Zeit: Zahl(l, "et"), Platz: Zahl(l, "p"),
                          Sekunden: double.TryParse(l.Value.Trim(), NumberStyles.Float,
                              CultureInfo.InvariantCulture, out var s) ? s : 0d))
            .Where(l => l.Runde is not null && l.Zeit is not null)
            .Select(l => new Lmurunde((int)l.Runde!.Value, l.Zeit!.Value, (int)(l.Platz ?? 0), l.Sekunden))
            .OrderBy(l => l.Beginn).ToList();

    /// <summary>
    /// Vermerke zu den eigenen Fahrernamen. Berührungen mit demselben Gegner, die innerhalb
    /// einer Sekunde gemeldet werden (von beiden Seiten oder mehrfach), werden zu einer
    /// zusammengeführt; unter <paramref name="mindestStaerke"/> bleiben sie draußen. Dazu kommen
    /// Strafen und Vermerke zur Streckengrenze außer „No Further Action".
    /// </summary>
    private static List<Zwischenfall> Zwischenfaelle(XElement? protokoll, IReadOnlyList<string> eigene, int mindestStaerke)
    {
        var sammlung = new List<Zwischenfall>();
        if (protokoll is null) return sammlung;
        bool eigener(string? name) => name is not null && eigene.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

        var kontakte = new List<(double Zeit, string Mit, string Spitz, double Staerke)>();
        foreach (var vermerk in protokoll.Elements("Incident"))
        {
            var zeit = Zahl(vermerk, "et");
            if (zeit is not { } zeitmarke) continue;
            var treffer = Meldung().Match(vermerk.Value.Trim());
            if (!treffer.Success || !double.TryParse(treffer.Groups["staerke"].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var staerke)) continue;
            var wer = treffer.Groups["wer"].Value.Trim();
            var andererWagen = treffer.Groups["fahrzeug"].Success;
            var ziel = treffer.Groups["mit"].Value.Trim();
            // The other car's trailing "(n)" is removed, so "X(12)" becomes "X". That lets it
            // match the own names and the merge key. The reporter name in "wer" already stops
            // before its "(n)".
            var gegner = andererWagen ? Nummer().Replace(ziel, string.Empty).Trim() : ziel;
            string mit, spitz;
            // If the own driver reports, the key is the opponent, and a target of "Immovable"
            // without "another vehicle" counts as a wall hit. If another driver reports hitting
            // us, the key is that reporter. All other contacts are skipped.
            if (eigener(wer)) { mit = gegner;
                spitz = !andererWagen && ziel.Equals("Immovable", StringComparison.OrdinalIgnoreCase)
                    ? Sprache.T("Einschlag in die Mauer") : Sprache.T("Berührung mit {0}", gegner); }
            else if (andererWagen && eigener(gegner)) { mit = wer; spitz = Sprache.T("Berührung mit {0}", wer); }
            else continue;
            // Reports for the same opponent merge when they fall within one second of the stored
            // time, which is the earliest time merged so far. The merged entry keeps that earliest
            // time and the higher strength, and the text of the first report. Example: reports at
            // 10.0, 10.8 and 11.5 give 10.0 and 11.5, because 11.5 is 1.5 s from the stored 10.0.
            var treffer2 = kontakte.FindIndex(b => b.Mit.Equals(mit, StringComparison.OrdinalIgnoreCase)
                                                   && Math.Abs(b.Zeit - zeitmarke) < Gleichzeitig);
            if (treffer2 >= 0)
            {
                var b = kontakte[treffer2];
                kontakte[treffer2] = b with { Zeit = Math.Min(b.Zeit, zeitmarke), Staerke = Math.Max(b.Staerke, staerke) };
            }
            else kontakte.Add((zeitmarke, mit, spitz, staerke));
        }
        // The strength threshold is applied only after merging. A weak report merged with a strong
        // one counts at the strong value.
        sammlung.AddRange(kontakte.Where(b => b.Staerke >= mindestStaerke)
            .Select(b => new Zwischenfall(b.Zeit, "kontakt", b.Spitz, Math.Round(b.Staerke))));

        foreach (var strafe in protokoll.Elements("Penalty"))
            if (eigener((string?)strafe.Attribute("Driver"))
                && Zahl(strafe, "et") is { } ds)
            {
                var art = ((string?)strafe.Attribute("Penalty") ?? string.Empty).Trim();
                if (art.Equals("Time", StringComparison.OrdinalIgnoreCase))
                    art = Sprache.T("+{0} s", ((string?)strafe.Attribute("Time") ?? "?").Trim());
                var grund = ((string?)strafe.Attribute("Reason") ?? string.Empty).Trim();
                sammlung.Add(new Zwischenfall(ds, "strafe",
                    grund.Length > 0 ? Sprache.T("Strafe {0} ({1})", art, grund) : Sprache.T("Strafe {0}", art), 0));
            }

        foreach (var grenze in protokoll.Elements("TrackLimits"))
            if (eigener((string?)grenze.Attribute("Driver")) && Zahl(grenze, "et") is { } zeit)
            {
                var art = grenze.Value.Trim();
                // Empty entries and "No Further Action" never become marks.
                if (art.Length == 0 || art.Equals("No Further Action", StringComparison.OrdinalIgnoreCase)) continue;
                // Mehrfache Vermerke desselben Abflugs zählen nur einmal.
                if (sammlung.Any(f => f.Kennung == "abflug" && Math.Abs(f.Sitzungszeit - zeit) < Gleichzeitig)) continue;
                sammlung.Add(new Zwischenfall(zeit, "abflug",
                    art.Equals("Warning", StringComparison.OrdinalIgnoreCase)
                        ? Sprache.T("Streckengrenze: Verwarnung") : Sprache.T("Streckengrenze: {0}", art), 0));
            }
        // Contacts, penalties and track-limit entries are collected separately, so they are sorted
        // together here.
        return sammlung.OrderBy(f => f.Sitzungszeit).ToList();
    }

    /// <summary>
    /// Macht aus den Zwischenfällen Marken auf der Zeitlinie der Aufnahme: die Sitzungszeit wird
    /// um den Abstand des Sitzungsbeginns zum Aufnahmebeginn und den Versatz verschoben; Marken
    /// außerhalb der Aufnahme entfallen.
    /// </summary>
    public static List<Kampfmoment> Marken(
        IEnumerable<Lmusitzung> sitzungen,
        DateTime aufnahmeBeginn,
        double dauer,
        double versatz = 0)
    {
        var marken = new List<Kampfmoment>();
        foreach (var sitzung in sitzungen)
        {
            // Example: a session starting 90 s after the recording, with an offset of -2 and an
            // incident at session time 30.04, gives 118.04, which rounds to 118.0.
            var abstand = (sitzung.Beginn - aufnahmeBeginn).TotalSeconds + versatz;
            foreach (var fall in sitzung.Zwischenfaelle)
            {
                var sekunde = Math.Round(abstand + fall.Sitzungszeit, 1);
                // A duration of 0 or less means no upper bound. Marks before the recording are
                // always dropped.
                if (sekunde < 0 || dauer > 0 && sekunde > dauer) continue;
                marken.Add(new Kampfmoment
                {
                    Sekunde = sekunde,
                    Art = Momentart.Ereignis,
                    Ereignis = fall.Kennung,
                    Sicherheit = 100,
                    // Ein Abflug über die Streckengrenze wird nicht von vornherein genommen.
                    Genommen = fall.Kennung != "abflug",
                    Signal = "lmu",
                    Quelle = Quellzeichen + Sitzungsname(sitzung.Sitzung) + " · " + fall.Text
                        + (fall.Staerke > 0 ? $" ({fall.Staerke:0})" : string.Empty),
                });
            }
        }
        return marken.OrderBy(m => m.Sekunde).ToList();
    }

    // ─── LMU-Ablesungen: Runde und Platz ─────────────────────────────────────

    /// <summary>
    /// Ablesungen von Runde und Platz des eigenen Wagens auf der Zeitlinie der Aufnahme.
    /// </summary>
    public static List<Ablesung> Ablesungen(
        IEnumerable<Lmusitzung> sitzungen,
        DateTime aufnahmeBeginn,
        double dauer,
        double versatz = 0)
    {
        var roh = new List<Ablesung>();
        foreach (var s in sitzungen.OrderBy(s => s.Beginn))
        {
            if (s.Runden.Count == 0) continue;
            var abstand = (s.Beginn - aufnahmeBeginn).TotalSeconds + versatz;

            void Lege(string kennung, double sitzungszeit, int wert, int gesamt)
            {
                // Non-positive values are dropped. Lap numbers above the known total are dropped
                // too, and a total of 0 means unknown.
                if (wert <= 0 || (gesamt > 0 && wert > gesamt)) return;
                roh.Add(new Ablesung
                {
                    Kennung = kennung,
                    Sekunde = Math.Round(abstand + sitzungszeit, 1),
                    Wert = wert,
                    Gesamt = gesamt,
                    Bilder = 100,
                });
            }

            // Der Startplatz gilt ab einer Sekunde vor der ersten Runde; der Platz einer Runde
            // gilt ab ihrem Ende.
            if (s.Startplatz > 0) Lege("lmu-platz", Math.Max(0, s.Runden[0].Beginn - 1), s.Startplatz, 0);
            for (var k = 0; k < s.Runden.Count; k++)
            {
                var runde = s.Runden[k];
                Lege("lmu-runde", runde.Beginn, runde.Nummer, s.Gesamtrunden);
                // A lap's position applies from its end, which is the start of the next lap. The
                // last lap uses its own duration, and if that is not positive, it yields no
                // position reading.
                var ende = k + 1 < s.Runden.Count ? s.Runden[k + 1].Beginn
                         : runde.Dauer > 0 ? runde.Beginn + runde.Dauer : (double?)null;
                if (ende is { } e && runde.Platz > 0) Lege("lmu-platz", e, runde.Platz, 0);
            }
        }

        // Je Kennung gilt der letzte Stand vor Beginn der Aufnahme ab Sekunde 0; danach zählen
        // die Ablesungen innerhalb der Aufnahme.
        var zurueck = new List<Ablesung>();
        foreach (var gruppe in roh.GroupBy(a => a.Kennung))
        {
            // The latest reading before second 0 is carried to second 0. Readings at exactly 0 are
            // also kept below.
            var ersterHeute = gruppe.Where(a => a.Sekunde < 0).OrderBy(a => a.Sekunde).LastOrDefault();
            if (ersterHeute is not null)
                zurueck.Add(new Ablesung { Kennung = ersterHeute.Kennung, Sekunde = 0, Wert = ersterHeute.Wert,
                    Gesamt = ersterHeute.Gesamt, Bilder = ersterHeute.Bilder });
            zurueck.AddRange(gruppe.Where(a => a.Sekunde >= 0 && (dauer <= 0 || a.Sekunde <= dauer)));
        }
        // On equal seconds "lmu-platz" sorts before "lmu-runde".
        return zurueck.OrderBy(a => a.Sekunde).ThenBy(a => a.Kennung, StringComparer.Ordinal).ToList();
    }

    /// <summary>Anzeigename der Sitzungsart.</summary>
    public static string Sitzungsname(string art) => art switch
    {
        "rennen" => Sprache.T("Rennen"),
        "quali" => Sprache.T("Quali"),
        "training" => Sprache.T("Training"),
        _ => Sprache.T("Warm-up"),
    };

    /// <summary>
    /// Der Fahrer, der als Name- oder Swap-Eintrag in den meisten Texten vorkommt, sofern in
    /// mehr als einem; sonst leer.
    /// </summary>
    public static string HaeufigsterFahrer(IEnumerable<string> texte)
    {
        // Each name counts at most once per text, compared without case and after HTML decoding.
        var zaehler = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in texte)
            foreach (var name in Namenseintrag().Matches(text).Select(m => WebUtility.HtmlDecode(m.Groups["name"].Value).Trim())
                         .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                zaehler[name] = zaehler.GetValueOrDefault(name) + 1;
        // A name must appear in at least two texts. Otherwise the result is empty.
        return zaehler.Where(z => z.Value > 1).OrderByDescending(z => z.Value).Select(z => z.Key)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Element names may end in digits such as "Race2" and match without case. Any other name
    /// yields empty, and the session is skipped.
    /// </summary>
    private static string Sitzungsart(string element)
    {
        var treffer = Sitzungselement().Match(element);
        return treffer.Success ? treffer.Groups[1].Value.ToUpperInvariant() switch
        {
            "RACE" => "rennen",
            "QUALIFY" => "quali",
            "PRACTICE" => "training",
            _ => "aufwaermen", // WARMUP
        } : string.Empty;
    }

    /// <summary>
    /// Unparseable or non-positive values give null, so the next fallback is tried. The result is
    /// local clock time with Kind unspecified.
    /// </summary>
    private static DateTime? Unixzeit(string? text)
        => long.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sekunden) && sekunden > 0
            ? DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(sekunden).LocalDateTime, DateTimeKind.Unspecified)
            : null;

    private static double? Zahl(XElement e, string attribut)
        => double.TryParse((string?)e.Attribute(attribut), NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) ? wert : null;

    /// <summary>
    /// The lazy "wer" ends at the first "(digits) reported contact". The optional "another vehicle
    /// " group is what separates car contacts from objects.
    /// </summary>
    [GeneratedRegex(@"^(?<wer>.+?)\(\d+\) reported contact \((?<staerke>[\d.]+)\) with (?<fahrzeug>another vehicle )?(?<mit>.+)$")]
    private static partial Regex Meldung();

    [GeneratedRegex(@"\(\d+\)$")]
    private static partial Regex Nummer();

    /// <summary>
    /// Works on raw text, not parsed XML. Name and Swap tags may carry attributes.
    /// </summary>
    [GeneratedRegex("<(?:Name|Swap)(?:\\s[^>]*)?>(?<name>[^<]+)</(?:Name|Swap)>")]
    private static partial Regex Namenseintrag();

    [GeneratedRegex(@"^(Race|Qualify|Practice|Warmup)\d*$", RegexOptions.IgnoreCase)]
    private static partial Regex Sitzungselement();
}
