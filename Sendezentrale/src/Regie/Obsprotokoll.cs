using System.Diagnostics;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Regie;

/// <summary>
/// Ließ sich das Overlay überhaupt zeichnen — aus OBS' eigenem Protokoll.
/// <para>
/// OBS nennt ein Scheitern seiner Browser-Komponente im Protokoll — <c>CEF failed to initialize</c>. Welches
/// Protokoll zu einem laufenden OBS gehört, sagt <see cref="ObsProgramm.ProtokollZu"/>.
/// </para>
/// </summary>
public static class Obsprotokoll
{
    /// <summary>Der Ordner, in den OBS sein Protokoll schreibt.</summary>
    public static string Standardordner => Path.Combine(Sendezentrale.Einrichtung.Obsprofil.Wurzel, "logs");

    /// <summary>Das Protokoll, das OBS zuletzt geschrieben hat — <c>null</c>, wenn der Ordner keines bereithält.</summary>
    public static string? Neuestes(string? ordner = null)
    {
        var ziel = ordner ?? Standardordner;
        try
        {
            // Newest means the latest write time, not the name; ties keep an arbitrary order. Only
            // *.txt files count as logs.
            return Directory.Exists(ziel) ? new DirectoryInfo(ziel).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Eine Warnung in Klartext, falls das neueste Protokoll eine birgt — sonst <c>null</c>.</summary>
    public static string? Warnung(string? ordner = null)
    {
        var protokoll = Neuestes(ordner);
        if (protokoll is null)
        {
            return null;
        }

        try
        {
            // ReadWrite sharing is needed because the newest log usually still belongs to a
            // running instance that holds it open for writing.
            using var strom = new FileStream(protokoll, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zeilen = new StreamReader(strom);
            return Deuten(zeilen.ReadToEnd());
        }
        catch (IOException)
        {
            // A read failure yields no warning rather than an exception to the caller.
            return null;
        }
    }

    /// <summary>Ob das Overlay dauerhaft gescheitert ist — aus dem Protokoll eines laufenden OBS.</summary>
    public static bool BrowserKaputt(string? ordner = null)
    {
        try
        {
            // Matched by process name, so every running "obs64" instance is checked; one instance
            // whose log shows the failure is enough for true.
            foreach (var prozess in Process.GetProcessesByName("obs64"))
            {
                using (prozess)
                {
                    try
                    {
                        // StartTime can throw for a process that has exited or that may not be
                        // read; that only skips this one instance.
                        if (BrowserKaputt(prozess.StartTime, ordner))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Startzeit nicht lesbar — weiter mit dem nächsten Prozess.
                    }
                }
            }
        }
        catch (Exception)
        {
            // Ohne Prozessliste ist keine Aussage möglich.
        }

        // False also when no instance runs or the process list cannot be read.
        return false;
    }

    /// <summary>Ob OBS — der seit <paramref name="gestartet"/> läuft — sein Overlay nie hat zeichnen können, aus <b>dessen</b> Protokoll.</summary>
    /// <remarks>
    /// Kein Protokoll zu finden sagt nichts: dann wird <c>false</c> geliefert.
    /// </remarks>
    public static bool BrowserKaputt(DateTime gestartet, string? ordner = null)
    {
        // Passing the start time picks the log of that very instance rather than the newest one,
        // which may belong to another run.
        var protokoll = ObsProgramm.ProtokollZu(gestartet, ordner ?? Standardordner);
        if (protokoll is null)
        {
            return false;
        }

        try
        {
            // FileShare.ReadWrite and Delete let the file open while the running instance still
            // writes to it, or rotates and removes it.
            using var strom = new FileStream(protokoll, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var zeilen = new StreamReader(strom);
            return CefGescheitert(zeilen.ReadToEnd());
        }
        catch (IOException)
        {
            // An unreadable log counts like a missing one: no finding, so false.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ob OBS seine Browser-Komponente nie in Gang gebracht hat — das Overlay zeichnet dann nichts, egal wie es
    /// eingerichtet ist.
    /// </summary>
    public static bool CefGescheitert(string protokoll) =>
        (protokoll ?? string.Empty).Contains("CEF failed to initialize", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Meldung in Klartext dazu.</summary>
    public static string? Deuten(string protokoll) => CefGescheitert(protokoll)
        ? Sprache.T("⚠ OBS hat seine Browser-Komponente nicht gestartet (im OBS-Protokoll: «CEF failed to initialize»). Damit bleiben ALLE Browserquellen schwarz — auch das Overlay, egal wie es eingerichtet ist. Das lässt sich nur im OBS beheben: OBS beenden, warten bis obs64.exe wirklich weg ist, OBS neu starten. Kommt es wieder, den Ordner %APPDATA%\\obs-studio\\plugin_config\\obs-browser umbenennen — OBS legt ihn neu an.")
        : null;
}
