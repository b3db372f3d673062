using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        /// <summary>Der Schlüssel des Verlaufs: beim gewählten Design sein Dateiname, sonst die Dateikennung aus dem Namen.</summary>
        private string VerlaufSchluessel(Overlaydesign d)
            => d == OverlayGewaehlt && _designDateiname.Length > 0 ? _designDateiname : Overlaydesign.Dateikennung(d.Name);

        /// <summary>Den Stand des Designs mit der laufenden Gruppe im Verlauf merken und die Knöpfe stellen.</summary>
        private void VerlaufMerken(Overlaydesign d)
        {
            // Serialising or recording errors are swallowed so an edit never fails because of the
            // history; the buttons are updated anyway.
            try { _verlauf.Merken(VerlaufSchluessel(d), Designjson.Schreiben(d), _verlaufGruppe); }
            catch { }
            VerlaufKnoepfeZeigen();
        }

        /// <summary>Den Stand des Designs dem Verlauf bekannt machen und die Knöpfe stellen.</summary>
        private void VerlaufKennen(Overlaydesign d)
        {
            try { _verlauf.Kennen(VerlaufSchluessel(d), Designjson.Schreiben(d)); }
            catch { }
            VerlaufKnoepfeZeigen();
        }

        private void VerlaufKnoepfeZeigen()
        {
            if (DesignRueckgaengigKnopf is null || DesignWiederholenKnopf is null) return;
            var k = OverlayGewaehlt is { } d ? VerlaufSchluessel(d) : string.Empty;
            // Without a chosen design the key is empty and both buttons stay off.
            DesignRueckgaengigKnopf.IsEnabled = k.Length > 0 && _verlauf.KannZurueck(k);
            DesignWiederholenKnopf.IsEnabled = k.Length > 0 && _verlauf.KannVor(k);
        }

        private void DesignRueckgaengig_Click(object sender, RoutedEventArgs e) => VerlaufSchritt(zurueck: true);
        private void DesignWiederholen_Click(object sender, RoutedEventArgs e) => VerlaufSchritt(zurueck: false);

        /// <summary>Einen Schritt zurück oder vor: offene Änderungen werden erst gespeichert, dann der Stand aus dem Verlauf
        /// gespeichert und das Design neu geladen.</summary>
        private void VerlaufSchritt(bool zurueck)
        {
            if (OverlayGewaehlt is null) return;
            // offene Änderungen erst speichern
            ElementJetztSpeichern();
            // A pending delayed save is done now, so the state it holds reaches the history before
            // stepping back or forward.
            if (_designSpeicherTakt.IsEnabled)
            {
                _designSpeicherTakt.Stop();
                if (OverlayGewaehlt is { } sp) OverlayDesignSpeichern(sp);
            }
            // The save may replace the chosen design, so it is read again afterwards.
            if (OverlayGewaehlt is not { } d) return;
            var k = VerlaufSchluessel(d);
            var stand = zurueck ? _verlauf.Zurueck(k) : _verlauf.Vor(k);
            if (stand is null) { Melden(zurueck ? "Nichts mehr rückgängig zu machen." : "Nichts zu wiederholen."); return; }
            Overlaydesign neu;
            try { neu = Overlayablage.AusJson(stand, _einstellungen, out _, true); }
            catch (Exception fehler) { Melden(Sprache.T("Rückgängig ging nicht: {0}", fehler.Message)); return; }
            if (neu is null) return;
            // The state from the history may carry an old name; it is saved under the name
            // currently shown, so no second file appears.
            neu.Name = _designAnzeigename.Length > 0 ? _designAnzeigename : d.Name; // der Name, unter dem das Design jetzt steht
            try { _overlayAblage.Speichern(neu); }
            catch (Exception fehler) { Melden(Sprache.T("Rückgängig ging nicht: {0}", fehler.Message)); return; }
            // The flag is cleared in finally, so a failed load does not leave later edits
            // unrecorded.
            _verlaufLaedt = true;
            try { OverlaysLaden(neu.Name); }
            finally { _verlaufLaedt = false; }
            Melden(zurueck ? "Rückgängig gemacht (Strg+Y wiederholt)." : "Wiederholt.");
        }
    }
}
