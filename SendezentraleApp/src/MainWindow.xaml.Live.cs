using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Die Sendung in der Hand der Regie: das Weiterschalten bei Mehrspiel-Sendungen und das
/// Mikrofon (stumm/an) samt seinem Knopf.
/// </summary>
public partial class MainWindow
{
	/// <summary>
	/// Weiter mit dem aktuellen Spiel einer Mehrspiel-Sendung: die Live-Szene des Stils
	/// setzen und den Wechsel melden.
	/// </summary>
	private async Task MehrspielWeiterAsync(String grund)
	{
		// The fields are read once here so that the checks and the later steps use the same
		// broadcast and style, even if the fields change during the await.
		Streamtermin? termin = _sendung;

		Streamstil? stilText = _sendungStil;

		if (termin == null || _obs == null || stilText == null)
		{
			return;
		}

		// Cleared before the OBS call, so the button shows "waiting" as over even if setting the
		// scene fails.
		_mehrspielWartet = false;

		_wechselText = "";

		try
		{
			await _obs.SzeneSetzenAsync(stilText.Liveszene.Trim());

			// _mehrspielNr is used as an index into the sections; it must be in range for this
			// broadcast.
			RegieMelden(Sprache.T("Weiter mit {0} ({1}).", Mehrspiel.Abschnitte(termin)[_mehrspielNr].Spiel, Sprache.T(grund)));

			Schritt(Sprache.T("Live — {0}.", Mehrspiel.Abschnitte(termin)[_mehrspielNr].Spiel));
		}
		catch (Exception fehler)
		{
			RegieMelden(Sprache.T("Weiter: {0}", fehler.Message));
		}

		MehrspielKnopfZeigen();
	}

	/// <summary>
	/// Der Knopf zum Weiterschalten — nur bei einer Mehrspiel-Sendung sichtbar, mit dem
	/// wartenden oder dem nächsten Spiel als Aufschrift.
	/// </summary>
	private void MehrspielKnopfZeigen()
	{
		if (RegieMehrspielKnopf == null)
		{
			return;
		}

		Streamtermin? termin = _sendung;

		if (termin == null || !Mehrspiel.Ist(termin))
		{
			RegieMehrspielKnopf.Visibility = Visibility.Collapsed;

			return;
		}

		List<Spielabschnitt> abschnitte = Mehrspiel.Abschnitte(termin);

		RegieMehrspielKnopf.Visibility = Visibility.Visible;

		// Enabled only when no switch is running and there is either a waiting game or another
		// game after the current one. Example: with 3 games and _mehrspielNr 2, 2 + 1 < 3 is
		// false, so the button reads "Letztes Spiel" and stays disabled unless a game is waiting.
		RegieMehrspielKnopf.IsEnabled = !_mehrspielWechselLaeuft && (_mehrspielWartet || _mehrspielNr + 1 < abschnitte.Count);

		RegieMehrspielKnopf.Content = _mehrspielWartet
			? Sprache.T("▶ Weiter mit {0}", abschnitte[_mehrspielNr].Spiel)
			: _mehrspielNr + 1 < abschnitte.Count
				? Sprache.T("⇄ Nächstes Spiel: {0}", abschnitte[_mehrspielNr + 1].Spiel)
				: "Letztes Spiel";
	}

	private async void RegieMehrspiel_Click(Object sender, RoutedEventArgs e)
	{
		await MehrspielKnopfAsync();
	}

	/// <summary>Der bekannte Stummstand des Mikros; null, solange er unbekannt ist.</summary>
	private Boolean? MikroStumm => _mikro < 0 ? null : _mikro == 1;

	private String Mikroquelle => (_einstellungen.MikrofonQuelle ?? "").Trim();

	/// <summary>Den Stummstand des Mikros aus den gelesenen Tonquellen übernehmen.</summary>
	private void MikroAusTonquellen(IEnumerable<Tonquelle> quellen)
	{
		Boolean? jetzt = Mikrostand.Aus(quellen, Mikroquelle);

		// _mikro is encoded as -1 for unknown, 1 for muted and 0 for on; MikroStumm decodes it
		// back.
		_mikro = jetzt is null ? -1 : jetzt.Value ? 1 : 0;

		MikroKnopfZeigen();
	}

	private async Task<String> MikroBefehlAsync(Mikrobefehl befehl)
	{
		if (_obs?.Verbunden != true)
		{
			return "OBS nicht verbunden";
		}

		String quelle = Mikroquelle;

		if (quelle.Length == 0)
		{
			return "Kein Mikrofon gewählt — Feld «Mikrofon» unter «Was ins Bild kommt»";
		}

		try
		{
			// The current state is read from OBS, not from the cached _mikro, so toggling starts
			// from what OBS really has.
			Boolean jetzt = await _obs.IstStummAsync(quelle);

			Boolean ziel = Mikrostand.Ziel(befehl, jetzt);

			// OBS is only sent a change when the target differs; the cached state and the button
			// are updated either way.
			if (ziel != jetzt)
			{
				await _obs.StummAsync(quelle, ziel);
			}

			_mikro = ziel ? 1 : 0;

			MikroKnopfZeigen();

			if (ziel != jetzt)
			{
				RegieMelden(ziel ? Sprache.T("🎤 Mikro stumm («{0}»).", quelle) : Sprache.T("🎤 Mikro wieder an («{0}»).", quelle));
			}

			return Mikrostand.Antwort(ziel);
		}
		catch (ObsFehler)
		{
			// Die Quelle gibt es in OBS nicht — der Stand wird unbekannt (–1).
			_mikro = -1;

			MikroKnopfZeigen();

			return Sprache.T("Kein Mikrofon «{0}» in OBS", quelle);
		}
		catch (Exception fehler)
		{
			return Sprache.T("Mikro: {0}", fehler.Message);
		}
	}

	private async void RegieMikro_Click(Object sender, RoutedEventArgs e)
	{
		String antwort = await MikroBefehlAsync(Mikrobefehl.Umschalten);

		// Only answers other than "stumm" and "an" are shown to the user.
		if (antwort is not ("stumm" or "an"))
		{
			Melden(antwort);
		}
	}

	/// <summary>
	/// Der Mikroknopf zeigt «🎤 STUMM» (rot) oder «🎤 MIKRO», je nach bekanntem Stummstand.
	/// </summary>
	private void MikroKnopfZeigen()
	{
		// This can be called off the UI thread; it then reposts itself to the dispatcher and
		// returns.
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.InvokeAsync(MikroKnopfZeigen);

			return;
		}

		if (RegieMikroKnopf == null)
		{
			return;
		}

		Boolean verbunden = _obs?.Verbunden == true;

		// Without a connection, a known state is dropped to unknown, so the button never shows a
		// stale mute.
		if (!verbunden && _mikro >= 0)
		{
			_mikro = -1;
		}

		Boolean? stumm = MikroStumm;

		RegieMikroKnopf.IsEnabled = verbunden && Mikroquelle.Length > 0;

		RegieMikroKnopf.Content = stumm == true ? "🎤 STUMM" : "🎤 MIKRO";

		if (stumm == true)
		{
			RegieMikroKnopf.Background = (Brush)FindResource("AlertBrush");

			RegieMikroKnopf.BorderBrush = (Brush)FindResource("AlertBrush");

			RegieMikroKnopf.Foreground = Brushes.White;
		}
		else
		{
			RegieMikroKnopf.ClearValue(Control.BackgroundProperty);

			RegieMikroKnopf.ClearValue(Control.ForegroundProperty);

			if (stumm == false)
			{
				// Mikro an — Akzentrahmen.
				RegieMikroKnopf.BorderBrush = (Brush)FindResource("AccentBrush");
			}
			else
			{
				// Stand unbekannt (–1) — kein Rahmen.
				RegieMikroKnopf.ClearValue(Control.BorderBrushProperty);
			}
		}

		RegieMikroKnopf.ToolTip = Mikroquelle.Length == 0
			? "Mikrofon stumm schalten — erst ein Mikrofon wählen: Feld «Mikrofon» unter «Was ins Bild kommt»."
			: stumm == true
				? Sprache.T("«{0}» ist STUMM — im Stream und in der Aufnahme. Klick schaltet wieder an. (Discord hört dich weiter.)", Mikroquelle)
				: Sprache.T("«{0}» stumm schalten — im Stream und in der Aufnahme; im Bild erscheint «Mikro stumm». Auch vom Stream Deck (Taste «Mikro»).", Mikroquelle);
	}
}
