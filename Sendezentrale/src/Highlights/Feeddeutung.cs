namespace Sendezentrale.Highlights;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Sendezentrale.Highlights.Filmabtastung;

/// <summary>
/// Deutet Zeilen aus dem Feed: eine Ereignisart an ihren Schlüsselwörtern, sonst einen Kill oder
/// Tod an der Stellung des gesuchten Namens zu den Namen daneben (links der Tötende, rechts der
/// Getötete). Der Name darf mit wenigen Schreibfehlern gelesen sein.
/// </summary>
public static partial class Feeddeutung
{
    /// <summary>Erlaubter Anteil an Schreibfehlern im Namen.</summary>
    public const double ErlaubteAbweichung = 0.2;

    /// <summary>Mindestzahl an Buchstaben, damit ein Wort als Name gilt.</summary>
    public const int MindestNamenslaenge = 3;

    /// <summary>Sekunden, in denen ein gelesener Moment als derselbe gilt, wenn das Feed ihn für ein paar Sekunden stehenlässt.</summary>
    public const double Nachhall = 20;

    /// <summary>Zusätzlicher Rand um das für einen Namen ausgewertete Feld, relativ zur eigenen Breite.</summary>
    public const double ZonenrandBreite = 0.6;

    /// <summary>Zusätzlicher Rand um das für einen Namen ausgewertete Feld, relativ zur eigenen Höhe.</summary>
    public const double ZonenrandHoehe = 3;

    /// <summary>Nur Buchstaben und Ziffern, klein geschrieben.</summary>
    public static string Normalisieren(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>Der Name ohne vorangestellte Kürzel in eckigen Klammern; bleibt nichts übrig, der ganze Name.</summary>
    public static string OhneKuerzel(string name)
    {
        string rest = name.Trim();
        // Strips several leading tags such as "[AB] [CD] Name"; an unclosed "[" stops the loop and
        // leaves the rest as it is.
        while (rest.StartsWith('['))
        {
            int zu = rest.IndexOf(']');
            if (zu <= 0) break;
            rest = rest.Substring(zu + 1).Trim();
        }
        // A name made only of tags, e.g. "[AB]", is kept whole so that it never becomes empty.
        return rest.Length > 0 ? rest : name.Trim();
    }

    /// <summary>Editierabstand zweier Zeichenketten.</summary>
    public static int Abstand(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // Two rows instead of the full matrix: memory is O(|b|); after the final swap the last row
        // sits in "vorher".
        var vorher = new int[b.Length + 1];
        var jetzt = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) vorher[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            jetzt[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int kosten = a[i - 1] == b[j - 1] ? 0 : 1;
                jetzt[j] = Math.Min(Math.Min(jetzt[j - 1] + 1, vorher[j] + 1), vorher[j - 1] + kosten);
            }
            (vorher, jetzt) = (jetzt, vorher);
        }
        return vorher[b.Length];
    }

    /// <summary>
    /// Sucht den Namen im Text: zuerst genau, sonst den Ausschnitt mit dem kleinsten Editierabstand
    /// innerhalb von <see cref="ErlaubteAbweichung"/>. Liefert Anfang und Länge des Treffers.
    /// </summary>
    public static (int Start, int Laenge)? Finden(string textNormalisiert, string nameNormalisiert, out bool genau)
    {
        genau = false;
        // The text may be one character shorter than the name, because a match of length n−1 is
        // also tried.
        if (nameNormalisiert.Length < 2 || textNormalisiert.Length < nameNormalisiert.Length - 1) return null;

        int exakt = textNormalisiert.IndexOf(nameNormalisiert, StringComparison.Ordinal);
        if (exakt >= 0)
        {
            genau = true;
            return (exakt, nameNormalisiert.Length);
        }

        // At most one error per five characters: a 9-letter name allows 1, so names under five
        // letters only ever match exactly.
        int erlaubt = (int)Math.Floor(nameNormalisiert.Length * ErlaubteAbweichung);
        if (erlaubt == 0) return null;

        (int Start, int Laenge)? bester = null;
        int besterAbstand = int.MaxValue;
        // Windows of length n, n−1 and n+1 cover one dropped or one extra character; on equal
        // distance the first window found is kept, trying length n first.
        foreach (int laenge in new[] { nameNormalisiert.Length, nameNormalisiert.Length - 1, nameNormalisiert.Length + 1 })
        {
            if (laenge <= 0) continue;
            for (int i = 0; i + laenge <= textNormalisiert.Length; i++)
            {
                int d = Abstand(textNormalisiert.Substring(i, laenge), nameNormalisiert);
                // O(text length × name length²) per length; feed lines are short enough for this.
                if (d <= erlaubt && d < besterAbstand)
                {
                    besterAbstand = d;
                    bester = (i, laenge);
                }
            }
        }
        return bester;
    }

    /// <summary>
    /// Deutet eine Feedzeile für den Spieler: zuerst nach den Ereignisarten, dann (bei
    /// <paramref name="namensfeed"/>) als Kill oder Tod. <c>null</c>, wenn nichts erkannt wird.
    /// </summary>
    public static Feedfund? Deuten(Feedzeile zeile, string spielername,
        IReadOnlyList<Ereignisart>? arten = null, bool namensfeed = true)
    {
        // Both forms are searched, full name first, so that a feed showing the tag still gives a
        // match.
        string nameOhneKuerzel = Normalisieren(OhneKuerzel(spielername));
        string nameVoll = Normalisieren(spielername);
        if (zeile.Woerter.Count == 0) return null;

        // Ereignisarten zuerst, damit ein reines Ereignis-Wort nicht als Kill oder Tod gilt.
        if (arten is { Count: > 0 })
        {
            string ganz = Normalisieren(zeile.Text);
            foreach (var art in arten.Where(a => a.Brauchbar))
            {
                if (!art.Woerter.Any(w => WortDrin(ganz, w))) continue;
                bool genauArt = true;
                if (art.MitNamen)
                {
                    // A type that needs the name is skipped when no usable name exists, instead of
                    // matching without it.
                    if (nameOhneKuerzel.Length < 2) continue;
                    var treffer = (nameVoll != nameOhneKuerzel ? Finden(ganz, nameVoll, out genauArt) : null)
                                  ?? Finden(ganz, nameOhneKuerzel, out genauArt);
                    if (treffer is null) continue;
                }
                // Die erste passende Art gewinnt die Zeile.
                return new Feedfund(Momentart.Ereignis, zeile, genauArt, "", art.Kennung);
            }
        }

        if (!namensfeed || nameOhneKuerzel.Length < 2) return null;

        var text = new StringBuilder();
        var zeichen = new List<int>();
        for (int w = 0; w < zeile.Woerter.Count; w++)
        {
            string n = Normalisieren(zeile.Woerter[w].Text);
            text.Append(n);
            // Maps each normalised character back to its word, so a match found across joined
            // words becomes a word range.
            for (int i = 0; i < n.Length; i++) zeichen.Add(w);
        }

        bool genau = false;
        var fund = (nameVoll != nameOhneKuerzel ? Finden(text.ToString(), nameVoll, out genau) : null)
                   ?? Finden(text.ToString(), nameOhneKuerzel, out genau);
        if (fund is null) return null;
        var (start, laenge) = fund.Value;

        // Clamped because an n+1 match can end past the last character.
        int a = zeichen[start], b = zeichen[Math.Min(zeichen.Count - 1, start + laenge - 1)];
        var links = zeile.Woerter.Take(a).Where(Namensartig).ToList();
        var rechts = zeile.Woerter.Skip(b + 1).Where(Namensartig).ToList();
        // A name with no name-like neighbour is neither kill nor death, so the line is dropped.
        if (links.Count == 0 && rechts.Count == 0) return null;

        // Steht rechts vom Namen kein weiterer Name, ist der Spieler der Getötete.
        return rechts.Count == 0 ? new Feedfund(Momentart.Tod, zeile, genau, links[^1].Text, "")
                                  : new Feedfund(Momentart.Kill, zeile, genau, rechts[0].Text, "");
    }

    /// <summary>Steht das Schlüsselwort im Text? Beide normalisiert (<see cref="Normalisieren"/>), ohne Lücken.</summary>
    public static bool WortDrin(string text, string wort) => wort.Length > 0 && text.Contains(wort, StringComparison.Ordinal);

    /// <summary>Taugt ein Wort als Name (<see cref="MindestNamenslaenge"/> Buchstaben, keine Klammern)?</summary>
    public static bool Namensartig(Feedwort w)
    {
        string t = w.Text.Trim();
        // Bracketed clan tags are not opponents.
        if (t.StartsWith('[') || t.EndsWith(']')) return false;
        return Normalisieren(t).Count(char.IsLetter) >= MindestNamenslaenge;
    }

    /// <summary>Deutet alle Zeilen aus den gelesenen Wörtern und liefert die Funde.</summary>
    public static IReadOnlyList<Feedfund> Deuten(IReadOnlyList<Feedwort> woerter, string spielername,
        IReadOnlyList<Ereignisart>? arten = null)
        => Feedleser.Zeilen(woerter).Select(z => Deuten(z, spielername, arten, true)).OfType<Feedfund>().ToList();

    /// <summary>
    /// Die Zone aus den sichtbaren Feedzeilen ableiten, mit Rand um die Zeilen. Alle Einheiten
    /// normiert (0–1). Null, wenn zu wenige Zeilen oder die Bildgröße ungültig ist.
    /// </summary>
    public static Feedzone? Zone(IReadOnlyList<Feedzeile> zeilen, double bildbreite, double bildhoehe,
        int mindestens = 3)
    {
        if (zeilen.Count < mindestens) return null;
        if (bildbreite <= 0 || bildhoehe <= 0) return null;
        // Pixel bounds, then padded: 0.6 of the block width at each side and three average line
        // heights above and below, clamped to the image.
        double l = zeilen.Min(z => z.Links), r = zeilen.Max(z => z.Rechts);
        double o = zeilen.Min(z => z.Oben), u = zeilen.Max(z => z.Unten);
        double h = zeilen.Average(z => z.Hoehe);
        double links = Math.Max(0, l - (r - l) * ZonenrandBreite);
        double rechts = Math.Min(bildbreite, r + (r - l) * ZonenrandBreite);
        double oben = Math.Max(0, o - h * ZonenrandHoehe);
        double unten = Math.Min(bildhoehe, u + h * ZonenrandHoehe);
        // Rounded to four places so that the normalised zone stays stable from frame to frame.
        var zone = new Feedzone(Math.Round(links / bildbreite, 4), Math.Round(oben / bildhoehe, 4),
            Math.Round((rechts - links) / bildbreite, 4), Math.Round((unten - oben) / bildhoehe, 4));
        return zone.Gueltig ? zone : null;
    }

    /// <summary>Sammelt die Funde über die Sekunden und zählt jeden Moment nur einmal, solange er im Nachhall steht.</summary>
    public sealed class Ereignisse
    {
        private readonly List<(Momentart Art, string Ereignis, string Gegner, double Sek, Kampfmoment Moment)> _offen = new();
        private readonly List<Kampfmoment> _momente = new();

        /// <summary>Alle je gemeldeten Momente in der Reihenfolge ihres Auftretens.</summary>
        public IReadOnlyList<Kampfmoment> Momente => _momente;

        /// <summary>
        /// Melden, was das Feed in der Sekunde gezeigt hat. Liefert die <i>neuen</i> Momente —
        /// was noch im <see cref="Nachhall"/> steht, wird nicht erneut gezählt, übernimmt aber eine
        /// höhere Sicherheit.
        /// </summary>
        public IReadOnlyList<Kampfmoment> Melden(double sekunde, IEnumerable<Feedfund> funde)
        {
            var neu = new List<Kampfmoment>();
            foreach (var f in funde)
            {
                // With no opponent, e.g. for events, the line text stands in to tell repeats
                // apart.
                string gegner = Normalisieren(f.Gegner.Length > 0 ? f.Gegner : f.Zeile.Text);
                // Counts as the same moment only with the same kind, same event, a sighting within
                // 20 s and a matching opponent.
                int offen = _offen.FindIndex(o => o.Art == f.Art && o.Ereignis == f.Ereignis
                    && sekunde - o.Sek <= Nachhall && Doppelpruefung.Sicher(o.Gegner, gegner, f.Gegner.Length > 0));
                if (offen >= 0)
                {
                    var cur = _offen[offen];
                    if (f.Sicherheit > cur.Moment.Sicherheit)
                    {
                        cur.Moment.Sicherheit = f.Sicherheit;
                        cur.Moment.Quelle = f.Kurz;
                    }
                    // Each new sighting pushes the window forward, so a line that stays on screen
                    // counts once however long it stays.
                    _offen[offen] = cur with { Sek = sekunde };
                    continue;
                }
                var m = new Kampfmoment { Sekunde = sekunde, Art = f.Art, Sicherheit = f.Sicherheit,
                    Quelle = f.Kurz, Ereignis = f.Ereignis, Signal = f.Signal };
                _momente.Add(m);
                _offen.Add((f.Art, f.Ereignis, gegner, sekunde, m));
                neu.Add(m);
            }
            // Stale entries are dropped after each report; the reported moments themselves remain
            // in Momente.
            _offen.RemoveAll(o => sekunde - o.Sek > Nachhall);
            return neu;
        }
    }
}
