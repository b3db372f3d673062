namespace Sendezentrale.Regie;

/// <summary>
/// Das Ergebnis der Aufnahmeprüfung am Sendeende.
/// </summary>
public enum Aufnahmeziel
{
    /// <summary>
    /// Members number from zero by position, so reordering changes their integer values.
    /// </summary>
    Hochladen,
    OhneSendung,
    UploadAus,
    Lokal,
}
