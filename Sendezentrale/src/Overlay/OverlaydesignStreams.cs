using System.Text.Json.Serialization;
using Sendezentrale.Einrichtung;
using Sendezentrale.Streams;

namespace Sendezentrale.Overlay;

/// <summary>
/// Overlay-Designs: Stil für den Stream, Spielzone, Altfelder und Kopie.
/// </summary>
public sealed partial class Overlaydesign
{
    /// <summary>Baut den Stream-Stil aus dem Hintergrund und den Szenen des Designs.</summary>
    public Streamstil MitStil(Stil s)
    {
        // The background builds the base style; the scene fields below overwrite what it set.
        Streamstil stil = Hintergrund.MitStil(s, Name);
        stil.Bildszene = Szenenauskunft.FuerRolle(this, "bild");
        stil.Startszene = Szenenauskunft.FuerRolle(this, "start");
        stil.Introszene = Szenenauskunft.FuerRolle(this, "intro");
        stil.Liveszene = Szenenauskunft.FuerRolle(this, "live");
        stil.Pausenszene = Szenenauskunft.FuerRolle(this, "pause");
        stil.Endszene = Szenenauskunft.FuerRolle(this, "ende");
        // The duration is taken over only when the valid scene has a positive value, so zero or a
        // negative value keeps the one from the background style.
        Designszene? bild = Szenenliste.Gueltige(Szenen, "bild");
        if (bild is not null && bild.Sekunden > 0)
        {
            stil.BildSekunden = bild.Sekunden;
        }

        Designszene? intro = Szenenliste.Gueltige(Szenen, "intro");
        if (intro is not null && intro.Sekunden > 0)
        {
            stil.IntroSekunden = intro.Sekunden;
        }

        return stil;
    }
    // =====================================================================
    // Elemente und Rollen
    // =====================================================================

    /// <summary>Die Spielzone; fehlt sie, rechnet das Wiedergabesystem selbst.</summary>
    public Zone? Spielzone { get; set; }

    /// <summary>Hat das Design eine eingeschaltete Rahmenebene mit Grafikdatei?</summary>
    [JsonIgnore]
    public bool HatRahmen =>
        Ebenen.Any(e => e.IstRahmen && e.An && e.Dateiname().Length > 0);

    // ===================================================================
    // Alte Felder — nur noch zum Umzug alter Designdateien gelesen.
    // ===================================================================

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public bool EndkarteAn { get; set; } = false;

    /// <summary>
    /// Legacy position fields, read only when moving old files; Kopie does not carry them over.
    /// </summary>
    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageStartkarte { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageSozial { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageLogo { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageKamera { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LagePaneel { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageWerbung { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageChat { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LagePausenkarte { get; set; }

    [Altfeld]
    [Obsolete("Altfeld (27.09.2026): nur noch für den Umzug alter Designdateien lesbar — Szenen und Elemente sind die Wahrheit.")]
    public Lage LageEndkarte { get; set; }

    /// <summary>Die Kartentexte.</summary>
    public string StartText { get; set; } = "Stream startet gleich";

    /// <summary>
    /// Written into the "Pausentext" elements by KartenInElementeSpiegeln.
    /// </summary>
    public string PausenText { get; set; } = "Kurze Pause — gleich geht's weiter";

    public string EndText { get; set; } = "Danke fürs Zuschauen";

    /// <param name="neuerName">der Name der Kopie</param>
    /// <param name="spiel">das Spiel der Kopie</param>
    public Overlaydesign Kopie(string neuerName, string spiel)
    {
        // Lists, dictionaries and nested objects are copied one by one, so editing the copy leaves
        // this design unchanged. Legacy fields, OhneSpielElement, Rahmen, Fassung and the
        // transient FassungBeimLaden are not copied and keep their defaults.
        Overlaydesign neu = new()
        {
            Name = neuerName, Spiel = spiel,
            Akzent = Akzent, Grundfarbe = Grundfarbe, Hintergrund = Hintergrund.Kopie(),
            Schrift = Schrift, Anmutung = Anmutung, TitelleistePosition = TitelleistePosition,
            Sozial = Sozial.Select(s => s.Kopie()).ToList(),
            Fremdoverlays = Fremdoverlays.Select(f => f.Kopie()).ToList(),
            Schriftart = Schriftart, Szenensammlung = Szenensammlung, LogoDatei = LogoDatei,
            StartText = StartText, PausenText = PausenText, EndText = EndText,
            Schriftgroesse = Schriftgroesse, Deckkraft = Deckkraft,
            WerbungFormat = WerbungFormat, WerbungAufbau = WerbungAufbau, WerbungFolge = WerbungFolge,
            WerbungReihe = WerbungReihe.ToList(), WerbungOhne = WerbungOhne.ToList(),
            WerbungArt = WerbungArt, WerbungAlleMinuten = WerbungAlleMinuten,
            WerbungSekunden = WerbungSekunden, WerbungErstesMal = WerbungErstesMal,
            ChatFormat = ChatFormat, ChatSekunden = ChatSekunden, ChatZeilen = ChatZeilen,
            ChatStil = ChatStil, ChatTwitch = ChatTwitch, ChatYouTube = ChatYouTube,
            ChatZeichen = ChatZeichen, ChatSuperChat = ChatSuperChat,
            Ebenen = Ebenen.Select(e => e.Kopie()).ToList(),
            Bausteinrahmen = Bausteinrahmen.ToDictionary(
                p => p.Key, p => p.Value.Kopie(), StringComparer.OrdinalIgnoreCase),
            Spielzone = Spielzone?.Kopie(),
            Layouts = Layouts.Select(l => l.Kopie(false)).ToList(),
            Szenen = Szenen.Select(s => s.Kopie()).ToList(),
            Elemente = Elemente.Select(e => e.Kopie()).ToList(),
            Modellversion = Modellversion,
        };
        // The copy keeps the frames' dictionary case-insensitive, matching the lookup in
        // RahmenFuer.
        return neu;
    }

}
