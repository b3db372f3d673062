namespace Sendezentrale.Shorts;

/// <summary>
/// Eine Marken-Regel eines Designs: Zu jeder Marke (etwa «kill» oder «kontakt») erscheint ein Text
/// der gewählten Textart — der eigene oder, leer, der Vorschlag der Textart.
/// </summary>
public sealed class Shortregel
{
    /// <summary>Die Kennung der Marke aus der Erkennung (klein geschrieben).</summary>
    public string Marke { get; set; } = string.Empty;

    /// <summary>Die Textart aus dem Shortkatalog.</summary>
    public string Textart { get; set; } = string.Empty;

    /// <summary>Ausgeschaltete Regeln bringen keinen Text.</summary>
    public bool An { get; set; } = true;

    /// <summary>Der eigene Text mit Platzhaltern; leer = der Vorschlag der Textart. Felder mit | getrennt.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Wie lange der Text steht, in Sekunden (mindestens 0,8).</summary>
    public double Dauer { get; set; } = 2.5;

    /// <summary>Wie viele Sekunden der Text vor der Marke erscheint.</summary>
    public double Vorlauf { get; set; }

    /// <summary>Eine eigene Kopie — alle Felder sind Texte, Zahlen oder Schalter.</summary>
    public Shortregel Kopie() => (Shortregel)MemberwiseClone();
}
