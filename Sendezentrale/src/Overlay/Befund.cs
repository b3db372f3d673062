namespace Sendezentrale.Overlay;

public enum Befundaktion
{
    /// <summary>
    /// Action offered for a finding.
    /// </summary>
    Keine,
    NeuErstellen,
    ZumElement,
}

public enum Befundkorrektur
{
    /// <summary>
    /// Correction that can be applied for a finding.
    /// </summary>
    Keine,
    NeuErstellen,
    AusSzeneNehmen,
    Ausschalten,
    KameraGeraet,
}

public enum Befundstufe
{
    NichtKompatibel,
    Pruefen,
    Angepasst,
}
