using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>
/// Die Stile als Paket — eine Datei mit <c>.sendestile</c>: alle Stile und Bildsprachen, dazu die
/// Videos, Schlussbilder, Musik und Vorlagebilder, auf die sie zeigen.
/// </summary>
/// <remarks>
/// Beim Einspielen bleibt ein vorhandener Stil unangetastet: gleicht er dem aus dem Paket, wird
/// nichts angelegt, sonst kommt der neue unter einem freien Namen daneben. Eine Datei
/// <c>.stile.json</c> (nur die Angaben, ohne Dateien) lässt sich genauso einspielen.
/// </remarks>
public static class Stilpaket
{
    public const string Endung = ".sendestile";
    private const string Paketdatei = "paket.json";
    private const string Stildatei = "stile.json";
    private const string Dateiordner = "dateien/";

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>
    /// Die Dateifelder eines Stils — wie in <see cref="Stilverwaltung.Videofelder"/>, dazu das
    /// Vorlagebild; Musik liegt im Musikordner, alles andere im Streaming-Ordner.
    /// </summary>
    private static readonly (string Feld, Func<Stil, string> Lesen, Action<Stil, string> Setzen, bool Musik)[] Felder =
    [
        ("Das Intro", s => s.Startvideo, (s, v) => s.Startvideo = v, false),
        ("Das Schlussbild des Intros", s => s.Startschlussbild, (s, v) => s.Startschlussbild = v, false),
        ("Die Pausenschleife", s => s.Pausenvideo, (s, v) => s.Pausenvideo = v, false),
        ("Das Outro", s => s.Endvideo, (s, v) => s.Endvideo = v, false),
        ("Das Schlussbild des Outros", s => s.Endschlussbild, (s, v) => s.Endschlussbild = v, false),
        ("Die Startmusik", s => s.Startmusik, (s, v) => s.Startmusik = v, true),
        ("Die Pausenmusik", s => s.Pausenmusik, (s, v) => s.Pausenmusik = v, true),
        ("Die Endmusik", s => s.Endmusik, (s, v) => s.Endmusik = v, true),
        ("Das Vorlagebild", s => s.Referenzbild, (s, v) => s.Referenzbild = v, false),
    ];

    /// <summary>Was in <c>stile.json</c> steht.</summary>
    private sealed class Inhalt
    {
        public List<Stil> Stile { get; set; } = [];
        public List<Bildsprache> Bildsprachen { get; set; } = [];
    }

    /// <summary>Was beim Einspielen geschah, gezählt.</summary>
    public sealed record Einspielung(int Neu, int Umbenannt, int Gleich, int Sprachen, int Dateien)
    {
        /// <summary>In einem Satz, mit Punkt am Ende.</summary>
        public string Klartext
        {
            get
            {
                var teile = new List<string> { Sprache.T(Neu == 1 ? "{0} Stil neu" : "{0} Stile neu", Neu) };
                if (Umbenannt > 0) teile.Add(Sprache.T("{0} unter neuem Namen", Umbenannt));
                if (Gleich > 0) teile.Add(Sprache.T("{0} schon da", Gleich));
                if (Sprachen > 0) teile.Add(Sprache.T(Sprachen == 1 ? "{0} Bildsprache" : "{0} Bildsprachen", Sprachen));
                teile.Add(Sprache.T(Dateien == 1 ? "{0} Datei abgelegt" : "{0} Dateien abgelegt", Dateien));
                return string.Join(" · ", teile) + ".";
            }
        }
    }

    /// <summary>Die Zählung und das Importprotokoll eines eingespielten Pakets.</summary>
    public sealed record Ergebnis(Einspielung Einspielung, Importprotokoll Protokoll);

    /// <summary>Der Ordner, in dem die Dateien eines Feldes liegen.</summary>
    private static string Grundordner(bool musik, string streamingordner, string musikordner) =>
        musik && !string.IsNullOrWhiteSpace(musikordner) ? musikordner.Trim() : streamingordner.Trim();

    /// <summary>
    /// Packt Stile und Bildsprachen samt ihren Dateien nach <paramref name="zieldatei"/>. Liefert
    /// die Hinweise auf Dateien, die es nicht gibt, und wie viel mitgeht.
    /// </summary>
    public static Designpaket.Exportbericht Packen(string zieldatei, IReadOnlyList<Stil> stile, IReadOnlyList<Bildsprache> sprachen,
        string streamingordner, string musikordner)
    {
        var hinweise = new List<string>();
        var dateien = 0;
        long bytes = 0;
        var inhalt = new Inhalt { Stile = stile.Select(s => s.Kopie()).ToList(), Bildsprachen = sprachen.Select(b => b.Kopie()).ToList() };
        // Each source file goes in once, however many styles use it.
        var eintraege = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zieldatei)) ?? ".");
        var tmp = zieldatei + ".entsteht";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var archiv = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (var s in inhalt.Stile)
            foreach (var (feld, lesen, setzen, musik) in Felder)
            {
                var wert = lesen(s).Trim();
                if (wert.Length == 0) continue;
                var voll = Pfadhilfe.Voll(wert, Grundordner(musik, streamingordner, musikordner));
                if (!File.Exists(voll))
                {
                    hinweise.Add(Sprache.T("«{0}»: {1} «{2}» gibt es nicht — es fehlt im Paket.", s.Name, Sprache.T(feld), Path.GetFileName(wert)));
                    // Only the name stays, so the receiver can still find a file of his own under it.
                    setzen(s, Path.GetFileName(wert));
                    continue;
                }
                if (!eintraege.TryGetValue(voll, out var eintrag))
                {
                    eintrag = Dateiordner + Path.GetFileName(voll);
                    // Two different files of the same name go into numbered subfolders.
                    for (var n = 2; eintraege.ContainsValue(eintrag); n++)
                        eintrag = Dateiordner + n + "/" + Path.GetFileName(voll);
                    archiv.CreateEntryFromFile(voll, eintrag, Paketablage.Packstufe(voll));
                    eintraege[voll] = eintrag;
                    dateien++;
                    bytes += new FileInfo(voll).Length;
                }
                // Im Paket zeigt das Feld auf seinen Eintrag.
                setzen(s, eintrag);
            }
            Designpaket.Schreiben(archiv, Paketdatei, JsonSerializer.Serialize(new Designpaket.Paketangaben(1, DateTime.Now)));
            Designpaket.Schreiben(archiv, Stildatei, JsonSerializer.Serialize(inhalt, Format));
        }
        if (File.Exists(zieldatei)) File.Delete(zieldatei);
        File.Move(tmp, zieldatei);
        return new Designpaket.Exportbericht(hinweise, dateien, bytes);
    }

    /// <summary>
    /// Spielt ein Stilpaket (oder eine <c>.stile.json</c>) ein: die Bildsprachen und Stile kommen zu
    /// <paramref name="sprachen"/> und <paramref name="stile"/>, die Dateien in den Streaming- bzw.
    /// Musikordner. Was geändert wurde oder fehlt, steht im Protokoll.
    /// </summary>
    public static Ergebnis PaketEinspielen(string paketdatei, List<Stil> stile, List<Bildsprache> sprachen,
        string streamingordner, string musikordner)
    {
        var p = new Importprotokoll { Art = Importprotokoll.ArtStile, Paket = Path.GetFileName(paketdatei) };
        ZipArchive? archiv = IstZip(paketdatei) ? ZipFile.OpenRead(paketdatei) : null;
        using (archiv)
        {
            Inhalt inhalt;
            if (archiv is null)
                inhalt = Lesen(File.ReadAllText(paketdatei));
            else
            {
                var eintrag = archiv.GetEntry(Stildatei)
                    ?? throw new InvalidOperationException(Sprache.T("Das ist kein Stil-Paket — es fehlt die Datei stile.json."));
                using var leser = new StreamReader(eintrag.Open());
                inhalt = Lesen(leser.ReadToEnd());
            }

            // Image languages first: a renamed one must be renamed in the styles that use it.
            var umbenannt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var neueSprachen = 0;
            foreach (var b in inhalt.Bildsprachen.Where(b => b.Kennung.Trim().Length > 0))
            {
                bool dieselbe(Bildsprache x) => x.Name == b.Name && x.Rezept == b.Rezept && x.MitFigur == b.MitFigur;
                var da = sprachen.FirstOrDefault(x => string.Equals(x.Kennung.Trim(), b.Kennung.Trim(), StringComparison.OrdinalIgnoreCase));
                if (da is not null && dieselbe(da)) continue;
                // One taken over earlier under another id is found again by its content.
                if (sprachen.FirstOrDefault(dieselbe) is { } frueher)
                {
                    umbenannt[b.Kennung.Trim()] = frueher.Kennung;
                    continue;
                }
                if (da is not null)
                {
                    var frei = Bildsprachen.FreieKennung(sprachen, b.Kennung.Trim());
                    umbenannt[b.Kennung.Trim()] = frei;
                    p.Angepasst(Sprache.T("Bildsprache «{0}»", b.Name), b.Kennung,
                        Sprache.T("{0} (eine andere Bildsprache «{1}» gab es schon)", frei, b.Kennung));
                    b.Kennung = frei;
                }
                else
                    p.Uebernommen(Sprache.T("Bildsprache «{0}»", b.Name), string.Empty, Sprache.T("neu"));
                sprachen.Add(b);
                neueSprachen++;
            }

            int neu = 0, unterNeuemNamen = 0, gleich = 0, abgelegt = 0;
            var namen = new List<string>();
            foreach (var s in inhalt.Stile.Where(s => s.Name.Trim().Length > 0))
            {
                if (umbenannt.TryGetValue(s.Bildstil.Trim(), out var sprache)) s.Bildstil = sprache;
                abgelegt += DateienAblegen(archiv, s, streamingordner, musikordner, p);

                // A style equal in all but its name was taken over before (perhaps under a new name).
                if (stile.FirstOrDefault(x => Gleich(x, s)) is { } vorhanden)
                {
                    gleich++;
                    p.Uebernommen(Sprache.T("Stil «{0}»", s.Name), string.Empty,
                        Sprache.T("war schon da (gleich wie «{0}»)", vorhanden.Name), stil: vorhanden.Name);
                    continue;
                }
                var da = stile.FirstOrDefault(x => string.Equals(x.Name.Trim(), s.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (da is not null)
                {
                    var frei = Stilkatalog.FreierName(stile, s.Name.Trim());
                    p.Angepasst(Sprache.T("Stil «{0}»", s.Name), s.Name,
                        Sprache.T("{0} (einen anderen Stil «{1}» gab es schon)", frei, s.Name), stil: frei);
                    s.Name = frei;
                    unterNeuemNamen++;
                }
                else
                {
                    p.Uebernommen(Sprache.T("Stil «{0}»", s.Name), string.Empty, Sprache.T("neu"), stil: s.Name);
                    neu++;
                }
                // Two styles with the same mark play the same OBS sources.
                if (s.Quellenmarke.Length > 0 && stile.FirstOrDefault(x =>
                        string.Equals(x.Quellenmarke, s.Quellenmarke, StringComparison.OrdinalIgnoreCase)) is { } teilt)
                    p.Pruefen(Sprache.T("Quellenkennung «{0}»", s.Quellenkennung), s.Quellenkennung,
                        Sprache.T("auch «{0}» nutzt sie — beide spielen dieselben OBS-Quellen", teilt.Name), stil: s.Name);
                stile.Add(s);
                namen.Add(s.Name);
            }
            p.Ziel = string.Join(", ", namen);
            return new Ergebnis(new Einspielung(neu, unterNeuemNamen, gleich, neueSprachen, abgelegt), p);
        }
    }

    /// <summary>
    /// Legt die Dateien eines Stils aus dem Paket ab und lässt seine Felder auf sie zeigen — relativ
    /// zum Ordner, wo es geht. Liefert, wie viele neu abgelegt wurden.
    /// </summary>
    private static int DateienAblegen(ZipArchive? archiv, Stil s, string streamingordner, string musikordner, Importprotokoll p)
    {
        var neu = 0;
        foreach (var (feld, lesen, setzen, musik) in Felder)
        {
            var wert = lesen(s).Trim().Replace('\\', '/');
            if (wert.Length == 0) continue;
            var ordner = Grundordner(musik, streamingordner, musikordner);
            var eintrag = archiv?.GetEntry(wert);
            if (eintrag is null)
            {
                // Not in the package: a file of that name here is taken, otherwise it is reported.
                if (!File.Exists(Pfadhilfe.Voll(lesen(s), ordner)))
                    p.Fehlt(Sprache.T("{0} von «{1}»", Sprache.T(feld), s.Name), lesen(s),
                        Sprache.T("nicht im Paket und hier nicht da — Datei wählen"), stil: s.Name);
                continue;
            }
            if (ordner.Length == 0)
                throw new InvalidOperationException(Sprache.T("Es ist kein Streaming-Ordner eingetragen — dorthin kämen die Videos."));
            var ab = Paketablage.Ablegen(eintrag, ordner, Path.GetFileName(eintrag.Name));
            Designpaket.Vermerken(p, Sprache.T("{0} von «{1}»", Sprache.T(feld), s.Name), ab, stil: s.Name);
            if (ab.Ausgang != Paketablage.Ausgang.Vorhanden) neu++;
            setzen(s, Pfadhilfe.RelativWennMoeglich(ab.Voll, ordner));
        }
        return neu;
    }

    /// <summary>Gleichen sich die Stile in allem ausser dem Namen?</summary>
    private static bool Gleich(Stil a, Stil b)
    {
        var kopie = a.Kopie();
        kopie.Name = b.Name;
        return JsonSerializer.Serialize(kopie) == JsonSerializer.Serialize(b);
    }

    /// <summary>Beginnt die Datei wie ein Zip-Archiv («PK»)?</summary>
    private static bool IstZip(string datei)
    {
        using var s = File.OpenRead(datei);
        return s.ReadByte() == 'P' && s.ReadByte() == 'K';
    }

    /// <summary>Der Inhalt aus dem JSON — ein Objekt mit Stilen und Bildsprachen oder eine blosse Liste von Stilen.</summary>
    private static Inhalt Lesen(string json)
    {
        json = json.TrimStart('\uFEFF');
        using var doc = JsonDocument.Parse(json);
        var inhalt = doc.RootElement.ValueKind == JsonValueKind.Array
            ? new Inhalt { Stile = JsonSerializer.Deserialize<List<Stil>>(json) ?? [] }
            : JsonSerializer.Deserialize<Inhalt>(json) ?? new Inhalt();
        inhalt.Stile ??= [];
        inhalt.Bildsprachen ??= [];
        return inhalt;
    }
}
