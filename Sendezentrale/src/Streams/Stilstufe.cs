namespace Sendezentrale.Streams;

/// <summary>
/// Die Stufe eines Hinweistextes.
/// </summary>
public enum Stilstufe
{
    /// <summary>
    /// Hinweis is zero, so an unset Stilstufe defaults to a plain hint.
    /// </summary>
    Hinweis,
    Warnung,
}
