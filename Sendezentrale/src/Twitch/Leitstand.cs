using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;

namespace Sendezentrale.Twitch;

/// <summary>
/// Der Leitstand — die Kacheln, die laufend zeigen, was der Stream macht.
///
/// <para>Die Entscheidungen liegen hier, ohne zu wissen, ob Twitch an ist: welche Kachel
/// wann eine Warnfarbe bekommt, wie lange eine Nachricht stehen bleibt, wie die
/// Bitrate aus zwei Zaehlerstaenden wird. Damit laesst sich alles pruefen, ohne
/// einen Sender zu betreiben.</para>
/// </summary>
public static class Leitstand
{
    // --- Stufen ------------------------------------------------------------------------------

    /// <summary>Jede Stufe enthaelt die Kacheln der Stufen darunter — wer normal will,
    /// bekommt auch die Sitzungs-Kacheln dazu. „Eigen“ faehrt frei.</summary>
    public const string Minimal = "minimal";

    /// <summary>
    /// The rank in Rang, not the order of these constants, decides what a level includes.
    /// </summary>
    public const string Normal = "normal";
    public const string Erweitert = "erweitert";
    public const string Eigen = "eigen";

    /// <summary>Rang einer Stufe; hoeher heisst mehr Kacheln. −1 fuer Eigen oder unbekannt.</summary>
    private static int Rang(string stufe) => stufe switch
    {
        Minimal => 0,
        Normal => 1,
        Erweitert => 2,
        _ => -1
    };

    /// <summary>Schaltet die Kacheln der Stufe an und die darueber aus.</summary>
    public static void StufeAnwenden(Einstellungen e)
    {
        // Eigen and any unknown value rank −1. They leave every tile switch as the user set it.
        var rang = Rang(e.LeitstandStufe);
        if (rang < 0) return; // Eigen: nichts anruehren
        foreach (var kachel in Kacheln)
            kachel.Setzen(e, Rang(kachel.Stufe) <= rang);
    }

    /// <summary>Die Stufe, die zur jetzigen Auswahl passt — oder „eigen“, wenn nichts passt.</summary>
    public static string StufeErkennen(Einstellungen e)
    {
        // Runs from smallest to largest, so the first level whose exact tile set matches is
        // returned. A selection that differs from every level by even one tile gives Eigen.
        foreach (var stufe in new[] { Minimal, Normal, Erweitert })
            if (Kacheln.All(k => k.Lesen(e) == (Rang(k.Stufe) <= Rang(stufe))))
                return stufe;
        // Also the result when the selection matches no level.
        return Eigen;
    }

    // --- Anzeige -----------------------------------------------------------------------------

    /// <summary>Was jetzt auf dem Leitstand steht. Die Reihenfolge folgt <see cref="Kacheln"/>;
    /// eine aus kommt dort nicht vor.</summary>
    public static IReadOnlyList<Anzeige> Anzeigen(Einstellungen e, Leitstandwerte w, DateTimeOffset jetzt)
        => Kacheln.Where(k => k.Lesen(e)).Select(k => Kachelanzeige(k, w, jetzt)).ToList();

    /// <summary>
    /// Matches on the tile's Kennung string. A Kennung added to Kacheln without a branch here shows
    /// "—" under its title and never raises an error.
    /// </summary>
    private static Anzeige Kachelanzeige(Kachel k, Leitstandwerte w, DateTimeOffset jetzt) => k.Kennung switch
    {
        "LeitstandSitzung" => new(k.Kennung, w.Beginn is { } b ? Dauer(jetzt - b) : "—", k.Titel),
        "LeitstandZuschauer" => new(k.Kennung, Zahl(w.Zuschauer), k.Titel),
        "LeitstandBitrate" => w.BitrateKbit is { } kbit
            ? new(k.Kennung, (kbit / 1000.0).ToString("0.0", Deutsch) + " Mbit/s", k.Titel,
                w.Live && kbit < 1 ? Ampel.Rot : w.Live && kbit < 2500 ? Ampel.Gelb : Ampel.Ruhig)
            : new(k.Kennung, "—", k.Titel),
        "LeitstandFollower" => new(k.Kennung, Zahl(w.Follower), k.Titel),
        "LeitstandAbos" => new(k.Kennung, Zahl(w.Abos), k.Titel),
        "LeitstandAboPunkte" => new(k.Kennung, Zahl(w.AboPunkte), k.Titel),
        "LeitstandWerbung" => Werbung(k, w, jetzt),
        "LeitstandFrames" => w.VerloreneProzent is { } p
            ? new(k.Kennung, p.ToString("0.0", Deutsch) + " %", k.Titel,
                p >= 5 ? Ampel.Rot : p >= 1 ? Ampel.Gelb : Ampel.Ruhig)
            : new(k.Kennung, "—", k.Titel),
        "LeitstandChatter" => new(k.Kennung, Zahl(w.Chatter), k.Titel),
        "LeitstandAusgabe" => new(k.Kennung, w.Ausgabe is { Length: > 0 } a ? a : "—", k.Titel),
        "LeitstandZiel" => w.ZielZiel is > 0 and { } ziel
            ? new(k.Kennung, Zahl(w.ZielStand) + " / " + Zahl(ziel),
                w.ZielTitel is { Length: > 0 } t ? t : k.Titel)
            : new(k.Kennung, "—", k.Titel),
        "LeitstandHypeTrain" => w.HypeStufe is { } st
            ? new(k.Kennung, Sprachen.Sprache.T("Stufe {0} · {1} %", st, w.HypeProzent ?? 0), k.Titel, Ampel.Gelb)
            : new(k.Kennung, "—", k.Titel),
        _ => new(k.Kennung, "—", k.Titel)
    };

    /// <summary>
    /// Checked in a fixed order: a break now running, then the next scheduled break, then the
    /// pre-roll-free time, then "—". The first one that applies wins.
    /// </summary>
    private static Anzeige Werbung(Kachel k, Leitstandwerte w, DateTimeOffset jetzt)
    {
        // Laeuft eine Werbung, gewinnt die Dauer ihres Endes; sie ist dann die wichtigste Zahl.
        if (w.WerbungLaeuftBis is { } ende && ende > jetzt)
            return new(k.Kennung, Dauer(ende - jetzt), "Werbung läuft", Ampel.Rot);
        if (w.NaechsteWerbung is { } naechste)
        {
            // A time already past counts as zero and turns red, so a due break counts down to 0:00
            // rather than going negative.
            var rest = naechste - jetzt;
            if (rest < TimeSpan.Zero) rest = TimeSpan.Zero;
            // Red at 30 s or less, yellow at 2 min or less. Example: 1:45 left is yellow, 0:30 is
            // red.
            var ampel = rest <= TimeSpan.FromSeconds(30) ? Ampel.Rot
                : rest <= TimeSpan.FromMinutes(2) ? Ampel.Gelb : Ampel.Ruhig;
            // Without a count of possible delays the hint stays empty. Anzeige uses the empty
            // string to mean "no hint".
            var hinweis = w.Verschiebbar is { } n ? Sprachen.Sprache.T("{0}× verschiebbar", n) : string.Empty;
            return new(k.Kennung, Dauer(rest), "bis Werbung", ampel, hinweis);
        }
        // Zero or negative free seconds fall through to "—" instead of showing 0:00.
        if (w.VorrollFreiSekunden is { } frei and > 0)
            return new(k.Kennung, Dauer(TimeSpan.FromSeconds(frei)), "ohne Vorab-Werbung", Ampel.Ruhig);
        return new(k.Kennung, "—", k.Titel);
    }

    // --- Umrechnungen ---------------------------------------------------------------------------

    /// <summary>Schweizer Schreibweise: Dezimalpunkt und Apostroph als Tausendertrenner.</summary>
    private static readonly System.Globalization.CultureInfo Deutsch = System.Globalization.CultureInfo.GetCultureInfo("de-CH");

    /// <summary>„1:23“ oder „1:23:05“ — so zaehlt auch die Werbung herunter, nicht nur die Sitzung.</summary>
    public static string Dauer(TimeSpan t)
    {
        // A negative span, for example a session start later than now, prints as 0:00.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Total hours go in front without a limit. Example: 27 h 4 min 5 s prints as 27:04:05.
        // Under one hour there is no leading zero, as in 9:07.
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>
    /// A null value prints as the dash, which the tiles also use for "no value".
    /// </summary>
    public static string Zahl(int? wert) => wert is { } n ? n.ToString("#,0", Deutsch) : "—";

    /// <summary>Bitrate in kbit/s aus zwei Zaehlerstaenden; null, wenn der Abstand zu klein ist oder
    /// der Zaehler sprang (neue Verbindung faengt wieder bei null an).</summary>
    public static double? Bitrate(long bytesVorher, DateTime vorher, long bytesJetzt, DateTime jetzt)
    {
        var s = (jetzt - vorher).TotalSeconds;
        // Fewer than half a second between readings gives no rate. A counter that went down means
        // a new connection started again from zero, so the difference would be negative.
        if (s < 0.5 || bytesJetzt < bytesVorher) return null;
        // Bytes times 8 gives bits, divided by 1000 gives kbit, divided by the seconds gives the
        // rate. Example: 1,250,000 bytes more over 2 s is 10,000,000 bits, which is 10,000 kbit
        // over 2 s, so 5000 kbit/s.
        return (bytesJetzt - bytesVorher) * 8.0 / 1000.0 / s;
    }

    /// <summary>Verlorene Frames in Prozent — null, solange noch kein Frame zu zaehlen war.</summary>
    public static double? Verloren(int verloren, int gesamt) => gesamt > 0 ? 100.0 * verloren / gesamt : null;

    /// <summary>Die Rechte, die zum Ablesen gebraucht werden, die das Token aber nicht hat.</summary>
    public static IReadOnlyList<string> FehlendeRechte(string erteilt)
    {
        // A null grant counts as no rights. Several spaces in a row add no empty entries. Scope
        // names are compared without regard to case.
        var da = (erteilt ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Returns the translated purpose and not the scope name. The result follows the order of
        // Rechte.
        return Rechte.Where(r => !da.Contains(r.Recht)).Select(r => Sprachen.Sprache.T(r.Wozu)).ToList();
    }

    /// <summary>Hat das Token ein Recht?</summary>
    public static bool HatRecht(string erteilt, string recht)
        => (erteilt ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(recht, StringComparer.OrdinalIgnoreCase);

    /// <summary>Kommt eine Mitteilung dieser Art auf den Schirm?</summary>
    public static bool Gewuenscht(Einstellungen e, Ereignisart art) => art switch
    {
        Ereignisart.Follower => e.MeldungFollower,
        Ereignisart.Abo or Ereignisart.Geschenkabo => e.MeldungAbos,
        Ereignisart.Raid => e.MeldungRaids,
        Ereignisart.Bits => e.MeldungBits,
        Ereignisart.Kanalpunkte => e.MeldungKanalpunkte,
        Ereignisart.HypeTrain => e.MeldungHypeTrain,
        Ereignisart.Werbung => true,
        _ => false
    };

    // --- Vorschlagslisten (sprachlos in den Einstellungen; Anzeige deutsch, Wert Stufenkennung) -------------

    public static IReadOnlyList<Auswahloption> StufenOptionen { get; } = new[]
    {
        new Auswahloption(Minimal, Sprachen.Sprache.T("Minimal — Sitzung, Zuschauer, Bitrate")),
        new Auswahloption(Normal, Sprachen.Sprache.T("Normal — dazu Follower, Abos, Werbung")),
        new Auswahloption(Erweitert, Sprachen.Sprache.T("Erweitert — alles")),
        new Auswahloption(Eigen, Sprachen.Sprache.T("Eigene Auswahl"))
    };

    // --- Kacheln ------------------------------------------------------------------------------

    public sealed record Kachel(string Kennung, string Titel, string Stufe,
        Func<Einstellungen, bool> Lesen, Action<Einstellungen, bool> Setzen);

    /// <summary>
    /// Ruhig and an empty hint are the defaults, so tiles without a warning pass only value and
    /// title.
    /// </summary>
    public sealed record Anzeige(string Kennung, string Wert, string Titel, Ampel Ampel = Ampel.Ruhig,
        string Hinweis = "");

    /// <summary>
    /// The order runs from calm to most urgent.
    /// </summary>
    public enum Ampel { Ruhig, Gelb, Rot }

    /// <summary>
    /// The order of this list is the display order. The Stufe of each tile decides which levels
    /// switch it on. Every Kennung needs a branch in Kachelanzeige.
    /// </summary>
    public static IReadOnlyList<Kachel> Kacheln { get; } = new[]
    {
        new Kachel("LeitstandSitzung", "Sitzung", Minimal, e => e.LeitstandSitzung, (e, v) => e.LeitstandSitzung = v),
        new Kachel("LeitstandZuschauer", "Zuschauer", Minimal, e => e.LeitstandZuschauer, (e, v) => e.LeitstandZuschauer = v),
        new Kachel("LeitstandBitrate", "Bitrate", Minimal, e => e.LeitstandBitrate, (e, v) => e.LeitstandBitrate = v),
        new Kachel("LeitstandFollower", "Follower", Normal, e => e.LeitstandFollower, (e, v) => e.LeitstandFollower = v),
        new Kachel("LeitstandAbos", "Abonnenten", Normal, e => e.LeitstandAbos, (e, v) => e.LeitstandAbos = v),
        new Kachel("LeitstandWerbung", "Werbung", Normal, e => e.LeitstandWerbung, (e, v) => e.LeitstandWerbung = v),
        new Kachel("LeitstandAboPunkte", "Abo-Punkte", Erweitert, e => e.LeitstandAboPunkte, (e, v) => e.LeitstandAboPunkte = v),
        new Kachel("LeitstandFrames", "Frames verloren", Erweitert, e => e.LeitstandFrames, (e, v) => e.LeitstandFrames = v),
        new Kachel("LeitstandChatter", "im Chat", Erweitert, e => e.LeitstandChatter, (e, v) => e.LeitstandChatter = v),
        new Kachel("LeitstandAusgabe", "Ausgabe", Erweitert, e => e.LeitstandAusgabe, (e, v) => e.LeitstandAusgabe = v),
        new Kachel("LeitstandZiel", "Ziel", Erweitert, e => e.LeitstandZiel, (e, v) => e.LeitstandZiel = v),
        new Kachel("LeitstandHypeTrain", "Hype-Train", Erweitert, e => e.LeitstandHypeTrain, (e, v) => e.LeitstandHypeTrain = v)
    };

    /// <summary>Rechte, die zum Ablesen gebraucht werden — mit dem, wozu sie da sind. Der
    /// deutsche Satz ist die Sprachdatei-Fassung eines Satzes: er steht hier nicht doppelt.</summary>
    public static readonly (string Recht, string Wozu)[] Rechte =
    {
        ("moderator:read:followers", "Follower"),
        ("channel:read:subscriptions", "Abos"),
        ("bits:read", "Bits"),
        ("channel:read:redemptions", "Kanalpunkte"),
        ("channel:read:hype_train", "Hype-Train"),
        ("channel:read:ads", "Werbeplan"),
        ("channel:manage:ads", "Werbung verschieben"),
        ("channel:edit:commercial", "Werbung starten"),
        ("clips:edit", "Clips"),
        ("moderator:read:chatters", "Leute im Chat"),
        ("channel:read:goals", "Ziele"),
        ("user:edit:broadcast", "Stream-Marker"),
        ("channel:manage:raids", "Raid zum Partner"),
        ("user:write:chat", "Nachrichten im Chat"),
        ("channel:manage:guest_star", "Stream Together einladen")
    };

    /// <summary>
    /// The value is the number of seconds as a string, and only the label is translated.
    /// </summary>
    public static IReadOnlyList<Auswahloption> MeldungsdauerOptionen { get; } = new[]
    {
        new Auswahloption("5", Sprachen.Sprache.T("5 Sekunden")),
        new Auswahloption("8", Sprachen.Sprache.T("8 Sekunden")),
        new Auswahloption("15", Sprachen.Sprache.T("15 Sekunden")),
        new Auswahloption("30", Sprachen.Sprache.T("30 Sekunden"))
    };
}
