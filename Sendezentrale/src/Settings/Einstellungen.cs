using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Storage;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;

namespace Sendezentrale.Settings;

/// <summary>
/// Alle Einstellungen. Geheimnisse stehen in den <c>*Geschuetzt</c>-Feldern.
/// </summary>
public sealed class Einstellungen
{
    public const string TarifAbrechnung = "abrechnung";
    public const string TarifKostenlos = "kostenlos";

    public Kianbieter? KiAnbieter { get => field ?? Kianbieter.Gemini; set; }
    public string KiSchluesselGeschuetzt { get; set; } = string.Empty;
    public string KiModell { get; set; } = string.Empty;
    public string StartbildModell { get; set; } = "gemini-2.5-flash-image";
    public string KiPrimaer { get; set; } = "gemini";
    public string OpenAiAdresse { get; set; } = string.Empty;
    public string OpenAiSchluesselGeschuetzt { get; set; } = string.Empty;
    public string OpenAiSchluesselHost { get; set; } = string.Empty;
    public string OpenAiModell { get; set; } = string.Empty;
        /// <summary>
        /// Out-of-range values are clamped on set, even on load from JSON: 0 becomes 1 and 7
        /// becomes 3.
        /// </summary>
        public int KiVarianten { get => _kiVarianten; set => _kiVarianten = Math.Clamp(value, 1, 3); }
    private int _kiVarianten = 1;

    public string KiTarif { get; set; } = TarifKostenlos;
    /// <summary>
    /// Any value other than TarifAbrechnung, including empty or misspelled, counts as free; case is
    /// ignored.
    /// </summary>
    [JsonIgnore] public bool KiKostenlos => !string.Equals(KiTarif, TarifAbrechnung, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Stored as text with invariant culture, so "0.80" reads the same on every system locale.
    /// </summary>
    public string KiChfJeUsd { get; set; } = 0.8.ToString("0.00", CultureInfo.InvariantCulture);
    [JsonIgnore]
    public double KiKurs
    {
        // A comma is taken as a decimal point, so "0,9" gives 0.9. Unreadable values, or values
        // outside 0.1 to 10 exclusive, fall back to 0.8.
        get => double.TryParse(KiChfJeUsd.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var k)
                   && k > 0.1 && k < 10 ? k : 0.8;
    }
    public string ErkennungModell { get; set; } = "gemini-3.5-flash-lite";
    /// <summary>
    /// Clamped to 1..3; 5 becomes 3.
    /// </summary>
    public int ErkennungAbstand { get => _erkennungAbstand; set => _erkennungAbstand = Math.Clamp(value, 1, 3); }
    private int _erkennungAbstand = 2;
    /// <summary>
    /// Clamped to 1..5.
    /// </summary>
    public int ErkennungUmkreis { get => _erkennungUmkreis; set => _erkennungUmkreis = Math.Clamp(value, 1, 5); }
    private int _erkennungUmkreis = 2;
    public string WebServer { get; set; } = string.Empty;
    public string WebBenutzer { get; set; } = string.Empty;
    public int WebPort { get; set; } = 22;
    public string WebKennwortGeschuetzt { get; set; } = string.Empty;
    public string WebZielordner { get; set; } = "/";
    public string WebAdresse { get; set; } = string.Empty;
    public string KanalAdresse { get; set; } = string.Empty;
    public string ZuschauerSprache { get; set; } = "de";
    public string Slogan { get; set; } = string.Empty;
    public string Schlagwoerter { get; set; } = string.Empty;
    public string Videoquellenvorsilbe { get; set; } = "SZ_";
    public int EinbettAnzahl { get; set; } = 3;
    public string WebWeg { get; set; } = string.Empty;
    public string EinbettDesign { get; set; } = "karten";
    public string EinbettModus { get; set; } = "auto";
            public string EinbettAkzent { get; set; } = string.Empty;
    public string EinbettAnsicht { get; set; } = "plan";
    public string WebQuelle { get; set; } = string.Empty;
    public List<Webseite> Webseiten { get; set; } = [];
    public Clanprofil Clan { get; set; } = new();
    public List<Partnerplan> Partnergruppen { get; set; } = [];
    public string StreamQuelle { get; set; } = string.Empty;

    /// <summary>Der eingetragene Quellordner, sonst der Webseiten-Ordner in der Ablage.</summary>
    public string Streamquellordner()
        => !string.IsNullOrWhiteSpace(StreamQuelle) ? StreamQuelle.Trim() : Path.Combine(Ablage.Ordner, "Webseite");

    public string TwitchClientId { get; set; } = string.Empty;
    public string TwitchZugangGeschuetzt { get; set; } = string.Empty;
    public string TwitchErneuerungGeschuetzt { get; set; } = string.Empty;
    public string TwitchBenutzer { get; set; } = string.Empty;
    public string TwitchBenutzerId { get; set; } = string.Empty;
    public string TwitchZeitplan { get; set; } = string.Empty;
    public string TwitchRechte { get; set; } = string.Empty;
    public string? TwitchKanalart { get; set; }
    public string YouTubeClientId { get; set; } = string.Empty;
    public string YouTubeGeheimnisGeschuetzt { get; set; } = string.Empty;
    public string YouTubeZugangGeschuetzt { get; set; } = string.Empty;
    public string YouTubeErneuerungGeschuetzt { get; set; } = string.Empty;
    public string YouTubeKanal { get; set; } = string.Empty;
    public string YouTubeKanalId { get; set; } = string.Empty;
    public List<YouTubekonto> YouTubeKonten { get; set; } = [];
    /// <summary>
    /// Not serialized; it only mirrors the internal flag below, which the serializer also skips
    /// because it is a field.
    /// </summary>
    [JsonIgnore] public bool YouTubeUmgezogen => YouTubeUmgezogenVermerk;
    /// <summary>Merkt sich, ob das Konto schon umzog.</summary>
    internal bool YouTubeUmgezogenVermerk;
    public string YouTubeVorgabe { get; set; } = string.Empty;
    /// <summary>
    /// Not saved. It lasts only for the running session and compares names by exact case.
    /// </summary>
    [JsonIgnore] public HashSet<string> BewusstGeleert { get; } = new(StringComparer.Ordinal);

    public bool SozialkanaeleUmgezogen { get; set; }

    public bool TeamCoachTonImStream { get; set; }

    [JsonIgnore]
    public string Musikbasis
        => Musikordner.Trim().Length > 0 ? Musikordner.Trim() : StreamingOrdner.Trim();

    public bool StandardAbgeloest { get; set; }

    /// <summary>Einmal angeboten - nicht bei jedem Start.</summary>
    public bool ErsteinrichtungAngeboten { get; set; }

    public bool QualitaetUebernommen { get; set; }

    public string ObsAdresse { get; set; } = "ws://127.0.0.1:4455";
    public string ObsKennwortGeschuetzt { get; set; } = string.Empty;
    public string RegieStartszene { get; set; } = "Stream startet bald";
    public string RegieLiveszene { get; set; } = "Live Stream";
    public string RegieZweitausgang { get; set; } = string.Empty;
    public int OverlayPort { get; set; } = 8790;

    /// <summary>
    /// Nach wie viel Zeit die Vorlaufsequenz von selbst abläuft.
    /// </summary>
    public int AutostartSekunden { get; set; } = 300;

    /// <summary>Nach wie viel Zeit die Endsequenz von selbst abläuft.</summary>
    public int EndeSekunden { get; set; } = 30;

    public int ObsVorlaufSekunden { get; set; } = 300;

    /// <summary>Startet und endet die Aufnahme mit der Sendung?</summary>
    public bool AufnahmeMitSendung { get; set; } = true;

    /// <summary>Geht die Aufnahme nach dem Stream selbst in die YouTube-Warteschlange?</summary>
    public bool UploadNachStream { get; set; } = true;

    public string DanachAnsicht { get; set; } = "uebereinander";

    public Dictionary<string, int> UebersprungeneGebiete { get; set; } = new();

    /// <summary>Sichtbarkeit des Uploads.</summary>
    public string UploadSichtbarkeit { get; set; } = "public";

    public string OverlayEndszene { get; set; } = "Stream Ende";
    public string RegieStartbildQuelle { get; set; } = "Startbild";

    public List<Stil> Stile { get; set; } = [];
    public List<Bildsprache> Bildsprachen { get; set; } = [];
    public List<Streamstil> Streamstile { get; set; } = [];

    public string KameraQuelle { get; set; } = string.Empty;
    public string MikrofonQuelle { get; set; } = string.Empty;
    public string DesktoptonQuelle { get; set; } = string.Empty;
    public string MikrofonGeraet { get; set; } = string.Empty;
    public string DesktoptonGeraet { get; set; } = string.Empty;

    public Dictionary<string, string> Tongeraete { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Kamerageraete { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Tonpegel> Tonpegel { get; set; } = [];

    public List<Aussehensvorlage> Aussehensvorlagen { get; set; } = [];
    public List<Designlayout> Layoutvorlagen { get; set; } = [];

    /// <summary>Die eigenen Kameras - die erste ist gewählt.</summary>
    public List<Kamera> Kameras { get; set; } = [];

    /// <summary>Die Kamera dieses Namens, sonst die erste.</summary>
    public Kamera Kamera(string? name)
    {
        // A null name is treated like an empty one and gives the first camera.
        var gesucht = (name ?? string.Empty).Trim();
        if (gesucht.Length > 0)
        {
            // Names are matched without regard to case, but the stored names are not trimmed here;
            // Kamerasnachziehen trims them.
            var gefunden = Kameras.FirstOrDefault(k => string.Equals(k.Name, gesucht, StringComparison.OrdinalIgnoreCase));
            if (gefunden != null) return gefunden;
        }
        // With an empty list this returns null, despite the non-nullable return type.
        return Kameras.FirstOrDefault()!;
    }

    /// <summary>
    /// Entfernt leere und doppelte Namen aus <see cref="Kameras"/> und gleicht
    /// <see cref="KameraQuelle"/> mit der ersten Kamera ab.
    /// </summary>
    public void Kamerasnachziehen()
    {
        // The first entry of each name wins, matched without case after trimming; later duplicates
        // are dropped. The kept entry's name is trimmed in place.
        Kameras = Kameras.Where(k => k.Name.Trim().Length > 0)
                         .GroupBy(k => k.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                         .Select(g => { var k = g.First(); k.Name = k.Name.Trim(); return k; })
                         .ToList();
        if (Kameras.Count == 0)
        {
            // With no cameras left, an old KameraQuelle value becomes the only camera.
            // KameraQuelle is then not overwritten.
            if (KameraQuelle.Trim().Length > 0) Kameras = [new Kamera { Name = KameraQuelle.Trim() }];
            return;
        }
        // With at least one camera, KameraQuelle always follows the first camera.
        KameraQuelle = Kameras[0].Name;
    }

    /// <summary>Ältere Angabe in Minuten; wird in <see cref="AutostartSekunden"/> übernommen.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AutostartMinuten { get => null; set { if (value is { } m && m > 0) AutostartSekunden = m * 60; } }
    public string BildgueteCodec { get; set; } = string.Empty;
    public string BildgueteDienst { get; set; } = string.Empty;
    public Qualitaetswahl Qualitaet { get; set; } = new();

    /// <summary>Startet der Stream von selbst, wenn der eingetragene Beginn erreicht ist?</summary>
    public bool AutostartAn { get; set; } = true;

    public string ObsPfad { get; set; } = string.Empty;
    public bool ObsNachStreamBeenden { get; set; } = true;
    public string ObsAufnahmeordner { get; set; } = string.Empty;
    public string FfmpegPfad { get; set; } = string.Empty;

    /// <summary>Wo die Kurzclips landen.</summary>
    public string ClipOrdner { get; set; } = string.Empty;

    public string KdSpielername { get; set; } = string.Empty;
    public int KdSekundenVor { get; set; } = 6;
    public int KdSekundenNach { get; set; } = 3;
    public bool KdZaehler { get; set; } = true;

    /// <summary>Der Zähler im Kurzclip je Format; ohne Angabe gilt <see cref="KdZaehler"/>.</summary>
    public bool? KdZaehlerQuer { get; set; }
    public bool? KdZaehlerShort { get; set; }
    /// <summary>
    /// A null format value falls back to the shared KdZaehler switch.
    /// </summary>
    public bool ZaehlerImQuerformat() => KdZaehlerQuer ?? KdZaehler;
    public bool ZaehlerImShort() => KdZaehlerShort ?? KdZaehler;

    public int KdTakt { get; set; } = 2;
    public int KdShortSekunden { get; set; } = 60;

    public bool KdRundenMitsuchen { get; set; }

    public string KdVideoordner { get; set; } = string.Empty;
    public bool FernbedienungAn { get; set; } = true;
    public bool ChatboxAn { get; set; }

    public bool ChatboxGesperrt { get; set; }
    public bool ChatboxDurchklicken { get; set; }
    public double ChatboxLinks { get; set; }
    public double ChatboxOben { get; set; }
    public double ChatboxBreite { get; set; }
    public double ChatboxHoehe { get; set; }
    public bool ChatboxBeimSenden { get; set; } = true;
    public string ChatboxStil { get; set; } = "karten";
    public string ChatboxDeckkraft { get; set; } = "halb";
    public string ChatboxSchrift { get; set; } = "mittel";
    public int ChatboxZeilen { get; set; } = 8;
    public int ChatboxSekunden { get; set; } = 60;

    public bool MikroanzeigeAn { get; set; }
    public bool MikroanzeigeGesperrt { get; set; }
    public bool MikroanzeigeDurchklicken { get; set; }
    public double MikroanzeigeLinks { get; set; }
    public double MikroanzeigeOben { get; set; }
    public bool MikroanzeigeBeimSenden { get; set; } = true;
    public bool MikroanzeigeDiscord { get; set; } = true;
    public string MikroanzeigeDeckkraft { get; set; } = "halb";

    public bool LeitstandAn { get; set; }
    public bool LeitstandGesperrt { get; set; }
    public bool LeitstandDurchklicken { get; set; }

    public bool LeitstandSenkrecht { get; set; }
    public bool LeitstandAboPunkte { get; set; }
    public bool LeitstandFrames { get; set; }

    public bool LeitstandChatter { get; set; }

    public bool LeitstandAusgabe { get; set; }
    public bool LeitstandZiel { get; set; }
    public bool LeitstandHypeTrain { get; set; }
    public double LeitstandLinks { get; set; }
    public double LeitstandOben { get; set; }
    public bool LeitstandBeimSenden { get; set; } = true;
    public bool LeitstandKnoepfe { get; set; } = true;
    public string LeitstandStufe { get; set; } = "normal";
    public bool LeitstandSitzung { get; set; } = true;
    public bool LeitstandZuschauer { get; set; } = true;
    public bool LeitstandBitrate { get; set; } = true;
    public bool LeitstandFollower { get; set; } = true;
    public bool LeitstandAbos { get; set; } = true;
    public bool LeitstandWerbung { get; set; } = true;

    public bool MeldungBits { get; set; }

    public bool EinzaehlerEigeneLage { get; set; }

    public bool EinzaehlerAn { get; set; } = true;
    public int EinzaehlerSekunden { get; set; } = 3;

        public string EinzaehlerGroesse { get; set; } = "mittel";
    public string EinzaehlerOrt { get; set; } = "mitte";
        public string EinzaehlerBildschirm { get; set; } = "spiel";

    public double EinzaehlerLinks { get; set; }
    public double EinzaehlerOben { get; set; }
    public bool DiscordTonImStream { get; set; } = true;
    public string ExterneAblage { get; set; } = string.Empty;

    public string StreamingOrdner { get; set; } = string.Empty;
    public string Musikordner { get; set; } = string.Empty;
    public string RahmenOrdner { get; set; } = string.Empty;
    public string LogoOrdner { get; set; } = string.Empty;

    public string DesignpruefungFassung { get; set; } = string.Empty;
    public List<string> BeispieldesignsAngelegt { get; set; } = [];
    public List<string> KamerasAusgeblendet { get; set; } = [];

    public string ThumbnailLogo { get; set; } = string.Empty;
    public string WerbebildDatei { get; set; } = string.Empty;
    public string WerbungFolge { get; set; } = "reihe";
    public string WerbebildSpiele { get; set; } = string.Empty;
    public int WerbungAlleMinuten { get; set; } = 15;
    public int WerbungDauerSekunden { get; set; } = 20;
    public string WerbungTitel { get; set; } = string.Empty;
    public string WerbungText { get; set; } = string.Empty;
    public string WerbungLink { get; set; } = string.Empty;
    public string WerbungKennzeichnung { get; set; } = "Werbung";
    public string WerbungKennzeichnungLage { get; set; } = "oben-links";
    public List<string> WerbungKennzeichnungen { get; set; } = [];
    public string OverlayPausenszene { get; set; } = "Kurze Pause";
    public List<Sendezentrale.Overlay.Sozialeintrag> Sozialkanaele { get; set; } = [];
    public string OverlayQuelle { get; set; } = "Overlay";
    public int StreckeninfoSekunden { get; set; } = 60;
    public bool MeldungFollower { get; set; } = true;
    public bool MeldungAbos { get; set; } = true;
    public bool MeldungRaids { get; set; } = true;
    public int MeldungSekunden { get; set; } = 8;
    public bool MeldungTon { get; set; } = true;
    public string MeldungStimme { get; set; } = "maennlich";
    public string MeldungTonOrdner { get; set; } = Meldungstoene.Vorgabeordner;
    public string MeldungTonFollower { get; set; } = "wort";
    public string MeldungTonAbo { get; set; } = "wort";
    public string MeldungTonGeschenkabo { get; set; } = "wort";
    public string MeldungTonRaid { get; set; } = "wort";
    public string MeldungTonBits { get; set; } = "wort";
    public string MeldungTonKanalpunkte { get; set; } = "aus";
    public string MeldungTonHypeTrain { get; set; } = "wort";
    public string MeldungTonWerbung { get; set; } = "wort";
    public string MeldungTonGeraet { get; set; } = string.Empty;
    public int MeldungTonLautstaerke { get; set; } = 80;
    public bool MeldungKanalpunkte { get; set; }
    public bool MeldungHypeTrain { get; set; }

    public string DiscordWebhookGeschuetzt { get; set; } = string.Empty;

    /// <summary>
    /// Both the switch and a webhook are needed; a webhook alone does not enable it.
    /// </summary>
    [JsonIgnore] public bool DiscordAn => DiscordAutomatisch && DiscordWebhookGeschuetzt.Length > 0;
    public bool DiscordAutomatisch { get; set; } = true;
    public string DiscordBotTokenGeschuetzt { get; set; } = string.Empty;
    public string DiscordServerId { get; set; } = string.Empty;
    public string DiscordAnwendungsId { get; set; } = string.Empty;
    public string DiscordClientSecretGeschuetzt { get; set; } = string.Empty;
    public string DiscordStimmeSchluesselGeschuetzt { get; set; } = string.Empty;
    public List<Discordkanalsatz> DiscordKanalsaetze { get; set; } = [];
    public string DiscordKanalMeldung { get; set; } = string.Empty;
    public string DiscordKanalLive { get; set; } = string.Empty;
    public string DiscordMeldungWebhookGeschuetzt { get; set; } = string.Empty;
    public string DiscordLiveWebhookGeschuetzt { get; set; } = string.Empty;
    public string DiscordKanalErgebnis { get; set; } = string.Empty;
    public string DiscordErgebnisWebhookGeschuetzt { get; set; } = string.Empty;
    public string DiscordKanalWochenplan { get; set; } = string.Empty;
    public bool DiscordEventsAn { get; set; } = true;
    public bool WochenplanBildAn { get; set; } = true;
    public bool InDenHintergrund { get; set; } = true;
    public DayOfWeek WochenplanBildTag { get; set; }
    public bool PlanAutomatik { get; set; } = true;
    public bool Benachrichtigen { get; set; } = true;
    public int PlanVerzoegerungSekunden
    {
        get => _planVerzoegerung;
        // Clamped to 5..600 seconds on every set, including load: 2 becomes 5 and 900 becomes 600.
        set => _planVerzoegerung = Math.Clamp(value, 5, 600);
    }

    /// <summary>
    /// The default of 60 bypasses the setter and lies within the range.
    /// </summary>
    private int _planVerzoegerung = 60;
    public bool MitWindowsStarten { get; set; }
    public bool ErweiterterModus { get; set; }
}
