/*
 * Runs the guided setup of the mute display in its own dialog, with one numbered row for each step
 * of Kanalanleitung.StummSchritte. After a step whose Anhang asks for the Discord application id,
 * the client secret or the connect button, the dialog inserts the matching input row. Typed values
 * reach _einstellungen when a field loses focus, after pasting, before connecting and when the
 * window closes, and each real change is followed by the _sichern callback. The connect button
 * awaits _verbinden and shows its text beside the button. The status line in the footer, written
 * only through Melden, judges that text as success or warning.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using static Sendezentrale.App.Anleitungsbausteine;

namespace Sendezentrale.App;

/// <summary>
/// Geführte Einrichtung der Stumm-Anzeige im eigenen Fenster.
/// Die Schritte stehen in <see cref="Kanalanleitung"/>; die Discord-Felder
/// sitzen zwischen den Schritten, wo sie gebraucht werden.
/// </summary>
public sealed class Stummhilfe : Window
{
    private readonly Einstellungen _einstellungen;
    private readonly Action _sichern;
    private readonly Func<Task<string>> _verbinden;
    private readonly StackPanel _inhalt = new();
    private readonly TextBlock _standzeile = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// These fields stay null until the step that needs them is built; the Merken methods return
    /// early while they are null.
    /// </summary>
    private TextBox? _anwendung;
    private PasswordBox? _secret;
    private Hinterlegtzeichen? _secretStand;
    private TextBlock? _verbindenStand;
    /// <summary>
    /// Text shown beside the connect button before the first connect attempt.
    /// </summary>
    private readonly string _stand;

    public Stummhilfe(Einstellungen einstellungen, Action sichern,
        Func<Task<string>> verbinden, string stand)
    {
        _einstellungen = einstellungen;
        _sichern = sichern;
        _verbinden = verbinden;
        _stand = stand;
        Title = "Stumm-Anzeige verbinden";
        Width = 780;
        Height = 760;
        MinWidth = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Pinsel("BgBrush");
        Content = Geruest();
        // Saves the fields on closing as well, so text still in a focused field is not lost.
        Closing += (_, _) => FelderUebernehmen();
    }

    private DockPanel Geruest()
    {
        var wurzel = new DockPanel { Margin = new Thickness(24) };

        var titel = new TextBlock
        {
            Text = "Stumm-Anzeige verbinden",
            Style = Stil("Titel"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        DockPanel.SetDock(titel, Dock.Top);
        wurzel.Children.Add(titel);

        var kopf = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var schliessen = new Button
        {
            Content = "Schliessen",
            MinWidth = 120,
            IsCancel = true
        };
        schliessen.Click += (_, _) => Close();
        DockPanel.SetDock(schliessen, Dock.Right);
        kopf.Children.Add(schliessen);
        _standzeile.Style = Stil("Klein");
        _standzeile.VerticalAlignment = VerticalAlignment.Center;
        _standzeile.Margin = new Thickness(0, 0, 12, 0);
        kopf.Children.Add(_standzeile);
        DockPanel.SetDock(kopf, Dock.Bottom);
        wurzel.Children.Add(kopf);

        // Step labels start at 1 and follow the order of StummSchritte, and Nr relies on the same
        // numbering. Melden is passed in so step content can write to the status line.
        foreach (var (schritt, index) in Kanalanleitung.StummSchritte.Select((s, i) => (s, i)))
        {
            _inhalt.Children.Add(Schrittzeile($"{index + 1}",
                Schrittinhalt(schritt, Melden)));
            UIElement? anhang = schritt.Anhang switch
            {
                Schrittanhang.StummAnwendung => Anwendung(),
                Schrittanhang.StummSecret => SecretFeld(),
                Schrittanhang.StummVerbinden => Verbinden(),
                _ => null
            };
            if (anhang is not null)
            {
                _inhalt.Children.Add(anhang);
            }
        }

        // The title and footer are docked before this, so the scroll area, added last, fills the
        // space left over.
        wurzel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _inhalt
        });
        return wurzel;
    }

    /// <summary>
    /// Gives the 1-based number of the first step carrying the attachment, matching the labels, or
    /// 0 if no step carries it.
    /// </summary>
    private static int Nr(Schrittanhang anhang) =>
        Kanalanleitung.StummSchritte.ToList()
            .FindIndex(s => s.Anhang == anhang) + 1;

    /// <summary>
    /// Zeile aus Feldname, Feld, optional einem Zeichen rechts daneben
    /// (am Client-Secret die Anzeige «hinterlegt») und dem Knopf «Einfügen».
    /// </summary>
    private Border Feldzeile(string name, FrameworkElement feld, Action einfuegen,
        UIElement? rechts = null)
    {
        // The columns are a fixed 130 px label, a field taking the rest, an optional marker and a
        // paste button sized to its content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = name, Style = Stil("Feldname"), VerticalAlignment = VerticalAlignment.Center
        });
        feld.Margin = new Thickness(0, 3, 0, 3);
        Grid.SetColumn(feld, 1);
        grid.Children.Add(feld);
        if (rechts is not null)
        {
            Grid.SetColumn(rechts, 2);
            grid.Children.Add(rechts);
        }
        var einfuegenKnopf = new Button
        {
            Content = "Einfügen",
            Margin = new Thickness(8, 3, 0, 3),
            ToolTip = "Aus der Zwischenablage einfügen"
        };
        einfuegenKnopf.Click += (_, _) => einfuegen();
        Grid.SetColumn(einfuegenKnopf, 3);
        grid.Children.Add(einfuegenKnopf);
        return new Border
        {
            Background = Pinsel("TileBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(34, 0, 0, 14),
            Child = grid
        };
    }

    private UIElement Anwendung()
    {
        // Starts with the stored id; the id is saved when the field loses focus or after pasting.
        _anwendung = new TextBox { Text = _einstellungen.DiscordAnwendungsId };
        _anwendung.LostFocus += (_, _) => AnwendungMerken();
        return Feldzeile("Anwendungs-ID", _anwendung, () =>
        {
            var wert = Zwischenablage();
            if (wert is not { Length: > 0 })
            {
                Melden("Die Zwischenablage ist leer.", warnung: true);
                return;
            }
            _anwendung!.Text = wert;
            AnwendungMerken();
        });
    }

    private UIElement SecretFeld()
    {
        _secret = new PasswordBox();
        // A stored secret is never put into the box, which starts empty; only the tooltip and the
        // marker show that a secret exists.
        if (_einstellungen.DiscordClientSecretGeschuetzt.Length > 0)
        {
            _secret.ToolTip = "Ist schon hinterlegt — nur ausfüllen, um es zu ersetzen.";
        }
        _secret.LostFocus += (_, _) => SecretMerken();
        _secretStand = new Hinterlegtzeichen(
            _einstellungen.DiscordClientSecretGeschuetzt.Length > 0)
        {
            Margin = new Thickness(10, 0, 2, 0)
        };
        return Feldzeile("Client-Secret", _secret, () =>
        {
            var wert = Zwischenablage();
            if (wert is not { Length: > 0 })
            {
                Melden("Die Zwischenablage ist leer.", warnung: true);
                return;
            }
            _secret!.Password = wert;
            SecretMerken();
        }, _secretStand);
    }

    private UIElement Verbinden()
    {
        var zeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(34, 0, 0, 14)
        };
        var verbinden = new Button
        {
            Content = "Verbinden",
            Style = Stil("Hauptknopf"),
            MinWidth = 160
        };
        _verbindenStand = new TextBlock
        {
            Text = _stand,
            Foreground = Pinsel("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460
        };
        verbinden.Click += async (_, _) =>
        {
            FelderUebernehmen();
            // Saves the fields first so the checks see what is on screen. An empty id or a missing
            // stored secret stops here and names the step to go back to.
            if (_einstellungen.DiscordAnwendungsId.Trim().Length == 0)
            {
                Melden(Sprachen.Sprache.T("Erst die Anwendungs-ID eintragen (Schritt {0}).", Nr(Schrittanhang.StummAnwendung)), warnung: true);
                return;
            }
            if (_einstellungen.DiscordClientSecretGeschuetzt.Length == 0)
            {
                Melden(Sprachen.Sprache.T("Erst das Client-Secret einfügen (Schritt {0}).", Nr(Schrittanhang.StummSecret)), warnung: true);
                return;
            }
            // The button stays disabled while waiting, so a second click cannot start a second
            // connect; finally enables it again even if _verbinden throws.
            verbinden.IsEnabled = false;
            Melden("Discord fragt jetzt «Zugriff erlauben?» — in Discord «Autorisieren» klicken.");
            try
            {
                var ergebnis = await _verbinden();
                _verbindenStand.Text = ergebnis;
                // Success is read from the result text. It must contain "verbunden —", or the
                // translated part of "verbunden — stumm" before the dash followed by " —", and
                // contain "nicht verbunden" in neither language. For example, "verbunden — stumm"
                // counts as success, but "nicht verbunden — …" does not, although it also contains
                // "verbunden —".
                var geklappt = (ergebnis.Contains("verbunden —", StringComparison.Ordinal)
                        || ergebnis.Contains(Sprachen.Sprache.T("verbunden — stumm").Split('—')[0].Trim() + " —", StringComparison.Ordinal))
                    && !ergebnis.Contains("nicht verbunden", StringComparison.Ordinal)
                    && !ergebnis.Contains(Sprachen.Sprache.T("nicht verbunden"), StringComparison.Ordinal);
                Melden(geklappt ? "Fertig — die Mikro-Anzeige zeigt jetzt auch Discord." : ergebnis, warnung: !geklappt);
            }
            finally
            {
                verbinden.IsEnabled = true;
            }
        };
        zeile.Children.Add(verbinden);
        zeile.Children.Add(_verbindenStand);
        return zeile;
    }

    private void FelderUebernehmen()
    {
        AnwendungMerken();
        SecretMerken();
    }

    private void AnwendungMerken()
    {
        // Saves only when the trimmed text differs from the stored id, so repeated focus changes
        // do not save or report again.
        if (_anwendung is null || _anwendung.Text.Trim() == _einstellungen.DiscordAnwendungsId)
        {
            return;
        }
        _einstellungen.DiscordAnwendungsId = _anwendung.Text.Trim();
        _sichern();
        Melden("Anwendungs-ID gespeichert.");
    }

    private void SecretMerken()
    {
        // An empty box means keeping the stored secret, not clearing it.
        if (_secret is null || _secret.Password.Trim().Length == 0)
        {
            return;
        }
        // The stored value is kept in protected form, so the comparison goes through
        // EinstellungenSpeicher.Lesen. Entering the same secret again changes nothing, and the
        // session key below stays as it is.
        if (EinstellungenSpeicher.Lesen(_einstellungen.DiscordClientSecretGeschuetzt)
            == _secret.Password.Trim())
        {
            return;
        }
        _einstellungen.DiscordClientSecretGeschuetzt =
            EinstellungenSpeicher.Schuetzen(_secret.Password.Trim());
        // Ein neues Secret verlangt neues Verbinden: der alte
        // Sitzungsschlüssel wird verworfen.
        _einstellungen.DiscordStimmeSchluesselGeschuetzt = string.Empty;
        // Drops the secret's entry from BewusstGeleert now that a value is stored.
        _einstellungen.BewusstGeleert.Remove(nameof(Einstellungen.DiscordClientSecretGeschuetzt));
        _sichern();
        _secretStand?.Setzen(true);
        Melden("Client-Secret gespeichert.");
    }

    private string Zwischenablage()
    {
        try
        {
            // Clipboard access can throw, for example while another process holds the clipboard
            // open. Any failure is reported and gives an empty string, which the paste actions
            // then treat as an empty clipboard.
            return Clipboard.ContainsText() ? Clipboard.GetText().Trim() : string.Empty;
        }
        catch (Exception e)
        {
            Melden(Sprachen.Sprache.T("Zwischenablage: {0}", e.Message), warnung: true);
            return string.Empty;
        }
    }

    private void Melden(string text, bool warnung = false)
    {
        // Each call replaces the previous message; warnings use WarnBrush and other messages
        // MutedBrush.
        _standzeile.Text = text ?? string.Empty;
        _standzeile.Foreground = Pinsel(warnung ? "WarnBrush" : "MutedBrush");
    }

    /// <summary>
    /// Brushes and styles come from the application resources; FindResource throws if a name is
    /// missing.
    /// </summary>
    private static Brush Pinsel(string name) =>
        (Brush)Application.Current.FindResource(name);

    private static Style Stil(string name) =>
        (Style)Application.Current.FindResource(name);
}
