using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Das Zeichen neben einem Kennwort- oder Schlüsselfeld: ob etwas hinterlegt ist. Das Feld selbst
/// zeigt nie, was gespeichert ist — das Zeichen sagt nur, dass es da ist.
/// </summary>
public sealed class Hinterlegtzeichen : TextBlock
{
    /// <summary>Die Farbe für «hinterlegt» und alles, was richtig eingestellt ist.</summary>
    public static Brush Gruen => (Brush)Application.Current.FindResource("OkBrush");

    public Hinterlegtzeichen(bool hinterlegt)
    {
        FontWeight = FontWeights.SemiBold;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(8, 0, 8, 0);
        Setzen(hinterlegt);
    }

    /// <summary>Zeigt den Stand: «✓ hinterlegt» in Grün, sonst ein leiser Strich.</summary>
    public void Setzen(bool hinterlegt)
    {
        Text = hinterlegt ? Sprache.T("✓ hinterlegt") : "—";
        Foreground = hinterlegt ? Gruen : (Brush)Application.Current.FindResource("MutedBrush");
        ToolTip = hinterlegt ? null : Sprache.T("Nichts hinterlegt");
    }
}
