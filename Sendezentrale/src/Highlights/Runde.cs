namespace Sendezentrale.Highlights;

using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Sprachen;

/// <summary>
/// Eine Runde: von ihrer Überschrift bis kurz nach ihrem Ende.
/// </summary>
public sealed class Runde
{
  /// <summary>Sekunden vor dem Rundenende, ab denen die Endmarke gilt.</summary>
  public const double EndeDavor = 3;

  /// <summary>Sekunden, die die Endmarke über das Rundenende hinausreicht.</summary>
  public const double EndeDanach = 6;

  /// <summary>
  /// Plain settable properties; nothing here keeps Ende after Anfang, which is why Dauer clamps at
  /// zero.
  /// </summary>
  public int Nummer { get; set; }
  public double Anfang { get; set; }
  public double Ende { get; set; }
  public string Karte { get; set; } = string.Empty;
  public string Ausgang { get; set; } = string.Empty;

  /// <summary>
  /// Die Dauer der Runde in Sekunden.
  /// </summary>
  public double Dauer => Math.Max(0, Ende - Anfang);

  /// <summary>
  /// Both bounds are inclusive, so a moment exactly on a boundary counts for this round and also
  /// for an adjoining round sharing that second.
  /// </summary>
  public bool Enthaelt(double sekunde) => sekunde >= Anfang && sekunde <= Ende;

  /// <summary>Wie viele Kills und Tode in der Runde stehen.</summary>
  public (int Kills, int Tode) Zaehlen(IEnumerable<Kampfmoment> momente)
  {
    var inRunde = momente.Where(m => Enthaelt(m.Sekunde)).ToList();
    return (inRunde.Count(m => m.Art == Momentart.Kill), inRunde.Count(m => m.Art == Momentart.Tod));
  }

  /// <summary>Die Rundenmarke am Ende dieser Runde, falls es einen Ausgang gibt.</summary>
  public Kampfmoment? Endmarke()
  {
    // Without an outcome and without a detected end there is nothing to mark, so no moment is
    // produced.
    if (Ausgang.Length == 0 && !EndeGelesen)
      return null;
    return new Kampfmoment
    {
      Sekunde = Ende,
      Art = Momentart.Rundenende,
      Sicherheit = 100,
      Von = Math.Max(Anfang, Ende - EndeDavor),
      Bis = Ende + EndeDanach,
      Quelle = Titel,
    };
  }

  /// <summary>Ob das Ende erkannt ist.</summary>
  public bool EndeGelesen { get; set; }

  /// <summary>Ob eines der beiden Enden vom Verwender oder einem fertigen Kampfbild
  /// festgelegt wurde. Die Zusammenstellung besteht dann nicht darauf, die eigene
  /// Vermutung zu behalten.</summary>
  public bool VonHand { get; set; }

  /// <summary>
  /// Stays German regardless of the interface language, because ZuschauerTitel parses this exact
  /// form: number after "Runde ", parts joined by " · ", outcome last.
  /// </summary>
  public string Titel => $"Runde {Nummer}{(Karte.Length > 0 ? " · " + Karte : string.Empty)} · {(Ausgang.Length > 0 ? Ausgang : "offen")}";

  /// <summary>Der Titel in der Sprache der Oberfläche.</summary>
  public string Anzeigetitel => Sprache.T("Runde {0}", Nummer) + (Karte.Length > 0 ? " · " + Karte : string.Empty)
    + " · " + (Ausgang.Length == 0 ? Sprache.T("offen")
      : Ausgang is "Sieg" or "Niederlage" ? Sprache.T(Ausgang) : Ausgang);

  /// <summary>
  /// Übersetzt einen Rundentitel für englischsprachige Zuschauer.
  /// </summary>
  public static string ZuschauerTitel(string titel)
  {
    // Titles are returned unchanged for German viewers and when empty.
    if (!Sprache.ZuschauerEnglisch || titel.Length == 0)
      return titel;
    var glieder = titel.Split(" · ");
    for (int i = 0; i < glieder.Length; i++)
    {
      // Only the first part is taken as the round number and only a last part after it as the
      // outcome, so a map called like an outcome in the middle is left alone.
      if (i == 0 && glieder[i].StartsWith("Runde ", StringComparison.Ordinal) && int.TryParse(glieder[i][6..], out int nr))
        glieder[i] = Sprache.Z("Runde {0}", nr);
      else if (i > 0 && i == glieder.Length - 1 && glieder[i] is "Sieg" or "Niederlage" or "offen")
        glieder[i] = Sprache.Z(glieder[i]);
    }
    return string.Join(" · ", glieder);
  }
}
