using Sendezentrale.Betrieb;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;

namespace Sendezentrale.Einrichtung;

// Konfigurationsplan — jede Einstellung des Programms als EIN Eintrag: wie sie heisst, wozu sie gut
// ist, wie wichtig sie ist und ob sie abgelegt ist. Daraus entstehen der Stand je Sachgebiet und das
// «Was noch fehlt».
public static class Konfigurationsplan
{
    // Eine Einstellung zählt als gefüllt, wenn sie einen Wert trägt.
    static bool Da(string wert) => !string.IsNullOrWhiteSpace(wert);

    /// <summary>Die Schritte, mit denen in Discord ein Webhook für den Kanal entsteht.</summary>
    public static string Webhookanleitung(string kanal) => Sprachen.Sprache.T(
        "1. In Discord den Kanal anlegen oder wählen, z. B. {0} («+» neben «Textkanäle»)" +
        "\n2. Zahnrad «Kanal bearbeiten» → «Integrationen» → «Webhooks»" +
        "\n3. «Neuer Webhook», Namen vergeben (z. B. Sendezentrale)" +
        "\n4. «Webhook-URL kopieren»" +
        "\n5. Die Adresse hier einfügen" +
        "\n\nLeer lassen heisst: In diesen Kanal geht nichts." +
        "\nWer die Adresse kennt, kann in den Kanal schreiben — sie wird deshalb verschlüsselt gespeichert und nie angezeigt.", kanal);

    // Webspace: mit der Einbettung «Baukasten» kommt die Seite nicht auf den eigenen Webspace —
    // diese Felder sind dort weder Voraussetzung noch Hinweis wert.
    static bool NurWebspace(Einstellungen e, string wert)
        => Da(wert) || Streameinbettung.Weg(e) == "baukasten";

    /// <summary>Alle Punkte eines Sachgebiets.</summary>
    public static IReadOnlyList<Einstellungspunkt> Gebiet(Sachgebiet gebiet)
        => Alle.Where(p => p.Gebiet == gebiet).ToList();

    /// <summary>Der Stand eines Sachgebiets: wie viele Punkte abgelegt sind und welche nötigen noch fehlen.</summary>
    public static Gebietsstand Stand(Sachgebiet gebiet, Einstellungen einstellungen)
    {
        // Gebiet filters Alle again on every call and returns a new list, so each Stand call walks
        // the whole catalogue once. An area with no entries yields an empty list, which gives 0
        // filled of 0 and nothing missing.
        var punkte = Gebiet(gebiet);
        // The filled count covers every weight, but the missing list holds only Gewicht.Noetig
        // points that are not filled. An empty WennGenutzt or Freiwillig point lowers the count
        // and never appears as missing. Entries whose check is e => true always count as filled,
        // such as the switches. In the OBS area, with only the WebSocket address set, ObsAdresse
        // and ObsNachStreamBeenden are filled: 2 of 6, and nothing is missing. With the address
        // empty, it is 1 of 6, and ObsAdresse is the only missing point. Gefuellt runs twice for
        // each point here, once for the count and once for the missing list. A check that changes
        // its result between the two calls would make the two numbers disagree, so these checks
        // must only read the settings.
        return new Gebietsstand(
            gebiet,
            punkte.Count(p => p.Gefuellt(einstellungen)),
            punkte.Count,
            punkte.Where(p => p.Gewicht == Gewicht.Noetig && !p.Gefuellt(einstellungen)).ToList());
    }

    /// <summary>Der Stand aller Sachgebiete — für das «Was noch fehlt» des Erstlaufs.</summary>
    public static IReadOnlyList<Gebietsstand> Uebersicht(Einstellungen einstellungen)
        => Enum.GetValues<Sachgebiet>().Select(g => Stand(g, einstellungen)).ToList();

    /// <summary>Alle Sachgebiete vollständig.</summary>
    public static bool Bereit(Einstellungen einstellungen) => Uebersicht(einstellungen).All(s => s.Vollstaendig);

    /// <summary>Die Punkte, deren Wert geheim ist.</summary>
    public static IReadOnlyList<Einstellungspunkt> Geheimes => Alle.Where(p => p.Geheim).ToList();

    /// <summary>Der Anzeigename eines Sachgebiets.</summary>
    public static string Name(Sachgebiet gebiet) => gebiet switch
    {
        Sachgebiet.Obs => "OBS",
        Sachgebiet.BildUndTon => "Bild und Ton",
        Sachgebiet.Kanaele => "Kanäle",
        Sachgebiet.Ablauf => "Ablauf der Sendung",
        Sachgebiet.Overlay => "Overlay",
        Sachgebiet.Danach => "Nach der Sendung",
        Sachgebiet.Kd => "Analyse",
        Sachgebiet.Webseite => "Eigene Webseite",
        Sachgebiet.Clan => "Clan",
        Sachgebiet.ExterneQuellen => "Externe Quellen",
        Sachgebiet.Discord => "Discord",
        Sachgebiet.Ki => "KI-Zugang",
        Sachgebiet.Werbung => "Werbefenster",
        Sachgebiet.Chatbox => "Chatbox",
        Sachgebiet.Leitstand => "Leitstand",
        Sachgebiet.Einzaehler => "Einzähler",
        Sachgebiet.Mikroanzeige => "Mikro-Anzeige",
        Sachgebiet.Betrieb => "Betrieb",
        _ => gebiet.ToString(),
    };

    /// <summary>Wozu ein Sachgebiet gut ist.</summary>
    public static string Wofuer(Sachgebiet gebiet) => gebiet switch
    {
        Sachgebiet.Obs => "Wo OBS liegt und wie die Sendezentrale es erreicht. Ohne das geht nichts.",
        Sachgebiet.BildUndTon => "Kameras, Mikrofon, Rechnerton, Tonpegel — und die Qualität von Stream und Aufnahme.",
        Sachgebiet.Kanaele => "Wohin gesendet wird. Nötig für Titel, Zeitplan, geplante YouTube-Sendungen, Upload und Leitstand — streamen kann OBS auch allein.",
        Sachgebiet.Ablauf => "Ob und wie lange vor dem Termin die Regie von selbst beginnt.",
        Sachgebiet.Overlay => "Das Overlay und woher OBS es holt, die Videos der Stile und das Logo fürs Thumbnail.",
        Sachgebiet.Danach => "Aufnahme, Upload und Clips.",
        Sachgebiet.Kd => "Die Stellschrauben der Seite «Analyse»: wohin die Videos kommen, wie lang ein Short sein darf, wie lang ein Schnipsel ist und wie fein gesucht wird.",
        Sachgebiet.Webseite => "Die Termine auf der eigenen Seite.",
        Sachgebiet.Clan => "Mit anderen Streamern zusammen: die gemeinsame Clan-Seite, der Clan-Discord und das Clan-Paket zum Weitergeben.",
        Sachgebiet.ExterneQuellen => "Was von selbst nach draussen geht: Webseite, Twitch und YouTube nachziehen, das Wochenplan-Bild für Discord, X und Instagram.",
        Sachgebiet.Discord => "Deine Termine als Discord-Events, dazu Nachrichten in deine Kanäle: Meldungen, «Jetzt live», Ergebnisse und das Wochenplan-Bild.",
        Sachgebiet.Ki => "Für Thumbnails, Startbilder, gemalte Rahmen, Texte und die KI-Wege der Erkennung.",
        Sachgebiet.Werbung => "Das Fenster, das im Stream regelmässig erscheint.",
        Sachgebiet.Chatbox => "Der Twitch-Chat als Kasten über dem Spiel auf deinem Bildschirm — für dich, nicht für die Zuschauer.",
        Sachgebiet.Leitstand => "Die Zahlen aus dem Twitch-Stream-Manager als Leiste über dem Spiel, dazu Meldungen bei Followern, Abos und Raids — nur auf deinem Bildschirm.",
        Sachgebiet.Einzaehler => "Der Countdown auf deinem Bildschirm, kurz bevor die Live-Szene kommt.",
        Sachgebiet.Mikroanzeige => "Dein Mikro-Pegel und ob OBS oder Discord dich stumm haben — als kleine Anzeige über dem Spiel, nur auf deinem Bildschirm.",
        Sachgebiet.Betrieb => "Wie das Programm selbst läuft.",
        _ => string.Empty,
    };

    /// <summary>
    /// Der Plan — jede Einstellung, die auf der Einrichtungsseite steht, als ein Eintrag mit Feldart,
    /// Hilfetext, Auswahlwerten, Einheit und Bezugsquelle.
    /// </summary>
    public static readonly IReadOnlyList<Einstellungspunkt> Alle = new[]
    {
        // ─── OBS ───────────────────────────────────────────────────────────
        new Einstellungspunkt("ObsPfad", Sachgebiet.Obs, "Wo OBS liegt",
            "Damit die Sendezentrale OBS starten kann, wenn es nicht läuft.",
            Gewicht.Freiwillig, false, e => Da(e.ObsPfad),
            Feldart: Feldart.Datei,
            Angebot: "https://obsproject.com/download"),
        new Einstellungspunkt("ObsAdresse", Sachgebiet.Obs, "Adresse der Fernsteuerung",
            "Über diese Adresse spricht die Sendezentrale mit OBS. Steht in OBS unter Werkzeuge → WebSocket-Servereinstellungen.",
            Gewicht.Noetig, false, e => Da(e.ObsAdresse),
            Feldart: Feldart.Text, Hilfe: "1. In OBS oben auf «Werkzeuge» klicken\n" +
                "2. «WebSocket-Servereinstellungen» wählen\n3. Haken bei «WebSocket-Server aktivieren» setzen\n" +
                "4. Auf «Übernehmen» klicken\n\nDie Sendezentrale liest Port und Kennwort danach von selbst: " +
                "oben «OBS suchen» prüft, «Übernehmen» trägt Adresse, Kennwort und Programmpfad hier ein."),
        new Einstellungspunkt("ObsKennwortGeschuetzt", Sachgebiet.Obs, "Kennwort der Fernsteuerung",
            "Dasselbe Kennwort, das in OBS bei den WebSocket-Servereinstellungen steht.",
            Gewicht.WennGenutzt, true, e => Da(e.ObsKennwortGeschuetzt),
            Feldart: Feldart.Kennwort, Hilfe: "Steht in OBS unter Werkzeuge → WebSocket-Servereinstellungen → " +
                "«Verbindungsinformationen anzeigen».\n\nMeist braucht man es gar nicht einzutippen: oben «OBS suchen» " +
                "liest es von dort, «Übernehmen» trägt es ein."),
        new Einstellungspunkt("ObsNachStreamBeenden", Sachgebiet.Obs, "OBS nach der Sendung beenden",
            "Schliesst OBS, wenn der Stream vorbei ist.", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("ObsAufnahmeordner", Sachgebiet.Obs, "Ordner der Aufzeichnungen",
            "Wohin OBS aufnimmt. Die Sendezentrale stellt ihn in OBS ein, sobald sie verbunden ist.",
            Gewicht.Freiwillig, false, e => Da(e.ObsAufnahmeordner),
            Feldart: Feldart.Ordner,
            Hilfe: "Leer lassen heisst: OBS behält den Ordner, der dort unter Einstellungen → Ausgabe → Aufnahme steht." +
                "\n\nBraucht OBS 30 oder neuer. Die Seite «Analyse» liest ihre Aufnahmen aus diesem Ordner."),
        new Einstellungspunkt("ClipOrdner", Sachgebiet.Obs, "Ordner für Clips",
            "Wohin die Clips kommen, wenn du während der Sendung CLIP drückst — getrennt von den Aufzeichnungen.",
            Gewicht.WennGenutzt, false, e => Da(e.ClipOrdner),
            Feldart: Feldart.Ordner,
            Hilfe: "OBS sichert einen Clip dort, wo es aufzeichnet; die Sendezentrale verschiebt ihn gleich danach hierher. " +
                "Leer lassen heisst: Die Clips bleiben bei den Aufzeichnungen."),

        // ─── Bild und Ton ──────────────────────────────────────────────────
        new Einstellungspunkt("MikrofonGeraet", Sachgebiet.BildUndTon, "Mikrofon",
            "Das Mikrofon aus Windows — damit man dich hört. Beim «Erstellen» legt die Sendezentrale " +
            "die Quelle dazu in OBS an und stellt dieses Gerät ein.",
            Gewicht.Freiwillig, false, e => Da(e.MikrofonGeraet) || Da(e.MikrofonQuelle),
            Feldart: Feldart.Auswahl,
            Auswahlwerte: new[]
            {
                new Auswahloption(string.Empty, "keins"),
                new Auswahloption("default", "Windows-Standardgerät"),
            }),
        new Einstellungspunkt("DesktoptonGeraet", Sachgebiet.BildUndTon, "Ton des Rechners",
            "Kopfhörer oder Lautsprecher aus Windows. Nimmt das Spiel seinen Ton selbst mit und hat Discord " +
            "eine eigene Quelle, braucht es ihn nicht.",
            Gewicht.Freiwillig, false, e => Da(e.DesktoptonGeraet) || Da(e.DesktoptonQuelle),
            Feldart: Feldart.Auswahl,
            Auswahlwerte: new[]
            {
                new Auswahloption(string.Empty, "keins"),
                new Auswahloption("default", "Windows-Standardgerät"),
            }),
        new Einstellungspunkt("MikrofonQuelle", Sachgebiet.BildUndTon, "Mikrofon-Quelle in OBS",
            "Die Mikrofonquelle in OBS — damit man dich hört.",
            Gewicht.Freiwillig, false, e => Da(e.MikrofonQuelle),
            Feldart: Feldart.Auswahlfrei, Auswahlwerte: Array.Empty<Auswahloption>(),
            Hilfe: "Meist bleibt das Feld, wie es ist: Wer oben das Mikrofon wählt, bekommt hier «Mikrofon», " +
                "und «Erstellen» legt diese Quelle in OBS an.\n\nGibt es in OBS schon eine Mikrofonquelle, die " +
                "du behalten willst: oben im ersten Kasten «Aus OBS holen» drücken und sie hier auswählen."),
        new Einstellungspunkt("DesktoptonQuelle", Sachgebiet.BildUndTon, "Rechnerton-Quelle in OBS",
            "Der Ton aus Kopfhörer oder Lautsprecher. Nimmt das Spiel seinen Ton selbst mit und hat " +
            "Discord eine eigene Quelle, wird er stumm geschaltet — sonst käme alles doppelt. " +
            "Den Discord-Ton schaltet der Schalter «Discord-Ton im Stream».",
            Gewicht.Freiwillig, false, e => Da(e.DesktoptonQuelle),
            Feldart: Feldart.Auswahlfrei, Auswahlwerte: Array.Empty<Auswahloption>(),
            Hilfe: "Meist bleibt das Feld, wie es ist: Wer oben das Wiedergabegerät wählt, bekommt hier " +
                "«Rechnerton», und «Erstellen» legt diese Quelle in OBS an.\n\n" +
                "Gibt es in OBS schon eine Quelle dafür: oben im ersten Kasten «Aus OBS holen» drücken und sie hier auswählen."),
        new Einstellungspunkt("DiscordTonImStream", Sachgebiet.BildUndTon, "Discord-Ton im Stream",
            "Die Mitspieler aus Discord sind im Stream zu hören — OBS nimmt den Ton von Discord, " +
            "egal in welchem Kanal du bist. Für einzelne Designs abwählbar " +
            "(01 Design → Grundlagen).",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("TeamCoachTonImStream", Sachgebiet.BildUndTon, "TeamCoach-Ton im Stream",
            "Die Stimme des TeamCoachs aus SimDash kommt als eigene Quelle «TeamCoach» in den Stream — mit eigener " +
            "Lautstärke im Mischer und unter «Tonpegel». Fährst du im Team, spricht sie auch den Team-Funk. " +
            "Braucht SimDash ab 0.16.1. Für einzelne Designs abwählbar (01 Design → Grundlagen).",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("Musikordner", Sachgebiet.BildUndTon, "Musikordner",
            "Woher die Musik der Stile kommt — beim Vorstart, in der Pause und bei der Verabschiedung. " +
            "Stücke aus diesem Ordner stehen im Stil nur mit ihrem Namen. Leer = der Streaming-Ordner.",
            Gewicht.Freiwillig, false, e => Da(e.Musikordner), Feldart: Feldart.Ordner),

        // ─── Kanäle ────────────────────────────────────────────────────────
        new Einstellungspunkt("TwitchZeitplan", Sachgebiet.Kanaele, "Twitch-Zeitplan",
            "Ob die Termine in den Zeitplan deines Twitch-Kanals gehen. Einzelne Termine lässt Twitch nur " +
            "Affiliates und Partner eintragen; ohne Affiliate gehen die Wochenpläne und Serien als " +
            "wiederkehrende Wochentermine hinein (30.09.2026). «Automatisch» fragt Twitch bei der Anmeldung " +
            "nach dem Status des Kanals.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: Twitchzeitplan.Optionen),
        new Einstellungspunkt("TwitchClientId", Sachgebiet.Kanaele, "Twitch: Client-ID",
            "Einmalig unter dev.twitch.tv anzulegen. Ohne sie gibt es keine Twitch-Anmeldung — " +
            "und damit keinen Titel, keinen Zeitplan und keinen Leitstand.",
            Gewicht.WennGenutzt, false, e => Da(e.TwitchClientId),
            Feldart: Feldart.Text, Hilfe: "Einmalig eine Twitch-App anlegen:\n\n" +
                "1. dev.twitch.tv öffnen und anmelden\n" +
                "2. Oben rechts auf «Your Console», dann «Applications»\n" +
                "3. «Register Your Application»\n4. Name frei wählen (z. B. Sendezentrale)\n" +
                "5. OAuth-Redirect-URL: http://localhost\n6. Kategorie: «Application Integration»\n" +
                "7. Client-Typ: «Öffentlich»\n8. Anlegen, dann «Manage» — dort steht die Client-ID\n\n" +
                "Diese ID hier eintragen, speichern, danach «Bei Twitch anmelden»."),
        new Einstellungspunkt("TwitchZugangGeschuetzt", Sachgebiet.Kanaele, "Twitch: Anmeldung",
            "Die Anmeldung bei Twitch — setzt Titel und Zeitplan und liefert die Zahlen für den Leitstand.",
            Gewicht.WennGenutzt, true, e => Da(e.TwitchZugangGeschuetzt),
            Feldart: Feldart.Anmeldung),
        new Einstellungspunkt("YouTubeClientId", Sachgebiet.Kanaele, "YouTube: Client-ID",
            "Aus der Google-Cloud-Konsole. Nur nötig für geplante Sendungen und den Upload.",
            Gewicht.WennGenutzt, false, e => Da(e.YouTubeClientId),
            Feldart: Feldart.Text,
            Hilfe: Sprache.T("Einmalig in der Google-Cloud-Konsole (Schritt für Schritt: «Twitch und YouTube verbinden»):\n\n" +
                "1. console.cloud.google.com öffnen, Projekt «Sendezentrale» anlegen\n" +
                "2. «YouTube Data API v3» aktivieren → «Anmeldedaten erstellen»\n" +
                "3. Art der Qualifikation: «Nutzerdaten» (nicht «Öffentliche Daten»)\n" +
                "4. OAuth-Zustimmungsbildschirm: App-Name, deine E-Mail\n" +
                "5. Bereiche: überspringen\n" +
                "6. OAuth-Client-ID vom Typ «Fernsehgeräte und Geräte mit begrenzter Eingabe» → «Herunterladen» (JSON)\n" +
                "7. Branding: Startseite {0}, Datenschutz {0}datenschutz.html, autorisierte Domain {1}, kein Logo\n" +
                "8. Zielgruppe: Extern → «App veröffentlichen» → «In Produktion» — sonst verfällt die Anmeldung alle " +
                "7 Tage, und ein Kanal als Markenkonto wird blockiert («Zugriff blockiert … access_denied»). " +
                "Eine Prüfung durch Google ist nicht nötig.\n\n" +
                "Client-ID und Clientschlüssel hier eintragen — oder im Dialog «Aus JSON-Datei …».\n\n" +
                "Der Kanal braucht ausserdem freigeschaltetes Livestreaming.", "https://streamhilfe.example/sendezentrale/", new Uri("https://streamhilfe.example/sendezentrale/").Host)),
        new Einstellungspunkt("YouTubeGeheimnisGeschuetzt", Sachgebiet.Kanaele, "YouTube: Client-Geheimnis",
            "Gehört zur Client-ID aus der Google-Cloud-Konsole.",
            Gewicht.WennGenutzt, true, e => Da(e.YouTubeGeheimnisGeschuetzt),
            Feldart: Feldart.Kennwort,
            Hilfe: "Steht neben der Client-ID in der Google-Cloud-Konsole unter «Anmeldedaten»."),
        new Einstellungspunkt("YouTubeZugangGeschuetzt", Sachgebiet.Kanaele, "YouTube: Anmeldung",
            "Die Anmeldung bei deinen Kanälen — einer oder mehrere, je mit eigenem OBS-Profil.",
            Gewicht.WennGenutzt, true, e => YouTubekonten.IrgendeinerAngemeldet(e),
            Feldart: Feldart.Anmeldung),
        new Einstellungspunkt("KanalAdresse", Sachgebiet.Kanaele, "Adresse deines Kanals",
            "Steht als «Live dabei sein» in Ankündigungen, Videobeschreibungen und Shorts. " +
            "Leer = die Adresse des angemeldeten Twitch-Kontos. " +
            "Die Chatbox liest den Chat des angemeldeten Twitch-Kontos, sonst den Kanal dieser Adresse.",
            Gewicht.Freiwillig, false, e => Da(e.KanalAdresse),
            Feldart: Feldart.Text, Hilfe: "Zum Beispiel https://www.twitch.tv/deinname oder https://www.youtube.com/@deinkanal."),
        new Einstellungspunkt("ZuschauerSprache", Sachgebiet.Kanaele, "Sprache für die Zuschauer",
            "In welcher Sprache Overlay, Ankündigungen, Discord-Meldungen, Titel und Beschreibungen auf Twitch " +
            "und YouTube, der Kalender auf deiner Webseite, Thumbnail und Wochenplanbild stehen. " +
            "Unabhängig von der Sprache der Oberfläche (oben rechts «DE | EN»).",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: new[]
            {
                new Auswahloption("de", "Deutsch"),
                new Auswahloption("en", "English"),
            }),
        new Einstellungspunkt("Slogan", Sachgebiet.Kanaele, "Dein Satz unter jedem Video",
            "Ein Satz, der unter jeder YouTube-Videobeschreibung steht — wer ihr seid, was ihr macht. Leer = keiner.",
            Gewicht.Freiwillig, false, e => Da(e.Slogan), Feldart: Feldart.Text),
        new Einstellungspunkt("Schlagwoerter", Sachgebiet.Kanaele, "Schlagwörter",
            "Für YouTube-Videos und Shorts, durch Komma getrennt — dein Kanalname, dein Clan, deine Spiele. " +
            "«Livestream» und «Gaming» kommen immer dazu.",
            Gewicht.Freiwillig, false, e => Da(e.Schlagwoerter), Feldart: Feldart.Text),

        // ─── Regie ─────────────────────────────────────────────────────────
        new Einstellungspunkt("AutostartAn", Sachgebiet.Ablauf, "Von selbst starten",
            "Die Regie beginnt kurz vor dem Termin ohne Zutun.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("AutostartSekunden", Sachgebiet.Ablauf, "Wie lange vorher",
            "Wie lange vor dem Termin die Regie loslegt — als Minuten:Sekunden, z. B. 03:30.",
            Gewicht.Freiwillig, false, e => e.AutostartSekunden > 0, Feldart: Feldart.Dauer, Einheit: "Min:Sek"),
        new Einstellungspunkt("ObsVorlaufSekunden", Sachgebiet.Ablauf, "OBS vorher starten",
            "So lange VOR dem automatischen Start wird OBS gestartet, die Szenensammlung des Designs " +
            "geöffnet und geprüft — Zeit, um einen Fehler zu beheben, bevor gesendet wird. " +
            "00:00 = erst beim Start.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Dauer, Einheit: "Min:Sek"),

        // ─── Overlay ───────────────────────────────────────────────────────
        new Einstellungspunkt("OverlayPort", Sachgebiet.Overlay, "Port des Overlay-Servers",
            "Über diesen Port holt sich OBS das Overlay. Nur ändern, wenn der Port belegt ist.",
            Gewicht.Noetig, false, e => e.OverlayPort > 0, Feldart: Feldart.Zahl),
        new Einstellungspunkt("StreamingOrdner", Sachgebiet.Overlay, "Ordner mit Intro, Outro und Pausenbild",
            "Aus diesem Ordner holt die Regie die Videos der Streamstile.",
            Gewicht.WennGenutzt, false, e => Da(e.StreamingOrdner),
            Feldart: Feldart.Ordner),
        new Einstellungspunkt("RahmenOrdner", Sachgebiet.Overlay, "Ordner mit eigenen Rahmen",
            "Die Bilder aus diesem Ordner stehen bei den Rahmen zur Auswahl — neben denen der Sendezentrale.",
            Gewicht.Freiwillig, false, e => Da(e.RahmenOrdner),
            Feldart: Feldart.Ordner,
            Hilfe: "PNG-Bilder mit durchsichtiger Mitte. Sie bleiben dort liegen, wo sie sind; die Sendezentrale " +
                "liefert sie von dort an OBS aus. Heisst eine Datei in beiden Ordnern gleich, gilt die im " +
                "Rahmen-Ordner der Sendezentrale."),
        new Einstellungspunkt("LogoOrdner", Sachgebiet.Overlay, "Ordner mit Logos",
            "Dort geht «Logo wählen» auf.", Gewicht.Freiwillig, false, e => Da(e.LogoOrdner),
            Feldart: Feldart.Ordner),
        new Einstellungspunkt("Videoquellenvorsilbe", Sachgebiet.Overlay, "Vorsilbe der Videoquellen in OBS",
            "So beginnen die Quellen, die die Regie für Intro, Pause und Outro anlegt — " +
            "«SZ_intro_normal», «SZ_pause_comic».",
            Gewicht.Freiwillig, false, e => Da(e.Videoquellenvorsilbe),
            Feldart: Feldart.Text, Hilfe: "Nur ändern, wenn deine Szenensammlungen schon Videoquellen mit einer anderen " +
                "Vorsilbe haben — dann dieselbe eintragen, damit die Regie sie wiederfindet."),
        new Einstellungspunkt("ThumbnailLogo", Sachgebiet.Overlay, "Logo für das Thumbnail",
            "Das Bild, das auf jedem Vorschaubild oben links liegt.",
            Gewicht.WennGenutzt, false, e => Da(e.ThumbnailLogo), Feldart: Feldart.Datei),

        // ─── Chatbox ───────────────────────────────────────────────────────
        new Einstellungspunkt("ChatboxAn", Sachgebiet.Chatbox, "Chatbox anzeigen",
            "Der Twitch-Chat als durchsichtiger Kasten über dem Spiel auf deinem Bildschirm — " +
            "für dich, nicht für die Zuschauer. Anhaken öffnet ihn sofort, abhaken (oder ✕ im Kasten) " +
            "schliesst ihn.",
            Gewicht.Freiwillig, false, e => e.ChatboxAn,
            Feldart: Feldart.Schalter,
            Hilfe: "Gelesen wird der Chat des angemeldeten Twitch-Kontos, sonst der Kanal aus " +
                "⚙ Kanäle → «Adresse deines Kanals».\n\nDas Spiel muss im Fenster- oder randlosen Vollbild " +
                "laufen («Borderless», «Windowed Fullscreen») — über ein exklusives Vollbild legt Windows kein Fenster."),
        new Einstellungspunkt("ChatboxBeimSenden", Sachgebiet.Chatbox, "Beim Senden von selbst öffnen",
            "Der Kasten geht mit der Live-Szene einer laufenden Sendung von selbst auf und nach ENDE wieder zu.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("ChatboxGesperrt", Sachgebiet.Chatbox, "Position gesperrt",
            "Erst frei verschieben (Kopfzeile ziehen) und die Grösse ziehen (unten rechts) — dann sperren, " +
            "damit nichts mehr verrutscht. Im Kasten selbst über das Schloss 🔒 umschaltbar.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("ChatboxDurchklicken", Sachgebiet.Chatbox, "Durchklicken",
            "Mausklicks gehen durch den Kasten hindurch ans Spiel. Solange das an ist, lässt sich der Kasten " +
            "nicht anfassen — einschalten geht auch im Kasten, ausschalten nur hier.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("ChatboxStil", Sachgebiet.Chatbox, "Darstellung der Nachrichten",
            "Wie eine Chatnachricht aussieht: als Karte, als klare Zeile, als Sprechblase, mit Namensspalte " +
            "oder im Comic-Stil. Gilt nur für den Kasten auf deinem Bildschirm — im Stream entscheidet das Design.",
            Gewicht.Freiwillig, false, e => Da(e.ChatboxStil),
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatstile.Optionen),
        new Einstellungspunkt("ChatboxDeckkraft", Sachgebiet.Chatbox, "Durchsichtigkeit",
            "Wie stark das Spiel durch den Kasten scheint.",
            Gewicht.Freiwillig, false, e => Da(e.ChatboxDeckkraft),
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatbox.DeckkraftOptionen),
        new Einstellungspunkt("ChatboxSchrift", Sachgebiet.Chatbox, "Schriftgrösse",
            "Wie gross der Chat im Kasten steht.",
            Gewicht.Freiwillig, false, e => Da(e.ChatboxSchrift),
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatbox.SchriftOptionen),
        new Einstellungspunkt("ChatboxZeilen", Sachgebiet.Chatbox, "Zeilen",
            "Wie viele Nachrichten höchstens zu sehen sind.",
            Gewicht.Freiwillig, false, e => e.ChatboxZeilen > 0,
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatbox.ZeilenOptionen),
        new Einstellungspunkt("ChatboxSekunden", Sachgebiet.Chatbox, "Ausblenden",
            "Wann eine Nachricht aus dem Kasten verschwindet.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatbox.AusblendenOptionen),

        // ─── Leitstand ─────────────────────────────────────────────────────
        new Einstellungspunkt("LeitstandAn", Sachgebiet.Leitstand, "Leitstand anzeigen",
            "Die Zahlen aus dem Twitch-Stream-Manager als Leiste über dem Spiel — für dich, nicht für die Zuschauer.",
            Gewicht.Freiwillig, false, e => e.LeitstandAn,
            Feldart: Feldart.Schalter,
            Hilfe: "Follower, Abos, Werbeplan und die Meldungen brauchen Rechte bei Twitch, die eine ältere " +
            "Anmeldung noch nicht hat — dann hier «Bei Twitch neu anmelden …» drücken. Sitzung, Zuschauer und " +
            "Bitrate gehen ohne. Das Spiel muss im Fenster- oder randlosen Vollbild laufen."),
        new Einstellungspunkt("LeitstandBeimSenden", Sachgebiet.Leitstand, "Beim Senden von selbst öffnen",
            "Die Leiste geht mit der Live-Szene einer laufenden Sendung von selbst auf und nach ENDE wieder zu.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandGesperrt", Sachgebiet.Leitstand, "Position gesperrt",
            "An der Kopfzeile verschieben, dann sperren. In der Leiste über das Schloss umschaltbar.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandDurchklicken", Sachgebiet.Leitstand, "Durchklicken",
            "Mausklicks gehen durch die Leiste ans Spiel — die Knöpfe darin gehen dann nicht. Ausschalten nur hier.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandKnoepfe", Sachgebiet.Leitstand, "Knöpfe zeigen",
            "Unter den Kacheln: Werbung um 5 Minuten verschieben, Werbung jetzt starten, Stream-Marker setzen, Clip anlegen.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandSenkrecht", Sachgebiet.Leitstand, "Senkrecht",
            "An: als schmale Spalte für den Bildschirmrand, Kacheln untereinander. Aus: als Leiste. In der Leiste über ⇅ umschaltbar.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandStufe", Sachgebiet.Leitstand, "Voreinstellung",
            "Minimal, Normal oder Erweitert setzt die Kacheln darunter. Wer einzelne Kacheln an- oder abhakt, hat eine eigene Auswahl.",
            Gewicht.Freiwillig, false, e => Da(e.LeitstandStufe),
            Feldart: Feldart.Auswahl, Auswahlwerte: Leitstand.StufenOptionen),
        new Einstellungspunkt("LeitstandSitzung", Sachgebiet.Leitstand, "Sitzung", "Wie lange der Stream schon läuft.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandZuschauer", Sachgebiet.Leitstand, "Zuschauer",
            "Wie viele gerade zuschauen (Twitch zählt etwa minütlich).", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandBitrate", Sachgebiet.Leitstand, "Bitrate",
            "Was OBS gerade sendet — gelb unter 2,5 Mbit/s, rot bei null.", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandFollower", Sachgebiet.Leitstand, "Follower", "Wie viele dem Kanal folgen.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandAbos", Sachgebiet.Leitstand, "Abonnenten", "Wie viele den Kanal abonniert haben.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandWerbung", Sachgebiet.Leitstand, "Werbung",
            "Vor dem Stream die Zeit ohne Vorab-Werbung, danach der Countdown bis zur nächsten Werbepause — " +
            "gelb ab 2 Minuten, rot ab 30 Sekunden.", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandAboPunkte", Sachgebiet.Leitstand, "Abo-Punkte",
            "Die Abonnenten-Punkte (Stufe 2 zählt doppelt, Stufe 3 sechsfach).", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandFrames", Sachgebiet.Leitstand, "Frames verloren",
            "Anteil der Bilder, die OBS nicht senden konnte — gelb ab 1 %, rot ab 5 %.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandChatter", Sachgebiet.Leitstand, "Leute im Chat",
            "Wie viele gerade im Chat sind — auch die, die nichts schreiben.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandAusgabe", Sachgebiet.Leitstand, "Ausgabe",
            "Auflösung und Bildrate, mit denen OBS sendet.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandZiel", Sachgebiet.Leitstand, "Ziel",
            "Das Follower- oder Abo-Ziel aus dem Creator Dashboard.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("LeitstandHypeTrain", Sachgebiet.Leitstand, "Hype-Train",
            "Stufe und Fortschritt, solange einer fährt.", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungFollower", Sachgebiet.Leitstand, "Meldung: neue Follower",
            "Unter der Leiste, sobald jemand folgt.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungAbos", Sachgebiet.Leitstand, "Meldung: Abos",
            "Neue Abos, Verlängerungen mit Nachricht und verschenkte Abos.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungRaids", Sachgebiet.Leitstand, "Meldung: Raids",
            "Wer mit wie vielen Zuschauern hereinkommt.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungBits", Sachgebiet.Leitstand, "Meldung: Bits",
            "Cheers mit Betrag und Nachricht.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungKanalpunkte", Sachgebiet.Leitstand, "Meldung: Kanalpunkte",
            "Wer welche Belohnung einlöst — damit du nichts verpasst.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungHypeTrain", Sachgebiet.Leitstand, "Meldung: Hype-Train",
            "Start, jede neue Stufe und das Ende.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungSekunden", Sachgebiet.Leitstand, "Meldung steht",
            "So lange bleibt eine Meldung unter der Leiste.", Gewicht.Freiwillig, false, e => e.MeldungSekunden > 0,
            Feldart: Feldart.Auswahl, Auswahlwerte: Leitstand.MeldungsdauerOptionen),
        new Einstellungspunkt("MeldungTon", Sachgebiet.Leitstand, "Ton bei Meldungen",
            "Je Meldung ein eigener Ton — ein gesprochenes Wort, ein Klang oder eine eigene Datei. " +
            "Aus: alle Meldungen still.", Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MeldungStimme", Sachgebiet.Leitstand, "Stimme",
            "Wer die Wörter spricht: «Follow!», «Abo!», «Present!», «Raid!», «Bits!», «Punkte!», «Train!», «Werbung!».",
            Gewicht.Freiwillig, false, e => Da(e.MeldungStimme),
            Feldart: Feldart.Auswahl, Auswahlwerte: Meldungstoene.StimmenOptionen),
        new Einstellungspunkt("MeldungTonOrdner", Sachgebiet.Leitstand, "Ordner der Töne",
            "Vorgabe: «Toene» im Programmordner. Eigene Dateien (WAV, MP3, M4A …) hier hineinlegen — " +
            "sie stehen dann in der Auswahl je Meldung. Unterordner «Woerter\\maennlich», «Woerter\\weiblich» " +
            "und «Klaenge» mit denselben Dateinamen ersetzen die mitgelieferten.",
            Gewicht.Freiwillig, false, e => Da(e.MeldungTonOrdner),
            Feldart: Feldart.Ordner),
        new Einstellungspunkt("MeldungTonFollower", Sachgebiet.Leitstand, "Ton: Follower",
            "Was bei einem neuen Follower erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonAbo", Sachgebiet.Leitstand, "Ton: Abo",
            "Was bei einem neuen Abo oder einer Verlängerung erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonGeschenkabo", Sachgebiet.Leitstand, "Ton: Geschenk-Abo",
            "Was bei verschenkten Abos erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonRaid", Sachgebiet.Leitstand, "Ton: Raid",
            "Was bei einem Raid erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonBits", Sachgebiet.Leitstand, "Ton: Bits",
            "Was bei Bits erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonKanalpunkte", Sachgebiet.Leitstand, "Ton: Kanalpunkte",
            "Was beim Einlösen von Kanalpunkten erklingt — Vorgabe aus, die kommen oft. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonHypeTrain", Sachgebiet.Leitstand, "Ton: Hype-Train",
            "Was bei Start, neuer Stufe und Ende eines Hype-Trains erklingt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonWerbung", Sachgebiet.Leitstand, "Ton: Werbung",
            "Was erklingt, wenn eine Werbepause beginnt. ▶ spielt es vor.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Ton),
        new Einstellungspunkt("MeldungTonGeraet", Sachgebiet.Leitstand, "Ton über",
            "Auf welchem Gerät die Meldungstöne kommen. Ein Gerät, das OBS nicht aufnimmt (z. B. der Kopfhörer, " +
            "wenn OBS nur den Lautsprecher mitschneidet), hält sie aus dem Stream.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: Meldungstoene.GeraeteVorgabe),
        new Einstellungspunkt("MeldungTonLautstaerke", Sachgebiet.Leitstand, "Lautstärke der Töne",
            "Wie laut die Meldungstöne sind.", Gewicht.Freiwillig, false, e => e.MeldungTonLautstaerke > 0,
            Feldart: Feldart.Auswahl, Auswahlwerte: Meldungstoene.LautstaerkeOptionen),

        // ─── Einzähler ─────────────────────────────────────────────────────
        new Einstellungspunkt("EinzaehlerAn", Sachgebiet.Einzaehler, "Einzähler zeigen",
            "Kurz bevor die Live-Szene kommt, zählt dein Bildschirm ein: 3, 2, 1 — und beim Nullpunkt bist du " +
            "auf Sendung. Nur für dich, die Zuschauer sehen davon nichts.",
            Gewicht.Freiwillig, false, e => e.EinzaehlerAn,
            Hilfe: "Zum Ansehen den Haken einmal aus- und wieder einschalten — der Zähler läuft dann sofort einmal durch.",
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("EinzaehlerSekunden", Sachgebiet.Einzaehler, "Von wie weit",
            "Wie lange vorgezählt wird. Die drei Sekunden der Regie sind die Vorgabe.",
            Gewicht.Freiwillig, false, e => e.EinzaehlerSekunden > 0,
            Feldart: Feldart.Auswahl, Auswahlwerte: Einzaehler.SekundenOptionen),
        new Einstellungspunkt("EinzaehlerGroesse", Sachgebiet.Einzaehler, "Wie gross",
            "Die Kantenlänge des Zählers auf deinem Bildschirm.", Gewicht.Freiwillig, false, e => Da(e.EinzaehlerGroesse),
            Feldart: Feldart.Auswahl, Auswahlwerte: Einzaehler.GroesseOptionen),
        new Einstellungspunkt("EinzaehlerOrt", Sachgebiet.Einzaehler, "Wo",
            "Wo der Zähler steht, solange er nicht mit «Platzieren …» hingeschoben wurde. " +
            "In der Mitte sieht man ihn am sichersten, oben oder unten deckt er weniger vom Spiel zu.",
            Gewicht.Freiwillig, false, e => Da(e.EinzaehlerOrt),
            Feldart: Feldart.Auswahl, Auswahlwerte: Einzaehler.OrtOptionen),
        new Einstellungspunkt("EinzaehlerBildschirm", Sachgebiet.Einzaehler, "Auf welchem Bildschirm",
            "Auf welchem Schirm er zählt; eine hingeschobene Lage gilt nur, wenn sie auf diesem Schirm liegt.",
            Gewicht.Freiwillig, false, e => Da(e.EinzaehlerBildschirm),
            Feldart: Feldart.Auswahl, Auswahlwerte: Einzaehler.BildschirmOptionen),

        // ─── Mikro-Anzeige ─────────────────────────────────────────────────
        new Einstellungspunkt("MikroanzeigeAn", Sachgebiet.Mikroanzeige, "Mikro-Anzeige zeigen",
            "Ein kleiner Kasten über dem Spiel: dein Mikro-Pegel aus OBS, ob OBS dich stumm hat und ob " +
            "Discord dich stumm oder taub hat. Sprichst du, während OBS dich stumm hat, wird er rot. " +
            "Nur für dich — die Zuschauer sehen davon nichts.",
            Gewicht.Freiwillig, false, e => e.MikroanzeigeAn,
            Feldart: Feldart.Schalter,
            Hilfe: "Das Mikrofon ist das aus ⚙ Bild und Ton → «Mikrofon». Das Spiel muss im Fenster- oder " +
                "randlosen Vollbild laufen — über ein exklusives Vollbild legt Windows kein Fenster."),
        new Einstellungspunkt("MikroanzeigeBeimSenden", Sachgebiet.Mikroanzeige, "Beim Senden von selbst öffnen",
            "Die Anzeige geht mit der Live-Szene einer laufenden Sendung von selbst auf und nach ENDE wieder zu.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MikroanzeigeDiscord", Sachgebiet.Mikroanzeige, "Discord zeigen",
            "Ob Discord dich stumm oder taub hat — über deine Discord-App (einmal einrichten: " +
            "«Stumm-Anzeige verbinden …» führt Schritt für Schritt).",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MikroanzeigeGesperrt", Sachgebiet.Mikroanzeige, "Position gesperrt",
            "Erst an die gewünschte Stelle ziehen, dann sperren, damit nichts mehr verrutscht.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MikroanzeigeDurchklicken", Sachgebiet.Mikroanzeige, "Durchklicken",
            "Mausklicks gehen durch die Anzeige hindurch ans Spiel. Solange das an ist, lässt sie sich nicht verschieben.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("MikroanzeigeDeckkraft", Sachgebiet.Mikroanzeige, "Durchsichtigkeit",
            "Wie stark das Spiel durch die Anzeige scheint.",
            Gewicht.Freiwillig, false, e => Da(e.MikroanzeigeDeckkraft),
            Feldart: Feldart.Auswahl, Auswahlwerte: Chatbox.DeckkraftOptionen),

        // ─── Aufnahme ──────────────────────────────────────────────────────
        new Einstellungspunkt("AufnahmeMitSendung", Sachgebiet.Danach, "Sendung mitschneiden",
            "Nimmt jede Sendung auf — die Grundlage für den Upload zu YouTube.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("UploadNachStream", Sachgebiet.Danach, "Aufnahme hochladen",
            "Legt die Aufnahme nach dem Stream in die Upload-Warteschlange.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("UploadSichtbarkeit", Sachgebiet.Danach, "Sichtbarkeit beim Upload",
            "Ob das hochgeladene Video privat, ungelistet oder öffentlich ist.",
            Gewicht.Freiwillig, false, e => Da(e.UploadSichtbarkeit),
            Feldart: Feldart.Auswahl, Auswahlwerte: Uploadauftrag.Sichtbarkeiten),
        new Einstellungspunkt("FfmpegPfad", Sachgebiet.Danach, "Wo ffmpeg liegt",
            "Wird gebraucht, um aus der Aufnahme Clips zu schneiden — und für K/D: suchen, nachlesen, Videos bauen.",
            Gewicht.WennGenutzt, false, e => Da(e.FfmpegPfad),
            Feldart: Feldart.Datei,
            Hilfe: "1. «Herunterladen» öffnet gyan.dev — dort «ffmpeg-release-essentials.zip» laden (die " +
                "Windows-Fassung, auf die auch ffmpeg.org verweist)\n2. Entpacken, z. B. nach C:\\Tools\\ffmpeg" +
                "\n3. Hier mit «…» die ffmpeg.exe aus dem Ordner bin auswählen\n\nOhne ffmpeg gibt es " +
                "keine Clips und kein K/D — alles andere läuft.",
            Angebot: "https://www.gyan.dev/ffmpeg/builds/"),
        new Einstellungspunkt("KdVideoordner", Sachgebiet.Kd, "Ordner für K/D-Videos",
            "Wohin die gebauten K/D-Videos und Shorts kommen — getrennt von den Aufnahmen.",
            Gewicht.Freiwillig, false, e => Da(e.KdVideoordner),
            Feldart: Feldart.Ordner,
            Hilfe: "Leer lassen heisst: ein Unterordner «K-D-Videos» neben der Aufnahme. Die Aufnahmenliste der " +
                "Seite «Analyse» zeigt ihn nicht."),
        new Einstellungspunkt("KdShortSekunden", Sachgebiet.Kd, "Länge eines Shorts",
            "Wie lang ein Short höchstens sein darf. Danach verteilt die Seite «Analyse» die Marken auf mehrere Shorts.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Zahl, Einheit: "Sek.",
            Hilfe: "15 bis 180. YouTube nimmt Shorts bis drei Minuten; 60 ist die sichere Grösse. " +
                "Auf der Seite «Analyse» lässt sich die Länge vor dem Bauen noch ändern."),
        new Einstellungspunkt("KdSekundenVor", Sachgebiet.Kd, "Sekunden davor",
            "Wie viel Anlauf jeder Schnipsel bekommt, bevor der Kill fällt. Die Länge eines Schnipsels ist davor + danach; Vorgabe 6 + 3 = 9 Sekunden.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Zahl, Einheit: "Sek.",
            Hilfe: "1 bis 30. Für kurze Schnipsel von 1 bis 5 Sekunden: davor 1 bis 3, danach 0 bis 2. " +
                "Ein Kill kommt ohne Anlauf aus dem Nichts — zwei, drei Sekunden davor tun ihm gut."),
        new Einstellungspunkt("KdSekundenNach", Sachgebiet.Kd, "Sekunden danach",
            "Wie lange jeder Schnipsel nach dem Augenblick weiterläuft. Die Länge eines Schnipsels ist davor + danach; Vorgabe 6 + 3 = 9 Sekunden.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Zahl, Einheit: "Sek.",
            Hilfe: "0 bis 30. Bei einem Tod steht der Bildschirm ohnehin ein paar Sekunden — 2 reichen."),
        new Einstellungspunkt("KdTakt", Sachgebiet.Kd, "Takt der Suche",
            "Wie oft die Aufnahme abgetastet wird. Intensiv findet auch kurze Meldungen und braucht am längsten; " +
            "Einfach ist am schnellsten.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: Sendezentrale.Highlights.Highlightplan.Takte,
            Hilfe: "Eine Feed-Zeile steht meist drei bis acht Sekunden — Normal (alle 2 Sekunden) reicht in der Regel. " +
                "Intensiv (jede Sekunde) für Spiele, deren Meldungen schnell verschwinden."),
        new Einstellungspunkt("Clan", Sachgebiet.Clan, "Clan",
            "Clan-Seite und Clan-Discord — eingerichtet im Kasten oben oder mit dem Clan-Assistenten.",
            Gewicht.Freiwillig, false, e => e.Clan.Eingerichtet, Feldart: Feldart.Text),

        // ─── Webseite ──────────────────────────────────────────────────────
        new Einstellungspunkt("WebServer", Sachgebiet.Webseite, "SFTP-Server",
            "Wohin die Termine für die eigene Webseite geladen werden.",
            Gewicht.WennGenutzt, false, e => NurWebspace(e, e.WebServer),
            Feldart: Feldart.Text,
            Hilfe: "Die Zugangsdaten stehen beim Webhoster — dort, wo auch FTP/SFTP steht.\n\n" +
                "⚠ Die Sendezentrale spricht ausschliesslich SFTP über SSH, kein einfaches FTP."),
        new Einstellungspunkt("WebBenutzer", Sachgebiet.Webseite, "SFTP-Benutzer",
            "Der Benutzername für den Webspace.",
            Gewicht.WennGenutzt, false, e => NurWebspace(e, e.WebBenutzer), Feldart: Feldart.Text),
        new Einstellungspunkt("WebKennwortGeschuetzt", Sachgebiet.Webseite, "SFTP-Kennwort",
            "Das Kennwort für den Webspace.",
            Gewicht.WennGenutzt, true, e => NurWebspace(e, e.WebKennwortGeschuetzt), Feldart: Feldart.Kennwort),
        new Einstellungspunkt("WebZielordner", Sachgebiet.Webseite, "Zielordner auf dem Webspace",
            "In welchen Ordner die Termine gelegt werden.",
            Gewicht.WennGenutzt, false, e => NurWebspace(e, e.WebZielordner), Feldart: Feldart.Text),
        new Einstellungspunkt("WebAdresse", Sachgebiet.Webseite, "Adresse der Webseite",
            "Deine Webseite, z. B. https://… — steht in jeder Stream-Beschreibung; beim eigenen Webspace " +
            "auch im Code für den Kalender und im Abo-Link (…/streams.ics).",
            Gewicht.WennGenutzt, false, e => Da(e.WebAdresse), Feldart: Feldart.Text),
        new Einstellungspunkt("StreamQuelle", Sachgebiet.Webseite,
            "Quellordner der Startseite",
            "Dorthin wird die streams.json geschrieben, damit sie das nächste Einsammeln übersteht.",
            Gewicht.WennGenutzt, false, e => NurWebspace(e, e.StreamQuelle), Feldart: Feldart.Ordner),
        new Einstellungspunkt("WebQuelle", Sachgebiet.Webseite,
            "Upload-Ordner",
            "Der fertig eingesammelte Ordner, dessen Inhalt auf den Webspace geht.",
            Gewicht.WennGenutzt, false, e => NurWebspace(e, e.WebQuelle), Feldart: Feldart.Ordner),

        // ─── Externe Quellen ───────────────────────────────────────────────
        new Einstellungspunkt("PlanAutomatik", Sachgebiet.ExterneQuellen,
            "Automatisch nachziehen",
            "Nach jeder Änderung im Plan — auch an einem von Hand angelegten Termin — gehen Webseite, Twitch und YouTube von selbst auf Stand.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("PlanVerzoegerungSekunden",
            Sachgebiet.ExterneQuellen,
            "Warten bis zum Nachziehen",
            "So lange nach der letzten Änderung — wer mehrere Termine hintereinander ändert, löst nur einen Abgleich aus.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Zahl, Einheit: "Sekunden"),
        new Einstellungspunkt("WochenplanBildAn", Sachgebiet.ExterneQuellen,
            "Wochenplan-Bild",
            "Einmal pro Woche das Bild der kommenden Woche für Discord, X und Instagram — der Tag steht in «02 Plan → Wochenpläne».",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("ExterneAblage", Sachgebiet.ExterneQuellen,
            "Ordner für die Bilder",
            "Hierhin kommen die Bilder, je Ziel ein Unterordner: Discord und X quer, Instagram als Beitrag und Story.",
            Gewicht.Freiwillig, false, e => Da(e.ExterneAblage),
            Feldart: Feldart.Ordner,
            Hilfe: "Leer lassen heisst: Bilder\\Sendezentrale in deinem Benutzerordner.\n\n" +
                "Tipp: Liegt der Ordner in OneDrive, ist das Bild gleich auf dem Handy — von dort geht der Upload " +
                "zu Instagram am einfachsten."),

        // ─── Discord ───────────────────────────────────────────────────────
        new Einstellungspunkt("DiscordBotTokenGeschuetzt", Sachgebiet.Discord,
            "Bot-Token",
            "Damit legt die Sendezentrale deine Termine, Liga-Rennen und Events als Server-Events an — " +
            "oben im Server, mit «Interessiert» und Erinnerung.",
            Gewicht.WennGenutzt, true, e => Da(e.DiscordBotTokenGeschuetzt),
            Feldart: Feldart.Kennwort,
            Hilfe: "Am einfachsten über den Knopf «Discord verbinden …» oben — dort Schritt für Schritt, " +
                "mit dem App-Icon und allen Werten zum Kopieren.\n\n" +
                "Kurz: discord.com/developers/applications → «+ Erstellen» → links «Installation»: Installationslink " +
                "«Keine» → links «Bot»: «Öffentlicher Bot» aus, «Token zurücksetzen» → «Kopieren» → hier einfügen. " +
                "Dann im Dialog «Bot auf den Server holen».\n\n" +
                "Das Token ist wie ein Kennwort: Es wird verschlüsselt gespeichert und nie angezeigt.",
            Angebot: "https://discord.com/developers/applications"),
        new Einstellungspunkt("DiscordClientSecretGeschuetzt", Sachgebiet.Discord,
            "Client-Secret (Stumm-Anzeige)",
            "Nur für die Mikro-Anzeige: Damit fragt die Sendezentrale bei Discord, ob du stumm oder taub " +
            "bist. Ohne bleibt «Discord —».",
            Gewicht.Freiwillig, true, e => Da(e.DiscordClientSecretGeschuetzt),
            Feldart: Feldart.Kennwort,
            Hilfe: "1. discord.com/developers/applications öffnen, deine Anwendung wählen (dieselbe wie beim Bot)\n" +
                "2. Links «OAuth2» → «Client Secret» → «Reset Secret» → «Kopieren»\n" +
                "3. Hier einfügen\n4. Auf derselben Discord-Seite unter «Weiterleitungen» → «Redirect hinzufügen» " +
                "http://localhost eintragen → «Änderungen speichern» (ohne lehnt Discord ab)\n" +
                "5. Unter ⚙ Mikro-Anzeige «Stumm-Anzeige verbinden …» → «Verbinden» — Discord fragt einmal " +
                "«Zugriff erlauben?»\n\n" +
                "Das Secret ist wie ein Kennwort: Es wird verschlüsselt gespeichert und nie angezeigt.",
            Angebot: "https://discord.com/developers/applications"),
        new Einstellungspunkt("DiscordAnwendungsId", Sachgebiet.Discord,
            "Anwendungs-ID",
            "Die «Anwendungs-ID» deines Bots — daraus entsteht der Link, der ihn auf deinen Server holt.",
            Gewicht.WennGenutzt, false, e => Da(e.DiscordAnwendungsId),
            Feldart: Feldart.Text,
            Hilfe: "Am einfachsten über den Knopf «Discord verbinden …» oben — dort Schritt für Schritt.\n\n" +
                "1. discord.com/developers/applications öffnen, deine Anwendung wählen\n" +
                "2. «Allgemeine Informationen» → «Anwendungs-ID» → «Kopieren»\n3. Hier einfügen"),
        new Einstellungspunkt("DiscordServerId", Sachgebiet.Discord,
            "Server-ID",
            "Auf welchem Discord-Server die Events stehen.",
            Gewicht.WennGenutzt, false, e => Da(e.DiscordServerId),
            Feldart: Feldart.Text,
            Hilfe: "1. In Discord unten links auf das Zahnrad (Benutzereinstellungen)\n" +
                "2. «Erweitert» → «Entwicklermodus» einschalten\n" +
                "3. Zurück, mit der rechten Maustaste auf deinen Server (links in der Leiste)\n" +
                "4. «Server-ID kopieren»\n5. Hier einfügen"),
        new Einstellungspunkt("DiscordEventsAn", Sachgebiet.Discord,
            "Termine als Server-Events",
            "Jeder öffentliche Termin, jedes Liga-Rennen und jedes Event steht als Discord-Event im Server — " +
            "neu, verschoben und abgesagt zieht von selbst nach.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),
        new Einstellungspunkt("DiscordAutomatisch", Sachgebiet.Discord,
            "Wochenplan-Bild von selbst posten",
            "Das Wochenplan-Bild geht am eingestellten Tag ohne Rückfrage in den Discord-Kanal.",
            Gewicht.Freiwillig, false, e => true, Feldart: Feldart.Schalter),

        // ─── KI ────────────────────────────────────────────────────────────
        new Einstellungspunkt("KiPrimaer", Sachgebiet.Ki, "Primäre KI",
            "Welche KI jede Aufgabe zuerst bekommt. Kann sie eine Aufgabe nicht — eine OpenAI-kompatible KI wie " +
            "Swisscom myAI malt keine Bilder — oder ist sie nicht eingerichtet, springt die andere ein; wer es " +
            "war, steht in der Standzeile.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: new[]
            {
                new Auswahloption("gemini", "Google Gemini"),
                new Auswahloption("openai", "OpenAI-kompatibel (Swisscom myAI, Ollama, LM Studio …)"),
            }),
        new Einstellungspunkt("KiSchluesselGeschuetzt", Sachgebiet.Ki, "Gemini: Schlüssel",
            "Von aistudio.google.com. Dient den Thumbnails, Startbildern, gemalten Rahmen, Texten und den " +
            "KI-Wegen der Erkennung («KI geführt», «KI total»).",
            Gewicht.WennGenutzt, true, e => Da(e.KiSchluesselGeschuetzt),
            Feldart: Feldart.Kennwort,
            Hilfe: "1. aistudio.google.com öffnen und mit dem Google-Konto anmelden\n" +
                "2. «Get API key» → «Create API key»\n" +
                "3. Den Schlüssel hier einfügen\n\n" +
                "Gemini hat ein kostenloses Kontingent. Ohne Schlüssel bleibt der Knopf zum Malen im " +
                "Termin-Fenster aus."),
        new Einstellungspunkt("KiModell", Sachgebiet.Ki, "Gemini: Textmodell",
            "Welches Modell die Texte schreibt.",
            Gewicht.Freiwillig, false, e => Da(e.KiModell),
            Feldart: Feldart.Auswahlfrei, Auswahlwerte: Kimodelle.Textmodelle),
        new Einstellungspunkt("StartbildModell", Sachgebiet.Ki, "Bildmodell",
            "Welches Modell die Startbilder und Thumbnails malt.",
            Gewicht.Freiwillig, false, e => Da(e.StartbildModell),
            Feldart: Feldart.Auswahlfrei, Auswahlwerte: Kimodelle.Bildmodelle),
        new Einstellungspunkt("KiVarianten", Sachgebiet.Ki, "Entwürfe je Rahmen",
            "Wie viele Entwürfe die KI malt, wenn sie einen Rahmen malt — je Entwurf eine Anfrage; einer wird gewählt.",
            Gewicht.Freiwillig, false, e => e.KiVarianten >= 1,
            Feldart: Feldart.Auswahl, Auswahlwerte: Kimodelle.Entwuerfe),
        new Einstellungspunkt("KiTarif", Sachgebiet.Ki, "Tarif",
            "Ob dein Gemini-Zugang kostenlos ist oder mit Abrechnung läuft. Die Übersicht vor einem KI-Lauf der " +
            "Erkennung rechnet danach: kostenlos 0 CHF mit Tageslimit, mit Abrechnung der Betrag nach Preisliste.",
            Gewicht.Freiwillig, false, e => Da(e.KiTarif),
            Feldart: Feldart.Auswahl,
            Hilfe: "Welcher Tarif gilt, steht in AI Studio (aistudio.google.com) beim Projekt des Schlüssels: " +
                "«Free» oder mit hinterlegter Zahlung («Tier 1» …). Die Sendezentrale kann das nicht selbst nachsehen.",
            Auswahlwerte: new[]
            {
                new Auswahloption("kostenlos", "Kostenlos (Gratis-Tarif mit Tageslimit)"),
                new Auswahloption("abrechnung", "Mit Abrechnung"),
            }),
        new Einstellungspunkt("KiChfJeUsd", Sachgebiet.Ki, "Kurs CHF je USD",
            "Mit diesem Kurs rechnet die Übersicht vor einem KI-Lauf die Kosten von US-Dollar in Franken um. " +
            "Sie schreibt «≈» davor, denn es ist kein Tageskurs.",
            Gewicht.Freiwillig, false, e => Da(e.KiChfJeUsd),
            Feldart: Feldart.Text,
            Hilfe: "Vorgabe 0.80 (gesetzt am 28.09.2026, ein Ungefähr-Wert). Mit Punkt schreiben, etwa 0.79."),
        new Einstellungspunkt("ErkennungModell", Sachgebiet.Ki,
            "Modell für die Erkennung",
            "Welches Gemini-Modell bei «KI geführt» und «KI total» Beispiele sucht. Die Übersicht nennt seinen Preis; steht es nicht in der Preisliste, steht dort «Preis unbekannt».",
            Gewicht.Freiwillig, false, e => Da(e.ErkennungModell),
            Feldart: Feldart.Auswahlfrei,
            Hilfe: "Vorgabe gemini-3.5-flash-lite — das günstigste der Preisliste. «Modelle abrufen» zeigt, welche " +
                "Modelle dein Schlüssel wirklich kennt.",
            Auswahlwerte: Kipreise.Tabelle.Select(p => new Auswahloption(p.Modell, p.Modell)).ToList()),
        new Einstellungspunkt("OpenAiAdresse", Sachgebiet.Ki, "OpenAI-kompatibel: Adresse",
            "Die Basis-Adresse einer KI, die wie OpenAI spricht — Swisscom myAI, Ollama, LM Studio, OpenRouter und andere. " +
            "Sie schreibt Texte und liest Bilder für die Erkennung; Bilder malen kann sie nicht.",
            Gewicht.Freiwillig, false, e => Da(e.OpenAiAdresse),
            Feldart: Feldart.Text,
            Hilfe: "Am einfachsten mit einer Vorlage darunter: «Swisscom myAI», «Ollama (lokal)» oder «LM Studio (lokal)». " +
                "Sonst die Adresse aus der Anleitung des Anbieters einfügen — sie endet meist auf /v1."),
        new Einstellungspunkt("OpenAiSchluesselGeschuetzt", Sachgebiet.Ki, "OpenAI-kompatibel: Schlüssel",
            "Der API-Schlüssel des Anbieters. Er wird verschlüsselt gespeichert, nie angezeigt und nur an die Adresse geschickt, für die er eingegeben wurde. Lokale Dienste wie Ollama und LM Studio brauchen keinen.",
            Gewicht.Freiwillig, true, e => Da(e.OpenAiSchluesselGeschuetzt) && Kiwahl.SchluesselPasst(e),
            Feldart: Feldart.Kennwort,
            Hilfe: "Swisscom myAI: myai.swisscom.ch → Profil oben rechts → Einstellungen → Entwickler → API-Keys → " +
                "«Key erstellen». Die ganze Anleitung mit Bildern steht unter «Anleitung …»."),
        new Einstellungspunkt("OpenAiModell", Sachgebiet.Ki, "OpenAI-kompatibel: Modell",
            "Welches Modell Texte schreibt und Bilder für die Erkennung liest. Für die Erkennung muss es Bilder lesen können.",
            Gewicht.Freiwillig, false, e => Da(e.OpenAiModell),
            Feldart: Feldart.Auswahlfrei,
            Hilfe: "«Modelle abrufen» daneben füllt die Liste mit den Modellen, die der Anbieter für deinen Schlüssel " +
                "anbietet. Bei Swisscom myAI ist glm-5.3-flash die Vorgabe.",
            Auswahlwerte: Kiwahl.Vorlagen.Where(v => v.Modell.Length > 0).Select(v => new Auswahloption(v.Modell, v.Modell)).ToList()),

        // ─── Werbung ───────────────────────────────────────────────────────
        new Einstellungspunkt("WerbebildDatei", Sachgebiet.Werbung, "Werbebild oder -ordner",
            "Ein Bild — oder ein ganzer Ordner voller Bilder, dann wechseln sie sich ab; im Termin lässt sich " +
            "eingrenzen, welche. Titel, Text und Link fürs Overlay stecken im PNG selbst oder in einer " +
            "gleichnamigen .txt daneben.",
            Gewicht.WennGenutzt, false, e => Da(e.WerbebildDatei),
            Feldart: Feldart.DateiOderOrdner),
        new Einstellungspunkt("WerbungKennzeichnung", Sachgebiet.Werbung,
            "Kennzeichnung",
            "Was über der Werbung steht. Wählen oder einen eigenen Text tippen — er steht danach in der Liste. Leer gilt «Werbung»: Werbung muss als Werbung erkennbar sein.",
            Gewicht.Freiwillig, false, e => Da(e.WerbungKennzeichnung),
            Feldart: Feldart.Auswahlfrei,
            Auswahlwerte: Werbekennzeichnung.Vorgaben.Select(t => new Auswahloption(t, t)).ToList()),
        new Einstellungspunkt("WerbungKennzeichnungLage", Sachgebiet.Werbung,
            "Kennzeichnung steht",
            "Wo die Kennzeichnung in der Werbekarte steht — oben oder unten, links, mittig oder rechts.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Auswahl, Auswahlwerte: Werbekennzeichnung.Lagen),

        // ─── Betrieb ───────────────────────────────────────────────────────
        new Einstellungspunkt("MitWindowsStarten", Sachgebiet.Betrieb, "Mit Windows starten",
            "Die Sendezentrale kommt beim Anmelden von selbst hoch — nötig, wenn die Regie ohne Zutun starten soll.",
            Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter,
            Hilfe: "Wird für die Automatik gebraucht: Nur ein laufendes Programm kann den Termin von selbst starten."),
        new Einstellungspunkt("InDenHintergrund", Sachgebiet.Betrieb, "Beim Schliessen in den Hintergrund",
            "Das Fenster verschwindet, das Programm läuft neben der Uhr weiter.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("Benachrichtigen", Sachgebiet.Betrieb, "Hinweise neben der Uhr",
            "Kurze Meldungen, wenn die Regie etwas tut.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
        new Einstellungspunkt("FernbedienungAn", Sachgebiet.Betrieb, "Fernbedienung für das Stream Deck",
            "Erlaubt es, die Regie über den Regieknopf zu bedienen.", Gewicht.Freiwillig, false, e => true,
            Feldart: Feldart.Schalter),
    };

    /// <summary>
    /// Welches Hilfestück zu einer Einstellung gehört (<c>obs</c>, <c>twitch</c>, …).
    /// </summary>
    public static IReadOnlyDictionary<string, string> Hilfethemen { get; } = new Dictionary<string, string>
    {
        ["ObsPfad"] = "obs",
        ["ObsAdresse"] = "obs",
        ["ObsKennwortGeschuetzt"] = "obs",
        ["TwitchClientId"] = "twitch",
        ["TwitchZugangGeschuetzt"] = "twitch",
        ["YouTubeClientId"] = "youtube",
        ["YouTubeGeheimnisGeschuetzt"] = "youtube",
        ["YouTubeZugangGeschuetzt"] = "youtube",
        ["FfmpegPfad"] = "ffmpeg",
        ["KiSchluesselGeschuetzt"] = "ki",
        ["OpenAiAdresse"] = "openai",
        ["OpenAiSchluesselGeschuetzt"] = "myai",
        ["KdTakt"] = "texterkennung",
        ["WebServer"] = "webseite",
        ["WebBenutzer"] = "webseite",
        ["WebKennwortGeschuetzt"] = "webseite",
        ["WebZielordner"] = "webseite",
        ["FernbedienungAn"] = "streamdeck",
    };
}
