/*
 * Stores recognition templates as indented JSON. Bauen turns a game's events, learned words and
 * confirmed examples into a template with player names replaced by a placeholder; Neutral scans
 * the finished template for any remaining name part, and Schreiben refuses to write while one is
 * found. Bundled templates are read once from embedded resources and cached, Fuer picks one by
 * game name, and Laden and Lesen parse a file or stream. Einspielen merges a loaded template into
 * a game's knowledge, creating missing events, adding words and adding examples without repeating
 * already imported text.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sendezentrale.Highlights;
using static Sendezentrale.Highlights.Filmabtastung;

namespace Sendezentrale.Erkennung;

// Ein Erkennungs-Werkmuster: die Ereignisse eines Spiels mit ihren Wörtern und bestätigten
// Beispielen als Datei. Namen werden beim Schreiben durch einen Platzhalter ersetzt.
public sealed class Werkmuster
{
    public int Format { get; set; } = 1;
    public string Spiel { get; set; } = "";
    public DateTime Erstellt { get; set; } = DateTime.Now;
    // Aus welchem Programm das Muster stammt.
    public string Programm { get; set; } = "";
    public List<Werkmusterereignis> Ereignisse { get; set; } = [];
}

// Ein Ereignis im Werkmuster: seine Einstellungen, Wörter, Feedbereich und Beispiele sowie
// der Prüfstand (Trefferquote, Bereitschaft).
public sealed class Werkmusterereignis
{
    public string Kennung { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Enums are written by name rather than number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public Ereignisrolle Rolle { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public Rundenseite Seite { get; set; }
    public string Farbe { get; set; } = "";
    public bool MitNamen { get; set; }
    /// <summary>
    /// Left null by Bauen for non-moment events; Einspielen then derives a default from role and
    /// key.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public Namensseite? Namensseite { get; set; }
    /// <summary>
    /// Written only for countable events, otherwise null; Einspielen defaults it to true only for
    /// the moment keys "kill" and "tod".
    /// </summary>
    public bool? ImZaehler { get; set; }
    public string Anzeige { get; set; } = "";
    /// <summary>
    /// Written only for moment events; a missing value becomes the enum default on import.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public Zaehlwert? Wert { get; set; }
    /// <summary>
    /// Written only when the event is read off; a missing value becomes true on import.
    /// </summary>
    public bool? GesamtZeigen { get; set; }
    public List<string> Woerter { get; set; } = [];
    public Feedzone? Bereich { get; set; }
    public List<Werkmusterbeispiel> Beispiele { get; set; } = [];
    // Die Trefferquote des Ereignisses und ob es bereit ist.
    public double? Quote { get; set; }
    /// <summary>
    /// True when the evaluated state is Nutzbar or Bereit.
    /// </summary>
    public bool Bereit { get; set; }
}

// Ein Beispiel im Werkmuster: der Feedbereich und die Zeilentexte, mit Platzhalter statt Namen.
public sealed class Werkmusterbeispiel
{
    /// <summary>
    /// An example may keep its region with an empty line list when its lines were dropped for a
    /// feed event.
    /// </summary>
    public Feedzone? Bereich { get; set; }
    public List<string> Zeilen { get; set; } = [];
}

public static class Werkmusterablage
{
    public const string Endung = ".erkennung.json";
    // Die mitgelieferten Werkmuster liegen als eingebettete Ressourcen mit diesem Präfix.
    public const string Ressourcenpraefix = "Sendezentrale.Erkennung.Werkmuster.";
    /// <summary>
    /// Stands in for every removed name part; Neutral blanks it before scanning so its own text is
    /// never compared.
    /// </summary>
    public const string Platzhalter = "‹Name›";
    public const string Vorschlagsordner = "werkmuster-vorschlaege";

    /// <summary>
    /// Used only for writing; Lesen deserializes with the serializer defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Form = new() { WriteIndented = true };

    // Die mitgelieferten Werkmuster aus den eingebetteten Ressourcen, einmal gelesen und
    // zwischengespeichert.
    private static IReadOnlyList<Werkmuster>? _mitgeliefert;

    public static IReadOnlyList<Werkmuster> Mitgeliefert()
    {
        // After the first call the same list is returned, even if it is empty, so resources are
        // scanned only once.
        if (_mitgeliefert is not null) return _mitgeliefert;
        List<Werkmuster> zurueck = [];
        Assembly a = typeof(Werkmusterablage).Assembly;
        // The prefix must match exactly, while the ".json" ending is compared ignoring case.
        foreach (string ziel in a.GetManifestResourceNames()
                     .Where(n => n.StartsWith(Ressourcenpraefix, StringComparison.Ordinal)
                                 && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            try
            {
                using Stream? s = a.GetManifestResourceStream(ziel);
                // A missing stream or a JSON null adds nothing; only JSON and IO errors are
                // swallowed, any other exception propagates.
                Werkmuster? m = s is null ? null : Lesen(s);
                if (m is not null) zurueck.Add(m);
            }
            // Ein nicht lesbares mitgeliefertes Muster wird übergangen.
            catch (Exception e) when (e is JsonException or IOException)
            {
            }
        _mitgeliefert = zurueck;
        return zurueck;
    }

    // Das Werkmuster für ein Spiel, nach dem Spielnamen ohne Rücksicht auf Groß- und
    // Kleinschreibung.
    public static Werkmuster? Fuer(string spiel, IEnumerable<Werkmuster>? quelle = null) =>
        (quelle ?? Mitgeliefert()).FirstOrDefault(m => string.Equals(m.Spiel.Trim(), spiel.Trim(), StringComparison.OrdinalIgnoreCase));

    public static Werkmuster? Lesen(Stream strom) =>
        JsonSerializer.Deserialize<Werkmuster>(strom);

    /// <summary>
    /// Unlike the bundled templates, errors from opening or parsing the file reach the caller.
    /// </summary>
    public static Werkmuster? Laden(string datei)
    {
        using FileStream s = File.OpenRead(datei);
        return Lesen(s);
    }

    // Schreibt das Werkmuster nur, wenn es keinen der übergebenen Namen mehr enthält.
    public static void Schreiben(Werkmuster muster, string datei, IEnumerable<string> namen)
    {
        // The check runs on the final object right before serialization, so anything changed after
        // Bauen is checked as well.
        string leck = Neutral(muster, namen);
        if (leck.Length > 0)
            throw new InvalidOperationException(Sprachen.Sprache.T("Das Paket enthält noch einen Namen («{0}») — es wird nicht geschrieben.", leck));
        // The full path guarantees a directory even for a bare file name; missing folders are
        // created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
        File.WriteAllText(datei, JsonSerializer.Serialize(muster, Form));
    }

    // Das Werkmuster aus den eigenen Beispielen und Wörtern. Namen, Anzeigen, Wörter und
    // Beispielzeilen werden bereinigt; Wörter, die nur aus Namen bestehen, entfallen, ebenso
    // die Zeilen von Feed-Beispielen, die am Namen erkannt werden.
    public static Werkmuster Bauen(Spielwissen wissen, string spielername, IEnumerable<string> namen, string programm = "")
    {
        // The blocked names are the given names plus the player's own name, without blank entries
        // and exact duplicates.
        List<string> gesperrt = namen.Append(spielername).Where(n => n.Trim().Length > 0).Distinct().ToList();
        Werkmuster muster = new()
        {
            Spiel = wissen.Spiel,
            Programm = programm,
            Erstellt = DateTime.Now,
        };
        // The blocked names are passed to the evaluation as well as to each cleaning step.
        foreach (Ereignisstand stand in Erkennungsmodell.Auswerten(wissen, spielername, null, gesperrt))
        {
            Erkennungsereignis v = stand.Ereignis;
            // Words are cleaned and any word that still contains the placeholder is dropped
            // completely. An example is kept if it has lines or a region; for non-feed events its
            // lines are cleaned, while for feed events lines are kept only when the example is not
            // already recognized by name, leaving an empty line list otherwise.
            muster.Ereignisse.Add(new Werkmusterereignis
            {
                Kennung = v.Kennung,
                Name = Bereinigen(v.Name, gesperrt),
                Rolle = v.Rolle,
                Seite = v.Seite,
                Farbe = v.Farbe,
                MitNamen = v.MitNamen,
                Namensseite = v.Rolle == Ereignisrolle.Moment ? v.Namensseite : null,
                ImZaehler = v.Zaehlbar ? v.ImZaehler : null,
                Anzeige = v.Zaehlbar ? Bereinigen(v.Anzeige, gesperrt) : "",
                Wert = v.Rolle == Ereignisrolle.Moment ? v.Wert : null,
                GesamtZeigen = v.Abgelesen ? v.GesamtZeigen : null,
                Woerter = [.. stand.AlleWoerter.Select(w => Bereinigen(w, gesperrt))
                        .Where(w => !w.Contains(Platzhalter, StringComparison.Ordinal))],
                Bereich = stand.Bereich,
                Beispiele = [.. Erkennungsmodell.Bestaetigte(wissen, v.Kennung)
                        .Where(b => b.Zeilen.Count > 0 || b.Bereich is not null)
                        .Select(b => new Werkmusterbeispiel
                        {
                            Bereich = b.Bereich,
                            Zeilen = !v.Feed || (b.Zeilen.Count > 0 && !Erkenner.ErkenntAmNamen(v, b.Zeilen, spielername))
                                ? [.. b.Zeilen.Select(z => Bereinigen(z, gesperrt))]
                                : [],
                        })],
                Quote = stand.Treffer.Quote is double quote ? Math.Round(quote, 1) : null,
                Bereit = stand.Stand is Erkennungsstand.Nutzbar or Erkennungsstand.Bereit,
            });
        }
        return muster;
    }

    // Zerlegt einen Zeilentext: Wörter, die Namensteile sind oder enthalten, werden zum
    // Platzhalter, der Rest bleibt wörtlich. Zwei aufeinanderfolgende Wörter, die zusammen
    // einem langen Namensteil nahekommen, werden gemeinsam zum Platzhalter.
    public static string Bereinigen(string text, IEnumerable<string> namen)
    {
        // With no name parts or blank text the text comes back unchanged, including its original
        // spacing.
        IReadOnlyList<string> teile = Wortlernen.Namensteile(namen);
        if (teile.Count == 0 || text.Trim().Length == 0)
            return text;
        // Splitting on single spaces with empty entries removed means the result is joined with
        // single spaces.
        List<string> rohteile = [.. text.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        List<string> woerter = [];
        for (int i = 0; i < rohteile.Count; i++)
        {
            string w = Feeddeutung.Normalisieren(rohteile[i]);
            // Words starting or ending with a bracket get the looser substring test below.
            bool schlinge = rohteile[i].StartsWith('[') || rohteile[i].EndsWith(']');
            string paar = i + 1 < rohteile.Count ? w + Feeddeutung.Normalisieren(rohteile[i + 1]) : "";
            // Only name parts of at least five characters are matched as pairs, exactly or within
            // an edit distance of floor(length × 0.2): a 10-character part allows 2 edits, a 5- to
            // 9-character part allows 1.
            if (paar.Length > 0 && teile.Any(t => t.Length >= 5
                && (paar == t || Feeddeutung.Abstand(paar, t) <= (int)Math.Floor(t.Length * 0.2))))
            {
                woerter.Add(Platzhalter);
                // The second word of the pair is consumed together with the first.
                i++;
                continue;
            }
            // A bracketed word also becomes the placeholder when it contains a name part or lies
            // inside one; the length check stops an empty normalized word from matching every
            // part. Unmatched words keep their raw, not normalized, form.
            woerter.Add(Wortlernen.Gesperrt(w, teile)
                || (schlinge && w.Length > 0 && teile.Any(t => w.Contains(t, StringComparison.Ordinal) || t.Contains(w, StringComparison.Ordinal)))
                    ? Platzhalter : rohteile[i]);
        }
        return string.Join(" ", woerter);
    }

    // Die abschließende Prüfung eines zum Schreiben fertigen Werkmusters: der erste Namensteil,
    // der im Spielnamen, in einem Ereignisnamen, Wort oder einer Beispielzeile steht. Leer, wenn
    // keiner gefunden wird.
    public static string Neutral(Werkmuster muster, IEnumerable<string> namen)
    {
        // Blank names are ignored; each remaining name contributes several normalized variants.
        List<string> echt = [.. namen.Where(n => n.Trim().Length > 0)];
        // Zu jedem Namen zählen auch seine Fassung ohne Kürzel und die Teile in eckigen Klammern.
        List<string> teile = [];
        foreach (string n in echt)
        {
            teile.Add(Feeddeutung.Normalisieren(n));
            teile.Add(Feeddeutung.Normalisieren(Feeddeutung.OhneKuerzel(n)));
            string rest = n;
            // Extracts each bracketed segment in turn, continuing after its closing bracket.
            while (rest.IndexOf('[') is int auf and >= 0)
            {
                int zu = rest.IndexOf(']', auf);
                // Stops when no closing bracket follows the opening one.
                if (zu <= 0) break;
                teile.Add(Feeddeutung.Normalisieren(rest[(auf + 1)..zu]));
                rest = rest[(zu + 1)..];
            }
        }
        // Variants shorter than three characters are not searched for.
        teile = [.. teile.Where(p => p.Length >= 3).Distinct()];
        // Covers the game name, event names, words and example lines; the first hit in this order
        // is reported.
        List<string> zurueck = [muster.Spiel];
        foreach (Werkmusterereignis e in muster.Ereignisse)
        {
            zurueck.Add(e.Name);
            zurueck.AddRange(e.Woerter);
            zurueck.AddRange(e.Beispiele.SelectMany(b => b.Zeilen));
        }
        foreach (string a in zurueck)
        {
            string text = Feeddeutung.Normalisieren(a.Replace(Platzhalter, " "));
            foreach (string p in teile)
            {
                // Returns the matched name part itself, not the text it was found in.
                if (text.Contains(p, StringComparison.Ordinal))
                    return p;
                // Längere Namensteile werden auch unscharf gesucht.
                if (p.Length >= 5 && Feeddeutung.Finden(text, p, out _) is not null)
                    return p;
            }
        }
        // An empty result means no name part was found; Schreiben tests only its length.
        return "";
    }

    // Spielt ein geladenes Werkmuster in den Spielstand ein: ein unbekanntes Ereignis entsteht
    // neu, neue Wörter kommen hinzu, und ein Beispiel nur, wenn es mit diesem Text noch nicht
    // eingespielt ist.
    public static (int neu, int woerter, int beispiele) Einspielen(Spielwissen wissen, Werkmuster muster)
    {
        // Runs before any lookup so the event search below works on the migrated knowledge.
        Erkennungsumzug.Umziehen(wissen);
        int neu = 0;
        int woerter = 0;
        int beispiele = 0;
        // Template events with a blank key are skipped.
        foreach (Werkmusterereignis we in muster.Ereignisse.Where(e => e.Kennung.Trim().Length > 0))
        {
            Erkennungsereignis? ev = Erkennungsumzug.Finden(wissen, we.Kennung);
            // Only missing events are created from the template's settings; an existing event
            // keeps its own settings and only receives words and examples.
            if (ev is null)
            {
                // Defaults: the name falls back to the key and the color to the first palette
                // entry; a moment without a name side gets Links for "kill", Rechts for "tod",
                // otherwise Egal. A display text that still contains the placeholder is discarded.
                ev = new()
                {
                    Kennung = we.Kennung,
                    Name = we.Name.Length > 0 ? we.Name : we.Kennung,
                    Rolle = we.Rolle,
                    Seite = we.Seite,
                    Farbe = we.Farbe.Length > 0 ? we.Farbe : Ereignisart.Farben[0].Farbe,
                    MitNamen = we.MitNamen,
                    Namensseite = we.Namensseite ?? (we.Rolle != Ereignisrolle.Moment ? Namensseite.Egal
                        : we.Kennung == "kill" ? Namensseite.Links : we.Kennung == "tod" ? Namensseite.Rechts : Namensseite.Egal),
                    ImZaehler = we.ImZaehler ?? (we.Rolle == Ereignisrolle.Moment && we.Kennung is "kill" or "tod"),
                    Anzeige = we.Anzeige.Contains(Platzhalter, StringComparison.Ordinal) ? "" : we.Anzeige,
                    Wert = we.Wert.GetValueOrDefault(),
                    GesamtZeigen = we.GesamtZeigen ?? true,
                };
                wissen.Ereignisse.Add(ev);
                neu++;
            }
            // Adds the template words to the event and counts only those actually added.
            woerter += Erkennungsumzug.WoerterDazu(wissen, ev.Kennung, we.Woerter);
            // Examples without lines, such as stripped feed examples that only carry a region, are
            // not imported.
            foreach (Werkmusterbeispiel wb in we.Beispiele.Where(b => b.Zeilen.Count > 0))
            {
                string text = string.Join(" ", wb.Zeilen);
                // Duplicates are judged only against earlier imported examples of the same event,
                // by their joined text, so identical text from other sources does not block an
                // import.
                if (wissen.Beispiele.Any(x => x.Ereignis == ev.Kennung && x.Quelle == Beispielquelle.Eingespielt && x.Text == text))
                    continue;
                // Imported examples count as confirmed and carry a fixed recording label and no
                // file.
                wissen.Beispiele.Add(new Beispiel
                {
                    Art = ev.Beispielart,
                    Ereignis = ev.Kennung,
                    Bereich = wb.Bereich,
                    Zeilen = [.. wb.Zeilen],
                    Quelle = Beispielquelle.Eingespielt,
                    Bestaetigt = true,
                    Aufnahme = "(eingespielt)",
                    Datei = "",
                });
                beispiele++;
            }
        }
        // The counts of new events, added words and added examples, for reporting to the caller.
        return (neu, woerter, beispiele);
    }

    /// <summary>
    /// Joins the game key, a timestamp to the minute in year-month-day-hourminute form and the
    /// ".erkennung.json" ending.
    /// </summary>
    public static string Dateiname(string spiel, DateTime wann) =>
        $"{Beispielsammlung.Schluessel(spiel)}-{wann:yyyy-MM-dd-HHmm}{Endung}";

}
