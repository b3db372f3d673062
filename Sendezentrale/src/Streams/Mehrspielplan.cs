namespace Sendezentrale.Streams;

/// <summary>
/// Der Mehrspielplan: ein Termin, bei dem die Spiele nacheinander kommen —
/// ein Abschnitt je Spiel, dazu die Regeln für Wechsel und Weiter.
/// </summary>
public sealed class Mehrspielplan
{
    /// <summary>Die Abschnitte, in der Reihenfolge der Sendung.</summary>
    public List<Terminabschnitt> Abschnitte { get; set; } = new();

    /// <summary>Die Zeiten der Wechsel zwischen den Abschnitten.</summary>
    public List<DateTime> Wechselzeiten { get; set; } = new();

    /// <summary>
    /// The Wechsel rule, "hand" by default.
    /// </summary>
    public string Wechsel
    {
        get;
        set;
    } = "hand";

    /// <summary>Die Weiter-Regel.</summary>
    public string Weiter
    {
        get;
        set;
    } = "erkennung";

    /// <summary>Die Aufnahme läuft durch alle Abschnitte.</summary>
    public bool AufnahmeDurchgehend { get; set; } = false;

    /// <summary>
    /// A deep copy: sections and change times get new lists, so editing the copy leaves this plan
    /// unchanged.
    /// </summary>
    public Mehrspielplan Kopie() => new()
    {
        Abschnitte = Abschnitte.Select(a => a.Kopie()).ToList(),
        Wechsel = Wechsel,
        Weiter = Weiter,
        AufnahmeDurchgehend = AufnahmeDurchgehend,
        Wechselzeiten = [.. Wechselzeiten],
    };
}

/// <summary>
/// Ein Spiel im Mehrspielplan: die Spiel-Angabe, ihr Design und ihre Dauer
/// in Minuten.
/// </summary>
public sealed class Terminabschnitt
{
    public string Spiel { get; set; } = string.Empty;

    public string Design { get; set; } = string.Empty;

    /// <summary>
    /// Each section lasts 60 minutes unless set otherwise.
    /// </summary>
    public int Minuten { get; set; } = 60;

    /// <summary>
    /// A memberwise copy is a full copy here, since the class holds only strings and an int.
    /// </summary>
    public Terminabschnitt Kopie() => (Terminabschnitt)MemberwiseClone();
}
