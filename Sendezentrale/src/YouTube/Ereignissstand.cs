namespace Sendezentrale.YouTube;

/// <summary>Der Zustand einer Sendung beim Rundfunk.</summary>
/// <param name="Zustand">Zeitlicher Zustand der Sendung, etwa 'live', 'liveStarting', 'complete' oder 'revoked'.</param>
/// <param name="StreamId">Kennung des zugewiesenen Streams.</param>
/// <param name="ChatId">Kennung des Live-Chats der Sendung.</param>
public sealed record Sendungsstand(string Zustand, string StreamId, string ChatId)
{
    /// <summary>
    /// Empty state stands for no broadcast, and both Live and Vorbei are false for it.
    /// </summary>
    public static readonly Sendungsstand Keiner = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// "liveStarting" already counts as live, so callers treat the transition phase like a running
    /// broadcast.
    /// </summary>
    public bool Live => Zustand is "live" or "liveStarting";

    /// <summary>
    /// Both a normal end and a withdrawn broadcast count as finished.
    /// </summary>
    public bool Vorbei => Zustand is "complete" or "revoked";
}

/// <summary>Ein Stream des Kanals.</summary>
/// <param name="Kennung">Kennung des Streams.</param>
/// <param name="Name">Anzeigename des Streams.</param>
/// <param name="Zustand">Gemeldeter Zustand.</param>
/// <param name="Gesundheit">Gemeldeter Gesundheitszustand.</param>
public sealed record Kanalstream(string Kennung, string Name, string Zustand, string Gesundheit)
{
    /// <summary>
    /// Only the exact state "active" counts, and comparison is case-sensitive.
    /// </summary>
    public bool Aktiv => Zustand == "active";
}
