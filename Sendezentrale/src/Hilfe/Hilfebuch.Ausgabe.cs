using System.Linq;
using System.Net;
using System.Text;

namespace Sendezentrale.Hilfe;

/// <summary>Das Hilfebuch.</summary>
public static partial class Hilfebuch
{
    /// <summary>Das Kapitel zu einem Schritt.</summary>
    public static Hilfekapitel? FuerSchritt(int schritt) =>
        Kapitel.FirstOrDefault(k => k.Schritt == schritt);

    /// <summary>Der Hilfeabschnitt zu einem Streamelement-Typ — darum ist der „?“-Knopf an einem
    /// Element gleich der Ort, wo das Element erklärt wird.</summary>
    // Die Kennung liefert das aufrufende Programm aus seinem Typfeld — hier ist sie ein Text, weil
    // das Hilfebuch nichts von den Streamelementen weiß.
    public static string Elementabschnitt(string typ) => (typ ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "spiel" => "Bildquelle — Spiel, Fenster oder Bildschirm",
        "kamera" => "Kamera",
        "titelleiste" => "Titelleiste",
        "laufband" => "Laufband",
        "video" => "Video",
        "rahmen" or "bild" or "form" => "Bild, Rahmen und Form",
        "text" => "Text und die drei Karten",
        "countdown" => "Countdown",
        "chat" => "Chat",
        "sozial" or "logo" => "Sozial-Zeile und Logo",
        "paneel" => "Seitenpaneel",
        "werbung" => "Werbung",
        "streckeninfo" => "Streckeninfo",
        "fremd" => "Fremdes Overlay",
        "likeabo" => "Like & Abo",
        "mitdabei" => "Mit dabei",
        _ => "So arbeitest du mit Elementen",
    };

    /// <summary>
    /// Kennung matching ignores case, and the first chapter with that Kennung wins. Returns null
    /// when none matches, including for a null kennung.
    /// </summary>
    public static Hilfekapitel? Finden(string kennung) => Kapitel
        .FirstOrDefault(k => string.Equals(k.Kennung, kennung, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Das ganze Buch als Markdown — zum Drucken, zum Einfügen, zu einer Datei.</summary>
    public static string AlsMarkdown()
    {
        // Heading levels follow the book's depth: # for the book, ## for a chapter, ### for a
        // section. Blank lines separate blocks so Markdown does not merge paragraphs.
        var s = new StringBuilder("# Sendezentrale — Hilfe\n\n");
        foreach (var k in Kapitel)
        {
            s.Append("## ").Append(k.Titel).Append("\n\n").Append(k.Kurz).Append("\n\n");
            foreach (var a in k.Abschnitte)
            {
                s.Append("### ").Append(a.Titel).Append("\n\n");
                foreach (var absatz in a.Absaetze) s.Append(absatz).Append("\n\n");
                foreach (var p in a.Punkte) s.Append("- ").Append(p).Append('\n');
                // Bullets end with a single newline, so they form one list. The extra blank line
                // closes the list so a following video line is not read as part of it. It is added
                // only when there were bullets, so no stray blank lines appear.
                if (a.Punkte.Count > 0) s.Append('\n');
                foreach (var v in a.Videos)
                    s.Append("▶ Erklärvideo: [").Append(v.Titel).Append(" (")
                        .Append(v.Dauer).Append(")](").Append(v.Adresse).Append(")\n\n");
            }
        }
        return s.ToString();
    }

    /// <summary>Das ganze Buch als HTML — gleiche Quelle wie das Fenster, nur andere Darstellung;
    /// so steht es im Anleitungs-Speicher.</summary>
    public static string AlsHtml()
    {
        // Every text from the book is HTML-encoded before output. Kennung is written unencoded
        // into both href and id, so the table-of-contents link text matches the section id
        // exactly.
        string E(string t) => WebUtility.HtmlEncode(t);
        var s = new StringBuilder();
        // The table of contents comes first and links to "#Kennung". Each target is the section id
        // written in the second loop, so both loops must use the same Kennung.
        s.Append("<nav class=\"inhalt\"><ol>\n");
        foreach (var k in Kapitel)
            s.Append("  <li><a href=\"#").Append(k.Kennung).Append("\">")
                .Append(E(k.Titel)).Append("</a> <span>").Append(E(k.Kurz)).Append("</span></li>\n");
        s.Append("</ol></nav>\n");
        foreach (var k in Kapitel)
        {
            s.Append("<section id=\"").Append(k.Kennung).Append("\">\n")
                .Append("<h2>").Append(E(k.Titel)).Append("</h2>\n");
            foreach (var a in k.Abschnitte)
            {
                s.Append("<h3>").Append(E(a.Titel)).Append("</h3>\n");
                foreach (var absatz in a.Absaetze) s.Append("<p>").Append(E(absatz)).Append("</p>\n");
                // An empty <ul> is not written for sections without bullets.
                if (a.Punkte.Count > 0)
                {
                    s.Append("<ul>\n");
                    foreach (var p in a.Punkte) s.Append("  <li>").Append(E(p)).Append("</li>\n");
                    s.Append("</ul>\n");
                }
                // The video address goes through HtmlEncode too, so an & in a query string becomes
                // &amp; inside the attribute.
                foreach (var v in a.Videos)
                    s.Append("<p class=\"video\">▶ Erklärvideo: <a href=\"").Append(E(v.Adresse)).Append("\">")
                        .Append(E(v.Titel)).Append("</a> (").Append(E(v.Dauer)).Append(")</p>\n");
            }
            s.Append("</section>\n");
        }
        return s.ToString();
    }

    /// <summary>Die Erklärvideos zu dieser Version, in der Reihenfolge der Einrichtung — oben die des
    /// ersten Starts, unten die für die Meister-Funktionen.</summary>
    public static IReadOnlyList<(string Kapitel, string Abschnitt, Hilfevideo Video)> Erklaervideos { get; } =
    [
        ("erste-schritte", "Der erste Start", new Hilfevideo("erstinstallation", "Installieren und einrichten", "2:01")),
        ("anleitungen", "Mehrere YouTube-Kanäle", new Hilfevideo("youtube-kanaele", "Mehrere YouTube-Kanäle", "2:26")),
        ("design", "Ein Design je Spiel — gewählt wird es am Termin", new Hilfevideo("design-anlegen", "Ein neues Design anlegen", "5:50")),
        ("stile", "Was ein Stil ist", new Hilfevideo("stile", "Stile", "2:36")),
        ("anleitungen", "Twitch verbinden", new Hilfevideo("twitch", "Twitch einrichten", "4:09")),
        ("einstellungen", "Chatbox — der Chat über dem Spiel", new Hilfevideo("chatbox-leitstand-1", "Chatbox und Leitstand — Teil 1: Die Chatbox", "2:52")),
        ("einstellungen", "Leitstand — die Zahlen aus dem Stream-Manager", new Hilfevideo("chatbox-leitstand-2", "Chatbox und Leitstand — Teil 2: Der Leitstand", "3:00")),
        ("design", "Schritt 4 — Elemente: was in der Szene liegt", new Hilfevideo("live-szene-1", "Die Live-Szene einrichten — Teil 1", "3:36")),
        ("design", "Schritt 4 — Elemente: was in der Szene liegt", new Hilfevideo("live-szene-2", "Die Live-Szene einrichten — Teil 2", "3:08")),
        ("design", "Schritt 4 — Elemente: was in der Szene liegt", new Hilfevideo("live-szene-3", "Die Live-Szene einrichten — Teil 3", "3:52")),
        ("elemente", "Fremdes Overlay", new Hilfevideo("simracing-overlays", "SimRacing-Overlays einbinden", "3:28")),
        ("design", "Breitbild-Monitor", new Hilfevideo("breitbild", "Breitbild-Monitor", "1:26")),
        ("design", "Layout — die Leinwand in Zonen", new Hilfevideo("layouts", "Layouts — die Leinwand in Zonen", "2:44")),
        ("plan", "Mehrere Spiele in einem Termin", new Hilfevideo("mehrspiel", "Mehrere Spiele in einem Stream", "2:15")),
        ("senden", "Nächstes Spiel — der Designwechsel im Stream", new Hilfevideo("mehrspiel", "Mehrere Spiele in einem Stream", "2:15")),
        ("einstellungen", "Qualität — Bild und Ton für Stream und Aufnahme", new Hilfevideo("qualitaet", "Qualität: Auflösung richtig einstellen", "1:49")),
        ("einstellungen", "Mikro-Anzeige — Pegel und Stumm über dem Spiel", new Hilfevideo("mikroanzeige", "Die Mikro-Anzeige", "2:19")),
        ("einstellungen", "Qualität — Bild und Ton für Stream und Aufnahme", new Hilfevideo("einstellen-hilfe", "Richtig einstellen und Hilfe holen", "1:43")),
        ("technik", "Was hier steht", new Hilfevideo("einstellen-hilfe", "Richtig einstellen und Hilfe holen", "1:43")),
        ("plan", "Termine", new Hilfevideo("plan", "Der Plan", "5:38")),
        ("plan", "Die Ansichten", new Hilfevideo("streamplan-ueberblick", "Der Streamplan — Teil 1: Überblick", "4:37")),
        ("plan", "Wochenpläne", new Hilfevideo("wochenplan", "Der Streamplan — Teil 2: Wochenplan anlegen", "6:23")),
        ("plan", "Serien und Wertung", new Hilfevideo("serien", "Der Streamplan — Teil 3: Eine Liga-Serie anlegen", "6:38")),
        ("plan", "Serien und Wertung", new Hilfevideo("wertung", "Der Streamplan — Teil 4: Punkte, Ergebnisse, Tabellen", "7:08")),
        ("plan", "Events", new Hilfevideo("events-pausen", "Der Streamplan — Teil 5: Events und Pausen", "4:34")),
        ("plan", "Pausen", new Hilfevideo("events-pausen", "Der Streamplan — Teil 5: Events und Pausen", "4:34")),
        ("einstellungen", "Clan — gemeinsame Seite, Clan-Discord, Clan-Paket", new Hilfevideo("clan-admin", "Clan — Teil 1: Seite und Discord einrichten (Admin)", "2:04")),
        ("einstellungen", "Clan — gemeinsame Seite, Clan-Discord, Clan-Paket", new Hilfevideo("clan-mitglied", "Clan — Teil 2: als Streamer mitmachen", "1:18")),
        ("gemeinsam", "Schritt 2 — Partner im Termin eintragen", new Hilfevideo("gemeinsam-einrichten", "Gemeinsame Streams — Teil 1: einrichten", "2:20")),
        ("elemente", "Mit dabei", new Hilfevideo("gemeinsam-einrichten", "Gemeinsame Streams — Teil 1: einrichten", "2:20")),
        ("gemeinsam", "Was das ist", new Hilfevideo("gemeinsam-teamrennen", "Gemeinsame Streams — Teil 2: Teamrennen mit Partnerbild", "1:38")),
        ("einstellungen", "Discord — Events und Kanäle", new Hilfevideo("discord-1", "Der Streamplan — Teil 6: Discord — den Bot anlegen", "6:46")),
        ("einstellungen", "Discord — Events und Kanäle", new Hilfevideo("discord-2", "Der Streamplan — Teil 7: Discord — Kanäle je Spiel", "5:48")),
        ("plan", "Nach draussen", new Hilfevideo("nach-draussen", "Der Streamplan — Teil 8: Twitch, YouTube, Webseite", "6:28")),
        ("senden", "Die vier Knöpfe", new Hilfevideo("senden", "Senden", "5:14")),
        ("danach", "Zwei Listen, über- oder nebeneinander", new Hilfevideo("danach", "Danach", "3:15")),
        ("kd", "Die Seite", new Hilfevideo("analyse-1", "Analyse — Teil 1: Kills und Tode finden, Videos bauen", "4:34")),
        ("kd", "Feed lesen — Kills und Tode finden", new Hilfevideo("analyse-1", "Analyse — Teil 1: Kills und Tode finden, Videos bauen", "4:34")),
        ("kd", "Runden — Anfang und Ende erkennen, je Runde bauen", new Hilfevideo("analyse-2", "Analyse — Teil 2: Runden und Shorts", "3:47")),
        ("erkennung", "Die Seite", new Hilfevideo("erkennung", "Erkennung — Ereignisse je Spiel anlernen", "4:09")),
        ("erkennung", "Beispiele sammeln — manuell", new Hilfevideo("erkennung", "Erkennung — Ereignisse je Spiel anlernen", "4:09")),
        ("erkennung", "Der Zähler", new Hilfevideo("erkennung-2", "Erkennung — Teil 2: Zähler und Rennspiele", "2:24")),
        ("kd", "Eigene Ereignisse je Spiel — Rennspiele und Spiele ohne Kill-Feed", new Hilfevideo("erkennung-2", "Erkennung — Teil 2: Zähler und Rennspiele", "2:24")),

        ("elemente", "Bildquelle — Spiel, Fenster oder Bildschirm", new Hilfevideo("elemente-bildquelle", "Elemente: die Bildquelle", "2:50")),
        ("stile", "Musik: Vorstart, Pause, Verabschiedung", new Hilfevideo("musik", "Musik: Vorstart, Pause und Verabschiedung", "4:01")),
        ("technik", "Was hier steht", new Hilfevideo("technik", "Technik", "2:38")),
        ("elemente", "Kamera", new Hilfevideo("elemente-kamera", "Elemente: die Kamera", "2:00")),
        ("elemente", "Titelleiste", new Hilfevideo("elemente-leisten", "Elemente: Titelleiste und Laufband", "1:30")),
        ("elemente", "Laufband", new Hilfevideo("elemente-leisten", "Elemente: Titelleiste und Laufband", "1:30")),
        ("elemente", "Video", new Hilfevideo("elemente-video", "Elemente: das Video", "1:35")),
        ("elemente", "Bild, Rahmen und Form", new Hilfevideo("elemente-bild", "Elemente: Bild, Rahmen und Form", "1:36")),
        ("elemente", "Text und die drei Karten", new Hilfevideo("elemente-text", "Elemente: Text, die drei Karten und der Countdown", "1:12")),
        ("elemente", "Countdown", new Hilfevideo("elemente-text", "Elemente: Text, die drei Karten und der Countdown", "1:12")),
        ("elemente", "Chat", new Hilfevideo("elemente-chat", "Elemente: Chat, Sozial-Zeile, Logo, Seitenpaneel", "1:48")),
        ("elemente", "Sozial-Zeile und Logo", new Hilfevideo("elemente-chat", "Elemente: Chat, Sozial-Zeile, Logo, Seitenpaneel", "1:48")),
        ("elemente", "Seitenpaneel", new Hilfevideo("elemente-chat", "Elemente: Chat, Sozial-Zeile, Logo, Seitenpaneel", "1:48")),
        ("elemente", "Werbung", new Hilfevideo("elemente-werbung", "Elemente: Werbung und Streckeninfo", "2:18")),
        ("elemente", "Streckeninfo", new Hilfevideo("elemente-werbung", "Elemente: Werbung und Streckeninfo", "2:18")),  
 ];

    /// <summary>
    /// Lazy builds the chapter list once, on first access, and every caller then shares it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Hilfekapitel>> KapitelDeutsch = new(Bauen);

    /// <summary>
    /// The English book is a translated copy of a fresh Bauen() result. Only visible texts pass
    /// through T. Kennung, Schritt, video addresses and durations stay the same, so Finden,
    /// FuerSchritt and links work in both languages. Each call to T happens once, when this Lazy is
    /// first read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Hilfekapitel>> KapitelEnglisch =
        new(() => Bauen().Select(k => k with
        {
            Titel = T(k.Titel),
            Kurz = T(k.Kurz),
            Abschnitte = k.Abschnitte.Select(a => a with
            {
                Titel = T(a.Titel),
                Absaetze = a.Absaetze.Select(T).ToList(),
                Punkte = a.Punkte.Select(T).ToList(),
                Videos = a.Videos.Select(v => v with { Titel = T(v.Titel) }).ToList(),
            }).ToList(),
        }).ToList());

    /// <summary>
    /// Every help text is translated through the one shared language table. A text it does not know
    /// stays as it is only if Sprache.T does that.
    /// </summary>
    internal static string T(string s) => Sendezentrale.Sprachen.Sprache.T(s);

    /// <summary>Ein Einrichtungsschritt als ein Text, übersetzt — Links mit ihrer Adresse, Kopierfelder
    /// mit ihrem Wert.</summary>
    internal static string Schritttext(Sendezentrale.Einrichtung.Anleitungsschritt s) =>
        string.Join(" ", s.Teile.Select(t => t.Art switch
        {
            Sendezentrale.Einrichtung.Teilart.Link
                when t.Wert.StartsWith("ms-settings", StringComparison.Ordinal) || t.Text.Contains('.') => T(t.Text),
            Sendezentrale.Einrichtung.Teilart.Link => T(t.Text) + " (" + t.Wert + ")",
            Sendezentrale.Einrichtung.Teilart.Kopieren => $"«{T(t.Text)}: {t.Wert}»",
            _ => T(t.Text),
        }));
}
