using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Die Zeitstrahl-Ansicht des Highlight-Fensters: das Spiel läuft hier neben der Liste — spielen, springen, einen
/// Zustandspunkt auf dem Strahl verschieben, seinen Ausschnitt einstellen oder einen Punkt trennen/zusammenlegen.</summary>
public sealed partial class Zeitstrahleditor
{
	/// <summary>
	/// Shared by all editors; 0..100 on the slider's scale, restored whenever the slider becomes
	/// visible.
	/// </summary>
	internal static double GemerkteLautstaerke = 70;

	private Border Zeile(Kampfmoment m)
	{
		var kasten = new CheckBox
		{
			IsChecked = m.Genommen,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0)
		};
		// Hidden rather than Collapsed keeps the checkbox's space, so the columns of round-end
		// rows stay aligned.
		if (m.Art == Momentart.Rundenende)
			kasten.Visibility = Visibility.Hidden;
		kasten.Click += (_, _) =>
		{
			// An indeterminate (null) state counts as not taken.
			m.Genommen = kasten.IsChecked.GetValueOrDefault();
			DoppelNachziehen();
			StandNachziehen();
			StrahlZeichnen();
			ShortsZeichnen();
			Geaendert?.Invoke();
		};

		var zeile = new DockPanel();
		DockPanel.SetDock(kasten, Dock.Left);
		zeile.Children.Add(kasten);

		var zeit = new TextBlock
		{
			Text = m.Zeit,
			Width = 62,
			FontFamily = new FontFamily("Consolas"),
			Foreground = _text,
			VerticalAlignment = VerticalAlignment.Center
		};
		DockPanel.SetDock(zeit, Dock.Left);
		zeile.Children.Add(zeit);

		var warnung = new TextBlock
		{
			Width = 18,
			Foreground = _gelb,
			FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center
		};
		_warnzeichen[m] = warnung;
		DockPanel.SetDock(warnung, Dock.Left);
		zeile.Children.Add(warnung);

		var nameText = new TextBlock
		{
			Text = Name(m),
			MinWidth = 40,
			FontWeight = FontWeights.SemiBold,
			Foreground = Pinsel(m),
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0),
			TextTrimming = TextTrimming.CharacterEllipsis,
			MaxWidth = 90
		};
		DockPanel.SetDock(nameText, Dock.Left);
		zeile.Children.Add(nameText);

		var plan = Plan();
		var ausschnitt = new TextBlock
		{
			Text = m.Von.HasValue || m.Bis.HasValue
				? Kampfmoment.Zeitstempel(m.Anfang(plan)) + "–" + Kampfmoment.Zeitstempel(m.Ende(plan))
				: string.Empty,
			Width = 84,
			Foreground = _leise,
			FontSize = 11,
			VerticalAlignment = VerticalAlignment.Center,
			ToolTip = "Der gesetzte Ausschnitt; leer = Vorgabe aus ⚙ Analyse"
		};
		DockPanel.SetDock(ausschnitt, Dock.Right);
		zeile.Children.Add(ausschnitt);

		// Last child fills the rest of the row: the source, or the confidence when there is no
		// source.
		zeile.Children.Add(new TextBlock
		{
			Text = m.Quelle.Length > 0 ? m.Quelle : $"{m.Sicherheit} %",
			Foreground = _leise,
			FontSize = 11,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			ToolTip = m.Quelle
		});

		var rahmen = new Border
		{
			Child = zeile,
			Padding = new Thickness(6, 7, 6, 7),
			Tag = m,
			CornerRadius = new CornerRadius(4),
			BorderThickness = new Thickness(1),
			BorderBrush = Brushes.Transparent
		};
		if (_stuecke.TryGetValue(m, out var stueck)
			&& (stueck.Zusammengelegt || stueck.GetrenntVorher || stueck.GetrenntNachher))
		{
			rahmen.BorderBrush = stueck.Zusammengelegt ? _akzent : _gelb;
			if (stueck.Zusammengelegt)
			{
				// A merged piece is drawn as one frame over consecutive rows: only its first row
				// gets the top edge and top corners, only its last the bottom ones, and middle
				// rows keep just the sides.
				bool erstes = ReferenceEquals(stueck.Momente[0], m);
				bool letztes = ReferenceEquals(stueck.Momente[^1], m);
				rahmen.BorderThickness = new Thickness(1, erstes ? 1 : 0, 1, letztes ? 1 : 0);
				rahmen.CornerRadius = new CornerRadius(erstes ? 6 : 0, erstes ? 6 : 0, letztes ? 6 : 0, letztes ? 6 : 0);
				rahmen.Margin = new Thickness(0, erstes ? 3 : 0, 0, letztes ? 3 : 0);
			}
			else
			{
				rahmen.CornerRadius = new CornerRadius(6);
				rahmen.Margin = new Thickness(0, 3, 0, 3);
			}
			rahmen.ToolTip = stueck.Zusammengelegt
				? Sprache.T("Überschneidet sich — zusammengelegt zu einem Stück ({0:0} s). Rechtsklick: trennen", stueck.Dauer)
				: Sprache.T("Überschneidet sich — getrennt geschnitten ({0:0} s). Rechtsklick: zusammenlegen", stueck.Dauer);
		}

		var menue = new ContextMenu();
		rahmen.ContextMenu = menue;
		// The menu is rebuilt on every opening, so it reflects the current pieces and doubles
		// rather than those at row creation.
		rahmen.ContextMenuOpening += (_, e) =>
		{
			menue.Items.Clear();
			if (_stuecke.TryGetValue(m, out var s)
				&& (s.Zusammengelegt || s.GetrenntVorher || s.GetrenntNachher))
			{
				var umschalten = new MenuItem
				{
					Header = s.Zusammengelegt ? (Sprache.IstEnglisch ? "Split" : "Trennen") : "Zusammenlegen"
				};
				umschalten.Click += (_, _) =>
				{
					if (s.Zusammengelegt)
					{
						UeberschneidungSetzen(s.Momente.Skip(1), true);
						return;
					}
					IEnumerable<Kampfmoment> betroffen;
					// When this piece is not split from the one before it, the partner is the
					// first piece in the table that starts at or after this piece's end (1 ms
					// tolerance for rounding) and is split from its own predecessor. All of that
					// piece's moments are passed.
					if (!s.GetrenntVorher)
						betroffen = _stuecke.Values
							.Where(x => x.GetrenntVorher && x.Anfang >= s.Ende - 0.001)
							.Take(1)
							.SelectMany(x => x.Momente);
					else
						betroffen = [m];
					UeberschneidungSetzen(betroffen, false);
				};
				menue.Items.Add(umschalten);
			}

			var markiert = Markierte();
			var nachlesen = new MenuItem
			{
				Header = markiert.Count > 1 && markiert.Contains(m)
					? Sprache.T("Genau nachlesen ({0} Marken)", markiert.Count)
					: "Genau nachlesen"
			};
			nachlesen.Click += (_, _) => Nachlesen(m);
			menue.Items.Add(nachlesen);

			if (_doppel.ContainsKey(m))
			{
				var entfernen = new MenuItem { Header = "Doppel entfernen" };
				entfernen.Click += (_, _) => MarkeEntfernen(m);
				var keinDoppel = new MenuItem { Header = "Kein Doppel" };
				keinDoppel.Click += (_, _) =>
				{
					m.KeinDoppel = true;
					DoppelNachziehen();
					StandNachziehen();
					ShortsZeichnen();
					Geaendert?.Invoke();
				};
				menue.Items.Add(entfernen);
				menue.Items.Add(keinDoppel);
			}

			if (menue.Items.Count == 0)
				e.Handled = true;
		};
		return rahmen;
	}

	private void DoppelNachziehen()
	{
		_doppel = Doppelpruefung.Verdacht(_liste);
		foreach (var (moment, zeichen) in _warnzeichen)
		{
			if (_doppel.TryGetValue(moment, out var gleicher))
			{
				zeichen.Text = "⚠";
				zeichen.ToolTip = Sprache.T("Möglicherweise doppelt gelesen — wie {0} {1}. Rechtsklick: «Doppel entfernen» oder «Kein Doppel»", gleicher.Zeit, gleicher.Quelle);
			}
			else
			{
				zeichen.Text = string.Empty;
				zeichen.ToolTip = null;
			}
		}
	}

	private void MarkeEntfernen(Kampfmoment g)
	{
		_liste.Remove(g);
		// Selection moves to the remaining marker closest in time, or null when the list is now
		// empty.
		if (ReferenceEquals(_gewaehlt, g))
			_gewaehlt = _liste.OrderBy(m => Math.Abs(m.Sekunde - g.Sekunde)).FirstOrDefault();
		if (g.Rundengrenze && g.VonHand)
			RundenNeu();
		ListeFuellen();
		FelderZeigen();
		StandNachziehen();
		StrahlZeichnen();
		ShortsZeichnen();
		Geaendert?.Invoke();
	}

	private void ListeFuellen()
	{
		_listbox.Items.Clear();
		// OrderBy is stable, so markers at the same second keep their insertion order. Only
		// moments in the video form pieces; the rest get no frame.
		_liste = _liste.OrderBy(m => m.Sekunde).ToList();
		_stuecke = Schnittplan.Einheiten(_liste.Where(m => m.ImVideo), Plan())
			.SelectMany(e => e.Momente.Select(m => (m, e)))
			.ToDictionary(x => x.Item1, x => x.Item2);
		// Zeile registers every new row here, so old rows must be dropped first or
		// DoppelNachziehen keeps updating detached glyphs.
		_warnzeichen.Clear();
		// Round separators are merged into the sorted moments. This assumes _runden is ordered by
		// Anfang. A round starting at or before a moment's second goes above it, and rounds after
		// the last moment are appended. The queue is a copy, so _runden is not consumed.
		var runden = new Queue<Runde>(_runden);
		foreach (var moment in _liste)
		{
			while (runden.Count > 0 && runden.Peek().Anfang <= moment.Sekunde)
				_listbox.Items.Add(Trennzeile(runden.Dequeue()));
			_listbox.Items.Add(Zeile(moment));
		}
		while (runden.Count > 0)
			_listbox.Items.Add(Trennzeile(runden.Dequeue()));
		// Must run after the rows exist, because it only updates glyphs present in _warnzeichen.
		DoppelNachziehen();
		if (_gewaehlt != null)
			ListeWaehlen(_gewaehlt);
	}

	private void FeldUebernehmen()
	{
		var moment = _gewaehlt;
		if (moment == null)
			return;
		var vorher = (moment.Von, moment.Bis);
		var plan = Plan();
		// A field still showing its value is left alone, so a range that follows the plan keeps
		// following it.
		var anfang = moment.Anfang(plan).ToString("0.0", CultureInfo.InvariantCulture);
		var ende = moment.Ende(plan).ToString("0.0", CultureInfo.InvariantCulture);
		// Accepts either a comma or a point as the decimal mark, so "12,5" and "12.5" both give
		// 12.5. Unparsable text leaves the value unchanged; parsed values are clamped to
		// 0.._dauer.
		if (_vonFeld.Text != anfang
			&& double.TryParse(_vonFeld.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var von))
			moment.Von = Math.Clamp(von, 0, _dauer);
		if (_bisFeld.Text != ende
			&& double.TryParse(_bisFeld.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var bis))
			moment.Bis = Math.Clamp(bis, 0, _dauer);
		FelderZeigen();
		StrahlZeichnen();
		// Leaving a field without changing it stores nothing, so the list is not rebuilt and
		// Geaendert is not raised.
		if (vorher.Von == moment.Von && vorher.Bis == moment.Bis)
			return;
		ListeFuellen();
		ShortsZeichnen();
		Geaendert?.Invoke();
	}

	private void MarkeSetzen(Momentart art, string ereignis = "")
	{
		if (Aufnahme.Length == 0 || _gesperrt)
			return;
		// Markers are stored to 0.1 s.
		double sekunde = Math.Round(Jetzt(), 1);
		var marke = new Kampfmoment
		{
			Sekunde = sekunde,
			Art = art,
			Sicherheit = 100,
			Quelle = VonHand,
			Ereignis = ereignis
		};
		// Scene markers get a default clip from 3 s before to 6 s after, clamped to the video.
		// Example: at 1.5 s in a 60 s video this is 0.0–7.5.
		if (art == Momentart.Rundenende)
		{
			marke.Von = Math.Max(0, sekunde - 3);
			marke.Bis = Math.Min(_dauer, sekunde + 6);
		}
		_liste.Add(marke);
		_gewaehlt = marke;
		if (marke.Rundengrenze)
		{
			AnhaltenUndStandbild(false);
			ZeigerSetzen(sekunde, true);
			RundenNeu();
		}
		else
		{
			ListeFuellen();
		}
		FelderZeigen();
		StandNachziehen();
		StrahlZeichnen();
		ShortsZeichnen();
		Geaendert?.Invoke();
		if (marke.Rundengrenze)
			RundenmarkeGesetzt?.Invoke(marke);
	}

	private void BildTaktTick(object sender, EventArgs e)
	{
		BildHolen();
	}

	private void LaufTaktTick(object sender, EventArgs e)
	{
		Mitlaufen();
	}

	private void SpielerBereit()
	{
		if (!_gesperrt)
			_spielKnopf.IsEnabled = Aufnahme.Length > 0;
		_spieler.Springen(_zeiger);
	}

	private void SpielerFehler(string grund)
	{
		AnhaltenUndStandbild();
		_spielKnopf.IsEnabled = false;
		if (Aufnahme.Length > 0)
			Meldung?.Invoke(Sprache.T("Player: {0} — Standbild über ffmpeg.", grund));
	}

	private void SpielerFertig()
	{
		_laufTakt.Stop();
		_spielKnopf.Content = "▶";
		_vorschau.Visibility = Visibility.Visible;
		ZeigerSetzen(_dauer, true);
	}

	private void VorschauGeklickt(object sender, MouseButtonEventArgs e)
	{
		Ansicht.Focus();
		if (Aufnahme.Length > 0 && !_gesperrt)
			AbspielenUmschalten();
		e.Handled = true;
	}

	private void StrahlGeklickt(object sender, MouseButtonEventArgs e)
	{
		if (Aufnahme.Length == 0)
			return;
		Ansicht.Focus();
		double x = e.GetPosition(_strahl).X;
		double sekunde = Sekunde(x);
		// Hit radius is 6 px around a marker's x. Among hits the closest in seconds wins, and the
		// pointer snaps to it; otherwise it goes to the clicked second.
		var naechster = _liste
			.Where(m => Math.Abs(X(m.Sekunde) - x) <= 6)
			.OrderBy(m => Math.Abs(m.Sekunde - sekunde))
			.FirstOrDefault();
		if (naechster != null && !ReferenceEquals(naechster, _gewaehlt))
		{
			_gewaehlt = naechster;
			ListeWaehlen(naechster);
			FelderZeigen();
		}
		ZeigerSetzen(naechster?.Sekunde ?? sekunde, false);
	}

	private void StrahlGroesseGeaendert(object sender, SizeChangedEventArgs e)
	{
		StrahlZeichnen();
	}

	private void ListeGewaehlt(object sender, SelectionChangedEventArgs e)
	{
		if (_listbox.SelectedItem is Border zeile && zeile.Tag is Kampfmoment moment)
		{
			_gewaehlt = moment;
			FelderZeigen();
			// Selections made by code leave the pointer where it is.
			if (!_waehltSelbst)
				ZeigerSetzen(moment.Sekunde, false);
		}
	}

	private void SpielKnopfGeklickt(object sender, RoutedEventArgs e)
	{
		AbspielenUmschalten();
	}

	private void TempoGewaehlt(object sender, SelectionChangedEventArgs e)
	{
		_spieler.Tempo = Tempowert();
		LautstaerkeZeigen();
	}

	private void LautstaerkeGeaendert(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		GemerkteLautstaerke = _lautstaerkeRegler.Value;
		// Slider 0..100 maps to player volume 0..1, e.g. 70 becomes 0.7.
		_spieler.Lautstaerke = _lautstaerkeRegler.Value / 100;
		LautstaerkeZeigen();
	}

	private void LautstaerkeSichtbarGeaendert(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (_lautstaerkeRegler.IsVisible)
			_lautstaerkeRegler.Value = GemerkteLautstaerke;
	}

	private void EineSekundeZurueck(object sender, RoutedEventArgs e)
	{
		ZeigerSetzen(_zeiger - 1, true);
	}

	private void EineSekundeVor(object sender, RoutedEventArgs e)
	{
		ZeigerSetzen(_zeiger + 1, true);
	}

	private void ZehnSekundenZurueck(object sender, RoutedEventArgs e)
	{
		ZeigerSetzen(_zeiger - 10, true);
	}

	private void ZehnSekundenVor(object sender, RoutedEventArgs e)
	{
		ZeigerSetzen(_zeiger + 10, true);
	}

	private void VonSetzen(object sender, RoutedEventArgs e)
	{
		var moment = _gewaehlt;
		if (moment == null)
			return;
		var plan = Plan();
		moment.Von = Math.Round(_zeiger, 1);
		// Keeps the clip at least 0.5 s long. Example: Von 10.0 with end 10.3 sets Bis to 11.0.
		if (moment.Ende(plan) <= moment.Von + 0.5)
			moment.Bis = moment.Von + 1;
		FelderZeigen();
		StrahlZeichnen();
		Geaendert?.Invoke();
	}

	private void BisSetzen(object sender, RoutedEventArgs e)
	{
		var moment = _gewaehlt;
		if (moment == null)
			return;
		var plan = Plan();
		moment.Bis = Math.Round(_zeiger, 1);
		// Mirror of VonSetzen. Example: Bis 5.0 with start 4.8 sets Von to 4.0. Near zero Von is
		// clamped, so Bis 0.4 gives a 0.4 s clip.
		if (moment.Bis <= moment.Anfang(plan) + 0.5)
			moment.Von = Math.Max(0, moment.Bis.Value - 1);
		FelderZeigen();
		StrahlZeichnen();
		Geaendert?.Invoke();
	}

	private void VonFeldVerlassen(object sender, RoutedEventArgs e)
	{
		FeldUebernehmen();
	}

	private void BisFeldVerlassen(object sender, RoutedEventArgs e)
	{
		FeldUebernehmen();
	}

	private void NachlesenGeklickt(object sender, RoutedEventArgs e)
	{
		Nachlesen(null);
	}

	private void EntfernenGeklickt(object sender, RoutedEventArgs e)
	{
		var moment = _gewaehlt;
		if (moment == null)
			return;
		MarkeEntfernen(moment);
	}
}
