/*
 * Builds the editor for an appointment's partner section and writes a folder of files for those
 * partners. `Bauen` creates the controls, and its closures change `termin.MitDabei` directly.
 * `Eintragen` rebuilds the partner rows from the current plan and then calls `Aktualisieren`,
 * which fills the status line and shows or hides the rights warning. Saved groups live in
 * `einstellungen.Partnergruppen` and are written out through `EinstellungenSpeicher.Speichern`.
 * Each channel field gets a delayed Twitch search list from `SucheAnhaengen`. `DateienAblegen`
 * writes the announcement text and copies the promo image into a folder under Documents.
 */
namespace Sendezentrale.App;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;

/// <summary>Der Abschnitt «Mit dabei» im Streamtermin: Partner, die mit
/// an Bord sind.</summary>
internal static class Mitdabeiteil
{
    /// <summary>Die Rechte, die Raid, «!team» und Stream Together brauchen.</summary>
    private static readonly string[] Rechte =
    [
        "channel:manage:raids", "user:write:chat", "channel:manage:guest_star"
    ];

    /// <param name="termin">Der gerade bearbeitete Termin; sein «Mit dabei»
    /// wird direkt geändert.</param>
    public static UIElement Bauen(Streamtermin termin, Einstellungen? einstellungen,
        Auftritt auftritt, Brush leise)
    {
        // The panel stacks, top to bottom: the group header, the mode choice, the partner rows,
        // the add button, the options and the status line. All handlers below read
        // `termin.MitDabei` when they run, because that plan can be replaced or set to null while
        // the panel is open.
        var panel = new StackPanel();

        // Kopfzeile: gespeicherte Gruppe wählen, speichern, löschen
        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // With no settings this is an empty local list, so nothing can be chosen from it. The save
        // and delete handlers also return early when `einstellungen` is null.
        var gruppen = einstellungen?.Partnergruppen ?? new List<Partnerplan>();
        // Editable so a new group name can be typed in. Text starts as the appointment's own group
        // name, and groups with an empty name are left out of the first item list.
        var gruppe = new ComboBox { IsEditable = true,
            Text = termin.MitDabei?.Gruppe ?? string.Empty,
            ItemsSource = gruppen.Select(g => g.Gruppe).Where(n => n.Length > 0).ToList(),
            ToolTip = "Gespeicherte Partnergruppe wählen — oder einen neuen Namen eintippen und «Als Gruppe speichern»" };
        var speichern = new Button { Content = "Als Gruppe speichern", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Partner, Art und Häkchen unter diesem Namen merken — beim nächsten Mal mit einem Klick wieder da" };
        var loeschen = new Button { Content = "✕", Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(4, 0, 0, 0), ToolTip = "Diese gespeicherte Gruppe löschen" };
        DockPanel.SetDock(loeschen, Dock.Right);
        DockPanel.SetDock(speichern, Dock.Right);
        // The delete button is added first so it docks at the far right, with the save button to
        // its left. The combo box is added last and fills the rest.
        kopf.Children.Add(loeschen);
        kopf.Children.Add(speichern);
        kopf.Children.Add(gruppe);          // als letztes: füllt den Rest
        panel.Children.Add(kopf);

        // Eigene Stream oder Hauptstream mit Gästen — vor den Partnern
        var art = new ComboBox { Margin = new Thickness(0, 0, 0, 6),
            ToolTip = "Jeder eigener Stream: alle senden auf ihrem Kanal, Twitch «Stream Together» verbindet sie. " +
                      "Hauptstream mit Gästen: die Gäste kommen über Stream Together in deinen Stream." };
        // The Tag strings are written to `Partnerplan.Art`. `Eintragen` shows any `Art` other than
        // "haupt" as "eigene".
        art.Items.Add(new ComboBoxItem { Content = "Jeder eigener Stream", Tag = "eigene" });
        art.Items.Add(new ComboBoxItem { Content = "Hauptstream mit Gästen", Tag = "haupt" });
        panel.Children.Add(art);
        var liste = new StackPanel();
        panel.Children.Add(liste);
        var neu = new Button { Content = "+ Partner", Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Einen Twitch-Kanal dazunehmen — Name, @Name oder der Link zum Kanal" };
        panel.Children.Add(neu);

        // Was mit der Partnerschaft passieren soll
        Partnerplan? Plan() => termin.MitDabei;
        // Each checkbox holds its reader delegate in `Tag`, so `Eintragen` can set every box from
        // a plan. The write-back uses `Click`, which only user clicks raise, so setting
        // `IsChecked` in `Eintragen` does not write back into the plan. Clicking while no plan
        // exists changes nothing but still refreshes the status.
        CheckBox Box(string text, string tipp, Func<Partnerplan, bool> lesen, Action<Partnerplan, bool> setzen)
        {
            var box = new CheckBox { Content = text, ToolTip = tipp, Margin = new Thickness(0, 3, 12, 3) };
            box.Click += (_, _) => { if (Plan() is { } g) setzen(g, box.IsChecked == true); Aktualisieren(); };
            box.Tag = lesen;
            return box;
        }
        // `FindResource` throws when the application has no "WarnBrush" resource. The sign stays
        // collapsed until `Aktualisieren` finds a missing Twitch scope.
        var warnung = new TextBlock { Foreground = (Brush)Application.Current.FindResource("WarnBrush"), FontSize = 15,
            Text = "⚠", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            ToolTip = Sprache.T("⚠ Für Raid, «!team» und Stream Together einmal bei Twitch neu anmelden " +
                "(⚙ Einstellungen → Leitstand → «Bei Twitch neu anmelden …»).") };
        var stand = new TextBlock { Foreground = leise, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // The order of this array matters: the layout loop below picks boxes by index.
        var haken = new[]
        {
            Box("Im Titel nennen", "Hängt «· mit @partner» an den Twitch-Titel", p => p.ImTitel, (p, a) => p.ImTitel = a),
            Box("Discord, Webseite, Werbebild",
                "In Discord, auf der Webseite und im Werbebild nennen: Ankündigung, Live-Meldung, Clan-Seite und Thumbnail nennen die Partner mit Link",
                p => p.Ankuendigen, (p, a) => p.Ankuendigen = a),
            Box("Stream Together einladen",
                "Beim Livegehen über Stream Together einladen: Die Sendezentrale schickt den Partnern die Einladung von Twitch — " +
                "sie nehmen sie in ihrem Twitch an",
                p => p.StreamTogether, (p, a) => p.StreamTogether = a),
            Box("«!team» alle 30 min", "«!team» im Chat und alle 30 Minuten nennen: Auf «!team» (auch «!multi») antwortet die " +
                "Sendezentrale mit allen Kanälen — und nennt sie alle 30 Minuten von selbst",
                p => p.TeamImChat, (p, a) => p.TeamImChat = a),
            Box("Am Ende Raid anbieten", "Am Ende Raid zum Partner anbieten: Beim Beenden: Raid zum Partner, der noch live ist (Teamkollege zuerst)",
                p => p.Raid, (p, a) => p.Raid = a),
            Box("Raid automatisch", "Raid automatisch starten: Ohne Nachfrage beim Beenden — sonst fragt die Sendezentrale",
                p => p.RaidAutomatisch, (p, a) => p.RaidAutomatisch = a)
        };
        var optionen = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var je2 = new UniformGrid { Columns = 2 };
        // `UniformGrid` fills row by row. The sequence 0,3 then 1,4 then 2,5 therefore puts boxes
        // 0, 1 and 2 in the left column and 3, 4 and 5 in the right one.
        foreach (var n in new[] { 0, 3, 1, 4, 2, 5 })           // links Titel/Discord/Stream Together, rechts «!team»/Raid/automatisch
            je2.Children.Add(haken[n]);
        optionen.Children.Add(je2);
        var datei = new Button { Content = "Dateien für die Partner …",
            Padding = new Thickness(10, 3, 10, 3),
            ToolTip = "Legt Ankündigung (Text) und Werbebild in einen Ordner und öffnet ihn — zum Weitergeben an die Partner" };
        optionen.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { datei, warnung } });
        panel.Children.Add(optionen);

        panel.Children.Add(stand);

        // Writes only while a plan exists. `Eintragen` sets `SelectedItem` too, so a plan whose
        // `Art` is neither value can be rewritten to "eigene" as soon as the selection changes.
        art.SelectionChanged += (_, _) =>
        {
            if (termin.MitDabei is { } g && art.SelectedItem is ComboBoxItem i && i.Tag is string a) g.Art = a;
        };

        // Rebuilds all partner rows from scratch and is called after every change to the
        // structure: adding, removing, choosing a group, saving or deleting one.
        void Eintragen()
        {
            liste.Children.Clear();
            var plan = termin.MitDabei;
            // False for a null plan and for an empty channel list. In both cases the mode choice
            // and the options are collapsed and saving is disabled.
            bool vorhanden = plan?.Kanaele?.Count > 0;
            optionen.Visibility = art.Visibility = vorhanden ? Visibility.Visible : Visibility.Collapsed;
            speichern.IsEnabled = vorhanden;
            // The delete button shows only when the trimmed text exactly matches a saved group
            // name. The comparison is ordinal, so "Team" does not match "team".
            loeschen.Visibility = gruppen.Any(g => g.Gruppe == (gruppe.Text ?? string.Empty).Trim())
                ? Visibility.Visible : Visibility.Collapsed;
            // Without a plan, the mode choice and checkboxes are not updated. They are hidden at
            // that point anyway.
            if (plan is null) { Aktualisieren(); return; }
            // `First` cannot fail here, because the expression always yields one of the two tags
            // added above.
            art.SelectedItem = art.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == (plan.Art == "haupt" ? "haupt" : "eigene"));
            foreach (var b in haken) b.IsChecked = ((Func<Partnerplan, bool>)b.Tag!)(plan);

            for (int n = 0; n < plan.Kanaele.Count; n++)
            {
                var k = plan.Kanaele[n];
                var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var weg = new Button { Content = "✕", Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(4, 0, 0, 0), ToolTip = "Diesen Partner herausnehmen" };
                // A `for` loop shares one variable `n` across all iterations. The copy gives each
                // remove button its own index.
                int nr = n;
                // The whole list is rebuilt after a removal because later rows' indices shift. For
                // example, removing index 0 of three turns the old 1 and 2 into 0 and 1. Removing
                // the last channel sets the plan to null, which hides the options.
                weg.Click += (_, _) => { plan.Kanaele.RemoveAt(nr); if (plan.Kanaele.Count == 0) termin.MitDabei = null; Eintragen(); };
                DockPanel.SetDock(weg, Dock.Right);
                zeile.Children.Add(weg);

                var rolle = new ComboBox { Width = 170, Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = "Teamkollege: fährt im selben Auto — fährt er, kommt sein Stream klein oben rechts ins Bild (über SimDash)" };
                rolle.Items.Add(new ComboBoxItem { Content = "Teamkollege", Tag = "team" });
                rolle.Items.Add(new ComboBoxItem { Content = "Clan", Tag = "clan" });
                rolle.Items.Add(new ComboBoxItem { Content = "Gast", Tag = "gast" });
                // An unknown or empty role is shown as "Gast", but it is not written to `k.Rolle`.
                // The change handler is attached only on the next line, so this assignment
                // triggers nothing.
                rolle.SelectedItem = rolle.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == k.Rolle) ?? rolle.Items[2];
                rolle.SelectionChanged += (_, _) => { if (rolle.SelectedItem is ComboBoxItem x && x.Tag is string r) k.Rolle = r; };
                DockPanel.SetDock(rolle, Dock.Right);
                zeile.Children.Add(rolle);

                var feld = new TextBox { Text = k.Kanal, ToolTip = "Twitch-Kanal: Name, @Name oder Link (twitch.tv/name)" };
                // A search hit sets both the model and the field text, then refreshes the status.
                SucheAnhaengen(feld, einstellungen, login => { k.Kanal = login; feld.Text = login; Aktualisieren(); });
                // On leaving the field, the input is reduced to a login by `Partner.Login`. If
                // that yields nothing, the trimmed raw text is kept, and `Aktualisieren` then
                // reports it as invalid.
                feld.LostFocus += (_, _) => { var lo = Partner.Login(feld.Text); k.Kanal = lo.Length > 0 ? lo : (feld.Text ?? string.Empty).Trim(); feld.Text = k.Kanal; Aktualisieren(); };
                var vor = new TextBlock { Text = "twitch.tv/", Foreground = leise,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) };
                DockPanel.SetDock(vor, Dock.Left);
                zeile.Children.Add(vor);
                zeile.Children.Add(feld);                       // als letztes: füllt den Rest
                liste.Children.Add(zeile);
            }
            Aktualisieren();
        }

        // Rebuilds the status lines from the current plan. With no plan, it clears them.
        void Aktualisieren()
        {
            if (termin.MitDabei is not { } plan) { stand.Text = string.Empty; return; }
            // Collects entries that are not empty but that `Partner.Login` cannot turn into a
            // login.
            var frei = plan.Kanaele
                .Where(k => k.Kanal.Length > 0 && Partner.Login(k.Kanal).Length == 0)
                .Select(k => k.Kanal).ToList();
            var zeilen = new List<string>();
            // The title preview appears only when `Partner.Kanaele` returns at least one channel.
            if (Partner.Kanaele(plan).Count > 0)
                zeilen.Add(Sprache.T("Titel: {0}", Partner.TitelMit(termin.Titel, plan)));
            foreach (var k in frei)
            {
                // With a suggestion, the warning asks whether that name was meant; otherwise it
                // just calls the channel invalid.
                string vor = Partner.Vorschlag(k);
                zeilen.Add(vor is { Length: > 0 }
                    ? Sprache.T("⚠ «{0}» gibt es auf Twitch nicht — gemeint «{1}»?", k, vor)
                    : Sprache.T("⚠ kein gültiger Twitch-Kanal: {0}", k));
            }
            // Notes which teammate is used once more than one row has the role "team".
            if (plan.Kanaele.Count(k => k.Rolle == "team") > 1)
                zeilen.Add(Sprache.T("Beim Fahrerwechsel kommt der erste Teamkollege ins Bild."));
            string erteilt = einstellungen?.TwitchRechte ?? string.Empty;
            // Shown only when settings exist and at least one of the three `Rechte` is missing
            // from the granted string, as judged by `Leitstand.HatRecht`.
            warnung.Visibility = einstellungen is not null &&
                Rechte.Any(r => !Leitstand.HatRecht(erteilt, r))
                    ? Visibility.Visible : Visibility.Collapsed;
            // An empty list leaves the status text empty.
            stand.Text = string.Join(Environment.NewLine, zeilen);
        }

        neu.Click += (_, _) =>
        {
            // The plan is created only when the first partner is added. Each click adds a blank
            // `Partnerkanal` row.
            if (termin.MitDabei is null) termin.MitDabei = new Partnerplan();
            termin.MitDabei.Kanaele.Add(new Partnerkanal());
            Eintragen();
        };

        gruppe.SelectionChanged += (_, _) =>
        {
            // Acts only when a listed name is picked, not when text is typed. The appointment gets
            // `gespeichert.Kopie()` rather than the stored entry itself.
            if (gruppe.SelectedItem is string name && gruppen.FirstOrDefault(g => g.Gruppe == name) is { } gespeichert)
            {
                termin.MitDabei = gespeichert.Kopie();
                Eintragen();
            }
        };
        // Refreshes the rows and the delete button's visibility for whatever name has been typed.
        gruppe.LostFocus += (_, _) => Eintragen();

        speichern.Click += (_, _) =>
        {
            // Needs both settings and a plan; the save button is disabled anyway while the plan
            // has no channels.
            if (einstellungen is null || termin.MitDabei is not { } plan) return;
            string name = (gruppe.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                stand.Text = Sprache.T("Erst einen Namen für die Gruppe eintippen (z. B. «Teamrennen mit Max»).");
                gruppe.Focus();
                return;
            }
            plan.Gruppe = name;
            // Removing by name first keeps one entry per exact name, so saving under an existing
            // name replaces it.
            gruppen.RemoveAll(g => g.Gruppe == name);
            gruppen.Add(plan.Kopie());
            // Sorted in the current culture, ignoring case, before the settings are written to
            // disk.
            gruppen.Sort((x, y) => string.Compare(x.Gruppe, y.Gruppe, StringComparison.CurrentCultureIgnoreCase));
            EinstellungenSpeicher.Speichern(einstellungen);
            gruppe.ItemsSource = gruppen.Select(g => g.Gruppe).ToList();
            gruppe.Text = name;
            Eintragen();
            // `Eintragen` has just rewritten the status through `Aktualisieren`, so the
            // confirmation is placed in front of those lines.
            stand.Text = Sprache.T("Gruppe «{0}» gespeichert.", name) + Environment.NewLine + stand.Text;
        };

        loeschen.Click += (_, _) =>
        {
            if (einstellungen is null) return;
            string name = (gruppe.Text ?? string.Empty).Trim();
            // Returns when no saved group has this exact name, so nothing is written to disk.
            if (gruppen.RemoveAll(g => g.Gruppe == name) == 0) return;
            EinstellungenSpeicher.Speichern(einstellungen);
            gruppe.ItemsSource = gruppen.Select(g => g.Gruppe).ToList();
            gruppe.Text = string.Empty;
            // Only the group name is cleared; the appointment keeps its channels and options.
            if (termin.MitDabei is { } plan) plan.Gruppe = string.Empty;
            Eintragen();
            stand.Text = Sprache.T("Gruppe «{0}» gelöscht.", name);
        };

        datei.Click += (_, _) =>
        {
            // Only I/O and access errors end up in the status line; any other exception
            // propagates.
            try { DateienAblegen(termin, auftritt); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { stand.Text = Sprache.T("Ordner ging nicht: {0}", ex.Message); }
        };

        Eintragen();
        return panel;
    }

    /// <summary>Legt Ankündigung (Text) und Werbebild in einen Ordner unter
    /// «Dokumente» und öffnet ihn im Explorer.</summary>
    /// <returns>Der Pfad des Ordners.</returns>
    public static string DateienAblegen(Streamtermin termin, Auftritt auftritt)
    {
        // The folder name is the start time as "yyyy-MM-dd HHmm", a space and the title. Every
        // character not allowed in a file name becomes '_', so the title "A/B" turns into "A_B".
        string name = string.Concat($"{termin.Beginn:yyyy-MM-dd HHmm} {termin.Titel}"
            .Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '_' : z)).Trim();
        // Longer names are cut to 80 characters and trimmed again, since the cut can leave a
        // trailing space.
        if (name.Length > 80) name = name.Substring(0, 80).Trim();
        string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sendezentrale", "Partner", name);
        // Does nothing if the folder exists. The files below are then overwritten, so running this
        // again refreshes them.
        Directory.CreateDirectory(ordner);
        string text = Streamplan.Ankuendigung(termin, auftritt) + Environment.NewLine + Environment.NewLine +
            Partner.Chattext(termin.MitDabei);
        // `UTF8Encoding(true)` writes a byte order mark before the text.
        File.WriteAllText(Path.Combine(ordner, "ankuendigung.txt"), text.Trim() + Environment.NewLine, new UTF8Encoding(true));
        if (termin.HatBild)
            File.Copy(termin.Bild, Path.Combine(ordner, "werbebild" + Path.GetExtension(termin.Bild)), true);
        // The path is quoted so folder names with spaces reach Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ordner + "\"") { UseShellExecute = true });
        return ordner;
    }

    // ===================================================== Twitch-Suche (Eingabe als Sucher)

    /// <summary>Hängt an ein Eingabefeld eine Liste passender Twitch-Kanäle an. Klick oder
    /// Pfeiltaste+Enter setzt den Kanal ein; frei tippen geht weiterhin. Wird das Feld
    /// entladen, hört die Suche auf.</summary>
    private static void SucheAnhaengen(TextBox feld, Einstellungen? einstellungen, Action<string> gewaehlt)
    {
        // Without settings, or without a Twitch login, nothing is attached and the field stays a
        // plain text box.
        if (einstellungen is null) return;
        var dienst = new Twitchdienst(einstellungen, EinstellungenSpeicher.Speichern);
        if (!dienst.Angemeldet) return;
        var res = Application.Current;
        var liste = new ListBox { Focusable = false, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, MaxHeight = 340 };
        ScrollViewer.SetHorizontalScrollBarVisibility(liste, ScrollBarVisibility.Disabled);
        var rahmen = new Border { Child = liste, Background = Res("RaisedBrush"),
            BorderBrush = Res("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4) };
        var popup = new Popup { PlacementTarget = feld, Placement = PlacementMode.Bottom,
            VerticalOffset = 4, StaysOpen = false, AllowsTransparency = true, Child = rahmen };
        // Each keystroke restarts this timer, so a search runs only after typing pauses for 350
        // ms.
        var takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        string genommen = string.Empty;             // zuletzt gewählter Kanal — danach nicht erneut suchen
        bool stumm = false;                         // Einsetzen löst TextChanged aus — die Liste soll dafür zu bleiben
        // The token source of the latest search; it is cancelled when a newer tick runs or when
        // the field unloads.
        CancellationTokenSource? laufend = null;

        Brush Res(string name) => (Brush)res.FindResource(name);

        // Builds one result row: a 30-pixel picture tile, an optional live mark docked right, and
        // name and game filling the rest. If the image fails to load, the error is swallowed and
        // the plain tile colour stays.
        UIElement TrefferBild(Kanaltreffer t)
        {
            var zeile = new DockPanel();
            var bild = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(6), Background = Res("TileBrush"), Margin = new Thickness(0, 0, 10, 0) };
            if (Uri.TryCreate(t.Bild, UriKind.Absolute, out var quelle))
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit(); bmp.UriSource = quelle; bmp.DecodePixelWidth = 60; bmp.EndInit();
                    bild.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                }
                catch { }
            }
            DockPanel.SetDock(bild, Dock.Left);
            zeile.Children.Add(bild);
            if (t.Live)
            {
                var punkt = new TextBlock { Text = "● live", Foreground = Res("AlertBrush"), FontSize = 11, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 2, 0) };
                DockPanel.SetDock(punkt, Dock.Right);
                zeile.Children.Add(punkt);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = t.Name, Foreground = Res("TextBrush"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            if (t.Spiel.Length > 0)
                text.Children.Add(new TextBlock { Text = t.Spiel, Foreground = Res("MutedBrush"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            zeile.Children.Add(text);
            return zeile;
        }

        // Does nothing unless a row holding a `Kanaltreffer` is selected. `genommen` stops the
        // next tick from searching the chosen login again. `stumm` mutes the `TextChanged` that
        // the callback causes when it writes the field; `finally` clears it even if the callback
        // throws.
        void Uebernimmt()
        {
            if (liste.SelectedItem is not ListBoxItem { Tag: Kanaltreffer t }) return;
            popup.IsOpen = false;
            takt.Stop();
            genommen = t.Login;
            stumm = true;
            try { gewaehlt(t.Login); } finally { stumm = false; }
            feld.Focus();
            feld.CaretIndex = feld.Text.Length;
        }

        takt.Tick += async (_, _) =>
        {
            // The timer is stopped first so each pause triggers exactly one search, and any search
            // still running is cancelled.
            takt.Stop();
            laufend?.Cancel();
            string suche = (feld.Text ?? string.Empty).Trim();
            // For example, "ab" is too short and closes the list. The list also closes when the
            // field has lost focus or the text equals the channel just chosen, ignoring case.
            if (suche.Length < 3 || !feld.IsKeyboardFocusWithin ||
                string.Equals(suche, genommen, StringComparison.OrdinalIgnoreCase))
            { popup.IsOpen = false; return; }
            var lauf = laufend = new CancellationTokenSource();
            IReadOnlyList<Kanaltreffer> funde;
            // Asks for at most eight hits. Any failure, including cancellation, just closes the
            // list.
            try { funde = await dienst.KanaeleSuchenAsync(suche, 8, lauf.Token); }
            catch { popup.IsOpen = false; return; }
            // Drops results that are stale: either a newer search cancelled this one, or the text
            // changed while it ran.
            if (lauf.IsCancellationRequested || (feld.Text ?? string.Empty).Trim() != suche) return;
            liste.Items.Clear();
            foreach (var t in funde)
                liste.Items.Add(new ListBoxItem { Tag = t, Content = TrefferBild(t), Focusable = false, Padding = new Thickness(8, 5, 8, 5) });
            // The list is at least 320 wide, or as wide as the field if that is wider.
            rahmen.MinWidth = Math.Max(320, feld.ActualWidth);
            popup.IsOpen = funde.Count > 0 && feld.IsKeyboardFocusWithin;
        };

        feld.TextChanged += (_, _) => { if (stumm) return; takt.Stop(); takt.Start(); };
        feld.PreviewKeyDown += (_, e) =>
        {
            // Keys are caught only while the list is open, so arrow and Enter keys behave normally
            // otherwise.
            if (!popup.IsOpen) return;
            switch (e.Key)
            {
                case Key.Down:
                    // With no selection (-1), Down gives min(count - 1, 0) = 0, the first hit. At
                    // the last hit it stays there.
                    liste.SelectedIndex = Math.Min(liste.Items.Count - 1, liste.SelectedIndex + 1);
                    liste.ScrollIntoView(liste.SelectedItem); e.Handled = true; break;
                case Key.Up:
                    liste.SelectedIndex = Math.Max(0, liste.SelectedIndex - 1);
                    liste.ScrollIntoView(liste.SelectedItem); e.Handled = true; break;
                case Key.Enter:
                    // Enter with no selection takes the first hit.
                    if (liste.SelectedIndex < 0) liste.SelectedIndex = 0;
                    Uebernimmt(); e.Handled = true; break;
                case Key.Escape:
                    popup.IsOpen = false; e.Handled = true; break;
            }
        };
        liste.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // The rows cannot take focus, so clicking does not select them. The row is found from
            // the clicked element, selected by hand and then taken over.
            if (System.Windows.Controls.ItemsControl.ContainerFromElement(liste, e.OriginalSource as DependencyObject) is ListBoxItem eintrag)
            { liste.SelectedItem = eintrag; Uebernimmt(); e.Handled = true; }
        };
        // Stops the timer, cancels a running search and closes the list when the field leaves the
        // visual tree.
        feld.Unloaded += (_, _) => { takt.Stop(); laufend?.Cancel(); popup.IsOpen = false; };
    }
}
