using System;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace Regieknopf;

// ============================================================================
//  Regieknopf — Stream-Deck-Knopf der regie-sendezentrale.
//  Winzige Brücke: liest den Befehl (aus dem Dateinamen oder als erstem Argument)
//  und meldet ihn an die Sendezentrale weiter. Mehr nicht — die ganze Intelligenz
//  steht im Fernbedienungs-Schalter (OBS-Seite) der Sendezentrale.
//
//  Aufruf:   Regieknopf.exe start | pause | clip | ende | weiter | stand [port]
//  Datei:    Kopie bzw. Verknüpfung als  Regieknopf-start.exe / -pause / -clip / -ende
//            → der Befehl steht hinter dem letzten «-».
//  Port:     Standard 8790 oder als zweites Argument.
// ============================================================================
internal static class Program
{
    private static readonly string[] Befehle =
        { "start", "pause", "clip", "ende", "stand", "weiter", "partnerbild", "raid", "live" };

    [STAThread]
    private static int Main(string[] args)
    {
        var befehl = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
        var port = 8790;
        // A port that does not parse or is 1024 or lower is ignored without notice, and the
        // default 8790 is kept.
        if (args.Length > 1 && int.TryParse(args[1], out var p) && p > 1024) port = p;

        // Befehl aus dem Dateinamen holen: «Regieknopf-pause» → «pause».
        if (befehl.Length == 0)
        {
            var stamm = System.IO.Path.GetFileNameWithoutExtension(
                System.Reflection.Assembly.GetEntryAssembly()?.Location
                ?? Environment.GetCommandLineArgs()[0]).ToLowerInvariant();
            var teile = stamm.Split('-', '_', ' ');
            // Only the part after the last '-', '_' or space counts, so "Regieknopf-pause" gives
            // "pause". A name without any separator yields no command and ends in the usage box.
            if (teile.Length > 1) befehl = teile[teile.Length - 1];
        }

        // This list holds more commands than the usage text names. Anything else, including an
        // empty command, exits with 2.
        if (!Befehle.Contains(befehl))
        {
            MessageBox.Show(
                "Aufruf: Regieknopf.exe start | pause | clip | ende | weiter | stand [port]\n\n" +
                "Im Stream Deck: Aktion «System → Öffnen», App/Datei = \"…\\Regieknopf.exe\" pause\n" +
                "— oder ohne Tippen eine der Dateien Regieknopf-start.exe, Regieknopf-pause.exe, " +
                "Regieknopf-clip.exe, Regieknopf-ende.exe wählen.",
                "Regieknopf", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 2;
        }

        try
        {
            // A timeout after 15 seconds throws and is reported by the catch below as "not
            // answering".
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // No message loop runs here, so the button blocks until the reply arrives before
            // choosing the exit code.
            using var antwort = http.GetAsync($"http://127.0.0.1:{port}/regie/{befehl}").GetAwaiter().GetResult();
            // The body is read before checking the status so a refusal can show the server's text.
            var inhalt = antwort.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (antwort.IsSuccessStatusCode)
            {
                // Only "stand" shows its reply. Other commands succeed silently with exit code 0.
                if (befehl == "stand")
                    MessageBox.Show(inhalt, "Regie", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            MessageBox.Show($"Die Regie hat den Befehl «{befehl}» nicht angenommen ({(int)antwort.StatusCode}):\n{inhalt}",
                "Regieknopf", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Die Sendezentrale antwortet nicht auf Port {port}.\n\n" +
                "Läuft sie? Ist die Fernbedienung in den Einstellungen (OBS) eingeschaltet?\n\n" + ex.Message,
                "Regieknopf", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
