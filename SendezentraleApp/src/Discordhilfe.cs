/*
 * A WPF window that walks the user through connecting a Discord bot and mapping each kind of post
 * to a channel. It builds numbered setup steps from Kanalanleitung and puts a field or button
 * under each step, then a grid of channel rows for the general set and for each per-game set.
 * Every handler writes straight into the shared Einstellungen object and persists it through the
 * _sichern callback. Zeigen rebuilds the whole content, Kanalraster registers rows in
 * _kanalzeilen, and KanalwahlenFuellen fills their combo boxes from _kanaele, with _fuellt keeping
 * those programmatic changes from being treated as user choices. Choosing a channel makes the bot
 * create a webhook, which is stored protected, and the test button posts through that stored
 * webhook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// «Discord verbinden»: Bot einrichten, Kanäle vom Server laden oder neu anlegen und je Kanalart
/// wählen, wohin die Sendezentrale postet. Jede Zeile hat ihre eigene Probe-Schaltfläche, damit
/// ein Kanal, der nicht geht, sofort auffällt. Eigene Kanäle je Spiel ersetzen die allgemeinen.
/// </summary>
public sealed class Discordhilfe : Window
{
    /// <summary>
    /// Mutated in place by every handler in this window; changes only reach storage when _sichern
    /// is called afterwards.
    /// </summary>
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Persistence callback, invoked after each individual change rather than once when the window
    /// closes.
    /// </summary>
    private readonly Action _sichern;
    /// <summary>
    /// Holds everything below the title and above the bottom bar; Zeigen clears and refills it.
    /// </summary>
    private readonly StackPanel _inhalt = new();
    /// <summary>
    /// Hosts _inhalt; its vertical offset is read and restored by Zeigen so that a rebuild does not
    /// jump back to the top.
    /// </summary>
    private readonly ScrollViewer _rollbalken = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Single status line at the bottom, written only through Melden; each message replaces the
    /// previous one.
    /// </summary>
    private readonly TextBlock _standzeile = new TextBlock { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// These controls only exist once Schritte has built the matching step, so every method that
    /// reads them checks for null first.
    /// </summary>
    private TextBox? _anwendung;
    private PasswordBox? _token;
    /// <summary>
    /// Indicator next to the token field, switched on by TokenMerken once a token has been stored.
    /// </summary>
    private Hinterlegtzeichen? _tokenStand;
    private TextBox? _server;
    private TextBlock? _pruefStand;
    /// <summary>
    /// Heading of the channel section, kept so the constructor can scroll to it when the window
    /// opens.
    /// </summary>
    private Border? _kanalKopf;
    /// <summary>
    /// Channels fetched from the server; stays empty until KanaeleLadenAsync succeeds, and
    /// KanalwahlenFuellen builds every combo box from it.
    /// </summary>
    private List<Sendezentrale.Betrieb.Discordserver.Kanal> _kanaele = new();
    /// <summary>
    /// One entry per channel row across the general grid and all per-game grids; cleared by Zeigen
    /// and refilled by Kanalraster as the grids are rebuilt.
    /// </summary>
    private readonly List<(Kanalziel Ziel, ComboBox Wahl, Hinterlegtzeichen Stand)> _kanalzeilen = new();

    /// <summary>
    /// Sentinel entries for the combo boxes; they are compared against their translated forms, so
    /// the lists and the checks in KanalGewaehltAsync must both use the *Text properties.
    /// </summary>
    private const string KeinKanal = "— kein Kanal —";
    private const string WieAllgemein = "— wie allgemein —";
    private const string VonHandEintrag = "— Adresse von Hand —";
    private static string KeinKanalText => Sprache.T(KeinKanal);
    private static string WieAllgemeinText => Sprache.T(WieAllgemein);
    private static string VonHandText => Sprache.T(VonHandEintrag);
    /// <summary>
    /// True while KanalwahlenFuellen assigns ItemsSource and SelectedItem, so the SelectionChanged
    /// handler ignores those assignments instead of creating webhooks.
    /// </summary>
    private bool _fuellt;

    /// <summary>Was auf einem Discord-Server gepostet werden kann — mit dem Titel der Zeile und
    /// dem Text der Probe.</summary>
    private static readonly (Discordzweck Zweck, string Titel, string Probe)[] Zwecke =
    {
        (Discordzweck.Meldung, "Meldungen",
            "Hier erscheinen neue, verschobene und abgesagte Termine, neue Events und Pausen."),
        (Discordzweck.Live, "Jetzt live",
            "Hier erscheint «🔴 Jetzt live», sobald der Stream startet."),
        (Discordzweck.Ergebnis, "Ergebnisse",
            "Hier erscheinen Rennergebnis, Tabelle und Team-Rangliste, sobald du ein Ergebnis bestätigst."),
        (Discordzweck.Wochenplan, "Wochenplan-Bild",
            "Hier erscheint jede Woche das Bild der kommenden Woche."),
    };

    /// <summary>Eine Zeile im Kanalraster: wie sie heisst, was die Probe schreibt und wo Kanal und Webhook liegen.</summary>
    private sealed record Kanalziel(
        string Titel,
        string Probe,
        Func<string> Kanal,
        Func<string> Webhook,
        Action<string, string> Setzen,
        bool MitVorgabe,
        string? BewusstFeld);

    /// <summary>
    /// zuKanaelen opens the window scrolled to the channel section; sichern is called after each
    /// stored change.
    /// </summary>
    public Discordhilfe(Einstellungen einstellungen, Action sichern, bool zuKanaelen = false)
    {
        _einstellungen = einstellungen;
        _sichern = sichern;
        Title = "Discord verbinden";
        Width = 800;
        Height = 820;
        MinWidth = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Pinsel("BgBrush");
        Content = Geruest();
        // Builds the step content once, after Geruest has put the scroll viewer and bottom bar in
        // place.
        Zeigen();
        // Was in einem Feld getippt, aber noch nicht verlassen wurde, ginge beim Schliessen sonst verloren
        Closing += (_, _) => FelderUebernehmen();
        // Mit dem Kanal-Teil aufgemacht: die Kanäle liegen weit unten — erst nach dem Layout dorthin
        // rollen. Ist der Bot bereit, werden die Kanäle gleich geladen
        Loaded += async (_, _) =>
        {
            // The scroll is queued at Loaded priority so that it runs after layout, when the
            // heading's position and ViewportHeight are known; a rectangle as tall as the viewport
            // brings the heading up to the top.
            if (zuKanaelen)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _rollbalken.UpdateLayout();
                    _kanalKopf?.BringIntoView(new Rect(0, 0, 1, _rollbalken.ViewportHeight));
                }), DispatcherPriority.Loaded);
            // stumm keeps a failed or unconfigured load from posting a warning just because the
            // window opened.
            if (Bereit) await KanaeleLadenAsync(stumm: true);
        };
    }

    /// <summary>
    /// A new Discordserver is made from the current settings on every access, so a token or server
    /// ID saved a moment ago is picked up without rebuilding anything.
    /// </summary>
    private Sendezentrale.Betrieb.Discordserver Bot => new(_einstellungen);
    /// <summary>
    /// Evaluated again on every read, for the same reason.
    /// </summary>
    private bool Bereit => Bot.Angemeldet;

    // ---------------- Grundgerüst ----------------

    private DockPanel Geruest()
    {
        // Title at the top, bar with status line and close button at the bottom; the scroll viewer
        // is added last so it fills the space left over.
        var wurzel = new DockPanel { Margin = new Thickness(24) };
        var kopf = new TextBlock { Text = "Discord verbinden", Style = Stil("Titel"), Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(kopf, Dock.Top);
        wurzel.Children.Add(kopf);

        // Erst die offenen Knöpfe, DANN der Rollbalken, der den Rest füllt
        var leiste = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // IsCancel lets Escape close the window as well; closing still runs FelderUebernehmen
        // through the Closing handler.
        var schliessen = new Button { Content = "Schliessen", MinWidth = 120, IsCancel = true };
        schliessen.Click += (_, _) => Close();
        DockPanel.SetDock(schliessen, Dock.Right);
        leiste.Children.Add(schliessen);
        _standzeile.Style = Stil("Klein");
        _standzeile.VerticalAlignment = VerticalAlignment.Center;
        _standzeile.Margin = new Thickness(0, 0, 12, 0);
        // Added after the docked close button, so the status line takes the remaining width to its
        // left.
        leiste.Children.Add(_standzeile);
        DockPanel.SetDock(leiste, Dock.Bottom);
        wurzel.Children.Add(leiste);

        _rollbalken.Content = _inhalt;
        wurzel.Children.Add(_rollbalken);
        return wurzel;
    }

    private void Zeigen()
    {
        // Die Stellung des Rollbalkens bleibt beim Neuzeichnen erhalten
        var rollstand = _rollbalken.VerticalOffset;
        // Clearing _kanalzeilen here matters because Kanaele registers the rows again; without it
        // KanalwahlenFuellen would also update combo boxes that are no longer shown.
        _inhalt.Children.Clear();
        _kanalzeilen.Clear();

        // Both step lists start their numbering at 1, so the channel steps are numbered again from
        // 1 under their own heading.
        Schritte(Kanalanleitung.DiscordSchritte, 1);

        _kanalKopf = Ueberschrift("Kanäle");
        _inhalt.Children.Add(_kanalKopf);
        Schritte(Kanalanleitung.DiscordKanalSchritte, 1);

        // Was auch ohne Kanäle geht — keine Aufgabe, nur Schalter
        _inhalt.Children.Add(Ueberschrift("Was von selbst geht"));
        // Checkboxes that write to the settings and persist immediately through Schalter; they do
        // not depend on any channel choice.
        _inhalt.Children.Add(Schalter("Termine, Liga-Rennen und Events als Discord-Events",
            _einstellungen.DiscordEventsAn, an => { _einstellungen.DiscordEventsAn = an; },
            "Oben im Server, mit «Interessiert» und Erinnerung — neu, verschoben und abgesagt zieht von selbst nach"));
        _inhalt.Children.Add(Schalter("Wochenplan-Bild von selbst posten",
            _einstellungen.DiscordAutomatisch, an => { _einstellungen.DiscordAutomatisch = an; },
            "Am Tag aus «02 Plan → Wochenpläne» ohne Rückfrage in die Kanäle «Wochenplan-Bild»"));

        // Clears the status line after a rebuild.
        Melden(null);
        _rollbalken.ScrollToVerticalOffset(rollstand);
    }

    /// <summary>Anleitungsschritte in diesem Fenster, je mit dem Feld oder Knopf, der dazugehört.</summary>
    private void Schritte(IReadOnlyList<Sendezentrale.Einrichtung.Anleitungsschritt> schritte, int ab)
    {
        // Step numbers are ab + i, so with ab = 1 the third step is shown as 3.
        for (var i = 0; i < schritte.Count; i++)
        {
            // Link or warning messages from a step's content are sent to this window's status
            // line.
            _inhalt.Children.Add(Anleitungsbausteine.Schrittzeile((ab + i).ToString(),
                Anleitungsbausteine.Schrittinhalt(schritte[i], (text, warnung) => Melden(text, warnung))));
            // The attachment type decides which control goes under the step; building Anwendung,
            // TokenFeld, Server or Pruefen is also what assigns the matching nullable fields.
            UIElement? feld = schritte[i].Anhang switch
            {
                Schrittanhang.DiscordIcon => DateiZeigen("Icon zeigen", Icondatei, "App-Icon"),
                Schrittanhang.DiscordBanner => DateiZeigen("Banner zeigen", Bannerdatei, "Banner"),
                Schrittanhang.DiscordVerifizierung => Verifizierungsbild(),
                Schrittanhang.DiscordAnwendung => Anwendung(),
                Schrittanhang.DiscordToken => TokenFeld(),
                Schrittanhang.DiscordEinladen => Einladen(),
                Schrittanhang.DiscordServer => Server(),
                Schrittanhang.DiscordPruefen => Pruefen(),
                Schrittanhang.DiscordKanaele => Kanaele(),
                _ => null,
            };
            // Steps without an attachment get only their text row.
            if (feld != null) _inhalt.Children.Add(feld);
        }
    }

    /// <summary>
    /// The left margin of 34 indents the box under the step number column.
    /// </summary>
    private Border Kasten(UIElement inhalt) => new()
    {
        Background = Pinsel("TileBrush"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(34, 0, 0, 14),
        Child = inhalt,
    };

    /// <summary>
    /// Section heading with a top rule; the title is translated first and then upper-cased.
    /// </summary>
    private Border Ueberschrift(string titel) => new()
    {
        BorderBrush = Pinsel("LineBrush"),
        BorderThickness = new Thickness(0, 1, 0, 0),
        Margin = new Thickness(0, 10, 0, 12),
        Padding = new Thickness(0, 12, 0, 0),
        Child = new TextBlock { Text = Sprache.T(titel).ToUpperInvariant(), Style = Stil("TileLabel") },
    };

    /// <summary>Name links, Feld in der Mitte, Knopf rechts.</summary>
    private Border Feldzeile(string name, FrameworkElement feld, Action einfuegen, UIElement? rechts = null)
    {
        // Four columns: a 130-wide label, the field taking the remaining width, an optional
        // element such as a status indicator, and the paste button.
        var zeile = new Grid();
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var beschriftung = new TextBlock { Text = name, Style = Stil("Feldname"), VerticalAlignment = VerticalAlignment.Center };
        zeile.Children.Add(beschriftung);
        // Margin is set on the passed field itself, so it overrides any margin the caller gave it.
        feld.Margin = new Thickness(0, 3, 0, 3);
        Grid.SetColumn(feld, 1);
        zeile.Children.Add(feld);
        if (rechts != null)
        {
            Grid.SetColumn(rechts, 2);
            zeile.Children.Add(rechts);
        }
        // The paste button only calls einfuegen; reading the clipboard and saving are up to the
        // caller.
        var knopf = new Button { Content = "Einfügen", Margin = new Thickness(8, 3, 0, 3), ToolTip = "Aus der Zwischenablage einfügen" };
        knopf.Click += (_, _) => einfuegen();
        Grid.SetColumn(knopf, 3);
        zeile.Children.Add(knopf);
        return Kasten(zeile);
    }

    // ---------------- Anwendung anlegen ----------------

    /// <summary>Nummer des Schritts — die Anleitung ist die Quelle, damit Querverweise mit jedem
    /// neuen Schritt von selbst richtig bleiben.</summary>
    private static int Nr(Schrittanhang anhang) =>
        Kanalanleitung.DiscordSchritte.ToList().FindIndex(s => s.Anhang == anhang) + 1;

    /// <summary>Für die Anleitung im Discord-Portal.</summary>
    public static string Icondatei => Path.Combine(AppContext.BaseDirectory, "marke", "sendezentrale-app-icon-1024.png");
    public static string Bannerdatei => Path.Combine(AppContext.BaseDirectory, "marke", "sendezentrale-bot-banner.png");

    /// <summary>Ein erklärendes Bild zur Bot-Verifizierung — klickbar, in voller Grösse.
    /// Ohne die Datei: nichts, das gehört nicht zum Einrichten.</summary>
    private UIElement Verifizierungsbild()
    {
        // When the picture is missing, an empty TextBlock takes its place so that Schritte still
        // has a control to add.
        var datei = Path.Combine(AppContext.BaseDirectory, "marke", "discord-verifizierung-erklaert.png");
        if (!File.Exists(datei)) return new TextBlock();
        var bild = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(datei)),
            Stretch = Stretch.Uniform,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Klicken: in voller Grösse",
        };
        bild.MouseLeftButtonUp += (_, _) =>
        {
            try
            {
                // UseShellExecute hands the PNG to the program the shell has registered for it,
                // which shows it at full size.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(datei) { UseShellExecute = true });
            }
            catch (Exception ex) { Melden(ex.Message, warnung: true); }
        };
        // Green frame around the explanatory picture, indented like the other step attachments.
        return new Border
        {
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#23A55A")!,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            Margin = new Thickness(34, 0, 0, 16),
            Child = bild,
        };
    }

    /// <summary>Zeigt eine Datei aus dem Programmordner im Explorer markiert — zum Hineinziehen
    /// in das passende Feld im Portal.</summary>
    private UIElement DateiZeigen(string beschriftung, string datei, string feld)
    {
        var knopf = new Button
        {
            Content = beschriftung,
            MinWidth = 160,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(34, 0, 0, 14),
            ToolTip = Sprache.T("Öffnet den Ordner mit der Datei — auf das Feld «{0}» im Portal ziehen", Sprache.T(feld)),
        };
        knopf.Click += (_, _) =>
        {
            // Checked at click time, so a file removed after the window opened is reported instead
            // of making Explorer fail.
            if (!File.Exists(datei))
            {
                Melden("Die Datei fehlt im Programmordner — Sendezentrale neu installieren.", warnung: true);
                return;
            }
            try
            {
                // The /select switch with the quoted path opens the containing folder with the
                // file already selected.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + datei + "\"") { UseShellExecute = true });
                Melden(Sprache.T("Die Datei ist im Explorer markiert — auf das Feld «{0}» im Portal ziehen, dann «Änderungen speichern».", Sprache.T(feld)));
            }
            catch (Exception ex) { Melden(Sprache.T("Ordner öffnen: {0}", ex.Message), warnung: true); }
        };
        return knopf;
    }

    private UIElement Anwendung()
    {
        // Prefilled from the settings; leaving the field saves it through AnwendungMerken.
        _anwendung = new TextBox { Text = _einstellungen.DiscordAnwendungsId };
        _anwendung.LostFocus += (_, _) => AnwendungMerken();
        return Feldzeile("Anwendungs-ID", _anwendung, () =>
        {
            // An empty or unreadable clipboard leaves the field as it was and shows a warning.
            var wert = Zwischenablage(); if (wert is not { Length: > 0 }) { Melden("Die Zwischenablage ist leer.", warnung: true); return; }
            _anwendung.Text = wert; AnwendungMerken();
        });
    }

    // ---------------- Bot ----------------

    private UIElement TokenFeld()
    {
        // Unlike the other fields, this one is never prefilled with the stored value.
        _token = new PasswordBox();
        // Das Feld bleibt leer, auch wenn ein Token hinterlegt ist: Nur was hier eingetragen wird,
        // ersetzt das hinterlegte
        if (_einstellungen.DiscordBotTokenGeschuetzt.Length > 0) _token.ToolTip = "Ist schon hinterlegt — nur ausfüllen, um es zu ersetzen.";
        _token.LostFocus += (_, _) => TokenMerken();
        // The indicator starts from whether a protected token is already stored, since the empty
        // field cannot show that.
        _tokenStand = new Hinterlegtzeichen(_einstellungen.DiscordBotTokenGeschuetzt.Length > 0) { Margin = new Thickness(10, 0, 2, 0) };
        return Feldzeile("Bot-Token", _token, () =>
        {
            var wert = Zwischenablage(); if (wert is not { Length: > 0 }) { Melden("Die Zwischenablage ist leer.", warnung: true); return; }
            // Setting Password does not trigger LostFocus, so TokenMerken is called here directly.
            _token.Password = wert; TokenMerken();
        }, _tokenStand);
    }

    private UIElement Einladen()
    {
        var knopf = new Button
        {
            Content = "Bot auf den Server holen",
            Style = Stil("Hauptknopf"),
            MinWidth = 200,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(34, 0, 0, 14),
        };
        knopf.Click += (_, _) =>
        {
            // Takes over whatever was typed into the fields but not yet left, so an ID pasted by
            // hand counts before the check below.
            FelderUebernehmen();
            if (_einstellungen.DiscordAnwendungsId.Trim().Length == 0)
            { Melden(Sprache.T("Erst die Anwendungs-ID einfügen (Schritt {0}).", Nr(Schrittanhang.DiscordAnwendung)), warnung: true); return; }
            // The invite link is built from the application ID alone; opening it and any error go
            // through Anleitungsbausteine, with messages sent to the status line.
            Anleitungsbausteine.Oeffnen(Sendezentrale.Betrieb.Discordserver.Einladung(_einstellungen.DiscordAnwendungsId), (t, w) => Melden(t, w));
            Melden("Im Browser: Server wählen, «Weiter», «Autorisieren». Danach hier weiter mit der Server-ID.");
        };
        return knopf;
    }

    private UIElement Server()
    {
        _server = new TextBox { Text = _einstellungen.DiscordServerId };
        _server.LostFocus += (_, _) => ServerMerken();
        // Same pattern as the application ID field: prefilled, saved on focus loss, paste button
        // saves at once.
        return Feldzeile("Server-ID", _server, () =>
        {
            var wert = Zwischenablage(); if (wert is not { Length: > 0 }) { Melden("Die Zwischenablage ist leer.", warnung: true); return; }
            _server.Text = wert; ServerMerken();
        });
    }

    private UIElement Pruefen()
    {
        var leiste = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(34, 0, 0, 14) };
        var knopf = new Button { Content = "Verbindung prüfen", Style = Stil("Hauptknopf"), MinWidth = 180 };
        _pruefStand = new TextBlock { Foreground = Pinsel("AccentBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 };
        knopf.Click += async (_, _) =>
        {
            // The checks run in order (token, then server ID), and each warning names the step
            // that fills the missing value.
            FelderUebernehmen();
            if (_einstellungen.DiscordBotTokenGeschuetzt.Length == 0)
            { Melden(Sprache.T("Erst das Bot-Token einfügen (Schritt {0}).", Nr(Schrittanhang.DiscordToken)), warnung: true); return; }
            if (_einstellungen.DiscordServerId.Trim().Length == 0)
            { Melden(Sprache.T("Erst die Server-ID einfügen (Schritt {0}).", Nr(Schrittanhang.DiscordServer)), warnung: true); return; }
            // The button stays disabled until the call finishes in either way, so a second click
            // cannot start another check meanwhile.
            knopf.IsEnabled = false;
            try
            {
                // PruefenAsync returns the server name shown in the result text; any exception
                // ends up in the catch below.
                var server = await Bot.PruefenAsync();
                _pruefStand.Text = Sprache.T("verbunden mit «{0}»", server);
                Melden(Sprache.T("Der Bot ist auf «{0}». Jetzt unten die Kanäle wählen.", server));
                // After a successful check the channels load quietly so the combo boxes fill in
                // without another click.
                await KanaeleLadenAsync(stumm: true);
            }
            catch (Exception ex)
            {
                // A failed check clears an earlier success text so it does not stay next to the
                // error.
                _pruefStand.Text = string.Empty;
                Melden(ex.Message, warnung: true);
            }
            finally { knopf.IsEnabled = true; }
        };
        leiste.Children.Add(knopf);
        leiste.Children.Add(_pruefStand);
        return leiste;
    }

    // ---------------- Kanäle ----------------

    private UIElement Kanaele()
    {
        // Vertical stack: load and create buttons, the general grid, the per-game header, then one
        // block per channel set.
        var hauptmast = new StackPanel();

        var laden = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var knopfLaden = new Button { Content = "Kanäle laden", MinWidth = 120 };
        // Not silent: a missing setup or a load error is reported in the status line.
        knopfLaden.Click += async (_, _) => await KanaeleLadenAsync(false);
        var knopfNeu = new Button { Content = "Neuer Kanal …", Margin = new Thickness(8, 0, 0, 0) };
        knopfNeu.Click += async (_, _) => await KanalAnlegenAsync();
        laden.Children.Add(knopfLaden);
        laden.Children.Add(knopfNeu);
        hauptmast.Children.Add(laden);

        hauptmast.Children.Add(new TextBlock { Text = "ALLGEMEIN", Style = Stil("TileLabel"), Margin = new Thickness(0, 4, 0, 2), ToolTip = "Für alle Spiele, die unten keine eigenen Kanäle haben" });

        // General rows read the general channel field, take their webhook from
        // Discordkanalwahl.Vorgabe and write through AllgemeinSetzen; MitVorgabe is false because
        // there is nothing above them to fall back to.
        hauptmast.Children.Add(Kanalraster(Zwecke.Select(z => new Kanalziel(
            z.Titel,
            z.Probe,
            () => AllgemeinKanal(z.Zweck),
            () => Discordkanalwahl.Vorgabe(_einstellungen, z.Zweck),
            (kanal, webhook) => AllgemeinSetzen(z.Zweck, kanal, webhook),
            MitVorgabe: false,
            BewusstFeld: AllgemeinFeld(z.Zweck))).ToList()));

        // Eigene Kanäle je Spiel — für Gruppen, die mehrere Spiele zusammenfassen (z. B. SimRacing = LMU + iRacing)
        var leiste = new DockPanel { Margin = new Thickness(0, 14, 0, 2) };
        var schalterSatz = new Button { Content = "+ Spiel …", ToolTip = "Eigene Kanäle für ein Spiel oder eine Gruppe (z. B. «SimRacing» = LMU + iRacing)" };
        schalterSatz.Click += (_, _) => SatzBearbeiten(null);
        DockPanel.SetDock(schalterSatz, Dock.Right);
        leiste.Children.Add(schalterSatz);
        leiste.Children.Add(new TextBlock { Text = "KANÄLE NACH SPIEL", Style = Stil("TileLabel"), VerticalAlignment = VerticalAlignment.Center });
        hauptmast.Children.Add(leiste);

        // One block per stored set, in list order, each with its own grid over the same four post
        // kinds.
        foreach (var satz in _einstellungen.DiscordKanalsaetze)
        {
            var block = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
            var kopf = new DockPanel();
            var knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var aendern = new Button { Content = "Bearbeiten …", Padding = new Thickness(8, 1, 8, 1) };
            aendern.Click += (_, _) => SatzBearbeiten(satz);
            var weg = new Button { Content = "Entfernen", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0) };
            // Removing the set persists and rebuilds at once; the games in it then use the general
            // channels.
            weg.Click += (_, _) =>
            {
                _einstellungen.DiscordKanalsaetze.Remove(satz);
                _sichern();
                Zeigen();
                Melden(Sprache.T("«{0}» entfernt — diese Spiele posten wieder in die allgemeinen Kanäle.", satz.Name));
            };
            knoepfe.Children.Add(aendern);
            knoepfe.Children.Add(weg);
            DockPanel.SetDock(knoepfe, Dock.Right);
            kopf.Children.Add(knoepfe);
            kopf.Children.Add(new TextBlock { Text = satz.Name + "  ·  " + string.Join(", ", satz.Spiele), FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            block.Children.Add(kopf);
            // Per-game rows read and write the set's own fields through Discordkanalwahl;
            // MitVorgabe enables «wie allgemein» and the «aus» marker, and no BewusstGeleert field
            // is tracked for them.
            block.Children.Add(Kanalraster(Zwecke.Select(z => new Kanalziel(
                z.Titel,
                z.Probe,
                () => Discordkanalwahl.Feld(satz, z.Zweck).Kanal,
                () => Discordkanalwahl.Feld(satz, z.Zweck).Geschuetzt,
                (kanal, webhook) => Discordkanalwahl.Setzen(satz, z.Zweck, kanal, webhook),
                MitVorgabe: true,
                BewusstFeld: null)).ToList()));
            hauptmast.Children.Add(new Border { BorderBrush = Pinsel("LineBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 6, 0, 0), Child = block });
        }
        // Hint shown only when no sets exist.
        if (_einstellungen.DiscordKanalsaetze.Count == 0)
            hauptmast.Children.Add(new TextBlock { Text = "Alle Spiele posten in die allgemeinen Kanäle.", Foreground = Pinsel("MutedBrush"), Margin = new Thickness(0, 4, 0, 0) });

        // Runs after every grid has registered its rows, so all rows are filled in one pass from
        // the current _kanaele.
        KanalwahlenFuellen();
        return Kasten(hauptmast);
    }

    /// <summary>Eine Zeile je Kanalart: Wahl des Kanals, ob ein Webhook hinterlegt ist, Probe und
    /// Eingabe von Hand.</summary>
    private Grid Kanalraster(IReadOnlyList<Kanalziel> ziele)
    {
        // Columns: 130-wide title, combo box taking the remaining width, webhook indicator, test
        // button and manual entry button.
        var raster = new Grid();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // One grid row per target, at the same index as the target in ziele.
        for (var i = 0; i < ziele.Count; i++)
        {
            var ziel = ziele[i];
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var wortmarke = new TextBlock { Text = ziel.Titel, Style = Stil("Feldname"), VerticalAlignment = VerticalAlignment.Center, ToolTip = ziel.Probe };
            Grid.SetRow(wortmarke, i);
            raster.Children.Add(wortmarke);

            var wahl = new ComboBox { Margin = new Thickness(0, 3, 0, 3), ToolTip = ziel.Probe };
            Grid.SetRow(wahl, i);
            Grid.SetColumn(wahl, 1);
            raster.Children.Add(wahl);

            // The indicator reflects whether a webhook is stored when the grid is built; later
            // changes switch it through stand.Setzen.
            var stand = new Hinterlegtzeichen(ziel.Webhook().Length > 0) { Margin = new Thickness(10, 0, 2, 0) };
            Grid.SetRow(stand, i);
            Grid.SetColumn(stand, 2);
            raster.Children.Add(stand);

            var prob = new Button { Content = "Probe senden", Margin = new Thickness(8, 3, 0, 3), ToolTip = "Schreibt eine kurze Nachricht in diesen Kanal" };
            prob.Click += async (_, _) => await ProbeAsync(ziel);
            Grid.SetRow(prob, i);
            Grid.SetColumn(prob, 3);
            raster.Children.Add(prob);

            // Für Server, zu denen der Bot nicht darf, oder für einen Kanal einfach
            // per Webhook-Adresse
            var hand = new Button { Content = "Von Hand …", Margin = new Thickness(6, 3, 0, 3),
                ToolTip = "Eine Webhook-Adresse selbst eintragen — ohne Bot oder für einen Kanal auf einem anderen Server" };
            hand.Click += (_, _) => VonHand(ziel, stand);
            Grid.SetRow(hand, i);
            Grid.SetColumn(hand, 4);
            raster.Children.Add(hand);

            // Registered before the handler is attached, so KanalwahlenFuellen can find this row
            // once all grids exist.
            _kanalzeilen.Add((ziel, wahl, stand));

            // Acts only on user selections: programmatic fills are skipped through _fuellt, and a
            // selection that only removes an item has nothing in AddedItems.
            wahl.SelectionChanged += async (_, a) =>
            {
                if (!_fuellt && a.AddedItems.Count > 0) await KanalGewaehltAsync(ziel, wahl, stand);
            };
        }
        return raster;
    }

    /// <summary>Webhook-Adresse von Hand, für Kanäle ohne Bot oder auf anderem Server.
    /// Geprüft wird, ob es eine Discord-Webhook-Adresse ist.</summary>
    private void VonHand(Kanalziel ziel, Hinterlegtzeichen stand)
    {
        // Small dialog with a masked field for the webhook URL and an explanatory text below it.
        var fenster = new Planformular(this, Sprache.T("Webhook von Hand — {0}", Sprache.T(ziel.Titel)), breite: 560);
        var adresse = new PasswordBox { MinWidth = 420 };
        fenster.Zeile("Webhook-Adresse", adresse);
        fenster.Breit(new TextBlock
        {
            Text = Konfigurationsplan.Webhookanleitung("#events"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = fenster.Leise,
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 540,
        });
        // The validator returns null to accept or an error text to keep the dialog open; only a
        // URL that Externeziele.IsWebhook accepts gets through, and cancelling leaves everything
        // as it was.
        if (!fenster.Zeigen(() => Externeziele.IstWebhook(adresse.Password) ? null
                : "Das ist keine Discord-Webhook-Adresse (https://discord.com/api/webhooks/…).", "Übernehmen", adresse))
            return;
        // Die Kanal-Kennung bleibt leer — eine Adresse ohne Kanal zeigt sich in der Liste
        // als «Adresse von Hand»
        ziel.Setzen(string.Empty, EinstellungenSpeicher.Schuetzen(adresse.Password.Trim()));
        // A manually set general webhook cancels an earlier deliberate clearing of the same field.
        if (ziel.BewusstFeld != null) _einstellungen.BewusstGeleert.Remove(ziel.BewusstFeld);
        _sichern();
        stand.Setzen(true);
        // Refills the combo boxes so this row now shows the «Adresse von Hand» entry instead of
        // its old choice.
        KanalwahlenFuellen();
        Melden(Sprache.T("«{0}»: Webhook-Adresse von Hand hinterlegt. «Probe senden» zeigt, ob sie stimmt.", Sprache.T(ziel.Titel)));
    }

    /// <summary>Der allgemeine Kanal einer Art.</summary>
    private string AllgemeinKanal(Discordzweck zweck) => zweck switch
    {
        Discordzweck.Meldung => _einstellungen.DiscordKanalMeldung,
        Discordzweck.Live => _einstellungen.DiscordKanalLive,
        Discordzweck.Ergebnis => _einstellungen.DiscordKanalErgebnis,
        _ => _einstellungen.DiscordKanalWochenplan,
    };

    /// <summary>Welches Feld als bewusst geleert gilt, wenn der allgemeine Kanal einer Art
    /// abgewählt wird.</summary>
    private static string? AllgemeinFeld(Discordzweck zweck) => zweck switch
    {
        Discordzweck.Meldung => nameof(Einstellungen.DiscordMeldungWebhookGeschuetzt),
        Discordzweck.Live => nameof(Einstellungen.DiscordLiveWebhookGeschuetzt),
        Discordzweck.Ergebnis => nameof(Einstellungen.DiscordErgebnisWebhookGeschuetzt),
        _ => nameof(Einstellungen.DiscordWebhookGeschuetzt),
    };

    /// <summary>
    /// Writes the channel ID and protected webhook of one general post kind as a pair; the default
    /// branch again stands for Wochenplan.
    /// </summary>
    private void AllgemeinSetzen(Discordzweck zweck, string kanal, string webhook)
    {
        switch (zweck)
        {
            case Discordzweck.Meldung:
                _einstellungen.DiscordKanalMeldung = kanal;
                _einstellungen.DiscordMeldungWebhookGeschuetzt = webhook;
                break;
            case Discordzweck.Live:
                _einstellungen.DiscordKanalLive = kanal;
                _einstellungen.DiscordLiveWebhookGeschuetzt = webhook;
                break;
            case Discordzweck.Ergebnis:
                _einstellungen.DiscordKanalErgebnis = kanal;
                _einstellungen.DiscordErgebnisWebhookGeschuetzt = webhook;
                break;
            default:
                _einstellungen.DiscordKanalWochenplan = kanal;
                _einstellungen.DiscordWebhookGeschuetzt = webhook;
                break;
        }
    }

    /// <summary>Eigene Kanäle für ein Spiel. <paramref name="vorlage"/> null: Neuer Satz.</summary>
    private void SatzBearbeiten(Discordkanalsatz? vorlage)
    {
        // A null template opens the dialog for a new set; otherwise the set passed in is edited in
        // place.
        var fenster = new Planformular(this, vorlage == null ? Sprache.T("Kanäle für ein Spiel") : Sprache.T("Kanäle für {0}", vorlage.Name), breite: 460);
        var name = Planformular.Feld(vorlage?.Name ?? string.Empty, 260);
        // The games appear one per line; the list is only read back from this text box in the
        // validator below.
        var spielliste = Planformular.Mehrzeilig(string.Join("\n", vorlage?.Spiele ?? new List<string>()), 90);
        spielliste.MinWidth = 300;

        var auswahl = Planformular.Frei(Sendezentrale.Spiele.Spielevorrat.Namen, string.Empty, 240);
        var schalter = new Button { Content = "Dazu", Padding = new Thickness(10, 2, 10, 2) };
        // «Dazu» appends the picked name as a new line and uses it as the set name when that is
        // still empty.
        schalter.Click += (_, _) =>
        {
            var wahl = (auswahl.Text ?? string.Empty).Trim();
            if (wahl.Length == 0) return;
            spielliste.Text = (spielliste.Text.TrimEnd() + "\n" + wahl).Trim();
            if (name.Text.Trim().Length == 0) name.Text = wahl;
            auswahl.Text = string.Empty;
        };

        fenster.Zeile("Name", name, "z. B. «Hunt», «SimRacing», «WARDOGS»");
        fenster.Zeile("Spiele", spielliste, "Ein Spiel je Zeile — eine Gruppe wie «SimRacing» fasst mehrere zusammen");
        fenster.Zeile(string.Empty, fenster.Reihe(auswahl, schalter));

        if (!fenster.Zeigen(() =>
        {
            // Splits on newlines, trims, drops empty lines and removes duplicates regardless of
            // case, so "LMU\nlmu\n\n" gives ["LMU"].
            var liste = spielliste.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (liste.Count == 0) return "Mindestens ein Spiel.";
            // An empty name falls back to the first game in the list.
            if (name.Text.Trim().Length == 0) name.Text = liste[0];
            // Looks through every other set (the one being edited is skipped by reference) for a
            // game that Spielekatalog.NamenPassen matches with an entered one; when nothing
            // matches, FirstOrDefault returns a default tuple whose Name is null.
            var doppelt = _einstellungen.DiscordKanalsaetze.Where(s => !ReferenceEquals(s, vorlage))
                .SelectMany(s => s.Spiele.Select(sp => (s.Name, Spiel: sp))).FirstOrDefault(x => liste.Any(l => Sendezentrale.Spiele.Spielekatalog.NamenPassen(l, x.Spiel)));
            if (doppelt.Name != null) return Sprache.T("«{0}» hat schon eigene Kanäle («{1}»).", doppelt.Spiel, doppelt.Name);
            // The set is changed inside the validator, so this only happens once validation has
            // passed; a new set is appended to the settings only here.
            var ziel = vorlage ?? new Discordkanalsatz();
            ziel.Name = name.Text.Trim();
            ziel.Spiele = liste;
            if (vorlage == null) _einstellungen.DiscordKanalsaetze.Add(ziel);
            return null;
        }, "Übernehmen", name)) return;

        // Persist, then rebuild so the new or changed set gets its own grid.
        _sichern();
        Zeigen();
        Melden("Gespeichert — jetzt die Kanäle dieses Spiels wählen. «— wie allgemein —» nimmt die allgemeinen.");
    }

    /// <summary>Ein-/Ausschalter, der sofort greift.</summary>
    private UIElement Schalter(string text, bool wert, Action<bool> setzen, string tooltip)
    {
        var haken = new CheckBox
        {
            Content = text,
            IsChecked = wert,
            ToolTip = tooltip,
            Margin = new Thickness(34, 0, 0, 8),
        };
        // Click only fires on user interaction, so setting IsChecked when building the box does
        // not save anything.
        haken.Click += (_, _) =>
        {
            setzen(haken.IsChecked == true);
            _sichern();
        };
        return haken;
    }

    private void KanalwahlenFuellen()
    {
        // The try/finally makes sure _fuellt is reset even if a getter throws, otherwise every
        // later user selection would be ignored.
        _fuellt = true;
        try
        {
            foreach (var (ziel, wahl, _) in _kanalzeilen)
            {
                // List order: «wie allgemein» (per-game rows only), «kein Kanal», the loaded
                // channels, then if needed an entry for an unknown ID and the manual entry.
                var liste = new List<object>();
                if (ziel.MitVorgabe) liste.Add(WieAllgemeinText);
                liste.Add(KeinKanalText);
                liste.AddRange(_kanaele.Select(k => (object)k.Anzeige));
                var kanal = ziel.Kanal();
                var gewaehlt = _kanaele.FirstOrDefault(k => k.Id == kanal);
                // Die Kennung zählt — steht sie nicht in der Liste, kommt sie dennoch ins Feld
                var fremd = gewaehlt == null && kanal.Length > 0 && kanal != "aus";
                if (fremd) liste.Add("#" + kanal);
                // Von Hand eingetragene Adresse ohne Kanal-Kennung: zeigen statt «wie allgemein»
                var vonHand = kanal.Length == 0 && ziel.Webhook().Length > 0;
                if (vonHand) liste.Add(VonHandText);
                wahl.ItemsSource = liste;
                // Priority: loaded channel, unknown ID, "aus" shown as «kein Kanal», manual
                // address, then «wie allgemein» for per-game rows or «kein Kanal» for general
                // rows; for example a per-game row with no ID and no webhook shows «wie
                // allgemein».
                wahl.SelectedItem = gewaehlt?.Anzeige ?? (fremd ? "#" + kanal : kanal == "aus" ? KeinKanalText : vonHand ? VonHandText : ziel.MitVorgabe ? WieAllgemeinText : KeinKanalText);
                // General rows stay disabled until channels are loaded; per-game rows can always
                // switch between «wie allgemein» and «kein Kanal».
                wahl.IsEnabled = _kanaele.Count > 0 || ziel.MitVorgabe;

                if (wahl.SelectedItem == null && ziel.Webhook().Length > 0)
                    wahl.ToolTip = "Von Hand eingetragene Webhook-Adresse (⚙ Discord) — hier einen Kanal wählen, um sie zu ersetzen.";
            }
        }
        finally { _fuellt = false; }
    }

    // ---------------- Handeln ----------------

    private async Task KanaeleLadenAsync(bool stumm)
    {
        // When the bot is not set up, a silent call returns without a message and _kanaele keeps
        // its previous content.
        if (!Bereit) { if (!stumm) Melden("Erst Bot-Token und Server-ID eintragen (Teil 1).", warnung: true); return; }
        try
        {
            // The whole list is replaced and every row refilled, so a stored ID that vanished from
            // the server shows up as a "#id" entry.
            _kanaele = await Bot.KanaeleAsync();
            KanalwahlenFuellen();
            // Load errors are only shown when not silent; the old list stays in place.
            if (!stumm) Melden(Sprache.T("{0} Kanäle geladen.", _kanaele.Count));
        }
        catch (Exception ex) { if (!stumm) Melden(ex.Message, warnung: true); }
    }

    private async Task KanalAnlegenAsync()
    {
        // Creating channels needs the bot, unlike the manual webhook entry.
        if (!Bereit) { Melden("Erst Bot-Token und Server-ID eintragen (Teil 1).", warnung: true); return; }
        var fenster = new Planformular(this, "Neuer Kanal", breite: 420);
        var name = Planformular.Feld("events", 240);
        fenster.Zeile("Name", name, "Discord schreibt den Namen klein und ohne Leerzeichen");
        // The name must keep at least one character after trimming and stripping leading '#'; the
        // raw text is passed on to the bot.
        if (!fenster.Zeigen(() => name.Text.Trim().TrimStart('#').Length == 0 ? "Ein Name fehlt." : null, "Anlegen", name)) return;
        try
        {
            var kanal = await Bot.KanalAnlegenAsync(name.Text);
            // Reloading puts the new channel into every combo box; it is not assigned to any row
            // automatically.
            await KanaeleLadenAsync(stumm: true);
            Melden(Sprache.T("Kanal #{0} angelegt — jetzt in einer Zeile wählen.", kanal.Name));
        }
        catch (Exception ex) { Melden(ex.Message, warnung: true); }
    }

    private async Task KanalGewaehltAsync(Kanalziel ziel, ComboBox wahl, Hinterlegtzeichen stand)
    {
        // All items are strings: sentinel texts, channel display names or "#id" entries.
        var anzeige = wahl.SelectedItem as string;
        if (anzeige == null) return;

        // «Von Hand» ist ein Knopf zu jeder Zeile, kein Wert aus der Liste — die Adresse
        // bleibt genau so stehen, wie sie eingegeben wurde
        if (anzeige == VonHandText) return;

        // Both sentinels clear the stored webhook; only their channel value differs.
        if (anzeige == KeinKanalText || anzeige == WieAllgemeinText)
        {
            // Die Vorgabe bleibt eine Vorgabe — «kein Kanal» ist die bewusste Stille, «wie allgemein» löscht
            ziel.Setzen(anzeige == KeinKanalText && ziel.MitVorgabe ? "aus" : string.Empty, string.Empty);
            // Marks the general field as deliberately cleared; per-game rows have no such field.
            if (ziel.BewusstFeld != null) _einstellungen.BewusstGeleert.Add(ziel.BewusstFeld);
            _sichern();
            stand.Setzen(false);
            Melden(Sprache.T(anzeige == WieAllgemeinText ? "«{0}»: wie allgemein." : "«{0}»: kein Kanal — dorthin geht nichts.", Sprache.T(ziel.Titel)));
            return;
        }

        // Matched by display text, so an "#id" entry for an unknown channel finds nothing and
        // nothing changes.
        var kanal = _kanaele.FirstOrDefault(k => k.Anzeige == anzeige);
        // Choosing the channel already stored does not ask the bot for another webhook.
        if (kanal == null || kanal.Id == ziel.Kanal()) return;

        try
        {
            Melden(Sprache.T("Richte #{0} ein …", kanal.Name));
            // The bot returns a webhook URL for the channel; it is stored protected together with
            // the channel ID in one Setzen call.
            var webhook = await Bot.WebhookFuerKanalAsync(kanal.Id);
            ziel.Setzen(kanal.Id, EinstellungenSpeicher.Schuetzen(webhook));
            // Ein bewusstes Leeren hebt sich auf, wenn ein Kanal gewählt wird
            if (ziel.BewusstFeld != null) _einstellungen.BewusstGeleert.Remove(ziel.BewusstFeld);
            _sichern();
            // Only after a successful save is the indicator switched on; on failure the old stored
            // values remain.
            stand.Setzen(true);
            Melden(Sprache.T("«{0}» geht jetzt nach #{1}. «Probe senden» zeigt es dir.", Sprache.T(ziel.Titel), kanal.Name));
        }
        catch (Exception ex) { Melden(ex.Message, warnung: true); }
    }

    private async Task ProbeAsync(Kanalziel ziel)
    {
        // The stored value is unprotected before sending; an empty result means there is nothing
        // to send to for this row.
        var ziele = Sendezentrale.Settings.EinstellungenSpeicher.Lesen(ziel.Webhook());
        if (ziele.Length == 0) { Melden(Sprache.T("«{0}»: Erst einen Kanal wählen.", Sprache.T(ziel.Titel)), warnung: true); return; }
        // The test text is a fixed first sentence followed by the row's Probe text, both passed
        // through Sprache.Z.
        var ergebnis = await Externeziele.DiscordSendenAsync(ziele, Sprache.Z("✅ Die Sendezentrale ist mit diesem Kanal verbunden.") + " " + Sprache.Z(ziel.Probe), null);
        // On failure the result's own message is shown as a warning instead of the success text.
        Melden(ergebnis.Gut ? Sprache.T("Probe in «{0}» gesendet.", Sprache.T(ziel.Titel)) : ergebnis.Meldung, warnung: !ergebnis.Gut);
    }

    // ---------------- Felder ----------------

    private void FelderUebernehmen()
    {
        // Saves whatever is typed in the three setup fields; each method does nothing when its
        // field has not been built or has not changed.
        AnwendungMerken();
        TokenMerken();
        ServerMerken();
    }

    private void AnwendungMerken()
    {
        // Compares the trimmed text with the stored ID, so leaving the field unchanged neither
        // saves nor shows a message.
        if (_anwendung == null || _anwendung.Text.Trim() == _einstellungen.DiscordAnwendungsId) return;
        _einstellungen.DiscordAnwendungsId = _anwendung.Text.Trim();
        _sichern();
        Melden("Anwendungs-ID gespeichert.");
    }

    private void TokenMerken()
    {
        // An empty box means "keep the stored token", since the field is never prefilled.
        if (_token == null || _token.Password.Trim().Length == 0) return;
        // Compared with the unprotected stored token, so the same token pasted again is not stored
        // or reported again.
        if (Sendezentrale.Settings.EinstellungenSpeicher.Lesen(_einstellungen.DiscordBotTokenGeschuetzt) == _token.Password.Trim()) return;
        _einstellungen.DiscordBotTokenGeschuetzt = EinstellungenSpeicher.Schuetzen(_token.Password.Trim());
        // Entering a token cancels an earlier deliberate clearing of the token field.
        _einstellungen.BewusstGeleert.Remove(nameof(Einstellungen.DiscordBotTokenGeschuetzt));
        _sichern();
        _tokenStand?.Setzen(true);
        Melden("Bot-Token gespeichert.");
    }

    private void ServerMerken()
    {
        // Same rule as for the application ID: only a changed, trimmed value is stored.
        if (_server == null || _server.Text.Trim() == _einstellungen.DiscordServerId) return;
        _einstellungen.DiscordServerId = _server.Text.Trim();
        _sichern();
        Melden("Server-ID gespeichert.");
    }

    private string Zwischenablage()
    {
        // Clipboard access can throw; the error goes to the status line and an empty string is
        // returned, which callers treat like an empty clipboard.
        try { return Clipboard.ContainsText() ? Clipboard.GetText().Trim() : string.Empty; }
        catch (Exception ex) { Melden(Sprache.T("Zwischenablage: {0}", ex.Message), warnung: true); return string.Empty; }
    }

    // ---------------- Kleines ----------------

    private void Melden(string? text, bool warnung = false)
    {
        // Null clears the status line; warnings use WarnBrush, everything else MutedBrush.
        _standzeile.Text = text ?? string.Empty;
        _standzeile.Foreground = Pinsel(warnung ? "WarnBrush" : "MutedBrush");
    }

    /// <summary>
    /// Brushes and styles come from application resources by key; FindResource throws if a key is
    /// missing.
    /// </summary>
    private static System.Windows.Media.Brush Pinsel(string name) => (System.Windows.Media.Brush)Application.Current.FindResource(name);
    private static Style Stil(string name) => (Style)Application.Current.FindResource(name);
}
