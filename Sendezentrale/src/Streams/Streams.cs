using System.Text.RegularExpressions;

namespace Sendezentrale.Streams;

/// <summary>
/// Der Auftritt — Kanal, Webseite, Slogan, Schlagwoerter. Aus den bestehenden Einstellungen gelesen.
/// Was nicht gesetzt ist, bleibt weg; nichts wird erfunden.
/// </summary>
public sealed record Auftritt(string Kanal, string Webseite, string Slogan,
    IReadOnlyList<string> Schlagwoerter)
{
    /// <summary>
    /// This is the appearance with nothing set: no channel, no website, no keywords, so no
    /// invitation line or hashtags follow.
    /// </summary>
    public static readonly Auftritt Leer = new(string.Empty, string.Empty, string.Empty, []);

    /// <summary>Die feste Einladungszeile vor der Webseite: «Ihr wollt mehr? Dann kommt vorbei $webseite».</summary>
    public const string Einladung = "Ihr wollt mehr? Dann kommt vorbei ";

    /// <summary>
    /// Die Einladungszeile mit der Webseite — ohne Webseite leer.
    /// </summary>
    public string Webseitenzeile => Webseite.Length > 0
        ? Einladung + Webseite
        : string.Empty;

    /// <summary>
    /// Beschreibung mit angehängter Einladungszeile — unverändert, wenn keine Webseite gesetzt ist oder die
    /// Adresse schon im Text steht.
    /// </summary>
    public string MitWebseitenzeile(string beschreibung)
    {
        // A null description is treated as empty. The result is always trimmed, even when nothing
        // is appended.
        var text = (beschreibung ?? string.Empty).Trim();
        if (Webseite.Length == 0) return text;
        // schon drin: dieselbe Adresse steht bereits im Text — dann nichts anhängen.
        if (text.Contains(Webseite, StringComparison.OrdinalIgnoreCase)
            || text.Contains(Host(Webseite), StringComparison.OrdinalIgnoreCase))
            return text;
        // For a blank description the invitation line stands alone, without leading blank lines.
        return text.Length > 0 ? text + "\n\n" + Webseitenzeile : Webseitenzeile;
    }

    /// <summary>
    /// Beschreibung ohne unsere Einladungszeile — die wird neu gebaut, nicht doppelt aufgehaeuft.
    /// </summary>
    public static string OhneWebseitenzeile(string? text)
    {
        // This drops every line that starts with the invitation, ignoring case and leading spaces.
        // Passing the result to MitWebseitenzeile therefore yields the line once, however often it
        // was added before.
        var zeilen = (text ?? string.Empty).Split('\n')
            .Where(z => !z.TrimStart().StartsWith(Einladung, StringComparison.OrdinalIgnoreCase));
        return string.Join('\n', zeilen).Trim();
    }

    /// <summary>Die Schlagwoerter als Hashtags — ohne Rest-Zeichen, ohne doppelte, nur Inhalt.</summary>
    public IReadOnlyList<string> Hashtags => Schlagwoerter
        .Select(s => "#" + Regex.Replace(s, @"[^\p{L}\p{N}]", ""))
        .Where(h => h.Length > 1)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Aus den Einstellungen — der Kanal als Adresse, sonst der Benutzername als Twitch-Adresse.</summary>
    public static Auftritt Aus(Settings.Einstellungen e)
    {
        var kanal = e.KanalAdresse.Trim();
        if (kanal.Length == 0 && e.TwitchBenutzer.Trim().Length > 0)
            kanal = "https://www.twitch.tv/" + e.TwitchBenutzer.Trim();
        // Trailing slashes are trimmed from the web address, so the "already in the text" check
        // also matches a mention written without the slash. Keywords split on commas or
        // semicolons, and empty pieces are dropped.
        return new Auftritt(kanal, e.WebAdresse.Trim().TrimEnd('/'), e.Slogan.Trim(),
            e.Schlagwoerter.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>Der Rechnername aus einer Adresse (ohne Schema und Weg).</summary>
    internal static string Host(string adresse)
    {
        var a = adresse.Trim();
        var p = a.IndexOf("://", StringComparison.Ordinal);
        if (p >= 0) a = a[(p + 3)..];
        var schraeg = a.IndexOf('/');
        if (schraeg >= 0) a = a[..schraeg];
        // This falls back to the whole input when nothing is left. That keeps the Contains check
        // in MitWebseitenzeile from searching for an empty string, which would match any text.
        return a.Length > 0 ? a : adresse;
    }
}

/// <summary>
/// Eine Bildsprache: ein Stilrezept mit Kennung und Anzeigename. Die eingebauten stehen in
/// <see cref="Bildsprachen"/>; eigene lassen sich daneben anlegen.
/// </summary>
public sealed class Bildsprache
{
    /// <summary>Die Kennung der Bildsprache.</summary>
    public string Kennung { get; set; } = string.Empty;

    /// <summary>Der Anzeigename.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Das Rezept — die Stilbeschreibung für das Bild.</summary>
    public string Rezept { get; set; } = string.Empty;

    /// <summary>Trägt die Figur aus dem Vorlagebild? (Comic-Stil)</summary>
    public bool MitFigur { get; set; }

    /// <summary>
    /// This is a shallow copy. All members are strings or a bool, so changing the copy leaves the
    /// original untouched.
    /// </summary>
    public Bildsprache Kopie() => (Bildsprache)MemberwiseClone();

    /// <summary>
    /// An unnamed style shows its id instead of an empty entry.
    /// </summary>
    public override string ToString() => Name.Trim().Length > 0 ? Name : Kennung;
}

/// <summary>Die eingebauten Bildsprachen.</summary>
public static class Bildsprachen
{
    public const string PosterRezept = "dark anthracite tones, signal red accents (#E5231F), steel grey highlights, "
        + "cinematic lighting, dynamic composition, high contrast, clean modern esports poster style.";

    /// <summary>Der Comic-Stil.</summary>
    public const string ComicRezept = "bold cartoon style with thick outlines and flat cel shading, dramatic comic lighting.";

    /// <summary>Die Foto-Bildsprache — eine echte, fotografierte Szene.</summary>
    public const string FotoRezept = "photorealistic cinematic still, full-frame camera look, natural light, "
        + "film-like colour grading, shallow depth of field where it fits, fine detail, no illustration or 3D-render look.";

    public const string MalereiRezept = "painted concept art, visible brushwork, layered atmospheric depth, "
        + "soft edges, muted painterly palette, dramatic light shafts.";

    public const string NeonRezept = "neon-lit night scene, magenta and cyan light, wet reflective surfaces, "
        + "deep blacks, strong bokeh, cinematic haze, 1980s arcade glow.";

    /// <summary>Die eingebauten Bildsprachen — jedes Mal eine frische Liste.</summary>
    public static List<Bildsprache> Vorgaben() =>
    [
        new Bildsprache { Kennung = "poster", Name = "Poster (dunkel, rote Akzente)", Rezept = PosterRezept, MitFigur = false },
        new Bildsprache { Kennung = "comic", Name = "Comic-Panel (Figur aus dem Vorlagebild)", Rezept = ComicRezept, MitFigur = true },
        new Bildsprache { Kennung = "foto", Name = "Foto (kinoreif, echte Szene)", Rezept = FotoRezept, MitFigur = false },
        new Bildsprache { Kennung = "malerei", Name = "Malerei (Konzeptkunst, Pinselstrich)", Rezept = MalereiRezept, MitFigur = false },
        new Bildsprache { Kennung = "neon", Name = "Neon (Nacht, nasse Strassen)", Rezept = NeonRezept, MitFigur = false },
    ];

    /// <summary>Ob die Kennung eine eingebaute Bildsprache ist.</summary>
    public static bool IstEingebaut(string kennung) =>
        Vorgaben().Any(b => string.Equals(b.Kennung, (kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Bildsprache zur Kennung — ist die Kennung unbekannt, die erste der Liste.</summary>
    public static Bildsprache Finden(IEnumerable<Bildsprache>? sprachen, string kennung)
    {
        // Ergaenzen never returns an empty list, so alle[0] always exists. An unknown id yields
        // the caller's first valid entry, or the poster style when none is valid.
        var alle = Ergaenzen(sprachen?.ToList());
        return alle.FirstOrDefault(b => string.Equals(b.Kennung.Trim(), (kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) ?? alle[0];
    }

    /// <summary>Die Liste mit den eingebauten Vorgaben — ergaenzt, was fehlt; eine leere Liste wird die Vorgaben.</summary>
    public static List<Bildsprache> Ergaenzen(List<Bildsprache>? sprachen)
    {
        // Entries with a blank id are dropped here and never reach lookups. If none remain, the
        // fresh defaults are returned.
        var aktuell = (sprachen ?? []).Where(b => b.Kennung.Trim().Length > 0).ToList();
        if (aktuell.Count == 0) return Vorgaben();
        // Missing built-ins are appended after the caller's entries, so the user's order stays
        // first. A custom entry that reuses a built-in id takes its place.
        foreach (var vorgabe in Vorgaben())
            if (!aktuell.Any(b => string.Equals(b.Kennung.Trim(), vorgabe.Kennung, StringComparison.OrdinalIgnoreCase)))
                aktuell.Add(vorgabe);
        return aktuell;
    }

    /// <summary>Eine noch unbenutzte Kennung — Stamm + laufende Zahl.</summary>
    public static string FreieKennung(IEnumerable<Bildsprache> sprachen, string stamm = "eigen")
    {
        var alle = sprachen.ToList();
        // The counter starts at 1 and increments before use, so the sequence runs "eigen",
        // "eigen2", "eigen3". Ids are compared trimmed and case-insensitively against the stem as
        // given.
        var n = 1;
        var kennung = stamm;
        while (alle.Any(b => string.Equals(b.Kennung.Trim(), kennung, StringComparison.OrdinalIgnoreCase)))
            kennung = stamm + (++n);
        return kennung;
    }
}
