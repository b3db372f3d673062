namespace Sendezentrale.Erkennung;

/// <summary>Was ein Modell je Million Tokel kostet, in USD.</summary>
public sealed record Modellpreis(string Modell, string Anzeige,
    decimal Eingabe, decimal Ausgabe, bool Gratistarif);

/// <summary>Die Satztafel der Gemini-API-Preise, mit Stand.</summary>
public static class Kipreise
{
    public const string Quelle = "https://ai.google.dev/gemini-api/docs/pricing";

    /// <summary>Das Vorgabemodell.</summary>
    public const string Vorgabemodell = "gemini-3.5-flash-lite";

    public static readonly DateOnly Stand = new DateOnly(2026, 9, 24);
    public static readonly DateOnly Gelesen = new DateOnly(2026, 9, 28);

    public static Modellpreis? Fuer(string modell)
    {
        // A leading "models/" prefix is dropped and case is ignored, so "models/Gemini-3.5-Flash"
        // finds "gemini-3.5-flash". Unknown names give null.
        var name = modell.Trim();
        if (name.StartsWith("models/", StringComparison.OrdinalIgnoreCase)) name = name[7..];
        return Tabelle.FirstOrDefault(p =>
            string.Equals(p.Modell, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Die bekannten Modelle mit ihren Sätzen.</summary>
    public static readonly IReadOnlyList<Modellpreis> Tabelle = new[]
    {
        new Modellpreis("gemini-3.5-flash-lite", "Gemini 3.5 Flash-Lite", 0.30m, 2.50m,
            Gratistarif: true),
        new Modellpreis("gemini-3.5-flash", "Gemini 3.5 Flash", 1.50m, 9.00m,
            Gratistarif: true),
    };

    /// <summary>
    /// Both dates go through the language's date format, day first or month first.
    /// </summary>
    public static string Datum => Sprachen.Sprache.T(
        "Preise vom {0} (gelesen {1})",
        Sprachen.Sprache.Zeit(Stand.ToDateTime(TimeOnly.MinValue), "dd.MM.yyyy", "MM/dd/yyyy"),
        Sprachen.Sprache.Zeit(Gelesen.ToDateTime(TimeOnly.MinValue), "dd.MM.yyyy", "MM/dd/yyyy"));
}

/// <summary>Wie viele Tokel ein Bild kostet — nach Kacheln gerechnet.</summary>
public static class Bildtoken
{
    /// <summary>Ein Bild von höchstens 384 px in jeder Richtung kostet 258.</summary>
    public const int JeKachel = 258;
    public const int KleinBis = 384;

    public static int Rechnen(int breite, int hoehe)
    {
        if (breite <= 0 || hoehe <= 0) return 0;
        // Both sides at most 384 px count as a single tile.
        if (breite <= KleinBis && hoehe <= KleinBis) return JeKachel;
        // The tile edge is the shorter side divided by 1.5, rounded down. Example: 1280×720 gives
        // tile 480, 3×2 tiles, 1548 tokens.
        var kachel = Math.Max(1, (int)Math.Floor(Math.Min(breite, hoehe) / 1.5));
        var k1 = (int)Math.Ceiling((double)breite / kachel);
        var k2 = (int)Math.Ceiling((double)hoehe / kachel);
        return k1 * k2 * JeKachel;
    }

    /// <summary>
    /// Exact, since Rechnen always returns a multiple of JeKachel.
    /// </summary>
    public static int Kacheln(int breite, int hoehe) => Rechnen(breite, hoehe) / JeKachel;
}

/// <summary>Wie viele Tokel eine Textstelle ausmacht, geschätzt.</summary>
public static class Texttoken
{
    public const double ZeichenJeToken = 3;
    /// <summary>Die vorgesehene Antwort je Anfrage.</summary>
    public const int AntwortHoechstens = 256;

    /// <summary>
    /// Rough rule: three characters per token, rounded up; an empty text gives 0.
    /// </summary>
    public static int Schaetzen(string text) => (int)Math.Ceiling(text.Length / ZeichenJeToken);
}
