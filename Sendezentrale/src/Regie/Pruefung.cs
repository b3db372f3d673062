using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Regie;

/// <summary>Die Messwerte aus der Analyse.</summary>
public sealed record Messwerte(double? Kodierer, double? Grafik, double? Netz, double? EndeSekunden);

/// <summary>Eine Zeile des Vorher/Jetzt-Vergleichs.</summary>
public sealed record Vergleichszeile(string Name, string Vorher, string Jetzt, int Richtung);

/// <summary>Was die Automatik aus einem Lauf macht.</summary>
public sealed class Pruefergebnis
{
    /// <summary>Die geprüfte Aufnahme.</summary>
    public string Aufnahme { get; init; } = string.Empty;

    /// <summary>Die Obsdatei, gegen die geprüft wurde.</summary>
    public string Obsdatei { get; init; } = string.Empty;

    /// <summary>Die Kopfzeile der Aufnahme.</summary>
    public string Kopf { get; init; } = string.Empty;

    /// <summary>Die im Lauf verwendeten Messwerte.</summary>
    public Messwerte Werte { get; init; } = new(null, null, null, null);

    /// <summary>Die geprüften Kennzahlen.</summary>
    public List<Kennzahl> Kennzahlen { get; } = new();

    /// <summary>Die Befunde des Laufs.</summary>
    public List<Befund> Befunde { get; } = new();

    /// <summary>Wie viele der Befunde eine Abweichung sind.</summary>
    public int Fehler => Befunde.Count(b => b.Stufe == Befundstufe.Fehler);

    /// <summary>Wie viele der Befunde nur Hinweise sind.</summary>
    public int Hinweise => Befunde.Count(b => b.Stufe != Befundstufe.Fehler);

    /// <summary>Ob die Aufnahme ohne Obsprotokoll geprüft wurde.</summary>
    public bool OhneObsprotokoll { get; init; }
}
