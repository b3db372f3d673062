using System.Text;
using System.Text.RegularExpressions;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.Overlay;

/// <summary>
/// Prüft ein gespeichertes Design gegen die Sammlung in OBS, gegen die Regeln der Elemente und
/// gegen die Dateien, die es braucht. Was sich ohne Neu erstellen heilen lässt, behebt
/// <see cref="Beheben"/>.
/// </summary>
public static class Designpruefung {
    /// <summary>Die Typen, die der Stream je Szene nur einmal einblendet.</summary>
    public static readonly string[] EinmalJeSzene =
        ["chat", "sozial", "paneel", "werbung", "laufband", "titelleiste", "countdown", "streckeninfo", "likeabo", "mitdabei"];

    /// <summary>
    /// Alle Befunde zu einem Design — OBS, Fassung, Elemente, Dateien und SimDash, nach Stufe geordnet.
    /// </summary>
    public static Designergebnis Pruefen(Overlaydesign d, Pruefumfeld u) {
        var sammlung = Sammlungspflicht.Sollsammlung(d, u.Vorsilbe);
        var befunde = new List<Designbefund>();
        befunde.AddRange(Obs(d, u, sammlung));
        // Templates and designs without their own collection name skip the version findings, as
        // they have no stream history to differ from.
        if (!Beispieldesigns.IstVorlage(d) && d.Szenensammlung.Trim().Length > 0)
            befunde.AddRange(ImStreamAnders(d, GeseheneFassung(d.FassungBeimLaden, u.VorherigeFassung)));
        befunde.AddRange(Elementregeln(d, u));
        befunde.AddRange(Dateien(d, u));
        befunde.AddRange(Simdash(d, u));
        // Was OBS neu erstellen heilt, bekommt die passende Korrektur.
        IEnumerable<Designbefund> markiert = befunde.Select(b => b.Korrektur == Befundkorrektur.Keine
            && b.Aktion == Befundaktion.NeuErstellen
            ? b with { Korrektur = Befundkorrektur.NeuErstellen } : b);
        // Sorting by level groups the findings by severity; the order within one level follows the
        // order of the checks above.
        return new Designergebnis(d.Name, sammlung, markiert.OrderBy(b => b.Stufe).ToList());
    }

    /// <summary>Alles, was OBS zum Design zu sagen hat.</summary>
    internal static IEnumerable<Designbefund> Obs(Overlaydesign d, Pruefumfeld u, string sammlung) {
        var datei = u.SammlungLesen(sammlung);
        // When the collection file cannot be read, only a design that names its own collection
        // gets a finding; otherwise there is nothing to compare.
        if (datei == null) {
            if (d.Szenensammlung.Trim().Length > 0)
                yield return new Designbefund(Befundstufe.Pruefen, "OBS",
                    T("Die Sammlung «{0}» gibt es in OBS nicht (mehr).", sammlung), Befundaktion.NeuErstellen);
            yield break;
        }
        var plan = Sammlungsbau.Planen(sammlung, u.Einstellungen, d, datei.Quellen);
        // The default scene "Szene" does not count, so a collection holding only that scene is
        // treated as empty and the finer checks below are skipped.
        var vorhanden = datei.Szenen.Keys.Where(s => !s.Equals("Szene", StringComparison.OrdinalIgnoreCase)).ToList();
        if (vorhanden.Count == 0) {
            yield return new Designbefund(Befundstufe.NichtKompatibel, "OBS",
                T("Die Sammlung «{0}» ist leer (nur die Szene «{1}»).", sammlung, "Szene"), Befundaktion.NeuErstellen);
            yield break;
        }
        // Missing scenes are reported together as one finding; the source checks below only look
        // at scenes that do exist.
        var fehlt = plan.Szenen.Where(s => !datei.Szenen.ContainsKey(s)).ToList();
        if (fehlt.Count > 0)
            yield return new Designbefund(Befundstufe.NichtKompatibel, "OBS",
                T(fehlt.Count == 1 ? "In OBS fehlt die Szene {0}." : "In OBS fehlen die Szenen {0}.", Namen(fehlt)), Befundaktion.NeuErstellen);
        // Ton und Spiel gehören nur in die Szenen, für die der Plan sie vorsieht.
        foreach (var quelle in plan.Schritte.Where(s => IstTonOderSpiel(s, u.Einstellungen))
                     .GroupBy(s => s.Quelle, StringComparer.OrdinalIgnoreCase)) {
            // A source may belong in several scenes, so the allowed set is collected per source
            // before any scene is called wrong.
            var soll = quelle.Select(s => s.Szene).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var falsch = plan.Szenen.Where(s => !soll.Contains(s) && datei.Szenen.TryGetValue(s, out var q)
                && q.Contains(quelle.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            if (falsch.Count > 0)
                yield return new Designbefund(Befundstufe.NichtKompatibel, "OBS",
                    T(falsch.Count == 1
                        ? "«{0}» liegt in der Szene {1} — seit 0.29.6 gehören Ton und Spiel nur in Live-Szenen."
                        : "«{0}» liegt in den Szenen {1} — seit 0.29.6 gehören Ton und Spiel nur in Live-Szenen.",
                        quelle.Key, Namen(falsch)), Befundaktion.NeuErstellen);
        }
        // Fehlende Quellen in vorhandenen Szenen; Bild und Video sind ausgenommen.
        var fehlende = plan.Schritte
            .Where(s => s.Art is not (Bauart.Bild or Bauart.Video)
                && datei.Szenen.TryGetValue(s.Szene, out var q) && !q.Contains(s.Quelle, StringComparer.OrdinalIgnoreCase))
            .Select(s => T("«{0}» in «{1}»", s.Quelle, s.Szene))
            .Distinct()
            .ToList();
        if (fehlende.Count > 0)
            yield return new Designbefund(Befundstufe.Pruefen, "OBS",
                T(fehlende.Count == 1 ? "{0} Quelle fehlt in OBS: {1}" : "{0} Quellen fehlen in OBS: {1}",
                    fehlende.Count, string.Join(", ", fehlende.Take(3)) + (fehlende.Count > 3 ? " …" : string.Empty)), Befundaktion.NeuErstellen);
    }

    /// <summary>Spiel, Programmton, WASAPI-Quellen sowie die eingestellten Mikrofon- und Desktopton-Quellen.</summary>
    private static bool IstTonOderSpiel(Bauschritt s, Einstellungen e) =>
        s.Art is Bauart.Spiel or Bauart.Programmton
        || s.Herkunft.StartsWith("wasapi_", StringComparison.OrdinalIgnoreCase)
        || e.MikrofonQuelle.Trim().Length > 0 && s.Quelle.Equals(e.MikrofonQuelle.Trim(), StringComparison.OrdinalIgnoreCase)
        || e.DesktoptonQuelle.Trim().Length > 0 && s.Quelle.Equals(e.DesktoptonQuelle.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// At most four names are listed, and " …" marks the rest, e.g. six scenes show four names and
    /// the ellipsis.
    /// </summary>
    private static string Namen(IReadOnlyList<string> namen)
        => string.Join(", ", namen.Take(4).Select(n => "«" + n + "»")) + (namen.Count > 4 ? " …" : string.Empty);

    /// <summary>Liegt <paramref name="vorherige"/> vor <paramref name="fassung"/>? Eine fehlende oder
    /// ungültige Fassung gilt als älter.</summary>
    public static bool Vor(string vorherige, string fassung)
        => !Version.TryParse(vorherige?.Trim(), out var v) || v < Version.Parse(fassung);

    /// <summary>Die jüngere der beiden Fassungen: <paramref name="gespeichert"/> aus der Datei und
    /// <paramref name="gesehen"/>. Ungültige Fassungen zählen nicht; sind beide ungültig, null.</summary>
    public static string? GeseheneFassung(string gespeichert, string? gesehen)
    {
        var ist = Version.TryParse(gespeichert?.Trim(), out var v) ? v : null;
        var zuletzt = Version.TryParse(gesehen?.Trim(), out var z) ? z : null;
        // Invalid strings parse to null and drop out, so a readable version always wins over an
        // unreadable one; with both valid the higher one wins, e.g. saved "0.30.6" and seen
        // "0.31.0" give "0.31.0".
        return ist is null ? zuletzt?.ToString()
            : zuletzt is null || ist >= zuletzt ? ist.ToString() : zuletzt.ToString();
    }

    /// <summary>Was der Stream seit der zuletzt gesehenen Fassung anders zeigt als früher.</summary>
    internal static IEnumerable<Designbefund> ImStreamAnders(Overlaydesign d, string? vorherige)
    {
        // Stellen, deren Platz auf der Bühne seit 0.30.6 auch im Stream gilt.
        (string id, string typ, string? name, string regel)[] stellen =
        [
            ("start", "text", "Startkarte", "Startkarte"),
            ("pause", "text", "Pausentext", "Pausenkarte"),
            ("ende", "text", "Abschiedstext", "Abschiedskarte"),
            ("werbung", "werbung", null, "Werbung"),
            ("strecke", "streckeninfo", null, "Streckeninfo"),
        ];
        // Findings are gated on the last version seen, so a design already checked under that
        // version or later no longer reports the change.
        if (Vor(vorherige, "0.30.6"))
        {
            // The HTML is built only to learn which cards carry a data-lagen attribute; a card
            // without it in the built output yields no finding.
            var html = Overlayhtml.Bauen(d, "/daten.json");
            foreach (var (id, typ, name, nameText) in stellen)
                if (Regex.IsMatch(html, $"<div[^>]*id=\"{id}\"[^>]*data-lagen="))
                {
                    // The element can be missing, in which case the finding still appears but
                    // carries no element or scene to jump to.
                    var el = d.Elemente.FirstOrDefault(e => e.Typ == typ && (name is null || e.Name == name));
                    yield return new Designbefund(Befundstufe.Pruefen, "Im Stream anders",
                        T("{0}: ihr Platz auf der Bühne gilt seit 0.30.6 auch im Stream — vorher stand sie dort an der alten Stelle.", T(nameText)), Befundaktion.ZumElement, el?.Kennung, el?.Szenen.FirstOrDefault());
                }
        }
        if (Vor(vorherige, "0.30.7") && d.Elemente.Any(e => e.An && e.Typ == "titelleiste"))
            yield return new Designbefund(Befundstufe.Angepasst, "Angepasst", T("Titelleiste ist jetzt ein Element wie das Laufband (sieht aus wie vorher)."), Befundaktion.Keine);
        if (Vor(vorherige, "0.31.0")
            && Bildquellen.Alle(d).FirstOrDefault(e => e.An && Bildquellen.VomTermin(e)) is { } terminquelle)
            yield return new Designbefund(Befundstufe.Pruefen, "Im Stream anders",
                T("«{0}»: Für alle Spiele — die Live-Szene zeigt jetzt das Spiel des Termins (Fenster beim Sendestart). Dafür die Sammlung neu erstellen.", terminquelle.Quelle), Befundaktion.ZumElement, terminquelle.Kennung, terminquelle.Szenen.FirstOrDefault());
    }

    /// <summary>Was die Element-Regeln an einem geladenen Design anmeckern.</summary>
    internal static IEnumerable<Designbefund> Elementregeln(Overlaydesign d, Pruefumfeld u)
    {
        // Dieselbe Kachel mehrfach in einer Szene blendet der Stream nur einmal ein.
        foreach (var s in d.Szenen)
            foreach (var typ in EinmalJeSzene)
            {
                // Layer elements are left out, so only tiles of the same type count as duplicates.
                var gleich = d.Elemente.Where(e => e.An && !e.IstEbene && e.Typ == typ
                    && e.Szenen.Contains(s.Kennung, StringComparer.OrdinalIgnoreCase)).ToList();
                if (gleich.Count > 1)
                    yield return new Designbefund(Befundstufe.Pruefen, "Unsichtbar",
                        T("{0}× «{1}» in «{2}» — der Stream zeigt nur das erste, «{3}» bleibt unsichtbar.",
                            gleich.Count, T(Elementtypen.Text_(typ)), s.Name, gleich[1].Anzeigename),
                        Befundaktion.ZumElement, gleich[1].Kennung, s.Kennung, Befundkorrektur.AusSzeneNehmen);
            }
        // Eingeschaltet, aber in keiner Szene; fremde Overlays bleiben außen vor.
        foreach (var e0 in d.Elemente.Where(e => e.An && e.Szenen.Count == 0 && e.Typ != "fremd"))
            yield return new Designbefund(Befundstufe.Pruefen, "Unsichtbar",
                T("«{0}» ist eingeschaltet, liegt aber in keiner Szene.", e0.Anzeigename),
                Befundaktion.ZumElement, e0.Kennung, null, Befundkorrektur.Ausschalten);
        // Eingeschaltete Kamera in einer Szene, deren Quelle kein Gerät gewählt hat.
        var ohneGeraet = d.Elemente.Where(e => e.An && e.Typ == "kamera" && e.Szenen.Count > 0)
            .Select(e => (e, quelle: Kamerabild.QuelleVon(e, u.Einstellungen.KameraQuelle).Trim()))
            .Where(x => x.quelle.Length > 0 && Kamerageraet(u.Einstellungen, x.quelle).Length == 0)
            .GroupBy(x => x.quelle, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Without a list of Windows cameras, no camera finding is made at all, since neither a
        // unique device nor a count can be stated.
        if (u.Windowskameras is not null)
        foreach (var gruppe in ohneGeraet)
        {
            var (e, quelle) = gruppe.First();
            // With several sources lacking a device, falling back to the only real camera would
            // give the same device to each of them, so only an exact name match counts.
            var eindeutig = ohneGeraet.Count > 1
                // mehrere Quellen ohne Gerät: nur eine Kamera gleichen Namens gilt als eindeutig
                ? u.Windowskameras.FirstOrDefault(w => string.Equals(w.Trim(), quelle, StringComparison.OrdinalIgnoreCase))?.Trim()
                : EindeutigesGeraet(quelle, u.Windowskameras);
            // Virtual cameras are not counted; zero real cameras gives the "stays black" text
            // instead of a choice.
            var kameras = u.Windowskameras.Count(w => !Geraetewahl.IstVirtuell(w));
            var text = eindeutig is not null
                ? T("Kamera «{0}» hat kein Gerät gewählt — eindeutig ist «{1}».", quelle, eindeutig)
                : kameras == 0
                    ? T("Kamera «{0}»: Windows nennt keine Kamera — in OBS bliebe sie schwarz.", quelle)
                    : T("Kamera «{0}» hat kein Gerät gewählt — {1} Kameras kommen in Frage, wähle eins am Element.", quelle, kameras);
            // Ist das Gerät eindeutig, lässt es sich ohne Neu erstellen eintragen.
            yield return new Designbefund(Befundstufe.Pruefen, "Fehlt", text,
                Befundaktion.ZumElement, e.Kennung, e.Szenen[0],
                eindeutig is null ? Befundkorrektur.Keine : Befundkorrektur.KameraGeraet, eindeutig, quelle);
        }
        // Ein eingeschaltetes fremdes Overlay ohne Adresse bleibt im Stream leer.
        foreach (var f in d.Fremdoverlays.Where(f => f.Adresse.Trim().Length == 0 && d.Szenensammlung.Trim().Length > 0))
        {
            var el = Fremdelemente.Element(d, f);
            if (el is { An: true, Szenen: { Count: > 0 } szenen })
                yield return new Designbefund(Befundstufe.Pruefen, "Fehlt",
                    T("Fremdes Overlay «{0}» hat keine Adresse — im Stream bleibt die Fläche leer.", f.Name),
                    Befundaktion.ZumElement, el.Kennung, szenen[0]);
        }
    }

    /// <summary>Die Windows-Kamera, die zu <paramref name="quelle"/> eindeutig passt: eine mit gleichem
    /// Namen, sonst die einzige nicht virtuelle. Null steht für „mehrere zur Auswahl" oder „keine".</summary>
    public static string? EindeutigesGeraet(string quelle, IReadOnlyList<string> windows)
    {
        if (windows is null || windows.Count == 0) return null;
        // Names are compared trimmed and case-insensitive, and the match is returned trimmed.
        var genau = windows.FirstOrDefault(w => string.Equals(w.Trim(), quelle.Trim(), StringComparison.OrdinalIgnoreCase));
        if (genau is not null) return genau.Trim();
        // Duplicate names are merged first, so the same camera listed twice still counts as one.
        var echte = windows.Where(w => !Geraetewahl.IstVirtuell(w)).Select(w => w.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return echte.Count == 1 ? echte[0] : null;
    }

    /// <summary>Behebt einen Befund, der sich ohne Neu erstellen heilen lässt. Der Aufrufer speichert.</summary>
    public static bool Beheben(Overlaydesign d, Designbefund b, Einstellungen e)
    {
        var el = b.Element is { Length: > 0 } k ? d.Elemente.FirstOrDefault(x => x.Kennung == k) : null;
        switch (b.Korrektur)
        {
            case Befundkorrektur.AusSzeneNehmen when el is not null && b.Szene is { Length: > 0 }:
                // Nothing is removed when the scene is no longer in the list, so false reports
                // that nothing changed.
                if (el.Szenen.RemoveAll(x => string.Equals(x, b.Szene, StringComparison.OrdinalIgnoreCase)) == 0)
                    return false;
                if (el.Szenen.Count == 0) el.An = false;   // ohne Szene ist es weg: ausgeschaltet
                return true;
            case Befundkorrektur.Ausschalten when el is { An: true }:
                el.An = false;
                return true;
            case Befundkorrektur.KameraGeraet when b.Quelle is { Length: > 0 } quelle && b.Wert is { Length: > 0 } geraet:
                // Returns false when the same device is already set, so the caller can skip
                // saving.
                if (string.Equals(Windowskameras.Geraet(e, quelle), geraet, StringComparison.OrdinalIgnoreCase))
                    return false;
                e.Kamerageraete[quelle] = geraet;
                return true;
        }
        return false;
    }

    /// <summary>Das für eine Kamera-Quelle gewählte Gerät.</summary>
    public static string Kamerageraet(Einstellungen e, string quelle) => Windowskameras.Geraet(e, quelle);

    /// <summary>Hat SimDash die Anzeigen anders angeordnet, als das Design sie zuletzt übernommen hat,
    /// muss OBS neu erstellt werden.</summary>
    internal static IEnumerable<Designbefund> Simdash(Overlaydesign d, Pruefumfeld u)
    {
        if (u.Dashlayout is null || d.Szenensammlung.Trim().Length == 0) yield break;
        foreach (var f in d.Fremdoverlays.Where(f => f.Dashstand.Length > 0 && LmuDashLayout.IstLmuDash(f.Adresse)))
        {
            var el = Fremdelemente.Element(d, f);
            if (el is null || !el.An) continue;
            var jetzt = LmuDashLayout.Fingerabdruck(u.Dashlayout(f.Adresse));
            // An empty fingerprint means the layout could not be read; that is not reported as a
            // change.
            if (jetzt.Length == 0 || jetzt == f.Dashstand) continue;
            yield return new Designbefund(Befundstufe.Pruefen, "SimDash",
                T("Die Anordnung in SimDash hat sich geändert — Design ansehen und OBS neu erstellen."),
                Befundaktion.NeuErstellen, el.Kennung);
        }
    }

    /// <summary>Übernimmt den <see cref="Fremdoverlay.Dashstand"/> aller LMU-Dash-Overlays aus
    /// <paramref name="layout"/>; mit <paramref name="nurLeere"/> nur die noch leeren.</summary>
    public static bool DashstandUebernehmen(Overlaydesign d, Func<string, string?> layout, bool nurLeere)
    {
        var geaendert = false;
        // With nurLeere set, fingerprints already stored stay as they are, so a later change is
        // still detected by Simdash.
        foreach (var f in d.Fremdoverlays.Where(f => LmuDashLayout.IstLmuDash(f.Adresse) && (!nurLeere || f.Dashstand.Length == 0)))
        {
            var neu = LmuDashLayout.Fingerabdruck(layout(f.Adresse));
            // The return value is true only when at least one stored fingerprint actually changed.
            if (neu.Length == 0 || neu == f.Dashstand) continue;
            f.Dashstand = neu;
            geaendert = true;
        }
        return geaendert;
    }

    /// <summary>Fehlende Dateien: Ebenen-Bilder im Rahmen-Ordner, das Logo und Videos.</summary>
    internal static IEnumerable<Designbefund> Dateien(Overlaydesign d, Pruefumfeld u)
    {
        // Ebenen, deren Datei im Rahmen-Ordner fehlt; ausgeschaltete oder szenenlose Elemente zählen nicht.
        foreach (var ebene in d.Ebenen.Where(x => x.BrauchtDatei && x.Dateiname().Length > 0))
        {
            if (u.Rahmenpfad(ebene.Dateiname()) is not null) continue;
            // An image layer without a matching element is still reported, just with no element to
            // jump to.
            var el = d.Elemente.FirstOrDefault(x => x.IstEbene && x.EbenenKennung == ebene.Kennung);
            if (el is { An: false }) continue;
            if (el is { Szenen.Count: 0 }) continue;
            yield return new Designbefund(Befundstufe.Pruefen, "Fehlt",
                T(ebene.IstRahmen ? "«{0}» (Rahmen) ist nicht im Rahmen-Ordner." : "«{0}» (Bild) ist nicht im Rahmen-Ordner.", ebene.Dateiname()),
                Befundaktion.ZumElement, el?.Kennung, el?.Szenen.FirstOrDefault());
        }
        // Ein eingeschaltetes Logo oder Video, dessen Datei nicht mehr da ist.
        if (d.LogoDatei.Trim().Length > 0
            && d.Elemente.Any(e => e.An && e.Typ == "logo" && e.Szenen.Count > 0)
            && !u.DateiDa(d.LogoDatei.Trim()))
            yield return new Designbefund(Befundstufe.Pruefen, "Fehlt",
                T("Das Logo «{0}» ist nicht mehr da.", Path.GetFileName(d.LogoDatei.Trim())),
                Befundaktion.ZumElement, d.Elemente.First(e => e.Typ == "logo").Kennung);
        foreach (var el in d.Elemente.Where(e => e.An && e.Typ == "video" && e.Szenen.Count > 0
            && e.Datei.Trim().Length > 0 && !u.DateiDa(e.Datei.Trim())))
            yield return new Designbefund(Befundstufe.Pruefen, "Fehlt",
                T("Video «{0}» ist nicht mehr da.", Path.GetFileName(el.Datei.Trim())),
                Befundaktion.ZumElement, el.Kennung, el.Szenen[0]);
    }

    /// <summary>Designs, die dieselbe Sammlung nutzen, bekommen einen Hinweis; ihre Befunde, die
    /// Neu erstellen verlangen, entfallen, bis jedes Design eine eigene Sammlung hat.</summary>
    public static List<Designergebnis> DoppelteMarkieren(IReadOnlyList<Designergebnis> alle)
    {
        // Designs without a collection name are never grouped as sharing one.
        var doppelt = alle.Where(r => r.Sammlung.Length > 0)
            .GroupBy(r => r.Sammlung, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Design).ToList(), StringComparer.OrdinalIgnoreCase);
        return alle.Select(r =>
        {
            // Designs that do not share a collection pass through unchanged.
            if (!doppelt.TryGetValue(r.Sammlung, out var namen)) return r;
            return r with
            {
                Befunde =
                [
                    new Designbefund(Befundstufe.Pruefen, "OBS",
                        T("«{0}» gehört auch zu {1} — ein Neubau leerte die des anderen. Erst einem Design eine eigene Sammlung geben (Schritt 1).",
                            r.Sammlung, string.Join(", ", namen.Where(n => n != r.Design).Select(n => "«" + n + "»"))),
                        Befundaktion.Keine),
                    .. r.Befunde.Where(b => b.Korrektur != Befundkorrektur.NeuErstellen && b.Aktion != Befundaktion.NeuErstellen),
                ],
            };
        }).ToList();
    }

    /// <summary>Die Ergebnisse als Text, ein Block je Design.</summary>
    public static string Bericht(IReadOnlyList<Designergebnis> alle, string fassung)
    {
        var text = new StringBuilder();
        text.AppendLine($"Sendezentrale {fassung} — Prüfung der Designs, {DateTime.Now:dd.MM.yyyy HH:mm}");
        text.AppendLine();
        foreach (var ergebnis in alle)
        {
            // A symbol per design: ✗ for not compatible, ! when something needs a look, ✓
            // otherwise.
            text.AppendLine($"{(ergebnis.NichtKompatibel ? "✗" : ergebnis.BrauchtDich ? "!" : "✓")} {ergebnis.Design}  (Sammlung {ergebnis.Sammlung})");
            foreach (var befund in ergebnis.Befunde)
                text.AppendLine($"    {befund.Art}: {befund.Text}");
            // A design with no findings still gets a line, so every design is listed in the
            // report.
            if (ergebnis.Befunde.Count == 0)
                text.AppendLine("    passt");
            text.AppendLine();
        }
        return text.ToString();
    }
}
