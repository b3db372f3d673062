/*
 * A WPF window that walks the user through connecting Twitch or YouTube. It renders the
 * step-by-step instructions from Kanalanleitung for the chosen platform and, after any step whose
 * Anhang asks for it, inserts input fields, a sign-in button or a disconnect button. Values typed
 * into the fields are written into the shared Einstellungen object and persisted through the
 * injected save callback. That happens when a field loses focus, on a tab switch, before sign-in
 * and when the window closes. Sign-in and optionally disconnect are delegated to callbacks from
 * the caller, and every outcome is reported in the status line at the bottom. Zeigen rebuilds the
 * whole content area, so all references to field controls are reset with each rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using WpfButton = System.Windows.Controls.Button;
using WpfButtons = System.Windows.MessageBoxButton;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfResult = System.Windows.MessageBoxResult;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace Sendezentrale.App;

/// <summary>
/// Twitch und YouTube im Fenster verbinden: die Anleitung läuft hier mit, daneben
/// stehen die Eingabefelder, die Anmeldung und das Trennen.
/// Trennen räumt die Anmeldung wieder auf.
/// </summary>
public sealed class Kanalhilfe : Window
{
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Runs the sign-in for the given platform with this window as owner; a null result is treated
    /// below as a cancelled sign-in, otherwise the result is shown as the connected name.
    /// </summary>
    private readonly Func<Window, string, Task<string?>> _anmelden;
    /// <summary>
    /// Yields the account status text for a platform, shown next to each sign-in button and
    /// refreshed after a sign-in.
    /// </summary>
    private readonly Func<string, string> _kontostand;
    /// <summary>
    /// Persists the settings; called after every change this window makes to them.
    /// </summary>
    private readonly Action _sichern;
    /// <summary>
    /// Optional; when set it replaces the built-in disconnect and returns the message for the
    /// status line.
    /// </summary>
    private readonly Func<string, string>? _trennen;
    private readonly StackPanel _inhalt = new();
    private readonly ScrollViewer _rollbalken = new() { VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto };
    private readonly TextBlock _standzeile = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0)
    };
    private readonly WpfButton _reiterTwitch = new() { Content = "Twitch", MinWidth = 110 };
    private readonly WpfButton _reiterYouTube = new() { Content = "YouTube", MinWidth = 110, Margin = new Thickness(6, 0, 0, 0) };
    /// <summary>
    /// Holds only "twitch" or "youtube", because the constructor and both tab buttons set no other
    /// value.
    /// </summary>
    private string _plattform;
    /// <summary>
    /// The field controls of the current view; null when the current steps contain no fields step,
    /// and cleared on every rebuild.
    /// </summary>
    private WpfTextBox? _idFeld;
    private PasswordBox? _geheimnisFeld;
    private Hinterlegtzeichen? _geheimnisStand;
    /// <summary>
    /// Every sign-in button with its status text in the current view, so one click can disable all
    /// of them and a result can refresh all of them.
    /// </summary>
    private readonly List<(WpfButton, TextBlock)> _anmeldungen = new();

    public Kanalhilfe(Einstellungen einstellungen, string plattform,
        Func<Window, string, Task<string?>> anmelden, Func<string, string> kontostand,
        Action sichern, Func<string, string>? trennen = null)
    {
        _einstellungen = einstellungen;
        _anmelden = anmelden;
        _kontostand = kontostand;
        _sichern = sichern;
        _trennen = trennen;
        // Only the exact string "youtube" opens the YouTube tab; anything else, e.g. "YouTube"
        // with capitals, falls back to Twitch.
        _plattform = plattform == "youtube" ? "youtube" : "twitch";

        Title = "Twitch und YouTube verbinden";
        Width = 760;
        Height = 760;
        MinWidth = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Brushes and styles are looked up in the application resources, so the window needs a
        // running Application that defines these keys.
        Background = Pinsel("BgBrush");
        Content = Geruest();
        Zeigen();

        // Schließen auf dem Kreuz speichert nach — wer nur fertig gelesen hat, muss
        // kein zweites Mal ausfüllen.
        Closing += (_, _) => FelderUebernehmen();
    }

    private DockPanel Geruest()
    {
        var wurzel = new DockPanel { Margin = new Thickness(24) };

        var kopf = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        kopf.Children.Add(new TextBlock { Text = "Twitch und YouTube verbinden", Style = Stil("Titel") });

        var reiter = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // Pending field values are taken over before switching, because Zeigen throws the current
        // field controls away.
        _reiterTwitch.Click += (_, _) => { FelderUebernehmen(); _plattform = "twitch"; Zeigen(); };
        _reiterYouTube.Click += (_, _) => { FelderUebernehmen(); _plattform = "youtube"; Zeigen(); };
        reiter.Children.Add(_reiterTwitch);
        reiter.Children.Add(_reiterYouTube);
        kopf.Children.Add(reiter);
        DockPanel.SetDock(kopf, Dock.Top);
        wurzel.Children.Add(kopf);

        var fuss = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var schliessen = new WpfButton { Content = "Schliessen", MinWidth = 120, IsCancel = true };
        schliessen.Click += (_, _) => Close();
        DockPanel.SetDock(schliessen, Dock.Right);
        fuss.Children.Add(schliessen);
        // The status line is added after the docked close button and without a dock of its own, so
        // as the last child it fills the width left of the button.
        _standzeile.Style = Stil("Klein");
        _standzeile.VerticalAlignment = WpfVerticalAlignment.Center;
        _standzeile.Margin = new Thickness(0, 0, 12, 0);
        fuss.Children.Add(_standzeile);
        DockPanel.SetDock(fuss, Dock.Bottom);
        wurzel.Children.Add(fuss);

        // Added last without a dock, the scroll area fills the space between the header and the
        // footer.
        _rollbalken.Content = _inhalt;
        wurzel.Children.Add(_rollbalken);

        return wurzel;
    }

    private void Zeigen()
    {
        var youtube = _plattform == "youtube";
        Reiterfarbe(_reiterTwitch, !youtube);
        Reiterfarbe(_reiterYouTube, youtube);

        // Old references are dropped so that FelderUebernehmen and the sign-in loop never touch
        // controls from the previous platform.
        _inhalt.Children.Clear();
        _anmeldungen.Clear();
        _idFeld = null;
        _geheimnisFeld = null;
        _geheimnisStand = null;

        Schritte(Kanalanleitung.Schritte(_plattform), youtube);

        // Die zusätzlichen Abschnitte stehen nach der Anleitung.
        foreach (var abschnitt in Kanalanleitung.Zusatzabschnitte(_plattform))
        {
            _inhalt.Children.Add(new Border
            {
                BorderBrush = Pinsel("LineBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 10, 0, 12),
                Padding = new Thickness(0, 12, 0, 0),
                Child = new TextBlock { Text = Sprache.T(abschnitt.Titel).ToUpperInvariant(), Style = Stil("TileLabel") }
            });
            // Each extra section starts numbering again at 1, because Schritte numbers by position
            // within the list it is given.
            Schritte(abschnitt.Schritte, youtube);
        }

        // Each rebuild clears the status line; a message meant to survive a rebuild has to be set
        // afterwards, as the disconnect handler does.
        Melden(null);
    }

    private void Schritte(IReadOnlyList<Anleitungsschritt> schritte, bool youtube)
    {
        for (var i = 0; i < schritte.Count; i++)
        {
            // The shown number is the index plus one; the callback lets the step content write
            // into the status line, optionally as a warning.
            _inhalt.Children.Add(Anleitungsbausteine.Schrittzeile((i + 1).ToString(),
                Anleitungsbausteine.Schrittinhalt(schritte[i], (text, warnung) => Melden(text, warnung))));
            // Other Anhang values add nothing after the step text.
            switch (schritte[i].Anhang)
            {
                case Schrittanhang.Felder:
                    _inhalt.Children.Add(Felder(youtube));
                    break;
                case Schrittanhang.Anmeldung:
                    _inhalt.Children.Add(Anmeldung(youtube));
                    break;
                case Schrittanhang.Trennen:
                    _inhalt.Children.Add(Trennen(youtube));
                    break;
            }
        }
    }

    private Border Felder(bool youtube)
    {
        var raster = new Grid();
        // Three columns: a fixed 130-unit label column, a stretching field column and an
        // auto-sized column for the paste button.
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var id = new WpfTextBox
        {
            Text = youtube ? _einstellungen.YouTubeClientId : _einstellungen.TwitchClientId,
            Margin = new Thickness(0, 3, 0, 3)
        };
        // Saves as soon as the box loses focus; ClientIdMerken returns early on an unchanged
        // value, so repeated focus changes do not save again.
        id.LostFocus += (_, _) => ClientIdMerken(youtube, id.Text);
        _idFeld = id;
        Feld(raster, 0, "Client-ID", id, () =>
        {
            var text = Zwischenablage();
            // An empty clipboard leaves the field untouched instead of clearing it.
            if (string.IsNullOrEmpty(text)) { Melden("Die Zwischenablage ist leer.", true); return; }
            id.Text = text;
            ClientIdMerken(youtube, id.Text);
        });
        if (youtube)
        {
            var geheimnis = new PasswordBox { Margin = new Thickness(0, 3, 0, 3) };
            // The stored secret is never put into the box; the box starts empty, and only the
            // tooltip and the Hinterlegtzeichen show that a value exists.
            if (_einstellungen.YouTubeGeheimnisGeschuetzt.Length > 0)
                geheimnis.ToolTip = "Ist schon hinterlegt — nur ausfüllen, um ihn zu ersetzen.";
            // Because GeheimnisMerken ignores blank input, emptying this box and leaving it never
            // removes the stored secret.
            geheimnis.LostFocus += (_, _) => GeheimnisMerken(geheimnis.Password);
            _geheimnisFeld = geheimnis;
            // Starts as stored when a protected value is already present.
            _geheimnisStand = new Hinterlegtzeichen(_einstellungen.YouTubeGeheimnisGeschuetzt.Length > 0)
                { Margin = new Thickness(10, 0, 2, 0) };
            var zeile = new DockPanel();
            DockPanel.SetDock(_geheimnisStand, Dock.Right);
            zeile.Children.Add(_geheimnisStand);
            zeile.Children.Add(geheimnis);
            Feld(raster, 1, "Clientschlüssel", zeile, () =>
            {
                var text = Zwischenablage();
                if (string.IsNullOrEmpty(text)) { Melden("Die Zwischenablage ist leer.", true); return; }
                geheimnis.Password = text;
                GeheimnisMerken(geheimnis.Password);
            });

            // Wer die Datei hat (der Download-Knopf des OAuth-Clients), schluckt beide Zeilen auf einmal.
            var datei = new WpfButton
            {
                Content = "Aus JSON-Datei …",
                Margin = new Thickness(0, 6, 0, 3),
                HorizontalAlignment = WpfHorizontalAlignment.Left,
                ToolTip = "Die Datei, die Google bei der OAuth-Client-ID zum Herunterladen anbietet (client_secret_….json)"
            };
            datei.Click += (_, _) =>
            {
                var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Sprache.T("JSON-Datei von Google"),
                    Filter = Sprache.T("Google-Anmeldedaten|*.json|Alle Dateien|*.*"),
                    InitialDirectory = !string.IsNullOrEmpty(profil) && Directory.Exists(Path.Combine(profil, "Downloads"))
                        ? Path.Combine(profil, "Downloads")
                        : null
                };
                // A cancelled dialog returns false or null, and nothing changes.
                if (dialog.ShowDialog(this) != true) return;
                try
                {
                    // Parse, I/O and access errors are shown in the status line; any other
                    // exception type is not caught here.
                    var werte = Googleclientdatei.Lesen(File.ReadAllText(dialog.FileName));
                    // Both values go through the same save paths as typing or pasting, so each is
                    // saved and reported once.
                    id.Text = werte.ClientId;
                    ClientIdMerken(youtube, id.Text);
                    geheimnis.Password = werte.Schluessel;
                    GeheimnisMerken(geheimnis.Password);
                    Melden(Sprache.T("Client-ID und Clientschlüssel aus «{0}» übernommen.", Path.GetFileName(dialog.FileName)));
                }
                catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
                {
                    Melden(ex.Message, true);
                }
            };
            // A third auto-height row: Feld already added rows 0 and 1, so index 2 places the
            // button under the key field in the field column.
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(datei, 2);
            Grid.SetColumn(datei, 1);
            raster.Children.Add(datei);
        }

        // The left margin of 34 indents the block against the numbered step rows; the sign-in and
        // disconnect rows use the same indent.
        var rahmen = new Border
        {
            Background = Pinsel("TileBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(34, 0, 0, 14),
            Child = raster
        };
        return rahmen;
    }

    private UIElement Anmeldung(bool youtube)
    {
        var reihe = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(34, 0, 0, 14) };
        var knopf = new WpfButton { Content = Anmeldetext(youtube), Style = Stil("Hauptknopf"), MinWidth = 180 };
        var stand = new TextBlock
        {
            Text = _kontostand(_plattform), Foreground = Pinsel("AccentBrush"),
            VerticalAlignment = WpfVerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 440
        };
        // Registered so that a click on any sign-in button can disable and later refresh every one
        // in this view.
        _anmeldungen.Add((knopf, stand));
        knopf.Click += async (_, _) =>
        {
            // Takes over typed values first, because a field that still has focus has not yet
            // raised LostFocus and would otherwise be checked with its old value.
            FelderUebernehmen();
            // Step number for the hint: the 0-based index of the first fields step plus one, e.g.
            // fields after the third step gives index 2 and "Schritt 3"; without a fields step the
            // result is 0.
            var felderSchritt = Kanalanleitung.Schritte(_plattform).ToList().FindIndex(s => s.Anhang == Schrittanhang.Felder) + 1;
            // YouTube needs a client ID and a stored secret, Twitch only a client ID; the ID is
            // checked trimmed, the secret only by the length of its protected form.
            var fehlt = youtube
                ? (_einstellungen.YouTubeClientId.Trim().Length == 0
                    ? Sprache.T("Erst die Client-ID einfügen (Schritt {0}).", felderSchritt)
                    : _einstellungen.YouTubeGeheimnisGeschuetzt.Length == 0
                        ? Sprache.T("Erst den Clientschlüssel einfügen (Schritt {0}).", felderSchritt)
                        : null)
                : _einstellungen.TwitchClientId.Trim().Length == 0
                    ? Sprache.T("Erst die Client-ID einfügen (Schritt {0}).", felderSchritt)
                    : null;
            if (fehlt != null) { Melden(fehlt, true); return; }
            // All sign-in buttons stay disabled while the await runs, so a second sign-in cannot
            // start in parallel.
            foreach (var (b, _) in _anmeldungen) b.IsEnabled = false;
            try
            {
                Melden(Sprache.T("Hole den Anmeldecode von {0} …", youtube ? "Google" : "Twitch"));
                // The await resumes on the UI thread, so the controls can be updated right after
                // it.
                var name = await _anmelden(this, _plattform);
                // Danach zeigen alle Knöpfe und Stände den neuen Kontostand.
                AnmeldungenNachziehen(youtube);
                // A null name means the sign-in was cancelled and is shown as a warning.
                Melden(name == null ? "Anmeldung abgebrochen." : Sprache.T("Verbunden: {0}.", name), name == null);
            }
            catch (Exception ex)
            {
                Melden(Sprache.T("Die Anmeldung ging schief: {0}", ex.Message), true);
            }
            finally
            {
                // Re-enabled in finally, so the buttons come back after an error as well.
                foreach (var (b, _) in _anmeldungen) b.IsEnabled = true;
            }
        };
        reihe.Children.Add(knopf);
        reihe.Children.Add(stand);
        return reihe;
    }

    // Ab dem zweiten YouTube-Kanal sagt der Knopf, was er tut.
    private string Anmeldetext(bool youtube)
        => youtube ? (_einstellungen.YouTubeKonten.Count > 0 ? "Weiteren Kanal verbinden" : "Bei YouTube anmelden")
                   : "Bei Twitch anmelden";

    /// <summary>
    /// The youtube flag decides the button text, while the status text is always fetched for the
    /// current platform.
    /// </summary>
    private void AnmeldungenNachziehen(bool youtube)
    {
        foreach (var (knopf, stand) in _anmeldungen)
        {
            knopf.Content = Anmeldetext(youtube);
            stand.Text = _kontostand(_plattform);
        }
    }

    private UIElement Trennen(bool youtube)
    {
        var knopf = new WpfButton
        {
            Content = "In der Sendezentrale trennen",
            MinWidth = 180,
            Margin = new Thickness(34, 0, 0, 14),
            HorizontalAlignment = WpfHorizontalAlignment.Left,
            ToolTip = youtube
                ? "Meldet alle YouTube-Kanäle ab und leert Client-ID und Clientschlüssel — auf YouTube selbst bleibt alles stehen"
                : "Meldet bei Twitch ab und leert die Client-ID — auf Twitch selbst bleibt alles stehen"
        };
        knopf.Click += (_, _) =>
        {
            var wen = youtube ? Sprache.T("Alle YouTube-Kanäle ({0}) abmelden und Client-ID und Clientschlüssel löschen?", _einstellungen.YouTubeKonten.Count)
                              : Sprache.T("Bei Twitch abmelden und die Client-ID löschen?");
            // The default answer is No, and any result other than Yes, including closing the box,
            // aborts without changing anything.
            if (WpfMessageBox.Show(this, wen + "\n\n" + Sprache.T("Danach ist die Verbindung neu einzurichten. Videos, Sendungen und der Zeitplan auf der Plattform bleiben, wie sie sind."),
                    Sprache.T("Von vorne anfangen"), WpfButtons.YesNo, System.Windows.MessageBoxImage.Question,
                    System.Windows.MessageBoxResult.No) != WpfResult.Yes)
                return;
            string meldung;
            try
            {
                // With a callback, that callback does the clearing and saving; without one, the
                // settings are cleared in place via Kanaltrennung and then saved here.
                if (_trennen != null)
                {
                    meldung = _trennen(_plattform);
                }
                else
                {
                    if (youtube) Kanaltrennung.YouTube(_einstellungen);
                    else Kanaltrennung.Twitch(_einstellungen);
                    _sichern();
                    meldung = youtube ? "YouTube getrennt." : "Twitch getrennt.";
                }
            }
            catch (Exception ex)
            {
                // After a failure the view is not rebuilt, so the fields keep their current
                // content.
                Melden(Sprache.T("Trennen ging schief: {0}", ex.Message), true);
                return;
            }
            // Zeigen() baut neu auf — die Rollposition bleibt dabei stehen.
            var verschiebung = _rollbalken.VerticalOffset;
            Zeigen();
            _rollbalken.ScrollToVerticalOffset(verschiebung);
            // Set after Zeigen, because the rebuild empties the status line.
            Melden(meldung);
        };
        return knopf;
    }

    /// <summary>Feldname, Feld und Einfüge-Knopf in einer neuen Zeile des Rasters.</summary>
    private static void Feld(Grid raster, int zeile, string name, FrameworkElement feld, Action einfuegen)
    {
        // Adds one row per call, so callers must pass row indexes in the order the rows are added:
        // 0 first, then 1.
        raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var ueberschrift = new TextBlock { Text = name, Style = Stil("Feldname"), VerticalAlignment = WpfVerticalAlignment.Center };
        Grid.SetRow(ueberschrift, zeile);
        raster.Children.Add(ueberschrift);

        Grid.SetRow(feld, zeile);
        Grid.SetColumn(feld, 1);
        raster.Children.Add(feld);

        var knopf = new WpfButton
        {
            Content = "Einfügen",
            Margin = new Thickness(8, 3, 0, 3),
            ToolTip = "Aus der Zwischenablage einfügen"
        };
        knopf.Click += (_, _) => einfuegen();
        Grid.SetRow(knopf, zeile);
        Grid.SetColumn(knopf, 2);
        raster.Children.Add(knopf);
    }

    /// <summary>
    /// Takes over the value of a field that may still have focus; it runs on a tab switch, before
    /// sign-in and when the window closes.
    /// </summary>
    private void FelderUebernehmen()
    {
        var youtube = _plattform == "youtube";
        if (_idFeld != null)
            ClientIdMerken(youtube, _idFeld.Text);
        // The secret field exists only on the YouTube view.
        if (youtube && _geheimnisFeld != null)
            GeheimnisMerken(_geheimnisFeld.Password);
    }

    // Speichern, sobald ein Feld seinen Fokus verliert.
    private void ClientIdMerken(bool youtube, string text)
    {
        // The trimmed text is compared with the stored ID; an equal value neither saves nor
        // reports, and a blank entry stores an empty ID and reports it as cleared.
        var id = text.Trim();
        if (youtube ? id == _einstellungen.YouTubeClientId : id == _einstellungen.TwitchClientId)
            return;
        if (youtube) _einstellungen.YouTubeClientId = id;
        else _einstellungen.TwitchClientId = id;
        _sichern();
        Melden(id.Length == 0 ? "Client-ID geleert." : "Client-ID gespeichert.");
    }

    private void GeheimnisMerken(string geheimnis)
    {
        // Blank input is ignored, so the stored secret cannot be cleared through this path.
        if (geheimnis.Trim().Length == 0) return;
        // Reads back the stored value and compares it with the trimmed input, so an unchanged
        // secret is not protected and saved again.
        if (EinstellungenSpeicher.Lesen(_einstellungen.YouTubeGeheimnisGeschuetzt) == geheimnis.Trim())
            return;
        _einstellungen.YouTubeGeheimnisGeschuetzt = EinstellungenSpeicher.Schuetzen(geheimnis.Trim());
        // The secret's name is removed from BewusstGeleert, so it no longer counts as deliberately
        // emptied.
        _einstellungen.BewusstGeleert.Remove(nameof(Einstellungen.YouTubeGeheimnisGeschuetzt));
        _sichern();
        // Switches the indicator to stored; it is null when no YouTube field row is shown.
        _geheimnisStand?.Setzen(true);
        Melden("Clientschlüssel gespeichert.");
    }

    private string Zwischenablage()
    {
        try
        {
            // Returns the trimmed text, or an empty string when the clipboard holds no text.
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText().Trim() : string.Empty;
        }
        catch (Exception ex)
        {
            // A clipboard access error is reported and treated like an empty clipboard.
            Melden(Sprache.T("Zwischenablage: {0}", ex.Message), true);
            return string.Empty;
        }
    }

    private void Melden(string? text, bool warnung = false)
    {
        // Null clears the line; a warning is shown in the warning colour, anything else in the
        // muted one.
        _standzeile.Text = text ?? string.Empty;
        _standzeile.Foreground = Pinsel(warnung ? "WarnBrush" : "MutedBrush");
    }

    /// <summary>
    /// The active tab gets the accent border, normal text colour and semi-bold type; the inactive
    /// one looks muted.
    /// </summary>
    private void Reiterfarbe(WpfButton knopf, bool aktiv)
    {
        knopf.BorderBrush = Pinsel(aktiv ? "AccentBrush" : "LineBrush");
        knopf.Foreground = Pinsel(aktiv ? "TextBrush" : "MutedBrush");
        knopf.FontWeight = aktiv ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
    }

    private static System.Windows.Media.Brush Pinsel(string name) => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(name);
    private static System.Windows.Style Stil(string name) => (System.Windows.Style)System.Windows.Application.Current.FindResource(name);
}
