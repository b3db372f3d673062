/*
 * Builds the clan tab of the main window and handles its buttons: your identity in the clan, the
 * clan web page reached over SFTP, the clan Discord, the clan package, and the list of who has
 * published to the page. ClanZeigen clears ClanInhalt and rebuilds every panel from the current
 * Clan settings. Field setters write straight back into Clan, and actions that change what is
 * shown save and then call ClanZeigen again to redraw. Reading the page fetches the plan files
 * through Webhochladen on a worker thread, merges them with Webverteilung and passes the result to
 * ClanPlanGelesen. The member list is drawn from _clanPlan and _clanPlanGelesen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Settings;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Der Panel- und Paket-Teil des Clan-Profils.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole tab on each call, so any redraw after a settings change reflects the new
    /// values. The local clan is only read while building; the setter lambdas write to Clan as it
    /// is when the user edits.
    /// </summary>
    private void ClanZeigen()
    {
        // Clearing first keeps repeated calls from stacking a second copy of every panel.
        ClanInhalt.Children.Clear();
        var clan = Clan;

        var knopfzeile = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        var assistent = Knopf("Clan-Assistent …", ClanAssistentZeigen,
            "Führt Schritt für Schritt durch die Einrichtung — als Admin oder als Mitglied", haupt: true);
        assistent.Margin = new Thickness(0, 0, 6, 0);
        knopfzeile.Children.Add(assistent);
        knopfzeile.Children.Add(Knopf("Anleitung …", ClanAnleitung));
        knopfzeile.Children.Add(Knopf("▶ Film: Clan einrichten", ClanFilmOeffnen,
            "Das Erklärvideo auf erklaervideos.example/videos"));
        ClanInhalt.Children.Add(knopfzeile);

        // The swatch beside the field is coloured once, at build time, from Webverteilung.Farbe
        // for this member and the stored colour. Editing the field alone does not recolour it
        // until the tab is rebuilt.
        var farbe = Feld(clan.Farbe, 110, v => Clan.Farbe = v);
        var farbzeile = new StackPanel { Orientation = Orientation.Horizontal };
        farbzeile.Children.Add(new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 0),
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(Webverteilung.Farbe(Webverteilung.Mitgliedkennung(ClanMitglied()), clan.Farbe)))
        });
        farbzeile.Children.Add(farbe);
        ClanInhalt.Children.Add(Kasten("Ich im Clan", Raster(
            ("Name des Clans", Feld(clan.Name, 300, v => Clan.Name = v)),
            ("Mein Name im Clan", Feld(clan.Mitglied, 220, v => Clan.Mitglied = v)),
            ("Meine Farbe", farbzeile))));

        // ─── Die Clan-Seite ── der Plan für alle ───
        var seite = clan.Seite;
        // This TextBlock is also handed to ClanCodeKopieren below and becomes the page box's
        // status line for that button.
        var seiteStand = Klein(seite.HatZugang ? Sprache.T("Zugang eingetragen — «Verbindung prüfen» zeigt, ob er stimmt.")
            : Sprache.T("Noch kein Zugang — am einfachsten mit dem Clan-Assistenten oder einem Clan-Paket."), "MutedBrush");

        var seiteAn = new CheckBox { Content = Sprache.T("Plan auf die Clan-Seite stellen"), IsChecked = seite.An, Foreground = Pinsel("TextBrush") };
        // Click, not Checked/Unchecked, copies the box's state into Clan.Seite.An only when the
        // user toggles it.
        seiteAn.Click += (_, _) => Clan.Seite.An = seiteAn.IsChecked == true;

        var seitenInhalt = new StackPanel();
        // With NurAuswahl, «Was hingeht» lists seite.Spiele followed by the names of the
        // Planung.Serien whose Kennung is in Clan.Seite.Serien. For example, Spiele ["Chess"] plus
        // one selected series named "Liga" gives "Chess, Liga". An empty selection shows "—".
        seitenInhalt.Children.Add(Raster(
            ("Adresse", Feld(seite.Adresse, 320, v => Clan.Seite.Adresse = v)),
            ("SFTP-Server", Feld(seite.Server, 320, v => Clan.Seite.Server = v)),
            ("SFTP-Benutzer", Feld(seite.Benutzer, 220, v => Clan.Seite.Benutzer = v)),
            ("SFTP-Kennwort", Kennwortfeld(seite.KennwortGeschuetzt, v => Clan.Seite.KennwortGeschuetzt = v)),
            ("Zielordner", Feld(seite.Zielordner, 220, v => Clan.Seite.Zielordner = v)),
            ("Was hingeht", Klein(seite.NurAuswahl
                ? Sprache.T("Auswahl: {0}", string.Join(", ", seite.Spiele.Concat(Planung.Serien.Where(s => Clan.Seite.Serien.Contains(s.Kennung)).Select(x => x.Name)).DefaultIfEmpty("—")))
                : Sprache.T("der ganze Plan"), "TextBrush"))));
        seitenInhalt.Children.Add(seiteAn);
        var seitenzeile = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        seitenzeile.Children.Add(Knopf("Verbindung prüfen", PruefeSeite));
        // Redrawing after the selection dialog refreshes the «Was hingeht» summary, which is
        // computed only while building.
        seitenzeile.Children.Add(Knopf("Auswahl …", () => { ClanAuswahlBearbeiten(); ClanZeigen(); }, "Nur bestimmte Spiele, Serien und Events auf die Clan-Seite"));
        seitenzeile.Children.Add(Knopf("Code kopieren", () => ClanCodeKopieren(seiteStand),
            "Die zwei Zeilen für den Kalender auf der Clan-Seite — für den, der die Seite pflegt"));
        seitenzeile.Children.Add(Knopf("Jetzt veröffentlichen", ClanSeiteNeuLesenBeiVeroeffentlichung, haupt: true));
        seitenInhalt.Children.Add(seitenzeile);
        seitenInhalt.Children.Add(seiteStand);

        // ─── Der Clan-Discord ───
        var dc = clan.Discord;
        var discordStand = Klein(ClanDiscordStand(), "MutedBrush");

        // EventTage is filled into the label, so the day count shown matches the stored setting.
        var eventsAn = new CheckBox { Content = Sprache.T("Meine Termine als Server-Events (nächste {0} Tage)", dc.EventTage), IsChecked = dc.EventsAn, Foreground = Pinsel("TextBrush") };
        eventsAn.Click += (_, _) => Clan.Discord.EventsAn = eventsAn.IsChecked == true;
        var discordInhalt = new StackPanel();
        discordInhalt.Children.Add(Raster(
            ("Clan-Bot", Klein(dc.BotBereit ? Sprache.T("✓ hinterlegt · Server {0}", dc.ServerId) : Sprache.T("— (nur für Server-Events nötig)"), "TextBrush")),
            ("«Wir sind live»", Klein(Kanaltext(dc.KanalLive, dc.LiveWebhookGeschuetzt), "TextBrush")),
            ("Wochenplan-Bild", Klein(Kanaltext(dc.KanalWochenplan, dc.WochenplanWebhookGeschuetzt), "TextBrush")),
            ("Ergebnisse", Klein(Kanaltext(dc.KanalErgebnis, dc.ErgebnisWebhookGeschuetzt), "TextBrush")),
            ("Absender", Klein(ClanAbsender(), "TextBrush"))));
        discordInhalt.Children.Add(eventsAn);
        var eigezeile = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        eigezeile.Children.Add(Knopf("Verbinden …", () => KanalVerbinden(Quellenart.ClanDiscord), "Clan-Bot und Kanäle wählen"));
        eigezeile.Children.Add(Knopf("Probe senden", () => WebhookTesten(Quellenart.ClanDiscord)));
        discordInhalt.Children.Add(eigezeile);
        discordInhalt.Children.Add(discordStand);

        // There are two equal star columns with a fixed 12-pixel gap between them. The page box
        // stays in column 0 by default, and only the Discord box needs SetColumn.
        var spalten = new Grid();
        spalten.ColumnDefinitions.Add(new ColumnDefinition());
        spalten.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        spalten.ColumnDefinitions.Add(new ColumnDefinition());
        var seitenkasten = Kasten("Clan-Seite", seitenInhalt);
        var discordKasten = Kasten("Clan-Discord", discordInhalt);
        Grid.SetColumn(discordKasten, 2);
        spalten.Children.Add(seitenkasten);
        spalten.Children.Add(discordKasten);
        ClanInhalt.Children.Add(spalten);

        // ─── Das Clan-Paket ── Einstellungen, nicht für die Sendung ───
        // Die Reihenfolge folgt der Nutzung: einspielen zuerst — wer dazukommt, hat kein Paket.
        var paketInhalt = new StackPanel();
        paketInhalt.Children.Add(new TextBlock
        {
            Text = Sprache.T("Der Admin stellt einmal alles ein und erstellt das Paket. Alle anderen spielen es ein und tragen nur noch Name und Farbe ein."),
            Foreground = Pinsel("TextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        paketInhalt.Children.Add(Klein(Sprache.T("Bleibt immer bei dir: Name und Farbe im Clan · Twitch, YouTube, eigener Discord · OBS, Kameras, Mikrofon · KI-Schlüssel · Lizenz · eigene Webseite · deine Termine."), "MutedBrush"));
        ClanInhalt.Children.Add(Kasten("Clan-Paket — Einstellungen teilen", paketInhalt,
            Knopf("Clan-Paket einspielen …", ClanPaketEinspielen),
            Knopf("Clan-Paket erstellen …", () => ClanPaketErstellen(), haupt: true)));

        // ─── Wer veröffentlicht ───
        var platten = new StackPanel();
        // The list comes from the last merged page read. An empty result shows a hint chosen by
        // whether page access is entered.
        var mitglieder = Webverteilung.Mitglieder(_clanPlan);
        if (mitglieder.Count == 0)
        {
            platten.Children.Add(Klein(seite.HatZugang
                ? Sprache.T("Noch nicht gelesen — «Neu einlesen» holt die Liste von der Clan-Seite.")
                : Sprache.T("Erst den Zugang zur Clan-Seite eintragen."), "TextBrush"));
        }

        // The app's own version is cut to three parts, major.minor.build. It is empty when the
        // assembly carries no version, and then the comparison below never flags anyone.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
        // Newest publication first. Members without a Zeit sort last, because a null nullable
        // counts as smaller than any value.
        foreach (var m in mitglieder.OrderByDescending(m => m.Zeit))
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var farblein = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            // A member colour that ColorConverter cannot parse falls back to the accent brush
            // instead of breaking the whole list.
            try { farblein.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(m.Farbe)); }
            catch { farblein.Background = Pinsel("AccentBrush"); }
            zeile.Children.Add(farblein);
            // A warning appears only when both versions parse and the member's is lower. For
            // example, "1.4.2" against "1.5.0" is flagged. An empty or unparsable member version
            // is never flagged.
            var aelter = m.Version.Length > 0 && Version.TryParse(m.Version, out var alt) && Version.TryParse(version, out var neu) && alt < neu;
            var stand = new TextBlock
            {
                Text = (m.Version.Length > 0 ? m.Version : "?") + (aelter ? Sprache.T(" · bitte aktualisieren") : string.Empty),
                Foreground = Pinsel(aelter ? "WarnBrush" : "MutedBrush"),
                Width = 220
            };
            // Right-docked children fill in from the right edge in the order they are added:
            // version, then time, then count. The name, added last, fills what remains, and the
            // swatch docks left by default.
            DockPanel.SetDock(stand, Dock.Right);
            zeile.Children.Add(stand);
            // Shown in local time as day.month hour:minute. A member with no time gets "—".
            var zeit = new TextBlock { Text = m.Zeit?.LocalDateTime.ToString("dd.MM. HH:mm") ?? "—", Foreground = Pinsel("MutedBrush"), Width = 120 };
            DockPanel.SetDock(zeit, Dock.Right);
            zeile.Children.Add(zeit);
            var anzahl = new TextBlock { Text = Sprache.T("{0} Termine", m.Termine), Foreground = Pinsel("MutedBrush"), Width = 100 };
            DockPanel.SetDock(anzahl, Dock.Right);
            zeile.Children.Add(anzahl);
            zeile.Children.Add(new TextBlock { Text = m.Name, Foreground = Pinsel("TextBrush") });
            platten.Children.Add(zeile);
        }
        // The "read at" line appears only once a read has actually happened, that is, once
        // _clanPlanGelesen is past DateTime.MinValue.
        if (_clanPlanGelesen > DateTime.MinValue)
            platten.Children.Add(Klein(Sprache.T("Gelesen {0:HH:mm} · {1} Streamer auf der Seite", _clanPlanGelesen, mitglieder.Count), "MutedBrush"));
        ClanInhalt.Children.Add(Kasten("Wer veröffentlicht auf der Clan-Seite",
            platten, Knopf("Neu einlesen", async () => await ClanEinlesenAsync())));
    }

    /// <summary>Der eigene Name im Clan — ohne Eintrag der Twitch-Name.</summary>
    private string ClanMitglied() => Clan.Mitglied.Trim().Length > 0 ? Clan.Mitglied.Trim() : TwitchName;

    /// <summary>«Anleitung …»: die Einrichtungshilfe zum Clan.</summary>
    private void ClanAnleitung() => AnleitungZeigen("clan");

    /// <summary>«▶ Film: Clan einrichten»: das Erklärvideo im Browser.</summary>
    private void ClanFilmOeffnen() => FilmOeffnen("clan-admin");

    /// <summary>«Verbindung prüfen»: meldet, ob der SFTP-Zugang zur Clan-Seite stimmt.</summary>
    private async void PruefeSeite()
    {
        // Without access there is nothing to test. Otherwise the current settings are saved before
        // the test runs.
        if (!Clan.Seite.HatZugang) { Melden(Sprache.T("Erst den Zugang zur Clan-Seite eintragen.")); return; }
        ClanSpeichern();
        Melden(Sprache.T("Prüfe die Verbindung zur Clan-Seite …"));
        // ZugangPruefen runs on a worker thread, and its returned text is shown as the result.
        var meldung = await Task.Run(() => new Webhochladen(Clan.Seite.AlsZugang()).ZugangPruefen());
        Melden(Sprache.T("Clan-Seite: {0}", meldung));
    }

    /// <summary>«Jetzt veröffentlichen»: den eigenen Plan hinauf — danach zeigt die Liste, wer auf der Clan-Seite steht.</summary>
    private async void ClanSeiteNeuLesenBeiVeroeffentlichung()
    {
        // The settings are saved, then the plan is published. The page is read back only when
        // access exists, so the member list then includes the upload just made.
        ClanSpeichern();
        await StreamsVeroeffentlichenAsync(true);
        if (Clan.Seite.HatZugang)
            await ClanEinlesenAsync();
    }

    /// <summary>«Verbinden …»: beim Clan-Discord Bot, Server und Kanäle wählen.</summary>
    private void KanalVerbinden(Quellenart art)
    {
        // Only the clan Discord is handled here; any other kind is ignored.
        if (art != Quellenart.ClanDiscord) return;
        // A false result from the dialog leaves settings unsaved and the tab as it was.
        if (!ClanKanalwahl.Zeigen(this, Clan)) return;
        ClanSpeichern();
        ClanZeigen();
    }

    /// <summary>«Probe senden»: eine Meldung in den ersten gewählten Kanal des Clan-Discords.</summary>
    private async void WebhookTesten(Quellenart art)
    {
        if (art != Quellenart.ClanDiscord) return;
        // Whatever text ClanProbeAsync returns is reported through Melden.
        Melden(Sprache.T("Clan-Discord: {0}", await ClanProbeAsync()));
    }

    /// <summary>
    /// Whether a webhook is stored decides the text. With a webhook, the channel name is shown if
    /// known, otherwise a generic "stored" mark. Without a webhook it shows "no channel", whatever
    /// kanal holds.
    /// </summary>
    private string Kanaltext(string kanal, string webhook)
        => webhook.Length > 0 ? (kanal.Length > 0 ? kanal : Sprache.T("✓ Webhook hinterlegt")) : Sprache.T("— kein Kanal");

    private string ClanAbsender()
    {
        var name = Clan.Name.Trim();
        // For example, member "Rex" and clan "Nord" give "Rex · Nord". A blank clan name gives
        // just "Rex".
        return name.Length == 0 ? ClanMitglied() : ClanMitglied() + " · " + name;
    }

    /// <summary>Ob der Clan-Discord hinterlegt ist — ein eigener Discord bleibt von alldem unberührt.</summary>
    private string ClanDiscordStand()
        => Clan.Discord.BotBereit || Clan.Discord.HatKanal
            ? Sprache.T("Dein eigener Discord unter ⚙ Discord läuft unabhängig weiter.")
            : Sprache.T("Noch nicht verbunden — mit dem Clan-Assistenten, einem Clan-Paket oder «Verbinden …».");

    /// <summary>
    /// The box never displays the stored secret; the text beside it only says whether one exists.
    /// On losing focus, non-empty input is passed through EinstellungenSpeicher.Schuetzen, handed
    /// to setzen and cleared from the box. Empty input returns early and leaves the stored value
    /// untouched.
    /// </summary>
    private UIElement Kennwortfeld(string geschuetzt, Action<string> setzen)
    {
        var feld = new PasswordBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        var stand = new TextBlock
        {
            Text = geschuetzt.Length > 0 ? Sprache.T("✓ hinterlegt") : string.Empty,
            Foreground = Pinsel("TextBrush"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        feld.LostFocus += (_, _) =>
        {
            if (feld.Password.Length == 0) return;
            setzen(EinstellungenSpeicher.Schuetzen(feld.Password));
            feld.Clear();
            stand.Text = Sprache.T("✓ hinterlegt");
        };
        var zeile = new StackPanel { Orientation = Orientation.Horizontal };
        zeile.Children.Add(feld);
        zeile.Children.Add(stand);
        return zeile;
    }

    /// <summary>Der Code für den Einbett-Kalender auf der Clan-Seite.</summary>
    internal void ClanCodeKopieren(TextBlock stand)
    {
        var adresse = Clan.Seite.Adresse.Trim();
        // Without a page address no code is built, and the reason appears in the status line
        // passed in.
        if (adresse.Length == 0) { stand.Text = Sprache.T("Erst die Adresse der Webseite eintragen."); return; }
        // Starts from the user's embed settings but forces the plan view and at least five
        // entries. An EinbettAnzahl of 3 becomes 5, while 8 stays 8.
        var vorgabe = Sendezentrale.Streams.Streameinbettung.Wahl.Aus(_einstellungen) with
        {
            Ansicht = "plan",
            Anzahl = Math.Max(5, _einstellungen.EinbettAnzahl)
        };
        // If setting the clipboard throws, the exception text replaces the status, and the success
        // message is skipped.
        try { Clipboard.SetText(Sendezentrale.Streams.Streameinbettung.Schnipsel("webspace", adresse, string.Empty, vorgabe, "")); }
        catch (Exception ex) { stand.Text = ex.Message; return; }
        stand.Text = Sprache.T("Code für diese Seite kopiert — auf der Seite dort einfügen, wo die Termine stehen sollen.");
    }

    /// <summary>
    /// Failures are reported through Melden and not rethrown, so awaiting callers carry on either
    /// way.
    /// </summary>
    private async Task ClanEinlesenAsync()
    {
        if (!Clan.Seite.HatZugang) { Melden(Sprache.T("Erst den Zugang zur Clan-Seite eintragen.")); return; }
        try
        {
            // The page's "plan" texts with the ".json" suffix are fetched on a worker thread.
            var teile = await Task.Run(() => new Webhochladen(Clan.Seite.AlsZugang()).TexteLesen("plan", ".json"));
            // The fetched parts are merged with the current time and passed to ClanPlanGelesen.
            // The count reported next is then read from _clanPlan.
            ClanPlanGelesen(Webverteilung.Zusammenfuehren(teile, DateTimeOffset.Now));
            Melden(Sprache.T("Clan-Seite gelesen: {0} Streamer.", Webverteilung.Mitglieder(_clanPlan).Count));
        }
        catch (Exception ex) { Melden(Sprache.T("Clan-Seite liess sich nicht lesen: {0}", ex.Message)); }
    }
}
