/*
 * Keeps short designs as one JSON file per design in a folder, and per-game text albums in a
 * sibling folder named Shorttexte. Laden seeds a missing folder with the built-in templates, reads
 * every JSON file, converts designs still in the old form into layers and writes them back, then
 * sorts them. Speichern gives a keyless design a key before writing. File names for designs and
 * text albums both come from Dateiname. Fuer picks one design from an already loaded list.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Shorts;

/// <summary>
/// Die Ablage der Designs: eine JSON-Datei pro Design, benannt nach der
/// Kennung.
/// </summary>
public sealed class Shortdesignablage(string ordner)
{
    /// <summary>
    /// Shared by designs and text albums; null properties are left out of the files, so on reading
    /// the missing property keeps the value the type itself initializes.
    /// </summary>
    public static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Damit die Dateien lesbar bleiben, darf das UTF-8 nicht zu
        // \uXXXX werden.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string Ordner { get; } = ordner;

    /// <summary>
    /// Die Textalben — eines pro Spiel — liegen neben den Designs, nicht in
    /// ihrem Ordner.
    /// </summary>
    public string Textordner => Path.Combine(Path.GetDirectoryName(Ordner) ?? Ordner, "Shorttexte");

    public static string Standardordner =>
        Path.Combine(Storage.Ablage.Ordner, "Shortdesigns");

    /// <summary>
    /// Each access builds a new instance without Umbaukamera, so designs converted through it in
    /// Laden get null as their camera layout.
    /// </summary>
    public static Shortdesignablage Standard => new(Standardordner);

    /// <summary>Die Kameralage, mit der Designs aus der alten Grammatik in Ebenen umgebaut werden.</summary>
    public Prozentrechteck? Umbaukamera { get; init; }

    /// <summary>Die mitgelieferten Designs, in Ebenen umgebaut.</summary>
    public static List<Shortdesign> Vorlagen()
    {
        // AlteVorlagen builds new objects on every call, so converting them here never changes
        // templates handed out earlier.
        return AlteVorlagen().Select(v => { v.EbenenAnlegen(null); return v; }).ToList();
    }

    /// <summary>Die Vorlagen in der alten Grammatik.</summary>
    static List<Shortdesign> AlteVorlagen() => new()
    {
        new Shortdesign
        {
            // This is the only template with Standard set, so Fuer falls back to it when neither
            // series nor game matches.
            Kennung = "rennen-drittel-oben", Name = Sprachen.Sprache.T("Rennen · Kamera ⅓ oben"),
            Mitgeliefert = true, Standard = true,
            Kamera = "oben", KameraProzent = 33, Trennlinie = true,
            Regeln = Shortdesign.Grundregeln(true),
            AbspannText = "{kanal}|" + Sprachen.Sprache.Z("Folgen für mehr"),
        },
        new Shortdesign
        {
            Kennung = "shooter-viertel-unten", Name = Sprachen.Sprache.T("Shooter · Kamera ¼ unten"),
            Mitgeliefert = true,
            Kamera = "unten", KameraProzent = 25,
            Regeln = Shortdesign.Grundregeln(false),
            AbspannText = "{kanal}|" + Sprachen.Sprache.Z("Folgen für mehr"),
        },
        new Shortdesign
        {
            Kennung = "bild-im-bild", Name = Sprachen.Sprache.T("Bild im Bild"),
            Mitgeliefert = true,
            Kamera = "bild", Trennlinie = false,
            Regeln = Shortdesign.Grundregeln(true),
            AbspannText = "{kanal}|" + Sprachen.Sprache.Z("Folgen für mehr"),
        },
        new Shortdesign
        {
            Kennung = "halb-und-halb", Name = Sprachen.Sprache.T("Halb und halb"),
            Mitgeliefert = true,
            Kamera = "oben", KameraProzent = 50,
            Regeln = Shortdesign.Grundregeln(true),
            AbspannText = "{kanal}|" + Sprachen.Sprache.Z("Folgen für mehr"),
        },
        new Shortdesign
        {
            Kennung = "nur-spiel", Name = Sprachen.Sprache.T("Nur Spiel"),
            Mitgeliefert = true,
            Kamera = "keine", Trennlinie = false,
            Regeln = Shortdesign.Grundregeln(true),
            AbspannText = "{kanal}|" + Sprachen.Sprache.Z("Folgen für mehr"),
        },
    };


    string DateiVon(string kennung) =>
        Path.Combine(Ordner, Dateiname(kennung) + ".json");

    /// <summary>Macht aus einer Kennung einen sicheren Dateinamen.</summary>
    static string Dateiname(string kennung)
    {
        // Every character that is not a Unicode letter, digit, '-' or '_' becomes '-', and outer
        // dashes are trimmed: "Mein Design!" gives "Mein Design-" → "Mein-Design-" →
        // "Mein-Design".
        var sauber = new string((kennung ?? "").Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        // A key with nothing usable left, such as "!!" or null, becomes "design".
        return sauber.Length > 0 ? sauber : "design";
    }

    public List<Shortdesign> Laden()
    {
        // Seeding happens only when the folder does not exist; an existing empty folder yields an
        // empty list.
        if (!Directory.Exists(Ordner))
        {
            Directory.CreateDirectory(Ordner);
            foreach (var d in Vorlagen())
                Speichern(d);
        }
        var liste = new List<Shortdesign>();
        foreach (var datei in Directory.GetFiles(Ordner, "*.json")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var d = JsonSerializer.Deserialize<Shortdesign>(File.ReadAllText(datei), Optionen);
                // A file that deserializes to null or has an empty Kennung is skipped without
                // notice.
                if (d != null && d.Kennung.Length > 0)
                {
                    // Designs aus der alten Grammatik gehen in die Ebenen
                    // ueber und werden gleich so gespeichert.
                    if (d.Fassung < 2 || d.Ebenen.Count == 0)
                    {
                        // The converted design is written to the file named after its Kennung,
                        // which need not be the file it was read from.
                        d.EbenenAnlegen(Umbaukamera);
                        // Write errors are ignored so a read-only folder still loads the converted
                        // design in memory.
                        try { Speichern(d); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                    liste.Add(d);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        // Sortierung: erst die Mitgelieferten in ihrer eigenen Reihenfolge,
        // dann die selbst gemachten nach Name.
        var reihe = Vorlagen().Select(v => v.Kennung).ToList();
        // Templates sort by their index in Vorlagen (0 to 4); all other designs get int.MaxValue
        // and so follow them, ordered by Name ignoring case, so "nur-spiel" at index 4 still comes
        // before a user design named "Aaa".
        return liste
            .OrderBy(d => { var i = reihe.IndexOf(d.Kennung); return i < 0 ? int.MaxValue : i; })
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public void Speichern(Shortdesign d)
    {
        Directory.CreateDirectory(Ordner);
        if (d.Kennung.Length == 0)
            d.Kennung = Dateiname(d.Name.ToLowerInvariant()) + "-" + Guid.NewGuid().ToString("N")[..6];
        // An existing file with the same key is overwritten.
        File.WriteAllText(DateiVon(d.Kennung), JsonSerializer.Serialize(d, Optionen));
    }

    /// <summary>Mitgelieferte Designs werden nicht geloescht.</summary>
    public void Loeschen(Shortdesign d)
    {
        // Built-in designs are never deleted, and a missing file is not an error.
        if (d.Mitgeliefert)
            return;
        var datei = DateiVon(d.Kennung);
        if (File.Exists(datei))
            File.Delete(datei);
    }

    /// <summary>Das Design, das die Zuordnungskette fuer ein Spiel und eine Serie waehlt.</summary>
    public static Shortdesign? Fuer(IReadOnlyList<Shortdesign> designs, string spiel, string serie = "", string gewaehlt = "")
    {
        // An explicit choice wins only on an exact, case-sensitive key match; otherwise the chain
        // below runs.
        if (gewaehlt.Length > 0)
        {
            var t = designs.FirstOrDefault(d => d.Kennung == gewaehlt);
            if (t != null)
                return t;
        }
        // Series, then game, then the Standard flag, then the first entry; the result is null only
        // for an empty list, and on ties the list order decides.
        return designs.FirstOrDefault(d => Zugeordnet(d, "serie", serie))
            ?? designs.FirstOrDefault(d => Zugeordnet(d, "spiel", spiel))
            ?? designs.FirstOrDefault(d => d.Standard)
            ?? designs.FirstOrDefault();
    }

    /// <summary>
    /// Assignments are strings of the form "art:value" compared ignoring case after trimming the
    /// value, so game " Forza " matches "SPIEL:forza"; a blank value never matches.
    /// </summary>
    internal static bool Zugeordnet(Shortdesign d, string art, string wert) =>
        wert.Trim().Length > 0 &&
        d.Zuordnung.Any(z => string.Equals(z, $"{art}:{wert.Trim()}", StringComparison.OrdinalIgnoreCase));

    string TextdateiVon(string schluessel) =>
        Path.Combine(Textordner, Dateiname(schluessel) + ".json");

    /// <summary>Das Textalbum zu einem Spiel — null, wenn noch nie etwas dafuer eingegeben wurde.</summary>
    public Shorttexte? TexteLaden(string schluessel)
    {
        var datei = TextdateiVon(schluessel);
        // Missing, unreadable or invalid files all give null, as does a file whose content is JSON
        // null.
        if (!File.Exists(datei))
            return null;
        try { return JsonSerializer.Deserialize<Shorttexte>(File.ReadAllText(datei), Optionen); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    public void TexteSpeichern(string schluessel, Shorttexte texte)
    {
        // Creates the text folder if needed and overwrites any existing album for the same
        // sanitized key.
        Directory.CreateDirectory(Textordner);
        File.WriteAllText(TextdateiVon(schluessel), JsonSerializer.Serialize(texte, Optionen));
    }
}
