using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Sendezentrale.Highlights;
using Brushes = System.Windows.Media.Brushes;
using Panel = System.Windows.Controls.Panel;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using DragDropEffects = System.Windows.DragDropEffects;

namespace Sendezentrale.App;

public sealed partial class Zeitstrahleditor
{
    private void SammelTexte()
    {
        // Single shorts only count in race mode with the box ticked and a non-empty recording;
        // otherwise 0 hides the "+ n" suffix.
        var einzeln = Rennmodus && (_einzelnHaken.IsChecked == true) && Aufnahme.Length > 0 ? EinzelZahl() : 0;
        // -1 means no rendered count is known, for example while the shorts are hidden, and the
        // labels then show no number.
        var anzahl = Aufnahme.Length > 0 && _sammelZahl >= 0 ? _sammelZahl : -1;

        if (Rennmodus)
        {
            _hochHaken.Content = anzahl >= 0 ? Sprachen.Sprache.T("Sammel-Shorts ({0})", anzahl) : Sprachen.Sprache.T("Sammel-Shorts");
            _hochHaken.ToolTip = Sprachen.Sprache.T("Die angehakten Zwischenfälle, verteilt auf Shorts bis zur eingestellten Länge — oben unter «Sammel-Shorts»");
            _shortKopf.Text = Sprachen.Sprache.T("Sammel-Shorts").ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }
        else
        {
            _hochHaken.Content = Sprachen.Sprache.T("Short");
            _hochHaken.ToolTip = null;
            _shortKopf.Text = Sprachen.Sprache.T("Shorts").ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }

        // Der Schalter spricht mit: man sieht es, ehe man den Schnitt baut, nicht erst in der Mappe.
        if (_shortsKnopf.Content is TextBlock kuerzel)
        {
            var ueber = Rennmodus ? Sprachen.Sprache.T("Sammel-Shorts") : Sprachen.Sprache.T("Shorts");
            kuerzel.Text = (anzahl >= 0 ? $"{ueber} · {anzahl}" : ueber)
                + (einzeln > 0 ? " " + Sprachen.Sprache.T("+ {0} einzeln", einzeln) : string.Empty);
        }

        // Appends rather than replaces, so it relies on the caller having just rebuilt or cleared
        // _shortBilanz.
        if (einzeln > 0 && _shortBilanz.Text.Length > 0)
        {
            _shortBilanz.Text += " · " + Sprachen.Sprache.T("dazu {0} Einzel-Shorts", einzeln);
        }
    }

    /// Die Wunschhaken sind nur etwas wert, wo es Shorts gibt. Im Einfachmodus wird der Wunsch gelassen, nicht verworfen —
    /// wer hochstellt, findet die Haken angehakt wieder.
    private void ZusammenstellungenStand()
    {
        // The wish boxes take effect with either landscape or collected shorts ticked.
        var hoch = (_querHaken.IsChecked == true) || (_hochHaken.IsChecked == true);
        foreach (var haken in _wunschhaken.Values)
        {
            haken.IsEnabled = hoch;
            haken.ToolTip = hoch ? null
                : Sprachen.Sprache.T("Wirkt nur mit «Querformat» oder «Sammel-Shorts»");
        }
    }

    /// Die Shorts der gewählten Art — je Runde, je Runde längenausgeglichen, der Reihe nach oder gleichmässig. Liefert, ob sich die
    /// Zuordnung geändert hat.
    private bool NachArtVerteilen(IReadOnlyList<Kampfmoment> verwendet, Highlightplan p, int hoechstens)
    {
        var einheiten = Schnittplan.Einheiten(verwendet, p);
        // Per-round modes need rounds; with none they fall through to the even distribution.
        var gruppen = _verteilart switch
        {
            Verteilart.DerReiheNach => Shortaufteilung.DerReiheNach(einheiten, hoechstens),
            Verteilart.JeRunde when _runden.Count > 0
                => Shortaufteilung.JeRunde(einheiten, _runden, hoechstens),
            Verteilart.JeRundeGleich when _runden.Count > 0
                => Shortaufteilung.JeRunde(einheiten, _runden, hoechstens, gleichmaessig: true),
            _ => Shortaufteilung.Gleichmaessig(einheiten, hoechstens),
        };

        var geaendert = false;
        for (var g = 0; g < gruppen.Count; g++)
            foreach (var m in gruppen[g].SelectMany(e => e.Momente))
            {
                // Skipping unchanged moments keeps the result true only when an assignment really
                // moved.
                if (m.ShortNummer == g + 1) continue;
                m.ShortNummer = g + 1;
                geaendert = true;
            }

        // Excluded numbers refer to positions, so a change in the short count invalidates them
        // all.
        if (gruppen.Count != _shortAnzahl) _shortsAus.Clear();
        _shortAnzahl = gruppen.Count;
        return geaendert;
    }

    private void ShortsZeichnen()
    {
        _shortSpalten.Children.Clear();
        _shortWarnung.Text = string.Empty;

        // Without a recording or with collected shorts off, the count is reset to -1 before the
        // labels are rewritten.
        if (Aufnahme.Length == 0 || _hochHaken.IsChecked != true)
        {
            _shortBilanz.Text = string.Empty;
            _sammelZahl = -1;                                  // mit den Sammel-Shorts geht auch die Zahl
            SammelTexte();
            BauenBeschriften();
            return;
        }

        var p = Plan();
        var hoechstens = Hoechstens;
        var alle = ShortMomente();
        // ShortNummer -1 marks the "do not use" column.
        var verwendet = alle.Where(m => m.ShortNummer != -1).ToList();

        // Nachziehen nur, wo von Hand verteilt wird: die anderen Arten verteilen die Shorts jedes Mal neu.
        var verteilt = _verteilart == Verteilart.VonHand
            ? Shortaufteilung.Nachziehen(verwendet, p, hoechstens)
            : NachArtVerteilen(verwendet, p, hoechstens);
        if (verteilt)
        {
            // A change made while the shorts area is hidden is marked as not yet seen.
            if (_shortBereich.Visibility != Visibility.Visible) _verteilungGesehen = false;
            Geaendert?.Invoke();
        }

        // Only hand distribution hands the stored count to Gruppen; the other modes pass 0. The
        // count is then taken from what Gruppen returns.
        var gruppen = Shortaufteilung.Gruppen(Schnittplan.Einheiten(verwendet, p), (_verteilart == Verteilart.VonHand) ? _shortAnzahl : 0);
        _shortAnzahl = gruppen.Count;

        int? zuletztGruppiertInRunde = null;
        for (var g = 1; g <= gruppen.Count; g++)
        {
            var drin = gruppen[g - 1];

            // Über jede Gruppe, die eine noch nicht genannte Runde beginnt, kommt die Runde — mehrere Gruppen, die sich
            // eine Runde teilen, bekommen die Kopfzeile einmal.
            if (_runden.Count > 0 && drin.Count > 0)
            {
                // A group's heading round is its earliest moment's round. A group spanning rounds
                // 2 and 3 is counted under round 2 only.
                var erste = RundenVon(drin).First();
                if (erste != zuletztGruppiertInRunde)
                {
                    // The heading shows how many groups start in this round, counted across all
                    // groups and not just the adjacent ones.
                    var zaehl = gruppen.Count(x => x.Count > 0 && RundenVon(x).First() == erste);
                    _shortSpalten.Children.Add(Rundenkopf(erste, zaehl));
                    zuletztGruppiertInRunde = erste;
                }
            }

            _shortSpalten.Children.Add(Spalte(g, drin, hoechstens));
        }

        // Was in der Ablage liegt, kommt in kein Short.
        var ablage = Schnittplan.Einheiten(alle.Where(m => m.ShortNummer == -1), p);
        _shortSpalten.Children.Add(Spalte(-1, ablage, hoechstens));

        // Bilanz is set before SammelTexte, which appends the single-shorts suffix only to
        // non-empty text.
        _shortBilanz.Text = Shortaufteilung.Bilanz(verwendet, p, hoechstens, _arten, _grund);
        // Counts only non-empty groups. An emptied column still drawn with its Remove button does
        // not count.
        _sammelZahl = gruppen.Count(g => g.Count > 0);         // was gerendert ist, nicht zurückgerechnet
        SammelTexte();
        // Excluded shorts raise no length warning, even if they are too long.
        var zuLang = Enumerable.Range(1, gruppen.Count).Where(n => !_shortsAus.Contains(n) && ZuLang(gruppen[n - 1])).ToList();
        _shortWarnung.Text = zuLang.Count == 0 ? string.Empty
            : zuLang.Count == 1 ? Sprachen.Sprache.T("Short {0} zu lang", zuLang[0])
            : Sprachen.Sprache.T("{0} Shorts zu lang", zuLang.Count);
        BauenBeschriften();
    }

    /// <summary>
    /// Rounds in time order of the moments, 0 for a moment outside every round, each listed once.
    /// </summary>
    private System.Collections.Generic.List<int> RundenVon(IEnumerable<Einheit> gruppe)
        => gruppe.SelectMany(e => e.Momente).OrderBy(m => m.Sekunde).Select(m => RundeVon(m.Sekunde)?.Nummer ?? 0).Distinct().ToList();

    /// Die Überschrift einer Runde mit ihrer Länge und der Zahl der Shorts, die aus ihr entstehen.
    private Border Rundenkopf(int nummer, int shorts)
    {
        var r = _runden.FirstOrDefault(x => x.Nummer == nummer);
        var kopfzeile = new TextBlock
        {
            Text = Sprachen.Sprache.T(shorts == 1 ? "{0} · {1} Short" : "{0} · {1} Shorts",
                       r == null ? Sprachen.Sprache.T("Ausserhalb der Runden") : r.Anzeigetitel, shorts) +
                   (r == null ? string.Empty : " · " + Kampfmoment.Zeitstempel(r.Anfang) + "–" + Kampfmoment.Zeitstempel(r.Ende)),
            Foreground = _akzent,
            FontWeight = FontWeights.SemiBold,
        };
        var rahmen = new Border
        {
            BorderBrush = _akzent,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(2, 6, 2, 4),
            Margin = new Thickness(0, 4, 0, 6),
            Child = kopfzeile,
        };

        // Die Kopfzeile ist so breit wie die Gruppen darunter.
        rahmen.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = _shortSpalten });
        return rahmen;
    }

    private Border Spalte(int nummer, List<Einheit> drin, int hoechstens)
    {
        var park = nummer == -1;
        var laenge = Laenge(drin);
        var zuLang = !park && ZuLang(drin);
        var momente = drin.SelectMany(e => e.Momente).ToList();

        var spalte = new StackPanel();

        var kopf = new DockPanel();
        var zahl = new TextBlock
        {
            Text = park ? momente.Count.ToString() : $"{laenge:0} / {hoechstens} s",
            FontSize = 11,
            Foreground = zuLang ? _rot : _leise,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(zahl, Dock.Right);
        kopf.Children.Add(zahl);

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
            // Ein Haken nimmt das Short aus der Ausgabe, ohne es zu verändern — die Nummern bleiben, man kann es
            // wieder anhaken.
            var haken = new CheckBox
            {
                Content = Sprachen.Sprache.T("Short {0}", nummer),
                IsChecked = !_shortsAus.Contains(nummer),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Angehakt = wird gebaut",
            };
            haken.Click += (_, _) =>
            {
                if (haken.IsChecked == true) _shortsAus.Remove(nummer);
                else _shortsAus.Add(nummer);
                ShortsZeichnen();
            };
            kopf.Children.Add(haken);
        }
        spalte.Children.Add(kopf);

        if (!park)
        {
            // Die Leiste misst gegen den Grenzwert, Farbe und Rand reden denselben Satz.
            var bilanz = Math.Min(laenge, hoechstens);
            var zahlen = new Grid { Height = 5, Margin = new Thickness(0, 5, 0, 4), Background = _erhaben };
            zahlen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bilanz, GridUnitType.Star) });
            zahlen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, hoechstens - bilanz), GridUnitType.Star) });
            zahlen.Children.Add(new Border { Background = zuLang ? _rot : _akzent, CornerRadius = new CornerRadius(2) });
            spalte.Children.Add(zahlen);
            spalte.Children.Add(new TextBlock
            {
                Text = _grund.Kurzzaehlung(momente), FontSize = 11, Foreground = _leise, Margin = new Thickness(0, 0, 0, 2),
            });
            if (_runden.Count > 0 && drin.Count > 0)
            {
                var uebers = RundenVon(drin);
                spalte.Children.Add(new TextBlock
                {
                    Text = uebers.Count == 1
                        ? (uebers[0] == 0 ? Sprachen.Sprache.T("ausserhalb der Runden") : Sprachen.Sprache.T("Runde {0}", uebers[0]))
                        : Sprachen.Sprache.T("Runde {0} — über die Grenze", string.Join("–", new[] { uebers.First(), uebers.Last() }.Where(x => x > 0).Distinct())),
                    FontSize = 11, Foreground = uebers.Count == 1 ? _akzent : _gelb,
                    FontWeight = uebers.Count == 1 ? FontWeights.Normal : FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 2),
                });
            }
        }

        foreach (var e in drin)
        {
            spalte.Children.Add(Stueck(e));
        }

        // Design und Texte dieses Shorts.
        if (!park && drin.Count > 0 && TexteGewuenscht != null)
        {
            var gestalt = Knopf("Gestalten …", "Design und Texte dieses Shorts: eine Vorlage aus 07 Shorts oder ein eigenes Design nur für diesen Short — mit Ebenen, Zeitleiste und Vorschau", 0);
            gestalt.Margin = new Thickness(0, 6, 0, 0);
            gestalt.HorizontalAlignment = HorizontalAlignment.Left;
            // ShortAuftrag may yield null; then the click does nothing.
            gestalt.Click += (_, _) => { var a = ShortAuftrag(nummer); if (a != null) TexteGewuenscht?.Invoke(a); };
            spalte.Children.Add(gestalt);
        }

        // Ein geleertes Short wird weggenommen, sonst bleibt eine Lücke in der Nummerierung.
        if (!park && drin.Count == 0)
        {
            var raus = Knopf("Entfernen", "Nimmt das leere Short weg — die dahinter rücken vor", 0);
            raus.Margin = new Thickness(0, 6, 0, 0);
            raus.HorizontalAlignment = HorizontalAlignment.Left;
            raus.Click += (_, _) =>
            {
                // Removal must switch to hand distribution first; any other mode would
                // redistribute on the redraw and the removed short would come back.
                _verteilart = Verteilart.VonHand;             // eine Spalte fällt weg — sonst verteilt die Art neu, und das angehakte Short ist wieder da
                Shortaufteilung.Herausnehmen(_liste, nummer);
                // Excluded numbers above the removed one shift down with the columns. Example:
                // removing short 2 turns excluded {1, 3, 4} into {1, 2, 3}.
                var neu = _shortsAus.Where(n => n != nummer).Select(n => n > nummer ? n - 1 : n).ToList();
                _shortsAus.Clear();
                foreach (var n in neu) _shortsAus.Add(n);
                // Floored at 0 so repeated removals cannot make the count negative.
                _shortAnzahl = Math.Max(0, _shortAnzahl - 1);
                ShortsZeichnen();
                Geaendert?.Invoke();
            };
            spalte.Children.Add(raus);
        }

        var rahmen = new Border
        {
            Width = park ? 170 : 150,
            MinHeight = 110,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            Background = _kachel,
            BorderBrush = park ? _leise : (zuLang ? _rot : Brushes.Transparent),
            BorderThickness = new Thickness(1),
            AllowDrop = true,
            Child = spalte,
            Opacity = !park && _shortsAus.Contains(nummer) ? 0.55 : 1.0,
        };
        rahmen.DragEnter += (_, e) => { if (e.Data.GetDataPresent(typeof(Einheit))) rahmen.BorderBrush = _akzent; };
        rahmen.DragLeave += (_, _) => rahmen.BorderBrush = park ? _leise : (zuLang ? _rot : Brushes.Transparent);
        rahmen.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(typeof(Einheit)) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        rahmen.Drop += (_, e) =>
        {
            // Drop ends the drag, so the border is reset here as well as in DragLeave.
            rahmen.BorderBrush = park ? _leise : (zuLang ? _rot : Brushes.Transparent);
            // Drops that would not move anything return early, so Geaendert fires only on a real
            // move. Non-Einheit data is ignored the same way.
            if (e.Data.GetData(typeof(Einheit)) is not Einheit einheit || einheit.Momente.All(m => m.ShortNummer == nummer)) return;
            // A drop onto the "do not use" column (-1) keeps the current mode, because -1 moments
            // are filtered out of every distribution anyway.
            if (!park) _verteilart = Verteilart.VonHand;        // was man verschiebt, wird von Hand verteilt
            foreach (var m in einheit.Momente) m.ShortNummer = nummer;
            ShortsZeichnen();
            Geaendert?.Invoke();
        };
        return rahmen;
    }

    /// Ein Stück in der Shortliste: gezogen geht es in ein anderes Short.
    /// Zusammengelegte Stücke sind kein Griff, sondern ein Rahmen drum — jeder Ausschnitt steht darin für sich.
    private FrameworkElement Stueck(Einheit e)
    {
        if (e.Zusammengelegt)
        {
            var zeilen = new StackPanel();
            foreach (var m in e.Momente) zeilen.Children.Add(Chip(m, e));
            var trenn = Kleinknopf(Sprachen.Sprache.IstEnglisch ? "Split" : "Trennen",
                "Die Ausschnitte überschneiden sich. Getrennt geschnitten wird in der Mitte der Überschneidung — kein Bild doppelt.");
            // The split flag sits on the later moment of each overlap, so the first moment is left
            // as it is.
            trenn.Click += (_, _) => UeberschneidungSetzen(e.Momente.Skip(1), true);
            zeilen.Children.Add(trenn);
            return new Border
            {
                BorderBrush = _akzent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3, 0, 3, 3), Margin = new Thickness(-4, 3, -4, 0),
                ToolTip = Sprachen.Sprache.T("Zusammengelegt: ein Stück, {0:0} s", e.Dauer),
                Child = zeilen,
            };
        }

        var stueck = Chip(e.Erste, e);
        // Eine Überschneidung wird getrennt geschnitten oder zusammengelegt — in der einen Stellung jedes Stück für sich,
        // in der anderen beide als ein Stück mit zwei Ausschnitten. Die Kennzeichnung sagt, welche es gerade sind.
        if (e.GetrenntVorher || e.GetrenntNachher)
        {
            stueck.BorderBrush = _gelb;
            stueck.ToolTip = Sprachen.Sprache.T("Überschneidet sich — getrennt geschnitten, {0:0} s · Ziehen: in ein anderes Short · Doppelklick: im Zeitstrahl zeigen", e.Dauer);
            if (e.GetrenntVorher)
            {
                var leiste = new StackPanel();
                leiste.Children.Add(stueck);
                var zusammen = Kleinknopf("Zusammenlegen", "Mit der Marke davor zu einem Stück verbinden");
                // Merging clears the flag on this piece's own first moment, which ties it to the
                // marker before it.
                zusammen.Click += (_, _) => UeberschneidungSetzen(new[] { e.Erste }, false);
                leiste.Children.Add(zusammen);
                return leiste;
            }
        }
        return stueck;
    }

    private void UeberschneidungSetzen(IEnumerable<Kampfmoment> marken, bool getrennt)
    {
        // The marks are copied before the flags change, so a lazy query over e.Momente is
        // evaluated once.
        foreach (var m in marken.ToList()) m.Getrennt = getrennt;
        // The list is rebuilt first, then the timeline and the shorts are redrawn from it, and
        // only then is the change reported.
        ListeFuellen();
        StrahlZeichnen();
        ShortsZeichnen();
        Geaendert?.Invoke();
    }
}
