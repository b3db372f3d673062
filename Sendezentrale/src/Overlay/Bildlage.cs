namespace Sendezentrale.Overlay;

/// <summary>
/// Die Lage eines Bildes im Bildschirmbild — Drehung und Spiegelung.
/// </summary>
/// <param name="Drehung">Drehung in Grad.</param>
/// <param name="Spiegeln">gespiegelt ↔.</param>
/// <param name="SpiegelnSenkrecht">gespiegelt ↕.</param>
public readonly record struct Bildlage(int Drehung, bool Spiegeln, bool SpiegelnSenkrecht)
{
    /// <summary>Ohne Drehung und ohne Spiegelung — das Ausgangsbild.</summary>
    public bool IstGrundstellung => Drehung == 0 && !Spiegeln && !SpiegelnSenkrecht;

    /// <summary>Lesbarer Anzeigetext der Lage, z.B. <c>90° · gespiegelt ↔</c>.</summary>
    public string Text => IstGrundstellung
        ? Sprachen.Sprache.T("nicht gedreht")
        : string.Join(" · ", new[]
          {
              Drehung != 0 ? $"{Drehung}°" : null,
              Spiegeln ? Sprachen.Sprache.T("gespiegelt ↔") : null,
              SpiegelnSenkrecht ? Sprachen.Sprache.T("gespiegelt ↕") : null
          }.Where(t => t != null));
}
