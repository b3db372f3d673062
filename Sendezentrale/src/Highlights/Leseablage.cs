using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Highlights;

/// <summary>
/// Zwischenstand eines Lesevorgangs je Aufnahme, damit ein späterer Lauf dort weitermachen kann.
/// </summary>
public sealed class Leseablage
{
    public sealed class Stand
    {
        public string Aufnahme { get; set; } = string.Empty;
        public double Bis { get; set; }
        public double Dauer { get; set; }
        public Filmabtastung.Feedzone? Zone { get; set; }
        public bool ZoneNeu { get; set; }
        public List<Kampfmoment> Momente { get; set; } = [];
        public List<Ablesung> Ablesungen { get; set; } = [];
        public List<Bildtext> Texte { get; set; } = [];
        public DateTime Gespeichert { get; set; } = DateTime.Now;
    }

    /// <summary>Ein erlesener Text zum Feedbild in dieser Sekunde.</summary>
    public sealed record Bildtext(double Sekunde, string Text);

    public const string Ordnername = "kd-lesestand";
    public const string Feed = "feed";
    public const string Runden = "runden";

    readonly string _ordner;

    public Leseablage(string ordner) => _ordner = ordner;

    public string Datei(string aufnahme, string art)
    {
        // Any character outside letters, digits, '-', '.' and '_' becomes '_' so the name is safe
        // to use as a file name.
        var saeuberung = new string(Path.GetFileNameWithoutExtension(aufnahme).Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
        long groesse = 0;
        // The file size is part of the name, so a recording that is replaced under the same name
        // does not reuse an old state. A missing or unreadable file counts as size 0.
        try { if (File.Exists(aufnahme)) groesse = new FileInfo(aufnahme).Length; } catch (Exception) { }
        return Path.Combine(_ordner, $"{saeuberung}_{groesse}_{art}.json");
    }

    public Stand? Laden(string aufnahme, string art)
    {
        // A missing, unreadable or broken state file gives null, and the run then starts from the
        // beginning.
        try { var d = Datei(aufnahme, art); return File.Exists(d) ? JsonSerializer.Deserialize<Stand>(File.ReadAllText(d), Json) : null; }
        catch (Exception) { return null; }
    }

    public void Speichern(string aufnahme, string art, Stand stand)
    {
        Directory.CreateDirectory(_ordner);
        stand.Aufnahme = aufnahme;
        stand.Gespeichert = DateTime.Now;
        var datei = Datei(aufnahme, art);
        // Writes to a ".neu" file first and then moves it over the target, so an interrupted write
        // leaves the previous state whole.
        File.WriteAllText(datei + ".neu", JsonSerializer.Serialize(stand, Json));
        File.Move(datei + ".neu", datei, true);
    }

    public void Loeschen(string aufnahme, string art)
    {
        try { File.Delete(Datei(aufnahme, art)); } catch (Exception) { }
    }

    /// <summary>
    /// Enums are stored by name, so states stay readable when enum members are reordered.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false, Converters = { new JsonStringEnumConverter() } };
}
