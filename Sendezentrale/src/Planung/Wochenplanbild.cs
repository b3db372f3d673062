using System.Globalization;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Der Wochenplan als Bilddatei für den Social-Media-Beitrag: einmal als
/// Beitrag im Hochformat, einmal als Story im Hochformat, einmal breit im
/// Querformat. Der Plan wird als HTML-Seite gesetzt und von Edge abgelichtet.
/// </summary>
/// <remarks>
/// Die Tage und die Punkte kommen nicht aus dem Editor, sondern direkt aus
/// den öffentlichen Streamterminen, den Events und den Pausen der Woche: Was
/// an einem Tag eingetragen ist, ist auf dem Bild.
/// </remarks>
public static class Wochenplanbild
{
    private static readonly CultureInfo Schweiz = CultureInfo.GetCultureInfo("de-CH");

    /// <summary>
    /// Der Akzent, wenn keiner angegeben oder der angegebene ungültig ist.
    /// </summary>
    public const string Vorgabeakzent = "#8B7CF6";

    private static readonly string[] Kurztage = ["MO", "DI", "MI", "DO", "FR", "SA", "SO"];

    /// <summary>
    /// Der Wochentag als Kürzel – auf Englisch, wenn die Zuschauersprache es ist.
    /// </summary>
    private static string Kurztag(DateTime tag)
    {
        if (!Sprache.ZuschauerEnglisch)
            return Kurztage[(((int)tag.DayOfWeek) + 6) % 7];

        // The English abbreviation comes from the viewer culture and is upper-cased so both
        // languages look alike on the image.
        return Sprache.ZKultur.DateTimeFormat
            .GetAbbreviatedDayName(tag.DayOfWeek).ToUpperInvariant();
    }

    /// <summary>
    /// Das Tageskürzel: nur der Anfang gross.
    /// </summary>
    public static string Tagkurz(DateTime tag)
    {
        string kurz = Kurztag(tag);
        // Assumes at least two characters; a one-character abbreviation would give an empty slice,
        // and an empty one would throw at index 0.
        return kurz[0] + kurz[1..].ToLowerInvariant();
    }

    /// <summary>Das Datum des Tages: «07.06.» im Deutschen, «Jun 7» im Englischen.</summary>
    private static string Tagdatum(DateTime tag)
        => Sprache.ZuschauerEnglisch
            ? tag.ToString("MMM d", Sprache.ZKultur)
            : tag.ToString("dd.MM.", Schweiz);

    /// <summary>Breite × Höhe je Format.</summary>
    public static (int Breite, int Hoehe) Masse(Wochenplanformat format) => format switch
    {
        Wochenplanformat.Beitrag => (1080, 1350),
        Wochenplanformat.Story => (1080, 1920),
        _ => (1920, 1080),
    };

    /// <summary>Der Montag der Woche, in der das Datum liegt.</summary>
    public static DateTime Montag(DateTime tag)
    {
        DateTime d = tag.Date;
        // Maps DayOfWeek (Sunday = 0) to days since Monday: Sunday 0 becomes 6, Monday 1 becomes
        // 0, so a Sunday belongs to the week that began six days before.
        int vorTag = ((int)d.DayOfWeek + 6) % 7;
        return d.AddDays(-vorTag);
    }

    /// <summary>
    /// Der Name der Woche – «Woche» mit dem Zeitraum von Montag bis Sonntag.
    /// </summary>
    public static string Wochenname(DateTime woche)
        => Sprache.Z("Woche {0}", Wochenzeitraum(woche));

    /// <summary>Der Zeitraum: «28.07.–03.08.» oder «02.–08.06.».</summary>
    public static string Wochenzeitraum(DateTime woche)
    {
        DateTime mo = Montag(woche);
        DateTime so = mo.AddDays(6);

        if (Sprache.ZuschauerEnglisch)
        {
            System.Globalization.CultureInfo lokal = Sprache.ZKultur;

            // Within one month the end drops its month: "Jun 2–8"; across months both sides keep
            // it: "Jul 28–Aug 3". The "%d" makes a lone "d" a custom day pattern instead of the
            // short-date standard format.
            return mo.Month != so.Month
                ? mo.ToString("MMM d", lokal) + "–" + so.ToString("MMM d", lokal)
                : mo.ToString("MMM d", lokal) + "–" + so.ToString("%d", lokal);
        }

        // German form: "02.–08.06." inside one month, "28.07.–03.08." across a month boundary.
        return mo.Month != so.Month
            ? mo.ToString("dd.MM.", Schweiz) + "–" + so.ToString("dd.MM.", Schweiz)
            : mo.ToString("dd.", Schweiz) + "–" + so.ToString("dd.MM.", Schweiz);
    }

    /// <summary>Der Dateiname, unter dem der Wochenplan gespeichert wird.</summary>
    public static string Dateiname(DateTime woche, Wochenplanformat format)
        => $"wochenplan-{Montag(woche).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}-{format.ToString().ToLowerInvariant()}.png";

    /// <summary>
    /// Der Name im Kopf – der letzte Teil der Kanaladresse, sonst die Webseite,
    /// sonst «Streamplan».
    /// </summary>
    public static string Kanalname(Auftritt auftritt)
    {
        // The trailing slash is removed before splitting so "…/@name/" still yields "name" as the
        // last part.
        string kanal = auftritt.Kanal.Trim().TrimEnd('/');
        if (kanal.Length > 0)
        {
            // The scheme is stripped first so the host does not count as a path part. More than
            // one part is required, so a bare host such as "example.com" falls through to the web
            // site instead of becoming the name.
            string[] teile = Regex.Replace(kanal, "^[a-z]+://", string.Empty, RegexOptions.IgnoreCase)
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length > 1)
                return teile[^1].TrimStart('@');
        }

        return auftritt.Webseite.Trim().Length > 0
            ? Kurzadresse(auftritt.Webseite)
            : Sprache.Z("Streamplan");
    }

    /// <summary>Die Adresse ohne <c>https://</c>, <c>www.</c> und den Schrägstrich am Ende.</summary>
    public static string Kurzadresse(string adresse)
    {
        string roh = Regex.Replace(adresse.Trim(), "^[a-z]+://", string.Empty, RegexOptions.IgnoreCase);
        if (roh.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            roh = roh[4..];

        return roh.TrimEnd('/');
    }

    /// <summary>
    /// Die sieben Tage der Woche mit ihren Punkten – den öffentlichen, nicht
    /// abgesagten Streamterminen und den Zeitfenstern der Events – und der
    /// Pause, die den Tag umfasst.
    /// </summary>
    public static IReadOnlyList<Wochenplantag> Tage(DateTime woche, IEnumerable<Streamtermin> termine,
        IEnumerable<Planevent> events, IEnumerable<Pause> pausen,
        System.Collections.Generic.IReadOnlyList<Serie>? serien = null)
    {
        DateTime mo = Montag(woche);
        DateTime ende = mo.AddDays(7);

        // The week is the half-open range from Monday 00:00 up to, but not including, next Monday
        // 00:00, so a stream starting exactly at midnight on the following Monday is not shown.
        var wochentermine = termine
            .Where(t => !t.Abgesagt && t.Oeffentlich && t.Beginn >= mo && t.Beginn < ende)
            .ToList();
        // Ordinal comparison: IDs match only when they are identical, byte for byte, in case too.
        var kennungen = wochentermine.Select(t => t.Kennung).ToHashSet(StringComparer.Ordinal);
        var pausenliste = (pausen ?? Array.Empty<Pause>()).ToList();
        var punkte = wochentermine.Select(t => Punkt(t, serien)).ToList();

        foreach (Planevent e in events ?? Array.Empty<Planevent>())
        {
            foreach (Zeitfenster fenster in e.Fenster)
            {
                // Skips windows that lie completely outside the week; windows that overlap it only
                // partly are clipped by the day loop below.
                if (fenster.LetzterTag < mo || fenster.ErsterTag >= ende)
                    continue;

                // Ein Stream-Fenster, dessen Termin schon in der Woche steht, erscheint nicht doppelt
                if (fenster.Stream && fenster.TerminKennung.Length > 0 && kennungen.Contains(fenster.TerminKennung))
                    continue;

                // Empty location, hall or stand parts drop out, so no stray " · " separators
                // appear.
                string ort = string.Join(" · ", new[]
                    {
                        e.Ort,
                        e.Halle.Length > 0 ? Sprache.Z("Halle {0}", e.Halle.Trim()) : "",
                        e.Stand.Length > 0 ? Sprache.Z("Stand {0}", e.Stand.Trim()) : "",
                    }
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0));
                string zusatz = string.Join(" · ", new[] { fenster.Bezeichnung.Trim(), ort }.Where(s => s.Length > 0));
                string titel = e.Titel.Trim().Length > 0 ? e.Titel.Trim() : Sprache.Z(Eventart.Anzeige(e.Art));
                // The badge is the first word of the event-type display text, run through
                // translation.
                string marke = Sprache.Z(Eventart.Anzeige(e.Art).Split(' ')[0]);

                // Starts at Monday when the window began earlier, and stops at the window's last
                // day or at week's end, whichever comes first.
                for (DateTime tag = fenster.ErsterTag < mo ? mo : fenster.ErsterTag;
                     tag <= fenster.LetzterTag && tag < ende;
                     tag = tag.AddDays(1))
                {
                    // Only the window's own first day, and only when it is not all-day, sorts by
                    // its real start time. Other days use midnight, so they sort before timed
                    // items of that day.
                    bool mitZeit = tag == fenster.ErsterTag && !fenster.Ganztags;
                    punkte.Add(new Wochenpunkt(mitZeit ? fenster.Beginn : tag, fenster.Zeittext(tag, true),
                        titel, zusatz, marke, "event"));
                }
            }
        }

        return Enumerable.Range(0, 7).Select(i =>
        {
            DateTime tag = mo.AddDays(i);
            // Each day's items are sorted by start time, so streams and event days mix in
            // chronological order.
            var tagespunkte = punkte.Where(p => p.Beginn.Date == tag).OrderBy(p => p.Beginn).ToList();
            // When several breaks cover a day, the first one in the list wins.
            Pause? pause = pausenliste.FirstOrDefault(p => p.Umfasst(tag));
            return new Wochenplantag(tag, tagespunkte, pause);
        }).ToList();
    }

    /// <summary>
    /// Ein Streamtermin als Punkt – ein Serienlauf mit Serienname und Laufnummer,
    /// sonst mit Spiel und Strecke als Zusatz, soweit der Titel sie nicht schon nennt.
    /// </summary>
    private static Wochenpunkt Punkt(Streamtermin t, System.Collections.Generic.IReadOnlyList<Serie>? serien)
    {
        string zeit = t.Beginn.ToString("HH:mm", Schweiz);
        string titel = t.Titel.Trim().Length > 0
            ? t.Titel.Trim()
            : t.Spiel.Trim().Length > 0 ? t.Spiel.Trim() : "Livestream";

        // A series origin whose series or run cannot be found falls back to an ordinary stream
        // item below.
        if (t.Herkunft == "serie" && SerieUndLauf(t, serien) is { } treffer)
        {
            (Serie serie, Serienlauf lauf) = treffer;
            // A season shows its run name and number; every other series type shows
            // "R<number>/<total runs>", e.g. "R3/10".
            string marke = serie.Art == "staffel"
                ? $"{Sprache.Z(Serienart.Laufname(serie.Art))} {lauf.Nr}"
                : $"R{lauf.Nr}/{serie.Laeufe.Count}";
            string strecke = lauf.Strecke.Trim().Length > 0 ? lauf.Strecke.Trim() : t.Strecke.Trim();
            string zusatz = string.Join(" · ", new[] { strecke, lauf.Sonderregel.Trim() }.Where(s => s.Length > 0));
            // The series' game is shown only when neither a track nor a special rule is present.
            if (zusatz.Length == 0)
                zusatz = serie.Spiel.Trim();

            return new Wochenpunkt(t.Beginn, zeit, serie.Name.Trim().Length > 0 ? serie.Name.Trim() : titel,
                zusatz, marke, "serie");
        }

        var zusaetze = new List<string>();
        // Game and track are added only when the title does not already contain them, ignoring
        // case, so "Forza at Monza" gets no extra "Monza".
        if (t.Spiel.Trim().Length > 0 && !titel.Contains(t.Spiel.Trim(), StringComparison.OrdinalIgnoreCase))
            zusaetze.Add(t.Spiel.Trim());
        if (t.HatStrecke && !titel.Contains(t.Strecke.Trim(), StringComparison.OrdinalIgnoreCase))
            zusaetze.Add(t.Strecke.Trim());

        return new Wochenpunkt(t.Beginn, zeit, titel, string.Join(" · ", zusaetze), string.Empty, t.Herkunft);
    }

    /// <summary>
    /// Die Serie und der Lauf zu einem Termin – über die Herkunftskennung
    /// «Serie/Lauf», sonst über die Terminkennung des Laufs.
    /// </summary>
    internal static (Serie, Serienlauf)? SerieUndLauf(Streamtermin t, System.Collections.Generic.IReadOnlyList<Serie>? serien)
    {
        if (serien is null)
            return null;

        string[] teile = t.HerkunftKennung.Split('/');
        foreach (Serie serie in serien)
        {
            // The origin ID "series/run" is checked first; when that gives no match, the run's
            // linked appointment ID is tried. An empty link never matches.
            Serienlauf? lauf = teile.Length >= 2 && serie.Kennung == teile[0]
                ? serie.Laeufe.FirstOrDefault(l => l.Kennung == teile[1])
                : null;
            lauf ??= serie.Laeufe.FirstOrDefault(l => l.TerminKennung.Length > 0 && l.TerminKennung == t.Kennung);

            if (lauf is not null)
                return (serie, lauf);
        }

        return null;
    }

    /// <summary>
    /// Schreibt die drei Bilder der Woche in den Ordner und gibt ihre Pfade
    /// zurück. Die Seiten entstehen im Temp-Ordner, Edge lichtet sie ab.
    /// </summary>
    /// <remarks>
    /// Format für Format, und ein Bild, das nicht entsteht, bricht die anderen
    /// nicht ab; die Pfade fehlen dann, und die Fehltexte kommen zurück.
    /// </remarks>
    public static async Task<Wochenplanbilder> ErzeugenAsync(
        DateTime woche,
        IEnumerable<Streamtermin> termine,
        IEnumerable<Planevent> events,
        IEnumerable<Pause> pausen,
        Auftritt auftritt,
        string zielordner,
        string akzent = Vorgabeakzent,
        System.Collections.Generic.IReadOnlyList<Serie>? serien = null,
        string? kanalname = null,
        CancellationToken abbruch = default)
    {
        var terminliste = termine.ToList();
        var eventliste = (events ?? Array.Empty<Planevent>()).ToList();
        var pausenliste = (pausen ?? Array.Empty<Pause>()).ToList();

        Directory.CreateDirectory(zielordner);
        string arbeit = Path.Combine(Path.GetTempPath(), "Sendezentrale", "wochenplan");
        Directory.CreateDirectory(arbeit);

        var pfade = new Dictionary<Wochenplanformat, string?>();
        var fehler = new List<string>();

        // One format after another, each with its own page file; a failure only leaves that
        // format's path null.
        foreach (Wochenplanformat format in Enum.GetValues(typeof(Wochenplanformat)).Cast<Wochenplanformat>())
        {
            (int breite, int hoehe) = Masse(format);
            string ziel = Path.Combine(zielordner, Dateiname(woche, format));
            // The page is named after the image, with .html instead of .png, so the formats do not
            // overwrite each other's page.
            string seite = Path.Combine(arbeit, Path.ChangeExtension(Dateiname(woche, format), ".html"));

            // UTF-8 without a BOM, matching the page's own meta charset.
            await File.WriteAllTextAsync(seite,
                Html(woche, terminliste, eventliste, pausenliste, auftritt, format, akzent, serien, kanalname), new UTF8Encoding(false), abbruch);

            string? problem = await AblichtenAsync(seite, breite, hoehe, ziel, abbruch);
            if (problem is null)
                pfade[format] = ziel;
            else
            {
                pfade[format] = null;
                fehler.Add($"{format}: {problem}");
            }
        }

        // The indexer would throw if a format were missing, which the loop over all enum values
        // prevents.
        return new Wochenplanbilder(pfade[Wochenplanformat.Quer], pfade[Wochenplanformat.Beitrag],
            pfade[Wochenplanformat.Story], fehler);
    }

    /// <summary>
    /// Bildschirmfoto der fertigen Seite mit Edge. Gibt <c>null</c> bei Erfolg,
    /// sonst den Fehlertext. Edge hat dafür 40 Sekunden.
    /// </summary>
    public static async Task<string?> AblichtenAsync(
        string htmlDatei, int breite, int hoehe, string ziel, CancellationToken abbruch = default)
    {
        if (!File.Exists(htmlDatei))
            return "Die Seite fehlt.";

        return await AblichtenAsync(new Uri(Path.GetFullPath(htmlDatei)), "edge-wochenplan", breite, hoehe, ziel, abbruch);
    }

    /// <summary>
    /// Der Lauf von Edge für eine Seite unter <paramref name="seite"/>; das Profil liegt im Ordner
    /// <paramref name="profil"/> unter dem Temp-Ordner. Gibt <c>null</c> bei Erfolg, sonst den
    /// Fehlertext.
    /// </summary>
    internal static async Task<string?> AblichtenAsync(
        Uri seite, string profil, int breite, int hoehe, string ziel, CancellationToken abbruch)
    {
        string? edge = Seitenbild.EdgeFinden();
        if (edge is null)
            return "Microsoft Edge wurde nicht gefunden.";

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
        string arbeit = Path.Combine(Path.GetTempPath(), "Sendezentrale", profil);
        Directory.CreateDirectory(arbeit);
        // Any old image is deleted first, so only a file written by this run can count as success.
        // An error while deleting is ignored; the size check at the end covers that case.
        try { File.Delete(ziel); } catch { }

        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(edge,
                Seitenbild.Argumente(seite.AbsoluteUri, breite, hoehe, Path.GetFullPath(ziel), arbeit))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };

        try
        {
            p.Start();
            // Linked token: it fires both on the caller's cancellation and after 40 seconds. The
            // catch block below tells the two apart by checking the caller's token.
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            zeit.CancelAfter(TimeSpan.FromSeconds(40));
            await p.WaitForExitAsync(zeit.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed, because Edge can start child processes that would
            // otherwise keep running.
            try { p.Kill(entireProcessTree: true); } catch { }
            return abbruch.IsCancellationRequested ? "Abgebrochen." : "Edge hat nach 40 Sekunden kein Bild geliefert.";
        }
        catch (Exception ex)
        {
            return "Edge liess sich nicht starten: " + ex.Message;
        }

        // A zero exit is not trusted on its own; success needs a non-empty file at the target
        // path.
        return File.Exists(ziel) && new FileInfo(ziel).Length > 0
            ? null
            : "Edge hat kein Bild geliefert.";
    }

    /// <summary>
    /// Der Akzent als sechsstelliges Hex in Grossbuchstaben – sonst der Vorgabeakzent.
    /// </summary>
    internal static string Farbe(string akzent)
    {
        string roh = (akzent ?? string.Empty).Trim();

        // Accepts only "#" followed by exactly six hex digits, with no spaces inside; case does
        // not matter.
        if (Regex.IsMatch(roh, "^#[0-9a-fA-F]{6}$"))
            return roh.ToUpperInvariant();

        // Kurzform #abc → #aabbcc
        if (Regex.IsMatch(roh, "^#[0-9a-fA-F]{3}$"))
            return "#" + string.Concat(roh[1..]
                .Select(c => $"{c}{c}"))
                .ToUpperInvariant();

        return Vorgabeakzent;
    }

    /// <summary>Der Akzent mit Deckkraft – rgba() verlangt den Punkt als Dezimaltrenner.</summary>
    internal static string Rgba(string hex, double deckkraft)
    {
        // Expects the normalised "#RRGGBB" form that Farbe returns; anything shorter would throw
        // here.
        int r = Convert.ToInt32(hex.Substring(1, 2), 16);
        int g = Convert.ToInt32(hex.Substring(3, 2), 16);
        int b = Convert.ToInt32(hex.Substring(5, 2), 16);
        return $"rgba({r},{g},{b},{deckkraft.ToString("0.##", CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// The ampersand is replaced first; otherwise the "&amp;" inside the entities added afterwards
    /// would be escaped again.
    /// </summary>
    private static string H(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// Der Plan als Seite – so lässt sich das ganze Aussehen prüfen, ohne Edge
    /// anzustossen. Die Seite misst genau die Bildgrösse des Formats.
    /// </summary>
    public static string Html(DateTime woche, IEnumerable<Streamtermin> termine,
        IEnumerable<Planevent> events, IEnumerable<Pause> pausen, Auftritt auftritt,
        Wochenplanformat format, string akzent = Vorgabeakzent,
        System.Collections.Generic.IReadOnlyList<Serie>? serien = null,
        string? kanalname = null)
    {
        var tage = Tage(woche, termine, events, pausen, serien);
        (int breite, int hoehe) = Masse(format);
        string ak = Farbe(akzent);
        // Ein eingetippter Kanalname übersteuert den aus dem Auftritt.
        string kopfname = (kanalname ?? string.Empty).Trim().Length > 0
            ? kanalname.Trim() : Kanalname(auftritt);
        bool breit = format == Wochenplanformat.Quer;
        int dicht = Dichte(tage, breit);
        // Bei dichtem Plan stehen Titel und Zusatz im Hochformat einzeilig nebeneinander.
        bool kennung_rechts = dicht == 2;
        // Each Satz lists its values in this order: margin, name, week, day, date, time, title,
        // extra text, footer, day gap, title lines, extra-text lines, padding, item gap.
        Satz satz = format switch
        {
            Wochenplanformat.Beitrag => dicht switch
            {
                0 => new("60px 60px 52px", 60, 36, 34, 22, 50, 30, 22, 26, 12, 2, 1, 16, 12),
                1 => new("60px 60px 52px", 58, 34, 32, 20, 40, 26, 19, 24, 10, 1, 1, 10, 8),
                _ => new("56px 60px 48px", 54, 32, 28, 18, 34, 24, 19, 22, 8, 1, 1, 8, 6),
            },
            Wochenplanformat.Story => dicht switch
            {
                0 => new("240px 72px 230px", 76, 44, 40, 26, 62, 36, 26, 30, 16, 2, 1, 18, 12),
                1 => new("240px 72px 230px", 76, 44, 38, 24, 50, 30, 22, 30, 14, 1, 1, 12, 10),
                _ => new("240px 72px 230px", 72, 40, 34, 22, 40, 27, 22, 28, 12, 1, 1, 10, 8),
            },
            _ => dicht switch
            {
                0 => new("64px 72px 56px", 64, 56, 34, 26, 60, 28, 22, 28, 16, 3, 2, 24, 22),
                1 => new("64px 72px 56px", 64, 56, 34, 26, 46, 24, 19, 28, 16, 3, 2, 24, 18),
                _ => new("64px 72px 56px", 64, 56, 34, 26, 38, 22, 18, 28, 16, 2, 1, 22, 14),
            },
        };

        // Interpolated verbatim string: doubled braces are literal CSS braces. The page is fixed
        // to the image size with overflow hidden, so anything that does not fit is cut off rather
        // than making the page taller.
        string stil = $@"*{{box-sizing:border-box;margin:0;padding:0}}
html,body{{width:{breite}px;height:{hoehe}px;overflow:hidden}}
body{{background:#0E1016;background-image:radial-gradient(1200px 700px at 100% 0%,{Rgba(ak, 0.22)},transparent 60%),linear-gradient(160deg,#12141C 0%,#0B0C11 100%);
  color:#F3F4F8;font-family:'Segoe UI','Segoe UI Variable',system-ui,sans-serif;-webkit-font-smoothing:antialiased}}
.seite{{width:100%;height:100%;padding:{satz.Rand};display:flex;flex-direction:column}}
.kopf{{display:flex;{(breit ? "align-items:flex-end;justify-content:space-between" : "flex-direction:column;gap:6px")}}}
.marke{{display:flex;align-items:center;gap:14px;font-size:{(int)(satz.Woche * 0.5)}px;font-weight:700;letter-spacing:.18em;color:{ak};text-transform:uppercase}}
.marke i{{display:block;width:44px;height:8px;border-radius:6px;background:{ak}}}
.name{{font-size:{satz.Name}px;font-weight:800;line-height:1.05;letter-spacing:-.01em;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;max-width:{(breit ? "1100px" : "100%")}}}
.woche{{font-size:{satz.Woche}px;font-weight:700;line-height:1.1;color:{(breit ? "#F3F4F8" : "#C9CCD8")};white-space:nowrap}}
.woche small{{display:block;font-size:{(int)(satz.Woche * 0.45)}px;font-weight:600;letter-spacing:.14em;color:#8C91A5;text-align:{(breit ? "right" : "left")};margin-bottom:4px}}
.tage{{flex:1;min-height:0;display:{(breit ? "grid;grid-template-columns:repeat(7,1fr)" : "flex;flex-direction:column")};gap:{satz.Luecke}px;margin:{(breit ? "44px 0 36px" : kennung_rechts ? "26px 0 20px" : "36px 0 28px")}}}
.tag{{position:relative;background:#181B25;border:1px solid rgba(255,255,255,.07);border-radius:16px;overflow:hidden;min-height:0;
  {(breit ? "padding:24px 20px;display:flex;flex-direction:column" : $"display:grid;grid-template-columns:{(format == Wochenplanformat.Story ? 190 : 160)}px 1fr;align-items:center;padding:{satz.Polster}px 26px {satz.Polster}px 0")}}}
.tag.los::before{{content:'';position:absolute;{(breit ? "left:0;right:0;top:0;height:6px" : "left:0;top:0;bottom:0;width:6px")};background:{ak}}}
.kennung{{{(breit ? "display:flex;align-items:baseline;gap:10px;padding-bottom:16px;margin-bottom:18px;border-bottom:1px solid rgba(255,255,255,.08)" : "text-align:center;padding-left:6px")}}}
.kurz{{font-size:{satz.Tag}px;font-weight:800;letter-spacing:.06em;color:{ak};line-height:1}}
.datum{{font-size:{satz.Datum}px;font-weight:600;color:#8C91A5;{(breit ? "" : "display:block;margin-top:6px")}}}
.punkte{{display:flex;flex-direction:column;gap:{satz.Punktluecke}px;min-height:0}}
.punkt{{display:{(breit ? "block" : $"grid;grid-template-columns:{(format == Wochenplanformat.Story ? 190 : 150)}px 1fr;align-items:center;gap:18px")}}}
.zeit{{font-size:{satz.Zeit}px;font-weight:800;line-height:1;letter-spacing:-.02em;font-variant-numeric:tabular-nums;white-space:nowrap}}
.zeit small{{display:block;font-size:{(int)(satz.Zeit * 0.42)}px;font-weight:600;letter-spacing:0;color:#A4A9BC;margin-top:6px}}
.text{{min-width:0;{(breit ? "margin-top:10px" : "")}}}
.titel{{font-size:{satz.Titel}px;font-weight:700;line-height:1.18;display:-webkit-box;-webkit-box-orient:vertical;-webkit-line-clamp:{satz.TitelZeilen};overflow:hidden}}
.zusatz{{font-size:{satz.Zusatz}px;font-weight:500;color:#A4A9BC;line-height:1.25;margin-top:4px;display:-webkit-box;-webkit-box-orient:vertical;-webkit-line-clamp:{satz.ZusatzZeilen};overflow:hidden}}
.schild{{display:inline-block;font-size:{(int)(satz.Zusatz * 0.82)}px;font-weight:800;letter-spacing:.06em;text-transform:uppercase;color:{ak};background:{Rgba(ak, 0.16)};border:1px solid {Rgba(ak, 0.45)};border-radius:6px;padding:2px 8px;margin-bottom:6px;vertical-align:middle}}
{(kennung_rechts && !breit ? ".text{display:flex;align-items:baseline;gap:12px}.titel,.zusatz{display:block;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;margin:0}.titel{flex:0 1 auto}.zusatz{flex:0 10000 auto}.schild{margin:0;flex:none}" : "")}
.leer{{{(breit ? "flex:1;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center" : "")}}}
.frei .leer b{{font-size:{(int)(satz.Titel * 1.1)}px;font-weight:600;color:#6D7286}}
.tag.frei{{background:#13151D;border-style:dashed;border-color:rgba(255,255,255,.10)}}
.tag.pause{{background:repeating-linear-gradient(135deg,#181B25 0 18px,#1C1F2A 18px 36px);border-color:{Rgba(ak, 0.35)}}}
.pause .leer b{{font-size:{(int)(satz.Titel * 1.1)}px;font-weight:700;color:#D5D8E4}}
.pause .leer span{{display:block;font-size:{satz.Zusatz}px;color:#A4A9BC;margin-top:4px}}
.fuss{{display:flex;{(breit ? "justify-content:space-between;align-items:center" : "flex-direction:column;gap:6px")};font-size:{satz.Fuss}px;font-weight:600;color:#C9CCD8}}
.fuss span{{display:flex;align-items:center;gap:12px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}}
.fuss span::before{{content:'';width:12px;height:12px;border-radius:6px;background:{ak};flex:none}}
.fuss .hinweis{{color:#8C91A5;font-weight:500}}
.fuss .hinweis::before{{background:#5B6075}}";

        var htmlText = new StringBuilder();
        htmlText.Append("<!doctype html><html lang=\"").Append(Sprache.ZuschauerEnglisch ? "en" : "de-CH").Append("\"><head><meta charset=\"utf-8\">")
                .Append("<meta name=\"viewport\" content=\"width=")
                .Append(breite).Append("\">")
                .Append("<title>").Append(H(Wochenname(woche))).Append("</title><style>")
                .Append(stil)
                .Append("</style></head><body>");

        htmlText.Append("<div class=\"seite ").Append(format.ToString().ToLowerInvariant()).Append("\">");

        DateTime montag = Montag(woche);
        htmlText.Append("<div class=\"kopf\"><div>")
                .Append("<div class=\"marke\"><i></i>").Append(H(Sprache.Z("Streamplan"))).Append("</div>")
                .Append("<div class=\"name\">").Append(H(kopfname)).Append("</div>")
                .Append("</div>");

        htmlText.Append("<div class=\"woche\">");
        if (breit)
            htmlText.Append("<small>").Append(montag.ToString("yyyy", CultureInfo.InvariantCulture)).Append("</small>");
        htmlText.Append(H(Wochenname(woche)))
                .Append("</div></div>");

        htmlText.Append("<div class=\"tage\">");
        foreach (Wochenplantag tag in tage)
        {
            // A day with items never shows its break, even when a break covers that day.
            string klasse = tag.Punkte.Count > 0 ? "los" : tag.Pause is not null ? "pause" : "frei";
            // Im Hochformat wächst ein Tag mit der Zahl seiner Punkte.
            string breite_des_tags = !breit
                ? $" style=\"flex:{(tag.Punkte.Count > 0 ? tag.Punkte.Count * 3 : 1)} 1 auto\""
                : string.Empty;
            htmlText.Append("<div class=\"tag ").Append(klasse).Append('"').Append(breite_des_tags).Append('>');

            htmlText.Append("<div class=\"kennung\"><span class=\"kurz\">").Append(Kurztag(tag.Datum))
                    .Append("</span> <span class=\"datum\">").Append(H(Tagdatum(tag.Datum))).Append("</span></div>");

            if (tag.Punkte.Count > 0)
            {
                htmlText.Append("<div class=\"punkte\">");
                foreach (Wochenpunkt p in tag.Punkte)
                {
                    htmlText.Append("<div class=\"punkt ").Append(p.Art.Length > 0 ? p.Art : "hand").Append("\">");
                    // Only a dash at position 1 or later splits the text; the part after it
                    // becomes the "until" line.
                    int strich = p.Zeit.IndexOf('–');
                    htmlText.Append("<div class=\"zeit\">").Append(H(strich > 0 ? p.Zeit[..strich] : p.Zeit));
                    if (strich > 0)
                        htmlText.Append("<small>").Append(H(Sprache.Z("bis {0}", p.Zeit[(strich + 1)..]))).Append("</small>");
                    htmlText.Append("</div>");

                    htmlText.Append("<div class=\"text\">");
                    if (p.Marke.Length > 0)
                        htmlText.Append("<span class=\"schild\">").Append(H(p.Marke)).Append("</span>");
                    htmlText.Append("<div class=\"titel\">").Append(H(p.Titel)).Append("</div>");
                    if (p.Zusatz.Length > 0)
                        htmlText.Append("<div class=\"zusatz\">").Append(H(p.Zusatz)).Append("</div>");
                    htmlText.Append("</div></div>");
                }
                htmlText.Append("</div>");
            }
            else if (tag.Pause is { } pause)
            {
                htmlText.Append("<div class=\"leer\"><b>").Append(H(Sprache.Z("Pause"))).Append("</b>");
                string grund = pause.Grund.Trim();
                if (grund.Length > 0)
                    htmlText.Append("<span>").Append(H(grund)).Append("</span>");
                else if (pause.Bis.Date == tag.Datum.Date)
                    htmlText.Append("<span>").Append(H(Sprache.Z("zurück am {0}", Tagdatum(pause.Rueckkehr)))).Append("</span>");
                htmlText.Append("</div>");
            }
            else
            {
                htmlText.Append("<div class=\"leer\"><b>").Append(H(Sprache.Z("frei"))).Append("</b></div>");
            }

            htmlText.Append("</div>");
        }
        htmlText.Append("</div>");

        // Im Fuss die Adressen des Kanals, sonst der Wochenname
        var adressen = new[] { auftritt.Kanal, auftritt.Webseite }
            .Select(a => a.Trim()).Where(a => a.Length > 0).Select(Kurzadresse).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        htmlText.Append("<div class=\"fuss\">");
        if (adressen.Count == 0)
            htmlText.Append("<span class=\"hinweis\">").Append(H(Wochenname(woche))).Append("</span>");
        foreach (string adresse in adressen)
            htmlText.Append("<span>").Append(H(adresse)).Append("</span>");

        // The latest return date of all breaks shown this week. default(DateTime) stands for no
        // break and suppresses the note.
        DateTime rueckkehr = tage.Select(t => t.Pause).OfType<Pause>().Select(p => p.Rueckkehr).DefaultIfEmpty(default).Max();
        if (rueckkehr != default)
            htmlText.Append("<span class=\"hinweis\">").Append(H(Sprache.Z("Pause · zurück am {0}", Tagdatum(rueckkehr)))).Append("</span>");
        htmlText.Append("</div>");

        htmlText.Append("</div></body></html>");
        return htmlText.ToString();
    }

    /// <summary>
    /// Wie dicht der Plan gesetzt wird: 0 luftig, 1 mittel, 2 dicht – nach den
    /// meisten Punkten eines Tages und im Hochformat auch nach der Summe aller Punkte.
    /// </summary>
    internal static int Dichte(IReadOnlyList<Wochenplantag> tage, bool quer)
    {
        // An empty day list counts as 0 items, because Max on an empty sequence would throw.
        int max = tage.Count == 0 ? 0 : tage.Max(t => t.Punkte.Count);
        if (quer)
        {
            // Landscape density depends only on the busiest day: up to 2 items gives 0, exactly 3
            // gives 1, 4 or more gives 2.
            return max < 4 ? max == 3 ? 1 : 0 : 2;
        }

        // Im Hochformat zählt auch die Summe aller Punkte der Woche.
        int punkte = tage.Sum(t => t.Punkte.Count);
        // Portrait density: 0 only while the week has at most 7 items and no day has 3 or more; 1
        // up to 12 items with at most 3 on a day; otherwise 2. Example: 8 items spread 2 per day
        // gives 1, while 13 items give 2 even if no day has more than 2.
        return punkte <= 12 && max <= 3 ? punkte <= 7 && max != 3 ? 0 : 1 : 2;
    }

    /// <summary>Die Masse eines Formats: Seitenrand, Schriftgrössen, Abstände und Zeilenzahlen.</summary>
    private sealed record Satz(string Rand, int Name, int Woche, int Tag, int Datum, int Zeit, int Titel,
        int Zusatz, int Fuss, int Luecke, int TitelZeilen, int ZusatzZeilen, int Polster, int Punktluecke);
}
