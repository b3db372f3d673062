namespace Sendezentrale.Overlay;

/// <summary>
/// Die Fremdoverlays im Design und ihre Designelemente vom Typ <c>fremd</c>.
/// </summary>
public static class Fremdelemente
{
    /// <summary>Das Designelement eines Fremdoverlays.</summary>
    public static Designelement? Element(Overlaydesign d, Fremdoverlay f)
        => d.Elemente.FirstOrDefault(e => e.Typ == "fremd" && e.Fremd == f.Kennung);

    /// <summary>Der Fremdoverlay eines Designelements.</summary>
    public static Fremdoverlay? Overlay(Overlaydesign d, Designelement el)
        => el.Typ == "fremd" ? d.Fremdoverlays.FirstOrDefault(f => f.Kennung == el.Fremd) : null;

    /// <summary>Bringt Fremdoverlays und ihre Elemente in Einklang.
    /// Gibt zurück, ob sich etwas geändert hat.</summary>
    public static bool Sicherstellen(Overlaydesign d)
    {
        var geaendert = false;

        // Doppelte Kennungen bekommen eine neue.
        foreach (var gruppe in d.Fremdoverlays.GroupBy(f => f.Kennung).Where(g => g.Count() > 1))
        {
            // The first overlay keeps the shared id, so existing elements stay attached to it, and
            // every later duplicate gets a fresh 8-character id.
            foreach (var doppelt in gruppe.Skip(1))
            {
                doppelt.Kennung = Guid.NewGuid().ToString("N")[..8];
                geaendert = true;
            }
        }

        // Fremdoverlays ohne Element bekommen eines in den Szenen ihrer Modi.
        foreach (var f in d.Fremdoverlays.Where(f => Element(d, f) is null))
        {
            // Modes are compared trimmed and lower-cased; empty entries are dropped.
            var modi = (f.Modi ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m => m.ToLowerInvariant()).ToHashSet();

            var immer = modi.Contains($"{Overlaymodi.Start},{Overlaymodi.Intro},{Overlaymodi.Live},{Overlaymodi.Pause},{Overlaymodi.Ende}");
            // Image scenes never get the element. Other scenes qualify only if their role maps to
            // one of the overlay's modes.
            d.Elemente.Add(new Designelement
            {
                Typ = "fremd",
                Name = f.Name.Trim().Length > 0 ? f.Name.Trim() : "Fremdes Overlay",
                Fremd = f.Kennung,
                An = f.An,
                Szenen = d.Szenen
                    .Where(s => s.Rolle != "bild"
                        && Szenenrollen.Modus(s.Rolle) is { } m && (immer || modi.Contains(m)))
                    .Select(s => s.Kennung).ToList(),
            });
            geaendert = true;
        }

        // Elemente ohne Fremdoverlay fallen weg.
        var vorhanden = d.Fremdoverlays.Select(f => f.Kennung).ToHashSet();
        // Runs after the additions, so only elements whose overlay is gone are removed.
        if (d.Elemente.RemoveAll(e => e.Typ == "fremd" && !vorhanden.Contains(e.Fremd)) > 0)
        {
            geaendert = true;
        }

        // Schalter und Name des Elements gelten auch für den Fremdoverlay.
        foreach (var el in d.Elemente.Where(e => e.Typ == "fremd"))
        {
            // The element is the source of truth: its switch and trimmed name are copied onto the
            // overlay. A blank element name leaves the overlay's name as it is.
            if (Overlay(d, el) is { } f)
            {
                if (f.An != el.An)
                {
                    f.An = el.An;
                    geaendert = true;
                }

                if (el.Name.Trim().Length > 0 && f.Name != el.Name.Trim())
                {
                    f.Name = el.Name.Trim();
                    geaendert = true;
                }
            }
        }

        return geaendert;
    }

    /// <summary>Die Szenen, in denen der Fremdoverlay zu sehen ist – leer, wenn sein Element fehlt oder aus ist.</summary>
    public static List<string> Szenen(Overlaydesign d, Fremdoverlay f)
        => Element(d, f) is { An: true } el ? Overlayhtml.SzenenVon(d, [el]) : [];

    /// <summary>
    /// Fügt einen Fremdoverlay hinzu und legt sein Element in den angegebenen Szenen an.
    /// </summary>
    public static Designelement Anlegen(Overlaydesign d, Fremdoverlay f, IEnumerable<string> szenen)
    {
        d.Fremdoverlays.Add(f);
        var el = new Designelement
        {
            Typ = "fremd",
            Name = f.Name,
            Fremd = f.Kennung,
            An = f.An,
            Szenen = szenen.ToList(),
        };
        d.Elemente.Add(el);
        return el;
    }
}
