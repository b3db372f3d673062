namespace Sendezentrale.Regie;

/// <summary>
/// Die Entscheidung über einen Profilwechsel in OBS.
/// </summary>
public enum Profilentscheid
{
    /// <summary>
    /// Nichts is zero, so an unset Profilentscheid defaults to doing nothing.
    /// </summary>
    Nichts,
    Wechseln,
    FehltInObs,
    SendetSchon,
    NimmtAuf,
}
