using Sendezentrale.Einrichtung;
using NAudio.CoreAudioApi;

namespace Sendezentrale.App;

/// <summary>
/// Windows-Tongeräte. Die Namen kommen so, wie Windows sie für die aktiven
/// Geräte meldet.
/// </summary>
public static class Windowstongeraete
{
    /// <summary>Die aktiven Aufnahmegeräte.</summary>
    public static IReadOnlyList<string> Mikrofone() => Lesen(DataFlow.Capture);

    /// <summary>Die aktiven Wiedergabegeräte.</summary>
    public static IReadOnlyList<string> Wiedergabe() => Lesen(DataFlow.Render);

    /// <summary>Aufnahme- oder Wiedergabegeräte, je nach <paramref name="mikrofon"/>.</summary>
    public static IReadOnlyList<string> Geraete(bool mikrofon) =>
        mikrofon ? Mikrofone() : Wiedergabe();

    /// <summary>
    /// Ersetzt das Auslesen aus Windows, wenn gesetzt; das Argument ist
    /// <c>true</c> für Aufnahmegeräte. Nie gesetzt: Windows unmittelbar.
    /// </summary>
    public static Func<bool, IReadOnlyList<string>>?
        Pruefgeraete { get; set; }

    /// <summary>
    /// Liest die aktiven Geräte einer Richtung aus Windows, sofern
    /// <see cref="Pruefgeraete"/> nicht gesetzt ist.
    /// </summary>
    private static IReadOnlyList<string> Lesen(DataFlow richtung)
    {
        // Read once into a local so a reset between the check and the call cannot leave a null
        // delegate.
        var pruef = Pruefgeraete;
        // The test replacement takes precedence over the environment switch.
        if (pruef is not null)
            return pruef(richtung == DataFlow.Capture);

        // Mit SZ_OHNE_OBS=1 liest das Programm keine Geräte.
        if (Environment.GetEnvironmentVariable("SZ_OHNE_OBS") == "1")
            return [];
        // Any failure here, including a missing audio service, yields an empty list just like the
        // switch above.
        try
        {
            using var abzaehler = new MMDeviceEnumerator();
            var geraete = abzaehler
                .EnumerateAudioEndPoints(richtung, DeviceState.Active)
                .Select(g => g.FriendlyName);
            // The lazy name query is handed to Ordnen inside the using block, before the
            // enumerator is disposed.
            return Windowston.Ordnen(geraete);
        }
        catch
        {
            // Scheitert das Auslesen, gibt es keine Geräte.
            return [];
        }
    }
}
