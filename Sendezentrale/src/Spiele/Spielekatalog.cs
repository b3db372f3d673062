using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Sendezentrale.Spiele;

/// <summary>
/// Findet die Spiele, die auf dem PC installiert sind: Steam, Epic, GOG, Battle.net
/// und die Uninstall-Eintraege von Windows.
/// </summary>
public static partial class Spielekatalog
{
    /// <summary>
    /// Steams Bibliotheksverzeichnis.
    ///
    /// <para>
    /// Es liegt unter Program Files (x86), nicht in AppData — es ist also ein
    /// systemweiter Eintrag, den jeder sieht.
    /// </para>
    /// </summary>
    public static string SteamBibliotheksdatei =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Steam", "steamapps", "libraryfolders.vdf");

    [GeneratedRegex("\"path\"\\s+\"(.+?)\"")]
    private static partial Regex Bibliothekspfad();

    [GeneratedRegex("\"appid\"\\s+\"(\\d+)\"")]
    private static partial Regex Appkennung();

    [GeneratedRegex("\"name\"\\s+\"(.+?)\"")]
    private static partial Regex Appname();

    [GeneratedRegex("\"installdir\"\\s+\"(.+?)\"")]
    private static partial Regex Appordner();

    /// <summary>
    /// Die Steam-Bibliotheken aus der libraryfolders.vdf.
    ///
    /// <para>
    /// Inhalt statt Datei, damit der Test keine echte Steam-Installation braucht.
    /// Steam verdoppelt die Backslashes in den Pfaden, daher die Entschaerfung.
    /// </para>
    /// </summary>
    public static List<string> SteamBibliotheken(string inhalt) =>
        [.. Bibliothekspfad()
            .Matches(inhalt)
            .Select(t => t.Groups[1].Value.Replace("\\\\", "\\"))
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Eine Steam-Manifestdatei in ein Spiel.
    ///
    /// <para>
    /// Die appmanifest_*.acf ist VDF, und die Werte, die gebraucht werden, stehen
    /// immer in eigenen Zeilen — Regex genuegt, ein VDF-Parser waere hier Overkill.
    /// Tools, DLC und Runtimes tauchen dort genauso auf wie echte Spiele; sie werden
    /// ueber <see cref="IstSpiel"/> herausgefiltert, sonst ist die Liste voller Muell.
    /// </para>
    /// </summary>
    public static Spiel? SteamEintrag(string acf)
    {
        string name = Appname().Match(acf).Groups[1].Value.Trim();
        // Without a "name" line the match is empty and the manifest is skipped. Missing installdir
        // or appid lines give empty strings, not null.
        if (name.Length == 0 || !IstSpiel(name))
        {
            return null;
        }

        return new Spiel(
            name,
            Spielquelle.Steam,
            Appordner().Match(acf).Groups[1].Value.Trim(),
            Appkennung().Match(acf).Groups[1].Value.Trim());
    }

    /// <summary>Die Woerter, an denen ein Steam-Eintrag kein Spiel ist, sondern Beiwerk, das niemand selbst startet.</summary>
    private static readonly string[] KeinSpiel =
    [
        "redistributable", "redist", "sdk", "dedicated server", "server", "benchmark",
        "soundtrack", "demo", "tool", "modeler", "editor", "runtime", "proton", "steam linux",
    ];

    /// <summary>
    /// Ob ein Name nach einem Spiel klingt und nicht nach Beiwerk.
    ///
    /// <para>
    /// Dieselbe Regel gilt fuer Steam, Epic, GOG und Battle.net.
    /// </para>
    /// </summary>
    private static bool IstSpiel(string name)
    {
        // This is a plain substring test, so any title containing "tool" or "server" as part of a
        // longer word is also rejected.
        return !KeinSpiel.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Alle Steam-Spiele, die auf diesem PC liegen.
    ///
    /// <para>
    /// Eine Bibliothek hat nur die libraryfolders.vdf; die Spiele stehen in
    /// steamapps\appmanifest_&lt;id&gt;.acf daneben. Ohne die kommt eine leere Liste —
    /// dort, wo Steam nie installiert wurde, ist das auch richtig.
    /// </para>
    /// </summary>
    public static List<Spiel> AusSteam(string? bibliotheksdatei = null)
    {
        List<Spiel> gefunden = [];
        string datei = bibliotheksdatei ?? SteamBibliotheksdatei;

        if (!File.Exists(datei))
        {
            return gefunden;
        }

        List<string> bibliotheken;
        try
        {
            // Only IOException is caught here. An access-denied error on the file is not.
            bibliotheken = SteamBibliotheken(File.ReadAllText(datei));
        }
        catch (IOException)
        {
            return gefunden;
        }

        foreach (string ordner in bibliotheken)
        {
            string apps = Path.Combine(ordner, "steamapps");
            if (!Directory.Exists(apps))
            {
                continue;
            }

            // Runtimes und Werkzeuge verschwinden ueber IstSpiel, nicht hier.
            foreach (string manifest in Sicher(() => Directory.GetFiles(apps, "appmanifest_*.acf")) ?? Array.Empty<string>())
            {
                Spiel? eintrag;

                try
                {
                    eintrag = SteamEintrag(File.ReadAllText(manifest));
                }
                catch (IOException)
                {
                    // A manifest that cannot be read at the moment is skipped, not retried. The
                    // remaining libraries are still scanned.
                    continue;   // Manifest verschwindet im Moment der Installation
                }

                if (eintrag is not null)
                {
                    gefunden.Add(eintrag);
                }
            }
        }

        return gefunden;
    }

    /// <summary>
    /// Ob ein Uninstall-Eintrag wirklich ein Spiel ist und nicht nur etwas,
    /// das installiert wurde.
    ///
    /// <para>
    /// Windows fuehrt hier jeden Treiber, jedes Update und jedes Redistributable —
    /// wer das ungefiltert uebernimmt, hat die Liste voller Muell. Ein Spiel
    /// braucht einen Namen UND einen Ordner; alles andere faellt durch.
    /// </para>
    /// </summary>
    public static bool WindowsEintragTaugt(string name, string ordner)
    {
        string n = (name ?? string.Empty).Trim();
        // Names shorter than three characters after trimming are rejected, as are entries whose
        // folder is empty or whitespace.
        if (n.Length < 3 || (ordner ?? string.Empty).Trim().Length == 0)
        {
            return false;
        }

        // This is substring matching, so names that merely contain "update", "setup" or "intel"
        // are dropped too. Short words such as "amd " and ".net" carry their spacing or dot on
        // purpose to narrow the match.
        return !KeinSpielWindows.Any(w => n.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Was in nahezu jedem Uninstall-Eintrag steht, den man nicht als Spiel starten will.</summary>
    private static readonly string[] KeinSpielWindows =
    [
        "update", "driver", "treiber", "redistributable", "runtime", "framework", ".net",
        "visual c++", "sdk", "microsoft edge", "onedrive", "office", "teams",
        "python", "nvidia", "amd ", "intel", "realtek", "bitdefender", "java",
        "windows", "toolkit", "package", "support", "helper", "service", "launcher", "setup",
    ];

    /// <summary>
    /// Uninstall-Eintraege durchsuchen, in HKCU und HKLM, 64- und 32-Bit.
    /// </summary>
    public static List<Spiel> AusWindows()
    {
        const string Schluessel = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Schluessel64 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        List<Spiel> gefunden = [];

        // HKCU is read before HKLM and 64-bit before WOW6432Node. The same program can appear more
        // than once and is only merged later by Zusammenlegen.
        foreach (RegistryKey wurzel in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (string pfad in new[] { Schluessel, Schluessel64 })
            {
                using RegistryKey? schrank = Sicher(() => wurzel.OpenSubKey(pfad));
                if (schrank is null)
                {
                    continue;
                }

                foreach (string name in Sicher(() => schrank.GetSubKeyNames()) ?? Array.Empty<string>())
                {
                    using RegistryKey? eintrag = Sicher(() => schrank.OpenSubKey(name));
                    if (eintrag is null)
                    {
                        continue;
                    }

                    string? anzeige = eintrag.GetValue("DisplayName") as string;
                    string? ordner = eintrag.GetValue("InstallLocation") as string;

                    // Entries flagged as system components are hidden by Windows in its own
                    // programs list and are skipped here as well. Only the DWORD value 1 counts.
                    if (eintrag.GetValue("SystemComponent") is int systemkomponente && systemkomponente == 1)
                    {
                        continue;
                    }

                    // WindowsEintragTaugt treats null name and folder as empty, so these
                    // null-forgiving arguments do not throw. After it returns true, ordner is
                    // known to be non-empty.
                    if (!WindowsEintragTaugt(anzeige!, ordner!))
                    {
                        continue;
                    }

                    // Steam-Spiele nicht doppelt — sie kommen schon aus der ACF
                    if (ordner!.Contains("steamapps", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    gefunden.Add(new Spiel(anzeige!.Trim(), Spielquelle.Windows, ordner!.Trim(), ""));
                }
            }
        }

        return gefunden;
    }

    /// <summary>
    /// Die Epic-Manifeste. Jedes Spiel hat eins, als .item.
    ///
    /// <para>
    /// Der Pfad liegt unter ProgramData, nicht unter AppData — die Installation
    /// gilt fuer alle Benutzer des Geraetes, nicht fuer den einen, der gerade angemeldet ist.
    /// </para>
    /// </summary>
    public static string EpicManifestordner =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");

    /// <summary>
    /// Ein Epic-Manifest. Es ist JSON — anders als Steam hier kein VDF, also kein
    /// Grund zu raten: die Werte, die gebraucht werden, stehen als Felder im Eintrag.
    ///
    /// <para>
    /// Traegt das Manifest Kategorien, wird es nur genutzt, wenn eine davon mit
    /// „games" beginnt; ausserdem darf der Name kein Werkzeugwort tragen.
    /// </para>
    /// </summary>
    public static Spiel? EpicEintrag(string json)
    {
        static string Feld(string json, string name)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // The document is parsed again for every field. A field that is absent or not a
                // string yields an empty string, never null.
                return doc.RootElement.TryGetProperty(name, out JsonElement w) && w.ValueKind == JsonValueKind.String
                    ? (w.GetString() ?? string.Empty).Trim()
                    : string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }

        string name = Feld(json, "DisplayName");
        string ordner = Feld(json, "InstallLocation");
        // An Epic entry needs both a name and an install folder, unlike GOG, which accepts an
        // empty folder.
        if (name.Length == 0 || ordner.Length == 0 || !IstSpiel(name))
            return null;

        // Project Files, UEFN-Tools o. Ae. haben einen Namen und einen Ordner, sind aber
        // keine Spiele — Epic zaehlt sie mit.
        List<string>? kategorien = Kategorien(json);
        // A manifest without categories, or with unreadable JSON, is kept. It is rejected only
        // when there are categories and none of them starts with "games".
        if (kategorien is { Count: > 0 } && !kategorien.Any(w => w.StartsWith("games", StringComparison.OrdinalIgnoreCase)))
            return null;

        return new Spiel(name, Spielquelle.Epic, ordner, "");
    }

    /// <summary>
    /// Die Liste der Kategorien, die das Manifest traegt.
    ///
    /// <para>
    /// Kein Feld oder kein gueltiges JSON → leere Liste.
    /// </para>
    /// </summary>
    private static List<string>? Kategorien(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("AppCategories", out JsonElement kategorien) || kategorien.ValueKind != JsonValueKind.Array)
                return new();

            return kategorien
                .EnumerateArray()
                .Where(w => w.ValueKind == JsonValueKind.String)
                .Select(w => w.GetString() ?? string.Empty)
                .ToList();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Alle Epic-Spiele, die auf diesem PC liegen.
    /// </summary>
    public static List<Spiel> AusEpic(string? manifestordner = null)
    {
        List<Spiel> gefunden = [];
        string ordner = manifestordner ?? EpicManifestordner;

        if (!Directory.Exists(ordner))
            return gefunden;

        foreach (string manifest in Sicher(() => Directory.GetFiles(ordner, "*.item")) ?? Array.Empty<string>())
        {
            Spiel? eintrag;

            try
            {
                eintrag = EpicEintrag(File.ReadAllText(manifest));
            }
            catch (IOException)
            {
                continue;
            }

            if (eintrag is not null)
                gefunden.Add(eintrag);
        }

        return gefunden;
    }

    /// <summary>
    /// Alle GOG-Spiele, die auf diesem PC liegen.
    /// </summary>
    public static List<Spiel> AusGog()
    {
        List<Spiel> gefunden = [];

        // Je nach Installation liegt der Schluessel unter WOW6432Node oder nicht —
        // beide lesen, in HKLM wie in HKCU.
        foreach (RegistryKey wurzel in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string pfad in new[]
            {
                @"SOFTWARE\WOW6432Node\GOG.com\Games",
                @"SOFTWARE\GOG.com\Games",
            })
            {
                using RegistryKey? schrank = Sicher(() => wurzel.OpenSubKey(pfad));
                if (schrank is null)
                    continue;

                foreach (string kennung in Sicher(() => schrank.GetSubKeyNames()) ?? Array.Empty<string>())
                {
                    using RegistryKey? eintrag = Sicher(() => schrank.OpenSubKey(kennung));
                    if (eintrag is null)
                        continue;

                    // A gameName or path that is missing or not a string becomes empty. An empty
                    // path is still accepted, and Laufendes then never matches that entry.
                    string name = (eintrag.GetValue("gameName") as string ?? string.Empty).Trim();
                    string ordner = (eintrag.GetValue("path") as string ?? string.Empty).Trim();

                    if (name.Length == 0 || !IstSpiel(name))
                        continue;

                    gefunden.Add(new Spiel(name, Spielquelle.Gog, ordner, ""));
                }
            }
        }

        return gefunden;
    }

    /// <summary>
    /// Die Battle.net-Datenbank.
    ///
    /// <para>
    /// Kein Verzeichnis wie bei Epic, sondern eine einzige Datei: der Agent listet
    /// darin alle installierten Blizzard-Spiele. ProgramData, also gleich für alle
    /// Benutzer — wie Epic unter ProgramData.
    /// </para>
    /// </summary>
    public static string BattlenetDatei =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Battle.net", "Agent", "product.db");

    /// <summary>
    /// Bezeichner, die Blizzards Werkzeuge fuehren und die niemand als Spiel startet.
    /// </summary>
    private static bool BattlenetWerkzeug(string kuerzel) =>
        kuerzel.Length == 0
        || kuerzel is "agent" or "bna" or "battle.net"
        || kuerzel.StartsWith("bdk", StringComparison.OrdinalIgnoreCase);   // Battle.net-Desktopanwendung

    /// <summary>
    /// Blizzards product.db in echte Spiele übersetzen.
    ///
    /// <para>
    /// Die Datei ist protobuf. Je Eintrag werden die beiden Kennungen (Feld 1 und 2),
    /// Installationspfad und Programmdatei aus Feld 3 und der Installiert-Haken aus
    /// Feld 4 gelesen. Battle.net-Desktop und Agent sind Werkzeuge, kein Spiel.
    /// </para>
    /// </summary>
    public static List<Spiel> BattlenetEintraege(byte[] db)
    {
        List<Spiel> gefunden = [];

        // Top-level field 1 holds one product install per occurrence. Varint fields (length -1)
        // and empty payloads are skipped.
        foreach ((int feld, ulong _, int polStart, int polLaenge) in Protobuf(db, 0, db.Length))
        {
            if (feld != 1 || polLaenge <= 0)
            {
                continue;
            }

            string product = string.Empty, title = string.Empty, installpfad = string.Empty, code = string.Empty;
            // This starts as true, so an entry without a state block counts as installed. Only an
            // explicit zero in the install flag excludes it.
            bool angeschlossen = true;

            foreach ((int inFeld, ulong _, int inStart, int inLaenge) in Protobuf(db, polStart, polLaenge))
            {
                if (inFeld == 1 && inLaenge >= 0)
                {
                    title = Text(db, inStart, inLaenge);
                }
                else if (inFeld == 2 && inLaenge >= 0)
                {
                    // product
                    product = Text(db, inStart, inLaenge);
                }
                else if (inFeld == 3 && inLaenge > 0)
                {
                    // Einstellungen: Installationspfad und Programmdatei
                    foreach ((int unterfeld, ulong _, int uStart, int uLaenge) in Protobuf(db, inStart, inLaenge))
                    {
                        if (unterfeld == 1 && uLaenge >= 0)
                        {
                            installpfad = Text(db, uStart, uLaenge);
                        }
                        else if (unterfeld == 13 && uLaenge >= 0)
                        {
                            code = Text(db, uStart, uLaenge);
                        }
                    }
                }
                else if (inFeld == 4 && inLaenge > 0)
                {
                    // Zustand: darin der Installiert-Haken
                    foreach ((int unterfeld, ulong _, int uStart, int uLaenge) in Protobuf(db, inStart, inLaenge))
                    {
                        if (unterfeld == 1 && uLaenge > 0)
                        {
                            foreach ((int haken, ulong wert, int _, int hakenLaenge) in Protobuf(db, uStart, uLaenge))
                            {
                                // The flag must be a varint (length -1). A length-delimited field
                                // with the same number is ignored.
                                if (haken == 1 && hakenLaenge < 0)
                                {
                                    angeschlossen = wert != 0;
                                }
                            }
                        }
                    }
                }
            }

            // Both identifiers are checked, and either one being empty marks the entry as a tool.
            // Entries missing field 1 or 2 are therefore dropped.
            if (BattlenetWerkzeug(product) || BattlenetWerkzeug(title))
            {
                continue;
            }

            // Nur installierte Titel mit Installationspfad.
            if (!angeschlossen || installpfad.Trim().Length == 0)
            {
                continue;
            }

            // Forward slashes become platform separators and trailing separators are removed.
            // Without this, Path.GetFileName on the folder would return an empty string and the
            // entry would be dropped below.
            string ordner = installpfad.Trim().Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            // The stored path is the executable when one is known, otherwise the folder. Laufendes
            // uses this as a prefix, so an entry with an executable only matches that exact
            // program path.
            string exe = code.Trim().Length > 0
                ? Path.Combine(ordner, code.Trim())
                : ordner;

            // An identifier missing from the table falls back to the last folder segment. For
            // example, "C:\Games\Foo" gives "Foo".
            string name = BattlenetNamen.TryGetValue(product, out string? k) ? k : Path.GetFileName(ordner);
            if (name.Length == 0 || !IstSpiel(name))
            {
                continue;
            }

            gefunden.Add(new Spiel(name, Spielquelle.Battlenet, exe, ""));
        }

        return gefunden;
    }

    /// <summary>
    /// Die ueblichen Namen zu Blizzards Produktkennungen; fehlt eine Kennung,
    /// gilt der Name des Installationsordners.
    /// </summary>
    private static readonly Dictionary<string, string> BattlenetNamen =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["wow"] = "World of Warcraft",
            ["wow_classic"] = "World of Warcraft Classic",
            ["wow_classic_era"] = "World of Warcraft Classic Era",
            ["wow_anniversary"] = "World of Warcraft Classic Anniversary",
            ["wowf"] = "World of Warcraft Forever",
            ["wowt"] = "World of Warcraft PTR",
            ["wow_beta"] = "World of Warcraft Beta",
            ["pro"] = "Overwatch 2",
            ["fenris"] = "Diablo IV",
            ["osi"] = "Diablo II: Resurrected",
            ["d3"] = "Diablo III",
            ["anbs"] = "Diablo Immortal",
            ["hs_beta"] = "Hearthstone",
            ["s2"] = "StarCraft II",
            ["s1"] = "StarCraft: Remastered",
            ["hero"] = "Heroes of the Storm",
            ["w3"] = "Warcraft III: Reforged",
            ["gryphon"] = "Warcraft Rumble",
            ["rtro"] = "Blizzard Arcade Collection",
            ["wlby"] = "Crash Bandicoot 4: It's About Time",
            ["viper"] = "Call of Duty: Black Ops 4",
            ["odin"] = "Call of Duty: Modern Warfare",
            ["lazr"] = "Call of Duty: Modern Warfare 2 Campaign Remastered",
            ["zeus"] = "Call of Duty: Black Ops Cold War",
            ["fore"] = "Call of Duty: Vanguard",
            ["auks"] = "Call of Duty",
        };

    /// <summary>
    /// Alle Battle.net-Spiele, die auf diesem PC liegen.
    /// </summary>
    public static List<Spiel> AusBattlenet(string? datei = null)
    {
        string dateien = datei ?? BattlenetDatei;
        try
        {
            // A missing file gives an empty list. Read and permission errors do too, so a locked
            // database does not abort the catalogue.
            return File.Exists(dateien) ? BattlenetEintraege(File.ReadAllBytes(dateien)) : [];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Die Felder eines protobuf-Abschnitts: Feldnummer, Varint-Wert, Start und Laenge.
    /// Varints kommen mit Laenge -1, laengenbegrenzte Felder mit Wert 0.
    /// </summary>
    private static IEnumerable<(int feld, ulong wert, int start, int laenge)> Protobuf(byte[] b, int start, int laenge)
    {
        int i = start;
        int ende = Math.Min(b.Length, start + laenge);
        while (i < ende)
        {
            if (!Varint(b, ref i, ende, out ulong schluessel))
            {
                yield break;
            }

            // In the protobuf key, the low three bits are the wire type and the rest is the field
            // number. For example, key 0x1A is field 3 with wire type 2, and key 0x08 is field 1
            // with wire type 0.
            int feld = (int)(schluessel >> 3);
            switch ((int)(schluessel & 7))
            {
                case 0:
                    if (!Varint(b, ref i, ende, out ulong wert))
                    {
                        yield break;
                    }

                    yield return (feld, wert, 0, -1);
                    break;
                case 1:
                    // Fixed 64-bit and 32-bit values are skipped without being reported. If this
                    // jump moves past the end, the while condition ends the loop.
                    i += 8;
                    break;
                case 5:
                    i += 4;
                    break;
                case 2:
                    // A declared length longer than what is left of the section stops parsing
                    // here, so Text can never read past the buffer or into a neighbouring entry.
                    if (!Varint(b, ref i, ende, out ulong unterLaenge) || unterLaenge > (ulong)(ende - i))
                    {
                        yield break;
                    }

                    // Length-delimited fields return their payload position so the caller can
                    // parse nested messages from the same array without copying.
                    yield return (feld, 0, i, (int)unterLaenge);
                    i += (int)unterLaenge;
                    break;
                // Group wire types (3 and 4) and unknown types stop the enumeration. Nothing after
                // them in this section is read.
                default:
                    yield break;
            }
        }
    }

    private static bool Varint(byte[] b, ref int i, int ende, out ulong wert)
    {
        wert = 0;
        // At most ten bytes are read (shift 0..63). A value that is still unfinished after that,
        // or that reaches the end of the section, counts as malformed and returns false.
        for (int shift = 0; shift < 64 && i < ende; shift += 7)
        {
            byte rest = b[i++];
            wert |= (ulong)(rest & 0x7F) << shift;
            // A byte with the high bit clear ends the varint. For example, bytes 0xAC 0x02 give
            // 0x2C | (0x02 << 7) = 300.
            if (rest < 0x80)
            {
                return true;
            }
        }

        return false;
    }

    private static string Text(byte[] b, int start, int laenge) =>
        Encoding.UTF8.GetString(b, start, laenge);

    /// <summary>
    /// Der Name in Kleinbuchstaben, Sonderzeichen zu einzelnen Leerzeichen zusammengefasst.
    ///
    /// <para>
    /// Nur zum Vergleichen von Namen, nicht für die Anzeige —
    /// dort steht der Name, so wie der Launcher ihn schreibt.
    /// </para>
    /// </summary>
    public static string Namenskern(string name)
    {
        string roh = (name ?? string.Empty).ToLowerInvariant();
        StringBuilder sb = new(roh.Length);
        foreach (char c in roh)
        {
            // Letters and digits are kept, and every run of other characters becomes one space.
            // For example, "Half-Life: Alyx!" becomes "half life alyx".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[^1] != ' ')
            {
                sb.Append(' ');
            }
        }

        // Trim removes the single trailing space left by closing punctuation. Leading separators
        // never add one.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Ob zwei Namen dasselbe Spiel meinen: gleicher <see cref="Namenskern"/>,
    /// oder der laengere beginnt mit dem kuerzeren als ganzem Wort.
    /// </summary>
    public static bool NamenPassen(string a, string b)
    {
        string ka = Namenskern(a), kb = Namenskern(b);
        // Names made only of punctuation never match anything, not even each other.
        if (ka.Length == 0 || kb.Length == 0)
        {
            return false;
        }

        if (ka == kb)
        {
            return true;
        }

        // Der laengere Name muss mit dem kuerzeren, gefolgt von einer Wortgrenze, beginnen
        string kurz, lang;
        if (ka.Length <= kb.Length)
        {
            kurz = ka;
            lang = kb;
        }
        else
        {
            kurz = kb;
            lang = ka;
        }

        // Matching needs a whole-word prefix. "portal" matches "portal 2", but "port" does not
        // match "portal".
        return lang.StartsWith(kurz + " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Der ganze Katalog: Steam, Epic, GOG, Battle.net und aus den Windows-Eintraegen
    /// die bekannten oder bestaetigten Spiele. Ist <see cref="Ersatz"/> gesetzt,
    /// kommt der Katalog von dort.
    /// </summary>
    /// <param name="steamBibliotheksdatei">Eine andere libraryfolders.vdf als die uebliche.</param>
    /// <param name="eigene">Namen von Windows-Eintraegen, die als Spiel bestaetigt sind.</param>
    public static List<Spiel> Alle(string? steamBibliotheksdatei = null, IEnumerable<string>? eigene = null)
    {
        Func<IReadOnlyList<Spiel>>? ersatz = Ersatz;
        if (ersatz is not null)
        {
            // The substitute bypasses every launcher and the confirmation set. Only merging and
            // sorting still apply.
            return Zusammenlegen(ersatz());
        }

        // Confirmation is an exact name comparison that ignores case. It is not a loose
        // NamenPassen match.
        HashSet<string> bestaetigt = new HashSet<string>(eigene ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        List<Spiel> alle = [];
        alle.AddRange(AusSteam(steamBibliotheksdatei));
        alle.AddRange(AusEpic());
        alle.AddRange(AusGog());
        alle.AddRange(AusBattlenet());

        // Aus den Windows-Eintraegen nur bekannte oder bestaetigte Spiele
        alle.AddRange(AusWindows().Where(s => NurBekannteSpiele(s.Name) || bestaetigt.Contains(s.Name)));
        return Zusammenlegen(alle);
    }

    /// <summary>
    /// Die Quelle statt der Suche in <see cref="Alle"/>, sobald gesetzt.
    /// </summary>
    internal static Func<IReadOnlyList<Spiel>>? Ersatz { get; set; }

    /// <summary>
    /// Die uebrigen Windows-Eintraege: weder bekannte Spiele noch unter
    /// <paramref name="schonBekannt"/> genannt.
    ///
    /// <para>
    /// Doppelt zaehlt <see cref="Zusammenlegen"/> weg.
    /// </para>
    /// </summary>
    public static List<Spiel> Weitere(IEnumerable<string>? schonBekannt = null)
    {
        // Matching is by exact name, ignoring case. Entries that count as known games are left out
        // because Alle already takes them without confirmation.
        HashSet<string> bekannt = new HashSet<string>(schonBekannt ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Zusammenlegen also sorts the result, so this list comes back ordered by name like the
        // catalogue.
        return Zusammenlegen(AusWindows().Where(s => !NurBekannteSpiele(s.Name) && !bekannt.Contains(s.Name)));
    }

    /// <summary>
    /// Nur diese Namen werden aus den Windows-Eintraegen ohne Bestaetigung
    /// uebernommen — breiter gefasst, und es kommt wieder die Liste aller
    /// Programme, die auf der Platte liegen.
    /// </summary>
    public static bool NurBekannteSpiele(string name) =>
        OhneSteamBekannt.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>Namensteile bekannter Spiele und Launcher ausserhalb von Steam.</summary>
    private static readonly string[] OhneSteamBekannt =
    [
        "iracing", "assetto corsa", "rfactor", "automobilista", "raceroom", "richard burns",
        "battle.net", "diablo", "overwatch", "world of warcraft", "hearthstone", "starcraft",
        "call of duty", "minecraft", "grand theft auto", "red dead", "fortnite", "valorant",
        "league of legends", "battlefield", "need for speed", "the sims", "ea sports",
        "assassin's creed", "far cry", "rainbow six", "the crew", "anno ", "war thunder",
        "world of tanks", "world of warships", "star citizen", "dcs world", "x-plane",
        "prepar3d", "flight simulator", "train simulator", "roblox", "genshin",
        "path of exile", "guild wars", "final fantasy",
    ];

    /// <summary>Gleichnamige Eintraege aus mehreren Quellen werden zu einem — Steam hat Vorrang —, sortiert nach Namen.</summary>
    public static List<Spiel> Zusammenlegen(IEnumerable<Spiel> spiele) =>
        spiele
            .GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(s => s.Quelle == Spielquelle.Steam ? 0 : 1).First())
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Das Spiel, das gerade laeuft — am Prozess, nicht am Bild.
    ///
    /// <para>
    /// Erkannt wird ein Spiel, wenn die Programmdatei eines laufenden Prozesses
    /// in seinem Ordner liegt.
    /// </para>
    /// </summary>
    public static Spiel? Laufendes(IReadOnlyList<Spiel> katalog)
    {
        // Only rooted folders take part. Comparing against a relative folder or an empty one would
        // make the prefix test match almost any program path.
        List<Spiel> mitOrdner = [.. katalog.Where(s => s.Ordner.Length > 0 && Path.IsPathRooted(s.Ordner))];
        if (mitOrdner.Count == 0)
        {
            return null;
        }

        // MainModule kann pro Prozess fehlschlagen (Zugriff verweigert, Prozess
        // inzwischen beendet) — Sicher faengt das je Aufruf ab.
        Process[] prozesse = Sicher(Process.GetProcesses) ?? Array.Empty<Process>();
        foreach (Process prozess in prozesse)
        {
            // Every Process is disposed, including those left over after an early return. Without
            // this each call would leak handles for the whole process list.
            using (prozess)
            {
                // Sicher returns null for processes that deny access or have exited, so one
                // protected process does not stop the scan.
                string? datei = Sicher(() => prozess.MainModule?.FileName);
                if (datei is null)
                {
                    continue;
                }

                foreach (Spiel spiel in mitOrdner)
                {
                    // The trailing separator is appended so that a folder such as "C:\Games\Foo"
                    // does not also claim "C:\Games\FooBar\x.exe". TrimEnd first keeps a folder
                    // that already ends in a backslash from gaining a second one.
                    if (datei.Equals(spiel.Ordner, StringComparison.OrdinalIgnoreCase)
                        || datei.StartsWith(spiel.Ordner.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first hit wins. The order of processes and of catalogue entries
                        // decides which game is returned when several could match.
                        return spiel;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Fuehrt <paramref name="was" /> aus und liefert bei Zugriffs- oder E/A-Fehlern
    /// den Standardwert.
    ///
    /// <para>
    /// <see cref="Process.MainModule"/> oder ein Registry-Schluessel kann einzeln
    /// fehlschlagen — das darf nicht die ganze Suche lahmlegen.
    /// </para>
    /// </summary>
    private static T? Sicher<T>(Func<T> was)
    {
        try
        {
            return was();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or Win32Exception or System.Security.SecurityException)
        {
            return default;
        }
    }
}
