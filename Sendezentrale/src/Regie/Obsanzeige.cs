namespace Sendezentrale.Regie;

/// <summary>Die Lampe einer Reihe — rot ist mehr als eine Zahl, die keinem auffällt.</summary>
public sealed record Ampelzeile(Ampel Farbe, string Wert);

/// <summary>Was OBS meldet: der letzte Stand aus <c>GetStats</c>.</summary>
public sealed record Obsstatistik(
    double Cpu, double SpeicherMb, double PlatteFreiMb,
    double Fps, double RenderMs,
    long RenderVerpasst, long RenderGesamt, long KodiererVerpasst, long KodiererGesamt);

/// <summary>
/// Das gleitende Mittel der verlorenen Bilder. OBS zählt nach einem Neustart wieder von Null,
/// dann beginnt das Fenster neu.
/// </summary>
public sealed class Verlustfenster
{
    /// <summary>
    /// Samples are kept oldest first and hold running counters, not per-sample counts.
    /// </summary>
    private readonly List<(DateTime Zeit, long Verpasst, long Gesamt)> _proben = new();

    private TimeSpan _dauer;

    public Verlustfenster(TimeSpan dauer) { _dauer = dauer; }

    /// <summary>Eine neue Probe aus <c>GetStats</c> — die alten zählen nicht mehr, wenn OBS neu gestartet hat.</summary>
    public void Hinzufuegen(DateTime zeit, long verpasst, long gesamt)
    {
        // If either counter falls, OBS has started again. Keeping the old samples would give
        // negative differences.
        if (_proben.Count > 0 && (gesamt < _proben[^1].Gesamt || verpasst < _proben[^1].Verpasst))
            _proben.Clear();
        _proben.Add((zeit, verpasst, gesamt));
        // At least two samples always stay. The oldest goes only while the second-oldest is
        // already a full window old. With 30 s and samples at 0, 10, 20, 30 and 40, the sample at
        // 0 is dropped and the window spans 10 to 40.
        while (_proben.Count > 2 && zeit - _proben[1].Zeit >= _dauer)
            _proben.RemoveAt(0);
    }

    /// <summary>Der Anteil der verlorenen Bilder über das Fenster — oder <c>null</c> ohne Vergleich.</summary>
    public double? Prozent
    {
        get
        {
            // One sample has nothing to compare against.
            if (_proben.Count < 2) return null;
            long gesamt = _proben[^1].Gesamt - _proben[0].Gesamt;
            // No new frames gives null instead of dividing by zero. Going from 1000 to 4000 frames
            // with missed frames going from 10 to 40 gives 30/3000 = 1 %.
            return gesamt <= 0 ? null : 100d * (_proben[^1].Verpasst - _proben[0].Verpasst) / gesamt;
        }
    }

    public void Leeren() => _proben.Clear();
}

/// <summary>Ab wann ein Anteil verlorener Bilder die Lampe färbt.</summary>
public static class Obsampel
{
    /// <summary>Gelb ab einem Prozent Verlust.</summary>
    public const double Gelbgrenze = 1;

    /// <summary>Rot ab fünf Prozent.</summary>
    public const double Rotgrenze = 5;

    /// <summary>Eine Lampe für den ganzen Dienst — Ampeln mischt man nicht, man nimmt die schlimmste.</summary>
    public static Ampel Gesamt(IEnumerable<Ampel> farben) => farben.Aggregate(Ampel.Aus, (a, b) => (Ampel)Math.Max((int)a, (int)b));

    /// <summary>
    /// The larger enum value wins, so severity follows the declared order of Ampel.
    /// </summary>
    private static Ampel Schlimmer(Ampel a, Ampel b) => (Ampel)Math.Max((int)a, (int)b);

    /// <summary>
    /// Null falls through to green. The limits are inclusive: exactly 1 % is yellow and exactly 5 %
    /// is red.
    /// </summary>
    private static Ampel Nach(double? prozent) => prozent switch
    {
        >= Rotgrenze => Ampel.Rot,
        >= Gelbgrenze => Ampel.Gelb,
        _ => Ampel.Gruen,
    };

    /// <summary>Eine Zahl wie OBS sie zeigt — mit dem Komma, das der gewählte Sprachkanal verlangt.</summary>
    private static string Zahl(double wert, int stellen)
        => wert.ToString("N" + stellen, Sprachen.Sprache.IstEnglisch
            ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
            : System.Globalization.CultureInfo.GetCultureInfo("de-CH"));

    /// <summary>Der Zustand eines Ausgangs — aktiv, wach, ohne Stau und ohne Notbremse.</summary>
    public static Ampelzeile Stream(Ausgangsstand s, double? verlustProzent, double? kbit, bool sollLaufen)
    {
        // A stopped output is only an error when it is supposed to run.
        if (!s.Aktiv)
            return sollLaufen
                ? new Ampelzeile(Ampel.Rot, Sprachen.Sprache.T("aus — sollte laufen"))
                : new Ampelzeile(Ampel.Aus, Sprachen.Sprache.T("aus"));
        // A reconnect is reported before any loss or congestion figures.
        if (s.VerbindetNeu)
            return new Ampelzeile(Ampel.Rot, Sprachen.Sprache.T("Verbindung weg — OBS verbindet neu"));

        // Congestion is yellow from 0.15 and red from 0.5, and the worse of it and frame loss
        // wins.
        var farbe = Schlimmer(Nach(verlustProzent), s.Stau >= 0.5 ? Ampel.Rot : s.Stau >= 0.15 ? Ampel.Gelb : Ampel.Gruen);
        string wert = s.Zeit + (kbit is null ? "" : " · " + Zahl(kbit.Value, 0) + " kbit/s");
        // The congestion note shows only when no loss is shown, so the line carries one cause.
        if (verlustProzent is > 0) wert += " · " + Sprachen.Sprache.T("{0} % verloren", Zahl(verlustProzent.Value, 1));
        else if (s.Stau >= 0.15) wert += " · " + Sprachen.Sprache.T("Leitung stockt");
        return new Ampelzeile(farbe, wert);
    }

    /// <summary>Die Aufnahme für das YouTube-Video — die Lampe grün, solange sie aufzeichnet.</summary>
    public static Ampelzeile Aufnahme(Ausgangsstand a, bool gefordert)
    {
        if (!a.Aktiv)
            return gefordert
                ? new Ampelzeile(Ampel.Rot, Sprachen.Sprache.T("aus — kein YouTube-Video!"))
                : new Ampelzeile(Ampel.Aus, Sprachen.Sprache.T("aus"));
        // Bytes are divided by 1024 three times: 2 147 483 648 bytes shows as 2.0 GB.
        string groesse = Zahl(a.Bytes / 1024d / 1024 / 1024, 1) + " GB";
        // A paused recording is yellow and shows no size.
        return a.Pausiert
            ? new Ampelzeile(Ampel.Gelb, Sprachen.Sprache.T("angehalten · {0}", a.Zeit))
            : new Ampelzeile(Ampel.Gruen, a.Zeit + " · " + groesse);
    }

    /// <summary>Der Wiederholungspuffer — CLIP braucht ihn eingeschaltet.</summary>
    public static Ampelzeile Puffer(bool aktiv, bool sendungLaeuft) => aktiv
        ? new Ampelzeile(Ampel.Gruen, Sprachen.Sprache.T("bereit für CLIP"))
        : sendungLaeuft
            ? new Ampelzeile(Ampel.Gelb, Sprachen.Sprache.T("aus — CLIP schaltet ihn ein"))
            : new Ampelzeile(Ampel.Aus, Sprachen.Sprache.T("aus"));

    /// <summary>Das Programmbild — gelb ab 1 % verpasster Bilder oder unter 95 % der Soll-Fps, rot ab 5 % oder unter 80 %.</summary>
    public static Ampelzeile Bild(double fps, double sollFps, double? renderProzent, double? kodiererProzent)
    {
        var farbe = Schlimmer(Nach(renderProzent), Nach(kodiererProzent));
        // A target of 0 or less skips the rate check. At 60 fps, below 48 is red and below 57 is
        // yellow.
        if (sollFps > 0) farbe = Schlimmer(farbe, fps < sollFps * 0.8 ? Ampel.Rot : fps < sollFps * 0.95 ? Ampel.Gelb : Ampel.Gruen);
        string wert = Zahl(fps, 0) + (sollFps > 0 ? " / " + Zahl(sollFps, 0) : "") + " fps";
        if (renderProzent is > 0) wert += " · " + Sprachen.Sprache.T("Grafik {0} %", Zahl(renderProzent.Value, 1));
        if (kodiererProzent is > 0) wert += " · " + Sprachen.Sprache.T("Kodierer {0} %", Zahl(kodiererProzent.Value, 1));
        return new Ampelzeile(farbe, wert);
    }

    /// <summary>Der Rechner — Auslastung, Plattenplatz und die Restzeit der Aufnahme.</summary>
    public static Ampelzeile Rechner(double cpu, double platteFreiMb, double? aufnahmeBytesJeSekunde)
    {
        // The free space arrives in MB, and one division gives GB.
        double gb = platteFreiMb / 1024;
        // Without a positive recording rate there is no time left to show. 100 GB free at 10 MB/s
        // gives 102400 MB · 1048576 / 10485760 / 3600 ≈ 2.8 h, which is yellow.
        double? restStunden = aufnahmeBytesJeSekunde is > 0
            ? platteFreiMb * 1024 * 1024 / aufnahmeBytesJeSekunde.Value / 3600
            : null;

        // Disk space and time left can turn red, but CPU load can only turn yellow.
        var farbe = gb < 10 || restStunden is < 1 ? Ampel.Rot
            : gb < 50 || restStunden is < 3 || cpu >= 90 ? Ampel.Gelb
            : Ampel.Gruen;

        // From 1024 GB upward the space is shown in TB.
        string platte = gb >= 1024 ? Zahl(gb / 1024, 1) + " TB" : Zahl(gb, 0) + " GB";
        string wert = Sprachen.Sprache.T("CPU {0} % · {1} frei", Zahl(cpu, 0), platte);
        if (restStunden is { } h)
            wert += " · " + Sprachen.Sprache.T("reicht {0} h", h >= 100 ? "> 99" : Zahl(h, h < 10 ? 1 : 0));

        return new Ampelzeile(farbe, wert);
    }

    /// <summary>
    /// Ob der Zustand des Bildes gemeldet wird — bei Gelb oder Rot, sobald es schlimmer wird oder
    /// zehn Minuten seit der letzten Meldung vergangen sind; bei Grün nur, wenn zuletzt Gelb oder Rot gemeldet war.
    /// </summary>
    public static bool BildMelden(Ampel gemeldet, Ampel jetzt, TimeSpan seitMeldung)
        => jetzt >= Ampel.Gelb ? jetzt > gemeldet || seitMeldung >= TimeSpan.FromMinutes(10)
            : jetzt == Ampel.Gruen && gemeldet >= Ampel.Gelb;

    /// <summary>Der Wortlaut der Meldung zum letzten 30-Sekunden-Fenster.</summary>
    public static string Bildmeldung(Ampel farbe, double fps, double sollFps, double? renderProzent, double? kodiererProzent)
    {
        // Green and Aus both produce the all-clear text.
        if (farbe < Ampel.Gelb) return Sprachen.Sprache.T("OBS-Bild wieder sauber.");
        var gruende = new List<string>();
        // A null percentage compares false, so a missing figure adds no reason.
        if (kodiererProzent >= 1) gruende.Add(Sprachen.Sprache.T("Kodierer lässt {0} % der Bilder aus — zu viele Ausgänge gleichzeitig oder die Grafikkarte ist voll", Zahl(kodiererProzent.Value, 1)));
        if (renderProzent >= 1) gruende.Add(Sprachen.Sprache.T("Grafik zeichnet {0} % der Bilder nicht rechtzeitig — das Spiel lastet die Grafikkarte aus", Zahl(renderProzent.Value, 1)));
        // The 95 % limit matches the yellow limit in Bild.
        if (sollFps > 0 && fps < sollFps * 0.95) gruende.Add(Sprachen.Sprache.T("{0} statt {1} Bilder je Sekunde", Zahl(fps, 0), Zahl(sollFps, 0)));
        return Sprachen.Sprache.T("OBS-Bild: {0} (letzte 30 s).", string.Join("; ", gruende));
    }

    /// <summary>Das Wort der Summenzeile.</summary>
    public static string Gesamttext(Ampel farbe) => farbe switch
    {
        Ampel.Rot => Sprachen.Sprache.T("Störung"),
        Ampel.Gelb => Sprachen.Sprache.T("Achtung"),
        Ampel.Gruen => Sprachen.Sprache.T("alles in Ordnung"),
        _ => Sprachen.Sprache.T("bereit"),
    };
}
