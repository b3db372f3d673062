using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>Die angeklickte Ebene ins Element des Baumeisters übernehmen.</summary>
    private void EbeneAn_Click(object sender, RoutedEventArgs e)
    {
        var overlay = OverlayGewaehlt;
        if (overlay is null) return;
        var ziel = (sender as FrameworkElement)?.DataContext as Ebene;
        // A missing layer still saves and redraws, so the click never leaves the stage stale.
        if (ziel is not null)
            Designmodellumzug.InsElement(overlay, ziel);
        OverlayDesignSpeichern(overlay);
        BuehneZeigen();
    }

    /// <summary>Neue Ebene anlegen — Rahmen, Bild, Text oder Form.</summary>
    private void EbeneNeu_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay || sender is not Button { Tag: string art }) return;
        var dateien = RahmenDateien();
        var ebene = art switch
        {
            "rahmen" => new Ebene { Art = "rahmen", Datei = dateien.FirstOrDefault() ?? string.Empty },
            "bild" => new Ebene
            {
                Art = "bild",
                Datei = dateien.FirstOrDefault() ?? string.Empty,
                Lage = new Lage { Anker = "mitte" },
                Breite = 20,
                Vorne = true,
            },
            "text" => new Ebene
            {
                Art = "text",
                Text = overlay.Spiel.Trim().Length > 0 ? overlay.Spiel.Trim() : "Schriftzug",
                Lage = new Lage { X = 50, Y = 8 },
                Vorne = true,
            },
            _ => new Ebene
            {
                Art = "form",
                Form = "rechteck",
                Lage = new Lage { Anker = "mitte" },
                Breite = 24,
                Hoehe = 8,
                Vorne = true,
            },
        };
        // Picture and frame layers need a file; when the frame folder is empty, nothing is added
        // and the user is told what to do first.
        if (ebene.BrauchtDatei && ebene.Datei.Length == 0)
        {
            Melden("Im Rahmen-Ordner liegt noch kein Bild — erst «Eigene laden …» oder «✦ KI-Rahmen …».");
            return;
        }
        EbeneAnlegen(overlay, ebene);
    }

    /// <summary>Eine gebaute Ebene ins Design aufnehmen, begrenzt — und gewählt,
    /// damit ihre Felder zu greifen sind.</summary>
    private void EbeneAnlegen(Overlaydesign design, Ebene ebene)
    {
        ebene.Begrenzen();
        design.Ebenen.Add(ebene);
        OverlayDesignSpeichern(design);
        EbenenZeigen(design);
        EbenenListe.SelectedItem = ebene;
        EbeneFelderZeigen(ebene);
        BuehneZeigen();
        DesignStandZeigen();
    }

    /// <summary>Die gewählte Ebene entfernen.</summary>
    private void EbeneEntfernen_Click(object sender, RoutedEventArgs e)
    {
        var overlay = OverlayGewaehlt;
        if (overlay is null || EbeneGewaehlt is not { } ebene) return;
        // Only the layer leaves the design; its image stays in the frame folder.
        overlay.Ebenen.Remove(ebene);
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        EbeneFelderZeigen(null);
        BuehneZeigen();
        DesignStandZeigen();
        Melden(Sprache.T("Ebene «{0}» entfernt — die Datei bleibt im Rahmen-Ordner.", ebene.Anzeigename()));
    }

    /// <summary>Die gewählte Ebene als Kopie daneben — hübsch für Varianten.</summary>
    private void EbeneKopie_Click(object sender, RoutedEventArgs e)
    {
        var overlay = OverlayGewaehlt;
        if (overlay is null || EbeneGewaehlt is not { } ebene) return;
        var kopie = ebene.Kopie();
        kopie.Name = ebene.Anzeigename() + " (Kopie)";
        // Frei gelegen springt die Kopie etwas zur Seite — sonst liegt sie deckungsgleich darüber.
        if (kopie.Lage is { Anker.Length: 0 } lage)
            kopie.Lage = new Lage { X = Math.Min(97, lage.X + 3), Y = Math.Min(97, lage.Y + 4) };
        // The copy goes directly after its source, one step further forward in the list.
        overlay.Ebenen.Insert(overlay.Ebenen.IndexOf(ebene) + 1, kopie);
        // Die Szenenwahl geht mit auf die Kopie.
        SzenenMitgeben(overlay, SzenenDerEbene(overlay, ebene), kopie);
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        EbenenListe.SelectedItem = kopie;
        EbeneFelderZeigen(kopie);
        BuehneZeigen();
    }

    /// <summary>Die Szenenwahl des Baumeister-Elements einer Ebene — oder null, wenn es keines gibt.</summary>
    private static List<string>? SzenenDerEbene(Overlaydesign design, Ebene ebene) =>
        design.Elemente.FirstOrDefault(s => s.IstEbene && s.EbenenKennung == ebene.Kennung)?.Szenen.ToList();

    /// <summary>Neuen Ebenen eine eigene Kennung geben und ihren Elementen die Szenenwahl mitgeben.</summary>
    private static void SzenenMitgeben(Overlaydesign design, List<string>? szenen, params IEnumerable<Ebene> neue)
    {
        var liste = neue.ToList();
        foreach (var kopie in liste)
            kopie.Kennung = Guid.NewGuid().ToString("N")[..8];
        // Reconciling must run before the scenes are assigned, because only then does each new id
        // own an element to receive them.
        Designmodellumzug.EbenenAbgleichen(design); // die Kennungen bekommen ihr Element
        // Null means the source had no builder element, so the new elements keep whatever scene
        // choice reconciling gave them.
        if (szenen is null) return;
        foreach (var kopie in liste)
            if (design.Elemente.FirstOrDefault(s => s.IstEbene && s.EbenenKennung == kopie.Kennung) is { } el)
            {
                // Each element gets its own copy of the list, so editing the scenes of one corner
                // does not change the others.
                el.Szenen = szenen.ToList();
                Designmodellumzug.ZurueckInEbene(design, el);
            }
    }

    /// <summary>Die gewählte Ebene eine Stufe weiter vorne / weiter hinten — Liste und Baumeister-Folge
    /// gemeinsam.</summary>
    private void EbeneHoch_Click(object sender, RoutedEventArgs e) => EbeneSchieben(1);
    private void EbeneRunter_Click(object sender, RoutedEventArgs e) => EbeneSchieben(-1);

    private void EbeneSchieben(int richtung)
    {
        if (OverlayGewaehlt is not { } design || EbeneGewaehlt is not { } ebene) return;
        var i = design.Ebenen.IndexOf(ebene);
        var j = i + richtung;
        if (i < 0 || j < 0 || j >= design.Ebenen.Count) return;
        var andere = design.Ebenen[j];
        // Über die Grenze zwischen Vorder- und Hintergrund wechselt die Ebene nur die Seite.
        if (ebene.Vorne != andere.Vorne)
            Designmodellumzug.VorneSetzen(design, ebene, andere.Vorne);
        else
        {
            design.Ebenen[i] = andere;
            design.Ebenen[j] = ebene;
            // Die Baumeister-Folge der beiden Ebenen ebenso tauschen.
            var ee = design.Elemente.FindIndex(s => s.IstEbene && s.EbenenKennung == ebene.Kennung);
            var fa = design.Elemente.FindIndex(s => s.IstEbene && s.EbenenKennung == andere.Kennung);
            if (ee >= 0 && fa >= 0)
                (design.Elemente[fa], design.Elemente[ee]) = (design.Elemente[ee], design.Elemente[fa]);
        }
        // Reconciling runs after either branch so the layer list and the builder elements agree
        // before the design is saved.
        Designmodellumzug.EbenenAbgleichen(design);
        OverlayDesignSpeichern(design);
        EbenenZeigen(design);
        EbenenListe.SelectedItem = ebene;
        BuehneZeigen();
    }

    /// <summary>Eine Ecke auf alle vier gespiegelt und in die Ecken gelegt. Die Szenenwahl
    /// wandert mit hinüber.</summary>
    private void EbeneEcken_Click(object sender, RoutedEventArgs e)
    {
        var overlay = OverlayGewaehlt;
        if (overlay is null || EbeneGewaehlt is not { } ebene) return;
        // Nur Rahmen und Bild kommen in die Ecken — Text und Form haben keine vier Ecken
        if (!ebene.BrauchtDatei)
        {
            Melden("«An alle vier Ecken» gilt für Rahmen- und Bild-Ebenen.");
            return;
        }
        // Die Breite der Vorlage übernehmen; vollflächig oder ohne Breite gilt 22.
        var breite = ebene.Breite > 0 && !ebene.Vollflaechig ? ebene.Breite : 22.0;
        var name = ebene.Anzeigename();
        var stelle = overlay.Ebenen.IndexOf(ebene); // an der Stelle der Vorlage
        // The scenes are read before the template is removed and before reconciling runs, while
        // its element still exists.
        var szenen = SzenenDerEbene(overlay, ebene); // die Szenenwahl mit in die neuen Vier

        // The template itself is dropped; the four mirrored copies take its place.
        overlay.Ebenen.Remove(ebene);
        (string Anker, bool Spiegeln, bool SpiegelnSenkrecht, string Wo)[] ecken =
        [
            ("oben-links", false, false, "oben links"),
            ("oben-rechts", true, false, "oben rechts"),
            ("unten-links", false, true, "unten links"),
            ("unten-rechts", true, true, "unten rechts"),
        ];
        var neue = new List<Ebene>();
        foreach (var (anker, spiegeln, senkrecht, wo) in ecken)
        {
            var kopie = ebene.Kopie();
            kopie.Name = $"{name} {wo}";
            kopie.Lage = new Lage { Anker = anker };
            kopie.Breite = breite;
            // Zero height lets the height follow from the image's aspect ratio, so a template's
            // fixed height is not carried into the corners.
            kopie.Hoehe = 0; // Höhe aus dem Seitenverhältnis
            kopie.Spiegeln = spiegeln;
            kopie.SpiegelnSenkrecht = senkrecht;
            kopie.Begrenzen();
            neue.Add(kopie);
        }
        // Clamping keeps the insert index inside the list once the template has been removed; a
        // template at the end gives an index equal to Count, which inserts at the end.
        overlay.Ebenen.InsertRange(Math.Clamp(stelle, 0, overlay.Ebenen.Count), neue);
        SzenenMitgeben(overlay, szenen, neue);
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        EbenenListe.SelectedItem = neue[0];
        EbeneFelderZeigen(neue[0]);
        BuehneZeigen();
        Melden(Sprache.T("«{0}» liegt jetzt gespiegelt in allen vier Ecken.", name));
    }

    /// <summary>Der Schlüssel für die Bild-KI — oder null, nachdem gemeldet wurde, dass er fehlt.</summary>
    private string? KiSchluesselOderMeldung() => BildKiSchluesselOderMeldung();

    /// <summary>«✦ KI-Rahmen …» — einen Rahmen malen lassen und als Ebene übernehmen, Ausschnitt und
    /// Tönung an der Ebene.</summary>
    private void EbeneKi_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay) return;
        if (KiSchluesselOderMeldung() is not { } schluessel) return;
        OverlayAusFeldern(overlay);
        var ergebnis = Rahmenmalfenster.Zeigen(this, overlay, schluessel,
            _einstellungen.StartbildModell, Overlayserver.Ablageordner, _einstellungen.KiVarianten, null,
            RegieMelden);
        if (ergebnis is null) return;
        var (ausschnitt, weissweg) = Rahmenmalfenster.Vorgabe(ergebnis.Modus);
        var datei = Path.GetFileName(ergebnis.Datei);
        var ebene = ergebnis.Modus == "ecken"
            ? new Ebene
            {
                Art = "rahmen",
                Datei = datei,
                Name = "Eck-Ornament",
                Lage = new Lage { Anker = "oben-links" },
                Breite = 22,
                Weissweg = weissweg,
            }
            : new Ebene { Art = "rahmen", Datei = datei, Ausschnitt = ausschnitt, Weissweg = weissweg };
        // Ein vollflächiger Rahmen ersetzt die bisherigen vollflächigen.
        if (ebene.Vollflaechig)
            overlay.Ebenen.RemoveAll(x => x.Vollflaechig);
        EbeneAnlegen(overlay, ebene);
        Melden(ergebnis.Modus == "ecken"
            ? "Eck-Ornament als Ebene oben links — «An alle vier Ecken» verteilt es."
            : "KI-Rahmen als Ebene übernommen — Ausschnitt und Tönung rechts einstellbar.");
    }

    /// <summary>«Rahmen aus Bild …» — aus einem Bild einen Rahmen machen, als Ebene, als Eck-Ornament
    /// oder um einen Baustein.</summary>
    private void RahmenAusBild_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay)
        {
            Melden("Erst ein Design wählen.");
            return;
        }
        OverlayAusFeldern(overlay);
        // A tag counts as a building block only if it is in Rahmenbausteine.Alle; any other sender
        // opens the window with no block preset.
        var baustein = sender is FrameworkElement { Tag: string s }
                       && Rahmenbausteine.Alle.Any(b => b.Item1 == s)
            ? s
            : null;
        // With no AI choice for drawing frames an empty key is passed and the window still opens;
        // this action does not first report a missing key.
        var schluessel = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Bilderzeugung)?.Schluessel ?? string.Empty;
        var ergebnis = Rahmenausbildfenster.Zeigen(this, overlay, schluessel,
            _einstellungen.StartbildModell, Overlayserver.Ablageordner, _einstellungen.KiVarianten,
            baustein, RegieMelden);
        if (ergebnis is null) return;
        var (ausschnitt, weissweg) = Rahmenmalfenster.Vorgabe(ergebnis.Modus);
        var datei = Path.GetFileName(ergebnis.Datei);
        switch (ergebnis.Modus)
        {
            // The building-block mode is handled here only when an id came back; otherwise the
            // result falls to the default and becomes a full frame layer.
            case "baustein" when ergebnis.Baustein is { } kennung:
                overlay.Bausteinrahmen[kennung] = new Bausteinrahmen
                {
                    Datei = datei,
                    Ausschnitt = ausschnitt,
                    Weissweg = weissweg,
                };
                OverlayDesignSpeichern(overlay);
                EbenenZeigen(overlay);
                BuehneZeigen();
                Melden(Sprache.T("Rahmen aus Bild um «{0}» übernommen.", Sprache.T(Rahmenbausteine.Text(kennung))));
                break;
            case "ecken":
                var eckEbene = new Ebene
                {
                    Art = "rahmen",
                    Datei = datei,
                    Name = "Eck-Ornament oben links",
                    Lage = new Lage { Anker = "oben-links" },
                    Breite = 22,
                    Weissweg = weissweg,
                };
                // The top-left layer is added first so it is bounded, saved and selected; the
                // mirrored top-right copy is then inserted right after it.
                EbeneAnlegen(overlay, eckEbene);
                var rechts = eckEbene.Kopie();
                rechts.Name = "Eck-Ornament oben rechts";
                rechts.Lage = new Lage { Anker = "oben-rechts" };
                rechts.Spiegeln = true;
                rechts.Begrenzen();
                overlay.Ebenen.Insert(overlay.Ebenen.IndexOf(eckEbene) + 1, rechts);
                // The right copy takes the scene choice of the left layer's element, which
                // EbeneAnlegen has just created.
                SzenenMitgeben(overlay, SzenenDerEbene(overlay, eckEbene), rechts);
                OverlayDesignSpeichern(overlay);
                EbenenZeigen(overlay);
                EbenenListe.SelectedItem = eckEbene;
                EbeneFelderZeigen(eckEbene);
                BuehneZeigen();
                Melden("Eck-Ornament aus Bild oben links und rechts — «An alle vier Ecken» verteilt es weiter.");
                break;
            default:
                var ebene = new Ebene
                {
                    Art = "rahmen",
                    Datei = datei,
                    Ausschnitt = ausschnitt,
                    Weissweg = weissweg,
                };
                // Der neue Rahmen ersetzt die bisherigen vollflächigen.
                overlay.Ebenen.RemoveAll(x => x.Vollflaechig);
                EbeneAnlegen(overlay, ebene);
                Melden("Rahmen aus Bild als Ebene übernommen — Ausschnitt und Tönung rechts einstellbar.");
                break;
        }
    }

    /// <summary>Ein Layout setzen — Bausteine, Länder- und Spielzone zusammen.</summary>
    private void LayoutVorlage_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay || sender is not Button { Tag: string } knopf) return;
        var kennung = (string)knopf.Tag;
        double seitenhaeltnis;
        string formatText;
        // Other layouts get ratio 0 and no format text, so the message leaves out the zone height.
        if (kennung != "breitbild-oben")
        {
            // Nur das Breitbild-Layout richtet sich nach dem Format des Spiels.
            seitenhaeltnis = 0;
            formatText = string.Empty;
        }
        else
            (seitenhaeltnis, formatText) = Spielformat();
        Layoutvorlagen.Anwenden(overlay, kennung, seitenhaeltnis);
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        BuehneZeigen();
        SpielHinweisZeigen();
        var vorlage = Layoutvorlagen.Finden(kennung);
        Melden(vorlage is null
            ? "Layout gesetzt."
            : Sprache.T("Layout «{0}»: {1}", Sprache.T(vorlage.Text), Sprache.T(vorlage.Wofuer))
              + (formatText.Length > 0
                  ? Sprache.T(" Format {0} → Zone {1:0.#} % hoch.", formatText, overlay.Spielzone?.Hoehe)
                  : string.Empty));
    }

    /// <summary>Das Seitenverhältnis des Spiels — aus der gemessenen Größe des Spiels oder, ohne Messung,
    /// aus dem maßgeblichen Bildschirm, wenn er breiter ist. Ohne Angabe 32:9.</summary>
    private (double Seitenhaeltnis, string Format) Spielformat()
    {
        // A measured game size wins; a monitor counts only when Breitbild.IstBreiter accepts its
        // resolution, otherwise 32:9 (about 3.56) is assumed.
        if (_spielgroesse is { } g && g.Taugt)
            return (g.Verhaeltnis, Sprache.T("{0} (Spiel {1})", Breitbild.Verhaeltnisname(g), g));
        var monitor = Bildschirme.Massgeblich();
        if (monitor is not null && Breitbild.IstBreiter(monitor.Aufloesung))
            return (monitor.Aufloesung.Verhaeltnis,
                Sprache.T("{0} (Monitor {1})", Breitbild.Verhaeltnisname(monitor.Aufloesung), monitor.Aufloesung));
        return (32.0 / 9.0, Sprache.T("32:9 (angenommen — kein Breitbild-Monitor gefunden)"));
    }

    /// <summary>Der Haken «Rest füllen» setzt den Schalter der Spielzone.</summary>
    private void ZoneRest_Changed(object sender, RoutedEventArgs e)
    {
        // Changes the code makes while filling the fields are ignored through _ebeneWirdGesetzt;
        // designs without a game zone have nothing to set.
        if (_ebeneWirdGesetzt || OverlayGewaehlt is not { Spielzone: { } zone } overlay) return;
        zone.RestFuellen = ZoneRestFuellen.IsChecked ?? false;
        OverlayDesignSpeichern(overlay);
        BuehneZeigen();
    }

    /// <summary>Die Rahmen-Datei eines Bausteins wählen — «keiner» nimmt seinen eigenen Rahmen weg.</summary>
    private void BausteinrahmenDatei_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ebeneWirdGesetzt || OverlayGewaehlt is not { } overlay
            || sender is not ComboBox { Tag: string kennung }) return;
        if (((ComboBox)sender).SelectedItem is not string wahl) return;
        // Choosing «keiner» removes the block's own frame, so the block falls back to whatever
        // RahmenFuer returns without it.
        if (wahl == KeinRahmen)
            overlay.Bausteinrahmen.Remove(kennung);
        else
        {
            if (!overlay.Bausteinrahmen.TryGetValue(kennung, out var rahmen))
                overlay.Bausteinrahmen[kennung] = rahmen = new Bausteinrahmen();
            rahmen.Datei = wahl;
            rahmen.Begrenzen();
        }
        OverlayDesignSpeichern(overlay);
        if (_bausteinrahmenFelder.TryGetValue(kennung, out var felder))
        {
            var eigen = overlay.RahmenFuer(kennung);
            // The flag keeps the overhang field's TextChanged from writing back into the frame
            // while it is being refilled.
            _ebeneWirdGesetzt = true;
            try
            {
                felder.rand.IsEnabled = eigen is not null;
                felder.rand.Text = eigen is null
                    ? string.Empty
                    : eigen.Ueberstand.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
            }
            finally { _ebeneWirdGesetzt = false; }
        }
        BuehneZeigen();
    }

    private void BausteinrahmenUeberstand_Changed(object sender, TextChangedEventArgs e)
    {
        if (_ebeneWirdGesetzt || OverlayGewaehlt is not { } overlay
            || sender is not TextBox { Tag: string kennung } feld) return;
        // The overhang is changed only for blocks that already have their own frame; without one
        // the typed text is ignored.
        if (!overlay.Bausteinrahmen.TryGetValue(kennung, out var rahmen)) return;
        // Text that cannot be read keeps the current overhang.
        rahmen.Ueberstand = Zahl(feld.Text, rahmen.Ueberstand);
        rahmen.Begrenzen();
        OverlayDesignSpeichern(overlay);
        BuehneZeigen();
    }

    private void BausteinrahmenWeg_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay || sender is not Button { Tag: string kennung }) return;
        overlay.Bausteinrahmen.Remove(kennung);
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        BuehneZeigen();
    }

    /// <summary>«✦ KI-Rahmen …» je Baustein — ein gemalter Rahmen um den Baustein.</summary>
    private void BausteinrahmenKi_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayGewaehlt is not { } overlay
            || sender is not Button { Tag: string kennung }
            || KiSchluesselOderMeldung() is not { } schluessel) return;
        // Die offenen Felder vorher ins Design übernehmen.
        OverlayAusFeldern(overlay);
        var ergebnis = Rahmenmalfenster.Zeigen(this, overlay, schluessel,
            _einstellungen.StartbildModell, Overlayserver.Ablageordner, _einstellungen.KiVarianten, kennung,
            RegieMelden);
        if (ergebnis is null) return;
        // The defaults always come from the building-block mode here, whatever mode the paint
        // window reports.
        var (ausschnitt, weissweg) = Rahmenmalfenster.Vorgabe("baustein");
        overlay.Bausteinrahmen[kennung] = new Bausteinrahmen
        {
            Datei = Path.GetFileName(ergebnis.Datei),
            Ausschnitt = ausschnitt,
            Weissweg = weissweg,
        };
        OverlayDesignSpeichern(overlay);
        EbenenZeigen(overlay);
        BuehneZeigen();
        Melden(Sprache.T("KI-Rahmen um «{0}» übernommen.", Sprache.T(Rahmenbausteine.Text(kennung))));
    }

    /// <summary>Einen Rahmen verkleinert laden — in der Liste genügt das, was er zeigt.</summary>
    private BitmapImage? RahmenbildLaden(string dateiname, Rahmenbild.Bearbeitung was)
    {
        // Mit der Änderungszeit in der Kennung: KI-Rahmen werden unter demselben Namen überschrieben —
        // sonst lebte der alte Abdruck im Cache weiter.
        var pfad = Overlayserver.RahmenPfad(dateiname);
        if (pfad is null) return null;
        // The key carries the file's last write time, so a frame overwritten under the same name
        // gets a new entry instead of the stale cached image; the preview size and the processing
        // id are part of it too, so each variant is cached separately.
        var kennung = pfad + "|" + File.GetLastWriteTimeUtc(pfad).Ticks + "|" + was.Kennung();
        if (_rahmenbilder.TryGetValue(kennung, out var gefunden)) return gefunden;
        var bild = Bildvorschau.Laden(pfad, was, 960);
        // The cache is emptied as a whole once it holds more than 48 entries, so at most 49 images
        // are held; the next lookups reload from disk.
        if (_rahmenbilder.Count > 48) _rahmenbilder.Clear(); // speicherschonend
        return _rahmenbilder[kennung] = bild;
    }
}
