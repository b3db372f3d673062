/*
 * Nested helper types for the main window: row objects that turn planning, recording, clip, scene,
 * source and audio data into display strings for lists, small records for choices and templates,
 * and a descriptor that ties a quality combo box to read and write delegates. The row classes
 * compute their text on each property read from the wrapped object, localized through Sprache.
 * SerienYouTubeziel wraps a YouTubedienst as a schedule target and forwards most calls to it
 * unchanged. For creating and updating it first checks whether the appointment belongs to a series
 * run and, if so, sends a copy carrying the series description; after creation it also adds the
 * video to the series playlist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sendezentrale.Einrichtung;
using Sendezentrale.Erkennung;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using Sendezentrale.Planung;
using Sendezentrale.Regie;
using Sendezentrale.Highlights;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    /// <summary>Ein Bildschirm zur Wahl: seine Kennung und der Text in der Liste.</summary>
    private sealed record Bildschirmwahl(string Kennung, string Text);

    /// <summary>Eine Pfad-Zeile der Einrichtung: ob ein Ordner gebraucht wird, Filter, Bezeichnung.</summary>
    private sealed record Pfadfeld(bool Ordner, string Filter, string Titel, bool RelativZumStreamingordner = false, bool Musik = false);

    /// <summary>Eine Qualitätsstellung an der Aufnahme-Karte: was sie ablesen und was sie tun, wenn man wählt.</summary>
    private sealed class Qfeld
    {
        public required ComboBox Feld { get; init; }
        public required TextBlock Marke { get; init; }
        /// <summary>Die Zeile, in der sie steht.</summary>
        public required FrameworkElement Zeile { get; init; }
        /// <summary>
        /// Lesen and Schreiben form a pair that gets and sets this field's value on a
        /// Qualitaetswahl, Werte supplies the choices for the combo box and Anzeige maps a stored
        /// value to its shown text.
        /// </summary>
        public required Func<Qualitaetswahl, string> Lesen { get; init; }
        public required Action<Qualitaetswahl, string> Schreiben { get; init; }
        public required Func<IEnumerable<string>> Werte { get; init; }
        public required Func<string, string> Anzeige { get; init; }
        /// <summary>
        /// Optional and null by default, so callers must check before calling it.
        /// </summary>
        public Func<Qualitaetswahl, string>? Vorschlag { get; init; }
        public bool Zahl { get; init; }
    }

    /// <summary>Ein YouTube-Ziel, das Sendungen einer Serie die Serienbeschreibung gibt und sie in die Playlist der Serie legt.</summary>
    private sealed class SerienYouTubeziel : IZeitplanziel
    {
        /// <summary>
        /// The wrapped service; every member that isn't reworked below simply delegates to it.
        /// </summary>
        private readonly YouTubedienst innen;
        /// <summary>
        /// Held as a delegate and called at each use, so the series lookup always reads the
        /// planning data as it is at that moment.
        /// </summary>
        private readonly Func<Planungsdaten> planung;
        private readonly string webAdresse;

        public SerienYouTubeziel(YouTubedienst innen, Func<Planungsdaten> planung, string webAdresse)
        {
            this.innen = innen;
            this.planung = planung;
            this.webAdresse = webAdresse;
        }

        public string Name => innen.Name;
        public bool Angemeldet => innen.Angemeldet;
        public bool KannAbsagen => innen.KannAbsagen;
        public string? Kennung(Streamtermin t) => innen.Kennung(t);
        public void Kennung(Streamtermin t, string? wert) => innen.Kennung(t, wert);
        public Task<bool> LoeschenAsync(string? kennung, CancellationToken abbruch)
            => innen.LoeschenAsync(kennung, abbruch);

        /// <summary>
        /// Returns t itself when LaufZuTermin finds no series run. Otherwise only the result of
        /// t.Kopie() gets the series description, so the caller's appointment keeps its own
        /// description.
        /// </summary>
        private Streamtermin Fuer(Streamtermin t)
        {
            var lauf = Youtubeplan.LaufZuTermin(t, planung());
            if (lauf is null) return t;
            var (serie, punkt) = lauf.Value;
            var kopie = t.Kopie();
            kopie.Beschreibung = Youtubeplan.SerienBeschreibung(serie, punkt, webAdresse);
            return kopie;
        }

        public async Task<string?> AnlegenAsync(Streamtermin t, CancellationToken abbruch)
        {
            var kennung = await innen.AnlegenAsync(Fuer(t), abbruch);
            // The playlist step runs only for a non-empty returned id and a series run found in a
            // fresh call to planung(). The list name is the trimmed Playlist, or the trimmed
            // series name when Playlist is blank. Example: Playlist "  " and Name " Ranked " gives
            // "Ranked".
            if (kennung is { Length: > 0 } && Youtubeplan.LaufZuTermin(t, planung()) is var (serie, _))
            {
                try { await innen.InPlaylistAsync(kennung, serie.Playlist.Trim() is { Length: > 0 } liste ? liste : serie.Name.Trim(), abbruch); }
                catch (Exception) { /* Eine Sendung, die auf YouTube steht, geht nicht daran verloren, dass sie nicht gelistet ist. */ }
            }
            // The id is returned even if the playlist call threw, because the exception is caught
            // above.
            return kennung;
        }

        /// <summary>
        /// Updates get the series description too, but no playlist step.
        /// </summary>
        public Task<bool> AendernAsync(string? kennung, Streamtermin t, CancellationToken abbruch)
            => innen.AendernAsync(kennung, Fuer(t), abbruch);
    }

    public sealed class AufnahmeZeile
    {
        public AufnahmeZeile(Aufnahme aufnahme, string spiel) => (Aufnahme, Spiel) = (aufnahme, spiel);
        public Aufnahme Aufnahme { get; }
        /// <summary>
        /// Day and month with no year, for example "05.03. 14:30".
        /// </summary>
        public string Zeit => Aufnahme.Zeit.ToString("dd.MM. HH:mm");
        public string Spiel { get; }
        public string Gigabyte => Aufnahme.Gigabyte;
        public string Datei => Aufnahme.Dateiname;
    }

    public sealed class KdClipZeile
    {
        public KdClipZeile(Clip clip) => Clip = clip;
        public Clip Clip { get; }
        public string Zeit => Clip.Gesichert.ToString("dd.MM. HH:mm");
        /// <summary>
        /// Falls back to the file name when the clip has an empty title.
        /// </summary>
        public string Titel => Clip.Titel.Length > 0 ? Clip.Titel : Clip.Dateiname;
        public string Aufnahme => Clip.AufnahmeKurz;
        public string Format => Clip.Format;
        public string Stand => Clip.Stand;
        public string Datei => Clip.Dateiname;
    }

    public sealed partial class ErkEreignisZeile
    {
        /// <summary>
        /// Built in up to three parts. The first line is the legend of the readiness levels. Next
        /// comes how the event is searched: Feed events name the side of the player's name and any
        /// search words, searchable events list their words, and everything else gets the reason it
        /// isn't searched yet. Last, if there are word regions, each one is shown as X/Y
        /// width×height with two decimals, for example "0.10/0.25 0.50×0.10".
        /// </summary>
        public string StandTip => Sprache.T("zu wenig: weniger als 3 Beispiele oder unter 80 % Treffer · nutzbar: mindestens 3 und 80 % · ✓ bereit: Ziel erreicht und 80 % · Werkmuster: mitgeliefert") + "\n"
            + (Stand.Ereignis.Feed ? (Stand.Ereignis.Namensseite == Namensseite.Links
                ? Sprache.T("«Feed lesen» sucht es immer — an deinem Namen links neben einem anderen")
                : Sprache.T("«Feed lesen» sucht es immer — an deinem Namen rechts neben einem anderen"))
                + (Stand.Suchwoerter.Count > 0 ? Sprache.T(" oder an: {0}", string.Join(", ", Stand.Suchwoerter)) : string.Empty) + "."
            : Stand.Suchbar ? Sprache.T("Wird bei «Feed lesen» bzw. «Runden suchen» gesucht: {0}", string.Join(", ", Stand.Suchwoerter))
            : Sprache.T("Wird noch nicht gesucht — es fehlen Wörter von Hand, genug Beispiele oder die Stellung deines Namens."))
            + (Stand.Wortbereiche.Count > 0
                ? "\n" + Sprache.T(Stand.Wortbereiche.Count == 1 ? "Gesucht in {0} Bereich aus den Beispielen: " : "Gesucht in {0} Bereichen aus den Beispielen: ", Stand.Wortbereiche.Count) + string.Join(" · ", Stand.Wortbereiche.Select(b => $"{b.X:0.00}/{b.Y:0.00} {b.Breite:0.00}×{b.Hoehe:0.00}"))
                : string.Empty);
    }

    public sealed class QuelleZeile
    {
        public QuelleZeile(Quelle quelle)
        {
            Quelle = quelle;
            // Visibility is copied once. The setter changes only this row's value, and
            // Quelle.Sichtbar isn't touched here.
            Sichtbar = quelle.Sichtbar;
        }

        public Quelle Quelle { get; }
        public string Name => Quelle.Name;
        public string Art => Quelle.Art;
        public bool Sichtbar { get; set; }
    }

    public sealed class TonZeile
    {
        public TonZeile(Tonquelle ton) => Ton = ton;
        public Tonquelle Ton { get; }
        public string Name => Ton.Name;
        /// <summary>
        /// Any level at or below -100 dB is shown as "-∞ dB". Other values get one decimal, for
        /// example -12.34 becomes "-12.3 dB".
        /// </summary>
        public string Pegel => Ton.Dezibel <= -100.0 ? "-∞ dB" : $"{Ton.Dezibel:0.0} dB";
        public string Stumm => Ton.Stumm ? Sprache.T("stumm") : Sprache.T("an");
    }

    public sealed class SzeneZeile
    {
        private readonly bool aktiv;
        /// <summary>
        /// The active flag is fixed at creation, so the ▶ marker moves only when the rows are built
        /// again.
        /// </summary>
        public SzeneZeile(Szene szene, bool aktiv) => (Szene, this.aktiv) = (szene, aktiv);
        public Szene Szene { get; }
        public string Name => Szene.Name;
        public string Merker => aktiv ? "▶" : string.Empty;
    }

    public sealed class TerminWahl
    {
        public TerminWahl(Streamtermin termin) => Termin = termin;
        public Streamtermin Termin { get; }
        /// <summary>
        /// ToString serves as the list text: the start time formatted by Sprache.Zeit from the
        /// German or English pattern, then the title and the style.
        /// </summary>
        public override string ToString() => $"{Sprache.Zeit(Termin.Beginn, "ddd dd.MM. HH:mm", "ddd MM/dd h:mm tt")} — {Termin.Titel}  [{Termin.Stil}]";
    }

    /// <summary>Die Toneinstellungen einer Quelle als Vorlage.</summary>
    private sealed record Tonvorlage(long? VersatzMs, string? Mithoeren, double? Balance, double? LautstaerkeDb, bool? Stumm);

    /// <summary>Ein Standbild: das geöffnete Bild und wie lange es stehen bleibt.</summary>
    private sealed record Standbild(BitmapImage Bild, TimeSpan? Dauer);

    public sealed class StreamZeile
    {
        /// <summary>
        /// A single reference time taken at construction, so Stand and Veroeffentlicht judge the
        /// appointment against the same moment.
        /// </summary>
        private readonly DateTime jetzt;
        private readonly DateTime? veroeffentlicht;

        public StreamZeile(Streamtermin termin, DateTime jetzt, DateTime? veroeffentlicht)
        {
            this.jetzt = jetzt;
            this.veroeffentlicht = veroeffentlicht;
            Termin = termin;
        }

        public Streamtermin Termin { get; }

        public string Wann => Sprache.IstEnglisch
            ? Termin.Beginn.ToString("ddd, MMM d, yyyy h:mm tt", CultureInfo.GetCultureInfo("en-US"))
            : Termin.Beginn.ToString("ddd, dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-CH"));

        /// <summary>
        /// Hours are used only from 60 minutes on and in steps of 30. For example, 90 gives "1.5
        /// h", 120 gives "2 h", and 45 or 100 stay in minutes.
        /// </summary>
        public string Dauer => Termin.DauerMinuten >= 60 && Termin.DauerMinuten % 30 == 0
            ? $"{Termin.DauerMinuten / 60.0:0.#} h"
            : $"{Termin.DauerMinuten} min";

        public string Stand => Termin.Status(jetzt);

        /// <summary>
        /// Order matters. Recording-only appointments show "—" first, then a missing publish time
        /// gives "no", then a past appointment gives "—", and only otherwise "yes".
        /// </summary>
        public string Veroeffentlicht => Termin.NurAufnahme ? "—"
            : veroeffentlicht is null ? Sprache.T("nein")
            : Termin.Vorbei(jetzt) ? "—"
            : Sprache.T("ja");

        public string Twitch => Termin.TwitchKennung.Length > 0 ? Sprache.T("ja") : "—";
        public string YouTube => Termin.YouTubeKennung.Length > 0 ? Sprache.T("ja") : "—";
        public string Bild => Termin.HatBild ? "✓" : "—";
        public string Strecke => Termin.HatStrecke ? Termin.Strecke.Trim() : "—";

        /// <summary>
        /// The ✎ mark is added only when the appointment is both Geplant and VonHand.
        /// </summary>
        public string Herkunft => Sprache.T(Herkuenfte.Anzeige(Termin.Herkunft)) + (Termin.Geplant && Termin.VonHand ? " ✎" : string.Empty);
    }
}
