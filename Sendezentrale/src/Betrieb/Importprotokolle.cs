using System.IO;
using System.Text.Json;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Ein Punkt im Importprotokoll: was beim &#220;bernehmen eines Designs oder Stilpakets mit einer
/// Stelle geschah.
/// </summary>
public sealed class Importpunkt
{
    /// <summary>Angepasst, Pruefen, Fehlt oder Uebernommen (<see cref="Importgruppen"/>).</summary>
    public string Gruppe { get; set; } = Importgruppen.Pruefen;

    /// <summary>Was geschah, als fertiger Text.</summary>
    public string Was { get; set; } = string.Empty;

    /// <summary>
    /// For Pruefen and Fehlt this holds the value, for Angepasst and Uebernommen the value before.
    /// </summary>
    public string Vorher { get; set; } = string.Empty;

    /// <summary>
    /// For Pruefen and Fehlt this holds the hint, otherwise the value after.
    /// </summary>
    public string Nachher { get; set; } = string.Empty;

    /// <summary>Die Stelle im Design, etwa der Name eines Bildelements.</summary>
    public string Element { get; set; } = string.Empty;

    /// <summary>Der Stil der Stelle, falls es einen gibt.</summary>
    public string Stil { get; set; } = string.Empty;

    /// <summary>Der Schritt, zu dem der Punkt geh&#246;rt.</summary>
    public int Schritt { get; set; }

    /// <summary>Ob die Stelle schon gepr&#252;ft wurde.</summary>
    public bool Geprueft { get; set; }

    /// <summary>
    /// Die Zeile des Punktes im Bericht: was geschah, dazu der Wert vorher und nachher.
    /// </summary>
    public string Klartext =>
        Was + (Vorher.Length > 0 && Nachher.Length > 0 ? ": " + Vorher + " → " + Nachher
            : Nachher.Length > 0 ? ": " + Nachher
            : Vorher.Length > 0 ? ": " + Vorher : string.Empty);
}

/// <summary>Was beim &#220;bernehmen eines Pakets geschah.</summary>
public sealed class Importprotokoll
{
    /// <summary>Die Art eines Protokolls: ein Designpaket.</summary>
    public const string ArtDesign = "Design";

    /// <summary>
    /// The kind of a log for a style package; Art is compared against these strings exactly.
    /// </summary>
    public const string ArtStile = "Stile";

    /// <summary>Der Dateiname des Protokolls ohne Endung.</summary>
    public string Kennung { get; set; } = string.Empty;

    /// <summary>Wann das Paket &#252;bernommen wurde.</summary>
    public DateTime Zeit { get; set; } = DateTime.Now;

    /// <summary>Design oder Stile.</summary>
    public string Art { get; set; } = ArtDesign;

    /// <summary>Der Name des Pakets.</summary>
    public string Paket { get; set; } = string.Empty;

    /// <summary>Wof&#252;r es ist (Designname oder Stilname).</summary>
    public string Ziel { get; set; } = string.Empty;

    /// <summary>
    /// Only appended through Dazu in this class; the setter exists for JSON reading.
    /// </summary>
    public List<Importpunkt> Punkte { get; set; } = new();

    /// <summary>Die Klartexte der Punkte, die gepr&#252;ft werden m&#252;ssen.</summary>
    public IReadOnlyList<string> Hinweise =>
        Punkte.Where(punkt => Importgruppen.BrauchtPruefung(punkt.Gruppe))
              .Select(punkt => punkt.Klartext).ToList();

    /// <summary>Wie viele der zu pr&#252;fenden Punkte noch nicht gepr&#252;ft sind.</summary>
    public int Offen => Punkte.Count(punkt => Importgruppen.BrauchtPruefung(punkt.Gruppe) && !punkt.Geprueft);

    /// <summary>Wie viele Punkte gepr&#252;ft werden m&#252;ssen.</summary>
    public int ZuPruefen => Punkte.Count(punkt => Importgruppen.BrauchtPruefung(punkt.Gruppe));

    /// <summary>
    /// Records an automatic change from vorher to nachher; returns the point so the caller can set
    /// Geprueft.
    /// </summary>
    public Importpunkt Angepasst(string was, string vorher, string nachher, string element = "",
                                 int schritt = 0, string stil = "") =>
        Dazu(Importgruppen.Angepasst, was, vorher, nachher, element, schritt, stil);

    /// <summary>
    /// wert and hinweis land in Vorher and Nachher, so Klartext reads "was: wert → hinweis".
    /// </summary>
    public Importpunkt Pruefen(string was, string wert, string hinweis, string element = "",
                               int schritt = 0, string stil = "") =>
        Dazu(Importgruppen.Pruefen, was, wert, hinweis, element, schritt, stil);

    public Importpunkt Fehlt(string was, string wert, string hinweis, string element = "",
                             int schritt = 0, string stil = "") =>
        Dazu(Importgruppen.Fehlt, was, wert, hinweis, element, schritt, stil);

    public Importpunkt Uebernommen(string was, string vorher, string nachher, string element = "",
                                   int schritt = 0, string stil = "") =>
        Dazu(Importgruppen.Uebernommen, was, vorher, nachher, element, schritt, stil);

    /// <summary>Legt den Punkt an und h&#228;ngt ihn an die Liste.</summary>
    Importpunkt Dazu(string gruppe, string was, string vorher, string nachher, string element,
                     int schritt, string stil)
    {
        // Null arguments become empty strings so Klartext and the JSON never hold null.
        var punkt = new Importpunkt { Gruppe = gruppe, Was = was, Vorher = vorher ?? string.Empty,
            Nachher = nachher ?? string.Empty, Element = element ?? string.Empty, Schritt = schritt,
            Stil = stil ?? string.Empty };
        Punkte.Add(punkt);
        return punkt;
    }
}

/// <summary>
/// Wo die Importprotokolle liegen &#8212; je eine JSON-Datei in einem Ordner der Ablage.
/// </summary>
public static class Importprotokolle
{
    /// <summary>
    /// Resolved on every access, so it follows the current Ablage folder.
    /// </summary>
    public static string Standardordner =>
        Path.Combine(Storage.Ablage.Ordner, "Importprotokolle");

    /// <summary>
    /// Schreibt das Protokoll als JSON. Hat es noch keine Kennung, bekommt es eine aus Zeit und Art,
    /// bei Gleichstand mit angeh&#228;ngter Nummer.
    /// </summary>
    public static void Speichern(Importprotokoll protokoll, string? ordner = null)
    {
        ordner ??= Standardordner;
        Directory.CreateDirectory(ordner);
        // A log read back through Alle already has its file name as Kennung, so saving it again
        // overwrites the same file.
        if (protokoll.Kennung.Trim().Length == 0)
        {
            // Seconds are in the name; a second design import in the same second gets
            // "…_design-2", then "-3".
            var basis = $"{protokoll.Zeit:yyyy-MM-dd_HHmmss}_{protokoll.Art.ToLowerInvariant()}";
            var kennung = basis;
            int nr = 2;
            // Only existing files are checked; two saves racing for the same name are not
            // coordinated here.
            while (File.Exists(Path.Combine(ordner, kennung + ".json")))
            {
                kennung = $"{basis}-{nr}";
                nr++;
            }
            protokoll.Kennung = kennung;
        }
        File.WriteAllText(Path.Combine(ordner, protokoll.Kennung + ".json"),
            JsonSerializer.Serialize(protokoll, Format), new System.Text.UTF8Encoding(false));
    }

    /// <summary>Alle lesbaren Protokolle, neueste zuerst.</summary>
    public static IReadOnlyList<Importprotokoll> Alle(string? ordner = null)
    {
        ordner ??= Standardordner;
        if (!Directory.Exists(ordner))
        {
            return Array.Empty<Importprotokoll>();
        }

        var liste = new List<Importprotokoll>();
        foreach (var datei in Directory.GetFiles(ordner, "*.json"))
        {
            try
            {
                // Deserialize returns null for a file containing just "null"; that file is skipped
                // like an unreadable one.
                var inhalt = JsonSerializer.Deserialize<Importprotokoll>(File.ReadAllText(datei));
                if (inhalt is not null)
                {
                    // The file name wins over any Kennung stored inside, so a renamed file still
                    // saves back to itself.
                    inhalt.Kennung = Path.GetFileNameWithoutExtension(datei);
                    liste.Add(inhalt);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Eine unlesbare Datei wird übersprungen.
            }
        }
        // Ordered by the stored Zeit, not the file date, so FuerDesign and LetzteStile get the
        // newest import.
        return liste.OrderByDescending(protokoll => protokoll.Zeit).ToList();
    }

    /// <summary>Das neueste Protokoll zu einem Design.</summary>
    public static Importprotokoll? FuerDesign(string designname, string? ordner = null) =>
        Alle(ordner).FirstOrDefault(p => p.Art == Importprotokoll.ArtDesign &&
            string.Equals(p.Ziel.Trim(), designname.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Das neueste Protokoll eines Stilpakets.</summary>
    public static Importprotokoll? LetzteStile(string? ordner = null) =>
        Alle(ordner).FirstOrDefault(p => p.Art == Importprotokoll.ArtStile);

    /// <summary>
    /// Indented so the logs stay readable in a text editor.
    /// </summary>
    static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
}
