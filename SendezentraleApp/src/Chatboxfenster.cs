/*
 * Shows Twitch chat messages in a borderless, transparent, topmost window that lies over the game.
 * Callers push the current message list through Zeigen. Zeigen keeps each message element that is
 * already shown under its Kennung, builds new ones in the chosen style, and drops any that are
 * missing from the list. A one-second timer then runs Altern, which removes messages older than
 * the configured number of seconds. Lock and click-through state sit in fields changed by the
 * header buttons or the Setzen methods: ZustandZeigen refreshes the header, and FensterstilSetzen
 * writes the extended window styles once a handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Sendezentrale.Overlay;
using Sendezentrale.Twitch;
using DropEffect = System.Windows.Media.Effects.DropShadowEffect;

namespace Sendezentrale.App;

/// <summary>
/// Der Chatkasten: was im Twitch-Chat fällt, als eigenes Fenster über dem Spiel, in der
/// vom Nutzer gewählten Schrift und im gewählten Stil.
/// </summary>
public sealed class Chatboxfenster : Window
{
    // Erweiterte Fensterstile: durchklickbar, ohne Fokusraub und ohne Eintrag in Alt-Tab.
    private const int GwlExstyle = -20;
    /// <summary>
    /// Bit flags for the extended style word at index GwlExstyle; FensterstilSetzen ORs them in or
    /// masks them out.
    /// </summary>
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolwindow = 0x00000080;
    private const int WsExNoactivate = 0x08000000;

    /// <summary>
    /// Used only by FensterstilSetzen to read the current extended style and write back the changed
    /// word.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    private readonly TextBlock _kopf;
    private readonly DockPanel _kopfzeile;
    private readonly Button _schloss;
    private readonly Button _durch;
    private readonly StackPanel _liste;
    private readonly ScrollViewer _rolle;
    /// <summary>
    /// Base font size; every style scales names, badges, header cells and emotes from this value.
    /// </summary>
    private readonly double _schrift;
    /// <summary>
    /// Fixed in the constructor and switched on by Kasten, so changing the style needs a new
    /// window.
    /// </summary>
    private readonly string _entwurf;
    private readonly Brush _text;
    private readonly Brush _leise;
    private readonly Brush _akzent;

    private bool _gesperrt;
    private bool _durchklicken;
    /// <summary>
    /// Stays false until Loaded, so the Left/Top/Width/Height assignments in the constructor do not
    /// come back out through PlatzGeaendert.
    /// </summary>
    private bool _bereit;

    /// <summary>
    /// Meldet jede verschobene oder neu aufgezogene Stelle nach oben.
    /// </summary>
    public event Action<Chatbox.Platz>? PlatzGeaendert;
    /// <summary>
    /// Both events fire only from the header button clicks, never from GesperrtSetzen or
    /// DurchklickenSetzen, so settings pushed in from outside are not echoed back.
    /// </summary>
    public event Action<bool>? GesperrtGeaendert;
    public event Action<bool>? DurchklickenGeaendert;

    // Die Kasten je Kennung, damit kommende Aktualisierungen sie behalten statt neu zu
    // bauen — sonst tanzte die Liste bei jeder Aktualisierung.
    private readonly Dictionary<string, FrameworkElement> _kaesten = new(StringComparer.Ordinal);
    /// <summary>
    /// Message time per Kennung, kept next to _kaesten so Altern can ask Chatbox.Veraltete which
    /// entries are too old.
    /// </summary>
    private readonly Dictionary<string, DateTime> _zeiten = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _altern = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Lifetime in seconds until SekundenSetzen replaces it.
    /// </summary>
    private int _sekunden = 60;

    public Chatboxfenster(Chatbox.Platz platz, double deckkraft, double schrift, string stil,
        bool gesperrt, bool durchklicken)
    {
        _schrift = schrift;
        _entwurf = Chatstile.Normieren(stil);
        _gesperrt = gesperrt;
        _durchklicken = durchklicken;

        // The three brushes must exist as application resources; FindResource throws if a key is
        // missing.
        _text = (Brush)Application.Current.FindResource("TextBrush");
        _leise = (Brush)Application.Current.FindResource("MutedBrush");
        _akzent = (Brush)Application.Current.FindResource("AccentBrush");

        Title = "Sendezentrale — Chatbox";
        WindowStyle = WindowStyle.None;
        // WPF accepts AllowsTransparency only together with WindowStyle.None, and only before the
        // window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = platz.Links;
        Top = platz.Oben;
        Width = platz.Breite;
        Height = platz.Hoehe;
        MinWidth = 220;
        MinHeight = 140;

        // Only the background fades, not the text. Example: deckkraft 0 becomes 0.1, so the box
        // never becomes fully invisible, and 1.5 becomes 1.0.
        var flaeche = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x0B, 0x0F, 0x14))
        { Opacity = Math.Clamp(deckkraft, 0.1, 1.0) };

        var rahmen = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = flaeche,
            BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0xB0, 0x8B, 0x7C, 0xF6)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 10),
        };

        var spalte = new DockPanel();
        _kopfzeile = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 6),
            // Ziehbar bis zum Rand: ohne Hintergrund fängt der freie Raum zwischen den
            // Zellen keinen Treffer.
            Background = Brushes.Transparent,
        };

        // Children docked Right line up from the right edge in the order they are added: close,
        // then click-through, then lock. _kopf is added last and fills the remaining space.
        var schliessen = Knopf("✕", "Chatbox schliessen — wieder öffnen unter ⚙ Chatbox: «Chatbox anzeigen»");
        schliessen.Click += (_, _) => Close();
        DockPanel.SetDock(schliessen, Dock.Right);
        _kopfzeile.Children.Add(schliessen);

        _durch = Knopf("Durchklicken", "");
        _durch.Margin = new Thickness(0, 0, 6, 0);
        // This button can only switch click-through on. Once WS_EX_TRANSPARENT is set, clicks no
        // longer reach the window, so turning it off has to come from outside through
        // DurchklickenSetzen(false).
        _durch.Click += (_, _) => { DurchklickenSetzen(true); DurchklickenGeaendert?.Invoke(true); };
        DockPanel.SetDock(_durch, Dock.Right);
        _kopfzeile.Children.Add(_durch);

        _schloss = Knopf("🔓", "");
        _schloss.Margin = new Thickness(0, 0, 6, 0);
        // Toggles first, then reports the new value, so listeners receive the state the window now
        // has.
        _schloss.Click += (_, _) => { GesperrtSetzen(!_gesperrt); GesperrtGeaendert?.Invoke(_gesperrt); };
        DockPanel.SetDock(_schloss, Dock.Right);
        _kopfzeile.Children.Add(_schloss);

        _kopf = new TextBlock
        {
            Text = "💬 Twitch-Chat",
            Foreground = _akzent,
            FontWeight = FontWeights.Bold,
            FontSize = Math.Max(11, schrift - 2),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _kopfzeile.Children.Add(_kopf);
        _kopfzeile.MouseLeftButtonDown += (_, e) =>
        {
            // No dragging while locked. DragMove throws InvalidOperationException when the left
            // button is no longer down by the time it runs, and that case is swallowed.
            if (_gesperrt || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch (InvalidOperationException) { }
        };
        DockPanel.SetDock(_kopfzeile, Dock.Top);
        spalte.Children.Add(_kopfzeile);

        // Unten angeheftet: wenige Zeilen stehen am unteren Rand des Kastens, die neueste
        // zuunterst.
        _liste = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        // The hidden vertical bar still allows scrolling; with horizontal scrolling disabled, text
        // wraps at the box width instead of running off to the side.
        _rolle = new ScrollViewer { Content = _liste, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        spalte.Children.Add(_rolle);

        rahmen.Child = spalte;
        Content = rahmen;
        // Fills the lock and click-through labels and tooltips before the first display.
        ZustandZeigen();

        // Die Fensterstile brauchen das Handle; das gibt es ab SourceInitialized, noch vor
        // Loaded.
        SourceInitialized += (_, _) => FensterstilSetzen();

        // Runs Altern every second, so messages expire even when no new Zeigen call arrives; the
        // timer stops when the window closes.
        _altern.Tick += (_, _) => Altern();
        _altern.Start();
        Closed += (_, _) => _altern.Stop();

        Loaded += (_, _) => _bereit = true;
        // Moving and resizing both report the whole rectangle.
        LocationChanged += (_, _) => PlatzMelden();
        SizeChanged += (_, _) => PlatzMelden();
    }

    // Kleine Knöpfe der Kopfzeile: sitzen am Rand und sollen nicht wachsen.
    private static Button Knopf(string text, string hinweis)
    {
        var knopf = new Button
        {
            Content = text,
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 11,
            MinWidth = 0,
            MinHeight = 0,
            ToolTip = hinweis.Length > 0 ? hinweis : null,
        };
        return knopf;
    }

    /// <summary>Der normierte Name des gewählten Stils.</summary>
    public string Entwurf => _entwurf;

    public bool Gesperrt => _gesperrt;

    /// <summary>
    /// Ob Mausklicks durch den Kasten hindurch ans Spiel gehen.
    /// </summary>
    public bool Durchklicken => _durchklicken;

    /// <summary>
    /// Changes the state and its display only, with no event; the header click path raises
    /// GesperrtGeaendert itself.
    /// </summary>
    public void GesperrtSetzen(bool an)
    {
        _gesperrt = an;
        ZustandZeigen();
    }

    /// <summary>
    /// Switching off must come through here, because the header button is disabled while
    /// click-through is on.
    /// </summary>
    public void DurchklickenSetzen(bool an)
    {
        _durchklicken = an;
        FensterstilSetzen();
        ZustandZeigen();
    }

    private void ZustandZeigen()
    {
        // NoResize removes the resize grip; moving is blocked separately in the header's mouse
        // handler.
        ResizeMode = _gesperrt ? ResizeMode.NoResize : ResizeMode.CanResize;
        _kopfzeile.Cursor = _gesperrt ? Cursors.Arrow : Cursors.SizeAll;
        _kopf.ToolTip = _gesperrt
            ? "Position gesperrt — zum Verschieben das Schloss öffnen"
            : "Mit gedrückter Maustaste verschieben; unten rechts die Grösse ziehen; dann mit dem Schloss sperren";
        _schloss.Content = _gesperrt ? "🔒" : "🔓";
        _schloss.ToolTip = _gesperrt
            ? "Position gesperrt — Klick löst sie wieder"
            : "Position und Grösse sperren, damit nichts mehr verrutscht";
        _durch.Content = _durchklicken ? "Klicks gehen ans Spiel" : "Durchklicken";
        _durch.ToolTip = _durchklicken
            ? "Klicks gehen durch den Kasten ans Spiel. Ausschalten unter ⚙ Chatbox: «Durchklicken» abhaken."
            : "Einschalten: Mausklicks gehen durch den Kasten hindurch ans Spiel. Ausschalten danach nur unter ⚙ Chatbox.";
        // Disabled while active, because clicks pass through the window anyway at that point.
        _durch.IsEnabled = !_durchklicken;
    }

    /// <summary>
    /// Die Fensterstile, die der Durchklickschalter verlangt. <c>WS_EX_TRANSPARENT</c>
    /// leitet Treffer an das, was <i>darunter</i> liegt, <c>WS_EX_NOACTIVATE</c> sorgt
    /// dafür, dass ein Klick nie die Eingabe stiehlt, und <c>WS_EX_TOOLWINDOW</c> nimmt
    /// das Fenster aus der Alt-Tab-Liste.
    /// </summary>
    private void FensterstilSetzen()
    {
        // There is no HwndSource before SourceInitialized; the handler registered in the
        // constructor catches up later.
        if (PresentationSource.FromVisual(this) is not HwndSource quelle) return;
        // NoActivate and ToolWindow are always added to whatever bits the window already has. Only
        // the transparent bit (0x20) is switched: ORed in when on, cleared with & ~0x20 when off,
        // with every other bit left as read.
        int stil = GetWindowLong(quelle.Handle, GwlExstyle)
            | WsExNoactivate | WsExToolwindow;
        stil = _durchklicken ? stil | WsExTransparent : stil & ~WsExTransparent;
        SetWindowLong(quelle.Handle, GwlExstyle, stil);
    }

    private void PlatzMelden()
    {
        // Skips reports from before Loaded and from minimized or maximized states, so the stored
        // normal placement is not overwritten with those bounds. NaN means a size that is not yet
        // set.
        if (!_bereit || WindowState != WindowState.Normal) return;
        if (double.IsNaN(Left) || double.IsNaN(Top) || double.IsNaN(Width) || double.IsNaN(Height)) return;
        PlatzGeaendert?.Invoke(new Chatbox.Platz(Left, Top, Width, Height));
    }

    /// <summary>Nach wie vielen Sekunden eine Nachricht aus dem Kasten fällt.</summary>
    public void SekundenSetzen(int sekunden)
    {
        // Runs Altern immediately, so a shorter lifetime removes old messages now rather than on
        // the next tick.
        _sekunden = sekunden;
        Altern();
    }

    private void Altern()
    {
        // A Kennung without a visible box is still removed from _zeiten, so both dictionaries stay
        // in step.
        foreach (var kennung in Chatbox.Veraltete(_zeiten, _sekunden, DateTime.Now))
        {
            if (_kaesten.TryGetValue(kennung, out var kasten))
            {
                _liste.Children.Remove(kasten);
                _kaesten.Remove(kennung);
            }
            _zeiten.Remove(kennung);
        }
    }

    /// <summary>
    /// Zeigt die jüngsten Nachrichten. Was in der übergebenen Liste nicht mehr vorkommt,
    /// fällt aus dem Kasten.
    /// </summary>
    public void Zeigen(IReadOnlyList<Chatnachricht> nachrichten, string kopf)
    {
        // Assigns only on change, so the header does not lay itself out again on every update.
        if (_kopf.Text != kopf) _kopf.Text = kopf;

        // Duplicate Kennungen in the list collapse into one entry here.
        var kennungen = new HashSet<string>(nachrichten.Select(n => n.Kennung), StringComparer.Ordinal);
        // Iterates over a ToList snapshot, because removing from a Dictionary while enumerating it
        // throws.
        foreach (var (kennung, kasten) in _kaesten.ToList())
        {
            if (kennungen.Contains(kennung)) continue;
            _liste.Children.Remove(kasten);
            _kaesten.Remove(kennung);
            _zeiten.Remove(kennung);
        }

        bool neu = false;
        foreach (var n in nachrichten)
        {
            // The time is refreshed even for boxes already shown, but their content is not
            // rebuilt. If a later message repeats a Kennung, only its time is updated.
            _zeiten[n.Kennung] = n.Zeit;
            if (_kaesten.ContainsKey(n.Kennung)) continue;
            var kasten = Kasten(n);
            _kaesten[n.Kennung] = kasten;
            _liste.Children.Add(kasten);
            neu = true;
        }
        // Scrolls to the newest line only when something was added, so an update with nothing new
        // leaves the view where it is.
        if (neu) _rolle.ScrollToEnd();
        // Messages that are already older than the lifetime when handed in disappear straight
        // away.
        Altern();
    }

    /// <summary>
    /// An unknown style name falls through to the card layout.
    /// </summary>
    private FrameworkElement Kasten(Chatnachricht n) => _entwurf switch
    {
        "zeilen" => Zeile(n),
        "blasen" => Blase(n),
        "spalte" => Spaltenzeile(n),
        "comic" => Comiczeile(n),
        _ => Karte(n),
    };

    // Die Karte: helle, durchscheinende Fläche mit Akzentstreifen links.
    private FrameworkElement Karte(Chatnachricht n)
    {
        var text = Textblock();
        MitAbzeichen(text, n);
        text.Inlines.Add(Namenslauf(n));
        text.Inlines.Add(new Run(": "));
        Text(text, n);
        return new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            BorderBrush = _akzent,
            BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 6),
            Child = text,
        };
    }

    // Zeilen ohne Fläche, mit Kontur gegen jeden Hintergrund.
    private FrameworkElement Zeile(Chatnachricht n)
    {
        var zeile = Textblock();
        zeile.Margin = new Thickness(2, 0, 2, 3);
        zeile.FontWeight = FontWeights.SemiBold;
        zeile.Effect = Kontur(4, 1.0);
        MitAbzeichen(zeile, n);
        zeile.Inlines.Add(Namenslauf(n));
        zeile.Inlines.Add(new Run(" "));
        Text(zeile, n);
        return zeile;
    }

    // Die Blase: der Name klein darüber, der Text in einer abgerundeten Fläche mit
    // spitzerer Ecke unten links.
    private FrameworkElement Blase(Chatnachricht n)
    {
        var kopf = new TextBlock
        {
            FontSize = _schrift * 0.78,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(12, 0, 0, 2),
            Effect = Kontur(3, 0.9),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        MitAbzeichen(kopf, n, mitLuft: true);
        kopf.Inlines.Add(Namenslauf(n));

        var koerper = Textblock();
        Text(koerper, n);
        var rahmen = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(16, 16, 16, 5),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = koerper,
        };

        var spalte = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
        spalte.Children.Add(kopf);
        spalte.Children.Add(rahmen);
        return spalte;
    }

    private FrameworkElement Spaltenzeile(Chatnachricht n)
    {
        var tabelle = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        // The name column is fixed relative to the font: schrift 14 gives about 86.8 pixels, and
        // longer names are cut with an ellipsis.
        tabelle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_schrift * 6.2) });
        tabelle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var namenszelle = new TextBlock
        {
            FontSize = _schrift * 0.86,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Padding = new Thickness(0, 0, 10, 0),
            Effect = Kontur(3, 0.9),
        };
        namenszelle.Inlines.Add(Namenslauf(n));
        var namensspalte = new Border
        {
            BorderBrush = _akzent,
            BorderThickness = new Thickness(0, 0, 2, 0),
            Child = namenszelle,
        };
        Grid.SetColumn(namensspalte, 0);
        tabelle.Children.Add(namensspalte);

        var koerper = Textblock();
        koerper.Margin = new Thickness(10, 0, 0, 0);
        koerper.Effect = Kontur(4, 0.95);
        Text(koerper, n);
        Grid.SetColumn(koerper, 1);
        tabelle.Children.Add(koerper);
        return tabelle;
    }

    // Der Comic: dicke Schrift, kräftige Kontur und der Name als farbiges Schild vor dem
    // Text.
    private FrameworkElement Comiczeile(Chatnachricht n)
    {
        var zeile = Textblock();
        zeile.Margin = new Thickness(2, 0, 2, 8);
        zeile.FontWeight = FontWeights.ExtraBold;
        // Bold and slightly larger; schrift 20 gives 20.4.
        zeile.FontSize = _schrift * 1.02;
        zeile.Effect = Kontur(5, 1.0);
        MitAbzeichen(zeile, n);
        // Namensschild vor dem Text.
        zeile.Inlines.Add(new InlineUIContainer(new Border
        {
            Background = _akzent,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock
            {
                Text = (n.Name ?? "").ToUpperInvariant(),
                Foreground = Brushes.White,
                FontSize = _schrift * 0.72,
                FontWeight = FontWeights.ExtraBold,
            },
        }) { BaselineAlignment = BaselineAlignment.TextBottom });
        Text(zeile, n);
        return zeile;
    }

    private TextBlock Textblock() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = _schrift,
        Foreground = _text,
    };

    private static DropEffect Kontur(double weite, double staerke) => new()
    {
        Color = Colors.Black,
        ShadowDepth = 0,
        BlurRadius = weite,
        Opacity = staerke,
    };

    private void MitAbzeichen(TextBlock ziel, Chatnachricht n, bool mitLuft = false)
    {
        // An empty badge text adds nothing, so the line starts directly with the name.
        string text = Chatbox.Abzeichen(n.Abzeichen);
        if (text.Length == 0) return;
        var lauf = new Run(text + " ")
        {
            Foreground = _leise,
            FontSize = (mitLuft ? _schrift * 0.78 : _schrift) * 0.85,
        };
        ziel.Inlines.Add(lauf);
    }

    // Die Namensfarbe gewinnt über die Akzentfarbe — die Leute wählen sie im Chat extra
    // für sich. Fehlt sie oder lässt sie sich nicht lesen, bleibt der Akzent.
    private Run Namenslauf(Chatnachricht n)
    {
        var lauf = new Run(n.Name) { FontWeight = FontWeights.Bold, Foreground = _akzent };
        // A null from Namensfarbe keeps the accent; a string WPF cannot parse throws
        // FormatException and also keeps it.
        string? farbe = Chatbox.Namensfarbe(n.Farbe);
        if (farbe is not null)
        {
            try
            {
                lauf.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(farbe));
            }
            catch (FormatException) { }
        }
        return lauf;
    }

    private void Text(TextBlock ziel, Chatnachricht n)
    {
        foreach (var teil in n.Teile)
        {
            // A part with no emote URL, or whose image cannot be created, is shown as its plain
            // text.
            string? url = Chatbox.EmoteUrl(teil.Emote);
            var bild = url is null ? null : Emote(url, teil.Text);
            if (bild is not null) ziel.Inlines.Add(bild);
            else ziel.Inlines.Add(new Run(teil.Text));
        }
    }

    // Das Emote als Bild im Textfluss: so steht es auf <i>dieser</i> Zeile, und der
    // Zeilenumbruch rückt nicht aus dem Text. Lässt sich das Bild nicht anlegen, wird es
    // zum Wort.
    private InlineUIContainer? Emote(string url, string ersatz)
    {
        try
        {
            var bild = new BitmapImage();
            bild.BeginInit();
            bild.UriSource = new Uri(url);
            // OnLoad reads the whole image at load time instead of keeping the source open.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.EndInit();
            var quadrat = new Image
            {
                Source = bild,
                Height = _schrift * 1.5,
                Margin = new Thickness(1, 0, 1, -_schrift * 0.35),
                ToolTip = ersatz,
            };
            return new InlineUIContainer(quadrat) { BaselineAlignment = BaselineAlignment.TextBottom };
        }
        catch (Exception e) when (e is UriFormatException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }
}
