namespace Sendezentrale.Highlights;

/// <summary>Die Rundeneinteilung <b>aus der Hand</b>: was der Nutzer im Stream gesetzt hat,
/// zählt nach der Medienzeit; was die Bände erkannt haben, füllt die Rundenkarten auf.</summary>
public static class Rundenmarken
{
    /// <summary>Die Mindestlänge eines beschnittenen erkannten Stücks, zugleich der Abstand, in dem
    /// Karte und Ausgang einer erkannten Runde einer Handmarke zugeordnet werden.</summary>
    public const double Mindestrest = 180;

    /// <summary>
    /// Shares the value of Mindestrest.
    /// </summary>
    public const double AusgangNah = 180;

    /// <summary>Die Rundengrenzen, die der Nutzer von Hand gesetzt hat.</summary>
    public static IEnumerable<Kampfmoment> Handmarken(IEnumerable<Kampfmoment> momente) =>
        momente.Where(m => m.Rundengrenze && m.VonHand);

    /// <summary>Die Runden aus der Hand: Paare von Rundenbeginn und -ende ergeben eine Runde; ein
    /// Beginn ohne Ende läuft bis zum Ende der erkannten Runde oder bis zur nächsten Marke, ein Ende
    /// ohne Beginn fängt an der letzten Grenze davor an.</summary>
    public static List<Runde> Handrunden(IEnumerable<Kampfmoment> momente,
        IEnumerable<Runde> erkannt, double dauer)
    {
        // Nach Medienzeit; auf derselben Sekunde kommt ein Ende vor einem Beginn.
        List<Kampfmoment> marken = [.. Handmarken(momente).OrderBy(m => m.Sekunde)
            .ThenBy(m => m.Art == Momentart.Rundenbeginn ? 1 : 0)];
        // Only detected rounds are used as neighbours, so earlier hand rounds never feed back in.
        List<Runde> fremde = [.. erkannt.Where(r => !r.VonHand).OrderBy(r => r.Anfang)];
        List<Runde> runden = [];
        double? grenze = null; // wo zuletzt eine Grenze lag (Rundenbeginn, -ende oder -marke)
        void Dazu(Runde r)
        {
            // Rounds shorter than one second are dropped, and then grenze does not move either.
            if (r.Ende - r.Anfang >= 1) // eine Runde braucht Länge
            {
                runden.Add(r);
                grenze = r.Ende;
            }
        }
        Kampfmoment? beginn = null;
        grenze = null;
        foreach (Kampfmoment m in marken)
        {
            if (m.Art == Momentart.Rundenbeginn)
            {
                if (beginn is not null)
                {
                    // A second start closes the open one at the new start, so two starts never
                    // overlap.
                    Dazu(OhneEnde(beginn, m.Sekunde, fremde, dauer)); // nichts Späteres: auf der Marke
                }
                beginn = m;
                continue;
            }
            if (beginn is not null) // ein sauberes Paar aus der Hand
            {
                Dazu(new Runde { Anfang = beginn.Sekunde, Ende = m.Sekunde,
                    Karte = KarteVon(beginn, fremde), Ausgang = AusgangVon(m, fremde),
                    EndeGelesen = true, VonHand = true });
                beginn = null;
            }
            // Ein Ende ohne Beginn sagt, dass eine Runde hier endete – nur nicht, wo sie begann.
            else if (AnfangOhneBeginn(m.Sekunde, grenze, fremde) is { } anfang)
            {
                // The map comes from the detected round containing the end; the start may lie
                // before that round.
                Runde? anderes = fremde.FirstOrDefault(r => r.Anfang < m.Sekunde && m.Sekunde <= r.Ende);
                Dazu(new Runde { Anfang = anfang, Ende = m.Sekunde,
                    Karte = anderes?.Karte ?? string.Empty, Ausgang = AusgangVon(m, fremde),
                    EndeGelesen = true, VonHand = true });
            }
            // Every hand mark moves the boundary forward, even when no round was added for it.
            grenze = Math.Max(grenze ?? 0, m.Sekunde);
        }
        if (beginn is not null)
        {
            // The open start at the end runs at most to dauer; if it lies past dauer, the round
            // has no length and is dropped.
            Dazu(OhneEnde(beginn, Math.Max(beginn.Sekunde, dauer), fremde, dauer));
        }
        return runden;
    }

    /// <summary>Die Runden für die Rundenkarten: die Handrunden, dazu die erkannten Runden ohne die
    /// Stücke, die eine Handrunde überdeckt. Ein beschnittenes Stück bleibt nur, wenn es mindestens
    /// einen Mindestrest lang ist und mit dem Anfang oder einem gesicherten Ende seiner erkannten
    /// Runde zusammenfällt. Danach werden alle Runden neu nummeriert.</summary>
    public static List<Runde> Zusammenfuehren(IEnumerable<Kampfmoment> momente,
        IEnumerable<Runde> erkannt, double dauer)
    {
        List<Runde> fremde = [.. erkannt.Where(r => !r.VonHand).OrderBy(r => r.Anfang)];
        List<Runde> hand = Handrunden(momente, fremde, dauer);

        List<Runde> runden = [.. hand];
        foreach (Runde r in fremde)
        {
            foreach ((double von, double bis) in Abziehen(r.Anfang, r.Ende, hand))
            {
                // Within a thousandth of a second counts as the detected boundary, absorbing
                // floating-point drift.
                bool anfangErkannt = Math.Abs(von - r.Anfang) < 0.001;
                bool endeErkannt = Math.Abs(bis - r.Ende) < 0.001;
                if (!(anfangErkannt && endeErkannt))
                {
                    // An end counts as certain if it was read, or lies within half a second of the
                    // media end.
                    bool endeVonDaUnten = endeErkannt && (r.EndeGelesen || r.Ende >= dauer - 0.5);
                    // Whole untouched rounds are always kept; a trimmed piece needs a certain edge
                    // and at least 180 seconds.
                    if ((!anfangErkannt && !endeVonDaUnten) || bis - von < Mindestrest)
                    {
                        continue;
                    }
                }
                // Map and outcome stay only with the edge they belong to; a piece cut off both
                // sides keeps neither.
                runden.Add(new Runde { Anfang = von, Ende = bis,
                    Karte = anfangErkannt ? r.Karte : string.Empty,
                    Ausgang = endeErkannt ? r.Ausgang : string.Empty,
                    EndeGelesen = endeErkannt && r.EndeGelesen });
            }
        }
        // Ending ties broken by end keep numbering stable when hand and detected rounds share a
        // start.
        runden = [.. runden.OrderBy(r => r.Anfang).ThenBy(r => r.Ende)];
        for (int i = 0; i < runden.Count; i++)
        {
            runden[i].Nummer = i + 1;
        }
        return runden;
    }

    /// <summary>Die Teilstücke von [von, bis], die keine der Handrunden überdeckt.</summary>
    public static List<(double Anfang, double Ende)> Abziehen(
        double von, double bis, IEnumerable<Runde> hand)
    {
        List<(double Anfang, double Ende)> stuecke = [(von, bis)];
        foreach (Runde h in hand)
        {
            List<(double Anfang, double Ende)> neu = [];
            foreach ((double anfang, double ende) in stuecke)
            {
                // Touching intervals do not overlap: a hand round ending at 60 leaves a piece
                // starting at 60 intact.
                if (h.Ende <= anfang || h.Anfang >= ende)
                {
                    neu.Add((anfang, ende));
                    continue;
                }
                // One hand round can split a piece in two, so the piece count may grow with each
                // hand round.
                if (h.Anfang > anfang)
                {
                    neu.Add((anfang, h.Anfang));
                }
                if (h.Ende < ende)
                {
                    neu.Add((h.Ende, ende));
                }
            }
            stuecke = neu;
        }
        return stuecke;
    }

    /// <summary>Die Runde eines Rundenbeginns ohne Ende: bis zum Ende der erkannten Runde, in der er
    /// liegt, sonst bis zum Anfang der nächsten erkannten Runde – höchstens bis zur Schranke.</summary>
    private static Runde OhneEnde(Kampfmoment beginn, double schranke, IReadOnlyList<Runde> fremde,
        double dauer)
    {
        double anfang = beginn.Sekunde;
        // The end never exceeds the limit, and never lies before the start even when dauer is
        // smaller.
        double ende = Math.Min(schranke, Math.Max(anfang, dauer));
        bool endeGelesen = false;
        string ausgang = string.Empty;
        Runde? innen = fremde.FirstOrDefault(r => r.Anfang <= anfang && anfang < r.Ende);
        // The containing round's end is taken only if it stays inside the limit, together with its
        // read state and outcome.
        if (innen is not null && innen.Ende <= ende)
        {
            ende = innen.Ende;
            endeGelesen = innen.EndeGelesen;
            ausgang = innen.Ausgang;
        }
        else if (innen is null && fremde.FirstOrDefault(r => r.Anfang > anfang) is { } spaeter
            && spaeter.Anfang < ende)
        {
            ende = spaeter.Anfang;
        }
        return new Runde { Anfang = anfang, Ende = ende, Karte = KarteVon(beginn, fremde),
            Ausgang = ausgang, EndeGelesen = endeGelesen, VonHand = true };
    }

    /// <summary>Der Anfang einer Runde, von der nur das Ende gesetzt ist: die späteste Grenze davor –
    /// die vorige Handgrenze, der Anfang der erkannten Runde um das Ende oder sonst das Ende einer
    /// erkannten Runde davor. Ohne solche beginnt sie bei 0, wenn das Ende weiter als ein
    /// Mindestrest entfernt liegt, sonst <c>null</c>.</summary>
    private static double? AnfangOhneBeginn(double ende, double? grenze,
        IReadOnlyList<Runde> fremde)
    {
        List<double> vorgaenger = [];
        if (grenze is { } letzte)
        {
            vorgaenger.Add(letzte);
        }
        if (fremde.FirstOrDefault(r => r.Anfang < ende && ende <= r.Ende) is { } innen)
        {
            vorgaenger.Add(innen.Anfang);
        }
        else
        {
            // Outside any detected round, all earlier detected ends compete with the last hand
            // boundary; the latest wins.
            vorgaenger.AddRange(fremde.Where(r => r.Ende <= ende).Select(r => r.Ende));
        }
        if (vorgaenger.Count > 0)
        {
            // Clamped so a boundary recorded past this end cannot yield a negative length.
            return Math.Min(vorgaenger.Max(), ende);
        }
        // With no earlier boundary, an end at 200 seconds starts at 0; an end at 120 gives no
        // round.
        return ende > Rundenmarken.Mindestrest ? 0 : null;
    }

    /// <summary>Die Karte einer Handmarke – sonst die der benachbarten erkannten Runde.</summary>
    private static string KarteVon(Kampfmoment beginn, IReadOnlyList<Runde> fremde)
    {
        if (beginn.Karte.Length > 0)
        {
            return beginn.Karte;
        }
        double s = beginn.Sekunde;
        // A detected round qualifies if it starts no more than 180 seconds after the mark and has
        // not ended by it.
        return fremde
            .Where(r => r.Karte.Length > 0 && r.Anfang <= s + Mindestrest && r.Ende > s)
            .OrderBy(r => Math.Abs(r.Anfang - s))
            .FirstOrDefault()?.Karte ?? string.Empty;
    }

    /// <summary>Der Ausgang einer Handmarke – sonst der einer erkannten Runde mit gelesenem Ende in der Nähe.</summary>
    private static string AusgangVon(Kampfmoment ende, IReadOnlyList<Runde> fremde)
    {
        if (ende.Ausgang.Length > 0)
        {
            return ende.Ausgang;
        }
        // Only read ends within 180 seconds of the mark lend their outcome; the nearest one wins.
        return fremde
            .Where(r => r.EndeGelesen && r.Ausgang.Length > 0
                && Math.Abs(r.Ende - ende.Sekunde) <= Mindestrest)
            .OrderBy(r => Math.Abs(r.Ende - ende.Sekunde))
            .FirstOrDefault()?.Ausgang ?? string.Empty;
    }
}
