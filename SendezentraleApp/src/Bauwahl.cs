using Sendezentrale.Highlights;

namespace Sendezentrale.App;

/// <summary>
/// Das Ergebnis der Bauwahl: die gewählten Momente und Bauaufträge.
/// </summary>
public sealed record Bauwahl(
    IReadOnlyList<Kampfmoment> Momente,
    IReadOnlyList<Bauauftrag> Auftraege,
    bool ZaehlerQuer = true,
    bool ZaehlerShort = true);
