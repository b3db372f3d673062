using System.Globalization;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Regie;

/// Eine laufende Arbeit (Upload, Import …) als Eintrag der
/// Tätigkeitsliste. Sie meldet Fortschritt und kann abgebrochen werden,
/// sofern der Eintrag das anbietet.
public sealed class Taetigkeit : IDisposable
{
    private readonly Taetigkeitsliste _liste;
    /// <summary>
    /// Can be replaced or cleared later, and Abbrechbar follows it.
    /// </summary>
    private Action? _abbrechen;

    internal Taetigkeit(Taetigkeitsliste liste, string art, string titel, string seite,
        Action? abbrechen, DateTime beginn)
    {
        _liste = liste;
        Art = art;
        Titel = titel;
        Seite = seite;
        _abbrechen = abbrechen;
        Beginn = beginn;
    }

    /// Art der Tätigkeit (Upload, Import …).
    public string Art { get; }
    /// Titel der Tätigkeit.
    public string Titel { get; private set; }
    /// Seite oder Ziel.
    public string Seite { get; }
    public DateTime Beginn { get; }
    /// Anteil 0..1 — null heißt ohne Anteil (z. B. unbekannte Dateigröße).
    public double? Anteil { get; private set; }
    /// Kurze Zusatzangabe, etwa Kilobyte pro Sekunde.
    public string Zusatz { get; private set; } = "";
    public bool Abbrechbar => _abbrechen != null;
    public bool Beendet { get; private set; }

    /// Meldet Anteil (0..1) und/oder einen Zusatz (Geschwindigkeit …).
    public void Melden(double? anteil, string? zusatz = null, string? titel = null)
    {
        // Values outside 0..1 are clamped; null means no share is known.
        Anteil = anteil is { } wert ? Math.Clamp(wert, 0d, 1d) : null;
        // Each report replaces the extra text, so leaving it out clears it.
        Zusatz = zusatz ?? "";
        if (titel != null) Titel = titel;
        _liste.Geaendert();
    }

    /// Bietet ein Abbrechen an — oder nimmt es nachträglich wieder zurück.
    public void AbbruchSetzen(Action? abbrechen)
    {
        _abbrechen = abbrechen;
        _liste.Geaendert();
    }

    /// <summary>
    /// Does nothing if no cancel action is set.
    /// </summary>
    public void Abbrechen() => _abbrechen?.Invoke();

    public void Dispose()
    {
        // A second Dispose neither removes the entry nor raises the event again.
        if (Beendet) return;
        Beendet = true;
        _liste.Entfernen(this);
    }
}

/// Die Tätigkeitsliste der Regie: alle laufenden Arbeiten.
/// Reine Datengrundlage ohne Oberfläche.
public sealed class Taetigkeitsliste
{
    private readonly Func<DateTime> _uhr;
    private readonly List<Taetigkeit> _laufend = new();
    private readonly object _sperre = new();

    /// <summary>
    /// The clock can be injected; by default it uses local time.
    /// </summary>
    public Taetigkeitsliste(Func<DateTime>? uhr = null) => _uhr = uhr ?? (() => DateTime.Now);

    /// Meldet jede Änderung der Liste oder eines Eintrags.
    public event Action? Veraendert;

    public Taetigkeit Beginnen(string art, string titel = "", string seite = "", Action? abbrechen = null)
    {
        var t = new Taetigkeit(this, art, titel, seite, abbrechen, _uhr());
        lock (_sperre) _laufend.Add(t);
        // The event is raised outside the lock and on the caller's thread.
        Geaendert();
        return t;
    }

    public IReadOnlyList<Taetigkeit> Laufend
    {
        // Returns a copy, so callers can iterate while other threads start or end jobs.
        get { lock (_sperre) return _laufend.ToList(); }
    }

    internal void Entfernen(Taetigkeit t)
    {
        lock (_sperre) _laufend.Remove(t);
        Geaendert();
    }

    internal void Geaendert() => Veraendert?.Invoke();

    /// Die wichtigste Tätigkeit: die neueste mit Anteil, sonst die neueste.
    /// null = es läuft nichts.
    public static Taetigkeit? Wichtigste(IReadOnlyList<Taetigkeit> laufend)
        => laufend.LastOrDefault(t => t.Anteil != null) ?? laufend.LastOrDefault();

    /// Kurztext: Art und Anteil der wichtigsten Tätigkeit, weitere als »+n«;
    /// läuft nichts, die Zahl der wartenden Uploads.
    public static string Kurz(IReadOnlyList<Taetigkeit> laufend, int wartend)
    {
        var wichtig = Wichtigste(laufend);
        if (wichtig == null)
            return wartend == 0 ? Sprache.T("Nichts läuft")
                : wartend == 1 ? Sprache.T("1 Upload wartet") : Sprache.T("{0} Uploads warten", wartend);
        string kopf = wichtig.Art + (wichtig.Anteil is { } a ? $" {Prozent(a)}" : "");
        // Other running jobs plus waiting ones, e.g. 3 running and 2 waiting give "+4".
        int rest = laufend.Count - 1 + wartend;
        return rest <= 0 ? kopf : $"{kopf} · +{rest}";
    }

    public static string Prozent(double anteil)
        => anteil.ToString("P0", Sprache.IstEnglisch ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.CurrentCulture);

    public static string Dauer(TimeSpan d)
        => d.TotalHours >= 1 ? $"{(int)d.TotalHours}:{d.Minutes:00}:{d.Seconds:00}" : $"{(int)d.TotalMinutes}:{d.Seconds:00}";
}
