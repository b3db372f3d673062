using Sendezentrale.Overlay;
using Sendezentrale.Settings;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;
using Sendezentrale.YouTube;
using System.Linq;

namespace Sendezentrale.Einrichtung;

// Die Zeilen des Berichts auf der letzten Seite. Aus der Ansicht herausgezogen, damit sie ohne Oberfläche
// prüfbar sind.
public sealed record Berichtszeile(string Sache, bool Erledigt, string Bemerkung, bool Hinweis = false);

// Der Plan des Assistenten ohne die Oberfläche: welche Seiten in welcher Reihenfolge gelten, welche
// Kameras es gibt, welche Tonfelder zählen, und der Bericht der letzten Seite.
public static class Assistentenplan
{
    // Die Kameranamen, die der Assistent zur Auswahl anbietet: jede eingetragene Kamera, und nur wenn
    // keine eingetragen ist, die alte «KameraQuelle».
    public static IReadOnlyList<string> Kameranamen(Einstellungen e)
    {
        // Names are trimmed before de-duplication, so "Cam " and "cam" count once; the first
        // spelling wins, and blank names drop out only after Distinct.
        List<string> sieht = e.Kameras.Select(k => k.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Where(n => n.Length > 0).ToList();
        // The old single camera field is a fallback only: as soon as one named camera exists,
        // KameraQuelle is ignored even if set.
        if (sieht.Count == 0 && e.KameraQuelle.Trim().Length > 0) sieht.Add(e.KameraQuelle.Trim());
        return sieht;
    }

    // Die Reihenfolge der Seiten — eine feste Folge, gleich für jedes Sendeziel.
    public static IReadOnlyList<Assistentenseite> Seiten(Sendeziel ziel) =>
    [
        Assistentenseite.Willkommen, Assistentenseite.Obs, Assistentenseite.Ziel,
        Assistentenseite.BildUndTon, Assistentenseite.Aussehen, Assistentenseite.Stile,
        Assistentenseite.Bericht
    ];

    /// <summary>
    /// Unknown pages fall back to the enum name, so a new page without a title still shows
    /// something readable.
    /// </summary>
    public static string Titel(Assistentenseite seite) => seite switch
    {
        Assistentenseite.Willkommen  => "Willkommen",
        Assistentenseite.Obs         => "OBS",
        Assistentenseite.Ziel        => "Wohin gesendet wird",
        Assistentenseite.BildUndTon  => "Was ins Bild kommt",
        Assistentenseite.Aussehen    => "Wie es aussieht",
        Assistentenseite.Stile       => "Stile",
        Assistentenseite.Bericht     => "Fertig",
        _                            => seite.ToString()
    };

    /// <summary>
    /// The step count comes from Seiten, so adding a page updates the welcome text; the target
    /// passed in does not change the count.
    /// </summary>
    public static string Erklaerung(Assistentenseite seite) => seite switch
    {
        Assistentenseite.Willkommen
            => Sprache.T("In {0} Schritten ist die Sendezentrale eingerichtet. Nichts davon ist endgültig — alles lässt sich später unter «Einstellungen» ändern, und dieser Ablauf lässt sich jederzeit noch einmal aufrufen.", Seiten(Sendeziel.Offen).Count),
        Assistentenseite.Obs
            => "OBS macht das Bild, die Sendezentrale steuert es. Dafür muss in OBS die Fernsteuerung eingeschaltet sein — Adresse und Kennwort holt sich die Sendezentrale dann selbst.",
        Assistentenseite.Ziel
            => "Danach richtet sich der Bericht am Ende. Nur aufnehmen ist eine vollwertige Antwort.",
        Assistentenseite.BildUndTon
            => "Kameras, Mikrofon und der Ton des Rechners — so, wie Windows sie kennt. OBS braucht es dafür nicht; ohne Kamera zu senden ist völlig in Ordnung.",
        Assistentenseite.Aussehen
            => "Das Overlay über dem Spiel. Ein Design zum Anfangen genügt; weitere lassen sich später anlegen, auch eines je Spiel.",
        Assistentenseite.Stile
            => "Intro, Pausen-Schleife und Outro deiner Sendung — je Stil ein Satz Videos. Welcher Stil läuft, wählst du am Termin.",
        Assistentenseite.Bericht
            => "Das ist der Stand. Was offen blieb, steht in den Einstellungen bereit — mit einer Anleitung bei jedem Punkt.",
        _                            => string.Empty
    };

    // Ob angemeldet ist, was die Wahl voraussetzt.
    public static bool Angemeldet(Sendeziel ziel, Einstellungen e) => ziel switch
    {
        Sendeziel.Twitch     => e.TwitchZugangGeschuetzt.Trim().Length > 0,
        Sendeziel.YouTube    => YouTubekonten.IrgendeinerAngemeldet(e),
        Sendeziel.Beide      => e.TwitchZugangGeschuetzt.Trim().Length > 0
                                && YouTubekonten.IrgendeinerAngemeldet(e),
        Sendeziel.NurAufnehmen => true,
        _                    => false
    };

    /// <summary>
    /// Any value not listed, including the undecided one, reads as "Noch offen".
    /// </summary>
    public static string Name(Sendeziel ziel) => ziel switch
    {
        Sendeziel.Twitch       => "Twitch",
        Sendeziel.YouTube      => "YouTube",
        Sendeziel.Beide        => "Twitch und YouTube",
        Sendeziel.NurAufnehmen => "Nur aufnehmen",
        _                      => "Noch offen"
    };

    // Der Bericht der letzten Seite aus dem, was der Assistent angelegt hat — eine Zeile je Sache.
    public static IReadOnlyList<Berichtszeile> Bericht(Einstellungen e, Sendeziel ziel,
        Obsbefund obs, int designs, bool? lizenz = null,
        IReadOnlyList<Overlaydesign>? designliste = null)
    {
        // The two OBS lines always come first; Stand counts them for every target.
        List<Berichtszeile> zeilen =
        [
            new("OBS gefunden", obs.Gefunden, obs.Gefunden ? obs.Programm
                : "Pfad zur obs64.exe unter ⚙ Einstellungen → OBS → «Wo OBS liegt» angeben"),
            new("Fernsteuerung erreichbar", obs.Bereit, obs.Bereit ? obs.Adresse : obs.Rat)
        ];
        // The licence line appears only when a licence state is passed; null means the caller does
        // not check licences, not that it failed.
        if (lizenz is { } gueltig)
            zeilen.Add(new("Lizenz", gueltig, gueltig ? "gültig" : "⚙ Einstellungen → Lizenz → «Lizenzdatei einlesen …»"));

        // Twitch counts as signed in by the stored token alone; the user name is only shown, and
        // "angemeldet" stands in when it is empty.
        if (ziel is Sendeziel.Twitch or Sendeziel.Beide)
            zeilen.Add(new("Bei Twitch angemeldet", e.TwitchZugangGeschuetzt.Trim().Length > 0,
                e.TwitchZugangGeschuetzt.Trim().Length > 0 ? (e.TwitchBenutzer.Length > 0 ? e.TwitchBenutzer : "angemeldet")
                    : "Einstellungen → Kanäle → Twitch: dort steht, wie es geht"));
        if (ziel is Sendeziel.YouTube or Sendeziel.Beide)
        {
            // Only accounts flagged as signed in are listed; with none, the line stays open and
            // points to the channel settings.
            List<string> konten = e.YouTubeKonten.Where(k => k.Angemeldet).Select(k => k.Anzeige).ToList();
            zeilen.Add(new("Bei YouTube angemeldet", konten.Count > 0, konten.Count > 0 ? string.Join(", ", konten)
                : "Einstellungen → Kanäle → YouTube: dort steht, wie es geht"));
        }
        // Both Beide and NurAufnehmen add advice lines marked as Hinweis, with Erledigt false;
        // Stand leaves them out, so they never hold back completion.
        if (ziel is Sendeziel.Beide)
            zeilen.Add(new("Zweitausgang", false,
                "in OBS ein Plugin wie obs-multi-rtmp mit einem Ziel «YouTube»; am Termin «Live auf: Twitch + YouTube» wählen", true));
        if (ziel is Sendeziel.NurAufnehmen)
            zeilen.Add(new("Aufnahme", false,
                "im Termin «Nur Aufnahme» anhaken — dann ist die Aufnahme die Sendung", true));

        // A missing camera still gives an open line, but the remark tells the user this is fine.
        IReadOnlyList<string> sieht = Kameranamen(e);
        zeilen.Add(new("Kamera", sieht.Count > 0, sieht.Count > 0
            ? string.Join(", ", sieht)
            : "ohne Kamera — das ist in Ordnung"));
        zeilen.Add(new("Mikrofon", e.MikrofonQuelle.Trim().Length > 0,
            e.MikrofonQuelle.Trim().Length > 0 ? Windowston.Kurz(e, true)
                : "noch keines gewählt — ohne hört niemand etwas"));
        // The first design that routes desktop sound twice wins; without a design list, no double
        // routing is reported and the line counts as done.
        string? doppelt = designliste?.Select(d => Tonweg.Doppelt(e, d)).FirstOrDefault(b => b is not null);
        zeilen.Add(new("Ton des Rechners", doppelt is null,
            doppelt is not null ? doppelt + " — " + Tonweg.Rat(doppelt)
            : e.DesktoptonQuelle.Trim().Length > 0 ? Windowston.Kurz(e, false)
            : "keiner — Spiel und Discord haben eigene Quellen"));
        // The design count is passed separately from the design list, so this line holds even when
        // no list is given.
        zeilen.Add(new("Overlay-Design", designs > 0, designs > 0
            ? Sprache.T(designs == 1 ? "{0} Design vorhanden" : "{0} Designs vorhanden", designs)
            : "noch keines angelegt"));
        // A style with a blank name still counts as lacking videos and shows up as «».
        List<string> leer = e.Stile.Where(s => !s.HatVideos).Select(s => s.Name.Trim()).ToList();
        // Done needs at least one style and no style without videos; an empty style list is open,
        // not done.
        zeilen.Add(new("Stile", e.Stile.Count > 0 && leer.Count == 0,
            e.Stile.Count == 0 ? "noch keiner — Seite «Stile»"
            : leer.Count == 0 ? Sprache.T("{0} — mit Videos", string.Join(", ", e.Stile.Select(s => s.Name.Trim())))
            : Sprache.T("{0} ohne Videos — Seite «Stile» → «Videos suchen»",
                string.Join(", ", leer.Select(n => "«" + n + "»")))));
        return zeilen;
    }

    // Wieviele Zeilen erledigt sind, ohne die Hinweise (die sind keine Pflicht).
    public static (int Erledigt, int Gesamt) Stand(IReadOnlyList<Berichtszeile> bericht)
        => (bericht.Count(z => z.Erledigt && !z.Hinweis), bericht.Count(z => !z.Hinweis));

    // Die Tonfelder der Einstellungen, je mit der Rolle, die ihre Quelle spielt.
    public static IReadOnlyList<(string Feld, Quellenrolle Rolle)> Quellenfelder { get; } =
    [
        (nameof(Einstellungen.MikrofonQuelle), Quellenrolle.Mikrofon),
        (nameof(Einstellungen.DesktoptonQuelle), Quellenrolle.Desktopton)
    ];
}
