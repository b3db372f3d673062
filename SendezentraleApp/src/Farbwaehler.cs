using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Wählt eine Farbe als <c>#RRGGBB</c>: aus der Palette der Marken, mit Reglern für Rot, Grün und
/// Blau oder als Code. <c>null</c> heisst abgebrochen.
/// </summary>
public static class Farbwaehler
{
    /// <summary>
    /// <paramref name="live"/> hears every change while the dialog is open (to show it at once);
    /// the caller puts the old colour back itself when the answer is null.
    /// </summary>
    public static string? Waehlen(Window besitzer, string farbe, Action<string>? live = null)
    {
        var (r0, g0, b0) = Lesen(farbe) ?? (0x8B, 0x7C, 0xF6);
        byte r = r0, g = g0, b = b0;
        var text = (Brush)besitzer.FindResource("TextBrush");
        var leise = (Brush)besitzer.FindResource("MutedBrush");

        var vorschau = new Border
        {
            Width = 120, Height = 64, CornerRadius = new CornerRadius(6),
            BorderBrush = (Brush)besitzer.FindResource("LineBrush"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 16, 0),
        };
        var code = new TextBox { Width = 90, Margin = new Thickness(0, 8, 0, 0), ToolTip = Sprache.T("Farbe als Code, z. B. #8B7CF6") };
        var regler = new Slider[3];
        bool setzt = false;

        string Code() => $"#{r:X2}{g:X2}{b:X2}";

        // Every change goes through here: it updates preview, sliders and code together and tells
        // the caller. The flag keeps the controls from feeding back into each other.
        void Setzen(byte nr, byte ng, byte nb, bool ausCode = false, bool melden = true)
        {
            (r, g, b) = (nr, ng, nb);
            setzt = true;
            vorschau.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
            regler[0].Value = r; regler[1].Value = g; regler[2].Value = b;
            if (!ausCode) code.Text = Code();
            setzt = false;
            if (melden) live?.Invoke(Code());
        }

        var regelung = new StackPanel();
        var namen = new[] { "Rot", "Grün", "Blau" };
        for (int i = 0; i < 3; i++)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var beschriftung = new TextBlock { Text = Sprache.T(namen[i]), Width = 44, Foreground = leise, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(beschriftung, Dock.Left);
            zeile.Children.Add(beschriftung);
            var s = new Slider { Minimum = 0, Maximum = 255, Width = 240, IsSnapToTickEnabled = true, TickFrequency = 1 };
            s.ValueChanged += (_, _) =>
            {
                if (setzt) return;
                Setzen((byte)regler[0].Value, (byte)regler[1].Value, (byte)regler[2].Value);
            };
            regler[i] = s;
            zeile.Children.Add(s);
            regelung.Children.Add(zeile);
        }
        code.TextChanged += (_, _) =>
        {
            // A half-typed code changes nothing; a complete one takes over.
            if (setzt || Lesen(code.Text) is not { } f) return;
            Setzen(f.R, f.G, f.B, ausCode: true);
        };
        regelung.Children.Add(code);

        var oben = new StackPanel { Orientation = Orientation.Horizontal };
        oben.Children.Add(vorschau);
        oben.Children.Add(regelung);

        // The palette of the event marks — the same named colours the rest of the program offers.
        var palette = new UniformGrid { Columns = 7, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var (name, wert) in Ereignisart.Farben)
        {
            if (Lesen(wert) is not { } f) continue;
            var feld = new Border
            {
                Width = 30, Height = 22, Margin = new Thickness(2), CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.FromRgb(f.R, f.G, f.B)),
                BorderBrush = (Brush)besitzer.FindResource("LineBrush"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = Sprache.T(name) + " " + wert,
            };
            feld.MouseLeftButtonUp += (_, _) => Setzen(f.R, f.G, f.B);
            palette.Children.Add(feld);
        }

        var (knoepfe, ok) = Dialogzeige.Knopfleiste(besitzer, Sprache.T("Übernehmen"), 100, new Thickness(0, 16, 0, 0));

        var inhalt = new StackPanel { Margin = new Thickness(18) };
        inhalt.Children.Add(oben);
        inhalt.Children.Add(palette);
        inhalt.Children.Add(knoepfe);

        var fenster = Dialogzeige.Rahmen(besitzer, Sprache.T("Farbe wählen"), inhalt);
        fenster.Foreground = text;
        ok.Click += (_, _) => fenster.DialogResult = true;
        // The opening colour is only shown, not reported: nothing has changed yet.
        Setzen(r, g, b, melden: false);
        return Dialogzeige.Zeigen(fenster) == true ? Code() : null;
    }

    /// <summary>Ein Code <c>#RRGGBB</c> (das Zeichen # darf fehlen) als R/G/B; sonst null.</summary>
    private static (byte R, byte G, byte B)? Lesen(string? farbe)
    {
        var h = (farbe ?? string.Empty).Trim().TrimStart('#');
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n))
            return null;
        return ((byte)((n >> 16) & 0xFF), (byte)((n >> 8) & 0xFF), (byte)(n & 0xFF));
    }
}
