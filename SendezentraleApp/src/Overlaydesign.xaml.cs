/*
 * Builds WPF controls in code for four areas: the «sozial» element of an overlay design, the
 * social channel list in the settings, the games catalogue, and the row of spontaneous buttons
 * under the stage. Channel edits change the shared list _einstellungen.Sozialkanaele and go
 * through SozialGeaendert. That method saves the settings, lets Sozialkanaele.Nachziehen update
 * every design in OverlayListe, saves each design it changed and redraws the stage. Element edits
 * go through SozialelementGeaendert instead and affect only the one design. Games are refreshed
 * once on a background task and shown on the UI thread through the Dispatcher. A spontaneous
 * button's position in Planung.Spontanknoepfe gives the number in its Stream Deck address, so
 * moving or removing a button changes the addresses of the others.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Spiele;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

// Overlay-Designer (Sozial-Element und Sozial-Kanaele), der Spielekatalog
// und die Reihe der Spontan-Knoepfe.
public partial class MainWindow
{
    // Das Element «Sozial» eines Designs: welche Kanaele es zeigt und wie.
    private void SozialelementZeigen(Overlaydesign d, Designelement? el)
    {
        // If the panel does not exist, nothing is built and nothing else here runs.
        if (ElementTeilSozial is null) return;
        // The old controls are always removed first, so a null element or an element of another
        // type leaves the panel empty.
        ElementTeilSozial.Children.Clear();
        if (el is null || el.Typ != "sozial") return;

        // The flag is true only while the controls are being built; the finally block resets it
        // even if building throws.
        _sozialWirdGesetzt = true;
        try
        {
            Grid gitter = Feldgitter();

            var kanaele = new StackPanel();
            if (_einstellungen.Sozialkanaele.Count == 0)
                kanaele.Children.Add(new TextBlock
                {
                    Text = "Keine Kanäle — ⚙ Einstellungen → Kanäle → «Sozial-Kanäle».",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("MutedBrush"),
                    FontSize = 12
                });
            // Channels with blank names are skipped. The hint above appears only when the list is
            // completely empty, so a list holding only blank names shows neither the hint nor a
            // checkbox.
            foreach (Sozialeintrag k in _einstellungen.Sozialkanaele.Where(k => k.Name.Trim().Length > 0))
            {
                // Keys are compared case-insensitively everywhere below, both when reading and
                // when editing the selection.
                string schluessel = Sozialkanaele.Schluessel(k);
                // Shows the translated display name of the platform whose id matches
                // case-insensitively, and falls back to the raw platform id when no platform
                // matches.
                string plattform = Sozialplattformen.Alle
                    .FirstOrDefault(p => string.Equals(p.Kennung, k.Plattform, StringComparison.OrdinalIgnoreCase))
                    ?.Anzeige is { } bezeichnung ? Sprache.T(bezeichnung) : k.Plattform;
                // A null selection means «all channels», so with no stored selection every box
                // starts checked.
                var cb = new CheckBox
                {
                    Content = plattform + " · " + k.Name.Trim(),
                    Margin = new Thickness(0, 0, 0, 2),
                    IsChecked = el.Sozialauswahl is null
                        || el.Sozialauswahl.Contains(schluessel, StringComparer.OrdinalIgnoreCase)
                };
                cb.Click += (_, _) =>
                {
                    // The first click on a design with a null selection creates a list of every
                    // channel key, including blank-named ones, and edits that list. Later clicks
                    // edit the list stored on the element.
                    var auswahl = el.Sozialauswahl ?? [.. _einstellungen.Sozialkanaele.Select(Sozialkanaele.Schluessel)];
                    // Checking a box never adds a key twice; unchecking removes every
                    // case-insensitive match.
                    if (cb.IsChecked == true)
                    {
                        if (!auswahl.Contains(schluessel, StringComparer.OrdinalIgnoreCase))
                            auswahl.Add(schluessel);
                    }
                    else auswahl.RemoveAll(x => string.Equals(x, schluessel, StringComparison.OrdinalIgnoreCase));
                    // Die volle Reihe ist «der Haufen», nicht «nur diese» — sonst kommt die
                    // Auswahl bei der Wiedereroeffnung still als das Kaestchen zurueck, das
                    // man angekreuzt hatte.
                    el.Sozialauswahl = auswahl.Count == 0
                        || auswahl.Count(x => _einstellungen.Sozialkanaele.Any(k
                            => string.Equals(Sozialkanaele.Schluessel(k), x, StringComparison.OrdinalIgnoreCase)))
                            == _einstellungen.Sozialkanaele.Count(Sozialkanaele.Pflicht)
                        ? null : auswahl;
                    // The assignment above also turns an empty list into null, so unchecking the
                    // last box shows all channels again. The full-set test counts the entries that
                    // match an existing channel and compares that with the number of channels
                    // passing Sozialkanaele.Pflicht. Example: with three such channels, unchecking
                    // one and checking it again gives 3 == 3, so the selection is stored as null.
                    SozialelementGeaendert(d);
                };
                kanaele.Children.Add(cb);
            }
            // Zeile puts the list of checkboxes into the grid as one labelled row.
            Zeile(gitter, "Kanäle", kanaele);

            var anzeige = new ComboBox
            {
                ToolTip = "Alle dauernd · Laufband · nacheinander (je Kanal X Sekunden) · im Takt (alle X Minuten für Y Sekunden)"
            };
            foreach ((string kennung, string bedeutung) in Sozialkanaele.Anzeigen)
                anzeige.Items.Add(new ComboBoxItem { Content = bedeutung, Tag = kennung });
            // An empty or blank display mode counts as «dauernd». The local variable jetzt is
            // shared by Zeiten and the selection handler, so both always see the current mode.
            string jetzt = el.Sozialanzeige.Trim().Length > 0 ? el.Sozialanzeige : "dauernd";
            // An unknown stored mode selects the first entry on screen only; the element keeps its
            // stored value until the user picks a mode.
            anzeige.SelectedItem = anzeige.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(it => (string?)it.Tag == jetzt) ?? (object)anzeige.Items[0];
            Zeile(gitter, "Anzeige", anzeige);

            // The seconds and minutes boxes are created once and reused each time Zeiten rebuilds
            // the row, so their handlers and typed text survive a mode change.
            var sek = new TextBox { Width = 50, Text = el.Sozialsekunden.ToString(CultureInfo.InvariantCulture), ToolTip = "Sekunden" };
            var min = new TextBox { Width = 50, Text = el.Sozialminuten.ToString(CultureInfo.InvariantCulture), ToolTip = "Minuten" };
            var zeiten = new WrapPanel { Orientation = Orientation.Horizontal };
            void Zeiten()
            {
                // The inner panels are emptied before the outer one. A WPF element can have only
                // one parent, and re-adding sek or min while they still sit in an old panel would
                // throw.
                foreach (StackPanel teil in zeiten.Children.OfType<StackPanel>()) teil.Children.Clear();
                zeiten.Children.Clear();
                // The time row shows only for «nacheinander» and «Takt»; for every other mode it
                // collapses.
                zeiten.Visibility = jetzt == Sozialkanaele.Nacheinander || jetzt == Sozialkanaele.Takt
                    ? Visibility.Visible : Visibility.Collapsed;
                if (jetzt == Sozialkanaele.Nacheinander)
                    zeiten.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0), Children =
                    {
                        sek, new TextBlock { Text = "  " + Sprache.T("Sekunden je Kanal"), Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center }
                    } });
                else if (jetzt == Sozialkanaele.Takt)
                {
                    // In «Takt» mode the minutes box and the seconds box both appear; the same
                    // seconds box used by «nacheinander» gets a different label here.
                    zeiten.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0), Children =
                    {
                        new TextBlock { Text = Sprache.T("Alle "), Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center },
                        min,
                        new TextBlock { Text = Sprache.T(" Minuten"), Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center }
                    } });
                    zeiten.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children =
                    {
                        sek, new TextBlock { Text = "  " + Sprache.T("Sekunden zu sehen"), Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center }
                    } });
                }
            }
            // Ein Zahlenfeld: beim Verlassen auf den erlaubten Bereich bringen und uebernehmen.
            void Zahlfeld(TextBox feld, Action<int> setzen, int von, int bis)
            {
                // Text that does not parse is left as it is and changes nothing. Example: typing
                // 900 in the seconds box clamps it to 600, writes 600 back into the box, stores it
                // and saves.
                feld.LostFocus += (_, _) =>
                {
                    if (!int.TryParse(feld.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int wert)) return;
                    wert = Math.Clamp(wert, von, bis);
                    feld.Text = wert.ToString(CultureInfo.InvariantCulture);
                    setzen(wert);
                    SozialelementGeaendert(d);
                };
            }
            anzeige.SelectionChanged += (_, _) =>
            {
                // Ignores items without a tag and the mode that is already active, so only a real
                // change rebuilds the row and saves.
                if (anzeige.SelectedItem is not ComboBoxItem it || (string?)it.Tag is not { } k || k == jetzt) return;
                jetzt = k;
                el.Sozialanzeige = k;
                Zeiten();
                SozialelementGeaendert(d);
            };
            // Seconds are kept in the range 2 to 600, minutes in the range 1 to 240.
            Zahlfeld(sek, wert => el.Sozialsekunden = wert, 2, 600);
            Zahlfeld(min, wert => el.Sozialminuten = wert, 1, 240);
            // The first layout is built after the handlers are attached, from the mode read above.
            Zeiten();
            Zeile(gitter, string.Empty, zeiten);

            ElementTeilSozial.Children.Add(gitter);
        }
        finally { _sozialWirdGesetzt = false; }
    }

    /// <summary>
    /// Updates the design from the settings first, then saves it and redraws the stage, so the
    /// stage shows what was saved.
    /// </summary>
    private void SozialelementGeaendert(Overlaydesign d)
    {
        // Ein Kanal, der erst in der Fensterleiste angelegt wurde, steht sofort im
        // Design drin — sonst zeigt das Haekchen daneben «an» und die Buehne schweigt.
        Sozialkanaele.Nachziehen(d, _einstellungen);
        OverlayDesignSpeichern(d);
        BuehneZeigen();
    }

    // Die Kanaele, die das Feld «Sozial» einblendet — in der gesetzten Reihenfolge.
    private void SozialkanaeleZeigen()
    {
        // Rebuilds the whole settings list from the current order; each button below relies on
        // that rebuild.
        if (Sozialkanalliste is null) return;
        Sozialkanalliste.Children.Clear();
        if (_einstellungen.Sozialkanaele.Count == 0)
            Sozialkanalliste.Children.Add(new TextBlock
            {
                Text = "Noch kein Kanal — «Vorschläge übernehmen» oder «+ Kanal».",
                FontSize = 11, Foreground = (Brush)FindResource("MutedBrush")
            });
        // The index is copied into zeigt because a for-loop variable is a single variable shared
        // by all closures; without the copy, every button would see the final count.
        for (int nr = 0; nr < _einstellungen.Sozialkanaele.Count; nr++)
        {
            Sozialeintrag eintrag = _einstellungen.Sozialkanaele[nr];
            int zeigt = nr;
            var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

            var entfernen = new Button
            {
                Content = "✕",
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Kanal entfernen — aus allen Designs"
            };
            entfernen.Click += (_, _) =>
            {
                // Removing by index is correct only because each change redraws the list, so zeigt
                // always matches the channel's current position.
                _einstellungen.Sozialkanaele.RemoveAt(zeigt);
                SozialGeaendert();
            };
            DockPanel.SetDock(entfernen, Dock.Right);
            zeile.Children.Add(entfernen);

            // Die Reihenfolge in der Leiste abzutippen ist nicht zuzumuten — ein Druck
            // schiebt den Kanal eine Stelle nach vorn.
            var hoch = new Button
            {
                Content = "▲",
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Weiter nach vorn — die Reihenfolge der Sozial-Zeile",
                IsEnabled = zeigt > 0
            };
            // The button is disabled at position 0, so zeigt - 1 is never negative when this swap
            // runs.
            hoch.Click += (_, _) =>
            {
                (_einstellungen.Sozialkanaele[zeigt - 1], _einstellungen.Sozialkanaele[zeigt])
                    = (_einstellungen.Sozialkanaele[zeigt], _einstellungen.Sozialkanaele[zeigt - 1]);
                SozialGeaendert();
            };
            DockPanel.SetDock(hoch, Dock.Right);
            zeile.Children.Add(hoch);

            var plattform = new ComboBox { Width = 130, Margin = new Thickness(0, 0, 6, 0) };
            foreach (Sozialplattform sp in Sozialplattformen.Alle)
                plattform.Items.Add(new ComboBoxItem { Content = sp.Anzeige, Tag = sp.Kennung });
            // An unknown platform shows the first entry, but the stored platform stays unchanged
            // until the user picks one.
            plattform.SelectedItem = plattform.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(it => (string?)it.Tag == eintrag.Plattform) ?? (object)plattform.Items[0];
            plattform.SelectionChanged += (_, _) =>
            {
                // Without this guard, selecting the same platform again would save and redraw for
                // nothing.
                if (plattform.SelectedItem is not ComboBoxItem it || it.Tag is not string k
                    || k == eintrag.Plattform) return;
                eintrag.Plattform = k;
                SozialGeaendert(neuZeigen: false);         // die Pille steht anders da, die Zeile nicht
            };
            DockPanel.SetDock(plattform, Dock.Left);
            zeile.Children.Add(plattform);

            var name = new TextBox { Text = eintrag.Name, ToolTip = "Der Name dort — so steht er in der Sozial-Zeile" };
            // Der Schluessel traegt den Namen mit — ein Design, das ihn anders hat stehen
            // lassen, wuerde zu einem Kanal zurueckkehren, den es nicht mehr gibt.
            name.LostFocus += (_, _) =>
            {
                // The name is trimmed before it is compared, so adding only spaces counts as no
                // change.
                string neu = name.Text.Trim();
                if (neu == eintrag.Name) return;
                // The channel key is taken once before the rename and once after it. Every
                // design's explicit selection is then rewritten case-insensitively from the old
                // key to the new one; null selections mean «all» and need no rewrite.
                string wasEr = Sozialkanaele.Schluessel(eintrag);
                eintrag.Name = neu;
                string wasNun = Sozialkanaele.Schluessel(eintrag);
                foreach (Overlaydesign d in OverlayListe.Items.OfType<Overlaydesign>())
                    foreach (Designelement el in d.Elemente.Where(x => x.Sozialauswahl is not null))
                        for (int i = 0; i < el.Sozialauswahl!.Count; i++)
                            if (el.Sozialauswahl[i].Equals(wasEr, StringComparison.OrdinalIgnoreCase)) el.Sozialauswahl[i] = wasNun;
                // No redraw here, so the text box the user is typing in is not replaced.
                SozialGeaendert(neuZeigen: false);
            };
            zeile.Children.Add(name);

            Sozialkanalliste.Children.Add(zeile);
        }
    }

    private void SozialkanalDazu_Click(object sender, RoutedEventArgs e)
    {
        // A new channel starts with the platform «instagram» and an empty name. Until it gets a
        // name, element views skip it.
        _einstellungen.Sozialkanaele.Add(new Sozialeintrag { Plattform = "instagram" });
        SozialGeaendert();
    }

    private void SozialVorschlaege_Click(object sender, RoutedEventArgs e)
    {
        // Only what Vorschlaege returns is added; the message reports how many entries that was,
        // or that there was nothing new.
        var neu = Sozialkanaele.Vorschlaege(_einstellungen);
        _einstellungen.Sozialkanaele.AddRange(neu);
        SozialGeaendert();
        Melden(neu.Count == 0 ? "Nichts Neues — alles, was die Einstellungen wissen, steht schon da."
            : Sprache.T("{0} Kanal/Kanäle übernommen.", neu.Count));
    }

    // Einstellungen sichern, die Anzeige der Designs ziehen nach und die Buehne zieht mit.
    private void SozialGeaendert(bool neuZeigen = true)
    {
        // Order: save the settings, update each design, and save only the designs that Nachziehen
        // reports as changed. The ToList snapshot keeps the loop independent of the list while
        // designs are saved.
        EinstellungenSpeicher.Speichern(_einstellungen);
        foreach (Overlaydesign d in OverlayListe.Items.OfType<Overlaydesign>().ToList())
            if (Sozialkanaele.Nachziehen(d, _einstellungen)) OverlayDesignSpeichern(d);
        if (neuZeigen) SozialkanaeleZeigen();   //  Neuanlegen bewegt den Fokus sonst aus der Zeile heraus
        BuehneZeigen();
    }

    // ── Spiele ────────────────────────────────────────────────────────────────

    private void SpielevorratEinrichten()
    {
        // The change event may fire off the UI thread, so the redraw is queued onto the
        // Dispatcher. The handler is attached before the background refresh starts.
        Spielevorrat.Geaendert += () => Dispatcher.InvokeAsync(SpieleAnzeigen);
        // The task is not awaited. Any error is caught inside it and shown on the UI thread, so a
        // failure produces a message instead of an unobserved exception.
        _ = Task.Run(() =>
        {
            try
            {
                IReadOnlyList<Spiel> spiele = Spielevorrat.Erneuern();
                Dispatcher.InvokeAsync(() =>
                {
                    SpieleAnzeigen();
                    Melden(Spielestand(spiele));
                });
            }
            catch (Exception ex) { Dispatcher.InvokeAsync(() => Melden(Sprache.T("Die Spieleliste liess sich nicht lesen: {0}", ex.Message))); }
        });
    }

    // Der Spielestand in einem Satz — fuer die Meldung und die Zeile ueber der Spieleliste.
    private static string Spielestand(IReadOnlyList<Spiel> spiele)
    {
        // With no games the answer is a single fixed sentence without a breakdown.
        if (spiele.Count == 0) return Sprache.T("Spieleliste aktuell — es wurden keine installierten Spiele gefunden.");
        var woher = new List<string>();
        // Only these five sources appear in the breakdown, while the total counts every game.
        // Example: 3 Steam and 1 GOG give «4 Spiele (3 Steam, 1 GOG)».
        foreach ((Spielquelle quelle, string name) in new[] {
            (Spielquelle.Steam, "Steam"), (Spielquelle.Epic, "Epic"), (Spielquelle.Gog, "GOG"),
            (Spielquelle.Battlenet, "Battle.net"), (Spielquelle.Windows, "Windows") })
        {
            int je = spiele.Count(s => s.Quelle == quelle);
            if (je > 0) woher.Add($"{je} {name}");
        }
        return Sprache.T("Spieleliste aktuell — {0} Spiele ({1}).", spiele.Count, string.Join(", ", woher));
    }

    // Die Spieleliste im Fenster.
    private void SpieleAnzeigen()
    {
        // Reads the games already collected and does not search again; SpieleSuchen searches
        // first.
        IReadOnlyList<Spiel> spiele = Spielevorrat.Alle;
        if (SpieleListe is not null)
        {
            SpieleListe.ItemsSource = spiele;
            SpieleStand.Text = Spielestand(spiele) + " " + Sprache.T("Sie stehen in der Spiel-Auswahl beim Anlegen eines Termins "
                + "und im Overlay-Design. ⚠ Die Namen sind die der Installation: Steam nennt es «Hunt: Showdown 1896», Twitch führt die "
                + "Kategorie unter einem eigenen Namen — das Feld im Termin bleibt deshalb frei tippbar. Die Regie vergleicht die Namen "
                + "nachsichtig, «Hunt: Showdown» trifft also auch «Hunt: Showdown 1896».");
        }
        SpieleImOverlayZeigen(spiele);
        // The second game selection is refilled only if it exists, passing the game from
        // _erkWissen when that is set.
        if (_erkSammlung is not null) ErkSpieleFuellen(_erkWissen?.Spiel);
    }

    private void SpieleSuchen_Click(object sender, RoutedEventArgs e) => SpieleSuchen(vonHand: true);

    /// <summary>
    /// Searches synchronously on the calling thread. vonHand decides whether the user gets a
    /// message; an automatic search only writes the status line.
    /// </summary>
    private void SpieleSuchen(bool vonHand)
    {
        try
        {
            IReadOnlyList<Spiel> spiele = Spielevorrat.Erneuern();
            SpieleAnzeigen();
            if (vonHand) Melden(Spielestand(spiele));
        }
        catch (Exception ex)
        {
            if (SpieleStand is not null) SpieleStand.Text = Sprache.T("Die Spiele liessen sich nicht ermitteln: {0}", ex.Message);
            if (vonHand) Fehler("Die Spiele liessen sich nicht ermitteln", ex);
        }
    }

    private void SpielLaeuft_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<Spiel> spiele = Spielevorrat.Alle;
        // With an empty list, one search runs quietly, and the list is read again before looking
        // for a running game.
        if (spiele.Count == 0) { SpieleSuchen(vonHand: false); spiele = Spielevorrat.Alle; }
        Spiel? laeuft = Spielekatalog.Laufendes(spiele);
        if (laeuft is null) { Melden("Es läuft gerade keines der gefundenen Spiele."); return; }
        // Without the list control the method stops without any message, even though a game was
        // found.
        if (SpieleListe is null) return;
        SpieleListe.SelectedItem = laeuft;
        SpieleListe.ScrollIntoView(laeuft);
        Melden(Sprache.T("Läuft gerade: {0}.", laeuft.Name));
    }

    // ── Spontan: die Reihe unter der Buehne ───────────────────────────────────
    // Jeder Knopf ist eine Terminvorlage ohne Datum und Uhrzeit: ein Klick oder das
    // Stream Deck startet sie nach drei Sekunden.
    private IReadOnlyList<Spontanknopf> Spontanknoepfe => Planung.Spontanknoepfe;

    // Die Knöpfe neu malen – beim Start und nach jeder Änderung.
    private void SpontanReiheZeigen()
    {
        if (PlanSpontanReihe is null) return;
        PlanSpontanReihe.Children.Clear();
        // The counter starts at 1 to match the number in the address built in
        // SpontanAdresseKopieren (index + 1).
        int nr = 0;
        foreach (Spontanknopf k in Spontanknoepfe)
        {
            nr++;
            Streamtermin v = k.Vorlage;
            // «nur Aufnahme» takes precedence over the YouTube flag, and otherwise the label is
            // Twitch alone.
            string ausgabe = v.NurAufnahme ? Sprache.T("nur Aufnahme") : v.AuchYouTube ? Sprache.T("Twitch + YouTube") : Sprache.T("Twitch");
            var knopf = new Button
            {
                Content = "▶  " + k.Name,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(14, 6, 14, 6),
                BorderBrush = Pinsel("AccentBrush"),
                BorderThickness = new Thickness(1.5),
                ToolTip = Sprache.T("Spontan live: {0} · {1} · {2} — Start nach 3 Sekunden, START bricht ab. Stream Deck: …/regie/spontan/{3}",
                    v.Spiel.Trim().Length > 0 ? v.Spiel : "—", v.Design.Trim().Length > 0 ? v.Design : Sprache.T("Design nach Spiel"), ausgabe, nr)
            };
            // Each button captures its own Spontanknopf, so a click starts that template even
            // after the row has been reordered.
            knopf.Click += async (_, _) => await SpontanStartenAsync(k);
            // Rechtsklick bearbeitet, benennt um, verschiebt und raeumt auf.
            knopf.ContextMenu = SpontanMenue(k);
            PlanSpontanReihe.Children.Add(knopf);
        }
        var neu = new Button
        {
            Content = "+  " + Sprache.T("Spontan-Knopf"),
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(14, 6, 14, 6),
            ToolTip = Sprache.T("Einen neuen Spontan-Knopf einstellen — Spiel, Titel, Design, Stil, Kanal und ein festes Bild")
        };
        // Passing null starts the dialog for a new button rather than for an existing one.
        neu.Click += async (_, _) => await SpontanNeuAsync(null);
        PlanSpontanReihe.Children.Add(neu);
    }

    // Rechtsklick-Menue an einem Spontan-Knopf: einstellen, umbenennen, verschieben, entfernen.
    // Die Adresse zum Stream Deck liegt auch hier.
    private ContextMenu SpontanMenue(Spontanknopf k)
    {
        var menue = new ContextMenu();
        // Every menu label goes through the translation table before it is shown.
        void Punkt(string beschriftung, Action tu)
        {
            var item = new MenuItem { Header = Sprache.T(beschriftung) };
            item.Click += (_, _) => tu();
            menue.Items.Add(item);
        }
        Punkt("Bearbeiten …", async () => await SpontanBearbeitenAsync(k));
        Punkt("Umbenennen …", async () =>
        {
            string? neu = await Eingabefenster.FragenAsync(Sprache.T("So heisst der Knopf"), "", this, Sprache.T("Umbenennen"),
                Sprache.T("Stream Deck übernimmt den Namen beim Einrichten der Aktion. 👪 Auf dem Kinder-Laptop steht der gleichnamige Knopf immer an der gleichen Stelle."));
            if (neu is null) return;                                  // ✕ am Namensfenster, das Buch bleibt
            string name = neu.Trim();
            // A blank name or the same name leaves the button unchanged and saves nothing.
            if (name.Length == 0 || name == k.Name) return;
            k.Name = name;
            SpontanSpeichern();
        });
        // Moving past either end does nothing; SpontanVerschieben checks the bounds.
        Punkt("Nach links", () => SpontanVerschieben(k, -1));
        Punkt("Nach rechts", () => SpontanVerschieben(k, 1));
        Punkt("Stream-Deck-Adresse kopieren", () => SpontanAdresseKopieren(k));
        menue.Items.Add(new Separator());
        Punkt("Entfernen", async () =>
        {
            if (!await Entscheidung(Sprache.T("Den Knopf «{0}» entfernen?", k.Name),
                Sprache.T("Ein mittendrin laufender Stream bricht nicht ab."),
                Sprache.T("Entfernen"))) return;
            // Removes by Id, so every entry with that Id goes. The message reuses the name held by
            // k.
            Planung.Spontanknoepfe.RemoveAll(s => s.Id == k.Id);
            SpontanSpeichern();
            Melden(Sprache.T("«{0}» entfernt.", k.Name));
        });
        return menue;
    }

    /// <summary>Fragt nach, ehe etwas wegfällt: die Frage, darunter die Erklärung; «Ja» gilt.</summary>
    private Task<bool> Entscheidung(string frage, string erklaerung, string titel)
        => Task.FromResult(MessageBox.Show(this, frage + "\n\n" + erklaerung, titel,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

    /// <summary>
    /// Every change to the buttons ends here: the planning is saved first, then the row is redrawn
    /// from it.
    /// </summary>
    private void SpontanSpeichern()
    {
        PlanungSpeichern();
        SpontanReiheZeigen();
    }

    // Einen Knopf in der Reihe nach vorn oder nach hinten schieben — die Nummer im Stream-Deck-
    // Adresse geht mit, sie hängt an der Stelle.
    private void SpontanVerschieben(Spontanknopf k, int richtung)
    {
        List<Spontanknopf> liste = Planung.Spontanknoepfe;
        // IndexOf returns -1 for a button that is no longer in the list. Example: with 3 buttons,
        // moving index 2 to the right gives 3, which is not below Count, so nothing changes.
        int alt = liste.IndexOf(k);
        int neu = alt + richtung;
        if (alt < 0 || neu < 0 || neu >= liste.Count) return;
        (liste[alt], liste[neu]) = (liste[neu], liste[alt]);
        SpontanSpeichern();
    }

    private void SpontanAdresseKopieren(Spontanknopf k)
    {
        // The number comes from the current position, so the copied address points to whichever
        // button holds that place at the time of the request.
        int n = Planung.Spontanknoepfe.IndexOf(k) + 1;
        // The address uses the loopback host and the configured overlay port.
        string url = $"http://127.0.0.1:{_einstellungen.OverlayPort}/regie/spontan/{n}";
        // If setting the clipboard throws, the exception text is shown and no success message
        // follows.
        try { System.Windows.Clipboard.SetText(url); }
        catch (Exception ex) { Melden(ex.Message); return; }
        // A warning is appended when the remote control is switched off in the settings.
        Melden(Sprache.T("Kopiert: {0} — im Stream Deck als Aktion «Website» mit «GET-Anfrage im Hintergrund» einfügen.", url)
            + (_einstellungen.FernbedienungAn ? "" : " " + Sprache.T("⚠ Die Fernbedienung ist aus — Einstellungen → Betrieb.")));
    }
}
