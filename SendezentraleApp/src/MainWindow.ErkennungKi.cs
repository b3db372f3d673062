using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
	// ---- Erkennung -------------------------------------------------------

	/// <summary>Welcher Weg gewählt ist: aus, «KI geführt» oder «KI total».</summary>
	private Kiweg ErkWeg =>
		ErkWegTotal.IsChecked == true ? Kiweg.Total
		: ErkWegGefuehrt.IsChecked == true ? Kiweg.Gefuehrt
		: Kiweg.Manuell;

	private void ErkWeg_Checked(object sender, RoutedEventArgs e)
	{
		// Checked fires during XAML loading before later controls exist; skip until the panel is
		// built.
		if (ErkKiKasten == null) return;
		var weg = ErkWeg;
		ErkKiKasten.Visibility = weg == Kiweg.Manuell ? Visibility.Collapsed : Visibility.Visible;
		ErkStelleKnopf.Visibility = weg == Kiweg.Gefuehrt ? Visibility.Visible : Visibility.Collapsed;
		ErkStellenLeerenKnopf.Visibility = weg == Kiweg.Gefuehrt ? Visibility.Visible : Visibility.Collapsed;
		ErkAbstandText.Visibility = ErkAbstandWahl.Visibility =
			weg == Kiweg.Total ? Visibility.Visible : Visibility.Collapsed;
		ErkUmkreisText.Visibility = ErkUmkreisWahl.Visibility =
			weg == Kiweg.Gefuehrt ? Visibility.Visible : Visibility.Collapsed;
		ErkKiKnoepfe();
	}

	private void ErkKiWahl_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_erkStumm) return;
		if (ErkAbstandWahl.SelectedItem is ComboBoxItem { Tag: int abstand })
			_einstellungen.ErkennungAbstand = abstand;
		if (ErkUmkreisWahl.SelectedItem is ComboBoxItem { Tag: int umkreis })
			_einstellungen.ErkennungUmkreis = umkreis;
		EinstellungenSichern();
	}

	private void ErkStelleMerken_Click(object sender, RoutedEventArgs e) => ErkStelleMerken();

	/// <summary>«Stelle merken» (S): die Stelle, auf der wir stehen — samt dem Bereich, den wir
	/// gerade gezogen haben. Mit «Stellen leeren» fängt eine neue Liste an.</summary>
	private void ErkStelleMerken()
	{
		if (_erkAufnahme.Length == 0)
		{
			ErkKiStand.Text = "Erst eine Aufnahme wählen.";
			return;
		}
		if (_erkBereich is not { } bereich)
		{
			ErkKiStand.Text = "Erst einen Bereich im Bild ziehen — bei «KI geführt» geht nur der Bereich an die KI.";
			return;
		}
		// Pausing first pins the playback position, so the stored second matches the frame the
		// area was drawn on.
		ErkAnhalten();
		// Rounded to tenths so stored spots and their timestamps stay stable.
		var sekunde = Math.Round(ErkSekunde, 1);
		// Spots closer than one second to an existing one count as duplicates. Example: 83.4 is
		// rejected when 82.9 is stored.
		if (_erkStellen.Any(s => Math.Abs(s.Sekunde - sekunde) < 1d))
		{
			ErkKiStand.Text = Sprache.T("{0} ist schon gemerkt.", Kampfmoment.Zeitstempel(sekunde));
			return;
		}
		_erkStellen.Add(new Kistelle(sekunde, bereich));
		ErkKiStand.Text = Sprache.T(
			_erkStellen.Count == 1 ? "{0} Stelle gemerkt: {1} — «KI starten …»." : "{0} Stellen gemerkt: {1} — «KI starten …».",
			_erkStellen.Count,
			string.Join(", ", _erkStellen.OrderBy(s => s.Sekunde).Select(s => Kampfmoment.Zeitstempel(s.Sekunde))));
	}

	private void ErkStellenLeeren_Click(object sender, RoutedEventArgs e)
	{
		_erkStellen.Clear();
		ErkKiStand.Text = "Keine Stellen gemerkt.";
	}

	/// <summary>Der Lauf im Ordner des Spiels.</summary>
	private string ErkLaufdatei(Spielwissen w) => Path.Combine(_erkSammlung!.Spielordner(w), "ki-lauf.json");

	private void ErkKiKnoepfe()
	{
		// Also called before the window is fully built, when the buttons may still be null.
		if (ErkKiWeiterKnopf == null) return;
		bool laeuft = _erkAbbruch != null;
		// The run file is only read while idle; during a run the resume button stays disabled
		// anyway.
		var stand = !laeuft && _erkWissen != null && _erkSammlung != null
			? Kilaufstand.Laden(ErkLaufdatei(_erkWissen))
			: null;
		bool offen = stand?.Offen == true;
		ErkKiStartKnopf.IsEnabled = !laeuft;
		ErkKiAnhaltenKnopf.IsEnabled = laeuft;
		ErkKiWeiterKnopf.IsEnabled = offen;
		// Der angehaltene Lauf steht da, sobald man das Spiel wählt.
		if (offen && !laeuft && ErkKiStand.Text.Length == 0)
			ErkKiStand.Text = Sprache.T("Angehalten: {0}", ErkKiStandText(stand!))
				+ (stand!.Ende.Length > 0 ? " — " + stand.Ende : string.Empty);
	}

	private void ErkKiAnhalten_Click(object sender, RoutedEventArgs e)
	{
		// Cancellation is cooperative: the request already in flight finishes before the run
		// stops.
		_erkAbbruch?.Cancel();
		ErkKiStand.Text = "Hält nach der laufenden Anfrage an …";
	}

	private void ErkKiStarten_Click(object sender, RoutedEventArgs e) => _ = ErkKiAsync(fortsetzen: false);

	private void ErkKiWeiter_Click(object sender, RoutedEventArgs e) => _ = ErkKiAsync(fortsetzen: true);

	/// <summary>Die KI sucht in der Aufnahme nach den Ereignissen, die noch Beispiele brauchen —
	/// als neuer Lauf oder als Fortsetzung eines angehaltenen.</summary>
	private async Task ErkKiAsync(bool fortsetzen)
	{
		// Blocks re-entry while a run or another recognition job is busy; both handlers discard
		// the task, so this guard is the only protection.
		if (_erkAbbruch != null || _erkBeschaeftigt) return;
		if (_erkWissen == null || _erkSammlung == null)
		{
			ErkKiStand.Text = "Erst links ein Spiel wählen.";
			return;
		}
		var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
		if (ffmpeg == null)
		{
			ErkKiStand.Text = "ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».";
			return;
		}

		var wissen = _erkWissen;
		var laufdatei = ErkLaufdatei(wissen);

		var dienst = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Bildanalyse);
		// A resume takes all settings from the saved run file, not from the current controls, so
		// the recording, spots and interval stay those of the paused run.
		var stand = fortsetzen ? Kilaufstand.Laden(laufdatei) : null;
		if (fortsetzen)
		{
			if (stand?.Offen != true)
			{
				ErkKiStand.Text = "Kein angehaltener Lauf für dieses Spiel.";
				ErkKiKnoepfe();
				return;
			}
			// The saved path may point to a recording that was moved or deleted since pausing.
			if (!File.Exists(stand.Aufnahme))
			{
				ErkKiStand.Text = Sprache.T("Die Aufnahme des Laufs ist nicht mehr da: {0}", stand.Aufnahme);
				return;
			}
		}
		else
		{
			// «KI geführt» braucht die Bilder aus dem von uns gezogenen Bereich, «KI total» das ganze Bild.
			var weg = ErkWeg;
			if (weg == Kiweg.Manuell)
				return;
			if (_erkAufnahme.Length == 0 || _erkDauer <= 0)
			{
				ErkKiStand.Text = "Erst eine Aufnahme wählen.";
				return;
			}
			// Geführt braucht gemerkte Stellen.
			if (weg == Kiweg.Gefuehrt && _erkStellen.Count == 0)
			{
				ErkKiStand.Text = "Erst Stellen merken: Bereich ziehen, zur Stelle spulen, «Stelle merken» (S).";
				return;
			}
			stand = new Kilaufstand
			{
				Weg = weg,
				Aufnahme = _erkAufnahme,
				Dauer = _erkDauer,
				Videobreite = _erkGroesse.Item1,
				Videohoehe = _erkGroesse.Item2,
				Modell = dienst?.Analysemodell ?? (_einstellungen.ErkennungModell.Trim() is { Length: > 0 } m ? m : "gemini-3.5-flash-lite"),
				Abstand = _einstellungen.ErkennungAbstand,
				Umkreis = _einstellungen.ErkennungUmkreis,
				Stellen = [.. _erkStellen.OrderBy(s => s.Sekunde)],
			};
		}

		// Ein neuer Lauf, oder ein fortgesetzter mit anderem Dienst, nimmt Anbieter und Modell des Dienstes.
		stand.Kostenlos = _einstellungen.KiKostenlos;
		// A fresh run always takes provider and model from the current service; a resumed run
		// keeps its stored model unless the service has changed since it was paused.
		if (dienst != null && (dienst.Kennung != stand.Anbieter || !fortsetzen))
		{
			stand.Anbieter = dienst.Kennung;
			stand.Modell = dienst.Analysemodell;
		}
		stand.Kosten = dienst?.Kosten ?? Kikosten.Preisliste;
		var anbietername = dienst?.Name ?? Kiwahl.Name(_einstellungen, Kiwahl.Primaer(_einstellungen));

		var spiel = wissen.Spiel;
		var ziel = wissen.Ziel;
		var werk = Werkmusterablage.Fuer(spiel);
		var ereignisse = Erkennungsmodell.Auswerten(wissen, wissen.Name, werk, ErkNamen);
		var ich = Erkennungsziel.Gebaendigt(ziel);
		// Nur Ereignisse, die ihr Ziel noch nicht erreicht haben.
		var offen = Stoppregel.Offen(ereignisse.Select(s => s.Ereignis.Kennung),
			Beispielsammlung.Zaehlen(wissen, true), ich);
		if (offen.Count == 0)
		{
			ErkKiStand.Text = Sprache.T("Jedes Ereignis hat sein Ziel ({0}) — die KI hätte nichts zu tun.", ich);
			return;
		}
		var gewuenscht = ereignisse.Where(s => offen.Contains(s.Ereignis.Kennung)).ToList();

		// Das Tageskontingent des Modells.
		var kontingent = Kikontingent.Laden(ErkKontingentdatei);
		var konto = Kiwahl.Kontingentname(stand.Anbieter, stand.Modell);
		var (deckel, gestellt, abgewiesen, _) = kontingent.Heute(konto, DateTime.UtcNow);
		kontingent.Modelle.TryGetValue(konto, out var modell);

		var anweisung = Kiauftrag.Anweisung(spiel, gewuenscht, wissen.Name, stand.Weg ?? Kiweg.Gefuehrt,
			stand.Weg == Kiweg.Total ? 1 : 2 * stand.Umkreis + 1);
		var plan = Kiplan.Rechnen(new Kiwunsch
		{
			Weg = stand.Weg ?? Kiweg.Gefuehrt,
			Aufnahme = stand.Aufnahme,
			Dauer = stand.Dauer,
			Videobreite = stand.Videobreite,
			Videohoehe = stand.Videohoehe,
			Abstand = stand.Abstand,
			Umkreis = stand.Umkreis,
			Stellen = stand.Stellen,
			AbSekunde = stand.NaechsteSekunde,
			AbStelle = stand.NaechsteStelle,
			Modell = stand.Modell,
			Anbieter = stand.Anbieter,
			Anbietername = anbietername,
			Kosten = stand.Kosten ?? Kikosten.Preisliste,
			Kostenlos = stand.Kostenlos,
			ChfJeUsd = _einstellungen.KiKurs,
			Anweisung = anweisung,
			Tageslimit = deckel,
			HeuteGestellt = gestellt,
			OffeneEreignisse = offen,
		});
		// Zero requests means the saved position is already past the end of the recording or past
		// the last spot.
		if (plan.Anfragen == 0)
		{
			ErkKiStand.Text = "Da ist nichts mehr zu lesen.";
			return;
		}

		var ersatzhinweis = dienst is { } col ? Kiwahl.Ersatzhinweis(_einstellungen, col, Kiaufgabe.Bildanalyse) : string.Empty;
		var bestaetigt = Kiuebersichtfenster.Zeigen(this, spiel, plan,
			[.. gewuenscht.Select(s => Sprache.T(s.Ereignis.Name))],
			ich,
			new Kiuebersichtfenster.Kontingentstand(deckel, gestellt, abgewiesen, modell?.Gemeldet),
			dienst != null, fortsetzen,
			dienst != null && dienst.Kennung == "openai" ? dienst.Schluessel.Length > 0 : dienst != null,
			ersatzhinweis);

		if (dienst is { Kennung: "openai" })
		{
			var hinweis = Kiwahl.Schluesselhinweis(_einstellungen);
			if (hinweis is { Length: > 0 })
				RegieMelden(hinweis);
		}

		// Confirming without any service only shows which service is missing; nothing is sent.
		if (bestaetigt && dienst == null)
		{
			ErkKiStand.Text = Kiwahl.Fehlt(Kiaufgabe.Bildanalyse);
			return;
		}
		if (!bestaetigt)
		{
			ErkKiStand.Text = "Abgebrochen — nichts gefragt.";
			return;
		}

		// The ceiling is cumulative: requests already made in earlier sessions plus the new plan.
		// Example: 40 done and 25 planned give a ceiling of 65.
		stand.AnfragenHoechstens = stand.Anfragen + plan.Anfragen;
		// Clearing the end mark and reason before saving makes the file count as a running run
		// again, so a crash mid-run leaves it resumable.
		stand.Beendet = null;
		stand.Ende = string.Empty;
		try { stand.Speichern(laufdatei); }
		catch (Exception e) { Fehler(Sprache.T("Erkennung"), e); return; }
		var kosten = stand.Kosten switch
		{
			Kikosten.Abo => Sprache.T("im Abo"),
			Kikosten.Lokal => Sprache.T("lokal, kostenlos"),
			_ when plan.KostenUsd is { } u => stand.Kostenlos
				? Sprache.T("kostenlos")
				: Sprache.T("höchstens {0}", Kiplan.Geld(u, "USD")),
			_ => Sprache.T("Preis unbekannt"),
		};
		RegieMelden(Sprache.T(
			fortsetzen ? "Erkennung «{0}»: {1} fortgesetzt — {2}, höchstens {3} Anfragen, {4}, Modell {5}, offen: {6}."
				: "Erkennung «{0}»: {1} gestartet — {2}, höchstens {3} Anfragen, {4}, Modell {5}, offen: {6}.",
			spiel,
			stand.Weg == Kiweg.Total ? Sprache.T("KI total") : Sprache.T("KI geführt"),
			Path.GetFileName(stand.Aufnahme), plan.Anfragen, kosten, stand.Modell,
			string.Join(", ", gewuenscht.Select(s => Sprache.T(s.Ereignis.Name))))
			+ " " + Sprache.T("KI: {0}", anbietername)
			+ (ersatzhinweis.Length > 0 ? " (" + ersatzhinweis + ")" : string.Empty));

		// The token source doubles as the "running" flag: a non-null value blocks a second start
		// and enables the pause button, so it must be set before ErkKiKnoepfe.
		_erkAbbruch = new CancellationTokenSource();
		ErkKiKnoepfe();
		var bildquelle = new Filmbildquelle(ffmpeg, stand.Aufnahme,
			Path.Combine(ErkArbeitsordner, "ki"));
		var kilauf = new Kilauf(dienst!.Anfrage, bildquelle, kontingent);
		kilauf.Fortschritt += s => ErkKiStand.Text = ErkKiStandText(s);
		ErkKiStand.Text = ErkKiStandText(stand);
		Kilaufende ende;
		try
		{
			ende = await kilauf.LaufenAsync(stand, spiel, wissen.Name, ich, ereignisse,
				() => Beispielsammlung.Zaehlen(wissen, true),
				(fund, _) => ErkVorschlagAsync(ffmpeg, wissen, stand, fund),
				s =>
				{
					// Nach jeder Anfrage liegen Stand und Kontingent auf der Platte.
					try { s.Speichern(laufdatei); kontingent.Speichern(ErkKontingentdatei); }
					catch (Exception) { }
				}, _erkAbbruch.Token);
		}
		catch (Exception e)
		{
			ende = Kilaufende.Fehler;
			stand.Ende = e.Message;
			// On an exception the message is kept as the end reason, so the paused run shows why
			// it stopped.
			try { stand.Speichern(laufdatei); } catch (Exception) { }
		}
		finally { _erkAbbruch.Dispose(); _erkAbbruch = null; }
		ErkKiStand.Text = ErkKiStandText(stand) + " — " + stand.Ende;
		RegieMelden(Sprache.T("Erkennung «{0}»: KI {1} — {2}. {3}", wissen.Spiel,
			Sprache.T(ende.ToString()), ErkKiStandText(stand), stand.Ende));
		// The user may have switched games during the await; refresh the event list only if the
		// same game is still shown.
		if (ReferenceEquals(_erkWissen, wissen))
			ErkEreignisseZeigen();
		ErkKiKnoepfe();
	}

	/// <summary>Der Stand der Sitzung in einer Zeile: was gefragt wird, was es kostet, wo der Weg ist.</summary>
	private string ErkKiStandText(Kilaufstand s)
	{
		var kosten = s.Kostenlos ? Sprache.T("0 CHF (kostenlos · {0:#,0} Token)", s.Eingabetoken + s.Ausgabetoken)
			: Kipreise.Fuer(s.Modell) == null ? Sprache.T("Preis unbekannt ({0:#,0} Token)", s.Eingabetoken + s.Ausgabetoken)
			: Kiplan.Geld(s.KostenUsd, "USD") + " ≈ "
				+ Kiplan.Geld(Math.Round(s.KostenUsd * (decimal)_einstellungen.KiKurs, 4), "CHF");
		var weg = s.Weg == Kiweg.Total
			? Sprache.T("bei {0} von {1}", Kampfmoment.Zeitstempel(Math.Min(s.Dauer, s.NaechsteSekunde)),
				Kampfmoment.Zeitstempel(s.Dauer))
			: Sprache.T("Stelle {0} von {1}", Math.Min(s.NaechsteStelle + 1, s.Stellen.Count), s.Stellen.Count);
		return Sprache.T("Anfragen {0} von höchstens {1} · abgewiesen {2} · {3} · Funde {4} · {5}",
			s.Anfragen, s.AnfragenHoechstens, s.Abgewiesen, kosten, s.Funde, weg);
	}

	/// <summary>Ein Fund der KI wird zum Beispiel, sofern an dieser Stelle der Aufnahme noch keines
	/// für das Ereignis liegt.</summary>
	private async Task<bool> ErkVorschlagAsync(string ffmpeg, Spielwissen wissen, Kilaufstand stand, Kifund fund)
	{
		// Findings for events the game no longer knows return false, so they do not count as
		// found.
		if (_erkSammlung == null || Erkennungsumzug.Finden(wissen, fund.Ereignis) is not { } ereignis)
			return false;
		// Skipped when the same event already has an example within 12 seconds in this recording,
		// so repeated frames do not produce duplicate examples.
		if (Beispielsammlung.Naechstes(wissen, ereignis.Kennung, Path.GetFileName(stand.Aufnahme),
			fund.Sekunde, 12.0) != null)
			return false;
		var art = stand.Weg == Kiweg.Total
			? Beispielquelle.KiTotal
			: Beispielquelle.KiGefuehrt;
		if (await ErkBeispielBauenAsync(ffmpeg, wissen, ereignis, stand.Aufnahme, fund.Sekunde,
			fund.Bereich, art, false) is not { } b)
			return false;
		b.KiText = fund.Text;
		b.Sicherheit = fund.Sicherheit;
		// Aufnehmen can still reject the example; only an accepted one is saved and counted.
		if (!_erkSammlung.Aufnehmen(wissen, b))
			return false;
		ErkSpeichern(wissen);
		if (ReferenceEquals(_erkWissen, wissen))
			ErkEreignisseZeigen();
		return true;
	}

	private void ErkTrefferPruefen_Click(object sender, RoutedEventArgs e)
	{
		_ = ErkTrefferPruefenAsync();
	}

	/// <summary>«Treffer prüfen»: an jeder von Hand gesetzten Marke der Aufnahmen dieses Spiels das Bild
	/// ablesen und prüfen, ob die Erkennung dort ihr eigenes Ereignis trifft und kein fremdes. Das Ergebnis
	/// geht als Markenprüfung ins Spielwissen und zählt bei der Trefferquote mit.</summary>
	private async Task ErkTrefferPruefenAsync()
	{
		if (_erkAbbruch != null || _erkBeschaeftigt) return;
		if (_erkWissen == null || _erkSammlung == null)
		{
			ErkStand.Text = "Erst links ein Spiel wählen.";
			return;
		}
		var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
		if (ffmpeg == null)
		{
			ErkStand.Text = "ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt».";
			return;
		}
		if (!Feedleser.Verfuegbar)
		{
			ErkStand.Text = "Texterkennung von Windows fehlt — Windows-Einstellungen → Sprache → Sprachoptionen → Texterkennung (OCR) hinzufügen, dann neu starten.";
			return;
		}
		var wissen = _erkWissen;
		var stellen = ErkMarkenDesSpiels(wissen.Spiel).SelectMany(Trefferpruefung.Stellen).ToList();
		if (stellen.Count == 0)
		{
			ErkStand.Text = Sprache.T("Für «{0}» gibt es noch keine von Hand gesetzten Marken — erst in der Analyse welche setzen.", wissen.Spiel);
			return;
		}

		_erkBeschaeftigt = true;
		try
		{
			// Each spot of a recording is read once, even when it is checked for two events (a round
			// end and its outcome).
			var orte = stellen.Select(s => (s.Aufnahme, s.Sekunde)).Distinct().ToList();
			var gelesen = new Dictionary<(string, double), (IReadOnlyList<Feedzeile> Zeilen, double Breite, double Hoehe)>();
			var bild = Path.Combine(ErkArbeitsordner, "pruefen.jpg");
			for (var i = 0; i < orte.Count; i++)
			{
				var (aufnahme, sekunde) = orte[i];
				ErkStand.Text = Sprache.T("Liest die Marken ab … {0} von {1}", i + 1, orte.Count);
				if (!File.Exists(aufnahme)) continue;
				try
				{
					var datei = await Filmabtastung.EinzelbildAsync(ffmpeg, aufnahme, sekunde, bild);
					if (datei.Length == 0) continue;
					var (woerter, breite, hoehe) = await Feedleser.LesenMitGroesseAsync(datei);
					gelesen[(aufnahme, sekunde)] = (Feedleser.Zeilen(woerter), breite, hoehe);
				}
				// A spot that cannot be read is left out of the check rather than counted as a miss.
				catch (Exception) { }
			}
			var gelesene = stellen.Where(s => gelesen.ContainsKey((s.Aufnahme, s.Sekunde)))
				.Select(s =>
				{
					var stelle = gelesen[(s.Aufnahme, s.Sekunde)];
					return new GeleseneStelle(s, stelle.Zeilen, stelle.Breite, stelle.Hoehe);
				})
				.ToList();
			wissen.Markenpruefungen = Trefferpruefung.MitMarken(wissen, wissen.Name, gelesene,
				Werkmusterablage.Fuer(wissen.Spiel), ErkNamen);
			if (!ErkSpeichern(wissen)) return;
			if (ReferenceEquals(_erkWissen, wissen))
				ErkEreignisseZeigen();
			var treffer = wissen.Markenpruefungen.Values.Sum(m => m.Treffer);
			var geprueft = wissen.Markenpruefungen.Values.Sum(m => m.Geprueft);
			var fehlalarme = wissen.Markenpruefungen.Values.Sum(m => m.Fehlalarme.Count);
			var stand = Sprache.T("Marken geprüft: {0} von {1} getroffen, {2} Fehlalarme ({3} von {4} Stellen gelesen).",
				treffer, geprueft, fehlalarme, gelesen.Count, orte.Count);
			ErkStand.Text = stand;
			RegieMelden(Sprache.T("Erkennung «{0}»: {1}", wissen.Spiel, stand));
		}
		catch (Exception e)
		{
			Fehler(Sprache.T("Erkennung"), e);
		}
		finally
		{
			_erkBeschaeftigt = false;
		}
	}

	private string ErkProgrammfassung =>
		typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? string.Empty;

	private void ErkExportieren_Click(object sender, RoutedEventArgs e)
	{
		if (_erkWissen == null)
		{
			ErkStand.Text = "Erst links ein Spiel wählen.";
			return;
		}
		var dialog = new Microsoft.Win32.SaveFileDialog
		{
			Title = Sprache.T("Erkennung exportieren"),
			Filter = Sprache.T("Erkennung (*.erkennung.json)") + "|*.erkennung.json",
			FileName = Werkmusterablage.Dateiname(_erkWissen.Spiel, DateTime.Now),
		};
		if (dialog.ShowDialog(this) != true)
			return;
		ErkPaketSchreiben(dialog.FileName, Sprache.T("exportiert"));
	}

	/// <summary>Schreibt das Werkmuster des Spiels ohne Bilder und ohne Namen in eine Datei.</summary>
	private bool ErkPaketSchreiben(string datei, string was)
	{
		if (_erkWissen == null)
			return false;
		try
		{
			var muster = Werkmusterablage.Bauen(_erkWissen, _erkWissen.Name, ErkNamen, ErkProgrammfassung);
			Werkmusterablage.Schreiben(muster, datei, ErkNamen);
			var beispiele = muster.Ereignisse.Sum(m => m.Beispiele.Count);
			ErkStand.Text = Sprache.T("«{0}» {1}: {2} Ereignisse, {3} Beispiele (ohne Bilder, ohne Namen) → {4}",
				_erkWissen.Spiel, was, muster.Ereignisse.Count, beispiele, datei);
			RegieMelden(Sprache.T("Erkennung «{0}» {1}: {2}", _erkWissen.Spiel, was, datei));
			return true;
		}
		catch (InvalidOperationException e)
		{
			ErkStand.Text = e.Message;
			return false;
		}
		catch (Exception e)
		{
			Fehler(Sprache.T("Erkennung"), e);
			return false;
		}
	}
}
