using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    #region Stream-Leitstand

    private void LeitstandStandZeigen()
    {
        var t = Twitch;
        // FehlendeRechte is computed even when not signed in, but only used in the last branch; an
        // empty rights list means the rights are not yet known, not that none are missing.
        var fehlend = Leitstand.FehlendeRechte(_einstellungen.TwitchRechte);
        LeitstandStand.Text = !t.Angemeldet
            ? "Twitch ist nicht angemeldet — Sitzung, Bitrate und Ausgabe gehen trotzdem (aus OBS)."
            : _einstellungen.TwitchRechte.Length == 0
                ? Sprache.T("Angemeldet als {0}. Welche Rechte die Anmeldung hat, zeigt sich beim ersten Öffnen der Leiste.", _einstellungen.TwitchBenutzer)
                : fehlend.Count == 0
                    ? Sprache.T("Angemeldet als {0} — alle Rechte für den Leitstand sind da.", _einstellungen.TwitchBenutzer)
                    : Sprache.T("Angemeldet als {0}, aber es fehlen Rechte für: {1}. Einmal neu anmelden.",
                          _einstellungen.TwitchBenutzer, string.Join(", ", fehlend));
    }

    /// <summary>Eine Twitch-Handlung aus der Leiste — Meldung ins Fenster, Fehler
    /// knapp auf diese Zeile statt ins Protokoll.</summary>
    private async Task LeitstandHandlungAsync(string was,
        Func<Twitchdienst, Task<string>> tun)
    {
        var t = Twitch;
        if (!t.Angemeldet)
        {
            LeitstandSagen(was, "Twitch ist nicht angemeldet (⚙ Kanäle).");
            return;
        }
        try
        {
            LeitstandSagen(was, await tun(t));
        }
        catch (TwitchFehler e) when (e.Status is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        {
            // Ohne das Recht nicht zu werfen, sondern sagen, was fehlt.
            LeitstandSagen(was,
                "Twitch erlaubt das dieser Anmeldung nicht — unter ⚙ Kanäle einmal ab- und neu anmelden.");
        }
        catch (Exception e)
        {
            LeitstandSagen(was, e.Message);
        }
    }

    private void LeitstandSagen(string wer, string was)
    {
        wer = Sprache.T(wer);
        was = Sprache.T(was);
        RegieMelden($"{wer}: {was}");
        // The bar shows the message for at least 8 seconds, even if MeldungSekunden is set lower.
        _leitstand?.Melden(new Twitchereignis(Ereignisart.Sonstiges, wer, was, DateTimeOffset.Now),
            Math.Max(_einstellungen.MeldungSekunden, 8));
    }

    /// <summary>«Verschieben» — die laufende Werbepause einen Takt nach hinten.</summary>
    private Task WerbungVerschiebenAsync() => LeitstandHandlungAsync("Werbung", WerbungVerschiebenAsync);

    private Task WerbungStartenAsync() => LeitstandHandlungAsync("Werbung",
        t => t.WerbungStartenAsync(60, default));

    private Task MarkerSetzenAsync() => LeitstandHandlungAsync("Marker", async t =>
        Sprache.T("gesetzt bei {0}", await t.MarkerSetzenAsync(
            $"Sendezentrale {DateTime.Now:HH:mm:ss}", default)));

    /// <summary>Clip vom Twitch-Stream — der Link geht in die Zwischenablage.</summary>
    private Task TwitchClipAsync() => LeitstandHandlungAsync("Clip", async t =>
    {
        var url = await t.ClipErstellenAsync(default);
        // A clipboard failure is swallowed so the clip is still reported with its address on the
        // line.
        try { System.Windows.Clipboard.SetText(url); } catch (Exception) { }
        return Sprache.T("angelegt — Adresse in der Zwischenablage: {0}", url);
    });

    private void LeitstandOeffnen(bool vonSelbst)
    {
        if (_leitstand != null) return;
        var e = _einstellungen;
        var bereich = SystemParameters.WorkArea;
        // Wo man ihn zuletzt abgelegt hat (gemerkt wird nur die Ecke oben links).
        var x = e.LeitstandLinks != 0 || e.LeitstandOben != 0
            ? Math.Clamp(e.LeitstandLinks, SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 120)
            : bereich.Left + bereich.Width / 2 - 350;
        var y = e.LeitstandLinks != 0 || e.LeitstandOben != 0
            ? Math.Clamp(e.LeitstandOben, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60)
            : bereich.Top + 12;
        var fenster = new Leitstandfenster(x, y, e.LeitstandGesperrt, e.LeitstandDurchklicken,
            e.LeitstandSenkrecht);
        fenster.AusrichtungGeaendert += senkrecht =>
        {
            e.LeitstandSenkrecht = senkrecht;
            LeitstandHakenNachziehen();
            EinstellungenStillSichern();
        };
        // Position changes only update the settings in memory and are written with the next save;
        // saving on every move is left out here.
        fenster.PlatzGeaendert += (l, o) =>
        {
            e.LeitstandLinks = l;
            e.LeitstandOben = o;
        };
        fenster.GesperrtGeaendert += an =>
        {
            e.LeitstandGesperrt = an;
            LeitstandHakenNachziehen();
            EinstellungenStillSichern();
        };
        fenster.DurchklickenGeaendert += an =>
        {
            e.LeitstandDurchklicken = an;
            LeitstandHakenNachziehen();
            EinstellungenStillSichern();
        };
        fenster.WerbungVerschieben += () => _ = WerbungVerschiebenAsync();
        fenster.WerbungStarten += () => _ = WerbungStartenAsync();
        fenster.MarkerSetzen += () => _ = MarkerSetzenAsync();
        fenster.ClipErstellen += () => _ = TwitchClipAsync();
        fenster.Closed += (_, _) =>
        {
            // A window closed by LeitstandSchliessen or LeitstandBeenden has already been
            // detached, so only a bar closed by the user itself clears the state and saves here; a
            // newer bar is never touched by an old one closing.
            if (_leitstand != fenster) return;
            _leitstand = null;
            _leitstandVonSelbst = false;
            e.LeitstandAn = false;
            LeitstandHakenNachziehen();
            EinstellungenStillSichern();
        };
        _leitstand = fenster;
        _leitstandVonSelbst = vonSelbst;
        e.LeitstandAn = true;
        // The field and LeitstandAn are set before Show so that Show can run with the bar already
        // registered; if Show throws, both are rolled back and nothing is saved.
        try { fenster.Show(); }
        catch (Exception ex)
        {
            _leitstand = null;
            e.LeitstandAn = false;
            Fehler("Leitstand", ex);
            return;
        }

        // Resetting to MinValue makes the next Twitch query due at once, so the freshly opened bar
        // gets current data without waiting a full interval.
        _twitchGefragt = DateTime.MinValue;
        LeitstandHakenNachziehen();
        RegieMelden(vonSelbst ? "Leitstand geöffnet (Live-Szene)." : "Leitstand geöffnet.");
    }

    private void LeitstandSchliessen()
    {
        var l = _leitstand;
        if (l == null) return;
        // The field is cleared before Close so the Closed handler sees a different window and
        // skips its own cleanup and save.
        _leitstand = null;
        _leitstandVonSelbst = false;
        _einstellungen.LeitstandAn = false;
        try { l.Close(); } catch (InvalidOperationException) { }
        LeitstandHakenNachziehen();
    }

    /// <summary>Die Leiste endgültig weg — Takt angehalten, Fenster zu, Eventsub getrennt.</summary>
    private void LeitstandBeenden()
    {
        // The timer stops first so no tick reaches the bar or the Eventsub connection while they
        // are being torn down.
        _leitstandTakt.Stop();
        var l = _leitstand;
        _leitstand = null;
        try { l?.Close(); } catch (InvalidOperationException) { }
        if (_eventsub is { } e)
        {
            _eventsub = null;
            // Disposal is not awaited, so shutdown does not wait for the connection to close; its
            // errors are not observed here.
            _ = e.DisposeAsync().AsTask();
        }
    }

    /// <summary>Die Steuerungszeile sagt Ja und Nein zu denselben Schaltern.</summary>
    private void LeitstandHakenNachziehen()
    {
        foreach (var (name, an) in new[]
        {
            (nameof(_einstellungen.LeitstandAn), _einstellungen.LeitstandAn),
            (nameof(_einstellungen.LeitstandGesperrt), _einstellungen.LeitstandGesperrt),
            (nameof(_einstellungen.LeitstandDurchklicken), _einstellungen.LeitstandDurchklicken),
            (nameof(_einstellungen.LeitstandSenkrecht), _einstellungen.LeitstandSenkrecht),
        })
        {
            // Only boxes whose state differs are set, so setting them does not re-fire change
            // handlers in a loop; names without a field are skipped.
            if (_felder.TryGetValue(name, out var f) && f is System.Windows.Controls.CheckBox c
                && c.IsChecked != an) c.IsChecked = an;
        }
    }

    /// <summary>
    /// Failures to save are reported on the Regie line instead of being thrown, because this runs
    /// from window event handlers.
    /// </summary>
    private void EinstellungenStillSichern()
    {
        // Was beim Start nicht lesbar war, wird auch nicht beim Schalten geschrieben.
        if (!_stand.DarfSpeichern) return;
        try { EinstellungenSpeicher.Speichern(_einstellungen); }
        catch (Exception ex) { RegieMelden(Sprache.T("Leitstand: Einstellungen nicht gespeichert — {0}", ex.Message)); }
    }

    /// <summary>Like &amp; Abo sofort einblenden lassen.</summary>
    private void LikeAboJetzt()
    {
        // Only the counter is raised; whatever reads it shows the overlay in the scenes holding
        // the element.
        _likeAboZaehler++;
        Melden("Like & Abo wird eingeblendet — in den Szenen, in denen das Element liegt.");
    }

    /// <summary>Baut die Einstellungen des Like-&amp;-Abo-Elements im Elementteil auf.</summary>
    private void LikeelementZeigen(Overlaydesign d, Designelement? el)
    {
        static WrapPanel Mit(UIElement feld, string einheit)
        {
            var reihe = new WrapPanel();
            reihe.Children.Add(feld);
            reihe.Children.Add(Wort(einheit));
            return reihe;
        }
        static System.Windows.Controls.TextBlock Wort(string w) => new()
        { Text = w, VerticalAlignment = VerticalAlignment.Center };

        if (ElementTeilLike is null) return;
        ElementTeilLike.Children.Clear();
        if (el is null || el.Typ != "likeabo") return;
        // An element without Like settings gets defaults here, so the editor and the handlers
        // below can rely on a non-null object.
        el.Like ??= new Likeangaben();
        var a = el.Like;
        // The flag marks that fields are being filled by code, so change handlers can tell this
        // from edits by the user; finally clears it even when building throws.
        _likeWirdGesetzt = true;
        try
        {
            var f = Feldgitter();
            var text = new TextBox
            {
                Text = Likeabo.Text(el), ToolTip = "Der Text des Hinweises",
            };
            // Übernimmt den Hinweistext ins Element und speichert; ohne «auchGleich» nur, wenn er
            // sich geändert hat.
            void GeaendertSchreiben(bool auchGleich)
            {
                var neu = text.Text.Trim();
                if (!auchGleich && neu == el.Text.Trim()) return;
                el.Text = neu;
                GeaendertJetzt();
            }
            text.LostFocus += (_, _) => GeaendertSchreiben(false);
            Zeile(f, "Text", text);
            Zeile(f, "Stil", AuswahlEintragen(Likeabo.Textstile, a.Textstil,
                v => a.Textstil = v, "Wie der Text aussieht"));
            Zeile(f, "Ablauf", AuswahlEintragen(Likeabo.Ablaeufe, a.Ablauf,
                v => a.Ablauf = v, "Wie der Text erscheint und wieder geht"));
            var inhalt = new ComboBox { ToolTip = "Nur Text oder Text mit Symbolen" };
            inhalt.Items.Add("Text und Symbol");
            inhalt.Items.Add("Nur Text");
            inhalt.SelectedIndex = a.MitSymbol ? 0 : 1;
            Zeile(f, "Inhalt", inhalt);

            var symGrid = Feldgitter();
            var symReihe = new WrapPanel();
            foreach (var (kennung, anzeige) in Likeabo.Symbolarten)
            {
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = anzeige,
                    Margin = new Thickness(0, 0, 12, 0),
                    IsChecked = a.Symbole.Contains(kennung, StringComparer.OrdinalIgnoreCase),
                };
                cb.Click += (_, _) =>
                {
                    // The list is rebuilt without this entry (case-insensitive) and re-added only
                    // when checked, so a kind never appears twice in Symbole.
                    var bestellt = a.Symbole
                        .Where(s => !string.Equals(s, kennung, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (cb.IsChecked == true) bestellt.Add(kennung);
                    a.Symbole = bestellt;
                    GeaendertJetzt();
                };
                symReihe.Children.Add(cb);
            }
            Zeile(symGrid, "Symbole", symReihe);
            var bewegung = AuswahlEintragen(Likeabo.Bewegungen, a.Bewegung,
                v => a.Bewegung = v, "Wie sich die flachen Symbole bewegen — die 3D-Symbole haben ihre eigene Bewegung");
            var haut = AuswahlEintragen(Likeabo.Haut.Select(h => (h.Item1, h.Item2)).ToArray(),
                a.Haut, v => a.Haut = v, "Hautton der Knet-Hand");
            // Start empty so ZeilenZeigen, captured by the Symbolstil handler, has arrays to work
            // with before the rows exist.
            UIElement[] bewegungZeile = [], hautZeile = [];
            var symStil = AuswahlEintragen(Likeabo.Symbolstile,
                a.Symbolstil, v =>
                {
                    a.Symbolstil = v;
                    ZeilenZeigen();
                }, "Linie, Flach, Sticker, Plakette, Pixel — oder 3D");
            Zeile(symGrid, "Symbolstil", symStil);
            bewegungZeile = ZeileGeben(symGrid, "Bewegung", bewegung);
            hautZeile = ZeileGeben(symGrid, "Haut", haut);

            static void BewegungSetzen(bool an, UIElement?[]? zeilen)
            {
                if (zeilen == null) return;
                foreach (var z in zeilen)
                    if (z != null) z.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
            }
            // 3D-Symbole haben ihre eigene Bewegung — die Wahl der flachen Symbole
            // greift dort nicht; dafür zeigt sich die Haut der Knet-Hand.
            void ZeilenZeigen()
            {
                // Motion applies only to flat symbols and skin only to the 3D hand, so exactly one
                // of the two rows is visible.
                var dreiD = Likeabo.Ist3d(a.Symbolstil);
                BewegungSetzen(!dreiD, bewegungZeile);
                BewegungSetzen(dreiD, hautZeile);
            }
            ZeilenZeigen();
            var farbe = new TextBox
            {
                Width = 90, Text = a.Farbe,
                ToolTip = "Farbe der Symbole als #RRGGBB — leer = Akzentfarbe des Designs",
            };
            farbe.LostFocus += (_, _) =>
            {
                a.Farbe = farbe.Text.Trim();
                GeaendertJetzt();
            };
            Zeile(symGrid, "Farbe", farbe);
            Zeile(symGrid, "Grösse Symbole", Zahlfeld(a.Symbolgroesse,
                v => a.Symbolgroesse = v, "Grösse der Symbole — unabhängig vom Text"));
            symGrid.Visibility = a.MitSymbol ? Visibility.Visible : Visibility.Collapsed;
            inhalt.SelectionChanged += (_, _) =>
            {
                a.MitSymbol = inhalt.SelectedIndex == 0;
                symGrid.Visibility = a.MitSymbol ? Visibility.Visible : Visibility.Collapsed;
                GeaendertJetzt();
            };

            var groesse = Feldgitter();
            Zeile(groesse, "Grösse Text", Zahlfeld(a.Textgroesse, v => a.Textgroesse = v,
                "Grösse des Texts — unabhängig von den Symbolen"));
            var auto = new System.Windows.Controls.CheckBox
            {
                Content = "automatisch", IsChecked = a.Automatisch,
                ToolTip = "Aus = nur auf Knopfdruck («Jetzt zeigen», Stream Deck /regie/likeabo)",
            };
            Zeile(groesse, "Zeitsteuerung", auto);

            var zeit = Feldgitter();
            Zeile(zeit, "Erstes Mal", Mit(Zahlfeld(a.ErstesNach, v => a.ErstesNach = v, 0, 240,
                "Minuten nach dem Live-Beginn"), " Min. nach Live-Beginn"));
            Zeile(zeit, "Wiederholen", Mit(Zahlfeld(a.Minuten, v => a.Minuten = v, 1, 240,
                "Abstand in Minuten"), " Min. Abstand"));
            Zeile(zeit, "Höchstens", Mit(Zahlfeld(a.Hoechstens, v => a.Hoechstens = v, 0, 99,
                "Wie oft je Sendung — 0 = ohne Grenze"), " Mal je Sendung"));
            zeit.Visibility = a.Automatisch ? Visibility.Visible : Visibility.Collapsed;
            auto.Click += (_, _) =>
            {
                a.Automatisch = auto.IsChecked == true;
                zeit.Visibility = a.Automatisch ? Visibility.Visible : Visibility.Collapsed;
                GeaendertJetzt();
            };

            var dauer = Feldgitter();
            Zeile(dauer, "Dauer", Mit(Zahlfeld(a.Sekunden, v => a.Sekunden = v, 3, 60,
                "Wie lange der Hinweis steht"), " Sekunden"));
            var jetzt = new WpfButton
            {
                Content = "Jetzt zeigen",
                Padding = new Thickness(12, 3, 12, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Blendet den Hinweis im Stream sofort ein — wie /regie/likeabo vom Stream Deck",
            };
            jetzt.Click += (_, _) => LikeAboJetzt();
            Zeile(dauer, string.Empty, jetzt);

            ElementTeilLike.Children.Add(f);
            ElementTeilLike.Children.Add(symGrid);
            ElementTeilLike.Children.Add(groesse);
            ElementTeilLike.Children.Add(zeit);
            ElementTeilLike.Children.Add(dauer);
        }
        finally
        {
            _likeWirdGesetzt = false;
        }
    }

    /// <summary>Speichert eine Änderung am Like-&amp;-Abo-Element gleich und zeichnet die Bühne neu —
    /// nicht, solange der Elementteil gefüllt wird.</summary>
    private void GeaendertJetzt()
    {
        if (_likeWirdGesetzt || OverlayGewaehlt is not { } d) return;
        OverlayDesignSpeichern(d);
        BuehneZeigen();
    }

    /// <summary>Eine Auswahlliste aus (Wert, Anzeige); die Wahl geht an <paramref name="setzen"/> und wird gespeichert.</summary>
    private ComboBox AuswahlEintragen((string, string)[] liste, string jetzt, Action<string> setzen, string tipp)
    {
        var box = new ComboBox { ToolTip = tipp };
        foreach (var (wert, anzeige) in liste)
            box.Items.Add(new ComboBoxItem { Content = anzeige, Tag = wert });
        // A stored value that matches no entry selects the first one; the handler comes after
        // this, so the first selection saves nothing.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == jetzt) ?? box.Items[0];
        box.SelectionChanged += (_, _) =>
        {
            if (_likeWirdGesetzt || box.SelectedItem is not ComboBoxItem { Tag: string wert }) return;
            setzen(wert);
            GeaendertJetzt();
        };
        return box;
    }

    /// <summary>Ein Regler für eine Grösse in Prozent (30–300, in Fünferschritten); übernommen beim Loslassen.</summary>
    private FrameworkElement Zahlfeld(int wert, Action<int> setzen, string tipp)
    {
        var feld = new DockPanel { ToolTip = tipp };
        // The label shows the stored value even outside the slider's range; the slider itself is
        // clamped.
        var anzeige = new TextBlock
        {
            Width = 48, Text = $"{wert} %", TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(anzeige, Dock.Right);
        var regler = new Slider
        {
            Minimum = 30, Maximum = 300, Value = Math.Clamp(wert, 30, 300),
            TickFrequency = 5, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center,
        };
        regler.ValueChanged += (_, _) => anzeige.Text = $"{(int)regler.Value} %";
        void Uebernehmen()
        {
            if (_likeWirdGesetzt || (int)regler.Value == wert) return;
            wert = (int)regler.Value;
            setzen(wert);
            GeaendertJetzt();
        }
        regler.PreviewMouseLeftButtonUp += (_, _) => Uebernehmen();
        regler.LostKeyboardFocus += (_, _) => Uebernehmen();
        feld.Children.Add(anzeige);
        feld.Children.Add(regler);
        return feld;
    }

    /// <summary>Ein Zahlenfeld von <paramref name="min"/> bis <paramref name="max"/>; übernommen beim Verlassen.</summary>
    private TextBox Zahlfeld(int wert, Action<int> setzen, int min, int max, string tipp)
    {
        var feld = new TextBox
        {
            Width = 50, Text = wert.ToString(System.Globalization.CultureInfo.InvariantCulture), ToolTip = tipp,
        };
        feld.LostFocus += (_, _) =>
        {
            // Unreadable input falls back to the last value; the field shows what was kept.
            var neu = int.TryParse(feld.Text.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, min, max) : wert;
            feld.Text = neu.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_likeWirdGesetzt || neu == wert) return;
            wert = neu;
            setzen(neu);
            GeaendertJetzt();
        };
        return feld;
    }

    /// <summary>Wie <see cref="Zeile(Grid, string, UIElement)"/>, gibt aber Beschriftung und Feld
    /// zurück, damit die ganze Zeile ein- und ausgeblendet werden kann.</summary>
    private UIElement[] ZeileGeben(Grid g, string name, UIElement feld)
    {
        Zeile(g, name, feld);
        // Zeile appends the label and the field as the last two children of the grid.
        return [g.Children[g.Children.Count - 2], g.Children[g.Children.Count - 1]];
    }

    #endregion

    #region Stream-Regie: Liveszenen

    /// <summary>Die Liveszenen-Zeile wird im Takt nachgezogen.</summary>
    private void LiveszenenEinrichten()
    {
        _liveszenenTakt.Tick += (_, _) => LiveszenenZeigen();
        _liveszenenTakt.Start();
    }

    private IReadOnlyList<Designszene> Liveszenen()
    {
        // No live scenes unless a show is selected and streaming or recording is active; fewer
        // than two switchable scenes give no row, since there is nothing to switch between.
        if (_sendung == null || !(_streamAktiv || _aufnahmeSendung)) return [];
        var d = DesignFuer(_sendung);
        if (d == null) return [];
        var szenen = Uebergaenge.Umschaltbar(d.Szenen);
        return szenen.Count < 2 ? [] : szenen;
    }

    /// <summary>Eine Schaltfläche je umschaltbarer Szene der laufenden Sendung — die
    /// aktive hervorgehoben, die Tasten der Szenen global angemeldet. Neu gebaut wird
    /// nur, wenn sich die Szenen oder die aktive Szene ändern.</summary>
    private void LiveszenenZeigen()
    {
        if (RegieLiveszenenreihe == null) return;
        var szenen = Liveszenen();
        // The key joins names, keys and the active scene; the row and the global keys are rebuilt
        // only when it changes, not on every tick.
        var stand = string.Join("|", szenen.Select(s => s.Name + "·" + s.Taste)) + "#" + _aktiveSzene;
        if (stand == _liveszenenStand) return;
        _liveszenenStand = stand;

        RegieLiveszenenreihe.Children.Clear();
        foreach (var s in szenen)
        {
            var aktiv = Gleich(_aktiveSzene, s.Name.Trim());
            var frei = string.Equals(s.Rolle, "frei", StringComparison.OrdinalIgnoreCase);
            var inhalt = new System.Windows.Controls.StackPanel();
            var obere = new System.Windows.Controls.DockPanel();
            if (s.Taste.Length > 0)
            {
                var taste = new System.Windows.Controls.TextBlock
                {
                    Text = s.Taste, FontSize = 10, Margin = new Thickness(10, 0, 0, 0),
                    Foreground = (Brush)FindResource("MutedBrush"),
                };
                System.Windows.Controls.DockPanel.SetDock(taste, System.Windows.Controls.Dock.Right);
                obere.Children.Add(taste);
            }
            obere.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = s.Name.Trim(), FontWeight = aktiv ? FontWeights.SemiBold : FontWeights.Normal,
            });
            inhalt.Children.Add(obere);
            if (frei)
                inhalt.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = s.Sekunden > 0 ? Sprache.T("frei · {0} s, dann zurück", s.Sekunden) : Sprache.T("frei"),
                    FontSize = 10, Foreground = (Brush)FindResource("MutedBrush"),
                });
            var schalter = new WpfButton
            {
                Content = inhalt, MinWidth = 150, Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 6), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Tag = s.Name.Trim(), ToolTip = Sprache.T("In «{0}» umschalten", s.Name.Trim()),
            };
            if (aktiv)
            {
                schalter.BorderBrush = (Brush)FindResource("AccentBrush");
                schalter.BorderThickness = new Thickness(2);
            }
            // A local copy for the click handler, so each button switches to its own scene.
            var szene = s;
            schalter.Click += async (_, _) => await LiveszeneSchaltenAsync(szene);
            RegieLiveszenenreihe.Children.Add(schalter);
        }
        RegieLiveszenen.Visibility = szenen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TastenAnmelden(szenen);
    }

    /// <summary>Die Tasten der sichtbaren Szenen als globale Tasten anmelden; Tasten,
    /// die ein anderes Programm schon hat, werden gemeldet.</summary>
    private void TastenAnmelden(IReadOnlyList<Designszene> szenen)
    {
        // Scenes without a key register nothing; with no keys at all the existing registration is
        // cleared but the object kept.
        var tasten = szenen.Select(s => s.Taste).Where(t => t.Length > 0).ToList();
        if (tasten.Count == 0)
        {
            _globaltasten?.Leeren();
            return;
        }
        if (_globaltasten == null)
        {
            _globaltasten = new Globaltasten(this);
            _globaltasten.Gedrueckt += taste =>
                Dispatcher.InvokeAsync(() => GlobaltasteAsync(taste));
        }
        var belegt = _globaltasten.Setzen(tasten);
        if (belegt.Count > 0)
            RegieMelden(Sprache.T("Taste belegt (ein anderes Programm hat sie): {0}", string.Join(", ", belegt)));
    }

    /// <summary>Eine globale Taste kam: die Liveszene mit dieser Taste schalten.</summary>
    private async Task GlobaltasteAsync(string? taste)
    {
        if (Liveszenen().FirstOrDefault(s => string.Equals(s.Taste, taste, StringComparison.OrdinalIgnoreCase)) is { } szene)
            await LiveszeneSchaltenAsync(szene);
    }

    private async Task<string> LiveszeneSchaltenAsync(Designszene s)
    {
        if (_obs?.Verbunden != true)
        {
            Melden("OBS ist nicht verbunden.");
            return Sprache.T("OBS ist nicht verbunden.");
        }
        // Switching is refused while the start or end sequence runs, so it does not fight those
        // scene changes.
        if (_ablaufLaeuft || _endeLaeuft) return Sprache.T("Gerade läuft Start oder Ende.");
        var name = s.Name.Trim();
        var vorher = _aktiveSzene;
        try
        {
            // The transition is set before the scene change so OBS uses it for this switch; if OBS
            // lacks it, the switch still goes ahead with its current transition.
            if (!await _obs.SzenenuebergangSetzenAsync(name, Uebergaenge.ObsArt(s.Uebergang),
                    s.UebergangMs, default))
                RegieMelden(Sprache.T("Übergang «{0}» gibt es in OBS nicht — es bleibt der von OBS.", s.Uebergang));
            await _obs.SzeneSetzenAsync(name, default);
            _aktiveSzene = name;
            var live = string.Equals(s.Rolle, "live", StringComparison.OrdinalIgnoreCase);
            if (live)
            {
                _variantenwahl["live"] = name;
                VariantenZeigen();
            }
            RegieMelden(Sprache.T("Szene: {0}", name));
            // A non-live scene gets the previous scene as its return target, a live scene none.
            FreiZurueckPlanen(s, live ? null : vorher);
            // Clearing the stored key forces the row to be rebuilt even if the tick already
            // matched it.
            _liveszenenStand = string.Empty;
            LiveszenenZeigen();
            RegieKnoepfeZeigen();
            return name;
        }
        catch (Exception e)
        {
            RegieMelden(Sprache.T("Umschalten auf «{0}»: {1}", name, e.Message));
            return e.Message;
        }
    }

    #endregion
}
