/*
 * Checks the one-time import from a Shop-Verwaltung data folder into an empty target folder.
 * Shopverwaltung builds a source folder with lenient settings JSON, a database in the old table
 * form, a clip list and nested overlay files. Each test runs
 * ShopVerwaltungImport.Uebernehmen(ziel, quelle) and checks the report lines and the files
 * written. Noetig is true before a run and false after it. A second run must leave every existing
 * target file as it is. A source whose settings lack the wanted fields falls back to the .bak
 * copy.
 */
using Microsoft.Data.Sqlite;
using Sendezentrale.Import;
using Sendezentrale.Settings;
using Sendezentrale.Storage;

namespace Sendezentrale.Tests;

/// <summary>Die einmalige Übernahme aus der Shop-Verwaltung.</summary>
public class ImportTests
{
    /// <summary>Ein kleiner Datenordner der Shop-Verwaltung: Einstellungen, shop.db in alter Form, eine Liste, Overlays.</summary>
    private static string Shopverwaltung()
    {
        var quelle = Testumgebung.NeuerOrdner();
        // The JSON holds a line comment, a trailing comma and a key the import does not carry
        // over, so the reader must accept all three; the two Geschuetzt values are the "2
        // geschützte Werte" counted in the first test.
        File.WriteAllText(Path.Combine(quelle, "einstellungen.json"), """
            { "ObsPfad": "C:\\OBS\\obs64.exe", "ObsKennwortGeschuetzt": "abc", "TwitchZugangGeschuetzt": "def",
              "ShopRabatt": 10, // aus der alten Fassung
            }
            """);
        // Pooling=False releases the database file when the connection is disposed, so the import
        // does not find it still held by a pooled connection.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(quelle, ShopVerwaltungImport.Quelldatenbank)};Pooling=False"))
        {
            db.Open();
            using var befehl = db.CreateCommand();
            // Old layout: beginn as text, dauer in minutes and no style column, which is why the
            // imported Termin gets the Stil "Normal".
            befehl.CommandText = "CREATE TABLE streams (kennung TEXT, titel TEXT, beginn TEXT, dauer INTEGER, spiel TEXT, abgesagt INTEGER)";
            befehl.ExecuteNonQuery();
            befehl.CommandText = "INSERT INTO streams VALUES ($kennung, $titel, $beginn, $dauer, $spiel, $abgesagt)";
            // The second row has an empty kennung; only one Termin arrives, so rows without a
            // kennung are not taken over.
            foreach (var (kennung, titel, beginn, dauer, spiel) in new[] { ("alt-1", "Abendrunde", "2025-06-03T20:00:00", 90, "iRacing"), ("", "Ohne Kennung", "2025-06-04T20:00:00", 60, "") })
            {
                // The command is reused, so each row must bind its own values afresh.
                befehl.Parameters.Clear();
                befehl.Parameters.AddWithValue("$kennung", kennung);
                befehl.Parameters.AddWithValue("$titel", titel);
                befehl.Parameters.AddWithValue("$beginn", beginn);
                befehl.Parameters.AddWithValue("$dauer", dauer);
                befehl.Parameters.AddWithValue("$spiel", spiel);
                befehl.Parameters.AddWithValue("$abgesagt", 0);
                befehl.ExecuteNonQuery();
            }
        }
        // clips.json exists but uploads.json does not, which yields the "nicht vorhanden" line.
        File.WriteAllText(Path.Combine(quelle, "clips.json"), "[]");
        // One overlay sits in a subfolder: the report counts 2 files, and the nested one must keep
        // its relative path.
        Directory.CreateDirectory(Path.Combine(quelle, "Overlays", "alt"));
        File.WriteAllText(Path.Combine(quelle, "Overlays", "Abend.json"), "{}");
        File.WriteAllText(Path.Combine(quelle, "Overlays", "alt", "Morgen.json"), "{}");
        return quelle;
    }

    [Fact]
    public void ShopVerwaltungImport_uebernimmt_eine_kleine_Ausfuhr()
    {
        var quelle = Shopverwaltung();
        var ziel = Testumgebung.NeuerOrdner();
        Assert.True(ShopVerwaltungImport.Noetig(ziel, quelle));

        var bericht = ShopVerwaltungImport.Uebernehmen(ziel, quelle);

        Assert.True(bericht.EtwasUebernommen);
        Assert.Equal(1, bericht.Termine);
        // 2 protected values matches the two Geschuetzt keys in the source settings.
        Assert.Contains("Einstellungen übernommen (OBS, Twitch, YouTube, KI, Webspace; 2 geschützte Werte, 0 Stile).", bericht.Zeilen);
        Assert.Contains("clips.json: übernommen.", bericht.Zeilen);
        Assert.Contains("Overlays\\: 2 Dateien übernommen.", bericht.Zeilen);
        Assert.Contains("uploads.json: in der Shop-Verwaltung nicht vorhanden.", bericht.Zeilen);
        // The escaped backslashes in the source JSON come back as single ones after the round trip
        // through the target settings.
        Assert.Equal(@"C:\OBS\obs64.exe", new Einstellungsablage(Path.Combine(ziel, "einstellungen.json")).LadenAusfuehrlich().Einstellungen.ObsPfad);
        var termin = Assert.Single(new Datenbank(Path.Combine(ziel, Datenbank.Dateiname)).Streams());
        // The ISO text "2025-06-03T20:00:00" arrives as a DateTime, and dauer 90 becomes
        // DauerMinuten.
        Assert.Equal(("alt-1", "Abendrunde", new DateTime(2025, 6, 3, 20, 0, 0), 90, "iRacing", "Normal"),
            (termin.Kennung, termin.Titel, termin.Beginn, termin.DauerMinuten, termin.Spiel, termin.Stil));
        Assert.True(File.Exists(Path.Combine(ziel, "Overlays", "alt", "Morgen.json")));
        // Once imported, the same target and source no longer need an import.
        Assert.False(ShopVerwaltungImport.Noetig(ziel, quelle));
    }

    [Fact]
    public void ShopVerwaltungImport_ueberschreibt_nichts_und_nimmt_die_Sicherungskopie()
    {
        var quelle = Shopverwaltung();
        var ziel = Testumgebung.NeuerOrdner();
        ShopVerwaltungImport.Uebernehmen(ziel, quelle);
        // A file the user has changed in the target; the second run must not replace it.
        File.WriteAllText(Path.Combine(ziel, "clips.json"), "[\"eigen\"]");

        var zweiter = ShopVerwaltungImport.Uebernehmen(ziel, quelle);
        Assert.False(zweiter.EtwasUebernommen);
        // Nothing new is counted as nothing taken over, so EtwasUebernommen is false.
        Assert.Contains("Termine: alle 1 waren schon da — nichts überschrieben.", zweiter.Zeilen);
        Assert.Contains("Overlays\\: alle 2 Dateien waren schon da — nichts überschrieben.", zweiter.Zeilen);
        Assert.Equal("[\"eigen\"]", File.ReadAllText(Path.Combine(ziel, "clips.json")));

        // Ohne Streaming-Felder in der Datei, aber mit ihnen in der .bak: die Sicherungskopie zählt.
        var ohne = Testumgebung.NeuerOrdner();
        // The main settings file keeps only the unknown key; the .bak holds ObsPfad, and the fresh
        // target must get that value.
        File.WriteAllText(Path.Combine(quelle, "einstellungen.json"), "{ \"ShopRabatt\": 5 }");
        File.WriteAllText(Path.Combine(quelle, "einstellungen.json.bak"), "{ \"ObsPfad\": \"aus-der-bak.exe\" }");
        var bericht = ShopVerwaltungImport.Uebernehmen(ohne, quelle);
        Assert.Contains(bericht.Zeilen, z => z.Contains("aus der Sicherungskopie (.bak) übernommen"));
        Assert.Equal("aus-der-bak.exe", new Einstellungsablage(Path.Combine(ohne, "einstellungen.json")).LadenAusfuehrlich().Einstellungen.ObsPfad);

        // Keine Shop-Verwaltung: nichts zu tun.
        var keine = Path.Combine(Testumgebung.NeuerOrdner(), "Shop-Verwaltung");
        // The path is never created, so there is no source and nothing to do.
        Assert.False(ShopVerwaltungImport.Noetig(ziel, keine));
        Assert.False(ShopVerwaltungImport.Uebernehmen(Testumgebung.NeuerOrdner(), keine).EtwasUebernommen);
    }
}
