namespace Sendezentrale.Overlay;

/// <summary>
/// Ein Designvorschlag: Akzent, Grundfarbe, Schrift und Anmutung mit einer Begruendung.
/// </summary>
public sealed record Designvorschlag(string Akzent, string Grundfarbe, string Schrift, string Anmutung, string Begruendung)
{
    /// <summary>Uebertraegt den Vorschlag ins Design.</summary>
    public void Anwenden(Overlaydesign d)
    {
        // The Begruendung is not stored in the design; only the four look values are written.
        d.Akzent = Akzent;
        d.Grundfarbe = Grundfarbe;
        d.Schrift = Schrift;
        d.Anmutung = Anmutung;
    }
}
