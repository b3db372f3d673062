using System.Threading;
using System.Threading.Tasks;

namespace Sendezentrale.Streams;

/// <summary>
/// Anmeldung eines Dienstes über einen Gerätecode.
/// </summary>
public interface IGeraeteanmeldung
{
    /// <summary>Startet die Geraete-Anmeldung.</summary>
    Task<Geraetecode> AnmeldungStartenAsync(CancellationToken abbruch = default);

    /// <summary>Schliesst die Anmeldung ab.</summary>
    Task<string> AnmeldungAbschliessenAsync(Geraetecode code, CancellationToken abbruch = default);
}
