/*
 * A WPF editing screen for the layout of a 9:16 short: a 324×576 stage draws the layers of a
 * Shortdesign, a list shows them front to back, and a tabbed panel edits the chosen layer and the
 * rules that turn marks into texts. Every change goes through Aendern, through Live/LiveFertig, or
 * through the first movement of a drag, and each pushes a JSON snapshot of Design onto the undo
 * stack first; Schritt swaps snapshots between the undo and redo stacks. BuehneZeichnen rebuilds
 * the whole stage on each change, drawing a simplified replica until SofortAsync delivers a
 * rendered image, which then replaces the drawn layers. «Genau ansehen» renders a separate picture
 * with Shortvorschau and lays it over the stage until the next click. The mouse handlers do their
 * own hit testing against layer boxes kept in percent of the picture, and they snap edges to a
 * fixed grid.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sendezentrale.Highlights;
using Sendezentrale.Shorts;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// <summary>
/// Die Werkstatt des Shortdesigners: ein Bildschirm mit Bühne, Ebenenliste und Optionen.
/// </summary>
public sealed class Shortwerkstatt : Grid
{
    /// <summary>Breite der Bühne in Bildpunkten (9:16).</summary>
    public const double BW = 324;
    /// <summary>Höhe der Bühne in Bildpunkten.</summary>
    public const double BH = 576;

    /// <summary>
    /// Das Short misst 1080 Punkte in der Breite, die Bühne 324 — der Faktor für Maße aus dem Short.
    /// </summary>
    private const double Mass = 0.3;

    /// <summary>
    /// Owner window, used for resource lookup and as the parent of file and colour dialogs.
    /// </summary>
    private readonly Window _besitzer;
    private readonly Shortumfeld _umfeld;
    private readonly Canvas _buehne;
    private readonly Image _genau;
    private readonly ListBox _liste;
    private readonly StackPanel _optionen;
    private readonly StackPanel _regeln;
    private readonly TabControl _reiter;
    /// <summary>Die Vergangenheit — obenauf liegt der letzte Stand.</summary>
    private readonly Stack<string> _zurueck = [];
    /// <summary>Die Zukunft, leer, sobald etwas Neues geschieht.</summary>
    private readonly Stack<string> _vor = [];
    /// <summary>
    /// Brushes taken from the owner's resources once, in the constructor; FindResource throws if a
    /// key is missing, so the owner must define all four.
    /// </summary>
    private readonly Brush _leise;
    private readonly Brush _text;
    private readonly Brush _akzent;
    private readonly Brush _linie;
    /// <summary>
    /// Decoded still from the recording; while it is null, video layers draw as coloured
    /// placeholders instead of cropped image parts.
    /// </summary>
    private BitmapSource? _standbild;
    private string? _standbildPfad;
    /// <summary>
    /// The chosen layer, held by reference into Design.Ebenen; after undo or redo it is found again
    /// by Kennung, because deserialising creates new objects.
    /// </summary>
    private Shortebene? _wahl;
    /// <summary>
    /// Whether the end card is drawn and can be hit on the stage; the toggle sets it, and choosing
    /// an «abspann» layer in the list forces it on.
    /// </summary>
    private bool _abspannZeigen;
    /// <summary>
    /// Set while ListeZeigen refills the list, so the SelectionChanged handler ignores the
    /// selection changes that clearing and reselecting cause.
    /// </summary>
    private bool _listeBaut;
    /// <summary>
    /// Created on the first «Genau ansehen» and disposed in SchliessenAsync.
    /// </summary>
    private Shortvorschau? _vorschau;
    /// <summary>Baut die Sofort-Vorschau der Bühne.</summary>
    private Shortsofortbild? _sofort;
    /// <summary>
    /// Last rendered quick preview; while it is set, BuehneZeichnen shows it instead of the replica
    /// for everything except the selection marks.
    /// </summary>
    private BitmapSource? _sofortBild;
    /// <summary>
    /// Key of the plan that _sofortBild was built from: plan JSON, "@", then the total duration.
    /// </summary>
    private string? _sofortStand;
    /// <summary>
    /// _sofortLaeuft marks a running build, _sofortNochmal asks that build to loop once more, and
    /// _sofortGeht turns quick previews off after a failure until the next Laden.
    /// </summary>
    private bool _sofortLaeuft;
    private bool _sofortNochmal;
    private bool _sofortGeht;
    /// <summary>
    /// Cache key of _zaehlerBild: X, Y and size of the counter layer.
    /// </summary>
    private (double, double, double)? _zaehlerStand;
    private BitmapSource? _zaehlerBild;
    /// <summary>
    /// Rule last touched in the «Texte aus Marken» tab, used as the sample text of the quick
    /// preview while it is switched on and still in Design.Regeln.
    /// </summary>
    private Shortregel? _beispielRegel;
    /// <summary>
    /// _baut and _nochmal coalesce «Genau ansehen» requests in the same way the _sofort flags do
    /// for the quick preview.
    /// </summary>
    private bool _baut;
    private bool _nochmal;

    /// <summary>
    /// Copy of the layer's position at mouse-down; non-null means a press or drag is in progress,
    /// and SofortAsync skips redrawing the stage during that time.
    /// </summary>
    private Prozentrechteck? _startLage;
    /// <summary>
    /// Corner handle being dragged, 0–3 in the order of Ecken (top left, top right, bottom right,
    /// bottom left), or -1 for moving the whole box.
    /// </summary>
    private int _griff;
    /// <summary>
    /// Mouse position at mouse-down, in stage pixels.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Becomes true once the mouse has moved past the drag threshold; only then is an undo snapshot
    /// taken and Geaendert raised on release.
    /// </summary>
    private bool _gezogen;

    /// <summary>
    /// Baut die Werkstatt für das Fenster <paramref name="besitzer"/> (Farben und Stile kommen von dort)
    /// und zeigt <paramref name="design"/>.
    /// </summary>
    public Shortwerkstatt(Window besitzer, Shortumfeld umfeld, Shortdesign design)
    {
        // The brushes must be read before Aufbauen, because Kachel and the other builders use
        // them; Aufbauen must come before Laden, because Laden fills the list, stage and panels
        // that Aufbauen creates.
        _besitzer = besitzer;
        _umfeld = umfeld;
        _leise = (Brush)besitzer.FindResource("MutedBrush");
        _text = (Brush)besitzer.FindResource("TextBrush");
        _akzent = (Brush)besitzer.FindResource("AccentBrush");
        _linie = (Brush)besitzer.FindResource("LineBrush");
        // The stage needs a background to take clicks; the exact picture lies above it and lets
        // clicks through, so a click on it brings the layers back.
        _buehne = new Canvas { Width = BW, Height = BH, ClipToBounds = true, Background = Brushes.Black };
        // The «Genau ansehen» picture starts collapsed and ignores hit testing, so clicks always
        // reach the stage canvas underneath.
        _genau = new Image { Width = BW, Height = BH, Stretch = Stretch.Fill, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _liste = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _optionen = new StackPanel();
        _regeln = new StackPanel();
        _reiter = new TabControl();
        Aufbauen();
        Laden(design);
    }

    /// <summary>
    /// Working copy of the design; replaced wholesale by Laden and by undo or redo, and otherwise
    /// edited in place.
    /// </summary>
    public Shortdesign Design { get; private set; } = null!;
    /// <summary>
    /// Raised after each completed change: an Aendern step, an undo or redo, the end of a live
    /// edit, or a finished drag.
    /// </summary>
    public event Action? Geaendert;

    /// <summary>
    /// Status-message sink; the code calls it through the null-forgiving operator, so the owner
    /// must set it before buttons that report can be used.
    /// </summary>
    public Action<string>? Melden { get; set; }

    /// <summary>Liefert Standbild, Texte, Dauer und Zeitpunkt für «Genau ansehen».</summary>
    public Func<Task<(string? Bild, List<Shorttext> Texte, double Dauer, double Zeitpunkt)>>? Vorschauquelle { get; set; }

    // ---- Laden ----------------------------------------------------------

    /// <summary>Zeigt einen Entwurf. <paramref name="design"/> bleibt unverändert.</summary>
    public void Laden(Shortdesign design)
    {
        // MitEbenen and Kopie produce the working copy, so edits never touch the caller's design
        // object.
        Design = design.MitEbenen(_umfeld.Kamera).Kopie();
        // A new design gives the quick preview another chance after an earlier failure had
        // switched it off.
        _sofortGeht = true;
        _zurueck.Clear();
        _vor.Clear();
        // Initial choice: the last text slot layer if there is one, otherwise the frontmost layer,
        // or null for an empty design.
        _wahl = Design.Ebenen.LastOrDefault(e => e.Art == "textplatz") ?? Design.Ebenen.LastOrDefault();
        Neuzeichnen();
    }

    public void Standbild(string? pfad)
    {
        _standbildPfad = pfad;
        try
        {
            // A missing file and a failed decode both end with a null still, so the stage falls
            // back to placeholders.
            _standbild = pfad is not null && File.Exists(pfad) ? Shortdesignfenster.Laden(pfad) : null;
        }
        catch (Exception)
        {
            _standbild = null;
        }
        // The still only changes how video layers are drawn, so only the stage is redrawn.
        BuehneZeichnen(true);
    }

    public string? Standbildpfad => _standbildPfad;

    // ---- Rückgängig / Wiederholen --------------------------------------

    public bool KannZurueck => _zurueck.Count > 0;
    public bool KannVor => _vor.Count > 0;
    /// <summary>Nimmt die letzte Änderung zurück.</summary>
    public void Zurueck() => Schritt(_zurueck, _vor);
    public void Vor() => Schritt(_vor, _zurueck);

    private void Schritt(Stack<string> von, Stack<string> nach)
    {
        if (von.Count == 0)
            return;
        // The current state is saved onto the opposite stack before it is replaced, so undo and
        // redo are each other's inverse: Zurueck moves it to _vor, Vor moves it back to _zurueck.
        nach.Push(JsonSerializer.Serialize(Design, Shortdesignablage.Optionen));
        var kennung = _wahl?.Kennung;
        // If deserialising yields null, the current design is kept, although one snapshot has
        // already been moved.
        Design = JsonSerializer.Deserialize<Shortdesign>(von.Pop(), Shortdesignablage.Optionen) ?? Design;
        // The selection is matched by Kennung; if the restored state has no layer with that id,
        // nothing stays selected.
        _wahl = Design.Ebenen.FirstOrDefault(e => e.Kennung == kennung);
        Neuzeichnen();
        Geaendert?.Invoke();
    }

    /// <summary>
    /// Ein Änderungsschritt: der alte Stand kommt in den Verlauf (höchstens 80 Stände),
    /// dann wird geändert.
    /// </summary>
    private void Aendern(Action aender, bool liste = false)
    {
        // The snapshot is taken before the change runs, so undo returns to exactly this state.
        _zurueck.Push(JsonSerializer.Serialize(Design, Shortdesignablage.Optionen));
        // The history is limited to 80 snapshots. LINQ Reverse on a stack lists it oldest first;
        // skipping one drops the oldest, and pushing the rest in order rebuilds the stack with the
        // newest on top.
        if (_zurueck.Count > 80)
        {
            // Der älteste Stand fällt weg, die Vergangenheit bleibt beschränkt.
            var alt = _zurueck.Reverse().ToList();
            _zurueck.Clear();
            foreach (var a in alt.Skip(1))
                _zurueck.Push(a);
        }
        // Any new change discards the redo branch.
        _vor.Clear();

        // The action edits Design in place; callers pass liste: true when names, order, visibility
        // or the set of layers change.
        aender();
        if (liste)
            ListeZeigen();
        // The options panel is not rebuilt here; callers that change the selection call
        // OptionenZeigen themselves after Aendern.
        BuehneZeichnen(true);
        Geaendert?.Invoke();
    }

    public void Neuzeichnen()
    {
        // Drops a selection that no longer belongs to the current layer list, so the panels never
        // edit a detached layer.
        if (_wahl is not null && !Design.Ebenen.Contains(_wahl))
            _wahl = null;
        ListeZeigen();
        BuehneZeichnen(true);
        OptionenZeigen();
        RegelnZeigen();
    }

    // ---- Aufbau ---------------------------------------------------------

    private Border Kachel(UIElement inhalt, string titel)
    {
        var innen = new DockPanel();
        // Tile header: the title in upper case of the current culture, docked on top of the
        // content.
        var kopf = new TextBlock
        {
            Text = titel.ToUpper(CultureInfo.CurrentCulture),
            Foreground = _leise,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(kopf, Dock.Top);
        innen.Children.Add(kopf);
        innen.Children.Add(inhalt);
        return new Border
        {
            Child = innen,
            Style = (Style)_besitzer.FindResource("Tile"),
            Margin = new Thickness(0, 0, 10, 0),
        };
    }

    /// <summary>
    /// Small button factory; the handler is attached before the button is returned, and callers may
    /// add more Click handlers.
    /// </summary>
    private static Button Knopf(string text, string tip, RoutedEventHandler klick)
    {
        var k = new Button
        {
            Content = text,
            ToolTip = tip,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 6),
        };
        k.Click += klick;
        return k;
    }

    /// <summary>
    /// Builds the three grid columns once: the stage tile, the layer tile and the tabbed options
    /// tile.
    /// </summary>
    private void Aufbauen()
    {
        // Spalten: Bühne, Ebenenliste, Optionen.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The stage column sizes to its content; the two tool columns share the rest in a 1 : 1.3
        // ratio, with minimum widths of 280 and 380.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 380 });

        // Bühne und das Bild von «Genau ansehen» liegen übereinander.
        var bühnenboden = new Grid { Width = BW, Height = BH };
        bühnenboden.Children.Add(_buehne);
        bühnenboden.Children.Add(_genau);
        // Only the canvas takes mouse input: every drawn element is added through Setzen with hit
        // testing off, and Treffer finds layers geometrically.
        _buehne.MouseLeftButtonDown += Buehne_Down;
        _buehne.MouseMove += Buehne_Move;
        _buehne.MouseLeftButtonUp += Buehne_Up;

        // The lambda awaits the build, so exceptions surface inside GenauZeigenAsync, which
        // catches them in GenauEinmalAsync.
        var genauKnopf = Knopf(T("Genau ansehen"),
            T("Baut ein Bild genau so, wie das Short es zeigen wird — mit Animationen und Schrift der Textebene"),
            async (_, _) => await GenauZeigenAsync());
        var abspannKnopf = new ToggleButton
        {
            Content = T("Abspann zeigen"),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 6),
            ToolTip = T("Zeigt die Endkarte auf der Bühne"),
        };
        // Toggling the end card only redraws; the design is not changed and no undo step is
        // recorded.
        abspannKnopf.Click += (_, _) =>
        {
            _abspannZeigen = abspannKnopf.IsChecked ?? false;
            BuehneZeichnen(true);
        };

        var knöpfe = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        knöpfe.Children.Add(genauKnopf);
        knöpfe.Children.Add(abspannKnopf);
        var bühnenKopf = new DockPanel();
        DockPanel.SetDock(knöpfe, Dock.Bottom);
        bühnenKopf.Children.Add(knöpfe);

        bühnenKopf.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Border
            {
                Child = bühnenboden,
                BorderBrush = _linie,
                BorderThickness = new Thickness(1),
            },
        });
        var bühneKachel = Kachel(bühnenKopf, T("Bühne 9:16"));
        Children.Add(bühneKachel);

        // Ebenenliste.
        var mehr = new WrapPanel();
        // The handler given to Knopf does nothing; the menu is opened by the second Click handler
        // below.
        var plus = Knopf(T("+ Ebene ▾"), T("Eine neue Ebene: Spielbild, Kamera, Text, Bild, Animation …"),
            (_, _) => { });
        // The menu is rebuilt on every click, so the enabled state of one-off layer kinds matches
        // the current layers.
        plus.Click += (_, _) =>
        {
            var menue = PlusMenue();
            menue.PlacementTarget = plus;
            menue.IsOpen = true;
        };
        mehr.Children.Add(plus);
        mehr.Children.Add(Knopf(T("Verdoppeln"), T("Eine Kopie der gewählten Ebene"),
            (_, _) => Verdoppeln()));
        mehr.Children.Add(Knopf(T("Entfernen"), T("Entfernt die gewählte Ebene"),
            (_, _) => Entfernen()));
        mehr.Children.Add(Knopf(T("▲ vorn"), T("Eine Ebene nach vorn"), (_, _) => Verschieben(+1)));
        mehr.Children.Add(Knopf(T("▼ hinten"), T("Eine Ebene nach hinten"), (_, _) => Verschieben(-1)));

        // Choosing in the list updates the selection without touching the history; Tag carries the
        // layer object itself.
        _liste.SelectionChanged += (_, _) =>
        {
            if (_listeBaut)
                return;
            _wahl = (_liste.SelectedItem as ListBoxItem)?.Tag as Shortebene;
            // Choosing the end-card layer turns the end-card view on so its box and handles can be
            // seen, but the toggle button's own checked state is left as it was.
            if (_wahl?.Art is "abspann")
                _abspannZeigen = true;
            BuehneZeichnen(true);
            OptionenZeigen();
        };

        var ebenenIn = new DockPanel();
        DockPanel.SetDock(mehr, Dock.Top);
        ebenenIn.Children.Add(mehr);
        ebenenIn.Children.Add(new ScrollViewer
        {
            Content = _liste,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var ebenenKachel = Kachel(ebenenIn, T("Ebenen · oben = vorn"));
        Grid.SetColumn(ebenenKachel, 1);
        Children.Add(ebenenKachel);

        // Optionen.
        _reiter.Items.Add(new TabItem
        {
            Header = T("Ebene"),
            Content = new ScrollViewer
            {
                Content = _optionen,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(0, 8, 6, 0),
            },
        });
        _reiter.Items.Add(new TabItem
        {
            Header = T("Texte aus Marken"),
            Content = new ScrollViewer
            {
                Content = _regeln,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(0, 8, 6, 0),
            },
        });
        _reiter.VerticalContentAlignment = VerticalAlignment.Stretch;
        var optionenRahmen = new Border { Child = _reiter, Style = (Style)_besitzer.FindResource("Tile") };

        Grid.SetColumn(optionenRahmen, 2);
        Children.Add(optionenRahmen);
    }

    /// <summary>Das Menü «+ Ebene».</summary>
    private ContextMenu PlusMenue()
    {
        // One entry per kind in Ebenenarten.Alle; the animation kind becomes a submenu of the
        // bundled small animations, and a separator goes in front of the end card entry.
        var menue = new ContextMenu();
        foreach (var art in Ebenenarten.Alle)
        {
            if (art == "animation")
            {
                var mitgelieferte = new MenuItem { Header = Ebenenarten.Name(art) };
                foreach (var a in Shortkatalog.Mitgeliefert.Kleine)
                {
                    // Copied into a local so each menu item's lambda keeps its own animation id.
                    var kennung = a.Kennung;
                    var punkt = new MenuItem { Header = a.Anzeige };
                    punkt.Click += (_, _) => Hinzufuegen(art, e =>
                    {
                        e.Aufkleber = kennung;
                        e.Name = a.Anzeige;
                    });
                    mitgelieferte.Items.Add(punkt);
                }
                menue.Items.Add(mitgelieferte);
                continue;
            }

            var punkt2 = new MenuItem
            {
                Header = Ebenenarten.Name(art) + (art == "bild" ? " …" : ""),
                IsEnabled = !Ebenenarten.Einmalig(art) || !Design.Ebenen.Any(e => e.Art == art),
            };
            // A one-off kind that already exists is disabled with a hint to switch the existing
            // layer instead.
            if (!punkt2.IsEnabled)
                punkt2.ToolTip = T("Gibt es nur einmal — die vorhandene ein- oder ausschalten");
            punkt2.Click += (_, _) =>
            {
                // Image layers first ask for a file; if the dialog is cancelled, no layer and no
                // undo step are created.
                if (art == "bild")
                {
                    var dlg = new OpenFileDialog { Filter = T("Bilder") + " (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp" };
                    if (dlg.ShowDialog(_besitzer) != true)
                        return;
                    Hinzufuegen(art, e => { e.Datei = dlg.FileName; e.Name = System.IO.Path.GetFileName(dlg.FileName); });
                    return;
                }
                Hinzufuegen(art);
            };
            if (art == "abspann")
                menue.Items.Add(new Separator());
            menue.Items.Add(punkt2);
        }
        return menue;
    }

    // ---- Ebenen bearbeiten (alle über den Verlauf) ----------------------

    private void Hinzufuegen(string art, Action<Shortebene>? setzen = null)
    {
        // The layer is created and pre-filled outside Aendern; only the insertion counts as the
        // undoable change.
        var ebene = Shortdesign.NeueEbene(art, Design.Akzent);
        setzen?.Invoke(ebene);
        Aendern(() =>
        {
            // Video gleich hinter das letzte Video, alles andere vor den Abspann.
            var abspann = Design.Ebenen.FindIndex(x => x.Art == "abspann");
            // Target index: a video layer goes right after the last video (index 0 when there is
            // none, since FindLastIndex gives -1); an end card, or anything when no end card
            // exists, goes at the end; everything else goes just before the end card. Example:
            // [spiel, kamera, text, abspann] puts a new camera at 2 and a new text at 3.
            var ziel = ebene.IstVideo ? Design.Ebenen.FindLastIndex(x => x.IstVideo) + 1
                     : art == "abspann" || abspann < 0 ? Design.Ebenen.Count : abspann;
            // The clamp keeps the index inside the valid insert range 0..Count.
            Design.Ebenen.Insert(Math.Clamp(ziel, 0, Design.Ebenen.Count), ebene);
            _wahl = ebene;
        }, liste: true);
        OptionenZeigen();
    }

    private void Verdoppeln()
    {
        if (_wahl is null)
            return;
        // One-off kinds cannot be duplicated; the user gets a message instead.
        if (Ebenenarten.Einmalig(_wahl.Art))
        {
            Melden!(T("«{0}» gibt es nur einmal.", Ebenenarten.Name(_wahl.Art)));
            return;
        }
        var kopie = _wahl.Kopie();
        // A fresh eight-character id from a GUID, so undo, redo and selection matching can tell
        // the copy from the original.
        kopie.Kennung = Guid.NewGuid().ToString("N")[..8];
        kopie.Name = T("{0} (Kopie)", _wahl.Name);
        // The copy moves 3 % right and 2 % down, limited so it stays inside the picture: with X =
        // 60 and B = 40, X stays at min(63, 60) = 60.
        kopie.Lage.X = Math.Min(kopie.Lage.X + 3, 100 - kopie.Lage.B);
        kopie.Lage.Y = Math.Min(kopie.Lage.Y + 2, 100 - kopie.Lage.H);
        Aendern(() =>
        {
            // The copy goes directly in front of the original, one step nearer the front.
            Design.Ebenen.Insert(Design.Ebenen.IndexOf(_wahl) + 1, kopie);
            _wahl = kopie;
        }, liste: true);
        OptionenZeigen();
    }

    private void Entfernen()
    {
        if (_wahl is null)
            return;
        // Kept in a local because the action clears _wahl, and the message still needs the name.
        var weg = _wahl;
        Aendern(() => { Design.Ebenen.Remove(weg); _wahl = null; }, liste: true);
        OptionenZeigen();
        Melden!(T("«{0}» entfernt — Rückgängig holt sie zurück.", weg.Name));
    }

    private void Verschieben(int richtung)
    {
        if (_wahl is null)
            return;
        // The list shows the layers reversed, so +1 in Design.Ebenen moves a layer one row up,
        // towards the front.
        var index = Design.Ebenen.IndexOf(_wahl);
        var darueber = index + richtung;
        // Nothing happens at either end of the list, or when the chosen layer is not in the list.
        if (index < 0 || darueber < 0 || darueber >= Design.Ebenen.Count)
            return;
        // Swaps the two neighbours by tuple assignment inside one undo step.
        Aendern(() => (Design.Ebenen[index], Design.Ebenen[darueber]) =
            (Design.Ebenen[darueber], Design.Ebenen[index]), liste: true);
        // After the swap, index holds the former neighbour; if only one of the two is a video
        // layer, the swap does not change the picture, because BuehneZeichnen draws all video
        // layers first.
        if (_wahl.IstVideo != Design.Ebenen[index].IstVideo)
            Melden!(T("Spielbild und Kamera liegen immer unter allem Gezeichneten — die Reihenfolge gilt unter ihnen."));
    }

    /// <summary>
    /// Rebuilds every row from Design, front layer first, so the top row is drawn in front of all
    /// others.
    /// </summary>
    private void ListeZeigen()
    {
        // Guards against SelectionChanged while Clear and the reselection below run; those would
        // otherwise overwrite _wahl.
        _listeBaut = true;
        _liste.Items.Clear();
        // Reverse<Shortebene> is the LINQ extension; it enumerates a reversed copy and leaves the
        // list order unchanged.
        foreach (var e in Design.Ebenen.Reverse<Shortebene>())
        {
            var ebene = e;
            var an = new CheckBox { IsChecked = e.An, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = T("Ebene ein- oder ausschalten") };
            // Each visibility checkbox is its own undo step; the local copy of the layer keeps
            // each lambda on its own layer.
            an.Click += (_, _) => Aendern(() => ebene.An = an.IsChecked ?? false);
            var zeile = new DockPanel { LastChildFill = true };
            zeile.Children.Add(an);
            var notiz = new TextBlock
            {
                Text = Ebenenarten.Name(e.Art) + (e.Gesperrt ? " · 🔒" : ""),
                Foreground = _leise,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(notiz, Dock.Right);
            zeile.Children.Add(notiz);
            zeile.Children.Add(new TextBlock
            {
                Text = e.Name.Length > 0 ? e.Name : Ebenenarten.Name(e.Art),
                Foreground = e.An ? _text : _leise,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var punkt = new ListBoxItem { Content = zeile, Tag = e, Padding = new Thickness(4, 3, 4, 3) };
            _liste.Items.Add(punkt);
            // Reselects the chosen layer by reference while the guard is still set.
            if (e == _wahl)
                _liste.SelectedItem = punkt;
        }
        // Reset after the loop, so the user's next list click updates the selection again.
        _listeBaut = false;
    }

    // ---- Bühne zeichnen --------------------------------------------------

    private static Brush Pinsel(string farbe, double deckkraft = 100)
    {
        try
        {
            // ColorConverter accepts names and hex notations; opacity in percent replaces the
            // alpha. Example: 50 → 255 × 0.5 = 127.5, and Math.Round rounds to even, giving alpha
            // 128.
            var f = (Color)ColorConverter.ConvertFromString(farbe);
            // Opacity is clamped to 0–100 first, so the byte cast never overflows.
            f.A = (byte)Math.Round(255 * Math.Clamp(deckkraft, 0, 100) / 100);
            return new SolidColorBrush(f);
        }
        catch (FormatException)
        {
            return Brushes.White;
        }
    }

    private static Rect Kasten(Shortebene e)
    {
        // Converts the in-picture position in percent into stage pixels. Example: X = 10, B = 50
        // gives left 32.4 and width 162; boxes are at least 2 px wide and 1 px high so thin layers
        // stay visible.
        var l = e.LageImBild();
        return new Rect(l.X / 100 * BW, l.Y / 100 * BH,
            Math.Max(2, l.B / 100 * BW), Math.Max(1, l.H / 100 * BH));
    }

    private void Setzen(FrameworkElement el, Rect r)
    {
        el.Width = r.Width;
        el.Height = r.Height;
        Canvas.SetLeft(el, r.X);
        Canvas.SetTop(el, r.Y);
        // Everything drawn on the stage ignores hit testing, so mouse events reach the canvas and
        // the code finds layers through Treffer.
        el.IsHitTestVisible = false;
        _buehne.Children.Add(el);
    }

    /// <summary>Die Werte aus dem Umfeld, ergänzt um feste Beispielwerte.</summary>
    private Shortwerte Beispielwerte()
    {
        // Values from the environment come first; TryAdd only fills keys that are still missing,
        // so real values always win over the fixed samples.
        var werte = new Shortwerte();
        foreach (var (k, v) in _umfeld.Werte)
            werte[k] = v;
        // Fixed samples so placeholders such as {kills} or {platz} show something even without
        // data.
        foreach (var (k, v) in new[]
        {
            ("kanal", "twitch.tv/deinkanal"), ("kills", "3"), ("runde", "7"), ("runden", "24"),
            ("platz", "3"), ("vorher", "5"), ("beste", "1:58.412"), ("spiel", "Le Mans Ultimate"),
        })
            werte.TryAdd(k, v);
        return werte;
    }

    /// <summary>
    /// Passt ein Schild in seinen Kasten, nur verkleinernd (DownOnly).
    /// </summary>
    private static System.Windows.Controls.Viewbox Passend(UIElement inhalt,
        HorizontalAlignment wo = HorizontalAlignment.Center) => new()
    {
        Child = inhalt,
        StretchDirection = StretchDirection.DownOnly,
        HorizontalAlignment = wo,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Zeichnet die Bühne neu.</summary>
    public void Aktualisieren() => BuehneZeichnen();

    /// <summary>
    /// Clears and rebuilds the whole stage. The order of additions is the z-order: video layers,
    /// video frames, counter, quick-preview image, the other layers, end card, then the selection
    /// marks on top.
    /// </summary>
    private void BuehneZeichnen(bool sofort = true)
    {
        // Any change hides the «Genau ansehen» picture, since it no longer matches the design.
        _genau.Visibility = Visibility.Collapsed;
        _buehne.Children.Clear();
        var werte = Beispielwerte();
        const double fuss = 18;
        // With a rendered quick preview, the replica of frames, drawn layers and end card is
        // skipped; videos are still drawn under it.
        var echt = _sofortBild is not null;

        // Video kommt von unten, der Rest in der Reihenfolge der Ebenen.
        foreach (var e in Design.Ebenen.Where(x => x.An && x.IstVideo))
            VideoZeichnen(e);
        // Bei echtem Bild malt die Sofort-Vorschau alles; sonst die Nachbildung.
        if (!echt)
            foreach (var e in Design.Ebenen.Where(x => x.An && x.IstVideo && x.Rahmen))
            {
                Setzen(new Border
                {
                    BorderBrush = Pinsel(e.FarbeOder(Design.Akzent), e.Deckkraft),
                    BorderThickness = new Thickness(Math.Max(1, e.Dicke * Mass)),
                    CornerRadius = new CornerRadius(e.Ecken * Mass),
                }, Kasten(e));
            }
        // Der Zähler kommt als fertiges Bild über die ganze Bühne.
        var v = Design.Ebene("zaehler");
        // The counter is a full-stage image built like in the short; it lies under the
        // quick-preview image when that exists.
        if (v is not null && ZaehlerBild(v) is { } zb)
            Setzen(new Image { Source = zb, Stretch = Stretch.Fill }, new Rect(0, 0, BW, BH));
        // The rendered image covers the whole stage, including what it renders of videos and the
        // counter.
        if (echt)
            Setzen(new Image { Source = _sofortBild, Stretch = Stretch.Fill }, new Rect(0, 0, BW, BH));

        // Video layers, the end card and the counter are handled separately; every other
        // switched-on layer is drawn in list order, back to front.
        foreach (var e in Design.Ebenen.Where(x => x.An && !Shortebenenhilfe.IsVideoOderAbspann(x) && x.Art != "zaehler"))
        {
            // Liegt schon das echte Bild da, malt es auch Texte und Marken.
            if (echt)
                continue;
            // Font sizes derive from the base size fuss = 18 stage pixels times the layer's size
            // in percent: at Groesse 150, a text layer gets 18 × 1.5 = 27.
            var r = Kasten(e);
            var farbe = e.FarbeOder(Design.Akzent);
            switch (e.Art)
            {
                case "linie":
                    Setzen(new Border { Background = Pinsel(farbe, e.Deckkraft), CornerRadius = new(e.Ecken * Mass) }, r);
                    break;
                case "kopfzeile":
                    var kopfzeile = new StackPanel { Orientation = Orientation.Horizontal };
                    kopfzeile.Children.Add(new Border
                    {
                        Width = fuss * 0.88, Height = fuss * 0.88, Background = Pinsel(farbe), CornerRadius = new(3),
                        Margin = new Thickness(0, 0, 6, 0),
                    });
                    kopfzeile.Children.Add(new TextBlock
                    {
                        Text = werte.Einsetzen(e.Text).ToUpper(CultureInfo.CurrentCulture), Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold, FontSize = fuss * 0.9 * e.Groesse / 100,
                    });
                    Setzen(new Border { Child = Passend(kopfzeile, HorizontalAlignment.Left), Opacity = e.Deckkraft / 100 }, r);
                    break;
                case "text":
                    var schildText = new TextBlock
                    {
                        Text = werte.Einsetzen(e.Text).Replace('|', ' '),
                        Foreground = Pinsel(farbe),
                        FontSize = fuss * e.Groesse / 100,
                        FontWeight = e.Fett ? FontWeights.ExtraBold : FontWeights.Normal,
                        FontFamily = new FontFamily(e.Schrift.Trim().Length > 0 ? e.Schrift : "Segoe UI"),
                    };
                    // A text with a text kind is shown as a label on the accent colour with white
                    // text, whatever its own colour.
                    if (e.Textart.Length > 0)
                    {
                        schildText.Background = Pinsel(Design.Akzent);
                        schildText.Foreground = Brushes.White;
                        schildText.Padding = new Thickness(6, 2, 6, 2);
                    }
                    Setzen(new Border { Child = Passend(schildText, HorizontalAlignment.Center), Opacity = e.Deckkraft / 100 }, r);
                    break;
                case "textplatz":
                    // The slot previews the first switched-on rule: its own text, or else the
                    // suggestion of its text kind, or "Text" when that kind is not in the
                    // catalogue.
                    var regel = Design.Regeln.FirstOrDefault(x => x.An);
                    // Without any switched-on rule, a generic label fills the slot.
                    var vorschau = regel is null ? T("Text aus einer Marke")
                        : regel.Text.Trim().Length > 0 ? regel.Text
                        : Shortkatalog.Mitgeliefert.Textart(regel.Textart)?.VorschlagJetzt ?? "Text";
                    var platz = new TextBlock
                    {
                        Text = werte.Einsetzen(vorschau).Replace('|', ' ')
                            .ToUpper(CultureInfo.CurrentCulture),
                        Foreground = Brushes.White, FontWeight = FontWeights.Black,
                        FontSize = fuss * 0.8 * e.Groesse / 100,
                        Background = Pinsel("#F07178"), Padding = new Thickness(8, 3, 8, 3),
                    };
                    // The accent border set here is replaced on the next line by a fixed
                    // translucent border.
                    var platzRahmen = new Border
                    {
                        Child = Passend(platz, HorizontalAlignment.Center),
                        BorderBrush = Pinsel(Design.Akzent, 70),
                        BorderThickness = new Thickness(1),
                    };
                    platzRahmen.BorderBrush = new SolidColorBrush(Color.FromArgb(144, 0xF2, 0xC1, 0x4E));
                    Setzen(platzRahmen, r);
                    break;
                // The image is decoded on each redraw; a missing file or a failed decode shows the
                // same placeholder.
                case "bild" when File.Exists(e.Datei):
                    try
                    {
                        Setzen(new Image
                        {
                            Source = Shortdesignfenster.Laden(e.Datei),
                            Stretch = Stretch.Uniform,
                            Opacity = e.Deckkraft / 100,
                        }, r);
                    }
                    catch (Exception)
                    {
                        Platzhalter(r, T("Bild fehlt"));
                    }
                    break;
                case "bild":
                    Platzhalter(r, T("Bild fehlt"));
                    break;
                // Animations are not played on the stage; a placeholder shows their name (or raw
                // id when unknown) and timing.
                case "animation":
                    Platzhalter(r, "✦ " + (Shortkatalog.Mitgeliefert.Aufkleber(e.Aufkleber)?.Anzeige ?? e.Aufkleber)
                        + " · " + Animationszeiten.Name(e.Wann));
                    break;
            }
        }

        // Die Endkarte, wenn «Abspann zeigen» an ist.
        if (!echt && _abspannZeigen && Design.Ebene("abspann") is { } a)
        {
            // Darkens the whole stage at 80 % opacity before the card text.
            if (a.Abdunkeln)
                Setzen(new Border { Background = Pinsel("#07090D", 80) }, new Rect(0, 0, BW, BH));
            // An empty end-card text falls back to the {kanal} placeholder; "|" splits lines, and
            // the first line is drawn larger (1.2 against 0.9 of the base size) and heavier.
            var zeilen = werte.Einsetzen(a.Text.Trim().Length > 0 ? a.Text : "{kanal}").Split('|');
            var endkarte = new StackPanel();
            // One TextBlock per line, centred; the DownOnly box shrinks the stack to fit the layer
            // box but never enlarges it.
            for (var i = 0; i < zeilen.Length; i++)
                endkarte.Children.Add(new TextBlock
                {
                    Text = zeilen[i],
                    Foreground = Brushes.White,
                    FontWeight = i == 0 ? FontWeights.Black : FontWeights.Bold,
                    FontSize = fuss * (i == 0 ? 1.2 : 0.9) * a.Groesse / 100,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 4),
                });
            Setzen(new Border
            {
                Child = Passend(endkarte, HorizontalAlignment.Center),
            }, Kasten(a));
        }

        // Die Auswahl: Rahmen und Knöpfe, auch für die Endkarte.
        if (_wahl is not null && _wahl.An && (_wahl.Art is not "abspann" || _abspannZeigen))
        {
            // The selection frame is drawn 2 px outside the box, and drawn even over the
            // quick-preview image; the end card is only framed while it is shown.
            var r = Kasten(_wahl);
            Setzen(new System.Windows.Shapes.Rectangle { Stroke = Pinsel("#F2C14E"), StrokeThickness = 1.5, StrokeDashArray = [4, 3] },
                new Rect(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4));
            // Locked layers and the counter get no handles, matching Buehne_Down, which does not
            // grab corners on them.
            if (!_wahl.Gesperrt && _wahl.Art is not "zaehler")
                foreach (var (x, y) in Ecken(r))
                    Setzen(new Border { Background = Pinsel("#F2C14E"), CornerRadius = new(2) },
                        new Rect(x - 5, y - 5, 10, 10));
        }
        // Redraws from the preview itself pass false here so finishing a build does not start
        // another one.
        if (sofort)
            SofortBald();
    }

    /// <summary>Vom Fenster gehaltene Texte für die Sofort-Vorschau.</summary>
    public Func<(List<Shorttext> Texte, double Gesamt, double TextErst)>? Sofortquelle { get; set; }

    /// <summary>
    /// Die Texte der Sofort-Vorschau: die des Fensters, wenn es sie schickt, sonst ein
    /// Beispiel aus der gewählten oder ersten eingeschalteten Regel. Mit «Abspann zeigen»
    /// reicht der Plan über den Textzeitpunkt hinaus.
    /// </summary>
    private (List<Shorttext> Texte, double Gesamt, double TextErst) Soforttexte()
    {
        // The window's texts are used as they come unless the end card is on; then the total is
        // the text start plus 0.8 s, so the plan reaches into the end card.
        if (Sofortquelle is not null)
        {
            var (t, gesamt, erst) = Sofortquelle();
            return !_abspannZeigen ? (t, gesamt, erst)
                                   : (t, erst + 0.8, erst);
        }
        var werte = Beispielwerte();
        var texte = new List<Shorttext>();
        // The sample rule is the last touched one if it is still switched on and still in the
        // design, otherwise the first switched-on rule.
        var regel = _beispielRegel is { An: true } beispiel && Design.Regeln.Contains(beispiel)
            ? beispiel : Design.Regeln.FirstOrDefault(r => r.An);
        // Without a usable rule, or when its text kind is not in the catalogue, the plan has no
        // text at all.
        if (regel is not null && Shortkatalog.Mitgeliefert.Textart(regel.Textart) is { } art)
        {
            var platz = Design.Ebene("textplatz");
            texte.Add(new Shorttext
            {
                Art = art.Kennung,
                Text = werte.Einsetzen(regel.Text.Trim().Length > 0 ? regel.Text : art.VorschlagJetzt),
                Von = 0, Bis = 2.6,
                X = Shorttextbau.TextX(Design), Y = Shorttextbau.TextY(Design),
                Groesse = Shorttextbau.TextGroesse(Design),
                Ein = platz?.Ein ?? "", Bet = platz?.Bet ?? "",
            });
        }
        // Der Abspann muss im Plan liegen, sonst fehlt er im Sofortbild.
        return (texte, _abspannZeigen ? 4.8 : 1.6, 4);
    }

    /// <summary>
    /// Baut die Sofort-Vorschau neu; läuft schon ein Bau, folgt danach ein weiterer.
    /// </summary>
    private void SofortBald()
    {
        // Does nothing after a failed build until Laden switches previews on again.
        if (!_sofortGeht)
            return;
        // A request during a running build only sets the flag; the running loop will pick up the
        // newest state, so requests never pile up.
        if (_sofortLaeuft)
        {
            _sofortNochmal = true;
            return;
        }
        // Fire and forget: SofortAsync catches its own exceptions.
        _ = SofortAsync();
    }

    private async Task SofortAsync()
    {
        // Runs on the UI thread; the flags are only touched there, so no locking is used.
        _sofortLaeuft = true;
        try
        {
            // Loops while requests arrived during the await; each pass reads the current Design
            // again.
            do
            {
                _sofortNochmal = false;
                var (soTexte, soGesamt, soErst) = Soforttexte();
                var g = new Shortgestaltung
                {
                    Design = Design.Kopie(), Texte = soTexte, Werte = Beispielwerte(), Regeln = false,
                };
                // The key combines the plan JSON with the total duration in invariant culture, so
                // the same plan with a different duration gives a new key.
                string stand = Shortebenenbau.PlanJson(g, soErst) + "@" + soGesamt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Skips rendering when the plan matches the last image.
                if (stand != _sofortStand || _sofortBild is null)
                {
                    // The renderer is created lazily with a working folder named after this
                    // instance's hash code.
                    _sofort ??= new Shortsofortbild(System.IO.Path.Combine(_umfeld.Arbeitsordner,
                        "sofort-" + GetHashCode().ToString(CultureInfo.InvariantCulture)));
                    // Renders at scale Mass = 0.3, the size of the stage.
                    byte[] bild = await _sofort.BildAsync(g, soErst, soGesamt, Mass, CancellationToken.None);
                    var pinsel = new BitmapImage();
                    using (var ms = new MemoryStream(bild))
                    {
                        pinsel.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // closed right after; Freeze makes the bitmap read-only.
                        pinsel.CacheOption = BitmapCacheOption.OnLoad;
                        pinsel.StreamSource = ms;
                        pinsel.EndInit();
                    }
                    pinsel.Freeze();
                    _sofortBild = pinsel;
                    _sofortStand = stand;
                    // During a mouse press the stage is not redrawn here; the next mouse move or
                    // click redraws it anyway.
                    if (_startLage is null)
                        BuehneZeichnen(sofort: false);
                }
            } while (_sofortNochmal);
        }
        catch (Exception ex)
        {
            // Die Bühne fällt auf die Nachbildung zurück; «Genau ansehen» zeigt weiter das echte Bild.
            _sofortGeht = false;
            // After a failure the replica is shown again, and _sofortGeht stays false until the
            // next Laden.
            _sofortBild = null;
            BuehneZeichnen(sofort: false);
            Melden!(T("Sofort-Vorschau nicht möglich ({0}) — die Bühne zeigt eine "
                + "Nachbildung, «Genau ansehen» das echte Bild.", ex.Message));
        }
        finally
        {
            _sofortLaeuft = false;
        }
    }

    /// <summary>
    /// Das Zählerbild für die Bühne, gebaut wie im Short; gemerkt, bis Lage oder Größe
    /// sich ändern.
    /// </summary>
    private BitmapSource? ZaehlerBild(Shortebene e)
    {
        // Rebuilds the counter picture only when X, Y or size change; the sample shows one row of
        // value 3.
        var l = e.LageImBild();
        var stand = (l.X, l.Y, e.Groesse);
        if (stand == _zaehlerStand && _zaehlerBild is not null)
            return _zaehlerBild;
        try
        {
            // Built at full short size 1080×1920 and decoded at a width of 648 pixels; any failure
            // leaves the counter off the stage.
            var png = Highlightschnitt.Zaehlerbild(
            [
                new Highlightschnitt.Zaehlerzeile(Videozaehler.Zuschauername("Kills"), 3, "#8B7CF6", false, 0),
            ], 1080, 1920, stand);
            var bild = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                bild.BeginInit();
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.DecodePixelWidth = 648;
                bild.StreamSource = ms;
                bild.EndInit();
            }
            bild.Freeze();
            _zaehlerStand = stand;
            _zaehlerBild = bild;
            return bild;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Corner points in the order that _griff and Buehne_Move use: 0 top left, 1 top right, 2
    /// bottom right, 3 bottom left.
    /// </summary>
    private static (double X, double Y)[] Ecken(Rect r) =>
    [
        (r.Left, r.Top), (r.Right, r.Top), (r.Right, r.Bottom), (r.Left, r.Bottom),
    ];

    private void Platzhalter(Rect r, string text)
    {
        Setzen(new Border
        {
            BorderBrush = Pinsel("#8A94A6", 70), BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(48, 0x8B, 0x7C, 0xF6)),
            Child = Passend(new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12,
                Margin = new Thickness(4) }, HorizontalAlignment.Center),
        }, r);
    }

    /// <summary>
    /// Spiel- oder Kamerabild: der Quellbereich aus dem Standbild, ohne Standbild ein Platzhalter.
    /// </summary>
    private void VideoZeichnen(Shortebene e)
    {
        var r = Kasten(e);
        // Without a still, camera and game layers get different plain backgrounds with their kind
        // name.
        if (_standbild is null)
        {
            var rahmen = new Border
            {
                Background = e.Art == "kamera"
                    ? new SolidColorBrush(Color.FromRgb(0x2B, 0x24, 0x20))
                    : new SolidColorBrush(Color.FromRgb(0x2A, 0x32, 0x3C)),
                Child = Passend(new TextBlock { Text = Ebenenarten.Name(e.Art), Foreground = _leise, FontSize = 13 }, HorizontalAlignment.Center),
                Opacity = e.Deckkraft / 100,
            };
            Setzen(rahmen, r);
            return;
        }
        // Shortdesign.Quellbereich gives the source area in percent of the still, depending on its
        // aspect ratio; Math.Max guards against a zero height.
        var q = Shortdesign.Quellbereich(e, _standbild.PixelWidth / Math.Max(1, (double)_standbild.PixelHeight));
        // X and Y are clamped so at least 2 pixels remain; width and height are then limited to
        // what is left. Example: a width of 1920, q.X = 90 and q.B = 20 give X = 1728 and width
        // min(384, 192) = 192.
        var abschnitt = new System.Windows.Int32Rect(
            (int)Math.Clamp(q.X / 100 * _standbild.PixelWidth, 0, _standbild.PixelWidth - 2),
            (int)Math.Clamp(q.Y / 100 * _standbild.PixelHeight, 0, _standbild.PixelHeight - 2), 0, 0);
        abschnitt.Width = (int)Math.Clamp(q.B / 100 * _standbild.PixelWidth, 2, _standbild.PixelWidth - abschnitt.X);
        abschnitt.Height = (int)Math.Clamp(q.H / 100 * _standbild.PixelHeight, 2, _standbild.PixelHeight - abschnitt.Y);
        var bild = new Image { Source = new CroppedBitmap(_standbild, abschnitt),
            Stretch = Stretch.Fill, Opacity = e.Deckkraft / 100 };
        // Gespiegelt wie im Short.
        if (e.Spiegeln)
        {
            bild.RenderTransformOrigin = new Point(0.5, 0.5);
            bild.RenderTransform = new ScaleTransform(-1, 1);
        }
        Setzen(bild, r);
    }

    /// <summary>Die oberste Ebene unter der Maus — von oben nach unten.</summary>
    private Shortebene? Treffer(Point p)
    {
        // Die gewählte zuerst, mit Rand für die Griffe. Die Endkarte greift nur,
        // wenn sie angezeigt wird.
        if (_wahl is { An: true } w)
        {
            var r = Kasten(w);
            if (new Rect(r.X - 6, r.Y - 6, r.Width + 12, r.Height + 12).Contains(p)
                && (w.Art is not "abspann" || _abspannZeigen))
                return w;
        }
        // Then from the front layer backwards, so the topmost box under the point wins; hidden
        // layers and a hidden end card are skipped.
        foreach (var e in Design.Ebenen.Reverse<Shortebene>())
        {
            if (e.An && (e.Art is not "abspann" || _abspannZeigen) && Kasten(e).Contains(p))
                return e;
        }
        return null;
    }

    private void Buehne_Down(object sender, MouseButtonEventArgs a)
    {
        // A click while the exact picture shows only hides it, without selecting or dragging.
        var p = a.GetPosition(_buehne);
        // Zeigt die Bühne das genaue Bild, holt ein Klick die Ebenen zurück.
        if (_genau.Visibility == Visibility.Visible)
        {
            _genau.Visibility = Visibility.Collapsed;
            return;
        }
        // A corner counts as hit within 7 px on both axes, slightly more than the 10 px handle
        // square drawn in BuehneZeichnen.
        _griff = -1;
        // Handles are only looked for on the chosen, visible, unlocked layer that is not the
        // counter.
        if (_wahl is { An: true } w && !w.Gesperrt && w.Art != "zaehler")
        {
            var ecken = Ecken(Kasten(w));
            for (var i = 0; i < 4; i++)
                if (Math.Abs(p.X - ecken[i].X) <= 7 && Math.Abs(p.Y - ecken[i].Y) <= 7)
                {
                    _griff = i;
                    break;
                }
        }
        if (_griff < 0)
        {
            // Outside a handle, the click picks the layer under the pointer; if that changes the
            // selection, list, panel and stage are refreshed.
            var z = Treffer(p);
            if (z != _wahl)
            {
                _wahl = z;
                ListeZeigen();
                OptionenZeigen();
                BuehneZeichnen();
            }
        }
        // Locked layers and clicks on empty stage start no drag.
        if (_wahl is null || _wahl.Gesperrt)
            return;
        _start = p;
        // The start position is copied, so each move computes from the press point instead of
        // adding up offsets.
        _startLage = _wahl.Lage.Kopie();
        _gezogen = false;
        // Capturing keeps Move and Up coming to the canvas even when the pointer leaves the stage.
        _buehne.CaptureMouse();
    }

    private void Buehne_Move(object sender, MouseEventArgs a)
    {
        // Only acts while a press is in progress and the left button is still down.
        if (_startLage is null || _wahl is null || a.LeftButton != MouseButtonState.Pressed)
            return;
        var p = a.GetPosition(_buehne);
        // Offsets in percent of the stage: 32.4 px to the right is 32.4 / 324 × 100 = 10 %.
        var dx = (p.X - _start.X) / BW * 100;
        var dy = (p.Y - _start.Y) / BH * 100;
        // Movements under 3 px (sum of both axes) are ignored until dragging starts, so a plain
        // click changes nothing and adds no undo step.
        if (!_gezogen && Math.Abs(p.X - _start.X) + Math.Abs(p.Y - _start.Y) < 3)
            return;

        // The first real movement records the snapshot directly instead of through Aendern,
        // because the drag then edits the layer over many events.
        if (!_gezogen)
        {
            _zurueck.Push(JsonSerializer.Serialize(Design, Shortdesignablage.Optionen));
            _vor.Clear();
            _gezogen = true;
        }

        // neu is the layer's own position object, so the assignments below change the layer
        // directly.
        var alt = _startLage;
        var neu = _wahl.Lage;
        // Moving keeps the size: the start is clamped so the box stays inside 0–100, then its
        // start, end or centre snaps to the grid.
        if (_griff < 0)
        {
            // Verschieben: die Kante rastet ein, die Größe bleibt.
            neu.X = Einrasten(Math.Clamp(alt.X + dx, 0, 100 - alt.B), alt.B, RasterX);
            neu.Y = Einrasten(Math.Clamp(alt.Y + dy, 0, 100 - alt.H), alt.H, RasterY);
        }
        else
        {
            // Ziehen: der Griff rastet ein, der gegenüberliegende Rand bleibt.
            double links = alt.X, oben = alt.Y, rechts = alt.X + alt.B, unten = alt.Y + alt.H;
            // Corners 0 and 3 move the left edge, 1 and 2 the right one; 0 and 1 the top, 2 and 3
            // the bottom. The opposite edge stays, with at least 2 % width and 0.2 % height.
            if (_griff is 0 or 3)
                links = Schnapp(Math.Clamp(alt.X + dx, 0, rechts - 2), RasterX);
            if (_griff is 1 or 2)
                rechts = Schnapp(Math.Clamp(alt.X + alt.B + dx, links + 2, 100), RasterX);
            if (_griff is 0 or 1)
                oben = Schnapp(Math.Clamp(alt.Y + dy, 0, unten - 0.2), RasterY);
            if (_griff is 2 or 3)
                unten = Schnapp(Math.Clamp(alt.Y + alt.H + dy, oben + 0.2, 100), RasterY);
            neu.X = links; neu.Y = oben; neu.B = rechts - links; neu.H = unten - oben;
        }
        // Redraws on each move; SofortBald coalesces the resulting preview requests.
        BuehneZeichnen();
    }

    private void Buehne_Up(object sender, MouseButtonEventArgs a)
    {
        // Clears the press state even without a drag; only a real drag refreshes the number fields
        // and raises Geaendert.
        _buehne.ReleaseMouseCapture();
        var gezogen = _gezogen;
        _startLage = null;
        _gezogen = false;
        if (gezogen)
        {
            OptionenZeigen();
            Geaendert?.Invoke();
        }
    }

    /// <summary>Raster: Rand, Viertel, Drittel (nur in der Höhe) und Mitte.</summary>
    private static readonly double[] RasterY = [0, 25, 100.0 / 3, 50, 200.0 / 3, 75, 100];
    /// <summary>
    /// Grid in percent; the vertical grid also holds thirds.
    /// </summary>
    private static readonly double[] RasterX = [0, 25, 50, 75, 100];

    /// <summary>Rastet Anfang, Ende oder Mitte der Kante im Raster ein.</summary>
    private static double Einrasten(double anfang, double groesse, double[] raster)
    {
        // Snap distance of 1.2 %. Grid values are tried in order, and at each value the start,
        // then the end, then the centre is checked; the first hit wins. Example: start 40, size 20
        // on RasterX hits nothing at 0 and 25, but at 50 the end (60) and centre (50) are close,
        // so the end wins: 50 − 20 = 30… no, the end 60 is 10 away; the centre matches, giving 50
        // − 10 = 40.
        const double nah = 1.2;
        foreach (var r in raster)
        {
            if (Math.Abs(anfang - r) < nah) return r;
            if (Math.Abs(anfang + groesse - r) < nah) return r - groesse;
            if (Math.Abs(anfang + groesse / 2 - r) < nah) return r - groesse / 2; // Mitte
        }
        // With no grid value near, the start is only rounded to two decimals.
        return Math.Round(anfang, 2);
    }

    /// <summary>Schnappt den Rand auf den nächsten Raster-Wert.</summary>
    private static double Schnapp(double wert, double[] raster)
    {
        // NaN marks "no grid value near"; the first value within 1.2 wins. Example: 49.3 snaps to
        // 50, and 51.5 stays 51.5.
        var naechster = raster.FirstOrDefault(g => Math.Abs(wert - g) < 1.2, double.NaN);
        return double.IsNaN(naechster) ? Math.Round(wert, 2) : naechster;
    }

    // ---- Genau ansehen -----------------------------------------------------

    public async Task GenauZeigenAsync()
    {
        // Without ffmpeg in the environment, only a hint is shown.
        if (_umfeld.Ffmpeg is null)
        {
            Melden!(T("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt»."));
            return;
        }
        // A request during a build sets _nochmal, so the loop builds once more with the newest
        // state.
        if (_baut)
        {
            _nochmal = true;
            return;
        }
        _baut = true;
        try
        {
            do
            {
                _nochmal = false;
                await GenauEinmalAsync();
            } while (_nochmal);
        }
        finally
        {
            _baut = false;
        }
        return;
    }

    private async Task GenauEinmalAsync()
    {
        Melden!(T("Bild wird gebaut …"));
        try
        {
            // The preview builder is created once, with a working folder named after this
            // instance's hash code.
            _vorschau ??= new Shortvorschau(_umfeld.Ffmpeg!,
                Path.Combine(_umfeld.Arbeitsordner, "vorschau-werkstatt-" + GetHashCode().ToString(CultureInfo.InvariantCulture)));
            // Die Vorschau-Quelle des Fensters — sonst ein Beispieltext aus der ersten eingeschalteten Regel.
            string? bild;
            List<Shorttext> texte;
            double dauer, zeitpunkt;
            // Without a source from the window, it uses the current still and a sample text from
            // the first switched-on rule, from 0 to 2.4 s.
            if (Vorschauquelle is not null)
                (bild, texte, dauer, zeitpunkt) = await Vorschauquelle();
            else
            {
                // Fallback timing: frame at 4 s, and a duration of 4.6 s with the end card or 1.4
                // s without.
                bild = _standbildPfad;
                zeitpunkt = 4;
                dauer = _abspannZeigen ? 4.6 : 1.4;
                var werte = Beispielwerte();
                texte = [];
                var regel = Design.Regeln.FirstOrDefault(r => r.An);
                if (regel is not null && Shortkatalog.Mitgeliefert.Textart(regel.Textart) is { } art)
                    texte.Add(new Shorttext
                    {
                        Art = art.Kennung,
                        Text = werte.Einsetzen(regel.Text.Trim().Length > 0 ? regel.Text : art.VorschlagJetzt),
                        Von = 0, Bis = 2.4,
                        X = Shorttextbau.TextX(Design), Y = Shorttextbau.TextY(Design),
                        Groesse = Shorttextbau.TextGroesse(Design),
                    });
            }
            // With a window source and the end card on, the duration reaches 0.6 s past the frame
            // time so the end card is included.
            if (_abspannZeigen && Vorschauquelle is not null)
                dauer = zeitpunkt + 0.6;
            // Unlike the quick preview, Design is passed without a copy.
            var g = new Shortgestaltung { Design = Design, Texte = texte,
                Werte = Beispielwerte(), Regeln = false };
            var png = await _vorschau.BauenAsync(bild, g, dauer, zeitpunkt);
            // Showing the picture over the stage; the next BuehneZeichnen or stage click hides it
            // again.
            _genau.Source = Shortdesignfenster.Laden(png);
            _genau.Visibility = Visibility.Visible;
            Melden!(T("So sieht das Short aus — ein Klick auf die Bühne zeigt wieder die Ebenen."));
        }
        catch (Exception ex)
        {
            Melden!(T("Vorschau nicht möglich: {0}", ex.Message));
        }
    }

    /// <summary>Beim Schließen: die Vorschau und die Sofort-Vorschau räumen sich auf.</summary>
    public async Task SchliessenAsync()
    {
        // Both builders are set to null, so a later call of Genau or Sofort would create new ones.
        if (_vorschau is not null)
            await _vorschau.DisposeAsync();
        _vorschau = null;
        // _sofort is cleared before its disposal is awaited, so no other code reaches the renderer
        // being disposed.
        var sof = _sofort;
        _sofort = null;
        _sofortStand = "";
        if (sof is not null)
            await sof.DisposeAsync();
    }

    /// <summary>Räumt beim Schließen auf, höchstens zwei Sekunden lang.</summary>
    private void BeimSchliessen(object? sender, EventArgs e)
    {
        try
        {
            // Running on the thread pool keeps the awaits away from the blocked UI thread; Wait
            // returns after two seconds at most, and any exception, including that of a faulted
            // task, is swallowed.
            Task.Run(SchliessenAsync).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Die Anzeige einer Farbe: Hex in Großbuchstaben, leer heißt Akzent.</summary>
    internal static string Farbname(string wert) => wert.Length > 0 ? wert.ToUpperInvariant() : T("Akzent");

    /// <summary>Setzt ein Element in eine Spalte; Textfelder und Auswahlen füllen sie.</summary>
    internal static void InSpalte(Grid g, UIElement el, int spalte, int breite = 1)
    {
        // Text boxes and combo boxes lose their fixed width and stretch across their columns;
        // other elements keep their size.
        if (el is FrameworkElement fe && el is TextBox or ComboBox)
        {
            fe.Width = double.NaN;
            fe.MinWidth = 0;
            fe.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        Grid.SetColumn(el, spalte);
        Grid.SetColumnSpan(el, breite);
        g.Children.Add(el);
    }

    // Die Regeln leben in einem eigenständigen Grid (Spalten 118/1.2*/6/1*),
    // die Optionen nutzen ein StackPanel mit WrapPanel-Zeilen.
    private TextBlock Beschriftung(string text) => new()
    {
        Text = text, Foreground = _leise, Width = 104, VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Eine Zeile: Beschriftung und Felder.</summary>
    private void Zeile(string text, params UIElement[] felder)
    {
        // The label is docked left at 104 px; LastChildFill lets the fields take the rest of the
        // row.
        var zeile = new DockPanel { Margin = new Thickness(0, 4, 0, 4), LastChildFill = true };
        var beschr = Beschriftung(text);
        DockPanel.SetDock(beschr, Dock.Left);
        zeile.Children.Add(beschr);
        // Ein einzelnes Feld — Textbox oder Auswahl — füllt die Zeile.
        if (felder.Length == 1 && felder[0] is TextBox or ComboBox)
        {
            // A single text box or combo box loses its fixed width and fills the row.
            var allein = (FrameworkElement)felder[0];
            allein.Width = double.NaN;
            allein.MinWidth = 0;
            allein.HorizontalAlignment = HorizontalAlignment.Stretch;
            zeile.Children.Add(allein);
        }
        else
        {
            // Several fields wrap inside the row when the panel is narrow.
            var felderZeile = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var el in felder)
            {
                // Felder ohne eigenen Rand bekommen Luft nach rechts.
                if (el is FrameworkElement fe && fe.Margin == default)
                    fe.Margin = new Thickness(0, 0, 6, 0);
                felderZeile.Children.Add(el);
            }
            zeile.Children.Add(felderZeile);
        }
        _optionen.Children.Add(zeile);
    }

    /// <summary>
    /// Shows at most two decimals in the current culture: 33.3333 shows as "33,33" under a German
    /// culture.
    /// </summary>
    private static string Zahl(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Versteht eine Zahl aus dem Feld — Komma oder Punkt, mit oder ohne Prozentzeichen.
    /// </summary>
    private static bool Lesbar(string text, out double v)
    {
        // Normalises before parsing: "12,5 %" becomes "12.5" and reads as 12.5; commas count as
        // decimal points, so "1.000,5" becomes "1.000.5" and fails.
        var e = text.Trim().Replace(',', '.').TrimEnd('%', ' ');
        return double.TryParse(e, System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// Unreadable text gives the default; readable text is clamped into the range.
    /// </summary>
    private static double Lesen(string text, double vorgabe, double min, double max) =>
        Lesbar(text, out var v) ? Math.Clamp(v, min, max) : vorgabe;

    /// <summary>Der Stand vor einer laufenden Eingabe, bis sie abgeschlossen ist.</summary>
    private string? _liveVorher;

    /// <summary>
    /// The first Live call of an edit stores the state before it; later calls keep that snapshot,
    /// so many keystrokes or slider steps become one undo step.
    /// </summary>
    private void Live(Action a)
    {
        // The history is not touched until LiveFertig; redo is only cleared there.
        _liveVorher ??= JsonSerializer.Serialize(Design, Shortdesignablage.Optionen);
        a();
        BuehneZeichnen();
    }

    /// <summary>
    /// Without a pending snapshot (nothing changed), it does nothing: no undo step and no
    /// Geaendert.
    /// </summary>
    private void LiveFertig(bool liste = false)
    {
        // Pushes the stored pre-edit state as one step.
        if (_liveVorher is null)
            return;
        _zurueck.Push(_liveVorher);
        _liveVorher = null;
        _vor.Clear();
        if (liste)
            ListeZeigen();
        Geaendert?.Invoke();
    }

    /// <summary>Ein Zahlenfeld: bestätigt mit Enter oder Fokusverlust, kehrt falsche Eingaben zur letzten gültigen zurück.</summary>
    private TextBox Zahlfeld(double wert, double min, double max, Action<double> setzen, double breite = 52,
        string? tip = null)
    {
        // wert holds the last valid value; the lambdas below update it.
        var t = new TextBox { Text = Zahl(wert), Width = breite, ToolTip = tip };
        // Only typing with focus in the field applies live; readable values are clamped and
        // applied only when they differ by more than 1e-6.
        t.TextChanged += (_, _) =>
        {
            if (t.IsKeyboardFocusWithin && Lesbar(t.Text, out var v))
            {
                v = Math.Clamp(v, min, max);
                if (Math.Abs(v - wert) > 1e-6)
                {
                    wert = v;
                    Live(() => setzen(v));
                }
            }
        };
        // On Enter or focus loss: unreadable text reverts to the last valid value, the edit
        // session closes, and the field shows the cleaned value. Example: range 0–100, typing 150
        // applies 100 and shows "100".
        void Fest()
        {
            // Unverständlich: die letzte gültige Zahl. Bestätigt: einrasten in die Grenzen.
            var v = Lesen(t.Text, wert, min, max);
            // A value that was already applied live is not applied twice.
            if (Math.Abs(v - wert) > 1e-6)
            {
                wert = v;
                Live(() => setzen(v));
            }
            LiveFertig();
            // Setting Text here raises TextChanged, but the value now equals wert, so nothing is
            // applied again.
            t.Text = Zahl(wert);
        }
        t.LostFocus += (_, _) => Fest();
        t.KeyDown += (_, k) => { if (k.Key == Key.Enter) Fest(); };
        return t;
    }

    /// <summary>Ein Textfeld: ⏎ und Fokusverlust übernehmen.</summary>
    private TextBox Textfeld(string wert, Action<string> setzen, double breite = 220, string? tip = null)
    {
        // As with Zahlfeld, only typing with focus in the field changes the layer; a preset Text
        // does not.
        var t = new TextBox { Text = wert, Width = breite, ToolTip = tip };
        t.TextChanged += (_, _) =>
        {
            // Nur die eigene Eingabe (Fokus im Feld) wandert in die Ebene.
            if (t.IsKeyboardFocusWithin && t.Text != wert)
            {
                wert = t.Text;
                Live(() => setzen(t.Text));
            }
        };
        // On finishing, the list is refreshed too, since the text can be a layer name shown there.
        void Fest()
        {
            if (t.Text != wert)
            {
                wert = t.Text;
                Live(() => setzen(t.Text));
            }
            LiveFertig(liste: true);
        }
        t.LostFocus += (_, _) => Fest();
        t.KeyDown += (_, k) => { if (k.Key == Key.Enter) Fest(); };
        return t;
    }

    /// <summary>Schieber mit Wertanzeige; rastet in Fünferschritten ein.</summary>
    private UIElement Regler(double wert, double min, double max, Action<double> setzen, string einheit = "%")
    {
        // Snaps to steps of 5; the start value is clamped into the range and set before the
        // handler is attached, so building the slider changes nothing.
        var s = new Slider
        {
            Minimum = min, Maximum = max, Value = Math.Clamp(wert, min, max),
            MinWidth = 120, VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = true, TickFrequency = 5,
        };
        var anzeige = new TextBlock
        {
            Text = Zahl(s.Value) + " " + einheit, Foreground = _text,
            Width = 56, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        // Every value change applies live; the undo step closes on mouse release or keyboard focus
        // loss.
        s.ValueChanged += (_, _) =>
        {
            anzeige.Text = Zahl(s.Value) + " " + einheit;
            var v = s.Value;
            Live(() => setzen(v));
        };
        s.PreviewMouseLeftButtonUp += (_, _) => LiveFertig();
        // Mit den Pfeiltasten verstellt, schließt der Fokusverlust den Schritt ab.
        s.LostKeyboardFocus += (_, _) => LiveFertig();
        // The value display is docked right, and the slider fills the rest.
        var zeile = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(anzeige, Dock.Right);
        zeile.Children.Add(anzeige);
        zeile.Children.Add(s);
        return zeile;
    }

    private CheckBox Haken(string text, bool wert, Action<bool> setzen, string? tip = null)
    {
        var h = new CheckBox { Content = text, IsChecked = wert, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
            Foreground = _text };
        // Every click is its own undo step, and the list is refreshed, because switches such as
        // «gesperrt» appear there.
        h.Click += (_, _) => Aendern(() => setzen(h.IsChecked ?? false), liste: true);
        return h;
    }

    private ComboBox Wahl(IEnumerable<(string Wert, string Anzeige)> werte, string gewaehlt,
        Action<string> setzen, double breite = 220)
    {
        // gewaehlt tracks the last applied value, so reselecting the same value adds no undo step.
        var k = Planformular.Auswahl(werte, gewaehlt, breite);
        k.SelectionChanged += (_, _) =>
        {
            var v = Planformular.Wert(k);
            if (v != gewaehlt)
            {
                gewaehlt = v;
                Aendern(() => setzen(v));
            }
        };
        return k;
    }

    /// <summary>Farbfeld: Fleck mit Hex, öffnet den Farbwähler; Akzent als Schalter.</summary>
    private UIElement Farbfeld(string wert, Action<string> setzen, bool akzent = true)
    {
        // The swatch shows the layer colour or, when it is empty, the accent colour of the design.
        var fleck = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(3), BorderBrush = _linie,
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0),
        };
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Redraws swatch and label from wert; an empty value reads as «Akzent».
        void Anzeigen()
        {
            fleck.Background = Pinsel(wert.Length > 0 ? wert : Design.Akzent);
            name.Text = Farbname(wert);
        }
        Anzeigen();
        var knopf = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { fleck, name } },
            Padding = new Thickness(8, 3, 10, 3), ToolTip = T("Farbe wählen"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // The colour picker reports each live choice through the callback, which writes it into
        // the design without history.
        knopf.Click += (_, _) =>
        {
            var vorher = wert;
            var neu = Farbwaehler.Waehlen(Window.GetWindow(this) ?? _besitzer,
                wert.Length > 0 ? wert : Design.Akzent,
                live =>
                {
                    // Live auf der Bühne zeigen, noch ohne Verlauf.
                    setzen(live);
                    fleck.Background = Pinsel(live);
                    BuehneZeichnen();
                });
            // Restoring the old value first lets Aendern record the state from before the picker,
            // so one undo step covers the whole pick.
            setzen(vorher);   // zurück, bevor es der Verlauf verbucht
            // Cancelling, or picking the same colour, leaves the old value and only redraws the
            // live changes away.
            if (neu is null || neu == vorher)
            {
                Anzeigen();
                BuehneZeichnen();
                return;
            }
            wert = neu;
            Aendern(() => setzen(neu));
            Anzeigen();
        };
        var zeile = new StackPanel { Orientation = Orientation.Horizontal };
        zeile.Children.Add(knopf);
        if (akzent)
        {
            var k = new Button
            {
                Content = T("Akzent"), Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Die Akzentfarbe der Vorlage nehmen"),
            };
            // Sets the colour to empty, meaning "follow the accent"; a second click while empty
            // does nothing.
            k.Click += (_, _) =>
            {
                if (wert.Length == 0)
                    return;
                wert = "";
                Aendern(() => setzen(""));
                Anzeigen();
            };
            zeile.Children.Add(k);
        }
        return zeile;
    }

    private void Titel(string text) => _optionen.Children.Add(new TextBlock
    {
        Text = text.ToUpper(CultureInfo.CurrentCulture), Foreground = _leise, FontSize = 11,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 6),
    });

    /// <summary>
    /// Rebuilds the panel for the chosen layer: name and position for all kinds, then kind-specific
    /// rows, opacity where it applies, and the lock switch.
    /// </summary>
    private void OptionenZeigen()
    {
        _optionen.Children.Clear();
        var e = _wahl;
        if (e is null)
        {
            _optionen.Children.Add(new TextBlock
            {
                Text = T("Eine Ebene auf der Bühne oder in der Liste wählen."),
                Foreground = _leise, TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        Titel(T("Gewählte Ebene · {0}", Ebenenarten.Name(e.Art)));
        Zeile(T("Name"), Textfeld(e.Name, v => e.Name = v));

        // The counter has no editable size in percent; its X and Y stop at 95, all other layers
        // get full position and size fields.
        if (e.Art != "zaehler")
        {
            Zeile(T("Lage %"), Zahlfeld(e.Lage.X, 0, 100, v => e.Lage.X = v, 52, "X"),
                Zahlfeld(e.Lage.Y, 0, 100, v => e.Lage.Y = v, 52, "Y"));
            Zeile(T("Grösse %"), Zahlfeld(e.Lage.B, 1, 100, v => e.Lage.B = v, 52, T("Breite")),
                Zahlfeld(e.Lage.H, 0.1, 100, v => e.Lage.H = v, 52, T("Höhe")));
        }
        else
        {
            Zeile(T("Lage %"), Zahlfeld(e.Lage.X, 0, 95, v => e.Lage.X = v, 52, "X"),
                Zahlfeld(e.Lage.Y, 0, 95, v => e.Lage.Y = v, 52, "Y"));
        }

        switch (e.Art)
        {
            case "spiel" or "kamera":
                // Picking a fixed spot runs StelleSetzen inside the Aendern of Wahl; since
                // StelleSetzen rebuilds the panel, the combo box starts again at «— Stelle wählen
                // —», so the same spot can be chosen again.
                Zeile(T("Stelle"), Wahl(Stellen(), "", v => StelleSetzen(e, v), 180));
                if (e.Art == "spiel")
                {
                    Zeile(T(""), Wahl(Spielausschnitte.Alle.Select(s => (s, Spielausschnitte.Name(s))),
                        e.Ausschnitt, v => e.Ausschnitt = v, 120),
                        Knopf(T("Aufziehen …"), T("Welchen Teil des Spielbilds die Ebene zeigt — auf einem Bild aus der Aufnahme aufziehen"), async (_, _) => await AufziehenAsync(e)));
                }
                else
                {
                    Zeile(T("In der Aufnahme"), Knopf(T("Aufziehen …"),
                        T("Wo die Kamera in der Aufnahme liegt — auf einem Bild aus der Aufnahme aufziehen"),
                        async (_, _) => await AufziehenAsync(e)));
                }
                Zeile("", Haken(T("spiegeln ↔"), e.Spiegeln, v => e.Spiegeln = v));
                Zeile(T("Rahmen"), Haken(T("Rahmen"), e.Rahmen, v => e.Rahmen = v), Farbfeld(e.Farbe, v => e.Farbe = v));
                Zeile(T("Rahmendicke"), Zahlfeld(e.Dicke, 1, 40, v => e.Dicke = v, 52, T("Bildpunkte im Short")),
                    Beschriftung(T("Ecken")), Zahlfeld(e.Ecken, 0, 200, v => e.Ecken = v, 52));
                break;
            case "textplatz":
                Zeile(T("Grösse"), Regler(e.Groesse, 30, 300, v => e.Groesse = v));
                // The empty value means "use the text kind's setting"; for emphasis, "-" means
                // none at all.
                Zeile(T("Einblenden"), Wahl([("", T("— der Textart —")), .. Shortkatalog.Mitgeliefert.Einblenden.Select(x => (x.Kennung, x.Anzeige))], e.Ein, v => e.Ein = v));
                Zeile(T("Betonen"), Wahl([("", T("— der Textart —")), ("-", T("keine")), .. Shortkatalog.Mitgeliefert.Betonen.Select(x => (x.Kennung, x.Anzeige))], e.Bet, v => e.Bet = v));
                _optionen.Children.Add(Hinweistext(T("Hier erscheinen die Texte aus den Marken. Die Breite des Kastens ist die grösste Breite — längere Texte werden kleiner.")));
                break;
            case "kopfzeile" or "text":
                Zeile(T("Text"), Textfeld(e.Text, v => e.Text = v, 220,
                    T("Platzhalter: {kanal}, {spiel}, {strecke}, {serie}, {fahrer}")));
                if (e.Art == "text")
                {
                    Zeile(T("Textart"),
                        Wahl(Shortdesignfenster.Textarten(true, false), e.Textart, v => e.Textart = v, 220));
                    Zeile(T("Schrift"),
                        Wahl(Schriften().Select(s => (s, s.Length > 0 ? s : T("Segoe UI (Vorgabe)"))),
                            e.Schrift, v => e.Schrift = v, 180),
                        Haken(T("fett"), e.Fett, v => e.Fett = v));
                }
                Zeile(T("Farbe"), Farbfeld(e.Farbe, v => e.Farbe = v));
                Zeile(T("Grösse"), Regler(e.Groesse, 30, 300, v => e.Groesse = v));
                break;
            case "bild":
                // The path field edits the file name directly; the button below sets it through a
                // dialog in one undo step and rebuilds the panel so the field shows the new path.
                var datei = Textfeld(e.Datei, v => e.Datei = v, 180);
                Zeile(T("Datei"), datei, Knopf(T("Wählen …"), T("Ein Bild (PNG mit durchsichtigem Grund passt am besten)"), (_, _) =>
                {
                    var dlg = new OpenFileDialog { Filter = T("Bilder") + " (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp" };
                    if (dlg.ShowDialog(_besitzer) == true)
                    {
                        Aendern(() => e.Datei = dlg.FileName);
                        OptionenZeigen();
                    }
                }));
                Zeile(T("Ecken"), Zahlfeld(e.Ecken, 0, 200, v => e.Ecken = v));
                break;
            case "animation":
                Zeile(T("Animation"), Wahl(Shortkatalog.Mitgeliefert.Kleine.Select(k => (k.Kennung, k.Anzeige)), e.Aufkleber, v => e.Aufkleber = v));
                Zeile(T("Wann"), Wahl(Animationszeiten.Alle.Select(w => (w, Animationszeiten.Name(w))), e.Wann, v => e.Wann = v));
                Zeile(T("Grösse"), Regler(e.Groesse, 30, 300, v => e.Groesse = v));
                // The hint appears for the «immer» timing and changes when the panel is rebuilt.
                if (e.Wann == "immer")
                    _optionen.Children.Add(Hinweistext(T("«Das ganze Short» braucht beim Bauen deutlich länger: jedes Bild wird fotografiert.")));
                break;
            case "zaehler":
                Zeile(T("Grösse"), Regler(e.Groesse, 40, 250, v => e.Groesse = v));
                _optionen.Children.Add(Hinweistext(T("Der Zähler aus 05 Analyse (Kills, Runden, Platz …) — nur, wenn er dort für Shorts eingeschaltet ist.")));
                break;
            case "linie":
                Zeile(T("Farbe"), Farbfeld(e.Farbe, v => e.Farbe = v));
                Zeile(T("Ecken"), Zahlfeld(e.Ecken, 0, 200, v => e.Ecken = v));
                break;
            case "abspann":
                Zeile(T("Text"), Textfeld(e.Text, v => e.Text = v, 220, T("Felder mit | getrennt, etwa «{kanal}|Folgen für mehr»")));
                // An empty text kind on the end card shows as "endkarte" in the picker.
                Zeile(T("Textart"), Wahl(Shortdesignfenster.Textarten(false, false), e.Textart.Length > 0 ? e.Textart : "endkarte", v => e.Textart = v, 220));
                Zeile(T("Dauer"), Zahlfeld(e.Sekunden, 1, 6, v => e.Sekunden = v, 52, T("Sekunden")),
                    Beschriftung("s"));
                Zeile(T("Grösse"), Regler(e.Groesse, 30, 250, v => e.Groesse = v));
                Zeile("", Haken(T("Bild dahinter abdunkeln"), e.Abdunkeln, v => e.Abdunkeln = v));
                break;
        }
        // Text slot, counter and end card have no opacity slider.
        if (e.Art is not "textplatz" and not "zaehler" and not "abspann")
            Zeile(T("Deckkraft"), Regler(e.Deckkraft, 0, 100, v => e.Deckkraft = v));
        Zeile("", Haken(T("gesperrt"), e.Gesperrt, v => e.Gesperrt = v,
            T("Gesperrt lässt sich die Ebene auf der Bühne nicht mehr verschieben")));
    }

    private TextBlock Hinweistext(string text) => new()
    {
        Text = text, Foreground = _leise, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 4), MaxWidth = 320, FontSize = 12,
    };

    /// <summary>
    /// The empty entry stands for the default font, which BuehneZeichnen draws as Segoe UI.
    /// </summary>
    private static IEnumerable<string> Schriften() => ["", "Segoe UI Black", "Segoe UI Semibold",
        "Bahnschrift", "Bahnschrift Condensed", "Impact", "Arial Black", "Consolas", "Georgia",
        "Comic Sans MS"];

    /// <summary>
    /// Fixed spots for video layers; the first entry only serves as the resting choice of the
    /// picker.
    /// </summary>
    private static IEnumerable<(string Wert, string Anzeige)> Stellen() => new[]
    {
        ("", T("— Stelle wählen —")),
        ("ganz", T("ganzes Bild")),
        ("o25", T("Streifen oben ¼")), ("o33", T("Streifen oben ⅓")), ("o50", T("obere Hälfte")),
        ("u25", T("Streifen unten ¼")), ("u33", T("Streifen unten ⅓")), ("u50", T("untere Hälfte")),
        ("r75", T("unter Streifen oben ¼")), ("r67", T("unter Streifen oben ⅓")),
        ("pip", T("Bild im Bild rechts oben")),
    };

    /// <summary>Setzt die Lage der Ebene auf eine feste Stelle.</summary>
    private void StelleSetzen(Shortebene e, string stelle)
    {
        // Assigns all four values in percent at once; an unknown key keeps the position as it is.
        // u33, for example, gives Y = 66.67 and H = 33.33, which end exactly at 100.
        var l = e.Lage;
        (l.X, l.Y, l.B, l.H) = stelle switch
        {
            "ganz" => (0, 0, 100, 100),
            "o25" => (0, 0, 100, 25), "o33" => (0, 0, 100, 100.0 / 3), "o50" => (0, 0, 100, 50),
            "u25" => (0, 75, 100, 25), "u33" => (0, 200.0 / 3, 100, 100.0 / 3), "u50" => (0, 50, 100, 50),
            "r75" => (0, 25, 100, 75), "r67" => (0, 100.0 / 3, 100, 200.0 / 3),
            "pip" => (58, 14, 38, 12.0234375),
            _ => (l.X, l.Y, l.B, l.H),
        };
        // Rebuilds the panel so the position fields show the new values.
        OptionenZeigen();
    }

    /// <summary>
    /// Lets the user pull up a source area on a still from the recording, fetching one first when
    /// none exists and ffmpeg is there.
    /// </summary>
    private async Task AufziehenAsync(Shortebene e)
    {
        // Melden receives an empty string after fetching, clearing the status message.
        if (_standbildPfad is null && _umfeld.Ffmpeg is not null)
        {
            Melden!(T("Bild aus der Aufnahme wird geholt …"));
            Standbild(await _umfeld.Standbild());
            Melden!(string.Empty);
        }
        // The aspect ratio of the area comes from the layer's size in pixels; cameras use 16:9.
        var (_, _, bild_b, bild_h) = Shortdesign.Pixel(e);
        var vorgabe = e.Quelle ?? (e.Art == "kamera" ? Shortdesign.KameraVorgabe : null);
        var nimm = Ausschnittwahl.Zeigen(_besitzer, e.Art == "kamera" ? T("Kamera in der Aufnahme") : T("Spielbild im Short"),
            _standbildPfad, vorgabe,
            e.Art == "kamera" ? 16 / 9.0 : bild_b / (double)bild_h);
        // A cancelled selection changes nothing; a chosen area is one undo step.
        if (nimm is not null)
        {
            Aendern(() =>
            {
                e.Quelle = nimm;
                // Wer einen eigenen Ausschnitt aufzieht, meint den Ausschnitt von Hand.
                if (e.Art == "spiel")
                    e.Ausschnitt = "hand";
            });
            OptionenZeigen();
        }
    }

    // ---- Texte aus Marken -------------------------------------------------

    private void RegelnZeigen()
    {
        // Rebuilds the «Texte aus Marken» tab. RegelZeile adds each grid to _regeln as it is
        // created, so the order of the calls is the order of the rows.
        _regeln.Children.Clear();
        var akzentZeile = RegelZeile(new Thickness(0, 3, 0, 3));
        InSpalte(akzentZeile, RegelText(T("Akzentfarbe")), 0);
        // An empty value keeps the current accent; akzent: false leaves out the Akzent button,
        // since this field is the accent itself.
        var akzentFeld = Farbfeld(Design.Akzent, v => Design.Akzent = v.Length > 0 ? v : Design.Akzent, akzent: false);
        ((FrameworkElement)akzentFeld).HorizontalAlignment = HorizontalAlignment.Left;
        InSpalte(akzentZeile, akzentFeld, 1, 3);

        // The opening text of the short: text kind in column 1, text in column 3; an empty text
        // falls back to the suggestion of the kind.
        var anfang = RegelZeile(new Thickness(0, 3, 0, 3));
        InSpalte(anfang, RegelText(T("Am Anfang")), 0);
        InSpalte(anfang, Wahl(Shortdesignfenster.Textarten(true, false), Design.Anfangsart, v => Design.Anfangsart = v, 220), 1);
        InSpalte(anfang, Textfeld(Design.Anfangstext, v => Design.Anfangstext = v, 220, T("Leer = der Vorschlag der Textart")), 3);

        _regeln.Children.Add(new TextBlock
        {
            Text = T("Je Marke ein Text").ToUpper(CultureInfo.CurrentCulture), Foreground = _leise, FontSize = 11,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4),
        });

        // Die zuletzt berührte Regel ist das Beispiel der Sofort-Vorschau.
        void AlsBeispiel(Shortregel r)
        {
            if (_beispielRegel != r)
            {
                _beispielRegel = r;
                BuehneZeichnen(true);
            }
        }

        // One row per rule: switch, text kind and text; each edit marks that rule as the sample
        // for the quick preview.
        foreach (var r in Design.Regeln)
        {
            var zeile = RegelZeile(new Thickness(0, 2, 0, 2));
            var an = new CheckBox
            {
                Content = Shortdesignfenster.Markenname(r.Marke), IsChecked = r.An,
                VerticalAlignment = VerticalAlignment.Center, Foreground = _text,
                ToolTip = Shortdesignfenster.Markenname(r.Marke),
            };
            // The sample is set before Aendern, so the redraw inside Aendern already previews this
            // rule.
            an.Click += (_, _) =>
            {
                _beispielRegel = r;
                Aendern(() => r.An = an.IsChecked ?? false);
            };
            InSpalte(zeile, an, 0);
            InSpalte(zeile, Wahl(Shortdesignfenster.Textarten(false, false), r.Textart, v =>
            {
                _beispielRegel = r;
                r.Textart = v;
            }, 220), 1);
            InSpalte(zeile, Textfeld(r.Text, v =>
            {
                _beispielRegel = r;
                r.Text = v;
            }, 220, T("Leer = der Vorschlag der Textart. Felder mit | getrennt.")), 3);
            // Preview events fire before the inner controls react, so a click or focus anywhere in
            // the row first marks the rule as the sample.
            zeile.PreviewMouseDown += (_, _) => AlsBeispiel(r);
            zeile.PreviewGotKeyboardFocus += (_, _) => AlsBeispiel(r);
        }

        var marke = new TextBox { ToolTip = T("Die Kennung der Marke aus 06 Erkennung, etwa «ueberholen»") };
        var neu = Knopf(T("+ Regel"), T("Eine Regel für eine eigene Marke"), (_, _) =>
        {
            // The mark id is trimmed and lower-cased; an empty id gets a message and creates
            // nothing.
            var kennung = marke.Text.Trim().ToLowerInvariant();
            if (kennung.Length == 0)
            {
                Melden!(T("Erst die Kennung der Marke eintragen."));
                return;
            }
            // New rules start with the text kind "schlagzeile" and are added as one undo step; the
            // tab is rebuilt afterwards so the new row appears.
            Aendern(() => Design.Regeln.Add(new Shortregel { Marke = kennung, Textart = "schlagzeile" }));
            RegelnZeigen();
        });
        neu.HorizontalAlignment = HorizontalAlignment.Left;
        neu.Margin = new Thickness(0);
        var unten = RegelZeile(new Thickness(0, 8, 0, 0));
        marke.Margin = new Thickness(0, 0, 6, 0);
        InSpalte(unten, marke, 0);
        InSpalte(unten, neu, 1);
    }

    /// <summary>Eine Zeile im Reiter «Texte aus Marken»: Spalten 118/1.2*/6/1*.</summary>
    private Grid RegelZeile(Thickness rand)
    {
        // Columns 118 px, 1.2*, a 6 px gap, and 1*; the grid is added to _regeln here, before it
        // is filled.
        var g = new Grid { Margin = rand };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _regeln.Children.Add(g);
        return g;
    }

    /// <summary>
    /// Grey label for the first column of a rule row.
    /// </summary>
    private TextBlock RegelText(string text) => new()
    {
        Text = text, Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
    };
}
