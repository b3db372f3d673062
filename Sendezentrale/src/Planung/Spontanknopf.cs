using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>Ein Knopf auf der Karte «Spontan»: sein Name und die Vorlage der Sendung, die er ohne
/// Plan startet.</summary>
public sealed class Spontanknopf
{
    /// <summary>Bleibt, auch wenn der Knopf umbenannt oder verschoben wird.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public Streamtermin Vorlage { get; set; } = new();
}
