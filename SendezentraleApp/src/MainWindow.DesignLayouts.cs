using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Settings;
using Sendezentrale.Overlay;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;
using NAudio.Wave;
namespace Sendezentrale.App;
using Panel = System.Windows.Controls.Panel;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
public partial class MainWindow
{
    /// <summary>Zeichnet die Layoutleiste des Designs: Name – Vorlage – Szenenchips. Klick auf
    /// einen Chip schiebt die Szene zum nächsten Layout, Rechtsklick wählt das Layout.</summary>
    private void LayoutsZeigen(Overlaydesign d)
    {
        if (DesignLayouts is null) return; // Design-Editor noch nicht gebaut
        if (DesignDiscordTon is not null)
            DesignDiscordTon.IsChecked = d.Hintergrund.DiscordAn(_einstellungen);
        if (DesignTeamCoachTon is not null)
            DesignTeamCoachTon.IsChecked = d.Hintergrund.TeamCoachAn(_einstellungen);
        // While the bar is being rebuilt, this flag keeps the template combo boxes from treating
        // the programmatic SelectedItem assignment as a user choice; the finally resets it even if
        // drawing throws.
        _layoutsWerdenGesetzt = true;
        try
        {
            // Sicherstellen reports whether it had to repair the design; only then is it saved, so
            // merely displaying does not write unchanged designs.
            if (Layoutrechner.Sicherstellen(d))
                OverlayDesignSpeichern(d);
        DesignLayouts.Children.Clear();
        var vorlagen = Layoutauswahl();
        for (var i = 0; i < d.Layouts.Count; i++)
            DesignLayouts.Children.Add(LayoutZeile(d, d.Layouts[i], i, vorlagen));
        }
        finally { _layoutsWerdenGesetzt = false; }
    }
    /// <summary>Das Discord-Häkchen des Designs: weicht es vom allgemeinen Schalter ab, merkt sich
    /// das Design den Wert, sonst gilt wieder der Schalter.</summary>
    private void DesignDiscordTon_Click(object sender, RoutedEventArgs e)
    {
        var d = OverlayGewaehlt;
        if (d is null) return;
        var an = DesignDiscordTon.IsChecked == true;
        // Only a deviation from the global switch is stored; matching the switch stores null, so
        // the design follows later changes of the global setting.
        d.Hintergrund.DiscordTon = an == _einstellungen.DiscordTonImStream ? null : an;
        OverlayDesignSpeichern(d);
        Melden(an
            ? "Discord-Ton kommt in die Live-Szenen — beim nächsten «Erstellen»."
            : "Kein Discord-Ton in diesem Design.");
    }

    /// <summary>Das TeamCoach-Häkchen des Designs. <c>null</c> = der allgemeine Schalter.</summary>
    private void DesignTeamCoachTon_Click(object sender, RoutedEventArgs e)
    {
        var d = OverlayGewaehlt;
        if (d is null) return;
        var an = DesignTeamCoachTon.IsChecked == true;
        // Same rule as for Discord: null means the global TeamCoach switch applies.
        d.Hintergrund.TeamCoachTon = an == _einstellungen.TeamCoachTonImStream ? null : an;
        OverlayDesignSpeichern(d);
        Melden(an
            ? "TeamCoach-Ton kommt als eigene Quelle in die Live-Szenen — beim nächsten «Erstellen»."
            : "Kein TeamCoach-Ton in diesem Design.");
    }

    /// <summary>Die Leiste neu aus dem Modell zeichnen — aber nur, wenn Schritt 1 des Editors zu sehen ist.</summary>
    private void LayoutStandZeigen(Overlaydesign d)
    {
        // Redraws only while step 1 is visible, so changes made in other steps do not rebuild a
        // hidden bar.
        if (_designSchritt == 1) LayoutsZeigen(d);
    }

    private Border LayoutZeile(Overlaydesign d, Designlayout l, int nr,
        List<(string Top, string Titel, Designlayout Layout)> auswahl)
    {
        var zeile = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var vorschau = LayoutVorschau(l, 96, 54);
        vorschau.Cursor = System.Windows.Input.Cursors.Hand;
        vorschau.ToolTip = "Auf der Bühne zeigen";
        vorschau.MouseLeftButtonUp += (_, _) =>
        {
            var erste = Layoutrechner.SzenenVon(d, l).FirstOrDefault();
            if (erste is not null) { _buehnenSzene = erste.Kennung; BuehneZeigen(); }
        };
        zeile.Children.Add(vorschau);
        var rechts = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(rechts, 1);
        zeile.Children.Add(rechts);

        var kopf = new System.Windows.Controls.DockPanel();
        var weg = new System.Windows.Controls.Button
        {
            Content = "✕", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Layout entfernen — seine Szenen zeigen dann das erste", IsEnabled = d.Layouts.Count > 1
        };
        weg.Click += (_, _) => LayoutEntfernen(d, l);
        System.Windows.Controls.DockPanel.SetDock(weg, System.Windows.Controls.Dock.Right);
        kopf.Children.Add(weg);
        var vorlage = new ComboBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Zuschnitt aus einer Vorlage — eingebaut oder ★ eigene"
        };
        foreach (var (top, titel, _) in auswahl)
            vorlage.Items.Add(new ComboBoxItem { Content = titel, Tag = top });
        // Preselects the entry matching the layout's template: built-in ones by their id,
        // case-insensitive, and saved ones by their displayed title "★ " plus the name, because a
        // saved layout stores only the template name, not the "eigen:" id.
        vorlage.SelectedItem = vorlage.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
            string.Equals((string)i.Tag, l.Vorlage, StringComparison.OrdinalIgnoreCase)
            || (((string)i.Tag).StartsWith("eigen:", StringComparison.Ordinal) && string.Equals((string)i.Content, "★ " + l.Vorlage, StringComparison.Ordinal)));
        vorlage.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes caused while the bar is being drawn, and items without a
            // string id.
            if (_layoutsWerdenGesetzt || vorlage.SelectedItem is not ComboBoxItem ci || ci.Tag is not string auswahlId) return;
            var (_, titel, vorschlag) = auswahl.First(c => c.Top == auswahlId);
            Layoutrechner.VorlageAnwenden(d, l, vorschlag); // Größe und Lage, der Name bleibt
            // Only saved templates are recorded by name here; for built-in ones VorlageAnwenden is
            // expected to set the assignment itself.
            if (auswahlId.StartsWith("eigen:", StringComparison.Ordinal)) l.Vorlage = vorschlag.Name; // die Zuordnung hält fest, wo das Layout herkam
            // The star prefix is stripped so the translation lookup sees the plain title.
            LayoutGeaendert(d, Sprache.T("Layout «{0}»: {1} — die Elemente rasten in Schritt 4 in die Zonen ein.", l.Name, Sprache.T(titel.TrimStart('★', ' '))));
        };
        var name = new System.Windows.Controls.TextBox
        {
            Text = l.Name,
            ToolTip = "Name des Layouts — z. B. «Vorspann und Abspann», «Live», «Pause»"
        };
        name.LostFocus += (_, _) =>
        {
            var neuerName = name.Text.Trim();
            // Empty or unchanged names are ignored, so clearing the text box never leaves a layout
            // without a name.
            if (neuerName.Length == 0 || neuerName == l.Name) return;
            l.Name = neuerName;
            OverlayDesignSpeichern(d);
        };
        kopf.Children.Add(name);
        rechts.Children.Add(kopf);
        rechts.Children.Add(vorlage);
        var szenen = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var zugeordnet = Layoutrechner.SzenenVon(d, l);
        foreach (var szene in zugeordnet)
            szenen.Children.Add(SzenenChip(d, szene));
        if (zugeordnet.Count == 0)
            szenen.Children.Add(new System.Windows.Controls.TextBlock
            { Text = "keine Szene — Klick auf eine Szene eines anderen Layouts schiebt sie hierher",
              FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"), TextWrapping = System.Windows.TextWrapping.Wrap });
        rechts.Children.Add(szenen);
        var optionen = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var rest = new CheckBox
        {
            Content = "Rest in Grundfarbe", IsChecked = l.RestFuellen,
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Die Leinwand neben dem Spiel mit der Grundfarbe des Designs füllen"
        };
        rest.Click += (_, _) => { l.RestFuellen = rest.IsChecked == true; LayoutGeaendert(d, null); };
        optionen.Children.Add(rest);
        var sichern = new System.Windows.Controls.Button
        {
            Content = "Als Vorlage speichern", Padding = new Thickness(8, 2, 8, 2),
            ToolTip = "Dieses Layout (mit seinen Trennlinien) als eigene Vorlage — für alle Designs"
        };
        sichern.Click += (_, _) => LayoutAlsVorlage(l);
        optionen.Children.Add(sichern);
        // The remove button appears only when this layout follows a saved template, matched
        // case-sensitively by name.
        var eigeneVorlage = _einstellungen.Layoutvorlagen.FirstOrDefault(v => string.Equals(v.Name, l.Vorlage, StringComparison.Ordinal));
        if (eigeneVorlage is not null)
        {
            var vergessen = new System.Windows.Controls.Button
            {
                Content = "Vorlage entfernen", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0),
                ToolTip = Sprache.T("Die eigene Vorlage «{0}» aus der Auswahl nehmen — dieses Layout bleibt", eigeneVorlage.Name)
            };
            vergessen.Click += (_, _) =>
            {
                // Removes the template only from the settings; the layout keeps its zones and its
                // Vorlage name, so after redraw it simply shows no matching entry.
                _einstellungen.Layoutvorlagen.Remove(eigeneVorlage);
                EinstellungenSpeicher.Speichern(_einstellungen);
                Melden(Sprache.T("Vorlage «{0}» entfernt.", eigeneVorlage.Name));
                LayoutsZeigen(d);
            };
            optionen.Children.Add(vergessen);
        }
        rechts.Children.Add(optionen);
        // Highlights the layout that holds the scene on stage; with no stage scene chosen, the
        // first layout counts as active.
        var aktiv = Layoutrechner.SzenenVon(d, l).Any(s => s.Kennung == _buehnenSzene)
                    || (_buehnenSzene.Length == 0 && nr == 0);
        return new Border
        {
            Child = zeile, Padding = new Thickness(6), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(aktiv ? 1.5 : 1),
            BorderBrush = aktiv ? (System.Windows.Media.Brush)FindResource("AccentBrush") : (System.Windows.Media.Brush)FindResource("LineBrush")
        };
    }

    private Border SzenenChip(Overlaydesign d, Designszene s)
    {
        var chip = new Border
        {
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 4), CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Klick: zum nächsten Layout schieben · Rechtsklick: Layout wählen",
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x30, 0x1d, 0x9e, 0x75)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1d, 0x9e, 0x75)),
            BorderThickness = new Thickness(1),
            Child = new System.Windows.Controls.TextBlock
            { Text = s.Name, FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush") }
        };
        chip.MouseLeftButtonUp += (_, _) =>
        {
            var aktuell = Layoutrechner.LayoutVon(d, s.Kennung);
            var index = d.Layouts.IndexOf(aktuell);
            // Cycles through the layouts in order; with three layouts, a scene on index 2 wraps to
            // (2 + 1) % 3 = 0. If LayoutVon returns a layout missing from the list, IndexOf gives
            // -1 and the scene lands on the first layout.
            SzeneZuordnen(d, s, d.Layouts[(index + 1) % d.Layouts.Count]);
        };
        var menue = new ContextMenu();
        foreach (var l in d.Layouts)
        {
            var eintrag = new MenuItem { Header = l.Name, IsChecked = ReferenceEquals(Layoutrechner.LayoutVon(d, s.Kennung), l) };
            eintrag.Click += (_, _) => SzeneZuordnen(d, s, l);
            menue.Items.Add(eintrag);
        }
        chip.ContextMenu = menue;
        return chip;
    }

    /// <summary>Szene einem Layout zuordnen; das erste Layout gilt als Vorgabe und wird
    /// als leere Zuordnung gespeichert.</summary>
    private void SzeneZuordnen(Overlaydesign d, Designszene s, Designlayout l)
    {
        // The first layout is the default and is stored as an empty string, so every scene without
        // an assignment, and every scene assigned to it, shows it; assigning it explicitly would
        // break this rule when the layout order changes.
        s.Layout = ReferenceEquals(l, d.Layouts[0]) ? string.Empty : l.Kennung; // das erste ist das Vorgabe-Layout
        _buehnenSzene = s.Kennung;
        LayoutGeaendert(d, Sprache.T("«{0}» zeigt jetzt das Layout «{1}».", s.Name, l.Name));
    }

    /// <summary>Ein neues Layout anlegen, zunächst aus der Vorlage «Vollbild».</summary>
    private void LayoutDazu_Click(object sender, RoutedEventArgs e)
    {
        var d = OverlayGewaehlt;
        if (d is null) return;
        var neu = Layoutvorlagen.Neu("vollbild");
        // The number comes from the count, so after deletions it can repeat an existing name.
        neu.Name = "Layout " + (d.Layouts.Count + 1);
        d.Layouts.Add(neu);
        Layoutrechner.Vorschlagen(d, neu);
        LayoutGeaendert(d, Sprache.T("«{0}» angelegt — Vorlage wählen, dann eine Szene hierher schieben (Klick auf die Szene).", neu.Name));
    }

    private void LayoutEntfernen(Overlaydesign d, Designlayout l)
    {
        // At least one layout always remains; the ✕ button is also disabled when only one exists.
        if (d.Layouts.Count <= 1) return;
        // Whether the removed layout was the first has to be captured before Remove, because
        // afterwards d.Layouts[0] is a different layout.
        var wiedererstes = ReferenceEquals(l, d.Layouts[0]);
        d.Layouts.Remove(l);
        // Scenes that pointed at the removed layout fall back to the empty assignment, which means
        // the first layout; l.Kennung is still readable after Remove because only the list entry
        // is gone.
        foreach (var s in d.Szenen.Where(s => s.Layout == l.Kennung)) s.Layout = string.Empty;
        // If the first layout was removed, the former second one is now first, and since the first
        // layout is stored as an empty assignment, its scenes are cleared to empty too; without
        // this step they would keep an explicit reference to what is now the default.
        if (wiedererstes) foreach (var s in d.Szenen.Where(s => s.Layout == d.Layouts[0].Kennung)) s.Layout = string.Empty;
        Layoutrechner.Sicherstellen(d);
        LayoutGeaendert(d, Sprache.T("Layout «{0}» entfernt.", l.Name));
    }

    /// <summary>Was die Vorlagenwahl eines Layouts anbietet: die eingebauten Vorlagen unter ihrer Kennung, dann
    /// die eigenen als «★ Name» unter «eigen:» und ihrem Namen.</summary>
    private List<(string Top, string Titel, Designlayout Layout)> Layoutauswahl()
    {
        // Nur «Breitbild oben» richtet sich nach dem Format des Spiels.
        var auswahl = Layoutvorlagen.Alle
            .Select(v => (Top: v.Kennung, Titel: v.Text, Layout: Layoutvorlagen.Neu(v.Kennung,
                v.Kennung == Layoutvorlagen.BreitbildOben ? Spielformat().Seitenhaeltnis : 0)))
            .ToList();
        auswahl.AddRange(_einstellungen.Layoutvorlagen.Select(v => (Top: "eigen:" + v.Name, Titel: "★ " + v.Name, Layout: v)));
        return auswahl;
    }

    /// <summary>Das Layout als eigene Vorlage ablegen: für dieses und jedes kommende Design. Eine gleichnamige
    /// Vorlage wird ersetzt.</summary>
    private void LayoutAlsVorlage(Designlayout l)
    {
        // A name made only of spaces falls back to a fixed default, so no template is saved
        // without a name.
        var name = l.Name.Trim().Length > 0 ? l.Name.Trim() : "Eigenes Layout";
        var v = l.Kopie(true);
        v.Name = name;
        v.Vorlage = string.Empty; // eine Vorlage verweist auf keine andere
        // Template names are unique: a template with the same name, compared case-sensitively, is
        // replaced instead of duplicated.
        _einstellungen.Layoutvorlagen.RemoveAll(x => string.Equals(x.Name, name, StringComparison.Ordinal));
        _einstellungen.Layoutvorlagen.Add(v);
        EinstellungenSpeicher.Speichern(_einstellungen);
        // Links the layout to the new template, so its remove button and combo selection appear
        // after the redraw.
        l.Vorlage = name; // von jetzt an hält sich dieses Layout an seine Vorlage
        if (OverlayGewaehlt is { } d) { OverlayDesignSpeichern(d); LayoutsZeigen(d); }
        Melden(Sprache.T("Vorlage «★ {0}» gespeichert — sie steht jetzt bei jedem Design zur Wahl.", name));
    }

    /// <summary>Nach jeder Änderung eines Layouts: die Spielzone nachziehen, das Design speichern,
    /// Leiste und Bühne neu zeigen.</summary>
    private void LayoutGeaendert(Overlaydesign d, string? meldung)
    {
        // The play zone is updated before saving, so the stored design and the redraw both reflect
        // the change.
        Layoutrechner.SpielzoneNachziehen(d);
        OverlayDesignSpeichern(d);
        LayoutsZeigen(d);
        BuehneZeigen();
        if (meldung is not null) Melden(meldung);
    }

    /// <summary>Ein Layout in Kleinformat: die Leinwand mit ihren Zonen.</summary>
    private static Border LayoutVorschau(Designlayout l, double breite, double hoehe)
    {
        var feld = new Canvas { Width = breite, Height = hoehe };
        foreach (var (_, rechteck) in Layoutrechner.Zonen(l))
        {
            var zone = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(2, rechteck.Breite * breite / 100.0 - 2),
                Height = Math.Max(2, rechteck.Hoehe * hoehe / 100.0 - 2),
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xce, 0xcb, 0xf6)),
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7f, 0x77, 0xdd)),
                StrokeThickness = 1, RadiusX = 2, RadiusY = 2
            };
            System.Windows.Controls.Canvas.SetLeft(zone, rechteck.X * breite / 100.0 + 1);
            System.Windows.Controls.Canvas.SetTop(zone, rechteck.Y * hoehe / 100.0 + 1);
            feld.Children.Add(zone);
        }
        // Width and height include the 2 px padding on each side, so the canvas keeps exactly the
        // requested size.
        return new Border
        {
            Child = feld, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1b, 0x22, 0x2c)),
            CornerRadius = new CornerRadius(4), Width = breite + 4, Height = hoehe + 4, Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    /// <summary>Die drei Auswahlfelder der Leiste.</summary>
    private ComboBox[] LeistenFaecher => [LeisteFach0, LeisteFach1, LeisteFach2];
}
