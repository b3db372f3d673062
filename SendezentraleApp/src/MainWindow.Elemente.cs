/*
 * Handles the element editor of an overlay design. It adds, duplicates, reorders and removes
 * elements, picks their files, and sets opacity and placement. It also lists what is still missing
 * before a scene collection is built, and copies the design files once per program version. Edits
 * made while typing are deferred: SpaeterAusfuehren holds one pending (field, action) pair and
 * restarts a 700 ms DispatcherTimer. When the timer fires, ElementJetztSpeichern runs that action,
 * saves any element waiting in _elementOffen and redraws the stage. Structural changes mostly
 * follow one order: change the model, save the design, rebuild the list with ElementeZeigen,
 * reselect, then redraw with BuehneZeigen.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Hilfe;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

#nullable enable

public partial class MainWindow
{
    /// <summary>
    /// Wer gerade offen ist, tritt ab — was schon geschrieben wird, zählt sofort (auch am Zeitschalter); getippt wird danach weiter.
    /// </summary>
    private void SpaeterAusfuehren(object wofuer, Action arbeit)
    {
        // If another field still has a pending write, it is written now, so switching fields never
        // loses the earlier edit. For the same field the stored action is simply replaced, so only
        // the latest one runs.
        if (_feldOffen is { } s && s.Feld != wofuer)
            ElementJetztSpeichern();
        _feldOffen = (wofuer, arbeit);
        // Every call restarts the countdown, so the write happens only after 700 ms pass without
        // another call.
        TaktNeuStarten();
    }

    private void TaktNeuStarten()
    {
        // The timer is created once and then reused, so exactly one Tick handler is ever attached.
        if (_elementTakt is null)
        {
            _elementTakt = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(700),
            };
            _elementTakt.Tick += (_, _) => ElementJetztSpeichern();
        }
        // Stop followed by Start resets the interval; a running timer would otherwise fire at its
        // old deadline.
        _elementTakt.Stop();
        _elementTakt.Start();
    }

    /// <summary>Der Zeitschalter ist abgelaufen — die offene Änderung speichert, die Bühne folgt.</summary>
    private void ElementJetztSpeichern()
    {
        // Stopping first means a direct call, such as the flush from SpaeterAusfuehren, leaves no
        // tick behind to fire later with nothing to do.
        _elementTakt?.Stop();
        if (_feldOffen is { } s)
        {
            // The slot is cleared before the action runs. If Schreiben itself queues a new write,
            // that write survives and is not wiped afterwards.
            _feldOffen = null;
            s.Schreiben();
        }
        // The field write and the element save are independent. The stage is redrawn only when an
        // element was pending.
        if (_elementOffen is not { } offen)
            return;
        _elementOffen = null;
        ElementSpeichern(offen.Design, offen.Element);
        BuehneZeigen();
    }


    /// <summary>Was das gewählte Element ist und was es tut — der Hilfeschlüssel fügt sich an: „elemente.text", „elemente.spiel", „elemente.video" …</summary>
    private void ElementAnleitung_Click(object sender, RoutedEventArgs e) =>
        Hilfefenster.ZeigenAbschnitt(this, "elemente", Hilfebuch.Elementabschnitt(ElementAusAuswahl()?.Typ));

    private void ElementDeckkraft_Geaendert(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can be missing while the window is still being built, and the slider may
        // already report a change then.
        if (ElementDeckkraftText is null)
            return;
        // The label is updated even while values are set programmatically, so it always matches
        // the slider.
        ElementDeckkraftText.Text = $"{Math.Round(e.NewValue):0} %";
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        // The slider's percent becomes a fraction, clamped to 0.05–1 and rounded to two places.
        // For example, 73.456 becomes 0.73 and 2 becomes 0.05, so an element can never be made
        // fully invisible.
        el.Deckkraft = Math.Round(Math.Clamp(e.NewValue / 100, 0.05, 1), 2);
        ElementSpaeterSpeichern(design, el);
    }

    private void ElementLage_Geaendert(object sender, SelectionChangedEventArgs e)
    {
        // _elementWirdGesetzt is true while the controls are being filled from an element; changes
        // in that phase are not edits.
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        if (ElementLagewahl.SelectedItem is not string anzeige)
            return;
        // „An der Aufnahme anpassen" — das Element füllt die Aufnahme.
        if (anzeige == AnScreen && MitAnScreen(el))
        {
            // Die Rahmendatei ist oft genauso groß wie der Schirm — darum füllt sie ihn, unverzerrt.
            if (el.Typ == "rahmen")
            {
                // A frame gets no position and zero width and height instead of explicit 100 %
                // values.
                el.Lage = null;
                el.Breite = 0;
                el.Hoehe = 0;
            }
            else
            {
                // Every other type is stretched from the top-left corner across 100 by 100.
                el.Lage = new Lage { X = 0, Y = 0 };
                el.Breite = 100;
                el.Hoehe = 100;
            }
            // Rotation is reset so the filled area matches the recording exactly.
            el.Drehung = 0;
            // This choice is saved at once, not through the deferred timer.
            ElementSpeichern(design, el);
            BuehneZeigen();
            return;
        }
        // Lagewahlen pairs an anchor key with its display text. An unknown text yields the default
        // tuple, whose null key becomes an empty string and ends the handler.
        var wahl = Lagewahlen.FirstOrDefault(l => l.Item2 == anzeige).Item1 ?? string.Empty;
        if (wahl.Length == 0)
            return;
        var lage = new Lage { Anker = wahl };
        // Aus „An der Aufnahme anpassen" zurück — ein Video hatte dort keine Größe, legt sich also wieder verkleinert hin.
        if (el.Typ == "video" && IstAnScreen(el))
        {
            // Width 40 with height 0 is the same size a new video element gets.
            el.Breite = 40;
            el.Hoehe = 0;
        }
        // A non-layer element whose position is kept in Elementlage has that entry updated. The
        // key is the type, plus the name for text elements. Any other element carries the position
        // itself.
        if (!el.IstEbene && Elementlage.Element(design, el.Typ, el.Typ == "text" ? el.Name : null) == el)
            Elementlage.Setzen(design, el.Typ, el.Typ == "text" ? el.Name : null, lage);
        else
            el.Lage = lage;
        ElementSpeichern(design, el);
        BuehneZeigen();
    }

    private void ElementDatei_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        // The start folder depends on the kind of element: layers start in the frame storage
        // folder, logos in the logo folder, videos next to their file or the streaming folder.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Sprache.T("Datei für dieses Element"),
            Filter = el.Typ == "video"
                ? Sprache.T("Videos|*.mp4;*.mov;*.mkv;*.webm|Alle Dateien|*.*")
                : Sprache.T("Bilder|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*"),
            InitialDirectory = el.IstEbene
                ? Dateiordner.Start("rahmen", Overlayserver.Ablageordner)
                : el.Typ == "logo"
                    ? Dateiordner.Start("logo", _einstellungen.LogoOrdner, OrdnerVon(el.Datei))
                    : el.Typ == "video"
                        ? Dateiordner.Start("video", OrdnerVon(el.Datei), _einstellungen.StreamingOrdner)
                        : Dateiordner.Start("element", OrdnerVon(el.Datei)),
        };
        // ShowDialog returns null or false on cancel, and nothing changes then.
        if (dialog.ShowDialog(this) != true)
            return;
        // The folder is remembered under the same key that chose the start folder, so the next
        // dialog opens there.
        Dateiordner.Merken(
            el.IstEbene ? "rahmen" : el.Typ == "logo" ? "logo" : el.Typ == "video" ? "video" : "element",
            dialog.FileName);
        // Rahmen leben im Rahmen-Ordner — was man aus einem anderen holt, kommt dorthin mit.
        if (el.IstEbene && !Overlayserver.InRahmenordner(dialog.FileName))
        {
            try
            {
                // Freiername returns a name that is free in the frame folder. When it differs from
                // the source name, the message adds the new name.
                var zielname = Freiername(Overlayserver.Ablageordner, Path.GetFileName(dialog.FileName));
                File.Copy(dialog.FileName, Path.Combine(Overlayserver.Ablageordner, zielname));
                el.Datei = zielname;
                Melden(Sprache.T("«{0}» in den Rahmen-Ordner kopiert{1}.", Path.GetFileName(dialog.FileName),
                    zielname != Path.GetFileName(dialog.FileName) ? Sprache.T(" (als «{0}»)", zielname) : string.Empty));
            }
            catch (Exception ex)
            {
                // If the copy fails, the element keeps its old file and nothing is saved.
                Fehler("Das Bild liess sich nicht in den Rahmen-Ordner kopieren", ex);
                return;
            }
        }
        else
            el.Datei = el.IstEbene ? Path.GetFileName(dialog.FileName) : dialog.FileName;
        // Für ein Video als Quelle: wurde der Name nicht geändert, trägt das Element den Namen der Datei.
        if (el.Typ == "video" && (el.Name.Trim().Length == 0 || el.Name == Elementtypen.Text_("video")))
            el.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
        ElementSpeichern(design, el);
        // The list is rebuilt because the row may show the new name.
        ElementeZeigen();
        BuehneZeigen();
    }

    private void ElementNeu_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } design)
            return;
        // A null answer means the dialog was cancelled.
        var wahl = Elementwahlfenster.Fragen(this, design.Szenen);
        if (wahl is null)
            return;
        var typ = wahl.Typ;
        var szenen = wahl.Szenen.ToList();
        // Das Element folgt der Szene, aus der es angelegt wird — der gewählten, sonst der ersten.
        var szene = Arbeitsszene(design);
        // The current working scene is kept if it is among the chosen scenes. Otherwise the first
        // chosen scene becomes the working scene.
        var zielszene = szene is not null && szenen.Contains(szene.Kennung)
            ? szene
            : design.Szenen.First(s => s.Kennung == szenen[0]);
        ArbeitsszeneSetzen(zielszene);
        // The message names the scene when there is exactly one; otherwise it gives the count.
        var in_szene = szenen.Count == 1 ? Sprache.T("in «{0}»", zielszene.Name) : Sprache.T("in {0} Szenen", szenen.Count);
        // Ein „Fremdes Overlay" — RaceLab, GoFast oder eine andere Gegenseite.
        if (typ == "fremd")
        {
            // Only the "lmudash" template yields a prepared overlay. Any other choice creates an
            // empty foreign overlay whose address is filled in later.
            var vorlagefertig = wahl.Vorlage == "lmudash" ? Fremdoverlayvorlagen.LmuDash() : null;
            var fremd = FremdelementAnlegen(design, szenen, vorlagefertig);
            OverlayDesignSpeichern(design);
            ElementeZeigen();
            NeuesElementWaehlen(fremd);
            BuehneZeigen();
            Melden(vorlagefertig is null
                ? Sprache.T("«Fremdes Overlay» {0} angelegt — Adresse eintragen oder «RaceLab» / «GoFast».", in_szene)
                : Sprache.T("«{0}» {1} angelegt — läuft das Programm, steht es gleich im Overlay.", vorlagefertig.Name, in_szene));
            return;
        }
        // Frei platzierbare Elemente liegen als eigene Ebene: Bilder, Texte, Formen und Rahmen.
        if (typ is "bild" or "text" or "form" or "rahmen")
        {
            // These four types become an Ebene: shown in all five modes, anchored in the middle,
            // width 20 and in front.
            var ebene = new Ebene
            {
                Art = typ == "text" ? "text" : typ == "form" ? "form" : typ == "rahmen" ? "rahmen" : "bild",
                Name = Elementtypen.Text_(typ),
                Modi = "start,intro,live,pause,ende",
                Lage = new Lage { Anker = "mitte" },
                Breite = 20,
                Vorne = true,
            };
            design.Ebenen.Add(ebene);
            // After EbenenAbgleichen, the element for the new layer is found by its layer id. It
            // gets the chosen scenes, which ZurueckInEbene writes back to the layer.
            Designmodellumzug.EbenenAbgleichen(design);
            var ebenenElement = design.Elemente.LastOrDefault(x => x.IstEbene && x.EbenenKennung == ebene.Kennung);
            if (ebenenElement is not null)
            {
                ebenenElement.Szenen = szenen.ToList();
                Designmodellumzug.ZurueckInEbene(design, ebenenElement);
            }
            OverlayDesignSpeichern(design);
            ElementeZeigen();
            // The element is looked up again by layer id after saving and then selected.
            NeuesElementWaehlen(design.Elemente.LastOrDefault(x => x.IstEbene && x.EbenenKennung == ebene.Kennung));
            BuehneZeigen();
            Melden(Sprache.T("«{0}» liegt {1}, ganz vorn. Zieh es auf der Bühne dorthin, wo es hingehört.",
                Sprache.T(Elementtypen.Text_(typ)), in_szene));
            return;
        }

        // Only the first game element of a design, when no image sources exist yet, becomes a game
        // capture; later ones capture a monitor.
        var aufnahme = typ == "spiel" && Bildquellen.Alle(design).Count == 0;
        var el = new Designelement
        {
            Typ = typ,
            Name = Elementtypen.Text_(typ),
            Aufnahmeart = typ == "spiel" ? aufnahme ? "game_capture" : "monitor_capture" : string.Empty,
            // Ohne eingetragenes Spiel kommt das Fenster vom Termin.
            FensterVomTermin = aufnahme && design.Spiel.Trim().Length == 0,
            Szenen = szenen.ToList(),
            // Grob platziert — auf der Bühne wird es gezogen.
            Lage = typ == "likeabo" ? new Lage { Anker = "unten-mitte" } : typ == "mitdabei" ? new Lage { Anker = "oben-links" } : new Lage { Anker = "mitte" },
            Quelle = typ == "kamera" ? _einstellungen.KameraQuelle : string.Empty,
            Einpassen = typ == "kamera" ? "ganz" : string.Empty,
            Breite = typ == "video" ? 40 : 0,
            Like = typ == "likeabo" ? new Likeangaben() : null,
            Text = typ == "likeabo" ? "Like & Abo nicht vergessen!" : string.Empty,
        };
        // Oberste Ebene unter den Ebenenelementen: hinter dem letzten Element, das keine Ebene ist.
        design.Elemente.Insert(design.Elemente.FindLastIndex(x => !x.IstEbene) + 1, el);
        if (typ == "spiel")
        {
            // Clears the flag that removing the last game element sets.
            design.OhneSpielElement = false;
            // Game Capture sucht ein Fenster; sonst bekommt die Quelle einen eigenen Namen.
            el.Quelle = aufnahme
                ? design.Spiel.Trim().Length > 0 ? design.Spiel.Trim() : Quellarten.Text(el.Aufnahmeart)
                : Bildquellen.NeuerName(design, el);
            // A monitor capture gets width 30 and prefers a non-primary screen, then any screen.
            // With no screens found, no monitor is set.
            if (!aufnahme)
            {
                // Bevorzugt ein Bildschirm, der nicht der Hauptschirm ist.
                el.Breite = 30;
                var monitore = Bildschirme.Alle();
                var monitor = monitore.FirstOrDefault(m => !m.Haupt) ?? monitore.FirstOrDefault();
                if (monitor is not null)
                {
                    el.Bildschirm = monitor.Kennung;
                    el.Bildschirmname = monitor.Text;
                }
            }
            // The background is aligned only after the new source name is assigned.
            Bildquellen.HintergrundAngleichen(design);
        }
        OverlayDesignSpeichern(design);
        ElementeZeigen();
        NeuesElementWaehlen(el);
        BuehneZeigen();
        Melden(Sprache.T("«{0}» liegt {1}, ganz vorn. Zieh es auf der Bühne dorthin, wo es hingehört.", el.Anzeigename, in_szene));
        // A new video opens the file dialog straight away. The element is already saved, so
        // cancelling leaves it without a file.
        if (typ == "video")
            ElementDatei_Click(this, new RoutedEventArgs());
    }

    private void NeuesElementWaehlen(Designelement? el)
    {
        if (el is null)
            return;
        // Rows are matched by reference on their Tag. If no row matches, the selection stays as it
        // was.
        if (ElementListe.Items.OfType<FrameworkElement>().FirstOrDefault(z => ReferenceEquals(z.Tag, el)) is { } zeile)
            ElementListe.SelectedItem = zeile;
    }

    private void ElementVerdoppeln_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        // Karten gibt es nur einmal je Design.
        if (Overlaydesign.IstKarte(el))
        {
            Melden(Sprache.T("«{0}» gibt es einmal je Design — in weitere Szenen legt sie «In Szenen».", el.Name));
            return;
        }
        // Ein fremdes Overlay wird nicht kopiert — ein zweites legt man neu an.
        if (el.Typ == "fremd")
        {
            Melden("Ein fremdes Overlay lässt sich nicht verdoppeln — «Neues Element» → «Fremdes Overlay» legt ein eigenes an.");
            return;
        }
        var kopie = el.Kopie();
        // The first 8 of the 32 hex digits of a new Guid form the copy's id.
        kopie.Kennung = Guid.NewGuid().ToString("N")[..8];
        kopie.Name = el.Anzeigename + " 2";
        // Die Kopie liegt leicht versetzt, damit man sie sieht.
        if (!kopie.IstEbene)
            Elementliste.Versetzen(kopie, 3);
        // The copy goes directly after the original in the element order.
        design.Elemente.Insert(design.Elemente.IndexOf(el) + 1, kopie);
        if (kopie.Typ == "spiel")
            kopie.Quelle = Bildquellen.NeuerName(design, kopie);   // Jede Kopie bekommt eine eigene Quelle.
        OverlayDesignSpeichern(design);
        // The selection id is set before the list is rebuilt and the row is selected.
        _gewaehltesElement = kopie.Kennung;
        ElementeZeigen();
        NeuesElementWaehlen(kopie);
        BuehneZeigen();
    }

    /// <summary>
    /// -1 moves one step towards the start of the order and +1 towards the end.
    /// </summary>
    private void ElementHoch_Click(object sender, RoutedEventArgs e) => ElementSchieben(-1);

    private void ElementRunter_Click(object sender, RoutedEventArgs e) => ElementSchieben(1);

    /// <summary>
    /// Eins vor oder zurück in der Darstellungsreihenfolge — über das, was die Liste gerade zeigt.
    /// </summary>
    private void ElementSchieben(int schritte)
    {
        if (OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        // Only elements the list currently shows count as neighbours, so a move skips elements
        // that are hidden from the list.
        var gezeigt = ElementListe.Items.OfType<FrameworkElement>().Select(z => z.Tag).OfType<Designelement>().ToList();
        Elementliste.Verschieben(design.Elemente, el, schritte, x => gezeigt.Any(g => ReferenceEquals(g, x)));
        ElementSpeichern(design, el);
        ElementeZeigen();
        BuehneZeigen();
    }
    private void ElementEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } design || ElementAusAuswahl() is not { } el)
            return;
        // Counts the frames whose HaengtAn points at this element; the question warns that they
        // will be freed.
        var rahmen = design.Elemente.Count(x => x.HaengtAn == el.Kennung);
        if (MessageBox.Show(this,
                Sprache.T("«{0}» entfernen?", el.Anzeigename) +
                (rahmen > 0 ? Sprache.T("\n\n{0} Rahmen hängen daran — sie stehen danach frei im Bild.", rahmen) : string.Empty),
                Sprache.T("Element entfernen"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // A layer element also takes its Ebene with it.
        if (el.IstEbene)
            design.Ebenen.RemoveAll(x => x.Kennung == el.EbenenKennung);
        // A count of 1 means this is the last game element, so the design records that it now has
        // none on purpose.
        if (el.Typ == "spiel" && design.Elemente.Count(x => x.Typ == "spiel") == 1)
            design.OhneSpielElement = true;    // Das letzte Spiel-Element verschwindet nicht stumm, sondern ist gewollt.
        // FremdelementEntfernt runs while the element is still in the list.
        FremdelementEntfernt(design, el);
        design.Elemente.Remove(el);
        Designmodellumzug.EbenenAbgleichen(design);
        Elementliste.Aufraeumen(design.Elemente, design.Szenen);
        // Fällt die Quelle des Hintergrunds weg, übernimmt die erste verbliebene — sonst stünde ein toter Eintrag im Design.
        if (el.Typ == "spiel")
        {
            // Only when the background used this source (trimmed, case-insensitive) does it switch
            // to the first remaining source. With none left, it stays unchanged.
            if (Bildquellen.Alle(design).FirstOrDefault() is { } erste &&
                string.Equals(design.Hintergrund.Spielquelle.Trim(), el.Quelle.Trim(), StringComparison.OrdinalIgnoreCase))
                design.Hintergrund.Spielquelle = erste.Quelle;
            Bildquellen.HintergrundAngleichen(design);
            // If the source panel was open on the removed element, it moves to the main source.
            if (string.Equals(_bildquelleOffen, el.Kennung, StringComparison.Ordinal))
                _bildquelleOffen = Bildquellen.Haupt(design)?.Kennung;
        }
        OverlayDesignSpeichern(design);
        ElementeZeigen();
        BuehneZeigen();
    }

    private void AnlegenPruefen_Click(object sender, RoutedEventArgs e) => AnlegenZeigen();

    /// <summary>Schreibt den Befund neu — nach Bearbeiten und Szenenwahl, solange der Reiter offen ist.</summary>
    private void AnlegenZeigen()
    {
        // Does nothing before the tab's controls exist or with no design chosen.
        if (AnlegenBefund is null || OverlayGewaehlt is not { } design)
            return;
        var befund = new List<string>();
        var soll = Sammlungspflicht.Sollsammlung(design, Sammlungsvorsilbe);
        if (design.Szenensammlung.Trim().Length == 0)
            befund.Add(Sprache.T("Keine Szenensammlung verknüpft — Vorschlag: «{0}» (Schritt 1).", soll));
        foreach (var rolle in Szenenliste.FehlendeRollen(design.Szenen))
            befund.Add(Sprache.T("Keine Szene für «{0}» — die Regie kann diesen Schritt nicht fahren (Schritt 3).",
                Sprache.T(Szenenrollen.Text(rolle))));
        // Scenes with role "bild" may be empty; every other empty scene is reported.
        foreach (var leer in design.Szenen.Where(s => s.Rolle != "bild" && Elementliste.InSzene(design.Elemente, s.Kennung).Count == 0))
            befund.Add(Sprache.T("In «{0}» liegt kein Element — sie bliebe im Stream leer (Schritt 4).", leer.Name));
        // Only elements that are switched on are checked.
        foreach (var element in design.Elemente.Where(x => x.An))
        {
            if (Elementtypen.BrauchtQuelle(element.Typ) && element.Quelle.Trim().Length == 0)
                befund.Add(Sprache.T("«{0}» hat keine Quelle in OBS (Schritt 4).", element.Anzeigename));
            // A file counts as missing only if it exists neither as a path nor under the frame
            // folder.
            if (Elementtypen.BrauchtDatei(element.Typ) && element.Datei.Trim().Length == 0)
                befund.Add(Sprache.T("«{0}» hat keine Datei (Schritt 4).", element.Anzeigename));
            else if (Elementtypen.BrauchtDatei(element.Typ) && !File.Exists(element.Datei.Trim()) && Overlayserver.RahmenPfad(element.Datei) is null)
                befund.Add(Sprache.T("Die Datei von «{0}» gibt es nicht mehr: {1}", element.Anzeigename, element.Dateiname()));
            if (element.Szenen.Count == 0)
                befund.Add(Sprache.T("«{0}» liegt in keiner Szene — es käme nirgends ins Bild (Schritt 4 → Szene «{1}»: entfernen oder über «In Szenen» einer Szene geben).",
                    element.Anzeigename, OhneSzene));
        }
        // No findings show a ready message; otherwise each finding becomes one bullet line.
        AnlegenBefund.Text = befund.Count == 0 ? "Alles vollständig. Unten «Erstellen» drücken." : "• " + string.Join("\n• ", befund);
        // Any exception while planning shows its message in the preview instead of ending the
        // handler.
        try
        {
            var plan = Sammlungsbau.Planen(soll, _einstellungen, design, _obsQuellen.Select(q => (q.Item1, q.Item2)));
            AnlegenVorschau.Text = Sammlungsbau.Vorschau(plan);
        }
        catch (Exception ex)
        {
            AnlegenVorschau.Text = Sprache.T("Die Vorschau liess sich nicht aufstellen: {0}", ex.Message);
        }
    }

    /// <summary>Sichert die Designs des Standardordners einmal je Fassung, bevor diese Fassung sie ändert.</summary>
    private void DesignsVorUpdateSichern()
    {
        string[] vorratDatt;
        try
        {
            // The folder's JSON files are the designs. A missing folder or an IOException counts
            // as none.
            vorratDatt = Directory.Exists(Overlayablage.Standardordner)
                ? Directory.GetFiles(Overlayablage.Standardordner, "*.json")
                : [];
        }
        catch (IOException)
        {
            vorratDatt = [];
        }
        // Records whether designs existed before this start, whether or not a copy is made.
        _designsVorDemStart = vorratDatt.Length > 0;
        // Diese Fassung hat die Designs schon geprüft — keine neue Sicherung.
        if (string.Equals(_einstellungen.DesignpruefungFassung, Eigene, StringComparison.Ordinal))
        {
            Overlayablage.Programmfassung = Eigene;
            return;
        }
        try
        {
            // The property is read inside the try, so an exception from it is reported like a
            // failed copy.
            _ = Overlayablage.Standardordner;
            if (vorratDatt.Length == 0)
                return;
            // The folder is named after the version. If it already exists, its contents are left
            // alone and it is still recorded as the backup.
            var ziel = Path.Combine(Sicherung.Ordner, "Designs_vor_" + Eigene);
            if (!Directory.Exists(ziel))
            {
                Directory.CreateDirectory(ziel);
                foreach (var datei in vorratDatt)
                    File.Copy(datei, Path.Combine(ziel, Path.GetFileName(datei)));
            }
            _designSicherung = ziel;
        }
        catch (Exception ex)
        {
            // On any failure no backup path is kept and the error is shown.
            _designSicherung = null;
            Melden(Sprache.T("Designs vor dem Update nicht gesichert: {0}", ex.Message));
        }
    }
}
