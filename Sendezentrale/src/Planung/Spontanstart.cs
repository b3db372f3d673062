using Sendezentrale.Streams;

namespace Sendezentrale.Planung;

/// <summary>
/// Die Sendung ohne Plan: aus einem Termin wird ein <see cref="Spontanknopf"/>, und ein Druck auf den
/// Knopf macht aus seiner Vorlage einen frischen Termin, der sofort startet.
/// </summary>
public static class Spontanstart
{
    /// <summary>Wie lange vor dem Start gezählt wird — so lange bricht ein zweiter Druck noch ab.</summary>
    public static readonly TimeSpan Zaehler = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Ein Knopf mit dem Namen und dem Termin als Vorlage. Die Vorlage ist eine Kopie ohne das, was
    /// nur dieser eine Termin hatte: eigene Kennung, Start, Absage und die Einträge bei Twitch,
    /// YouTube und Discord.
    /// </summary>
    public static Spontanknopf AusTermin(Streamtermin termin, string name) => new()
    {
        Name = name.Trim(),
        Vorlage = Frisch(termin, termin.Beginn, string.Empty),
    };

    /// <summary>Der Termin, den der Knopf jetzt startet: die Vorlage, beginnend <paramref name="jetzt"/>.</summary>
    public static Streamtermin TerminAus(Spontanknopf knopf, DateTime jetzt)
    {
        var termin = Frisch(knopf.Vorlage, jetzt, knopf.Id);
        if (termin.Titel.Trim().Length == 0) termin.Titel = knopf.Name;
        return termin;
    }

    /// <summary>
    /// Der Knopf zu einer Wahl von aussen: seine Nummer (ab 1, wie auf der Karte), sein Name ohne
    /// Ansehen von Gross/Klein oder seine Kennung; sonst null.
    /// </summary>
    public static Spontanknopf? Finden(IReadOnlyList<Spontanknopf> knoepfe, string wahl)
    {
        var gesucht = Uri.UnescapeDataString(wahl ?? string.Empty).Trim();
        if (gesucht.Length == 0) return null;
        if (int.TryParse(gesucht, out var nummer))
            return nummer >= 1 && nummer <= knoepfe.Count ? knoepfe[nummer - 1] : null;
        return knoepfe.FirstOrDefault(k => string.Equals(k.Name.Trim(), gesucht, StringComparison.OrdinalIgnoreCase))
            ?? knoepfe.FirstOrDefault(k => string.Equals(k.Id, gesucht, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ein neuer Termin mit den Angaben von <paramref name="t"/> — neue Kennung, noch nicht gesendet.</summary>
    private static Streamtermin Frisch(Streamtermin t, DateTime beginn, string knopfkennung) => new()
    {
        Titel = t.Titel,
        Beginn = beginn,
        DauerMinuten = t.DauerMinuten,
        Spiel = t.Spiel,
        Beschreibung = t.Beschreibung,
        Link = t.Link,
        Herkunft = Herkuenfte.Spontan,
        HerkunftKennung = knopfkennung,
        Stil = t.Stil,
        Design = t.Design,
        Werbung = t.Werbung,
        NurAufnahme = t.NurAufnahme,
        AuchYouTube = t.AuchYouTube,
        AufnahmeZusaetzlich = t.AufnahmeZusaetzlich,
        Strecke = t.Strecke,
        Playlist = t.Playlist,
        YouTubeKonto = t.YouTubeKonto,
        Werbebild = t.Werbebild,
        Bild = t.Bild,
        Mehrspiel = t.Mehrspiel?.Kopie(),
        MitDabei = t.MitDabei?.Kopie(),
    };
}
