/*
 * A step-by-step clan setup window for an admin or a member. SeitenBauen builds the page list from
 * the role choice in _admin. Gehe shows one page by calling its Bauen factory. WeiterAsync runs
 * that page's optional check, saves through the main window, and then moves on or closes. Pages
 * write straight into the shared Clanprofil from their field callbacks, so changes apply while
 * typing. The package choice lives in fields and survives page rebuilds.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Betrieb;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Der Einstieg für den Clan: führt eine Person Schritt für Schritt durch
/// die Einrichtung von Clan-Seite, Clan-Discord und Clan-Paket — als Admin
/// oder als Mitglied mit einem Clan-Paket.
/// </summary>
public sealed class Clanassistent : Window
{
    /// <summary>
    /// The main window supplies the clan settings and carries out saving, publishing, the Discord
    /// probe and the package operations.
    /// </summary>
    private readonly MainWindow _haupt;
    /// <summary>
    /// Read once in the constructor; every field callback on the pages writes into this profile.
    /// </summary>
    private readonly Clanprofil _clan;
    /// <summary>
    /// Holds the current page's controls; Gehe replaces its content on each page change.
    /// </summary>
    private readonly ContentControl _inhalt = new();
    private readonly TextBlock _schritt = new();
    private readonly TextBlock _titel = new();
    private readonly TextBlock _erklaerung = new();
    /// <summary>
    /// Status line under the page; Gehe clears it, and WeiterAsync restores it only for messages
    /// starting with ✓.
    /// </summary>
    private readonly TextBlock _stand = new();
    private readonly Button _zurueck = new();
    private readonly Button _weiter = new();
    /// <summary>
    /// Ordered page list, replaced as a whole by SeitenBauen whenever the role changes.
    /// </summary>
    private List<Seite> _seiten = [];
    /// <summary>
    /// Index of the shown page, kept within the list by the clamp in Gehe.
    /// </summary>
    private int _nr;
    /// <summary>
    /// null means no role chosen yet, and only the role page exists; true is admin, false is
    /// member.
    /// </summary>
    private bool? _admin;
    /// <summary>
    /// Kept in fields rather than page locals, so the chosen package and its password survive when
    /// the page is built again.
    /// </summary>
    private Clanpaket.Gelesen? _paket;
    private string _paketDatei = string.Empty;
    private string _paketKennwort = string.Empty;

    /// <summary>
    /// Bauen runs on every visit, so the controls are fresh and show the current settings. Weiter
    /// returns an error text to stay on the page, or null to go on.
    /// </summary>
    private sealed record Seite(string Titel, string Erklaerung, Func<UIElement> Bauen,
        Func<Task<string?>>? Weiter = null);

    /// <summary>Zahl der Schritte.</summary>
    public int SeitenAnzahl => _seiten.Count;

    /// <summary>
    /// A non-null admin skips the role question; see the start index below.
    /// </summary>
    public Clanassistent(MainWindow haupt, bool? admin = null)
    {
        _haupt = haupt;
        _clan = haupt.ClanEinstellungen;
        Title = Sprache.T("Clan-Assistent");
        Width = 760;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Pinsel("BgBrush");

        _schritt.Foreground = Pinsel("MutedBrush");
        _schritt.FontSize = 12;
        _titel.Style = Anleitungsbausteine.Stil("Titel");
        _titel.Margin = new Thickness(0, 4, 0, 8);
        _erklaerung.Foreground = Pinsel("TextBrush");
        _erklaerung.TextWrapping = TextWrapping.Wrap;
        _erklaerung.Margin = new Thickness(0, 0, 0, 16);
        _stand.Foreground = Pinsel("TextBrush");
        _stand.TextWrapping = TextWrapping.Wrap;
        _stand.Margin = new Thickness(0, 10, 0, 0);

        _zurueck.Content = Sprache.T("← Zurück");
        _zurueck.Padding = new Thickness(14, 5, 14, 5);
        // Gehe clamps the index, and the button is disabled on the first page anyway.
        _zurueck.Click += (_, _) => Gehe(_nr - 1);
        _weiter.Padding = new Thickness(16, 5, 16, 5);
        _weiter.Margin = new Thickness(6, 0, 0, 0);
        // Enter triggers the forward step.
        _weiter.IsDefault = true;
        // Without the resource the button keeps the default look.
        if (Application.Current.TryFindResource("Hauptknopf") is Style hv)
            _weiter.Style = hv;
        _weiter.Click += async (_, _) => await WeiterAsync();

        var hilfe = new Button { Content = Sprache.T("Anleitung …"), Padding = new Thickness(14, 5, 14, 5) };
        hilfe.Click += (_, _) =>
        {
            // The topic is looked up by key, and nothing opens when it is not found.
            var thema = Einrichtung.Einrichtungshilfe.Finden("clan");
            if (thema != null)
                new Hilfedialog(thema) { Owner = this }.ShowDialog();
        };
        // As the cancel button it closes a modally shown window on click or Esc.
        var schliessen = new Button
        {
            Content = Sprache.T("Schliessen"),
            IsCancel = true,
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(6, 0, 0, 0)
        };
        var fuss = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(hilfe, Dock.Left);
        fuss.Children.Add(hilfe);
        var rechts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        rechts.Children.Add(_zurueck);
        rechts.Children.Add(_weiter);
        rechts.Children.Add(schliessen);
        fuss.Children.Add(rechts);

        // DockPanel order matters: the top and bottom parts are added first, and the ScrollViewer,
        // as the last child, fills the remaining space. _stand docks at the bottom after the
        // footer, so it sits just above the buttons.
        var kopf = new DockPanel();
        var text = new StackPanel();
        text.Children.Add(_schritt);
        text.Children.Add(_titel);
        text.Children.Add(_erklaerung);
        DockPanel.SetDock(text, Dock.Top);
        kopf.Children.Add(text);
        DockPanel.SetDock(fuss, Dock.Bottom);
        kopf.Children.Add(fuss);
        DockPanel.SetDock(_stand, Dock.Bottom);
        kopf.Children.Add(_stand);
        kopf.Children.Add(new ScrollViewer { Content = _inhalt, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = new Border { Padding = new Thickness(24), Child = kopf };
        // Set before SeitenBauen because the page list depends on it. With a role given, the
        // wizard starts at index 1; for an admin that is "Du im Clan".
        _admin = admin;
        SeitenBauen();
        Gehe(admin == null ? 0 : 1);
    }

    private static Brush Pinsel(string name) => Anleitungsbausteine.Pinsel(name);

    /// <summary>
    /// Translates the text, and leise selects the muted brush.
    /// </summary>
    private static TextBlock Text(string text, bool leise = false) => new()
    {
        Text = Sprache.T(text),
        Foreground = Pinsel(leise ? "MutedBrush" : "TextBrush"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>Zeilen mit Beschriftung links.</summary>
    private static Grid Raster(params (string Was, UIElement Wie)[] reihen)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (was, wie) in reihen)
        {
            int zeile = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = Sprache.T(was),
                Foreground = Pinsel("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 5, 12, 5)
            };
            Grid.SetRow(label, zeile);
            Grid.SetRow(wie, zeile);
            Grid.SetColumn(wie, 1);
            if (wie is FrameworkElement fe)
                fe.Margin = new Thickness(0, 5, 0, 5);
            g.Children.Add(label);
            g.Children.Add(wie);
        }
        return g;
    }

    private static TextBox Feld(string wert, double breite, Action<string> setzen)
    {
        // Writes the trimmed text back on every change, so settings update while typing, not only
        // on Weiter.
        var tb = new TextBox { Text = wert, Width = breite, HorizontalAlignment = HorizontalAlignment.Left };
        tb.TextChanged += (_, _) => setzen(tb.Text.Trim());
        return tb;
    }

    private static Button Knopf(string text, Func<Task> klick)
    {
        var b = new Button
        {
            Content = Sprache.T(text),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 6, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Disabled while the action runs so repeated clicks cannot overlap. finally re-enables it
        // even when the action throws.
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try { await klick(); }
            finally { b.IsEnabled = true; }
        };
        return b;
    }

    private static StackPanel Stapel(params UIElement[] teile)
    {
        var s = new StackPanel();
        foreach (var t in teile)
            s.Children.Add(t);
        return s;
    }

    /// <summary>
    /// Falls back to the Twitch name when the clan name is blank. The field shows this value but
    /// writes only to _clan.Mitglied.
    /// </summary>
    private string MeinName() =>
        _clan.Mitglied.Trim().Length > 0 ? _clan.Mitglied.Trim() : _haupt.TwitchName;

    // ----- Schritte --------------------------------------------------------

    private void SeitenBauen()
    {
        var rolle = new Seite("Clan einrichten",
            "Der Assistent führt dich Schritt für Schritt durch die Einrichtung. Wer richtet hier ein?",
            () =>
            {
                // The Checked handlers are attached after IsChecked is set, so showing the page
                // does not trigger a rebuild.
                var admin = new RadioButton
                {
                    Content = Sprache.T("Ich richte den Clan ein (Admin) — Clan-Seite, Clan-Discord, Clan-Paket für alle"),
                    IsChecked = _admin == true,
                    Foreground = Pinsel("TextBrush"),
                    Margin = new Thickness(0, 6, 0, 6),
                    GroupName = "rolle"
                };
                var mitglied = new RadioButton
                {
                    Content = Sprache.T("Ich bin Mitglied und habe ein Clan-Paket vom Admin"),
                    IsChecked = _admin == false,
                    Foreground = Pinsel("TextBrush"),
                    Margin = new Thickness(0, 6, 0, 6),
                    GroupName = "rolle"
                };
                // Rebuilds the list without calling Gehe. The role page stays visible, and the
                // next Weiter moves to index 1 of the new list.
                admin.Checked += (_, _) => { _admin = true; SeitenBauen(); };
                mitglied.Checked += (_, _) => { _admin = false; SeitenBauen(); };
                return Stapel(admin, mitglied,
                    Text("Tipp: Als Mitglied ohne Paket bittest du zuerst deinen Admin darum — dann musst du fast nichts eintragen.", leise: true));
            },
            () => Task.FromResult(_admin == null ? Sprache.T("Bitte wählen: Admin oder Mitglied.") : null));

        var mich = new Seite("Du im Clan",
            "So erscheinst du auf der Clan-Seite und im Clan-Discord. Jeder im Clan nimmt einen eigenen Namen.",
            () => Raster(
                ("Name des Clans", Feld(_clan.Name, 300, w => _clan.Name = w)),
                ("Mein Name im Clan", Feld(MeinName(), 220, w => _clan.Mitglied = w)),
                ("Meine Farbe (#rrggbb)", Feld(_clan.Farbe, 110, w => _clan.Farbe =
                    Streams.Streameinbettung.Farbe(w) ?? string.Empty))),
            () => Task.FromResult(MeinName().Length == 0 ? Sprache.T("Bitte deinen Namen im Clan eintragen.") : null));

        // Shared last page of both the admin and the member list.
        var pruefen = new Seite("Prüfen und veröffentlichen",
            "Zum Schluss prüft der Assistent die Clan-Seite, schickt eine Probe in den Clan-Discord und " +
            "stellt deinen Plan auf die Seite. Danach siehst du unter «Wer veröffentlicht», ob alle ankommen.",
            () =>
            {
                // Only selectable when a Discord channel is set, and pre-ticked in that case.
                var probe = new CheckBox
                {
                    Content = Sprache.T("Probe in den Clan-Discord schicken"),
                    IsChecked = _clan.Discord.HatKanal,
                    IsEnabled = _clan.Discord.HatKanal,
                    Foreground = Pinsel("TextBrush")
                };
                var ergebnis = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                void gemeldet(string t) => ergebnis.Children.Add(Text(t));
                // Runs in order: access check on a worker thread, the optional Discord probe, then
                // publishing. Publishing happens whatever the earlier results are, and each result
                // appends a line.
                async Task pruefung()
                {
                    ergebnis.Children.Clear();
                    string ergebnis0;
                    if (_clan.Seite.HatZugang)
                    {
                        ergebnis0 = await Task.Run(() => new Webhochladen(_clan.Seite.AlsZugang()).ZugangPruefen());
                        gemeldet(Sprache.T("Clan-Seite: {0}", ergebnis0));
                    }
                    else
                        gemeldet(Sprache.T("Clan-Seite: kein Zugang eingetragen."));
                    if (probe.IsChecked == true)
                    {
                        ergebnis0 = await _haupt.ClanProbeAsync();
                        gemeldet(Sprache.T("Clan-Discord: {0}", ergebnis0));
                    }
                    await _haupt.VeroeffentlichenAsync();
                    gemeldet(Sprache.T("Veröffentlicht: {0}", _haupt.Standtext));
                }
                return Stapel(probe, Knopf("Jetzt prüfen und veröffentlichen", pruefung), ergebnis);
            });

        // Member path: role, package, name, check; four steps in total.
        if (_admin == false)
        {
            var paketSeite = new Seite("Clan-Paket einspielen",
                "Dein Admin hat dir eine Datei *.szclan gegeben und das Paket-Kennwort gesagt. Damit übernimmt " +
                "die Sendezentrale Clan-Seite, Clan-Discord und — wenn dabei — Design, Stile und Liga. Alles Eigene " +
                "bleibt, wie es ist.",
                () =>
                {
                    var liste = new StackPanel();
                    // Redraws the package summary from _paket. It is called when the page is
                    // built, so coming back shows the earlier choice.
                    void nachpruefung()
                    {
                        liste.Children.Clear();
                        if (_paket == null)
                            liste.Children.Add(Text("Noch kein Paket gewählt.", leise: true));
                        else
                        {
                            liste.Children.Add(Text(Sprache.T("Datei: {0}", Path.GetFileName(_paketDatei))));
                            foreach (var zeile in _paket.Inhalt.Zeilen())
                                liste.Children.Add(Text("· " + zeile));
                        }
                    }
                    var kennwort = new PasswordBox { Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
                    // A rebuilt page shows an empty box, but _paketKennwort keeps the earlier
                    // entry until the box changes.
                    kennwort.PasswordChanged += (_, _) => _paketKennwort = kennwort.Password;
                    nachpruefung();
                    return Stapel(Knopf("Clan-Paket wählen …", () =>
                    {
                        var dlg = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = Sprache.T("Clan-Paket einspielen"),
                            Filter = Sprache.T("Clan-Paket (*{0})|*{0}|Alle Dateien|*.*",
                                ".szclan")
                        };
                        if (dlg.ShowDialog(this) == true)
                        {
                            _paketDatei = dlg.FileName;
                            // If this returns null, the summary says no package is chosen and
                            // Weiter refuses to go on.
                            _paket = _haupt.ClanPaketWaehlen(_paketDatei);
                            nachpruefung();
                        }
                        return Task.CompletedTask;
                    }), liste,
                    Raster(("Paket-Kennwort", kennwort)));
                },
                async () =>
                {
                    if (_paket == null)
                        return Sprache.T("Bitte zuerst das Clan-Paket wählen.");
                    // The password is checked against the package before anything is applied.
                    if (!Clanpaket.KennwortPasst(_paket.Inhalt, _paketKennwort))
                        return Sprache.T("Das Paket-Kennwort stimmt nicht.");
                    _stand.Text = Sprache.T("Übernehme …");
                    // Gemeldet puts the ✓ text into the status line and returns null, so the step
                    // passes and WeiterAsync carries the message onto the next page.
                    return Gemeldet(Sprache.T("✓ {0}",
                        await _haupt.ClanPaketAnwendenAsync(_paket, _paketKennwort)));
                });
            _seiten =
            [
                rolle,
                paketSeite,
                mich,
                pruefen
            ];
        }
        else if (_admin == true)
        {
            // The page lambdas below capture this reference to the site settings.
            var seite = _clan.Seite;
            _seiten =
            [
                rolle,
                mich,
                new Seite("Clan-Seite",
                "Die gemeinsame Seite, auf der alle Termine des Clans stehen. Du brauchst einen SFTP-Zugang beim Webhoster — am besten einen, der nur den Ordner der Clan-Seite sieht. Dann ist der Zielordner «/».",
                () =>
                {
                    var kennwort = new PasswordBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
                    // Stored in protected form only when not empty, so leaving the box empty keeps
                    // the saved password. WeiterAsync focuses its button so this runs before the
                    // step's check.
                    kennwort.LostFocus += (_, _) =>
                    {
                        if (kennwort.Password.Length > 0)
                            seite.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(kennwort.Password);
                    };
                    // Hints that a password is already stored, since the box itself starts empty.
                    var ergebnis = Text(seite.KennwortGeschuetzt.Length > 0 ? "✓ Kennwort hinterlegt" : string.Empty, leise: true);
                    return Stapel(Raster(
                        ("Adresse der Seite", Feld(seite.Adresse, 320, w => seite.Adresse = w.Replace('\\', '/'))),
                        ("SFTP-Server", Feld(seite.Server, 320, w => seite.Server = w)),
                        ("Port", Feld(seite.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), 80,
                            w => seite.Port = int.TryParse(w, out var p) && p is > 0 and < 65536 ? p : 22)),
                        ("SFTP-Benutzer", Feld(seite.Benutzer, 220, w => seite.Benutzer = w)),
                        ("SFTP-Kennwort", kennwort),
                        ("Zielordner", Feld(seite.Zielordner, 220, w => seite.Zielordner = w.Length > 0
                            ? w.Replace('\\', '/') : "/"))),
                        Knopf("Verbindung prüfen", async () =>
                        {
                            // Stores the current entry first so the check uses it.
                            if (kennwort.Password.Length > 0)
                                seite.KennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(kennwort.Password);
                            ergebnis.Text = Sprache.T("Prüfe …");
                            // Runs on a worker thread, and its result replaces "Prüfe …".
                            ergebnis.Text = await Task.Run(() => new Webhochladen(seite.AlsZugang()).ZugangPruefen());
                        }),
                        ergebnis);
                },
                () => Task.FromResult<string?>(
                    seite.Server.Length > 0 && (seite.Benutzer.Length == 0 || seite.Adresse.Length == 0)
                        ? Sprache.T("Server, Benutzer und Adresse gehören zusammen.")
                        : null)),
                new Seite("Kalender auf der Clan-Seite",
                "Damit die Termine auf der Seite erscheinen, kommen zwei Zeilen Code einmal auf die Clan-Seite — " +
                "dorthin, wo der Plan stehen soll. Danach pflegt sich der Plan von selbst.",
                () =>
                {
                    // Handed to ClanCodeKopieren, which can report into it.
                    var stand = Text(string.Empty, leise: true);
                    return Stapel(
                        Knopf("Code kopieren", () => { _haupt.ClanCodeKopieren(stand); return Task.CompletedTask; }),
                        stand,
                        Text("Im Baukasten kommt der Code in einen Block namens «HTML», «Code» oder «Einbetten». " +
                            "Mit streamer=\"name\" im Code zeigt ein Kalender nur einen Streamer.", leise: true));
                }),
                new Seite("Clan-Discord",
                "Im Clan-Discord meldet jeder Streamer «Wir sind live», das Wochenplan-Bild und Ergebnisse — mit seinem Namen. " +
                "Lege vorher im Discord einen Clan-Bot an (wie im Film «Discord: den Bot anlegen») und die Kanäle, etwa #live-streams, #streamplan, #rennergebnisse.",
                () =>
                {
                    // Counts as connected when either a channel is set or the bot is ready.
                    var stand = Text(_clan.Discord.HatKanal || _clan.Discord.BotBereit
                        ? "✓ verbunden" : "Noch nicht verbunden — du kannst das auch später unter ⚙ Clan nachholen.", leise: true);
                    return Stapel(Knopf("Clan-Discord verbinden …", () =>
                    {
                        // Saves and updates the status only when the dialog reports success.
                        if (ClanKanalwahl.Zeigen(this, _clan))
                        {
                            _haupt.ClanSpeichernExtern();
                            stand.Text = Sprache.T("✓ verbunden");
                        }
                        return Task.CompletedTask;
                    }), stand);
                }),
                new Seite("Was auf die Clan-Seite geht",
                "Von Haus aus geht dein ganzer Plan auf die Clan-Seite. Soll dort nur die Clan-Liga stehen, wählst du eine " +
                "Auswahl aus Spielen, Serien und Events. Dieselbe Auswahl gilt für die Meldungen im Clan-Discord.",
                () =>
                {
                    // With a selection but no games, DefaultIfEmpty shows "Auswahl: —".
                    var stand = Text(seite.NurAuswahl
                        ? Sprache.T("Auswahl: {0}", string.Join(", ", seite.Spiele.DefaultIfEmpty("—")))
                        : Sprache.T("der ganze Plan"), leise: false);
                    return Stapel(Knopf("Auswahl …", () =>
                    {
                        _haupt.ClanAuswahlExtern();
                        // Refreshed after the dialog with the same formula as the initial text.
                        stand.Text = seite.NurAuswahl
                            ? Sprache.T("Auswahl: {0}", string.Join(", ", seite.Spiele.DefaultIfEmpty("—")))
                            : Sprache.T("der ganze Plan");
                        return Task.CompletedTask;
                    }), stand);
                }),
                new Seite("Clan-Paket für alle",
                "Jetzt erstellst du das Clan-Paket: Alle anderen spielen es ein und tragen nur noch Namen und Farbe ein. " +
                "Zugänge stehen darin nur verschlüsselt mit einem Paket-Kennwort — sag es persönlich, nicht in derselben Nachricht wie die Datei.",
                () =>
                {
                    var stand = Text(string.Empty, leise: true);
                    return Stapel(Knopf("Clan-Paket erstellen …", () =>
                    {
                        // The message appears only when creation returns true.
                        if (_haupt.ClanPaketErstellen())
                            stand.Text = Sprache.T("✓ Paket geschrieben — teile die Datei im Clan-Discord.");
                        return Task.CompletedTask;
                    }), stand);
                }),
                pruefen
            ];
        }
        else
            _seiten = [rolle];
    }

    private string? Gemeldet(string text)
    {
        // Returns null so it can stand as a passing step result while leaving a message.
        _stand.Text = text;
        return null;
    }

    public void Gehe(int nr)
    {
        // Nothing happens with an empty list.
        if (_seiten.Count == 0)
            return;
        _nr = Math.Clamp(nr, 0, _seiten.Count - 1);
        var seite = _seiten[_nr];
        // The counter is hidden when there is only one page.
        _schritt.Text = _seiten.Count > 1
            ? Sprache.T("Schritt {0} von {1}", _nr + 1, _seiten.Count)
            : string.Empty;
        _titel.Text = Sprache.T(seite.Titel);
        _erklaerung.Text = Sprache.T(seite.Erklaerung);
        // The page is built afresh on every visit, so earlier controls and their local state are
        // dropped.
        _inhalt.Content = seite.Bauen();
        // Cleared on every page change; WeiterAsync puts ✓ messages back afterwards.
        _stand.Text = string.Empty;
        _zurueck.IsEnabled = _nr > 0;
        _weiter.Content = _nr == _seiten.Count - 1 ? Sprache.T("Fertig") : Sprache.T("Weiter →");
    }

    private async Task WeiterAsync()
    {
        var seite = _seiten[_nr];
        // Disabled while the step's check is awaited, so a second press or Enter cannot run the
        // check or the package import twice. The finally block turns it back on on every path.
        // Focus moves to the button first, so fields that take their value on LostFocus commit it.
        _weiter.Focus();
        _weiter.IsEnabled = false;
        try
        {
            if (seite.Weiter != null)
            {
                var fehler = await seite.Weiter();
                // On failure the page stays and the message is shown; nothing is saved.
                if (fehler != null)
                {
                    _stand.Text = fehler;
                    return;
                }
            }
            // Saves after every passing step, including the role page.
            _haupt.ClanSpeichernExtern();
            if (_nr == _seiten.Count - 1)
            {
                // On the last page this ends the modal dialog with success.
                DialogResult = true;
                return;
            }
            // Gehe clears the status, so a ✓ message from the finished step is put back, while
            // other text is dropped.
            var vorher = _stand.Text;
            Gehe(_nr + 1);
            if (vorher.StartsWith('✓'))
                _stand.Text = vorher;
        }
        finally
        {
            _weiter.IsEnabled = true;
        }
    }
}
