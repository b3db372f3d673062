using Sendezentrale.Twitch;

namespace Sendezentrale.Planung;

/// <summary>Das Ziel, in dem der Sendeplan bei Twitch geführt wird.</summary>
public interface ITwitchplanziel
{
    Task<Twitchzeitplanstand> ZeitplanLesenAsync(CancellationToken abbruch = default);
    /// <summary>
    /// Returns the identifier of the new segment, used by the calls below.
    /// </summary>
    Task<string> WiederkehrendAnlegenAsync(DateTime start, int dauerMinuten, string titel, string kategorieName, CancellationToken abbruch = default);
    /// <summary>
    /// The bool reports whether the segment was updated.
    /// </summary>
    Task<bool> SegmentNachziehenAsync(string kennung, string titel, int dauerMinuten, string kategorieName, CancellationToken abbruch = default);
    /// <summary>
    /// Cancels the next occurrence of the segment.
    /// </summary>
    Task<bool> NaechstesAbsagenAsync(string kennung, CancellationToken abbruch = default);
    /// <summary>
    /// Unlike the others, this has no default cancellation token.
    /// </summary>
    Task SegmentLoeschenAsync(string kennung, CancellationToken abbruch);
    Task UrlaubSetzenAsync(DateTime von, DateTime bis, CancellationToken abbruch = default);
    Task UrlaubAufhebenAsync(CancellationToken abbruch = default);
}
