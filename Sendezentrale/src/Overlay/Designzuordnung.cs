using Sendezentrale.Spiele;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Overlay;

/// <summary>
/// Welches Overlaydesign zum Termin gehört. Der Terminplan speichert den
/// Namen des Designs (Feld <c>Design</c>). Fehlt der Name oder kennt ihn kein
/// Design mehr, nimmt der Abend ein Design, das zum Spiel passt, sonst eines
/// ohne Spiel, sonst das erste vorhandene. Dazu die Namensbildung für Designs,
/// die nach einem Spiel heißen. Reine Zuordnung, keine Dateien.
/// </summary>
public static class Designzuordnung
{
    /// <summary>
    /// Das Design fuer diesen Termin. Erst der gespeicherte Name, dann ein
    /// Design, das zum Spiel passt, sonst eines ohne Spiel, sonst das erste
    /// vorhandene.
    /// </summary>
    public static Overlaydesign? Finden(
        Streamtermin? termin, IReadOnlyList<Overlaydesign> designs)
    {
        // Without designs nothing can be assigned; the fallback below relies on at least one
        // design existing.
        if (designs.Count == 0)
        {
            return null;
        }
        // A null appointment or a blank design name skips straight to the game-based choice; names
        // compare trimmed and case-insensitively.
        var gewuenscht = termin?.Design.Trim() ?? string.Empty;
        if (gewuenscht.Length > 0)
        {
            var gefunden = designs.FirstOrDefault(d =>
                string.Equals(d.Name.Trim(), gewuenscht, StringComparison.OrdinalIgnoreCase));
            if (gefunden is not null)
            {
                return gefunden;
            }
        }
        // Reached both when no name is stored and when the stored name no longer matches any
        // design, for instance after a deletion.
        return UeberDasSpiel(termin?.Spiel, designs);
    }

    /// <summary>
    /// Kennt der Designbestand diesen Namen? Groß- und Kleinschreibung sowie
    /// Leerzeichen am Rand zählen nicht.
    /// </summary>
    public static bool Kennt(IReadOnlyList<Overlaydesign> designs, string? name) =>
        name is not null && name.Trim().Length > 0 &&
        designs.Any(d => string.Equals(d.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Overlaydesign? UeberDasSpiel(
        string? spiel, IReadOnlyList<Overlaydesign> designs)
    {
        if (spiel is not null && spiel.Trim().Length > 0)
        {
            var treffer = designs.FirstOrDefault(d =>
                Spielekatalog.NamenPassen(d.Spiel, spiel));
            if (treffer is not null)
            {
                return treffer;
            }
        }
        // Order of fallback: first design matching the game, then the first design without a game,
        // then simply the first design. With a non-empty list this never returns null.
        return designs.FirstOrDefault(d => d.Spiel.Trim().Length == 0) ?? designs.FirstOrDefault();
    }

    /// <summary>
    /// Trägt allen Terminen ohne Design-Eintrag eines nach Spiel zu — ein
    /// einmaliger Zug beim Laden, damit die Zuordnung danach am Namen hängt
    /// und nicht daran, welches Spiel das aktuelle war. Gibt die Zahl der
    /// geänderten Termine zurück (zum Speichern).
    /// </summary>
    public static int Umziehen(
        IEnumerable<Streamtermin> termine, IReadOnlyList<Overlaydesign> designs)
    {
        if (designs.Count == 0)
        {
            return 0;
        }
        var geaendert = 0;
        // Only appointments with a blank design entry are touched, so an existing assignment is
        // never overwritten, and running this again changes nothing.
        foreach (var termin in termine.Where(t => t.Design.Trim().Length == 0))
        {
            var design = UeberDasSpiel(termin.Spiel, designs);
            if (design is not null)
            {
                // The untrimmed design name is stored; lookups trim both sides, so surrounding
                // spaces still match.
                termin.Design = design.Name;
                geaendert++;
            }
        }
        return geaendert;
    }

    /// <summary>
    /// Benennt die Verweise auf ein Design um — in allen Terminen (auch in den
    /// Abschnitten der Mehrspiel-Abende), in den Wochenplänen, in den Serien und in
    /// den Anlassterminen. <paramref name="plan"/> ist <c>null</c>, wenn keine
    /// Planung vorliegt. Liefert die geänderten Termine — sie sind zu speichern —
    /// und ob an der Planung etwas geändert wurde.
    /// </summary>
    public static (List<Streamtermin> Termine, bool Planung) VerweiseUmbenennen(
        IEnumerable<Streamtermin> termine, Planung.Planungsdaten? plan,
        string alt, string neu)
    {
        // Case and surrounding spaces are ignored when matching the old name, so "Abend " and
        // "abend" are both renamed.
        bool GleichenName(string? x) =>
            string.Equals((x ?? string.Empty).Trim(), alt.Trim(), StringComparison.OrdinalIgnoreCase);

        var geaendert = new List<Streamtermin>();
        var planungGeaendert = false;
        // A blank old or new name does nothing. Neither does one differing only in surrounding
        // spaces. A change only in case (ordinal comparison) still goes through, so "abend" →
        // "Abend" rewrites the entries.
        if (alt.Trim().Length == 0 || neu.Trim().Length == 0 ||
            string.Equals(alt.Trim(), neu.Trim(), StringComparison.Ordinal))
        {
            return (geaendert, planungGeaendert);
        }

        foreach (var termin in termine)
        {
            // Despite its name, this flag is true once anything in this appointment was renamed,
            // including sections of multi-game evenings.
            var nichtsVerbucht = false;
            if (GleichenName(termin.Design))
            {
                termin.Design = neu.Trim();
                nichtsVerbucht = true;
            }
            // Appointments without multi-game data contribute an empty sequence here.
            foreach (var a in termin.Mehrspiel?.Abschnitte ?? [])
            {
                if (GleichenName(a.Design))
                {
                    a.Design = neu.Trim();
                    nichtsVerbucht = true;
                }
            }
            if (nichtsVerbucht)
            {
                geaendert.Add(termin);
            }
        }
        // Weekly plans, series and events count together: one flag reports whether the plan must
        // be saved.
        if (plan is not null)
        {
            foreach (var e in plan.Wochenplaene.SelectMany(w => w.Eintraege).Where(e => GleichenName(e.Design)))
            {
                e.Design = neu.Trim();
                planungGeaendert = true;
            }
            foreach (var s in plan.Serien.Where(s => GleichenName(s.Design)))
            {
                s.Design = neu.Trim();
                planungGeaendert = true;
            }
            foreach (var ev in plan.Events.Where(ev => GleichenName(ev.Design)))
            {
                ev.Design = neu.Trim();
                planungGeaendert = true;
            }
        }
        return (geaendert, planungGeaendert);
    }

    /// <summary>
    /// Benennt den Design-Eintrag aller Termine um, die auf <paramref name="alt"/>
    /// verweisen. Gibt die Zahl der geänderten Termine zurück.
    /// </summary>
    public static int Umbenennen(IEnumerable<Streamtermin> termine, string alt, string neu)
    {
        // Unlike VerweiseUmbenennen, a pure change of case is compared with == and counts as a
        // change, while the match itself ignores case.
        if (alt.Trim().Length == 0 || neu.Trim().Length == 0 || alt.Trim() == neu.Trim())
        {
            return 0;
        }
        var geaendert = 0;
        foreach (var termin in termine.Where(t =>
            string.Equals(t.Design.Trim(), alt.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            termin.Design = neu.Trim();
            geaendert++;
        }
        return geaendert;
    }

    /// <summary>
    /// Name, Szenensammlung und Spielquelle für ein Design, das nach einem Spiel heißen
    /// soll. Die Szenensammlung ist die Sammlung in OBS, in der die Ebenen des Designs
    /// liegen — mit einer Vorsilbe davor (Vorgabe „SZ_"), die Spielquelle ist der
    /// Namenskern des Spiels.
    /// </summary>
    public readonly record struct Ableitung(string Name, string Szenensammlung, string Spielquelle);

    /// <summary>
    /// Schreibt <paramref name="spiel"/> ins Design und benennt Name, Szenensammlung
    /// und die Quelle der Spielaufnahme mit. Die Quelle wird zur Spielaufnahme
    /// (<c>game_capture</c>), ein festes Fenster entfällt. Liefert die
    /// Liste der geaenderten Punkte (leer, wenn nichts zu tun war).
    /// <paramref name="andere"/> sind die schon vorhandenen anderen Designs — die
    /// Namen dürfen nicht doppelt gehen.
    /// </summary>
    public static IReadOnlyList<string> SpielAnwenden(
        Overlaydesign design, string spiel,
        IEnumerable<Overlaydesign> andere, string sammlungsvorsilbe = "SZ_")
    {
        // The design itself is excluded from the taken names so it does not collide with its own
        // current name.
        var ableitung = Ableiten(spiel, andere.Where(d => !ReferenceEquals(d, design)).Select(d => d.Name), sammlungsvorsilbe);
        // An empty derived name means the game name had no usable characters; then the design is
        // left entirely unchanged.
        if (ableitung.Name.Length == 0)
        {
            return Array.Empty<string>();
        }
        var aenderungen = new List<string>();
        if (!string.Equals(design.Spiel.Trim(), spiel.Trim(), StringComparison.Ordinal))
        {
            design.Spiel = spiel.Trim();
            aenderungen.Add(Sprache.T("Spiel: {0}", design.Spiel));
        }
        // The name is only replaced when its core differs from the game's core, so "Tetris 2"
        // stays for game "Tetris"; otherwise a unique variant such as "Tetris 2" is assigned.
        if (!string.Equals(Namenskern(design.Name), Namenskern(spiel), StringComparison.OrdinalIgnoreCase))
        {
            design.Name = ableitung.Name;
            aenderungen.Add(Sprache.T("Name: {0}", design.Name));
        }
        // The collection name is built from the possibly renamed design name, so this must come
        // after the rename.
        var sammlung = Sammlungsname(design.Name, sammlungsvorsilbe);
        if (!string.Equals(design.Szenensammlung.Trim(), sammlung, StringComparison.Ordinal))
        {
            design.Szenensammlung = sammlung;
            aenderungen.Add(Sprache.T("Szenensammlung in OBS: {0}", sammlung));
        }
        var haupt = Bildquellen.Haupt(design);
        // With a main image source that source is compared; otherwise the background's game
        // source. Both are then set so they agree.
        if (!string.Equals(haupt?.Quelle.Trim() ?? design.Hintergrund.Spielquelle.Trim(), ableitung.Spielquelle, StringComparison.Ordinal))
        {
            if (haupt is not null) haupt.Quelle = ableitung.Spielquelle; design.Hintergrund.Spielquelle = ableitung.Spielquelle;
            aenderungen.Add(Sprache.T("Spielquelle in OBS: {0}", ableitung.Spielquelle));
        }
        // The capture kind is forced to game_capture, which finds the game window by itself.
        if ((haupt is null ? design.Hintergrund.Spielquellenart : Bildquellen.Art(haupt)) != "game_capture")
        {
            if (haupt is not null) haupt.Aufnahmeart = "game_capture"; design.Hintergrund.Spielquellenart = "game_capture";
            aenderungen.Add(Sprache.T("Art der Spielquelle: Spielaufnahme"));
        }
        // A fixed window, or a window taken from the appointment, would pin the capture; both are
        // cleared.
        if ((haupt is null ? design.Hintergrund.Spielfenster : haupt.Fenster).Trim().Length > 0 || haupt?.FensterVomTermin == true)
        {
            if (haupt is not null) { haupt.Fenster = string.Empty; haupt.FensterVomTermin = false; }
            design.Hintergrund.Spielfenster = string.Empty;
            aenderungen.Add(Sprache.T("Festes Fenster entfernt — die Spielaufnahme sucht sich das Spiel selbst."));
        }
        // Runs last so the background follows the main image source after all changes above.
        Bildquellen.HintergrundAngleichen(design);
        return aenderungen;
    }

    /// <summary>
    /// Leitet Name, Szenensammlung und Spielquelle aus einem Spiel ab. Der Name
    /// wird gegen <paramref name="andereNamen"/> eindeutig gemacht (angehängte Zahl).
    /// Ohne brauchbaren Spielnamen ist alles leer.
    /// </summary>
    public static Ableitung Ableiten(string? spiel, IEnumerable<string>? andereNamen = null, string sammlungsvorsilbe = "SZ_")
    {
        var name = Namenskern(spiel);
        if (name.Length == 0)
        {
            return new Ableitung(string.Empty, string.Empty, string.Empty);
        }
        // Blank names are dropped so they never block a candidate.
        var belegt = (andereNamen ?? [])
            .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        var eindeutig = Eindeutig(name, belegt);
        return new Ableitung(eindeutig, Sammlungsname(eindeutig, sammlungsvorsilbe), name);
    }

    /// <summary>
    /// Der Name der Szenensammlung in OBS für ein Design: Vorsilbe und
    /// Vorschlag aus dem Designnamen.
    /// </summary>
    public static string Sammlungsname(string designname, string vorsilbe = "SZ_") =>
        vorsilbe + Einrichtung.Sammlungsplan.Vorschlag(designname);

    /// <summary>
    /// Der Kern eines Namens: nur Buchstaben, Ziffern, Leerzeichen, Apostroph,
    /// Bindestrich und Unterstrich bleiben, alles andere wird zum Leerzeichen;
    /// doppelte Leerzeichen fallen weg.
    /// </summary>
    public static string Namenskern(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        // Any other character, such as ':' or '/', becomes a space. "Zelda: BotW!" becomes "Zelda
        // BotW".
        var kern = new string(text.Select(c =>
            char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-' or '_' ? c : ' ').ToArray());
        // Repeated until no double space remains, because a single pass over three spaces still
        // leaves two.
        while (kern.Contains("  ", StringComparison.Ordinal))
        {
            kern = kern.Replace("  ", " ", StringComparison.Ordinal);
        }
        return kern.Trim();
    }

    private static string Eindeutig(string wunsch, IReadOnlyCollection<string> belegt)
    {
        if (!belegt.Any(b => string.Equals(b, wunsch, StringComparison.OrdinalIgnoreCase)))
        {
            return wunsch;
        }
        // Tries "Name 2" through "Name 99", ignoring case, and takes the first free one.
        for (var nummer = 2; nummer < 100; nummer++)
        {
            var versuch = $"{wunsch} {nummer}";
            if (!belegt.Any(b => string.Equals(b, versuch, StringComparison.OrdinalIgnoreCase)))
            {
                return versuch;
            }
        }
        // After 98 occupied numbers a random four-character suffix is added; it is not checked
        // against taken names.
        return wunsch + " " + Guid.NewGuid().ToString("N")[..4];
    }
}
