using System.Runtime.InteropServices;

namespace Sendezentrale.Streams;

/// <summary>
/// Mitgelieferte Stile. „Normal“ läuft über die Hauptszenen, befüllt sie, wartet auf „Stream wirklich starten?“ und
/// wechselt dann in eine manuelle Live-Szene.
/// </summary>
public static class Streamstile
{
    /// <summary>
    /// Ergaenzen compares this name, ignoring case, to give the style the kennung "normal".
    /// </summary>
    public const string Vorgabe = "Normal";

    /// <summary>Wie lange der Stream nach Endeschuss und Schlussbild weiterläuft, bevor er gestoppt wird (YouTube beendet ihn erst nach dem Stopp endgültig).</summary>
    public const int EndeSekunden = 30;

    /// <summary>
    /// Each call builds new instances. Callers may change the result without touching the built-in
    /// styles.
    /// </summary>
    public static List<Streamstil> Vorgaben()
    {
        // The capacity and the count must both stay 2, because the span below is written only at
        // indexes 0 and 1.
        var liste = new List<Streamstil>(2);
        // SetCount makes slots 0 and 1 usable through the span. Until they are assigned, they hold
        // null.
        CollectionsMarshal.SetCount(liste, 2);
        var zeilen = CollectionsMarshal.AsSpan(liste);
        zeilen[0] = new Streamstil
        {
            Name = Vorgabe,
            Startszene = "Stream startet bald",
            Liveszene = "Live Stream",
            Pausenszene = "Kurze Pause",
            Endszene = "Danke",
            Bildstil = Bildstile.Poster,
            Quellenkennung = "normal",
        };
        // Vorgabe comes first, at index 0. Finden falls back to Vorgaben()[0].
        zeilen[1] = new Streamstil
        {
            Name = "Comic",
            Startszene = "Stream startet bald",
            Liveszene = "Live Stream",
            Pausenszene = "Kurze Pause",
            Endszene = "Danke",
            Bildstil = Bildstile.Comic,
            Quellenkennung = "comic",
        };
        // The span is not used after this line. The list is now a normal list of two styles.
        return liste;
    }

    /// <summary>
    /// Falls back in three steps: a name match ignoring case and spaces, then the first given
    /// style, then "Normal". The result is never null, even for an empty list.
    /// </summary>
    public static Streamstil Finden(IEnumerable<Streamstil> stile, string name)
    {
        var liste = stile?.ToList() ?? [];
        return liste.FirstOrDefault(s => string.Equals(s.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? liste.FirstOrDefault()
            ?? Vorgaben()[0];
    }

    /// <summary>Ergänzt die Stile der Konfiguration um Vorgaben, ohne etwas wegzunehmen. Liefert die ganze Liste.</summary>
    public static List<Streamstil> Ergaenzen(List<Streamstil> stile)
    {
        // Styles with a blank name are dropped. The list returned is new, but the style objects
        // are the caller's and are changed in place below.
        var liste = stile?.Where(s => s.Name.Trim().Length > 0).ToList() ?? [];
        if (liste.Count == 0)
        {
            // Built-in styles are added only when nothing usable remains. Otherwise the user's own
            // list is kept as it is.
            liste.AddRange(Vorgaben());
        }
        // Only a blank kennung is filled, and only for the two built-in names. Other unnamed marks
        // stay empty, so Quellenmarke stays empty for them.
        foreach (var fehlend in liste.Where(s => s.Quellenkennung.Trim().Length == 0))
        {
            if (string.Equals(fehlend.Name.Trim(), Vorgabe, StringComparison.OrdinalIgnoreCase))
            {
                fehlend.Quellenkennung = "normal";
            }
            else if (string.Equals(fehlend.Name.Trim(), "Comic", StringComparison.OrdinalIgnoreCase))
            {
                fehlend.Quellenkennung = "comic";
            }
        }
        foreach (var stil in liste)
        {
            // Renames older scene values to current ones, ignoring case. Any value that does not
            // match stays untouched.
            stil.Startszene = AlteVorgabe(stil.Startszene, "Comic Start", "Stream startet bald");
            // Both older intro names become empty, which means no intro scene.
            stil.Introszene = AlteVorgabe(stil.Introszene, "Comic Intro"); stil.Introszene = AlteVorgabe(stil.Introszene, "Intro");
            stil.Pausenszene = AlteVorgabe(stil.Pausenszene, "Comic Pause", "Kurze Pause");
            // Two steps: "Comic Ende" and also "Stream Ende", the Streamstil default, both become
            // "Danke".
            stil.Endszene = AlteVorgabe(stil.Endszene, "Comic Ende", "Danke"); stil.Endszene = AlteVorgabe(stil.Endszene, "Stream Ende", "Danke");
            // Runs after the renames, so a value that was just renamed cannot be renamed again by
            // a later rule in this loop.
            stil.Bildszene = AlteVorgabe(stil.Bildszene, "Startbild", "Thumbnail");
        }
        foreach (var stil in liste)
        {
            // The built-in names are compared as they are, and only the configured name is
            // trimmed.
            var vorgabe = Vorgaben().FirstOrDefault(v => string.Equals(v.Name, stil.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (vorgabe == null)
            {
                continue;
            }
            // Only blank media fields take the built-in value. Anything the user set is never
            // overwritten.
            if (stil.Startvideo.Trim().Length == 0) stil.Startvideo = vorgabe.Startvideo;
            if (stil.Startschlussbild.Trim().Length == 0) stil.Startschlussbild = vorgabe.Startschlussbild;
            if (stil.Pausenvideo.Trim().Length == 0) stil.Pausenvideo = vorgabe.Pausenvideo;
            if (stil.Endvideo.Trim().Length == 0) stil.Endvideo = vorgabe.Endvideo;
            if (stil.Endschlussbild.Trim().Length == 0) stil.Endschlussbild = vorgabe.Endschlussbild;
        }
        return liste;
    }

    /// <summary>
    /// The replacement defaults to empty, so a call without "neu" clears a matching value.
    /// </summary>
    private static string AlteVorgabe(string wert, string alt, string neu = "") =>
        string.Equals(wert.Trim(), alt, StringComparison.OrdinalIgnoreCase) ? neu : wert;
}
