using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sendezentrale.Storage;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;
using Sendezentrale.Twitch;
using Sendezentrale.Regie;
using Sendezentrale.Betrieb;
using Sendezentrale.Highlights;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Einrichtung;
using Sendezentrale.Planung;
using Sendezentrale.Erkennung;
using Sendezentrale.Lizenzierung;

namespace Sendezentrale.App;

/// <summary>
/// Das Hauptfenster der Sendezentrale.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Dictionary<string, string> _fensterGesetzt =
        new(StringComparer.OrdinalIgnoreCase);
    private string _fensterwacheFuer = string.Empty;
    private readonly DispatcherTimer _fensterwacheTakt = new() { Interval = TimeSpan.FromSeconds(3) };

    private readonly ObservableCollection<DanachAufnahme> _danachAufnahmen = new();

    private readonly Designverlauf _verlauf = new();
    private readonly DispatcherTimer _chatboxTakt = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _clanPlan = string.Empty;
    private DateTime _clanPlanGelesen = DateTime.MinValue;
    private readonly Clipablage _clips = new(Ablage.Datei("clips.json"));
    private readonly Dictionary<string, (DateTime von, string sendung, IReadOnlyList<Dashkasten> felder)>
        _dashLayouts = new();
    private readonly ObservableCollection<ClipZeile> _clipzeilen = new();
    private readonly HashSet<string> _dashFragt = new();

    private int _designSchritt = 1;
    private string _designDateiname = string.Empty;
    private string _designAnzeigename = string.Empty;
    private readonly DispatcherTimer _designSpeicherTakt = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private string _gewaehltesElement = string.Empty;
    private IReadOnlyList<Designergebnis> _designpruefung = Array.Empty<Designergebnis>();
    private IReadOnlyList<Sammlungspflicht.Befund> _sammlungsbefunde =
        Array.Empty<Sammlungspflicht.Befund>();
    private readonly Dictionary<string, (ComboBox wahl, TextBox rand)> _bausteinrahmenFelder =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> _rahmenbilder =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly DispatcherTimer _einblendTakt = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _einblendDesign = string.Empty;
    private string _einblendSendung = string.Empty;

    private readonly Dictionary<string, FrameworkElement> _felder = new();
    private readonly List<(string szene, string quelle)> _obsQuellen = new();

    private readonly ObservableCollection<ErkSpielZeile> _erkSpiele = new();
    private readonly ObservableCollection<ErkEreignisZeile> _erkEreignisse = new();
    private readonly List<(Aufnahme aufnahme, string datei)> _erkAufnahmen = new();
    private readonly List<string> _erkEinzelneAufnahmen = new();
    private readonly List<Kistelle> _erkStellen = new();
    private string _erkAufnahme = string.Empty;
    private string _erkWunschAufnahme = string.Empty;
    private (int breite, int hoehe) _erkGroesse = (1920, 1080);
    private double _erkStandbildSekunde = -1;
    private string _obsFolgtStand = string.Empty;
    private string _fremdGezeigt = string.Empty;

    private readonly DispatcherTimer _gemeinsamTakt = new() { Interval = TimeSpan.FromSeconds(3) };
    private IReadOnlyDictionary<string, int> _partnerLive = new Dictionary<string, int>();
    private DateTime _partnerLiveAm = DateTime.MinValue;
    private DateTime _teamGenanntAm = DateTime.MinValue;
    private DateTime _teamAntwortAm = DateTime.MinValue;
    private string _partnerbild = string.Empty;

    private string _kdLetzterOrdner = string.Empty;
    private readonly ObservableCollection<AufnahmeZeile> _kdAufnahmen = new();
    private readonly ObservableCollection<KdClipZeile> _kdClipzeilen = new();
    private readonly List<string> _kdEinzelneAufnahmen = new();
    private List<Ablesung> _kdAblesungen = new();
    private string _kdObsOrdner = string.Empty;
    private DateTime _kdFortschrittSeit = DateTime.MinValue;

    private int _aktuellerSchritt = 7;
    private List<string> _kamerageraete = new();
    private string _buehnenModus = "live";
    private readonly DispatcherTimer _leitstandTakt = new() { Interval = TimeSpan.FromSeconds(1) };
    private Leitstandwerte _twitchWerte = new();
    private DateTime _twitchGefragt = DateTime.MinValue;
    private string _twitchFehler = string.Empty;
    private DateTime _ausgabeGefragt = DateTime.MinValue;
    private string _eventsubAbos = string.Empty;
    private readonly DispatcherTimer _liveszenenTakt = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _liveszenenStand = string.Empty;
    private readonly Lizenz _lizenz = new();
    private string _wechselText = string.Empty;
    private readonly HashSet<string> _mehrspielErinnert = new();
    private readonly DispatcherTimer _mehrspielTakt = new() { Interval = TimeSpan.FromSeconds(2) };
    private volatile int _mikro = -1;
    private readonly DispatcherTimer _mikroanzeigeTakt = new() { Interval = TimeSpan.FromMilliseconds(100) };

    private string _discordStand = Sprache.T("nicht verbunden");

    private readonly Overlayablage _overlayAblage = new(Overlayablage.Standardordner);
    private readonly ObservableCollection<Overlaydesign> _overlays = new();
    private readonly ObservableCollection<Fremdoverlay> _fremd = new();
    private readonly ObservableCollection<Sozialeintrag> _sozial = new();
    private string _logoPfad = string.Empty;
    private string _liveGangModusZuvor = string.Empty;
    private readonly object _liveGangSperre = new();
    private string _standVerbindung = Sprache.T("OBS ist nicht verbunden.");
    private string _standSammlungen = string.Empty;
    private double _zugDeckkraft = 0.96;
    private string _buehnenSzene = string.Empty;

    private string _planAnsicht = "termine";
    private DateTime _planKalenderWoche = Planungslauf.Wochenbeginn(DateTime.Today);
    private string _planWochenplanWahl = string.Empty;
    private string _planSerienWahl = string.Empty;
    private readonly Planungsablage _planungsablage = Planungsablage.Standard();
    private readonly DispatcherTimer _planTakt = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly DispatcherTimer _planNachziehTakt = new();
    private DateTime _planTwitchZuletzt = DateTime.MinValue;
    private DateTime _planErgebnisseZuletzt = DateTime.MinValue;

    private IReadOnlyList<(string, string)> _qualitaetsKodierer = Array.Empty<(string, string)>();
    private readonly List<Qfeld> _qfelder = new();
    private readonly ObservableCollection<SzeneZeile> _szenen = new();
    private readonly ObservableCollection<QuelleZeile> _quellen = new();
    private readonly ObservableCollection<TonZeile> _tonquellen = new();
    private readonly ObservableCollection<TerminWahl> _regieTermine = new();
    private string _aktiveSzene = string.Empty;
    private DateTime _aufnahmeStartBefehl = DateTime.MinValue;
    private DateTime _aufnahmeFehlerZeit = DateTime.MinValue;
    private readonly DispatcherTimer _regieTakt = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _vorschauTakt = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _nachladenTakt = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _sammlungRuheTakt = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private string _obsOrdnerGesetzt = string.Empty;
    private string _letzterVerbindungsfehler = string.Empty;
    private readonly List<Ausgang> _zweitausgaenge = new();
    private string _ausgaengeGemeldet = string.Empty;
    private readonly List<string> _sammlungen = new();
    private string _sammlungAktiv = string.Empty;

    private readonly DispatcherTimer _sendeplanTakt = new() { Interval = TimeSpan.FromSeconds(30) };
    private string _automatikGescheitert = string.Empty;
    private DateTime _clipUnterwegsSeit = DateTime.MinValue;
    private DateTime _ablaufBeginn = DateTime.MinValue;
    private readonly DispatcherTimer _startGenau = new();
    private readonly Dictionary<string, DateTime> _fernbefehleLaufen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _fernbefehlZuletzt = new(StringComparer.OrdinalIgnoreCase);
    private int _werbeNr = -1;
    private readonly Random _werbeWurf = new();

    private readonly List<Tonpegel> _tonpegel = new();
    private readonly Dictionary<Tonpegel, (Slider regler, TextBlock wert, CheckBox stumm)> _tonzeilen = new();
    private readonly Dictionary<Tonpegelzeilen.Tongruppe, bool> _tongruppeOffen = new();
    private readonly List<Action> _tonkoepfe = new();
    private readonly HashSet<Tonpegel> _tonOffen = new();

    private readonly Uploadwarteschlange _uploads = new(Ablage.Datei("uploads.json"));
    private readonly Dictionary<string, (IReadOnlyList<string> listen, DateTime am)> _youtubePlaylists = new();

    private readonly Dictionary<string, string> _variantenwahl = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Standbild> _standbilder = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _standbildLaeuft = new(StringComparer.OrdinalIgnoreCase);
    private string _programmSzene = string.Empty;
    private string _programmSzeneVorher = string.Empty;
    private string _obsVorbereitetFuer = string.Empty;

    private Ladeergebnis _stand = EinstellungenSpeicher.LadenAusfuehrlich();
    private readonly Datenbank _datenbank = new(null);
    private readonly System.Windows.Forms.NotifyIcon _symbol = new();
    private readonly DispatcherTimer _takt = new();
    private readonly ObservableCollection<StreamZeile> _streamzeilen = new();

    /// <summary>
    /// Builds the main window. Settings are loaded in the field initialiser, before this
    /// constructor runs, so every later step already sees them. Steps that read or write other
    /// parts of the UI follow InitializeComponent, and the window always opens on the start page
    /// (step 7).
    /// </summary>
    public MainWindow()
    {
        _einstellungen = _stand.Einstellungen;
        // These providers are lambdas, not copied values. The overlay server and the language
        // lookup therefore always read the current settings object, even if it is replaced later.
        Overlayserver.EigenerRahmenordner = () => _einstellungen?.RahmenOrdner ?? string.Empty;
        Sprache.ZuschauerQuelle = () => _einstellungen?.ZuschauerSprache;
        // The settings are written back only when the loader allows saving. If the file could not
        // be read, the defaults must not overwrite the untouched file in the data folder.
        if (_einstellungen.YouTubeUmgezogen && _stand.DarfSpeichern)
        {
            EinstellungenSpeicher.Speichern(_einstellungen);
        }
        YouTubeZuordnungFestschreiben();
        InitializeComponent();
        SpracheAnzeigen();
        DesignsVorUpdateSichern();
        // A session end (logoff or shutdown) marks the app for a real exit, so closing is not held
        // back at that point.
        Application.Current.SessionEnding += (_, _) => { _wirklichBeenden = true; };
        StreamListe.ItemsSource = _streamzeilen;
        EinstellungenAnzeigen();
        StreamsLaden();
        PortPruefen();
        RegieEinrichten();
        OverlayEinrichten();
        BeispieldesignsAnlegen();
        // Camera enumeration is skipped when running without devices. It is started without being
        // awaited, so the constructor does not wait for the device list.
        if (!OhneGeraete)
        {
            KamerasEinlesenAsync(true);
        }
        DesignAblaufEinrichten();
        DesignsAnDieTermineSchreiben();
        StandardAbloesen();
        EinrichtungEinrichten();
        EinbettenEinrichten();
        UploadEinrichten();
        ClipsEinrichten();
        AufnahmenEinrichten();
        KdSeiteEinrichten();
        ErkennungEinrichten();
        SendungEinrichten();
        LizenzEinrichten();
        SymbolEinrichten();
        TaktEinrichten();
        PlanungEinrichten();
        SpielevorratEinrichten();
        // The autostart entry is repaired first, and the checkbox value is then read from the
        // actual registration, not from the saved setting. That way the settings page shows what
        // Windows will really do.
        var nachzug = Autostart.Nachziehen();
        _einstellungen.MitWindowsStarten = Autostart.Eingetragen;
        SchrittZeigen(7);
        // The first-run wizard is offered only after the window has rendered, so it opens over a
        // visible main window rather than during construction.
        ContentRendered += (_, _) => ErsteinrichtungAnbieten();
        Melden(nachzug.VerknuepfungEntfernt
            ? "Bereit. — Doppelter Autostart aufgeräumt: Die Sendezentrale stand zweimal darin (Setup-Verknüpfung und Registrierung) und startete deshalb zweimal mit Windows."
            : nachzug.PfadBerichtigt
                ? "Bereit. — Autostart berichtigt: Er zeigte auf " + nachzug.AlterPfad + " und startet jetzt wieder diese Sendezentrale."
                : "Bereit.");
        // A load message is shown in the status line. A modal warning is added only when saving is
        // also blocked, because then any save would replace the file with defaults.
        if (_stand.Meldung.Length > 0)
        {
            Melden(_stand.Meldung);
            if (!_stand.DarfSpeichern)
            {
                MessageBox.Show(this,
                    _stand.Meldung + "\n\nDie angezeigten Werte sind nur Vorgaben — bitte nichts speichern, solange diese Meldung steht. Die vorhandene Datei liegt unversehrt im Datenordner und wird nicht angerührt.",
                    "Einstellungen nicht lesbar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        SicherungBeimStart();
        UpdateNachsehen();
        PruefListeZeigen();
        // The port message is shown last, so it overwrites the earlier "Ready" or settings message
        // in the single status line and stays visible.
        if (_portBelegt)
        {
            Melden(PortMeldung);
        }
    }

    private void Melden(string text)
    {
        Statuszeile.Text = text;
    }

    /// <summary>
    /// Setup is incomplete while the licence is invalid or the configuration plan is not ready.
    /// Either condition alone is enough.
    /// </summary>
    private bool NochEinzurichten => !_lizenz.Gueltig || !Konfigurationsplan.Bereit(_einstellungen);

    private bool Erststart => !_einstellungen.ErsteinrichtungAngeboten;

    /// <summary>
    /// Chooses the target for the start page's "next" button. 0 means the setup wizard on first
    /// run, 5 means Send when any stream is not yet over, and otherwise 4 means Plan. A stream that
    /// lies entirely in the past does not count.
    /// </summary>
    private int NaechsterSinnvollerSchritt
    {
        get
        {
            if (Erststart)
            {
                return 0;
            }
            return _datenbank.Streams().Any(t => !t.Vorbei(DateTime.Now)) ? 5 : 4;
        }
    }

    /// <summary>
    /// Marks first-time setup as done without the wizard once there is evidence of earlier use: a
    /// ready configuration, designs from before the start, or any saved stream. On first run with
    /// none of these, the flag stays unset and the wizard is still offered.
    /// </summary>
    private void ErststartNachziehen()
    {
        if (!Erststart)
        {
            return;
        }
        if (!Konfigurationsplan.Bereit(_einstellungen) && !_designsVorDemStart && !_datenbank.Streams().Any())
        {
            return;
        }
        _einstellungen.ErsteinrichtungAngeboten = true;
        EinstellungenSichern();
    }

    private void StartseiteAnzeigen()
    {
        // The earliest stream that is not yet over. This is null when nothing is planned.
        var naechster = _datenbank.Streams()
            .Where(t => !t.Vorbei(DateTime.Now))
            .OrderBy(t => t.Beginn)
            .FirstOrDefault();
        // This must run before the texts below. It can clear Erststart, and the texts and button
        // label both depend on that flag.
        ErststartNachziehen();
        // The text follows a fixed order of precedence: first-run, then a missing licence, then
        // missing settings, then the next appointment. So a planned stream is only shown once
        // setup is complete.
        StartNaechster.Text = Erststart
            ? "Zuerst die Ersteinrichtung: Sie liest, was OBS schon weiss, und fragt den Rest."
            : NochEinzurichten
                ? (!_lizenz.Gueltig
                    ? "Die Lizenz fehlt noch — ⚙ Einstellungen → Lizenz."
                    : "Es fehlen noch Angaben — ⚙ Einstellungen zeigt, welche.")
                : naechster is null
                    ? "Kein Termin geplant — in «02 Plan» einen anlegen."
                    : Sprache.T("Als Nächstes: {0} — {1} Uhr.", naechster.Titel,
                          Sprache.Zeit(naechster.Beginn, "dddd, d. MMMM, HH:mm", "dddd, MMMM d, h:mm tt"))
                      + (naechster.NurAufnahme ? " " + Sprache.T("Nur Aufnahme, kein Stream.") : string.Empty);
        StartWeiter.Content = NaechsterSinnvollerSchritt switch
        {
            0 => "Ersteinrichtung starten",
            5 => "Weiter zu 03 Senden",
            _ => "Weiter zu 02 Plan",
        };
        DesignpruefungNachUpdate();
        DashpruefungBeimStart();
        // Startup warnings run asynchronously at background priority, so the start page appears
        // before these checks finish.
        Dispatcher.InvokeAsync(async () => await StartwarnungenPruefenAsync(false), DispatcherPriority.Background);
    }

    private void StartWeiter_Click(object sender, RoutedEventArgs e)
    {
        // The target is read again at click time, because streams or the first-run state may have
        // changed since the label was set.
        int schritt = NaechsterSinnvollerSchritt;
        if (schritt == 0)
        {
            Assistent_Click(this, new RoutedEventArgs());
            return;
        }
        SchrittZeigen(schritt);
    }

    private void ErsteinrichtungAnbieten()
    {
        if (!Erststart)
        {
            return;
        }
        // No wizard is offered automatically when a separate data folder is set through this
        // environment variable.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SENDEZENTRALE_DATENORDNER")))
        {
            return;
        }
        // The flag is checked again at idle priority. Other startup work queued before this may
        // already have completed the first run.
        Dispatcher.InvokeAsync(() =>
        {
            if (Erststart)
            {
                Assistent_Click(this, new RoutedEventArgs());
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    private void StartZuPlan_Click(object sender, RoutedEventArgs e)
    {
        SchrittZeigen(4);
    }

    private void StartZuSenden_Click(object sender, RoutedEventArgs e)
    {
        SchrittZeigen(5);
    }

    private void StartZuEinstellungen_Click(object sender, RoutedEventArgs e)
    {
        SchrittZeigen(0);
    }

    /// <summary>
    /// Handler for the step radio buttons. The step number comes from the button's Tag. Buttons
    /// with a missing or non-numeric tag are ignored.
    /// </summary>
    private void Schritt_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton knopf || knopf.Tag is not string tag || !int.TryParse(tag, out int nummer))
        {
            return;
        }
        // Checked can fire while the XAML is still loading, before the named grids exist. Showing
        // a step at that point would hit null fields.
        if (Schritt01 is null)
        {
            return;
        }
        // Only the panel is switched here. The button is already checked, and setting IsChecked
        // again would retrigger this handler.
        SchrittZeigen(nummer, true);
    }

    /// <summary>
    /// Shows exactly one step panel and collapses all others. Unless only the panel is requested,
    /// the matching button is checked as well. Steps 1, 2, 6, 7, 8 and 9 refresh their content each
    /// time they are shown.
    /// </summary>
    private void SchrittZeigen(int nummer, bool nurFlaeche = false)
    {
        var schritte = new (int schritt, Grid flaeche, RadioButton knopf)[]
        {
            (0, SchrittEinstellungenFlaeche, SchrittEinstellungen),
            (1, Schritt01, Schrittknopf1),
            (2, Schritt02, Schrittknopf2),
            (3, Schritt03, Schrittknopf3),
            (4, Schritt04, Schrittknopf4),
            (5, Schritt05, Schrittknopf5),
            (6, Schritt06, Schrittknopf6),
            (7, SchrittStart, SchrittknopfStart),
            (8, Schritt08, Schrittknopf8),
            (9, Schritt09, Schrittknopf9),
        };
        // Leaving the settings page takes over any values still being edited, so switching steps
        // does not lose unsaved field input. Staying on step 0 skips this.
        if (nummer != 0 && SchrittEinstellungenFlaeche.Visibility == Visibility.Visible)
        {
            OffeneFelderUebernehmen();
        }
        // The current step is set before the refresh methods below run, so any of them that read
        // it see the new step.
        _aktuellerSchritt = nummer;
        foreach (var (schritt, flaeche, knopf) in schritte)
        {
            flaeche.Visibility = schritt == nummer ? Visibility.Visible : Visibility.Collapsed;
            if (!nurFlaeche && schritt == nummer && knopf.IsChecked != true)
            {
                knopf.IsChecked = true;
            }
        }
        if (nummer == 1)
        {
            PruefListeZeigen();
            StreamdeckStandZeigen();
        }
        if (nummer == 2)
        {
            StileZeigen(null);
        }
        if (nummer == 7)
        {
            StartseiteAnzeigen();
        }
        if (nummer == 8)
        {
            KdSeiteZeigen();
        }
        if (nummer == 9)
        {
            ErkennungSeiteZeigen();
        }
        if (nummer == 6)
        {
            DanachSeiteZeigen();
        }
    }

    private void PruefListe_Click(object sender, RoutedEventArgs e)
    {
        PruefListeZeigen();
        Melden("Prüfliste aktualisiert.");
    }
}
