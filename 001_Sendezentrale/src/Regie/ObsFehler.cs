namespace Sendezentrale.Regie;

/// <summary>Fehler, den OBS mit einem Fehlercode meldet.</summary>
public sealed class ObsFehler : System.Exception
{
    /// <summary>
    /// The numeric error code OBS reported along with the failure.
    /// </summary>
    public int Code { get; }
}
