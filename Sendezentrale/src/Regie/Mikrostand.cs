namespace Sendezentrale.Regie;

/// <summary>
/// Der Mikrofon-Befehl an OBS, ohne OBS — die Vorbereitung holt den Stand, der Abgleich
/// prüft die Antwort.
/// </summary>
public static class Mikrostand
{
    /// <summary>Ob das Mikrofon gerade stumm ist — oder <c>null</c>, wenn das Konto keines hat.</summary>
    public static bool? Aus(IEnumerable<Tonquelle> quellen, string mikrofon)
    {
        // A null or padded setting is tolerated, so " Mic " still matches a source named "mic".
        string name = (mikrofon ?? string.Empty).Trim();
        // No configured microphone gives null, the same answer as a name that matches no source.
        if (name.Length == 0) return null;
        // The name match ignores case, and the first match wins if names repeat.
        return quellen.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))?.Stumm;
    }

    /// <summary>Was der Mikrofon-Abgleich danach sagt — getrennt vom Holen, damit er sich ohne OBS prüfen lässt.</summary>
    public static string Antwort(bool stumm) => stumm ? "stumm" : "an";

    /// <summary>Der Befehl aus dem Regiewort — getrennt von der Ausführung, damit es sich ohne Host prüfen lässt.</summary>
    public static Mikrobefehl? Befehl(string befehl) => befehl.Trim().ToLowerInvariant() switch
    {
        "mikro" or "mikro/umschalten" => Mikrobefehl.Umschalten,
        "mikro/aus" or "mikro/stumm" => Mikrobefehl.Stumm,
        "mikro/an" => Mikrobefehl.An,
        _ => null,
    };

    /// <summary>Wohin der Befehl das Mikrofon schaltet — beim Umschalten ins Gegenteil des jetzigen Zustands.</summary>
    public static bool Ziel(Mikrobefehl befehl, bool jetztStumm) => befehl switch
    {
        Mikrobefehl.Stumm => true,
        Mikrobefehl.An => false,
        _ => !jetztStumm,
    };
}
