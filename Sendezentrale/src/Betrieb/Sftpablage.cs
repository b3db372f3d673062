using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>Die SFTP-Ablage: eine <see cref="IWebablage"/>, die das Einstufen und Hochladen der
/// geänderten Dateien sowie das Lesen der abgelegten Texte an <see cref="Webhochladen"/>
/// weiterreicht; Fortschritt geht an den optionalen Melder.</summary>
public sealed class Sftpablage : IWebablage
{
    // ─── Konstruktion ───
    private Webhochladen _hochladen;
    private IProgress<string>? _melden;

    /// <summary>
    /// Ablage holds no state of its own beyond the two references; the reporter may be null, and it
    /// is passed through unchanged to every upload.
    /// </summary>
    public Sftpablage(Webhochladen hochladen, IProgress<string>? melden = null)
    {
        _hochladen = hochladen;
        _melden = melden;
    }

    public void Hochladen(IReadOnlyList<Aenderung> dateien)
    {
        // Classification must run before the upload because Hochladen takes only the classified
        // result, never the raw change list.
        var eingestuft = _hochladen.Einstufen(dateien);
        _hochladen.Hochladen(eingestuft, _melden);
    }

    public List<string> TexteLesen(string unterordner, string endung)
    {
        return _hochladen.TexteLesen(unterordner, endung);
    }
}
