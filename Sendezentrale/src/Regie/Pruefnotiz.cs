namespace Sendezentrale.Regie;

/// <summary>
/// Die Notiz zur Prüfung einer Aufnahme (<see cref="Streampruefablage"/>): die Zahlen der
/// jüngsten Prüfung, die Kennungen ihrer Befunde und was davon abgehakt ist.
/// </summary>
public sealed class Pruefnotiz
{
    /// <summary>Die geprüfte Aufnahme.</summary>
    public string Datei { get; set; } = string.Empty;

    /// <summary>Wann die Aufnahme lief.</summary>
    public DateTime Aufnahmezeit { get; set; }

    /// <summary>Wann zuletzt geprüft wurde.</summary>
    public DateTime Geprueft { get; set; }

    /// <summary>Wie viele Befunde eine Abweichung waren.</summary>
    public int Fehler { get; set; }

    /// <summary>Wie viele Befunde nur Hinweise waren.</summary>
    public int Hinweise { get; set; }

    /// <summary>Die Messwerte der Prüfung.</summary>
    public Messwerte Werte { get; set; } = new(null, null, null, null);

    /// <summary>Die Kennungen der Befunde der jüngsten Prüfung.</summary>
    public List<string> Befunde { get; set; } = new();

    /// <summary>Der knappste freie Plattenplatz in GB, den die OBS-Ampel während der Aufnahme sah.</summary>
    public double? PlatteMinGb { get; set; }

    /// <summary>Je Befundkennung die abgehakten Schritte (ab 0).</summary>
    public Dictionary<string, List<int>> Haken { get; set; } = new();

    /// <summary>Die Befunde, deren Schritte alle abgehakt sind.</summary>
    public List<string> Erledigt { get; set; } = new();
}
