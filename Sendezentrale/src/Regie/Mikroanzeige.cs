namespace Sendezentrale.Regie;

/// <summary>
/// Was die Mikroanzeige zeigt — Sprechen und Warnung SEPARAT. Die Warnung meldet
/// den Zustand (du sprichst, der Stream hört nicht zu), nicht die Flanke.
/// </summary>
public static class Mikroanzeige
{
    /// <summary>Segmente der Leiste — ganze Schritte, nie ein Balken zwischen zwei Stufen.</summary>
    public const int Segmente = 10;

    /// <summary>Unten der Stufen in dB — darunter bleibt die Leiste dunkel.</summary>
    public const double UntenDb = -60d;

    /// <summary>Ab hier gilt der Pegel als Sprache — auch wenn die Leiste noch dunkel ist.</summary>
    public const double SprechenAbDb = -40d;

    /// <summary>Ab so langem Sprechen meldet die Warnung, der Stream hört nicht zu.</summary>
    public static readonly TimeSpan WarnungNach = TimeSpan.FromMilliseconds(600);

    /// <summary>Dezibel zu einer linearen Amplitude — Stille ist −100 dB, nie −∞.</summary>
    public static double Dezibel(double linear) => linear <= 1e-5 ? -100d : 20d * Math.Log10(linear);

    /// <summary>Wie viele Segmente von unten leuchten — ganze Stufen, niemals ein Balken dazwischen.</summary>
    public static int Leuchtend(double linear)
        => (int)Math.Round(Math.Clamp((Dezibel(linear) - UntenDb) / (0d - UntenDb), 0d, 1d) * Segmente);

    /// <summary>Grün, gelb, rot — wie der VU-Meter des Mischpults.</summary>
    public static Pegelfarbe Farbe(int segment)
    {
        // Segment is counted from 0 at the bottom, and this is the dB at its upper edge, 6 dB per
        // segment. Segment 0 ends at −54, segment 6 at −18 and segment 9 at 0.
        double db = UntenDb + (segment + 1) * ((0d - UntenDb) / Segmente);
        // Both limits are inclusive, so the ten segments split into seven green (up to −18), two
        // yellow (−12 and −6) and one red (0). Changing UntenDb or Segmente moves this split.
        return db <= -18d ? Pegelfarbe.Gruen : db <= -6d ? Pegelfarbe.Gelb : Pegelfarbe.Rot;
    }

    /// <summary>Ob dieser Pegel als Sprache gilt — ein Raunen des offenen Mikrofons bleibt stumm.</summary>
    public static bool Spricht(double linear) => Dezibel(linear) > SprechenAbDb;

    /// <summary>
    /// Die Warnung, wenn gesprochen wird, obwohl OBS das Mikrofon stumm hat. Sie meldet
    /// den Zustand, solange er anhält, nicht nur den Moment, in dem er beginnt.
    /// </summary>
    public static string Warnung(bool? obsStumm, TimeSpan sprichtSeit) =>
        obsStumm == true && sprichtSeit >= WarnungNach ? Sprachen.Sprache.T("Du sprichst — der Stream hört dich nicht") : string.Empty;

    /// <summary>Eine Zeile der Anzeige — mit «taub», wenn das Mikrofon nichts zugespielt bekommt.</summary>
    public static string Feld(string wer, bool? stumm, bool taub = false)
        => taub ? Sprachen.Sprache.T("{0} taub", wer) : stumm is null ? wer + " —" : stumm.Value ? Sprachen.Sprache.T("{0} stumm", wer) : Sprachen.Sprache.T("{0} an", wer);
}
