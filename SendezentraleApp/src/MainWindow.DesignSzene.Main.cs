/*
 * Lists the scenes of the selected overlay design, keeps the working stage scene in step with the
 * list selection, and fills the edit fields and a hint for the selected scene. SzenenZeigen
 * rebuilds the rows with Szenenzeile, whose Tag carries each scene, and selects the working scene
 * found by Arbeitsszene. It then reads the selection back through SzeneAusAuswahl and calls
 * SzeneFelderZeigen. Both methods raise _szeneWirdGesetzt while they set controls from code and
 * lower it in finally, even when an exception is thrown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

public partial class MainWindow
{
    // The lists hold rows whose Tag carries the scene or element.
    private Sendezentrale.Overlay.Designszene? SzeneGewaehlt => SzeneAusAuswahl();
    private Sendezentrale.Overlay.Designelement? ElementGewaehlt => ElementAusAuswahl();

    /// <summary>Die Szene, mit der gearbeitet wird — die der Bühne, solange sie noch zum Design gehört.</summary>
    private Sendezentrale.Overlay.Designszene? Arbeitsszene(Sendezentrale.Overlay.Overlaydesign d) =>
        Sendezentrale.Overlay.Szenenliste.Finden(d.Szenen, _buehnenSzene)
        ?? Sendezentrale.Overlay.Szenenliste.Gueltige(d.Szenen, "live")
        ?? d.Szenen.FirstOrDefault();

    /// <summary>
    /// The stage scene is stored by Kennung first, so BuehnenmodusAusSzene runs after _buehnenSzene
    /// already names the new scene.
    /// </summary>
    private void ArbeitsszeneSetzen(Sendezentrale.Overlay.Designszene s)
    {
        _buehnenSzene = s.Kennung;
        BuehnenmodusAusSzene(s);
    }

    private void SzenenZeigen()
    {
        if (DesignSzenenListe is null || OverlayGewaehlt is not { } d) return;
        // The old stage scene is kept so the stage is redrawn only when the working scene has
        // really changed.
        var bisher = _buehnenSzene;
        _szeneWirdGesetzt = true;
        try
        {
            // The role box is filled only once, while it is empty, with the translated display
            // texts that SzeneFelderZeigen later selects by.
            if (SzeneRolle.Items.Count == 0)
                foreach (var (_, anzeige) in Sendezentrale.Overlay.Szenenrollen.Alle) SzeneRolle.Items.Add(Sprache.T(anzeige));
            var stand = Arbeitsszene(d)?.Kennung;
            // Setting ItemsSource to null first forces the list to drop its old rows, even though
            // a new list is assigned anyway.
            DesignSzenenListe.ItemsSource = null;
            DesignSzenenListe.ItemsSource = d.Szenen.Select(Szenenzeile).ToList();
            // FindIndex gives -1 when no working scene exists or it is not in the list, which
            // leaves the list without a selection, so the working scene is not reset on the next
            // line.
            DesignSzenenListe.SelectedIndex = d.Szenen.FindIndex(s => s.Kennung == stand);
            if (SzeneAusAuswahl() is { } s) ArbeitsszeneSetzen(s);
        }
        finally { _szeneWirdGesetzt = false; }
        // This runs after the flag is lowered, so redrawing the stage happens outside the
        // programmatic update.
        if (_buehnenSzene != bisher) BuehneZeigen();
        SzeneFelderZeigen();
        DesignStandZeigen();
    }

    private object Szenenzeile(Sendezentrale.Overlay.Designszene s)
    {
        var d = OverlayGewaehlt!;
        // A row counts as the default when it is the scene Gueltige returns for its role; it is
        // then drawn with AccentBrush instead of MutedBrush.
        var vorgabe = Sendezentrale.Overlay.Szenenliste.Gueltige(d.Szenen, s.Rolle) == s;
        var variante = Sendezentrale.Overlay.Szenenliste.IstVariante(d.Szenen, s);
        var zeile = new DockPanel();
        zeile.Tag = s;
        zeile.Children.Add(new TextBlock
        {
            Text = Sprache.T(Sendezentrale.Overlay.Szenenrollen.Text(s.Rolle))
                 + (vorgabe && variante ? "  ★" : string.Empty) + (s.Eingeplant ? "  ⏱" : string.Empty),
            Foreground = (Brush)FindResource(vorgabe ? "AccentBrush" : "MutedBrush"),
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center, MinWidth = 90
        });
        // The role text just added (index ^1) is docked right. The name added next is the last
        // child, so it fills the remaining width and is trimmed with an ellipsis.
        DockPanel.SetDock(zeile.Children[^1], Dock.Right);
        zeile.Children.Add(new TextBlock { Text = s.Name, Foreground = (Brush)FindResource("TextBrush"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return zeile;
    }

    private void SzeneFelderZeigen()
    {
        if (SzeneHinweis is null || OverlayGewaehlt is not { } d) return;
        var s = SzeneAusAuswahl();
        _szeneWirdGesetzt = true;
        try
        {
            // The role is selected by its translated text, matching the items added in
            // SzenenZeigen. A null scene clears the selection.
            SzeneRolle.SelectedItem = s is null ? null : Sprache.T(Sendezentrale.Overlay.Szenenrollen.Text(s.Rolle));
            SzeneSekunden.Text = s?.Sekunden.ToString() ?? string.Empty;
            SzeneImLive.IsChecked = s?.ImLive ?? false;
            SzeneNach.Text = s?.NachSekunden.ToString() ?? string.Empty;
            // Zero minutes shows as an empty field rather than "0"; UebergangMs below follows the
            // same rule.
            SzeneAlle.Text = s is not null && s.AlleMinuten > 0 ? s.AlleMinuten.ToString() : string.Empty;
            UebergangsauswahlFuellen();
            // Items are matched on their Tag against Uebergang, with an empty string for none. If
            // nothing matches, the first item is taken, so UebergangsauswahlFuellen must leave at
            // least one item in the box.
            SzeneUebergang.SelectedItem = SzeneUebergang.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == (s?.Uebergang ?? string.Empty)) ?? SzeneUebergang.Items[0];
            SzeneUebergangMs.Text = s is not null && s.UebergangMs > 0 ? s.UebergangMs.ToString() : string.Empty;
            SzeneTaste.Text = s?.Taste ?? string.Empty;
        }
        finally { _szeneWirdGesetzt = false; }
        // The overlay fields are filled after the flag is lowered and also when no scene is
        // selected.
        EinblendfelderZeigen(s);
        if (s is null) { SzeneHinweis.Text = "Keine Szene gewählt."; return; }
        var varianten = Sendezentrale.Overlay.Szenenliste.Varianten(d.Szenen, s.Rolle);
        var vorgabe = Sendezentrale.Overlay.Szenenliste.Gueltige(d.Szenen, s.Rolle) == s;
        // Example: a role with three variants whose default is selected reads "… 2 weitere
        // Variante(n) darunter". Any other variant names varianten[0] instead.
        SzeneHinweis.Text = varianten.Count > 1
            ? (vorgabe ? Sprache.T("Diese Szene ist die Vorgabe ihrer Rolle — mit ihr sendet die Regie. {0} weitere Variante(n) darunter.", varianten.Count - 1)
                       : Sprache.T("Eine Variante von «{0}». Schieb sie nach oben, damit die Regie sie nimmt.", varianten[0].Name))
            : Sprache.T("Die einzige Szene der Rolle «{0}».", Sprache.T(Sendezentrale.Overlay.Szenenrollen.Text(s.Rolle)));
        var elemente = Sendezentrale.Overlay.Elementliste.InSzene(d.Elemente, s.Kennung).Count;
        // Scenes of the role "bild" get no element count; all other roles warn when no element
        // lies in them.
        if (s.Rolle != "bild")
            SzeneHinweis.Text += elemente == 0 ? Sprache.T(" ⚠ In ihr liegt noch kein Element — sie bliebe im Stream leer.")
                                               : Sprache.T(" In ihr liegen {0} Element(e).", elemente);
    }
}
