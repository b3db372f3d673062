using Sendezentrale.Shorts;

namespace Sendezentrale.App;

/// <summary>
/// Hilfsmethoden rund um Shorts-Ebenen, die im Code verwendet werden.
/// </summary>
internal static class Shortebenenhilfe
{
    /// <summary>
    /// Liefert true fuer Ebenen mit Video und fuer den Abspann.
    /// </summary>
    public static bool IsVideoOderAbspann(this Shortebene e)
        => e.IstVideo || e.Art == "abspann";
}
