using System.Text;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.YouTube;

/// <summary>
/// Titel und Beschreibung einer Aufzeichnung — die Vorlage, aus der der Uploader die Felder füllt.
/// </summary>
public static class Uploadvorlage
{
    /// <summary>YouTube erlaubt 100; längere Titel werden gekürzt und mit „…“ beendet.</summary>
    public const int TitelHoechstens = 100;
    /// <summary>YouTube erlaubt 5000; längere Beschreibungen werden abgeschnitten.</summary>
    public const int BeschreibungHoechstens = 5000;

    /// <summary>
    /// Der Titel: der des Termins, falls eingetragen, sonst „Livestream vom …“ mit dem Datum.
    /// </summary>
    public static string Titel(Streamtermin? termin, DateTime datum)
    {
        // A title of only spaces counts as missing and falls back to the dated default.
        string x = termin is { } t && t.Titel.Trim().Length > 0
            ? t.Titel.Trim()
            : Sprache.ZuschauerEnglisch ? Sprache.Z("Livestream vom {0}", datum.ToString("MMM d, yyyy", Sprache.ZKultur))
                                        : $"Livestream vom {datum:dd.MM.yyyy}";
        // Einzeln aufgenommene Spiele: das Spiel kommt in den Titel. Bei durchgehender Aufnahme
        // stehen die Spiele in der Beschreibung.
        if (termin is { } mt && Mehrspiel.Ist(mt) && !mt.Mehrspiel.AufnahmeDurchgehend)
        {
            string spiel = Mehrspiel.SpielZu(mt, datum).Trim();
            // The game is appended only when the title does not already mention it, ignoring case.
            if (spiel is { Length: > 0 } && !x.Contains(spiel, StringComparison.OrdinalIgnoreCase))
                x += " — " + spiel;
        }
        // Cuts to 99 characters plus the ellipsis, so the result stays at 100 or below; trimming
        // trailing spaces can make it shorter still.
        return x.Length <= TitelHoechstens ? x : x[..(TitelHoechstens - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Die Beschreibung: Datum, Webseitenzeile, Spiele, die Beschreibung des Termins, Kanal,
    /// Webseite und Slogan.
    /// </summary>
    public static string Beschreibung(Streamtermin? termin, DateTime datum, Auftritt auftritt)
    {
        var b = new StringBuilder();
        // Für englischsprachige Zuschauer im englischen Format, sonst deutsch.
        b.Append(Sprache.Z("Aufzeichnung des Livestreams vom {0}.",
            Sprache.ZuschauerEnglisch ? datum.ToString("dddd, MMMM d, yyyy", Sprache.ZKultur)
                                      : datum.ToString("dddd, dd. MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
        // Single newline keeps the website line attached to the date sentence; blocks below are
        // separated by a blank line.
        if (auftritt.Webseitenzeile.Length > 0) b.Append('\n').Append(auftritt.Webseitenzeile);

        if (termin is { } mt && Mehrspiel.Ist(mt))
        {
            // Durchgehende Aufnahme: alle Spiele nennen.
            if (mt.Mehrspiel.AufnahmeDurchgehend)
            {
                b.Append("\n\n").Append(Sprache.Z("Spiele: {0}", Mehrspiel.SpieleText(mt)));
                // Kapitel nur, wenn es mehr als eines gibt.
                var kap = Mehrspiel.Kapitel(mt, datum);
                // A single chapter line would add nothing over the game list, so chapters appear
                // only from two on.
                if (kap.Count > 1) b.Append("\n\n").Append(string.Join("\n", kap));
            }
            else b.Append("\n\n").Append(Sprache.Z("Spiel: {0}", Mehrspiel.SpielZu(mt, datum).Trim()));
        }
        else if (termin is { } t && t.Spiel.Trim().Length > 0)
            b.Append("\n\n").Append(Sprache.Z("Spiel: {0}", t.Spiel.Trim()));

        // Die Beschreibung, die der Termin hat — ohne die Webseitenzeile, die steht schon oben.
        string eigenes = termin is not { } et ? string.Empty
            : Auftritt.OhneWebseitenzeile(et.Beschreibung);
        // The schedule description is added without its website line to avoid printing it twice.
        if (eigenes.Length > 0) b.Append("\n\n").Append(eigenes);
        if (auftritt.Kanal.Length > 0) b.Append("\n\n").Append(Sprache.Z("Live dabei sein: {0}", auftritt.Kanal));
        if (auftritt.Webseite.Length > 0) b.Append('\n').Append(Sprache.Z("Webseite: {0}", auftritt.Webseite));
        if (auftritt.Slogan.Length > 0) b.Append("\n\n").Append(auftritt.Slogan);

        string r = b.ToString();
        // Plain cut at 5000 characters with no marker; it may end mid-word or mid-line.
        return r.Length <= BeschreibungHoechstens ? r : r[..BeschreibungHoechstens];
    }
}
