namespace Sendezentrale.Erkennung;

using Sendezentrale.Highlights;

/// <summary>Macht aus einem Spielwissen der ersten Fassung eines der jetzigen.
/// Rein auf den Daten, ohne Anzeige — im Kern steht es dadurch auch unter der
/// Prüfung, während die Tür für gespeicherte Fassungen zu ist.</summary>
public static class Erkennungsumzug
{
    public const int Fassung = 3;

    public const string KillFarbe = "#8B7CF6";
    public const string TodFarbe = "#E87676";
    public const string BeginnFarbe = "#3FB68B";
    public const string EndeFarbe = "#F2B84B";
    public const string SiegFarbe = "#6BCB77";
    public const string NiederlageFarbe = "#FF8C42";

    public const string KillVorlagenname = "Kill (Kill-Feed, dein Name links)";
    public const string TodVorlagenname = "Tod (Kill-Feed, dein Name rechts)";

    /// <summary>Kill: der eigene Name steht links im Kill-Feed, gezählt unter
    /// «Kills».</summary>
    public static Erkennungsereignis KillVorlage() => new()
    {
        // TKI-266 / TKI-509: «Kills» statt «Kill» als Zählerbezeichnung — «Kill: 1»
        // klingt wie eine einzelne Benachrichtigung (also die Produktsicht des
        // Einwands) und lässt offen, ob die Gesamtzahl angezeigt wird; «Kills: 1»
        // macht beides klar.
        Kennung = "kill", Name = "Kill", Rolle = Ereignisrolle.Moment, Farbe = KillFarbe,
        Namensseite = Namensseite.Links, ImZaehler = true, Anzeige = "Kills",
    };

    public static Erkennungsereignis TodVorlage() => new()
    {
        Kennung = "tod", Name = "Tod", Rolle = Ereignisrolle.Moment, Farbe = TodFarbe,
        Namensseite = Namensseite.Rechts, ImZaehler = true, Anzeige = "Tode",
    };

    /// <summary>Vorbaustückchen für das Werkzeug: Name, ausgefülltes Ereignis.
    /// Kill und Tod werden ausgelassen, wenn es sie im Spielwissen schon gibt
    /// (gleich, ob von Hand oder durch einen früheren Umzug).</summary>
    public static IReadOnlyList<(string Name, Erkennungsereignis Ereignis)> Vorlagen(
        IReadOnlyList<Erkennungsereignis> alle)
    {
        var ausliste = new List<(string Name, Erkennungsereignis Ereignis)>();
        if (!alle.Any(a => a.Kennung == "kill")) ausliste.Add((KillVorlagenname, KillVorlage()));
        if (!alle.Any(a => a.Kennung == "tod")) ausliste.Add((TodVorlagenname, TodVorlage()));
        foreach (Ereignisart a in Ereignisart.Rennvorlage())
        {
            ausliste.Add((a.Name, new Erkennungsereignis
            {
                Name = a.Name, Rolle = Ereignisrolle.Moment, Farbe = a.Farbe,
                Woerter = [.. a.Schluesselwoerter], MitNamen = true,
            }));
        }
        ausliste.AddRange(Zaehlervorlagen());
        return ausliste;
    }

    /// <summary>Die Zählervorlagen für das Rennspiel. Rundennummer und Position
    /// stehen als Wort da und laufen als Zahl mit, Boxenstopps wollen gezählt
    /// sein — eigenen Vorlagennamen geben, wie bei Kill und Tod.</summary>
    public static IReadOnlyList<(string Name, Erkennungsereignis Ereignis)> Zaehlervorlagen() => [
        ("Runde (abgelesen, «RUNDE 7/24»)", new Erkennungsereignis
        {
            Name = "Runde", Rolle = Ereignisrolle.Moment, Farbe = "#5DA9E9",
            Woerter = ["Runde", "Lap"], ImZaehler = true, Anzeige = "Runde",
            Wert = Zaehlwert.Abgelesen,
        }),
        ("Boxenstopp (gezählt, «Box 1»)", new Erkennungsereignis
        {
            Name = "Boxenstopp", Rolle = Ereignisrolle.Moment, Farbe = SiegFarbe,
            Woerter = ["pit stop", "pitstop", "boxenstopp", "in pit lane"],
            ImZaehler = true, Anzeige = "Box", Wert = Zaehlwert.Gezaehlt,
        }),
        ("Position (abgelesen, «P3»)", new Erkennungsereignis
        {
            Name = "Position", Rolle = Ereignisrolle.Moment, Farbe = "#E6E9EF",
            Woerter = ["Pos", "Position"], ImZaehler = true, Anzeige = "P",
            Wert = Zaehlwert.Abgelesen,
        }),
    ];

    /// <summary>Kennung für die Vorlage: ihre eigene, kurz und stabil, wenn frei,
    /// sonst eine neue aus dem Namen.</summary>
    public static string KennungNeu(Erkennungsereignis vorlage, string name,
        IReadOnlyList<Erkennungsereignis> alle)
        => vorlage.Kennung.Length > 0 && !alle.Any(a => a.Kennung == vorlage.Kennung)
            ? vorlage.Kennung
            : Ereigniskennung.Neu(name, alle);

    /// <summary>Das Grundwissen für eine noch leere Sammlung: Kill und Tod mit
    /// ihren Seiten, Rundenbeginn, Rundenende, Sieg und Niederlage. Die Ausarten
    /// kommen als Vorlagen vom Werkzeug.</summary>
    public static List<Erkennungsereignis> Grundausstattung() => [
        KillVorlage(),
        TodVorlage(),
        new() { Kennung = "rundenbeginn", Name = "Rundenbeginn", Rolle = Ereignisrolle.Rundengrenze,
            Seite = Rundenseite.Beginn, Farbe = BeginnFarbe },
        new() { Kennung = "rundenende", Name = "Rundenende", Rolle = Ereignisrolle.Rundengrenze,
            Seite = Rundenseite.Ende, Farbe = EndeFarbe },
        new() { Kennung = "sieg", Name = "Sieg", Rolle = Ereignisrolle.Rundenausgang, Farbe = SiegFarbe },
        new() { Kennung = "niederlage", Name = "Niederlage", Rolle = Ereignisrolle.Rundenausgang,
            Farbe = NiederlageFarbe },
    ];

    /// <summary>Schiebt das Wissen an die aktuelle Fassung heran — der erste
    /// Zug (unter 1) bringt Grundausstattung, Rundenwörter und Ereignisarten in
    /// die Ereignisse, der zweite (unter 2) setzt die Namensseite von Kill und
    /// Tod, der dritte (unter 3) macht beide zu gezählten. <c>true</c>, wenn
    /// sich etwas geändert hat.</summary>
    public static bool Umziehen(Spielwissen wissen)
    {
        // Set by any step that changes the data, so callers can tell whether the knowledge needs
        // saving again.
        bool aucha = false;
        if (wissen.Umzug < 1)
        {
            foreach (Erkennungsereignis a in Grundausstattung())
            {
                // Existing events with the same identifier win, so a hand-made "kill" keeps its
                // own settings and only missing basics are added.
                if (Finden(wissen, a.Kennung) is null) wissen.Ereignisse.Add(a);
            }
            if (wissen.Runden is { } runden)
            {
                WoerterDazu(wissen, "rundenbeginn", runden.Beginn);
                WoerterDazu(wissen, "sieg", runden.Sieg);
                WoerterDazu(wissen, "niederlage", runden.Niederlage);
                WoerterDazu(wissen, "rundenende", runden.Ende);
            }
            // Ist die Kennung am Ziel schon belegt, bekommt die Ereignisart eine
            // eigene, neue Kennung.
            foreach (Ereignisart a in wissen.Ereignisarten.Where(x => x.Kennung.Length > 0 || x.Name.Trim().Length > 0))
            {
                string kennung = a.Kennung.Length > 0 ? a.Kennung : Ereignisart.KennungAus(a.Name);
                Erkennungsereignis? vorhanden = Finden(wissen, kennung);
                // Only a plain Moment that is not a feed event absorbs the words; boundaries,
                // outcomes and feed events keep theirs and the type gets a fresh identifier
                // instead.
                if (vorhanden is not null && vorhanden.Rolle == Ereignisrolle.Moment && !vorhanden.Feed)
                {
                    // Eigenes Ereignis gleicher Kennung: zusammenfallen lassen
                    // statt ein zweites zu bauen.
                    WoerterDazu(wissen, kennung, a.Schluesselwoerter);
                    continue;
                }
                // The fresh identifier is built against the event list as it grows, so two types
                // clashing with the same event also get distinct identifiers.
                if (vorhanden is not null) kennung = Ereigniskennung.Neu(a.Name, wissen.Ereignisse);
                wissen.Ereignisse.Add(new Erkennungsereignis
                {
                    Kennung = kennung,
                    Name = a.Name.Trim().Length > 0 ? a.Name.Trim() : kennung,
                    Rolle = Ereignisrolle.Moment,
                    Farbe = a.Farbe,
                    Woerter = [.. a.Schluesselwoerter.Where(w => w.Trim().Length > 0).Select(w => w.Trim())],
                    MitNamen = a.MitNamen,
                });
            }
            aucha = true;
        }
        if (wissen.Umzug < 2)
        {
            // Only sides still at Egal are set, so a side chosen by hand stays; events other than
            // kill and tod are left alone.
            foreach (Erkennungsereignis a in wissen.Ereignisse.Where(e => e is { Rolle: Ereignisrolle.Moment, Namensseite: Namensseite.Egal }))
            {
                if (a.Kennung == "kill") a.Namensseite = Namensseite.Links;
                else if (a.Kennung == "tod") a.Namensseite = Namensseite.Rechts;
            }
            aucha = true;
        }
        if (wissen.Umzug < 3)
        {
            // TKI-283: die Kill-Feed-Ereignisse kommen als gezählte (Schalter
            // und Bezeichnung) — eine schon gesetzte Bezeichnung bleibt.
            foreach (Erkennungsereignis a in wissen.Ereignisse.Where(e => e.Rolle == Ereignisrolle.Moment && e.Kennung is "kill" or "tod"))
            {
                a.ImZaehler = true;
                // A label already set is kept; an empty or default name becomes the plural
                // "Kills"/"Tode", and a custom name like "Frag" becomes the label itself.
                if (a.Anzeige.Trim().Length == 0)
                {
                    a.Anzeige = a.Kennung == "kill"
                        ? (a.Name.Trim() is "" or "Kill" ? "Kills" : a.Name.Trim())
                        : (a.Name.Trim() is "" or "Tod" ? "Tode" : a.Name.Trim());
                }
            }
            // Only the last step raises the version, straight to 3, so an interrupted migration
            // reruns every step whose condition still holds; steps one and two are written to be
            // repeatable.
            wissen.Umzug = 3;
            aucha = true;
        }
        // Beispiele ohne Ereigniskennung bekommen die Kennung aus ihrer Art —
        // für ältere Dateien.
        foreach (Beispiel b in wissen.Beispiele.Where(b => b.Ereignis.Length == 0 && b.Art != Beispielart.Alltag))
        {
            // Kinds with no matching identifier return an empty string and the example stays
            // untouched, so this loop can run on every call without repeating work.
            string kennung = Ereigniskennung.Von(b.Art);
            if (kennung.Length != 0)
            {
                b.Ereignis = kennung;
                aucha = true;
            }
        }
        // Runs on every call, not only below version 3, so a target value out of range is
        // corrected even in current files.
        int gebaendigt = Erkennungsziel.Gebaendigt(wissen.Ziel);
        if (gebaendigt != wissen.Ziel)
        {
            wissen.Ziel = gebaendigt;
            aucha = true;
        }
        return aucha;
    }

    public static Erkennungsereignis? Finden(Spielwissen wissen, string kennung)
        => wissen.Ereignisse.FirstOrDefault(e => string.Equals(e.Kennung, kennung, StringComparison.Ordinal));

    // ----- Zusammenlegung (als Feedmuster, TKI-516) -----
    // Das Zusammenlegen liegt hier und nicht nur im Werkzeug, weil es drei Dinge
    // auf einmal tut: die Beispiele umbuchen, die Wörter am Ziel ergänzen und das
    // verlassene Thema aus dem Wissen nehmen — und weil die Prüfung die
    // billigste Absicherung ist, die es gibt (Sammlung fassen, zusammenlegen,
    // Bericht ansehen — auf den Daten, ohne Anzeige).

    /// <summary>Was Zusammenlegen bewegt (oder bewegen würde) — für die Rückfrage und für den Knopf.</summary>
    public sealed record Zusammenlegung(int Beispiele, int Woerter);

    /// <summary>
    /// Merging an event into itself is refused, as is merging across roles; for round boundaries a
    /// start may only merge with a start and an end with an end.
    /// </summary>
    public static bool Zusammenlegbar(Erkennungsereignis ziel, Erkennungsereignis anderes)
        => !string.Equals(ziel.Kennung, anderes.Kennung, StringComparison.Ordinal)
           && ziel.Rolle == anderes.Rolle
           && (ziel.Rolle != Ereignisrolle.Rundengrenze || ziel.Seite == anderes.Seite);

    /// <summary>Was das Zusammenlegen bewegte: die Beispiele, die übergehen, und die
    /// Wörter, die das Ziel dabei neu bekäme.</summary>
    public static Zusammenlegung Vorschau(Spielwissen wissen, Erkennungsereignis ziel, Erkennungsereignis anderes)
        => new(
            Beispiele: wissen.Beispiele.Count(b => b.Ereignis == anderes.Kennung),
            Woerter: anderes.Woerter.Select(w => Feeddeutung.Normalisieren(w))
                .Where(n => n.Length > 0 && !ziel.Woerter.Any(w => Feeddeutung.Normalisieren(w) == n))
                .Distinct().Count());

    public static Zusammenlegung Zusammenlegen(Spielwissen wissen, Erkennungsereignis ziel, Erkennungsereignis anderes)
    {
        if (!Zusammenlegbar(ziel, anderes))
        {
            throw new ArgumentException($"«{anderes.Name}» lässt sich nicht in «{ziel.Name}» legen.",
                nameof(anderes));
        }
        // Read before WoerterDazu, because the hand-chosen state of the target must be judged
        // before the other event's words are added to it.
        bool handgewahlt = ziel.Handwoerter.Count > 0;
        int woerter = WoerterDazu(wissen, ziel.Kennung, anderes.Woerter);
        if (ziel.Namensseite is Namensseite.Egal) ziel.Namensseite = anderes.Namensseite;
        // Mit-Namen müssen am Ziel zum ersten Wort passen — ein Ereignis steht für eine
        // Beschreibung (von Hand vom Werkzeug, gefasste vom Mitschreiben), und deren
        // eine spielt die Wörter allein, die andere nur mit dem Namen des gehörten
        // Spielers. Mischen machte das Feed lahm und die Wörter an der Stelle falsch;
        // solange am Ziel nur Vorlagen-Wörter stehen, darf umgestellt werden (TKI-508).
        if (!handgewahlt && anderes.Handwoerter.Count > 0) ziel.MitNamen = anderes.MitNamen;
        int beispiele = 0;
        // ToList takes a snapshot before the examples are changed, since reassigning Ereignis
        // would otherwise alter the set the filter is iterating.
        foreach (Beispiel b in wissen.Beispiele.Where(b => b.Ereignis == anderes.Kennung).ToList())
        {
            b.Ereignis = ziel.Kennung;
            b.Art = ziel.Beispielart;
            beispiele++;
        }
        // Was über das verlassene Thema gemerkt ist, gilt für das Ziel nicht mehr.
        wissen.Markenpruefungen.Remove(anderes.Kennung);
        // The target's marks are dropped too, because its examples and words have changed and
        // earlier checks no longer hold for it.
        wissen.Markenpruefungen.Remove(ziel.Kennung);
        // Removed last, after words and examples have been moved, since WoerterDazu and the
        // example lookup still rely on both identifiers.
        wissen.Ereignisse.Remove(anderes);
        return new Zusammenlegung(beispiele, woerter);
    }

    /// <summary>Schreibt die Ablage um, wenn ein Thema in ein anderes gelegt wurde:
    /// bei Rundenausgängen die Ausgänge an Momenten und Runden, sonst Ablesungen und
    /// Momente auf das Ziel.</summary>
    public static int MarkenUmschreiben(Markenablage.Stand stand, Erkennungsereignis anderes, Erkennungsereignis ziel)
    {
        var umgezogen = 0;
        if (ziel.Rolle == Ereignisrolle.Rundenausgang)
        {
            // Maps a stored outcome text to an identifier: the fixed labels "Sieg"/"Niederlage",
            // the other event's name in any case, otherwise the lowercase text, so "SIEG" and
            // "Sieg" reach the same identifier.
            string im(string a) => a == "Sieg" ? "sieg"
                : a == "Niederlage" ? "niederlage"
                : string.Equals(a, anderes.Name, StringComparison.OrdinalIgnoreCase) ? anderes.Kennung : a.ToLowerInvariant();
            // Was am Rundenende steht, folgt dem Ereignis der Runde.
            foreach (Kampfmoment moment in stand.Momente.Where(m =>
                m.Art == Momentart.Rundenende && im(m.Ausgang) == anderes.Kennung))
            {
                moment.Ausgang = ziel.Name;
                umgezogen++;
            }
            // Rounds are changed but not counted; the return value reports only moved moments.
            foreach (Runde runde in stand.Runden.Concat(stand.Erkannt ?? []).Where(r => im(r.Ausgang) == anderes.Kennung))
            {
                runde.Ausgang = ziel.Name;
            }
            return umgezogen;
        }
        // A target with no moment kind has nothing to rewrite to, so ablage entries stay as they
        // are and nothing is reported.
        if (ziel.Momentart is not { } art) return 0;
        foreach (Ablesung ablesung in stand.Ablesungen.Where(a => a.Kennung == anderes.Kennung))
        {
            ablesung.Kennung = ziel.Kennung;
            umgezogen++;
        }
        // Only moments of kind Ereignis carry an event identifier; for other kinds it is cleared
        // so the moment falls back to its kind.
        string ereignis = art == Momentart.Ereignis ? ziel.Kennung : string.Empty;
        foreach (Kampfmoment moment in stand.Momente.Where(m =>
                     Ereigniskennung.Von(m) == anderes.Kennung && (m.Art != art || m.Ereignis != ereignis)))
        {
            moment.Art = art;
            moment.Ereignis = ereignis;
            umgezogen++;
        }
        return umgezogen;
    }

    /// <summary>Legt Wörter an einem Ereignis an, ohne Doppelte — verglichen wird
    /// nach <see cref="Feeddeutung.Normalisieren"/>.</summary>
    public static int WoerterDazu(Spielwissen wissen, string kennung, IEnumerable<string> woerter)
    {
        Erkennungsereignis? ereignis = Finden(wissen, kennung);
        if (ereignis is null) return 0;
        var zugefuegt = 0;
        foreach (string wort in woerter)
        {
            // Mehrfache Leerzeichen, Tabs und Zeilenumbrüche werden zu einem Leerzeichen.
            string bereinigt = string.Join(" ", wort.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            string schluessel = Feeddeutung.Normalisieren(bereinigt);
            // Words that normalise to nothing are dropped and not counted.
            if (schluessel.Length == 0) continue;
            if (ereignis.Woerter.Any(w => Feeddeutung.Normalisieren(w) == schluessel)) continue;
            ereignis.Woerter.Add(bereinigt);
            zugefuegt++;
        }
        return zugefuegt;
    }
}
