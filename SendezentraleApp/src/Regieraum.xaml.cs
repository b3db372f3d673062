/*
 * Gathers the main window's shared fixed settings and small helpers, along with the row classes
 * that turn recordings, clips and detection events into display text. The settings are static HTTP
 * clients with fixed timeouts, brushes, wait intervals, layout blocks and the table of path
 * fields. The helpers build WPF controls, copy highlight state, check OBS scene names, read JSON
 * properties and format bitrates. Everything here is static or reads instance state through other
 * members of the window, so the helpers can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.Erkennung;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared converter instance that adds 6 to every double it receives; non-double values
        /// pass through unchanged.
        /// </summary>
        private static readonly MainWindow.PlusWandler Plus6 = new MainWindow.PlusWandler(6);

        /// <summary>
        /// One static client reused for every request, so each call gets the same 2-second timeout.
        /// </summary>
        private static readonly HttpClient DashHttp = new() { Timeout = TimeSpan.FromSeconds(2) };
        private static readonly System.Windows.Media.SolidColorBrush DashFarbe =
            new(System.Windows.Media.Color.FromRgb(0x39, 0xD9, 0x8A));

        private static readonly int[] Ablauf = { 1, 2, 6, 7, 8 };
        private static readonly int[] Erweitert = { 3, 4, 5 };

        /// <summary>
        /// Built with the default string comparer, so lookups are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> NurWebspace = new()
        {
            "WebServer", "WebBenutzer", "WebKennwortGeschuetzt", "WebZielordner", "StreamQuelle", "WebQuelle",
        };

        /// <summary>
        /// Each brush is created once through Eingefroren and shared by every row that uses it.
        /// </summary>
        private static readonly System.Windows.Media.Brush ErkGruen = Eingefroren(System.Windows.Media.Color.FromRgb(0x3F, 0xB6, 0x8B));
        private static readonly System.Windows.Media.Brush ErkGelb = Eingefroren(System.Windows.Media.Color.FromRgb(0xF2, 0xB8, 0x4B));

        /// <summary>
        /// Pairs each counting mode with its German label.
        /// </summary>
        private static readonly (Zaehlweise Weise, string Text)[] ErkZaehlweisen =
        {
            (Zaehlweise.Runde, "ab Beginn der Runde / des Rennens"),
            (Zaehlweise.Aufnahme, "ab Beginn der Aufnahme"),
            (Zaehlweise.Video, "ab Beginn des Videos"),
        };

        /// <summary>
        /// Each service has its own client, so each keeps its own timeout: 2 s here and 20 s for
        /// Discord.
        /// </summary>
        private static readonly HttpClient SimdashHttp = new() { Timeout = TimeSpan.FromSeconds(2) };
        private static readonly TimeSpan TwitchAbstand = TimeSpan.FromSeconds(30);
        private static readonly HttpClient DiscordHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly TimeSpan StartGeduld = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan EndeGeduld = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Each entry holds an id, a placeholder text, a width and a height; a \n in the text
        /// splits it over two lines, and "sozial" has no text at all.
        /// </summary>
        private static readonly (string Kennung, string Text, double Breite, double Hoehe)[] Bausteine =
        {
            ("startkarte", "Startkarte\n04:12", 290, 106),
            ("pausenkarte", "Pausentext", 320, 96),
            ("endkarte", "Abschiedstext", 320, 96),
            ("sozial", "", 104, 19),
            ("logo", "Logo", 130, 71),
            ("kamera", "Kamera", 210, 118),
            ("paneel", "Paneel", 180, 120),
            ("werbung", "Werbung", 160, 64),
            ("chat", "Chat", 190, 260),
            ("ticker", "Laufband", 960, 22),
            ("titelleiste", "Titelleiste", 960, 38),
            ("likeabo", "Like & Abo", 280, 60),
            ("mitdabei", "Mit dabei\n● @partner", 150, 65),
            ("strecke", "Streckeninfo", 300, 90),
        };

        /// <summary>
        /// Keyed by control name with ordinal, case-sensitive comparison. A first argument of true
        /// goes with an empty filter, which marks a folder picker. The filter strings use the
        /// file-dialog "label|pattern" pairs. The fourth flag is true for every Stil entry, and the
        /// fifth only for the three music entries.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Pfadfeld> Pfadfelder = new Dictionary<string, Pfadfeld>(StringComparer.Ordinal)
        {
            ["FeldObsPfad"] = new Pfadfeld(false, "OBS (obs64.exe)|obs64.exe|Programme (*.exe)|*.exe|Alle Dateien|*.*", "Wo OBS liegt", false, false),
            ["FeldFfmpegPfad"] = new Pfadfeld(false, "ffmpeg (ffmpeg.exe)|ffmpeg.exe|Programme (*.exe)|*.exe|Alle Dateien|*.*", "Wo ffmpeg liegt", false, false),
            ["FeldClipOrdner"] = new Pfadfeld(true, string.Empty, "Ordner für die Clips", false, false),
            ["FeldKdVideoordner"] = new Pfadfeld(true, string.Empty, "Ordner für K/D-Videos", false, false),
            ["FeldObsAufnahmeordner"] = new Pfadfeld(true, string.Empty, "Ordner der Aufzeichnungen", false, false),
            ["FeldWebQuelle"] = new Pfadfeld(true, string.Empty, "Der fertig eingesammelte Upload-Ordner", false, false),
            ["FeldStreamQuelle"] = new Pfadfeld(true, string.Empty, "Der Quellordner der Startseite", false, false),
            ["StilStartvideo"] = new Pfadfeld(false, "Videos (*.mp4;*.mov;*.mkv;*.webm)|*.mp4;*.mov;*.mkv;*.webm|Alle Dateien|*.*", "Video der Startszene", true, false),
            ["StilStartbild"] = new Pfadfeld(false, "Bilder (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*", "Schlussbild nach dem Intro", true, false),
            ["StilPausenvideo"] = new Pfadfeld(false, "Videos (*.mp4;*.mov;*.mkv;*.webm)|*.mp4;*.mov;*.mkv;*.webm|Alle Dateien|*.*", "Schleife der Pausenszene", true, false),
            ["StilEndvideo"] = new Pfadfeld(false, "Videos (*.mp4;*.mov;*.mkv;*.webm)|*.mp4;*.mov;*.mkv;*.webm|Alle Dateien|*.*", "Video der Endszene", true, false),
            ["StilEndbild"] = new Pfadfeld(false, "Bilder (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*", "Schlussbild nach dem Outro", true, false),
            ["StilReferenzbild"] = new Pfadfeld(false, "Bilder (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*", "Vorlagebild für die KI", true, false),
            ["StilStartmusik"] = new Pfadfeld(false, "Musik (*.mp3;*.wav;*.ogg;*.flac;*.m4a)|*.mp3;*.wav;*.ogg;*.flac;*.m4a|Alle Dateien|*.*", "Musik beim Vorstart", true, true),
            ["StilPausenmusik"] = new Pfadfeld(false, "Musik (*.mp3;*.wav;*.ogg;*.flac;*.m4a)|*.mp3;*.wav;*.ogg;*.flac;*.m4a|Alle Dateien|*.*", "Musik in der Pause", true, true),
            ["StilEndmusik"] = new Pfadfeld(false, "Musik (*.mp3;*.wav;*.ogg;*.flac;*.m4a)|*.mp3;*.wav;*.ogg;*.flac;*.m4a|Alle Dateien|*.*", "Musik bei der Verabschiedung", true, true),
        };

        /// <summary>
        /// Fixed Swiss German culture, so plan formatting does not depend on the machine's regional
        /// settings.
        /// </summary>
        private static readonly CultureInfo PlanKultur = CultureInfo.GetCultureInfo("de-CH");

        private static readonly System.Windows.Media.Brush LaeuftPinsel =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3D, 0xDC, 0x84));

        private static readonly TimeSpan Wartezeit = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan Ruhe = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Applies the same visibility to both elements and skips a null one. Collapsed, unlike
        /// Hidden, also frees the element's layout space.
        /// </summary>
        internal static void SichtbarSetzen(
            System.Windows.UIElement a, System.Windows.UIElement b, bool zeigen)
        {
            if (a is not null) a.Visibility = zeigen ? Visibility.Visible : Visibility.Collapsed;
            if (b is not null) b.Visibility = zeigen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new Stand with a new list and a new Kampfmoment for each moment, so editing the
        /// copy leaves the original's moments untouched. Aufnahme is assigned as it is, without a
        /// copy. A null Momente makes Select throw.
        /// </summary>
        internal static Highlights.Markenablage.Stand StandKopieren(Highlights.Markenablage.Stand st)
        {
            return new Highlights.Markenablage.Stand
            {
                Aufnahme = st.Aufnahme,
                Momente = st.Momente.Select(m => new Kampfmoment
                {
                    Art = m.Art, Ereignis = m.Ereignis, Ausgang = m.Ausgang, Sekunde = m.Sekunde,
                }).ToList(),
            };
        }

        private static bool HatEingang(string n, IEnumerable<(string Name, string Kennung)> eingaenge)
        {
            // Matches only on Name and ignores case and Kennung; an empty sequence gives false.
            return eingaenge.Any(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        private void MusikProbe_Beendet(object a, System.EventArgs b)
        {
            MusikProbeAnhalten();
        }

        /// <summary>
        /// In team tables the third column lists the drivers joined by ", ", otherwise it shows the
        /// team. Struck runs become null so they show no points, e.g. runs 10 and 8 (struck) give
        /// [10, null].
        /// </summary>
        internal static Streams.Webtabellenzeile Webzeile(Planung.Wertungszeile z, bool team)
        {
            return new Streams.Webtabellenzeile(
                z.Rang, z.Name, team ? string.Join(", ", z.Fahrer) : z.Team, z.Punkte,
                z.Laeufe.Select(c => c.Gestrichen ? null : (double?)c.Punkte).ToList());
        }

        private void SpurenJeQuelleSetzen(bool an)
        {
            // While _qualitaetFuellt is set, the call returns without touching Wahl or calling
            // QualitaetMerken.
            if (_qualitaetFuellt)
                return;
            Wahl.SpurenJeQuelle = an;
            QualitaetMerken();
        }

        /// <summary>
        /// Plain ordinal string equality against the name of the currently active scene.
        /// </summary>
        private bool IstAktiveSzene(MainWindow.SzeneZeile z) { return z.Name == _aktiveSzene; }

        /// <summary>Zeigt oder leert den Hinweis unter dem Sammlungsschalter.</summary>
        private void SammlungHinweisZeigen(string text, string erklaerung)
        {
            SammlungHinweis.Text = text;
            SammlungHinweis.ToolTip = erklaerung;
            // An empty text hides the hint completely; a null text throws here on Length.
            SammlungHinweis.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        internal static System.Text.Json.JsonElement? Eigenschaft(System.Text.Json.JsonElement? d, string name)
        {
            // Gives null when d has no value, is not a JSON object or lacks the property. Because
            // it takes a nullable element too, calls can be nested, as in
            // Eigenschaft(Eigenschaft(doc, "a"), "b"), without checks in between.
            return d is { ValueKind: System.Text.Json.JsonValueKind.Object } v && v.TryGetProperty(name, out var roh)
                ? roh : null;
        }

        private string SzenePruefen(string was, string wunsch, ICollection<string> szenen, string stilName)
        {
            // The name is trimmed first, so a wish that is only spaces counts as empty and is
            // accepted as "no scene".
            wunsch = wunsch.Trim();
            // The comparison rules of Contains belong to the collection passed in.
            if (wunsch.Length == 0 || szenen.Contains(wunsch))
                return wunsch;

            // For an unknown scene the user is told once, and the empty return makes callers treat
            // the scene as unset rather than fail in OBS.
            RegieMelden(Sprache.T(
                "Szene «{0}» ({1}, Stil {2}) gibt es in OBS nicht — wird ausgelassen. Design → Szenen prüfen, oder die Szenensammlung neu anlegen.",
                wunsch, Sprache.T(was), stilName));
            return string.Empty;
        }

        internal static string JsonText(string wert)
        {
            // Null becomes an empty string, so the result is always a quoted JSON string with
            // escapes, e.g. a"b becomes "a\"b" and null becomes "".
            return JsonSerializer.Serialize(wert ?? string.Empty);
        }

        private static string BitrateText(long jetztBytes, long vorher, double sekunden)
        {
            // Only intervals strictly between 0.5 and 10 seconds and a counter that did not go
            // backwards give a rate; the negated comparisons also reject NaN.
            if (!(sekunden > 0.5) || !(sekunden < 10.0) || jetztBytes < vorher)
                return string.Empty;
            // Bytes become kilobits per second. For example, 250,000 new bytes over 2 s gives
            // 250000·8/1000/2 = 1000, formatted with the current culture's digit grouping.
            return $" · {(jetztBytes - vorher) * 8L / 1000d / sekunden:N0} kbit/s";
        }

        internal static TextBlock Beschriftung(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, };

        private Task<int> TonwegNachSammlungAsync(Sendezentrale.Regie.ObsVerbindung verbindung, CancellationToken token)
        {
            // Takes the first design whose non-blank scene collection matches the active one,
            // ignoring case. If none matches, null is passed on as the design.
            var design = Designs.FirstOrDefault(d =>
                d.Szenensammlung.Trim().Length > 0
                && string.Equals(d.Szenensammlung, _sammlungAktiv, StringComparison.OrdinalIgnoreCase));
            return TonwegSetzenAsync(verbindung, design, token);
        }

        internal static TextBox Textfeld(string text, double breite = 320)
        {
            // Left-aligned so the fixed width (320 by default) does not stretch across the cell.
            return new TextBox { Text = text, Width = breite, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        }

        internal static string GewaehlterTag(ComboBox box)
        {
            // Null unless the selected item is a ComboBoxItem whose Tag is a string.
            return (box.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>
        /// Row for a recording, with an optional schedule entry. The state text comes from a
        /// delegate supplied by the caller.
        /// </summary>
        public sealed class DanachAufnahme
        {
            private readonly Func<string, DateTime, string> standLesen;

            public DanachAufnahme(Highlights.Aufnahme aufnahme, Streamtermin termin, Func<string, DateTime, string> stand)
            {
                standLesen = stand;
                Aufnahme = aufnahme;
                TerminDaten = termin;
            }

            public Highlights.Aufnahme Aufnahme { get; }

            public Streamtermin TerminDaten { get; }

            public string Zeit => Aufnahme.Zeit.ToString("dd.MM. HH:mm");

            /// <summary>
            /// Without a schedule entry the row shows the translated "kein Termin" and an empty
            /// game.
            /// </summary>
            public string Termin => TerminDaten?.Titel ?? Sprache.T("kein Termin");

            public string Spiel => TerminDaten?.Spiel.Trim() ?? string.Empty;

            public string Gigabyte => Aufnahme.Gigabyte;

            public string Datei => Aufnahme.Dateiname;

            /// <summary>
            /// Not cached: every read calls the delegate again with the file and the recording
            /// time.
            /// </summary>
            public string Stand => standLesen(Aufnahme.Datei, Aufnahme.Zeit);
        }

        /// <summary>
        /// Adds a fixed amount to doubles on the way in. ConvertBack hands the value back
        /// unchanged, without subtracting.
        /// </summary>
        private sealed class PlusWandler : System.Windows.Data.IValueConverter
        {
            private readonly double zusatz;

            public PlusWandler(double plus)
            {
                zusatz = plus;
            }

            public object Convert(object value, Type t, object p, CultureInfo c)
            {
                if (value is not double a)
                {
                    return value;
                }

                return a + zusatz;
            }

            public object ConvertBack(object value, Type t, object p, CultureInfo c)
            {
                return value;
            }
        }

        /// <summary>
        /// Row for a saved clip; the schedule title is held only as a fallback for the clip title.
        /// </summary>
        public sealed class ClipZeile
        {
            private readonly string terminTitel;

            public ClipZeile(Sendezentrale.Regie.Clip clip, string terminTitel)
            {
                this.terminTitel = terminTitel;
                Clip = clip;
            }

            public Sendezentrale.Regie.Clip Clip { get; }

            public string Zeit => Clip.Gesichert.ToString("dd.MM. HH:mm");

            public string Datei => Clip.Dateiname;

            /// <summary>
            /// A clip without its own title (length 0) shows the title of its schedule entry.
            /// </summary>
            public string Titel => Clip.Titel.Length > 0 ? Clip.Titel : terminTitel;

            public string Sterne => Clip.Sterne;

            public string Stand => Clip.Stand;

            public string Spiel => Clip.Spiel;
        }

        private sealed record Ordnersuche(Einstellungspunkt Punkt);

        /// <summary>
        /// Fixed row of a game, its status line and that line's colour.
        /// </summary>
        public sealed class ErkSpielZeile
        {
            public ErkSpielZeile(string spiel, string zeile, System.Windows.Media.Brush farbe)
            {
                Spiel = spiel;
                Zeile = zeile;
                ZeileFarbe = farbe;
            }

            public string Spiel { get; }
            public string Zeile { get; }
            public System.Windows.Media.Brush ZeileFarbe { get; }
        }

        public sealed partial class ErkEreignisZeile
        {
            /// <summary>
            /// The event colour is turned into a brush once here. The state colour comes from the
            /// caller.
            /// </summary>
            public ErkEreignisZeile(Ereignisstand s, System.Windows.Media.Brush standFarbe)
            {
                Stand = s;
                Farbe = Erkennungsereignisfenster.Pinsel(s.Ereignis.Farbe);
                StandFarbe = standFarbe;
            }

            public Ereignisstand Stand { get; }

            public string Kennung => Stand.Ereignis.Kennung;

            public string Name => Sprache.T(Stand.Ereignis.Name);

            public System.Windows.Media.Brush Farbe { get; }

            public string Rolle => Sprache.T(Stand.Ereignis.RolleText);

            /// <summary>Ob das Ereignis im Zähler steht.</summary>
            public bool ImZaehler => Stand.Ereignis.ImZaehler && ZaehlerMoeglich;

            /// <summary>Ob es überhaupt einen Zähler gibt — Rundenbeginn und -ende zählen nie mit.</summary>
            public bool ZaehlerMoeglich => Stand.Ereignis.Zaehlbar;

            public string Anzeige => Stand.Ereignis.ZaehlerText;

            /// <summary>
            /// Picks one of four tooltips. An event that cannot count gets an explanation, and a
            /// round outcome is explained per round with a sample counter of 3. A counted event
            /// uses a sample value of 12. A read-off event uses 7, with a total of 24 when
            /// GesamtZeigen is set, plus either the example count or a note that there is none yet.
            /// </summary>
            public string ZaehlerTip => ZaehlerMoeglich
                ? Stand.Ereignis.Rolle == Ereignisrolle.Rundenausgang
                    ? Sprache.T(
                        "Je Runde: jede Runde, die mit «{0}» endet, zählt eins weiter — ab Beginn der Aufnahme bzw. im Video, im Video etwa «{1}». Name unter «Bearbeiten …».",
                        Sprache.T(Stand.Ereignis.Ausgangsname),
                        new Highlights.Highlightschnitt.Zaehlerzeile(Stand.Ereignis.Zaehlername, 3, Stand.Ereignis.Farbe, false, 0).Text)
                    : !Stand.Ereignis.Abgelesen
                        ? Sprache.T(
                            "Gezählt: jede angehakte Marke zählt eins weiter, im Video etwa «{0}». Name und Art unter «Bearbeiten …».",
                            new Highlights.Highlightschnitt.Zaehlerzeile(Stand.Ereignis.Zaehlername, 12, Stand.Ereignis.Farbe, false, 0).Text)
                        : Sprache.T(
                            "Abgelesen: «Feed lesen» liest die Zahl im Bereich der Beispiele ({0}), im Video etwa «{1}». Name, Art und Gesamtzahl unter «Bearbeiten …».",
                            Stand.Beispiele > 0 ? Sprache.T("{0} Beispiele", Stand.Beispiele) : Sprache.T("noch keins — ohne Beispiel kein Wert"),
                            new Highlights.Highlightschnitt.Zaehlerzeile(Stand.Ereignis.Zaehlername, 7, Stand.Ereignis.Farbe, true,
                                Stand.Ereignis.GesamtZeigen ? 24 : 0).Text)
                : Sprache.T("Rundenbeginn und Rundenende kommen nicht in den Zähler — Momente und Ausgänge (Sieg, Niederlage …) schon");

            public string BeispieleText => Stand.BeispieleText;

            /// <summary>
            /// Fill ratio capped at 1 and 0 when there is no positive goal, e.g. 3 of 12 gives 0.25
            /// and 15 of 10 gives 1.
            /// </summary>
            public double Anteil => Stand.Ziel > 0 ? Math.Min(1, (double)Stand.Beispiele / Stand.Ziel) : 0;

            /// <summary>
            /// The KI suggestion part is added only when there is at least one suggestion.
            /// </summary>
            public string BeispieleTip => Sprache.T("{0} bestätigt", Stand.Beispiele)
                + (Stand.Vorschlaege > 0 ? Sprache.T(", {0} Vorschläge der KI (gelb)", Stand.Vorschlaege) : string.Empty)
                + Sprache.T(" — Ziel {0}", Stand.Ziel);

            public string TrefferText => Stand.TrefferText;

            public string TrefferTip
            {
                get
                {
                    var t = Stand.Treffer;
                    // With nothing checked and no false alarms there is no rate to explain, so the
                    // text only says whether examples exist.
                    if (t.Geprueft + t.Fehlalarme.Count == 0)
                    {
                        return Stand.Beispiele > 0
                            ? Sprache.T("Noch nichts zu prüfen — Beispiele ohne gelesenen Text zählen erst nach «Treffer prüfen».")
                            : Sprache.T("Noch keine Beispiele.");
                    }

                    var zeilen = new List<string>
                    {
                        Sprache.T("Geprüft {0} · erkannt {1} · Fehlalarme {2}", t.Geprueft, t.Treffer, t.Fehlalarme.Count),
                    };
                    // Only the formula text is shown here, e.g. 8 checked, 6 found and 2 false
                    // alarms give 6 ÷ (8 + 2) = 60 %.
                    zeilen.Add(Sprache.T("Quote = erkannt ÷ (geprüft + Fehlalarme)"));
                    // Each list shows at most eight entries and ends in " …" when there are more.
                    if (t.Verfehlt.Count > 0)
                        zeilen.Add(Sprache.T("Verfehlt: {0}", string.Join(", ", t.Verfehlt.Take(8)) + (t.Verfehlt.Count > 8 ? " …" : string.Empty)));
                    if (t.Fehlalarme.Count > 0)
                        zeilen.Add(Sprache.T("Fehlalarme: {0}", string.Join(", ", t.Fehlalarme.Take(8)) + (t.Fehlalarme.Count > 8 ? " …" : string.Empty)));
                    // Newlines split the tooltip into one line per part.
                    return string.Join("\n", zeilen);
                }
            }

            public string ErkenntAn => Stand.ErkenntAn;

            public string StandText => Stand.StandText;

            public System.Windows.Media.Brush StandFarbe { get; }
        }
    }
}
