using Sendezentrale.Settings;
using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>
///     Ein ganzer Clan als Ziel: sein Discord-Konto, sein eigener Server, eigene
///     Termine. Die Auswahl der Webseite bestimmt, was auf diesen Server wandert.
/// </summary>
public sealed class Clandiscordziel : IZeitplanziel
{
    private Clanprofil clan;
    private Auftritt auftritt;
    private string mitglied;
    private readonly Discordserver _server;

    public Clandiscordziel(Clanprofil clan, Auftritt auftritt, string mitglied)
    {
        this.clan = clan;
        this.auftritt = auftritt;
        this.mitglied = mitglied;
        // The server connection is built once from the clan's Discord settings at construction;
        // later changes to those settings do not reach it.
        _server = new Discordserver(this.clan.Discord.AlsZugang());
    }

    public string Name => "Clan-Discord";

    /// <summary>
    /// Both the bot and events must be on; either one off makes this target count as not signed in.
    /// </summary>
    public bool Angemeldet => clan.Discord.BotBereit && clan.Discord.EventsAn;

    public bool KannAbsagen => true;

    public string Kennung(Streamtermin t) =>
        clan.Discord.Events.GetValueOrDefault(t.Kennung, string.Empty);

    public void Kennung(Streamtermin t, string wert)
    {
        // An empty value removes the mapping, so a cancelled event leaves no stale ID behind.
        if (wert.Length == 0) clan.Discord.Events.Remove(t.Kennung);
        else clan.Discord.Events[t.Kennung] = wert;
    }

    public bool Gehoert(Streamtermin t, DateTime jetzt)
    {
        // Keine reinen Aufnahmen, nur die nächsten Tage und nur, was zur Auswahl passt
        return !t.NurAufnahme && t.Beginn <= jetzt.AddDays(Math.Clamp(clan.Discord.EventTage, 1, 60))
                              && Passt(clan.Seite, t);
    }

    /// <summary>
    ///     Ob die Auswahl genommen wird: ganz (und damit nie einschränkend), nach
    ///     der Herkunft der Sendung (ihren Serien) oder nach den Spielen der Sendung.
    /// </summary>
    public static bool Passt(Webseite seite, Streamtermin t)
    {
        if (!seite.NurAuswahl) return true;
        // Series match by ordinal substring on Herkunft, which is case-sensitive; a null Herkunft
        // never matches.
        if (seite.Serien.Count > 0
            && seite.Serien.Any(s => t.Herkunft?.Contains(s, StringComparison.Ordinal) ?? false))
            return true;
        var spiel = Mehrspiel.SpieleText(t);
        // Games match case-insensitively as substrings of the combined game text.
        return seite.Spiele.Any(s => spiel.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    private Discordwunsch Wunsch(Streamtermin t)
    {
        var wunsch = Discordwunsch.Aus(t, auftritt);
        // Example: member "Kai" and event "Raid" give "Kai · Raid"; Gekuerzt is applied after the
        // prefix, so the prefix counts toward the length limit.
        var name = mitglied.Length > 0 ? mitglied + " · " + wunsch.Name : wunsch.Name;
        return (wunsch with { Name = name }).Gekuerzt();
    }

    public Task<string> AnlegenAsync(Streamtermin t, CancellationToken abbruch) => _server.AnlegenAsync(Wunsch(t), abbruch);

    public Task<bool> AendernAsync(string kennung, Streamtermin t, CancellationToken abbruch)
    => _server.AendernAsync(kennung, Wunsch(t), abbruch);

    public Task<bool> LoeschenAsync(string kennung, CancellationToken abbruch) => _server.LoeschenAsync(kennung, abbruch);
}
