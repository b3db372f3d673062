namespace Sendezentrale.Highlights;

/// <summary>Worauf ein Zähler ruht.</summary>
public enum Zaehlweise
{
    Runde,
    Aufnahme,
    Video,
}

/// <summary>Woher ein Wert kommt.</summary>
public enum Zaehlwert
{
    Gezaehlt,
    Abgelesen,
}

public enum Rundenzeichen
{
    /// <summary>
    /// Signs found at the round boundary.
    /// </summary>
    Rundenbeginn,
    /// <summary>Die eigene Mannschaft hat die Runde gewonnen.</summary>
    Sieg,
    /// <summary>Die gegnerische Mannschaft hat die Runde gewonnen.</summary>
    Niederlage,
    Rundenende,
}

public enum Momentart
{
    /// <summary>
    /// Kind of a detected moment.
    /// </summary>
    Kill,
    Tod,
    Ereignis,
    Rundenende,
    Rundenbeginn,
}

public enum Beispielart
{
    /// <summary>
    /// Kind of a learned example.
    /// </summary>
    Kill,
    Tod,
    Alltag,
    Rundenbeginn,
    Rundenende,
    Ereignis,
}

/// <summary>Woher ein Beispiel kommt.</summary>
public enum Beispielquelle
{
    /// <summary>
    /// Eingespielt marks examples that came from imported files.
    /// </summary>
    Frueher,
    Manuell,
    KiGefuehrt,
    KiTotal,
    Eingespielt,
}
