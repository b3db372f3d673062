using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

/// <summary>
/// Reine Entscheidungen des Sendeablaufs — getrennt vom Steuerungsfenster und vom Ablaufrechner, damit sie sich ohne
/// Sender, OBS und Uhr prüfen lassen (die Doppeldruck-Sperre und das, was nach dem Ende einer Aufnahme passiert).
/// </summary>
public static class Sendeablaufregeln
{
    /// <summary>
    /// Innerhalb dieser kurzen Frist nach dem Start gilt Starten als Doppeldruck (Doppelklick, zweimal Leertaste).
    /// </summary>
    public static readonly System.TimeSpan Doppeldruckfrist = System.TimeSpan.FromSeconds(1.5);

    /// <summary>Doppeldruck noch innerhalb der Doppeldruck-Sperre?</summary>
    public static bool Doppeldruck(System.DateTime beginn, System.DateTime jetzt) => jetzt >= beginn && jetzt - beginn < Doppeldruckfrist;

    /// <summary>
    /// Was nach dem Ende einer OBS-Aufnahme mit dem gerade fertigen Mitschnitt geschieht (oder nicht).
    /// <paramref name="markiert"/>: der Aufnahmeknopf stand vor Ende an.
    /// </summary>
    public static Aufnahmeziel NachDerAufnahme(bool markiert, bool uploadAn, bool youtubeLiefMit, bool aufnahmeZusaetzlich)
    {
        // The order decides the result: if the record button was not marked, nothing else matters.
        if (!markiert) return Aufnahmeziel.OhneSendung;
        if (!uploadAn) return Aufnahmeziel.UploadAus;            // gemerkt, bewusst nicht gesendet
        // For example, if YouTube ran along and no extra recording was requested, the file stays
        // local because the stream already was the broadcast.
        if (youtubeLiefMit && !aufnahmeZusaetzlich) return Aufnahmeziel.Lokal;     // YouTube ist ohnehin die Sendung
        return Aufnahmeziel.Hochladen;
    }
}
