using System.Text.Json.Serialization;

namespace Sendezentrale.Overlay;

/// <summary>Ein Rechteck in Prozent der Leinwand: x links, y oben, Breite, Höhe.</summary>
public readonly record struct Rechteck(double X, double Y, double Breite, double Hoehe)
{
    public double Rechts => X + Breite;
    public double Unten => Y + Hoehe;

    /// <summary>
    /// The edges count as inside, so a point on a shared border lies in both neighbours.
    /// </summary>
    public bool Enthaelt(double x, double y) => x >= X && x <= Rechts && y >= Y && y <= Unten;

    /// <summary>Die Pixel dieser Flächenanteile auf einer Leinwand, gerundet.</summary>
    public (double X, double Y, double Breite, double Hoehe) AufLeinwand(double leinwandBreite, double leinwandHoehe) =>
        (Math.Round(leinwandBreite * X / 100), Math.Round(leinwandHoehe * Y / 100),
         Math.Round(leinwandBreite * Breite / 100), Math.Round(leinwandHoehe * Hoehe / 100));

    /// <summary>Dieses Rechteck als Zone.</summary>
    public Zone AlsZone(bool restFuellen = true) => new()
    {
        X = X, Y = Y, Breite = Breite, Hoehe = Hoehe,
        RestFuellen = restFuellen,
    };

    /// <summary>Dieses Rechteck als CSS, an absolut positioniertem Kind.</summary>
    public string Css()
    {
        // Invariant culture keeps the decimal point, because a comma would produce invalid CSS;
        // right, bottom and transform are reset so that styles the element inherits cannot shift
        // the box.
        return FormattableString.Invariant($"left:{X:0.###}%;top:{Y:0.###}%;width:{Breite:0.###}%;height:{Hoehe:0.###}%;right:auto;bottom:auto;transform:none;box-sizing:border-box;");
    }

    public override string ToString() => FormattableString.Invariant($"{X:0.#} / {Y:0.#} · {Breite:0.#} × {Hoehe:0.#} %");

    public static readonly Rechteck Voll = new(0, 0, 100, 100);
}

/// <summary>Knoten des Layoutbaums.</summary>
/// <remarks>
/// Ein Blatt trägt eine <see cref="Zone"/>, ein innerer Knoten eine <see cref="Layoutknoten.Teilung"/>.
/// </remarks>
public sealed class Layoutknoten
{
    public const string Senkrecht = "senkrecht"; // linke/rechte Teilung
    public const string Waagrecht = "waagrecht"; // obere/untere Teilung

    public string Teilung { get; set; } = string.Empty;
    /// <summary>
    /// Percentage of the parent that goes to A; 50 gives an even split.
    /// </summary>
    public double Anteil { get; set; } = 50;
    public string Zone { get; set; } = string.Empty;
    public Layoutknoten? A { get; set; }
    public Layoutknoten? B { get; set; }

    [JsonIgnore] // ergibt sich aus Teilung/A/B
    public bool IstZone => Teilung.Length == 0 || A is null || B is null;

    public static Layoutknoten Blatt(string zone) => new() { Zone = zone };
    public static Layoutknoten Links(double anteil, Layoutknoten a, Layoutknoten b) =>
        new() { Teilung = Senkrecht, Anteil = anteil, A = a, B = b };
    public static Layoutknoten Oben(double anteil, Layoutknoten a, Layoutknoten b) =>
        new() { Teilung = Waagrecht, Anteil = anteil, A = a, B = b };

    /// <summary>
    /// Recursive, so a very deep tree costs stack depth; the null children stay null.
    /// </summary>
    public Layoutknoten Kopie() => new()
    {
        Teilung = Teilung,
        Anteil = Anteil,
        Zone = Zone,
        A = A?.Kopie(),
        B = B?.Kopie(),
    };
}

/// <summary>Eine frei schwebende Zone, die über dem Baum liegt.</summary>
public sealed class Schwebezone
{
    public string Zone { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Breite { get; set; } = 25;
    public double Hoehe { get; set; } = 25;

    [JsonIgnore]
    public Rechteck Rechteck => Layoutrechner.Begrenzt(new Rechteck(X, Y, Breite, Hoehe));

    /// <summary>
    /// A shallow clone is enough because every member is a string or a double.
    /// </summary>
    public Schwebezone Kopie() => (Schwebezone)MemberwiseClone();
}

/// <summary>
/// Ein Mischpultlayout: der Baum, der in Prozent teilt, die frei schwebenden Zonen
/// und die Teilungspunkte.
/// </summary>
/// <remarks>
/// Referenziert wird mit der <see cref="Kennung"/>.
/// </remarks>
public sealed class Designlayout
{
    /// <summary>
    /// Eight hex characters from a fresh GUID: short enough to reference, but collisions are
    /// possible across many layouts, so the Kennung is not guaranteed unique.
    /// </summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = string.Empty;

    /// <summary>Kennung der Vorlage, deren Aufbau überschrieben wird. Leer: die Standardvorlage.</summary>
    public string Vorlage { get; set; } = string.Empty;

    public Layoutknoten Baum { get; set; } = Layoutknoten.Blatt("Spiel");

    /// <summary>
    /// Die frei schwebenden Zonen. Sie liegen über dem Baum und nicht in ihm.
    /// </summary>
    public List<Schwebezone> Schwebend { get; set; } = new();

    /// <summary>
    /// Teilungspunkte in Prozent, je Schlüssel ohne Beachtung der Groß- und Kleinschreibung.
    /// </summary>
    public Dictionary<string, List<double>> Teilungen { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ob freier Platz aufgefüllt wird.</summary>
    public bool RestFuellen { get; set; } = true;

    /// <summary>
    /// Deep copy: the tree, floating zones and split lists are duplicated so that a variant derived
    /// from a template can be edited without touching the template. Without neueKennung the copy
    /// keeps the same Kennung and would be referenced as the same layout.
    /// </summary>
    public Designlayout Kopie(bool neueKennung = false) => new()
    {
        Kennung = neueKennung ? Guid.NewGuid().ToString("N")[..8] : Kennung,
        Name = Name,
        Vorlage = Vorlage,
        Baum = Baum.Kopie(),
        RestFuellen = RestFuellen,
        Schwebend = Schwebend.Select(s => s.Kopie()).ToList(),
        Teilungen = Teilungen.ToDictionary(p => p.Key, p => p.Value.ToList(), StringComparer.OrdinalIgnoreCase),
    };

    public override string ToString() => Name;
}

/// <summary>Ein im Layout freigehaltener Platz für ein Element einer Zone.</summary>
public sealed class Elementplatz
{
    /// <summary>Die Punkte sind Prozent der Leinwand, links insgesamt, oben insgesamt.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Breite { get; set; } = 20;
    public double Hoehe { get; set; } = 20;
    public int Reihe { get; set; }

    /// <summary>
    /// Die Zone, die diesen Platz trägt.
    /// Leer: frei.
    /// </summary>
    public string Zone { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IstFrei => Zone.Trim().Length == 0;

    /// <summary>
    /// Der auf die Leinwand begrenzte Anteil.
    /// </summary>
    [JsonIgnore]
    public Rechteck Rechteck => Layoutrechner.Begrenzt(new Rechteck(X, Y, Breite, Hoehe));

    public Elementplatz Kopie() => (Elementplatz)MemberwiseClone();
}

/// <summary>Eine Trennlinie im Zonenbaum, mit ihrem Bereich.</summary>
public sealed record Layoutlinie(
    Layoutknoten Knoten, string Zone, int Index, bool Senkrecht, Rechteck Bereich, double Lage);
