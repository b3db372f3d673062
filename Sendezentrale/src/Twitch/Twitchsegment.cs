namespace Sendezentrale.Twitch;

/// <summary>
/// Ein Segment im Zeitplan mit Kennung, Beginn, Ende, Titel, Kategorie und den Markierungen
/// für wiederkehrende und abgesagte Sendungen.
/// </summary>
public sealed record Twitchsegment(string Kennung, DateTimeOffset Beginn, DateTimeOffset Ende, string Titel,
    bool Wiederkehrend, bool Abgesagt, string Kategorie)
{
    /// <summary>
    /// Der Stamm der Kennung, ermittelt vom Dienst.
    /// </summary>
    public string Stamm => Twitchdienst.Segmentstamm(Kennung);
}
