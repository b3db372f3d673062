using System.IO;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>Ein geplanter Stream oder eine Aufnahme.</summary>
public sealed class Streamtermin
{
    /// <summary>
    /// Trennt die Pfade der Werbebilder im Feld <see cref="Werbebild"/>.
    /// </summary>
    public const char WerbebildTrenner = '|';

    /// <summary>
    /// A 32-character hex GUID without dashes. Kopie keeps it, so a copy and its original count as
    /// the same entry.
    /// </summary>
    public string Kennung { get; init; } = Guid.NewGuid().ToString("N");
    public string Titel { get; set; } = string.Empty;
    public DateTime Beginn { get; set; }
    public int DauerMinuten { get; set; } = 120;
    public string Spiel { get; set; } = string.Empty;
    public string Beschreibung { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public bool Abgesagt { get; set; }
    /// <summary>
    /// init-only, so the creation time cannot change after construction. Kopie carries it over.
    /// </summary>
    public DateTime Erstellt { get; init; } = DateTime.Now;
    public string TwitchKennung { get; set; } = string.Empty;
    public string YouTubeKennung { get; set; } = string.Empty;

    /// <summary>Von welcher Erzeugung der Eintrag stammt (siehe <see cref="Herkuenfte"/>).</summary>
    public string Herkunft { get; set; } = string.Empty;
    public string HerkunftKennung { get; set; } = string.Empty;

    /// <summary>Welcher Stil — welche Szenen nach dem Start laufen und wie das Vorschaubild erscheint.</summary>
    public string Stil { get; set; } = "Normal";
    /// <summary>
    /// Nur für Sonderstreams: diese OBS-Szenensammlung wird für genau diesen Termin geladen (das Aussehen liegt in
    /// den Szenen selbst). Leer heißt die normale Planung — nichts wird gewechselt.
    /// </summary>
    public string Design { get; set; } = string.Empty;
    public bool Werbung { get; set; }
    public bool NurAufnahme { get; set; }

    /// <summary>
    /// Anything that is not recording-only counts as public.
    /// </summary>
    public bool Oeffentlich => !NurAufnahme;
    public bool AuchYouTube { get; set; }
    public bool AufnahmeZusaetzlich { get; set; }

    /// <summary>YouTube überträgt live mit.</summary>
    public bool LiveAufYouTube => AuchYouTube && !NurAufnahme;

    /// <summary>Die Aufnahme wird hochgeladen — wenn nicht live auf YouTube gesendet wird oder AufnahmeZusaetzlich gesetzt ist.</summary>
    public bool AufnahmeHochladen => !LiveAufYouTube || AufnahmeZusaetzlich;
    public string Strecke { get; set; } = string.Empty;
    public bool HatStrecke => Strecke.Trim().Length > 0;
    /// <summary>Die YouTube-Playlist für den Stream.</summary>
    public string Playlist { get; set; } = string.Empty;
    public bool HatPlaylist => Playlist.Trim().Length > 0;
    /// <summary>
    /// Welches YouTube-Konto der Stream nutzt — die Kennung der gewählten Verbindung; leer, wenn es nur eines gibt
    /// (dann gilt die Verbindung standardmäßig).
    /// </summary>
    public string YouTubeKonto { get; set; } = string.Empty;
    /// <summary>
    /// Zusätzliche Werbebilder, durch <see cref="WerbebildTrenner"/> getrennt.
    /// </summary>
    public string Werbebild { get; set; } = string.Empty;

    /// <summary>
    /// Eine freie Kennung für Discord.
    /// </summary>
    public string DiscordKennung { get; set; } = string.Empty;

    public Mehrspielplan? Mehrspiel { get; set; }
    public Partnerplan? MitDabei { get; set; }
    /// <summary>„Von Hand“ ausgesetzt: Ostern, Sommerferien … bleibt mit Inhalt im Plan stehen.</summary>
    public bool VonHand { get; set; }
    /// <summary>
    /// Entries created by hand carry Herkuenfte.Hand and so are never counted as planned.
    /// </summary>
    public bool Geplant => Herkunft.Length > 0;

    /// <summary>
    /// Cancelled takes priority over running and past. A recording adds its prefix to whichever
    /// state applies.
    /// </summary>
    public string Status(DateTime jetzt)
    {
        var wert = Abgesagt ? Sprache.T("abgesagt")
            : Laeuft(jetzt) ? Sprache.T("läuft gerade")
            : Vorbei(jetzt) ? Sprache.T("vorbei")
            : Sprache.T("geplant");
        return NurAufnahme ? Sprache.T("Aufnahme · {0}", wert) : wert;
    }

    /// <summary>
    /// A negative duration is clamped to 0, so Ende is never before Beginn.
    /// </summary>
    public DateTime Ende => Beginn.AddMinutes(Math.Max(DauerMinuten, 0));

    /// <summary>
    /// Checks the file system on every read. A path whose file has been deleted gives false.
    /// </summary>
    public bool HatBild => Bild.Length > 0 && File.Exists(Bild);

    /// <summary>
    /// Strict comparison: at exactly Ende the entry is still running, not past.
    /// </summary>
    public bool Vorbei(DateTime jetzt) => Ende < jetzt;

    /// <summary>
    /// Both ends are inclusive. Example: Beginn 20:00 with 120 minutes runs from 20:00 through
    /// 22:00.
    /// </summary>
    public bool Laeuft(DateTime jetzt) => !Abgesagt && Beginn <= jetzt && jetzt <= Ende;

    /// <summary>Der Zeitpunkt, zu dem diese Instanz gestartet wurde (null — noch nicht gestartet).</summary>
    public DateTime? GestartetAm { get; set; }

    /// <summary>Pfad des Vorschaubilds.</summary>
    public string Bild { get; set; } = string.Empty;

    /// <summary>Eine Kopie dieses Termins mit derselben Kennung.</summary>
    public Streamtermin Kopie()
    {
        // Mehrspiel and MitDabei are copied through their own Kopie, so changes to the copy's
        // plans do not reach the original.
        return new Streamtermin
        {
            Kennung = Kennung,
            Titel = Titel,
            Beginn = Beginn,
            DauerMinuten = DauerMinuten,
            Spiel = Spiel,
            Beschreibung = Beschreibung,
            Link = Link,
            Abgesagt = Abgesagt,
            Erstellt = Erstellt,
            TwitchKennung = TwitchKennung,
            YouTubeKennung = YouTubeKennung,
            Stil = Stil,
            Design = Design,
            Bild = Bild,
            GestartetAm = GestartetAm,
            Werbung = Werbung,
            NurAufnahme = NurAufnahme,
            AuchYouTube = AuchYouTube,
            AufnahmeZusaetzlich = AufnahmeZusaetzlich,
            Strecke = Strecke,
            Playlist = Playlist,
            YouTubeKonto = YouTubeKonto,
            Werbebild = Werbebild,
            DiscordKennung = DiscordKennung,
            Herkunft = Herkunft,
            HerkunftKennung = HerkunftKennung,
            VonHand = VonHand,
            Mehrspiel = Mehrspiel?.Kopie(),
            MitDabei = MitDabei?.Kopie(),
        };
    }

    /// <summary>Die Werbebilder als Liste, ohne leere Einträge und Doppelte.</summary>
    public IReadOnlyList<string> WerbebilderListe =>
        Werbebild.Split([WerbebildTrenner, '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Writes the same canonical form that WerbebilderListe reads back: trimmed, non-empty, no
    /// case-insensitive duplicates, joined with '|'.
    /// </summary>
    public void WerbebilderSetzen(IEnumerable<string> pfade) =>
        Werbebild = string.Join(WerbebildTrenner, pfade.Select(p => p.Trim()).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>Ob eines der kommagetrennten Werbespiele im Spiel vorkommt.</summary>
    public static bool WerbungPasst(string spiel, string werbeSpiele) => werbeSpiele.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(w => w.Length > 0 && spiel.Contains(w, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Titel;
}
