using System.Globalization;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>Der Plan der <b>Sendequalität</b>: welche Bilder und welcher Ton gestreamt
/// und welche aufgenommen werden.</summary>
public sealed class Qualitaetswahl
{
    public string Leinwand { get; set; } = string.Empty;
    public string Ziel { get; set; } = Qualitaetsplan.Twitch;
    public Ausgabewahl Stream { get; set; } = new();
    /// <summary>
    /// Recording defaults differ from streaming: constant quality 20, a keyframe every 4 seconds
    /// and 320 kbit/s audio.
    /// </summary>
    public Ausgabewahl Aufnahme { get; set; } = new() { Steuerung = "CQP", Cqp = 20, Schluesselbild = 4, Tonbitrate = 320 };
    public string Format { get; set; } = "hybrid_mp4";

    /// <summary>Ob die Aufnahme je Quelle eigene Spuren schreibt.</summary>
    public bool SpurenJeQuelle { get; set; }

    /// <summary>Ob die Wahl festgelegt ist — oder noch die <em>Voreinstellung</em>.</summary>
    public bool Festgelegt { get; set; }

    /// <summary>
    /// Stream and Aufnahme are copied as well, so editing the copy's outputs leaves the original
    /// untouched.
    /// </summary>
    public Qualitaetswahl Kopie() => new()
    {
        Leinwand = Leinwand,
        Ziel = Ziel,
        Stream = Stream.Kopie(),
        Aufnahme = Aufnahme.Kopie(),
        Format = Format,
        SpurenJeQuelle = SpurenJeQuelle,
        Festgelegt = Festgelegt,
    };

    /// <summary>Der Sendeweg zum Ziel.</summary>
    public Sendeweg Sendeweg => Qualitaetsplan.Weg(this.Ziel);
}

/// <summary>Eine <b>Ausgabe</b>, wie der OBS sie kennt: Kodierer, Ratensteuerung,
/// Schlüsselbild, Vorgabe, ausgegebene Bildgröße (leer = die Leinwand), Tonbitrate.</summary>
public sealed class Ausgabewahl
{
    /// <summary>Die Codec-Kennung, etwa <c>h264</c>.</summary>
    public string Codec { get; set; } = "h264";

    /// <summary>CBR, VBR oder CQP.</summary>
    public string Steuerung { get; set; } = "CBR";

    public int Bitrate { get; set; }

    public int Cqp { get; set; }

    public int Schluesselbild { get; set; } = 2;

    public string Vorgabe { get; set; } = "quality";

    public string Groesse { get; set; } = string.Empty;

    public int Tonbitrate { get; set; } = 160;

    /// <summary>
    /// Every field is a string or an int, so a memberwise copy is enough here.
    /// </summary>
    public Ausgabewahl Kopie() => (Ausgabewahl)MemberwiseClone();

    /// <summary>Wie die Ausgabe bei dieser Leinwand aussieht — eine <b>leere Größe</b>
    /// heißt dasselbe wie die Leinwand.</summary>
    public Bildformat GroesseBei(Bildformat leinwand) => Bildformat.Lesen(this.Groesse) ?? leinwand;

    /// <summary>Der Codec zur Kennung.</summary>
    public Videocodec Videocodec => Bildguetewahl.AusKennung(this.Codec);

    public bool IstCqp => this.Steuerung.Equals("CQP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Ausgabe in einer Zeile.</summary>
    public string Kurz(Bildformat leinwand)
    {
        string steuerung = this.IstCqp ? $"CQP {this.Cqp}" : $"{this.Steuerung} {this.Bitrate}";
        return Sprache.T("{0} · {1} · {2} · Ton {3}",
            GroesseBei(leinwand), Sendequalitaet.Codecname(this.Videocodec), steuerung, this.Tonbitrate);
    }
}

/// <summary>Der Plan der Sendequalität — reine Rechnung, kein OBS.</summary>
public static class Qualitaetsplan
{
    public static readonly string[] Ziele = { Twitch, YouTubeLive };

    public const string Twitch = "Twitch";

    public const string YouTubeLive = "YouTube Live";

    /// <summary>Der Sendeweg zum Ziel.</summary>
    public static Sendeweg Weg(string ziel) =>
        ziel.Contains("YouTube", StringComparison.OrdinalIgnoreCase)
            ? Sendeweg.YouTubeLive
            : Sendeweg.Twitch;

    /// <summary>Der Ton-<b>Vorschlag</b> zum Sendeweg in kbit/s.</summary>
    public static int Tonvorschlag(Sendeweg weg) => weg switch
    {
        Sendeweg.YouTubeLive => 128,
        Sendeweg.Aufnahme => 320,
        _ => 160,
    };

    /// <summary>Die wählbaren Bildgrößen: die Leinwand voran, darunter die kleineren
    /// Stufen; was nicht unter der Leinwand liegt, scheidet aus.</summary>
    public static IReadOnlyList<Bildformat> Groessen(Bildformat leinwand)
    {
        var reihe = new List<Bildformat> { leinwand };
        // A canvas that fails Taugt gets no smaller steps, only itself.
        if (!leinwand.Taugt)
        {
            return reihe;
        }
        foreach (int hoehe in new[] { 2160, 1440, 1080, 900, 720 })
        {
            // Heights at or above the canvas are skipped; for a 1080 canvas, 900 and 720 remain
            // after it.
            if (hoehe >= leinwand.Hoehe)
            {
                continue;
            }
            Bildformat f = Ausgabeformat.PassendZu(leinwand, hoehe);
            // Two heights can give the same format, and a step may equal the canvas, so duplicates
            // are kept out.
            if (!reihe.Contains(f))
            {
                reihe.Add(f);
            }
        }
        return reihe;
    }

    /// <summary>Der <b>Vorschlag</b> zu Leinwand und Ziel — Stream in H.264, Aufnahme im
    /// gewählten Codec.</summary>
    public static Qualitaetswahl Vorschlag(Bildformat leinwand, int fps, string ziel,
        Videocodec aufnahmecodec, Qualitaetswahl? bisher = null)
    {
        var weg = Weg(ziel);
        Qualitaetsvorschlag stream = Sendequalitaet.FuerStream(leinwand, fps, weg, Videocodec.H264);
        Qualitaetsvorschlag aufnahme = Sendequalitaet.FuerAufnahme(leinwand, fps, aufnahmecodec);
        return new Qualitaetswahl
        {
            Leinwand = bisher?.Leinwand ?? string.Empty,
            Ziel = weg == Sendeweg.YouTubeLive ? YouTubeLive : Twitch,
            Stream = Aus(stream, leinwand, Tonvorschlag(weg)),
            Aufnahme = Aus(aufnahme, leinwand, Tonvorschlag(Sendeweg.Aufnahme)),
            Format = bisher?.Format ?? "hybrid_mp4",
            SpurenJeQuelle = bisher?.SpurenJeQuelle ?? false,
            Festgelegt = bisher?.Festgelegt ?? false,
        };
    }

    /// <summary>Die <b>Stream-Stufe</b> zu einem Sendeweg: aus der gewählten Ausgabe
    /// bleiben der Codec (außer auf Twitch) und die Vorgabe; ohne Bildfrequenz gilt 60.</summary>
    public static Ausgabewahl StreamFuer(Sendeweg weg, Ausgabewahl gewaehlt, Bildformat leinwand, int fps)
    {
        // Auf Twitch immer H.264.
        Videocodec codec = weg == Sendeweg.Twitch ? Videocodec.H264 : gewaehlt.Videocodec;
        // A frame rate of zero or below is treated as 60.
        Qualitaetsvorschlag stufe = Sendequalitaet.FuerStream(leinwand, fps > 0 ? fps : 60, weg, codec);
        var aus = Aus(stufe, leinwand, Tonvorschlag(weg));
        // A blank preset keeps "quality" from Aus.
        if (gewaehlt.Vorgabe.Trim().Length > 0)
        {
            aus.Vorgabe = gewaehlt.Vorgabe.Trim();
        }
        return aus;
    }

    /// <summary>Eine Stufe in ein <see cref="Ausgabewahl"/>. Bei CQP steht die Bitrate
    /// auf 0, sonst der CQP-Wert; eine Größe <b>gleich der Leinwand</b> steht als Leer —
    /// nach OBS-Art.</summary>
    public static Ausgabewahl Aus(Qualitaetsvorschlag v, Bildformat leinwand, int tonbitrate) => new()
    {
        Codec = Bildguetewahl.Kennung(v.Codec),
        Steuerung = v.Ratensteuerung,
        Bitrate = v.Ratensteuerung == "CQP" ? 0 : v.Bitrate,
        Cqp = v.Ratensteuerung == "CQP" ? v.Cqp : 0,
        Schluesselbild = v.KeyframeSekunden,
        Vorgabe = "quality",
        Groesse = v.Groesse == leinwand ? string.Empty : Text(v.Groesse),
        Tonbitrate = tonbitrate,
    };

    /// <summary>Der Stand des OBS als Plan.</summary>
    public static Qualitaetswahl AusObs(Obsqualitaetsstand s, string ziel)
    {
        // A blank rate control is read as CBR, and the rest is uppercased so "cqp" compares equal
        // to "CQP".
        string Steuerung(string f) => f.Trim().Length != 0 ? f.Trim().ToUpperInvariant() : "CBR";
        int Bitrate(string steuerung, int wert) => Steuerung(steuerung) == "CQP" ? 0 : Math.Max(wert, 0);
        int Cqp(string steuerung, int wert)
        {
            string k = Steuerung(steuerung);
            // Any mode other than CBR or VBR keeps the CQP value, so an unknown mode still carries
            // it.
            return k is "CBR" or "VBR" ? 0 : Math.Max(wert, 0);
        }
        // A preset outside Vorgaben, or empty, becomes "quality".
        string Vorgabe(string j) => Vorgaben.Any(x => x.Wert.Equals(j, StringComparison.OrdinalIgnoreCase))
            ? j.ToLowerInvariant()
            : "quality";

        // An unusable output size falls back to the canvas, and that is again the default for each
        // output's own size.
        Bildformat ausgabe = s.Ausgabe.Taugt ? s.Ausgabe : s.Leinwand;
        var wahl = new Qualitaetswahl
        {
            Leinwand = s.Leinwand.Taugt ? Text(s.Leinwand) : string.Empty,
            Ziel = Weg(ziel) == Sendeweg.YouTubeLive ? YouTubeLive : Twitch,
            Stream = new Ausgabewahl
            {
                Codec = CodecAusKodierer(s.StreamKodierer),
                Steuerung = Steuerung(s.StreamRatensteuerung),
                Bitrate = Bitrate(s.StreamRatensteuerung, s.StreamBitrate),
                Cqp = Cqp(s.StreamRatensteuerung, s.StreamCqp),
                Schluesselbild = s.StreamSchluesselbild > 0 ? s.StreamSchluesselbild : 2,
                Vorgabe = Vorgabe(s.StreamVorgabe),
                Groesse = s.StreamAusgabe.GetValueOrDefault(ausgabe) is var a && a != s.Leinwand ? Text(a) : string.Empty,
                Tonbitrate = s.StreamTonbitrate > 0 ? s.StreamTonbitrate : 160,
            },
            Aufnahme = new Ausgabewahl
            {
                Codec = CodecAusKodierer(s.AufnahmeKodierer),
                Steuerung = Steuerung(s.AufnahmeRatensteuerung),
                Bitrate = Bitrate(s.AufnahmeRatensteuerung, s.AufnahmeBitrate),
                Cqp = Cqp(s.AufnahmeRatensteuerung, s.AufnahmeCqp),
                Schluesselbild = s.AufnahmeSchluesselbild > 0 ? s.AufnahmeSchluesselbild : 4,
                Vorgabe = Vorgabe(s.AufnahmeVorgabe),
                Groesse = s.AufnahmeAusgabe.GetValueOrDefault(ausgabe) is var b && b != s.Leinwand ? Text(b) : string.Empty,
                Tonbitrate = s.AufnahmeTonbitrate > 0 ? s.AufnahmeTonbitrate : 160,
            },
            Format = s.Aufnahmeformat.Length > 0 ? s.Aufnahmeformat : "hybrid_mp4",
            SpurenJeQuelle = s.SpurenJeQuelle,
        };
        // A plan read from OBS always counts as fixed.
        wahl.Festgelegt = true;
        return wahl;
    }

    /// <summary>Wo der OBS vom Plan abweicht, mit dem Ist- und dem Sollwert.</summary>
    public static IReadOnlyList<string> Abweichungen(Qualitaetswahl soll, Obsqualitaetsstand ist)
    {
        // Im Modus «Einfach» sind Stream und Aufnahme nicht getrennt einstellbar — der
        // Vergleich wäre eine Scheingenauigkeit.
        if (!ist.Erweitert)
        {
            return new[] { Sprache.T("Ausgabemodus «Einfach» — Stream und Aufnahme sind nicht getrennt eingestellt") };
        }
        // The actual state is first turned into a plan, so defaults and casing match before
        // comparing.
        Qualitaetswahl wie = AusObs(ist, soll.Ziel);
        var liste = new List<string>();

        void Vergleichen(string wer, Ausgabewahl s, Ausgabewahl o)
        {
            if (s.Videocodec != o.Videocodec)
            {
                liste.Add(Sprache.T("{0} {1} statt {2}", wer, Sendequalitaet.Codecname(o.Videocodec), Sendequalitaet.Codecname(s.Videocodec)));
            }
            // When the rate control differs, its value is not compared as well, because CQP value
            // and bitrate would mean different things.
            if (!string.Equals(s.Steuerung, o.Steuerung, StringComparison.OrdinalIgnoreCase))
            {
                liste.Add(Sprache.T("{0} {1} statt {2}", wer, o.Steuerung, s.Steuerung.ToUpperInvariant()));
            }
            else if (s.IstCqp && s.Cqp != o.Cqp)
            {
                liste.Add(Sprache.T("{0} CQP {1} statt {2}", wer, o.Cqp, s.Cqp));
            }
            else if (!s.IstCqp && s.Bitrate != o.Bitrate)
            {
                liste.Add(Sprache.T("{0} {1} statt {2} kbit/s", wer, o.Bitrate, s.Bitrate));
            }
            if (s.Tonbitrate != o.Tonbitrate)
            {
                liste.Add(Sprache.T("{0} Ton {1} statt {2} kbit/s", wer, o.Tonbitrate, s.Tonbitrate));
            }
        }
        Vergleichen("Stream", soll.Stream, wie.Stream);
        Vergleichen(Sprache.T("Aufnahme"), soll.Aufnahme, wie.Aufnahme);
        return liste;
    }

    /// <summary>Welche Einstellungen des OBS vom Plan abweichen — Ausgabemodus, Leinwand,
    /// je Ausgabe Größe, Kodierer, Steuerung, Güte oder Bitrate, Schlüsselbild, Vorgabe
    /// und Ton, dazu Aufnahmeformat und Spuren je Quelle.</summary>
    public static IReadOnlyList<string> Abweichende(Qualitaetswahl soll, Bildformat leinwandSoll, Obsqualitaetsstand ist)
    {
        var liste = new List<string>();
        void Vergleichen(string wer, Ausgabewahl s, Ausgabewahl o)
        {
            // Each side resolves an empty size against its own canvas: the plan's target canvas or
            // the canvas OBS has now.
            if (s.GroesseBei(leinwandSoll) != o.GroesseBei(ist.Leinwand))
            {
                liste.Add(Sprache.T("{0} Grösse", wer));
            }
            if (s.Videocodec != o.Videocodec)
            {
                liste.Add(Sprache.T("{0} Kodierer", wer));
            }
            if (!string.Equals(s.Steuerung, o.Steuerung, StringComparison.OrdinalIgnoreCase))
            {
                liste.Add(Sprache.T("{0} Steuerung", wer));
            }
            else if (s.IstCqp ? s.Cqp != o.Cqp : s.Bitrate != o.Bitrate)
            {
                liste.Add(Sprache.T(s.IstCqp ? "{0} Güte" : "{0} Bitrate", wer));
            }
            if (s.Schluesselbild != o.Schluesselbild)
            {
                liste.Add(Sprache.T("{0} Schlüsselbild", wer));
            }
            if (!string.Equals(s.Vorgabe, o.Vorgabe, StringComparison.OrdinalIgnoreCase))
            {
                liste.Add(Sprache.T("{0} Vorgabe", wer));
            }
            if (s.Tonbitrate != o.Tonbitrate)
            {
                liste.Add(Sprache.T("{0} Ton", wer));
            }
        }
        // Unlike Abweichungen, simple mode here is one entry among others, and the comparison
        // still runs.
        if (!ist.Erweitert)
        {
            liste.Add(Sprache.T("Ausgabemodus «Einfach»"));
        }
        if (ist.Leinwand != leinwandSoll)
        {
            liste.Add(Sprache.T("Leinwand"));
        }
        Qualitaetswahl wie = AusObs(ist, soll.Ziel);
        Vergleichen("Stream", soll.Stream, wie.Stream);
        Vergleichen(Sprache.T("Aufnahme"), soll.Aufnahme, wie.Aufnahme);
        if (!string.Equals(soll.Format, wie.Format, StringComparison.OrdinalIgnoreCase))
        {
            liste.Add(Sprache.T("Aufnahme Format"));
        }
        if (soll.SpurenJeQuelle != wie.SpurenJeQuelle)
        {
            liste.Add(Sprache.T("Spuren je Quelle"));
        }
        return liste;
    }

    /// <summary>Das Format, so wie es der OBS schreibt — <c>1920x1080</c>, ohne Beistrich.</summary>
    public static string Text(Bildformat f) => string.Create(CultureInfo.InvariantCulture, $"{f.Breite}x{f.Hoehe}");

    /// <summary>Die Codec-Kennung zum Namen eines Kodierers (AV1, HEVC/H.265, sonst H.264).</summary>
    internal static string CodecAusKodierer(string kodierer)
    {
        // AV1 is checked first, and anything matching neither AV1 nor HEVC/H265 counts as H.264.
        if (kodierer.Contains("av1", StringComparison.OrdinalIgnoreCase))
        {
            return Bildguetewahl.Kennung(Videocodec.Av1);
        }
        if (kodierer.Contains("hevc", StringComparison.OrdinalIgnoreCase) || kodierer.Contains("h265", StringComparison.OrdinalIgnoreCase))
        {
            return Bildguetewahl.Kennung(Videocodec.Hevc);
        }
        return Bildguetewahl.Kennung(Videocodec.H264);
    }

    /// <summary>Die wählbaren Tonbitraten in kbit/s.</summary>
    public static readonly int[] Tonbitraten = { 96, 128, 160, 192, 256, 320 };

    public static readonly int[] Cqpstufen = { 16, 18, 20, 22, 24, 26, 28 };

    /// <summary>Die Aufnahmeformate: der Wert des OBS und sein Anzeigename.</summary>
    public static readonly (string Wert, string Bedeutung)[] Formate =
    {
        ("hybrid_mp4", "Hybrid-MP4"),
        ("mkv", "MKV"),
        ("mp4", "MP4"),
    };

    public static readonly (string Wert, string Bedeutung)[] Vorgaben =
    {
        ("quality", "Qualität"),
        ("balanced", "Ausgewogen"),
        ("speed", "Schnell"),
    };
}
