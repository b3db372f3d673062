using Sendezentrale.Einrichtung;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// <summary>
/// Erst der lebendige WebSocket entscheidet, ob OBS an der Fernsteuerung hängt — nicht der Prozess.
/// </summary>
internal static class Obsbereitschaft
{
    /// <summary>Wie lange höchstens darauf gewartet wird, dass OBS an der Fernsteuerung antwortet.</summary>
    public static readonly TimeSpan Geduld = TimeSpan.FromSeconds(90);

    /// <summary>Fragt OBS einmal nach den Szenensammlungen.</summary>
    public static async Task<bool> AntwortetAsync(Obsbefund befund, TimeSpan? frist = null)
    {
        // Without a ready setup or a running process there is nothing to ask, so no connection is
        // tried.
        if (!befund.Bereit || !ObsProgramm.Laeuft()) return false;
        try
        {
            // Bliebe OBS still, endete das Warten mit der Frist.
            using var abbruch = new CancellationTokenSource(frist ?? TimeSpan.FromSeconds(5));
            // The password is sent only when the setup says one is needed, otherwise an empty
            // string.
            await using var obs = new ObsVerbindung(befund.Adresse,
                befund.KennwortNoetig ? befund.Kennwort : string.Empty);
            await obs.VerbindenAsync(abbruch.Token);
            await obs.SzenensammlungenAsync(abbruch.Token);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>OBS starten, falls es nicht läuft — und warten, bis es an der Fernsteuerung antwortet.</summary>
    /// <returns>Erfolg und, im Misserfolg, der Rat, der ins Sendepult gehört.</returns>
    public static async Task<(bool Laeuft, string Meldung)> SicherstellenAsync(
        Obsbefund befund, string obsPfad, Action<string>? melden = null, TimeSpan? geduld = null)
    {
        // An unready setup cannot be fixed by starting OBS, so its own advice is returned.
        if (!befund.Bereit) return (false, befund.Rat);
        if (await AntwortetAsync(befund)) return (true, string.Empty);
        // OBS fährt gerade herunter: lieber einen frischen starten als den fallenden
        // Prozess mit der Fernsteuerung verwechseln.
        if (!ObsProgramm.Laeuft() || ObsProgramm.FaehrtHerunter())
        {
            // A null obsPfad is passed on as an empty string, so Finden always gets a string.
            var pfad = ObsProgramm.Finden(obsPfad ?? string.Empty);
            if (pfad is null)
                return (false, T("OBS läuft nicht, und obs64.exe wurde nicht gefunden. Den Pfad trägst du unter ⚙ Einstellungen → OBS ein («Wo OBS liegt»)."));
            melden?.Invoke(T("OBS wird gestartet …"));
            if (!await ObsProgramm.StartenAsync(pfad, TimeSpan.FromSeconds(2)))
                return (false, T("OBS liess sich nicht starten: {0}", pfad));
        }

        // Warten, bis OBS an der Fernsteuerung antwortet.
        var ende = DateTime.Now + (geduld ?? Geduld);
        // The loop waits two seconds before each check, so the first check after a start comes two
        // seconds in, and the last one can end slightly after the deadline.
        while (DateTime.Now < ende)
        {
            await Task.Delay(2000);
            if (await AntwortetAsync(befund)) return (true, string.Empty);
            // The remaining seconds are counted down from the deadline, not from the number of
            // tries.
            melden?.Invoke(T("Warte auf OBS … {0:00} s", (ende - DateTime.Now).TotalSeconds));
        }
        return (false, T("OBS antwortet nicht an der Fernsteuerung. In OBS: Werkzeuge → WebSocket-Servereinstellungen → «WebSocket-Server aktivieren»."));
    }
}
