namespace Sendezentrale.Erkennung;

/// <summary>Was eine Anfrage zeitlich und in Tokeln kostet.</summary>
public sealed record Kiplan(Kiwunsch Wunsch, int Anfragen, int Bilder,
    int BildbreiteTotal, int BildhoeheTotal, int TokenJeBild, long Bildtokens,
    int AnweisungToken, int AntwortToken, Modellpreis? Preis)
{
    public const double AbstandVorgabe = 2, AbstandMin = 1, AbstandMax = 3;
    public const int UmkreisVorgabe = 2, UmkreisMin = 1, UmkreisMax = 5;
    public const double ChfVorgabe = 0.8;
    public static readonly DateOnly ChfVorgabeStand = new DateOnly(2026, 9, 28);
    /// <summary>Die Breite, in der das Bild ankommt (feste Vorgabe).</summary>
    public const int Sendebreite = 1280;
    /// <summary>Die engste Kante des Ausschnitts, in der er ankommt.</summary>
    public const int Ausschnittkante = 768;
    /// <summary>Geschätzt, wie lange eine Bildanfrage braucht.</summary>
    public const double SekundenJeAnfrage = 4;

    /// <summary>Geschätzt, wie lange eine Bildanfrage bei OpenAI braucht.</summary>
    public const double SekundenJeAnfrageOpenAi = 12;

    /// <summary>
    /// Each request resends the instruction text, so its tokens count once per request on top of
    /// the image tokens; the long cast keeps large request counts from overflowing int.
    /// </summary>
    public long Eingabetoken => Bildtokens + (long)Anfragen * AnweisungToken;
    public long Ausgabetoken => (long)Anfragen * AntwortToken;

    /// <summary>Kostenlos nur, solange der Tarif es verspricht — nicht jeder
    /// Schlüssel ist Gratistarif.</summary>
    public decimal? KostenUsd => Wunsch.Kosten == Kikosten.Preisliste
        ? Preis == null ? (decimal?)null : Wunsch.Kostenlos ? 0
            : Math.Round(Eingabetoken * Preis.Eingabe / 1_000_000m
                       + Ausgabetoken * Preis.Ausgabe / 1_000_000m, 4)
        : 0;

    /// <summary>
    /// Stays null exactly when the USD cost is unknown, so an unpriced model never shows a franc
    /// amount.
    /// </summary>
    public decimal? KostenChf => KostenUsd is { } usd ? Math.Round(usd * (decimal)Wunsch.ChfJeUsd, 4) : null;

    /// <summary>Was vom Tageslimit noch offen ist.</summary>
    public int? HeuteNoch => Wunsch.Tageslimit == null ? null
        : Math.Max(0, (int)Wunsch.Tageslimit - Wunsch.HeuteGestellt);

    /// <summary>Ob dieser Durchgang noch ins Tageslimit passt.</summary>
    public bool? ReichtHeute => HeuteNoch is { } offen ? offen >= Anfragen : null;

    /// <summary>Bis zu welcher Filmsekunde der Durchlauf mit den heute noch offenen
    /// Anfragen kommt — null, wenn er noch vor dem Tageslimit endet.</summary>
    public double? HeuteBisSekunde => Wunsch.Weg == Kiweg.Total && HeuteNoch is { } offen && offen < Anfragen
        ? Math.Min(Wunsch.Dauer, Wunsch.AbSekunde + offen * Wunsch.Abstand) : null;

    /// <summary>Wann der Anbieter die Tageslimits zurücksetzt — fremde Sache.</summary>
    public DateTime WeiterAb =>
        Kiwahl.NaechsterNeubeginn(Wunsch.Anbieter, Wunsch.JetztUtc).ToLocalTime();

    /// <summary>Wie lange die gewählte Menge an Anfragen braucht.</summary>
    public TimeSpan Dauer => TimeSpan.FromSeconds(Anfragen * JeAnfrage);

    /// <summary>Die Zeit, die eine Anfrage vorsieht — je nach Anbieter.</summary>
    public double JeAnfrage => Wunsch.Anbieter == "openai" ? SekundenJeAnfrageOpenAi : SekundenJeAnfrage;

    /// <summary>Rechnet den Plan für einen Wunsch.</summary>
    public static Kiplan Rechnen(Kiwunsch w)
    {
        // Clamped before anything else, and written back into the wish, so the plan and all later
        // reads see the same spacing and radius.
        var abstand = Math.Clamp(w.Abstand, AbstandMin, AbstandMax);
        var umkreis = Math.Clamp(w.Umkreis, UmkreisMin, UmkreisMax);
        w = w with { Abstand = abstand, Umkreis = umkreis };

        var (breite, hoehe) = Sendegroesse(w.Videobreite, w.Videohoehe);
        var anweisung = Texttoken.Schaetzen(w.Anweisung);
        // 256 matches Texttoken.AntwortHoechstens; the other tier budgets 8000 answer tokens.
        var antwort = w.Kosten == Kikosten.Preisliste ? 256 : 8000;
        var preis = w.Kosten == Kikosten.Preisliste ? Kipreise.Fuer(w.Modell) : null;

        if (w.Weg == Kiweg.Total)
        {
            // Erst ab der Stelle, die der Wunsch zulässt.
            var st = Bildstellen(w.Dauer, abstand, w.AbSekunde).Count;
            var ein = Bildtoken.Rechnen(breite, hoehe);
            // Total sends one image per request, so requests and images share the count st.
            return new Kiplan(w, st, st, breite, hoehe, ein, (long)st * ein, anweisung, antwort, preis);
        }

        if (w.Weg == Kiweg.Gefuehrt)
        {
            // Der Plan zählt die Bildfenster der Stellen ab der angegebenen Stelle,
            // jeweils mit ihrem wirklichen Zuschnitt.
            long bild = 0;
            var bildzahl = 0;
            // A negative AbStelle is treated as 0, and an AbStelle past the end leaves zero
            // requests.
            var stellen = w.Stellen.Skip(Math.Max(0, w.AbStelle)).ToList();
            foreach (var st in stellen)
            {
                var stellung = Umkreisstellen(st.Sekunde, umkreis, w.Dauer);
                var (bw, bh) = Ausschnittgroesse(st.Bereich, w.Videobreite, w.Videohoehe);
                bildzahl += stellung.Count;
                bild += (long)stellung.Count * Bildtoken.Rechnen(bw, bh);
            }
            // Average tokens per image, rounded up; for example 3 windows totalling 1000 tokens
            // give 334. Zero images give 0 instead of dividing by zero.
            var rahmen = bildzahl > 0 ? (int)Math.Ceiling((double)bild / bildzahl) : 0;
            return new Kiplan(w, stellen.Count, bildzahl, 0, 0, rahmen, bild, anweisung, antwort, preis);
        }

        // Any other path plans nothing but keeps the price, so a rate can still be shown.
        return new Kiplan(w, 0, 0, 0, 0, 0, 0, 0, 0, preis);
    }

    /// <summary>Auf welchen Sekunden [0, dauer) der Kasten hinsieht: 0, abstand,
    /// 2·abstand … unter der Laufzeit. <paramref name="ab"/> beginnt beim ersten Bild
    /// dahinter (aufgerundet) und rechnet so schon, welche Anfragen beim nächsten Start
    /// noch anstehen.</summary>
    public static IReadOnlyList<double> Bildstellen(double dauer, double abstand, double ab = 0)
    {
        var stellen = new List<double>();
        if (dauer <= 0 || abstand <= 0) return stellen;
        // Rounding ab/abstand to six places stops float noise such as 2.0000001 from skipping a
        // step. Adding to s is rounded to thousandths so the sum does not drift, and the 0.001
        // margin leaves out a point that lands right on the end.
        for (var s = Math.Max(0, Math.Ceiling(Math.Round(ab / abstand, 6)) * abstand);
             s < dauer - 0.001; s = Math.Round(s + abstand, 3))
            stellen.Add(s);
        return stellen;
    }

    /// <summary>Die kommende Bildstelle ab der Sekunde <paramref name="ab"/> — oder null,
    /// wenn der Lauf vorbei ist.</summary>
    public static double? NaechsteBildstelle(double dauer, double abstand, double ab)
    {
        if (dauer <= 0 || abstand <= 0) return null;
        // Uses the same start formula as Bildstellen, so this returns that list's first entry, or
        // null when the list would be empty.
        var s = Math.Max(0, Math.Ceiling(Math.Round(ab / abstand, 6)) * abstand);
        return s < dauer - 0.001 ? Math.Round(s, 3) : null;
    }

    /// <summary>Die Nachbarschaft einer Stelle: <paramref name="umkreis"/> Sekunden vor,
    /// die Stelle selbst und <paramref name="umkreis"/> dahinter, auf Hundertsteln —
    /// höchstens <paramref name="umkreis"/>·2+1 nahe beieinanderliegende Bildfenster.</summary>
    public static IReadOnlyList<double> Umkreisstellen(double sekunde, int umkreis, double dauer)
    {
        var stellung = new List<double>();
        for (var d = -umkreis; d <= umkreis; d++)
        {
            var s = Math.Round(sekunde + d, 2);
            // Near the start, windows before second 0 are dropped, so fewer than 2·umkreis+1 can
            // come back.
            if (s < 0) continue;
            // Zu nah am Schluss liegt kein Bild mehr.
            if (dauer > 0 && s > dauer - 0.05) continue;
            stellung.Add(s);
        }
        return stellung;
    }

    /// <summary>Die Größe des gesendeten Bilds — eine feste Vorgabe, keine Wahl.</summary>
    public static (int Breite, int Hoehe) Sendegroesse(int breite, int hoehe)
    {
        // An unknown size counts as 1920×1080, which gives 1280×720.
        if (breite <= 0 || hoehe <= 0) { breite = 1920; hoehe = 1080; }
        if (breite <= Sendebreite) return (breite, hoehe);
        var h = (int)Math.Round(1.0 * Sendebreite * hoehe / breite);
        // The height is kept even. Example: 1366×768 scales to 720 (719.6 rounded), already even.
        return (Sendebreite, h - h % 2);
    }

    /// <summary>Die Maße des zugeschnittenen Bildes, in dem es bei höchstens
    /// <see cref="Ausschnittkante"/> an der längsten Kante ankommt — ein senkrechter
    /// Zuschnitt bleibt hoch, ein waagerechter bleibt breit.</summary>
    public static (int Breite, int Hoehe) Ausschnittgroesse(Highlights.Filmabtastung.Feedzone bereich, int videobreite, int videohoehe)
    {
        // Bereich is a share of the frame, multiplied by the video size. A zero video size counts
        // as 1, and each edge is at least 2 px.
        var breite = Math.Max(2, (int)Math.Round(bereich.Breite * Math.Max(1, videobreite)));
        var hoehe = Math.Max(2, (int)Math.Round(bereich.Hoehe * Math.Max(1, videohoehe)));
        // This only ever scales down (factor at most 1), so the longer edge ends at 768.
        var skalierung = Math.Min(1, 1.0 * Ausschnittkante / Math.Max(breite, hoehe));
        return (Math.Max(2, (int)Math.Round(breite * skalierung)), Math.Max(2, (int)Math.Round(hoehe * skalierung)));
    }

    /// <summary>Ein Betrag mit Währung, zum Anzeigen.</summary>
    public static string Geld(decimal betrag, string waehrung)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Amounts under 1 keep four decimals so cent fractions stay visible; the invariant culture
        // always uses a dot.
        return (betrag < 1 ? betrag.ToString("0.0000", inv) : betrag.ToString("0.00", inv)) + " " + waehrung;
    }
}
