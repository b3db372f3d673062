namespace Sendezentrale.Overlay;

/// <summary>
/// Der Modellumzug: bringt ein Design aus den alten Bausteinfeldern (An, Modi, Ecke, Lage je
/// Baustein) in Szenen und Elemente, und hält die Ebenen und ihre Elemente paarweise beisammen —
/// jede <see cref="Ebene"/> hat genau ein Element mit ihrer Kennung.
/// </summary>
public static class Designmodellumzug
{
    /// <summary>Muss das Design noch umziehen? Solange seine Modellversion älter ist als die aktuelle.</summary>
    public static bool Noetig(Overlaydesign d) => d.Modellversion < Overlaydesign.AktuelleModellversion;

    /// <summary>
    /// Zieht das Design ins aktuelle Modell: ohne Szenen bekommt es den Szenenstapel aus den alten
    /// Szenennamen des Hintergrunds, ohne eigene Elemente die Standardinhalte aus den alten
    /// Bausteinfeldern; danach bekommen die Ebenen ihre Elemente.
    /// </summary>
    public static void Umziehen(Overlaydesign d)
    {
        var h = d.Hintergrund;
        if (d.Szenen.Count == 0)
        {
            void Szene(string name, string rolle, int sekunden = 0)
            {
                if ((name ?? string.Empty).Trim().Length > 0)
                    d.Szenen.Add(new Designszene { Name = name!.Trim(), Rolle = rolle, Sekunden = Math.Max(0, sekunden) });
            }
            Szene(h.Bildszene, Szenenrollen.Bild, h.BildSekunden);
            Szene(h.Startszene, Szenenrollen.Start);
            Szene(h.Introszene, Szenenrollen.Intro, h.IntroSekunden);
            Szene(h.Liveszene, Szenenrollen.Live);
            Szene(h.Pausenszene, Szenenrollen.Pause);
            Szene(h.Endszene, Szenenrollen.Ende);
        }

        // Standardinhalte nur für ein Design, das noch keine eigenen Elemente hat.
        if (!d.Elemente.Any(e => !e.IstEbene))
        {
            var startlage = d.LageStartkarte ?? Ecke(d, d.StartEcke, Elementtypen.Text, "Startkarte");
            if (!d.OhneSpielElement) Dazu(d, Elementtypen.Spiel, true, Modisaetze.NurLive, null);
            Dazu(d, Elementtypen.Kamera, d.KameraAn, d.KameraModi, d.LageKamera);
            Dazu(d, Elementtypen.Paneel, d.PaneelAn, d.PaneelModi, d.LagePaneel);
            Dazu(d, Elementtypen.Titelleiste, d.TitelleisteAn, d.TitelleisteModi, null);
            Dazu(d, Elementtypen.Laufband, d.TickerAn, d.TickerModi, null);
            Dazu(d, Elementtypen.Logo, d.LogoAn, d.LogoModi, d.LageLogo ?? Ecke(d, d.LogoEcke, Elementtypen.Logo));
            Dazu(d, Elementtypen.Sozial, d.SozialAn, d.SozialModi, d.LageSozial ?? Ecke(d, d.SozialEcke, Elementtypen.Sozial));
            Dazu(d, Elementtypen.Chat, d.ChatAn, d.ChatModi, d.LageChat);
            Dazu(d, Elementtypen.Text, true, Overlaymodi.Start, startlage, "Startkarte");
            Dazu(d, Elementtypen.Countdown, d.CountdownAn, Overlaymodi.Start, startlage);
            Dazu(d, Elementtypen.Text, true, Overlaymodi.Pause, d.LagePausenkarte, "Pausentext");
            Dazu(d, Elementtypen.Text, d.EndkarteAn, Overlaymodi.Ende, d.LageEndkarte, "Abschiedstext");
            Dazu(d, Elementtypen.Werbung, true, Overlaymodi.Live, d.LageWerbung);
            d.KartenInElementeSpiegeln();
        }

        EbenenAbgleichen(d);
        d.Modellversion = Overlaydesign.AktuelleModellversion;
    }

    /// <summary>Die alte Ecke eines Bausteins als Lage — nur, wenn sie von der Vorgabe seines Typs abweicht.</summary>
    private static Lage? Ecke(Overlaydesign d, string? ecke, string typ, string? name = null)
    {
        if ((ecke ?? string.Empty).Trim().Length == 0) return null;
        var lage = Lage.AusEcke(ecke!);
        return lage.Anker == Elementlage.Vorgabe(d, typ, name).Anker ? null : lage;
    }

    /// <summary>Ein Standardinhalt in den Szenen seiner alten Modi; ohne Szene bleibt er aus.</summary>
    private static void Dazu(Overlaydesign d, string typ, bool an, string? modi, Lage? lage, string name = "")
    {
        var szenen = SzenenZuModi(d, Modisaetze.MitIntro(modi ?? string.Empty));
        d.Elemente.Add(new Designelement
        {
            Typ = typ,
            Name = name,
            An = an && szenen.Count > 0,
            Szenen = szenen,
            Lage = lage?.Kopie(),
        });
    }

    /// <summary>Die Kennungen der Szenen (ohne Thumbnail), deren Rolle einen der Modi ansagt.</summary>
    private static List<string> SzenenZuModi(Overlaydesign d, string modi)
    {
        var menge = (modi ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).ToHashSet();
        return d.Szenen.Where(s => Szenenrollen.Modus(s.Rolle) is { } m && menge.Contains(m))
            .Select(s => s.Kennung).ToList();
    }

    /// <summary>
    /// Die Modi der Szenen, in der Reihenfolge der <see cref="Overlaymodi"/>; ein Modus, zu dem das
    /// Design keine Szene hat, bleibt, wie er in <paramref name="bisher"/> steht.
    /// </summary>
    private static string ModiZuSzenen(Overlaydesign d, IEnumerable<string> szenen, IReadOnlyList<string> bisher)
    {
        var modi = d.Szenen.Where(s => szenen.Contains(s.Kennung, StringComparer.OrdinalIgnoreCase))
            .Select(s => Szenenrollen.Modus(s.Rolle)).OfType<string>().ToHashSet();
        var ohneSzene = bisher.Where(m => !d.Szenen.Any(s => Szenenrollen.Modus(s.Rolle) == m));
        return string.Join(',', Overlaymodi.Alle.Select(m => m.Kennung).Where(m => modi.Contains(m) || ohneSzene.Contains(m)));
    }

    /// <summary>Das Element einer Ebene, sonst null.</summary>
    private static Designelement? ElementVon(Overlaydesign d, Ebene e)
        => d.Elemente.FirstOrDefault(x => x.IstEbene && x.EbenenKennung == e.Kennung);

    /// <summary>
    /// Gleicht Ebenen und Elemente ab: jede Ebene bekommt eine eigene Kennung und ihr Element
    /// (in den Szenen ihrer Modi), Elemente ohne Ebene und doppelte fallen weg, und jedes
    /// Ebenenelement trägt die Stelle seiner Ebene. Gibt zurück, ob sich etwas geändert hat.
    /// </summary>
    public static bool EbenenAbgleichen(Overlaydesign d)
    {
        var geaendert = false;
        var kennungen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in d.Ebenen)
        {
            if (e.Kennung.Trim().Length == 0 || !kennungen.Add(e.Kennung))
            {
                e.Kennung = Guid.NewGuid().ToString("N")[..8];
                kennungen.Add(e.Kennung);
                geaendert = true;
            }
        }

        var vergeben = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in d.Elemente.Where(x => x.IstEbene).ToList())
        {
            if (kennungen.Contains(el.EbenenKennung) && vergeben.Add(el.EbenenKennung)) continue;
            d.Elemente.Remove(el);
            geaendert = true;
        }

        for (var i = 0; i < d.Ebenen.Count; i++)
        {
            var e = d.Ebenen[i];
            var el = ElementVon(d, e);
            if (el is null)
            {
                el = new Designelement { EbenenKennung = e.Kennung, Ebenennummer = i, Szenen = SzenenZuModi(d, e.Modi) };
                Uebernehmen(e, el);
                d.Elemente.Add(el);
                geaendert = true;
            }
            if (el.Ebenennummer != i)
            {
                el.Ebenennummer = i;
                geaendert = true;
            }
        }
        return geaendert;
    }

    /// <summary>
    /// Schreibt die Werte der Ebene in ihr Element. <paramref name="geaendert"/> nennt die Zustände,
    /// die an der Ebene an- oder abgewählt wurden: deren Szenen kommen ins Element oder fallen
    /// heraus. Ohne sie bleiben die Szenen des Elements, wie sie sind.
    /// </summary>
    public static void InsElement(Overlaydesign d, Ebene ebene, IEnumerable<string>? geaendert = null)
    {
        if (ElementVon(d, ebene) is null) EbenenAbgleichen(d);
        if (ElementVon(d, ebene) is not { } el) return;
        Uebernehmen(ebene, el);
        foreach (var modus in (geaendert ?? []).Select(m => m.Trim().ToLowerInvariant()).Distinct())
        {
            var szenen = d.Szenen.Where(s => Szenenrollen.Modus(s.Rolle) == modus).Select(s => s.Kennung).ToList();
            if (ebene.SichtbarIn(modus))
                el.Szenen.AddRange(szenen.Where(k => !el.Szenen.Contains(k, StringComparer.OrdinalIgnoreCase)));
            else
                el.Szenen.RemoveAll(k => szenen.Contains(k, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Schreibt ein Ebenenelement zurück in seine Ebene — samt den Zuständen (Modi) aus seinen
    /// Szenen. Ein Element ohne Ebene bleibt unberührt.
    /// </summary>
    public static void ZurueckInEbene(Overlaydesign d, Designelement el)
    {
        if (!el.IstEbene) return;
        var ebene = d.Ebenen.FirstOrDefault(e => e.Kennung == el.EbenenKennung);
        if (ebene is null) return;
        Uebernehmen(el, ebene);
        ebene.Modi = ModiZuSzenen(d, el.Szenen, ebene.Zustaende());
    }

    /// <summary>
    /// Legt eine Ebene nach vorne oder hinten: die hinteren Ebenen stehen vor den vorderen in der
    /// Liste, die Ebene wechselt an die Grenze zwischen beiden.
    /// </summary>
    public static void VorneSetzen(Overlaydesign d, Ebene ebene, bool vorne)
    {
        if (!d.Ebenen.Remove(ebene)) return;
        ebene.Vorne = vorne;
        var erste = d.Ebenen.FindIndex(e => e.Vorne);
        // Nach vorn wird sie die hinterste der vorderen, nach hinten die vorderste der hinteren.
        d.Ebenen.Insert(erste < 0 ? d.Ebenen.Count : erste, ebene);
        EbenenAbgleichen(d);
    }

    /// <summary>Die Werte einer Ebene in ihr Element.</summary>
    private static void Uebernehmen(Ebene e, Designelement el)
    {
        el.Typ = (e.Art ?? string.Empty).Trim().ToLowerInvariant() is { Length: > 0 } art ? art : Elementtypen.Bild;
        el.Name = e.Name;
        el.An = e.An;
        el.Datei = e.Datei;
        el.Text = e.Text;
        el.Form = e.Form;
        el.Farbe = e.Farbe;
        el.Lage = e.Lage?.Kopie();
        el.Breite = e.Breite;
        el.Hoehe = e.Hoehe;
        el.Drehung = e.Drehung;
        el.Spiegeln = e.Spiegeln;
        el.SpiegelnSenkrecht = e.SpiegelnSenkrecht;
        el.Deckkraft = e.Deckkraft;
        el.Ausschnitt = e.Ausschnitt?.Kopie();
        el.Gesperrt = e.Gesperrt;
    }

    /// <summary>Die Werte eines Ebenenelements zurück in seine Ebene.</summary>
    private static void Uebernehmen(Designelement el, Ebene e)
    {
        if (Ebenenarten.Bekannt(el.Typ)) e.Art = el.Typ.Trim().ToLowerInvariant();
        e.Name = el.Name;
        e.An = el.An;
        e.Datei = el.Datei;
        e.Text = el.Text;
        e.Form = el.Form.Trim().Length > 0 ? el.Form : e.Form;
        e.Farbe = el.Farbe;
        e.Lage = el.Lage?.Kopie();
        e.Breite = el.Breite;
        e.Hoehe = el.Hoehe;
        e.Drehung = el.Drehung;
        e.Spiegeln = el.Spiegeln;
        e.SpiegelnSenkrecht = el.SpiegelnSenkrecht;
        e.Deckkraft = el.Deckkraft;
        e.Ausschnitt = el.Ausschnitt?.Kopie();
        e.Gesperrt = el.Gesperrt;
    }
}
