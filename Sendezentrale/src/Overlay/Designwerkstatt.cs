using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Overlay;

/// Die Designwerkstatt lässt eine KI ein zusammenhängendes Overlay-Design entwerfen und Rahmenbilds malen.
///
/// Sie spricht Gemini über ein schlichtes HTTP-POST an, ohne Wiederholung.
public static class Designwerkstatt
{
    /// Das Modell, das ein Design entwirft, wenn keines gewählt ist.
    public const string Standardmodell = "gemini-2.5-flash";

    /// Das Modell, das ein Rahmenbild malt, wenn keines gewählt ist. Ein reines Bildmodell.
    public const string Standardbildmodell = "gemini-2.5-flash-image";

    /// Grösste zulässige Vorlage für ein Rahmenbild (15 MB).
    public const long VorlagebildHoechstens = 15728640L;

    private const string Grundadresse = "https://generativelanguage.googleapis.com/v1beta";

    /// Was die KI bekommt.
    ///
    /// Die Anmutungen stehen hier mit ihrer Bedeutung und nicht nur als Kennungen. Die Farben werden
    /// ausdrücklich als #RRGGBB verlangt; ein ungültiger Wert fällt beim Lesen auf die Vorgabe zurück.
    public static string Prompt(string spiel, bool mitBild)
    {
        // Each style is listed as its identifier with its meaning in brackets. AusListe later
        // accepts only the identifiers.
        var anmutungen = string.Join(", ", Anmutungen.Alle.Select(a => $"\"{a.Item1}\" ({a.Item2})"));
        var sb = new StringBuilder();
        sb.AppendLine("Du entwirfst ein Stream-Overlay für einen deutschsprachigen Gaming-Kanal.");
        sb.AppendLine();
        // A blank game name still yields a complete prompt that asks for a generic design.
        sb.Append("Spiel: ").AppendLine(spiel.Trim().Length > 0 ? spiel.Trim() : "(nicht genannt — entwirf etwas Allgemeines)");
        if (mitBild) sb.AppendLine("Im Bild siehst du eine Aufnahme aus dem Spiel. Nimm ihre Farbwelt als Grundlage.");
        sb.AppendLine();
        sb.AppendLine("Liefere die Gestaltung als JSON mit genau diesen Feldern:");
        sb.AppendLine("  akzent      — Signalfarbe als #RRGGBB, kräftig, passend zur Bildsprache des Spiels");
        sb.AppendLine("  grundfarbe  — Grund für Leisten und Karten als #RRGGBB, DUNKEL (das Overlay liegt über dem Spiel)");
        sb.AppendLine("  schrift     — Schriftfarbe als #RRGGBB, meist sehr hell");
        sb.Append("  anmutung    — genau eine von: ").AppendLine(anmutungen);
        sb.AppendLine("  begruendung — EIN kurzer deutscher Satz, warum das zum Spiel passt");
        sb.AppendLine();
        sb.AppendLine("Regeln:");
        sb.AppendLine("- Der Akzent muss sich auf der Grundfarbe deutlich abheben, die Schrift ebenso.");
        sb.AppendLine("- Die Grundfarbe ist nie heller als die Schriftfarbe.");
        sb.AppendLine("- Für Rennsimulationen passt meist \"instrument\";");
        sb.AppendLine("  für düstere Welten \"grunge\", für bunte \"comic\", für Retro \"neon\".");
        sb.AppendLine("- Antworte NUR mit dem JSON, ohne Text davor oder danach.");
        return sb.ToString();
    }

    /// Liest die Antwort. Ist kein lesbares JSON darin, kommt null zurück.
    ///
    /// Was fehlt oder unlesbar ist, fällt Feld für Feld auf den Vorgabewert zurück.
    public static Designvorschlag? Lesen(string json, Overlaydesign vorgabe)
    {
        var ausschnitt = Ausschneiden(json);
        if (ausschnitt is null) return null;

        try
        {
            // Parse errors are caught below and turned into null, so callers only ever see null
            // for unusable text.
            using var doc = JsonDocument.Parse(ausschnitt);
            var wurzel = doc.RootElement;

            // A missing field or one that is not a string gives an empty string. Farbe and
            // AusListe then fall back to the default.
            string Text(string name)
                => wurzel.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.String
                    ? (f.GetString() ?? string.Empty).Trim()
                    : string.Empty;

            return new Designvorschlag(
                Farbe(Text("akzent"), vorgabe.Akzent),
                Farbe(Text("grundfarbe"), vorgabe.Grundfarbe),
                Farbe(Text("schrift"), vorgabe.Schrift),
                AusListe(Text("anmutung"), Anmutungen.Alle.Select(a => a.Item1), vorgabe.Anmutung),
                Text("begruendung"));
        }
        catch (JsonException) { return null; }
    }

    /// Holt das JSON aus der Antwort.
    ///
    /// Die Aufforderung, *nur* JSON zu liefern, hält Gemini nicht sicher ein. Ausgeschnitten wird vom
    /// ersten «{» bis zum letzten «}».
    internal static string? Ausschneiden(string? antwort)
    {
        if (antwort is null) return null;
        var von = antwort.IndexOf('{');
        var bis = antwort.LastIndexOf('}');
        // The slice runs from the first «{» to the last «}», so text before and after the JSON is
        // dropped. For example, "Hier: {"a":1} fertig" gives {"a":1}. There is no result if either
        // brace is missing or the last «}» comes before the first «{».
        return von < 0 || bis <= von ? null : antwort[von..(bis + 1)];
    }

    /// Nimmt den Farbwert nur an, wenn er genau das Format "#RRGGBB" hat; sonst den Wert der Vorgabe.
    internal static string Farbe(string? wert, string vorgabe)
    {
        var w = (wert ?? string.Empty).Trim();
        // A value is accepted only as exactly seven characters: «#» and six hex digits. It is
        // returned in upper case, so "#1a2b3c" becomes "#1A2B3C". A short form such as "#abc"
        // falls back to the default.
        if (w.Length == 7 && w[0] == '#' && w.Skip(1).All(Uri.IsHexDigit))
            return w.ToUpperInvariant();
        // ohne das #, was einige Modelle trotz der Aufforderung weglassen
        if (w.Length == 6 && w.All(Uri.IsHexDigit))
            return "#" + w.ToUpperInvariant();
        return vorgabe;
    }

    /// Nimmt den genannten Eintrag der Liste, sonst den der Vorgabe.
    internal static string AusListe(string? wert, IEnumerable<string> erlaubt, string vorgabe)
    {
        var w = (wert ?? string.Empty).Trim();
        // The comparison ignores case, but the list's own spelling is returned, so "NEON" becomes
        // "neon".
        return erlaubt.FirstOrDefault(e => string.Equals(e, w, StringComparison.OrdinalIgnoreCase))
               ?? vorgabe;
    }

    /// Aus einem Spiel allein — ohne Vorlagebild.
    public static Task<Designvorschlag> AusSpielAsync(
        string schluessel, string modell, string spiel, Overlaydesign vorgabe,
        CancellationToken abbruch = default)
        => VorschlagenAsync(schluessel, modell, spiel, vorgabe, null, abbruch);

    /// Aus einem Spiel und einem Vorlagebild, dessen Farbwelt die Grundlage des Designs ist.
    public static Task<Designvorschlag> AusBildAsync(
        string schluessel, string modell, string spiel, string bildpfad, Overlaydesign vorgabe,
        CancellationToken abbruch = default)
    {
        // The file is checked here, because Koerper would otherwise leave the picture out and the
        // prompt would still mention it.
        if (!File.Exists(bildpfad))
            throw new FileNotFoundException(Sprache.T("Das Bild gibt es nicht: {0}", bildpfad), bildpfad);
        return VorschlagenAsync(schluessel, modell, spiel, vorgabe, bildpfad, abbruch);
    }

    /// Der gemeinsame Teil: bauen, befragen, lesen.
    private static async Task<Designvorschlag> VorschlagenAsync(
        string schluessel, string modell, string spiel, Overlaydesign vorgabe, string? bild,
        CancellationToken abbruch)
    {
        // An empty or blank model name falls back to the standard model.
        var roh = await FragenAsync(schluessel, (modell ?? string.Empty).Trim().Length > 0 ? modell!.Trim() : Standardmodell,
            Koerper(Prompt(spiel, bild is not null), bild), abbruch);
        // If the envelope holds no text part, the whole raw body is searched for JSON instead.
        return Lesen(TextAusAntwort(roh) ?? roh, vorgabe)
               ?? throw new InvalidOperationException(Sprache.T("Die KI hat kein brauchbares Design geliefert. Noch einmal versuchen oder ein anderes Modell wählen."));
    }

    /// Über eine beliebige KI-Anbindung, mit oder ohne Vorlagebild.
    public static async Task<Designvorschlag> VorschlagenAsync(
        Sendezentrale.Erkennung.IKianfrage ki, string? modell, string spiel, Overlaydesign vorgabe,
        string? bildpfad, CancellationToken abbruch = default)
    {
        // An empty list means the prompt says nothing about a picture.
        IReadOnlyList<byte[]> bilder = Array.Empty<byte[]>();
        if (!string.IsNullOrEmpty(bildpfad))
        {
            if (!File.Exists(bildpfad))
                throw new FileNotFoundException(Sprache.T("Das Bild gibt es nicht: {0}", bildpfad), bildpfad);
            bilder = new[] { await File.ReadAllBytesAsync(bildpfad, abbruch) };
        }

        var antwort = await ki.FragenAsync(
            modell,
            Prompt(spiel, bilder.Count > 0),
            bilder, abbruch);
        // The connection's own error message is passed on unchanged.
        if (!antwort.Gut) throw new InvalidOperationException(antwort.Fehler);

        return Lesen(antwort.Text, vorgabe)
               ?? throw new InvalidOperationException(Sprache.T("Die KI hat kein brauchbares Design geliefert. Noch einmal versuchen oder ein anderes Modell wählen."));
    }

    /// Der Anfragekörper für ein Design — mit Bild, wenn eines mitgegeben ist und existiert.
    internal static string Koerper(string prompt, string? bild)
    {
        var teile = new List<object> { new { text = prompt } };
        // A missing file is left out here without an error. The public entry points check for the
        // file beforehand.
        if (!string.IsNullOrEmpty(bild) && File.Exists(bild))
            teile.Add(new
            {
                inline_data = new
                {
                    mime_type = Sendezentrale.Regie.Startbild.Bildtyp(bild),
                    data = Convert.ToBase64String(File.ReadAllBytes(bild)),
                },
            });
        // responseMimeType asks Gemini to answer in JSON. Ausschneiden still guards against stray
        // text around it.
        return JsonSerializer.Serialize(new
        {
            contents = new[] { new { parts = teile } },
            generationConfig = new { responseMimeType = "application/json" },
        });
    }

    // ---------------------------------------------------- Rahmenbild
    //
    // Gestaltet wird nur der Rand; die Mitte bleibt leer.

    /// Das nächstliegende von Gemini angenommene Seitenverhältnis zu einer Grösse.
    public static string Seitenverhaeltnis(double breite, double hoehe)
    {
        if (breite <= 0 || hoehe <= 0) return "16:9";
        var wert = breite / hoehe;
        // The distance is measured on the logarithm of the ratio, so wide and tall deviations
        // weigh the same: 2:1 and 1:2 are equally far from 1:1. For example, 1920×1080 gives 1.78,
        // which is "16:9", and 2560×1080 gives 2.37, which is nearest "21:9" (2.33). A zero or
        // negative size gives "16:9".
        return Seitenverhaeltnisse.MinBy(s => Math.Abs(Math.Log(s.Wert) - Math.Log(wert))).Kennung;
    }

    /// <summary>
    /// These are the aspect ratios that the image configuration accepts. Seitenverhaeltnis only
    /// ever returns one of these identifiers.
    /// </summary>
    private static readonly (string Kennung, double Wert)[] Seitenverhaeltnisse =
    {
        ("1:1", 1), ("2:3", 2.0 / 3), ("3:2", 3.0 / 2), ("3:4", 3.0 / 4), ("4:3", 4.0 / 3),
        ("4:5", 4.0 / 5), ("5:4", 5.0 / 4), ("9:16", 9.0 / 16), ("16:9", 16.0 / 9), ("21:9", 21.0 / 9),
    };

    /// Was der KI gesagt wird: Format, Rand, leere Mitte.
    public static string RahmenPrompt(string spiel, string anmutung, string akzent,
        string modus, string? wunsch = null, string? baustein = null)
    {
        var sb = new StringBuilder();
        RahmenAuftrag(sb, spiel, modus, baustein);
        sb.Append("Formsprache: ").Append(Anmutungen.Text(anmutung)).Append(". Leitfarbe: ").Append(akzent).Append(". ");
        sb.Append("Kein Text, keine Schrift, keine Logos, keine Figuren in der Mitte.");
        WunschAnhaengen(sb, wunsch);
        return sb.ToString();
    }

    /// Auftragszeile: welches Motiv das Bild trägt.
    private static void RahmenAuftrag(StringBuilder sb, string spiel, string modus, string? baustein)
    {
        // A blank game name falls back to a generic channel motif.
        var thema = (spiel ?? string.Empty).Trim().Length > 0
            ? "zum Spiel «" + spiel!.Trim() + "»"
            : "für einen Gaming-Kanal";

        // The mode is normalised first, so an unknown mode draws the full border.
        switch (Rahmenmodi.Sicher(modus))
        {
            case Rahmenmodi.Ecken:
                sb.Append("Zeichne EIN EINZIGES Eck-Ornament für ein Stream-Overlay ").Append(thema).Append(". ");
                sb.Append("Das Ornament sitzt in der LINKEN OBEREN Ecke des Bildes und läuft nach rechts und nach unten weich aus. ");
                sb.Append("Der ganze übrige Bildbereich bleibt vollständig LEER und einfarbig HELL, ohne Motiv, ohne Muster, ohne Schatten. ");
                break;
            case Rahmenmodi.Kanten:
                sb.Append("Zeichne ein Zierband für ein Stream-Overlay ").Append(thema).Append(". ");
                sb.Append("Das Band liegt am OBEREN und am UNTEREN Bildrand, je höchstens ein Achtel der Bildhöhe, und läuft zur Mitte hin weich aus. ");
                sb.Append("Die linke und rechte Seite und die ganze Mitte bleiben vollständig LEER und einfarbig HELL. ");
                break;
            case Rahmenmodi.Baustein:
                sb.Append("Zeichne einen Zierrahmen um ein Fenster für ein Stream-Overlay ").Append(thema).Append(" — der Rahmen um ")
                    .Append(string.IsNullOrWhiteSpace(baustein) ? "ein Bedienfeld" : baustein!.Trim()).Append(". ");
                sb.Append("Der Rahmen liegt an den Aussenkanten des Bildes, höchstens ein Sechstel der Bildbreite breit, und läuft nach innen weich aus. ");
                sb.Append("Die Mitte bleibt vollständig LEER und einfarbig HELL — dort erscheint später das Fenster. ");
                break;
            default:
                sb.Append("Zeichne eine Bildschirm-Umrandung für ein Stream-Overlay ").Append(thema).Append(". ");
                sb.Append("Nur der Rand wird gestaltet — ein Zierrahmen ringsherum, höchstens ein Zehntel der Bildbreite, an den Aussenkanten anliegend, nach innen weich auslaufend. ");
                sb.Append("Die Mitte bleibt vollständig LEER und einfarbig HELL, dort läuft später das Spiel. ");
                break;
        }
    }

    private static void WunschAnhaengen(StringBuilder sb, string? wunsch)
    {
        if (string.IsNullOrWhiteSpace(wunsch)) return;
        var w = wunsch.Trim();
        // The wish is cut to 300 characters before it goes into the prompt.
        sb.Append(" Eigener Wunsch: ").Append(w.Length > 300 ? w[..300] : w).Append('.');
    }

    /// Der Anfragekörper für ein Rahmenbild — mit Vorlagebild oder ohne.
    internal static string Malkoerper(string prompt, string seitenverhaeltnis, string? vorlagebild = null)
    {
        var teile = new List<object> { new { text = prompt } };
        // As in Koerper, a missing template is skipped here. RahmenAusBildKoerper checks for it
        // first.
        if (!string.IsNullOrEmpty(vorlagebild) && File.Exists(vorlagebild))
            teile.Add(new
            {
                inline_data = new
                {
                    mime_type = Sendezentrale.Regie.Startbild.Bildtyp(vorlagebild),
                    data = Convert.ToBase64String(File.ReadAllBytes(vorlagebild)),
                },
            });
        return JsonSerializer.Serialize(new
        {
            contents = new[] { new { parts = teile } },
            generationConfig = new { responseModalities = new[] { "TEXT", "IMAGE" }, imageConfig = new { aspectRatio = seitenverhaeltnis } },
        });
    }

    /// Welche Art von Rahmen gemalt wird.
    public static class Rahmenmodi
    {
        public const string Voll = "voll";
        public const string Ecken = "ecken";
        public const string Kanten = "kanten";
        public const string Baustein = "baustein";

        public static string Sicher(string? kennung)
        {
            var k = kennung?.Trim().ToLowerInvariant();
            // The accepted value is returned trimmed and in lower case, for example " ECKEN "
            // becomes "ecken". Null, empty or unknown values give Voll.
            return k == Voll || k == Ecken || k == Kanten || k == Baustein
                ? kennung!.Trim().ToLowerInvariant()
                : Voll;
        }

        public static readonly (string Kennung, string Bezeichnung)[] Alle =
        {
            (Voll, "Umrandung ringsherum"),
            (Ecken, "nur ein Eck-Ornament (wird an alle Ecken gespiegelt)"),
            (Kanten, "Zierband oben und unten"),
        };
    }

    /// Wie das Bild verwendet wird: das Material als Rand, nur die Farben, oder das Motiv nachempfunden.
    public static class Uebernahmen
    {
        public const string Material = "material";
        public const string Farben = "farben";
        public const string Motiv = "motiv";

        public static readonly (string Kennung, string Bezeichnung)[] Alle =
        {
            (Material, "Material und Ornamente"),
            (Farben, "Nur Farben"),
            (Motiv, "Motiv nachempfinden"),
        };

        public static string Sicher(string? kennung)
            => kennung?.Trim().ToLowerInvariant() == Material || kennung?.Trim().ToLowerInvariant() == Farben || kennung?.Trim().ToLowerInvariant() == Motiv
                ? kennung.Trim().ToLowerInvariant()
                : Material;
    }

    /// Was der KI gesagt wird, wenn sie ein Bild als *Vorlage* bekommt.
    ///
    /// Das Motiv mit Rand und leerer Mitte steht vor der Vorlage; danach folgt, was aus der Vorlage
    /// übernommen wird.
    public static string RahmenAusBildPrompt(string spiel, string anmutung,
        string modus, string uebernahme, string? wunsch = null, string? baustein = null)
    {
        var sb = new StringBuilder();
        RahmenAuftrag(sb, spiel, modus, baustein);
        // The frame task comes first, so the template only adds style. The drawing task sets
        // position and the empty centre.
        sb.Append("Das mitgeschickte Bild ist die STILVORLAGE. Bilde es nicht ab und füge es nicht ein. ");

        switch (Designwerkstatt.Uebernahmen.Sicher(uebernahme))
        {
            case Designwerkstatt.Uebernahmen.Farben:
                sb.Append("Übernimm aus der Vorlage NUR ihre Farbpalette. Material, Motiv und Formen der Vorlage übernimmst du nicht; ");
                sb.Append("die Formsprache ist: ").Append(Anmutungen.Text(anmutung)).Append(". ");
                break;
            case Designwerkstatt.Uebernahmen.Motiv:
                sb.Append("Empfinde das Motiv der Vorlage als Rahmen nach: Ihre Gegenstände, Formen und Stimmung wandern in den Rand, in ihren Farben. ");
                sb.Append("Nichts davon ragt in die Mitte. ");
                break;
            default:
                sb.Append("Übernimm aus der Vorlage Material, Oberflächen und Ornamente (etwa Metall, Holz, Stein, Stoff, Verzierungen, Muster) und ihre Farben, ");
                sb.Append("und baue daraus den Rahmen. ");
                break;
        }

        // The layout rules are repeated after the style part, so that the template does not
        // override them.
        sb.Append("Die Vorgaben zu Lage, Breite und LEERER, einfarbig HELLER Mitte gelten trotzdem streng. ");
        sb.Append("Kein Text, keine Schrift, keine Logos, keine Wasserzeichen, keine Figuren in der Mitte.");
        WunschAnhaengen(sb, wunsch);
        return sb.ToString();
    }

    /// Prüft die Vorlage (vorhanden, höchstens 15 MB) und baut den Anfragekörper.
    internal static string RahmenAusBildKoerper(string spiel, string anmutung,
        string modus, string uebernahme, string? wunsch, string? baustein, string vorlagebild, string seitenverhaeltnis)
    {
        if (string.IsNullOrWhiteSpace(vorlagebild) || !File.Exists(vorlagebild))
            throw new FileNotFoundException(Sprache.T("Das Bild gibt es nicht (mehr) — bitte neu wählen."), vorlagebild);
        // 15728640 bytes is 15 × 1024 × 1024. The size is checked before the file is read and
        // Base64-encoded into the request.
        if (new FileInfo(vorlagebild).Length > VorlagebildHoechstens)
            throw new InvalidOperationException(Sprache.T("Das Bild ist grösser als 15 MB — bitte ein kleineres wählen."));
        return Malkoerper(RahmenAusBildPrompt(spiel, anmutung, modus, uebernahme, wunsch, baustein), seitenverhaeltnis, vorlagebild);
    }

    /// Malt ein Rahmenbild nach einer Vorlage und legt es im Ordner ab.
    public static async Task<string> RahmenAusBildMalenAsync(
        string schluessel, string modell, string spiel, string anmutung, string ordner,
        string modus, string uebernahme, string vorlagebild, string seitenverhaeltnis,
        string? wunsch, string? baustein, int nummer, CancellationToken abbruch = default)
    {
        var malmodus = Rahmenmodi.Sicher(modus);
        var koerper = RahmenAusBildKoerper(spiel, anmutung, malmodus, uebernahme, wunsch, baustein, vorlagebild, seitenverhaeltnis);

        // The "-bild" suffix keeps template-based frames apart from plain ones in the same folder.
        // A named component replaces the mode in the file name.
        var kern = (malmodus == Rahmenmodi.Baustein && !string.IsNullOrWhiteSpace(baustein)
                       ? Dateiname(baustein!)
                       : malmodus) + "-bild";
        return await MalenUndAblegenAsync(schluessel, modell, koerper, ordner, spiel, kern, nummer, abbruch);
    }

    /// Mehrere Varianten eines Rahmenbilds nach einer Vorlage.
    public static Task<IReadOnlyList<string>> RahmenAusBildVariantenAsync(
        string schluessel, string modell, string spiel, string anmutung, string ordner,
        string modus, string uebernahme, string vorlagebild, string seitenverhaeltnis,
        string? wunsch, string? baustein, int anzahl, CancellationToken abbruch = default)
    {
        // Vorlage vorab prüfen, damit ein Fehler sofort und nur einmal auffällt.
        RahmenAusBildKoerper(spiel, anmutung, modus, uebernahme, wunsch, baustein, vorlagebild, seitenverhaeltnis);
        return VariantenAsync(anzahl, n => RahmenAusBildMalenAsync(
            schluessel, modell, spiel, anmutung, ordner, modus, uebernahme, vorlagebild, seitenverhaeltnis,
            wunsch, baustein, n, abbruch));
    }

    /// Der Malaufruf samt Auswertung und Ablage eines Rahmenbilds als PNG.
    private static async Task<string> MalenUndAblegenAsync(
        string schluessel, string modell, string koerper, string ordner, string spiel, string kern, int nummer,
        CancellationToken abbruch)
    {
        // An empty or blank model name falls back to the standard image model.
        var roh = await FragenAsync(schluessel, (modell ?? string.Empty).Trim().Length > 0 ? modell!.Trim() : Standardbildmodell, koerper, abbruch);
        var bild = Sendezentrale.Regie.Startbild.BildAusAntwort(roh)
                   ?? throw new InvalidOperationException(Sprache.T("Die KI hat keinen Rahmen geliefert — noch einmal versuchen oder ein Bildmodell wählen."));
        // This does nothing if the folder already exists. The image is saved only after a usable
        // picture has arrived.
        Directory.CreateDirectory(ordner);
        var datei = Path.Combine(ordner,
            $"rahmen-{Dateiname(spiel)}-{kern}-{DateTime.Now:yyyyMMdd-HHmmss}{(nummer > 0 ? "-" + nummer : string.Empty)}.png");
        await File.WriteAllBytesAsync(datei, bild, abbruch);
        return datei;
    }

    /// Malt 1..3 Varianten gleichzeitig. Ein gescheiterter Versuch wird übergangen; nur wenn alle
    /// scheitern, wird der letzte Fehler durchgereicht.
    private static async Task<IReadOnlyList<string>> VariantenAsync(int anzahl, Func<int, Task<string>> malen)
    {
        // Zero or negative values give one variant, and anything above three gives three.
        anzahl = Math.Clamp(anzahl, 1, 3);
        // ToList starts every request at once, so they run in parallel. The loop below then only
        // waits for them in order. A single variant gets number 0, so its file name has no "-n"
        // suffix.
        var auftraege = Enumerable.Range(1, anzahl).Select(n => malen(anzahl > 1 ? n : 0)).ToList();
        var fertig = new List<string>();
        Exception? letzter = null;
        foreach (var auftrag in auftraege)
        {
            try
            {
                // Results keep the order of the requests, not the order in which they finish.
                fertig.Add(await auftrag);
            }
            catch (OperationCanceledException)
            {
                // A cancellation is rethrown and never counted as one failed variant. A timeout of
                // the HttpClient also arrives as an OperationCanceledException.
                throw;
            }
            catch (Exception ex)
            {
                // Only the most recent failure is kept. It is thrown only if no variant succeeded.
                letzter = ex;
            }
        }
        if (fertig.Count == 0)
            throw letzter ?? new InvalidOperationException(Sprache.T("Die KI hat keinen Rahmen geliefert."));
        return fertig;
    }

    /// Malt eine volle Umrandung im Format 16:9.
    public static Task<string> RahmenMalenAsync(
        string schluessel, string modell, string spiel, string anmutung, string akzent, string ordner,
        CancellationToken abbruch = default)
        => RahmenMalenAsync(schluessel, modell, spiel, anmutung, akzent, ordner, Rahmenmodi.Voll, "16:9",
            null, null, 0, abbruch);

    public static async Task<string> RahmenMalenAsync(
        string schluessel, string modell, string spiel, string anmutung, string akzent, string ordner,
        string modus, string seitenverhaeltnis, string? wunsch, string? baustein, int nummer,
        CancellationToken abbruch = default)
    {
        var malmodus = Rahmenmodi.Sicher(modus);
        var koerper = Malkoerper(RahmenPrompt(spiel, anmutung, akzent, malmodus, wunsch, baustein), seitenverhaeltnis);

        // For Baustein, the name of the component goes into the file name; otherwise the mode
        // does.
        var kern = malmodus == Rahmenmodi.Baustein && !string.IsNullOrWhiteSpace(baustein)
            ? Dateiname(baustein!) : malmodus;
        return await MalenUndAblegenAsync(schluessel, modell, koerper, ordner, spiel, kern, nummer, abbruch);
    }

    /// Bis zu drei Varianten des Rahmenbilds.
    ///
    /// <param name="anzahl">Wie viele; auf 1..3 begrenzt.</param>
    public static Task<IReadOnlyList<string>> RahmenVariantenAsync(
        string schluessel, string modell, string spiel, string anmutung, string akzent, string ordner,
        string modus, string seitenverhaeltnis, string? wunsch, string? baustein, int anzahl,
        CancellationToken abbruch = default)
        => VariantenAsync(anzahl, n => RahmenMalenAsync(
            schluessel, modell, spiel, anmutung, akzent, ordner, modus, seitenverhaeltnis, wunsch, baustein, n, abbruch));

    /// Der Dateiname aus dem Spiel: nur Buchstaben, Ziffern und Bindestriche, höchstens 40 Zeichen.
    internal static string Dateiname(string spiel)
    {
        var roh = new string((spiel ?? string.Empty)
            .Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        // Runs of dashes are collapsed, and dashes at the start and end are dropped. For example,
        // "Half-Life: Alyx" becomes "half-life--alyx" and then "half-life-alyx". Any name without
        // letters or digits becomes "design".
        var bereinigt = string.Join('-', roh.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // The cut to 40 characters happens after cleaning.
        return bereinigt.Length > 0 ? bereinigt[..Math.Min(40, bereinigt.Length)] : "design";
    }

    /// Schickt den Körper an Gemini und liefert die rohe Antwort.
    private static async Task<string> FragenAsync(string schluessel, string modell, string koerper, CancellationToken abbruch)
    {
        // A missing key fails here before any request is sent.
        if (schluessel.Trim().Length == 0)
            throw new InvalidOperationException(Sprache.T("Kein Gemini-Schlüssel hinterlegt (Einstellungen → KI)."));

        using var anfrage = new HttpRequestMessage(HttpMethod.Post, Grundadresse + "/models/" + modell + ":generateContent");
        // The key travels in a header, not in the address.
        anfrage.Headers.Add("x-goog-api-key", schluessel.Trim());
        anfrage.Content = new StringContent(koerper, Encoding.UTF8, "application/json");
        // The shared client has a time limit of two minutes per request, and there is no retry.
        using var antwort = await Http.SendAsync(anfrage, abbruch);
        var inhalt = await antwort.Content.ReadAsStringAsync(abbruch);
        // The body is read before the status check, so an error answer can supply its own message.
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(Sprache.T("Gemini antwortet {0}: {1}", (int)antwort.StatusCode, Fehlertext(inhalt)));
        return inhalt;
    }

    /// Der erste nicht leere Textteil der Antwort, sonst null.
    internal static string? TextAusAntwort(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // An answer without candidates, for example a blocked one, gives null.
            if (!doc.RootElement.TryGetProperty("candidates", out var kandidaten)) return null;
            foreach (var kandidat in kandidaten.EnumerateArray())
            {
                if (!kandidat.TryGetProperty("content", out var inhalt) || !inhalt.TryGetProperty("parts", out var teile))
                    continue;
                foreach (var teil in teile.EnumerateArray())
                {
                    // Only the first non-empty text part counts. Image parts and later candidates
                    // are ignored.
                    if (teil.TryGetProperty("text", out var text) && text.GetString() is { Length: > 0 } t)
                        return t;
                }
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// Die Fehlermeldung aus einer Fehlerantwort, sonst die gekürzte Antwort selbst.
    private static string Fehlertext(string inhalt)
    {
        try
        {
            using var doc = JsonDocument.Parse(inhalt);
            // The error.message field of an error answer is preferred.
            if (doc.RootElement.TryGetProperty("error", out var fehler) && fehler.TryGetProperty("message", out var meldung))
                return meldung.GetString() ?? inhalt;
        }
        catch (JsonException) { }
        // Other error bodies are cut to 300 characters and marked with " …".
        return inhalt.Length <= 300 ? inhalt : inhalt[..300] + " …";
    }

    /// <summary>
    /// One client serves all requests. Its two-minute timeout also bounds the slow image
    /// generation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
}
