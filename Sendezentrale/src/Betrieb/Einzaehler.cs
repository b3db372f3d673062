using Sendezentrale.Einrichtung;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Der Einzähler auf dem Bildschirm: der Countdown n … 1 und dann das Sendewort, in einem eigenen
/// Kärtchen auf der Bildschirmfläche.
///
/// Die Fachregeln sind reine Funktionen. Die einstellbaren Werte: wie viele Sekunden, wie groß
/// das Kärtchen und wo auf der Fläche es steht, und auf welchem der beiden Bildschirme
/// (Hauptbildschirm | Spielbildschirm).
/// </summary>
public static class Einzaehler
{
    /// <summary>Das Wort am Ende des Countdowns — so wie in der Regie: „AUF SENDUNG".</summary>
    public const string Sendewort = "AUF SENDUNG";

    /// <summary>Wie lange der Countdown steht, wenn nichts anderes gewählt ist.</summary>
    public const int SekundenVorgabe = 3;

    /// <summary>Die Grundeinstellung des Kärtchens: mittel.</summary>
    public const string GroesseVorgabe = "mittel";

    /// <summary>Die Grundeinstellung der Lage: in der Mitte des Bildschirms.</summary>
    public const string OrtVorgabe = "mitte";

    /// <summary>Die Grundeinstellung des Bildschirms: „spiel" — der Bildschirm, wo die Chatbox steht.</summary>
    public const string BildschirmVorgabe = "spiel";

    /// <summary>Das Spielkärtchen: auf dem Bildschirm, wo die Chatbox steht.</summary>
    public const string Spielbildschirm = "spiel";

    /// <summary>Das Hauptkärtchen: auf dem Hauptbildschirm.</summary>
    public const string Hauptbildschirm = "haupt";

    /// <summary>Die Bildschirme, auf denen das Kärtchen stehen kann.</summary>
    public static IReadOnlyList<Auswahloption> BildschirmOptionen { get; } =
    [
        new(Spielbildschirm, "Spielbildschirm — dort, wo die Chatbox steht"),
        new(Hauptbildschirm, "Hauptbildschirm")
    ];

    /// <summary>Die Sekundenstufen, die der Einzähler einstellen lässt.</summary>
    public static readonly IReadOnlyList<int> Sekundenwahl = [3, 5, 10];

    /// <summary>Die Größenstufen des Kärtchens mit ihrer Kantenlänge in Punkten.</summary>
    public static readonly IReadOnlyList<(string Groesse, string Beschreibung, double Kante)> Groessen =
    [
        ("klein", "klein — 180 Punkte", 180),
        ("mittel", "mittel — 260 Punkte", 260),
        ("gross", "gross — 360 Punkte", 360)
    ];

    /// <summary>Die Stellen, wo das Kärtchen stehen kann.</summary>
    public static readonly IReadOnlyList<(string Ort, string Beschreibung)> Orte =
    [
        ("mitte", "in der Mitte des Bildschirms"),
        ("oben", "oben in der Mitte — unter der Kamera"),
        ("unten", "unten in der Mitte — über der Taskleiste")
    ];

    /// <summary>Die Sekundenwahl als Auswahloptionen.</summary>
    public static IReadOnlyList<Auswahloption> SekundenOptionen { get; } =
        Sekundenwahl.Select(s => new Auswahloption(s.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s == 3 ? "3 Sekunden — wie in der Regie" : $"{s} Sekunden")).ToList();

    /// <inheritdoc cref="SekundenOptionen"/>
    public static IReadOnlyList<Auswahloption> GroesseOptionen { get; } =
        Groessen.Select(g => new Auswahloption(g.Groesse, g.Beschreibung)).ToList();

    /// <inheritdoc cref="SekundenOptionen"/>
    public static IReadOnlyList<Auswahloption> OrtOptionen { get; } =
        Orte.Select(o => new Auswahloption(o.Ort, o.Beschreibung)).ToList();

    /// <summary>
    /// Die Schritte im Kärtchen: n, n-1 … 1, dann das Sendewort — bei 3 Sekunden wie in der Regie
    /// (3, 2, 1, AUF SENDUNG).
    /// </summary>
    public static IReadOnlyList<string> Schritte(int sekunden)
    {
        // Values outside 1 to 10 are clamped rather than rejected, so 0 or negative still yields
        // "1" and the on-air word, and 20 yields ten numbers.
        var n = Math.Clamp(sekunden, 1, 10);
        // The list holds n numbers plus the on-air word, so its capacity is n + 1.
        var schritte = new List<string>(n + 1);
        // Invariant culture keeps the digits the same regardless of the machine's regional
        // settings.
        for (var zahl = n; zahl >= 1; zahl--) schritte.Add(zahl.ToString(System.Globalization.CultureInfo.InvariantCulture));
        schritte.Add(Sendewort);
        return schritte;
    }

    /// <summary>Die eingetragene Sekundenzahl, wenn sie eine der wählbaren Stufen ist; sonst die Vorgabe.</summary>
    public static int Sekunden(int gespeichert) => Sekundenwahl.Contains(gespeichert) ? gespeichert : SekundenVorgabe;

    /// <summary>Nachklang nach den Schritten — das Kärtchen bleibt kurz nach dem Sendewort stehen.</summary>
    public static readonly TimeSpan Nachklang = TimeSpan.FromSeconds(1.6);

    /// <summary>Die wählbare Kantenstufe — die Vorgabe, wenn der Eintrag fehlt oder unbekannt ist.</summary>
    public static double Kante(string groesse)
    {
        // Null is treated as empty, and surrounding spaces are ignored before the case-insensitive
        // match.
        var stufe = (groesse ?? string.Empty).Trim();
        var eintrag = Groessen.FirstOrDefault(g => string.Equals(g.Groesse, stufe, StringComparison.OrdinalIgnoreCase));
        // A missing or unknown size yields a default tuple whose edge is 0, which is how the
        // fallback to "mittel" with edge 260 is detected; every listed edge is positive, so no
        // real entry is mistaken for a miss.
        return eintrag.Kante > 0 ? eintrag.Kante : Groessen.First(g => g.Groesse == GroesseVorgabe).Kante;
    }

    /// <summary>
    /// Wo das Kärtchen stehen soll: waagrecht mittig; oben und unten um ein Zehntel der Höhe vom
    /// Rand abgesetzt, sonst senkrecht mittig — stets ganz auf der Fläche.
    /// </summary>
    public static Platz Lage(string ort, string groesse, double links, double oben, double breite, double hoehe)
    {
        // The edge is capped at the area's shorter side, so on a 300 by 200 area the "gross" card
        // shrinks from 360 to 200 and still fits.
        var kante = Math.Min(Kante(groesse), Math.Min(breite, hoehe));
        var x = links + (breite - kante) / 2;
        var abstand = hoehe / 10;
        // Unknown, empty or null places fall through to vertical centring.
        double y = (ort ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "oben" => oben + abstand,
            "unten" => oben + hoehe - kante - abstand,
            _ => oben + (hoehe - kante) / 2,
        };
        // The final clamp keeps the card fully inside the area vertically; on a low area the
        // tenth-of-height offset for "oben" or "unten" would otherwise push it past the edge.
        y = Math.Max(oben, Math.Min(y, oben + hoehe - kante));
        return new Platz(x, y, kante);
    }

    /// <summary>Die freie Lage: die linke obere Ecke, wie übergeben, mit der Kante der Größenstufe.</summary>
    public static Platz EigeneLage(double links, double oben, string groesse) => new(links, oben, Kante(groesse));

    /// <summary>
    /// Der festgehaltene Platz auf einer anderen Fläche: ist er in beiden Richtungen wenigstens zu
    /// einem Viertel der Kante auf der neuen Fläche sichtbar, bleibt er; andernfalls mittig darauf.
    /// </summary>
    public static Platz AufFlaeche(Platz platz, double links, double oben, double breite, double hoehe)
    {
        var mindestens = platz.Kante / 4;
        var sichtbar = Math.Min(platz.Links + platz.Kante, links + breite) - Math.Max(platz.Links, links);
        var sichtbarH = Math.Min(platz.Oben + platz.Kante, oben + hoehe) - Math.Max(platz.Oben, oben);
        // The card stays where it was only if at least a quarter of its edge overlaps the new area
        // both across and down; a card of edge 260 needs 65 points visible each way. An area that
        // misses it entirely gives a negative overlap and always recentres.
        if (sichtbar >= mindestens && sichtbarH >= mindestens) return platz;
        // Centring never starts left of or above the area, so a card larger than the area is
        // anchored at its top-left corner rather than pushed off the edge.
        return new Platz(links + Math.Max(0.0, (breite - platz.Kante) / 2.0), oben + Math.Max(0.0, (hoehe - platz.Kante) / 2.0), platz.Kante);
    }

    /// <summary>Der Platz des Kärtchens: die Kante und die linke obere Ecke auf der Arbeitsfläche.</summary>
    public readonly record struct Platz(double Links, double Oben, double Kante);
}
