using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Sendezentrale.Einrichtung;

namespace Sendezentrale.Regie;

/// <summary>
/// Das installierte OBS auf diesem Rechner: sein Prozess (obs64), sein Protokollordner
/// (%APPDATA%\obs-studio\logs) und seine Szenensammlungen — starten, beenden und, wenn es beim
/// Herunterfahren hängen bleibt, abschiessen.
/// <para>
/// Ob ein laufendes OBS schon herunterfährt, steht in seinem eigenen Protokoll: OBS schreibt
/// «==== Shutting down» hinein, sobald es seine Einstellungen gesichert hat.
/// </para>
/// </summary>
public static class ObsProgramm
{
    /// <summary>Der Prozessname von OBS (obs64.exe).</summary>
    private const string Prozessname = "obs64";

    /// <summary>Die Zeile, mit der OBS im Protokoll sein Herunterfahren beginnt.</summary>
    private const string Herunterfahrzeile = "==== Shutting down";

    /// <summary>Ein OBS, das im Herunterfahren hing und beendet wurde: Prozess, Start und die Uhrzeit aus seinem Protokoll.</summary>
    public sealed record Haenger(int Id, DateTime Gestartet, string Herunterfahren);

    /// <summary>Der Ordner, in den OBS seine Protokolle schreibt.</summary>
    public static string Protokollordner => Obsprotokoll.Standardordner;

    /// <summary>Läuft ein OBS?</summary>
    public static bool Laeuft()
    {
        var laeuft = false;
        foreach (var prozess in Prozesse())
        {
            using (prozess)
            {
                try
                {
                    laeuft |= !prozess.HasExited;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // HasExited may be denied for a process of another user; it is there.
                    laeuft = true;
                }
            }
        }
        return laeuft;
    }

    /// <summary>Fährt ein laufendes OBS gerade herunter (laut seinem Protokoll)?</summary>
    public static bool FaehrtHerunter()
    {
        var laeufer = Laeufer();
        try
        {
            return laeufer.Any(l => l.Herunterfahren is not null);
        }
        finally
        {
            foreach (var l in laeufer)
                l.Prozess.Dispose();
        }
    }

    /// <summary>
    /// Das Protokoll des OBS, das zu <paramref name="gestartet"/> (Ortszeit) gestartet wurde —
    /// OBS benennt jedes nach seinem Start («2025-03-14 19-58-02.txt»); null, wenn keines passt.
    /// </summary>
    public static string? ProtokollZu(DateTime gestartet, string ordner)
    {
        try
        {
            if (!Directory.Exists(ordner))
                return null;
            // The name is cut to whole seconds and written a moment after the process starts: the
            // first log from two seconds before the start up to two minutes after it belongs to it.
            return new DirectoryInfo(ordner).GetFiles("*.txt")
                .Select(f => (f.FullName, Zeit: Anfang(f)))
                .Where(p => p.Zeit >= gestartet.AddSeconds(-2) && p.Zeit <= gestartet.AddMinutes(2))
                .OrderBy(p => p.Zeit)
                .Select(p => p.FullName)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Der Start aus dem Dateinamen; trägt er keinen, die Anlagezeit der Datei.</summary>
    private static DateTime Anfang(FileInfo datei)
        => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(datei.Name), "yyyy-MM-dd HH-mm-ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeit)
            ? zeit
            : datei.CreationTime;

    /// <summary>
    /// Der Weg zu obs64.exe: der eingetragene, wenn es ihn gibt; sonst der des laufenden oder
    /// des auf dem Rechner gefundenen OBS; null, wenn keins da ist.
    /// </summary>
    public static string? Finden(string? eingetragen)
    {
        var pfad = (eingetragen ?? string.Empty).Trim().Trim('"');
        return pfad.Length > 0 && File.Exists(pfad) ? pfad : Obssammlungsdatei.ErkanntesProgramm();
    }

    /// <summary>Gibt es in OBS eine Szenensammlung dieses Namens?</summary>
    public static bool SammlungVorhanden(string name)
        => name.Trim().Length > 0 && Obssammlungsdatei.Lesen(name) is not null;

    /// <summary>
    /// OBS starten — im eigenen Ordner, wie OBS es verlangt, und gleich mit der Sammlung, wenn es
    /// sie gibt. <see langword="true"/>, wenn es nach <paramref name="warten"/> noch läuft;
    /// <see langword="false"/>, wenn schon eines lief oder das neue gleich wieder endete.
    /// </summary>
    public static async Task<bool> StartenAsync(string pfad, TimeSpan warten, string? sammlung = null)
    {
        if (Laeuft())
            return false;
        var start = new ProcessStartInfo(pfad)
        {
            // OBS finds its data only relative to bin\64bit; started elsewhere it stops at once.
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(pfad)) ?? string.Empty,
            UseShellExecute = false,
        };
        if (sammlung is { Length: > 0 } && SammlungVorhanden(sammlung))
        {
            start.ArgumentList.Add("--collection");
            start.ArgumentList.Add(sammlung.Trim());
        }
        using var prozess = Process.Start(start);
        if (prozess is null)
            return false;
        await Task.Delay(warten);
        return !prozess.HasExited;
    }

    /// <summary>
    /// Jedes OBS bitten, sich zu schliessen (wie ein Klick auf das Fenster-X), und bis
    /// <paramref name="geduld"/> warten. <see langword="true"/>, wenn danach keines mehr läuft.
    /// Nachfragen von OBS beantwortet es nicht.
    /// </summary>
    public static async Task<bool> BeendenAsync(TimeSpan geduld, CancellationToken abbruch = default)
    {
        var ende = DateTime.UtcNow + geduld;
        foreach (var prozess in Prozesse())
        {
            using (prozess)
            {
                try
                {
                    prozess.CloseMainWindow();
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            }
        }
        // Checked every 250 ms; the last check falls on the end of the patience.
        while (Laeuft())
        {
            var rest = ende - DateTime.UtcNow;
            if (rest <= TimeSpan.Zero)
                break;
            await Task.Delay(rest < TimeSpan.FromMilliseconds(250) ? rest : TimeSpan.FromMilliseconds(250), abbruch);
        }
        return !Laeuft();
    }

    /// <summary>
    /// Jedes OBS abschiessen, das laut Protokoll schon herunterfährt und noch läuft — es hat seine
    /// Einstellungen da schon gesichert. Je Prozess wird bis <paramref name="geduld"/> (sonst 5 s)
    /// gewartet, dass er weg ist. Ein OBS mit offener Nachfrage fährt noch nicht herunter und
    /// bleibt.
    /// </summary>
    public static async Task<IReadOnlyList<Haenger>> HaengendeBeendenAsync(CancellationToken abbruch = default, TimeSpan? geduld = null)
    {
        var beendet = new List<Haenger>();
        var laeufer = Laeufer();
        try
        {
            foreach (var (prozess, gestartet, herunterfahren) in laeufer)
            {
                if (herunterfahren is null)
                    continue;
                try
                {
                    prozess.Kill();
                    using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                    frist.CancelAfter(geduld ?? TimeSpan.FromSeconds(5));
                    try
                    {
                        await prozess.WaitForExitAsync(frist.Token);
                    }
                    catch (OperationCanceledException) when (!abbruch.IsCancellationRequested) { }
                    beendet.Add(new Haenger(prozess.Id, gestartet, herunterfahren));
                }
                // Already gone by itself, or not ours to end: nothing to report.
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            }
        }
        finally
        {
            foreach (var l in laeufer)
                l.Prozess.Dispose();
        }
        return beendet;
    }

    private static Process[] Prozesse()
    {
        try
        {
            return Process.GetProcessesByName(Prozessname);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Die laufenden OBS mit ihrem Start und, wenn ihr Protokoll es sagt, der Uhrzeit ihres
    /// Herunterfahrens. Der Aufrufer gibt die Prozesse frei.
    /// </summary>
    private static List<(Process Prozess, DateTime Gestartet, string? Herunterfahren)> Laeufer()
    {
        var liste = new List<(Process, DateTime, string?)>();
        foreach (var prozess in Prozesse())
        {
            try
            {
                if (prozess.HasExited)
                {
                    prozess.Dispose();
                    continue;
                }
                var gestartet = prozess.StartTime;
                liste.Add((prozess, gestartet, Herunterfahrzeit(ProtokollZu(gestartet, Protokollordner))));
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // Start time not readable: nothing is known about this one.
                prozess.Dispose();
            }
        }
        return liste;
    }

    /// <summary>Die Uhrzeit (hh:mm:ss) der Zeile «==== Shutting down» im Protokoll; null, wenn sie fehlt.</summary>
    internal static string? Herunterfahrzeit(string? protokoll)
    {
        if (protokoll is null)
            return null;
        try
        {
            // Shared read, write and delete: the running OBS still holds its log open.
            using var zeilen = new StreamReader(new FileStream(protokoll, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete));
            while (zeilen.ReadLine() is { } zeile)
            {
                var stelle = zeile.IndexOf(Herunterfahrzeile, StringComparison.Ordinal);
                if (stelle < 0)
                    continue;
                // Lines begin with the time, «19:58:02.123: ==== Shutting down …».
                var zeit = zeile[..stelle].Trim().TrimEnd(':');
                var punkt = zeit.IndexOf('.');
                return punkt > 0 ? zeit[..punkt] : zeit;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
