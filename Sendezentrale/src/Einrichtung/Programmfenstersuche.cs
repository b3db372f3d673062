using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Sendezentrale.Einrichtung;

/// <summary>
/// Die sichtbaren Fenster der laufenden Programme, so wie OBS sie für eine Fensteraufnahme
/// anbietet: Titel, Fensterklasse und Programm. Gelesen über Windows (EnumWindows); ausserhalb
/// von Windows ist die Liste leer.
/// </summary>
public static class Programmfenstersuche
{
    /// <summary>Alle sichtbaren Fenster der obersten Ebene, ohne Werkzeugfenster, in der
    /// Reihenfolge von Windows (vorderstes zuerst).</summary>
    public static IReadOnlyList<Programmfenster> Alle()
    {
        var fenster = new List<Programmfenster>();
        if (!OperatingSystem.IsWindows()) return fenster;

        // One process usually owns several windows, so each program name is looked up once.
        var programme = new Dictionary<uint, string>();
        EnumWindows((griff, _) =>
        {
            // Owned windows (dialogs, tool palettes) belong to another window and are no capture
            // target of their own.
            if (!IsWindowVisible(griff) || GetWindow(griff, GwOwner) != IntPtr.Zero
                || (GetWindowLongPtr(griff, GwlExstyle).ToInt64() & WsExToolwindow) != 0)
                return true;
            GetWindowThreadProcessId(griff, out uint prozess);
            if (!programme.TryGetValue(prozess, out string? programm))
                programme[prozess] = programm = Programmname(prozess);
            // A process that ended meanwhile has no name; its window is gone as well.
            if (programm.Length > 0)
                fenster.Add(new Programmfenster(Titel(griff), Klasse(griff), programm));
            return true;
        }, IntPtr.Zero);
        return fenster;
    }

    /// <summary>Die Fenster von Discord mit Titel (im Titel steht der Kanal), ohne Doppelte.
    /// <paramref name="vorrat"/> ist eine schon gelesene Fensterliste — ohne sie wird selbst
    /// gesucht.</summary>
    public static IReadOnlyList<Programmfenster> Discordfenster(IEnumerable<Programmfenster>? vorrat = null) =>
        (vorrat ?? Alle())
            .Where(f => f.Titel.Length > 0 && f.Programm.Equals("Discord.exe", StringComparison.OrdinalIgnoreCase))
            .GroupBy(f => f.Kennung, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

    private static string Titel(IntPtr griff)
    {
        int laenge = GetWindowTextLength(griff);
        if (laenge <= 0) return string.Empty;
        var text = new StringBuilder(laenge + 1);
        GetWindowText(griff, text, text.Capacity);
        return text.ToString();
    }

    private static string Klasse(IntPtr griff)
    {
        // Window class names are at most 256 characters long.
        var text = new StringBuilder(257);
        return GetClassName(griff, text, text.Capacity) > 0 ? text.ToString() : string.Empty;
    }

    /// <summary>Der Dateiname des Programms, wie OBS ihn führt (<c>Discord.exe</c>).</summary>
    private static string Programmname(uint prozess)
    {
        try
        {
            using var p = Process.GetProcessById((int)prozess);
            return p.ProcessName + ".exe";
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
        {
            return string.Empty;
        }
    }

    private const int GwOwner = 4;
    private const int GwlExstyle = -20;
    private const long WsExToolwindow = 0x00000080;

    private delegate bool FensterRueckruf(IntPtr griff, IntPtr wert);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(FensterRueckruf rueckruf, IntPtr wert);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr griff);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr griff, int art);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr griff, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr griff, out uint prozess);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr griff);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr griff, StringBuilder text, int laenge);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr griff, StringBuilder text, int laenge);
}
