/*
 * Shows several frame images as tiles in a modal dialog and returns the file the user picks, or
 * null. With zero or one file, it decides without opening a window. Each tile loads its preview
 * through Bildvorschau.Laden with the given edit, over the striped backing from Streifen, which
 * Rahmenmalfenster also uses. A click marks one tile, remembers its file in wahl and unlocks the
 * accept button, and the final return reads wahl.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Overlay;

namespace Sendezentrale.App;

/// <summary>Zeigt mehrere Rahmenbilder als Kacheln und lässt eines davon wählen.</summary>
public static class Rahmenwahlfenster
{
    /// <summary>Einen aus der Liste (null bei Abbruch). Ein einzelnes Bild wählt
    /// sich von selbst.</summary>
    public static string? Zeigen(
        Window besitzer, IReadOnlyList<string> dateien, Rahmenbild.Bearbeitung vorschau,
        string titel = "Welcher Entwurf?")
    {
        // No window and no chance to cancel: an empty list gives null, and a single file is
        // returned as is.
        if (dateien.Count == 0) return null;
        if (dateien.Count == 1) return dateien[0];

        var fenster = new Window
        {
            Title = titel, Width = 920, Height = 400, MinWidth = 600, MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = besitzer,
            Background = (Brush)besitzer.FindResource("BgBrush"),
        };
        // Set only by tile clicks. The accept button is disabled until then, so a confirmed dialog
        // always carries a choice.
        string? wahl = null;
        var kacheln = new List<Border>();

        var zeile = new WrapPanel { Margin = new Thickness(16, 16, 4, 0) };
        var uebernehmen = new Button
        {
            Content = "Diesen nehmen", Style = (Style)besitzer.FindResource("Hauptknopf"),
            Padding = new Thickness(18, 8, 18, 8), IsEnabled = false,
        };
        foreach (var datei in dateien)
        {
            var kachel = new Border
            {
                Width = 280, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(6),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
                BorderBrush = (Brush)besitzer.FindResource("LineBrush"),
                Background = (Brush)besitzer.FindResource("TileBrush"), Cursor = Cursors.Hand,
            };
            // Each tile stacks the preview above the file name.
            var stapel = new StackPanel();
            // Unter dem Durchblick ein Streifenmuster, damit die freigestellte Mitte erkennbar ist
            var bild = new Border
            {
                Height = 150, Background = Streifen(), CornerRadius = new CornerRadius(6),
                Child = new Image { Source = Bildvorschau.Laden(datei, vorschau, 560), Stretch = Stretch.Uniform },
            };
            stapel.Children.Add(bild);
            // Long file names are cut with an ellipsis instead of widening the 280-pixel tile.
            stapel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(datei), FontSize = 11, Margin = new Thickness(0, 6, 0, 0),
                Foreground = (Brush)besitzer.FindResource("MutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            kachel.Child = stapel;
            // Records the file, gives only this tile the accent border (all others are reset), and
            // enables the accept button.
            kachel.MouseLeftButtonUp += (_, _) =>
            {
                wahl = datei;
                foreach (var k in kacheln)
                    k.BorderBrush = (Brush)besitzer.FindResource(
                        ReferenceEquals(k, kachel) ? "AccentBrush" : "LineBrush");
                uebernehmen.IsEnabled = true;
            };
            kacheln.Add(kachel);
            zeile.Children.Add(kachel);
        }

        // Setting DialogResult ends ShowDialog, which then returns true.
        uebernehmen.Click += (_, _) => { fenster.DialogResult = true; };
        var abbruch = new Button
        {
            Content = "Abbrechen", Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(8, 0, 0, 0),
        };
        abbruch.Click += (_, _) => { fenster.DialogResult = false; };

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 16),
        };
        knoepfe.Children.Add(uebernehmen);
        knoepfe.Children.Add(abbruch);

        var aussen = new DockPanel();
        // The buttons are added first and docked at the bottom. The ScrollViewer, added last,
        // fills the remaining space, so the buttons stay visible while the tiles scroll.
        DockPanel.SetDock(knoepfe, Dock.Bottom);
        aussen.Children.Add(knoepfe);
        aussen.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = zeile,
        });
        fenster.Content = aussen;
        // Cancelling or closing the window returns null even if a tile was clicked.
        return fenster.ShowDialog() != true ? null : wahl;
    }

    /// <summary>Streifenmuster als Untergrund der Vorschau: ein 20-Pixel-Feld in zwei
    /// dunklen Tönen, damit der Durchblick sichtbar wird.</summary>
    internal static Brush Streifen()
    {
        // The 20×20 cell is filled with the darker tone, and its left 10 pixels are painted over
        // with the lighter one.
        var zelle = new DrawingGroup();
        zelle.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(26, 33, 41)),
            null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 20, 20))));
        zelle.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(42, 51, 64)),
            null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 10, 20))));
        // Absolute 20-pixel tiling repeats the cell, which gives vertical stripes 10 pixels wide
        // whatever the size of the target.
        return new DrawingBrush(zelle)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 20, 20),
            ViewportUnits = BrushMappingMode.Absolute,
        };
    }
}
