namespace Sendezentrale.Streams;

/// <summary>
/// Ein Stil, nach dem ein geplanter Stream gestartet wird: welche Szene nach dem Starten kommt,
/// welche Szenen für Start, Live, Pause und Ende verwendet werden und welchem Design jede Szene
/// folgt. Die Szenen leben in OBS, das Design liefert den HTML-Rest für die Textquellen.
/// </summary>
public sealed class Streamstil
{
    /// <summary>Eigener, OBS-weiter Unterstrich (z. B. "_comic"): trennt parallele Streams von Normal.</summary>
    public string Quellenmarke
    {
        // Derived on every read from Quellenkennung, so it always follows the latest value. A
        // kennung of " Comic " gives "_comic", and a blank kennung gives an empty mark with no
        // underscore.
        get
        {
            // Trim first, so a kennung of only spaces counts as empty and never produces a lone
            // "_".
            var kennung = Quellenkennung.Trim();
            return kennung.Length == 0 ? string.Empty : "_" + kennung.ToLowerInvariant();
        }
    }

    /// <summary>
    /// This name is what Streamstile.Finden and Ergaenzen match against, ignoring case and
    /// surrounding spaces. Streamtermin.Stil refers to a style by this name.
    /// </summary>
    public string Name { get; set; } = "Normal";

    /// <summary>
    /// Szene, die beim Sofortstart angezeigt wird: "Thumbnail" zeigt das fertige Twitch-Vorschaubild groß, die anderen
    /// Angaben bleiben unsichtbar. Direkt „Startszene“ bringt Texte, Uhr und den Link zum Termin schon ins Video, solange
    /// der Stream noch nicht läuft.
    /// </summary>
    public string Bildszene { get; set; } = "Thumbnail";

    /// <summary>Wie lange das Startbild gezeigt wird, bevor es verschwindet (falls keine Start-Szene zu sehen ist).</summary>
    public int BildSekunden { get; set; } = 5;

    /// <summary>
    /// Nach dem Start wird diese Szene gezeigt, während der Stream schon läuft aber noch nicht live ist
    /// (z. B. "Stream startet bald"). Leer heißt, es wird direkt in die Live-Szene gewechselt.
    /// </summary>
    public string Startszene { get; set; } = "Stream startet bald";

    /// <summary>
    /// Kurzer Film, der am Anfang des Starts einmal läuft („Spiel 02“ …), falls der Stil einen mitbringt.
    /// </summary>
    public string Introszene { get; set; } = string.Empty;

    /// <summary>Wie lange das Start-Schlussbild nach dem Intro einblendet, bevor es verschwindet.</summary>
    public int IntroSekunden { get; set; } = 15;

    /// <summary>Die Szene, die während des Streams gezeigt wird.</summary>
    public string Liveszene { get; set; } = "Live Stream";

    /// <summary>Bei „Pause“ gezeigte Szene (z. B. „Kurze Pause“); leer = die Termin-Pausenszene.</summary>
    public string Pausenszene { get; set; } = "Kurze Pause";

    /// <summary>Die Szene, auf die beim Ende umgeschaltet wird.</summary>
    public string Endszene { get; set; } = "Stream Ende";

    /// <summary>Das Design, das bei diesem Stil auf allem liegt (auch auf nachträglich umgeschalteten Szenen).</summary>
    public string Overlaydesign { get; set; } = string.Empty;

    /// <summary>Feste Quelle, auf der beim Stream-Start ein szenenfüllendes Standbild gezeigt wird.</summary>
    public string Startbildquelle { get; set; } = "Startbild";

    /// <summary>
    /// Feste Browserquelle für das Overlay der Szenen eines Stils.
    /// Ist nichts eingestellt, heißt sie „Overlay“.
    /// </summary>
    public string Overlayquelle { get; set; } = "Overlay";

    /// <summary>Der vom Benutzer gewählte Zusatz zur technischen Kennung. Normal leer; „comic“ ergibt die Quellenmarke „_comic“.</summary>
    public string Quellenkennung { get; set; } = string.Empty;

    /// <summary>
    /// Kurzer Film, der gespielt wird, während das Startbild (Thumbnail) steht; läuft er zu Ende,
    /// kommt das Schlussbild. Beides ist optional — leer heißt: nur das Startbild wie bisher.
    /// </summary>
    public string Startvideo { get; set; } = string.Empty;

    /// <summary>Standbild nach dem Start-Video: Hat ein Stil keinen Kurzfilm, steht das von Anfang an.</summary>
    public string Startschlussbild { get; set; } = string.Empty;

    /// <summary>
    /// Kurzer Film bei „Pause“.
    /// </summary>
    public string Pausenvideo { get; set; } = string.Empty;

    /// <summary>
    /// Kurzer Film beim Ende: läuft in der Endszene, danach kommt das Schlussbild.
    /// </summary>
    public string Endvideo { get; set; } = string.Empty;

    /// <summary>Standbild nach dem Ende-Video (bzw. statt seiner).</summary>
    public string Endschlussbild { get; set; } = string.Empty;

    /// <summary>
    /// Bildstil für das Titelbild: poster = dunkles Poster mit Kriminalroman-Typografie,
    /// comic = Comicseite mit Sprechblasen. Erfunden wird nichts —
    /// der Rohling malt das Vorlagebild (unter Referenzbild, falls im Stil hinterlegt).
    /// </summary>
    public string Bildstil { get; set; } = "poster";

    /// <summary>
    /// Pfad der Vorlage hinter jedem Titelbild dieses Stils. Leer heißt: es gibt keine Vorlage.
    /// </summary>
    public string Referenzbild { get; set; } = string.Empty;

    /// <summary>Zusätzliche Anweisung für das Titelbild.</summary>
    public string Bildanweisung { get; set; } = string.Empty;

    /// <summary>
    /// Hintergrundmusik bis zum Start.
    /// </summary>
    public string Startmusik { get; set; } = string.Empty;

    /// <summary>Musik während der Pause.</summary>
    public string Pausenmusik { get; set; } = string.Empty;

    /// <summary>Musik bis zum Stream‑Ende.</summary>
    public string Endmusik { get; set; } = string.Empty;

    /// <summary>Musikpegel in dB.</summary>
    public double Musikpegel { get; set; } = -12.0;

    /// <summary>Eine Kopie dieses Stils mit allen Einstellungen.</summary>
    public Streamstil Kopie()
    {
        // Every settable property must appear here. A property left out silently falls back to its
        // default in the copy.
        return new Streamstil
        {
            Name = Name,
            Bildszene = Bildszene,
            BildSekunden = BildSekunden,
            Startszene = Startszene,
            Introszene = Introszene,
            IntroSekunden = IntroSekunden,
            Liveszene = Liveszene,
            Pausenszene = Pausenszene,
            Endszene = Endszene,
            Overlaydesign = Overlaydesign,
            Startbildquelle = Startbildquelle,
            Overlayquelle = Overlayquelle,
            Bildstil = Bildstil,
            Referenzbild = Referenzbild,
            Bildanweisung = Bildanweisung,
            Quellenkennung = Quellenkennung,
            Startvideo = Startvideo,
            Startschlussbild = Startschlussbild,
            Pausenvideo = Pausenvideo,
            Endvideo = Endvideo,
            Endschlussbild = Endschlussbild,
            Startmusik = Startmusik,
            Pausenmusik = Pausenmusik,
            Endmusik = Endmusik,
            Musikpegel = Musikpegel,
        };
    }

    /// <summary>Jede vom Stil eingebundene Overlayszene.</summary>
    public IEnumerable<string> Overlayszenen() => new[] { Liveszene, Startszene, Pausenszene, Endszene }
        .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the name, so a list control can show this style without a converter.
    /// </summary>
    public override string ToString() => Name;
}
