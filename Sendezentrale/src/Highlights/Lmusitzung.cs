namespace Sendezentrale.Highlights;

/// <summary>
/// Eine Sitzung aus einer LMU-Ergebnisdatei, gesehen vom eigenen Wagen: Art und Beginn, wer
/// fuhr, die Zwischenfälle und Runden, dazu Startplatz und Rundenzahl des Rennens.
/// </summary>
public sealed class Lmusitzung
{
    public string Datei { get; init; } = string.Empty;

    /// <summary>rennen, quali, training oder aufwaermen.</summary>
    public string Sitzung { get; init; } = string.Empty;

    public DateTime Beginn { get; init; }

    /// <summary>Der gesuchte Name, unter dem der Wagen gefunden wurde; leer, wenn keiner passte.</summary>
    public string Fahrer { get; init; } = string.Empty;

    /// <summary>Alle Fahrer des eigenen Wagens (Fahrerwechsel eingeschlossen).</summary>
    public List<string> AlleFahrer { get; init; } = new();

    public List<Zwischenfall> Zwischenfaelle { get; init; } = new();
    public List<Lmurunde> Runden { get; init; } = new();

    /// <summary>Startplatz im Rennen; 0 außerhalb eines Rennens.</summary>
    public int Startplatz { get; init; }

    /// <summary>Die meisten Runden eines Wagens im Rennen; 0 außerhalb eines Rennens.</summary>
    public int Gesamtrunden { get; init; }
}

/// <summary>
/// Ein Zwischenfall des eigenen Wagens: Sitzungszeit in Sekunden, Kennung der Ereignisart
/// (kontakt, strafe, abflug), der Bericht und bei Berührungen die Stärke (sonst 0).
/// </summary>
public sealed record Zwischenfall(double Sitzungszeit, string Kennung, string Text, double Staerke);
