using System;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Die festen Rahmenbausteine eines Overlays.
/// </summary>
public static class Rahmenbausteine
{
    public const string Kamera = "kamera";
    public const string Paneel = "paneel";
    public const string Startkarte = "startkarte";
    public const string Logo = "logo";
    public const string Sozial = "sozial";

    /// <summary>
    /// Order of this list is the display order; each Kennung must match one of the constants above.
    /// </summary>
    public static readonly (string Kennung, string Anzeige)[] Alle =
    [
        (Kamera, "Kameraplatz"),
        (Paneel, "Seitenpaneel"),
        (Startkarte, "Startkarte"),
        (Logo, "Logo"),
        (Sozial, "Sozial-Zeile")
    ];

    /// <summary>
    /// Lookup trims and ignores case; an unknown id falls back to the id itself, so a missing entry
    /// still shows something readable instead of null.
    /// </summary>
    public static string Text(string kennung) => Alle.FirstOrDefault(b => b.Kennung.Equals((kennung ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Anzeige
                                                ?? (kennung ?? string.Empty);

    /// <summary>Grösse eines Bausteins im Entwurf (Breite, Höhe) — der Kamerarahmen ist der veränderliche Block.</summary>
    public static (double Breite, double Hoehe) Mass(string kennung, Overlaydesign d)
        => (kennung ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Kamera => d.Hintergrund.Kamerarahmen(),
            Paneel => (360, 190),
            Startkarte => (580, 212),
            Logo => (260, 142),
            Sozial => (208, 38),
            _ => (300, 200)
        };
}
