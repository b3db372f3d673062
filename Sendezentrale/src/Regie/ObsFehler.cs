namespace Sendezentrale.Regie;

/// <summary>Fehler, den OBS mit einem Fehlercode meldet.</summary>
public sealed class ObsFehler : System.Exception
{
    /// <summary>Der Fehler mit dem Code aus dem requestStatus und dem Kommentar von OBS.</summary>
    public ObsFehler(int code, string meldung) : base(meldung) => Code = code;

    /// <summary>
    /// The numeric error code OBS reported along with the failure.
    /// </summary>
    public int Code { get; }
}
