using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Sendezentrale.Storage;

namespace Sendezentrale.Betrieb;

/// <summary>Eine vorhandene Sicherung — nur der Kopf, der Inhalt wird nicht aufgemacht.</summary>
public sealed record Sicherungsstand(string Datei, DateTime Erstellt, long Groesse);

/// <summary>
/// Sichert Einstellungen, Datenbank und Bildordner der Anwendung als Zip-Archiv.
/// Der Sicherungsordner liegt getrennt von <see cref="Ablage"/>.
/// </summary>
public static class Sicherung
{
    /// <summary>
    /// Die einzelnen Dateien, die mitkommen. Sie werden über
    /// <see cref="Ablage.Datei"/> gesucht, oder im angegebenen Quellordner.
    /// </summary>
    private static readonly string[] Inhalt =
    {
        "einstellungen.json", "einstellungen.json.bak", "sendezentrale.db",
        "clips.json", "uploads.json", "planung.json", "planung.json.bak",
    };

    private static readonly string[] Ordnerinhalt = { "Overlays", "rahmen" };

    private static readonly string[] Baumordner = { "kd-beispiele", "kd-marken", "Eventbilder" };

    public const int Behalten = 20;

    /// <summary>
    /// Der Eintrag, den jede Sicherung zuletzt erhält und der sie als von dieser
    /// Anwendung stammend ausweist.
    /// </summary>
    public const string Herkunftszettel = "sicherung.json";

    /// <summary>
    /// Ob der Rahmen unverändert mit der Anwendung kommt — dann gehört er nicht
    /// in die Sicherung. «Unverändert» heißt: die Datei dort und hier ist gleich
    /// groß. Im Zweifel (lässt der Ort sich nicht lesen) also doch sichern.
    /// </summary>
    public static bool Mitgeliefert(string datei, string? programmordner = null)
    {
        try
        {
            var mit = Path.Combine(programmordner
                ?? Path.Combine(AppContext.BaseDirectory, "rahmen"),
                Path.GetFileName(datei));
            // A missing shipped file means the frame is user-made, so it is backed up.
            return File.Exists(mit) && new FileInfo(mit).Length == new FileInfo(datei).Length;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Der Ordner — im Programmordner bevorzugt, in der Ablage, wenn dort kein
    /// Schreiben möglich ist.
    /// </summary>
    public static string Ordner
    {
        get
        {
            var programm = Path.Combine(AppContext.BaseDirectory, "Backup");
            // The probe creates the folder; a read-only program folder falls back to the storage
            // area.
            if (Beschreibbar(programm))
                return programm;

            var ablage = Path.Combine(Ablage.Ordner, "Backup");
            Directory.CreateDirectory(ablage);
            return ablage;
        }
    }

    /// <summary>Legt eine Sicherung an und gibt ihren Dateinamen zurück.</summary>
    public static string Anlegen(string? ziel = null, string? quellordner = null)
    {
        // quellordner: null heißt, an den üblichen Orten der Ablage sichern.
        var ordner = ziel ?? Ordner;
        Directory.CreateDirectory(ordner);

        // The invariant culture keeps the digits and separators fixed, so the name always matches
        // the "sendezentrale-sicherung-*.zip" pattern that Vorhandene and Aufraeumen search for,
        // e.g. sendezentrale-sicherung-20240101-093000.zip.
        var zeit = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var datei = Path.Combine(ordner,
            "sendezentrale-sicherung-"
            + zeit
            + ".zip");
        // Zwei Sicherungen in derselben Sekunde: vor dem Öffnen auf -2, -3 … ausweichen.
        for (var v = 2; File.Exists(datei) && v < 100; v++)
            datei = Path.Combine(ordner,
                $"sendezentrale-sicherung-{zeit}-{v}.zip");

        // Create mode overwrites nothing only because the loop above moved off existing names;
        // after 99 variants the last name is used even if it exists.
        using (var archiv = ZipFile.Open(datei, ZipArchiveMode.Create))
        {
            foreach (var annahme in Inhalt)
            {
                var quelle = quellordner is null ? Ablage.Datei(annahme) : Path.Combine(quellordner, annahme);
                if (File.Exists(quelle))
                {
                    if (annahme.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                        DatenbankSichern(archiv, quelle, annahme);
                    else
                        DateiSichern(archiv, quelle, annahme);
                }
            }

            // Die Ordnerinhalte sind flach: nur die unmittelbaren Dateien zählen,
            // je Datei einzeln gesichert; was sich nicht lesen lässt, bleibt draußen.
            foreach (var ordnername in Ordnerinhalt)
            {
                var ordnerpfad = quellordner is null
                    ? Ablage.Datei(ordnername) : Path.Combine(quellordner, ordnername);
                if (!Directory.Exists(ordnerpfad))
                    continue;
                foreach (var datpfad in Directory.GetFiles(ordnerpfad))
                {
                    // Unchanged shipped frames are left out; the comparison is by size only, so an
                    // edited frame of equal size is also skipped.
                    if (ordnername == "rahmen" && Mitgeliefert(datpfad))
                        continue;
                    try { DateiSichern(archiv, datpfad, ordnername + "/" + Path.GetFileName(datpfad)); }
                    catch (IOException) { }
                }
            }
            // Die geschichteten Baeume samt Unterordnern: was sich nicht
            // nehmen laesst, kommt diesmal nicht hinein.
            foreach (var baum in Baumordner)
            {
                var pfad = quellordner is null ? Ablage.Datei(baum) : Path.Combine(quellordner, baum);
                if (!Directory.Exists(pfad))
                    continue;
                foreach (var baumdatei in Directory.EnumerateFiles(pfad, "*", SearchOption.AllDirectories))
                {
                    // Zip entry names use forward slashes; the relative path keeps the subfolder
                    // structure below the tree root.
                    var name = Path.GetRelativePath(pfad, baumdatei).Replace('\\', '/');
                    try { DateiSichern(archiv, baumdatei, baum + "/" + name); }
                    catch (IOException) { }
                }
            }
            // Written last, after all content entries, so an archive holding this entry was filled
            // completely before it was closed.
            HerkunftSichern(archiv);
        }
        // Pruning runs after the new archive is closed, so the fresh backup counts among the
        // twenty kept.
        Aufraeumen(ordner);
        return datei;
    }

    private static void HerkunftSichern(ZipArchive archiv)
    {
        using var zettel = archiv.CreateEntry(Herkunftszettel, CompressionLevel.Optimal).Open();
        using var schreiber = new StreamWriter(zettel);
        schreiber.Write(System.Text.Json.JsonSerializer.Serialize(new
        {
            Konto = Wiederherstellung.KontoKennung(),
            Zeit = DateTime.Now.ToString("o"),
            Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "",
        }));
    }

    private static void DateiSichern(ZipArchive archiv, string quelle, string name)
    {
        // Sharing read, write and delete lets the copy run while the application still has the
        // file open. The source is opened first, so a locked file leaves no empty entry behind.
        using var lesen = new FileStream(quelle, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var eintrag = archiv.CreateEntry(name, CompressionLevel.Optimal).Open();
        lesen.CopyTo(eintrag);
    }

    /// <summary>
    /// Die Datenbank kopieren statt die geöffnete Datei zu lesen:
    /// <c>VACUUM INTO</c> zieht eine konsistente Kopie, ohne die laufende
    /// Verbindung zu behindern.
    /// </summary>
    private static void DatenbankSichern(ZipArchive archiv, string quelle, string name)
    {
        // A fresh GUID name avoids collisions between concurrent backups in the shared temp
        // folder.
        var kopie = Path.Combine(Path.GetTempPath(),
            $"sendezentrale-sicherung-{Guid.NewGuid():N}.db");
        try
        {
            var verbindung = new SqliteConnectionStringBuilder
            {
                DataSource = quelle,
                Mode = SqliteOpenMode.ReadOnly,
            };
            using (var db = new SqliteConnection(verbindung.ToString()))
            {
                db.Open();
                using var befehl = db.CreateCommand();
                // Single quotes in the temp path are doubled so the SQL string literal stays
                // intact.
                befehl.CommandText = $"VACUUM INTO '{kopie.Replace("'", "''")}'";
                befehl.ExecuteNonQuery();
            }

            // The entry is added only after the connection is disposed, so the copy is complete
            // and no longer held open.
            archiv.CreateEntryFromFile(kopie, name, CompressionLevel.Optimal);
        }
        catch (Exception)
        {
            // Lässt sich keine Kopie ziehen: lieber die Datei so sichern, wie sie
            // liegt, als gar nicht.
            DateiSichern(archiv, quelle, name);
        }
        finally
        {
            try { if (File.Exists(kopie)) File.Delete(kopie); }
            catch (IOException) { /* harmlos: %TEMP% räumt sich von selbst */ }
        }
    }

    /// <summary>Die vorhandenen Sicherungen, neueste zuerst.</summary>
    public static IReadOnlyList<Sicherungsstand> Vorhandene(string? ziel = null)
    {
        var ordner = ziel ?? Ordner;
        try
        {
            if (!Directory.Exists(ordner))
                return Array.Empty<Sicherungsstand>();
            // Any enumeration error yields an empty list, so callers never see an exception here.
            return Directory.EnumerateFiles(ordner, "sendezentrale-sicherung-*.zip")
                .Select(d => new FileInfo(d))
                .Select(f => new Sicherungsstand(f.FullName, f.LastWriteTime, f.Length))
                .OrderByDescending(s => s.Erstellt)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<Sicherungsstand>();
        }
    }

    /// <summary>Ob heute schon eine Sicherung angelegt wurde.</summary>
    public static bool HeuteSchonGesichert(string? ziel = null)
        => Vorhandene(ziel).Any(s => s.Erstellt.Date == DateTime.Today);

    private static void Aufraeumen(string ordner)
    {
        // Vorhandene sorts newest first, so skipping Behalten leaves the twenty most recent by
        // write time and deletes the rest; a locked file stays and is retried on the next run.
        foreach (var alt in Vorhandene(ordner).Skip(Behalten))
        {
            try { File.Delete(alt.Datei); }
            catch (IOException) { /* noch im Zugriff — beim nächsten Mal wieder dran */ }
        }
    }

    /// <summary>Legt den Ordner an und prüft, ob sich darin schreiben lässt.</summary>
    private static bool Beschreibbar(string ordner)
    {
        try
        {
            Directory.CreateDirectory(ordner);
            var probe = Path.Combine(ordner, $".probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
