namespace Sendezentrale.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Overlay;
using Sendezentrale.Sprachen;

public partial class MainWindow
{
    /// <summary>Die fremde Browserquelle des gewählten Elements «Fremde Browserquelle» anzeigen;
    /// die Liste wird aufgebaut, wenn sie noch leer ist.</summary>
    private void FremdelementZeigen(Overlaydesign d, Designelement? el)
    {
        // The controls can still be null while the window is being built.
        if (ElementTeilFremd is null || FremdListe is null) return;
        var fremd = el is not null && el.Typ == "fremd";
        ElementTeilFremd.Visibility = fremd ? Visibility.Visible : Visibility.Collapsed;
        if (!fremd) return;
        // The filter below reads this field, so it must be set before the view is refreshed.
        _fremdGezeigt = el!.Fremd;
        if (FremdListe.ItemsSource is null) FremdZeigen(d);
        var ansicht = CollectionViewSource.GetDefaultView(_fremd);
        // The list shows only the row of the selected element's block.
        ansicht.Filter = o => o is Fremdoverlay f && f.Kennung == _fremdGezeigt;
        ansicht.Refresh();
        FremdHinweisZeigen();
    }

    private Fremdoverlay? FremdGezeigt() => _fremd.FirstOrDefault(f => f.Kennung == _fremdGezeigt);

    private void FremdVorgabeRaceLab_Click(object sender, RoutedEventArgs e) => FremdVorgabe(Fremdoverlayvorlagen.RaceLab());
    private void FremdVorgabeGoFast_Click(object sender, RoutedEventArgs e) => FremdVorgabe(Fremdoverlayvorlagen.GoFast());
    private void FremdVorgabeLmuDash_Click(object sender, RoutedEventArgs e) => FremdVorgabe(Fremdoverlayvorlagen.LmuDash());

    /// <summary>Ein genannter Anbieter statt geratener Zahlen: die mitgelieferte Adresse übernehmen;
    /// ein leerer oder vorgegebener Name wird der des Anbieters.</summary>
    private void FremdVorgabe(Fremdoverlay vorlage)
    {
        if (FremdGezeigt() is not { } f || OverlayGewaehlt is not { } d) return;
        f.Adresse = vorlage.Adresse;
        // Only an empty name or the default name is replaced; a name set by the user is kept.
        if (f.Name.Trim().Length == 0 || f.Name.StartsWith("Fremdes Overlay", StringComparison.Ordinal))
            f.Name = vorlage.Name;
        if (Fremdelemente.Element(d, f) is { } el && (el.Name.Trim().Length == 0 ||
            el.Name.StartsWith("Fremdes Overlay", StringComparison.Ordinal)))
        {
            el.Name = vorlage.Name;
            ElementName.Text = el.Name;
        }
        // Items are changed in place, so the view needs a refresh to show the new name and
        // address.
        CollectionViewSource.GetDefaultView(_fremd).Refresh();
        Fremd_Changed(this, new RoutedEventArgs());
        Melden(Sprache.T("Adresse von {0} eingetragen — läuft das Programm, steht es gleich im Overlay.", vorlage.Name));
    }

    /// <summary>Ein Element «Fremde Browserquelle» anlegen: der Block aus der Vorlage oder mit
    /// einer neuen Adresse, dazu die Elemente in den genannten Szenen.</summary>
    private Designelement FremdelementAnlegen(Overlaydesign d, IEnumerable<string> szenen, Fremdoverlay? vorlage = null)
    {
        // Pending field values are written to the design first, so creating the block does not
        // lose them.
        OverlayAusFeldern(d);
        // The default address has no port on purpose; it stays to be completed or filled from a
        // preset.
        var f = vorlage ?? new Fremdoverlay { Name = "Fremdes Overlay", Adresse = "http://localhost:" };
        f.An = true;
        var element = Fremdelemente.Anlegen(d, f, szenen);
        FremdZeigen(d);
        return element;
    }

    /// <summary>Ein Element «Fremde Browserquelle» entfernt: der Block des Designs geht mit,
    /// samt seiner Zeile in der Liste.</summary>
    private void FremdelementEntfernt(Overlaydesign d, Designelement el)
    {
        if (el.Typ != "fremd") return;
        d.Fremdoverlays.RemoveAll(f => f.Kennung == el.Fremd);
        // A copy of the matches is taken, because removing while enumerating the collection would
        // throw.
        foreach (var f in _fremd.Where(f => f.Kennung == el.Fremd).ToList())
            _fremd.Remove(f);
    }
}
