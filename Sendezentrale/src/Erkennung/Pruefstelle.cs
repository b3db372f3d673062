using Sendezentrale.Highlights;

namespace Sendezentrale.Erkennung;

/// <summary>Eine von Hand gesetzte Stelle, an der die Prüfung abliest: Aufnahme, Sekunde und die Kennung ihres Ereignisses.</summary>
public sealed record Pruefstelle(string Aufnahme, double Sekunde, string Ereignis)
{
    /// <summary>Aufnahme und Zeit, zum Nennen in der Prüfung.</summary>
    public string Titel => Path.GetFileName(Aufnahme) + " " + Kampfmoment.Zeitstempel(Sekunde);
}

/// <summary>Eine abgelesene Prüfstelle: die Zeilen, die im Bild standen, und die Bildgröße, in der sie liegen.</summary>
public sealed record GeleseneStelle(Pruefstelle Stelle, IReadOnlyList<Feedzeile> Zeilen, double Breite, double Hoehe);
