using System.IO;
using Sendezentrale.Sprachen;
using Sendezentrale.Storage;

namespace Sendezentrale.Planung;

/// <summary>
/// Die Vorlagen der Siegerbilder: die eingebauten (<see cref="Siegerbild.Eingebaute"/>) und die
/// eigenen — HTML-Dateien im Vorlagenordner des Datenordners. Der Dateiname ist der Name der
/// Vorlage; endet er auf <c>.story.html</c>, ist sie im Storyformat (9:16), sonst quer (16:9).
/// </summary>
public static class Siegerbildablage
{
    private const string Ordnername = "Siegerbildvorlagen";
    private const string Entferntordner = "entfernt";
    private const string Storyendung = ".story.html";
    private const string Endung = ".html";

    /// <summary>
    /// Die eigenen Vorlagen tragen diese Vorsilbe vor dem Dateinamen als Kennung — ohne Zeichen, die
    /// in einem Dateinamen nicht gehen, denn die Kennung benennt beim Bauen die Arbeitsseite.
    /// </summary>
    private const string Eigen = "eigen-";

    /// <summary>Der Vorlagenordner im Datenordner.</summary>
    public static string Ordner(string datenordner) => Path.Combine(datenordner, Ordnername);

    /// <summary>
    /// Alle Vorlagen: erst die eingebauten, dann die eigenen nach Namen. Ohne
    /// <paramref name="datenordner"/> gilt der Datenordner der Ablage. Ob eine eingeschaltet ist,
    /// sagt <see cref="Siegerbildwahl.Aktiv"/> der <paramref name="wahl"/>.
    /// </summary>
    public static IReadOnlyList<Siegerbildvorlage> Alle(Siegerbildwahl wahl, string? datenordner = null)
    {
        var liste = Siegerbild.Eingebaute.ToList();
        var ordner = Ordner(datenordner ?? Ablage.Ordner);
        if (Directory.Exists(ordner))
            liste.AddRange(Directory.GetFiles(ordner, "*" + Endung)
                .Select(Path.GetFileName).OfType<string>()
                .Select(Vorlage)
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase));
        return liste;
    }

    /// <summary>
    /// Legt die Vorlage als eigene HTML-Datei in den Vorlagenordner — unter einem freien Namen — und
    /// schaltet sie ein. Liefert die neue Vorlage.
    /// </summary>
    public static Siegerbildvorlage Kopieren(string datenordner, Siegerbildwahl wahl, Siegerbildvorlage vorlage)
    {
        var ordner = Ordner(datenordner);
        var quelle = Siegerbild.QuelleVon(vorlage, ordner)
            ?? throw new InvalidOperationException(Sprache.T("Die Datei der Vorlage fehlt."));
        Directory.CreateDirectory(ordner);
        var endung = vorlage.Format == Wochenplanformat.Story ? Storyendung : Endung;
        var stamm = Siegerbild.Dateiname(Sprache.T("{0} (eigen)", vorlage.Name));
        var datei = stamm + endung;
        for (var n = 2; File.Exists(Path.Combine(ordner, datei)); n++)
            datei = $"{stamm} {n}{endung}";
        File.WriteAllText(Path.Combine(ordner, datei), quelle);
        var neu = Vorlage(datei);
        // A removed template of the same name may have left its switch-off behind.
        wahl.Aus.RemoveAll(k => k == neu.Kennung);
        return neu;
    }

    /// <summary>
    /// Nimmt eine eigene Vorlage aus der Liste: ihre Datei kommt in den Unterordner «entfernt»,
    /// ihr Schalter aus der Wahl. Eingebaute bleiben.
    /// </summary>
    public static void Entfernen(string datenordner, Siegerbildwahl wahl, Siegerbildvorlage vorlage)
    {
        if (vorlage.Eingebaut) return;
        var ordner = Ordner(datenordner);
        var datei = Path.Combine(ordner, vorlage.Datei);
        if (File.Exists(datei))
        {
            var weg = Path.Combine(ordner, Entferntordner);
            Directory.CreateDirectory(weg);
            var ziel = Path.Combine(weg, vorlage.Datei);
            // An older removed copy of the same name stays; this one gets the time in its name.
            if (File.Exists(ziel))
                ziel = Path.Combine(weg, $"{DateTime.Now:yyyyMMdd-HHmmss} {vorlage.Datei}");
            File.Move(datei, ziel);
        }
        wahl.Aus.RemoveAll(k => k == vorlage.Kennung);
    }

    /// <summary>Die eigene Vorlage zu einem Dateinamen im Vorlagenordner.</summary>
    private static Siegerbildvorlage Vorlage(string datei)
    {
        var story = datei.EndsWith(Storyendung, StringComparison.OrdinalIgnoreCase);
        return new Siegerbildvorlage
        {
            Kennung = Eigen + datei,
            Name = datei[..^(story ? Storyendung.Length : Endung.Length)],
            Format = story ? Wochenplanformat.Story : Wochenplanformat.Quer,
            Datei = datei,
        };
    }
}
