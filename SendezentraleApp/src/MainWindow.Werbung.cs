using System.IO;
using System.Windows;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

public partial class MainWindow
{
    // Einen einzelnen Webempfänger veröffentlichen: seine Ansicht bauen, ablegen, hochladen. Gibt das
    // JSON zurück, wie es dieser Empfänger bekommen hat.
    private static string EineWebseite(Webseite seite, string json, List<Aenderung> bilder, string kanal, string twitchKennung, IProgress<string> melden)
    {
        // Each receiver gets only its filtered part of the plan, and only the images that part
        // references are uploaded.
        string gefiltert = Webverteilung.Filtern(json, seite);
        string ordner = Path.Combine(Path.GetTempPath(), "sendezentrale-web", seite.Kennung);
        Directory.CreateDirectory(ordner);
        Sftpablage ablage = new(new Webhochladen(seite.AlsZugang()), melden);
        HashSet<string> gebraucht = new(Webverteilung.Bildpfade(gefiltert), StringComparer.OrdinalIgnoreCase);
        // Non-shared pages get the changed images and the image attachments uploaded directly;
        // shared pages go through the member file and the shared publishing below.
        if (!seite.Gemeinsam)
        {
            ablage.Hochladen([.. bilder.Where(geändert => gebraucht.Contains(geändert.Pfad)),
                              .. Bildunterlagen(gefiltert)]);
            return gefiltert;
        }
        // Die Kennung des Twitch-Kanals, falls kein Mitglied eingetragen ist
        string name = seite.Mitglied.Trim().Length > 0 ? seite.Mitglied.Trim() : twitchKennung;
        string mitgliedkennung = Webverteilung.Mitgliedkennung(name);
        // Only major.minor.build is sent; without an assembly version the member gets an empty
        // string.
        string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
        Webverteilung.Mitglied mitglied = new(mitgliedkennung, name, Webverteilung.Farbe(mitgliedkennung, seite.Farbe),
                                              kanal, version);
        List<Aenderung> hoch = [Aenderung.Schreiben(ordner, Webverteilung.Dateipfad(mitgliedkennung),
                                              Webverteilung.Mitgliedsdatei(gefiltert, mitglied),
                                              Sprache.T("eigener Plan")),
                                .. bilder.Where(geändert => gebraucht.Contains(geändert.Pfad))];
        string geschrieben = Clanveroeffentlichung.Veroeffentlichen(ablage, hoch, Bildunterlagen, null);
        return geschrieben;

        // Die Dateien eines Plans für diese Seite: Termine, Code zum Einbinden und Kalender.
        List<Aenderung> Bildunterlagen(string plan) =>
        [
            Aenderung.Schreiben(ordner, "streams.json", plan, Sprache.T("Stream-Termine")),
            Aenderung.Schreiben(ordner, "streams-einbetten.js", Streameinbettung.BauenAusDaten(plan, seite.Adresse), Sprache.T("Termine zum Einbinden")),
            Aenderung.Schreiben(ordner, "streams.ics", Webverteilung.Kalender(plan, seite.Name, DateTimeOffset.Now), Sprache.T("Kalender zum Abonnieren")),
        ];
    }

    /// <summary>Der Plan auf die weiteren Webseiten und die Clan-Seite — jede eingeschaltete mit Zugang
    /// bekommt ihre Auswahl. Liefert eine Zeile für die Statuszeile und ob eine Seite scheiterte.</summary>
    private async Task<(string Meldung, bool Fehler)> WeitereWebseitenAsync()
    {
        List<Webseite> seiten = _einstellungen.Webseiten.Where(s => s.An && s.HatZugang).ToList();
        // Die Clan-Seite trägt Namen und Farbe aus «Ich im Clan».
        if (Clan.Seite is { An: true, HatZugang: true } clanseite)
        {
            clanseite.Mitglied = ClanMitglied();
            clanseite.Farbe = Clan.Farbe;
            seiten.Add(clanseite);
        }
        if (seiten.Count == 0)
            return (string.Empty, false);
        DateTime jetzt = DateTime.Now;
        List<Streamtermin> termine = _datenbank.Streams();
        Auftritt auftritt = Auftritt.Aus(_einstellungen);
        string json = Streamplan.AlsJson(termine, jetzt, auftritt, Planung, WebTabellen, true, _planungsablage.Eventbilderordner);
        List<Aenderung> bilder = ThumbnailsBereitstellen(Streamplan.Auswahl(termine, jetzt));
        bilder.AddRange(EventbilderBereitstellen(jetzt));
        Progress<string> fortschritt = new(WebProtokollieren);
        List<string> teile = [];
        bool fehler = false;
        foreach (Webseite seite in seiten)
        {
            string name = seite.Name.Trim().Length > 0 ? seite.Name.Trim() : seite.Adresse.Trim();
            try
            {
                await Task.Run(() => EineWebseite(seite, json, bilder, auftritt.Kanal, _einstellungen.TwitchBenutzer.Trim(), fortschritt));
                teile.Add(Sprache.T("«{0}» auf Stand", name));
            }
            catch (Exception ex)
            {
                // Eine Seite, die scheitert, hält die übrigen nicht auf.
                fehler = true;
                teile.Add(Sprache.T("«{0}»: {1}", name, ex.Message));
                WebProtokollieren(Sprache.T("«{0}»: {1}", name, ex.Message));
            }
        }
        return (string.Join(" · ", teile), fehler);
    }

    /// <summary>Die Werbefelder aus dem Design füllen.</summary>
    private void WerbungFelderFuellen(Overlaydesign d)
    {
        // The combo boxes are filled only once; later calls just reselect values, so items are
        // never duplicated.
        if (!_werbungEingerichtet)
        {
            _werbungEingerichtet = true;
            foreach ((string kennung, string englisch) in Overlay.Werbeaufbau.Alle)
                WerbungAufbau.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Sprache.T(englisch), Tag = kennung });
            foreach ((string kennung, string anzeige) in new (string, string)[]
                { ("zufall", "Zufall"), ("reihe", "Reihe"), ("frei", Sprache.IstEnglisch ? "Custom" : "Frei") })
                WerbungFolge.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = anzeige, Tag = kennung });
            foreach ((string kennung, string englisch) in Overlay.Werbearten.Alle)
                WerbungArt.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Sprache.T(englisch), Tag = kennung });
            WerbungFolge.SelectionChanged += (_, _) => WerbungTeileZeigen();
            WerbungArt.SelectionChanged += (_, _) => WerbungTeileZeigen();
        }
        Werbeplan plan = Werbeplan.Fuer(d, _einstellungen);
        // Unknown stored values fall back to the first entry of each box.
        WerbungAufbau.SelectedItem = WerbungAufbau.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(v => (string?)v.Tag == plan.Aufbau) ?? WerbungAufbau.Items[0];
        WerbungFolge.SelectedItem = WerbungFolge.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(v => (string?)v.Tag == Werbevorrat.AlsWert(plan.Folge)) ?? WerbungFolge.Items[0];
        WerbungArt.SelectedItem = WerbungArt.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(v => (string?)v.Tag == plan.Art) ?? WerbungArt.Items[0];
        WerbungAlle.Text = plan.AlleMinuten.ToString();
        WerbungSekunden.Text = plan.Sekunden.ToString();
        WerbungErstes.Text = plan.ErstesMalMinuten.ToString();
        WerbungListe.Items.Clear();
        IReadOnlyList<Werbestueck> stuecke = Werbevorrat.Lesen(_einstellungen.WerbebildDatei);
        HashSet<string> ohne = new(d.WerbungOhne, StringComparer.OrdinalIgnoreCase);
        // The list is shown in the stored custom order, and images in WerbungOhne appear unticked.
        foreach (Werbestueck stueck in Werbevorrat.Ordnen(stuecke, Werbefolge.Frei, d.WerbungReihe, null))
        {
            System.Windows.Controls.CheckBox haken = new() { Content = stueck.Name, Tag = stueck.Name, IsChecked = !ohne.Contains(stueck.Name), Margin = new Thickness(0, 1, 0, 1) };
            haken.Checked += (_, _) => DesignGeaendert();
            haken.Unchecked += (_, _) => DesignGeaendert();
            WerbungListe.Items.Add(haken);
        }
        WerbungTeileZeigen();
    }

    /// <summary>Die Werbefelder zurück ins Design schreiben.</summary>
    private void WerbungInDesign(Overlaydesign ziel)
    {
        // Before the fields were ever filled they hold nothing, so the design is left untouched.
        if (!_werbungEingerichtet)
            return;
        ziel.WerbungAufbau = Overlay.Werbeaufbau.Normieren(Planformular.Wert(WerbungAufbau));
        ziel.WerbungFolge = Werbevorrat.AlsWert(Werbevorrat.FolgeAus(Planformular.Wert(WerbungFolge)));
        ziel.WerbungArt = Overlay.Werbearten.Normieren(Planformular.Wert(WerbungArt));
        // Unparsable numbers keep the previous value; parsed ones are clamped, for example 0
        // minutes becomes 1 and 1000 seconds becomes 600.
        if (int.TryParse(WerbungAlle.Text.Trim(), out int alle))
            ziel.WerbungAlleMinuten = Math.Clamp(alle, 1, 240);
        if (int.TryParse(WerbungSekunden.Text.Trim(), out int sekunden))
            ziel.WerbungSekunden = Math.Clamp(sekunden, 3, 600);
        if (int.TryParse(WerbungErstes.Text.Trim(), out int erstes))
            ziel.WerbungErstesMal = Math.Clamp(erstes, 0, 120);
        List<System.Windows.Controls.CheckBox> häkchen = WerbungListe.Items.OfType<System.Windows.Controls.CheckBox>().ToList();
        // An empty list would otherwise wipe the stored order and exclusions.
        if (häkchen.Count > 0)
        {
            ziel.WerbungReihe = häkchen.Select(h => (string)h.Tag).ToList();
            ziel.WerbungOhne = häkchen.Where(h => h.IsChecked != true).Select(h => (string)h.Tag).ToList();
        }
    }

    private void WerbungTeileZeigen()
    {
        bool frei = (WerbungFolge.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string == "frei";
        WerbungFreiTeil.Visibility = frei ? Visibility.Visible : Visibility.Collapsed;
        // "dauernd" hides the interval fields, and "takt" relabels the seconds as a total duration
        // rather than per image.
        string art = Overlay.Werbearten.Normieren((WerbungArt.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string);
        bool dauernd = art == "dauernd";
        WerbungAlle.Visibility = WerbungAlleEinheit.Visibility = WerbungAlleText.Visibility = dauernd ? Visibility.Collapsed : Visibility.Visible;
        WerbungSekundenText.Text = Sprache.T(art == "takt" ? "für" : "je Bild");
    }

    private void WerbungHoch_Click(object sender, RoutedEventArgs e) => WerbungVerschieben(-1);

    private void WerbungRunter_Click(object sender, RoutedEventArgs e) => WerbungVerschieben(1);

    private void WerbungVerschieben(int richtung)
    {
        // Ohne Markierung zählt der Eintrag, der den Tastaturfokus hat
        int index = WerbungListe.SelectedIndex;
        // Clicking a checkbox inside the list may not select its row, hence the focus fallback.
        if (index < 0)
        {
            System.Windows.Controls.CheckBox? fokus = WerbungListe.Items.OfType<System.Windows.Controls.CheckBox>().FirstOrDefault(h => h.IsKeyboardFocusWithin);
            if (fokus is not null)
                index = WerbungListe.Items.IndexOf(fokus);
        }
        int ziel = index + richtung;
        // Moving past either end, or with nothing chosen, does nothing.
        if (index < 0 || ziel < 0 || ziel >= WerbungListe.Items.Count)
            return;
        object stueck = WerbungListe.Items[index];
        WerbungListe.Items.RemoveAt(index);
        WerbungListe.Items.Insert(ziel, stueck);
        WerbungListe.SelectedIndex = ziel;
        DesignGeaendert();
    }

    /// <summary>
    /// Fits the ad to a tile width dropped in the preview, keeping its aspect ratio. The target
    /// width is twice the tile minus the frame, at least 80, e.g. tile 300, frame 20 gives 580;
    /// with width 400 and height 300 the factor is 1.45 and the result is 580×435. Each side is
    /// clamped to 80–1600 separately, so a clamp can change the ratio.
    /// </summary>
    private void WerbungGroesseAbgelegt(Overlaydesign d, double kachelBreite)
    {
        (int breite, int hoehe, int aussenBreite, int _) = d.WerbungMasse();
        int rand = aussenBreite - breite;
        // Math.Max(1, breite) keeps a zero width from dividing by zero.
        double faktor = Math.Max(80d, kachelBreite * 2d - rand) / Math.Max(1, breite);
        int neueBreite = (int)Math.Round(Math.Clamp(breite * faktor, 80d, 1600d));
        int neueHoehe = (int)Math.Round(Math.Clamp(hoehe * faktor, 80d, 1600d));
        d.WerbungFormat = new Bildformat(neueBreite, neueHoehe).ToString();
        // The flag is set while the format box is written, so its change handler can tell the text
        // came from here and not from the user; finally clears it even if Anzeige throws.
        _overlayWirdGesetzt = true;
        try
        {
            OverlayWerbungFormat.Text = Werbeformate.Anzeige(new Bildformat(neueBreite, neueHoehe));
        }
        finally
        {
            _overlayWirdGesetzt = false;
        }
    }

    private static bool? Tongeraetfeld(string kennung) => kennung switch
    {
        "MikrofonGeraet" => true,
        "DesktoptonGeraet" => false,
        _ => null,
    };

    /// <summary>
    /// async void: every exception must be caught here, since nothing awaits this method.
    /// </summary>
    private async void TongeraetGewaehlt(bool mikrofon, string geraet)
    {
        string quelle = Windowston.Waehlen(_einstellungen, mikrofon, geraet);
        // The choice is saved before talking to OBS, so it survives even if OBS fails or is not
        // connected.
        EinstellungenSichern();
        // Queued on the dispatcher so the fields refresh after the current selection event has
        // finished.
        Dispatcher.BeginInvoke(new Action(FelderZeigen));
        StandNachziehen();
        if (geraet.Trim().Length == 0 || quelle.Length == 0)
            return;
        ObsVerbindung? obs = _obs;
        if (obs is null || !obs.Verbunden)
        {
            Melden(Sprache.T("«{0}» gilt beim nächsten «Erstellen» des Designs.", quelle));
            return;
        }
        try
        {
            using CancellationTokenSource abbruch = new(TimeSpan.FromSeconds(10));
            _einstellungen.Tongeraete.TryGetValue(quelle, out string? gemerkt);
            Geraetebefund befund = await obs.TongeraetSicherstellenAsync(quelle, gemerkt, abbruch.Token, geraet);
            // The remembered device name is updated only when OBS reports a single unambiguous
            // match that differs from the stored one.
            if (befund.Eindeutig && befund.Name.Length > 0 && !string.Equals(gemerkt, befund.Name, StringComparison.OrdinalIgnoreCase))
            {
                _einstellungen.Tongeraete[quelle] = befund.Name;
                EinstellungenSichern();
            }
            // "default" always counts as known; any other device must match the name OBS reports,
            // ignoring case.
            bool unbekannt = !geraet.Equals("default", StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(befund.Name, geraet.Trim(), StringComparison.OrdinalIgnoreCase);
            Melden(befund.Kennung.Length == 0
                ? Sprache.T("«{0}» gibt es in OBS noch nicht — «Erstellen» legt die Quelle mit diesem Gerät an.", quelle)
                : unbekannt
                    ? Sprache.T("⚠ OBS kennt «{0}» gerade nicht (angeschlossen?) — «{1}» bleibt, wie es ist.", geraet.Trim(), quelle)
                    : befund.Grund.Length > 0
                        ? Sprache.T("In OBS eingestellt — {0}", befund.Grund)
                        : Sprache.T("«{0}» benutzt in OBS schon dieses Gerät.", quelle));
        }
        catch (OperationCanceledException)
        {
            Melden(Sprache.T("OBS antwortet nicht — «{0}» gilt beim nächsten «Erstellen».", quelle));
        }
        catch (Exception e)
        {
            Melden(Sprache.T("Gerät von «{0}» in OBS einstellen: {1}", quelle, e.Message));
        }
    }
}
