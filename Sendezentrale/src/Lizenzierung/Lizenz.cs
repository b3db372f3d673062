using System;
using System.IO;
using Licensing;
using Sendezentrale.Storage;

namespace Sendezentrale.Lizenzierung;

/// <summary>
/// Die einmalig gekaufte Lizenz der Sendezentrale — offline geprüft. Ohne sie geht die Sendezentrale nicht auf Sendung
/// und legt keine OBS-Szenensammlung an.
/// </summary>
public sealed class Lizenz
{
    /// <summary>Die Kennung des Produkts in der Lizenzdatei.</summary>
    public const string Produkt = "sendezentrale";

    /// <summary>Dateiname der Lizenz in der Ablage.</summary>
    public const string Dateiname = "lizenz.lizenz";

    /// <summary>Die Sperrmeldung — was ohne Lizenz nicht geht.</summary>
    public const string Sperrtext =
        "Ohne Lizenz geht die Sendezentrale nicht auf Sendung und legt keine Szenensammlung in OBS an. "
        + "Alles andere kannst du in Ruhe ausprobieren.";

    /// <summary>Der Preis.</summary>
    public const string Preistext = "49 CHF einmalig — keine Cloud, kein Abo.";

    /// <summary>Öffentlicher Schlüssel (Base64), mit dem die Lizenzdateien geprüft werden.</summary>
    public const string OeffentlicherSchluessel = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExls5CeX26mkKuemyBgyjlbEOVSBHLuxE1yGg0XC296ys4hE+BTENnJHdWLm4AqWLP243TM4CsYgzcu5SvFvDEg==";

    /// <summary>
    /// The key is repeated inline instead of taken from OeffentlicherSchluessel; both must stay
    /// identical or licences checked here and there will differ.
    /// </summary>
    public Lizenz() : this(Ablage.Datei(Dateiname), "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExls5CeX26mkKuemyBgyjlbEOVSBHLuxE1yGg0XC296ys4hE+BTENnJHdWLm4AqWLP243TM4CsYgzcu5SvFvDEg==") { }

    readonly LicenseVerifier _pruefer;

    /// <summary>Lizenz aus <paramref name="datei"/>, geprüft mit dem öffentlichen Schlüssel.</summary>
    public Lizenz(string datei, string oeffentlicherSchluessel)
    {
        Datei = datei;
        _pruefer = new LicenseVerifier(oeffentlicherSchluessel);
        // Reads right away, so Stand and Inhalt reflect the file as soon as the object exists;
        // subscribers attached later miss this first Geaendert.
        NeuLesen();
    }

    /// <summary>Der Pfad der Lizenzdatei.</summary>
    public string Datei { get; }

    /// <summary>Der Stand — der des letzten Lesens (<see cref="NeuLesen"/>).</summary>
    public LicenseResult Stand { get; private set; } = LicenseResult.Missing;

    /// <summary>Der Inhalt bei einer gültigen Lizenz, sonst <c>null</c>.</summary>
    public LicenseFile? Inhalt { get; private set; }

    /// <summary>Die Lizenz ist gültig.</summary>
    public bool Gueltig => Stand == LicenseResult.Valid;

    /// <summary>Eine Zeile über den Stand (für wen die Lizenz ist, bei welcher Bestellung).</summary>
    public string Standtext => Gueltig && Inhalt is not null
        ? Sprachen.Sprache.T("Lizenziert für {0} · ausgestellt am {1}", Inhalt.IssuedTo, Inhalt.IssuedOn)
          + (Inhalt.Order.Length > 0 ? Sprachen.Sprache.T(" · Bestellung {0}", Inhalt.Order) : string.Empty)
        : Sprachen.Sprache.T(LicenseVerifier.Describe(Stand));

    /// <summary>Liest die Datei erneut — nach (Über‑)Nehmen und Löschen.</summary>
    public void NeuLesen()
    {
        Stand = _pruefer.CheckFile(Datei, Produkt, out var inhalt);
        // Content is kept only for a valid licence, so Standtext never shows data from a rejected
        // file.
        Inhalt = Stand == LicenseResult.Valid ? inhalt : null;
        Geaendert?.Invoke();
    }

    /// <summary>
    /// Nimmt eine Lizenzdatei ab: erst prüfen, dann an ihren Platz kopieren. Eine ungültige Datei wird abgewiesen
    /// und ihr Prüfergebnis zurückgegeben.
    /// </summary>
    public LicenseResult Uebernehmen(string quelle)
    {
        // The source is checked before copying, so an invalid file never overwrites a valid
        // licence already in place.
        var ergebnis = _pruefer.CheckFile(quelle, Produkt, out _);
        if (ergebnis != LicenseResult.Valid) return ergebnis;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
            // Overwrites an existing licence; a copy that fails leaves the old file and the old
            // Stand, and reports Unreadable.
            File.Copy(quelle, Datei, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LicenseResult.Unreadable;
        }
        // Reads again from the target instead of trusting the source check, so Stand matches what
        // actually lies in place.
        NeuLesen();
        return Stand;
    }

    /// <summary>Löscht die Lizenz (Zurücksetzen).</summary>
    public void Entfernen()
    {
        // A deletion that fails is swallowed; the reread then still reports the licence as
        // present.
        try { if (File.Exists(Datei)) File.Delete(Datei); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        NeuLesen();
    }

    /// <summary>Der Stand wurde neu gelesen.</summary>
    public event Action Geaendert;

    /// <summary>Die Sperrmeldung für das, was ohne Lizenz nicht geht.</summary>
    public static string Sperrmeldung(string was) => Sprachen.Sprache.T("{0} braucht eine Lizenz.\n\n{1}\n\nDie Lizenzdatei kommt nach dem Kauf per E-Mail und wird unter ⚙ Einstellungen → Lizenz eingelesen. {2}", Sprachen.Sprache.T(was), Sprachen.Sprache.T(Sperrtext), Sprachen.Sprache.T(Preistext));
}
