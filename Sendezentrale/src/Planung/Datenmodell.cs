using System.Linq;
using System.Text.Json.Serialization;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Planung;

/// <summary>
///     Alles, was <b>voraus</b> geplant wird: die Wochenpläne, die Serien, die Events,
///     Pausen und die allgemeinen Regeln.
/// </summary>
public sealed class Planungsdaten
{
    /// <summary>Dateiformat (für spätere Anpassungen mitgeführt).</summary>
    public int Fassung { get; set; } = 1;

    /// <summary>Einstellungen des Wochenplans.</summary>
    public Planungsregeln Regeln { get; set; } = new();

    public List<Wochenplan> Wochenplaene { get; set; } = new();

    /// <summary>Serien über mehrere Laufnächte.</summary>
    public List<Serie> Serien { get; set; } = new();

    /// <summary>Events über mehrere Tage.</summary>
    public List<Planevent> Events { get; set; } = new();

    /// <summary>Pausen, in denen nicht gestreamt wird.</summary>
    public List<Pause> Pausen { get; set; } = new();

    /// <summary>Eigene Punktevorlagen — zusätzlich zu den mitgelieferten in
    ///     <see cref="Punktevorlagen.Mitgeliefert" />.</summary>
    public List<Punktevorlage> EigenePunktevorlagen { get; set; } = new();

    public List<string> Vorkommen { get; set; } = new();

    // ---------- Twitch -----------------------------------------------------------------

    public List<Twitchserie> TwitchSerien { get; set; } = new();

    /// <summary>Discord: zu jedem Termin die Nachricht im Eventkanal.</summary>
    public Dictionary<string, string> DiscordEvents { get; set; } = new();

    /// <summary>Discord: die Nachricht im Meldestand.</summary>
    public Dictionary<string, string> DiscordMeldestand { get; set; } = new();

    /// <summary>Kennung der Twitch-Urlaubspause — leer, solange keine gesetzt ist.</summary>
    public string TwitchUrlaubPause { get; set; } = string.Empty;

    // ---------- Spontan ---------------------------------------------------------------

    /// <summary>Spontan: die Knöpfe, die auf der Karte „Spontan" stehen.</summary>
    public List<Spontanknopf> Spontanknoepfe { get; set; } = new();
}

/// <summary>Einstellungen des Wochenplans.</summary>
public sealed class Planungsregeln
{
    /// <summary>Eintrag-Automatik: Modus <c>wochentag</c> oder <c>rollierend</c>.</summary>
    public const string ModusWochentag = "wochentag";
    public const string ModusRollierend = "rollierend";
    public string Eintragmodus { get; set; } = ModusWochentag;

    /// <summary>Eintragen zu dieser Uhrzeit.</summary>
    public string EintragUhrzeit { get; set; } = "18:00";

    /// <summary>Rollierend: alle N Wochen ein Eintrag.</summary>
    public int Wochen { get; set; } = 1;

    /// <summary>Wochentag, an dem eingetragen wird.</summary>
    public DayOfWeek EintragTag { get; set; } = DayOfWeek.Sunday;

    /// <summary>Wann zuletzt ein neuer Wochenplan angelegt wurde (leer, solange noch nie).</summary>
    public DateTime? ZuletztEingetragen { get; set; }

    /// <summary>Woche, die zuletzt gebildet wurde.</summary>
    public DateTime? WochenbildFuer { get; set; }

    /// <summary>Wird ein neuer Wochenplan angelegt, welches Bild erhält er?</summary>
    public string Bildwahl { get; set; } = "fest";
}

public sealed class Wochenplan
{
    /// <summary>Stabile Kennung, die sich beim Umsortieren nicht verschiebt.</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Used only by the rolling mode (ModusRollierend) of Planungsregeln.
    /// </summary>
    public int Wochen { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Aktiv { get; set; } = true;

    /// <summary>Im Rhythmus-Sinne (jedes x-te Wochenende) eintragen.</summary>
    public int Rhythmus { get; set; } = 1;

    /// <summary>Erstes Datum des Rhythmus.</summary>
    public DateTime Ab { get; set; } = DateTime.Today;

    public List<Wocheneintrag> Eintraege { get; set; } = new();
}

public sealed class Wocheneintrag
{
    /// <summary>Stabile Kennung, weil der 0-basierte Index durch Einfügen und Löschen wandert.</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public DayOfWeek Wochentag { get; set; } = DayOfWeek.Friday;
    public string Uhrzeit { get; set; } = "20:00";
    public int DauerMinuten { get; set; } = 120;

    public string Format { get; set; } = string.Empty;
    public string Titel { get; set; } = string.Empty;
    public string Spiel { get; set; } = string.Empty;
    public string Beschreibung { get; set; } = string.Empty;

    public string Design { get; set; } = string.Empty;

    public string Stil { get; set; } = string.Empty;

    public string Strecke { get; set; } = string.Empty;
    public string Playlist { get; set; } = string.Empty;

    public string YouTubeKonto { get; set; } = string.Empty;

    public bool NurAufnahme { get; set; }

    public bool Werbung { get; set; }

    public bool AuchYouTube { get; set; }

    /// <summary>Das Bild des Eintrags (relativer Pfad).</summary>
    public string Bild { get; set; } = string.Empty;
    public string Bildwahl { get; set; } = "";

    /// <summary>NurAufnahme und der Normalbetrieb zugleich.</summary>
    public bool AufnahmeZusaetzlich { get; set; }

    /// <summary>Die nächste Folge.</summary>
    public int NaechsteFolge { get; set; } = 1;
}

/// <summary>Art und Laufübersetzung einer Serie.</summary>
public static class Serienart
{
    public const string Liga = "liga";       // Rennen
    public const string Staffel = "staffel"; // Kapitel
    public const string Cup = "cup";         // Runde
    public const string Tour = "tour";       // Station
    public const string Langstrecke = "langstrecke";

    public static IReadOnlyList<(string Wert, string Anzeige)> Alle { get; } = new[]
    {
        (Liga, "Liga"),
        (Staffel, "Staffel / Story"),
        (Cup, "Cup / Turnier"),
        (Tour, "Tour"),
        (Langstrecke, "Langstrecke")
    };

    public static string Anzeige(string wert)
    {
        // A value tuple is a struct, so FirstOrDefault yields (null, null) for an unknown value;
        // that null Anzeige is what lets the fallback "Serie" apply.
        return Alle.FirstOrDefault(a => a.Wert == wert).Anzeige ?? "Serie";
    }

    // ---------- Übersetzung --------------------------------------------------------

    public static string Laufname(string wert)
    {
        // Liga, Langstrecke and any unknown or empty value all fall to "Rennen"; only Staffel, Cup
        // and Tour get their own word.
        return wert switch
        {
            Staffel => "Kapitel",
            Cup => "Runde",
            Tour => "Station",
            _ => "Rennen"
        };
    }
}

/// <summary>Eine Serie über mehrere Laufnächte (Liga, Staffel, Cup …).</summary>
public sealed class Serie
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");

    public bool Abgeschlossen { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>liga/staffel/cup/tour/langstrecke.</summary>
    public string Art { get; set; } = Serienart.Liga;
    public string Spiel { get; set; } = string.Empty;
    public string Klassen { get; set; } = string.Empty;

    /// <summary>Jedes wievielte Wochenende.</summary>
    public int Rhythmus { get; set; } = 2;

    /// <summary>Erster Beginn.</summary>
    public DateTime Ab { get; set; } = DateTime.Today.AddHours(20);
    public int DauerMinuten { get; set; } = 120;

    /// <summary>Ablauf des Abends.</summary>
    public string Ablauf { get; set; } = string.Empty;
    public string Reglement { get; set; } = string.Empty;
    public string Beschreibung { get; set; } = string.Empty;

    public string YouTubeKonto { get; set; } = string.Empty;

    public string Link { get; set; } = string.Empty;

    /// <summary>Daraus wird der Titel des Laufs gebildet. Platzhalter: {Serie}, {n}, {N}, {Strecke}.</summary>
    public string Titelvorlage { get; set; } = "{Serie} · R{n}/{N} · {Strecke}";

    public string Design { get; set; } = string.Empty;
    public string Stil { get; set; } = string.Empty;

    public string Playlist { get; set; } = string.Empty;

    public bool YouTubeAlleSofort { get; set; } = true;

    public int YouTubeVorlauf { get; set; } = 2;

    public bool WochenplanAussetzen { get; set; } = true;
    public string Bildwahl { get; set; } = "";
    public string Bild { get; set; } = string.Empty;

    /// <summary>Das Rezept, nach dem das Bild der Serie gemalt wird (Bildwahl <c>strecke</c>); leer = ohne Rezept.</summary>
    public string Rezept { get; set; } = string.Empty;

    /// <summary>Punktevorlage, nach der diese Serie gewertet wird; leer = nicht gewertet.</summary>
    public string Punktevorlage { get; set; } = string.Empty;

    /// <summary>Art der Teamwertung.</summary>
    public string Teamwertung { get; set; } = "summe";

    public List<Serienlauf> Laeufe { get; set; } = new();
}

/// <summary>Ein Lauf innerhalb einer Serie.</summary>
public sealed class Serienlauf
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Nr is stored separately from the position in Laeufe and feeds the {n} placeholder of
    /// Titelvorlage.
    /// </summary>
    public int Nr { get; set; }
    public DateTime Beginn { get; set; }
    public int DauerMinuten { get; set; }
    public string Strecke { get; set; } = string.Empty;
    public string Sonderregel { get; set; } = string.Empty;
    public string Punktetabelle { get; set; } = string.Empty;
    public bool Abgesagt { get; set; }
    public string Ort { get; set; } = string.Empty;
    public string TerminKennung { get; set; } = string.Empty;

    /// <summary>Das Ergebnis des Laufs (leer, solange keines eingetragen ist).</summary>
    public Rennergebnis Ergebnis { get; set; }
}

/// <summary>Events <i>über mehrere Tage</i> — Messe, Community-Event, Turnier …</summary>
public static class Eventart
{
    public const string Messe = "messe";
    public const string Community = "community";
    public const string Turnier = "turnier";
    public const string Premiere = "premiere";
    public const string Charity = "charity";
    public const string Sonstiges = "sonstiges";

    public static IReadOnlyList<(string Wert, string Anzeige)> Alle { get; } = new[]
    {
        (Messe, "Messe / Auftritt"),
        (Community, "Community"),
        (Turnier, "Turnier"),
        (Premiere, "Premiere"),
        (Charity, "Charity"),
        (Sonstiges, "Sonstiges")
    };

    public static string Anzeige(string wert)
    {
        // Same pattern as Serienart.Anzeige: an unknown value gives a default tuple whose null
        // Anzeige falls back to "Event".
        return Alle.FirstOrDefault(a => a.Wert == wert).Anzeige ?? "Event";
    }
}

public sealed class Planevent
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public string Art { get; set; } = Eventart.Messe;
    public string Titel { get; set; } = string.Empty;
    public string Beschreibung { get; set; } = string.Empty;
    public string Ort { get; set; } = string.Empty;
    public string Halle { get; set; } = string.Empty;
    public string Stand { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public List<Zeitfenster> Fenster { get; set; } = new();

    // Was mit dem Eintrag geschehen soll.
    public bool Webseite { get; set; } = true;
    public bool Kalender { get; set; } = true;
    public bool StreamsAussetzen { get; set; } = true;

    /// <summary>Das Spiel, unter dem es in Kalender und Website erscheint — wie bei einer Serie.</summary>
    public string Spiel { get; set; } = string.Empty;

    // Das Layout des Beitrags — wie bei der Serien-Planung.
    public string Design { get; set; } = string.Empty;
    public string Stil { get; set; } = string.Empty;
    public string Bild { get; set; } = string.Empty;

    public string Rueckblick { get; set; } = string.Empty;

    public List<Eventbild> Bilder { get; set; } = new();

    public List<Eventlink> Links { get; set; } = new();

    public bool Historie { get; set; } = true;

    /// <summary>
    /// Computed from Fenster and not stored; null while the event has no window, since Min and Max
    /// throw on an empty list.
    /// </summary>
    [JsonIgnore]
    public DateTime? Beginn => Fenster.Count > 0 ? Fenster.Min(f => f.Beginn) : null;

    [JsonIgnore]
    public DateTime? Ende => Fenster.Count > 0 ? Fenster.Max(f => f.Ende) : null;

    [JsonIgnore]
    public DateTime? LetzterTag => Fenster.Count > 0 ? Fenster.Max(f => f.LetzterTag) : null;
}

/// <summary>Ein Webseiten-Bild eines Events.</summary>
public sealed class Eventbild
{
    public string Datei { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

    public string Quelle { get; set; } = string.Empty;
}

public sealed class Eventlink
{
    public string Text { get; set; } = string.Empty;
    public string Adresse { get; set; } = string.Empty;
}

public sealed class Zeitfenster
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public string Bezeichnung { get; set; } = string.Empty;
    public DateTime Beginn { get; set; }
    public DateTime Ende { get; set; }

    /// <summary>Ganze Tage ohne Uhrzeit — Ende ist dann exklusiv.</summary>
    public bool Ganztags { get; set; }

    public bool Stream { get; set; }

    public string TerminKennung { get; set; } = string.Empty;

    [JsonIgnore]
    public DateTime ErsterTag => Beginn.Date;

    [JsonIgnore]
    public DateTime LetzterTag
    {
        get
        {
            // For whole days Ende is exclusive, so the last covered day is the one before it; e.g.
            // Beginn 3rd, Ende 6th gives 5th. A window with Ende on or before its first day still
            // counts as one day.
            if (Ganztags)
            {
                DateTime von = ErsterTag;
                DateTime bis = Ende.Date;
                return (bis > von ? bis.AddDays(-1) : von);
            }

            // A timed window whose Ende lies before Beginn is treated as ending on its first day,
            // so LetzterTag is never before ErsterTag.
            if (Ende < Beginn)
            {
                return Beginn.Date;
            }

            return Ende.Date;
        }
    }

    /// <summary>
    /// Builds an all-day window spanning both dates inclusive; the stored Ende is the day after
    /// bis, e.g. von 3rd, bis 5th gives Ende 6th. A bis before von yields a single day.
    /// </summary>
    public static Zeitfenster GanzeTage(DateTime von, DateTime bis)
    {
        return new Zeitfenster
        {
            Ganztags = true,
            Beginn = von.Date,
            Ende = (bis.Date < von.Date ? von.Date : bis.Date).AddDays(1)
        };
    }

    public bool Umfasst(DateTime tag)
    {
        DateTime t = tag.Date;
        // Only the date counts, so any time on the first or last covered day is inside.
        return t >= ErsterTag && t <= LetzterTag;
    }

    public string Zeittext(DateTime tag, bool zuschauer = false)
    {
        string Uhr(DateTime d) => d.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        bool ErsTer = tag.Date == ErsterTag;
        bool LetTer = tag.Date == LetzterTag;
        // Whole-day windows, and the middle days of a timed multi-day window, show no clock time.
        if (Ganztags || (!ErsTer && !LetTer))
        {
            return Uebersetzt("ganztags", zuschauer);
        }

        if (ErsTer && LetTer)
        {
            // A window with no positive length shows only its start time instead of a range.
            return Ende <= Beginn ? Uhr(Beginn) : Uhr(Beginn) + "–" + Uhr(Ende);
        }

        // On the first of several days only the start is shown, on the last only the end.
        return ErsTer
            ? Uebersetzt("ab {0}", zuschauer, Uhr(Beginn))
            : Uebersetzt("bis {0}", zuschauer, Uhr(Ende));
    }

    private static string Uebersetzt(string text, bool zuschauer, params object[] werte)
    {
        // zuschauer selects the viewer-facing translation (Sprache.Z) instead of Sprache.T.
        return zuschauer ? Sprache.Z(text, werte) : Sprache.T(text, werte);
    }
}

public sealed class Pause
{
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Von { get; set; } = DateTime.Today;
    public DateTime Bis { get; set; } = DateTime.Today;
    public string Grund { get; set; } = string.Empty;

    public bool TwitchUrlaub { get; set; } = true;

    public bool AuchSerien { get; set; }

    public bool Webseite { get; set; } = true;

    [JsonIgnore]
    public DateTime Rueckkehr => Bis.Date.AddDays(1);

    [JsonIgnore]
    public bool Einmalig => Von.Date == Bis.Date;

    public bool Umfasst(DateTime zeitpunkt)
    {
        DateTime t = zeitpunkt.Date;
        // Both Von and Bis are inclusive and compared by date only.
        return t >= Von.Date && t <= Bis.Date;
    }
}

public sealed class Twitchserie
{
    public string Kennung { get; set; } = string.Empty;
    public string Quelle { get; set; } = string.Empty;

    public string Stand { get; set; } = string.Empty;
    public DateTime? AbgesagtFuer { get; set; }
}

/// <summary>Das Ergebnis eines Laufs.</summary>
public sealed class Rennergebnis
{
    public bool Bestaetigt { get; set; }

    /// <summary>lmu/rangliste/hand.</summary>
    public const string QuelleLmu = "lmu";
    public const string QuelleRangliste = "rangliste";
    public const string QuelleHand = "hand";

    public string Quelle { get; set; } = QuelleHand;
    public string Datei { get; set; } = string.Empty;

    /// <summary>
    /// Set when the object is created, so a result loaded from file keeps the stored value instead.
    /// </summary>
    public DateTime Eingelesen { get; set; } = DateTime.Now;
    public List<Ergebniszeile> Zeilen { get; set; } = new();
    public List<Zwischenwertung> Zwischenwertungen { get; set; } = new();
    public List<string> Quali { get; set; } = new();
    public int SiegerRunden { get; set; }
}

/// <summary>Eine Zwischenwertung mit ihrer Reihenfolge.</summary>
public sealed class Zwischenwertung
{
    public string Name { get; set; } = string.Empty;
    public List<string> Reihenfolge { get; set; } = new();
}

/// <summary>Eine Fahrerzeile eines Ergebnisses.</summary>
public sealed class Ergebniszeile
{
    public string Name { get; set; } = string.Empty;
    public string Team { get; set; } = string.Empty;
    public string Klasse { get; set; } = string.Empty;
    public string Fahrzeug { get; set; } = string.Empty;
    public string Startnummer { get; set; } = string.Empty;
    public int Platz { get; set; }
    public int KlassePlatz { get; set; }
    public int Runden { get; set; }
    public double BesteRunde { get; set; }
    public int Startplatz { get; set; }
    public int KlasseStartplatz { get; set; }
    public string Status { get; set; } = "ziel";
    public bool Ausgeschlossen { get; set; }
    public int Boxenstopps { get; set; }
    public bool Ki { get; set; }
    public string Ausfallgrund { get; set; } = string.Empty;
}
