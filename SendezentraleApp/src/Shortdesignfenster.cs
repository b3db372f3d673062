using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sendezentrale.Shorts;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Das Umfeld, in dem das Shortdesign entsteht und erprobt wird: das Werkzeug, der Kamerabereich,
/// die Werte, die Spiele und Serien und der Arbeitsordner.  Die Standbilder kommen als Abruf: das
/// Erstellen läuft erst, wenn das Bild wirklich gebraucht wird, nicht vorher.
/// </summary>
public sealed record Shortumfeld(
    string Ffmpeg,
    System.Func<Task<string>> Standbild,
    Prozentrechteck Kamera,
    Shortwerte Werte,
    IReadOnlyList<string> Spiele,
    IReadOnlyList<string> Serien,
    string Arbeitsordner);

/// <summary>
/// Gemeinsame Dinge der Fenster rund um das Shortdesign: die Art einer Textebene, der Name einer Marke,
/// das Laden eines Bildes ohne Sperrung, die Kurzbeschreibung eines Designs in der Liste.
/// </summary>
public static class Shortdesignfenster
{
    /// <summary>
    /// Die Kurzbeschreibung eines Designs in der Liste: Zahl der Ebenen, die Zuordnung, ob es das
    /// Standard-Design ist.  Ein Design ohne Zuordnung und ohne Standard sind nur seine Ebenen.
    /// </summary>
    public static string Beschreibung(Shortdesign d)
    {
        // Only layers that are switched on are counted.
        var teile = new List<string>
        {
            Sprache.T("{0} Ebenen", d.Ebenen.Count(e => e.An)),
        };
        // Everything up to the first colon is dropped, so "a:b:c" is shown as "b:c". An entry
        // without a colon is shown unchanged.
        if (d.Zuordnung.Count > 0) teile.Add(string.Join(", ", d.Zuordnung.Select(
            z => z.Contains(':') ? z[(z.IndexOf(':') + 1)..] : z)));
        if (d.Standard) teile.Add(Sprache.T("Standard"));
        return string.Join(" · ", teile);
    }

    /// <summary>Die auswählbaren Arten einer Textebene und die Kleinen des Katalogs: die Kennung, wie sie die Ebene trägt, und der Anzeigename.</summary>
    public static List<(string Kennung, string Anzeige)> Textarten(bool keine = false, bool aufkleber = false)
    {
        var katalog = Shortkatalog.Mitgeliefert;
        var liste = new List<(string, string)>();
        // The empty key goes first so that "none" heads the list.
        if (keine) liste.Add((string.Empty, Sprache.T("— keiner —")));
        liste.AddRange(katalog.Textarten.Select(t => (t.Kennung, t.GruppeAnzeige + " · " + t.Anzeige)));
        // The "kl:" prefix keeps the keys of catalog animations apart from the keys of text types.
        if (aufkleber) liste.AddRange(katalog.Kleine.Select(a => ("kl:" + a.Kennung, Sprache.T("Animation") + " · " + a.Anzeige)));
        return liste;
    }

    /// <summary>Der deutsche Name einer Marke für die Liste.</summary>
    public static string Markenname(string marke) => marke switch
    {
        "kill" => Sprache.T("Kill"),
        "tod" => Sprache.T("Tod"),
        "rundenende" => Sprache.T("Rundenende"),
        "kontakt" => Sprache.T("Kontakt"),
        "dreher" => Sprache.T("Dreher"),
        "abflug" => Sprache.T("Abflug"),
        "strafe" => Sprache.T("Strafe"),
        "ziel" => Sprache.T("Ziel"),
        "gelb" => Sprache.T("Gelb"),
        "boxenstopp" => Sprache.T("Boxenstopp"),
        "platz" => Sprache.T("Platzwechsel"),
        _ => marke,
    };

    /// <summary>
    /// Ein Bild von der Platte laden, ohne es gesperrt zu halten.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapImage Laden(string datei)
    {
        var bild = new System.Windows.Media.Imaging.BitmapImage();
        bild.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterward. This
        // must be set between BeginInit and EndInit, or it has no effect on the load.
        bild.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Only an absolute path works here; a relative one makes the Uri constructor throw.
        bild.UriSource = new Uri(datei);
        bild.EndInit();
        // A frozen image cannot be changed and can be used from threads other than the one that
        // created it.
        bild.Freeze();
        return bild;
    }
}
