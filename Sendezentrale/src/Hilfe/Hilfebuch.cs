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

    /// <summary>
    /// Das ganze Buch, deutsch: die Kapitel in der Reihenfolge des Streamfadens, dann Elemente, gemeinsame
    /// Streams, Technik, Einstellungen und Anleitungen — mit ihren Erklärvideos.
    /// </summary>
    private static IReadOnlyList<Hilfekapitel> Bauen() => MitVideos(
    [
        new("erste-schritte", "Erste Schritte", "Was die Sendezentrale tut, der erste Start und der Weg durch die Seiten.", 7,
        [
            A("Der erste Start",
                ["Beim ersten Start bietet die Sendezentrale den Einrichtungsassistenten an. Er fragt nur das Nötigste: wo OBS liegt, wohin gesendet wird (Twitch, YouTube, beides oder nur Aufnahme), Mikrofon und Rechnerton, das erste Design und die Stile mit ihren Videos.",
                 "Alles Weitere — Werbefenster, eigene Webseite, KI-Bilder — steht danach unter ⚙ Einstellungen bereit, jedes Feld mit einer Erklärung."],
                "Den Assistenten gibt es jederzeit wieder: ⚙ Einstellungen → «Einrichtungsassistent».",
                "Lag vorher die Shop-Verwaltung auf dem Rechner, übernimmt die Sendezentrale beim ersten Start deren Einstellungen, Termine und Dateien — was schon da ist, bleibt unangetastet."),
            A("Der Streamfaden",
                ["Die Seiten oben folgen dem Weg einer Sendung: «01 Design» baut das Bild, «02 Plan» legt die Termine an, «03 Senden» fährt die Sendung, «04 Danach» kümmert sich um Aufnahme und Clips, «05 Analyse» und «06 Erkennung» machen aus der Aufnahme Highlights."],
                "Die Startseite zeigt den nächsten Termin oder, was für die Einrichtung noch fehlt — «Weiter» führt dorthin.",
                "«?» oben öffnet die Hilfe zur Seite, auf der du gerade bist."),
            A("Lizenz",
                ["Ohne Lizenz geht die Sendezentrale nicht auf Sendung und legt keine Szenensammlung in OBS an. Alles andere kannst du in Ruhe ausprobieren."],
                "Die Lizenzdatei kommt nach dem Kauf per E-Mail und wird unter ⚙ Einstellungen → Lizenz eingelesen.",
                "Sie wird ohne Internet geprüft; «Entfernen» nimmt sie von diesem Rechner, die Datei selbst behältst du."),
        ]),
        new("design", "01 Design", "Das Bild der Sendung: Szenen, Layout und Elemente — und daraus die Szenensammlung in OBS.", 3,
        [
            A("Ein Design je Spiel — gewählt wird es am Termin",
                ["Ein Design ist das ganze Aussehen einer Sendung: seine Szenen (Start, Live, Pause, Ende), das Layout der Leinwand und die Elemente darin. Zu jedem Design gehört eine eigene Szenensammlung in OBS.",
                 "Welches Design eine Sendung bekommt, steht am Termin. Vor dem Start schaltet die Sendezentrale OBS auf die Sammlung dieses Designs."],
                "«1 Grundlagen»: das Spiel wählen — daraus folgen Name, Szenensammlung und Spielquelle. «Läuft gerade» erkennt ein gestartetes Spiel, «Spiele suchen» liest die installierten ein (Steam, Epic, GOG, Battle.net, Windows).",
                "Designs lassen sich als Paket (.sendedesign) sichern und auf einem anderen Rechner einspielen; was dabei geändert wurde, steht im Importprotokoll."),
            A("Layout — die Leinwand in Zonen",
                ["Das Layout teilt die Leinwand in Zonen: Spiel, Kamera, Chat, Leisten. Die Elemente rasten in Schritt 4 in diese Zonen ein und wachsen mit ihnen mit."],
                "Eine Vorlage wählen oder die Zonen auf der Bühne ziehen.",
                "Ein Element lässt sich aus dem Layout lösen und frei legen."),
            A("Breitbild-Monitor",
                ["Auf einem breiten Monitor (21:9, 32:9) füllt das Spiel die Leinwand nicht. Die Sendezentrale schneidet dann den Ausschnitt aus, der gesendet wird, und legt die Elemente in den freien Rand."]),
            A("Schritt 3 — Szenen",
                ["Jede Szene hat eine Rolle: Start, Live, Pause, Ende oder eine Einblendung. Die Regie schaltet sie nach dieser Rolle."],
                "Szenen anlegen, verdoppeln, umbenennen und ordnen; die letzte bleibt.",
                "Je Szene: Übergang, Tastenkürzel und, für Einblendungen, wann und wie lange sie im Live laufen."),
            A("Schritt 4 — Elemente: was in der Szene liegt",
                ["Die Elemente sind alles, was ins Bild kommt: Spiel, Kamera, Leisten, Videos, Bilder, Texte, Chat und mehr. Sie werden auf die Bühne gezogen, verschoben, in der Grösse verändert und einer oder mehreren Szenen gegeben."],
                "Pfeiltasten schieben, Entf entfernt, Strg+D verdoppelt, Strg+Z nimmt zurück.",
                "Was jedes Element kann, steht im Kapitel «Elemente» — der «?»-Knopf am Element führt direkt dorthin."),
            A("Schritt 5 — Anlegen",
                ["«Erstellen» baut aus dem Design die Szenensammlung in OBS: Szenen, Quellen mit Filtern und Ton, Kameras, Spielaufnahme, Videos und das Overlay. Eine vorhandene Sammlung wird nachgezogen, nichts doppelt angelegt."],
                "Dafür braucht es die Lizenz und ein verbundenes OBS; während einer Sendung oder Aufnahme wird nicht gebaut."),
        ]),
        new("elemente", "Elemente", "Jedes Element, das in eine Szene kommen kann, und wie es eingestellt wird.", null,
        [
            A("So arbeitest du mit Elementen",
                ["Ein Element kommt aus der Liste auf die Bühne, liegt in einer Zone des Layouts oder frei, und gehört zu den Szenen, in denen es zu sehen ist. Ein Doppelklick öffnet seine Einstellungen."],
                "Einpassen: das Feld füllen (beschnitten) oder ganz zeigen; dazu Zoom und Ausschnitt.",
                "«Vollbild» legt ein Element über die ganze Leinwand."),
            A("Bildquelle — Spiel, Fenster oder Bildschirm",
                ["Das Spielbild kommt aus der Spielaufnahme, einem Fenster oder einem ganzen Bildschirm. Die Sendezentrale legt die passende OBS-Quelle an und merkt sich, welches Fenster gemeint ist."]),
            A("Kamera",
                ["Welche Kamera, in welchem Format, gedreht oder gespiegelt. Die Kameras selbst stehen unter ⚙ Einstellungen → Bild und Ton; die erste ist die Vorgabe."]),
            A("Titelleiste", ["Eine Leiste mit dem Titel der Sendung und dem Spiel, aus dem Termin gefüllt."]),
            A("Laufband", ["Ein Band mit laufendem Text: der nächste Termin, eigene Sätze, Partner."]),
            A("Video", ["Ein Video in der Szene — einmal oder in Schleife. Die Videos der Stile (Vorstart, Pause, Verabschiedung) kommen von selbst hinein."]),
            A("Bild, Rahmen und Form", ["Ein Bild, ein Rahmen um ein anderes Element oder eine Fläche in Farbe. Rahmen lassen sich laden oder mit KI malen."]),
            A("Text und die drei Karten", ["Ein freier Text oder eine der drei Karten: jetzt, als nächstes, zuletzt — aus dem Plan gefüllt."]),
            A("Countdown", ["Zählt bis zum Beginn des Termins herunter — für die Startszene."]),
            A("Chat", ["Der Chat von Twitch und YouTube im Bild, in einem der Chatstile; wie lange eine Nachricht stehen bleibt, ist einstellbar."]),
            A("Sozial-Zeile und Logo", ["Die eigenen Kanäle mit Symbol (aus ⚙ Einstellungen → Overlay) und das Logo des Designs."]),
            A("Seitenpaneel", ["Ein Paneel am Rand, das mehrere Angaben untereinander zeigt."]),
            A("Werbung", ["Die Werbebilder im Takt, mit der vorgeschriebenen Kennzeichnung. Welche Bilder, in welcher Folge und wie oft, steht am Design unter «Werbung»."]),
            A("Streckeninfo", ["Bei Rennspielen: Name und Karte der Strecke, am Anfang der Sendung und dann wieder im eingestellten Abstand."]),
            A("Fremdes Overlay", ["Die Seite eines anderen Programms (etwa ein Sim-Racing-Overlay) als Browserquelle — mit festgelegtem Ausschnitt. Für bekannte Programme gibt es Vorgaben."]),
            A("Like & Abo", ["Eine kurze Aufforderung zu Like und Abo, im Takt oder auf Knopfdruck («Jetzt zeigen»)."]),
            A("Mit dabei", ["Die Partner eines gemeinsamen Streams mit Kanal und Rolle — aus dem Termin gefüllt."]),
        ]),
        new("stile", "Stile", "Vorstart, Pause und Verabschiedung: Videos, Schlussbilder und Musik einer Sendung.", 2,
        [
            A("Was ein Stil ist",
                ["Ein Stil bestimmt, wie eine Sendung anfängt, pausiert und aufhört: das Video vor dem Start und sein Schlussbild, das Pausenvideo, die Verabschiedung mit Schlussbild. Jeder Termin wählt seinen Stil."],
                "«Neu», «Verdoppeln», «Umbenennen», «Entfernen» — der letzte Stil bleibt; ein umbenannter Stil wird an den Terminen nachgezogen.",
                "«Videos vorschlagen» sucht die Videos im Streaming-Ordner nach ihren Namen zusammen.",
                "«In OBS» legt die Quellen der Stile in den Szenen des Designs an."),
            A("Musik: Vorstart, Pause, Verabschiedung",
                ["Zu jeder Phase gehört eine Musik mit ihrem Pegel. Beim Start und am Ende blendet die Regie sie aus und wieder ein."],
                "«Hören» spielt die Musik hier vor; «Auf alle» gibt sie allen Stilen."),
        ]),
        new("plan", "02 Plan", "Termine, Wochenpläne, Serien, Events und Pausen — und wie sie nach draussen gehen.", 4,
        [
            A("Termine",
                ["Ein Termin ist eine Sendung: Titel, Beginn, Dauer, Spiel, Design und Stil, dazu Beschreibung, Link, Thumbnail und die Kanäle, auf die sie geht."],
                "Ein vergangener Termin bleibt in der Liste und lässt sich als Vorlage kopieren.",
                "«Neu ansetzen» verschiebt einen Termin, der nicht stattfinden konnte."),
            A("Die Ansichten", ["Der Plan zeigt die Termine als Liste oder als Woche im Kalender, dazu die Wochenpläne, Serien, Events und Pausen — je eine Ansicht."]),
            A("Mehrere Spiele in einem Termin", ["Ein Termin kann mehrere Spiele nacheinander tragen, jedes mit seinem Design. Beim Wechsel im Stream schaltet «Nächstes Spiel» auf das nächste Design."]),
            A("Wochenpläne",
                ["Ein Wochenplan ist ein fester Sendeplatz: Wochentag, Uhrzeit, Spiel, Rhythmus. Die Sendezentrale trägt daraus die Termine bis zum eingestellten Horizont von selbst ein."],
                "«Jetzt eintragen» trägt sofort ein.",
                "«Wochenplan-Bild» baut das Bild der Woche für Discord, X und Instagram."),
            A("Serien und Wertung",
                ["Eine Serie ist eine Liga oder Meisterschaft mit ihren Läufen. Die Läufe kommen als Termine in den Plan; Ergebnisse werden eingelesen (etwa aus Le Mans Ultimate), geprüft und ergeben mit einer Punktevorlage die Tabellen je Klasse und Team."]),
            A("Events", ["Ein Event ist ein Auftritt ausserhalb des Streams — eine Messe, ein Turnier — mit seinen Zeitfenstern, Ort, Bild und nach dem Ende einem Rückblick mit Bildern und Links."]),
            A("Pausen", ["Eine Pause (Urlaub, Sommerpause) steht auf der Webseite und geht als Urlaub in den Twitch-Zeitplan."]),
            A("Nach draussen",
                ["Nach jeder Änderung im Plan gehen Webseite, Twitch-Zeitplan, geplante YouTube-Sendungen und Discord-Events von selbst auf Stand, solange unter ⚙ Externe Quellen «Automatisch nachziehen» an ist."],
                "«Auf die Webseite stellen» und «Twitch + YouTube abgleichen» tun dasselbe von Hand.",
                "Weitere Webseiten und die Clan-Seite bekommen nur, was ihre Auswahl vorsieht."),
        ]),
        new("gemeinsam", "Gemeinsame Streams", "Mit Partnern streamen: eintragen, ankündigen, im Bild zeigen.", null,
        [
            A("Was das ist", ["Bei einem gemeinsamen Stream sind andere Streamer mit dabei: sie stehen im Titel, in der Ankündigung und im Bild, bekommen die Einladung zu Stream Together, und «!team» im Chat nennt sie. Beim Teamrennen zeigt ein Partnerbild, wer gerade fährt."]),
            A("Schritt 1 — Partner und Gruppen", ["Wer oft zusammen streamt, legt die Partner als feste Gruppe ab; eine Gruppe lässt sich an jedem Termin auf einmal eintragen."]),
            A("Schritt 2 — Partner im Termin eintragen",
                ["Im Termin unter «Mit dabei»: die Kanäle mit ihrer Rolle und was mit ihnen geschehen soll."],
                "Im Titel nennen, ankündigen, zu Stream Together einladen, «!team» im Chat, am Ende raiden.",
                "«Dateien für die Partner …» legt einen Ordner mit dem an, was die Partner für ihr eigenes Bild brauchen."),
        ]),
        new("senden", "03 Senden", "Die Regie: eine Sendung starten, führen und beenden.", 5,
        [
            A("Die vier Knöpfe",
                ["START fährt die Sendung des gewählten oder nächsten Termins an: Startszene, Stream oder Aufnahme, Meldungen, YouTube-Sendung. Ein zweiter Druck bricht ab; ist der Stream abgerissen, nimmt START ihn wieder auf."],
                "PAUSE schaltet zwischen Live- und Pausenszene, mit Musik.",
                "CLIP sichert die letzten Sekunden aus dem Wiederholungspuffer von OBS.",
                "ENDE fährt die Endszene mit Countdown, beendet Stream und Aufnahme und schickt die Aufnahme in den Upload."),
            A("Autostart", ["Ist der Autostart an, bereitet die Regie OBS vor dem Termin vor und beginnt die Sendung zur eingetragenen Zeit von selbst."]),
            A("Nächstes Spiel — der Designwechsel im Stream", ["Trägt ein Termin mehrere Spiele, wechselt «Nächstes Spiel» im laufenden Stream auf das Design des nächsten — Szenen und Overlay ziehen mit."]),
            A("Live-Szenen und Einblendungen", ["Die Knöpfe der Live-Szenen schalten sofort, auch über Tastenkürzel im Hintergrund. Einblendungen des Designs laufen im Takt; «Jetzt» und «Auslassen» greifen von Hand ein."]),
        ]),
        new("danach", "04 Danach", "Aufnahmen und Clips nach der Sendung.", 6,
        [
            A("Zwei Listen, über- oder nebeneinander",
                ["Links oder oben die Aufnahmen, daneben oder darunter die Clips. Die Anordnung wechselt mit einem Klick."],
                "Ein Clip bekommt Titel, Notiz und Sterne; «Freigeben» schneidet ihn hochkant und stellt ihn als Short in die YouTube-Warteschlange.",
                "Neue Clips im Clip- oder Aufnahmeordner werden von selbst aufgenommen, verschobene wiedergefunden."),
        ]),
        new("kd", "05 Analyse", "Aus einer Aufnahme Highlights machen: Kills und Tode finden, Runden erkennen, Videos und Shorts bauen.", 8,
        [
            A("Die Seite",
                ["Die Seite zeigt die Aufnahmen aus dem OBS-Ordner und einzelne Dateien, dazu den Zeitstrahl der gewählten Aufnahme mit ihren Marken. Aus den Marken entstehen Videos im Querformat, Shorts und Videos je Runde."],
                "Dafür braucht es ffmpeg (⚙ Einstellungen → Analyse)."),
            A("Feed lesen — Kills und Tode finden",
                ["«Feed lesen» liest den Kill-Feed der Aufnahme mit Texterkennung und setzt für jeden Kill und Tod eine Marke. Dein Name im Spiel sagt, welche Zeilen dich meinen. Ein unterbrochenes Lesen geht mit «Weiterlesen» dort weiter, wo es stand."]),
            A("Runden — Anfang und Ende erkennen, je Runde bauen",
                ["Mit den Rundenwörtern des Spiels findet die Analyse Anfang und Ende jeder Runde. Daraus werden Videos je Runde; Marken lassen sich auch von Hand setzen."]),
            A("Eigene Ereignisse je Spiel — Rennspiele und Spiele ohne Kill-Feed",
                ["Wo es keinen Kill-Feed gibt, lernt die Seite «06 Erkennung» die Ereignisse des Spiels aus Beispielen — etwa Überholen oder Unfälle im Rennspiel. Die Analyse findet sie dann wie Kills."]),
        ]),
        new("erkennung", "06 Erkennung", "Der Sendezentrale beibringen, was in einem Spiel passiert.", 9,
        [
            A("Die Seite",
                ["Die Seite zeigt das gewählte Spiel mit seinen Ereignissen und ihrem Stand, die Aufnahme, in der Beispiele gesammelt werden, und die Sammlung der Beispiele."]),
            A("Beispiele sammeln — manuell",
                ["Die Aufnahme an eine Stelle bringen, an der das Ereignis zu sehen ist, den Bereich im Bild aufziehen und «Beispiel» drücken (oder M). Die Sendezentrale nimmt Bild und gelesenen Text als Beispiel."],
                "Je mehr verschiedene Beispiele, desto sicherer die Erkennung.",
                "Mit einem KI-Zugang lassen sich Stellen auch vorschlagen; vor dem Lauf steht, was er kostet."),
            A("Der Zähler", ["Ein Ereignis kann im Zähler der Videos stehen — etwa «Kills 12». Wie gezählt wird, steht am Ereignis."]),
        ]),
        new("technik", "Technik", "Ist alles bereit? Die Prüfliste und das Stream Deck.", 1,
        [
            A("Was hier steht",
                ["Die Prüfliste zeigt, ob OBS gefunden ist und läuft, ob die Verbindung steht, die Szenen da sind, der Overlay-Server läuft, die Fernbedienung an ist und die Aufnahme genug Bitrate hat — mit dem nächsten Schritt bei allem, was fehlt."],
                "«Stream Deck»: das Plugin einspielen; die Tasten steuern dann die Regie."),
        ]),
        new("einstellungen", "Einstellungen", "Alle Einstellungen nach Sachgebieten — und was jedes Feld tut.", 0,
        [
            A("Was hier steht",
                ["Die Einstellungen sind nach Sachgebieten geordnet; jede Kachel zeigt, wie viel schon ausgefüllt ist. «Weiter» geht die Gebiete der Reihe nach durch, «Überspringen» lässt eines aus."],
                "Kennwörter und Schlüssel werden verschlüsselt abgelegt.",
                "Liess sich die Einstellungsdatei beim Start nicht lesen, wird nichts gespeichert — die Datei bleibt unversehrt im Datenordner."),
            A("Qualität — Bild und Ton für Stream und Aufnahme",
                ["Auflösung, Codec, Bitrate, Keyframes und Ton für Stream und Aufnahme — aus dem OBS-Profil gelesen und mit einem Vorschlag für diesen Rechner."]),
            A("Chatbox — der Chat über dem Spiel",
                ["Ein schwebendes Fenster mit dem Twitch-Chat über dem Spiel, in einem von fünf Stilen. Es lässt sich sperren und durchklicken und öffnet sich auf Wunsch mit der Sendung."]),
            A("Leitstand — die Zahlen aus dem Stream-Manager",
                ["Eine Leiste über dem Spiel mit Zuschauern, Followern, Abos, Bitrate und der nächsten Werbung. Von dort lässt sich Werbung verschieben oder starten, ein Marker setzen und ein Twitch-Clip anlegen."]),
            A("Mikro-Anzeige — Pegel und Stumm über dem Spiel",
                ["Eine kleine Anzeige mit dem Pegel des Mikrofons und ob es in OBS oder Discord stumm ist."]),
            A("Discord — Events und Kanäle",
                ["Der Bot trägt deine Termine als Events auf deinem Server ein; über Webhooks gehen Meldungen, «Jetzt live», Ergebnisse und das Wochenplan-Bild in deine Kanäle — auf Wunsch je Spielgruppe in eigene."]),
            A("Clan — gemeinsame Seite, Clan-Discord, Clan-Paket",
                ["Mehrere Streamer stellen ihren Plan auf eine gemeinsame Clan-Seite und melden sich im Clan-Discord. Ein Clan-Paket gibt die Einstellungen des Clans weiter; die Zugänge darin sind mit dem Paket-Kennwort verschlüsselt."]),
            A("Sicherung", ["Einstellungen, Termine, Designs, Listen und Gelerntes werden täglich gesichert. Eine Sicherung lässt sich ansehen und teilweise zurückholen; der jetzige Stand wird vorher selbst gesichert."]),
            Einstellungsverzeichnis(),
        ]),
        Anleitungskapitel(),
    ]);

    /// <summary>Die Kapitel in der eingestellten Sprache — deutsch oder englisch, geprüft bei jedem Abruf.</summary>
    public static IReadOnlyList<Hilfekapitel> Kapitel => Sprache.IstEnglisch ? KapitelEnglisch.Value : KapitelDeutsch.Value;
}
