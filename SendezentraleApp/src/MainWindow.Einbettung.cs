/*
 * Handles three jobs for the main window. It shows a layer element's settings in the editor. It
 * drives the «Web» tab, whose choices and accent colour are stored in _einstellungen, saved
 * through EinbettSpeichern and turned into the snippet by EinbettCodeZeigen, with copy,
 * subscription link, calendar file and browser preview built from that snippet. It also runs a
 * per-tick clock for overlay insertions. The flags _einbettFuellt and _ebeneWirdGesetzt are raised
 * while code sets selections itself, and the change handlers here return early while
 * _einbettFuellt is set. EinblendTaktAsync adds up live seconds, asks the Einblendplan for a due
 * scene, lets EinblendenAsync switch OBS to it, and switches back on a later tick.
 */
namespace Sendezentrale.App
{
    using Sendezentrale.Einrichtung;
    using Sendezentrale.Overlay;
    using Sendezentrale.Planung;
    using Sendezentrale.Settings;
    using Sendezentrale.Streams;

    using Microsoft.Win32;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Hauptfenster: Ebenen im Editor, der «Web»-Reiter mit dem Schnipsel für die Termine des
    /// Streamplans und der Takt der Einblendungen.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Shows the layer section only when the element is a layer element whose EbenenKennung
        /// matches a layer of the design; in every other case the section is collapsed and nothing
        /// else changes.
        /// </summary>
        private void EbenenelementZeigen(Sendezentrale.Overlay.Overlaydesign d, Sendezentrale.Overlay.Designelement? el)
        {
            // While the named element is still null, the controls do not exist yet, so the call
            // does nothing.
            if (this.ElementTeilEbene == null)
            {
                return;
            }

            // A null element or a non-layer element gives null. If several layers share the
            // Kennung, the first one wins.
            Sendezentrale.Overlay.Ebene? ebene = el != null && el.IstEbene ? d.Ebenen.FirstOrDefault(x => x.Kennung == el.EbenenKennung) : null;
            this.ElementTeilEbene.Visibility = ebene == null ? Visibility.Collapsed : Visibility.Visible;
            if (ebene == null)
            {
                return;
            }

            // The list is rebuilt only when its source is not a layer sequence or does not contain
            // this layer instance. This avoids rebuilding the list on every element change.
            if (this.EbenenListe.ItemsSource is not IEnumerable<Sendezentrale.Overlay.Ebene> aufgebaut || !aufgebaut.Contains(ebene))
            {
                this.EbenenZeigen(d);
            }

            // The flag is raised around the assignment and then restored to its earlier value, not
            // to false. A nested call inside an outer guarded section therefore leaves the outer
            // guard set.
            bool alt = this._ebeneWirdGesetzt;
            this._ebeneWirdGesetzt = true;
            try
            {
                this.EbenenListe.SelectedItem = ebene;
            }
            finally
            {
                this._ebeneWirdGesetzt = alt;
            }

            // EbeneFelderZeigen fills the panel first. The hiding steps below then trim what it
            // built for the element view.
            this.EbeneFelderZeigen(ebene);

            // Der gemeinsame Abschnitt gehört nicht unter den eigenen Kopf.
            if (this.EbeneFelder.Child is System.Windows.Controls.StackPanel stapel && stapel.Children.Count > 0)
            {
                // Only the first child is hidden, so this relies on the shared section being the
                // panel's first child.
                stapel.Children[0].Visibility = Visibility.Collapsed;
            }

            // In the element view only the layer's fields stay visible; the front row and the file
            // row are collapsed.
            this.EbeneVorne.Visibility = Visibility.Collapsed;
            this.EbeneDateiZeile.Visibility = Visibility.Collapsed;
            this.EbeneFelder.Visibility = Visibility.Visible;
        }

        /// <summary>True, wenn im Einstellungsfenster der Baukasten-Weg gewählt ist.</summary>
        private bool Baukasten => Sendezentrale.Streams.Streameinbettung.Weg(this._einstellungen) == "baukasten";

        /// <summary>Die Einbetten-Auswahlen mit den Sprachen gefüllt — bei jedem Aufbau einmal.</summary>
        private void EinbettenEinrichten()
        {
            // Assigning ItemsSource can raise SelectionChanged. With the flag set, WebWeg_Changed
            // and EinbettWahl_Changed return at once, so filling the lists cannot overwrite the
            // stored settings. The finally block clears the flag even if filling throws.
            this._einbettFuellt = true;
            try
            {
                // Each selector shows the translated Anzeige through the template and reports Wert
                // as SelectedValue. The handlers read SelectedValue as a string and compare it
                // with the stored values.
                this.WebWegWahl.ItemsSource = Uebersetzt(Sendezentrale.Streams.Streameinbettung.Wege);
                this.WebWegWahl.ItemTemplate = Sendezentrale.App.Feldvorlagen.Text("Anzeige");
                this.WebWegWahl.SelectedValuePath = "Wert";
                this.EinbettDesignWahl.ItemsSource = Uebersetzt(Sendezentrale.Streams.Streameinbettung.Designs);
                this.EinbettDesignWahl.ItemTemplate = Sendezentrale.App.Feldvorlagen.Text("Anzeige");
                this.EinbettDesignWahl.SelectedValuePath = "Wert";
                this.EinbettModusWahl.ItemsSource = Uebersetzt(Sendezentrale.Streams.Streameinbettung.Modi);
                this.EinbettModusWahl.ItemTemplate = Sendezentrale.App.Feldvorlagen.Text("Anzeige");
                this.EinbettModusWahl.SelectedValuePath = "Wert";
                // The counts are bound as plain items without a template or value path, so
                // EinbettWahl_Changed reads SelectedItem as an int.
                this.EinbettAnzahl.ItemsSource = Sendezentrale.Streams.Streameinbettung.Anzahlen;
                this.EinbettAnsichtWahl.ItemsSource = Uebersetzt(Sendezentrale.Streams.Streameinbettung.Ansichten);
                this.EinbettAnsichtWahl.ItemTemplate = Sendezentrale.App.Feldvorlagen.Text("Anzeige");
                this.EinbettAnsichtWahl.SelectedValuePath = "Wert";
            }
            finally
            {
                this._einbettFuellt = false;
            }

            // The lists start empty of any selection; EinbettenZeigen then selects the saved
            // values.
            this.EinbettenZeigen();
        }

        /// <summary>Die Anzeigetexte der Auswahlen durch die Sprachschicht geschickt.</summary>
        private static List<Sendezentrale.Einrichtung.Auswahloption> Uebersetzt(IEnumerable<Sendezentrale.Einrichtung.Auswahloption> optionen)
        {
            // The `with` expression copies each record with only Anzeige replaced, so Wert still
            // matches the stored setting strings. ToList evaluates the translation once instead of
            // on every enumeration.
            return optionen.Select(o => o with { Anzeige = Sendezentrale.Sprachen.Sprache.T(o.Anzeige) }).ToList();
        }

        /// <summary>Die gespeicherten Einbetten-Einstellungen in die Auswahlen und den Code.</summary>
        private void EinbettenZeigen()
        {
            // Setting the selections below would otherwise fire the change handlers and save the
            // values being shown.
            this._einbettFuellt = true;
            try
            {
                this.WebWegWahl.SelectedValue = Sendezentrale.Streams.Streameinbettung.Weg(this._einstellungen);
                Streameinbettung.Wahl wahl = Streameinbettung.Wahl.Aus(this._einstellungen);
                // Stored values that are not among the offered options fall back to «karten»,
                // «auto», 3 and «plan». For example, a stored EinbettAnzahl of 7 that is not in
                // Anzahlen shows 3. The setting itself stays 7 until the user picks a count.
                this.EinbettDesignWahl.SelectedValue = Sendezentrale.Streams.Streameinbettung.Designs.Any(d => d.Wert == wahl.Design) ? wahl.Design : "karten";
                this.EinbettModusWahl.SelectedValue = Sendezentrale.Streams.Streameinbettung.Modi.Any(m => m.Wert == wahl.Modus) ? wahl.Modus : "auto";
                int anzahl = Sendezentrale.Streams.Streameinbettung.Anzahlen.Contains(this._einstellungen.EinbettAnzahl) ? this._einstellungen.EinbettAnzahl : 3;
                this.EinbettAnzahl.SelectedItem = anzahl;
                this.EinbettAkzent.Text = this._einstellungen.EinbettAkzent;
                this.EinbettAnsichtWahl.SelectedValue = Sendezentrale.Streams.Streameinbettung.Ansichten.Any(a => a.Wert == wahl.Ansicht) ? wahl.Ansicht : "plan";
            }
            finally
            {
                this._einbettFuellt = false;
            }

            // The Baukasten-dependent state is set after the guard is cleared. It does not change
            // any selection, so no handler is involved.
            bool baukasten = this.Baukasten;
            this.EinbettAnsichtWahl.IsEnabled = !baukasten;
            this.WebPruefenKnopf.Visibility = baukasten ? Visibility.Collapsed : Visibility.Visible;
            // The Twitch warning appears only for the Baukasten way while TwitchBenutzerId is not
            // recognised as a Twitch id.
            this.WebTwitchWarnung.Visibility = baukasten && !Sendezentrale.Streams.Streameinbettung.IstTwitchKennung(this._einstellungen.TwitchBenutzerId)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The snippet text is always rebuilt last, after every selection reflects the
            // settings.
            this.EinbettCodeZeigen();
        }

        /// <summary>Die Auswahl des Schnipsels aus den Einstellungen.</summary>
        private Sendezentrale.Streams.Streameinbettung.Wahl EinbettWahl => Sendezentrale.Streams.Streameinbettung.Wahl.Aus(this._einstellungen);

        /// <summary>Der Schnipsel zum eingestellten Weg — Baukasten-Block oder Modulskript.</summary>
        private void EinbettCodeZeigen()
        {
            // The handlers may run before the code box exists; without it there is nothing to
            // fill.
            if (this.EinbettCode == null)
            {
                return;
            }

            // Every input is read fresh from _einstellungen, so this must run after any setting
            // has been written, as the handlers do.
            this.EinbettCode.Text = Sendezentrale.Streams.Streameinbettung.Schnipsel(
                Sendezentrale.Streams.Streameinbettung.Weg(this._einstellungen),
                this._einstellungen.WebAdresse,
                this._einstellungen.TwitchBenutzerId,
                this.EinbettWahl,
                Sendezentrale.Streams.Auftritt.Aus(this._einstellungen).Kanal);
            // The colour box shows the normalised accent colour, or #8B7CF6 when Farbe yields null
            // for the stored text.
            FarbfeldZeigen(this.EinbettAkzentFeld, Sendezentrale.Streams.Streameinbettung.Farbe(this._einstellungen.EinbettAkzent) ?? "#8B7CF6");
        }

        /// <summary>Die Einstellungen sichern, sofern gespeichert werden darf.</summary>
        private void EinbettSpeichern()
        {
            // When saving is not allowed, the changed values stay only in memory in
            // _einstellungen.
            if (!this._stand.DarfSpeichern)
            {
                return;
            }

            try
            {
                // A failed save is reported through Melden and not rethrown, so the calling
                // handlers still go on to refresh the code.
                EinstellungenSpeicher.Speichern(this._einstellungen);
            }
            catch (Exception ex)
            {
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Die Einstellungen liessen sich nicht sichern: {0}", ex.Message));
            }
        }

        /// <summary>Baukasten oder Webspace: der Weg — gespeichert, der Stand folgt.</summary>
        private void WebWeg_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selections made by EinbettenEinrichten or EinbettenZeigen must not count as a user
            // choice.
            if (this._einbettFuellt)
            {
                return;
            }

            // Only a real change is stored. Both checks are needed: when the stored WebWeg differs
            // from the derived Weg, for instance while it is empty, picking the way already shown
            // still writes it explicitly.
            if (this.WebWegWahl.SelectedValue is not string weg || (weg == Sendezentrale.Streams.Streameinbettung.Weg(this._einstellungen) && this._einstellungen.WebWeg == weg))
            {
                return;
            }

            this._einstellungen.WebWeg = weg;
            this.EinbettSpeichern();
            // BeginInvoke queues the refresh to run after the current SelectionChanged has
            // finished. The fields, editor values and status are therefore rebuilt outside the
            // combo box's own event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.OffeneFelderUebernehmen();
                this.FelderZeigen();
                this.StandNachziehen();
            }));
            // The message goes out at once, before the queued refresh runs.
            this.Melden(weg == "baukasten"
                ? "Baukasten: Der Kalender holt die Termine aus deinem Twitch-Zeitplan — hochgeladen wird nichts."
                : "Eigener Webspace: «Auf die Webseite stellen» lädt die Termine mit Thumbnails per SFTP hoch.");
        }

        /// <summary>Die Auswahl oder die Zahl der Spiele hat sich geändert.</summary>
        private void EinbettWahl_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The guard also covers the time before the code box exists, when the settings could
            // not yet be shown.
            if (this._einbettFuellt || this.EinbettCode == null)
            {
                return;
            }

            // One handler serves all four selectors and copies every current selection. A null or
            // wrongly typed selection leaves that setting unchanged.
            if (this.EinbettDesignWahl.SelectedValue is string design)
            {
                this._einstellungen.EinbettDesign = design;
            }

            if (this.EinbettModusWahl.SelectedValue is string modus)
            {
                this._einstellungen.EinbettModus = modus;
            }

            if (this.EinbettAnzahl.SelectedItem is int anzahl)
            {
                this._einstellungen.EinbettAnzahl = anzahl;
            }

            if (this.EinbettAnsichtWahl.SelectedValue is string ansicht)
            {
                this._einstellungen.EinbettAnsicht = ansicht;
            }

            // The save comes first, then the snippet is redrawn from the updated settings.
            this.EinbettSpeichern();
            this.EinbettCodeZeigen();
        }

        /// <summary>Die Akzentfarbe per Enter übernehmen.</summary>
        private void EinbettAkzent_Taste(object sender, KeyEventArgs e)
        {
            // Only Enter commits the colour. Marking the key as handled stops it from being
            // processed further.
            if (e.Key != Key.Enter)
            {
                return;
            }

            // KeyEventArgs is a RoutedEventArgs, so the commit handler can be called directly.
            this.EinbettAkzent_Changed(sender, e);
            e.Handled = true;
        }

        /// <summary>Die eingetippte Akzentfarbe prüfen und übernehmen.</summary>
        private void EinbettAkzent_Changed(object sender, RoutedEventArgs e)
        {
            // Typed text is trimmed and given a leading '#'. For example, «8b7cf6» becomes
            // «#8b7cf6» before Farbe checks it.
            string roh = this.EinbettAkzent.Text.Trim();
            if (roh.Length > 0 && !roh.StartsWith('#'))
            {
                roh = "#" + roh;
            }

            // Empty input skips the check and clears the accent to an empty string. Non-empty
            // input is only kept in the form that Farbe returns.
            string? farbe = roh.Length == 0 ? string.Empty : Sendezentrale.Streams.Streameinbettung.Farbe(roh);
            if (farbe == null)
            {
                // On invalid input, the message quotes what was typed, and the box is reset to the
                // stored value, so the setting stays unchanged.
                this.Melden(Sendezentrale.Sprachen.Sprache.T("«{0}» ist keine Farbe wie #8B7CF6 — die bisherige bleibt.", this.EinbettAkzent.Text.Trim()));
                this.EinbettAkzent.Text = this._einstellungen.EinbettAkzent;
                return;
            }

            this.EinbettAkzentSetzen(farbe);
        }

        /// <summary>Der Farbfeld-Klick öffnet den Farbwähler — Ergebnis übernimmt das Feld.</summary>
        private void EinbettAkzentFeld_Click(object sender, MouseButtonEventArgs e)
        {
            // The colour picker starts from the stored accent, or from #8B7CF6 when that accent is
            // not valid.
            string aktuell = Sendezentrale.Streams.Streameinbettung.Farbe(this._einstellungen.EinbettAkzent) ?? "#8B7CF6";
            string? gewaehlt = Sendezentrale.App.Farbwaehler.Waehlen(this, aktuell);
            // A null result from Waehlen changes nothing. A returned colour is checked by Farbe
            // once more, and the current colour is kept if the check fails.
            if (gewaehlt != null)
            {
                this.EinbettAkzentSetzen(Sendezentrale.Streams.Streameinbettung.Farbe(gewaehlt) ?? aktuell);
            }

            e.Handled = true;
        }

        /// <summary>Die gewählte Akzentfarbe übernehmen und den Code neu zeigen.</summary>
        private void EinbettAkzentSetzen(string farbe)
        {
            // The box always shows the normalised form. An unchanged colour only redraws the code
            // and skips the save.
            this.EinbettAkzent.Text = farbe;
            if (farbe == this._einstellungen.EinbettAkzent)
            {
                this.EinbettCodeZeigen();
                return;
            }

            this._einstellungen.EinbettAkzent = farbe;
            this.EinbettSpeichern();
            this.EinbettCodeZeigen();
        }

        /// <summary>«Einrichten» springt in die Einrichtung der Webseite.</summary>
        private void WebseiteEinrichten_Click(object sender, RoutedEventArgs e)
        {
            // The step view is shown first, and then the web page area is chosen within it.
            this.SchrittZeigen(0, false);
            this.GebietWaehlen(Sachgebiet.Webseite);
        }

        /// <summary>Den Code kopieren — mit Meldung zur Einbettungsart.</summary>
        private void EinbettKopieren_Click(object sender, RoutedEventArgs e)
        {
            // With the Baukasten way and no valid Twitch id, nothing is copied, because the
            // calendar would show nothing.
            if (this.Baukasten && !Streameinbettung.IstTwitchKennung(this._einstellungen.TwitchBenutzerId))
            {
                this.Melden("Zuerst Twitch verbinden (⚙ Kanäle) — ohne Twitch-Kennung zeigt der Kalender nichts.");
                return;
            }

            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard. The error is reported instead of escaping the click handler.
                Clipboard.SetText(this.EinbettCode.Text);
                this.Melden(this.Baukasten
                    ? "Code kopiert — im Baukasten einen Block «HTML», «Code» oder «Einbetten» einfügen und den Code hineinsetzen."
                    : "Code kopiert — auf der Webseite dort einfügen, wo die Termine stehen sollen. Einmal «Auf die Webseite stellen», dann liegt das Skript auf dem Webspace.");
            }
            catch (Exception ex)
            {
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Die Zwischenablage nahm den Text nicht an: {0}", ex.Message));
            }
        }

        /// <summary>Die Adresse zum Kalender, von der die Webseite ihn bezieht.</summary>
        private void EinbettAbolink_Click(object sender, RoutedEventArgs e)
        {
            string weg = Sendezentrale.Streams.Streameinbettung.Weg(this._einstellungen);
            // An empty address means the prerequisite for the chosen way is missing. The message
            // names that prerequisite: the Twitch link for Baukasten, otherwise the web address.
            string adresse = Sendezentrale.Streams.Streameinbettung.Aboadresse(weg, this._einstellungen.WebAdresse, this._einstellungen.TwitchBenutzerId);
            if (adresse.Length == 0)
            {
                this.Melden(weg == "baukasten"
                    ? "Zuerst Twitch verbinden (⚙ Kanäle) — der Abo-Link ist dein Twitch-Zeitplan."
                    : "Zuerst unten die «Adresse der Webseite» eintragen — der Abo-Link zeigt auf streams.ics dort.");
                return;
            }

            try
            {
                Clipboard.SetText(adresse);
                this.Melden(weg == "baukasten"
                    ? Sendezentrale.Sprachen.Sprache.T("Abo-Link kopiert: {0}", adresse)
                    : Sendezentrale.Sprachen.Sprache.T("Abo-Link kopiert: {0} — die Datei kommt mit «Auf die Webseite stellen» hinauf.", adresse));
            }
            catch (Exception ex)
            {
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Die Zwischenablage nahm den Text nicht an: {0}", ex.Message));
            }
        }

        /// <summary>Die Kalenderdatei der Termine an einen gewählten Ort speichern.</summary>
        private void EinbettKalenderdatei_Click(object sender, RoutedEventArgs e)
        {
            // The dialog suggests streams.ics and offers only .ics files.
            var sicht = new Microsoft.Win32.SaveFileDialog
            {
                Title = Sendezentrale.Sprachen.Sprache.T("Kalenderdatei speichern"),
                Filter = Sendezentrale.Sprachen.Sprache.T("Kalenderdatei (*.ics)") + "|*.ics",
                FileName = "streams.ics",
            };
            // ShowDialog returns a nullable bool; a cancel (false) or a null result ends the click
            // here.
            if (sicht.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // One timestamp and one list of entries feed both the file and the reported count
                // from Streamplan.Auswahl, so both are computed from the same moment.
                DateTime jetzt = DateTime.Now;
                List<Sendezentrale.Streams.Streamtermin> termine = this._datenbank.Streams();
                Sendezentrale.Streams.Streamplan.Schreiben(
                    Sendezentrale.Streams.Kalenderdatei.Bauen(termine, jetzt, Sendezentrale.Streams.Auftritt.Aus(this._einstellungen), this.Planung), sicht.FileName);
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Kalenderdatei gespeichert ({0} Termine): {1}", Sendezentrale.Streams.Streamplan.Auswahl(termine, jetzt).Count, sicht.FileName));
            }
            catch (Exception ex)
            {
                // Write or build errors are reported, and any file already chosen is left as the
                // write left it.
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Die Kalenderdatei liess sich nicht schreiben: {0}", ex.Message));
            }
        }

        /// <summary>Den Schnipsel auf zwei farbigen Flächen bei Seitenbreite und schmaler Spalte zeigen.</summary>
        private void EinbettVorschau_Click(object sender, RoutedEventArgs e)
        {
            bool baukasten = this.Baukasten;
            // For the Baukasten way, the preview loads the live Twitch schedule, so it is refused
            // without a Twitch id.
            if (baukasten && !Sendezentrale.Streams.Streameinbettung.IstTwitchKennung(this._einstellungen.TwitchBenutzerId))
            {
                this.Melden("Zuerst Twitch verbinden (⚙ Kanäle) — die Vorschau zeigt beim Baukasten deinen Twitch-Zeitplan.");
                return;
            }

            try
            {
                // The same temp folder is reused for every preview. WriteAllText and File.Copy
                // with overwrite replace the earlier files.
                string ordner = Path.Combine(Path.GetTempPath(), "sendezentrale-einbetten");
                Directory.CreateDirectory(ordner);
                DateTime jetzt = DateTime.Now;
                List<Sendezentrale.Streams.Streamtermin> termine = this._datenbank.Streams();
                Auftritt auftritt = Auftritt.Aus(this._einstellungen);

                string skriptName;
                // The Baukasten way needs only the product script. The webspace way writes the
                // built script, streams.json, and the images its selection refers to, in the same
                // layout as on the server.
                if (baukasten)
                {
                    File.WriteAllText(Path.Combine(ordner, "streams-kalender.js"), Sendezentrale.Streams.Streameinbettung.Produktskript());
                    skriptName = "streams-kalender.js";
                }
                else
                {
                    File.WriteAllText(Path.Combine(ordner, "streams-einbetten.js"),
                        Sendezentrale.Streams.Streameinbettung.Bauen(termine, jetzt, this._einstellungen.WebAdresse, auftritt, this.Planung, this.WebTabellen));
                    File.WriteAllText(Path.Combine(ordner, "streams.json"),
                        Sendezentrale.Streams.Streamplan.AlsJson(termine, jetzt, auftritt, this.Planung, this.WebTabellen));
                    // Only entries that Auswahl picks and that report HatBild are copied. Bild is
                    // treated as set whenever HatBild is true.
                    foreach (Sendezentrale.Streams.Streamtermin termin in Sendezentrale.Streams.Streamplan.Auswahl(termine, jetzt).Where(t => t.HatBild))
                    {
                        // Bildpfad uses '/' separators; these are converted so subfolders are
                        // created and addressed correctly on the local disk.
                        string ziel = Path.Combine(ordner, Sendezentrale.Streams.Streamplan.Bildpfad(termin).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                        File.Copy(termin.Bild!, ziel, true);
                    }

                    // Auch die Events des Plans bringen ihre Kalenderbilder mit.
                    string eventbilder = this._planungsablage.Eventbilderordner;
                    // Events of the plan are copied only when Eventbilder finds a calendar image
                    // for them in the event image folder.
                    foreach (Sendezentrale.Planung.Planevent ereignis in Sendezentrale.Streams.Streamplan.EventAuswahl(this.Planung, jetzt).Where(ev => Sendezentrale.Planung.Eventbilder.HatKalenderbild(eventbilder, ev)))
                    {
                        string ziel = Path.Combine(ordner, Sendezentrale.Streams.Streamplan.Kalenderbildpfad(ereignis).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                        File.Copy(Sendezentrale.Planung.Eventbilder.Kalenderbild(eventbilder, ereignis), ziel, true);
                    }

                    skriptName = "streams-einbetten.js";
                }
                // The element is taken from the first «<sendezentrale-streams» in the shown
                // snippet up to the end. If the text is missing, IndexOf returns -1, the range
                // start throws, and the catch below reports it.
                string element = this.EinbettCode.Text[this.EinbettCode.Text.IndexOf("<sendezentrale-streams", StringComparison.Ordinal)..].Trim();
                string seite = Path.Combine(ordner, "vorschau.html");
                File.WriteAllText(seite, Vorschauseite(skriptName, element));
                // UseShellExecute opens the HTML file with the system's default handler for that
                // file type.
                Process.Start(new ProcessStartInfo(seite) { UseShellExecute = true });
                this.Melden(baukasten
                    ? "Vorschau im Browser geöffnet — mit den Terminen, die jetzt in deinem Twitch-Zeitplan stehen."
                    : "Vorschau im Browser geöffnet — so sieht der Kalender auf deiner Webseite aus.");
            }
            catch (Exception ex)
            {
                this.Melden(Sendezentrale.Sprachen.Sprache.T("Die Vorschau liess sich nicht bauen: {0}", ex.Message));
            }
        }

        /// <summary>Die Vorschauseite: das Einbetten-Element zweimal auf der Seite, einmal in einer schmalen Spalte.</summary>
        internal static string Vorschauseite(string skript, string element)
        {
            // The script name and all headings are HTML-encoded, but the element is inserted
            // unchanged four times: full width and in a 320px column, on a light and a dark half.
            // The script is referenced by a relative name, so the page only works next to that
            // file. Below 760px the two halves stack into one column.
            return "<!doctype html>\n" +
                "<html lang=\"de\"><head><meta charset=\"utf-8\">\n" +
                "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
                $"<title>{WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.T("Stream-Kalender — Vorschau"))}</title>\n" +
                "<style>\n" +
                "  body{margin:0;font-family:'Segoe UI',system-ui,sans-serif;display:grid;grid-template-columns:1fr 1fr;min-height:100vh}\n" +
                "  section{padding:32px}\n" +
                "  .hell{background:#f5f6f8;color:#14181d}\n" +
                "  .dunkel{background:#12161c;color:#e6edf3}\n" +
                "  h1{font-size:13px;letter-spacing:.08em;text-transform:uppercase;opacity:.6;margin:0 0 18px;font-weight:700}\n" +
                "  .spalte{max-width:320px;margin-top:36px}\n" +
                "  @media (max-width:760px){ body{grid-template-columns:1fr} section{padding:20px 16px} }\n" +
                "</style>\n" +
                $"<script src=\"{WebUtility.HtmlEncode(skript)}\" defer></script>\n" +
                "</head><body>\n" +
                "  <section class=\"hell\">\n" +
                $"    <h1>{WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.T("Auf hellem Grund"))}</h1>\n" +
                $"    {element}\n" +
                $"    <div class=\"spalte\"><h1>{WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.T("Schmale Spalte"))}</h1>{element}</div>\n" +
                "  </section>\n" +
                "  <section class=\"dunkel\">\n" +
                $"    <h1>{WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.T("Auf dunklem Grund"))}</h1>\n" +
                $"    {element}\n" +
                $"    <div class=\"spalte\"><h1>{WebUtility.HtmlEncode(Sendezentrale.Sprachen.Sprache.T("Schmale Spalte"))}</h1>{element}</div>\n" +
                "  </section>\n" +
                "</body></html>";
        }

        /// <summary>
        /// Der Takt des Designs: die Einblendungen der Live-Szene — nur, wenn OBS verbunden ist.
        /// </summary>
        private void EinblendungenEinrichten()
        {
            // The tick handler is async, so a new tick can arrive while the previous one is still
            // awaiting OBS. _einblendSchaltet covers only the switching part.
            this._einblendTakt.Tick += async (_, _) => await this.EinblendTaktAsync();
            this._einblendTakt.Start();
        }

        /// <summary>Eine Sekunde der Einblendplanung.</summary>
        private async Task EinblendTaktAsync()
        {
            // Live time is measured from the real gap between ticks, not from the timer interval.
            // The first tick counts 1 second, and later gaps are clamped to 0–5. A 12-second stall
            // adds 5; a clock set backwards adds 0.
            DateTime jetzt = DateTime.Now;
            double sekunden = this._einblendZuletzt == default
                ? 1
                : Math.Clamp((jetzt - this._einblendZuletzt).TotalSeconds, 0, 5);
            // The timestamp is updated before the switching check. Time spent while an insertion
            // is being switched is therefore dropped, not added later.
            this._einblendZuletzt = jetzt;

            if (this._einblendSchaltet)
            {
                return;
            }

            Streamtermin? sendung = this._sendung;
            // A design is looked up only while a broadcast exists, a stream or a recording is
            // active, and OBS reports a connection.
            Overlaydesign? design = sendung != null && (this._streamAktiv || this._aufnahmeSendung) && this._obs?.Verbunden == true
                ? this.DesignFuer(sendung)
                : null;
            // If a broadcast still exists but no design applies, for example when OBS drops, the
            // plan and its live seconds are kept for later. Only without a broadcast are the plan
            // and any running insertion discarded.
            if (sendung == null || design == null)
            {
                // Ohne Sendung ist der Plan beendet.
                if (this._sendung != null)
                {
                    this.EinblendzeileZeigen(null);
                }
                else
                {
                    this._einblendplan = null;
                    this._einblendungLaeuft = null;
                    this.EinblendzeileZeigen(null);
                }

                return;
            }

            // A new plan is made when the design name or the broadcast Kennung changes. The live
            // seconds then restart at 0, so insertions count from the new start.
            if (this._einblendplan == null || this._einblendDesign != design.Name || this._einblendSendung != sendung.Kennung)
            {
                this._einblendplan = new Einblendplan(design.Szenen);
                this._einblendDesign = design.Name;
                this._einblendSendung = sendung.Kennung;
                this._liveSekunden = 0;
                this._einblendungLaeuft = null;
            }

            // A plan without insertions only hides the status line.
            if (this._einblendplan.Leer)
            {
                this.EinblendzeileZeigen(null);
                return;
            }

            // While an insertion runs, live seconds do not grow, and the return below skips the
            // due check. No second insertion can start on top of one.
            if (this._einblendungLaeuft != null)
            {
                // Schaltet irgendwer weg, ist die Einblendung vorbei — egal wohin.
                if (!Gleich(this._aktiveSzene, this._einblendungLaeuft.Value.Szene.Name.Trim()))
                {
                    this._einblendungLaeuft = null;
                }
                else if (this._endeLaeuft || this._ablaufLaeuft || this._mehrspielWechselLaeuft)
                {
                    // Ein Ablauf schaltet selbst — die Einblendung ist damit vorbei.
                    this._einblendungLaeuft = null;
                }
                else if (this._einblendungLaeuft.Value.Bis is { } bis && jetzt >= bis)
                {
                    (Designszene szene, string zurueck, DateTime? _) = this._einblendungLaeuft.Value;
                    await this.SchaltenAsync(zurueck, Sendezentrale.Sprachen.Sprache.T("Einblendung «{0}» vorbei — zurück in «{1}».", szene.Name, zurueck));
                    this._einblendungLaeuft = null;
                }

                this.EinblendzeileZeigen(design);
                return;
            }

            // Die Live-Zeit zählt nur, solange die Live-Szene läuft und kein Ablauf schaltet.
            if (!this.IstLive(design) || this._ablaufLaeuft || this._endeLaeuft || this._mehrspielWechselLaeuft)
            {
                this.EinblendzeileZeigen(design);
                return;
            }

            this._liveSekunden += sekunden;
            // Faellig decides from the accumulated live seconds alone whether a scene is due on
            // this tick.
            Designszene? faellig = this._einblendplan.Faellig(this._liveSekunden);
            if (faellig != null)
            {
                await this.EinblendenAsync(faellig);
            }

            this.EinblendzeileZeigen(design);
        }

        /// <summary>Live ist die aktive Szene, wenn sie im Design die Rolle «live» trägt oder die Live-Szene des Stils ist.</summary>
        private bool IstLive(Overlaydesign design)
        {
            // Both checks trim the names and compare them with Gleich. A blank Liveszene of the
            // style never counts as live.
            if (design.Szenen.Any(s => s.Rolle == "live" && Gleich(s.Name.Trim(), this._aktiveSzene)))
            {
                return true;
            }

            Sendezentrale.Streams.Streamstil? stil = this._sendungStil;
            return stil != null && stil.Liveszene.Trim().Length > 0 && Gleich(stil.Liveszene.Trim(), this._aktiveSzene);
        }

        /// <summary>Die Einblendung hat ihre Zeit erreicht: hinschalten und merken, wohin zurück.</summary>
        private async Task EinblendenAsync(Designszene szene)
        {
            // Without OBS or a plan there is nothing to switch, and the guard flag stays
            // untouched.
            if (this._obs == null || this._einblendplan == null)
            {
                return;
            }

            string name = szene.Name.Trim();
            // The flag makes overlapping ticks return early until the OBS calls below have
            // finished; the finally block clears it in every case.
            this._einblendSchaltet = true;
            try
            {
                // The scene is marked done before OBS is asked. A missing scene or a failed switch
                // is then recorded the same way as one that was shown.
                this._einblendplan.Erledigt(szene, this._liveSekunden);
                if (!await this._obs.SzeneExistiertAsync(name))
                {
                    this.RegieMelden(Sendezentrale.Sprachen.Sprache.T("Einblendung: Die Szene «{0}» gibt es in OBS nicht — «Erstellen» in «01 Design» legt sie an.", name));
                    return;
                }

                // The return target is the scene active before the switch. _aktiveSzene is updated
                // right after, so the next tick's comparison sees the insertion scene as active.
                string zurueck = this._aktiveSzene;
                await this._obs.SzeneSetzenAsync(name);
                this._aktiveSzene = name;
                // A duration of zero or less gives no end time, and the insertion stays until
                // someone switches away.
                this._einblendungLaeuft = (szene, zurueck, szene.Sekunden <= 0 ? null : DateTime.Now.AddSeconds(szene.Sekunden));
                this.RegieMelden(szene.Sekunden > 0
                    ? Sendezentrale.Sprachen.Sprache.T("Einblendung: «{0}» für {1} s.", name, szene.Sekunden)
                    : Sendezentrale.Sprachen.Sprache.T("Einblendung: «{0}» — bis du weiterschaltest.", name));
            }
            catch (Exception ex)
            {
                this.RegieMelden(Sendezentrale.Sprachen.Sprache.T("Einblendung «{0}»: {1}", name, ex.Message));
            }
            finally
            {
                this._einblendSchaltet = false;
            }
        }
    }
}
