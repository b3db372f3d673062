/*
 * Builds a small borderless, transparent, topmost WPF window entirely in code, showing a
 * ten-segment level bar, OBS and Discord mute fields and a warning line. The owner calls Zeigen on
 * each tick with the level, the mute states and the warning text, and the window recolours its
 * controls from them. Lock and click-through settings can be changed from outside. The lock
 * controls dragging, and click-through is applied as Win32 extended window styles once the native
 * handle exists. Position changes and lock-button clicks are reported back through PlatzGeaendert
 * and GesperrtGeaendert.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Sendezentrale.Regie;

namespace Sendezentrale.App;

/// <summary>
/// Das winzige Schwebe-Fenster der Mikroanzeige: ein Pegelbalken, darunter die zwei Stumm-Felder
/// (OBS, Discord) und eine Warnzeile. Ständig über allem; per Ziehen wegräumen, am Schloss den Platz sperren.
/// «Klick durch» macht es auch für die Maus unsichtbar.
/// </summary>
public sealed class Mikroanzeigefenster : Window
{
    /// <summary>
    /// Win32 GWL_EXSTYLE index and the WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE
    /// bits that FensterstilSetzen combines.
    /// </summary>
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolwindow = 0x80;
    private const int WsExNoactivate = 0x08000000;

    /// <summary>
    /// Index 0 is the leftmost segment; Zeigen lights the first n of them.
    /// </summary>
    private readonly Border[] _segmente = new Border[10];
    private readonly Border _rahmen;
    private readonly TextBlock _mikro;
    private readonly Border _obsFeld;
    private readonly TextBlock _obsText;
    private readonly Border _discordFeld;
    private readonly TextBlock _discordText;
    private readonly TextBlock _warnung;
    private readonly Button _schloss;

    private bool _gesperrt;
    private bool _durchklicken;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public event Action<double, double>? PlatzGeaendert;
    public event Action<bool>? GesperrtGeaendert;

    /// <summary>
    /// deckkraft only sets the background brush opacity, clamped to 0.1–1. When mitDiscord is
    /// false, the Discord field is still built and updated by Zeigen but never added to the layout.
    /// </summary>
    public Mikroanzeigefenster(double links, double oben, double deckkraft, bool gesperrt, bool durchklicken, bool mitDiscord)
    {
        _gesperrt = gesperrt;
        _durchklicken = durchklicken;

        Title = "Sendezentrale — Mikro-Anzeige";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Together with WS_EX_NOACTIVATE, this keeps keyboard focus in whatever application the
        // user is working in when the window appears or is clicked.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // The window follows its content, so leaving out the Discord field makes it narrower.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = links;
        Top = oben;

        // Die Bausteine — der Pegelbalken aus 10 Segmenten.
        _mikro = new TextBlock { Text = "🎤", FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var balken = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < _segmente.Length; i++)
        {
            var segment = new Border { Width = 14, Height = 10, CornerRadius = new CornerRadius(2), Background = Aus, Margin = new Thickness(0, 0, 2, 0) };
            _segmente[i] = segment;
            balken.Children.Add(segment);
        }
        _schloss = new Button
        {
            Content = gesperrt ? "🔒" : "🔓",
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 10,
            MinWidth = 0,
            MinHeight = 0,
            Opacity = 0.6,
        };
        // Flips the lock and then reports the new state; only this button raises
        // GesperrtGeaendert, not GesperrtSetzen called from outside.
        _schloss.Click += (_, _) =>
        {
            GesperrtSetzen(!_gesperrt);
            GesperrtGeaendert?.Invoke(_gesperrt);
        };
        var oberseite = new StackPanel { Orientation = Orientation.Horizontal };
        oberseite.Children.Add(_mikro);
        oberseite.Children.Add(balken);
        oberseite.Children.Add(_schloss);

        (_obsFeld, _obsText) = Feld("OBS —");
        (_discordFeld, _discordText) = Feld("Discord —");
        var felder = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        felder.Children.Add(_obsFeld);
        if (mitDiscord) felder.Children.Add(_discordFeld);

        _warnung = new TextBlock { Foreground = Rot, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

        var inhalt = new StackPanel();
        inhalt.Children.Add(oberseite);
        inhalt.Children.Add(felder);
        inhalt.Children.Add(_warnung);

        _rahmen = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(20, 23, 28)) { Opacity = Math.Clamp(deckkraft, 0.1, 1) },
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            Padding = new Thickness(10, 8, 10, 8),
            Child = inhalt,
            Cursor = gesperrt ? Cursors.Arrow : Cursors.SizeAll,
            ToolTip = "Mikro-Anzeige — nur auf deinem Bildschirm. Ziehen verschiebt sie, das Schloss sperrt die Lage.",
        };
        _rahmen.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws InvalidOperationException when the left button is not pressed, which
            // the catch below absorbs.
            if (_gesperrt || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch (InvalidOperationException) { } // gegriffen ohne Maustaste — selten
        };
        Content = _rahmen;

        // The native handle only exists from SourceInitialized on; before that FensterstilSetzen
        // returns without changing anything.
        SourceInitialized += (_, _) => FensterstilSetzen();
        LocationChanged += (_, _) =>
        {
            // NaN coordinates are not passed on, so listeners only ever receive real positions.
            if (!double.IsNaN(Left) && !double.IsNaN(Top)) PlatzGeaendert?.Invoke(Left, Top);
        };
    }

    /// <summary>
    /// Returns both the border and its text block so FeldSetzen can recolour them together.
    /// </summary>
    private static (Border Rahmen, TextBlock Text) Feld(string text)
    {
        var textblock = new TextBlock { Text = text, FontSize = 12, Foreground = Grau };
        var rahmen = new Border
        {
            Child = textblock,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Grau,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 0),
        };
        return (rahmen, textblock);
    }

    public bool Gesperrt => _gesperrt;
    public bool Durchklicken => _durchklicken;

    public void GesperrtSetzen(bool an)
    {
        _gesperrt = an;
        _schloss.Content = an ? "🔒" : "🔓";
        _rahmen.Cursor = an ? Cursors.Arrow : Cursors.SizeAll;
    }

    public void DurchklickenSetzen(bool an)
    {
        _durchklicken = an;
        // Takes effect immediately if the handle exists, otherwise at SourceInitialized.
        FensterstilSetzen();
    }

    private void FensterstilSetzen()
    {
        if (PresentationSource.FromVisual(this) is not HwndSource quelle) return;
        // Other existing style bits are kept; no-activate and tool-window are added on every call,
        // and only the transparent bit is switched on or off.
        var stil = GetWindowLong(quelle.Handle, GwlExstyle) | WsExNoactivate | WsExToolwindow;
        stil = _durchklicken ? stil | WsExTransparent : stil & ~WsExTransparent;
        SetWindowLong(quelle.Handle, GwlExstyle, stil);
    }

    /// <summary>Der Tick der Anzeige: Pegel, Stumm-Felder und Warnung.</summary>
    public void Zeigen(double pegel, bool? obsStumm, bool? discordStumm, bool discordTaub, string warnung)
    {
        // For example, if Leuchtend returns 6, segments 0–5 get the colour Mikroanzeige.Farbe
        // gives for their index and 6–9 turn off. Any colour other than green or yellow is shown
        // as red.
        var leuchtend = Mikroanzeige.Leuchtend(pegel);
        for (var i = 0; i < _segmente.Length; i++)
        {
            _segmente[i].Background = i < leuchtend ? Mikroanzeige.Farbe(i) switch
            {
                Pegelfarbe.Gruen => Gruen,
                Pegelfarbe.Gelb => Gelb,
                _ => Rot,
            } : Aus;
        }
        // Bei Stumm wird der Pegelbalken gedimmt und das Mikro-Symbol durchgestrichen.
        _segmente[0].Parent.SetValue(OpacityProperty, obsStumm == true ? 0.45 : 1d);
        _mikro.Text = obsStumm == true ? "🔇" : "🎤";

        FeldSetzen(_obsFeld, _obsText, Mikroanzeige.Feld("OBS", obsStumm, false), obsStumm);
        // Deafened forces the Discord field into the red muted look whatever its mute state is;
        // the field text still comes from Mikroanzeige.Feld.
        FeldSetzen(_discordFeld, _discordText, Mikroanzeige.Feld("Discord", discordStumm, discordTaub), discordTaub ? true : discordStumm);

        _warnung.Text = warnung;
        // An empty warning hides the line and removes the red border; any non-empty text shows
        // both.
        _warnung.Visibility = warnung.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _rahmen.BorderBrush = warnung.Length > 0 ? Rot : Brushes.Transparent;
    }

    private static readonly Brush Gruen = new SolidColorBrush(Color.FromRgb(60, 207, 122));
    private static readonly Brush Gelb = new SolidColorBrush(Color.FromRgb(233, 195, 60));
    private static readonly Brush Rot = new SolidColorBrush(Color.FromRgb(229, 75, 60));
    private static readonly Brush Aus = new SolidColorBrush(Color.FromRgb(42, 47, 55));
    private static readonly Brush Grau = new SolidColorBrush(Color.FromRgb(138, 144, 154));

    /// <summary>Ein Stumm-Feld: offen grün umrandet, stumm rot gefüllt, unbekannt grau.</summary>
    private static void FeldSetzen(Border feld, TextBlock text, string inhalt, bool? stumm)
    {
        text.Text = inhalt;
        if (stumm is null)
        {
            feld.Background = Brushes.Transparent;
            feld.BorderBrush = Grau;
            text.Foreground = Grau;
            return;
        }
        if (stumm == true)
        {
            feld.Background = Rot;
            feld.BorderBrush = Rot;
            text.Foreground = Brushes.White;
        }
        else
        {
            feld.Background = Brushes.Transparent;
            feld.BorderBrush = Gruen;
            text.Foreground = Gruen;
        }
    }
}
