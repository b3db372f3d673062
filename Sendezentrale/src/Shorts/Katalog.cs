namespace Sendezentrale.Shorts;

using System.Text.Json.Serialization;

using Sendezentrale.Sprachen;


/// <summary>Eine Einblendart aus der Datenbank (Block «einblendungen»).</summary>
/// <param name="Kennung">Der interne Name, etwa «edf1».</param>
/// <param name="Name">Der deutsche Name.</param>
/// <param name="NameEn">Der englische Name.</param>
/// <param name="Von">Der Zustand am Anfang.</param>
/// <param name="Zwischen">Der Zustand in der Mitte, leer wenn die Animation nur zwei Schritte hat.</param>
/// <param name="Ende">Der Zustand am Ende.</param>
/// <param name="Bis">Der Zustand, aus dem gemalt wird, also «eingeblendet» oder «ende».</param>
/// <param name="Art">Die Einteilung in Häkchen, Kreisform, Schieben und so weiter.</param>
public sealed record Einblendung([property: JsonPropertyName("id")] string Kennung,
                                 [property: JsonPropertyName("name")] string Name,
                                 [property: JsonPropertyName("name_en")] string NameEn,
                                 [property: JsonPropertyName("von")] string Von,
                                 [property: JsonPropertyName("zwischen")] string Zwischen,
                                 [property: JsonPropertyName("ende")] string Ende,
                                 [property: JsonPropertyName("bis")] string Bis,
                                 [property: JsonPropertyName("art")] string Art)
{
  /// <summary>Der anzuzeigende Name, je nach Sprache des Programms.</summary>
  public string Anzeige => Sprache.IstEnglisch ? NameEn : Name;
}


/// <summary>Was eine Betonung tut, aus der Datenbank (Block «betonungen»).</summary>
/// <param name="Kennung">Der interne Name, etwa «bet1».</param>
/// <param name="Name">Der deutsche Name.</param>
/// <param name="NameEn">Der englische Name.</param>
/// <param name="Keyframes">Die Zustände im Ablauf als kommagetrennte Zahlen, zum Beispiel «0:0,40:-0,100:0».</param>
/// <param name="Dauer">Wie lange sie dauert, etwa «2s».</param>
/// <param name="Art">Was sie mit dem Stil macht, zum Beispiel «Breite·4,3·3».</param>
public sealed record Betonung([property: JsonPropertyName("id")] string Kennung,
                              [property: JsonPropertyName("name")] string Name,
                              [property: JsonPropertyName("name_en")] string NameEn,
                              [property: JsonPropertyName("kf")] string Keyframes,
                              [property: JsonPropertyName("dauer")] string Dauer,
                              [property: JsonPropertyName("art")] string Art)
{
  /// <summary>Der anzuzeigende Name, je nach Sprache des Programms.</summary>
  public string Anzeige => Sprache.IstEnglisch ? NameEn : Name;
}


/// <summary>Ein Aufkleber aus der Datenbank (Block «zusatz_texte»): Logo, Pfeil, Ball und so weiter.</summary>
/// <param name="Kennung">Der interne Name.</param>
/// <param name="Name">Der deutsche Name.</param>
/// <param name="NameEn">Der englische Name.</param>
public sealed record Aufkleber([property: JsonPropertyName("id")] string Kennung,
                               [property: JsonPropertyName("name")] string Name,
                               [property: JsonPropertyName("name_en")] string NameEn)
{
  /// <summary>Der anzuzeigende Name, je nach Sprache des Programms.</summary>
  public string Anzeige => Sprache.IstEnglisch ? NameEn : Name;
}


/// <summary>Eine Textart aus der Datenbank (Block «texte»).</summary>
/// <param name="Kennung">Der Name der Darstellung, etwa «L3».</param>
/// <param name="Gruppe">Die Gruppe auf Deutsch.</param>
/// <param name="GruppeEn">Die Gruppe auf Englisch.</param>
/// <param name="Name">Der Name auf Deutsch.</param>
/// <param name="NameEn">Der Name auf Englisch.</param>
/// <param name="Html">Der Inhalt von HTML, mit {T} für die Texte, {L} für Einblendung, {B} für Betonung, bei drei Feldern {1}, {2}, {3}.</param>
/// <param name="Vorschlag">Der Vorschlag, was ins Feld soll, auf Deutsch.</param>
/// <param name="VorschlagEn">Der Vorschlag auf Englisch.</param>
/// <param name="Ein">Die Voreinstellung für die Einblendung, etwa «eif2 1000».</param>
/// <param name="Bet">Die Betonung, etwa «cj 4 2000».</param>
public sealed record Textart([property: JsonPropertyName("id")] string Kennung,
                             [property: JsonPropertyName("gruppe")] string Gruppe,
                             [property: JsonPropertyName("gruppe_en")] string GruppeEn,
                             [property: JsonPropertyName("name")] string Name,
                             [property: JsonPropertyName("name_en")] string NameEn,
                             [property: JsonPropertyName("html")] string Html,
                             [property: JsonPropertyName("vorschlag")] string Vorschlag,
                             [property: JsonPropertyName("vorschlag_en")] string VorschlagEn,
                             [property: JsonPropertyName("ein")] string Ein,
                             [property: JsonPropertyName("bet")] string Bet)
{
  /// <summary>Der anzuzeigende Name, je nach Sprache des Programms.</summary>
  public string Anzeige => Sprache.IstEnglisch ? NameEn : Name;


  /// <summary>Die Gruppe je nach Sprache.</summary>
  public string GruppeAnzeige => Sprache.IstEnglisch ? GruppeEn : Gruppe;


  /// <summary>Der Vorschlag je nach Sprache der Zuschauer.</summary>
  public string VorschlagJetzt => Sprache.ZuschauerEnglisch ? VorschlagEn : Vorschlag;


  /// <summary>Wie viele Felder die Zeile im HTML hat, also ob {3} oder {2} im Inhalt steht.</summary>
  public int Felder => Html.Contains("{3}", StringComparison.Ordinal) ? 3 : Html.Contains("{2}", StringComparison.Ordinal) ? 2 : 1;
}
