using System.Text.Json.Serialization;
using Sendezentrale.Erkennung;

namespace Sendezentrale.Highlights;

/// <summary>
/// Was das Programm von einem Spiel des Spielers gelernt hat.
/// </summary>
public sealed class Spielwissen
{
    /// <summary>Ein Spiel – die erkannte Menüzeile.</summary>
    public string Spiel { get; set; } = string.Empty;

    /// <summary>
    /// Der Spielername, unter dem dieses Spiel abgelegt ist. <c>null</c> bei Spielen aus einer älteren Fassung.
    /// </summary>
    public string Spielername { get; set; }

    /// <summary>Der Spielername, getrimmt; leer, wenn keiner gesetzt ist.</summary>
    [JsonIgnore]
    public string Name => Spielername?.Trim() ?? string.Empty;

    /// <summary>Die Feedzone dieses Spiels.</summary>
    public Filmabtastung.Feedzone Feedzone { get; set; }

    /// <summary>Die Ranglistenzone dieses Spiels.</summary>
    public Filmabtastung.Feedzone Ranglistenzone { get; set; }

    /// <summary>Die Runden dieses Spiels.</summary>
    public Rundenwoerter Runden { get; set; }

    /// <summary>Der Stand des Umzuges einer alten Fassung.</summary>
    public int Umzug { get; set; }

    /// <summary>Die Zählweise des Spiels.</summary>
    public Zaehlweise Zaehlweise { get; set; }

    /// <summary>
    /// Felder einer früheren Fassung, die keiner Eigenschaft mehr entsprechen.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Frueher { get; set; }

    /// <summary>Die gemerkten Kampfmomente – je einer ein Bild und die Stelle im Film.</summary>
    public List<Beispiel> Beispiele { get; set; } = new();

    /// <summary>Ereignisse, die der Spieler selbst angelegt hat.</summary>
    public List<Ereignisart> Ereignisarten { get; set; } = new();

    /// <summary>Die Markenprüfungen, je Feld.</summary>
    public Dictionary<string, Markenpruefung> Markenpruefungen { get; set; } = new();

    /// <summary>Die Zielpunktzahl des Spiels.</summary>
    public int Ziel { get; set; } = 6;

    /// <summary>
    /// Was die Erkennung an diesem Spiel erkannt hat (<see cref="Sendezentrale.Erkennung.Erkennungsereignis"/>).
    /// </summary>
    public List<Sendezentrale.Erkennung.Erkennungsereignis> Ereignisse { get; set; } = new();
}
