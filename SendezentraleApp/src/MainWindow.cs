using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    private async void DesignInObsErstellen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button stays off until the work ends, so a second click cannot start a second build
        // of the same collection.
        DesignErstellenKnopf.IsEnabled = false;
        try
        {
            // Erst speichern, dann in OBS bauen
            var design = DesignDateiSpeichern();
            // A null design means saving did not happen, and nothing is sent to OBS.
            if (design == null)
                return;
            var name = design.Szenensammlung;
            // Ohne Lizenz wird das Design gespeichert, die OBS-Sammlung aber nicht angelegt
            if (!LizenzErlaubt("Die Szenensammlung in OBS anlegen", leise: false))
            {
                _standVerbindung =
                    Sprache.T("Design gespeichert. Die Sammlung in OBS entsteht mit einer Lizenz — ⚙ Einstellungen → Lizenz.");
                DesignStatusZeigen();
                return;
            }
            Melden(Sprache.T("Design „{0}“ gespeichert — jetzt die Szenensammlung «{1}» in OBS …", design.Name, name));
            if (!await ObsBereitAsync("die Szenensammlung in OBS anzulegen"))
            {
                _standVerbindung =
                    Sprache.T("Design gespeichert. OBS ist nicht bereit — die Sammlung entsteht beim nächsten «Erstellen».");
                DesignStatusZeigen();
                return;
            }
            // The connection overlay and the schedule follow only when the collection was actually
            // built; the status refreshes in every case.
            if (await SammlungAufbauenAsync(design, name,
                    dazu: false,
                    speichern: true))
            {
                await OverlayNachVerbindungAsync();
                await ObsFolgtTerminAsync(erzwingen: true);
            }
            DesignStandZeigen();
            await OverlayObsStandAsync();
        }
        catch (Exception ex)
        {
            Fehler("Design in OBS erstellen", ex);
        }
        finally
        {
            DesignErstellenKnopf.IsEnabled = true;
        }
    }

    // Mögliche Anker: der Wert am Element und seine Anzeige in der Auswahl
    private static (string Wert, string Anzeige)[] Lagewahlen => new[]
    {
        ("oben-links", Sprache.T("oben links")),
        ("oben-mitte", Sprache.T("oben mittig")),
        ("oben-rechts", Sprache.T("oben rechts")),
        ("mitte-links", Sprache.T("links mittig")),
        ("mitte", Sprache.T("mittig")),
        ("mitte-rechts", Sprache.T("rechts mittig")),
        ("unten-links", Sprache.T("unten links")),
        ("unten-mitte", Sprache.T("unten mittig")),
        ("unten-rechts", Sprache.T("unten rechts")),
        ("", Sprache.T("frei gezogen")),
    };

    /// <summary>Eintrag der Lagewahl für eine Ebene, die den ganzen Screen ausfüllt.</summary>
    private static string AnScreen => Sprache.T("an Screen angepasst");

    /// <summary>Ein Element, das an den Screen angepasst werden kann.</summary>
    private static bool MitAnScreen(Designelement? el) =>
        el != null && ((el.IstEbene && el.Typ is "video" or "rahmen" or "bild") || el.Typ == "video");

    /// <summary>Füllt das Element den ganzen Screen aus.</summary>
    private static bool IstAnScreen(Designelement el) =>
        el.Typ == "rahmen"
            ? el.Lage == null && el.Breite <= 0
            : el.Lage is { Anker: "", X: <= 0.01, Y: <= 0.01 } && el.Breite >= 99.9 && el.Hoehe >= 99.9;

    private void ElementeZeigen()
    {
        if (ElementListe == null || OverlayGewaehlt is not { } d)
            return;
        if (Designmodellumzug.EbenenAbgleichen(d))
            OverlayDesignSpeichern(d);
        _elementWirdGesetzt = true;
        // _elementWirdGesetzt stays set while the list, scene choice and anchor choice are
        // refilled, so the change handlers that fire meanwhile return early and write nothing back
        // into the design.
        try
        {
            // When no element is left without a scene, the "without scene" view is dropped,
            // because its entry is about to vanish from the scene choice.
            var ohneSzene = d.Elemente.Where(x => x.Szenen.Count == 0).ToList();
            if (ohneSzene.Count == 0)
                _ohneSzeneZeigen = false;
            // Setting ItemsSource to null first forces the box to rebuild even when the new list
            // holds equal strings.
            ElementSzene.ItemsSource = null;
            ElementSzene.ItemsSource = d.Szenen.Select(s => s.Name)
                .Concat(ohneSzene.Count > 0 ? new[] { OhneSzene } : Array.Empty<string>()).ToList();
            var szene = _ohneSzeneZeigen ? null : Arbeitsszene(d);
            if (szene != null)
            {
                ArbeitsszeneSetzen(szene);
                ElementSzene.SelectedItem = szene.Name;
            }
            else if (_ohneSzeneZeigen)
            {
                ElementSzene.SelectedItem = OhneSzene;
            }
            // The anchor entries are added only once; ElementFelderZeigen later inserts or removes
            // only the "fit to screen" entry at index 0.
            if (ElementLagewahl.Items.Count == 0)
                foreach (var l in Lagewahlen)
                    ElementLagewahl.Items.Add(l.Anzeige);   // Zeichenketten, keine Werttupel
            // The previous selection is remembered by its Kennung, not its index, because the rows
            // are rebuilt as new DockPanels each time.
            var vorhin = ((ElementListe.SelectedItem as System.Windows.Controls.DockPanel)?.Tag as Designelement)?.Kennung
                         ?? _gewaehltesElement;

            var ansehen = _ohneSzeneZeigen ? ohneSzene
                : szene == null ? new List<Designelement>()
                : d.Elemente.Where(x => x.Szenen.Contains(szene.Kennung, StringComparer.OrdinalIgnoreCase)).ToList();
            // Reversed so the last element in d.Elemente, the one drawn in front, is listed first.
            ansehen.Reverse();          // ganz oben in der Liste steht das, was im Bild vorne liegt
            var index = ElementListe.SelectedIndex;
            ElementListe.ItemsSource = null;
            ElementListe.ItemsSource = ansehen.Select(Elementzeile).ToList();
            var erneut = ansehen.FindIndex(x => x.Kennung == vorhin);
            // If the previous element is gone, the old index is clamped into the new range, so
            // with 5 rows and an old index of 7 the last row (4) is selected; an empty list
            // selects nothing (-1).
            ElementListe.SelectedIndex = erneut >= 0 ? erneut
                : ansehen.Count == 0 ? -1 : Math.Clamp(index, 0, ansehen.Count - 1);
            if ((ElementListe.SelectedItem as System.Windows.Controls.DockPanel)?.Tag is Designelement gewaehlt)
                _gewaehltesElement = gewaehlt.Kennung;
            if (ElementListe.SelectedItem is { } sichtbar)
                ElementListe.ScrollIntoView(sichtbar);        // die Auswahl scrollt nicht von selbst mit
        }
        finally
        {
            _elementWirdGesetzt = false;
        }
        ElementFelderZeigen();
        DesignStandZeigen();
    }

    /// <summary>Eine Zeile: Häkchen, Name, rechts Art und Platz.</summary>
    private object Elementzeile(Designelement el)
    {
        var zeile = new System.Windows.Controls.DockPanel { Tag = el, Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        var haken = new System.Windows.Controls.CheckBox
        {
            IsChecked = el.An,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            ToolTip = "Aus heisst: bleibt im Design, aber nicht im Bild",
        };
        // Checked also fires while the list is being filled; ElementAnSetzen returns early then
        // because _elementWirdGesetzt is set.
        haken.Checked += (_, _) => ElementAnSetzen(el, true);
        haken.Unchecked += (_, _) => ElementAnSetzen(el, false);
        System.Windows.Controls.DockPanel.SetDock(haken, System.Windows.Controls.Dock.Left);
        zeile.Children.Add(haken);

        // Wo das Element steht, ganz am rechten Rand
        var platz = new System.Windows.Controls.TextBlock
        {
            Text = Platztext(el), FontSize = 12, Width = 130, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0),
        };
        // The right-docked blocks are added before the name, so the name block, added last, fills
        // the remaining width between the checkbox and the two fixed-width columns.
        System.Windows.Controls.DockPanel.SetDock(platz, System.Windows.Controls.Dock.Right);
        zeile.Children.Add(platz);
        var typ = new System.Windows.Controls.TextBlock
        {
            Text = Sprache.T(Elementtypen.Text_(el.Typ)), FontSize = 12, Width = 110,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0),
        };
        System.Windows.Controls.DockPanel.SetDock(typ, System.Windows.Controls.Dock.Right);
        zeile.Children.Add(typ);
        zeile.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = el.Anzeigename, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource(el.An ? "TextBrush" : "MutedBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        return zeile;
    }

    private string Platztext(Designelement el)
    {
        if (el.Typ == "countdown")
            return Sprache.T("in der Startkarte");
        // With a zone layout the zone decides the place, and the element's own anchor is not
        // shown.
        if (OverlayGewaehlt is { } d && BuehnenLayout(d) is { } layout
                                     && Layoutrechner.Platz(el, layout) is { } platz)
            return platz.IstFrei ? (Sprache.IstEnglisch ? "free" : "frei") : Sprache.T("Zone {0}", Sprache.T(platz.Zone));
        // Ohne Zonenlayout: der Anker aus der Lage des Elements
        if (el.Lage is not { } lage)
            return "—";
        // An empty anchor never matches here, so a freely dragged element falls through to "frei
        // gezogen"; FirstOrDefault on the tuple yields a null Anzeige when nothing matches.
        return Lagewahlen.FirstOrDefault(w => w.Wert.Length > 0 && w.Wert == lage.Anker).Anzeige
               ?? Sprache.T("frei gezogen");
    }

    /// <summary>Das in der Leiste gewählte Element.</summary>
    private Designelement? ElementAusAuswahl() =>
        (ElementListe?.SelectedItem as System.Windows.Controls.DockPanel)?.Tag as Designelement;

    /// <summary>Das Element zurück in seine Ebene, die Ebenen abgleichen und das Design speichern.</summary>
    private void ElementSpeichern(Overlaydesign d, Designelement? el = null)
    {
        // The element goes back into its layer before the layers are compared, so the comparison
        // sees the element's current state.
        if (el != null)
            Designmodellumzug.ZurueckInEbene(d, el);
        Designmodellumzug.EbenenAbgleichen(d);
        OverlayDesignSpeichern(d);
    }

    /// <summary>Häkchen in der Liste: das Element rein oder raus.</summary>
    private void ElementAnSetzen(Designelement el, bool an)
    {
        // This guard keeps programmatic checkbox changes during a rebuild from saving the design.
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } d)
            return;
        el.An = an;
        ElementSpeichern(d, el);
        BuehneZeigen();
    }

    private void ElementFelderZeigen()
    {
        if (ElementHinweis == null || OverlayGewaehlt is not { } d)
            return;
        var el = ElementAusAuswahl();
        ElementFelder.IsEnabled = el != null;
        _elementWirdGesetzt = true;
        try
        {
            ElementName.Text = el?.Name ?? string.Empty;
            ElementText.Text = el?.Text ?? string.Empty;
            ElementDatei.Text = el?.Dateiname() ?? string.Empty;
            // Trim().Length > 0 keeps a tooltip of only blanks from appearing; with no element the
            // conditional yields null, which is not > 0.
            ElementDatei.ToolTip = el?.Datei.Trim().Length > 0 ? el.Datei : null;
            // «an Screen angepasst» gibt es nur für Elemente, die den Screen ausfüllen können
            if (MitAnScreen(el) && !ElementLagewahl.Items.Contains(AnScreen))
                ElementLagewahl.Items.Insert(0, AnScreen);
            if (!MitAnScreen(el))
                ElementLagewahl.Items.Remove(AnScreen);
            // For an element filling the screen, "fit to screen" wins over its anchor; that entry
            // only exists when MitAnScreen is true, as the lines above ensure.
            ElementLagewahl.SelectedItem = (el != null && MitAnScreen(el) && IstAnScreen(el))
                ? AnScreen
                : Lagewahlen.FirstOrDefault(l => l.Wert == (el?.Lage?.Anker ?? string.Empty)).Anzeige ?? Sprache.T("frei gezogen");
            var quellen = _obsQuellen.Select(q => q.Item1).ToList();
            // Cameras from the settings come first, then the OBS sources, and a name in both lists
            // appears once regardless of case.
            ElementQuelle.ItemsSource = el?.Typ == "kamera"
                ? _einstellungen.Kameras.Select(k => k.Name).Concat(quellen).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : quellen;
            ElementQuelle.Text = el?.Quelle ?? string.Empty;
            // Opacity is clamped to 5–100 %, so 0.02 shows as 5 % and a missing element shows 100
            // %.
            ElementDeckkraft.Value = Math.Round(Math.Clamp(el?.Deckkraft ?? 1, 0.05, 1) * 100);
            ElementDeckkraftText.Text = $"{ElementDeckkraft.Value:0} %";
            SzenenhakenZeigen(d, el);
        }
        finally
        {
            _elementWirdGesetzt = false;
        }

        var art = el?.Typ ?? string.Empty;
        var rahmen = el != null && Overlaydesign.IstKarte(el);
        ElementName.IsEnabled = !rahmen;
        // Im Zonenlayout bestimmt die Zone die Lage
        var inArbeitszone = el != null
            && BuehnenLayout(d) is { } festeLayout
            && Layoutrechner.Platz(el, festeLayout) != null;
        SichtbarSetzen(ElementLageName, ElementLagewahl, art != "countdown" && !inArbeitszone);
        SichtbarSetzen(ElementQuelleName, ElementQuelle, Elementtypen.BrauchtQuelle(art) && art != "spiel");
        SichtbarSetzen(ElementTeilSpiel, null, art == "spiel");
        if (art == "spiel")
            BildquelleZeigen(d, el);
        var ebene = el is { IstEbene: true };
        SichtbarSetzen(ElementDateiName, ElementDatei.Parent as System.Windows.UIElement, Elementtypen.BrauchtDatei(art) && art != "logo");
        SichtbarSetzen(ElementTextName, ElementText, art == "text" && !rahmen && !ebene);
        SichtbarSetzen(ElementDeckkraftName, ElementDeckkraftZeile, art.Length > 0 && art != "spiel" && !ebene);
        SichtbarSetzen(ElementTeilKamera, null, art == "kamera");
        SichtbarSetzen(ElementTeilLogo, null, art == "logo");
        SichtbarSetzen(ElementTeilTitelleiste, null, art == "titelleiste");
        SichtbarSetzen(ElementTeilLaufband, null, art == "laufband");
        if (art is "titelleiste" or "laufband")
            LeisteFelderZeigen(el);
        SichtbarSetzen(ElementTeilWerbung, null, art == "werbung");
        SichtbarSetzen(ElementTeilChat, null, art == "chat");
        SichtbarSetzen(ElementTeilVideo, null, art == "video");
        if (art == "video")
            VideoFelderZeigen(el);
        SichtbarSetzen(ElementTeilKarte, null, rahmen);
        // The three card text fields are chosen by the card's fixed name; el is non-null here
        // because rahmen already requires it.
        SichtbarSetzen(OverlayStartText, null, rahmen && el!.Name == "Startkarte");
        SichtbarSetzen(OverlayPausenText, null, rahmen && el!.Name == "Pausentext");
        SichtbarSetzen(OverlayEndText, null, rahmen && el!.Name == "Abschiedstext");
        ElementRahmenEinrichten(d, el);
        ElementPlatzZeigen(d, el);
        SozialelementZeigen(d, el);
        LikeelementZeigen(d, el);
        FremdelementZeigen(d, el);
        EbenenelementZeigen(d, el);
        if (art == "kamera")
        {
            KamerabildFelderZeigen(d, el);
            KameraformatZeigen(d);
            // The camera comparison runs fire-and-forget and only with a connected OBS.
            if (_obs?.Verbunden == true)
                _ = KameraAbgleichAsync();
        }
        // Only frames carry a HaengtAn target; an unknown target is shown as "?".
        var haengt = el is { Typ: "rahmen" } && el.HaengtAn.Trim().Length > 0
            ? Sprache.T("Hängt an «{0}»",
                Elementliste.Finden(d.Elemente, el.HaengtAn)?.Anzeigename ?? "?")
            : string.Empty;
        ElementHinweis.Text = haengt;
        ElementHinweis.ToolTip = haengt.Length > 0 ? "Wandert und wächst mit." : null;
        ElementHinweis.Visibility = haengt.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ElementLagewahl.ToolTip = Sprache.T(
            "Ein Fixpunkt — «frei gezogen» entsteht, wenn du das Element auf der Bühne verschiebst.")
            + (el != null && Elementtypen.NurAufAnsage(el.Typ)
                ? Sprache.T(" Erscheint nur, wenn der Termin es sagt — die Lage gilt trotzdem.") : "");
    }

    /// <summary>Häkchen der Szenen am ausgewählten Element; Bildszenen fehlen.</summary>
    private void SzenenhakenZeigen(Overlaydesign d, Designelement? el)
    {
        var zeilen = new List<System.Windows.UIElement>();
        if (el != null)
            foreach (var s in d.Szenen.Where(s => s.Rolle != "bild"))
            {
                var haken = new System.Windows.Controls.CheckBox
                {
                    Content = s.Name, IsChecked = el.Szenen.Contains(s.Kennung),
                    Margin = new System.Windows.Thickness(0, 0, 0, 2), FontSize = 12,
                };
                // The Kennung is copied into a local so each checkbox handler holds its own scene.
                var kennung = s.Kennung;
                haken.Checked += (_, _) => SzeneAmElement(el, kennung, true);
                haken.Unchecked += (_, _) => SzeneAmElement(el, kennung, false);
                zeilen.Add(haken);
            }
        ElementSzenen.ItemsSource = zeilen;
    }

    private void SzeneAmElement(Designelement el, string szene, bool dazu)
    {
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } d)
            return;
        // Adding is skipped for a scene already present, so the list holds no duplicate; removing
        // an absent scene does nothing.
        if (dazu && !el.Szenen.Contains(szene))
            el.Szenen.Add(szene);
        if (!dazu)
            el.Szenen.Remove(szene);
        ElementSpeichern(d, el);
        // The list is rebuilt because the element may now leave or join the scene currently shown.
        ElementeZeigen();
        // Sofort ans Bild
        BuehneZeigen();
    }

    /// <summary>Eintrag in der Szenenwahl für die Elemente ohne Szene.</summary>
    private static string OhneSzene => Sprache.T("— ohne Szene —");

    private void ElementSzene_Geaendert(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } d)
            return;
        // Gehalten wie ein Name – die Wahl bezieht sich auf den gewählten Listeneintrag
        if (ElementSzene.SelectedItem is not string name)
            return;
        // The "without scene" entry has no scene object, so it only switches the view mode.
        if (name == OhneSzene)
        {
            _ohneSzeneZeigen = true;
            ElementeZeigen();
            return;
        }
        _ohneSzeneZeigen = false;
        // Scenes are looked up by display name; with two equal names the first one wins.
        if (d.Szenen.FirstOrDefault(s => s.Name == name) is not { } szene)
            return;
        ArbeitsszeneSetzen(szene);
        ElementeZeigen();
        BuehneZeigen();
    }

    private void ElementListe_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ein offenes Eingabefeld zuerst speichern
        ElementJetztSpeichern();
        // Die Auswahl erst nach dem Layout in Sicht rollen
        if (ElementListe.SelectedItem is { } sichtbar)
            Dispatcher.BeginInvoke(
                new Action(() => ElementListe.ScrollIntoView(sichtbar)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        // The pending field is saved and the scroll queued even during a rebuild; only the field
        // refresh is skipped.
        if (_elementWirdGesetzt)
            return;
        if ((ElementListe.SelectedItem as System.Windows.Controls.DockPanel)?.Tag is Designelement gewaehlt)
            _gewaehltesElement = gewaehlt.Kennung;
        ElementFelderZeigen();
        AuswahlHervorheben();
    }

    private void Element_Geaendert(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_elementWirdGesetzt || OverlayGewaehlt is not { } d || ElementAusAuswahl() is not { } el)
            return;
        el.Name = ElementName.Text.Trim();
        el.Text = ElementText.Text;
        // During a selection change the Text of an editable ComboBox still holds the old value, so
        // SelectedItem is taken first.
        el.Quelle = ((e is System.Windows.Controls.SelectionChangedEventArgs && sender == ElementQuelle
                        ? ElementQuelle.SelectedItem as string : null)
                    ?? ElementQuelle.Text ?? string.Empty).Trim();
        // Each keystroke only restarts the timer; a selection change or lost focus saves at once
        // and redraws the stage.
        if (e is System.Windows.Controls.TextChangedEventArgs)
        {
            // Während des Tippens speichert erst der Takt
            ElementSpaeterSpeichern(d, el);
            return;
        }
        ElementSpeichern(d, el);
        BuehneZeigen();
    }

    /// <summary>Während des Tippens: erst der Takt danach speichert — wie beim Bedienfeld.</summary>
    private void ElementSpaeterSpeichern(Overlaydesign d, Designelement el)
    {
        // A pending edit of another element is saved first, since _elementOffen holds only one
        // element.
        if (_elementOffen is var offen && offen.HasValue && offen.Value.Element != el)
            ElementJetztSpeichern();      // das vorher offene Feld nicht mitschleppen
        _elementOffen = (d, el);
        TaktNeuStarten();
    }
}
