using Sendezentrale.Einrichtung;

namespace Sendezentrale.Overlay;

/// <summary>
/// Prüft Spielbild und Leinwand auf das 16:9-Format des Overlays, rechnet das Einpassen eines
/// Spielbilds in seine Zone und formuliert Befunde, Hinweise und Warnungen dazu.
/// </summary>
public static class Breitbild
{
    /// <summary>16:9.</summary>
    public const double Sechzehnneuntel = 16.0 / 9.0;

    /// <summary>Das Vorgabeformat (32:9), wenn kein Spielformat bekannt ist.</summary>
    public const double Vorgabeformat = 32.0 / 9.0;

    /// <summary>Gängige Leinwandhöhen, absteigend.</summary>
    public static readonly int[] Leinwandhoehen = [2160, 1440, 1080, 900, 720];

    /// <summary>Relative Abweichung, die beim Vergleich von Seitenverhältnissen als Rundung gilt.</summary>
    private const double Toleranz = 0.01;

    /// <summary>
    /// Ob ein Bild 16:9 ist.
    /// </summary>
    public static bool IstSechzehnNeuntel(Bildformat f) => f.Taugt && Math.Abs(f.Verhaeltnis / Sechzehnneuntel - 1) <= Toleranz;

    /// <summary>Weiter als 16:9 (z. B. 21:9, 32:9) — mit einem Prozent Spielraum für Rundung.</summary>
    public static bool IstBreiter(Bildformat f) => f.Taugt && f.Verhaeltnis > Sechzehnneuntel * 1.01;

    /// <summary>Die passende 16:9-Leinwand zu einem Spielbild: die grösste gängige Höhe, die nicht über dem Spielbild liegt (sonst die kleinste); ohne Spielbild 1920×1080.</summary>
    public static Bildformat LeinwandVorschlag(Bildformat spiel)
    {
        if (!spiel.Taugt) return new Bildformat(1920, 1080);
        var hoehe = Leinwandhoehen.FirstOrDefault(h => h <= spiel.Hoehe);
        if (hoehe == 0) hoehe = Leinwandhoehen[^1];
        return MitHoehe(hoehe);
    }

    /// <summary>Höhe → 16:9-Format mit gerader Breite und Höhe.</summary>
    public static Bildformat MitHoehe(int hoehe)
    {
        var h = hoehe % 2 == 0 ? hoehe : hoehe + 1;
        return new Bildformat((int)Math.Round(h * Sechzehnneuntel / 2) * 2, h);
    }

    /// <summary>Der gängige Name des Seitenverhältnisses: 16:9, 32:9, 21:9, 16:10, 4:3, 5:4 — sonst das Verhältnis als Zahl, etwa «1,82:1».</summary>
    public static string Verhaeltnisname(Bildformat f)
    {
        if (!f.Taugt) return string.Empty;
        foreach (var (name, satz) in new[] { ("16:9", 16.0 / 9), ("32:9", 32.0 / 9), ("21:9", 21.0 / 9), ("16:10", 16.0 / 10), ("4:3", 4.0 / 3), ("5:4", 5.0 / 4) })
            if (Math.Abs(f.Verhaeltnis / satz - 1) <= Toleranz * 3.5) return name;
        return $"{f.Verhaeltnis.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-CH"))}:1";
    }

    /// <summary>
    /// Höhe der Breitbild-Zone oben in Prozent: 16:9 im Verhältnis zum Spielformat, auf eine
    /// Stelle gerundet und zwischen 30 und 85 Prozent gehalten. Ohne Spielformat gilt das
    /// Vorgabeformat (ergibt 50 Prozent).
    /// </summary>
    public static double ZonenhoeheBreitbildOben(double spielformat)
    {
        var format = spielformat > 0 ? spielformat : Vorgabeformat;
        return Math.Round(Math.Clamp(Sechzehnneuntel * 100 / format, 30, 85), 1);
    }

    /// <summary>
    /// Wie ein Spielbild in seine Zone passt — einpassen (ganz sichtbar, mit Balken) oder füllen
    /// (Zone ganz bedeckt, Überstehendes abgeschnitten). Die Schnitte sind in Pixeln des Spielbilds,
    /// Grösse und Balken in Einheiten der Zone.
    /// </summary>
    public static Einpassung Einpassen(Bildformat spiel, double zoneBreite, double zoneHoehe, bool fuellen)
    {
        if (!spiel.Taugt || zoneBreite <= 0 || zoneHoehe <= 0) return new Einpassung(1, 0, 0, 0, 0, 0, 0);
        var zu = zoneBreite / spiel.Breite;
        var z2 = zoneHoehe / spiel.Hoehe;
        var f = fuellen ? Math.Max(zu, z2) : Math.Min(zu, z2);
        var b = spiel.Breite * f;
        var h = spiel.Hoehe * f;
        var bs = fuellen ? 0 : Math.Max(0, (zoneBreite - b) / 2);
        var bo = fuellen ? 0 : Math.Max(0, (zoneHoehe - h) / 2);
        var sSeite = fuellen ? Math.Max(0, (spiel.Breite - zoneBreite / f) / 2) : 0;
        var sOben = fuellen ? Math.Max(0, (spiel.Hoehe - zoneHoehe / f) / 2) : 0;
        return new Einpassung(f, Math.Min(b, zoneBreite), Math.Min(h, zoneHoehe), bs, bo, sSeite, sOben);
    }

    /// <summary>
    /// Der knappe Befund, wie das Spielbild in seiner Zone auf der Leinwand liegt: abgeschnitten,
    /// mit Balken oder genau passend, dazu eine Warnung, wenn es hochgerechnet wird.
    /// </summary>
    public static string Befund(Bildformat spiel, Bildformat leinwand, Zone zone, bool fuellen)
    {
        if (!spiel.Taugt) return string.Empty;
        var satz = Sprachen.Sprache.T("Spiel {0} · {1}", spiel, Verhaeltnisname(spiel));
        if (!leinwand.Taugt) return satz;
        var (_, _, breite, hoehe) = (zone ?? new Zone()).AufLeinwand(leinwand.Breite, leinwand.Hoehe);
        var e = Einpassen(spiel, breite, hoehe, fuellen);
        var steht = e.SchnittSeite >= 1 ? Sprachen.Sprache.T("links und rechts je {0:0} abgeschnitten", e.SchnittSeite)
            : e.SchnittOben >= 1 ? Sprachen.Sprache.T("oben und unten je {0:0} abgeschnitten", e.SchnittOben)
            : e.BalkenOben >= 1 ? Sprachen.Sprache.T("Balken oben und unten")
            : e.BalkenSeite >= 1 ? Sprachen.Sprache.T("Balken links und rechts")
            : Sprachen.Sprache.T("füllt die Zone genau");
        return satz + " → " + steht + (e.Faktor > 1.01 ? Sprachen.Sprache.T(" · ⚠ hochgerechnet ×{0} — unscharf", e.Faktor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) : "");
    }

    /// <summary>Der Hinweis, welche Leinwand zum Bildbezug passt.</summary>
    public static string Leinwandhinweis(Bildformat bezug, string woher)
        => bezug.Taugt ? Sprachen.Sprache.T("{0} {1} · {2} → Leinwand {3}", Sprachen.Sprache.T(woher), bezug, Verhaeltnisname(bezug), LeinwandVorschlag(bezug)) : string.Empty;

    /// <summary>
    /// Die Warnung zur Leinwand: zuerst, ob sie nicht 16:9 ist; sonst, ob sie höher ist als das
    /// Spiel bzw. der Monitor, sodass hochgerechnet wird.
    /// </summary>
    public static string Leinwandwarnung(Bildformat leinwand, Bildformat? bezug, string woher)
    {
        var kollisionFrei = Leinwandwarnung(leinwand);
        Bildformat wert;
        if (kollisionFrei.Length <= 0 && bezug.HasValue && (wert = bezug.Value).Taugt && leinwand.Taugt)
        {
            var f = leinwand.Hoehe / (double)wert.Hoehe;
            return f > 1.01
                ? Sprachen.Sprache.T(woher == "Spiel" ? "⚠ Leinwand {0} ist höher als das Spiel ({1}) — es wird hochgerechnet ×{2}, unscharf. Vorschlag: {3}."
                    : "⚠ Leinwand {0} ist höher als der Monitor ({1}) — es wird hochgerechnet ×{2}, unscharf. Vorschlag: {3}.", leinwand, wert.Hoehe, f.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture), LeinwandVorschlag(wert))
                : string.Empty;
        }
        return kollisionFrei;
    }

    /// <summary>Die Warnung, wenn die Leinwand nicht 16:9 ist, mit einem Vorschlag.</summary>
    public static string Leinwandwarnung(Bildformat leinwand)
        => leinwand.Taugt && !IstSechzehnNeuntel(leinwand)
            ? Sprachen.Sprache.T("⚠ Leinwand {0} ist nicht 16:9 — Overlay und Spiel passen so nicht übereinander. Vorschlag: {1}.", leinwand, LeinwandVorschlag(leinwand))
            : string.Empty;
}

/// <summary>Wie ein Spielbild in seine Zone passt — Ergebnis von <see cref="Breitbild.Einpassen"/>.</summary>
public sealed record Einpassung(double Faktor, double Breite, double Hoehe, double BalkenSeite, double BalkenOben, double SchnittSeite, double SchnittOben);
