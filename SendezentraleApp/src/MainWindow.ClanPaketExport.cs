/*
 * Builds a modal export dialog in code, then writes a clan package from the parts the user picks.
 * The Ok handler checks the two password boxes and asks for a target file. It then packs the
 * chosen design and styles into temporary files inside a fresh temp folder, off the UI thread. It
 * passes those paths and the selection to Clanpaket.Schreiben and deletes the temp folder whether
 * writing worked or not. A local flag set by the handler carries success out after the modal
 * window closes, so the method returns true only when a package was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Sendezentrale.App
{
    public partial class MainWindow : Window
    {
        /// <summary>Clan-Paket anlegen: fragt Design, Stile, Seite, Discord, Kalender, Serien und Events ab,
        /// packt Design und Stile in einen Zwischenordner und schreibt daraus das Paket, auf Wunsch mit Kennwort.</summary>
        private bool ClanPaketExportieren()
        {
            var text = Foreground;
            var inhalt = new StackPanel { Margin = new Thickness(20) };
            var fenster = new Window
            {
                Title = Sprache.T("Clan-Paket"),
                Owner = this,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background,
                Content = new ScrollViewer { Content = inhalt, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 }
            };
            // Captured by the Ok handler; ShowDialog blocks until the window closes, so the return
            // statement reads the final value.
            var geschrieben = false;

            // Every checkbox gets a localized label and starts checked unless the caller passes
            // false.
            CheckBox Haken(string beschriftung, bool an = true) => new CheckBox
            {
                Content = Sprache.T(beschriftung),
                IsChecked = an,
                Foreground = text,
                Margin = new Thickness(0, 3, 0, 3)
            };

            void Ueberschrift(string s) => inhalt.Children.Add(new TextBlock
            {
                Text = Sprache.T(s).ToUpperInvariant(),
                Style = (Style)FindResource("Feldname"),
                Margin = new Thickness(0, 12, 0, 4)
            });

            Ueberschrift("Design");
            var design = new ComboBox();
            design.Items.Add(new ComboBoxItem { Content = Sprache.T("Kein Design") });
            if (OverlayGewaehlt is { } gewaehltesDesign)
                design.Items.Add(new ComboBoxItem { Content = gewaehltesDesign.Name, Tag = gewaehltesDesign });
            // Selects the last item, which is the current design when one exists (index 1 of 2),
            // otherwise "Kein Design" (index 0 of 1).
            design.SelectedIndex = design.Items.Count - 1;
            inhalt.Children.Add(design);

            Ueberschrift("Inhalt");
            var stile = Haken("Stile und Bildsprachen");
            var seite = Haken("Besucherseite");
            var discord = Haken("Discord-Angaben");
            var kalender = Haken("Kalender");
            inhalt.Children.Add(stile);
            inhalt.Children.Add(seite);
            inhalt.Children.Add(discord);
            inhalt.Children.Add(kalender);

            // Each series box is paired with its Kennung so the checked identifiers can be read
            // back at write time; a box starts checked when the series is already listed in
            // Clan.Seite.Serien.
            var serien = Planung.Serien.Select(s => (Haken(Sprache.T("Serie «{0}»", s.Name), Clan.Seite.Serien.Contains(s.Kennung)), s.Kennung)).ToList();
            if (serien.Count > 0)
            {
                Ueberschrift("Serien");
                foreach (var (haken, _) in serien) inhalt.Children.Add(haken);
            }

            // Event boxes always start unchecked, unlike series.
            var events = Planung.Events.Select(e => (Haken(Sprache.T("Event «{0}»", e.Titel), false), e.Kennung)).ToList();
            if (events.Count > 0)
            {
                Ueberschrift("Events");
                foreach (var (haken, _) in events) inhalt.Children.Add(haken);
            }

            Ueberschrift("Kennwort");
            var geheim = Haken("Zugangsdaten mit Kennwort schützen", false);
            var kennwort = new PasswordBox { Margin = new Thickness(0, 3, 0, 3) };
            var kennwort2 = new PasswordBox { Margin = new Thickness(0, 3, 0, 3) };
            var stand = new TextBlock { Foreground = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            inhalt.Children.Add(geheim);
            inhalt.Children.Add(kennwort);
            inhalt.Children.Add(kennwort2);
            inhalt.Children.Add(stand);

            var ok = new Button { Content = Sprache.T("Paket schreiben"), IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            var abbrechen = new Button { Content = Sprache.T("Abbrechen"), IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
            var knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            knoepfe.Children.Add(ok);
            knoepfe.Children.Add(abbrechen);
            inhalt.Children.Add(knoepfe);

            ok.Click += async (_, _) =>
            {
                // The minimum length applies only when protection is ticked, but the match check
                // below always runs, so differing text in the two boxes blocks writing even
                // without protection.
                if (geheim.IsChecked == true && kennwort.Password.Length < 6)
                {
                    stand.Text = Sprache.T("Das Paket-Kennwort braucht mindestens 6 Zeichen.");
                    return;
                }
                if (kennwort.Password != kennwort2.Password)
                {
                    stand.Text = Sprache.T("Die beiden Kennwörter sind nicht gleich.");
                    return;
                }
                // A blank or whitespace-only clan name falls back to "Clan" for the suggested file
                // name.
                var name = Clan.Name.Trim().Length > 0 ? Clan.Name.Trim() : "Clan";
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Sprache.T("Clan-Paket speichern"),
                    FileName = Overlaydesign.Dateikennung(name) + ".szclan",
                    Filter = Sprache.T("Clan-Paket (*{0})|*{0}", ".szclan")
                };
                // Cancelling the save dialog returns with the export dialog still open and nothing
                // created.
                if (dialog.ShowDialog(fenster) != true) return;
                // Disabled during the async work so a second click cannot start a parallel export;
                // only the failure path enables it again, because success closes the window.
                ok.IsEnabled = false;
                stand.Text = Sprache.T("Schreibe das Paket …");
                // A GUID in "N" format (32 hex digits) gives each export its own subfolder under a
                // shared temp parent.
                var zwischenordner = Path.Combine(Path.GetTempPath(), "sendezentrale-clanpaket", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(zwischenordner);
                try
                {
                    string? designDatei = null;
                    string? stilDatei = null;
                    if (design.SelectedItem is ComboBoxItem { Tag: Overlaydesign gewaehlt })
                    {
                        designDatei = Path.Combine(zwischenordner, "design.szdesign");
                        // Kopie is called on the UI thread before Task.Run, so the background
                        // packing receives its result instead of reading gewaehlt.
                        var fest = gewaehlt.Kopie(gewaehlt.Name, gewaehlt.Spiel);
                        await Task.Run(() => Designpaket.Packen(fest, Overlayserver.Rahmenordner, designDatei));
                    }
                    if (stile.IsChecked == true)
                    {
                        stilDatei = Path.Combine(zwischenordner, "stile.szstile");
                        // Styles, image languages and folder settings are gathered on the UI
                        // thread; only the packing itself runs in the background.
                        var alle = AlleStile.Select(s => s.Kopie()).ToList();
                        var sprachen = AlleBildsprachen.Select(b => b.Kopie()).ToList();
                        var streaming = _einstellungen.StreamingOrdner.Trim();
                        await Task.Run(() => Stilpaket.Packen(stilDatei, alle, sprachen, streaming, _einstellungen.Musikordner));
                    }
                    // Flags go in the order page, Discord, password protection, calendar; Item1 is
                    // the checkbox and Item2 the Kennung, so only checked series and events are
                    // exported.
                    var auswahl = new Clanpaket.Auswahl(seite.IsChecked == true, discord.IsChecked == true, geheim.IsChecked == true, kalender.IsChecked == true,
                        serien.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList(),
                        events.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList());
                    var ziel = dialog.FileName;
                    // Read from the PasswordBox on the UI thread, because the lambda runs on a
                    // pool thread; whether it is used is signalled by the protection flag inside
                    // auswahl.
                    var pw = kennwort.Password;
                    await Task.Run(() => Clanpaket.Schreiben(ziel, _einstellungen, Planung, auswahl, pw, designDatei, stilDatei));
                    geschrieben = true;
                    Melden(Sprache.T("Clan-Paket «{0}» geschrieben — teile die Datei, das Paket-Kennwort sagst du persönlich.", Path.GetFileName(ziel)));
                    // Setting DialogResult closes the modal window, which lets ShowDialog below
                    // return.
                    fenster.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // On failure the dialog stays open with the message, and the button is enabled
                    // again so the user can retry.
                    stand.Text = Sprache.T("Das Paket liess sich nicht schreiben: {0}", ex.Message);
                    ok.IsEnabled = true;
                }
                finally
                {
                    // Runs after success and failure alike; a failed delete is swallowed so it
                    // cannot replace the export's own outcome or message.
                    try { Directory.Delete(zwischenordner, true); } catch (Exception) { }
                }
            };

            fenster.ShowDialog();
            return geschrieben;
        }
    }
}
