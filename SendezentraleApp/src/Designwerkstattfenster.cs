using System;
using System.IO;
using Sendezentrale.Erkennung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>Das Fenster «Design mit KI entwerfen». Die KI schlaegt Farbwelt und Formsprache vor — nach Spielname oder Bild — und malt auf Wunsch eine Umrandung dazu.</summary>
public static class Designwerkstattfenster {
    /// <summary>
    /// Builds and shows the modal design dialog. Returns the proposal only when the user confirms
    /// with «Übernehmen»; cancelling or closing returns null. The design is changed in place only
    /// on confirm, so the caller must not rely on it staying untouched after a non-null result.
    /// </summary>
    public static Designvorschlag Zeigen(System.Windows.Window besitzer, Overlaydesign design,
        string schluessel, string modell, string bildmodell, string rahmenordner,
        Action<string> melden, int varianten = 1,
        Kidienst textKi = null, string ersatzhinweis = "") {
        // Limits the number of frame drafts to 1 to 3; for example 5 becomes 3 and 0 becomes 1.
        varianten = Math.Clamp(varianten, 1, 3);
        // Without a key, the frame options are disabled further down. The key must not be null,
        // since Trim is called on it.
        var kannEntwerfen = schluessel.Trim().Length > 0;

        var tb = (System.Windows.Media.Brush)besitzer.FindResource("TextBrush");
        var leise = (System.Windows.Media.Brush)besitzer.FindResource("MutedBrush");

        var fenster = new System.Windows.Window { Title = "Design mit KI entwerfen", Width = 640, Height = 620, MinWidth = 520, MinHeight = 480, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Owner = besitzer, Background = (System.Windows.Media.Brush)besitzer.FindResource("BgBrush") };
        // The game name falls back to the design's name when its game field is blank.
        var spiel = new System.Windows.Controls.TextBox { Text = design.Spiel.Trim().Length > 0 ? design.Spiel : design.Name, Margin = new System.Windows.Thickness(0, 2, 0, 10) };
        var ausBild = new System.Windows.Controls.RadioButton { Content = "aus einem Bild des Spiels", GroupName = "Weg", Foreground = tb, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var ausName = new System.Windows.Controls.RadioButton { Content = "aus dem Spielnamen", GroupName = "Weg", IsChecked = true, Foreground = tb, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var nurRahmen = new System.Windows.Controls.RadioButton { Content = "nur die Umrandung — Farben bleiben, wie sie sind", GroupName = "Weg", Foreground = tb, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var bildpfad = new System.Windows.Controls.TextBox { IsEnabled = false };
        var bildWaehlen = new System.Windows.Controls.Button { Content = "…", Width = 34, Margin = new System.Windows.Thickness(6, 0, 0, 0), IsEnabled = false };
        var zeile = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(22, 0, 0, 10) };
        System.Windows.Controls.DockPanel.SetDock(bildWaehlen, System.Windows.Controls.Dock.Right);
        zeile.Children.Add(bildWaehlen); zeile.Children.Add(bildpfad);
        // Declared before relabeln so the lambda can capture it while the checkbox is created
        // later. The null check inside covers events that fire before the assignment.
        System.Windows.Controls.CheckBox rahmenHaken = null;
        // Only the image path row follows «aus Bild»; the extra-frame checkbox is hidden in
        // frame-only mode, since that mode already paints the frame.
        Action relabeln = () => { var amBild = ausBild.IsChecked == true; bildpfad.IsEnabled = amBild; bildWaehlen.IsEnabled = amBild; if (rahmenHaken != null) rahmenHaken.Visibility = nurRahmen.IsChecked == true ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; };
        ausBild.Checked += (_, __) => relabeln(); ausName.Checked += (_, __) => relabeln(); nurRahmen.Checked += (_, __) => relabeln();
        bildWaehlen.Click += (_, __) => { var v = new Microsoft.Win32.OpenFileDialog { Title = Sprache.T("Ein Bild aus dem Spiel (Screenshot oder Keyart)"), Filter = Sprache.T("Bilder (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*"), InitialDirectory = Dateiordner.Start("spielbild", Dateiordner.OrdnerVon(bildpfad.Text)) }; if (v.ShowDialog(fenster) == true) { bildpfad.Text = v.FileName; Dateiordner.Merken("spielbild", v.FileName); } };
        var dazuRahmen = rahmenHaken = new System.Windows.Controls.CheckBox { Content = "dazu eine Umrandung malen lassen", Foreground = tb, Margin = new System.Windows.Thickness(0, 4, 0, 0), IsChecked = true, ToolTip = "Die Umrandung kostet eine zweite KI-Anfrage und dauert länger." };
        // The frame-only mode is disabled as well, and both tooltips explain why.
        if (!kannEntwerfen) { dazuRahmen.IsChecked = false; dazuRahmen.IsEnabled = false; nurRahmen.IsEnabled = false; var e = Kiwahl.Fehlt(Kiaufgabe.Bilderzeugung); nurRahmen.ToolTip = e; dazuRahmen.ToolTip = e; }
        var stand = new System.Windows.Controls.TextBlock { Foreground = leise, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        var felder = new System.Windows.Controls.StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        var proben = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        var beschreibung = new System.Windows.Controls.TextBlock { Foreground = tb, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        var begruendung = new System.Windows.Controls.TextBlock { Foreground = leise, TextWrapping = System.Windows.TextWrapping.Wrap, FontStyle = System.Windows.FontStyles.Italic };
        felder.Children.Add(proben); felder.Children.Add(beschreibung); felder.Children.Add(begruendung);
        Designvorschlag vorschlag = null;
        // Reset on each run so an earlier run's frame is never applied with a new proposal.
        string gemalterRahmen = null; // Pfad einer KI-gemalten Umrandung
        var entwerfen = new System.Windows.Controls.Button { Content = "Entwerfen", Style = (System.Windows.Style)besitzer.FindResource("Hauptknopf"), Padding = new System.Windows.Thickness(18, 8, 18, 8) };
        var uebernehmen = new System.Windows.Controls.Button { Content = "Übernehmen", Padding = new System.Windows.Thickness(18, 8, 18, 8), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsEnabled = false };
        var abbrechen = new System.Windows.Controls.Button { Content = "Abbrechen", Padding = new System.Windows.Thickness(18, 8, 18, 8), Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        // Die Umrandung malt die KI in einer eigenen Anfrage, nach der Farbwelt.
        // Liefert den gewaehlten Entwurf — oder null, wenn nichts uebernommen wird.
        async System.Threading.Tasks.Task<string> RahmenMalenAsync(string spielname, string anmutung, string akzent) {
            // The frame is always requested full-surface ("voll") at 16:9. Uebernehmen later
            // inserts it with the same "voll" presets, so these two places must stay in step.
            var entwuerfe = await Designwerkstatt.RahmenVariantenAsync(schluessel, bildmodell, spielname, anmutung, akzent, rahmenordner, "voll", "16:9", null, null, varianten);
            foreach (var e in entwuerfe) melden(Sprache.T("KI-Rahmen gemalt: {0}", System.IO.Path.GetFileName(e)));
            var (ausschnitt, weissweg) = Rahmenmalfenster.Vorgabe("voll");
            return Rahmenwahlfenster.Zeigen(besitzer, entwuerfe, new Rahmenbild.Bearbeitung(ausschnitt, akzent, 0, weissweg, 0), "Welcher Entwurf?");
        }
        // Validation returns before the buttons are disabled, so no state needs restoring. The
        // finally block re-enables «Entwerfen» on every later path, including early returns.
        entwerfen.Click += async (_, __) => {
            if (spiel.Text.Trim().Length == 0) { stand.Text = "Bitte ein Spiel nennen — daraus entsteht die Farbwelt."; return; }
            if (ausBild.IsChecked == true && bildpfad.Text.Trim().Length == 0) { stand.Text = "Bitte ein Bild wählen."; return; }
            // Disabling «Übernehmen» while a run is in progress keeps a half-finished proposal
            // from being applied.
            entwerfen.IsEnabled = false; uebernehmen.IsEnabled = false; gemalterRahmen = null;
            stand.Text = "Die KI entwirft … das dauert ein paar Sekunden.";
            try {
                // Frame-only mode skips the colour request entirely and wraps the current colours
                // in a proposal so that «Übernehmen» has something to apply.
                if (nurRahmen.IsChecked == true) {
                    // Uses the clamped count, not the raw argument.
                    stand.Text = varianten == 1 ? "Die KI malt die Umrandung … das dauert länger als Farben." : Sprache.T("Die KI malt {0} Umrandungen … das dauert länger als Farben.", varianten);
                    gemalterRahmen = await RahmenMalenAsync(spiel.Text.Trim(), design.Anmutung, design.Akzent);
                    // Returns before the proposal is set, so «Übernehmen» stays disabled.
                    if (gemalterRahmen == null) { stand.Text = "Kein Entwurf gewählt — nichts geändert."; return; }
                    vorschlag = new Designvorschlag(design.Akzent, design.Grundfarbe, design.Schrift, design.Anmutung, "Nur die Umrandung wurde neu gemalt — Farben und Formsprache sind unverändert.");
                    stand.Text = "Fertig. Die Umrandung ist da, die Farben blieben:";
                    Anzeigen(vorschlag); return;
                }
                // Texte macht der gewählte KI-Dienst nur, wenn es OpenAI ist — sonst Gemini.
                Kidienst textdienst = textKi != null && textKi.Kennung == "openai" ? textKi : null;
                // Every other service, or none at all, goes through the Gemini calls with the key
                // and model.
                if (textdienst != null) {
                    stand.Text = Sprache.T("{0} entwirft … das dauert ein paar Sekunden.", textdienst.Name);
                    vorschlag = await Designwerkstatt.VorschlagenAsync(textdienst.Anfrage, textdienst.Textmodell, spiel.Text.Trim(), design, ausBild.IsChecked == true ? bildpfad.Text.Trim() : null);
                } else {
                    vorschlag = ausBild.IsChecked == true
                        ? await Designwerkstatt.AusBildAsync(schluessel, modell, spiel.Text.Trim(), bildpfad.Text.Trim(), design)
                        : await Designwerkstatt.AusSpielAsync(schluessel, modell, spiel.Text.Trim(), design);
                }
                // The log names the passed-in service, or "Gemini" when none was given; the
                // fallback note is appended only when it is non-empty.
                melden(Sprache.T("KI-Design entworfen von {0}", textKi?.Name ?? "Gemini") + (ersatzhinweis.Length > 0 ? " (" + ersatzhinweis + ")" : string.Empty));
                melden(Sprache.T("KI-Design «{0}»: {1} auf {2}, {3} — {4}", spiel.Text.Trim(), vorschlag.Akzent, vorschlag.Grundfarbe, vorschlag.Anmutung, vorschlag.Begruendung));
                // A failed frame still keeps the colour proposal: it is shown and can be applied
                // without a frame, instead of the whole run failing.
                if (dazuRahmen.IsChecked == true) {
                    stand.Text = "Farbwelt steht. Jetzt die Umrandung — das dauert länger.";
                    try { gemalterRahmen = await RahmenMalenAsync(spiel.Text.Trim(), vorschlag.Anmutung, vorschlag.Akzent); }
                    catch (Exception erx) { melden(Sprache.T("KI-Rahmen: {0}", erx.Message)); stand.Text = Sprache.T("Die Farbwelt steht. Die Umrandung hat nicht geklappt: {0}", erx.Message); Anzeigen(vorschlag); return; }
                }
                stand.Text = "Fertig. So sähe das Design aus:";
                Anzeigen(vorschlag);
            } catch (Exception ex) {
                // Clearing the proposal means «Übernehmen» does nothing, even if it was enabled by
                // an earlier run.
                vorschlag = null;
                stand.Text = ex.Message; melden(Sprache.T("KI-Design: {0}", ex.Message));
            } finally { entwerfen.IsEnabled = true; }
        };
        // Declared as a local function, so the click handler above can call it before this point
        // in the source.
        void Anzeigen(Designvorschlag v) {
            proben.Children.Clear();
            // Each colour gets a swatch, a label and its raw text. Only the base label follows the
            // English setting.
            foreach (var (farbe, bezeichnung) in new (string, string)[] { (v.Akzent, "Akzent"), (v.Grundfarbe, Sprache.IstEnglisch ? "Base" : "Grund"), (v.Schrift, "Schrift"), })
                proben.Children.Add(new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 14, 0), Children = {
                    new System.Windows.Controls.Border { Width = 64, Height = 40, CornerRadius = new System.Windows.CornerRadius(6), BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(1), Background = Pinsel(farbe) },
                    new System.Windows.Controls.TextBlock { Text = bezeichnung, Foreground = leise, FontSize = 11, Margin = new System.Windows.Thickness(0, 3, 0, 0) },
                    new System.Windows.Controls.TextBlock { Text = farbe, Foreground = leise, FontSize = 10 } } });
            // The frame line appears only when a frame was painted in this run.
            beschreibung.Text = Sprache.T("Formsprache: {0}", Sprache.T(Anmutungen.Text(v.Anmutung))) + (gemalterRahmen != null ? Sprache.T("\nUmrandung: {0}", System.IO.Path.GetFileName(gemalterRahmen)) : string.Empty);
            begruendung.Text = v.Begruendung;
            felder.Visibility = System.Windows.Visibility.Visible;
            uebernehmen.IsEnabled = true;
        }
        uebernehmen.Click += (_, __) => {
            // Guards against a proposal cleared by a later failed run.
            if (vorschlag == null) return;
            vorschlag.Anwenden(design);
            // Eine KI-gemalte Umrandung ersetzt alle vollflaechigen Ebenen und wird
            // als Rahmen an den Anfang der Ebenenliste gesetzt.
            if (gemalterRahmen != null) { var (ausschnitt, weissweg) = Rahmenmalfenster.Vorgabe("voll"); design.Ebenen.RemoveAll(x => x.Vollflaechig); design.Ebenen.Insert(0, new Ebene { Art = "rahmen", Datei = Path.GetFileName(gemalterRahmen), Ausschnitt = ausschnitt, Weissweg = weissweg }); }
            // Setting DialogResult closes the modal window, so ShowDialog below returns true.
            fenster.DialogResult = true;
        };
        abbrechen.Click += (_, __) => fenster.DialogResult = false;
        var inhalt = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        inhalt.Children.Add(new System.Windows.Controls.TextBlock { Text = "Design mit KI entwerfen", Style = (System.Windows.Style)besitzer.FindResource("Ueberschrift"), Margin = new System.Windows.Thickness(0, 0, 0, 14), ToolTip = "Die KI schlägt Farbwelt und Formsprache vor. Elemente, Szenen, Spielquelle und Stile bleiben unberührt." });
        inhalt.Children.Add(new System.Windows.Controls.TextBlock { Text = "Spiel", Foreground = leise, FontSize = 11 });
        inhalt.Children.Add(spiel);
        inhalt.Children.Add(ausName); inhalt.Children.Add(ausBild);
        inhalt.Children.Add(nurRahmen);
        inhalt.Children.Add(zeile);
        inhalt.Children.Add(dazuRahmen);
        inhalt.Children.Add(stand);
        inhalt.Children.Add(felder);
        var knoepfe = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        knoepfe.Children.Add(entwerfen); knoepfe.Children.Add(uebernehmen); knoepfe.Children.Add(abbrechen);
        inhalt.Children.Add(knoepfe);
        ((System.Windows.Window)fenster).Content = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = inhalt };
        // Uses the window's own ShowDialog, not Dialogzeige.Zeigen.
        return fenster.ShowDialog() == true ? vorschlag : null;
    }

    /// <summary>
    /// Turns a colour string into a brush. Text the converter cannot parse gives gray, so a bad
    /// colour from the AI does not break the preview.
    /// </summary>
    private static System.Windows.Media.Brush Pinsel(string farbe) {
        try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(farbe)); }
        catch (FormatException) { return System.Windows.Media.Brushes.Gray; }
    }
}
