namespace Sendezentrale.Einrichtung;

/// <summary>
/// Eine Vorgabe und ihre Grenzen. Mit gleichen Werten heisst es: genau diesen
/// Wert.
/// </summary>
/// <param name="Von">Untergrenze.</param>
/// <param name="Bis">Obergrenze.</param>
public readonly record struct Vorgabe(int Von, int Bis)
{
    /// <summary>Der vorgeschlagene Wert — die Mitte der Spanne.</summary>
    public int Mitte => (Von + Bis) / 2;

    /// <summary>Als Text.</summary>
    public override string ToString() => Von != Bis ? $"{Von}–{Bis} kbit/s" : $"{Von} kbit/s";
}

/// <summary>
/// Ein Vorschlag für die Sendequalität eines Sendewegs.
/// </summary>
public sealed record Qualitaetsvorschlag(
    Sendeweg Weg,
    Bildformat Groesse,
    int Fps,
    Videocodec Codec,
    string Ratensteuerung,
    int Bitrate,
    int Cqp,
    int KeyframeSekunden,
    string Begruendung)
{
    /// <summary>In einer Zeile für die Übersicht.</summary>
    public string Kurz => $"{Groesse} @{Fps} · {Sendequalitaet.Codecname(Codec)} · " +
        (Ratensteuerung == "CQP" ? $"CQP {Cqp}" : $"CBR {Bitrate} kbit/s");
}
