using System.IO;
using System.Text.Json;

namespace Sendezentrale.YouTube;

/// <summary>
/// Die gespeicherte Liste der Upload-Aufträge. Dieselbe Datei wird nicht zweimal offen eingereiht.
/// </summary>
public sealed class Uploadwarteschlange
{
    /// <summary>Nach so vielen Tagen fallen erledigte Aufträge beim Aufräumen aus der Liste.</summary>
    public const int BehaltenTage = 30;

    private string _datei;
    private readonly List<Uploadauftrag> _auftraege;

    public Uploadwarteschlange(string datei)
    {
        _datei = datei;
        _auftraege = Laden(_datei);
    }

    public IReadOnlyList<Uploadauftrag> Alle => _auftraege;

    public IEnumerable<Uploadauftrag> Offen => _auftraege.Where(a => !a.Erledigt);

    public Uploadauftrag? Naechster(Func<Uploadauftrag, bool> bereit, IReadOnlySet<string> schonVersucht) =>
        Offen.Where(a => !schonVersucht.Contains(a.Kennung) && bereit(a)).OrderBy(a => a.Fehler.Length > 0).FirstOrDefault();

    public bool Hinzufuegen(Uploadauftrag a)
    {
        // Dieselbe Datei zweimal zu laden, wäre sinnlos — YouTube lehnt die zweite ab.
        if (Offen.Any(o => GleicheDatei(o.Datei, a.Datei))) return false;
        _auftraege.Add(a);
        Speichern();
        return true;
    }

    /// <summary>
    /// Der jüngste erledigte Auftrag zu dieser Datei, falls schon einer besteht.
    /// </summary>
    public Uploadauftrag? SchonHochgeladen(string datei) =>
        _auftraege.Where(a => a.Erledigt && GleicheDatei(a.Datei, datei)).OrderByDescending(a => a.Angelegt).FirstOrDefault();

    /// <summary>Zwei Angaben derselben Datei — gleich in welcher Schreibweise.</summary>
    public static bool GleicheDatei(string a, string b) =>
        string.Equals(Normal(a), Normal(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Der volle Pfad mit Backslashes; geht das nicht, nur die Backslashes.</summary>
    private static string Normal(string pfad)
    {
        // Slashes become backslashes before resolving, so both spellings compare equal; on an
        // invalid path only that replacement is compared.
        try { return Path.GetFullPath(pfad.Replace('/', '\\')); }
        catch { return pfad.Replace('/', '\\'); }
    }

    public void Entfernen(Uploadauftrag a)
    {
        _auftraege.Remove(a);
        Speichern();
    }

    public void Aufraeumen()
    {
        // Only finished jobs older than 30 days are removed; open jobs stay regardless of age.
        _auftraege.RemoveAll(a => a.Erledigt && a.Angelegt < DateTime.Now.AddDays(-BehaltenTage));
        Speichern();
    }

    public void Speichern()
    {
        // Throws if the path has no directory part, because of the null-forgiving operator.
        Directory.CreateDirectory(Path.GetDirectoryName(_datei)!);
        File.WriteAllText(_datei, JsonSerializer.Serialize(_auftraege, Json));
    }

    private static List<Uploadauftrag> Laden(string datei)
    {
        try
        {
            // An unreadable or corrupt file yields an empty queue, and the next save overwrites
            // it.
            if (File.Exists(datei)) return JsonSerializer.Deserialize<List<Uploadauftrag>>(File.ReadAllText(datei)) ?? new();
        }
        catch { }
        return new();
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
