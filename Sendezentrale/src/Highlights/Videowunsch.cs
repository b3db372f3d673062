#   nullable enable
using Sendezentrale.Sprachen;

namespace Sendezentrale.Highlights;

/// <summary>Ein Wunsch an den Schnitt: welche Funde ins Highlight-Video kommen.</summary>
public sealed record Videowunsch(string Kennung, string Name, Momentart? NurArt, string NurEreignis = "", int Teil = 0, int Teile = 0,
    int Runde = 0, string RundenTitel = "")
{
    /// <summary>Kein Filter — jedes Ereignis.</summary>
    public static readonly Videowunsch Alles = new(string.Empty, "Kills und Tode", null);
    /// <summary>
    /// Kennung is part of the prefix of round wishes, so FuerRunde turns "kills" into "r3kills" for
    /// round 3.
    /// </summary>
    public static readonly Videowunsch NurKills = new("kills", "Nur die Kills", Momentart.Kill);
    public static readonly Videowunsch NurTode = new("tode", "Nur die Tode", Momentart.Tod);
    public static readonly IReadOnlyList<Videowunsch> Alle = [Alles, NurKills, NurTode];

    /// <summary>Derselbe Wunsch, beschränkt auf eine Runde: Kennung und Name tragen die Runde.</summary>
    public Videowunsch FuerRunde(Runde r) =>
        this with { Kennung = $"r{r.Nummer}{Kennung}", Name = Name + " · " + r.Titel, Runde = r.Nummer, RundenTitel = r.Titel };

    /// <summary>Eine ganze Runde, ohne Filter nach Art oder Ereignis.</summary>
    public static Videowunsch GanzeRunde(Runde r) =>
        new($"runde{r.Nummer}", r.Titel, null, string.Empty, 0, 0, r.Nummer, r.Titel);

    /// <summary>Der Short mit der Nummer <paramref name="nummer"/> von <paramref name="anzahl"/>.</summary>
    public static Videowunsch Short(int nummer, int anzahl) =>
        new($"s{nummer}", $"Short {nummer} von {anzahl}", null, string.Empty, nummer, anzahl);

    /// <summary>Ein Einzel-Short aus einer Marke (Rennmodus): ihre Nummer in Zeitfolge und die
    /// Einzelheit der Szene im Namen.</summary>
    public static Videowunsch Einzeln(Kampfmoment m, int nummer, IEnumerable<Ereignisart> arten) =>
        new($"einzeln{nummer}", $"{nummer} · {Rennmodus.Einzelheit(m, arten)}", null);

    /// <summary>Der Name in der Anzeigensprache; ein Rundenzusatz nach „ · " bleibt, wie er ist.</summary>
    public string Anzeige
    {
        get
        {
            if (!Sprache.IstEnglisch) return Name;
            // A short that is not tied to a round rebuilds its label from Teil and Teile, because
            // the German name cannot be passed to the translation as it stands.
            if (Teil > 0 && Runde == 0) return Sprache.T("Short {0} von {1}", Teil, Teile);
            // Splits at the first " · " only, so a round title that itself contains " · " stays
            // whole in teile[1].
            string[] teile = Name.Split(" · ", 2);
            // A name of the form "Nur <x>" (but not "Nur die …") comes from a renamed kill or
            // death marker, so <x> goes through Grundmarken.Anzeigename and "Nur {0}" is
            // translated instead of the whole string. [4..] skips the four characters of "Nur ".
            string stunde = teile[0].StartsWith("Nur ", StringComparison.Ordinal) && !teile[0].StartsWith("Nur die ", StringComparison.Ordinal)
                ? Sprache.T("Nur {0}", Grundmarken.Anzeigename(teile[0][4..]))
                : Sprache.T(teile[0]);
            return teile.Length > 1 ? stunde + " · " + teile[1] : stunde;
        }
    }

    /// <summary>Nur die Funde eines Ereignisses — Kennung und Name aus der Ereignisart.</summary>
    public static Videowunsch Fuer(Ereignisart art) =>
        new(art.Kennung, "Nur " + art.Name, Momentart.Ereignis, art.Kennung);

    /// <summary>Die Auswahl mit den Standard-Grundmarken.</summary>
    public static IReadOnlyList<Videowunsch> Mit(IEnumerable<Ereignisart> arten) =>
        Mit(arten, null);

    /// <summary>Die Auswahl: <i>Alles</i>, die Grundmarken Kill und Tod (mit eigenem Namen, falls
    /// gesetzt) und je ein Wunsch für jedes wählbare Ereignis.</summary>
    public static IReadOnlyList<Videowunsch> Mit(IEnumerable<Ereignisart> arten,
        Grundmarken? grund)
    {
        var grundmarken = grund ?? Grundmarken.Beide;
        var v = new List<Videowunsch> { Alles };
        // A custom name replaces the default name only if it is non-empty and differs from "Kill";
        // otherwise the shared NurKills instance is added unchanged. A null Kill marker leaves the
        // kill wish out entirely.
        if (grundmarken.Kill is not null) v.Add(grundmarken.Kill.Name is { Length: > 0 } kn and not "Kill" ? NurKills with { Name = "Nur " + kn } : NurKills);
        if (grundmarken.Tod is not null) v.Add(grundmarken.Tod.Name is { Length: > 0 } tn and not "Tod" ? NurTode with { Name = "Nur " + tn } : NurTode);
        // Ereignisse mit Kennung und mit Wortlaut — nur die sind wählbar.
        v.AddRange((arten ?? Array.Empty<Ereignisart>()).Where(a => a.Kennung.Length > 0 && a.Name.Trim().Length > 0).Select(Fuer));
        return v;
    }

    /// <summary>Die Überschrift des „Alles": nur beim reinen Paar Kill/Tod ohne wählbare Ereignisse
    /// der Name von <see cref="Alles"/>, sonst <c>Alles</c>.</summary>
    public static string AllesName(IEnumerable<Ereignisart> arten, Grundmarken grund)
    {
        var m = grund ?? Grundmarken.Beide;
        // The mixed heading is kept only when both markers exist and keep their default names; a
        // renamed or missing marker makes the heading "Alles".
        bool reinesPaar = m.Kill is { Name: "Kill" } && m.Tod is { Name: "Tod" };
        return reinesPaar && !(arten ?? Array.Empty<Ereignisart>()).Any(a => a.Kennung.Length > 0 && a.Name.Trim().Length > 0)
            ? Alles.Name
            : "Alles";
    }

    /// <summary>Die Funde, die der Wunsch mit Video trifft, in Spielreihenfolge.</summary>
    public IReadOnlyList<Kampfmoment> Auswaehlen(IEnumerable<Kampfmoment> funde) =>
        funde.Where(m => m.ImVideo
            && (NurArt is null || m.Art == NurArt)
            && (NurEreignis.Length == 0 || m.Ereignis == NurEreignis))
             .OrderBy(m => m.Sekunde)
             .ToList();
}

/// <summary>Eine Highlight-Datei: ein Wunsch in einem Format.</summary>
/// <param name="Ganz">Gesetzt für die ganze Fassung (Qualität, Zoom).</param>
public sealed record Bauauftrag(Videowunsch Wunsch, bool Hochkant,
    IReadOnlyList<Kampfmoment> Momente, IReadOnlyList<Einheit>? Stuecke = null,
    (double Qualitaet, double Zoom)? Ganz = null)
{
    /// <summary>Der Titel: „(ganz)" für die ganze Fassung, ein Short mit Teil trägt seinen Namen
    /// allein, sonst steht das Format dabei.</summary>
    public string Titel => Ganz is not null ? Sprache.T("{0} (ganz)", Wunsch.Anzeige)
        : Wunsch.Teil > 0 ? Wunsch.Anzeige // „Teil x von y" steht schon da
        : Sprache.T(Hochkant ? "{0} (Short)" : "{0} (Querformat)", Wunsch.Anzeige);

    /// <summary>Ein Auftrag je Wunsch und Format, nur Wünsche mit Treffern.</summary>
    public static IReadOnlyList<Bauauftrag> Zusammenstellen(IEnumerable<Kampfmoment> funde,
        IEnumerable<Videowunsch> wuensche, bool quer, bool hoch, Highlightplan plan)
    {
        var auftraege = new List<Bauauftrag>();
        // Materialised once so every wish filters the same list and a lazy source is not
        // enumerated again.
        var alle = funde.ToList();
        foreach (var wunsch in wuensche)
        {
            var gewaehlt = wunsch.Auswaehlen(alle);
            // A wish with no hits produces no job in either format.
            if (gewaehlt.Count == 0) continue;
            if (quer)
                auftraege.Add(new Bauauftrag(wunsch, false, gewaehlt));
            if (hoch)
            {
                // Vertical jobs get a cut trimmed by FuersShort with 60 as its limit; if nothing
                // fits, no vertical job is created, even when the landscape job exists.
                var fuers = Highlightschnitt.FuersShort(gewaehlt, plan, 60);
                if (fuers.Count > 0)
                    auftraege.Add(new Bauauftrag(wunsch, true, fuers));
            }
        }
        return auftraege;
    }

    /// <summary>Die Schnipsel insgesamt — je einer ein Schritt der Fortschrittsleiste.</summary>
    public static int Schnipsel(IEnumerable<Bauauftrag> auftraege) => auftraege.Sum(a => a.Momente.Count);
}
