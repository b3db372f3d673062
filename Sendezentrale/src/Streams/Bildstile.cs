namespace Sendezentrale.Streams;

/// <summary>Was der Bildrohling mit dem Bild tut. Erfunden wird nie etwas — das Bild malt die Vorlage (Referenz).</summary>
public static class Bildstile
{
    /// <summary>Kriminalroman-Poster: dunkle Fläche, rote Akzentleiste.</summary>
    public const string Poster = "poster";

    /// <summary>Comicseite: Figur der Vorlage als zentrale Comicfigur, Sprechblasen-Panel, Kamerastil passend zur Geschichte.</summary>
    public const string Comic = "comic";

    /// <summary>
    /// Fotografischer Stil.
    /// </summary>
    public const string Foto = "foto";

    /// <summary>
    /// Gemalter Stil.
    /// </summary>
    public const string Malerei = "malerei";

    /// <summary>
    /// Neon-Stil.
    /// </summary>
    public const string Neon = "neon";

    /// <summary>Die Beschreibung zu einer Kennung; unbekannte Kennungen bleiben, wie sie sind.</summary>
    public static string Text(string kennung) =>
        Alle.FirstOrDefault(a => string.Equals(a.Kennung, kennung, StringComparison.OrdinalIgnoreCase)).Beschreibung
        ?? kennung;

    /// <summary>Alle Bildstile für die Auswahl.</summary>
    public static readonly (string Kennung, string Beschreibung)[] Alle =
    [
        (Poster, "Poster (dunkel, rote Akzente)"),
        (Comic, "Comic-Panel (Figur aus dem Vorlagebild)"),
        (Foto, "Foto (kinoreif, echte Szene)"),
        (Malerei, "Malerei (Konzeptkunst, Pinselstrich)"),
        (Neon, "Neon (Nacht, nasse Strassen)"),
    ];
}
