/*
 * Works out how much extra encoding load OBS carries and helps switch it off: it reads each
 * profile's basic.ini for Enhanced Broadcasting, reads the «Vertical Canvas» config.json for
 * Backtrack, checks whether that plugin is installed, and reads the graphics card name from the
 * registry. `Lesen` gathers these readings into an `Obsschonstand`, and `Zeilen` turns that into
 * display rows. `MehrspurAusschalten` is the only method that writes; it backs up each profile
 * before rewriting its basic.ini. The remaining methods return the fixed manual steps and success
 * checks for each `Schonpunkt`, and only the frame-rate text depends on the card name.
 */
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>Dass OBS den PC nicht zusätzlich lahmt.</summary>
public static class Obsschonung
{
    #region Lesen

    /// <summary>Die Vertikal-Konfiguration des Plugins «Vertical Canvas» (config.json).</summary>
    public static string VerticalKonfigdatei => Path.Combine(
        Obsprofil.Wurzel, "plugin_config", "vertical-canvas", "config.json");

    /// <summary>Der Schonstand: welche OBS-Profile Enhanced Broadcasting führen und ob Backtrack läuft.
    /// OBS muss dazu nicht offen sein. Liest nur.</summary>
    public static Obsschonstand Lesen(
        IReadOnlyList<string> profilordner, string obsProgramm,
        string? verticalKonfig = null, string? grafikkarte = null)
    {
        // A profile whose basic.ini is missing or cannot be read counts as off, so it never
        // appears in this list of names.
        var mehrspur = profilordner.Where(MehrspurAn).Select(Obsprofil.Profilname).ToList();

        // A caller can pass another config path; otherwise the default location under
        // `Obsprofil.Wurzel` is used.
        string vk = verticalKonfig ?? VerticalKonfigdatei;
        bool backtrack = false;
        try
        {
            // Read errors are swallowed and `backtrack` stays false. Malformed JSON is handled
            // inside `BacktrackAn`, which returns false.
            if (File.Exists(vk)) backtrack = BacktrackAn(File.ReadAllText(vk));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // An existing config file is enough to count the plugin as present, even if no
        // installation folder is found.
        bool vertical = File.Exists(vk) || VerticalInstalliert(obsProgramm);
        // Backtrack is reported only together with the plugin. If `grafikkarte` is null the
        // registry is read; an empty string skips that read and keeps the name empty.
        return new Obsschonstand(profilordner, mehrspur, vertical, vertical && backtrack,
            grafikkarte ?? Grafikkarte());
    }

    /// <summary>Hat dieses OBS-Profil Enhanced Broadcasting eingeschaltet? Fehlt der Schlüssel,
    /// gilt es als aus.</summary>
    public static bool MehrspurAn(string profilordner)
    {
        string ini = Path.Combine(profilordner, "basic.ini");
        try
        {
            // The comparison ignores case, so "True" counts as on. Any other value, such as "1" or
            // a missing key (null), counts as off.
            return File.Exists(ini) && string.Equals(
                Obsprofil.Ini.Lesen(ini).Wert("Stream1", "EnableMultitrackVideo"),
                "true", StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
    }

    #endregion

    #region Schreiben — nur lokal, OBS muss zu sein

    /// <summary>Schaltet Enhanced Broadcasting in jedem Profil aus, in dem es an ist, und sichert
    /// das Profil vorher. OBS darf nicht laufen: Beim Beenden schriebe es sonst den alten Stand zurück.</summary>
    /// <returns>Die Profile, die geändert wurden.</returns>
    public static IReadOnlyList<string> MehrspurAusschalten(IEnumerable<string> profilordner,
        bool obsMussZuSein = true)
    {
        // The check comes before any file is touched. With `obsMussZuSein` false the check is
        // skipped entirely.
        if (obsMussZuSein && Regie.ObsProgramm.Laeuft())
            throw new InvalidOperationException(Sprachen.Sprache.T(
                "OBS läuft. Enhanced Broadcasting lässt sich nur ausschalten, wenn OBS beendet ist — "
                + "sonst schreibt OBS den alten Stand beim Beenden zurück."));
        var geaendert = new List<string>();
        // Filtering through `MehrspurAn` again means profiles that are already off are neither
        // backed up nor rewritten.
        foreach (string ordner in profilordner.Where(MehrspurAn))
        {
            // The backup precedes the write, so each changed profile has its earlier state saved.
            // If a backup or write throws, the loop stops; profiles already changed stay changed
            // and no list is returned.
            Obsprofil.Sichern(ordner);
            string ini = Path.Combine(ordner, "basic.ini");
            var basic = Obsprofil.Ini.Lesen(ini);
            // Only this one key is set. The whole ini is then written back through `Schreiben`.
            basic.Setzen("Stream1", "EnableMultitrackVideo", "false");
            basic.Schreiben(ini);
            geaendert.Add(Obsprofil.Profilname(ordner));
        }
        // Holds profile names from `Obsprofil.Profilname`, not folder paths, in the order the
        // profiles were processed.
        return geaendert;
    }

    /// <summary>Läuft Backtrack auf einer der Leinwände der Plugin-Konfiguration?</summary>
    public static bool BacktrackAn(string json)
    {
        try
        {
            // The top level must be an object with a "canvas" array. For any other shape,
            // including the literal `null`, the result is false.
            if (System.Text.Json.Nodes.JsonNode.Parse(json)?["canvas"]
                    is not System.Text.Json.Nodes.JsonArray nodes) return false;
            // One canvas with a value readable as bool true is enough; missing or non-boolean
            // entries do not count.
            return nodes.Any(l => l?["backtrack"] is System.Text.Json.Nodes.JsonValue v
                && v.TryGetValue<bool>(out var an) && an);
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    #endregion

    /// <summary>Ist das Plugin «Vertical Canvas» da? Es liegt unter ProgramData oder in den
    /// Plugins der OBS-Installation.</summary>
    public static bool VerticalInstalliert(string obsProgramm)
    {
        // The shared ProgramData location is a folder, so the final check accepts both folders and
        // files.
        var orte = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "obs-studio", "plugins", "vertical-canvas"),
        };
        // With an empty program path only the ProgramData location is checked.
        if (obsProgramm.Length > 0)
        {
            // Goes three levels up from the executable. Example:
            // `C:\P\obs-studio\bin\64bit\obs64.exe` gives `C:\P\obs-studio`, and then
            // `C:\P\obs-studio\obs-plugins\64bit\vertical-canvas.dll` is checked.
            string? aus = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(obsProgramm)));
            if (aus != null) orte.Add(Path.Combine(aus, "obs-plugins", "64bit", "vertical-canvas.dll"));
        }
        return orte.Any(o => File.Exists(o) || Directory.Exists(o));
    }

    /// <summary>Welche Grafikkarte arbeitet, gelesen aus den Treibereinträgen der Geräteklasse
    /// «Grafikkarten»; leer, wenn keine gefunden wurde.</summary>
    public static string Grafikkarte()
    {
        var namen = new List<string>();
        try
        {
            // If the class key is missing, `klasse` is null and the loop below runs over an empty
            // array.
            using var klasse = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // Subkeys without a `DriverDesc` string, such as non-device entries, are simply
            // skipped.
            foreach (string? gerat in klasse?.GetSubKeyNames() ?? Array.Empty<string>())
                try
                {
                    // A `SecurityException` on one device key is caught per subkey, so the other
                    // devices are still read. The outer catch covers opening the class key itself.
                    using var t = klasse!.OpenSubKey(gerat);
                    // Names are trimmed, and blank ones are dropped.
                    if (t?.GetValue("DriverDesc") is string d && d.Trim().Length > 0) namen.Add(d.Trim());
                }
                catch (System.Security.SecurityException) { }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is System.Security.SecurityException) { }
        // Even after an error, whatever names were collected are still filtered; an empty list
        // yields an empty string.
        return Grafikkarte(namen);
    }

    /// <param name="namen">Alle gemeldeten Treibernamen; die virtuellen Karten werden weggelassen.</param>
    public static string Grafikkarte(IEnumerable<string> namen)
    {
        // Adapters whose name contains any of these words in any case are removed, e.g. "Microsoft
        // Basic Display Adapter".
        var echt = namen.Where(n => !n.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && !n.Contains("Remote", StringComparison.OrdinalIgnoreCase)
            && !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            && !n.Contains("Parsec", StringComparison.OrdinalIgnoreCase)).ToList();
        // The trailing spaces in "RX " and "Arc " require a space after the token, as in "Radeon
        // RX 6700". Example: ["Intel UHD Graphics", "NVIDIA GeForce RTX 3060"] returns the second
        // entry via "GeForce", although Intel comes first.
        string[] eigen = ["RX ", "GeForce", "RTX", "GTX", "Arc ", "Radeon Pro", "Quadro"];
        // If no name carries one of these tokens, the first remaining name is used, otherwise an
        // empty string.
        return echt.FirstOrDefault(n => eigen.Any(e => n.Contains(e, StringComparison.OrdinalIgnoreCase)))
            ?? echt.FirstOrDefault()
            ?? string.Empty;
    }

    #region Anzeige

    /// <summary>Die Zeilen des Tafelbildes.</summary>
    public static IReadOnlyList<Schonzeile> Zeilen(Obsschonstand s, bool twitch)
    {
        // Row order is Enhanced Broadcasting, then Backtrack (only when the plugin is present),
        // then frame rate and administrator, which are always added. The Enhanced Broadcasting row
        // is left out only when no profile has it on, Twitch is not the target and no profiles
        // were found.
        var zeilen = new List<Schonzeile>();
        // Enhanced Broadcasting. Ist Twitch das Ziel oder gibt es Profile, steht immer eine Zeile da.
        if (s.MehrspurProfile.Count > 0)
            zeilen.Add(new Schonzeile(Schonpunkt.EnhancedBroadcasting, Schonstand.Schlecht,
                Sprache.T("Twitch «Enhanced Broadcasting»"),
                Sprache.T("eingeschaltet in {0} · OBS kodiert für Twitch bis zu 5 Fassungen gleichzeitig",
                    string.Join(", ", s.MehrspurProfile.Select(n => "«" + n + "»")))));
        else if (twitch || s.Profile.Count > 0)
            zeilen.Add(new Schonzeile(Schonpunkt.EnhancedBroadcasting, Schonstand.Gut,
                Sprache.T("Twitch «Enhanced Broadcasting»"),
                s.Profile.Count > 0
                ? Sprache.T("aus · Twitch bekommt eine Fassung")
                : Sprache.T("kein OBS-Profil gefunden")));

        // Backtrack — das Plugin «Vertical Canvas» führt eine weitere Fassung mit.
        if (s.VerticalDa)
            zeilen.Add(new Schonzeile(Schonpunkt.Backtrack,
                s.BacktrackAn ? Schonstand.Schlecht : Schonstand.Gut,
                Sprache.T("Hochkant-Wiederholung «Backtrack» (Plugin Vertikal)"),
                s.BacktrackAn
                ? Sprache.T("läuft bei jedem Stream mit · eine weitere Fassung 1080×1920. Die Sendezentrale baut Shorts aus der Aufnahme und braucht sie nicht.")
                : Sprache.T("aus")));

        // Bildrate — nicht prüfbar; die Grafikkarte wird genannt, wenn sie gelesen wurde.
        zeilen.Add(new Schonzeile(Schonpunkt.Bildrate, Schonstand.Hinweis,
            Sprache.T("Bildrate im Spiel begrenzen"),
            s.Grafikkarte.Length > 0
            ? Sprache.T("nicht prüfbar · Grafikkarte {0} · Vorschlag 120 Bilder pro Sekunde", s.Grafikkarte)
            : Sprache.T("nicht prüfbar · Vorschlag 120 Bilder pro Sekunde")));

        // Administrator — nur ein Hinweis, nicht geprüft.
        zeilen.Add(new Schonzeile(Schonpunkt.Administrator, Schonstand.Hinweis,
            Sprache.T("OBS als Administrator starten"),
            Sprache.T("wahlweise · dann hat OBS bei der Grafikkarte Vorrang vor dem Spiel")));
        // Always at least two rows, since the last two are added unconditionally.
        return zeilen;
    }

    /// <summary>Die Überschrift einer Anleitung.</summary>
    public static string Anleitungstitel(Schonpunkt p) => p switch
    {
        Schonpunkt.EnhancedBroadcasting => Sprache.T("Enhanced Broadcasting ausschalten"),
        Schonpunkt.Backtrack => Sprache.T("Backtrack ausschalten"),
        Schonpunkt.Bildrate => Sprache.T("Bildrate im Spiel begrenzen"),
        Schonpunkt.Administrator => Sprache.T("OBS als Administrator starten"),
        _ => p.ToString(),
    };

    /// <summary>Die Schritte, die der Streamer von Hand tut.
    /// <paramref name="grafikkarte"/> und <paramref name="spiel"/> braucht nur die Bildrate
    /// (<see cref="Bildratenweg"/>).</summary>
    public static IReadOnlyList<string> Schritte(Schonpunkt p, string grafikkarte = "", string spiel = "") => p switch
    {
        Schonpunkt.EnhancedBroadcasting =>
        [
            Sprache.T("OBS öffnen. Oben links im Menü «Datei» › «Einstellungen» wählen."),
            Sprache.T("In der Liste links «Stream» anklicken."),
            Sprache.T("Rechts steht bei «Dienst» Twitch. Darunter das Häkchen bei «Enhanced Broadcasting aktivieren» entfernen."),
            Sprache.T("Links «Ausgabe» › Reiter «Stream»: bei «Videokodierer» den Kodierer der Grafikkarte wählen (z. B. «AMD HW H.264 (AVC)» oder «NVIDIA NVENC H.264»), bei «Bitrate» 6000 Kbps eintragen."),
            Sprache.T("Unten rechts «Übernehmen», dann «OK»."),
        ],
        Schonpunkt.Backtrack =>
        [
            Sprache.T("In OBS das Dock «Vertikal» suchen — die Szenenliste der Hochkant-Leinwand. Ist es nicht zu sehen: oben im Menü «Docks» › «Vertikal» anhaken."),
            Sprache.T("Im Dock «Vertikal» auf das Zahnrad klicken — es öffnet «Vertikale Einstellungen»."),
            Sprache.T("Im Abschnitt «Backtrack» das Häkchen «Backtrack läuft während des Streamings/Aufnahme» entfernen."),
            Sprache.T("Mit «OK» schliessen."),
        ],
        Schonpunkt.Bildrate =>
        [
            Sprache.T("Am besten im Spiel selbst: in den Grafikeinstellungen die Bildrate begrenzen (oft «Max. FPS» oder «Frame Rate Limit»), z. B. auf 120."),
            Bildratenweg(grafikkarte, spiel),
        ],
        Schonpunkt.Administrator =>
        [
            Sprache.T("OBS beenden."),
            Sprache.T("Rechtsklick auf das OBS-Symbol (Desktop oder Startmenü) › «Als Administrator ausführen»."),
            Sprache.T("Für immer: Rechtsklick auf das Symbol › «Eigenschaften» › Reiter «Kompatibilität» › Häkchen «Programm als Administrator ausführen» › «OK»."),
        ],
        _ => [],
    };

    /// <summary>Woran der Streamer merkt, dass die Änderung gelungen ist.</summary>
    public static string Woran(Schonpunkt p) => p switch
    {
        Schonpunkt.EnhancedBroadcasting => Sprache.T("Unter «Stream» stehen die Zeilen «Maximale Streamingbandbreite» und «Maximale Videospuren» nicht mehr. Hier zeigt der Punkt nach «Noch einmal prüfen» ein grünes ✓."),
        Schonpunkt.Backtrack => Sprache.T("Hier zeigt der Punkt nach «Noch einmal prüfen» ein grünes ✓. Nach dem nächsten Stream nennt die Stream-Prüfung keinen Hochkant-Ausgang mehr."),
        Schonpunkt.Bildrate => Sprache.T("In OBS über «Docks» › «Statistiken»: Bei «Ausgelassene Frames durch Renderverzögerung» steht während des Spielens 0."),
        Schonpunkt.Administrator => Sprache.T("Windows fragt beim Start von OBS, ob das Programm Änderungen vornehmen darf."),
        _ => string.Empty,
    };

    /// <summary>Der Weg zur Bildratengrenze im Programm des Grafiktreibers, je nach Hersteller
    /// der Karte (<see cref="Grafikkarte()"/>).</summary>
    public static string Bildratenweg(string grafikkarte, string spiel = "")
    {
        // With no game name, a generic phrase fills `{0}` in each instruction.
        string dasSpiel = spiel.Length > 0 ? spiel : Sprache.T("das Spiel");
        // AMD is tested first, so a name matching both vendors gets the AMD path. Example: "AMD
        // Radeon RX 7800 XT".
        if (grafikkarte.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || grafikkarte.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return Sprache.T("Bietet das Spiel keine Grenze: Rechtsklick auf den Desktop › «AMD Software: Adrenalin Edition» › oben «Gaming» › «Spiele» › {0} › «Frame Rate Target Control» einschalten und auf 120 stellen. Heisst es bei dir «Radeon Chill»: Minimum und Maximum auf 120.", dasSpiel);
        // Example: "NVIDIA GeForce RTX 3060" matches here.
        if (grafikkarte.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || grafikkarte.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
            return Sprache.T("Bietet das Spiel keine Grenze: «NVIDIA-Systemsteuerung» › «3D-Einstellungen verwalten» › Reiter «Programmeinstellungen» › {0} wählen › «Max. Bildrate» auf 120 › «Übernehmen».", dasSpiel);
        // Any other name, including the empty string `Grafikkarte` returns when nothing was found,
        // gets the generic text naming all three driver programs.
        return Sprache.T("Bietet das Spiel keine Grenze: im Programm des Grafiktreibers (AMD Software, NVIDIA-Systemsteuerung, Intel Graphics) die Bildrate für {0} auf 120 begrenzen.", dasSpiel);
    }

    #endregion
}
