using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using static Sendezentrale.Sprachen.Sprache;
namespace Sendezentrale.App;

public partial class MainWindow
{
    private void ErkSpielWaehlen(string spiel)
    {
        if (_erkSammlung is null)
        {
            return;
        }
        // Picking a game that has no stored knowledge creates it, so _erkWissen is set from here
        // on whenever a collection exists.
        _erkWissen = _erkSammlung.Fuer(spiel) ?? _erkSammlung.Anlegen(spiel);
        // _erkStumm stays set while the combo boxes and the name field are filled from the stored
        // values. The SelectionChanged and name handlers return early while it is set, so loading
        // a game never writes the loaded values back or saves them again.
        _erkStumm = true;
        // The stored target is passed through Erkennungsziel.Gebaendigt before it is matched, so
        // the value it returns must match the int Tag of a ComboBoxItem. If no item matches,
        // FirstOrDefault gives null and the combo box shows nothing.
        var ziel = Erkennungsziel.Gebaendigt(_erkWissen.Ziel);
        ErkZielWahl.SelectedItem = ErkZielWahl.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == ziel);
        ErkZaehlweiseWahl.SelectedItem = ErkZaehlweiseWahl.Items.OfType<ComboBoxItem>().FirstOrDefault(
            i => (Zaehlweise)i.Tag == _erkWissen.Zaehlweise);
        ErkNameFeld.Text = _erkWissen.Name;
        _erkStumm = false;
        ErkEreignisseZeigen();
        ErkAufnahmeFuerSpielWaehlen();
        ErkKiKnoepfe();
        ErkSpielknoepfe();
    }

    private void ErkSpielknoepfe()
    {
        var w = _erkWissen;
        // The forget button is enabled only once spiel.json exists in the game's folder, meaning
        // the game has been saved at least once.
        var hochgeladen = w is not null && _erkSammlung is not null
            && File.Exists(Path.Combine(_erkSammlung.Spielordner(w), "spiel.json"));
        ErkFeedzoneKnopf.IsEnabled = w?.Feedzone is not null;
        // Removing old examples is offered when there are old examples, or an old image pattern,
        // or both.
        ErkAltKnopf.IsEnabled = w is not null && (Beispielsammlung.AlteBeispiele(w).Count > 0
                                                  || Beispielsammlung.HatAltesMuster(w));
        ErkVergessenKnopf.IsEnabled = hochgeladen;
    }

    private void ErkNameFeld_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        ErkNameUebernehmen();
        // Marking the key as handled keeps Enter from going on to other handlers after the name
        // has been taken over.
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the field also takes over the name. When Enter was pressed first, the unchanged text
    /// is caught by the equality check and nothing is saved twice.
    /// </summary>
    private void ErkNameFeld_LostFocus(object sender, System.Windows.RoutedEventArgs e) => ErkNameUebernehmen();

    private void ErkNameUebernehmen()
    {
        if (_erkStumm || _erkWissen is null)
        {
            return;
        }
        // Surrounding spaces are trimmed and the result is compared ordinally, so a change in case
        // alone counts as a new name. An empty result clears the in-game name.
        var neuerName = ErkNameFeld.Text.Trim();
        if (string.Equals(neuerName, _erkWissen.Name, StringComparison.Ordinal))
        {
            return;
        }
        _erkWissen.Spielername = neuerName;
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        // The non-empty name is copied into the global settings only after the game's save has
        // worked. An empty name never overwrites the global one.
        if (neuerName.Length > 0 && !string.Equals(_einstellungen.KdSpielername.Trim(), neuerName, StringComparison.Ordinal))
        {
            _einstellungen.KdSpielername = neuerName;
            EinstellungenSichern();
        }
        ErkEreignisseZeigen();
        ErkSpielknoepfe();
        RegieMelden(neuerName.Length > 0
            ? T("Erkennung «{0}»: Name im Spiel «{1}».", _erkWissen.Spiel, neuerName)
            : T("Erkennung «{0}»: kein Name im Spiel.", _erkWissen.Spiel));
    }

    private void ErkFeedzoneVergessen_Click(object sender, RoutedEventArgs e)
    {
        var w = _erkWissen;
        if (w?.Feedzone is null)
        {
            return;
        }
        // The field is cleared before saving. If the save fails, it stays null in memory, and the
        // buttons are not refreshed.
        w.Feedzone = null;
        if (!ErkSpeichern(w))
        {
            return;
        }
        ErkStand.Text = T("«{0}»: Feed-Ausschnitt vergessen — «Feed lesen» liest wieder das ganze Bild und lernt ihn neu.", w.Spiel);
        RegieMelden(T("Erkennung «{0}»: Feed-Ausschnitt vergessen.", w.Spiel));
        ErkSpielknoepfe();
    }

    private void ErkBilderOrdner_Click(object sender, RoutedEventArgs e)
    {
        if (_erkWissen is null || _erkSammlung is null)
        {
            ErkStand.Text = "Erst links ein Spiel wählen.";
            return;
        }
        var ordner = _erkSammlung.Spielordner(_erkWissen);
        try
        {
            // The game's folder may not exist yet, so it is created before it is opened. That way
            // the shell always has a folder to show.
            Directory.CreateDirectory(ordner);
            Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Fehler(T("Ordner öffnen"), ex);
        }
    }

    private void ErkAlteEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_erkWissen is null || _erkSammlung is null)
        {
            ErkStand.Text = "Erst links ein Spiel wählen.";
            return;
        }
        var w = _erkWissen;
        var alte = Beispielsammlung.AlteBeispiele(w);
        var hatMuster = Beispielsammlung.HatAltesMuster(w);
        if (alte.Count == 0 && !hatMuster)
        {
            ErkStand.Text = T("«{0}» hat keine alten Beispiele.", w.Spiel);
            ErkSpielknoepfe();
            return;
        }
        // Builds one summary line per event, such as "· Kill: 3". When an example names an event,
        // the name comes from Erkennungsumzug.Finden, and if that finds nothing the raw stored key
        // is shown. Examples with an empty event are grouped as comparison images. The same list
        // appears in the dialog and, with the bullets stripped, in the log message.
        var nachEreignis = alte
            .GroupBy(b => b.Ereignis.Length > 0
                ? Erkennungsumzug.Finden(w, b.Ereignis)?.Name ?? b.Ereignis
                : T("Vergleichsbilder"))
            .Select(g => $"· {g.Key}: {g.Count()}")
            .ToList();
        // Counts what stays after removal; it assumes every entry in alte is also in w.Beispiele.
        var rest = w.Beispiele.Count - alte.Count;
        var warnung = T("Alte Beispiele aus «{0}» entfernen?", w.Spiel) + "\n\n"
                      + (alte.Count > 0
                          ? T("{0} aus der Zeit vor «06 Erkennung» (ohne Bereich):", alte.Count) + "\n"
                            + string.Join("\n", nachEreignis) + "\n\n"
                          : string.Empty)
                      + (hatMuster ? T("Dazu das alte Bildmuster.") + "\n\n" : string.Empty)
                      + T(rest == 1
                          ? "Es bleiben {0} Beispiel mit Bereich, von Hand, von der KI oder eingespielt — dazu Ereignisse, Wörter, Farben, Zähler und Feed-Ausschnitt."
                          : "Es bleiben {0} Beispiele mit Bereich, von Hand, von der KI oder eingespielt — dazu Ereignisse, Wörter, Farben, Zähler und Feed-Ausschnitt.",
                          rest) + "\n\n"
                      + T("Die Bilder gehen in den Papierkorb.");
        if (System.Windows.MessageBox.Show(this, warnung, T("Erkennung — alte Beispiele"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Each file goes to the recycle bin instead of being deleted for good, and only error
            // dialogs are shown. If one deletion throws, the whole step ends in the catch below.
            var entfernt = _erkSammlung.AlteEntfernen(w,
                pfad => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(pfad,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin));
            ErkEreignisseZeigen();
            ErkSpielknoepfe();
            ErkStand.Text = T(hatMuster
                ? "«{0}»: {1} alte Beispiele entfernt und das alte Bildmuster — {2} bleiben."
                : "«{0}»: {1} alte Beispiele entfernt — {2} bleiben.", w.Spiel, entfernt.Count, w.Beispiele.Count);
            RegieMelden(T(hatMuster
                ? "Erkennung «{0}»: {1} alte Beispiele entfernt ({2}), altes Bildmuster weg; {3} bleiben. Bilder im Papierkorb."
                : "Erkennung «{0}»: {1} alte Beispiele entfernt ({2}); {3} bleiben. Bilder im Papierkorb.",
                w.Spiel, entfernt.Count,
                string.Join(", ", nachEreignis.Select(z => z.TrimStart('·', ' '))), w.Beispiele.Count));
        }
        catch (Exception ex)
        {
            Fehler(T("Erkennung"), ex);
        }
    }

    private void ErkGelerntesLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_erkWissen is null || _erkSammlung is null)
        {
            ErkStand.Text = "Erst links ein Spiel wählen.";
            return;
        }
        var w = _erkWissen;
        // Only confirmed examples count as learned. The rest are AI suggestions, and both counts
        // are read before anything is deleted, so the log message can still use them afterwards.
        var gelernt = w.Beispiele.Count(b => b.Bestaetigt);
        var vorschlaege = w.Beispiele.Count - gelernt;
        var warnung = T("Alles Gelernte zu «{0}» löschen?", w.Spiel) + "\n\n"
                      + T(gelernt == 1 ? "{0} Beispiel" : "{0} Beispiele", gelernt)
                      + (vorschlaege > 0 ? T(" und {0} Vorschläge der KI", vorschlaege) : string.Empty)
                      + T(" samt Bildern, {0} Ereignisse mit ihren Wörtern, der Name im Spiel und der Feed-Ausschnitt.", w.Ereignisse.Count)
                      + "\n\n" + T("Das lässt sich nicht rückgängig machen. Die anderen Spiele bleiben.");
        if (System.Windows.MessageBox.Show(this, warnung, T("Erkennung — Gelerntes löschen"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        var spiel = w.Spiel;
        // Vergessen returning false leaves _erkWissen and the lists untouched, so the user can
        // close the folder and try again.
        if (!_erkSammlung.Vergessen(spiel))
        {
            ErkStand.Text = T("«{0}» liess sich nicht löschen — ist der Ordner noch offen?", spiel);
            return;
        }
        RegieMelden(T("Erkennung «{0}»: alles Gelernte gelöscht ({1} Beispiele, {2} Vorschläge).", spiel, gelernt, vorschlaege));
        // _erkWissen is cleared before the game list is refilled, so no handler can save the
        // deleted knowledge back to disk.
        _erkWissen = null;
        ErkSpieleFuellen(spiel);
        ErkKdNachziehen();
        ErkStand.Text = T("«{0}»: alles Gelernte gelöscht — das Spiel fängt mit der Grundausstattung neu an.", spiel);
    }

    private bool ErkSpeichern(Spielwissen w)
    {
        try
        {
            // If there is no collection, nothing is written and the method still reports success.
            _erkSammlung?.Speichern(w);
            return true;
        }
        catch (Exception ex)
        {
            Fehler(T("Erkennung"), ex);
            return false;
        }
    }

    private void ErkEreignisseZeigen()
    {
        if (_erkWissen is null)
        {
            return;
        }
        var muster = Werkmusterablage.Fuer(_erkWissen.Spiel, null);
        var stand = Erkennungsmodell.Auswerten(_erkWissen, _erkWissen.Name, muster, ErkNamen);
        var gewaehlt = ErkGewaehlt?.Kennung;
        // The selection is kept by Kennung across the rebuild. If the previously chosen event is
        // gone, the first row is taken.
        _erkStumm = true;
        _erkEreignisse.Clear();
        foreach (var s in stand)
        {
            var text = s.Stand switch
            {
                Erkennungsstand.Bereit => ErkGruen,
                Erkennungsstand.ZuWenig => (Brush)FindResource("AccentBrush"),
                Erkennungsstand.Nutzbar => (Brush)FindResource("TextBrush"),
                _ => (Brush)FindResource("MutedBrush"),
            };
            _erkEreignisse.Add(new ErkEreignisZeile(s, text));
        }
        // _erkStumm blocks SelectionChanged while the list is rebuilt. ErkEreignisGewaehlt is
        // called once, explicitly, at the end.
        ErkEreignisListe.SelectedItem = _erkEreignisse.FirstOrDefault(z => z.Kennung == gewaehlt)
                                        ?? _erkEreignisse.FirstOrDefault();
        _erkStumm = false;
        var (bereit, gesamt) = Erkennungsmodell.Bereitschaft(stand);
        var beispiele = stand.Sum(s => s.Beispiele);
        var vorschlaege = stand.Sum(s => s.Vorschlaege);
        ErkEreignisTitel.Text = T("EREIGNISSE · {0}", _erkWissen.Spiel.ToUpperInvariant());
        ErkStand.Text = T("{0} von {1} Ereignissen bereit · Ziel {2} je Ereignis · {3} Beispiele",
                              bereit, gesamt, Erkennungsziel.Gebaendigt(_erkWissen.Ziel), beispiele)
                          + (vorschlaege > 0 ? T(", {0} Vorschläge offen", vorschlaege) : string.Empty)
                          + (muster is null ? string.Empty : T(" · Werkmuster mitgeliefert"))
                          + (_erkWissen.Name.Length > 0 || !_erkWissen.Ereignisse.Any(e => e.Feed || e.MitNamen)
                              ? string.Empty
                              : T(" · ⚠ Für {0} ist kein Name gesetzt — was an deinem Namen erkannt wird, lässt sich ohne ihn nicht prüfen", _erkWissen.Spiel));
        // Game names are matched case-insensitively. Replacing the row in place keeps its
        // position, and the selection is set again while the handlers are muted.
        var zeile = _erkSpiele.FirstOrDefault(z => string.Equals(z.Spiel, _erkWissen.Spiel, StringComparison.OrdinalIgnoreCase));
        if (zeile is not null)
        {
            var pos = _erkSpiele.IndexOf(zeile);
            _erkStumm = true;
            _erkSpiele[pos] = ErkSpielzeileBauen(_erkWissen.Spiel);
            ErkSpielListe.SelectedIndex = pos;
            _erkStumm = false;
        }
        ErkEreignisGewaehlt();
    }

    private void ErkEreignisListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_erkStumm)
        {
            return;
        }
        ErkEreignisGewaehlt();
    }

    private void ErkEreignisGewaehlt()
    {
        var gewaehlt = ErkGewaehlt;
        ErkBeispielKnopf.Content = gewaehlt is null
            ? "Als Beispiel (M)"
            : T("Als Beispiel: {0} (M)", T(gewaehlt.Name));
        ErkGalerieZeigen();
    }

    private void ErkZielWahl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_erkStumm || _erkWissen is null || ErkZielWahl.SelectedItem is not ComboBoxItem i || i.Tag is not int ziel)
        {
            return;
        }
        _erkWissen.Ziel = ziel;
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        ErkEreignisseZeigen();
    }

    private void ErkZaehlweiseWahl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_erkStumm || _erkWissen is null || ErkZaehlweiseWahl.SelectedItem is not ComboBoxItem i
            || i.Tag is not Zaehlweise weise)
        {
            return;
        }
        // A selection that gives back the current counting mode causes no save and no log message.
        if (_erkWissen.Zaehlweise == weise)
        {
            return;
        }
        _erkWissen.Zaehlweise = weise;
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        // This throws if weise has no entry in ErkZaehlweisen, so every combo box Tag needs a
        // matching entry there.
        RegieMelden(T("Erkennung «{0}»: Zähler zählt {1}.", _erkWissen.Spiel,
            T(ErkZaehlweisen.First(z => z.Item1 == weise).Item2)));
    }

    private void ErkImZaehler_Click(object sender, RoutedEventArgs e)
    {
        if (_erkWissen is null || sender is not CheckBox knopf || knopf.DataContext is not ErkEreignisZeile zeile)
        {
            return;
        }
        var ereignis = zeile.Stand.Ereignis;
        // The event object is changed directly. If the save fails, the change stays in memory and
        // the list is not redrawn.
        ereignis.ImZaehler = knopf.IsChecked == true;
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        ErkEreignisseZeigen();
        // The clicked event is selected again explicitly after the rebuild, because the rebuild
        // would otherwise keep whatever row was selected before.
        ErkEreignisListe.SelectedItem = _erkEreignisse.FirstOrDefault(z => z.Kennung == ereignis.Kennung);
        ErkKdNachziehen();
    }

    private void ErkEreignisNeu_Click(object sender, RoutedEventArgs e)
    {
        if (_erkWissen is null)
        {
            ErkStand.Text = "Erst links ein Spiel wählen.";
            return;
        }
        // A null result means the dialog was cancelled. The existing events are passed in so the
        // dialog can check the new one against them.
        var neu = Erkennungsereignisfenster.Zeigen(this, _erkWissen.Spiel, null, _erkWissen.Ereignisse);
        if (neu is null)
        {
            return;
        }
        _erkWissen.Ereignisse.Add(neu);
        if (!ErkSpeichern(_erkWissen))
        {
            return;
        }
        ErkEreignisseZeigen();
        ErkEreignisListe.SelectedItem = _erkEreignisse.FirstOrDefault(z => z.Kennung == neu.Kennung);
        ErkKdNachziehen();
        RegieMelden(T("Erkennung «{0}»: Ereignis «{1}» ({2}) angelegt.", _erkWissen.Spiel, T(neu.Name),
                          T(neu.RolleText)));
    }
}
