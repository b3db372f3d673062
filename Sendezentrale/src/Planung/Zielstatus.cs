namespace Sendezentrale.Planung;

/// <summary>
/// Werte des Zielstatus.
/// </summary>
public static class Zielstatus
{
    /// <summary>
    /// The non-finish states use short lowercase codes instead of the German member names.
    /// </summary>
    public const string ImZiel = "ziel";
    public const string Ausfall = "dnf";
    public const string Disqualifiziert = "dsq";
    public const string NichtGestartet = "dns";
}
