using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Sendezentrale.Settings;
using Sendezentrale.Storage;
using Sendezentrale.Streams;

namespace Sendezentrale.Import;

/// <summary>
/// Übernimmt die vorher gepflegten Daten (vorgemerkte Streams, Clips, Neu-Hochlade-Einträge,
/// Rennstrecken-Voreinstellungen, Ordner) und die Einstellungen aus der Shop-Verwaltung.
/// </summary>
public static class ShopVerwaltungImport
{
    /// <summary>Dateien, die unangetastet (nur bei noch fehlender Zieldatei) hinüberkommen.</summary>
    private static readonly string[] Dateien = ["clips.json", "uploads.json", "rennstrecken.json"];

    /// <summary>Ordner, deren noch fehlende Dateien hinüberkommen (Overlays, Startbilder, Vorschaubilder, Protokolle).</summary>
    private static readonly string[] Ordner = ["Overlays", "Startbilder", "vorschaubilder", "Protokolle"];

    /// <summary>Name der alten Datenbank im Quellordner.</summary>
    public const string Quelldatenbank = "shop.db";

    /// <summary>Der Quellordner der alten Anwendung (<c>%APPDATA%\Shop-Verwaltung</c>).</summary>
    public static string Standardquelle =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shop-Verwaltung");

    /// <summary>
    /// Gibt es in der Shop-Verwaltung etwas zu übernehmen, das hier noch nicht angelegt ist?
    /// </summary>
    public static bool Noetig(string? zielordner = null, string? quellordner = null) {
        string ziel = zielordner ?? Ablage.Ordner;
        string quelle = quellordner ?? Standardquelle;
        if (!Directory.Exists(quelle)) return false;

        // Returns true only while the target has neither einstellungen.json nor sendezentrale.db,
        // so once either one exists the import is treated as done, even if it was only partial.
        return !File.Exists(Path.Combine(ziel, "einstellungen.json")) &&
               !File.Exists(Path.Combine(ziel, "sendezentrale.db"));
    }

    /// <summary>
    /// Übernimmt Einstellungen, Tage und Dateien. Was im Ziel schon vorhanden ist, bleibt —
    /// es gibt nichts zu überschreiben.
    /// </summary>
    public static Importbericht Uebernehmen(string? zielordner = null, string? quellordner = null) {
        string ziel = zielordner ?? Ablage.Ordner;
        string quelle = quellordner ?? Standardquelle;

        Importbericht bericht = new();
        if (!Directory.Exists(quelle)) {
            bericht.Hinweis(Sprachen.Sprache.T("Keine Shop-Verwaltung gefunden ({0}) — es wird mit leeren Daten begonnen.", quelle));
            return bericht;
        }

        // The target must exist before any copy. The steps that follow each catch their own
        // failures, so one failing part never stops the others.
        Directory.CreateDirectory(ziel);
        bericht.Hinweis(Sprachen.Sprache.T("Quelle: {0}", quelle));

        EinstellungenUebernehmen(quelle, ziel, bericht);
        TermineUebernehmen(quelle, ziel, bericht);
        foreach (string datei in Dateien) DateiUebernehmen(quelle, ziel, datei, bericht);
        foreach (string ordner in Ordner) OrdnerUebernehmen(quelle, ziel, ordner, bericht);

        return bericht;
    }

    // ----- Einstellungen -----

    private static void EinstellungenUebernehmen(string quelle, string ziel, Importbericht bericht) {
        string quelldatei = Path.Combine(quelle, "einstellungen.json");
        string zieldatei = Path.Combine(ziel, "einstellungen.json");

        if (File.Exists(zieldatei)) {
            bericht.Hinweis(Sprachen.Sprache.T("Einstellungen: im Ziel schon vorhanden — nicht angetastet."));
            return;
        }

        if (!File.Exists(quelldatei)) {
            bericht.Hinweis(Sprachen.Sprache.T("Einstellungen: in der Shop-Verwaltung keine einstellungen.json — Vorgaben bleiben."));
            return;
        }

        try {
            // Fehlen der einstellungen.json die Streaming-Felder, liegen sie aber in der .bak daneben,
            // wird die Sicherungskopie übernommen.
            string sicherung = quelldatei + ".bak";
            // The backup copy is used only when the main file lacks every marker field and the
            // .bak has at least one of them. A file that has fields in both keeps the main file.
            if (!HatStreamingFelder(quelldatei) && File.Exists(sicherung) && HatStreamingFelder(sicherung)) {
                bericht.Hinweis(Sprachen.Sprache.T("Einstellungen: die einstellungen.json der Shop-Verwaltung enthielt keine Streaming-Felder mehr — aus der Sicherungskopie (.bak) übernommen."));
                quelldatei = sicherung;
            }

            Einstellungen? einstellungen = Lesen(quelldatei);
            if (einstellungen == null) {
                bericht.Hinweis(Sprachen.Sprache.T("Einstellungen: die einstellungen.json der Shop-Verwaltung war nicht lesbar."));
                return;
            }

            new Einstellungsablage(zieldatei).Speichern(einstellungen);

            // Counts the protected values that are non-empty strings. For example, OBS password
            // and Twitch access set and the rest empty gives 2.
            int geschuetzte = new[] {
                    einstellungen.ObsKennwortGeschuetzt, einstellungen.KiSchluesselGeschuetzt, einstellungen.WebKennwortGeschuetzt,
                    einstellungen.YouTubeGeheimnisGeschuetzt, einstellungen.TwitchZugangGeschuetzt, einstellungen.YouTubeZugangGeschuetzt,
                }.Count(g => g.Length > 0);
            bericht.Uebernommen(Sprachen.Sprache.T("Einstellungen übernommen (OBS, Twitch, YouTube, KI, Webspace; {0} geschützte Werte, {1} Stile).",
                    geschuetzte, einstellungen.Streamstile.Count));
        } catch (Exception e) {
            bericht.Hinweis(Sprachen.Sprache.T("Einstellungen: nicht übernommen — {0}", e.Message));
        }
    }

    /// <summary>
    /// Liegen <b>Streaming-Felder</b> in der Datei?
    /// </summary>
    internal static bool HatStreamingFelder(string datei) {
        try {
            string text = File.ReadAllText(datei);
            // This is a plain text search, not a JSON parse, so a marker name that appears
            // anywhere, even inside a string value, counts as present.
            return text.Contains("\"ObsPfad\"", StringComparison.OrdinalIgnoreCase)
                || text.Contains("\"TwitchClientId\"", StringComparison.OrdinalIgnoreCase)
                || text.Contains("\"Streamstile\"", StringComparison.OrdinalIgnoreCase);
        } catch (IOException) {
            // An unreadable file counts as having no streaming fields, so the check never throws
            // for I/O errors.
            return false;
        }
    }

    /// <summary>
    /// Liest die Einstellungen so, wie die Shop-Verwaltung sie geschrieben hat — sie kennt noch
    /// Felder, die es heute nicht mehr gibt, diese werden übergangen.
    /// </summary>
    private static Einstellungen? Lesen(string datei) {
        // A leading byte order mark or zero-width space would make the deserializer fail on the
        // first character, so both are stripped first.
        string text = File.ReadAllText(datei).TrimStart('\uFEFF', '\u200B');
        JsonSerializerOptions optionen = new() {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
        };
        // Returns null when the text is the JSON literal null. Malformed JSON throws instead, and
        // the caller reports that as "not taken over".
        return JsonSerializer.Deserialize<Einstellungen>(text, optionen);
    }

    // ----- Tage -----

    /// <summary>
    /// Überträgt die vorgemerkten Streams. Vorhandene Termine bleiben — nur noch nicht vorhandene
    /// kommen hinzu.
    /// </summary>
    private static void TermineUebernehmen(string quelle, string ziel, Importbericht bericht) {
        string quelldatei = Path.Combine(quelle, Quelldatenbank);
        if (!File.Exists(quelldatei)) {
            bericht.Hinweis(Sprachen.Sprache.T("Termine: in der Shop-Verwaltung keine shop.db."));
            return;
        }

        try {
            List<Streamtermin> streams = TermineLesen(quelldatei);
            if (streams.Count == 0) {
                bericht.Hinweis(Sprachen.Sprache.T("Termine: die shop.db enthält keine Streams."));
                return;
            }

            Datenbank datenbank = new(Path.Combine(ziel, "sendezentrale.db"));
            // The existing identifiers are read once before the loop and compared ordinally, so
            // "abc" and "ABC" are different streams.
            HashSet<string> vorhanden = datenbank.Streams().Select(t => t.Kennung).ToHashSet(StringComparer.Ordinal);

            int neu = 0;
            foreach (Streamtermin termin in streams) {
                // Existing streams are skipped, never updated. This is what keeps the import free
                // of overwrites.
                if (vorhanden.Contains(termin.Kennung)) continue;
                datenbank.StreamSpeichern(termin);
                neu++;
            }
            bericht.Termine = neu;
            if (neu > 0)
                bericht.Uebernommen(streams.Count > neu
                    ? Sprachen.Sprache.T("Termine: {0} übernommen, {1} waren schon da.", neu, streams.Count - neu)
                    : Sprachen.Sprache.T("Termine: {0} übernommen.", neu));
            else
                bericht.Hinweis(Sprachen.Sprache.T("Termine: alle {0} waren schon da — nichts überschrieben.", streams.Count));
        } catch (Exception e) {
            bericht.Hinweis(Sprachen.Sprache.T("Termine: nicht übernommen — {0}", e.Message));
        }
    }

    private static List<Streamtermin> TermineLesen(string datei) {
        List<Streamtermin> streams = [];

        using SqliteConnection verbindung = new(new SqliteConnectionStringBuilder {
            DataSource = datei,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ConnectionString);
        // The connection is read-only and unpooled, so the old database is never modified and its
        // file handle is released on dispose.
        verbindung.Open();

        // Die Tabelle gibt es nicht überall; fehlende Spalten liefern die Vorgabe.
        using SqliteCommand prüfung = verbindung.CreateCommand();
        prüfung.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'streams';";
        // A missing streams table returns the empty list, which the caller reports as "contains no
        // streams" rather than as an error.
        if (prüfung.ExecuteScalar() == null) return streams;

        using SqliteCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT * FROM streams ORDER BY beginn;";
        using SqliteDataReader leser = befehl.ExecuteReader();

        // Column names are matched case-insensitively. An absent or NULL column falls back to the
        // given default, so older table layouts still load.
        HashSet<string> spalten = Enumerable
                .Range(0, leser.FieldCount).Select(leser.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Zeichen(string spalte, string sonst = "") =>
            spalten.Contains(spalte) && !leser.IsDBNull(leser.GetOrdinal(spalte))
                ? leser.GetString(leser.GetOrdinal(spalte)) : sonst;
        int Zahl(string spalte, int sonst = 0) =>
            spalten.Contains(spalte) && !leser.IsDBNull(leser.GetOrdinal(spalte))
                ? leser.GetInt32(leser.GetOrdinal(spalte)) : sonst;

        while (leser.Read()) {
            string kennung = Zeichen("kennung");
            // Rows without an identifier are dropped, because deduplication against the target
            // relies on Kennung.
            if (kennung.Length == 0) continue;

            streams.Add(new Streamtermin {
                Kennung = kennung,
                Titel = Zeichen("titel"),
                Beginn = Zeit(Zeichen("beginn", DateTime.Now.ToString("O"))),
                DauerMinuten = Zahl("dauer", 120),
                Spiel = Zeichen("spiel"),
                Beschreibung = Zeichen("beschreibung"),
                Link = Zeichen("link"),
                Abgesagt = Zahl("abgesagt") == 1,
                Erstellt = Zeit(Zeichen("erstellt", DateTime.Now.ToString("O"))),
                TwitchKennung = Zeichen("twitch_id"),
                YouTubeKennung = Zeichen("youtube_id"),
                Stil = Zeichen("stil", "Normal"),
                Bild = Zeichen("bild"),
                GestartetAm = Zeichen("gestartet") is {Length: > 0} g ? Zeit(g) : null,
                Werbung = Zahl("werbung") == 1,
                Strecke = Zeichen("strecke"),
            });
        }

        return streams;
    }

    /// <summary>
    /// RoundtripKind keeps the kind: a trailing "Z" gives Utc, an offset gives Local converted
    /// time, and no zone gives Unspecified. A null provider means the current culture.
    /// </summary>
    internal static DateTime Zeit(string text) => DateTime.Parse(text, null, DateTimeStyles.RoundtripKind);

    // ----- Dateien -----

    private static void DateiUebernehmen(string quelle, string ziel, string name, Importbericht bericht) {
        string quelldatei = Path.Combine(quelle, name);
        string zieldatei = Path.Combine(ziel, name);

        if (!File.Exists(quelldatei)) {
            bericht.Hinweis(Sprachen.Sprache.T("{0}: in der Shop-Verwaltung nicht vorhanden.", name));
            return;
        }
        if (File.Exists(zieldatei)) {
            bericht.Hinweis(Sprachen.Sprache.T("{0}: im Ziel schon vorhanden — nicht angetastet.", name));
            return;
        }

        try {
            // Overwrite is false. If the file appears between the existence check and the copy,
            // the resulting IOException is caught and reported instead of replacing it.
            File.Copy(quelldatei, zieldatei, false);
            bericht.Uebernommen(Sprachen.Sprache.T("{0}: übernommen.", name));
        } catch (Exception e) {
            bericht.Hinweis(Sprachen.Sprache.T("{0}: nicht übernommen — {1}", name, e.Message));
        }
    }

    private static void OrdnerUebernehmen(string quelle, string ziel, string name, Importbericht bericht) {
        string quellordner = Path.Combine(quelle, name);
        string zielordner = Path.Combine(ziel, name);

        if (!Directory.Exists(quellordner)) {
            // The escaped backslash appears after the name so the report marks it as a folder
            // rather than a file.
            bericht.Hinweis(Sprachen.Sprache.T("{0}\\: in der Shop-Verwaltung nicht vorhanden.", name));
            return;
        }

        int uebernommen = 0, vorhanden = 0;
        try {
            // An exception stops only the remaining files of this folder. Files copied so far stay
            // and are still counted in the report below.
            foreach (string datei in Directory.EnumerateFiles(quellordner, "*", SearchOption.AllDirectories)) {
                // Keeping the relative path mirrors the source subfolder layout under the target
                // folder.
                string beziehung = Path.GetRelativePath(quellordner, datei);
                string zieldatei = Path.Combine(zielordner, beziehung);

                if (File.Exists(zieldatei)) {
                    vorhanden++;
                    continue;
                }

                // Nested subfolders are created on demand. GetDirectoryName cannot be null here
                // because the path always lies below zielordner.
                Directory.CreateDirectory(Path.GetDirectoryName(zieldatei)!);
                File.Copy(datei, zieldatei, false);
                uebernommen++;
            }
        } catch (Exception e) {
            bericht.Hinweis(Sprachen.Sprache.T("{0}\\: unterbrochen — {1}", name, e.Message));
        }

        if (uebernommen > 0)
            bericht.Uebernommen(vorhanden > 0
                ? Sprachen.Sprache.T("{0}\\: {1} Dateien übernommen, {2} waren schon da.", name, uebernommen, vorhanden)
                : Sprachen.Sprache.T("{0}\\: {1} Dateien übernommen.", name, uebernommen));
        else
            bericht.Hinweis(vorhanden > 0
                ? Sprachen.Sprache.T("{0}\\: alle {1} Dateien waren schon da — nichts überschrieben.", name, vorhanden)
                : Sprachen.Sprache.T("{0}\\: leer.", name));
    }
}
