namespace Sendezentrale.Regie;

/// <summary>
/// Was beim Sendeende mit der Aufnahmedatei geschieht.
/// </summary>
public enum Aufnahmewahl
{
    /// <summary>Nicht hochladen.</summary>
    NichtHochladen,
    /// <summary>Hochladen.</summary>
    Hochladen,
    /// <summary>Lokal liegenlassen.</summary>
    ObenLassen,
    /// <summary>Lokal löschen.</summary>
    ObenLoeschen,
}
