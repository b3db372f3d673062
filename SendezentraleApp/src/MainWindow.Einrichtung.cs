using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Schaltet auf die angegebene Szene und meldet es in der Regie. Was sich nicht schalten liess, steht
    /// ebenfalls in der Regie.
    /// </summary>
    private async Task SchaltenAsync(string szene, string meldung)
    {
        // Without a connection or with a blank scene name, nothing is switched and nothing is
        // reported in the Regie.
        if (_obs == null || szene.Trim().Length == 0) return;
        // This flag marks a scene switch in progress. The finally block clears it even when the
        // switch throws, so a failed switch never leaves it set.
        _einblendSchaltet = true;
        try
        {
            await _obs.SzeneSetzenAsync(szene.Trim());
            // The active scene is only recorded after the switch succeeded. If it fails, the
            // previous value stays.
            _aktiveSzene = szene.Trim();
            RegieMelden(meldung);
        }
        catch (Exception ex) { RegieMelden(Sprache.T("Zurückschalten nach «{0}»: {1}", szene, ex.Message)); }
        finally { _einblendSchaltet = false; }
    }

    // -------------------------------------------------- Einblendungen fahren

    /// <summary>
    /// Die Regiezeile: läuft eine Einblendung, steht da, wann sie zurückschaltet; steht die nächste an,
    /// lässt sie sich auf Knopfdruck zeigen — aber nur während Live.
    /// </summary>
    private void EinblendzeileZeigen(Overlaydesign? design)
    {
        if (RegieEinblendung == null) return;
        if (design == null || _einblendplan == null || _einblendplan.Leer)
        { RegieEinblendung.Visibility = Visibility.Collapsed; return; }

        // A running overlay takes precedence over the next one. While it runs, both buttons stay
        // disabled so nothing can be shown or skipped over it.
        if (_einblendungLaeuft is { } laeuft)
        {
            if (laeuft.Bis is { } bis)
                RegieEinblendungText.Text = Sprache.T("«{0}» läuft — zurück in {1}", laeuft.Szene.Name, Uhr((bis - DateTime.Now).TotalSeconds));
            else RegieEinblendungText.Text = Sprache.T("«{0}» läuft — bis du weiterschaltest", laeuft.Szene.Name);
            RegieEinblendungJetzt.IsEnabled = false;
            RegieEinblendungAuslassen.IsEnabled = false;
            RegieEinblendung.Visibility = Visibility.Visible;
            return;
        }
        // If the plan has nothing pending at the current live second, the row is hidden.
        if (_einblendplan.Naechste(_liveSekunden) is not (Designszene szene, double in_))
        { RegieEinblendung.Visibility = Visibility.Collapsed; return; }

        var live = IstLive(design);
        RegieEinblendungText.Text = live
            ? Sprache.T("«{0}» in {1}", szene.Name, Uhr(in_))
            : Sprache.T("«{0}» in {1} · wartet auf Live", szene.Name, Uhr(in_));
        // Showing by hand needs live and no Ablauf or Ende in progress. Skipping is always
        // allowed, even before live.
        RegieEinblendungJetzt.IsEnabled = live && !_ablaufLaeuft && !_endeLaeuft;
        RegieEinblendungAuslassen.IsEnabled = true;
        RegieEinblendung.Visibility = Visibility.Visible;
    }

    private static string Uhr(double sekunden)
    {
        // Rounds up and clamps negatives to zero. For example, 61.2 s gives 62, which is "1:02",
        // and -3 s gives "0:00".
        var gesamt = (int)Math.Ceiling(Math.Max(0, sekunden));
        return $"{gesamt / 60}:{gesamt % 60:00}";
    }

    /// <summary>
    /// Einblenden von Hand: die Einblendung, die als Nächstes ansteht, sofort zeigen — nur während Live.
    /// </summary>
    private async void RegieEinblendungJetzt_Click(object sender, RoutedEventArgs e)
    {
        // The pending overlay and the live state are checked again here, because they may have
        // changed since the row was drawn.
        if (_einblendplan?.Naechste(_liveSekunden) is not (Designszene szene, _) || _sendung == null) return;
        if (DesignFuer(_sendung) is not { } design) return;
        if (!IstLive(design)) { Melden("Eingeblendet wird nur während Live."); return; }
        // The row is redrawn only after the switch has finished, so it can reflect the running
        // overlay.
        await EinblendenAsync(szene);
        EinblendzeileZeigen(design);
    }

    private void RegieEinblendungAuslassen_Click(object sender, RoutedEventArgs e)
    {
        if (_einblendplan?.Naechste(_liveSekunden) is not (Designszene szene, _)) return;
        // Marks the overlay done at the current live second. Its next appearance is then counted
        // from here, every AlleMinuten minutes if that is above zero.
        _einblendplan.Erledigt(szene, _liveSekunden);
        RegieMelden(szene.AlleMinuten > 0
            ? Sprache.T("Einblendung «{0}» ausgelassen — die nächste in {1} min Live.", szene.Name, szene.AlleMinuten)
            : Sprache.T("Einblendung «{0}» ausgelassen.", szene.Name));
        // The row is only redrawn when a broadcast is set.
        if (_sendung != null) EinblendzeileZeigen(DesignFuer(_sendung));
    }

    // ---------------------------------------------------------- Einrichtung

    private void EinrichtungEinrichten()
    {
        GebietListe.Items.Clear();
        foreach (Sachgebiet gebiet in Enum.GetValues<Sachgebiet>())
            GebietListe.Items.Add(Gebietskachel(gebiet));
        GebietWaehlen(Sachgebiet.Obs);
    }

    /// <summary>Ein Sachgebiet in der Liste links: Name und Stand; fehlen Pflichtfelder, steht der Stand in Warnfarbe.</summary>
    private ListBoxItem Gebietskachel(Sachgebiet gebiet)
    {
        // Stand gives the filled and total counts. Zustand below decides whether the area counts
        // as finished, skipped or open.
        var stand = Konfigurationsplan.Stand(gebiet, _einstellungen);
        var stapel = new StackPanel();
        stapel.Children.Add(new TextBlock
        {
            Text = Konfigurationsplan.Name(gebiet), FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush"),
        });
        var zustand = Konfigurationsablauf.Zustand(gebiet, _einstellungen);
        var offen = Konfigurationsablauf.Offen(gebiet, _einstellungen).Count;
        // A finished area with no filled fields shows only "✓ fertig", without "0 von N".
        var etwas = zustand switch
        {
            Gebietszustand.Fertig => stand.Gefuellt > 0 ? Sprache.T("✓ fertig · {0} von {1}", stand.Gefuellt, stand.Gesamt) : "✓ fertig",
            Gebietszustand.Uebersprungen => "übersprungen",
            _ => Sprache.T("{0} von {1} · {2} offen", stand.Gefuellt, stand.Gesamt, offen),
        };
        stapel.Children.Add(new TextBlock
        {
            Text = etwas,
            FontSize = 11,
            Foreground = (Brush)FindResource(zustand == Gebietszustand.Offen && !stand.Vollstaendig ? "WarnBrush"
                       : zustand == Gebietszustand.Offen ? "TextBrush" : "MutedBrush"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        return new ListBoxItem
        {
            Content = stapel,
            Tag = gebiet,
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    private void AnleitungZeigen(string thema)
    {
        // Typed values are committed before a modal dialog opens, so nothing entered is lost while
        // it is shown.
        OffeneFelderUebernehmen();
        // Twitch and YouTube have their own channel help instead of the general help dialog.
        if (thema is "twitch" or "youtube") { KanalhilfeZeigen(this, thema); return; }
        if (Einrichtungshilfe.Finden(thema) is { } hilfe) new Hilfedialog(hilfe) { Owner = this }.ShowDialog();
    }

    // ------------------------------------------------------ der Einrichtungsablauf

    private void AblaufWeiter_Click(object sender, RoutedEventArgs e) => AblaufVor();

    private void AblaufUeberspringen_Click(object sender, RoutedEventArgs e)
    {
        // Typed values are saved before the area is marked skipped, so partial input survives the
        // skip.
        OffeneFelderUebernehmen();
        Konfigurationsablauf.Ueberspringen(_gebiet, _einstellungen);
        EinstellungenSichern();
        Melden(Sprache.T("«{0}» übersprungen — links bleibt es anklickbar.", Sprache.T(Konfigurationsplan.Name(_gebiet))));
        AblaufVor();
    }

    private void AblaufZurueck_Click(object sender, RoutedEventArgs e)
    {
        // Voriges is null on the first area, and then the button does nothing.
        if (Konfigurationsablauf.Voriges(_gebiet) is { } voriges) GebietWaehlen(voriges);
    }

    private void AblaufVor()
    {
        OffeneFelderUebernehmen();
        // The save comes before asking for the next area, because Naechstes decides from the saved
        // state.
        EinstellungenSichern();
        if (Konfigurationsablauf.Naechstes(_gebiet, _einstellungen) is { } naechstes)
        {
            GebietWaehlen(naechstes);
            // The status is refreshed after the switch, so the list tiles reflect the values just
            // saved.
            StandNachziehen();
        }
        else
        {
            StandNachziehen();
            Melden("Einstellungen durchgegangen — alles fertig oder übersprungen.");
            // With no open area left, the flow jumps to step 7.
            SchrittZeigen(7, false);
        }
    }

    private void GebietListe_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only items tagged with a Sachgebiet react. Other selections are ignored.
        if (GebietListe.SelectedItem is ListBoxItem { Tag: Sachgebiet gebiet }) GebietWaehlen(gebiet);
    }

    private void GebietWaehlen(Sachgebiet gebiet)
    {
        // This must run before _gebiet changes: _felder still holds the old area's boxes, and
        // FelderZeigen clears them.
        OffeneFelderUebernehmen();
        _gebiet = gebiet;
        // Setting SelectedItem raises GebietListe_Changed, which calls this method again. That
        // inner call finds the selection already set and does not recurse further.
        foreach (ListBoxItem item in GebietListe.Items.OfType<ListBoxItem>())
            if (item.Tag is Sachgebiet g && g == gebiet) { GebietListe.SelectedItem = item; break; }
        FelderZeigen();
        AblaufZeigen();
    }

    /// <summary>Wo der Einrichtungsablauf steht: das wievielte Sachgebiet, wie viele schon erledigt sind und was im
    /// gewählten noch offen ist.</summary>
    private void AblaufZeigen()
    {
        if (GebietZweck is null) return;
        var (erreicht, gesamt) = Konfigurationsablauf.Fortschritt(_einstellungen);
        var offen = Konfigurationsablauf.Offen(_gebiet, _einstellungen);
        var text = Sprache.T("Sachgebiet {0} von {1} · {2} von {1} erledigt",
            Konfigurationsablauf.IndexVon(_gebiet) + 1, gesamt, erreicht);
        if (offen.Count > 0)
            text += " · " + Sprache.T("hier noch offen: {0}", string.Join(", ", offen.Select(p => Sprache.T(p.Titel))));
        GebietZweck.Text = text;
        GebietZweck.Visibility = Visibility.Visible;
    }

    /// <summary>Die weiteren Webseiten, auf die der Plan per SFTP geht: je eine Zeile mit Schalter, «Bearbeiten …» und
    /// «Entfernen», darunter «+ Weitere Webseite …».</summary>
    private void WeitereWebseitenZeigen()
    {
        // The list sits in the second panel of the box, below its label.
        if (WeitereWebseitenKasten.Child is not StackPanel { Children.Count: > 1 } kasten || kasten.Children[1] is not StackPanel liste)
            return;
        liste.Children.Clear();
        foreach (var seite in _einstellungen.Webseiten)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var bearbeiten = new Button { Content = "Bearbeiten …", Margin = new Thickness(6, 0, 0, 0) };
            bearbeiten.Click += (_, _) =>
            {
                if (!WebseiteBearbeiten(seite)) return;
                EinstellungenSichern();
                WeitereWebseitenZeigen();
            };
            var entfernen = new Button { Content = "Entfernen", Margin = new Thickness(6, 0, 0, 0) };
            entfernen.Click += (_, _) =>
            {
                if (MessageBox.Show(this, Sprache.T("«{0}» aus der Liste nehmen? Auf der Seite selbst bleibt alles, wie es ist.", seite.Name),
                        Sprache.T("Weitere Webseite"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                _einstellungen.Webseiten.Remove(seite);
                EinstellungenSichern();
                WeitereWebseitenZeigen();
            };
            DockPanel.SetDock(entfernen, Dock.Right);
            DockPanel.SetDock(bearbeiten, Dock.Right);
            zeile.Children.Add(entfernen);
            zeile.Children.Add(bearbeiten);
            var an = new CheckBox
            {
                IsChecked = seite.An, VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextBrush"),
                Content = (seite.Name.Length > 0 ? seite.Name : seite.Adresse)
                          + (seite.Gemeinsam ? " · " + Sprache.T("gemeinsam") : string.Empty)
                          + (seite.Adresse.Length > 0 ? " · " + seite.Adresse : string.Empty),
                ToolTip = "Geht der Plan auf diese Seite?",
            };
            an.Click += (_, _) => { seite.An = an.IsChecked == true; EinstellungenSichern(); };
            zeile.Children.Add(an);
            liste.Children.Add(zeile);
        }
        var neu = new Button { Content = "+ Weitere Webseite …", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        neu.Click += (_, _) =>
        {
            var seite = new Webseite();
            if (!WebseiteBearbeiten(seite)) return;
            _einstellungen.Webseiten.Add(seite);
            EinstellungenSichern();
            WeitereWebseitenZeigen();
        };
        liste.Children.Add(neu);
    }

    /// <summary>Der Dialog einer weiteren Webseite: eigene oder gemeinsame Seite, SFTP-Zugang, Adresse und was
    /// hingeht. Mit «Übernehmen» stehen die Angaben in <paramref name="seite"/>.</summary>
    private bool WebseiteBearbeiten(Webseite seite)
    {
        OffeneFelderUebernehmen();
        var text = (Brush)FindResource("TextBrush");
        var raster = new Grid();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        raster.ColumnDefinitions.Add(new ColumnDefinition());
        void Zeile(string titel, UIElement feld, string tipp = "")
        {
            // The row index is the count before adding, so rows appear in call order; rows 2 and 3
            // are the ones that only a shared site shows.
            int reihe = raster.RowDefinitions.Count;
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var beschriftung = new TextBlock
            {
                Text = Sprache.T(titel), Margin = new Thickness(0, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center,
                Foreground = text, ToolTip = tipp.Length > 0 ? Sprache.T(tipp) : null,
            };
            Grid.SetRow(beschriftung, reihe);
            Grid.SetRow(feld, reihe);
            Grid.SetColumn(feld, 1);
            if (feld is FrameworkElement element) element.Margin = new Thickness(0, 4, 0, 4);
            raster.Children.Add(beschriftung);
            raster.Children.Add(feld);
        }
        TextBox Feld(string wert, double breite) => new() { Text = wert, Width = breite, HorizontalAlignment = HorizontalAlignment.Left };

        var name = Feld(seite.Name, 260);
        var art = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        art.Items.Add(Sprache.T("Eigene Seite"));
        art.Items.Add(Sprache.T("Gemeinsame Seite mehrerer Streamer"));
        art.SelectedIndex = seite.Gemeinsam ? 1 : 0;
        var mitglied = Feld(seite.Mitglied, 220);
        var farbe = Feld(seite.Farbe, 110);
        var server = Feld(seite.Server, 260);
        var port = Feld(seite.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), 70);
        var benutzer = Feld(seite.Benutzer, 220);
        var kennwort = new PasswordBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        var ziel = Feld(seite.Zielordner, 220);
        var adresse = Feld(seite.Adresse, 320);
        Zeile("Name", name);
        Zeile("Art", art, "Auf eine gemeinsame Seite legt jeder Streamer seinen Plan, die Seite zeigt alle zusammen.");
        Zeile("Mein Name dort", mitglied, "Leer heisst: der Twitch-Name.");
        Zeile("Meine Farbe", farbe, "#RRGGBB — leer heisst: eine aus dem Namen.");
        Zeile("SFTP-Server", server);
        Zeile("Port", port);
        Zeile("SFTP-Benutzer", benutzer);
        Zeile("SFTP-Kennwort", kennwort, seite.KennwortGeschuetzt.Length > 0 ? "Hinterlegt — leer lassen, dann bleibt es." : "");
        Zeile("Zielordner", ziel);
        Zeile("Adresse der Seite", adresse);
        void ArtZeigen()
        {
            foreach (UIElement kind in raster.Children)
                if (Grid.GetRow(kind) is 2 or 3)
                    kind.Visibility = art.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        art.SelectionChanged += (_, _) => ArtZeigen();
        ArtZeigen();

        // Was hingeht: wie bei der Clan-Seite nur eine Auswahl, wenn gewünscht.
        var nurAuswahl = new CheckBox { Content = Sprache.T("Nur eine Auswahl"), IsChecked = seite.NurAuswahl, Foreground = text, Margin = new Thickness(0, 8, 0, 0) };
        var auswahlTeil = new WrapPanel { Margin = new Thickness(18, 6, 0, 0), MaxWidth = 520 };
        var spielKaesten = _datenbank.Streams().Select(t => t.Spiel.Trim())
            .Concat(Planung.Serien.Select(x => x.Spiel.Trim())).Concat(seite.Spiele)
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new CheckBox { Content = x, IsChecked = seite.Spiele.Contains(x, StringComparer.OrdinalIgnoreCase), Margin = new Thickness(0, 2, 14, 2) })
            .ToList();
        var serienKaesten = Planung.Serien.Select(x => (Box: new CheckBox { Content = Sprache.T("Serie «{0}»", x.Name),
            IsChecked = seite.Serien.Contains(x.Kennung), Margin = new Thickness(0, 2, 14, 2) }, x.Kennung)).ToList();
        var events = new CheckBox { Content = Sprache.T("Events (Messen, Auftritte)"), IsChecked = seite.Events, Margin = new Thickness(0, 2, 14, 2) };
        foreach (var k in spielKaesten) auswahlTeil.Children.Add(k);
        foreach (var (box, _) in serienKaesten) auswahlTeil.Children.Add(box);
        auswahlTeil.Children.Add(events);
        void AuswahlZeigen() => auswahlTeil.Visibility = nurAuswahl.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        nurAuswahl.Click += (_, _) => AuswahlZeigen();
        AuswahlZeigen();

        var stand = new TextBlock { Foreground = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(0, 10, 0, 0) };
        void Uebernehmen(Webseite s)
        {
            s.Name = name.Text.Trim();
            s.Gemeinsam = art.SelectedIndex == 1;
            s.Mitglied = mitglied.Text.Trim();
            s.Farbe = Streameinbettung.Farbe(farbe.Text) ?? string.Empty;
            s.Server = server.Text.Trim();
            // Empty, non-numeric or out-of-range text gives the SFTP default 22.
            s.Port = int.TryParse(port.Text.Trim(), out var zahl) && zahl > 0 && zahl < 65536 ? zahl : 22;
            s.Benutzer = benutzer.Text.Trim();
            // An empty box keeps the stored password.
            if (kennwort.Password.Length > 0) s.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(kennwort.Password);
            s.Zielordner = ziel.Text.Trim().Length > 0 ? ziel.Text.Trim().Replace('\\', '/') : "/";
            s.Adresse = adresse.Text.Trim().Replace('\\', '/');
            s.NurAuswahl = nurAuswahl.IsChecked == true;
            s.Spiele = spielKaesten.Where(k => k.IsChecked == true).Select(k => (string)k.Content).ToList();
            s.Serien = serienKaesten.Where(k => k.Box.IsChecked == true).Select(k => k.Kennung).ToList();
            s.Events = events.IsChecked == true;
        }

        var hilfe = new Button { Content = Sprache.T("Anleitung …"), Padding = new Thickness(14, 4, 14, 4) };
        var code = new Button { Content = Sprache.T("Code kopieren"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(6, 0, 0, 0) };
        var pruefen = new Button { Content = Sprache.T("Verbindung prüfen"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        var (rechts, ok) = Dialogzeige.Knopfleiste(this, Sprache.T("Übernehmen"), 100, default);
        rechts.Children.Insert(0, pruefen);
        var knoepfe = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(hilfe);
        links.Children.Add(code);
        DockPanel.SetDock(links, Dock.Left);
        knoepfe.Children.Add(links);
        knoepfe.Children.Add(rechts);
        var inhalt = new StackPanel { MinWidth = 560 };
        inhalt.Children.Add(raster);
        inhalt.Children.Add(nurAuswahl);
        inhalt.Children.Add(auswahlTeil);
        inhalt.Children.Add(stand);
        inhalt.Children.Add(knoepfe);
        var fenster = Dialogzeige.Rahmen(this, Sprache.T("Weitere Webseite"),
            new ScrollViewer { Content = new Border { Padding = new Thickness(16), Child = inhalt }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        fenster.MaxHeight = SystemParameters.WorkArea.Height - 40;

        hilfe.Click += (_, _) =>
        {
            if (Einrichtungshilfe.Finden(Einrichtungshilfe.WeitereWebseite) is { } thema)
                new Hilfedialog(thema) { Owner = fenster }.ShowDialog();
        };
        code.Click += (_, _) =>
        {
            var seitenAdresse = adresse.Text.Trim().Replace('\\', '/');
            if (seitenAdresse.Length == 0) { stand.Text = Sprache.T("Erst die Adresse der Webseite eintragen."); return; }
            // The embed always shows the plan view with at least five entries.
            var wahl = Streameinbettung.Wahl.Aus(_einstellungen) with { Ansicht = "plan", Anzahl = Math.Max(5, _einstellungen.EinbettAnzahl) };
            try { Clipboard.SetText(Streameinbettung.Schnipsel("webspace", seitenAdresse, string.Empty, wahl, "")); }
            catch (Exception fehler) { stand.Text = fehler.Message; return; }
            stand.Text = Sprache.T("Code für diese Seite kopiert — auf der Seite dort einfügen, wo die Termine stehen sollen.");
        };
        pruefen.Click += async (_, _) =>
        {
            // The check runs on a copy with the stored password, so unconfirmed edits never reach the site.
            var probe = new Webseite { KennwortGeschuetzt = seite.KennwortGeschuetzt };
            Uebernehmen(probe);
            stand.Text = Sprache.T("Prüfe …");
            pruefen.IsEnabled = false;
            try { stand.Text = await Task.Run(() => new Sendezentrale.Betrieb.Webhochladen(probe.AlsZugang()).ZugangPruefen()); }
            catch (Exception fehler) { stand.Text = fehler.Message; }
            finally { pruefen.IsEnabled = true; }
        };
        ok.Click += (_, _) => fenster.DialogResult = true;
        if ((FensterZeigen?.Invoke(fenster) ?? fenster.ShowDialog()) != true)
            return false;
        Uebernehmen(seite);
        return true;
    }

    /// <summary>Was im Feld steht — im Klartext lesbar, auch wo der Plan es bloss auf Ziffern stellt.</summary>
    private string Feldanzeige(Einstellungspunkt punkt)
        { var wert = punkt.Wert(_einstellungen); return wert is int zahl && punkt.Art == Feldart.Dauer ? Dauerformat.Zeigen(zahl) : wert?.ToString() ?? string.Empty; }

    /// <summary>Was seit der Anzeige in die Boxen getippt wurde, vor jedem Speichern und jedem Neuzeichnen sichern.</summary>
    private void OffeneFelderUebernehmen()
    {
        // Iterates over a copy, so saving and status refresh inside the loop cannot break the
        // enumeration of _felder.
        foreach (var (kennung, feld) in _felder.ToList())
            if (feld is TextBox box && box.Tag is Einstellungspunkt punkt && punkt.Kennung == kennung)
            {
                var eingabe = box.Text.Trim();
                // Only text that differs from the display is written. If Setzen rejects the input,
                // nothing is saved.
                if (!string.Equals(Feldanzeige(punkt), eingabe, StringComparison.Ordinal)
                    && punkt.Setzen(_einstellungen, eingabe))
                { EinstellungenSichern(); StandNachziehen(); }
            }
    }

    /// <summary>Das gewählte Sachgebiet zeigen: Titel, die Kästen, die zu ihm gehören, und seine Felder.</summary>
    private void FelderZeigen()
    {
        // Clearing _felder together with the panel keeps OffeneFelderUebernehmen from reading
        // boxes that are no longer shown.
        Felderliste.Children.Clear();
        _felder.Clear();
        GebietTitel.Text = Konfigurationsplan.Name(_gebiet);
        GebietTitel.ToolTip = Konfigurationsplan.Wofuer(_gebiet);
        GebietZweck.Visibility = Visibility.Collapsed;
        ObsBefundKasten.Visibility = _gebiet == Sachgebiet.Obs ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Obs) ObsBefundZeigen();
        KanaeleKasten.Visibility = _gebiet == Sachgebiet.Kanaele ? Visibility.Visible : Visibility.Collapsed;
        KiKasten.Visibility = _gebiet == Sachgebiet.Ki ? Visibility.Visible : Visibility.Collapsed;
        DiscordKasten.Visibility = _gebiet == Sachgebiet.Discord ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Discord) DiscordStandZeigen();
        WebseiteKasten.Visibility = _gebiet == Sachgebiet.Webseite ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Webseite) EinbettenZeigen();
        // The extra-websites box always follows the visibility of the website box.
        WeitereWebseitenKasten.Visibility = WebseiteKasten.Visibility;
        if (_gebiet == Sachgebiet.Webseite) WeitereWebseitenZeigen();
        ClanKasten.Visibility = _gebiet == Sachgebiet.Clan ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Clan) ClanZeigen();
        BetriebKasten.Visibility = _gebiet == Sachgebiet.Betrieb ? Visibility.Visible : Visibility.Collapsed;
        EinzaehlerKasten.Visibility = _gebiet == Sachgebiet.Einzaehler ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Einzaehler) EinzaehlerStandZeigen();
        MikroanzeigeKasten.Visibility = _gebiet == Sachgebiet.Mikroanzeige ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Mikroanzeige) MikroanzeigeStandZeigen();
        LeitstandKasten.Visibility = _gebiet == Sachgebiet.Leitstand ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Leitstand) LeitstandStandZeigen();
        if (_gebiet == Sachgebiet.Kanaele) TwitchKontoZeigen();
        if (_gebiet == Sachgebiet.Betrieb)
        {
            SicherungAnzeigen();
            StreamdeckStandZeigen();
        }
        QuellenKasten.Visibility = _gebiet == Sachgebiet.BildUndTon ? Visibility.Visible : Visibility.Collapsed;
        QualitaetKasten.Visibility = _gebiet == Sachgebiet.BildUndTon ? Visibility.Visible : Visibility.Collapsed;
        TonKasten.Visibility = _gebiet == Sachgebiet.BildUndTon ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.BildUndTon) TonpegelZeigen();
        KamerasKasten.Visibility = _gebiet == Sachgebiet.BildUndTon ? Visibility.Visible : Visibility.Collapsed;
        SozialKasten.Visibility = _gebiet == Sachgebiet.Kanaele ? Visibility.Visible : Visibility.Collapsed;
        if (_gebiet == Sachgebiet.Kanaele) SozialkanaeleZeigen();
        if (_gebiet == Sachgebiet.BildUndTon) KamerasZeigen();
        if (_gebiet == Sachgebiet.BildUndTon) QualitaetZeigen();
        // Source status is only shown once sources have been read from the streaming software.
        if (_gebiet == Sachgebiet.BildUndTon && _obsQuellen.Count > 0) QuellenstandZeigen();

        foreach (var punkt in Konfigurationsplan.Gebiet(_gebiet))
        {
            // Im Baukasten fehlen die Felder, die nur im Webspace gelten.
            if (_gebiet == Sachgebiet.Webseite && Baukasten && NurWebspace.Contains(punkt.Kennung)) continue;
            // Die Portalfelder stehen im eigenen Kasten.
            if (punkt.Gebiet == Sachgebiet.Clan) continue;
            Felderliste.Children.Add(Feldkachel(punkt));
        }
    }

    /// <summary>Ein Einstellungspunkt als Kachel: Titel mit Hinweis, ob er fehlt, das Bedienelement mit der Erklärung
    /// als Tooltip, dazu Anleitung und Download, wo vorhanden.</summary>
    private Border Feldkachel(Einstellungspunkt punkt)
    {
        var inhalt = new StackPanel();
        var kopf = new StackPanel { Orientation = Orientation.Horizontal };
        kopf.Children.Add(new TextBlock
        {
            Text = punkt.Titel, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush"),
        });
        if (punkt.Gewicht == Gewicht.Noetig && !punkt.Gefuellt(_einstellungen))
            kopf.Children.Add(new TextBlock
            {
                Text = "  " + Sprache.T("fehlt"), FontSize = 11,
                Foreground = (Brush)FindResource("WarnBrush"), VerticalAlignment = VerticalAlignment.Center,
            });
        else if (punkt.Gewicht == Gewicht.WennGenutzt && !punkt.Gefuellt(_einstellungen))
            kopf.Children.Add(new TextBlock
            {
                Text = "  " + Sprache.T("nur bei Bedarf"), FontSize = 11,
                Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Center,
            });
        kopf.Margin = new Thickness(0, 0, 0, 6);
        inhalt.Children.Add(kopf);

        var erklaerung = punkt.Anleitung.Length > 0
            ? Sprache.T(punkt.Wozu) + "\n\n" + Sprache.T(punkt.Anleitung)
            : Sprache.T(punkt.Wozu);
        var feld = Bedienelement(punkt);
        // A tooltip already set by Bedienelement is kept. The explanation only fills in where none
        // exists.
        if (feld != null && feld.ToolTip == null) feld.ToolTip = erklaerung;
        // The tooltip is set before wrapping, so it stays on the inner control rather than on the
        // wrapper.
        if (punkt.Kennung == "OpenAiModell") feld = OpenAiMitModellabruf(feld);
        if (punkt.Kennung == "OpenAiSchluesselGeschuetzt" && feld is Panel tafel)
            tafel.Children.Add(OpenAiSchluesselEntfernenKnopf());
        kopf.ToolTip = erklaerung;

        if (punkt.Herunterladen.Length > 0 || punkt.Hilfe.Length > 0)
        {
            var zeile = new DockPanel();
            if (punkt.Hilfe.Length > 0)
            {
                var anleitung = new Button
                {
                    Content = "Anleitung …",
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // The topic is copied into a local so the click handler keeps this tile's value.
                var thema = punkt.Hilfe;
                anleitung.Click += (_, _) => AnleitungZeigen(thema);
                DockPanel.SetDock(anleitung, Dock.Right);
                zeile.Children.Add(anleitung);
            }
            var herunterladen = new Button
            {
                Content = "Herunterladen ↗",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Sprache.T("Öffnet {0} im Browser", punkt.Herunterladen),
            };
            // The download button is always created but hidden without a link, so a help-only row
            // keeps the same layout.
            herunterladen.Visibility = punkt.Herunterladen.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            var adresse = punkt.Herunterladen;
            herunterladen.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the address to the system's default handler, normally
                    // the browser.
                    Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
                    Melden(Sprache.T("Im Browser geöffnet: {0}", adresse));
                }
                catch (Exception ex)
                {
                    Melden(Sprache.T("Der Browser liess sich nicht öffnen: {0} — Adresse: {1}", ex.Message, adresse));
                }
            };
            DockPanel.SetDock(herunterladen, Dock.Right);
            zeile.Children.Add(herunterladen);
            // The field is added last, so the DockPanel gives it the remaining width to the left
            // of the buttons.
            zeile.Children.Add(feld);
            inhalt.Children.Add(zeile);
        }
        else inhalt.Children.Add(feld);

        if (punkt.Kennung == "OpenAiAdresse") inhalt.Children.Add(OpenAiVorlagenzeile());

        return new Border
        {
            Background = (Brush)FindResource("TileBrush"),
            CornerRadius = (CornerRadius)FindResource("SmallCorner"),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = inhalt,
        };
    }

    /// <summary>Frei getippten Text einer Auswahlbox übernehmen; eine neue Werbekennzeichnung kommt mit in die Auswahl.</summary>
    private void AuswahlfreiUebernehmen(Einstellungspunkt punkt, ComboBox feld)
    {
        var eingabe = (feld.Text ?? string.Empty).Trim();
        // An unchanged entry returns early: nothing is set, saved or added to the list.
        if (string.Equals(punkt.Wert(_einstellungen)?.ToString() ?? string.Empty, eingabe, StringComparison.Ordinal)) return;
        punkt.Setzen(_einstellungen, eingabe);
        // Merken returns true only when the label was new. Only then is the option list rebuilt.
        if (punkt.Kennung == "WerbungKennzeichnung" && Werbekennzeichnung.Merken(_einstellungen.WerbungKennzeichnungen, eingabe))
        {
            // Replacing ItemsSource can reset the editable text, so it is kept and restored.
            var text = feld.Text;
            feld.ItemsSource = Werbekennzeichnung.Optionen(_einstellungen.WerbungKennzeichnungen).ToList();
            feld.Text = text;
        }
        EinstellungenSichern();
        StandNachziehen();
    }
}
