/*
 * Builds and shows a modal dialog for editing the texts of one short. At the top, radio buttons
 * choose between following a design template and keeping an own copy, and a Shortwerkstatt shows
 * the design's layers over a still frame. Below it are a timeline of the pieces, the outro and the
 * texts, a slider used as the playhead, and one editing row per text. All state lives in locals
 * captured by the closures in Zeigen: `arbeit` holds the working texts, `eigenes` holds the own
 * design or null, `gesamt` is the total length, and `laedt`, `baut` and `nochmal` are guard flags.
 * Each edit changes `arbeit`, then Zeitleiste redraws and Nachfassen refreshes the workshop and
 * schedules a new still. Nothing is stored until «Übernehmen» is clicked.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sendezentrale.Highlights;
using Sendezentrale.Shorts;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// <summary>
/// Die Texte eines Shorts in einem Fenster: oben die Gestaltung mit dem Bild des Shorts,
/// darunter die Texte als Zeitleiste und zum Bearbeiten.
/// </summary>
public static class Shorttextfenster
{
    /// <summary>
    /// Pixel width of the timeline canvas and the slider; X maps seconds onto it, and the workshop
    /// height uses it as its upper bound.
    /// </summary>
    private const double Leistenbreite = 900;

    /// <summary>
    /// Blocks until the dialog closes. `teile` lists the pieces with their start and end seconds in
    /// `aufnahme`. `designFuer` turns a template key ("" for the assigned template) into a design
    /// and may return null.
    /// </summary>
    public static void Zeigen(Window besitzer, string titel, Shortdesignablage ablage,
        string schluessel,
        IReadOnlyList<(Kampfmoment Moment, double Von, double Bis)> teile, string aufnahme,
        Func<string, Shortdesign> designFuer, Shortumfeld umfeld)
    {
        // Loaded once and only used as the fallback in GewaehlteVorlage, which takes its first
        // entry.
        var designs = ablage.Laden();
        // With no saved texts under this key, an empty Shorttexte is used, so the rule-generated
        // texts make up the whole starting list.
        var vorhanden = ablage.TexteLaden(schluessel) ?? new Shorttexte();
        // Length of the short without the outro; a negative span counts as 0. For example, pieces
        // 10–14 and 30–33.5 give 7.5 s.
        double laenge = teile.Sum(t => Math.Max(0, t.Bis - t.Von));
        var f = new Planformular(besitzer, T("Gestalten — {0}", titel), 1000);
        f.Fenster.ResizeMode = ResizeMode.CanResize;
        var leise = f.Leise;
        var akzent = (Brush)besitzer.FindResource("AccentBrush");
        var linie = (Brush)besitzer.FindResource("LineBrush");

        // Wahl
        IEnumerable<(string, string)> Vorlagen() =>
            new[] { ("", T("— zugeordnet: {0} —", designFuer("")?.Name ?? "?")) }
            .Concat(ablage.Laden().Select(d => (d.Kennung, d.Name)));
        // Preselects the stored template key; the leading entry with key "" stands for the
        // assigned template and is labelled through designFuer("").
        var designWahl = Planformular.Auswahl(Vorlagen(), vorhanden.Design, 320);

        // Das eigene Design dieses Shorts — null = der Short liest seine Vorlage immer neu.
        Shortdesign? eigenes = vorhanden.Eigenes?.MitEbenen(umfeld.Kamera).Kopie();

        // If the resolver returns null, the first stored design is used instead.
        Shortdesign GewaehlteVorlage() => designFuer(Planformular.Wert(designWahl)) ?? designs.First();
        // The own design wins over the template; durations, text positions and rule texts all read
        // through this.
        Shortdesign GeltendesDesign() => eigenes ?? GewaehlteVorlage();

        // Gestaltung: Ebenen des Designs + das Bild des Shorts als Bühne
        Shortwerkstatt? werkstatt = null;
        // The workshop starts with whichever design applies, and its messages go to the form's
        // hint line.
        werkstatt = new Shortwerkstatt(besitzer, umfeld, GeltendesDesign()) { Melden = s => f.Hinweis.Text = s };

        // Both radio buttons share the group "wie", so checking one unchecks the other;
        // LageEinrichten sets them from `eigenes`.
        var folgen = new RadioButton { Content = T("Vorlage"), GroupName = "wie",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            ToolTip = T("Der Short folgt der Vorlage — ändert sich die Vorlage, gilt das beim nächsten «Videos bauen» auch hier") };
        var fuerSich = new RadioButton { Content = T("Nur für diesen Short"), GroupName = "wie",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 8, 0),
            ToolTip = T("Eine eigene Kopie nur für diesen Short — jede Änderung an den Ebenen macht das von selbst; die Vorlage bleibt unberührt") };
        var sichern = new Button { Content = T("Als Vorlage speichern …"),
            Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(8, 0, 0, 0),
            ToolTip = T("Macht aus dem Design dieses Shorts eine neue Vorlage (07 Shorts)") };

        var stand = f.Leisetext(string.Empty);
        // Set while this code changes controls itself, so the Checked and SelectionChanged
        // handlers below return early instead of switching designs again.
        bool laedt = false;

        // Brings the header in line with `eigenes`; it is called after every switch between
        // template and own design.
        void LageEinrichten()
        {
            laedt = true;
            folgen.IsChecked = eigenes == null;
            fuerSich.IsChecked = eigenes != null;
            designWahl.IsEnabled = eigenes == null;          // im eigenen Design wählt man keine Vorlage
            stand.Text = eigenes == null ? "" : T("eigenes Design — folgt keiner Vorlage");
            laedt = false;
        }

        // Die Texte als Zeitleiste unter dem Bild.
        var arbeit = Shorttextbau.Zusammenfuehren(vorhanden.Texte, Shorttextbau.AusMarken(GeltendesDesign(), teile, umfeld.Werte));
        // Total length including the design's outro; for example 7.5 s of pieces plus a 2 s outro
        // gives 9.5. The slider maximum is at least 1, so a zero length still yields a usable
        // slider.
        double gesamt = laenge + Shortebenenbau.Abspanndauer(GeltendesDesign());
        var regler = new Slider { Minimum = 0, Maximum = Math.Max(1, gesamt), Width = Leistenbreite,
            Margin = new Thickness(0, 6, 0, 0), SmallChange = 0.1, LargeChange = 1 };

        var uhr = f.Leisetext(string.Empty);
        // Without ffmpeg there is no preview object, and ZeitpunktBild only shows a hint.
        var vorschau = umfeld.Ffmpeg != null
            ? new Shortvorschau(umfeld.Ffmpeg, System.IO.Path.Combine(umfeld.Arbeitsordner, "vorschau-texte")) : null;
        // Debounce timer: each Nachfassen restarts it, so a still is fetched only after 300 ms
        // without a further change.
        var takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // `baut` marks a fetch in progress; `nochmal` records that another request arrived during
        // it.
        bool baut = false, nochmal = false;
        // Die Gestaltung holt Zeitpunkt und Standbild selbst.
        werkstatt.Vorschauquelle = async () =>
        {
            double t = regler.Value;
            // The frame time is capped 0.05 s before the end of the pieces, so in the outro the
            // last frame of the last piece is shown. With laenge 7.5 and the slider at 9, the time
            // is 7.45.
            string? bild = vorschau == null ? null : await vorschau.StandbildAsync(
                aufnahme, Shortvorschau.InDerAufnahme(teile, Math.Min(t, Math.Max(0, laenge - 0.05))));
            // Returns the still (null without ffmpeg), the visible texts, the playhead time and
            // the length without the outro.
            return (bild,
                arbeit.Where(x => !x.Weg).ToList(), t, laenge);
        };
        // Keine Zeit, um das Bild neu zu bauen: Ebenen und Texte so, wie sie gerade stehen
        werkstatt.Sofortquelle = () => (arbeit.Where(x => !x.Weg).ToList(), regler.Value, laenge);
        // Runs one fetch at a time: a call during a fetch only sets `nochmal`, and the loop then
        // makes one more round at the latest slider value instead of queueing every drag step.
        async Task ZeitpunktBild()
        {
            if (vorschau == null) { f.Hinweis.Text = T("ffmpeg fehlt — ⚙ Nach der Sendung → «Wo ffmpeg liegt»."); return; }
            if (baut) { nochmal = true; return; }
            baut = true;
            try
            {
                do
                {
                    // Cleared before the time is read, so a request arriving during the await
                    // causes exactly one more round.
                    nochmal = false;
                    double t = regler.Value;
                    werkstatt.Standbild(await vorschau.StandbildAsync(aufnahme,
                        Shortvorschau.InDerAufnahme(teile, Math.Min(t, Math.Max(0, laenge - 0.05)))));
                } while (nochmal);
            }
            catch (Exception ex) { f.Hinweis.Text = T("Vorschau nicht möglich: {0}", ex.Message); }
            finally { baut = false; }
        }
        // Stopped first so each restart of the timer fires only once.
        takt.Tick += async (_, _) => { takt.Stop(); await ZeitpunktBild(); };

        void Nachfassen()
        {
            werkstatt.Aktualisieren();                 // Text und Lage sofort — das Bild folgt
            // Stop followed by Start resets the 300 ms countdown on every change.
            takt.Stop();
            takt.Start();
        }

        // The transparent background makes empty areas of the canvas receive clicks for the seek
        // handler; clipping keeps overlong bars inside the strip.
        var leiste = new Canvas { Width = Leistenbreite, Height = 30, Background = Brushes.Transparent,
            ClipToBounds = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The playhead line ignores hit testing, so clicks pass through it to the canvas.
        var kopflinie = new Rectangle { Width = 2, Height = 30, Fill = akzent, IsHitTestVisible = false };

        // Converts seconds to pixels; with gesamt 9.5, 2 s becomes about 189.5 px. A total of zero
        // or less maps everything to 0.
        double X(double s) => gesamt <= 0 ? 0 : (s / gesamt) * Leistenbreite;

        // Rebuilds the whole canvas from `teile` and `arbeit`; it runs after each change to texts
        // or design.
        void Zeitleiste()
        {
            leiste.Children.Clear();
            // erst die Reihen zählen: überlappende Texte liegen untereinander
            var enden = new List<double>();
            // Greedy row assignment by start time: a text takes the first row whose last end is at
            // most 0.01 s after its start, otherwise it opens a new row. For texts 0–2, 1–3 and
            // 2–4 the rows are 0, 1 and 0.
            foreach (var t in arbeit.Where(x => !x.Weg).OrderBy(x => x.Von))
            {
                int reihe = enden.FindIndex(ende => ende <= t.Von + 0.01);
                if (reihe < 0) { enden.Add(0); reihe = enden.Count - 1; }
                enden[reihe] = t.Bis;
            }
            // Height grows by 18 px per row with at least one row; bars sit at 24 + row × 18.
            leiste.Height = 26 + Math.Max(1, enden.Count) * 18;
            kopflinie.Height = leiste.Height;
            // die Teile, nummeriert
            double positionTeil = 0;
            // Pieces are laid end to end from 0 and numbered from 1; each box is 2 px narrower to
            // leave a gap, but at least 2 px wide.
            for (int i = 0; i < teile.Count; i++)
            {
                var (_, teilVon, teilBis) = teile[i];
                double dauer = Math.Max(0, teilBis - teilVon);
                var kasten = new Border { Width = Math.Max(2, X(dauer) - 2), Height = 18,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(42, 50, 60)),
                    Child = new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                        FontSize = 10, Foreground = leise, Margin = new Thickness(4, 1, 0, 0) },
                    ToolTip = T("Schnipsel {0} · {1}", i + 1, Shortdesignfenster.Markenname(Shorttextbau.Markenkennung(teile[i].Moment))) };
                Canvas.SetLeft(kasten, X(positionTeil));
                leiste.Children.Add(kasten);
                positionTeil += dauer;
            }
            // der Abspann ist Design-Sache: er dehnt sich erst hier sichtbar
            if (gesamt > laenge)
            {
                var abspann = new Border { Width = Math.Max(2, X(gesamt - laenge) - 2), Height = 18,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromArgb(85, 139, 124, 246)),
                    Child = new TextBlock { Text = T("Abspann"), FontSize = 10, Margin = new Thickness(4, 1, 0, 0) } };
                Canvas.SetLeft(abspann, X(laenge));
                leiste.Children.Add(abspann);
            }
            // The second pass repeats the same assignment, so each bar lands in the row counted
            // for the height above.
            enden.Clear();
            foreach (var t in arbeit.Where(x => !x.Weg).OrderBy(x => x.Von))
            {
                int reihe = enden.FindIndex(ende => ende <= t.Von + 0.01);
                if (reihe < 0) { enden.Add(0); reihe = enden.Count - 1; }
                enden[reihe] = t.Bis;
                var text = t;
                var balken = new Border
                {
                    Width = Math.Max(4, X(t.Bis - t.Von) - 2), Height = 15, CornerRadius = new CornerRadius(3),
                    Background = t.IstAufkleber ? new SolidColorBrush(Color.FromRgb(91, 192, 235)) : akzent,
                    BorderBrush = Brushes.White, BorderThickness = new Thickness(t.Auto ? 1 : 0),
                    Child = new TextBlock { Text = Kurz(t), FontSize = 10, Foreground = Brushes.White,
                        Margin = new Thickness(3, 0, 0, 0) },
                    ToolTip = Kurz(t) + (t.Auto ? " · " + T("aus einer Regel") : ""),
                    Cursor = Cursors.Hand
                };
                // Rule-generated texts have a white border and are slightly faded, so they stand
                // apart from hand-made ones.
                if (t.Auto) balken.Opacity = 0.8;
                // Klick springt zum Text
                balken.MouseLeftButtonDown += (_, e) =>
                {
                    // Jumps 45 % into the text but at least 0.05 s before its end; for a text at
                    // 2–4 the slider goes to 2.9.
                    regler.Value = Math.Min(text.Bis - 0.05, text.Von + (text.Bis - text.Von) * 0.45);
                    e.Handled = true;    // nicht zugleich die Leiste darunter
                };
                Canvas.SetLeft(balken, X(t.Von));
                Canvas.SetTop(balken, 24 + reihe * 18);
                leiste.Children.Add(balken);
            }
            // Added last so the playhead is drawn above the bars.
            leiste.Children.Add(kopflinie);
            Canvas.SetLeft(kopflinie, X(regler.Value));
        }
        leiste.MouseLeftButtonDown += (_, e) =>
        {
            var p = e.GetPosition(leiste);
            // The click position is scaled to seconds and clamped to 0..gesamt.
            regler.Value = Math.Clamp(p.X / Leistenbreite * gesamt, 0, gesamt);
        };
        // Each slider step updates the clock, moves the playhead and calls Nachfassen, so the
        // workshop follows at once and the still follows once dragging pauses.
        regler.ValueChanged += (_, _) =>
        {
            uhr.Text = T("{0} s von {1} s", regler.Value.ToString("0.0"), gesamt.ToString("0.0"));
            Canvas.SetLeft(kopflinie, X(regler.Value));
            Nachfassen();
        };

        // die Texte
        var liste = new StackPanel();
        // Auswahl für Einblenden und Betonen: zuerst «der Textart», dann der Katalog
        var einblendungen = new[] { ("", T("— der Textart —")) }
            .Concat(Shortkatalog.Mitgeliefert.Einblenden.Select(e => (e.Kennung, e.Anzeige))).ToList();
        // "-" means no emphasis at all, while "" leaves the choice to the text type.
        var betonungen = new[] { ("", T("— der Textart —")), ("-", T("keine")) }
            .Concat(Shortkatalog.Mitgeliefert.Betonen.Select(b => (b.Kennung, b.Anzeige))).ToList();

        // dieselben Textarten wie im Designfenster
        var arten = Shortdesignfenster.Textarten(false, true);

        // Rebuilds the editing rows; each row's handlers capture their Shorttext and write
        // straight into it.
        void NeuEintrag()
        {
            liste.Children.Clear();
            var kopf = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 2) };
            foreach (var (k, b) in new[] { (T("Von"), 46.0), (T("Bis"), 46.0), (T("Art"), 190.0),
                (T("Text"), 140.0), (T("Einblenden"), 150.0), (T("Betonen"), 140.0), (T("Höhe %"), 46.0), (T("Grösse"), 46.0) })
                kopf.Children.Add(new TextBlock { Text = k, Width = b + 4, FontSize = 11, Foreground = leise });
            liste.Children.Add(kopf);
            foreach (var text in arbeit.Where(x => !x.Weg).OrderBy(x => x.Von))
            {
                var von = Planformular.Feld(text.Von.ToString("0.0#"), 46);
                var bis = Planformular.Feld(text.Bis.ToString("0.0#"), 46);
                var art = Planformular.Auswahl(arten, text.Art, 190);
                var txt = Planformular.Feld(text.Text, 140);
                txt.IsEnabled = !text.IstAufkleber;          // der Aufkleber heisst, was er zeigt
                var ein = Planformular.Auswahl(einblendungen, text.Ein, 150);
                var bet = Planformular.Auswahl(betonungen, text.Bet, 140);
                var y = Planformular.Feld(text.Y.ToString("0.#"), 46);
                var gr = Planformular.Feld(text.Groesse.ToString("0.##"), 46);

                // Copies every field back into the text. Unparsable numbers keep the old value and
                // all numbers are clamped; Bis stays at least 0.2 s after Von, so Von 3 with Bis
                // typed as 2 becomes 3–3.2.
                void Holen()
                {
                    var alt = (text.Von, text.Bis, text.Art, text.Text, text.Ein, text.Bet, text.Y, text.Groesse);
                    text.Von = Zahl(von.Text, text.Von, 0, gesamt);
                    text.Bis = Math.Max(text.Von + 0.2, Zahl(bis.Text, text.Bis, 0, gesamt));
                    text.Art = Planformular.Wert(art);
                    text.Text = txt.Text;
                    text.Ein = Planformular.Wert(ein);
                    text.Bet = Planformular.Wert(bet);
                    text.Y = Zahl(y.Text, text.Y, 3, 97);
                    text.Groesse = Zahl(gr.Text, text.Groesse, 0.3, 4);
                    // Only a real change clears Auto and redraws, so leaving a field without
                    // editing keeps a rule text automatic.
                    if (alt != (text.Von, text.Bis, text.Art, text.Text, text.Ein, text.Bet, text.Y, text.Groesse))
                    {
                        text.Auto = false;                   // von Hand geändert → der Designer lässt ihn in Ruhe
                        Zeitleiste();
                        Nachfassen();
                    }
                }
                // Values are committed when a field loses focus or Return is pressed.
                foreach (var feld in new[] { von, bis, txt, y, gr }) feld.LostFocus += (_, _) => Holen();
                foreach (var feld in new[] { von, bis, txt, y, gr })
                    feld.KeyDown += (_, k) => { if (k.Key == Key.Return) Holen(); };
                // After committing the new type, the text field is enabled again unless the text
                // is a sticker. A normal type with an empty text gets that type's suggestion with
                // its values filled in, which is then committed as well.
                art.SelectionChanged += (_, _) =>
                {
                    Holen();
                    txt.IsEnabled = !text.IstAufkleber;
                    if (!text.IstAufkleber && Shortkatalog.Mitgeliefert.Textart(text.Art) is { } t
                        && txt.Text.Trim().Length == 0)
                    { txt.Text = umfeld.Werte.Einsetzen(t.VorschlagJetzt); Holen(); }
                };
                ein.SelectionChanged += (_, _) => Holen();
                bet.SelectionChanged += (_, _) => Holen();
                var weg = new Button { Content = "✕", Padding = new Thickness(7, 0, 7, 0), Margin = new Thickness(4, 0, 0, 0),
                    ToolTip = text.Auto ? T("Diesen automatischen Text weglassen — er bleibt weg, auch wenn die Regeln neu laufen") : T("Text entfernen") };
                // Its own row disappears either way, so the rows are rebuilt along with the
                // timeline and the workshop.
                weg.Click += (_, _) =>
                {
                    if (text.Auto) text.Weg = true;          // sonst würden die Regeln ihn wieder bringen
                    else arbeit.Remove(text);
                    NeuEintrag();
                    Zeitleiste();
                    Nachfassen();
                };
                var zeile = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 2) };
                foreach (var feld in new FrameworkElement[] { von, bis, art, txt, ein, bet, y, gr })
                { feld.Margin = new Thickness(0, 0, 4, 0); zeile.Children.Add(feld); }
                zeile.Children.Add(weg);
                // die Herkunft zeigen — sonst weiss man nicht, woher der Text kommt
                if (text.Auto)
                    zeile.Children.Add(new TextBlock { Text = T("auto"), Foreground = leise,
                        FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = T("Aus einer Regel des Designs — sobald du ihn änderst, gehört er dir") });
                liste.Children.Add(zeile);
            }
        }

        // Adds a text at the playhead, or at 0 when the playhead is in the outro. It lasts 2.5 s,
        // capped at gesamt and rounded to 0.1; with the playhead at 6.37 and gesamt 7.5 the text
        // spans 6.4–7.5. Stickers use the type "kl:konfetti" and start with empty text.
        void NeuAufAnkunft(bool aufkleber)
        {
            double start = regler.Value < laenge ? regler.Value : 0;
            string art = aufkleber ? "kl:konfetti" : "schlagzeile";
            arbeit.Add(new Shorttext
            {
                Art = art,
                Von = Math.Round(start, 1), Bis = Math.Round(Math.Min(gesamt, start + 2.5), 1),
                Y = Shorttextbau.TextY(GeltendesDesign()),
                Text = aufkleber ? "" : umfeld.Werte.Einsetzen(Shortkatalog.Mitgeliefert.Textart(art)?.VorschlagJetzt ?? "")
            });
            NeuEintrag();
            Zeitleiste();
            Nachfassen();
        }

        // Recomputes the total length and the slider range for the current design. With
        // `textAuchNeu`, the current list is merged with freshly generated rule texts and the rows
        // are rebuilt. Existing texts are not moved or shortened to fit the new length.
        void DesignGewechselt(bool textAuchNeu)
        {
            gesamt = laenge + Shortebenenbau.Abspanndauer(GeltendesDesign());
            regler.Maximum = Math.Max(1, gesamt);
            if (textAuchNeu)
            {
                arbeit = Shorttextbau.Zusammenfuehren(arbeit, Shorttextbau.AusMarken(GeltendesDesign(), teile, umfeld.Werte));
                NeuEintrag();
            }
            Zeitleiste();
        }

        // Aufkleber und Überschrift — die Textarten hängen nicht am Bild
        var neuText = new Button { Content = T("+ Text"), Padding = new Thickness(10, 2, 10, 2),
            ToolTip = T("Ein Text an der Stelle der Zeitleiste") };
        neuText.Click += (_, _) => { NeuAufAnkunft(false); };
        var neuAnimation = new Button { Content = T("+ Animation"), Padding = new Thickness(10, 2, 10, 2),
            ToolTip = T("Eine kleine Animation (Konfetti, Pfeil, Kreis …) an der Stelle der Zeitleiste") };
        neuAnimation.Click += (_, _) => { NeuAufAnkunft(true); };
        var ausMarken = new Button { Content = T("Aus den Marken neu"), Padding = new Thickness(10, 2, 10, 2),
            ToolTip = T("Setzt die automatischen Texte neu nach den Regeln des Designs — auch weggenommene kommen wieder; deine eigenen bleiben") };
        ausMarken.Click += (_, _) =>
        {
            // All automatic texts are dropped, including those hidden with Weg, before the rules
            // run again, so removed rule texts return while hand-made ones stay.
            arbeit = Shorttextbau.Zusammenfuehren(arbeit.Where(x => !x.Auto).ToList(),
                Shorttextbau.AusMarken(GeltendesDesign(), teile, umfeld.Werte));
            NeuEintrag(); Zeitleiste(); Nachfassen();
        };

        // Ignored during programmatic changes and while an own design is active; otherwise the
        // workshop loads the chosen template and the texts are regenerated.
        designWahl.SelectionChanged += (_, _) =>
        {
            if (laedt || eigenes != null) return;          // das eigene Design wählt man nirgends
            werkstatt.Laden(GewaehlteVorlage());
            DesignGewechselt(true);
            Nachfassen();
        };
        // Fires on an edit in the workshop. The first edit while following a template turns the
        // workshop's design into the own design.
        werkstatt.Geaendert += () =>
        {
            if (eigenes == null)                            // die erste Änderung macht aus der Vorlage ein eigenes Design
            {
                // Key, bundled flag, default flag and assignment belong to the template, so they
                // are cleared before the design is stored as this short's own.
                werkstatt.Design.Kennung = "";
                werkstatt.Design.Mitgeliefert = false;
                werkstatt.Design.Standard = false;
                werkstatt.Design.Zuordnung = new();
                f.Hinweis.Text = T("Dieser Short hat jetzt ein eigenes Design — «Vorlage» holt die Vorlage zurück.");
            }
            // The same object the workshop edits, so later edits go straight into the own design.
            eigenes = werkstatt.Design;
            LageEinrichten();
            DesignGewechselt(true);
        };
        // Switches to an own design without any edit, clearing the same template fields as the
        // first edit would.
        fuerSich.Checked += (_, _) =>
        {
            if (laedt || eigenes != null) return;
            eigenes = werkstatt.Design;                     // die geerbte Vorlage, von jetzt an eigen
            // der Name der Vorlage ist nicht der eigene — und eine Zuordnung gehörte ihr
            eigenes.Kennung = "";
            eigenes.Mitgeliefert = false;
            eigenes.Standard = false;
            eigenes.Zuordnung = new();
            LageEinrichten();
        };
        // Drops the own design, reloads the chosen template into the workshop and regenerates the
        // texts for it.
        folgen.Checked += (_, _) =>
        {
            if (laedt || eigenes == null) return;
            eigenes = null;
            werkstatt.Laden(GewaehlteVorlage());            // wieder die Vorlage — ab jetzt neu holen
            LageEinrichten();
            DesignGewechselt(true);
            Nachfassen();
            f.Hinweis.Text = T("Zurück zur Vorlage «{0}».", GewaehlteVorlage().Name);
        };
        sichern.Click += (_, _) =>
        {
            // Default name is "<template> (Kopie)" while following a template, otherwise the
            // short's title.
            var name = Planformular.Feld(eigenes == null ? T("{0} (Kopie)", GewaehlteVorlage().Name) : titel, 260);
            var frage = new Planformular(f.Fenster, T("Als Vorlage speichern"), 360);
            frage.Zeile(T("Name"), name);
            var ja = new Button { Content = T("Speichern"), IsDefault = true, Padding = new Thickness(16, 6, 16, 6),
                Style = (Style)besitzer.FindResource("Hauptknopf") };
            var nein = new Button { Content = T("Abbrechen"), IsCancel = true, Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(8, 0, 0, 0) };
            // The nested dialog only closes with true when the name is not blank.
            ja.Click += (_, _) => frage.Fenster.DialogResult = name.Text.Trim().Length > 0;
            frage.Knoepfe.Children.Add(ja); frage.Knoepfe.Children.Add(nein);
            frage.Inhalt.Children.Add(frage.Raster);
            frage.Inhalt.Children.Add(frage.Knoepfe);
            frage.Fenster.Content = frage.Inhalt;
            name.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
            if (Dialogzeige.Zeigen.Invoke(frage.Fenster) != true) return;
            // The saved template is a copy of the workshop's design with the template fields
            // cleared and the new name set; afterwards this short follows it instead of keeping an
            // own design.
            var neu = werkstatt.Design.Kopie();
            neu.Kennung = "";
            neu.Name = name.Text.Trim();
            neu.Mitgeliefert = false;
            neu.Standard = false;
            neu.Zuordnung = new();
            ablage.Speichern(neu);
            eigenes = null;
            // Replacing the list and selecting the new key would otherwise run the template
            // handler.
            laedt = true;                                  // die neue Liste soll nichts auslösen
            // Only the item list of a freshly built selection is reused; its width plays no part.
            designWahl.ItemsSource = Planformular.Auswahl(Vorlagen(), neu.Kennung, 220).ItemsSource;
            designWahl.SelectedValue = neu.Kennung;
            laedt = false;
            // Unlike the other switches, DesignGewechselt is not called here, so the texts and the
            // total length stay as they were.
            werkstatt.Laden(GewaehlteVorlage());
            LageEinrichten();
            f.Hinweis.Text = T("Vorlage «{0}» gespeichert — dieser Short folgt ihr jetzt.", neu.Name);
        };

        // Kopfzeile: Vorlage oder eigenes Design
        var kopfzeile = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var element in new FrameworkElement[] { folgen, designWahl, fuerSich, sichern, stand })
        { element.VerticalAlignment = VerticalAlignment.Center; kopfzeile.Children.Add(element); }
        stand.Margin = new Thickness(12, 0, 0, 0);
        var uebersicht = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        uebersicht.Children.Add(new Border
        {
            Child = leiste, Margin = new Thickness(0, 0, 0, 2),
            BorderBrush = linie, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 4)
        });
        uebersicht.Children.Add(f.Reihe(regler, uhr));
        uebersicht.Children.Add(new ScrollViewer
        {
            Content = liste, MaxHeight = 220, MaxWidth = 1000,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var neuZeile = f.Reihe(neuText, neuAnimation, ausMarken);
        neuZeile.Margin = new Thickness(0, 8, 0, 0);

        uebersicht.Children.Add(neuZeile);

        var inhalt = new StackPanel();
        inhalt.Children.Add(kopfzeile);
        // Workshop height is the work area minus 480, kept between 520 and 900; a 1040 px work
        // area gives 560.
        werkstatt.Height = Math.Clamp(SystemParameters.WorkArea.Height - 480, 520, Leistenbreite);
        inhalt.Children.Add(werkstatt);
        inhalt.Children.Add(uebersicht);

        var knopf = new Button { Content = T("Übernehmen"), IsDefault = true, Padding = new Thickness(16, 8, 16, 8),
            Style = (Style)besitzer.FindResource("Hauptknopf"),
            ToolTip = T("Speichert die Texte dieses Shorts — sie gelten beim nächsten «Videos bauen»") };
        var abbruch = new Button { Content = T("Abbrechen"), IsCancel = true, Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0) };
        knopf.Click += (_, _) =>
        {
            // Clearing focus fires LostFocus on the field being edited, so Holen commits the last
            // typed value before saving.
            System.Windows.Input.Keyboard.ClearFocus();          // letzte Änderung noch getippt
            // Texts marked Weg are saved as well, so they stay hidden the next time. The stored
            // key is the selected template's key even when an own design is saved.
            ablage.TexteSpeichern(schluessel, new Shorttexte
            { Design = Planformular.Wert(designWahl), Texte = arbeit, Eigenes = eigenes });
            f.Fenster.DialogResult = true;
        };

        f.Knoepfe.Children.Add(knopf); f.Knoepfe.Children.Add(abbruch);
        f.Inhalt.Children.Add(inhalt);
        f.Inhalt.Children.Add(f.Hinweis);
        f.Inhalt.Children.Add(f.Knoepfe);
        f.Fenster.Content = new ScrollViewer
        {
            Content = f.Inhalt,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // Header, rows and timeline are built before the slider is set, because its ValueChanged
        // handler moves the playhead and calls Nachfassen.
        LageEinrichten();
        NeuEintrag();
        Zeitleiste();
        // Starts 0.9 s into the earliest visible text, capped at laenge; without texts it starts
        // at 1, also capped. If the earliest text starts at 2.0, the playhead starts at 2.9.
        regler.Value = Math.Min(laenge, arbeit.Where(x => !x.Weg).Select(x => x.Von + 0.9).DefaultIfEmpty(1).Min());

        // das Bild wartet schon, bevor du ziehst
        f.Fenster.Loaded += async (_, _) =>
        {
            // The first still is fetched directly when the window appears, with errors ignored;
            // ZeitpunktBild then runs once more and shows the hint when ffmpeg is missing.
            if (vorschau != null)
            {
                try { werkstatt.Standbild(await vorschau.StandbildAsync(
                    aufnahme, Shortvorschau.InDerAufnahme(teile, Math.Min(regler.Value, Math.Max(0, laenge - 0.05))))); }
                catch { }
            }
            await ZeitpunktBild();
        };
        // Stops the timer, closes the workshop and disposes the preview once the window is gone.
        f.Fenster.Closed += async (_, _) => { takt.Stop(); await werkstatt.SchliessenAsync();
            if (vorschau != null) await vorschau.DisposeAsync(); };
        // The result is not checked here; saving happens only in the «Übernehmen» handler.
        Dialogzeige.Zeigen(f.Fenster);
    }

    /// <summary>
    /// Label for a timeline bar. For a sticker it is the catalogue name found from the type without
    /// its three-character prefix, falling back to the type itself. For a text it is the text with
    /// '|' turned into spaces, falling back to the type's display name or the type.
    /// </summary>
    private static string Kurz(Shorttext t)
    {
        if (t.IstAufkleber) return Shortkatalog.Mitgeliefert.Aufkleber(t.Art[3..])?.Anzeige ?? t.Art;
        var l = t.Text.Replace('|', ' ').Trim();
        return l.Length > 0 ? l : Shortkatalog.Mitgeliefert.Textart(t.Art)?.Anzeige ?? t.Art;
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal separator and parses with the invariant culture. A
    /// parsed value is clamped, so "120" for height gives 97; empty or unparsable input such as
    /// "abc" returns `vorgabe`.
    /// </summary>
    private static double Zahl(string text, double vorgabe, double min, double max)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)
            ? Math.Clamp(v, min, max) : vorgabe;
}
