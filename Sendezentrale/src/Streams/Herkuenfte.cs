namespace Sendezentrale.Streams;

/// <summary>
/// Woher ein Termin stammt — nur Anzeige und Zusammengehörigkeit; nach dem Erzeugen gilt der Termin selbst.
/// </summary>
public static class Herkuenfte
{
    /// <summary>Von Hand in der Planmaske angelegt.</summary>
    public const string Hand = "";

    /// <summary>Aus dem Wochenplan.</summary>
    public const string Wochenplan = "wochenplan";

    /// <summary>Aus einer Serie.</summary>
    public const string Serie = "serie";

    /// <summary>Aus einem erstellten Veranstaltungstermin.</summary>
    public const string Event = "event";

    /// <summary>
    /// Spontan shows its key as it stands. Hand and any unknown value fall through to "einzeln".
    /// </summary>
    public static string Anzeige(string herkunft) => herkunft switch
    {
        Wochenplan => "Wochenplan",
        Serie => "Serie",
        Event => "Event",
        Spontan => Spontan,
        _ => "einzeln",
    };

    /// <summary>Spontan angelegt.</summary>
    public const string Spontan = "spontan";
}
