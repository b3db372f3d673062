namespace Sendezentrale.Einrichtung;
/// <summary>
/// Sucht zu einem Spielnamen das passende Programmfenster — als reine Regeln, von Hand
/// nachzählbar und ohne eine Verbindung zu brauchen.
///
/// <para>Gereiht wird so:</para>
/// <list type="bullet">
/// <item><c>2</c> — der Spielname steht im <b>Programmnamen</b>;</item>
/// <item><c>1</c> — er steht nur im <b>Titel</b>;</item>
/// <item><c>0</c> — sonst nichts.</item>
/// </list>
/// <para>Programme aus <see cref="NieEinSpiel"/> werden nie vorgeschlagen; bei Programmen
/// aus <see cref="TitelZaehltNicht"/> zählt ein Treffer nur im Titel für
/// <see cref="Bestes"/> nicht.</para>
/// </summary>
public static class Spielfenstersuche
{
    /// <summary>Programme, die <b>nie</b> ein Spiel sind — auch dann nicht, wenn der
    /// Spielname zufällig darin vorkommt.</summary>
    public static readonly string[] NieEinSpiel =
    {
        "explorer.exe",
        "TextInputHost.exe",
        "ApplicationFrameHost.exe",
        "SystemSettings.exe",
        "ShellExperienceHost.exe",
        "SearchHost.exe",
        "StartMenuExperienceHost.exe",
        "LockApp.exe",
        "Sendezentrale.exe",
        "obs64.exe",
        "obs32.exe",
    };

    /// <summary>Programme, bei denen der <b>Titel</b> nicht zählt. Ein Browser etwa trägt
    /// im Titel den Namen der gerade geöffneten Seite — wäre der Titel ein vollwertiger
    /// Treffer, würde der Browser <i>als Spiel</i> gewählt.</summary>
    public static readonly string[] TitelZaehltNicht =
    {
        "chrome.exe",
        "msedge.exe",
        "firefox.exe",
        "opera.exe",
        "brave.exe",
        "steamwebhelper.exe",
        "steam.exe",
        "EpicGamesLauncher.exe",
        "Discord.exe",
        "explorer.exe",
    };

    /// <summary>
    /// Alle brauchbaren Kandidaten zum Spielnamen: sichtbare Fenster mit Titel, ohne
    /// <see cref="NieEinSpiel"/> und ohne Doppelte; bei einem Spielnamen die passendsten
    /// voran. <paramref name="vorrat"/> ist eine schon gelesene Fensterliste — ohne sie
    /// wird selbst gesucht.
    /// </summary>
    public static IReadOnlyList<Programmfenster> Kandidaten(
        string spiel,
        IEnumerable<Programmfenster>? vorrat = null)
    {
        // A supplied list skips the live window enumeration, so callers can rank a list they
        // already read.
        IEnumerable<Programmfenster> alle = vorrat ?? Programmfenstersuche.Alle();

        var sichtbare = alle
            .Where(f => f.Titel.Length > 0)
            .Where(f => !NieEinSpiel.Contains(f.Programm, StringComparer.OrdinalIgnoreCase))
            // dasselbe Programm mit demselben Titel ist <i>ein</i> Kandidat.
            .GroupBy(f => f.Programm + "|" + f.Titel, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        string kern = Kern(spiel);
        if (kern.Length == 0)
        {
            return sichtbare;
        }
        // Treffer im <b>Programmnamen</b> vor Treffern im <b>Titel</b>, dann nach Titel.
        return sichtbare
            .OrderByDescending(f => Passt(f, kern))
            .ThenBy(f => f.Titel, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Wie gut passt ein sichtbares Fenster zu einem Spielnamen?
    /// <c>2</c> im Programmnamen, <c>1</c> nur im Titel, sonst <c>0</c>.</summary>
    public static int Passt(Programmfenster fenster, string kern)
    {
        // An empty core would be contained in every string, so without this check every window
        // would score 2.
        if (kern.Length == 0)
        {
            return 0;
        }
        // The program name is passed through Kern as well, so "GuildWars2.exe" becomes
        // "guildwars2" and a Kern-reduced game name can match it.
        if (Kern(fenster.Programm).Contains(kern, StringComparison.Ordinal))
        {
            return 2;
        }
        return Kern(fenster.Titel).Contains(kern, StringComparison.Ordinal) ? 1 : 0;
    }

    /// <summary>
    /// Buchstaben und Ziffern, klein — ohne Leer, ohne Bindestrich, ohne Unterstrich.
    /// «Guild Wars 2» trifft so <c>guildwars2.exe</c>. Dazu kommt das <b>endende «exe»</b>
    /// weg, damit die Endung des Programmnamens nicht mitzählt.
    /// </summary>
    public static string Kern(string text)
    {
        // A null text is read as empty, which yields an empty core.
        string klein = (text ?? string.Empty).ToLowerInvariant();
        var sb = new System.Text.StringBuilder(klein.Length);
        foreach (char z in klein)
        {
            if (char.IsLetterOrDigit(z))
            {
                sb.Append(z);
            }
        }
        string kern = sb.ToString();
        // Only one trailing "exe" is cut, after punctuation is gone, so "game.exe" and "gameexe"
        // both become "game"; a name that just ends in those letters loses them too.
        return kern.EndsWith("exe", StringComparison.Ordinal)
            ? kern[..^3]
            : kern;
    }

    /// <summary>
    /// Die sichere Fassung der Passung: ein Treffer nur im Titel zählt bei Programmen aus
    /// <see cref="TitelZaehltNicht"/> nicht — sonst hielte sie einen Browser für das
    /// Spiel, dessen Tab den Namen des Spiels trägt
    /// (<c>World of Warcraft - Google Chrome</c>).
    /// </summary>
    public static int PasstSicher(Programmfenster fenster, string kern)
    {
        int wie = Passt(fenster, kern);
        // Only a title-only hit (1) is dropped; a program-name hit (2) from a listed program still
        // counts.
        return wie == 1 && TitelZaehltNicht.Contains(fenster.Programm.Trim(), StringComparer.OrdinalIgnoreCase)
            ? 0
            : wie;
    }

    /// <summary>
    /// Der beste Treffer zum Spielnamen nach <see cref="PasstSicher"/>. Ohne Treffer ist
    /// es <c>null</c> — dann wird nicht geraten.
    /// </summary>
    public static Programmfenster? Bestes(string spiel, IEnumerable<Programmfenster>? vorrat = null)
    {
        string kern = Kern(spiel);
        // An empty game name returns null instead of ranking every window at zero.
        return kern.Length == 0
            ? null
            : Kandidaten(spiel, vorrat)
                .Where(f => PasstSicher(f, kern) > 0)
                .OrderByDescending(f => PasstSicher(f, kern))
                .FirstOrDefault();
    }
}
