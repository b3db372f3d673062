using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Highlights;
using Sendezentrale.Overlay;
using Sendezentrale.Planung;
using Sendezentrale.Regie;
using Sendezentrale.Settings;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

/// <summary>
/// Die Felder des Hauptfensters, nach Seiten geordnet.
/// </summary>
public partial class MainWindow
{
    // ---------------------------------------------------------- Fenster und Betrieb

    private Einstellungen _einstellungen;
    private bool _wirklichBeenden;
    private bool _raeumtAuf;
    private bool _updateLaeuft;
    private Neuerung? _neuerung;
    private Globaltasten? _globaltasten;
    private bool _portBelegt;
    private Overlayserver? _overlayServer;

    /// <summary>Zeigt ein Fenster an Stelle von <c>ShowDialog</c>, wenn gesetzt.</summary>
    internal static Func<Window, bool?>? FensterZeigen { get; set; }

    // ---------------------------------------------------------- ⚙ Einstellungen

    private Sachgebiet _gebiet = Sachgebiet.Obs;

    /// <summary>Steht in einem Kennwortfeld, solange das gespeicherte Kennwort gilt.</summary>
    private const string Belegt = "••••••••";

    /// <summary>Der Plugin-Ordner des Stream Decks.</summary>
    private const string Pluginordner = "example.hersteller.sendezentrale.sdPlugin";

    private const string Kaufadresse = Produkt.Kaufseite;

    /// <summary>Das OBS-Profil, an dem die Sendezentrale nichts schaltet.</summary>
    private const string FremdesProfil = "Fremd";

    // Webseite
    private bool _einbettFuellt;

    // Qualität
    private bool _qualitaetFuellt;
    private Obsqualitaetsstand? _qualitaetsstand;
    private Obsbericht? _qualitaetsbefund;
    private Qfeld? _qAufnahmeCqp;
    private Qfeld? _qAufnahmeBitrate;
    private CheckBox? _qSpuren;
    private TextBlock? _qStreamStand;
    private TextBlock? _qAufnahmeStand;

    // Kameras
    private IReadOnlyList<string>? _windowskameras;
    private bool _windowskamerasLesen;
    private bool _kamerageraeteGeladen;

    // Ton
    private bool _tonWirdGesetzt;
    private bool _tonSendet;
    private DispatcherTimer? _tonTakt;
    private Tonkopf? _tonKopf;
    private double? TonSammelnachVorgabe { get; set; }

    // Discord und Mikro-Anzeige
    private Discordstimme? _discord;
    private bool _discordStartet;
    private DateTime _discordNaechsterVersuch = DateTime.MinValue;
    private Mikroanzeigefenster? _mikroanzeige;
    private bool _mikroanzeigeVonSelbst;
    private ObsVerbindung? _pegelVon;
    private double _pegelRoh;
    private long _pegelTicks;
    private double _pegelAnzeige;
    private DateTime? _sprichtSeit;

    // Chatbox, Leitstand, Meldungen
    private Chatboxfenster? _chatbox;
    private bool _chatboxVonSelbst;
    private DispatcherTimer? _dashUhr;
    private Leitstandfenster? _leitstand;
    private bool _leitstandVonSelbst;
    private EventsubVerbindung? _eventsub;
    private Meldungsspieler? _meldungsspieler;
    private bool _twitchFragt;
    private bool _obsFragt;
    private bool _obsSendet;
    private TimeSpan? _obsDauer;
    private (long Bytes, DateTime Zeit)? _obsVorher;
    private double? _bitrate;
    private double? _verloren;
    private string? _ausgabe;
    private DateTimeOffset? _werbungLaeuftBis;
    private (int Stufe, int Hoechst)? _hype;
    private bool _werbungEingerichtet;

    // Einzähler
    private Einzaehlerfenster? _einzaehler;
    private Einzaehlerfenster? _einzaehlerPlatzierung;

    // ---------------------------------------------------------- Stile

    private System.Windows.Media.MediaPlayer? _musikProbe;
    private Button? _musikProbeKnopf;

    /// <summary>Der Pegel in dB, auf den die Musik ausgeblendet wird.</summary>
    private const double MusikAusblendZiel = -50;

    /// <summary>Der Stil des Betreibers: der erste der Stile.</summary>
    private Stil Betreiberstil => AlleStile[0];

    // ---------------------------------------------------------- «01 Design»

    /// <summary>Die Bühne misst 960 × 540 Punkte, Lagen stehen in Prozent: 1 % = 9,6 bzw. 5,4 Punkte.</summary>
    private const double BuehneX = 9.6;
    private const double BuehneY = 5.4;

    // Vorsilben der Kacheln auf der Bühne
    private const string WeiteresTag = "weiteres:";
    private const string VideoTag = "video:";
    private const string FremdTag = "fremd:";
    private const string FanglinieTag = "fanglinie";
    private const string VomTerminTag = "vomtermin";

    private const string Bildfilter = "Bilder (*.png;*.jpg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*";

    /// <summary>So hoch bleibt die Elementliste unter der Bühne mindestens.</summary>
    private const double ListeMindesthoehe = 200;

    /// <summary>Mit Strg beim Loslassen rastet die Kachel in eine Zone ein.</summary>
    private static bool EinrastenGewuenscht => (Keyboard.Modifiers & ModifierKeys.Control) != 0;

    // Wird gerade von Code gesetzt
    private bool _overlayWirdGesetzt;
    private bool _hintergrundWirdGesetzt;
    private bool _ebeneWirdGesetzt;
    private bool _elementWirdGesetzt;
    private bool _szeneWirdGesetzt;
    private bool _leisteWirdGesetzt;
    private bool _layoutsWerdenGesetzt;
    private bool _variantenWerdenGesetzt;
    private bool _platzWirdGesetzt;
    private bool _sozialWirdGesetzt;
    private bool _likeWirdGesetzt;
    private bool _optionenStumm;

    // Ziehen auf der Bühne
    private Border? _zieht;
    private Point _griff;
    private Point _zugStart;
    private bool _zugBewegt;
    private Border? _groesseKachel;
    private Point _groesseStart;
    private (double Breite, double Hoehe) _groesseVorher;
    private (Border Kachel, Point Start, Rechteck Vorher)? _freiGroesse;
    private (Layoutlinie Linie, Border Strich)? _linieZug;
    private Border? _hervorgehoben;
    private System.Windows.Shapes.Rectangle? _auswahlRahmen;

    // Offene Änderungen
    private (object Feld, Action Schreiben)? _feldOffen;
    private (Overlaydesign Design, Designelement Element)? _elementOffen;
    private DispatcherTimer? _elementTakt;
    private IReadOnlyList<string> _ebeneGeaendert = Array.Empty<string>();
    private string? _verlaufGruppe;
    private bool _verlaufLaedt;
    private bool _ohneSzeneZeigen;
    private string? _bildquelleOffen;
    private bool _kamerafeldNeu;
    private Bildformat? _spielgroesse;
    private Bildformat? _obsLeinwand;

    // Abgleich mit OBS und Prüfung
    private bool _designAbgleichLaeuft;
    private bool _kameraAbgleichLaeuft;
    private bool _sammlungBautGerade;
    private bool _sammlungFragt;
    private bool _sammlungsbauGemeldet;
    private IReadOnlySet<string>? _designquellen;
    private string? _designSicherung;
    private bool _designsVorDemStart;
    private bool _designpruefungLaeuft;
    private bool _designpruefungNachUpdate;

    // ---------------------------------------------------------- «02 Plan»

    private Planungsdaten? _planungsdaten;
    private bool _planTaktLaeuft;
    private bool _planZiehtNach;

    // ---------------------------------------------------------- «03 Senden»

    private ObsVerbindung? _obs;
    private bool _verbindetGerade;
    private bool _obsNichtBereit;
    private bool _obsWarVerbunden;
    private bool _obsWirdBeendet;
    private bool _obsBeendenNachAufnahme;
    private bool _obsFolgtLaeuft;
    private bool _standUnterwegs;
    private bool _vorschauUnterwegs;
    private bool _nachladenSzenen;
    private bool _nachladenQuellen;
    private bool _verbindungsfehlerGemeldet;
    private DateTime _letzterVerbindungsfehlerZeit = DateTime.MinValue;
    private bool _zweitausgangWirdGesetzt;
    private bool _fensterwacheLaeuft;
    private string? _startbild;

    // Die Sendung
    private Streamtermin? _sendung;
    private Streamstil? _sendungStil;
    private Streamtermin? _letzteSendung;
    private bool _streamAktiv;
    private bool _streamAbgebrochen;
    private bool _streamVerbindetNeu;
    private bool _aufnahmeSendung;
    private Streamtermin? _aufnahmeFuer;
    private bool _aufnahmeVonHandGestoppt;
    private bool _aufnahmeNachstartGemeldet;
    private (DateTime Zeit, long Bytes, long ZweitBytes) _zielMessung;
    private string? _hakenTermin;

    // Start, Ende, Wiederaufnahme
    private bool _vorbereitungLaeuft;
    private bool _ablaufLaeuft;
    private Streamtermin? _ablaufTermin;
    private CancellationTokenSource? _ablaufAbbruch;
    private bool _sendungGestartet;
    private bool _ausgangImAblauf;
    private bool _endeLaeuft;
    private bool _abschlussLaeuft;
    private bool _wiederaufnahmeLaeuft;

    // YouTube als zweiter Ausgang
    private bool _youtubeGewollt;
    private bool _youtubeSendungLive;
    private bool _youtubeLiefMit;
    private bool _youtubeUnvollstaendig;
    private bool _youtubeWarAktiv;
    private DateTime? _youtubeWegSeit;
    private int _youtubeVersuche;
    private DateTime _youtubeNaechsterVersuch = DateTime.MinValue;
    private CancellationTokenSource? _youtubeWache;
    private YouTubechat? _youtubechat;

    // Chat, Partner, Overlay-Daten
    private Twitchchat? _twitchchat;
    private Twitchchat? _teamChat;
    private bool _gemeinsamBeschaeftigt;
    private string? _gemeinsamTermin;
    private bool _eingeladen;
    private bool _raidGestartet;
    private bool? _partnerbildVonHand;
    private int _likeAboZaehler;
    private string? _liveGangTermin;
    private DateTime? _liveGangSeit;

    // Einblendungen
    private Einblendplan? _einblendplan;
    private double _liveSekunden;
    private DateTime _einblendZuletzt;
    private bool _einblendSchaltet;
    private (Designszene Szene, string Zurueck, DateTime? Bis)? _einblendungLaeuft;
    private DispatcherTimer? _freiZurueck;

    // Mehrere Spiele
    private int _mehrspielNr;
    private List<Overlaydesign>? _mehrspielKopien;
    private Overlaydesign? _mehrspielDesign;
    private bool _mehrspielWechselLaeuft;
    private bool _mehrspielWartet;

    // KI
    private bool _openAiBeschaeftigt;

    // ---------------------------------------------------------- «04 Danach»

    private const string AnsichtNebeneinander = "nebeneinander";
    private const string AnsichtUebereinander = "uebereinander";
    private bool _aufnahmeFuellt;
    private bool _danachGestellt;
    private bool _uploadLaeuft;
    private Uploadauftrag? _uploadAktuell;
    private CancellationTokenSource? _uploadAbbruch;

    // ---------------------------------------------------------- «05 Analyse» (K/D)

    private Zeitstrahleditor? _kdEditor;
    private bool _kdGestellt;
    private bool _kdLaeuft;
    private CancellationTokenSource? _kdAbbruch;
    private double _kdFortschrittAnteil;
    private Filmabtastung.Feedzone? _rangZoneOhneSpiel;

    // ---------------------------------------------------------- «06 Erkennung»

    private Beispielsammlung? _erkSammlung;
    private Spielwissen? _erkWissen;
    private bool _erkGestellt;
    private bool _erkStumm;
    private bool _erkBeschaeftigt;
    private Filmspieler? _erkSpieler;
    private DispatcherTimer? _erkUhr;
    private double _erkDauer;
    private Filmabtastung.Feedzone? _erkBereich;
    private Point? _erkZiehStart;
    private CancellationTokenSource? _erkAbbruch;

    /// <summary>Der Kopf einer Tongruppe: verschiebt alle Pegel darunter um denselben Schritt.</summary>
    private sealed class Tonkopf(string bezeichnung, List<Tonpegel> zeilen)
    {
        public string Bezeichnung { get; } = bezeichnung;

        /// <summary>Ob unter dem Kopf Quellen stehen.</summary>
        public bool Aktiv => zeilen.Count > 0;

        /// <summary>Alle Pegel um <paramref name="schritt"/> dB verschieben (in −60 … 0 dB); zurück kommen die geänderten.</summary>
        public List<Tonpegel> Verschieben(double schritt)
        {
            var geaendert = new List<Tonpegel>();
            foreach (var p in zeilen)
            {
                var neu = Math.Clamp(Math.Round(p.Dezibel + schritt, 1), -60, 0);
                if (neu == p.Dezibel) continue;
                p.Dezibel = neu;
                geaendert.Add(p);
            }
            return geaendert;
        }

        /// <summary>Der Stand aller Pegel unter dem Kopf.</summary>
        public List<Tonpegel> Ziel() => zeilen.ToList();
    }
}
