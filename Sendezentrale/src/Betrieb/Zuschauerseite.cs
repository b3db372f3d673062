using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>Die externen Ziele des Wochenplans: Ablage der Bilder, Texte für Discord, X und
/// Instagram und der Versand über einen Discord-Webhook.</summary>
public static class Externeziele
{
    public const string Discord = "Discord";
    public const string X = "X";
    public const string Instagram = "Instagram";

    /// <summary>Zeichen in einem X-Beitrag (280).</summary>
    public const int XHoechstlaenge = 280;
    /// <summary>Zeichen in einem Discord-Beitrag (2000).</summary>
    public const int DiscordHoechstlaenge = 2000;
    /// <summary>Versuche: der erste und bis zu drei mit Wartezeit.</summary>
    public const int Versuche = 4;

    // ------------------------------------------------------------------
    // Der Ordner, in den die Bilder für die Ziele abgelegt werden.
    // ------------------------------------------------------------------

    public static string Ordner(Einstellungen einstellungen)
    {
        // A configured folder wins, with environment variables expanded. Only an empty or blank
        // setting falls back to the user's pictures folder.
        string frei = Environment.ExpandEnvironmentVariables(einstellungen.ExterneAblage.Trim());
        if (frei.Length > 0) return frei;

        string bilder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // On systems without a known pictures folder, GetFolderPath returns an empty string, so a
        // "Pictures" folder under the user profile is used instead.
        if (bilder.Length == 0)
            bilder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
        return Path.Combine(bilder, "Sendezentrale");
    }

    /// <summary>Der Ordner eines Ziels.</summary>
    public static string Zielordner(Einstellungen einstellungen, string ziel) =>
        Path.Combine(Ordner(einstellungen), ziel);

    /// <summary>Zu welchen Zielen ein Bild gehört — nach dem Namen: <c>-beitrag</c> und
    /// <c>-story</c> sind Instagram, alles andere geht nach Discord und X.</summary>
    public static IReadOnlyList<string> ZieleFuer(string bildpfad)
    {
        // The name is compared without case, so "Plan-Story.png" also goes to Instagram.
        string stamm = Path.GetFileNameWithoutExtension(bildpfad).ToLowerInvariant();
        return stamm.EndsWith("-beitrag", StringComparison.Ordinal) || stamm.EndsWith("-story", StringComparison.Ordinal)
            ? new[] { Instagram }
            : new[] { Discord, X };
    }

    /// <summary>Legt die Bilder in die Ziel-Ordner. Gibt jede geschriebene Datei zurück.</summary>
    public static IReadOnlyList<string> Ablegen(IEnumerable<string> pngs, Einstellungen einstellungen)
    {
        var geschrieben = new List<string>();
        // Blank and missing paths are skipped without an error. A file that goes to two
        // destinations is copied twice and appears twice in the result.
        foreach (var png in pngs.Where(p => p.Trim().Length > 0 && File.Exists(p)))
        {
            foreach (var ziel in ZieleFuer(png))
            {
                var ordner = Zielordner(einstellungen, ziel);
                Directory.CreateDirectory(ordner);
                var datei = Path.Combine(ordner, Path.GetFileName(png));
                // Existing files with the same name are overwritten, so running this again
                // replaces last week's images.
                File.Copy(png, datei, true);
                geschrieben.Add(datei);
            }
        }
        return geschrieben;
    }

    public static IReadOnlyList<string> Ablegen(Wochenplanbilder bilder, Einstellungen einstellungen) =>
        Ablegen(bilder.Pfade, einstellungen);

    // ------------------------------------------------------------------
    // Der Text — aus dem Plan, der Woche und der Auftritt-Seite.
    // ------------------------------------------------------------------

    // Datumsformate für Zuschauerdeutsch und Zuschauerenglisch.
    private static readonly System.Globalization.CultureInfo Schweiz = System.Globalization.CultureInfo.GetCultureInfo("de-CH");
    private static readonly System.Globalization.CultureInfo Englisch = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    // Eine Zeile je Punkt der Woche: Tag, Zeit, gekürzter Titel, Marke (und Zusatz) in Klammern.
    internal static List<string> Zeilen(IReadOnlyList<Wochenplantag> tage, bool mitZusatz, int titelHoechstens = 60)
    {
        var zeilen = new List<string>();
        foreach (var tag in tage)
        {
            var kurz = Sprache.ZuschauerEnglisch ? tag.Datum.ToString("ddd M/d", Englisch)
                                                 : Wochenplanbild.Tagkurz(tag.Datum) + " " + tag.Datum.ToString("dd.MM.", Schweiz);
            foreach (var punkt in tag.Punkte)
            {
                var titel = Kuerzen(punkt.Titel, titelHoechstens);
                // Empty parts are left out, so there is never a stray " · " or an empty pair of
                // brackets.
                var marke = mitZusatz ? string.Join(" · ", new[] { punkt.Marke, punkt.Zusatz }.Where(s => s.Length > 0))
                                      : punkt.Marke;
                zeilen.Add($"{kurz} · {punkt.Zeit} · {titel}" + (marke.Length > 0 ? " (" + marke + ")" : string.Empty));
            }
        }
        return zeilen;
    }

    // Das Datum eines Tages in der Zuschauersprache.
    private static string Tagdatum(DateTime d) => Sprache.ZuschauerEnglisch
        ? d.ToString("MMM d", Englisch) : d.ToString("dd.MM.", Schweiz);

    // Der Name der Woche; auf Zuschauerenglisch etwa "Week May 26–31".
    private static string Wochenname(DateTime woche)
    {
        if (!Sprache.ZuschauerEnglisch) return Wochenplanbild.Wochenname(woche);
        var montag = Wochenplanbild.Montag(woche);
        var ende = montag.AddDays(6);
        // Within one month, the end shows only the day, as in "May 26–31". Across a month
        // boundary, both months are shown, as in "May 29–Jun 4".
        return montag.Month == ende.Month
            ? "Week " + montag.ToString("MMM d", Englisch) + "–" + ende.ToString("%d", Englisch)
            : "Week " + montag.ToString("MMM d", Englisch) + "–" + ende.ToString("MMM d", Englisch);
    }

    /// <summary>
    /// The result is never longer than hoechstens. One character is kept back for the ellipsis, and
    /// at least one character of text always remains. For example, a 70-character title with a
    /// limit of 60 keeps 59 characters plus "…". With a limit of 0 or 1, the result is one
    /// character plus "…", which is longer than the limit.
    /// </summary>
    private static string Kuerzen(string text, int hoechstens) =>
        text.Length <= hoechstens ? text : text.Substring(0, Math.Max(1, hoechstens - 1)).TrimEnd() + "…";

    private static List<string> Pausenzeilen(IReadOnlyList<Wochenplantag> tage) =>
        tage.Select(t => t.Pause).OfType<Pause>().Distinct().Select(p =>
            (p.Grund.Trim().Length > 0 ? p.Grund.Trim() + ": " : string.Empty) +
            (p.Einmalig ? Sprache.Z("Pause am {0}", Tagdatum(p.Von)) : Sprache.Z("Pause {0}–{1}", Tagdatum(p.Von), Tagdatum(p.Bis))) +
            " · " + Sprache.Z("zurück am {0}", Tagdatum(p.Rueckkehr))).ToList();

    // Die Adresse des Auftritts — die Webseite, sonst der Kanal.
    private static string Link(Auftritt auftritt) =>
        auftritt.Webseite.Trim().Length > 0 ? auftritt.Webseite.Trim() : auftritt.Kanal.Trim();

    /// <summary>Der Text zum Bild bei Discord. Mit Markdown: der Betreff fett, die Pausen eigene Zeilen.</summary>
    public static string TextDiscord(DateTime woche, IEnumerable<Streamtermin> termine, Auftritt auftritt,
        IEnumerable<Planevent>? events = null, IEnumerable<Pause>? pausen = null, IReadOnlyList<Serie>? serien = null)
    {
        var tage = Wochenplanbild.Tage(woche, termine, events, pausen, serien);
        var kopf = Sprache.Z("📅 **Streamplan · {0}**", Wochenname(woche));
        var zeilen = Zeilen(tage, true, 90).Select(z => "• " + z).ToList();
        if (zeilen.Count == 0) zeilen.Add(Sprache.Z("Diese Woche keine Streams."));
        zeilen.AddRange(Pausenzeilen(tage).Select(p => "⏸ " + p));

        var fuss = new List<string>();
        if (auftritt.Kanal.Trim().Length > 0) fuss.Add("👉 " + auftritt.Kanal.Trim());
        if (auftritt.Webseite.Trim().Length > 0) fuss.Add("🌐 " + auftritt.Webseite.Trim());

        return Zusammenbauen(kopf, zeilen, fuss, DiscordHoechstlaenge);
    }

    /// <summary>Der Text bei X — kurz, mit dem Link und den Hashtags des Auftritts.</summary>
    public static string TextX(DateTime woche, IEnumerable<Streamtermin> termine, Auftritt auftritt,
        IEnumerable<Planevent>? events = null, IEnumerable<Pause>? pausen = null, IReadOnlyList<Serie>? serien = null)
    {
        var tage = Wochenplanbild.Tage(woche, termine, events, pausen, serien);
        var wochenname = Wochenname(woche);
        // This removes the first word of the week name, so "Week May 26–31" becomes "May 26–31".
        // If there is no space, IndexOf returns -1 and the whole name is kept.
        var kopf = Sprache.Z("Streamplan {0}", wochenname[(wochenname.IndexOf(' ') + 1)..]);

        var link = Link(auftritt);
        var zeilen = Zeilen(tage, false, 32);
        if (zeilen.Count == 0) zeilen.Add(Sprache.Z("Diese Woche keine Streams."));
        // X gets at most one pause line, shortened to 60 characters.
        if (tage.Any(t => t.Pause != null))
        {
            var p = Pausenzeilen(tage).FirstOrDefault();
            if (p != null) zeilen.Add("⏸ " + Kuerzen(p, 60));
        }

        return HashtagsAnhaengen(
            Zusammenbauen(kopf, zeilen, link.Length > 0 ? new[] { link } : Array.Empty<string>(), XHoechstlaenge),
            auftritt, XHoechstlaenge);
    }

    /// <summary>Der Text bei Instagram — voller Plan, der Link darf auch erst am Ende stehen
    /// ("Link in der Bio").</summary>
    public static string TextInstagram(DateTime woche, IEnumerable<Streamtermin> termine, Auftritt auftritt,
        IEnumerable<Planevent>? events = null, IEnumerable<Pause>? pausen = null, IReadOnlyList<Serie>? serien = null)
    {
        var tage = Wochenplanbild.Tage(woche, termine, events, pausen, serien);
        var zeilen = new List<string>
        {
            Sprache.Z("📅 Streamplan · {0}", Wochenname(woche)),
            "",
        };
        var plan = Zeilen(tage, true, 80);
        zeilen.AddRange(plan.Count > 0 ? plan.Select(z => "▸ " + z) : new[] { Sprache.Z("Diese Woche keine Streams.") });
        zeilen.AddRange(Pausenzeilen(tage).Select(p => "⏸ " + p));
        zeilen.Add("");
        zeilen.Add(Sprache.Z("🔗 Link in der Bio"));
        if (auftritt.Hashtags.Count > 0)
        {
            zeilen.Add("");
            // At most the first 30 hashtags are added. Instagram has no length check here.
            zeilen.Add(string.Join(' ', auftritt.Hashtags.Take(30)));
        }
        return string.Join('\n', zeilen).Trim();
    }

    /// <summary>So viele Zeilen, wie in die Höchstlänge passen, der Rest als "+n weitere";
    /// passt keine, wird der Kopf vor dem Fuss gekürzt.</summary>
    private static string Zusammenbauen(string kopf, List<string> zeilen, IReadOnlyList<string> fuss, int hoechstens)
    {
        string Text(int anzahl)
        {
            var teile = new List<string> { kopf }.Concat(zeilen.Take(anzahl)).ToList();
            if (anzahl < zeilen.Count) teile.Add(Sprache.Z("+{0} weitere", zeilen.Count - anzahl));
            if (fuss.Count > 0) teile.AddRange(fuss);
            return string.Join('\n', teile);
        }
        // Lines are dropped from the end until the text fits. Each dropped line becomes a "+n
        // more" note, so the note's own length is included in the check. Because anzahl reaches
        // zero, the header and footer are tried on their own before any header shortening.
        for (int anzahl = zeilen.Count; anzahl >= 0; anzahl--)
        {
            var text = Text(anzahl);
            if (text.Length <= hoechstens) return text;
        }
        var nurFuss = string.Join('\n', fuss);
        // When even the header with zero lines is too long, the header is shortened to fit in
        // front of the footer. The 1 subtracted is the newline, and Kuerzen adds one ellipsis
        // character within its limit. If the footer alone is too long, the footer itself is cut.
        // For example, with a limit of 280 and a footer of 250 characters, the header is cut to 29
        // characters.
        return nurFuss.Length + 2 <= hoechstens ? Kuerzen(kopf, hoechstens - nurFuss.Length - 1) + "\n" + nurFuss
            : Kuerzen(nurFuss, hoechstens);
    }

    // Die Hashtags anhängen, solange sie noch in die Höchstlänge passen.
    private static string HashtagsAnhaengen(string text, Auftritt auftritt, int hoechstens)
    {
        var anhang = new StringBuilder();
        foreach (var tag in auftritt.Hashtags)
        {
            var zusatz = (anhang.Length == 0 ? "\n" : " ") + tag;
            // Hashtags are added in order. The loop stops at the first one that does not fit
            // instead of skipping it, so the tags that follow are never tried either. The first
            // tag starts a new line and later ones are joined by spaces.
            if (text.Length + anhang.Length + zusatz.Length > hoechstens) break;
            anhang.Append(zusatz);
        }
        return text + anhang;
    }

    // ------------------------------------------------------------------
    // Discord — Versand über einen Webhook.
    // ------------------------------------------------------------------

    /// <summary>Alle Ziele.</summary>
    public static IReadOnlyList<string> Alle { get; } = new[] { Discord, X, Instagram };

    public static bool IstWebhook(string url)
    {
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var adresse)) return false;
        if (adresse.Scheme != Uri.UriSchemeHttps) return false;
        if (adresse.Host.ToLowerInvariant() is not ("discord.com" or "discordapp.com" or "ptb.discord.com" or "canary.discord.com")) return false;
        // Empty path segments are dropped, so doubled or trailing slashes do not shift the
        // positions being checked.
        var teile = adresse.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var i = 0;
        if (teile.Length <= i || teile[i] != "api") return false;
        i++;
        // An optional API version segment such as "v10" is skipped. Without it, the next segment
        // must already be "webhooks".
        if (teile.Length > i && teile[i].Length > 1 && teile[i][0] == 'v' && teile[i][1..].All(char.IsDigit)) i++;
        if (teile.Length <= i || teile[i] != "webhooks") return false;
        i++;
        // Die Kennung aus Ziffern, dahinter das Token.
        return teile.Length == i + 2 && teile[i].All(char.IsDigit) && teile[i].Length >= 5 && teile[i + 1].Length >= 10;
    }

    // Der Inhalt einer Webhook-Nachricht: Text als payload_json, das Bild als Anhang.
    public static MultipartFormDataContent DiscordInhalt(string text, string bildpfad, string? absender = null)
    {
        var formular = new MultipartFormDataContent();
        var nutzinhalt = new Dictionary<string, object?>
        {
            // Keine Erwähnungen auslösen.
            ["content"] = text.Length <= DiscordHoechstlaenge ? text : text.Substring(0, DiscordHoechstlaenge - 1) + "…",
            ["allowed_mentions"] = new Dictionary<string, object?> { ["parse"] = Array.Empty<string>() },
        };
        var name = Absendername(absender!);
        if (name != null && name.Length > 0) nutzinhalt["username"] = name;
        if (bildpfad != null && bildpfad.Length > 0 && File.Exists(bildpfad))
            nutzinhalt["attachments"] = new[] { new Dictionary<string, object?> { ["id"] = 0, ["filename"] = Path.GetFileName(bildpfad) } };

        var nutzlast = new StringContent(JsonSerializer.Serialize(nutzinhalt), Encoding.UTF8, "application/json");
        formular.Add(nutzlast, "payload_json");
        if (bildpfad != null && bildpfad.Length > 0 && File.Exists(bildpfad))
        {
            var bild = new ByteArrayContent(File.ReadAllBytes(bildpfad));
            // The MIME type comes from the file extension only. Any extension that is not listed
            // is sent as PNG.
            bild.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(bildpfad).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/png",
            });
            formular.Add(bild, "files[0]", Path.GetFileName(bildpfad));
        }
        return formular;
    }

    public static async Task<Discordergebnis> DiscordSendenAsync(string webhookUrl, string text, string bildpfad,
        HttpClient? http = null, System.Threading.CancellationToken abbruch = default, string? absender = null)
    {
        if (!IstWebhook(webhookUrl)) return new(false, 0, Sprache.T("Das ist keine Discord-Webhook-Adresse (https://discord.com/api/webhooks/…)."));
        if (bildpfad != null && bildpfad.Length > 0 && !File.Exists(bildpfad)) return new(false, 0, Sprache.T("Das Bild fehlt: {0}", Path.GetFileName(bildpfad)));
        var client = http ?? StandardHttp;
        var adresse = webhookUrl.Trim();

        // A 429 response is the only status that leads to another attempt. Success, network
        // errors, cancellation and every other status return immediately. With four attempts, at
        // most three waits take place.
        for (int versuch = 1; versuch <= Versuche; versuch++)
        {
            HttpResponseMessage antwort;
            try
            {
                // A new request and a new form are built on each attempt, because a request
                // message cannot be sent twice. The form also reads the image file again each
                // time.
                using var anfrage = new HttpRequestMessage(HttpMethod.Post, adresse) { Content = DiscordInhalt(text, bildpfad!, absender) };
                antwort = await client.SendAsync(anfrage, abbruch);
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                return new(false, 0, Sprache.T("Abgebrochen."));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return new(false, 0, Sprache.T("Discord ist nicht erreichbar — Netz prüfen."));
            }
            using (antwort)
            {
                int status = (int)antwort.StatusCode;
                if (antwort.IsSuccessStatusCode) return new(true, status, Sprache.T("Discord: gepostet."));
                string koerper = await antwort.Content.ReadAsStringAsync(abbruch);
                if (antwort.StatusCode == System.Net.HttpStatusCode.TooManyRequests && versuch < Versuche)
                {
                    // Die Wartezeit, die Discord nennt, begrenzt auf 0,5 bis 30 Sekunden.
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(Wartezeit(koerper, antwort), 0.5, 30)), abbruch); }
                    catch (OperationCanceledException) { return new(false, 0, Sprache.T("Abgebrochen.")); }
                    continue;
                }
                return new(false, status, Fehlertext(antwort.StatusCode, koerper));
            }
        }
        // This is reached only after the last 429, because that attempt is not retried and falls
        // through to here instead of Fehlertext.
        return new(false, (int)System.Net.HttpStatusCode.TooManyRequests, Sprache.T("Discord bremst (zu viele Nachrichten) — später noch einmal."));
    }

    // Ersetzt "discord" im Absendernamen und kürzt ihn auf 80 Zeichen.
    public static string Absendername(string name)
    {
        // The match ignores case and changes only the letter i, so the length does not change
        // before the 80-character cut.
        var bereinigt = System.Text.RegularExpressions.Regex.Replace((name ?? string.Empty).Trim(), "discord", "d1scord",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return bereinigt.Length <= 80 ? bereinigt : bereinigt[..80];
    }

    internal static double Wartezeit(string koerper, HttpResponseMessage? antwort = null)
    {
        try
        {
            // A body that is not JSON, or that has no numeric retry_after, falls back to the
            // Retry-After header. Without that header, the fallback is 2 seconds.
            using var doc = JsonDocument.Parse(koerper);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("retry_after", out var wert) && wert.ValueKind == JsonValueKind.Number)
                return wert.GetDouble();
        }
        catch (JsonException) { }
        return antwort?.Headers.RetryAfter?.Delta?.TotalSeconds ?? 2.0;
    }

    internal static string Fehlertext(System.Net.HttpStatusCode status, string koerper)
    {
        string? grund = null;
        try
        {
            using var doc = JsonDocument.Parse(koerper);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var n)) grund = n.GetString();
        }
        catch (JsonException) { }
        string einzug = Sprache.T(status switch
        {
            System.Net.HttpStatusCode.NotFound => "Den Webhook gibt es nicht mehr — in Discord gelöscht? Neue Adresse unter ⚙ Externe Quellen eintragen.",
            System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "Discord lässt den Webhook nicht schreiben — Adresse neu kopieren.",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "Das Bild ist zu gross für Discord (höchstens 10 MB).",
            System.Net.HttpStatusCode.BadRequest => "Discord hat die Nachricht abgelehnt.",
            System.Net.HttpStatusCode.TooManyRequests => "Discord bremst (zu viele Nachrichten) — später noch einmal.",
            _ => (int)status >= 500 ? "Discord hat gerade Störungen — später noch einmal." : "Discord hat nicht angenommen.",
        });
        return Sprache.T("Discord {0}: {1}", (int)status, einzug) + (grund != null && grund.Length > 0 ? " (" + grund + ")" : string.Empty);
    }

    /// <summary>
    /// One shared client for all sends, so connections are reused. The 60-second timeout surfaces
    /// as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient StandardHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
}

/// <summary>Was in einen Bericht aufgenommen wird.</summary>
public sealed class Berichtswahl
{
    public bool Design { get; init; }
    public string Beschreibung { get; init; } = string.Empty;
    public bool Protokoll { get; init; } = true;
    public bool ObsProtokolle { get; init; } = true;
    public bool System { get; init; } = true;
    public bool Einstellungen { get; init; } = true;
}

public sealed record Berichtsquellen(string Protokollordner, string ObsProtokollordner, string Systemtext, string EinstellungenJson, string Designdatei);
