namespace Sendezentrale.Highlights;

/// <summary>
/// Was an Rennspielen zusätzlich gilt: Runde und Platz werden abgelesen, Zwischenfälle wie
/// Kontakte und Strafen gezählt.
/// </summary>
public static class Rennmodus
{
    /// <summary>Kennung der abgelesenen Runde.</summary>
    public const string RundeKennung = "lmu-runde";

    public const string PlatzKennung = "lmu-platz";

    /// <summary>Zeichen für den Rennmodus im Dateinamen.</summary>
    public const string Dateizeichen = "rennen";

    /// <summary>Name des Eintrags, der alle Zwischenfälle zusammenfasst.</summary>
    public const string AllesName = "Alle Zwischenfälle";

    /// <summary>
    /// Rennspiele, erkannt am Namen des Spiels oder Profils.
    /// </summary>
    private static readonly string[] Rennspiele = { "le mans ultimate", "lmu", "iracing", "assetto corsa",
        "rfactor", "automobilista", "raceroom", "gran turismo", "forza motorsport", "ea sports wrc",
        "dirt rally", "f1 2", "f1®", "f1 24", "f1 25", "f1 26", "le mans", "acc", "project cars",
        "nascar", "gt7" };

    /// <summary>Die Mehrzahlen der gezählten Zwischenfälle.</summary>
    public static IReadOnlyList<string> Mehrzahlen { get; } = ["Kontakte", "Abflüge", "Strafen"];

    /// <summary>Kürzel bis vier Zeichen ohne Leerzeichen (LMU, GT7) gelten nur als ganzes Wort, damit
    /// sie nicht in einem längeren Wort mitten im Namen anschlagen.</summary>
    public static bool IstRennspiel(string spiel)
    {
        var s = (spiel ?? string.Empty).Trim().ToLowerInvariant();
        if (s.Length == 0) return false;
        // Only space, ':', '-', '_', '.' and ',' split words. Any other character keeps a short
        // key inside a word and stops it matching.
        var woerter = s.Split(new[] { ' ', ':', '-', '_', '.', ',' },
            StringSplitOptions.RemoveEmptyEntries);
        // Keys of at most four characters and no space must equal one whole word, so a short key
        // does not fire inside a longer word. Longer keys, or keys with a space, may match
        // anywhere in the trimmed, lower-cased name.
        return Rennspiele.Any(r => r.Length <= 4 && !r.Contains(' ')
            ? Array.Exists(woerter, w => w == r)
            : s.Contains(r, StringComparison.Ordinal));
    }

    /// <summary>Anzeigename des Modus in der eingestellten Sprache.</summary>
    public static string Name => Sprachen.Sprache.T("Rennmodus");

    /// <summary>Eigene Ereignisse ohne Kill und Tod, dazu die Rennvorlage — je Kennung einmal.</summary>
    public static IReadOnlyList<Ereignisart> Arten(IEnumerable<Ereignisart> eigene)
    {
        // A null eigene counts as empty. Kill and tod are dropped even when defined as own types.
        var liste = (eigene ?? Array.Empty<Ereignisart>()).Where(a => a.Kennung is not ("kill" or "tod")).ToList();
        // Own types win on the same Kennung. Template entries are added only for a Kennung not yet
        // in the list.
        liste.AddRange(Ereignisart.Rennvorlage().Where(v => liste.All(a => a.Kennung != v.Kennung)));
        return liste;
    }

    /// <summary>
    /// The name is trimmed first. Unknown names come back trimmed but otherwise unchanged.
    /// </summary>
    public static string Mehrzahl(string name)
        => name.Trim() switch
        {
            "Kontakt" => "Kontakte",
            "Abflug" => "Abflüge",
            "Strafe" => "Strafen",
            var n => n,
        };

    public static bool IstRennart(string kennung) => Ereignisart.Rennvorlage().Any(v => v.Kennung == kennung);

    /// <summary>
    /// Die Zählanzeige: Runde und Platz stehen vorn und werden abgelesen; Kontakte und Strafen
    /// werden gezählt.
    /// </summary>
    public static IReadOnlyList<Zaehlerposten> Posten(IEnumerable<Ereignisart> arten)
    {
        // Lookup order is own types, then the template, then a fixed default colour.
        string Farbe(string kennung)
            => Ereignisart.Finden(arten, kennung)?.Farbe
               ?? Ereignisart.Finden(Ereignisart.Rennvorlage(), kennung)?.Farbe ?? "#E6E9EF";
        string Wort(string kennung)
            => Mehrzahl(Ereignisart.Finden(arten, kennung)?.Name
                        ?? Ereignisart.Finden(Ereignisart.Rennvorlage(), kennung)?.Name ?? kennung);

        // The order is fixed: the read values Runde and Platz come before the counted ones.
        return new[]
        {
            new Zaehlerposten(RundeKennung, "Runde", "#5DA9E9", Zaehlwert.Abgelesen, true),
            new Zaehlerposten(PlatzKennung, "P", "#E6E9EF", Zaehlwert.Abgelesen, false),
            new Zaehlerposten("kontakt", Wort("kontakt"), Farbe("kontakt"), Zaehlwert.Gezaehlt, true),
            new Zaehlerposten("strafe", Wort("strafe"), Farbe("strafe"), Zaehlwert.Gezaehlt, true),
        };
    }

    /// <summary>
    /// Der Ereignis-Text einer Szene: bei einem Renn-Zwischenfall der Bericht ohne die ersten
    /// beiden Felder und ohne angehängte Klammerziffer, sonst Name und Zeit des Ereignisses.
    /// </summary>
    public static string Einzelheit(Kampfmoment m, IEnumerable<Ereignisart> arten)
    {
        if (Lmuzwischenfaelle.IstLmuMarke(m))
        {
            // Die ersten zwei Felder zeigt schon die Überschrift; es bleibt der Bericht.
            var teile = m.Quelle.Split(" · ", StringSplitOptions.None);
            // For example, "A · B · Kontakt links (2)" becomes "Kontakt links". With fewer than
            // three fields the whole Quelle is kept.
            var text = teile.Length >= 3 ? string.Join(" · ", teile[2..]) : m.Quelle;
            // Eine angehängte Ziffer in Klammern sähe wie ein abzulesender Wert aus.
            var klammer = text.LastIndexOf(" (", StringComparison.Ordinal);
            // This cuts from the last " (" only when the text ends with ')'. Because klammer must
            // be > 0, a text that begins with " (" is left whole.
            if (klammer > 0 && text.EndsWith(')')) text = text[..klammer];
            return text.Trim();
        }
        return Ereignisart.NameVon(m, arten) + " " + Kampfmoment.Zeitstempel(m.Sekunde);
    }
}
