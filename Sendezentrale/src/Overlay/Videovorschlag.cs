using Sendezentrale.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Liest den angelieferten Ordner und legt die Stile an, die darin liegen.
/// Die Dateinamen tragen die Bedeutung: «intro.mp4», «comic-intro.webm», «retro-pause.mp4» sind klar genug; für alles andere
/// bleibt die Sortierung von Hand — und diese Datei ist nichts als ein Sortiervorschlag.
/// </summary>
public static class Videovorschlag
{
    /// <summary>
    /// Lower-case with the dot, matched against a lower-cased Path.GetExtension, so ".MP4" counts
    /// too.
    /// </summary>
    static readonly string[] Videoendungen = { ".mp4", ".mov", ".mkv", ".webm" };
    static readonly string[] Bildendungen = { ".png", ".jpg", ".jpeg", ".webp" };

    /// <summary>Die Welten, die die Sendezentrale kennt — und wie der Stil darin aussieht, wenn noch keiner da ist.</summary>
    static readonly (string Kennung, string Name, string Bildstil, string Bildanweisung)[] Welten =
    {
        ("comic",   "Comic",   "comic",  ""),
        ("normal",  "Normal",  "poster", ""),
        ("retro",   "Retro",   "poster", ""),
        ("classic", "Classic", "poster", ""),
    };

    /// <summary>Die Kennungen der mitgelieferten Welten.</summary>
    static readonly string[] BekannteKennungen = Welten.Select(w => w.Kennung).ToArray();

    /// <summary>
    /// Woran erkannt wird, dass eine Datei zu einem Stil gehört — die mitgelieferten Kennungen und die eigenen,
    /// die längste zuerst.
    /// </summary>
    static string[] Kennungen(IEnumerable<string> eigene) => BekannteKennungen
        .Concat((eigene ?? Array.Empty<string>())
            .Select(k => (k ?? string.Empty).Trim().ToLowerInvariant())
            .Where(k => k.Length >= 3))
        .Distinct(StringComparer.Ordinal)
        .OrderByDescending(k => k.Length)       // «retro» erst recht behandeln, wenn es «comic-retro» gibt — der längste zuerst
        .ToArray();

    /// <summary>Liest alle Videos und Bilder, die in <paramref name="ordner"/> liegen.</summary>
    public static IReadOnlyList<Videofund> Lesen(string ordner, IEnumerable<string> stilkennungen = null)
    {
        var basis = (ordner ?? string.Empty).Trim();
        if (basis.Length == 0 || !Directory.Exists(basis)) return Array.Empty<Videofund>();

        // Built once per scan and not once per file, since every Deuten call would otherwise
        // rebuild and re-sort the list.
        var kennungen = Kennungen(stilkennungen);
        var ausbeute = new List<Videofund>();
        foreach (var datei in Dateien(basis))
        {
            // Relative paths keep the subfolder, e.g. "retro/pause.mp4", so the fund still
            // resolves when the folder is moved as a whole.
            var relativ = Path.GetRelativePath(basis, datei);
            var (rolle, kennung) = Deuten(relativ, kennungen);
            // Files whose names carry no role keyword are dropped silently; they never reach the
            // proposal.
            if (rolle == Videorolle.Unbekannt) continue;
            ausbeute.Add(new Videofund(relativ, rolle, kennung));
        }
        return ausbeute;
    }

    /// <summary>Alle Dateien des Ordners — auch die in seinen Unterordnern, eine Ebene tief.</summary>
    static IEnumerable<string> Dateien(string ordner)
    {
        // A folder that vanishes or fails during listing yields no files rather than an exception;
        // each subfolder fails on its own without hiding the rest.
        try
        {
            var alle = Directory.EnumerateFiles(ordner)
                .Concat(Directory.EnumerateDirectories(ordner).SelectMany(u =>
                {
                    try { return Directory.EnumerateFiles(u); }
                    catch (IOException) { return Array.Empty<string>(); }
                }));
            // The filter runs lazily, so IO errors while enumerating can surface at the caller,
            // outside this try.
            return alle.Where(d =>
            {
                var endung = Path.GetExtension(d).ToLowerInvariant();
                return Videoendungen.Contains(endung) || Bildendungen.Contains(endung);
            });
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Deutet einen Dateinamen: Rolle und Kennung. Die Schlüsselwörter gelten ohne Ansehen der Schrift —
    /// «Intro», «INTRO» und «comic-intro» deuten dasselbe.
    /// </summary>
    public static (Videorolle Rolle, string Kennung) Deuten(string dateiname) => Deuten(dateiname, null);

    public static (Videorolle Rolle, string Kennung) Deuten(string dateiname, IEnumerable<string> stilkennungen)
    {
        var name = (dateiname ?? string.Empty).ToLowerInvariant();
        if (name.Length == 0) return (Videorolle.Unbekannt, string.Empty);

        // The name is already lower-cased, so ".PNG" matches the lower-case list.
        var istBild = Bildendungen.Contains(Path.GetExtension(name));
        var schlussbild = name.Contains("schlussbild", StringComparison.Ordinal)
                          || name.Contains("endbild", StringComparison.Ordinal)
                          || name.Contains("standbild", StringComparison.Ordinal);
        // The longest identifier wins because Kennungen sorts by length: "comic-retro-intro.mp4"
        // gives "comic-retro", not "retro".
        var kennung = Kennungen(stilkennungen).FirstOrDefault(k => name.Contains(k, StringComparison.Ordinal)) ?? string.Empty;

        // Outro is checked before intro, so a name holding both words counts as outro; "pause"
        // only counts when neither appears.
        var rolle =
            name.Contains("outro", StringComparison.Ordinal) || name.Contains("_ende", StringComparison.Ordinal)
                ? (schlussbild || istBild ? Videorolle.OutroSchlussbild : Videorolle.Outro)
            : name.Contains("intro", StringComparison.Ordinal) || name.Contains("_start", StringComparison.Ordinal)
                ? (schlussbild || istBild ? Videorolle.IntroSchlussbild : Videorolle.Intro)
            : name.Contains("pause", StringComparison.Ordinal)
                ? (istBild ? Videorolle.Unbekannt : Videorolle.Pause)   // ein Pausenbild gibt es nicht — das Pausenvideo schon
            : Videorolle.Unbekannt;

        // A style identifier without a role is not reported, so the two always go together.
        return (rolle, rolle == Videorolle.Unbekannt ? string.Empty : kennung);
    }

    /// <summary>
    /// Was der Ordner für die vorhandenen Stile hergibt: die ergänzten Stile — und ein Satz je Datei.
    /// Die vorhandenen bleiben unangetastet; je Feld gewinnt die Datei mit der Quellenkennung, gleich danach die ohne Kennung nach Rolle.
    /// </summary>
    public static (IReadOnlyList<Stil> Stile, IReadOnlyList<string> Bericht) Vorschlagen(IReadOnlyList<Videofund> funde, IReadOnlyList<Stil> vorhanden)
    {
        var bericht = new List<string>();
        // Works on copies, so the caller's styles stay untouched until it takes the result.
        var stile = vorhanden.Select(s => s.Kopie()).ToList();
        // Case-insensitive deduplication: "Retro" and "retro" from different files yield one
        // style.
        var kennungen = funde.Select(f => f.Kennung).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var k in kennungen)
        {
            // A style already bound to this identifier needs nothing; its fields are filled in the
            // second loop.
            if (stile.Any(s => string.Equals(s.Quellenkennung, k, StringComparison.OrdinalIgnoreCase))) continue;

            // A — ein vorhandener Stil mit demselben Namen bekommt die Kennung; was er schon als Quelle hatte, bleibt
            var gleicher = stile.FirstOrDefault(s => string.Equals(s.Name.Trim(), k, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(s.Name.Trim(), Stilname(k), StringComparison.OrdinalIgnoreCase));
            if (gleicher is not null)
            {
                // Only a style without videos gets its identifier replaced; otherwise the files
                // stay unassigned and the report says so.
                if (!gleicher.HatVideos)   // Nutzerhoheit: einen Stil mit eigenen Videos nicht unter den Füßen wegziehen
                {
                    var alt = gleicher.Quellenkennung.Trim();
                    gleicher.Quellenkennung = k;
                    bericht.Add(Sprachen.Sprache.T("«{0}»: Kennung «{1}» gesetzt{2} — die Dateien tragen sie im Namen.", gleicher.Name, k,
                        alt.Length > 0 ? Sprachen.Sprache.T(" (vorher «{0}»)", alt) : string.Empty));
                }
                else
                {
                    bericht.Add(Sprachen.Sprache.T("⚠ «{0}» hat schon eigene Videos unter der Kennung «{1}» — die Dateien mit «{2}» im Namen bleiben liegen.",
                        gleicher.Name, gleicher.Quellenkennung, k));
                }
                continue;
            }

            // For an unknown identifier this gives the default tuple with null strings, hence the
            // fallbacks to "poster" and an empty instruction below.
            var (_, name, bildstil, anweisung) = Welten.FirstOrDefault(w => string.Equals(w.Kennung, k, StringComparison.OrdinalIgnoreCase));
            stile.Add(new Stil
            {
                Name = Stilname(k),
                Quellenkennung = k,
                Bildstil = bildstil is { Length: > 0 } ? bildstil : "poster",
                Bildanweisung = anweisung ?? string.Empty,
            });
            bericht.Add(Sprachen.Sprache.T("Neuer Stil «{0}» — im Ordner liegen Dateien mit «{1}» im Namen.", Stilname(k), k));
        }

        foreach (var stil in stile)
        {
            var k = stil.Quellenkennung.Trim();
            var eigene = funde.Where(f => k.Length > 0 && string.Equals(f.Kennung, k, StringComparison.OrdinalIgnoreCase)).ToList();
            // Files without an identifier serve every style as fallback, so one "intro.mp4" can
            // fill the intro of several styles.
            var neutrale = funde.Where(f => f.Kennung.Length == 0).ToList();

            // Setzt den Dateinamen eines Feldes auf den zur Rolle gefundenen — nur in ein leeres Feld (Nutzerhoheit).
            void Satz(Func<string> lesen, Action<string> schreiben, Videorolle rolle, string was)
            {
                // Fields the user already filled are never overwritten; only empty ones take a
                // proposal.
                if (lesen().Trim().Length > 0) return;   // etwas steht schon drin — anrühren nicht
                // A file with the style's own identifier beats a neutral one of the same role;
                // among equals the folder order decides.
                var fund = eigene.FirstOrDefault(f => f.Rolle == rolle) ?? neutrale.FirstOrDefault(f => f.Rolle == rolle);
                if (fund is null) return;
                schreiben(fund.Datei);
                bericht.Add($"{stil.Name} · {Sprachen.Sprache.T(was)}: {fund.Datei}");
            }

            Satz(() => stil.Startvideo, v => stil.Startvideo = v, Videorolle.Intro, "Intro");
            Satz(() => stil.Startschlussbild, v => stil.Startschlussbild = v, Videorolle.IntroSchlussbild, "Intro-Schlussbild");
            Satz(() => stil.Pausenvideo, v => stil.Pausenvideo = v, Videorolle.Pause, "Pause");
            Satz(() => stil.Endvideo, v => stil.Endvideo = v, Videorolle.Outro, "Outro");
            Satz(() => stil.Endschlussbild, v => stil.Endschlussbild = v, Videorolle.OutroSchlussbild, "Outro-Schlussbild");
        }

        return (stile, bericht);
    }

    /// <summary>
    /// A known world gives its fixed name ("classic" → "Classic"); otherwise only the first letter
    /// is raised, e.g. "neon" → "Neon".
    /// </summary>
    static string Stilname(string kennung)
        => Welten.FirstOrDefault(w => string.Equals(w.Kennung, kennung, StringComparison.OrdinalIgnoreCase)).Name
           ?? Gross(kennung);

    static string Gross(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
