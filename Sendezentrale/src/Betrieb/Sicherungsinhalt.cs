using System;
using System.Collections.Generic;

namespace Sendezentrale.Betrieb;

/// <summary>Was eine Sicherung enthält.</summary>
public sealed record Sicherungsinhalt(
    string Datei,
    DateTime Erstellt,
    Teile Enthalten,
    IReadOnlyList<(string, long)> Dateien,
    int Termine,
    int Overlays,
    bool? FremdesKonto);
