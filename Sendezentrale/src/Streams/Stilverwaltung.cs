using Sendezentrale.Betrieb;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// Stile sind der Vertrag zwischen Redaktion und Maschine: Die Redaktion verteilt sie an die Termine,
/// die Regie spielt für jeden seine Videos.
///
/// Hier liegt, was ohne OBS und ohne Oberfläche geprüft werden kann: welche Stile es gibt, welche
/// Videos sie haben, und ob ein Termin einen Stil nennt, der nicht da ist.
public static class Stilverwaltung
{
    /// Eine Zeile je Stil. «sprachen» geht an Bildsprachen.Ergaenzen; wer keine Liste gibt, bekommt,
    /// was Ergaenzen allein liefert.
    public static IReadOnlyList<Stilzeile> Uebersicht(
        IEnumerable<Stil> stile,
        IEnumerable<Streamtermin>? termine = null,
        DateTime? jetzt = null,
        IEnumerable<Bildsprache>? sprachen = null)
    {
        // A null list is passed on as null, not as an empty list, so Ergaenzen decides the
        // fallback itself.
        var sprachliste = Bildsprachen.Ergaenzen(sprachen is null ? null : [.. sprachen]);
        var liste = stile.ToList();
        var stunde = jetzt ?? DateTime.Now;
        // Cancelled and past dates are left out, so the count in each row covers only dates still
        // to come.
        var kommende = (termine ?? Array.Empty<Streamtermin>()).Where(t => !t.Abgesagt && !t.Vorbei(stunde)).ToList();
        return liste.Select((s, i) => new Stilzeile
        {
            Name = s.Name, Kennung = s.Quellenmarke.Length > 0 ? s.Quellenmarke : "—",
            Bildsprache = Bildsprachen.Finden(sprachliste, s.Bildstil).Name,
            Videos = Videostand(s),
            Termine = kommende.Count(t => string.Equals(t.Stil.Trim(), s.Name.Trim(), StringComparison.OrdinalIgnoreCase)),
            Erster = i == 0,
        }).ToList();
    }

    /// In einer Zeile: was da ist und was fehlt — Intro, Pausenschleife und Outro, dazu ein ♪, wenn
    /// der Stil Musik hat. Ob die Dateien auch da sind, prüft «Pruefen».
    public static string Videostand(Stil s)
    {
        const string fehlt = "—";
        return string.Join(" · ",
            s.Startvideo.Trim().Length > 0 ? "Intro" : fehlt,
            s.Pausenvideo.Trim().Length > 0 ? Sprache.T("Pause") : fehlt,
            s.Endvideo.Trim().Length > 0 ? "Outro" : fehlt)
            + (s.HatMusik ? " · ♪" : string.Empty);
    }

    /// Was bei den Stilen auffällt, in dieser Reihenfolge:
    ///  - ein ausstehender Termin nennt einen Stil, den es nicht gibt — die Regie nähme den ersten;
    ///  - ein Stil verweist auf eine Video- oder Musikdatei, die es nicht gibt;
    ///  - zu einer Kennung kennt OBS keine einzige Quelle;
    ///  - zwei Stile heißen gleich (ohne Groß/Klein) — am Termin ist nur der erste wählbar;
    ///  - ein Stil hat keine Kennung;
    ///  - ein Stil hat kein einziges Video.
    public static IReadOnlyList<Stilbefund> Pruefen(
        IEnumerable<Stil> stile,
        IEnumerable<Streamtermin>? termine = null,
        string? streamingordner = null,
        Func<string, bool>? dateiDa = null,
        IEnumerable<string>? obsQuellen = null,
        DateTime? jetzt = null,
        string? musikordner = null)
    {
        var liste = stile.ToList();
        var befunde = new List<Stilbefund>();
        var stunde = jetzt ?? DateTime.Now;

        // With no style there is no fallback, so this single warning replaces every other check.
        if (liste.Count == 0)
        {
            befunde.Add(new Stilbefund
            {
                Stufe = Stilstufe.Warnung,
                Text = Sprache.T("Es gibt keinen einzigen Stil."),
                Rat = Sprache.T("Ohne Stil gibt es kein Intro, keine Pausenschleife, kein Outro und kein Rezept fürs Thumbnail."),
            });
            return befunde;
        }

        foreach (var t in (termine ?? Array.Empty<Streamtermin>()).Where(t => !t.Abgesagt && !t.Vorbei(stunde)))
        {
            if (Stilkatalog.Kennt(liste, t.Stil)) continue;
            // The first style in the list is named as the replacement, which is why order matters
            // and why Entfernen never removes the last one.
            var ersetzt = liste[0].Name;
            befunde.Add(new Stilbefund
            {
                Stufe = Stilstufe.Warnung, Stil = t.Stil,
                Text = Sprache.T("«{0}» am {1} nennt den Stil «{2}» — den gibt es nicht.",
                    t.Titel, Sprache.Zeit(t.Beginn, "dd.MM. HH:mm", "MMM d, h:mm tt"), t.Stil),
                Rat = Sprache.T("Die Regie nähme wortlos «{0}». Stil anlegen oder am Termin einen anderen wählen.", ersetzt),
            });
        }

        // The file check runs only when the caller gives a test; without one, missing files are
        // not reported.
        if (dateiDa is not null)
        {
            foreach (var s in liste)
            foreach (var (feld, wert, inMusikordner) in Videofelder(s).Where(v => v.Wert.Trim().Length > 0))
            {
                // Music fields resolve against the music folder only when one is given; otherwise
                // they, like the videos, resolve against the streaming folder.
                var voll = Pfadhilfe.Voll(wert, inMusikordner && !string.IsNullOrWhiteSpace(musikordner) ? musikordner : streamingordner);
                // An empty full path is skipped rather than reported as missing.
                if (voll.Length == 0 || dateiDa(voll)) continue;
                befunde.Add(new Stilbefund
                {
                    Stufe = Stilstufe.Warnung, Stil = s.Name,
                    Text = Sprache.T("«{0}»: {1} zeigt auf eine Datei, die es nicht gibt.", s.Name, Sprache.T(feld)),
                    Rat = voll,
                });
            }
        }

        if (obsQuellen is not null)
        {
            var quellen = obsQuellen.ToList();
            // Styles sharing a mark, compared case-insensitively, produce one finding that lists
            // all their names, not one finding per style.
            foreach (var marke in liste.Where(s => s.Quellenmarke.Length > 0)
                .GroupBy(s => s.Quellenmarke, StringComparer.OrdinalIgnoreCase))
            {
                // A substring match is enough: any OBS source whose name contains the mark counts
                // as present.
                if (quellen.Any(q => q.Contains(marke.Key, StringComparison.OrdinalIgnoreCase))) continue;
                befunde.Add(new Stilbefund
                {
                    Stufe = Stilstufe.Warnung, Stil = marke.First().Name,
                    Text = Sprache.T("Zur Kennung «{0}» kennt OBS keine einzige Quelle — genutzt von {1}.",
                        marke.Key, string.Join(", ", marke.Select(s => s.Name))),
                    Rat = Sprache.T("«Alle Stile in OBS anlegen» baut sie, sofern die Videos hinterlegt sind — sonst dem Stil die Kennung eines vorhandenen Satzes geben."),
                });
            }
        }

        // Duplicates are grouped by trimmed name ignoring case; the count in the message can be
        // more than two even though the advice says "both".
        foreach (var gruppe in liste.GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            befunde.Add(new Stilbefund
            {
                Stufe = Stilstufe.Warnung, Stil = gruppe.Key,
                Text = Sprache.T("«{0}» steht {1}-mal in der Liste.", gruppe.Key, gruppe.Count()),
                Rat = Sprache.T("Am Termin ist nur der erste wählbar — einen der beiden umbenennen oder entfernen."),
            });
        }

        // A mark counts as present when its length is nonzero, without trimming, unlike names.
        foreach (var s in liste.Where(s => s.Quellenmarke.Length == 0))
        {
            befunde.Add(new Stilbefund
            {
                Stufe = Stilstufe.Hinweis, Stil = s.Name,
                Text = Sprache.T("«{0}» hat keine Quellenkennung.", s.Name),
                Rat = Sprache.T("Ohne Kennung baut «Alle Stile in OBS anlegen» seine Videos nicht — der Stream liefe ohne Intro, Pause und Outro."),
            });
        }

        foreach (var s in liste.Where(s => !s.HatVideos))
        {
            befunde.Add(new Stilbefund
            {
                Stufe = Stilstufe.Hinweis, Stil = s.Name,
                Text = Sprache.T("«{0}» hat kein einziges Video.", s.Name),
                Rat = Sprache.T("«Videos suchen» holt sie aus dem Streaming-Ordner."),
            });
        }

        return befunde;
    }

    /// Die Dateifelder eines Stils: wie das Feld heißt, was darin steht, und ob es im Musikordner liegt.
    public static IReadOnlyList<(string Feld, string Wert, bool InMusikordner)> Videofelder(Stil s) =>
    [
        ("Das Intro", s.Startvideo, false),
        ("Das Schlussbild des Intros", s.Startschlussbild, false),
        ("Die Pausenschleife", s.Pausenvideo, false),
        ("Das Outro", s.Endvideo, false),
        ("Das Schlussbild des Outros", s.Endschlussbild, false),
        ("Die Startmusik", s.Startmusik, true),
        ("Die Pausenmusik", s.Pausenmusik, true),
        ("Die Endmusik", s.Endmusik, true),
    ];

    /// Benennt einen Stil um — und zieht seine Termine mit, denn ein Termin, der einen Stil nennt, den
    /// es nicht mehr gibt, wäre eine Warnung. Die geänderten Termine werden zurückgegeben: Der Aufrufer
    /// sichert sie. Gibt es den neuen Namen schon, bleibt alles, wie es ist.
    public static IReadOnlyList<Streamtermin> Umbenennen(IEnumerable<Stil> stile, IEnumerable<Streamtermin> termine, string alt, string neu)
    {
        var altName = alt.Trim();
        var neuName = neu.Trim();
        // An empty name or an identical name, compared with case, changes nothing; a change in
        // case only, such as "comic" to "Comic", still goes ahead.
        if (altName.Length == 0 || neuName.Length == 0 || string.Equals(altName, neuName, StringComparison.Ordinal)) return Array.Empty<Streamtermin>();

        var liste = stile.ToList();
        var treffer = liste.FirstOrDefault(s => string.Equals(s.Name.Trim(), altName, StringComparison.OrdinalIgnoreCase));
        if (treffer is null) return Array.Empty<Streamtermin>();
        // Another style already using the new name blocks the rename; the style being renamed is
        // excluded, so a change in case alone passes.
        if (liste.Any(s => !ReferenceEquals(s, treffer) && string.Equals(s.Name.Trim(), neuName, StringComparison.OrdinalIgnoreCase)))
            return Array.Empty<Streamtermin>();   // Zwei Stile gleichen Namens am Termin → unwählbar.

        treffer.Name = neuName;
        // Every date with the old name is moved, including past and cancelled ones, so none is
        // left pointing at a name that no longer exists.
        var geaendert = (termine ?? Array.Empty<Streamtermin>())
            .Where(t => string.Equals(t.Stil.Trim(), altName, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var t in geaendert) t.Stil = neuName;
        return geaendert;
    }

    /// Legt einen leeren Stil an — nur Name und Kennung; Videos und Bildanweisung trägt die Redaktion
    /// nach.
    public static Stil? Anlegen(List<Stil> stile, string name, string kennung)
    {
        var stilname = name.Trim();
        if (stilname.Length == 0) return null;
        // An existing name, compared trimmed and case-insensitively, returns null and leaves the
        // list unchanged.
        if (stile.Any(s => string.Equals(s.Name.Trim(), stilname, StringComparison.OrdinalIgnoreCase)))
            return null;   // Gleichnamig: am Termin wäre nur der erste wählbar.
        var neu = new Stil { Name = stilname, Quellenkennung = kennung.Trim() };
        stile.Add(neu);
        return neu;
    }

    /// Legt den Stil als Kopie an — für den Satz, der vom gewohnten nur abweichen soll. Der Name ist
    /// der nächste freie nach dem Vorbild.
    public static Stil? Verdoppeln(List<Stil> stile, string name)
    {
        // Matching is trimmed and case-insensitive; with duplicates, the first one found is the
        // one copied.
        var vorlage = stile.FirstOrDefault(s => string.Equals(s.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (vorlage is null) return null;
        var kopie = vorlage.Kopie();
        // The new name comes from the trimmed name of the original, so the copy never sits under
        // the same name.
        kopie.Name = Stilkatalog.FreierName(stile, vorlage.Name.Trim());
        stile.Add(kopie);
        return kopie;
    }

    /// Entfernt einen Stil — nie den letzten.
    public static bool Entfernen(List<Stil> stile, string name)
    {
        // The count check comes before the lookup, so a one-style list returns false even for a
        // name that does not exist.
        if (stile.Count <= 1) return false;
        var zu = stile.FirstOrDefault(s => string.Equals(s.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (zu is null) return false;
        // Only the first style with that name is removed; a duplicate stays in the list.
        stile.Remove(zu);
        return true;
    }

    /// Welche ausstehenden Termine nennen diesen Stil — für die Frage, ob's beim Entfernen einen
    /// wirklich angeht.
    public static IReadOnlyList<Streamtermin> TermineAn(IEnumerable<Streamtermin> termine, string stilname, DateTime? jetzt = null)
    {
        var stunde = jetzt ?? DateTime.Now;
        return (termine ?? Array.Empty<Streamtermin>())
            .Where(t => !t.Abgesagt && !t.Vorbei(stunde))
            .Where(t => string.Equals(t.Stil.Trim(), stilname.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}

/// Eine Stil-Zeile der Übersicht: Kennung, Bildsprache, welche Videos da sind und wie viele
/// ausstehende Termine den Stil nennen.
public sealed class Stilzeile
{
    public string Name { get; init; } = string.Empty;
    public string Kennung { get; init; } = string.Empty;
    public string Bildsprache { get; init; } = string.Empty;
    public string Videos { get; init; } = string.Empty;
    public int Termine { get; init; }
    /// Der erste Stil der Liste springt ein, wo ein Termin einen unbekannten Stil nennt.
    public bool Erster { get; init; }

    /// <summary>
    /// Zero is shown as a dash, the same sign Videostand uses for a missing part.
    /// </summary>
    public string TermineText => Termine != 0 ? Termine.ToString() : "—";
    public string Rang => Erster ? Sprachen.Sprache.T("springt ein") : string.Empty;
    public override string ToString() => Name;
}

/// Ein Hinweis auf einen Stil — Warnungen tragen ein ⚠, alles andere einen Punkt.
public sealed class Stilbefund
{
    public Stilstufe Stufe { get; init; }
    public string Zeichen => Stufe == Stilstufe.Warnung ? "⚠" : "•";
    public string Text { get; init; } = string.Empty;
    public string Rat { get; init; } = string.Empty;
    /// Der Stil, um den es geht — die Übersicht hängt die Hinweise an ihn.
    public string Stil { get; init; } = string.Empty;
    public override string ToString() => Zeichen + " " + Text;
}
