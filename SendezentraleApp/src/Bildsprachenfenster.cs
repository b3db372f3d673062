/*
 * Builds and shows a modal dialog in code where the image styles are edited as copies: a list on
 * the left, fields for name, recipe and figure on the right, buttons to add or remove, and an OK
 * button that checks the whole list. The local functions Liste and Zeigen share the captured state
 * `offen` (the copy now shown) and `setzt` (true while Zeigen loads fields), and the field events
 * write directly into `offen`. The caller gets the edited list only when OK passes its check; any
 * other close gives null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Die Bildsprachen bearbeiten: Name, Rezept und ob die Figur aus dem Vorlagebild mitkommt;
/// eigene anlegen und wieder entfernen. Bearbeitet werden Kopien — <c>null</c> heisst abgebrochen.
/// </summary>
public static class Bildsprachenfenster
{
    /// <summary>
    /// All edits go to the objects returned by Kopie, so the caller's list is only replaced when
    /// the returned list is used.
    /// </summary>
    public static List<Bildsprache>? Bearbeiten(Window besitzer, IReadOnlyList<Bildsprache> sprachen)
    {
        var liste = sprachen.Select(s => s.Kopie()).ToList();
        // FindResource throws if the owner window cannot resolve the key, so the owner must carry
        // these brushes and styles.
        var leise = (Brush)besitzer.FindResource("MutedBrush");

        var auswahl = new ListBox { Width = 250, Margin = new Thickness(0, 0, 16, 0) };
        var name = new TextBox { Margin = new Thickness(0, 2, 0, 10) };
        var rezept = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 2, 0, 10),
            ToolTip = Sprache.T("Die Stilbeschreibung, die dem Bild mitgegeben wird — englisch wirkt meist am besten"),
        };
        var figur = new CheckBox
        {
            Content = Sprache.T("Figur aus dem Vorlagebild übernehmen"), Foreground = (Brush)besitzer.FindResource("TextBrush"),
            ToolTip = Sprache.T("Wie beim Comic-Panel: die Figur des Vorlagebilds kommt ins Bild"),
        };
        var kennung = new TextBlock { Foreground = leise, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
        var neu = new Button { Content = Sprache.T("+ Neu"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 8, 0) };
        var weg = new Button { Content = Sprache.T("Entfernen"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
        // The copy bound to the fields; null when nothing is selected, which disables the fields.
        Bildsprache? offen = null;
        // Set while Zeigen fills the fields, so the TextChanged handlers skip their write-back and
        // the list refresh.
        bool setzt = false;

        // A plain List raises no change notifications, so ItemsSource is cleared and set again to
        // show added or removed entries. The selection then fires SelectionChanged, which calls
        // Zeigen; on an empty list the selection stays null and the fields end up disabled.
        void Liste(Bildsprache? waehlen)
        {
            auswahl.ItemsSource = null;
            auswahl.ItemsSource = liste;
            auswahl.SelectedItem = waehlen ?? liste.FirstOrDefault();
        }

        // The fields write straight into the open copy; the list shows the new name at once.
        void Zeigen(Bildsprache? s)
        {
            offen = s;
            setzt = true;
            name.Text = s?.Name ?? string.Empty;
            rezept.Text = s?.Rezept ?? string.Empty;
            figur.IsChecked = s?.MitFigur == true;
            setzt = false;
            name.IsEnabled = rezept.IsEnabled = figur.IsEnabled = s is not null;
            // A built-in style comes back whenever the list is completed, so only own ones can go.
            weg.IsEnabled = s is not null && !Bildsprachen.IstEingebaut(s.Kennung);
            kennung.Text = s is null ? string.Empty
                : Sprache.T("Kennung: {0}", s.Kennung) + (Bildsprachen.IstEingebaut(s.Kennung) ? " · " + Sprache.T("mitgeliefert") : string.Empty);
        }

        auswahl.SelectionChanged += (_, _) => Zeigen(auswahl.SelectedItem as Bildsprache);
        name.TextChanged += (_, _) => { if (!setzt && offen is not null) { offen.Name = name.Text; auswahl.Items.Refresh(); } };
        rezept.TextChanged += (_, _) => { if (!setzt && offen is not null) offen.Rezept = rezept.Text; };
        // Click fires only on user input, not when Zeigen sets IsChecked, so this handler needs no
        // setzt guard.
        figur.Click += (_, _) => { if (offen is not null) offen.MitFigur = figur.IsChecked == true; };
        neu.Click += (_, _) =>
        {
            // A new style starts with the open style's recipe as a draft, or an empty one if
            // nothing is open; its key comes from FreieKennung over the current list.
            var s = new Bildsprache
            {
                Kennung = Bildsprachen.FreieKennung(liste),
                Name = Sprache.T("Eigene Bildsprache"),
                Rezept = offen?.Rezept ?? string.Empty,
            };
            liste.Add(s);
            Liste(s);
            // The placeholder name gets focus and is fully selected so typing replaces it.
            name.Focus();
            name.SelectAll();
        };
        weg.Click += (_, _) =>
        {
            // Removal is only enabled for own styles; afterwards Liste(null) selects the first
            // remaining entry.
            if (offen is null) return;
            liste.Remove(offen);
            Liste(null);
        };

        var rechts = new StackPanel { Width = 440 };
        rechts.Children.Add(new TextBlock { Text = Sprache.T("Name"), Style = (Style)besitzer.FindResource("Feldname") });
        rechts.Children.Add(name);
        rechts.Children.Add(new TextBlock { Text = Sprache.T("Rezept"), Style = (Style)besitzer.FindResource("Feldname") });
        rechts.Children.Add(rezept);
        rechts.Children.Add(figur);
        rechts.Children.Add(kennung);
        var links = new DockPanel();
        var leiste = new StackPanel { Orientation = Orientation.Horizontal };
        leiste.Children.Add(neu);
        leiste.Children.Add(weg);
        // The DockPanel fills its remaining space with its last child, so the button bar must be
        // added before the list to stay at the bottom.
        DockPanel.SetDock(leiste, Dock.Bottom);
        links.Children.Add(leiste);
        links.Children.Add(auswahl);

        var fehler = new TextBlock { Foreground = (Brush)besitzer.FindResource("WarnBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var (knoepfe, ok) = Dialogzeige.Knopfleiste(besitzer, Sprache.T("Übernehmen"), 100, new Thickness(0, 14, 0, 0));

        var mitte = new DockPanel { Height = 320 };
        DockPanel.SetDock(links, Dock.Left);
        mitte.Children.Add(links);
        mitte.Children.Add(rechts);
        var inhalt = new StackPanel { Margin = new Thickness(20) };
        inhalt.Children.Add(new TextBlock { Text = Sprache.T("Bildsprachen"), Style = (Style)besitzer.FindResource("Ueberschrift") });
        inhalt.Children.Add(new TextBlock
        {
            Text = Sprache.T("Wie die Titelbilder aussehen. Jeder Stil nennt seine Bildsprache; die Änderungen gelten für alle Stile, die sie nennen."),
            Foreground = leise, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), MaxWidth = 700, HorizontalAlignment = HorizontalAlignment.Left,
        });
        inhalt.Children.Add(mitte);
        inhalt.Children.Add(fehler);
        inhalt.Children.Add(knoepfe);

        var fenster = Dialogzeige.Rahmen(besitzer, Sprache.T("Bildsprachen"), inhalt);
        // An incomplete entry is selected so its fields show, the message appears, and the dialog
        // stays open; a name of only spaces counts as empty because of Trim.
        ok.Click += (_, _) =>
        {
            // Every style needs a name and a recipe, or the picture would be made from nothing.
            if (liste.FirstOrDefault(s => s.Name.Trim().Length == 0 || s.Rezept.Trim().Length == 0) is { } leer)
            {
                auswahl.SelectedItem = leer;
                fehler.Text = Sprache.T("Jede Bildsprache braucht einen Namen und ein Rezept.");
                return;
            }
            // Trimming happens only after the check passes, so the returned styles carry no outer
            // whitespace.
            foreach (var s in liste)
            {
                s.Name = s.Name.Trim();
                s.Rezept = s.Rezept.Trim();
            }
            fenster.DialogResult = true;
        };
        // Fills the list and selects the first entry before the dialog opens, so the fields start
        // loaded.
        Liste(null);
        // Only an explicit true counts; cancelling or closing the window returns null.
        return Dialogzeige.Zeigen(fenster) == true ? liste : null;
    }
}
