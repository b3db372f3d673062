using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Sendezentrale.App;

public sealed partial class Zeitstrahleditor
{
    /// <summary>Baut den Kopf der Shortsansicht mit Länge, Verteilknöpfen und Bilanz und hängt
    /// die Haken an ihre Reaktionen.</summary>
    void ShortbereichBauen()
    {
        _shortBilanz.Foreground = _leise;
        _shortKopf.Foreground = _leise;
        _shortWarnung.Foreground = _rot;
        foreach (var feld in new[] { _vorFeld, _nachFeld, _shortFeld })
        {
            // While _fuellt is set, the fields are being filled from code, so their text changes
            // are not treated as a new length.
            feld.TextChanged += (_, _) => { if (!_fuellt) LaengeGeaendert(); };
            _bedienteile.Add(feld);
        }
        var reihe = Knopf("Der Reihe nach", "Füllt Short 1, dann Short 2 … in der Reihenfolge der Aufnahme — so wenige Shorts wie möglich", 12);
        var gleich = Knopf("Gleichmässig", "Gleich viele Shorts wie «Der Reihe nach», aber jedes ungefähr gleich lang", 4);
        var neu = Knopf("+ Short", "Hängt ein leeres Short an — Marken hineinziehen", 4);
        _jeRundeKnopf = Knopf("Je Runde", "Der Reihe nach, aber an jeder Rundengrenze ein neues Short — kein Short über zwei Runden", 4);
        _jeRundeKnopf.Click += (_, _) => JeRundeVerteilen(false);
        _jeRundeGleichKnopf = Knopf("Je Runde gleichmässig", "Je Runde eigene Shorts, darin ungefähr gleich lang — kein Short über zwei Runden", 4);
        _jeRundeGleichKnopf.Click += (_, _) => JeRundeVerteilen(true);
        reihe.Click += (_, _) => Verteilen(false);
        gleich.Click += (_, _) => Verteilen(true);
        neu.Click += (_, _) =>
        {
            _verteilart = Verteilart.VonHand;
            // The new count is the number of groups holding assigned marks plus one, so the
            // appended short starts empty.
            _shortAnzahl = Shortaufteilung.Gruppen(ShortMomente().Where(m => m.ShortNummer > 0), _shortAnzahl).Count + 1;
            ShortsZeichnen();
        };
        _bedienteile.AddRange([reihe, gleich, neu, _jeRundeKnopf, _jeRundeGleichKnopf, _jeRundeHaken, _ganzHaken, _rundenendeHaken]);
        // Kopf fix oben, die Spalten scrollen darunter
        var kopf = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        kopf.Children.Add(_shortKopf);
        kopf.Children.Add(new TextBlock { Text = "Länge", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0) });
        kopf.Children.Add(_shortFeld);
        kopf.Children.Add(new TextBlock { Text = "s", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0) });
        kopf.Children.Add(reihe);
        kopf.Children.Add(gleich);
        kopf.Children.Add(neu);
        kopf.Children.Add(_jeRundeKnopf);
        kopf.Children.Add(_jeRundeGleichKnopf);
        kopf.Children.Add(_shortBilanz);
        kopf.Children.Add(_shortWarnung);
        var rahmen = new DockPanel();
        DockPanel.SetDock(kopf, Dock.Top);
        rahmen.Children.Add(kopf);
        // As the last DockPanel child, the scroller fills the space below the header. Horizontal
        // scrolling is off, so the columns get the panel's width.
        rahmen.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _shortSpalten,
        });
        _shortBereich.Child = rahmen;
        _hochHaken.Click += (_, _) => { AnsichtZeigen(); ShortsZeichnen(); ZusammenstellungenStand(); };
        _querHaken.Click += (_, _) => { BauenBeschriften(); ZusammenstellungenStand(); };
        _einzelnHaken.Click += (_, _) => ShortsZeichnen();
        _querZaehlerHaken.Click += (_, _) => ZaehlerGeaendert?.Invoke();
        _hochZaehlerHaken.Click += (_, _) => ZaehlerGeaendert?.Invoke();
        _jeRundeHaken.Click += (_, _) => BauenBeschriften();
        _ganzHaken.Click += (_, _) => BauenBeschriften();
        _rundenendeHaken.Click += (_, _) =>
        {
            RundenendenSetzen();
            // Setting the round ends can remove the selected mark from the list, so the selection
            // is dropped before the list and fields are redrawn.
            if (_gewaehlt != null && !_liste.Contains(_gewaehlt)) _gewaehlt = null;
            ListeFuellen();
            FelderZeigen();
            StrahlZeichnen();
            ShortsZeichnen();
            Geaendert?.Invoke();
        };
    }

    /// <summary>
    /// The shared GroupName makes these buttons exclusive. FindResource throws if the owner cannot
    /// resolve the style.
    /// </summary>
    static RadioButton Ansichtsknopf(string text, string hinweis, FrameworkElement besitzer) => new()
    {
        Content = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold },
        GroupName = "KdAnsicht",
        Style = (Style)besitzer.FindResource("Schrittknopf"),
        Margin = new Thickness(0, 0, 4, 0),
        MinWidth = 120,
        ToolTip = hinweis,
    };

    /// <summary>Der Prüfstand setzt die Sekunden vor und nach jeder Marke.</summary>
    public void PruefstandVorNach(int vor, int nach)
    {
        _vorFeld.Text = vor.ToString();
        _nachFeld.Text = nach.ToString();
    }

    /// <summary>Der Stand der Shorts, des Bauknopfs und der Ansicht für den Prüfstand.</summary>
    public string PruefstandStand()
    {
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(Plan()), _shortAnzahl);
        // Empty groups are not counted as shorts.
        return $"{gruppen.Count(g => g.Count > 0)} Shorts ({_verteilart}) · " +
            $"«{_bauen.Content}» = «{_bauen.ToolTip}» · Haken «{_hochHaken.Content}» · " +
            $"Ansicht «{(_shortsKnopf.Content as TextBlock)?.Text}» · Bilanz «{_shortBilanz.Text}»";
    }

    /// <summary>Haken Querformat/Short setzen, Beschriftung lesen.</summary>
    public string PruefstandFormate(bool quer, bool hoch)
    {
        _querHaken.IsChecked = quer;
        // Setting IsChecked from code does not raise Click, so the event is raised by hand to run
        // the same handlers a user click would.
        _querHaken.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        _hochHaken.IsChecked = hoch;
        _hochHaken.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        return $"Querformat {quer}, Short {hoch}: Zusammenstellungen " +
            $"{(_wunschhaken.Values.All(k => k.IsEnabled) ? "an" : "grau")} · «{_bauen.Content}» = «{_bauen.ToolTip}»";
    }

    /// <summary>Wählt die Ansicht Shorts oder Zeitstrahl.</summary>
    public void AnsichtWaehlen(bool shorts) =>
        (shorts ? _shortsKnopf : _zeitstrahlKnopf).IsChecked = true;

    /// <summary>Zeigt die Shortsansicht nur, wenn Shorts angehakt sind und sie gewählt ist;
    /// sonst den Markenbereich mit dem Zeitstrahl.</summary>
    void AnsichtZeigen()
    {
        bool shorts = _hochHaken.IsChecked == true;
        _shortsKnopf.Visibility = shorts ? Visibility.Visible : Visibility.Collapsed;
        // With shorts unchecked, the shorts view cannot stay selected. The call switches to the
        // timeline button and returns without changing either area.
        if (!shorts && _shortsKnopf.IsChecked == true)
        {
            _zeitstrahlKnopf.IsChecked = true;
            return;
        }
        bool zeigt = shorts && _shortsKnopf.IsChecked == true;
        _shortBereich.Visibility = zeigt ? Visibility.Visible : Visibility.Collapsed;
        _markenbereich.Visibility = zeigt ? Visibility.Collapsed : Visibility.Visible;
        if (zeigt)
        {
            // Once seen, a split over several shorts no longer stops the build in
            // ShortsVorDemBauenZeigen.
            _verteilungGesehen = true;
            ShortsZeichnen();
        }
        else StrahlZeichnen();
    }

    /// <summary>Der Plan, wie er gerade ist, mit den Sekunden vor und nach jeder Marke aus den Feldern.</summary>
    public Highlightplan Plan()
    {
        var p = _plan();
        // Text that is not a whole number leaves the plan's own value in place.
        if (int.TryParse(_vorFeld.Text.Trim(), out int vor)) p.SekundenVor = vor;
        if (int.TryParse(_nachFeld.Text.Trim(), out int nach)) p.SekundenNach = nach;
        return p.Gebaendigt();
    }

    /// <summary>Die eingestellte Shortlänge.</summary>
    public int Hoechstens =>
        Shortaufteilung.Gebaendigt(int.TryParse(_shortFeld.Text.Trim(), out int s) ? s : ShortVorgabe);

    /// <summary>Eine geänderte Länge zeichnet alles neu. Von Hand verteilte Shorts, die dadurch
    /// zu lang werden, gelten danach als gleichmässig verteilt.</summary>
    void LaengeGeaendert()
    {
        // Only with a recording loaded can shorts be checked for length. A hand-made split that no
        // longer fits is then marked as even.
        if (_verteilart == Verteilart.VonHand && Aufnahme.Length > 0 && ZuLangeShorts().Count > 0)
            _verteilart = Verteilart.Gleichmaessig;
        FelderZeigen();
        StrahlZeichnen();
        ListeFuellen();
        ShortsZeichnen();
    }

    /// <summary>Die genommenen Marken, die eine angehakte Zusammenstellung wählt — in der
    /// Reihenfolge der Aufnahme.</summary>
    List<Highlights.Kampfmoment> ShortMomente()
    {
        var wuensche = _wunschhaken.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
        // A mark is kept if any checked compilation picks it when asked about it alone. With
        // nothing checked, the list is empty.
        return _liste.Where(m => m.Genommen &&
            wuensche.Any(w => w.Auswaehlen([m]).Count > 0))
            .OrderBy(m => m.Sekunde).ToList();
    }

    /// <summary>Die Schnitteinheiten der Shortmarken, ohne die aus den Shorts genommenen.</summary>
    List<Einheit> ShortEinheiten(Highlightplan p) =>
        Schnittplan.Einheiten(ShortMomente().Where(m => m.ShortNummer != -1), p);

    /// <summary>Verteilt die Marken der Reihe nach oder gleichmässig auf Shorts.</summary>
    void Verteilen(bool gleichmaessig)
    {
        _verteilart = gleichmaessig ? Verteilart.Gleichmaessig : Verteilart.DerReiheNach;
        var einheiten = ShortEinheiten(Plan());
        var gruppen = gleichmaessig
            ? Shortaufteilung.Gleichmaessig(einheiten, Hoechstens, 0)
            : Shortaufteilung.DerReiheNach(einheiten, Hoechstens);
        Shortaufteilung.Zuteilen(gruppen
            .Select(t => (IReadOnlyList<Kampfmoment>)t.SelectMany(e => e.Momente).ToList())
            .ToList());
        _shortAnzahl = gruppen.Count;
        // Numbering starts over after a new distribution, so earlier switched-off numbers would
        // point at other shorts.
        _shortsAus.Clear();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }

    static double Laenge(IEnumerable<Einheit> gruppe) => gruppe.Sum(e => e.Dauer);

    /// <summary>Ein Short mit mehr als einer Einheit, das die eingestellte Länge überschreitet.</summary>
    bool ZuLang(List<Einheit> gruppe) => gruppe.Count > 1 && Laenge(gruppe) > Hoechstens + 0.001;

    /// <summary>Zeigt vor dem Bauen die Shortsansicht, wenn Shorts zu lang sind oder die
    /// Verteilung auf mehrere Shorts noch nicht gesehen wurde.</summary>
    bool ShortsVorDemBauenZeigen()
    {
        int anzahl = Shortaufteilung.Gruppen(ShortEinheiten(Plan()), _shortAnzahl).Count(g => g.Count > 0);
        bool verteilt = false;
        // If everything landed in one short and that short is too long, it is first spread evenly
        // and then counted again. The message then reports the new number.
        if (anzahl == 1 && ZuLangeShorts().Count > 0)
        {
            Verteilen(true);
            anzahl = Shortaufteilung.Gruppen(ShortEinheiten(Plan()), _shortAnzahl).Count(g => g.Count > 0);
            verteilt = true;
        }
        var zuLang = ZuLangeShorts();
        // Building goes ahead without stopping only when nothing is too long and either there is
        // at most one short or the distribution was already shown.
        if (zuLang.Count == 0 && (anzahl <= 1 || _verteilungGesehen)) return false;
        AnsichtWaehlen(true);
        _verteilungGesehen = true;
        Meldung?.Invoke(zuLang.Count > 0
            ? Sprache.T("Zu lang: {0} — Marke herausziehen oder den Haken wegnehmen.",
                string.Join(", ", zuLang.Select(n => Sprache.T("Short {0}", n))))
            : verteilt
                ? Sprache.T("Zu lang für ein Short — gleichmässig auf {0} Shorts verteilt. Ziehen oder «Der Reihe nach», dann nochmal «Videos bauen».", anzahl)
                : Sprache.T("{0} Shorts — so verteilt bauen? Ziehen oder «Gleichmässig», dann nochmal «Videos bauen».", anzahl));
        return true;
    }

    /// <summary>Die Nummern der eingeschalteten Shorts, die zu lang sind.</summary>
    List<int> ZuLangeShorts()
    {
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(Plan()), _shortAnzahl);
        // Short numbers start at 1, so short n is gruppen[n - 1].
        return Enumerable.Range(1, gruppen.Count)
            .Where(n => !_shortsAus.Contains(n) && ZuLang(gruppen[n - 1]))
            .ToList();
    }

    /// <summary>Je gefülltes, eingeschaltetes und nicht zu langes Short ein Bauauftrag.</summary>
    IEnumerable<Bauauftrag> ShortAuftraege(Highlightplan p)
    {
        var gruppen = Shortaufteilung.Gruppen(ShortEinheiten(p), _shortAnzahl);
        // Only filled shorts are counted as the total, but n keeps counting empty positions. For
        // example, groups [A, empty, B] give short 1 and short 3, each "of 2".
        int gefuellt = gruppen.Count(g => g.Count > 0);
        for (int n = 1; n <= gruppen.Count; n++)
        {
            var gruppe = gruppen[n - 1];
            // Switched-off and too-long shorts produce no order but keep their number.
            if (gruppe.Count == 0 || _shortsAus.Contains(n) || ZuLang(gruppe)) continue;
            yield return new Bauauftrag(Videowunsch.Short(n, gefuellt), true,
                gruppe.SelectMany(e => e.Momente).ToList(), gruppe, null);
        }
    }

    /// <summary>Beschriftet den Bauknopf mit der Zahl der Videos und zählt im Hinweis auf, welche es sind.</summary>
    void BauenBeschriften()
    {
        // Without a recording there are never any orders, and a null Wahl() also counts as none.
        IReadOnlyList<Bauauftrag> auftraege = Aufnahme.Length != 0
            ? Wahl()?.Auftraege ?? Array.Empty<Bauauftrag>()
            : Array.Empty<Bauauftrag>();
        int anzahl = auftraege.Count;
        _bauen.Content = anzahl switch
        {
            0 => "Videos bauen",
            1 => "1 Video bauen",
            _ => Sprache.T("{0} Videos bauen", anzahl),
        };
        var teile = new List<string>();
        Teil(teile, auftraege.Count(IstGanzeRunde), "1 ganze Runde", "{0} ganze Runden");
        Teil(teile, auftraege.Count(IstQuerformat), "1 Video im Querformat", "{0} Videos im Querformat");
        Teil(teile, auftraege.Count(IstShort), Rennmodus ? "1 Sammel-Short" : "1 Short", Rennmodus ? "{0} Sammel-Shorts" : "{0} Shorts");
        Teil(teile, auftraege.Count(IstEinzelShort), "1 Einzel-Short", "{0} Einzel-Shorts");
        _bauen.ToolTip = teile.Count == 0
            ? Sprache.T("Schneidet aus jeder angehakten Marke ihren Ausschnitt und baut die gewählten Videos — sie erscheinen unten bei den gebauten Videos")
            : string.Join(" + ", teile);
    }

    /// <summary>Hängt die Zahl einer Art Video an die Aufzählung an — keine, eins oder mehrere.</summary>
    static void Teil(List<string> teile, int anzahl, string eins, string mehrere)
    {
        if (anzahl > 0)
            teile.Add(anzahl == 1 ? Sprache.T(eins) : Sprache.T(mehrere, anzahl));
    }

    /// <summary>Eine ganze Runde, geschnitten nach ihrer Zeit.</summary>
    static bool IstGanzeRunde(Bauauftrag a) => a.Ganz is not null;

    /// <summary>Ein Video im Querformat aus den Marken.</summary>
    static bool IstQuerformat(Bauauftrag a) => !a.Hochkant && a.Ganz is null;

    /// <summary>Ein Short aus der Verteilung — es trägt seine Schnitteinheiten.</summary>
    static bool IstShort(Bauauftrag a) => a.Hochkant && a.Stuecke is not null;

    /// <summary>Ein Einzel-Short: eine Marke für sich, ohne Verteilung.</summary>
    static bool IstEinzelShort(Bauauftrag a) => a.Hochkant && a.Stuecke is null && a.Ganz is null;

    /// <summary>Die Marken im Video, ohne die Rundenmarken.</summary>
    int EinzelZahl() =>
        _liste.Count(m => m.ImVideo && m.Art is not (Momentart.Rundenbeginn or Momentart.Rundenende));
}
