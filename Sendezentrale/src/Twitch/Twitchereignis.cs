namespace Sendezentrale.Twitch;

/// <summary>Was im Kanal geschieht: Art, wer, was und wann.</summary>
public sealed record Twitchereignis(Ereignisart Art, string Wer, string Was, DateTimeOffset Zeit)
{
    /// <summary>Stufe und Höchststufe eines Hype Trains, falls das Ereignis eine trägt.</summary>
    public (int Stufe, int Hoechst)? Hype { get; init; }

    /// <summary>Die Länge einer Werbepause in Sekunden.</summary>
    public int WerbungSekunden { get; init; }
}
