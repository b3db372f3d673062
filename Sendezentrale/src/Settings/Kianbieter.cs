namespace Sendezentrale.Settings;

/// <summary>
/// Welcher KI-Anbieter Fragen beantwortet.
/// </summary>
public enum Kianbieter
{
    /// <summary>
    /// Gemini is zero, so an unset provider field defaults to Gemini.
    /// </summary>
    Gemini,
    Claude,
}
