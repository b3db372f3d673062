/*
 * Fills the template list of the «Siegerbild» window from Siegerbildablage.Alle, one row per
 * template. The name checkbox and format label are on the left, with actions docked right. Only
 * user templates (not Eingebaut) get show-file and remove buttons. Every change to wahl is
 * followed by speichern, and copy and remove also redraw the whole list through the same method.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Die Vorlagenliste des Fensters «Siegerbild» — neu zeichnen, aktiv/aus schalten,
/// kopieren, anzeigen und entfernen. Die Gleise liegen in <see cref="Siegerbildfenster"/>.</summary>
public static partial class Siegerbildfenster
{
    private sealed partial class Sitzung
    {
        /// <summary>Die verfügbaren Vorlagen mit ihrem Schalter — auch nach dem Kopieren oder
        /// Entfernen neu gezeichnet.</summary>
        private void VorlagenListe()
        {
            // Clearing first makes the redraw after a copy or remove replace the rows instead of
            // duplicating them.
            vorlagenliste.Children.Clear();
            foreach (Siegerbildvorlage v in Siegerbildablage.Alle(wahl, datenordner))
            {
                var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = true };
                var aktionen = new StackPanel { Orientation = Orientation.Horizontal };
                // The actions are docked right and added first, so with LastChildFill the checkbox
                // row added last takes the remaining width.
                DockPanel.SetDock(aktionen, Dock.Right);
                var kopieren = new Button
                {
                    Content = Sprache.T("Als eigene kopieren"),
                    Padding = new Thickness(8, 1, 8, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = Sprache.T("Legt die Vorlage als HTML-Datei in deinen Datenordner — dort " +
                                        "frei änderbar (Platzhalter siehe Hilfe «Siegerbilder»).") + Environment.NewLine
                        + Environment.NewLine + platzhalter,
                };
                kopieren.Click += (_, _) =>
                {
                    // The copy is registered in wahl, saved, and then shown as a new row by the
                    // redraw. The hint gives its file path in the template folder.
                    Siegerbildvorlage neu = Siegerbildablage.Kopieren(datenordner, wahl, v);
                    speichern();
                    VorlagenListe();
                    f.Hinweis.Text = Sprache.T("«{0}» angelegt: {1}", neu.Name, Path.Combine(vorlagenordner, neu.Datei));
                };
                aktionen.Children.Add(kopieren);
                if (!v.Eingebaut)
                {
                    var anzeigen = new Button { Content = Sprache.T("Datei zeigen"), Padding = new Thickness(8, 1, 8, 1),
                        Margin = new Thickness(6, 0, 0, 0), ToolTip = Sprache.T("Öffnet den Ordner mit der HTML-Datei — mit einem Texteditor bearbeiten, dann neu bauen.") };
                    anzeigen.Click += (_, _) => Ordnerzeigen(Path.Combine(vorlagenordner, v.Datei));
                    var weg = new Button { Content = Sprache.T("Entfernen"), Padding = new Thickness(8, 1, 8, 1),
                        Margin = new Thickness(6, 0, 0, 0), ToolTip = Sprache.T("Nimmt die eigene Vorlage aus der Liste; die Datei kommt in den Unterordner «entfernt».") };
                    weg.Click += (_, _) =>
                    {
                        Siegerbildablage.Entfernen(datenordner, wahl, v);
                        speichern();
                        VorlagenListe();
                    };
                    aktionen.Children.Add(anzeigen);
                    aktionen.Children.Add(weg);
                }
                zeile.Children.Add(aktionen);

                var haken = Planformular.Haken(v.Name, wahl.Aktiv(v), null);
                haken.Click += (_, _) =>
                {
                    // All matching keys are removed first, so repeated clicks never leave
                    // duplicates. Unchecking adds the key once and checking again removes it, so
                    // Aus holds exactly the disabled templates.
                    wahl.Aus.RemoveAll(k => k == v.Kennung);
                    if (haken.IsChecked != true)
                        wahl.Aus.Add(v.Kennung);
                    speichern();
                };
                var format = new TextBlock
                {
                    Text = v.Format == Wochenplanformat.Story ? "9:16 · 1080×1920" : "16:9 · 1920×1080",
                    Foreground = f.Leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
                };
                zeile.Children.Add(f.Reihe(haken, format));
                vorlagenliste.Children.Add(zeile);
            }
        }
    }
}
