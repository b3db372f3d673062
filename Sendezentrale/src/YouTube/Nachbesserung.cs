using Sendezentrale.Regie;
using Sendezentrale.Streams;

namespace Sendezentrale.YouTube;

/// <summary>
/// Was an einer schon hochgeladenen Aufzeichnung nachzutragen wäre, gemessen an dem, was die
/// jetzige Vorlage aus ihrem Termin macht. Getrennt vom Ausführen: die Liste ist die Vorschau.
/// </summary>
public sealed record Nachbesserungsvorschlag(
    Uploadauftrag Auftrag, Streamtermin? Termin, string Titel, string Beschreibung,
    string Vorschaubild, string Playlist, Uploadauftrag? Original)
{
    /// <summary>Derselbe Inhalt steht bereits da — der Auftrag ist ein zweiter Upload derselben Datei.</summary>
    public bool Doppelt => Original is not null;

    /// <summary>Der Titel weicht von dem ab, was die jetzige Vorlage aus dem Termin macht.</summary>
    public bool TitelWeicht => Termin is not null && !string.Equals(Titel, Auftrag.Titel, StringComparison.Ordinal);
    /// <summary>Das Bild ist nicht mehr das, das der Termin vorsieht.</summary>
    public bool BildWeicht => Termin is not null && Vorschaubild.Length > 0
        && !string.Equals(Vorschaubild, Auftrag.Vorschaubild, StringComparison.OrdinalIgnoreCase);
    /// <summary>Der Termin hat eine Wiedergabeliste, der Auftrag noch keine.</summary>
    public bool PlaylistFehlt => Termin is not null && Playlist.Length > 0 && Auftrag.Playlist.Trim().Length == 0;
    /// <summary>Etwas ist nachzutragen.</summary>
    public bool Nachziehen => !Doppelt && (TitelWeicht || BildWeicht || PlaylistFehlt);
}

/// <summary>
/// Der Plan der Nachbesserung. Getrennt vom Ausführen, damit die Liste vorher gezeigt werden kann.
/// </summary>
public static class Nachbesserung
{
    /// <summary>Ob die Datei ein Short ist (Name endet auf „_short“).</summary>
    public static bool IstShort(string datei) =>
        Path.GetFileNameWithoutExtension(datei).EndsWith("_short", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Die Vorschläge für alle erledigten Uploads außer Shorts, in der Reihenfolge, in der sie angelegt wurden.
    /// </summary>
    public static List<Nachbesserungsvorschlag> Planen(IEnumerable<Uploadauftrag> auftraege, IEnumerable<Streamtermin> termine,
        Auftritt auftritt)
    {
        var liste = termine.ToList();
        var erste = new List<Uploadauftrag>();
        var plan = new List<Nachbesserungsvorschlag>();
        // Ordering by creation time makes the first upload of each file the reference, so later
        // ones are flagged as duplicates of it.
        foreach (var a in auftraege.Where(a => a.Erledigt && !IstShort(a.Datei)).OrderBy(a => a.Angelegt))
        {
            // A duplicate needs the same file and the same account; the same file on another
            // account counts as a separate first upload.
            var doppelt = erste.FirstOrDefault(o => Uploadwarteschlange.GleicheDatei(o.Datei, a.Datei) && o.Konto == a.Konto);
            if (doppelt is null) erste.Add(a);
            // Without a time in the file name the job's creation time stands in for the broadcast
            // start.
            var beginn = Aufnahmezeit.AusDateiname(a.Datei) ?? a.Angelegt;
            // Matches the schedule entry using the values 30 and 4.
            var t = Sendeplan.ZurAufnahme(liste, beginn, 30, 4);
            // Titles and descriptions use the scheduled start when an entry is found, so they
            // match what a fresh upload would get.
            var wann = t?.Beginn ?? beginn;
            // Without a schedule entry the job's own text is kept, so the title and description
            // never count as differing.
            plan.Add(new(a, t, t is null ? a.Titel : Uploadvorlage.Titel(t, wann),
                t is null ? a.Beschreibung : Uploadvorlage.Beschreibung(t, wann, auftritt),
                t?.HatBild == true ? t.Bild : string.Empty, t?.Playlist.Trim() ?? string.Empty, doppelt));
        }
        return plan;
    }
}
