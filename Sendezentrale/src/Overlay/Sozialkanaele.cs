using System;
using System.Collections.Generic;
using System.Linq;
using Sendezentrale.Settings;
using Sendezentrale.YouTube;
namespace Sendezentrale.Overlay;
public sealed record Sozialplattform(string Kennung, string Anzeige, string Farbe, string Zeichen);
public static class Sozialplattformen
{
    public const string Web = "web";

    public static IReadOnlyList<Sozialplattform> Alle { get; } =
    [
        new Sozialplattform("youtube", "YouTube", "#FF3B30", "M3 5h18a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2zM10 8.2v7.6L16.4 12z"),
        new Sozialplattform("twitch", "Twitch", "#A970FF", "M4 2h16v11l-4 4h-3l-3 3H8v-3H4zM11 6h2v5h-2zM16 6h2v5h-2z"),
        new Sozialplattform("discord", "Discord", "#7289DA", "M20 5.5A16 16 0 0 0 15.6 4l-.6 1.1a13 13 0 0 0-6 0L8.4 4A16 16 0 0 0 4 5.5C1.6 9.4 1 13.4 1.3 17.4A17 17 0 0 0 6.5 20l1-1.7a11 11 0 0 1-1.8-.9l.5-.3a12 12 0 0 0 9.6 0l.5.3a11 11 0 0 1-1.8.9l1 1.7a17 17 0 0 0 5.2-2.6c.4-4.6-.6-8.6-2.7-12.1zM8.6 15a1.8 2 0 1 1 0-4 1.8 2 0 0 1 0 4zm6.8 0a1.8 2 0 1 1 0-4 1.8 2 0 0 1 0 4z"),
        new Sozialplattform("instagram", "Instagram", "#F06292", "M7 2h10a5 5 0 0 1 5 5v10a5 5 0 0 1-5 5H7a5 5 0 0 1-5-5V7a5 5 0 0 1 5-5zm0 2a3 3 0 0 0-3 3v10a3 3 0 0 0 3 3h10a3 3 0 0 0 3-3V7a3 3 0 0 0-3-3zm5 3a5 5 0 1 1 0 10 5 5 0 0 1 0-10zm0 2a3 3 0 1 0 0 6 3 3 0 0 0 0-6zm5.4-2.8a1.3 1.3 0 1 1 0 2.6 1.3 1.3 0 0 1 0-2.6z"),
        new Sozialplattform("tiktok", "TikTok", "#25F4EE", "M16.2 2H13v13.6a2.4 2.4 0 1 1-2.4-2.4c.2 0 .4 0 .6.1V10a5.6 5.6 0 1 0 5 5.5V8.7A7 7 0 0 0 20 10V6.9a3.9 3.9 0 0 1-3.8-4.9z"),
        new Sozialplattform("x", "X (Twitter)", "#E6EDF3", "M2 2h5.2l5.1 6.8L18.4 2H22l-7.5 8.6L22.6 22h-5.2l-5.4-7.2L5.2 22H1.6l8-9.2z"),
        new Sozialplattform("facebook", "Facebook", "#4C8BF5", "M13.4 22v-8.1h2.7l.4-3.1h-3.1V8.7c0-.9.25-1.5 1.55-1.5h1.65V4.4a22 22 0 0 0-2.4-.15c-2.4 0-4.05 1.5-4.05 4.15v2.4H7.5v3.1h2.65V22z"),
        new Sozialplattform("steam", "Steam", "#66C0F4", "M12 2a10 10 0 0 0-10 9.5l5.3 2.2a2.9 2.9 0 0 1 1.5-.5l2.5-3.6a3.8 3.8 0 1 1 3.8 3.8h-.1l-3.5 2.5a2.9 2.9 0 0 1-5.7.6L2.2 14.8A10 10 0 1 0 12 2zM7.6 15.2l1.3.5a2.1 2.1 0 1 0 1.2-2.8l1.3.6a1.6 1.6 0 1 1-1.2 2.9zm7.8-4.2a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z"),
        new Sozialplattform("reddit", "Reddit", "#FF6B35", "M12 2.5a9.5 9.5 0 1 0 0 19 9.5 9.5 0 0 0 0-19zM8.6 11.2a1.7 1.7 0 1 1 0 3.4 1.7 1.7 0 0 1 0-3.4zm6.8 0a1.7 1.7 0 1 1 0 3.4 1.7 1.7 0 0 1 0-3.4zM8.1 16.9a5.6 5.6 0 0 0 7.8 0l1.1 1.2a7.2 7.2 0 0 1-10 0z"),
        new Sozialplattform("whatsapp", "WhatsApp", "#25D366", "M12 2a10 10 0 0 0-8.6 15.1L2 22.4l5.4-1.4A10 10 0 1 0 12 2zm5.3 13.7c-.25.7-1.4 1.3-2 1.4-.5.05-1.15.1-3.4-.8-2.85-1.15-4.650-4.1-4.8-4.3-.15-.2-1.15-1.5-1.15-2.9s.75-2.05 1-2.35c.25-.3.55-.35.75-.35h.5c.15 0 .4-.05.6.5.2.55.75 1.9.8 2.05.05.15.1.3 0 .5-.1.2-.15.3-.3.5l-.45.5c-.15.15-.3.3-.15.6.15.3.7 1.2 1.5 1.9 1.05.95 1.9 1.2 2.2 1.35.3.15.45.1.6-.05.15-.2.7-.85.9-1.15.2-.3.4-.25.65-.15.25.1 1.6.75 1.85.9.3.15.5.2.55.3.05.15.05.7-.2 1.4z"),
        new Sozialplattform("web", "Webseite", "#8B7CF6", "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 2.1c1.2 0 2.6 2 3.2 4.9H8.8C9.4 6.1 10.8 4.1 12 4.1zM4.3 10h3.3a24 24 0 0 0 0 4H4.3a8 8 0 0 1 0-4zm5.3 0h4.8a21 21 0 0 1 0 4H9.6a21 21 0 0 1 0-4zm6.8 0h3.3a8 8 0 0 1 0 4h-3.3a24 24 0 0 0 0-4zM8.8 16h6.4c-.6 2.9-2 4.9-3.2 4.9S9.4 18.9 8.8 16z")
    ];

    /// <summary>
    /// Unknown, empty or null ids fall back to the web entry, so callers always get a platform.
    /// </summary>
    public static Sozialplattform Finden(string kennung) =>
        Alle.FirstOrDefault(p => string.Equals(p.Kennung, (kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        ?? Alle.First(p => p.Kennung == Web);
}
public sealed record Sozialgruppe(IReadOnlyList<Sozialplattform> Plattformen, string Name);
public static class Sozialzeile
{
    public static IReadOnlyList<Sozialgruppe> Gruppieren(IEnumerable<Sozialeintrag> eintraege)
    {
        var gruppen = new List<(string Schluessel, string Name, List<Sozialplattform> Plattformen)>();
        foreach (var eintrag in eintraege ?? System.Array.Empty<Sozialeintrag>())
        {
            var name = (eintrag.Name ?? string.Empty).Trim();
            if (name.Length == 0) continue;
            var plattform = Sozialplattformen.Finden(eintrag.Plattform);
            // Names are grouped case-insensitively, but the group keeps the spelling of its first
            // entry.
            var schluessel = name.ToLowerInvariant();
            // The default tuple has a null list, which marks a name not yet grouped.
            var vorhanden = gruppen.FirstOrDefault(g => g.Schluessel == schluessel).Plattformen;
            if (vorhanden is not null)
            {
                if (!vorhanden.Any(p => p.Kennung == plattform.Kennung)) vorhanden.Add(plattform);
            }
            else gruppen.Add((schluessel, name, new List<Sozialplattform> { plattform }));
        }
        return gruppen.Select(g => new Sozialgruppe(g.Plattformen, g.Name)).ToList();
    }
    /// <summary>
    /// Example: youtube and twitch entries for "Anna" print as "YouTube · Twitch: Anna".
    /// </summary>
    public static string AlsText(IEnumerable<Sozialeintrag> eintraege) =>
        string.Join("   ·   ", Gruppieren(eintraege).Select(g => string.Join(" · ", g.Plattformen.Select(p => p.Anzeige)) + ": " + g.Name));
    public static List<Sozialeintrag> AusText(string text)
    {
        var liste = new List<Sozialeintrag>();
        // Splits on the same separators AlsText writes. "Twitch: Anna" gives Anna on Twitch, and
        // bare platform names before it, as in "YouTube · Twitch: Anna", take the same name.
        var offen = new List<string>();
        foreach (var stueck in (text ?? string.Empty).Split(new[] { ',', ';', '·', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = stueck.Trim();
            if (name.Length == 0) continue;
            var trenner = name.IndexOf(": ", StringComparison.Ordinal);
            var plattform = Sozialplattformen.Alle.FirstOrDefault(p => string.Equals(p.Anzeige, (trenner < 0 ? name : name[..trenner]).Trim(), StringComparison.OrdinalIgnoreCase));
            if (plattform is not null && trenner < 0) { offen.Add(name); continue; }
            if (plattform is not null && name[(trenner + 2)..].Trim() is { Length: > 0 } rest)
            {
                foreach (var o in offen) liste.Add(new Sozialeintrag { Plattform = Erraten(o), Name = rest });
                liste.Add(new Sozialeintrag { Plattform = plattform.Kennung, Name = rest });
            }
            else
            {
                foreach (var o in offen) liste.Add(new Sozialeintrag { Plattform = Erraten(o), Name = o });
                liste.Add(new Sozialeintrag { Plattform = Erraten(name), Name = name });
            }
            offen.Clear();
        }
        foreach (var o in offen) liste.Add(new Sozialeintrag { Plattform = Erraten(o), Name = o });
        return liste;
    }
    private static string Erraten(string wert)
    {
        var kl = wert.ToLowerInvariant();
        // X is checked first because its id "x" is a single letter that would match almost any
        // text in the loop below.
        if (kl.Contains("x.com") || kl.Contains("twitter")) return "x";
        foreach (var p in Sozialplattformen.Alle)
            if (p.Kennung != Sozialplattformen.Web && p.Kennung != "x" && kl.Contains(p.Kennung)) return p.Kennung;
        return Sozialplattformen.Web;
    }
}
public static class Sozialkanaele
{
    public const string Dauernd = "dauernd";
    public const string Laufband = "laufband";
    public const string Nacheinander = "nacheinander";
    public const string Takt = "takt";
    /// <summary>
    /// Comparisons elsewhere run this key with OrdinalIgnoreCase, except the change check in
    /// Nachziehen, which is ordinal, so a change in name case alone still counts as a change.
    /// </summary>
    public static string Schluessel(Sozialeintrag e) => e.Plattform.Trim().ToLowerInvariant() + ":" + e.Name.Trim();
    /// <summary>Gehört der Kanal zur vollen Reihe? Nur ein Kanal mit Namen wird angeboten und gezeigt.</summary>
    public static bool Pflicht(Sozialeintrag e) => e.Name.Trim().Length > 0;
    public static List<Sozialeintrag> Vorschlaege(Einstellungen e)
    {
        var liste = new List<Sozialeintrag>();
        void Dazu(string plattform, string name)
        {
            name = name.Trim();
            if (name.Length == 0) return;
            var neu = new Sozialeintrag { Plattform = plattform, Name = name };
            // Skips entries already in the settings or already suggested in this call, compared
            // case-insensitively.
            if (e.Sozialkanaele.Concat(liste).Any(x => Schluessel(x).Equals(Schluessel(neu), StringComparison.OrdinalIgnoreCase))) return;
            liste.Add(neu);
        }
        Dazu("twitch", e.TwitchBenutzer);
        // Handles without a leading @ get one and lose their spaces, e.g. "My Channel" becomes
        // "@MyChannel"; empty names pass through and are then dropped by Dazu.
        foreach (var y in e.YouTubeKonten) Dazu("youtube", y.Kanal.StartsWith('@') || y.Kanal.Length == 0 ? y.Kanal : "@" + y.Kanal.Replace(" ", string.Empty));
        Dazu("web", Webname(e.WebAdresse));
        return liste;
    }
    public static string Webname(string adresse)
    {
        var wert = (adresse ?? string.Empty).Trim();
        if (wert.Length == 0) return string.Empty;
        if (Uri.TryCreate(wert.Contains("://", StringComparison.Ordinal) ? wert : "https://" + wert, UriKind.Absolute, out var uri))
            wert = uri.Host + (uri.AbsolutePath.Length > 1 ? uri.AbsolutePath.TrimEnd('/') : string.Empty);
        return wert.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? wert[4..] : wert;
    }
    public static bool Umziehen(Einstellungen e, IEnumerable<Overlaydesign> designs)
    {
        // Runs once per settings object; after the flag is set, later calls change nothing and
        // return false.
        if (e.SozialkanaeleUmgezogen) return false;
        foreach (var d in designs)
            foreach (var s in d.Sozial.Where(s => s.Name.Trim().Length > 0))
                if (!e.Sozialkanaele.Any(x => Schluessel(x).Equals(Schluessel(s), StringComparison.OrdinalIgnoreCase))) e.Sozialkanaele.Add(s.Kopie());
        // Suggestions are added after the design channels, and Vorschlaege skips anything already
        // present, so no duplicate keys arise.
        e.Sozialkanaele.AddRange(Vorschlaege(e));
        e.SozialkanaeleUmgezogen = true;
        return true;
    }
    /// <summary>
    /// Fills only elements whose selection is still null, so an existing selection, even an empty
    /// one, is never overwritten.
    /// </summary>
    public static bool AuswahlAusDesign(Overlaydesign d)
    {
        var geaendert = false;
        foreach (var element in d.Elemente.Where(x => x.Typ == "sozial" && x.Sozialauswahl is null))
        {
            element.Sozialauswahl = d.Sozial.Where(s => s.Name.Trim().Length > 0).Select(Schluessel).ToList();
            geaendert = true;
        }
        return geaendert;
    }
    public static bool Nachziehen(Overlaydesign d, Einstellungen e)
    {
        // Only the first "sozial" element's selection is used, even if the design has several.
        var element = d.Elemente.FirstOrDefault(x => x.Typ == "sozial");
        var auswahl = element?.Sozialauswahl;
        // A null selection means the element has never been set up, so every named channel is
        // taken; an empty selection takes none. Copies keep the design from sharing entries with
        // the settings.
        var kanaele = e.Sozialkanaele.Where(s => s.Name.Trim().Length > 0 && (auswahl is null || auswahl.Contains(Schluessel(s), StringComparer.OrdinalIgnoreCase))).Select(s => s.Kopie()).ToList();
        // Returns false when the filtered list already matches the design's list in order and
        // exact key text, so callers can skip saving; any reordering counts as a change.
        if (kanaele.Select(Schluessel).SequenceEqual(d.Sozial.Select(Schluessel), StringComparer.Ordinal)) return false;
        d.Sozial = kanaele;
        return true;
    }
    public static readonly (string Kennung, string Anzeige)[] Anzeigen = new[]
    {
        (Dauernd, "Alle dauernd"), (Laufband, "Laufband"), (Nacheinander, "Nacheinander"), (Takt, "Im Takt")
    };
}
