/*
 * Nested helper classes on the main window hold the state that individual event handlers and LINQ
 * predicates need, so each handler or filter reads its context from fields instead of capturing
 * locals. The calling code fills the public fields first; the methods then either test items
 * (scene, layer, option or transition filters) or react to clicks and selection changes by
 * updating settings or design objects and calling back into MainWindow to save, redraw and report.
 * The website dialog builds its form row by row, copies the form into a Webseite, and can test
 * access on a background task. The website file writer produces three files under one folder and
 * describes each as an Aenderung. Several holders share another holder, such as a settings row or
 * an account row, which carries the window reference and the current setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FocusNavigationDirection = System.Windows.Input.FocusNavigationDirection;
using TraversalRequest = System.Windows.Input.TraversalRequest;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;
using PasswordBox = System.Windows.Controls.PasswordBox;
using RowDefinition = System.Windows.Controls.RowDefinition;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Slider = System.Windows.Controls.Slider;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using WrapPanel = System.Windows.Controls.WrapPanel;
using Binding = System.Windows.Data.Binding;
using Sendezentrale.App;
using System.Windows.Media.Animation;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Eine Tongruppe: Mittelwert-Anzeige und Auf-/Zuklappen.</summary>
    private sealed partial class iy
    {
        /// <summary>
        /// Writes the text from dfv() as decibels, and moves the slider only while the user is not
        /// dragging it, so a refresh does not jump the handle under the mouse. The slider is
        /// clamped to -60..0: a value of -72 still shows "-72" in the text, but the handle sits at
        /// -60.
        /// </summary>
        internal void MittelZeigen()
        {
            wert.Text = Sprache.T("Mittel {0}", MainWindow.Dezibeltext(dfv()));
            if (!regler.IsMouseCaptureWithin)
            {
                regler.Value = Math.Clamp(dfv(), -60d, 0d);
                // vorher takes the clamped slider value, not the raw value from dfv().
                vorher = regler.Value;
            }
        }

        internal void KopfGeklickt(object sender, MouseButtonEventArgs e)
        {
            // A missing or null open state counts as closed, so the first click on a group opens
            // it. The whole tone list is then rebuilt so that the new state shows.
            dfu._tongruppeOffen[g] = !offen.GetValueOrDefault();
            dfu.TonlisteBauen();
        }
    }

    private sealed class StummZustand
    {
        public CheckBox stumm;
        public iy gruppe;

        internal void StummNachziehen()
        {
            // The box is checked only when every row in the group is muted. For a group with no
            // rows, All returns true, so the box shows as checked.
            stumm.IsChecked = gruppe.zeilen.All(p => p.Stumm);
        }
    }

    private sealed class SzenenplanZustand
    {
        public string nurStil;
        public Overlaydesign design;

        /// <summary>
        /// Compares names case-insensitively. If nurStil is null, only a style whose name is also
        /// null matches.
        /// </summary>
        internal bool StilPasst(Stil s)
            => string.Equals(s.Name, nurStil, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Adds one plan entry for each scene that Szenenauskunft returns for the scene role. The
        /// same role, video, loop flag and image are repeated in every entry. If no scene has that
        /// role, nothing is added.
        /// </summary>
        internal void Eintragen(string szenenrolle, string rolle, string video, bool schleife, string bild, ref jo rahmen)
        {
            foreach (string szene in Szenenauskunft.AlleFuerRolle(design, szenenrolle))
            {
                rahmen.plan.Add((szene, rolle, video, schleife, bild));
            }
        }
    }

    /// <summary>Der Dialog für ein Webseitenziel.</summary>
    private sealed class WebseitenDialogZustand
    {
        public Grid raster;
        public ComboBox art;
        public WrapPanel auswahlTeil;
        public CheckBox nurAuswahl;
        public TextBox name;
        public TextBox mitglied;
        public TextBox farbe;
        public TextBox server;
        public TextBox port;
        public TextBox benutzer;
        public PasswordBox kennwort;
        public TextBox ziel;
        public TextBox adresse;
        public List<CheckBox> spielKaesten;
        public List<(CheckBox, string)> serienKaesten;
        public CheckBox events;
        public Webseite seite;
        public TextBlock stand;
        public Button pruefen;
        public Window fenster;
        public MainWindow haupt;

        internal void Zeile(string name, UIElement feld, string tipp = "")
        {
            // The new row's index is the row count before adding, so the first call uses row 0.
            // Rows follow call order, and ArtZeigen relies on rows 2 and 3 holding the fields for
            // a shared site.
            int reihe = raster.RowDefinitions.Count;
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var beschriftung = new TextBlock
            {
                Text = Sprache.T(name),
                Margin = new Thickness(0d, 4d, 12d, 4d),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Anleitungsbausteine.Pinsel("TextBrush")
            };
            // An empty tip adds no tooltip. Any other tip is translated like the label.
            if (tipp.Length > 0)
            {
                beschriftung.ToolTip = Sprache.T(tipp);
            }
            Grid.SetRow(beschriftung, reihe);
            Grid.SetRow(feld, reihe);
            Grid.SetColumn(feld, 1);
            // Only FrameworkElements get the vertical margin. Any margin already set on the field
            // is overwritten.
            if (feld is FrameworkElement element)
            {
                element.Margin = new Thickness(0d, 4d, 0d, 4d);
            }
            raster.Children.Add(beschriftung);
            raster.Children.Add(feld);
        }

        internal void ArtZeigen()
        {
            // Index 1 of the type box means a shared site, which matches how Uebernehmen sets
            // Gemeinsam.
            bool gemeinsam = art.SelectedIndex == 1;
            foreach (UIElement kind in raster.Children)
            {
                int reihe = Grid.GetRow(kind);
                // Both labels and fields in rows 2 and 3 are hidden or shown together. Because
                // these rows have Auto height, collapsed rows take no space.
                if (reihe is 2 or 3)
                {
                    kind.Visibility = gemeinsam ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        internal void ArtGewechselt(object sender, SelectionChangedEventArgs e)
        {
            ArtZeigen();
        }

        internal void AuswahlZeigen()
        {
            // A null check state counts as unchecked and hides the selection panel.
            auswahlTeil.Visibility = nurAuswahl.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void NurAuswahlGeklickt(object sender, RoutedEventArgs e)
        {
            AuswahlZeigen();
        }

        internal void Uebernehmen(Webseite s)
        {
            s.Name = name.Text.Trim();
            s.Gemeinsam = art.SelectedIndex == 1;
            s.Mitglied = mitglied.Text.Trim();
            // The colour is normalised by Streameinbettung.Farbe, and an unusable entry (null
            // result) is stored as an empty string.
            s.Farbe = Streameinbettung.Farbe(farbe.Text) ?? string.Empty;
            s.Server = server.Text.Trim();
            // Any text that is not a number from 1 to 65535 falls back to port 22. For example, "
            // 2222 " gives 2222, while "70000" or "abc" gives 22.
            s.Port = int.TryParse(port.Text.Trim(), out var zahl) && zahl > 0 && zahl < 65536 ? zahl : 22;
            s.Benutzer = benutzer.Text.Trim();
            // An empty password box leaves the stored protected password untouched, so editing
            // other fields without retyping keeps the old password.
            if (kennwort.Password.Length > 0)
            {
                s.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(kennwort.Password);
            }
            // An empty target folder becomes "/". Backslashes become forward slashes, so
            // "www\plan" is stored as "www/plan".
            s.Zielordner = ziel.Text.Trim().Length > 0 ? ziel.Text.Trim().Replace('\\', '/') : "/";
            s.Adresse = adresse.Text.Trim().Replace('\\', '/');
            s.NurAuswahl = nurAuswahl.IsChecked.GetValueOrDefault();
            // Each checked game box contributes its Content, cast to string, as the game name.
            s.Spiele = spielKaesten.Where(k => k.IsChecked.GetValueOrDefault())
                .Select(k => (string)k.Content)
                .ToList();
            // Series boxes carry their name separately in the tuple, so only checked entries'
            // stored strings are kept.
            s.Serien = serienKaesten.Where(k => k.Item1.IsChecked.GetValueOrDefault())
                .Select(k => k.Item2)
                .ToList();
            s.Events = events.IsChecked.GetValueOrDefault();
        }

        internal async void PruefenGeklickt(object sender, RoutedEventArgs e)
        {
            // The test works on a throwaway Webseite that starts with the saved protected
            // password. A test without a retyped password therefore uses the stored one, and the
            // edited site itself is not changed.
            var probe = new Webseite { KennwortGeschuetzt = seite.KennwortGeschuetzt };
            Uebernehmen(probe);
            stand.Text = Sprache.T("Prüfe …");
            pruefen.IsEnabled = false;
            try
            {
                // The access check runs on a pool thread so the dialog stays responsive. Its
                // returned text becomes the status line.
                stand.Text = await Task.Run(() => new Webhochladen(probe.AlsZugang()).ZugangPruefen());
            }
            finally
            {
                // The button is re-enabled in finally, even if the check throws.
                pruefen.IsEnabled = true;
            }
        }

        internal void OkGeklickt(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            fenster.DialogResult = true;
        }

        internal void HilfeGeklickt(object sender, RoutedEventArgs e)
        {
            // If the help topic cannot be found, the click does nothing.
            var thema = Einrichtungshilfe.Finden("weitere-webseite");
            if (thema != null)
            {
                new Hilfedialog(thema) { Owner = fenster }.ShowDialog();
            }
        }

        internal void CodeKopieren(object sender, RoutedEventArgs e)
        {
            string seitenAdresse = adresse.Text.Trim().Replace('\\', '/');
            // An embed code needs the site address, so an empty address only shows a hint and
            // copies nothing.
            if (seitenAdresse.Length == 0)
            {
                stand.Text = Sprache.T("Erst die Adresse der Webseite eintragen.");
                return;
            }
            // The copied code always uses the "plan" view with at least five entries. For example,
            // EinbettAnzahl 3 gives 5, and 8 stays 8.
            var wahl = Streameinbettung.Wahl.Aus(haupt._einstellungen) with
            {
                Ansicht = "plan",
                Anzahl = Math.Max(5, haupt._einstellungen.EinbettAnzahl)
            };
            try
            {
                // Clipboard access can fail, for example when another program holds the clipboard.
                // The error text then replaces the success message.
                Clipboard.SetText(Streameinbettung.Schnipsel("webspace", seitenAdresse, string.Empty, wahl, ""));
            }
            catch (Exception fehler)
            {
                stand.Text = fehler.Message;
                return;
            }
            stand.Text = Sprache.T("Code für diese Seite kopiert — auf der Seite dort einfügen, wo die Termine stehen sollen.");
        }
    }

    /// <summary>Die Dateien, die für eine Webseite geschrieben werden.</summary>
    private sealed class WebdateienZustand
    {
        public string ordner;
        public Webseite seite;
        public HashSet<string> gebraucht;
        public string k;

        /// <summary>
        /// pfad is a site-relative path with forward slashes. It is mapped onto the local folder
        /// with the OS separator, written, and its size is then read back from disk. Every result
        /// is marked as new.
        /// </summary>
        internal Aenderung Schreiben(string pfad, string inhalt, string grund)
        {
            string voll = Path.Combine(ordner, pfad.Replace('/', Path.DirectorySeparatorChar));
            Streamplan.Schreiben(inhalt, voll);
            return new Aenderung
            {
                Pfad = pfad,
                Voll = voll,
                Groesse = new FileInfo(voll).Length,
                Art = Aenderungsart.Neu,
                Grund = grund
            };
        }

        /// <summary>
        /// Writes three files in a fixed order, all built from the same plan text: the raw JSON,
        /// the embeddable script using the site address, and the iCalendar file named after the
        /// site and stamped with the current time. The list keeps that order.
        /// </summary>
        internal List<Aenderung> Dateien(string plan)
        {
            return new List<Aenderung>
            {
                Schreiben("streams.json", plan, Sprache.T("Stream-Termine")),
                Schreiben("streams-einbetten.js", Streameinbettung.BauenAusDaten(plan, seite.Adresse),
                    Sprache.T("Termine zum Einbinden")),
                Schreiben("streams.ics", Webverteilung.Kalender(plan, MainWindow.Seitenname(seite), DateTimeOffset.Now),
                    Sprache.T("Kalender zum Abonnieren"))
            };
        }

        /// <summary>
        /// True when the relative path is in gebraucht. The set's own comparer decides case
        /// sensitivity.
        /// </summary>
        internal bool Gebraucht(Aenderung b) => gebraucht.Contains(b.Pfad);

        internal bool AuchGebraucht(Aenderung b) => gebraucht.Contains(b.Pfad);

        /// <summary>
        /// Builds a copy that points at the same local file and size, but lists it under the path
        /// Webverteilung.Bildpfad derives from k and the original path.
        /// </summary>
        internal Aenderung AlsBild(Aenderung b)
        {
            return new Aenderung
            {
                Pfad = Webverteilung.Bildpfad(k, b.Pfad),
                Voll = b.Voll,
                Groesse = b.Groesse,
                Art = Aenderungsart.Neu,
                Grund = b.Grund
            };
        }
    }

    private sealed class AbgleichZustand
    {
        public DateTime jetzt;
        public MainWindow fenster;
        public Progress<string> fortschritt;
        public Func<Streamtermin, Task> speichern;

        /// <summary>
        /// Strictly later than jetzt, so a term starting exactly at jetzt is not counted as
        /// upcoming.
        /// </summary>
        internal bool Kommend(Streamtermin t) => t.Beginn > jetzt;

        /// <summary>
        /// Identifies the Twitch target by reference, not by value.
        /// </summary>
        internal bool IstTwitch((IZeitplanziel, Func<Streamtermin, bool>) z)
            => ReferenceEquals(z.Item1, fenster.Twitch);
    }

    private sealed class ZielabgleichZustand
    {
        public IZeitplanziel ziel;
        public List<Streamtermin> eigene;
        public AbgleichZustand abgleich;

        internal Task<Abgleichergebnis> Ausfuehren()
        {
            // The default saver is created once and written back into the shared AbgleichZustand,
            // so later targets using the same holder reuse it. It stores each term synchronously
            // in the window's database.
            abgleich.speichern ??= t =>
            {
                abgleich.fenster._datenbank.StreamSpeichern(t);
                return Task.CompletedTask;
            };
            // No cancellation token is passed, so the sync cannot be cancelled from here.
            return Zeitplanabgleich.AusfuehrenAsync(eigene, abgleich.jetzt, ziel, abgleich.speichern,
                abgleich.fortschritt, default);
        }
    }

    private sealed class KontenreiheZustand
    {
        public MainWindow fenster;
        public int reihe;

        /// <summary>
        /// Call this before Setzen for each new line. Later Setzen calls place elements into the
        /// row it adds, at index count minus one.
        /// </summary>
        internal void NeueReihe()
        {
            fenster.KontenRaster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            reihe = fenster.KontenRaster.RowDefinitions.Count - 1;
        }

        internal void Setzen(FrameworkElement element, int spalte)
        {
            // Only an all-zero margin is replaced with the standard spacing. Any other margin set
            // by the caller is kept.
            element.Margin = element.Margin == default(Thickness) ? new Thickness(0d, 4d, 8d, 4d) : element.Margin;
            Grid.SetRow(element, reihe);
            Grid.SetColumn(element, spalte);
            fenster.KontenRaster.Children.Add(element);
        }
    }

    private sealed class KontoknopfZustand
    {
        public YouTubekonto konto;
        public KontenreiheZustand zeile;

        /// <summary>
        /// The YouTube assignment is fixed first, then the default is changed and saved. The Twitch
        /// account display and the message follow, so the display reflects the saved settings.
        /// </summary>
        internal void AlsVorgabeGeklickt(object sender, RoutedEventArgs e)
        {
            zeile.fenster.YouTubeZuordnungFestschreiben();
            YouTubekonten.AlsVorgabe(zeile.fenster._einstellungen, konto);
            zeile.fenster.EinstellungenSichern();
            zeile.fenster.TwitchKontoZeigen();
            zeile.fenster.Melden(Sprache.T("«{0}» ist jetzt der Vorgabe-Kanal.", konto.Anzeige));
        }

        internal void TrennenGeklickt(object sender, RoutedEventArgs e)
        {
            zeile.fenster.YouTubeKontoTrennen(konto);
        }
    }

    private sealed class SzenenstandZustand
    {
        public Designszene szene;
        public string stand;

        internal bool InSzene(Designelement x)
            => x.Szenen.Contains(szene.Kennung, StringComparer.OrdinalIgnoreCase);

        internal bool IstStand(Designelement x) => x.Kennung == stand;
    }

    private sealed class ListenblickZustand
    {
        public MainWindow fenster;
        public object gezeigt;

        internal void Zeigen()
        {
            fenster.ElementListe.ScrollIntoView(gezeigt);
        }
    }

    private sealed class UebergangswahlZustand
    {
        public Designszene s;

        /// <summary>
        /// The item Tag is compared with the scene's transition. A null scene or null transition
        /// matches the item whose Tag is an empty string.
        /// </summary>
        internal bool Passt(ComboBoxItem i) => (string)i.Tag == (s?.Uebergang ?? string.Empty);
    }

    private sealed class SzenenfilterZustand
    {
        public Designszene s;

        internal bool InSzene(Designelement x)
            => x.Szenen.Contains(s.Kennung, StringComparer.OrdinalIgnoreCase);
    }

    private sealed class EbenenumzugZustand
    {
        public Overlaydesign d;
        public Ebene ebene;
        public List<string> geaendert;
        public MainWindow fenster;

        internal void Ausfuehren()
        {
            // The layer is moved into the element before saving. Afterwards, the list, stage and
            // status line are refreshed to show the saved design.
            Designmodellumzug.InsElement(d, ebene, geaendert);
            fenster.OverlayDesignSpeichern(d);
            fenster.EbenenListe.Items.Refresh();
            fenster.BuehneZeigen();
            fenster.DesignStandZeigen();
        }
    }

    private sealed class EbenenfilterZustand
    {
        public Ebene e;

        /// <summary>
        /// Only elements that are layers and carry this layer's key pass.
        /// </summary>
        internal bool AufEbene(Designelement x) => x.IstEbene && x.EbenenKennung == e.Kennung;
    }

    private sealed class FensterwahlZustand
    {
        public Overlaydesign d;
        public string spiel;

        internal IReadOnlyList<(Designelement, Programmfenster)> Fenster()
            => Bildquellen.FensterVomTermin(d, spiel, null);
    }

    private sealed class EinstellungszeileZustand
    {
        public MainWindow fenster;
        public Einstellungspunkt punkt;

        internal bool IstTon(Ereignisart a) => Meldungstoene.Kennung(a) == punkt.Kennung;

        internal void OrdnerOeffnen(object sender, RoutedEventArgs e)
        {
            // The folder is opened through the shell. Any failure is reported with both the error
            // text and the path.
            string ordner = Meldungstoene.Ordner(fenster._einstellungen, null);
            try
            {
                Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true });
            }
            catch (Exception fehler)
            {
                fenster.Melden(Sprache.T("Der Ordner liess sich nicht öffnen: {0} — {1}", fehler.Message, ordner));
            }
        }
    }

    private sealed class AuswahlZustand
    {
        public string aktuell;
        /// <summary>
        /// Null means an ordinary setting. A value means an audio device, passed on as the output
        /// flag.
        /// </summary>
        public bool? tongeraet;
        public EinstellungszeileZustand zeile;

        internal bool IstAktuell(Auswahloption o)
            => string.Equals(o.Wert, aktuell, StringComparison.OrdinalIgnoreCase);

        internal void Gewaehlt(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes without a string value, such as a cleared box, are ignored.
            if (sender is not ComboBox feld || feld.SelectedValue is not string wert)
            {
                return;
            }
            if (tongeraet.HasValue)
            {
                bool ausgabe = tongeraet.GetValueOrDefault();
                // Re-selecting the device already shown triggers nothing. Otherwise the choice
                // goes to TongeraetGewaehlt and the setting path is skipped.
                if (string.Equals(Windowston.Angezeigt(zeile.fenster._einstellungen, ausgabe), wert, StringComparison.Ordinal))
                {
                    return;
                }
                zeile.fenster.TongeraetGewaehlt(ausgabe, wert);
                return;
            }
            // The current setting is compared as text, with null as the empty string. An unchanged
            // value is neither saved nor refreshed.
            if (string.Equals(zeile.punkt.Wert(zeile.fenster._einstellungen)?.ToString() ?? string.Empty, wert, StringComparison.Ordinal))
            {
                return;
            }
            zeile.punkt.Setzen(zeile.fenster._einstellungen, wert);
            // The control level is applied and saved. The fields are rebuilt later via
            // BeginInvoke, after this handler returns, and this branch skips StandNachziehen.
            if (zeile.punkt.Kennung == "LeitstandStufe")
            {
                Leitstand.StufeAnwenden(zeile.fenster._einstellungen);
                zeile.fenster.EinstellungenSichern();
                zeile.fenster.Dispatcher.BeginInvoke(new Action(zeile.fenster.FelderZeigen));
                return;
            }
            zeile.fenster.EinstellungenSichern();
            if (zeile.punkt.Kennung == "MeldungStimme")
            {
                // Changing the voice also schedules a rebuild of the fields, but unlike the level
                // branch it still refreshes the status.
                zeile.fenster.Dispatcher.BeginInvoke(new Action(zeile.fenster.FelderZeigen));
            }
            zeile.fenster.StandNachziehen();
        }
    }

    private sealed class MeldungstonZustand
    {
        public string aktuell;
        public Ereignisart art;
        public ComboBox auswahl;
        public EinstellungszeileZustand zeile;

        internal bool IstAktuell(Auswahloption o)
            => string.Equals(o.Wert, aktuell, StringComparison.OrdinalIgnoreCase);

        internal void Gewaehlt(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox feld || feld.SelectedValue is not string wert)
            {
                return;
            }
            // Same unchanged-value check as for ordinary settings. Only a real change is saved and
            // then played as a sample.
            if (string.Equals(zeile.punkt.Wert(zeile.fenster._einstellungen)?.ToString() ?? string.Empty, wert, StringComparison.Ordinal))
            {
                return;
            }
            zeile.punkt.Setzen(zeile.fenster._einstellungen, wert);
            zeile.fenster.EinstellungenSichern();
            zeile.fenster.StandNachziehen();
            zeile.fenster.MeldungstonProbe(art, wert);
        }

        internal void ProbeGeklickt(object sender, RoutedEventArgs e)
        {
            // The sample uses the current selection, or an empty string when none is selected.
            zeile.fenster.MeldungstonProbe(art, auswahl.SelectedValue as string ?? string.Empty);
        }
    }

    private sealed class FreiwahlZustand
    {
        public ComboBox frei;
        public EinstellungszeileZustand zeile;

        internal void Verlassen(object sender, RoutedEventArgs e)
        {
            // Leaving the box and changing its selection both hand the box to
            // AuswahlfreiUebernehmen, so typed text and picked entries are applied the same way.
            zeile.fenster.AuswahlfreiUebernehmen(zeile.punkt, frei);
        }

        internal void Gewechselt(object sender, SelectionChangedEventArgs e)
        {
            zeile.fenster.AuswahlfreiUebernehmen(zeile.punkt, frei);
        }
    }

    /// <summary>Platz eines Elements auf der Bühne: frei legen oder die ganze Leinwand füllen.</summary>
    private sealed class PlatzZustand
    {
        public Designelement el;
        public Designlayout l;
        public Overlaydesign d;
        public MainWindow fenster;
        public Func<Border, bool> kachelSuche;

        internal bool AufEbene(Ebene x) => x.Kennung == el.EbenenKennung;

        internal void FreiLegenGeklickt(object sender, RoutedEventArgs e)
        {
            Canvas buehne = fenster.BuehneBausteine;
            // A missing stage or no matching tile leads to the message below. A NaN position means
            // Canvas.Left or Canvas.Top was never set on the tile.
            Border kachel = buehne?.Children.OfType<Border>().FirstOrDefault(IstKachel);
            if (kachel == null || double.IsNaN(Canvas.GetLeft(kachel)) || double.IsNaN(Canvas.GetTop(kachel)))
            {
                fenster.Melden(Sprache.T("«{0}» ist auf der Bühne nicht zu sehen — erst in eine Szene nehmen, die es zeigt.",
                    Elementname(el)));
                return;
            }
            var (breite, hoehe) = Kachelmass(kachel);
            // Pixel position and size are divided by BuehneX and BuehneY, putting them on the same
            // scale that VollflaecheGeklickt uses with 0,0,100,100 for the whole canvas.
            Layoutrechner.FreiLegen(el, l, new Rechteck(Canvas.GetLeft(kachel) / BuehneX, Canvas.GetTop(kachel) / BuehneY,
                breite / BuehneX, hoehe / BuehneY));
            // Only an element of type "spiel" triggers a game-zone update here.
            if (el.Typ == "spiel")
            {
                Layoutrechner.SpielzoneNachziehen(d);
            }
            fenster.OverlayDesignSpeichern(d);
            fenster.BuehneZeigen();
            fenster.ElementPlatzZeigen(d, el);
            fenster.Melden(Sprache.T("«{0}» liegt jetzt frei — schieben, Griff unten rechts für die Grösse.", Elementname(el)));
        }

        internal bool IstKachel(Border k)
            => k.Tag is string kennung && ReferenceEquals(fenster.BuehnenElement(d, kennung), el);

        internal void VollflaecheGeklickt(object sender, RoutedEventArgs e)
        {
            Layoutrechner.FreiLegen(el, l, new Rechteck(0d, 0d, 100d, 100d));
            // Unlike FreiLegenGeklickt, the game zone is updated whatever the element type.
            Layoutrechner.SpielzoneNachziehen(d);
            fenster.OverlayDesignSpeichern(d);
            fenster.BuehneZeigen();
            fenster.ElementPlatzZeigen(d, el);
            fenster.Melden(Sprache.T("«{0}» füllt jetzt die ganze Leinwand — gilt beim nächsten «Erstellen».", Elementname(el)));
        }

        internal bool EinpassPasst(ComboBoxItem i)
            => (string)i.Tag == (Einpassart.FuelltFeld(d, el) ? "fuellen" : "ganz");

        /// <summary>
        /// Counts as enlarged when the element fills its field or its zoom is above 100.
        /// </summary>
        internal bool Vergroessert() => Einpassart.FuelltFeld(d, el) || Einpassart.Zoom(el) > 100;
    }

    private sealed class FreilageZustand
    {
        /// <summary>
        /// r is nullable, so a missing rectangle is a valid state.
        /// </summary>
        public Rechteck? r;
        public PlatzZustand platz;
    }

    private sealed partial class ng
    {
        public bool inZone;
        public FreilageZustand lage;
    }
}
