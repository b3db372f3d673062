using System;
using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Highlights;

public sealed class Rundenwoerter
{
  /// <summary>Ob die Worte als Vorlage brauchbar sind; leer sind sie nichts wert und
  /// eine Vorlage mit ihnen findet nichts.</summary>
  public bool Brauchbar => Beginn.Any(w => w.Trim().Length > 0);

  /// <summary>Die üblichen Worte einer Rundenmarke.</summary>
  public static Rundenwoerter Vorlage() => new()
  {
    Beginn = ["EINSATZGEBIET"],
    Sieg = ["SIEG", "VICTORY"],
    Niederlage = ["NIEDERLAGE", "DEFEAT"],
    Ende = ["NÄCHSTE RUNDE"],
  };

  /// <summary>Ein Wort-Feld als kommagetrennter Text zum Ändern.</summary>
  public static string Text(IEnumerable<string> woerter) => string.Join(", ", woerter);

  /// <summary>Was im Feld steht, als einzelne Ausdrücke.</summary>
  public static List<string> Liste(string text)
    => text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

  /// <summary>Die Worte zu einem Zeichen.</summary>
  public List<string> Woerter(Rundenzeichen zeichen) => zeichen switch
  {
    Rundenzeichen.Rundenbeginn => Beginn,
    Rundenzeichen.Sieg => Sieg,
    Rundenzeichen.Niederlage => Niederlage,
    _ => Ende,
  };

  /// <summary>Ob das Zeichen diesen Ausdruck schon kennt. Verglichen wird in der
  /// normalisierten Form, wie im übrigen Programm.</summary>
  public bool Kennt(Rundenzeichen zeichen, string ausdruck)
  {
    // An expression that normalises to nothing is never counted as known.
    var ziel = Feeddeutung.Normalisieren(ausdruck);
    return ziel.Length > 0 && Woerter(zeichen).Any(w => Feeddeutung.Normalisieren(w) == ziel);
  }

  /// <summary>Ergänzt einen Ausdruck beim Zeichen; war schon einer da, kommt keiner dazu.</summary>
  public bool Ergaenzen(Rundenzeichen zeichen, string ausdruck)
  {
    // Commas and any run of whitespace are folded to single spaces, so "NEXT,  ROUND" is stored as
    // "NEXT ROUND".
    var eintrag = string.Join(" ", ausdruck.Split([' ', '\t', '\r', '\n', ','],
      StringSplitOptions.RemoveEmptyEntries));
    // Empty or already known expressions add nothing; the caller counts only true results.
    if (Feeddeutung.Normalisieren(eintrag).Length == 0 || Kennt(zeichen, eintrag))
      return false;
    Woerter(zeichen).Add(eintrag);
    return true;
  }

  /// <summary>Das Wort am Beginn einer Runde; meist „EINSATZGEBIET".</summary>
  public List<string> Beginn { get; set; } = [];

  /// <summary>Mit welchem Wort ein Sieg endet.</summary>
  public List<string> Sieg { get; set; } = [];

  /// <summary>Mit welchem Wort eine Niederlage endet.</summary>
  public List<string> Niederlage { get; set; } = [];

  /// <summary>Mit welchem Wort eine Runde ohne eigenen Ausgang endet.</summary>
  public List<string> Ende { get; set; } = [];

  /// <summary>Eigene Schreibweisen des Ausgangs, jede mit ihren Wörtern.</summary>
  public List<Ausgangswoerter> Ausgaenge { get; set; } = [];

  /// <summary>Die Zonen des Feeds; werden nicht mitgespeichert.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public List<Filmabtastung.Feedzone> Bereiche { get; set; } = [];
}

/// <summary>Eine Schreibweise, die ein Feed für den Ausgang hat, mit den Wörtern dafür.</summary>
public sealed class Ausgangswoerter
{
  public string Name { get; set; } = string.Empty;
  public List<string> Woerter { get; set; } = [];
}
