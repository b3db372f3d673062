using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// The step lists are get-only properties with initializers, so they are built once, on first use
/// of the class. That includes the Sprache.IstEnglisch check in GoogleClienttyp and the Sprache.T
/// call in DiscordBeschreibung. If the interface language changes later, those copied values stay
/// in the language that was active at that moment. The Zusatzabschnitte titles are the exception:
/// they call Sprache.T again on every call.
/// </summary>
public static class Kanalanleitung
{
    /// <summary>
    /// Schritte and Zusatzabschnitte compare only against YouTube, using case-sensitive ordinal
    /// string equality. Any other value falls through to the Twitch lists, including null, an
    /// unknown platform, or "YouTube" with different casing.
    /// </summary>
    public const string Twitch = "twitch";
    /// <summary>
    /// Use this exact lowercase value for the YouTube lists. A value with different casing matches
    /// nothing and silently gets the Twitch steps.
    /// </summary>
    public const string YouTube = "youtube";

    /// <summary>
    /// Anwendungsname, den die Anleitung bei den Plattformen eintragen lässt.
    /// Die Zeichenfolge ist keine Übersetzungssache.
    /// </summary>
    public const string AppName = "Sendezentrale";

    /// <summary>
    /// The user copies this value into Twitch's "OAuth-Redirect-URL" field. Twitch stores whatever
    /// is typed there, so changing it here only affects new setups. Existing apps keep the old
    /// address.
    /// </summary>
    public const string TwitchRedirect = "http://localhost";

    /// <summary>
    /// This is copied verbatim into the Twitch console. It deliberately does not go through
    /// Sprache.T, because it has to match Twitch's category name and not the interface language.
    /// </summary>
    public const string TwitchKategorie = "Application Integration";

    public const string DiscordPortal =
        "https://discord.com/developers/applications";

    /// <summary>
    /// This has the same value as TwitchRedirect but is a separate constant, so changing one never
    /// changes the other. The Stumm steps have the user register exactly this address under
    /// Discord's redirects, and the text warns that Discord rejects the request without it.
    /// </summary>
    public const string StummWeiterleitung = "http://localhost";

    /// <summary>
    /// Der Google-Anwendungstyp für die Anmeldung per Code, in der Sprache der Oberfläche.
    /// </summary>
    public static string GoogleClienttyp => Sprache.IstEnglisch
        ? "TVs and Limited Input devices"
        : "Fernsehgeräte und Geräte mit begrenzter Eingabe";

    // ---- Stücke

    /// <summary>Die Schritte je Plattform.</summary>
    public static IReadOnlyList<Anleitungsschritt> Schritte(string plattform) =>
        plattform == YouTube ? YouTubeSchritte : TwitchSchritte;

    /// <summary>Der Beschreibungstext für das Profil des Bots.</summary>
    public static string DiscordBeschreibung => Sprache.T(
        "Trägt Stream-Termine, Liga-Rennen und Events als Server-Events ein und " +
        "postet Meldungen, «Jetzt live» und Ergebnisse in die gewählten Kanäle. " +
        "Gesteuert von der Sendezentrale.");

    /// <summary>Die Zusatzabschnitte je Plattform (mehrere Kanäle, Neubeginn).</summary>
    public static IReadOnlyList<Anleitungsabschnitt> Zusatzabschnitte(string plattform) =>
        plattform == YouTube
            ? [new Anleitungsabschnitt(Sprache.T("Mehrere YouTube-Kanäle"), YouTubeWeitereKanaele),
               new Anleitungsabschnitt(Sprache.T("Von vorne anfangen"), YouTubeVonVorne)]
        : [new Anleitungsabschnitt(Sprache.T("Von vorne anfangen"), TwitchVonVorne)];

    // ---- Schrittlisten

    public static IReadOnlyList<Anleitungsschritt> TwitchSchritte { get; } =
    [
        new([
            Anleitungsteil.T("Vorher: Twitch lässt eine App nur anlegen, wenn dein Konto " +
                "eine bestätigte E-Mail-Adresse und die Zwei-Faktor-Authentifizierung hat. " +
                "Beides unter"),
            Anleitungsteil.L("twitch.tv/settings/security",
                "https://www.twitch.tv/settings/security"),
            Anleitungsteil.T("(«Sicherheit und Datenschutz»): E-Mail bestätigen, dann " +
                "«Zwei-Faktor-Authentifizierung einrichten» — per Authenticator-App oder SMS."),
        ]),
        new([
            Anleitungsteil.T("Twitch-App anlegen:"),
            Anleitungsteil.L("dev.twitch.tv/console/apps/create",
                "https://dev.twitch.tv/console/apps/create"),
            Anleitungsteil.T("— mit deinem Twitch-Konto anmelden. Einmalig, dauert zwei Minuten."),
        ]),
        new([
            Anleitungsteil.T("Diese Werte eintragen, je ein Klick kopiert:"),
            Anleitungsteil.K("Name", AppName),
            Anleitungsteil.K("OAuth-Redirect-URL", TwitchRedirect),
            Anleitungsteil.K("Kategorie", TwitchKategorie),
            Anleitungsteil.T("Client-Typ: «Öffentlich» (Public). Twitch verlangt einen Namen, " +
                "den es noch nicht gibt — heisst «Sendezentrale» schon, hänge deinen " +
                "Kanalnamen an."),
        ]),
        new([
            Anleitungsteil.T("«Erstellen» (Create), dann in der Liste «Verwalten» (Manage): " +
                "Dort steht die Client-ID. Kopieren und unten einfügen."),
        ], Schrittanhang.Felder),
        new([
            Anleitungsteil.T("«Bei Twitch anmelden»: Der Code erscheint in einem Fenster, die Seite"),
            Anleitungsteil.L("twitch.tv/activate",
                "https://www.twitch.tv/activate"),
            Anleitungsteil.T("öffnet sich auf Knopfdruck. Code eingeben, der Sendezentrale " +
                "die Rechte geben — das Fenster schliesst sich von selbst."),
        ], Schrittanhang.Anmeldung),
        new([
            Anleitungsteil.T("Der Zeitplan: Einzelne Termine lässt Twitch nur Affiliates und " +
                "Partner eintragen. Die Sendezentrale fragt Twitch bei der Anmeldung nach dem " +
                "Status deines Kanals; unter ⚙ Kanäle → «Twitch-Zeitplan» lässt es sich auch " +
                "von Hand setzen. Ohne Affiliate-Status gehen Titel, Kategorie, Chat und " +
                "Leitstand trotzdem — nur der Zeitplan bleibt leer."),
        ]),
    ];

    public static IReadOnlyList<Anleitungsschritt> YouTubeSchritte { get; } =
    [
        new([
            Anleitungsteil.T("Vorher: Den YouTube-Kanal per Telefon bestätigen:"),
            Anleitungsteil.L("youtube.com/verify",
                "https://www.youtube.com/verify"),
            Anleitungsteil.T("— ohne Bestätigung nimmt YouTube keine Videos über 15 Minuten an " +
                "(also keine Aufnahme einer Sendung) und lässt nicht live gehen. Für die Google Cloud " +
                "Console genügt dasselbe Google-Konto, eine Zahlungsart braucht es nicht."),
        ]),
        new([
            Anleitungsteil.T("In der Google Cloud Console ein Projekt anlegen:"),
            Anleitungsteil.L("console.cloud.google.com/projectcreate",
                "https://console.cloud.google.com/projectcreate"),
            Anleitungsteil.K("Projektname", AppName),
        ]),
        new([
            Anleitungsteil.T("Im neuen Projekt die YouTube-Schnittstelle aktivieren:"),
            Anleitungsteil.L("YouTube Data API v3",
                "https://console.cloud.google.com/apis/library/youtube.googleapis.com"),
            Anleitungsteil.T(
                "→ «Aktivieren». Danach oben rechts «Anmeldedaten erstellen» — Google führt " +
                "jetzt durch fünf Schritte, die hier der Reihe nach folgen."),
        ]),
        new([
            Anleitungsteil.T("① Art der Qualifikation: Bei «API» steht «YouTube Data API v3». Bei " +
                "«Auf welche Daten möchten Sie zugreifen?» «Nutzerdaten» wählen — die Sendezentrale lädt in DEINEN Kanal hoch und legt " +
                "Sendungen, Vorschaubilder und Playlists an; das geht nur angemeldet mit deinem " +
                "Konto. «Öffentliche Daten» gäbe bloss einen API-Schlüssel zum Lesen fremder Videos, " +
                "damit geht kein Upload. → «Weiter»."),
        ]),
        new([
            Anleitungsteil.T("② OAuth-Zustimmungsbildschirm: Das ist die Seite, die Google bei der " +
                "Anmeldung zeigt — sehen wirst sie nur du."),
            Anleitungsteil.K("App-Name", AppName),
            Anleitungsteil.T("Bei «E-Mail-Adresse für Nutzersupport» und «Kontaktdaten des " +
                "Entwicklers» deine E-Mail-Adresse, das Logo leer lassen. → «Speichern und " +
                "fortfahren»."),
        ]),
        new([
            Anleitungsteil.T("③ Bereiche (optional): nichts hinzufügen, direkt " +
                "«Speichern und fortfahren». Die Sendezentrale fragt bei der Anmeldung selbst " +
                "nach genau einem Recht, «YouTube-Konto verwalten» (…/auth/youtube) — das " +
                "braucht sie für Upload, Sendungen und Playlists."),
        ]),
        new([
            Anleitungsteil.T("④ OAuth-Client-ID: Bei «Anwendungstyp»"),
            Anleitungsteil.K("Typ", GoogleClienttyp),
            Anleitungsteil.T(
                "wählen (englisch «TVs and Limited Input devices») — so meldet sich die Sendezentrale mit " +
                "einem Code an, den du im Browser eingibst. Den «Namen» siehst nur du in der Console:"),
            Anleitungsteil.K("Name", AppName),
            Anleitungsteil.T("→ «Erstellen». Google weist darauf hin, dass es bis zu einigen " +
                "Stunden dauern kann, bis alles wirkt — scheitert die Anmeldung gleich danach, " +
                "später noch einmal versuchen."),
        ]),
        new([
            Anleitungsteil.T("⑤ Meine Anmeldedaten: Am einfachsten «Herunterladen» — Google " +
                "speichert die JSON-Datei «client_secret_….json», und «Aus JSON-Datei …» unten trägt " +
                "Client-ID und Clientschlüssel auf einmal ein. Oder beide einzeln kopieren und einfügen. " +
                "Dann «Fertig». Steht der Schlüssel nicht da, unter"),
            Anleitungsteil.L("Anmeldedaten",
                "https://console.cloud.google.com/apis/credentials"),
            Anleitungsteil.T("auf den Namen der Client-ID klicken — dort stehen beide; zeigt " +
                "Google den Schlüssel nicht mehr an, dort einen neuen hinzufügen."),
        ], Schrittanhang.Felder),
        new([
            Anleitungsteil.T("Vor dem Veröffentlichen verlangt Google auf der Seite"),
            Anleitungsteil.L("Branding",
                "https://console.cloud.google.com/auth/branding"),
            Anleitungsteil.T("eine Startseite und eine Datenschutzerklärung — dafür gelten " +
                "die Seiten der Sendezentrale:"),
            Anleitungsteil.K("Startseite der Anwendung", "https://projektseite.example/sendezentrale/"),
            Anleitungsteil.K("Link zur Datenschutzerklärung",
                "https://projektseite.example/sendezentrale/datenschutz.html"),
            Anleitungsteil.K("Autorisierte Domain", new Uri("https://projektseite.example/sendezentrale/").Host),
            Anleitungsteil.T("«Nutzungsbedingungen» darf leer bleiben. Dazu App-Name, Support- und " +
                "Entwickler-E-Mail (deine), das Logo leer lassen — mit Logo verlangt Google " +
                "eine Prüfung. «Speichern»."),
        ]),
        new([
            Anleitungsteil.T("Dann unter"),
            Anleitungsteil.L("Zielgruppe",
                "https://console.cloud.google.com/auth/audience"),
            Anleitungsteil.T(
                "(Nutzertyp «Extern»): ganz oben bei " +
                "«Veröffentlichungsstatus» «App veröffentlichen» → «Bestätigen», bis dort «In Produktion» steht — " +
                "sonst verfällt die Anmeldung alle 7 Tage und nur Testnutzer kommen " +
                "hinein; ein Kanal als Markenkonto lässt sich gar nicht als Testnutzer " +
                "eintragen. Eine Prüfung durch Google braucht es dafür nicht."),
        ]),
        new([
            Anleitungsteil.T("«Bei YouTube anmelden»: Der Code erscheint in einem Fenster, die Seite"),
            Anleitungsteil.L("google.com/device",
                "https://www.google.com/device"),
            Anleitungsteil.T(
                "öffnet sich auf Knopfdruck. Mit dem Konto des Kanals anmelden und zustimmen. " +
                "Hat das Google-Konto mehrere Kanäle, fragt Google, welchen — den gewünschten wählen. " +
                "Warnt Google «App nicht überprüft»: «Erweitert» → «Weiter zu Sendezentrale». " +
                "Steht dort «Zugriff blockiert … wird gerade getestet» (Fehler 403: access_denied), " +
                "ist der Schritt davor offen: die App auf «In Produktion» setzen " +
                "(oder das Konto als Testnutzer eintragen — bei einem Markenkonto geht nur «In Produktion»)."),
        ], Schrittanhang.Anmeldung),
        new([
            Anleitungsteil.T("Für geplante Sendungen muss auf dem Kanal Livestreaming " +
                "freigeschaltet sein:"),
            Anleitungsteil.L("youtube.com/features",
                "https://www.youtube.com/features"),
            Anleitungsteil.T("— die Freischaltung dauert beim ersten Mal bis zu 24 Stunden. " +
                "Für das Hochladen der Aufnahmen braucht es sie nicht."),
        ]),
    ];

    /// <summary>Die Unterschiede fürs Verbinden — unter «⚙ Kanäle» «Weiteren Kanal verbinden».</summary>
    public static IReadOnlyList<Anleitungsschritt> YouTubeWeitereKanaele { get; } =
    [
        new([
            Anleitungsteil.T("Client-ID und Clientschlüssel gelten für alle Kanäle — in der " +
                "Google Cloud Console ist nichts neu anzulegen. Nur der"),
            Anleitungsteil.L("OAuth-Zustimmungsbildschirm",
                "https://console.cloud.google.com/apis/credentials/consent"),
            Anleitungsteil.T("muss auf «In Produktion» stehen. Steht er noch auf «Testen», " +
                "jedes weitere Google-Konto unter «Testnutzer» eintragen — sonst lehnt Google " +
                "die Anmeldung ab."),
        ]),
        new([
            Anleitungsteil.T("Jeden Kanal vorher bestätigen und freischalten: in YouTube oben " +
                "rechts über das Profilbild → «Konto wechseln» auf den Kanal wechseln, dann per " +
                "Telefon bestätigen:"),
            Anleitungsteil.L("youtube.com/verify",
                "https://www.youtube.com/verify"),
            Anleitungsteil.T("— und Livestreaming freischalten:"),
            Anleitungsteil.L("youtube.com/features",
                "https://www.youtube.com/features"),
            Anleitungsteil.T("(beim ersten Mal bis zu 24 Stunden)."),
        ]),
        new([
            Anleitungsteil.T("«Weiteren Kanal verbinden» drücken: Der Code erscheint in einem Fenster, " +
                "die Seite"),
            Anleitungsteil.L("google.com/device",
                "https://www.google.com/device"),
            Anleitungsteil.T("öffnet sich auf Knopfdruck. Code eingeben und das Google-Konto wählen. Gehören zu dem Konto " +
                "mehrere Kanäle (Markenkonten), fragt Google, welchen — den gewünschten Kanal wählen, dann zustimmen. Der " +
                "Kanal steht danach unter ⚙ Kanäle in der Liste; wer denselben Kanal noch einmal verbindet, erneuert nur " +
                "seine Anmeldung."),
        ], Schrittanhang.WeitererKanal),
        new([
            Anleitungsteil.T("Jeder Kanal hat seinen eigenen Stream-Schlüssel. Ihn in"),
            Anleitungsteil.L("YouTube Studio",
                "https://studio.youtube.com"),
            Anleitungsteil.T("(auf dem Kanal) unter «Erstellen» → " +
                "«Livestream starten» kopieren. In OBS für diesen Kanal ein eigenes Profil anlegen: Menü «Profil» → " +
                "«Neu...», als Namen am besten den Kanalnamen; dann «Einstellungen» → «Stream»: Plattform «YouTube - RTMPS», " +
                "«Streamschlüssel verwenden» (nicht «Konto verbinden»), bei «Streamschlüssel» den Schlüssel des Kanals " +
                "einfügen, «OK»."),
        ]),
        new([
            Anleitungsteil.T("In der Sendezentrale unter ⚙ Kanäle beim Kanal «OBS-Profil beim START» wählen — beim START " +
                "stellt sie OBS auf dieses Profil um, bevor der Stream losgeht. «Als Vorgabe» macht einen Kanal zur Vorgabe " +
                "für alle Termine ohne eigene Wahl. Im Termin wählt die Zeile «YouTube-Kanal» einen anderen; auf der Seite " +
                "«Danach» steht beim Hochladen das Feld «Kanal»."),
        ]),
    ];

    /// <summary>Der Neubeginn — unter «⚙ Kanäle» «Von vorne anfangen».</summary>
    public static IReadOnlyList<Anleitungsschritt> YouTubeVonVorne { get; } =
    [
        new([
            Anleitungsteil.T("In der Sendezentrale trennen: alle YouTube-Kanäle abmelden, Client-ID und " +
                "Clientschlüssel leeren. Auf YouTube bleibt alles stehen — Videos, geplante Sendungen, " +
                "Playlists."),
        ], Schrittanhang.Trennen),
        new([
            Anleitungsteil.T("Den Zugriff im Google-Konto entziehen:"),
            Anleitungsteil.L("myaccount.google.com/permissions",
                "https://myaccount.google.com/permissions"),
            Anleitungsteil.T("— die App wählen (sie heisst wie auf dem " +
                "Zustimmungsbildschirm, meist «Sendezentrale») → «Alle Verbindungen löschen». " +
                "Bei einem Markenkonto oben rechts auf dieses Konto wechseln und dort ebenso."),
        ]),
        new([
            Anleitungsteil.T("Das Projekt löschen:"),
            Anleitungsteil.L("console.cloud.google.com/iam-admin/settings",
                "https://console.cloud.google.com/iam-admin/settings"),
            Anleitungsteil.T("— oben das Projekt wählen → «Beenden» (Shut down) → die Projekt-ID " +
                "eintippen. Google löscht es erst nach 30 Tagen, bis dahin lässt es sich " +
                "wiederherstellen; die Projekt-ID ist danach nicht mehr verwendbar. Wer nur neu " +
                "beginnen will, löscht stattdessen unter"),
            Anleitungsteil.L("Anmeldedaten",
                "https://console.cloud.google.com/apis/credentials"),
            Anleitungsteil.T("die OAuth-Client-ID und legt sie neu an."),
        ]),
        new([
            Anleitungsteil.T("Liegt der KI-Schlüssel (Gemini) im selben Projekt, fällt er mit:"),
            Anleitungsteil.L("aistudio.google.com/apikey",
                "https://aistudio.google.com/apikey"),
            Anleitungsteil.T("— dann auch unter ⚙ KI-Zugang leeren. Ist beim Projekt eine " +
                "Zahlungsart hinterlegt:"),
            Anleitungsteil.L("console.cloud.google.com/billing",
                "https://console.cloud.google.com/billing"),
            Anleitungsteil.T("prüfen."),
        ]),
    ];

    /// <summary>«Von vorne anfangen».</summary>
    public static IReadOnlyList<Anleitungsschritt> TwitchVonVorne { get; } =
    [
        new([
            Anleitungsteil.T("In der Sendezentrale trennen: bei Twitch abmelden und die " +
                "Client-ID leeren. Der Twitch-Zeitplan bleibt, wie er ist."),
        ], Schrittanhang.Trennen),
        new([
            Anleitungsteil.T("Die Verbindung im Twitch-Konto trennen:"),
            Anleitungsteil.L("twitch.tv/settings/connections",
                "https://www.twitch.tv/settings/connections"),
            Anleitungsteil.T("— unten bei «Andere Verbindungen» die App → «Trennen».")
        ]),
        new([
            Anleitungsteil.T("Die App löschen:"),
            Anleitungsteil.L("dev.twitch.tv/console/apps",
                "https://dev.twitch.tv/console/apps"),
            Anleitungsteil.T("— bei der App «Verwalten», dort löschen. Danach lässt "
                + "sich mit den Schritten oben eine neue anlegen."),
        ]),
    ];

    /// <summary>
    /// Several texts here refer to positions in this list. The bot step says "aus Schritt 4" for
    /// the icon, which is currently the fourth entry. The Installation step must come before the
    /// Bot step, because the text explains that Discord only lets the bot be made private after the
    /// install link is set to «Keine». Moving entries means updating those references. The token
    /// step comes after the Bot page because the text continues "Auf derselben Seite".
    /// </summary>
    public static IReadOnlyList<Anleitungsschritt> DiscordSchritte { get; } =
    [
        new([
            Anleitungsteil.T("Vorher: Du brauchst auf deinem Discord-Server das Recht «Server verwalten» (als Eigentümer hast du es). " +
                             "Das Discord-Konto braucht eine bestätigte E-Mail-Adresse."),
        ]),
        new([
            Anleitungsteil.T("Das Entwicklerportal öffnen und mit deinem Discord-Konto anmelden:"),
            Anleitungsteil.L("discord.com/developers/applications", "https://discord.com/developers/applications"),
            Anleitungsteil.T("Beim ersten Mal fragt es «Was möchtest du im Entwicklerportal tun?» — " +
                             "«Einen Bot erstellen» anklicken, dann «Weiter zum Portal»."),
        ]),
        new([
            Anleitungsteil.T("Oben rechts «+ Erstellen» (bzw. «Neue Anwendung»). Den Namen eintragen, " +
                             "den Haken bei den Entwickler-Bedingungen setzen, «Erstellen»:"),
            Anleitungsteil.K("Name", AppName),
        ]),
        new([
            Anleitungsteil.T("Du bist jetzt bei «Allgemeine Informationen». So füllst du die Seite aus:\n" +
                             "• App-Icon: «Icon zeigen» (unter diesem Schritt) öffnet den Ordner mit dem " +
                             "Sendezentrale-Icon (1024×1024) — die Datei auf das Feld «App-Icon» ziehen.\n" +
                             "• Name: bleibt «Sendezentrale» — so heisst der Bot, der deine Events anlegt.\n" +
                             "• Beschreibung: steht im Profil des Bots. Diesen Text hineinkopieren:"),
            Anleitungsteil.K("Beschreibung", DiscordBeschreibung),
            Anleitungsteil.T("• Tags: frei, je Tag eintippen und Enter, z. B.:"),
            Anleitungsteil.K("Tag", "Streaming"),
            Anleitungsteil.K("Tag", "Events"),
            Anleitungsteil.T("• «Öffentlicher Schlüssel», «Installationsanzahl», " +
                             "«Anzahl der Autorisierungen»: nur Anzeige, nichts tun.\n" +
                             "• «Interaktions-Endpunkt-URL», «Verknüpfte-Rollen-Verifizierungs-URL» und " +
                             "die Adressen für Nutzungsbedingungen und Datenschutz weiter unten: leer lassen — " +
                             "die Sendezentrale braucht sie nicht.\n" +
                             "• Unten erscheint «Änderungen speichern» — klicken. Mehr ist auf dieser Seite nicht nötig."),
        ], Schrittanhang.DiscordIcon),
        new([
            Anleitungsteil.T("Auf derselben Seite bei «Anwendungs-ID» auf «Kopieren» klicken und hier einfügen. " +
                             "(Nicht den «Öffentlichen Schlüssel» darunter.)"),
        ], Schrittanhang.DiscordAnwendung),
        new([
            Anleitungsteil.T("Links «Installation»: bei «Installationslink» «Keine» wählen und «Änderungen speichern». " +
                             "Erst danach lässt Discord den Bot im nächsten Schritt privat stellen — " +
                             "sonst kommt «Validierungsfehler: Private Anwendungen können keinen " +
                             "Standard-Autorisierungslink haben». Sonst musst du auf dieser Seite nichts ändern."),
        ]),
        new([
            Anleitungsteil.T("Links «Bot». Von oben nach unten:\n" +
                             "• Icon: ist schon da (aus Schritt 4).\n" +
                             "• Banner: «Banner zeigen» (unter diesem Schritt) öffnet den Ordner mit dem " +
                             "Sendezentrale-Banner — die Datei auf das Feld «Banner» ziehen.\n" +
                             "• Benutzername: bleibt «Sendezentrale» (die Zahl dahinter vergibt Discord).\n" +
                             "• Token: kommt im nächsten Schritt.\n" +
                             "• Autorisierungsablauf: «Öffentlicher Bot» ausschalten — dann kann nur du ihn einladen. " +
                             "Den Schalter darunter (OAuth2-Code-Grant) aus lassen.\n" +
                             "• Privilegierte Gateway-Intents: alle Schalter aus lassen — die Sendezentrale liest " +
                             "keine Nachrichten und keine Mitglieder.\n" +
                             "• Bot-Berechtigungen: nichts anhaken. Das ist nur ein Rechner für eine Zahl; die Rechte " +
                             "stecken schon in der Einladung (Knopf «Bot auf den Server holen» weiter unten).\n" +
                             "• Unten «Änderungen speichern» klicken."),
        ], Schrittanhang.DiscordBanner),
        new([
            Anleitungsteil.T("Auf derselben Seite bei «Token»: «Token zurücksetzen», bestätigen (evtl. fragt Discord nach deinem Code), " +
                             "dann «Kopieren» und hier einfügen. Discord zeigt das Token nur dieses eine Mal.\n" +
                             "⚠ Das Token ist wie ein Kennwort: nicht weitergeben und nicht abfotografieren — wer es hat, " +
                             "steuert deinen Bot. War es doch einmal zu sehen, einfach wieder «Token zurücksetzen» " +
                             "und das neue hier einfügen."),
        ], Schrittanhang.DiscordToken),
        new([
            Anleitungsteil.T("Im Portal ist damit alles erledigt. Die übrigen Punkte links — «OAuth2», «Emojis», " +
                             "«WebHooks», «Rich Presence», «App-Tester», «Spiele», «Aktivitäten», «Premium-Apps» — " +
                             "brauchst du nicht.\n" +
                             "Links bei «App-Verifizierung» steht ein gelbes Warndreieck, und die Seite zeigt vier Punkte " +
                             "mit Ausrufezeichen. Das ist in Ordnung und so gewollt — was jeder Punkt heisst, zeigt das Bild " +
                             "darunter. Auf dieser Seite nichts anhaken und nicht «Anwendung verifizieren» klicken."),
        ], Schrittanhang.DiscordVerifizierung),
        new([
            Anleitungsteil.T("Den Bot auf deinen Server holen: Der Knopf öffnet die Einladung mit den nötigen Rechten " +
                             "(Events, Kanäle ansehen und anlegen, Webhooks). Server wählen, «Weiter», «Autorisieren»."),
        ], Schrittanhang.DiscordEinladen),
        new([
            Anleitungsteil.T("Die Server-ID: In Discord unten links das Zahnrad (Benutzereinstellungen) → «Erweitert» → " +
                             "«Entwicklermodus» einschalten. Zurück, mit der rechten Maustaste auf deinen Server in der linken Leiste → " +
                             "«Server-ID kopieren» und unten einfügen."),
        ], Schrittanhang.DiscordServer),
        new([
            Anleitungsteil.T("«Verbindung prüfen»: Steht dort der Name deines Servers, ist alles bereit — " +
                             "deine Termine erscheinen dann als Discord-Events."),
        ], Schrittanhang.DiscordPruefen),
    ];

    /// <summary>
    /// This holds just one step. It explains the channel choices, including that «— wie allgemein
    /// —» falls back to the general channels and «— kein Kanal —» sends nothing. It is kept
    /// separate from DiscordSchritte so it can be shown on its own.
    /// </summary>
    public static IReadOnlyList<Anleitungsschritt> DiscordKanalSchritte { get; } =
    [
        new([
            Anleitungsteil.T("Für jede Art Nachricht einen Kanal wählen — " +
                             "«Kanäle laden» holt die Liste deines Servers, «Neuer Kanal …» legt einen an. " +
                             "Oben die allgemeinen Kanäle für alle Spiele. Darunter «+ Spiel …»: eigene Kanäle für " +
                             "ein Spiel oder eine Gruppe (z. B. «SimRacing» mit Le Mans Ultimate und iRacing) — " +
                             "«— wie allgemein —» nimmt dort die allgemeinen. " +
                             "Die Sendezentrale richtet im gewählten Kanal selbst den Webhook ein; " +
                             "«Probe senden» zeigt dir, dass es klappt. «— kein Kanal —» heisst: Dorthin geht nichts."),
        ], Schrittanhang.DiscordKanaele),
    ];

    /// <summary>
    /// The first step must stay first. It tells the user that the Stumm display reuses the bot's
    /// Discord application and that the bot has to be connected before anything else. The redirect
    /// step uses StummWeiterleitung, so the address shown for copying and the constant always
    /// agree.
    /// </summary>
    public static IReadOnlyList<Anleitungsschritt> StummSchritte { get; } =
    [
        new([
            Anleitungsteil.T("Vorher: Die Stumm-Anzeige nimmt dieselbe Discord-Anwendung wie dein Bot. " +
                             "Die Anwendungs-ID steht schon unten, wenn der Bot eingerichtet ist — sonst erst " +
                             "«⚙ Discord → Discord verbinden …». Der Bot selbst sieht dein Mikrofon " +
                             "nicht, deshalb erlaubst du den Zugriff hier einmal."),
        ], Schrittanhang.StummAnwendung),
        new([
            Anleitungsteil.T("Das Entwicklerportal öffnen, oben links deine Anwendung «Sendezentrale» wählen " +
                             "und links auf «OAuth2» klicken:"),
            Anleitungsteil.L("discord.com/developers/applications", "https://discord.com/developers/applications"),
        ]),
        new([
            Anleitungsteil.T("Ganz oben bei «Client Secret»: «Reset Secret» bzw. «Secret zurücksetzen», bestätigen " +
                             "(evtl. fragt Discord nach deinem Code), dann «Kopieren» und hier einfügen. " +
                             "Discord zeigt das Secret nur dieses eine Mal.\n" +
                             "⚠ Das Secret ist wie ein Kennwort: nicht weitergeben und nicht abfotografieren."),
        ], Schrittanhang.StummSecret),
        new([
            Anleitungsteil.T("Auf derselben Seite, weiter unten bei «Weiterleitungen»: " +
                             "«Redirect hinzufügen», diese Adresse eintragen, dann unten «Änderungen speichern»:"),
            Anleitungsteil.K("Adresse", StummWeiterleitung),
            Anleitungsteil.T("Ohne diese Weiterleitung lehnt Discord die Anfrage ab. Den Schalter «Öffentlicher Client» aus lassen; " +
                             "den «OAuth2 URL-Generator» darunter brauchst du nicht."),
        ]),
        new([
            Anleitungsteil.T("Discord muss auf diesem Rechner laufen (die Discord-App, nicht der Browser). " +
                             "«Verbinden» drücken — Discord fragt einmal " +
                             "«Zugriff erlauben?»: «Autorisieren». Steht danach «verbunden», ist alles bereit; " +
                             "ab jetzt verbindet sich die Anzeige von selbst."),
        ], Schrittanhang.StummVerbinden),
    ];
}
