namespace Sendezentrale.Regie;

/// <summary>Ein Werbestueck: das Bild samt den hinterlegten Angaben.</summary>
/// <param name="Bild">Pfad zum Bild - die Bilddatei ist das Original.</param>
/// <param name="Titel">Worum es geht - beim Titel benutzt; leer bleibt der Dateiname.</param>
/// <param name="Text">Kurzbeschreibung für Dich - Vorschau und Protokoll.</param>
/// <param name="Link">Wohin es fuehrt - unter dem Titel am Livebild anklickbar.</param>
public sealed record Werbestueck(string Bild, string Titel, string Text, string Link)
{
    /// <summary>Wie es am Bildschirm heisst: der Dateiname des Bildes.</summary>
    public string Name => Path.GetFileNameWithoutExtension(Bild);

    /// <summary>Hat das Bild einen eigenen Titel (einen Text oder einen Link)?</summary>
    /// <remarks>So sieht man es dem Stueck an - kein zweites Verzeichnis noetig.</remarks>
    public bool MitEigenemText => Titel.Length > 0 || Text.Length > 0 || Link.Length > 0;

    /// <summary>Ergaenzt den Vorrat-Titel um das, was am Termin selbst steht.</summary>
    /// <remarks>Leer heisst: der Vorratswert bleibt. Der Vorrat bleibt so rein.</remarks>
    public Werbestueck Ergaenzt(string titel, string text, string link) => new(
        Bild,
        Titel.Length > 0 ? Titel : titel,
        Text.Length > 0 ? Text : text,
        Link.Length > 0 ? Link : link);
}

/// <summary>
/// Was für einen Werbeblock an jeden Termin gehört - eine kleine Sammlung an Bildern.
/// </summary>
/// <remarks>
/// Wie die Jingles, nur für das Bild: ein Bild - oder viele, die reihum kommen.
/// Zu jedem Bild koennen ein eigener Titel, Text und Link gehoeren.
/// </remarks>
public static class Werbevorrat
{
    /// <summary>nach diesen Endungen gilt eine Datei als Bild.</summary>
    private static readonly string[] Endungen = [".png", ".jpg", ".jpeg", ".webp"];

    /// <summary>Ist diese Datei ein Bild für die regie?</summary>
    public static bool IstBild(string pfad)
        => Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant());

    /// <summary>
    /// Die Werbeblöcke, die für die Regie zu Plänen sind.
    /// </summary>
    public static IReadOnlyList<Werbestueck> Lesen(string quelle)
    {
        var q = (quelle ?? string.Empty).Trim();
        if (q.Length == 0) return [];
        // A single file counts only if it has an image extension. Any other file yields an empty
        // stock.
        if (File.Exists(q)) return IstBild(q) ? [Stueck(q)] : [];
        if (!Directory.Exists(q)) return [];
        // Only the folder's top level is read. Sorting follows the current culture, ignoring case.
        return Directory.EnumerateFiles(q)
            .Where(IstBild)
            .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
            .Select(Stueck)
            .ToList();
    }

    /// <summary>
    /// Der Block, den das Protokoll nennt.
    /// </summary>
    public static Werbestueck? Finden(IReadOnlyList<Werbestueck> vorrat, string name)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0) return null;
        // Matching tries the name without extension, then the full path, then the file name with
        // extension. The first hit wins, and all compare ignoring case.
        return vorrat.FirstOrDefault(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase))
            ?? vorrat.FirstOrDefault(s => string.Equals(s.Bild, n, StringComparison.OrdinalIgnoreCase))
            ?? vorrat.FirstOrDefault(s => string.Equals(
                Path.GetFileName(s.Bild), n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Was ein Termin mit der Regieangabe sucht (ein Name aus dem Vorrat oder der Pfad zu einer Bilddatei).
    /// </summary>
    public static Werbestueck? Gewaehlt(IReadOnlyList<Werbestueck> vorrat, string wahl)
    {
        // A stock name wins over a file of the same spelling. Only an existing image file outside
        // the stock is read fresh.
        if (Finden(vorrat, wahl) is { } genannt) return genannt;
        var w = (wahl ?? string.Empty).Trim();
        return w.Length > 0 && File.Exists(w) && IstBild(w) ? Stueck(w) : null;
    }

    /// <summary>
    /// Ein ausgelegtes Bild - was zum Bild gesagt wird (`NAME.txt`), gehoert daneben.
    /// </summary>
    private static Werbestueck Stueck(string bild) => StueckLesen(bild);

    /// <summary>Die Stuecke, die ein Termin hat.</summary>
    public static IReadOnlyList<Werbestueck> Gewaehlte(IReadOnlyList<Werbestueck> vorrat,
        IEnumerable<string> wahl)
        => wahl.Select(w => Gewaehlt(vorrat, w)).OfType<Werbestueck>()
            .DistinctBy(s => s.Bild, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Die mitgelieferten Werte: `NAME.txt` neben dem Bild; sonst Werte im Bild.</summary>
    private static Werbestueck StueckLesen(string bild)
    {
        // A NAME.txt next to the image wins over values embedded in the image. Line 1 is the
        // title, line 2 the text, line 3 the link, and missing lines stay empty.
        var sidecar = Path.ChangeExtension(bild, ".txt");
        if (!File.Exists(sidecar))
        {
            var metadaten = Pngtext.Lesen(bild);
            return new(bild, Wert(metadaten, "Title"), Wert(metadaten, "Description"), Wert(metadaten, "Source"));
        }
        try
        {
            var zeilen = File.ReadAllLines(sidecar);
            return new(bild, Zeile(zeilen, 0), Zeile(zeilen, 1), Zeile(zeilen, 2));
        }
        catch (IOException)
        {
            // Only IOException is caught here. Other errors from reading still propagate.
            return new(bild, string.Empty, string.Empty, string.Empty); // Beipackzettel nicht lesbar - das Bild reicht.
        }

        static string Zeile(string[] z, int i) => i < z.Length ? z[i].Trim() : string.Empty;
    }

    /// <summary>Welches Stueck als naechstes kommt, nach der gewaehlten Regel.</summary>
    /// <param name="anzahl">Wie viele Stuecke da sind.</param>
    /// <param name="folge">Die Regel.</param>
    /// <param name="zuletzt">Der Platz des Stuecks, das zuletzt lag; -1 heisst noch keines.</param>
    /// <param name="wurf">Ein Wurf zwischen 0 und 1 fuer den Zufall; sonst ungenutzt.</param>
    public static int Naechster(int anzahl, Werbefolge folge, int zuletzt, double wurf)
    {
        if (anzahl <= 0) return -1;
        // A single piece always comes next, even with Zufall, because the no-repeat rule cannot
        // hold with one piece.
        if (anzahl == 1) return 0;
        if (folge != Werbefolge.Zufall)
        {
            // Wraps round: with anzahl 3, zuletzt 2 gives 0.
            if (zuletzt >= 0) return (zuletzt + 1) % anzahl; // reihum und frei
            return 0; // frei - das erste, der Vorrat soll ordnen
        }
        // Random without repeat draws from one slot fewer and steps over the last one. With anzahl
        // 4 and zuletzt 2, wurf 0.6 gives 1.8, so 1, which stays 1. Wurf 0.9 gives 2.7, so 2,
        // which becomes 3. Clamping below 1 keeps the draw under anzahl - 1. The result therefore
        // never equals zuletzt and never reaches anzahl.
        var zahl = (int)(Math.Clamp(wurf, 0, 0.999999) * (anzahl - 1));
        if (zuletzt >= 0)
            return zahl < zuletzt ? zahl : zahl + 1; // irgendeines - nie zweimal hintereinander dasselbe.
        // With nothing shown yet, every slot is open. Wurf 0.999999 with anzahl 4 gives 3.99,
        // which floors to 3 and stays in range.
        return (int)(Math.Clamp(wurf, 0, 0.999999) * anzahl);
    }

    /// <summary>Die Regel aus dem, was die Einstellung sagt - alles andere gilt als Reihe.</summary>
    public static Werbefolge FolgeAus(string wert) => (wert ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "zufall" => Werbefolge.Zufall,
        "frei" => Werbefolge.Frei,
        _ => Werbefolge.Reihe,
    };

    /// <summary>Der Einstellungswert zur Regel.</summary>
    public static string AlsWert(Werbefolge folge) => folge switch
    {
        Werbefolge.Zufall => "zufall",
        Werbefolge.Frei => "frei",
        _ => "reihe",
    };

    /// <summary>
    /// Die Stuecke, die in den Sendeplan kommen - bei freier Folge in der Ordnung der Liste.
    /// </summary>
    /// <remarks>
    /// Was die Liste nicht nennt, kommt danach in der Reihe des Vorrats; was als ausgelassen
    /// genannt ist, faellt weg.
    /// </remarks>
    public static IReadOnlyList<Werbestueck> Ordnen(IReadOnlyList<Werbestueck> vorrat,
        Werbefolge folge, IEnumerable<string> reihe, IEnumerable<string> ohne)
    {
        // For Reihe and Zufall the stock order stands, and reihe and ohne are ignored.
        if (folge != Werbefolge.Frei) return vorrat;
        var platz = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // On a duplicate name, TryAdd keeps the first place. platz.Count is the next free place.
        foreach (var name in reihe ?? []) platz.TryAdd(name.Trim(), platz.Count);
        var weg = new HashSet<string>((ohne ?? []).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        // Listed names take places 0 to k-1. Unlisted pieces take platz.Count + i, so they follow
        // every listed one in stock order. With reihe C, A and stock A, B, C, D, the places are A
        // 1, B 3, C 0, D 5, giving C, A, B, D. Listed names not in stock only leave unused places.
        return vorrat.Select((s, i) => (s, ordnung: platz.TryGetValue(s.Name, out var p) ? p : platz.Count + i))
            .Where(x => !weg.Contains(x.s.Name))
            .OrderBy(x => x.ordnung)
            .Select(x => x.s)
            .ToList();
    }

    /// <summary>
    /// Die Stuecke fuer einen Termin - die gewaehlten in der geordneten Reihe, danach die gewaehlten, die dort fehlen.
    /// </summary>
    /// <remarks>Waehlt der Termin nichts, bleibt es beim geordneten Vorrat.</remarks>
    public static IReadOnlyList<Werbestueck> FuerTermin(IReadOnlyList<Werbestueck> geordnet,
        IReadOnlyList<Werbestueck> vorrat, IEnumerable<string> wahl)
    {
        var gewaehlt = Gewaehlte(vorrat, wahl);
        // An empty or wholly unmatched choice falls back to the full ordered list.
        if (gewaehlt.Count == 0) return geordnet;
        var bilder = new HashSet<string>(gewaehlt.Select(s => s.Bild), StringComparer.OrdinalIgnoreCase);
        // Chosen pieces keep the order of the ordered list.
        var liste = geordnet.Where(s => bilder.Contains(s.Bild)).ToList();
        var schon = new HashSet<string>(liste.Select(s => s.Bild), StringComparer.OrdinalIgnoreCase);
        // Chosen pieces missing from that list, such as a direct file path or an omitted name,
        // follow in the order they were chosen.
        liste.AddRange(gewaehlt.Where(s => !schon.Contains(s.Bild)));
        return liste;
    }

    private static string Wert(IReadOnlyDictionary<string, string> meta, string schluessel)
        => meta.TryGetValue(schluessel, out var wert) ? wert.Trim() : string.Empty;
}

/// <summary>
/// Liest ein PNG und findet die Textstuecke darin.
/// </summary>
public static partial class Pngtext
{
    /// <summary>Die Bytes, mit denen jedes PNG beginnt.</summary>
    private static readonly byte[] Signatur = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];


    /// <summary>Vier Bytes, das hoechste vorn, als Zahl; zu wenige ergeben -1.</summary>
    private static long Gross(byte[] b) => b.Length >= 4
        ? ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3]
        : -1;

    /// <summary>Stichwort und Wert, getrennt durch ein Nullbyte.</summary>
    private static (string Stichwort, string Wert) Text(byte[] d)
    {
        var nullstelle = Array.IndexOf(d, (byte)0);
        // No null byte, or an empty keyword, gives an empty pair.
        return nullstelle <= 0
            ? (string.Empty, string.Empty)
            : (System.Text.Encoding.Latin1.GetString(d, 0, nullstelle),
               System.Text.Encoding.Latin1.GetString(d, nullstelle + 1, d.Length - nullstelle - 1));
    }

    /// <summary>Stichwort in Latin-1, Wert in UTF-8; zusammengezogene Werte bleiben leer.</summary>
    private static (string Stichwort, string Wert) InternationalerText(byte[] d)
    {
        var erste = Array.IndexOf(d, (byte)0);
        // After the keyword's null byte there must be room for the compression flag and the method
        // byte.
        if (erste <= 0 || erste + 3 > d.Length) return (string.Empty, string.Empty);
        var komprimiert = d[erste + 1] != 0; // das Byte danach sagt, ob der Wert zusammengezogen ist
        // The search starts past the flag and method bytes. The null found here ends the language
        // tag, and the next one ends the translated keyword.
        var zweite = Array.IndexOf(d, (byte)0, erste + 3);
        if (zweite < 0) return (string.Empty, string.Empty);
        var menschensprache = Array.IndexOf(d, (byte)0, zweite + 1);
        // Compressed values are not unpacked. They yield an empty pair, so the caller finds no
        // value.
        if (menschensprache < 0 || komprimiert) return (string.Empty, string.Empty);
        return (System.Text.Encoding.Latin1.GetString(d, 0, erste),
                System.Text.Encoding.UTF8.GetString(d, menschensprache + 1, d.Length - menschensprache - 1));
    }
}
