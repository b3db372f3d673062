namespace Sendezentrale.Erkennung;

public enum Ereignisrolle
{
    /// <summary>
    /// How a detected event relates to a round.
    /// </summary>
    Moment,
    Rundengrenze,
    Rundenausgang,
}

public enum Erkennungsstand
{
    /// <summary>
    /// How far detection has learned a game, from too few examples up to the factory pattern.
    /// </summary>
    ZuWenig,
    Nutzbar,
    Bereit,
    Werkmuster,
}

public interface IKianfrage
{
    /// <summary>
    /// Sends a prompt and images to the named model; the token cancels the request.
    /// </summary>
    Task<Kiantwort> FragenAsync(string modell, string anweisung, IReadOnlyList<byte[]> bilder, CancellationToken abbruch);
}

public interface IKibildquelle
{
    /// <summary>
    /// Fetches an image at the given second, restricted to the area and scaled to the width.
    /// </summary>
    Task<Kibild> BildAsync(double sekunde, Sendezentrale.Highlights.Filmabtastung.Feedzone bereich, int breite, CancellationToken abbruch);
}

public enum Kiaufgabe
{
    Text,
    Bildanalyse,
    Bilderzeugung,
}

public enum Kikosten
{
    Preisliste,
    Abo,
    Lokal,
}

public enum Kilaufende
{
    /// <summary>
    /// Why an AI run ended.
    /// </summary>
    ZielErreicht,
    Durch,
    Tageslimit,
    Angehalten,
    Fehler,
}

public enum Kiweg
{
    Manuell,
    Gefuehrt,
    Total,
}

/// <summary>Die Seite, auf der ein Name steht.</summary>
public enum Namensseite
{
    Egal,
    Links,
    Rechts,
}

public enum Rundenseite
{
    Beginn,
    Ende,
}
