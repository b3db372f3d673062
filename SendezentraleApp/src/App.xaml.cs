using System.Diagnostics;
using System.Windows;
using Sendezentrale.Import;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Hoert auf den Schalter <c>--versteckt</c>: die Sendezentrale startet dann neben der Uhr, ohne Fenster.
/// </summary>
public partial class App : Application
{
    private const string Laufzeichen = "SendezentraleLaeuft";
    /// <summary>
    /// The field keeps the mutex alive; if it were collected, a second instance could start.
    /// </summary>
    private System.Threading.Mutex _laeuft;      // haelt die Einzelfassung, bis das Programm endet

    /// <summary>Schalter, mit dem sich ein neuer Lauf beim Beenden des alten startet.</summary>
    public const string SchalterNeustart = "--neustart";

    public static bool Versteckt { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Versteckt = e.Args.Any(a => a.Equals("--versteckt", StringComparison.OrdinalIgnoreCase));

        // Nur EINE Fassung.
        _laeuft = new System.Threading.Mutex(true, Laufzeichen, out bool erster);
        if (!erster)
        {
            // Beim Neustart endet die vorige Fassung womoeglich gerade erst: bis zu zehn Sekunden
            // auf ihr Laufzeichen warten, ehe gegangen wird.
            if (e.Args.Any(a => a.Equals(SchalterNeustart, StringComparison.OrdinalIgnoreCase)))
            {
                // The handle is released before each retry, so only a handle that really owns the
                // mutex is kept.
                _laeuft.Dispose();
                // 40 tries at 250 ms give about ten seconds for the previous instance to exit.
                for (int versuch = 0; versuch < 40 && !erster; versuch++)
                {
                    Thread.Sleep(250);
                    _laeuft = new System.Threading.Mutex(true, Laufzeichen, out erster);
                    if (!erster) _laeuft.Dispose();
                }
            }
            if (!erster)
            {
                // A hidden start shows no box, so a second autostart ends silently.
                if (!Versteckt)
                    MessageBox.Show(
                        "Die Sendezentrale läuft bereits — sie liegt neben der Uhr.\n\n" +
                        "Ein zweites Fenster wird nicht geöffnet: Zwei Fassungen, die gleichzeitig " +
                        "senden und speichern, könnten sich gegenseitig Daten überschreiben.",
                        "Läuft schon", MessageBoxButton.OK, MessageBoxImage.Information);
                // Shutdown does not end OnStartup, so the return is needed to skip building the
                // main window.
                Shutdown();
                return;
            }
        }

        // Das Programm endet nur ausdruecklich, nicht mit dem letzten Fenster — es liegt auch
        // ohne Fenster neben der Uhr.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Sprache.Setzen(Sprache.Laden());
        Uebersetzer.Einschalten();
        // Order matters: the import must see the restored database, not the one about to be
        // replaced.
        ZurueckgeholteDatenbankUebernehmen();     // vor dem ersten Import
        ErststartImport();
        var fenster = new MainWindow();
        MainWindow = fenster;
        // Even a hidden start creates the main window, so it exists and can be shown later.
        if (!Versteckt) fenster.Show();
    }

    /// <summary>
    /// Eine aus der Sicherung <b>zurueckgeholte Datenbank</b> wird <b>vor</b> dem ersten Fenster
    /// uebernommen. Scheitert die Uebernahme, landet ein Hinweis: der alte Stand ist noch da, und
    /// die Datei bleibt fuer den naechsten Start.
    /// </summary>
    private static void ZurueckgeholteDatenbankUebernehmen()
    {
        try
        {
            if (!Sendezentrale.Betrieb.Wiederherstellung.BeimStartUebernehmen())
                return;
            MessageBox.Show(Sprache.T(
                "Die Termine aus der Sicherung sind jetzt in Betrieb.\n\n" +
                "Der vorige Stand liegt unversehrt im Datenordner (sendezentrale.db.ersetzt-…) und in " +
                "der Sicherung, die vor dem Einspielen angelegt wurde."),
                Sprache.T("Aus der Sicherung übernommen"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Sprache.T(
                "Die zurückgeholte Datenbank konnte nicht übernommen werden:\n\n{0}\n\n" +
                "Die Sendezentrale startet mit dem bisherigen Stand. Die wartende Datei bleibt liegen — " +
                "der nächste Start versucht es erneut.", ex.Message),
                Sprache.T("Übernahme gescheitert"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Beim ersten Start uebernimmt die Sendezentrale einmalig die Streaming-Daten der
    /// Shop-Verwaltung und zeigt, was uebernommen wurde.
    /// Ein Misserfolg weist nur auf sich hin (<c>MessageBox</c>), er bremst die Sendezentrale
    /// nicht aus.
    /// </summary>
    private static void ErststartImport()
    {
        try
        {
            if (!ShopVerwaltungImport.Noetig()) return;

            var bericht = ShopVerwaltungImport.Uebernehmen();
            if (!bericht.EtwasUebernommen) return;

            Berichtfenster.Zeigen(
                Sprache.T("Übernommen aus der Shop-Verwaltung"),
                Sprache.T("Die Sendezentrale startet zum ersten Mal und hat deine Streaming-Daten aus der " +
                          "Shop-Verwaltung übernommen. Dort bleibt alles unverändert liegen."),
                bericht.Zeilen);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Sprache.T(
                "Die Daten aus der Shop-Verwaltung konnten nicht vollständig übernommen werden:\n\n{0}\n\n" +
                "Die Sendezentrale startet trotzdem — mit Vorgabewerten. Termine und Zugänge lassen sich " +
                "in den Einstellungen neu eintragen.", ex.Message),
                Sprache.T("Übernahme unvollständig"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Startet beim Beenden einen <b>neuen Lauf</b> mit dem Schalter <see cref="SchalterNeustart"/>.
    /// </summary>
    public static bool NeuStarten { get; set; }

    protected override void OnExit(ExitEventArgs e)
    {
        // The mutex is released before the new process starts, so its wait loop can take over the
        // name.
        _laeuft?.Dispose();
        _laeuft = null;
        // Der neue Lauf wartet auf das freigegebene Laufzeichen.
        if (NeuStarten && Environment.ProcessPath is { } exe)
        {
            // Because of UseShellExecute = false, the executable path starts directly with the
            // restart switch as its only argument.
            try { Process.Start(new ProcessStartInfo(exe, SchalterNeustart) { UseShellExecute = false }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { /* Start nicht moeglich */ }
        }
        base.OnExit(e);
    }
}
