using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sendezentrale.Regie;
using Sendezentrale.Sprachen;

namespace Sendezentrale.Einrichtung;

/// <summary>OBS-Profile lesen und schreiben: <c>basic.ini</c> sowie die Kodiererdateien
/// <c>streamEncoder.json</c> und <c>recordEncoder.json</c> eines Profilordners.
/// Geschrieben wird nur bei geschlossenem OBS — sonst überschreibt OBS beim nächsten
/// Beenden die Änderung.</summary>
public static class Obsprofil
{
    /// <summary>OBS-Wert des Lanczos-Skalierfilters.</summary>
    public const int SkalierfilterLanczos = 4;

    /// <summary>Wurzel aller OBS-Profile eines Benutzers (Windows; %APPDATA%). Für Tests
    /// lässt sie sich setzen.</summary>
    public static string Wurzel =>
        ErsatzWurzel ?? Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), "obs-studio");

    internal static string? ErsatzWurzel { get; set; }

    /// <summary>Der aktuell in OBS gewählte Profilordner — aus <c>ProfileDir</c> in
    /// <c>user.ini</c>, sonst in <c>global.ini</c>. Steht dort nichts Brauchbares, gilt
    /// das einzige vorhandene Profil (<see cref="Profilordner"/>, genau einer).</summary>
    public static string? AktuellerProfilordner()
    {
        // user.ini is asked before global.ini, and the first entry naming an existing folder wins.
        foreach (string datei in new[] { "user.ini", "global.ini" })
        {
            string pfad = Path.Combine(Wurzel, datei);
            if (!File.Exists(pfad)) continue;
            string? name = IniWert(pfad, "ProfileDir");
            if (string.IsNullOrWhiteSpace(name)) continue;
            string ordner = Path.Combine(Wurzel, "basic", "profiles", name);
            if (Directory.Exists(ordner)) return ordner;
        }

        var alle = Profilordner();
        // With no profile or with several, the result is null.
        return alle.Count == 1 ? alle[0] : null;
    }

    /// <summary>Die vorhandenen Profile — ein Unterordner taugt als Profil, sobald OBS
    /// eine <c>basic.ini</c> drin angelegt hat (Verzeichnis ohne — wird übergangen).</summary>
    public static IReadOnlyList<string> Profilordner()
    {
        string verzeichnis = Path.Combine(Wurzel, "basic", "profiles");
        return Directory.Exists(verzeichnis)
            ? Directory.GetDirectories(verzeichnis)
                .Where(d => File.Exists(Path.Combine(d, "basic.ini"))).ToList()
            : new List<string>();
    }

    /// <summary>Die Namen, die OBS für die vorhandenen Profile zeigt — ohne Doppelte,
    /// alphabetisch.</summary>
    public static IReadOnlyList<string> Profilnamen() =>
        Profilordner().Select(Profilname).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Der Anzeigename eines Profilordners — OBS' <c>Name</c> aus
    /// <c>basic.ini</c>, sonst der Ordnername.</summary>
    public static string Profilname(string profilordner)
    {
        string? name = IniWert(Path.Combine(profilordner, "basic.ini"), "Name");
        // An empty Name falls back to the folder name.
        return name is { Length: > 0 } ? name : Path.GetFileName(profilordner);
    }

    /// <summary>Ordnet die Startprofile (OBS' Anzeigenamen, ohne Rücksicht auf Groß- und
    /// Kleinschreibung) den Profilordnern zu: welche gefunden sind, welche nicht. Das
    /// aktive Profil steht vorn, jeder Ordner nur einmal.</summary>
    public static (IReadOnlyList<string> Geprueft, IReadOnlyList<string> Unbekannt) Benutzte(
        string? aktiv, IEnumerable<string> startprofile,
        IReadOnlyList<string>? alle = null)
    {
        alle ??= Profilordner();
        var geprueft = new List<string>();
        var unbekannt = new List<string>();
        // The active folder goes first without being checked against alle.
        if (aktiv != null) geprueft.Add(aktiv);

        foreach (string name in startprofile.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The first folder whose display name matches wins; names compare trimmed and
            // case-insensitively.
            string? treffer = alle.FirstOrDefault(o => string.Equals(Profilname(o), name, StringComparison.OrdinalIgnoreCase));
            if (treffer is null) unbekannt.Add(name);
            else if (!geprueft.Any(o => GleicherOrdner(o, treffer)))
                geprueft.Add(treffer);
        }
        return (geprueft, unbekannt);
    }

    /// <summary>Ein Wert eines Schlüssels — ohne Abschnittssuche, der erste Treffer gilt.</summary>
    private static string? IniWert(string datei, string schluessel)
    {
        // Sections are ignored, so the first "key=" line anywhere in the file wins. A read error
        // gives null, like a missing key.
        try
        {
            foreach (string zeile in File.ReadLines(datei))
            {
                string z = zeile.TrimStart();
                if (z.StartsWith(schluessel + "=", StringComparison.OrdinalIgnoreCase))
                    return z[(schluessel.Length + 1)..].Trim();
            }
        }
        catch (IOException) { }
        return null;
    }

    /// <summary>Der Qualitätsstand eines Profilordners: Leinwand, Ausgabe, Bildrate,
    /// Kodierer, Bitraten, Skalierung und Ton.</summary>
    public static Obsqualitaetsstand? Lesen(string profilordner)
    {
        string datei = Path.Combine(profilordner, "basic.ini");
        if (!File.Exists(datei)) return null;
        var ini = Ini.Lesen(datei);
        // Any mode other than Advanced, including a missing key, is read the Simple way, where
        // rate control stays CBR and there is no scaling.
        bool advanced = string.Equals(ini.Wert("Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase);

        var leinwand = new Bildformat(ini.Zahl("Video", "BaseCX"), ini.Zahl("Video", "BaseCY"));
        var ausgabe = new Bildformat(ini.Zahl("Video", "OutputCX"), ini.Zahl("Video", "OutputCY"));
        int fps = Bildrate(ini);

        string encS, encR, rf;
        string rateS = "CBR";
        string rateR = "CBR";
        int bitrateS, bitrateR;
        int cqpR = 0;
        Bildformat? skalierungS = null;
        Kodierereinstellung k = default;
        Kodierereinstellung sr = default;
        Bildformat? skalierungR = null;
        int tonS = 0;
        int tonR = 0;
        bool spurenJeQuelle = false;

        if (advanced)
        {
            encS = ini.Wert("AdvOut", "Encoder") ?? string.Empty;
            encR = ini.Wert("AdvOut", "RecEncoder") ?? string.Empty;
            rf = ini.Wert("AdvOut", "RecFormat2") ?? string.Empty;
            if (string.Equals(ini.Wert("AdvOut", "UseRescale"), "true", StringComparison.OrdinalIgnoreCase))
                skalierungS = Bildformat.Lesen(ini.Wert("AdvOut", "RescaleRes"));
            if (string.Equals(ini.Wert("AdvOut", "RecUseRescale"), "true", StringComparison.OrdinalIgnoreCase))
                skalierungR = Bildformat.Lesen(ini.Wert("AdvOut", "RecRescaleRes"));
            k = Kodiererdatei(profilordner, "streamEncoder.json", encS);
            sr = Kodiererdatei(profilordner, "recordEncoder.json", encR);
            rateS = k.Rate;
            bitrateS = k.Bitrate;
            rateR = sr.Rate;
            bitrateR = sr.Bitrate;
            cqpR = sr.Cqp;

            int index = ini.Zahl("AdvOut", "TrackIndex");
            // A missing or zero TrackIndex means track 1, and values above 6 become 6.
            int streamSpur = System.Math.Clamp(index > 0 ? index : 1, 1, 6);
            int spuren = ini.Zahl("AdvOut", "RecTracks");
            // A missing or zero RecTracks counts as track 1 only.
            int maske = spuren > 0 ? spuren : 1;
            // Bit n-1 of the mask stands for track n, because subtraction binds tighter than the
            // shift. The lowest set bit among tracks 1–6 wins, so mask 6 gives track 2. A mask
            // without any of those bits, such as 64, falls back to track 1.
            int aufnahmeSpur = Enumerable.Range(1, 6).FirstOrDefault(n => (maske & 1 << n - 1) != 0, 1);
            tonS = ini.Zahl("AdvOut", $"Track{streamSpur}Bitrate");
            tonR = ini.Zahl("AdvOut", $"Track{aufnahmeSpur}Bitrate");
            // True only when the mask equals the per-source mask exactly; one track more or less
            // reads as false.
            spurenJeQuelle = maske == Tonweg.Aufnahmespuren(true);
        }
        else
        {
            encS = ini.Wert("SimpleOutput", "StreamEncoder") ?? string.Empty;
            encR = ini.Wert("SimpleOutput", "RecEncoder") ?? string.Empty;
            rf = ini.Wert("SimpleOutput", "RecFormat2") ?? string.Empty;
            bitrateS = ini.Zahl("SimpleOutput", "VBitrate");
            // Im Simple-Modus nimmt die Aufnahme bei «Stream» und «Small» die Stream-Bitrate.
            string qualitaet = ini.Wert("SimpleOutput", "RecQuality") ?? string.Empty;
            // Any other recording quality reads as a recording bitrate of 0.
            bitrateR = qualitaet.Equals("Stream", StringComparison.OrdinalIgnoreCase)
                || qualitaet.Equals("Small", StringComparison.OrdinalIgnoreCase) ? bitrateS : 0;
        }

        return new Obsqualitaetsstand(
            Path.GetFileName(profilordner), profilordner, advanced,
            leinwand, ausgabe, fps,
            encS, rateS, bitrateS, skalierungS,
            encR, rateR, bitrateR, cqpR, rf)
        {
            StreamCqp = k.Cqp, StreamSchluesselbild = k.Schluesselbild, StreamVorgabe = k.Vorgabe,
            StreamTonbitrate = tonS,
            AufnahmeAusgabe = skalierungR, AufnahmeSchluesselbild = sr.Schluesselbild, AufnahmeVorgabe = sr.Vorgabe,
            AufnahmeTonbitrate = tonR, SpurenJeQuelle = spurenJeQuelle,
            Abtastrate = ini.Zahl("Audio", "SampleRate")
        };
    }

    /// <summary>Bildrate aus <c>basic.ini</c>: ganzzahlig, als gerundeter Bruch oder aus
    /// dem gängigen Wert (sonst 30).</summary>
    private static int Bildrate(Ini ab)
    {
        int art = ab.Zahl("Video", "FPSType");
        // A missing FPSInt reads as 0.
        if (art == 1) return ab.Zahl("Video", "FPSInt");
        if (art == 2)
        {
            int n = ab.Zahl("Video", "FPSNum"), d = ab.Zahl("Video", "FPSDen");
            // A fraction is rounded to the nearest whole rate, so 60000/1001 = 59.94 reads as 60.
            // A zero or missing denominator gives 0.
            return d > 0 ? (int)System.Math.Round(n / (double)d) : 0;
        }
        string text = ab.Wert("Video", "FPSCommon") ?? "30";
        // FPSType values other than 1 and 2, including a missing key, use FPSCommon. Only its
        // leading digits count, so "29.97" reads as 29, and text without leading digits reads as
        // 30.
        int zahl = int.TryParse(new string(text.TakeWhile(char.IsDigit).ToArray()), out int z) ? z : 30;
        return zahl;
    }

    /// <summary>Die Einstellung einer OBS-Kodiererdatei: Steuerung (rate_control), Bitrate,
    /// CQP, Schlüsselbildabstand und Vorgabe.</summary>
    private readonly record struct Kodierereinstellung(string Rate, int Bitrate, int Cqp, int Schluesselbild, string Vorgabe);

    /// <summary>Liest eine Kodiererdatei des Profils. Fehlt sie oder ist sie unlesbar, gelten
    /// die Vorgaben des Kodierers (AMF: 2500 kbit/s, CQP 20).</summary>
    private static Kodierereinstellung Kodiererdatei(string profilordner, string name, string kodierer)
    {
        string Text(JsonObject o, string g) => o[g]?.ToString() ?? string.Empty;
        // JSON numbers and numeric strings are both accepted. A missing key or text that does not
        // parse reads as 0.
        int Zahl(JsonObject o, string h) =>
            o[h] is { } wert && int.TryParse(wert.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int z) ? z : 0;

        string pfad = Path.Combine(profilordner, name);
        // Only AMF encoders get non-zero defaults; for all others a missing file reads as bitrate
        // and CQP 0.
        Kodierereinstellung ausgabe = Sendequalitaet.IstAmf(kodierer)
            ? new Kodierereinstellung("", 2500, 20, 0, "")
            : new Kodierereinstellung("", 0, 0, 0, "");
        if (!File.Exists(pfad)) return ausgabe;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(pfad)) is not JsonObject o) return ausgabe;
            int b = Zahl(o, "bitrate");
            int cqp = Zahl(o, "cqp");
            // cqp wins over cqlevel. When both are zero or missing, the default applies, and the
            // same holds for a zero bitrate.
            int c = cqp > 0 ? cqp : Zahl(o, "cqlevel");
            return new Kodierereinstellung(Text(o, "rate_control"), b > 0 ? b : ausgabe.Bitrate,
                c > 0 ? c : ausgabe.Cqp, Zahl(o, "keyint_sec"), Text(o, "preset"));
        }
        catch (Exception fehler) when (fehler is IOException or JsonException) { return ausgabe; }
    }

    /// <summary>Die Profildateien eines Profilordners sichern, bevor die Übernahme sie anfasst —
    /// ein Ordner je Lauf, der den alten Stand vollständig festhält.</summary>
    public static string Sichern(string profilordner)
    {
        // The name has second resolution in local time. Two backups within the same second share a
        // folder, and the later copies overwrite the earlier ones.
        string ziel = Path.Combine(profilordner, "sendezentrale-sicherung", DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
        Directory.CreateDirectory(ziel);
        foreach (string datei in new[] { "basic.ini", "streamEncoder.json", "recordEncoder.json" })
        {
            string q = Path.Combine(profilordner, datei);
            // Missing files are skipped, so a backup may hold fewer than three files.
            if (File.Exists(q)) File.Copy(q, Path.Combine(ziel, datei), true);
        }
        return ziel;
    }

    /// <summary>Übernimmt einen Stream- und einen Aufnahmevorschlag in ein Profil; als
    /// Leinwand dient die Größe der Aufnahme.</summary>
    public static IReadOnlyList<string> Uebernehmen(
        string profilordner, Qualitaetsvorschlag stream, Qualitaetsvorschlag aufnahme, string? aufnahmeordner,
        bool obsMussZuSein = true)
    {
        Bildformat stream999 = aufnahme.Groesse;
        // The recording size serves as canvas for both plans, and every Sendeweg other than
        // YouTubeLive is labelled Twitch.
        Qualitaetswahl wahl = new() {
            Ziel = stream.Weg == Sendeweg.YouTubeLive ? "YouTube Live" : "Twitch",
            Stream = Qualitaetsplan.Aus(stream, stream999, Qualitaetsplan.Tonvorschlag(stream.Weg)),
            Aufnahme = Qualitaetsplan.Aus(aufnahme, stream999, Qualitaetsplan.Tonvorschlag(Sendeweg.Aufnahme)) };
        return Uebernehmen(profilordner, wahl, stream999, aufnahmeordner, obsMussZuSein);
    }

    /// <summary>Schreibt die Wahl in <c>basic.ini</c> und die Kodiererdateien des Profils und
    /// gibt die Änderungen als Zeilen zurück. Sendet das Profil an ein anderes Ziel als
    /// gewählt, bekommt der Stream die Werte für dieses Ziel. Mit
    /// <paramref name="kodiererkennung"/> lässt sich die OBS-Kennung je Codec vorgeben.</summary>
    public static IReadOnlyList<string> Uebernehmen(
        string profilordner, Qualitaetswahl wahl, Bildformat leinwand,
        string? aufnahmeordner, bool obsMussZuSein = true,
        Func<Videocodec, string?>? kodiererkennung = null, bool zielNachProfil = true)
    {
        string datei = Path.Combine(profilordner, "basic.ini");
        if (!File.Exists(datei))
            throw new FileNotFoundException(Sprache.T("Dieses Profil hat keine basic.ini."), datei);
        // This is checked before anything is read or written; passing false skips it.
        if (obsMussZuSein && ObsProgramm.Laeuft())
            throw new InvalidOperationException(Sprache.T("OBS läuft. Das Profil lässt sich nur schreiben, wenn OBS beendet ist — sonst überschreibt OBS die Änderung beim nächsten Beenden."));
        var geaendert = new List<string>();
        Ini ab = Ini.Lesen(datei);
        Ausgabewahl wStream = wahl.Stream;
        Ausgabewahl wRec = wahl.Aufnahme;
        // This is read before any change, and this method never writes the frame rate keys, so the
        // value holds for both encoder files.
        int wk = Bildrate(ab);
        Sendeweg zw = wahl.Sendeweg;
        // The stream plan is rebuilt only when the profile's stream target maps to a different
        // Sendeweg than the choice. It uses the chosen canvas when that is usable, otherwise the
        // passed one, with the frame rate currently in basic.ini.
        string? ziel = zielNachProfil ? Obsuebernahme.Streamziel(profilordner) : null;
        if (ziel is not null && Qualitaetsplan.Weg(ziel) != wahl.Sendeweg)
        {
            Bildformat? infangendWert = Bildformat.Lesen(wahl.Leinwand);
            Bildformat ziel99 = infangendWert is { Taugt: true } vy ? vy : leinwand;
            zw = Qualitaetsplan.Weg(ziel);
            wStream = Qualitaetsplan.StreamFuer(zw, wahl.Stream, ziel99, wk);
            geaendert.Add(Sprache.T("Dieses Profil sendet zu {0} — der Stream bekommt die Werte dafür ({1}), nicht die für {2}.", ziel, wStream.Kurz(ziel99), wahl.Ziel));
        }
        // Every later key goes into AdvOut. The SimpleOutput keys stay as they were.
        if (!string.Equals(ab.Wert("Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase))
        {
            ab.Setzen("Output", "Mode", "Advanced");
            geaendert.Add(Sprache.T("Ausgabemodus auf «Erweitert» — nur so lassen sich Stream und Aufnahme getrennt einstellen."));
        }

        // A delegate that returns null for a codec falls back to the AMF identifier.
        string h = kodiererkennung?.Invoke(wStream.Videocodec) ?? Kodiererkennung(wStream.Videocodec, true);
        string i = kodiererkennung?.Invoke(wRec.Videocodec) ?? Kodiererkennung(wRec.Videocodec, true);
        ab.Setzen("AdvOut", "Encoder", h);
        ab.Setzen("AdvOut", "RecEncoder", i);
        geaendert.Add(Sprache.T("Stream-Kodierer: {0} ({1}).", Sendequalitaet.Codecname(wStream.Videocodec), h));
        geaendert.Add(Sprache.T("Aufnahme-Kodierer: {0} ({1}).", Sendequalitaet.Codecname(wRec.Videocodec), i));
        // A chosen canvas overrides the passed one only when it is usable.
        Bildformat? gewaehlt = Bildformat.Lesen(wahl.Leinwand);
        if (gewaehlt is { Taugt: true } l2 && l2 != leinwand)
        {
            geaendert.Add(Sprache.T("Leinwand: {0} → {1} — die Lage der Quellen in den Szenen verschiebt sich.", leinwand, l2));
            leinwand = l2;
        }
        // With an unusable canvas the Video section is left alone, but the scaling below still
        // compares against it.
        if (leinwand.Taugt)
        {
            // The old output size is read before it is overwritten, so the change can be reported.
            Bildformat cd = new(ab.Zahl("Video", "OutputCX"), ab.Zahl("Video", "OutputCY"));
            ab.Setzen("Video", "BaseCX", leinwand.Breite.ToString(CultureInfo.InvariantCulture));
            ab.Setzen("Video", "BaseCY", leinwand.Hoehe.ToString(CultureInfo.InvariantCulture));
            ab.Setzen("Video", "OutputCX", leinwand.Breite.ToString(CultureInfo.InvariantCulture));
            ab.Setzen("Video", "OutputCY", leinwand.Hoehe.ToString(CultureInfo.InvariantCulture));
            if (cd != leinwand)
                geaendert.Add(Sprache.T("Ausgabe-Auflösung: {0} → {1} — kleiner wird nur noch je Stream oder Aufnahme.", cd, leinwand));
        }

        // Die Leinwand bleibt; kleiner wird je Stream oder Aufnahme über die Skalierung der Ausgabe.
        void Skalieren(string an, string groesse, string filter, Bildformat zielgroesse, string wer)
        {
            // Scaling is switched on only when the target differs from the canvas. When switched
            // off, the old size and filter keys stay in the file, and a note is added only if
            // scaling was on before.
            if (zielgroesse != leinwand)
            {
                ab.Setzen("AdvOut", an, "true");
                ab.Setzen("AdvOut", groesse, $"{zielgroesse.Breite}x{zielgroesse.Hoehe}");
                ab.Setzen("AdvOut", filter, SkalierfilterLanczos.ToString(CultureInfo.InvariantCulture));
                geaendert.Add(Sprache.T("{0} wird auf {1} skaliert (Lanczos) — die Leinwand bleibt {2}.", wer, zielgroesse, leinwand));
                return;
            }
            if (string.Equals(ab.Wert("AdvOut", an), "true", StringComparison.OrdinalIgnoreCase))
                geaendert.Add(Sprache.T("{0} wird nicht mehr skaliert — geht mit {1} raus.", wer, leinwand));
            ab.Setzen("AdvOut", an, "false");
        }

        Skalieren("UseRescale", "RescaleRes", "RescaleFilter", wStream.GroesseBei(leinwand), "Stream");
        Skalieren("RecUseRescale", "RecRescaleRes", "RecRescaleFilter", wRec.GroesseBei(leinwand), Sprache.T("Aufnahme"));
        ab.Setzen("AdvOut", "RecType", "Standard");

        // Only a format listed in Qualitaetsplan.Formate is written; any other choice becomes
        // hybrid_mp4.
        string format = Qualitaetsplan.Formate.Any(f => f.Item1 == wahl.Format) ? wahl.Format : "hybrid_mp4";
        if (!string.Equals(ab.Wert("AdvOut", "RecFormat2"), format, StringComparison.OrdinalIgnoreCase))
        {
            ab.Setzen("AdvOut", "RecFormat2", format);
            geaendert.Add(Sprache.T("Aufnahmeformat: {0}.", Qualitaetsplan.Formate.First(f => f.Item1 == format).Item2));
        }
        // Backslashes become forward slashes. A null or blank folder leaves the old path.
        if (!string.IsNullOrWhiteSpace(aufnahmeordner))
            ab.Setzen("AdvOut", "RecFilePath", aufnahmeordner.Replace('\\', '/'));

        ab.Setzen("AdvOut", "AudioEncoder", "ffmpeg_aac");
        ab.Setzen("AdvOut", "RecAudioEncoder", "ffmpeg_aac");
        // The stream always uses track 1. Track 1 gets the stream's audio bitrate and tracks 2–6
        // get the recording's.
        ab.Setzen("AdvOut", "TrackIndex", 1.ToString(CultureInfo.InvariantCulture));
        ab.Setzen("AdvOut", "RecTracks", Tonweg.Aufnahmespuren(wahl.SpurenJeQuelle).ToString(CultureInfo.InvariantCulture));
        for (int ist = 1; ist <= 6; ist++)
        {
            int best = ist == 1 ? wStream.Tonbitrate : wRec.Tonbitrate;
            ab.Setzen("AdvOut", $"Track{ist}Bitrate", best.ToString(CultureInfo.InvariantCulture));
        }
        geaendert.Add(Sprache.T(wahl.SpurenJeQuelle
            ? "Ton: Stream Spur {0} mit {1} kbit/s, Aufnahme Spur {2} mit {3} kbit/s, dazu Mikrofon, Spiel und Discord auf Spur 3–5."
            : "Ton: Stream Spur {0} mit {1} kbit/s, Aufnahme Spur {2} mit {3} kbit/s.",
            1, wStream.Tonbitrate, 2, wRec.Tonbitrate));
        // basic.ini is written before the encoder files, so if one of them throws, basic.ini
        // already holds the new values.
        ab.Schreiben(datei);

        string kStr = Kodiererschreiben(Path.Combine(profilordner, "streamEncoder.json"),
            wStream, zw, wStream.GroesseBei(leinwand), wk, "Stream", geaendert);
        string kRec = Kodiererschreiben(Path.Combine(profilordner, "recordEncoder.json"),
            wRec, Sendeweg.Aufnahme, wRec.GroesseBei(leinwand), wk, Sprache.T("Aufnahme"), geaendert);
        // 2 s matches the keyint_sec that Kodiererschreiben writes when none is chosen.
        geaendert.Add(Sprache.T("Stream: {0}, Schlüsselbild alle {1} s.", kStr, wStream.Schluesselbild > 0 ? wStream.Schluesselbild : 2));
        geaendert.Add(Sprache.T("Aufnahme: {0}, Schlüsselbild alle {1} s.", kRec, wRec.Schluesselbild > 0 ? wRec.Schluesselbild : 2));
        return geaendert;
    }

    /// <summary>Die OBS-Kennung des Kodierers für einen Codec — AMF oder, mit
    /// <paramref name="amd"/> = false, NVENC.</summary>
    public static string Kodiererkennung(Videocodec codec, bool amd = true) => codec switch
    {
        Videocodec.Hevc => amd ? "h265_texture_amf" : "obs_nvenc_hevc_tex",
        Videocodec.Av1 => amd ? "av1_texture_amf" : "obs_nvenc_av1_tex",
        _ => amd ? "h264_texture_amf" : "obs_nvenc_h264_tex"
    };

    /// <summary>Schreibt Steuerung, Schlüsselbildabstand, Vorgabe und Bitrate bzw. CQP in eine
    /// Kodiererdatei; übrige Schlüssel bleiben. Gibt die wirksame Einstellung als Text zurück.</summary>
    private static string Kodiererschreiben(string datei, Ausgabewahl v, Sendeweg weg, Bildformat groesse,
        int fps, string wer, List<string> geaendert)
    {
        int Bitrate()
        {
            if (v.Bitrate > 0) return v.Bitrate;
            int vorschlag = Sendequalitaet.BitrateVorschlag(weg, groesse, fps, v.Videocodec);
            geaendert.Add(Sprache.T("⚠ {0}: keine Bitrate festgelegt — {1} kbit/s (Vorschlag) statt 0 geschrieben.", wer, vorschlag));
            return vorschlag;
        }
        int Cqp()
        {
            if (v.Cqp > 0) return v.Cqp;
            int vorschlag = Sendequalitaet.CqpVorschlag(v.Videocodec);
            geaendert.Add(Sprache.T("⚠ {0}: keine Güte festgelegt — CQP {1} (Vorschlag) statt 0 geschrieben.", wer, vorschlag));
            return vorschlag;
        }

        JsonObject k;
        try
        {
            // A missing file, a JSON value that is not an object, or unparsable JSON all start
            // from an empty object. In those cases no old key survives.
            k = File.Exists(datei) && JsonNode.Parse(File.ReadAllText(datei)) is JsonObject gelesen
                ? gelesen
                : new JsonObject();
        }
        catch (JsonException)
        {
            k = new JsonObject();
        }
        string ALT = k["rate_control"]?.ToString().Trim() ?? string.Empty;
        string Wert = v.Steuerung.Trim();
        // An empty choice keeps the file's rate control, or CBR if the file has none. A choice
        // equal to the file's value apart from case keeps the file's spelling, and anything else
        // is written in capitals. So file "cbr" with choice "CBR" stays "cbr", and choice "vbr"
        // over "CBR" becomes "VBR".
        string u = Wert.Length == 0
            ? (ALT.Length > 0 ? ALT : "CBR")
            : string.Equals(Wert, ALT, StringComparison.OrdinalIgnoreCase) ? ALT : Wert.ToUpperInvariant();
        // Comparisons use the capitalised form, so "cbr" in the file still counts as CBR.
        string ru = u.ToUpperInvariant();

        k["rate_control"] = u;
        k["keyint_sec"] = v.Schluesselbild > 0 ? v.Schluesselbild : 2;
        // An empty or blank preset is written as "quality".
        k["preset"] = v.Vorgabe.Trim() is { Length: > 0 } vorgabe ? vorgabe : "quality";
        string wirkt;
        // CQP removes the bitrate key and CBR/VBR remove the cqp key, so the file holds only the
        // value that applies. A zero in the choice becomes the suggestion plus a warning line.
        if (ru == "CQP")
        {
            k["cqp"] = Cqp();
            k.Remove("bitrate");
            wirkt = "CQP " + k["cqp"];
        }
        else if (ru is "CBR" or "VBR")
        {
            k["bitrate"] = Bitrate();
            k.Remove("cqp");
            wirkt = u + " " + k["bitrate"] + " kbit/s";
        }
        else
        {
            // Andere Steuerungen: nur gesetzte Werte übernehmen, den Rest der Datei lassen.
            if (v.Bitrate > 0) k["bitrate"] = v.Bitrate;
            if (v.Cqp > 0) k["cqp"] = v.Cqp;
            wirkt = k["bitrate"] is { } nu ? u + " " + nu + " kbit/s" : u;
        }
        // The profile key is set only for H.264 and removed for every other codec.
        if (v.Videocodec == Videocodec.H264) k["profile"] = "high";
        else k.Remove("profile");
        // JSON goes out as UTF-8 without a byte order mark, while Ini.Schreiben writes basic.ini
        // with one.
        File.WriteAllText(datei, k.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return wirkt;
    }

    /// <summary>
    /// Both paths are made absolute, then trailing separators and case are ignored, so "…\Profil\"
    /// and "…\profil" are the same folder.
    /// </summary>
    internal static bool GleicherOrdner(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Eine INI-Datei zeilenweise — Abschnitte und Schlüssel ohne Rücksicht auf
    /// Groß- und Kleinschreibung; alles Übrige bleibt beim Schreiben, wie es war.</summary>
    internal sealed class Ini
    {
        private readonly List<string> _zeilen;

        private Ini(List<string> zeilen) => _zeilen = zeilen;

        public static Ini Lesen(string datei) => new(File.ReadAllLines(datei).ToList());

        public string? Wert(string abschnitt, string schluessel)
        {
            int zeile = Finden(abschnitt, schluessel).Zeile;
            // The value is everything after "key=", trimmed. An empty value gives an empty string,
            // not null.
            return zeile >= 0 ? _zeilen[zeile][(schluessel.Length + 1)..].Trim() : null;
        }

        /// <summary>
        /// A missing or non-numeric value reads as 0.
        /// </summary>
        public int Zahl(string abschnitt, string schluessel) =>
            int.TryParse(Wert(abschnitt, schluessel), NumberStyles.Any, CultureInfo.InvariantCulture, out int z) ? z : 0;

        /// <summary>Setzt einen Wert: ersetzt die vorhandene Zeile, hängt ihn sonst an den
        /// Abschnitt an oder legt den Abschnitt am Ende neu an.</summary>
        public void Setzen(string abschnitt, string schluessel, string wert)
        {
            var (zeile, einfuegen) = Finden(abschnitt, schluessel);
            if (zeile >= 0)
            {
                // The replaced line is rewritten as plain key=value, dropping any former
                // indentation.
                _zeilen[zeile] = schluessel + "=" + wert;
                return;
            }
            if (einfuegen >= 0)
            {
                _zeilen.Insert(einfuegen, schluessel + "=" + wert);
                return;
            }
            // A new section at the end is set off by one blank line unless the file already ends
            // with one.
            if (_zeilen.Count > 0 && _zeilen[^1].Trim().Length > 0)
                _zeilen.Add(string.Empty);
            _zeilen.Add("[" + abschnitt + "]");
            _zeilen.Add(schluessel + "=" + wert);
        }

        public void Schreiben(string datei) => File.WriteAllLines(datei, _zeilen, new UTF8Encoding(true));

        /// <summary>Zeile des Schlüssels (sonst -1) und die Stelle nach dem letzten nicht leeren
        /// Eintrag des Abschnitts (sonst -1).</summary>
        private (int Zeile, int Einfuegen) Finden(string abschnitt, string schluessel)
        {
            bool imAbschnitt = false;
            int einfuegen = -1;
            for (int z = 0; z < _zeilen.Count; z++)
            {
                string t = _zeilen[z].Trim();
                if (t.StartsWith('[') && t.EndsWith(']'))
                {
                    // A second header after the wanted section ends the search. A section that
                    // appears twice is therefore read and extended only in its first occurrence.
                    if (imAbschnitt) return (-1, einfuegen);
                    imAbschnitt = string.Equals(t[1..^1], abschnitt, StringComparison.OrdinalIgnoreCase);
                    if (imAbschnitt) einfuegen = z + 1;
                }
                else if (imAbschnitt)
                {
                    // The "=" right after the key stops a key from matching a longer one that
                    // starts the same way, so "Encoder" never hits "EncoderPreset=". Only the
                    // first matching line of the section counts.
                    if (t.StartsWith(schluessel + "=", StringComparison.OrdinalIgnoreCase)) return (z, einfuegen);
                    // Blank lines do not move the insertion point. A new key lands after the last
                    // entry and before the blank line that separates sections. In an empty section
                    // it goes right below the header.
                    if (t.Length > 0) einfuegen = z + 1;
                }
            }
            // An insertion point of -1 means the section does not exist. A section that runs to
            // the end of the file still yields its point.
            return (-1, imAbschnitt ? einfuegen : -1);
        }
    }
}
