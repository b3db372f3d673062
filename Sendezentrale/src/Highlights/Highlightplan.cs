using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

public sealed class Highlightplan
{
    public int SekundenVor { get; set; } = 6;
    public int SekundenNach { get; set; } = 3;
    public double VonSekunde { get; set; }
    public double BisSekunde { get; set; }

    /// <summary>Länge des Schnipsels aus Sekunden davor und danach.</summary>
    public int SchnipselDauer => Math.Max(1, SekundenVor) + Math.Max(0, SekundenNach);
    public int Takt { get; set; } = 2;
    public string Spielername { get; set; } = string.Empty;

    /// <summary>Gebändigt: die Werte auf zulässige Bereiche begrenzt.</summary>
    public Highlightplan Gebaendigt() => new()
    {
        SekundenVor = Math.Clamp(SekundenVor, 1, 30),
        SekundenNach = Math.Clamp(SekundenNach, 0, 30),
        Takt = Math.Clamp(Takt, 1, 10),
        Spielername = Spielername.Trim(),
        VonSekunde = Math.Max(0, VonSekunde),
        BisSekunde = Math.Max(0, BisSekunde)
    };

    /// <summary>
    /// The option values "1" to "3" match the Takt range that Gebaendigt keeps, which is 1 to 10.
    /// </summary>
    public static IReadOnlyList<Auswahloption> Takte =>
    [
        new("1", Sprache.T("Intensiv — jede Sekunde")),
        new("2", Sprache.T("Normal — alle 2 Sekunden")),
        new("3", Sprache.T("Einfach — alle 3 Sekunden")),
    ];
}
