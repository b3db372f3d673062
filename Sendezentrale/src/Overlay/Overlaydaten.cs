using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Sendezentrale.Twitch;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die Daten fürs Stream-Overlay. Die Anzeige läuft als Webseite in OBS und
/// kriegt diese Daten als JSON.
/// </summary>
public sealed record Overlaydaten(
    string Titel,
    string Spiel,
    DateTime? Beginn,
    string Sozial,
    string Naechster,
    DateTime Jetzt,
    string Modus = "live")
{
    /// <summary>Werbung, die gerade angezeigt wird. Bei null im JSON.</summary>
    public Werbeeinblendung? Werbung { get; init; }

    /// <summary>Die Strecke, die gerade gezeigt wird. Bei null im JSON.</summary>
    public Streckeneinblendung? Strecke { get; init; }

    /// <summary>Der zuletzt gesehene Chat.</summary>
    public IReadOnlyList<Chatnachricht>? Chat { get; init; }

    /// <summary>
    /// Written as chat_gemischt. In AlsJson, an empty or null Chat becomes JSON null, as does
    /// advertising without motives, so the page must handle null for both.
    /// </summary>
    public bool ChatGemischt { get; init; }

    /// <summary>Seit wann die Sendung live ist.</summary>
    public DateTime? LiveSeit { get; init; }

    /// <summary>Die laufende OBS-Szene.</summary>
    public string Szene { get; init; } = string.Empty;

    /// <summary>Ob das aktive Mikrofon stumm geschaltet ist.</summary>
    public bool MikroStumm { get; init; }

    /// <summary>
    /// Defaults to an empty string, so the JSON carries "" and never null here.
    /// </summary>
    public string Wechsel { get; init; } = string.Empty;

    /// <summary>
    /// Serialized as likeabo. Unlike the DateTime fields, which are written as ISO "o" strings,
    /// this is a plain number.
    /// </summary>
    public int LikeAbo { get; init; }

    /// <summary>
    /// The elements are typed as object, so System.Text.Json writes each one by its runtime type.
    /// An empty list gives [].
    /// </summary>
    public IReadOnlyList<object> MitDabei { get; init; } = [];

    /// <summary>
    /// Defaults to empty and is written unchanged as partnerbild, ahead of the title fields in the
    /// JSON.
    /// </summary>
    public string Partnerbild { get; init; } = string.Empty;

    /// <summary>Die JSON, die die Einbindung der Anzeige liest: der Zustand der Sendung, alles.</summary>
    public string AlsJson() => JsonSerializer.Serialize(new
    {
        mitdabei = MitDabei,
        partnerbild = Partnerbild,
        titel = Titel,
        spiel = Spiel,
        beginn = Beginn?.ToString("o"),
        sozial = Sozial,
        naechster = Naechster,
        jetzt = Jetzt.ToString("o"),
        modus = Modus,
        mikro_stumm = MikroStumm,
        wechsel = Wechsel,
        likeabo = LikeAbo,
        szene = Szene,
        liveseit = LiveSeit?.ToString("o"),
        werbung = Werbung is { Motive.Count: > 0 } w ? new
        {
            motive = w.Motive.Select(m => new { bild = m.Bild, titel = m.Titel, text = m.Text, link = m.Link }).ToList(),
            folge = w.Folge,
            alle_sekunden = w.AlleSekunden,
            dauer_sekunden = w.DauerSekunden,
            art = w.Art,
            erstes_mal_sekunden = w.ErstesMalSekunden,
            kennung = Werbekennzeichnung.Text(w.Kennzeichnung),
            kennung_lage = Werbekennzeichnung.Lage(w.KennzeichnungLage),
        } : null,
        chat = Chat is { Count: > 0 } chat ? chat.Select(n => new
        {
            kennung = n.Kennung, name = n.Name, farbe = n.Farbe, zeit = n.Zeit.ToString("o"),
            abzeichen = n.Abzeichen, teile = n.Teile.Select(t => new { text = t.Text, emote = t.Emote }).ToList(),
            quelle = n.Quelle, betrag = n.Betrag.Length > 0 ? n.Betrag : null,
        }).ToList() : null,
        chat_gemischt = ChatGemischt,
        strecke = Strecke is { } s ? new
        {
            name = s.Strecke.Name, land = s.Strecke.Land, ort = s.Strecke.Ort, laenge = s.Strecke.Laenge,
            kurven = s.Strecke.Kurven, eroeffnet = s.Strecke.Eroeffnet, fakten = s.Strecke.Fakten(),
            geschichte = s.Strecke.Geschichte, dauer = s.DauerSekunden,
            umriss = s.Strecke.HatUmriss ? s.Strecke.Umriss.Trim() : null,
            hat_umriss = s.Strecke.HatUmriss,
            hat_hoehen = s.Strecke.HatHoehen,
            hoehenunterschied = s.Strecke.Hoehenunterschied,
        } : null,
    });
}
