using System;
using System.IO;
using System.Text.Json;
using Sendezentrale.Storage;

namespace Sendezentrale.Planung;

/// <summary>Die lokale Speicherung des Planers in <c>planung.json</c>.</summary>
public sealed class Planungsablage
{
    public const string Dateiname = "planung.json";

    public Planungsablage(string datei) { Datei = datei; }

    public string Datei { get; }
    public string Sicherungsdatei => Datei + ".bak";

    /// <summary>Wo die Event-Bilder liegen.</summary>
    public string Eventbilderordner => Eventbilder.Ordner(Datei);

    public static Planungsablage Standard() => new(Ablage.Datei(Dateiname));

    // ---- laden und speichern ----

    /// <summary>Die Planung so, wie sie auf der Platte liegt; eine fehlende Datei ist keine
    /// Planung. Eine unlesbare weicht auf die Sicherungsdatei aus.</summary>
    public Planungsdaten Laden()
    {
        // Main file first, backup only if the main one is missing, unreadable or parses to null.
        foreach (var datei in new[] { Datei, Sicherungsdatei })
        {
            try
            {
                // A missing file is not an error: the loop goes on to the backup, then to an empty
                // plan.
                if (!File.Exists(datei)) continue;
                var text = File.ReadAllText(datei);
                // System.Text.Json weist eine Byte-Order-Mark am Anfang ab.
                text = text.TrimStart('\uFEFF', '\u200B');
                // Deserialize returns null for a JSON literal null, so that case also falls
                // through to the backup.
                var planung = JsonSerializer.Deserialize<Planungsdaten>(text, Optionen);
                if (planung != null) return Nachziehen(planung);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        }
        // Neither file was usable, so the caller gets a fresh, empty plan rather than an
        // exception.
        return new();
    }

    public void Speichern(Planungsdaten planung)
    {
        // Datei is expected to include a directory, otherwise GetDirectoryName yields null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        var text = JsonSerializer.Serialize(planung, Optionen);

        // Writing to a side file first means a crash mid-write never truncates the live file.
        var neu = Datei + ".neu";
        File.WriteAllText(neu, text);
        // Replace swaps the new file in and keeps the previous one as the .bak that Laden falls
        // back to.
        if (File.Exists(Datei)) File.Replace(neu, Datei, Sicherungsdatei, ignoreMetadataErrors: true);
        else File.Move(neu, Datei);
    }

    /// <summary>Schreibt eine frühere Planung auf die Form dieser Version, damit keine Felder leer
    /// bleiben.</summary>
    private static Planungsdaten Nachziehen(Planungsdaten p)
    {
        p.Regeln ??= new();
        p.Wochenplaene ??= new();
        p.Serien ??= new();
        p.Events ??= new();
        p.Pausen ??= new();
        p.EigenePunktevorlagen ??= new();
        p.Vorkommen ??= new();
        p.TwitchSerien ??= new();
        p.TwitchUrlaubPause ??= "";
        p.DiscordEvents ??= new();
        p.DiscordMeldestand ??= new();
        foreach (var w in p.Wochenplaene) w.Eintraege ??= new();
        foreach (var s in p.Serien) s.Laeufe ??= new();
        foreach (var e in p.Events)
        {
            e.Fenster ??= new();
            e.Rueckblick ??= "";
            e.Bild ??= "";
            e.Bilder ??= new();
            e.Links ??= new();
            // Ein Element, das von Hand im Editor gelöscht wurde, bleibt in der JSON als null.
            e.Bilder.RemoveAll(b => b == null);
            e.Links.RemoveAll(k => k == null);
            foreach (var b in e.Bilder)
            {
                b.Datei ??= "";
                b.Text ??= "";
                b.Quelle ??= "";
            }
            foreach (var l in e.Links)
            {
                l.Text ??= "";
                l.Adresse ??= "";
            }
        }

        return p;
    }

    /// <summary>
    /// One instance shared by load and save, so both sides use the same format and escaping.
    /// </summary>
    internal static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
