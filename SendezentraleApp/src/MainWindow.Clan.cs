/*
 * Handles the clan side of the main window. It builds in code the dialog for choosing what goes on
 * the clan page and the dialog for writing a clan package, and it picks a package for import. It
 * also sends live, result and probe messages to the clan Discord webhooks and opens explainer
 * videos in the browser. Every Discord message goes through ClanPostenAsync, which reads the
 * stored webhook and turns failures into a returned message. Dialogs are shown through the
 * FensterZeigen hook when it is set and with ShowDialog otherwise. Confirmed changes are stored
 * through ClanSpeichern.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Sprachen;
using MessageBox = System.Windows.MessageBox;

namespace Sendezentrale.App;

public partial class MainWindow
{
    /// <summary>Nur eine Auswahl auf die Clan-Seite: welche Spiele, welche Serien, welche Events.</summary>
    private void ClanAuswahlBearbeiten()
    {
        // The boxes only read from seite while the dialog is open. Values are written back only
        // after confirmation, so a cancelled dialog leaves the page selection unchanged.
        var seite = Clan.Seite;
        var stapel = new StackPanel { MinWidth = 480 };
        var nurAuswahl = new CheckBox { Content = Sprache.T("Nur eine Auswahl"), IsChecked = seite.NurAuswahl,
            Foreground = Pinsel("TextBrush") };
        stapel.Children.Add(nurAuswahl);

        // The left margin of 18 puts the game, series and event boxes under the «Nur eine Auswahl»
        // box as its sub-options.
        var spiele = new WrapPanel { Margin = new Thickness(18, 6, 0, 0), MaxWidth = 520 };
        // Spiele aus den Streams, den Serien und der bisherigen Auswahl.
        var kandidaten = _datenbank.Streams().Select(t => t.Spiel.Trim())
            .Concat(Planung.Serien.Select(x => x.Spiel.Trim())).Concat(seite.Spiele)
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Each name is trimmed, empty names are dropped, and duplicates are merged ignoring case,
        // with the first spelling kept. Example: the stream game "Minecraft ", the series game
        // "minecraft" and the saved "Tetris" give two boxes, Minecraft and Tetris. A saved game
        // stays in the list even if no stream or series uses it any more. Its box is ticked when
        // it matches a saved entry, ignoring case.
        var spielBoxen = kandidaten.Select(x => new CheckBox { Content = x,
            IsChecked = seite.Spiele.Contains(x, StringComparer.OrdinalIgnoreCase),
            Margin = new Thickness(0, 2, 14, 2) }).ToList();
        // The anonymous pair keeps each series key next to its box, so the key is stored and not
        // the displayed name.
        var serienBoxen = Planung.Serien.Select(x => new { Box = new CheckBox {
            Content = Sprache.T("Serie «{0}»", x.Name), IsChecked = seite.Serien.Contains(x.Kennung),
            Margin = new Thickness(0, 2, 14, 2) }, x.Kennung }).ToList();
        var eventBox = new CheckBox { Content = Sprache.T("Events (Messen, Auftritte)"), IsChecked = seite.Events,
            Margin = new Thickness(0, 2, 14, 2) };
        foreach (var k in spielBoxen)
        {
            spiele.Children.Add(k);
        }
        foreach (var s in serienBoxen)
        {
            spiele.Children.Add(s.Box);
        }
        spiele.Children.Add(eventBox);
        stapel.Children.Add(spiele);

        var ok = new Button { Content = Sprache.T("Übernehmen"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        stapel.Children.Add(ok);
        var fenster = new Window { Title = Sprache.T("Was auf die Clan-Seite geht"), Owner = this,
            Content = new Border { Padding = new Thickness(16), Child = stapel },
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background };
        // Setting DialogResult closes the modal window. IsDefault lets Enter do the same. Closing
        // through the title bar leaves the result not true.
        ok.Click += (_, _) => fenster.DialogResult = true;
        // When FensterZeigen is set, its bool? result replaces the one from ShowDialog. Any result
        // other than true (false or null) returns without storing anything.
        if ((FensterZeigen?.Invoke(fenster) ?? fenster.ShowDialog()) != true)
        {
            return;
        }
        seite.NurAuswahl = nurAuswahl.IsChecked == true;
        // The list is replaced as a whole by the text of the ticked boxes, so unticking a game
        // removes it from the saved selection.
        seite.Spiele = spielBoxen.Where(k => k.IsChecked == true).Select(k => (string)k.Content).ToList();
        seite.Serien = serienBoxen.Where(k => k.Box.IsChecked == true).Select(k => k.Kennung).ToList();
        seite.Events = eventBox.IsChecked == true;
        // Only reached after confirmation, so the new selection is stored only when the user
        // accepts.
        ClanSpeichern();
    }

    // ── Filme (Erklärvideos) ───────────────────────────────────────────────

    /// <summary>Öffnet ein Erklärvideo im Browser.</summary>
    private void FilmOeffnen(string name)
    {
        // The base address depends on the interface language. The video name goes into the
        // fragment after "#sendezentrale-", so the page itself is the same for every video.
        var adresse = (Sprache.IstEnglisch ? "https://videos.example/en/videos/" : "https://videos.example/videos/")
            + "#sendezentrale-" + name;
        try
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser. Any exception, for example no registered handler, is reported through
            // Melden instead of being thrown.
            Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
        }
        catch (Exception ausnahme)
        {
            Melden(ausnahme.Message);
        }
    }

    // ── Clan-Discord: die Mannschaft wird benachrichtigt ──────────────────

    private Clandiscordziel ClanDiscord =>
        new(Clan, Auftritt.Aus(_einstellungen), ClanMitglied());

    /// <summary>Schickt eine Meldung an einen Clan-Webhook.</summary>
    private async Task<string> ClanPostenAsync(string geschuetzterWebhook, string text, string? bild, string wofuer)
    {
        // When the webhook read from the stored value is empty, or the text is empty or whitespace
        // only, nothing is sent and an empty string is returned.
        var webhook = EinstellungenSpeicher.Lesen(geschuetzterWebhook);
        if (webhook.Length == 0 || text.Trim().Length == 0)
        {
            return string.Empty;
        }
        try
        {
            // The image path is passed only if it is non-empty and the file exists; otherwise the
            // message goes without an image. The remaining arguments stay at their defaults,
            // except the sender, which comes from ClanAbsender.
            var ergebnis = await Externeziele.DiscordSendenAsync(
                webhook, text, bild is { Length: > 0 } && File.Exists(bild) ? bild : null,
                null, default, ClanAbsender());
            // The outcome is reported to the control room with the purpose label and is also
            // returned. An exception from sending goes the same way below, so callers get the
            // error message and do not have to catch.
            RegieMelden(Sprache.T("Clan-Discord ({0}): {1}", wofuer, ergebnis.Meldung));
            return ergebnis.Meldung;
        }
        catch (Exception ausnahme)
        {
            RegieMelden(Sprache.T("Clan-Discord ({0}): {1}", wofuer, ausnahme.Message));
            return ausnahme.Message;
        }
    }

    /// <summary>Probe aus der Clan-Seite: eine Meldung in den ersten gewählten Kanal.</summary>
    internal async Task<string> ClanProbeAsync()
    {
        var discord = Clan.Discord;
        // The webhooks are tried in the order live, weekly plan, result, and the first non-empty
        // one is used. Example: if only the result webhook is set, the probe lands in the result
        // channel. If all three are empty, FirstOrDefault gives null.
        var webhook = new[] { discord.LiveWebhookGeschuetzt, discord.WochenplanWebhookGeschuetzt,
            discord.ErgebnisWebhookGeschuetzt }.FirstOrDefault(w => w.Length > 0);
        if (webhook is null)
        {
            return Sprache.T("Noch kein Kanal gewählt — «Verbinden …».");
        }
        return await ClanPostenAsync(webhook, Sprache.Z("✅ Die Sendezentrale ist mit dem Clan-Discord verbunden."),
            null, Sprache.T("Probe"));
    }

    /// <summary>Ein Clan-Stream geht live — die Mannschaft erfährt es.</summary>
    private Task ClanLiveAsync(Streamtermin t)
    {
        // Recording-only appointments and streams that Clandiscordziel.Passt rejects for the page
        // selection are skipped. A completed task is returned, so callers can await both paths in
        // the same way.
        if (t.NurAufnahme || !Clandiscordziel.Passt(Clan.Seite, t))
        {
            return Task.CompletedTask;
        }
        return ClanPostenAsync(Clan.Discord.LiveWebhookGeschuetzt,
            Discordmeldungen.Live(t, Auftritt.Aus(_einstellungen)), t.HatBild ? t.Bild : null, "live");
    }

    /// <summary>Das bestätigte Ergebnis bekommt den Kanal — mit dem Stand der Meisterschaft.</summary>
    private Task ClanErgebnisAsync(Serie serie, Serienlauf lauf)
    {
        // Only results with Bestaetigt set to true are posted. With NurAuswahl on, the series must
        // also be among the selected series; games and events are not checked here.
        if (lauf.Ergebnis?.Bestaetigt != true
            || (Clan.Seite.NurAuswahl && !Clan.Seite.Serien.Contains(serie.Kennung)))
        {
            return Task.CompletedTask;
        }
        // Standings are computed only when the series has a points template; otherwise null is
        // passed and the message is built without standings.
        var stand = serie.Punktevorlage.Length > 0 ? Meisterschaft.Berechnen(serie, Planung) : null;
        return ClanPostenAsync(Clan.Discord.ErgebnisWebhookGeschuetzt,
            Discordmeldungen.Ergebnis(serie, lauf, stand, Auftritt.Aus(_einstellungen)), null, Sprache.T("Ergebnis"));
    }

    // ── Paket und Assistent ────────────────────────────────────────────────

    internal Clanprofil ClanEinstellungen => _einstellungen.Clan;

    /// <summary>Der eigene Twitch-Benutzer — für die «meine Spiele»-Wahl im Assistenten.</summary>
    internal string TwitchName => _einstellungen.TwitchBenutzer.Trim();

    /// <summary>Der Text der Statuszeile.</summary>
    internal string Standtext => Statuszeile?.Text ?? string.Empty;

    /// <summary>Speichert die Clan-Einstellungen.</summary>
    internal void ClanSpeichernExtern() => ClanSpeichern();

    /// <summary>Öffnet die Auswahl für die Clan-Seite — Serien, Spiele, Events.</summary>
    internal void ClanAuswahlExtern() => ClanAuswahlBearbeiten();

    internal Task VeroeffentlichenAsync() => StreamsVeroeffentlichenAsync(true);
    private void ClanAssistentZeigen()
    {
        // Runs before the wizard is created, so the wizard starts from the state after
        // OffeneFelderUebernehmen.
        OffeneFelderUebernehmen();
        var assistent = new Clanassistent(this) { Owner = this };
        if (FensterZeigen is { } zeigen)
        {
            zeigen(assistent);
        }
        else
        {
            assistent.ShowDialog();
        }
        // These three steps run however the wizard was closed: the settings are stored, the clan
        // view is redrawn and a plan change is signalled.
        ClanSpeichern();
        ClanZeigen();
        PlanGeaendert();
    }

    /// <summary>Fragt, was ins Paket geht, und schreibt es — eine Datei für die ganze Mannschaft, die Zugänge
    /// verschlüsselt mit dem Paket-Kennwort.</summary>
    internal bool ClanPaketErstellen()
    {
        var text = Pinsel("TextBrush");
        // The four content boxes start ticked, while the styles box further down starts unticked,
        // so styles go into the package only when asked for.
        var seite = Kennzeichen(Sprache.T("Clan-Seite: Adresse, Server, Benutzer, Zielordner, Auswahl"), true);
        var discord = Kennzeichen(Sprache.T("Clan-Discord: Server, Kanäle, Server-Events"), true);
        var geheim = Kennzeichen(Sprache.T("Kennwort der Clan-Seite, Clan-Bot-Token und Webhooks — verschlüsselt mit dem Paket-Kennwort"), true);
        var kalender = Kennzeichen(Sprache.T("Aussehen des Kalenders auf der Seite"), true);
        var design = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 3) };
        // The first entry has a null Tag and stands for "no design". With index 0 selected by
        // default, no design goes into the package unless one is picked.
        design.Items.Add(new ComboBoxItem { Content = Sprache.T("— kein Design —"), Tag = null });
        foreach (var dieses in Designs)
        {
            design.Items.Add(new ComboBoxItem { Content = Sprache.T("Design «{0}»", dieses.Name), Tag = dieses });
        }
        design.SelectedIndex = 0;
        var stile = Kennzeichen(Sprache.T("Alle Stile (Intro, Pause, Outro) mit ihren Videos"), false);
        // Welche Serien und Events mitgehen.
        var serien = Planung.Serien.Select(x => (Box: new CheckBox { Content = x.Name,
            Margin = new Thickness(0, 1, 0, 1), Foreground = Pinsel("TextBrush") }, x.Kennung)).ToList();
        // Only events that end after the current time are offered. An event without a title is
        // labelled with its start date as dd.MM.; when Beginn is null as well, the label is just
        // "Event: ".
        var events = Planung.Events.Where(e => e.Ende > System.DateTime.Now)
            .Select(e => (Box: new CheckBox { Margin = new Thickness(0, 1, 0, 1), Foreground = Pinsel("TextBrush"),
                Content = string.Concat("Event: ", e.Titel.Length > 0 ? e.Titel : e.Beginn?.ToString("dd.MM.")) }, e.Kennung))
            .ToList();
        var kennwort = new PasswordBox { Width = 220 };
        var kennwortZwei = new PasswordBox { Width = 220, Margin = new Thickness(8, 0, 0, 0) };
        var stand = new TextBlock { Foreground = text, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), MaxWidth = 560 };
        var inhalt = new StackPanel { Margin = new Thickness(16), MinWidth = 580 };
        Info(inhalt, Sprache.T("Geht mit"));
        foreach (var kurzgefasst in new UIElement[] { seite, discord, geheim, kalender, design, stile })
        {
            inhalt.Children.Add(kurzgefasst);
        }
        // The heading appears only if there is at least one series or one event to show.
        if (serien.Count + events.Count > 0)
        {
            Info(inhalt, Sprache.T("Serien und Events des Clans"));
        }
        foreach (var serie in serien)
        {
            inhalt.Children.Add(serie.Box);
        }
        foreach (var event_ in events)
        {
            inhalt.Children.Add(event_.Box);
        }
        Info(inhalt, Sprache.T("Paket-Kennwort (zweimal)"));
        var kennwortZeile = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        kennwortZeile.Children.Add(kennwort);
        kennwortZeile.Children.Add(kennwortZwei);
        inhalt.Children.Add(kennwortZeile);
        inhalt.Children.Add(new TextBlock
        {
            Text = Sprache.T("Bleibt immer bei dir: Name und Farbe im Clan · Twitch, YouTube, eigener Discord · "
                + "OBS, Kameras, Mikrofon · KI-Schlüssel · Lizenz · eigene Webseite · deine Termine."),
            Foreground = Pinsel("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560, Margin = new Thickness(0, 10, 0, 0)
        });
        inhalt.Children.Add(stand);
        var ok = new Button { Content = Sprache.T("Paket erstellen …"), IsDefault = true,
            Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0) };
        var abbruch = new Button { Content = Sprache.T("Abbrechen"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4) };
        var knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        knoepfe.Children.Add(ok);
        knoepfe.Children.Add(abbruch);
        inhalt.Children.Add(knoepfe);
        var fenster = new Window { Title = Sprache.T("Clan-Paket erstellen"), Owner = this,
            Content = new ScrollViewer { Content = inhalt, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            SizeToContent = SizeToContent.WidthAndHeight, MaxHeight = SystemParameters.WorkArea.Height - 40,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background };
        // Captured by the click handler and set only after the package has been written, then
        // returned once the dialog has closed. Cancelling or closing the window returns false.
        var geschrieben = false;
        ok.Click += (_, _) =>
        {
            var pin = kennwort.Password;
            // The password must have at least 6 characters and match the second box. Otherwise the
            // message appears in the status line and the dialog stays open.
            if (pin.Length < 6 || pin != kennwortZwei.Password)
            {
                stand.Text = Sprache.T("Kennwort zu kurz (mind. 6 Zeichen) oder die beiden stimmen nicht überein.");
                return;
            }
            try
            {
                // The clan settings are saved before the selection is cut out of them.
                ClanSpeichern();
                // Das Paket nimmt die Seite, die Discord-Server UND die Zugänge — die verschlüsselt mit dem Paket-Kennwort.
                var auswahl = new Clanpaket.Auswahl(seite.IsChecked == true, discord.IsChecked == true, geheim.IsChecked == true, kalender.IsChecked == true,
                    serien.Where(s => s.Box.IsChecked == true).Select(s => s.Kennung).ToList(), events.Where(v => v.Box.IsChecked == true).Select(v => v.Kennung).ToList());
                // The Tag pattern yields the chosen design, or null for the "no design" entry.
                var gewaehlt = design.SelectedItem is ComboBoxItem { Tag: Overlaydesign dieses } ? dieses : null;
                var inhaltPaket = Clanpaket.Herausschneiden(_einstellungen, Planung, auswahl, pin);
                // When the selection gives no content lines and neither a design nor the styles
                // are chosen, nothing is written and the dialog stays open.
                if (inhaltPaket.Zeilen().Count == 0 && gewaehlt is null && stile.IsChecked != true)
                {
                    stand.Text = Sprache.T("Nichts gewählt — mindestens eine Kleinigkeit muss mit.");
                    return;
                }
                // The file name comes from the clan name; when it is empty, Betreiberstil.Name is
                // used instead.
                var dateiname = Clanpaket.Dateiname(Clan.Name.Length > 0 ? Clan.Name : Betreiberstil.Name);
                OffeneFelderUebernehmen();
                var speiche = new Microsoft.Win32.SaveFileDialog { Title = Sprache.T("Clan-Paket speichern"),
                    FileName = dateiname, Filter = Sprache.T("Clan-Paket (*{0})|*{0}|Alle Dateien|*.*", Clanpaket.Endung) };
                // Cancelling the save dialog returns to the package dialog with nothing written.
                if (speiche.ShowDialog(fenster) != true)
                {
                    return;
                }
                stand.Text = Sprache.T("Schreibe …");
                // Design and styles go in as their own packages, packed into a temporary folder first.
                var zwischenordner = Path.Combine(Path.GetTempPath(), "sendezentrale-clanpaket", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(zwischenordner);
                string datei;
                try
                {
                    string? designDatei = gewaehlt is null ? null : Path.Combine(zwischenordner, "design.szdesign");
                    string? stilDatei = stile.IsChecked == true ? Path.Combine(zwischenordner, "stile.szstile") : null;
                    if (designDatei is not null) Designpaket.Packen(gewaehlt!, Overlayserver.Rahmenordner, designDatei);
                    if (stilDatei is not null) Stilpaket.Packen(stilDatei, AlleStile, AlleBildsprachen, _einstellungen.StreamingOrdner.Trim(), _einstellungen.Musikordner);
                    // The path returned by Schreiben is the one reported below, not necessarily
                    // the name chosen in the save dialog.
                    datei = Clanpaket.Schreiben(speiche.FileName, _einstellungen, Planung, auswahl, pin, designDatei, stilDatei);
                }
                finally
                {
                    // The temporary folder is deleted recursively even when packing or writing
                    // fails. The exception then reaches the outer catch and appears in the status
                    // line.
                    Directory.Delete(zwischenordner, true);
                }
                Mitteilungen.Fenster(fenster, Sprache.T("Clan-Paket"),
                    Sprache.T("Geschrieben: {0}\n\nDas Kennwort kennen nur du und die, die es bekommen.\n"
                        + "Eingespielt wird das Paket links über «Einspielen …» — als Admin des Clans.",
                        Path.GetFileName(datei)));
                geschrieben = true;
                fenster.Close();
            }
            catch (Exception ausnahme)
            {
                stand.Text = Sprache.T("Ging nicht: {0}", ausnahme.Message);
            }
        };
        // When FensterZeigen is set it shows the window. Otherwise the window is shown modally
        // with ShowDialog, so geschrieben is read only after it has closed.
        FensterZeigen?.Invoke(fenster);
        if (FensterZeigen is null)
        {
            fenster.ShowDialog();
        }
        return geschrieben;

        // Local helpers used to build the dialog. Both reuse the text brush captured at the start.
        CheckBox Kennzeichen(string was, bool an) => new CheckBox { Content = was, IsChecked = an,
            Margin = new Thickness(0, 2, 0, 2), Foreground = text };

        void Info(Panel ziel, string titel) => ziel.Children.Add(new TextBlock { Text = titel,
            FontWeight = FontWeights.SemiBold, Foreground = text, Margin = new Thickness(0, 10, 0, 4) });
    }

    private void ClanPaketEinspielen()
    {
        // Null means the file dialog was cancelled or the package could not be read; in the second
        // case the error has already been reported.
        var gelesen = ClanPaketWaehlen();
        if (gelesen is null)
        {
            return;
        }
        // The prompt lists the package contents and asks for the password only if the package
        // holds protected entries (Geheim). A null answer means the user cancelled.
        var pin = Abfragefenster.Fragen(this, Sprache.T("Clan-Paket einspielen"),
            Sprache.T("Das Paket enthält:") + "\n · " + string.Join("\n · ", gelesen.Inhalt.Zeilen()) + "\n\n"
            + (gelesen.Inhalt.Geheim.Count > 0 ? Sprache.T("Paket-Kennwort (vom Admin):") : Sprache.T("Übernehmen? (Kein Kennwort nötig.)")));
        if (pin is null)
        {
            return;
        }
        // If KennwortPasst returns false, the import stops before anything is applied.
        if (!Clanpaket.KennwortPasst(gelesen.Inhalt, pin))
        {
            Melden(Sprache.T("Das Paket-Kennwort stimmt nicht — die Zugänge wurden nicht übernommen."));
            return;
        }
        // The package is applied with the password entered above.
        ClanPaketAnwendenAsync(gelesen, pin);
    }

    /// <summary>Wählt und liest ein Paket, ohne es schon zu übernehmen — der Assistent zeigt erst die Vorschau.</summary>
    internal Clanpaket.Gelesen? ClanPaketWaehlen(string? datei = null)
    {
        // When a path is given, the file dialog is skipped and that file is read directly.
        if (datei is null)
        {
            var suche = new Microsoft.Win32.OpenFileDialog
            {
                Title = Sprache.T("Clan-Paket einspielen"),
                Filter = Sprache.T("Clan-Paket (*{0})|*{0}|Alle Dateien|*.*", ".szclan")
            };
            if (suche.ShowDialog(this) is not true)
            {
                return null;
            }
            datei = suche.FileName;
        }
        try
        {
            // Each read unpacks into a fresh temporary folder named with a GUID. A read failure is
            // reported and gives null instead of throwing.
            return Clanpaket.Lesen(datei, Path.Combine(Path.GetTempPath(), "sendezentrale-clanpaket", Guid.NewGuid().ToString("N")));
        }
        catch (Exception ausnahme)
        {
            Melden(Sprache.T("Das Clan-Paket liess sich nicht lesen: {0}", ausnahme.Message));
            return null;
        }
    }
}
