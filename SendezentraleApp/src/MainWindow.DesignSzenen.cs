/*
 * Handles the scene editor of an overlay design and posts messages to Discord. Scene list actions
 * (add, duplicate, rename, move, remove) change `design.Szenen` and element memberships. Each of
 * them ends in `DesignSpeichernUndZeigen`, which saves and redraws the list, the elements and the
 * stage. Field handlers write straight into the selected scene and only save, and they return
 * early while `_szeneWirdGesetzt` is set. The Discord part reads protected webhooks from the
 * settings, builds texts with `Discordmeldungen` and reports each send result or error through
 * `RegieMelden`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>Die Szenen am Design: eine Liste (anlegen, verdoppeln, umbenennen, verschieben, entfernen), daneben ihr
/// Inhalt — welche Rolle sie hat, wie sie einspielt, wann sie sich zeigt, welche Taste sie umschaltet.
/// Dazu die Meldungen an Discord.</summary>
public partial class MainWindow
{
	/// <summary>
	/// Each list row is a `DockPanel` whose `Tag` carries its scene; any other selection, or none,
	/// yields null.
	/// </summary>
	private Designszene? SzeneAusAuswahl()
	{
		if (DesignSzenenListe?.SelectedItem is DockPanel zeile && zeile.Tag is Designszene szene)
		{
			return szene;
		}

		return null;
	}

	private void DesignSzenenListe_Changed(object sender, SelectionChangedEventArgs e)
	{
		// While code is filling the fields itself, selection events are ignored so that the fields
		// are not written back into the scene.
		if (_szeneWirdGesetzt)
		{
			return;
		}

		Designszene? szene = SzeneAusAuswahl();
		if (szene != null)
		{
			ArbeitsszeneSetzen(szene);
			BuehneZeigen();
		}

		// Runs even with no scene selected, so the fields are refreshed for an empty selection
		// too.
		SzeneFelderZeigen();
	}

	private void BuehnenmodusAusSzene(Designszene s)
	{
		// A role without a stage mode falls back to "live".
		_buehnenModus = Szenenrollen.Modus(s.Rolle) ?? "live";
	}

	private void SzeneNeu_Click(object sender, RoutedEventArgs e)
	{
		if (OverlayGewaehlt is not { } design)
		{
			return;
		}

		// The suggestion offered in the dialog comes from the base "Szene" and the existing
		// scenes; the typed name is checked against them again below.
		string? name = Namensfenster.Fragen(this, "Neue Szene", "Wie soll die Szene heissen?",
			Szenenliste.FreierName(design.Szenen, "Szene"));
		if (name == null)
		{
			return;
		}

		// A new scene starts with role "frei" and belongs to no element; no id is passed, so the
		// stage scene stays as it was.
		design.Szenen.Add(new Designszene { Name = Szenenliste.FreierName(design.Szenen, name), Rolle = "frei" });
		DesignSpeichernUndZeigen(design);
	}

	private void SzeneVerdoppeln_Click(object sender, RoutedEventArgs e)
	{
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		Designszene kopie = szene.Kopie();
		// The copy needs its own id, otherwise it would share element memberships with the
		// original. This id is the first 8 of the 32 hex digits of a new GUID.
		kopie.Kennung = Guid.NewGuid().ToString("N").Substring(0, 8);
		kopie.Name = Szenenliste.FreierName(design.Szenen, szene.Name);
		// The copy is placed directly after the original.
		design.Szenen.Insert(design.Szenen.IndexOf(szene) + 1, kopie);
		// Every element in the original scene also joins the copy, so both show the same content.
		// The list is snapshotted before the loop.
		foreach (Designelement element in design.Elemente.Where(x => x.Szenen.Contains(szene.Kennung)).ToList())
		{
			element.Szenen.Add(kopie.Kennung);
		}

		DesignSpeichernUndZeigen(design, kopie.Kennung);
	}

	private void SzeneUmbenennen_Click(object sender, RoutedEventArgs e)
	{
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		string? name = Namensfenster.Fragen(this, "Szene umbenennen", "Neuer Name:", szene.Name);
		if (name == null)
		{
			return;
		}

		// The scene itself is left out of the check, so keeping the same name is not taken as a
		// clash.
		szene.Name = Szenenliste.FreierName(design.Szenen.Where(x => !ReferenceEquals(x, szene)), name);
		DesignSpeichernUndZeigen(design, szene.Kennung);
		Melden(Sprache.T("Szene heisst jetzt «{0}». In OBS entsteht sie beim nächsten Anlegen neu; die alte bleibt stehen.",
			new object[] { szene.Name }));
	}

	private void SzeneHoch_Click(object sender, RoutedEventArgs e)
	{
		SzeneSchieben(-1);
	}

	private void SzeneRunter_Click(object sender, RoutedEventArgs e)
	{
		SzeneSchieben(1);
	}

	private void SzeneSchieben(int schritte)
	{
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		int von = design.Szenen.IndexOf(szene);
		// The target index is clamped to the list, e.g. moving the first scene up gives -1 → 0 =
		// von, and nothing happens.
		int nach = Math.Clamp(von + schritte, 0, design.Szenen.Count - 1);
		if (nach == von)
		{
			return;
		}

		design.Szenen.RemoveAt(von);
		design.Szenen.Insert(nach, szene);
		DesignSpeichernUndZeigen(design, szene.Kennung);
		// Position in the list can change which scene `Szenenliste.Gueltige` returns for a role,
		// so the user is told when this scene has become that choice.
		if (ReferenceEquals(Szenenliste.Gueltige(design.Szenen, szene.Rolle), szene))
		{
			Melden(Sprache.T("«{0}» ist jetzt die Vorgabe der Rolle «{1}» — damit sendet die Regie.",
				new object[] { szene.Name, Sprache.T(Szenenrollen.Text(szene.Rolle)) }));
		}
	}

	private void SzeneEntfernen_Click(object sender, RoutedEventArgs e)
	{
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		// At least one scene must remain.
		if (design.Szenen.Count <= 1)
		{
			Melden("Die letzte Szene bleibt stehen.");
			return;
		}

		IReadOnlyList<Designelement> nurHier = Elementliste.NurIn(design.Elemente, szene.Kennung);
		// Elements that contain this scene minus those found only here, e.g. 5 containing and 2
		// only here gives 3 kept elsewhere.
		int auchAnderswo = design.Elemente.Count(x => x.Szenen.Contains(szene.Kennung, StringComparer.OrdinalIgnoreCase))
			- nurHier.Count;
		string frage = Sprache.T("Die Szene «{0}» entfernen?", new object[] { szene.Name })
			+ (nurHier.Count > 0
				? Sprache.T("\n\nMit ihr gehen {0} Element(e), die nur hier liegen: {1}.",
					new object[] { nurHier.Count, string.Join(", ", nurHier.Select(x => x.Anzeigename)) })
				: string.Empty)
			+ (auchAnderswo > 0
				? Sprache.T("\n\n{0} Element(e) liegen auch in anderen Szenen — dort bleiben sie.", new object[] { auchAnderswo })
				: string.Empty)
			+ Sprache.T("\n\nIn OBS bleibt die Szene stehen, bis du sie dort löschst.");
		// Anything other than OK, including closing the box, cancels the removal.
		if (System.Windows.MessageBox.Show(this, frage, Sprache.T("Szene entfernen"),
				MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
		{
			return;
		}

		Elementliste.SzeneEntfernen(design, szene);
		EbenenKartenNachziehen(design);
		// The next stage scene is the one `Gueltige` returns for "live`", otherwise the first
		// remaining one.
		Designszene? naechste = Szenenliste.Gueltige(design.Szenen, "live") ?? design.Szenen.FirstOrDefault();
		DesignSpeichernUndZeigen(design, naechste?.Kennung);
	}

	/// <summary>
	/// Calls `Designmodellumzug.ZurueckInEbene` for every layer element, iterating a copy of the
	/// layer list. It runs after scene removal and role changes.
	/// </summary>
	private static void EbenenKartenNachziehen(Overlaydesign d)
	{
		foreach (Designelement ebene in d.Elemente.Where(x => x.IstEbene).ToList())
		{
			Designmodellumzug.ZurueckInEbene(d, ebene);
		}
	}

	private void SzeneRolle_Geaendert(object sender, SelectionChangedEventArgs e)
	{
		if (_szeneWirdGesetzt || OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		if (SzeneRolle.SelectedItem is not string text)
		{
			return;
		}

		// The combo box shows translated labels, so the role is found by translating each label
		// and comparing. With no match, the default pair's null first item turns into "frei".
		szene.Rolle = Szenenrollen.Alle.FirstOrDefault(r => Sprache.T(r.Item2) == text).Item1 ?? "frei";
		EinblendfelderZeigen(szene);
		EbenenKartenNachziehen(design);
		DesignSpeichernUndZeigen(design, szene.Kennung);
	}

	private void EinblendfelderZeigen(Designszene? s)
	{
		// Only "frei" scenes offer the show-in-live switch. Delay and repeat show only when that
		// switch is on. Transition and key show for "frei" and "live". A null scene hides all of
		// them.
		bool frei = s != null && string.Equals(s.Rolle, "frei", StringComparison.OrdinalIgnoreCase);
		bool eingeplant = frei && s!.ImLive;
		bool umschaltbar = frei || s != null && string.Equals(s.Rolle, "live", StringComparison.OrdinalIgnoreCase);
		foreach ((UIElement feld, bool sichtbar) in new (UIElement, bool)[]
		{
			(SzeneImLiveName, frei), (SzeneImLive, frei),
			(SzeneNachName, eingeplant), (SzeneNachZeile, eingeplant),
			(SzeneAlleName, eingeplant), (SzeneAlleZeile, eingeplant),
			(SzeneUebergangName, umschaltbar), (SzeneUebergangZeile, umschaltbar),
			(SzeneTasteName, umschaltbar), (SzeneTasteZeile, umschaltbar),
		})
		{
			feld.Visibility = sichtbar ? Visibility.Visible : Visibility.Collapsed;
		}
	}

	private void UebergangsauswahlFuellen()
	{
		// Filled only once. The empty tag stands for keeping the transition set in OBS.
		if (SzeneUebergang.Items.Count > 0)
		{
			return;
		}

		foreach ((string art, string text) in new[]
		{
			("", "Wie in OBS"), ("schnitt", "Schnitt"), ("blende", "Blende"), ("stinger", "Stinger"),
		})
		{
			SzeneUebergang.Items.Add(new ComboBoxItem { Content = Sprache.T(text), Tag = art });
		}
	}

	private void SzeneUmschalten_Geaendert(object sender, RoutedEventArgs e)
	{
		if (_szeneWirdGesetzt || OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		szene.Uebergang = SzeneUebergang.SelectedItem is ComboBoxItem { Tag: string art } ? art : string.Empty;
		// Unparsable input gives 0 and values are clamped to 0–10000 ms, e.g. "12000" → 10000.
		szene.UebergangMs = int.TryParse(SzeneUebergangMs.Text.Trim(), out int ms) ? Math.Clamp(ms, 0, 10000) : 0;
		OverlayDesignSpeichern(design);
	}

	private void SzeneTaste_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		// Keys are swallowed so they are not typed into the field; only Tab passes through for
		// focus navigation.
		e.Handled = true;
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		// With Alt held, WPF reports `Key.System` and the real key is in `SystemKey`.
		Key taste = e.Key == Key.System ? e.SystemKey : e.Key;
		if (taste == Key.Tab)
		{
			e.Handled = false;
			return;
		}

		string text = Tastenkuerzel.Text(Keyboard.Modifiers, taste);
		// An empty shortcut text leaves the stored key unchanged.
		if (text.Length == 0)
		{
			return;
		}

		// A key switches only one scene: any other scene holding the same text (case-insensitive)
		// loses it.
		foreach (Designszene andere in design.Szenen.Where(x =>
			!ReferenceEquals(x, szene) && string.Equals(x.Taste, text, StringComparison.OrdinalIgnoreCase)))
		{
			andere.Taste = string.Empty;
		}

		szene.Taste = text;
		SzeneTaste.Text = text;
		OverlayDesignSpeichern(design);
	}

	private void SzeneTasteLoeschen_Click(object sender, RoutedEventArgs e)
	{
		if (OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		szene.Taste = string.Empty;
		SzeneTaste.Text = string.Empty;
		OverlayDesignSpeichern(design);
	}

	private void SzeneEinblendung_Geaendert(object sender, RoutedEventArgs e)
	{
		if (_szeneWirdGesetzt || OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		// `Eingeplant` is compared before and after the edit, so the scene list is redrawn only
		// when it changes.
		bool warEingeplant = szene.Eingeplant;
		szene.ImLive = SzeneImLive.IsChecked == true;
		// Unlike the repeat interval, an unparsable delay keeps its old value. The clamp limit is
		// one day in seconds.
		if (int.TryParse(SzeneNach.Text.Trim(), out int nach))
		{
			szene.NachSekunden = Math.Clamp(nach, 0, 86400);
		}

		// Unparsable input gives 0. The clamp limit is one day in minutes.
		szene.AlleMinuten = int.TryParse(SzeneAlle.Text.Trim(), out int alle) ? Math.Clamp(alle, 0, 1440) : 0;
		OverlayDesignSpeichern(design);
		EinblendfelderZeigen(szene);
		if (warEingeplant != szene.Eingeplant)
		{
			SzenenZeigen();
		}
	}

	private void SzeneSekunden_Geaendert(object sender, TextChangedEventArgs e)
	{
		if (_szeneWirdGesetzt || OverlayGewaehlt is not { } design || SzeneAusAuswahl() is not { } szene)
		{
			return;
		}

		// Negative or unparsable input becomes 0.
		szene.Sekunden = int.TryParse(SzeneSekunden.Text.Trim(), out int sekunden) ? Math.Max(0, sekunden) : 0;
		OverlayDesignSpeichern(design);
	}

	/// <summary>
	/// Order: save, then optionally set the stage scene, then redraw the list, the elements and the
	/// stage. A null id keeps the current stage scene.
	/// </summary>
	private void DesignSpeichernUndZeigen(Overlaydesign d, string? szeneWaehlen = null)
	{
		OverlayDesignSpeichern(d);
		if (szeneWaehlen != null)
		{
			_buehnenSzene = szeneWaehlen;
		}

		SzenenZeigen();
		ElementeZeigen();
		BuehneZeigen();
	}

	private void Discordhilfe_Click(object sender, RoutedEventArgs e)
	{
		DiscordhilfeZeigen(false);
	}

	private void DiscordKanaele_Click(object sender, RoutedEventArgs e)
	{
		DiscordhilfeZeigen(true);
	}

	private void DiscordhilfeZeigen(bool zuKanaelen)
	{
		// Unsaved field input goes into `_einstellungen` before the dialog works on that object.
		OffeneFelderUebernehmen();
		new Discordhilfe(_einstellungen, () =>
		{
			// The dialog's save callback writes settings only when `_stand.DarfSpeichern` allows
			// it.
			if (_stand.DarfSpeichern)
			{
				EinstellungenSpeicher.Speichern(_einstellungen);
			}
		}, zuKanaelen) { Owner = this }.ShowDialog();
		// After the modal dialog closes, the fields, the Discord status and the plan are refreshed
		// from the possibly changed settings.
		FelderZeigen();
		DiscordStandZeigen();
		PlanGeaendert();
	}

	private void DiscordStandZeigen()
	{
		// Counts how many of the four general webhooks are set, by their stored protected text,
		// without decoding them.
		int allgemein = new[]
		{
			_einstellungen.DiscordMeldungWebhookGeschuetzt, _einstellungen.DiscordLiveWebhookGeschuetzt,
			_einstellungen.DiscordErgebnisWebhookGeschuetzt, _einstellungen.DiscordWebhookGeschuetzt,
		}.Count(w => w.Length > 0);
		int eigene = _einstellungen.DiscordKanalsaetze.Count;
		DiscordStand.Text = (Discord.Angemeldet ? Sprache.T("Bot eingerichtet") : Sprache.T("kein Bot"))
			+ Sprache.T(" · allgemein {0} von 4 Kanälen", new object[] { allgemein })
			+ (eigene > 0
				? Sprache.T(eigene == 1 ? " · {0} Spiel mit eigenen Kanälen" : " · {0} Spiele mit eigenen Kanälen",
					new object[] { eigene })
				: string.Empty);
	}

	/// <summary>
	/// Each access builds a new `Discordserver` from the current settings.
	/// </summary>
	private Discordserver Discord => new(_einstellungen);

	private bool DiscordEventsBereit => _einstellungen.DiscordEventsAn && Discord.Angemeldet;

	private async Task DiscordPostenAsync(string geschuetzterWebhook, string text, string? bild, string wofuer)
	{
		// The stored webhook is decoded first. An empty webhook or blank text sends nothing and
		// reports nothing.
		string webhook = EinstellungenSpeicher.Lesen(geschuetzterWebhook);
		if (webhook.Length == 0 || text.Trim().Length == 0)
		{
			return;
		}

		try
		{
			// The image is attached only when its path exists. Send results and any exception go
			// to the regie log instead of to the caller.
			Discordergebnis ergebnis = await Externeziele.DiscordSendenAsync(webhook, text,
				!string.IsNullOrEmpty(bild) && File.Exists(bild) ? bild : null);
			RegieMelden("Discord (" + wofuer + "): " + ergebnis.Meldung);
		}
		catch (Exception ex)
		{
			RegieMelden("Discord (" + wofuer + "): " + ex.Message);
		}
	}

	private Task DiscordLiveAsync(Streamtermin t)
	{
		// Recording-only dates get no live post.
		if (t.NurAufnahme)
		{
			return Task.CompletedTask;
		}

		return DiscordPostenAsync(Discordkanalwahl.Webhook(_einstellungen, Discordzweck.Live, t.Spiel),
			Discordmeldungen.Live(t, Auftritt.Aus(_einstellungen)), t.HatBild ? t.Bild : null, "live");
	}

	private Task DiscordErgebnisAsync(Serie serie, Serienlauf lauf)
	{
		// Only confirmed results are posted.
		if (lauf.Ergebnis?.Bestaetigt != true)
		{
			return Task.CompletedTask;
		}

		// Standings are computed only when the series has a points template.
		Meisterschaftsstand? stand = serie.Punktevorlage.Length > 0 ? Meisterschaft.Berechnen(serie, Planung) : null;
		return DiscordPostenAsync(Discordkanalwahl.Webhook(_einstellungen, Discordzweck.Ergebnis, serie.Spiel),
			Discordmeldungen.Ergebnis(serie, lauf, stand, Auftritt.Aus(_einstellungen), 10), null,
			Sprache.T("Ergebnis"));
	}

	private async Task DiscordMeldungenAsync()
	{
		// Changes are compared before the planning is saved. The planning is saved even when
		// nothing changed.
		Planaenderungen aenderungen = Discordmeldungen.Vergleichen(Planung, _datenbank.Streams(), DateTime.Now);
		PlanungSpeichern();
		if (!aenderungen.Etwas)
		{
			return;
		}

		// Candidate channels are the general message webhook plus each per-game channel set not
		// switched to "aus".
		IEnumerable<string> meldungskanaele = new[] { _einstellungen.DiscordMeldungWebhookGeschuetzt }
			.Concat(_einstellungen.DiscordKanalsaetze
				.Where(s => s.MeldungKanal != "aus")
				.Select(s => s.MeldungWebhookGeschuetzt));
		Auftritt auftritt = Auftritt.Aus(_einstellungen);
		// The changes are split per target webhook. Empty parts are skipped, and the posts are
		// awaited one after another.
		foreach ((string webhook, Planaenderungen teil) in Discordmeldungen.Aufteilen(aenderungen,
			spiel => Discordkanalwahl.Webhook(_einstellungen, Discordzweck.Meldung, spiel), meldungskanaele))
		{
			if (teil.Etwas)
			{
				await DiscordPostenAsync(webhook, Discordmeldungen.Meldung(teil, auftritt), null, Sprache.T("Meldungen"));
			}
		}
	}
}
