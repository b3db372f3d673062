using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App
{
    public sealed partial class Zeitstrahleditor
    {
        // --- Aufbau, Marken und Chips ------------------------------------------------------

        /// <summary>Ein kleiner, linksbündiger Knopf mit Hinweis.</summary>
        private static Button Kleinknopf(string text, string hinweis) => new()
        {
            Content = text, FontSize = 10, Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = hinweis,
        };

        /// <summary>Die Marke wählen, in der Liste markieren und den Zeiger auf sie setzen.</summary>
        private void MarkeZeigen(Kampfmoment m)
        {
            _gewaehlt = m;
            ListeWaehlen(m);
            FelderZeigen();
            ZeigerSetzen(m.Sekunde, anfassen: true);
        }

        /// <summary>Ein Eintrag der Marken-Liste: Zeitpunkt und Name. Ein Doppelklick zeigt die
        /// Marke im Zeitstrahl; gezogen wird der Chip in ein anderes Short.</summary>
        private Border Chip(Kampfmoment m, Einheit stueck)
        {

            var zeile = new DockPanel();
            var zeit = new TextBlock
            {
                Text = m.Zeit, FontFamily = new FontFamily("Consolas"),
                Foreground = _text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            };
            // The docked blocks must be added before the name; DockPanel gives its last child the
            // space left over, which is where the name is trimmed.
            DockPanel.SetDock(zeit, Dock.Right);
            zeile.Children.Add(zeit);

            // Möglicherweise doppelt gelesene Marken tragen ein Warnzeichen.
            if (_doppel.ContainsKey(m))
            {
                var signal = new TextBlock
                {
                    Text = "⚠ ", Foreground = _gelb, FontWeight = FontWeights.SemiBold,
                    FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Möglicherweise doppelt gelesen — im Zeitstrahl: Rechtsklick auf die Marke",
                };
                DockPanel.SetDock(signal, Dock.Left);
                zeile.Children.Add(signal);
            }

            // Der Name steht in der Farbe seiner Marke.
            zeile.Children.Add(new TextBlock
            {
                Text = Name(m), FontWeight = FontWeights.SemiBold, Foreground = Pinsel(m),
                FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var chip = new Border
            {
                Child = zeile,
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 3, 0, 0),
                CornerRadius = new CornerRadius(4), Background = _erhaben,
                BorderBrush = ReferenceEquals(m, _gewaehlt) ? _akzent : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll,
                ToolTip = "Ziehen: in ein anderes Short · Doppelklick: im Zeitstrahl zeigen",
            };
            chip.MouseLeftButtonDown += (_, e) =>
            {
                // A double click cancels any pending drag and switches to the timeline view.
                if (e.ClickCount == 2) { _ziehMarke = null; MarkeZeigen(m); _zeitstrahlKnopf.IsChecked = true; return; }
                _ziehMarke = m; _ziehStart = e.GetPosition(null);
            };
            chip.MouseMove += (_, e) =>
            {
                // Only the chip that took the press reacts, and only while the left button is
                // held.
                if (!ReferenceEquals(_ziehMarke, m) || e.LeftButton != MouseButtonState.Pressed) return;
                // Erst ab der System-Ziehdistanz wird gezogen.
                var ja = e.GetPosition(null);
                if (System.Math.Abs(ja.X - _ziehStart.X) < SystemParameters.MinimumHorizontalDragDistance
                    && System.Math.Abs(ja.Y - _ziehStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                // Cleared before DoDragDrop, which blocks until the drop ends, so that the
                // button-up that ends the drag is not taken as a click on the chip.
                _ziehMarke = null;
                // The short piece is dragged, not the mark itself.
                DragDrop.DoDragDrop(chip, new DataObject(typeof(Einheit), stueck), DragDropEffects.Move);
            };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // A release with no drag counts as a click: it selects the mark and redraws the
                // shorts so the chip is highlighted.
                if (!ReferenceEquals(_ziehMarke, m)) return;
                _ziehMarke = null;
                MarkeZeigen(m);
                ShortsZeichnen();   // hervorheben
            };

            return chip;
        }

        /// <summary>
        /// Die Marken-Knöpfe: die Grundmarken, Rundenbeginn und Rundenende und je eine
        /// Ereignisart mit Kennung und Namen.
        /// </summary>
        private void MarkenknoepfeBauen()
        {
            // Old buttons leave _bedienteile before the panel is cleared; otherwise every rebuild
            // would leave stale buttons in the list that Sperren and Leeren switch on and off.
            foreach (var k in _markenknoepfe.Children.OfType<Control>().ToList())
                _bedienteile.Remove(k);
            _markenknoepfe.Children.Clear();
            var knoepfe = new List<Button>();
            // Only the first button has no left gap.
            foreach (var (art, name, taste) in _grund.Knoepfe)
            {
                var knopf =
                    Knopf($"+ {name}", Sprache.T("Setzt eine Marke «{0}» an der Zeigerstellung — für alles, was das Lesen übersehen hat ({1})", name, taste), knoepfe.Count == 0 ? 0 : 4);
                knopf.Click += (_, _) => MarkeSetzen(art);
                knoepfe.Add(knopf);
            }
            // Rundenanfang und Rundenende an der Zeigerstellung, von Hand.
            var rundenbeginn =
                Knopf("+ Rundenbeginn", "Hier beginnt eine Runde — hat Vorrang vor erkannten Runden; das Bild hier kann das Spiel als Beispiel lernen (B)", 4);
            var rundenende =
                Knopf("+ Rundenende", "Hier endet eine Runde — hat Vorrang vor erkannten Runden; das Bild hier kann das Spiel als Beispiel lernen (E)", 4);
            rundenbeginn.Foreground = _gruen;
            rundenende.Foreground = _gelb;
            rundenbeginn.Click += (_, _) => MarkeSetzen(Momentart.Rundenbeginn);
            rundenende.Click += (_, _) => MarkeSetzen(Momentart.Rundenende);
            knoepfe.Add(rundenbeginn);
            knoepfe.Add(rundenende);
            // Jede Ereignisart mit Kennung und Namen bekommt einen Knopf.
            foreach (var art in _arten.Where(a => a.Kennung.Length > 0 && a.Name.Trim().Length > 0))
            {
                string name = Grundmarken.Anzeigename(art.Name);
                var knopf =
                    Knopf($"+ {name}", Sprache.T("Setzt eine Marke «{0}» an der Zeigerstellung", name), 4);
                // Each button keeps its own kind's Kennung for its click.
                string kennung = art.Kennung;
                knopf.Click += (_, _) => MarkeSetzen(Momentart.Ereignis, kennung);
                knoepfe.Add(knopf);
            }
            // Without a recording these buttons start out disabled.
            bool offen = Aufnahme.Length > 0;
            foreach (var knopf in knoepfe)
            {
                // Keeps the left gap set above and replaces the rest of the margin.
                knopf.Margin = new Thickness(knopf.Margin.Left, 0, 0, 4);
                knopf.IsEnabled = offen;
                _markenknoepfe.Children.Add(knopf);
                _bedienteile.Add(knopf);
            }
        }

        /// <summary>
        /// Die Auswahl der Videos: die Inhalts-Haken je Wunsch, mit dem alten Stand als Vorgabe,
        /// und daneben Format, Runden und Länge.
        /// </summary>
        private void VideowahlBauen()
        {
            // Keeps the old tick of each wish by its Kennung, so a rebuild does not reset the
            // user's choice. A Kennung that appears twice makes ToDictionary throw. A wish with no
            // old state starts ticked only if it is Alles.
            var kennung = _wunschhaken.ToDictionary(p => p.Key.Kennung, p => p.Value.IsChecked == true);
            _wunschhaken.Clear();
            // The reused checkboxes and fields are added again further down on every build; that
            // only works because their panels are emptied here first, since a WPF element that
            // still has a parent cannot be added to another.
            foreach (var par in new Panel[] { _videowahl, _wahlInhalt, _wahlFormat, _wahlQuer, _wahlShort, _wahlRunde, _wahlLaenge })
                par.Children.Clear();
            _videowahl.Children.Add(_wahlInhalt);
            _videowahl.Children.Add(_wahlFormat);
            var wunsch = Videowunsch.Mit(_arten, _grund);
            foreach (var w in wunsch)
            {
                var haken = new CheckBox
                {
                    Content = w == Videowunsch.Alles ? Sprache.T(Videowunsch.AllesName(_arten, _grund)) : w.Anzeige,
                    IsChecked = kennung.TryGetValue(w.Kennung, out bool anExt) ? anExt : w == Videowunsch.Alles,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 4),
                };
                haken.Click += (_, _) => ShortsZeichnen();
                _wunschhaken[w] = haken;
                _wahlInhalt.Children.Add(haken);
            }
            // Der Einzeln-Haken steht nur im Rennmodus da.
            if (Rennmodus) { _einzelnHaken.Margin = new Thickness(0, 0, 16, 4); _wahlInhalt.Children.Add(_einzelnHaken); }
            WunschZahlenNachziehen();
            _querZaehlerHaken.Content = Sprache.T(Rennmodus ? "Rennzähler" : "Zähler");
            _hochZaehlerHaken.Content = Sprache.T(Rennmodus ? "Rennzähler" : "Zähler");
            _querHaken.Margin = new Thickness(0, 0, 6, 4);
            _querZaehlerHaken.Margin = new Thickness(0, 0, 0, 4);
            _hochHaken.Margin = new Thickness(0, 0, 6, 4);
            _hochZaehlerHaken.Margin = new Thickness(0, 0, 0, 4);
            _wahlQuer.Children.Add(_querHaken);
            _wahlQuer.Children.Add(_querZaehlerHaken);
            _wahlShort.Children.Add(_hochHaken);
            _wahlShort.Children.Add(_hochZaehlerHaken);
            SammelTexte();
            ZusammenstellungenStand();
            _jeRundeHaken.Margin = new Thickness(0, 0, 0, 4);
            _ganzHaken.Margin = new Thickness(12, 0, 0, 4);
            _rundenendeHaken.Margin = new Thickness(12, 0, 0, 4);
            _wahlRunde.Children.Add(_jeRundeHaken);
            _wahlRunde.Children.Add(_ganzHaken);
            _wahlRunde.Children.Add(_rundenendeHaken);
            _wahlLaenge.Children.Add(new TextBlock { Text = "Vor", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 4) });
            _vorFeld.Margin = new Thickness(0, 0, 4, 4);
            _wahlLaenge.Children.Add(_vorFeld);
            _wahlLaenge.Children.Add(new TextBlock { Text = "Nach", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 4) });
            _nachFeld.Margin = new Thickness(0, 0, 4, 4);
            _wahlLaenge.Children.Add(_nachFeld);
            _wahlLaenge.Children.Add(new TextBlock { Text = "s", Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
            // Trenner zwischen den Spalten; der vor den Rundenhaken ist nur sichtbar, wenn
            // diese es sind.
            var spalten = new Panel[] { _wahlQuer, _wahlShort, _wahlRunde, _wahlLaenge };
            for (int i = 0; i < spalten.Length; i++)
            {
                if (i > 0)
                {
                    var trenner = new Border { Width = 1, Background = _leise, Opacity = 0.4, Margin = new Thickness(16, 2, 16, 6) };
                    // This divider shows and hides together with the per-round box through a
                    // binding to its Visibility.
                    if (ReferenceEquals(spalten[i], _wahlRunde))
                        trenner.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = _jeRundeHaken });
                    _wahlFormat.Children.Add(trenner);
                }
                _wahlFormat.Children.Add(spalten[i]);
            }
        }

        // --- Bauen und Nachziehen ----------------------------------------------------------

        /// <summary>
        /// Die Ereignisarten und, falls gegeben, die Grundmarken setzen; danach werden Knöpfe,
        /// Auswahl, Liste und Zeitstrahl neu gebaut.
        /// </summary>
        public void ArtenSetzen(IReadOnlyList<Ereignisart> arten, Grundmarken grund = null)
        {
            _arten = arten;
            // A null value keeps the current base marks. Laden, by contrast, falls back to
            // Grundmarken.Beide.
            if (grund is not null)
                _grund = grund;
            MarkenknoepfeBauen();
            VideowahlBauen();
            ListeFuellen();
            FelderZeigen();
            StandNachziehen();
            StrahlZeichnen();
            ShortsZeichnen();
        }

        /// <summary>
        /// Eine Pinselfarbe je Hex-Text, einmal gemacht und dann wiederverwendet.
        /// </summary>
        private Brush Pinsel(Kampfmoment m)
        {
            string hex = Ereignisart.FarbeVon(m, _arten, _grund);
            // When a kill or death mark has exactly the default colour checked here, the theme
            // brush is used instead of a cached one.
            if (m.Art == Momentart.Kill && string.Equals(hex, "#8B7CF6", StringComparison.OrdinalIgnoreCase)) return _akzent;
            if (m.Art == Momentart.Tod && string.Equals(hex, "#E87676", StringComparison.OrdinalIgnoreCase)) return _rot;
            // Each hex text gets a brush once; later marks with the same text reuse it.
            if (!_pinsel.TryGetValue(hex, out var pinsel))
            {
                var (rot, gruen, blau) = Ereignisart.Rgb(hex);
                _pinsel[hex] = pinsel = new SolidColorBrush(Color.FromRgb(rot, gruen, blau));
            }
            return pinsel;
        }

        /// <summary>
        /// Der Anzeigename einer Marke, aus den Ereignisarten und den Grundmarken.
        /// </summary>
        private string Name(Kampfmoment m) =>
            Ereignisart.NameVon(m, _arten, _grund);

        /// <summary>Ein gewöhnlicher Knopf mit Hinweis und Abstand nach links.</summary>
        private static Button Knopf(string text, string hinweis, double abstandLinks = 0) => new()
        {
            Content = text, Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(abstandLinks, 0, 0, 0),
            ToolTip = hinweis,
        };

        /// <summary>
        /// Eine Aufnahme mit ihren Marken und Runden laden. Der Spieler wird nur neu geöffnet,
        /// wenn die Aufnahme wechselt oder er nicht bereit ist.
        /// </summary>
        public void Laden(string aufnahme, double dauer, IEnumerable<Kampfmoment> momente,
            IReadOnlyList<Ereignisart> arten = null, IEnumerable<Runde> runden = null, Grundmarken grund = null)
        {
            _grund = grund ?? Grundmarken.Beide;
            // Worked out before Aufnahme is overwritten. The path is compared case-insensitively.
            // A player that is not ready forces a reopen even for the same recording.
            bool neueAufnahme = !string.Equals(Aufnahme, aufnahme, StringComparison.OrdinalIgnoreCase) || !_spieler.Bereit;
            Aufnahme = aufnahme;
            _erkannt = (runden ?? Array.Empty<Runde>()).Where(r => !r.VonHand).OrderBy(r => r.Anfang).ToList();
            _rundenAus.Clear();
            // Erkannte Runden ohne ein einziges gelesenes Ende bekommen ihre Enden gesetzt.
            bool endenFehlen = _erkannt.Count > 0 && !_erkannt.Any(r => r.EndeGelesen);
            // The round-end box is ticked when there are no recognised rounds, when their ends are
            // missing, or when a round-end mark was not set by hand.
            _rundenendeHaken.IsChecked = _erkannt.Count == 0 || endenFehlen
                || momente.Any(m => m.Art == Momentart.Rundenende && !m.VonHand);
            // The duration is at least 1 second; 0 or a negative value becomes 1, the same value
            // Leeren uses.
            _dauer = Math.Max(1, dauer);
            _liste = momente.OrderBy(m => m.Sekunde).ToList();
            // Built from the sorted marks and the recognised rounds, so it must come after both;
            // RundenendenSetzen below works on this result.
            _runden = Rundenmarken.Zusammenfuehren(_liste, _erkannt, _dauer);
            RundenSichtbar();
            if (endenFehlen)
                RundenendenSetzen();
            _gewaehlt = _liste.FirstOrDefault();
            _zeiger = _gewaehlt?.Sekunde ?? 0;
            // Must be set before the buttons and the wish selection are rebuilt below.
            _arten = arten ?? Array.Empty<Ereignisart>();
            // _fuellt is true only while the three fields are written, so code that checks it can
            // tell these writes from user input.
            _fuellt = true;
            var plan = _plan().Gebaendigt();
            _vorFeld.Text = plan.SekundenVor.ToString();
            _nachFeld.Text = plan.SekundenNach.ToString();
            _shortFeld.Text = Shortaufteilung.Gebaendigt(ShortVorgabe).ToString();
            _fuellt = false;
            _shortsAus.Clear();
            _shortAnzahl = 0;
            _verteilungGesehen = false;
            // Any mark with a ShortNummer above 0 means the shorts were split by hand; otherwise
            // they are split evenly.
            _verteilart = _liste.Any(m => m.ShortNummer > 0) ? Verteilart.VonHand : Verteilart.Gleichmaessig;
            MarkenknoepfeBauen();
            VideowahlBauen();
            // MarkenknoepfeBauen enabled its buttons only when Aufnahme is set. Aufnahme was
            // assigned above, so after this loop every control is enabled.
            foreach (var teil in _bedienteile)
                teil.IsEnabled = true;
            _gesperrt = false;
            if (neueAufnahme)
            {
                // Only for a new recording: stop playback, close the player and clear the preview.
                // The player is reopened only if the file exists.
                AnhaltenUndStandbild(false);
                _spieler.Schliessen();
                _vorschau.Source = null;
                if (File.Exists(aufnahme))
                    _spieler.Oeffnen(aufnahme);
            }
            // The play button follows whether the player actually opened.
            _spielKnopf.IsEnabled = _spieler.Bereit;
            ListeFuellen();
            FelderZeigen();
            StandNachziehen();
            StrahlZeichnen();
            // Von Hand verteilte Shorts, die zu lang geraten sind, werden gleichmäßig verteilt.
            if (_verteilart == Verteilart.VonHand && _hochHaken.IsChecked == true && ZuLangeShorts().Count > 0)
                _verteilart = Verteilart.Gleichmaessig;
            ShortsZeichnen();
            if (_spieler.Bereit)
                _spieler.Springen(_zeiger);
            BildHolen();
        }

        /// <summary>Die gelesenen Marken ersetzen; von Hand gesetzte Marken, Rundenenden und
        /// LMU-Marken bleiben.</summary>
        public void MomenteErsetzen(IEnumerable<Kampfmoment> gefunden)
        {
            // Marks set by hand, round ends and LMU marks survive any new reading; everything else
            // is replaced by the new marks.
            var bleibend = _liste
                .Where(m => m.Quelle == VonHand || m.Art == Momentart.Rundenende || Lmuzwischenfaelle.IstLmuMarke(m))
                .ToList();
            MomenteSetzen(gefunden.Concat(bleibend));
        }

        /// <summary>Neue Marken hinzufügen und die ersetzten entfernen.</summary>
        public void MomenteErgaenzen(IEnumerable<Kampfmoment> neu, Func<Kampfmoment, bool> ersetzt) =>
            MomenteSetzen(_liste.Where(m => !ersetzt(m)).Concat(neu));

        private void MomenteSetzen(IEnumerable<Kampfmoment> alle)
        {
            // Whenever the list is replaced, the selection goes back to the first mark by time.
            // Geaendert is raised last, after every view has been redrawn.
            _liste = alle.OrderBy(m => m.Sekunde).ToList();
            _gewaehlt = _liste.FirstOrDefault();
            ListeFuellen();
            FelderZeigen();
            StandNachziehen();
            StrahlZeichnen();
            ShortsZeichnen();
            // With an empty list the pointer stays where it is.
            if (_gewaehlt is not null)
                ZeigerSetzen(_gewaehlt.Sekunde, true);
            Geaendert?.Invoke();
        }

        /// <summary>Den Editor ohne Aufnahme zurücklassen.</summary>
        public void Leeren()
        {
            Aufnahme = string.Empty;
            _runden = new List<Runde>();
            _erkannt = new List<Runde>();
            RundenSichtbar();
            _dauer = 1;
            _liste = new List<Kampfmoment>();
            _gewaehlt = null;
            _zeiger = 0;
            AnhaltenUndStandbild(false);
            _spieler.Schliessen();
            _vorschau.Source = null;
            // The frame timer is stopped so nothing is fetched from the closed player.
            _bildTakt.Stop();
            foreach (var teil in _bedienteile)
                teil.IsEnabled = false;
            ListeFuellen();
            FelderZeigen();
            StandNachziehen();
            StrahlZeichnen();
            ShortsZeichnen();
        }

        /// <summary>Die Bedienung sperren oder freigeben; frei wird sie nur mit einer Aufnahme.</summary>
        public void Sperren(bool gesperrt)
        {
            // Controls are freed only when a recording is loaded, even if unlocking is requested.
            bool frei = !gesperrt && Aufnahme.Length > 0;
            _gesperrt = gesperrt;
            if (gesperrt)
                AnhaltenUndStandbild();
            foreach (var teil in _bedienteile)
                teil.IsEnabled = frei;
            // Playing also needs a ready player.
            _spielKnopf.IsEnabled = frei && _spieler.Bereit;
            _listbox.IsHitTestVisible = !gesperrt;
            _strahl.IsHitTestVisible = !gesperrt;
            _shortBereich.IsHitTestVisible = !gesperrt;
        }
    }
}
