using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

/// <summary>
/// Die Mikro-Anzeige am Hauptfenster: ihr Fenster, ihr Takt — der Pegel der gewählten Quelle
/// aus OBS und der Stummstand dazu — und die Discord-Stimme mit ihrem Stand.
/// <para>
/// Das Fenster geht bei einer laufenden Sendung von selbst auf, sobald die Live-Szene kommt
/// (`MikroanzeigeBeimSenden`), und von Hand mit dem Haken; das selbst geöffnete schließt sich
/// mit dem Ende der Sendung.
/// </para></summary>
public partial class MainWindow
{
	private Boolean _mikroanzeigeSendungGeoeffnet;
	/// <summary>Den Takt der Mikro-Anzeige anschließen und starten.</summary>
	private void MikroanzeigeEinrichten()
	{
		// The handler is attached on every call, so this must run only once, or each tick would
		// run twice.
		_mikroanzeigeTakt.Tick += (_, _) => MikroanzeigeTakt();

		_mikroanzeigeTakt.Start();
	}

	/// <summary>Das Fenster aufschlagen — von Hand (der Haken) oder, wenn eine Sendung live geht.</summary>
	private void MikroanzeigeOeffnen(Boolean vonSelbst)
	{
		if (_mikroanzeige != null)
		{
			return;
		}

		Einstellungen e = _einstellungen;

		System.Windows.Rect platz = SystemParameters.WorkArea;

		// Left 0 and top 0 together count as "never placed"; the window then opens 20 px inside
		// the work area's top-left corner.
		Double links = e.MikroanzeigeLinks == 0 && e.MikroanzeigeOben == 0 ? platz.Left + 20 : e.MikroanzeigeLinks;

		Double oben = e.MikroanzeigeLinks == 0 && e.MikroanzeigeOben == 0 ? platz.Top + 20 : e.MikroanzeigeOben;

		// Steht der gemerkte Platz über keinem Bildschirm mehr — Monitor abgesteckt, Auflösung
		// kleiner —, kommt das Fenster in die Ecke des Arbeitsbereichs.
		if (links < SystemParameters.VirtualScreenLeft
			|| oben < SystemParameters.VirtualScreenTop
			|| links > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 60
			|| oben > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
		{
			(links, oben) = (platz.Left + 20, platz.Top + 20);
		}

		Mikroanzeigefenster fenster = new(links, oben, Chatbox.Deckkraft(e.MikroanzeigeDeckkraft), e.MikroanzeigeGesperrt, e.MikroanzeigeDurchklicken, e.MikroanzeigeDiscord);

		// Only the settings object is updated here; storing happens elsewhere.
		fenster.PlatzGeaendert += (l, o) =>
		{
			e.MikroanzeigeLinks = l;

			e.MikroanzeigeOben = o;
		};

		fenster.GesperrtGeaendert += an =>
		{
			e.MikroanzeigeGesperrt = an;

			MikroanzeigeHakenNachziehen();

			ChatboxEinstellungenSichern();
		};

		fenster.Closed += (_, _) =>
		{
			// Nur das offene Fenster meldet sich frei — ein schon ersetztes war's längst.
			if (!ReferenceEquals(_mikroanzeige, fenster))
			{
				return;
			}

			_mikroanzeige = null;

			_mikroanzeigeVonSelbst = false;

			e.MikroanzeigeAn = false;

			MikroanzeigeHakenNachziehen();

			ChatboxEinstellungenSichern();
		};

		// The fields are set before Show; if Show throws, they are reset below and the error is
		// reported.
		_mikroanzeige = fenster;

		_mikroanzeigeVonSelbst = vonSelbst;

		e.MikroanzeigeAn = true;

		try
		{
			fenster.Show();
		}
		catch (Exception fehler)
		{
			_mikroanzeige = null;

			e.MikroanzeigeAn = false;

			Fehler("Mikro-Anzeige", fehler);

			return;
		}

		MikroanzeigeHakenNachziehen();

		RegieMelden(vonSelbst ? Sprache.T("Mikro-Anzeige geöffnet (Live-Szene).") : Sprache.T("Mikro-Anzeige geöffnet."));
	}

	/// <summary>Das Fenster zu — von Hand oder beim Sendungsende; das Pegelabo geht mit.</summary>
	private void MikroanzeigeSchliessen()
	{
		Mikroanzeigefenster? fenster = _mikroanzeige;

		if (fenster == null)
		{
			return;
		}

		_mikroanzeige = null;

		_mikroanzeigeVonSelbst = false;

		_einstellungen.MikroanzeigeAn = false;

		try
		{
			fenster.Close();
		}
		catch (InvalidOperationException)
		{
			// Schon zu.
		}

		MikroanzeigeHakenNachziehen();

		// This call is not awaited; failures are caught inside PegelAbonnierenAsync.
		PegelAbonnierenAsync(false);
	}

	/// <summary>Beim Schließen des Programms — der Takt, das Fenster, die Discord-Stimme.</summary>
	private void MikroanzeigeBeenden()
	{
		_mikroanzeigeTakt.Stop();

		Mikroanzeigefenster? fenster = _mikroanzeige;

		_mikroanzeige = null;

		try
		{
			fenster?.Close();
		}
		catch (InvalidOperationException)
		{
			// Schon zu.
		}

		_discord?.DisposeAsync();
	}

	/// <summary>
	/// Der Takt der Mikro-Anzeige: das Aufschlagen mit der Sendung, der Abgleich mit dem Haken,
	/// Pegel und Stummwarnung, die Discord-Stimme und das Zeigen.
	/// </summary>
	private void MikroanzeigeTakt()
	{
		Einstellungen e = _einstellungen;

		if (_sendung == null)
		{
			_mikroanzeigeSendungGeoeffnet = false;
		}

		// Opens on its own only once per broadcast: not while a window exists, not when the box is
		// already checked, and only with OBS connected and the overlay mode resolving to "live".
		if (e.MikroanzeigeBeimSenden && _mikroanzeige == null && !e.MikroanzeigeAn && _sendung != null && !_mikroanzeigeSendungGeoeffnet)
		{
			if (_obs?.Verbunden == true && Overlaymodus.Bestimmen(DesignFuer(_sendung) ?? OverlayGewaehlt, true, _aktiveSzene ?? string.Empty, AktuellerStil) == "live")
			{
				_mikroanzeigeSendungGeoeffnet = true;

				MikroanzeigeOeffnen(true);
			}
		}

		// Sendung zu — die selbst aufgeschlagene Anzeige geht mit; die von Hand geöffnete bleibt.
		if (_mikroanzeige != null && _mikroanzeigeVonSelbst && _sendung == null)
		{
			RegieMelden(Sprache.T("Mikro-Anzeige geschlossen (Sendung zu Ende)."));

			MikroanzeigeSchliessen();

			ChatboxEinstellungenSichern();
		}

		// The MikroanzeigeAn setting is authoritative: every tick opens or closes the window to
		// match it.
		if (e.MikroanzeigeAn && _mikroanzeige == null)
		{
			MikroanzeigeOeffnen(false);
		}
		else if (!e.MikroanzeigeAn && _mikroanzeige != null)
		{
			MikroanzeigeSchliessen();
		}

		Mikroanzeigefenster? fenster = _mikroanzeige;

		if (fenster == null)
		{
			return;
		}

		if (fenster.Gesperrt != e.MikroanzeigeGesperrt)
		{
			fenster.GesperrtSetzen(e.MikroanzeigeGesperrt);
		}

		if (fenster.Durchklicken != e.MikroanzeigeDurchklicken)
		{
			fenster.DurchklickenSetzen(e.MikroanzeigeDurchklicken);
		}

		// When the OBS connection object has been replaced, the level subscription is moved to the
		// new one.
		if (!ReferenceEquals(_pegelVon, _obs))
		{
			PegelAbonnierenAsync(true);
		}

		// Ein Pegel, der älter als 300 ms ist, zählt als Stille.
		Double pegel = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _pegelTicks)) < TimeSpan.FromMilliseconds(300) ? _pegelRoh : 0;

		// Die Balkenanzeige springt auf die Spitze und sinkt danach langsam.
		_pegelAnzeige = Math.Max(pegel, _pegelAnzeige * 0.6);

		// Seit wann ununterbrochen gesprochen wird — daraus die Stummwarnung.
		if (Mikroanzeige.Spricht(pegel))
		{
			// ??= keeps the first start time, so the duration grows while speech goes on and
			// resets to zero at the first quiet tick.
			_sprichtSeit ??= DateTime.UtcNow;
		}
		else
		{
			_sprichtSeit = null;
		}

		// Example: speaking for 4 s gives a duration of 4 s; silence gives TimeSpan.Zero.
		String warnung = Mikroanzeige.Warnung(MikroStumm, _sprichtSeit is { } seit ? DateTime.UtcNow - seit : TimeSpan.Zero);

		if (e.MikroanzeigeDiscord)
		{
			// Die Discord-Stimme leise neu verbinden, wenn ein Schlüssel da ist.
			if (_discord?.Verbunden != true && !_discordStartet && DateTime.UtcNow >= _discordNaechsterVersuch && e.DiscordStimmeSchluesselGeschuetzt.Length > 0)
			{
				// This is not awaited; the 30 s next-attempt time set inside keeps retries from
				// running on every tick.
				DiscordStimmeStartenAsync(false);
			}
		}

		// The Discord values are null or false when the Discord display is off or not connected.
		fenster.Zeigen(_pegelAnzeige, MikroStumm, e.MikroanzeigeDiscord && _discord?.Verbunden == true ? _discord.Stumm : null, e.MikroanzeigeDiscord && _discord?.Verbunden == true && _discord.Taub, warnung);
	}

	/// <summary>
	/// Das Pegelabo bei OBS: gibt das alte Abo frei, wenn es nicht mehr gewollt ist oder die
	/// Verbindung gewechselt hat, und abonniert bei `an` die aktuelle Verbindung.
	/// </summary>
	private async Task PegelAbonnierenAsync(Boolean an)
	{
		ObsVerbindung? obs = _obs;

		// The handler is removed before unsubscribing, so late events from the old connection no
		// longer reach PegelEmpfangen.
		if (_pegelVon is { } vorher)
		{
			if (!an || !ReferenceEquals(vorher, obs))
			{
				vorher.Pegel -= PegelEmpfangen;

				try
				{
					if (vorher.Verbunden)
					{
						await vorher.PegelAbonnierenAsync(false);
					}
				}
				catch (Exception)
				{
					// Verbindung schon weg.
				}

				// Cleared even when unsubscribing failed, so the next call does not try the old
				// connection again.
				_pegelVon = null;
			}
		}

		if (!an || obs == null || !obs.Verbunden)
		{
			return;
		}

		// Set before the await, so the tick's ReferenceEquals check sees the new connection and
		// does not subscribe a second time.
		_pegelVon = obs;

		obs.Pegel += PegelEmpfangen;

		try
		{
			await obs.PegelAbonnierenAsync(true);
		}
		catch (Exception fehler)
		{
			RegieMelden(Sprache.T("Mikro-Anzeige: Pegel aus OBS nicht abonniert — {0}", fehler.Message));
		}
	}

	private void PegelEmpfangen(String quelle, Double spitze)
	{
		// Levels from other sources are ignored; the name comparison ignores case.
		if (!String.Equals(quelle, Mikroquelle, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		_pegelRoh = spitze;

		// The 64-bit tick value is written here by the event and read in the tick; Interlocked
		// keeps both sides from seeing a torn value.
		Interlocked.Exchange(ref _pegelTicks, DateTime.UtcNow.Ticks);
	}

	/// <summary>Der Menüpunkt «Discord-Stimme verbinden» — die Hilfe mit dem Knopf, der's startet.</summary>
	private void DiscordStimmeVerbinden_Click(Object sender, RoutedEventArgs e)
	{
		OffeneFelderUebernehmen();

		MikroanzeigeStandZeigen();

		Stummhilfe hilfe = new(_einstellungen, () =>
		{
			if (_stand.DarfSpeichern)
			{
				EinstellungenSpeicher.Speichern(_einstellungen);
			}
		}, async () =>
		{
			await DiscordStimmeStartenAsync(true);

			MikroanzeigeStandZeigen();

			return MikroanzeigeStand.Text;
		}, MikroanzeigeStand.Text)
		{
			Owner = this,
		};

		hilfe.ShowDialog();

		FelderZeigen();

		MikroanzeigeStandZeigen();
	}

	/// <summary>
	/// Die Discord-Stimme holen und verbinden. `nachfragen` darf dabei eine Anmeldung im Browser
	/// öffnen; aus dem Takt heraus geht es leise. `_discordStartet` verhindert einen zweiten Gang.
	/// </summary>
	private async Task DiscordStimmeStartenAsync(Boolean nachfragen)
	{
		// The flag is set before the first await, so a second call during a start returns at once.
		if (_discordStartet)
		{
			return;
		}

		_discordStartet = true;

		// Der nächste leise Versuch frühestens in 30 s.
		_discordNaechsterVersuch = DateTime.UtcNow.AddSeconds(30);

		try
		{
			// The old connection is disposed first, so there is never more than one.
			if (_discord != null)
			{
				await _discord.DisposeAsync();

				_discord = null;
			}

			Einstellungen einstellungen = _einstellungen;

			Discordstimme stimme = new(einstellungen.DiscordAnwendungsId, EinstellungenSpeicher.Lesen(einstellungen.DiscordClientSecretGeschuetzt), DiscordHttp);

			// The events can come from another thread; the UI fields are only touched through the
			// dispatcher.
			stimme.Meldung += text => Dispatcher.InvokeAsync(() =>
			{
				_discordStand = text;

				RegieMelden(text);

				MikroanzeigeStandZeigen();
			});

			stimme.NeuerSchluessel += schluessel => Dispatcher.InvokeAsync(() =>
			{
				einstellungen.DiscordStimmeSchluesselGeschuetzt = EinstellungenSpeicher.Schuetzen(schluessel);

				ChatboxEinstellungenSichern();
			});

			stimme.Stand += (stumm, taub) => Dispatcher.InvokeAsync(() =>
			{
				_discordStand = taub ? Sprache.T("verbunden — taub") : stumm ? Sprache.T("verbunden — stumm") : Sprache.T("verbunden — Mikro an");

				MikroanzeigeStandZeigen();
			});

			_discord = stimme;

			using CancellationTokenSource abbruch = new(TimeSpan.FromMinutes(3));

			// The start, including a browser login when nachfragen is set, is cancelled after 3
			// minutes.
			Boolean fertig = await stimme.StartenAsync(EinstellungenSpeicher.Lesen(einstellungen.DiscordStimmeSchluesselGeschuetzt), nachfragen, abbruch.Token);

			if (!fertig)
			{
				await stimme.DisposeAsync();

				_discord = null;
			}
			else
			{
				Melden("Discord-Stimme verbunden — die Mikro-Anzeige zeigt jetzt auch Discord.");
			}
		}
		catch (Exception fehler)
		{
			_discordStand = Sprache.T("Fehler: {0}", fehler.Message);

			RegieMelden(Sprache.T("Discord-Stimme: {0}", fehler.Message));

			if (nachfragen)
			{
				Melden(Sprache.T("Discord-Stimme: {0}", fehler.Message));
			}

			if (_discord != null)
			{
				await _discord.DisposeAsync();

				_discord = null;
			}
		}
		finally
		{
			// Reset in finally, so a failed or cancelled start never blocks later attempts.
			_discordStartet = false;

			MikroanzeigeStandZeigen();
		}
	}

	/// <summary>Der Discord-Stand unter dem Mikro-Anzeige-Haken.</summary>
	private void MikroanzeigeStandZeigen()
	{
		if (MikroanzeigeStand == null)
		{
			return;
		}

		Einstellungen einstellungen = _einstellungen;

		MikroanzeigeStand.Text = einstellungen.DiscordAnwendungsId.Trim().Length == 0
			? "Discord: keine Anwendungs-ID (⚙ Discord)."
			: einstellungen.DiscordClientSecretGeschuetzt.Length == 0
				? "Discord: Client-Secret fehlt (⚙ Discord)."
				: Standzeile(_discordStand);
	}

	/// <summary>
	/// Stand der Discord-Stimme als eine Zeile: das Präfix «Discord-Stimme» fällt weg, ein Text,
	/// der nicht mit «Discord» beginnt, bekommt «Discord: » davor; am Ende steht genau ein Punkt.
	/// </summary>
	internal static String Standzeile(String stand)
	{
		// Examples: "Discord-Stimme: verbunden." becomes "Discord: verbunden."; "Discord
		// getrennt.." becomes "Discord getrennt."; an empty text becomes "Discord: .".
		String text = stand.Trim();

		if (text.StartsWith("Discord-Stimme", StringComparison.Ordinal))
		{
			text = text["Discord-Stimme".Length..].TrimStart(':', ' ');
		}

		text = text.TrimEnd('.', ' ');

		if (!text.StartsWith("Discord", StringComparison.Ordinal))
		{
			text = "Discord: " + text + ".";
		}
		else
		{
			text += ".";
		}

		return text;
	}

	/// <summary>Die Haken im Fenster folgen den Einstellungen.</summary>
	private void MikroanzeigeHakenNachziehen()
	{
		void Haken(String kennung, Boolean wert)
		{
			// The box is only set when it differs, and missing or non-checkbox fields are skipped.
			if (_felder.TryGetValue(kennung, out FrameworkElement? feld) && feld is CheckBox haken && haken.IsChecked != wert)
			{
				haken.IsChecked = wert;
			}
		}

		Haken("MikroanzeigeAn", _einstellungen.MikroanzeigeAn);

		Haken("MikroanzeigeGesperrt", _einstellungen.MikroanzeigeGesperrt);

		Haken("MikroanzeigeDurchklicken", _einstellungen.MikroanzeigeDurchklicken);
	}
}
