using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// <summary>
/// Die Bildqualität — Schalter in zwei Spalten, Stream und Aufnahme.
/// </summary>
public partial class MainWindow
{
	private void QualitaetSpaltenBauen()
	{
		StackPanel s = QualitaetStreamSpalte;
		s.Children.Add(Spaltenkopf("Stream"));
		Feld(s, "Ziel", w => w.Ziel, (w, v) => w.Ziel = v, () => Qualitaetsplan.Ziele, v => v, null,
			"Wohin der Stream geht — danach richten sich die Vorschläge");
		Abschnitt(s, "BILD");
		Feld(s, "Grösse", w => w.Stream.Groesse, (w, v) => w.Stream.Groesse = v, Groessenwerte, Groessentext,
			v => v.Stream.Groesse, "Kleiner als die Leinwand: OBS skaliert nur den Stream herunter");
		Feld(s, "Kodierer", w => w.Stream.Codec, (w, v) => w.Stream.Codec = v, Codecwerte, Codectext, v => v.Stream.Codec,
			"Twitch und YouTube nehmen H.264 überall an");
		Feld(s, "Steuerung", w => w.Stream.Steuerung, (w, v) => w.Stream.Steuerung = v, () => ["CBR", "VBR"], v => v, v => v.Stream.Steuerung,
			"CBR: feste Bitrate — das wollen beide Dienste");
		Feld(s, "Bitrate", w => Zahltext(w.Stream.Bitrate), (w, v) => w.Stream.Bitrate = Zahl(v), Bildbitraten, Kbit,
			v => Zahltext(v.Stream.Bitrate),
			"Bitrate des Bildes in kbit/s — Twitch nimmt höchstens 6000", zahl: true);
		Feld(s, "Schlüsselbild", w => Zahltext(w.Stream.Schluesselbild), (w, v) => w.Stream.Schluesselbild = Zahl(v), () => ["1", "2", "4"], Sekunden,
			v => Zahltext(v.Stream.Schluesselbild), "Abstand der Schlüsselbilder — beide Dienste wollen 2 s");
		Feld(s, "Vorgabe", w => w.Stream.Vorgabe, (w, v) => w.Stream.Vorgabe = v, Vorgabewerte, Vorgabetext, v => v.Stream.Vorgabe,
			"Voreinstellung des Kodierers — «Schnell» nur, wenn Bilder beim Kodieren verloren gehen");
		Abschnitt(s, "TON");
		Feld(s, "Bitrate", w => Zahltext(w.Stream.Tonbitrate), (w, v) => w.Stream.Tonbitrate = Zahl(v), Tonwerte, Kbit,
			v => Zahltext(v.Stream.Tonbitrate),
			T("AAC Stereo auf Spur {0} — Twitch bis 160, YouTube Live 128 kbit/s", 1));
		// The status line is added after the fields, so it sits at the bottom of the column.
		_qStreamStand = Standzeile(s);

		StackPanel a = QualitaetAufnahmeSpalte;
		a.Children.Add(Spaltenkopf("Aufnahme"));
		Feld(a, "Format", w => w.Format, (w, v) => w.Format = v, () => Qualitaetsplan.Formate.Select(f => f.Bedeutung),
			v => Qualitaetsplan.Formate.FirstOrDefault(f => f.Bedeutung == v).Wert ?? v, null,
			"Hybrid-MP4 übersteht einen Absturz und geht ohne Umwandeln zu YouTube");
		Abschnitt(a, "BILD");
		Feld(a, "Grösse", w => w.Aufnahme.Groesse, (w, v) => w.Aufnahme.Groesse = v, Groessenwerte, Groessentext,
			v => v.Aufnahme.Groesse, "Die Aufnahme ist das Video für YouTube — am besten so gross wie die Leinwand");
		Feld(a, "Kodierer", w => w.Aufnahme.Codec, (w, v) => w.Aufnahme.Codec = v, Codecwerte, Codectext,
			_ => Bildguetewahl.Kennung(BesterCodec()),
			"AV1 und HEVC brauchen für dieselbe Güte 40 bzw. 30 % weniger Bits als H.264");
		Feld(a, "Steuerung", w => w.Aufnahme.Steuerung, (w, v) => w.Aufnahme.Steuerung = v, () => ["CQP", "VBR", "CBR"], v => v, v => v.Aufnahme.Steuerung,
			"CQP: feste Güte — in Bewegung darf der Kodierer mehr Bits ausgeben");
		_qAufnahmeCqp = Feld(a, "Güte (CQP)", w => Zahltext(w.Aufnahme.Cqp), (w, v) => w.Aufnahme.Cqp = Zahl(v),
			() => Qualitaetsplan.Cqpstufen.Select(Zahltext), v => v, v => Zahltext(v.Aufnahme.Cqp),
			"Kleiner ist besser — und grösser die Datei");
		_qAufnahmeBitrate = Feld(a, "Bitrate", w => Zahltext(w.Aufnahme.Bitrate), (w, v) => w.Aufnahme.Bitrate = Zahl(v), Bildbitraten, Kbit,
			v => v.Aufnahme.IstCqp ? null : Zahltext(Sendequalitaet.VorgabeFuer(Sendeweg.Aufnahme, v.Aufnahme.GroesseBei(Leinwand), Bildrate, v.Aufnahme.Videocodec, true).Bis),
			"Bitrate des Bildes in kbit/s — YouTube empfiehlt zum Hochladen 24000 für 1440p60 (H.264)", zahl: true);
		Feld(a, "Schlüsselbild", w => Zahltext(w.Aufnahme.Schluesselbild), (w, v) => w.Aufnahme.Schluesselbild = Zahl(v), () => ["1", "2", "4"], Sekunden,
			v => Zahltext(v.Aufnahme.Schluesselbild), "Abstand der Schlüsselbilder in der Aufnahme");
		Feld(a, "Vorgabe", w => w.Aufnahme.Vorgabe, (w, v) => w.Aufnahme.Vorgabe = v, Vorgabewerte, Vorgabetext, v => v.Aufnahme.Vorgabe,
			"Voreinstellung des Kodierers");
		Abschnitt(a, "TON");
		Feld(a, "Bitrate", w => Zahltext(w.Aufnahme.Tonbitrate), (w, v) => w.Aufnahme.Tonbitrate = Zahl(v), Tonwerte, Kbit,
			v => Zahltext(v.Aufnahme.Tonbitrate),
			T("AAC Stereo auf Spur {0} — eigene Spur, damit sie eine eigene Bitrate haben kann", 2));
		// Checked and Unchecked each report the new state; during filling the code sets IsChecked,
		// which raises them too.
		_qSpuren = new CheckBox { Content = "Spuren je Quelle", Margin = new Thickness(0, 6, 0, 0), ToolTip = T("Mikrofon, Spiel und Discord zusätzlich auf Spur {0}–{1} — zum Nachregeln beim Schneiden. Der fertige Mix bleibt die erste Spur; nur die nimmt YouTube. Die Spuren werden beim nächsten Aufbau der Sammlung gesetzt.", 3, 5) };
		_qSpuren.Checked += (_, _) => SpurenJeQuelleSetzen(true);
		_qSpuren.Unchecked += (_, _) => SpurenJeQuelleSetzen(false);
		a.Children.Add(_qSpuren);
		_qAufnahmeStand = Standzeile(a);

	}

	private Qfeld Feld(Panel spalte, string beschriftung, Func<Qualitaetswahl, string> lesen, Action<Qualitaetswahl, string> schreiben,
		Func<IEnumerable<string>> werte, Func<string, string> anzeige, Func<Qualitaetswahl, string?>? vorschlag, string tooltip, bool zahl = false)
	{
		Grid zeile = new()
		{
			Margin = new Thickness(0, 3, 0, 3)
		};
		// Fixed label width of 96 keeps both columns aligned; the field takes the rest, and the
		// mark gets 22.
		zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
		zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });

		TextBlock name = new() { Text = beschriftung, Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center, ToolTip = tooltip };
		ComboBox feld = new() { IsEditable = zahl, ToolTip = tooltip, MinWidth = 120 };
		Grid.SetColumn(feld, 1);
		// Hidden rather than Collapsed, so the row layout does not shift when the mark appears.
		TextBlock marke = new() { Text = "↺", FontSize = 15, Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, Visibility = Visibility.Hidden };
		Grid.SetColumn(marke, 2);
		zeile.Children.Add(name); zeile.Children.Add(feld); zeile.Children.Add(marke);
		spalte.Children.Add(zeile);

		Qfeld q = new() { Feld = feld, Marke = marke, Zeile = zeile, Lesen = lesen, Schreiben = schreiben, Werte = werte, Anzeige = anzeige, Vorschlag = vorschlag, Zahl = zahl };
		// Every field is registered so filling and marking can walk all of them.
		_qfelder.Add(q);

		// Typing into an editable box does not change SelectionChanged, so numeric boxes also
		// commit on focus loss or Enter.
		feld.SelectionChanged += (_, _) => QualitaetFeldGeaendert();
		if (zahl)
		{
			feld.LostKeyboardFocus += (_, _) => BildbitrateSetzen(q, feld.Text);
			feld.KeyUp += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Return) BildbitrateSetzen(q, feld.Text); };
		}
		marke.MouseLeftButtonUp += (_, _) => QualitaetVorschlagUebernehmen(q);
		return q;
	}

	/// <summary>Eine Wahl in einem der Felder: was in den Feldern steht, geht in die Qualität und wird gesichert.</summary>
	private void QualitaetFeldGeaendert()
	{
		// Filling the boxes raises SelectionChanged too; those changes are not the user's.
		if (_qualitaetFuellt) return;
		bool geaendert = false;
		foreach (Qfeld q in _qfelder)
		{
			if (q.Feld.SelectedItem is not ComboBoxItem { Tag: string wert } || wert == q.Lesen(Wahl)) continue;
			q.Schreiben(Wahl, wert);
			geaendert = true;
		}
		if (geaendert) QualitaetMerken();
	}

	/// <summary>Eine eingetippte Bitrate übernehmen — nur die Ziffern zählen, 0 oder nichts bleibt beim alten Wert.</summary>
	private void BildbitrateSetzen(Qfeld q, string text)
	{
		if (_qualitaetFuellt) return;
		int zahl = Zahl(text);
		if (zahl <= 0 || Zahltext(zahl) == q.Lesen(Wahl)) return;
		q.Schreiben(Wahl, Zahltext(zahl));
		QualitaetMerken();
	}

	/// <summary>Ein Klick auf die Marke ↺ setzt den Vorschlag in das Feld.</summary>
	private void QualitaetVorschlagUebernehmen(Qfeld q)
	{
		if (q.Vorschlag?.Invoke(QualitaetVorschlagJetzt()) is not { } soll || soll == q.Lesen(Wahl)) return;
		q.Schreiben(Wahl, soll);
		QualitaetMerken();
	}

	private TextBlock Spaltenkopf(string text) => new()
	{
		Text = text,
		FontSize = 15,
		FontWeight = System.Windows.FontWeights.SemiBold,
		Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
		Margin = new Thickness(0, 0, 0, 4)
	};

	private void Abschnitt(Panel spalte, string text) => spalte.Children.Add(new TextBlock
	{
		Text = text,
		FontSize = 10,
		FontWeight = System.Windows.FontWeights.SemiBold,
		Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
		Margin = new Thickness(0, 10, 0, 2)
	});

	private TextBlock Standzeile(Panel spalte)
	{
		TextBlock t = new()
		{
			Style = (Style)FindResource("Klein"),
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 10, 0, 0)
		};
		spalte.Children.Add(t);
		return t;
	}

	private void QualitaetFelderFuellen()
	{
		// This flag stays set while every box is rebuilt, because clearing and refilling Items
		// raises SelectionChanged. The finally resets it even if filling throws.
		_qualitaetFuellt = true;
		try
		{
			foreach (Qfeld q in _qfelder)
			{
				string wert = q.Lesen(Wahl);
				q.Feld.Items.Clear();
				List<string> zaehlung = [.. q.Werte()];
				// A stored value missing from the offered list is appended so it can still be
				// selected. An empty value is never added.
				if (wert.Length > 0 && !zaehlung.Contains(wert))
				{
					zaehlung.Add(wert);
				}
				if (q.Zahl)
				{
					// Numeric boxes are sorted by number after the append, so an appended "24000"
					// takes its place in the order. A plain string sort would put "10000" before
					// "6000".
					zaehlung = [.. zaehlung.OrderBy(Zahl)];
				}
				foreach (string wahl in zaehlung)
				{
					q.Feld.Items.Add(new ComboBoxItem { Content = q.Anzeige(wahl), Tag = wahl });
				}
				// Matching is by Tag, the raw value; Content holds only the display text from
				// Anzeige.
				q.Feld.SelectedItem = q.Feld.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == wert);
				// If no item matches, for example when the value is empty, an editable numeric box
				// shows the value as typed text instead.
				if (q.Zahl && q.Feld.SelectedItem is null)
				{
					q.Feld.Text = wert;
				}
			}
			if (_qSpuren is not null)
			{
				_qSpuren.IsChecked = Wahl.SpurenJeQuelle;
			}
			List<Bildformat> wahlen = [.. Ausgabeformat.Gelaeufige];
			// Adds the stored canvas and the current one if they are usable and not already
			// listed. Without a stored state, default is checked and must fail Taugt to be
			// skipped.
			foreach (Bildformat f in new[] { _qualitaetsstand?.Leinwand ?? default, Leinwand })
			{
				if (f.Taugt && !wahlen.Contains(f))
				{
					wahlen.Add(f);
				}
			}
			QualitaetLeinwandWahl.Items.Clear();
			Bildformat? bezug = Leinwandbezug().Aufloesung;
			// With a reference layout, the suggestion derives from it. Otherwise a canvas is
			// suggested only when the current one is not 16:9.
			Bildformat? empfohlen = bezug is Bildformat b ? Breitbild.LeinwandVorschlag(b) : (Breitbild.IstSechzehnNeuntel(Leinwand) ? null : Breitbild.LeinwandVorschlag(Leinwand));
			// Largest area first, e.g. 2560×1440 ahead of 1920×1080.
			foreach (Bildformat f in wahlen.OrderByDescending(f => f.Breite * f.Hoehe))
			{
				QualitaetLeinwandWahl.Items.Add(new ComboBoxItem
				{
					Content = f == empfohlen ? T("{0} · Vorschlag", f) : Breitbild.IstSechzehnNeuntel(f) ? f.ToString() : $"⚠ {f}",
					Tag = f
				});
			}
			LeinwandWarnungZeigen();
			// Selected only after all items exist; if the canvas is not listed, nothing is
			// selected.
			QualitaetLeinwandWahl.SelectedItem = QualitaetLeinwandWahl.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (Bildformat)i.Tag == Leinwand);
			if (_qAufnahmeCqp is not null)
			{
				// The CQP row and the bitrate row are mutually exclusive: exactly one is visible,
				// depending on the rate control.
				_qAufnahmeCqp.Zeile.Visibility = Wahl.Aufnahme.IstCqp ? Visibility.Visible : Visibility.Collapsed;
			}
			if (_qAufnahmeBitrate is not null)
			{
				_qAufnahmeBitrate.Zeile.Visibility = Wahl.Aufnahme.IstCqp ? Visibility.Collapsed : Visibility.Visible;
			}

		}
		finally
		{
			_qualitaetFuellt = false;
		}
		// Runs after the flag is cleared, so the reset marks reflect the values just loaded.
		QualitaetMarkenZeigen();
	}
}
