using System.Linq;
using System.Text;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Was der Discord-Kanal meldet: Planänderungen, Live-Meldung, Serienergebnis.
///
/// Meldet wird, was der Zuschauer von der Seite kennt: neu angesetzte Streams und Events, also das,
/// was auf der Startseite und im Streamplan steht. Der eigene wöchentliche Stream kommt nicht vor —
/// ein Montag ist der erwartete; was abgesagt ist und wo es wieder angesetzt wurde, schon.
///
/// Der Meldestand liegt in der Planung — Schlüssel auf den zuletzt gemeldeten Stand einer
/// Nennung. Das erste Mal meldet er nichts: zum Zeitpunkt der Einführung kennt er den Plan bereits,
/// und eine Ankündigung dessen, was längst stand, wäre eine Überraschung in der falschen Richtung.
/// </summary>
public static class Discordmeldungen
{
    /// <summary>Discords Grenze für die Länge einer Nachricht.</summary>
    public const int Hoechstens = 2000;

    /// <summary>Ein Datum, wie der Zuschauer es liest — auch wenn er Englisch eingestellt hat.</summary>
    private static string Datum(System.DateTime d, string deutsch, string englisch)
        => Sprache.ZuschauerEnglisch ? d.ToString(englisch, System.Globalization.CultureInfo.GetCultureInfo("en-US")) : d.ToString(deutsch, System.Globalization.CultureInfo.GetCultureInfo("de-CH"));

    /// <summary>Der Tag und die Uhrzeit eines Eintrags — der Zuschauer liest Discord in seiner Sprache.</summary>
    private static string Wann(System.DateTime d) => Datum(d, "ddd dd.MM. HH:mm", "ddd MMM d, h:mm tt");

    /// <summary>
    /// Was sich an einer Nennung geändert hat, gegen das, was bisher gemeldet wurde.
    /// Neu, wenn der Termin zum ersten Mal erscheint; verschoben, wenn der Beginn ein
    /// anderer ist; abgesagt, wenn er neu abgesagt ist; wieder angesetzt, wenn die Absage fällt.
    /// </summary>
    /// <returns>Die Änderungen seit der letzten Meldung; der neue Meldestand steht danach in der Planung.</returns>
    public static Planaenderungen Vergleichen(Planungsdaten planung, System.Collections.Generic.IEnumerable<Streamtermin> termine, System.DateTime jetzt)
    {
        // An empty stand means a first run. That also holds when every earlier entry has expired,
        // so after a quiet spell with nothing open the next plan is taken in silently.
        var gemassmeldet = planung.DiscordMeldestand;
        // Der erste Lauf meldet nichts und richtet den Stand ein — sonst gilt der gesamte Plan als neu.
        bool erster = gemassmeldet.Count == 0;

        var neuerStand = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        var neu = new System.Collections.Generic.List<Streamtermin>();
        var verschoben = new System.Collections.Generic.List<Streamtermin>();
        var abgesagt = new System.Collections.Generic.List<Streamtermin>();
        var wieder = new System.Collections.Generic.List<Streamtermin>();

        // Sorting by start time fixes the order of the lines within each block of the message.
        var offene = System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Where(termine, t => t.Oeffentlich && !t.Vorbei(jetzt)),
            t => t.Beginn);

        foreach (var t in offene)
        {
            string schluessel = "t:" + t.Kennung;
            neuerStand[schluessel] = Stand(t);
            if (erster)
            {
                continue;
            }
            // A key missing from the old stand means the item is new. An item that has already
            // been cancelled when it first appears is stored without a report, so a later restore
            // is announced as restored rather than new.
            if (!gemassmeldet.TryGetValue(schluessel, out var frueher))
            {
                // Nur neu, was sich nicht schon von selbst versteht: der wöchentliche Stream kommt
                // jeden Montag, und Spontanstreams sind ganz eigene Meldungen.
                if (!t.Abgesagt && t.Herkunft != "wochenplan" && t.Herkunft != "spontan")
                {
                    neu.Add(t);
                }
                continue;
            }

            // Der Stand ist „Beginn|Titel|Absage".
            string[] zeile = frueher.Split('|');
            // Only a stand with at least three parts counts as cancelled, and only the last part
            // is read. A title that itself contains "|" therefore still leaves the flag in the
            // final position, but a stand written before the flag existed never reads as
            // cancelled.
            bool warAbgesagt = zeile.Length > 2 && zeile[zeile.Length - 1] == "1";
            if (t.Abgesagt && !warAbgesagt)
            {
                abgesagt.Add(t);
            }
            else if (!t.Abgesagt && warAbgesagt)
            {
                wieder.Add(t);
            }
            else if (!t.Abgesagt && zeile[0] != t.Beginn.ToString("O"))
            {
                verschoben.Add(t);
            }
            // sonst: unverändert, steht schon auf der Seite — keine Meldung.
        }

        // Events und Pausen: neu, sonst nichts.
        var neueEvents = new System.Collections.Generic.List<Planevent>();
        // Events without an end are never reported and never stored. An event whose end has passed
        // drops out of the stand.
        foreach (var e in System.Linq.Enumerable.Where(planung.Events, e => e.Webseite && e.Ende is { } en && en > jetzt))
        {
            string schluessel = "e:" + e.Kennung;
            // For events, only the key decides whether something is new. A moved event start is
            // stored but never reported.
            neuerStand[schluessel] = e.Beginn?.ToString("O") ?? string.Empty;
            if (!erster && !gemassmeldet.ContainsKey(schluessel))
            {
                neueEvents.Add(e);
            }
        }

        var neuePausen = new System.Collections.Generic.List<Pause>();
        // A break is reported up to and including its last day, compared by calendar date and not
        // by time. For example, a break ending on the 12th still counts on the 12th at 23:00.
        foreach (var p in System.Linq.Enumerable.Where(planung.Pausen, p => p.Webseite && p.Bis.Date >= jetzt.Date))
        {
            string schluessel = "p:" + p.Kennung;
            // Like events, a break counts as new only through its key. Changed dates are never
            // reported as a change.
            neuerStand[schluessel] = $"{p.Von:yyyy-MM-dd}|{p.Bis:yyyy-MM-dd}";
            if (!erster && !gemassmeldet.ContainsKey(schluessel))
            {
                neuePausen.Add(p);
            }
        }

        // The whole stand is replaced, not merged. Entries that are now over or private drop out,
        // so if one later becomes visible again it is reported as new.
        planung.DiscordMeldestand = neuerStand;
        return new Planaenderungen(neu, verschoben, abgesagt, wieder, neueEvents, neuePausen);
    }

    /// <summary>
    /// Eine Änderung unter die Kanäle verteilen — nach dem Spiel des Termins.
    /// Ohne Webhook gibt es <em>keinen</em> Eintrag. Die Pausen gehen in <em>jeden</em> Kanal.
    /// </summary>
    /// <param name="webhookFuer">Spiel → Webhook; leer für Kanäle ohne Discord.</param>
    /// <param name="alleWebhooks">Jeder gepflegte Webhook, für die Pausen.</param>
    public static System.Collections.Generic.Dictionary<string, Planaenderungen> Aufteilen(
        Planaenderungen a, System.Func<string, string> webhookFuer, System.Collections.Generic.IEnumerable<string> alleWebhooks)
    {
        var ziele = new System.Collections.Generic.Dictionary<string, (
            System.Collections.Generic.List<Streamtermin> Neu, System.Collections.Generic.List<Streamtermin> Verschoben,
            System.Collections.Generic.List<Streamtermin> Abgesagt, System.Collections.Generic.List<Streamtermin> Wieder,
            System.Collections.Generic.List<Planevent> Events)>(System.StringComparer.Ordinal);
        (System.Collections.Generic.List<Streamtermin> Neu, System.Collections.Generic.List<Streamtermin> Verschoben,
            System.Collections.Generic.List<Streamtermin> Abgesagt, System.Collections.Generic.List<Streamtermin> Wieder,
            System.Collections.Generic.List<Planevent> Events) Feld(string webhook)
        {
            if (!ziele.TryGetValue(webhook, out var f))
            {
                ziele[webhook] = f = ([], [], [], [], []);
            }
            return f;
        }
        void Verteilen(System.Collections.Generic.IEnumerable<Streamtermin> termine,
            System.Func<(System.Collections.Generic.List<Streamtermin> Neu, System.Collections.Generic.List<Streamtermin> Verschoben,
                System.Collections.Generic.List<Streamtermin> Abgesagt, System.Collections.Generic.List<Streamtermin> Wieder,
                System.Collections.Generic.List<Planevent> Events), System.Collections.Generic.List<Streamtermin>> liste)
        {
            foreach (var t in termine)
            {
                string webhook = webhookFuer(t.Spiel);
                // An empty webhook means the game has no channel, and such entries are dropped
                // entirely rather than going to a fallback channel.
                if (webhook.Length > 0)
                {
                    liste(Feld(webhook)).Add(t);
                }
            }
        }
        Verteilen(a.Neu, f => f.Neu);
        Verteilen(a.Verschoben, f => f.Verschoben);
        Verteilen(a.Abgesagt, f => f.Abgesagt);
        Verteilen(a.WiederAngesetzt, f => f.Wieder);
        foreach (var e in a.NeueEvents)
        {
            string webhook = webhookFuer(e.Spiel);
            if (webhook.Length > 0)
            {
                Feld(webhook).Events.Add(e);
            }
        }

        // Channels are set up for breaks only when there are new breaks. Otherwise channels
        // without stream changes would still receive an empty entry.
        var pausenziele = a.NeuePausen.Count > 0
            ? alleWebhooks.Where(w => w.Length > 0).Distinct(System.StringComparer.Ordinal).ToList()
            : [];
        foreach (var w in pausenziele)
        {
            // Feld creates the entry, so every break channel appears in the result even when it
            // has no stream changes.
            Feld(w);
        }

        return ziele.ToDictionary(k => k.Key, k => new Planaenderungen(
            k.Value.Neu, k.Value.Verschoben, k.Value.Abgesagt, k.Value.Wieder, k.Value.Events,
            pausenziele.Contains(k.Key) ? a.NeuePausen : System.Array.Empty<Pause>()), System.StringComparer.Ordinal);
    }

    /// <summary>
    /// The round-trip format "O" keeps the start exact, so the comparison at 87 only detects a real
    /// change of time. Changing this format would report every stream as moved once.
    /// </summary>
    private static string Stand(Streamtermin t) => $"{t.Beginn:O}|{t.Titel}|{(t.Abgesagt ? 1 : 0)}";

    /// <summary>Die Meldung der Planänderungen: ein Block je Art, eine Zeile je Eintrag.</summary>
    /// <param name="auftritt">Kanal und Webseite des Auftritts, auf die die Meldung verweist.</param>
    public static string Meldung(Planaenderungen a, Auftritt auftritt)
    {
        string Zeile(Streamtermin t) =>
            Wann(t.Beginn) + " — " + t.Titel
            + ((t.Spiel.Trim().Length > 0 && !t.Titel.Contains(t.Spiel, System.StringComparison.OrdinalIgnoreCase))
                ? $" ({t.Spiel.Trim()})" : string.Empty)
            + (Partner.Ankuendigungszeile(t.MitDabei) is { Length: > 0 } p ? " · " + p : string.Empty);

        var sb = new StringBuilder();
        void Block(string titel, System.Collections.Generic.IEnumerable<string> zeilen)
        {
            var liste = System.Linq.Enumerable.ToList(zeilen);
            if (liste.Count == 0)
            {
                return;
            }
            if (sb.Length > 0)
            {
                sb.AppendLine();
            }
            sb.AppendLine($"**{titel}**");
            foreach (var z in liste)
            {
                sb.AppendLine("• " + z);
            }
        }

        // The order of the blocks is the order in the message. Empty kinds are skipped, so a
        // result with no changes gives only the link, or nothing at all.
        Block(Sprache.Z("📅 Neu im Plan"), System.Linq.Enumerable.Select(a.Neu, Zeile));
        Block(Sprache.Z("🔁 Verschoben"), System.Linq.Enumerable.Select(a.Verschoben, Zeile));
        Block(Sprache.Z("✅ Wieder angesetzt"), System.Linq.Enumerable.Select(a.WiederAngesetzt, Zeile));
        Block(Sprache.Z("❌ Abgesagt"), System.Linq.Enumerable.Select(a.Abgesagt, Zeile));
        Block(Sprache.Z("📍 Events"), System.Linq.Enumerable.Select(a.NeueEvents, e =>
            (e.Beginn is { } b ? Wann(b) : string.Empty) + " — " + e.Titel + (Planungslauf.Ort(e) is { Length: > 0 } o ? " · " + o : string.Empty)));
        Block(Sprache.Z("🏖\uFE0F Pause"), System.Linq.Enumerable.Select(a.NeuePausen, p =>
            (p.Einmalig
                ? Datum(p.Von, "ddd dd.MM.", "ddd MMM d")
                : (Sprache.ZuschauerEnglisch
                    ? p.Von.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + " – " + p.Bis.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US"))
                    : $"{p.Von:dd.MM.} – {p.Bis:dd.MM.}"))
            + (p.Grund.Trim().Length > 0 ? " · " + p.Grund.Trim() : string.Empty)
            + " · " + Sprache.Z("zurück am {0}", Datum(p.Rueckkehr, "ddd dd.MM.", "ddd MMM d"))));

        // The website comes before the channel, and the link is left out when both are empty.
        string url = auftritt.Webseite.Trim().Length > 0 ? auftritt.Webseite.Trim() : auftritt.Kanal.Trim();
        if (url.Length > 0)
        {
            sb.AppendLine().Append(url);
        }
        // Trimming removes the blank line at the start of the first block and the trailing newline
        // before the text is cut to the limit.
        return Kuerzen(sb.ToString().Trim());
    }

    /// <summary>
    /// Die Sofortmeldung, sobald ein Streamtermin live geht:
    /// Titel, Spiel(e), Strecke, Partner, Link.
    /// </summary>
    public static string Live(Streamtermin t, Auftritt auftritt)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Sprache.Z("🔴 **Jetzt live: {0}**", t.Titel));
        if (t.Spiel.Trim().Length > 0)
        {
            sb.AppendLine("🎮 " + Mehrspiel.SpieleText(t).Trim());
        }
        if (t.Strecke.Trim().Length > 0)
        {
            sb.AppendLine("🏁 " + t.Strecke.Trim());
        }
        if (Partner.Ankuendigungszeile(t.MitDabei) is { Length: > 0 } partner)
        {
            sb.AppendLine(partner);
        }
        // The stream's own link comes before the channel.
        string url = t.Link.Trim().Length > 0 ? t.Link.Trim() : auftritt.Kanal.Trim();
        if (url.Length > 0)
        {
            sb.AppendLine(url);
        }
        return Kuerzen(sb.ToString().Trim());
    }

    /// <summary>
    /// Das Serienergebnis: der Lauf mit Strecke, das Ergebnis je Klasse, die Gesamttabelle
    /// und die Webseite.
    /// </summary>
    public static string Ergebnis(Serie serie, Serienlauf lauf, Meisterschaftsstand stand, Auftritt auftritt, int zeilen = 10)
    {
        var sb = new StringBuilder();
        string art = Sprache.Z(Serienart.Laufname(serie.Art));
        sb.AppendLine($"🏁 **{serie.Name} · {art} {lauf.Nr}/{serie.Laeufe.Count}**"
            + (lauf.Strecke.Trim().Length > 0 ? " · " + lauf.Strecke.Trim() : string.Empty));

        if (lauf.Ergebnis is { } rennen)
        {
            // Je Klasse ihre Ergebnisse, nach Platz; ohne Platz ans Ende.
            var zeilenList = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(rennen.Zeilen, z => !z.Ausgeschlossen),
                z => z.Platz <= 0 ? int.MaxValue : z.Platz));
            System.Collections.Generic.IReadOnlyList<string> klassen = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(zeilenList, z => z.Klasse.Trim()), k => k.Length > 0), System.StringComparer.OrdinalIgnoreCase));
            // With only one named class, or none, no headings are shown and all rows appear in one
            // list. Rows without a class then still show up.
            if (klassen.Count <= 1)
            {
                klassen = new System.Collections.Generic.List<string> { string.Empty };
            }
            foreach (string klasse in klassen)
            {
                // Once there are several classes, rows without a class appear under none of them.
                var fahrer = klasse.Length == 0
                    ? zeilenList
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(zeilenList,
                        z => string.Equals(z.Klasse.Trim(), klasse, System.StringComparison.OrdinalIgnoreCase)));
                sb.AppendLine();
                if (klasse.Length > 0)
                {
                    sb.AppendLine($"**{klasse}**");
                }
                // The medal counts the position within this list, not z.Platz. Rows excluded
                // earlier or rows without a place still move everyone up in order.
                int platz = 1;
                // A zeilen value of 0 or less shows no rows, but the class headings still appear.
                foreach (var z in System.Linq.Enumerable.Take(fahrer, zeilen))
                {
                    string medaille = platz switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => $"{platz}." };
                    string rest = z.Status == "dnf" ? " · DNF" : z.Status == "dsq" ? " · DSQ" : string.Empty;
                    sb.AppendLine(medaille + " " + z.Name + (z.Team.Trim().Length > 0 ? " (" + z.Team.Trim() + ")" : string.Empty) + rest);
                    platz++;
                }
            }
        }

        // Die Gesamttabelle, soweit ein Stand vorliegt.
        if (stand is not null)
        {
            var gesamt = System.Linq.Enumerable.FirstOrDefault(stand.Tabellen, t => t.Gesamt);
            if (gesamt is not null && gesamt.Fahrer.Count > 0)
            {
                sb.AppendLine().AppendLine(Sprache.Z("**Tabelle**"))
                    .AppendLine("```");
                foreach (var w in System.Linq.Enumerable.Take(gesamt.Fahrer, zeilen))
                {
                    // Inside the code block the columns line up: rank with a width of 2, name
                    // padded to 22 characters, points with a width of 6 using de-CH digits.
                    sb.AppendLine($"{w.Rang,2}. {Kurz(w.Name, 22),-22} {w.Punkte.ToString("0.#", Schweiz),6}");
                }
                sb.AppendLine("```");
                if (gesamt.Teams.Count > 0)
                {
                    sb.AppendLine(Sprache.Z("**Team-Rangliste**")).AppendLine("```");
                    foreach (var w in System.Linq.Enumerable.Take(gesamt.Teams, zeilen))
                    {
                        sb.AppendLine($"{w.Rang,2}. {Kurz(w.Name, 22),-22} {w.Punkte.ToString("0.#", Schweiz),6}");
                    }
                    sb.AppendLine("```");
                }
            }
        }

        if (auftritt.Webseite.Trim().Length > 0)
        {
            sb.AppendLine(auftritt.Webseite.Trim());
        }
        return Kuerzen(sb.ToString().Trim());
    }

    /// <summary>
    /// n must be at least 1. The ellipsis takes the last place, so the result is exactly n
    /// characters long, for example 22 characters as 21 plus "…".
    /// </summary>
    private static string Kurz(string text, int n) => text.Length <= n ? text : text.Substring(0, n - 1) + "…";

    /// <summary>
    /// A message cut to 1999 characters plus "…" stays at exactly 2000. Code blocks, lines or emoji
    /// pairs may be cut in the middle.
    /// </summary>
    private static string Kuerzen(string text) => text.Length <= Hoechstens ? text : text.Substring(0, Hoechstens - 1) + "…";

    private static readonly System.Globalization.CultureInfo Schweiz = System.Globalization.CultureInfo.GetCultureInfo("de-CH");
    private static readonly System.Globalization.CultureInfo Englisch = System.Globalization.CultureInfo.GetCultureInfo("en-US");
}
