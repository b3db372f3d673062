/*
 * Builds a modal dialog in code where the user picks an element type from a list and ticks the
 * scenes it should go into, then returns that choice as a Wahl, or null. The list has one entry
 * per pair in Elementtypen.Alle, plus a template entry right after the "fremd" type whose tag
 * carries the template key after a colon. Scene checkboxes keep the scene identifier in their Tag.
 * "Anlegen" is enabled only while at least one box is ticked. On "Anlegen" the selected tag is
 * split into type and template.
 */
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Overlay;

namespace Sendezentrale.App;

/// <summary>Die Auswahl des neuen Elements: Art und die Szenen, in die es kommt.</summary>
public static class Elementwahlfenster
{
    /// <summary>
    /// Template key that follows "fremd:" in the list tag and comes back as Wahl.Vorlage when that
    /// entry is chosen.
    /// </summary>
    public const string VorlageLmuDash = "lmudash";

    /// <summary>
    /// Gibt Art, Szenenhäkchenzeile der Szene und die Vorlagenwahl bei fremden
    /// Seiten zurück; <c>null</c> ist „Abbrechen“. Kein Häkchen lässt „Anlegen“
    /// versperrt.
    /// </summary>
    public static Wahl? Fragen(Window besitzer, IReadOnlyList<Designszene> szenen)
    {
        ListBox liste = new()
        {
            Height = 280,
            Width = 260,
        };

        // Scenes whose Rolle is "bild" get no checkbox, so they can never be chosen. Every other
        // scene starts ticked, so "Anlegen" begins enabled whenever at least one such scene
        // exists.
        List<CheckBox> haken = szenen.Where(s => s.Rolle != "bild")
            .Select(s => new CheckBox
            {
                Content = s.Name,
                IsChecked = true,
                Tag = s.Kennung,
                Margin = new Thickness(0, 0, 0, 4),
            })
            .ToList();

        foreach ((string art, string name) in Elementtypen.Alle)
        {
            liste.Items.Add(new ListBoxItem { Content = name, Tag = art });
            // The template entry sits directly below the plain "fremd" entry. Its tag
            // "fremd:lmudash" later splits into the type "fremd" and the template "lmudash".
            if (art == "fremd")
            {
                liste.Items.Add(new ListBoxItem
                {
                    Content = Fremdoverlayvorlagen.LmuDash().Name,
                    Tag = $"fremd:{VorlageLmuDash}",
                    ToolTip = "Das Streamdash von SimDash (Le Mans Ultimate und iRacing) "
                              + "— die Adresse ist schon eingetragen",
                });
            }
        }
        // Preselecting the first entry means SelectedItem is only null on OK if the list is empty.
        liste.SelectedIndex = 0;
        liste.ToolTip = "Das Element kommt ganz nach vorn. Ziehen kannst du es danach auf der Bühne.";

        StackPanel kopf = new()
        {
            Margin = new Thickness(16, 0, 0, 0),
            MinWidth = 180,
        };
        TextBlock kopfText = new()
        {
            Text = "In Szenen",
            Margin = new Thickness(0, 0, 0, 6),
        };
        // TryFindResource leaves the default text style in place if the owner has no "Feldname"
        // style.
        if (besitzer.TryFindResource("Feldname") is Style feldname)
        {
            kopfText.Style = feldname;
        }
        kopf.Children.Add(kopfText);
        foreach (CheckBox h in haken)
        {
            kopf.Children.Add(h);
        }

        Button ok = new()
        {
            Content = "Anlegen",
            IsDefault = true,
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 0, 6, 0),
        };
        Button abbruch = new()
        {
            Content = "Abbrechen",
            IsCancel = true,
            Padding = new Thickness(14, 4, 14, 4),
        };
        void Pruefen(object o, RoutedEventArgs b)
        {
            ok.IsEnabled = haken.Any(h => h.IsChecked == true);
        }
        foreach (CheckBox h in haken)
        {
            h.Checked   += Pruefen;
            h.Unchecked += Pruefen;
        }
        // Called once directly to set the starting state; Pruefen ignores its arguments. If the
        // filter left no scenes, "Anlegen" stays disabled.
        Pruefen(null!, null!);

        StackPanel knoepfe = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        knoepfe.Children.Add(ok);
        knoepfe.Children.Add(abbruch);

        StackPanel zeile = new() { Orientation = Orientation.Horizontal };
        zeile.Children.Add(liste);
        zeile.Children.Add(kopf);

        StackPanel rumpf = new() { Margin = new Thickness(16) };
        rumpf.Children.Add(zeile);
        rumpf.Children.Add(knoepfe);

        Window fenster = new()
        {
            Title = "Neues Element",
            Owner = besitzer,
            Content = rumpf,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = besitzer.Background,
            Foreground = besitzer.Foreground,
        };

        // Set by the OK handler and read only after the dialog returns.
        Wahl? gewaehlt = null;
        ok.Click += (_, _) =>
        {
            string? tag = (liste.SelectedItem as ListBoxItem)?.Tag as string;
            if (tag is null)
            {
                return;
            }
            List<string> szenenKennungen = haken
                .Where(h => h.IsChecked == true)
                .Select(h => (string)h.Tag).ToList();
            if (szenenKennungen.Count == 0)
            {
                return;
            }
            // The limit of 2 keeps everything after the first colon together: "fremd:lmudash"
            // gives two parts, while a tag without a colon gives one part and Vorlage "".
            string[] teile = tag.Split([':'], 2);
            gewaehlt = new Wahl(teile[0], szenenKennungen,
                teile.Length > 1 ? teile[1] : "");
            // Reached only with a selected tag and at least one scene. The early returns above
            // leave the window open with nothing chosen.
            fenster.DialogResult = true;
        };
        liste.MouseDoubleClick += (_, _) =>
        {
            // A double-click runs the same OK logic by raising its Click event, but only while OK
            // is enabled, so it cannot skip the scene check.
            if (ok.IsEnabled)
            {
                ok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        };

        // gewaehlt holds what the OK handler set; any result other than true yields null.
        return Dialogzeige.Zeigen(fenster) == true ? gewaehlt : null;
    }

    /// <summary>Art, Szenenkennungen und die Vorlagenwahl bei fremden Overlays.</summary>
    public sealed record Wahl(string Typ, IReadOnlyList<string> Szenen,
        string Vorlage = "");
}
