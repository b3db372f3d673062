using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// Eine anhand des Einblendungsfensters aufgesammelte Ablesung: welche Zeile zu welchem
/// Zeitpunkt welchen Wert zeigte. Die Aufsammlung liefert Roh-Ablesungen; <see cref="Bereinigt"/>
/// macht sie zu dem, was gezählt wird.
public sealed class Ablesung
{
    public const int Bestaetigung = 3;

    /// Die Kennung der abgelesenen Zeile (etwa kill oder tod).
    public string Kennung { get; set; } = string.Empty;
    /// Der Zeitpunkt dieser Ablesung im Video.
    public double Sekunde { get; set; }
    /// Der abgelesene Zähler – bei einem Bruch die obere Zahl, der Stand.
    public int Wert { get; set; }
    /// Die untere Zahl eines Bruchs »x/y«; 0, wo es keine gibt.
    public int Gesamt { get; set; }
    /// Der Bruch als lesbarer Text: »x/y«, ohne Gesamt der Stand allein.
    [JsonIgnore]
    public string Text => Gesamt > 0 ? $"{Wert}/{Gesamt}" : Wert.ToString(CultureInfo.InvariantCulture);
    /// Wie viele Bilder in Folge genau diese Ablesung ergaben (für den Prüfbericht).
    public int Bilder { get; set; } = 1;

    public override string ToString() => $"{Kampfmoment.Zeitstempel(Sekunde)} {Kennung} {Text} ×{Bilder}";

    /// <summary>
    /// Trägt eine abgelesene Zahl einer Kennung zum Zeitpunkt ein – oder, ist für diese
    /// Kennung zuletzt genau dieser Wert mit diesem Gesamt abgelesen worden und geht der
    /// Zeitpunkt nicht rückwärts, erhöht schlicht deren Bilder-Anzahl.
    /// </summary>
    public static void Anhaengen(List<Ablesung> liste, string kennung, double sekunde, int wert, int gesamt)
    {
        // Only the most recent reading of this key can absorb the frame. An equal value seen again
        // after a different one starts a new entry.
        var letzte = liste.LastOrDefault(a => a.Kennung == kennung);
        if (letzte != null && letzte.Wert == wert && letzte.Gesamt == gesamt && sekunde >= letzte.Sekunde)
        {
            letzte.Bilder++;
            return;
        }
        liste.Add(new Ablesung { Kennung = kennung, Sekunde = sekunde, Wert = wert, Gesamt = gesamt });
    }

    /// Ersetzt alte Ablesungen durch die einer neuen Aufsammlung: nur neue innerhalb der
    /// Bereiche werden übernommen; eine alte fällt weg, wenn in ihrem Bereich eine neue
    /// derselben Kennung liegt. Die Bilder-Anzahl der neuen wird mit <paramref name="faktor"/>
    /// hochgerechnet und nie kleiner als die einer weggefallenen gleichen Ablesung.
    public static List<Ablesung> Ersetzen(IEnumerable<Ablesung> alt,
        IReadOnlyList<(double Anfang, double Ende)> bereiche,
        IEnumerable<Ablesung> neu, double faktor)
    {
        // New readings outside every range are dropped entirely.
        var neue = neu.Where(n => bereiche.Any(b => EnthaeltI(b, n.Sekunde))).ToList();
        // These are old readings that get replaced: they lie in a range that also holds a new
        // reading of the same key. They are used only to carry their frame count over to an equal
        // new reading.
        var altRest = alt.Where(a => bereiche.Any(b => EnthaeltI(b, a.Sekunde)
                                     && neue.Any(n => n.Kennung == a.Kennung && EnthaeltI(b, n.Sekunde))))
            .ToList();
        // This is the exact complement of the filter above. Old readings are kept when they lie
        // outside every range, or when their range holds no new reading of their key.
        var altDrinnen = alt.Where(a => !bereiche.Any(b => EnthaeltI(b, a.Sekunde)
                                          && neue.Any(n => n.Kennung == a.Kennung && EnthaeltI(b, n.Sekunde))))
            .ToList();
        foreach (var n in neue)
        {
            // Ceiling rounds a scaled frame count up, so 2 frames at factor 1.5 give 3. The 1e-9
            // keeps a product like 3.0000000001 from becoming 4. At least 1 frame is always kept.
            var bilder = Math.Max(1, (int)Math.Ceiling(n.Bilder * faktor - 1e-9));
            var stehend = altRest.Where(a => a.Kennung == n.Kennung && a.Wert == n.Wert && a.Gesamt == n.Gesamt)
                .Select(a => a.Bilder).DefaultIfEmpty(0).Max();
            altDrinnen.Add(new Ablesung
            {
                Kennung = n.Kennung, Sekunde = n.Sekunde, Wert = n.Wert, Gesamt = n.Gesamt, Bilder = Math.Max(bilder, stehend),
            });
        }
        return altDrinnen.OrderBy(a => a.Sekunde).ToList();
    }

    /// <summary>
    /// Range ends are inclusive, with 1e-6 tolerance against rounding of seconds.
    /// </summary>
    private static bool EnthaeltI((double Anfang, double Ende) b, double s) => s >= b.Anfang - 1e-6 && s <= b.Ende + 1e-6;

    /// Die Zusammenfassung einer Ablesungsliste als lesbare Bilanz: je Kennung
    /// »Name Wert« oder »Name Anfang–Ende«. <paramref name="nameVon"/>
    /// übersetzt die Kennung zur Anzeige.
    public static string Bilanz(IEnumerable<Ablesung> ablesungen, Func<string, string> nameVon)
    {
        // No round starts are passed, so the whole list is filtered as a single run.
        return string.Join(" · ", Bereinigt(ablesungen, Array.Empty<double>()).GroupBy(a => a.Kennung)
            .Select(g => $"{nameVon(g.Key)} {g.Min(a => a.Wert)}"
                + (g.Max(a => a.Wert) == g.Min(a => a.Wert) ? "" : $"–{g.Max(a => a.Wert)}")));
    }

    /// Reiht die Roh-Ablesungen je Kennung zur belegbaren Kette. Die übliche Gesamtzahl ist
    /// die mit den meisten Bildern; jede Ablesung wird zuvor mit ihr repariert. Innerhalb einer
    /// Runde zählt ein Rückschritt um mehr als 1 erst ab drei Bildern, ein Sprung um mehr als 1
    /// erst ab zwei, ein abweichendes Gesamt erst ab drei; fehlt das Gesamt, gilt das vorige,
    /// solange der Wert es nicht übersteigt. Ein Rundenanfang lässt jeden Wert zu.
    public static List<Ablesung> Bereinigt(IEnumerable<Ablesung> roh, IEnumerable<double> rundenanfaenge)
    {
        var anfaenge = rundenanfaenge.OrderBy(s => s).ToList();
        var ausgabe = new List<Ablesung>();
        foreach (var gruppe in roh.GroupBy(a => a.Kennung))
        {
            var gesamtzahlen = gruppe.Where(a => a.Gesamt > 0).Select(a => a.Gesamt).ToHashSet();
            // Eine Gesamtzahl mit einer angehängten Ziffer zählt als die ohne, wenn diese auch vorkommt.
            int Gesamt(int g) => g >= 100 && gesamtzahlen.Contains(g / 10) ? g / 10 : g;
            // The usual total is the folded total with the most frames. If no reading has a total,
            // it is 0, and then no reading is repaired.
            var ueblich = gruppe.Where(a => a.Gesamt > 0).GroupBy(a => Gesamt(a.Gesamt))
                .OrderByDescending(g => g.Sum(a => a.Bilder)).Select(g => g.Key).FirstOrDefault(0);
            Ablesung? letzte = null;
            foreach (var a in gruppe.OrderBy(a => a.Sekunde))
            {
                var neu = Repariert(a, ueblich);
                // Readings with a negative value, or with a value above their own total, are
                // discarded without becoming the new reference.
                if (neu.Wert < 0) continue;
                if (neu.Gesamt > 0 && neu.Wert > neu.Gesamt) continue;
                // A new round has begun if a round start lies after the previous accepted reading
                // and no later than this one. The first reading of a key always counts as one.
                var neueRunde = letzte == null || anfaenge.Any(s => s > letzte.Sekunde && s <= neu.Sekunde);
                var gesamt = neu.Gesamt;
                if (!neueRunde)
                {
                    var sprung = neu.Wert - letzte!.Wert;
                    // Within a round, a drop of more than 1 needs 3 frames, a jump of more than 1
                    // needs 2, and a changed total needs 3. Shorter readings are treated as
                    // misreads and dropped. Changes of exactly 1 always pass.
                    if ((sprung < -1 && neu.Bilder < 3) || (sprung > 1 && neu.Bilder < 2)
                        || (gesamt > 0 && letzte!.Gesamt > 0 && gesamt != letzte.Gesamt && neu.Bilder < 3)) continue;
                    // A reading without a total takes the previous total, but only while its value
                    // still fits under it. For example, 12 after 11/40 becomes 12/40.
                    if (gesamt == 0 && letzte!.Gesamt > 0 && neu.Wert <= letzte.Gesamt) gesamt = letzte.Gesamt;
                }
                // A copy is stored, so the raw readings are never changed.
                letzte = new Ablesung { Kennung = neu.Kennung, Sekunde = neu.Sekunde, Wert = neu.Wert, Gesamt = gesamt, Bilder = neu.Bilder };
                ausgabe.Add(letzte);
            }
        }
        return ausgabe.OrderBy(a => a.Sekunde).ToList();
    }

    /// Reparatur vor dem Bereinigen anhand der üblichen Gesamtzahl: eine Zahl ohne Gesamt,
    /// die auf »1« oder »7« und die übliche Gesamtzahl endet, war ein als Ziffer gelesener
    /// Schrägstrich und wird in Stand und Gesamt geteilt; ein Gesamt, das die übliche
    /// Gesamtzahl mit einer angehängten Ziffer ist, wird auf die übliche zurückgesetzt.
    public static Ablesung Repariert(Ablesung a, int ueblich)
    {
        Ablesung Mit(int wert, int gesamt) => new()
        {
            Kennung = a.Kennung, Sekunde = a.Sekunde, Wert = wert, Gesamt = gesamt, Bilder = a.Bilder,
        };
        // Without a usual total, nothing can be repaired.
        if (ueblich <= 0) return a;
        var u = ueblich.ToString(CultureInfo.InvariantCulture);
        if (a.Gesamt == 0)
        {
            var w = a.Wert.ToString(CultureInfo.InvariantCulture);
            foreach (var falsch in new[] { "1", "7" })
                if (w.Length > u.Length + 1 && w.EndsWith(falsch + u, StringComparison.Ordinal)
                    && int.TryParse(w[..^(u.Length + 1)], NumberStyles.None, CultureInfo.InvariantCulture, out var wahr)
                    && wahr <= ueblich)
                    return Mit(wahr, ueblich);
            return a;
        }
        var g = a.Gesamt.ToString(CultureInfo.InvariantCulture);
        // A total is reset only if it is the usual total with exactly one more digit at the end,
        // such as 403 for 40, and only if the value fits under the usual total.
        if (a.Gesamt == ueblich || g.Length != u.Length + 1 || !g.StartsWith(u, StringComparison.Ordinal)
            || a.Wert > ueblich) return a;
        return Mit(a.Wert, ueblich);
    }
}

/// Aus dem erkannten Text einer Zählzeile die Zahlen herauslesen: ein Bruch »3/40« oder,
/// fehlt er, die erste Zahl allein. Zeitangaben und Dezimalzahlen werden übergangen; ein »O«
/// in einer Zahl wird als Null gelesen.
public static partial class Zahlenleser
{
    /// Zeitangaben wie »0:55«.
    [GeneratedRegex(@"\d+\s*:\s*\d{2}(?:[.,]\d+)?")]
    private static partial Regex ZeitMuster();
    /// Dezimalzahlen wie »9.27«.
    [GeneratedRegex(@"\d+[.,]\d+")]
    private static partial Regex KommaMuster();
    /// Ziffernfolgen, in denen ein »O« für eine Null stehen kann.
    [GeneratedRegex(@"[0-9Oo]*\d[0-9Oo]*")]
    private static partial Regex ZiffernwortMuster();
    /// Ein Bruch mit Schrägstrich, einem als Strich gelesenen Zeichen oder »of«/»von«/»de«/»sur«.
    [GeneratedRegex(@"(?<!\d)(\d{1,4})\s*(?:[/|\\\\Il!]|\bof\b|\bvon\b|\bde\b|\bsur\b)\s*(\d{1,4})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex BruchMuster();
    [GeneratedRegex(@"(?<!\d)(\d{1,4})(?!\d)")]
    private static partial Regex ZahlMuster();

    public static (int Wert, int Gesamt)? Lesen(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Times are removed before decimals, because the time pattern also takes a fraction of
        // seconds after it. Neither must be read as a fraction or a counter.
        var ablesbar = KommaMuster().Replace(ZeitMuster().Replace(text, " "), " ");
        // "O" becomes 0 only inside a run that already contains a digit. This leaves words such as
        // "of" intact for the fraction pattern.
        ablesbar = ZiffernwortMuster().Replace(ablesbar, m => m.Value.Replace('O', '0').Replace('o', '0'));
        // A fraction takes precedence over a lone number. Numbers have at most four digits and
        // must not touch other digits.
        var bruch = BruchMuster().Match(ablesbar);
        // NumberStyles.None accepts no sign or spaces, so the values are never negative.
        if (bruch.Success && int.TryParse(bruch.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var b)
            && int.TryParse(bruch.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var g))
            return (b, g);
        var einzeln = ZahlMuster().Match(ablesbar);
        if (einzeln.Success && int.TryParse(einzeln.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var z))
            return (z, 0);
        return null;
    }

    /// Der Text hinter dem ersten Stichwort aus <paramref name="woerter"/>, das in <paramref name="zeile"/>
    /// vorkommt – ohne Groß-/Kleinschreibung und über Zeichen hinweg, die weder Buchstaben noch
    /// Ziffern sind. Findet sich keins, ergibt sich null.
    public static string? Hinter(string zeile, IEnumerable<string> woerter)
    {
        foreach (var wort in woerter)
        {
            var w = Feeddeutung.Normalisieren(wort);
            // Keywords shorter than two characters after normalising are skipped, since they would
            // match almost anywhere.
            if (w.Length < 2) continue;
            // The keyword must not follow a letter or digit. Any non-alphanumeric characters may
            // sit between its letters, so "k i l l" or "k-ill" still match.
            var muster = "(?<![\\p{L}\\p{N}])" + string.Join("[^\\p{L}\\p{N}]*", w.Select(c => Regex.Escape(c.ToString())));
            var treffer = Regex.Match(zeile, muster, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The result is the rest of the line after the match, which may be empty.
            if (treffer.Success) return zeile[(treffer.Index + treffer.Length)..];
        }
        return null;
    }
}

/// Die Zählerzeilen eines Videos: aus Posten, Marken, Runden und Ablesungen der Stand zu
/// jedem Zeitpunkt.
public sealed class Videozaehler
{
    /// Wie gezählt wird: im ganzen Video oder je Runde.
    public Zaehlweise Weise { get; init; }
    public IReadOnlyList<Zaehlerposten> Posten { get; init; } = Array.Empty<Zaehlerposten>();
    /// Alle belegten Videomarken (Kills, Tode, Rundenenden …).
    public IReadOnlyList<Kampfmoment> Marken { get; init; } = Array.Empty<Kampfmoment>();
    public IReadOnlyList<Runde> Runden { get; init; } = Array.Empty<Runde>();
    /// Die Roh-Ablesungen der Zählzeilen.
    public IReadOnlyList<Ablesung> Ablesungen { get; init; } = Array.Empty<Ablesung>();
    private List<Ablesung>? _bereinigt;
    /// <summary>
    /// The cleaned readings are computed once and cached. Readings and rounds are init-only, so
    /// they cannot change afterwards.
    /// </summary>
    public IReadOnlyList<Ablesung> Bereinigt => _bereinigt ??= Ablesung.Bereinigt(Ablesungen,
        Runden.Select(r => r.Anfang));

    public bool Leer => Posten.Count == 0;

    /// Der Zähler für ein Format – hochkant nur, wenn kurz gewünscht ist, sonst nur, wenn quer
    /// gewünscht ist; ohne Posten keiner.
    public Videozaehler? Fuer(bool hochkant, bool quer, bool kurz)
        => (hochkant ? kurz : quer) && !Leer ? this : null;

    /// Der Anzeigename eines Postens, bei englischen Zuschauern übersetzt.
    public static string Zuschauername(string name)
    {
        var versaemt = name.Trim();
        if (!Sprache.ZuschauerEnglisch) return versaemt;
        return versaemt switch
        {
            "Kills" or "Runde" or "Tode" or "Kill" or "Box" or "Tod" => Sprache.Z(versaemt),
            "Sieg" => Sprache.Z("Siege"),
            "Niederlage" => Sprache.Z("Niederlagen"),
            _ => versaemt,
        };
    }

    /// Die Standardposten: Kills und Tode, gezählt.
    public static IReadOnlyList<Zaehlerposten> KdPosten { get; } = new[]
    {
        new Zaehlerposten("kill", "Kills", "#8B7CF6", Zaehlwert.Gezaehlt, true, ""),
        new Zaehlerposten("tod", "Tode", "#E87676", Zaehlwert.Gezaehlt, true, ""),
    };

    /// Kennung einer Marke für die Zählregel – bei Kill, Tod, Rundenbeginn und Rundenende ihre
    /// Momentart, sonst ihr Ereignis.
    public static string KennungVon(Kampfmoment m) => m.Art switch
    {
        Momentart.Kill => "kill",
        Momentart.Tod => "tod",
        Momentart.Rundenbeginn => "rundenbeginn",
        Momentart.Rundenende => "rundenende",
        _ => m.Ereignis,
    };

    /// Anfang des laufenden Zählabschnitts: beim Zählen je Runde der Anfang der laufenden Runde, sonst 0.
    public double Zaehlanfang(double sekunde)
        => Weise != default(Zaehlweise) ? 0
            : Runden.Where(r => r.Anfang <= sekunde + 1e-6).OrderByDescending(r => r.Anfang).FirstOrDefault()?.Anfang ?? 0;

    /// Anzahl der Runden mit diesem Ausgang bis zum Zeitpunkt; im Video die Rundenenden mit
    /// diesem Ausgang im bisherigen Schnitt. Kommt der Ausgang gar nicht vor, null.
    public int? Ausgaenge(string ausgang, double sekunde, IReadOnlyCollection<Kampfmoment> videoBisher,
        IReadOnlyCollection<Kampfmoment> videoGanz)
    {
        static bool Eq(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        // A round end matches by its own outcome, or by a round whose end lies within half a
        // second of it.
        bool Firstchend(Kampfmoment m) => m.Art == Momentart.Rundenende
            && (Eq(m.Ausgang, ausgang) || Runden.Any(r => Math.Abs(r.Ende - m.Sekunde) < 0.5 && Eq(r.Ausgang, ausgang)));
        if (Weise == Zaehlweise.Video)
            return videoGanz.Any(Firstchend) ? videoBisher.Count(Firstchend) : (int?)null;
        // When counting per round, only round ends up to the point in time are counted.
        if (!Runden.Any(r => Eq(r.Ausgang, ausgang))) return null;
        return Runden.Count(r => Eq(r.Ausgang, ausgang) && r.Ende <= sekunde + 1e-6);
    }

    /// Die zuletzt abgelesene Zeile dieser Kennung bis zum Zeitpunkt – null, wenn seither eine
    /// neue Runde begonnen hat.
    public Ablesung? Abgelesen(string kennung, double sekunde)
    {
        var letzte = Bereinigt.LastOrDefault(a => a.Kennung == kennung && a.Sekunde <= sekunde + 1e-6);
        // A reading from before the latest round start no longer shows, so the line disappears
        // until it is read again.
        return letzte != null && !Runden.Any(r => r.Anfang > letzte.Sekunde + 1e-6 && r.Anfang <= sekunde + 1e-6)
            ? letzte : null;
    }

    /// Die Zählerzeilen zum Zeitpunkt, je Posten: Ausgänge, abgelesene Stände oder gezählte Marken.
    public IReadOnlyList<Highlightschnitt.Zaehlerzeile> Stand(double sekunde, IReadOnlyCollection<Kampfmoment> videoBisher,
        IReadOnlyCollection<Kampfmoment> videoGanz)
    {
        var zeilen = new List<Highlightschnitt.Zaehlerzeile>();
        var anfang = Zaehlanfang(sekunde);
        foreach (var p in Posten)
        {
            var name = Zuschauername(p.Anzeige);
            // An outcome takes precedence over the counting mode. Read values come next, then
            // counted markers.
            if (p.Ausgang.Length > 0)
            {
                var zahl = Ausgaenge(p.Ausgang, sekunde, videoBisher, videoGanz);
                if (zahl != null) zeilen.Add(new(name, zahl.Value, p.Farbe, false, 0));
            }
            else if (p.Wert == Zaehlwert.Abgelesen)
            {
                var a = Abgelesen(p.Kennung, sekunde);
                if (a != null) zeilen.Add(new(name, a.Wert, p.Farbe, true, p.GesamtZeigen ? a.Gesamt : 0));
            }
            else if (Weise == Zaehlweise.Video)
            {
                // Lines whose marker type never appears in the cut are left out, rather than shown
                // as 0.
                if (!videoGanz.Any(m => KennungVon(m) == p.Kennung)) continue; // nicht im Schnitt: nicht dabei
                zeilen.Add(new(name, videoBisher.Count(m => KennungVon(m) == p.Kennung), p.Farbe, false, 0));
            }
            else
            {
                // Only markers that were taken are counted, from the start of the current section
                // up to the point in time.
                var gezaehlt = Marken.Where(m => m.Genommen && KennungVon(m) == p.Kennung).ToList();
                // The line is left out only if the marker type never occurs, either among taken
                // markers or in the cut.
                if (gezaehlt.Count == 0 && !videoGanz.Any(m => KennungVon(m) == p.Kennung)) continue;
                zeilen.Add(new(name,
                    gezaehlt.Count(m => m.Sekunde >= anfang - 1e-6 && m.Sekunde <= sekunde + 1e-6), p.Farbe, false, 0));
            }
        }
        return zeilen;
    }
}
