using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Highlights;
using static Sendezentrale.Highlights.Filmabtastung;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Die Erkennung: wertet je Ereignis aus, was aus den bestaetigten
/// Beispielen und dem Werkmuster gelernt ist, und leitet daraus Suchwoerter,
/// Bereiche, Rundenwoerter und den Leseplan ab.
/// </summary>
public static class Erkennungsmodell
{
    /// <summary>
    /// Wie viel der Bereich um die Beispiele groesser wird (je Kante),
    /// damit der Film nicht daneben liest. 15%.
    /// </summary>
    public const double Bereichsrand = 0.15;

    /// <summary>
    /// Was der Bereich uebers Beispiel hinaus mindestens geht — fuer den
    /// Beispielstreifen, der nicht breiter ist als das Wort. 2% des Bilds.
    /// </summary>
    public const double Mindestrand = 0.02;

    /// <summary>
    /// Wertet alle Ereignisse des Spielwissens aus. Der Spielername und die
    /// uebergebenen Namen gehen als gesperrte Woerter ins Wortlernen.
    /// </summary>
    public static IReadOnlyList<Ereignisstand> Auswerten(
        Spielwissen wissen, string spielername, Werkmuster? werk = null,
        IEnumerable<string>? namen = null)
    {
        // Every public entry that reads events first runs the migration, so older knowledge bases
        // are brought up to date before evaluation.
        Erkennungsumzug.Umziehen(wissen);
        // The player name is always added to the blocked words, even when no other names are
        // passed.
        var gesperrt = (namen ?? Array.Empty<string>()).Append(spielername).ToList();
        return wissen.Ereignisse.Select(e => Auswerten(wissen, e, spielername, werk, gesperrt)).ToList();
    }

    /// <summary>Einer, aus dem Spielwissen, was er schon hatte.</summary>
    public static Ereignisstand Auswerten(
        Spielwissen wissen, Erkennungsereignis e, string spielername, Werkmuster? werk,
        IReadOnlyList<string> namen)
    {
        // The target count comes from the knowledge base through Gebaendigt, not raw, and it also
        // goes into the state record as the goal.
        int ziel = Erkennungsziel.Gebaendigt(wissen.Ziel);
        var bestaetigt = Bestaetigte(wissen, e.Kennung);
        int widerlegt = wissen.Beispiele.Count(b => b.Ereignis == e.Kennung && !b.Bestaetigt);
        var woerterbeispiele = Wortbeispiele(bestaetigt, e, spielername);
        var woerter = Wortlernen.Lernen(woerterbeispiele
            .Where(b => b.Zeilen.Count > 0).Select(b => (IReadOnlyList<string>)b.Zeilen).ToList(), namen);
        var vorschlag = werk?.Ereignisse.FirstOrDefault(w => w.Kennung == e.Kennung);
        var woerter2 = vorschlag?.Woerter ?? new List<string>();
        // Leave-one-out tests the learned words against the template words; an existing mark check
        // then adds its result to the same picture before the state is decided.
        var bild = Trefferpruefung.LeaveOneOut(wissen, e, spielername, woerter2, namen);
        if (wissen.Markenpruefungen.TryGetValue(e.Kennung, out var marke))
        {
            bild = bild.Plus(marke.Bild);
        }
        // The order of the checks sets priority: a hit rate of at least 80 with the target count
        // of confirmed examples outranks a ready template, and a ready template outranks a hit
        // rate of at least 80 with only three examples.
        var stand = bild.Quote is { } q && q >= 80 && bestaetigt.Count >= ziel
            ? Erkennungsstand.Bereit
            : vorschlag is not null && vorschlag.Bereit
                ? Erkennungsstand.Werkmuster
                : bild.Quote is { } q2 && q2 >= 80 && bestaetigt.Count >= 3
                    ? Erkennungsstand.Nutzbar
                    : Erkennungsstand.ZuWenig;
        // The single zone prefers the box around confirmed examples; the template zone is only the
        // fallback when no confirmed example has a valid zone.
        var bereich = Bereich(bestaetigt.Select(b => b.Bereich))
                   ?? vorschlag?.Bereich;
        // The zone groups come only from examples that have text lines, and for feed events only
        // from those not already recognised by the player name, so they can differ from the single
        // zone above.
        var bereiche = Bereiche(woerterbeispiele.Select(b => b.Bereich));
        // Ohne eigene Beispielbereiche gilt der Werksbereich, sofern das
        // Muster Woerter hat und das Ereignis nicht aus dem Feed kommt.
        if (bereiche.Count == 0 && vorschlag?.Bereich is { Gueltig: true } vb && woerter2.Count > 0 && !e.Feed)
        {
            bereiche = new[] { vb };
        }

        var s = new Ereignisstand(e, bestaetigt.Count, widerlegt, ziel,
            woerter, woerter2, bild, stand, false, bereich, bereiche);
        // Feed events stay searchable even without search words; every other event needs at least
        // one word.
        bool suchbar = e.Feed || s.Suchwoerter.Count > 0;
        return s with { Suchbar = suchbar };
    }

    /// <summary>
    /// Die Beispiele mit Zeilen; bei Feed-Ereignissen ohne die, die schon
    /// am Spielernamen erkannt werden.
    /// </summary>
    public static List<Beispiel> Wortbeispiele(IEnumerable<Beispiel> beispiele, Erkennungsereignis e, string spielername)
        => beispiele.Where(b => b.Zeilen.Count > 0
            && (!e.Feed || !Erkenner.ErkenntAmNamen(e, b.Zeilen, spielername))).ToList();

    /// <summary>Die bestaetigten Beispiele eines Ereignisses.</summary>
    public static List<Beispiel> Bestaetigte(Spielwissen wissen, string kennung)
        => wissen.Beispiele.Where(b => b.Ereignis == kennung && b.Bestaetigt).ToList();

    /// <summary>Wie viele Ereignisse verstanden oder eingeimpft sind, von allen.</summary>
    public static (int Fertig, int Gesamt) Bereitschaft(IReadOnlyList<Ereignisstand> staende) =>
        (staende.Count(s => s.Stand is Erkennungsstand.Werkmuster or Erkennungsstand.Bereit), staende.Count);

    /// <summary>
    /// Die Woerter fuer Rundenbeginn, Rundenende, Sieg, Niederlage und
    /// weitere Ausgaenge aus den suchbaren Ereignissen. Die Bereiche werden
    /// nur gesetzt, wenn jede Rundengrenze und jeder Ausgang einen hat.
    /// </summary>
    public static Rundenwoerter Rundenwoerter(
        Spielwissen wissen, string spielername, Werkmuster? werk = null,
        IEnumerable<string>? namen = null)
    {
        var r = new Rundenwoerter();
        var rundenbereiche = new List<Feedzone>();
        bool unleserliche = false;
        // The evaluation runs again here, so the words reflect the current knowledge base and
        // template.
        foreach (var s in Auswerten(wissen, spielername, werk, namen).Where(s => s.Suchbar))
        {
            var e = s.Ereignis;
            var woerter = s.Suchwoerter;
            if (e.Rolle is Ereignisrolle.Rundengrenze or Ereignisrolle.Rundenausgang)
            {
                var bereiche = Ablesebereiche(wissen, s, werk);
                if (bereiche.Count == 0)
                {
                    // Ohne Bereich wird ueberall gelesen.
                    unleserliche = true;
                }
                else
                {
                    rundenbereiche.AddRange(bereiche);
                }
            }
            switch (e.Rolle)
            {
                case Ereignisrolle.Rundengrenze:
                    // Side 0 counts as round start; every other side value counts as round end.
                    if (e.Seite == 0) r.Beginn.AddRange(woerter); else r.Ende.AddRange(woerter);
                    break;
                case Ereignisrolle.Rundenausgang:
                    // Only the ids "sieg" and "niederlage" get their own lists; any other outcome
                    // becomes a named outcome with a copy of its words.
                    if (e.Kennung == "sieg") r.Sieg.AddRange(woerter);
                    else if (e.Kennung == "niederlage") r.Niederlage.AddRange(woerter);
                    else r.Ausgaenge.Add(new Ausgangswoerter { Name = e.Name, Woerter = woerter.ToList() });
                    break;
            }
        }
        // If even one round boundary or outcome has no zone, no zones are set at all, and reading
        // covers the whole frame instead of only a partial set.
        if (!unleserliche)
        {
            r.Bereiche = Highlights.Leseplan.Vereinen(rundenbereiche).ToList();
        }
        return r;
    }

    /// <summary>
    /// Die suchbaren Moment-Ereignisse, die nicht abgelesen werden und
    /// weder Kill noch Tod sind, als brauchbare Ereignisarten.
    /// </summary>
    public static List<Ereignisart> Ereignisarten(
        Spielwissen wissen, string spielername, Werkmuster? werk = null,
        IEnumerable<string>? namen = null)
    {
        return Auswerten(wissen, spielername, werk, namen)
            .Where(s => s.Suchbar && s.Ereignis.Rolle == Ereignisrolle.Moment
                        && !s.Ereignis.Abgelesen && !IstKillOderTod(s.Ereignis))
            .Select(s => Art(s.Ereignis, s.Suchwoerter)).Where(a => a.Brauchbar).ToList();
    }

    /// <summary>
    /// Der Leseplan: die Namensseiten, die Suchfelder der Moment-Ereignisse
    /// und die Ablesefelder der abgelesenen Zaehler-Ereignisse.
    /// </summary>
    public static Leseplan Leseplan(
        Spielwissen wissen, string spielername, Werkmuster? werk = null,
        IEnumerable<string>? namen = null)
    {
        var u = Auswerten(wissen, spielername, werk, namen);
        var sind = u.Where(s => s.Suchbar && s.Ereignis.Rolle == Ereignisrolle.Moment
                                && !s.Ereignis.Abgelesen).ToList();
        return new Leseplan
        {
            // Das erste Ereignis je Namensseite.
            Links = sind.FirstOrDefault(s => s.Ereignis.Namensseite == Namensseite.Links)?.Ereignis.Kennung ?? "",
            Rechts = sind.FirstOrDefault(s => s.Ereignis.Namensseite == Namensseite.Rechts)?.Ereignis.Kennung ?? "",
            // Suchfelder nur fuer die Ereignisse mit Suchwoertern.
            Felder = sind.Where(s => s.Suchwoerter.Count > 0)
                .Select(s => new Suchfeld(Art(s.Ereignis, s.Suchwoerter), s.Wortbereiche, s.Ereignis.Feed))
                .Where(f => f.Art.Brauchbar).ToList(),
            Ablesefelder = u.Where(s => s.Ereignis.Abgelesen && s.Ereignis.ImZaehler)
                .Select(s => new Ablesefeld(s.Ereignis.Kennung, s.Suchwoerter,
                                            Ablesebereiche(wissen, s, werk)))
                .Where(f => f.Bereiche.Count > 0).ToList()
        };
    }

    /// <summary>
    /// Die Ablesebereiche eines Ereignisses: aus den bestaetigten Beispielen
    /// zuerst, sonst der gueltige Bereich des Werks, sonst keiner.
    /// </summary>
    public static IReadOnlyList<Feedzone> Ablesebereiche(Spielwissen wissen, Ereignisstand s, Werkmuster? werk)
    {
        var nachBeispiel = Bereiche(Bestaetigte(wissen, s.Ereignis.Kennung).Select(b => b.Bereich));
        if (nachBeispiel.Count > 0) return nachBeispiel;
        var nachWerk = werk?.Ereignisse.FirstOrDefault(w => w.Kennung == s.Ereignis.Kennung)?.Bereich;
        return nachWerk is { Gueltig: true } ? new[] { nachWerk } : Array.Empty<Feedzone>();
    }

    /// <summary>
    /// Die Zaehlerposten des Spiels: die zaehlbaren Ereignisse im Zaehler,
    /// mit Zaehlername, Farbe und Ausgangsname bei Rundenausgaengen.
    /// </summary>
    public static IReadOnlyList<Zaehlerposten> Zaehlerposten(Spielwissen wissen)
    {
        Erkennungsumzug.Umziehen(wissen);
        return wissen.Ereignisse.Where(e => e.Zaehlbar && e.ImZaehler)
            .Select(e => new Zaehlerposten(
                e.Kennung, e.Zaehlername, e.Farbe,
                (Zaehlwert)(e.Abgelesen ? 1 : 0), e.GesamtZeigen,
                e.Rolle == Ereignisrolle.Rundenausgang ? e.Ausgangsname : ""))
            .ToList();
    }

    /// <summary>
    /// Die Grundmarken: Kill und Tod als Ereignisart, sofern sie als
    /// Moment-Ereignisse im Spielwissen stehen.
    /// </summary>
    public static Grundmarken Grundmarken(Spielwissen wissen)
    {
        Erkennungsumzug.Umziehen(wissen);
        // Only a moment event with this id counts; an id with another role gives null.
        Ereignisart? Marke(string kennung) =>
            wissen.Ereignisse.FirstOrDefault(e => e.Kennung == kennung && e.Rolle == Ereignisrolle.Moment) is { } m
                ? new Ereignisart
                {
                    Kennung = m.Kennung, Name = m.Name, Farbe = m.Farbe,
                    Schluesselwoerter = m.Handwoerter.ToList(), MitNamen = m.MitNamen
                }
                : null;
        return new Grundmarken(Marke("kill"), Marke("tod"));
    }

    /// <summary>
    /// Die Moment-Ereignisse, die nicht abgelesen werden und weder Kill
    /// noch Tod sind, mit ihren Handwoertern.
    /// </summary>
    public static List<Ereignisart> Momentarten(Spielwissen wissen) =>
        wissen.Ereignisse.Where(e => e.Rolle == Ereignisrolle.Moment
                                     && !e.Abgelesen && !IstKillOderTod(e))
            .Select(e => new Ereignisart
            {
                Kennung = e.Kennung, Name = e.Name, Farbe = e.Farbe,
                Schluesselwoerter = e.Handwoerter.ToList(), MitNamen = e.MitNamen
            }).ToList();

    /// <summary>Kill und Tod — die Marken der Grundmarken.</summary>
    public static bool IstKillOderTod(Erkennungsereignis e) => e.Kennung is "kill" or "tod";

    static Ereignisart Art(Erkennungsereignis e, IReadOnlyList<string> woerter)
        => new()
        {
            Kennung = e.Kennung, Name = e.Name, Farbe = e.Farbe,
            Schluesselwoerter = woerter.ToList(), MitNamen = e.MitNamen
        };

    /// <summary>Die Kennung der Rundengrenze je Zeichen.</summary>
    public static string Kennung(Rundenzeichen zeichen) => zeichen switch
    {
        Rundenzeichen.Rundenbeginn => "rundenbeginn",
        Rundenzeichen.Sieg => "sieg",
        Rundenzeichen.Niederlage => "niederlage",
        _ => "rundenende",
    };

    /// <summary>
    /// Die angehakten Vorschlaege in die Erkennung setzen: ihr Text kommt
    /// als Wort zum Ereignis ihrer Zuordnung. Liefert die Zahl der
    /// aufgenommenen Woerter.
    /// </summary>
    public static int Uebernehmen(Spielwissen wissen, IEnumerable<Rundenvorschlag> angehakt)
    {
        Erkennungsumzug.Umziehen(wissen);
        // The sum counts the words that WoerterDazu reports as added for each checked suggestion,
        // so it can be lower than the number of suggestions.
        return angehakt.Sum(v => Erkennungsumzug.WoerterDazu(
            wissen, Kennung(v.Zuordnung), new[] { v.Text }));
    }

    /// <summary>
    /// Der umschliessende Kasten der gueltigen Bereiche, je Kante um
    /// <see cref="Bereichsrand"/> seiner Groesse erweitert und aufs Bild
    /// begrenzt; ohne gueltige Bereiche null.
    /// </summary>
    public static Feedzone? Bereich(IEnumerable<Feedzone> bereiche)
    {
        // Invalid zones are dropped first; with none left there is no box and null is returned.
        var brauchbar = bereiche.OfType<Feedzone>().Where(b => b.Gueltig).ToList();
        if (brauchbar.Count == 0) return null;
        double links = brauchbar.Min(b => b.X), oben = brauchbar.Min(b => b.Y);
        double rechts = brauchbar.Max(b => b.X + b.Breite), unten = brauchbar.Max(b => b.Y + b.Hoehe);
        // Rand je Kante, gerundet auf vier Stellen.
        double rx = (rechts - links) * Bereichsrand, ry = (unten - oben) * Bereichsrand;
        // Each edge grows by 15% of the box's own size, clamped to the unit frame. Example: a box
        // from 0.40 to 0.60 wide gets rx = 0.03, so it spans 0.37 to 0.63.
        links = Math.Max(0, links - rx);
        oben = Math.Max(0, oben - ry);
        rechts = Math.Min(1, rechts + rx);
        unten = Math.Min(1, unten + ry);
        // Width and height are taken after clamping, so a box near the frame edge grows only on
        // its open side and never leaves 0..1.
        return new Feedzone(
            Math.Round(links, 4), Math.Round(oben, 4), Math.Round(rechts - links, 4), Math.Round(unten - oben, 4));
    }

    /// <summary>
    /// Die gueltigen Bereiche zu Gruppen: was sich mit Rand ueberlappt,
    /// ist derselbe Ort. Je Gruppe der umschliessende Kasten mit Rand.
    /// </summary>
    public static IReadOnlyList<Feedzone> Bereiche(
        IEnumerable<Feedzone> bereiche)
    {
        var eins = bereiche.OfType<Feedzone>().Where(b => b.Gueltig).ToList();
        // Every valid zone starts as its own group; groups merge pairwise until no pair of their
        // padded members overlaps.
        var haeufchen = eins.Select(b => new List<Feedzone> { b }).ToList();
        // Gruppen zusammenlegen, bis sich keine zwei mehr mit Rand ueberlappen.
        bool vereint = true;
        while (vereint)
        {
            vereint = false;
            // The outer loop stops as soon as one merge happens and the while loop starts over,
            // because RemoveAt shifts indices and the merged group may now touch an earlier one.
            for (int i = 0; i < haeufchen.Count && !vereint; i++)
                for (int j = i + 1; j < haeufchen.Count; j++)
                    if (haeufchen[i].Any(a => haeufchen[j].Any(b => Highlights.Leseplan.Ueberlappen(MitRand(a), MitRand(b)))))
                    {
                        haeufchen[i].AddRange(haeufchen[j]);
                        haeufchen.RemoveAt(j);
                        vereint = true;
                        break;
                    }
        }
        // The margin is applied twice: once to test overlap, and again to the enclosing box of
        // each group, so the returned zone is larger than the members themselves.
        return Highlights.Leseplan.Vereinen(haeufchen.Select(h => MitRand(
            h.Aggregate(Highlights.Leseplan.Umschliessend))));
    }

    /// <summary>
    /// Das Kaestchen, groesser (je Kante): der Film liest ein paar Pixel daneben.
    /// </summary>
    static Feedzone MitRand(Feedzone b)
    {
        // Mindestens 2% des Bilds je Kante.
        double rx = Math.Max(b.Breite * Bereichsrand, Mindestrand);
        double ry = Math.Max(b.Hoehe * Bereichsrand, Mindestrand);
        double links = Math.Max(0, b.X - rx), oben = Math.Max(0, b.Y - ry);
        double rechts = Math.Min(1, b.X + b.Breite + rx), unten = Math.Min(1, b.Y + b.Hoehe + ry);
        return new Feedzone(Math.Round(links, 4), Math.Round(oben, 4),
            Math.Round(rechts - links, 4), Math.Round(unten - oben, 4));
    }

    /// <summary>Die Zeilen im Bereich, von oben nach unten; ohne Bereich alle.</summary>
    public static IReadOnlyList<string> ZeilenIm(IEnumerable<Feedzeile> zeilen, Feedzone? bereich,
        double breite, double hoehe) =>
        zeilen.Where(z => z.Woerter.Count > 0)
              .Where(z => bereich is null || breite <= 0 || hoehe <= 0
                          || Drin(bereich, (z.Links + z.Rechts) / 2 / breite, (z.Oben + z.Unten) / 2 / hoehe))
              .OrderBy(z => z.Oben).Select(z => z.Text).ToList();

    /// <summary>Liegt der Punkt im Bereich?</summary>
    static bool Drin(Feedzone b, double x, double y) =>
        x >= b.X && x <= b.X + b.Breite && y >= b.Y && y <= b.Y + b.Hoehe;
}
