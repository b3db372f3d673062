using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App
{
    public sealed partial class Zeitstrahleditor
    {
        // --- Aufbau, Marken und Chips ------------------------------------------------------

        /// <summary>
        /// Baut die Ansicht: oben die Wahl zwischen Zeitstrahl und Shorts, darunter der
        /// Markenbereich — Spieler, Marken-Knöpfe, Rundenleiste, Strahl, Liste und die gewählte
        /// Marke — oder die Shorts, unten die Auswahl der Videos und der Bauknopf. Bis eine
        /// Aufnahme geladen ist, ist alles gesperrt.
        /// </summary>
        public Zeitstrahleditor(FrameworkElement besitzer, Func<Highlightplan> plan, string arbeitsordner)
        {
            _besitzer = besitzer;
            _plan = plan;
            _arbeitsordner = arbeitsordner;
            Brush Farbe(string schluessel) => (Brush)besitzer.FindResource(schluessel);
            _leise = Farbe("MutedBrush");
            _text = Farbe("TextBrush");
            _kachel = Farbe("TileBrush");
            _akzent = Farbe("AccentBrush");
            _rot = Farbe("AlertBrush");
            _gelb = Farbe("WarnBrush");
            _gruen = Farbe("OkBrush");
            _erhaben = Farbe("RaisedBrush");
            _liste = new List<Kampfmoment>();
            _erkannt = new List<Runde>();
            _runden = new List<Runde>();
            _stuecke = new Dictionary<Kampfmoment, Einheit>();
            _doppel = new Dictionary<Kampfmoment, Kampfmoment>();
            _warnzeichen = new Dictionary<Kampfmoment, TextBlock>();
            _wunschhaken = new Dictionary<Videowunsch, CheckBox>();
            _pinsel = new Dictionary<string, Brush>();
            _bedienteile = new List<Control>();
            _shortsAus = new HashSet<int>();
            _rundenAus = new HashSet<int>();
            _arten = Array.Empty<Ereignisart>();
            _grund = Grundmarken.Beide;
            Aufnahme = string.Empty;
            Ffmpeg = string.Empty;

            TextBlock Wort(string text) => new()
            {
                Text = Sprache.T(text), Foreground = _leise, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), MinWidth = 28,
            };
            StackPanel Reihe(double oben, params UIElement[] teile)
            {
                var reihe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, oben, 0, 0) };
                foreach (var teil in teile) reihe.Children.Add(teil);
                return reihe;
            }

            // Spieler und Standbild liegen übereinander; läuft der Film, ist das Standbild weg.
            _spieler = new Filmspieler(besitzer.Dispatcher);
            _spieler.Geoeffnet += SpielerBereit;
            _spieler.Fehlgeschlagen += SpielerFehler;
            _spieler.Beendet += SpielerFertig;
            _spieler.Lautstaerke = GemerkteLautstaerke / 100;
            _vorschau = new Image { Stretch = Stretch.Uniform };
            var bild = new Grid
            {
                Height = 270, Background = Brushes.Black, Cursor = Cursors.Hand,
                ToolTip = "Klick: abspielen oder anhalten (Leertaste)",
            };
            bild.Children.Add(_spieler.Bild);
            bild.Children.Add(_vorschau);
            bild.MouseLeftButtonDown += VorschauGeklickt;
            _bildTakt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _bildTakt.Tick += BildTaktTick;
            _laufTakt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _laufTakt.Tick += LaufTaktTick;

            var zehnZurueck = Knopf("−10 s", "Zehn Sekunden zurück (Umschalt+←)");
            zehnZurueck.Click += ZehnSekundenZurueck;
            var einsZurueck = Knopf("−1 s", "Eine Sekunde zurück (←)", 4);
            einsZurueck.Click += EineSekundeZurueck;
            _spielKnopf = Knopf("▶", "Abspielen oder anhalten (Leertaste)", 4);
            _spielKnopf.MinWidth = 40;
            _spielKnopf.IsEnabled = false;
            _spielKnopf.Click += SpielKnopfGeklickt;
            var einsVor = Knopf("+1 s", "Eine Sekunde vor (→)", 4);
            einsVor.Click += EineSekundeVor;
            var zehnVor = Knopf("+10 s", "Zehn Sekunden vor (Umschalt+→)", 4);
            zehnVor.Click += ZehnSekundenVor;
            _tempoWahl = new ComboBox { Margin = new Thickness(8, 0, 0, 0), ToolTip = "Tempo — Ton nur bei 1×" };
            foreach (var tempo in new[] { 0.25, 0.5, 1.0, 2.0, 4.0, 8.0 })
                _tempoWahl.Items.Add(new ComboBoxItem { Content = tempo.ToString("0.##", CultureInfo.CurrentCulture) + "×", Tag = tempo });
            _tempoWahl.SelectedIndex = 2;
            _lautsprecher = new TextBlock { Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
            _lautstaerkeRegler = new Slider { Minimum = 0, Maximum = 100, Value = GemerkteLautstaerke, Width = 90, VerticalAlignment = VerticalAlignment.Center };
            // The handlers are hooked after the start values are set, so setting them reports
            // nothing.
            _tempoWahl.SelectionChanged += TempoGewaehlt;
            _lautstaerkeRegler.ValueChanged += LautstaerkeGeaendert;
            _lautstaerkeRegler.IsVisibleChanged += LautstaerkeSichtbarGeaendert;
            _zeigerzeile = new TextBlock
            {
                Foreground = _leise, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            LautstaerkeZeigen();

            _markenknoepfe = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The round strip takes the strip's width when drawn, so it sits left-aligned above it.
            _rundenleiste = new Canvas
            {
                Height = 22, Margin = new Thickness(0, 4, 0, 2), HorizontalAlignment = HorizontalAlignment.Left,
                ClipToBounds = true, Visibility = Visibility.Collapsed,
            };
            _strahl = new Canvas { Height = 64, Background = _kachel, ClipToBounds = true, Cursor = Cursors.Hand };
            _strahl.MouseLeftButtonDown += StrahlGeklickt;
            _strahl.SizeChanged += StrahlGroesseGeaendert;
            _zeitachse = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            _stand = new TextBlock { Foreground = _leise, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };

            _listbox = new ListBox
            {
                SelectionMode = SelectionMode.Extended, MinHeight = 160,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_listbox, ScrollBarVisibility.Disabled);
            _listbox.SelectionChanged += ListeGewaehlt;

            _laengeZeile = new TextBlock { Foreground = _text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            _vonFeld = new TextBox { Width = 70, ToolTip = "Anfang des Ausschnitts in Sekunden" };
            _vonFeld.LostFocus += VonFeldVerlassen;
            _bisFeld = new TextBox { Width = 70, ToolTip = "Ende des Ausschnitts in Sekunden" };
            _bisFeld.LostFocus += BisFeldVerlassen;
            var vonZeiger = Knopf("Am Zeiger", "Der Ausschnitt beginnt am Zeiger", 6);
            vonZeiger.Click += VonSetzen;
            var bisZeiger = Knopf("Am Zeiger", "Der Ausschnitt endet am Zeiger", 6);
            bisZeiger.Click += BisSetzen;
            var nachlesen = Knopf("Genau nachlesen", "Die markierten Marken Bild für Bild noch einmal lesen");
            nachlesen.Click += NachlesenGeklickt;
            var entfernen = Knopf("Entfernen", "Die gewählte Marke entfernen (Entf)", 6);
            entfernen.Click += EntfernenGeklickt;

            _einzelnHaken = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Aus jedem Zwischenfall ein eigenes Short" };
            _querHaken = new CheckBox
            {
                Content = Sprache.T("Querformat"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Ein Video im Querformat aus den angehakten Marken",
            };
            _hochHaken = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            _querZaehlerHaken = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Ein Zähler im Querformat-Video" };
            _hochZaehlerHaken = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Ein Zähler in den Shorts" };
            _jeRundeHaken = new CheckBox
            {
                Content = Sprache.T("Je Runde"), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
                ToolTip = "Je gewählte Runde ein eigenes Video im Querformat",
            };
            _ganzHaken = new CheckBox
            {
                Content = Sprache.T("Ganze Runden"), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
                ToolTip = "Jede gewählte Runde ganz, ohne Schnitt",
            };
            _rundenendeHaken = new CheckBox
            {
                Content = Sprache.T("Rundenenden"), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
                ToolTip = "Setzt an jedes erkannte Rundenende eine Marke",
            };
            _vorFeld = new TextBox { Width = 40, ToolTip = "Sekunden vor jeder Marke" };
            _nachFeld = new TextBox { Width = 40, ToolTip = "Sekunden nach jeder Marke" };
            _shortFeld = new TextBox { Width = 44, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Höchstlänge eines Shorts in Sekunden" };
            _videowahl = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
            _wahlInhalt = new WrapPanel();
            _wahlFormat = new WrapPanel();
            _wahlQuer = new StackPanel { Orientation = Orientation.Horizontal };
            _wahlShort = new StackPanel { Orientation = Orientation.Horizontal };
            _wahlRunde = new StackPanel { Orientation = Orientation.Horizontal };
            _wahlLaenge = new StackPanel { Orientation = Orientation.Horizontal };

            _shortSpalten = new WrapPanel();
            _shortKopf = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            _shortBilanz = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            _shortWarnung = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            _shortBereich = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(0, 4, 0, 0) };

            _bauen = new Button
            {
                Content = "Videos bauen", Style = (Style)besitzer.FindResource("Hauptknopf"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
            };
            _bauen.Click += (_, _) =>
            {
                // A value typed into Von or Bis counts even while the field still has focus.
                FeldUebernehmen();
                if (_hochHaken.IsChecked == true && ShortsVorDemBauenZeigen()) return;
                if (Wahl() is null)
                {
                    Meldung?.Invoke(Aufnahme.Length == 0 ? "Erst eine Aufnahme aus der Liste wählen."
                        : _liste.Any(m => m.Genommen) ? "Nichts zu bauen — Zusammenstellung, Format oder ein Short anhaken."
                        : "Es ist keine einzige Marke angehakt.");
                    return;
                }
                BauenGewuenscht?.Invoke();
            };
            _bedienteile.AddRange([_bauen, zehnZurueck, einsZurueck, einsVor, zehnVor, _tempoWahl, _vonFeld, _bisFeld,
                vonZeiger, bisZeiger, nachlesen, entfernen, _einzelnHaken, _querHaken, _hochHaken, _querZaehlerHaken, _hochZaehlerHaken]);

            // Oben Spieler, Knöpfe und Strahl; rechts die gewählte Marke; die Liste füllt den Rest.
            var oben = new StackPanel();
            oben.Children.Add(bild);
            oben.Children.Add(Reihe(6, zehnZurueck, einsZurueck, _spielKnopf, einsVor, zehnVor, _tempoWahl,
                _lautsprecher, _lautstaerkeRegler, _zeigerzeile));
            oben.Children.Add(_markenknoepfe);
            oben.Children.Add(_rundenleiste);
            oben.Children.Add(_strahl);
            oben.Children.Add(_zeitachse);
            oben.Children.Add(_stand);
            DockPanel.SetDock(oben, Dock.Top);
            var marke = new StackPanel { Width = 260, Margin = new Thickness(12, 0, 0, 0) };
            marke.Children.Add(_laengeZeile);
            marke.Children.Add(Reihe(4, Wort("Von"), _vonFeld, vonZeiger));
            marke.Children.Add(Reihe(4, Wort("Bis"), _bisFeld, bisZeiger));
            marke.Children.Add(Reihe(8, nachlesen, entfernen));
            DockPanel.SetDock(marke, Dock.Right);
            _markenbereich = new DockPanel();
            _markenbereich.Children.Add(oben);
            _markenbereich.Children.Add(marke);
            _markenbereich.Children.Add(_listbox);
            // Hidden, for example on switching to the shorts, the film stops.
            _markenbereich.IsVisibleChanged += (_, _) => { if (!_markenbereich.IsVisible) AnhaltenUndStandbild(); };

            _zeitstrahlKnopf = Ansichtsknopf("Zeitstrahl", "Marken setzen und prüfen — das Spiel läuft daneben", besitzer);
            _shortsKnopf = Ansichtsknopf("Shorts", "Welche Marke in welches Short kommt — Marken zwischen den Shorts ziehen", besitzer);
            _zeitstrahlKnopf.IsChecked = true;
            _shortsKnopf.Visibility = Visibility.Collapsed;
            _zeitstrahlKnopf.Checked += (_, _) => AnsichtZeigen();
            _shortsKnopf.Checked += (_, _) => AnsichtZeigen();

            var mitte = new Grid();
            mitte.Children.Add(_markenbereich);
            mitte.Children.Add(_shortBereich);
            var unten = new StackPanel();
            unten.Children.Add(_videowahl);
            unten.Children.Add(_bauen);
            var ganz = new DockPanel { Focusable = true, FocusVisualStyle = null, Background = Brushes.Transparent };
            var ansichten = Reihe(0, _zeitstrahlKnopf, _shortsKnopf);
            ansichten.Margin = new Thickness(0, 0, 0, 8);
            DockPanel.SetDock(ansichten, Dock.Top);
            DockPanel.SetDock(unten, Dock.Bottom);
            ganz.Children.Add(ansichten);
            ganz.Children.Add(unten);
            ganz.Children.Add(mitte);
            ganz.KeyDown += (_, e) =>
            {
                if (!e.Handled && Taste(e.Key, Keyboard.Modifiers, Keyboard.FocusedElement))
                    e.Handled = true;
            };
            // The strip has no width before layout; once loaded it is drawn for real.
            ganz.Loaded += (_, _) => StrahlZeichnen();
            Ansicht = ganz;

            ShortbereichBauen();
            Leeren();
            MarkenknoepfeBauen();
            VideowahlBauen();
        }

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
            ZeigerSetzen(m.Sekunde, bildSofort: true);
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
