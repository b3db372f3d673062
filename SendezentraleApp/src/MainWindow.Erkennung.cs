/*
 * Sets up and fills the recognition page of the main window. ErkennungEinrichten runs once: it
 * fills the choice boxes, wires the film player and a 250 ms timer to the page controls, and moves
 * old collection data over, reporting only counts. ErkennungSeiteZeigen reads the collection and
 * fills the game list and the recordings, and ErkennungOeffnen lets other pages jump here with a
 * recording and a game requested. ErkSpieleFuellen builds the game rows and selects one, which
 * leads into ErkSpielWaehlen. The flag _erkStumm is raised around every selection set from code,
 * so ErkSpielListe_SelectionChanged skips those and ErkSpielWaehlen runs once, explicitly.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// <b>06 Erkennung</b>: die Spiele mit ihrer Bereitschaft, die Aufnahmen und die Ereignisse der Erkennung.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The example folder and the work folder both lie under the storage folder; the quota file
    /// sits inside the example folder.
    /// </summary>
    private static string ErkBeispielordner => System.IO.Path.Combine(Sendezentrale.Storage.Ablage.Ordner, "kd-beispiele");

    private static string ErkKontingentdatei => System.IO.Path.Combine(ErkBeispielordner, "ki-kontingent.json");

    private static string ErkArbeitsordner => System.IO.Path.Combine(Sendezentrale.Storage.Ablage.Ordner, "erkennung-arbeit");

    /// <summary>Das Ereignis der gewählten Zeile der Ereignisliste.</summary>
    private Erkennungsereignis? ErkGewaehlt => (ErkEreignisListe?.SelectedItem as ErkEreignisZeile)?.Stand.Ereignis;

    /// <summary>Die Wahlfelder, der Filmspieler und seine Uhr der Seite; danach die alten Angaben der Sammlung
    /// übernehmen.</summary>
    private void ErkennungEinrichten()
    {
        ErkSpielListe.ItemsSource = _erkSpiele;
        ErkEreignisListe.ItemsSource = _erkEreignisse;
        // Raised while the boxes are filled, so handlers that check the flag ignore the selections
        // set from code here.
        _erkStumm = true;
        foreach (var (stufe, name) in Erkennungsziel.Stufen)
        {
            ErkZielWahl.Items.Add(new ComboBoxItem { Content = name, Tag = stufe });
        }
        ErkZielWahl.SelectedIndex = 0;
        foreach (var (weise, name) in ErkZaehlweisen)
        {
            ErkZaehlweiseWahl.Items.Add(new ComboBoxItem { Content = name, Tag = weise });
        }
        ErkZaehlweiseWahl.SelectedIndex = 0;
        for (var s = 1; s <= 3; s++)
        {
            ErkAbstandWahl.Items.Add(new ComboBoxItem { Content = $"{s} s", Tag = s });
        }
        // The stored distance is clamped to 1..3 and shifted to an index: stored 7 becomes 3 and
        // selects index 2 ("3 s"), stored 0 becomes 1 and selects index 0.
        ErkAbstandWahl.SelectedIndex = Math.Clamp(_einstellungen.ErkennungAbstand, 1, 3) - 1;
        for (var s = 1; s <= 5; s++)
        {
            ErkUmkreisWahl.Items.Add(new ComboBoxItem { Content = $"{s} s", Tag = s });
        }
        // Same mapping for the radius, clamped to 1..5: stored 9 selects index 4 ("5 s").
        ErkUmkreisWahl.SelectedIndex = Math.Clamp(_einstellungen.ErkennungUmkreis, 1, 5) - 1;
        _erkStumm = false;

        _erkSpieler = new Filmspieler(Dispatcher);
        ErkFilmPlatz.Content = _erkSpieler.Bild;
        _erkSpieler.Geoeffnet += () =>
        {
            ErkFilmHinweis.Text = string.Empty;
            ErkSpielKnopf.IsEnabled = true;
        };
        _erkSpieler.Fehlgeschlagen += grund =>
        {
            ErkSpielKnopf.IsEnabled = false;
            ErkSammelStand.Text = Sprache.T("Nicht abspielbar ({0}) — Spulen zeigt Standbilder.", grund);
        };
        _erkSpieler.Beendet += () => ErkSpielKnopf.Content = "▶";
        // The remembered volume is shared with the timeline editor and divided by 100 for the
        // player, so 80 becomes 0.8.
        _erkSpieler.Lautstaerke = Zeitstrahleditor.GemerkteLautstaerke / 100d;
        ErkLautstaerke.Value = Zeitstrahleditor.GemerkteLautstaerke;
        ErkLautsprecherZeigen();
        // Each time step 09 becomes visible again, the slider takes up the shared remembered
        // volume anew.
        Schritt09.IsVisibleChanged += (_, _) =>
        {
            if (Schritt09.IsVisible)
            {
                ErkLautstaerke.Value = Zeitstrahleditor.GemerkteLautstaerke;
            }
        };

        // The timer runs for the whole life of the window; each tick returns at once unless the
        // player is playing, and otherwise moves the timeline to the player's second, capped at
        // the slider maximum.
        _erkUhr = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _erkUhr.Tick += (_, _) =>
        {
            if (_erkSpieler is not { Spielt: true })
            {
                return;
            }
            _erkStumm = true;
            ErkZeitleiste.Value = Math.Min(ErkZeitleiste.Maximum, _erkSpieler.Sekunde);
            _erkStumm = false;
            ErkZeitZeigen();
        };
        _erkUhr.Start();
        // Leaving step 09 pauses playback, so no film keeps running on a hidden page.
        Schritt09.IsVisibleChanged += (_, _) =>
        {
            if (!Schritt09.IsVisible)
            {
                ErkAnhalten();
            }
        };
        ErkFilmHinweis.Text = "Aufnahme wählen";

        // A failed migration is only reported; setup is already complete at this point and stays
        // in force.
        try
        {
            var sammlung = KdSammlung();
            var umgezogen = sammlung.UmzugSpeichern();
            if (umgezogen > 0)
            {
                // Singular or plural text is chosen by the count before translation.
                RegieMelden(Sprache.T(umgezogen == 1
                    ? "Erkennung: {0} Spiel übernommen — Rundenwörter, Ereignisarten und Beispiele sind jetzt Ereignisse; die alten Angaben bleiben in der Datei."
                    : "Erkennung: {0} Spiele übernommen — Rundenwörter, Ereignisarten und Beispiele sind jetzt Ereignisse; die alten Angaben bleiben in der Datei.", umgezogen));
            }
            // Games without their own player name take over the global name from the settings; the
            // message shows it trimmed.
            var namenUmgezogen = sammlung.SpielernamenUmziehen(_einstellungen.KdSpielername);
            if (namenUmgezogen > 0)
            {
                RegieMelden(Sprache.T(namenUmgezogen == 1
                    ? "Erkennung: {0} Spiel hat den bisherigen Namen im Spiel «{1}» übernommen — ändern je Spiel in «06 Erkennung»."
                    : "Erkennung: {0} Spiele haben den bisherigen Namen im Spiel «{1}» übernommen — ändern je Spiel in «06 Erkennung».", namenUmgezogen, _einstellungen.KdSpielername.Trim()));
            }
        }
        catch (Exception ex)
        {
            RegieMelden(Sprache.T("Erkennung: Umzug nicht geschrieben — {0}", ex.Message));
        }
    }

    /// <summary>Zur Erkennung springen, mit der gewünschten Aufnahme und dem Spiel, das gewählt werden soll.</summary>
    private void ErkennungOeffnen(string spiel, string aufnahme)
    {
        // An empty recording leaves the current wish unchanged; a new one is added to the single
        // recordings list only once, compared without regard to case.
        if (aufnahme.Length > 0)
        {
            _erkWunschAufnahme = aufnahme;
            if (!_erkEinzelneAufnahmen.Contains(aufnahme, StringComparer.OrdinalIgnoreCase))
            {
                _erkEinzelneAufnahmen.Add(aufnahme);
            }
        }
        if (spiel.Length > 0)
        {
            // The current knowledge is dropped before the step is shown; afterwards the list is
            // filled with the requested game, so that game ends up selected.
            _erkWissen = null;
        }
        SchrittZeigen(9, false);   // «06 Erkennung»
        if (spiel.Length > 0)
        {
            ErkSpieleFuellen(spiel);
        }
    }

    /// <summary>Die Seite füllen: die Sammlung lesen, die Spiele und die Aufnahmen listen.</summary>
    private void ErkennungSeiteZeigen()
    {
        if (_erkGestellt)
        {
            return;
        }
        try
        {
            // If the collection cannot be read, the status shows the error and the lists keep
            // their previous content.
            _erkSammlung = KdSammlung();
        }
        catch (Exception ex)
        {
            ErkStand.Text = Sprache.T("Die Beispiele liessen sich nicht lesen: {0}", ex.Message);
            return;
        }
        // Reselects the game of the current knowledge; with none, the first row is taken.
        ErkSpieleFuellen(_erkWissen?.Spiel);
        ErkAufnahmenFuellenAsync();
        ErkKiKnoepfe();
    }

    /// <summary>Die Spielliste links füllen — die Spiele der Sammlung, sonst auch die Spieleliste, dazu das
    /// angefragte Spiel.</summary>
    private void ErkSpieleFuellen(string? waehlen)
    {
        if (_erkSammlung is null)
        {
            return;
        }
        var namen = new List<string>();
        // Adds a name only once regardless of case and keeps the first spelling: "Tetris" followed
        // by "tetris" leaves "Tetris".
        void Nehmen(string name) { if (!namen.Exists(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))) { namen.Add(name); } }
        foreach (var w in _erkSammlung.Alle)
        {
            Nehmen(w.Spiel);
        }
        // The full game stock is only added while _erkGestellt is not set.
        if (!_erkGestellt) { foreach (var spiel in Sendezentrale.Spiele.Spielevorrat.Alle) { Nehmen(spiel.Name); } }
        if (waehlen is { Length: > 0 }) { Nehmen(waehlen); }
        namen.Sort(StringComparer.OrdinalIgnoreCase);
        // Selection events from clearing and refilling are muted; ErkSpielWaehlen is called once,
        // explicitly, below.
        _erkStumm = true;
        _erkSpiele.Clear();
        foreach (var spiel in namen)
        {
            _erkSpiele.Add(ErkSpielzeileBauen(spiel));
        }
        // The requested game wins if it is present in any case; with null or no match the first
        // row is selected.
        var gewaehlt = _erkSpiele.FirstOrDefault(z => z.Spiel.Equals(waehlen, StringComparison.OrdinalIgnoreCase)) ?? _erkSpiele.FirstOrDefault();
        ErkSpielListe.SelectedItem = gewaehlt;
        _erkStumm = false;
        if (gewaehlt is not null)
        {
            ErkSpielWaehlen(gewaehlt.Spiel);
            return;
        }
        // An empty list leaves nothing to show, so knowledge and events are cleared.
        _erkWissen = null;
        _erkEreignisse.Clear();
        ErkStand.Text = "Die Spieleliste ist leer — unter Technik «Spiele suchen».";
    }

    /// <summary>Die Zeile eines Spiels der Liste, mit ihrer Bereitschaft: wie viele Ereignisse bereit sind, und ob
    /// ein Werkmuster vorliegt (`Erkennungsmodell.Bereitschaft`).</summary>
    private ErkSpielZeile ErkSpielzeileBauen(string spiel)
    {
        // A game not yet in the collection is rated as fresh knowledge carrying the global player
        // name.
        var w = _erkSammlung?.Fuer(spiel) ?? new Spielwissen { Spiel = spiel, Spielername = _einstellungen.KdSpielername };
        var gemuster = Werkmusterablage.Fuer(spiel, null);
        var (da, nichtNachVergleich) = Erkennungsmodell.Bereitschaft(Erkennungsmodell.Auswerten(w, w.Name, gemuster, ErkNamen));
        var text = Sprache.T("{0} / {1} Ereignisse bereit", da, nichtNachVergleich) + (gemuster is not null ? Sprache.T(" · Werkmuster") : string.Empty);
        // Colour by readiness: 3 of 3 ready is green, 1 of 3 uses the normal text brush, 0 of 3
        // and 0 of 0 are muted.
        return new ErkSpielZeile(spiel, text, da == nichtNachVergleich && nichtNachVergleich > 0 ? ErkGruen : da > 0 ? (Brush)FindResource("TextBrush") : (Brush)FindResource("MutedBrush"));
    }

    private void ErkSpielListe_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made while muted and anything that is not a game row.
        if (_erkStumm || ErkSpielListe.SelectedItem is not ErkSpielZeile zeile)
        {
            return;
        }
        ErkSpielWaehlen(zeile.Spiel);
    }
}
