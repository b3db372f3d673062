using Sendezentrale.Highlights;

namespace Sendezentrale.Erkennung;

/// <summary>
/// Prüft einen Ausschnitt des Feeds gegen ein Erkennungsereignis.
/// </summary>
public static class Erkenner
{
    /// <summary>
    /// Eine bloße Textzeile als Feedzeile – jedes Wort mit einer aus seiner Länge geschätzten Breite.
    /// </summary>
    public static Feedzeile Zeile(string text)
    {
        // Widths are only estimates of ten units per character plus a ten-unit gap, for example
        // "ab cd" gives words at x 0 and x 30, each 20 wide.
        var x = 0d;
        var worte = new List<Feedwort>();
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            worte.Add(new Feedwort(w, x, 0, w.Length * 10, 10));
            x += w.Length * 10 + 10;
        }

        return new Feedzeile(worte);
    }

    /// <summary>
    /// Ob das Ereignis am Spielernamen erkannt wird – nach der eingestellten Namensseite.
    /// </summary>
    public static bool ErkenntAmNamen(Erkennungsereignis ereignis, IEnumerable<string> zeilen,
        string spielername)
    {
        // Only moments with a set name side can be recognised by the player's name.
        if (!ereignis.Feed)
        {
            return false;
        }

        // A name on the left is read as a kill, any other side as a death.
        var art = ereignis.Namensseite == Namensseite.Links ? Momentart.Kill : Momentart.Tod;
        return zeilen.Where(z => z.Trim().Length > 0).Any(z =>
        {
            // No event kinds are passed, so only kill and death are read from the name here.
            var fund = Feeddeutung.Deuten(Zeile(z), spielername, null, true);
            return fund is not null && fund.Art == art;
        });
    }

    /// <summary>
    /// Ob das Ereignis im Ausschnitt erkannt wird – am Namen oder an den Worten.
    /// </summary>
    public static bool Erkennt(Erkennungsereignis ereignis, IReadOnlyList<string> woerter,
        IReadOnlyList<string> zeilen, string spielername)
    {
        return ErkenntAmNamen(ereignis, zeilen, spielername) ||
               ErkenntAnWoertern(ereignis, woerter, zeilen, spielername);
    }

    /// <summary>
    /// <see cref="Erkennt"/> nur an Worten: ein Moment über die Feeddeutung Zeile für Zeile,
    /// Rundengrenzen und Rundenausgang über die Worte des ganzen Ausschnitts.
    /// </summary>
    public static bool ErkenntAnWoertern(Erkennungsereignis ereignis, IReadOnlyList<string> woerter,
        IReadOnlyList<string> zeilen, string spielername)
    {
        // Blank lines are ignored; a snippet with only blank lines never matches.
        var drinZeilen = zeilen.Where(z => z.Trim().Length > 0).ToList();
        if (drinZeilen.Count == 0)
        {
            return false;
        }

        // Words that normalize to fewer than two characters are dropped, so one-letter keywords
        // cannot trigger a match.
        var sucheworte = woerter.Where(w => Feeddeutung.Normalisieren(w).Length >= 2).ToList();

        if (sucheworte.Count == 0)
        {
            return false;
        }

        // A moment is checked line by line through the feed reading, so its words have to appear
        // in a single line with the name rules of the event.
        if (ereignis.Rolle == Ereignisrolle.Moment)
        {
            var art = new Ereignisart
            {
                Kennung = ereignis.Kennung,
                Name = ereignis.Name.Length > 0 ? ereignis.Name : ereignis.Kennung,
                Schluesselwoerter = sucheworte,
                MitNamen = ereignis.MitNamen
            };
            return drinZeilen.Any(z =>
            {
                var fund = Feeddeutung.Deuten(Zeile(z), spielername, [art], true);
                // Only a match on this event's identifier counts; another event found in the same
                // line does not.
                return fund is { Art: Momentart.Ereignis } && fund.Ereignis == ereignis.Kennung;
            });
        }

        // Rundengrenzen und Rundenausgang: die Worte des ganzen Ausschnitts
        var worte = Rundensuche.Worte(string.Join(" ", drinZeilen));
        return sucheworte.Any(w => Rundensuche.Drin(worte, w));
    }

    /// <summary>
    /// Ob zwei Ereignisse auf dieselbe Stelle einer Runde zeigen: dieselbe Kennung, oder beide
    /// ein Rundenende.
    /// </summary>
    public static bool Vertraeglich(Erkennungsereignis a, Erkennungsereignis? b)
    {
        // Any round result and a boundary at the round end both count as an end, so they are
        // treated as the same point.
        static bool Ende(Erkennungsereignis e) => e.Rolle == Ereignisrolle.Rundenausgang ||
                                                  (e is { Rolle: Ereignisrolle.Rundengrenze, Seite: Rundenseite.Ende });

        if (b is null)
        {
            return false;
        }

        // A missing second event never matches.
        return a.Kennung == b.Kennung || (Ende(a) && Ende(b));
    }
}

/// <summary>
/// Ein Ereignis der Erkennung – Kill, Tod oder ein benanntes – mit seinen Worten, seiner Rolle
/// und seiner Einstellung im Zähler.
/// </summary>
public sealed class Erkennungsereignis
{
    /// <summary>Stabiler interner Name (<c>kill</c>, <c>tod</c> oder ein frei gewähltes Wort).</summary>
    public string Kennung { get; set; } = string.Empty;

    /// <summary>Anzeigename.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Was die Worte dieses Ereignisses wert sind (Moment, Rundengrenze,
    /// Rundenausgang).</summary>
    public Ereignisrolle Rolle { get; set; }

    /// <summary>Beginn oder Ende der Runde; nur bei Rundengrenzen.</summary>
    public Rundenseite Seite { get; set; }

    /// <summary>Anzeigefarbe.</summary>
    public string Farbe { get; set; } = Ereignisart.Farben[0].Item2;

    /// <summary>Die Worte, an denen das Ereignis erkannt wird.</summary>
    public List<string> Woerter { get; set; } = [];

    /// <summary>
    /// Ob das Ereignis zusätzlich zu den <see cref="Woerter"/> am Spielernamen hängt.
    /// </summary>
    public bool MitNamen { get; set; }

    /// <summary>An welcher Seite der Zeile der Spielername steht.</summary>
    public Namensseite Namensseite { get; set; }

    /// <summary>Ob das Ereignis im Zähler rechnet.</summary>
    public bool ImZaehler { get; set; }

    /// <summary>
    /// Ob beim abgelesenen Wert die Gesamtzahl gezeigt wird.
    /// </summary>
    public bool GesamtZeigen { get; set; } = true;

    /// <summary>Anzeigename im Zähler – leer nimmt <see cref="Name"/>.</summary>
    public string Anzeige { get; set; } = string.Empty;

    /// <summary>Wie das Ereignis rechnet (abgelesen oder gezählt).</summary>
    public Zaehlwert Wert { get; set; }

    /// <summary>Ob die Rolle im Zähler rechnen kann: Moment und Rundenausgang.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Zaehlbar => Rolle is Ereignisrolle.Moment or Ereignisrolle.Rundenausgang;

    /// <summary>Ob ein Moment mit abgelesenem Wert rechnet.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Abgelesen => Rolle == Ereignisrolle.Moment && Wert == Zaehlwert.Abgelesen;

    /// <summary>Der Name im Zähler: die Anzeige, sonst der Name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Zaehlername => Anzeige.Trim().Length > 0 ? Anzeige.Trim() : Name.Trim();

    /// <summary>
    /// Fixed default names are passed through translation, any name the user chose is shown as
    /// written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    private string ZaehlernameAnzeige => Zaehlername is "Kills" or "Tode" or "Runde" or "Box" or "Kill" or "Tod"
        ? Sprachen.Sprache.T(Zaehlername) : Zaehlername;

    /// <summary>Die Zählergruppe als Text.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ZaehlerText => ImZaehler && Zaehlbar
        ? Rolle == Ereignisrolle.Rundenausgang
            ? Sprachen.Sprache.T("{0} · je Runde", ZaehlernameAnzeige)
            : ZaehlernameAnzeige + " · " + (Abgelesen
                ? GesamtZeigen ? Sprachen.Sprache.T("abgelesen") : Sprachen.Sprache.T("abgelesen, ohne Gesamtzahl")
                : Sprachen.Sprache.T("gezählt"))
        : string.Empty;

    /// <summary>Name der Rundenwertung: <c>Sieg</c> und <c>Niederlage</c> fest, sonst der Name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Ausgangsname => Kennung switch
    {
        Ereigniskennung.Sieg => "Sieg",
        Ereigniskennung.Niederlage => "Niederlage",
        _ => Name.Trim()
    };

    /// <summary>Ob das Ereignis als Moment an einer Namensseite hängt.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Feed => Rolle == Ereignisrolle.Moment && Namensseite != Namensseite.Egal;

    /// <summary>Die Schlüsselworte ohne Leer- und Doppeleinträge.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> Handwoerter => Woerter
        .Select(w => w.Trim())
        .Where(w => Feeddeutung.Normalisieren(w).Length >= 2)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Die Momentart – nur bei Moment und Rundengrenze.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Momentart? Momentart => Rolle switch {
        Ereignisrolle.Moment => Kennung == Ereigniskennung.Kill ? Highlights.Momentart.Kill
            : Kennung == Ereigniskennung.Tod ? Highlights.Momentart.Tod : Highlights.Momentart.Ereignis,
        Ereignisrolle.Rundengrenze => Seite == Rundenseite.Ende ? Highlights.Momentart.Rundenende : Highlights.Momentart.Rundenbeginn,
        _ => null
    };

    /// <summary>Die Beispielart dazu.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Beispielart Beispielart => Rolle switch {
        Ereignisrolle.Moment => Kennung == Ereigniskennung.Kill ? Beispielart.Kill
            : Kennung == Ereigniskennung.Tod ? Beispielart.Tod : Beispielart.Ereignis,
        Ereignisrolle.Rundengrenze => Seite == Rundenseite.Ende ? Beispielart.Rundenende : Beispielart.Rundenbeginn,
        _ => Beispielart.Ereignis
    };

    /// <summary>Die Rolle als Text.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RolleText => Rolle switch {
        Ereignisrolle.Moment => "Moment",
        Ereignisrolle.Rundengrenze => Seite == Rundenseite.Ende ? "Rundenende" : "Rundenbeginn",
        _ => "Rundenausgang"
    };

    /// <summary>Die Einstellung als eigenständige Kopie.</summary>
    public Erkennungsereignis Kopie() => new() {
        Kennung = Kennung, Name = Name, Rolle = Rolle, Seite = Seite, Farbe = Farbe,
        Woerter = [.. Woerter], MitNamen = MitNamen,
        Namensseite = Namensseite,
        ImZaehler = ImZaehler, Anzeige = Anzeige, Wert = Wert, GesamtZeigen = GesamtZeigen
    };

    /// <summary>Name und Rolle – wie die Liste im Fenster liest.</summary>
    public override string ToString() => $"{Name} ({RolleText})";
}

/// <summary>Die festen Kennungen der Ereignisse.</summary>
public static class Ereigniskennung
{
    public const string Kill = "kill";
    public const string Tod = "tod";
    public const string Rundenbeginn = "rundenbeginn";
    public const string Rundenende = "rundenende";
    public const string Sieg = "sieg";
    public const string Niederlage = "niederlage";

    /// <summary>Die belegten Kennungen – ein neues Ereignis darf sie nicht uebernehmen.</summary>
    private static readonly string[] Vergeben =
        [Kill, Tod, Rundenbeginn, Rundenende, Sieg, Niederlage, "kills", "tode", "short"];

    /// <summary>Eine freie Kennung aus dem Anzeigenamen, bei Belegung mit angehängter Zahl.
    /// Ein leerer Anzeigename gibt <c>ereignis</c>.</summary>
    public static string Neu(string name, IEnumerable<Erkennungsereignis> vorhanden)
    {
        var stamm = Ereignisart.KennungAus(name);
        if (stamm.Length == 0)
        {
            stamm = "ereignis";
        }

        var belegt = vorhanden.Select(e => e.Kennung).Concat(Vergeben).ToHashSet(StringComparer.Ordinal);
        if (!belegt.Contains(stamm))
        {
            return stamm;
        }

        // Numbering starts at 2, so the second "Box" gets "box2"; the loop ends because the set is
        // finite.
        for (var i = 2; ; i++)
        {
            if (!belegt.Contains(stamm + i))
            {
                return stamm + i;
            }
        }
    }

    /// <summary>Die Kennung zu einer Beispielart; andere Arten geben leer.</summary>
    public static string Von(Beispielart art) => art switch
    {
        Beispielart.Kill => Kill,
        Beispielart.Tod => Tod,
        Beispielart.Rundenbeginn => Rundenbeginn,
        Beispielart.Rundenende => Rundenende,
        _ => string.Empty
    };

    /// <summary>Die Kennung zu einem Kampfmoment; andere Arten nehmen das Ereignis des Moments.</summary>
    public static string Von(Kampfmoment m) => m.Art switch
    {
        Momentart.Kill => Kill,
        Momentart.Tod => Tod,
        Momentart.Rundenbeginn => Rundenbeginn,
        Momentart.Rundenende => Rundenende,
        _ => m.Ereignis
    };
}

/// <summary>Wie viele Beispiele eine Erkennung verlangt, und die Stufen zur Auswahl.</summary>
public static class Erkennungsziel
{
    public const int Minimal = 3;
    public const int Normal = 6;
    public const int Optimal = 9;
    /// <summary>
    /// Usable count used alongside the levels; it equals the minimal level.
    /// </summary>
    public const int Nutzbar = 3;

    /// <summary>Trefferquote in Prozent.</summary>
    public const double Quote = 80d;

    /// <summary>Das Ziel, wenn es eine der Stufen ist – sonst <see cref="Normal"/>.</summary>
    public static int Gebaendigt(int ziel) => ziel is Minimal or Normal or Optimal ? ziel : Normal;

    /// <summary>Die Stufen mit ihrem Anzeigetext.</summary>
    public static readonly IReadOnlyList<(int Ziel, string Text)> Stufen =
        [(Normal, "Normal · 6"), (Minimal, "Minimal · 3"), (Optimal, "Optimal · 9")];
}

/// <summary>
/// Das Ergebnis einer Prüfung: wie viel geprüft und getroffen wurde, was verfehlt und was
/// fälschlich gemeldet wurde.
/// </summary>
public sealed record Trefferbild(
    int Geprueft,
    int Treffer,
    IReadOnlyList<string> Verfehlt,
    IReadOnlyList<string> Fehlalarme)
{
    /// <summary>Das leere Bild.</summary>
    public static Trefferbild Leer { get; } = new(0, 0, [], []);

    /// <summary>Die Trefferrate in Prozent – <c>null</c>, wo nichts geprüft und nichts
    /// fälschlich gemeldet wurde.</summary>
    public double? Quote => Geprueft + Fehlalarme.Count == 0
        ? null
        : 100.0 * Treffer / (Geprueft + Fehlalarme.Count);

    /// <summary>Zwei Bilder zusammengezählt; ohne zweites bleibt dieses.</summary>
    public Trefferbild? Plus(Trefferbild? mehr)
    {
        if (mehr is null)
        {
            return this;
        }

        // Lists are concatenated, not merged, so the same miss from both results appears twice.
        return new Trefferbild(Geprueft + mehr.Geprueft, Treffer + mehr.Treffer,
            [.. Verfehlt, .. mehr.Verfehlt], [.. Fehlalarme, .. mehr.Fehlalarme]);
    }
}
