using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Sendezentrale.Betrieb;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

public partial class MainWindow : Window
{
   /// <summary>
   /// Übernimmt ein gelesenes Clan-Paket samt beiliegendem Design- und Stilpaket und gibt
   /// die Zusammenfassung zurück, die auch gemeldet wird.
   /// </summary>
   internal async Task<string> ClanPaketAnwendenAsync(Clanpaket.Gelesen gelesen, string kennwort)
   {
      var teile = new List<string>();
      // Planning and clan data are saved before the design and style files, so a failure in either
      // file still leaves the clan taken over.
      Clanpaket.Uebernehmen(gelesen, kennwort, _einstellungen, Planung);
      PlanungSpeichern();
      ClanSpeichern();
      teile.Add(Sprache.T("Clan «{0}» übernommen", Clan.Name));
      var designDatei = gelesen.Designpaket;
      // Design and style packages each have their own try block: one failing does not stop the
      // other, and both results end up in the joint message.
      if (designDatei is not null)
         try
         {
            var (streaming, _) = StreamingordnerFuerImport();
            var ziele = new Designpaket.Zielordner(Overlayserver.Rahmenordner, Logoordner, streaming);
            var rechner = Rechnerlage();
            var namen = _overlays.Select(o => o.Name).ToList();
            var ergebnis = await Task.Run(() => Designpaket.Einspielen(designDatei, ziele, namen, rechner));
            _overlayAblage.Speichern(ergebnis.Design);
            OverlaysLaden(ergebnis.Design.Name);
            ProtokollAblegen(ergebnis.Protokoll, Sprache.T("Design «{0}» eingespielt", ergebnis.Design.Name));
            teile.Add(Sprache.T("Design «{0}»", ergebnis.Design.Name));
         }
         catch (Exception ex)
         {
            teile.Add(Sprache.T("Design ging nicht: {0}", ex.Message));
         }
      var stilDatei = gelesen.Stilpaket;
      if (stilDatei is not null)
         try
         {
            var (streaming, _) = StreamingordnerFuerImport();
            // Styles and image languages are edited as copies and stored in the settings only
            // after the import succeeds, so a failed import leaves the settings as they were.
            var stile = AlleStile.Select(s => s.Kopie()).ToList();
            var sprachen = AlleBildsprachen.Select(b => b.Kopie()).ToList();
            var einspielung = await Task.Run(() => Stilpaket.PaketEinspielen(stilDatei, stile, sprachen, streaming, _einstellungen.Musikordner));
            _einstellungen.Stile = stile;
            _einstellungen.Bildsprachen = Bildsprachen.Ergaenzen(sprachen);
            StileSpeichern();
            // The last style is shown, where newly imported styles are expected.
            StileZeigen(AlleStile.Count - 1);
            teile.Add(Sprache.T("Stile: {0}", einspielung.Einspielung.Klartext.TrimEnd('.')));
         }
         catch (Exception ex)
         {
            teile.Add(Sprache.T("Stile gingen nicht: {0}", ex.Message));
         }
      var meldung = string.Join(" · ", teile);
      Melden(meldung);
      if (_gebiet == Sachgebiet.Clan)
         ClanZeigen();
      return meldung;
   }

   // ---- Clips --------------------------------------------------------------------------

   void ClipsEinrichten()
   {
      ClipListe.ItemsSource = _clipzeilen;
      ClipBewertung.Items.Clear();
      ClipBewertung.Items.Add(Sprache.T("– (nicht bewertet)"));
      for (var sterne = 1; sterne <= 5; sterne++)
         ClipBewertung.Items.Add(new string('★', sterne));
      ClipsWiederfinden();
      ClipsLaden();
   }

   /// <summary>
   /// Sucht verschobene Clip-Dateien in den bekannten Ordnern wieder und gibt zurück, wie
   /// viele gefunden wurden.
   /// </summary>
   int ClipsWiederfinden()
   {
      var aufnahmeordner = _einstellungen.ObsAufnahmeordner.Trim();
      // Empty folder settings are passed on unchanged. The K-D-Videos subfolder is added only when
      // a recording folder is set, so the path never becomes relative.
      var ordner = new List<string> { _einstellungen.ClipOrdner, _einstellungen.KdVideoordner, aufnahmeordner, _kdObsOrdner };
      if (aufnahmeordner.Length > 0)
         ordner.Add(Path.Combine(aufnahmeordner, "K-D-Videos"));
      try
      {
         var gefunden = _clips.Wiederfinden(ordner);
         if (gefunden > 0)
            Melden(Sprache.T(gefunden == 1
               ? "{0} verschobene Datei in der Clip-Liste wiedergefunden."
               : "{0} verschobene Dateien in der Clip-Liste wiedergefunden.", gefunden));
         return gefunden;
      }
      catch (Exception ex)
      {
         Melden(Sprache.T("Clip-Liste: {0}", ex.Message));
         return 0;
      }
   }

   void ClipsLaden(string? waehlen = null)
   {
      // An explicit choice takes precedence; otherwise the current selection is remembered,
      // because Clear below drops it. If it is gone, the first row is selected.
      var gewaehlt = waehlen ?? GewaehlterClip?.Kennung;
      var termine = _datenbank.Streams().ToDictionary(t => t.Kennung, t => t.Titel);
      _clipzeilen.Clear();
      // Clips flagged IstKd are left out of this list.
      var clips = _clips.Alle.Where(c => !c.IstKd).ToList();
      foreach (var clip in clips.OrderByDescending(c => c.Gesichert))
         _clipzeilen.Add(new ClipZeile(clip, termine.TryGetValue(clip.TerminKennung, out var titel) ? titel : string.Empty));
      ClipListe.SelectedItem = _clipzeilen.FirstOrDefault(z => z.Clip.Kennung == gewaehlt) ?? _clipzeilen.FirstOrDefault();
      // Open means neither released nor uploaded yet.
      var offen = clips.Count(c => !c.Freigegeben && c.VideoId.Length == 0);
      ClipHinweis.Text = clips.Count == 0
         ? "Noch keine Clips. CLIP in der Regie (oder das Stream Deck) sichert die letzten Sekunden aus dem Wiederholungspuffer von OBS."
         : Sprache.T("{0} Clips, {1} noch nicht freigegeben. Freigeben = 9:16-Zuschnitt (höchstens 60 s) und Upload als Short.", clips.Count, offen);
   }

   Clip? GewaehlterClip => (ClipListe.SelectedItem as ClipZeile)?.Clip;

   void ClipListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      var clip = GewaehlterClip;
      ClipTitel.Text = clip?.Titel ?? string.Empty;
      ClipNotiz.Text = clip?.Notiz ?? string.Empty;
      // Ratings outside 0 to 5 are clamped to a valid list index; index 0 is the "not rated"
      // entry.
      ClipBewertung.SelectedIndex = Math.Clamp(clip?.Bewertung ?? 0, 0, 5);
      ClipStand.Text = clip is null
         ? string.Empty
         : clip.Datei + "\n" + clip.Stand + (clip.VideoId.Length > 0 ? " — https://youtu.be/" + clip.VideoId : string.Empty);
      // Release is offered only while the clip has neither a short file nor a video id, so a clip
      // is never cut or uploaded twice from here.
      ClipFreigebenKnopf.IsEnabled = clip is not null && clip.VideoId.Length == 0 && clip.ShortDatei.Length == 0;
   }

   void ClipUebernehmen_Click(object sender, RoutedEventArgs e)
   {
      var clip = GewaehlterClip;
      if (clip is null) return;
      ClipFelderUebernehmen(clip);
      _clips.Speichern();
      ClipsLaden(clip.Kennung);
      Melden("Clip gespeichert.");
   }

   void ClipFelderUebernehmen(Clip clip)
   {
      clip.Titel = ClipTitel.Text.Trim();
      clip.Notiz = ClipNotiz.Text.Trim();
      // Math.Max turns a SelectedIndex of -1, meaning nothing chosen, into 0, meaning not rated.
      clip.Bewertung = Math.Max(0, ClipBewertung.SelectedIndex);
   }

   void ClipAbspielen_Click(object sender, RoutedEventArgs e)
   {
      var clip = GewaehlterClip;
      if (clip is null)
      {
         Melden("Erst einen Clip wählen.");
         return;
      }
      // The short is played when it still exists; otherwise the original recording.
      var datei = clip.ShortDatei.Length > 0 && File.Exists(clip.ShortDatei) ? clip.ShortDatei : clip.Datei;
      if (!File.Exists(datei))
      {
         Melden(Sprache.T("Die Datei ist nicht mehr da: {0}", datei));
         return;
      }
      try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(datei) { UseShellExecute = true }); }
      catch (Exception ex) { Fehler("Abspielen", ex); }
   }

   void ClipOrdnerOeffnen_Click(object sender, RoutedEventArgs e)
   {
      var clip = GewaehlterClip;
      var ordner = clip is not null && File.Exists(clip.Datei) ? Path.GetDirectoryName(clip.Datei) : _einstellungen.ClipOrdner;
      if (ordner is null || !Directory.Exists(ordner))
      {
         Melden("Kein Clip-Ordner bekannt — erst «Ordner durchsuchen».");
         return;
      }
      try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ordner) { UseShellExecute = true }); }
      catch (Exception ex) { Fehler("Ordner öffnen", ex); }
   }

   async void ClipFreigeben_Click(object sender, RoutedEventArgs e)
   {
      var clip = GewaehlterClip;
      if (clip is null)
      {
         Melden("Erst einen Clip wählen.");
         return;
      }
      ClipFelderUebernehmen(clip);
      await ClipFreigebenAsync(clip);
   }

   /// <summary>
   /// Schneidet den Clip auf 9:16 (höchstens 60 s) und reiht ihn als Short in die
   /// Upload-Warteschlange des passenden Kanals ein.
   /// </summary>
   async Task ClipFreigebenAsync(Clip clip)
   {
      var termin = _datenbank.Streams().FirstOrDefault(t => t.Kennung == clip.TerminKennung);
      // The channel follows the clip's stream entry; a clip without a known entry passes a null
      // entry to Fuer.
      var kanal = YouTubekonten.Fuer(_einstellungen, termin);
      if (!YouTubeDienst(kanal).Angemeldet)
      {
         Melden(Sprache.T("Erst bei YouTube anmelden{0} (⚙ Kanäle).", KanalZusatz(kanal)));
         return;
      }
      var ffmpeg = Shortschnitt.Finden(_einstellungen.FfmpegPfad);
      if (ffmpeg is null)
      {
         Melden("ffmpeg nicht gefunden — ⚙ Nach der Sendung → «Wo ffmpeg liegt» (dort «Herunterladen ↗») oder nach C:\\Tools\\ffmpeg legen.");
         return;
      }
      if (!File.Exists(clip.Datei))
      {
         Melden(Sprache.T("Die Clip-Datei ist nicht mehr da: {0}", clip.Datei));
         return;
      }
      // The clip is marked released and saved before cutting, so the list already shows it as in
      // progress. On failure the catch below resets the flag and keeps the error text.
      clip.Freigegeben = true;
      clip.Fehler = string.Empty;
      _clips.Speichern();
      ClipsLaden(clip.Kennung);
      ClipFreigebenKnopf.IsEnabled = false;
      Melden(Sprache.T("Schneide «{0}» auf 9:16 …", Shortschnitt.Titel(clip, termin)));
      try
      {
         var ziel = Shortschnitt.Zieldatei(clip.Datei, null);
         await Task.Run(() => Shortschnitt.SchneidenAsync(ffmpeg, clip.Datei, ziel, 60, CancellationToken.None));
         // ShortDatei is set only after a successful cut; it turns off the release button and
         // makes playback choose the short.
         clip.ShortDatei = ziel;
         _clips.Speichern();
         RegieMelden(Sprache.T("Short geschnitten: {0}", ziel));
         var auftrag = new Uploadauftrag
         {
            Datei = ziel,
            Titel = Shortschnitt.Titel(clip, termin),
            Beschreibung = Shortschnitt.Beschreibung(clip, termin, Auftritt.Aus(_einstellungen)),
            Schlagwoerter = Auftritt.Aus(_einstellungen).Schlagwoerter.ToList(),
            Sichtbarkeit = _einstellungen.UploadSichtbarkeit,
            Konto = kanal?.Kennung ?? string.Empty,
         };
         // The upload id is saved before the job is queued, so ClipUploadFertig can find this clip
         // by it even when the upload finishes quickly.
         clip.UploadKennung = auftrag.Kennung;
         _clips.Speichern();
         _uploads.Hinzufuegen(auftrag);
         RegieMelden(Sprache.T("Short eingereiht: „{0}“ ({1}).", auftrag.Titel, auftrag.Sichtbarkeit));
         Melden(Sprache.T("Short eingereiht: {0}", auftrag.Titel));
         // This call is not awaited, so the release returns once the job is queued, not when the
         // upload is done.
         UploadWeiterAsync();
      }
      catch (Exception ex)
      {
         clip.Fehler = ex.Message;
         clip.Freigegeben = false;
         _clips.Speichern();
         Fehler("Clip freigeben", ex);
      }
      ClipsLaden(clip.Kennung);
   }

   void ClipLoeschen_Click(object sender, RoutedEventArgs e)
   {
      var clip = GewaehlterClip;
      if (clip is null)
      {
         Melden("Erst einen Clip wählen.");
         return;
      }
      if (ClipLoeschen(clip))
         ClipsLaden();
   }

   /// <summary>
   /// Fragt nach, schiebt die Dateien des Clips in den Papierkorb und nimmt ihn aus der Liste.
   /// Gibt <c>false</c> zurück, wenn abgebrochen wurde.
   /// </summary>
   bool ClipLoeschen(Clip clip)
   {
      // Empty names and missing files are dropped, and a short path equal to the original counts
      // once, so nothing is deleted twice.
      var dateien = new[] { clip.Datei, clip.ShortDatei }
         .Where(d => d.Trim().Length > 0 && File.Exists(d))
         .Distinct(StringComparer.OrdinalIgnoreCase)
         .ToList();
      var frage = Sprache.T("Clip „{0}“ löschen?", clip.Dateiname) + "\n\n"
         + (dateien.Count == 0
            ? Sprache.T("Die Videodatei ist nicht mehr da — nur der Eintrag geht weg.")
            : Sprache.T("{0} Datei(en) wandern in den Papierkorb:", dateien.Count) + "\n" + string.Join("\n", dateien.Select(d => Path.GetFileName(d))))
         + (clip.VideoId.Length > 0 ? "\n\n" + Sprache.T("Das Short bei YouTube bleibt online.") : string.Empty);
      if (MessageBox.Show(this, frage, Sprache.T("Clip löschen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
         return false;
      var geloescht = 0;
      foreach (var datei in dateien)
         try
         {
            FileSystem.DeleteFile(datei, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            geloescht++;
         }
         catch (Exception ex)
         {
            RegieMelden(Sprache.T("Clip-Datei löschen: {0} — {1}", datei, ex.Message));
         }
      // The entry is removed even if some files could not be moved to the recycle bin; those
      // failures are only reported.
      _clips.Entfernen(clip);
      Melden(dateien.Count == 0
         ? Sprache.T("Clip aus der Liste genommen.")
         : Sprache.T("Clip gelöscht — {0} von {1} Datei(en) im Papierkorb.", geloescht, dateien.Count));
      return true;
   }

   async void ClipOrdner_Click(object sender, RoutedEventArgs e)
   {
      var ordner = _einstellungen.ClipOrdner.Trim();
      if (ordner.Length == 0 && _obs is not null)
         try
         {
            // With no clip folder set, the OBS recording folder is used; if OBS fails, the empty
            // value leads to the message below.
            ordner = await _obs.AufnahmeordnerAsync(CancellationToken.None);
         }
         catch (Exception ex)
         {
            Melden(Sprache.T("OBS nennt keinen Aufnahmeordner: {0}", ex.Message));
         }
      if (ordner.Length == 0 || !Directory.Exists(ordner))
      {
         Melden("Kein Clip-Ordner: in den Einstellungen (OBS) eintragen oder mit OBS verbinden — dann kommt er von dort.");
         return;
      }
      var termin = RegieGewaehlterTermin;
      var neu = _clips.OrdnerDurchsuchen(ordner, termin?.Kennung ?? string.Empty, termin?.Spiel ?? string.Empty);
      ClipsLaden();
      Melden(neu == 0
         ? Sprache.T("Nichts Neues in {0}.", ordner)
         : Sprache.T("{0} neue Clips aus {1} aufgenommen.", neu, ordner));
   }

   /// <summary>
   /// Verschiebt den Clip in den Clip-Ordner, falls er außerhalb liegt, und nimmt ihn in die
   /// Liste auf — auch wenn das Verschieben nicht ging, dann am alten Ort.
   /// </summary>
   async Task ClipInOrdnerUndAufnehmenAsync(string pfad)
   {
      var ziel = pfad;
      var ordner = _einstellungen.ClipOrdner.Trim();
      if (!Clipverschiebung.Bleibt(pfad, ordner))
         try
         {
            ziel = await Clipverschiebung.VerschiebenAsync(pfad, ordner);
            RegieMelden(Sprache.T("Clip in den Clip-Ordner verschoben: {0}", ziel));
         }
         catch (Exception ex)
         {
            RegieMelden(Sprache.T("Clip liess sich nicht in den Clip-Ordner verschieben — bleibt bei den Aufzeichnungen: {0}", ex.Message));
         }
      ClipAufnehmen(ziel);
   }

   void ClipAufnehmen(string pfad)
   {
      // A running broadcast takes precedence over the stream chosen in the control room.
      var termin = _sendung ?? RegieGewaehlterTermin;
      var clip = _clips.Aufnehmen(pfad, termin?.Kennung ?? string.Empty, termin?.Spiel ?? string.Empty, "", "");
      ClipsLaden(clip.Kennung);
   }

   void ClipUploadFertig(Uploadauftrag auftrag, string videoId)
   {
      var clip = _clips.Alle.FirstOrDefault(x => x.UploadKennung == auftrag.Kennung);
      if (clip is null) return;
      clip.VideoId = videoId;
      _clips.Speichern();
      ClipsLaden(clip.Kennung);
      KdClipsLaden(clip.Kennung);
   }

   // ---- Dashboard-Kästen auf der Bühne ---------------------------------------------------

   /// <summary>
   /// Startet einmalig die Uhr, die alle drei Sekunden die Dashboard-Layouts des gewählten
   /// Overlays nachfragt, solange die Bühne sichtbar ist.
   /// </summary>
   void DashUhrStarten()
   {
      // The timer is created only once, however often boxes are drawn; it is never stopped here.
      if (_dashUhr is not null) return;
      _dashUhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
      _dashUhr.Tick += (_, _) =>
      {
         // Ticks do nothing while the stage is hidden or no overlay is chosen. Several foreign
         // overlays on the same dashboard lead to a single fetch.
         if (!BuehneBausteine.IsVisible || OverlayGewaehlt is not { } design) return;
         foreach (var adresse in design.Fremdoverlays
            .Select(f => LmuDashLayout.LayoutAdresse(f.Adresse))
            .OfType<string>()
            .Distinct())
            DashLayoutHolen(adresse);
      };
      _dashUhr.Start();
   }

   /// <summary>
   /// Zeichnet die Kästen eines Dashboard-Layouts als Umrisse auf die Bühne; ein älteres
   /// Layout als vier Sekunden wird im Hintergrund neu geholt.
   /// </summary>
   void DashkaestenZeichnen(Overlaydesign design, Fremdoverlay fremd)
   {
      var adresse = LmuDashLayout.LayoutAdresse(fremd.Adresse);
      if (adresse is null) return;
      DashUhrStarten();
      _dashLayouts.TryGetValue(adresse, out var stand);
      // For an address never fetched, the default tuple has a minimum timestamp and a null layout,
      // so the age check always starts a fetch and nothing is drawn yet.
      var (abgefragt, _, kaesten) = stand;
      if (DateTime.UtcNow - abgefragt > TimeSpan.FromSeconds(4))
         DashLayoutHolen(adresse);
      if (kaesten is null) return;
      var schrift = Math.Min(Buehnenschrift(design), 10);
      foreach (var kasten in kaesten)
      {
         var imBild = LmuDashLayout.ImBild(kasten, fremd);
         if (imBild is null) continue;
         // Boxes are kept at least 6 units wide and high, so a tiny or zero-sized panel still
         // shows as a visible outline on the stage.
         var breite = Math.Max(6, BuehneX * imBild.Breite);
         var hoehe = Math.Max(6, BuehneY * imBild.Hoehe);
         var inhalt = new Grid();
         inhalt.Children.Add(new System.Windows.Shapes.Rectangle
         {
            Stroke = DashFarbe,
            StrokeThickness = 1.5,
            RadiusX = 3,
            RadiusY = 3,
            Fill = new SolidColorBrush(Color.FromArgb(56, 57, 217, 138)),
         });
         inhalt.Children.Add(new TextBlock
         {
            Text = kasten.Name,
            FontSize = schrift,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(4, 2, 4, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
         });
         var rahmen = new Border
         {
            Width = breite,
            Height = hoehe,
            Child = inhalt,
            IsHitTestVisible = false,
            ClipToBounds = true,
         };
         // X, Y, width and height from ImBild are multiplied by BuehneX and BuehneY; with BuehneX
         // = 800, a panel at X = 0.25 starts at 200.
         Canvas.SetLeft(rahmen, BuehneX * imBild.X);
         Canvas.SetTop(rahmen, BuehneY * imBild.Y);
         BuehneBausteine.Children.Add(rahmen);
      }
   }

   /// <summary>
   /// Holt das Layout eines Dashboards im Hintergrund; je Adresse läuft höchstens eine
   /// Anfrage. Neu gezeichnet wird nur, wenn sich die Antwort geändert hat.
   /// </summary>
   async void DashLayoutHolen(string adresse)
   {
      // The address stays in the set until the finally block, so ticks or redraws arriving during
      // a slow request start no second one for it.
      if (!_dashFragt.Add(adresse)) return;
      try
      {
         var json = string.Empty;
         foreach (var ziel in new[] { adresse, adresse.Replace("://localhost",
            "://127.0.0.1", StringComparison.OrdinalIgnoreCase) }.Distinct())
         {
            try { json = await DashHttp.GetStringAsync(ziel); break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
               or InvalidOperationException or IOException) { }
         }
         _dashLayouts.TryGetValue(adresse, out var bisher);
         // With no layout yet, only a non-empty answer counts as a change; after that, any
         // difference from the last raw answer, including an empty one on failure, counts and
         // redraws the stage.
         var neu = bisher.felder is null
            ? json.Length > 0
            : !string.Equals(bisher.sendung, json, StringComparison.Ordinal);
         // The timestamp is stored even when every request failed, so a dead dashboard is asked
         // again only after the four-second age check, not on every redraw.
         _dashLayouts[adresse] = (DateTime.UtcNow, json, LmuDashLayout.Lesen(json));
         // Der Hintergrund nur, wenn sich was geändert hat — sonst Flackern alle paar Sekunden.
         if (neu) BuehneZeigen();
      }
      finally { _dashFragt.Remove(adresse); }
   }
}
