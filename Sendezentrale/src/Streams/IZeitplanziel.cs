using System.Threading;
using System.Threading.Tasks;

namespace Sendezentrale.Streams;

/// <summary>
/// Ein Ziel, bei dem Streamtermine eingetragen werden.
/// </summary>
public interface IZeitplanziel
{
    /// <summary>Der Name des Ziels.</summary>
    string Name { get; }

    /// <summary>Ob der Zugang gesetzt ist.</summary>
    bool Angemeldet { get; }

    /// <summary>Ob das Ziel Termine zuruecknehmen kann.</summary>
    bool KannAbsagen { get; }

    /// <summary>Die Kennung, unter der das Ziel den Termin kennt.</summary>
    string Kennung(Streamtermin t);

    /// <summary>Die Kennung eintragen.</summary>
    void Kennung(Streamtermin t, string wert);

    /// <summary>Termin anlegen; liefert die Kennung des Termins.</summary>
    Task<string> AnlegenAsync(Streamtermin t, CancellationToken abbruch);

    /// <summary>Termin aendern.</summary>
    Task<bool> AendernAsync(string kennung, Streamtermin t, CancellationToken abbruch);

    /// <summary>Termin zuruecknehmen.</summary>
    Task<bool> LoeschenAsync(string kennung, CancellationToken abbruch);
}
