namespace Sendezentrale.Twitch;

/// <summary>
/// Die bei einem Abruf der Kanal-Daten erhaltenen Leitstand-Werte.
/// Bis auf <see cref="Live"/> alle optional: ein erfolgreicher Abruf beantwortet nicht jede Einzelfrage - die
/// zugehörige Anzeige bleibt dann leer.</summary>
public sealed record Leitstandwerte
{
    /// <summary>
    /// Live is the only value that every successful fetch sets. A null in any other member means
    /// the fetch did not answer that question, and its display stays empty.
    /// </summary>
    public bool Live { get; init; }
    public DateTimeOffset? Beginn { get; init; }
    public int? Zuschauer { get; init; }
    public int? Follower { get; init; }
    public int? Abos { get; init; }
    public int? AboPunkte { get; init; }
    public DateTimeOffset? NaechsteWerbung { get; init; }
    public int? VorrollFreiSekunden { get; init; }
    public int? Verschiebbar { get; init; }
    public DateTimeOffset? WerbungLaeuftBis { get; init; }
    public int? Chatter { get; init; }

    public string? ZielTitel { get; init; }
    public int? ZielStand { get; init; }
    public int? ZielZiel { get; init; }
    public int? HypeStufe { get; init; }
    public int? HypeProzent { get; init; }

    /// <summary>
    /// BitrateKbit, VerloreneProzent and Ausgabe stay null when no health values were received.
    /// </summary>
    public double? BitrateKbit { get; init; }
    public double? VerloreneProzent { get; init; }
    public string? Ausgabe { get; init; }
}
