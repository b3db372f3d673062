namespace Sendezentrale.Einrichtung;

/// <summary>Welcher Sendeweg gebraucht wird.</summary>
public enum Sendeweg
{
    Twitch,
    YouTubeLive,
    /// <summary>Eine lokale Aufnahme statt einer Sendung.</summary>
    Aufnahme,
}

public enum Assistentenseite
{
    /// <summary>
    /// Setup wizard pages in display order.
    /// </summary>
    Willkommen,
    Obs,
    Ziel,
    BildUndTon,
    Aussehen,
    Stile,
    Bericht,
}

public enum Ausgabeart
{
    /// <summary>
    /// Whether output keeps its native size or is scaled.
    /// </summary>
    Nativ,
    Skaliert,
}

public enum Bauart
{
    Abschauen,
    Overlay,
    Spiel,
    Bild,
    Programmton,
    Video,
    TeamCoach,
    Geraet,
    /// <summary>Ein Eingang nach dem Vorbild der jetzigen Sammlung.</summary>
    Eingang = Abschauen,
    /// <summary>Ein Eingang, neu angelegt mit dem Gerät.</summary>
    EingangAnlegen = Geraet,
    /// <summary>Die Browserquelle des Overlays.</summary>
    Browserquelle = Overlay,
    /// <summary>Das Bild des Spiels.</summary>
    Spielbild = Spiel,
    /// <summary>Der Ton eines Programms.</summary>
    Tonquelle = Programmton,
    Videoquelle = Video,
    Bildquelle = Bild,
}

/// <summary>
/// Kind of input field shown for a setup setting.
/// </summary>
public enum Feldart
{
    Text,
    Zahl,
    Dauer,
    Schalter,
    Kennwort,
    Anmeldung,
    Datei,
    Ordner,
    DateiOderOrdner,
    Auswahl,
    Auswahlfrei,
    Szene,
    Ton,
    /// <summary>Ein Schalter, ja oder nein.</summary>
    JaNein = Schalter,
    /// <summary>Ein geheimer Wert, nie angezeigt.</summary>
    Geheimnis = Kennwort,
    GanzeZahl = Zahl,
    Bilddatei = Datei,
    /// <summary>Ein Ordner, gewählt über die Ordnersuche.</summary>
    BilddateiOderOrdner = Ordner,
    /// <summary>Der Ton einer Meldung, mit Vorspielen.</summary>
    EreignisTon = Ton,
    /// <summary>Eine Auswahl, die auch eigenen Text nimmt.</summary>
    Ersetzung = Auswahlfrei,
}

public enum Gebietszustand
{
    /// <summary>
    /// State of one setup area.
    /// </summary>
    Fertig,
    Offen,
    Uebersprungen,
}

public enum Gewicht
{
    /// <summary>
    /// How strongly a setup area is needed.
    /// </summary>
    Noetig,
    /// <summary>Nicht nötig, aber dringend angeraten; zählt im Ablauf wie nötig.</summary>
    Starkempfohlen,
    WennGenutzt,
    Freiwillig,
    Pflicht = Noetig,
    Optional = WennGenutzt,
}

public enum Guete
{
    /// <summary>
    /// Whether a setting is too low, fits or wastes resources.
    /// </summary>
    ZuWenig,
    Passt,
    Verschwendet,
    NichtAusreichend = ZuWenig,
}

public static class Programmtonvorrang
{
    public const int Klasse = 0;
    public const int Titel = 1;
    public const int Programm = 2;
    /// <summary>
    /// Default Discord entry in the form name:window class:program, in the order of the three
    /// constants above.
    /// </summary>
    public const string DiscordVorgabe = "Discord:Chrome_WidgetWin_1:Discord.exe";
}

public enum Quellenrolle
{
    /// <summary>
    /// Role detected for an OBS source; Unbekannt when none was found.
    /// </summary>
    Unbekannt,
    Kamera,
    Mikrofon,
    Desktopton,
    Programmton,
    Spiel,
    Browser,
    Medien,
    Programm = Programmton,
    Bild = Medien,
    Sonstige = Browser,
}

/// <summary>
/// Areas of the setup, one per wizard topic.
/// </summary>
public enum Sachgebiet
{
    Obs,
    BildUndTon,
    Kanaele,
    Ablauf,
    Overlay,
    Danach,
    Kd,
    Webseite,
    Clan,
    ExterneQuellen,
    Discord,
    Ki,
    Werbung,
    Chatbox,
    Leitstand,
    Einzaehler,
    Mikroanzeige,
    Betrieb,
    /// <summary>Die Clan-Portale in ihrem eigenen Kasten.</summary>
    ClanPortale,
    /// <summary>Quellen, Qualität, Ton und Kameras in ihren Kästen.</summary>
    Quellen,
    Technik,
}

public enum Sammlungsschritt
{
    /// <summary>
    /// Step for a collection.
    /// </summary>
    Nichts,
    Wechseln,
    Anlegen,
    Unverknuepft,
    Gesperrt,
    KeineVerknuepft = Unverknuepft,
    Bleiben = Nichts,
    Wechselt = Wechseln,
    /// <summary>Die Sammlung gibt es in OBS nicht.</summary>
    Fehlt = Anlegen,
    FehltInObs = Anlegen,
    /// <summary>Während einer Sendung wird nicht gewechselt.</summary>
    Belegt = Gesperrt,
}

public enum Schrittanhang
{
    /// <summary>
    /// Extra content attached to a wizard step.
    /// </summary>
    Nichts,
    Felder,
    Anmeldung,
    WeitererKanal,
    Trennen,
    DiscordAnwendung,
    DiscordToken,
    DiscordEinladen,
    DiscordServer,
    DiscordPruefen,
    DiscordKanaele,
    DiscordIcon,
    DiscordBanner,
    DiscordVerifizierung,
    StummAnwendung,
    StummSecret,
    StummVerbinden,
    MyaiProfilmenue,
    MyaiApiKeys,
    /// <summary>Die Anmeldung, mit den Feldern davor.</summary>
    AnmeldungMitFelder,
    Eingabefelder = Felder,
    BotAnwendungsId = DiscordAnwendung,
    BotToken = DiscordToken,
    BotEinladen = DiscordEinladen,
    BotServerId = DiscordServer,
    BotPruefen = DiscordPruefen,
    BotKanaele = DiscordKanaele,
    DateiIcon = DiscordIcon,
    DateiBanner = DiscordBanner,
    VerifizierungsBild = DiscordVerifizierung,
    DiscordAnwendungZeigen = StummAnwendung,
    DiscordSecretZeigen = StummSecret,
    DiscordVerbinden = StummVerbinden,
    GeminiProfilmenue = MyaiProfilmenue,
    GeminiSchluessel = MyaiApiKeys,
}

public enum Sendeziel
{
    /// <summary>
    /// Offen means no target chosen yet.
    /// </summary>
    Offen,
    Twitch,
    YouTube,
    Beide,
    NurAufnehmen,
    Beides = Beide,
    NurZeigen = NurAufnehmen,
}

public enum Videocodec
{
    H264,
    Hevc,
    Av1,
}
