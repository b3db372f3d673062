using System.Text.Json.Serialization;

namespace Sendezentrale.Regie;

/// <summary>Eine Szene in OBS. <paramref name="Reihe"/> ist ihre Position in der Reihenfolge.</summary>
public sealed record Szene(string Name, int Reihe);

/// <summary>Eine Quelle in einer bestimmten Szene.</summary>
public sealed record Quelle(int Kennung, string Name, string Art, bool Sichtbar);

/// <summary>Eine Tonquelle im Mix (Mikrofon, Gerät, Medien …).</summary>
public sealed record Tonquelle(string Name, bool Stumm, double Dezibel);

/// <summary>Eine Aufnahme- oder Streamingausgabe.</summary>
public sealed record Ausgang(string Name, string Art, bool Aktiv);

/// <summary>
/// Der Stand einer Aufnahme- oder Streamingausgabe: ob sie läuft, wie lange, wieviel gesendet wurde, wieviele
/// Bilder verloren gingen und wie stark das Netz staut.
/// </summary>
public sealed record Ausgangsstand(
    bool Aktiv, string Zeit, long Bytes, int VerloreneBilder, int Bilder, double Stau)
{
    /// <summary>Ob die Ausgabe gerade neu verbindet.</summary>
    public bool VerbindetNeu { get; init; }

    /// <summary>Ob die Aufnahme angehalten ist.</summary>
    public bool Pausiert { get; init; }

    /// <summary>Ausgang aus.</summary>
    public static readonly Ausgangsstand Aus = new(false, "00:00:00", 0, 0, 0, 0);
}
