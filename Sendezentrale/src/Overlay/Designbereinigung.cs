namespace Sendezentrale.Overlay;

/// <summary>
/// Bringt ein <see cref="Overlaydesign"/> in Ordnung und meldet in lesbaren Sätzen,
/// was dabei geändert wurde.
/// </summary>
public static class Designbereinigung
{
    /// <summary>
    /// Changes the design in place and returns one message per change; an empty list means nothing
    /// was changed.
    /// </summary>
    public static IReadOnlyList<string> Bereinigen(Overlaydesign d)
    {
        var meldungen = new List<string>();

        // Ebenen ohne eigenen Inhalt: ein Text ohne Text, ein Bild ohne Datei.
        foreach (var e in d.Ebenen.Where(e => !Zeigbar(e)).ToList())
        {
            d.Ebenen.Remove(e);
            // Removes the element that belongs to the dropped layer so it doesn't remain as an
            // element pointing to a missing layer.
            var kinder = d.Elemente.RemoveAll(x => x.IstEbene && x.EbenenKennung == e.Kennung);
            meldungen.Add($"Leere Ebene «{Name(e)}» entfernt ({(e.BrauchtDatei ? "keine Datei" : "kein Text")})"
                + (kinder > 0 ? " samt Element" : string.Empty) + ".");
        }

        // Elemente ohne Ebene, die nirgends gezeichnet werden.
        foreach (var el in d.Elemente.Where(x => !x.IstEbene && OhneZeichner(x)).ToList())
        {
            d.Elemente.Remove(el);
            meldungen.Add($"«{el.Anzeigename}» ({Elementtypen.Text_(el.Typ)}) ohne Ebene entfernt — wurde nirgends gezeichnet.");
        }

        // Was nicht ins Thumbnail darf: dort zeigt OBS nur das Bild.
        var bild = d.Szenen.Where(s => s.Rolle == "bild")
            .Select(s => s.Kennung).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Thumbnail scenes are taken off every element; elements left with no scene are removed
        // only when they are not layers.
        foreach (var el in d.Elemente.Where(x => x.Szenen.Any(bild.Contains)).ToList())
        {
            el.Szenen.RemoveAll(bild.Contains);
            if (el.Szenen.Count == 0 && !el.IstEbene)
            {
                d.Elemente.Remove(el);
                meldungen.Add("«" + el.Anzeigename + "» lag nur im Thumbnail — entfernt (dort zeigt OBS nur das Bild).");
            }
            else meldungen.Add("«" + el.Anzeigename + "» aus dem Thumbnail genommen (dort zeigt OBS nur das Bild).");
        }

        // Verweise ins Leere — alte Szenenkennungen oder gelöschte Elemente.
        var verwaist = Elementliste.Aufraeumen(d.Elemente, d.Szenen);
        if (verwaist > 0) meldungen.Add($"{verwaist} Verweis(e) auf Szenen oder Elemente, die es nicht mehr gibt, entfernt.");

        // Ebenen und Elemente gehören paarweise zusammen.
        if (Designmodellumzug.EbenenAbgleichen(d)) meldungen.Add("Ebenen und Elemente abgeglichen.");

        // Die Karten jeder Ebene nach den Szenen ihres Elements.
        foreach (var el in d.Elemente.Where(x => x.IstEbene).ToList())
        {
            var ebene = d.Ebenen.FirstOrDefault(x => x.Kennung == el.EbenenKennung);
            // Modi is saved before the move so the message can show the cards before and after.
            var vorher = ebene?.Modi;
            if (ebene is not null) Designmodellumzug.InsElement(d, ebene, null);
            Designmodellumzug.ZurueckInEbene(d, el);
            // Nur Umzüge melden, die die Karten wirklich ändern.
            if (ebene is not null && !Gleich(vorher, ebene.Modi))
                meldungen.Add($"Karten von «{el.Anzeigename}» nach seinen Szenen: {Anzeige(vorher)} → {Anzeige(ebene.Modi)}.");
        }

        // Dieselbe Kennung zweimal.
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var el in d.Elemente)
        {
            if (gesehen.Add(el.Kennung)) continue;
            // Only the second and later duplicates get a new key; the first one seen keeps its own
            // key.
            el.Kennung = Guid.NewGuid().ToString("N")[..8];
            meldungen.Add("«" + el.Anzeigename + "» hatte dieselbe Kennung wie ein anderes Element — neu vergeben.");
        }
        return meldungen;
    }

    private static bool Zeigbar(Ebene e)
    {
        // Fremde Arten bleiben.
        if (!Ebenenarten.Bekannt(e.Art)) return true;
        if (e.BrauchtDatei) return e.Dateiname().Length > 0;
        return !e.IstText || e.Text.Trim().Length > 0;
    }

    /// <summary>
    /// Ob ein Element ohne Ebene nirgends gezeichnet wird: Bild, Rahmen, Form und
    /// ein Text, der keine Karte ist.
    /// </summary>
    private static bool OhneZeichner(Designelement el)
    {
        var typ = el.Typ;
        if (typ is Elementtypen.Bild or Elementtypen.Rahmen or Elementtypen.Form) return true;
        return typ == Elementtypen.Text && !Overlaydesign.IstKarte(el);
    }

    private static string Name(Ebene e)
        => e.Name.Trim().Length > 0 ? e.Name.Trim() : e.Art;

    // Die Reihenfolge der Karten zählt nicht: "a,b" ist dasselbe wie "b,a".
    private static bool Gleich(string? a, string? b) => Teile(a).SetEquals(Teile(b));

    /// <summary>
    /// Blank entries are dropped, so "a,,b " gives the set {a, b}.
    /// </summary>
    private static HashSet<string> Teile(string? modi)
        => (modi ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string Anzeige(string? modi)
        => Teile(modi).Count > 0 ? string.Join(", ", Teile(modi).OrderBy(x => x)) : "keine";
}
