using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Videos im Design: zu welchem Element welches Video gehört, in welcher Größe es gezeichnet
/// wird und wie sein Ton am Weg hängt, sobald es nicht auf der Livequelle liegt.
/// </summary>
/// <remarks>
/// Die Steuerung bildet für jedes Element eine eigene Quelle; welches Element welche Szene
/// bedient, steht im Design und nicht in der Steuerung — sonst müsste jede Änderung dort
/// zweimal passieren. Hier nur die Auskunft, die beide Seiten brauchen.
/// </remarks>
public static class Videoelemente
{
    /// <summary>
    /// The prefix is part of every source name, so a change here renames every video source the
    /// control creates.
    /// </summary>
    public const string Vorsilbe = "Video · ";

    /// <summary>Alle eingeschalteten Videoelemente, die eine Datei haben.</summary>
    public static IReadOnlyList<Designelement> Alle(Overlaydesign design)
        => design.Elemente.Where(e => e.An && string.Equals(e.Typ, "video", StringComparison.OrdinalIgnoreCase)
                                      && e.Datei.Trim().Length > 0).ToList();

    /// <summary>Der Name für eine Szene eines Videoelements.</summary>
    public static string Quellenname(Overlaydesign design, Designelement element)
    {
        // Numbering counts video elements whose display names differ only in case, including
        // switched-off ones, so a name stays stable when an element is switched off.
        var grund = Vorsilbe + element.Anzeigename;
        var gleich = design.Elemente.Where(e => string.Equals(e.Typ, "video", StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(Vorsilbe + e.Anzeigename, grund, StringComparison.OrdinalIgnoreCase)).ToList();
        var platz = gleich.FindIndex(e => ReferenceEquals(e, element));
        // The first element keeps the bare name; later ones get their position plus one, e.g. the
        // third becomes "(3)". An element not in the list, index -1, also gets the bare name.
        return platz <= 0 ? grund : $"{grund} ({platz + 1})";
    }

    /// <summary>Zu welchem Videoelement eine Szene der Steuerung gehört — <see langword="null"/> bei jeder anderen.</summary>
    public static Designelement? ZurQuelle(Overlaydesign design, string quelle)
        => design.Elemente.FirstOrDefault(e => string.Equals(e.Typ, "video", StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(Quellenname(design, e), quelle.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Ob das Video die ganze Leinwand füllt — dann steht es hinter der Kamera und gehört noch in die Bildschirmszene.</summary>
    public static bool Vollbild(Designelement element)
        => element.Lage is { Anker: "", X: 0, Y: 0 } && element.Breite >= 100 && element.Hoehe >= 100;

    /// <summary>
    /// Das Feld, in das das Video an dieser Stelle gehört, in Bildpunkten der Leinwand.
    /// </summary>
    public static (double X, double Y, double Breite, double Hoehe) Rechteck(Overlaydesign design, Designelement element, string szene, double breite, double hoehe)
        => Layoutrechner.RechteckVon(design, element, szene) is { } feld
            ? (Math.Round(breite * feld.X / 100.0, 1), Math.Round(hoehe * feld.Y / 100.0, 1),
               Math.Round(breite * feld.Breite / 100.0, 1), Math.Round(hoehe * feld.Hoehe / 100.0, 1))
            : Rechteck(element, breite, hoehe);

    /// <summary>
    /// Das Feld ohne Szene: die Vorgabe, wo in der Szene keine Lage steht.
    /// </summary>
    public static (double X, double Y, double Breite, double Hoehe) Rechteck(Designelement element, double breite, double hoehe)
    {
        // Width is capped at 100 %; zero or less uses the default of 40 %, so on a 1920-wide
        // canvas w is 768.
        var w = breite * (element.Breite > 0 ? Math.Min(element.Breite, 100) : Vorgabebreite) / 100.0;
        // Without a height the frame keeps 16:9 from the width: 768 wide gives 432 high.
        var h = element.Hoehe > 0 ? hoehe * Math.Min(element.Hoehe, 100) / 100.0 : w * 9 / 16;
        // Without a position the video is centred, with the edge distance in percent.
        var (px, py) = (element.Lage ?? new Lage { Anker = "mitte" }).AlsProzent(Rand);
        var x = breite * px / 100.0 - Lage.Versatz(px, w);
        var y = hoehe * py / 100.0 - Lage.Versatz(py, h);
        return (Math.Round(x, 1), Math.Round(y, 1), Math.Round(w, 1), Math.Round(h, 1));
    }

    public const double Vorgabebreite = 40;
    /// <summary>Abstand zum Rand der Leinwand in Prozent.</summary>
    public const double Rand = 3;

    /// <summary>
    /// Die Szene, in die nach dem Ende eines Videos geschaltet wird; <see langword="null"/>, wenn keine.
    /// </summary>
    /// <remarks>
    /// Steht als Ziel „vorige“, gilt die Szene, die vor dem Video auf dem Schirm stand.
    /// </remarks>
    public static string? Zielname(Overlaydesign design, Designelement video, string vorige)
    {
        // A looping video never ends, so it has no scene to switch to afterwards.
        if (video.Schleife) return null;
        var ziel = video.ZielSzene.Trim();
        if (ziel.Length == 0) return null;
        // "vorige" is compared exactly, with case; a blank previous scene gives no target.
        if (ziel == "vorige") return vorige.Trim() is { Length: > 0 } v ? v : null;
        var gefunden = Szenenliste.Finden(design.Szenen, ziel)?.Name.Trim();
        return gefunden is { Length: > 0 } n ? n : null;
    }

    /// <summary>Wie der Prozentregler im Videofenster: unter einem Prozent gar nicht hörbar, und 0 heißt ohne Ton.</summary>
    public static double Dezibel(int prozent)
        => prozent > 0 ? Math.Round(20 * Math.Log10(Math.Min(prozent, 100) / 100.0), 1) : -100.0;

    /// <summary>Was das Video kann — für die Übersicht rechts im Register.</summary>
    public static string Beschreibung(Designelement element)
    {
        return Sprache.T("Video — {0}, {1}", element.Dateiname(), element.Schleife ? Sprache.T("Schleife") : Sprache.T("einmal"))
            + (element.VonVorn ? Sprache.T(", bei jedem Aufruf von vorn") : Sprache.T(", läuft weiter"))
            + (element.Schleife ? string.Empty : (element.AmEndeHalten ? Sprache.T(", letztes Bild bleibt") : Sprache.T(", danach ausgeblendet")))
            + (element.TonAn ? Sprache.T(", Ton {0} %", Math.Clamp(element.Lautstaerke, 0, 100)) : Sprache.T(", ohne Ton"))
            + (Vollbild(element) ? Sprache.T(", ganze Leinwand") : string.Empty);
    }
}
