/*
 * Renders the layer of a design as a still image at time t inside one 1080 by 1920 Edge window.
 * The window is started by the first call and reused by later ones. A semaphore lets only one call
 * use the window at a time. The first call also writes sofort.html with its plan into the folder
 * and loads it; after that, each call only hands its plan and time to window.sofort. A failed
 * render throws the window away, so the next call starts a fresh one.
 */
using System.Globalization;

namespace Sendezentrale.Shorts;

/// Die Ebene einer Gestaltung als Standbild zu einem Zeitpunkt, gerechnet in
/// einem einmal gestarteten Edge-Fenster.
public sealed class Shortsofortbild : IAsyncDisposable
{
    public Shortsofortbild(string ordner)
    {
        _ordner = ordner;
        _schloss = new SemaphoreSlim(1, 1);
    }

    /// Ein Bild der Ebene zum Zeitpunkt t im angegebenen Maßstab.
    public async Task<byte[]> BildAsync(Shortgestaltung g, double laenge, double t, double massstab,
        CancellationToken abbruch = default)
    {
        // If the wait is cancelled, it throws before the try, so Release is never reached for a
        // slot that was never taken.
        await _schloss.WaitAsync(abbruch);
        try
        {
            var plan = Shortebenenbau.PlanJson(g, laenge);
            // The page is written only when the window starts, so its embedded plan is the one
            // from the first call. Later plans arrive only through window.sofort.
            if (_edge is null)
            {
                Directory.CreateDirectory(_ordner);
                var seite = Path.Combine(_ordner, "sofort.html");
                await File.WriteAllTextAsync(seite, Shortebenenbau.Seite(plan), abbruch);

                _edge = await Edgesteuerung.StartenAsync(1080, 1920, abbruch);
                await _edge.LadenAsync(new Uri(seite).AbsoluteUri, abbruch);
            }

            try
            {
                // The invariant culture keeps a decimal point in the script, so 1.5 stays 1.5
                // rather than becoming 1,5 under a German culture.
                await _edge.AuswertenAsync(
                    $"window.sofort({plan}, {t.ToString(CultureInfo.InvariantCulture)})", abbruch);
                return await _edge.BildAsync(massstab, abbruch);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                try { await _edge.DisposeAsync(); } catch (Exception) { /* totes Fenster noch abbauen */ }
                _edge = null;
                throw;
            }
        }
        finally
        {
            _schloss.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the semaphore keeps the window from being torn down while a render is still
        // using it.
        await _schloss.WaitAsync();
        try
        {
            if (_edge is not null) await _edge.DisposeAsync();
            _edge = null;
        }
        finally
        {
            _schloss.Release();
        }
    }

    private string _ordner;
    private readonly SemaphoreSlim _schloss;
    private Edgesteuerung? _edge;
}
