using System.Collections.Generic;
using System.Linq;

namespace Sendezentrale.Overlay;

/// <summary>
/// Fertige Aufteilungen. Eine Vorlage ist nichts weiter als ein Set aus Zonen und Elementlagen.
/// </summary>
public static class Layoutvorlagen
{
    public const string Vollbild = "vollbild";
    public const string Spalte = "spalte";
    public const string BildInBild = "bild-in-bild";
    public const string Buehne = "buehne";
    public const string BreitbildOben = "breitbild-oben";

    public sealed record Vorlage(string Kennung, string Text, string Wofuer);

    public static readonly IReadOnlyList<Vorlage> Alle =
    [
        new(Vollbild, "Vollbild", "Das Spiel füllt die Leinwand, die Bausteine liegen darüber — wie bisher."),
        new(Spalte, "Spiel + Spalte", "Das Spiel links auf drei Vierteln der Breite, rechts eine Spalte für Kamera und Paneel."),
        new(BildInBild, "Bild-in-Bild", "Das Spiel füllt die Leinwand, die Kamera gross unten rechts."),
        new(Buehne, "Bühne unten", "Das Spiel oben in der Mitte, darunter ein Band mit Kamera und Paneel — für Gespräche und Pausen."),
        new(BreitbildOben, "Breitbild oben", "Für Breitbild-Monitore: das ganze Spiel als Streifen oben über die volle Breite, darunter Kamera und Paneel. Die Höhe richtet sich nach dem Format des Spiels (32:9 → halbe Höhe).")
    ];

    /// <summary>
    /// Unknown or empty ids yield null; callers fall back to their own defaults.
    /// </summary>
    public static Vorlage? Finden(string kennung) => Alle.FirstOrDefault(v => v.Kennung.Equals((kennung ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase));

    public const string ZoneSpiel = "Spiel";
    public const string ZoneFlaeche = "Fläche";
    public const string ZoneSpalte = "Spalte";
    public const string ZoneBand = "Band";
    public const string ZoneEcke = "Ecke";
    public const string ZoneLinks = "Links";
    public const string ZoneRechts = "Rechts";
    public const string ZoneBandLinks = "Band links";
    public const string ZoneBandRechts = "Band rechts";
    public const string ZoneUntenLinks = "Unten links";
    public const string ZoneUntenRechts = "Unten rechts";

    public static Designlayout Neu(string kennung, double spielformat = 0)
    {
        kennung = (kennung ?? string.Empty).Trim().ToLowerInvariant();
        // Name comes from the template list, or "Layout" when the id is unknown; the default
        // branch below replaces it anyway.
        var lay = new Designlayout { Vorlage = kennung, Name = Finden(kennung)?.Text ?? "Layout" };
        switch (kennung)
        {
            case Spalte:
                // Game takes the left 75 % of the width and the top 75 % of that column, leaving a
                // band under it and a full-height column on the right.
                lay.Baum = Layoutknoten.Links(75, Layoutknoten.Oben(75, Layoutknoten.Blatt(ZoneSpiel), Layoutknoten.Blatt(ZoneBand)), Layoutknoten.Blatt(ZoneSpalte));
                break;
            case BildInBild:
                lay.Baum = Layoutknoten.Blatt(ZoneSpiel);
                lay.Schwebend.Add(new Schwebezone { Zone = ZoneEcke, X = 72, Y = 62, Breite = 25, Hoehe = 34 });
                break;
            case Buehne:
                // 70% Streifen oben, darunter 15/70/15: kein Baustein gedrängelt.
                lay.Baum = Layoutknoten.Oben(70, Layoutknoten.Links(15, Layoutknoten.Blatt(ZoneLinks), Layoutknoten.Links(70 / 0.85d, Layoutknoten.Blatt(ZoneSpiel), Layoutknoten.Blatt(ZoneRechts))),
                    Layoutknoten.Links(30, Layoutknoten.Blatt(ZoneBandLinks), Layoutknoten.Blatt(ZoneBandRechts)));
                break;
            case BreitbildOben:
                // höhe richtet sich nach dem Spiel: ein 32:9-Spiel liegt als Streifen oben, ein 16:9-Spiel zur Hälfte.
                lay.Baum = Layoutknoten.Oben(Breitbild.ZonenhoeheBreitbildOben(spielformat), Layoutknoten.Blatt(ZoneSpiel), Layoutknoten.Links(30, Layoutknoten.Blatt(ZoneUntenLinks), Layoutknoten.Blatt(ZoneUntenRechts)));
                break;
            default:
                // Any unknown id is normalised to full screen, so the stored template id always
                // names a real template.
                lay.Vorlage = Vollbild;
                lay.Name = "Vollbild";
                lay.Baum = Layoutknoten.Blatt(ZoneSpiel);
                break;
        }
        return lay;
    }

    /// <summary>Welche Vorlage zur Spielzone passt. Keine passt: leer.</summary>
    public static string Passend(Overlaydesign d)
    {
        var z = d.Spielzone;
        // No game zone means the game fills the canvas.
        if (z == null) return Vollbild;
        if (z.IstVollbild) return Vollbild;
        // Breitbild passt unabhängig vom Spielformat der Zone: nur die Lage von oben ist entscheidend.
        if (z.X < 0.5 && z.Y < 0.5 && z.Breite > 99.5 && z.Hoehe < 99.5) return BreitbildOben;
        // Each remaining template is applied to a throwaway design and its game zone compared, so
        // the comparison always matches what Anwenden sets.
        foreach (var v in Alle.Where(v => v.Kennung is not Vollbild and not BreitbildOben))
        {
            var temp = new Overlaydesign();
            Anwenden(temp, v.Kennung);
            var z2 = temp.Spielzone;
            if (z2 != null && System.Math.Abs(z2.X - z.X) < 0.5 && System.Math.Abs(z2.Y - z.Y) < 0.5 &&
                System.Math.Abs(z2.Breite - z.Breite) < 0.5 && System.Math.Abs(z2.Hoehe - z.Hoehe) < 0.5)
                return v.Kennung;
        }
        // Empty string, not null, signals a custom layout no template matches.
        return string.Empty;
    }

    /// <summary>Setzt Spielzone und Bausteinlagen einer Vorlage — überschreibt, was eingestellt war.</summary>
    public static void Anwenden(Overlaydesign d, string kennung, double spielformat = 0)
    {
        switch ((kennung ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Spalte:
                // Zone values must stay in step with the tree in Neu and with the comparison in
                // Passend.
                d.Spielzone = new Zone { X = 0, Y = 12.5, Breite = 75, Hoehe = 75 };
                Elementlage.Setzen(d, Rahmenbausteine.Kamera, null, new Lage { X = 76.5, Y = 6 });
                Elementlage.Setzen(d, Rahmenbausteine.Paneel, null, new Lage { X = 97, Y = 40 });
                break;
            case BildInBild:
                // Picture-in-picture leaves the game full screen, so the zone is removed rather
                // than set to 100 %.
                d.Spielzone = null;
                Elementlage.Setzen(d, Rahmenbausteine.Kamera, null, new Lage { X = 96, Y = 96 });
                Elementlage.Setzen(d, Rahmenbausteine.Paneel, null, new Lage { Anker = "oben-rechts" });
                break;
            case Buehne:
                d.Spielzone = new Zone { X = 15, Y = 0, Breite = 70, Hoehe = 70 };
                Elementlage.Setzen(d, Rahmenbausteine.Kamera, null, new Lage { X = 3, Y = 96 });
                Elementlage.Setzen(d, Rahmenbausteine.Paneel, null, new Lage { X = 97, Y = 96 });
                break;
            case BreitbildOben:
                d.Spielzone = new Zone { X = 0, Y = 0, Breite = 100, Hoehe = Breitbild.ZonenhoeheBreitbildOben(spielformat) };
                Elementlage.Setzen(d, Rahmenbausteine.Kamera, null, new Lage { X = 3, Y = 96 });
                Elementlage.Setzen(d, Rahmenbausteine.Paneel, null, new Lage { X = 97, Y = 96 });
                break;
            default:
                // Unknown ids reset to full screen but leave element positions untouched.
                d.Spielzone = null;
                break;
        }
    }
}
