/*
 * Opens the «Siegerbild» window. Zeigen hands every argument to a new Sitzung, which holds the
 * controls and state for as long as the window is open. Sitzung.Zeigen builds the form section by
 * section from the Siegerbildwahl and previews any PNGs already built for the run. The build,
 * Discord and short buttons all run through Arbeiten, and Discord and short reuse the last build
 * or build first. Pressing Close or closing the window writes the inputs back into the choice and
 * calls speichern. BilderZeigen and Ordnerzeigen are shared helpers that hand files and folders to
 * the Windows shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sendezentrale.Planung;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Fenster «Siegerbild» — Vorlagen zur Wahl (klassisch 16:9 und Story 9:16), Farben,
/// Hintergrund, und der Bau-Knopf zeigt das Ergebnis.</summary>
public static partial class Siegerbildfenster
{
    /// <summary><paramref name="sammeln"/> liest die Daten aus dem offenen Bericht.
    /// <paramref name="zielordner"/> ist der Bilderordner des Plans (der des Laufs).
    /// <paramref name="wege"/> sind die Auslieferungswege des Fensters.</summary>
    public static void Zeigen(Window besitzer, string titel,
        Func<string, string?, Siegerdaten> sammeln, Siegerbildwahl wahl, string datenordner,
        string zielordner, Action speichern, Siegerwege wege)
    {
        // Each opening gets a fresh Sitzung, so only what the caller keeps in wahl and behind
        // speichern survives from one opening to the next.
        new Sitzung(sammeln, wahl, datenordner, zielordner, speichern, wege).Zeigen(besitzer, titel);
    }

    /// <summary>Bilder als Vorschau — klickbar: öffnet das eigene Bildbetrachten der Windows.</summary>
    private static void BilderZeigen(WrapPanel ziel, Brush linie, IReadOnlyList<string> pfade)
    {
        // Clearing first makes a rebuild replace the previous preview instead of appending to it.
        ziel.Children.Clear();
        foreach (string pfad in pfade)
        {
            BitmapImage bild;
            try
            {
                bild = new BitmapImage();
                bild.BeginInit();
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache makes a PNG
                // rebuilt at the same path be read again rather than taken from the WPF image
                // cache.
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 240 pixels high keeps the previews small in memory, and the width
                // follows the aspect ratio.
                bild.DecodePixelHeight = 240;
                bild.UriSource = new Uri(pfad);
                bild.EndInit();
            }
            catch (Exception)
            {
                // A file that cannot be opened or decoded is left out, and the remaining images
                // still show.
                continue;
            }
            // After decoding, a 1080×1920 story image is 135×240, so it counts as portrait and
            // gets a 112×200 box. A 1920×1080 image is 427×240 and gets 200×112. Uniform fits
            // either image inside its box without distortion.
            bool hoch = bild.PixelHeight > bild.PixelWidth;
            var image = new Image { Source = bild, Width = hoch ? 112 : 200, Height = hoch ? 200 : 112, Stretch = Stretch.Uniform };
            var rahmen = new Border
            {
                Child = image, Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top, BorderBrush = linie, BorderThickness = new Thickness(1),
                ToolTip = Path.GetFileName(pfad),
            };
            // A click opens the file in its associated Windows program through shell execute. A
            // Win32Exception, such as a missing handler, is swallowed, so the click does nothing.
            rahmen.MouseLeftButtonUp += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true }); }
                catch (Win32Exception) { }
            };
            ziel.Children.Add(rahmen);
        }
    }

    /// <summary>Öffnet den Ordner im Explorer — mit <paramref name="auswaehlen"/> ist die Datei markiert.</summary>
    private static void Ordnerzeigen(string pfad, bool auswaehlen = true)
    {
        try
        {
            // With auswaehlen, explorer receives /select,"path" and opens the parent folder with
            // the file marked. Otherwise it opens the quoted path itself. The quotes keep paths
            // with spaces in one piece.
            Process.Start(new ProcessStartInfo("explorer.exe",
                auswaehlen ? "/select,\"" + pfad + "\"" : "\"" + pfad + "\"") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    /// <summary>Zustand eines offenen Fensters «Siegerbild».</summary>
    private sealed partial class Sitzung
    {
        /// <summary>
        /// Called with (our car name, class or null), this returns the results data from the open
        /// report that the window shows and builds.
        /// </summary>
        private readonly Func<string, string?, Siegerdaten> sammeln;
        private readonly Siegerbildwahl wahl;
        private readonly string datenordner;
        private readonly string zielordner;
        private readonly Action speichern;
        private readonly Siegerwege wege;
        /// <summary>
        /// These are null! until Zeigen creates them. The methods in the other partial files assume
        /// Zeigen has already run.
        /// </summary>
        private Planformular f = null!;
        private string vorlagenordner = string.Empty;
        private string platzhalter = string.Empty;
        /// <summary>
        /// This is the run subfolder under zielordner. It is set from the initial data and set
        /// again after each build from the data actually built.
        /// </summary>
        private string ordner = string.Empty;
        private StackPanel vorlagenliste = null!;
        private ComboBox unser = null!;
        private ComboBox klassen = null!;
        private TextBox fahrer = null!;
        private TextBox akzent = null!;
        private TextBox hintergrund = null!;
        private CheckBox nachBestaetigen = null!;
        private CheckBox discord = null!;
        private CheckBox webseite = null!;
        private CheckBox alsShort = null!;
        private Button bauen = null!;
        private Button discordKnopf = null!;
        private Button shortKnopf = null!;
        private WrapPanel vorschau = null!;
        private Brush linie = null!;
        /// <summary>
        /// This mirrors whether the short for this run is already queued. Aussehen reads it to keep
        /// the short button disabled.
        /// </summary>
        private bool shortDa;
        /// <summary>
        /// This holds the output of the last build in this session. Discord and short use it
        /// instead of building again. It is null until a build succeeds.
        /// </summary>
        private List<Siegerbildergebnis>? letzte;
        private Siegerdaten? letzteDaten;

        public Sitzung(Func<string, string?, Siegerdaten> sammeln, Siegerbildwahl wahl, string datenordner,
            string zielordner, Action speichern, Siegerwege wege)
        {
            this.sammeln = sammeln;
            this.wahl = wahl;
            this.datenordner = datenordner;
            this.zielordner = zielordner;
            this.speichern = speichern;
            this.wege = wege;
        }

        public void Zeigen(Window besitzer, string titel)
        {
            f = new Planformular(besitzer, titel, 760);
            vorlagenordner = Siegerbildablage.Ordner(datenordner);
            // The first collection uses the saved car name and no class, so it supplies the field,
            // the class list and the suggested class.
            var erste = sammeln(wahl.UnserName, null);

            f.Abschnitt("Daten");
            // Unser Auto = welches Auto im Ergebnis eures ist — Vorschlag aus den eigenen Namen.
            var unserNamen = new[] { ("", Sprache.T("— von selbst —")) }
                .Concat(erste.Feld.Select(z => (z.Name, $"P{z.Platz} · {z.Name}"))).ToArray();
            // The empty first key stands for the automatic choice. The preselection is the car the
            // data recognised as ours, or that empty entry when there is none.
            unser = Planformular.Auswahl(unserNamen, erste.Wir?.Name ?? string.Empty, 320);
            unser.HorizontalAlignment = HorizontalAlignment.Left;
            f.Zeile(Sprache.T("Unser Auto"), unser,
                Sprache.T("Welches Auto im Ergebnis eures ist. Vorschlag aus deinen Namen im Spiel; " +
                          "die Wahl bleibt für die nächsten Läufe."));

            // With no classes, DefaultIfEmpty supplies a single entry with an empty key labelled
            // «alle», so the box is never empty.
            klassen = Planformular.Auswahl(erste.Klassen.Select(k => (k, k)).DefaultIfEmpty((string.Empty, Sprache.T("alle"))),
                erste.Klasse, 200);
            // With zero or one class there is nothing to choose, so the box is only enabled for
            // two or more classes.
            klassen.IsEnabled = erste.Klassen.Count > 1;
            klassen.HorizontalAlignment = HorizontalAlignment.Left;
            f.Zeile(Sprache.T("Klasse"), klassen, Sprache.T("Welche Klasse auf dem Bild steht — Podium, Liste und Meisterschaft."));

            fahrer = Planformular.Feld(wahl.Fahrertext, 360);
            fahrer.HorizontalAlignment = HorizontalAlignment.Left;
            f.Zeile(Sprache.T("Fahrer im Bild"), fahrer,
                Sprache.T("Wie eure Fahrer auf dem Bild stehen, mehrere mit & getrennt. " +
                          "Leer = aus dem Ergebnis (bei LMU alle, die im Auto sassen)."));

            f.Abschnitt("Vorlagen");
            vorlagenliste = new StackPanel();
            f.Breit(vorlagenliste);

            // The placeholder text is built here, one «name — description» line each, because
            // VorlagenListe appends it to every copy button's tooltip.
            platzhalter = string.Join(Environment.NewLine,
                Siegerbild.Platzhalter().Select(p => p.Item1 + "  —  " + p.Item2));
            VorlagenListe();

            f.Abschnitt("Aussehen");
            akzent = Planformular.Feld(wahl.Akzent, 110);
            f.Zeile(Sprache.T("Akzentfarbe"), f.Reihe(akzent, f.Leisetext(Sprache.T("leer = {0}", "#8B7CF6"))),
                Sprache.T("Farbe für Marke, Streckenumriss und eure Zeile, als #RRGGBB."));

            hintergrund = Planformular.Feld(wahl.Hintergrund, 360);
            var waehlen = new Button { Content = "…", Padding = new Thickness(10, 1, 10, 1), ToolTip = Sprache.T("Bild wählen") };
            waehlen.Click += (_, _) =>
            {
                // The dialog only puts the chosen path into the text box. Whether the file exists
                // is checked again in Uebernehmen.
                var d = new OpenFileDialog { Filter = Sprache.T("Bilder") + "|*.png;*.jpg;*.jpeg;*.webp", CheckFileExists = true };
                if (d.ShowDialog(f.Fenster) == true)
                    hintergrund.Text = d.FileName;
            };
            f.Zeile(Sprache.T("Hintergrund"), f.Reihe(hintergrund, waehlen),
                Sprache.T("Ein eigenes Bild hinter allen Vorlagen, abgedunkelt. Leer = dunkler Verlauf."));

            f.Abschnitt("Nach dem Bestätigen");
            nachBestaetigen = Planformular.Haken(Sprache.T("Bilder gleich bauen"), wahl.NachBestaetigen,
                Sprache.T("Baut die eingeschalteten Vorlagen, sobald ein Ergebnis bestätigt ist — nur " +
                          "in den Bildordner, nichts geht hinaus."));
            discord = Planformular.Haken(Sprache.T("Erstes Bild an Discord (Kanal «Ergebnis»)"), wahl.AnDiscord,
                wege.Discord == null ? Sprache.T("Kein Discord-Kanal für Ergebnisse eingerichtet (⚙ Kanäle).")
                    : Sprache.T("Schickt das erste gebaute Bild in den Ergebnis-Kanal."));
            // Without a Discord route the checkbox stays disabled. Its tooltip explains why.
            discord.IsEnabled = wege.Discord != null;
            webseite = Planformular.Haken(Sprache.T("Auf die Webseite (beim Lauf)"), wahl.AnWebseite,
                Sprache.T("Die gebauten Bilder stehen auf der Webseite beim Lauf der Serie — beim " +
                          "nächsten Nachziehen des Plans."));
            alsShort = Planformular.Haken(Sprache.T("Story als Short (YouTube)"), wahl.AlsShort,
                Sprache.T("Macht aus dem Story-Bild einen Short von {0} Sekunden und reiht ihn in die " +
                          "YouTube-Warteschlange ein — je Lauf einmal.", 8));
            f.Breit(f.Reihe(nachBestaetigen, discord));
            f.Breit(f.Reihe(webseite, alsShort));

            vorschau = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            f.Breit(vorschau);
            // The brush must be fetched before the preview below and before any build, because
            // BilderZeigen draws every frame with it.
            linie = (Brush)besitzer.FindResource("LineBrush");

            // Bilder, die unter diesem Ergebnis schon gebaut sind, gleich zeigen.
            ordner = Path.Combine(zielordner, Siegerbild.Laufordner(erste));
            // A folder that does not exist yet gives an empty preview. Otherwise its PNGs are
            // shown sorted by path.
            BilderZeigen(vorschau, linie, Directory.Exists(ordner)
                ? Directory.GetFiles(ordner, "*.png").OrderBy(p => p).ToList() : new List<string>());

            bauen = new Button { Content = Sprache.T("Bilder bauen"), Padding = new Thickness(16, 8, 16, 8),
                Style = (Style)besitzer.FindResource("Hauptknopf"), IsDefault = true };
            discordKnopf = new Button { Content = Sprache.T("An Discord"), Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0), IsEnabled = wege.Discord != null,
                ToolTip = wege.Discord == null ? Sprache.T("Kein Discord-Kanal für Ergebnisse eingerichtet (⚙ Kanäle).")
                    : Sprache.T("Schickt das erste Bild jetzt in den Ergebnis-Kanal (baut vorher, " +
                                "wenn noch nichts gebaut ist).") };
            // Disabled-Tooltips bleiben aus — «Kein Discord-Kanal» erklärt den grauen Knopf.
            ToolTipService.SetShowOnDisabled(discordKnopf, true);
            shortKnopf = new Button { Content = Sprache.T("Als Short"), Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0), IsEnabled = !wege.ShortSchonDa,
                ToolTip = wege.ShortSchonDa ? Sprache.T("Der Short zu diesem Lauf ist schon eingereiht.")
                    : Sprache.T("Reiht das Story-Bild jetzt als Short in die YouTube-Warteschlange ein — je Lauf einmal.") };
            ToolTipService.SetShowOnDisabled(shortKnopf, true);
            var offnen = new Button { Content = Sprache.T("Ordner öffnen"), Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0) };
            var zu = new Button { Content = Sprache.T("Schliessen"), IsCancel = true, Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0) };
            // These resets tie the session state to this opening: nothing is built yet, the data
            // is the initial collection, and the short state comes from the route.
            letzte = null;
            letzteDaten = erste;
            shortDa = wege.ShortSchonDa;
            // Arbeiten locks the buttons while the build runs and shows any exception in the hint
            // line.
            bauen.Click += async (_, _) => await Arbeiten(async () => { await BauenAsync(); });
            discordKnopf.Click += async (_, _) => await Arbeiten(async () =>
            {
                if (wege.Discord == null)
                    return;
                // If nothing has been built yet, this builds now. BauenAsync returns null on
                // invalid input or when no template is enabled, and then nothing is sent.
                var ausgabe = letzte ?? await BauenAsync();
                // This takes the first template in build order that produced a file. Skipped
                // templates have a null Pfad.
                var erstes = ausgabe?.FirstOrDefault(e => e.Pfad != null)?.Pfad;
                if (erstes == null)
                    return;
                await wege.Discord(erstes);
                f.Hinweis.Text = Sprache.T("Siegerbild an Discord geschickt: {0}", Path.GetFileName(erstes));
            });
            shortKnopf.Click += async (_, _) => await Arbeiten(async () =>
            {
                // Der Short kommt aus dem Story-Bild — das erste passende genügt.
                var ausgabe = letzte ?? await BauenAsync();
                if (ausgabe == null)
                    return;
                // Only a successfully built Story-format image can become a short. Landscape
                // results are passed over.
                var story = ausgabe.FirstOrDefault(e => e.Pfad != null
                    && e.Vorlage.Format == Wochenplanformat.Story)?.Pfad;
                if (story == null)
                {
                    f.Hinweis.Text = Sprache.T("Für den Short fehlt ein Bild im Story-Format — " +
                                               "eine Story-Vorlage einschalten.");
                    return;
                }
                f.Hinweis.Text = Sprache.T("Baue den Short …");
                // The route's returned text replaces the progress message. letzteDaten is the
                // initial data or the data of the last build.
                f.Hinweis.Text = await wege.Short(letzteDaten!, story);
                // Querying again keeps the short button disabled once queued, because Arbeiten's
                // finally calls Aussehen(false), which reads shortDa.
                shortDa = wege.ShortDa();
            });
            offnen.Click += (_, _) =>
            {
                // Der Laufordner gibt es erst nach dem Bau; davor den Bilderordner des Laufs öffnen —
                // er ist die Wurzel, unter die der Laufordner fällt.
                Directory.CreateDirectory(Directory.Exists(ordner) ? ordner : zielordner);
                Ordnerzeigen(Directory.Exists(ordner) ? ordner : zielordner, auswaehlen: false);
            };
            // If the input is invalid, Uebernehmen returns its message before changing wahl, and
            // both handlers ignore that message.
            zu.Click += (_, _) => Uebernehmen();
            f.Fenster.Closing += (_, _) => Uebernehmen();

            f.Knoepfe.Children.Add(bauen);
            f.Knoepfe.Children.Add(discordKnopf);
            f.Knoepfe.Children.Add(shortKnopf);
            f.Knoepfe.Children.Add(offnen);
            f.Knoepfe.Children.Add(zu);
            // The height limit of the work area minus 180 lets the form scroll while the hint and
            // buttons, added after it, stay on screen.
            f.Inhalt.Children.Add(new ScrollViewer { Content = f.Raster, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 180 });
            f.Inhalt.Children.Add(f.Hinweis);
            f.Inhalt.Children.Add(f.Knoepfe);
            f.Fenster.Content = f.Inhalt;
            Dialogzeige.Zeigen(f.Fenster);
        }
    }
}
