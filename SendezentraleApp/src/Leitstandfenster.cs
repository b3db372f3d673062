using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;
using static Sendezentrale.Twitch.Leitstand;

namespace Sendezentrale.App;

/// <summary>
/// Ein kleines, immer im Vordergrund schwebendes Leitstandfenster auf dem Spiel.
///
/// Es zeigt die Kennzahlen des Streams und wichtige Ereignisse. Von hier aus stoesst es
/// Aktionen an, etwa Werbepausen, Marker und Clips.
///
/// Damit Klicks ans Spiel gehen koennen, ist das Fenster absichtlich passiv: es nimmt den
/// Fokus nicht an (WS_EX_NOACTIVATE) und kann nicht aktiviert werden. Unsere Knoepfe laufen
/// trotzdem, denn WPF reagiert auf Maus-Ereignisse unabhaengig vom Fokus.
/// </summary>
public sealed class Leitstandfenster : Window
{
    // Fensterstile: transparent macht das Fenster klickdurchlaessig, die anderen halten es
    // ausser Fokus und ausserhalb der Taskleiste und des Alt-Tab-Wechslers.
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolwindow = 0x80;
    private const int WsExNoactivate = 0x08000000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Alpha 230 of 255 lets the game show faintly through the panel and notices.
    /// </summary>
    private static readonly Brush Grund = new SolidColorBrush(Color.FromArgb(230, 11, 15, 20));
    private static readonly Brush Kachelgrund = new SolidColorBrush(Color.FromArgb(255, 22, 27, 34));
    private static readonly Brush Gelb = new SolidColorBrush(Color.FromRgb(240, 180, 41));
    private static readonly Brush Rot = new SolidColorBrush(Color.FromRgb(248, 81, 73));
    private static readonly Brush Gruen = new SolidColorBrush(Color.FromRgb(63, 185, 80));

    private readonly Brush _text;
    private readonly Brush _leise;
    private readonly Brush _akzent;
    private readonly WrapPanel _kacheln;
    /// <summary>
    /// Ordinal keys, in the same order as the tiles in _kacheln; Zeigen relies on this order.
    /// </summary>
    private readonly Dictionary<string, (Border Rahmen, TextBlock Wert, TextBlock Titel)> _felder =
        new(StringComparer.Ordinal);

    private readonly WrapPanel _knoepfe;
    private readonly TextBlock _hinweis;
    private readonly StackPanel _meldungen;
    private readonly StackPanel _kopf;
    private readonly StackPanel _kopfKnoepfe;
    private readonly TextBlock _titel;
    private readonly DockPanel _leiste;
    private readonly Button _schloss;
    private readonly Button _durch;
    private readonly Button _drehen;
    private readonly Button _verschieben;
    private readonly Button _werbungStarten;
    private bool _senkrecht;
    private readonly DispatcherTimer _bestaetigung;

    private bool _gesperrt;
    private bool _durchklicken;
    /// <summary>
    /// Stays false until Loaded, so LocationChanged during showing is not reported.
    /// </summary>
    private bool _bereit; // LocationChanged feuert beim Einblenden

    /// <summary>Laenge einer Werbepause in Sekunden — ein fester Wert, nicht frei einstellbar.</summary>
    public const int Werbesekunden = 60;

    /// <summary>Spaltenbreite der senkrechten Darstellung.</summary>
    private const double Spalte = 164;

    /// <summary>Die Ausrichtung hat sich geaendert; der Nutzer hat sie selbst gewaehlt.</summary>
    public event Action<bool>? AusrichtungGeaendert;

    /// <summary>Wurde das Fenster verschoben? Der Aufrufer soll den Platz merken.</summary>
    public event Action<double, double>? PlatzGeaendert;

    /// <summary>Sperre an oder aus.</summary>
    public event Action<bool>? GesperrtGeaendert;

    /// <summary>Durchklicken an oder aus.</summary>
    public event Action<bool>? DurchklickenGeaendert;

    /// <summary>Verschiebt die naechste Werbepause um fuenf Minuten.</summary>
    public event Action? WerbungVerschieben;

    /// <summary>
    /// Startet eine Werbepause **jetzt** (60 s). Zweimal zu klicken ist Absicht: ein mis-
    /// geklickter Knopf darf nicht sofort eine Pause ausloesen.
    /// </summary>
    public event Action? WerbungStarten;

    /// <summary>Setzt einen Stream-Marker an diese Stelle.</summary>
    public event Action? MarkerSetzen;

    /// <summary>Erstellt einen kurzen Clip der letzten Sekunden.</summary>
    public event Action? ClipErstellen;

    /// <summary>
    /// links and oben are screen coordinates used as given. The flags set the initial state without
    /// raising the change events.
    /// </summary>
    public Leitstandfenster(double links, double oben, bool gesperrt, bool durchklicken, bool senkrecht = false)
    {
        _gesperrt = gesperrt;
        _durchklicken = durchklicken;
        _senkrecht = senkrecht;

        _text = (Brush)Application.Current.FindResource("TextBrush");
        _leise = (Brush)Application.Current.FindResource("MutedBrush");
        _akzent = (Brush)Application.Current.FindResource("AccentBrush");

        Title = "Sendezentrale — Leitstand";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // WPF must not activate the window on Show either, in addition to the no-activate style.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // The window sizes itself to its content, so every orientation or tile change resizes it
        // with no further code.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = links;
        Top = oben;

        _kacheln = new WrapPanel { MaxWidth = 1100 };

        var rahmen = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Grund,
            BorderBrush = new SolidColorBrush(Color.FromArgb(176, 139, 124, 246)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
        };

        _knoepfe = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        _hinweis = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        _meldungen = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 380,
        };

        _kopf = new StackPanel
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, // damit der ganze Kopf greift, nicht nur der Text
        };
        _titel = new TextBlock
        {
            Text = "LEITSTAND",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = _akzent,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _kopf.Children.Add(_titel);
        var kopfKnoepfe = _kopfKnoepfe = new StackPanel { Orientation = Orientation.Horizontal };
        _schloss = Klein("🔓");
        _schloss.Click += (_, _) =>
        {
            GesperrtSetzen(!_gesperrt);
            // The event is raised after the state changes, so receivers see the new value.
            GesperrtGeaendert?.Invoke(_gesperrt);
        };
        _durch = Klein("⇢");
        _durch.Click += (_, _) =>
        {
            // This button only switches click-through on. Once it is on, the window no longer
            // receives clicks, so switching it off has to happen from the settings.
            DurchklickenSetzen(true);
            DurchklickenGeaendert?.Invoke(true);
        };
        var schliessen = Klein("✕");
        schliessen.ToolTip = "Leitstand schliessen — wieder öffnen unter ⚙ Leitstand";
        schliessen.Click += (_, _) => Close();
        _drehen = Klein("⇅");
        // The new orientation is passed on so the caller can store the user's choice.
        _drehen.Click += (_, _) => { AusrichtungSetzen(!_senkrecht); AusrichtungGeaendert?.Invoke(_senkrecht); return; };
        kopfKnoepfe.Children.Add(_schloss);
        kopfKnoepfe.Children.Add(_durch);
        kopfKnoepfe.Children.Add(_drehen);
        kopfKnoepfe.Children.Add(schliessen);
        _kopf.Children.Add(kopfKnoepfe);

        // Mit gedrueckter Maustaste verschieben, solange die Position nicht gesperrt ist.
        _kopf.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove requires the left button to still be pressed. If the release was already
            // missed, it throws InvalidOperationException, which is ignored here.
            if (_gesperrt || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch (InvalidOperationException) { /* loslassen wurde verpasst */ }
        };

        _verschieben = Knopf("Werbung +5 min", "Die nächste Werbepause um 5 Minuten verschieben");
        _verschieben.Click += (_, _) => WerbungVerschieben?.Invoke();
        _werbungStarten = Knopf(Sprache.T("Werbung {0} s", Werbesekunden), "Jetzt eine Werbepause starten — zweiter Klick bestätigt");
        _werbungStarten.Click += (_, _) =>
        {
            // First click only arms the timer and relabels the button. A second click while the
            // timer is still running starts the ad break. If the timer ticks first, the button
            // resets and the next click arms it again.
            if (!_bestaetigung.IsEnabled)
            {
                _werbungStarten.Content = "Wirklich? Klick";
                _werbungStarten.Foreground = Gelb;
                _bestaetigung.Start();
                return;
            }
            // Reset before raising the event so the button is back to its normal state even if a
            // handler throws or takes long.
            BestaetigungZurueck();
            WerbungStarten?.Invoke();
        };
        // The click handler above reads this timer, but it can only run after the constructor has
        // finished, so the field is always set by then. Four seconds is the window in which a
        // second click counts as confirmation.
        _bestaetigung = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _bestaetigung.Tick += (_, _) => BestaetigungZurueck();
        var markerKnopf = Knopf("Marker", "Einen Stream-Marker an dieser Stelle setzen");
        markerKnopf.Click += (_, _) => MarkerSetzen?.Invoke();
        var clipKnopf = Knopf("Clip", "Einen Twitch-Clip der letzten Sekunden anlegen");
        clipKnopf.Click += (_, _) => ClipErstellen?.Invoke();
        foreach (var k in new[] { _verschieben, _werbungStarten, markerKnopf, clipKnopf })
            _knoepfe.Children.Add(k);

        var inhalt = new StackPanel();
        inhalt.Children.Add(_kacheln);
        inhalt.Children.Add(_knoepfe);
        inhalt.Children.Add(_hinweis);

        var leiste = _leiste = new DockPanel();
        leiste.Children.Add(_kopf);
        leiste.Children.Add(inhalt);
        rahmen.Child = leiste;
        rahmen.HorizontalAlignment = HorizontalAlignment.Left;
        var glas = rahmen;

        var stapel = new StackPanel();
        stapel.Children.Add(glas);
        stapel.Children.Add(_meldungen);
        Content = stapel;

        _hinweis.Foreground = Gelb;

        // Erst zusammenbauen, dann sichtbar machen — nur so greift die senkrechte Stellung
        // schon beim allerersten Zeigen.
        Anordnen();
        ZustandZeigen();

        // Klickdurchlaessig und ausser Fokus muss vor dem ersten Aktivieren stehen, sonst
        // stiehlt das Fenster dem Spiel beim Einblenden den Fokus.
        SourceInitialized += (_, _) => FensterstilSetzen();
        // Left and Top are set in the constructor and the window fires LocationChanged while it
        // first appears. Only moves after Loaded are reported, so the stored position is not
        // overwritten at startup.
        Loaded += (_, _) => _bereit = true;
        LocationChanged += (_, _) => { if (_bereit) PlatzGeaendert?.Invoke(Left, Top); };
        // Stop the confirmation timer so it cannot tick into a closed window.
        Closed += (_, _) => _bestaetigung.Stop();
    }

    private void BestaetigungZurueck()
    {
        _bestaetigung.Stop();
        // The label follows the orientation: "60 s" in the column, the full text in the bar.
        _werbungStarten.Content = _senkrecht ? $"{Werbesekunden} s" : Sprache.T("Werbung {0} s", Werbesekunden);
        // ClearValue instead of setting a brush, so the button falls back to its styled foreground
        // rather than a fixed colour.
        _werbungStarten.ClearValue(Control.ForegroundProperty);
    }

    /// <summary>Liegt die Leiste oder die Spalte?</summary>
    public bool Senkrecht => _senkrecht;

    /// <summary>Wechselt zwischen Leiste und Spalte.</summary>
    public void AusrichtungSetzen(bool senkrecht)
    {
        // Nothing to do if the orientation is unchanged, so no relayout happens.
        if (_senkrecht == senkrecht) return;
        _senkrecht = senkrecht;
        Anordnen();
    }

    /// <summary>
    /// Ordnet den Inhalt in die eingestellte Richtung. Die Kacheln setzen sich selbst um;
    /// hier geht es um den Kopf, um die Breite und um die Zeichen.
    /// </summary>
    private void Anordnen()
    {
        DockPanel.SetDock(_kopf, _senkrecht ? Dock.Top : Dock.Left);
        _kopf.Orientation = _senkrecht ? Orientation.Horizontal : Orientation.Vertical;
        _kopf.Margin = _senkrecht ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 8, 0);
        _titel.Margin = _senkrecht ? new Thickness(0, 0, 8, 0) : new Thickness(0, 0, 0, 4);

        // 164 in the column, 1100 in the bar, before tiles wrap to the next row.
        _kacheln.MaxWidth = _senkrecht ? Spalte : 1100;
        // Tiles that already exist get their width re-applied for the new orientation. New tiles
        // get it in Zeigen.
        foreach (var (rahmen, _, _) in _felder.Values) Kachelbreite(rahmen);

        // Senkrecht stehen die Knoepfe untereinander; das sind zwei Spalten statt vier.
        _knoepfe.MaxWidth = _senkrecht ? Spalte : double.PositiveInfinity;
        _verschieben.Content = _senkrecht ? "+5 min" : "Werbung +5 min";
        // While a confirmation is armed, the "Wirklich? Klick" text must stay. BestaetigungZurueck
        // picks the label for the current orientation once the timer ends.
        if (!_bestaetigung.IsEnabled)
            _werbungStarten.Content = _senkrecht ? $"{Werbesekunden} s" : Sprache.T("Werbung {0} s", Werbesekunden);
        foreach (var k in _knoepfe.Children.OfType<Button>())
        {
            // NaN means automatic width in the bar. In the column, 78 plus the 4 right margin is
            // 82, so two buttons fit in the 164 column.
            k.Width = _senkrecht ? 78 : double.NaN;
            k.Margin = _senkrecht ? new Thickness(0, 0, 4, 4) : new Thickness(0, 0, 4, 0);
        }
        _hinweis.MaxWidth = _senkrecht ? Spalte : 700;
        _meldungen.Width = _senkrecht ? 180 : 380;
        _drehen.ToolTip = _senkrecht ? "Waagrecht als Leiste darstellen" : "Senkrecht als Spalte darstellen";
    }

    /// <summary>Senkrecht brauchen die Kacheln eine feste Breite, sonst liegen zwei nebeneinander.</summary>
    private void Kachelbreite(Border rahmen)
        => rahmen.Width = _senkrecht ? Spalte - 4 : double.NaN;

    private static Button Klein(string text)
    {
        var knopf = new Button
        {
            Content = text,
            Padding = new Thickness(5, 0, 5, 0),
            FontSize = 11,
            MinWidth = 0,
            MinHeight = 0,
            Margin = new Thickness(0, 0, 3, 0),
        };
        return knopf;
    }

    private static Button Knopf(string text, string hinweis)
    {
        var knopf = new Button
        {
            Content = text,
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            MinWidth = 0,
            MinHeight = 0,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = hinweis,
        };
        return knopf;
    }

    /// <summary>Zeigt die Kennzahlen. Nur was sich geaendert hat, wird neu gezeichnet.</summary>
    public void Zeigen(IReadOnlyList<Twitch.Leitstand.Anzeige> anzeigen)
    {
        // SequenceEqual is order-sensitive, so the tiles are rebuilt when keys are added, removed
        // or reordered. With an unchanged key list, only values and colours are updated below.
        if (!_felder.Keys.SequenceEqual(anzeigen.Select(a => a.Kennung)))
        {
            _kacheln.Children.Clear();
            _felder.Clear();
            foreach (var a in anzeigen)
            {
                var wert = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = _text };
                var titel = new TextBlock { FontSize = 10.5, Foreground = _leise };
                var stapel = new StackPanel();
                stapel.Children.Add(wert);
                stapel.Children.Add(titel);
                var rahmen = new Border
                {
                    Background = Kachelgrund,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(9, 3, 9, 4),
                    Margin = new Thickness(0, 0, 4, 4),
                    MinWidth = 70,
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Child = stapel,
                };
                Kachelbreite(rahmen);
                _kacheln.Children.Add(rahmen);
                _felder[a.Kennung] = (rahmen, wert, titel);
            }
        }

        foreach (var a in anzeigen)
        {
            var (rahmen, wert, titel) = _felder[a.Kennung];
            // Assign only on change, so unchanged figures cause no new layout pass.
            if (wert.Text != a.Wert) wert.Text = a.Wert;
            if (titel.Text != a.Titel) titel.Text = a.Titel;
            // Any Ampel other than Gelb or Rot shows normal text. The 2 px bottom border stays but
            // turns transparent, so a tile keeps its height when a warning comes or goes.
            var ton = a.Ampel switch { Ampel.Gelb => Gelb, Ampel.Rot => Rot, _ => null };
            wert.Foreground = ton ?? _text;
            rahmen.BorderBrush = ton ?? Brushes.Transparent;
            // An empty Hinweis removes the tooltip instead of showing an empty one.
            rahmen.ToolTip = a.Hinweis.Length > 0 ? a.Hinweis : null;
        }
    }

    /// <summary>Untere Zeile, zum Beispiel die Ueberschreitung oder ein Ziel.</summary>
    public void HinweisSetzen(string text)
    {
        if (_hinweis.Text == text) return;
        _hinweis.Text = text;
        // Empty text collapses the line so it takes no space.
        _hinweis.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void KnoepfeZeigen(bool an)
        => _knoepfe.Visibility = an ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Zeigt ein Ereignis. Es verschwindet nach wenigen Sekunden.</summary>
    public void Melden(Twitchereignis ereignis, int sekunden)
    {
        // Unknown event kinds still show, with a neutral dot in the muted colour.
        var (zeichen, ton) = ereignis.Art switch
        {
            Ereignisart.Bits => ("♥", _akzent),
            Ereignisart.Abo or Ereignisart.Geschenkabo => ("★", Gruen),
            Ereignisart.HypeTrain => ("⚑", Gelb),
            Ereignisart.Raid => ("◆", _akzent),
            Ereignisart.Follower => ("●", _akzent),
            Ereignisart.Kanalpunkte => ("▲", Gelb),
            Ereignisart.Werbung => ("■", Rot),
            _ => ("·", _leise),
        };
        var zeile = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = _text };
        zeile.Inlines.Add(new Run(zeichen + " ") { Foreground = ton });
        zeile.Inlines.Add(new Run(ereignis.Wer) { FontWeight = FontWeights.Bold });
        zeile.Inlines.Add(new Run(" " + ereignis.Was));

        var kasten = new Border
        {
            Background = Grund,
            BorderBrush = ton,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 4),
            Child = zeile,
        };
        // Newest notice goes on top. Beyond six, the oldest at the bottom are dropped, even if
        // their timers have not run out.
        _meldungen.Children.Insert(0, kasten);
        while (_meldungen.Children.Count > 6)
            _meldungen.Children.RemoveAt(_meldungen.Children.Count - 1);

        // The display time is clamped to 2–120 seconds, e.g. 0 gives 2 s and 300 gives 120 s.
        var weg = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(sekunden, 2, 120)) };
        // Stop first so each timer ticks only once.
        weg.Tick += (_, _) => { weg.Stop(); _meldungen.Children.Remove(kasten); };
        weg.Start();
    }

    /// <summary>Wie viele Meldungen gerade zu sehen sind.</summary>
    public int Meldungen => _meldungen.Children.Count;

    public bool Gesperrt => _gesperrt;
    public bool Durchklicken => _durchklicken;

    public void GesperrtSetzen(bool an)
    {
        // Only updates state and display. GesperrtGeaendert is raised by the lock button, not
        // here, so callers setting it from outside get no echo.
        _gesperrt = an;
        ZustandZeigen();
    }

    public void DurchklickenSetzen(bool an)
    {
        // Applies the window style at once, if a handle already exists, and updates the tooltips.
        // Like GesperrtSetzen, it raises no event.
        _durchklicken = an;
        FensterstilSetzen();
        ZustandZeigen();
    }

    /// <summary>Was das Schloss und das Durchklicken gerade bedeuten, steht auch hier.</summary>
    private void ZustandZeigen()
    {
        _kopf.Cursor = _gesperrt ? Cursors.Arrow : Cursors.SizeAll;
        _kopf.ToolTip = _gesperrt
            ? "Position gesperrt — zum Verschieben das Schloss öffnen"
            : "Mit gedrückter Maustaste verschieben, dann sperren";
        _schloss.Content = _gesperrt ? "🔒" : "🔓";
        _schloss.ToolTip = _gesperrt ? "Position gesperrt — Klick löst sie" : "Position sperren";
        _durch.ToolTip = _durchklicken
            ? "Klicks gehen ans Spiel — ausschalten unter ⚙ Leitstand"
            : "Durchklicken: Klicks gehen ans Spiel (die Knöpfe hier dann nicht). Ausschalten nur unter ⚙ Leitstand.";
        // Mit eingeschaltetem Durchklicken sind die Knoepfe wirkungslos; kein Falschangebot.
        _durch.IsEnabled = !_durchklicken;
    }

    /// <summary>
    /// Passiv (kein Fokusdiebstahl) und optional klickdurchlaessig. Muss vor dem ersten
    /// Zeigen gesetzt sein; danach uebernehmen das die Knoepfe oben.
    /// </summary>
    private void FensterstilSetzen()
    {
        // Before SourceInitialized there is no window handle yet. Then the call does nothing and
        // the SourceInitialized handler applies the style later.
        if (PresentationSource.FromVisual(this) is not HwndSource quelle) return;
        var stil = GetWindowLong(quelle.Handle, GwlExstyle);
        stil |= WsExNoactivate | WsExToolwindow;
        // Only the transparent bit follows the setting. The other extended style bits read above
        // are kept, and no-activate and tool window are always added.
        stil = _durchklicken ? stil | WsExTransparent : stil & ~WsExTransparent;
        SetWindowLong(quelle.Handle, GwlExstyle, stil);
    }
}
