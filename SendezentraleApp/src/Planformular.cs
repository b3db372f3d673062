/*
 * Builds modal WPF forms: a two-column grid of label and field rows, a warning line and a bottom
 * button bar, inside a window from Dialogzeige.Rahmen. Callers create an instance, add rows with
 * Zeile, Abschnitt and Breit in display order, then call Zeigen, which puts grid, hint and buttons
 * into the window and shows it. Static helpers create the field controls and parse or format Swiss
 * date, time and number text. Validation runs through the callback passed to Zeigen, so the window
 * only closes on valid input or cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Schlankes Formularfenster: Beschriftung, Feld, untere Knopfleiste.
/// </summary>
internal sealed class Planformular
{
    /// <summary>Deutschschweiz: Datum TT.MM.JJJJ, Zeit hh:mm.</summary>
    public static readonly System.Globalization.CultureInfo Schweiz =
        System.Globalization.CultureInfo.GetCultureInfo("de-CH");

    /// <summary>
    /// Kept for resource lookups in Abschnitt and Zeigen; the brushes below must also exist in the
    /// owner's resource scope, since FindResource throws for a missing key.
    /// </summary>
    private readonly Window _besitzer;

    public Window Fenster { get; }
    public Grid Raster { get; }
    public TextBlock Hinweis { get; }
    public Brush Leise { get; }
    public Brush Text { get; }
    public Brush Akzent { get; }

    public Planformular(Window besitzer, string titel, double breite = 600)
    {
        _besitzer = besitzer;
        Leise = (Brush)besitzer.FindResource("MutedBrush");
        Text = (Brush)besitzer.FindResource("TextBrush");
        Akzent = (Brush)besitzer.FindResource("AccentBrush");
        // Column 0 sizes to the widest label; column 1 takes the remaining width for the fields.
        Raster = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        Raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Hinweis = new TextBlock
        {
            Foreground = (Brush)besitzer.FindResource("WarnBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        Knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        // breite becomes the minimum width of the whole content, 600 by default.
        Inhalt = new StackPanel { Margin = new Thickness(16), MinWidth = breite };
        // The window stays empty until Zeigen assigns Inhalt as its content.
        Fenster = Dialogzeige.Rahmen(besitzer, titel, null);
        // Ein zu großes Formular sprengt sonst den Monitor und verbirgt die
        // Knopfreihe unten.
        Fenster.MaxHeight = SystemParameters.WorkArea.Height - 40;
    }

    /// <summary>Beschriftung links, Feld rechts, je Zeile.</summary>
    public void Zeile(string beschriftung, UIElement feld, string? tooltip = null)
    {
        // The next row index is the current row count, so each call appends one row at the bottom;
        // after two Zeile calls and one Abschnitt the next row is 3.
        var row = Raster.RowDefinitions.Count;
        Raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rand = new Thickness(0, 4, 0, 4);
        var blick = new TextBlock
        {
            Text = beschriftung,
            Foreground = Leise,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 12, 4)
        };
        if (tooltip != null)
        {
            blick.ToolTip = tooltip;
            // A tooltip already set on the field, for example through Haken, is kept.
            if (feld is FrameworkElement fe && fe.ToolTip == null)
                fe.ToolTip = tooltip;   // am Feld darunter auch auffindbar
        }
        Grid.SetRow(blick, row);
        Raster.Children.Add(blick);
        // Left and right margins of the field are kept; top and bottom are set to 4 to line up
        // with the label.
        if (feld is FrameworkElement f)
            f.Margin = new Thickness(f.Margin.Left, rand.Top, f.Margin.Right, rand.Bottom);
        Grid.SetRow(feld, row);
        Grid.SetColumn(feld, 1);
        Raster.Children.Add(feld);
    }

    /// <summary>Abschnittstitel über mehrere Zeilen.</summary>
    public void Abschnitt(string titel)
    {
        var row = Raster.RowDefinitions.Count;
        Raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var block = new TextBlock
        {
            Text = Sprache.T(titel).ToUpper(Schweiz),
            Style = (Style)_besitzer.FindResource("TileLabel"),
            Margin = new Thickness(0, 12, 0, 2)
        };
        Grid.SetRow(block, row);
        // Spans both columns, so the title is not squeezed into the label column.
        Grid.SetColumnSpan(block, 2);
        Raster.Children.Add(block);
    }

    /// <summary>Voll breite Zeile – Hinweise unter einem Abschnittstitel.</summary>
    public void Breit(UIElement element)
    {
        var row = Raster.RowDefinitions.Count;
        Raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(element, row);
        Grid.SetColumnSpan(element, 2);
        Raster.Children.Add(element);
    }

    // ---- Feldarten ----

    public static TextBox Feld(string wert, double breite = double.NaN) =>
        new()
        {
            Text = wert ?? string.Empty,
            Width = breite,
            MinWidth = double.IsNaN(breite) ? 320 : 0
        };

    /// <summary>Mehrzeiliges Textfeld.</summary>
    public static TextBox Mehrzeilig(string wert, double hoehe = 70) =>
        new()
        {
            Text = wert ?? string.Empty,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = hoehe,
            MinWidth = 420,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };

    /// <summary>Anzeigetext je Liste übersetzen, den gespeicherten Wert behalten.</summary>
    public static ComboBox Auswahl(IEnumerable<(string Wert, string Anzeige)> werte, string gewaehlt, double breite = 220)
    {
        // The stored value stays untranslated; only the display text goes through Sprache.T.
        var liste = werte.Select(w => new Auswahlpunkt(w.Wert, Sprache.T(w.Anzeige))).ToList();
        // If gewaehlt matches no value, the first entry is selected instead; with an empty list
        // the selection stays null.
        var box = new ComboBox
        {
            ItemsSource = liste,
            ItemTemplate = Feldvorlagen.Text(nameof(Auswahlpunkt.Anzeige)),
            SelectedValuePath = nameof(Auswahlpunkt.Wert),
            Width = breite,
            SelectedValue = liste.Any(l => l.Wert == gewaehlt)
                ? gewaehlt
                : liste.FirstOrDefault()?.Wert
        };
        return box;
    }

    /// <summary>
    /// Reads the stored value, not the display text; no selection yields an empty string.
    /// </summary>
    public static string Wert(ComboBox box) => box.SelectedValue as string ?? string.Empty;

    /// <summary>Editierbare Auswahl aus bekannten Werten (z. B. laufende Programme).</summary>
    public static ComboBox Frei(IEnumerable<string> vorschlaege, string text, double breite = 320) =>
        new()
        {
            IsEditable = true,
            ItemsSource = vorschlaege.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList(),
            Text = text ?? string.Empty,
            Width = breite
        };

    public static CheckBox Haken(string text, bool wert, string? tooltip = null) =>
        new() { Content = text, IsChecked = wert, ToolTip = tooltip, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Mehrere Knöpfe/Felder nebeneinander, mit kleinem Abstand.</summary>
    public StackPanel Reihe(params UIElement[] elemente)
    {
        // From the second element on, a left gap of 8 is added, but only to elements without their
        // own margin.
        var reihe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        for (var i = 0; i < elemente.Length; i++)
        {
            if (elemente[i] is FrameworkElement f && i > 0)
            {
                // A CheckBox may get a margin from its style, so for it only a locally unset
                // margin counts as no margin; e.g. Reihe(knopf, haken) gives the checkbox Margin
                // 8,0,0,0 unless one was set in code.
                if (f.Margin == default || (f is CheckBox && f.ReadLocalValue(FrameworkElement.MarginProperty) == DependencyProperty.UnsetValue))
                    f.Margin = new Thickness(8, 0, 0, 0);
            }
            reihe.Children.Add(elemente[i]);
        }
        return reihe;
    }

    /// <summary>
    /// Muted side text, indented by 6 from the element to its left.
    /// </summary>
    public TextBlock Leisetext(string text) =>
        new()
        {
            Text = text,
            Foreground = Leise,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };

    /// <summary>
    /// Filled by Zeigen: scrollable grid, then Hinweis, then Knoepfe.
    /// </summary>
    public StackPanel Inhalt { get; }

    /// <summary>
    /// Zeigen adds the confirm and cancel buttons here.
    /// </summary>
    public StackPanel Knoepfe { get; }

    /// <summary>Wochentage als Auswahlliste (Wert 0 = Sonntag bis 6 = Samstag).</summary>
    public static IEnumerable<(string Wert, string Anzeige)> Wochentage() =>
        new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        }.Select(d => (((int)d).ToString(System.Globalization.CultureInfo.InvariantCulture),
            (Sprache.IstEnglisch ? System.Globalization.CultureInfo.GetCultureInfo("en-US") : Schweiz).DateTimeFormat.GetDayName(d)));

    /// <summary>Wert einer Wochentag-Auswahl als DayOfWeek.</summary>
    public static DayOfWeek Wochentag(ComboBox box) =>
        int.TryParse(Wert(box), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var w)
            ? (DayOfWeek)w
            : DayOfWeek.Monday;

    /// <summary>Datum TT.MM.JJJJ bzw. T.M.JJ, zwei- und einstellige Teile.</summary>
    public static bool Datum(string text, out System.DateTime tag) =>
        System.DateTime.TryParseExact((text ?? string.Empty).Trim(),
            new[] { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy" },
            Schweiz, System.Globalization.DateTimeStyles.None, out tag);

    /// <summary>Zeit 24-Stunden hh:mm (h.mm oder h:mm erkannt).</summary>
    public static bool Zeit(string text, out System.TimeSpan zeit) =>
        System.TimeSpan.TryParseExact((text ?? string.Empty).Trim(),
            new[] { @"h\:mm", @"hh\:mm", @"h\.mm", @"hh\.mm" },
            Schweiz, out zeit) && zeit < System.TimeSpan.FromDays(1);

    /// <summary>Ganze Zahl innerhalb der Grenzen.</summary>
    public static bool Zahl(string text, out int zahl, int min = 0, int max = int.MaxValue) =>
        int.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, Schweiz, out zahl) && zahl >= min && zahl <= max;

    /// <summary>
    /// Same layout as the first pattern Datum accepts, so formatted text parses back.
    /// </summary>
    public static string DatumText(System.DateTime d) => d.ToString("dd.MM.yyyy", Schweiz);
    /// <summary>
    /// HH is 24-hour, matching the hh:mm pattern Zeit accepts.
    /// </summary>
    public static string ZeitText(System.DateTime d) => d.ToString("HH:mm", Schweiz);

    /// <summary>Knopfleiste unten rechts, Enter übernimmt, Esc bricht ab.</summary>
    public bool Zeigen(System.Func<string?> pruefen, string ok = "Übernehmen", UIElement? zuerst = null)
    {
        // IsDefault lets Enter trigger this button and thus the validation.
        var ja = new Button { Content = ok, IsDefault = true, Padding = new Thickness(16, 8, 16, 8), Style = (Style)_besitzer.FindResource("Hauptknopf") };
        // IsCancel makes Esc close the dialog without running pruefen.
        var nein = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0) };
        ja.Click += (_, _) =>
        {
            // pruefen returns null for valid input or an error message; it runs again on every
            // click.
            var fehler = pruefen();
            if (fehler != null)
            {
                // The message stays visible and the window stays open so the user can correct the
                // input.
                Hinweis.Text = fehler;
                return;
            }
            // Setting DialogResult on a modal window closes it.
            Fenster.DialogResult = true;
        };
        Knoepfe.Children.Add(ja);
        Knoepfe.Children.Add(nein);
        // Die Reihen werden zum Gitter, die Hinweise und Knöpfe unten angehängt.
        Inhalt.Children.Add(new ScrollViewer
        {
            Content = Raster,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height - 180,
        });
        // Added after the grid, so error text appears just above the buttons.
        Inhalt.Children.Add(Hinweis);
        Inhalt.Children.Add(Knoepfe);
        Fenster.Content = Inhalt;
        // Only a Control can receive focus here; other elements passed as zuerst are ignored.
        if (zuerst is System.Windows.Controls.Control c)
        {
            // Focus is set on Loaded because the element only becomes focusable once the window is
            // shown.
            Fenster.Loaded += (_, _) =>
            {
                c.Focus();
                // Selecting the prefilled text lets typing replace it directly.
                if (c is TextBox t)
                    t.SelectAll();
            };
        }
        // Returns true only for a confirmed dialog; false or null from Dialogzeige.Zeigen both
        // give false.
        return Dialogzeige.Zeigen(Fenster) == true;
    }

    /// <summary>
    /// Item type for Auswahl: Wert is what gets stored, Anzeige what the list shows.
    /// </summary>
    public sealed record Auswahlpunkt(string Wert, string Anzeige);
}
