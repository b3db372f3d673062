namespace Sendezentrale.Planung;

/// <summary>
/// Eine Ergebnisdatei der Ausgabe; eine reine Datenklasse, ohne WinForms.
/// </summary>
public sealed class Ergebnisdatei
{
    /// <summary>Zeit der Datei.</summary>
    public System.DateTime Zeit { get; set; }

    /// <summary>Volle Pfadangabe.</summary>
    public string Pfad { get; set; } = string.Empty;

    /// <summary>Sitzung der Datei.</summary>
    public string Sitzung { get; set; } = string.Empty;

    /// <summary>Strecke der Datei.</summary>
    public string Strecke { get; set; } = string.Empty;

    /// <summary>Kurs der Datei.</summary>
    public string Kurs { get; set; } = string.Empty;

    /// <summary>Veranstaltung der Datei.</summary>
    public string Veranstaltung { get; set; } = string.Empty;
}
