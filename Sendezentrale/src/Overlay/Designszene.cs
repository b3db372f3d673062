using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Overlay;

/// <summary>Eine Szene des Szenenstapels: Name, Rolle, Layout, Uebergang, Taste und Zeiten.</summary>
public sealed class Designszene
{
    /// <summary>Kurze Maschinen-Kennung, bleibt ueber Umbenennungen hinweg gleich.</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N")[..8];

    public string Name { get; set; } = string.Empty;

    /// <summary>Die Aufgabe in der Sendung: bild/start/intro/live/pause/ende oder frei.</summary>
    public string Rolle { get; set; } = Szenenrollen.Frei;

    /// <summary>Der Layout-Schluessel dieser Szene.</summary>
    public string Layout { get; set; } = string.Empty;

    public int Sekunden { get; set; } = 0;

    public int NachSekunden { get; set; } = 30;

    public string Uebergang { get; set; } = string.Empty;

    public string Taste { get; set; } = string.Empty;

    /// <summary>
    /// Computed and not serialized; true only for a named, free-role scene that is marked for live
    /// use.
    /// </summary>
    [JsonIgnore]
    public bool Eingeplant
        => ImLive && string.Equals(Rolle, Szenenrollen.Frei, StringComparison.OrdinalIgnoreCase) && Name.Trim().Length > 0;

    public bool ImLive { get; set; } = false;

    /// <summary>Alle wie viele Minuten die Ansage wiederholt wird (0 = nur einmal).</summary>
    public int AlleMinuten { get; set; } = 0;

    /// <summary>Die Dauer des Uebergangs in Millisekunden.</summary>
    public int UebergangMs { get; set; } = 0;

    /// <summary>
    /// Shallow copy, so the copy keeps the same Kennung as the original.
    /// </summary>
    public Designszene Kopie() => (Designszene)MemberwiseClone();

    public override string ToString() => Name + " (" + Sprachen.Sprache.T(Szenenrollen.Text(Rolle)) + ")";
}
