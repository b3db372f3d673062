using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Musik in den Stilen: Start-, Pausen- und Endmusik, der Pegel als Schieber mit Ziffer,
/// ▶ zum Probehören, die Übernahme auf alle Stile und das Aus- und Zurückblenden der
/// Musikquellen in OBS.
/// </summary>
public partial class MainWindow
{
	/// <summary>Der volle Pfad einer Musik: ein relativer Name liegt unter der Musikbasis.</summary>
	private String Musikdatei(String name)
	{
		// An empty or blank name returns "", never the music base folder itself.
		name = name.Trim();

		if (name.Length == 0)
		{
			return "";
		}

		// A rooted path is used as it is; only relative names are joined with Musikbasis.
		return Path.IsPathRooted(name) ? name : Path.Combine(_einstellungen.Musikbasis, name);
	}

	/// <summary>Der Name der OBS-Musikquelle eines Stils für die Rolle («start», «pause», sonst Ende) — null ohne Musik.</summary>
	private String? Musikname(Streamstil stil, String rolle)
	{
		String musik = rolle switch
		{
			"start" => stil.Startmusik,
			"pause" => stil.Pausenmusik,
			_ => stil.Endmusik,
		};

		// Null when the role has no music or the style has no source marker; callers then do
		// nothing.
		if (musik.Trim().Length == 0 || stil.Quellenmarke.Length == 0)
		{
			return null;
		}

		return Tonweg.Musikquelle(Quellenvorsilbe, rolle, stil.Quellenmarke);
	}

	/// <summary>Die Musik in 15 Schritten über `sekunden` zum Ausblendziel senken.</summary>
	private async Task MusikAusblendenAsync(Streamstil stil, String rolle, Double sekunden, CancellationToken ct)
	{
		String? name = _obs == null ? null : Musikname(stil, rolle);

		if (_obs == null || name == null)
		{
			return;
		}

		try
		{
			for (Int32 i = 1; i <= 15; i++)
			{
				// Linear steps from the style level to the target; step 15 lands exactly on
				// MusikAusblendZiel. Example: from −20 to a target of −50, each step lowers the
				// level by 2 dB.
				await _obs.PegelAsync(name, stil.Musikpegel + (MusikAusblendZiel - stil.Musikpegel) * i / 15.0, ct);

				// There is a wait after every step, including the last, so the whole fade takes
				// about `sekunden`.
				await Task.Delay(TimeSpan.FromSeconds(sekunden / 15.0), ct);
			}

			RegieMelden(Sprache.T("Musik {0} ausgeblendet ({1:0.#} s).", name, sekunden));
		}
		catch (OperationCanceledException)
		{
			// Cancellation is passed on to the caller; other errors are only reported, with the
			// level left wherever the fade stopped.
			throw;
		}
		catch (Exception fehler)
		{
			RegieMelden(Sprache.T("Musik {0}: Ausblenden ging nicht — {1}", name, fehler.Message));
		}
	}

	/// <summary>Der Pegel als Ziffer: der Wert mit «dB» dahinter.</summary>
	private static String Pegeltext(Double db) => $"{db:0} dB".Replace('-', '−');

	/// <summary>Der Pegelschieber zieht Ziffer und laufende Probe nach, und der gewählte Stil
	/// bekommt den neuen Wert.</summary>
	private void StilMusikpegel_Geaendert(Object sender, RoutedPropertyChangedEventArgs<Double> e)
	{
		if (StilMusikpegelText == null)
		{
			return;
		}

		StilMusikpegelText.Text = Pegeltext(StilMusikpegel.Value);

		// The volume is only changed while a preview is running.
		if (_musikProbe != null && _musikProbeKnopf != null)
		{
			_musikProbe.Volume = Tonweg.Lautstaerke(StilMusikpegel.Value);
		}

		// While the UI is being filled (_stileWerdenGesetzt), slider changes are not written back
		// to the style.
		if (_stileWerdenGesetzt || StilGewaehlt is not { } stil)
		{
			return;
		}

		stil.Musikpegel = StilMusikpegel.Value;

		StileSpeichern();
	}

	/// <summary>
	/// Die Musik des gewählten Stils auf alle anderen Stile übernehmen (Nachfrage).
	/// </summary>
	private void StilMusikAufAlle_Click(Object sender, RoutedEventArgs e)
	{
		if (StilGewaehlt is not { } quelle)
		{
			return;
		}

		// The source is left out both by reference and by name, ignoring case, so a same-named
		// copy is not overwritten.
		List<Stil> ziele = AlleStile.Where(s => !ReferenceEquals(s, quelle) && !String.Equals(s.Name, quelle.Name, StringComparison.OrdinalIgnoreCase)).ToList();

		if (ziele.Count == 0)
		{
			Melden("Es gibt keinen anderen Stil.");

			return;
		}

		String frage = quelle.HatMusik
			? Sprache.T("Musik von «{0}» in alle {1} anderen Stile übernehmen? Deren bisherige Musik wird ersetzt.", quelle.Name, ziele.Count)
			: Sprache.T("«{0}» hat keine Musik. Bei allen {1} anderen Stilen die Musik entfernen?", quelle.Name, ziele.Count);

		if (MessageBox.Show(this, frage, Sprache.T("Musik auf alle Stile"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
		{
			return;
		}

		foreach (Stil ziel in ziele)
		{
			ziel.Startmusik = quelle.Startmusik;

			ziel.Pausenmusik = quelle.Pausenmusik;

			ziel.Endmusik = quelle.Endmusik;

			ziel.Musikpegel = quelle.Musikpegel;
		}

		StileSpeichern();

		StileZeigen(StilListe?.SelectedIndex);

		Melden(Sprache.T("Musik von «{0}» in {1} Stile übernommen. In OBS kommt sie mit «Alle Stile in OBS anlegen» oder beim nächsten START.", quelle.Name, ziele.Count));
	}

	/// <summary>▶/■ am Stil: die gewählte Musik mit dem Pegel des Schiebers anhören.</summary>
	private void StilMusikHoeren_Click(Object sender, RoutedEventArgs e)
	{
		if (sender is not Button knopf || knopf.Tag is not String kennung)
		{
			return;
		}

		// Checked before stopping, because stopping clears _musikProbeKnopf.
		Boolean selbst = ReferenceEquals(_musikProbeKnopf, knopf);

		MusikProbeAnhalten();

		if (selbst)
		{
			return; // Ein zweiter Druck auf denselben Knopf hält nur an.
		}

		String name = (FindName(kennung) as TextBox)?.Text.Trim() ?? "";

		String pfad = Musikdatei(name);

		if (pfad.Length == 0 || !File.Exists(pfad))
		{
			Melden(name.Length == 0 ? "Erst eine Musik wählen." : Sprache.T("Musik nicht gefunden: {0}", pfad));

			return;
		}

		// One player is reused, so the MediaEnded handler is attached only once.
		if (_musikProbe == null)
		{
			_musikProbe = new System.Windows.Media.MediaPlayer();

			_musikProbe.MediaEnded += MusikProbe_Beendet;
		}

		_musikProbe.Open(new Uri(pfad));

		// The volume is set from the slider on every start, since the slider can change between
		// previews.
		_musikProbe.Volume = Tonweg.Lautstaerke(StilMusikpegel.Value);

		_musikProbe.Play();

		_musikProbeKnopf = knopf;

		knopf.Content = "■";

		Melden(Sprache.T("Probehören: {0} — ■ hält an.", Path.GetFileName(pfad)));
	}

	private void MusikProbeAnhalten()
	{
		_musikProbe?.Stop();

		_musikProbe?.Close();

		if (_musikProbeKnopf != null)
		{
			_musikProbeKnopf.Content = "▶";
		}

		_musikProbeKnopf = null;
	}

	/// <summary>Die Musikquelle in OBS wieder auf den Pegel des Stils stellen.</summary>
	private async Task MusikPegelZurueckAsync(Streamstil stil, String rolle)
	{
		String? name = _obs == null ? null : Musikname(stil, rolle);

		if (_obs == null || name == null)
		{
			return;
		}

		try
		{
			await _obs.PegelAsync(name, stil.Musikpegel, default);
		}
		catch (Exception fehler)
		{
			RegieMelden(Sprache.T("Musik {0}: Pegel zurück ging nicht — {1}", name, fehler.Message));
		}
	}
}
