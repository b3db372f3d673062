using System.Threading.Tasks;
using System.Windows;
using Sendezentrale.Sprachen;
using Sendezentrale.Twitch;

namespace Sendezentrale.App;

/// <summary>Hauptfenster – eine einzelne Anzeige aller Leitwartendaten.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Verschiebt die nächste Werbung und übernimmt den neuen Zeitpunkt und die
    /// verbleibenden Verschiebungen in die Leitstandwerte. Liefert die Meldung
    /// für die Anzeige.
    /// </summary>
    private async Task<string> WerbungVerschiebenAsync(Twitchdienst t)
    {
        var werte = await t.WerbungVerschiebenAsync();
        // A missing new break time keeps the previous one, but the remaining count is always
        // replaced, even by null.
        _twitchWerte = _twitchWerte with
        {
            NaechsteWerbung = werte.NaechsteWerbung ?? _twitchWerte.NaechsteWerbung,
            Verschiebbar = werte.Verschiebbar,
        };

        // Without a new time the message stays bare, even when a remaining count is known.
        if (werte.NaechsteWerbung is not { } naechste)
            return "verschoben";

        // Converted to local time first so HH:mm shows the panel's wall-clock time.
        var zeile = Sprache.T("verschoben — nächste um {0:HH:mm}", naechste.ToLocalTime());
        var rest = werte.Verschiebbar is { } anzahl
            ? Sprache.T(", noch {0}× verschiebbar", anzahl)
            : string.Empty;
        return zeile + rest;
    }
}
