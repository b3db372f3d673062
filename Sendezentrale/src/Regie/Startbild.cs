using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sendezentrale.Streams;

namespace Sendezentrale.Regie;

/// <summary>
/// KI-Startbild: Gemini erzeugt ein Rohbild zum anstehenden Stream, danach werden Logo, Werbung
/// und Textzeilen daraufgesetzt.
/// </summary>
public static class Startbild
{
    private const string Grundadresse = "https://generativelanguage.googleapis.com/v1beta";
    public const string Standardmodell = "gemini-2.5-flash-image";

    // Schlussauftrag: kein Text, keine Logos; Platz für ein Textfeld unten und ein Logo oben links
    internal const string OhneTextUndLogo = " ABSOLUTELY NO text, NO letters, NO numbers, NO words, NO captions, NO logos, NO emblems, NO badges, NO watermark anywhere in the image — pure artwork only. Keep the lower third slightly calmer (a text panel goes along the bottom later) and leave the top-left corner uncluttered (a logo goes there); put the main subject in the upper two thirds.";

    /// <summary>
    /// The cast selects the three-parameter overload rather than calling itself.
    /// </summary>
    public static string Prompt(Streamtermin t, Streamstil? stil = null) => Prompt(t, stil, (Bildsprache?)null);

    /// <summary>
    /// A non-null MitFigur decides alone. Only when sprache or MitFigur is null does the stil
    /// «comic» setting choose the comic prompt.
    /// </summary>
    public static string Prompt(Streamtermin t, Streamstil? stil, Bildsprache? sprache)
        => sprache?.MitFigur ?? string.Equals(stil?.Bildstil, "comic", StringComparison.OrdinalIgnoreCase)
            ? ComicPrompt(t, stil ?? new Streamstil(), sprache)
            : PosterPrompt(t, stil, sprache);

    /// <summary>Der einstellbare Stilauftrag; ohne Eintrag die Vorgabe.</summary>
    private static string Rezept(Bildsprache? sprache, string vorgabe)
    {
        var eigen = (sprache?.Rezept ?? string.Empty).Trim();
        // Trailing periods are trimmed and exactly one is appended, so the prompt never ends in
        // "..".
        return eigen.Length > 0 ? eigen.TrimEnd('.') + "." : vorgabe;
    }

    internal static string PosterPrompt(Streamtermin t, Streamstil? stil, Bildsprache? sprache = null)
    {
        var (spiel, _, _) = Kern(t);
        return "Create a widescreen 16:9 background artwork for a livestream of the game \"" + spiel
               + "\" — capture the theme, mood and world of that game. Style: "
               + Rezept(sprache, "dark anthracite tones, signal red accents (#E5231F), steel grey highlights, cinematic lighting, dynamic composition, high contrast, clean modern esports poster style.")
               + Zusatz(stil)
               + (Kurz(t.Beschreibung) is { Length: > 0 } thema ? " Theme of the stream: " + thema + "." : string.Empty)
               + Streckenhinweis(t)
               + OhneTextUndLogo;
    }

    /// <summary>Streckenkulisse, wenn der Termin eine Rennstrecke nennt — die echte Strecke kommt getrennt als Streckenkarte ins Bild.</summary>
    internal static string Streckenhinweis(Streamtermin t)
        => t.HatStrecke
            ? " The race takes place at the circuit \"" + t.Strecke.Trim() + "\" — hint at that track's famous scenery, surroundings and atmosphere in the background. Do NOT draw any map, circuit outline, track layout, diagram, sign, flag with text or lettering of the track name — the program adds the real track map afterwards. Keep the top-right corner calm and empty."
            : string.Empty;

    internal static string ComicPrompt(Streamtermin t, Streamstil stil, Bildsprache? sprache = null)
    {
        var (spiel, titel, zeit) = Kern(t);
        // The reference image is described only if its file exists. Otherwise a generic figure is
        // requested, matching Anfragekoerper, which attaches nothing then.
        string figur = stil.Referenzbild.Trim().Length > 0 && File.Exists(stil.Referenzbild)
            ? "exactly the character from the attached reference image. Keep the face, hair, clothing and colours identical to the reference — but do NOT copy any lettering or logo from the reference"
            : "a charismatic cartoon gamer character with an expressive face (describe the mascot in the style's image instruction to make it yours)";
        return "Draw ONE comic panel in widescreen 16:9 format featuring "
               + figur
               + ", " + Rezept(sprache, "bold cartoon style with thick outlines and flat cel shading, dramatic comic lighting.")
               + $" Scene (the theme of the game \"{spiel}\"): "
               + Szene(spiel) + "." + Zusatz(stil)
               + (Kurz(t.Beschreibung) is { Length: > 0 } thema ? " Theme of the stream: " + thema + "." : string.Empty)
               + Streckenhinweis(t)
               + " No speech bubbles. ABSOLUTELY NO text, NO letters, NO numbers, NO words, NO captions, NO logos, NO emblems, NO badges, NO watermark anywhere in the image — pure artwork only. Keep the lower third slightly calmer (a text panel goes along the bottom later) and leave the top-left corner uncluttered (a logo goes there); put the main subject in the upper two thirds.";
    }

    internal static string Szene(string spiel)
    {
        // The first matching keyword wins, so the order matters. For example, "racing design" gets
        // the cockpit scene, not the livery scene.
        string s = spiel.ToLowerInvariant();
        if (s.Contains("mans") || s.Contains("iracing") || s.Contains("racing") || s.Contains("rennen") || s.Contains("gt3") || s.Contains("assetto") || s.Contains("forza"))
            return "he sits in a sim-racing cockpit gripping a steering wheel at full speed, teeth gritted, sweat drops flying, speed lines and blurred race cars behind him";
        if (s.Contains("hunt"))
            return "he sneaks through a foggy bayou at night holding a lantern and an old rifle, a monster silhouette looming between the trees";
        if (s.Contains("enshrouded") || s.Contains("fantasy") || s.Contains("valheim"))
            return "he stands on a cliff in a fantasy landscape with a glowing sword and a backpack, mist and ruins below, ready for adventure";
        if (s.Contains("flight") || s.Contains("msfs") || s.Contains("flug"))
            return "he sits in an airliner cockpit high above the clouds, sunglasses on, a steaming tea cup on the dashboard, hands on the yoke";
        if (s.Contains("paint") || s.Contains("livery") || s.Contains("design"))
            return "he paints a race car livery with a giant brush, paint splashes everywhere, the car gleaming in red and black";
        if (s.Contains("chat"))
            return "he sits at a gaming desk with a headset around his neck, waving cheerfully at the viewer, mugs and a pizza box on the desk";
        if (s.Contains("arc") || s.Contains("shooter") || s.Contains("raid"))
            return "he crouches behind cover in a sci-fi ruin with a futuristic rifle, sparks and dust flying, determined grin";
        return "he sits at a gaming desk with a headset on and a controller in hand, monitor glow on his face, ready for action in the game \"" + spiel + "\"";
    }

    private static string Zusatz(Streamstil? stil)
        => stil != null && stil.Bildanweisung.Trim().Length > 0 ? " " + stil.Bildanweisung.Trim().TrimEnd('.') + "." : string.Empty;

    /// <summary>
    /// Empty game and title values fall back to "sim racing" and "Livestream".
    /// </summary>
    private static (string spiel, string titel, string zeit) Kern(Streamtermin t)
        => (t.Spiel.Trim().Length > 0 ? t.Spiel.Trim() : "sim racing", t.Titel.Trim().Length > 0 ? t.Titel.Trim() : "Livestream", t.Beginn.ToString("dd.MM. HH:mm"));

    private static string Kurz(string beschreibung)
    {
        string text = Auftritt.OhneWebseitenzeile(beschreibung).Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Descriptions are cut to 300 characters to keep the prompt short.
        return text.Length <= 300 ? text : text[..300];
    }

    /// <summary>
    /// A single shared client is used. The three-minute timeout allows for slow image generation.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = System.TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Bild für den anstehenden Stream in <paramref name="ordner"/> erzeugen.
    /// Liefert den Pfad der Bilddatei oder wirft mit verständlicher Meldung.
    /// </summary>
    public static Task<string> ErzeugenAsync(string schluessel, string modell, Streamtermin t, string ordner, CancellationToken abbruch = default)
        => ErzeugenAsync(schluessel, modell, t, (Streamstil?)null, ordner, abbruch);

    /// <summary>Wie <see cref="ErzeugenAsync(string,string,Streamtermin,string,CancellationToken)"/>, mit dem Stil (Comic/Cartoon mit Referenzbild).</summary>
    public static Task<string> ErzeugenAsync(string schluessel, string modell, Streamtermin t, Streamstil? stil, string ordner, CancellationToken abbruch = default)
        => ErzeugenAsync(schluessel, modell, t, stil, ordner, null, null, abbruch);

    /// <summary>Wie <see cref="ErzeugenAsync(string,string,Streamtermin,Streamstil,string,CancellationToken)"/>, zusätzlich mit Logo und Werbung, die auf das Rohbild gesetzt werden.</summary>
    public static async Task<string> ErzeugenAsync(string schluessel, string modell, Streamtermin t, Streamstil? stil, string ordner, string? logo, string? werbung = null, CancellationToken abbruch = default, Bildsprache? sprache = null)
        => Zusammensetzen(await RohbildAsync(schluessel, modell, t, stil, ordner, abbruch, sprache), t, logo, werbung);

    /// <summary>Das Rohbild zu einem fertigen Thumbnail («thumbnail-…» → «roh-…» im selben Ordner); null, wenn keines da ist.</summary>
    public static string? RohbildZu(string thumbnail)
    {
        if (thumbnail.Trim().Length == 0) return null;
        string datei = Path.GetFileName(thumbnail);
        if (!datei.StartsWith("thumbnail-", StringComparison.Ordinal)) return null;
        // This maps "thumbnail-x.png" to "roh-x.png" in the same folder. It returns null if the
        // name has no such prefix or the raw file is absent.
        string roh = Path.Combine(Path.GetDirectoryName(thumbnail) ?? ".", "roh-" + datei["thumbnail-".Length..]);
        return File.Exists(roh) ? roh : null;
    }

    /// <summary>Logo, Werbung und Textzeilen auf ein Rohbild setzen — zum Nachstellen von Thumbnails ohne neue KI-Rechnung.</summary>
    public static string Zusammensetzen(string roh, Streamtermin t, string? logo, string? werbung, Rennstrecken? katalog = null)
    {
        var (oben, streckenzeile, websitezeile) = Thumbnailbild.Texte(t);
        string datei = Path.GetFileName(roh);
        // "roh-x.png" becomes "thumbnail-x.png". Any other name just gets the prefix, so the raw
        // file is never overwritten.
        string ziel = Path.Combine(Path.GetDirectoryName(roh) ?? ".",
            (datei.StartsWith("roh-", StringComparison.Ordinal) ? "thumbnail-" + datei[4..] : "thumbnail-" + datei));
        // The track is looked up only when the appointment names one. Without a catalogue the
        // standard one is used.
        var rennstrecke = t.HatStrecke ? (katalog ?? Rennstrecken.Standard).Finden(t.Strecke) : null;
        return Thumbnailbild.Komponieren(roh, logo, werbung, oben, streckenzeile, websitezeile, ziel, "#E5231F", rennstrecke);
    }

    /// <summary>Nur das Rohbild von Gemini holen und im Ordner ablegen, ohne Logo und Texte.</summary>
    public static async Task<string> RohbildAsync(string schluessel, string modell, Streamtermin t, Streamstil? stil, string ordner, CancellationToken abbruch = default, Bildsprache? sprache = null)
    {
        // This fails before any network call when no key is set.
        if (schluessel.Trim().Length == 0)
            throw new System.InvalidOperationException("Kein Gemini-Schlüssel hinterlegt (Einstellungen → KI).");
        // An empty model falls back to Standardmodell.
        string name = (modell.Trim().Length > 0 ? modell.Trim() : Standardmodell);
        using var anfrage = new System.Net.Http.HttpRequestMessage(HttpMethod.Post, Grundadresse + "/models/" + name + ":generateContent");
        // The key is sent as a header, so it never appears in the request address.
        anfrage.Headers.Add("x-goog-api-key", schluessel.Trim());
        // The reference image is left out only when sprache explicitly says no figure. A null
        // sprache still sends the stil's reference.
        anfrage.Content = new System.Net.Http.StringContent(Anfragekoerper(Prompt(t, stil, sprache), sprache?.MitFigur == false ? null : stil?.Referenzbild), Encoding.UTF8, "application/json");
        using var antwort = await Http.SendAsync(anfrage, abbruch);
        string inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        if (!antwort.IsSuccessStatusCode)
            throw new System.InvalidOperationException($"Gemini antwortet {(int)antwort.StatusCode}: {Fehlertext(inhalt)}");
        var bild = BildAusAntwort(inhalt)
            ?? throw new System.InvalidOperationException("Gemini hat kein Bild geliefert — Titel umformulieren oder anderes Modell wählen.");
        Directory.CreateDirectory(ordner);
        // The name combines the beginning, up to eight characters of the Kennung and the current
        // time, so repeated generations do not overwrite each other.
        string datei = Path.Combine(ordner, $"roh-{t.Beginn:yyyy-MM-dd_HHmm}-{t.Kennung[..System.Math.Min(8, t.Kennung.Length)]}-{System.DateTime.Now:HHmmss}.png");
        await File.WriteAllBytesAsync(datei, bild, abbruch);
        return datei;
    }

    internal static string Anfragekoerper(string prompt, string? referenzbild)
    {
        var teile = new List<object> { new { text = prompt } };
        // A reference image is attached only if its file exists. Otherwise the request carries the
        // text alone.
        if (referenzbild is { Length: > 0 } && File.Exists(referenzbild))
        {
            teile.Add(new { inline_data = new { mime_type = Bildtyp(referenzbild), data = Convert.ToBase64String(File.ReadAllBytes(referenzbild)) } });
        }
        // Both TEXT and IMAGE are requested, and the aspect ratio is fixed to 16:9 to match the
        // prompts.
        return JsonSerializer.Serialize(new
        {
            contents = new[] { new { parts = teile } },
            generationConfig = new { responseModalities = new[] { "TEXT", "IMAGE" }, imageConfig = new { aspectRatio = "16:9" } },
        });
    }

    /// <summary>
    /// Unknown extensions are sent as PNG.
    /// </summary>
    internal static string Bildtyp(string datei) => Path.GetExtension(datei).ToLowerInvariant() switch
    { ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif", _ => "image/png" };

    /// <summary>Erstes Bild aus einer Gemini-Antwort («inlineData» oder «inline_data»); null, wenn keines darin ist.</summary>
    internal static byte[]? BildAusAntwort(string json)
    {
        // This returns the first image in any candidate and ignores the rest. JSON that cannot be
        // parsed throws instead of returning null.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("candidates", out var kandidaten)) return null;
        foreach (var kandidat in kandidaten.EnumerateArray())
            if (kandidat.TryGetProperty("content", out var inhalt) && inhalt.TryGetProperty("parts", out var teile))
                foreach (var teil in teile.EnumerateArray())
                    if (teil.TryGetProperty("inlineData", out var innen) || teil.TryGetProperty("inline_data", out innen))
                        return Convert.FromBase64String(innen.GetProperty("data").GetString() ?? string.Empty);
        return null;
    }

    private static string Fehlertext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            if (doc.RootElement.TryGetProperty("error", out var fehler) && fehler.TryGetProperty("message", out var text))
                return text.GetString() ?? inhalt;
        }
        catch (JsonException) { }
        // If there is no readable error message, the raw body is used, cut to 300 characters.
        return inhalt.Length <= 300 ? inhalt : inhalt[..300];
    }
}
