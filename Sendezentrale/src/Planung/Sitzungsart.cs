namespace Sendezentrale.Planung;

/// <summary>
/// Die Werte der Sitzungsart.
/// </summary>
public static class Sitzungsart
{
    /// <summary>
    /// These string values are the session types; compare them exactly, including lowercase.
    /// </summary>
    public const string Rennen = "rennen";
    public const string Quali = "quali";
    public const string Training = "training";
    public const string Aufwaermen = "aufwaermen";
}
