using System.Text.Json;

namespace Sendezentrale.Regie;

/// <summary>
/// Die Ablage der Befundnotizen zu den Aufnahmen, als JSON-Datei; die Notizen werden nach dem
/// Dateistamm der Aufnahme gefunden.
/// </summary>
public sealed class Streampruefablage
{
    /// <summary>Höchstens so viele Notizen; die ältesten werden beim Schreiben gestrichen.</summary>
    public const int Hoechstens = 300;

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    private readonly string datei;
    private List<Pruefnotiz>? _notizen;

    /// <summary>Die Ablage an der bekannten Datei.</summary>
    public Streampruefablage(string datei) => this.datei = datei;

    private List<Pruefnotiz> Notizen
    {
        get
        {
            if (_notizen is not null)
                return _notizen;
            try
            {
                // Loaded once; a missing file, a JSON null or unreadable content all start an
                // empty list, which the next save writes over the old file.
                _notizen = File.Exists(datei)
                    ? JsonSerializer.Deserialize<List<Pruefnotiz>>(File.ReadAllText(datei)) ?? new()
                    : new();
            }
            catch (Exception)
            {
                _notizen = new();
            }
            return _notizen;
        }
    }

    /// <summary>Der Dateistamm, nach dem die Notizen geordnet sind.</summary>
    private static string Schluessel(string pfad) => Path.GetFileNameWithoutExtension(pfad);

    /// <summary>Die Notiz zur Datei, oder keine.</summary>
    public Pruefnotiz? Finden(string aufnahme)
        => Notizen.FirstOrDefault(n => string.Equals(Schluessel(n.Datei), Schluessel(aufnahme),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Die jüngste Notiz, deren Aufnahme mehr als eine Minute vor der gegebenen
    /// Aufnahmezeit liegt.</summary>
    public Pruefnotiz? Vorige(DateTime aufnahmezeit)
        => Notizen.Where(n => n.Aufnahmezeit < aufnahmezeit.AddMinutes(-1))
            .OrderByDescending(n => n.Aufnahmezeit).FirstOrDefault();

    /// <summary>Die Zahlen und die Befunde der jüngsten Prüfung an der Notiz vermerken, ohne ihre
    /// Widerspruchsvermerke zu berühren.</summary>
    public Pruefnotiz Merken(string aufnahme, DateTime aufnahmezeit, Pruefergebnis e, double? platteMinGb)
    {
        var vorhanden = Finden(aufnahme);
        var n = vorhanden ?? new Pruefnotiz();
        n.Datei = aufnahme;
        n.Aufnahmezeit = aufnahmezeit;
        n.Geprueft = DateTime.Now;
        n.Fehler = e.Fehler;
        n.Hinweise = e.Hinweise;
        n.Werte = e.Werte;
        // Neue Kennung, neue Schritte: die alten Haken greifen nicht mehr.
        n.Befunde = e.Befunde.Select(b => b.Kennung).ToList();
        if (platteMinGb is not null)
            n.PlatteMinGb = platteMinGb;
        // Ticks and done marks for findings no longer reported are dropped; those that remain keep
        // their state.
        foreach (var k in n.Haken.Keys.Where(k => !n.Befunde.Contains(k)).ToList())
            n.Haken.Remove(k);
        n.Erledigt.RemoveAll(k => !n.Befunde.Contains(k));
        if (vorhanden is null)
            Notizen.Add(n);
        Speichern();
        return n;
    }

    /// <summary>Einen Haken eines Befunds setzen oder aufheben und den Befund als erledigt
    /// vermerken, wenn alle seine Schritte abgehakt sind.</summary>
    public void Haken(Pruefnotiz n, Befund befund, int schritt, bool gesetzt)
    {
        if (!n.Haken.TryGetValue(befund.Kennung, out var feld))
            n.Haken[befund.Kennung] = feld = new List<int>();
        feld.Remove(schritt);
        if (gesetzt)
            feld.Add(schritt);
        feld.Sort();
        // Done only when every step index from 0 to Count-1 is ticked, e.g. 3 steps with {0, 2}
        // ticked is not done; a finding with no steps counts as done on any call.
        var alle = Enumerable.Range(0, befund.Schritte.Count).All(feld.Contains);
        n.Erledigt.Remove(befund.Kennung);
        if (alle)
            n.Erledigt.Add(befund.Kennung);
        Speichern();
    }

    private void Speichern()
    {
        try
        {
            // Keeps only the newest 300 by recording time and makes that the cache, so memory and
            // file agree; a note just saved with an older time than the 300th can vanish at once.
            var heraus = Notizen.OrderByDescending(n => n.Aufnahmezeit).Take(Hoechstens).ToList();
            _notizen = heraus;
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // Writing a sibling ".neu" file and moving it over leaves the previous file whole if
            // the write fails.
            var neu = datei + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(heraus, Format));
            File.Move(neu, datei, true);
        }
        catch (Exception)
        {
            // Eine Notiz, die nicht hält, kostet nur die Erinnerung, nicht die Prüfung.
        }
    }
}
