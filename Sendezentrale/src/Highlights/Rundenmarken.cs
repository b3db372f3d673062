namespace Sendezentrale.Highlights;

/// <summary>
/// Baut aus Hand-Grenzen Runden: von einem Beginn bis zum nächsten Ende oder Beginn. Ein Ende
/// ohne Beginn reicht zurück bis zur letzten Grenze oder erkannten Runde davor.
/// </summary>
public static class Rundenmarken
{
    /// <summary>
    /// This is in seconds; shorter cut pieces of detected rounds are dropped.
    /// </summary>
    public const double Mindestrest = 180;

    /// <summary>Abstand in Sekunden, in dem eine erkannte Runde Karte oder Ausgang liefert.</summary>
    public const double AusgangNah = 180;

    /// <summary>Hand-Grenzen: alle je Marke von Hand dazugekommenen, mehrere je Aufnahme.</summary>
    public static IEnumerable<Kampfmoment> Handmarken(IEnumerable<Kampfmoment> momente)
        => momente.Where(m => m is { Rundengrenze: true, VonHand: true });

    public static List<Runde> Handrunden(IEnumerable<Kampfmoment> momente, IEnumerable<Runde> erkannt,
        double dauer)
    {
        // At the same second, end marks sort before begin marks. An end and a begin at one spot
        // therefore close the old round before opening the next.
        var grenzen = Handmarken(momente).OrderBy(m => m.Sekunde)
            .ThenBy(m => m.Art == Momentart.Rundenbeginn ? 1 : 0)
            .ToList();
        var fremde = erkannt.Where(r => !r.VonHand).OrderBy(r => r.Anfang).ToList();
        var runden = new List<Runde>();
        double? grenze = null;

        void Dazu(Runde r)
        {
            // Rounds under 1 s are dropped and leave grenze unchanged.
            if (r.Ende - r.Anfang < 1) return;
            runden.Add(r);
            grenze = r.Ende;
        }

        Kampfmoment? beginn = null;
        grenze = null;
        foreach (var m in grenzen)
            if (m.Art == Momentart.Rundenbeginn)
            {
                if (beginn != null) Dazu(OhneEnde(beginn, m.Sekunde, fremde, dauer));
                // Ein zweiter Beginn nach einem ohne Ende ist derselbe Weg: die erste Fahrt
                // endet, wo die zweite anfängt.
                beginn = m;
            }
            else
            {
                if (beginn != null)
                {
                    Dazu(new Runde
                    {
                        Anfang = beginn.Sekunde, Ende = m.Sekunde, Karte = KarteVon(beginn, fremde),
                        Ausgang = AusgangVon(m, fremde), EndeGelesen = true, VonHand = true,
                    });
                    beginn = null;
                }
                else if (AnfangOhneBeginn(m.Sekunde, grenze, fremde) is { } anfang)
                {
                    double a = anfang;
                    // The end must lie in (Anfang, Ende] of a detected round for its Karte to be
                    // taken.
                    var erste = fremde.FirstOrDefault(r => r.Anfang < m.Sekunde && m.Sekunde <= r.Ende);
                    Dazu(new Runde
                    {
                        Anfang = a, Ende = m.Sekunde, Karte = erste?.Karte ?? string.Empty,
                        Ausgang = AusgangVon(m, fremde), EndeGelesen = true, VonHand = true,
                    });
                }
                // This runs even when no round was built, so a later end without a begin starts no
                // earlier than this mark.
                grenze = Math.Max(grenze ?? 0, m.Sekunde);
            }

        if (beginn != null) Dazu(OhneEnde(beginn, Math.Max(beginn.Sekunde, dauer), fremde, dauer));
        return runden;
    }

    /// <summary>
    /// Die Hand-Runden bleiben, wie sie sind; von den erkannten Runden kommt dazu, was die Hand
    /// nicht belegt. Ein angeschnittener Rest bleibt nur, wenn er den erkannten Anfang trägt oder
    /// ein bestätigtes Ende hat, und nur ab <see cref="Mindestrest"/> Sekunden.
    /// </summary>
    public static List<Runde> Zusammenfuehren(IEnumerable<Kampfmoment> momente,
        IEnumerable<Runde> erkannt, double dauer)
    {
        var fremde = erkannt.Where(r => !r.VonHand).OrderBy(r => r.Anfang).ToList();
        var hand = Handrunden(momente, fremde, dauer);
        // Konfliktfrei ohne Abzug
        var alle = new List<Runde>(hand);
        // Erkannte Runde in den von der Hand nicht belegten Abschnitten aufnehmen
        foreach (var r in fremde)
        foreach (var (von, bis) in Abziehen(r.Anfang, r.Ende, hand))
        {
            // A tolerance of 0.001 s decides whether a piece still holds the detected start or
            // end.
            bool start = Math.Abs(von - r.Anfang) < 0.001;
            // Kept pieces are the untouched ones and pieces holding the detected start but not its
            // end. A piece holding only the end is kept if that end was read or lies within 0.5 s
            // of the recording end. Middle pieces never stay. Example: detected 0–600 with hand
            // 200–300 keeps 0–200 with Karte, and keeps 300–600 only if EndeGelesen.
            bool ende = Math.Abs(bis - r.Ende) < 0.001;
            // Ein von der Hand unberührter Abschnitt bleibt ganz.
            if (!(start && ende))
            {
                // Ein Rest ohne den erkannten Anfang bleibt nur mit einem bestätigten Ende
                // oder wenn er bis ans Ende der Aufnahme reicht.
                if (!(ende && (r.EndeGelesen || r.Ende >= dauer - 0.5)) && (!start || ende))
                    continue;
                // Zu kurze Reste fallen weg.
                if (bis - von < Mindestrest) continue;
            }
            alle.Add(new Runde
            {
                Anfang = von,
                Ende = bis,
                Karte = start ? r.Karte : string.Empty,
                Ausgang = ende ? r.Ausgang : string.Empty,
                EndeGelesen = ende && r.EndeGelesen,
            });
        }
        alle = alle.OrderBy(r => r.Anfang).ThenBy(r => r.Ende).ToList();
        // Numbers run from 1 in order of start, then end, over hand rounds and kept pieces
        // together.
        for (int i = 0; i < alle.Count; i++) alle[i].Nummer = i + 1;
        return alle;
    }

    /// <summary>Der Bereich von <paramref name="von"/> bis <paramref name="bis"/> ohne die Hand-Runden.</summary>
    public static List<(double Von, double Bis)> Abziehen(double von, double bis, IEnumerable<Runde> hand)
    {
        var reste = new List<(double, double)> { (von, bis) };
        foreach (var h in hand)
        {
            var neu = new List<(double, double)>();
            foreach (var (l, r) in reste)
            {
                // Touching bounds count as no overlap. For example, 0–600 minus 200–300 gives
                // (0,200) and (300,600); a hand round covering everything leaves an empty list.
                if (h.Ende <= l || h.Anfang >= r) { neu.Add((l, r)); continue; }
                if (h.Anfang > l) neu.Add((l, h.Anfang));
                if (h.Ende < r) neu.Add((h.Ende, r));
            }
            reste = neu;
        }
        return reste;
    }

    /// <summary>
    /// Eine Runde ab einem Beginn ohne Hand-Ende: sie reicht bis zur Schranke, endet aber mit der
    /// erkannten Runde, in der sie beginnt, oder vor der nächsten erkannten Runde.
    /// </summary>
    private static Runde OhneEnde(Kampfmoment beginn, double schranke, IReadOnlyList<Runde> fremde, double dauer)
    {
        double anfang = beginn.Sekunde;
        // Höchstens bis zur Schranke, nicht über das Ende der Aufnahme hinaus.
        double ende = Math.Min(schranke, Math.Max(anfang, dauer));
        bool gelesen = false;
        string ausgang = string.Empty;
        // A begin inside a detected round [Anfang, Ende) ends with that round if it closes before
        // the bound, taking its read state and Ausgang. If it runs past the bound, the bound stays
        // and the end counts as unread.
        var erste = fremde.FirstOrDefault(r => r.Anfang <= anfang && anfang < r.Ende);
        if (erste != null && erste.Ende <= ende)
        {
            // Ende mit der erkannten Runde, in der der Beginn liegt.
            ende = erste.Ende;
            gelesen = erste.EndeGelesen;
            ausgang = erste.Ausgang;
        }
        else if (erste == null)
        {
            var naechste = fremde.FirstOrDefault(r => r.Anfang > anfang);
            // A begin outside every detected round stops where the next detected round starts.
            if (naechste != null && naechste.Anfang < ende) ende = naechste.Anfang;
        }
        return new Runde
        {
            Anfang = anfang, Ende = ende, Karte = KarteVon(beginn, fremde),
            Ausgang = ausgang, EndeGelesen = gelesen, VonHand = true,
        };
    }

    /// <summary>
    /// Der Anfang einer Hand-Runde zu einem Ende ohne Beginn: die letzte Grenze davor, der Anfang
    /// der erkannten Runde, in der das Ende liegt, oder das Ende einer erkannten Runde davor. Fehlt
    /// all das, beginnt sie bei null, sofern das Ende weiter als <see cref="AusgangNah"/> Sekunden
    /// entfernt liegt; sonst gibt es keine Hand-Runde.
    /// </summary>
    private static double? AnfangOhneBeginn(double ende, double? grenze, IReadOnlyList<Runde> fremde)
    {
        var kandidaten = new List<double>();
        if (grenze is { } g) kandidaten.Add(g);
        var keine = fremde.FirstOrDefault(r => r.Anfang < ende && ende <= r.Ende);
        if (keine != null) kandidaten.Add(keine.Anfang);
        else kandidaten.AddRange(fremde.Where(r => r.Ende <= ende).Select(r => r.Ende));
        // The latest candidate wins, capped at ende. With no candidates, ende 120 gives null and
        // ende 400 gives 0. A candidate equal to ende yields a zero-length round that Dazu drops.
        return kandidaten.Count > 0
            ? Math.Min(kandidaten.Max(), ende)
            : ende > AusgangNah ? 0 : null;
    }

    /// <summary>Die Karte des Beginns, sonst die der nächstgelegenen erkannten Runde, die höchstens 180 s danach beginnt.</summary>
    private static string KarteVon(Kampfmoment beginn, IReadOnlyList<Runde> fremde)
    {
        if (beginn.Karte.Length > 0) return beginn.Karte;
        double von = beginn.Sekunde;
        // A round qualifies if it starts at most AusgangNah seconds after the begin and is still
        // running at the begin.
        return fremde.Where(r => r.Karte.Length > 0 && r.Anfang <= von + AusgangNah && r.Ende > von)
            .OrderBy(r => Math.Abs(r.Anfang - von)).FirstOrDefault()?.Karte ?? string.Empty;
    }

    /// <summary>Der Ausgang des Endes, sonst der der nächstgelegenen bestätigt endenden erkannten Runde.</summary>
    private static string AusgangVon(Kampfmoment ende, IReadOnlyList<Runde> fremde)
    {
        if (ende.Ausgang.Length > 0) return ende.Ausgang;
        // A round qualifies if it ends within AusgangNah seconds on either side of the mark.
        return fremde.Where(r => r.EndeGelesen && r.Ausgang.Length > 0 &&
                Math.Abs(r.Ende - ende.Sekunde) <= AusgangNah)
            .OrderBy(r => Math.Abs(r.Ende - ende.Sekunde)).FirstOrDefault()?.Ausgang ?? string.Empty;
    }
}
