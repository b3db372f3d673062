using System.Text.Json;

namespace Sendezentrale.Overlay;

/// <summary>Die Overlaydesigns als JSON-Dateien in einem Ordner; Vorgabe ist der Unterordner <c>Overlays</c> der Ablage.</summary>
public sealed class Overlayablage(string ordner)
{
    public string Ordner { get; } = ordner;

    public static string Standardordner =>
        Path.Combine(Sendezentrale.Storage.Ablage.Ordner, "Overlays");

    /// <summary>Alle Entwürfe, nach Namen sortiert.</summary>
    public List<Overlaydesign> Laden(Sendezentrale.Settings.Einstellungen? einstellungen = null)
    {
        var liste = new List<Overlaydesign>();
        if (!Directory.Exists(Ordner)) return liste;
        // Files are read in case-insensitive name order, so the list comes back sorted by file
        // name rather than by the Name property inside each design.
        foreach (var datei in Directory.GetFiles(Ordner, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Unreadable or invalid files yield null and are skipped, so one broken file never
            // stops the whole folder from loading.
            var design = Einlesen(datei, einstellungen);
            if (design is not null) liste.Add(design);
        }
        return liste;
    }

    /// Liest einen Entwurf und schreibt umgezogene Werte (alte Dichtestufe, altes Hintergrundfeld) noch einmal sauber zurück.
    /// Steht der Rahmen noch im alten Feld, wird er hier als erste Ebene vor die anderen gelegt.
    private Overlaydesign? Einlesen(string datei, Sendezentrale.Settings.Einstellungen? einstellungen, bool schreiben = true)
    {
        try
        {
            // With einstellungen null the settings-based steps inside AusJson are skipped
            // entirely.
            var design = AusJson(File.ReadAllText(datei), einstellungen, out bool zurueckschreiben);
            if (design is not null && zurueckschreiben && schreiben)
            {
                // Writing back is best effort: a read-only file keeps its old format and is
                // upgraded again on the next load.
                try { Speichern(design); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* schreibgeschützt — nächstes Mal wieder */ }
            }
            return design;
        }
        catch { return null; }
    }

    /// <summary>Ein Design aus JSON lesen und alte Formate angleichen; <paramref name="speichern"/> meldet, ob sich dabei
    /// etwas geändert hat. Ohne <paramref name="umziehen"/> unterbleiben Modellumzug und Ergänzungen.</summary>
    public static Overlaydesign? AusJson(string roh, Sendezentrale.Settings.Einstellungen? einstellungen, out bool speichern, bool umziehen = true)
    {
        speichern = false;
        // The old "Hintergrund" field must be renamed in the raw text first, because the
        // serializer options no longer map it.
        var design = JsonSerializer.Deserialize<Overlaydesign>(Hintergrundangleichen(roh), Designjson.Optionen);
        if (design is null) return null;
        // Records the version the file was written with, before Speichern can overwrite Fassung
        // with Programmfassung.
        design.FassungBeimLaden = design.Fassung;
        Sozialangleichen(design);
        Schriftangleichen(design);

        // Reads the old density from the raw text, because deserialization has already dropped
        // that field.
        speichern = Dichteangleichen(design, AlteDichte(roh));
        if (Rahmenangleichen(design)) speichern = true;
        // The settings migration runs even when umziehen is false; only the model migration and
        // the additions after this point are skipped.
        if (einstellungen is not null && Designumzug.Noetig(design) && Designumzug.Umziehen(design, einstellungen).Count > 0) speichern = true;
        if (!umziehen) return design;

        // Der große Umzug braucht alte Werte — nach dem Modellumzug gibt es sie nicht mehr. Dann gleichen die Ebenennamen ab.
        if (Designmodellumzug.Noetig(design)) { Designmodellumzug.Umziehen(design); speichern = true; }
        else if (Designmodellumzug.EbenenAbgleichen(design)) speichern = true;
        if (Layoutrechner.Sicherstellen(design)) speichern = true;
        if (Fremdelemente.Sicherstellen(design)) speichern = true;

        if (Bildquellen.Nachziehen(design)) speichern = true;

        // Sozialeinträge des Designs wandern in die Einstellungen, solange diese noch nicht umgezogen sind.
        // Verglichen wird über den Schlüssel, nicht über den Namen.
        if (einstellungen is not null)
        {
            // Sozial entries with a blank name are never copied, and a key already present in the
            // settings blocks a duplicate.
            if (!einstellungen.SozialkanaeleUmgezogen)
                foreach (var s in design.Sozial.Where(s => s.Name.Trim().Length > 0))
                    if (!einstellungen.Sozialkanaele.Any(x => Sozialkanaele.Schluessel(x).Equals(Sozialkanaele.Schluessel(s), StringComparison.OrdinalIgnoreCase)))
                        einstellungen.Sozialkanaele.Add(s.Kopie());
            // Was ein altes Design nur draußen hatte, steht seit 1.16 mit im Design.
            if (Sozialkanaele.AuswahlAusDesign(design)) speichern = true;
            if (Sozialkanaele.Nachziehen(design, einstellungen)) speichern = true;
        }
        return design;
    }

    /// <summary>Die Dichtestufe aus einer alten Datei — <see cref="Designjson.Optionen"/> kennt das Feld nicht mehr.</summary>
    public static string? AlteDichte(string roh)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            // The value is trimmed and lower-cased, so "Light " still matches the "light" check in
            // Dichteangleichen.
            return doc.RootElement.TryGetProperty("Dichte", out var d) && d.ValueKind == JsonValueKind.String
                ? (d.GetString() ?? string.Empty).Trim().ToLowerInvariant() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Eine alte Dichtestufe schaltet beim Laden die Bausteine ab, die sie verborgen hatte, und leert den Rahmen;
    /// „light“ verbirgt zusätzlich Sozialzeile, Logo und Countdown. <b>„voll“</b> ändert nichts, die Datei wird aber
    /// neu geschrieben, damit das alte Feld verschwindet.</summary>
    public static bool Dichteangleichen(Overlaydesign d, string? alteDichte)
    {
        if (alteDichte is null) return false;
        // Returns true without changing anything so the file is rewritten and the old field is
        // dropped.
        if (alteDichte == "voll") return true;
        d.KameraAn = d.PaneelAn = d.TickerAn = false;
        d.Rahmen = string.Empty;
        if (alteDichte == "light") d.SozialAn = d.LogoAn = d.CountdownAn = false;
        return true;
    }

    // ── Altformat-Umzug ──

    /// <summary>Das alte Feld „Hintergrund“ heißt heute „Grundfarbe“; steht dort ein Text, wird es vor dem Einlesen
    /// umbenannt. Ohne gültiges JSON bleibt der Text unverändert.</summary>
    public static string Hintergrundangleichen(string roh)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            if (!doc.RootElement.TryGetProperty("Hintergrund", out var h)) return roh;
            // A non-string "Hintergrund" is left in place and is not renamed.
            if (h.ValueKind != JsonValueKind.String) return roh;
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                // The object is rebuilt property by property, so the renamed field keeps its
                // original position.
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.NameEquals("Hintergrund")) w.WriteString("Grundfarbe", h.GetString());
                    else p.WriteTo(w);
                }
                w.WriteEndObject();
            }
            // The writer has to be disposed, which flushes it, before the buffer is read; that is
            // why it has its own inner using block.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (JsonException) { return roh; }
    }

    /// <summary>Der Sozialzeilen-Umzug von 1.15 — einmalig beim ersten Laden.</summary>
    public static void Sozialangleichen(Overlaydesign d)
    {
        // Only runs while the list is empty, so running it again never overwrites entries that
        // have already been migrated.
        if (d.Sozial.Count == 0 && d.SozialText.Trim().Length > 0)
        {
            d.Sozial = Sozialzeile.AusText(d.SozialText);
            d.SozialText = string.Empty;
        }
    }

    /// <summary>„Segoe UI“ war der alte Einstellungsstand — nicht die Schriftart jedes
    /// Entwurfs; alles andere gilt als gewählt.</summary>
    public static void Schriftangleichen(Overlaydesign d)
    {
        // A null or all-space Schriftart never equals "Segoe UI", so it is left as it is.
        if (string.Equals(d.Schriftart?.Trim(), "Segoe UI", StringComparison.OrdinalIgnoreCase)) d.Schriftart = string.Empty;
    }

    /// <summary>Der alte Rahmen wird zur ersten Ebene, sofern er nicht schon als Rahmenebene dasteht. Dateinamen, Modi
    /// (mit Intro) und Grenzen der Ebenen, Fremdoverlays und Bausteinrahmen werden angeglichen; eine Spielzone über das
    /// ganze Bild fällt weg.</summary>
    public static bool Rahmenangleichen(Overlaydesign d)
    {
        var geaendert = false;
        // Old files may lack these collections; they are created first so the loops below never
        // meet null.
        d.Ebenen ??= [];
        d.Bausteinrahmen ??= new(StringComparer.OrdinalIgnoreCase);
        // Only the file name is kept, so a frame stored with a full path becomes a plain layer
        // file name.
        var alt = Path.GetFileName((d.Rahmen ?? string.Empty).Trim());
        if (alt.Length > 0)
        {
            if (!d.Ebenen.Any(e => e.IstRahmen && string.Equals(e.Dateiname(), alt, StringComparison.OrdinalIgnoreCase)))
                d.Ebenen.Insert(0, Ebene.Vollrahmen(alt));
            d.Rahmen = string.Empty;
            geaendert = true;
        }
        else if ((d.Rahmen ?? string.Empty).Length > 0) { d.Rahmen = string.Empty; geaendert = true; }
        foreach (var e in d.Ebenen)
        {
            var frueher = e.Datei;
            e.Datei = e.Dateiname();
            if (frueher != e.Datei) geaendert = true;
            var mit = Modisaetze.MitIntro(e.Modi);
            if (mit != e.Modi) { e.Modi = mit; geaendert = true; }
            e.Begrenzen();
        }
        foreach (var f in d.Fremdoverlays)
        {
            var mit = Modisaetze.MitIntro(f.Modi);
            if (mit != f.Modi) { f.Modi = mit; geaendert = true; }
        }
        foreach (var r in d.Bausteinrahmen.Values)
        {
            var frueher = r.Datei;
            r.Datei = r.Dateiname();
            if (frueher != r.Datei) geaendert = true;
            r.Begrenzen();
        }
        // A game zone covering the whole picture carries no information and is removed; any other
        // zone is clamped.
        if (d.Spielzone is { } z) { if (z.IstVollbild) { d.Spielzone = null; geaendert = true; } else d.Spielzone = z.Begrenzt(); }
        return geaendert;
    }

    public void Speichern(Overlaydesign design)
    {
        Directory.CreateDirectory(Ordner);
        // With Programmfassung empty, the design's own Fassung is written unchanged.
        if (Programmfassung is { Length: > 0 }) design.Fassung = Programmfassung;
        File.WriteAllText(Path.Combine(Ordner, design.Dateiname), Designjson.Schreiben(design));
    }

    public void Loeschen(Overlaydesign design)
    {
        var pfad = Path.Combine(Ordner, design.Dateiname);
        if (File.Exists(pfad)) File.Delete(pfad);
    }

    /// <summary>
    /// Das Design mit diesem Namen. Fehlt es, folgt die Suche der Umbenennungsnotiz zum neuen Namen — höchstens
    /// fünf Schritte weit, dann gilt es als nicht vorhanden.
    /// </summary>
    public Overlaydesign? Finden(string name)
    {
        // Stops after five hops, so a cycle in the rename note (a→b→a) ends instead of looping
        // forever.
        for (var i = 0; i < 5; i++)
        {
            var gefunden = FindenDirekt(name);
            if (gefunden is not null) return gefunden;
            // Keys are file identifiers, so the lookup goes through Dateikennung and not the raw
            // name.
            if (!Umbenennungen().TryGetValue(Overlaydesign.Dateikennung(name), out var neu)) return null;
            name = neu;
        }
        return null;
    }

    private string Umbenennungsdatei => Path.Combine(Ordner, "umbenannt.txt");

    /// Die Umbenennungsnotiz, gelesen: alte Dateikennung → neuer Name. Ohne Datei oder bei Fehler leer.
    private Dictionary<string, string> Umbenennungen()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(Umbenennungsdatei))
                foreach (var zeile in File.ReadAllLines(Umbenennungsdatei, System.Text.Encoding.UTF8))
                {
                    var teile = zeile.Split('\t');
                    // Lines without exactly one tab, or with an empty side, are ignored; a later
                    // line for the same key replaces an earlier one.
                    if (teile.Length == 2 && teile[0].Length > 0 && teile[1].Trim().Length > 0) d[teile[0]] = teile[1].Trim();
                }
        }
        catch (IOException) { } // schreibgeschützt — Notiz ohne Wirkung
        return d;
    }

    /// <summary>
    /// Vermerkt eine Umbenennung in der Notiz <c>umbenannt.txt</c>. Einträge, die auf den alten Namen zeigten, zeigen
    /// danach auf den neuen; ein Eintrag für den neuen Namen selbst fällt weg.
    /// </summary>
    public void Umbenannt(string altName, string neuName)
    {
        var alt = Overlaydesign.Dateikennung(altName);
        // Renaming a design to a name with the same file identifier would make an entry that
        // points to itself, so nothing is recorded.
        if (alt.Length == 0 || alt == Overlaydesign.Dateikennung(neuName)) return;
        var d = Umbenennungen();
        d[alt] = neuName.Trim();
        // Entries that pointed at the old name are redirected so chains stay one hop long.
        // Example: x→a, then a renamed to b, gives x→b and a→b.
        foreach (var k in d.Where(kv => Overlaydesign.Dateikennung(kv.Value) == alt).Select(kv => kv.Key).ToList()) d[k] = neuName.Trim();
        // An entry for the new name would send lookups of an existing design away from it.
        d.Remove(Overlaydesign.Dateikennung(neuName));
        try
        {
            Directory.CreateDirectory(Ordner);
            File.WriteAllLines(Umbenennungsdatei, d.Select(kv => kv.Key + "\t" + kv.Value), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // schreibgeschützt — Notiz ohne Wirkung
    }

    private Overlaydesign? FindenDirekt(string name)
    {
        var passend = Path.Combine(Ordner, Overlaydesign.Dateikennung(name) + ".json");
        // Tries the expected file name first; the name stored inside the file must match as well,
        // because different names can share a file name.
        if (File.Exists(passend) && Einlesen(passend, null, false) is { } direkt
            && Overlaydesign.Dateikennung(direkt.Name) == Overlaydesign.Dateikennung(name)) return direkt;
        if (!Directory.Exists(Ordner)) return null;
        // Falls back to scanning every file, for designs whose file name does not match their
        // stored name.
        return Directory.GetFiles(Ordner, "*.json").Select(f => Einlesen(f, null, false))
            .FirstOrDefault(d => d is not null && Overlaydesign.Dateikennung(d.Name) == Overlaydesign.Dateikennung(name));
    }

    /// <summary>Der Programmstand, der beim Speichern in die Datei geschrieben wird; leer lässt die Fassung des Designs unverändert.</summary>
    public static string Programmfassung { get; set; } = string.Empty;
}
