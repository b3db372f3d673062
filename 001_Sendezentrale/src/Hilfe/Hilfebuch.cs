using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Hilfe;

/// <summary>
/// Die Kapitel der Hilfe im Programm, deutsch und englisch, samt den Anleitungen aus dem Einrichtungsassistenten,
/// dem Verzeichnis aller Einstellungen und den zugeordneten Erklärvideos.
/// </summary>
public static partial class Hilfebuch
{
    /// <summary>Ein Abschnitt aus Absätzen und Punkten.</summary>
    private static Hilfeabschnitt A(string titel, string[] absaetze, params string[] punkte) =>
        new(titel, absaetze, punkte);

    /// <summary>Das Kapitel mit den Anleitungen aus der Einrichtungshilfe, dazu die Schritte für Twitch und YouTube.</summary>
    private static Hilfekapitel Anleitungskapitel()
    {
        // Each guide keeps its title and meaning and turns its steps into text through
        // Schritttext.
        List<Hilfeabschnitt> abschnitte = Einrichtungshilfe.Alle
            .Select(t => new Hilfeabschnitt(t.Titel, t.Bedeutung, t.Schritte.Select(Schritttext).ToList()))
            .ToList();
        // The fixed indices 1 to 5 put the five channel sections in this order right after the
        // first guide, so the guide list must hold at least one entry, or Insert(1, …) throws.
        abschnitte.Insert(1, new Hilfeabschnitt("Twitch verbinden",
            ["Unter ⚙ Einstellungen → Kanäle (oder im Einrichtungsassistenten) öffnet «Twitch und YouTube verbinden …» diese Schritte als Dialog — mit Knöpfen zum Kopieren und der Anmeldung."],
            Kanalanleitung.TwitchSchritte.Select(Schritttext).ToList()));
        abschnitte.Insert(2, new Hilfeabschnitt("YouTube verbinden",
            [],
            Kanalanleitung.YouTubeSchritte.Select(Schritttext).ToList()));
        abschnitte.Insert(3, new Hilfeabschnitt("Mehrere YouTube-Kanäle",
            ["Die Sendezentrale verbindet beliebig viele YouTube-Kanäle mit derselben Client-ID. Jeder Termin wählt seinen Kanal; ein Kanal ist die Vorgabe für alles ohne eigene Wahl."],
            Kanalanleitung.YouTubeWeitereKanaele.Select(Schritttext).ToList()));
        abschnitte.Insert(4, new Hilfeabschnitt("Twitch: von vorne anfangen",
            ["Im Dialog «Twitch und YouTube verbinden» unter den Schritten, abgesetzt: Schritt 1 ist ein Knopf, der die Anmeldung und die Client-ID in der Sendezentrale löscht (mit Rückfrage). Den Rest erledigst du bei Twitch."],
            Kanalanleitung.TwitchVonVorne.Select(Schritttext).ToList()));
        abschnitte.Insert(5, new Hilfeabschnitt("YouTube: von vorne anfangen",
            ["Wie bei Twitch: Schritt 1 ist ein Knopf, der alle YouTube-Kanäle, die Client-ID und den Clientschlüssel in der Sendezentrale löscht (mit Rückfrage). Zugriff entziehen und Projekt löschen geht nur bei Google."],
            Kanalanleitung.YouTubeVonVorne.Select(Schritttext).ToList()));
        // The chapter key "anleitungen" is what video entries name as their chapter when they
        // belong here.
        return new Hilfekapitel("anleitungen", "Anleitungen",
            "Was ein anderes Programm oder ein Konto braucht: OBS, Twitch, YouTube, ffmpeg, KI-Zugang (Gemini, Swisscom myAI und andere OpenAI-kompatible), Texterkennung, Webseite, Stream Deck.",
            null, abschnitte);
    }

    /// <summary>Alle Einstellungen als ein Abschnitt, nach Sachgebieten, mit Zweck und Herkunft des Werts.</summary>
    private static Hilfeabschnitt Einstellungsverzeichnis()
    {
        // Each setting becomes one line shaped "area → title: purpose", with " — So kommt man
        // daran: " and the instructions added only when the instructions are not empty.
        string[] punkte = Konfigurationsplan.Alle.Select(p =>
            $"{Sprache.T(Konfigurationsplan.Name(p.Gebiet))} → {Sprache.T(p.Titel)}: {Sprache.T(p.Wozu)}"
            + (p.Anleitung.Length > 0 ? Sprache.T(" — So kommt man daran: ") + Sprache.T(p.Anleitung).Replace("\n\n", " ").Replace("\n", " ") : "")
        ).ToArray();
        return A("Jedes Feld im Einzelnen",
            new[] { "Wozu ein Feld da ist und wo der Wert herkommt, steht im Programm im Hinweisfeld — mit der Maus auf dem Feld stehen bleiben. Hier stehen alle auf einmal, nach Sachgebieten geordnet." },
            punkte);
    }

    /// <summary>Ordnet die Erklärvideos ihren Kapiteln und Abschnitten zu.</summary>
    private static IReadOnlyList<Hilfekapitel> MitVideos(IReadOnlyList<Hilfekapitel> kapitel) =>
        kapitel.Select(k => k with
        {
            Abschnitte = k.Abschnitte.Select(a =>
            {
                // Videos are matched on chapter key and exact section title, so renaming a section
                // title here drops its videos without any error.
                List<Hilfevideo> videos = Erklaervideos
                    .Where(e => e.Kapitel == k.Kennung && e.Abschnitt == a.Titel).Select(e => e.Video).ToList();
                // A section with no matching video is returned unchanged and keeps whatever Videos
                // it already had.
                return videos.Count == 0 ? a : a with { Videos = videos };
            }).ToList()
        }).ToList();

    /// <summary>Die Kapitel in der eingestellten Sprache — deutsch oder englisch, geprüft bei jedem Abruf.</summary>
    public static IReadOnlyList<Hilfekapitel> Kapitel => Sprache.IstEnglisch ? KapitelEnglisch.Value : KapitelDeutsch.Value;
}
