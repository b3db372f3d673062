using System.Text.Json.Serialization;

namespace Sendezentrale.Shorts;

/// <summary>
/// Ein Text im Short: Textart, Wortlaut, Zeitraum in Sekunden des Schnitts und Lage (Mitte in
/// Prozent des Bildes), dazu Schriftfaktor und die Art, wie er erscheint und betont wird. Texte aus
/// Regeln tragen <see cref="Auto"/>; ein weggenommener automatischer Text bleibt mit <see cref="Weg"/>
/// als Merkzeichen stehen, damit die Regeln ihn nicht wiederbringen.
/// </summary>
public sealed class Shorttext
{
    /// <summary>Die Vorsilbe der Textart eines Aufklebers («kl:konfetti»).</summary>
    public const string Aufklebervorsilbe = "kl:";

    /// <summary>Die Textart aus dem Shortkatalog oder «kl:» und der Aufkleber.</summary>
    public string Art { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>Beginn in Sekunden.</summary>
    public double Von { get; set; }

    /// <summary>Ende in Sekunden.</summary>
    public double Bis { get; set; }

    /// <summary>Mitte waagrecht in Prozent des Bildes.</summary>
    public double X { get; set; } = 50;

    /// <summary>Mitte senkrecht in Prozent des Bildes.</summary>
    public double Y { get; set; } = 56;

    /// <summary>Faktor für die Schrift (1 = wie die Textart).</summary>
    public double Groesse { get; set; } = 1;

    /// <summary>Wie der Text erscheint; leer = wie die Textart.</summary>
    public string Ein { get; set; } = string.Empty;

    /// <summary>Wie der Text betont wird; leer = wie die Textart, «-» = gar nicht.</summary>
    public string Bet { get; set; } = string.Empty;

    /// <summary>Aus einer Regel entstanden (nicht von Hand).</summary>
    public bool Auto { get; set; }

    /// <summary>Ein automatischer Text, den der Nutzer weggenommen hat.</summary>
    public bool Weg { get; set; }

    /// <summary>Ein Aufkleber statt eines Textes.</summary>
    [JsonIgnore]
    public bool IstAufkleber => Art.StartsWith(Aufklebervorsilbe, StringComparison.Ordinal);

    /// <summary>Eine eigene Kopie — alle Felder sind Texte, Zahlen oder Schalter.</summary>
    public Shorttext Kopie() => (Shorttext)MemberwiseClone();
}
