namespace Sendezentrale.Highlights;

/// <summary>Ein Block auf der Zeitachse: genau der Ausschnitt, der später im
/// Schnittfilter steht. Überlappen benachbarte Momente, entsteht ein gemeinsamer
/// Block mit mehreren Momenten.</summary>
public sealed class Einheit
{
    public double Anfang { get; set; }

    public double Ende { get; set; }

    /// <summary>
    /// Never negative, even if Ende lies before Anfang.
    /// </summary>
    public double Dauer => Math.Max(0, Ende - Anfang);

    public bool Zusammengelegt => Momente.Count > 1;

    /// <summary>Der Block überlappte den vorigen, ist aber von ihm abgetrennt.</summary>
    public bool GetrenntVorher { get; set; }

    /// <summary>Der nächste Block ist von diesem abgetrennt.</summary>
    public bool GetrenntNachher { get; set; }

    public Kampfmoment Erste => Momente[0];

    public List<Kampfmoment> Momente { get; } = new();

    /// <summary>Die Momente mit ihrem Ausschnitt im Block: Jeder reicht bis zum
    /// Zeitpunkt des nächsten Moments.</summary>
    public IReadOnlyList<(Kampfmoment Moment, double Anfang, double Ende)> Teile()
    {
        var teile = new List<(Kampfmoment, double, double)>();
        for (var i = 0; i < Momente.Count; i++)
        {
            // The first part starts at the block start, not at its moment; inner bounds are
            // clamped into the block, and Math.Max keeps each part at least zero long.
            var anfang = i == 0 ? Anfang : Math.Clamp(Momente[i].Sekunde, Anfang, Ende);
            var ende = i == Momente.Count - 1 ? Ende : Math.Clamp(Momente[i + 1].Sekunde, Anfang, Ende);
            teile.Add((Momente[i], anfang, Math.Max(anfang, ende)));
        }
        return teile;
    }
}

/// <summary>Bestimmt aus den Highlight-Grenzen die Blöcke, in die die Aufnahme
/// geschnitten wird.</summary>
public static class Schnittplan
{
    /// <summary>Gibt den Momenten einer zusammengelegten Einheit eine gemeinsame
    /// Nummer: die erste, die nicht 0 ist. Liefert, ob sich etwas geändert hat.</summary>
    public static bool Angleichen(IEnumerable<Einheit> einheiten)
    {
        var geaendert = false;
        foreach (var einheit in einheiten.Where(e => e.Zusammengelegt))
        {
            // If every moment has 0, nummer stays 0 and all are set to 0.
            var nummer = einheit.Momente.Select(m => m.ShortNummer).FirstOrDefault(n => n != 0);
            foreach (var teil in einheit.Momente.Where(m => m.ShortNummer != nummer))
            {
                teil.ShortNummer = nummer;
                geaendert = true;
            }
        }
        return geaendert;
    }

    /// <summary>Blöcke aus den Highlight-Grenzen; ein Moment, der vor dem Ende des
    /// vorigen Blocks beginnt, kommt in dessen Block, außer er ist als getrennt
    /// markiert.</summary>
    public static List<Einheit> Einheiten(IEnumerable<Kampfmoment> momente, Highlightplan plan)
    {
        var tat = plan.Gebaendigt();
        var einheiten = new List<Einheit>();
        foreach (var moment in momente.OrderBy(m => m.Sekunde))
        {
            var anfang = moment.Anfang(tat);
            var ende = moment.Ende(tat);
            var letzte = einheiten.Count > 0 ? einheiten[^1] : null;
            // Tolerance of 0.001 seconds: blocks that merely touch, or overlap by rounding error,
            // are not merged.
            if (letzte != null && anfang < letzte.Ende - 0.001)
            {
                if (!moment.Getrennt)
                {
                    letzte.Momente.Add(moment);
                    // Max, because a moment that begins later can still end before the current
                    // block end.
                    letzte.Ende = Math.Max(letzte.Ende, ende);
                }
                else
                {
                    // Getrennter Moment: Die Grenze liegt in der Mitte der
                    // Überlappung, zwischen den beiden Zeitpunkten und mindestens
                    // eine halbe Sekunde nach dem Anfang des vorigen Blocks.
                    var trennung = (anfang + letzte.Ende) / 2;
                    var vorige = letzte.Momente;
                    // Example: previous end 20, new start 16 gives 18; with the last previous
                    // moment at 19 and the new one at 25 the cut moves to 19.
                    trennung = Math.Clamp(trennung, vorige[^1].Sekunde, moment.Sekunde);
                    // The previous block keeps at least 0.5 seconds, and the new block is also at
                    // least 0.5 seconds long.
                    trennung = Math.Max(trennung, letzte.Anfang + 0.5);
                    letzte.Ende = Math.Min(letzte.Ende, trennung);
                    letzte.GetrenntNachher = true;
                    anfang = Math.Max(anfang, trennung);
                    einheiten.Add(new Einheit
                    {
                        Anfang = anfang, Ende = Math.Max(ende, anfang + 0.5),
                        GetrenntVorher = true,
                    });
                    var getrennt = einheiten[^1];
                    getrennt.Momente.Add(moment);
                }
            }
            else
            {
                var einheit = new Einheit { Anfang = anfang, Ende = ende };
                einheit.Momente.Add(moment);
                einheiten.Add(einheit);
            }
        }
        return einheiten;
    }

    /// <summary>Zahl der Überschneidungen: zusammengelegte und abgetrennte Momente.</summary>
    public static int Ueberschneidungen(IReadOnlyList<Einheit> einheiten) =>
        einheiten.Sum(e => e.Momente.Count - 1) +
        einheiten.Count(e => e.GetrenntVorher);
}
