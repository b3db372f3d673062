using Sendezentrale.Overlay;
using Sendezentrale.Settings;

namespace Sendezentrale.Regie;

/// <summary>
/// Wie ein Design Werbung zeigt: Aufbau, Folge, Art, Abstand, Dauer und erstes Mal. Was das
/// Design nicht festlegt, kommt aus den Einstellungen.
/// </summary>
public sealed class Werbeplan
{
    /// <summary>Werbeaufbau: rechts, unten oder nur Bild.</summary>
    public string Aufbau { get; init; } = Werbeaufbau.Rechts;
    public Werbefolge Folge { get; init; }
    /// <summary>Werbearten: Takt, Durchlauf oder dauernd.</summary>
    public string Art { get; init; } = Werbearten.Takt;
    public int AlleMinuten { get; init; }
    /// <summary>Wie lange eingeblendet wird — beim Takt insgesamt, sonst je Bild.</summary>
    public int Sekunden { get; init; }
    /// <summary>Nach so vielen Minuten Sendung kommt die Werbung zum ersten Mal.</summary>
    public int ErstesMalMinuten { get; init; }
    /// <summary>Die freie Reihenfolge der Bilder, nach Namen.</summary>
    public IReadOnlyList<string> Reihe { get; init; } = [];
    /// <summary>Die Bilder, die dieses Design auslässt.</summary>
    public IReadOnlyList<string> Ohne { get; init; } = [];

    /// <summary>
    /// Der Plan eines Designs. Die Grenzen sind die der Eingabe: 1–240 Minuten Abstand, 3–600
    /// Sekunden Dauer, 0–120 Minuten bis zum ersten Mal.
    /// </summary>
    public static Werbeplan Fuer(Overlaydesign? design, Einstellungen e) => new()
    {
        Aufbau = Werbeaufbau.Normieren(design?.WerbungAufbau),
        Folge = Werbevorrat.FolgeAus(design?.WerbungFolge ?? e.WerbungFolge),
        Art = Werbearten.Normieren(design?.WerbungArt),
        AlleMinuten = Math.Clamp(design?.WerbungAlleMinuten ?? e.WerbungAlleMinuten, 1, 240),
        Sekunden = Math.Clamp(design?.WerbungSekunden ?? e.WerbungDauerSekunden, 3, 600),
        // Without a value the first showing comes after one minute, as the overlay expects.
        ErstesMalMinuten = Math.Clamp(design?.WerbungErstesMal ?? 1, 0, 120),
        Reihe = design?.WerbungReihe.ToList() ?? [],
        Ohne = design?.WerbungOhne.ToList() ?? [],
    };

    /// <summary>Der Vorrat in der Folge des Plans, ohne die ausgelassenen Bilder.</summary>
    public IReadOnlyList<Werbestueck> Ordnen(IReadOnlyList<Werbestueck> vorrat)
        => Werbevorrat.Ordnen(vorrat, Folge, Reihe, Ohne);

    /// <summary>Die Einblendung für das Overlay, mit den Motiven in ihrer Folge.</summary>
    public Werbeeinblendung Einblendung(IReadOnlyList<Werbemotiv> motive)
        => new(motive, Werbevorrat.AlsWert(Folge), AlleMinuten * 60, Sekunden, Art, ErstesMalMinuten * 60);
}
