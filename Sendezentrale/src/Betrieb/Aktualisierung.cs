using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Betrieb;

    /// <summary>Prüft die offene Versionsdatei und lädt den Installer.</summary>
    public static class Aktualisierung
    {
    /// <summary>
    ///     Wie lange beim Prüfen höchstens auf die Versionsdatei gewartet wird.
    /// </summary>
    public static TimeSpan Wartezeit { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>
    ///     Fragt die Versionsdatei. Scheitert das Holen oder ist die Fassung nicht neuer,
    ///     kommt <c>null</c> zurück – beim automatischen Prüfen wie beim Klick auf
    ///     »Jetzt prüfen« meldet sich dann nur diese eine Stelle, der Aufrufer verzweigt
    ///     nicht dreifach.
    /// </summary>
    public static async Task<Neuerung?> PruefenAsync(
        string versionUrl, string seite, string aktuelleVersion,
        CancellationToken token = default)
    {
        // Any failure while fetching or parsing, including a timeout after Wartezeit or
        // cancellation through the token, ends up as null, so callers cannot tell "no update"
        // apart from "check failed".
        try
        {
            using var http = new HttpClient { Timeout = Wartezeit };
            var neuerung = Auswerten(
                await http.GetStringAsync(versionUrl, token).ConfigureAwait(false), seite);
            // A file that parses but carries an unparsable version string also yields null here,
            // because IstNeuer returns false when either side fails Version.TryParse.
            return neuerung is not null && IstNeuer(aktuelleVersion, neuerung.Version)
                ? neuerung
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Die Versionsdatei auswerten. <c>null</c> heißt: nichts Brauchbares darin.</summary>
    public static Neuerung? Auswerten(string json, string seite)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Eine BOM oder ein Zero-Width vor der ersten geschweiften Klammer lässt
            // das Parsen scheitern. Nur der Anfang zählt – nicht ein Zeichen mitten
            // in einer Angabe, die dabei still schief würde.
            var quelle = json.TrimStart('\uFEFF', '\u200B');
            var daten = JsonSerializer.Deserialize<Versionsdatei>(quelle,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (daten?.Version is not { Length: > 0 } version) return null;
            // Url falls back to the caller's page unchecked, while Setup goes through Sicher, so a
            // non-HTTPS installer link becomes null rather than being kept.
            return new Neuerung(version, daten.Url ?? seite, Sicher(daten.Setup), daten.Sha256);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Versionsdatei(
        string? Version, string? Url, string? Setup, string? Sha256);

    /// <summary>
    ///     Vergleicht die Versionen. Hinter einem Bindestrich oder Plus hängende Kennungen
    ///     wie <c>1.0.0-amd64</c> zählen für die Neuheit nicht – <c>1.1.0-amd64</c> und
    ///     <c>1.1.0-arm64</c> gelten als gleich.
    /// </summary>
    public static bool IstNeuer(string aktuell, string neu)
    {
        // Example: current "1.0.9" against new "1.1.0-arm64" compares 1.0.9 with 1.1.0 and returns
        // true; "1.1.0" against "1.1.0+build" is false because the versions are equal.
        return Version.TryParse(Saeubern(aktuell), out var alt)
            && Version.TryParse(Saeubern(neu), out var frisch)
            && frisch > alt;
    }

    /// <summary>
    ///     Lädt den Installer in den Temp-Ordner und meldet -1 als Fortschritt,
    ///     solange die Gesamtgröße nicht bekannt ist.
    /// </summary>
    public static async Task<string> HolenAsync(Neuerung neuerung,
        IProgress<double>? fortschritt = null, CancellationToken token = default)
    {
        if (!neuerung.SelbstAktualisierbar)
            throw new InvalidOperationException(Sprache.T("Zu dieser Fassung gibt es keinen geprüften Download."));
        var datei = Path.GetFileNameWithoutExtension(new Uri(neuerung.Setup).LocalPath);
        // Die Version im Namen: angefangen wird immer der frische Installer.
        var ziel = Path.Combine(Path.GetTempPath(),
            $"{datei}-{neuerung.Version}.exe");
        // The long timeout covers the whole download, unlike the short Wartezeit used for the
        // version file.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using (var antwort = await http.GetAsync(neuerung.Setup,
            HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            antwort.EnsureSuccessStatusCode();
            // A missing Content-Length becomes -1, which makes every progress report below -1
            // instead of a fraction.
            var gesamt = antwort.Content.Headers.ContentLength ?? -1L;
            await using var quelle = await antwort.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // File.Create overwrites any leftover file of the same name, so an interrupted earlier
            // download is never continued.
            await using var datei2 = File.Create(ziel);
            var puffer = new byte[81_920];
            long geladen = 0;
            int gelesen;
            while ((gelesen = await quelle.ReadAsync(puffer, token).ConfigureAwait(false)) > 0)
            {
                await datei2.WriteAsync(puffer.AsMemory(0, gelesen), token).ConfigureAwait(false);
                geladen += gelesen;
                // Example: 40 960 of 163 840 bytes reports 0.25; the final 1 is reported only
                // after the checksum passes.
                fortschritt?.Report(gesamt > 0 ? (double)geladen / gesamt : -1);
            }
        }
        // Erst prüfen, dann erst starten: stimmt die Prüfsumme nicht, wird nichts davon
        // ausgeführt – und die Datei verschwindet wieder, damit auch ein zweiter Versuch
        // nicht vom letzten Mal weiterarbeitet.
        if (!PruefsummeStimmt(ziel, neuerung.Pruefsumme))
        {
            // Only IOException is swallowed; other delete failures propagate in place of the
            // checksum message.
            try { File.Delete(ziel); } catch (IOException) { }
            throw new InvalidOperationException(
                Sprache.T("Die geladene Datei stimmt nicht mit der veröffentlichten Prüfsumme überein."));
        }
        fortschritt?.Report(1);
        return ziel;
    }

    /// <summary>
    ///     Prüft die geladene Datei gegen die veröffentlichte SHA-256-Prüfsumme.
    ///     Ohne hinterlegte Prüfsumme gilt die Datei als nicht bestanden.
    /// </summary>
    public static bool PruefsummeStimmt(string datei, string erwartet)
    {
        // An empty or whitespace checksum counts as a failure, so a file without a published
        // checksum is never accepted.
        if (string.IsNullOrWhiteSpace(erwartet)) return false;
        using var lesen = File.OpenRead(datei);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
        // lowercase published values.
        var gefunden = Convert.ToHexString(SHA256.HashData(lesen));
        return string.Equals(gefunden, erwartet.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Startet den Installer unabhängig vom Programm, still und mit Neustart danach.
    /// </summary>
    public static void Einspielen(string setupPfad)
    {
        if (!File.Exists(setupPfad)) throw new FileNotFoundException(Sprache.T("Setup nicht gefunden."), setupPfad);
        Process.Start(new ProcessStartInfo(setupPfad, "/SILENT /NOCANCEL /SP- /NEUSTART=1")
        { UseShellExecute = true });
    }

    /// <summary>Die Download-Seite im Browser öffnen.</summary>
    public static void SeiteOeffnen(string seite)
    {
        // Non-HTTPS or relative addresses are silently ignored, so nothing is handed to the shell.
        if (Sicher(seite) is not { } sichere) return;
        Process.Start(new ProcessStartInfo(sichere) { UseShellExecute = true });
    }

    /// <summary>
    ///     Eine Angabe aus der Datei zählt nur als Link, wenn sie eine absolute
    ///     HTTPS-Adresse ist. Das »s« ist Absicht: eine unverschlüsselte Verbindung
    ///     wird nicht geöffnet.
    /// </summary>
    private static string? Sicher(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            ? url : null;
    }

    /// <summary>Nur die Versionsreihe (x.y.z) zählt; alles ab '-' oder '+' fällt weg.</summary>
    private static string Saeubern(string version)
    {
        var strich = version.IndexOfAny(['-', '+']);
        // The position has to be above 0: a string starting with '-' or '+' stays whole and then
        // fails Version.TryParse.
        return strich > 0 ? version[..strich] : version;
    }
}
