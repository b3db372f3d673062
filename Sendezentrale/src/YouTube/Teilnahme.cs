namespace Sendezentrale.YouTube;

/// <summary>Ein Fehler der YouTube-Schnittstelle, mit dem HTTP-Status der Antwort.</summary>
public sealed class YouTubeFehler(System.Net.HttpStatusCode status, string meldung,
    Exception? inner = null) : Exception(meldung, inner)
{
    public System.Net.HttpStatusCode Status { get; } = status;
}

/// <summary>Ein YouTube-Konto, mit dem Sendezentrale hochlädt.</summary>
public sealed class YouTubekonto
{
    /// <summary>Ob eine Erneuerung hinterlegt ist.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Angemeldet => ErneuerungGeschuetzt.Length > 0;

    /// <summary>Der Kanalname zur Anzeige; ohne Namen ein allgemeiner Text.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Anzeige => Kanal.Trim().Length > 0 ? Kanal.Trim() : "YouTube-Kanal";

    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");

    public string Kanal { get; set; } = string.Empty;

    public string KanalId { get; set; } = string.Empty;

    public string ZugangGeschuetzt { get; set; } = string.Empty;

    public string ErneuerungGeschuetzt { get; set; } = string.Empty;

    public string ObsProfil { get; set; } = string.Empty;
}

/// <summary>Die Konten, ihre Auswahl, ihr Nachziehen und Festschreiben.</summary>
public static class YouTubekonten
{
    /// <summary>Das Auswahl-Konto; greift es ins Leere, das erste in der Liste; ohne Konto nichts.</summary>
    public static YouTubekonto? Vorgabe(Sendezentrale.Settings.Einstellungen e)
        => e.YouTubeKonten.FirstOrDefault(k => k.Kennung == e.YouTubeVorgabe)
           ?? e.YouTubeKonten.FirstOrDefault();

    /// <summary>Das Konto zu einer Kennung; unbekannt oder leer das Auswahl-Konto.</summary>
    public static YouTubekonto? Finden(Sendezentrale.Settings.Einstellungen e, string kennung)
    {
        var gesucht = (kennung ?? string.Empty).Trim();
        var kanal = gesucht.Length > 0
            ? e.YouTubeKonten.FirstOrDefault(k => k.Kennung == gesucht) : null;
        return kanal ?? Vorgabe(e);
    }

    /// <summary>Das Konto eines Termins; Termine ohne Feld und gelöschte das Auswahl-Konto.</summary>
    public static YouTubekonto? Fuer(Sendezentrale.Settings.Einstellungen e, Sendezentrale.Streams.Streamtermin? t)
        => Finden(e, t?.YouTubeKonto);

    /// <summary>Ob ein Termin zum angegebenen Konto gehört.</summary>
    public static bool GehoertZu(Sendezentrale.Settings.Einstellungen e, Sendezentrale.Streams.Streamtermin t,
        YouTubekonto konto) => Fuer(e, t)?.Kennung == konto.Kennung;

    /// <summary>Ob mehr als ein Konto hinterlegt ist.</summary>
    public static bool Mehrere(Sendezentrale.Settings.Einstellungen e) => e.YouTubeKonten.Count > 1;

    /// <summary>Ob mindestens ein Konto angemeldet ist.</summary>
    public static bool IrgendeinerAngemeldet(Sendezentrale.Settings.Einstellungen e)
        => e.YouTubeKonten.Any(k => k.Angemeldet);

    /// <summary>Nachziehen: einstige Einzelanmeldung wird Konto, fehlende Vorgabe wird gesetzt.
    /// Meldet, ob die Einstellungen geändert wurden.</summary>
    public static bool Nachziehen(Sendezentrale.Settings.Einstellungen e)
    {
        // Set whenever the account list was filled from the old single login or the selected key
        // had to be corrected, so the caller knows the settings need saving.
        bool geaendert = false;
        // Settings stored before accounts existed may carry no list at all; every later step reads
        // from this one.
        e.YouTubeKonten ??= [];
        // Only migrates when no account exists yet and the old login still holds a renewal, so a
        // second run changes nothing once the old fields are cleared.
        if (e.YouTubeKonten.Count == 0 && e.YouTubeErneuerungGeschuetzt.Length > 0)
        {
            var konto = new YouTubekonto
            {
                Kanal = e.YouTubeKanal,
                KanalId = e.YouTubeKanalId,
                ZugangGeschuetzt = e.YouTubeZugangGeschuetzt,
                ErneuerungGeschuetzt = e.YouTubeErneuerungGeschuetzt,
            };
            e.YouTubeKonten.Add(konto);
            e.YouTubeVorgabe = konto.Kennung;
            // The old fields are emptied after copying so the migration cannot run twice and
            // create a duplicate account.
            e.YouTubeZugangGeschuetzt = string.Empty;
            e.YouTubeErneuerungGeschuetzt = string.Empty;
            e.YouTubeKanal = string.Empty;
            e.YouTubeKanalId = string.Empty;
            e.YouTubeUmgezogenVermerk = true;
            geaendert = true;
        }

        // Snaps a stale or empty selection onto an existing account, or onto an empty string when
        // the list is empty; a selection that already matches is left alone and not reported as a
        // change.
        var vorgabe = Vorgabe(e)?.Kennung ?? string.Empty;
        if (e.YouTubeVorgabe != vorgabe)
        {
            e.YouTubeVorgabe = vorgabe;
            geaendert = true;
        }

        return geaendert;
    }

    /// <summary>Nimmt die Anmeldung in die Liste auf (oder frischt sie auf) und gibt das Konto zurück;
    /// ohne zuvor gewählte Vorgabe gilt die neu angemeldete.</summary>
    public static YouTubekonto Eintragen(Sendezentrale.Settings.Einstellungen e,
        string kanalId, string kanal, string zugangGeschuetzt, string erneuerungGeschuetzt)
    {
        // Accounts are matched by channel id, compared ordinally after trimming; an empty id never
        // matches, so each login without an id adds a new account.
        var id = kanalId.Trim();
        var konto = id.Length > 0
            ? e.YouTubeKonten.FirstOrDefault(k => string.Equals(k.KanalId, id, StringComparison.Ordinal))
            : null;
        if (konto is null)
        {
            konto = new YouTubekonto { KanalId = id };
            e.YouTubeKonten.Add(konto);
        }

        konto.Kanal = kanal.Trim();
        konto.ZugangGeschuetzt = zugangGeschuetzt;
        // An empty renewal keeps the stored one, so a sign-in that returns only access data does
        // not log the account out.
        if (erneuerungGeschuetzt.Length > 0) konto.ErneuerungGeschuetzt = erneuerungGeschuetzt;
        // Keeps the selection when it still points at a listed account; otherwise the first
        // account wins, which is the new one when the list was empty.
        if (e.YouTubeKonten.All(k => k.Kennung != e.YouTubeVorgabe)) e.YouTubeVorgabe = e.YouTubeKonten[0].Kennung;
        return konto;
    }

    /// <summary>Stempelt Terminen mit YouTube-Beteiligung, die noch kein Konto tragen, das
    /// Auswahl-Konto auf. Liefert die festgeschriebenen Termine.</summary>
    public static System.Collections.Generic.List<Sendezentrale.Streams.Streamtermin> Festschreiben(
        Sendezentrale.Settings.Einstellungen e,
        System.Collections.Generic.IEnumerable<Sendezentrale.Streams.Streamtermin> termine)
    {
        var vorgabe = Vorgabe(e);
        // With no account there is nothing to stamp, so the result is empty rather than null.
        if (vorgabe is null) return [];
        var geaendert = new System.Collections.Generic.List<Sendezentrale.Streams.Streamtermin>();
        // Only entries with a YouTube part and a blank account field are stamped; entries already
        // tied to an account, even a deleted one, stay untouched.
        foreach (var t in termine.Where(t => t.YouTubeKennung.Length > 0 && t.YouTubeKonto.Trim().Length == 0))
        {
            t.YouTubeKonto = vorgabe.Kennung;
            geaendert.Add(t);
        }

        return geaendert;
    }

    /// <summary>Stempelt den noch ungestempelten YouTube-Aufträgen das Auswahl-Konto auf.
    /// Liefert die Anzahl der festgeschriebenen Aufträge.</summary>
    public static int Festschreiben(Sendezentrale.Settings.Einstellungen e, System.Collections.Generic.IEnumerable<Uploadauftrag> auftraege)
    {
        var vorgabe = Vorgabe(e);
        if (vorgabe is null) return 0;
        var anzahl = 0;
        // Blank or whitespace-only account fields count as unstamped.
        foreach (var a in auftraege.Where(a => a.Konto.Trim().Length == 0))
        {
            a.Konto = vorgabe.Kennung;
            anzahl++;
        }

        return anzahl;
    }

    /// <summary>Macht ein Konto der Liste zum Auswahl-Konto.</summary>
    public static void AlsVorgabe(Sendezentrale.Settings.Einstellungen e, YouTubekonto konto)
    {
        // An account outside the list is ignored, so the selection never points at a key that is
        // not listed.
        if (e.YouTubeKonten.Contains(konto)) e.YouTubeVorgabe = konto.Kennung;
    }

    /// <summary>Nimmt ein Konto aus der Liste; war es das Auswahl-Konto, rückt ein anderes nach.</summary>
    public static void Trennen(Sendezentrale.Settings.Einstellungen e, YouTubekonto konto)
    {
        var stelle = e.YouTubeKonten.IndexOf(konto);
        if (stelle < 0) return;
        e.YouTubeKonten.RemoveAt(stelle);
        // The successor takes the removed account's position, or the last account when the removed
        // one was at the end; removing index 2 of 3 selects the new index 1.
        if (e.YouTubeKonten.All(k => k.Kennung != e.YouTubeVorgabe))
            e.YouTubeVorgabe = e.YouTubeKonten.Count == 0
                ? string.Empty
                : e.YouTubeKonten[System.Math.Min(stelle, e.YouTubeKonten.Count - 1)].Kennung;
    }
}
