using System.Text.Json;
using System.Text.Json.Nodes;
using Sendezentrale.Regie;

namespace Sendezentrale.Einrichtung;

/// <summary>Was über OBS auf diesem Rechner bekannt ist: ob und wo das Programm liegt, ob die
/// Einstellungen der Fernsteuerung gelesen wurden, ob sie eingeschaltet ist, Port und Kennwort.
/// <see cref="Rat"/> sagt, was fehlt; leer, wenn alles bereit ist.</summary>
/// <param name="Gefunden">obs64.exe liegt auf diesem Rechner.</param>
/// <param name="Programm">Der Pfad zur obs64.exe; leer, wenn nicht gefunden.</param>
/// <param name="Gelesen">Die Einstellungen der Fernsteuerung wurden gelesen.</param>
/// <param name="Bereit">Die Fernsteuerung ist in OBS eingeschaltet.</param>
public sealed record Obsbefund(bool Gefunden, string Programm, bool Gelesen, bool Bereit, int Port,
    string Kennwort, bool KennwortNoetig, string Rat)
{
    /// <summary>Die Adresse der Fernsteuerung auf diesem Rechner.</summary>
    public string Adresse => $"ws://127.0.0.1:{Port}";
}

/// <summary>Findet OBS und liest die Einstellungen seiner Fernsteuerung (obs-websocket) aus dem
/// Einstellungsordner von OBS. Liest nur lokale Dateien.</summary>
public static class Obserkennung
{
    /// <summary>Der Port der Fernsteuerung, solange in OBS keiner eingetragen ist.</summary>
    public const int Standardport = 4455;

    /// <summary>Die obs64.exe an den üblichen Orten: wohin das Setup installiert hat
    /// (Registrierung), unter den Programmen, bei Steam; sonst null.</summary>
    public static string? ProgrammFinden()
    {
        var orte = new List<string>();
        try
        {
            using var schluessel = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBS Studio");
            if (schluessel?.GetValue(null) is string ordner && ordner.Trim().Length > 0) orte.Add(ordner.Trim());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is System.Security.SecurityException || ex is PlatformNotSupportedException) { }

        string programme = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programme86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // A folder that this system does not have comes back empty and is skipped.
        foreach (string basis in new[] { programme, programme86 }.Where(b => b.Length > 0))
            orte.Add(Path.Combine(basis, "obs-studio"));
        if (programme86.Length > 0)
            orte.Add(Path.Combine(programme86, "Steam", "steamapps", "common", "OBS Studio"));

        return orte.Select(o => Path.Combine(o, "bin", "64bit", "obs64.exe")).FirstOrDefault(File.Exists);
    }

    /// <summary>Läuft OBS gerade?</summary>
    public static bool Laeuft() => ObsProgramm.Laeuft();

    /// <summary>Der Befund: <paramref name="programm"/> ist der bekannte Pfad zur obs64.exe
    /// (etwa aus den Einstellungen); ohne ihn wird gesucht. Ein tragbares OBS hält seine
    /// Einstellungen neben dem Programm, sonst liegen sie unter %APPDATA%\obs-studio.</summary>
    public static Obsbefund Erkennen(string? programm = null)
    {
        string? pfad = !string.IsNullOrWhiteSpace(programm) && File.Exists(programm.Trim())
            ? programm.Trim()
            : ProgrammFinden();
        // The collections folder lies in basic\scenes below the settings root of this OBS, so two
        // levels up is that root, for the portable kind as well.
        string wurzel = Path.GetFullPath(Path.Combine(Obssammlungsdatei.Ordner(pfad ?? string.Empty), "..", ".."));
        var (gelesen, an, port, kennwort, noetig) = Fernsteuerung(wurzel);

        string rat = string.Empty;
        if (!gelesen)
            rat = (pfad is null ? "OBS wurde auf diesem Rechner nicht gefunden. " : string.Empty)
                + "Keine Einstellungen der Fernsteuerung gefunden. In OBS: Werkzeuge → WebSocket-Servereinstellungen → «WebSocket-Server aktivieren» anhaken, dann «Übernehmen».";
        else if (!an)
            rat = "Die Fernsteuerung ist in OBS ausgeschaltet. In OBS: Werkzeuge → WebSocket-Servereinstellungen → «WebSocket-Server aktivieren» anhaken, dann «Übernehmen».";

        return new Obsbefund(pfad is not null, pfad ?? string.Empty, gelesen, gelesen && an,
            port > 0 ? port : Standardport, kennwort, noetig, rat);
    }

    /// <summary>Die Einstellungen der Fernsteuerung: seit obs-websocket 5.3 in
    /// plugin_config\obs-websocket\config.json, davor im Abschnitt [OBSWebSocket] der
    /// global.ini.</summary>
    private static (bool Gelesen, bool An, int Port, string Kennwort, bool KennwortNoetig) Fernsteuerung(string wurzel)
    {
        string json = Path.Combine(wurzel, "plugin_config", "obs-websocket", "config.json");
        try
        {
            if (File.Exists(json) && JsonNode.Parse(File.ReadAllText(json)) is JsonObject o)
                return (true,
                    o["server_enabled"]?.GetValue<bool>() ?? false,
                    o["server_port"]?.GetValue<int>() ?? 0,
                    o["server_password"]?.GetValue<string>() ?? string.Empty,
                    o["auth_required"]?.GetValue<bool>() ?? false);

            string ini = Path.Combine(wurzel, "global.ini");
            if (File.Exists(ini))
            {
                var global = Obsprofil.Ini.Lesen(ini);
                // Without the section the plugin has never written its settings.
                if (global.Wert("OBSWebSocket", "ServerEnabled") is { } an)
                    return (true, Wahr(an), global.Zahl("OBSWebSocket", "ServerPort"),
                        global.Wert("OBSWebSocket", "ServerPassword") ?? string.Empty,
                        Wahr(global.Wert("OBSWebSocket", "AuthRequired")));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is JsonException || ex is InvalidOperationException || ex is FormatException) { }
        return (false, false, 0, string.Empty, false);
    }

    private static bool Wahr(string? wert) => string.Equals(wert?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
}
