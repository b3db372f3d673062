using Sendezentrale.Einrichtung;
using Sendezentrale.Overlay;
using Screen = System.Windows.Forms.Screen;

namespace Sendezentrale.App;

/// <summary>
/// Die angeschlossenen Bildschirme, wie Windows sie meldet — für die Bildschirmaufnahme, den
/// Fehlerbericht und das Format von Spiel und Leinwand.
/// </summary>
public static class Bildschirme
{
    /// <summary>
    /// Ein Bildschirm: seine Nummer bei Windows (DISPLAY1 → 1), seine Gerätekennung, die Auflösung und
    /// ob er die Hauptanzeige ist.
    /// </summary>
    public sealed record Monitor(int Nummer, string Kennung, Bildformat Aufloesung, bool Haupt)
    {
        /// <summary>Der Gerätename ohne Vorsatz, etwa «DISPLAY2».</summary>
        public string Geraet => Kennung.TrimStart('\\', '.');

        /// <summary>Wie er in Listen steht: «Bildschirm 2 · 2560×1440 · Hauptanzeige».</summary>
        public string Text => Bildquellen.Bildschirmtext(Nummer, Aufloesung.Breite, Aufloesung.Hoehe, Haupt);
    }

    /// <summary>Alle Bildschirme; die Hauptanzeige ist mit <see cref="Monitor.Haupt"/> markiert.</summary>
    public static IReadOnlyList<Monitor> Alle() =>
        Screen.AllScreens.Select((s, i) => new Monitor(Nummer(s.DeviceName, i), s.DeviceName,
            new Bildformat(s.Bounds.Width, s.Bounds.Height), s.Primary)).ToList();

    /// <summary>Der Bildschirm, nach dem sich Spiel und Leinwand richten: die Hauptanzeige, sonst der erste; null ohne Bildschirm.</summary>
    public static Monitor? Massgeblich()
    {
        var alle = Alle();
        return alle.FirstOrDefault(m => m.Haupt) ?? alle.FirstOrDefault();
    }

    /// <summary>Die Zahl am Ende des Gerätenamens («\\.\DISPLAY2» → 2), sonst die Stelle in der Liste ab 1.</summary>
    private static int Nummer(string geraet, int stelle)
    {
        var ziffern = new string(geraet.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return int.TryParse(ziffern, out var nummer) && nummer > 0 ? nummer : stelle + 1;
    }
}
