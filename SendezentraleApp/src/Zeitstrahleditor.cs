/*
 * Keeps the editor's moment list and merges it with detected rounds into the rounds shown as a bar
 * above the timeline. RundenSetzen stores detected rounds, and RundenNeu rebuilds `_runden` from
 * `_liste` and `_erkannt`. RundenNeu then carries exclusions over by start time, refreshes the
 * automatic round-end marks and redraws the list, the timeline and the shorts. `_rundenAus` holds
 * the numbers of rounds left out of building; a click on a bar toggles that state. RundenAuftraege
 * and ShortAuftrag turn the current state into build orders, and JeRundeVerteilen splits the
 * shorts along the rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sendezentrale.Highlights;

namespace Sendezentrale.App;

/// <summary>
/// Der Zeitstrahl mit Liste und der Arbeitsbereich darunter. Erkannte und von Hand gesetzte Runden liegen als
/// Leiste über dem Strahl; ein Klick auf eine Runde nimmt sie aus dem Bau heraus oder wieder hinein.
/// </summary>
public sealed partial class Zeitstrahleditor
{
    private readonly FrameworkElement _besitzer;
    private readonly Func<Highlightplan> _plan;
    private readonly string _arbeitsordner;
    private readonly Brush _leise;
    private readonly Brush _text;
    private readonly Brush _kachel;
    private readonly Brush _akzent;
    private readonly Brush _rot;
    private readonly Brush _gelb;
    /// <summary>
    /// Kept sorted by Sekunde after each pass through RundenendenSetzen, which replaces the list
    /// object with a freshly sorted one.
    /// </summary>
    private List<Kampfmoment> _liste;
    private Kampfmoment? _gewaehlt;
    private double _zeiger;
    private double _dauer;
    private readonly Image _vorschau;
    private readonly TextBlock _zeigerzeile;
    private readonly DispatcherTimer _bildTakt;
    private int _bildNummer;
    private readonly Filmspieler _spieler;
    private readonly Button _spielKnopf;
    private readonly ComboBox _tempoWahl;
    private readonly DispatcherTimer _laufTakt;
    private Rectangle? _zeigerstrich;
    private bool _gesperrt;
    private readonly Brush _gruen;
    /// <summary>
    /// Holds only rounds not flagged VonHand, sorted by Anfang, as filtered in RundenSetzen.
    /// </summary>
    private List<Runde> _erkannt;
    private readonly Canvas _strahl;
    private readonly Grid _zeitachse;
    private readonly ListBox _listbox;
    private readonly TextBlock _stand;
    private readonly TextBox _vonFeld;
    private readonly TextBox _bisFeld;
    private readonly TextBlock _laengeZeile;
    private readonly Dictionary<Videowunsch, CheckBox> _wunschhaken;
    private readonly CheckBox _einzelnHaken;
    private readonly StackPanel _videowahl;
    private readonly WrapPanel _wahlInhalt;
    private readonly WrapPanel _wahlFormat;
    private readonly StackPanel _wahlQuer;
    private readonly StackPanel _wahlShort;
    private readonly StackPanel _wahlRunde;
    private readonly StackPanel _wahlLaenge;
    private readonly WrapPanel _markenknoepfe;
    private readonly Dictionary<string, Brush> _pinsel;
    private IReadOnlyList<Ereignisart> _arten;
    private Grundmarken _grund;
    private readonly CheckBox _querHaken;
    private readonly CheckBox _hochHaken;
    private readonly CheckBox _querZaehlerHaken;
    private readonly CheckBox _hochZaehlerHaken;
    private readonly Button _bauen;
    private readonly List<Control> _bedienteile;
    private readonly TextBox _vorFeld;
    private readonly TextBox _nachFeld;
    private readonly TextBox _shortFeld;
    private readonly WrapPanel _shortSpalten;
    private readonly TextBlock _shortKopf;
    private int _sammelZahl;
    private readonly TextBlock _shortBilanz;
    private readonly TextBlock _shortWarnung;
    private readonly Border _shortBereich;
    private readonly HashSet<int> _shortsAus;
    /// <summary>
    /// The number of shorts that ShortAuftrag asks Shortaufteilung.Gruppen to form;
    /// JeRundeVerteilen overwrites it with the count it produced.
    /// </summary>
    private int _shortAnzahl;
    private Verteilart _verteilart;
    private bool _fuellt;
    private Kampfmoment? _ziehMarke;
    private Point _ziehStart;
    private readonly Brush _erhaben;
    private readonly DockPanel _markenbereich;
    private Dictionary<Kampfmoment, Einheit> _stuecke;
    private Dictionary<Kampfmoment, Kampfmoment> _doppel;
    private readonly Dictionary<Kampfmoment, TextBlock> _warnzeichen;
    private readonly RadioButton _zeitstrahlKnopf;
    private readonly RadioButton _shortsKnopf;
    private List<Runde> _runden;
    /// <summary>
    /// Round numbers are reassigned on every merge, so RundenNeu re-derives this set from start
    /// times rather than keeping the numbers.
    /// </summary>
    private readonly HashSet<int> _rundenAus;
    private readonly Canvas _rundenleiste;
    private readonly CheckBox _jeRundeHaken;
    private readonly CheckBox _ganzHaken;
    private readonly CheckBox _rundenendeHaken;
    private Button _jeRundeKnopf;
    private Button _jeRundeGleichKnopf;
    /// <summary>
    /// True only while ListeWaehlen sets the selection itself; the finally block resets it even if
    /// setting SelectedItem throws.
    /// </summary>
    private bool _waehltSelbst;
    private bool _verteilungGesehen;

    public const string VonHand = "von Hand";

    private readonly Slider _lautstaerkeRegler;
    private readonly TextBlock _lautsprecher;

    public event Action<Kampfmoment>? RundenmarkeGesetzt;

    public bool Rennmodus { get; set; }

    public Grundmarken Grund => _grund;

    /// <summary>Ob Quer- und Hochformat einen Zähler bekommen.</summary>
    public (bool, bool) Zaehler
    {
        // An indeterminate checkbox (IsChecked null) counts as false.
        get => (_querZaehlerHaken.IsChecked ?? false, _hochZaehlerHaken.IsChecked ?? false);
        set
        {
            _querZaehlerHaken.IsChecked = value.Item1;
            _hochZaehlerHaken.IsChecked = value.Item2;
        }
    }

    public event Action? ZaehlerGeaendert;

    public int ShortVorgabe { get; set; }

    public event Action<string>? Meldung;

    public FrameworkElement Ansicht { get; }

    /// <summary>Die Aufnahme zu diesem Film.</summary>
    public string? Aufnahme { get; private set; }

    public double Dauer => _dauer;

    public IReadOnlyList<Kampfmoment> Momente => _liste;

    public string? Ffmpeg { get; set; }

    public event Action? Geaendert;

    public event Action? BauenGewuenscht;

    public event Action<Bauauftrag>? TexteGewuenscht;

    /// <summary>Der Bauauftrag für einen einzelnen Short (ab 1 gezählt); leer, wenn es ihn nicht gibt.</summary>
    public Bauauftrag? ShortAuftrag(int nummer)
    {
        // The groups are recomputed from the current plan on every call, so the order reflects the
        // moments as they are now.
        var plan = Plan();
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(plan), _shortAnzahl);
        // Example: with groups of sizes 2, 0 and 1, numbers 0, 2 and 4 all return null. Number 3
        // builds a short labelled with a total of 2, because only non-empty groups are counted.
        if (nummer < 1 || nummer > gruppen.Count || gruppen[nummer - 1].Count == 0)
        {
            return null;
        }

        var gruppe = gruppen[nummer - 1];
        return new Bauauftrag(
            Videowunsch.Short(nummer, gruppen.Count(g => g.Count > 0)),
            true,
            gruppe.SelectMany(e => e.Momente).ToList(),
            gruppe,
            null);
    }

    public IReadOnlyList<Runde> Runden => _runden;

    public IReadOnlyList<Runde> ErkannteRunden => _erkannt;

    /// <summary>Übernimmt die erkannten Runden; von Hand gesetzte bleiben außen vor.</summary>
    public void RundenSetzen(IEnumerable<Runde> runden)
    {
        // Clearing `_rundenAus` before RundenNeu leaves it nothing to carry over, so every round
        // starts out selected after new detection.
        _erkannt = runden.Where(r => !r.VonHand).OrderBy(r => r.Anfang).ToList();
        _rundenAus.Clear();
        RundenNeu();
    }

    public void RundenNeuBerechnen()
    {
        // Unlike RundenSetzen, this also refreshes the input fields and raises Geaendert.
        RundenNeu();
        FelderZeigen();
        Geaendert?.Invoke();
    }

    /// <summary>Führt Marken und erkannte Runden zusammen. Abgewählte Runden bleiben abgewählt, wenn ihr
    /// Anfang auf eine halbe Sekunde gleich bleibt.</summary>
    private void RundenNeu()
    {
        // The start times are captured before `_runden` is replaced, because the new merge may
        // number the rounds differently. Example: round 3 is excluded and starts at 600.2 s; after
        // the merge it is round 4 starting at 600.0 s; the gap of 0.2 s is below 0.5, so round 4
        // is excluded. A start that moved by 0.5 s or more becomes selected again.
        var ausAnfang = _runden.Where(r => _rundenAus.Contains(r.Nummer)).Select(r => r.Anfang).ToList();
        _runden = Rundenmarken.Zusammenfuehren(_liste, _erkannt, _dauer);
        _rundenAus.Clear();
        foreach (var runde in _runden.Where(r => ausAnfang.Any(a => Math.Abs(a - r.Anfang) < 0.5)))
        {
            _rundenAus.Add(runde.Nummer);
        }

        // The order matters: round ends need the new `_runden`, and the selection check must run
        // after RundenendenSetzen may have dropped a detected round-end mark.
        RundenSichtbar();
        RundenendenSetzen();
        // The selected mark may have been a detected round end that was just removed, so the
        // selection is cleared before the list is refilled.
        if (_gewaehlt is not null && !_liste.Contains(_gewaehlt))
        {
            _gewaehlt = null;
        }

        ListeFuellen();
        StrahlZeichnen();
        ShortsZeichnen();
    }

    /// <summary>Setzt die selbst erkannten Rundenenden neu. Liegt schon ein Rundenende von Hand höchstens
    /// sechs Sekunden daneben, entfällt das erkannte; ein schon vorhandenes an gleicher Stelle wird
    /// weiterverwendet.</summary>
    private void RundenendenSetzen()
    {
        // The old detected ends are kept aside so that a mark at the same spot can be reused
        // rather than replaced.
        var bisherige = _liste.Where(m => m.Art == Momentart.Rundenende && !m.VonHand).ToList();
        _liste.RemoveAll(m => m.Art == Momentart.Rundenende && !m.VonHand);
        // When the box is unchecked, every detected round end is removed and none is added back.
        if (_rundenendeHaken.IsChecked ?? false)
        {
            foreach (var runde in _runden.Where(r => !r.VonHand))
            {
                var marke = runde.Endmarke();
                // Example: a detected end at 1200 s is skipped if a hand-set end lies at 1205.5 s
                // (within the inclusive 6 s), but added if the hand-set end lies at 1206.5 s.
                if (marke is null || _liste.Any(h => h.Art == Momentart.Rundenende && h.VonHand
                        && Math.Abs(h.Sekunde - marke.Sekunde) <= 6))
                {
                    continue;
                }

                // Reusing the existing object keeps its identity, which matters where a mark
                // serves as selection or as a dictionary key; only its Quelle is refreshed.
                var vorhanden = bisherige.FirstOrDefault(a => Math.Abs(a.Sekunde - marke.Sekunde) < 0.5);
                if (vorhanden is null)
                {
                    _liste.Add(marke);
                }
                else
                {
                    // The old mark is taken out of the pool so that it cannot be matched to a
                    // second round.
                    bisherige.Remove(vorhanden);
                    vorhanden.Quelle = marke.Quelle;
                    _liste.Add(vorhanden);
                }
            }
        }

        // New marks were appended at the end, so the list is re-sorted into a new list.
        _liste = _liste.OrderBy(m => m.Sekunde).ToList();
    }

    private void RundenSichtbar()
    {
        var sichtbar = _runden.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _rundenleiste.Visibility = sichtbar;
        _jeRundeHaken.Visibility = sichtbar;
        _ganzHaken.Visibility = sichtbar;
        // Only detected rounds produce automatic round ends, so this box depends on `_erkannt`
        // rather than on the merged rounds.
        _rundenendeHaken.Visibility = _erkannt.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _jeRundeKnopf.Visibility = sichtbar;
        _jeRundeGleichKnopf.Visibility = sichtbar;
    }

    /// <summary>Verteilt die Shorts nach Runden, auf Wunsch gleichmäßig.</summary>
    private void JeRundeVerteilen(bool gleichmaessig)
    {
        _verteilart = gleichmaessig ? Verteilart.JeRundeGleich : Verteilart.JeRunde;
        // Each returned entry is one short made of units; Zuteilen receives each short flattened
        // to its moments.
        var shorts = Shortaufteilung.JeRunde(ShortEinheiten(Plan()), _runden, Hoechstens, gleichmaessig);
        Shortaufteilung.Zuteilen(shorts
            .Select<List<Einheit>, IReadOnlyList<Kampfmoment>>(t => t.SelectMany(e => e.Momente).ToList())
            .ToList());
        // The short count and numbering change here, so exclusions by short number are reset.
        _shortAnzahl = shorts.Count;
        _shortsAus.Clear();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    private List<Runde> GewaehlteRunden() => _runden.Where(r => !_rundenAus.Contains(r.Nummer)).ToList();

    /// <summary>
    /// If rounds overlap, the first one in list order wins; a second outside every round yields
    /// null.
    /// </summary>
    private Runde? RundeVon(double sekunde) => _runden.FirstOrDefault(r => r.Enthaelt(sekunde));

    /// <summary>Zeichnet die Rundenleiste über dem Strahl. Abgewählte Runden sind blass, Runden von Hand
    /// grün umrandet.</summary>
    private void RundenZeichnen()
    {
        _rundenleiste.Children.Clear();
        // Until layout has given the timeline at least 10 px of width there is nothing sensible to
        // draw, so the bar stays empty.
        if (_runden.Count == 0 || _strahl.ActualWidth < 10)
        {
            return;
        }

        _rundenleiste.Width = _strahl.ActualWidth;
        for (var i = 0; i < _runden.Count; i++)
        {
            var runde = _runden[i];
            var aus = _rundenAus.Contains(runde.Nummer);
            var links = X(runde.Anfang);
            // A minimum of 4 px keeps very short rounds visible and clickable.
            var breite = Math.Max(4, X(runde.Ende) - links);
            var balken = new Border
            {
                Width = breite,
                Height = _rundenleiste.Height,
                CornerRadius = new CornerRadius(4),
                Background = _akzent,
                Opacity = aus ? 0.12 : i % 2 == 0 ? 0.45 : 0.3,
                BorderBrush = runde.VonHand ? _gruen : _akzent,
                BorderThickness = new Thickness(runde.VonHand ? 2 : 1),
                ToolTip = Sprachen.Sprache.T(
                    runde.VonHand
                        ? "{0} · von Hand · {1}–{2} ({3:0} min) · Klick: {4}"
                        : "{0} · {1}–{2} ({3:0} min) · Klick: {4}",
                    runde.Anzeigetitel,
                    Kampfmoment.Zeitstempel(runde.Anfang),
                    Kampfmoment.Zeitstempel(runde.Ende),
                    runde.Dauer / 60.0,
                    Sprachen.Sprache.T(aus ? "wieder bauen" : "nicht bauen")),
            };
            // The number is copied into a local so that the click handler toggles this round's
            // number.
            var nummer = runde.Nummer;
            balken.MouseLeftButtonDown += (_, e) =>
            {
                // HashSet.Remove returns false when the number was absent, so a single click
                // toggles between excluded and included.
                if (!_rundenAus.Remove(nummer))
                {
                    _rundenAus.Add(nummer);
                }

                // The whole bar is redrawn so that opacity and the tooltip's click hint match the
                // new state. Handled keeps parent elements from also processing the click.
                RundenZeichnen();
                BauenBeschriften();
                e.Handled = true;
            };
            Canvas.SetLeft(balken, links);
            _rundenleiste.Children.Add(balken);

            var titel = new TextBlock
            {
                Text = $"{runde.Nummer} · "
                    + (runde.Karte.Length > 0 ? runde.Karte + " · " : string.Empty)
                    + (runde.Ausgang.Length > 0 ? runde.Ausgang : Sprachen.Sprache.T("offen")),
                Foreground = aus ? _leise : _text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
                MaxWidth = Math.Max(0, breite - 8),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(titel, links + 5);
            Canvas.SetTop(titel, 4);
            _rundenleiste.Children.Add(titel);
        }
    }

    /// <summary>Die Trennzeile einer Runde in der Liste; sie lässt sich nicht auswählen.</summary>
    private ListBoxItem Trennzeile(Runde r)
    {
        // Only moments marked Genommen are counted for the K and T figures.
        var (anzahlK, anzahlT) = r.Zaehlen(_liste.Where(m => m.Genommen));
        var zeile = new DockPanel { Margin = new Thickness(2, 8, 2, 2) };
        var zeitraum = new TextBlock
        {
            Text = Sprachen.Sprache.T("{0}–{1} · {2} K / {3} T",
                Kampfmoment.Zeitstempel(r.Anfang), Kampfmoment.Zeitstempel(r.Ende), anzahlK, anzahlT),
            Foreground = _leise,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(zeitraum, Dock.Right);
        zeile.Children.Add(zeitraum);
        zeile.Children.Add(new TextBlock
        {
            Text = r.Anzeigetitel,
            Foreground = r.VonHand ? _gruen : _akzent,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = r.VonHand ? "Runde von Hand — Rundenbeginn / Rundenende gesetzt" : "Erkannte Runde",
        });
        var rahmen = new Border
        {
            Child = zeile,
            BorderBrush = r.VonHand ? _gruen : _akzent,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(4, 4, 4, 2),
        };
        // Disabling the item keeps the separator from being selected or focused.
        return new ListBoxItem
        {
            Content = rahmen,
            IsEnabled = false,
            Focusable = false,
            IsTabStop = false,
        };
    }

    /// <summary>Wählt den Eintrag einer Marke in der Liste aus, ohne die Auswahl zurückzumelden.</summary>
    private void ListeWaehlen(Kampfmoment? m)
    {
        if (m is null)
        {
            return;
        }

        _waehltSelbst = true;
        try
        {
            // Only Border entries carry a mark in Tag; separator rows are ListBoxItems and are
            // skipped. If no entry matches, the selection becomes null.
            _listbox.SelectedItem = _listbox.Items.OfType<Border>().FirstOrDefault(b => ReferenceEquals(b.Tag, m));
        }
        finally
        {
            _waehltSelbst = false;
        }
    }

    /// <summary>Die Bauaufträge je gewählter Runde: Querformat-Videos je Runde und ganze Runden.</summary>
    private List<Bauauftrag> RundenAuftraege(IReadOnlyList<Videowunsch> gewuenscht, Highlightplan p)
    {
        var auftraege = new List<Bauauftrag>();
        // Without rounds no round-based orders exist, whatever the checkboxes say.
        if (_runden.Count == 0)
        {
            return auftraege;
        }

        foreach (var r in GewaehlteRunden())
        {
            // Per-round videos need both the per-round box and the landscape box. Each uses only
            // the moments inside the round, with every wish retargeted to that round via
            // FuerRunde.
            if ((_jeRundeHaken.IsChecked ?? false) && (_querHaken.IsChecked ?? false))
            {
                auftraege.AddRange(Bauauftrag.Zusammenstellen(
                    _liste.Where(m => r.Enthaelt(m.Sekunde)),
                    gewuenscht.Select(w => w.FuerRunde(r)),
                    true,
                    false,
                    p));
            }

            // A whole-round order carries no moments, only the round's time span from Anfang to
            // Ende.
            if (_ganzHaken.IsChecked ?? false)
            {
                auftraege.Add(new Bauauftrag(
                    Videowunsch.GanzeRunde(r),
                    false,
                    Array.Empty<Kampfmoment>(),
                    null,
                    (r.Anfang, r.Ende)));
            }
        }

        return auftraege;
    }
}
