namespace Sendezentrale.Einrichtung;

// Auflösung in «Breite x Höhe» — «1920x1080» und «2560×1440» zählen gleich. Hier liegt die einzige Stelle,
// die den Text deutet.
public readonly record struct Bildformat(int Breite, int Hoehe)
{
    // Zwischen 8 und 16384 Bildpunkten je Seite.
    public bool Taugt => Breite >= 8 && Hoehe >= 8 && Breite <= 16384 && Hoehe <= 16384;

    // Seitenverhältnis — 0 ohne Höhe, nicht «NaN» im Bericht.
    public double Verhaeltnis => Hoehe <= 0 ? 0 : (double)Breite / Hoehe;

    // Was die Zeile zeigt
    public override string ToString() => $"{Breite}×{Hoehe}";

    // Der Name der Norm, wenn Breite und Höhe genau passen; sonst leer.
    public string Kurzname => (Breite, Hoehe) switch
    {
        (3840, 2160) => "4K",
        (2560, 1440) => "1440p",
        (1920, 1080) => "1080p",
        (1600, 900)  => "900p",
        (1280, 720)  => "720p",
        (3440, 1440) => "UWQHD",
        (2560, 1080) => "UWFHD",
        (5120, 1440) => "DQHD",
        _            => string.Empty
    };

    // Wie die Zeile die Auflösung zeigt — «1920×1080 (1080p)», ohne bekannten Namen nur «Breite×Höhe».
    public string Anzeige => Kurzname.Length > 0 ? $"{this} ({Kurzname})" : ToString();

    // Eine Auflösung aus dem Zeileninhalt lesen — «1280×720», «1280x720», «1280*720»; was ab einer Klammer
    // folgt, zählt nicht.
    public static Bildformat? Lesen(string text)
    {
        // Anything from the first bracket on is cut, so a line shown as "1920×1080 (1080p)" reads
        // back to the same size.
        text = (text ?? string.Empty).Split('(')[0];
        // Trimming the pieces lets "1280 x 720" pass; "1x2x3" gives three pieces and is rejected.
        string[] stuecke = text.Split(['x', 'X', '×', '*'], StringSplitOptions.TrimEntries);
        if (stuecke.Length != 2) return null;
        // TryParse uses the current culture, so digit-group marks in a piece may be accepted or
        // refused depending on the system.
        if (!int.TryParse(stuecke[0], out int breite) || !int.TryParse(stuecke[1], out int hoehe)) return null;
        Bildformat f = new(breite, hoehe);
        // Sizes outside 8..16384 come back as null, just like text that cannot be read.
        return f.Taugt ? f : null;
    }

}
