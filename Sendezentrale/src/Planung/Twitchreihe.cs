using System.Globalization;

namespace Sendezentrale.Planung;

/// <summary>Eine Reihe, wie sie auf Twitch stehen soll: ihre Quelle (Wochenplan-Eintrag oder
/// Serie), die Anzeige, der Beginn des nächsten Vorkommens, Dauer, Titel und Kategorie.</summary>
public sealed record Twitchreihe(string Quelle, string Anzeige, DateTime Start, int DauerMinuten, string Titel, string Kategorie)
{
    /// <summary>Läuft die Reihe an diesem Tag? Ohne Angabe an jedem.</summary>
    public Func<DateTime, bool> Gespielt { get; init; } = _ => true;

    /// <summary>Der Beginn als Minute der Woche, ab Montag 00:00.</summary>
    public int MinuteDerWoche => Twitchplanabgleich.MinuteDerWoche(Start);

    /// <summary>Der Platz in der Woche. Ein wiederkehrendes Segment lässt sich nicht verschieben;
    /// ändert er sich, wird es neu angelegt.</summary>
    public string Platz => MinuteDerWoche.ToString(CultureInfo.InvariantCulture);

    /// <summary>Der Stand-Stempel: vorne der Platz, dahinter, was sich nachziehen lässt.</summary>
    public string Stand => string.Join("|", Platz, DauerMinuten.ToString(CultureInfo.InvariantCulture), Titel, Kategorie);
}
