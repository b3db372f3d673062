using System.Globalization;
using System.Text;
using System.Text.Json;
using static Sendezentrale.Highlights.Filmabtastung;

namespace Sendezentrale.Erkennung;

/// <summary>Ein Fund der Anfrage: Sekunde, Ereignis, Bereich, Text und Sicherheit.</summary>
public sealed record Kifund(double Sekunde, string Ereignis, Feedzone Bereich, string Text, int Sicherheit);

/// <summary>
/// Bildauftrag und Fundliste: die Anweisung an die KI und das Lesen ihrer Antwort.
/// </summary>
public static class Kiauftrag
{
    /// <summary>
    /// Findings below 60 on the 0–100 scale are dropped in Funde.
    /// </summary>
    public const int Mindestsicherheit = 60;

    /// <summary>
    /// Der Fragetext. Die Antwort ist als JSON vorgegeben, kein Freitext.
    /// </summary>
    public static string Anweisung(string spiel, IReadOnlyList<Ereignisstand> offen, string spielername, Kiweg weg, int bilder)
    {
        var e = new StringBuilder();
        e.Append(weg == Kiweg.Gefuehrt
            ? $"Die {bilder} Bilder sind Ausschnitte aus einer Gameplay-Aufnahme"
            : "Das Bild stammt aus einer Gameplay-Aufnahme");
        if (spiel.Trim().Length > 0) e.Append(" des Spiels «").Append(spiel.Trim()).Append('»');
        // In guided mode, images are one second apart and numbered from 1. Funde maps "bild" n to
        // sekunden[n-1], so this numbering must match.
        e.Append(weg == Kiweg.Gefuehrt ? ", eine Sekunde auseinander, nummeriert ab 1.\n\n" : ".\n\n");

        // Die offenen Ereignisse reisen mit, samt den Woertern, an denen sie zu erkennen sind.
        e.Append("Suche NUR diese Ereignisse:\n");
        foreach (var frage in offen)
        {
            var ereignis = frage.Ereignis;
            e.Append("- \"").Append(ereignis.Kennung).Append("\": ").Append(Beschreibung(ereignis));
            var woerter = frage.AlleWoerter;
            // At most six recognition words per event are sent, to keep the prompt short.
            if (woerter.Count > 0) e.Append(" Erkennbar etwa an: ").Append(string.Join(", ", woerter.Take(6))).Append('.');
            e.Append('\n');
        }
        // The player name is only sent when at least one open event is a feed or name event,
        // because only those depend on who is involved.
        if (spielername.Trim().Length > 0 && offen.Any(s => s.Ereignis.Feed || s.Ereignis.MitNamen))
            e.Append("\nDer aufnehmende Spieler heisst im Spiel «").Append(spielername.Trim()).Append("». Zähle nur, was IHN betrifft.\n");
        e.Append("\nAntworte NUR mit JSON, ohne Text davor oder danach: {\"funde\":[{");
        // "bild" is only requested in guided mode. Without it, Funde assumes image 1.
        if (weg == Kiweg.Gefuehrt) e.Append("\"bild\":1,");
        e.Append("\"ereignis\":\"kennung\",\"bereich\":[x,y,breite,hoehe],\"text\":\"was dort steht\",\"sicherheit\":80}]}\n");
        e.Append("\"bereich\" umschliesst die Einblendung, an der das Ereignis zu erkennen ist, in Anteilen des Bildes von 0 bis 1 (x, y = links oben). ");
        e.Append("\"text\" ist der Text darin, genau wie er dasteht. \"sicherheit\" ist 0 bis 100. ");
        e.Append("Nimm nur auf, was du wirklich siehst; ist nichts davon zu sehen, antworte {\"funde\":[]}.");
        return e.ToString();
    }

    /// <summary>Beschreibung eines Ereignisses fuer die Frage: Rolle und Seite in Worten.</summary>
    private static string Beschreibung(Erkennungsereignis e) => e.Rolle switch
    {
        Ereignisrolle.Rundengrenze => e.Name + " — der Bildschirm, der eine Runde " + (e.Seite == Rundenseite.Beginn ? "beginnen" : "enden") + " lässt.",
        Ereignisrolle.Rundenausgang => e.Name + " — der Bildschirm am Ende einer Runde, der sie als «" + e.Name + "» ausweist.",
        _ => e.Namensseite switch
        {
            Namensseite.Links => e.Name + " — der aufnehmende Spieler hat jemanden erledigt (Kill-Feed-Zeile mit seinem Namen links, Eliminierungsmeldung).",
            Namensseite.Rechts => e.Name + " — der aufnehmende Spieler hat es erwischt (Kill-Feed-Zeile mit seinem Namen rechts, Todesbildschirm).",
            _ => e.Name + " — eine Meldung oder Einblendung dieses Ereignisses.",
        },
    };

    /// <summary>
    /// Die Fundliste aus der Antwort: nur erlaubte Kennungen, nur hinreichend sichere Funde.
    /// Kaputtes JSON gibt keine Funde. Ist ein Ausschnitt gesetzt, wird der Bereich aus ihm
    /// ins Gesamtbild umgerechnet; ohne brauchbaren Bereich gilt der Ausschnitt selbst.
    /// </summary>
    public static IReadOnlyList<Kifund> Funde(string text, IReadOnlyList<double> sekunden, Feedzone? ausschnitt, IReadOnlyCollection<string> erlaubt)
    {
        var funde = new List<Kifund>();
        var auszug = text.Trim();
        // The reply is cut from the first brace or bracket to the last one, so any text around the
        // JSON is ignored.
        var anf = auszug.IndexOfAny(['{', '[']);
        var ende = Math.Max(auszug.LastIndexOf('}'), auszug.LastIndexOf(']'));
        if (anf < 0 || ende <= anf) return funde;

        try
        {
            using var antwort = JsonDocument.Parse(auszug[anf..(ende + 1)]);
            var liste = antwort.RootElement.ValueKind == JsonValueKind.Array
                ? antwort.RootElement
                : antwort.RootElement.TryGetProperty("funde", out var nach) ? nach : default;
            if (liste.ValueKind != JsonValueKind.Array) return funde;

            foreach (var zeile in liste.EnumerateArray())
            {
                if (zeile.ValueKind != JsonValueKind.Object) continue;
                // "event" is accepted as a fallback key. Identifiers are compared trimmed and
                // lowercase, so erlaubt must hold lowercase entries.
                var kennung = (Wort(zeile, "ereignis") is { Length: > 0 } e ? e : Wort(zeile, "event")).Trim().ToLowerInvariant();
                if (!erlaubt.Contains(kennung)) continue;
                var bild = Zahl(zeile, "bild") is { } b ? (int)Math.Round(b) : 1;
                // Image numbers outside 1..sekunden.Count are skipped. For example, with 3
                // seconds, "bild":4 is dropped, and so is 0.
                if (bild < 1 || bild > sekunden.Count) continue;
                // Without a confidence value, a finding counts as fully certain (100).
                var sicher = Zahl(zeile, "sicherheit") ?? Zahl(zeile, "confidence") ?? 100;
                // Any value of 1 or less is scaled, so 1 becomes 100 and 0 stays 0.
                if (sicher <= 1) sicher *= 100;             // «0.8» gilt wie «80»
                if (sicher < Mindestsicherheit) continue;   // unklare Funde zaehlen nicht
                funde.Add(new Kifund(sekunden[bild - 1], kennung, Bereich(zeile, ausschnitt),
                    Wort(zeile, "text"), (int)Math.Round(Math.Clamp(sicher, 0, 100))));
            }
        }
        catch (JsonException) { /* kaputtes JSON: keine Funde */ }
        return funde;
    }

    private static Feedzone? Bereich(JsonElement zeile, Feedzone? ausschnitt)
    {
        if (!zeile.TryGetProperty("bereich", out var kasten) || kasten.ValueKind != JsonValueKind.Array
            || kasten.GetArrayLength() != 4)
            return ausschnitt;
        var zahlen = kasten.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number
            ? e.GetDouble() : double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : double.NaN).ToArray();
        if (zahlen.Any(double.IsNaN)) return ausschnitt;
        // Angaben ueber 1,5 gelten als Tausendstel und werden zu Anteilen.
        if (zahlen.Any(v => v > 1.5)) zahlen = zahlen.Select(v => v / 1000.0).ToArray();
        double x = Math.Clamp(zahlen[0], 0, 1), y = Math.Clamp(zahlen[1], 0, 1);
        // Width and height are clamped so the box cannot extend past the right or bottom edge. For
        // example, with x 0.8, a width of 0.5 becomes 0.2.
        double b = Math.Clamp(zahlen[2], 0, 1 - x), h = Math.Clamp(zahlen[3], 0, 1 - y);
        // Im Ausschnitt angegeben: zurueck ins System des ganzen Bildes.
        if (ausschnitt is { } a)
        {
            (x, y, b, h) = (a.X + x * a.Breite, a.Y + y * a.Hoehe, b * a.Breite, h * a.Hoehe);
        }
        var f = new Feedzone(Math.Round(x, 4), Math.Round(y, 4), Math.Round(b, 4), Math.Round(h, 4));
        // If the rounded box fails Gueltig, the crop is used instead.
        return f.Gueltig ? f : ausschnitt;
    }

    /// <summary>Eine Zahl aus einem JSON-Feld — als Zahl oder als Text geschrieben.</summary>
    private static double? Zahl(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var wert)) return null;
        return wert.ValueKind switch
        {
            JsonValueKind.Number => wert.GetDouble(),
            JsonValueKind.String when double.TryParse(wert.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) => z,
            _ => null,
        };
    }

    private static string Wort(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() ?? string.Empty : string.Empty;
}
