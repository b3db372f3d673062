/*
 * Implements a date entry control (a text box plus a popup month calendar) and a factory for an
 * editable quarter-hour time combo box. The text box is the only store of the date: Datum parses
 * it through Planformular and writes it back in Planformular's format. Zeichnen rebuilds the 42
 * day cells from _monat, the current date and _mindestens whenever the popup opens, the month
 * changes or the minimum changes while it is open. Picking a day writes Datum, closes the popup
 * and raises Geaendert; _zuletztZu keeps the calendar button from reopening the popup that its own
 * click just closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
}

/// <summary>
/// Text box and calendar button share one grid cell; the button is right-aligned and 30 wide,
/// matching the text box's right padding, so typed text never runs under it.
/// </summary>
public sealed class Datumswahl : Grid
{
    private readonly TextBox _feld;

    private readonly Popup _blatt;

    private readonly TextBlock _monatstitel = new TextBlock
    {
        FontWeight = FontWeights.SemiBold,
        FontSize = 14.0,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Six rows of seven are always enough: a month starting on Sunday needs 6 leading days plus up
    /// to 31 days, i.e. 37 cells.
    /// </summary>
    private readonly UniformGrid _tage = new UniformGrid { Columns = 7, Rows = 6 };

    private readonly UniformGrid _kopf = new UniformGrid { Columns = 7, Margin = new Thickness(0.0, 8.0, 0.0, 2.0) };

    /// <summary>
    /// First day of the month currently drawn; set by Aufklappen and Kalenderblatt, moved by
    /// Blaettern.
    /// </summary>
    private DateTime _monat;

    private DateTime _zuletztZu;

    /// <summary>
    /// Date-only lower bound; days before it are drawn locked and cannot be clicked.
    /// </summary>
    private DateTime? _mindestens;

    public string Text
    {
        get
        {
            return _feld.Text;
        }
        set
        {
            _feld.Text = value ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns null whenever the text does not parse. The setter raises Geaendert on every
    /// assignment, even if the text ends up unchanged.
    /// </summary>
    public DateTime? Datum
    {
        get
        {
            if (!Planformular.Datum(_feld.Text, out DateTime ergebnis))
            {
                return null;
            }
            return ergebnis.Date;
        }
        set
        {
            _feld.Text = ((!value.HasValue) ? string.Empty : Planformular.DatumText(value.Value));
            this.Geaendert?.Invoke(this, EventArgs.Empty);
        }
    }

    public DateTime? Mindestens
    {
        get
        {
            return _mindestens;
        }
        set
        {
            // The time part is dropped so the comparison with day cells, which are midnight
            // values, works; a closed popup is redrawn on its next opening anyway.
            _mindestens = value?.Date;
            if (_blatt.IsOpen)
            {
                Zeichnen();
            }
        }
    }

    public event EventHandler? Geaendert;

    public Datumswahl(DateTime datum, double breite = 128.0)
    {
        Width = breite;
        _feld = new TextBox
        {
            Text = Planformular.DatumText(datum),
            Padding = new Thickness(8.0, 6.0, 30.0, 6.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _feld.LostKeyboardFocus += (_, _) => Normieren();
        _feld.PreviewKeyDown += (_, e) =>
        {
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
            // hence the check on SystemKey for Alt+Down.
            if (e.Key == Key.F4 || (e.SystemKey == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                Aufklappen();
                e.Handled = true;
            }
        };
        Children.Add(_feld);

        TextBlock symbol = new TextBlock
        {
            Text = "\uE787",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13.0,
            Foreground = Pinsel("MutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Border schalter = new Border
        {
            Background = Brushes.Transparent,
            Width = 30.0,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
            ToolTip = "Kalender",
            Child = symbol
        };
        schalter.MouseEnter += (_, _) => symbol.Foreground = Pinsel("AccentBrush");
        schalter.MouseLeave += (_, _) => symbol.Foreground = Pinsel("MutedBrush");
        schalter.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Because StaysOpen is false, pressing on this button while the popup is open closes
            // it before the button-up arrives. A close less than 250 ms ago is therefore treated
            // as that same click, so the popup stays shut instead of reopening.
            if (_blatt.IsOpen || (DateTime.Now - _zuletztZu).TotalMilliseconds < 250.0)
            {
                _blatt.IsOpen = false;
                return;
            }
            Aufklappen();
        };
        Children.Add(schalter);

        Button zurueck = Pfeil("\uE76B", -1, "Monat zurück");
        Button vor = Pfeil("\uE76C", 1, "Monat vor");
        Grid kopfzeile = new Grid();
        kopfzeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kopfzeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        kopfzeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kopfzeile.Children.Add(zurueck);
        Grid.SetColumn(_monatstitel, 1);
        kopfzeile.Children.Add(_monatstitel);
        Grid.SetColumn(vor, 2);
        kopfzeile.Children.Add(vor);
        _monatstitel.Foreground = Pinsel("TextBrush");

        // The weekday header is built once here, Monday first, so a later language switch only
        // affects the month title and not these labels.
        CultureInfo kultur = Kultur;
        foreach (DayOfWeek wochentag in new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        })
        {
            // Trailing dots are trimmed and the name is cut to two characters, so an abbreviation
            // such as "Mon" becomes "Mo".
            string kurz = kultur.DateTimeFormat.GetAbbreviatedDayName(wochentag).TrimEnd('.');
            _kopf.Children.Add(new TextBlock
            {
                Text = kurz.Length > 2 ? kurz.Substring(0, 2) : kurz,
                Foreground = Pinsel("MutedBrush"),
                FontSize = 11.0,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        Button heute = new Button
        {
            Content = "Heute",
            Padding = new Thickness(10.0, 3.0, 10.0, 3.0),
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        heute.Click += (_, _) => Waehlen(DateTime.Today);

        StackPanel inhalt = new StackPanel { Width = 252.0 };
        inhalt.Children.Add(kopfzeile);
        inhalt.Children.Add(_kopf);
        inhalt.Children.Add(_tage);
        inhalt.Children.Add(heute);

        Border blatt = new Border
        {
            Background = Pinsel("TileBrush"),
            BorderBrush = Pinsel("LineBrush"),
            BorderThickness = new Thickness(1.0),
            CornerRadius = (CornerRadius)Application.Current.FindResource("TileCorner"),
            Padding = new Thickness(10.0),
            Margin = new Thickness(0.0, 4.0, 10.0, 10.0),
            Effect = new DropShadowEffect { BlurRadius = 14.0, ShadowDepth = 2.0, Opacity = 0.5, Color = Colors.Black },
            Child = inhalt
        };
        // A positive wheel delta (scrolling up) goes back one month; scrolling down goes forward.
        blatt.PreviewMouseWheel += (_, e) =>
        {
            Blaettern(e.Delta > 0 ? -1 : 1);
            e.Handled = true;
        };

        _blatt = new Popup
        {
            Child = blatt,
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade
        };
        // Closing time feeds the 250 ms check in the button's click handler.
        _blatt.Closed += (_, _) => _zuletztZu = DateTime.Now;
        _blatt.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _blatt.IsOpen = false;
                _feld.Focus();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Read on each draw, so the month title follows the current language setting.
    /// </summary>
    private static CultureInfo Kultur
    {
        get
        {
            if (!Sprache.IstEnglisch)
            {
                return Planformular.Schweiz;
            }
            return CultureInfo.GetCultureInfo("en-US");
        }
    }

    private static Brush Pinsel(string schluessel)
    {
        return (Brush)Application.Current.FindResource(schluessel);
    }

    private Button Pfeil(string glyphe, int richtung, string tipp)
    {
        Button knopf = new Button
        {
            Content = new TextBlock { Text = glyphe, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11.0 },
            Padding = new Thickness(9.0, 5.0, 9.0, 5.0),
            Margin = new Thickness(0.0),
            ToolTip = tipp
        };
        knopf.Click += (_, _) => Blaettern(richtung);
        return knopf;
    }

    private void Aufklappen()
    {
        // The calendar opens on the month of the typed date, else of the minimum, else of today.
        DateTime basis = Datum ?? _mindestens ?? DateTime.Today;
        _monat = new DateTime(basis.Year, basis.Month, 1);
        Zeichnen();
        _blatt.IsOpen = true;
    }

    private void Blaettern(int monate)
    {
        _monat = _monat.AddMonths(monate);
        Zeichnen();
    }

    private void Waehlen(DateTime tag)
    {
        // Going through the Datum setter formats the text and raises Geaendert; the caret is then
        // placed at the end of the new text.
        Datum = tag;
        _blatt.IsOpen = false;
        _feld.Focus();
        _feld.CaretIndex = _feld.Text.Length;
    }

    /// <summary>
    /// Does nothing while the popup is open or when the text does not parse, so invalid input is
    /// left as typed and raises no event. Otherwise the text is rewritten in canonical form only if
    /// it differs, and Geaendert is raised.
    /// </summary>
    private void Normieren()
    {
        if (_blatt.IsOpen || !Planformular.Datum(_feld.Text, out DateTime datum))
        {
            return;
        }
        string text = Planformular.DatumText(datum);
        if (text != _feld.Text)
        {
            _feld.Text = text;
        }
        this.Geaendert?.Invoke(this, EventArgs.Empty);
    }

    private void Zeichnen()
    {
        CultureInfo kultur = Kultur;
        _monatstitel.Text = _monat.ToString("MMMM yyyy", kultur);
        _tage.Children.Clear();
        DateTime? gewaehlt = Datum;
        // DayOfWeek counts Sunday as 0; (d + 6) % 7 makes Monday 0 and Sunday 6. For a month
        // starting on Wednesday (3), (3 + 6) % 7 = 2, so the grid starts two days earlier, on
        // Monday.
        DateTime start = _monat.AddDays(-(((int)_monat.DayOfWeek + 6) % 7));
        for (int n = 0; n < 42; n++)
        {
            DateTime tag = start.AddDays(n);
            // A null date compares unequal, so no cell is selected; Datum returns midnight values,
            // so equality with the cell's date holds.
            bool istGewaehlt = gewaehlt == tag;
            bool gesperrt = _mindestens.HasValue && tag < _mindestens.Value;
            TextBlock zahl = new TextBlock
            {
                Text = tag.Day.ToString(CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = istGewaehlt ? FontWeights.Bold : FontWeights.Normal,
                Foreground = istGewaehlt
                    ? Pinsel("AccentInkBrush")
                    : gesperrt
                        ? new SolidColorBrush(Color.FromRgb(58, 71, 86))
                        : tag.Month != _monat.Month ? Pinsel("MutedBrush") : Pinsel("TextBrush")
            };
            Border zelle = new Border
            {
                Height = 30.0,
                Margin = new Thickness(1.0),
                CornerRadius = (CornerRadius)Application.Current.FindResource("SmallCorner"),
                Background = istGewaehlt ? Pinsel("AccentBrush") : Brushes.Transparent,
                BorderBrush = tag == DateTime.Today && !istGewaehlt ? Pinsel("AccentBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(1.0),
                Child = zahl
            };
            // Locked days get no hand cursor and no click handler, so they cannot be chosen.
            if (!gesperrt)
            {
                zelle.Cursor = Cursors.Hand;
                // The selected cell keeps its accent fill, so it gets no hover effect.
                if (!istGewaehlt)
                {
                    zelle.MouseEnter += (_, _) => zelle.Background = Pinsel("RaisedBrush");
                    zelle.MouseLeave += (_, _) => zelle.Background = Brushes.Transparent;
                }
                zelle.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    Waehlen(tag);
                };
            }
            _tage.Children.Add(zelle);
        }
    }

    /// <summary>
    /// Draws the current month and detaches the calendar content from the popup, because a WPF
    /// element can have only one parent, so the caller can place it elsewhere. The popup has no
    /// child afterwards.
    /// </summary>
    public FrameworkElement Kalenderblatt()
    {
        DateTime basis = Datum ?? _mindestens ?? DateTime.Today;
        _monat = new DateTime(basis.Year, basis.Month, 1);
        Zeichnen();
        FrameworkElement inhalt = (FrameworkElement)_blatt.Child;
        _blatt.Child = null;
        return inhalt;
    }
}

public static class Zeitwahl
{
    /// <summary>
    /// 96 entries from 00:00 to 23:45 in 15-minute steps.
    /// </summary>
    private static readonly IReadOnlyList<string> Viertelstunden = Enumerable.Range(0, 96)
        .Select(i => TimeSpan.FromMinutes(i * 15).ToString("hh\\:mm", CultureInfo.InvariantCulture))
        .ToList();

    public static ComboBox Neu(string zeit, double breite = 92.0)
    {
        ComboBox box = new ComboBox
        {
            IsEditable = true,
            IsTextSearchEnabled = false,
            ItemsSource = Viertelstunden,
            Text = zeit ?? string.Empty,
            Width = breite
        };
        box.DropDownOpened += (_, _) =>
        {
            if (!Planformular.Zeit(box.Text, out TimeSpan wert))
            {
                return;
            }
            // Rounds down to a quarter hour, e.g. 10:20 gives 620 / 15 = 41.33, so index 41
            // (10:15). Larger values are clamped to the last entry.
            int i = Math.Min((int)(wert.TotalMinutes / 15.0), Viertelstunden.Count - 1);
            // Item containers exist only after the drop-down has laid out, so the scroll is
            // deferred to Loaded priority. Bringing the item eight places further down into view
            // first, and then the target, leaves following entries visible below the target.
            box.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                (box.ItemContainerGenerator.ContainerFromIndex(Math.Min(i + 8, Viertelstunden.Count - 1)) as FrameworkElement)?.BringIntoView();
                if (box.ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem eintrag)
                {
                    eintrag.BringIntoView();
                    // Marked as selected only when the trimmed text exactly matches the entry, so
                    // 10:20 scrolls to 10:15 but highlights nothing.
                    eintrag.IsSelected = Viertelstunden[i] == box.Text.Trim();
                }
            }));
        };
        box.LostKeyboardFocus += (_, _) =>
        {
            // LostKeyboardFocus also fires when focus moves to the box's own inner text field or
            // list; the IsKeyboardFocusWithin check makes sure focus really left before the text
            // is reformatted as hh:mm.
            if (!box.IsKeyboardFocusWithin && Planformular.Zeit(box.Text, out TimeSpan wert))
            {
                string text = wert.ToString("hh\\:mm", CultureInfo.InvariantCulture);
                if (text != box.Text)
                {
                    box.Text = text;
                }
            }
        };
        return box;
    }
}
