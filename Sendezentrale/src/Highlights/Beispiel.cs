using System.Text.Json.Serialization;

namespace Sendezentrale.Highlights;

/// <summary>
/// One training sample for event recognition, stored with System.Text.Json. The public setters and
/// default values let older files with missing fields still load.
/// </summary>
public sealed class Beispiel
{
    public Beispielart Art { get; set; }
    public string Datei { get; set; } = string.Empty;
    public string Aufnahme { get; set; } = string.Empty;
    public double Sekunde { get; set; }
    public Filmabtastung.Feedzone Bereich { get; set; }
    public Beispielquelle Quelle { get; set; }
    /// <summary>
    /// Set when the object is created. Loading from JSON overwrites it only if the file contains
    /// the field.
    /// </summary>
    public DateTime Gesammelt { get; set; } = DateTime.Now;
    /// <summary>
    /// A new sample counts as confirmed with certainty 100 unless it is set otherwise.
    /// </summary>
    public bool Bestaetigt { get; set; } = true;
    public int Sicherheit { get; set; } = 100;
    public string Ereignis { get; set; } = string.Empty;
    public List<string> Zeilen { get; set; } = [];
    public string Ausschnitt { get; set; } = string.Empty;
    public string KiText { get; set; } = string.Empty;

    /// <summary>Die nicht leeren Zeilen, mit Leerzeichen verbunden.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text => string.Join(" ", Zeilen.Where(z => z.Trim().Length > 0));

    /// <summary>
    /// Computed from Art and not stored, so it can never disagree with Art after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Rundenbild => Art is
        Beispielart.Rundenbeginn or Beispielart.Rundenende;

    /// <summary>Die Beispielart zu einer Momentart, sonst null.</summary>
    public static Beispielart? ArtVon(Momentart art) => art switch
    {
        Momentart.Kill => Beispielart.Kill,
        Momentart.Tod => Beispielart.Tod,
        Momentart.Rundenbeginn => Beispielart.Rundenbeginn,
        Momentart.Rundenende => Beispielart.Rundenende,
        _ => null,
    };
}
