/*
 * Opens a modal dialog that asks Designwerkstatt.RahmenVariantenAsync to paint one to three frame
 * drafts for a motif and a mode, or for a single element when baustein is set. The drafts are
 * shown as clickable tiles through Kacheln, each previewed with the edit that Vorschau derives
 * from Vorgabe for the painted mode. Two captured locals, wahl and gemalt, link the Entwerfen
 * handler, the tile callback and the final return value. Kacheln is also internal and works on any
 * WrapPanel, so it can be used outside this dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sendezentrale.Overlay;
using Designwerkstatt = Sendezentrale.Overlay.Designwerkstatt;

namespace Sendezentrale.App;

/// <summary>Lässt per KI Rahmen zum Motiv malen und einen der Entwürfe wählen.</summary>
public static class Rahmenmalfenster
{
    /// <summary>Welcher Ausschnitt freigestellt wird und wie stark der Rand bearbeitet wird,
    /// je Rahmenmodus.</summary>
    public static (Ausschnitt? Raster, int Staerke) Vorgabe(string modus) =>
        Designwerkstatt.Rahmenmodi.Sicher(modus) switch
        {
            "baustein" => (Ausschnitt.FuerBaustein(), 60),
            "voll" => (Ausschnitt.Vorgabe(), 60),
            _ => (null, 60),
        };

    /// <summary>Vorschau-Bearbeitung: die Rand-Vorgabe zum Modus, eingefärbt mit dem Akzent des Designs.</summary>
    internal static Rahmenbild.Bearbeitung Vorschau(string modus, string akzent)
    {
        // Vorgabe sends the mode through Rahmenmodi.Sicher. "baustein" and "voll" get a cut-out
        // area, and every other value gets null. The strength is 60 in all cases.
        var (raster, staerke) = Vorgabe(modus);
        // Only the cut-out, the accent colour and the strength are set here; the other three
        // numeric arguments are passed as 0.
        return new Rahmenbild.Bearbeitung(raster, akzent, 0, staerke, 0, 0);
    }

    /// <summary>
    /// Modus is the mode that was actually painted. The combo box may show a different one if the
    /// user changed it after painting.
    /// </summary>
    public sealed record Ergebnis(string Datei, string Modus);

    /// <summary>Das Fenster:
    /// <paramref name="schluessel"/> API-Schlüssel, <paramref name="bildmodell"/> Modellname,
    /// <paramref name="rahmenordner"/> wohin die Bilder kommen,
    /// <paramref name="varianten"/> wie viele Entwürfe je Klick, <paramref name="baustein"/>
    /// was geschmückt wird (null = ganzes Bild), <paramref name="melden"/> wie Fortschritt
    /// gemeldet wird.</summary>
    public static Ergebnis? Zeigen(
        Window besitzer, Overlaydesign design,
        string schluessel, string bildmodell, string rahmenordner, int varianten,
        string? baustein, Action<string> melden)
    {
        // Keeps the count between 1 and 3: 0 or a negative value becomes 1, and 5 becomes 3.
        varianten = Math.Clamp(varianten, 1, 3);
        _ = (Brush)besitzer.FindResource("TextBrush");
        var muted = (Brush)besitzer.FindResource("MutedBrush");

        var fenster = new Window
        {
            Title = baustein == null
                ? "Rahmen mit KI malen"
                : Sprachen.Sprache.T("Rahmen um «{0}» malen",
                    Sprachen.Sprache.T(Rahmenbausteine.Text(baustein))),
            Width = 760, Height = 560, MinWidth = 560, MinHeight = 440,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = besitzer,
            Background = (Brush)besitzer.FindResource("BgBrush"),
        };

        // If the design's Spiel is blank or only whitespace, the prefilled motif falls back to the
        // design's name.
        var spiel = new TextBox
        {
            Text = design.Spiel.Trim().Length > 0 ? design.Spiel : design.Name,
            Margin = new Thickness(0, 2, 0, 10),
        };
        var modus = new ComboBox { Margin = new Thickness(0, 2, 0, 10) };
        // The key goes into Tag and the label into Content. The Entwerfen handler reads the key
        // back from Tag, not from the label.
        foreach (var (schluessel2, beschriftung) in Designwerkstatt.Rahmenmodi.Alle)
        {
            modus.Items.Add(new ComboBoxItem { Content = beschriftung, Tag = schluessel2 });
        }
        // Preselecting the first entry means SelectedItem is normally set. If it is not, the
        // handler still falls back to "voll".
        modus.SelectedIndex = 0;
        var wunsch = new TextBox
        {
            Margin = new Thickness(0, 2, 0, 10),
            ToolTip = "Ein eigener Satz zum Motiv — «mit Efeu und Laternen», «Neonröhren, kalt» — oder leer",
        };
        var stand = new TextBlock { Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        var entwuerfe = new WrapPanel();
        var entwerfen = new Button
        {
            Content = "Entwerfen", Style = (Style)besitzer.FindResource("Hauptknopf"),
            Padding = new Thickness(18, 8, 18, 8),
        };
        // This button stays disabled until a tile has set wahl, because Übernehmen only closes the
        // dialog once a choice exists.
        var uebernehmen = new Button
        {
            Content = "Übernehmen", Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(8, 0, 0, 0), IsEnabled = false,
        };
        var abbruch = new Button { Content = "Abbrechen", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(8, 0, 0, 0) };
        // wahl is shared by the tile callback, the Übernehmen handler and the return value. Each
        // new batch resets it.
        string? wahl = null;
        string gemalt = string.Empty; // welcher Modus wirklich gemalt wurde

        // Async void handler: it validates the motif, locks the buttons, clears the old drafts,
        // awaits the painting, and then builds new tiles on the UI thread.
        entwerfen.Click += async (_, _) =>
        {
            // Whitespace alone counts as empty. In that case the handler stops before any button
            // is disabled.
            if (spiel.Text.Trim().Length == 0)
            {
                stand.Text = "Bitte ein Spiel oder Motiv nennen.";
                return;
            }
            // Disabling both buttons blocks a second concurrent run. It also stops an earlier
            // tile's choice from being accepted while a new batch is being painted; clearing wahl
            // and the tiles serves the same purpose.
            entwerfen.IsEnabled = false;
            uebernehmen.IsEnabled = false;
            wahl = null;
            entwuerfe.Children.Clear();
            // With an element set, the mode is fixed to "baustein" and the combo box is not even
            // shown. Otherwise the selected Tag is used, or "voll" if there is none.
            var modusWert = baustein != null ? "baustein"
                : ((modus.SelectedItem as ComboBoxItem)?.Tag as string ?? "voll");
            // für ein Element dessen Seitenverhältnis, sonst quadratisch für Ecken und 16:9
            var flaeche = baustein != null
                ? Designwerkstatt.Seitenverhaeltnis(Rahmenbausteine.Mass(baustein, design).Item1,
                    Rahmenbausteine.Mass(baustein, design).Item2)
                : (modusWert == "ecken" ? "1:1" : "16:9");
            stand.Text = varianten == 1
                ? "Die KI malt … das dauert ein paar Sekunden."
                : Sprachen.Sprache.T("Die KI malt {0} Entwürfe gleichzeitig … das dauert ein paar Sekunden.", varianten);
            // Any exception is shown in the status line and reported through melden. The finally
            // block re-enables Entwerfen on both success and failure, but Übernehmen stays off
            // after a failure.
            try
            {
                var dateien = await Designwerkstatt.RahmenVariantenAsync(
                    schluessel, bildmodell, spiel.Text.Trim(), design.Anmutung, design.Akzent,
                    rahmenordner, modusWert, flaeche, wunsch.Text.Trim(),
                    baustein == null ? null : Rahmenbausteine.Text(baustein), varianten);
                // gemalt is only assigned after the call succeeds, right before the new tiles
                // exist. This way the returned mode belongs to the batch the choice came from.
                gemalt = modusWert;
                foreach (var d in dateien) melden(Sprachen.Sprache.T("KI-Rahmen gemalt: {0}", Path.GetFileName(d)));
                // The tiles are previewed with the edit for the mode that was just painted, not
                // for the combo box's current value. Choosing a tile records the file and unlocks
                // Übernehmen.
                Kacheln(besitzer, dateien, Vorschau(modusWert, design.Akzent), entwuerfe, datei =>
                {
                    wahl = datei;
                    uebernehmen.IsEnabled = true;
                });
                // With one file, Kacheln has already selected it, so the text invites accepting it
                // directly. With several, it asks for a click first.
                stand.Text = dateien.Count == 1
                    ? "Fertig — so sähe der Rahmen im Stream aus. «Übernehmen» legt ihn ins Design."
                    : Sprachen.Sprache.T("{0} Entwürfe — einen anklicken, dann «Übernehmen». Die anderen bleiben im Rahmen-Ordner.", dateien.Count);
            }
            catch (Exception ex) { stand.Text = ex.Message; melden(Sprachen.Sprache.T("KI-Rahmen: {0}", ex.Message)); }
            finally { entwerfen.IsEnabled = true; }
        };
        // Setting DialogResult closes the modal window. The guard ignores the click if no draft
        // has been chosen.
        uebernehmen.Click += (_, _) => { if (wahl != null) fenster.DialogResult = true; };
        abbruch.Click += (_, _) => { fenster.DialogResult = false; };

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        knoepfe.Children.Add(entwerfen);
        knoepfe.Children.Add(uebernehmen);
        knoepfe.Children.Add(abbruch);

        // Stacking order: title, explanation, motif, optional mode, wish, status, drafts, buttons.
        var stapel = new StackPanel { Margin = new Thickness(20) };
        stapel.Children.Add(new TextBlock { Text = fenster.Title, Style = (Style)besitzer.FindResource("Ueberschrift"), Margin = new Thickness(0, 0, 0, 4) });
        stapel.Children.Add(new TextBlock
        {
            Text = Sprachen.Sprache.T(baustein == null
                ? "Die KI malt den Rahmen auf einer leeren, hellen Fläche. Das Programm nimmt die Fläche danach weg und stellt die Mitte frei — der Rahmen liegt als Ebene im Design und lässt sich dort weiter einstellen."
                : "Die KI malt einen Rahmen im Format des Elements. Die Mitte wird freigestellt, der Rahmen wandert mit dem Element mit.")
                + (varianten == 1 ? Sprachen.Sprache.T(" Ein Entwurf je Klick (⚙ Einstellungen → KI-Zugang).")
                   : Sprachen.Sprache.T(" {0} Entwürfe je Klick (⚙ Einstellungen → KI-Zugang).", varianten)),
            Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14),
        });
        stapel.Children.Add(new TextBlock { Text = "Spiel oder Motiv", Foreground = muted, FontSize = 11 });
        stapel.Children.Add(spiel);
        // The mode picker appears only for whole-image frames, because for an element the mode is
        // always "baustein".
        if (baustein == null)
        {
            stapel.Children.Add(new TextBlock { Text = "Was gemalt wird", Foreground = muted, FontSize = 11 });
            stapel.Children.Add(modus);
        }
        stapel.Children.Add(new TextBlock { Text = "Eigener Wunsch (darf leer bleiben)", Foreground = muted, FontSize = 11 });
        stapel.Children.Add(wunsch);
        stapel.Children.Add(stand);
        stapel.Children.Add(entwuerfe);
        stapel.Children.Add(knoepfe);

        // The ScrollViewer lets the fixed-height window scroll once the draft tiles wrap beyond
        // it.
        fenster.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stapel };
        // Null is returned on cancel, on closing the window, or when nothing was chosen. Otherwise
        // the result pairs the chosen file with the painted mode.
        return fenster.ShowDialog() != true || wahl == null
            ? null
            : new Ergebnis(wahl, gemalt);
    }

    /// <summary>Die gemalten Entwürfe als Kacheln in <paramref name="entwuerfe"/>: ein Klick wählt einen
    /// und gibt ihn an <paramref name="gewaehlt"/>; ein einzelner Entwurf ist gleich gewählt.</summary>
    internal static void Kacheln(Window besitzer, IReadOnlyList<string> dateien, Rahmenbild.Bearbeitung vorschau,
        WrapPanel entwuerfe, Action<string> gewaehlt)
    {
        // Holds every tile of this call, so that a selection can reset the borders of all the
        // others.
        var kacheln = new List<Border>();
        void Waehlen(Border kachel, string datei)
        {
            // Only the chosen tile gets the accent border; all others are reset, so exactly one
            // is marked.
            foreach (var k in kacheln)
                k.BorderBrush = (Brush)besitzer.FindResource(
                    ReferenceEquals(k, kachel) ? "AccentBrush" : "LineBrush");
            // The callback runs after the borders are updated, so the marking and the reported
            // file always agree.
            gewaehlt(datei);
        }
        foreach (var datei in dateien)
        {
            var kachel = new Border
            {
                Width = 220, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(5),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
                BorderBrush = (Brush)besitzer.FindResource("LineBrush"),
                Background = (Brush)besitzer.FindResource("TileBrush"), Cursor = Cursors.Hand,
            };
            // The preview is decoded at 440 pixels, twice the 220-pixel tile width. The striped
            // backing from Rahmenwahlfenster shows through transparent areas.
            kachel.Child = new Border
            {
                Height = 124, Background = Rahmenwahlfenster.Streifen(), CornerRadius = new CornerRadius(6),
                Child = new Image { Source = Bildvorschau.Laden(datei, vorschau, 440), Stretch = Stretch.Uniform },
            };
            // Each lambda captures the tile and file of its own loop pass.
            kachel.MouseLeftButtonUp += (_, _) => Waehlen(kachel, datei);
            kacheln.Add(kachel);
            entwuerfe.Children.Add(kachel);
        }
        // Selecting the only tile at once fires gewaehlt immediately, so Zeigen enables Übernehmen
        // without a click.
        if (dateien.Count == 1)
            Waehlen(kacheln[0], dateien[0]);
    }
}
