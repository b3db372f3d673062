namespace Sendezentrale.Betrieb;

/// <summary>Eine Ablage, in die Dateien hochgeladen und aus der Texte gelesen werden.</summary>
public interface IWebablage
{
    /// <summary>
    /// Uploads the given changed files.
    /// </summary>
    void Hochladen(IReadOnlyList<Aenderung> dateien);

    /// <summary>
    /// Reads the texts of the files with the given ending in a subfolder.
    /// </summary>
    List<string> TexteLesen(string unterordner, string endung);
}
