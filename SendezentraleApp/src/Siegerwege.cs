using Sendezentrale.Planung;

namespace Sendezentrale.App;

/// <summary>
/// Die möglichen Wege, Sieger des abgelaufenen Zeitraums
/// an die Community zu geben.
/// </summary>
/// <param name="Discord">
/// Versand an den Discord-Webhook.
/// </param>
/// <param name="Short">
/// Versand an den <c>Short</c>-Webhook mit den Siegerdaten.
/// </param>
/// <param name="Webseite">
/// Übergabe an die Webseiten-Veröffentlichung.
/// </param>
/// <param name="ShortDa">Liegt ein Short bereit?</param>
public sealed record Siegerwege(
    Func<string, Task> Discord,
    Func<Siegerdaten, string, Task<string>> Short,
    Action<IReadOnlyList<string>> Webseite,
    Func<bool> ShortDa)
{
    /// <summary>
    /// Calls ShortDa anew on every read, so nothing is cached; if ShortDa was passed as null,
    /// reading this throws.
    /// </summary>
    public bool ShortSchonDa => ShortDa() == true;
}
