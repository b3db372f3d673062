using Sendezentrale.Settings;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Aus dem Plan abgeleitet, was der Ablauf daraus macht.
/// </summary>
public static class Konfigurationsablauf
{
    /// <summary>
    /// Die Sachgebiete in der Reihenfolge, in der der Ablauf sie anbietet.
    /// </summary>
    public static IReadOnlyList<Sachgebiet> Reihenfolge { get; } =
        Enum.GetValues<Sachgebiet>();

    /// <summary>
    /// Was in einem Sachgebiet gerade auf der Reihe ist: die
    /// <see cref="Gewicht.Noetig"/>-
    /// Punkte, die noch keinen Wert tragen.
    /// </summary>
    public static IReadOnlyList<Einstellungspunkt> Offen(
        Sachgebiet gebiet, Einstellungen e) =>
        Konfigurationsplan.Gebiet(gebiet).Where(p =>
            p.Gewicht == Gewicht.Noetig && !p.Gefuellt(e)).ToList();

    /// <summary>Der Zustand eines Sachgebiets im Ablauf.</summary>
    public static Gebietszustand Zustand(Sachgebiet gebiet, Einstellungen e)
    {
        // Completion wins over skipping: an area with nothing open counts as finished even if it
        // was once skipped.
        if (Offen(gebiet, e).Count == 0)
            return Gebietszustand.Fertig;

        // An area that still has open points counts as skipped only while IstUebersprungen holds;
        // once more values are set, it reopens.
        return IstUebersprungen(gebiet, e)
            ? Gebietszustand.Uebersprungen
            : Gebietszustand.Offen;
    }

    /// <summary>
    /// Gilt nur, solange im Gebiet nicht mehr Werte gesetzt sind als beim
    /// Überspringen.
    /// </summary>
    public static bool IstUebersprungen(Sachgebiet gebiet, Einstellungen e) =>
        e.UebersprungeneGebiete.TryGetValue(gebiet.ToString(), out int gefuellt) &&
        Konfigurationsplan.Stand(gebiet, e).Gefuellt <= gefuellt;

    /// <summary>
    /// Merkt sich den erreichten Stand. Der Aufrufer speichert.
    /// </summary>
    public static void Ueberspringen(Sachgebiet gebiet, Einstellungen e)
    {
        // Stores the fill count at the moment of skipping, keyed by the enum name. If three values
        // were set then, the skip holds until a fourth is filled.
        e.UebersprungeneGebiete[gebiet.ToString()] =
            Konfigurationsplan.Stand(gebiet, e).Gefuellt;
    }

    /// <summary>
    /// Das nächste Sachgebiet, das noch offene Pflichtpunkte trägt, oder
    /// <c>null</c>, wenn keines mehr offen ist.
    /// </summary>
    public static Sachgebiet? Naechstes(Sachgebiet aktuell, Einstellungen e)
    {
        int index = IndexVon(aktuell);
        // Scans the areas after the current one, then wraps to those before it, and never returns
        // the current area itself. For areas A,B,C,D starting at C, the order is D, A, B.
        foreach (var g in Reihenfolge.Skip(index + 1).Concat(Reihenfolge.Take(index)))
        {
            // Skipped and finished areas are passed over; only areas still open are offered.
            if (Zustand(g, e) == Gebietszustand.Offen)
                return g;
        }
        return null;
    }

    /// <summary>Das vorige Sachgebiet oder <c>null</c> an der Spitze.</summary>
    public static Sachgebiet? Voriges(Sachgebiet aktuell)
    {
        int index = IndexVon(aktuell);
        // The first area has no predecessor; an area missing from the order gives index -1 and
        // also yields null.
        return index > 0 ? Reihenfolge[index - 1] : null;
    }

    /// <summary>
    /// Wie weit der Ablauf ist: Gebiete, die kein offenes Pflichtfeld mehr
    /// tragen, von ihrer Gesamtzahl. Übersprungene zählen mit.
    /// </summary>
    public static (int Erreicht, int Gesamt) Fortschritt(Einstellungen e) =>
        (Reihenfolge.Count(g => Zustand(g, e) != Gebietszustand.Offen),
         Reihenfolge.Count);

    /// <summary>
    /// Returns -1 for a value not in the order; Naechstes then scans from the start.
    /// </summary>
    public static int IndexVon(Sachgebiet gebiet) =>
        Reihenfolge.ToList().IndexOf(gebiet);
}

/// <summary>
/// Ein Auswahleintrag. Der Wert wird in die Einstellung geschrieben, die
/// Anzeige steht im Feld.
/// </summary>
public sealed record Auswahloption(string Wert, string Anzeige);
