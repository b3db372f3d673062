using Sendezentrale.Streams;

namespace Sendezentrale.Betrieb;

/// <summary>Die clanspezifische Seite der Webspace-Veröffentlichung: die eigenen Dateien ablegen,
/// die Pläne aller Clans lesen, zur Wurzeldatei zusammenführen und diese hochladen.</summary>
public static class Clanveroeffentlichung
{
    /// <summary>Die Obergrenze der Angleichungsrunden (<see cref="Veroeffentlichen"/>).</summary>
    public const int Runden = 4;

    /// <summary>Der clanspezifische Kern einer Webspace-Veröffentlichung:
    /// (1) die eigenen Dateien ablegen;
    /// (2) die Pläne lesen, zusammenführen und die Wurzel hochladen; liest die Ablage die Pläne danach
    /// anders (ein anderer Clan hat inzwischen hochgeladen), wird nach <paramref name="pause"/> erneut
    /// zusammengeführt und hochgeladen, höchstens <see cref="Runden"/> Mal;
    /// (3) den zuletzt zusammengeführten Text zurückgeben.</summary>
    /// <param name="ablage">Die Webspace-Ablage.</param>
    /// <param name="eigene">Die Arbeitsdateien des eigenen Clans.</param>
    /// <param name="wurzel">Baut die Dateien der Wurzel aus dem zusammengeführten Text.</param>
    /// <param name="pause">Die Wartezeit zwischen zwei Angleichungsversuchen, 1-basiert —
    /// Standard: 1–4 s zufällig.</param>
    /// <returns>Der zuletzt zusammengeführte Text.</returns>
    public static string Veroeffentlichen(IWebablage ablage, IReadOnlyList<Aenderung> eigene, Func<string, IReadOnlyList<Aenderung>> wurzel, Action<int>? pause = null)
    {
        // Default pause waits 1000 to 3999 ms at random, so clans retrying at the same moment
        // spread out instead of colliding again; the round number is ignored by the default.
        pause ??= runde => Thread.Sleep(TimeSpan.FromMilliseconds(Random.Shared.Next(1000, 4000)));

        // Own files go up first so that the following read of the plans already includes this
        // clan's own plan.
        ablage.Hochladen(eigene);

        var plaene = ablage.TexteLesen("plan", ".json");
        var zusammengefuehrt = string.Empty;
        for (var runde = 1; runde <= Runden; runde++)
        {
            // Each round merges from the last plan set read, so a plan uploaded by another clan
            // during the previous round is taken into the root.
            zusammengefuehrt = Webverteilung.Zusammenfuehren(plaene, DateTimeOffset.Now);
            ablage.Hochladen(wurzel(zusammengefuehrt));

            var neu = ablage.TexteLesen("plan", ".json");
            // Stable fingerprints mean nobody uploaded between reading and writing, and the root
            // just written is current.
            if (Webverteilung.Fingerabdruck(neu) == Webverteilung.Fingerabdruck(plaene))
            {
                break;
            }
            // Angleichen: ein anderer Clan hat inzwischen hochgeladen — er ist in die Wurzel aufzunehmen.
            plaene = neu;
            // No pause after the last round: with Runden = 4 there are at most 3 waits, and the
            // result of round 4 is returned even if the plans changed again.
            if (runde < Runden)
            {
                pause(runde);
            }
        }
        return zusammengefuehrt;
    }
}
