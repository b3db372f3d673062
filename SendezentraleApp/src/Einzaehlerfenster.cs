/*
 * Displays a borderless, topmost, round countdown disc that shows one step of text at a time. The
 * constructor builds the disc and chooses between two modes. The default mode lets mouse clicks
 * pass through and never takes focus. The movable mode adds a "Hier bleiben" button, dragging and
 * Escape to close. Win32 extended window styles are applied once the window handle exists. Schritt
 * updates the text with a short pulse, and Ausblenden fades the window out and closes it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Media = System.Windows.Media;
using Interop = System.Windows.Interop;

namespace Sendezentrale.App;

/// <summary>Einzähler: eine runde Scheibe mit der laufenden Zahl bis
/// „AUF SENDUNG", randlos und immer im Vordergrund. Ohne Verschieben
/// lässt das Fenster Mausklicks durch.</summary>
public sealed class Einzaehlerfenster : Window
{
    /// <summary>
    /// Win32 values: the index of the extended-style word, plus the click-through, tool-window and
    /// no-activate extended styles.
    /// </summary>
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolwindow = 0x80;
    private const int WsExNoactivate = 0x08000000;

    private readonly Border _scheibe;
    private readonly TextBlock _zahl;
    /// <summary>
    /// Edge length of the disc in device-independent units. Font size, border thickness and the
    /// corner radius are all derived from it.
    /// </summary>
    private readonly double _kante;
    private readonly Media.Brush _akzent;
    private readonly bool _verschiebbar;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>Die Scheibe wurde verschoben; meldet die neue linke obere Ecke.</summary>
    public event Action<double, double>? LageGeaendert;
    /// <summary>„Hier bleiben" wurde geklickt.</summary>
    public event Action? Fertig;

    /// <summary>
    /// LageGeaendert and Fertig can only fire in movable mode, because only that mode wires the
    /// drag and the button.
    /// </summary>
    public Einzaehlerfenster(Einzaehler.Platz platz, bool verschiebbar = false)
    {
        _kante = platz.Kante;
        _verschiebbar = verschiebbar;
        _akzent = (Media.Brush)Application.Current.FindResource("AccentBrush");
        Title = "Sendezentrale — Einzähler";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Only the movable window takes focus when shown, which it needs to receive the Escape
        // key.
        ShowActivated = verschiebbar;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = platz.Links;
        Top = platz.Oben;
        Width = platz.Kante;
        Height = platz.Kante;

        _zahl = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Media.Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = _kante * 0.52,
            Effect = new Media.Effects.DropShadowEffect
            {
                Color = Media.Colors.Black,
                ShadowDepth = 0,
                BlurRadius = 12,
                Opacity = 0.85
            }
        };
        // A corner radius of half the edge turns the square border into a circle. Border thickness
        // is 3.5% of the edge but at least 4, so an edge of 200 gives 7 and an edge of 100 gives
        // 4.
        _scheibe = new Border
        {
            CornerRadius = new CornerRadius(_kante / 2),
            Background = new Media.SolidColorBrush(Media.Color.FromArgb(196, 11, 15, 20)),
            BorderBrush = _akzent,
            BorderThickness = new Thickness(Math.Max(4, _kante * 0.035)),
            Child = _zahl
        };
        if (_verschiebbar)
        {
            // The extra 46 units of height make room for the button under the disc.
            Height = platz.Kante + 46;
            var leiste = new StackPanel();
            leiste.Children.Add(_scheibe);
            var ok = new Button
            {
                Content = "Hier bleiben",
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(14, 5, 14, 5),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ok.Click += (_, _) => Fertig?.Invoke();
            leiste.Children.Add(ok);
            Content = leiste;
            KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Escape) return;
                e.Handled = true;
                try { Close(); } catch (InvalidOperationException) { }
            };
            _scheibe.MouseLeftButtonDown += (_, _) =>
            {
                // DragMove returns only after the mouse button is released, so the reported Left
                // and Top are the final position. The position is reported even when DragMove
                // throws.
                try { DragMove(); }
                catch (InvalidOperationException) { }
                LageGeaendert?.Invoke(Left, Top);
            };
            _scheibe.Cursor = System.Windows.Input.Cursors.SizeAll;
        }
        else
        {
            Content = _scheibe;
        }

        // The native handle exists only from SourceInitialized on, so the extended styles cannot
        // be set in the constructor itself.
        SourceInitialized += (_, _) => DurchklickenSetzen();
    }

    private void DurchklickenSetzen()
    {
        if (PresentationSource.FromVisual(this) is not Interop.HwndSource hwnd) return;
        // The tool-window style is added in both modes. Click-through and no-activate are added
        // only when the window is not movable, so the movable window can still be dragged and
        // clicked.
        int stil = GetWindowLong(hwnd.Handle, GwlExstyle) | WsExToolwindow;
        if (!_verschiebbar) stil |= WsExTransparent | WsExNoactivate;
        SetWindowLong(hwnd.Handle, GwlExstyle, stil);
    }

    public void Schritt(string text)
    {
        // Only the exact text "AUF SENDUNG" switches to the final look: small font, side margins
        // and the alert brush. With an edge of 200, the font is 26 instead of 104.
        bool aufSendung = text == "AUF SENDUNG";
        _zahl.Text = text;
        _zahl.FontSize = aufSendung ? _kante * 0.13 : _kante * 0.52;
        _zahl.Margin = aufSendung ? new Thickness(_kante * 0.13, 0, _kante * 0.13, 0) : default;
        _zahl.Foreground = aufSendung ? (Media.Brush)Application.Current.FindResource("AlertBrush") : Media.Brushes.White;
        _scheibe.BorderBrush = aufSendung ? (Media.Brush)Application.Current.FindResource("AlertBrush") : _akzent;
        // The final text gets no pulse. Every other step gets a fresh scale transform that shrinks
        // from 114% to 100% over 320 ms around the centre.
        if (aufSendung) return;
        var stoss = new Media.Animation.DoubleAnimation
        {
            From = 1.14,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new Media.Animation.CubicEase { EasingMode = Media.Animation.EasingMode.EaseOut }
        };
        var verlauf = new Media.ScaleTransform(1, 1);
        _zahl.RenderTransform = verlauf;
        _zahl.RenderTransformOrigin = new Point(0.5, 0.5);
        verlauf.BeginAnimation(Media.ScaleTransform.ScaleXProperty, stoss);
        verlauf.BeginAnimation(Media.ScaleTransform.ScaleYProperty, stoss);
    }

    public void Ausblenden()
    {
        // Fades the whole window from fully opaque to invisible over 450 ms, then closes it. The
        // catch absorbs a close on a window that is already closing.
        var aus = new Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(450));
        aus.Completed += (_, _) =>
        {
            try { Close(); } catch (InvalidOperationException) { }
        };
        BeginAnimation(OpacityProperty, aus);
    }
}
