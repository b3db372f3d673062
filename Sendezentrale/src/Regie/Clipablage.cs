using System.Text.Json;
using Sendezentrale.Highlights;
using Sendezentrale.YouTube;

namespace Sendezentrale.Regie;

/// <summary>
/// Die gespeicherte Liste der Clips, als JSON-Datei. Dieselbe Datei steht nur einmal darin.
/// </summary>
public sealed class Clipablage
{
    /// <summary>So beginnt der Name, unter dem OBS einen Wiederholungspuffer sichert.</summary>
    public const string Replaykennzeichen = "Replay";

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    private readonly string _datei;
    private readonly List<Clip> _clips;

    public Clipablage(string datei)
    {
        _datei = datei;
        _clips = Laden(datei);
    }

    public IReadOnlyList<Clip> Alle => _clips;

    /// <summary>
    /// Nimmt eine Datei als Clip auf; steht sie schon in der Liste, bleibt es beim vorhandenen
    /// Eintrag, der nur fehlende Angaben ergänzt bekommt.
    /// </summary>
    public Clip Aufnehmen(string pfad, string terminKennung, string spiel, string titel, string aufnahme)
    {
        var voll = Voll(pfad);
        var clip = Finden(voll);
        if (clip is null)
        {
            clip = new Clip { Datei = voll, Gesichert = Zeit(voll) };
            _clips.Add(clip);
        }
        // Only empty fields are filled, so a title or stream chosen by hand survives a second
        // recording of the same file.
        if (clip.TerminKennung.Length == 0) clip.TerminKennung = terminKennung;
        if (clip.Spiel.Length == 0) clip.Spiel = spiel;
        if (clip.Titel.Length == 0) clip.Titel = titel;
        if (clip.Aufnahme.Length == 0) clip.Aufnahme = aufnahme;
        Speichern();
        return clip;
    }

    /// <summary>
    /// Sucht Clip-Dateien, die nicht mehr an ihrem Ort liegen, nach ihrem Namen in den Ordnern
    /// und trägt den neuen Ort ein. Gibt zurück, wie viele wiedergefunden wurden.
    /// </summary>
    public int Wiederfinden(IEnumerable<string> ordner)
    {
        // Blank and missing folders are dropped, and each folder is searched once, in the given
        // order; the first folder holding a file of the same name wins.
        var orte = ordner.Select(o => (o ?? string.Empty).Trim()).Where(o => o.Length > 0 && Directory.Exists(o))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var gefunden = 0;
        foreach (var clip in _clips)
        {
            if (clip.Datei.Length > 0 && !File.Exists(clip.Datei) && Suchen(orte, clip.Datei) is { } neu)
            {
                clip.Datei = neu;
                gefunden++;
            }
            // The short is searched as well but not counted, since it belongs to the same clip.
            if (clip.ShortDatei.Length > 0 && !File.Exists(clip.ShortDatei) && Suchen(orte, clip.ShortDatei) is { } kurz)
                clip.ShortDatei = kurz;
        }
        if (gefunden > 0)
            Speichern();
        return gefunden;
    }

    /// <summary>Nimmt den Clip aus der Liste; die Dateien bleiben, wo sie sind.</summary>
    public void Entfernen(Clip clip)
    {
        if (_clips.Remove(clip))
            Speichern();
    }

    /// <summary>
    /// Nimmt die Wiederholungspuffer-Dateien eines Ordners auf, die noch nicht in der Liste stehen.
    /// Gibt zurück, wie viele neu dazukamen.
    /// </summary>
    public int OrdnerDurchsuchen(string ordner, string terminKennung, string spiel)
    {
        if (ordner.Trim().Length == 0 || !Directory.Exists(ordner))
            return 0;
        // Files written within the quiet period may still be open in OBS and are left for later.
        var grenze = DateTime.Now - Aufnahmeliste.Ruhe;
        var bekannt = _clips.SelectMany(c => new[] { c.Datei, c.ShortDatei }).Where(d => d.Length > 0)
            .Select(Voll).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var neu = 0;
        foreach (var datei in new DirectoryInfo(ordner).EnumerateFiles().OrderBy(d => d.LastWriteTime))
        {
            // Only files named like an OBS replay count; recordings in the same folder are not
            // clips. K/D videos and cut shorts are left out as well.
            if (!datei.Name.StartsWith(Replaykennzeichen, StringComparison.OrdinalIgnoreCase)
                || !Aufnahmeliste.IstAufnahme(datei.FullName)
                || datei.Length == 0 || datei.LastWriteTime > grenze
                || bekannt.Contains(datei.FullName))
                continue;
            _clips.Add(new Clip
            {
                Datei = datei.FullName, Gesichert = Zeit(datei.FullName),
                TerminKennung = terminKennung, Spiel = spiel,
            });
            neu++;
        }
        if (neu > 0)
            Speichern();
        return neu;
    }

    public void Speichern()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_datei)!);
        // Writing a sibling ".neu" file and moving it over leaves the previous list whole if the
        // write fails.
        var neu = _datei + ".neu";
        File.WriteAllText(neu, JsonSerializer.Serialize(_clips, Format));
        File.Move(neu, _datei, true);
    }

    private Clip? Finden(string voll) =>
        _clips.FirstOrDefault(c => string.Equals(Voll(c.Datei), voll, StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Datei gleichen Namens im ersten Ordner, der sie hat.</summary>
    private static string? Suchen(IEnumerable<string> orte, string alt)
    {
        var name = Path.GetFileName(alt);
        if (name.Length == 0) return null;
        return orte.Select(o => Path.Combine(o, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Die Zeit aus dem Dateinamen, sonst die des letzten Schreibens; ohne Datei jetzt.</summary>
    private static DateTime Zeit(string pfad)
        => Aufnahmezeit.AusDateiname(pfad) ?? (File.Exists(pfad) ? File.GetLastWriteTime(pfad) : DateTime.Now);

    private static string Voll(string pfad)
    {
        try { return Path.GetFullPath(pfad); }
        catch (Exception) { return pfad; }
    }

    private static List<Clip> Laden(string datei)
    {
        try
        {
            // An unreadable or corrupt file yields an empty list, and the next save overwrites it.
            if (File.Exists(datei)) return JsonSerializer.Deserialize<List<Clip>>(File.ReadAllText(datei)) ?? new();
        }
        catch (Exception) { }
        return new();
    }
}
