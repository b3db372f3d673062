using System.IO;
using System.Text.Json;
using Sendezentrale.YouTube;

namespace Sendezentrale.Settings;

/// <summary>
/// Die Einstellungen in einer JSON-Datei, daneben die Sicherung des vorigen Stands
/// (<c>einstellungen.json.bak</c>).
/// </summary>
public sealed class Einstellungsablage
{
    public Einstellungsablage(string datei) { Datei = datei; }

    /// <summary>Der Pfad der Datei.</summary>
    public string Datei { get; }

    /// <summary>Die Sicherung des vorigen Stands.</summary>
    public string Sicherungsdatei => Datei + ".bak";

    /// <summary>Wohin eine unlesbare Datei kopiert wird, bevor das Programm mit Vorgaben weiterläuft.</summary>
    public string Unlesbarkopie => Path.ChangeExtension(Datei, ".unlesbar.json");

    /// <summary>
    /// Liest die Einstellungen. Fehlt die Datei, kommen sie aus der Sicherung oder es gelten die
    /// Vorgaben. Ist sie unlesbar, gelten die Vorgaben, eine Kopie der Datei bleibt liegen, und
    /// gespeichert werden darf nicht — die Datei selbst wird nie überschrieben.
    /// </summary>
    public Ladeergebnis LadenAusfuehrlich()
    {
        if (!File.Exists(Datei))
        {
            // Without the main file the backup is used as it is; saving then writes a new main
            // file and overwrites nothing.
            if (Lesen(Sicherungsdatei) is { } gesichert)
                return new Ladeergebnis(Nachziehen(gesichert), Ladezustand.AusSicherung,
                    Sprachen.Sprache.T("Die Einstellungen fehlten — sie kommen aus der Sicherung {0}.", Path.GetFileName(Sicherungsdatei)));
            return new Ladeergebnis(Nachziehen(new Einstellungen()), Ladezustand.Neu, string.Empty);
        }

        string grund;
        try
        {
            if (Lesen(Datei) is { } gelesen)
                return new Ladeergebnis(Nachziehen(gelesen), Ladezustand.Gelesen, string.Empty);
            grund = Sprachen.Sprache.T("sie ist leer");
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            grund = e.Message;
        }

        // The unreadable file stays untouched; the copy beside it keeps its content even if
        // someone deletes the original to start afresh.
        try { File.Copy(Datei, Unlesbarkopie, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new Ladeergebnis(Nachziehen(new Einstellungen()), Ladezustand.Unlesbar,
            Sprachen.Sprache.T("Die Einstellungen ({0}) liessen sich nicht lesen: {1} — eine Kopie liegt daneben als {2}.",
                Datei, grund, Path.GetFileName(Unlesbarkopie)));
    }

    /// <summary>
    /// Schreibt die Einstellungen; der vorige Stand wird zur Sicherung. Eine vorhandene Datei,
    /// die sich nicht lesen lässt, wird nicht überschrieben.
    /// </summary>
    public void Speichern(Einstellungen einstellungen)
    {
        if (File.Exists(Datei) && !Lesbar(Datei)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Datei))!);
        var text = JsonSerializer.Serialize(einstellungen, Optionen);

        // Written to a side file first, so a crash mid-write never truncates the live file.
        var neu = Datei + ".neu";
        File.WriteAllText(neu, text);
        if (File.Exists(Datei)) File.Replace(neu, Datei, Sicherungsdatei, ignoreMetadataErrors: true);
        else File.Move(neu, Datei);
    }

    /// <summary>Die Datei als Einstellungen; <c>null</c>, wenn sie fehlt oder nur <c>null</c> enthält.</summary>
    private static Einstellungen? Lesen(string datei)
    {
        if (!File.Exists(datei)) return null;
        // System.Text.Json rejects a byte order mark at the start.
        var text = File.ReadAllText(datei).TrimStart('\uFEFF', '\u200B');
        return JsonSerializer.Deserialize<Einstellungen>(text, Optionen);
    }

    private static bool Lesbar(string datei)
    {
        try { return Lesen(datei) is not null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException) { return false; }
    }

    /// <summary>Bringt gelesene Einstellungen auf den Stand dieser Fassung.</summary>
    private static Einstellungen Nachziehen(Einstellungen e)
    {
        YouTubekonten.Nachziehen(e);
        return e;
    }

    /// <summary>One instance for load and save, so both sides use the same format.</summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
