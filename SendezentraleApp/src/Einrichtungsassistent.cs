/*
 * A wizard window built entirely in code. It keeps one fixed frame: a header, a scrolling content
 * panel, a status line and back/next buttons. SeiteZeigen clears the content panel and rebuilds it
 * for the current index into the page list, which Assistentenplan.Seiten derives from the chosen
 * target. The page builders add controls whose handlers write straight into the shared
 * Einstellungen object and call Sichern; many of them then call SeiteZeigen so the page shows the
 * new state. The OBS detection result, the inputs fetched from OBS and the import rows live in
 * fields, so they carry over between pages. Pressing next on the last page ends the dialog with
 * true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using RadioButton = System.Windows.Controls.RadioButton;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using static Sendezentrale.Sprachen.Sprache;

namespace Sendezentrale.App;

/// <summary>Der Einrichtungsassistent — fuer jemanden, der Sendezentrale zum ersten Mal startet, mit OBS nie
/// zu tun hatte und Twitch oder YouTube anhaengen moechte. Welche Seiten er zeigt, sagt der `Assistentenplan`;
/// zu Ende ist er, sobald die Seite «Bericht» steht — dort ist gesagt, was erledigt und was offen ist.</summary>
public sealed class Einrichtungsassistent : Window
{
    /// <summary>
    /// The caller's settings object, changed in place by every page; nothing is copied, so edits
    /// reach the caller even when the wizard is cancelled.
    /// </summary>
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Asked on every Sichern call; when it returns false, changes stay in memory only, though
    /// EtwasGeaendert is still set.
    /// </summary>
    private readonly Func<bool> _darfSpeichern;
    /// <summary>
    /// Optional account-connection callback. When it is null, the target page shows no connect
    /// button. It receives this window and either "youtube" or "twitch".
    /// </summary>
    private readonly Action<Window, string>? _kanalhilfe;
    /// <summary>
    /// Used only when building the report, where it is passed on to Assistentenplan.Bericht.
    /// </summary>
    private readonly bool? _lizenz;

    private readonly TextBlock _titel = new();
    private readonly TextBlock _erklaerung = new();
    private readonly StackPanel _inhalt = new();
    private readonly TextBlock _schrittzaehler = new();
    /// <summary>
    /// Starts collapsed; Melden shows it only for non-blank text.
    /// </summary>
    private readonly TextBlock _standzeile = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _zurueck = new() { Content = "Zurück", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// IsDefault lets Enter trigger Weiter_Click from any field.
    /// </summary>
    private readonly Button _weiter = new() { Content = "Weiter", MinWidth = 130, IsDefault = true };

    /// <summary>
    /// Starts at the enum's default value, which AusObsUebernehmenAsync treats as "no target chosen
    /// yet". It is held only in this window and never written to the settings here. Because Seiten
    /// depends on it, changing it also changes the page list and SeitenAnzahl.
    /// </summary>
    private Sendeziel _ziel;
    /// <summary>
    /// Rows listed under the buttons on the OBS page; an empty array means no list is shown.
    /// </summary>
    private IReadOnlyList<Uebernahmezeile> _uebernahme = System.Array.Empty<Uebernahmezeile>();
    /// <summary>
    /// Refreshed when the OBS page is built, on import and on the report page, so each of those
    /// reads the current OBS state.
    /// </summary>
    private Obsbefund _obs;
    /// <summary>
    /// Name/ID pairs of the OBS inputs from the last successful fetch. While it is empty, the
    /// picture-and-sound page shows no source selectors.
    /// </summary>
    private readonly List<(string Name, string Kennung)> _quellen = new();
    /// <summary>
    /// Index into the current Seiten list; the back and next buttons and PruefstandZeigen move it.
    /// </summary>
    private int _seite;

    /// <summary>Gesetzt, wenn die Einstellungen angefasst wurden — auch dann, wenn der Benutzer den Ablauf
    /// abbricht: was schon eingetragen ist, bleibt beim naechsten Mal eingetragen.</summary>
    public bool EtwasGeaendert { get; private set; }

    /// <summary>
    /// The fields must be assigned before Geruest and SeiteZeigen run, because building the first
    /// page reads them.
    /// </summary>
    public Einrichtungsassistent(Einstellungen einstellungen, Func<bool> darfSpeichern, bool? lizenz = null,
        Action<Window, string>? kanalhilfe = null)
    {
        _kanalhilfe = kanalhilfe;
        _einstellungen = einstellungen;
        _darfSpeichern = darfSpeichern;
        _lizenz = lizenz;
        // Detected once before any page is shown, so the picture-and-sound page can hide the OBS
        // fetch button even if the OBS page is skipped.
        _obs = Obserkennung.Erkennen();

        Title = "Sendezentrale einrichten";
        Width = 720;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The brush comes from the application's resources; FindResource throws if the key is
        // missing, as it does for every style and brush lookup below.
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("BgBrush");
        // The frame has to exist before SeiteZeigen fills its title, counter and content controls.
        Content = Geruest();
        SeiteZeigen();
    }

    /// <summary>
    /// Recomputed on each access, so a new target takes effect immediately for the counter, the
    /// bounds checks and the page lookup.
    /// </summary>
    private IReadOnlyList<Assistentenseite> Seiten => Assistentenplan.Seiten(_ziel);
    public int SeitenAnzahl => Seiten.Count;

    /// <summary>Springt an eine Seite des Assistenten. Mitgegebene Zeilen aus OBS und ein mitgegebenes Ziel
    /// werden uebernommen, bevor die Seite gesucht wird.</summary>
    public void PruefstandZeigen(Assistentenseite seite, IReadOnlyList<Uebernahmezeile>? uebernahme = null,
        Sendeziel? ziel = null)
    {
        // Both arguments are applied before the lookup, because the target decides which pages
        // exist and in what order.
        if (uebernahme != null) _uebernahme = uebernahme;
        if (ziel is Sendeziel z) _ziel = z;
        // If the page is not in the plan for the current target, the index stays where it is and
        // the view is not rebuilt.
        var index = Seiten.ToList().IndexOf(seite);
        if (index >= 0)
        {
            _seite = index;
            SeiteZeigen();
        }
        // This runs after SeiteZeigen, which clears the status line. Example: 5 rows, 3 of them
        // taken over, gives "3 Werte aus OBS übernommen." The message also appears when no page
        // switch happened.
        if (uebernahme != null)
            Melden(T("{0} Werte aus OBS übernommen.", uebernahme.Count(u => u.Uebernommen)));
    }

    // ----- Geruest -----

    /// <summary>Kopf, Inhaltsflaeche, Standzeile und die Schalter — bleibt ueber alle Seiten gleich.</summary>
    private DockPanel Geruest()
    {
        // DockPanel fills the remaining space with its last child, so the scroll viewer added last
        // takes whatever the header and footer leave.
        var aussen = new DockPanel { Margin = new Thickness(24) };

        var kopf = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        _titel.Style = (Style)Application.Current.FindResource("Titel");
        _erklaerung.Style = (Style)Application.Current.FindResource("Klein");
        _erklaerung.TextWrapping = TextWrapping.Wrap;
        _erklaerung.Margin = new Thickness(0, 6, 0, 0);
        _erklaerung.LineHeight = 19;
        kopf.Children.Add(_titel);
        kopf.Children.Add(_erklaerung);
        // Header on top. The footer and then the status line both dock to the bottom, so the
        // status line sits just above the buttons.
        DockPanel.SetDock(kopf, Dock.Top);
        aussen.Children.Add(kopf);

        var fuss = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        fuss.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fuss.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _schrittzaehler.Style = (Style)Application.Current.FindResource("Klein");
        _schrittzaehler.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_schrittzaehler, 0);
        fuss.Children.Add(_schrittzaehler);

        var reihe = new StackPanel { Orientation = Orientation.Horizontal };
        // The back button is also disabled on the first page; the guard keeps the index from going
        // below zero regardless.
        _zurueck.Click += (_, _) => { if (_seite > 0) { _seite--; SeiteZeigen(); } };
        _weiter.Click += Weiter_Click;
        reihe.Children.Add(_zurueck);
        reihe.Children.Add(_weiter);
        Grid.SetColumn(reihe, 1);
        fuss.Children.Add(reihe);
        DockPanel.SetDock(fuss, Dock.Bottom);
        aussen.Children.Add(fuss);

        _standzeile.Style = (Style)Application.Current.FindResource("Klein");
        DockPanel.SetDock(_standzeile, Dock.Bottom);
        aussen.Children.Add(_standzeile);

        aussen.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _inhalt });
        return aussen;
    }

    private void Weiter_Click(object? sender, RoutedEventArgs e)
    {
        // Focus moves to the button first, so fields that take their value on LostFocus commit it.
        _weiter.Focus();
        // On the last page the button reads "Fertig"; setting DialogResult ends a window opened
        // with ShowDialog with the result true.
        if (_seite >= Seiten.Count - 1)
        {
            DialogResult = true;
            Close();
            return;
        }
        _seite++;
        SeiteZeigen();
    }

    // ----- Die einzelnen Seiten -----

    private void SeiteZeigen()
    {
        // Relies on _seite being a valid index into the current page list.
        var seite = Seiten[_seite];
        _titel.Text = Assistentenplan.Titel(seite);
        _erklaerung.Text = Assistentenplan.Erklaerung(seite);
        // One-based for display: index 2 of 7 pages reads "Schritt 3 von 7".
        _schrittzaehler.Text = T("Schritt {0} von {1}", _seite + 1, Seiten.Count);
        _zurueck.IsEnabled = _seite > 0;
        _weiter.Content = _seite >= Seiten.Count - 1 ? "Fertig" : "Weiter";
        // Every rebuild empties the content and the status line, so any message meant to survive
        // must be set after SeiteZeigen returns.
        _inhalt.Children.Clear();
        Melden(null);

        // A page without a case here keeps its title and explanation but gets an empty content
        // area.
        switch (seite)
        {
            case Assistentenseite.Willkommen: WillkommenBauen(); break;
            case Assistentenseite.Obs: ObsBauen(); break;
            case Assistentenseite.Ziel: ZielBauen(); break;
            case Assistentenseite.BildUndTon: BildUndTonBauen(); break;
            case Assistentenseite.Aussehen: AussehenBauen(); break;
            case Assistentenseite.Stile: StileBauen(); break;
            case Assistentenseite.Bericht: BerichtBauen(); break;
        }
    }

    #pragma warning disable SZ1200, SZ1204, SZ1205

    /// <summary>
    /// Static text only; this page changes no settings.
    /// </summary>
    private void WillkommenBauen()
    {
        Satz("Die Sendezentrale steuert OBS: sie schaltet die Szenen, legt das Overlay über das Spiel und kümmert sich um Termine, Titel und die Aufnahme.");
        Satz("Diese Schritte fragen nur das Nötigste. Alles Weitere — Werbefenster, eigene Webseite, KI-Bilder — steht danach in den Einstellungen bereit, jedes mit einer Erklärung.");
        Kasten("Was du dafür brauchst",
            "· OBS Studio, installiert und einmal gestartet" + "\n" +
            "· ein Mikrofon (eine Kamera ist nicht nötig)" + "\n" +
            "· für Twitch oder YouTube: ein Konto dort" + "\n" +
            "· eine Lizenz, um auf Sendung zu gehen" + "\n\n" +
            "Nichts davon muss vorher eingerichtet sein — fehlt etwas, steht am Ende, was zu tun ist.");
    }

    private void ObsBauen()
    {
        // Detected fresh on every build, which is why "Noch einmal prüfen" only has to rebuild the
        // page.
        _obs = Obserkennung.Erkennen();
        // Three texts: ready with a password, ready without one, or the advice text from the
        // detection. The tile title is shown in the accent colour only when OBS is ready.
        Kasten(_obs.Bereit ? "Alles bereit" : "Da fehlt noch etwas",
            _obs.Bereit
                ? T(_obs.KennwortNoetig
                    ? "OBS liegt unter {0}.\nDie Fernsteuerung läuft auf Port {1} mit Kennwort — beides wurde gelesen."
                    : "OBS liegt unter {0}.\nDie Fernsteuerung läuft auf Port {1} ohne Kennwort.", _obs.Programm, _obs.Port)
                    + "\n" + T(Obserkennung.Laeuft()
                               ? "OBS läuft gerade."
                               : "OBS ist gerade nicht gestartet — das ist hier in Ordnung.")
                : _obs.Rat,
            _obs.Bereit);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var erneut = new Button { Content = "Noch einmal prüfen", MinWidth = 160 };
        erneut.Click += (_, _) => SeiteZeigen();
        knoepfe.Children.Add(erneut);
        // The import button also appears when OBS is not ready, as long as a configuration was
        // read, the program was found or a profile folder exists, because the profile files can
        // still be imported.
        if (_obs.Gelesen || _obs.Gefunden || Obsprofil.AktuellerProfilordner() != null)
        {
            var uebernehmen = new Button { Content = "Aus OBS übernehmen", MinWidth = 170, Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Liest Fernsteuerung, Aufnahmeordner, Bild und Ton, wohin gestreamt wird und — wenn OBS antwortet — Mikrofon und Ton. Die Kameras kommen aus Windows, nicht aus OBS. Gefüllt wird nur, was noch leer ist."};
            // The button is disabled while the import runs and re-enabled in finally, even if the
            // import throws.
            uebernehmen.Click += async (_, _) => { uebernehmen.IsEnabled = false; try { await AusObsUebernehmenAsync(); } finally { uebernehmen.IsEnabled = true; } };
            knoepfe.Children.Add(uebernehmen);
        }
        _inhalt.Children.Add(knoepfe);

        // Import rows: a tick in the accent colour for taken-over values, a muted dot otherwise.
        // The first row gets the larger top gap.
        foreach (var zeile in _uebernahme)
        {
            _inhalt.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, zeile == _uebernahme[0] ? 12 : 2, 0, 0),
                Children =
                {
                    new TextBlock { Text = zeile.Uebernommen ? "✓" : "·", Width = 22,
                        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(zeile.Uebernommen ? "AccentBrush" : "MutedBrush") },
                    new TextBlock { Text = zeile.Sache, Width = 140, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush") },
                    new TextBlock { Text = zeile.Wert, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.FindResource("Klein") }
                }
            });
        }

        if (!_obs.Bereit)
            Satz("Du kannst auch ohne das weitermachen — die Sendezentrale kann dann nur nicht mit OBS sprechen. Nachholen lässt es sich jederzeit unter Einstellungen → OBS.");
    }

    private void ZielBauen()
    {
        // The four choices, in display order, each with the explanation shown under its name.
        var wahlen = new (Sendeziel Ziel, string Was)[]
        {
            (Sendeziel.Twitch, "Zu Twitch senden. Die Sendezentrale pflegt Titel und Zeitplan."),
            (Sendeziel.YouTube, "Zu YouTube senden. Termine erscheinen als geplante Sendung, die Aufnahme lässt sich hochladen."),
            (Sendeziel.Beide, "Zu beiden gleichzeitig — braucht in OBS einen Zweitausgang (z. B. obs-multi-rtmp)."),
            (Sendeziel.NurAufnehmen, "Gar nicht senden, nur aufnehmen. Eine vollwertige Antwort — für Aufzeichnungen, Übungsläufe oder den Anfang.")
        };
        foreach (var (ziel, was) in wahlen)
        {
            // Preselected from _ziel. Checking a button only sets the field; nothing is saved,
            // since the target is not part of the settings here.
            var knopf = new RadioButton { GroupName = "Ziel", IsChecked = _ziel == ziel, Margin = new Thickness(0, 0, 0, 12), Content = Zielinhalt(ziel, was) };
            knopf.Checked += (_, _) => _ziel = ziel;
            _inhalt.Children.Add(knopf);
        }

        if (_kanalhilfe != null)
        {
            var anmelden = new Button { Content = "Twitch und YouTube verbinden …",
                Style = (Style)Application.Current.FindResource("Hauptknopf"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0),
                ToolTip = "Schritt für Schritt: App bei Twitch bzw. Google anlegen, Werte kopieren, Client-ID einfügen, anmelden" };
            // Only the YouTube target opens the YouTube help; Twitch, both and record-only all
            // pass "twitch". EtwasGeaendert is set without Sichern, and the rebuild refreshes the
            // "bereits angemeldet" notes.
            anmelden.Click += (_, _) => { _kanalhilfe(this, _ziel == Sendeziel.YouTube ? "youtube" : "twitch"); EtwasGeaendert = true; SeiteZeigen(); };
            _inhalt.Children.Add(anmelden);
        }
    }

    private StackPanel Zielinhalt(Sendeziel ziel, string was)
    {
        var stapel = new StackPanel();
        stapel.Children.Add(new TextBlock { Text = Sendezentrale.Einrichtung.Assistentenplan.Name(ziel), FontSize = 14,
            FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush") });
        stapel.Children.Add(new TextBlock { Text = was, Style = (Style)Application.Current.FindResource("Klein"), TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 2, 0, 0) });
        // The "already signed in" note is never shown for record-only, whatever
        // Assistentenplan.Angemeldet reports.
        if (Assistentenplan.Angemeldet(ziel, _einstellungen) && ziel != Sendeziel.NurAufnehmen)
            stapel.Children.Add(new TextBlock { Text = "bereits angemeldet", Style = (Style)Application.Current.FindResource("Klein"), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBrush"), Margin = new Thickness(0, 2, 0, 0) });
        return stapel;
    }

    private void BildUndTonBauen()
    {
        KamerazeileBauen();

        // When Windowston.Vorschlagen returns a value, the settings are saved on every build of
        // this page, before the device lists below read them.
        if (Windowston.Vorschlagen(_einstellungen, Windowstongeraete.Mikrofone()) != null) Sichern();
        TongeraetwahlBauen(mikrofon: true);
        TongeraetwahlBauen(mikrofon: false);

        // «Aus OBS holen» braucht die Fernsteuerung — ohne sie gibt es nichts zu holen, dann
        // bliebe der Knopf stumm stehen.
        if (!_obs.Bereit) return;

        var holen = new Button { Content = "Aus OBS holen", MinWidth = 160,
            Margin = new Thickness(0, 16, 0, 12), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Nur nötig, wenn es in OBS schon Quellen für Mikrofon oder Ton gibt, die bleiben sollen." };
        // Passing true rebuilds the page after the fetch, so the selectors below appear.
        holen.Click += async (_, _) => await QuellenHolenAsync(true);
        _inhalt.Children.Add(holen);
        // Before the first successful fetch there is nothing to offer, so the per-role selectors
        // are left out.
        if (_quellen.Count == 0) return;

        // Each entry pairs a settings item ID with a source role; IDs with no matching item in
        // Konfigurationsplan.Alle are skipped.
        foreach (var (kennung, rolle) in Assistentenplan.Quellenfelder)
        {
            var punkt = Konfigurationsplan.Alle.FirstOrDefault(p => p.Kennung == kennung);
            if (punkt == null) continue;
            var gefunden = Quellenrollen.MitRolle(_quellen, rolle);
            _inhalt.Children.Add(new TextBlock { Text = punkt.Titel, Style = (Style)Application.Current.FindResource("Feldname"), Margin = new Thickness(0, 8, 0, 2) });
            var auswahl = new ComboBox
            {
                IsEditable = true,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // The empty first entry lets the user clear the field from the list; the box is also
            // editable, so any name can be typed in.
            auswahl.Items.Add(string.Empty);
            foreach (var name in gefunden)
                auswahl.Items.Add(name);
            auswahl.Text = punkt.Wert(_einstellungen) as string ?? string.Empty;
            // The value is committed only on LostFocus, trimmed and then saved; this is why
            // Weiter_Click moves focus to its button first.
            auswahl.LostFocus += (_, _) => { punkt.Setzen(_einstellungen, auswahl.Text.Trim()); Sichern(); };
            _inhalt.Children.Add(auswahl);
            _inhalt.Children.Add(new TextBlock { Text = gefunden.Count == 0 ? "In OBS ist dafür nichts angelegt — «Erstellen» legt die Quelle mit dem Gerät von oben an." : T("{0} in OBS gefunden.", gefunden.Count), Style = (Style)Application.Current.FindResource("Klein"), Margin = new Thickness(0, 0, 0, 4) });
        }

        // Game and program-audio sources are only counted here, not offered for selection.
        var spiele = Quellenrollen.MitRolle(_quellen, Quellenrolle.Spiel).Count;
        var programme = Quellenrollen.MitRolle(_quellen, Quellenrolle.Programmton).Count;
        if (spiele > 0 || programme > 0)
            Satz(T("Ausserdem gefunden: {0}× Spiel, {1}× Ton eines Programms. Die gehören zum jeweiligen Spiel und stehen deshalb beim Design, nicht hier.", spiele, programme));
    }

    private void KamerazeileBauen()
    {
        // Display only; camera names come from the settings via Assistentenplan.Kameranamen and
        // cannot be changed on this page.
        var kameras = Assistentenplan.Kameranamen(_einstellungen);
        _inhalt.Children.Add(new TextBlock { Text = "Kameras", Style = (Style)Application.Current.FindResource("Feldname"), Margin = new Thickness(0, 8, 0, 2) });
        _inhalt.Children.Add(new TextBlock
        {
            Text = kameras.Count > 0 ? string.Join(", ", kameras) : "keine — ohne Kamera ist in Ordnung",
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(kameras.Count > 0 ? "TextBrush" : "MutedBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
            ToolTip = "Die Kameras kommen aus Windows — ⚙ Einstellungen → Bild und Ton → «Neu einlesen»."
        });
    }

    private void TongeraetwahlBauen(bool mikrofon)
    {
        _inhalt.Children.Add(new TextBlock { Text = mikrofon ? "Mikrofon" : "Ton des Rechners", Style = (Style)Application.Current.FindResource("Feldname"), Margin = new Thickness(0, 8, 0, 2) });
        var geraete = Windowstongeraete.Geraete(mikrofon);
        // The display text of each option goes through T; the with-expression leaves Wert
        // unchanged for selection and saving.
        var optionen = Sendezentrale.Einrichtung.Windowston.Optionen(_einstellungen, mikrofon, geraete)
            .Select(o => o with { Anzeige = T(o.Anzeige) }).ToList();
        var auswahl = new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 2), ItemsSource = optionen, ItemTemplate = Feldvorlagen.Text("Anzeige"),
            SelectedValuePath = "Wert",
            ToolTip = mikrofon
                ? "Das Mikrofon, in das du sprichst. Beim «Erstellen» legt die Sendezentrale die Quelle dazu in OBS an und stellt dieses Gerät ein."
                : "Kopfhörer oder Lautsprecher. Nimmt das Spiel seinen Ton selbst mit und hat Discord eine eigene Quelle, braucht es ihn nicht."
        };
        var jetzt = Sendezentrale.Einrichtung.Windowston.Angezeigt(_einstellungen, mikrofon);
        // Selects the option whose value matches the one shown now, ignoring case, and otherwise
        // the first option. The handler is attached afterwards, so this preselection raises no
        // event.
        auswahl.SelectedValue = (optionen.FirstOrDefault(o => string.Equals(o.Wert, jetzt, StringComparison.OrdinalIgnoreCase))
            ?? optionen[0]).Wert;
        auswahl.SelectionChanged += (s, _) =>
        {
            if (s is not ComboBox cb || cb.SelectedValue is not string wert) return;
            // Angezeigt, nicht gespeichert: was nie angefasst wurde, waere sonst mit dem ersten Blick als Wahl
            // eingetragen.
            if (string.Equals(Sendezentrale.Einrichtung.Windowston.Angezeigt(_einstellungen, mikrofon), wert, StringComparison.Ordinal)) return;
            Sendezentrale.Einrichtung.Windowston.Waehlen(_einstellungen, mikrofon, wert);
            Sichern();
            // BeginInvoke defers the rebuild until this event has finished, since rebuilding
            // removes the combo box that is raising it.
            Dispatcher.BeginInvoke(SeiteZeigen);
        };
        _inhalt.Children.Add(auswahl);
        // Device count text: none gives a hint, 1 uses the singular, any other count the plural.
        _inhalt.Children.Add(new TextBlock
        {
            Text = geraete.Count == 0
                ? mikrofon ? "Windows nennt kein Mikrofon — ist es angeschlossen?" : "Windows nennt kein Wiedergabegerät."
                : T(geraete.Count == 1 ? "{0} Gerät in Windows gefunden." : "{0} Geräte in Windows gefunden.", geraete.Count),
            Style = (Style)Application.Current.FindResource("Klein"), Margin = new Thickness(0, 0, 0, 4)
        });
    }

    /// <summary>Liest OBS frisch ein, traegt Fernsteuerung und die Werte aus dem OBS-Profil ein und holt, wenn
    /// OBS bereit ist, auch Mikrofon, Ton und Kameras; die Seite zeigt danach, was uebernommen wurde.</summary>
    private async Task AusObsUebernehmenAsync()
    {
        // Clears the status line first, so the visibility check further down only sees a message
        // from this run's fetch.
        Melden(null);
        _obs = Obserkennung.Erkennen();
        if (_obs.Bereit)
        {
            // Address taken over only when OBS is ready; the password is stored only in protected
            // form, and only when one is required and non-empty.
            _einstellungen.ObsAdresse = _obs.Adresse;
            if (_obs.KennwortNoetig && _obs.Kennwort.Length > 0)
                _einstellungen.ObsKennwortGeschuetzt = EinstellungenSpeicher.Schuetzen(_obs.Kennwort);
        }
        var zeilen = Obsuebernahme.Ergaenzen(_einstellungen, _obs, Obsprofil.AktuellerProfilordner()).ToList();
        // Ist noch kein Ziel gewaehlt, sagt der Dienst aus dem OBS-Profil, wohin gesendet wird.
        if (_ziel == default)
        {
            // Exact string comparison; any other service name leaves the target unset.
            if (_einstellungen.BildgueteDienst == "Twitch") _ziel = Sendeziel.Twitch;
            else if (_einstellungen.BildgueteDienst == "YouTube Live") _ziel = Sendeziel.YouTube;
        }
        // Saves what came from the profile before the live fetch, so those values stay even if the
        // fetch fails.
        Sichern();
        // seiteNeu is false because the page is rebuilt once below, after the rows are complete;
        // the three live rows are added only when the fetch succeeded.
        if (_obs.Bereit && await QuellenHolenAsync(seiteNeu: false))
        {
            // A whitespace-only source name counts as empty, so the row reads as not taken over.
            zeilen.Add(new Uebernahmezeile("Mikrofon", _einstellungen.MikrofonQuelle.Trim().Length > 0 ? _einstellungen.MikrofonQuelle : "nicht eindeutig — unter «Was ins Bild kommt» wählen", _einstellungen.MikrofonQuelle.Trim().Length > 0));
            zeilen.Add(new Uebernahmezeile("Ton des Rechners", _einstellungen.DesktoptonQuelle.Trim().Length > 0 ? _einstellungen.DesktoptonQuelle : "keiner", _einstellungen.DesktoptonQuelle.Trim().Length > 0));
            var kameras = Assistentenplan.Kameranamen(_einstellungen);
            zeilen.Add(new Uebernahmezeile("Kameras", kameras.Count > 0 ? string.Join(", ", kameras) : "keine", kameras.Count > 0));
        }
        _uebernahme = zeilen;
        // Was das Holen eben gemeldet hat — die Seite baut sich neu und loescht die Meldung sonst.
        var holmeldung = _standzeile.Visibility == Visibility.Visible ? _standzeile.Text : null;
        SeiteZeigen();
        // Example: 6 rows with 4 taken over and no fetch message shows "4 Werte aus OBS
        // übernommen."; with a fetch warning, that warning is shown with a suffix instead of the
        // count.
        var uebernommen = zeilen.Count(z => z.Uebernommen);
        if (holmeldung != null)
            Melden(T("{0} — übernommen ist, was in den Dateien von OBS steht.", holmeldung), warnung: true);
        else
            Melden(uebernommen == 0 ? "Nichts Neues — was OBS weiss, stand schon da."
                : uebernommen == 1 ? T("{0} Wert aus OBS übernommen.", uebernommen)
                : T("{0} Werte aus OBS übernommen.", uebernommen));
    }

    /// <summary>Holt die Quellen aus der laufenden OBS-Sitzung und fuellt, was leer ist.
    /// `seiteNeu` laesst die Seite danach neu bauen.</summary>
    private async Task<bool> QuellenHolenAsync(bool seiteNeu = true)
    {
        // When OBS cannot be made ready, the returned hint is shown as a warning and nothing is
        // fetched.
        var (bereit, hinweis) = await Obsbereitschaft.SicherstellenAsync(_obs, _einstellungen.ObsPfad);
        if (!bereit) { Melden(hinweis!, warnung: true); return false; }
        try
        {
            // The connection is disposed when the try block ends; the password is sent only when
            // OBS requires one.
            await using var obs = new ObsVerbindung(_obs.Adresse, _obs.KennwortNoetig ? _obs.Kennwort : string.Empty);
            // One 12-second budget covers both connecting and listing inputs, since the same token
            // goes to both calls.
            using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await obs.VerbindenAsync(abbruch.Token);
            // Cleared only after the connection is made, so a failed connect keeps the previous
            // list; if listing then throws, the list stays empty.
            _quellen.Clear();
            _quellen.AddRange(await obs.EingaengeAsync(abbruch.Token));
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, ends up here as a warning in the status line
            // with the result false.
            Melden(T("OBS antwortet nicht: {0}", ex.Message), warnung: true);
            return false;
        }

        // Was schon steht, bleibt; ein leeres Feld bekommt die Quelle, die eindeutig gefunden wurde.
        foreach (var (kennung, rolle) in Assistentenplan.Quellenfelder)
        {
            var punkt = Konfigurationsplan.Alle.FirstOrDefault(p => p.Kennung == kennung);
            // Fields that already hold a value are never overwritten.
            if (punkt == null || punkt.Gefuellt(_einstellungen)) continue;
            // An empty result means no single source was found for the role, so the field stays
            // empty.
            var gefunden = Quellenrollen.Eindeutige(_quellen, rolle);
            if (gefunden.Length > 0) punkt.Setzen(_einstellungen, gefunden);
        }
        Sichern();
        if (seiteNeu) SeiteZeigen();
        return true;
    }

    private void AussehenBauen()
    {
        // Designs are read from the default overlay folder each time the page is built.
        var ablage = new Overlayablage(Overlayablage.Standardordner);
        var vorhanden = ablage.Laden(null);
        // With existing designs, the page shows up to eight names and no templates; 10 designs
        // list 8 names followed by " …".
        if (vorhanden.Count > 0)
        {
            Kasten(T(vorhanden.Count == 1 ? "{0} Design vorhanden" : "{0} Designs vorhanden", vorhanden.Count),
                string.Join(", ", vorhanden.Take(8).Select(d => d.Name)) + (vorhanden.Count > 8 ? " …" : "") + "\n\n" +
                T("Weiter geht es in «01 Design»: das Spiel in «1 Grundlagen», dann baut «Erstellen» in «5 Anlegen» die Szenensammlung in OBS."),
                gut: true);
            return;
        }

        Satz("Noch kein Design angelegt. Wähl eines zum Anfangen — es lässt sich danach in Ruhe umbauen, und weitere kommen später dazu.");
        // Offers the first three gallery templates as starting points.
        foreach (var vorlage in Overlaygalerie.Alle.Take(3))
        {
            var knopf = new Button { Content = vorlage.Name + " — " + vorlage.Wofuer,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(12, 10, 12, 10) };
            knopf.Click += (_, _) =>
            {
                // The new design is stored through the overlay folder, not the settings, so only
                // EtwasGeaendert is set; the rebuild then shows the "designs exist" tile.
                var design = Overlaygalerie.NeuesDesign(vorlage);
                ablage.Speichern(design);
                EtwasGeaendert = true;
                SeiteZeigen();
            };
            _inhalt.Children.Add(knopf);
        }
    }

    private void StileBauen()
    {
        // An empty style list is seeded with the catalogue defaults and saved before the table is
        // drawn.
        if (_einstellungen.Stile.Count == 0)
        {
            _einstellungen.Stile = Stilkatalog.Vorgaben();
            Sichern();
        }

        // The text box is read-only; the folder only changes through the dialog button.
        var ordnerZeile = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new TextBlock { Text = "Streaming-Ordner", Width = 130, VerticalAlignment = VerticalAlignment.Center, Style = (Style)Application.Current.FindResource("Feldname") },
                new TextBox { Text = _einstellungen.StreamingOrdner, IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center },
            }
        };
        var ordnerWahl = new Button { Content = "…", Width = 32, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Ordner mit Intro, Pause und Outro wählen" };
        ordnerWahl.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Ordner mit Intro, Pause und Outro" };
            // The dialog starts in the current folder only when that folder exists.
            if (Directory.Exists(_einstellungen.StreamingOrdner.Trim())) dialog.InitialDirectory = _einstellungen.StreamingOrdner.Trim();
            if (dialog.ShowDialog(this) != true) return;
            _einstellungen.StreamingOrdner = dialog.FolderName;
            Sichern();
            SeiteZeigen();
        };
        DockPanel.SetDock(ordnerWahl, Dock.Right);
        // Inserted before the text box so the text box stays the last child and fills the space
        // left of the right-docked button.
        ordnerZeile.Children.Insert(1, ordnerWahl);
        _inhalt.Children.Add(ordnerZeile);

        var ordner = _einstellungen.StreamingOrdner.Trim();
        // Only scanned when the folder exists; each style's source ID and name are passed to
        // Videovorschlag.Lesen.
        var funde = Directory.Exists(ordner)
            ? Videovorschlag.Lesen(ordner, _einstellungen.Stile.SelectMany(s => new[] { s.Quellenkennung, s.Name }))
            : System.Array.Empty<Videofund>();
        // Without found files, both the proposal and the list of new entries are empty, which
        // disables the search button.
        var (vorschlag, neu) = funde.Count > 0
            ? Videovorschlag.Vorschlagen(funde, _einstellungen.Stile)
            : ((IReadOnlyList<Stil>)System.Array.Empty<Stil>(), (IReadOnlyList<string>)System.Array.Empty<string>());

        // Enabled only when the scan found entries that are not yet in the style list.
        var such = new Button { Content = "Videos suchen", Padding = new Thickness(12, 4, 12, 4), IsEnabled = neu.Count > 0 };
        such.Click += (_, _) =>
        {
            // Replaces the whole style list with the proposal. The message comes after the rebuild
            // so it is not cleared; example: 5 files with 2 new entries gives "2 Einträge aus 5
            // Dateien übernommen."
            _einstellungen.Stile = vorschlag.ToList();
            Sichern();
            SeiteZeigen();
            Melden(T("{0} Einträge aus {1} Dateien übernommen.", neu.Count, funde.Count));
        };
        // The 130-unit left margin lines this row up with the text box above, whose label is 130
        // wide.
        var vorschlagzeile = new DockPanel
        {
            Margin = new Thickness(130, 0, 0, 12),
            Children =
            {
                such,
                new TextBlock
                {
                    Text = ordner.Length == 0 ? "Noch kein Ordner gewählt."
                        : !Directory.Exists(ordner) ? "Den Ordner gibt es nicht."
                        : funde.Count == 0 ? "Keine Datei, deren Name intro, pause, outro oder schlussbild enthält."
                        : neu.Count == 0 ? T("{0} Videos gefunden — alle schon eingetragen.", funde.Count)
                        : T("{0} Videos gefunden, {1} noch nicht eingetragen.", funde.Count, neu.Count),
                    Style = (Style)Application.Current.FindResource("Klein"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                },
            }
        };
        DockPanel.SetDock(such, Dock.Right);
        _inhalt.Children.Add(vorschlagzeile);

        var tabelle = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // Relative widths of the five columns: style name, intro, pause, outro and closing images.
        foreach (var w in new[] { 1.4, 1.0, 1.0, 1.0, 1.2 })
            tabelle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        tabelle.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 is the header; with no ok flag and row 0 it is drawn muted.
        foreach (var (t, c) in new[] { ("Stil", 0), ("Intro", 1), ("Pause", 2), ("Outro", 3), ("Schlussbilder", 4) })
            Zeile(0, c, t);

        // A blank path shows "fehlt"; otherwise only the file name is shown.
        string Kurz(string datei) => datei.Trim().Length == 0 ? "fehlt" : Path.GetFileName(datei.Trim());

        // Eine Zelle der Stil-Tabelle: die Kopfzeile gedaempft, sonst gruen fuer vorhanden und gelb fuer fehlend.
        void Zeile(int zeile, int spalte, string text, bool? ok = null)
        {
            var feld = new TextBlock
            {
                Text = text,
                Margin = new Thickness(0, 3, 8, 3),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = text,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
                    !ok.HasValue ? (zeile == 0 ? "MutedBrush" : "TextBrush") : (ok.Value ? "AccentBrush" : "WarnBrush"))
            };
            Grid.SetRow(feld, zeile);
            Grid.SetColumn(feld, spalte);
            tabelle.Children.Add(feld);
        }

        // Data rows start at 1 because row 0 holds the header; a row definition is added for each
        // style.
        var i = 1;
        foreach (var stil in _einstellungen.Stile)
        {
            tabelle.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Zeile(i, 0, stil.Name);
            Zeile(i, 1, Kurz(stil.Startvideo), stil.Startvideo.Trim().Length > 0);
            Zeile(i, 2, Kurz(stil.Pausenvideo), stil.Pausenvideo.Trim().Length > 0);
            Zeile(i, 3, Kurz(stil.Endvideo), stil.Endvideo.Trim().Length > 0);
            // Counts the two closing images; only 2 counts as complete, so one image shows "1 von
            // 2" in the warning colour and none shows "fehlt".
            var schluss = (stil.Startschlussbild.Trim().Length > 0 ? 1 : 0) + (stil.Endschlussbild.Trim().Length > 0 ? 1 : 0);
            Zeile(i, 4, schluss == 0 ? T("fehlt") : T("{0} von 2", schluss), schluss == 2);
            i++;
        }
        _inhalt.Children.Add(tabelle);

        // Die Bearbeitung der Stile liegt in den Einstellungen — der Knopf schickt dorthin, statt sie hier
        // ein zweites Mal aufzubauen.
        var weiter = new Button { Content = "Seite «Stile» öffnen", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 4, 12, 4), ToolTip = "Schliesst die Einrichtung und öffnet die Seite «Stile» — Namen, Kennung, einzelne Videos, Bildsprache fürs Thumbnail" };
        // The flag is set before closing, so the caller can read it after the dialog returns true.
        weiter.Click += (_, _) => { StileOeffnen = true; DialogResult = true; Close(); };
        _inhalt.Children.Add(weiter);
    }

    /// <summary>Gesetzt vom Knopf am Ende von <see cref="StileBauen"/>: der Aufrufer öffnet dann die
    /// Einstellungen auf der Seite «Stile».</summary>
    public bool StileOeffnen { get; private set; }

    private void BerichtBauen()
    {
        // Frisch erkannt: OBS kann seit dem OBS-Schritt von Hand geändert sein.
        _obs = Obserkennung.Erkennen();
        var ablage = new Overlayablage(Overlayablage.Standardordner);
        var designs = ablage.Laden(null);
        // The report gets both the number of designs and the list itself, along with the target,
        // OBS state and licence flag.
        var zeilen = Assistentenplan.Bericht(_einstellungen, _ziel, _obs, designs.Count, _lizenz, designs);

        var (erledigt, von) = Assistentenplan.Stand(zeilen);
        // Example: 5 of 7 done with target Twitch reads "5 von 7 Punkten stehen. Ziel: Twitch.",
        // in the emphasised style.
        Satz(T("{0} von {1} Punkten stehen. Ziel: {2}.", erledigt, von, T(Assistentenplan.Name(_ziel))), betont: true);

        foreach (var zeile in zeilen)
        {
            _inhalt.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Children =
                {
                    new TextBlock { Text = zeile.Hinweis ? "›" : (zeile.Erledigt ? "✓" : "·"), Width = 22, FontSize = 15,
                        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(zeile.Erledigt ? "AccentBrush" : "MutedBrush"),
                        VerticalAlignment = VerticalAlignment.Top },
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = zeile.Sache, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush"), FontWeight = FontWeights.SemiBold },
                            new TextBlock { Text = zeile.Bemerkung, Style = (Style)Application.Current.FindResource("Klein"), TextWrapping = TextWrapping.Wrap, MaxWidth = 580, LineHeight = 18 }
                        }
                    }
                }
            });
        }
        Satz("Was offen blieb, steht unter «Einstellungen» — dort ist bei jedem Punkt beschrieben, wie man daran kommt. Diesen Ablauf kannst du dort jederzeit erneut aufrufen.");
    }

    /// <summary>
    /// Appends a wrapped paragraph to the content; betont switches it to the field-name style.
    /// </summary>
    private void Satz(string text, bool betont = false) => _inhalt.Children.Add(new TextBlock
    {
        Text = text, Style = (Style)Application.Current.FindResource(betont ? "Feldname" : "Klein"),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), LineHeight = 19
    });

    /// <summary>
    /// Appends a rounded tile with a bold title; gut colours only the title in the accent colour.
    /// </summary>
    private void Kasten(string titel, string text, bool gut = false) => _inhalt.Children.Add(new Border
    {
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("TileBrush"),
        CornerRadius = (CornerRadius)Application.Current.FindResource("SmallCorner"),
        Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12),
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = titel, FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(gut ? "AccentBrush" : "TextBrush"), Margin = new Thickness(0, 0, 0, 6) },
                new TextBlock { Text = text, Style = (Style)Application.Current.FindResource("Klein"), TextWrapping = TextWrapping.Wrap, LineHeight = 19 }
            }
        }
    });

    /// <summary>
    /// Blank or null text hides the line; the colour is set either way, warning or muted.
    /// </summary>
    private void Melden(string? text, bool warnung = false)
    {
        _standzeile.Text = text ?? string.Empty;
        _standzeile.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        _standzeile.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(warnung ? "WarnBrush" : "MutedBrush");
    }

    /// <summary>
    /// EtwasGeaendert is set before the permission check, so the caller sees a change even when
    /// nothing was written. A failed write is reported in the status line and does not propagate.
    /// </summary>
    private void Sichern()
    {
        EtwasGeaendert = true;
        if (!_darfSpeichern()) return;
        try { EinstellungenSpeicher.Speichern(_einstellungen); }
        catch (Exception ex) { Melden(T("Die Einstellungen liessen sich nicht sichern: {0}", ex.Message), warnung: true); }
    }

    #pragma warning restore
}
