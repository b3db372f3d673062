using System.Text.RegularExpressions;
using Sendezentrale.Einrichtung;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.Twitch;

/// <summary>Die mitlaufende Chatbox im Overlay: wie sie aussieht, was sie zeigt und wo sie liegt.</summary>
public static class Chatbox
{
    /// <summary>Die wählbaren Deckkräfte des Kastens, vom durchscheinenden bis zum undurchsichtigen.</summary>
    public static readonly IReadOnlyList<(string Kennung, string Beschrieb, double Lautstaerke)> Deckkraften =
        [
            ("leicht", "leicht — das Spiel scheint gut durch", 0.45),
            ("halb", "halb — lesbar, Spiel noch sichtbar", 0.65),
            ("kraeftig", "kräftig — gut lesbar", 0.85),
            ("deckend", "deckend — nichts scheint durch", 1.00),
        ];

    /// <summary>Die Vorgabe, wenn noch keine Deckkraft gewählt ist.</summary>
    public const string DeckkraftVorgabe = "halb";

    /// <summary>Die wählbaren Schriftgrößen in Pixeln.</summary>
    public static readonly IReadOnlyList<(string Kennung, string Beschrieb, double Pixel)> Schriften =
        [
            ("klein", "klein", 12),
            ("mittel", "mittel", 14),
            ("gross", "gross", 17),
            ("sehrgross", "sehr gross — für den Blick aus der Ferne", 21),
        ];

    /// <summary>Die Vorgabe, wenn noch keine Schrift gewählt ist.</summary>
    public const string SchriftVorgabe = "mittel";

    /// <summary>Die Vorgabe der sichtbaren Zeilen.</summary>
    public const int ZeilenVorgabe = 8;

    /// <summary>Die Vorgabe der Sekunden, bis eine Nachricht ausgeblendet wird.</summary>
    public const int SekundenVorgabe = 60;

    /// <summary>Die Breite der Box, solange keine gemerkt ist.</summary>
    public const double BreiteVorgabe = 380;

    /// <summary>Die Höhe der Box, solange keine gemerkt ist.</summary>
    public const double HoeheVorgabe = 440;

    /// <summary>Die kleinste Breite der Box.</summary>
    public const double MindestBreite = 220;

    /// <summary>Die kleinste Höhe der Box.</summary>
    public const double MindestHoehe = 140;

    /// <summary>Die Deckkraft zu einer Kennung; unbekannt oder leer die Vorgabe.</summary>
    public static double Deckkraft(string? kennung) => Finde(
        Deckkraften.Select(d => (d.Kennung, d.Lautstaerke)), kennung, DeckkraftVorgabe);

    /// <summary>Schriftgröße zu einer Kennung; unbekannt oder leer die Vorgabe.</summary>
    public static double Schriftgroesse(string? kennung) => Finde(
        Schriften.Select(s => (s.Kennung, s.Pixel)), kennung, SchriftVorgabe);

    private static double Finde(IEnumerable<(string Kennung, double Wert)> liste, string? kennung,
        string vorgabe)
    {
        // Materialised once because the fallback search needs a second pass over the same entries.
        var alle = liste.ToList();
        var k = (kennung ?? string.Empty).Trim();
        // The match ignores case, so "HALB" finds "halb"; input is trimmed first, and null counts
        // as empty.
        var treffer = alle.FirstOrDefault(e => string.Equals(e.Kennung, k, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null key, which marks that nothing matched; the fallback uses
        // First, so the default key must be present in the list or this throws.
        if (treffer.Kennung is null)
            treffer = alle.First(e => e.Kennung == vorgabe);
        return treffer.Wert;
    }

    /// <summary>Die Deckkräfte als Auswahl für die Einrichtung.</summary>
    public static IReadOnlyList<Auswahloption> DeckkraftOptionen { get; } =
        Deckkraften.Select(d => new Auswahloption(d.Kennung, T(d.Beschrieb))).ToList();

    /// <summary>Siehe <see cref="DeckkraftOptionen"/>.</summary>
    public static IReadOnlyList<Auswahloption> SchriftOptionen { get; } =
        Schriften.Select(s => new Auswahloption(s.Kennung, T(s.Beschrieb))).ToList();

    /// <summary>Siehe <see cref="DeckkraftOptionen"/>.</summary>
    public static IReadOnlyList<Auswahloption> ZeilenOptionen { get; } =
        Overlay.Chatformate.Zeilen.Select(z => new Auswahloption(
            z.ToString(System.Globalization.CultureInfo.InvariantCulture), T("{0} Zeilen", z))).ToList();

    /// <summary>Siehe <see cref="DeckkraftOptionen"/>.</summary>
    public static IReadOnlyList<Auswahloption> AusblendenOptionen { get; } =
        Overlay.Chatformate.Ausblenden.Select(a => new Auswahloption(
            a.Sekunden.ToString(System.Globalization.CultureInfo.InvariantCulture), a.Beschrieb)).ToList();

    /// <summary>Die Nachrichten, die im Overlay stehen: die jüngsten bis zu 'zeilen' (1 bis 50),
    /// und bei 'sekunden' über null nur die, die nicht älter sind.</summary>
    public static IReadOnlyList<Chatnachricht> Sichtbar(IReadOnlyList<Chatnachricht> vorrat,
        int zeilen, int sekunden, DateTime jetzt)
    {
        // Line counts outside 1 to 50 are clamped, so 0 still shows one message and 80 shows 50.
        var obergrenze = Math.Clamp(zeilen, 1, 50);
        IEnumerable<Chatnachricht> frische = vorrat;
        if (sekunden > 0)
        {
            var grenze = jetzt - TimeSpan.FromSeconds(sekunden);
            // A message exactly at the cut-off stays visible; the order of the store is kept, with
            // the newest assumed at the end.
            frische = frische.Where(n => n.Zeit >= grenze);
        }

        var liste = frische.ToList();
        // Keeps the newest entries: with 12 fresh messages and 8 lines, the first 4 are skipped.
        return liste.Count > obergrenze ? liste.Skip(liste.Count - obergrenze).ToList() : liste;
    }

    /// <summary>Die Schlüssel, deren Zeit länger als 'sekunden' zurückliegt; bei 'sekunden' bis
    /// null keine.</summary>
    public static IReadOnlyList<string> Veraltete(IReadOnlyDictionary<string, DateTime> zeiten,
        int sekunden, DateTime jetzt)
    {
        // Zero or negative seconds means fading is off, so nothing is stale.
        if (sekunden <= 0) return [];
        var grenze = jetzt - TimeSpan.FromSeconds(sekunden);
        // Strictly older than the cut-off, mirroring Sichtbar, which keeps messages exactly at the
        // cut-off.
        return zeiten.Where(z => z.Value < grenze).Select(z => z.Key).ToList();
    }

    /// <summary>Die Abzeichen vor einer Chat-Nachricht als Zeichen:
    /// ★ Broadcaster, ⚔ Moderator, ◆ VIP, ✦ Sub. Mehrere nebeneinander in dieser Reihenfolge;
    /// ohne Abzeichen leerer Text.</summary>
    public static string Abzeichen(IReadOnlyList<string>? abzeichen)
    {
        if (abzeichen is null || abzeichen.Count == 0) return string.Empty;
        var text = string.Empty;
        if (abzeichen.Contains("broadcaster")) text += "★";
        if (abzeichen.Contains("moderator"))   text += "⚔";
        if (abzeichen.Contains("vip"))         text += "◆";
        // Founder shows the same mark as subscriber, and the mark is added once even when both are
        // present.
        if (abzeichen.Contains("subscriber") || abzeichen.Contains("founder")) text += "✦";
        return text;
    }

    /// <summary>Die Bild-Adresse eines Twitch-Emotes; eine Kennung aus anderem als Buchstaben,
    /// Ziffern und Unterstrich ergibt nichts.</summary>
    public static string? EmoteUrl(string? kennung)
        => kennung is not null && Regex.IsMatch(kennung, "^[A-Za-z0-9_]+$")
            ? "https://static-cdn.jtvnw.net/emoticons/v2/" + kennung + "/default/dark/2.0"
            : null;

    /// <summary>Die Namensfarbe eines Chatters, nur der amtliche Farbcode; alles andere nichts.</summary>
    public static string? Namensfarbe(string? farbe)
        => farbe is not null && Regex.IsMatch(farbe, "^#[0-9a-fA-F]{6}$") ? farbe : null;

    /// <summary>Lage und Größe der Box, in Schirm-Pixeln.</summary>
    public readonly record struct Platz(double Links, double Oben, double Breite, double Hoehe);

    /// <summary>Der Platz der Box auf dem Schirm: die Größe wird auf Mindestmaß und Schirm begrenzt;
    /// liegt der gemerkte Platz sichtbar auf dem Schirm, wird er hineingeschoben, sonst kommt die Box
    /// mit Abstand 'rand' in die untere rechte Ecke der Arbeitsfläche.</summary>
    public static Platz Einpassen(Platz gemerkt, Platz schirm, double rand = 24,
        Platz? arbeitsflaeche = null)
    {
        double breite = gemerkt.Breite > 0 ? gemerkt.Breite : BreiteVorgabe;
        double hoehe = gemerkt.Hoehe > 0 ? gemerkt.Hoehe : HoeheVorgabe;
        // The width is capped at the screen width but never below the minimum, so on a 200 pixel
        // wide screen the box is still 220 wide and sticks out.
        breite = Math.Max(MindestBreite, Math.Min(breite, Math.Max(MindestBreite, schirm.Breite)));
        hoehe = Math.Max(MindestHoehe, Math.Min(hoehe, Math.Max(MindestHoehe, schirm.Hoehe)));

        double rechts = schirm.Links + schirm.Breite, unten = schirm.Oben + schirm.Hoehe;
        // A position counts as visible when any part overlaps the screen; an unstored size (zero)
        // always counts as not visible.
        bool sichtbar = gemerkt.Breite > 0 && gemerkt.Hoehe > 0
            && gemerkt.Links + gemerkt.Breite > schirm.Links && gemerkt.Links < rechts
            && gemerkt.Oben + gemerkt.Hoehe > schirm.Oben && gemerkt.Oben < unten;
        double links, oben;
        if (sichtbar)
        {
            // Pushed back inside the screen; when the box is wider than the screen, the lower
            // bound wins and it starts at the left edge.
            links = Math.Max(schirm.Links, Math.Min(gemerkt.Links, rechts - breite));
            oben = Math.Max(schirm.Oben, Math.Min(gemerkt.Oben, unten - hoehe));
        }
        else
        {
            // Untere rechte Ecke der Arbeitsfläche; ist sie leer oder fehlt, gilt der ganze Schirm.
            var flaeche = arbeitsflaeche is { Breite: > 0, Hoehe: > 0 } f ? f : schirm;
            // Placed at the bottom right with a margin, but never left of or above the work area:
            // with area width 1920, box 380 and margin 24, left is 1516.
            links = Math.Max(flaeche.Links, flaeche.Links + flaeche.Breite - breite - rand);
            oben = Math.Max(flaeche.Oben, flaeche.Oben + flaeche.Hoehe - hoehe - rand);
        }

        return new Platz(links, oben, breite, hoehe);
    }
}
