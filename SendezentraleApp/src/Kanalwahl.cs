/*
 * Builds the channel choices for a picker: when requested, a default entry with an empty key that
 * names the current default account or a fallback label, then one entry per configured YouTube
 * account.
 */
using Sendezentrale.Sprachen;
using Sendezentrale.YouTube;

namespace Sendezentrale.App;

/// <summary>Eine Kanalwahl: ein YouTube-Konto oder die Vorgabe.</summary>
public sealed record Kanalwahl(string Kennung, string Anzeige)
{
    /// <summary>
    /// List controls that call ToString show the display text rather than the record's fields.
    /// </summary>
    public override string ToString() => Anzeige;

    public static List<Kanalwahl> Liste(Settings.Einstellungen e, bool mitVorgabe)
    {
        var liste = new List<Kanalwahl>();
        if (mitVorgabe)
            liste.Add(new Kanalwahl(string.Empty, Sprache.T("Vorgabe — {0}",
                YouTubekonten.Vorgabe(e)?.Anzeige ?? Sprache.T("keiner"))));
        liste.AddRange(e.YouTubeKonten.Select(k => new Kanalwahl(k.Kennung, k.Anzeige)));
        return liste;
    }
}
