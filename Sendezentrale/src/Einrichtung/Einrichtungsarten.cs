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
    WennGenutzt,
    Freiwillig,
}

public enum Guete
{
    /// <summary>
    /// Whether a setting is too low, fits or wastes resources.
    /// </summary>
    ZuWenig,
    Passt,
    Verschwendet,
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
}

public enum Videocodec
{
    H264,
    Hevc,
    Av1,
}
