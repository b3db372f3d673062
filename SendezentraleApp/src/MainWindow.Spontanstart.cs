using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Lizenzierung;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Storage;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using OverlayDesign = Sendezentrale.Overlay.Overlaydesign;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    // ---------- Spontan-Knöpfe ----------------------------------------------

    /// <summary>Eine Reserve-Sendung spontan neu anlegen — aus dem gewählten Stream.</summary>
    private async Task SpontanNeuAsync(Streamtermin? aus)
    {
        // AusTermin builds a button from the chosen row and takes its Vorlage. The dialog
        // therefore edits that template rather than the row in the list. The start time is set to
        // now because the button is meant for an unplanned broadcast.
        Streamtermin? vorlage = aus is null ? null : Spontanstart.AusTermin(aus, aus.Titel).Vorlage;
        if (vorlage is not null)
        {
            vorlage.Beginn = DateTime.Now;
        }
        var ergebnis = Streamfenster.Bearbeiten(this, vorlage, AlleStile, ThumbnailErzeuger,
            Auftritt.Aus(_einstellungen), _einstellungen.WerbebildSpiele, _datenbank.Streams(),
            await PlaylistsAsync(vorlage?.YouTubeKonto), _einstellungen.WerbebildDatei, Designs,
            _einstellungen, PlaylistsAsync);
        if (ergebnis is null)
        {
            return;
        }

        // The button label suggests the game when one is set, otherwise the title. Both are
        // trimmed, so whitespace alone counts as empty.
        string? vorschlag = ergebnis.Spiel.Trim().Length > 0 ? ergebnis.Spiel.Trim() : ergebnis.Titel.Trim();
        string? name = Namensfenster.Fragen(this, Sprache.T("Spontan-Knopf"),
            Sprache.T("Was soll auf dem Knopf stehen?"), vorschlag);
        // Cancelling the name dialog, or leaving the name blank, discards the edited stream. No
        // button is created in that case.
        if (name is null || name.Trim().Length == 0)
        {
            return;
        }

        Spontanknopf knopf = Spontanstart.AusTermin(ergebnis, name);
        Planung.Spontanknoepfe.Add(knopf);
        SpontanSpeichern();
        Melden(Sprache.T("Spontan-Knopf «{0}» liegt in «02 Plan» bereit.", knopf.Name)
            + (ergebnis.HatBild ? string.Empty : " " + Sprache.T("Ohne festes Bild — «Bearbeiten …» → «Bild wählen …».")));
    }

    /// <summary>Einen Spontan-Knopf neu gestalten und den Knopf danach neu anlegen.</summary>
    private async Task SpontanBearbeitenAsync(Spontanknopf knopf)
    {
        Streamtermin vorlage = Spontanstart.AusTermin(knopf.Vorlage, knopf.Name).Vorlage;
        vorlage.Beginn = DateTime.Now;
        var ergebnis = Streamfenster.Bearbeiten(this, vorlage, AlleStile, ThumbnailErzeuger,
            Auftritt.Aus(_einstellungen), _einstellungen.WerbebildSpiele, _datenbank.Streams(),
            await PlaylistsAsync(vorlage.YouTubeKonto), _einstellungen.WerbebildDatei, Designs,
            _einstellungen, PlaylistsAsync);
        if (ergebnis is null)
        {
            return;
        }
        // The template is rebuilt from the dialog result under the same name. The button object
        // stays in the list, so its position and remote number do not change.
        knopf.Vorlage = Spontanstart.AusTermin(ergebnis, knopf.Name).Vorlage;
        SpontanSpeichern();
        Melden(Sprache.T("Spontan-Knopf «{0}» geändert.", knopf.Name));
    }

    /// <summary>Aus der gewählten Planungszeile einen Spontan-Knopf machen.</summary>
    private async void SpontanAusTermin_Click(object sender, RoutedEventArgs e)
    {
        Streamtermin? aus = GewaehlterStream;
        if (aus is null)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        await SpontanNeuAsync(aus);
    }

    /// <summary>Einen Spontan-Knopf so starten wie den geplanten «JETZT LIVE» — oder den laufenden abbrechen.</summary>
    private async Task SpontanStartenAsync(Spontanknopf knopf)
    {
        // Order matters: a running start is checked first, so that a second press can cancel it.
        // Only after that are a running ending and an existing broadcast refused.
        if (_ablaufLaeuft)
        {
            // Derselbe Knopf nochmal drücken stoppt den laufenden Start
            if (_ablaufTermin?.Herkunft == "spontan" && !_sendungGestartet)
            {
                StartAbbrechen();
                return;
            }
            Melden("Der Start läuft schon.");
            return;
        }
        if (_endeLaeuft)
        {
            Melden("Gerade läuft das Ende — erst abwarten oder abbrechen.");
            return;
        }
        if (_sendung is not null)
        {
            Melden(Sprache.T("Es läuft schon eine Sendung («{0}») — erst ENDE.", _sendung.Titel));
            return;
        }
        if (!LizenzErlaubt("Auf Sendung gehen"))
        {
            return;
        }

        Streamtermin termin = Spontanstart.TerminAus(knopf, DateTime.Now);
        // The ad-hoc stream is stored before the sequence runs, so that the lists and the control
        // room see it while the countdown is running.
        _datenbank.StreamSpeichern(termin);
        StreamsLaden();
        RegieTermineLaden();
        SchrittZeigen(5);
        RegieMelden(Sprache.T("Spontan live: «{0}» — Start in 3 Sekunden, START bricht ab.", knopf.Name));
        await SendungAblaufAsync(termin, false, Spontanstart.Zaehler);
        // GestartetAm staying null means the sequence was cancelled or failed before going live.
        // The stream row stored just before exists only for this start, so it is deleted again and
        // both lists are reloaded.
        if (termin.GestartetAm is null)
        {
            // Nicht gestartet: der behelfsmäßig angelegte Stream hat nie gesendet — wegräumen
            _datenbank.StreamLoeschen(termin.Kennung);
            StreamsLaden();
            RegieTermineLaden();
            return;
        }

        PlanGeaendert();
    }

    /// <summary>Der Fernbefehl: ohne Angabe die Liste der Knöpfe, sonst einen Spontan-Knopf starten.</summary>
    private string SpontanFernbefehl(string wahl)
    {
        if (wahl.Trim().Length == 0)
        {
            return Spontanknoepfe.Count == 0
                ? "Keine Spontan-Knöpfe — in «02 Plan» anlegen"
                : string.Join(" · ", Spontanknoepfe.Select((k, i) => i + 1 + " = " + k.Name));
        }
        Spontanknopf? knopf = Spontanstart.Finden(Spontanknoepfe, wahl);
        if (knopf is null)
        {
            return "Kein Spontan-Knopf «" + wahl + "»";
        }
        if (_ablaufLaeuft)
        {
            // Pressing the same button again only cancels when the running start came from a
            // spontan button and the broadcast has not gone out yet. If StartAbbrechen returns
            // false, the reply stays "Start läuft".
            return _ablaufTermin?.Herkunft == "spontan" && !_sendungGestartet
                ? StartAbbrechen() ? "Start abgebrochen" : "Start läuft"
                : "Start läuft";
        }
        if (_sendung is not null)
        {
            return "Es läuft schon eine Sendung";
        }
        if (!_lizenz.Gueltig)
        {
            // The start is still handed on without a licence. SpontanStartenAsync then stops at
            // LizenzErlaubt, which tells the operator at the desk. The remote caller only gets the
            // short licence hint.
            _ = SpontanStartenAsync(knopf);
            return "Keine Lizenz — siehe Einstellungen";
        }
        // Fire and forget, because the remote reply must return at once. The result of the start
        // shows up in the control room, not in this string.
        _ = SpontanStartenAsync(knopf);
        return "Spontan live: " + knopf.Name;
    }

    private void SpracheAnzeigen()
    {
        Brush mitte = (Brush)FindResource("TextBrush");
        (Sprache.IstEnglisch ? SpracheEn : SpracheDe).Foreground = mitte;
        if (!Sprache.IstEnglisch)
        {
            return;
        }
        // Die Spaltentitel leben in XAML
        TerminSpalteAus.Header = "From";
        ErkZielText.Text = "Target";
        EbeneToenungText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value")
            { Source = EbeneToenung, StringFormat = Sprache.T("Tönung in die Farbe {0:0} %") });
    }

    private void Sprache_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string wert })
        {
            return;
        }
        wert = Sprache.Normieren(wert);
        if (wert == Sprache.Aktuell)
        {
            return;
        }
        // Switching the language restarts the program. It is therefore refused while streaming,
        // recording, or while a start or ending sequence is running.
        if (_streamAktiv || _aufnahmeSendung || _ablaufLaeuft || _endeLaeuft)
        {
            Melden(Sprache.T("Die Sprache lässt sich nach der Sendung umstellen — ein Neustart jetzt würde den Stream unterbrechen."));
            return;
        }
        try
        {
            Sprache.Speichern(wert, null);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Melden(Sprache.T("Die Sprache konnte nicht gespeichert werden: {0}", x.Message));
            return;
        }
        // NeuStarten makes the app start again after shutdown. _wirklichBeenden lets the window
        // close instead of being held open.
        App.NeuStarten = true;
        _wirklichBeenden = true;
        Application.Current.Shutdown();
    }

    private bool _warnungenLaufen;
    private DateTime _warnungenGeprueft = DateTime.MinValue;

    private async Task StartwarnungenPruefenAsync(bool erzwingen = false)
    {
        if (_warnungenLaufen)
        {
            return;
        }
        // Automatic checks are skipped within the Ruhe period after the last successful check. A
        // forced check (the button) ignores that period. _warnungenLaufen prevents two overlapping
        // checks.
        if (!erzwingen && DateTime.Now - _warnungenGeprueft < Ruhe)
        {
            return;
        }
        // Eine fremde Instanz muss nicht prüfen
        if (!_stand.DarfSpeichern)
        {
            return;
        }
        _warnungenLaufen = true;
        StartWarnungPruefen.IsEnabled = false;
        try
        {
            Dienststand twitch = await StandAsync("Twitch", _einstellungen.TwitchClientId,
                () => Twitch.Angemeldet, abbruch => Twitch.KontoPruefenAsync(abbruch));
            Dienststand youtube = await StandAsync("YouTube", _einstellungen.YouTubeClientId,
                () => _einstellungen.YouTubeKonten.Any(k => YouTubeDienst(k).Angemeldet),
                async abbruch =>
                {
                    // The account list is copied first, so that a change during the awaits does
                    // not break the enumeration.
                    foreach (YouTubekonto konto in _einstellungen.YouTubeKonten.ToList())
                    {
                        YouTubedienst dienst = YouTubeDienst(konto);
                        if (!dienst.Angemeldet)
                        {
                            continue;
                        }
                        try
                        {
                            await dienst.KontoPruefenAsync(abbruch);
                        }
                        catch (Exception x) when (x is not OperationCanceledException
                                                  && _einstellungen.YouTubeKonten.Count > 1)
                        {
                            // Mehrere Konten: die Meldung nennt das Konto beim Namen
                            throw new InvalidOperationException(
                                "«" + konto.Anzeige + "»: " + x.Message, x);
                        }
                    }
                    return string.Empty;
                });
            // The time is only recorded after both services have answered. A failed check is
            // retried on the next occasion instead of waiting for the quiet period.
            _warnungenGeprueft = DateTime.Now;
            StartwarnungenZeigen(Verbindungswarnungen.Fuer(twitch, youtube));
        }
        catch (Exception x)
        {
            Melden(Sprache.T("Verbindungen liessen sich nicht prüfen: {0}", x.Message));
        }
        finally
        {
            _warnungenLaufen = false;
            StartWarnungPruefen.IsEnabled = true;
        }
    }

    private static async Task<Dienststand> StandAsync(string name, string clientId,
        Func<bool> angemeldet, Func<CancellationToken, Task<string>> pruefen)
    {
        // Three states: no client ID means not set up, and no login means set up but signed out.
        // Only a signed-in service is contacted, and only up to Wartezeit.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return new Dienststand(name, false, false);
        }
        if (!angemeldet())
        {
            return new Dienststand(name, true, false);
        }
        try
        {
            using var abbruch = new CancellationTokenSource(Wartezeit);
            await pruefen(abbruch.Token);
            return new Dienststand(name, true, true);
        }
        catch (OperationCanceledException)
        {
            // A timeout still counts as set up and signed in, but carries a message.
            // Verbindungswarnungen decides from the message whether to warn.
            return new Dienststand(name, true, true,
                name + " hat nicht innerhalb von " + Wartezeit.TotalSeconds.ToString("0")
                    + " Sekunden geantwortet.");
        }
        catch (Exception x)
        {
            return new Dienststand(name, true, true, x.Message);
        }
    }

    private void StartwarnungenZeigen(IReadOnlyList<Startwarnung> warnungen)
    {
        StartWarnliste.Children.Clear();
        StartWarnkasten.Visibility = warnungen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (warnungen.Count == 0)
        {
            return;
        }

        Brush rot = (Brush)FindResource("WarnBrush");
        Brush mitte = (Brush)FindResource("MutedBrush");
        foreach (Startwarnung warnung in warnungen)
        {
            StartWarnliste.Children.Add(new TextBlock
            {
                Text = "⚠  " + warnung.Text,
                Foreground = rot,
                FontFamily = (FontFamily)FindResource("UiFont"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, StartWarnliste.Children.Count > 0 ? 10 : 0, 0, 0),
            });
            StartWarnliste.Children.Add(new TextBlock
            {
                Text = warnung.Rat,
                Foreground = mitte,
                FontFamily = (FontFamily)FindResource("UiFont"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 2, 0, 0),
            });
        }
    }

    private void StartWarnungZuKanaelen_Click(object sender, RoutedEventArgs e)
    {
        SchrittZeigen(0);
        GebietWaehlen(Sachgebiet.Kanaele);
    }

    private async void StartWarnungPruefen_Click(object sender, RoutedEventArgs e)
    {
        // Per Knopf immer neu fragen — die automatische Ruhezeit gilt hier nicht
        await StartwarnungenPruefenAsync(erzwingen: true);
    }

    private void StreckenDatei_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string datei = Ablage.Datei("rennstrecken.json");
            if (!File.Exists(datei))
            {
                // The template file is written without a BOM, and only if it does not exist yet,
                // so entries the operator made are never overwritten.
                File.WriteAllText(datei, Rennstrecken.Vorlage(), new UTF8Encoding(false));
            }
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true });
            Melden(Sprache.T("Eigene Strecken: {0} — Änderungen gelten nach dem nächsten Programmstart.", datei));
        }
        catch (Exception x)
        {
            Fehler("Streckendatei", x);
        }
    }

    /// <summary>Alle Bildsprachen: die eigenen, mit den mitgelieferten ergänzt.</summary>
    private List<Bildsprache> AlleBildsprachen
    {
        get
        {
            // Reading this property also writes the merged list back into the settings. Every
            // access therefore adds the built-in image styles that are missing, but it does not
            // save them.
            _einstellungen.Bildsprachen = Bildsprachen.Ergaenzen(_einstellungen.Bildsprachen);
            return _einstellungen.Bildsprachen;
        }
    }

    private void StilBildsprachen_Click(object sender, RoutedEventArgs e)
    {
        List<Bildsprache>? geaendert = Bildsprachenfenster.Bearbeiten(this, AlleBildsprachen);
        if (geaendert is null)
        {
            return;
        }
        _einstellungen.Bildsprachen = geaendert;
        StileSpeichern();
        StileZeigen(StilListe?.SelectedIndex);
        Melden(Sprache.T("{0} Bildsprachen — sie gelten für alle Stile, die sie nennen.", geaendert.Count));
    }

    private Stil? StilGewaehlt
    {
        get
        {
            int? auswahl = StilListe?.SelectedIndex;
            // Guards against a selection of -1 and against an index that is stale after the list
            // got shorter.
            return auswahl is >= 0 and var i && i < AlleStile.Count ? AlleStile[i] : null;
        }
    }

    /// <summary>Die Stile aller Designs an einer Stelle sammeln — die Liste gilt danach für alle Designs.</summary>
    private void StileUmziehen()
    {
        (List<Stil> zusammen, IReadOnlyList<string> abgleich) =
            Stilumzug.Sammeln(Designs, _einstellungen.Streamstile);
        _einstellungen.Stile = zusammen;
        foreach (string zeile in abgleich)
        {
            RegieMelden(Sprache.T("Stile: {0}", zeile));
        }
        StileSpeichern();
        Melden(Sprache.T("{0} Stile stehen jetzt an einer Stelle: die Seite «Stile». Sie gelten für alle Designs.",
            zusammen.Count));
    }

    private void StileSpeichern()
    {
        // A second instance of the program must not overwrite the settings of the first.
        if (!_stand.DarfSpeichern)
        {
            return;
        }
        try
        {
            EinstellungenSpeicher.Speichern(_einstellungen);
        }
        catch (Exception x)
        {
            Melden(Sprache.T("Stile speichern: {0}", x.Message));
        }
    }

    private bool _stileWerdenGesetzt;

    /// <summary>Die Liste der Stile neu zeigen und die Auswahl halten.</summary>
    private void StileZeigen(int? waehlen = null)
    {
        if (StilListe is null)
        {
            return;
        }
        int aus = waehlen ?? (StilListe.SelectedIndex >= 0 ? StilListe.SelectedIndex : 0);
        List<Stil> stile = AlleStile;
        // While ItemsSource and the selection are being replaced, SelectionChanged would otherwise
        // write the fields of one style into another.
        _stileWerdenGesetzt = true;
        try
        {
            StilListe.ItemsSource = Stilverwaltung.Uebersicht(stile,
                _datenbank.Streams(), sprachen: AlleBildsprachen);
            // Keeps the previous index within range, e.g. index 7 with 5 styles selects 4. An
            // empty list selects nothing.
            StilListe.SelectedIndex = stile.Count == 0 ? -1 : Math.Clamp(aus, 0, stile.Count - 1);
        }
        finally
        {
            _stileWerdenGesetzt = false;
        }
        StilFelderZeigen();
        StilStandZeigen();
    }

    private void StilStandZeigen()
    {
        if (StilStand is null)
        {
            return;
        }
        List<Stil> stile = AlleStile;
        int ohneVideos = stile.Count(s => !s.HatVideos);
        List<string> quellen = stile.Select(s => s.Quellenmarke).Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        StilStand.Text = Sprache.T("{0} Stile, {1} Quellenkennung(en) in OBS ({2})",
            stile.Count, quellen.Count, string.Join(", ", quellen))
            + (ohneVideos > 0 ? Sprache.T(", {0} ohne Videos", ohneVideos) : string.Empty)
            + Sprache.T(". Die Liste gilt für alle Designs — welcher Stil läuft, entscheidet der Termin (02 Plan); in welchen Szenen die Videos liegen, sagt das Design (01 Design).")
            + Fundmeldung(stile);
    }

    /// <summary>Meldet, was im Streaming-Ordner liegt und noch nicht eingetragen ist.</summary>
    private string Fundmeldung(IReadOnlyList<Stil> stile)
    {
        string wurzel = _einstellungen.StreamingOrdner.Trim();
        if (wurzel.Length == 0 || !Directory.Exists(wurzel))
        {
            return "  " + Sprache.T("⚠ Kein Streaming-Ordner hinterlegt (⚙ Einstellungen → Ablauf der Sendung).");
        }
        try
        {
            (IReadOnlyList<Stil> gefunden, IReadOnlyList<string> leer) =
                Videovorschlag.Vorschlagen(
                    Videovorschlag.Lesen(wurzel, stile.SelectMany(s => new[] { s.Quellenkennung, s.Name })),
                    stile);
            // This relies on Vorschlagen returning the existing styles first, followed by new
            // ones. For example, 5 entered and 7 found gives 2 new styles, named from Skip(5).
            int neu = gefunden.Count - stile.Count;
            // Only gaps marked with '·' count as empty fields to report.
            int luecken = leer.Count(z => z.Contains('·'));
            if (neu == 0 && luecken == 0)
            {
                return string.Empty;
            }
            return "  " + Sprache.T("⭐ Im Streaming-Ordner liegt mehr, als eingetragen ist: {0} — «Videos suchen» trägt sie ein.",
                (neu > 0 ? Sprache.T("{0} weitere Stile ({1})",
                    neu, string.Join(", ", gefunden.Skip(stile.Count).Select(s => s.Name))) : string.Empty)
                + (neu > 0 && luecken > 0 ? Sprache.T(" und ") : string.Empty)
                + (luecken > 0 ? Sprache.T("{0} leere Felder", luecken) : string.Empty));
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    private void StilListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Während die Liste selbst gesetzt wird (StileZeigen), springt das Schreiben
        // sonst in fremde Felder
        if (_stileWerdenGesetzt)
        {
            return;
        }
        StilFelderZeigen();
    }

    /// <summary>Die Werte des gewählten Stils in die Felder.</summary>
    private void StilFelderZeigen()
    {
        if (StilFeldName is null)
        {
            return;
        }
        Stil? gewaehlt = StilGewaehlt;
        _stileWerdenGesetzt = true;
        try
        {
            StilFelder.IsEnabled = gewaehlt is not null;
            StilFeldName.Text = gewaehlt?.Name ?? string.Empty;
            StilFeldKennung.Text = gewaehlt?.Quellenkennung ?? string.Empty;
            StilStartvideo.Text = gewaehlt?.Startvideo ?? string.Empty;
            StilStartbild.Text = gewaehlt?.Startschlussbild ?? string.Empty;
            StilPausenvideo.Text = gewaehlt?.Pausenvideo ?? string.Empty;
            StilEndvideo.Text = gewaehlt?.Endvideo ?? string.Empty;
            StilEndbild.Text = gewaehlt?.Endschlussbild ?? string.Empty;
            StilReferenzbild.Text = gewaehlt?.Referenzbild ?? string.Empty;
            StilStartmusik.Text = gewaehlt?.Startmusik ?? string.Empty;
            StilPausenmusik.Text = gewaehlt?.Pausenmusik ?? string.Empty;
            StilEndmusik.Text = gewaehlt?.Endmusik ?? string.Empty;
            // A style without a value shows -12 dB as the default level.
            StilMusikpegel.Value = gewaehlt?.Musikpegel ?? -12d;
            StilMusikpegelText.Text = Pegeltext(StilMusikpegel.Value);
            StilBildanweisung.Text = gewaehlt?.Bildanweisung ?? string.Empty;
            List<Bildsprache> bildsprachen = AlleBildsprachen;
            StilFeldBildsprache.Items.Clear();
            foreach (Bildsprache b in bildsprachen)
            {
                StilFeldBildsprache.Items.Add(new ComboBoxItem { Content = Sprache.T(b.Name), Tag = b.Kennung });
            }
            // If the style names no known image style, FindIndex gives -1 and the first entry is
            // selected.
            StilFeldBildsprache.SelectedIndex = Math.Max(0, bildsprachen.FindIndex(
                b => string.Equals(b.Kennung, gewaehlt?.Bildstil, StringComparison.OrdinalIgnoreCase)));
        }
        finally
        {
            _stileWerdenGesetzt = false;
        }
    }

    /// <summary>Tippen schreibt in den Stil, ohne zu speichern; Fokus raus, Enter oder Bildsprache wählen speichern.</summary>
    private void StilFeld_Geaendert(object sender, TextChangedEventArgs e)
    {
        // Typing only changes the style in memory. Saving happens in StilFeld_Fertig, so not every
        // keystroke writes the settings file.
        if (_stileWerdenGesetzt || StilGewaehlt is not { } gewaehlt)
        {
            return;
        }
        gewaehlt.Quellenkennung = StilFeldKennung.Text.Trim();
        gewaehlt.Startvideo = StilStartvideo.Text.Trim();
        gewaehlt.Startschlussbild = StilStartbild.Text.Trim();
        gewaehlt.Pausenvideo = StilPausenvideo.Text.Trim();
        gewaehlt.Endvideo = StilEndvideo.Text.Trim();
        gewaehlt.Endschlussbild = StilEndbild.Text.Trim();
        gewaehlt.Referenzbild = StilReferenzbild.Text.Trim();
        gewaehlt.Startmusik = StilStartmusik.Text.Trim();
        gewaehlt.Pausenmusik = StilPausenmusik.Text.Trim();
        gewaehlt.Endmusik = StilEndmusik.Text.Trim();
        gewaehlt.Bildanweisung = StilBildanweisung.Text.Trim();
    }

    private void StilBildsprache_Geaendert(object sender, SelectionChangedEventArgs e)
    {
        if (_stileWerdenGesetzt || StilGewaehlt is not { } gewaehlt)
        {
            return;
        }
        // Without a Tag the standard image style is used, so the field is never left empty.
        gewaehlt.Bildstil = (StilFeldBildsprache.SelectedItem as ComboBoxItem)?.Tag as string
            ?? Bildstile.Poster;
        // Choosing an image style saves at once, unlike typing.
        StilFeld_Fertig(sender, e);
    }

    /// <summary>Eintippen oder Verlassen: speichert und zeigt die Liste neu.</summary>
    private void StilFeld_Fertig(object sender, RoutedEventArgs e)
    {
        // Focus changes caused by the refill itself must not trigger a save followed by another
        // refill.
        if (_stileWerdenGesetzt)
        {
            return;
        }
        StileSpeichern();
        StileZeigen(StilListe?.SelectedIndex);
    }
}
