namespace Sendezentrale.Overlay;

public sealed class Likeangaben
{
    public string Textstil { get; set; } = "trotzdem";

    public string Ablauf { get; set; } = "scrollen";

    public bool MitSymbol { get; set; }

    public List<string> Symbole { get; set; } = [];

    public string Symbolstil { get; set; } = "klassisch";

    public string Bewegung { get; set; } = "steigt";

    public string Haut { get; set; } = "neutral";

    public string Farbe { get; set; } = "weiß";

    public int Textgroesse { get; set; } = 72;

    public int Symbolgroesse { get; set; } = 140;

    public int Minuten { get; set; }

    public int Sekunden { get; set; } = 8;

    public bool Automatisch { get; set; }

    public int ErstesNach { get; set; } = 20;

    public int Hoechstens { get; set; } = 2;

    /// <summary>
    /// Symbole gets its own list so editing the copy's symbols leaves the original untouched; all
    /// other members are strings or values and are shared or copied by MemberwiseClone.
    /// </summary>
    public Likeangaben Kopie()
    {
        var kopie = (Likeangaben)MemberwiseClone();
        kopie.Symbole = Symbole.ToList();
        return kopie;
    }
}
