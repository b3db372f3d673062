namespace Sendezentrale.Overlay;

/// <summary>
/// Die fünf eingebauten Layouts als fertige Stream-Designs.
/// Vorspann, Pause und Abspann nutzen ein Vollbild-Layout, die Live-Szene das gewählte Layout.
/// </summary>
public static class Beispieldesigns
{
    /// <summary>Eingebaute Logo-Datei im Beispielordner.</summary>
    public const string Logodatei = "sendezentrale-logo.png";
    public const string Videodatei = "beispiel-video.mp4";
    public const string Symboldatei = "sendezentrale-symbol.png";

    /// <summary>Akzentfarbe der Beispieldesigns — Markenviolett der Sendezentrale.</summary>
    public const string Akzent = "#8B7CF6";

    /// <summary>Baut alle fünf Beispieldesigns.</summary>
    public static IReadOnlyList<Overlaydesign> AlleBauen(string beispielordner)
    {
        var liste = new List<Overlaydesign>();
        // Designs come back in the order of Alle, one per entry.
        liste.AddRange(Alle.Select(a => Bauen(a.Layout, beispielordner)));
        return liste.AsReadOnly();
    }

    /// <summary>Die eingebauten Rahmenbilder der Beispieldesigns (Start, Intro, Pause, Ende).</summary>
    public static readonly string[] Rahmendateien =
    [
        RahmenStart, RahmenIntro, RahmenPause, RahmenEnde,
    ];

    /// <summary>Die eingebauten Rahmenbilder, eines je Szene.</summary>
    public const string RahmenStart = "sendezentrale-studio.png";
    public const string RahmenIntro = "sendezentrale-regie-pult.png";
    public const string RahmenPause = "sendezentrale-schaltraum.png";
    public const string RahmenEnde = "sendezentrale-regie-stuhl.png";

    /// <summary>Textstil der Like-&amp;-Abo-Einblendung.</summary>
    public const string Textstil = "schlicht";

    /// <summary>Symbolstil der Like-&amp;-Abo-Einblendung.</summary>
    public const string Symbolstil = "einfarbig";

    /// <summary>
    /// Baut eines der fünf Beispieldesigns; ein unbekanntes Layout nimmt den Namen des ersten.
    /// </summary>
    public static Overlaydesign Bauen(string layout, string beispielordner)
    {
        var vorlage = Alle.FirstOrDefault(a => a.Layout == layout);
        // FirstOrDefault on a value tuple yields a default tuple, not null, so a missing match
        // shows up as a null Layout. An unknown layout takes the first design's name, but the
        // unknown string still goes to Layoutvorlagen.Neu and falls to the default case of the
        // switch.
        if (vorlage.Layout == null) vorlage = Alle[0];
        var d = Overlayvorlagen.Grund();
        d.Name = vorlage.Name;
        d.Spiel = string.Empty;
        d.Akzent = Akzent;
        d.StartText = "Gleich geht's los!";
        d.PausenText = "Kurze Pause — gleich geht's weiter";
        d.EndText = "Danke fürs Zuschauen!";
        d.TitelleistePosition = "unten";
        // With an empty folder the logo file of the base design is left unchanged. The video file
        // below becomes empty.
        if (!string.IsNullOrEmpty(beispielordner)) d.LogoDatei = Path.Combine(beispielordner, Logodatei);

        var start = Szene(d, "start");
        var intro = new Designszene { Name = "Intro", Rolle = "intro", Sekunden = 15 };
        // The intro goes directly after the start scene, so it plays between start and the
        // following scenes.
        d.Szenen.Insert(d.Szenen.FindIndex(s => s.Kennung == start) + 1, intro);
        var video = new Designszene { Name = "Werbeclip", Rolle = "frei" };
        d.Szenen.Add(video); // freie Clipszene für den Werbeclip
        var live = Szene(d, "live");
        var pause = Szene(d, "pause");
        var ende = Szene(d, "ende");
        var zs = d.Szenen;

        d.Layouts.Clear();
        var vollbild = Layoutvorlagen.Neu("vollbild");
        vollbild.Name = "Vollbild (Vorspann, Pause, Abspann)";
        d.Layouts.Add(vollbild);
        var gewaehlt = Layoutvorlagen.Neu(layout);
        gewaehlt.Name += " (Live)";
        d.Layouts.Add(gewaehlt); // nur für die Live-Szene
        zs.First(s => s.Kennung == live).Layout = gewaehlt.Kennung;
        // Only the live scene points at the chosen layout. Every other scene, including intro and
        // the clip scene, has an empty layout.
        foreach (var sz in zs.Where(s => s.Kennung != live))
            sz.Layout = string.Empty;

        var spiel = Element(d, "spiel");
        var kamera = Element(d, "kamera");
        var paneel = Element(d, "paneel");
        var zusatz = Element(d, "titelleiste");
        var lauf = Element(d, "laufband");
        var logo = Element(d, "logo");
        var sozial = Element(d, "sozial");
        var chat = Element(d, "chat");
        var textText = Element(d, "text", "Startkarte");
        var pausenText = Element(d, "text", "Pausentext");
        var abschied = Element(d, "text", "Abschiedstext");
        var countdown = Element(d, "countdown");
        var werbung = Element(d, "werbung");

        spiel.Szenen = [live];
        kamera.Szenen = [start, live, pause];
        // Only column and stage layouts have a slot for the panel in the live scene.
        paneel.Szenen = layout is "spalte" or "buehne" ? [start, live, pause] : [start, pause];
        // Full screen and picture-in-picture leave room at the top, so the title bar and ticker
        // also show live. Otherwise they are kept out of the live scene.
        var obenFlaeche = layout == "vollbild" || layout == "bild-in-bild";
        zusatz.Szenen = obenFlaeche ? [live, pause] : [pause];
        lauf.Szenen = obenFlaeche ? [start, live, pause, ende] : [start, pause, ende];
        // The logo is the only element placed on all six scenes, including intro and the clip
        // scene.
        logo.Szenen = [start, intro.Kennung, live, pause, ende, video.Kennung];
        logo.Lage = new Lage { Anker = "oben-links" };
        sozial.Szenen = [start, pause, ende];
        sozial.Sozialanzeige = "dauernd";
        sozial.Lage = new Lage { Anker = "oben-mitte" };
        chat.An = true;
        chat.Szenen = [start, live, pause];
        textText.Szenen = [start];
        countdown.Szenen = [start];
        pausenText.Szenen = [pause];
        // The goodbye text and chat are switched on explicitly. Other elements keep their state
        // from the base design.
        abschied.An = true;
        abschied.Szenen = [ende];
        werbung.Szenen = [live];

        var strecke = Neu(d, new Designelement
        {
            Typ = "streckeninfo", Name = "Streckeninfo",
            Szenen = [live], Sekunden = 60,
        });
        var likeAbo = Neu(d, new Designelement
        {
            Typ = "likeabo", Name = "Like & Abo", Szenen = [live],
            Text = "Like & Abo nicht vergessen!",
            Like = new Likeangaben { Textstil = Textstil, Symbolstil = Symbolstil, ErstesNach = 5, Minuten = 20, Sekunden = 8 },
        });
        Neu(d, new Designelement
        {
            Typ = "mitdabei", Name = "Mit dabei", Szenen = [live],
            Lage = new Lage { Anker = "oben-links" },
        });
        // Werbeclip in der freien Clipszene, danach zurück zur vorigen Szene.
        var clip = Neu(d, new Designelement
        {
            Typ = "video", Name = "Werbeclip", Szenen = [video.Kennung], Breite = 100,
            Datei = string.IsNullOrEmpty(beispielordner) ? string.Empty : Path.Combine(beispielordner, Videodatei),
            VonVorn = true,
            TonAn = true,
            Lautstaerke = 100,
            ZielSzene = "vorige",
        });

        // Fremdes Overlay als Beispiel; die Adresse trägt der Nutzer ein.
        Fremdelemente.Anlegen(d, new Fremdoverlay { Name = "Fremdes Overlay (Adresse eintragen)" }, [live]);

        // Rahmenbilder je Szene, hinter den Standardinhalten.
        Ebenenelement(d, new Ebene { Art = "rahmen", Name = "Rahmen Studio", Datei = RahmenStart }, [start], false);
        // false places the frames behind the standard contents. The welcome text and symbol below
        // use true and go in front.
        Ebenenelement(d, new Ebene { Art = "rahmen", Name = "Rahmen Regiepult", Datei = RahmenIntro }, [intro.Kennung], false);
        Ebenenelement(d, new Ebene { Art = "rahmen", Name = "Rahmen Schaltraum", Datei = RahmenPause }, [pause], false);
        Ebenenelement(d, new Ebene { Art = "rahmen", Name = "Rahmen Regiestuhl", Datei = RahmenEnde }, [ende], false);

        // Verlaufsbalken am unteren Rand der Startkarte.
        Ebenenelement(d, new Ebene
        {
            Art = "form",
            Name = "Verlauf unten",
            Form = "verlauf",
            Farbe = "#000000",
            Deckkraft = 0.7,
            Lage = new Lage { X = 0, Y = 100 },
            Breite = 100,
            Hoehe = 22,
        }, [start], false);
        // The anchor centres the text on the intro scene.
        Ebenenelement(d, new Ebene
        {
            Art = "text",
            Name = "Willkommen",
            Text = "Willkommen im Stream!",
            Schriftgroesse = 84,
            Lage = new Lage { Anker = "mitte" },
        }, [intro.Kennung], true);
        Ebenenelement(d, new Ebene
        {
            Art = "bild",
            Name = "Sendezentrale-Symbol",
            Datei = Symboldatei,
            Lage = new Lage { X = 50, Y = 24 },
            Breite = 7,
        }, [ende], true);

        // Placements on the full-screen layout cover the non-live scenes. They are independent of
        // the chosen layout and are done before the live placements.
        Layoutrechner.FreiLegen(kamera, vollbild, new Rechteck(79, 40, 19, 19));
        Layoutrechner.FreiLegen(chat, vollbild, new Rechteck(2, 24, 22, 50));
        Layoutrechner.FreiLegen(paneel, vollbild, new Rechteck(76, 10, 22, 26));
        // The clip fills the whole frame of its scene: 0,0 with width and height 100.
        Layoutrechner.FreiLegen(clip, vollbild, new Rechteck(0, 0, 100, 100));
        // The game always snaps to the chosen layout's "Spiel" slot, whatever the layout.
        Layoutrechner.Einrasten(spiel, gewaehlt, "Spiel");
        switch (layout)
        {
            case "spalte":
                Layoutrechner.Einrasten(kamera, gewaehlt, "Spalte");
                Layoutrechner.Einrasten(chat, gewaehlt, "Spalte");
                Layoutrechner.Einrasten(paneel, gewaehlt, "Band");
                Layoutrechner.FreiLegen(werbung, gewaehlt, new Rechteck(2, 50, 26, 14));
                Layoutrechner.FreiLegen(likeAbo, gewaehlt, new Rechteck(15, 58, 45, 12));
                Layoutrechner.FreiLegen(strecke, gewaehlt, new Rechteck(2, 12, 30, 24));
                break;
            case "bild-in-bild":
                Layoutrechner.Einrasten(kamera, gewaehlt, "Ecke");
                Layoutrechner.FreiLegen(chat, gewaehlt, new Rechteck(2, 24, 20, 44));
                Layoutrechner.FreiLegen(werbung, gewaehlt, new Rechteck(2, 70, 26, 14));
                Layoutrechner.FreiLegen(likeAbo, gewaehlt, new Rechteck(28, 74, 40, 12));
                Layoutrechner.FreiLegen(strecke, gewaehlt, new Rechteck(26, 10, 30, 24));
                break;
            case "buehne":
                Layoutrechner.Einrasten(paneel, gewaehlt, "Links");
                Layoutrechner.Einrasten(chat, gewaehlt, "Rechts");
                Layoutrechner.Einrasten(kamera, gewaehlt, "Band links");
                Layoutrechner.Einrasten(werbung, gewaehlt, "Band rechts");
                Layoutrechner.FreiLegen(likeAbo, gewaehlt, new Rechteck(25, 52, 50, 12));
                Layoutrechner.FreiLegen(strecke, gewaehlt, new Rechteck(17, 8, 30, 24));
                break;
            case "breitbild-oben":
                Layoutrechner.Einrasten(kamera, gewaehlt, "Unten links");
                Layoutrechner.Einrasten(chat, gewaehlt, "Unten rechts");
                Layoutrechner.FreiLegen(werbung, gewaehlt, new Rechteck(68, 4, 30, 14));
                Layoutrechner.FreiLegen(likeAbo, gewaehlt, new Rechteck(25, 34, 50, 12));
                Layoutrechner.FreiLegen(strecke, gewaehlt, new Rechteck(2, 10, 30, 30));
                break;
            // Covers "vollbild" and any unknown layout string, using free placements only.
            default:
                Layoutrechner.FreiLegen(kamera, gewaehlt, new Rechteck(74, 56, 24, 24));
                Layoutrechner.FreiLegen(chat, gewaehlt, new Rechteck(2, 24, 20, 44));
                Layoutrechner.FreiLegen(werbung, gewaehlt, new Rechteck(2, 70, 26, 14));
                Layoutrechner.FreiLegen(likeAbo, gewaehlt, new Rechteck(30, 72, 40, 12));
                Layoutrechner.FreiLegen(strecke, gewaehlt, new Rechteck(26, 10, 30, 24));
                break;
        }
        // These syncs run after all elements, layers and placements exist, so they see the final
        // design.
        Layoutrechner.SpielzoneNachziehen(d);
        Designmodellumzug.EbenenAbgleichen(d);
        Bildquellen.Nachziehen(d);
        return d;
    }

    /// <summary>Kennung der ersten Szene mit dieser Rolle.</summary>
    private static string Szene(Overlaydesign d, string rolle) =>
        d.Szenen.First(s => s.Rolle == rolle).Kennung;

    /// <summary>Erster Standardinhalt mit diesem Typ und, falls angegeben, diesem Namen.</summary>
    private static Designelement Element(Overlaydesign d, string typ, string? name = null) =>
        d.Elemente.First(e => !e.IstEbene && e.Typ == typ && (name == null || e.Name == name));

    /// <summary>Standardinhalt hinter die vorhandenen einreihen und zurückgeben.</summary>
    private static Designelement Neu(Overlaydesign d, Designelement el)
    {
        // Inserts right after the last non-layer element, so layer elements always stay behind the
        // standard contents. With no standard contents FindLastIndex returns -1 and the element
        // goes to index 0.
        d.Elemente.Insert(d.Elemente.FindLastIndex(x => !x.IstEbene) + 1, el);
        return el;
    }

    /// <summary>Ebene anlegen und ihr Element auf die angegebenen Szenen legen, vorne oder hinten.</summary>
    private static Designelement Ebenenelement(Overlaydesign d, Ebene e, IEnumerable<string> szenen, bool vorne)
    {
        e.Vorne = vorne;
        // Every layer is enabled for all five modes. Visibility per scene comes from el.Szenen,
        // set below.
        e.Modi = "start,intro,live,pause,ende";
        d.Ebenen.Add(e);
        Designmodellumzug.EbenenAbgleichen(d);
        // EbenenAbgleichen creates the element for the new layer, so it is looked up only after
        // syncing, matched by the layer's Kennung. Last picks the newest if several match.
        var el = d.Elemente.Last(x => x.IstEbene && x.EbenenKennung == e.Kennung);
        el.Szenen = szenen.ToList();
        // Runs after Szenen is assigned, so the element's scene list is written back into the
        // layer.
        Designmodellumzug.ZurueckInEbene(d, el);
        return el;
    }

    /// <summary>
    /// The order matters: the first entry is the fallback for unknown layouts in Bauen.
    /// </summary>
    public static readonly (string Layout, string Name)[] Alle =
    [
        ("vollbild", "Sendezentrale · Vollbild"),
        ("spalte", "Sendezentrale · Spiel + Spalte"),
        ("bild-in-bild", "Sendezentrale · Bild-in-Bild"),
        ("buehne", "Sendezentrale · Bühne unten"),
        ("breitbild-oben", "Sendezentrale · Breitbild oben"),
    ];

    public static bool IstVorlage(Overlaydesign d)
    {
        var name = d.Name.Trim();
        // && binds tighter than ||, so this accepts an exact design name, or a design name
        // followed by a space and an integer suffix, such as "Sendezentrale · Vollbild 2". The
        // comparison ignores case, and the name is trimmed first.
        return Alle.Any(a => name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(a.Name + " ", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name[(a.Name.Length + 1)..], out _));
    }
}
