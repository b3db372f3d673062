namespace Sendezentrale.Regie;

/// <summary>
/// Die Wartelogik für eine entstehende Aufnahmedatei: bleibt sie mehrere Messungen in Folge gleich groß und ist lesbar
/// (MKV fünfmal, sonst dreimal), ist sie fertig. Eine Minute ohne Änderung führt zum Aufgeben.
/// </summary>
public sealed class Dateiwache
{
    public static readonly System.TimeSpan Geduld = System.TimeSpan.FromSeconds(60);

    private System.DateTime _letzteAenderung;
    /// <summary>
    /// MinValue makes the first measurement always count as a change, so counting starts from a
    /// real size.
    /// </summary>
    private long _zuletzt = long.MinValue;
    private int _gleich;

    public Dateiwache(System.DateTime beginn) => _letzteAenderung = beginn;

    /// <summary>Ein Augenblick: Größe, Lesbarkeit, Ablauf. Das Ergebnis sagt, was der Beobachter tut.</summary>
    public Dateistand Messen(long groesse, bool lesbar, bool mkv, System.DateTime jetzt)
    {
        // Any change in size resets both the equal counter and the patience clock.
        if (groesse != _zuletzt) { _zuletzt = groesse; _gleich = 0; _letzteAenderung = jetzt; }
        else if (groesse > 0) _gleich++;
        // A size of zero never counts as stable. The first reading only sets the baseline, so MKV
        // needs six readings of the same size (five repeats) and other files need four.
        if (groesse > 0 && lesbar && _gleich >= (mkv ? 5 : 3)) return Dateistand.Fertig;
        // Patience counts from the last change, or from construction, so a file that never grows
        // gives up after 60 seconds.
        return jetzt - _letzteAenderung >= Geduld ? Dateistand.Aufgeben : Dateistand.Warten;
    }
}
