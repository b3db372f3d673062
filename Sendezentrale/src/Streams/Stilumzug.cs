namespace Sendezentrale.Streams;

/// Stile sind eine eigene Einrichtung. Damit die Liste nicht verlorengeht, übernimmt sie sie an genau
/// einer Stelle: aus der Liste eines vorhandenen Designs, aus den alten Angaben der Streams, und im
/// äußersten Fall die Vorgaben. Das befüllt leere Felder und verwirft nichts, was der Nutzer angelegt hat.
public static class Stilumzug
{
    /// Nötig, solange keine Liste einen benannten Stil hat — eine leere Liste zählt als keine.
    public static bool Noetig(IEnumerable<Stil> global) =>
        (global ?? Array.Empty<Stil>()).All(s => s.Name.Trim().Length == 0);

    /// Liste und Hinweise in einem Zug: erst die Designs, dann die alten Angaben. Ein Stil, der schon
    /// unter seinem Namen da ist, wird nur in seinen leeren Feldern ergänzt.
    public static (List<Stil> Stile, IReadOnlyList<string> Hinweise) Sammeln(
        IEnumerable<Overlay.Overlaydesign> designs,
        IEnumerable<Streamstil>? alt = null)
    {
        // Designs go first, so a style named in a design keeps the design's values, and old
        // settings and defaults can only fill fields the design left empty.
        var stile = new List<Stil>();
        var hinweise = new List<string>();

        foreach (var design in designs ?? Array.Empty<Overlay.Overlaydesign>())
        {
            foreach (var s in design.Hintergrund.Stile.Where(s => s.Name.Trim().Length > 0))
            {
                // Names are matched trimmed and case-insensitively, so " Comic" and "comic" count
                // as one style and the first one seen keeps its spelling.
                var bekannt = stile.FirstOrDefault(x =>
                    string.Equals(x.Name.Trim(), s.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (bekannt is null)
                {
                    // The design's style is copied, so filling in empty fields later never changes
                    // the design's own list.
                    stile.Add(s.Kopie());
                    hinweise.Add(Sprachen.Sprache.T("«{0}» aus dem Design «{1}» übernommen.", s.Name, design.Name));
                    continue;
                }
                // A second design with the same style name fills only the fields still empty;
                // earlier designs win.
                var nachgefuellt = Nachfuellen(bekannt, s);
                if (nachgefuellt.Count > 0)
                    hinweise.Add(Sprachen.Sprache.T("«{0}»: {1} aus dem Design «{2}» nachgetragen.",
                        s.Name, string.Join(", ", nachgefuellt), design.Name));
            }
        }

        // Old settings are converted into a Stil with a trimmed name, and are then added or used
        // to fill gaps by the same rules as designs.
        foreach (var s in (alt ?? Array.Empty<Streamstil>()).Where(s => s.Name.Trim().Length > 0))
        {
            var bekannt = stile.FirstOrDefault(x => string.Equals(x.Name.Trim(), s.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (bekannt is null) { stile.Add(AusStreamstil(s)); hinweise.Add(Sprachen.Sprache.T("«{0}» aus den alten Einstellungen übernommen.", s.Name)); }
            else
            {
                var nachgefuellt = Nachfuellen(bekannt, AusStreamstil(s));
                if (nachgefuellt.Count > 0)
                    hinweise.Add(Sprachen.Sprache.T("«{0}»: {1} aus den alten Einstellungen nachgetragen.",
                        s.Name, string.Join(", ", nachgefuellt)));
            }
        }

        // Defaults are added only when neither designs nor old settings gave a named style, so
        // they never sit beside styles the user created.
        if (stile.Count == 0)
        {
            stile.AddRange(Stilkatalog.Vorgaben());
            hinweise.Add(Sprachen.Sprache.T("Keine Stile gefunden — «Normal» und «Comic» angelegt."));
        }

        return (stile, hinweise);
    }

    /// Was der Ziel-Stil noch nicht hat, kommt aus dem Quell-Stil. Gefüllt wird nur, was leer ist —
    /// ein Stil, der schon ein Intro hat, bekommt kein anderes übergestülpt.
    /// Was ein Feld heißt, steht in den Worten des Nutzers.
    static List<string> Nachfuellen(Stil ziel, Stil quelle)
    {
        var gefuellt = new List<string>();
        void fuellen(string was, Func<Stil, string> lesen, Action<string> setzen)
        {
            // A field counts as empty when it is blank after trimming; a source that is blank too
            // fills nothing and adds no label.
            if (lesen(ziel).Trim().Length > 0 || lesen(quelle).Trim().Length == 0) return;
            // The source value is written untrimmed; only the test for emptiness trims.
            setzen(lesen(quelle));
            // The label is translated when it is recorded, so the returned list goes straight into
            // the user-facing notes.
            gefuellt.Add(Sprachen.Sprache.T(was));
        }

        fuellen("Kennung", s => s.Quellenkennung, w => ziel.Quellenkennung = w);
        fuellen("Intro", s => s.Startvideo, w => ziel.Startvideo = w);
        fuellen("Intro-Schlussbild", s => s.Startschlussbild, w => ziel.Startschlussbild = w);
        fuellen("Pausenschleife", s => s.Pausenvideo, w => ziel.Pausenvideo = w);
        fuellen("Outro", s => s.Endvideo, w => ziel.Endvideo = w);
        fuellen("Outro-Schlussbild", s => s.Endschlussbild, w => ziel.Endschlussbild = w);
        fuellen("Vorlagebild", s => s.Referenzbild, w => ziel.Referenzbild = w);
        fuellen("Bildanweisung", s => s.Bildanweisung, w => ziel.Bildanweisung = w);

        return gefuellt;
    }

    /// <summary>
    /// Bildstil is carried over here but is not among the fields Nachfuellen fills, so an existing
    /// style never gets its Bildstil from old settings.
    /// </summary>
    static Stil AusStreamstil(Streamstil s) => new()
    {
        Name = s.Name.Trim(), Quellenkennung = s.Quellenkennung,
        Startvideo = s.Startvideo, Startschlussbild = s.Startschlussbild,
        Pausenvideo = s.Pausenvideo, Endvideo = s.Endvideo, Endschlussbild = s.Endschlussbild,
        Bildstil = s.Bildstil, Referenzbild = s.Referenzbild, Bildanweisung = s.Bildanweisung,
    };
}
