using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Sendezentrale.Planung;

namespace Sendezentrale.Streams;

/// <summary>
/// Die Streamliste als iCalendar-Datei (RFC 5545): Spiel, Zeit (UTC), Link.
/// </summary>
public static class Kalenderdatei
{
    public const string Dateiname = "streams.ics";

    /// <summary>
    /// Die iCalendar-Zeilenenden, einmal als Name.
    /// </summary>
    private const string Zeilenende = "\r\n";

    /// <summary>
    /// Die Sendungskennung als UID: dieselbe Kennung, dieselbe UID —
    /// ein geänderter Termin ersetzt seinen Eintrag im Kalender des Hörers.
    /// </summary>
    public static string Uid(Streamtermin t) => t.Kennung + "@sendezentrale";

    /// <summary>
    /// Die UID eines Event-Eintrags: aus der Kennung des Events und des
    /// Zeitfensters.
    /// </summary>
    public static string Uid(Planevent e, Zeitfenster f) => e.Kennung + "-" + f.Kennung + "@sendezentrale";

    /// <summary>
    /// Die UID eines Serienlauf-Eintrags: aus der Kennung von Serie und Lauf.
    /// </summary>
    public static string Uid(Serie s, Serienlauf l) => s.Kennung + "-" + l.Kennung + "@sendezentrale-serie";

    /// <summary>
    /// Der Dateiname einer Serie: ihre Kennung, nur was im Namen bestehen darf.
    /// </summary>
    public static string SerienDateiname(Serie serie)
        => "serie-" + Regex.Replace(serie.Kennung ?? string.Empty, "[^A-Za-z0-9_-]", string.Empty) + ".ics";

    /// <param name="jetzt">Entscheidet, welche Termine und Events noch
    /// veröffentlicht werden.</param>
    /// <param name="zone">Der Bezug für die UTC-Zeiten; ohne Angabe die lokale Zeitzone.</param>
    public static string Bauen(IEnumerable<Streamtermin> termine, DateTime jetzt, Auftritt auftritt,
        TimeZoneInfo? zone = null) => Bauen(termine, jetzt, auftritt, null, zone);

    /// <param name="planung">Die Planung: ihre als Kalender markierten Events
    /// gehen als Einträge mit.</param>
    public static string Bauen(IEnumerable<Streamtermin> termine, DateTime jetzt, Auftritt auftritt,
        Planungsdaten? planung, TimeZoneInfo? zone = null)
    {
        // The local zone is used whenever the caller passes none.
        zone ??= TimeZoneInfo.Local;
        var sb = new StringBuilder();
        void zeile(string inhalt) => sb.Append(Falten(inhalt)).Append(Zeilenende);

        Kopf(zeile, Kalendername(auftritt));
        foreach (var t in Streamplan.Auswahl(termine, jetzt))
        {
            var serie = Streamplan.SerieUndLauf(t, planung);
            var ort = Streamplan.EventUndFenster(t, planung);
            // A blank stream link falls back to the channel URL.
            var link = t.Link.Trim().Length > 0 ? t.Link.Trim() : auftritt.Kanal;
            Eintrag(zeile, new Kalendereintrag(
                Uid: Uid(t),
                Stempel: Utc(jetzt, zone),
                Beginn: Utc(t.Beginn, zone),
                Ende: Utc(t.Ende, zone),
                Titel: t.Titel,
                Beschreibung: Beschreibung(t, auftritt, serie?.Item1, serie?.Item2, ort?.Item1, link),
                Kategorie: Mehrspiel.SpieleText(t).Trim(),
                Ort: ort is { } e ? Ort(e.Item1) : string.Empty,
                Link: link,
                Abgesagt: t.Abgesagt));
        }
        // Die Kalender-Events des Programms: ganztägige Fenster als Datum,
        // die übrigen mit Uhrzeit — vergangene bleiben aus.
        if (planung is not null)
        {
            foreach (var e in planung.Events.Where(e => e.Kalender).OrderBy(e => e.Beginn))
            {
                // Stream windows are skipped. A window that ended before jetzt is left out, using
                // the corrected end from Fensterende.
                foreach (var f in e.Fenster.Where(f => !f.Stream && Fensterende(f) >= jetzt).OrderBy(f => f.Beginn))
                {
                    var titel = f.Bezeichnung.Trim().Length > 0 ? e.Titel.Trim() + " · " + f.Bezeichnung.Trim() : e.Titel.Trim();
                    Eintrag(zeile, new Kalendereintrag(
                        Uid: Uid(e, f),
                        Stempel: Utc(jetzt, zone),
                        Beginn: f.Ganztags ? f.ErsterTag.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : Utc(f.Beginn, zone),
                        Ende: f.Ganztags ? f.LetzterTag.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : Utc(Fensterende(f), zone),
                        Titel: titel,
                        Beschreibung: Eventtext(e),
                        Kategorie: Eventart.Anzeige(e.Art),
                        Ort: Ort(e),
                        Link: Link(e.Link),
                        Abgesagt: false,
                        Ganztags: f.Ganztags));
                }
            }
        }
        zeile("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Die eine Serie für ihre Teilnehmer als Kalenderdatei: die Läufe als
    /// Einträge; ein zugeordneter Termin liefert Zeit, Titel und Link.
    /// </summary>
    public static string FuerSerie(Serie serie, IEnumerable<Streamtermin> termine, DateTime jetzt, Auftritt auftritt,
        TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var sb = new StringBuilder();
        void zeile(string inhalt) => sb.Append(Falten(inhalt)).Append(Zeilenende);

        var name = serie.Name.Trim().Length > 0 ? serie.Name.Trim() : Serienart.Anzeige(serie.Art);
        Kopf(zeile, name);
        var alle = termine.ToList();

        // A planning holding only this series makes SerieUndLauf match only its runs.
        // ReferenceEquals works because the runs are the very objects in serie.Laeufe.
        var planung = new Planungsdaten { Serien = [serie] };
        // One stamp is shared by every entry in the file.
        var stempel = Utc(jetzt, zone);
        foreach (var lauf in serie.Laeufe.OrderBy(l => l.Nr).ThenBy(l => l.Beginn))
        {
            // An explicit TerminKennung wins. An empty one is never compared, so it cannot match
            // termine that also have an empty Kennung.
            var termin = alle.FirstOrDefault(t => lauf.TerminKennung.Length > 0 && t.Kennung == lauf.TerminKennung)
                ?? alle.FirstOrDefault(t => Streamplan.SerieUndLauf(t, planung) is { } z && ReferenceEquals(z.Item2, lauf));

            // Der nur-Aufnahme-Termin steht im Zeitplan, nicht im Kalender.
            if (termin is { NurAufnahme: true })
            {
                continue;
            }
            var beginn = termin?.Beginn ?? lauf.Beginn;
            // With no termin, the end comes from the series rules for this run.
            var ende = termin?.Ende ?? Streamplan.Laufende(serie, lauf);
            var titel = termin is not null && termin.Titel.Trim().Length > 0
                ? termin.Titel
                : Titelvorlage.FuerLauf(serie, lauf);
            var link = termin is not null && termin.Link.Trim().Length > 0 ? termin.Link.Trim() : auftritt.Kanal;
            // Ein noch ungeplanter Lauf trägt die Angaben der Serie — sonst bliebe
            // sein Eintrag ohne Spiel und Strecke.
            var angabe = termin ?? new Streamtermin { Spiel = serie.Spiel, Strecke = lauf.Strecke };
            Eintrag(zeile, new Kalendereintrag(
                Uid: Uid(serie, lauf),
                Stempel: stempel,
                Beginn: Utc(beginn, zone),
                Ende: Utc(ende, zone),
                Titel: titel,
                Beschreibung: Beschreibung(angabe, auftritt, serie, lauf, null, link),
                Kategorie: (termin?.Spiel ?? serie.Spiel).Trim(),
                Ort: lauf.Ort.Trim(),
                Link: link,
                Abgesagt: lauf.Abgesagt || (termin?.Abgesagt ?? false)));
        }
        zeile("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>Der Kopf der Kalenderdatei mit ihrem Namen und stündlicher Aktualisierung.</summary>
    internal static void Kopf(Action<string> zeile, string name)
    {
        zeile("BEGIN:VCALENDAR");
        zeile("VERSION:2.0");
        zeile("PRODID:-//Sendezentrale//Stream-Kalender//DE");
        zeile("CALSCALE:GREGORIAN");
        zeile("METHOD:PUBLISH");
        zeile("X-WR-CALNAME:" + Maskieren(name));
        // Subscribing clients are asked to refetch hourly. The two lines carry the same interval
        // in two notations.
        zeile("REFRESH-INTERVAL;VALUE=DURATION:PT1H");
        zeile("X-PUBLISHED-TTL:PT1H");
    }

    /// <summary>Ein VEVENT; ein abgesagter Eintrag bleibt mit STATUS:CANCELLED stehen.</summary>
    internal static void Eintrag(Action<string> zeile, Kalendereintrag e)
    {
        zeile("BEGIN:VEVENT");
        zeile("UID:" + e.Uid);
        zeile("DTSTAMP:" + e.Stempel);
        zeile((e.Ganztags ? "DTSTART;VALUE=DATE:" : "DTSTART:") + e.Beginn);
        zeile((e.Ganztags ? "DTEND;VALUE=DATE:" : "DTEND:") + e.Ende);
        zeile("SUMMARY:" + Maskieren(e.Abgesagt ? "Abgesagt: " + e.Titel : e.Titel));
        if (e.Beschreibung.Length > 0)
        {
            zeile("DESCRIPTION:" + Maskieren(e.Beschreibung));
        }
        if (e.Ort.Length > 0)
        {
            zeile("LOCATION:" + Maskieren(e.Ort));
        }
        if (e.Kategorie.Length > 0)
        {
            zeile("CATEGORIES:" + Maskieren(e.Kategorie));
        }
        if (e.Link.Length > 0)
        {
            // URL is written unescaped, since it is not a text value.
            zeile("URL:" + e.Link);
        }
        // A cancelled entry keeps its UID and stays in the file. A higher SEQUENCE makes clients
        // take the cancellation over the earlier confirmed copy.
        zeile("STATUS:" + (e.Abgesagt ? "CANCELLED" : "CONFIRMED"));
        zeile("SEQUENCE:" + (e.Abgesagt ? "1" : "0"));
        // TRANSPARENT keeps entries from marking the subscriber as busy.
        zeile("TRANSP:TRANSPARENT");
        zeile("END:VEVENT");
    }

    /// <summary>Der Titel des Kalenders: "Streams", mit dem letzten Pfadteil des Kanals.</summary>
    public static string Kalendername(Auftritt auftritt)
    {
        var teile = auftritt.Kanal.Trim().TrimEnd('/');
        var schluss = teile.LastIndexOf('/');
        var ort = schluss >= 0 && !teile[..schluss].EndsWith(':') && !teile[..schluss].EndsWith('/')
            ? teile[(schluss + 1)..]
            : string.Empty;
        return ort.Length > 0 ? "Streams · " + ort : "Streams";
    }

    /// <summary>Die Ortszeit als UTC-Zeitstempel; eine Zeit in der Sommerzeitlücke rechnet mit dem Versatz davor.</summary>
    private static string Utc(DateTime ortszeit, TimeZoneInfo zone)
    {
        // Marking the time Unspecified makes ConvertTimeToUtc read it as a time in the given zone,
        // whatever Kind the caller passed.
        var unspezifiziert = DateTime.SpecifyKind(ortszeit, DateTimeKind.Unspecified);
        DateTime utc;
        try
        {
            utc = TimeZoneInfo.ConvertTimeToUtc(unspezifiziert, zone);
        }
        catch (ArgumentException)
        {
            // Die Sommerzeitlücke: mit dem Versatz vor der Umstellung rechnen.
            utc = unspezifiziert - zone.GetUtcOffset(unspezifiziert.AddHours(-2));
        }
        return utc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>iCal-Textwert quoten: Backslash, Semikolon, Komma, Zeilenumbruch.</summary>
    public static string Maskieren(string text) => (text ?? string.Empty)
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace(";", "\\;", StringComparison.Ordinal)
        .Replace(",", "\\,", StringComparison.Ordinal)
        .Replace(Zeilenende, "\\n", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\r", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// Eine Zeile auf höchstens 75 Oktette brechen (RFC 5545 §3.1); die
    /// Fortsetzung beginnt mit einem Leerzeichen, gebrochen wird nie in ein Zeichen.
    /// </summary>
    public static string Falten(string zeile)
    {
        var sb = new StringBuilder();
        var fuellung = 0;
        foreach (var rune in zeile.EnumerateRunes())
        {
            var bytes = rune.Utf8SequenceLength;
            if (fuellung + bytes > 75)
            {
                sb.Append(Zeilenende).Append(' ');
                // The continuation line already holds the leading space, which uses one of its 75
                // octets.
                fuellung = 1;
            }
            sb.Append(rune.ToString());
            fuellung += bytes;
        }
        return sb.ToString();
    }

    /// <summary>Die Beschreibung des Eintrags: Spiel, Strecke und Hinweise, wächst mit ihnen mit.</summary>
    private static string Beschreibung(Streamtermin t, Auftritt auftritt, Serie? serie, Serienlauf? lauf,
        Planevent? ev, string link)
    {
        var zeilen = new List<string>();
        var strecke = lauf is not null && lauf.Strecke.Trim().Length > 0 ? lauf.Strecke.Trim() : t.Strecke.Trim();
        if (serie is not null && lauf is not null)
        {
            // The trim drops the leading " · " when the series name is empty.
            zeilen.Add($"{serie.Name.Trim()} · {Serienart.Laufname(serie.Art)} {lauf.Nr} von {serie.Laeufe.Count}".Trim(' ', '·'));
            if (t.Spiel.Trim().Length > 0)
            {
                zeilen.Add("Spiel: " + Mehrspiel.SpieleText(t).Trim());
            }
            if (strecke.Length > 0)
            {
                zeilen.Add("Strecke: " + strecke);
            }
            if (serie.Klassen.Trim().Length > 0)
            {
                zeilen.Add("Klasse: " + serie.Klassen.Trim());
            }
            if (serie.Ablauf.Trim().Length > 0)
            {
                zeilen.Add("Ablauf: " + serie.Ablauf.Trim());
            }
            if (serie.Reglement.Trim().Length > 0)
            {
                zeilen.Add("Reglement: " + serie.Reglement.Trim());
            }
            if (lauf.Sonderregel.Trim().Length > 0)
            {
                zeilen.Add("Sonderregel: " + lauf.Sonderregel.Trim());
            }
            if (lauf.Ort.Trim().Length > 0)
            {
                zeilen.Add("Ort: " + lauf.Ort.Trim());
            }
        }
        else
        {
            if (t.Spiel.Trim().Length > 0)
            {
                zeilen.Add(Mehrspiel.SpieleText(t).Trim());
            }
            if (strecke.Length > 0)
            {
                zeilen.Add(strecke);
            }
            if (ev is not null)
            {
                var ort = Ort(ev);
                zeilen.Add(ev.Titel.Trim() + (ort.Length > 0 ? " · " + ort : string.Empty));
            }
        }
        // Die Webseitenzeile des Auftritts kommt an jede Sendung.
        var hinweis = auftritt.MitWebseitenzeile(t.Beschreibung);
        if (hinweis.Length > 0)
        {
            zeilen.Add(hinweis);
        }
        var anmeldung = serie is not null ? Link(serie.Link) : string.Empty;
        // Registration and stream links are added only if the hinweis does not already contain
        // them, compared case-insensitively.
        if (anmeldung.Length > 0 && !hinweis.Contains(anmeldung, StringComparison.OrdinalIgnoreCase))
        {
            zeilen.Add("Anmeldung: " + anmeldung);
        }
        if (link.Length > 0 && !hinweis.Contains(link, StringComparison.OrdinalIgnoreCase))
        {
            zeilen.Add(link);
        }
        // Lines are joined with \n, which Maskieren later turns into the iCalendar \n escape.
        // Empty lines are dropped.
        return string.Join("\n", zeilen.Where(z => z.Length > 0));
    }

    /// <summary>Die Beschreibung eines Event-Eintrags.</summary>
    private static string Eventtext(Planevent e)
    {
        // The event type is always the first line, even when nothing else follows.
        var zeilen = new List<string> { Eventart.Anzeige(e.Art) };
        if (e.Beschreibung.Trim().Length > 0)
        {
            zeilen.Add(e.Beschreibung.Trim());
        }
        var link = Link(e.Link);
        if (link.Length > 0)
        {
            zeilen.Add(link);
        }
        return string.Join("\n", zeilen);
    }

    /// <summary>Ort und Halle und Stand zu einem LOCATION-Wert; das schon in den Wert geschriebene Wort bleibt weg.</summary>
    public static string Ort(Planevent e)
    {
        var zeilen = new List<string>();
        if (e.Ort.Trim().Length > 0)
        {
            zeilen.Add(e.Ort.Trim());
        }
        if (e.Halle.Trim().Length > 0)
        {
            zeilen.Add(Mitwort("Halle", e.Halle.Trim()));
        }
        if (e.Stand.Trim().Length > 0)
        {
            zeilen.Add(Mitwort("Stand", e.Stand.Trim()));
        }
        return string.Join(", ", zeilen);
    }

    /// <summary>
    /// The word is not repeated if the value already starts with it. Example: "Halle 4" stays as
    /// is, while "4" becomes "Halle 4".
    /// </summary>
    private static string Mitwort(string wort, string wert)
        => wert.StartsWith(wort, StringComparison.OrdinalIgnoreCase) ? wert : wort + " " + wert;

    internal static string Link(string link)
    {
        var weg = (link ?? string.Empty).Trim();
        // Only absolute http or https links without whitespace are kept. Anything else yields an
        // empty string, so no URL line is written.
        return Regex.IsMatch(weg, "^https?://", RegexOptions.IgnoreCase) && !weg.Any(char.IsWhiteSpace)
            ? weg
            : string.Empty;
    }

    /// <summary>Das Ende des Fensters; liegt es vor dem Beginn, zählt der Beginn.</summary>
    private static DateTime Fensterende(Zeitfenster f) => f.Ende < f.Beginn ? f.Beginn : f.Ende;

    /// <summary>Ein Eintrag: was der Hörer geboten bekommt und wann.</summary>
    internal sealed record Kalendereintrag(
        string Uid,
        string Stempel,
        string Beginn,
        string Ende,
        string Titel,
        string Beschreibung,
        string Kategorie,
        string Ort,
        string Link,
        bool Abgesagt,
        bool Ganztags = false);
}
