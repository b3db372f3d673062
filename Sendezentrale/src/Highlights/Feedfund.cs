namespace Sendezentrale.Highlights;

/// <summary>
/// Ein in einer Feedzeile erkannter Moment: die Art, die Zeile, ob der Name genau getroffen wurde,
/// der Name des Gegners (bei Kill und Tod) und die Kennung der Ereignisart.
/// </summary>
public sealed record Feedfund(Momentart Art, Feedzeile Zeile, bool Genau, string Gegner = "", string Ereignis = "", string Signal = "")
{
    /// <summary>100 bei genauem Namenstreffer, sonst 80.</summary>
    public int Sicherheit => Genau ? 100 : 80;

    /// <summary>Kurzbeschreibung des Fundes als Quelle eines Moments.</summary>
    public string Kurz
    {
        get
        {
            // Event text is cut to 60 characters plus an ellipsis so that a long feed line stays
            // short as a source.
            if (Art == Momentart.Ereignis)
                return Zeile.Text.Length <= 60 ? Zeile.Text : Zeile.Text.Substring(0, 60) + "…";
            // Without a named opponent the whole line is the source; otherwise an arrow shows the
            // direction: → for a kill, ← for a death.
            if (Gegner.Length <= 0) return Zeile.Text;
            return (Art == Momentart.Kill ? "→ " : "← ") + Gegner;
        }
    }
}
