namespace Sendezentrale.Planung;

/// <summary>Eine Zeile der Fahrerliste in einem Lauf: wer, mit welchem Auto, und was in der Wertung
/// herauskam.</summary>
public sealed class Fahrerlauf
{
    public string Schluessel { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>Das Team gehört zum Fahrer, nicht zum Auto.</summary>
    public string Team { get; set; } = string.Empty;
    public string Auto { get; set; } = string.Empty;
    /// <summary>"ziel" oder "dnf".</summary>
    public string Status { get; set; } = "ziel";
    /// <summary>
    /// Double rather than int, so fractional points can be stored.
    /// </summary>
    public double Punkte { get; set; }
    /// <summary>
    /// Null when the driver has no classified position in this run.
    /// </summary>
    public int? Platz { get; set; }
    public bool Pole { get; set; }
    public bool SchnellsteRunde { get; set; }
}
