using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Einrichtung;
using Sendezentrale.YouTube;
using Sendezentrale.Regie;
using Sendezentrale.Streams;
using Sendezentrale.Sprachen;
using WinMedia = System.Windows.Media;

namespace Sendezentrale.App;

/// <summary>
/// Hauptfenster: Landingpage mit Sachgebieten.
/// </summary>
public partial class MainWindow : Window
{
    StackPanel Kontoname(string name, string? zusatz, string? tooltip = null)
    {
        var zeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tooltip
        };
        // The name gets less room when the default marker follows, so both fit in the row.
        zeile.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeights.SemiBold,
            Foreground = (WinMedia.Brush)FindResource("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = zusatz == null ? 220 : 150,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (zusatz != null)
        {
            zeile.Children.Add(new TextBlock
            {
                Text = zusatz,
                Foreground = (WinMedia.Brush)FindResource("AccentBrush"),
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Gilt für Termine, Uploads und Shorts ohne eigene Kanalwahl"
            });
        }
        return zeile;
    }

    TextBlock Stand(string text, bool warnung) => new TextBlock
    {
        Text = text,
        Foreground = (WinMedia.Brush)FindResource(warnung ? "WarnBrush" : "MutedBrush"),
        VerticalAlignment = VerticalAlignment.Center
    };

    static StackPanel Knoepfe() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center
    };

    StackPanel Profilwahl(YouTubekonto konto, IReadOnlyList<string> profile)
    {
        // "—" always comes first and stands for "keep OBS on the current profile"; it is stored as
        // an empty string.
        var liste = new List<string> { "—" };
        liste.AddRange(profile);
        // Keeps a saved profile that OBS no longer lists, so the selection still shows it instead
        // of silently falling back to "—".
        if (konto.ObsProfil.Length > 0 && !liste.Contains(konto.ObsProfil, StringComparer.OrdinalIgnoreCase))
            liste.Add(konto.ObsProfil);

        var profil = new ComboBox
        {
            ItemsSource = liste,
            Width = 180,
            VerticalAlignment = VerticalAlignment.Center,
            SelectedItem = konto.ObsProfil.Length > 0
                ? liste.First(o => string.Equals(o, konto.ObsProfil, StringComparison.OrdinalIgnoreCase))
                : "—",
            ToolTip = "OBS-Profil beim START: Läuft ein Termin auf diesem Kanal, stellt die Sendezentrale OBS vor dem Stream auf dieses Profil um — dort steht der Stream-Schlüssel des Kanals. «—» = OBS bleibt beim Profil, das gerade gilt."
        };
        profil.SelectionChanged += (_, _) =>
        {
            string auswahl = profil.SelectedItem as string ?? "—";
            string neu = auswahl == "—" ? string.Empty : auswahl;
            // Skips saving and messaging when the choice is unchanged, also when the list is first
            // bound.
            if (neu == konto.ObsProfil)
                return;
            konto.ObsProfil = neu;
            EinstellungenSichern();
            Melden(neu.Length == 0
                ? Sprache.T("«{0}»: OBS bleibt beim START beim aktiven Profil.", konto.Anzeige)
                : Sprache.T("«{0}»: beim START OBS-Profil «{1}».", konto.Anzeige, neu));
        };

        var huelle = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        huelle.Children.Add(profil);
        return huelle;
    }

    TextBlock Kopf(string text) => new TextBlock
    {
        Text = text,
        Style = (Style)FindResource("TileLabel"),
        FontSize = 10,
        VerticalAlignment = VerticalAlignment.Bottom
    };

    /// <summary>
    /// Disconnects one YouTube channel. Only asks first when upcoming streams or open uploads
    /// depend on it; without dependents it disconnects straight away.
    /// </summary>
    void YouTubeKontoTrennen(YouTubekonto konto)
    {
        // Assignments are fixed first so the counts below see which items really belong to this
        // channel.
        YouTubeZuordnungFestschreiben();
        DateTime jetzt = DateTime.Now;
        int termine = _datenbank.Streams().Count(t => !t.Vorbei(jetzt) && YouTubekonten.GehoertZu(_einstellungen, t, konto));
        int uploads = _uploads.Offen.Count(a => YouTubekonten.Finden(_einstellungen, a.Konto) == konto);

        if (termine + uploads > 0)
        {
            // Any channel other than this one; when the disconnected channel is the default, this
            // one is named as the likely new default.
            YouTubekonto? anderer = _einstellungen.YouTubeKonten.FirstOrDefault(k => k != konto);
            string danach = anderer != null
                ? YouTubekonten.Vorgabe(_einstellungen) == konto
                    ? Sprache.T("Sie gehen danach auf den Vorgabe-Kanal (dann «{0}»).", anderer.Anzeige)
                    : Sprache.T("Sie gehen danach auf den Vorgabe-Kanal «{0}».", YouTubekonten.Vorgabe(_einstellungen)?.Anzeige)
                : Sprache.T("Danach ist kein YouTube-Kanal mehr verbunden — sie warten, bis wieder einer angemeldet ist.");
            string termintext = Sprache.T(termine == 1 ? "{0} kommender Termin" : "{0} kommende Termine", termine);
            string uploadtext = Sprache.T(uploads == 1 ? "{0} wartender Upload" : "{0} wartende Uploads", uploads);
            string betroffen = termine > 0 && uploads > 0
                ? Sprache.T("{0} und {1}", termintext, uploadtext)
                : termine > 0 ? termintext : uploadtext;
            string frage = Sprache.T("«{0}» trennen?\n\n{1} hängen an diesem Kanal. {2}\n\nAuf YouTube bleibt alles stehen — nur die Anmeldung in der Sendezentrale wird gelöscht.",
                konto.Anzeige, betroffen, danach);
            if (MessageBox.Show(this, frage, Sprache.T("YouTube-Kanal trennen"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }

        YouTubeDienst(konto).Abmelden();
        _youtubePlaylists.Remove(konto.Kennung);
        TwitchKontoZeigen();
        if (_gebiet == Sachgebiet.Kanaele)
            StandNachziehen();
        Melden(Sprache.T("«{0}» getrennt. Geplante Sendungen und Videos bleiben auf YouTube stehen, nur ändern lassen sie sich von hier aus nicht mehr.", konto.Anzeige));
    }

    /// <summary>
    /// Removes all channels of a platform and returns the message shown. Nothing is deleted while
    /// settings are locked, since saving would overwrite a file that could not be read at startup.
    /// </summary>
    string KanalVonVorne(string plattform)
    {
        if (!_stand.DarfSpeichern)
            return Sprache.T("Die Einstellungen sind gesperrt (beim Start nicht lesbar) — es wurde nichts gelöscht.");

        string meldung;
        if (plattform == "youtube")
        {
            int anzahl = Kanaltrennung.YouTube(_einstellungen);
            _youtubePlaylists.Clear();
            meldung = Sprache.T(anzahl == 1
                ? "YouTube getrennt: {0} Kanal, Client-ID und Clientschlüssel gelöscht."
                : "YouTube getrennt: {0} Kanäle, Client-ID und Clientschlüssel gelöscht.", anzahl);
        }
        else
        {
            Kanaltrennung.Twitch(_einstellungen);
            meldung = Sprache.T("Twitch getrennt: Anmeldung und Client-ID gelöscht.");
        }
        EinstellungenSichern();
        TwitchKontoZeigen();
        KanalfelderNachziehen();
        Melden(meldung);
        return meldung;
    }

    void KanalfelderNachziehen()
    {
        if (_gebiet != Sachgebiet.Kanaele)
            return;
        FelderZeigen();
        StandNachziehen();
    }

    /// <summary>
    /// Before a stream for t starts, switches OBS to the profile set on t's channel, because the
    /// stream key lives in that profile. Does nothing without a channel profile or an OBS
    /// connection; throws to abort START when the profile is missing, OBS is already streaming or
    /// recording, or the switch does not take effect.
    /// </summary>
    async Task ObsProfilFuerTerminAsync(Streamtermin t, CancellationToken ct)
    {
        YouTubekonto? konto = YouTubekonten.Fuer(_einstellungen, t);
        if (konto == null || konto.ObsProfil.Trim().Length == 0)
            return;
        ObsVerbindung? obs = _obs;
        if (obs == null || !obs.Verbunden)
            return;

        string ziel = konto.ObsProfil.Trim();
        var (aktiv, profile) = await obs.ProfileAsync(ct);
        bool stream = (await obs.StreamStandAsync(ct)).Aktiv;
        bool aufnahme = (await obs.AufnahmeStandAsync(ct)).Aktiv;
        var (entscheid, name) = Profilwechsel.Entscheiden(ziel, aktiv, profile, stream, aufnahme);

        switch (entscheid)
        {
            case Profilentscheid.Nichts:
                RegieMelden(Sprache.T("OBS-Profil «{0}» für «{1}» ist schon aktiv.", aktiv, konto.Anzeige));
                QualitaetImProfilPruefen(aktiv);
                return;
            case Profilentscheid.FehltInObs:
                throw new InvalidOperationException(Sprache.T("Das OBS-Profil «{0}» des Kanals «{1}» gibt es in OBS nicht (aktiv: «{2}»). Ohne es ginge der Stream mit dem falschen Schlüssel raus — ⚙ Kanäle → «OBS-Profil beim START» prüfen.",
                    ziel, konto.Anzeige, aktiv));
            case Profilentscheid.SendetSchon:
            case Profilentscheid.NimmtAuf:
                throw new InvalidOperationException(Sprache.T(entscheid == Profilentscheid.SendetSchon
                    ? "OBS sendet schon — das Profil lässt sich so nicht auf «{0}» (Kanal «{1}») umstellen. Erst in OBS stoppen, dann START."
                    : "OBS nimmt schon auf — das Profil lässt sich so nicht auf «{0}» (Kanal «{1}») umstellen. Erst in OBS stoppen, dann START.",
                    name, konto.Anzeige));
        }

        bool puffer = await obs.WiederholungspufferAktivAsync(ct);
        if (puffer)
        {
            await obs.WiederholungspufferStoppenAsync(ct);
            // Waits at most 20 × 250 ms = 5 s for the replay buffer to report stopped; after that
            // the switch is tried anyway.
            for (int i = 0; i < 20 && await obs.WiederholungspufferAktivAsync(ct); i++)
                await Task.Delay(250, ct);
            RegieMelden(Sprache.T("Wiederholungspuffer für den Profilwechsel angehalten."));
        }

        try
        {
            await obs.ProfilWechselnAsync(name, ct);
            // Gives OBS a short pause before the active profile is read back, so the check below
            // sees the result of the switch.
            await Task.Delay(300, ct);
            string jetzt = (await obs.ProfileAsync(ct)).Item1;
            // The switch is confirmed by reading the active profile again rather than trusting the
            // call; a mismatch aborts START so nothing goes out on another channel's key.
            if (!Profilwechsel.Greift(name, jetzt))
                throw new InvalidOperationException(Sprache.T("OBS hat das Profil nicht gewechselt: gewünscht «{0}» (Kanal «{1}»), aktiv «{2}». START abgebrochen, damit nicht mit dem falschen Stream-Schlüssel gesendet wird.",
                    name, konto.Anzeige, jetzt));
            RegieMelden(Sprache.T("OBS-Profil gewechselt: «{0}» → «{1}» (Kanal «{2}»).", aktiv, name, konto.Anzeige));
            QualitaetImProfilPruefen(name);
        }
        finally
        {
            // The replay buffer is restarted whether or not the switch succeeded, so a failed
            // START does not leave it stopped.
            if (puffer)
            {
                try
                {
                    // Uses CancellationToken.None so a cancelled START still restarts the buffer.
                    await obs.WiederholungspufferStartenAsync(CancellationToken.None);
                    RegieMelden(Sprache.T("Wiederholungspuffer läuft wieder."));
                }
                catch (Exception ex)
                {
                    // A failed restart is only reported, so it cannot hide the exception that
                    // aborted the switch.
                    RegieMelden(Sprache.T("⚠ Wiederholungspuffer liess sich nicht wieder starten: {0}", ex.Message));
                }
            }
        }

        // Clearing both remembered folders forces the recording folder to be applied again under
        // the new profile.
        _obsOrdnerGesetzt = string.Empty;
        _kdObsOrdner = string.Empty;
        await ObsAufnahmeordnerAnwendenAsync();
    }

    /// <summary>
    /// Reports when the named profile's settings differ from the configured quality. Only runs once
    /// quality has been taken over; a missing profile file or unreadable settings give no message,
    /// and file access errors are swallowed so START is not blocked by this check.
    /// </summary>
    void QualitaetImProfilPruefen(string profilname)
    {
        if (!_einstellungen.QualitaetUebernommen)
            return;
        try
        {
            IReadOnlyList<string> pfade = Obsprofil.Benutzte(null, new[] { profilname }, null).Item1;
            if (pfade.Count == 0)
                return;
            Obsqualitaetsstand? stand = Obsprofil.Lesen(pfade[0]);
            if (stand == null)
                return;
            IReadOnlyList<string> abweichungen = Qualitaetsplan.Abweichungen(_einstellungen.Qualitaet, stand);
            if (abweichungen.Count > 0)
                RegieMelden(Sprache.T("⚠ OBS-Profil «{0}» weicht von der Qualität ab: {1} — bei beendetem OBS unter ⚙ Bild und Ton → Qualität «In OBS übernehmen».",
                    profilname, string.Join(", ", abweichungen)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Refills the channel choice for recordings while keeping the current selection; with no
    /// selection it falls back to the default channel. Only shown when more than one channel
    /// exists.
    /// </summary>
    void AufnahmeKanaeleFuellen()
    {
        if (AufnahmeKanal == null)
            return;
        bool mehrere = YouTubekonten.Mehrere(_einstellungen);
        AufnahmeKanal.Visibility = AufnahmeKanalName.Visibility = mehrere ? Visibility.Visible : Visibility.Collapsed;
        string? gewaehlt = AufnahmeKanal.SelectedValue as string;
        // Reading the selection before replacing ItemsSource is needed, because the new source
        // resets it.
        AufnahmeKanal.ItemsSource = Kanalwahl.Liste(_einstellungen, false);
        AufnahmeKanal.SelectedValue = gewaehlt ?? YouTubekonten.Vorgabe(_einstellungen)?.Kennung;
    }
}
