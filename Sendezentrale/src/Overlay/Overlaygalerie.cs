namespace Sendezentrale.Overlay;

/// <summary>
/// Die Vorlagengalerie: fertige Designs, die auf ein bestehendes Design angewendet werden oder aus denen ein neues
/// Design entsteht. <b>Anwenden ersetzt nur den Anstrich</b> — Name, Bausteine, Reihenfolge und Eigenrahmen bleiben.
/// </summary>
public static class Overlaygalerie
{
    /// <summary>Eine Vorlage: Name, wofür sie gedacht ist, und das fertige Design; der Rahmen steht als Rahmenebene darin.</summary>
    public sealed record Vorlage(string Name, string Wofuer, Overlaydesign Design)
    {
        /// <summary>Die Datei der ersten Rahmenebene, leer ohne Rahmen.</summary>
        public string Rahmendatei => Design.Ebenen.FirstOrDefault(e => e.IstRahmen)?.Dateiname() ?? string.Empty;
    }

    /// <summary>Alle Vorlagen in der Reihenfolge der Galerie.</summary>
    public static IReadOnlyList<Vorlage> Alle { get; } =
    [
        Machen("Normal",       "Rot auf Anthrazit, klar und ruhig — für alles, was keinen eigenen Stil braucht.",        "#E5231F", "#1B1D22", "#FFFFFF", "flach",      false, ""),
        Machen("Comic",        "Dicke Konturen, Sprechblase, Rasterpunkte — für gezeichnete Intros mit eigener Figur.", "#FFC53D", "#14121A", "#FFF8E7", "comic",     false, ""),
        Machen("Le Mans Nacht", "Endurance im Dunkeln: Boxenlicht-Orange, ruhig, mit Boxengassen-Rahmen.", "#FF6A2B", "#0A1017", "#E9F1F7", "flach", false, "lemans.png"),
        Machen("iRacing Liga", "Sachlich und hell — Ligarennen, bei denen Zahlen zählen.", "#2C9CE0", "#101720", "#E6EDF3", "instrument", false, "iracing.png"),
        Machen("Hunt: Showdown", "Sumpf, Laternenlicht, raue Kanten.", "#C8922E", "#17130E", "#EFE3CE", "grunge", true, "hunt.png"),
        Machen("Enshrouded",   "Nebeltal in Grün, mit Ranken und Bäumen am Bildrand.",                       "#6FD2B0", "#101A22", "#DFF0EA", "flach",      true,  "urwald.png"),
        Machen("Cockpit",      "Instrumentenbrett in Bernstein — Flugsimulator.",                            "#E8A33D", "#0C1116", "#F0DCB8", "instrument", true,  "weltraum.png"),
        Machen("Retro Arcade", "Neon, Zeilenraster, 1980er.",                                                 "#FF3D9A", "#120B24", "#FFE9F6", "neon",       true,  "stadt.png"),
        Machen("Talk",         "Ruhig und grau — Gespräche, Nachbesprechungen, Gäste.",                       "#9AA7B5", "#16181F", "#E6EDF3", "flach",      true,  ""),
        Machen("Premiere",     "Schwarze Balken, Gold — für Zusammenschnitte und Erstausstrahlungen.",       "#E5C07B", "#0E0E12", "#F2E6C9", "kino",       false, ""),
        Machen("Urwald",       "Dschungel: Monstera, Farne, Lianen.",                                        "#4FBF6A", "#0E1A14", "#E4F3E8", "flach",      true,  "urwald.png"),
        Machen("Winter",       "Verschneite Tannen, Eiszapfen, kaltes Mondlicht.",                           "#8FC7FF", "#0E1620", "#E8F1FA", "flach",      true,  "winter.png"),
        Machen("Wüste",        "Dünen, Fels, trockenes Gras — Rally Raid.",                                  "#E0A055", "#1A140E", "#F5E9D8", "grunge",     true,  "wueste.png"),
        Machen("Küste",        "Tau, Netze, Treibholz, Gischt.",                                             "#3FB6C8", "#0C1A1F", "#E2F3F6", "flach",      true,  "kueste.png"),
        Machen("Weltraum",     "Fensterrahmen, Kabelbaum, Planetenrand.",                                    "#8AA8FF", "#0A0D18", "#E6EAFA", "instrument", true,  "weltraum.png"),
        Machen("Boxengasse",   "Spritzpistolen, Schläuche, Reifen — die Werkstatt.",                         "#45B6E8", "#0B0F14", "#E6EDF3", "flach",      true,  "werkstatt.png"),
        Machen("Stadt bei Nacht", "Neonschilder, Regen auf Glas.",                                            "#FF4D8D", "#120A16", "#FBE6F0", "neon",       true,  "stadt.png"),
        Machen("Alpen",        "Felsgrat, Wolkenmeer, Kiefern.",                                             "#B9D6E8", "#101820", "#EAF2F8", "flach",      true,  "alpen.png"),
        Machen("Burg",         "Granit und Sandstein um 1800: gerade Stürze, Quadermauerwerk, Banner oben, Ranken.", "#C2A57B", "#1A1B1E", "#EDE4D3", "grunge", true, "burg.png"),
        Machen("Fabrik",       "Rohre, Zahnräder, Funken.",                                                  "#E8873D", "#141210", "#F3E6DA", "instrument", true,  "fabrik.png"),
    ];

    /// <summary>
    /// Matching ignores case, so "comic" finds the "Comic" template.
    /// </summary>
    public static Vorlage? Finden(string name) =>
        Alle.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Den Anstrich der Vorlage in <paramref name="ziel"/> schreiben — Name, Bausteine, Reihenfolge, Eigenrahmen und Fremderweiterungen bleiben.</summary>
    public static void Anwenden(Overlaydesign ziel, Vorlage vorlage)
    {
        var v = vorlage.Design;
        // Only colours, font and style are copied; components and their order in ziel are left
        // untouched.
        ziel.Akzent = v.Akzent; ziel.Grundfarbe = v.Grundfarbe; ziel.Schrift = v.Schrift; ziel.Anmutung = v.Anmutung;
        // Every frame layer is removed before the template's frame goes in, so ziel never ends up
        // with two frames.
        ziel.Ebenen.RemoveAll(e => e.IstRahmen);
        if (vorlage.Rahmendatei.Length > 0) ziel.Ebenen.Insert(0, Ebene.Vollrahmen(vorlage.Rahmendatei));
        // The game zone is reset, because the old one may not fit the new frame.
        ziel.Spielzone = null;
    }

    /// <summary>Ein neues Design aus einer Vorlage — der alte Name wird fallengelassen, der Aufrufer setzt einen frischen.</summary>
    public static Overlaydesign NeuesDesign(Vorlage vorlage) => vorlage.Design.Kopie(vorlage.Name, string.Empty);

    /// <summary>
    /// Ein Vorlagen-Design bauen: eigene Farben, Schrift und Anmutung, die Bausteine Kamera, Paneel und Ticker nach
    /// <paramref name="bausteine"/>, der Rahmen als Ebene.
    /// </summary>
    private static Vorlage Machen(string name, string wofuer, string akzent, string grund, string schrift, string anmutung, bool bausteine, string rahmen)
    {
        var d = new Overlaydesign { Name = name, Akzent = akzent, Grundfarbe = grund, Schrift = schrift, Anmutung = anmutung, KameraAn = bausteine, PaneelAn = bausteine, TickerAn = bausteine, Rahmen = rahmen };
        // Runs the same steps as loading a file, so the frame given as Rahmen ends up as a frame
        // layer at index 0, the same shape a saved design has.
        Overlayablage.Rahmenangleichen(d);
        // Designmodellumzug.Umziehen is called here without Noetig, unlike AusJson, because a
        // freshly built design always goes through the model migration.
        Designmodellumzug.Umziehen(d);
        Layoutrechner.Sicherstellen(d);
        Fremdelemente.Sicherstellen(d);
        return new Vorlage(name, wofuer, d);
    }
}
