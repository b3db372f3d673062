namespace Sendezentrale.Highlights;

/// <summary>Ein Ereignis und die Bereiche, in denen es im Bild gesucht wird.</summary>
public sealed record Suchfeld(Ereignisart Art, IReadOnlyList<Filmabtastung.Feedzone> Bereiche, bool NachDemNamen = false);

/// <summary>
/// Eine Kennung mit den Wörtern, die in den angegebenen Bereichen abgelesen werden.
/// </summary>
public sealed record Ablesefeld(string Kennung, IReadOnlyList<string> Woerter, IReadOnlyList<Filmabtastung.Feedzone> Bereiche);
