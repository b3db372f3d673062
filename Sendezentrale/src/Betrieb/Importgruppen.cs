using System.Text.Json;

namespace Sendezentrale.Betrieb;

/// <summary>
/// Die Gruppen, in die ein Punkt eines Importprotokolls f&#228;llt.
/// </summary>
public static class Importgruppen
{
    /// <summary>Beim Import automatisch angepasst.</summary>
    public const string Angepasst = "angepasst";

    /// <summary>
    /// Needs checking by hand; counts for BrauchtPruefung.
    /// </summary>
    public const string Pruefen = "pruefen";

    /// <summary>
    /// Something the package refers to is missing; also needs checking.
    /// </summary>
    public const string Fehlt = "fehlt";

    /// <summary>
    /// Taken over unchanged; the only group that needs no check, and the fallback for unknown
    /// values in Text.
    /// </summary>
    public const string Uebernommen = "uebernommen";

    /// <summary>Welche Gruppen gepr&#252;ft werden m&#252;ssen.</summary>
    public static bool BrauchtPruefung(string gruppe) =>
        gruppe is Angepasst or Pruefen or Fehlt;

    /// <summary>Der Anzeigetext der Gruppe in der gew&#228;hlten Sprache.</summary>
    public static string Text(string gruppe) => gruppe switch
    {
        Angepasst => Sendezentrale.Sprachen.Sprache.T("Automatisch angepasst"),
        Pruefen => Sendezentrale.Sprachen.Sprache.T("Bitte prüfen"),
        Fehlt => Sendezentrale.Sprachen.Sprache.T("Fehlt"),
        _ => Sendezentrale.Sprachen.Sprache.T("Übernommen"),
    };

    /// <summary>Die Reihenfolge, in der sie sich sortieren.</summary>
    public static readonly IReadOnlyList<string> Reihenfolge = new[] { Angepasst, Pruefen, Fehlt, Uebernommen };
}
