using Sendezentrale.Sprachen;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Eine einzelne Änderung vor der Erneuerung — je Datei, was es mit ihr auf sich hat.
/// </summary>
public sealed class Aenderung
{
    public required string Pfad { get; init; }
    public required string Voll { get; init; }

    /// <summary>In Bytes.</summary>
    public long Groesse { get; init; }

    public Aenderungsart Art { get; init; }

    /// <summary>Eine Zeile, was es mit dieser Datei auf sich hat.</summary>
    public string Grund { get; init; } = string.Empty;

    /// <summary>
    /// Schreibt eine Datei der Veröffentlichung unter <paramref name="ordner"/> ab (der Webpfad
    /// <paramref name="pfad"/> mit «/») und gibt sie als neue Änderung zum Hochladen zurück.
    /// </summary>
    public static Aenderung Schreiben(string ordner, string pfad, string inhalt, string grund)
    {
        string voll = Path.Combine(ordner, pfad.Replace('/', Path.DirectorySeparatorChar));
        Streams.Streamplan.Schreiben(inhalt, voll);
        return new Aenderung { Pfad = pfad, Voll = voll, Groesse = new FileInfo(voll).Length, Art = Aenderungsart.Neu, Grund = grund };
    }

    /// <summary>
    /// Every value other than Neu and Geaendert, including unknown ones, shows as "gleich".
    /// </summary>
    public string ArtText => Art switch
    {
        Aenderungsart.Neu => Sprache.T("neu"),
        Aenderungsart.Geaendert => Sprache.T("geändert"),
        _ => Sprache.T("gleich"),
    };

    /// <summary>
    /// Below one mebibyte sizes show in whole KB, e.g. 1536 bytes gives "2 KB"; from 1048576 bytes
    /// on, MB with one decimal, e.g. 1572864 gives "1.5 MB" depending on culture.
    /// </summary>
    public string GroesseText => Groesse < 1024 * 1024
        ? $"{Groesse / 1024.0:N0} KB"
        : $"{Groesse / 1024.0 / 1024.0:N1} MB";
}
