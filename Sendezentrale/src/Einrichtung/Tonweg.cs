namespace Sendezentrale.Einrichtung;

using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

/// <summary>
/// Die Regeln des Tons in OBS: auf welchen Spuren eine Tonquelle liegt, welche Quellen Spielton
/// bringen, wann der Rechnerton stummgeschaltet wird und wann Ton doppelt im Stream liegt.
///
/// Jede Tonquelle liegt auf der Stream- und der Rohaufnahmespur. Mit Spur je Quelle bekommen
/// Mikrofon, Spielton, Discordton und Musik zusätzlich eine eigene Spur (3 bis 6).
/// </summary>
public static class Tonweg
{
    /// <summary>Die Stream-Spur von OBS.</summary>
    public const int StreamSpur = 1;

    /// <summary>Die Rohaufnahmespur.</summary>
    public const int AufnahmeSpur = 2;

    /// <summary>Spur des Mikrofons bei Spur je Quelle.</summary>
    public const int MikrofonSpur = 3;

    /// <summary>Spur des Spieltons bei Spur je Quelle.</summary>
    public const int SpielSpur = 4;

    /// <summary>Spur des Discordtons bei Spur je Quelle.</summary>
    public const int DiscordSpur = 5;

    /// <summary>
    /// Spur der Musikquellen bei Spur je Quelle. Eine Spur für alle Musikquellen zusammen.
    /// </summary>
    public const int MusikSpur = 6;

    /// <summary>Die Spuren der Rohaufnahme als Bitmaske: die Rohaufnahmespur stets, bei Spur je
    /// Quelle dazu die Spuren 3 bis 6.</summary>
    public static int Aufnahmespuren(bool jeQuelle) => Bit(AufnahmeSpur)
        | (jeQuelle ? Bit(MikrofonSpur) | Bit(SpielSpur) | Bit(DiscordSpur) | Bit(MusikSpur) : 0);

    /// <summary>Die Vorsilbe der Quellen in OBS
    /// (Einstellungen → Vorsilbe der Videoquellen; ohne Angabe «SZ_»).</summary>
    public static string Vorsilbe(Einstellungen e) => e.Videoquellenvorsilbe.Trim().Length > 0
        ? e.Videoquellenvorsilbe.Trim() : "SZ_";

    /// <summary>Der Name einer Musikquelle — «&lt;Vorsilbe&gt;musik_&lt;Rolle&gt;&lt;Marke&gt;».</summary>
    public static string Musikquelle(string vorsilbe, string rolle, string marke) => vorsilbe + "musik_" + rolle + marke;

    /// <summary>Eine Dezibelzahl als OBS-Lautstärke (0 dB = 1.0, begrenzt auf 0 bis 1).</summary>
    public static double Lautstaerke(double dezibel) => Math.Clamp(Math.Pow(10, dezibel / 20), 0, 1);

    /// <summary>
    /// Gehört diese OBS-Quelle zur Musik — "SZ_musik_…" (oder mit der eingestellten Vorsilbe)?
    /// </summary>
    public static bool IstMusik(string quelle, Einstellungen e) => quelle.StartsWith(Vorsilbe(e) + "musik_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Track n maps to bit n−1, so track 1 is 1 and track 6 is 32; with per-source tracks,
    /// Aufnahmespuren gives 2|4|8|16|32 = 62, without it 2.
    /// </summary>
    private static int Bit(int spur) => 1 << spur - 1;

    /// <summary>Die Spieltonquelle: die Spielquelle des Hintergrunds, sonst das Spiel selbst.</summary>
    public static string Spielquelle(Overlaydesign design)
    {
        string sdl = design.Hintergrund.Spielquelle.Trim();
        return sdl.Length > 0 ? sdl : design.Spiel.Trim();
    }

    /// <summary>
    /// Alle Quellen, die Spielton bringen: die Spielquelle, wenn der Spielton mitgenommen wird,
    /// plus jede eingeschaltete Bildquelle mit «TonMit», die keine Monitor-Erfassung ist.
    /// </summary>
    public static IReadOnlyList<string> Spielquellen(Overlaydesign design)
    {
        var quellen = new List<string>();
        if (design.Hintergrund.SpieltonMit)
        {
            string sdl = Spielquelle(design);
            // A blank game source adds nothing; the list can then stay empty.
            if (sdl is { Length: > 0 }) quellen.Add(sdl);
        }
        foreach (var spiegel in Bildquellen.Alle(design))
        {
            string name = spiegel.Quelle.Trim();
            // Monitor captures carry no sound of their own, so they never count as game audio even
            // with TonMit set.
            bool nurBild = Bildquellen.Art(spiegel) == "monitor_capture";
            // Duplicates are skipped case-insensitively, so the game source listed by the
            // background is not added a second time by a matching image source.
            if (spiegel.An && spiegel.TonMit && name.Length != 0 && !nurBild
                && !quellen.Any(x => Gleich(x, name))) quellen.Add(name);
        }
        return quellen;
    }

    /// <summary>
    /// Die Spuren einer Tonquelle: Spur 1 der Stream, Spur 2 die Rohaufnahme. Bei Spur je Quelle
    /// kommt die eigene Spur dazu: 3 Mikrofon, 4 Spielton, 5 Discordton, 6 Musik.
    /// </summary>
    public static IReadOnlyList<int> Spuren(string quelle, Einstellungen e, Overlaydesign design, bool jeQuelle)
    {
        var spuren = new List<int> { StreamSpur, AufnahmeSpur };
        if (!jeQuelle) return spuren;
        // Order decides ties: a source that is both the microphone and a game source gets track 3,
        // and a game source whose name starts with the music prefix gets 4, not 6.
        int eigene = Gleich(quelle, e.MikrofonQuelle) ? MikrofonSpur
            : Gleich(quelle, Spielquelle(design)) || Spielquellen(design).Any(s => Gleich(quelle, s)) ? SpielSpur
            : design.Hintergrund.DiscordAn(e) && Gleich(quelle, design.Hintergrund.DiscordquelleWirksam) ? DiscordSpur
            : IstMusik(quelle, e) ? MusikSpur : 0;
        if (eigene > 0) spuren.Add(eigene);
        return spuren;
    }

    /// <summary>
    /// Wird der Rechnerton stummgeschaltet — weil Spiel- und Discordton im Mix liegen und den
    /// Desktopton nur doppelt zeigen? Liefert den Quellnamen zum Stumm-Schalten, sonst keinen.
    /// </summary>
    public static string? RechnertonStummen(Einstellungen e, Overlaydesign design)
    {
        string rechner = e.DesktoptonQuelle.Trim();
        if (rechner.Length == 0) return null;
        // Only both together trigger muting: game audio without Discord, or Discord without game
        // audio, leaves the desktop source on and lets Doppelt warn instead.
        return Spielquellen(design).Count > 0 && design.Hintergrund.DiscordAn(e)
            ? rechner
            : null;
    }

    /// <summary>
    /// Gibt's den Ton doppelt? Spiel- und Discordton liegen schon im Mix; doppelt wird es erst,
    /// wenn der Rechnerton weder in der Tonliste stumm ist noch von der Sendezentrale
    /// stummgeschaltet wird (siehe RechnertonStummen). Die Meldung nennt, was doppelt liegt
    /// (Spiel, Discord oder beides).
    /// </summary>
    public static string? Doppelt(Einstellungen e, Overlaydesign design)
    {
        if (e.DesktoptonQuelle.Trim().Length == 0) return null;
        // A desktop source already muted in the level list also rules out doubling.
        if (e.Tonpegel.Any(p => Gleich(p.Quelle, e.DesktoptonQuelle) && p.Stumm)) return null;
        // When the desktop audio is muted automatically, nothing is doubled, so no warning is
        // given even though game or Discord audio is in the mix.
        if (RechnertonStummen(e, design) != null) return null;
        bool spiel = Spielquellen(design).Count > 0;
        bool discord = design.Hintergrund.DiscordAn(e) && design.Hintergrund.DiscordquelleWirksam.Length > 0;
        // The texts are translation keys; Rat checks for the prefix "Discord doppelt", so changing
        // that wording here breaks its choice of advice.
        string was = spiel && discord ? "Spielton und Discord doppelt in «{0}»"
                   : spiel ? "Spielton doppelt in «{0}»"
                   : discord ? "Discord doppelt in «{0}»"
                   : "";
        return was.Length > 0 ? Sprache.T(was, design.Name) : null;
    }

    /// <summary>Der Rat zur Doppelt-Meldung — je nachdem, was doppelt liegt (Spiel und/oder Discord).</summary>
    public static string Rat(string befund) => befund.StartsWith("Discord doppelt", StringComparison.Ordinal)
        ? "Am Spiel-Element «Spielton mitnehmen» einschalten — dann schaltet die Sendezentrale «Ton des Rechners» selbst stumm — oder unter ⚙ Einstellungen → Bild und Ton «Discord-Ton im Stream» ausschalten."
        : "Unter ⚙ Einstellungen → Bild und Ton «Discord-Ton im Stream» einschalten (oder im Design unter «1 Grundlagen») oder am Spiel-Element «Spielton mitnehmen» abwählen.";

    /// <summary>
    /// Die fehlende Spur ergänzen, wenn von Stream- und Rohaufnahmespur nur eine an ist: dann
    /// kommen die Spuren 1 bis 6 zurück, 1 und 2 an, die übrigen wie vorhanden. Sind beide an
    /// oder beide aus (nicht geladen), gibt es nichts zu ergänzen.
    /// </summary>
    public static IReadOnlyDictionary<string, bool>? SpurenErgaenzt(IReadOnlyDictionary<string, bool> vorhanden)
    {
        bool IstAn(int n) => vorhanden.TryGetValue($"{n}", out bool an) && an;
        if (IstAn(StreamSpur) && IstAn(AufnahmeSpur)) return null;   // beide schon an
        // Neither track on is read as "not loaded", so an empty dictionary or a source with every
        // track off is left alone.
        if (!IstAn(StreamSpur) && !IstAn(AufnahmeSpur)) return null; // nicht geladen / keine Spuren
        // Returns all six tracks "1" to "6": 1 and 2 forced on, 3 to 6 kept as they were, so a
        // missing key comes back as false rather than absent.
        return Enumerable.Range(1, 6).ToDictionary(n => $"{n}", n => n is StreamSpur or AufnahmeSpur || IstAn(n));
    }

    /// <summary>
    /// Die globalen Eingabegeräte von OBS, die den Ton stören: ein globales Desktop-Audio
    /// doppelt den Rechnerton, ein globales Mikrofon bringt seinen Ton zusätzlich in den Stream.
    /// Nicht stumme Geräte werden gemeldet, außer sie sind selbst die eingestellte Rechnerton-
    /// bzw. Mikrofonquelle.
    /// </summary>
    public static IReadOnlyList<string> GlobaleGeraete(
        IEnumerable<GlobalesTongeraet> geraete,
        Einstellungen e)
    {
        var gefunden = new List<string>();
        foreach (var g in geraete)
        {
            // Muted or nameless devices are never reported.
            if (g.Stumm || g.Name.Trim().Length == 0) continue;

            // Roles are matched by prefix, so both "desktop…" and "mic…" variants count; any other
            // role is ignored.
            if (g.Rolle.StartsWith("desktop", StringComparison.OrdinalIgnoreCase))
            {
                // Die eingestellte Rechnertonquelle selbst ist in Ordnung.
                if (Gleich(g.Name, e.DesktoptonQuelle)) continue;
                gefunden.Add(Sprache.T(
                    "⚠ Globales Desktop-Audio «{0}» in OBS aktiv — Spiel und Discord liegen damit doppelt im Ton (OBS → Einstellungen → Audio → Desktop-Audio deaktivieren)",
                    g.Name.Trim()));
            }
            else if (g.Rolle.StartsWith("mic", StringComparison.OrdinalIgnoreCase))
            {
                if (Gleich(g.Name, e.MikrofonQuelle)) continue; // das eingestellte Mikrofon
                gefunden.Add(e.MikrofonQuelle.Trim().Length > 0
                    ? Sprache.T("⚠ Globales Mikrofon «{0}» in OBS aktiv — es liegt zusätzlich im Ton, neben «{1}» (OBS → Einstellungen → Audio)",
                        g.Name.Trim(), e.MikrofonQuelle.Trim())
                    : Sprache.T("⚠ Globales Mikrofon «{0}» in OBS aktiv — es liegt zusätzlich im Ton, neben dem Mikrofon (OBS → Einstellungen → Audio)",
                        g.Name.Trim()));
            }
        }
        return gefunden;
    }

    /// <summary>
    /// Wird diese Quelle gerade stummgeschaltet — durch den Pegel selbst oder weil sie zu
    /// stummzuschalten ist?
    /// </summary>
    public static bool StummWirksam(Tonpegel pegel, string? stummzuschalten) =>
        pegel.Stumm || (stummzuschalten is { } s && Gleich(pegel.Quelle, s));

    /// <summary>Namensvergleich von OBS: ohne Groß-/Kleinschreibung, Leerraum abgestreift.</summary>
    public static bool Gleich(string a, string b) =>
        a.Trim().Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Ein globales Audiogerät und ob es gerade stumm geschaltet ist.</summary>
    public readonly record struct GlobalesTongeraet(string Rolle, string Name, bool Stumm);
}
