using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Sendezentrale.Betrieb;

/// <summary>Ansehen und Zurückholen einer Sicherung.</summary>
public static class Wiederherstellung
{
    /// <summary>
    /// Each archive entry name maps to the part it belongs to; two names may share a part, so a
    /// part counts as present or restored if any of its names is.
    /// </summary>
    private static readonly ValueTuple<string, Teile>[] Zuordnung =
    [
        ("einstellungen.json", Teile.Einstellungen),
        ("einstellungen.json.bak", Teile.Einstellungen),
        ("sendezentrale.db", Teile.Termine),
        ("clips.json", Teile.Listen),
        ("uploads.json", Teile.Listen),
    ];

    /// <summary>
    /// File name the restored database is written under; only BeimStartUebernehmen moves it over
    /// the live database.
    /// </summary>
    public const string Uebernahme = "sendezentrale.db.wiederherstellen";

    /// <summary>
    /// Folder prefixes inside the archive, matched case-insensitively; the trailing slash keeps a
    /// name like "Overlays2/x" from matching.
    /// </summary>
    private const string Overlayordner = "Overlays/";
    private const string Rahmenordner = "rahmen/";
    private const string Beispielordner = "kd-beispiele/";

    /// <summary>Ergebnis des Zurückholens.</summary>
    public sealed record Ergebnis(Teile Zurueckgeholt, string? SicherungVorher, bool NeustartNoetig, IReadOnlyList<string> Hinweise);

    /// <summary>Liest, was eine Sicherung enthält, ohne etwas zu ändern.</summary>
    public static Sicherungsinhalt Ansehen(string datei)
    {
        using ZipArchive archiv = ZipFile.OpenRead(datei);
        // Entries with an empty Name are folder entries and are left out of the listing.
        List<(string, long)> dateien = archiv.Entries
            .Where(e => e.Name.Length > 0)
            .Select(e => (e.FullName, e.Length))
            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(e => (e.FullName, e.Length))
            .ToList<(string, long)>();

        // A part counts only if its entry is present, whether or not it can be read.
        Teile enthalten = Teile.Nichts;
        foreach ((string name, Teile teil) in Zuordnung)
        {
            if (archiv.GetEntry(name) != null) enthalten |= teil;
        }

        // The design count is also reported, so this counts rather than just testing for presence.
        int designs = archiv.Entries.Count(e => e.FullName.StartsWith(Overlayordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0);
        if (designs > 0) enthalten |= Teile.Overlays;
        if (archiv.Entries.Any(e => e.FullName.StartsWith(Rahmenordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
            enthalten |= Teile.Rahmen;
        if (archiv.Entries.Any(e => e.FullName.StartsWith(Beispielordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
            enthalten |= Teile.Beispiele;

        // The database count is -1 when it is missing or unreadable; the account check is null
        // when unknown.
        return new Sicherungsinhalt(datei, new FileInfo(datei).LastWriteTime, enthalten, dateien, TermineZaehlen(archiv), designs, VonFremdemKonto(archiv));
    }

    /// <summary>Holt die ausgesuchten Teile einer Sicherung zurück.</summary>
    /// <remarks><c>sendezentrale.db</c> überschreibt nicht die laufende Datei, sondern wird als
    /// <see cref="Uebernahme"/> abgelegt; <see cref="BeimStartUebernehmen"/> legt sie beim Start an ihren Platz.</remarks>
    /// <param name="datei">Die Sicherung.</param>
    /// <param name="was">Die ausgesuchten Teile. <see cref="Teile.Nichts"/> holt nichts.</param>
    /// <param name="datenordner">Der Datenordner, sonst <see cref="Sendezentrale.Storage.Ablage.Ordner"/>.</param>
    /// <param name="sicherungsordner">Wohin der jetzige Stand vor dem Zurückholen gesichert wird.</param>
    public static Ergebnis Zurueckholen(string datei, Teile was, string? datenordner = null, string? sicherungsordner = null)
    {
        // Without a given folder the shared data folder is used, matching BeimStartUebernehmen.
        string ordner = datenordner ?? Sendezentrale.Storage.Ablage.Ordner;
        List<string> hinweise = new List<string>();

        // Returns before the backup, so choosing nothing writes no backup file either.
        if (was == Teile.Nichts)
            return new Ergebnis(Teile.Nichts, null, false, [Sendezentrale.Sprachen.Sprache.T("Nichts ausgewählt — es wurde nichts geändert.")]);

        string vorher;
        // The current state is backed up before anything is written; if that fails, nothing is
        // extracted.
        try { vorher = Sendezentrale.Betrieb.Sicherung.Anlegen(sicherungsordner, ordner); }
        catch (Exception e)
        {
            throw new InvalidOperationException(Sendezentrale.Sprachen.Sprache.T("Der jetzige Stand liess sich nicht sichern — deshalb wurde nichts eingespielt. Ohne Weg zurück wäre ein Fehlgriff endgültig. ({0})", e.Message), e);
        }

        using ZipArchive archiv = ZipFile.OpenRead(datei);
        Teile geholt = Teile.Nichts;
        bool datenbank = false;

        // Hat die Sicherung zu einem anderen Konto gehört, lassen sich die Kennwörter hier nicht entschlüsseln
        if (VonFremdemKonto(archiv) == true)
            hinweise.Add(Sendezentrale.Sprachen.Sprache.T("Diese Sicherung stammt von einem anderen Windows-Konto. Die Kennwörter darin lassen sich hier nicht entschlüsseln — Twitch, YouTube, OBS und SFTP müssen neu eingetragen werden."));

        // Created before extraction because ExtractToFile does not create missing folders.
        Directory.CreateDirectory(ordner);
        foreach ((string name, Teile teil) in Zuordnung)
        {
            // HasFlag is true for every part set in a combined value, so Alles takes every entry.
            if (!was.HasFlag(teil)) continue;
            ZipArchiveEntry? eintrag = archiv.GetEntry(name);
            if (eintrag == null) continue;
            if (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                // The database goes to the handover file, not the live one, which may be open; a
                // failure here is not caught and ends the whole restore.
                eintrag.ExtractToFile(Path.Combine(ordner, Uebernahme), true);
                datenbank = true;
                geholt |= teil;
                continue;
            }
            // A file that cannot be written becomes a note; the remaining parts are still
            // restored.
            try { eintrag.ExtractToFile(Path.Combine(ordner, name), true); geholt |= teil; }
            catch (IOException e) { hinweise.Add(Sendezentrale.Sprachen.Sprache.T("«{0}» liess sich nicht schreiben: {1}", name, e.Message)); }
        }

        if (was.HasFlag(Teile.Overlays))
        {
            string odir = Path.Combine(ordner, "Overlays");
            Directory.CreateDirectory(odir);
            foreach (ZipArchiveEntry e in archiv.Entries.Where(e => e.FullName.StartsWith(Overlayordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
            {
                // Only the file name is used, so subfolders inside Overlays/ are flattened into
                // one folder and a later entry with the same name overwrites an earlier one.
                try { e.ExtractToFile(Path.Combine(odir, e.Name), true); geholt |= Teile.Overlays; }
                catch (IOException e2) { hinweise.Add(Sendezentrale.Sprachen.Sprache.T("Design «{0}» liess sich nicht schreiben: {1}", e.Name, e2.Message)); }
            }
        }

        if (was.HasFlag(Teile.Rahmen))
        {
            string zdir = Path.Combine(ordner, "rahmen");
            Directory.CreateDirectory(zdir);
            foreach (ZipArchiveEntry e in archiv.Entries.Where(e => e.FullName.StartsWith(Rahmenordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
            {
                // Path.GetFileName keeps the target inside the frames folder.
                string ziel = Path.Combine(zdir, Path.GetFileName(e.Name));
                // Existing frames are kept; only missing ones are added, so a frame counts as
                // restored only when it is new.
                if (File.Exists(ziel)) continue;
                try { e.ExtractToFile(ziel, false); geholt |= Teile.Rahmen; }
                catch (IOException e2) { hinweise.Add(Sendezentrale.Sprachen.Sprache.T("Umrandung «{0}» liess sich nicht schreiben: {1}", e.Name, e2.Message)); }
            }
        }

        if (was.HasFlag(Teile.Beispiele))
        {
            // Full path so the prefix check below compares normalised paths.
            string bdir = Path.GetFullPath(Path.Combine(ordner, "kd-beispiele"));
            Directory.CreateDirectory(bdir);
            // Nur in den bekannten Ordner — ein Eintrag mit «..» darf nicht herauslaufen
            foreach (ZipArchiveEntry e in archiv.Entries.Where(e => e.FullName.StartsWith(Beispielordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
            {
                // Unlike overlays, the subfolder structure below kd-beispiele/ is kept.
                string rest = e.FullName.Substring(Beispielordner.Length).Replace('/', Path.DirectorySeparatorChar);
                string ziel = Path.GetFullPath(Path.Combine(bdir, rest));
                // Appending the separator also rejects a sibling such as "kd-beispiele2".
                if (!ziel.StartsWith(bdir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Subfolders of the entry must exist before extracting.
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                    e.ExtractToFile(ziel, true);
                    geholt |= Teile.Beispiele;
                }
                catch (IOException e2) { hinweise.Add(Sendezentrale.Sprachen.Sprache.T("K/D-Beispiel «{0}» liess sich nicht schreiben: {1}", e.Name, e2.Message)); }
            }
        }

        // Zurückgeholte Einstellungen gelten erst nach einem Neustart
        if (geholt.HasFlag(Teile.Einstellungen))
            hinweise.Add(Sendezentrale.Sprachen.Sprache.T("Die Einstellungen gelten erst nach einem Neustart — das laufende Programm hat noch die alten im Kopf."));

        // A restart is needed for a staged database or restored settings; other parts take effect
        // at once.
        return new Ergebnis(geholt, vorher, datenbank || geholt.HasFlag(Teile.Einstellungen), hinweise);
    }

    /// <summary>Wie viele Termine die Datenbank in der Sicherung enthält.</summary>
    /// <remarks><c>-1</c>, wenn die Sicherung keine Datenbank enthält oder sie sich nicht lesen liess.</remarks>
    private static int TermineZaehlen(ZipArchive archiv)
    {
        // The count is read from a temporary copy, because SQLite cannot open a file inside a zip.
        ZipArchiveEntry? eintrag = archiv.GetEntry("sendezentrale.db");
        if (eintrag == null) return -1;
        // A fresh GUID per call keeps parallel views from sharing a file.
        string weg = Path.Combine(Path.GetTempPath(), $"sz-ansehen-{Guid.NewGuid():N}.db");
        try
        {
            eintrag.ExtractToFile(weg, true);
            using SqliteConnection verbindung = new SqliteConnection("Data Source=" + weg + ";Mode=ReadOnly");
            verbindung.Open();
            using SqliteCommand abfrage = verbindung.CreateCommand();
            abfrage.CommandText = "SELECT COUNT(*) FROM streams";
            // Any failure, including a missing streams table, gives -1 through the catch below.
            return Convert.ToInt32(abfrage.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (Exception) { return -1; }
        finally
        {
            // Deletion is best effort; a leftover temp file does not fail the view.
            try { if (File.Exists(weg)) File.Delete(weg); }
            catch (IOException) { }
        }
    }

    /// <summary>Stammt die Sicherung von einem anderen Windows-Konto?</summary>
    /// <returns><c>null</c>, wenn sich die Kennung nicht lesen liess (alte Sicherung) — dann bleibt die
    /// Frage offen und es gibt keinen Hinweis.</returns>
    private static bool? VonFremdemKonto(ZipArchive archiv)
    {
        // Without sicherung.json, or without an account in it, the answer stays open (null).
        ZipArchiveEntry? eintrag = archiv.GetEntry("sicherung.json");
        if (eintrag == null) return null;
        try
        {
            using Stream ablauf = eintrag.Open();
            using JsonDocument doc = JsonDocument.Parse(ablauf);
            if (!doc.RootElement.TryGetProperty("Konto", out JsonElement konto)) return null;
            string? kennung = konto.GetString();
            if (string.IsNullOrWhiteSpace(kennung)) return null;
            return !string.Equals(kennung, KontoKennung(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is JsonException or IOException or InvalidDataException) { return null; }
    }

    /// <summary>Rechnername und eigenes Benutzerkonto in einer Form, wie <c>sicherung.json</c> sie trägt.</summary>
    public static string KontoKennung() => Environment.MachineName + @"\" + Environment.UserName;

    /// <summary>Holt <see cref="Uebernahme"/> beim Start an den richtigen Platz.</summary>
    /// <returns>Ob eine Übergabe stattgefunden hat — dann beginnt das Programm mit der geholten Datei.</returns>
    public static bool BeimStartUebernehmen(string? datenordner = null)
    {
        // Must be called before the database is opened, otherwise the move fails on the locked
        // file.
        string ordner = datenordner ?? Sendezentrale.Storage.Ablage.Ordner;
        string quelle = Path.Combine(ordner, Uebernahme);
        // Without a handover file nothing happens; this is the normal start.
        if (!File.Exists(quelle)) return false;
        string laufende = Path.Combine(ordner, "sendezentrale.db");
        try
        {
            if (File.Exists(laufende))
            {
                // The replaced database is kept with a timestamp, e.g.
                // sendezentrale.db.ersetzt-20250301-142530, so the swap can be undone.
                string weg = laufende + ".ersetzt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Move(laufende, weg, true);
            }
            // On IOException the handover file may stay in place and is retried at the next start.
            File.Move(quelle, laufende, true);
            // Die WAL-Dateien der abgelösten Datei passen nicht zur neuen
            foreach (string krume in new[] { laufende + "-wal", laufende + "-shm" })
                try { if (File.Exists(krume)) File.Delete(krume); } catch (IOException) { }
            // Reached even if deleting the WAL or SHM file failed.
            return true;
        }
        catch (IOException) { return false; }   // beim nächsten Start erneut versuchen
    }

    /// <summary>
    /// Display names are for single flags only; combinations fall back to the enum's own text.
    /// </summary>
    public static string Text(Teile t) => t switch
    {
        Teile.Einstellungen => Sendezentrale.Sprachen.Sprache.T("Einstellungen und Zugangsdaten"),
        Teile.Termine => Sendezentrale.Sprachen.Sprache.T("Termine"),
        Teile.Overlays => Sendezentrale.Sprachen.Sprache.T("Overlay-Designs"),
        Teile.Listen => Sendezentrale.Sprachen.Sprache.T("Clips und Upload-Warteschlange"),
        Teile.Rahmen => Sendezentrale.Sprachen.Sprache.T("Eigene Umrandungen"),
        Teile.Beispiele => Sendezentrale.Sprachen.Sprache.T("K/D — gelernte Spiele"),
        _ => t.ToString(),
    };
}

/// <summary>Die Teile einer Sicherung.</summary>
[Flags]
public enum Teile
{
    /// <summary>
    /// Bit values; Alles is the OR of all six parts (1+2+4+8+16+32 = 63) and must be raised when a
    /// part is added.
    /// </summary>
    Nichts = 0,
    Einstellungen = 1,
    Termine = 2,
    Overlays = 4,
    Listen = 8,
    Rahmen = 16,
    Beispiele = 32,
    Alles = 63,
}
