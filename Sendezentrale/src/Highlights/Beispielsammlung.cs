using System.Text.Json;
using System.Text.Json.Serialization;
using Sendezentrale.Erkennung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Die Beispielbilder der Kampfmomente – gemerkte Stellen im Film, neben dem Programm.
/// Jedes Spiel hat je einen Ordner; der heißt wie sein Name – Kleinschreibung, und was kein Buchstabe und
/// keine Ziffer ist, wird zum Trennstrich.
/// Je Spiel liegen <c>spiel.json</c> – was das Programm dazu gelernt hat – und die Bilder nebeneinander.
/// </summary>
public sealed class Beispielsammlung
{
    public const string Ordnername = "kd-beispiele";

    public const string Dateiname = "spiel.json";

    private static readonly JsonSerializerOptions Form = new() { WriteIndented = true };

    /// <summary>
    /// Beispiele, die weniger als so viele Sekunden auseinanderliegen, gelten als dieselbe Stelle – also nicht doppelt.
    /// </summary>
    public const double DoppeltAbSekunden = 12;

    private readonly List<Spielwissen> _alle = new();

    public string Namensvorschlag { get; set; } = string.Empty;

    public string Ordner { get; }

    public Beispielsammlung(string ordner)
    {
        Ordner = ordner;
    }

    public IReadOnlyList<Spielwissen> Alle => _alle.OrderBy(w => w.Spiel, StringComparer.OrdinalIgnoreCase).ToList();

    public Beispielsammlung Laden()
    {
        _alle.Clear();
        if (!Directory.Exists(Ordner))
            return this;

        foreach (var verzeichnis in Directory.EnumerateDirectories(Ordner))
        {
            var datei = Path.Combine(verzeichnis, Dateiname);
            if (!File.Exists(datei))
                continue;
            try
            {
                var wissen = JsonSerializer.Deserialize<Spielwissen>(File.ReadAllText(datei));
                // Entries with a blank game name are skipped, because Fuer and Schluessel would
                // give them no usable identity.
                if (wissen is null || wissen.Spiel.Trim().Length == 0)
                    continue;
                // Migration runs before the entry is listed, so every caller sees data at the
                // current state.
                Erkennung.Erkennungsumzug.Umziehen(wissen);
                _alle.Add(wissen);
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                // Ein kaputter Eintrag kostet nicht die anderen.
            }
        }

        return this;
    }

    public Spielwissen? Fuer(string spiel)
    {
        return _alle.FirstOrDefault(w => string.Equals(w.Spiel.Trim(), spiel.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Anlegen oder das vorhandene zurückgeben.</summary>
    public Spielwissen Anlegen(string spiel)
    {
        var vorhanden = Fuer(spiel);
        if (vorhanden is not null)
            return vorhanden;

        var wissen = new Spielwissen { Spiel = spiel.Trim(), Spielername = Namensvorschlag.Trim() };
        Erkennung.Erkennungsumzug.Umziehen(wissen);
        _alle.Add(wissen);
        return wissen;
    }

    /// <summary>
    /// Spiele ohne Spielernamen erhalten den bisherigen und werden gespeichert.
    /// Gibt die Zahl der gespeicherten Spiele zurück.
    /// </summary>
    public int SpielernamenUmziehen(string bisheriger)
    {
        var umgezogen = 0;
        // The filter runs lazily over _alle. Speichern only writes the file and does not change
        // the list, so iterating is fine.
        foreach (var spiel in _alle.Where(w => w.Spielername is null))
        {
            // The name is set even if saving fails, so in memory the game still holds it after an
            // exception.
            spiel.Spielername = bisheriger.Trim();
            try
            {
                Speichern(spiel);
                umgezogen++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Das Spiel hält seinen Schlüssel in der alten Datei; die nächste Schreibung versucht es neu.
            }
        }
        return umgezogen;
    }

    /// <summary>
    /// Der Name eines Spiels: sein Spielername, und gibt es kein Spiel, der zuletzt genutzte.
    /// </summary>
    public static string NameFuer(Spielwissen? wissen, string zuletzt) =>
        wissen?.Name ?? zuletzt.Trim();

    /// <summary>
    /// Speichert jedes Spiel neu, dessen Datei noch keinen aktuellen Umzugsstand trägt oder Beispiele
    /// ohne Ereignis enthält. Gibt die Zahl der gespeicherten Spiele zurück.
    /// </summary>
    public int UmzugSpeichern()
    {
        var umgezogen = 0;
        foreach (var spiel in _alle)
        {
            var datei = Path.Combine(Spielordner(spiel), Dateiname);
            try
            {
                if (!File.Exists(datei))
                    continue;
                using var auf = JsonDocument.Parse(File.ReadAllText(datei));
                // A file counts as current only at Umzug 3 or higher and with no example missing
                // an "Ereignis" field. The raw JSON is read because the loaded object has already
                // been migrated and would always look current.
                var umzug = auf.RootElement.TryGetProperty("Umzug", out var u) && u.TryGetInt32(out var z)
                    && z >= 3;
                var lernfrei = auf.RootElement.TryGetProperty("Beispiele", out var b) && b.ValueKind == JsonValueKind.Array
                    && b.EnumerateArray().Any(x => !x.TryGetProperty("Ereignis", out _));
                if (umzug && !lernfrei)
                    continue;
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                // A file that cannot be read or parsed is skipped here and is not overwritten.
                continue;
            }
            Speichern(spiel);
            umgezogen++;
        }
        return umgezogen;
    }

    /// <summary>
    /// Das gemerkte Beispiel dieses Ereignisses, das am nächsten an der gefundenen Stelle liegt – und nur
    /// eines, das weniger als <paramref name="abstand"/> Sekunden daneben liegt.
    /// </summary>
    public static Beispiel? Naechstes(Spielwissen wissen, string ereignis, string aufnahme, double sekunde, double abstand = DoppeltAbSekunden)
    {
        // The strict < means a difference of exactly abstand does not match. With the default of
        // 12, a find at 112 s against an example at 100 s counts as new. The file name of the
        // recording is compared without regard to case.
        return wissen.Beispiele
            .Where(b => b.Ereignis == ereignis && string.Equals(b.Aufnahme, aufnahme, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(b.Sekunde - sekunde) < abstand)
            .OrderBy(b => Math.Abs(b.Sekunde - sekunde))
            .FirstOrDefault();
    }

    /// <summary>
    /// Ein Beispiel aufnehmen – doppelt gemerkt wird nichts: kommt der Platz der gefundenen
    /// Stelle noch einmal vor (<see cref="Naechstes"/>), ist das Beispiel nicht neu.
    /// </summary>
    public bool Aufnehmen(Spielwissen wissen, Beispiel beispiel)
    {
        if (beispiel.Ereignis.Length == 0)
            throw new ArgumentException(Sprache.T("Ein Beispiel der Erkennung braucht sein Ereignis."), nameof(beispiel));

        // The duplicate check only compares against the same event and recording, so two different
        // events at the same second are both stored.
        if (Naechstes(wissen, beispiel.Ereignis, beispiel.Aufnahme, beispiel.Sekunde, DoppeltAbSekunden) is not null)
            return false;

        wissen.Beispiele.Add(beispiel);
        return true;
    }

    /// <summary>
    /// Ein Beispiel hergeben – mitsamt seinen Bildern, soweit kein übriges Beispiel sie mehr braucht.
    /// </summary>
    public void Entfernen(Spielwissen wissen, Beispiel beispiel)
    {
        wissen.Beispiele.Remove(beispiel);
        foreach (var datei in new[] { beispiel.Datei, beispiel.Ausschnitt }.Where(d => d.Length > 0))
        {
            // An image file may be shared by several examples, so it is deleted only when no
            // remaining example refers to it as Datei or Ausschnitt. This comparison is
            // case-sensitive.
            if (wissen.Beispiele.Any(b => b.Datei == datei || b.Ausschnitt == datei))
                continue;
            try
            {
                File.Delete(Path.Combine(Spielordner(wissen), datei));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Ein Bild, das nicht zu löschen geht, liegt übrig – keine Sache des Merkens.
            }
        }
    }

    public static IReadOnlyList<Beispiel> Von(Spielwissen wissen, string ereignis)
        => wissen.Beispiele
            .Where(b => b.Ereignis == ereignis)
            .OrderBy(b => b.Bestaetigt ? 0 : 1)
            .ThenBy(b => b.Aufnahme, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.Sekunde)
            .ToList();

    public static Dictionary<string, int> Zaehlen(Spielwissen wissen, bool mitVorschlaegen = true) =>
        wissen.Beispiele.Where(b => b.Ereignis.Length > 0 && (mitVorschlaegen || b.Bestaetigt))
            .GroupBy(b => b.Ereignis)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

    /// <summary>
    /// Der Ablagename eines Spiels: Kleinschreibung, und was kein Buchstabe, keine Ziffer und kein Punkt ist, wird
    /// zum Trennstrich. Bleibt nichts übrig, heißt er <c>spiel</c>.
    /// </summary>
    public static string Schluessel(string spiel)
    {
        // tr starts true so leading separators add no hyphen, and it stays true after a hyphen so
        // a run like " - " collapses into one.
        var z = new System.Text.StringBuilder();
        var tr = true;
        foreach (var ch in spiel.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch) || ch == '.')
            {
                z.Append(ch);
                tr = false;
            }
            else if (!tr)
            {
                z.Append('-');
                tr = true;
            }
        }

        // Trimming dots too keeps the folder name from being "." or "..", or from ending in a dot.
        var s = z.ToString().Trim('-', '.');
        return s.Length != 0 ? s : "spiel";
    }

    public string Spielordner(Spielwissen wissen) => Path.Combine(Ordner, Schluessel(wissen.Spiel));

    public string Bildpfad(Spielwissen wissen, Beispiel beispiel) => Path.Combine(Spielordner(wissen), beispiel.Datei);

    public void Speichern(Spielwissen wissen)
    {
        var ordner = Spielordner(wissen);
        Directory.CreateDirectory(ordner);
        File.WriteAllText(Path.Combine(ordner, Dateiname), JsonSerializer.Serialize(wissen, Form));
    }

    /// <summary>Ein Spiel mitsamt seinen gemerkten Bildern vergessen.</summary>
    public bool Vergessen(string spiel)
    {
        var wissen = Fuer(spiel);
        if (wissen is null)
            return false;

        var ordner = Spielordner(wissen);
        try
        {
            // The in-memory entry is removed only once the folder is gone, so a failed delete
            // leaves both in place and false is returned.
            if (Directory.Exists(ordner))
                Directory.Delete(ordner, true);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        _alle.Remove(wissen);
        return true;
    }

    /// <summary>
    /// Ob ein gemerktes Beispiel aus der alten Erkennung stammt – ohne Bereich.
    /// </summary>
    public static bool IstAlt(Beispiel b) => b.Quelle == Beispielquelle.Frueher && b.Bereich is null;

    /// <summary>
    /// Die gemerkten Beispiele der alten Erkennung.
    /// </summary>
    public static IReadOnlyList<Beispiel> AlteBeispiele(Spielwissen wissen) => wissen.Beispiele.Where(IstAlt).ToList();

    /// <summary>
    /// Ob am Spiel noch Felder der alten Erkennung hängen (<see cref="Spielwissen.Frueher"/>, <see cref="AlteMusterfelder"/>).
    /// </summary>
    public static bool HatAltesMuster(Spielwissen wissen) =>
        wissen.Frueher is { } f && AlteMusterfelder.Any(f.ContainsKey);

    /// <summary>
    /// Die alte Erkennung am Spiel aufgeben – ihre gemerkten Beispiele und ihre alten Felder.
    /// <paramref name="dateiWeg"/> erhält jede Bilddatei, die danach niemand mehr braucht.
    /// Gibt die aufgegebenen Beispiele zurück.
    /// </summary>
    public IReadOnlyList<Beispiel> AlteEntfernen(Spielwissen wissen, Action<string> dateiWeg)
    {
        var alte = AlteBeispiele(wissen);
        foreach (var b in alte)
            wissen.Beispiele.Remove(b);
        if (wissen.Frueher is { } f)
        {
            foreach (var k in AlteMusterfelder)
                f.Remove(k);
            if (f.Count == 0)
                wissen.Frueher = null;
        }

        // The JSON is saved before any image is handed off for removal, so a file is never removed
        // while the stored JSON still points to it.
        Speichern(wissen);

        var ordner = Spielordner(wissen);
        // Distinct ignoring case stops the callback from getting the same path twice when two old
        // examples share an image.
        foreach (var datei in alte.SelectMany(b => new[] { b.Datei, b.Ausschnitt }).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (wissen.Beispiele.Any(b => string.Equals(b.Datei, datei, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.Ausschnitt, datei, StringComparison.OrdinalIgnoreCase)))
                continue;
            var pfad = Path.Combine(ordner, datei);
            if (!File.Exists(pfad))
                continue;
            try
            {
                dateiWeg(pfad);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // Eine Datei, die sich nicht entfernen lässt, liegt übrig – keine Sache des Aufgebens.
            }
        }

        return alte;
    }

    /// <summary>
    /// Die Felder der alten Erkennung.
    /// </summary>
    public static readonly IReadOnlyList<string> AlteMusterfelder =
    [
        "Merkmale", "Gruende", "Gueten", "Sammeln", "Gelernt", "Verfahren",
    ];

    /// <summary>
    /// Zur gefundenen Stelle ein Bild des Rundenbeginns oder Rundenendes merken.
    /// </summary>
    /// <returns>Das gemerkte Beispiel – oder <c>null</c>, wo das Bild nicht gelingt oder die Stelle schon gemerkt ist.</returns>
    public async Task<Beispiel?> RundenbildMerkenAsync(
        string ffmpeg, string aufnahme, string spiel, Momentart art, double sekunde,
        CancellationToken abbruch = default)
    {
        // Only the round-start and round-end kinds can come from a Momentart here. Anything else
        // throws instead of returning null.
        if (Beispiel.ArtVon(art) is not { } bildart || bildart is not (Beispielart.Rundenbeginn or Beispielart.Rundenende))
            throw new ArgumentException(Sprache.T("Nur Rundenbeginn oder Rundenende."), nameof(art));

        var wissen = Anlegen(spiel);
        var name = Path.GetFileName(aufnahme);
        // Checked before running ffmpeg, so a moment that is already stored costs no image
        // extraction.
        if (SchonDa(wissen, bildart, name, sekunde))
            return null;

        var ordner = Spielordner(wissen);
        Directory.CreateDirectory(ordner);
        var jetzt = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // The timestamp plus the rounded second makes the name unique in most cases. For example,
        // a round end at 83.6 s gives "rundenende-<yyyyMMdd-HHmmss>-84.jpg".
        var datei = $"{(bildart == Beispielart.Rundenbeginn ? "rundenbeginn" : "rundenende")}-{jetzt}-{(int)Math.Round(sekunde)}.jpg";
        try
        {
            var blatt = await Filmabtastung.MerkmalbildAsync(ffmpeg, aufnahme, sekunde, Path.Combine(ordner, datei), abbruch);
            if (blatt.Length == 0)
                return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        var beispiel = new Beispiel
        {
            Art = bildart,
            Datei = datei,
            Aufnahme = name,
            Sekunde = sekunde,
        };
        // If adding fails here, the image written above stays in the folder without an entry.
        if (!RundenbildAufnehmen(wissen, beispiel))
            return null;

        Speichern(wissen);
        return beispiel;
    }

    /// <summary>
    /// Ein Rundenbild als bestätigtes Beispiel aufnehmen – doppelt gemerkt wird nichts: liegt an der Stelle
    /// schon eines dieser Art, ist das Beispiel nicht neu. Ohne Ereignis erhält es das seiner Art.
    /// </summary>
    public bool RundenbildAufnehmen(Spielwissen wissen, Beispiel beispiel)
    {
        if (!beispiel.Rundenbild || SchonDa(wissen, beispiel.Art, beispiel.Aufnahme, beispiel.Sekunde))
            return false;

        beispiel.Bestaetigt = true;
        if (beispiel.Ereignis.Length == 0)
            beispiel.Ereignis = Erkennung.Ereigniskennung.Von(beispiel.Art);
        // A round image added through this path counts as entered by hand, so IstAlt never picks
        // it up as an old detection example.
        if (beispiel.Quelle == Beispielquelle.Frueher)
            beispiel.Quelle = Beispielquelle.Manuell;
        wissen.Beispiele.Add(beispiel);
        return true;
    }

    private static bool SchonDa(Spielwissen wissen, Beispielart art, string aufnahme, double sekunde) =>
        wissen.Beispiele.Any(b => b.Art == art && b.Aufnahme == aufnahme
            && Math.Abs(b.Sekunde - sekunde) < DoppeltAbSekunden);
}
