using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public sealed partial class Zeitstrahleditor
{
    public void WunschWaehlen(Videowunsch wunsch)
    {
        // This only checks the matching box. Other boxes keep their state.
        foreach (var (eintrag, haken) in _wunschhaken)
        {
            if (eintrag == wunsch)
                haken.IsChecked = true;
        }
        ShortsZeichnen();
    }

    public Bauwahl? Wahl()
    {
        if (Aufnahme.Length == 0)
            return null;

        var wuensche = _wunschhaken
            .Where(p => p.Value.IsChecked.GetValueOrDefault())
            .Select(p => p.Key)
            .ToList();
        var plan = Plan();
        bool jeRunde = _runden.Count > 0 && _jeRundeHaken.IsChecked.GetValueOrDefault();
        // Landscape output for the whole recording is turned off when per-round videos are chosen.
        var auftraege = Bauauftrag.Zusammenstellen(_liste, wuensche, _querHaken.IsChecked.GetValueOrDefault() && !jeRunde, false, plan).ToList();
        auftraege.AddRange(RundenAuftraege(wuensche, plan));
        if (_hochHaken.IsChecked.GetValueOrDefault())
            auftraege.AddRange(ShortAuftraege(plan));

        if (Rennmodus && _einzelnHaken.IsChecked.GetValueOrDefault())
        {
            // Single shorts skip Beginn and Ende marks. They are numbered from 1 in time order.
            var einzeln = _liste
                .Where(m => m.ImVideo && m.Art is not (Momentart.Rundenende or Momentart.Rundenbeginn))
                .OrderBy(m => m.Sekunde)
                .ToList();
            for (int i = 0; i < einzeln.Count; i++)
            {
                auftraege.Add(new Bauauftrag(Videowunsch.Einzeln(einzeln[i], i + 1, _arten), true, [einzeln[i]], null, null));
            }
        }

        // Null means there is nothing to build: either no recording or no job selected.
        if (auftraege.Count == 0)
            return null;

        return new Bauwahl(
            _liste.Where(m => m.ImVideo).OrderBy(m => m.Sekunde).ToList(),
            auftraege,
            _querZaehlerHaken.IsChecked.GetValueOrDefault(),
            _hochZaehlerHaken.IsChecked.GetValueOrDefault());
    }

    public event Action<IReadOnlyList<Kampfmoment>>? NachlesenGewuenscht;

    public IReadOnlyList<Kampfmoment> Markierte()
    {
        // List entries are Border elements carrying the mark in Tag. The result is in time order,
        // not selection order.
        return _listbox.SelectedItems
            .OfType<Border>()
            .Select(b => b.Tag)
            .OfType<Kampfmoment>()
            .OrderBy(m => m.Sekunde)
            .ToList();
    }

    public int BereicheErsetzen(IReadOnlyList<(double, double)> bereiche, IReadOnlyList<Kampfmoment> neu)
    {
        // Ranges include both ends. A mark exactly on a range border is replaced.
        var alte = _liste
            .Where(m => bereiche.Any(b => m.Sekunde >= b.Item1 && m.Sekunde <= b.Item2))
            .ToList();
        foreach (var moment in alte)
            _liste.Remove(moment);
        _liste.AddRange(neu);
        // The selection moves to the first new mark. When neu is empty it stays, unless its mark
        // was removed.
        _gewaehlt = neu.FirstOrDefault() ?? (_gewaehlt is not null && _liste.Contains(_gewaehlt) ? _gewaehlt : null);
        ListeFuellen();
        FelderZeigen();
        StandNachziehen();
        StrahlZeichnen();
        ShortsZeichnen();
        if (_gewaehlt is not null)
            ZeigerSetzen(_gewaehlt.Sekunde, true);
        Geaendert?.Invoke();
        // Returns how many old marks were removed, not how many were added.
        return alte.Count;
    }

    private void Nachlesen(Kampfmoment? angeklickt = null)
    {
        var auswahl = Markierte().ToList();
        // A click outside the current selection replaces the selection with the clicked mark.
        if (angeklickt is not null && !auswahl.Contains(angeklickt))
            auswahl = [angeklickt];
        if (auswahl.Count == 0 && _gewaehlt is not null)
            auswahl = [_gewaehlt];
        if (auswahl.Count == 0)
        {
            Meldung?.Invoke("Erst eine oder mehrere Marken in der Liste markieren (Strg/Umschalt).");
            return;
        }
        NachlesenGewuenscht?.Invoke(auswahl);
    }

    private double X(double sekunde)
    {
        // For example, a width of 800 and a duration of 400 s put second 100 at x 200.
        return _strahl.ActualWidth * Math.Clamp(sekunde / _dauer, 0, 1);
    }

    private double Sekunde(double x)
    {
        // Max(1, …) avoids dividing by zero before the strip has a width.
        return Math.Clamp(x / Math.Max(1, _strahl.ActualWidth) * _dauer, 0, _dauer);
    }

    private async void BildHolen()
    {
        _bildTakt.Stop();
        if (_spieler.Spielt)
            return;
        if (Ffmpeg.Length == 0 || Aufnahme.Length == 0 || !File.Exists(Aufnahme))
            return;

        int nummer = ++_bildNummer;
        double sekunde = _zeiger;
        string aufnahme = Aufnahme;
        try
        {
            Directory.CreateDirectory(_arbeitsordner);
            // File names cycle through four slots, so consecutive requests write different files.
            // For example, request 5 writes zeiger-1.jpg.
            string ziel = System.IO.Path.Combine(_arbeitsordner, $"zeiger-{nummer % 4}.jpg");
            string datei = await Filmabtastung.EinzelbildAsync(Ffmpeg, aufnahme, sekunde, ziel, CancellationToken.None, 480);
            // A newer request, another recording or started playback makes this frame stale, so it
            // is dropped. The number check also covers the increment in AbspielenUmschalten.
            if (nummer != _bildNummer || datei.Length == 0 || aufnahme != Aufnahme || _spieler.Spielt)
                return;

            var bild = new BitmapImage();
            bild.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open for the
            // next write. IgnoreImageCache stops a reused path from returning an older cached
            // picture.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bild.UriSource = new Uri(datei);
            bild.EndInit();
            _vorschau.Source = bild;
            _vorschau.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
        }
    }

    private void StrahlZeichnen()
    {
        _strahl.Children.Clear();
        // Before layout the width is 0 or tiny, so nothing is drawn.
        if (_strahl.ActualWidth < 10)
            return;

        // Drawing order sets the stacking: chosen range at the back, then round lines, then marks,
        // with the pointer on top.
        var plan = Plan();
        if (_gewaehlt is { } gewaehlt)
        {
            double von = X(gewaehlt.Anfang(plan));
            double bis = X(gewaehlt.Ende(plan));
            var bereich = new Rectangle
            {
                Width = Math.Max(2, bis - von),
                Height = _strahl.Height,
                Fill = Pinsel(gewaehlt),
                Opacity = 0.28,
            };
            Canvas.SetLeft(bereich, von);
            _strahl.Children.Add(bereich);
        }

        foreach (var runde in _runden)
        {
            var linie = new Rectangle
            {
                Width = 1,
                Height = _strahl.Height,
                Fill = _akzent,
                Opacity = 0.7,
            };
            Canvas.SetLeft(linie, X(runde.Anfang));
            _strahl.Children.Add(linie);
        }

        foreach (var moment in _liste)
        {
            // Taken marks and Beginn get tall strokes from the top. The rest get short strokes at
            // the bottom edge.
            bool hoch = moment.Genommen || moment.Art == Momentart.Rundenbeginn;
            var strich = new Rectangle
            {
                Width = ReferenceEquals(moment, _gewaehlt) ? 3 : 2,
                Height = hoch ? _strahl.Height - 12 : 14,
                Fill = Pinsel(moment),
                Opacity = !hoch ? 0.5 : moment.VonHand ? 1 : 0.75,
            };
            Canvas.SetLeft(strich, X(moment.Sekunde) - strich.Width / 2);
            Canvas.SetTop(strich, hoch ? 6 : _strahl.Height - 20);
            _strahl.Children.Add(strich);

            if (moment.VonHand)
            {
                var kappe = new Rectangle
                {
                    Width = 7,
                    Height = 6,
                    Fill = Pinsel(moment),
                    RadiusX = 1,
                    RadiusY = 1,
                    Opacity = hoch ? 1 : 0.5,
                };
                Canvas.SetLeft(kappe, X(moment.Sekunde) - 3.5);
                Canvas.SetTop(kappe, hoch ? 1 : _strahl.Height - 25);
                _strahl.Children.Add(kappe);
            }
        }

        _zeigerstrich = null;
        if (Aufnahme.Length > 0)
        {
            _zeigerstrich = new Rectangle
            {
                Width = 2,
                Height = _strahl.Height,
                Fill = Brushes.White,
            };
            Canvas.SetLeft(_zeigerstrich, X(_zeiger) - 1);
            _strahl.Children.Add(_zeigerstrich);
        }

        _zeitachse.Children.Clear();
        _zeitachse.ColumnDefinitions.Clear();
        // Ten equal columns. For example, a 600 s recording is labelled 0, 60 … 480, and the last
        // label shows 600, the full length, right-aligned.
        for (int n = 0; n < 10; n++)
        {
            _zeitachse.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bool letzte = n == 9;
            var beschriftung = new TextBlock
            {
                Text = Aufnahme.Length > 0 ? Kampfmoment.Zeitstempel(letzte ? _dauer : _dauer * n / 10) : string.Empty,
                FontSize = 10,
                Foreground = _leise,
                HorizontalAlignment = letzte ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetColumn(beschriftung, n);
            _zeitachse.Children.Add(beschriftung);
        }

        RundenZeichnen();
    }

    private void FelderZeigen()
    {
        if (_gewaehlt is { } moment)
        {
            var plan = Plan();
            _vonFeld.Text = moment.Anfang(plan).ToString("0.0", CultureInfo.InvariantCulture);
            _bisFeld.Text = moment.Ende(plan).ToString("0.0", CultureInfo.InvariantCulture);
            _laengeZeile.Text = Sprache.T("{0:0.0} s · {1} bei {2}", moment.Dauer(plan), Name(moment), moment.Zeit)
                + (moment.Quelle.Length > 0 ? " · " + (moment.Quelle == VonHand ? Sprache.T(VonHand) : moment.Quelle) : string.Empty);
            return;
        }

        _vonFeld.Text = _bisFeld.Text = string.Empty;
        _laengeZeile.Text = Aufnahme.Length == 0 ? string.Empty : "Keine Marke gewählt.";
    }

    private void WunschZahlenNachziehen()
    {
        foreach (var (wunsch, haken) in _wunschhaken)
        {
            string name = wunsch == Videowunsch.Alles ? Sprache.T(Videowunsch.AllesName(_arten, _grund)) : wunsch.Anzeige;
            haken.Content = Rennmodus && Aufnahme.Length > 0 ? $"{name} ({wunsch.Auswaehlen(_liste).Count})" : name;
        }

        if (Rennmodus)
        {
            int zahl = EinzelZahl();
            _einzelnHaken.Content = Aufnahme.Length > 0
                ? Sprache.T("Je Zwischenfall ein Short ({0})", zahl)
                : Sprache.T("Je Zwischenfall ein Short");
        }
    }

    private void StandNachziehen()
    {
        WunschZahlenNachziehen();
        if (Aufnahme.Length == 0)
        {
            _stand.Text = string.Empty;
            _zeigerzeile.Text = string.Empty;
            return;
        }

        var genommen = _liste.Where(m => m.Genommen).ToList();
        var doppel = _doppel.Count > 0
            ? new[] { Sprache.T(_doppel.Count == 1 ? "⚠ {0} mögliches Doppel" : "⚠ {0} mögliche Doppel", _doppel.Count) }
            : Array.Empty<string>();
        _stand.Text = string.Join(" · ", _grund.Zaehlung(genommen, _arten)
            .Concat(doppel)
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
            return;
        if (bildSofort)
        {
            BildHolen();
            return;
        }
        // Restarting the timer means quick pointer moves trigger one frame fetch after they stop.
        // BildHolen stops the timer again.
        _bildTakt.Start();
    }

    private double Jetzt()
    {
        // While playing, the player position is current. _zeiger only follows it on timer ticks.
        if (!_spieler.Spielt)
            return _zeiger;
        return Math.Clamp(_spieler.Sekunde, 0, _dauer);
    }

    private void LautstaerkeZeigen()
    {
        _lautsprecher.Text = _spieler.TonHoerbar ? "🔊" : "🔇";
        _lautsprecher.ToolTip = _spieler.TonHoerbar ? $"{Math.Round(_lautstaerkeRegler.Value)} %" : "Stumm — Ton nur bei 1×";
        _lautstaerkeRegler.ToolTip = Sprache.T("Lautstärke {0} % — Ton nur bei 1×", Math.Round(_lautstaerkeRegler.Value));
    }

    private double Tempowert()
    {
        // Falls back to normal speed when nothing is selected or the tag is not a double.
        return (_tempoWahl.SelectedItem as ComboBoxItem)?.Tag is double tempo ? tempo : 1;
    }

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

        // Within half a second of the end, play restarts from the beginning instead of stopping at
        // once.
        if (_zeiger >= _dauer - 0.5)
            _zeiger = 0;
        _spieler.Tempo = Tempowert();
        // Seek only when the player is more than 0.25 s away from the pointer, so small
        // differences do not cause a jump.
        if (Math.Abs(_spieler.Sekunde - _zeiger) > 0.25)
            _spieler.Springen(_zeiger);
        _spieler.Abspielen();
        // Abspielen may fail to start. The controls switch to playing mode only when it actually
        // runs.
        if (!_spieler.Spielt)
            return;

        _bildTakt.Stop();
        // Bumping the number makes any frame still being extracted fail its check in BildHolen, so
        // it cannot cover the running video.
        _bildNummer++;
        _vorschau.Visibility = Visibility.Collapsed;
        _vorschau.Source = null;
        _spielKnopf.Content = "❚❚";
        _laufTakt.Start();
    }

    private void AnhaltenUndStandbild()
    {
        AnhaltenUndStandbild(true);
    }

    private void AnhaltenUndStandbild(bool standbild)
    {
        // Read this before Anhalten, because afterwards Spielt is false. The pointer takes the
        // player position only if playback was running.
        bool liefe = _spieler.Spielt;
        _spieler.Anhalten();
        _laufTakt.Stop();
        _spielKnopf.Content = "▶";
        _vorschau.Visibility = Visibility.Visible;
        if (!liefe)
            return;

        _zeiger = Math.Clamp(_spieler.Sekunde, 0, _dauer);
        StandNachziehen();
        StrahlZeichnen();
        if (standbild)
            BildHolen();
    }

    public void Anhalten()
    {
        AnhaltenUndStandbild();
    }

    public double Zeigerstellung => Jetzt();

    private void Mitlaufen()
    {
        if (!_spieler.Spielt)
        {
            _laufTakt.Stop();
            return;
        }

        _zeiger = Math.Clamp(_spieler.Sekunde, 0, _dauer);
        // Each tick moves the existing stroke instead of redrawing the whole strip. The stroke is
        // null when there is no recording.
        if (_zeigerstrich is not null)
            Canvas.SetLeft(_zeigerstrich, X(_zeiger) - 1);
        StandNachziehen();
    }

    public bool Taste(Key taste, ModifierKeys mit, IInputElement fokus)
    {
        if (Aufnahme.Length == 0 || _gesperrt)
            return false;
        // Text boxes and an open speed list keep their own keys.
        if (fokus is TextBoxBase || _tempoWahl.IsDropDownOpen)
            return false;

        // Arrow keys also work with modifiers: Shift steps 10 s, otherwise 1 s. All other
        // shortcuts require no modifier.
        bool weit = mit.HasFlag(ModifierKeys.Shift);
        if (taste == Key.Left)
        {
            ZeigerSetzen(Jetzt() - (weit ? 10 : 1), true);
            return true;
        }
        if (taste == Key.Right)
        {
            ZeigerSetzen(Jetzt() + (weit ? 10 : 1), true);
            return true;
        }
        if (mit != ModifierKeys.None)
            return false;

        switch (taste)
        {
            case Key.Space:
                AbspielenUmschalten();
                return true;
            case Key.K:
            case Key.T:
                // K and T count only if _grund maps them to a mark type. Otherwise the key is
                // passed on.
                if (_grund.Taste(taste == Key.K ? 'K' : 'T') is { } art)
                {
                    MarkeSetzen(art, "");
                    return true;
                }
                break;
            case Key.B:
                MarkeSetzen(Momentart.Rundenbeginn, "");
                return true;
            case Key.E:
                MarkeSetzen(Momentart.Rundenende, "");
                return true;
            case Key.Delete:
                if (_gewaehlt is { } gewaehlt)
                    MarkeEntfernen(gewaehlt);
                // Delete is consumed even when no mark is chosen.
                return true;
        }
        return false;
    }
}
