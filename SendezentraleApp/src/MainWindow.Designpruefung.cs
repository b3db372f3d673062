/*
 * Checks every overlay design and shows the results in the start-page box, with buttons that fix
 * single findings, rebuild a design's collection or jump to the element concerned.
 * DesignpruefungLaufen fills _designpruefung, and DesignpruefungZeigen and Designzeile build the
 * controls from that list, so the check must run before each redraw. The _designpruefungNachUpdate
 * flag set by the caller decides whether the title names the update. Fixes go through
 * DesignpruefungBehebenAsync, which saves the changed designs or settings. It then either hands
 * rebuilds to DesignpruefungErstellenAsync or runs the check again and redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

partial class MainWindow
{
    /// <summary>
    /// Runs the check at most once per program version: it stops when the recorded check version
    /// already equals Eigene or the box is already visible. On a first start, or when
    /// _designsVorDemStart is false, it only records the version and shows nothing.
    /// </summary>
    private void DesignpruefungNachUpdate()
    {
        // Ordinal comparison, so only an exact match of the stored version with Eigene counts as
        // already checked.
        if (string.Equals(_einstellungen.DesignpruefungFassung, Eigene, System.StringComparison.Ordinal) ||
            StartDesignkasten.Visibility == Visibility.Visible) return;
        if (Erststart || !_designsVorDemStart)
        {
            // The version goes into both the settings and Overlayablage and is saved right away,
            // so the next start takes the early return.
            _einstellungen.DesignpruefungFassung = Eigene;
            Overlayablage.Programmfassung = Eigene;
            EinstellungenSichern();
            return;
        }
        // Set before DesignpruefungZeigen, which reads it to put the "Nach dem Update auf …"
        // prefix in front of the title.
        _designpruefungNachUpdate = true;
        DesignpruefungLaufen();
        DesignpruefungZeigen();
    }

    /// <summary>
    /// Manual check from the button: the element being edited is saved first so the check sees the
    /// current edits, and the update prefix is cleared.
    /// </summary>
    private void DesignsPruefen_Click(object sender, RoutedEventArgs e)
    {
        ElementJetztSpeichern();
        _designpruefungNachUpdate = false;
        DesignpruefungLaufen();
        DesignpruefungZeigen();
        SchrittZeigen(7, false);
    }

    private void DesignpruefungLaufen()
    {
        // One check context is shared by all designs: File.Exists serves as the file test, and the
        // collection reader returns null when OhneGeraete is set.
        var pruefung = new Pruefumfeld(_einstellungen, _einstellungen.DesignpruefungFassung,
            Overlayserver.RahmenPfad, File.Exists,
            n => OhneGeraete ? null : Obssammlungsdatei.Lesen(n), Sammlungsvorsilbe, _windowskameras,
            DashlayoutLesen);
        // First pass: a design is saved only when DashstandUebernehmen returns true; a failure is
        // reported and the loop goes on with the next design.
        foreach (var design in _overlays)
        {
            try
            {
                if (Designpruefung.DashstandUebernehmen(design, DashlayoutLesen, true))
                    OverlayDesignSpeichern(design);
            }
            catch (System.Exception ex)
            {
                Melden(Sprache.T("SimDash-Stand nicht gemerkt: {0}", ex.Message));
            }
        }
        var ergebnisse = new List<Designergebnis>();
        // Second pass. A design whose check throws still appears, as a result with an empty
        // collection and one Pruefen finding that carries the exception message.
        foreach (var design in _overlays)
        {
            try { ergebnisse.Add(Designpruefung.Pruefen(design, pruefung)); }
            catch (System.Exception ex)
            {
                ergebnisse.Add(new Designergebnis(design.Name, string.Empty, new[]
                {
                    new Designbefund(Befundstufe.Pruefen, "Prüfung",
                        Sprache.T("Liess sich nicht prüfen: {0}", ex.Message), Befundaktion.Keine,
                        null, null, Befundkorrektur.Keine, null, null)
                }));
            }
        }
        // Order after DoppelteMarkieren: incompatible designs first, then those that need
        // attention, then the rest, each group by name ignoring case. Example: A incompatible, B
        // passing, C needing attention gives A, C, B.
        var gruppen = Designpruefung.DoppelteMarkieren(ergebnisse);
        _designpruefung = gruppen
            .OrderBy(r => r.NichtKompatibel
                ? 0 : r.BrauchtDich ? 1 : 2)
            .ThenBy(r => r.Design, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void DesignpruefungZeigen()
    {
        var brauchtDich = _designpruefung.Count(r => r.BrauchtDich);
        // Example: with three designs of which one needs attention, the title reads "3 Designs
        // geprüft · 1 braucht dich"; with none it ends in "— alle passen".
        StartDesignTitel.Text = (_designpruefungNachUpdate ? Sprache.T("Nach dem Update auf {0}:", Eigene) + " " : string.Empty) +
            Sprache.T(_designpruefung.Count == 1 ? "{0} Design geprüft" : "{0} Designs geprüft", _designpruefung.Count) +
            (brauchtDich == 0
                ? Sprache.T(" — alle passen")
                : " · " + Sprache.T(brauchtDich == 1 ? "{0} braucht dich" : "{0} brauchen dich", brauchtDich));
        // The backup shown is _designSicherung when set; otherwise it is the folder
        // Designs_vor_<Eigene> under Sicherung.Ordner, but only if that folder exists.
        var gesichert = _designSicherung ??
            (Directory.Exists(Path.Combine(Sicherung.Ordner, "Designs_vor_" + Eigene))
                ? Path.Combine(Sicherung.Ordner, "Designs_vor_" + Eigene) : null);
        StartDesignSicherung.Text = gesichert == null ? string.Empty
            : Sprache.T("Vorher gesichert: {0}", gesichert);
        StartDesignSicherung.Visibility = gesichert == null ? Visibility.Collapsed : Visibility.Visible;
        // The border colour follows the worst state: any incompatible design gives the alert
        // brush, else any design needing attention gives the warning brush, else the line brush.
        StartDesignkasten.BorderBrush =
            (System.Windows.Media.Brush)FindResource(_designpruefung.Any(r => r.NichtKompatibel) ? "AlertBrush" :
                brauchtDich > 0 ? "WarnBrush" : "LineBrush");

        // Cleared first because this method runs again after every fix and would otherwise stack
        // old rows.
        StartDesignliste.Children.Clear();
        foreach (var design in _designpruefung.Where(r => r.BrauchtDich))
            StartDesignliste.Children.Add(Designzeile(design));
        // Was passt und nur gemeldet wird, braucht keinen eigenen Kasten — in einer Zeile.
        var passt = _designpruefung.Where(r => !r.BrauchtDich).ToList();
        if (passt.Count > 0)
        {
            var reihen = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            reihen.Children.Add(new TextBlock
            {
                Text = "✓  " + Sprache.T(passt.Count == 1 ? "{0} passt" : "{0} passen", string.Join(" · ", passt.Select(r => r.Design))),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
            });
            // Finding texts of passing designs are merged and de-duplicated, so a text shared by
            // several designs shows only one "Angepasst" line.
            var persönlich = passt.SelectMany(r => r.Befunde)
                .Select(b => b.Text).Distinct().ToList();
            foreach (var text in persönlich)
                reihen.Children.Add(new TextBlock
                {
                    Text = Sprache.T("Angepasst: {0}", Sprache.T(text)),
                    FontSize = 12,
                    Margin = new Thickness(22, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush")
                });
            StartDesignliste.Children.Add(reihen);
        }

        // Counts what the button will handle: fixable findings except rebuilds, plus one per design
        // whose collection still has to be built.
        var mögliche = _designpruefung
            .Sum(r => r.Befunde.Count(
                b => b.Behebbar && b.Korrektur != Befundkorrektur.NeuErstellen) + (r.BrauchtErstellen != false ? 1 : 0));
        // Example: one design with two fixable non-rebuild findings and BrauchtErstellen null
        // counts 2 + 1 = 3; a null BrauchtErstellen counts like true.
        StartDesignAlleErstellen.Content = Sprache.T("Automatisch beheben ({0})", mögliche);
        StartDesignAlleErstellen.Visibility = mögliche > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The box is made visible only after its contents are built, which also makes the early
        // return in DesignpruefungNachUpdate apply afterwards.
        StartDesignkasten.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds one design's block: a coloured header with ✗ or !, then a two-column grid with one
    /// row per finding, the text on the left and its buttons on the right.
    /// </summary>
    private FrameworkElement Designzeile(Designergebnis r)
    {
        var zeile = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
        zeile.Children.Add(new TextBlock
        {
            Text = (r.NichtKompatibel ? "✗  " : "!  ") +
                Sprache.T(r.NichtKompatibel ? "{0} — nicht kompatibel" : "{0} — prüfen", r.Design),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource(r.NichtKompatibel ? "AlertBrush" : "WarnBrush")
        });

        var grid = new Grid { Margin = new Thickness(22, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var reihe = 0;
        // Only the first NeuErstellen finding gets a "Neu erstellen" button, because that button
        // rebuilds the whole design r; later ones show text only.
        var sammlungSchon = false;
        foreach (var befund in r.Befunde)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 10, 2),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13
            };
            text.Inlines.Add(new Run(Sprache.T(befund.Art))
            {
                Foreground = (System.Windows.Media.Brush)FindResource(befund.Stufe switch
                {
                    Befundstufe.NichtKompatibel => "AlertBrush",
                    Befundstufe.Pruefen => "WarnBrush",
                    _ => "MutedBrush"
                })
            });
            text.Inlines.Add(new Run(" · " + befund.Text)
            {
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
            });
            Grid.SetRow(text, reihe);
            grid.Children.Add(text);

            // The navigation button is offered only for a finding that names an element, and the
            // rebuild button only while none has been placed for this design.
            Button? sammlung = befund.Aktion switch
            {
                Befundaktion.NeuErstellen when !sammlungSchon =>
                    new Button { Content = "Neu erstellen", ToolTip = Sprache.T("Baut «{0}» in OBS neu — wie «Erstellen» im Design", r.Sammlung) },
                Befundaktion.ZumElement when befund.Element != null =>
                    new Button { Content = "Zum Element", ToolTip = "Öffnet das Design bei diesem Element" },
                _ => null
            };
            // Rebuild findings get no "Beheben" button, even when fixable; they are served by "Neu
            // erstellen". The tooltip falls back to setting the device to befund.Wert.
            var behebbar = befund.Behebbar && befund.Korrektur != Befundkorrektur.NeuErstellen
                ? new Button { Content = "Beheben",
                    ToolTip = befund.Korrektur switch
                    {
                        Befundkorrektur.AusSzeneNehmen =>
                            "Nimmt es aus dieser Szene — es bleibt im Design",
                        Befundkorrektur.Ausschalten =>
                            "Schaltet es aus — es bleibt im Design",
                        _ => Sprache.T("Setzt das Gerät «{0}»", befund.Wert)
                    } }
                : null;
            var unten = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            // The fix button comes before the other one; only the second button gets a left margin
            // of 6.
            foreach (var button in new[] { behebbar, sammlung })
                if (button != null)
                {
                    button.Padding = new Thickness(10, 2, 10, 2);
                    button.Margin = new Thickness(unten.Children.Count > 0 ? 6 : 0, 2, 0, 2);
                    button.FontSize = 12;
                    unten.Children.Add(button);
                }
            if (behebbar != null)
                behebbar.Click += async (_, _) => await DesignpruefungBehebenAsync([(r, befund)]);
            if (sammlung != null)
            {
                if (befund.Aktion == Befundaktion.NeuErstellen)
                {
                    sammlungSchon = true;
                    sammlung.Click += async (_, _) => await DesignpruefungErstellenAsync([r], false);
                }
                else
                    sammlung.Click += (_, _) => DesignpruefungZumElement(r.Design, befund);
            }
            // The button panel goes into column 1 of this row only when it holds a button, leaving
            // plain findings text-only.
            if (unten.Children.Count > 0)
            {
                Grid.SetRow(unten, reihe);
                Grid.SetColumn(unten, 1);
                grid.Children.Add(unten);
            }
            reihe++;
        }
        zeile.Children.Add(grid);
        return zeile;
    }

    /// <summary>
    /// Opens the design at step 3 and selects it, then finds the element by name and opens it for
    /// editing; a design or element deleted since the check is reported instead.
    /// </summary>
    private void DesignpruefungZumElement(string design, Designbefund b)
    {
        var d = _overlays.FirstOrDefault(o => o.Name == design);
        if (d == null) { Melden(Sprache.T("Das Design «{0}» gibt es nicht mehr.", design)); return; }
        SchrittZeigen(3, false);
        OverlayListe.SelectedItem = d;
        if (OverlayGewaehlt is not { } ausgewaehlt ||
            Elementliste.Finden(ausgewaehlt.Elemente, b.Element ?? string.Empty) is not { } element)
        { Melden(Sprache.T("Das Element gibt es in «{0}» nicht mehr.", design)); return; }
        // Switches the working scene only when the finding names a scene that still exists in the
        // design.
        if (!string.IsNullOrEmpty(b.Szene) &&
            Szenenliste.Finden(ausgewaehlt.Szenen, b.Szene) is { } szene)
            ArbeitsszeneSetzen(szene);
        ElementBearbeiten(ausgewaehlt, element);
    }

    private async void StartDesignAlleErstellen_Click(object sender, RoutedEventArgs e)
    {
        // Takes every fixable finding, including rebuilds; those are split off in
        // DesignpruefungBehebenAsync.
        var welche = _designpruefung
            .SelectMany(r => r.Befunde.Where(b => b.Behebbar)
                .Select(b => (r, b))).ToList();
        await DesignpruefungBehebenAsync(welche);
    }

    /// <summary>
    /// Applies the non-rebuild fixes grouped by design name. A KameraGeraet fix changes the
    /// settings, not the design, so it marks the settings for saving. Any other successful fix
    /// marks the design for cleanup and saving.
    /// </summary>
    private async Task DesignpruefungBehebenAsync(IReadOnlyList<(Designergebnis Design, Designbefund Befund)> welche)
    {
        ElementJetztSpeichern();
        var behoben = 0;
        var anderswo = false;
        foreach (var gruppe in welche.Where(x => x.Befund.Korrektur != Befundkorrektur.NeuErstellen).GroupBy(x => x.Design.Design))
        {
            var d = _overlays.FirstOrDefault(o => o.Name == gruppe.Key);
            // A design removed since the check is skipped without a message.
            if (d == null) continue;
            var treffer = false;
            foreach (var (r, b) in gruppe)
                if (Designpruefung.Beheben(d, b, _einstellungen))
                {
                    behoben++;
                    if (b.Korrektur == Befundkorrektur.KameraGeraet) anderswo = true;
                    else treffer = true;
                }
            if (treffer)
            {
                // Cleanup runs against a copy of the scene list before saving, and only when a fix
                // inside the design succeeded.
                Elementliste.Aufraeumen(d.Elemente, [.. d.Szenen]);
                OverlayDesignSpeichern(d);
            }
        }
        // Settings are saved once for all device fixes rather than once per finding.
        if (anderswo) EinstellungenSichern();
        if (behoben > 0) Melden(Sprache.T("{0} Befund(e) behoben.", behoben));
        // Rebuilds are reduced to one per design name before they go on; without any, the check
        // runs again here and the box is redrawn.
        var nochZuSchaffen = welche
            .Where(x => x.Befund.Korrektur == Befundkorrektur.NeuErstellen)
            .Select(x => x.Design).DistinctBy(r => r.Design).ToList();
        if (nochZuSchaffen.Count > 0)
            await DesignpruefungErstellenAsync(nochZuSchaffen, true);
        else
        {
            DesignpruefungLaufen();
            DesignpruefungZeigen();
        }
        // On step 3 with a design selected, the element list and the stage are redrawn, since the
        // fixes may have changed the design being shown.
        if (OverlayGewaehlt != null && _aktuellerSchritt == 3)
        {
            ElementeZeigen();
            BuehneZeigen();
        }
    }
}
