namespace Sendezentrale.Einrichtung;

/// <summary>
/// Was ein Sachgebiet hergibt.
/// </summary>
/// <param name="Gebiet">Das Sachgebiet.</param>
/// <param name="Gefuellt">Wie viele seiner Werte gesetzt sind.</param>
/// <param name="Gesamt">Wie viele Werte es umfasst.</param>
/// <param name="Fehlend">Was noch fehlt.</param>
public sealed record Gebietsstand(
    Sachgebiet Gebiet,
    int Gefuellt,
    int Gesamt,
    IReadOnlyList<Einstellungspunkt> Fehlend)
{
    /// <summary>
    /// <c>true</c>, wenn nichts mehr fehlt.
    /// </summary>
    public bool Vollstaendig => Fehlend.Count == 0;
}
