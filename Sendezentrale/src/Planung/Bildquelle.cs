namespace Sendezentrale.Planung;

public static class Bildquelle
{
    /// <summary>
    /// Empty string selects the default image source.
    /// </summary>
    public const string Vorgabe = "";
    public const string Fest = "fest";
    public const string Strecke = "strecke";
    public const string Ki = "ki";
}
