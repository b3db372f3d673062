using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

public static class Sendequalitaet
{
    /// <summary>
    /// Die Obergrenze, die Twitch nennt.
    /// </summary>
    public const int TwitchHoechstbitrate = 6000;
    public const int TwitchHoechsteHoehe = 1080;
    public const int AmfVorgabeBitrate = 2500;
    public const int AmfVorgabeCqp = 20;
    public const string AmfVorgabeSteuerung = "CBR";

    public static bool IstAmf(string kodierer) =>
        kodierer.Contains("amf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Der empfohlene Wert für die grösste Stufe — die, die auf jeden Fall nützt, wenn sie reicht.
    /// </summary>
    public static int BitrateVorschlag(Sendeweg weg, Bildformat groesse, int fps, Videocodec codec) =>
        VorgabeFuer(weg, groesse, fps > 0 ? fps : 60, codec).Bis;

    /// <summary>
    /// Der Wert, den die Vorschau belegt, wenn CQP gewählt wird.
    /// </summary>
    public static int CqpVorschlag(Videocodec codec) => codec switch
    {
        Videocodec.Hevc => 22,
        Videocodec.Av1 => 24,
        _ => AmfVorgabeCqp,
    };

    public static string Codecname(Videocodec c) => c switch
    {
        Videocodec.Hevc => "HEVC",
        Videocodec.Av1 => "AV1",
        _ => "H.264",
    };

    public static double Codecfaktor(Videocodec c) => c switch
    {
        Videocodec.Hevc => 0.7,
        Videocodec.Av1 => 0.6,
        _ => 1,
    };

    /// <summary>
    /// Scales bitrate with frame rate: 30 fps gives 1, 60 fps gives 1.5, 15 fps gives 0.5; zero or
    /// negative fps counts as 1.
    /// </summary>
    public static double Fpsfaktor(int fps) =>
        fps > 0 ? (fps > 30 ? 1 + 0.5 * (fps - 30d) / 30 : fps / 30d) : 1;

    // ---------------------------------------------------------------- die Tabelle

    /// <param name="gedeckelt">Bei Twitch auf dessen Obergrenze begrenzen.</param>
    public static Vorgabe VorgabeFuer(Sendeweg weg, Bildformat groesse, int fps,
        Videocodec codec = Videocodec.H264, bool gedeckelt = true)
    {
        // Every service other than Twitch and YouTube Live, including recording, uses the upload
        // table.
        var stuetzen = weg switch
        {
            Sendeweg.Twitch => TwitchStuetzen,
            Sendeweg.YouTubeLive => YouTubeLiveStuetzen,
            _ => UploadStuetzen,
        };
        var (von, mitte) = Interpolieren(stuetzen, groesse);
        var faktor = Fpsfaktor(fps) * Codecfaktor(codec);
        // Rounded after applying the factors, e.g. upload 1080p at 60 fps with HEVC: 8000 × 1.5 ×
        // 0.7 = 8400, rounded to 8500.
        var a = Runden((int)Math.Round(von * faktor));
        var m = Runden((int)Math.Round(mitte * faktor));
        // Befund passes gedeckelt false so the shown recommendation is the uncapped value and can
        // exceed the Twitch limit.
        if (weg == Sendeweg.Twitch && gedeckelt)
        {
            a = Math.Min(a, TwitchHoechstbitrate);
            m = Math.Min(m, TwitchHoechstbitrate);
        }
        // Both values are at least 300 kbit/s, and the middle value is never below the lower one
        // even after rounding or the Twitch cap.
        return new Vorgabe(Math.Max(a, 300), Math.Max(m, Math.Max(a, 300)));
    }

    /// <summary>
    /// Linie durch die Pixelzahl des Formats. Unterhalb der kleinsten Stütze sinkt sie
    /// proportional mit.
    /// </summary>
    static (double Von, double Mitte) Interpolieren((int Pixel, int Von, int Mitte)[] s, Bildformat groesse)
    {
        // A format that does not qualify falls back to the smallest anchor unchanged.
        if (!groesse.Taugt)
        {
            return (s[0].Von, s[0].Mitte);
        }
        // Die Stützen als Pixelzahl eines 16:9-Bildes dieser Höhe.
        var puffer = (double)groesse.Breite * groesse.Hoehe;
        // Each anchor height becomes the pixel count of a 16:9 frame, e.g. 1080 gives 1920 × 1080
        // = 2,073,600.
        var st = s.Select(x => (Pu: x.Pixel / 9d * 16 * x.Pixel, x.Von, x.Mitte)).ToArray();
        if (puffer <= st[0].Pu)
        {
            // Below the smallest anchor both values shrink in proportion to the pixel count, so a
            // tiny format gets a tiny bitrate.
            return (st[0].Von * puffer / st[0].Pu, st[0].Mitte * puffer / st[0].Pu);
        }
        for (var i = 1; i < st.Length; i++)
        {
            if (puffer <= st[i].Pu)
            {
                // Linear position between the two neighbouring anchors: 1600×900 on the upload
                // table lies at t ≈ 0.39 between 720p and 1080p, giving about 6200 kbit/s.
                var t = (puffer - st[i - 1].Pu) / (st[i].Pu - st[i - 1].Pu);
                return (st[i - 1].Von + t * (st[i].Von - st[i - 1].Von),
                    st[i - 1].Mitte + t * (st[i].Mitte - st[i - 1].Mitte));
            }
        }
        // Above the largest anchor the values keep growing in proportion to the pixels; for Twitch
        // that already happens above 1080p.
        var (pu, von, mitte) = st[^1];
        return (von * puffer / pu, mitte * puffer / pu);
    }

    /// <summary>
    /// Auf glatte Werte gerundet: unter 1000 kbit/s auf 100, unter 10 000 auf 500, darüber auf 1000.
    /// </summary>
    static int Runden(int kbit)
    {
        if (kbit < 10000)
        {
            // 749 becomes 700, 1250 becomes 1500 (midpoint rounds to even: 1250/500 = 2.5 → 2, so
            // 1000).
            return kbit < 1000 ? (int)(Math.Round(kbit / 100d) * 100) : (int)(Math.Round(kbit / 500d) * 500);
        }
        return (int)(Math.Round(kbit / 1000d) * 1000);
    }

    /// <summary>
    /// Zum Streamen: die Ausgabe auf die Höchstgrösse des Dienstes bringen, wenn die Leinwand darüber ist,
    /// und dafür die Bitrate rechnen.
    /// </summary>
    public static Qualitaetsvorschlag FuerStream(Bildformat leinwand, int fps, Sendeweg weg,
        Videocodec codec = Videocodec.H264)
    {
        var ausgabe = PassendeAusgabe(leinwand, fps, weg, codec);
        var vorgabe = VorgabeFuer(weg, ausgabe, fps, codec);
        var grund = (weg == Sendeweg.Twitch
                ? Sprache.T("Twitch nimmt höchstens {0} kbit/s und sieht {1}p als Quelle vor. ",
                    TwitchHoechstbitrate, TwitchHoechsteHoehe)
                : Sprache.T("YouTube Live empfiehlt für diese Grösse {0}. ", vorgabe)) +
            (ausgabe != leinwand
                ? Sprache.T("Deshalb geht der Stream auf {0} statt {1} — die Leinwand und damit die Aufnahme bleiben gross. " +
                    "In OBS ist das «Ausgabe neu skalieren» im Streaming-Kodierer, nicht die Ausgabe\u00ADauflösung.", ausgabe, leinwand)
                : Sprache.T("{0} bei {1} Bildern passt dazu.", ausgabe, fps));
        // CBR at the upper recommended value, CQP 0; the two trailing numbers are passed as shown
        // without further meaning here.
        return new Qualitaetsvorschlag(weg, ausgabe, fps, codec, AmfVorgabeSteuerung,
            vorgabe.Bis, 0, 2, grund);
    }

    /// <summary>
    /// Zum Aufzeichnen: die volle Leinwand mit CQP, damit die Datei in Bewegung mehr Bitrate bekommen darf.
    /// </summary>
    public static Qualitaetsvorschlag FuerAufnahme(Bildformat leinwand, int fps, Videocodec codec)
    {
        var cqp = CqpVorschlag(codec);
        var vorgabe = VorgabeFuer(Sendeweg.Aufnahme, leinwand, fps, codec);
        var grund = Sprache.T("YouTube empfiehlt zum Hochladen {0} für {1} bei {2} Bildern (H.264). Mit {3} " +
            "sind es rund {4} für dieselbe Güte. CQP {5} trifft das im Mittel und darf in Bewegung " +
            "darüber gehen — CBR kann das nicht, und genau daher kommen die Blöcke in schnellen Momenten.",
            VorgabeFuer(Sendeweg.Aufnahme, leinwand, fps), leinwand, fps, Codecname(codec), vorgabe, cqp);
        return new Qualitaetsvorschlag(Sendeweg.Aufnahme, leinwand, fps, codec, "CQP", 0, cqp, 4, grund);
    }

    /// <summary>
    /// Die Ausgabegrösse: Eine Aufnahme behält die Leinwand, ein Stream geht höchstens auf 1080p bei
    /// Twitch und 2160p sonst.
    /// </summary>
    /// <param name="weg">Bei der Aufnahme bleibt die Leinwand gross, beim Stream nicht — Twitch gibt nur 1080p vor.</param>
    public static Bildformat PassendeAusgabe(Bildformat leinwand, int fps, Sendeweg weg, Videocodec codec = Videocodec.H264)
    {
        if (!leinwand.Taugt)
        {
            return leinwand;
        }
        if (weg == Sendeweg.Aufnahme)
        {
            return leinwand;
        }
        // Services other than Twitch are limited to 2160p.
        var hoechste = weg == Sendeweg.Twitch ? TwitchHoechsteHoehe : 2160;
        return leinwand.Hoehe <= hoechste
            ? leinwand
            : Ausgabeformat.PassendZu(leinwand, hoechste);
    }

    /// <summary>
    /// Unter der Untergrenze zu wenig, über dem Anderthalbfachen der Obergrenze verschwendet.
    /// </summary>
    public static Guete Bewerten(int bitrate, Vorgabe vorgabe) =>
        bitrate <= 0 || bitrate < vorgabe.Von
            ? Guete.ZuWenig
            : bitrate > vorgabe.Bis * 1.5 ? Guete.Verschwendet : Guete.Passt;

    // ---------------------------------------------------------------- der Text unter dem Feld

    public static string Befund(Sendeweg weg, Bildformat groesse, int fps, int bitrate, string ratensteuerung,
        Videocodec codec = Videocodec.H264)
    {
        var vorgabe = VorgabeFuer(weg, groesse, fps, codec, false);
        var empfehlung = weg switch
        {
            Sendeweg.Twitch => Sprache.T("Twitch empfiehlt"),
            Sendeweg.YouTubeLive => Sprache.T("YouTube Live empfiehlt"),
            _ => Sprache.T("YouTube empfiehlt zum Hochladen"),
        };
        // Share of the middle value in percent; stays 0 if that value is not positive.
        var anteil = vorgabe.Mitte > 0 ? (int)Math.Round(100d * bitrate / vorgabe.Mitte) : 0;
        // Über 1080p hilft bei Twitch keine höhere Bitrate.
        var hinweis = weg == Sendeweg.Twitch && groesse.Hoehe > TwitchHoechsteHoehe
            ? Sprache.T(" Twitch nimmt ohnehin höchstens {0} kbit/s und sieht {1}p vor: " +
                "Bei dieser Bildgrösse geht das nicht auf — hier muss die Ausgabe kleiner werden, nicht die Bitrate grösser.",
                TwitchHoechstbitrate, TwitchHoechsteHoehe)
            : string.Empty;
        return Bewerten(bitrate, vorgabe) switch
        {
            Guete.ZuWenig =>
                Sprache.T("⚠ {0} kbit/s bei {1}@{2} — {3} {4}. Das sind {5} % davon.",
                    bitrate, groesse, fps, empfehlung, vorgabe, anteil) +
                (ratensteuerung.Equals(AmfVorgabeSteuerung, StringComparison.OrdinalIgnoreCase)
                    ? Sprache.T(" Mit CBR kann der Kodierer in Bewegung nicht mehr ausgeben: Genau dort zerfällt das Bild in Blöcke.")
                    : string.Empty) + hinweis,
            Guete.Verschwendet =>
                Sprache.T("{0} kbit/s bei {1}@{2} — mehr als das Anderthalbfache dessen, was {3} ({4}). Das kostet Rechenzeit " +
                    "und bringt kein besseres Bild.", bitrate, groesse, fps, empfehlung, vorgabe),
            _ => Sprache.T("{0} kbit/s bei {1}@{2} — {3} {4}. Passt.", bitrate, groesse, fps, empfehlung, vorgabe) + hinweis,
        };
    }

    static readonly (int Pixel, int Von, int Mitte)[] UploadStuetzen =
    [
        (480, 2500, 4000),
        (720, 5000, 5000),
        (1080, 8000, 8000),
        (1440, 16000, 16000),
        (2160, 35000, 45000),
    ];

    static readonly (int Pixel, int Von, int Mitte)[] YouTubeLiveStuetzen =
    [
        (480, 500, 2000),
        (720, 1500, 4000),
        (1080, 3000, 6000),
        (1440, 6000, 13000),
        (2160, 13000, 34000),
    ];

    static readonly (int Pixel, int Von, int Mitte)[] TwitchStuetzen =
    [
        (480, 1000, 1500),
        (720, 2500, 3000),
        (1080, 3500, 4500),
    ];
}
