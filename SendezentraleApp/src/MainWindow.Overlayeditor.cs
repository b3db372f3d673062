/*
 * Edits the layers and element frames of an overlay design inside the main window.
 * EbenenEinrichten builds the template buttons and the shape list. EbenenZeigen and
 * ElementRahmenEinrichten fill the layer list, the frame file selectors and the fields from the
 * Overlaydesign and the frame folders. EbeneFeld_Changed writes every field back into the selected
 * Ebene and hands it to EbeneZeigenUndSpeichern, which updates the element, saves and redraws. All
 * filling runs with _ebeneWirdGesetzt set, so the change handlers it triggers return at once;
 * _bausteinrahmenFelder links a frame key to its controls, and _ebeneGeaendert carries the changed
 * states from the field handler to the save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Microsoft.Win32;
using Sendezentrale.App;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
namespace Sendezentrale.App;

public partial class MainWindow
{
    // === Was der Bildaufbau braucht ================================================

    /// <summary>Der Eintrag für «kein Rahmen» in den Auswahllisten.</summary>
    private static string? KeinRahmen => Sprache.T("(keiner)");

    /// <summary>Die Ebene, die gerade angefasst ist.</summary>
    private Ebene? EbeneGewaehlt => EbenenListe?.SelectedItem as Ebene;

    /// <summary>Die auswählbaren Rahmendateien — wie der Hintergrund: was der Ordner hergibt.</summary>
    private static IReadOnlyList<string> RahmenDateien()
    {
        // Each folder is read on its own, so an unreadable folder only drops its own files and the
        // others still count.
        var roh = new List<string>();
        foreach (string ordner in Overlayserver.Rahmenordnerliste)
        {
            try
            {
                // The extension is lower-cased before the check, so "Rand.PNG" is listed as well
                // as "rand.png".
                roh.AddRange(Directory.GetFiles(ordner)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant()
                        is ".png" or ".jpg" or ".jpeg" or ".webp")
                    .Select(Path.GetFileName)!);
            }
            catch { /* kann der Ordner nicht gelesen werden, bleibt nur «(keiner)» */ }
        }
        // A name found in several folders, or differing only in case, is kept once, in the
        // spelling met first; sorting ignores case, so the selectors show a stable order.
        return roh.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds one button per layout template with its key in Tag, which LayoutVorlage_Click and the
    /// bold marking in EbenenZeigen read, and fills the shape list with items tagged by shape key.
    /// Both containers are cleared first, so a second call adds no duplicates. This has to run
    /// before EbeneFelderZeigen, which selects a shape by searching these items.
    /// </summary>
    private void EbenenEinrichten()
    {
        LayoutVorlagen.Children.Clear();
        foreach (Layoutvorlagen.Vorlage v in Layoutvorlagen.Alle)
        {
            var knopf = new Button
            {
                Content = v.Text,
                Tag = v.Kennung,
                ToolTip = v.Wofuer,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 4, 4),
            };
            knopf.Click += LayoutVorlage_Click;
            LayoutVorlagen.Children.Add(knopf);
        }
        EbeneForm.Items.Clear();
        foreach ((string kennung, string anzeige) in Formen.Alle)
        {
            EbeneForm.Items.Add(new ComboBoxItem { Content = anzeige, Tag = kennung });
        }
    }

    /// <summary>
    /// Zeigt die Rahmenfelder für den gewählten Baustein, sofern er einen Rahmen haben kann.
    /// </summary>
    private void ElementRahmenEinrichten(Overlaydesign d, Designelement? el)
    {
        // Without a selected element, or for a type that has no frame, the section is hidden and
        // the field map emptied, so BausteinrahmenFelderZeigen then fills no controls.
        string? rahmenr = el == null ? null : Rahmenkennung(el);
        ElementTeilRahmen.Visibility = rahmenr == null ? Visibility.Collapsed : Visibility.Visible;
        _bausteinrahmenFelder.Clear();
        if (rahmenr == null)
        {
            return;
        }
        // Über das Tag wissen die Felder und Knöpfe, welcher Rahmen gemeint ist.
        ElementRahmenDatei.Tag = ElementRahmenUeberstand.Tag =
            ElementRahmenKi.Tag = ElementRahmenAusBild.Tag = ElementRahmenWeg.Tag = rahmenr;
        // The map holds at most this one entry; BausteinrahmenFelderZeigen, here and from
        // EbenenZeigen, refills its controls from the design.
        _bausteinrahmenFelder[rahmenr] = (ElementRahmenDatei, ElementRahmenUeberstand);
        BausteinrahmenFelderZeigen(d, RahmenDateien());
    }

    /// <summary>
    /// Gives the key under which the design stores the element's frame, or null when it can have
    /// none; a text element named "Startkarte" that is not a layer yields "startkarte", any other
    /// text yields null.
    /// </summary>
    private static string? Rahmenkennung(Designelement el) => el.Typ switch
    {
        "kamera" => "kamera",
        "paneel" => "paneel",
        "logo" => "logo",
        "sozial" => "sozial",
        // Von den Texten hat nur die Startkarte einen Rahmen.
        "text" when !el.IstEbene && el.Name == "Startkarte" => "startkarte",
        _ => null,
    };

    /// <summary>
    /// Refills each mapped selector with «(keiner)» plus the given files and shows the design's
    /// frame for that key. The guard flag is saved and restored rather than reset to false, so when
    /// this runs inside EbenenZeigen the outer method stays shielded until its own finally.
    /// </summary>
    private void BausteinrahmenFelderZeigen(Overlaydesign d, IReadOnlyList<string> dateien)
    {
        bool war = _ebeneWirdGesetzt;
        _ebeneWirdGesetzt = true; // Das hier ist kein Nutzereingriff.
        try
        {
            foreach ((string r, (ComboBox datei, System.Windows.Controls.TextBox ueberstand)) in _bausteinrahmenFelder)
            {
                Bausteinrahmen? br = d.RahmenFuer(r);
                datei.Items.Clear();
                datei.Items.Add(KeinRahmen);
                foreach (string n in dateien)
                {
                    datei.Items.Add(n);
                }
                // A stored name is selected only while the folder still holds it; the match
                // ignores case and picks the list's own spelling, since SelectedItem has to equal
                // an item. A missing file falls back to «(keiner)».
                datei.SelectedItem = br is not null && dateien.Contains(br.Dateiname(), StringComparer.OrdinalIgnoreCase)
                    ? dateien.First(n => string.Equals(n, br.Dateiname(), StringComparison.OrdinalIgnoreCase))
                    : KeinRahmen;
                // The overhang is shown in the current culture, e.g. 2.5 as "2,5" under German
                // settings; Zahl turns the comma back into a point when reading. Without a frame
                // the box is empty and disabled.
                ueberstand.Text = br == null ? string.Empty : br.Ueberstand.ToString("0.#", CultureInfo.CurrentCulture);
                ueberstand.IsEnabled = br != null;
            }
        }
        finally
        {
            _ebeneWirdGesetzt = war;
        }
    }

    /// <summary>
    /// Redraws the layer list, the template marking, the game zone display and all frame selectors
    /// from the design, then the fields of the selected layer. Nothing happens while EbenenListe is
    /// null.
    /// </summary>
    private void EbenenZeigen(Overlaydesign d)
    {
        if (EbenenListe == null)
        {
            return;
        }
        bool war = _ebeneWirdGesetzt;
        _ebeneWirdGesetzt = true; // Das hier ist kein Nutzereingriff.
        try
        {
            // Replacing ItemsSource drops the selection, so it is remembered first and restored
            // only if that same layer is still in the design.
            Ebene? gewaehlt = EbeneGewaehlt;
            EbenenListe.ItemsSource = null;
            // Reversing puts the last layer of d.Ebenen at the top; layers [Hintergrund, Kamera,
            // Rahmen] are listed as Rahmen, Kamera, Hintergrund.
            EbenenListe.ItemsSource = Enumerable.Reverse(d.Ebenen).ToList(); // oben = vorn
            if (gewaehlt != null && d.Ebenen.Contains(gewaehlt))
            {
                EbenenListe.SelectedItem = gewaehlt;
            }

            // Die Vorlage, die am besten zu dem passt, was da steht.
            string? passend = Layoutvorlagen.Passend(d);
            foreach (Button knopf in LayoutVorlagen.Children.OfType<Button>())
            {
                // Only the button whose Tag equals the key from Layoutvorlagen.Passend, ignoring
                // case, turns bold; if passend is null, every button stays normal.
                knopf.FontWeight = string.Equals(knopf.Tag as string, passend, StringComparison.OrdinalIgnoreCase)
                    ? FontWeights.Bold : FontWeights.Normal;
            }

            // Wo das Spiel hinkommt; ohne Zone füllt es die Leinwand.
            Zone? spielZone = BuehnenSpielzone(d);
            ZoneRestFuellen.IsEnabled = spielZone != null;
            // Without a game zone the checkbox is disabled and shows as ticked, matching an image
            // that fills the whole canvas.
            ZoneRestFuellen.IsChecked = spielZone?.RestFuellen ?? true;
            ZoneStand.Text = spielZone == null
                ? "Das Spiel füllt die Leinwand."
                : Sprache.T("Spiel-Zone {0} — auf der Bühne ziehen, Grösse an der Ecke. OBS bekommt sie beim Anlegen der Sammlung.", spielZone);

            // Die Rahmendateien kommen wie der Hintergrund aus dem Ordner.
            IReadOnlyList<string> dateien = RahmenDateien();
            // The current file choice survives the refill when the folder still contains it;
            // EbeneFelderZeigen below then selects the layer's own file.
            string? rahmen = EbeneDatei.SelectedItem as string;
            EbeneDatei.Items.Clear();
            foreach (string dt in dateien)
            {
                EbeneDatei.Items.Add(dt);
            }
            if (rahmen != null && dateien.Contains(rahmen, StringComparer.OrdinalIgnoreCase))
            {
                EbeneDatei.SelectedItem = rahmen;
            }
            BausteinrahmenFelderZeigen(d, dateien);
            // The selection is read again here and may be null if the former layer is gone; the
            // field panel is then hidden.
            EbeneFelderZeigen(EbeneGewaehlt);
        }
        finally
        {
            _ebeneWirdGesetzt = war;
        }
    }

    // === Eine Ebene ausfüllen und zurückschreiben ==================================

    /// <summary>
    /// Füllt die Felder mit den Werten der Ebene; ohne Ebene sind sie ausgeblendet.
    /// </summary>
    private void EbeneFelderZeigen(Ebene? e)
    {
        // Fills the controls of one layer under the guard flag, so the Changed events they raise
        // do not write half-filled values back into the layer.
        bool war = _ebeneWirdGesetzt;
        _ebeneWirdGesetzt = true; // Füllen ist kein Nutzereingriff.
        try
        {
            EbeneFelder.Visibility = e == null ? Visibility.Collapsed : Visibility.Visible;
            if (e == null)
            {
                return;
            }
            EbeneName.Text = e.Name;
            IReadOnlyList<string> werte = e.Zustaende();
            // Only these four states have a checkbox; others such as "intro" are carried over by
            // EbeneFeld_Changed.
            EbeneStart.IsChecked = werte.Contains("start");
            EbeneLive.IsChecked = werte.Contains("live");
            EbenePause.IsChecked = werte.Contains("pause");
            EbeneEnde.IsChecked = werte.Contains("ende");

            // Was nicht zur Bauweise gehört, ist nicht eingeschaltet, sondern gar nicht da.
            EbeneDateiZeile.Visibility = e.BrauchtDatei ? Visibility.Visible : Visibility.Collapsed;
            EbeneTextZeile.Visibility = e.IstText ? Visibility.Visible : Visibility.Collapsed;
            EbeneFormZeile.Visibility = e.IstForm ? Visibility.Visible : Visibility.Collapsed;
            EbeneAusschnittZeile.Visibility = e.BrauchtDatei ? Visibility.Visible : Visibility.Collapsed;
            EbeneToenung.IsEnabled = e.BrauchtDatei;

            // Fehlt die Datei in der Liste, kommt sie dazu, damit sie gewählt bleibt.
            if (e.BrauchtDatei)
            {
                string name = e.Dateiname();
                string? vorhanden = EbeneDatei.Items.OfType<string>()
                    .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                // A file the layer names but the folder lacks is added to the list so it stays
                // visible and selected; an empty name is not added and leaves the selection empty.
                if (vorhanden is null && name.Length > 0)
                {
                    EbeneDatei.Items.Add(name);
                    vorhanden = name;
                }
                EbeneDatei.SelectedItem = vorhanden;
            }
            EbeneText.Text = e.Text;
            // Zero is shown as an empty box; when reading back, Zahl turns an empty box into 0
            // again.
            EbeneSchriftgroesse.Text = e.Schriftgroesse > 0 ? e.Schriftgroesse.ToString(CultureInfo.CurrentCulture) : string.Empty;
            EbeneForm.SelectedItem = EbeneForm.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag as string == Formen.Sicher(e.Form));
            EbeneFarbe.Text = e.Farbe;
            // An empty layer colour is previewed in the overlay's accent colour.
            FarbfeldZeigen(EbeneFarbeFeld, e.Farbe.Trim().Length > 0 ? e.Farbe : OverlayAkzent.Text);
            EbeneToenung.Value = e.Toenung;
            EbeneBreite.Text = e.Breite > 0 ? e.Breite.ToString("0.#", CultureInfo.CurrentCulture) : string.Empty;
            EbeneHoehe.Text = e.Hoehe > 0 ? e.Hoehe.ToString("0.#", CultureInfo.CurrentCulture) : string.Empty;
            EbeneDrehung.Text = e.Drehung != 0 ? e.Drehung.ToString("0.#", CultureInfo.CurrentCulture) : string.Empty;
            // The slider shows opacity in percent, at least 5: 0.5 becomes 50, 0 becomes 5.
            EbeneDeckkraft.Value = Math.Round(Math.Clamp(e.Deckkraft, 0.05, 1.0) * 100);
            EbeneSpiegeln.IsChecked = e.Spiegeln;
            EbeneSpiegelnSenkrecht.IsChecked = e.SpiegelnSenkrecht;
            EbeneVorne.IsChecked = e.Vorne;
            EbeneVorne.Visibility = Visibility.Visible;
            EbeneGesperrt.IsChecked = e.Gesperrt;
            Ausschnitt? ausschnitt = e.Ausschnitt;
            EbeneAusschnittAn.IsChecked = ausschnitt is { Aktiv: true };
            EbeneSchnittFelder.IsEnabled = ausschnitt is { Aktiv: true };
            EbeneSchnittOben.Text = ausschnitt == null ? string.Empty : ausschnitt.Oben.ToString("0.#", CultureInfo.CurrentCulture);
            EbeneSchnittUnten.Text = ausschnitt == null ? string.Empty : ausschnitt.Unten.ToString("0.#", CultureInfo.CurrentCulture);
            EbeneSchnittLinks.Text = ausschnitt == null ? string.Empty : ausschnitt.Links.ToString("0.#", CultureInfo.CurrentCulture);
            EbeneSchnittRechts.Text = ausschnitt == null ? string.Empty : ausschnitt.Rechts.ToString("0.#", CultureInfo.CurrentCulture);
            EbeneSchnittKante.Text = ausschnitt == null ? string.Empty : ausschnitt.Kante.ToString("0.#", CultureInfo.CurrentCulture);
            EbeneAusschnittAn.Content = e.Weissweg > 0
                ? "Ausschnitt — die Mitte wird durchsichtig (Helles ist schon weg)"
                : "Ausschnitt — die Mitte wird durchsichtig";
        }
        finally
        {
            _ebeneWirdGesetzt = war;
        }
    }

    private void EbenenListe_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selections set by code, e.g. by EbenenZeigen, are ignored; only a pick by the user
        // refills fields and stage.
        if (_ebeneWirdGesetzt)
        {
            return;
        }
        ElementJetztSpeichern(); // die bisher bearbeitete Ebene, nicht die neue
        EbeneFelderZeigen(EbeneGewaehlt);
        BuehneZeigen();
    }

    /// <summary>Der Zahlenwert des Eingabefensters; war keiner da, gilt der sonst angezeigte.</summary>
    private static double Zahl(string? text, double sonst) =>
        double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double wert)
            ? wert : sonst;

    /// <summary>
    /// Writes every editor field into the selected layer, whichever control fired, then saves now
    /// or deferred. It does nothing while code fills the fields, or when no overlay or no layer is
    /// selected.
    /// </summary>
    private void EbeneFeld_Changed(object sender, RoutedEventArgs e)
    {
        if (_ebeneWirdGesetzt || OverlayGewaehlt is not { } d || EbeneGewaehlt is not { } ebene)
        {
            return;
        }
        ebene.Name = EbeneName.Text.Trim();
        IReadOnlyList<string> vorher = ebene.Zustaende();
        // die Modi aus den Feldern; «intro» bleibt, wenn es schon gesetzt war.
        var werte = new List<string>();
        // States are rebuilt in the fixed order start, live, pause, ende, with intro appended;
        // ticking Start and Ende on a layer that had intro gives "start,ende,intro".
        if (EbeneStart.IsChecked == true)
        {
            werte.Add("start");
        }
        if (EbeneLive.IsChecked == true)
        {
            werte.Add("live");
        }
        if (EbenePause.IsChecked == true)
        {
            werte.Add("pause");
        }
        if (EbeneEnde.IsChecked == true)
        {
            werte.Add("ende");
        }
        if (vorher.Contains("intro"))
        {
            werte.Add("intro");
        }
        ebene.Modi = string.Join(',', werte);

        // Die Datei wird nur übernommen, wenn in der Liste eine gewählt ist.
        if (ebene.BrauchtDatei)
        {
            // With no file selected, the layer keeps its previous file.
            if (EbeneDatei.SelectedItem is string datei)
            {
                ebene.Datei = datei;
            }
        }
        ebene.Text = EbeneText.Text;
        // Zahl reads comma or point, so "13,4" gives 13.4, rounded to 13; an empty or unreadable
        // box gives 0.
        ebene.Schriftgroesse = (int)Math.Round(Zahl(EbeneSchriftgroesse.Text, 0));
        // Without a selected shape the layer becomes "rechteck".
        ebene.Form = (EbeneForm.SelectedItem as ComboBoxItem)?.Tag as string ?? "rechteck";
        ebene.Farbe = EbeneFarbe.Text.Trim();
        FarbfeldZeigen(EbeneFarbeFeld, ebene.Farbe.Length > 0 ? ebene.Farbe : OverlayAkzent.Text);
        ebene.Toenung = (int)Math.Round(EbeneToenung.Value);
        ebene.Breite = Zahl(EbeneBreite.Text, 0);
        ebene.Hoehe = Zahl(EbeneHoehe.Text, 0);
        ebene.Drehung = Zahl(EbeneDrehung.Text, 0);
        // Converts the slider's percent back to a fraction, 50 giving 0.5.
        ebene.Deckkraft = EbeneDeckkraft.Value / 100;
        ebene.Spiegeln = EbeneSpiegeln.IsChecked == true;
        ebene.SpiegelnSenkrecht = EbeneSpiegelnSenkrecht.IsChecked == true;
        // Die Reihenfolge ändert Designmodellumzug, nicht die Ebene allein.
        if (ebene.Vorne != (EbeneVorne.IsChecked == true))
        {
            // VorneSetzen is called only when the checkbox differs from the layer, so the layer
            // order is left untouched otherwise.
            Designmodellumzug.VorneSetzen(d, ebene, EbeneVorne.IsChecked == true);
        }
        ebene.Gesperrt = EbeneGesperrt.IsChecked == true;
        EbeneSchnittFelder.IsEnabled = EbeneAusschnittAn.IsChecked == true;
        if (EbeneAusschnittAn.IsChecked == true)
        {
            Ausschnitt beibehalten = ebene.Ausschnitt ?? Ausschnitt.Vorgabe();
            // The first tick on the checkbox itself takes the defaults and refills the fields,
            // whose edge boxes are still empty; any other event reads the boxes, each unreadable
            // box keeping the current or default value.
            if (ebene.Ausschnitt == null && sender == EbeneAusschnittAn)
            {
                ebene.Ausschnitt = beibehalten; // einschalten, ohne eine Zahl geraten
                EbeneFelderZeigen(ebene);
            }
            else
            {
                ebene.Ausschnitt = new Ausschnitt
                {
                    Oben = Zahl(EbeneSchnittOben.Text, beibehalten.Oben),
                    Unten = Zahl(EbeneSchnittUnten.Text, beibehalten.Unten),
                    Links = Zahl(EbeneSchnittLinks.Text, beibehalten.Links),
                    Rechts = Zahl(EbeneSchnittRechts.Text, beibehalten.Rechts),
                    Kante = Zahl(EbeneSchnittKante.Text, beibehalten.Kante),
                };
            }
        }
        else
        {
            ebene.Ausschnitt = null;
        }
        ebene.Begrenzen();
        // Welche Zustände sich geändert haben, gilt nach dem Begrenzen.
        IReadOnlyList<string> nachher = ebene.Zustaende();
        // Holds the states that changed either way: before [start, live] and after [live, ende]
        // give [start, ende]. It is a field, not a parameter, so a deferred save reads the list of
        // the latest change.
        _ebeneGeaendert = vorher.Except(nachher).Concat(nachher.Except(vorher)).ToList();
        // Beim Eintippen in Textfelder aufschieben, damit nicht jeder Buchstabe einen
        // Bildaufbau auslöst.
        if (e is TextChangedEventArgs || e is RoutedPropertyChangedEventArgs<double>)
        {
            SpaeterAusfuehren(ebene, () => EbeneZeigenUndSpeichern(d, ebene));
        }
        else
        {
            // Checkboxes, lists and similar controls run ElementJetztSpeichern first, as a list
            // change does, then write and redraw without delay.
            ElementJetztSpeichern();
            EbeneZeigenUndSpeichern(d, ebene);
        }
    }

    /// <summary>
    /// Schreibt die bearbeitete Ebene in ihr Element — die an- oder abgewählten Zustände samt ihren
    /// Szenen —, speichert das Design und zeichnet Liste, Bühne und Stand neu.
    /// </summary>
    private void EbeneZeigenUndSpeichern(Overlaydesign d, Ebene ebene)
    {
        // InsElement gets the changed states so their scenes follow the layer. Refresh is needed
        // because the list holds the same layer objects and would not otherwise show their new
        // values.
        Designmodellumzug.InsElement(d, ebene, _ebeneGeaendert);
        OverlayDesignSpeichern(d);
        EbenenListe.Items.Refresh();
        BuehneZeigen();
        DesignStandZeigen();
    }
}
