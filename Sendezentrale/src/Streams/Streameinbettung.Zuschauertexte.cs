using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>
/// Baut das selbstständige Einbett-Skript, das die Termine eines Twitch-Kanals aus dessen
/// öffentlichem Zeitplan auf einer fremden Website zeigt.
/// </summary>
public static partial class Streameinbettung
{
    /// <summary>Ersetzt die deutschen Stellen des Skripts durch englische, wenn Zuschauer Englisch bekommen.</summary>
    internal static string Zuschauertexte(string js)
    {
        // German viewers get the script unchanged.
        if (!Sprache.ZuschauerEnglisch)
            return js;
        // Each German snippet must match the script text character for character, and the pairs
        // run in order over the whole text, so an earlier replacement can change text that a later
        // pair searches for.
        foreach (var verdeutschung in Englischstellen())
            js = js.Replace(verdeutschung.Deutsch, verdeutschung.Englisch, StringComparison.Ordinal);
        return js;
    }

    /// <summary>Ein Text als JavaScript-Stringliteral ('…'), mit den in einem solchen nötigen Maskierungen.</summary>
    private static string Js(string text) =>
        "'" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal) + "'";

    /// <summary>Der deutsche Text in der Zuschauersprache als Literal.</summary>
    private static string Jz(string deutsch) => Js(Sprache.Z(deutsch));

    /// <summary>Ein deutscher Satz mit Platzhaltern ({0}, {1}, …), als zusammengesetzter Ausdruck,
    /// in den die übergebenen JavaScript-Ausdrücke eingesetzt werden.</summary>
    private static string JsSatz(string deutsch, params string[] ausdruecke)
    {
        // Translate first, then escape, so quotes in the translation cannot break the literal.
        var muster = Jz(deutsch);
        for (var i = 0; i < ausdruecke.Length; i++)
            muster = muster.Replace("{" + i + "}", "' + " + ausdruecke[i] + " + '", StringComparison.Ordinal);
        // The parentheses keep the joined pieces together when the result is followed by another
        // operator.
        return "(" + muster + ")";
    }

    /// <summary>Eine Liste von Texten als JavaScript-Array aus Stringliteralen.</summary>
    private static string JsListe(IEnumerable<string> texte) =>
        "[" + string.Join(", ", texte.Select(Js)) + "]";

    /// <summary>
    /// Die deutschen Stellen des Skripts und ihr Ersatz in der Zuschauersprache.
    /// </summary>
    private static IEnumerable<(string Deutsch, string Englisch)> Englischstellen()
    {
        var abendland = Sprache.ZKultur.DateTimeFormat;
        // .NET day name arrays start with Sunday, which matches JavaScript's getDay(), so the
        // script can index these arrays directly.
        var tageKurz = JsListe(abendland.AbbreviatedDayNames);
        var tageLang = JsListe(abendland.DayNames);
        // AbbreviatedMonthNames has a thirteenth entry, usually empty, so only twelve are taken to
        // line up with JavaScript's getMonth() range of 0–11.
        var monate = JsListe(abendland.AbbreviatedMonthNames.Take(12));
        // This builds an object keyed by the German run names. An unknown s.lauf gives undefined,
        // and the || chain below then falls back to s.lauf itself.
        var laufnamen = "({ " + string.Join(", ",
            new[] { "Rennen", "Kapitel", "Runde", "Station" }
                .Select(n => Js(n) + ": " + Jz(n))) + " })[s.lauf]";
        yield return ("return 'ABGESAGT';", "return " + Jz("ABGESAGT") + ";");
        yield return ("knopf('', 'Alle', '');", "knopf('', 'All', '');");
        yield return ("return '\\u25CF JETZT LIVE';", "return '\\u25CF ' + " + Jz("JETZT LIVE") + ";");
        yield return ("'LIVE IN ' + tage + ' T ' + zwei(std) + ' H'", JsSatz("LIVE IN {0} T {1} H", "tage", "zwei(std)"));
        yield return ("'LIVE IN ' + std + ' H ' + zwei(rest) + ' MIN'", JsSatz("LIVE IN {0} H {1} MIN", "std", "zwei(rest)"));
        yield return ("return 'LIVE IN ' + rest + ' MIN';", "return " + JsSatz("LIVE IN {0} MIN", "rest") + ";");
        yield return ("var TAGE_KURZ = ['So', 'Mo', 'Di', 'Mi', 'Do', 'Fr', 'Sa'];", "var TAGE_KURZ = " + tageKurz + ";");
        // The English form is month/day without zero padding. For example, the German "Fr 07.03."
        // becomes "Fr 3/7".
        yield return ("TAGE_KURZ[d.getDay()] + ' ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '.'",
            "TAGE_KURZ[d.getDay()] + ' ' + (d.getMonth() + 1) + '/' + d.getDate()");
        yield return ("TAGE_KURZ[t.wt] + ' ' + zwei(t.d) + '.' + zwei(t.m) + '.'", "TAGE_KURZ[t.wt] + ' ' + t.m + '/' + t.d");
        yield return ("return 'Pause am ' + tagText(von);", "return " + JsSatz("Pause am {0}", "tagText(von)") + ";");
        yield return ("? 'Pause' : 'Pause vom ' + tagText(von) + ' bis ' + tagText(bis);",
            "? " + Jz("Pause") + " : " + JsSatz("Pause vom {0} bis {1}", "tagText(von)", "tagText(bis)") + ";");
        yield return ("return text + ' · zurück am ' + tagText(zurueck);",
            "return text + ' · ' + " + JsSatz("zurück am {0}", "tagText(zurueck)") + ";");
        yield return ("return kurzDatum(a) + ' · ganztags';", "return kurzDatum(a) + ' · ' + " + Jz("ganztags") + ";");
        yield return ("'Halle ' + e.halle", JsSatz("Halle {0}", "e.halle"));
        yield return ("'Stand ' + e.stand", JsSatz("Stand {0}", "e.stand"));
        yield return ("(gesamt ? 'Gesamt' : 'Tabelle')", "(gesamt ? " + Jz("Gesamt") + " : " + Jz("Tabelle") + ")");
        // English keeps the decimal point, so the German comma substitution is dropped.
        yield return ("return String(r).replace('.', ',');", "return String(r);");
        yield return ("var WOCHENTAGE = ['So', 'Mo', 'Di', 'Mi', 'Do', 'Fr', 'Sa'];", "var WOCHENTAGE = " + tageKurz + ";");
        yield return ("var WOCHENTAGE_LANG = ['Sonntag', 'Montag', 'Dienstag', 'Mittwoch', 'Donnerstag', 'Freitag', 'Samstag'];",
            "var WOCHENTAGE_LANG = " + tageLang + ";");
        yield return ("var MONATE = ['Jan', 'Feb', 'Mär', 'Apr', 'Mai', 'Jun', 'Jul', 'Aug', 'Sep', 'Okt', 'Nov', 'Dez'];",
            "var MONATE = " + monate + ";");
        yield return ("return WOCHENTAGE[d.getDay()] + ' ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '.';",
            "return WOCHENTAGE[d.getDay()] + ' ' + (d.getMonth() + 1) + '/' + d.getDate();");
        // The long English date reads as "Friday, Mar 7 · " instead of "Freitag, 07.03. · ".
        yield return ("WOCHENTAGE_LANG[d.getDay()] + ', ' + zwei(d.getDate()) + '.' + zwei(d.getMonth() + 1) + '. · '",
            "WOCHENTAGE_LANG[d.getDay()] + ', ' + MONATE[d.getMonth()] + ' ' + d.getDate() + ' · '");
        yield return ("uhrzeit(t.beginn) + ' Uhr'", JsSatz("{0} Uhr", "uhrzeit(t.beginn)"));
        yield return ("uhrzeit(t.ende) + ' Uhr'", JsSatz("{0} Uhr", "uhrzeit(t.ende)"));
        yield return ("(l.abgesagt ? ' · abgesagt' : '')", "(l.abgesagt ? ' · ' + " + Jz("abgesagt") + " : '')");
        yield return ("reihe(karte, 'Datum',", "reihe(karte, " + Jz("Datum") + ",");
        yield return ("reihe(karte, s.lauf || 'Lauf', s.nr + (s.anzahl ? ' von ' + s.anzahl : ''));",
            "reihe(karte, " + laufnamen + " || s.lauf || " + Jz("Lauf") + ", (s.anzahl ? "
            + JsSatz("{0} von {1}", "s.nr", "s.anzahl") + " : s.nr));");
        // The prefix with the opening quote and the trailing comma limits each match to the label
        // argument of reihe, not to other uses of the same word.
        foreach (var feld in new[] { "Spiel", "Strecke", "Klasse", "Ablauf", "Reglement", "Sonderregel" })
            yield return ("reihe(karte, '" + feld + "',", "reihe(karte, " + Jz(feld) + ",");
        foreach (var feld in new[] { "Ablauf", "Reglement" })
            yield return ("reihe(regeln, '" + feld + "',", "reihe(regeln, " + Jz(feld) + ",");
        // The quotes are part of the match, so only complete literals are replaced, not the same
        // words inside longer strings.
        foreach (var text in new[]
                 {
                     "Zum Stream", "Anmeldung / Infos", "Saison in meinen Kalender", "Zum Kanal", "+ In meinen Kalender",
                     "Team-Rangliste", "Zurzeit ist kein Stream angesetzt.", "Zurzeit läuft keine Serie.", "Kein fester Wochenplan."
                 })
            yield return ("'" + text + "'", Jz(text));
        yield return ("? 'Rennkarte' : 'Details'", "? " + Jz("Rennkarte") + " : " + Jz("Details"));
        yield return ("neu('span', 'marke', 'Abgesagt')", "neu('span', 'marke', " + Jz("Abgesagt") + ")");
        yield return ("(t.abgesagt ? 'Abgesagt · ' : '')", "(t.abgesagt ? " + Jz("Abgesagt") + " + ' · ' : '')");
        yield return ("(t.abgesagt ? ' (abgesagt)' : '')", "(t.abgesagt ? ' (' + " + Jz("abgesagt") + " + ')' : '')");
        yield return ("'Danach: ' + weitere.join(' · ')", JsSatz("Danach: {0}", "weitere.join(' · ')"));
        yield return ("neu('th', 'zahl', 'Pl.')", "neu('th', 'zahl', " + Jz("Pl.") + ")");
        yield return ("team ? 'Team' : 'Fahrer'", "team ? " + Jz("Team") + " : " + Jz("Fahrer"));
        yield return ("neu('th', '', 'Klasse')", "neu('th', '', " + Jz("Klasse") + ")");
        yield return ("neu('th', 'zahl', 'Punkte')", "neu('th', 'zahl', " + Jz("Punkte") + ")");
        yield return ("kopf.push('abgeschlossen')", "kopf.push(" + Jz("abgeschlossen") + ")");
        yield return ("? 'R' : 'Nr.'", "? 'R' : " + Jz("Nr."));
        yield return ("neu('th', '', 'Datum')", "neu('th', '', " + Jz("Datum") + ")");
        yield return ("? 'Ort' : 'Strecke'", "? " + Jz("Ort") + " : " + Jz("Strecke"));
        yield return ("zustand[j].zustand === 'abgesagt' ? 'abgesagt'", "zustand[j].zustand === 'abgesagt' ? " + Jz("abgesagt"));
        yield return ("'als Nächstes'", Jz("als Nächstes"));
        yield return ("neu('span', '', 'frei')", "neu('span', '', " + Jz("frei") + ")");
        yield return ("' · alle ' + e.rhythmus + ' Wochen'", "' · ' + " + JsSatz("alle {0} Wochen", "e.rhythmus"));
    }

    /// <summary>Das Einbettstück der Sendezentrale im Wortlaut (LF-Zeilenenden).</summary>
    public static string Produktskript()
    {
        var skript = new StringBuilder();
        skript.AppendLine("/* Stream-Kalender der Sendezentrale — https://briletia.me/sendezentrale/");
        skript.AppendLine("   Zeigt die Termine eines Twitch-Kanals aus dessen öffentlichem Zeitplan. Einbinden:");
        skript.AppendLine("   <script src=\"…/streams-kalender.js\" defer></script>");
        skript.AppendLine("   <sendezentrale-streams twitch=\"KANAL-KENNUNG\" design=\"karten|liste|naechster\" anzahl=\"3\"></sendezentrale-streams>");
        // The version number lets an embedding site tell which build of the script it is serving.
        skript.AppendLine("   Fassung " + Skriptfassung + " */");
        skript.AppendLine("(function () {");
        skript.AppendLine("  'use strict';");
        skript.AppendLine("  var mitgebracht = null;");
        skript.AppendLine("  var basis = '';");
        // JSON serialization produces a double-quoted, escaped string that JavaScript reads as a
        // valid string literal.
        skript.AppendLine("  var ELEMENT = " + JsonSerializer.Serialize(Element) + ";");
        skript.AppendLine("  var EIGENER_WEBSPACE = false;");
        skript.AppendLine();
        skript.Append(Leser);
        skript.Append(Rumpf);
        skript.AppendLine("})();");
        // AppendLine uses the platform's line ending, and Leser and Rumpf may contain CRLF.
        // Normalizing to LF keeps the output identical on every platform and matches the summary's
        // promise of LF endings.
        return skript.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }
}
