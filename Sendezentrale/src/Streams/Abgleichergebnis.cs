using Sendezentrale.Sprachen;

namespace Sendezentrale.Streams;

/// <summary>Was der Abgleich der Termine mit einem Zeitplanziel getan hat.</summary>
public sealed class Abgleichergebnis
{
    public Abgleichergebnis(string ziel) => Ziel = ziel;

    /// <summary>Der Name des Ziels (Twitch, YouTube, Discord …).</summary>
    public string Ziel { get; }
    public int Angelegt { get; set; }
    public int Geaendert { get; set; }
    public int Abgesagt { get; set; }
    public int Entfernt { get; set; }
    /// <summary>Abgelaufene Termine, die das Ziel behält (etwa eine gelaufene Sendung bei YouTube).</summary>
    public int Belassen { get; set; }
    /// <summary>Die Fehlermeldungen, jede einmal, so wie das Ziel sie gab.</summary>
    public List<string> Fehler { get; } = new();

    /// <summary>Zu jeder Meldung die Termine, bei denen sie kam.</summary>
    private readonly Dictionary<string, List<string>> _betroffen = new();

    /// <summary>Vermerkt einen Fehler an einem Termin; dieselbe Meldung steht nur einmal in <see cref="Fehler"/>.</summary>
    public void Vermerken(string termin, string meldung)
    {
        if (!_betroffen.TryGetValue(meldung, out var termine))
        {
            Fehler.Add(meldung);
            _betroffen[meldung] = termine = new List<string>();
        }
        termine.Add(termin);
    }

    public string Text
    {
        get
        {
            // Only counts above zero appear; if none do, the line says there is nothing to do.
            var teile = new List<string>();
            if (Angelegt > 0) teile.Add(Sprache.T("{0} angelegt", Angelegt));
            if (Geaendert > 0) teile.Add(Sprache.T("{0} nachgezogen", Geaendert));
            if (Abgesagt > 0) teile.Add(Sprache.T("{0} abgesagt", Abgesagt));
            if (Entfernt > 0) teile.Add(Sprache.T("{0} entfernt", Entfernt));
            if (Belassen > 0) teile.Add(Sprache.T("{0} gelaufen und belassen", Belassen));
            var kopf = Ziel + ": " + (teile.Count == 0 ? Sprache.T("nichts zu tun") : string.Join(", ", teile));
            return Fehler.Count == 0 ? kopf + "."
                : Sprache.T("{0} — {1} Fehler: {2}", kopf, Fehler.Count, string.Join(" · ", Fehler.Select(f =>
                    _betroffen.TryGetValue(f, out var termine) && termine.Count > 0 ? f + " (" + string.Join(", ", termine) + ")" : f)));
        }
    }
}
