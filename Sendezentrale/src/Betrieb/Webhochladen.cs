using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Bringt den Webauftritt per SFTP auf den Webspace.
/// </summary>
/// <remarks>
/// Hochladen schiebt den Quellordner in den Zielordner: neue und geänderte
/// Dateien ja, gelöschte nein.
/// </remarks>
public sealed class Webhochladen
{
    private readonly Einstellungen _einstellungen;

    public Webhochladen(Einstellungen einstellungen) => _einstellungen = einstellungen;

    private string Kennwort => EinstellungenSpeicher.Lesen(_einstellungen.WebKennwortGeschuetzt);

    /// <summary>Der Rechnername aus dem, was einer einträgt.</summary>
    /// <remarks>
    /// Protokoll (etwa sftp://), Anmeldename vor dem @ und der Pfad dahinter
    /// fallen weg.
    /// </remarks>
    public static string Rechnername(string eingabe)
    {
        // Null and surrounding whitespace are treated as no entry, which gives an empty string.
        string rein = (eingabe ?? string.Empty).Trim();
        if (rein.Length == 0) return string.Empty;

        int anfang = rein.IndexOf("://", StringComparison.Ordinal);
        if (anfang >= 0) rein = rein.Substring(anfang + 3);

        // LastIndexOf, so a login name that itself contains '@' is dropped completely.
        int hinterAt = rein.LastIndexOf('@');
        if (hinterAt >= 0) rein = rein.Substring(hinterAt + 1);

        int schraeg = rein.IndexOf('/');
        if (schraeg >= 0) rein = rein.Substring(0, schraeg);

        // A trailing dot, as in a fully qualified "host.example.", is removed.
        return rein.Trim().TrimEnd('.');
    }

    private SftpClient Verbindung()
    {
        string rechner = Rechnername(_einstellungen.WebServer);
        if (rechner.Length == 0) throw new InvalidOperationException(
            Sprache.T("Kein Server eingetragen (Einstellungen → Webspace)."));
        // Reading the password decrypts the stored setting on each access; here it is read twice.
        if (Kennwort.Length == 0) throw new InvalidOperationException(
            Sprache.T("Kein Kennwort hinterlegt (Einstellungen → Webspace)."));
        var sftp = new SftpClient(rechner, _einstellungen.WebPort, _einstellungen.WebBenutzer, Kennwort)
        { OperationTimeout = TimeSpan.FromMinutes(10) };
        // Der Schlüssel des Servers wird beim ersten Mal gemerkt; zeigt er später einen anderen,
        // geht das Kennwort nicht hinaus.
        sftp.HostKeyReceived += (_, e) => e.CanTrust = SchluesselBekannt($"{rechner.ToLowerInvariant()}:{_einstellungen.WebPort}", e.FingerPrintSHA256);
        return sftp;
    }

    /// <summary>Die gemerkten Serverschlüssel, je Zeile «Rechner:Port Fingerabdruck».</summary>
    private static string Schluesseldatei => Ablage.Datei("webspace-schluessel.txt");

    /// <summary>
    /// Passt der Fingerabdruck zu dem, den dieser Server beim ersten Mal zeigte? Ein Server, der
    /// noch nicht bekannt ist, wird mit seinem Fingerabdruck gemerkt.
    /// </summary>
    private bool SchluesselBekannt(string server, string fingerabdruck)
    {
        string datei = Schluesseldatei;
        string? bekannt = File.Exists(datei)
            ? File.ReadLines(datei).Select(z => z.Split(' ')).LastOrDefault(t => t.Length == 2 && t[0] == server)?[1]
            : null;
        if (bekannt is null)
        {
            File.AppendAllLines(datei, [server + " " + fingerabdruck]);
            return true;
        }
        if (bekannt == fingerabdruck) return true;
        _fremderSchluessel = server;
        return false;
    }

    /// <summary>Der Server, der zuletzt einen anderen Schlüssel zeigte als beim ersten Mal.</summary>
    private string? _fremderSchluessel;

    // ── Prüfen ───────────────────────────────────────────────────────

    /// <summary>Zugang nachweisen — und sagen, was dort liegt.</summary>
    /// <remarks>
    /// Verbindung steht, und im Zielordner liegen so viele Einträge.
    /// </remarks>
    public string ZugangPruefen()
    {
        try
        {
            using SftpClient sftp = Verbindung();
            sftp.Connect();
            string ziel = Zielordner();
            if (!sftp.Exists(ziel)) return Sprache.T("Angemeldet — aber den Ordner {0} gibt es dort nicht.", ziel);
            // "." and ".." are left out so only real entries are counted.
            int anzahl = sftp.ListDirectory(ziel).Count(f => f.Name is not "." and not "..");
            sftp.Disconnect();
            return Sprache.T("Verbindung steht. In {0} liegen {1} Einträge.", ziel, anzahl);
        }
        catch (Exception fehler)
        {
            // Weicht der gesuchte Rechnername vom Feldinhalt ab, beides mit nennen.
            string rechner = Rechnername(_einstellungen.WebServer);
            // The hint is added only when the cleaned name differs from what the field contains.
            string hinweis = rechner.Equals(_einstellungen.WebServer?.Trim(), StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : Sprache.T(" (gesucht wurde: {0} — im Feld steht: {1})", rechner, _einstellungen.WebServer);
            if (_fremderSchluessel is not null)
                hinweis += Sprache.T(" (der Server {0} zeigt einen anderen Schlüssel als beim ersten Mal; ist der Wechsel richtig, seine Zeile in {1} löschen)",
                    _fremderSchluessel, Schluesseldatei);
            return Sprache.T("Keine Verbindung: {0}{1}", fehler.Message, hinweis);
        }
    }

    // ── Vergleichen ──────────────────────────────────────────────────

    /// <summary>Was unter Quell\ steht, dagegen, was im Zielordner steht.</summary>
    /// <remarks>
    /// Verglichen wird nach Dateigröße und Zeitstempel.
    /// </remarks>
    public List<Aenderung> Vergleichen(CancellationToken token = default)
    {
        string quelle = Quellordner();
        var rein = new List<Aenderung>();

        using SftpClient sftp = Verbindung();
        sftp.Connect();
        string ziel = Zielordner();

        // Den Zielordner EINMAL vollständig einsammeln, dann dagegen stellen.
        var oben = new Dictionary<string, (long Groesse, DateTime Stand)>(StringComparer.OrdinalIgnoreCase);
        // The whole tree is listed once up front, so local files are looked up in memory instead
        // of through one server call each.
        Einsammeln(sftp, ziel, string.Empty, oben, token);

        foreach (string vollString in Directory.EnumerateFiles(quelle, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            var info = new FileInfo(vollString);
            // Local separators become '/' so the path matches the keys gathered from the server.
            string relativ = Path.GetRelativePath(quelle, vollString).Replace('\\', '/');

            var (art, grund) = Einstufen(relativ, info, oben);
            rein.Add(new Aenderung
            {
                Pfad = relativ,
                Voll = vollString,
                Groesse = info.Length,
                Art = art,
                Grund = grund,
            });
        }

        sftp.Disconnect();
        // Changed and new entries come first (false sorts before true), each group sorted by path.
        return rein.OrderBy(a => a.Art == Aenderungsart.Unveraendert).ThenBy(a => a.Pfad).ToList();
    }

    /// <summary>Dieselbe Einstufung ohne das vollständige Verzeichnis im Blick: nur die Kandidaten.</summary>
    public List<Aenderung> Einstufen(IEnumerable<Aenderung> kandidaten, CancellationToken token = default)
    {
        var liste = kandidaten.ToList();
        // An empty list returns without ever connecting.
        if (liste.Count == 0) return liste;

        using SftpClient sftp = Verbindung();
        sftp.Connect();
        string ziel = Zielordner();

        // Pro Unterordner EINMAL einlesen, nicht pro Datei.
        var ordnerweise = new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);
        foreach (string unterordner in liste.Select(a => Ordnerteil(a.Pfad)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            IEnumerable<ISftpFile> eintraege;
            // Only the direct entries of each subfolder are listed, so the lookup keys match the
            // relative paths of the candidates and nothing deeper is fetched.
            try { eintraege = sftp.ListDirectory(unterordner.Length == 0 ? ziel : ziel.TrimEnd('/') + "/" + unterordner); }
            catch (Exception) { continue; }   // Ordner fehlt noch oben → alle drin sind NEU
            foreach (ISftpFile f in eintraege)
            {
                if (f.IsDirectory || f.Name is "." or "..") continue;
                ordnerweise[unterordner.Length == 0 ? f.Name : unterordner + "/" + f.Name] = (f.Length, f.LastWriteTime);
            }
        }

        sftp.Disconnect();

        return liste.Select(a =>
        {
            var info = new FileInfo(a.Voll);
            var (art, grund) = Einstufen(a.Pfad, info, ordnerweise);
            return new Aenderung
            {
                Pfad = a.Pfad,
                Voll = a.Voll,
                Groesse = info.Length,
                Art = art,
                Grund = a.Grund.Length > 0 ? a.Grund + " — " + grund : grund,
            };
        }).ToList();
    }

    private static string Ordnerteil(string pfad)
    {
        int schraeg = pfad.LastIndexOf('/');
        return schraeg < 0 ? string.Empty : pfad.Substring(0, schraeg);
    }

    private static (Aenderungsart Art, string Grund) Einstufen(string relativ, FileInfo unten, Dictionary<string, (long Groesse, DateTime Stand)> oben)
    {
        // Keys in "oben" are paths relative to the target folder, joined with '/' and compared
        // ignoring case, so "Bilder/A.png" here matches "bilder/a.png" on the server.
        if (oben.TryGetValue(relativ, out var vorhanden) == false) return (Aenderungsart.Neu, Sprache.T("oben nicht vorhanden"));
        if (vorhanden.Groesse != unten.Length) return (Aenderungsart.Geaendert, Sprache.T("Größe {0} → {1}", vorhanden.Groesse, unten.Length));
        // Zwei Sekunden, damit der Zeitstempel nach einem Hochladen nicht die nächste Fahrt noch einmal meldet.
        if (unten.LastWriteTimeUtc > vorhanden.Stand.ToUniversalTime().AddSeconds(2)) return (Aenderungsart.Geaendert, Sprache.T("hier neuer als dort"));
        return (Aenderungsart.Unveraendert, Sprache.T("gleich"));
    }

    private static void Einsammeln(SftpClient sftp, string ordner, string praefix, Dictionary<string, (long Groesse, DateTime Stand)> hinein, CancellationToken token)
    {
        IEnumerable<ISftpFile> eintraege;
        // An unreadable folder is skipped silently; its files then look absent and will be
        // reported as new.
        try { eintraege = sftp.ListDirectory(ordner); }
        catch (Exception) { return; }
        foreach (ISftpFile f in eintraege)
        {
            token.ThrowIfCancellationRequested();
            if (f.Name is "." or "..") continue;
            string relativ = praefix.Length == 0 ? f.Name : praefix + "/" + f.Name;
            // Recursion uses the server's full path for listing but builds the key from the
            // relative prefix, so keys never contain the target folder.
            if (f.IsDirectory) Einsammeln(sftp, f.FullName, relativ, hinein, token);
            else hinein[relativ] = (f.Length, f.LastWriteTime);
        }
    }

    // ── Anwenden ─────────────────────────────────────────────────────

    /// <summary>
    /// Neue und geänderte Dateien in den Zielordner auf dem Webspace.
    /// </summary>
    /// <remarks>
    /// Hoch, nicht runter, und nie gelöscht.
    /// </remarks>
    public int Hochladen(IEnumerable<Aenderung> aenderungen, IProgress<string>? melden = null, CancellationToken token = default)
    {
        var alle = aenderungen.Where(a => a.Art != Aenderungsart.Unveraendert).ToList();
        if (alle.Count == 0)
        {
            melden?.Report(Sprache.T("Nichts zu tun — oben ist alles auf dem Stand von hier."));
            return 0;
        }

        using SftpClient sftp = Verbindung();
        sftp.Connect();
        string ziel = Zielordner();

        int getan = 0;
        foreach (Aenderung aenderung in alle)
        {
            token.ThrowIfCancellationRequested();
            string fern = ziel.TrimEnd('/') + "/" + aenderung.Pfad;
            // Parent folders must exist before upload; for a file in the target root this is the
            // target folder itself, or an empty string when the target is "/" and nothing is
            // created.
            OrdnerAnlegen(sftp, fern.Substring(0, fern.LastIndexOf('/')));
            melden?.Report($"{getan + 1}/{alle.Count} {aenderung.Pfad} ({aenderung.GroesseText}) …");
            // The stream is disposed at the end of each iteration, so only one local file is open
            // at a time.
            using var strom = File.OpenRead(aenderung.Voll);
            // Overwrites an existing server file; nothing on the server is ever deleted here.
            sftp.UploadFile(strom, fern, canOverride: true);
            getan++;
        }

        sftp.Disconnect();
        melden?.Report(Sprache.T("Fertig — {0} Dateien hochgeladen.", getan));
        return getan;
    }

    /// <summary>Texte lesen, die von oben kommen.</summary>
    public List<string> TexteLesen(string unterordner, string endung)
    {
        using SftpClient sftp = Verbindung();
        sftp.Connect();
        string ordner = Zielordner().TrimEnd('/') + "/" + unterordner.Trim('/');
        var texte = new List<string>();
        // A missing folder yields an empty list rather than an error.
        if (sftp.Exists(ordner))
            foreach (ISftpFile f in sftp.ListDirectory(ordner))
                if (!f.IsDirectory && f.Name.EndsWith(endung, StringComparison.OrdinalIgnoreCase) && f.Length <= 5_000_000)
                {
                    using var speicher = new MemoryStream();
                    sftp.DownloadFile(f.FullName, speicher);
                    // Content is always decoded as UTF-8, whatever encoding the file actually
                    // uses.
                    texte.Add(System.Text.Encoding.UTF8.GetString(speicher.ToArray()));
                }
        sftp.Disconnect();
        return texte;
    }

    private static void OrdnerAnlegen(SftpClient sftp, string pfad)
    {
        // One existence check on the full path saves the per-segment checks in the common case.
        if (pfad.Length == 0 || sftp.Exists(pfad)) return;
        var teile = pfad.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A leading slash is kept so absolute paths stay absolute; "a/b" yields "a", then "a/b",
        // and "/a/b" yields "/a", then "/a/b".
        string bisher = pfad.StartsWith('/') ? "/" : string.Empty;
        foreach (string teil in teile)
        {
            bisher = bisher.Length == 0 || bisher.EndsWith('/') ? bisher + teil : bisher + "/" + teil;
            if (!sftp.Exists(bisher)) sftp.CreateDirectory(bisher);
        }
    }

    private string Quellordner()
    {
        string ordner = _einstellungen.WebQuelle;
        if (!Directory.Exists(ordner)) throw new DirectoryNotFoundException(Sprache.T("Den Quellordner gibt es nicht: {0}", ordner));
        return ordner;
    }

    private string Zielordner()
    {
        // A trailing slash is removed so callers can append "/" + path; an empty or blank setting
        // means the server root "/".
        if (!string.IsNullOrWhiteSpace(_einstellungen.WebZielordner)) return _einstellungen.WebZielordner.TrimEnd('/');
        return "/";
    }
}
