using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Sendezentrale.App;

/// <summary>Vorlagen für Listeneinträge: eine Eigenschaft des Eintrags als Text.</summary>
public static class Feldvorlagen
{
    /// <summary>
    /// Ein TextBlock, gebunden an die genannte Eigenschaft des Eintrags — so zeigt eine Auswahl
    /// die Anzeige, während SelectedValuePath den gespeicherten Wert liefert.
    /// </summary>
    public static DataTemplate Text(string eigenschaft)
    {
        var block = new FrameworkElementFactory(typeof(TextBlock));
        block.SetBinding(TextBlock.TextProperty, new Binding(eigenschaft));
        var vorlage = new DataTemplate { VisualTree = block };
        // Frozen once built, so the same template may serve several lists.
        vorlage.Seal();
        return vorlage;
    }
}
