namespace Sendezentrale.Overlay;

public enum Videorolle
{
    /// <summary>
    /// Role of a video in the stream flow.
    /// </summary>
    Unbekannt,
    Intro,
    IntroSchlussbild,
    Pause,
    Outro,
    OutroSchlussbild,
}
