using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Sendezentrale.Overlay;

/// <summary>
/// Der eingebaute Rahmenserver: liefert Overlays, Rahmen, Logos, Werbebilder, die Streckenkarte
/// und die Daten an 127.0.0.1 aus und nimmt unter <see cref="Befehlspfad"/> die Regieanweisungen
/// vom eigenen Rechner entgegen.
/// </summary>
public sealed class Overlayserver : IAsyncDisposable
{
    private readonly int _port;
    /// <summary>
    /// Maps a design code taken from an overlay or logo path to a design; a null result becomes a
    /// 404.
    /// </summary>
    private readonly Func<string, Overlaydesign> _designFinden;
    /// <summary>
    /// Called on every data and track-map request, so each response reflects the current snapshot.
    /// </summary>
    private readonly Func<Overlaydaten> _daten;
    /// <summary>
    /// Replaced by each Starten and set to null by Stoppen; Laeuft reads its listening state.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _abbruch;
    /// <summary>
    /// Guards both _rahmenlager and _rahmenfolge, which must always change together.
    /// </summary>
    private readonly object _rahmenSperre = new();
    /// <summary>
    /// Keyed by frame file name plus the edit's Kennung, ignoring case; the stored write time lets
    /// a replaced file invalidate its entry.
    /// </summary>
    private readonly Dictionary<string, (DateTime Aenderung, byte[] Inhalt)> _rahmenlager =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys in first-insertion order, used to evict the oldest once more than twelve are held;
    /// recomputing an existing key does not move it to the back.
    /// </summary>
    private readonly Queue<string> _rahmenfolge = new();

    /// <summary>Meldet Fehler beim Annehmen und Bedienen der Anfragen.</summary>
    public event Action<string>? Fehler;

    /// <summary>Der Pfadteil, unter dem die Regieanweisungen liegen.</summary>
    public const string Befehlspfad = "/regie/";

    /// <summary>Nimmt die Regieanweisung entgegen (den Pfad hinter «/regie/») und antwortet mit Text oder JSON.</summary>
    public Func<string, Task<string>>? Befehl { get; set; }

    /// <summary>Der Ordner der Rahmen (anlegen, wenn es ihn noch nicht gibt).</summary>
    public static string Rahmenordner
    {
        get
        {
            var d = System.IO.Path.Combine(Sendezentrale.Storage.Ablage.Ordner, "rahmen");
            // Runs on every read so callers can write into the returned folder at once; an
            // existing folder is left as it is.
            System.IO.Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// h-48: die Ordner der Rahmen — der eigene und, wenn <see cref="EigenerRahmenordner"/> auf einen
    /// anderen, vorhandenen Ordner zeigt, auch dieser; der eigene zuerst.
    /// </summary>
    public static IReadOnlyList<string> Rahmenordnerliste
    {
        get
        {
            var liste = new List<string> { Rahmenordner };
            // A null from the delegate is treated like an empty string.
            var eigener = (EigenerRahmenordner() ?? string.Empty).Trim();
            // The extra folder is added only if it exists and is not the built-in folder itself.
            // Full paths are compared without trailing backslashes and ignoring case, so the same
            // folder is never searched twice.
            if (eigener.Length > 0 && System.IO.Directory.Exists(eigener) &&
                !string.Equals(System.IO.Path.GetFullPath(eigener).TrimEnd('\\'),
                    System.IO.Path.GetFullPath(Rahmenordner).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                liste.Add(eigener);
            return liste;
        }
    }

    /// <summary>h-48: wohin die Rahmen abgelegt werden — der eingespielte Ordner, wenn es einen gibt, sonst der eigene.</summary>
    public static string Ablageordner
    {
        get
        {
            var eigener = (EigenerRahmenordner() ?? string.Empty).Trim();
            // Unlike Rahmenordnerliste, the extra folder is created here when missing; if creating
            // it throws, storage falls back to the built-in folder.
            if (eigener.Length == 0) return Rahmenordner;
            try { System.IO.Directory.CreateDirectory(eigener); return eigener; }
            catch (Exception) { return Rahmenordner; }   // nicht anlegbar → der eigene Ordner
        }
    }

    /// <summary>Der gültige Pfad zu einem Rahmenbild (aus den Ordnern gefischt), sonst null.</summary>
    public static string? RahmenPfad(string? dateiname)
    {
        // Only the last path segment of the given name is looked up, so any directory part in it
        // is dropped.
        var name = System.IO.Path.GetFileName((dateiname ?? string.Empty).Trim());
        if (name.Length == 0) return null;
        // Folders are searched in list order, so a same-named file in the built-in folder wins
        // over the extra one.
        foreach (var o in Rahmenordnerliste)
        {
            var datei = System.IO.Path.Combine(o, name);
            if (System.IO.File.Exists(datei)) return datei;
        }
        return null;
    }

    /// <summary>Liegt Rahmen/Logo in einem der Rahmenordner? — zum Löschen (h-48).</summary>
    public static bool InRahmenordner(string pfad)
    {
        // Only the file's immediate directory is compared; a file in a subfolder of a frame folder
        // does not count.
        string ordner = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pfad))?.TrimEnd('\\') ?? string.Empty;
        return Rahmenordnerliste.Any(o => string.Equals(
            System.IO.Path.GetFullPath(o).TrimEnd('\\'), ordner, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Kopiert die mitgelieferten Rahmen (*.png) aus dem Programmordner in den Rahmenordner, soweit sie dort noch fehlen;
    /// gibt die Zahl der neu kopierten zurück.
    /// </summary>
    public static int RahmenAusrollen()
    {
        var quelle = System.IO.Path.Combine(AppContext.BaseDirectory, "rahmen");
        if (!System.IO.Directory.Exists(quelle)) return 0;
        var ziel = Rahmenordner;
        int neu = 0;
        foreach (var datei in System.IO.Directory.GetFiles(quelle, "*.png"))
        {
            var weg = System.IO.Path.Combine(ziel, System.IO.Path.GetFileName(datei));
            // Files already present are never overwritten, so frames changed in place keep their
            // content.
            if (System.IO.File.Exists(weg)) continue;
            // A failed copy is skipped and not counted in the result.
            try { System.IO.File.Copy(datei, weg); neu++; } catch { /* nicht schreibbar → still */ }
        }
        return neu;
    }

    /// <summary>
    /// Unlike the ad and logo branches, .svg is not mapped here and falls through to octet-stream.
    /// </summary>
    private static string Bildtyp(string datei) => System.IO.Path.GetExtension(datei).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// h-49: der Rahmen in der verlangten Umdrehung und Größe — einmal umgerechnet, danach aus
    /// dem Lager (höchstens zwölf Einträge, die ältesten fallen weg). Die Änderungszeit der Datei
    /// lässt einen ausgetauschten Rahmen ohne Neustart neu umrechnen.
    /// </summary>
    private byte[] RahmenBearbeitet(string datei, Rahmenbild.Bearbeitung was)
    {
        // Read before the lookup so a stored entry is reused only while the file's write time is
        // unchanged.
        var aenderung = System.IO.File.GetLastWriteTimeUtc(datei);
        var schluessel = System.IO.Path.GetFileName(datei) + was.Kennung();
        lock (_rahmenSperre)
        {
            // An entry with an older write time is not returned; it is recomputed and overwritten
            // below.
            if (_rahmenlager.TryGetValue(schluessel, out var vorrat) && vorrat.Aenderung == aenderung)
                return vorrat.Inhalt;
        }
        // aus dem Lager frei — die Umrechnung dauert, die Sperre nicht; von zwei Gleichzeitigen
        // rechnet sich einer das gleiche Ergebnis eben zweimal (und überschreibt sich gleich)
        var rechnung = Rahmenbild.Bearbeiten(System.IO.File.ReadAllBytes(datei), was);
        lock (_rahmenSperre)
        {
            if (!_rahmenlager.ContainsKey(schluessel)) _rahmenfolge.Enqueue(schluessel);
            _rahmenlager[schluessel] = (aenderung, rechnung);
            // sparsam ist es genug: die längst gewechselten Umdrehungen und Größen fallen weg
            while (_rahmenfolge.Count > 12 && _rahmenfolge.TryDequeue(out var fallt)) _rahmenlager.Remove(fallt);
        }
        return rechnung;
    }

    /// <summary>
    /// Only stores the arguments; nothing listens until Starten is called.
    /// </summary>
    public Overlayserver(int port, Func<string, Overlaydesign> designFinden, Func<Overlaydaten> daten)
    {
        _port = port;
        _designFinden = designFinden;
        _daten = daten;
    }

    /// <summary>
    /// False before Starten and after Stoppen, since Stoppen sets the listener to null.
    /// </summary>
    public bool Laeuft => _listener?.IsListening ?? false;

    public string Url => $"http://127.0.0.1:{_port}/";

    /// <summary>Die Anschrift eines Designs: «/overlay/&lt;kennung&gt;.html?modus=…».</summary>
    public string OverlayUrl(Overlaydesign d, string modus = "")
    {
        // An empty or whitespace modus leaves out the query part entirely.
        var anfrage = string.IsNullOrWhiteSpace(modus) ? string.Empty : "?modus=" + modus;
        return Url + "overlay/" + Overlaydesign.Dateikennung(d.Name) + ".html" + anfrage;
    }

    public void Starten()
    {
        // A second call while already listening is ignored, so only one accept loop runs per
        // listener.
        if (Laeuft) return;
        _listener = new HttpListener();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _abbruch = new CancellationTokenSource();
        // The loop task is not awaited; failures inside it surface through Fehler.
        _ = SchleifeAsync(_listener, _abbruch.Token);
    }

    public void Stoppen()
    {
        // Cancelling before stopping lets the loop treat the exception from the interrupted
        // GetContextAsync as a normal end instead of reporting it.
        _abbruch?.Cancel();
        try { _listener?.Stop(); _listener?.Close(); } catch { /* fertig */ }
        _listener = null;
    }

    public ValueTask DisposeAsync()
    {
        Stoppen();
        return ValueTask.CompletedTask;
    }

    private async Task SchleifeAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            // An exception after cancellation or stop ends the loop silently; any other accept
            // failure is reported and the loop continues with the next request.
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested || !listener.IsListening) { return; }
            catch (Exception ex) { Fehler?.Invoke(ex.Message); continue; }
            // der Befehl (async) und das parallele Rahmenladen der Seite
            // blockieren einander nicht: jede Anfrage für sich
            _ = Task.Run(() => Bedienen(ctx), ct);
        }
    }

    /// <summary>
    /// Stream Deck/Regieknopf (h-50, h-56): ob eine Anfrage an die Regie von einer fremden Webseite kommt.
    /// Eine «Origin» «null», «file:…», einer Browsererweiterung oder dieses Servers gilt als eigen, jede
    /// andere Webseite als fremd. Ohne «Origin» gilt «Sec-Fetch-Mode: cors» als eigen und ein
    /// «Sec-Fetch-Site» außer «same-origin»/«none» als fremd.
    /// </summary>
    public static bool FremderAufruf(string? herkunft, string? fetchSite, int port, string? fetchMode = null)
    {
        var site = (herkunft ?? string.Empty).Trim();
        if (site.Length > 0)
        {
            if (string.Equals(site, "null", StringComparison.OrdinalIgnoreCase)) return false; // Seite ohne Herkunft
            if (site.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return false;   // eine lokale Seite geht auch
            // An Origin that is not an absolute URI counts as foreign; a non-http(s) scheme counts
            // as own.
            if (!Uri.TryCreate(site, UriKind.Absolute, out var u)) return true;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;  // Browsererweiterung
            return !(u.Scheme == Uri.UriSchemeHttp && u.Port == port &&
                     (u.Host == "127.0.0.1" || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || u.Host == "[::1]"));
        }
        // Without Origin, Sec-Fetch-Mode cors is accepted outright, and a missing Sec-Fetch-Site
        // counts as own, so clients sending none of these headers pass.
        if (string.Equals((fetchMode ?? string.Empty).Trim(), "cors", StringComparison.OrdinalIgnoreCase)) return false;
        var site2 = (fetchSite ?? string.Empty).Trim();
        return site2.Length > 0 && !site2.Equals("same-origin", StringComparison.OrdinalIgnoreCase) && !site2.Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    private void Bedienen(HttpListenerContext ctx)
    {
        try
        {
            // Routing uses only the path; query values are read inside the branches that need
            // them.
            var pfad = ctx.Request.Url?.AbsolutePath ?? "/";
            if (pfad.StartsWith(Befehlspfad, StringComparison.Ordinal))
            {
                // The origin check comes before the handler lookup, so a foreign request gets 403
                // even while the command handler is off.
                if (FremderAufruf(ctx.Request.Headers["Origin"], ctx.Request.Headers["Sec-Fetch-Site"],
                        _port, ctx.Request.Headers["Sec-Fetch-Mode"]))
                {
                    Antworten(ctx, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Nur vom eigenen Rechner (Stream Deck, Regieknopf)."));
                    return;
                }
                // Example: /regie/szene%20zwei/ becomes "szene zwei"; the handler receives the
                // decoded remainder without surrounding slashes.
                var anweisung = Uri.UnescapeDataString(pfad.Substring(Befehlspfad.Length)).Trim('/');
                // Read once into a local so a concurrent change of Befehl cannot swap the handler
                // between the null check and the call.
                var weg = Befehl;
                if (weg is null) { Antworten(ctx, 503, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Fernbedienung ist aus.")); return; }
                string ergebnis;
                // Blocks this request's worker task until the command completes; a handler
                // exception becomes a 500 with its message as body.
                try { ergebnis = weg(anweisung).GetAwaiter().GetResult(); }
                catch (Exception ex) { Antworten(ctx, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.Message)); return; }
                // A command name ending in .json is answered as JSON, any other as plain text.
                var typ = anweisung.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                Antworten(ctx, 200, typ, Encoding.UTF8.GetBytes(ergebnis));
                return;
            }
            if (pfad.StartsWith("/rahmen/", StringComparison.Ordinal))
            {
                // The remainder is decoded, then cut to its last segment before it is searched in
                // the frame folders.
                var name = System.IO.Path.GetFileName(Uri.UnescapeDataString(pfad.Substring("/rahmen/".Length)));
                var datei = name.Length > 0 ? RahmenPfad(name) : null;
                if (datei is null || !System.IO.File.Exists(datei))
                {
                    Antworten(ctx, 404, "text/plain", Array.Empty<byte>());
                    return;
                }
                // h-49: verlangt die Abfrage eine Drehung oder Größe, kommt der Rahmen umgerechnet,
                // sonst unverändert.
                var was = Rahmenbild.Bearbeitung.AusAbfrage(ctx.Request.Url?.Query);
                if (was.Noetig)
                {
                    // An edited frame is always sent as PNG.
                    try { Antworten(ctx, 200, "image/png", RahmenBearbeitet(datei, was)); }
                    catch (Exception ex)
                    {
                        // If editing fails, the error is reported and the unedited bytes are still
                        // sent with status 200.
                        Fehler?.Invoke("Rahmen «" + name + "» liess sich nicht bearbeiten: " + ex.Message);
                        Antworten(ctx, 200, Bildtyp(datei), System.IO.File.ReadAllBytes(datei)); // ohne Umrechnung lieber als gar nichts
                    }
                    return;
                }
                Antworten(ctx, 200, Bildtyp(datei), System.IO.File.ReadAllBytes(datei));
                return;
            }
            if (pfad.StartsWith("/werbung", StringComparison.Ordinal))
            {
                // Example: /werbung/2.png gives index 2; a bare /werbung or a non-numeric name
                // fails to parse and falls back to index 0.
                var n = int.TryParse(System.IO.Path.GetFileNameWithoutExtension(pfad), System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : 0;
                // Out-of-range indexes, including negative ones such as /werbung/-1.jpg, give 404.
                var datei = n >= 0 && n < _werbebilder.Count ? _werbebilder[n] : null;
                if (datei is null || !System.IO.File.Exists(datei))
                {
                    Antworten(ctx, 404, "text/plain", Array.Empty<byte>());
                    return;
                }
                // Unlike Bildtyp, this mapping also covers SVG.
                var typ = System.IO.Path.GetExtension(datei).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    ".svg" => "image/svg+xml",
                    _ => "application/octet-stream",
                };
                Antworten(ctx, 200, typ, System.IO.File.ReadAllBytes(datei));
                return;
            }
            if (pfad == "/streckenkarte.png")
            {
                // stets die gerade gewählte Rennstrecke, in der verlangten Akzentfarbe gezeichnet
                var strecke = _daten().Strecke?.Strecke;
                // A missing track, or one without an outline, yields 404.
                if (strecke is null || !strecke.HatUmriss)
                {
                    Antworten(ctx, 404, "text/plain", Array.Empty<byte>());
                    return;
                }
                // Without akzent the default string is parsed; a value that is not exactly six hex
                // digits keeps the fixed fallback colour.
                var akzent = ctx.Request.QueryString["akzent"] ?? "E5231F";
                var signal = System.Drawing.Color.FromArgb(229, 35, 31);
                if (Regex.IsMatch(akzent, "^[0-9a-fA-F]{6}$"))
                    signal = System.Drawing.Color.FromArgb(Convert.ToInt32(akzent[..2], 16), Convert.ToInt32(akzent[2..4], 16), Convert.ToInt32(akzent[4..], 16));
                var schluessel = $"{strecke.Name}|{akzent}|{strecke.Hoehen.Count}"; // eine Streckenaktualisierung (neue Höhenliste) frischt das Bild auf
                byte[] karte;
                // Only one map is held, so a request with a different key replaces it and
                // alternating accent colours redraw each time. Drawing happens inside the lock, so
                // concurrent map requests wait for it.
                lock (_kartenSperre)
                {
                    if (_karteSchluessel != schluessel || _karte is null)
                    {
                        _karte = Sendezentrale.Regie.Streckenkarte.Png(strecke, 736, 524, signal);
                        _karteSchluessel = schluessel;
                    }
                    karte = _karte;
                }
                Antworten(ctx, 200, "image/png", karte);
                return;
            }
            if (pfad == "/daten.json")
            {
                // Serialised fresh from the current snapshot on each request.
                Antworten(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_daten().AlsJson()));
                return;
            }
            if (pfad.StartsWith("/overlay/", StringComparison.Ordinal))
            {
                // Example: /overlay/abc.html?modus=x gives code abc, because the query is not part
                // of AbsolutePath and the extension is dropped.
                var code = System.IO.Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(pfad.Substring("/overlay/".Length)));
                var d = _designFinden(code);
                if (d is null)
                {
                    Antworten(ctx, 404, "text/plain", Encoding.UTF8.GetBytes(Sprachen.Sprache.Z("Kein Overlay: {0}", code)));
                    return;
                }
                // A logo URL is passed only when the design enables its logo element and the file
                // exists; the file's extension is kept so the logo branch can serve it.
                var logoUrl = d.BausteinAn("logo") && d.LogoDatei.Length > 0 && System.IO.File.Exists(d.LogoDatei)
                    ? "/logo/" + Overlaydesign.Dateikennung(d.Name) + System.IO.Path.GetExtension(d.LogoDatei)
                    : null;
                // The page receives /daten.json as its data address and fetches the values from
                // it.
                Antworten(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Overlayhtml.Bauen(d, "/daten.json", logoUrl)));
                return;
            }
            if (pfad.StartsWith("/logo/", StringComparison.Ordinal))
            {
                // das Logo des Designs, so wie es hinterlegt ist
                var code = System.IO.Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(pfad.Substring("/logo/".Length)));
                // Unlike the overlay branch, this does not check whether the logo element is
                // enabled, only that the file exists.
                var d = _designFinden(code);
                if (d is null || !System.IO.File.Exists(d.LogoDatei))
                {
                    Antworten(ctx, 404, "text/plain", Array.Empty<byte>());
                    return;
                }
                var typ = System.IO.Path.GetExtension(d.LogoDatei).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    ".svg" => "image/svg+xml",
                    _ => "application/octet-stream",
                };
                Antworten(ctx, 200, typ, System.IO.File.ReadAllBytes(d.LogoDatei));
                return;
            }
            // Any path that matched no branch gets a translated 404 text.
            Antworten(ctx, 404, "text/plain", Encoding.UTF8.GetBytes(Sprachen.Sprache.Z("nicht gefunden")));
        }
        catch (Exception ex)
        {
            Fehler?.Invoke(ex.Message);
            // The 500 is sent without a body; if the response can no longer be changed, the
            // failure is ignored.
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { /* fertig */ }
        }
    }

    private static void Antworten(HttpListenerContext ctx, int status, string typ, byte[] inhalt)
    {
        // Content length is set before writing so the body is sent with a fixed length; disposing
        // the output stream ends the response, so ctx is not written to afterwards.
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = typ;
        ctx.Response.Headers["Cache-Control"] = "no-store"; // h-56: nichts zwischenspeichern
        ctx.Response.ContentLength64 = inhalt.Length;
        using var strom = ctx.Response.OutputStream;
        strom.Write(inhalt, 0, inhalt.Length);
    }

    // die Werbebilder, als «/werbung/0.jpg», «/werbung/1.png»… ausgeliefert
    private readonly object _kartenSperre = new();
    private IReadOnlyList<string> _werbebilder = Array.Empty<string>();

    public IReadOnlyList<string> Werbebilder
    {
        get => _werbebilder;
        // The setter copies the given sequence into a new list, so later changes to the caller's
        // list do not affect serving; null becomes an empty list.
        set => _werbebilder = value is null ? [] : [.. value];
    }

    /// <summary>Die Anschrift des Werbebilds i (nach der Reihe der hinterlegten Bilder); null, wenn es keines an der Stelle gibt.</summary>
    public string? WerbebildUrl(int i) => i >= 0 && i < _werbebilder.Count && System.IO.File.Exists(_werbebilder[i])
        ? "/werbung/" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + System.IO.Path.GetExtension(_werbebilder[i]).ToLowerInvariant()
        : null;
    /// <summary>
    /// Key of the held map: track name, accent string and height count; any change triggers a
    /// redraw.
    /// </summary>
    private string? _karteSchluessel;
    private byte[]? _karte;

    /// <summary>Ein weiterer Ordner der Rahmen (h-48) — von außen eingespielt; leer, wo es keinen gibt.</summary>
    public static Func<string?> EigenerRahmenordner { get; set; } = () => string.Empty;
}
