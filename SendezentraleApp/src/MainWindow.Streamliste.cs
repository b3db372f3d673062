using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Betrieb;
using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.Twitch;
using Sendezentrale.YouTube;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
    private async Task ZeitplaeneAbgleichenAsync()
    {
        // Each target comes paired with a filter that picks the entries it owns. An empty list
        // means no account is signed in anywhere.
        var ziele = Zeitplanziele();
        if (ziele.Count == 0)
        {
            Melden(Twitch.Angemeldet
                ? Twitchzeitplan.Warum(_einstellungen) + " " + "Bei YouTube ist niemand angemeldet.".T()
                : "Weder bei Twitch noch bei YouTube ist jemand angemeldet — Einstellungen → Twitch / YouTube.");
            return;
        }
        var termine = _datenbank.Streams();
        var jetzt = DateTime.Now;
        int kommende = termine.Count(t => !t.Vorbei(jetzt));
        // Past entries that still carry a Twitch or YouTube ID keep the sync going even with zero
        // upcoming streams. The early exit applies only when nothing is upcoming and nothing is
        // linked.
        if (kommende == 0 && termine.All(t => t.TwitchKennung.Length == 0 && t.YouTubeKennung.Length == 0))
        {
            Melden("Kein kommender Termin — für die Zeitpläne gibt es nichts zu tun.");
            return;
        }
        Melden("Gleiche {0} Termine mit {1} ab …".T(kommende, string.Join(" und ".T(), ziele.Select(z => z.Item1.Name))));
        var fortschritt = new Progress<string>(Melden);
        var meldungen = new List<string>();
        int fehler = 0;

        try
        {
            foreach (var (ziel, passt) in ziele)
            {
                // The filter runs against the snapshot taken before the loop, so every target sees
                // the same entries.
                var eigene = termine.Where(passt).ToList();
                var ergebnis = await Task.Run(() => Zeitplanabgleich.AusfuehrenAsync(eigene, jetzt, ziel, t => { _datenbank.StreamSpeichern(t); return Task.CompletedTask; }, fortschritt));
                meldungen.Add(ergebnis.Text);
                fehler += ergebnis.Fehler.Count;

                // Twitch stellt Termine nur Affiliates und Partnern bereit — der Kanal ist gar keiner.
                if (ziel is Twitchdienst &&
                    ergebnis.Fehler.Contains("Twitch lässt diesen Kanal keine einzelnen Termine in den Zeitplan eintragen — das dürfen nur Affiliates und Partner. Die Termine stehen weiter auf YouTube und auf der Webseite; ist der Kanal Affiliate, trägt «Twitch + YouTube abgleichen» sie nach."))
                {
                    // An empty channel type is written and saved right away, so the setting still
                    // holds if a later target in the loop throws.
                    _einstellungen.TwitchKanalart = "";
                    EinstellungenSichern();
                }
            }
            if (ziele.Any(z => z.Item1 is Clandiscordziel))
            {
                EinstellungenSichern();
            }

            if (Twitch.Angemeldet)
            {
                var warum = Twitchzeitplan.Warum(_einstellungen);
                // The Twitch explanation is put first only when Twitch was not itself a target.
                // Otherwise the Twitch result already says it, and it would appear twice.
                if (!string.IsNullOrEmpty(warum) && !ziele.Any(z => z.Item1 is Twitchdienst))
                {
                    meldungen.Insert(0, warum);
                }
            }

            StreamsLaden();
            RegieTermineLaden();
            Melden(string.Join("  ", meldungen));
            // `jetzt` is the time the sync started, so entries that end during the sync are still
            // handled like the others.
            await YouTubeVorschaubilderSetzenAsync(_datenbank.Streams(), jetzt);

            // The per-target messages go to the Regie log only when at least one target reported
            // an error. A clean run stays in the status line.
            if (fehler > 0)
            {
                foreach (var meldung in meldungen)
                {
                    RegieMelden("Zeitpläne: {0}".T(meldung));
                }
            }
        }
        catch (Exception ex)
        {
            // The list is reloaded even on failure, so it shows whatever the database holds at
            // that point.
            StreamsLaden();
            Fehler("Der Abgleich der Zeitpläne ging schief", ex);
        }
    }

    // ---- leitung/streams ------------------------------------------------

    /// <summary>Wann die Streamliste zuletzt veröffentlicht wurde.</summary>
    private DateTime? StreamsVeroeffentlichtAm()
    {
        string datei = Path.Combine(_einstellungen.Streamquellordner(), "streams.json");
        // The write time of `streams.json` stands in as the publish time. A missing file yields
        // null, which the list header shows as "nothing published yet".
        return File.Exists(datei) ? File.GetLastWriteTime(datei) : null;
    }

    private void StreamsLaden()
    {
        var jetzt = DateTime.Now;
        var veroeffentlicht = StreamsVeroeffentlichtAm();
        var termine = _datenbank.Streams();
        bool mitVergangenen = StreamVergangene.IsChecked == true;
        _streamzeilen.Clear();
        // Cancelled entries stay in the list, but the count and the "next stream" below skip them.
        foreach (var termin in termine.Where(t => mitVergangenen || !t.Vorbei(jetzt)))
        {
            _streamzeilen.Add(new StreamZeile(termin, jetzt, veroeffentlicht));
        }

        int kommende = termine.Count(t => !t.Vorbei(jetzt) && !t.Abgesagt);
        var naechster = termine.Where(t => !t.Vorbei(jetzt) && !t.Abgesagt).OrderBy(t => t.Beginn).FirstOrDefault();
        StreamHinweis.Text = (veroeffentlicht is null ? "Noch nichts veröffentlicht.".T() + " " : "Zuletzt auf die Webseite gestellt am {0:dd.MM.yyyy HH:mm}.".T(veroeffentlicht) + " ")
                            + (naechster is null ? "Kein Stream angekündigt.".T() : "{0} angekündigt, der nächste: {1:dd.MM. HH:mm} — {2}.".T(kommende, naechster.Beginn, naechster.Titel));
        if (PlanSpontanReihe.Children.Count == 0)
        {
            SpontanReiheZeigen();
        }
        // Called with null args so the cancel button's label matches the selection after the rows
        // were replaced.
        StreamListe_SelectionChanged(this, null);
    }

    private Streamtermin? GewaehlterStream => (StreamListe.SelectedItem as StreamZeile)?.Termin;

    private void StreamListe_SelectionChanged(object sender, SelectionChangedEventArgs? e)
    {
        StreamAbsagenKnopf.Content = (GewaehlterStream?.Abgesagt ?? false) ? "Wieder ansetzen" : "Absagen";
    }

    private void StreamVergangene_Click(object sender, RoutedEventArgs e) => StreamsLaden();

    private async void StreamNeu_Click(object sender, RoutedEventArgs e)
    {
        // The playlists are loaded before the dialog opens, so the dialog waits on that network
        // call.
        var termin = Streamfenster.Bearbeiten(this, null, AlleStile, ThumbnailErzeuger, Sendezentrale.Streams.Auftritt.Aus(_einstellungen), _einstellungen.WerbebildSpiele, _datenbank.Streams(), await PlaylistsAsync(null), _einstellungen.WerbebildDatei, Designs, _einstellungen, PlaylistsAsync);
        if (termin is null)
        {
            return;
        }
        _datenbank.StreamSpeichern(termin);
        StreamsLaden();
        RegieTermineLaden();
        Melden("Stream angelegt: {0:dd.MM. HH:mm} — {1}.".T(termin.Beginn, termin.Titel) + (_einstellungen.PlanAutomatik ? NachziehHinweis : " " + "Noch nicht auf der Webseite.".T()));
        ThumbnailSicherstellenAsync(termin);
        PlanGeaendert();
    }

    private async void StreamBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlterStream is not { } vorlage)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        var geaendert = Streamfenster.Bearbeiten(this, vorlage, AlleStile, ThumbnailErzeuger, Sendezentrale.Streams.Auftritt.Aus(_einstellungen), _einstellungen.WerbebildSpiele, _datenbank.Streams(), await PlaylistsAsync(vorlage.YouTubeKonto), _einstellungen.WerbebildDatei, Designs, _einstellungen, PlaylistsAsync);
        if (geaendert is null)
        {
            return;
        }
        // A planned entry that is edited by hand gets marked `VonHand`, the same as on cancel.
        if (geaendert.Geplant)
        {
            geaendert.VonHand = true;
        }
        // Wechselt der Termin das YouTube-Konto, wird die Sendung auf dem alten Konto entfernt.
        var alterKanal = YouTubekonten.Fuer(_einstellungen, vorlage);
        var neuerKanal = YouTubekonten.Fuer(_einstellungen, geaendert);
        string alteSendung = geaendert.YouTubeKennung;
        if (alteSendung.Length > 0 && alterKanal is not null && alterKanal.Kennung != neuerKanal?.Kennung)
        {
            geaendert.YouTubeKennung = "";   // die Videokennung der alten Sendung zeigt ins alte Konto
        }
        YouTubekonten.Festschreiben(_einstellungen, [geaendert]);
        _datenbank.StreamSpeichern(geaendert);
        StreamsLaden();
        RegieTermineLaden();
        Melden("Stream geändert.".T() + (_einstellungen.PlanAutomatik ? NachziehHinweis : " " + "Die Webseite kennt die Änderung erst nach „Auf die Webseite stellen“.".T()));
        ThumbnailSicherstellenAsync(geaendert);
        PlanGeaendert();
        // This only runs when the ID was cleared above, meaning the account changed. If the
        // deletion fails, the local entry is already saved on the new account.
        if (alteSendung.Length > 0 && geaendert.YouTubeKennung.Length == 0 && alterKanal is not null)
        {
            var alt = YouTubeDienst(alterKanal);
            if (!alt.Angemeldet)
            {
                RegieMelden("YouTube: Die geplante Sendung bleibt auf «{0}» stehen — dort ist niemand angemeldet.".T(alterKanal.Anzeige));
            }
            else
            {
                try
                {
                    bool entfernt = await Task.Run(() => alt.LoeschenAsync(alteSendung, default));
                    RegieMelden(entfernt ? "YouTube: Sendung von «{0}» entfernt — der Termin läuft jetzt auf «{1}».".T(alterKanal.Anzeige, neuerKanal?.Anzeige) : "YouTube: Die Sendung auf «{0}» ist schon eine Aufzeichnung und bleibt stehen.".T(alterKanal.Anzeige));
                }
                catch (Exception ex) { RegieMelden("YouTube: Sendung auf «{0}» nicht entfernt — {1}".T(alterKanal.Anzeige, ex.Message)); }
            }
        }
    }

    private async void StreamKopieren_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlterStream is not { } vorlage)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        // The copy starts exactly 7 days later at the same time of day. Twitch and YouTube IDs and
        // the cancelled flag are not carried over, so the new entry is linked nowhere until the
        // next sync.
        var kopie = new Streamtermin { Titel = vorlage.Titel, Beginn = vorlage.Beginn.AddDays(7), DauerMinuten = vorlage.DauerMinuten, Spiel = vorlage.Spiel, Beschreibung = vorlage.Beschreibung, Link = vorlage.Link, Stil = vorlage.Stil, Design = vorlage.Design, YouTubeKonto = vorlage.YouTubeKonto };
        var neuer = Streamfenster.Bearbeiten(this, kopie, AlleStile, ThumbnailErzeuger, Sendezentrale.Streams.Auftritt.Aus(_einstellungen), _einstellungen.WerbebildSpiele, _datenbank.Streams(), await PlaylistsAsync(kopie.YouTubeKonto), _einstellungen.WerbebildDatei, Designs, _einstellungen, PlaylistsAsync);
        if (neuer is null)
        {
            return;
        }
        _datenbank.StreamSpeichern(neuer);
        StreamsLaden();
        RegieTermineLaden();
        Melden("Stream angelegt: {0:dd.MM. HH:mm} — {1}.".T(neuer.Beginn, neuer.Titel));
        ThumbnailSicherstellenAsync(neuer);
        PlanGeaendert();
    }

    private void StreamAbsagen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlterStream is not { } termin)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        // Pressing the button again undoes it: it toggles between cancelled and scheduled again.
        termin.Abgesagt = !termin.Abgesagt;
        if (termin.Geplant)
        {
            termin.VonHand = true;
        }
        _datenbank.StreamSpeichern(termin);
        StreamsLaden();
        Melden(termin.Abgesagt
            ? "Abgesagt.".T() + (_einstellungen.PlanAutomatik ? NachziehHinweis : " " + "Auf der Webseite steht der Termin nach dem Veröffentlichen als „abgesagt“.".T())
            : "Wieder angesetzt.");
        PlanGeaendert();
    }


    private async void StreamLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlterStream is not { } termin)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        // The linked targets are collected before the local delete. The removal loop later reads
        // the IDs from this in-memory object.
        var verknuepfung = new IZeitplanziel[] { Twitch, YouTubeFuerTermin(termin), Discord }.Where(z => z.Kennung(termin).Length > 0).ToList();
        if (MessageBox.Show(this,
                "„{0}“ am {1:dd.MM.yyyy HH:mm} endgültig löschen?\n\nZum Ausfallenlassen eines angekündigten Streams ist „Absagen“ besser — dann lesen die Besucher, dass er ausfällt, statt ihn bloss zu vermissen.".T(termin.Titel, termin.Beginn) + (verknuepfung.Count > 0 ? "\n\n" + "Der Termin wird auch bei {0} entfernt.".T(string.Join(" und ".T(), verknuepfung.Select(z => z.Name))) : ""),
                "Stream löschen".T(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The local delete happens first and is never undone. Remote failures are only reported,
        // so an entry can remain on a platform after it is gone here.
        _datenbank.StreamLoeschen(termin.Kennung);
        PlanTerminGeloescht(termin);
        StreamsLaden();
        Melden("Gelöscht.");
        PlanGeaendert();

        foreach (var ziel in verknuepfung)
        {
            if (!ziel.Angemeldet)
            {
                Melden("Gelöscht — bei {0} steht der Termin noch, weil niemand angemeldet ist.".T(ziel.Name));
                continue;
            }
            try
            {
                // `false` means the platform kept the entry because it already became a recording.
                bool geloescht = await Task.Run(() => ziel.LoeschenAsync(ziel.Kennung(termin), default));
                Melden(geloescht ? "Gelöscht, auch bei {0}.".T(ziel.Name) : "Gelöscht — bei {0} bleibt der Eintrag, er ist schon eine Aufzeichnung.".T(ziel.Name));
            }
            catch (Exception ex) { Fehler("Hier gelöscht, aber bei {0} nicht".T(ziel.Name), ex); }
        }
    }

    private void StreamAnkuendigung_Click(object sender, RoutedEventArgs e)
    {
        if (GewaehlterStream is not { } termin)
        {
            Melden("Erst einen Stream in der Liste auswählen.");
            return;
        }
        try
        {
            Clipboard.SetText(Streamplan.Ankuendigung(termin, Sendezentrale.Streams.Auftritt.Aus(_einstellungen)));
            Melden("Ankündigung in der Zwischenablage — einfügen in Discord, Chat oder Beitrag.");
        }
        catch (Exception ex) { Fehler("Die Zwischenablage nahm den Text nicht an", ex); }
    }

    private async void StreamVeroeffentlichen_Click(object sender, RoutedEventArgs e)
    {
        await StreamsVeroeffentlichenAsync(true);
    }

    private async Task<bool> StreamsVeroeffentlichenAsync(bool vonHand)
    {
        bool eigene = await EigeneWebseiteVeroeffentlichenAsync(vonHand);
        var (meldung, fehler) = await WeitereWebseitenAsync();
        if (meldung.Length > 0)
        {
            Melden("Weitere Webseiten: {0}".T(meldung));
        }
        // Returns true when the own website was published, or when the other websites returned a
        // message and none of them failed.
        return eigene || (meldung.Length > 0 && !fehler);
    }
}
