/*
 * Builds the panel that edits a schedule entry's multi-game plan directly on the Streamtermin: one
 * row per section with game, design, minutes and a remove button, an add button, three combo boxes
 * for switching, continuing and recording, and a status line. The local functions share the
 * captured termin and controls. Beschreiben rebuilds every row and then calls Stand, which
 * recomputes the timeline from the plan and the dialog's duration box. Auswahlen only sets the
 * combo boxes from an existing plan. Removing the last section sets the plan to null, which hides
 * the settings.
 */
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace Sendezentrale.App;

/// <summary>
/// Der Mehrspiel-Teil im Termin-Dialog — ein Spiel ab der Startzeit, weitere dahinter;
/// die Designs sind gewählt wie bei der Einzelwahl.
/// Eigener Teil, damit der ohnehin große Dialog nicht noch größer wird — er liest und
/// schreibt nur den Termin.
/// </summary>
internal static class Mehrspielteil
{
    /// <summary>
    /// leise colours the status text; dauer is the dialog's own duration box, read whenever the
    /// status is computed and raised by 60 when a game is added.
    /// </summary>
    public static UIElement Bauen(
        Streamtermin termin,
        IReadOnlyList<Overlaydesign> designs,
        IReadOnlyList<string> spiele,
        System.Windows.Media.Brush leise,
        System.Windows.Controls.TextBox dauer)
    {
        var haupt = new StackPanel();
        var liste = new StackPanel();
        var einstellungen = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var stand = new System.Windows.Controls.TextBlock
        {
            Foreground = leise,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 470,
            Margin = new Thickness(0, 4, 0, 0),
        };

        // Children stack as section rows, add button, mode settings, then the status line.
        haupt.Children.Add(liste);
        var hinzufuegen = new Button
        {
            Content = "+ Spiel", Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = "Ein weiteres Spiel in diesem Termin — mit eigenem Design; die Sendezentrale wechselt mitten im Stream",
        };
        haupt.Children.Add(hinzufuegen);
        haupt.Children.Add(einstellungen);
        haupt.Children.Add(stand);

        // Wie gewechselt, aufgenommen und weitergemacht wird, sobald das neue Spiel da ist.
        var wechsel = Werteauswahl(
            "Von Hand: Die Sendezentrale erinnert zur Zeit, gewechselt wird mit «Nächstes Spiel» (in OBS wird die Sammlung gewechselt — kurze Schwarzblende). Automatisch: zur Zeit in die Wechsel-Pause; beide Designs liegen in einer gemeinsamen Sammlung — nahtlos.",
            ("hand", "Wechsel von Hand (Erinnerung zur Zeit)"),
            ("auto", "Wechsel automatisch zur Zeit"));
        var weiter = Werteauswahl(
            "Nach der Wechsel-Pause: sobald das neue Spiel auf diesem Rechner läuft — oder erst mit «Weiter».",
            ("erkennung", "Weiter, sobald das neue Spiel läuft"),
            ("knopf", "Weiter auf Knopfdruck"));
        var aufnahme = Werteauswahl(
            "Getrennt: je Spiel eine Aufnahme — ein YouTube-Video und eine K/D-Auswertung je Spiel. Durchgehend: eine Aufnahme mit Kapiteln.",
            ("getrennt", "Aufnahme getrennt je Spiel"),
            ("durchgehend", "Aufnahme durchgehend mit Kapiteln"));
        einstellungen.Children.Add(wechsel);
        einstellungen.Children.Add(weiter);
        einstellungen.Children.Add(aufnahme);
        // Each handler writes the chosen item's Tag back into the plan and does nothing while no
        // plan exists; selections made by Auswahlen fire these handlers too, so they write the
        // normalised values back.
        wechsel.SelectionChanged += (_, _) =>
        {
            if (termin.Mehrspiel is { } p && wechsel.SelectedItem is System.Windows.Controls.ComboBoxItem w
                && w.Tag is string t)
                p.Wechsel = t;
        };
        weiter.SelectionChanged += (_, _) =>
        {
            if (termin.Mehrspiel is { } p && weiter.SelectedItem is System.Windows.Controls.ComboBoxItem w
                && w.Tag is string t)
                p.Weiter = t;
        };
        // Only the tag durchgehend turns on continuous recording; any other tag means separate
        // recordings.
        aufnahme.SelectionChanged += (_, _) =>
        {
            if (termin.Mehrspiel is { } p && aufnahme.SelectedItem is System.Windows.Controls.ComboBoxItem a
                && a.Tag is string t)
                p.AufnahmeDurchgehend = t == "durchgehend";
        };

        // Each item shows its display text and keeps the stored value in Tag, which the handlers
        // and Auswahlen compare against.
        System.Windows.Controls.ComboBox Werteauswahl(
            string tipp, params (string Wert, string Anzeige)[] werte)
        {
            var f = new System.Windows.Controls.ComboBox
            {
                MinWidth = 260, Margin = new Thickness(0, 0, 0, 4), ToolTip = tipp,
            };
            foreach (var (wert, anzeige) in werte)
                f.Items.Add(new System.Windows.Controls.ComboBoxItem
                    { Content = anzeige, Tag = wert });
            return f;
        }

        void Beschreiben()
        {
            liste.Children.Clear();
            var plan = termin.Mehrspiel;
            // The mode settings show only when a plan has at least one section.
            einstellungen.Visibility = plan?.Abschnitte is { Count: >0 }
                ? Visibility.Visible : Visibility.Collapsed;
            if (plan is null) { stand.Text = string.Empty; return; }
            for (var i = 0; i < plan.Abschnitte.Count; i++)
            {
                var a = plan.Abschnitte[i];
                var zeile = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var weg = new Button
                {
                    Content = "✕", Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    ToolTip = "Dieses Spiel aus dem Termin nehmen",
                };
                // Copies the loop index so each remove button deletes its own section; the full
                // rebuild afterwards gives the remaining rows fresh indices.
                var nr = i;
                weg.Click += (_, _) =>
                {
                    plan.Abschnitte.RemoveAt(nr);
                    // An emptied plan is dropped entirely rather than kept with no sections.
                    if (plan.Abschnitte.Count == 0) termin.Mehrspiel = null;
                    Beschreiben();
                };
                // Right-docked children stack from the right in add order, so the row reads game,
                // design, minutes, the min label and the remove button, with the undocked game box
                // filling the rest.
                System.Windows.Controls.DockPanel.SetDock(weg, System.Windows.Controls.Dock.Right);
                zeile.Children.Add(weg);
                var minuten = new System.Windows.Controls.TextBox
                {
                    Text = a.Minuten.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Width = 50, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Minuten",
                };
                minuten.LostFocus += (_, _) =>
                {
                    // Non-numeric text is ignored and stays in the box until the next rebuild;
                    // numbers are clamped to 5 to 1440, so 2 becomes 5 and 2000 becomes 1440.
                    if (int.TryParse(minuten.Text.Trim(), out var m))
                        a.Minuten = Math.Clamp(m, 5, 1440);
                    Stand();
                };
                System.Windows.Controls.DockPanel.SetDock(minuten, System.Windows.Controls.Dock.Right);
                zeile.Children.Add(new System.Windows.Controls.TextBlock
                {
                    // i18n:ignore-next-line
                    Text = "min", VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0),
                });
                System.Windows.Controls.DockPanel.SetDock(zeile.Children[zeile.Children.Count - 1],
                    System.Windows.Controls.Dock.Right);
                zeile.Children.Add(minuten);
                // Shows the stored design by name, or else the design suggested for this game, or
                // nothing.
                var design = new System.Windows.Controls.ComboBox
                {
                    Width = 160, Margin = new Thickness(6, 0, 0, 0),
                    ItemsSource = designs.Select(d => d.Name).ToList(),
                    SelectedItem = designs.FirstOrDefault(d => d.Name == a.Design)?.Name
                        ?? Designzuordnung.Finden(new Streamtermin { Spiel = a.Spiel }, designs)?.Name,
                    ToolTip = "Das Design dieses Spiels — Overlay, Szenen, Wechsel-Pause im Stil dieses Designs",
                };
                // Attached after the initial selection, so a suggested design is only displayed,
                // not written into the section, until a design is picked.
                design.SelectionChanged += (_, _) => a.Design =
                    design.SelectedItem as string ?? string.Empty;
                System.Windows.Controls.DockPanel.SetDock(design, System.Windows.Controls.Dock.Right);
                zeile.Children.Add(design);
                var spiel = new System.Windows.Controls.ComboBox
                {
                    IsEditable = true,
                    ItemsSource = spiele,
                    ToolTip = "Das Spiel nach dem vorigen",
                };
                spiel.Text = a.Spiel;
                spiel.LostFocus += (_, _) =>
                {
                    // Returning on unchanged text keeps a refocus from overwriting a hand-picked
                    // design with the suggestion.
                    var neu = (spiel.Text ?? string.Empty).Trim();
                    if (neu == a.Spiel) return;
                    a.Spiel = neu;
                    // Das Design zieht dem Spiel nach
                    if (Designzuordnung.Finden(new Streamtermin { Spiel = neu }, designs) is { } vorschlag)
                    {
                        a.Design = vorschlag.Name;
                        design.SelectedItem = vorschlag.Name;
                    }
                    Stand();
                };
                zeile.Children.Add(spiel);
                liste.Children.Add(zeile);
            }
            Stand();
        }

        void Stand()
        {
            // Copies the duration into the termin first because the timeline is computed from the
            // termin; unparsable text keeps the previous duration.
            if (termin.Mehrspiel is not { Abschnitte.Count: > 0 }) { stand.Text = string.Empty; return; }
            if (int.TryParse(dauer.Text.Trim(), out var d)) termin.DauerMinuten = d;
            var plan = Mehrspiel.Abschnitte(termin);
            // Warns when the sections after the first alone use up the whole duration: with 180
            // minutes and later games of 60 and 120, 180 >= 180 leaves no time for the first game.
            stand.Text = string.Join(" → ", plan.Select(a =>
                Sprache.T("{0} ab {1:HH:mm} ({2} min)", a.Spiel.Length > 0 ? a.Spiel : "?", a.Beginn, a.Minuten)))
                + (plan.Skip(1).Sum(a => a.Minuten) >= termin.DauerMinuten ? Sprache.T(" — ⚠ die Dauer reicht nicht für alle Spiele") : string.Empty);
        }

        void Auswahlen()
        {
            if (termin.Mehrspiel is not { } p) return;
            // Unknown stored values fall back to hand, erkennung and getrennt; First always finds
            // its item because every compared tag is one of the items.
            wechsel.SelectedItem = wechsel.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string)i.Tag == (p.Wechsel == "auto" ? "auto" : "hand"));
            weiter.SelectedItem = weiter.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string)i.Tag == (p.Weiter == "knopf" ? "knopf" : "erkennung"));
            aufnahme.SelectedItem = aufnahme.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string)i.Tag == (p.AufnahmeDurchgehend ? "durchgehend" : "getrennt"));
        }

        hinzufuegen.Click += (_, _) =>
        {
            // The plan is created on the first click only.
            termin.Mehrspiel ??= new Mehrspielplan();
            // Das nächste Spiel mit 60 Minuten, Design von Hand nachjustierbar
            termin.Mehrspiel.Abschnitte.Add(new Terminabschnitt { Minuten = 60 });
            // die Dauer zieht um dieselben 60 Minuten mit
            if (int.TryParse(dauer.Text.Trim(), out var d)) dauer.Text =
                (d + 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Auswahlen runs once the plan exists so the combo boxes reflect it; Beschreiben then
            // adds the new row and refreshes the status.
            Auswahlen();
            Beschreiben();
        };
        // Leaving the duration box re-checks the timeline and the warning.
        dauer.LostFocus += (_, _) => Stand();
        // Initial fill: an existing plan sets its selections before the rows are drawn, and
        // without a plan the settings stay hidden.
        Auswahlen();
        Beschreiben();
        return haupt;
    }
}
