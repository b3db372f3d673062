using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Sendezentrale.App;

/// <summary>
/// Die Feinarbeit am Highlightplan einer Aufnahme: Zeitstrahl mit Marken, Liste der Momente,
/// Wiedergabe mit Standbild und die Aufteilung in Runden und Shorts.
/// </summary>
public sealed class Zeitstrahleditor
{
    private readonly FrameworkElement _besitzer;
    private readonly Func<Highlightplan> _plan;
    private readonly string _arbeitsordner;
    private readonly Brush _leise, _text, _kachel, _akzent, _rot, _gelb;

    private List<Kampfmoment> _liste = [];
    private Kampfmoment _gewaehlt;
    private double _zeiger;
    private double _dauer = 1;

    private readonly Image _vorschau;
    private readonly TextBlock _zeigerzeile;
    private readonly System.Windows.Threading.DispatcherTimer _bildTakt = new()
    { Interval = TimeSpan.FromMilliseconds(140) };
    private int _bildNummer;

    // Wiedergabe im Player: öffnen, spielen, springen.
    private readonly Filmspieler _spieler;
    private readonly Button _spielKnopf;
    private readonly ComboBox _tempoWahl;
    private readonly System.Windows.Threading.DispatcherTimer _laufTakt = new()
    { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>Der Strich des Zeigers über dem Strahl — im Lauf wandert nur er, nicht der Strahl.</summary>
    private Rectangle _zeigerstrich;

    /// <summary>Solange gesperrt, nimmt der Editor keine Eingaben an.</summary>
    private bool _gesperrt;
    private readonly Brush _gruen;
    private List<Runde> _erkannt = [];
    private readonly Canvas _strahl;
    private readonly Grid _zeitachse;
    private readonly ListBox _listbox;
    private readonly TextBlock _stand;
    private readonly TextBox _vonFeld, _bisFeld;
    private readonly TextBlock _laengeZeile;
    /// <summary>Je Wunsch sein Haken.</summary>
    private readonly Dictionary<Videowunsch, CheckBox> _wunschhaken = new();
    private readonly WrapPanel _videowahl;
    private readonly WrapPanel _markenknoepfe;
    private readonly Dictionary<string, Brush> _pinsel = [];

    /// <summary>Die angelegten Ereignisarten.</summary>
    private IReadOnlyList<Ereignisart> _arten = [];
    /// <summary>Woran dieses Spiel zählt.</summary>
    private Grundmarken _grund = Grundmarken.Beide;
    public Grundmarken Grund => _grund;
    private readonly CheckBox _querHaken, _hochHaken;
    private readonly CheckBox _querZaehlerHaken, _hochZaehlerHaken;

    private readonly Button _bauen;
    private readonly List<Control> _bedienteile = [];
    private readonly TextBox _vorFeld, _nachFeld, _shortFeld;
    private readonly WrapPanel _shortSpalten;
    private readonly TextBlock _shortBilanz;
    private readonly TextBlock _shortWarnung;
    private readonly Border _shortBereich;
    private readonly HashSet<int> _shortsAus = [];
    private int _shortAnzahl;
    private bool _fuellt;
    private Kampfmoment _ziehMarke;
    private Point _ziehStart;
    private readonly Brush _erhaben;
    private readonly DockPanel _markenbereich;
    private Dictionary<Kampfmoment, Einheit> _stuecke = new();
    private Dictionary<Kampfmoment, Kampfmoment> _doppel = new();
    private readonly Dictionary<Kampfmoment, TextBlock> _warnzeichen = new();
    private readonly RadioButton _zeitstrahlKnopf;
    private readonly RadioButton _shortsKnopf;
    private List<Runde> _runden = [];
    private readonly HashSet<int> _rundenAus = [];
    private readonly Canvas _rundenleiste;
    private readonly CheckBox _jeRundeHaken;
    private readonly CheckBox _ganzHaken;
    private readonly CheckBox _rundenendeHaken;
    private Button _jeRundeKnopf;
    private Button _jeRundeGleichKnopf;

    public const string VonHand = "von Hand";

    private readonly Slider _lautstaerkeRegler;
    private readonly TextBlock _lautsprecher;

    public event Action<Kampfmoment> RundenmarkeGesetzt;

    /// <summary>Die Überlagerung mit dem Zähler — im Querformat und im Short.</summary>
    public (bool, bool) Zaehler
    {
        get => (_querZaehlerHaken.IsChecked == true, _hochZaehlerHaken.IsChecked == true);
        set
        {
            _querZaehlerHaken.IsChecked = value.Item1;
            _hochZaehlerHaken.IsChecked = value.Item2;
        }
    }
    public event Action ZaehlerGeaendert;
    public int ShortVorgabe { get; set; }
    public event Action<string> Meldung;
    public FrameworkElement Ansicht { get; }
    public event Action Geaendert;
    public event Action BauenGewuenscht;
    public IReadOnlyList<Runde> Runden => _runden;

    public IReadOnlyList<Runde> ErkannteRunden => _erkannt;

    public void RundenSetzen(IEnumerable<Runde> runden)
    {
        _erkannt = [.. runden.Where(r => !r.VonHand).OrderBy(r => r.Anfang)];
        _rundenAus.Clear();
        RundenNeu();
    }

    public void RundenNeuBerechnen()
    {
        RundenNeu();
        FelderZeigen();
        Geaendert?.Invoke();
    }

    private void RundenNeu()
    {
        // Rounds switched off for the build are remembered by their start second, not their
        // number, because merging can renumber the rounds; a new round whose start lies within
        // half a second of an excluded one stays excluded.
        var ausAnfang = _runden.Where(r => _rundenAus.Contains(r.Nummer)).Select(r => r.Anfang).ToList();
        // Hand-set round boundaries in the moment list are merged with the detected rounds here,
        // so this must run after every change to the list or to the detected rounds.
        _runden = Rundenmarken.Zusammenfuehren(_liste, _erkannt, _dauer);
        _rundenAus.Clear();
        foreach (var r in _runden.Where(r => ausAnfang.Any(a => Math.Abs(a - r.Anfang) < 0.5)))
            _rundenAus.Add(r.Nummer);
        RundenSichtbar();
        RundenendenSetzen();
        // The merge can remove round-end moments from the list, so a selection that is no longer
        // in the list is dropped before the list and the timeline are drawn.
        if (_gewaehlt != null && !_liste.Contains(_gewaehlt))
            _gewaehlt = null;
        ListeFuellen();
        StrahlZeichnen();
        ShortsZeichnen();
    }

    /// <summary>Setzt die gelesenen Rundenenden neu — von Hand gesetzte bleiben.</summary>
    private void RundenendenSetzen()
    {
        // The read round-end marks taken from the list are kept aside, so that a mark already
        // lying at the same spot can be reused instead of being added a second time.
        var vonHand = _liste.Where(m => m.Art == Momentart.Rundenende && !m.VonHand).ToList();
        // Every read round-end leaves the list first; only those still wanted come back below, so
        // turning the checkbox off removes them all.
        _liste.RemoveAll(m => m.Art == Momentart.Rundenende && !m.VonHand);
        if (_rundenendeHaken.IsChecked == true)
        {
            foreach (var r in _runden.Where(r => !r.VonHand))
            {
                var marke = r.Endmarke();
                // A hand-set round end within 6 seconds of the read one wins, and the read one is
                // skipped.
                if (marke is null || _liste.Any(h => h.Art == Momentart.Rundenende
                    && h.VonHand && Math.Abs(h.Sekunde - marke.Sekunde) <= 6))
                    continue;
                // Liegt schon eine Marke am Fleck, bleibt sie und übernimmt die Quelle.
                var bleibt = vonHand.FirstOrDefault(a => Math.Abs(a.Sekunde - marke.Sekunde) < 0.5);
                if (bleibt is null)
                    _liste.Add(marke);
                else
                {
                    vonHand.Remove(bleibt);
                    bleibt.Quelle = marke.Quelle;
                    _liste.Add(bleibt);
                }
            }
        }
        // New marks were appended at the end, so the list is sorted again; other code here expects
        // it in time order.
        _liste = _liste.OrderBy(m => m.Sekunde).ToList();
    }

    private void RundenSichtbar()
    {
        var hat = _runden.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _rundenleiste.Visibility = hat;
        _jeRundeHaken.Visibility = hat;
        _ganzHaken.Visibility = hat;
        _rundenendeHaken.Visibility = _erkannt.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _jeRundeKnopf.Visibility = hat;
        _jeRundeGleichKnopf.Visibility = hat;
    }

    private void JeRundeVerteilen(bool gleichmaessig)
    {
        var plan = Plan();
        // Same as Verteilen, except that no short may span a round boundary.
        var gruppen = Shortaufteilung.JeRunde(ShortEinheiten(plan), _runden, Hoechstens, gleichmaessig);
        // Writes the short numbers into the moments themselves; the group order gives numbers 1, 2
        // and so on.
        Shortaufteilung.Zuteilen(gruppen.Select(t => (IReadOnlyList<Kampfmoment>)t.SelectMany(e => e.Momente).ToList()).ToList());
        _shortAnzahl = gruppen.Count;
        _shortsAus.Clear();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    /// <summary>Die Runden, die gebaut werden sollen.</summary>
    private List<Runde> GewaehlteRunden() =>
        _runden.Where(r => !_rundenAus.Contains(r.Nummer)).ToList();

    private Runde RundeVon(double sekunde) =>
        _runden.FirstOrDefault(r => r.Enthaelt(sekunde));

    private void RundenZeichnen()
    {
        _rundenleiste.Children.Clear();
        // Below a width of 10 the canvas is not yet laid out, and X() would put every band at
        // zero.
        if (_runden.Count == 0 || _strahl.ActualWidth < 10)
            return;
        _rundenleiste.Width = _strahl.ActualWidth;
        for (var i = 0; i < _runden.Count; i++)
        {
            var r = _runden[i];
            var aus = _rundenAus.Contains(r.Nummer);
            var links = X(r.Anfang);
            // A round of only a few seconds still gets a clickable band at least 4 pixels wide.
            var breite = Math.Max(4, X(r.Ende) - links);
            var band = new Border
            {
                Width = breite,
                Height = _rundenleiste.Height,
                CornerRadius = new CornerRadius(4),
                Background = _akzent,
                Opacity = aus ? 0.12 : (i % 2 == 0 ? 0.45 : 0.30),
                BorderBrush = r.VonHand ? _gruen : _akzent,
                BorderThickness = new Thickness(r.VonHand ? 2 : 1),
                // Anfang bis Ende und Länge der Runde; ein Klick nimmt sie aus dem Bau oder wieder hinein.
                ToolTip = Sprache.T(
                    r.VonHand ? "{0} · von Hand · {1}–{2} ({3:0} min) · Klick: {4}" : "{0} · {1}–{2} ({3:0} min) · Klick: {4}",
                    r.Anzeigetitel,
                    Kampfmoment.Zeitstempel(r.Anfang),
                    Kampfmoment.Zeitstempel(r.Ende),
                    r.Dauer / 60,
                    Sprache.T(aus ? "wieder bauen" : "nicht bauen")),
            };
            var nummer = r.Nummer;
            band.MouseLeftButtonDown += (_, e) =>
            {
                // Remove returns false when the number was not in the set, so one click toggles
                // the round in or out.
                if (!_rundenAus.Remove(nummer))
                    _rundenAus.Add(nummer);
                RundenZeichnen();
                BauenBeschriften();
                // Handled keeps the click from reaching the timeline underneath, which would move
                // the pointer.
                e.Handled = true;
            };
            Canvas.SetLeft(band, links);
            _rundenleiste.Children.Add(band);
            var beschriftung = new TextBlock
            {
                // Nummer, Karte und Ausgang — die Länge steht im ToolTip.
                Text = $"{r.Nummer} · {(r.Karte.Length > 0 ? r.Karte + " · " : string.Empty)}{(r.Ausgang.Length > 0 ? r.Ausgang : Sprache.T("offen"))}",
                Foreground = aus ? _leise : _text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
                MaxWidth = Math.Max(0, breite - 8),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(beschriftung, links + 5);
            Canvas.SetTop(beschriftung, 4);
            _rundenleiste.Children.Add(beschriftung);
        }
    }

    private ListBoxItem Trennzeile(Runde r)
    {
        // Only moments that are taken count toward the round's K and T totals.
        var (k, t) = r.Zaehlen(_liste.Where(m => m.Genommen));
        Border kasten;
        var zeile = new DockPanel { Margin = new Thickness(2, 8, 2, 2) };
        var zaehlung = new TextBlock
        {
            Text = Sprache.T("{0}–{1} · {2} K / {3} T",
                Kampfmoment.Zeitstempel(r.Anfang), Kampfmoment.Zeitstempel(r.Ende), k, t),
            Foreground = _leise, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(zaehlung, Dock.Right);
        zeile.Children.Add(zaehlung);
        zeile.Children.Add(new TextBlock
        {
            Text = r.Anzeigetitel, Foreground = r.VonHand ? _gruen : _akzent,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = r.VonHand ? "Runde von Hand — Rundenbeginn / Rundenende gesetzt" : "Erkannte Runde",
        });
        kasten = new Border
        {
            Child = zeile,
            BorderBrush = r.VonHand ? _gruen : _akzent, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(4, 4, 4, 2),
        };
        // The separator row cannot be selected or focused, so arrow keys and clicks in the list
        // only land on moments.
        return new ListBoxItem
        {
            Content = kasten, IsEnabled = false, Focusable = false, IsTabStop = false,
        };
    }

    /// <summary>Wählt in der Liste, ohne danach den Zeiger ein zweites Mal anzurühren.</summary>
    private bool _waehltSelbst;
    private void ListeWaehlen(Kampfmoment m)
    {
        if (m is null) return;
        // ListeAuswahlGeaendert fires synchronously while the selection is set; the flag keeps it
        // from moving the pointer again. The finally clears the flag even if that handler throws.
        _waehltSelbst = true;
        try
        {
            // Rows are found by reference through the Tag; separator rows are ListBoxItems, not
            // Borders, and never match.
            _listbox.SelectedItem = _listbox.Items.OfType<Border>().FirstOrDefault(b => ReferenceEquals(b.Tag, m));
        }
        finally
        {
            _waehltSelbst = false;
        }
    }

    /// <summary>Je gewählte Runde die Aufträge im Querformat und, wenn gewünscht, die ganze Runde.</summary>
    private List<Bauauftrag> RundenAuftraege(IReadOnlyList<Videowunsch> gewuenscht, Highlightplan p)
    {
        var grupp = new List<Bauauftrag>();
        if (_runden.Count == 0)
            return grupp;
        foreach (var r in GewaehlteRunden())
        {
            // With "per round" checked, each selected round gets the landscape jobs for only the
            // moments inside it. The full landscape video is then left out in Wahl.
            if (_jeRundeHaken.IsChecked == true)
            {
                if (_querHaken.IsChecked == true)
                    grupp.AddRange(Bauauftrag.Zusammenstellen(
                        _liste.Where(m => r.Enthaelt(m.Sekunde)),
                        gewuenscht.Select(w => w.FuerRunde(r)), true, false, p));
            }

            if (_ganzHaken.IsChecked == true)
                grupp.Add(new Bauauftrag(Videowunsch.GanzeRunde(r), false, [], null, (r.Anfang, r.Ende)));
        }
        return grupp;
    }

    /// <summary>Der Shorts-Bereich: wo die Momente hindürfen und wie viele Shorts es gibt.</summary>
    private void ShortbereichBauen()
    {
        _shortBilanz.Foreground = _leise;
        _shortWarnung.Foreground = _rot;
        foreach (var feld in new[] { _vorFeld, _nachFeld, _shortFeld })
        {
            // While _fuellt is set, Laden is filling the fields with code; those changes must not
            // trigger a redraw and a plan change halfway through.
            feld.TextChanged += (_, _) => { if (!_fuellt) LaengeGeaendert(); };
            _bedienteile.Add(feld);
        }

        var derReihe = Knopf("Der Reihe nach",
            "Füllt Short 1, dann Short 2 … in der Reihenfolge der Aufnahme — so wenige Shorts wie möglich", 12);
        var gleich = Knopf("Gleichmässig",
            "Gleich viele Shorts wie «Der Reihe nach», aber jedes ungefähr gleich lang", 4);
        var neu = Knopf("+ Short", "Hängt ein leeres Short an — Marken hineinziehen", 4);

        _jeRundeKnopf = Knopf("Je Runde",
            "Der Reihe nach, aber an jeder Rundengrenze ein neues Short — kein Short über zwei Runden", 4);
        _jeRundeKnopf.Click += (_, _) => JeRundeVerteilen(false);

        _jeRundeGleichKnopf = Knopf("Je Runde gleichmässig",
            "Je Runde eigene Shorts, darin ungefähr gleich lang — kein Short über zwei Runden", 4);
        _jeRundeGleichKnopf.Click += (_, _) => JeRundeVerteilen(true);

        derReihe.Click += (_, _) => Verteilen(false);
        gleich.Click += (_, _) => Verteilen(true);
        neu.Click += (_, _) =>
        {
            // Das neue Short eine Nummer nach dem letzten belegten.
            _shortAnzahl = Shortaufteilung.Gruppen(ShortMomente().Where(m => m.ShortNummer > 0), _shortAnzahl).Count + 1;
            ShortsZeichnen();
        };
        _bedienteile.AddRange(new[] { (Control)derReihe, gleich, neu, _jeRundeKnopf, _jeRundeGleichKnopf, _jeRundeHaken, _ganzHaken, _rundenendeHaken });

        var leiste = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        leiste.Children.Add(new TextBlock
        {
            Text = "SHORTS", FontWeight = FontWeights.SemiBold, Foreground = _leise,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        });
        leiste.Children.Add(new TextBlock
        {
            Text = "Länge", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        leiste.Children.Add(_shortFeld);
        leiste.Children.Add(new TextBlock
        {
            Text = "s", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        });
        leiste.Children.Add(derReihe);
        leiste.Children.Add(gleich);
        leiste.Children.Add(neu);
        leiste.Children.Add(_jeRundeKnopf);
        leiste.Children.Add(_jeRundeGleichKnopf);
        leiste.Children.Add(_shortBilanz);
        leiste.Children.Add(_shortWarnung);

        // Leiste oben, darunter scrollt der Streifen.
        var koerper = new DockPanel();
        DockPanel.SetDock(leiste, Dock.Top);
        koerper.Children.Add(leiste);
        koerper.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _shortSpalten,
        });
        _shortBereich.Child = koerper;

        _hochHaken.Click += (_, _) =>
        {
            AnsichtZeigen();
            BauenBeschriften();
        };
        _querHaken.Click += (_, _) => BauenBeschriften();
        _querZaehlerHaken.Click += (_, _) => ZaehlerGeaendert?.Invoke();
        _hochZaehlerHaken.Click += (_, _) => ZaehlerGeaendert?.Invoke();
        _jeRundeHaken.Click += (_, _) => BauenBeschriften();
        _ganzHaken.Click += (_, _) => BauenBeschriften();
        _rundenendeHaken.Click += (_, _) =>
        {
            RundenendenSetzen();
            if (_gewaehlt != null && !_liste.Contains(_gewaehlt)) _gewaehlt = null;
            ListeFuellen();
            FelderZeigen();
            StrahlZeichnen();
            ShortsZeichnen();
            Geaendert?.Invoke();
        };
    }

    /// <summary>Ein Umschalter zwischen Zeitstrahl und Shorts im Stil «Schrittknopf».</summary>
    private static RadioButton Ansichtsknopf(string text, string hinweis, FrameworkElement besitzer)
    {
        var knopf = new RadioButton
        {
            Content = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold },
            GroupName = "KdAnsicht",
            Style = (Style)besitzer.FindResource("Schrittknopf"),
            Margin = new Thickness(0, 0, 4, 0),
            MinWidth = 120,
            ToolTip = hinweis,
        };
        return knopf;
    }

    public void AnsichtWaehlen(bool shorts) =>
        (shorts ? _shortsKnopf : _zeitstrahlKnopf).IsChecked = true;

    /// <summary>Zeigt entweder den Zeitstrahl oder die Shorts; ohne «Shorts bauen» nur den Zeitstrahl.</summary>
    private void AnsichtZeigen()
    {
        var shortsAn = _hochHaken.IsChecked == true;
        _shortsKnopf.Visibility = shortsAn ? Visibility.Visible : Visibility.Collapsed;
        // Setting IsChecked raises the click or check handler of the timeline button, which calls
        // this method again; the return avoids drawing twice.
        if (!shortsAn && _shortsKnopf.IsChecked == true)
        {
            _zeitstrahlKnopf.IsChecked = true;
            return;
        }
        var shorts = shortsAn && _shortsKnopf.IsChecked == true;
        _shortBereich.Visibility = shorts ? Visibility.Visible : Visibility.Collapsed;
        _markenbereich.Visibility = shorts ? Visibility.Collapsed : Visibility.Visible;
        if (shorts)
            ShortsZeichnen();
        else
            StrahlZeichnen();
    }

    public Highlightplan Plan()
    {
        var p = _plan();
        // A field that does not parse keeps the plan's stored value, so a half-typed number does
        // not reset the seconds.
        if (int.TryParse(_vorFeld.Text.Trim(), out var vor)) p.SekundenVor = vor;
        if (int.TryParse(_nachFeld.Text.Trim(), out var nach)) p.SekundenNach = nach;
        // Gebaendigt is applied after the field values are set, so that its limits also apply to
        // typed input.
        return p.Gebaendigt();
    }

    public int Hoechstens =>
        Shortaufteilung.Gebaendigt(int.TryParse(_shortFeld.Text.Trim(), out var n) ? n : ShortVorgabe);

    /// <summary>
    /// Sekunden vor und nach oder die Shortlänge geändert: Felder, Strahl, Liste und Shorts
    /// ziehen nach. Die Marken bleiben unverändert.
    /// </summary>
    private void LaengeGeaendert()
    {
        FelderZeigen();
        StrahlZeichnen();
        ListeFuellen();
        ShortsZeichnen();
    }

    /// <summary>Die genommenen Momente, die einer der angehakten Wünsche auswählt.</summary>
    private List<Kampfmoment> ShortMomente()
    {
        var wuensche = _wunschhaken.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
        // A moment counts for shorts only if at least one checked wish would select it on its own.
        return _liste.Where(m => m.Genommen
                && wuensche.Any(w => w.Auswaehlen([m]).Count > 0))
            .OrderBy(m => m.Sekunde).ToList();
    }

    /// <summary>Die packfähigen Einheiten — was auf «Nicht verwenden» liegt (ShortNummer == -1), ist raus.</summary>
    private List<Einheit> ShortEinheiten(Highlightplan p) =>
        Schnittplan.Einheiten(ShortMomente().Where(m => m.ShortNummer != -1), p);

    private void Verteilen(bool gleichmaessig)
    {
        var plan = Plan();
        var gruppen = gleichmaessig
            ? Shortaufteilung.Gleichmaessig(ShortEinheiten(plan), Hoechstens)
            : Shortaufteilung.DerReiheNach(ShortEinheiten(plan), Hoechstens);
        Shortaufteilung.Zuteilen(gruppen.Select(t => (IReadOnlyList<Kampfmoment>)t.SelectMany(e => e.Momente).ToList()).ToList());
        _shortAnzahl = gruppen.Count;
        _shortsAus.Clear();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    /// <summary>Sekunden eines Shorts — die Summe seiner Einheiten.</summary>
    private static double Laenge(IEnumerable<Einheit> gruppe) => gruppe.Sum(e => e.Dauer);

    /// <summary>Ein Stück allein ist immer erlaubt, auch wenn es länger ist als die Länge.</summary>
    private bool ZuLang(List<Einheit> gruppe) =>
        gruppe.Count > 1 && Laenge(gruppe) > Hoechstens + 0.001;

    /// <summary>Die angehakten Shorts, die mit dieser Länge nicht zu bauen sind.</summary>
    private List<int> ZuLangeShorts()
    {
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(Plan()), _shortAnzahl);
        // Short numbers start at 1; group n lives at index n - 1.
        return Enumerable.Range(1, gruppen.Count).Where(n => !_shortsAus.Contains(n) && ZuLang(gruppen[n - 1])).ToList();
    }

    private IEnumerable<Bauauftrag> ShortAuftraege(Highlightplan p)
    {
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(p), _shortAnzahl);
        // The count passed to Videowunsch.Short is the number of filled shorts, not of all
        // columns, so empty shorts do not add to the total.
        var gefuellt = gruppen.Count(g => g.Count > 0);
        for (var n = 1; n <= gruppen.Count; n++)
        {
            var gruppe = gruppen[n - 1];
            // Shorts that are too long are skipped silently here. BauenKlick has already refused
            // the build with a message, so this only matters for other callers of Wahl.
            if (gruppe.Count == 0 || _shortsAus.Contains(n) || ZuLang(gruppe))
                continue;
            yield return new Bauauftrag(Videowunsch.Short(n, gefuellt), true,
                [.. gruppe.SelectMany(e => e.Momente)], gruppe, null);
        }
    }

    private void BauenBeschriften()
    {
        // With no recording, Wahl would return null anyway; the check avoids building the plan for
        // nothing.
        var n = Aufnahme.Length == 0 ? 0 : Wahl()?.Auftraege.Count ?? 0;
        _bauen.Content = n switch { 0 => "Videos bauen", 1 => "1 Video bauen", _ => Sprache.T("{0} Videos bauen", n) };
    }

    // ------------------------------------------------------------- Shorts

    private void ShortsZeichnen()
    {
        _shortSpalten.Children.Clear();
        _shortWarnung.Text = string.Empty;
        if (Aufnahme.Length == 0 || _hochHaken.IsChecked != true)
        {
            _shortBilanz.Text = string.Empty;
            BauenBeschriften();
            return;
        }
        var plan = Plan();
        var hoechstens = Hoechstens;
        var moment = ShortMomente();
        var packfaeig = moment.Where(m => m.ShortNummer != -1).ToList();
        // Nachziehen can change short assignments, for example for new moments. Only then is the
        // change reported, so drawing alone does not mark the plan as changed.
        if (Shortaufteilung.Nachziehen(packfaeig, plan, hoechstens))
            Geaendert?.Invoke();
        var gruppen = Shortaufteilung.Gruppen(Schnittplan.Einheiten(packfaeig, plan), _shortAnzahl);
        // The count is taken from the groups, because Gruppen can return more groups than were
        // requested when moments carry higher numbers.
        _shortAnzahl = gruppen.Count;

        int? vorher = null;
        for (var n = 1; n <= gruppen.Count; n++)
        {
            var stueck = gruppen[n - 1];
            // Wechselt die Runde, kommt ein Kopf darüber — so sieht man die Grenzen.
            if (_runden.Count > 0 && stueck.Count > 0)
            {
                // The heading follows the round of a short's earliest moment; a short that crosses
                // a boundary is listed under its first round.
                var runde = RundenVon(stueck).First();
                if (runde != vorher)
                {
                    // The count in the heading includes every filled short that starts in this
                    // round, even ones further down the list.
                    var wobei = gruppen.Count(x => x.Count > 0 && RundenVon(x).First() == runde);
                    _shortSpalten.Children.Add(Rundenkopf(runde, wobei));
                    vorher = runde;
                }
            }
            _shortSpalten.Children.Add(Spalte(n, stueck, hoechstens));
        }

        // Was in kein Short soll, liegt in der letzten Spalte.
        var parken = Schnittplan.Einheiten(moment.Where(m => m.ShortNummer == -1), plan);
        _shortSpalten.Children.Add(Spalte(-1, parken, hoechstens));

        _shortBilanz.Text = Shortaufteilung.Bilanz(packfaeig, plan, hoechstens, _arten, _grund);
        if (_shortsKnopf.Content is TextBlock stext)
            stext.Text = $"Shorts · {gruppen.Count(g => g.Count > 0)}";

        var zuLang = Enumerable.Range(1, gruppen.Count)
            .Where(n => !_shortsAus.Contains(n) && ZuLang(gruppen[n - 1])).ToList();
        _shortWarnung.Text = zuLang.Count == 0 ? string.Empty
            : zuLang.Count == 1
                ? Sprache.T("Short {0} zu lang", zuLang[0])
                : Sprache.T("{0} Shorts zu lang", zuLang.Count);
        BauenBeschriften();
    }

    /// <summary>Die Rundennummern der Momente einer Gruppe in zeitlicher Folge — 0 außerhalb der Runden.</summary>
    private List<int> RundenVon(IEnumerable<Einheit> gruppe) =>
        gruppe.SelectMany(e => e.Momente).OrderBy(m => m.Sekunde)
            .Select(m => RundeVon(m.Sekunde)?.Nummer ?? 0).Distinct().ToList();

    private Border Rundenkopf(int nummer, int shorts)
    {
        var r = _runden.FirstOrDefault(x => x.Nummer == nummer);
        var text = new TextBlock
        {
            Text = Sprache.T(shorts == 1 ? "{0} · {1} Short" : "{0} · {1} Shorts",
                r is null ? Sprache.T("Ausserhalb der Runden") : r.Anzeigetitel, shorts)
                + (r is null ? string.Empty : " · " + Kampfmoment.Zeitstempel(r.Anfang) + "–" + Kampfmoment.Zeitstempel(r.Ende)),
            Foreground = _akzent, FontWeight = FontWeights.SemiBold,
        };
        var kopf = new Border
        {
            Child = text,
            BorderBrush = _akzent, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(2, 6, 2, 4), Margin = new Thickness(0, 4, 0, 6),
        };
        kopf.SetBinding(FrameworkElement.WidthProperty,
            new System.Windows.Data.Binding("ActualWidth") { Source = _shortSpalten });
        return kopf;
    }

    private Border Spalte(int nummer, List<Einheit> drin, int hoechstens)
    {
        var park = nummer == -1;
        var laenge = Laenge(drin);
        var zuLang = !park && ZuLang(drin);
        var momente = drin.SelectMany(e => e.Momente).ToList();
        var kopf = new DockPanel();
        var summe = new TextBlock
        {
            Text = park ? momente.Count.ToString()
                        : $"{laenge:0} / {hoechstens} s",
            FontSize = 11,
            Foreground = zuLang ? _rot : _leise,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(summe, Dock.Right);
        kopf.Children.Add(summe);

        if (park)
        {
            kopf.Children.Add(new TextBlock
            {
                Text = "Nicht verwenden", FontWeight = FontWeights.SemiBold, Foreground = _leise,
                ToolTip = "Was hier liegt, kommt in kein Short — im Querformat bleibt es",
            });
        }
        else
        {
            var haken = new CheckBox
            {
                Content = Sprache.T("Short {0}", nummer),
                IsChecked = !_shortsAus.Contains(nummer),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Angehakt = wird gebaut",
            };
            haken.Click += (_, _) =>
            {
                if (haken.IsChecked == true)
                    _shortsAus.Remove(nummer);
                else
                    _shortsAus.Add(nummer);
                ShortsZeichnen();
            };
            kopf.Children.Add(haken);
        }

        var inhalt = new StackPanel();
        inhalt.Children.Add(kopf);
        if (!park)
        {
            // Der Balken zeigt, wie weit das Short die Länge füllt.
            var min = Math.Min(laenge, hoechstens);
            var balken = new Grid { Height = 5, Margin = new Thickness(0, 5, 0, 4), Background = _erhaben };
            balken.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(min, GridUnitType.Star) });
            balken.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, hoechstens - min), GridUnitType.Star) });
            balken.Children.Add(new Border { Background = zuLang ? _rot : _akzent, CornerRadius = new CornerRadius(2) });
            inhalt.Children.Add(balken);
            inhalt.Children.Add(new TextBlock
            {
                Text = _grund.Kurzzaehlung(momente), FontSize = 11,
                Foreground = _leise, Margin = new Thickness(0, 0, 0, 2),
            });
            // Die Runde, in der das Short spielt — oder die Grenze, über die es geht.
            if (_runden.Count > 0 && drin.Count > 0)
            {
                var runden = RundenVon(drin);
                inhalt.Children.Add(new TextBlock
                {
                    Text = runden.Count == 1
                        ? (runden[0] == 0 ? Sprache.T("ausserhalb der Runden")
                            : Sprache.T("Runde {0}", runden[0]))
                        : Sprache.T("Runde {0} — über die Grenze", string.Join("–", new[] { runden.First(), runden.Last() }.Where(x => x > 0).Distinct())),
                    FontSize = 11,
                    Foreground = runden.Count == 1 ? _akzent : _gelb,
                    FontWeight = runden.Count == 1 ? FontWeights.Normal : FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 2),
                });
            }
        }
        foreach (var e in drin)
            inhalt.Children.Add(Stueck(e));

        // Ein leeres Short lässt sich entfernen.
        if (!park && drin.Count == 0)
        {
            var weg = Knopf("Entfernen", "Nimmt das leere Short weg — die dahinter rücken vor");
            weg.Margin = new Thickness(0, 6, 0, 0);
            weg.HorizontalAlignment = HorizontalAlignment.Left;
            weg.Click += (_, _) =>
            {
                // Herausnehmen renumbers the moments. The excluded short numbers are shifted the
                // same way: above the removed one, each drops by one.
                Shortaufteilung.Herausnehmen(_liste, nummer);
                var neu = _shortsAus.Where(n => n != nummer).Select(n => n > nummer ? n - 1 : n).ToList();
                _shortsAus.Clear();
                foreach (var n in neu) _shortsAus.Add(n);
                _shortAnzahl = Math.Max(0, _shortAnzahl - 1);
                ShortsZeichnen();
                Geaendert?.Invoke();
            };
            inhalt.Children.Add(weg);
        }
        // A short that is too long keeps its red border. The drag handlers return to this colour
        // after the highlight.
        var ruhig = zuLang ? _rot : Brushes.Transparent;
        var rahmen = new Border
        {
            Width = park ? 170 : 150,
            MinHeight = 110,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            Background = _kachel,
            BorderBrush = park ? _leise : ruhig,
            BorderThickness = new Thickness(1),
            Child = inhalt,
            Opacity = !park && _shortsAus.Contains(nummer) ? 0.55 : 1,
            AllowDrop = true,
        };
        rahmen.DragEnter += (_, e) => { if (e.Data.GetDataPresent(typeof(Einheit))) rahmen.BorderBrush = _akzent; };
        rahmen.DragLeave += (_, _) => rahmen.BorderBrush = park ? _leise : ruhig;
        rahmen.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(typeof(Einheit)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        rahmen.Drop += (_, e) =>
        {
            rahmen.BorderBrush = park ? _leise : ruhig;
            // When every moment of the dropped unit is already in this short, nothing changes and
            // no change is reported.
            if (e.Data.GetData(typeof(Einheit)) is not Einheit stueck || stueck.Momente.All(m => m.ShortNummer == nummer))
                return;
            // Die Einheit als Ganzes: alle ihre Marken wandern in dieses Short.
            foreach (var m in stueck.Momente)
                m.ShortNummer = nummer;
            ShortsZeichnen();
            Geaendert?.Invoke();
        };
        return rahmen;
    }

    /// <summary>Eine Einheit im Short: ein Chip, oder eine zusammengelegte Gruppe.</summary>
    private FrameworkElement Stueck(Einheit e)
    {
        if (e.Zusammengelegt)
        {
            var gruppe = new StackPanel();
            foreach (var m in e.Momente)
                gruppe.Children.Add(Chip(m, e));
            var trennen = Kleinknopf(Sprache.IstEnglisch ? "Split" : "Trennen",
                "Die Ausschnitte überschneiden sich. Getrennt geschnitten wird in der Mitte der Überschneidung — kein Bild doppelt.");
            trennen.Click += (_, _) =>
                UeberschneidungSetzen(e.Momente.Skip(1), getrennt: true);
            gruppe.Children.Add(trennen);
            return new Border
            {
                Child = gruppe,
                BorderBrush = _akzent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3, 0, 3, 3), Margin = new Thickness(-4, 3, -4, 0),
                ToolTip = Sprache.T("Zusammengelegt: ein Stück, {0:0} s", e.Dauer),
            };
        }
        var m1 = e.Erste;
        var chip = Chip(m1, e);
        if (!e.GetrenntVorher && !e.GetrenntNachher)
            return chip;
        chip.BorderBrush = _gelb;
        chip.ToolTip = Sprache.T("Überschneidet sich — getrennt geschnitten, {0:0} s · Ziehen: in ein anderes Short · Doppelklick: im Zeitstrahl zeigen", e.Dauer);
        // Zusammenlegen nur an der eigenen Marke mit der davor.
        if (!e.GetrenntVorher)
            return chip;
        var satz = new StackPanel();
        satz.Children.Add(chip);
        var zusammen = Kleinknopf("Zusammenlegen", "Mit der Marke davor zu einem Stück verbinden");
        zusammen.Click += (_, _) => UeberschneidungSetzen([m1], getrennt: false);
        satz.Children.Add(zusammen);
        return satz;
    }

    /// <summary>Setzt für die Marken, ob ihre Überschneidung getrennt oder zusammengelegt geschnitten wird.</summary>
    private void UeberschneidungSetzen(IEnumerable<Kampfmoment> marken, bool getrennt)
    {
        foreach (var m in marken.ToList())
            m.Getrennt = getrennt;
        ListeFuellen();
        StrahlZeichnen();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    private static Button Kleinknopf(string text, string hinweis)
    {
        var k = new Button
        {
            Content = text, Padding = new Thickness(6, 0, 6, 1), FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 0), ToolTip = hinweis,
        };
        return k;
    }

    private void MarkeZeigen(Kampfmoment m)
    {
        _gewaehlt = m;
        ListeWaehlen(m);
        FelderZeigen();
        ZeigerSetzen(m.Sekunde, bildSofort: true);
    }

    private Border Chip(Kampfmoment m, Einheit stueck)
    {
        var zeile = new DockPanel();
        var zeit = new TextBlock { Text = m.Zeit, FontFamily = new FontFamily("Consolas"), Foreground = _text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(zeit, Dock.Right);
        zeile.Children.Add(zeit);
        if (_doppel.ContainsKey(m))
        {
            var zeichen = new TextBlock
            {
                Text = "⚠ ", Foreground = _gelb, FontWeight = FontWeights.SemiBold,
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Möglicherweise doppelt gelesen — im Zeitstrahl: Rechtsklick auf die Marke",
            };
            DockPanel.SetDock(zeichen, Dock.Left);
            zeile.Children.Add(zeichen);
        }
        zeile.Children.Add(new TextBlock
        {
            Text = Name(m),
            FontWeight = FontWeights.SemiBold, Foreground = Pinsel(m),
            FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var chip = new Border
        {
            Child = zeile,
            Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 3, 0, 0),
            CornerRadius = new CornerRadius(4), Background = _erhaben,
            BorderBrush = ReferenceEquals(m, _gewaehlt) ? _akzent : Brushes.Transparent,
            BorderThickness = new Thickness(1), Cursor = Cursors.SizeAll,
            ToolTip = "Ziehen: in ein anderes Short · Doppelklick: im Zeitstrahl zeigen",
        };
        // Ziehen: ein Tipper ist kein Drag — erst wenn er die Schwelle überschreitet, startet ein Verschieben.
        chip.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                // On a double-click no drag is pending; the pointer jumps to the mark and the
                // timeline view is switched on.
                _ziehMarke = null; MarkeZeigen(m); _zeitstrahlKnopf.IsChecked = true; return;
            }
            _ziehMarke = m; _ziehStart = e.GetPosition(null);
        };
        chip.MouseMove += (_, e) =>
        {
            if (!ReferenceEquals(_ziehMarke, m) || e.LeftButton != MouseButtonState.Pressed)
                return;
            var bewegt = e.GetPosition(null);
            if (Math.Abs(bewegt.X - _ziehStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(bewegt.Y - _ziehStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // _ziehMarke is cleared before DoDragDrop, which blocks until the drop. Otherwise the
            // MouseLeftButtonUp that follows would count as a click.
            _ziehMarke = null;
            DragDrop.DoDragDrop(chip, new DataObject(typeof(Einheit), stueck), DragDropEffects.Move);
        };
        chip.MouseLeftButtonUp += (_, _) =>
        {
            // A plain click without a drag: the mark is selected and the shorts are redrawn so the
            // selected chip gets its border.
            if (!ReferenceEquals(_ziehMarke, m))
                return;
            _ziehMarke = null;
            MarkeZeigen(m);
            ShortsZeichnen();
        };
        return chip;
    }

    /// <summary>Die Knöpfe zum Setzen von Marken an der Zeigerstellung.</summary>
    private void MarkenknoepfeBauen()
    {
        // Old buttons are removed from _bedienteile too, so that locking does not keep changing
        // buttons that are no longer shown.
        foreach (var alt in _markenknoepfe.Children.OfType<Control>().ToList())
            _bedienteile.Remove(alt);
        _markenknoepfe.Children.Clear();
        var knoepfe = new List<Button>();
        foreach (var (art, name, taste) in _grund.Knoepfe)
        {
            var k = Knopf("+ " + name, Sprache.T("Setzt eine Marke «{0}» an der Zeigerstellung — für alles, was das Lesen übersehen hat ({1})", name, taste), knoepfe.Count == 0 ? 0 : 4);
            k.Click += (_, _) => MarkeSetzen(art);
            knoepfe.Add(k);
        }
        // Rundengrenzen von Hand — sie haben Vorrang vor erkannten Runden.
        var rundenbeginn = Knopf("+ Rundenbeginn",
            "Hier beginnt eine Runde — hat Vorrang vor erkannten Runden; das Bild hier kann das Spiel als Beispiel lernen (B)", 4);
        var rundenende = Knopf("+ Rundenende",
            "Hier endet eine Runde — hat Vorrang vor erkannten Runden; das Bild hier kann das Spiel als Beispiel lernen (E)", 4);
        rundenbeginn.Foreground = _gruen;
        rundenende.Foreground = _gelb;
        rundenbeginn.Click += (_, _) => MarkeSetzen(Momentart.Rundenbeginn);
        rundenende.Click += (_, _) => MarkeSetzen(Momentart.Rundenende);
        knoepfe.Add(rundenbeginn);
        knoepfe.Add(rundenende);
        // Event kinds without an id or a name get no button.
        foreach (var a in _arten.Where(a => a.Kennung.Length > 0 && a.Name.Trim().Length > 0))
        {
            var k = Knopf("+ " + a.Name, Sprache.T("Setzt eine Marke «{0}» an der Zeigerstellung", a.Name), 4);
            var kennung = a.Kennung;
            k.Click += (_, _) => MarkeSetzen(Momentart.Ereignis, kennung);
            knoepfe.Add(k);
        }
        var bereit = Aufnahme.Length > 0;
        foreach (var k in knoepfe)
        {
            k.Margin = new Thickness(k.Margin.Left, 0, 0, 4);
            // Without a recording there is no pointer position to place a mark at.
            k.IsEnabled = bereit;
            _markenknoepfe.Children.Add(k);
            _bedienteile.Add(k);
        }
    }

    /// <summary>
    /// Die Auswahl unter dem Zeitstrahl: was gebaut wird, in welchem Format und mit
    /// welchen Sekunden davor und danach.
    /// </summary>
    private void VideowahlBauen()
    {
        // Checkbox states are carried over by the wish id, because the wish objects are rebuilt. A
        // new wish starts checked only when it is Alles.
        var erhalten = _wunschhaken.ToDictionary(p => p.Key.Kennung, p => p.Value.IsChecked == true);
        _wunschhaken.Clear();
        _videowahl.Children.Clear();
        foreach (var w in Videowunsch.Mit(_arten, _grund))
        {
            var kasten = new CheckBox
            {
                Content = w == Videowunsch.Alles ? Sprache.T(Videowunsch.AllesName(_arten, _grund)) : w.Anzeige,
                IsChecked = erhalten.TryGetValue(w.Kennung, out var an) ? an : w == Videowunsch.Alles,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 4),
            };
            kasten.Click += (_, _) => ShortsZeichnen();
            _wunschhaken[w] = kasten;
            _videowahl.Children.Add(kasten);
        }
        _videowahl.Children.Add(new Border { Width = 1, Background = _leise, Opacity = 0.4, Margin = new Thickness(4, 2, 16, 6) });
        _querHaken.Margin = new Thickness(0, 0, 6, 4);
        _querZaehlerHaken.Margin = new Thickness(0, 0, 16, 4);
        _hochHaken.Margin = new Thickness(0, 0, 6, 4);
        _hochZaehlerHaken.Margin = new Thickness(0, 0, 0, 4);
        _videowahl.Children.Add(_querHaken);
        _videowahl.Children.Add(_querZaehlerHaken);
        _videowahl.Children.Add(_hochHaken);
        _videowahl.Children.Add(_hochZaehlerHaken);
        _jeRundeHaken.Margin = new Thickness(16, 0, 0, 4);
        _ganzHaken.Margin = new Thickness(12, 0, 0, 4);
        _videowahl.Children.Add(_jeRundeHaken);
        _videowahl.Children.Add(_ganzHaken);
        _rundenendeHaken.Margin = new Thickness(12, 0, 0, 4);
        _videowahl.Children.Add(_rundenendeHaken);
        _videowahl.Children.Add(new Border { Width = 1, Background = _leise, Opacity = 0.4, Margin = new Thickness(16, 2, 16, 6) });
        _videowahl.Children.Add(new TextBlock
        {
            Text = "Vor", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4),
        });
        _vorFeld.Margin = new Thickness(0, 0, 4, 4);
        _videowahl.Children.Add(_vorFeld);
        _videowahl.Children.Add(new TextBlock
        {
            Text = "Nach", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 4),
        });
        _nachFeld.Margin = new Thickness(0, 0, 4, 4);
        _videowahl.Children.Add(_nachFeld);
        _videowahl.Children.Add(new TextBlock { Text = "s", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
    }

    public void ArtenSetzen(IReadOnlyList<Ereignisart> arten, Grundmarken grund = null)
    {
        _arten = arten;
        if (grund is not null) _grund = grund;
        MarkenknoepfeBauen();
        VideowahlBauen();
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
    }

    private Brush Pinsel(Kampfmoment m)
    {
        var ton = Ereignisart.FarbeVon(m, _arten, _grund);
        // These two fixed colours map onto the theme brushes, so kills and the default colour
        // match the rest of the interface.
        if (m.Art == Momentart.Kill && string.Equals(ton, "#8B7CF6", StringComparison.OrdinalIgnoreCase))
            return _akzent;
        if (m.Art == Momentart.Umdreher && string.Equals(ton, "#E87676", StringComparison.OrdinalIgnoreCase))
            return _rot;
        // Brushes are cached per colour string, so redrawing the timeline does not create a new
        // brush for every mark.
        if (!_pinsel.TryGetValue(ton, out var pinsel))
        {
            var (r, g, b) = Ereignisart.Rgb(ton);
            pinsel = new SolidColorBrush(Color.FromRgb(r, g, b));
            _pinsel[ton] = pinsel;
        }
        return pinsel;
    }

    private string Name(Kampfmoment m) =>
        Ereignisart.NameVon(m, _arten, _grund);

    /// <summary>Die zuletzt gewählte Lautstärke, über alle Editoren gemerkt.</summary>
    internal static double GemerkteLautstaerke = 70;

    private static Button Knopf(string text, string hinweis, double abstandLinks = 0) =>
        new() { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(abstandLinks, 0, 0, 0), ToolTip = hinweis };

    public void Laden(string aufnahme, double dauer, IEnumerable<Kampfmoment> momente, IReadOnlyList<Ereignisart> arten = null, IEnumerable<Runde> runden = null, Grundmarken grund = null)
    {
        _grund = grund ?? Grundmarken.Beide;
        // A reload with the same recording does not reopen the player; the comparison ignores
        // case, as Windows paths do.
        var neu = !string.Equals(Aufnahme, aufnahme, StringComparison.OrdinalIgnoreCase) || !_spieler.Bereit;
        Aufnahme = aufnahme;
        _erkannt = [.. (runden ?? []).Where(r => !r.VonHand).OrderBy(r => r.Anfang)];
        _rundenAus.Clear();      // eine andere Aufnahme, andere Runden
        // Rundenenden vorschlagen, wenn keines der erkannten Enden gelesen ist.
        var vorschlag = _erkannt.Count > 0 && !_erkannt.Any(r => r.EndeGelesen);
        _rundenendeHaken.IsChecked = _erkannt.Count == 0 || vorschlag || momente.Any(m => m.Art == Momentart.Rundenende && !m.VonHand);
        _dauer = Math.Max(1, dauer);
        _liste = momente.OrderBy(m => m.Sekunde).ToList();
        // The rounds are merged before RundenendenSetzen, because that method reads the end marks
        // from _runden.
        _runden = Rundenmarken.Zusammenfuehren(_liste, _erkannt, _dauer);
        RundenSichtbar();
        if (vorschlag)
            RundenendenSetzen();
        _gewaehlt = _liste.FirstOrDefault();
        _zeiger = _gewaehlt?.Sekunde ?? 0;
        _arten = arten ?? [];
        // _fuellt keeps the TextChanged handlers of the three fields from redrawing while the
        // values are set here.
        _fuellt = true;
        var pl = _plan().Gebaendigt();
        _vorFeld.Text = pl.SekundenVor.ToString();
        _nachFeld.Text = pl.SekundenNach.ToString();
        _shortFeld.Text = Shortaufteilung.Gebaendigt(ShortVorgabe).ToString();
        _fuellt = false;
        _shortsAus.Clear();
        // Zero makes the next draw derive the number of shorts from the moments' stored short
        // numbers.
        _shortAnzahl = 0;          // eine frische Aufnahme plant von vorn
        MarkenknoepfeBauen();
        VideowahlBauen();
        foreach (var k in _bedienteile)
            k.IsEnabled = true;
        _gesperrt = false;
        if (neu)
        {
            AnhaltenUndStandbild(standbild: false);
            _spieler.Schliessen();
            _vorschau.Source = null;
            if (File.Exists(aufnahme))
                _spieler.Oeffnen(aufnahme);
        }
        _spielKnopf.IsEnabled = _spieler.Bereit;
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        // Beim ersten Mal später: da hat der Spieler noch nicht gemeldet.
        if (_spieler.Bereit)
            _spieler.Springen(_zeiger);
        BildHolen();
    }

    /// <summary>
    /// Ersetzt die gelesenen Marken durch die gefundenen; von Hand gesetzte Marken und
    /// Rundenenden bleiben.
    /// </summary>
    public void MomenteErsetzen(IEnumerable<Kampfmoment> gefunden)
    {
        // Marks set by hand and all round ends survive a new reading; everything else is replaced.
        var behalten = _liste.Where(m => m.Quelle == VonHand || m.Art == Momentart.Rundenende).ToList();
        _liste = [.. gefunden.Concat(behalten).OrderBy(m => m.Sekunde)];
        _gewaehlt = _liste.FirstOrDefault();
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        if (_gewaehlt != null)
            ZeigerSetzen(_gewaehlt.Sekunde, bildSofort: true);
        Geaendert?.Invoke();
    }

    public double Dauer => _dauer;
    public IReadOnlyList<Kampfmoment> Momente => _liste;
    public string Aufnahme { get; private set; } = string.Empty;

    /// <summary>Pfad zu ffmpeg für die Standbilder unter dem Zeiger.</summary>
    public string Ffmpeg { get; set; }

    /// <summary>Leert den Editor: keine Aufnahme, keine Marken, Wiedergabe geschlossen.</summary>
    public void Leeren()
    {
        Aufnahme = string.Empty;
        _runden = [];
        _erkannt = [];
        RundenSichtbar();
        _dauer = 1;
        _liste = [];
        _gewaehlt = null;
        _zeiger = 0;
        AnhaltenUndStandbild(standbild: false);
        _spieler.Schliessen();
        _vorschau.Source = null;
        _bildTakt.Stop();
        foreach (var k in _bedienteile)
            k.IsEnabled = false;
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
    }

    /// <summary>
    /// Sperrt den Editor: die Wiedergabe hält an, Bedienteile, Liste, Strahl und Shorts
    /// nehmen keine Eingaben an.
    /// </summary>
    public void Sperren(bool gesperrt)
    {
        // When the lock is released, controls are enabled only if a recording is loaded; with none
        // they stay disabled.
        var bleibtGesperrt = !gesperrt && Aufnahme.Length > 0;
        _gesperrt = gesperrt;
        if (gesperrt)
            AnhaltenUndStandbild();
        foreach (var k in _bedienteile)
            k.IsEnabled = bleibtGesperrt;
        _spielKnopf.IsEnabled = bleibtGesperrt && _spieler.Bereit;
        _listbox.IsHitTestVisible = !gesperrt;
        _strahl.IsHitTestVisible = !gesperrt;
        _shortBereich.IsHitTestVisible = !gesperrt;
    }

    public Bauwahl Wahl()
    {
        if (Aufnahme.Length == 0)
            return null;
        var gewuenscht = _wunschhaken.Where(p => p.Value.IsChecked == true)
            .Select(p => p.Key).ToList();
        var plan = Plan();
        // When rounds exist and "per round" is checked, the full landscape video is left out,
        // because RundenAuftraege builds the landscape clips per round instead.
        var rundenMitKlarem = _runden.Count > 0 && _jeRundeHaken.IsChecked == true;
        var auftraege = Bauauftrag.Zusammenstellen(_liste, gewuenscht, _querHaken.IsChecked == true && !rundenMitKlarem, false, plan).ToList();
        auftraege.AddRange(RundenAuftraege(gewuenscht, plan));
        if (_hochHaken.IsChecked == true)
            auftraege.AddRange(ShortAuftraege(plan));
        // Null, not an empty choice: callers take null as "nothing to build".
        if (auftraege.Count == 0)
            return null;
        return new Bauwahl([.. _liste.Where(m => m.ImVideo).OrderBy(m => m.Sekunde)], auftraege,
            _querZaehlerHaken.IsChecked == true, _hochZaehlerHaken.IsChecked == true);
    }

    // ------------------------------------------------------------ nachlesen

    /// <summary>Die gewählten Marken sollen genau nachgelesen werden.</summary>
    public event Action<IReadOnlyList<Kampfmoment>> NachlesenGewuenscht;

    /// <summary>Was in der Liste per Strg/Umschalt markiert ist, nach Zeit geordnet.</summary>
    public IReadOnlyList<Kampfmoment> Markierte() =>
        _listbox.SelectedItems.OfType<Border>().Select(b => b.Tag).OfType<Kampfmoment>()
            .OrderBy(m => m.Sekunde).ToList();

    /// <summary>Marken in den Zeitfenstern tilgen und die frisch gefundenen dafür einsetzen — Handmarken und Rundenenden bleiben.</summary>
    public int BereicheErsetzen(IReadOnlyList<(double, double)> bereiche, IReadOnlyList<Kampfmoment> neu)
    {
        // Only read marks inside one of the windows are removed. Both edges count as inside.
        bool imBereich(Kampfmoment m) => m.Quelle != VonHand && m.Art != Momentart.Rundenende
            && bereiche.Any(b => m.Sekunde >= b.Item1 && m.Sekunde <= b.Item2);
        var geloescht = _liste.Where(imBereich).ToList();
        foreach (var m in geloescht)
            _liste.Remove(m);
        // The new marks are only appended; ListeFuellen sorts the list again.
        _liste.AddRange(neu);
        _gewaehlt = neu.FirstOrDefault() ?? (_liste.Contains(_gewaehlt) ? _gewaehlt : null);
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        if (_gewaehlt != null)
            ZeigerSetzen(_gewaehlt.Sekunde, bildSofort: true);
        Geaendert?.Invoke();
        return geloescht.Count;
    }

    private void Nachlesen(Kampfmoment angeklickt = null)
    {
        var auswahl = Markierte().ToList();
        // A right-click on a mark outside the marked set counts on its own, not the set.
        if (angeklickt is not null && !auswahl.Contains(angeklickt))
            auswahl = [angeklickt];                 // der Rechtsklick zählt
        if (auswahl.Count == 0 && _gewaehlt is { } g)   // sonst die gewählte Marke
            auswahl = [g];
        if (auswahl.Count == 0)
        {
            Meldung?.Invoke("Erst eine oder mehrere Marken in der Liste markieren (Strg/Umschalt).");
            return;
        }
        NachlesenGewuenscht?.Invoke(auswahl);
    }

    // ------------------------------------------------------------- Strahl

    private double X(double sekunde) => _strahl.ActualWidth * Math.Clamp(sekunde / _dauer, 0, 1);
    // Sekunde(): die Umkehrung — Klicks auf dem Strahl wollen Sekunden
    private double Sekunde(double x) => Math.Clamp(x / Math.Max(1, _strahl.ActualWidth) * _dauer, 0, _dauer);

    /// <summary>
    /// Das Standbild unter dem Zeiger, über ffmpeg in den Arbeitsordner geschrieben.
    /// Ein neuerer Aufruf verdrängt einen älteren.
    /// </summary>
    private async void BildHolen()
    {
        _bildTakt.Stop();
        if (_spieler.Spielt)
            return;         // im Lauf zeigt der Player das Bild
        if (Ffmpeg.Length == 0 || Aufnahme.Length == 0 || !File.Exists(Aufnahme))
            return;
        // Every call gets a higher number. Once the await returns, only the newest call may show
        // its image.
        var nummer = ++_bildNummer;
        var zeit = _zeiger;
        var aufnahme = Aufnahme;
        try
        {
            Directory.CreateDirectory(_arbeitsordner);
            // Four files are used in turn, so the image just shown is not overwritten while a
            // newer one is written.
            var ziel = System.IO.Path.Combine(_arbeitsordner, $"zeiger-{nummer % 4}.jpg");
            var bild = await Filmabtastung.EinzelbildAsync(Ffmpeg, aufnahme, zeit, ziel, CancellationToken.None);
            // The result is discarded if a newer call started, the recording changed, or playback
            // began meanwhile. AbspielenUmschalten raises the number for the same purpose.
            if (nummer != _bildNummer || bild.Length == 0 || aufnahme != Aufnahme || _spieler.Spielt)
                return;     // ein neuerer Zug war schneller, oder inzwischen läuft was
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file right away and releases it, so ffmpeg can overwrite it later.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;   // sonst steht ein altes Bild derselben Datei
            bitmap.UriSource = new Uri(bild);
            bitmap.EndInit();
            _vorschau.Source = bitmap;
            _vorschau.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            // Kein Bild ist kein Fehler: der Strahl bleibt benutzbar, wenn ffmpeg versagt.
        }
    }

    private void StrahlZeichnen()
    {
        _strahl.Children.Clear();
        if (_strahl.ActualWidth < 10)
            return;
        var plan = Plan();
        var gewaehlt = _gewaehlt;

        if (gewaehlt is not null)
        {
            var links = X(gewaehlt.Anfang(plan));
            var rechts = X(gewaehlt.Ende(plan));
            var streifen = new Rectangle { Width = Math.Max(2, rechts - links), Height = _strahl.Height, Fill = Pinsel(gewaehlt), Opacity = 0.28 };
            Canvas.SetLeft(streifen, links);
            _strahl.Children.Add(streifen);
        }

        // Die Rundenanfänge als feine Striche.
        foreach (var r in _runden)
        {
            var strich = new Rectangle { Width = 1, Height = _strahl.Height, Fill = _akzent, Opacity = 0.7 };
            Canvas.SetLeft(strich, X(r.Anfang));
            _strahl.Children.Add(strich);
        }
        foreach (var m in _liste)
        {
            // A round start has no taken flag but is drawn as taken, full height.
            var genommen = m.Genommen || m.Art == Momentart.Rundenbeginn;
            var muster = new Rectangle
            {
                Width = ReferenceEquals(m, _gewaehlt) ? 3 : 2,
                Height = genommen ? _strahl.Height - 12 : 14,
                Fill = Pinsel(m), Opacity = genommen ? (m.VonHand ? 1 : 0.75) : 0.5,
            };
            Canvas.SetLeft(muster, X(m.Sekunde) - muster.Width / 2);
            Canvas.SetTop(muster, genommen ? 6 : _strahl.Height - 20);
            _strahl.Children.Add(muster);
            if (m.VonHand)
            {
                var rautpunkt = new Rectangle { Width = 7, Height = 6, Fill = Pinsel(m), RadiusX = 1, RadiusY = 1, Opacity = genommen ? 1 : 0.5 };
                Canvas.SetLeft(rautpunkt, X(m.Sekunde) - 3.5);
                Canvas.SetTop(rautpunkt, genommen ? 1 : _strahl.Height - 25);
                _strahl.Children.Add(rautpunkt);
            }
        }

        // Reset first: without a recording there is no pointer line, and Mitlaufen then has
        // nothing to move.
        _zeigerstrich = null;
        if (Aufnahme.Length > 0)
        {
            var zeiger = new Rectangle { Width = 2, Height = _strahl.Height, Fill = Brushes.White };
            _zeigerstrich = zeiger;
            Canvas.SetLeft(zeiger, X(_zeiger) - 1);
            _strahl.Children.Add(zeiger);
        }

        // Die Zeitachse darunter: zehn gleich breite Spalten, die letzte zeigt das Ende.
        _zeitachse.Children.Clear();
        _zeitachse.ColumnDefinitions.Clear();
        const int spalten = 10;
        for (var n = 0; n < spalten; n++)
        {
            _zeitachse.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var letzte = n == spalten - 1;
            var beschriftung = new TextBlock
            {
                Text = Aufnahme.Length > 0 ? Kampfmoment.Zeitstempel(letzte ? _dauer : _dauer * n / spalten) : string.Empty,
                FontSize = 10, Foreground = _leise,
                HorizontalAlignment = letzte ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetColumn(beschriftung, n);
            _zeitachse.Children.Add(beschriftung);
        }

        RundenZeichnen();
    }

    // --------------------------------------------------------------- Felder

    private void FelderZeigen()
    {
        var m = _gewaehlt;
        if (m is null)
        {
            _vonFeld.Text = _bisFeld.Text = string.Empty;
            _laengeZeile.Text = Aufnahme.Length == 0 ? string.Empty : "Keine Marke gewählt.";
            return;
        }
        var plan = Plan();
        // Invariant culture with a dot. FeldUebernehmen also accepts a comma when reading back.
        _vonFeld.Text = m.Anfang(plan).ToString("0.0", CultureInfo.InvariantCulture);
        _bisFeld.Text = m.Ende(plan).ToString("0.0", CultureInfo.InvariantCulture);
        _laengeZeile.Text = Sprache.T("{0:0.0} s · {1} bei {2}", m.Dauer(plan), Name(m), m.Zeit)
            + (m.Quelle.Length > 0 ? " · " + (m.Quelle == VonHand ? Sprache.T(VonHand) : m.Quelle) : string.Empty);
    }

    private void StandNachziehen()
    {
        if (Aufnahme.Length == 0)
        {
            _stand.Text = string.Empty;
            _zeigerzeile.Text = string.Empty;
            return;
        }
        var genommen = _liste.Where(m => m.Genommen).ToList();
        _stand.Text = string.Join(" · ",
            _grund.Zaehlung(genommen, _arten)
                .Concat(_doppel.Count == 0 ? Array.Empty<string>() : new[] { Sprache.T(_doppel.Count == 1 ? "⚠ {0} mögliches Doppel" : "⚠ {0} mögliche Doppel", _doppel.Count) })
                .Append(Sprache.T("Zeiger {0}", Kampfmoment.Zeitstempel(_zeiger))));
        _zeigerzeile.Text = Sprache.T("{0} · Zeiger {1} von {2}",
            System.IO.Path.GetFileName(Aufnahme), Kampfmoment.Zeitstempel(_zeiger), Kampfmoment.Zeitstempel(_dauer));
    }

    private void ZeigerSetzen(double sekunde, bool bildSofort = false)
    {
        _zeiger = Math.Clamp(sekunde, 0, _dauer);
        _spieler.Springen(_zeiger);
        StandNachziehen();
        StrahlZeichnen();
        _bildTakt.Stop();
        if (_spieler.Spielt)
            return;      // im Lauf kommt kein Bild aus ffmpeg
        // Stepping with the keys shows the still at once. Clicks on the timeline go through the
        // 140 ms timer, so fast clicks start ffmpeg only once.
        if (bildSofort) BildHolen(); else _bildTakt.Start();
    }

    // ------------------------------------------------- der kleine Spieler

    /// <summary>Die aktuelle Stelle: im Lauf die des Players, sonst der Zeiger.</summary>
    private double Jetzt()
    {
        if (!_spieler.Spielt)
            return _zeiger;
        // Player time can slightly overrun the recording length, so it is clamped as well.
        return Math.Clamp(_spieler.Sekunde, 0, _dauer);
    }

    private void LautstaerkeZeigen()
    {
        _lautsprecher.Text = _spieler.TonHoerbar ? "🔊" : "🔇";
        _lautsprecher.ToolTip = _spieler.TonHoerbar ? $"{Math.Round(_lautstaerkeRegler.Value)} %" : "Stumm — Ton nur bei 1×";
        _lautstaerkeRegler.ToolTip = Sprache.T("Lautstärke {0} % — Ton nur bei 1×", Math.Round(_lautstaerkeRegler.Value));
    }

    private double Tempowert() =>
        _tempoWahl.SelectedItem is ComboBoxItem i && i.Tag is double t ? t : 1;

    private void AbspielenUmschalten()
    {
        if (Aufnahme.Length == 0 || _gesperrt)
            return;
        if (_spieler.Spielt)
        {
            AnhaltenUndStandbild();
            return;
        }
        if (!_spieler.Bereit)
        {
            Meldung?.Invoke(_spieler.Grund.Length > 0
                ? Sprache.T("Player: {0} — Standbild über ffmpeg.", _spieler.Grund)
                : "Der Player öffnet die Aufnahme noch …");
            return;
        }
        // Within half a second of the end, playback starts over from the beginning.
        if (_zeiger >= _dauer - 0.5)
            _zeiger = 0;
        _spieler.Tempo = Tempowert();
        // The player jumps only when it is more than 0.25 s from the pointer, so a small drift
        // causes no reload.
        if (Math.Abs(_spieler.Sekunde - _zeiger) > 0.25)
            _spieler.Springen(_zeiger);
        _spieler.Abspielen();
        if (!_spieler.Spielt)
            return;                 // der Player läuft nicht, das Standbild bleibt
        _bildTakt.Stop();          // laufende Abtastung soll nicht nach dem Start erst fertig werden
        _bildNummer++;             // und ein laufender Holer sein Bild verwerfen
        _vorschau.Visibility = Visibility.Collapsed;
        _vorschau.Source = null;
        _spielKnopf.Content = "❚❚";
        _laufTakt.Start();
    }

    private void AnhaltenUndStandbild() => AnhaltenUndStandbild(standbild: true);

    private void AnhaltenUndStandbild(bool standbild)
    {
        // The state is read before Anhalten, which ends Spielt.
        var lief = _spieler.Spielt;
        _spieler.Anhalten();
        _laufTakt.Stop();
        _spielKnopf.Content = "▶";
        _vorschau.Visibility = Visibility.Visible;
        if (!lief)
            return;             // der Player stand schon: das Bild ist noch da
        // After playback the pointer takes over the player's position, which keeps the position
        // where playback stopped.
        _zeiger = Math.Clamp(_spieler.Sekunde, 0, _dauer);
        StandNachziehen();
        StrahlZeichnen();
        if (standbild) BildHolen();
    }

    /// <summary>Hält die Wiedergabe an und holt das Standbild an der Stelle.</summary>
    public void Anhalten() => AnhaltenUndStandbild();

    /// <summary>Wo der Zeiger steht — im Lauf die Stelle des Players.</summary>
    public double Zeigerstellung => Jetzt();

    private void Mitlaufen()
    {
        if (!_spieler.Spielt)
        {
            // Das Ende erreicht, ohne Klick.
            _laufTakt.Stop();
            return;
        }
        _zeiger = Math.Clamp(_spieler.Sekunde, 0, _dauer);
        // Nur der Strich wandert, der Strahl wird nicht neu aufgebaut.
        if (_zeigerstrich is not null)
            Canvas.SetLeft(_zeigerstrich, X(_zeiger) - 1);
        StandNachziehen();
    }

    /// <summary>Verarbeitet eine Taste — false, wenn der Editor sie nicht nimmt.</summary>
    public bool Taste(Key taste, ModifierKeys mit, IInputElement fokus)
    {
        if (Aufnahme.Length == 0 || _gesperrt)
            return false;
        // Im Textfeld wird getippt, im offenen Aufklapper blättert die Taste die Stufen.
        if (fokus is System.Windows.Controls.Primitives.TextBoxBase || _tempoWahl.IsDropDownOpen)
            return false;
        // Shift multiplies the step by ten: 10 s instead of 1 s.
        var gespace = mit.HasFlag(ModifierKeys.Shift);
        if (taste == Key.Left)
        {
            ZeigerSetzen(Jetzt() - (gespace ? 10 : 1), bildSofort: true);
            return true;
        }
        if (taste == Key.Right)
        {
            ZeigerSetzen(Jetzt() + (gespace ? 10 : 1), bildSofort: true);
            return true;
        }
        // Letter keys work only without modifiers, so shortcuts like Ctrl+K are left to other
        // handlers.
        if (mit != ModifierKeys.None)
            return false;
        switch (taste)
        {
            case Key.Space:
                AbspielenUmschalten();
                return true;
            case Key.K:
            case Key.T:
                var zaEintrag = _grund.Taste(taste == Key.K ? 'K' : 'T');
                if (zaEintrag is { } Z)
                {
                    MarkeSetzen(Z);
                    return true;
                }
                // When the game has no mark for the key, the key is not taken and passes on.
                break;
            case Key.B:
                MarkeSetzen(Momentart.Rundenbeginn);
                return true;
            case Key.E:
                MarkeSetzen(Momentart.Rundenende);
                return true;
            case Key.Delete:
                if (_gewaehlt is { } m)
                    MarkeEntfernen(m);
                // Delete is taken even with no mark selected, so it does not reach other controls.
                return true;
        }
        return false;
    }

    // ----------------------------------------------------------- die Liste

    private Border Zeile(Kampfmoment m)
    {
        var kasten = new CheckBox
        {
            IsChecked = m.Genommen, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        };
        // Der Rundenbeginn wird nicht genommen oder abgewählt — der Platz bleibt.
        if (m.Art == Momentart.Rundenbeginn) kasten.Visibility = Visibility.Hidden;
        kasten.Click += (_, _) =>
        {
            m.Genommen = kasten.IsChecked == true;
            DoppelNachziehen();
            StandNachziehen();
            StrahlZeichnen();
            ShortsZeichnen();
            Geaendert?.Invoke();
        };
        var zeile = new DockPanel();
        DockPanel.SetDock(kasten, Dock.Left);
        zeile.Children.Add(kasten);
        var zeit = new TextBlock
        {
            Text = m.Zeit, Width = 62, FontFamily = new FontFamily("Consolas"),
            Foreground = _text, VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(zeit, Dock.Left);
        zeile.Children.Add(zeit);
        // Feste Breite für das Warnzeichen, damit die Zeilen ausgerichtet bleiben.
        var warnung = new TextBlock
        {
            Width = 18, Foreground = _gelb,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
        };
        // The warning text is filled in later by DoppelNachziehen; this map is rebuilt each time
        // the list is filled.
        _warnzeichen[m] = warnung;
        DockPanel.SetDock(warnung, Dock.Left);
        zeile.Children.Add(warnung);
        var name = new TextBlock
        {
            Text = Name(m), MinWidth = 40, FontWeight = FontWeights.SemiBold,
            Foreground = Pinsel(m), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 90,
        };
        DockPanel.SetDock(name, Dock.Left);
        zeile.Children.Add(name);
        var plan = Plan();
        var bereich = new TextBlock
        {
            // Der gesetzte Ausschnitt, sobald Von oder Bis von Hand gesetzt ist.
            Text = m.Von is not null || m.Bis is not null ? Kampfmoment.Zeitstempel(m.Anfang(plan)) + "–" + Kampfmoment.Zeitstempel(m.Ende(plan)) : string.Empty,
            Width = 84, Foreground = _leise, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Der gesetzte Ausschnitt; leer = Vorgabe aus ⚙ Analyse",
        };
        DockPanel.SetDock(bereich, Dock.Right);
        zeile.Children.Add(bereich);
        zeile.Children.Add(new TextBlock
        {
            Text = m.Quelle.Length > 0 ? m.Quelle : $"{m.Sicherheit} %",
            Foreground = _leise, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = m.Quelle,
        });
        var kasten2 = new Border
        {
            Child = zeile, Padding = new Thickness(6, 7, 6, 7), Tag = m,
            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent,
        };
        // Die Einheit: zusammengelegte Ausschnitte werden als ein Stück markiert,
        // eine getrennte Überschneidung gelb.
        if (_stuecke.TryGetValue(m, out var stueck) && (stueck.Zusammengelegt || stueck.GetrenntVorher || stueck.GetrenntNachher))
        {
            kasten2.BorderBrush = stueck.Zusammengelegt ? _akzent : _gelb;
            if (stueck.Zusammengelegt)
            {
                var erste = ReferenceEquals(stueck.Momente[0], m);
                var letzte = ReferenceEquals(stueck.Momente[^1], m);
                // Together the rows of a merged unit form one frame: only the first has a top edge
                // and the last a bottom edge.
                kasten2.BorderThickness = new Thickness(1, erste ? 1 : 0, 1, letzte ? 1 : 0);
                kasten2.CornerRadius = new CornerRadius(erste ? 6 : 0, erste ? 6 : 0, letzte ? 6 : 0, letzte ? 6 : 0);
                kasten2.Margin = new Thickness(0, erste ? 3 : 0, 0, letzte ? 3 : 0);
            }
            else
            {
                kasten2.CornerRadius = new CornerRadius(6);
                kasten2.Margin = new Thickness(0, 3, 0, 3);
            }
            kasten2.ToolTip = stueck.Zusammengelegt
                ? Sprache.T("Überschneidet sich — zusammengelegt zu einem Stück ({0:0} s). Rechtsklick: trennen", stueck.Dauer)
                : Sprache.T("Überschneidet sich — getrennt geschnitten ({0:0} s). Rechtsklick: zusammenlegen", stueck.Dauer);
        }
        var menue = new ContextMenu();
        kasten2.ContextMenu = menue;
        kasten2.ContextMenuOpening += (_, e) =>
        {
            menue.Items.Clear();
            if (_stuecke.TryGetValue(m, out var einheit))
            {
                if (einheit.Zusammengelegt || einheit.GetrenntVorher || einheit.GetrenntNachher)
                {
                    var trennen = new MenuItem { Header = einheit.Zusammengelegt ? (Sprache.IstEnglisch ? "Split" : "Trennen") : "Zusammenlegen" };
                    trennen.Click += (_, _) =>
                    {
                        if (einheit.Zusammengelegt)
                            UeberschneidungSetzen(einheit.Momente.Skip(1), getrennt: true);
                        else
                        {
                            // Ohne getrennten Vorgänger: die folgende Einheit heranziehen.
                            var davor = _stuecke.Values.Where(x => x.GetrenntVorher && x.Anfang >= einheit.Ende - 0.001)
                                .Take(1).SelectMany(x => x.Momente);
                            UeberschneidungSetzen(einheit.GetrenntVorher ? new[] { m } : davor, getrennt: false);
                        }
                    };
                    menue.Items.Add(trennen);
                }
            }
            var markiert = Markierte();
            var nachlesen = new MenuItem
            {
                Header = markiert.Count > 1 && markiert.Contains(m) ? Sprache.T("Genau nachlesen ({0} Marken)", markiert.Count) : "Genau nachlesen",
            };
            nachlesen.Click += (_, _) => Nachlesen(m);
            menue.Items.Add(nachlesen);
            if (_doppel.ContainsKey(m))
            {
                var entferne = new MenuItem { Header = "Doppel entfernen" };
                entferne.Click += (_, _) => MarkeEntfernen(m);
                var keinDoppel = new MenuItem { Header = "Kein Doppel" };
                keinDoppel.Click += (_, _) =>
                {
                    m.KeinDoppel = true;
                    DoppelNachziehen();
                    StandNachziehen();
                    ShortsZeichnen();
                    Geaendert?.Invoke();
                };
                menue.Items.Add(entferne);
                menue.Items.Add(keinDoppel);
            }
            if (menue.Items.Count == 0)
                e.Handled = true;       // ein leeres Menü öffnet sich nicht
        };
        return kasten2;
    }

    /// <summary>Marke entfernen und die nächstgelegene wählen — gemeinsam für Tastatur, Liste und Menü.</summary>
    private void MarkeEntfernen(Kampfmoment g)
    {
        _liste.Remove(g);
        if (ReferenceEquals(_gewaehlt, g))
            _gewaehlt = _liste.OrderBy(m => Math.Abs(m.Sekunde - g.Sekunde)).FirstOrDefault();
        // Only hand-set round boundaries change the merged rounds; read marks are not part of the
        // merge.
        if (g.Rundengrenze && g.VonHand)
            RundenNeu();
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    /// <summary>Mögliche Doppelzählungen neu bestimmen und an den Zeilen anzeigen.</summary>
    private void DoppelNachziehen()
    {
        _doppel = Doppelpruefung.Verdacht(_liste);
        foreach (var (m, zeichen) in _warnzeichen)
        {
            if (_doppel.TryGetValue(m, out var wegen))
            {
                zeichen.Text = "⚠";
                zeichen.ToolTip = Sprache.T("Möglicherweise doppelt gelesen — wie {0} {1}. Rechtsklick: «Doppel entfernen» oder «Kein Doppel»",
                    wegen.Zeit, wegen.Quelle);
            }
            else
            {
                zeichen.Text = string.Empty;
                zeichen.ToolTip = null;
            }
        }
    }

    private void ListeFuellen()
    {
        _listbox.Items.Clear();
        _liste = _liste.OrderBy(m => m.Sekunde).ToList();
        // The units are built only from moments in the video. Row borders and the context menu
        // look up each moment's unit here.
        _stuecke = Schnittplan.Einheiten(_liste.Where(m => m.ImVideo), Plan())
            .SelectMany(e => e.Momente.Select(m => (Moment: m, Einheit: e))).ToDictionary(x => x.Moment, x => x.Einheit);
        _warnzeichen.Clear();
        var rundenVorne = new Queue<Runde>(_runden);
        foreach (var m in _liste)
        {
            // A separator comes before the first moment at or after the round's start; rounds
            // after the last moment follow at the end.
            while (rundenVorne.Count > 0 && rundenVorne.Peek().Anfang <= m.Sekunde)
                _listbox.Items.Add(Trennzeile(rundenVorne.Dequeue()));
            _listbox.Items.Add(Zeile(m));
        }
        while (rundenVorne.Count > 0)
            _listbox.Items.Add(Trennzeile(rundenVorne.Dequeue()));
        DoppelNachziehen();
        if (_gewaehlt is not null)
            ListeWaehlen(_gewaehlt);
    }

    /// <summary>Übernimmt Von und Bis aus den Feldern; bei falschem Zahlfeld bleibt der alte Wert.</summary>
    private void FeldUebernehmen()
    {
        var m = _gewaehlt;
        if (m is null) return;
        var vorher = (m.Von, m.Bis);
        var plan = Plan();
        var anfang = m.Anfang(plan).ToString("0.0", CultureInfo.InvariantCulture);
        var ende = m.Ende(plan).ToString("0.0", CultureInfo.InvariantCulture);
        // A comma is read as a decimal point, so "12,5" and "12.5" give the same value.
        if (_vonFeld.Text != anfang
            && double.TryParse(_vonFeld.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var von))
            m.Von = Math.Clamp(von, 0, _dauer);
        if (_bisFeld.Text != ende
            && double.TryParse(_bisFeld.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var bis))
            m.Bis = Math.Clamp(bis, 0, _dauer);
        FelderZeigen();
        StrahlZeichnen();
        // The list and shorts are redrawn only if Von or Bis really changed, since leaving a field
        // also lands here.
        if ((vorher.Von, vorher.Bis) != (m.Von, m.Bis)) { ListeFuellen(); ShortsZeichnen(); Geaendert?.Invoke(); }
    }

    private void MarkeSetzen(Momentart art, string ereignis = "")
    {
        if (Aufnahme.Length == 0 || _gesperrt)
            return;
        // Marks are rounded to a tenth of a second.
        var sekunde = Math.Round(Jetzt(), 1);
        var m = new Kampfmoment { Sekunde = sekunde, Art = art, Sicherheit = 100, Quelle = VonHand, Ereignis = ereignis };
        if (art == Momentart.Rundenende)
        {
            // 3 s davor, 6 s danach.
            m.Von = Math.Max(0, sekunde - 3);
            m.Bis = Math.Min(_dauer, sekunde + 6);
        }
        _liste.Add(m);
        _gewaehlt = m;
        if (m.Rundengrenze)
        {
            // Setting a round boundary stops playback, so the still image under the mark can be
            // taken.
            AnhaltenUndStandbild(standbild: false);
            ZeigerSetzen(sekunde, bildSofort: true);
            RundenNeu();
        }
        else
            ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        Geaendert?.Invoke();
        if (m.Rundengrenze)
            RundenmarkeGesetzt?.Invoke(m);
    }

    // ------------------------------------------------------------ Ereignisse

    private void BildTaktTick(object sender, EventArgs e)
    {
        BildHolen();
    }

    private void LaufTaktTick(object sender, EventArgs e)
    {
        Mitlaufen();
    }

    private void SpielerBereit()
    {
        if (!_gesperrt)
            _spielKnopf.IsEnabled = Aufnahme.Length > 0;
        _spieler.Springen(_zeiger);
    }

    private void SpielerFehler(string grund)
    {
        AnhaltenUndStandbild();
        _spielKnopf.IsEnabled = false;
        if (Aufnahme.Length > 0)
            Meldung?.Invoke(Sprache.T("Player: {0} — Standbild über ffmpeg.", grund));
    }

    private void SpielerAmEnde()
    {
        _laufTakt.Stop();
        _spielKnopf.Content = "▶";
        _vorschau.Visibility = Visibility.Visible;
        ZeigerSetzen(_dauer, bildSofort: true);
    }

    private void VorschauKlick(object sender, MouseButtonEventArgs e)
    {
        Ansicht.Focus();
        if (Aufnahme.Length > 0 && !_gesperrt)
            AbspielenUmschalten();
        e.Handled = true;
    }

    private void StrahlKlick(object sender, MouseButtonEventArgs e)
    {
        if (Aufnahme.Length == 0)
            return;
        Ansicht.Focus();
        var x = e.GetPosition(_strahl).X;
        var sekunde = Sekunde(x);
        var nah = _liste.Where(m => Math.Abs(X(m.Sekunde) - x) <= 6)
            .OrderBy(m => Math.Abs(m.Sekunde - sekunde)).FirstOrDefault();
        if (nah != null && !ReferenceEquals(nah, _gewaehlt))
        {
            _gewaehlt = nah;
            ListeWaehlen(nah);
            FelderZeigen();
        }
        ZeigerSetzen(nah?.Sekunde ?? sekunde);
    }

    private void StrahlGroesseGeaendert(object sender, SizeChangedEventArgs e)
    {
        StrahlZeichnen();
    }

    private void ListeAuswahlGeaendert(object sender, SelectionChangedEventArgs e)
    {
        if (_listbox.SelectedItem is Border { Tag: Kampfmoment m })
        {
            _gewaehlt = m;
            FelderZeigen();
            if (!_waehltSelbst)
                ZeigerSetzen(m.Sekunde);
        }
    }

    private void SpielKnopfKlick(object sender, RoutedEventArgs e)
    {
        AbspielenUmschalten();
    }

    private void TempoGeaendert(object sender, SelectionChangedEventArgs e)
    {
        _spieler.Tempo = Tempowert();
        LautstaerkeZeigen();
    }

    private void LautstaerkeGeaendert(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        GemerkteLautstaerke = _lautstaerkeRegler.Value;
        _spieler.Lautstaerke = _lautstaerkeRegler.Value / 100;
        LautstaerkeZeigen();
    }

    private void LautstaerkeSichtbarGeaendert(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_lautstaerkeRegler.IsVisible)
            _lautstaerkeRegler.Value = GemerkteLautstaerke;
    }

    private void EineZurueck(object sender, RoutedEventArgs e)
    {
        ZeigerSetzen(_zeiger - 1, bildSofort: true);
    }

    private void EineVor(object sender, RoutedEventArgs e)
    {
        ZeigerSetzen(_zeiger + 1, bildSofort: true);
    }

    private void ZehnZurueck(object sender, RoutedEventArgs e)
    {
        ZeigerSetzen(_zeiger - 10, bildSofort: true);
    }

    private void ZehnVor(object sender, RoutedEventArgs e)
    {
        ZeigerSetzen(_zeiger + 10, bildSofort: true);
    }

    /// <summary>Der Anfang des Ausschnitts an den Zeiger; zu kurz wird eine Sekunde daraus.</summary>
    private void AnfangAmZeiger(object sender, RoutedEventArgs e)
    {
        var m = _gewaehlt;
        if (m is null)
            return;
        var plan = Plan();
        m.Von = Math.Round(_zeiger, 1);
        // If the end is within half a second after the start or before it, the clip becomes one
        // second long from the start.
        if (m.Ende(plan) <= m.Von + 0.5)
            m.Bis = m.Von + 1;
        FelderZeigen();
        StrahlZeichnen();
        Geaendert?.Invoke();
    }

    /// <summary>Das Ende des Ausschnitts an den Zeiger; zu kurz wird eine Sekunde daraus.</summary>
    private void EndeAmZeiger(object sender, RoutedEventArgs e)
    {
        var m = _gewaehlt;
        if (m is null)
            return;
        var plan = Plan();
        m.Bis = Math.Round(_zeiger, 1);
        // If the end is within half a second of the start or before it, the start moves one second
        // before the end, but not below zero.
        if (m.Bis <= m.Anfang(plan) + 0.5)
            m.Von = Math.Max(0, m.Bis.Value - 1);
        FelderZeigen();
        StrahlZeichnen();
        Geaendert?.Invoke();
    }

    private void VonFeldVerlassen(object sender, RoutedEventArgs e)
    {
        FeldUebernehmen();
    }

    private void BisFeldVerlassen(object sender, RoutedEventArgs e)
    {
        FeldUebernehmen();
    }

    private void NachlesenKlick(object sender, RoutedEventArgs e)
    {
        Nachlesen(null);
    }

    private void EntfernenKlick(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is { } m)
            MarkeEntfernen(m);
    }

    private void BauenKlick(object sender, RoutedEventArgs e)
    {
        // A value typed into Von or Bis counts even if the field still has focus.
        FeldUebernehmen();
        if (_hochHaken.IsChecked == true)
        {
            var zuLang = ZuLangeShorts();
            if (zuLang != null && zuLang.Count > 0)
            {
                Meldung?.Invoke(Sprache.T("Zu lang: {0} — Marke herausziehen oder den Haken wegnehmen.",
                    string.Join(", ", zuLang.Select(n => Sprache.T("Short {0}", n)))));
                return;
            }
        }
        if (Wahl() is null)
        {
            Meldung?.Invoke(Aufnahme.Length == 0 ? "Erst eine Aufnahme aus der Liste wählen."
                : _liste.Any(m => m.Genommen) ? "Nichts zu bauen — Zusammenstellung, Format oder ein Short anhaken."
                : "Es ist keine einzige Marke angehakt.");
            return;
        }
        BauenGewuenscht?.Invoke();
    }

    private void ZeitstrahlKnopfKlick(object sender, RoutedEventArgs e)
    {
        AnsichtZeigen();
    }

    private void ShortsKnopfKlick(object sender, RoutedEventArgs e)
    {
        AnsichtZeigen();
    }

    private void TasteGedrueckt(object sender, KeyEventArgs e)
    {
        if (!e.Handled && Taste(e.Key, Keyboard.Modifiers, Keyboard.FocusedElement))
            e.Handled = true;
    }

    private void AnsichtGeladen(object sender, RoutedEventArgs e)
    {
        StrahlZeichnen();
    }

    private void MarkenbereichSichtbarGeaendert(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When the marker area is hidden, for example on switching to Shorts, playback stops.
        if (!_markenbereich.IsVisible)
            AnhaltenUndStandbild();
    }
}
