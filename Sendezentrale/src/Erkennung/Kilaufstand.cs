namespace Sendezentrale.Erkennung;

/// <summary>
/// State of one analysis run per recording, written as JSON so an interrupted run can resume from
/// NaechsteSekunde and NaechsteStelle.
/// </summary>
public sealed class Kilaufstand
{
    public const string Dateiname = "ki-lauf.json";

    public string Aufnahme { get; set; } = string.Empty;
    public string Modell { get; set; } = string.Empty;
    public string Anbieter { get; set; } = "gemini";
    public double Abstand { get; set; } = 2.0;
    public int Umkreis { get; set; } = 2;
    public Kiweg? Weg { get; set; }

    public double Dauer { get; set; }

    public int Videobreite { get; set; }
    public int Videohoehe { get; set; }

    public Kikosten? Kosten { get; set; }

    public List<Kistelle> Stellen { get; set; } = new();

    public bool Kostenlos { get; set; } = true;

    /// <summary>
    /// Local time, unlike the UTC values used for quota bookkeeping.
    /// </summary>
    public DateTime Begonnen { get; set; } = DateTime.Now;
    public DateTime? Beendet { get; set; }

    public string Ende { get; set; } = string.Empty;

    public double NaechsteSekunde { get; set; }

    public int NaechsteStelle { get; set; }

    public int AnfragenHoechstens { get; set; }

    public int Anfragen { get; set; }

    public int Abgewiesen { get; set; }

    public long Eingabetoken { get; set; }

    public long Ausgabetoken { get; set; }
    public decimal KostenUsd { get; set; }

    public int Funde { get; set; }

    /// <summary>Offen ist der Lauf, solange er nicht beendet ist.</summary>
    public bool Offen => Beendet == null;

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, so the caller starts a
    /// new run.
    /// </summary>
    public static Kilaufstand? Laden(string datei)
    {
        try
        {
            if (File.Exists(datei)) return System.Text.Json.JsonSerializer.Deserialize<Kilaufstand>(File.ReadAllText(datei));
        }
        catch (Exception fehl) when (fehl is System.Text.Json.JsonException or IOException) { }
        return null;
    }

    public void Speichern(string datei)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
        // Overwrites the whole file on each save; the last state written wins.
        File.WriteAllText(datei, System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
