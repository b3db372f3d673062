namespace Sendezentrale.Regie;

/// <summary>Was der Regiemitschnitt aus seinem Logplatz erkennen lässt.</summary>
public sealed class Regiefakten
{
    /// <summary>Wann das Programm den OBS-Stopp angefordert hat.</summary>
    public DateTime? StoppAngefordert { get; set; }

    /// <summary>Ob OBS noch hing und gewaltsam beendet werden musste.</summary>
    public bool ObsHing { get; set; }

    /// <summary>Die Dateien, die im Logplatz fehlten.</summary>
    public List<string> FehlendeDateien { get; } = new();
}
