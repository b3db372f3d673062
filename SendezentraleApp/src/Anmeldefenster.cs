/*
 * Runs a browser sign-in with a device code: the service starts the sign-in, the dialog shows the
 * user code and its verification address, and a background task waits for the service to finish.
 * When that wait ends, the task closes the dialog on the UI thread, marking success only if a
 * login arrived. Once `Dialogzeige.Zeigen` returns, whether closed by hand or by the task, the
 * wait is cancelled and awaited. Then any stored error is rethrown, or the login (or null) is
 * returned.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Die Anmeldung im Browser (Geraetecode): der Code mit seiner Adresse, eine Taste zum Oeffnen,
/// eine „Code kopieren"- und eine „Abbrechen"-Taste — und das Fenster schliesst sich von selbst,
/// sobald der Zugang steht. Der Dienst pollt im Hintergrund; ist das Fenster zu, wird er abgebrochen.
/// </summary>
public static class Anmeldefenster
{
    /// <summary>
    /// Zeigt das Fenster und gibt bei Erfolg den Zugang zurueck, bei Abbruch <c>null</c>.
    /// </summary>
    public static async Task<string> AnmeldenAsync(Window besitzer, IGeraeteanmeldung dienst,
        string plattform, string recht)
    {
        // Runs before any window exists, so if starting fails the exception reaches the caller and
        // nothing is shown. `ConfigureAwait(true)` keeps the rest on the UI thread, which the WPF
        // objects below need.
        Geraetecode code = await dienst.AnmeldungStartenAsync().ConfigureAwait(true);

        Brush textpinsel = (Brush)besitzer.FindResource("TextBrush");
        Brush matteinsel = (Brush)besitzer.FindResource("MutedBrush");

        Window fenster = new()
        {
            Title = Sprache.T("Bei {0} anmelden", plattform), Owner = besitzer,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = (Brush)besitzer.FindResource("BgBrush")
        };

        TextBox codefeld = new()
        {
            Text = code.UserCode, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 30,
            FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 12),
            Padding = new Thickness(12, 8, 12, 8)
        };
        // This status line is also where the button handlers report clipboard and browser errors,
        // so a failure never closes the dialog.
        TextBlock stand = new() { Text = Sprache.T("Warte, bis der Code bei {0} bestätigt ist …", plattform), Foreground = matteinsel,
                                  FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };

        Button oeffnen = new() { Content = Sprache.T("{0} öffnen", plattform), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
        oeffnen.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(code.VerificationUri) { UseShellExecute = true }); }
            catch (Exception ex) { stand.Text = Sprache.T("Der Browser liess sich nicht öffnen: {0}", ex.Message); }
        };
        Button kopieren = new() { Content = "Code kopieren", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
        kopieren.Click += (_, _) =>
        {
            try { Clipboard.SetText(code.UserCode); stand.Text = "Code in der Zwischenablage."; }
            catch (Exception ex) { stand.Text = Sprache.T("Zwischenablage: {0}", ex.Message); }
        };
        // Has no click handler of its own; `IsCancel` ties it to the Escape key and the dialog's
        // cancel behaviour.
        Button abbrechen = new() { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(16, 8, 16, 8) };

        StackPanel knoepfe = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        knoepfe.Children.Add(oeffnen);
        knoepfe.Children.Add(kopieren);
        knoepfe.Children.Add(abbrechen);

        StackPanel rumpf = new() { Margin = new Thickness(20), MinWidth = 420 };
        rumpf.Children.Add(new TextBlock
        {
            Text = Sprache.T("1. „{0} öffnen“ — im Browser mit dem Streaming-Konto angemeldet sein.\n2. Dort diesen Code eintippen und der Sendezentrale das Recht „{1}“ geben.\n3. Zurück hierher — das Fenster schliesst sich von selbst.", plattform, Sprache.T(recht)),
            Foreground = textpinsel, TextWrapping = TextWrapping.Wrap, MaxWidth = 460
        });
        rumpf.Children.Add(codefeld);
        rumpf.Children.Add(new TextBlock
        {
            Text = code.VerificationUri, Foreground = matteinsel, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460, Margin = new Thickness(0, 0, 0, 8)
        });
        rumpf.Children.Add(stand);
        rumpf.Children.Add(knoepfe);
        fenster.Content = rumpf;

        using CancellationTokenSource abbruch = new();
        // Both are written by the background task and only read after `await lauf`, so the await
        // orders the writes before the reads.
        string login = null; Exception fehler = null;

        // Das Warten laeuft im Hintergrund; das Ergebnis schliesst das Fenster auf dem UI-Thread.
        Task lauf = Task.Run(async () =>
        {
            // Cancellation is swallowed so that a dialog closed by hand ends with `login` still
            // null rather than an exception. Any other failure is kept in `fehler` for the caller.
            try { login = await dienst.AnmeldungAbschliessenAsync(code, abbruch.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* per Hand geschlossen */ }
            catch (Exception ex) { fehler = ex; }
            // The window belongs to the UI thread, so closing it must go through its dispatcher.
            await fenster.Dispatcher.InvokeAsync(() =>
            {
                // Skipped if the user already closed the window. Otherwise a failed wait sets
                // false and a successful one true; either value closes the dialog.
                if (fenster.IsVisible) fenster.DialogResult = login is not null;
            });
        });
        // Selecting the code lets the user copy it with Ctrl+C right away.
        fenster.Loaded += (_, _) => { codefeld.Focus(); codefeld.SelectAll(); };
        Dialogzeige.Zeigen(fenster);

        // Ist das Warten schon fertig, tut der Abbruch nichts; sonst endet es hier ohne Zugang.
        abbruch.Cancel();
        await lauf.ConfigureAwait(true);
        // A service error wins over a null login, so the caller can tell a failure apart from a
        // cancel.
        if (fehler is not null) throw fehler;
        return login;
    }
}
