using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Die Anleitungen, die die Sendezentrale zeigt: je Dienst eine Einführung und eine kurze Reihe Schritte.
/// </summary>
/// <remarks>
/// Für einen weiteren Dienst genügt hier ein Eintrag (Kennung, Titel, Einführung, Schritte).
/// </remarks>
public static class Einrichtungshilfe
{
    /// <summary>OBS Studio (Programm-Steuerung).</summary>
    public const string Obs = "obs";
    /// <summary>ffmpeg (Schneiden, K/D).</summary>
    public const string Ffmpeg = "ffmpeg";
    /// <summary>KI bei Google (Gemini).</summary>
    public const string Ki = "ki";
    /// <summary>Windows-Texterkennung für den Lesebetrieb «Feed lesen».</summary>
    public const string Texterkennung = "texterkennung";
    /// <summary>Die eigene Webseite des Streamers (Termine per SFTP).</summary>
    public const string Webseite = "webseite";
    /// <summary>Eine weitere Webseite oder geteilte Seite (z. B. Clan-Seite, jede Sendezentrale mit eigener Datei).</summary>
    public const string WeitereWebseite = "weitere-webseite";
    /// <summary>Ein Clan: Sendepläne eines Clans zusammen auf einer Seite und im Clan-Discord.</summary>
    public const string Clan = "clan";
    /// <summary>Das Elgato Stream Deck.</summary>
    public const string Streamdeck = "streamdeck";
    /// <summary>KI nach dem OpenAI-Muster: myAI, Ollama, LM Studio, OpenRouter.</summary>
    public const string OpenAi = "openai";
    /// <summary>Swisscom myAI: API-Keys erstellen.</summary>
    public const string Myai = "myai";

    /// <summary>Bild des ersten Schritts (myAI-Profilmenü).</summary>
    public const string MyaiBildProfilmenue = @"marke\myai\myai_1_profilmenue.png";
    /// <summary>Bild des zweiten Schritts (myAI-API-Keys).</summary>
    public const string MyaiBildApiKeys = @"marke\myai\myai_2_api_keys.png";

    /// <summary>
    /// Forwards to Anleitungsteil.T so that the long list of topics below can call it without the
    /// type name. In the data, every step sentence goes through this helper, sometimes several
    /// times within one step. Example: a T part, then a link, then another T part that continues
    /// the same sentence.
    /// </summary>
    private static Anleitungsteil T(string t) => Anleitungsteil.T(t);
    /// <summary>
    /// Forwards to Anleitungsteil.L with both arguments unchanged. In the data, the first argument
    /// is the shown wording and the second is the target. Most targets are https addresses, but the
    /// Windows text recognition topic passes "ms-settings:regionlanguage". So the second argument
    /// is not always a web address.
    /// </summary>
    private static Anleitungsteil L(string t, string a) => Anleitungsteil.L(t, a);
    /// <summary>
    /// Forwards to Anleitungsteil.K with both arguments unchanged. In the data, the first argument
    /// is a short label and the second is a literal value the reader should enter as given.
    /// Examples are "Port" with "4455", "Ordner" with a Windows path, and "Modell" with a model
    /// name. Values are passed as strings, so a port stays the text "4455" here rather than
    /// becoming a number.
    /// </summary>
    private static Anleitungsteil K(string b, string w) => Anleitungsteil.K(b, w);

    /// <summary>Das Thema zur Kennung, oder <see langword="null"/>.</summary>
    public static Hilfethema? Finden(string kennung)
        => Alle.FirstOrDefault(t => string.Equals(t.Kennung, kennung, StringComparison.OrdinalIgnoreCase));

    /// <summary>Alle Themen.</summary>
    public static IReadOnlyList<Hilfethema> Alle { get; } =
    [
        new Hilfethema(
            Obs,
            "OBS Studio einrichten",
            ["OBS Studio ist das kostenlose Programm, das Bild und Ton macht und zu Twitch oder YouTube sendet. Die Sendezentrale steuert es über die eingebaute Fernsteuerung (WebSocket). Ein Konto braucht es dafür nicht, und alles bleibt auf deinem Rechner."],
            [
                new(
                    [T("OBS Studio 30 oder neuer installieren:"), L("obsproject.com/download", "https://obsproject.com/download"), T("— die Windows-Fassung, einmal starten und den Einrichtungsassistenten von OBS durchlaufen.")]),
                new(
                    [T("In OBS oben im Menü «Werkzeuge» → «WebSocket-Servereinstellungen»: «WebSocket-Server aktivieren» anhaken. Den Port lässt du, wie er ist:"), K("Port", "4455")]),
                new(
                    [T("«Authentifizierung aktivieren» angehakt lassen — OBS hat ein Kennwort erzeugt. Mit «Verbindungsinformationen anzeigen» siehst du es. Abtippen musst du es nicht.")]),
                new(
                    [T("Hier in der Sendezentrale unter ⚙ Einstellungen → OBS auf «OBS suchen» und dann «Übernehmen» drücken: Programm, Adresse und Kennwort werden aus den Dateien von OBS gelesen und eingetragen.")]),
            ]),

        new Hilfethema(
            Ffmpeg,
            "ffmpeg einrichten",
            ["ffmpeg ist ein kostenloses Werkzeug zum Schneiden von Videos. Die Sendezentrale braucht es für Clips und Shorts und für K/D. Ohne ffmpeg läuft alles andere. Ein Konto braucht es nicht."],
            [
                new(
                    [T("Die Windows-Fassung herunterladen:"), L("gyan.dev/ffmpeg/builds", "https://www.gyan.dev/ffmpeg/builds/"), T("— dort die Datei «ffmpeg-release-essentials.zip». Auf diese Seite verweist auch ffmpeg.org.")]),
                new(
                    [T("Die ZIP-Datei entpacken, am einfachsten nach"), K("Ordner", @"C:\Tools\ffmpeg"), T("— liegt ffmpeg dort, findet die Sendezentrale es auch ohne Eintrag.")]),
                new(
                    [T("Sonst unter ⚙ Einstellungen → Nach der Sendung → «Wo ffmpeg liegt» mit «…» die Datei ffmpeg.exe aus dem Unterordner bin wählen.")]),
            ]),

        new Hilfethema(
            Ki,
            "KI-Zugang bei Google (Gemini)",
            [
                "Die KI ist freiwillig. Sie malt Thumbnails, Startbilder und Rahmen, schreibt Texte und hilft — wenn du es erlaubst — bei K/D. Alles andere läuft ohne sie.",
                "Dafür brauchst du einen Schlüssel für die Gemini-Schnittstelle von Google. Er gehört zu deinem Google-Konto; du musst mindestens 18 Jahre alt sein. Der Schlüssel ist wie ein Kennwort: nicht weitergeben. Die Sendezentrale legt ihn verschlüsselt ab, und bei Google lässt er sich jederzeit löschen.",
                "Ohne hinterlegte Zahlungsart ist die Nutzung kostenlos, aber begrenzt: Je Minute und je Tag gibt es nur eine bestimmte Zahl von Anfragen, und manche Modelle — vor allem einige Bildmodelle — gibt es gar nicht. Wichtig: In der kostenlosen Stufe darf Google deine Anfragen und die Antworten zur Verbesserung seiner Produkte verwenden, und Menschen können sie dabei lesen. Schick deshalb nichts Persönliches oder Vertrauliches.",
                "Hinterlegst du bei Google eine Zahlungsart, zahlst du nur, was du brauchst — ein gemaltes Bild kostet je nach Modell etwa 4 bis 13 US-Cent, Texte kosten Bruchteile davon. Dann verwendet Google deine Daten nicht zur Verbesserung. Die aktuellen Preise stehen bei Google; ein Budget-Limit kannst du dort selbst setzen.",
            ],
            [
                new(
                    [T("Mit deinem Google-Konto anmelden und einen Schlüssel erstellen:"), L("aistudio.google.com/apikey", "https://aistudio.google.com/apikey"), T("→ «API-Schlüssel erstellen». Google legt dafür ein Projekt an.")]),
                new(
                    [T("Den Schlüssel kopieren und unter ⚙ Einstellungen → KI-Zugang bei «Gemini: Schlüssel» einfügen. Danach «Modelle abrufen» — die Auswahl zeigt, welche Modelle dein Schlüssel nutzen darf.")]),
                new(
                    [T("Nur wenn du mehr brauchst oder die Daten nicht weitergeben willst: in AI Studio «Abrechnung einrichten» und eine Zahlungsart hinterlegen. Preise:"), L("Preisliste von Google", "https://ai.google.dev/gemini-api/docs/pricing"), T("· Bedingungen:"), L("Nutzungsbedingungen", "https://ai.google.dev/gemini-api/terms")]),
                new(
                    [T("Stösst die Sendezentrale ans Tageskontingent, wartet sie und versucht es später wieder. Wie viel du verbraucht hast, siehst du unter"), L("aistudio.google.com/usage", "https://aistudio.google.com/usage")]),
            ]),

        new Hilfethema(
            OpenAi,
            "KI über eine OpenAI-kompatible Schnittstelle",
            [
                "Statt Gemini — oder zusätzlich — kann die Sendezentrale jede KI nutzen, die wie OpenAI spricht: Swisscom myAI, Ollama oder LM Studio auf deinem eigenen Rechner, OpenRouter und viele andere. Sie schreibt Texte (Design-Vorschläge) und liest Bilder für die Erkennung («KI geführt», «KI total»).",
                "Bilder malen kann sie nicht — Thumbnails, Startbilder und Rahmen malt immer Gemini. Ist dafür kein Gemini-Schlüssel hinterlegt, sagt es die Standzeile.",
                "«Primäre KI» bestimmt, wer jede Aufgabe zuerst bekommt. Kann sie eine Aufgabe nicht oder ist sie nicht eingerichtet, springt die andere ein; wer es war, steht in der Standzeile und in der Übersicht vor einem KI-Lauf.",
                "Kosten: Ein Abo wie myAI hat ein Tageskontingent und keinen Preis je Anfrage; lokale Dienste kosten nichts, brauchen aber einen starken Rechner. Bei lokalen Diensten verlassen die Bilder deinen Rechner nicht.",
            ],
            [
                new(
                    [T("Unter ⚙ Einstellungen → KI-Zugang bei «OpenAI-kompatibel: Adresse» eine Vorlage wählen: «Swisscom myAI», «Ollama (lokal)» oder «LM Studio (lokal)». Sie trägt Adresse und — wenn bekannt — das Modell ein. Für andere Anbieter die Adresse aus ihrer Anleitung einfügen; sie endet meist auf"), K("Ende", "/v1")]),
                new(
                    [T("Bei einem Anbieter im Netz den API-Schlüssel bei «OpenAI-kompatibel: Schlüssel» einfügen. Lokale Dienste brauchen keinen. Für Swisscom myAI steht die Anleitung mit Bildern unter «Anleitung …» am Schlüssel.")]),
                new(
                    [T("«Modelle abrufen» neben dem Modell füllt die Liste mit dem, was der Anbieter dir anbietet. Für die Erkennung muss das Modell Bilder lesen können.")]),
                new(
                    [T("«Verbindung prüfen» schickt eine Mini-Anfrage; die Antwort steht in der Standzeile.")]),
                new(
                    [T("Bei «Primäre KI» wählen, wer die Aufgaben zuerst bekommt. Ollama gibt es hier:"), L("ollama.com", "https://ollama.com"), T("· LM Studio:"), L("lmstudio.ai", "https://lmstudio.ai")]),
            ]),

        new Hilfethema(
            Myai,
            "Swisscom myAI: Schlüssel erstellen",
            [
                "Swisscom myAI bietet mit seinen API-Keys eine OpenAI-kompatible Schnittstelle an. Die Sendezentrale nutzt sie für Texte und für die Bildanalyse der Erkennung. Bilder malt myAI nicht — dafür springt Gemini ein, wenn dort ein Schlüssel hinterlegt ist.",
                "Ob dein Abo die API-Keys enthält, siehst du in myAI unter Einstellungen → Entwickler → API-Keys (etwa mit myAI Pro). Das Tageskontingent steht dort unter «API-Nutzung» und erneuert sich um 00:00 Uhr; einen Preis je Anfrage gibt es nicht.",
                "Der Schlüssel ist wie ein Kennwort: nicht weitergeben. Die Sendezentrale legt ihn verschlüsselt ab; in myAI lässt er sich jederzeit löschen. Am besten legst du je Programm einen eigenen an.",
            ],
            [
                new(
                    [T("myAI öffnen und anmelden:"), L("myai.swisscom.ch", "https://myai.swisscom.ch")]),
                new(
                    [T("Oben rechts auf dein Profilkürzel klicken → «Einstellungen».")], Schrittanhang.MyaiProfilmenue),
                new(
                    [T("Links unter «Entwickler» → «API-Keys».")], Schrittanhang.MyaiApiKeys),
                new(
                    [T("«Key erstellen», einen Namen vergeben (z. B. «Sendezentrale») und den Schlüssel sofort kopieren — in der Liste steht er danach nur noch abgekürzt.")]),
                new(
                    [T("In der Sendezentrale unter ⚙ Einstellungen → KI-Zugang die Vorlage «Swisscom myAI» wählen, den Schlüssel bei «OpenAI-kompatibel: Schlüssel» einfügen und «Verbindung prüfen» drücken. Die Adresse lautet"), K("Adresse", "https://code.myai.swisscom.ch/v1"), T("und das Modell"), K("Modell", "glm-5.3-flash")]),
                new(
                    [T("Wenn du willst: bei «Primäre KI» «OpenAI-kompatibel» wählen — dann bekommt myAI alle Aufgaben zuerst, Bilder malt weiter Gemini.")]),
            ]),

        new Hilfethema(
            Texterkennung,
            "Windows-Texterkennung für die Analyse",
            [
                "«Feed lesen» auf der Seite «Analyse» liest den Feed deines Spiels mit der Texterkennung, die in Windows eingebaut ist — ohne KI, ohne Internet, ohne Kosten. Sie gehört zur Sprache von Windows und ist bei Deutsch oder Englisch meist schon da.",
            ],
            [
                new(
                    [T("Meldet die Sendezentrale «Texterkennung von Windows fehlt»: Windows-Einstellungen öffnen →"), L("Zeit und Sprache → Sprache und Region", "ms-settings:regionlanguage")]),
                new(
                    [T("Bei deiner Sprache auf «…» → «Sprachoptionen» und unter «Sprachfeatures» die «Optische Zeichenerkennung» (OCR) hinzufügen. Fehlt die Sprache, erst «Sprache hinzufügen».")]),
                new(
                    [T("Die Sendezentrale neu starten — danach liest «Feed lesen» den Kill-Feed.")]),
            ]),

        new Hilfethema(
            Webseite,
            "Eigene Webseite (SFTP)",
            [
                "Die Sendezentrale kann deine nächsten Termine mit Bild auf deine eigene Webseite stellen. Dafür lädt sie die Termine, ein kleines Skript und die Thumbnails per SFTP auf deinen Webspace; die Seite zeigt sie über einen kurzen Code an. Das ist freiwillig — ohne eigene Webseite lässt du den Bereich einfach aus.",
                "Das gilt für den Weg «Eigener Webspace». Liegt deine Seite in einem Baukasten (Wix, Jimdo, WordPress.com …), brauchst du kein SFTP: Dort holt der Kalender die Termine aus deinem Twitch-Zeitplan (siehe Hilfe → Einstellungen → «Eigene Webseite»).",
                "Die Zugangsdaten bekommst du von deinem Webhoster (dem Anbieter, bei dem deine Webseite liegt). Das Kennwort legt die Sendezentrale verschlüsselt ab.",
            ],
            [
                new(
                    [T("In der Verwaltung deines Webhosters einen SFTP-Zugang anlegen oder nachsehen (oft unter «FTP», «SFTP» oder «SSH»). Du brauchst Server, Benutzername und Kennwort. SFTP läuft meist über Port 22 — nicht das alte «FTP».")]),
                new(
                    [T("Unter ⚙ Einstellungen → Eigene Webseite oben «Eigener Webspace» wählen und darunter eintragen: «SFTP-Server» (z. B. deine-domain.ch oder die Adresse aus der Verwaltung), «SFTP-Benutzer», «SFTP-Kennwort» und den «Zielordner auf dem Webspace» (etwa der Ordner, in dem deine Webseite liegt).")]),
                new(
                    [T("«Verbindung prüfen» zeigt, ob der Zugang stimmt. Danach auf der Seite «02 Plan» einmal «Auf die Webseite stellen».")]),
                new(
                    [T("Zurück in ⚙ Eigene Webseite: Design und Farbe wählen, «Code kopieren» und den Code auf deiner Seite dort einfügen, wo die Termine stehen sollen.")]),
            ]),

        new Hilfethema(
            WeitereWebseite,
            "Weitere Webseite oder Clan-Seite einrichten",
            [
                "Mit «Weitere Webseite» geht dein Sendeplan zusätzlich auf eine andere Seite — etwa die deines Clans. Auf einer gemeinsamen Seite stellen mehrere Streamer ihren Plan zusammen: Die Seite zeigt alle Termine, jeden mit dem Namen des Streamers davor, und darüber Knöpfe zum Filtern.",
                "Voraussetzung ist ein Webspace mit SFTP-Zugang. Den Zugang bekommst du vom Betreiber der Seite — beim Clan meist vom Admin. Auf einer gemeinsamen Seite nutzen alle denselben Zugang; jede Sendezentrale schreibt nur ihre eigene Datei und fasst die der anderen nie an. Alle brauchen die Sendezentrale ab 0.37.0.",
                "Das Kennwort legt die Sendezentrale verschlüsselt ab. Wer den Zugang hat, kann auf der Seite alles ändern — gib ihn nur Leuten, denen du vertraust.",
            ],
            [
                new(
                    [T("Beim Betreiber der Seite den SFTP-Zugang holen: Server, Port (meist 22), Benutzer, Kennwort und den Ordner der Seite. Beim Webhoster steht das meist unter «SFTP», «SSH» oder «FTP» — wichtig ist SFTP, nicht das alte FTP.")]),
                new(
                    [T("Hier im Fenster «Name» eintragen — so heisst die Seite in deiner Liste, etwa «Clan LANROTIA». Bei «Art» «Nur ich» wählen, wenn nur dein Plan dort steht, oder «Gemeinsam», wenn mehrere Streamer auf dieselbe Seite schreiben.")]),
                new(
                    [T("Bei «Gemeinsam»: «Mein Name dort» ist der Name, unter dem deine Termine auf der Seite stehen (leer: dein Twitch-Name). «Meine Farbe dort» ist deine Farbe für die Knöpfe, etwa #39D98A (leer: eine feste Farbe aus deinem Namen). Jeder im Clan nimmt einen eigenen Namen.")]),
                new(
                    [T("«SFTP-Server», «Port», «SFTP-Benutzer» und «SFTP-Kennwort» eintragen. «Zielordner»: der Ordner der Seite auf dem Webspace — sieht dein Zugang nur diesen Ordner, ist es «/». «Adresse der Webseite»: so, wie man sie im Browser aufruft, etwa https://clan.example.")]),
                new(
                    [T("«Verbindung prüfen» drücken — unten muss «Verbindung steht» erscheinen. Dann «Übernehmen».")]),
                new(
                    [T("Soll nicht der ganze Plan hin: «Nur eine Auswahl» anhaken und die Spiele, Serien und Events ankreuzen, die auf diese Seite gehören. Ein Serien-Termin geht mit seiner Serie mit.")]),
                new(
                    [T("Auf der Seite «02 Plan» einmal «Auf die Webseite stellen». Danach geht jede Änderung im Plan von selbst mit, solange unter ⚙ Externe Quellen «Automatisch nachziehen» an ist.")]),
                new(
                    [T("Den Kalender auf der Seite einbauen — einmal, durch den, der die Seite pflegt: hier im Fenster «Code kopieren» und die zwei Zeilen auf der Seite dort einfügen, wo die Termine stehen sollen. Mit streamer=\"name\" im Code zeigt ein Kalender von Anfang an nur einen Streamer.")]),
            ]),

        new Hilfethema(
            Clan,
            "Clan einrichten",
            [
                "Im Bereich «Clan» stellen mehrere Streamer ihren Sendeplan auf eine gemeinsame Clan-Seite und melden sich im Clan-Discord: «Wir sind live», das Wochenplan-Bild, Ergebnisse und auf Wunsch die Termine als Server-Events. Jede Nachricht trägt den Namen des Streamers. Die eigene Webseite und der eigene Discord laufen unabhängig weiter.",
                "Es geht in zwei Rollen: Der Admin richtet alles einmal ein — Webspace mit SFTP-Zugang, Kalender auf der Seite, Clan-Bot und Kanäle im Discord — und gibt es als Clan-Paket weiter. Jedes Mitglied spielt das Paket ein und trägt nur noch Namen und Farbe ein.",
                "Laden mehrere gleichzeitig hoch, geht keiner verloren: Jede Sendezentrale schreibt nur ihre eigene Datei, liest danach alle anderen und prüft noch einmal, ob inzwischen jemand dazugekommen ist. Zugänge stehen im Clan-Paket nur verschlüsselt mit einem Paket-Kennwort — gib es persönlich weiter, nicht in derselben Nachricht wie die Datei.",
            ],
            [
                new(
                    [T("Admin: Beim Webhoster einen SFTP-Zugang nur für den Ordner der Clan-Seite anlegen (meist unter «SFTP», «SSH» oder «FTP»).")]),
                new(
                    [T("Admin: Für den Clan-Discord einen eigenen Bot anlegen — genauso wie im Film «Discord: den Bot anlegen» — und ihn auf den Clan-Server einladen. Im Server die Kanäle anlegen, etwa #live-streams, #streamplan und #rennergebnisse.")]),
                new(
                    [T("Admin: In der Sendezentrale ⚙ Einstellungen → Clan → «Clan-Assistent …» und «Ich richte den Clan ein» wählen. Der Assistent fragt nacheinander nach dem Namen des Clans, deinem Namen und deiner Farbe, dem Zugang der Seite, dem Clan-Bot und den Kanälen.")]),
                new(
                    [T("Admin: Im Assistenten «Code kopieren» und die zwei Zeilen auf der Clan-Seite dort einfügen, wo der Plan stehen soll. Das ist nur einmal nötig.")]),
                new(
                    [T("Admin: Im letzten Schritt das Clan-Paket erstellen, ein Paket-Kennwort vergeben und die Datei *.szclan im Clan-Discord teilen. Das Kennwort sagst du persönlich.")]),
                new(
                    [T("Mitglied: ⚙ Einstellungen → Clan → «Clan-Assistent …» und «Ich bin Mitglied» wählen, das Clan-Paket auswählen und das Paket-Kennwort eingeben. Die Sendezentrale zeigt vorher, was sie übernimmt.")]),
                new(
                    [T("Mitglied: Deinen Namen im Clan und deine Farbe eintragen — jeder nimmt einen eigenen Namen.")]),
                new(
                    [T("Alle: Im letzten Schritt prüft der Assistent die Clan-Seite, schickt eine Probe in den Clan-Discord und veröffentlicht deinen Plan. Unter «Wer veröffentlicht auf der Clan-Seite» siehst du danach alle Streamer mit Zeit und Fassung.")]),
            ]),

        new Hilfethema(
            Streamdeck,
            "Stream Deck",
            ["Mit einem Elgato Stream Deck drückst du START, PAUSE, CLIP und ENDE auf echten Tasten. Dafür braucht es die kostenlose Stream-Deck-Software von Elgato und das Plugin der Sendezentrale. Ohne Stream Deck ist nichts zu tun."],
            [
                new(
                    [T("Die Stream-Deck-Software installieren:"), L("elgato.com/downloads", "https://www.elgato.com/downloads")]),
                new(
                    [T("In der Sendezentrale unter ⚙ Einstellungen → Betrieb «Fernbedienung für das Stream Deck» anhaken und dann «Stream-Deck-Plugin installieren» drücken.")]),
                new(
                    [T("In der Stream-Deck-Software die Aktionen der Sendezentrale auf die Tasten ziehen.")]),
            ]),
    ];
}
