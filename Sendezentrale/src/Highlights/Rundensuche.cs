using System.Text.RegularExpressions;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>Runde für Runde in der Aufnahme, aus den abgelesenen Bildtexten.</summary>
public static class Rundensuche
{
    private static readonly Regex Wort =
        new(@"[\p{L}\p{N}][\p{L}\p{N}\-']*", RegexOptions.Compiled);

    /// <summary>Breite, in der ganze Bilder zum Lesen erzeugt werden.</summary>
    public const int Lesebreite = 1280;

    /// <summary>Zeitspanne in Sekunden, in der gelesene Karten und Ausgänge noch
    /// zusammengehören.</summary>
    public const double Ladezeit = 180;

    /// <summary>Wörter eines abgelesenen Bildes.</summary>
    public static List<string> Worte(string text) =>
        Wort.Matches(text).Select(m => m.Value).ToList();

    /// <summary>Deutet die abgelesenen Texte zu Runden: Anfang bei der Karte,
    /// Ausgang bei Sieg oder Niederlage, Ende beim Ausgang.</summary>
    public static List<Runde> Deuten(
        IEnumerable<(double Sekunde, string Text)> bilder, Rundenwoerter woerter, double dauer)
    {
        var teile = woerter.Beginn.Where(w => w.Trim().Length > 0).ToList();
        var siegwoerter = woerter.Sieg.Where(w => w.Trim().Length > 0).ToList();
        var niederlagen = woerter.Niederlage.Where(w => w.Trim().Length > 0).ToList();
        var endwoerter = woerter.Ende.Where(w => w.Trim().Length > 0).ToList();
        var ausgaenge = woerter.Ausgaenge
            .Where(a => a.Name.Trim().Length > 0)
            .Select(a => (Name: a.Name.Trim(), Woerter: a.Woerter.Where(w => w.Trim().Length > 0).ToList()))
            .Where(a => a.Woerter.Count > 0).ToList();

        var runden = new List<Runde>();
        var spielstaende = new Dictionary<Runde, Dictionary<string, int>>();
        Runde? runde = null;
        var erwartetBeginn = true;
        double? beginnGelesen = null;
        bool? mitVorlauf = null;

        foreach (var (sekunde, gelesen) in bilder.OrderBy(b => b.Sekunde))
        {
            var wortmenge = Rundensuche.Worte(gelesen);
            if (wortmenge.Count == 0) continue;

            if (teile.Any(w => Drin(wortmenge, w)))
            {
                // A map word opens a new round only when none is open, the previous one has ended,
                // or more than Ladezeit seconds have passed since the open round began; otherwise
                // repeated map screens within the load time count as the same round.
                if (runde == null || erwartetBeginn || sekunde - runde.Anfang > Ladezeit)
                {
                    // Eine noch offene Runde endet mit der neuen Karte.
                    var fortsetzung = runde != null && !erwartetBeginn;
                    if (fortsetzung)
                        runde!.Ende = sekunde;
                    // Ob der ersten Runde ein gelesener Ausgang vorausging.
                    mitVorlauf ??= beginnGelesen != null;
                    runde = new Runde { Nummer = runden.Count + 1, Anfang = sekunde, Ende = dauer };
                    runden.Add(runde);
                    spielstaende[runde] = new Dictionary<string, int>();
                    erwartetBeginn = false;
                }
                var zettel = Kartenname(gelesen, woerter.Beginn);
                if (zettel != null)
                    spielstaende[runde][zettel] = spielstaende[runde].GetValueOrDefault(zettel) + 1;
            }
            else
            {
                // Order of precedence per frame: victory words, then defeat words, then the first
                // configured outcome with a matching word, then plain end words as an empty
                // outcome; null means the frame is ignored.
                var ausgang = siegwoerter.Any(w => Drin(wortmenge, w))
                    ? "Sieg"
                    : niederlagen.Any(w => Drin(wortmenge, w))
                        ? "Niederlage"
                        : ausgaenge.FirstOrDefault(a => a.Woerter.Any(w => Drin(wortmenge, w))).Name ??
                          (endwoerter.Any(w => Drin(wortmenge, w)) ? string.Empty : null);
                if (ausgang == null) continue;
                if (runde != null && !erwartetBeginn)
                {
                    runde.Ende = sekunde;
                    runde.Ausgang = ausgang;
                    runde.EndeGelesen = true;
                    erwartetBeginn = true;
                    beginnGelesen = sekunde;
                }
                else
                {
                    // Ein Ausgang kurz nach dem vorigen gehört noch zu diesem.
                    if (beginnGelesen is { } b && sekunde - b <= Ladezeit)
                    {
                        beginnGelesen = sekunde;
                        continue;
                    }
                    // Erster Ausgang gleich am Anfang der Aufnahme: nur vormerken.
                    if (beginnGelesen == null && sekunde <= Ladezeit)
                    {
                        beginnGelesen = sekunde;
                        continue;
                    }
                    mitVorlauf ??= beginnGelesen != null;
                    // No map word was seen: the round starts at the previous outcome, or at 0 when
                    // none was read.
                    var anfang = beginnGelesen ?? 0;
                    runde = new Runde
                    {
                        Nummer = runden.Count + 1, Anfang = anfang, Ende = sekunde,
                        Ausgang = ausgang, EndeGelesen = true,
                    };
                    runden.Add(runde);
                    spielstaende[runde] = new Dictionary<string, int>();
                    erwartetBeginn = true;
                    beginnGelesen = sekunde;
                }
            }
        }

        // Ging der ersten Runde kein gelesener Ausgang voraus, beginnt sie mit der Aufnahme.
        if (runden.Count > 0 && mitVorlauf == false)
            runden[0].Anfang = 0;

        // Rest nach dem letzten Ausgang: eine Runde bis zum Ende der Aufnahme.
        if (erwartetBeginn && beginnGelesen is { } beginn && dauer - beginn > Ladezeit)
        {
            var letzte = new Runde { Nummer = runden.Count + 1, Anfang = beginn, Ende = dauer };
            runden.Add(letzte);
            spielstaende[letzte] = new Dictionary<string, int>();
        }

        // The map is the name read most often in the round; ties go to the name that sorts first
        // by ordinal key order.
        foreach (var (gezaehlt, stand) in spielstaende)
            if (stand.Count > 0)
                gezaehlt.Karte = stand.OrderByDescending(s => s.Value).ThenBy(s => s.Key).First().Key;

        return runden;
    }

    /// <summary>Der Kartenname nach dem Beginnwort: das erste der sechs folgenden
    /// Worte mit mindestens drei Buchstaben, ohne Bindestrich, überwiegend
    /// großgeschrieben und selbst kein Beginnwort.</summary>
    public static string Kartenname(string text, IEnumerable<string> beginnWoerter)
    {
        var worte = Wort.Matches(text).Select(m => m.Value).ToList();
        var fragen = beginnWoerter.Select(Feeddeutung.Normalisieren).Where(w => w.Length > 0).ToList();
        // The start word is located by the same fuzzy match as in Drin, but only against single
        // words, so a multi-word start phrase never matches here.
        var index = worte.FindIndex(w => beginnWoerter.Any(b => Drin(new[] { w }, b)));
        if (index < 0) return null!;
        foreach (var kandidat in worte.Skip(index + 1).Take(6))
        {
            var buchstaben = kandidat.Where(char.IsLetter).ToArray();
            if (buchstaben.Length < 3 || kandidat.Contains('-')) continue;
            // At least three quarters of the letters must be uppercase, e.g. 4 letters need 3
            // capitals.
            if (buchstaben.Count(char.IsUpper) < buchstaben.Length * 0.75) continue;
            if (fragen.Contains(Feeddeutung.Normalisieren(kandidat))) continue;
            return new string(buchstaben).ToUpperInvariant();
        }
        return null!;
    }

    /// <summary>Taucht das Wort oder die Wortfolge in der Wortmenge auf?</summary>
    public static bool Drin(IReadOnlyList<string> worte, string ausdruck)
    {
        var wortmenge = Worte(ausdruck);
        if (wortmenge.Count == 0) return false;
        // Sliding window: the phrase must appear as consecutive words; a phrase longer than the
        // frame's word list never matches.
        for (var i = 0; i + wortmenge.Count <= worte.Count; i++)
        {
            var erkannt = true;
            for (var j = 0; j < wortmenge.Count && erkannt; j++)
            {
                var wirklich = worte[i + j];
                var gelesen = Feeddeutung.Normalisieren(wirklich);
                var erwartet = Feeddeutung.Normalisieren(wortmenge[j]);
                // For words of six or more normalised characters, edit distance up to 20% rounded
                // down is tolerated: 6 to 9 characters allow 1 error, 10 to 14 allow 2.
                if (erwartet.Length < 6)
                    // Kurze Wörter zählen nur genau gleich und in Großbuchstaben.
                    erkannt = gelesen == erwartet && wirklich.Where(char.IsLetter).All(char.IsUpper);
                else
                    erkannt = gelesen == erwartet || Feeddeutung.Abstand(gelesen, erwartet) <= Math.Floor(erwartet.Length * 0.2);
            }
            if (erkannt) return true;
        }
        return false;
    }

    private static List<string> Normal(IEnumerable<string> woerter) =>
        woerter.Select(Feeddeutung.Normalisieren).Where(w => w.Length > 0).ToList();

    /// <summary>Sucht alle Runden in der Aufnahme: Schlüsselbilder lesen, bei einer
    /// Karte ohne lesbaren Namen das ganze Bild lesen, dann die Texte deuten.</summary>
    public static async Task<List<Runde>> SuchenAsync(
        string ffmpeg, string aufnahme, Rundenwoerter woerter, string arbeitsordner,
        IProgress<(double gelesen, double dauer)>? melden = null,
        CancellationToken abbruch = default,
        Leseablage.Stand? weiter = null, Action<Leseablage.Stand>? sichern = null)
    {
        if (!Feedleser.Verfuegbar)
            throw new InvalidOperationException(
                Sprache.T("Die Texterkennung von Windows steht nicht zur Verfügung."));
        var dauer = await Filmabtastung.DauerAsync(ffmpeg, aufnahme, abbruch);
        var ordner = Path.Combine(arbeitsordner, "runden");
        var texte = (weiter?.Texte ?? new List<Leseablage.Bildtext>())
            .Select(t => (t.Sekunde, t.Text)).ToList();
        var bereiche = woerter.Bereiche.Where(b => b.Gueltig).Cast<Filmabtastung.Feedzone>().ToList();
        double? karteGelesen = null;
        // A saved state resumes after its Bis second, and its texts are kept, so earlier frames
        // are not read again.
        var start = weiter?.Bis ?? 0.0;
        while (start < dauer)
        {
            abbruch.ThrowIfCancellationRequested();
            // The recording is processed in blocks of at most 600 seconds; after each block
            // progress is reported and the state saved for resuming.
            var laenge = Math.Min(600.0, dauer - start);
            // With configured regions each key frame yields several crops; otherwise one full
            // frame at Lesebreite is wrapped as a single-file list so both cases share the loop.
            var bilder = bereiche.Count > 0
                ? await Filmabtastung.SchluesselbilderAsync(
                    ffmpeg, aufnahme, start, laenge, bereiche, ordner, 0, abbruch)
                : (await Filmabtastung.SchluesselbilderAsync(
                    ffmpeg, aufnahme, start, laenge, (Filmabtastung.Feedzone?)null, ordner, 0, abbruch,
                    Lesebreite))
                    .Select(b => (b.Item1, (IReadOnlyList<string>)new[] { b.Item2 })).ToList();
            foreach (var (sekunde, dateien) in bilder)
            {
                abbruch.ThrowIfCancellationRequested();
                try
                {
                    var teile = new System.Collections.Generic.List<string>();
                    foreach (var kreis in dateien) teile.Add(string.Join(
                        " ", (await Feedleser.LesenAsync(kreis, abbruch)).Select(w => w.Text)));
                    var text = string.Join(" ", teile);
                    // Beginnwort in den Bereichen gelesen?
                    if (bereiche.Count > 0 && woerter.Beginn.Any(
                        w => w.Trim().Length > 0 && Drin(Rundensuche.Worte(text), w)))
                    {
                        if (Kartenname(text, woerter.Beginn) != null) karteGelesen = sekunde;
                        else if (karteGelesen is { } gelesen && sekunde - gelesen <= Ladezeit) { }
                        else
                        {
                            karteGelesen = sekunde;
                            // Kein Kartenname in den Bereichen: das ganze Bild lesen.
                            var ganz = await Filmabtastung.EinzelbildAsync(ffmpeg, aufnahme,
                                sekunde, Path.Combine(ordner, "ganz.jpg"), abbruch, Lesebreite);
                            if (ganz.Length > 0)
                            {
                                var ganzText = string.Join(
                                    " ", (await Feedleser.LesenAsync(ganz, abbruch)).Select(w => w.Text));
                                // The full-frame text replaces the region text only if it actually
                                // yields a map name.
                                if (Kartenname(ganzText, woerter.Beginn) != null) text = ganzText;
                                try { File.Delete(ganz); } catch (IOException) { }
                            }
                        }
                    }
                    texte.Add((sekunde, text));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must propagate; the general catch below would otherwise swallow
                    // it.
                    throw;
                }
                catch (Exception)
                {
                    // Ein unlesbares Bild kostet nur dieses Bild, nicht die Suche.
                }
                melden?.Report((sekunde, dauer));
                // Frame files are deleted even when reading failed, since the catch above does not
                // leave the loop.
                foreach (var kreis in dateien) try { File.Delete(kreis); } catch (IOException) { }
            }
            melden?.Report((Math.Min(dauer, start + 600), dauer));
            sichern?.Invoke(new Leseablage.Stand
            {
                Bis = Math.Min(dauer, start + 600), Dauer = dauer,
                Texte = texte.Select(t => new Leseablage.Bildtext(t.Sekunde, t.Text)).ToList(),
            });
            start += 600;
        }
        try { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); } catch (IOException) { }
        return Rundensuche.Deuten(texte, woerter, dauer);
    }
}
