using Sendezentrale.Sprachen;

namespace Sendezentrale.Planung;

/// <summary>Ergebnis eines Twitch-Wochenplan-Laufs.</summary>
public sealed class Twitchplanergebnis
{
    public int Angelegt { get; set; }
    public int Nachgezogen { get; set; }
    public int Abgesagt { get; set; }
    public int Entfernt { get; set; }
    public List<string> Fehler { get; } = new();
    public bool DatenGeaendert { get; set; }
    public string Urlaub { get; set; } = string.Empty;

    public string Text
    {
        get
        {
            // Only counts above zero appear; if none do, the line says there is nothing to do.
            List<string> teile = new();
            if (Angelegt > 0) teile.Add(Sprache.T("{0} angelegt", Angelegt));
            if (Nachgezogen > 0) teile.Add(Sprache.T("{0} nachgezogen", Nachgezogen));
            if (Abgesagt > 0) teile.Add(Sprache.T("{0} abgesagt", Abgesagt));
            if (Entfernt > 0) teile.Add(Sprache.T("{0} entfernt", Entfernt));
            // An empty holiday note adds nothing, so Urlaub must never be null.
            if (Urlaub.Length > 0) teile.Add(Sprache.T("Urlaub {0}", Urlaub));
            string kopf = Sprache.T("Twitch (wöchentlich): {0}", teile.Count == 0 ? Sprache.T("nichts zu tun") : string.Join(", ", teile));
            // Without errors the line ends in a period; otherwise the head line is followed by the
            // error count and all messages joined with " · ", and no period is added.
            return Fehler.Count == 0 ? kopf + "."
                : Sprache.T("{0} — {1} Fehler: {2}", kopf, Fehler.Count, string.Join(" · ", Fehler));
        }
    }
}
