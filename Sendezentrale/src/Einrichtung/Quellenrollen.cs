namespace Sendezentrale.Einrichtung;

/// <summary>
/// Was eine <b>Quelle</b> für die Übertragung <i>ist</i> — ein Mensch liest Kamera,
/// Mikrofon, Spiel und nicht eine OBS-Quellenart wie <c>wasapi_input_capture</c> oder
/// <c>game_capture</c>.
///
/// Reine Regeln, ohne OBS — die Einordnung ist ein Schluss aus der Quellenart.
/// </summary>
public static class Quellenrollen
{
    /// <summary>Die Rolle einer Quellenart — <see cref="Quellenrolle.Unbekannt"/> für
    /// alles, was keiner Rolle zugeordnet ist.</summary>
    public static Quellenrolle Rolle(string art) => (art ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "dshow_input" => Quellenrolle.Kamera,
        "wasapi_input_capture" => Quellenrolle.Mikrofon,
        "wasapi_output_capture" => Quellenrolle.Desktopton,
        "wasapi_process_output_capture" => Quellenrolle.Programmton,
        "game_capture" => Quellenrolle.Spiel,
        "window_capture" => Quellenrolle.Spiel,
        "monitor_capture" => Quellenrolle.Spiel,
        "display_capture" => Quellenrolle.Spiel,
        "browser_source" => Quellenrolle.Browser,
        "image_source" => Quellenrolle.Medien,
        "ffmpeg_source" => Quellenrolle.Medien,
        "vlc_source" => Quellenrolle.Medien,
        "slideshow" => Quellenrolle.Medien,
        _ => Quellenrolle.Unbekannt,
    };

    /// <summary>Der Anzeigename einer Rolle — nie ein OBS-Wort.</summary>
    public static string Name(Quellenrolle rolle) => rolle switch
    {
        Quellenrolle.Kamera => "Kamera",
        Quellenrolle.Mikrofon => "Mikrofon",
        Quellenrolle.Desktopton => "Ton des Rechners",
        Quellenrolle.Programmton => "Ton eines Programms",
        Quellenrolle.Spiel => "Spiel",
        Quellenrolle.Browser => "Webseite",
        Quellenrolle.Medien => "Video oder Bild",
        _ => "Sonstiges",
    };

    /// <summary>Eine lesbare <b>Spielart</b> — «Spielaufnahme» statt «game_capture»;
    /// für alle anderen Arten leer.</summary>
    public static string Spielart(string art) => (art ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "game_capture" => "Spielaufnahme",
        "window_capture" => "Fenster",
        "monitor_capture" or "display_capture" => "ganzer Bildschirm",
        _ => string.Empty,
    };

    /// <summary>Die Namen der Quellen einer Rolle.</summary>
    public static IReadOnlyList<string> MitRolle(IEnumerable<(string Name, string Art)> quellen, Quellenrolle rolle) =>
        quellen.Where(q => Rolle(q.Art) == rolle).Select(q => q.Name).ToList();

    /// <summary>Der Name der <i>eindeutigen</i> Quelle einer Rolle — sonst leer.</summary>
    public static string Eindeutige(IEnumerable<(string Name, string Art)> quellen, Quellenrolle rolle)
    {
        var treffer = MitRolle(quellen, rolle);
        // With none or several sources of a role, there is no single one to pick, so the result is
        // empty.
        if (treffer.Count != 1)
        {
            return string.Empty;
        }
        return treffer[0];
    }

    /// <summary>Alle Rollen einer Quellenübersicht (ohne «Unbekannt») mit den Namen ihrer
    /// Quellen.</summary>
    public static IReadOnlyDictionary<Quellenrolle, IReadOnlyList<string>> Uebersicht(IEnumerable<(string Name, string Art)> quellen)
    {
        // The sources are read once into a list, because they are filtered again for each role.
        var liste = quellen.ToList();
        // Every role except Unbekannt appears, even with an empty list, so a lookup never misses a
        // key.
        return Enum.GetValues<Quellenrolle>()
            .Where(r => r != Quellenrolle.Unbekannt)
            .ToDictionary(r => r, r => MitRolle(liste, r));
    }
}
