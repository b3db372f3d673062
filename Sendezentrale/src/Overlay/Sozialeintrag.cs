namespace Sendezentrale.Overlay;

/// <summary>
/// Ein Kanal der Sozial-Zeile: die Plattform (eine Kennung aus <see cref="Sozialplattformen"/>)
/// und der Name dort.
/// </summary>
public sealed class Sozialeintrag
{
    /// <summary>Die Kennung der Plattform, etwa „twitch“ oder „youtube“.</summary>
    public string Plattform { get; set; } = string.Empty;

    /// <summary>Der Name auf der Plattform, so wie er in der Sozial-Zeile steht.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Eine eigene Kopie des Eintrags.</summary>
    public Sozialeintrag Kopie() => new() { Plattform = Plattform, Name = Name };
}
