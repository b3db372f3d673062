namespace Sendezentrale.Highlights;

/// <summary>Ein abgelesenes Bild: Datei, Medienzeit und die darauf gelesenen Zeilen; der Text fügt
/// sie von oben nach unten zusammen.</summary>
public sealed record Rundenmarkenbild(string Datei, double Sekunde,
    IReadOnlyList<Feedzeile> Zeilen)
{
    /// <summary>
    /// Lines sort by their top coordinate, so the text follows screen order, not reading order in
    /// the list.
    /// </summary>
    public string Text => string.Join(" ", Zeilen.OrderBy(z => z.Oben).Select(z => z.Text));
}
