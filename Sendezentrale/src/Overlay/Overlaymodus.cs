using Sendezentrale.Streams;

namespace Sendezentrale.Overlay;

/// <summary>Eine Rennstrecke als Einblendung samt ihrer Dauer.</summary>
public sealed record Streckeneinblendung(Rennstrecke Strecke, int DauerSekunden);

/// <summary>Ein Werbemotiv in der Einblendung: Bild samt Überschrift, Text und Ziel.</summary>
public sealed record Werbemotiv(string Bild, string Titel, string Text, string Link);

/// <summary>
/// Die Werbung, die der Stream einblendet: die Motive, ihre Folge, der Abstand und die Dauer,
/// dazu die Kennzeichnung und ihre Lage.
/// </summary>
public sealed record Werbeeinblendung(
    IReadOnlyList<Werbemotiv> Motive,
    string Folge,
    int AlleSekunden,
    int DauerSekunden,
    string Art = "takt",
    int ErstesMalSekunden = 60,
    string Kennzeichnung = "Werbung",
    string KennzeichnungLage = "oben-links");

/// <summary>
/// Welcher Vollbild-Modus jetzt gelten muss — aus der laufenden Szene des Obs, nicht aus
/// den letzten Schaltbefehlen.
/// </summary>
public static class Overlaymodus
{
    public const string Frei = "frei";
    public const string Bild = "bild";

    /// <summary>
    /// Vergleicht die laufende Szene mit Start-, Intro-, Pausen- und Endszene; passt keine,
    /// gilt die Live-Leiste.
    ///
    /// Ohne verbundenes Obs gilt ebenfalls die Live-Leiste.
    /// </summary>
    public static string Bestimmen(bool verbunden, string aktiveSzene, string startszene,
                                   string pausenszene, string endszene = "",
                                   string introszene = "")
    {
        // Without a connection the active scene is not used, so the live bar is always shown.
        if (!verbunden)
            return "live";

        // The order decides ties: if two configured scenes share a name, start beats intro, intro
        // beats pause and pause beats end.
        if (Gleich(aktiveSzene, startszene))
            return "start";

        if (Gleich(aktiveSzene, introszene))
            return "intro";

        if (Gleich(aktiveSzene, pausenszene))
            return "pause";

        if (Gleich(aktiveSzene, endszene))
            return "ende";

        return "live";
    }

    /// <summary>
    /// Die Szenen des Designs sagen selbst, wie sie fahren — <see cref="Szenenrollen"/> reicht
    /// ihr Modus weiter. Eine Szene ohne Modus ist frei, außer ihre Rolle ist das Bild. Kennt das
    /// Design die Szene nicht, entscheiden die Standardszenen des Streamstils.
    /// </summary>
    public static string Bestimmen(Overlaydesign? design, bool verbunden, string aktiveSzene,
                                   Streamstil stil)
    {
        if (verbunden && design != null)
        {
            // Names are matched the same way as in Gleich; with duplicate names in the design, the
            // first scene in the list wins.
            var szene = design.Szenen.FirstOrDefault(s => Gleich(s.Name, aktiveSzene));
            if (szene != null)
            {
                var modus = Szenenrollen.Modus(szene.Rolle);
                // A role that yields no mode becomes Frei unless the role itself is "bild" in any
                // casing, which yields Bild instead.
                if (modus == null && !string.Equals(szene.Rolle, Bild, StringComparison.OrdinalIgnoreCase))
                    return Frei;
                return modus ?? Bild;
            }
        }

        // Also reached when disconnected or with no design; the overload then returns "live"
        // whenever verbunden is false.
        return Bestimmen(verbunden, aktiveSzene, stil.Startszene, stil.Pausenszene,
                         stil.Endszene, stil.Introszene);
    }

    /// <summary>Wie ein Modus für die Meldung im Kopf heißt — in der normalen Sprache der Abläufe.</summary>
    public static string Text(string modus) => modus switch
    {
        "start" => "Startkarte mit Countdown",
        "intro" => "Intro",
        "pause" => "Pausenkarte",
        "ende" => "Abschiedskarte",
        "frei" => "freie Szene",
        "bild" => "Thumbnail",
        _ => "Live-Leiste",
    };

    /// <summary>
    /// Blank or whitespace-only scene names never count as a match, so an unset scene (the default
    /// "") cannot match an empty active scene; both sides are trimmed and compared
    /// case-insensitively.
    /// </summary>
    private static bool Gleich(string a, string b)
        => a.Trim().Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
