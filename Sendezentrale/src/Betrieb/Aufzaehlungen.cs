namespace Sendezentrale.Betrieb;

/// <summary>
/// Whether a file is new, changed or unchanged.
/// </summary>
public enum Aenderungsart
{
    Neu,
    Geaendert,
    Unveraendert,
}

/// <summary>
/// Purpose of a Discord message.
/// </summary>
public enum Discordzweck
{
    Meldung,
    Live,
    Ergebnis,
    Wochenplan,
}
