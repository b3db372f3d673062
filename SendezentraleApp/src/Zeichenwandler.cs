using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Sendezentrale.App;

/// <summary>
/// Wandelt einen Pfad-Text in eine Geometrie (Füllregel EvenOdd).
/// Leerer oder ungültiger Text ergibt <c>null</c>.
/// </summary>
public sealed class Zeichenwandler : IValueConverter
{
    public object? Convert(object? wert, Type zieltyp, object? merkmal, CultureInfo kultur)
    {
        // Whitespace-only text counts as empty.
        if (wert is not string pfad || pfad.Trim().Length == 0)
            return null;
        try
        {
            // The "F0 " prefix selects the EvenOdd fill rule.
            return Geometry.Parse("F0 " + pfad);
        }
        catch (FormatException)
        {
            // Only parse errors become null; other exceptions propagate.
            return null;
        }
    }

    /// <summary>
    /// One-way conversion only.
    /// </summary>
    public object? ConvertBack(object? wert, Type zieltyp, object? merkmal, CultureInfo kultur) =>
        throw new NotSupportedException();
}
