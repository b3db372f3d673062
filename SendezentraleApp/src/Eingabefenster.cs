using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Sendezentrale.App;

/// <summary>
/// Ein Eingabefeld mit Beschriftung und Hinweis, aus einem Menü heraus geöffnet: das Fenster
/// kommt erst, wenn das Menü zu ist. <c>null</c> heisst abgebrochen.
/// </summary>
public static class Eingabefenster
{
    /// <summary>
    /// Opens the prompt once the dispatcher is idle, so a context menu that started it has
    /// closed. The text comes back as typed (not trimmed); cancel or the close box give null.
    /// </summary>
    public static async Task<string?> FragenAsync(string beschriftung, string vorgabe, Window besitzer,
        string titel, string hinweis = "")
    {
        return await besitzer.Dispatcher.InvokeAsync(
            () => Fragen(beschriftung, vorgabe, besitzer, titel, hinweis), DispatcherPriority.Background);
    }

    private static string? Fragen(string beschriftung, string vorgabe, Window besitzer, string titel, string hinweis)
    {
        var feld = new TextBox { Text = vorgabe, MinWidth = 360, Margin = new Thickness(0, 4, 0, 8) };
        var inhalt = new StackPanel { Margin = new Thickness(18) };
        inhalt.Children.Add(new TextBlock { Text = beschriftung, Style = (Style)besitzer.FindResource("Feldname") });
        inhalt.Children.Add(feld);
        // The hint line is left out when there is nothing to say.
        if (hinweis.Trim().Length > 0)
        {
            inhalt.Children.Add(new TextBlock
            {
                Text = hinweis, TextWrapping = TextWrapping.Wrap, MaxWidth = 420,
                Style = (Style)besitzer.FindResource("Klein"), Margin = new Thickness(0, 0, 0, 12),
            });
        }
        return Abfragefenster.Zeigen(besitzer, titel, inhalt, feld, titel);
    }
}
