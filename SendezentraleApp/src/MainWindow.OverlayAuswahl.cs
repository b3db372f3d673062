using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Sendezentrale.App;
using Sendezentrale.Einrichtung;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Spiele;
using MessageBox = System.Windows.MessageBox;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Modelle beim eingestellten OpenAI-kompatiblen Anbieter abrufen. Mit <paramref name="waehlen"/>
    /// wird ein nicht genanntes eingestelltes Modell durch das erste ersetzt.</summary>
    private async Task OpenAiModelleAsync(bool waehlen)
    {
        OffeneFelderUebernehmen();
        // The busy flag keeps a second fetch or check from starting while one is running; both
        // methods share it and clear it in finally, also after an early return inside try.
        if (_openAiBeschaeftigt)
        {
            return;
        }
        if (_einstellungen.OpenAiAdresse.Trim().Length == 0)
        {
            Melden(Sprache.T("Zuerst die Adresse eintragen — oder eine Vorlage wählen."));
            return;
        }
        _openAiBeschaeftigt = true;
        var name = Kiwahl.Name(_einstellungen, "openai");
        try
        {
            var modelle = await OpenAiAnfrage().ModelleAsync();
            if (modelle.Count == 0)
            {
                Melden(Sprache.T("{0} hat kein Modell genannt.", name));
                return;
            }
            // Only with waehlen, and only when the set model is not listed (case ignored), is the
            // first listed model taken, saved and shown; otherwise the setting stays untouched.
            if (waehlen && !modelle.Contains(_einstellungen.OpenAiModell.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                _einstellungen.OpenAiModell = modelle[0];
                EinstellungenSichern();
                FelderZeigen();
                StandNachziehen();
            }
            Listenwerte("OpenAiModell", modelle);
            Melden(MitSchluesselhinweis(Sprache.T("{0} Modelle von {1} abgerufen — die Auswahl bei «OpenAI-kompatibel: Modell» zeigt sie. Eingestellt: {2}.",
                modelle.Count, name, _einstellungen.OpenAiModell.Trim().Length > 0 ? _einstellungen.OpenAiModell.Trim() : "—")));
        }
        catch (InvalidOperationException oe)
        {
            Melden(MitSchluesselhinweis(Sprache.T("Modelle abrufen bei {0}: {1}", name, oe.Message)));
        }
        catch (Exception fehler)
        {
            Fehler(Sprache.T("Die Modelle liessen sich nicht abrufen"), fehler);
        }
        finally
        {
            _openAiBeschaeftigt = false;
        }
    }

    /// <summary>Eine ganz kurze Anfrage ans gewählte Modell — ob Adresse, Schlüssel und Name stehen.</summary>
    private async Task OpenAiPruefenAsync()
    {
        OffeneFelderUebernehmen();
        if (_openAiBeschaeftigt)
        {
            return;
        }
        if (_einstellungen.OpenAiAdresse.Trim().Length == 0)
        {
            Melden(Sprache.T("Zuerst die Adresse eintragen — oder eine Vorlage wählen."));
            return;
        }
        var modell = _einstellungen.OpenAiModell.Trim();
        if (modell.Length == 0)
        {
            Melden(Sprache.T("Zuerst ein Modell wählen — «Modelle abrufen» füllt die Auswahl."));
            return;
        }
        _openAiBeschaeftigt = true;
        var name = Kiwahl.Name(_einstellungen, "openai");
        Melden(Sprache.T("Prüfe die Verbindung zu {0} (Modell {1}) …", name, modell));
        // The clock wraps only the request, so the reported seconds exclude the checks and the
        // status message before it.
        var uhr = Stopwatch.StartNew();
        try
        {
            var ergebnis = await OpenAiAnfrage().PruefenAsync(modell);
            uhr.Stop();
            Melden(MitSchluesselhinweis(ergebnis.Gut
                ? Sprache.T("Verbindung zu {0} steht — Modell {1} hat in {2:0.0} s geantwortet.", name, modell, uhr.Elapsed.TotalSeconds)
                : Sprache.T("Verbindung zu {0}: {1}", name, ergebnis.Fehler)));
        }
        finally
        {
            _openAiBeschaeftigt = false;
        }
    }

    /// <summary>Für die Meldung: der Ersatzhinweis zu Dienst und Aufgabe in Klammern, sonst leer.</summary>
    private string KiErsatzZusatz(Kidienst dienst, Kiaufgabe aufgabe)
    {
        var ersatz = Kiwahl.Ersatzhinweis(_einstellungen, dienst, aufgabe);
        // A null hint and an empty one both yield an empty string, so callers need only test
        // Length.
        return ersatz?.Length > 0 ? $" ({ersatz})" : string.Empty;
    }

    /// <summary>Der Schlüssel der KI für Bilder — fehlt sie, eine Meldung und null.</summary>
    private string? BildKiSchluesselOderMeldung()
    {
        var k = Kiwahl.Fuer(_einstellungen, Kiaufgabe.Bilderzeugung);
        if (k is null)
        {
            Melden(Kiwahl.Fehlt(Kiaufgabe.Bilderzeugung));
            return null;
        }
        var ersatz = KiErsatzZusatz(k, Kiaufgabe.Bilderzeugung);
        // The hint is announced only when a substitute service is in use.
        if (ersatz.Length > 0)
        {
            RegieMelden(Sprache.T("KI für Bilder: {0}", k.Name) + ersatz);
        }
        return k.Schluessel;
    }

    /// <summary>Die Overlay-Seite einrichten: Liste, Port, Schriftarten, Bühne, Hintergrund, Designs
    /// und die kleine HTTP-Seite für die Overlays.</summary>
    private void OverlayEinrichten()
    {
        OverlayListe.ItemsSource = _overlays;
        OverlayPort.Text = _einstellungen.OverlayPort.ToString();
        SchriftartenFuellen();
        BuehneEinrichten();
        HintergrundEinrichten();
        OverlaysLaden();
        OverlayServerSicherstellen();
        OverlayServerZeigen();
    }

    /// <summary>Die Overlay-Designs aus der Ablage neu laden; ist keines da, wird eines aus der Vorlage angelegt.</summary>
    /// <param name="waehlen">Name des Overlays, das markiert sein soll.</param>
    private void OverlaysLaden(string? waehlen = null)
    {
        // Pending element edits are written before the list is cleared and reloaded, otherwise
        // they would be lost with the old objects.
        ElementJetztSpeichern();
        _overlays.Clear();
        var alle = _overlayAblage.Laden(_einstellungen);
        // An empty store is never shown as empty: one design from the template is saved and
        // listed.
        if (alle.Count == 0)
        {
            var erstes = Overlayvorlagen.Neu();
            _overlayAblage.Speichern(erstes);
            alle.Add(erstes);
        }

        foreach (var design in alle)
        {
            _overlays.Add(design);
        }
        // Einmalig die vorgeschlagenen Sozialkanäle übernehmen und in alle Designs nachziehen
        if (!_einstellungen.SozialkanaeleUmgezogen)
        {
            _einstellungen.Sozialkanaele.AddRange(Sozialkanaele.Vorschlaege(_einstellungen));
            _einstellungen.SozialkanaeleUmgezogen = true;
            EinstellungenSpeicher.Speichern(_einstellungen);
            foreach (var overlay in alle)
            {
                if (Sozialkanaele.Nachziehen(overlay, _einstellungen))
                {
                    _overlayAblage.Speichern(overlay);
                }
            }
        }

        // Falls back to the first design when the requested name is absent or null.
        OverlayListe.SelectedItem = _overlays.FirstOrDefault(d => d.Name == waehlen) ?? _overlays.FirstOrDefault();
    }

    /// <summary>Eintrag der Schriftart-Auswahl für die Schrift, die der Stil mitbringt.</summary>
    private static string NachStil => Sprache.T("(nach Stil — Comic, Grunge usw. bringen ihre mit)");

    /// <summary>Die Schriftarten der Overlay-Beschriftung — zuerst der Stil-Eintrag, dann die bewährten,
    /// soweit installiert, dann alle anderen vom Rechner.</summary>
    private void SchriftartenFuellen()
    {
        var bewaehrt = new[] { "Segoe UI", "Arial", "Bahnschrift", "Consolas", "Franklin Gothic Medium", "Impact", "Tahoma", "Trebuchet MS", "Verdana" };
        var installiert = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        OverlaySchriftart.Items.Clear();
        OverlaySchriftart.Items.Add(NachStil);
        // Preferred fonts appear only if installed, in the fixed order given; the second loop
        // skips them so no name is listed twice.
        foreach (var name in bewaehrt.Where(b => installiert.Contains(b, StringComparer.OrdinalIgnoreCase)))
        {
            OverlaySchriftart.Items.Add(name);
        }
        foreach (var name in installiert.Where(n => !bewaehrt.Contains(n, StringComparer.OrdinalIgnoreCase)))
        {
            OverlaySchriftart.Items.Add(name);
        }
    }

    /// <summary>Die Spiele in der Spiel-Auswahl des Overlays. Der eingetragene Text bleibt stehen.</summary>
    private void SpieleImOverlayZeigen(IReadOnlyList<Spiel> spiele)
    {
        if (OverlaySpiel is null)
        {
            return;
        }
        // Clearing Items can clear the editable text, so it is kept and put back afterwards.
        var gewaehlt = OverlaySpiel.Text;
        OverlaySpiel.Items.Clear();
        OverlaySpiel.Items.Add(AlleSpiele);
        foreach (var spiel in spiele)
        {
            OverlaySpiel.Items.Add(spiel.Name);
        }
        OverlaySpiel.Text = gewaehlt;
    }

    private static string AlleSpiele => Sprache.T("Alle Spiele");

    /// <summary>Das gewählte Spiel des Overlays — leer steht für «Alle Spiele».</summary>
    private string GewaehltesSpiel
    {
        get
        {
            // The «Alle Spiele» entry is stored as an empty game; the comparison ignores case.
            var text = (OverlaySpiel.Text ?? string.Empty).Trim();
            return string.Equals(text, AlleSpiele, StringComparison.OrdinalIgnoreCase) ? string.Empty : text;
        }
    }

    private Overlaydesign? OverlayGewaehlt => OverlayListe.SelectedItem as Overlaydesign;

    private void OverlayListe_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ElementJetztSpeichern();
        // Das gerade verlassene Design gleich mitnehmen — die Werte laufen ohnehin entprellt nach,
        // beim Wechsel zaehlt aber eine Datei, die wirklich auf Platte liegt.
        if (_designSpeicherTakt.IsEnabled && e.RemovedItems.Count > 0
            && e.RemovedItems[0] is Overlaydesign verlassen)
        {
            _designSpeicherTakt.Stop();
            // Saves only when the pending file name belongs to the design being left; a pending
            // save for another design is dropped with the stopped timer.
            if (string.Equals(Overlaydesign.Dateikennung(verlassen.Name), _designDateiname, StringComparison.Ordinal))
            {
                try
                {
                    _overlayAblage.Speichern(verlassen);
                }
                catch (Exception fehler)
                {
                    Melden(Sprache.T("Overlay liess sich nicht sichern: {0}", fehler.Message));
                }
            }
        }
        var ausgewaehlt = OverlayGewaehlt;
        if (ausgewaehlt is null)
        {
            return;
        }
        FelderAusOverlay(ausgewaehlt);
        DesignGewaehlt(ausgewaehlt);
        BuehneZeigen();
        SammlungVorschlagen(ausgewaehlt);
    }

    /// <summary>Das Kontextmenü des Knopfs unter ihm öffnen.</summary>
    private void DesignMehr_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button knopf || knopf.ContextMenu is not { } menue)
        {
            return;
        }
        DesignImportprotokollNachziehen();
        menue.PlacementTarget = knopf;
        menue.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menue.IsOpen = true;
    }

    private void FelderAusOverlay(Overlaydesign design)
    {
        // While this flag is set, change handlers on the fields can tell that the values come from
        // the design and not from the user; the finally clears it even if filling throws part way.
        _overlayWirdGesetzt = true;
        try
        {
            OverlayName.Text = design.Name;
            OverlaySpiel.Text = design.Spiel.Trim().Length > 0 ? design.Spiel : AlleSpiele;
            OverlaySammlung.Text = design.Szenensammlung;
            LayoutsZeigen(design);
            OverlayAkzent.Text = design.Akzent;
            OverlayHintergrund.Text = design.Grundfarbe;
            OverlaySchrift.Text = design.Schrift;
            OverlaySchriftart.Text = design.Schriftart.Trim().Length > 0 ? design.Schriftart : NachStil;
            OverlayGroesse.Text = design.Schriftgroesse.ToString();
            OverlayLeistePos.SelectedIndex = design.TitelleistePosition == "oben" ? 1 : 0;
            // The format, line and seconds lists are filled only once per window, so later calls
            // merely set the selection.
            if (OverlayWerbungFormat.Items.Count == 0)
            {
                foreach (var (wert, beschriftung) in Werbeformate.Gelaeufige)
                {
                    OverlayWerbungFormat.Items.Add(Werbeformate.Anzeige(wert));
                }
            }
            var werbung = Bildformat.Lesen(design.WerbungFormat) ?? Werbeformate.Vorgabe;
            OverlayWerbungFormat.Text = Werbeformate.Anzeige(werbung);
            WerbungFelderFuellen(design);
            if (OverlayChatFormat.Items.Count == 0)
            {
                foreach (var (wert, beschriftung) in Chatformate.Gelaeufige)
                {
                    OverlayChatFormat.Items.Add(Chatformate.Anzeige(wert));
                }
                foreach (var zeilen in Chatformate.Zeilen)
                {
                    OverlayChatZeilen.Items.Add(Sprache.T("{0} Zeilen", zeilen));
                }
                foreach (var (sekunden, key) in Chatformate.Ausblenden)
                {
                    OverlayChatSekunden.Items.Add(Sprache.T(key));
                }
                OverlayChatStil.ItemsSource = Chatstile.Optionen;
                OverlayChatStil.ItemTemplate = Feldvorlagen.Text("Anzeige");
                OverlayChatStil.SelectedValuePath = "Wert";
            }
            OverlayChatStil.SelectedValue = Chatstile.Normieren(design.ChatStil);
            var chat = Bildformat.Lesen(design.ChatFormat) ?? Chatformate.Vorgabe;
            OverlayChatFormat.Text = Chatformate.Anzeige(chat);
            // Picks the entry of Chatformate.Zeilen nearest to the stored count, so a value saved
            // outside the list still selects a neighbour; e.g. with choices 4, 8, 12 a stored 10
            // lands on 8 (ties go to the first in list order). Max guards the -1 of an empty list.
            OverlayChatZeilen.SelectedIndex = Math.Max(0, Chatformate.Zeilen.ToList().IndexOf(Chatformate.Zeilen.OrderBy(z => Math.Abs(z - design.ChatZeilen)).First()));
            // Seconds are matched exactly; a stored value that is not among Chatformate.Ausblenden
            // falls back to the first entry rather than the nearest one.
            OverlayChatSekunden.SelectedIndex = Math.Max(0, Chatformate.Ausblenden.ToList().FindIndex(a => a.Sekunden == design.ChatSekunden));
            ChatQuelleTwitch.IsChecked = design.ChatTwitch;
            ChatQuelleYouTube.IsChecked = design.ChatYouTube;
            ChatZeichen.IsChecked = design.ChatZeichen;
            ChatSuperChat.IsChecked = design.ChatSuperChat;
            SozialZeigen(design);
            FremdZeigen(design);
            SozialEckeZeigen(design);
            LogoZeigen(design.LogoDatei);
            OverlayStartText.Text = design.StartText;
            OverlayPausenText.Text = design.PausenText;
            OverlayEndText.Text = design.EndText;
            OverlayDeckkraft.Value = Math.Round(design.Deckkraft * 100);
            OverlayFarbenZeigen();
            HintergrundAusDesign(design);
            EbenenZeigen(design);
        }
        finally
        {
            _overlayWirdGesetzt = false;
        }
    }

    private Overlaydesign OverlayAusFeldern(Overlaydesign ziel)
    {
        ziel.Name = OverlayName.Text.Trim().Length > 0 ? OverlayName.Text.Trim() : ziel.Name;
        ziel.Spiel = GewaehltesSpiel;
        ziel.Szenensammlung = OverlaySammlung.Text.Trim();
        ziel.Akzent = OverlayAkzent.Text.Trim();
        ziel.Grundfarbe = OverlayHintergrund.Text.Trim();
        ziel.Schrift = OverlaySchrift.Text.Trim();
        var schriftart = OverlaySchriftart.Text.Trim();
        ziel.Schriftart = schriftart == NachStil ? string.Empty : schriftart;
        // Size is held within 14 to 72; text that is not a whole number gives 28, so "abc" yields
        // 28 and "100" yields 72.
        ziel.Schriftgroesse = int.TryParse(OverlayGroesse.Text.Trim(), out var groesse) ? Math.Clamp(groesse, 14, 72) : 28;
        var leistePos = OverlayLeistePos.SelectedIndex == 1 ? "oben" : "unten";
        // Wechselt die Titelleiste die Kante, gilt ihre eigene Lage nicht mehr
        if (!string.Equals(ziel.TitelleistePosition, leistePos, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var element in ziel.Elemente.Where(e => e.Typ == "titelleiste"))
            {
                element.Lage = null;
            }
        }
        ziel.TitelleistePosition = leistePos;
        ziel.WerbungFormat = Werbeformate.Normieren(OverlayWerbungFormat.Text);
        WerbungInDesign(ziel);
        ziel.ChatFormat = Chatformate.Normieren(OverlayChatFormat.Text);
        ziel.ChatStil = Chatstile.Normieren(OverlayChatStil.SelectedValue as string);
        // An index outside the list, including -1 for no selection, gives the fallbacks 8 lines
        // and 60 seconds.
        ziel.ChatZeilen = OverlayChatZeilen.SelectedIndex >= 0 && OverlayChatZeilen.SelectedIndex < Chatformate.Zeilen.Count
            ? Chatformate.Zeilen[OverlayChatZeilen.SelectedIndex] : 8;
        ziel.ChatSekunden = OverlayChatSekunden.SelectedIndex >= 0 && OverlayChatSekunden.SelectedIndex < Chatformate.Ausblenden.Count
            ? Chatformate.Ausblenden[OverlayChatSekunden.SelectedIndex].Sekunden : 60;
        ziel.ChatTwitch = ChatQuelleTwitch.IsChecked == true;
        ziel.ChatYouTube = ChatQuelleYouTube.IsChecked == true;
        ziel.ChatZeichen = ChatZeichen.IsChecked == true;
        ziel.ChatSuperChat = ChatSuperChat.IsChecked == true;
        Sozialkanaele.Nachziehen(ziel, _einstellungen);
        ziel.Fremdoverlays = _fremd
            .Where(f => Fremdoverlay.AdresseTaugt(f.Adresse) || Fremdelemente.Element(ziel, f) is not null)
            .Select(f => f.Kopie()).ToList();
        // An empty logo field clears the logo; otherwise the stored path is taken from _logoPfad,
        // not from the visible text.
        ziel.LogoDatei = OverlayLogo.Text.Trim().Length == 0 ? string.Empty : _logoPfad;
        ziel.StartText = OverlayStartText.Text.Trim();
        ziel.PausenText = OverlayPausenText.Text.Trim();
        ziel.EndText = OverlayEndText.Text.Trim();
        // Runs after the fields above so the card values mirrored into the elements are the
        // current ones.
        ziel.KartenInElementeSpiegeln();
        ziel.Deckkraft = OverlayDeckkraft.Value / 100d;
        HintergrundInDesign(ziel);
        return ziel;
    }

    private void OverlayFarbe_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        OverlayFarbenZeigen();
    }

    private void OverlayFarbenZeigen()
    {
        FarbfeldZeigen(OverlayAkzentFeld, OverlayAkzent.Text);
        FarbfeldZeigen(OverlaySchriftFeld, OverlaySchrift.Text);
        FarbfeldZeigen(OverlayHintergrundFeld, OverlayHintergrund.Text);
    }

    private static void FarbfeldZeigen(Border feld, string wert)
    {
        try
        {
            // Any text the converter rejects, such as an empty or unknown colour, shows a
            // transparent field instead of throwing.
            feld.Background = (System.Windows.Media.Brush?)new BrushConverter().ConvertFromString(wert.Trim());
        }
        catch
        {
            feld.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    private void OverlayFarbfeld_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border feld || feld.Tag is not string name || FindName(name) is not TextBox ziel)
        {
            return;
        }
        var gewaehlt = Farbwaehler.Waehlen(this, ziel.Text.Trim());
        if (gewaehlt is not null)
        {
            ziel.Text = gewaehlt;
        }
        // Marked handled even when the picker is cancelled, so the click does not travel further.
        e.Handled = true;
    }

    private void OverlayNeuMenue_Click(object sender, RoutedEventArgs e)
    {
        // Die Beispiele nur beim ersten Öffnen anhängen
        if (DesignNeuMenue.Items.Count <= 2)
        {
            foreach (var (layout, name) in Beispieldesigns.Alle)
            {
                var art = Layoutvorlagen.Alle.FirstOrDefault(v => v.Kennung == layout)?.Wofuer ?? string.Empty;
                var eintrag = new MenuItem
                {
                    Header = name,
                    Tag = layout,
                    ToolTip = Sprache.T("{0} Alle Elemente, sinnvoll auf die Szenen verteilt — zum Anschauen und Abwandeln.",
                        Sprache.T(art)),
                };
                eintrag.Click += OverlayNeuBeispiel_Click;
                DesignNeuMenue.Items.Add(eintrag);
            }
        }
        DesignNeuMenue.PlacementTarget = DesignNeuKnopf;
        DesignNeuMenue.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        DesignNeuMenue.IsOpen = true;
    }

    /// <summary>Das Beispieldesign des gewählten Layouts bauen, sichern und auswählen.</summary>
    private void OverlayNeuBeispiel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem eintrag || eintrag.Tag is not string layout)
        {
            return;
        }
        var design = BeispieldesignBauen(layout);
        _overlayAblage.Speichern(design);
        OverlaysLaden(design.Name);
        DesignSchrittZeigen(7);
        Melden(Sprache.T("«{0}» angelegt — alle Elemente, auf die Szenen verteilt. Oben «Elemente in» wechselt die Szene; «Erstellen» baut es in OBS.", design.Name));
    }

    /// <summary>Beispiel-Overlaydesign eines Layouts bauen — als eigene Fassung, mit freiem Namen und
    /// den Sozialeinträgen der Seite.</summary>
    private Overlaydesign BeispieldesignBauen(string layout)
    {
        var design = Beispieldesigns.Bauen(layout, Path.Combine(AppContext.BaseDirectory, "marke", "beispiele"));
        design.Fassung = Eigene;
        var name = design.Name;
        var zaehler = 2;
        // Appends a counter until the name is free among loaded designs, ignoring case; e.g. with
        // "Neon" and "Neon 2" present, the new one is "Neon 3".
        while (_overlays.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{design.Name} {zaehler}";
            zaehler++;
        }
        design.Name = name;
        // Social entries with a blank name are left out; the rest are copied so the design does
        // not share them with the page.
        design.Sozial = _sozial.Where(s => s.Name.Trim().Length > 0).Select(s => s.Kopie()).ToList();
        Sozialkanaele.Nachziehen(design, _einstellungen);
        return design;
    }
}
