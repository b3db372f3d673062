using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>
/// Liest die Texte beim Finden einer Rundenmarke und macht daraus Vorschläge
/// für die Worte einer Rundenmarke.</summary>
public static class Rundenlesen
{
  public const double Umkreis = 2.0;

  /// <summary>So viele Vorschläge, mehr als das liest niemand.</summary>
  public const int Hoechstens = 40;

  /// <summary>So viele Vorschläge dürfen von vornherein angehakt sein.</summary>
  public const int HoechstensAngehakt = 3;

  /// <summary>Welches Zeichen zu dieser Art Moment gehört.</summary>
  public static Rundenzeichen Zeichen(Momentart art) =>
    art == Momentart.Rundenbeginn ? Rundenzeichen.Rundenbeginn : Rundenzeichen.Rundenende;

  /// <summary>Meint der gelesene Text Sieg oder Niederlage? Die bekannten Worte
  /// werden zuerst geprüft.</summary>
  public static Rundenzeichen Zuordnung(string text, Momentart art,
    Rundenwoerter? bekannt)
  {
    // A round start is never split further, so the text is not even read here.
    if (art == Momentart.Rundenbeginn)
      return Rundenzeichen.Rundenbeginn;

    var worte = Rundensuche.Worte(text);
    var vorlage = Rundenwoerter.Vorlage();
    bool Enthaelt(IEnumerable<string> liste)
      => liste.Any(w => Rundensuche.Drin(worte, w));

    // Words the user confirmed are tested before the template and the fixed extras, and victory
    // before defeat, so text holding both kinds of word counts as a victory.
    if (Enthaelt((bekannt?.Sieg ?? []).Concat(vorlage.Sieg).Concat(SiegExtra)))
      return Rundenzeichen.Sieg;
    if (Enthaelt((bekannt?.Niederlage ?? []).Concat(vorlage.Niederlage).Concat(NiederlageExtra)))
      return Rundenzeichen.Niederlage;
    // Text with neither kind of word stays a plain round end rather than being dropped.
    return Rundenzeichen.Rundenende;
  }

  /// <summary>Die in Zeilen getrennten Vorschläge beim Finden einer Rundenmarke.</summary>
  public static List<Rundenvorschlag> Vorschlaege(IEnumerable<Feedzeile> zeilen,
    Momentart art, Rundenwoerter? bekannt)
  {
    // Lines without any recognised words are dropped first so that the height maximum and the
    // ranking only see readable lines.
    var gelesen = zeilen.Where(z => z.Woerter.Count > 0).ToList();
    if (gelesen.Count == 0)
      return [];

    // The tallest line is the reference for pre-ticking: a piece must reach 60 percent of it, e.g.
    // at a maximum of 50 a line of 30 qualifies and one of 29 does not.
    var hoechste = gelesen.Max(z => z.Hoehe);
    var je = new Dictionary<string, (string Text, double Hoehe, double Oben, bool Anfang)>();
    foreach (var zeile in gelesen)
    {
      var stuecke = Stuecke(zeile);
      for (int i = 0; i < stuecke.Count; i++)
      {
        var text = stuecke[i];
        var schluessel = Feeddeutung.Normalisieren(text);
        if (schluessel.Length == 0)
          continue;
        // Derselbe Text kann mehrfach gelesen werden; es bleibt der größte.
        if (je.TryGetValue(schluessel, out var alt) && alt.Hoehe >= zeile.Hoehe)
          continue;
        // The key is the normalised text, so spellings that normalise alike collapse into one
        // suggestion; the flag records whether the piece opened its line.
        je[schluessel] = (text, zeile.Hoehe, zeile.Oben, i == 0);
      }
    }

    // Larger text ranks first and, at equal height, the higher line on screen; only the first
    // Hoechstens entries survive.
    var rangfolge = je.Values
      .OrderByDescending(k => k.Hoehe)
      .ThenBy(k => k.Oben)
      .Take(Hoechstens);

    var ergebnis = new List<Rundenvorschlag>();
    int angehakt = 0;
    foreach (var (text, hoehe, _, alsZeileErkannt) in rangfolge)
    {
      var zuordnung = Zuordnung(text, art, bekannt);
      // A suggestion counts as learned if the exact expression is known or one of its non-blank
      // words is found inside it; learned entries are never pre-ticked again.
      bool gelernt = bekannt is { } b
        && (b.Kennt(zuordnung, text) || b.Woerter(zuordnung).Any(w
          => w.Trim().Length > 0 && Rundensuche.Drin(Rundensuche.Worte(text), w)));
      // Große Zeilen in Großschrift werden vorangehakt; eine lesbare
      // Kampfinfo steht nicht so groß im Feed.
      var buchstaben = text.Where(char.IsLetter).ToList();
      // Requires at least 4 letters, at least three quarters of them upper case (e.g. 6 of 8), at
      // most 4 space-separated parts, and stops once HoechstensAngehakt are ticked, so later rows
      // stay unticked in rank order.
      bool vorhaken = buchstaben.Count >= 4
        && buchstaben.Count(char.IsUpper) >= buchstaben.Count * 0.75
        && hoehe >= hoechste * 0.6
        && text.Split(' ').Length <= 4
        // Beim Rundenbeginn zählt nur das erste Stück einer Zeile.
        && (art != Momentart.Rundenbeginn || alsZeileErkannt)
        && !gelernt
        && angehakt < HoechstensAngehakt;
      if (vorhaken)
        angehakt++;
      ergebnis.Add(new Rundenvorschlag(text, zuordnung, vorhaken, gelernt));
    }
    return ergebnis;
  }

  /// <summary>Übernimmt die angehakten Ausdrücke; so viele, wie dazugekommen sind.</summary>
  public static int Uebernehmen(Rundenwoerter woerter,
    IEnumerable<Rundenvorschlag> angehakt)
    => angehakt.Count(v => woerter.Ergaenzen(v.Zuordnung, v.Text));

  /// <summary>Der stärkste Ausgang unter dem, was für eine Rundenmarke angehakt ist.</summary>
  public static string Ausgang(IEnumerable<Rundenvorschlag> angehakt)
  {
    // Victory outranks defeat whatever the order of the ticked entries; with neither the outcome
    // is empty.
    var zeichen = angehakt.Select(v => v.Zuordnung).ToList();
    if (zeichen.Contains(Rundenzeichen.Sieg))
      return "Sieg";
    if (zeichen.Contains(Rundenzeichen.Niederlage))
      return "Niederlage";
    return string.Empty;
  }

  /// <summary>Liest die Pixel an einer Stelle des Feedfilms anders auf: größer,
  /// schärfer getastet, die ganzen Zeilen statt einzelner Zonen.</summary>
  public static async Task<List<Rundenmarkenbild>> LesenAsync(string ffmpeg, string aufnahme,
    double sekunde, double dauer, string ordner,
    CancellationToken abbruch = default)
  {
    if (!Feedleser.Verfuegbar)
      throw new InvalidOperationException(Sprache.T("Die Texterkennung von Windows steht nicht zur Verfügung."));

    // Seeking is kept 0.1 s short of the recording's end, and never below zero for very short
    // recordings.
    double ende = Math.Max(0, dauer - 0.1);
    // Die Marke steht nicht hundertprozentig am Schlag; kurz davor oder danach lesen
    // hilft, wenn die Flächen unter dem Cursor nichts ergeben.
    var stellen = new[] { sekunde, sekunde - 2, sekunde + 2 }
      .Select(s => Math.Round(Math.Clamp(s, 0, ende), 2)).Distinct().ToList();

    var bilder = new List<Rundenmarkenbild>();
    for (int i = 0; i < stellen.Count; i++)
    {
      abbruch.ThrowIfCancellationRequested();
      // Mit 1280 Breite entsteht zuverlässig Texterkennung.
      var datei = await Filmabtastung.EinzelbildAsync(ffmpeg, aufnahme,
        stellen[i], Path.Combine(ordner, $"rundenmarke-{i}.jpg"), abbruch, breite: 1280);
      // An empty path means no frame was produced; that position is skipped, so the result can
      // hold fewer than three pictures or none.
      if (datei.Length == 0)
        continue;
      var woerter = await Feedleser.LesenAsync(datei, abbruch);
      bilder.Add(new Rundenmarkenbild(datei, stellen[i], Feedleser.Zeilen(woerter)));
    }
    return bilder;
  }

  /// <summary>Zerlegt eine gelesene Zeile in die eigentlichen Überschriften, bevor die
  /// Worte zu ganzen Sätzen zusammengezogen werden. Eine Zeile kann mehrere Gruppen
  /// enthalten, getrennt durch Zeichen ohne Buchstaben und Ziffern; werden die einfach
  /// hintereinandergehängt, steht dort Unsinn, den weder eine Rundensuche noch eine
  /// Zuordnung treffen kann.</summary>
  public static IReadOnlyList<string> Stuecke(Feedzeile zeile)
  {
    var stuecke = new List<string>();
    var jetzt = new List<string>();

    void Abschliessen()
    {
      // Nur eine Überschrift aus mehreren Buchstaben hat Wert; Einzelbuchstaben
      // und Kürzel sind selten das, was der Verwender ins Suchfeld schreiben wollte.
      if (jetzt.Sum(w => w.Count(char.IsLetter)) >= 3)
        stuecke.Add(string.Join(" ", jetzt));
      jetzt = [];
    }

    // Worte in der Lesereihenfolge einer Zeile; die Erkennung nennt sie nicht immer so.
    foreach (var wort in zeile.Woerter.OrderBy(w => w.X))
    {
      var text = wort.Text.Trim();
      // A token without letters or digits acts as a separator between headings.
      if (!text.Any(char.IsLetterOrDigit))
      {
        Abschliessen();
        continue;
      }
      // Worte mit Ziffern fallen weg, beenden die Überschrift aber nicht.
      if (!text.Any(char.IsDigit))
        jetzt.Add(text.Trim().TrimStart(Rand(text)).TrimEnd(Rand(text)));
    }

    // Closes the last heading, which no separator ended.
    Abschliessen();
    return stuecke;
  }

  // Satzzeichen drumherum verfälschen Überschrift und Vorschlag.
  static char[] Rand(string wort) => wort.Where(z => !char.IsLetterOrDigit(z) && z != '\'')
    .Distinct().ToArray();

  // Weitere Schreibweisen für Sieg und Niederlage, die immer gelten.
  private static readonly string[] SiegExtra = { "GEWONNEN", "WIN", "WINNER", "GESIEGT" };
  private static readonly string[] NiederlageExtra = { "VERLOREN", "LOST", "DEFEATED" };
}
