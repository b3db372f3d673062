using System.Text.Json;

namespace Sendezentrale.Overlay;

/// <summary>
/// Eine benannte Aussehensvorlage — nur die Felder, die das Aussehen meinen, nichts von
/// Einsatz, Infozeilen und Elementen.
/// </summary>
public sealed class Aussehensvorlage
{
    public string Name { get; set; } = string.Empty;

    public string Akzent { get; set; } = "#E5231F";

    public string Grundfarbe { get; set; } = "#1B1D22";

    public string Schrift { get; set; } = "#FFFFFF";

    public string Anmutung { get; set; } = "flach";

    public string Schriftart { get; set; } = string.Empty;

    public int Schriftgroesse { get; set; } = 28;

    public double Deckkraft { get; set; } = 0.92;

    /// <summary>Dateiname des Vollformat-Rahmens; leer ohne Rahmen.</summary>
    public string Rahmen { get; set; } = string.Empty;

    /// <summary>
    /// Only the first visible full-area layer counts as the frame; hidden frames are not taken
    /// over.
    /// </summary>
    public static Aussehensvorlage Aus(Overlaydesign d, string name) => new()
    {
        Name = name.Trim(),
        Akzent = d.Akzent,
        Grundfarbe = d.Grundfarbe,
        Schrift = d.Schrift,
        Anmutung = d.Anmutung,
        Schriftart = d.Schriftart,
        Schriftgroesse = d.Schriftgroesse,
        Deckkraft = d.Deckkraft,
        Rahmen = d.Ebenen.FirstOrDefault(e => e.Vollflaechig && e.An)?.Dateiname()
                 ?? string.Empty,
    };

    /// <summary>
    /// Überträgt das Aussehen auf die Szene. Ein Rahmen der Vorlage ersetzt die
    /// vollflächigen Ebenen der Szene.
    /// </summary>
    public void Anwenden(Overlaydesign d)
    {
        d.Akzent = Akzent;
        d.Grundfarbe = Grundfarbe;
        d.Schrift = Schrift;
        d.Anmutung = Anmutung;
        d.Schriftart = Schriftart;
        d.Schriftgroesse = Schriftgroesse;
        d.Deckkraft = Deckkraft;

        // Only the file name is used, so any folder part stored in the template is dropped.
        var datei = Path.GetFileName(Rahmen.Trim());
        if (datei.Length > 0)
        {
            // All full-area layers are removed, including hidden ones, so the new frame ends up as
            // the only one. It is inserted at position 0.
            d.Ebenen.RemoveAll(e => e.Vollflaechig);
            d.Ebenen.Insert(0, Ebene.Vollrahmen(datei));
            // Layers are reconciled only after the frame has been replaced. When the template has
            // no frame, the layers are not touched at all.
            Designmodellumzug.EbenenAbgleichen(d);
        }
    }
}
