using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sendezentrale.Betrieb;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// <summary>
/// Das Design als Paket — eine Datei mit <c>.sendedesign</c>.
/// Design, Rahmen, Logo und Videos wandern gemeinsam.
/// </summary>
/// <remarks>
/// Fehlende Dateien meldet das Packen als Hinweis, das Einspielen im Protokoll.
/// </remarks>
public static class Designpaket
{
    public const string Endung = ".sendedesign";
    private const string Designdatei = "design.json";
    private const string Paketdatei = "paket.json";
    private const string Rahmenordner = "rahmen/";
    private const string Logodatei = "logo/";
    private const string Videoordner = "videos/";

    /// <summary>
    /// Die im Design stehenden Rahmenbilder — Ebenenbilder und Rahmen um Bausteine. Leere Namen
    /// zählen nicht.
    /// </summary>
    public static IReadOnlyList<string> Rahmendateien(Overlaydesign d)
    {
        var namen = new List<string>();
        namen.AddRange(d.Ebenen.Where(e => e.BrauchtDatei).Select(e => e.Dateiname()));
        namen.AddRange(d.Bausteinrahmen.Values.Select(r => r.Dateiname()));
        return namen.Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Die verbundenen Video-Elemente eines Designs — ihre Dateien gehören ins Paket.</summary>
    private static IEnumerable<Designelement> Videos(Overlaydesign d) =>
        d.Elemente.Where(e => e.Typ == "video" && !e.IstEbene
                              && e.Datei.Trim().Length > 0);

    /// <summary>
    /// Packt das Design nach <paramref name="zieldatei"/>; <paramref name="rahmenordner"/> ist der
    /// Ordner, in dem die Rahmen liegen. Liefert die Hinweise auf Sachen, die fehlen.
    /// </summary>
    public static IReadOnlyList<string> Exportieren(Overlaydesign design, string rahmenordner, string zieldatei)
        => Packen(design, rahmenordner, zieldatei).Hinweise;

    /// <summary>
    /// Das Paket mit dem, was dazu gehört: die Bilder der Ebenen und Bausteinrahmen, das
    /// Logo und die Videos. Liefert <see cref="Exportbericht.Hinweise"/> auf das, was der Empfänger
    /// nicht bekommt, und wie viel Daten er lädt.
    /// </summary>
    /// <remarks>
    /// Die Liste der Szenen (<see cref="Overlaydesign.Szenensammlung"/>) und die Stile des
    /// Hintergrundes nimmt es nicht mit.
    /// </remarks>
    public static Exportbericht Packen(Overlaydesign design, string rahmenordner, string zieldatei)
    {
        var hinweise = new List<string>();
        var dateien = 0;
        long bytes = 0;
        // Auf einer Kopie: was hier fürs Paket geändert wird, bleibt dem eigenen Design fern.
        var kopie = design.Kopie(design.Name, design.Spiel);
        kopie.Szenensammlung = string.Empty;
        kopie.Hintergrund.Stile = new List<Sendezentrale.Streams.Stil>();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zieldatei)) ?? ".");
        // The archive is built under a temporary name and only moved onto the target at the end. A
        // failure while packing therefore never leaves a half-written package under the real name
        // or destroys an older one. A leftover temporary file from an earlier attempt is removed
        // first, because ZipArchiveMode.Create cannot open an existing file.
        var tmp = zieldatei + ".entsteht";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var archiv = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // This is the only path by which files enter the archive, so the file count and byte
            // total in the report match exactly what was packed. The byte total is the
            // uncompressed size of the source files, not the archive size.
            void Aufnehmen(string quelle, string eintrag)
            {
                archiv.CreateEntryFromFile(quelle, eintrag, Paketablage.Packstufe(quelle));
                dateien++;
                bytes += new FileInfo(quelle).Length;
            }

            var logo = (kopie.LogoDatei ?? string.Empty).Trim();
            if (logo.Length > 0 && File.Exists(logo))
            {
                Aufnehmen(logo, Logodatei + Path.GetFileName(logo));
                // Inside the package the logo is stored only by its file name. The sender's
                // absolute path has no meaning on the receiving computer.
                kopie.LogoDatei = Path.GetFileName(logo);
            }
            else
            {
                if (logo.Length > 0)
                    hinweise.Add(Sprache.T(
                        "Logo «{0}» gibt es nicht mehr — es fehlt im Paket.", Path.GetFileName(logo)));
                // An empty logo field also covers a logo path that no longer exists, so the
                // package never points to a file it does not contain.
                kopie.LogoDatei = string.Empty;
            }
            // Logo elements carry the same value as the design's logo field, so they stay
            // consistent with the packed logo.
            foreach (var e in kopie.Elemente.Where(e => e.Typ == "logo"))
                e.Datei = kopie.LogoDatei;

            // The frame names are read from the copy. Ebenen and Bausteinrahmen can name the same
            // file, and the case-insensitive Distinct in Rahmendateien packs it only once.
            foreach (var name in Rahmendateien(kopie))
            {
                var quelle = Path.Combine(rahmenordner, name);
                // Rahmen aus dem mitgelieferten Bildervorrat gehören ebenfalls ins Paket.
                if (!File.Exists(quelle)) quelle = Overlayserver.RahmenPfad(name) ?? quelle;
                if (!File.Exists(quelle))
                    hinweise.Add(Sprache.T("Rahmen «{0}» liegt nicht im Rahmen-Ordner — er fehlt im Paket.", name));
                else Aufnehmen(quelle, Rahmenordner + name);
            }

            foreach (var el in Videos(kopie))
            {
                var quelle = el.Datei.Trim();
                var dateiname = Path.GetFileName(quelle);
                if (File.Exists(quelle))
                    Aufnehmen(quelle, Videoordner + el.Kennung + "/" + dateiname);
                else hinweise.Add(Sprache.T(
                    "Video «{0}» von «{1}» gibt es nicht mehr — es fehlt im Paket.",
                    dateiname, el.Anzeigename));
                // Im Paket steht nur der Dateiname, nicht der absolute Pfad des Absenders.
                el.Datei = dateiname;
            }

            // The package description is written with format number 2 and the creation time. It is
            // written before design.json, after all file references in the copy have been reduced
            // to file names.
            Schreiben(archiv, Paketdatei, JsonSerializer.Serialize(
                new Paketangaben(2, DateTime.Now)));
            Schreiben(archiv, Designdatei, Designjson.Schreiben(kopie));
        }

        // The target is deleted before the move because File.Move without the overwrite flag
        // throws if the destination exists.
        if (File.Exists(zieldatei)) File.Delete(zieldatei);
        File.Move(tmp, zieldatei);
        return new Exportbericht(hinweise, dateien, bytes);
    }

    internal static void Schreiben(ZipArchive archiv, string name, string inhalt)
    {
        // The writer is disposed before the entry stream (reverse order of the using
        // declarations), so its buffered text is flushed into the entry before the entry closes.
        using var s = archiv.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var w = new StreamWriter(s);
        w.Write(inhalt);
    }

    /// <summary>Kompatibilität — Rahmen und Logo im Rahmen-Ordner, Videos in dessen Unterordner
    /// «videos», ohne Angaben zum Rechner.</summary>
    public static Ergebnis Einspielen(string paketdatei, string rahmenordner, IEnumerable<string> vorhandene)
        => Einspielen(paketdatei, new Zielordner(rahmenordner, rahmenordner,
               Path.Combine(rahmenordner, "videos")),
               vorhandene, null);

    /// <summary>
    /// Packt ein Design aus einem Paket am Empfänger aus. Ein schon vergebener Name bekommt eine
    /// Nummer angehängt; Rahmen, Logo und Videos landen in den Zielordnern, und alles, was dabei
    /// geändert wurde oder fehlt, steht im Protokoll.
    /// </summary>
    public static Ergebnis Einspielen(string paketdatei, Zielordner ziele,
        IEnumerable<string> vorhandene, Rechnerlage? rechner)
    {
        var p = new Sendezentrale.Betrieb.Importprotokoll { Art = "Design", Paket = Path.GetFileName(paketdatei) };
        using var archiv = ZipFile.OpenRead(paketdatei);

        // An archive without design.json is rejected outright, before anything is written to the
        // target folders.
        var eintragDesign = archiv.GetEntry(Designdatei)
            ?? throw new InvalidOperationException(Sprache.T(
                "Das ist kein Design-Paket — es fehlt die Datei design.json."));
        Overlaydesign design;
        using (var leser = new StreamReader(eintragDesign.Open()))
            design = Overlayablage.AusJson(leser.ReadToEnd(), null, out _, false) ?? throw new InvalidOperationException(
                Sprache.T("Das Design im Paket lässt sich nicht lesen."));

        // Die Liste der Szenen hat nichts im Design zu suchen — sie wäre beim nächsten
        // Speichern mit eingeschrieben worden.
        design.Szenensammlung = string.Empty;
        // Der Stil des Hintergrundes im Paket ist der des Senders.
        design.Hintergrund.Stile = new List<Sendezentrale.Streams.Stil>();

        // Gibt es hier schon ein Design unter dieser Kennung, bekommt das neue eine Nummer.
        var vergeben = vorhandene.Select(Overlaydesign.Dateikennung)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A name that is empty or only spaces becomes "Design". Numbering starts at 2: if "Abend"
        // is taken, the first free one of "Abend (2)", "Abend (3)" … is chosen. The loop stops
        // trying at n = 999.
        var name = design.Name.Trim().Length > 0 ? design.Name.Trim() : "Design";
        var frei = name;
        for (int n = 2; vergeben.Contains(Overlaydesign.Dateikennung(frei)) && n < 1000; n++)
            frei = $"{name} ({n})";
        if (frei != name)
            p.Angepasst(Sprache.T("Name"), name,
                Sprache.T("{0} (ein Design «{1}» gab es schon)", frei, name), "", Importbereich.Allgemein, "");
        // The final name must be set before VideosAblegen, because the video folder is derived
        // from the design's file identifier.
        design.Name = frei;
        p.Ziel = frei;

        // Frames, logo and videos are stored first, so that model migration and layout checks
        // already see the final file names.
        RahmenAblegen(archiv, ziele, design, p);
        LogoAblegen(archiv, ziele, design, rechner, p);
        VideosAblegen(archiv, ziele, design, p);

        if (Designmodellumzug.Noetig(design)) Designmodellumzug.Umziehen(design);
        else Designmodellumzug.EbenenAbgleichen(design);

        Layoutrechner.Sicherstellen(design, 0);
        Fremdelemente.Sicherstellen(design);

        // Migration and the checks can change elements, so logo elements are again pointed at the
        // logo that was actually stored or that is the receiver's own.
        foreach (var e in design.Elemente.Where(e => e.Typ == "logo"))
            e.Datei = design.LogoDatei;

        // Computer-specific values are adjusted only after the layout is complete, so every camera
        // and text element is covered.
        RechnerwerteRichten(design, rechner, p);

        // The final check runs last, so it sees the state of the design that is actually returned.
        Nachpruefen(design, ziele, p);
        return new Ergebnis(design, p);
    }

    /// <summary>
    /// Rahmen und die Bilder der Ebenen landen in der Paketablage: ein gleich benanntes anderes
    /// Bild am Empfänger wird nicht überschrieben, das neue bekommt einen anderen Namen — und das
    /// Design zeigt auf den angekommenen.
    /// </summary>
    private static void RahmenAblegen(ZipArchive archiv, Zielordner ziele, Overlaydesign design,
        Sendezentrale.Betrieb.Importprotokoll p)
    {
        Directory.CreateDirectory(ziele.Rahmen);
        var umbenannt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in archiv.Entries.Where(e =>
                     e.FullName.StartsWith(Rahmenordner, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0))
        {
            // Only the cleaned last name segment is used. Any folder parts inside the entry name
            // never reach the target path, and a name that is empty after cleaning is skipped.
            var name = Paketablage.Bereinigen(Path.GetFileName(e.Name));
            if (name.Length == 0) continue;
            var ab = Paketablage.Ablegen(e, ziele.Rahmen, name);
            var neu = Path.GetFileName(ab.Voll);
            // Only entries whose stored name differs from the archive name are recorded. The
            // lookup below is case-insensitive, to match how frames are named in the design.
            if (!string.Equals(neu, e.Name, StringComparison.Ordinal)) umbenannt[e.Name] = neu;
            Vermerken(p, Sprache.T("Rahmen «{0}»", e.Name), ab, "", "");
            if (ab.Ausgang == Paketablage.Ausgang.Umbenannt)
                p.Angepasst(Sprache.T("Rahmen «{0}»", e.Name), e.Name,
                    Sprache.T("{0} (ein anderes Bild «{1}» gab es schon)", neu, e.Name),
                    "", Importbereich.Elemente, "");
        }
        // Nur Ebenen, die ein Bild brauchen.
        foreach (var ebene in design.Ebenen.Where(e => e.BrauchtDatei))
            if (umbenannt.TryGetValue(ebene.Dateiname(), out var neu)) ebene.Datei = neu;
        // Bausteinrahmen follow the same renaming as Ebenen; otherwise a renamed frame would leave
        // them pointing at the receiver's other picture of the same name.
        foreach (var r in design.Bausteinrahmen.Values)
            if (umbenannt.TryGetValue(r.Dateiname(), out var neu)) r.Datei = neu;
        // Auch Elemente, die als Ebene ein Bild tragen, bekommen den neuen Namen.
        foreach (var e in design.Elemente.Where(x => x.IstEbene && x.Datei.Trim().Length > 0))
            if (umbenannt.TryGetValue(e.Dateiname(), out var neu)) e.Datei = neu;
        // Was gebraucht wird und nicht mitkam, wird hier gemeldet; die Prüfung am Ende meldet es nicht noch einmal.
        foreach (var name in Rahmendateien(design))
            if (!File.Exists(Path.Combine(ziele.Rahmen, name)))
                p.Fehlt(Sprache.T("Rahmen «{0}»", name), name,
                    Sprache.T("fehlt im Paket — die Ebene bleibt ohne Bild"), "", Importbereich.Elemente, "");
    }

    /// <summary>
    /// Legt das mitgelieferte Logo im Logo-Ordner ab; fehlt es im Paket, bleibt das Feld leer, statt
    /// auf eine fremde Datei gleichen Namens zu zeigen. Wer am Ziel ein eigenes Logo hinterlegt hat,
    /// behält es.
    /// </summary>
    private static void LogoAblegen(ZipArchive archiv, Zielordner ziele, Overlaydesign design,
        Rechnerlage? rechner, Sendezentrale.Betrieb.Importprotokoll p)
    {
        // Only the first non-folder entry under logo/ is used; a package holds at most one logo.
        var eintrag = archiv.Entries.FirstOrDefault(e =>
            e.FullName.StartsWith(Logodatei, StringComparison.OrdinalIgnoreCase) && e.Name.Length > 0);
        var bisher = (design.LogoDatei ?? string.Empty).Trim();
        if (eintrag is null)
        {
            if (bisher.Length > 0)
                p.Fehlt("Logo", bisher, Sprache.T("fehlt im Paket"), "", Importbereich.Aussehen, "");
            // When the package has no logo, the field is cleared. A file of the same name on the
            // receiver is never picked up by accident.
            design.LogoDatei = string.Empty;
        }
        else
        {
            var ab = Paketablage.Ablegen(eintrag, ziele.Logos, Path.GetFileName(eintrag.Name));
            Vermerken(p, "Logo", ab, "", "");
            design.LogoDatei = ab.Voll;
        }
        // Das eigene Logo aus den Einstellungen gewinnt vor dem des Absenders.
        var eigenes = (rechner?.EigenesLogo ?? string.Empty).Trim();
        // Full paths are compared, so that the same file written differently is not reported as a
        // change. The receiver's logo only counts if the file really exists.
        if (eigenes.Length > 0 && File.Exists(eigenes) &&
            !string.Equals(Path.GetFullPath(eigenes),
                design.LogoDatei.Length > 0 ? Path.GetFullPath(design.LogoDatei) : string.Empty,
                StringComparison.OrdinalIgnoreCase))
        {
            var vorher = design.LogoDatei.Length > 0 ? design.LogoDatei : Sprache.T("(keins)");
            design.LogoDatei = eigenes;
            p.Angepasst("Logo", vorher,
                Sprache.T("{0} (dein Logo aus den Einstellungen)", eigenes), "", Importbereich.Aussehen, "");
        }
    }

    /// <summary>
    /// Die Videos kommen nach <c>&lt;Streaming&gt;\&lt;Designkennung&gt;\</c>. Ein Video, das nicht im
    /// Paket ist, wird ausgeschaltet, bis eine Datei gewählt ist.
    /// </summary>
    private static void VideosAblegen(ZipArchive archiv, Zielordner ziele, Overlaydesign design,
        Sendezentrale.Betrieb.Importprotokoll p)
    {
        // Each design gets its own video folder under the streaming folder, named after the
        // already de-duplicated design identifier.
        var vidOrdner = Path.Combine(ziele.Streaming, Overlaydesign.Dateikennung(design.Name));
        // Die Elemente wechseln beim Ablegen die Datei — also erst die Liste feststehen lassen.
        foreach (var el in Videos(design).ToList())
        {
            var dateiname = Path.GetFileName(el.Datei.Trim());
            // Ordner und Dateiname, nicht nur den Dateinamen: zwei Elemente können gleich
            // benannte Videos tragen.
            var eintrag = archiv.GetEntry(Videoordner + el.Kennung + "/" + dateiname)
                ?? archiv.Entries.FirstOrDefault(e =>
                    e.FullName.StartsWith(Videoordner + el.Kennung + "/", StringComparison.OrdinalIgnoreCase)
                    && e.Name.Length > 0);
            if (eintrag is null)
            {
                var was = el.Anzeigename;
                el.Datei = string.Empty;
                // A video without a file is switched off, so the overlay does not try to play an
                // empty source.
                el.An = false;
                p.Fehlt(Sprache.T("Video «{0}»", was), dateiname,
                    Sprache.T("nicht im Paket — ausgeschaltet, bis eine Datei gewählt ist"), el.Kennung,
                    Importbereich.Elemente, "");
                continue;
            }
            var ab = Paketablage.Ablegen(eintrag, vidOrdner, Path.GetFileName(eintrag.Name));
            el.Datei = ab.Voll;
            Vermerken(p, Sprache.T("Video «{0}»", el.Anzeigename), ab, el.Kennung, "");
        }
    }

    /// <summary>Trägt eine abgelegte Datei mit dem Ausgang des Ablegens ins Protokoll ein.</summary>
    public static void Vermerken(Sendezentrale.Betrieb.Importprotokoll p, string was, Paketablage.Abgelegt ab,
        string element = "", string stil = "")
    {
        var wie = ab.Ausgang switch
        {
            Paketablage.Ausgang.Neu => Sprache.T("neu abgelegt"),
            Paketablage.Ausgang.Vorhanden => Sprache.T("war schon da (gleiche Datei)"),
            _ => Sprache.T("unter neuem Namen abgelegt"),
        };
        p.Uebernommen(was, wie, ab.Voll, element, Importbereich.Keiner, stil);
    }

    /// <summary>
    /// Richtet die Werte, die vom Rechner des Absenders stammen: die erste Kamera bekommt die Quelle
    /// aus den Einstellungen, Kamera-Maße, Leinwand und Discord-Fenster werden geleert. Spielfenster,
    /// Spiel, Schrift, fremde Overlays, Konten und Texte mit Links kommen als Prüfhinweis ins Protokoll.
    /// </summary>
    internal static void RechnerwerteRichten(Overlaydesign design, Rechnerlage? rechner,
        Sendezentrale.Betrieb.Importprotokoll p)
    {
        var bg = design.Hintergrund;

        // Kamera-Maße und Leinwand stammen vom Rechner des Absenders; sie werden geleert und beim
        // nächsten Abgleich am Empfänger neu gelesen.
        var kameraquelle = (rechner?.KameraQuelle ?? string.Empty).Trim();
        // The set of known cameras includes the configured source as well, so a later camera using
        // that source is not flagged. Empty entries are dropped.
        var kamerakennungen = new HashSet<string>(
            (rechner?.Kameras ?? Array.Empty<string>()).Select(k => k.Trim())
                .Where(k => k.Length > 0).Append(kameraquelle).Where(k => k.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var kameras = design.Elemente.Where(e => e.Typ == "kamera").ToList();
        for (int i = 0; i < kameras.Count; i++)
        {
            var k = kameras[i];
            var einst = k.Quelle.Trim();
            // Only the first camera is replaced with the configured source. Others are merely
            // checked against the known cameras.
            if (i == 0 && kameraquelle.Length > 0)
            {
                if (!string.Equals(einst, kameraquelle, StringComparison.OrdinalIgnoreCase))
                {
                    k.Quelle = kameraquelle;
                    p.Angepasst(Sprache.T("Kamera «{0}»", k.Anzeigename),
                        einst.Length > 0 ? einst : Sprache.T("(keine)"),
                        Sprache.T("{0} (Einstellungen)", kameraquelle), k.Kennung, Importbereich.Elemente, "");
                }
            }
            else if (!kamerakennungen.Contains(einst))
                p.Pruefen(Sprache.T("Kamera «{0}»", k.Anzeigename),
                    einst.Length > 0 ? einst : Sprache.T("(keine)"),
                    Sprache.T(kameraquelle.Length == 0 && i == 0
                        ? "in den Einstellungen ist keine Kamera eingetragen — Quelle wählen"
                        : "diese Kamera kennt dieser Rechner nicht — Quelle wählen"),
                    k.Kennung, Importbereich.Elemente, "");
        }
        // A note is written only when at least one size or crop value is set; an all-zero
        // background stays silent.
        if (bg.KameraBreite != 0 || bg.KameraHoehe != 0 || bg.KameraDrehung != 0
            || bg.KameraSchnittLinks != 0 || bg.KameraSchnittRechts != 0
            || bg.KameraSchnittOben != 0 || bg.KameraSchnittUnten != 0
            || bg.LeinwandBreite != 0 || bg.LeinwandHoehe != 0)
        {
            var alt = Sprache.T("Leinwand {0}×{1}, Kamera {2}×{3}",
                    bg.LeinwandBreite, bg.LeinwandHoehe, bg.KameraBreite, bg.KameraHoehe)
                + (bg.KameraDrehung != 0 ? Sprache.T(", gedreht {0}°", bg.KameraDrehung) : "")
                + (bg.KameraSchnittLinks + bg.KameraSchnittRechts +
                    bg.KameraSchnittOben + bg.KameraSchnittUnten > 0
                    ? Sprache.T(", Beschnitt L{0} R{1} O{2} U{3}",
                        bg.KameraSchnittLinks, bg.KameraSchnittRechts,
                        bg.KameraSchnittOben, bg.KameraSchnittUnten) : "");
            // All nine values are reset together. Zero means "read again from OBS at the next
            // sync".
            bg.KameraBreite = bg.KameraHoehe = bg.KameraDrehung = 0;
            bg.KameraSchnittLinks = bg.KameraSchnittRechts = bg.KameraSchnittOben =
                bg.KameraSchnittUnten = 0;
            bg.LeinwandBreite = bg.LeinwandHoehe = 0;
            p.Angepasst(Sprache.T("Kamera-Masse und Leinwand"), alt,
                Sprache.T("vom Rechner des Absenders — werden beim nächsten Abgleich aus deinem OBS gelesen"),
                "", Importbereich.Elemente, "");
        }

        if (bg.Discordfenster.Trim().Length > 0)
        {
            var alt = bg.Discordfenster.Trim();
            bg.Discordfenster = string.Empty;
            p.Angepasst(Sprache.T("Discord-Fenster"), alt,
                Sprache.T("geleert (Kanal des Absenders) — OBS nimmt ein Discord-Fenster, bei Bedarf deinen Kanal eintragen"),
                "", Importbereich.Fenster, "");
        }
        if (bg.Spielfenster.Trim().Length > 0)
        {
            // The program name is the part after the last colon, for example
            // "Titel:Klasse:spiel.exe" gives "spiel.exe". Split always returns at least one part,
            // so this never falls back to the whole text.
            var programm = bg.Spielfenster.Trim().Split(':').LastOrDefault() is { } hinten
                ? hinten.Trim() : bg.Spielfenster.Trim();
            p.Pruefen(Sprache.T("Spielfenster"), bg.Spielfenster.Trim(),
                Sprache.T("Fenster von «{0}» — gibt es das Programm hier und heisst das Fenster so?",
                    programm), "", Importbereich.Fenster, "");
        }

        // The game and font checks run only when the receiver has supplied the matching check
        // function. Without a Rechnerlage, nothing is reported for them.
        if (design.Spiel.Trim().Length > 0 && rechner?.SpielBekannt is { } spielda
            && !spielda(design.Spiel.Trim()))
            p.Pruefen(Sprache.T("Spiel"), design.Spiel.Trim(),
                Sprache.T("auf diesem Rechner nicht in der Spieleliste"), "", Importbereich.Allgemein, "");
        if (design.Schriftart.Trim().Length > 0 && rechner?.SchriftDa is { } schriftda
            && !schriftda(design.Schriftart.Trim()))
            p.Pruefen(Sprache.T("Schrift"), design.Schriftart.Trim(),
                Sprache.T("nicht installiert — das Overlay zeigt eine Ersatzschrift (Segoe UI)"),
                "", Importbereich.Aussehen, "");

        foreach (var f in design.Fremdoverlays.Where(f => f.Adresse.Trim().Length > 0))
            p.Pruefen(Sprache.T("Fremdes Overlay «{0}»",
                    f.Name.Trim().Length > 0 ? f.Name.Trim() : Sprache.T("ohne Namen")),
                f.Adresse.Trim(),
                Sprache.T("Adresse vom Rechner des Absenders — in deinem Programm die eigene Adresse kopieren"),
                "", Importbereich.Verbindungen, "");
        var konten = design.Sozial.Where(s => s.Name.Trim().Length > 0).ToList();
        if (konten.Count > 0)
            p.Pruefen(Sprache.T("Sozial-Leiste"),
                string.Join(", ", konten.Select(s => s.Plattform + ": " + s.Name.Trim())),
                Sprache.T("Konten des Absenders — durch deine ersetzen oder löschen"),
                "", Importbereich.Verbindungen, "");

        // Textfelder mit Adressen oder Namenszeilen des Absenders: ein «Folgt & mehr: @name» in
        // einer Beschriftung soll nicht unbemerkt bleiben.
        foreach (var el in design.Elemente)
        {
            var fundstellen = new List<string>();
            if (el.Text.Trim().Length > 0) fundstellen.Add(el.Text.Trim());
            if (el.Inhalte is { } zeilen)
                fundstellen.AddRange(zeilen.Where(t => t.Trim().Length > 0));
            // One hit per element is enough; only the first matching text is shown in the log.
            var treffer = fundstellen.FirstOrDefault(t => Verweis.IsMatch(t));
            if (treffer is not null)
                p.Pruefen(Sprache.T("Text in «{0}»", el.Anzeigename), treffer,
                    Sprache.T("enthält einen Link oder Namen des Absenders"), el.Kennung,
                    Importbereich.Elemente, "");
        }
    }

    /// <summary>
    /// Matches web addresses, Discord invite links, common domain endings and "@" handles of two or
    /// more word characters, ignoring case.
    /// </summary>
    private static readonly Regex Verweis = new(
        @"(https?://|www\.|discord\.gg/|\.(tv|com|gg|de|ch|me)\b|@\w{2,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Prüft nach dem Einspielen, ob Rahmen, Logo und Videos am Empfänger auffindbar sind.
    /// Einmal je Datei, nicht je Element.
    /// </summary>
    /// <remarks>
    /// Ein Rahmen, den das Einspielen schon als fehlend gemeldet hat, wird nicht noch einmal gemeldet.
    /// </remarks>
    internal static void Nachpruefen(Overlaydesign design, Zielordner ziele,
        Sendezentrale.Betrieb.Importprotokoll p)
    {
        // Rahmen aus dem mitgelieferten Bildervorrat zählen genauso wie die im Rahmen-Ordner.
        bool vorhanden(string name) =>
            File.Exists(Path.Combine(ziele.Rahmen, name)) || Overlayserver.RahmenPfad(name) is not null;
        // Frames that the import already reported as missing are recognised by their file name, so
        // each is reported only once.
        var gemeldet = p.Punkte.Where(x => x.Gruppe == "fehlt")
            .Select(x => x.Vorher).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var name in Rahmendateien(design)
                     .Where(n => !vorhanden(n) && !gemeldet.Contains(n)))
            p.Fehlt(Sprache.T("Rahmen «{0}»", name), name,
                Sprache.T("nach dem Einspielen nicht im Rahmen-Ordner auffindbar"), "", Importbereich.Elemente, "");

        // An empty logo field is intentional (no logo) and is not reported.
        if (design.LogoDatei.Trim().Length > 0 && !File.Exists(design.LogoDatei.Trim()))
            p.Fehlt("Logo", design.LogoDatei.Trim(),
                Sprache.T("nach dem Einspielen nicht auffindbar"), "", Importbereich.Aussehen, "");

        // Videos, die nicht im Paket waren, haben keine Datei mehr und sind oben schon gemeldet.
        foreach (var el in Videos(design).Where(e => File.Exists(e.Datei.Trim()) is false))
            p.Fehlt(Sprache.T("Video «{0}»", el.Anzeigename), el.Datei.Trim(),
                Sprache.T("nach dem Einspielen nicht auffindbar"), el.Kennung, Importbereich.Elemente, "");
    }

    /// <summary>Ein Dateiname im Ordner, der noch frei ist — sonst mit angehängter Nummer.</summary>
    public static string Freiername(string ordner, string wunsch)
    {
        // Numbering starts at 2: "rahmen.png" becomes "rahmen-2.png", then "rahmen-3.png", up to
        // "-999". After that, the time of day is appended instead, for example
        // "rahmen-142530.png".
        if (!File.Exists(Path.Combine(ordner, wunsch))) return wunsch;
        var stamm = Path.GetFileNameWithoutExtension(wunsch);
        var endung = Path.GetExtension(wunsch);
        for (int i = 2; i < 1000; i++)
        {
            var n = $"{stamm}-{i}{endung}";
            if (!File.Exists(Path.Combine(ordner, n))) return n;
        }
        return $"{stamm}-{DateTime.Now:HHmmss}{endung}";
    }

    /// <summary>
    /// Die Zielordner beim Einspielen: der Rahmen-Ordner, der Logo-Ordner und der Streaming-Ordner,
    /// unter dem die Videos je Design einen Unterordner bekommen.
    /// </summary>
    public sealed record Zielordner(string Rahmen, string Logos, string Streaming);

    /// <summary>
    /// Was vom Rechner des Empfängers bekannt ist: Schriften, Spiele, Kameras und das eigene Logo.
    /// </summary>
    public sealed class Rechnerlage
    {
        public Func<string, bool>? SchriftDa { get; init; }
        public Func<string, bool>? SpielBekannt { get; init; }

        /// <summary>
        /// Die Kameraquelle des Empfängers: sie ersetzt bei der ersten Kamera des Designs, was der
        /// Absender eingestellt hatte.
        /// </summary>
        public string KameraQuelle { get; init; } = string.Empty;

        /// <summary>Die Kameras, die dieser Rechner kennt — eine Quelle, die er nicht hat,
        /// bleibt im Design und erzeugt einen Prüfen-Hinweis.</summary>
        public IReadOnlyList<string> Kameras { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Das eigene Logo des Empfängers: es ersetzt das Logo aus dem Paket.
        /// </summary>
        public string EigenesLogo { get; init; } = string.Empty;
    }

    /// <summary>Das eingespielte Design und das Protokoll seiner Annahme.</summary>
    public sealed record Ergebnis(Overlaydesign Design, Sendezentrale.Betrieb.Importprotokoll Protokoll)
    {
        public IReadOnlyList<string> Hinweise => Protokoll.Hinweise;
    }

    public sealed record Exportbericht(IReadOnlyList<string> Hinweise, int Dateien, long Bytes)
    {
        /// <summary>
        /// The file count chooses the singular or plural text. Notes are appended after a dash;
        /// with no notes the sentence ends with a full stop.
        /// </summary>
        public string Klartext =>
            Sprache.T(Dateien == 1 ? "{0} Datei mitgenommen ({1})" : "{0} Dateien mitgenommen ({1})",
                Dateien, Paketablage.Groesse(Bytes))
            + (Hinweise.Count > 0 ? " — " + string.Join(" ", Hinweise) : ".");
    }

    public sealed record Paketangaben(int Fassung, DateTime Erstellt);
}
