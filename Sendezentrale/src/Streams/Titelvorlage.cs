using System.Globalization;
using System.Text.RegularExpressions;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>
/// Titel aus Vorlagen mit Platzhaltern in geschweiften Klammern: «{Serie} · R{n}/{N} · {Strecke}».
/// Was leer bleibt, nimmt seinen Trennpunkt mit — ein Lauf ohne Strecke heißt «Liga · R2/8».
/// </summary>
public static partial class Titelvorlage
{
    /// <summary>Die Vorlage eines Serienlaufs, wenn die Serie keine eigene hat.</summary>
    public const string Lauf = "{Serie} · R{n}/{N} · {Strecke}";

    [GeneratedRegex(@"\{([A-Za-z]+)\}")]
    private static partial Regex Platzhalter();

    /// <summary>
    /// Setzt die Werte ein. Ein Name trifft zuerst genau («{n}» und «{N}» sind zweierlei), sonst ohne
    /// Ansehen von Groß/Klein; unbekannte Platzhalter bleiben stehen.
    /// </summary>
    public static string Einsetzen(string vorlage, IReadOnlyDictionary<string, string> werte)
    {
        var text = Platzhalter().Replace(vorlage ?? string.Empty, m =>
        {
            var name = m.Groups[1].Value;
            if (werte.TryGetValue(name, out var wert)) return (wert ?? string.Empty).Trim();
            var passend = werte.FirstOrDefault(w => string.Equals(w.Key, name, StringComparison.OrdinalIgnoreCase));
            return passend.Key is null ? m.Value : (passend.Value ?? string.Empty).Trim();
        });
        // A separator directly followed by another one goes, then any at the start or the end, so
        // "A ·  · B" gives "A · B" and "Titel · " gives "Titel".
        text = Regex.Replace(text, @"\s*·(?=\s*·)", string.Empty);
        text = Regex.Replace(text, @"^\s*·|·\s*$", string.Empty);
        return Regex.Replace(text, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Der Titel eines Wochenplan-Termins: der Titel des Eintrags, leer das Format. Platzhalter:
    /// {Format} {Spiel} {Strecke} {Datum} {n} (die laufende Folge).
    /// </summary>
    public static string FuerEintrag(Wocheneintrag eintrag, DateTime beginn, int folge)
    {
        var vorlage = eintrag.Titel.Trim().Length > 0 ? eintrag.Titel : "{Format}";
        return Einsetzen(vorlage, new Dictionary<string, string>
        {
            ["Format"] = eintrag.Format,
            ["Spiel"] = eintrag.Spiel,
            ["Strecke"] = eintrag.Strecke,
            ["Datum"] = Datum(beginn),
            ["n"] = folge.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Der Titel eines Serienlaufs nach der Vorlage der Serie. Platzhalter: {Serie} {n} {N} {Strecke}
    /// {Klasse} {Spiel} {Datum} {Lauf} {Sonderregel}. Bleibt nichts übrig: «Rennen 3».
    /// </summary>
    public static string FuerLauf(Serie serie, Serienlauf lauf)
    {
        var laufname = Sprache.Z(Serienart.Laufname(serie.Art));
        var vorlage = serie.Titelvorlage.Trim().Length > 0 ? serie.Titelvorlage : Lauf;
        var titel = Einsetzen(vorlage, new Dictionary<string, string>
        {
            ["Serie"] = serie.Name,
            ["n"] = lauf.Nr.ToString(CultureInfo.InvariantCulture),
            ["N"] = serie.Laeufe.Count.ToString(CultureInfo.InvariantCulture),
            ["Strecke"] = lauf.Strecke,
            ["Klasse"] = serie.Klassen,
            ["Spiel"] = serie.Spiel,
            ["Datum"] = Datum(lauf.Beginn),
            ["Lauf"] = laufname,
            ["Sonderregel"] = lauf.Sonderregel,
        });
        return titel.Length > 0 ? titel : laufname + " " + lauf.Nr.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Das Datum im Titel, in der Sprache der Zuschauer.</summary>
    private static string Datum(DateTime tag) => Sprache.ZZeit(tag, "dd.MM.yyyy", "MMM d, yyyy");
}
