using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sendezentrale.Overlay;

/// <summary>
/// Der Szenenstapel: jede Szene wird nach ihrer Rolle verwendet, nicht wegen einzelner Felder.
/// </summary>
public static class Szenenliste
{
    /// <summary>
    /// Intro gets 15 seconds and the thumbnail 5; the other scenes keep the default of 0 seconds.
    /// Every call builds new instances with fresh Kennung values.
    /// </summary>
    public static List<Designszene> Vorschlag() => new()
    {
        new Designszene { Name = "Thumbnail", Rolle = Szenenrollen.Bild, Sekunden = 5 },
        new Designszene { Name = "Stream startet bald", Rolle = Szenenrollen.Start },
        new Designszene { Name = "Intro", Rolle = Szenenrollen.Intro, Sekunden = 15 },
        new Designszene { Name = "Live Stream", Rolle = Szenenrollen.Live },
        new Designszene { Name = "Kurze Pause", Rolle = Szenenrollen.Pause },
        new Designszene { Name = "Danke", Rolle = Szenenrollen.Ende }
    };

    /// <summary>Die erste Szene einer Rolle; `null` wenn keine da ist.</summary>
    public static Designszene? Gueltige(IEnumerable<Designszene> szenen, string rolle) =>
        szenen.FirstOrDefault(s => string.Equals(s.Rolle.Trim(), (rolle ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Alle Szenen einer Rolle, in Listenreihenfolge.</summary>
    public static IReadOnlyList<Designszene> Varianten(IEnumerable<Designszene> szenen, string rolle) =>
        szenen.Where(s => string.Equals(s.Rolle.Trim(), (rolle ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Gibt es weitere Szenen derselben Rolle?</summary>
    public static bool IstVariante(IReadOnlyList<Designszene> szenen, Designszene szene) => Varianten(szenen, szene.Rolle).Count > 1;

    /// <summary>Die Szene mit dieser Kennung; `null` wenn keine da ist.</summary>
    public static Designszene? Finden(IEnumerable<Designszene> szenen, string? kennung)
    {
        // Blank or null ids find nothing rather than matching a scene whose Kennung happens to be
        // empty.
        if (kennung is not { } k || k.Trim().Length == 0) return null;
        return szenen.FirstOrDefault(s => string.Equals(s.Kennung, k.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ein freier Name: der Wunsch, oder mit Zahl hochgezaehlt („Szene 2"), wenn er schon vergeben ist.</summary>
    public static string FreierName(IEnumerable<Designszene> szenen, string wunsch)
    {
        // Existing names are compared trimmed and case-insensitively, so "szene" blocks "Szene".
        var namen = szenen.Select(s => s.Name.Trim()).ToList();
        var kern = wunsch.Trim().Length > 0 ? wunsch.Trim() : "Szene";
        if (!namen.Any(n => string.Equals(n, kern, StringComparison.OrdinalIgnoreCase))) return kern;
        // Tries "Name 2" up to "Name 99"; after that a random four-hex-digit suffix is used, which
        // is not checked against existing names.
        for (var i = 2; i < 100; i++)
        {
            var versuch = $"{kern} {i}";
            if (!namen.Any(n => string.Equals(n, versuch, StringComparison.OrdinalIgnoreCase))) return versuch;
        }
        return kern + " " + Guid.NewGuid().ToString("N")[..4];
    }

    /// <summary>Welche Rollen im Stapel noch fehlen — ohne `frei` und `intro`.</summary>
    public static IReadOnlyList<string> FehlendeRollen(IEnumerable<Designszene> szenen)
    {
        // Materialised once because Gueltige is called for every role and the input may be a
        // single-pass sequence.
        var liste = szenen.ToList();
        return Szenenrollen.Alle
            .Where(r => r.Rolle is not (Szenenrollen.Frei or Szenenrollen.Intro))
            .Where(r => Szenenliste.Gueltige(liste, r.Rolle) is null)
            .Select(r => r.Rolle)
            .ToList();
    }
}
