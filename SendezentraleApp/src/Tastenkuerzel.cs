/*
 * Converts between shortcut text made of '+'-separated parts and a pair of modifier flags and key.
 * Every part but the last must name a modifier from Zusatz, and KeyConverter reads the last part
 * as the main key.
 */
using System.Windows.Input;

namespace Sendezentrale.App;

/// <summary>
/// Tastenkuerzel als Text (<c>Strg+F13</c>, <c>Umschalt+Alt+A</c>):
/// Zusatztasten vor einer Haupttaste, die Haupttaste auch alleine.
/// </summary>
internal static class Tastenkuerzel
{
    /// <summary>
    /// Text writes the modifier names in this order, whatever order the flags were given in.
    /// </summary>
    private static readonly (ModifierKeys Taste, string Name)[] Zusatz =
    [
        (ModifierKeys.Control, "Strg"), (ModifierKeys.Alt, "Alt"),
        (ModifierKeys.Shift, "Umschalt"), (ModifierKeys.Windows, "Win")
    ];

    /// <summary>Der Text zu Tasten — leer wenn nicht vergebbar.</summary>
    public static string Text(ModifierKeys zusatz, Key taste)
    {
        // A modifier key cannot be the main key on its own, so it gives an empty text.
        if (taste is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
            or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin
            or Key.RWin)
        {
            return string.Empty;
        }
        // For example, Control|Shift with F13 gives "Strg+Umschalt+F13".
        List<string> teile =
            [.. Zusatz.Where(z => zusatz.HasFlag(z.Taste)).Select(z => z.Name)];
        teile.Add(new KeyConverter().ConvertToInvariantString(taste) ?? taste.ToString());
        return string.Join("+", teile);
    }

    public static (ModifierKeys Zusatz, Key Taste)? Lesen(string? text)
    {
        // Parts are trimmed and empty ones dropped, so " Umschalt + Alt + A " gives Shift|Alt and
        // Key.A, while a null or empty text gives null.
        var bestandteile = (text ?? string.Empty).Split(
            '+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (bestandteile.Length == 0)
        {
            return null;
        }
        var zusatz = ModifierKeys.None;
        foreach (var name in bestandteile[..^1])
        {
            var treffer = Zusatz.FirstOrDefault(
                z => string.Equals(z.Name, name, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a tuple array returns a default tuple whose Name is null, which
            // marks an unknown modifier name.
            if (treffer.Name is null)
            {
                return null;
            }
            zusatz |= treffer.Taste;
        }
        try
        {
            // Key.None and texts that KeyConverter rejects give null instead of an exception.
            return new KeyConverter().ConvertFromInvariantString(
                       bestandteile[^1]) is Key taste and not Key.None
                ? (zusatz, taste)
                : null;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException
            or FormatException)
        {
            return null;
        }
    }
}
