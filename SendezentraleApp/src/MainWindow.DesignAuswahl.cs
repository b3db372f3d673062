/*
 * Sizes the left design column between the stage and the element list, maps a stage tile's string
 * tag back to its design element, highlights the selected element's tile and opens an element for
 * editing. AuswahlHervorheben uses BuehnenElement to find the tile whose tag resolves to the
 * selected element. It also shares _hervorgehoben and _auswahlRahmen across calls: each call first
 * undoes the previous highlight, then sets both fields again or leaves them null.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Sendezentrale.Overlay;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Row heights and ActualHeight change after layout, so the split is recomputed whenever
        /// the column is resized.
        /// </summary>
        private void DesignLinks_SizeChanged(object sender, SizeChangedEventArgs e) => BuehnenAufteilung();

        /// <summary>
        /// Opening or closing the element tile swaps which row gets the star height, so the split
        /// is recomputed.
        /// </summary>
        private void ElementListeKachel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => BuehnenAufteilung();

        /// <summary>Ist die Elementkachel offen, bekommt die Liste den freien Platz und die Bühne höchstens den Rest, doch
        /// mindestens 180 Pixel; sonst wächst die Bühne.</summary>
        private void BuehnenAufteilung()
        {
            // Returns while any named element is still null, so events raised before they exist do
            // nothing.
            if (DesignLinks is null || BuehnenViewbox is null || ElementListeKachel is null)
                return;
            var kachelAuf = ElementListeKachel.Visibility == Visibility.Visible;
            BuehnenZeile.Height = kachelAuf ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            ListenZeile.Height = kachelAuf ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            // The first two rows hold what sits above the stage and the list; their current height
            // is taken from the list's share.
            var rest = DesignLinks.RowDefinitions[0].ActualHeight + DesignLinks.RowDefinitions[1].ActualHeight;
            // Example: a 900 px column with 120 px in the top rows gives the stage 780 −
            // ListeMindesthoehe, but never less than 180. ActualHeight is 0 before the first
            // layout, so the limit is lifted until then.
            BuehnenViewbox.MaxHeight = kachelAuf && DesignLinks.ActualHeight > 0
                ? Math.Max(180, DesignLinks.ActualHeight - rest - ListeMindesthoehe) : double.PositiveInfinity;
        }

        /// <summary>Ein Element der Bühne aus seiner Kennung: mit Präfix für weitere Elemente, Videos, Fremdoverlays (nach
        /// Nummer) und Ebenen (nach Nummer); «spielzone» ist das Spielelement; sonst nach Kennung, zuerst unter den
        /// Elementen der Bühne.</summary>
        private Designelement? BuehnenElement(Overlaydesign d, string kennung)
        {
            if (kennung.StartsWith(WeiteresTag, StringComparison.Ordinal))
                return Elementliste.Finden(d.Elemente, kennung[WeiteresTag.Length..]);
            if (kennung.StartsWith(VideoTag, StringComparison.Ordinal))
                return Elementliste.Finden(d.Elemente, kennung[VideoTag.Length..]);
            // A non-numeric or out-of-range number yields null instead of throwing.
            if (kennung.StartsWith(FremdTag, StringComparison.Ordinal))
                return int.TryParse(kennung[FremdTag.Length..], out var fremdNr) && fremdNr >= 0 && fremdNr < d.Fremdoverlays.Count
                    ? Fremdelemente.Element(d, d.Fremdoverlays[fremdNr]) : null;
            // Example: "ebene:2" parses 2 and needs at least three layers; the element found is
            // the layer element whose EbenenKennung matches that layer.
            if (kennung.StartsWith("ebene:", StringComparison.Ordinal))
                return int.TryParse(kennung[6..], out var znr) && znr >= 0 && znr < d.Ebenen.Count
                    ? d.Elemente.FirstOrDefault(x => x.IstEbene && x.EbenenKennung == d.Ebenen[znr].Kennung) : null;
            // Layer elements are skipped here, since they are only reachable through the "ebene:"
            // prefix.
            Func<Designelement, bool> passt = kennung == "spielzone" ? e => e.Typ == "spiel" : e => !e.IstEbene && PasstZuKennung(e, kennung);
            // Elements on the stage win over others with the same key; the whole element list is
            // the fallback.
            return BuehnenElemente(d).FirstOrDefault(passt) ?? d.Elemente.FirstOrDefault(passt);
        }

        /// <summary>Die gewählte Kachel hervorheben: ein weißer, leuchtender Rand um sie, solange Schritt 7 offen und ein
        /// Element gewählt ist; die zuvor hervorgehobene Kachel bekommt ihren Stapelplatz zurück.</summary>
        private void AuswahlHervorheben()
        {
            // The old tile gets its normal stacking place back before the reference is dropped;
            // without a chosen design it keeps 1000.
            if (_hervorgehoben is not null && OverlayGewaehlt is { } weg)
                Canvas.SetZIndex(_hervorgehoben, Stapelplatz(weg, _hervorgehoben));
            _hervorgehoben = null;
            if (_auswahlRahmen is not null)
                BuehneBausteine?.Children.Remove(_auswahlRahmen);
            _auswahlRahmen = null;
            // Only after the old frame is gone: with no step 7, design or selection, nothing stays
            // highlighted.
            if (BuehneBausteine is null || _designSchritt != 7 || OverlayGewaehlt is not { } d || ElementAusAuswahl() is not { } el)
                return;
            foreach (var kachel in BuehneBausteine.Children.OfType<Border>())
            {
                if (kachel.Tag is not string kennung || BuehnenElement(d, kennung) is not { } zuordnung || zuordnung != el)
                    continue;
                // Lifts the tile above all others; the frame sits at 1001 just above it.
                Canvas.SetZIndex(kachel, 1000);
                _hervorgehoben = kachel;
                var rand = new Rectangle
                {
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    RadiusX = 7,
                    RadiusY = 7,
                    IsHitTestVisible = false,
                    Margin = new Thickness(-3),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.White, ShadowDepth = 0, BlurRadius = 14, Opacity = 0.9 },
                };
                // The bindings make the frame follow the tile while it is dragged or resized.
                rand.SetBinding(Canvas.LeftProperty, new System.Windows.Data.Binding("(Canvas.Left)") { Source = kachel });
                rand.SetBinding(Canvas.TopProperty, new System.Windows.Data.Binding("(Canvas.Top)") { Source = kachel });
                rand.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = kachel, Converter = Plus6 });
                rand.SetBinding(HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = kachel, Converter = Plus6 });
                Canvas.SetZIndex(rand, 1001); // über der Kachel
                BuehneBausteine.Children.Add(rand);
                _auswahlRahmen = rand;
                // Only the first matching tile is highlighted.
                break;
            }
        }

        /// <summary>Ein Element zum Bearbeiten öffnen: in eine Szene wechseln, die es zeigt, Schritt 7 öffnen und seine Zeile
        /// in der Liste wählen.</summary>
        private void ElementBearbeiten(Overlaydesign d, Designelement el)
        {
            var arbeitsSzene = Arbeitsszene(d);
            // An element without scenes can only be listed when scene-less elements are shown.
            if (el.Szenen.Count == 0)
                _ohneSzeneZeigen = true;
            else
            {
                _ohneSzeneZeigen = false;
                // The working scene is changed only if it does not already show the element, then
                // to the first design scene listing it.
                if (arbeitsSzene is null || !el.InSzene(arbeitsSzene.Kennung))
                {
                    var erste = d.Szenen.FirstOrDefault(s => el.Szenen.Contains(s.Kennung, StringComparer.OrdinalIgnoreCase));
                    if (erste is not null)
                        ArbeitsszeneSetzen(erste);
                }
            }
            // Opening step 7 builds the list; if it is already open, the list is rebuilt for the
            // new scene.
            if (_designSchritt != 7) DesignSchrittZeigen(7);
            else ElementeZeigen();
            // Rows are matched by reference on their Tag, not by name.
            var zeile = ElementListe.Items.OfType<DockPanel>().FirstOrDefault(z => ReferenceEquals(z.Tag, el));
            if (zeile is null) // die Elementliste filtert nach der gewählten Szene
            {
                Melden(Sprache.T("«{0}» steht in keiner Szene dieses Designs.", el.Anzeigename));
                return;
            }
            ElementListe.SelectedItem = zeile;
            ElementListe.ScrollIntoView(zeile);
            BuehneZeigen();
            Melden(Sprache.T("«{0}» — Schritt 4, Elemente.", el.Anzeigename));
        }
    }
}
