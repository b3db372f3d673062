namespace Sendezentrale.Twitch;

/// <summary>
/// Der gelesene Zeitplan eines Kanals: Segmente, Urlaub, ob er vollständig gelesen wurde
/// und bis wann gelesen wurde.
/// </summary>
public sealed record Twitchzeitplanstand(List<Twitchsegment> Segmente, Twitchurlaub? Urlaub, bool Vollstaendig,
    DateTimeOffset? GelesenBis)
{
    /// <summary>
    /// Ein leerer, vollständiger Zeitplan ohne Urlaub.
    /// </summary>
    public static Twitchzeitplanstand Leer { get; } = new Twitchzeitplanstand(new List<Twitchsegment>(), null, true, null);
}
