using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Der Fehlerbericht. Sein Zusammenbau ist rein &#8212; aus Dateien und einer Auswahl wird eine
/// ZIP-Datei, ohne Fenster und ohne Netz. Was er enth&#228;lt, steht in der Datei
/// <c>LIESMICH.txt</c>, die der Bericht selber mitgibt &#8212; auch, was nicht mitkam.
/// </summary>
public static class Fehlerbericht
{
    /// <summary>Die Anschrift, an die er geht &#8212; und seine einzige feste.</summary>
    public const string Support = "support@hersteller.example";

    /// <summary>Wie viele Protokolldateien der Sendezentrale mitkommen.</summary>
    public const int ProtokollTage = 3;

    /// <summary>Wie viele OBS-Protokolle mitkommen.</summary>
    public const int ObsProtokolle = 3;

    /// <summary>Was eine ersetzte geheime Angabe im Bericht wird.</summary>
    public const string Entfernt = "‹entfernt›";

    /// <summary>
    /// Ob eine Angabe unter diesem Namen geheim ist. Nicht &#252;ber den Wert, sondern &#252;ber den Namen.
    /// </summary>
    public static bool IstGeheim(string feldname)
    {
        // The name is checked, not the value: any field whose name contains one of the Geheim
        // pieces counts, case ignored.
        var name = feldname;
        bool enthaelt = Geheim.Any(stueck => name.Contains(stueck, StringComparison.OrdinalIgnoreCase));
        // Key and Schluessel count only as the last word, written with its capital, so "ApiKey"
        // is secret but "Monkey" and "Keyframe" are decided by the other list alone.
        bool amEnde = GeheimAmEnde.Any(stueck =>
            name.EndsWith(stueck, StringComparison.Ordinal));
        return enthaelt || amEnde;
    }

    /// <summary>
    /// Die Einstellungen als JSON, jede nicht leere geheime Angabe durch <see cref="Entfernt"/> ersetzt.
    /// </summary>
    public static string OhneGeheimnisse(string json)
    {
        void Saeubern(JsonNode knoten)
        {
            if (knoten is JsonObject objekt)
            {
                // Iterate over a copy, because replacing a value below writes into the same
                // object.
                foreach (var (name, kind) in objekt.ToList())
                {
                    if (IstGeheim(name))
                    {
                        // An empty string stays empty so the report still shows that nothing was
                        // set; numbers, booleans, objects and arrays under a secret name are
                        // replaced whole.
                        if (kind is not JsonValue wert
                            || !wert.TryGetValue<string>(out var t) || t.Length > 0)
                        {
                            // Auch ein Schalter (TokenDa: true) wird ersetzt: der Name ist das
                            // Geheimnis, nicht der Wert.
                            if (kind is not null)
                            {
                                objekt[name] = Entfernt;
                            }
                        }
                    }
                    else if (kind is not null)
                    {
                        // Secret-named children are not descended into; only other values are
                        // searched further.
                        Saeubern(kind);
                    }
                }
            }
            else if (knoten is JsonArray liste)
            {
                foreach (var ding in liste)
                {
                    if (ding is not null)
                    {
                        Saeubern(ding);
                    }
                }
            }
        }
        // Invalid JSON throws JsonException here; Bauen catches it and records the settings as
        // unreadable.
        var wurzel = JsonNode.Parse(json);
        if (wurzel is null)
        {
            // Input "null" parses to no node and is returned unchanged.
            return json;
        }
        Saeubern(wurzel);
        return wurzel.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    /// <summary>Der Dateiname des Berichts, minutengenau.</summary>
    public static string Dateiname(DateTime jetzt) =>
        $"Sendezentrale-Fehlerbericht-{jetzt:yyyy-MM-dd-HHmm}.zip";

    /// <summary>Der Betreff der Nachricht, mit der Fassung.</summary>
    public static string Betreff(string fassung) =>
        Sprachen.Sprache.T("Fehlerbericht Sendezentrale {0}", fassung);

    /// <summary>
    /// Baut den Bericht und sagt, was er enth&#228;lt. Was fehlt, nennt die
    /// <c>LIESMICH.txt</c> &#8212; nichts wird verschwiegen.
    /// </summary>
    public static IReadOnlyList<string> Bauen(string zielZip, Berichtswahl wahl, Berichtsquellen quellen,
                                              DateTime jetzt)
    {
        // Collects archive entry names in the order written; LIESMICH.txt is never listed because
        // it describes the list.
        var inhalt = new List<string>();

        // Mit geteiltem Zugriff lesen: ein laufendes Protokoll ist noch zum Schreiben offen.
        void DateiHinein(ZipArchive zip, string datei, string name)
        {
            // FileShare.Delete as well, so log rotation can remove the file while it is being
            // copied.
            using var quelle = new FileStream(datei, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var ziel = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open();
            quelle.CopyTo(ziel);
            inhalt.Add(name);
        }
        void TextAlsDatei(ZipArchive zip, string name, string text)
        {
            // UTF-8 without BOM, so the text files open cleanly in any viewer.
            using var ziel = new StreamWriter(zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open(),
                new System.Text.UTF8Encoding(false));
            ziel.Write(text);
            if (name != "LIESMICH.txt")
            {
                inhalt.Add(name);
            }
        }

        var nichtGeschickt = new List<string>();
        // The target folder may not exist yet; relative paths are resolved first so a bare file
        // name still has a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zielZip))!);
        if (File.Exists(zielZip))
        {
            // ZipArchiveMode.Create fails on an existing file, so an old report of the same minute
            // is removed first.
            File.Delete(zielZip);
        }
        using (var zip = System.IO.Compression.ZipFile.Open(zielZip, ZipArchiveMode.Create))
        {
            if (wahl.Protokoll)
            {
                var vorhanden = Neueste(quellen.Protokollordner, "regie-*.txt", ProtokollTage);
                foreach (var datei in vorhanden)
                {
                    DateiHinein(zip, datei, "sendezentrale/" + Path.GetFileName(datei));
                }
                if (vorhanden.Count == 0)
                {
                    nichtGeschickt.Add("Protokoll der Sendezentrale: keins gefunden");
                }
            }
            if (wahl.ObsProtokolle)
            {
                var vorhanden = Neueste(quellen.ObsProtokollordner, "*.txt", ObsProtokolle);
                foreach (var datei in vorhanden)
                {
                    DateiHinein(zip, datei, "obs/" + Path.GetFileName(datei));
                }
                if (vorhanden.Count == 0)
                {
                    nichtGeschickt.Add("OBS-Protokolle: keine gefunden");
                }
            }
            if (wahl.System)
            {
                TextAlsDatei(zip, "system.txt", quellen.Systemtext);
            }
            // Whitespace-only settings are skipped silently, without a note in LIESMICH.txt.
            if (wahl.Einstellungen && quellen.EinstellungenJson.Trim().Length > 0)
            {
                try
                {
                    TextAlsDatei(zip, "einstellungen.json", OhneGeheimnisse(quellen.EinstellungenJson));
                }
                catch (System.Text.Json.JsonException)
                {
                    nichtGeschickt.Add("Einstellungen: nicht lesbar");
                }
            }
            if (wahl.Design)
            {
                // An empty path or a missing design file both count as "none chosen".
                if (quellen.Designdatei.Length > 0 && File.Exists(quellen.Designdatei))
                {
                    DateiHinein(zip, quellen.Designdatei, "design/" + Path.GetFileName(quellen.Designdatei));
                }
                else
                {
                    nichtGeschickt.Add("Design: keins gewählt");
                }
            }
            // Written last so it can list everything added above and everything left out.
            var liesmich = new System.Text.StringBuilder()
                .AppendLine($"Fehlerbericht der Sendezentrale — {jetzt:dd.MM.yyyy HH:mm}")
                .AppendLine()
                .AppendLine("Was ist passiert?")
                .AppendLine(wahl.Beschreibung.Trim().Length > 0 ? wahl.Beschreibung.Trim() : "(nichts geschrieben)")
                .AppendLine()
                .AppendLine("Inhalt:");
            foreach (var stueck in inhalt)
            {
                liesmich.AppendLine("  " + stueck);
            }
            foreach (var fehlt in nichtGeschickt)
            {
                liesmich.AppendLine("  — " + fehlt);
            }
            liesmich.AppendLine()
                .AppendLine("Schl" + "üssel, Kennwörter, Tokens und Webhooks sind aus den Einstellungen entfernt (" +
                    Entfernt + ").");
            TextAlsDatei(zip, "LIESMICH.txt", liesmich.ToString());
        }
        return inhalt;
    }

    /// <summary>Die neuesten Dateien eines Ordners &#8212; neueste zuerst.</summary>
    static List<string> Neueste(string ordner, string muster, int anzahl)
    {
        if (ordner.Length > 0 && Directory.Exists(ordner))
        {
            // Sorted by last write time, not by name; with ProtokollTage = 3 and five matching
            // files, the three most recently written are taken.
            return Directory.GetFiles(ordner, muster).OrderByDescending(File.GetLastWriteTimeUtc).Take(anzahl).ToList();
        }
        return new List<string>();
    }

    static readonly string[] Geheim =
    {
        "Geschuetzt", "Kennwort", "Passwort", "Password", "Token", "Secret", "Webhook"
    };

    /// <summary>F&#252;r das Wort am Ende &#8212; nicht f&#252;r Namen, die es nur enthalten (&#8220;Monkey&#8221;).</summary>
    static readonly string[] GeheimAmEnde = { "Schluessel", "Key" };
}
