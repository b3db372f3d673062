using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Sendezentrale.Spiele;

namespace Sendezentrale.Planung;

/// <summary>
/// Ergebnisdateien von Le Mans Ultimate. LMU legt nach jeder Sitzung eine XML ab:
/// <c>&lt;YYYY&gt;_&lt;MM&gt;_&lt;DD&gt;_&lt;HH&gt;_&lt;MM&gt;_&lt;SS&gt;-&lt;sitzung&gt;.xml</c>.
/// Die Klasse sucht die Ergebnisordner in den Steam-Bibliotheken, liest Kopfeinträge
/// und Fahrerzeilen und ordnet Dateien den Serienläufen zu.
/// </summary>
public static partial class LmuErgebnisse
{
    /// <summary>Ergebnisordner relativ zu einer Steam-Bibliothek.</summary>
    public const string Unterordner = @"steamapps\common\Le Mans Ultimate\UserData\Log\Results";
    public const string SteamStandard = @"C:\Program Files (x86)\Steam";

    /// <summary>Alle Steam-Bibliotheken samt Standardpfad.</summary>
    public static List<string> SteamBibliotheken()
    {
        var steam = SteamStandard;
        try
        {
            using var schlüssel = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (schlüssel?.GetValue("SteamPath") is string p && p.Trim().Length > 0)
                steam = p.Trim().Replace('/', '\\');
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // The Steam root itself always comes first, even when it does not exist. Ordner filters it
        // out later.
        var büchereien = new List<string> { steam };
        // The default path is also scanned when the registry names a different Steam root, and
        // duplicates are skipped case-insensitively.
        foreach (var wurzel in new[] { steam, SteamStandard }.Distinct(StringComparer.OrdinalIgnoreCase))
            try
            {
                var vdf = Path.Combine(wurzel, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                foreach (var pfad in Spielekatalog.SteamBibliotheken(File.ReadAllText(vdf)))
                    if (!büchereien.Contains(pfad, StringComparer.OrdinalIgnoreCase)) büchereien.Add(pfad);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return büchereien;
    }

    /// <summary>Alle im System vorhandenen Ergebnisordner, in Bücherei-Reihenfolge.</summary>
    public static List<string> Ordner() =>
        SteamBibliotheken().Select(b => Path.Combine(b, Unterordner))
            .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Alle Ergebnisdateien eines Ordners, neueste zuerst. Unlesbare Dateien übergeht sie.</summary>
    public static List<Ergebnisdatei> Dateien(string ordner)
    {
        if (!Directory.Exists(ordner)) return new List<Ergebnisdatei>();
        var liste = new List<Ergebnisdatei>();
        foreach (var pfad in Directory.EnumerateFiles(ordner, "*.xml"))
        {
            var d = Kopf(pfad);
            if (d is not null) liste.Add(d);
        }
        // Newest first by session time, not by the file's modification date.
        return liste.OrderByDescending(d => d.Zeit).ToList();
    }

    /// <summary>
    /// Kopfeintrag einer Datei: Sitzungsart, Zeit, Strecke. Gelesen werden nur die
    /// ersten 16 KB der Datei.
    /// </summary>
    public static Ergebnisdatei? Kopf(string pfad)
    {
        string anfang;
        try
        {
            // The share flags allow reading a file the game still holds open for writing or
            // deleting.
            using var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var puffer = new byte[16 * 1024];
            var gelesen = 0;
            while (gelesen < puffer.Length)
            {
                // Read may return fewer bytes than asked for, so it loops until the buffer is full
                // or the end of the file is reached. A multibyte character cut at 16 KB decodes as
                // a replacement character.
                var n = strom.Read(puffer, gelesen, puffer.Length - gelesen);
                if (n <= 0) break;
                gelesen += n;
            }
            // Only the first 16 KB are decoded. Header fields that lie further down are not seen
            // and come out empty.
            anfang = Encoding.UTF8.GetString(puffer, 0, gelesen);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        return KopfAusText(pfad, anfang);
    }

    /// <summary>Kopfeintrag aus dem Dateianfang; fehlt der Sitzungsbeginn, hilft der Dateiname aus.</summary>
    internal static Ergebnisdatei? KopfAusText(string pfad, string anfang)
    {
        var nachName = Dateiname(Path.GetFileName(pfad));
        // The session start is matched on raw text so a header cut off at 16 KB still yields type
        // and time without parsing the whole XML.
        var kopf = Sitzungsbeginn().Match(anfang);
        // The header's session type wins over the file name. An unknown letter in the name gives
        // an empty type, and the file is then skipped.
        var sitzung = kopf.Success ? Art(kopf.Groups["art"].Value) : nachName?.Sitzung ?? string.Empty;
        if (sitzung.Length == 0) return null;

        DateTime? zeit = null;
        // The time is tried in order: the session start tag, then the first DateTime element
        // anywhere in the opening text, then the file name. A file without any of them is dropped.
        if (kopf.Success && Unixzeit(kopf.Groups["zeit"].Value) is DateTime a) zeit = a;
        else if (Feld(anfang, "DateTime") is string z && Unixzeit(z) is DateTime b) zeit = b;
        zeit ??= nachName?.Zeit;
        if (zeit is null) return null;

        return new Ergebnisdatei
        {
            Pfad = pfad, Zeit = zeit.Value, Sitzung = sitzung,
            Strecke = Feld(anfang, "TrackVenue") ?? string.Empty,
            Kurs = Feld(anfang, "TrackCourse") ?? string.Empty,
            Veranstaltung = Feld(anfang, "TrackEvent") ?? string.Empty,
        };
    }

    /// <summary>Zeit und Sitzungsart aus dem Dateinamen; bei fremden Dateinamen <c>null</c>.</summary>
    public static (DateTime Zeit, string Sitzung)? Dateiname(string name)
    {
        var treffer = Dateimuster().Match(name);
        if (!treffer.Success) return null;
        if (!DateTime.TryParseExact(treffer.Groups["zeit"].Value, "yyyy_MM_dd_HH_mm_ss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var zeit)) return null;
        var sitzung = treffer.Groups["art"].Value.ToUpperInvariant() switch
        {
            "R" => "rennen", "Q" => "quali", "P" => "training", "W" => "aufwaermen", _ => string.Empty,
        };
        // Times from the file name and from Unixzeit both end up Unspecified, so comparisons with
        // the schedule never shift by a time zone.
        return (DateTime.SpecifyKind(zeit, DateTimeKind.Unspecified), sitzung);
    }

    // ------------------------------------------------------------------ Einlesen

    /// <summary>Liest eine Ergebnisdatei vollständig ein.</summary>
    public static Rennergebnis Lesen(string pfad) => LesenText(File.ReadAllText(pfad), pfad);

    /// <summary>Rennordnung: Gesamtplatz, Wettbewerbsrunden, Boxenstopps.</summary>
    public static Rennergebnis LesenText(string xml, string datei = "")
    {
        var sitzung = Sitzung(Laden(xml));

        var zeilen = new List<Ergebniszeile>();
        foreach (var f in sitzung?.Elements("Driver") ?? Array.Empty<XElement>())
        {
            var name = Text(f, "Name");
            if (name.Length == 0) continue;
            var runden = Zahl(f, "Laps");
            // Only an explicit "0" marks a car as AI. A missing isPlayer element counts as human.
            var ki = Text(f, "isPlayer") == "0";
            var besteRunde = Kommazahl(f, "BestLapTime");
            zeilen.Add(new Ergebniszeile
            {
                Platz = Zahl(f, "Position"), KlassePlatz = Zahl(f, "ClassPosition"),
                Name = name, Team = Text(f, "TeamName"), Klasse = Text(f, "CarClass"),
                Fahrzeug = Text(f, "CarType") is { Length: > 0 } typ ? typ : Text(f, "VehName"),
                Startnummer = Text(f, "CarNumber"), Runden = runden,
                BesteRunde = besteRunde > 0 ? besteRunde : 0, Status = Status(Text(f, "FinishStatus"), runden),
                Ausfallgrund = Text(f, "DNFReason"), Boxenstopps = Zahl(f, "Pitstops"),
                Startplatz = Zahl(f, "GridPos"), KlasseStartplatz = Zahl(f, "ClassGridPos"),
                Ki = ki, Ausgeschlossen = ki,
            });
        }
        return new Rennergebnis
        {
            Quelle = "lmu", Datei = datei, Eingelesen = DateTime.Now,
            SiegerRunden = zeilen.Count == 0 ? 0 : zeilen.Max(z => z.Runden),
            Zeilen = zeilen.OrderBy(z => z.Platz > 0 ? z.Platz : int.MaxValue).ToList(),
        };
    }

    /// <summary>
    /// Startreihenfolge aus einer Quali-Datei: die Namen der menschlichen Fahrer in
    /// der Reihenfolge ihrer Plätze; KI-Wagen bleiben außen vor.
    /// </summary>
    public static List<string> QualiReihenfolge(string pfad) =>
        QualiReihenfolgeText(File.ReadAllText(pfad));

    public static List<string> QualiReihenfolgeText(string xml) =>
        LesenText(xml).Zeilen.Where(z => !z.Ki).Select(z => z.Name).ToList();

    // -------------------------------------------------------------- Zuordnung

    /// <summary>
    /// Zeitfenster um einen Serienlauf, in dem eine Renndatei als passend gilt:
    /// so lange vor dem Beginn und so lange nach dem planmäßigen Ende.
    /// </summary>
    public static readonly TimeSpan FensterVorher = TimeSpan.FromHours(1);
    public static readonly TimeSpan FensterNachher = TimeSpan.FromHours(4);

    /// <summary>Höchster Abstand einer Quali-Datei vor dem Rennen.</summary>
    public static readonly TimeSpan QualiVorlauf = TimeSpan.FromHours(6);

    /// <summary>Die neueste Renndatei im Zeitfenster eines Serienlaufs, deren Strecke passt.</summary>
    public static Ergebnisdatei? PassendeDatei(Serienlauf lauf, IEnumerable<Ergebnisdatei> dateien, int serienDauer = 120)
    {
        // The duration falls back from the run, to the series, to 120 minutes. A two-hour run
        // starting at 20:00 accepts race files from 19:00 to 02:00.
        var dauer = lauf.DauerMinuten > 0 ? lauf.DauerMinuten : serienDauer > 0 ? serienDauer : 120;
        var von = lauf.Beginn - FensterVorher;
        var bis = lauf.Beginn.AddMinutes(dauer) + FensterNachher;
        return dateien
            .Where(d => d.Sitzung == "rennen" && d.Zeit >= von && d.Zeit <= bis)
            .Where(d => StreckePasst(lauf.Strecke, d))
            .OrderByDescending(d => d.Zeit)
            .FirstOrDefault();
    }

    /// <summary>
    /// Die Quali-Datei eines Rennens: die neueste Quali auf passender Strecke,
    /// höchstens <see cref="QualiVorlauf"/> vor dem Rennen.
    /// </summary>
    public static Ergebnisdatei? PassendeQuali(Ergebnisdatei rennen, IEnumerable<Ergebnisdatei> dateien) =>
        dateien
            .Where(d => d.Sitzung == "quali" && d.Zeit <= rennen.Zeit && rennen.Zeit - d.Zeit <= QualiVorlauf)
            .Where(d => StreckePasst(rennen.Strecke, d))
            .OrderByDescending(d => d.Zeit)
            .FirstOrDefault();

    /// <summary>Rennen plus Quali eines Serienlaufs; <c>null</c>, wenn nichts passt.</summary>
    public static Rennergebnis? Einlesen(Serienlauf lauf, IReadOnlyCollection<Ergebnisdatei> dateien, int serienDauer = 120)
    {
        var rennen = PassendeDatei(lauf, dateien, serienDauer);
        if (rennen is null) return null;
        // Unlike the qualifying file, errors reading the race file are not caught here and reach
        // the caller.
        var ergebnis = Lesen(rennen.Pfad);
        // A missing or broken qualifying file only leaves the grid order unset. The race result is
        // returned anyway.
        if (PassendeQuali(rennen, dateien) is { } q)
            try { ergebnis.Quali = QualiReihenfolge(q.Pfad); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { }
        return ergebnis;
    }

    /// <summary>
    /// Stimmen die Strecken von Serienlauf und Datei überein? Nicht zu streng
    /// prüfen: LMU legt etwa "Spa Francorchamps" ab, der Lauf hat vielleicht nur
    /// "Spa". Beide günstigen Fälle werden durchgelassen: keine Strecke am Lauf,
    /// keine in der Datei. Eine Datei mit eigener, aber fremder Strecke fliegt heraus.
    /// </summary>
    public static bool StreckePasst(string laufStrecke, Ergebnisdatei datei)
    {
        // Empty or punctuation-only fields are dropped first, so a header whose fields are all
        // blank counts as having no track and lets any run through.
        var felder = new[] { datei.Strecke, datei.Kurs, datei.Veranstaltung }.Where(n => Glatt(n).Length > 0).ToList();
        if (Glatt(laufStrecke).Length == 0 || felder.Count == 0) return true;
        return felder.Any(n => StreckePasst(laufStrecke, n));
    }

    public static bool StreckePasst(string a, string b)
    {
        var x = Glatt(a);
        var y = Glatt(b);
        if (x.Length == 0 || y.Length == 0) return true;
        // Containment in either direction after normalising: "spa" matches "spa francorchamps" and
        // the reverse. Two empty names always match.
        return x.Contains(y, StringComparison.Ordinal) || y.Contains(x, StringComparison.Ordinal);
    }

    // ----------------------------------------------------------------- XML

    internal static XDocument Laden(string xml)
    {
        // DTDs are parsed but no resolver is set, so external entities are never fetched, and
        // entity expansion is capped at 4096 characters per document.
        var einstellungen = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Parse, XmlResolver = null,
            MaxCharactersFromEntities = 4096, CheckCharacters = false, IgnoreComments = true,
        };
        // A leading byte order mark is trimmed because a text reader would otherwise see it as
        // content before the XML declaration and fail.
        using var lesen = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')), einstellungen);
        return XDocument.Load(lesen);
    }

    /// <summary>
    /// Die Sitzung in einer geparsten Datei: unter <c>RaceResults</c> (sonst unter
    /// der Wurzel) das erste Rennen, ersatzweise die erste Sitzung mit Fahrern.
    /// </summary>
    static XElement? Sitzung(XDocument dokument)
    {
        var rein = dokument.Root?.Element("RaceResults") ?? dokument.Root;
        if (rein is null) return null;
        var kinder = rein.Elements().Where(e => Art(e.Name.LocalName).Length > 0).ToList();
        // A race element is preferred even if it has no drivers. Otherwise the first session with
        // at least one driver is used.
        return kinder.FirstOrDefault(e => Art(e.Name.LocalName) == "rennen")
            ?? kinder.FirstOrDefault(e => e.Elements("Driver").Any());
    }

    static string Art(string element)
    {
        var treffer = Sitzungsname().Match(element);
        if (!treffer.Success) return string.Empty;
        return treffer.Groups[1].Value.ToUpperInvariant() switch
        {
            "RACE" => "rennen", "QUALIFY" => "quali",
            "PRACTICE" => "training", _ => "aufwaermen",
        };
    }

    /// <summary>Status in der Sprache des Planers.</summary>
    internal static string Status(string text, int runden)
    {
        var glatt = text.Trim().ToUpperInvariant();
        if (glatt.StartsWith("FINISHED", StringComparison.Ordinal)) return "ziel";
        if (glatt is "DQ" or "DSQ" || glatt.StartsWith("DISQ", StringComparison.Ordinal)) return "dsq";
        if (glatt == "DNF") return "dnf";
        if (glatt == "DNS" || glatt.Contains("NOT START", StringComparison.Ordinal)) return "dns";
        // With no status text, a car that completed laps is taken as finished. An unknown status
        // with laps counts as did not finish.
        if (glatt.Length == 0) return runden <= 0 ? "dns" : "ziel";
        return runden <= 0 ? "dns" : "dnf";
    }

    static string Text(XElement e, string feld) => (e.Element(feld)?.Value ?? string.Empty).Trim();

    static int Zahl(XElement e, string feld) =>
        int.TryParse(Text(e, feld), NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) ? z : 0;

    static double Kommazahl(XElement e, string feld) =>
        double.TryParse(Text(e, feld), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : 0;

    /// <summary>Flacher Einzelwert aus dem Dateianfang.</summary>
    static string? Feld(string text, string feld)
    {
        // The field name is inserted unescaped, so only plain tag names work. The first occurrence
        // in the text is used.
        var treffer = Regex.Match(text, "<" + feld + ">([^<]*)</" + feld + ">");
        return treffer.Success ? WebUtility.HtmlDecode(treffer.Groups[1].Value).Trim() : null;
    }

    /// <summary>Sekunden seit 1970, in Ortszeit.</summary>
    static DateTime? Unixzeit(string text) =>
        long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sek) && sek > 0
            ? DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(sek).LocalDateTime, DateTimeKind.Unspecified)
            : null;

    /// <summary>Kleinschreibung, Akzente weg, nur Buchstaben und Ziffern, Lücke als Trennung.</summary>
    static string Glatt(string text)
    {
        var zerlegt = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
        var bau = new StringBuilder(zerlegt.Length);
        var keinZeichen = false;
        foreach (var zeichen in zerlegt)
        {
            // After FormD decomposition accents are separate marks, and skipping them turns "é"
            // into "e".
            if (CharUnicodeInfo.GetUnicodeCategory(zeichen) == UnicodeCategory.NonSpacingMark) continue;
            // Any run of non-alphanumeric characters becomes a single space, and leading or
            // trailing separators are dropped. "Spa-Francorchamps!" becomes "spa francorchamps".
            if (!char.IsLetterOrDigit(zeichen)) { keinZeichen = true; continue; }
            if (keinZeichen && bau.Length > 0) bau.Append(' ');
            bau.Append(char.ToLowerInvariant(zeichen));
            keinZeichen = false;
        }
        return bau.ToString();
    }

    /// <summary>
    /// A session letter may be surrounded by digits, as in "-12R3.xml". Only the letter is kept.
    /// </summary>
    [GeneratedRegex(@"^(?<zeit>\d{4}_\d{2}_\d{2}_\d{2}_\d{2}_\d{2})-\d*(?<art>[A-Za-z])\d*\.xml$", RegexOptions.IgnoreCase)]
    private static partial Regex Dateimuster();

    /// <summary>Sitzungsbeginn im Dateianfang.</summary>
    [GeneratedRegex(@"<(?<art>Race|Qualify|Practice\d*|Warmup)>\s*<DateTime>(?<zeit>\d+)</DateTime>")]
    private static partial Regex Sitzungsbeginn();

    /// <summary>Sitzungs-Element der Datei, mit optionaler Nummer.</summary>
    [GeneratedRegex(@"^(Race|Qualify|Practice|Warmup)\d*$", RegexOptions.IgnoreCase)]
    private static partial Regex Sitzungsname();
}
