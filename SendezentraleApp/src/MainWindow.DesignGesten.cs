using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        /// <summary>Die Tasten der Designeinrichtung: Strg+Z macht rückgängig, Strg+Y oder Strg+Umschalt+Z wiederholt; in
        /// Schritt 7 mit gewähltem Element Entf (löschen), Strg+D (verdoppeln) und die Pfeiltasten (schieben). Nicht, solange
        /// ein Eingabefeld den Fokus hat.</summary>
        private bool DesignTaste(KeyEventArgs e)
        {
            // Keys are ignored outside step 3 and during any drag, resize, line drag or tile
            // resize, so a shortcut cannot change the design halfway through a gesture.
            if (_aktuellerSchritt != 3 || OverlayGewaehlt is null || _zieht is not null || _freiGroesse is not null || _linieZug is not null || _groesseKachel is not null)
                return false;
            // With Alt held WPF reports Key.System, and the real key is in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modstr = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var modumsch = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            var focus = Keyboard.FocusedElement as DependencyObject;
            // Text fields, combo boxes and sliders keep their own keys, including Ctrl+Z.
            if (IstInnerhalb<TextBoxBase>(focus) || IstInnerhalb<PasswordBox>(focus) || IstInnerhalb<ComboBox>(focus) || IstInnerhalb<Slider>(focus))
                return false;
            // Ctrl+Z with Shift is excluded here so the next line treats it as redo.
            if (modstr && key == Key.Z && !modumsch) { VerlaufSchritt(zurueck: true); return true; }
            if (modstr && (key == Key.Y || key == Key.Z && modumsch)) { VerlaufSchritt(zurueck: false); return true; }
            if (_designSchritt != 7 || ElementAusAuswahl() is null) return false;
            if (key == Key.Delete) { ElementEntfernen_Click(this, new RoutedEventArgs()); return true; }
            if (modstr && key == Key.D) { ElementVerdoppeln_Click(this, new RoutedEventArgs()); return true; }
            // In einer Liste gehören die Pfeiltasten der Liste (das Element wechseln) — die Bühne schiebt dort nichts weg.
            if (IstInnerhalb<ListBox>(focus) || IstInnerhalb<ListView>(focus)) return false;
            // Pfeiltasten schieben das gewählte Element um einen Bildpunkt (mit Umschalt: um fünf) — Tastaturnutzende brauchen
            // die Bühne nicht per Maus zu treffen.
            var schritt = modumsch ? 5 : 1;
            (double dx, double dy)? pfeil = key switch
            {
                Key.Left => (-schritt, 0),
                Key.Right => (schritt, 0),
                Key.Up => (0, -schritt),
                Key.Down => (0, schritt),
                _ => null,
            };
            if (pfeil is not { dx: var pdx, dy: var pdy }) return false;
            ElementSchiebenUm(pdx, pdy);
            return true;
        }

        /// <summary>Ob das Element in einem Element vom Typ T liegt — den visuellen Baum hinauf, sonst den logischen.</summary>
        private static bool IstInnerhalb<T>(DependencyObject? o) where T : DependencyObject
        {
            while (o is not null)
            {
                if (o is T) return true;
                // Visual parents are followed where there are any; elements outside the visual
                // tree fall back to the logical parent.
                o = o is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(o) : System.Windows.LogicalTreeHelper.GetParent(o);
            }
            return false;
        }

        private static bool IstGesperrt(Overlaydesign d, Designelement el)
            => el.Gesperrt || (el.IstEbene ? d.Ebenen.FirstOrDefault(x => x.Kennung == el.EbenenKennung)?.Gesperrt == true : false);

        /// <summary>Die gewählte Kachel um dx/dy versetzen, auf der Bühne halten und ablegen.</summary>
        private void ElementSchiebenUm(double dx, double dy)
        {
            if (OverlayGewaehlt is { } dd && ElementAusAuswahl() is { } stel && IstGesperrt(dd, stel))
            { Melden(Sprache.T("«{0}» ist gesperrt — erst entsperren.", stel.Anzeigename)); return; }
            // NaN coordinates mean the tile has no position in this scene, so there is nothing to
            // move.
            if (_hervorgehoben is not { Tag: string kennung } kachel || double.IsNaN(Canvas.GetLeft(kachel)) || double.IsNaN(Canvas.GetTop(kachel)))
            { Melden("Das gewählte Element ist in dieser Szene nicht auf der Bühne — erst eine Szene wählen, die es zeigt."); return; }
            var (breit, hoch) = Kachelmass(kachel);
            // The step is scaled by the stage factor; the tile can reach half its width past
            // either edge of the 960 stage, so at most half of it leaves the stage.
            Canvas.SetLeft(kachel, Math.Clamp(Canvas.GetLeft(kachel) + dx * BuehneX, -breit / 2, 960 - breit / 2));
            Canvas.SetTop(kachel, Math.Clamp(Canvas.GetTop(kachel) + dy * BuehneY, -hoch / 2, 540 - hoch / 2));
            // Schritte desselben Elements als eine Gruppe im Verlauf
            var schluessel = "pfeil:" + kennung;
            // Grouping by element id keeps repeated nudges of the same element together in the
            // history; the group is cleared in finally even if storing fails.
            _verlaufGruppe = schluessel;
            try { KachelAblegen(kachel, new Point(Canvas.GetLeft(kachel) + breit / 2, Canvas.GetTop(kachel) + hoch / 2), false); }
            finally { _verlaufGruppe = null; }
            BuehneBausteine.Focus();
        }

        /// <summary>Die Kachel an Rändern und Mitten der Bühne und der anderen sichtbaren Kacheln einrasten lassen, wenn eine
        /// Kante oder ihre Mitte nah genug liegt, und die Fanglinie zeigen. Mit Alt wird nicht eingerastet.</summary>
        private void FangAnwenden(Border kachel)
        {
            FanglinienWeg();
            // Besides Alt, Ctrl (EinrastenGewuenscht, snapping into a zone) also turns edge snapping off.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 || EinrastenGewuenscht) return;
            var (breit, hoch) = Kachelmass(kachel);
            var links = Canvas.GetLeft(kachel);
            var oben = Canvas.GetTop(kachel);
            // Stage edges and centres on the 960 × 540 stage are always targets.
            var xZiele = new List<double> { 0, 480, 960 };
            var yZiele = new List<double> { 0, 270, 540 };
            foreach (var anderes in BuehneBausteine.Children.OfType<Border>())
            {
                // The tile itself, the zone target and hidden or untagged tiles give no targets.
                if (anderes == kachel || anderes.Tag is not string andereKennung || andereKennung == "zonenziel" || anderes.Visibility != Visibility.Visible)
                    continue;
                var al = Canvas.GetLeft(anderes);
                var at = Canvas.GetTop(anderes);
                if (double.IsNaN(al) || double.IsNaN(at)) continue;
                var (andereBreit, andereHoch) = Kachelmass(anderes);
                // 959 and 539 allow for rounding on tiles that fill the stage.
                if (andereBreit >= 959 && andereHoch >= 539) continue; // bühnenfüllend: ihre Kanten sind die der Bühne
                xZiele.AddRange([al, al + andereBreit / 2, al + andereBreit]);
                yZiele.AddRange([at, at + andereHoch / 2, at + andereHoch]);
            }
            // Each axis snaps on its own, to the target closest to the left edge, centre or right
            // edge.
            if (Fang(new[] { links, links + breit / 2, links + breit }, xZiele) is { verschiebung: var dxEinr, linie: var xFanglinie })
            {
                Canvas.SetLeft(kachel, links + dxEinr);
                FanglinieZeigen(senkrecht: true, xFanglinie);
            }
            if (Fang(new[] { oben, oben + hoch / 2, oben + hoch }, yZiele) is { verschiebung: var dyEinr, linie: var yFanglinie })
            {
                Canvas.SetTop(kachel, oben + dyEinr);
                FanglinieZeigen(senkrecht: false, yFanglinie);
            }
        }

        /// <summary>Der kleinste Versatz einer Kante zu einem Ziel, wenn er höchstens 5 Bildpunkte beträgt — Verschiebung und
        /// die Koordinate, die die Linie meint.</summary>
        private static (double verschiebung, double linie)? Fang(double[] kanten, List<double> ziele)
        {
            (double, double)? bes = null;
            foreach (var kante in kanten)
                foreach (var ziel in ziele)
                {
                    var d = ziel - kante;
                    // Strictly smaller keeps the first equal hit, so ties go to the earlier edge
                    // and target; a gap of exactly 5 still snaps.
                    if (Math.Abs(d) <= 5 && (bes is null || Math.Abs(d) < Math.Abs(bes.Value.Item1)))
                        bes = (d, ziel);
                }
            return bes;
        }
    }
}
