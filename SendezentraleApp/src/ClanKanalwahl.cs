/*
 * Builds and shows, entirely in code, a modal dialog for connecting one clan to its Discord
 * server, and writes the results directly into that clan's Discord settings object. The user
 * enters a bot token and a server ID, may load the server's channels into one drop-down per
 * purpose, or may paste a webhook address per purpose instead. Confirming first stores the token,
 * server ID and event flag, then resolves each purpose to a protected webhook, fetching webhooks
 * from the server for chosen channels. Channel loading and confirming both build a fresh server
 * client from whatever is currently typed, so neither needs the other to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Eingabe des Clan-Discords: Token und Server-ID des Bots. «Kanäle laden» füllt die Auswahl aus dem Server,
/// für jeden gewählten Kanal wird ein Webhook geholt, und nur die Webhooks werden geschützt gespeichert.
/// Ohne Bot bleibt die alte Weise: die Webhook-Adresse je Kanal selbst einfügen.
/// </summary>
public static class ClanKanalwahl
{
    /// <summary>Zeigt den Dialog; mit «Übernehmen» landen die Angaben in den Discord-Daten des Clans.</summary>
    public static bool Zeigen(Window besitzer, Settings.Clanprofil clan)
    {
        // d is the clan's own Discord settings object, so every assignment in Uebernehmen changes
        // it directly; assignments made before an exception stay on it.
        var d = clan.Discord;
        var text = Anleitungsbausteine.Pinsel("TextBrush");
        // The password box always starts empty; the hint beside it shows that a protected token is
        // already stored, and leaving it empty keeps that token (see Geschuetzt).
        var token = new PasswordBox { Width = 260 };
        var tokenHinweis = new TextBlock
        {
            Text = d.BotTokenGeschuetzt.Length > 0 ? Sprache.T("✓ hinterlegt") : string.Empty,
            Foreground = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        var server = new TextBox { Text = d.ServerId, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        var stand = new TextBlock { Foreground = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MaxWidth = 560 };
        var raster = new Grid();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        raster.ColumnDefinitions.Add(new ColumnDefinition());

        var tokenReihe = new StackPanel { Orientation = Orientation.Horizontal };
        tokenReihe.Children.Add(token);
        tokenReihe.Children.Add(tokenHinweis);
        Zeile(Beschriftung("Clan-Bot-Token"), tokenReihe);
        Zeile(Beschriftung("Server-ID"), server);

        var wahlen = new List<(Zweck Zweck, ComboBox Combo, TextBox Hand)>();
        foreach (var zweck in Zwecke)
        {
            var combo = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false,
                ToolTip = Sprache.T("Erst «Kanäle laden»") };
            // Before channels are loaded the disabled combo holds a single placeholder showing the
            // stored channel name with an empty Tag; because it stays disabled, Uebernehmen skips
            // it and the purpose keeps its current settings.
            combo.Items.Add(new ComboBoxItem { Content = zweck.Kanal(d).Length > 0 ? zweck.Kanal(d) : Sprache.T("— kein Kanal —"), Tag = string.Empty });
            combo.SelectedIndex = 0;

            var hand = new TextBox { Width = 260, ToolTip = Sprache.T("Ohne Bot: die Webhook-Adresse vom Admin hier einfügen (https://discord.com/api/webhooks/…)") };
            var reihe = new StackPanel();
            reihe.Children.Add(combo);
            var handReihe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            handReihe.Children.Add(new TextBlock { Text = Sprache.T("oder Webhook:"), Foreground = Anleitungsbausteine.Pinsel("MutedBrush"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            handReihe.Children.Add(hand);
            if (zweck.Webhook(d).Length > 0)
                handReihe.Children.Add(new TextBlock { Text = Sprache.T("✓ hinterlegt"), Foreground = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            reihe.Children.Add(handReihe);
            Zeile(Beschriftung(zweck.Name), reihe);
            wahlen.Add((zweck, combo, hand));
        }

        var events = new CheckBox
        {
            Content = Sprache.T("Meine Termine als Server-Events (nächste {0} Tage)", d.EventTage),
            IsChecked = d.EventsAn, Foreground = text, Margin = new Thickness(0, 8, 0, 0),
        };

        var laden = new Button { Content = Sprache.T("Kanäle laden"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        var anleitung = new Button { Content = Sprache.T("Anleitung …"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        var ok = new Button { Content = Sprache.T("Übernehmen"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        var abbruch = new Button { Content = Sprache.T("Abbrechen"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4) };
        var knoepfe = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(anleitung, Dock.Left);
        knoepfe.Children.Add(anleitung);
        var rechts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        rechts.Children.Add(laden);
        rechts.Children.Add(ok);
        rechts.Children.Add(abbruch);
        knoepfe.Children.Add(rechts);
        var inhalt = new StackPanel { MinWidth = 560 };
        inhalt.Children.Add(raster);
        inhalt.Children.Add(events);
        inhalt.Children.Add(stand);
        inhalt.Children.Add(knoepfe);

        var fenster = new Window
        {
            Title = Sprache.T("Clan-Discord verbinden"), Owner = besitzer, SizeToContent = SizeToContent.WidthAndHeight,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 40, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = besitzer.Background,
            Content = new ScrollViewer { Content = new Border { Padding = new Thickness(16), Child = inhalt }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };

        anleitung.Click += (_, _) =>
        {
            var hilfe = Einrichtung.Einrichtungshilfe.Finden("clan");
            if (hilfe is not null)
                new Hilfedialog(hilfe) { Owner = fenster }.ShowDialog();
        };

        // Fetches the server's channels and rebuilds every combo; any failure, such as a bad token
        // or server ID, is only shown in the status line.
        async void ZieheKanaele()
        {
            stand.Text = Sprache.T("Lade Kanäle …");
            try
            {
                var kanaele = await ServerAufgaben(token, server, d)
                    .KanaeleAsync(CancellationToken.None);
                foreach (var (zweck, combo, _) in wahlen)
                {
                    // Clearing first means that loading again replaces the list instead of
                    // appending duplicates.
                    combo.Items.Clear();
                    combo.Items.Add(new ComboBoxItem { Content = Sprache.T("— kein Kanal —"), Tag = string.Empty });
                    foreach (var kanal in kanaele)
                        combo.Items.Add(new ComboBoxItem { Content = kanal.Anzeige, Tag = kanal.Id });
                    // Preselects the channel stored for this purpose, either by an exact match or
                    // by a display text that starts with the stored name plus a space, which
                    // requires a non-empty name because && binds tighter than ||. For example, a
                    // stored "live" selects "live  ·  …"; with no match the "no channel" entry is
                    // used.
                    combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                        (string)i.Content == zweck.Kanal(d) || ((string)i.Content).StartsWith(zweck.Kanal(d) + " ", StringComparison.Ordinal) && zweck.Kanal(d).Length > 0)
                        ?? combo.Items[0];
                    combo.IsEnabled = true;
                }
                stand.Text = Sprache.T("{0} Kanäle gefunden — je Zweck einen wählen.", kanaele.Count);
            }
            catch (Exception ex) { stand.Text = Sprache.T("Keine Kanäle: {0}", ex.Message); }
        }

        // Writes the dialog's inputs into d and closes the dialog with a true result only if every
        // purpose was processed without an exception.
        async void Uebernehmen()
        {
            // Disabled while the awaited webhook requests run so that a second click cannot start
            // a parallel run; it is re-enabled only on failure.
            ok.IsEnabled = false;
            stand.Text = Sprache.T("Richte die Kanäle ein …");
            try
            {
                d.BotTokenGeschuetzt = Geschuetzt(token, d);
                d.ServerId = server.Text.Trim();
                d.EventsAn = events.IsChecked ?? false;
                foreach (var (zweck, combo, hand) in wahlen)
                {
                    var handText = hand.Text.Trim();
                    // A pasted webhook address takes precedence over the combo and clears the
                    // purpose's channel name. A combo that is still disabled (channels never
                    // loaded) leaves the purpose unchanged.
                    if (Externeziele.IstWebhook(handText))
                        zweck.Setzen(d, string.Empty, Settings.EinstellungenSpeicher.Schuetzen(handText));
                    else if (combo.IsEnabled)
                        if (combo.SelectedItem is ComboBoxItem { Tag: string id } item)
                        {
                            // The "no channel" entry has an empty Tag and clears both the channel
                            // name and the webhook.
                            if (id.Length == 0) zweck.Setzen(d, string.Empty, string.Empty);
                            else
                            {
                                // Requests a webhook for the chosen channel ID and stores only its
                                // protected form; the channel name kept is the display text before
                                // the first "  ·  " separator.
                                var hook = await ServerAufgaben(token, server, d).WebhookFuerKanalAsync(id, CancellationToken.None);
                                zweck.Setzen(d, ((string)item.Content).Split("  ·  ")[0], Settings.EinstellungenSpeicher.Schuetzen(hook));
                            }
                        }
                }
                // Setting DialogResult closes the window and makes ShowDialog return true.
                fenster.DialogResult = true;
            }
            catch (Exception ex) { stand.Text = Sprache.T("Ging nicht: {0}", ex.Message); ok.IsEnabled = true; }
        }

        laden.Click += (_, _) => ZieheKanaele();
        ok.Click += (_, _) => Uebernehmen();
        // Uses the main window's display delegate when one is set, otherwise a plain modal
        // ShowDialog; a null result counts as not confirmed.
        return MainWindow.FensterZeigen?.Invoke(fenster) ?? fenster.ShowDialog() ?? false;

        void Zeile(UIElement links, UIElement rechts)
        {
            // The new row index equals the current row count, so each call appends one auto-height
            // row holding the label in column 0 and the editor in column 1.
            var reihe = raster.RowDefinitions.Count;
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(links, reihe);
            Grid.SetRow(rechts, reihe);
            Grid.SetColumn(rechts, 1);
            // Overwrites any margin the editor already had, so every right-hand cell gets the same
            // vertical spacing.
            if (rechts is FrameworkElement f) f.Margin = new Thickness(0, 4, 0, 4);
            raster.Children.Add(links);
            raster.Children.Add(rechts);
        }
        TextBlock Beschriftung(string s) => new() { Text = Sprache.T(s), Foreground = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 12, 4) };
    }

    /// <summary>Ein neu eingegebenes Token wird geschützt übernommen, sonst bleibt das hinterlegte.</summary>
    static string Geschuetzt(PasswordBox s, Settings.Clandiscord d) =>
        s.Password.Length > 0 ? Settings.EinstellungenSpeicher.Schuetzen(s.Password) : d.BotTokenGeschuetzt;

    /// <summary>
    /// Each purpose bundles a label, a getter for its stored channel name, a setter for channel
    /// name and protected webhook together, and a getter for the stored webhook; the dialog creates
    /// one combo and one manual field per entry.
    /// </summary>
    static readonly Zweck[] Zwecke =
    [
        new("«Wir sind live»", d => d.KanalLive, (d, k, w) => { d.KanalLive = k; d.LiveWebhookGeschuetzt = w; }, d => d.LiveWebhookGeschuetzt),
        new("Wochenplan-Bild", d => d.KanalWochenplan, (d, k, w) => { d.KanalWochenplan = k; d.WochenplanWebhookGeschuetzt = w; }, d => d.WochenplanWebhookGeschuetzt),
        new("Ergebnisse", d => d.KanalErgebnis, (d, k, w) => { d.KanalErgebnis = k; d.ErgebnisWebhookGeschuetzt = w; }, d => d.ErgebnisWebhookGeschuetzt),
    ];

    /// <summary>
    /// Setzen always writes channel name and webhook as a pair, so a purpose never ends up holding
    /// only one half of a new choice.
    /// </summary>
    sealed record Zweck(string Name, Func<Settings.Clandiscord, string> Kanal, Action<Settings.Clandiscord, string, string> Setzen, Func<Settings.Clandiscord, string> Webhook);

    /// <summary>
    /// Wraps the current inputs in a temporary settings object (the newly entered token, or else
    /// the stored one, plus the trimmed server ID), so channels can be loaded before anything is
    /// saved to d.
    /// </summary>
    static Discordserver ServerAufgaben(PasswordBox token, TextBox server, Settings.Clandiscord d) =>
        new(new Settings.Einstellungen { DiscordBotTokenGeschuetzt = Geschuetzt(token, d), DiscordServerId = server.Text.Trim() });
}
