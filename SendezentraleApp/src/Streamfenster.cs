namespace Sendezentrale.App;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using static Planformular;

/// <summary>
/// Der Termin-Dialog: wann, was, wie und wohin ein Stream geht — mit den Teilen für mehrere
/// Spiele (<see cref="Mehrspielteil"/>) und für Partner (<see cref="Mitdabeiteil"/>). Bearbeitet
/// wird eine Kopie; <c>null</c> heisst abgebrochen.
/// </summary>
public static class Streamfenster
{
    /// <param name="vorlage">Der Termin, der bearbeitet wird — null legt einen neuen an.</param>
    /// <param name="thumbnail">Erzeugt ein Vorschaubild mit KI; null, wenn das nicht geht.</param>
    /// <param name="werbeSpiele">Die Spiele, bei denen das Werbefenster von selbst an ist (kommagetrennt).</param>
    /// <param name="termine">Die Termine, die es gibt — ihre Spiele werden vorgeschlagen.</param>
    /// <param name="playlists">Die Playlists des Kanals, den der Termin jetzt nutzt.</param>
    /// <param name="werbebildDatei">Der Werbevorrat: ein Bild oder ein Ordner mit Bildern.</param>
    /// <param name="playlistsLaden">Holt die Playlists eines anderen Kanals, wenn der Kanal wechselt.</param>
    public static Streamtermin? Bearbeiten(Window besitzer, Streamtermin? vorlage, IReadOnlyList<Stil> stile,
        Func<Streamtermin, Task<string>>? thumbnail, Auftritt auftritt, string werbeSpiele,
        IEnumerable<Streamtermin> termine, IReadOnlyList<string> playlists, string werbebildDatei,
        IReadOnlyList<Overlaydesign> designs, Einstellungen einstellungen,
        Func<string, Task<IReadOnlyList<string>>> playlistsLaden)
    {
        bool neu = vorlage is null;
        var t = vorlage?.Kopie() ?? new Streamtermin { Beginn = Vorschlag(), Stil = stile.FirstOrDefault()?.Name ?? "Normal" };
        var f = new Planformular(besitzer, neu ? Sprache.T("Neuer Stream") : Sprache.T("Stream «{0}»", t.Titel), 640);

        var spiele = Spiele.Spielevorrat.Namen.Concat(termine.Select(x => x.Spiel))
            .Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();

        var titel = Feld(t.Titel);
        var tag = new Datumswahl(t.Beginn);
        var zeit = Zeitwahl.Neu(ZeitText(t.Beginn), 92);
        var dauer = Feld(t.DauerMinuten.ToString(), 70);
        var spiel = Frei(spiele, t.Spiel, 320);
        var strecke = Frei(Strecken(t.Spiel), t.Strecke, 320);
        var design = Auswahl([(string.Empty, "nach dem Spiel"), .. MitBisher(designs.Select(d => d.Name), t.Design)], t.Design, 320);
        var stil = Auswahl(MitBisher(stile.Select(s => s.Name), t.Stil), t.Stil, 220);
        var beschreibung = Mehrzeilig(t.Beschreibung, 80);
        var link = Feld(t.Link);
        var konten = einstellungen.YouTubeKonten;
        var kanal = konten.Count > 1
            ? Auswahl([(string.Empty, "Vorgabe-Kanal"), .. konten.Select(k => (k.Kennung, k.Anzeige))], t.YouTubeKonto, 320)
            : null;
        var playlist = Frei(playlists, t.Playlist, 320);
        var nurAufnahme = Haken(Sprache.T("nur Aufnahme, kein Stream"), t.NurAufnahme);
        var werbung = Haken(Sprache.T("Werbefenster im Thumbnail"), t.Werbung);
        var auchYouTube = Haken(Sprache.T("auch live auf YouTube"), t.AuchYouTube,
            Sprache.T("Twitch + YouTube: START schickt das Bild über den zweiten OBS-Ausgang auch zu YouTube; die YouTube-Sendung geht von selbst live und mit ENDE wieder aus."));
        var zusaetzlich = Haken(Sprache.T("Aufnahme zusätzlich hochladen"), t.AufnahmeZusaetzlich,
            Sprache.T("Aus: Die Live-Aufzeichnung bei YouTube ist das Video. An: Die Aufnahme geht nach ENDE zusätzlich als eigenes Video hoch."));
        void YouTubeSichtbar() =>
            zusaetzlich.Visibility = auchYouTube.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        auchYouTube.Click += (_, _) => YouTubeSichtbar();
        YouTubeSichtbar();

        // The sub-sections read title, game and start from the appointment itself, so the fields
        // keep it up to date while the dialog is open.
        titel.TextChanged += (_, _) => t.Titel = titel.Text.Trim();
        tag.Geaendert += (_, _) => BeginnNachziehen();
        zeit.LostFocus += (_, _) => BeginnNachziehen();
        void BeginnNachziehen()
        {
            if (Datum(tag.Text, out var d) && Zeit(zeit.Text, out var u)) t.Beginn = d.Date + u;
        }
        // For a new stream the advert window follows the game until the box is set by hand.
        bool werbungVonHand = !neu;
        werbung.Click += (_, _) => werbungVonHand = true;
        spiel.LostFocus += (_, _) =>
        {
            var name = (spiel.Text ?? string.Empty).Trim();
            t.Spiel = name;
            strecke.ItemsSource = Strecken(name);
            if (!werbungVonHand) werbung.IsChecked = Streamtermin.WerbungPasst(name, werbeSpiele);
        };
        if (kanal is not null)
        {
            // Another channel has other playlists; the typed playlist stays.
            kanal.SelectionChanged += async (_, _) =>
            {
                var text = playlist.Text;
                playlist.ItemsSource = await playlistsLaden(Wert(kanal));
                playlist.Text = text;
            };
        }

        // Extra advert pictures come from the advert stock; each can be ticked for this stream.
        var vorrat = Werbevorrat.Lesen(werbebildDatei);
        var gewaehlteWerbebilder = t.WerbebilderListe;
        var werbebilder = vorrat.Select(s => (s.Bild, Box: Haken(s.Name,
            gewaehlteWerbebilder.Contains(s.Bild, StringComparer.OrdinalIgnoreCase), s.Bild))).ToList();

        var bild = Feld(t.Bild, 320);
        var suchen = new Button { Content = "…", Padding = new Thickness(10, 2, 10, 2), ToolTip = Sprache.T("Bild wählen") };
        suchen.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Sprache.T("Thumbnail wählen"),
                Filter = $"{Sprache.T("Bilder (*.png;*.jpg;*.webp)")}|*.png;*.jpg;*.jpeg;*.webp|{Sprache.T("Alle Dateien")}|*.*",
                InitialDirectory = Dateiordner.Start("planbild", Dateiordner.OrdnerVon(bild.Text)),
            };
            if (dlg.ShowDialog(f.Fenster) != true) return;
            bild.Text = dlg.FileName;
            Dateiordner.Merken("planbild", dlg.FileName);
        };
        var bildReihe = f.Reihe(bild, suchen);
        if (thumbnail is not null)
        {
            var erzeugen = new Button { Content = Sprache.T("✦ Mit KI erzeugen"), Padding = new Thickness(10, 2, 10, 2),
                ToolTip = Sprache.T("Ein Thumbnail aus Titel, Spiel und Stil — gefällt es nicht: noch einmal") };
            erzeugen.Click += async (_, _) =>
            {
                // The picture is made from what stands in the form right now.
                if (Schreiben() is { } fehler) { f.Hinweis.Text = fehler; return; }
                erzeugen.IsEnabled = false;
                f.Hinweis.Text = Sprache.T("Das Thumbnail entsteht …");
                try
                {
                    bild.Text = await thumbnail(t);
                    f.Hinweis.Text = string.Empty;
                }
                catch (Exception ex) { f.Hinweis.Text = Sprache.T("Thumbnail: {0}", ex.Message); }
                finally { erzeugen.IsEnabled = true; }
            };
            bildReihe.Children.Add(erzeugen);
            erzeugen.Margin = new Thickness(8, 0, 0, 0);
        }

        f.Zeile(Sprache.T("Titel"), titel);
        f.Zeile(Sprache.T("Wann"), f.Reihe(tag, zeit, f.Leisetext(Sprache.T("Uhr")), dauer, f.Leisetext(Sprache.T("Minuten"))));
        f.Zeile(Sprache.T("Spiel"), spiel);
        f.Zeile(Sprache.T("Strecke"), strecke, Sprache.T("Nur bei Rennspielen — die Strecke steht im Titelbild und in der Streckeninfo"));
        f.Zeile(Sprache.T("Design"), design, Sprache.T("«nach dem Spiel» nimmt das Design, dessen Spiel passt"));
        f.Zeile(Sprache.T("Stil"), stil);
        f.Zeile(Sprache.T("Beschreibung"), beschreibung);
        f.Zeile(Sprache.T("Link"), link, Sprache.T("Ein Link zum Termin — leer nimmt den Kanal"));
        f.Zeile(Sprache.T("Thumbnail"), bildReihe);
        f.Zeile(string.Empty, f.Reihe(nurAufnahme, werbung));
        if (werbebilder.Count > 0)
        {
            var reihe = new WrapPanel { MaxWidth = 480 };
            foreach (var (_, box) in werbebilder)
            {
                box.Margin = new Thickness(0, 0, 12, 2);
                reihe.Children.Add(box);
            }
            f.Zeile(Sprache.T("Werbebilder"), reihe, Sprache.T("Welche Bilder aus dem Werbevorrat zu diesem Termin gehören"));
        }
        f.Abschnitt("YouTube");
        if (kanal is not null) f.Zeile(Sprache.T("Kanal"), kanal);
        f.Zeile(Sprache.T("Playlist"), playlist, Sprache.T("YouTube-Playlist für die Aufzeichnung — leer = keine"));
        f.Zeile(string.Empty, f.Reihe(auchYouTube, zusaetzlich));
        f.Abschnitt("Mehrere Spiele");
        f.Breit(Mehrspielteil.Bauen(t, designs, spiele, f.Leise, dauer));
        f.Abschnitt("Mit dabei");
        f.Breit(Mitdabeiteil.Bauen(t, einstellungen, auftritt, f.Leise));

        // Reads the form into the copy; returns what is wrong, or null.
        string? Schreiben()
        {
            if (titel.Text.Trim().Length == 0) return Sprache.T("Ein Titel fehlt.");
            if (!Datum(tag.Text, out var d)) return Sprache.T("Das Datum ist nicht lesbar — z. B. 05.10.2026.");
            if (!Zeit(zeit.Text, out var u)) return Sprache.T("Die Uhrzeit ist nicht lesbar — z. B. 20:00.");
            if (!Zahl(dauer.Text, out var minuten, 15, 1440)) return Sprache.T("Die Dauer muss zwischen 15 und 1440 Minuten liegen.");
            var pfad = bild.Text.Trim();
            if (pfad.Length > 0 && !File.Exists(pfad)) return Sprache.T("Das Bild gibt es nicht: {0}", pfad);

            t.Titel = titel.Text.Trim();
            t.Beginn = d.Date + u;
            t.DauerMinuten = minuten;
            t.Spiel = (spiel.Text ?? string.Empty).Trim();
            t.Strecke = (strecke.Text ?? string.Empty).Trim();
            t.Design = Wert(design);
            t.Stil = Wert(stil);
            t.Beschreibung = beschreibung.Text.Trim();
            t.Link = link.Text.Trim();
            // With only one channel the stored choice stays as it was.
            if (kanal is not null) t.YouTubeKonto = Wert(kanal);
            t.Playlist = (playlist.Text ?? string.Empty).Trim();
            t.NurAufnahme = nurAufnahme.IsChecked == true;
            t.Werbung = werbung.IsChecked == true;
            t.AuchYouTube = auchYouTube.IsChecked == true;
            t.AufnahmeZusaetzlich = zusaetzlich.IsChecked == true;
            t.Bild = pfad;
            // Pictures outside the current stock are kept; only the stock's own are ticked here.
            if (werbebilder.Count > 0)
                t.WerbebilderSetzen(gewaehlteWerbebilder.Where(p => !werbebilder.Any(w => string.Equals(w.Bild, p, StringComparison.OrdinalIgnoreCase)))
                    .Concat(werbebilder.Where(w => w.Box.IsChecked == true).Select(w => w.Bild)));
            return null;
        }

        return f.Zeigen(Schreiben, neu ? "Anlegen" : "Übernehmen", titel) ? t : null;
    }

    /// <summary>
    /// Die Namen zur Auswahl; ein Wert des Termins, den es nicht (mehr) gibt, steht mit dabei,
    /// damit Öffnen und Übernehmen ihn nicht stillschweigend ändern.
    /// </summary>
    private static IEnumerable<(string Wert, string Anzeige)> MitBisher(IEnumerable<string> namen, string bisher)
    {
        var liste = namen.Select(n => (n, n)).ToList();
        if (bisher.Length > 0 && !liste.Any(n => n.Item1 == bisher)) liste.Add((bisher, bisher));
        return liste;
    }

    /// <summary>Die bekannten Strecken des Spiels.</summary>
    private static List<string> Strecken(string spiel) =>
        Rennstrecken.Standard.FuerSpiel(spiel).Select(s => s.Name).ToList();

    /// <summary>Der Vorschlag für einen neuen Termin: heute um 20 Uhr, ist das vorbei, morgen.</summary>
    private static DateTime Vorschlag()
    {
        var abend = DateTime.Today.AddHours(20);
        return abend > DateTime.Now ? abend : abend.AddDays(1);
    }
}
