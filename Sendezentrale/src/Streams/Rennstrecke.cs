using System.Linq;

namespace Sendezentrale.Streams;

/// <summary>Eine Rennstrecke mit ihren Fakten.</summary>
public sealed class Rennstrecke
{
    public string Name { get; set; } = string.Empty;
    public string Land { get; set; } = string.Empty;
    public string Ort { get; set; } = string.Empty;
    public double Laenge { get; set; }                               // Kilometer
    public int Kurven { get; set; }
    public int Eroeffnet { get; set; }                               // Jahr der Eröffnung
    /// <summary>
    /// A sim matches when either name contains the other, ignoring case, so an empty entry matches
    /// every sim.
    /// </summary>
    public List<string> Sims { get; set; } = [];                      // die Sims, in denen es die Anlage gibt
    public string Geschichte { get; set; } = string.Empty;
    public string Umriss { get; set; } = string.Empty;                // der Streckenverlauf
    /// <summary>
    /// HatHoehen needs exactly one height per outline point. Without that, Hoehenunterschied is 0.
    /// </summary>
    public List<int> Hoehen { get; set; } = [];                       // je Kartenpunkt die Höhe in Metern
    public double Lat { get; set; }                                   // Breitengrad
    public double Lon { get; set; }                                   // Längengrad

    /// <summary>Hat sie einen Streckenumriss?</summary>
    public bool HatUmriss => Umriss.Trim().Length > 0;

    /// <summary>Passen die Höhen Punkt für Punkt zum Umriss?</summary>
    public bool HatHoehen => HatUmriss && Hoehen.Count > 0 && Hoehen.Count == Sendezentrale.Regie.Streckenkarte.Punktzahl(Umriss);

    /// <summary>Höhenspanne in Metern (0 ohne Höhen).</summary>
    public int Hoehenunterschied => HatHoehen ? Hoehen.Max() - Hoehen.Min() : 0;

    /// <summary>Ist die Strecke in diesem Sim zu finden? Ein Eintrag gilt, wenn er den Namen des Sims enthält oder in ihm enthalten ist.</summary>
    public bool In(string sim) => Sims.Any(s => s.Contains(sim, StringComparison.OrdinalIgnoreCase) || sim.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Fakten in einer Zeile.</summary>
    public string Fakten()
    {
        // Empty facts are left out, so the line can be empty.
        var t = new List<string>();
        if (Land.Length > 0) t.Add(Sprachen.Sprache.Z(Land));
        // The place is skipped when it only repeats the country, ignoring case.
        if (Ort.Length > 0 && !string.Equals(Ort, Land, StringComparison.OrdinalIgnoreCase)) t.Add(Ort);
        // Three decimals are always shown, so 5.8 is written with three places.
        if (Laenge > 0) t.Add(Laenge.ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("de-CH")) + " km");
        if (Kurven > 0) t.Add(Sprachen.Sprache.Z("{0} Kurven", Kurven));
        if (Eroeffnet > 0) t.Add(Sprachen.Sprache.Z("seit {0}", Eroeffnet));
        return string.Join(" · ", t);
    }
}
